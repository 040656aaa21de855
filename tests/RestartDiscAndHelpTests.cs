/*
 * Checks state that outlives the window, disc folders dropped on it, and the dialogs it opens.
 * Restart closes the current host with Invoke, waits until it is disposed and starts a new host in
 * the same AppHost, so the second window starts from whatever the first one saved. DialogText
 * starts its action with BeginInvoke so that a modal dialog cannot block the test, then finds the
 * dialog by its title and reads its only text box. Item finds menu entries by exact text, and All
 * walks the control tree at any depth.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZenneLia.Tests
{
    /// <summary>
    /// Resume, recent files and settings across a restart; a DVD folder and a broken Blu-ray folder
    /// dropped on the window; help and version. All through the program's window.
    /// </summary>
    [Collection("app")]
    public class RestartDiscAndHelpTests
    {
        [Fact]
        public void ResumeRecentFilesAndSettingsSurviveARestart()
        {
            using (var app = new AppHost())
            {
                string clip = app.MakeClip("resume.mkv", 12);
                app.Start(clip);
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Any(s => s.Available));
                // seek-forward moves past 5 s from near the start, and topmost is set so that the
                // restart can check it comes back.
                app.UI(() => { app.Host.ActivePlayer.PerformPlayerAction("seek-forward"); app.Host.ActivePlayer.PerformPlayerAction("topmost"); return 0; });
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Any(s => s.Position >= 5));
                Restart(app);

                // The clip comes back from the recent list, at the saved position, in a topmost window.
                var file = app.UI(() => Item(app.Host.ActivePlayer.HostedMenuItems, "ファイル"));
                // Only one clip was played, so entry 0 of the recent list is that clip; both
                // dropdowns are shown before the click.
                app.UI(() => { var recent = Item(file.DropDownItems, "最近使ったファイル"); file.ShowDropDown(); recent.ShowDropDown(); recent.DropDownItems[0].PerformClick(); file.HideDropDown(); return 0; });
                ComparisonMediaState state = null;
                // The wait stores the first available entry in state for the checks below.
                app.WaitUntil(() => (state = app.Host.ReadComparisonMedia().FirstOrDefault(s => s.Available)) != null);
                // The range 4.5 to 8 allows for where the seek landed and for playback before the
                // close.
                Assert.InRange(state.Position, 4.5, 8);
                Assert.True(app.UI(() => app.Host.TopMost));
            }
        }

        [Fact]
        public void DroppedDvdFolderPlaysAndABrokenBluRayFolderIsExplained()
        {
            using (var app = new AppHost())
            {
                string dvd = Tools.AuthorDvd(app.Folder, "DVD", 3);
                string bluRay = Path.Combine(app.Folder, "Broken");
                Directory.CreateDirectory(Path.Combine(bluRay, "BDMV"));
                // A BDMV folder whose index.bdmv holds plain junk text gives a Blu-ray folder that
                // cannot be read.
                File.WriteAllText(Path.Combine(bluRay, "BDMV", "index.bdmv"), "junk");
                app.Start();

                app.UI(() => app.Host.AddFilesAsync(new[] { dvd, bluRay }));
                ComparisonMediaState disc = null;
                // The disc tile is found by its Unavailable text and stored by the wait.
                app.WaitUntil(() => (disc = app.Host.ReadComparisonMedia().FirstOrDefault(s => s.Unavailable == "ディスク・HLSは対象外")) != null);
                Assert.EndsWith("DVD · DVD", disc.Title);
                // A range of 2 to 4 allows slack around the 3 s length passed to AuthorDvd.
                Assert.InRange(disc.Duration, 2, 4);
                // Choosing タイトル 1 from the disc title menu plays that title, on this engine too
                // (loadfile without its index form).
                var switching = app.UI(() => (Task)AppHost.Call(disc.Player, "SelectDiscTitleAsync", 0));
                app.WaitUntil(() => switching.IsCompleted);
                Assert.Null(switching.Exception);
                var path = app.UI(() => (Task<object>)AppHost.Call(disc.Player, "Get", "path"));
                Assert.True(path.Wait(5000));
                Assert.Equal("dvd://0", path.Result);
                app.WaitUntil(() => All(app.Host).OfType<EmptySurface>().Any(e =>
                    e.Visible && e.Heading == "再生できませんでした" && e.Detail.Contains("Blu-ray")));
            }
        }

        [Fact]
        public void HelpAndVersionDialogsOpen()
        {
            using (var app = new AppHost())
            {
                app.Start();
                MainForm player = app.UI(() => app.Host.ActivePlayer);
                var version = app.UI(() => Item(Item(player.HostedMenuItems, "ヘルプ").DropDownItems, "バージョン情報"));
                // The version text must start with the name, three dotted numbers and a CRLF.
                Assert.Matches(@"^ZenneLia \d+\.\d+\.\d+\r\n", DialogText(app, "ZenneLia", () => version.PerformClick()));
                Assert.StartsWith("複数動画と配置", DialogText(app, "ZenneLia — 操作ガイド", () => player.TryHandlePlayerKey(Keys.F1)));
            }
        }

        /// <summary>Opens a modal dialog with the action, returns its text and closes it.</summary>
        static string DialogText(AppHost app, string title, Action open)
        {
            // BeginInvoke returns at once, so the modal loop that open starts does not hold this
            // thread.
            app.Host.BeginInvoke(open);
            Form dialog = null;
            // Only a modal form with exactly this title counts.
            app.WaitUntil(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Text == title)) != null);
            return app.UI(() => { string text = All(dialog).OfType<TextBox>().Single().Text; dialog.Close(); return text; });
        }

        /// <summary>Closes the window as the user does and starts it again, with no files, on the same settings.</summary>
        static void Restart(AppHost app)
        {
            MultiPlayerForm old = app.Host;
            // Close runs through Invoke on the window's own thread, the same path a user's close
            // takes.
            old.Invoke(new Action(old.Close));
            var clock = Stopwatch.StartNew();
            // The wait is for disposal, not only closing, and fails after 10 s.
            while (!old.IsDisposed) { Assert.True(clock.ElapsedMilliseconds < 10000, "window did not close"); System.Threading.Thread.Sleep(100); }
            // Start with no arguments opens no files.
            app.Start();
        }

        static ToolStripMenuItem Item(IEnumerable<ToolStripItem> items, string text)
        {
            return items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }

        static ToolStripMenuItem Item(ToolStripItemCollection items, string text)
        {
            return Item(items.Cast<ToolStripItem>(), text);
        }

        static IEnumerable<Control> All(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

    }
}
