/*
 * Builds the player's modal dialogs: a seek-time entry, an A–B repeat range entry, and a read-only
 * text viewer that also shows the operation guide. Create returns a shared themed, centered,
 * fixed-size form. Time, AB and Text then place controls on it, wire button delegates that set
 * DialogResult or close the form, and show it with ShowDialog inside a using block, so it is
 * disposed when the method returns. The entry dialogs parse input with PlayerTime.TryParse inside
 * the accept handler, store the result in a captured local, and copy it to the out parameters only
 * when the dialog ends with OK. Otherwise the out values keep their starting values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneLia
{
    internal static class PlayerDialogs
    {
        /// <summary>
        /// Returns a form that has not been shown, sized by client area and centered on its owner,
        /// with no resize border, no minimize or maximize box and no taskbar entry. Colors come
        /// from Theme. AutoScaleDimensions of 96 with Dpi mode tells WinForms that the pixel bounds
        /// callers set afterwards are written for 96 DPI. The caller owns the form and must dispose
        /// it; every caller here does so with using.
        /// </summary>
        internal static Form Create(string title, int width, int height)
        {
            return new Form
            {
                Text = title,
                ClientSize = new Size(width, height),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                BackColor = Theme.Background,
                ForeColor = Theme.Text,
                Font = new Font("Yu Gothic UI", 9.5f),
                AutoScaleDimensions = new SizeF(96f, 96f),
                AutoScaleMode = AutoScaleMode.Dpi
            };
        }

        /// <summary>
        /// Returns true with the parsed seconds only when the user confirms text that
        /// PlayerTime.TryParse accepts. Cancel, Esc or the close box return false, and value stays
        /// equal to initial. For example, entering 1:30 yields 90.
        /// </summary>
        public static bool Time(IWin32Window owner, string title, double initial, out double value)
        {
            // An out parameter must be assigned on every path, so it starts at initial and is
            // overwritten only after OK.
            value = initial;
            using (Form form = Create(title, 370, 175))
            {
            // The hint lists the three colon-separated shapes that PlayerTime.TryParse accepts.
            Label label = Theme.Label("時:分:秒.ミリ秒  /  分:秒  /  秒", null);
            label.SetBounds(20, 18, 330, 25);

            // Prefilled with millisecond precision, so confirming without edits gives back the
            // initial time truncated to whole milliseconds. For example, 83.5 shows as 01:23.500
            // and parses back to 83.5.
            TextBox input = new TextBox
            {
                Text = PlayerTime.Format(initial, true),
                BackColor = Theme.Raised,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "移動先の時刻"
            };
            input.SetBounds(20, 54, 330, 28);

            Label error = Theme.Label("", Theme.Warning);
            error.SetBounds(20, 86, 330, 24);

            // An out parameter cannot be used inside an anonymous method, so the click delegate
            // writes to this captured local instead. After a failed parse it holds 0, but it is
            // only read after a later successful parse.
            double parsed = initial;
            // On invalid text the handler shows a message and returns without setting
            // DialogResult, so the modal form stays open. Setting OK is what closes it.
            Button move = Theme.Button("移動", delegate
            {
                if (!PlayerTime.TryParse(input.Text, out parsed))
                {
                    error.Text = "時刻を正しく入力してください。";
                    return;
                }
                form.DialogResult = DialogResult.OK;
            }, true);
            move.SetBounds(174, 127, 84, 30);

            Button cancel = Theme.Button("キャンセル", delegate
            {
                form.DialogResult = DialogResult.Cancel;
            }, false);
            cancel.SetBounds(266, 127, 84, 30);

            form.Controls.AddRange(new Control[] { label, input, error, move, cancel });
            // AcceptButton sends Enter through the same validating handler, and CancelButton maps
            // Esc to cancel.
            form.AcceptButton = move;
            form.CancelButton = cancel;
            // Shown runs once the window is visible, so Handle exists and focus can be set.
            // SelectAll lets typing replace the prefilled time at once.
            form.Shown += delegate
            {
                NativeMethods.DarkTitle(form.Handle);
                input.SelectAll();
                input.Focus();
            };

            // Any result other than OK, including the title-bar close box, leaves value at
            // initial.
            if (form.ShowDialog(owner) != DialogResult.OK) return false;
            value = parsed;
            return true;
            }
        }

        /// <summary>
        /// Edits an A–B repeat range. On OK both results receive the parsed times; otherwise they
        /// stay a and b. Input is accepted only if both fields parse, B is more than 0.05 s after
        /// A, and, when duration is positive, B is at most 1 ms past the end. With duration 120,
        /// A=10 and B=10.04 is rejected, B=120.0005 is accepted, and B=121 is rejected. A duration
        /// of 0 or less skips the end check.
        /// </summary>
        public static bool AB(IWin32Window owner, double a, double b, double duration, out double resultA, out double resultB)
        {
            resultA = a;
            resultB = b;
            using (Form form = Create("A–B リピート区間", 410, 245))
            {
            Label guide = Theme.Label("開始と終了の時刻を入力してください。", Theme.Muted);
            guide.SetBounds(20, 15, 370, 28);

            Label labelA = Theme.Label("A  開始", null);
            labelA.SetBounds(20, 58, 80, 28);
            Label labelB = Theme.Label("B  終了", null);
            labelB.SetBounds(20, 103, 80, 28);

            TextBox inputA = new TextBox { Text = PlayerTime.Format(a, true), BackColor = Theme.Raised, ForeColor = Theme.Text, AccessibleName = "A 開始時刻" };
            TextBox inputB = new TextBox { Text = PlayerTime.Format(b, true), BackColor = Theme.Raised, ForeColor = Theme.Text, AccessibleName = "B 終了時刻" };
            inputA.SetBounds(110, 58, 280, 28);
            inputB.SetBounds(110, 103, 280, 28);

            // Starts as muted example text. After the first failed attempt it turns to the warning
            // color and keeps that color for the rest of the dialog.
            Label error = Theme.Label("例: 00:01:23.500", Theme.Muted);
            error.SetBounds(20, 148, 370, 32);

            // These are captured locals because out parameters cannot be used in the delegate. If
            // A parses but B fails, pa already holds the new A. That value is replaced by the next
            // successful attempt before OK can be set.
            double pa = a, pb = b;
            Button apply = Theme.Button("リピート開始", delegate
            {
                // The checks short-circuit left to right, so B is not parsed when A fails. The
                // 0.05 s minimum gap matches the one ABLoopRange uses.
                if (!PlayerTime.TryParse(inputA.Text, out pa) || !PlayerTime.TryParse(inputB.Text, out pb) || pb <= pa + 0.05 || (duration > 0 && pb > duration + 0.001))
                {
                    error.ForeColor = Theme.Warning;
                    error.Text = "A < B、かつ動画の長さ以内で入力してください。";
                    return;
                }
                form.DialogResult = DialogResult.OK;
            }, true);
            apply.SetBounds(166, 197, 128, 30);
            Button cancel = Theme.Button("キャンセル", delegate { form.DialogResult = DialogResult.Cancel; }, false);
            cancel.SetBounds(302, 197, 88, 30);

            form.Controls.AddRange(new Control[] { guide, labelA, labelB, inputA, inputB, error, apply, cancel });
            form.AcceptButton = apply;
            form.CancelButton = cancel;
            form.Shown += delegate
            {
                NativeMethods.DarkTitle(form.Handle);
                inputA.SelectAll();
                inputA.Focus();
            };
            if (form.ShowDialog(owner) != DialogResult.OK) return false;
            resultA = pa;
            resultB = pb;
            return true;
            }
        }

        /// <summary>
        /// Shows text read-only in a resizable modal window. There is no result; the user can only
        /// close it.
        /// </summary>
        public static void Text(IWin32Window owner, string title, string text)
        {
            using (Form form = Create(title, 670, 565))
            {
            // Replaces the fixed border from Create so the window can resize. The minimum size
            // keeps the text area and the footer usable.
            form.FormBorderStyle = FormBorderStyle.Sizable;
            form.MinimumSize = new Size(500, 340);

            // Dock Fill makes the box take whatever area is left after the bottom footer is
            // docked.
            TextBox box = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Background,
                ForeColor = Theme.Text,
                Text = text,
                Dock = DockStyle.Fill,
                Font = new Font("Yu Gothic UI", 10f),
                AccessibleName = title
            };

            // The panel padding insets the right-docked close button from the footer's edges.
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10) };
            // Calling Close on a modal form ends ShowDialog; the resulting DialogResult is
            // ignored.
            Button close = Theme.Button("閉じる", delegate { form.Close(); }, false);
            close.Dock = DockStyle.Right;
            close.Width = 95;
            footer.Controls.Add(close);

            // The form padding insets both docked children from the window edges.
            form.Padding = new Padding(22);
            form.Controls.Add(box);
            // WinForms docks controls in reverse z-order. The footer, added after the box, is laid
            // out first and takes the bottom strip, so the Fill box only gets the space above it.
            form.Controls.Add(footer);
            // Esc closes the viewer through the close button.
            form.CancelButton = close;
            // Focus goes to the close button, and clearing the selection keeps the text from
            // appearing highlighted.
            form.Shown += delegate
            {
                NativeMethods.DarkTitle(form.Handle);
                close.Focus();
                box.SelectionLength = 0;
            };
            form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Joins the guide lines with Environment.NewLine into one string and shows it through
        /// Text. Empty entries become blank lines between sections, and the last line appends
        /// Program.Version.
        /// </summary>
        public static void Help(IWin32Window owner)
        {
            Text(owner, "ZenneLia — 操作ガイド", string.Join(Environment.NewLine,
                "複数動画と配置",
                "動画を複数ドロップすると、1つの窓に最大16本を独立表示します。",
                "映像にマウスを置くと操作バーを表示し、離れて1秒で消えます。",
                "非アクティブな窓でも、フォーカスを奪わず下部メニューを表示します。",
                "操作する動画はクリックせずホバーで選択。Ctrl+Tabでも切り替えられます。",
                "ファイルD&Dは中央で置換、周囲で分割追加。領域の案内を表示します。",
                "中央へ複数ファイルを落とすと、先頭で置換し、残りを別画面へ追加します。",
                "新しく開いた動画は自動再生します。置換前の一時停止は引き継ぎません。",
                "上部の「配置」で自動・格子・縦・横・列数指定を選択します。",
                "映像またはバーの「⠿ 番号」を別の映像へドロップすると位置を交換します。",
                "単独表示では映像をドラッグしてウィンドウを移動できます。",
                "拡大映像はCtrl+ドラッグでパンします。",
                "「×」はその動画を閉じます。Ctrl+Wはウィンドウ全体を閉じます。",
                "",
                "【動画テスト】",
                "Ctrl+Shift+T または上部の「動画テスト」で比較画面を開きます。",
                "基準を選び「先頭へ揃える」、または時刻を入力して「揃えて再生」。",
                "全動画のシーク完了後に開始します。ABは一時解除、速度は1倍になります。",
                "表の補正は「動画の時刻＝基準時刻＋補正」。対応点からも登録できます。",
                "VMAF・SSIM・PSNRは元動画の短区間を測定し、結果を順次更新します。",
                "測定した時刻と条件を確認し、必要な結果はCSVへ保存してください。",
                "",
                "まとめて操作（同じウィンドウ内の動画すべて）",
                "Shift + Space            全一時停止 / 全再生",
                "1本でも再生中なら全一時停止、すべて一時停止中なら全再生します。",
                "Shift + ← →             全動画をそれぞれ5秒戻す / 進める",
                "Ctrl + Shift + ← →    全動画をそれぞれ30秒戻す / 進める",
                "Shift + ↑ ↓ / ホイール  全動画の音量をそれぞれ5%変更",
                "単独表示で隠れた動画も対象です。別の窓には影響しません。",
                "",
                "基本操作（選択中の動画）",
                "Space / 再生ボタン  再生・一時停止（映像のクリックでは変えません）",
                "← →                       5秒戻る / 進む",
                "Ctrl + ← →              30秒戻る / 進む",
                "Alt + ← →                1秒戻る / 進む",
                "↑ ↓ / ホイール          音量を5%変更",
                "M                            ミュート",
                "映像ダブルクリック    動画サイズに合わせてウィンドウを調整",
                "F / F11 / Alt+Enter       全画面切替",
                "Esc                         全画面を解除",
                "",
                "区間リピート・映像",
                "[ → ]                       開始点 → 終了点を指定してリピート",
                "]だけでも先頭から現在位置までをリピートできます。",
                "Shift+[ / Shift+]        開始点 / 終了点をそれぞれ解除",
                "再生終了・停止・別動画への切替で両点を消去します。",
                "L                            指定したA–Bリピートをオン / オフ",
                "C                            A–B区間を解除",
                "Ctrl + L                    動画全体のリピート（標準ON）",
                "終端から先頭へ戻って再生します。ON/OFFは次回にも保存します。",
                "+ − / Ctrl + ホイール  動画を拡大・縮小（25〜800%）",
                "0                            ズームと表示位置をリセット",
                "拡大中にCtrl+ドラッグ 映像の表示位置を移動",
                "Ctrl+[ / Ctrl+]          速度を下げる / 上げる",
                "Backspace               再生速度を1倍に戻す",
                ", .                          1フレーム戻る / 進む（一時停止）",
                "S                            PNGスクリーンショットを保存",
                "V / J                       字幕表示切替 / 字幕トラック切替",
                "",
                "ファイル・ウィンドウ",
                "Ctrl + O                   分割してファイルを開く（複数選択可）",
                "ファイルメニューの「この画面を置き換えて開く」で置換も選べます。",
                "Ctrl + D                   DVD・Blu-ray・ISOを開く",
                "Ctrl + Shift + O         プレイリストに追加",
                "Ctrl + N                   新しいウィンドウで起動",
                "Ctrl + P                   プレイリストの表示切替",
                "Ctrl + T                   最前面表示を切替",
                "Ctrl + G                   時刻を指定して移動",
                "N / P                       次 / 前のファイル",
                "",
                "100% はウィンドウに収まる表示です。画面を拡大しても、",
                "元の動画ファイルは変更されません。",
                "",
                "サイズ・位置・音量は変更時に保存されます。多重起動でも",
                "再生は独立し、操作していないウィンドウが設定を上書きしません。",
                "終了時の再生位置は、次に同じ動画ファイルを開いたときに復元します。",
                "",
                "DVD・Blu-ray・ISO",
                "Ctrl+D で光学ドライブ・ISO・ディスクフォルダーを開きます。",
                "ISO、BDMV、VIDEO_TSはドラッグ＆ドロップにも対応しています。",
                "最も長いタイトルから再生します。「再生 → ディスクタイトル」",
                "「再生 → チャプター」で切り替えられます。タイトル切替時は",
                "A–B区間を解除します。ディスクの再生位置は保存しません。",
                "AACS Blu-ray用にlibaacsを同梱しています。「ツール → Blu-rayの鍵・",
                "ライブラリ」で手元のKEYDB.cfgを配置してください。ディスクに対応する",
                "鍵が必要です。鍵・証明書は同梱しません。BD+等は追加条件があります。",
                "DVD/BD-J等のディスクメニューは非対応です。",
                "",
                "HLS・保存・メディア情報",
                "Ctrl+U で配信URLまたはm3u8を開きます。鍵は通常、自動取得します。",
                "手元のAES-128鍵は対象URIを指定して使えます。「ツール → HLSの画質・",
                "音声・字幕」で画質と言語、音声のみを選べます。",
                "Ctrl+S でVODを先頭から保存、ライブは録画します。停止して確定、",
                "または取り消しが可能です。初回保存は約115MBのエンジンを取得します。",
                "Ctrl+I でコーデック、音声形式、実際のHW使用を常時表示できます。",
                "HLS字幕はVODの通常のWebVTTに対応します。",
                "DRM、低遅延HLS制御、新しい暗号方式の一部は非対応です。",
                "",
                "ハードウェアデコード",
                "各動画の⋯メニューのCPU / GPU、またはCtrl+Hで切り替えます。",
                "再生位置・一時停止・AB区間を保ちます。GPUは最後に選んだ",
                "方式を使います。Ctrl+Iでその動画の実際の使用方式を確認できます。",
                "「ツール → ハードウェアデコード」で方式を選べます。通常は",
                "「自動（推奨）」を使用してください。対応GPU・コーデックで",
                "GPUを使用し、利用できなければCPUへ切り替わります。",
                "映像が乱れる場合は「メモリーにコピー」または「無効」を試せます。",
                "Ctrl+Iで実際の使用方式を確認できます。",
                "",
                "シークプレビュー",
                "バーにマウスを合わせるかドラッグすると、その位置の画像を表示。",
                "ローカル動画は先読みし、移動中も画像を消さず指定位置へ更新します。",
                "近傍画像を表示中は、画像の実時刻を指定位置と分けて表示します。",
                "本編の再生・一時停止を維持します。音声のみ、ライブHLS、",
                "シークできない入力では時刻表示を使います。",
                "",
                "ZenneLia " + Program.Version + "  /  playback by mpv"));
        }
    }
}
