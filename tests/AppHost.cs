using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows under Mono share one X connection, and the engines compete for two cores: the test
// classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenneLia.Tests
{
    /// <summary>
    /// The one UI thread of the test run. Mono's WindowsFormsSynchronizationContext posts every await
    /// continuation through a single static control made on the first thread that needed it, so a
    /// window on any later UI thread never resumes its awaits; every test window lives here.
    /// </summary>
    internal static class UiThread
    {
        static readonly Control marshal = Start();

        static Control Start()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return control;
        }

        internal static T Invoke<T>(Func<T> action) => (T)marshal.Invoke(action);
    }

    /// <summary>The command-line tools the tests make their media with and read their results by.</summary>
    internal static class Tools
    {
        /// <summary>
        /// Runs a tool to its end and returns its standard output; a non-zero exit fails the test
        /// with what the tool printed.
        /// </summary>
        internal static string Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // dvdauthor reads the video standard from here.
            info.EnvironmentVariables["VIDEO_FORMAT"] = "NTSC";
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), file + " did not finish");
                Assert.True(process.ExitCode == 0, file + ": " + error.Result);
                return output;
            }
        }

        /// <summary>A DVD folder that dvdauthor makes from an NTSC testsrc clip of the given length.</summary>
        internal static string AuthorDvd(string folder, string name, int seconds)
        {
            string clip = Path.Combine(folder, name + ".mpg"), root = Path.Combine(folder, name);
            Run("ffmpeg", "-nostdin -v error -f lavfi -i testsrc=size=720x480:rate=30000/1001 -f lavfi -i sine -t " + seconds + " -target ntsc-dvd \"" + clip + "\"");
            Run("dvdauthor", "-o \"" + root + "\" -t \"" + clip + "\"");
            Run("dvdauthor", "-o \"" + root + "\" -T");
            return root;
        }
    }

    /// <summary>
    /// The program's window as Program.Main opens it, on the test run's UI thread, with its settings in a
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
            // Without a sound device the engine ends a file with sound as an error once its audio
            // output fails; SDL's dummy output stands in.
            Environment.SetEnvironmentVariable("SDL_AUDIODRIVER", "dummy");
        }

        /// <summary>A clip of testsrc with a sine tone; extra ffmpeg arguments go before the output.</summary>
        public string MakeClip(string name, double seconds, string extra = "")
        {
            string path = Path.Combine(Folder, name);
            Tools.Run("ffmpeg", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "-nostdin -v error -f lavfi -i testsrc=duration={0}:size=320x240:rate=25 -f lavfi -i sine=duration={0} {1} -c:v mpeg4 -c:a aac -shortest \"{2}\"",
                seconds, extra, path));
            return path;
        }

        /// <summary>Opens the window with these arguments, as Program.Main does, and waits until it is shown.</summary>
        public void Start(params string[] args)
        {
            var shown = new ManualResetEventSlim();
            Host = UiThread.Invoke(() =>
            {
                var host = new MultiPlayerForm(args);
                host.Shown += (s, e) => shown.Set();
                host.Show();
                return host;
            });
            Assert.True(shown.Wait(15000));
        }

        /// <summary>Runs on the UI thread.</summary>
        internal T UI<T>(Func<T> action) => (T)Host.Invoke(action);

        /// <summary>Calls a window's private method, as its menu or dialog does.</summary>
        internal static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>Polls on the UI thread until the condition holds, or fails after the timeout.</summary>
        internal void WaitUntil(Func<bool> condition, int milliseconds = 40000)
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
