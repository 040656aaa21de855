/*
 * Runs MpvClient against a real mpv drawing into a panel of a shared fixture window, and checks
 * where EngineInstaller finds the engine. EngineFixture makes a four-second clip and shows the
 * window once per test class. Each test starts a client on the panel's handle and reads engine
 * messages through Events, which queues every Message so a test can wait for one that matches. The
 * tests cover property reports, exact seeks, the MediaGeneration counter that refuses commands for
 * stale media, how engine exit and Dispose end pending work, and input forwarding by the engine
 * folder's script.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZenneLia.Tests
{
    /// <summary>
    /// A window for the engine to draw into, on the test run's UI thread, and a four-second clip made with
    /// ffmpeg. Needs X (the tests run under Xvfb), mpv and ffmpeg.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        /// <summary>
        /// A fresh folder per fixture, which Dispose deletes while ignoring IO errors.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zennelia-mpv-" + Guid.NewGuid().ToString("N"));
        public readonly string Clip;
        public IntPtr Surface;
        public System.Drawing.Size SurfaceSize = new System.Drawing.Size(288, 162);
        Form form;

        public EngineFixture()
        {
            Directory.CreateDirectory(Folder);
            Clip = Path.Combine(Folder, "clip.mkv");
            // A 4 s, 320x240, 25 fps test pattern with a sine tone. -g 25 puts a keyframe every
            // second, and -shortest ends the file at the shorter stream.
            Tools.Run("ffmpeg", "-nostdin -v error -f lavfi -i testsrc=duration=4:size=320x240:rate=25 -f lavfi -i sine=duration=4 " +
                "-c:v mpeg4 -g 25 -c:a aac -shortest \"" + Clip + "\"");
            // The Shown handler sets Surface on the UI thread. The constructor waits up to 30 s
            // for it, so tests never start with an unset handle.
            var ready = new ManualResetEventSlim();
            form = UiThread.Invoke(() =>
            {
                var window = new Form { ClientSize = new System.Drawing.Size(400, 300) };
                // The panel is smaller than the 400x300 window, so osd-dimensions equal to
                // SurfaceSize shows the engine drew into the panel and not the window.
                var panel = new Panel { Location = new System.Drawing.Point(0, 0), Size = SurfaceSize };
                window.Controls.Add(panel);
                window.Shown += (s, e) => { Surface = panel.Handle; ready.Set(); };
                window.Show();
                return window;
            });
            Assert.True(ready.Wait(30000));
        }

        public void Dispose()
        {
            // Close is posted to the form's thread. An InvalidOperationException, thrown by
            // BeginInvoke when the handle is gone, is ignored.
            try { form.BeginInvoke(new Action(form.Close)); } catch (InvalidOperationException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    public class MpvClientTests : IClassFixture<EngineFixture>
    {
        /// <summary>
        /// The engine folder beside the test binaries, passed to every StartAsync.
        /// </summary>
        static readonly string EngineDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine");
        readonly EngineFixture fixture;

        public MpvClientTests(EngineFixture fixture) { this.fixture = fixture; }

        /// <summary>Messages as they arrive, to wait for one that matches.</summary>
        sealed class Events
        {
            /// <summary>
            /// An unbounded queue filled by the client's Message event on whatever thread raises
            /// it.
            /// </summary>
            readonly BlockingCollection<MpvMessage> queue = new BlockingCollection<MpvMessage>();
            public Events(MpvClient client) { client.Message += queue.Add; }
            /// <summary>
            /// Takes messages in arrival order and discards those that don't match, so a skipped
            /// message cannot be waited for later. Returns null when the deadline passes, after
            /// 10000 ms by default.
            /// </summary>
            public MpvMessage WaitFor(Func<MpvMessage, bool> match, int milliseconds = 10000)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
                while (true)
                {
                    // The remaining time is recomputed on every pass, so skipped messages do not
                    // stretch the total wait.
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !queue.TryTake(out MpvMessage message, left)) return null;
                    if (match(message)) return message;
                }
            }
        }

        async Task<MpvClient> StartAsync()
        {
            var client = new MpvClient();
            await client.StartAsync(fixture.Surface, await EngineInstaller.EnsureAsync(null, CancellationToken.None),
                EngineDirectory, "no", 50, true);
            return client;
        }

        /// <summary>
        /// Engine values arrive boxed in varying numeric types, so they are converted to double
        /// under the invariant culture before comparison.
        /// </summary>
        static double Number(object value) => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public async Task PlaysIntoTheWindowReportsPropertiesAndSeeksExactly()
        {
            using (var client = await StartAsync())
            {
                var events = new Events(client);
                Assert.True(client.IsConnected);
                await client.ObserveAsync();
                // The file loads paused, so the position stays put while the drawing area and
                // seeks are checked.
                await client.CommandAsync("loadfile", fixture.Clip, "replace", new Dictionary<string, object> { { "pause", "yes" } });
                Assert.NotNull(events.WaitFor(m => m.Event == "property-change" && m.Name == "duration" && m.Data != null));
                Assert.NotNull(events.WaitFor(m => m.Event == "playback-restart"));
                // --wid took the panel: the engine's drawing area is the panel's size.
                var osd = (Dictionary<string, object>)await client.GetPropertyAsync("osd-dimensions");
                Assert.Equal(fixture.SurfaceSize.Width, Number(osd["w"]));
                Assert.Equal(fixture.SurfaceSize.Height, Number(osd["h"]));

                // The seek carries the current MediaGeneration, so it is sent. The position must
                // match 2.5 to one decimal place.
                await client.SeekAbsoluteAndWaitAsync(2.5, client.MediaGeneration, CancellationToken.None);
                Assert.Equal(2.5, Number(await client.GetPropertyAsync("time-pos")), 1);
                Assert.True(events.WaitFor(m => m.Event == "seek").IsExplicitSeek);
                // The engine's own seek when a looped file wraps is not one this client asked for.
                await client.CommandAsync("set_property", "loop-file", "inf");
                await client.CommandAsync("set_property", "pause", false);
                Assert.False(events.WaitFor(m => m.Event == "seek").IsExplicitSeek);

                // An engine-side error surfaces as MpvCommandException, whose Error holds the
                // engine's error text.
                var rejected = await Assert.ThrowsAsync<MpvCommandException>(() => client.GetPropertyAsync("no-such-property"));
                Assert.Equal("property not found", rejected.Error);
            }
        }

        [Fact]
        public async Task MediaGenerationMovesWithTheMediaAndStaleCommandsAreRefused()
        {
            using (var client = await StartAsync())
            {
                var events = new Events(client);
                long start = client.MediaGeneration;
                await client.CommandAsync("loadfile", fixture.Clip, "replace", new Dictionary<string, object> { { "pause", "yes" } });
                Assert.NotNull(events.WaitFor(m => m.Event == "file-loaded"));
                long loaded = client.MediaGeneration;
                // Loading a file must raise the counter.
                Assert.True(loaded > start);
                // Appending a playlist entry leaves the current media alone, so the counter stays
                // at loaded.
                await client.CommandAsync("loadfile", fixture.Clip, "append");
                Assert.Equal(2, ((object[])await client.GetPropertyAsync("playlist")).Length);
                Assert.Equal(loaded, client.MediaGeneration);

                // A stale generation or a cancelled token sends nothing; the current one goes through.
                await Assert.ThrowsAsync<OperationCanceledException>(() =>
                    client.CommandForMediaAsync(loaded - 1, CancellationToken.None, "set_property", "pause", false));
                await Assert.ThrowsAsync<OperationCanceledException>(() =>
                    client.CommandForMediaAsync(loaded, new CancellationToken(true), "set_property", "pause", false));
                // pause is still true, so neither refused command reached the engine.
                Assert.Equal(true, await client.GetPropertyAsync("pause"));
                // The current generation goes through and returns the engine's reply, here the 4 s
                // duration.
                Assert.Equal(4, Number(await client.CommandForMediaAsync(loaded, CancellationToken.None, "get_property", "duration")), 0);

                // A successful removal moves it once; a rejected one does not; a rejected next still does.
                await client.CommandAsync("playlist-remove", 1);
                Assert.Equal(loaded + 1, client.MediaGeneration);
                await Assert.ThrowsAsync<MpvCommandException>(() => client.CommandAsync("playlist-remove", 5));
                Assert.Equal(loaded + 1, client.MediaGeneration);
                await Assert.ThrowsAsync<MpvCommandException>(() => client.CommandAsync("playlist-next", "weak"));
                Assert.Equal(loaded + 2, client.MediaGeneration);
                // A seek tied to loaded + 1, now stale, is cancelled instead of sent.
                await Assert.ThrowsAsync<OperationCanceledException>(() =>
                    client.SeekAbsoluteAndWaitAsync(1, loaded + 1, CancellationToken.None));
            }
        }

        [Fact]
        public async Task EngineExitIsReportedButDisposeEndsTheEngineQuietly()
        {
            using (var client = await StartAsync())
            {
                var events = new Events(client);
                long before = client.MediaGeneration;
                // quit is fired without awaiting, and ContinueWith reads the task's exception so
                // the failure is observed.
                _ = client.CommandAsync("quit").ContinueWith(t => t.Exception);
                var exited = events.WaitFor(m => m.Event == "engine-exited");
                // The engine-exited message's error text carries the reason shown to the user.
                Assert.StartsWith("再生エンジンが終了しました", exited.Text("error"));
                Assert.False(client.IsConnected);
                // Engine exit also advances MediaGeneration, so commands tied to the earlier media
                // are refused.
                Assert.True(client.MediaGeneration > before);
                // A dead engine is not a missing property.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetPropertyAsync("pause"));
            }

            // A second client shows that Dispose ends a busy engine: its pending command is
            // cancelled and no engine-exited message follows within 1.5 s.
            var quiet = await StartAsync();
            var quietEvents = new Events(quiet);
            // The engine answers only once the two-second subprocess ends, so the command is still pending.
            Task<object> pending = quiet.CommandAsync("subprocess", new[] { "sleep", "2" }, false);
            quiet.Dispose();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);
            Assert.Null(quietEvents.WaitFor(m => m.Event == "engine-exited", 1500));

            // Disposing before StartAsync completes cancels the start itself.
            var starting = new MpvClient();
            Task start = starting.StartAsync(fixture.Surface, await EngineInstaller.EnsureAsync(null, CancellationToken.None),
                EngineDirectory, "no", 50, true);
            starting.Dispose();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start);
        }

        [Fact]
        public async Task EngineFolderForwardsInputAndTileModeLeavesTheMouseToTheHost()
        {
            using (var client = await StartAsync())
            {
                var events = new Events(client);
                // The actions forwarded within a short while after pressing the keys.
                Func<string[], Task<string>> press = async keys =>
                {
                    foreach (string key in keys) await client.CommandAsync("keypress", key);
                    var actions = new List<string>();
                    for (MpvMessage m; (m = events.WaitFor(e => e.Event == "client-message", 400)) != null;)
                        if ((string)((object[])m.Raw["args"])[0] == "valviria") actions.Add((string)((object[])m.Raw["args"])[1]);
                    return string.Join(" ", actions);
                };
                // The script runs beside the engine's input handling, so a check may need a few tries.
                Func<string[], string, Task<bool>> eventually = async (keys, expected) =>
                {
                    for (int i = 0; i < 15; i++)
                        if (await press(keys) == expected) return true;
                    return false;
                };
                // With tile mode off, a right click is forwarded as context.
                Assert.True(await eventually(new[] { "MBTN_RIGHT" }, "context"));
                // Ctrl+LEFT and Ctrl+o map to seek-back-big and open, in that order.
                Assert.Equal("seek-back-big open", await press(new[] { "Ctrl+LEFT", "Ctrl+o" }));

                await client.CommandAsync("script-message", "valviria-tile-mode", "yes");
                // With tile mode on, the right click yields no action, so only SPACE's playpause
                // is collected.
                Assert.True(await eventually(new[] { "MBTN_RIGHT", "SPACE" }, "playpause"));
            }
        }
    }

    /// <summary>
    /// Checks the order EngineInstaller searches for mpv, using a temporary application folder in a
    /// separate AppDomain.
    /// </summary>
    public class EngineInstallerTests
    {
        /// <summary>Runs the installer in a domain whose application folder is a temporary one.</summary>
        public sealed class Probe : MarshalByRefObject
        {
            /// <summary>
            /// As a MarshalByRefObject it runs in the probe domain, where the application base is
            /// the temporary folder.
            /// </summary>
            public string Engine() => EngineInstaller.EnsureAsync(null, CancellationToken.None).Result;
        }

        [Fact]
        public void TheEngineFolderComesBeforePath()
        {
            string app = Path.Combine(Path.GetTempPath(), "zennelia-app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(app, "engine"));
            // ApplicationBase sets the new domain's base directory, which holds the engine folder.
            var domain = AppDomain.CreateDomain("engine-probe", null, new AppDomainSetup { ApplicationBase = app });
            try
            {
                var probe = (Probe)domain.CreateInstanceFromAndUnwrap(typeof(Probe).Assembly.Location, typeof(Probe).FullName);
                // With the engine folder empty, the installer returns an absolute path to an mpv
                // file elsewhere, here the one found on PATH.
                string onPath = probe.Engine();
                Assert.True(Path.IsPathRooted(onPath) && File.Exists(onPath));
                Assert.Equal("mpv", Path.GetFileName(onPath));
                string local = Path.Combine(app, "engine", "mpv");
                // A file named mpv in the engine folder, even an empty one, is chosen over PATH.
                File.WriteAllText(local, "");
                Assert.Equal(local, probe.Engine());
            }
            finally
            {
                // The domain is unloaded and the folder deleted even when an assertion fails.
                AppDomain.Unload(domain);
                Directory.Delete(app, true);
            }
        }
    }
}
