using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenneLia.Tests
{
    /// <summary>
    /// The program's window as Program.Main opens it, on its own UI thread, with its settings in a
    /// temporary folder, and clips made with ffmpeg. Needs X (the tests run under Xvfb), mpv and ffmpeg.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zennelia-app-" + Guid.NewGuid().ToString("N"));
        internal MultiPlayerForm Host;

        public AppHost()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("VALVIRIA_TEST_SETTINGS", Path.Combine(Folder, "settings"));
        }

        /// <summary>A clip of testsrc with a sine tone; extra ffmpeg arguments go before the output.</summary>
        public string MakeClip(string name, double seconds, string extra = "")
        {
            string path = Path.Combine(Folder, name);
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "-nostdin -v error -f lavfi -i testsrc=duration={0}:size=320x240:rate=25 -f lavfi -i sine=duration={0} {1} -c:v mpeg4 -c:a aac -shortest \"{2}\"",
                seconds, extra, path)) { UseShellExecute = false });
            ffmpeg.WaitForExit();
            Assert.Equal(0, ffmpeg.ExitCode);
            return path;
        }

        /// <summary>Opens the window with these arguments, as Program.Main does, and waits until it is shown.</summary>
        public void Start(params string[] args)
        {
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new ThreadContext());
                Host = new MultiPlayerForm(args);
                Host.Shown += (s, e) => shown.Set();
                Application.Run(Host);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(15000));
        }

        /// <summary>
        /// Posts to the thread it is made on. Mono's own WinForms context posts through one control
        /// made on the first thread that used it, which may be another test's thread, long ended.
        /// </summary>
        sealed class ThreadContext : SynchronizationContext
        {
            readonly Control target = new Control();
            public ThreadContext() { target.CreateControl(); }
            public override void Post(SendOrPostCallback d, object state) { target.BeginInvoke(d, state); }
            public override void Send(SendOrPostCallback d, object state) { target.Invoke(d, state); }
            public override SynchronizationContext CreateCopy() { return this; }
        }

        /// <summary>Runs on the UI thread.</summary>
        internal T UI<T>(Func<T> action) => (T)Host.Invoke(action);

        /// <summary>Polls on the UI thread until the condition holds, or fails after the timeout.</summary>
        internal void WaitUntil(Func<bool> condition, int milliseconds = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!UI(condition))
            {
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            try { if (Host != null) Host.Invoke(new Action(Host.Close)); } catch (InvalidOperationException) { }
            Thread.Sleep(500);
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
