/*
 * Drives the running app through AppHost in three scenarios. The first chooses an HLS variant,
 * audio and subtitle rendition in one tile and saves that choice to a file. The second lays out,
 * focuses, removes and group-pauses three tiles, and the third aligns and measures two tiles in
 * the comparison window. Private tile members are reached by reflection, so their names and
 * parameters must match. UI state is read and changed only through app.UI, and app.WaitUntil polls
 * for results; the last test also drives a real save dialog and mouse click with xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZenneLia.Tests
{
    /// <summary>HLS choice and saving, three tiles with their layouts, and the comparison window, as the window runs them.</summary>
    [Collection("app")]
    public class HlsTilesAndComparisonTests
    {
        /// <summary>
        /// Instance non-public members, used to read a tile's private fields.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// True once the Get task finishes within three seconds with a non-null title. A faulted
        /// task counts as false, so the caller polls again.
        /// </summary>
        static bool SubtitleSelected(Task<object> title)
        {
            try { return title.Wait(3000) && title.Result != null; }
            catch (AggregateException) { return false; }
        }

        [Fact]
        public void HlsQualityAudioAndSubtitleChosenInATilePlayAndSaveToAFile()
        {
            using (var app = new AppHost())
            {
                // Two video variants, two audio renditions and a WebVTT rendition without LANGUAGE,
                // as ffmpeg writes them.
                string srt = Path.Combine(app.Folder, "sub.srt"), master = Path.Combine(app.Folder, "master.m3u8");
                // A single cue spanning the clip's four seconds gives the subtitle stream.
                File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:04,000\nsubtitle\n");
                // ffmpeg writes a master playlist with two video variants, the second scaled to
                // 160x120. It also writes two audio renditions, the default tagged jpn and the
                // other eng, and one WebVTT rendition, all next to master.m3u8.
                Tools.Run("ffmpeg", "-nostdin -v error -f lavfi -i testsrc=size=320x240:rate=25:duration=4 -f lavfi -i sine=duration=4 -f lavfi -i sine=frequency=880:duration=4 " +
                    "-i \"" + srt + "\" -map 0:v -map 0:v -map 1:a -map 2:a -map 3:s -c:v libx264 -preset ultrafast -g 25 -s:v:1 160x120 -b:v:0 600k -b:v:1 200k " +
                    "-c:a aac -c:s webvtt -f hls -hls_time 2 -hls_list_size 0 -hls_playlist_type vod -master_pl_name master.m3u8 " +
                    "-var_stream_map \"v:0,s:0,agroup:aud,sgroup:subs v:1,agroup:aud a:0,agroup:aud,default:yes,language:jpn a:1,agroup:aud,language:eng\" \"" +
                    Path.Combine(app.Folder, "stream_%v.m3u8") + "\"");
                app.Start();
                MainForm tile = app.UI(() => app.Host.ActivePlayer);
                // The tile opens the master playlist through its private method, as it would for a
                // user's choice.
                app.UI(() => AppHost.Call(tile, "OpenHlsAsync", new HlsOpenRequest { Input = master }, false));
                app.WaitUntil(() => tile.IsPlaying);

                // currentHls holds the binding whose public Session field exposes the parsed
                // manifest.
                object binding = app.UI(() => tile.GetType().GetField("currentHls", Private).GetValue(tile));
                var session = (HlsSession)binding.GetType().GetField("Session").GetValue(binding);
                // Picks the 120-line variant, the eng audio and the only SUBTITLES rendition by
                // id, so the choice differs from the default jpn audio.
                var selection = new HlsSelection {
                    VariantIndex = session.Manifest.Variants.Single(v => v.Height == 120).Index,
                    AudioRenditionId = session.Manifest.Renditions.Single(r => r.Language == "eng").Id,
                    SubtitleRenditionId = session.Manifest.Renditions.Single(r => r.Type == "SUBTITLES").Id };
                app.UI(() => AppHost.Call(tile, "SelectHlsRenditionAsync", binding, selection));
                // The engine is asked off the UI thread, whose context the reply continues on.
                var clock = Stopwatch.StartNew();
                // Each pass starts a fresh Get on the UI thread and waits for it outside that
                // thread, polling every 200 ms for at most 15 s.
                while (!SubtitleSelected(app.UI(() => (Task<object>)AppHost.Call(tile, "Get", "current-tracks/sub/title"))))
                {
                    Assert.True(clock.ElapsedMilliseconds < 15000, "no subtitle track");
                    System.Threading.Thread.Sleep(200);
                }

                string output = Path.Combine(app.Folder, "saved.mkv");
                binding = app.UI(() => tile.GetType().GetField("currentHls", Private).GetValue(tile));
                var saving = app.UI(() => (Task)AppHost.Call(tile, "StartStreamSaveAsync", binding, selection, output));
                app.WaitUntil(() => saving.IsCompleted, 20000);
                // ffprobe prints each stream's type and height as CSV. With N/A removed and
                // trailing commas trimmed, "audio,N/A" becomes "audio", so one 120-line video, one
                // audio and one subtitle stream are expected.
                string streams = Tools.Run("ffprobe", "-v error -show_entries stream=codec_type,height -of csv=p=0 \"" + output + "\"");
                Assert.Equal(new[] { "video,120", "audio", "subtitle" }, streams.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Replace("N/A", "").Trim(',')));
            }
        }

        [Fact]
        public void ThreeTilesFollowEachLayoutFocusCloseAndPauseTogether()
        {
            using (var app = new AppHost())
            {
                // 20 s clips keep playing through all the layout, focus and removal steps.
                string[] clips = { app.MakeClip("a.mkv", 20), app.MakeClip("b.mkv", 20), app.MakeClip("c.mkv", 20) };
                app.Start(clips);
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Count(s => s.Available) == 3);
                MainForm[] tiles = app.UI(() => app.Host.ReadComparisonMedia().Select(s => s.Player).ToArray());
                // Reads each tile's video rectangle on the UI thread after every layout change.
                Func<System.Drawing.Rectangle[]> bounds = () => app.UI(() => tiles.Select(t => t.TileVideoBounds).ToArray());

                app.UI(() => { app.Host.SetLayout(MultiVideoLayoutMode.Vertical); return 0; });
                var r = bounds();
                // Vertical stacks the tiles top to bottom, and Horizontal puts them left to right.
                Assert.True(r[0].Bottom <= r[1].Top && r[1].Bottom <= r[2].Top);
                app.UI(() => { app.Host.SetLayout(MultiVideoLayoutMode.Horizontal); return 0; });
                r = bounds();
                Assert.True(r[0].Right <= r[1].Left && r[1].Right <= r[2].Left);
                app.UI(() => { app.Host.SetLayout(MultiVideoLayoutMode.Columns, 2); return 0; });
                r = bounds();
                // Two columns put tiles 0 and 1 side by side and tile 2 on the row below.
                Assert.True(r[0].Right <= r[1].Left && r[1].Bottom <= r[2].Top);

                // Focusing tile 1 hides the others, and a second toggle on the same tile shows all
                // three again.
                app.UI(() => { app.Host.ToggleFocusPlayer(tiles[1]); return 0; });
                Assert.Equal(new[] { false, true, false }, app.UI(() => tiles.Select(t => t.Visible).ToArray()));
                app.UI(() => { app.Host.ToggleFocusPlayer(tiles[1]); return 0; });
                Assert.All(app.UI(() => tiles.Select(t => t.Visible).ToArray()), Assert.True);

                // After removal the host lists two media. Both remaining tiles must be playing
                // before the group play-pause, so one toggle must pause both.
                app.UI(() => { app.Host.RemovePlayer(tiles[2]); return 0; });
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Length == 2);
                app.WaitUntil(() => tiles[0].IsPlaying && tiles[1].IsPlaying);
                app.UI(() => { app.Host.PerformGroupAction("group-playpause", tiles[0]); return 0; });
                app.WaitUntil(() => !tiles[0].IsPlaying && !tiles[1].IsPlaying);
            }
        }

        [Fact]
        public void ComparisonWindowAlignsTwoTilesAndMeasuresThem()
        {
            using (var app = new AppHost())
            {
                // The second clip is desaturated with hue=s=0, so the measured similarity must lie
                // between 0.3 and 0.999.
                app.Start(app.MakeClip("a.mkv", 6), app.MakeClip("b.mkv", 6, "-vf hue=s=0"));
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Count(s => s.Available) == 2);
                ComparisonWindow window = app.UI(() => { app.Host.ShowComparisonWindow(); return Application.OpenForms.OfType<ComparisonWindow>().Single(); });
                // all is declared first so the lambda can call itself, flattening the control tree
                // depth-first. find returns the first control with the given text.
                Func<Control, Control[]> all = null;
                all = c => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(all)).ToArray();
                Func<string, Control> find = text => all(window).First(c => c.Text == text);

                // The target time goes into the control with that accessible name, and then the
                // align button is clicked. Every tile must end up paused within 50 ms of 2 s.
                app.UI(() => { all(window).First(c => c.AccessibleName == "全動画の移動先の基準時刻").Text = "00:02.000"; ((Button)find("時刻へ揃える")).PerformClick(); return 0; });
                app.WaitUntil(() => app.Host.ReadComparisonMedia().All(s => Math.Abs(s.Position - 2) < 0.05 && !s.Player.IsPlaying));

                // The button is enabled once the alignment has ended, as a user sees it.
                app.WaitUntil(() => find("現在位置を測定").Enabled);
                app.UI(() => { ((Button)find("現在位置を測定")).PerformClick(); return 0; });
                var grid = app.UI(() => all(window).OfType<DataGridView>().Single());
                // Row 1, column 5 holds the second tile's similarity as invariant-culture text,
                // shown as a dash until it is measured. The wait allows up to 60 s.
                app.WaitUntil(() => grid.Rows[1].Cells[5].Value as string != "—", 60000);
                double ssim = app.UI(() => double.Parse((string)grid.Rows[1].Cells[5].Value, System.Globalization.CultureInfo.InvariantCulture));
                Assert.InRange(ssim, 0.3, 0.999);

                // With continuous measurement on, an offset being typed stays in its editor when the
                // next measurement falls due, 5 s after the last one ended.
                var continuous = app.UI(() => all(window).OfType<CheckBox>().Single(c => c.Text.StartsWith("連続")));
                app.UI(() => continuous.Checked = true);
                app.WaitUntil(() => find("現在位置を測定").Enabled, 60000);
                // BeginEdit(true) opens the cell's editor, and its text becomes 0.5 without ending
                // the edit.
                app.UI(() => { grid.CurrentCell = grid.Rows[1].Cells[1]; grid.BeginEdit(true); return grid.EditingControl.Text = "0.5"; });
                System.Threading.Thread.Sleep(6000);
                Assert.True(app.UI(() => grid.IsCurrentCellInEditMode && grid.EditingControl.Text == "0.5"));
                // The edit is cancelled and continuous measurement turned off, so no timed
                // measurement runs during the save.
                app.UI(() => { grid.CancelEdit(); grid.EndEdit(); continuous.Checked = false; return 0; });

                // The save dialog is modal: the tiles' windows hide while it is open and show again
                // after it. Then a real click on 全再生 must reach the comparison window.
                string csv = Path.Combine(app.Folder, "results.csv");
                // BeginInvoke posts the click, so the modal dialog's loop does not keep app.UI
                // from returning.
                app.UI(() => window.BeginInvoke(new Action(((Button)find("測定CSVを保存")).PerformClick)));
                app.WaitUntil(() => Application.OpenForms.OfType<Form>().Any(f => f.Visible && f.Text.StartsWith("測定結果をCSVへ保存")));
                // After a one-second pause, xdotool selects all text in the dialog's focused field
                // and types the CSV path, then presses Return.
                Tools.Run("xdotool", "sleep 1 key ctrl+a type \"" + csv + "\"");
                Tools.Run("xdotool", "key Return");
                // CanFocus turns true again only when the window is visible and enabled, which
                // happens once the dialog has closed.
                app.WaitUntil(() => File.Exists(csv) && window.CanFocus);
                System.Threading.Thread.Sleep(500);
                // The button's centre is converted to screen coordinates for a real pointer click.
                var play = app.UI(() => { var b = find("全再生"); return b.PointToScreen(new System.Drawing.Point(b.Width / 2, b.Height / 2)); });
                Tools.Run("xdotool", "mousemove " + play.X + " " + play.Y + " click 1");
                app.WaitUntil(() => app.Host.ReadComparisonMedia().All(s => s.Player.IsPlaying), 10000);
            }
        }
    }
}
