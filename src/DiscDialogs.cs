using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenneLia
{
    /// <summary>
    /// The modal dialogs that pick a disc to open and, for an image whose kind cannot be read, ask
    /// whether it is a DVD or a Blu-ray. Both return a source of kind DVD or Blu-ray only.
    /// </summary>
    internal static class DiscDialogs
    {
        /// <summary>
        /// Chooses a ready optical drive, a disc folder or an ISO, and the kind (自動 reads it from
        /// the disc). The dialog stays open with a message until the choice makes a DVD or
        /// Blu-ray source.
        /// </summary>
        public static bool Open(IWin32Window owner, out DiscSource source)
        {
            source = null;
            using (Form form = PlayerDialogs.Create("DVD・Blu-ray・ISOを開く", 470, 300))
            {
            Label guide = Theme.Label("光学ドライブ、BDMV / VIDEO_TS を含むディスクフォルダー、またはISOイメージを選んでください。", Theme.Muted);
            guide.SetBounds(20, 14, 430, 42);

            Label placeLabel = Theme.Label("場所", null);
            placeLabel.SetBounds(20, 62, 430, 24);
            ComboBox place = Combo("開くドライブ・フォルダー・イメージ");
            place.SetBounds(20, 88, 430, 28);
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.CDRom || !drive.IsReady) continue;
                string label = drive.VolumeLabel;
                place.Items.Add(new Choice(drive.Name + (string.IsNullOrEmpty(label) ? "" : "  " + label), drive.RootDirectory.FullName));
            }
            if (place.Items.Count > 0) place.SelectedIndex = 0;

            // A picked folder or image is added to the list and selected.
            Action<string> addPath = path =>
            {
                place.Items.Add(new Choice(path, path));
                place.SelectedIndex = place.Items.Count - 1;
            };
            Button folder = Theme.Button("フォルダー…", delegate
            {
                using (var dialog = new FolderBrowserDialog { Description = "BDMV / VIDEO_TS を含むディスクフォルダーを選んでください。" })
                    if (dialog.ShowDialog(form) == DialogResult.OK) addPath(dialog.SelectedPath);
            }, false);
            folder.SetBounds(20, 124, 130, 30);
            Button image = Theme.Button("ISOイメージ…", delegate
            {
                using (var dialog = new OpenFileDialog { Title = "DVD / Blu-rayイメージを開く", Filter = "DVD / Blu-rayイメージ|*.iso" })
                    if (dialog.ShowDialog(form) == DialogResult.OK) addPath(dialog.FileName);
            }, false);
            image.SetBounds(158, 124, 130, 30);

            Label kindLabel = Theme.Label("種類", null);
            kindLabel.SetBounds(20, 170, 60, 28);
            ComboBox kind = Combo("ディスクの種類");
            kind.SetBounds(84, 170, 170, 28);
            kind.Items.AddRange(new object[] { "自動", "DVD", "Blu-ray" });
            kind.SelectedIndex = 0;

            Label error = Theme.Label(place.Items.Count == 0 ? "光学ドライブが見つかりません。フォルダーかISOを選んでください。" : "", Theme.Muted);
            error.SetBounds(20, 204, 430, 42);

            DiscSource result = null;
            Button open = Theme.Button("開く", delegate
            {
                error.ForeColor = Theme.Warning;
                Choice choice = place.SelectedItem as Choice;
                if (choice == null) { error.Text = "ドライブ、フォルダー、またはISOを選んでください。"; return; }
                if (kind.SelectedIndex == 0)
                {
                    DiscSource found = DiscMedia.Probe(choice.Path);
                    if (found == null) { error.Text = "DVD・Blu-rayとして認識できませんでした。BDMV / VIDEO_TS を含むフォルダーかISOを選んでください。"; return; }
                    if (found.Kind == DiscKind.Unknown) { error.Text = "DVDかBlu-rayかを判別できませんでした。種類を選んでください。"; return; }
                    result = found;
                }
                else
                {
                    try { result = DiscMedia.Create(choice.Path, kind.SelectedIndex == 1 ? DiscKind.Dvd : DiscKind.BluRay); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                    {
                        error.Text = "開けませんでした: " + ex.Message;
                        return;
                    }
                }
                form.DialogResult = DialogResult.OK;
            }, true);
            open.SetBounds(274, 254, 84, 30);
            Button cancel = Theme.Button("キャンセル", delegate { form.DialogResult = DialogResult.Cancel; }, false);
            cancel.SetBounds(366, 254, 84, 30);

            form.Controls.AddRange(new Control[] { guide, placeLabel, place, folder, image, kindLabel, kind, error, open, cancel });
            form.AcceptButton = open;
            form.CancelButton = cancel;
            form.Shown += delegate
            {
                NativeMethods.DarkTitle(form.Handle);
                place.Focus();
            };
            if (form.ShowDialog(owner) != DialogResult.OK) return false;
            source = result;
            return true;
            }
        }

        /// <summary>
        /// Asks whether a disc whose kind could not be read is a DVD or a Blu-ray. The answer keeps
        /// the disc's device path; cancelling returns false and a null source.
        /// </summary>
        public static bool ChooseKind(IWin32Window owner, DiscSource disc, out DiscSource chosen)
        {
            chosen = null;
            string device = disc.DevicePath;
            using (Form form = PlayerDialogs.Create("ディスクの種類", 420, 150))
            {
            Label question = Theme.Label("「" + Path.GetFileName(device) + "」の種類を判別できませんでした。\nDVDとBlu-rayのどちらとして開きますか？", null);
            question.SetBounds(20, 16, 380, 64);

            DiscKind picked = DiscKind.None;
            Button dvd = Theme.Button("DVD", delegate { picked = DiscKind.Dvd; form.DialogResult = DialogResult.OK; }, true);
            dvd.SetBounds(132, 100, 84, 30);
            Button bluRay = Theme.Button("Blu-ray", delegate { picked = DiscKind.BluRay; form.DialogResult = DialogResult.OK; }, true);
            bluRay.SetBounds(224, 100, 84, 30);
            Button cancel = Theme.Button("キャンセル", delegate { form.DialogResult = DialogResult.Cancel; }, false);
            cancel.SetBounds(316, 100, 84, 30);

            form.Controls.AddRange(new Control[] { question, dvd, bluRay, cancel });
            form.CancelButton = cancel;
            form.Shown += delegate { NativeMethods.DarkTitle(form.Handle); };
            if (form.ShowDialog(owner) != DialogResult.OK) return false;
            chosen = DiscMedia.Create(device, picked);
            return true;
            }
        }

        private static ComboBox Combo(string name)
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Raised, ForeColor = Theme.Text, AccessibleName = name };
        }

        /// <summary>
        /// A list entry: ToString is the text the ComboBox shows, Path the location it stands for.
        /// </summary>
        private sealed class Choice
        {
            public readonly string Text, Path;
            public Choice(string text, string path) { Text = text; Path = path; }
            public override string ToString() { return Text; }
        }
    }
}
