/*
 * Checks player actions by driving the window and then reading the engine's own properties back
 * through the tile's private player client. Open starts clips and returns the active tile, Engine
 * reads one property by reflection, and WaitEngine polls that property until a condition holds.
 * Menus are opened level by level with ShowMenu, matched by text prefix, and closed again with
 * CloseMenus. Where an action should be kept, Saved loads the settings from disk to check that it
 * was written.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenneLia.Tests
{
    /// <summary>Volume, zoom, speed and rotation, tracks, chapters, window modes, a screenshot, the decoder switch and the upscaling menu, each on a generated clip in the program's window.</summary>
    [Collection("app")]
    public class PlayerActionTests
    {
        static MainForm Open(AppHost app, string clip)
        {
            app.Start(clip);
            // Waiting for a positive duration as well as availability means the engine has
            // reported the file's length before the test acts.
            app.WaitUntil(() => app.Host.ReadComparisonMedia().Any(s => s.Available && s.Duration > 0));
            // The tile is the host's active player, not one found by index.
            return app.UI(() => app.Host.ActivePlayer);
        }

        /// <summary>The tile's own engine; nothing internal reads these properties back.</summary>
        static object Engine(MainForm tile, string property)
        {
            // Reads the non-public instance field named player; if no such field exists, GetField
            // returns null and every test here fails with a null reference.
            var client = (MpvClient)typeof(MainForm).GetField("player", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tile);
            // Blocks on the async call; a command error from the engine comes back as null, so a
            // property that is not set yet can still be polled.
            try { return client.GetPropertyAsync(property).GetAwaiter().GetResult(); }
            catch (MpvCommandException) { return null; }
        }

        static void WaitEngine(MainForm tile, string property, Func<object, bool> test)
        {
            // Polls up to 100 times at 100 ms, about 10 s, then asserts once more so that a
            // failure message shows the property and its last value.
            for (int i = 0; i < 100 && !test(Engine(tile, property)); i++) Thread.Sleep(100);
            Assert.True(test(Engine(tile, property)), property + " = " + Engine(tile, property));
        }

        /// <summary>
        /// The invariant culture makes a property that arrives as text parse the same way under any
        /// system locale.
        /// </summary>
        static double Number(object value) { return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Loads the settings afresh from the settings folder under app.Folder, so it sees only
        /// what has been written to disk.
        /// </summary>
        static PlayerSettings Saved(AppHost app) { return new SettingsStore(Path.Combine(app.Folder, "settings")).Load(); }

        static ToolStripMenuItem ShowMenu(MainForm tile, params string[] path)
        {
            System.Collections.IEnumerable items = tile.HostedMenuItems;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                // Each step takes the first item whose text starts with the given part, compared
                // ordinally, so an entry with extra text after its name still matches.
                item = items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text, StringComparison.Ordinal));
                item.ShowDropDown();
                items = item.DropDownItems;
            }
            // Returns the last item of the path, or null when the path is empty.
            return item;
        }

        static bool CloseMenus(MainForm tile)
        {
            foreach (var item in tile.HostedMenuItems.OfType<ToolStripMenuItem>()) item.HideDropDown();
            // Returns true so that the call can serve as the value of an expression.
            return true;
        }

        [Fact]
        public void WheelKeysAndActionsSetVolumeZoomSpeedAndRotation()
        {
            using (var app = new AppHost())
            {
                MainForm tile = Open(app, app.MakeClip("v.mkv", 20));
                // The start volume comes from the saved settings and the expected values cap at
                // 100: a saved 98 expects 100 after the wheel and 95 after Down.
                int volume = Saved(app).Volume;
                // The host reads the modifier keys from the wheel message: MK_CONTROL (8) zooms.
                app.UI(() =>
                {
                    // The cursor is placed inside the tile's client area, a third of the way down,
                    // before the wheel messages are filtered.
                    Rectangle bounds = tile.RectangleToScreen(tile.ClientRectangle);
                    Cursor.Position = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 3);
                    // 0x020A is the Windows mouse-wheel message; the high word of wParam holds the
                    // delta of 120, one notch up, and the low word holds the key flags.
                    var zoom = Message.Create(app.Host.Handle, 0x020A, (IntPtr)((120 << 16) | 0x0008), IntPtr.Zero);
                    var plain = Message.Create(app.Host.Handle, 0x020A, (IntPtr)(120 << 16), IntPtr.Zero);
                    // Both messages must be reported as handled; a false from the filter would let
                    // them go on to normal processing.
                    return app.Host.PreFilterMessage(ref zoom) && app.Host.PreFilterMessage(ref plain);
                });
                // One zoom notch is expected to give a video-zoom of 0.25.
                WaitEngine(tile, "video-zoom", v => Math.Abs(Number(v) - 0.25) < 1e-6);
                WaitEngine(tile, "volume", v => Number(v) == Math.Min(100, volume + 5));
                // Ctrl+R rotates by 90 degrees and Down lowers the volume by 5; both keys must
                // report as handled.
                app.UI(() => tile.HandleFixedPlayerKey(Keys.Control | Keys.R) && tile.HandleFixedPlayerKey(Keys.Down));
                WaitEngine(tile, "volume", v => Number(v) == Math.Min(100, volume + 5) - 5);
                // speed-up should take speed from 1 to 1.25; the rotation checked next comes from
                // Ctrl+R above.
                app.UI(() => { tile.PerformPlayerAction("speed-up"); tile.PerformPlayerAction("mute"); return true; });
                WaitEngine(tile, "video-rotate", v => Number(v) == 90);
                WaitEngine(tile, "speed", v => Number(v) == 1.25);
                WaitEngine(tile, "mute", v => Equals(v, true));
            }
        }

        [Fact]
        public void AudioAndSubtitleTracksSwitchAndAnExternalSrtIsSelected()
        {
            using (var app = new AppHost())
            {
                string embedded = Path.Combine(app.Folder, "in.srt"), external = Path.Combine(app.Folder, "out.srt");
                // A last cue near the end keeps the clip whole under MakeClip's -shortest.
                File.WriteAllText(embedded, "1\n00:00:00,000 --> 00:00:19,000\nEMBEDDED\n\n2\n00:00:19,000 --> 00:00:20,000\n-\n");
                File.WriteAllText(external, "1\n00:00:00,000 --> 00:00:20,000\n外部字幕\n");
                // The maps give one video stream, two audio streams and the subtitle stream from
                // in.srt, so audio-next has a second track to move to.
                MainForm tile = Open(app, app.MakeClip("t.mkv", 20, "-f lavfi -i sine=frequency=880:duration=20 -i \"" + embedded
                    + "\" -map 0:v -map 1:a -map 2:a -map 3:s -c:s srt"));
                app.UI(() => { tile.PerformPlayerAction("audio-next"); tile.PerformPlayerAction("subtitle-next"); return true; });
                // After audio-next the current audio track id is 2, the second audio stream.
                WaitEngine(tile, "current-tracks/audio/id", v => v != null && Number(v) == 2);
                // subtitle-next selects the embedded track, whose first cue reads EMBEDDED.
                WaitEngine(tile, "sub-text", v => Equals(v, "EMBEDDED"));
                // A subtitle file alone goes to the active tile and is selected there.
                app.UI(() => app.Host.AddFilesAsync(new[] { external }));
                WaitEngine(tile, "sub-text", v => Equals(v, "外部字幕"));
            }
        }

        [Fact]
        public void TheChapterMenuJumpsToTheChapter()
        {
            using (var app = new AppHost())
            {
                string chapters = Path.Combine(app.Folder, "chapters.txt");
                // With a 1/1000 timebase the second chapter starts at 5000 ms, which the menu
                // shows as 00:05.
                File.WriteAllText(chapters, ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=5000\ntitle=一\n"
                    + "[CHAPTER]\nTIMEBASE=1/1000\nSTART=5000\nEND=20000\ntitle=二\n");
                MainForm tile = Open(app, app.MakeClip("c.mkv", 20, "-i \"" + chapters + "\" -map 0 -map 1 -map_chapters 2"));
                string[] entries = app.UI(() =>
                {
                    ToolStripMenuItem menu = ShowMenu(tile, "再生", "チャプター");
                    // The entry texts are read while the dropdown is open, before the click.
                    string[] texts = menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
                    // Item 1 is the second chapter; the engine counts chapters from 0, so its
                    // chapter property should become 1.
                    menu.DropDownItems[1].PerformClick();
                    CloseMenus(tile);
                    return texts;
                });
                Assert.Equal(new[] { "00:00  一", "00:05  二" }, entries);
                WaitEngine(tile, "chapter", v => v != null && Number(v) == 1);
            }
        }

        [Fact]
        public void FullscreenTopmostFitAndMediaInfoFollowTheirActions()
        {
            using (var app = new AppHost())
            {
                // Scaling to 640x360 with square pixels gives a known size for fit-window to
                // match.
                MainForm tile = Open(app, app.MakeClip("w.mkv", 20, "-vf scale=640:360,setsar=1"));
                app.UI(() => { tile.PerformPlayerAction("fullscreen"); return true; });
                // Fullscreen must cover the whole bounds of the screen that the window is on.
                app.WaitUntil(() => app.Host.IsFullscreen && app.Host.Bounds == Screen.FromControl(app.Host).Bounds);
                app.UI(() => { tile.PerformPlayerAction("escape"); tile.PerformPlayerAction("topmost"); return true; });
                app.WaitUntil(() => !app.Host.IsFullscreen && app.Host.TopMost);
                app.UI(() => { tile.PerformPlayerAction("fit-window"); return true; });
                // fit-window must make the video area exactly the clip's 640x360.
                Assert.Equal(new Size(640, 360), app.UI(() => tile.TileVideoBounds.Size));
                app.UI(() => { tile.PerformPlayerAction("media-info"); return true; });
                // Reading the settings from disk shows that topmost and media info were saved, not
                // only applied.
                PlayerSettings saved = Saved(app);
                Assert.True(saved.AlwaysOnTop);
                Assert.True(saved.MediaInfoVisible);
            }
        }

        [Fact]
        public void AScreenshotLandsAsAPngOfTheFrameInTheFolderLastChosen()
        {
            using (var app = new AppHost())
            {
                var store = new SettingsStore(Path.Combine(app.Folder, "settings"));
                string first = Path.Combine(app.Folder, "first"), folder = Path.Combine(app.Folder, "shots");
                // Asserting the result of Update stops the test here if the folder could not be
                // stored.
                Assert.True(store.Update(s => s.ScreenshotDirectory = first));
                app.Start(app.MakeClip("s.mkv", 20), app.MakeClip("t.mkv", 20));
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Count(s => s.Available) == 2);
                MainForm second = app.UI(() => app.Host.ReadComparisonMedia()[1].Player);
                // A folder chosen after both tiles opened is stored, as a choice in any tile stores it;
                // the second tile's shot goes there.
                Assert.True(store.Update(s => s.ScreenshotDirectory = folder));
                app.UI(() => { second.PerformPlayerAction("screenshot"); return true; });
                // Only a file named t_*.png counts, so the shot from the second tile is expected
                // to carry the prefix of t.mkv.
                app.WaitUntil(() => Directory.Exists(folder) && Directory.GetFiles(folder, "t_*.png").Length == 1);
                // The pause gives the writer time to finish the file before Bitmap opens it.
                Thread.Sleep(300);
                string shot = Directory.GetFiles(folder)[0];
                using (var image = new Bitmap(shot))
                {
                    Assert.Equal(new Size(320, 240), image.Size);
                    // testsrc has colour bars: the frame is not one flat colour.
                    Assert.NotEqual(image.GetPixel(40, 40), image.GetPixel(280, 40));
                }
            }
        }

        [Fact]
        public void TheDecoderSwitchKeepsPlayingOnTheCpu()
        {
            using (var app = new AppHost())
            {
                MainForm tile = Open(app, app.MakeClip("d.mkv", 20));
                // Ctrl+H switches hwdec to no, which must also be saved, and the second press
                // switches it back to auto.
                app.UI(() => tile.HandleFixedPlayerKey(Keys.Control | Keys.H));
                WaitEngine(tile, "hwdec", v => Equals(v, "no"));
                Assert.Equal("no", Saved(app).HardwareDecoderMode);
                app.UI(() => tile.HandleFixedPlayerKey(Keys.Control | Keys.H));
                WaitEngine(tile, "hwdec", v => Equals(v, "auto"));
                // No GPU here: the engine decodes on the CPU and the clip keeps playing.
                WaitEngine(tile, "hwdec-current", v => Equals(v, "no"));
                // A gain of more than 0.5 s after the switch shows that playback went on.
                double before = app.UI(() => app.Host.ReadComparisonMedia()[0].Position);
                app.WaitUntil(() => app.Host.ReadComparisonMedia()[0].Position > before + 0.5);
            }
        }

        [Fact]
        public void UpscalingEntriesSetTheScaleOrReportWhatTheEngineRefuses()
        {
            using (var app = new AppHost())
            {
                MainForm tile = Open(app, app.MakeClip("u.mkv", 20));
                ToolStripMenuItem menu = app.UI(() => ShowMenu(tile, "表示", "拡大画質"));
                // Each pair is a menu index and the scale it should set; index 0 comes last, so
                // lanczos is the current entry when the refused one is clicked.
                foreach (var entry in new[] { Tuple.Create(1, "bilinear"), Tuple.Create(2, "ewa_lanczossharp"), Tuple.Create(0, "lanczos") })
                {
                    app.UI(() => { menu.DropDownItems[entry.Item1].PerformClick(); return CloseMenus(tile); });
                    WaitEngine(tile, "options/scale", v => Equals(v, entry.Item2));
                }
                // The RTX entries need Direct3D 11: the engine refuses the filter, the scale stays
                // and the menu keeps the previous entry checked.
                app.UI(() => { menu.DropDownItems[4].PerformClick(); return CloseMenus(tile); });
                Thread.Sleep(1500);
                // After 1.5 s the scale is still lanczos and vf is empty, so the refused entry
                // changed nothing in the engine.
                Assert.Equal("lanczos", Engine(tile, "options/scale"));
                Assert.Empty(((System.Collections.IEnumerable)Engine(tile, "vf")).Cast<object>());
                // The menu is opened again before Checked is read, and only the first six entries
                // are compared.
                bool[] checks = app.UI(() => { ShowMenu(tile, "表示", "拡大画質"); bool[] c = menu.DropDownItems.OfType<ToolStripMenuItem>().Take(6).Select(i => i.Checked).ToArray(); CloseMenus(tile); return c; });
                // Only index 0, the lanczos entry, stays checked.
                Assert.Equal(new[] { true, false, false, false, false, false }, checks);
            }
        }
    }
}
