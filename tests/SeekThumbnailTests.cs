/*
 * Integration tests for the seek-preview thumbnail service, run against real media that ffmpeg
 * generates once per test class in a temporary folder. The ThumbnailMedia fixture builds a
 * 4-second 320x240 test-pattern clip with a keyframe every second and a sound file with no
 * picture, and obtains the engine path before any test runs. Each test opens a fresh service on
 * one of those files through Open and drives it with Request, which blocks for at most 15 seconds.
 * Pixels turns bitmaps into raw ARGB bytes so that frames can be compared exactly, and
 * ProcessesHolding scans Linux /proc descriptors to check that Clear releases the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZenneLia.Tests
{
    /// <summary>A 4:3 test pattern with a running counter, and a sound with no picture.</summary>
    public sealed class ThumbnailMedia : IDisposable
    {
        /// <summary>
        /// The random GUID suffix keeps repeated or parallel runs from sharing, or deleting, each
        /// other's media; Dispose removes the whole folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zennelia-thumb-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Clip, Sound, Engine;

        public ThumbnailMedia()
        {
            Directory.CreateDirectory(Folder);
            // The lavfi testsrc runs at 10 fps with -g 10, which puts a keyframe every 10 frames,
            // that is once a second; the priming test relies on this spacing.
            Clip = Make("clip.mkv", "-f lavfi -i testsrc=size=320x240:rate=10:duration=4 -pix_fmt yuv420p -g 10");
            // A sine source gives audio only, so a request against this file checks what happens
            // when there is no video stream.
            Sound = Make("sound.mka", "-f lavfi -i sine=duration=2");
            // The constructor blocks on the async installer because a constructor cannot await;
            // the fixture is built once per class, so every test shares this engine path.
            Engine = EngineInstaller.EnsureAsync(null, CancellationToken.None).Result;
        }

        string Make(string name, string input)
        {
            string path = Path.Combine(Folder, name);
            // -y lets ffmpeg overwrite an existing file, and -v error limits its output to errors.
            Tools.Run("ffmpeg", "-v error -y " + input + " " + path);
            return path;
        }

        /// <summary>
        /// The recursive delete removes the generated media once every test in the class has
        /// finished.
        /// </summary>
        public void Dispose() { Directory.Delete(Folder, true); }
    }

    public class SeekThumbnailTests : IClassFixture<ThumbnailMedia>
    {
        readonly ThumbnailMedia media;
        public SeekThumbnailTests(ThumbnailMedia media) { this.media = media; }

        /// <summary>
        /// 256 and 144 form the box that the first test expects frames to be fitted into; capacity
        /// and prime default to 48 and 12 unless a test lowers them.
        /// </summary>
        SeekThumbnailService Open(string source, int capacity = 48, int prime = 12)
        {
            var service = new SeekThumbnailService(media.Engine, capacity, 256, 144, prime, 10000, 15000);
            service.SetSource("1:-1:1", source, new Dictionary<string, object> { { "vid", "1" } });
            return service;
        }

        static Bitmap Request(SeekThumbnailService service, double seconds)
        {
            // The 15-second wait turns a hung request into a failed assertion instead of a stuck
            // test run.
            Task<Bitmap> task = service.RequestAsync(seconds, CancellationToken.None);
            Assert.True(task.Wait(15000));
            return task.Result;
        }

        static byte[] Pixels(Bitmap image)
        {
            // Locking as 32bpp ARGB gives every bitmap the same byte layout, so two frames compare
            // equal only when every pixel matches.
            BitmapData data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Stride times height also covers any row padding, so the copy takes the whole
                // locked buffer.
                byte[] bytes = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { image.UnlockBits(data); }
        }

        [Fact]
        public async Task RequestsGiveTheFramesAtTheirTimesFittedAndCached()
        {
            using (SeekThumbnailService service = Open(media.Clip))
            using (Bitmap early = Request(service, 0.5))
            using (Bitmap late = Request(service, 3.0))
            {
                // 320x240 fitted into 256x144 keeps the aspect.
                Assert.Equal(new Size(192, 144), early.Size);
                Assert.Equal(new Size(192, 144), late.Size);
                // The test pattern's running counter differs between 0.5 s and 3.0 s, so the two
                // frames must not be identical.
                Assert.NotEqual(Pixels(early), Pixels(late));
                // Cached by the frame's actual time, so a nearby request needs no engine work.
                double frameSeconds;
                // 0.52 with a 0.1 window reaches the frame cached for the 0.5 request; the out
                // value gives that frame's own time, which at 10 fps must fall between 0.45 and
                // 0.55.
                using (Bitmap cached = service.TryGetCachedPreview(0.52, 0.1, out frameSeconds))
                    Assert.Equal(Pixels(early), Pixels(cached));
                Assert.InRange(frameSeconds, 0.45, 0.55);
                Task<Bitmap> again = service.RequestAsync(0.53, CancellationToken.None);
                // The task is already complete, which shows the request was answered from the
                // cache and never queued.
                Assert.True(again.IsCompleted);
                using (Bitmap hit = await again) Assert.Equal(Pixels(early), Pixels(hit));
                // The cached frames sit near 0.5 and 3.0, so none lies within 0.3 of 1.7 and the
                // lookup returns null.
                Assert.Null(service.TryGetCachedPreview(1.7, 0.3, out frameSeconds));
            }
        }

        [Fact]
        public void PrimeFillsTheCacheAcrossTheTimeline()
        {
            // The event counts down from four previews; the IsSet check stops Signal from throwing
            // when previews keep arriving after the count has reached zero.
            using (var primed = new CountdownEvent(4))
            using (SeekThumbnailService service = Open(media.Clip, prime: 4))
            {
                service.PreviewAvailable += s => { if (!primed.IsSet) primed.Signal(); };
                // This asks for 4 previews spread over the first 3.9 seconds of the clip.
                service.Prime(4, 3.9);
                Assert.True(primed.Wait(15000));
                // Keyframe seeks (a keyframe each second) still spread over the whole clip.
                double frameSeconds;
                // A window of 0.26 around 0.25 and around 3.25 covers -0.01–0.51 and 2.99–3.51, so
                // both ends of the clip must hold a cached frame.
                foreach (double part in new[] { 0.25, 3.25 })
                    using (Bitmap frame = service.TryGetCachedPreview(part, 0.26, out frameSeconds)) Assert.NotNull(frame);
            }
        }

        [Fact]
        public void TheCacheKeepsOnlyTheMostRecentFrames()
        {
            using (SeekThumbnailService service = Open(media.Clip, capacity: 2))
            {
                // With room for two frames, the third request pushes out the frame for 1.0 while
                // 2.0 and 3.0 stay. Each bitmap is disposed at once because only the cache is
                // under test.
                foreach (double seconds in new[] { 1.0, 2.0, 3.0 }) Request(service, seconds).Dispose();
                double frameSeconds;
                Assert.Null(service.TryGetCachedPreview(1.0, 0.2, out frameSeconds));
                using (Bitmap kept = service.TryGetCachedPreview(2.0, 0.2, out frameSeconds)) Assert.NotNull(kept);
            }
        }

        [Fact]
        public void CancelPendingEndsRequestsAtOnceAndKeepsTheSource()
        {
            using (SeekThumbnailService service = Open(media.Clip))
            {
                Task<Bitmap> request = service.RequestAsync(2.5, CancellationToken.None);
                // The pending request must end as canceled synchronously, with no waiting.
                service.CancelPending();
                Assert.True(request.IsCanceled);
                using (var token = new CancellationTokenSource())
                {
                    request = service.RequestAsync(1.5, token.Token);
                    // Canceling the caller's own token ends only that request.
                    token.Cancel();
                    Assert.True(request.IsCanceled);
                }
                // A later request still returns a frame, so neither way of canceling dropped the
                // source.
                using (Bitmap frame = Request(service, 3.5)) Assert.NotNull(frame);
            }
        }

        [Theory]
        [InlineData("sound")]
        [InlineData("missing")]
        public void SourcesWithoutPicturesGiveNoFrame(string which)
        {
            // The missing path is never created, so the service is given a file that does not
            // exist.
            string source = which == "sound" ? media.Sound : Path.Combine(media.Folder, "missing.mkv");
            using (SeekThumbnailService service = Open(source))
            {
                Stopwatch elapsed = Stopwatch.StartNew();
                Assert.Null(Request(service, 1.0));
                // Null must come back in under 5 seconds, well inside the 15-second request limit.
                Assert.True(elapsed.ElapsedMilliseconds < 5000);
            }
        }

        [Fact]
        public void ClearStopsUsingTheSourceBeforeItReturns()
        {
            using (SeekThumbnailService service = Open(media.Clip))
            {
                Request(service, 1.0).Dispose();
                // After a request, some process holds the clip open, which gives the zero count
                // after Clear its meaning.
                Assert.True(ProcessesHolding(media.Clip) > 0);
                service.Clear();
                // The count is taken right after Clear returns, so any process still holding the
                // file fails the test.
                Assert.Equal(0, ProcessesHolding(media.Clip));
                double frameSeconds;
                // A tolerance of 10 spans the whole 4-second clip, so any cached frame that
                // survived Clear would be found.
                Assert.Null(service.TryGetCachedPreview(1.0, 10, out frameSeconds));
                // Once the source is cleared, a request gives null instead of a frame.
                Assert.Null(Request(service, 1.0));
            }
        }

        /// <summary>
        /// readlink resolves each /proc/&lt;pid&gt;/fd link to the path of the open file; it
        /// returns the number of bytes written and adds no terminator, so only that many bytes are
        /// decoded.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>Processes with the file open, from the descriptors under /proc.</summary>
        static int ProcessesHolding(string path)
        {
            byte[] buffer = new byte[4096];
            int count = 0;
            // Only the all-digit entries under /proc are process directories.
            foreach (string process in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                string[] descriptors;
                // Listing fails for processes that exit during the scan or that the test cannot
                // read; those processes are skipped.
                try { descriptors = Directory.GetFiles(Path.Combine(process, "fd")); }
                catch (Exception) { continue; }
                // A process counts once if any of its descriptors points at exactly this path
                // string.
                if (descriptors.Any(fd => { int n = readlink(fd, buffer, buffer.Length); return n > 0 && Encoding.UTF8.GetString(buffer, 0, n) == path; }))
                    count++;
            }
            return count;
        }
    }
}
