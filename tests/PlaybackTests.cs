/*
 * Drives the running player window through an AppHost to check drops, transport keys, the playlist
 * panel and the A–B loop on clips made by MakeClip. Each test starts the host and finds a tile's
 * MainForm through ReadComparisonMedia. It sends keys through TryHandlePlayerKey or clicks menu
 * items and buttons, then polls ReadComparisonState with WaitUntil instead of assuming that a
 * command has already taken effect. Positions and durations are doubles from the engine, so they
 * are compared within a tolerance or after rounding. StartPaused leaves a tile paused just after
 * the start, so that later seeks begin from a known state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenneLia.Tests
{
    /// <summary>Opening by a drop, the transport keys, the playlist panel and the A–B loop.</summary>
    [Collection("app")]
    public class PlaybackTests
    {
        /// <summary>
        /// Returns the player form of the tile at the given index in the comparison list, so index
        /// 0 is the first tile; an index past the end throws from the indexer.
        /// </summary>
        static MainForm Tile(AppHost app, int index = 0) => app.UI(() => app.Host.ReadComparisonMedia()[index].Player);

        static ComparisonMediaState State(AppHost app, MainForm tile) => app.UI(() => tile.ReadComparisonState());

        /// <summary>
        /// Asserts that the tile accepted the key, so a key it does not handle fails the test at
        /// once instead of leaving a later wait to time out.
        /// </summary>
        static void Key(AppHost app, MainForm tile, Keys key) => Assert.True(app.UI(() => tile.TryHandlePlayerKey(key)));

        /// <summary>
        /// Flattens the control tree depth-first, each control before its own children, so labels,
        /// list boxes and buttons nested at any depth can be found; the root itself is not
        /// included.
        /// </summary>
        static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Starts with one clip and waits until it plays, then pauses it.</summary>
        static MainForm StartPaused(AppHost app, string clip)
        {
            app.Start(clip);
            // The wait comes before Tile so that the first entry exists and already reports an
            // available clip.
            app.WaitUntil(() => app.Host.ReadComparisonMedia().Any(st => st.Available));
            MainForm tile = Tile(app);
            // Waiting past 0.2 s proves that playback has started, so the Space sent next pauses
            // it rather than starting it.
            app.WaitUntil(() => tile.ReadComparisonState().Position > 0.2);
            Key(app, tile, Keys.Space);
            app.WaitUntil(() => tile.ReadComparisonState().Paused);
            return tile;
        }

        [Fact]
        public void DropInTheCentreReplacesTheTileAndElsewhereAddsTiles()
        {
            using (var app = new AppHost())
            {
                // Lengths of 3, 4 and 5 s give each file its own duration, and that is how the
                // later assertions tell the tiles apart.
                string first = app.MakeClip("first.mkv", 3), second = app.MakeClip("second.mkv", 4), third = app.MakeClip("third.mkv", 5);
                app.Start(first);
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Any(s => s.Available));
                MainForm tile = Tile(app);
                // Builds a FileDrop data object holding the given paths and routes it to the host
                // at a point computed from the tile's current video bounds.
                Action<string[], Func<Rectangle, Point>> drop = (files, where) => app.UI(() =>
                {
                    Point p = where(tile.TileVideoBounds);
                    app.Host.RouteDragDrop(new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, p.X, p.Y, DragDropEffects.Copy, DragDropEffects.Copy));
                    return true;
                });
                // A drop at the centre of the video area makes the 4 s clip replace the first clip
                // in the same tile, so one tile remains.
                drop(new[] { second }, b => new Point(b.X + b.Width / 2, b.Y + b.Height / 2));
                app.WaitUntil(() => Math.Round(tile.ReadComparisonState().Duration) == 4 && tile.ReadComparisonState().Available);
                Assert.Single(app.UI(() => app.Host.ReadComparisonMedia()));
                // A drop 4 px inside the top-left corner is away from the centre, so both files
                // are added as new tiles.
                drop(new[] { first, third }, b => new Point(b.X + 4, b.Y + 4));
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Count(s => s.Available) == 3);
                // The order 4, 3, 5 shows that the replaced tile kept its place and the dropped
                // files were added after it in the order given.
                Assert.Equal(new[] { 4.0, 3.0, 5.0 }, app.UI(() => app.Host.ReadComparisonMedia()).Select(s => Math.Round(s.Duration)).ToArray());
            }
        }

        [Fact]
        public void KeysPlayPauseSeekAndStepFrames()
        {
            using (var app = new AppHost())
            {
                string clip = app.MakeClip("clip.mkv", 10);
                MainForm tile = StartPaused(app, clip);
                // Home seeks to 0; the wait accepts anything under 0.05 s.
                Key(app, tile, Keys.Home);
                app.WaitUntil(() => tile.ReadComparisonState().Position < 0.05);
                // Right seeks from 0 to 5, the size of the jump that the wait checks to within
                // 0.05 s.
                Key(app, tile, Keys.Right);
                app.WaitUntil(() => Math.Abs(tile.ReadComparisonState().Position - 5) < 0.05);
                // One frame is 0.04 s: a step lands within a frame after the start point, and the step back before it.
                double start = State(app, tile).Position;
                Key(app, tile, Keys.OemPeriod);
                app.WaitUntil(() => tile.ReadComparisonState().Position > start + 0.01 && tile.ReadComparisonState().Position < start + 0.1);
                double stepped = State(app, tile).Position;
                Key(app, tile, Keys.Oemcomma);
                app.WaitUntil(() => tile.ReadComparisonState().Position < stepped - 0.01);
                // After the frame steps the position is back near 5, so Alt+Left, one second back,
                // should settle at 4.
                Key(app, tile, Keys.Left | Keys.Alt);
                app.WaitUntil(() => Math.Abs(tile.ReadComparisonState().Position - 4) < 0.05);
                // The wait needs both an unpaused state and movement past 4.3 s, so a cleared
                // pause flag without real playback does not pass.
                Key(app, tile, Keys.Space);
                app.WaitUntil(() => !tile.ReadComparisonState().Paused && tile.ReadComparisonState().Position > 4.3);

                // 停止, then an entry that is no video and the clip: the clip plays and the tile says so.
                // N on the last entry does nothing and shows no error.
                app.UI(() => { tile.HostedMenuItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "再生").DropDownItems
                    .OfType<ToolStripMenuItem>().Single(i => i.Text == "停止").PerformClick(); return true; });
                // After the stop the tile reports no available clip, which is the starting point
                // for checking that appending files plays again.
                app.WaitUntil(() => !tile.ReadComparisonState().Available);
                string broken = System.IO.Path.Combine(app.Folder, "broken.mkv");
                // 4096 zero bytes give a file with a video extension and no content the engine can
                // play.
                System.IO.File.WriteAllBytes(broken, new byte[4096]);
                // The broken entry comes first, so playback has to get past it to reach the clip.
                app.UI(() => tile.AppendTileFilesAsync(new[] { broken, clip }));
                app.WaitUntil(() => tile.ReadComparisonState().Available && tile.ReadComparisonState().Position > 0.2);
                Assert.False(State(app, tile).Paused);
                Key(app, tile, Keys.N);
                // The pause gives any error label time to appear before the assertion that none
                // has; a wait cannot prove an absence.
                Thread.Sleep(1000);
                Assert.DoesNotContain(app.UI(() => All(tile).OfType<Label>().Select(l => l.Text).ToArray()), t => t.StartsWith("再生エンジンがコマンド"));
                Assert.False(State(app, tile).Paused);
            }
        }

        [Fact]
        public void PlaylistPanelAddsRemovesReordersAndRepeats()
        {
            using (var app = new AppHost())
            {
                // Without audio: where no audio device exists the engine would end every file with an error.
                string a = app.MakeClip("a.mkv", 2, "-an"), b = app.MakeClip("b.mkv", 2, "-an"), c = app.MakeClip("c.mkv", 2, "-an");
                MainForm tile = StartPaused(app, a);
                // Single asserts that the tile holds exactly one list box, the playlist.
                ListBox list = app.UI(() => All(tile).OfType<ListBox>().Single());
                Func<string[]> titles = () => app.UI(() => list.Items.Cast<object>().Select(i => i.ToString()).ToArray());
                // Finds the button with exactly this text and clicks it; Single fails if none or
                // several match.
                Action<string> press = text => app.UI(() => { All(tile).OfType<Button>().Single(x => x.Text == text).PerformClick(); return true; });
                app.UI(() => tile.AppendTileFilesAsync(new[] { b, c }));
                // Appending b and c after a gives three entries.
                app.WaitUntil(() => list.Items.Count == 3);
                // Selecting index 2 (c) and pressing ↑ swaps it with b; the selection follows the
                // entry to index 1, so the ↓ pressed next moves the same entry back.
                app.UI(() => list.SelectedIndex = 2);
                press("↑");
                app.WaitUntil(() => titles().SequenceEqual(new[] { "a.mkv", "c.mkv", "b.mkv" }));
                Assert.Equal(1, app.UI(() => list.SelectedIndex));
                press("↓");
                app.WaitUntil(() => titles().SequenceEqual(new[] { "a.mkv", "b.mkv", "c.mkv" }));
                // Index 1 is b again, so 外す leaves a and c.
                app.UI(() => list.SelectedIndex = 1);
                press("外す");
                app.WaitUntil(() => titles().SequenceEqual(new[] { "a.mkv", "c.mkv" }));
                // List repeat from the 再生 menu: playing on from the end of the last clip comes back to the first.
                Func<string, ToolStripMenuItem> item = text => app.UI(() => tile.HostedMenuItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "再生")
                    .DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text));
                ToolStripMenuItem fileRepeat = item("動画全体をリピート"), listRepeat = item("リスト全体をリピート");
                // Both repeat entries are first cleared if set, so the single click below turns
                // list repeat on whatever state the window opened with.
                if (app.UI(() => fileRepeat.Checked)) app.UI(() => { fileRepeat.PerformClick(); return true; });
                if (app.UI(() => listRepeat.Checked)) app.UI(() => { listRepeat.PerformClick(); return true; });
                app.UI(() => { listRepeat.PerformClick(); return true; });
                // Checking the file entry too confirms that file repeat stayed off.
                Assert.True(app.UI(() => listRepeat.Checked && !fileRepeat.Checked));
                // The next entry starts playing; from the end of the last one the list wraps to the first.
                Key(app, tile, Keys.N);
                // Since b was removed, c is the entry after a; the second wait then needs the 2 s
                // clip to end and the list to wrap.
                app.WaitUntil(() => tile.ReadComparisonState().Title == "c.mkv" && tile.ReadComparisonState().Available);
                app.WaitUntil(() => tile.ReadComparisonState().Title == "a.mkv" && tile.ReadComparisonState().Available);
            }
        }

        [Fact]
        public void LoopFromAToBRepeatsUntilCleared()
        {
            using (var app = new AppHost())
            {
                MainForm tile = StartPaused(app, app.MakeClip("clip.mkv", 6));
                Key(app, tile, Keys.Home);
                app.WaitUntil(() => tile.ReadComparisonState().Position < 0.05);
                // Alt+Right moves 1 s, from 0 to 1, where [ marks A; the second Alt+Right reaches
                // 2 before ] marks B.
                Key(app, tile, Keys.Right | Keys.Alt);
                app.WaitUntil(() => Math.Abs(tile.ReadComparisonState().Position - 1) < 0.05);
                Key(app, tile, Keys.OemOpenBrackets);
                Key(app, tile, Keys.Right | Keys.Alt);
                app.WaitUntil(() => Math.Abs(tile.ReadComparisonState().Position - 2) < 0.05);
                // Setting B jumps to A and plays.
                Key(app, tile, Keys.OemCloseBrackets);
                app.WaitUntil(() => !tile.ReadComparisonState().Paused);
                var seen = new List<double>();
                // Twenty-five samples 100 ms apart span about 2.5 s, longer than the 1 s loop, so
                // at least one return to A should be seen.
                for (int i = 0; i < 25; i++) { Thread.Sleep(100); seen.Add(State(app, tile).Position); }
                // The range 0.95 to 2.1 allows slack around A = 1 and B = 2; a sample beyond it
                // would mean the loop did not hold.
                Assert.All(seen, p => Assert.InRange(p, 0.95, 2.1));
                // A sample under 1.5 shows that the position went back towards A instead of
                // stopping at B.
                Assert.Contains(seen, p => p < 1.5);
                // C clears the loop, so playback runs on past B and beyond 2.5 s.
                Key(app, tile, Keys.C);
                app.WaitUntil(() => tile.ReadComparisonState().Position > 2.5);
            }
        }
    }
}
