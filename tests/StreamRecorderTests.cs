/*
 * End-to-end tests for saving an HLS stream with StreamRecorder. In each test, ffmpeg builds a
 * 4-second playlist of 1-second segments inside a temporary directory. OpenAsync can strip the
 * playlist's end markers so that it reads as live, or wrap it in a master playlist with a WebVTT
 * rendition; it then opens the playlist through HlsSession and takes a lease. Source.Request turns
 * the lease and the manifest into a recording request. Each test starts the recorder, then awaits
 * Completion, stops it or cancels it, and checks the state, the progress reports gathered by Sink,
 * and the saved file as ffprobe reads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZenneLia.Tests
{
    public class StreamRecorderTests : IDisposable
    {
        /// <summary>
        /// Several tests check that only the final output remains in this directory, so the HLS
        /// files are placed in a subfolder.
        /// </summary>
        readonly string directory = Path.Combine(Path.GetTempPath(), "zennelia-record-" + Guid.NewGuid().ToString("N"));

        public StreamRecorderTests() { Directory.CreateDirectory(directory); }

        public void Dispose()
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        /// <summary>
        /// Progress may be reported from other threads, so every access to the list holds the lock.
        /// </summary>
        sealed class Sink : IProgress<StreamRecordingProgress>
        {
            readonly List<StreamRecordingProgress> reports = new List<StreamRecordingProgress>();
            public void Report(StreamRecordingProgress value) { lock (reports) reports.Add(value); }
            public bool Reached(StreamRecordingState state) { lock (reports) return reports.Any(r => r.State == state); }
            /// <summary>
            /// LastOrDefault gives the type's default value when no report in that state arrived.
            /// </summary>
            public StreamRecordingProgress Last(StreamRecordingState state) { lock (reports) return reports.LastOrDefault(r => r.State == state); }
        }

        /// <summary>
        /// Opens a 4-second HLS of 1-second segments through the app's session and leases it
        /// as the save flow does. A live stream is the same playlist without its end tag.
        /// </summary>
        sealed class Source : IDisposable
        {
            public HlsSession Session;
            public HlsSessionLease Lease;
            public HlsManifest Manifest;

            /// <summary>
            /// A live stream gets no expected duration; the live test expects its progress to carry
            /// no percent. The end-of-input callback and the target duration come from the lease
            /// and the manifest.
            /// </summary>
            public StreamRecordingRequest Request(string output) => new StreamRecordingRequest
            {
                SourceUrl = Lease.PlaybackUrl, OutputPath = output, IsLive = Manifest.IsLive,
                ExpectedDurationSeconds = Manifest.IsLive ? (double?)null : Manifest.DurationSeconds,
                RequestEndOfInput = Lease.RequestEndOfInput, InputTargetDurationSeconds = Manifest.TargetDurationSeconds,
                IncludeSubtitles = true
            };

            /// <summary>
            /// The lease is released before the session it came from.
            /// </summary>
            public void Dispose() { Lease.Dispose(); Session.Dispose(); }
        }

        async Task<Source> OpenAsync(bool live, bool subtitles = false)
        {
            string folder = Path.Combine(directory, "hls");
            Directory.CreateDirectory(folder);
            string playlist = Path.Combine(folder, "index.m3u8");
            // -g 25 at 25 fps places a keyframe every second, so -hls_time 1 can cut 1-second
            // segments. -hls_list_size 0 keeps all four segments in the playlist, and the vod type
            // adds the end tag.
            Tools.Run("ffmpeg", "-hide_banner -loglevel error -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine=frequency=440 -t 4 "
                + "-c:v libx264 -preset ultrafast -g 25 -c:a aac -f hls -hls_time 1 -hls_list_size 0 -hls_playlist_type vod \"" + playlist + "\"");
            // Removing the end tag and the playlist-type line makes the same segments read as a
            // live playlist.
            if (live) File.WriteAllLines(playlist, File.ReadAllLines(playlist).Where(l => l != "#EXT-X-ENDLIST" && !l.StartsWith("#EXT-X-PLAYLIST-TYPE")));
            if (subtitles)
            {
                // A master playlist with one WebVTT rendition beside the media playlist.
                File.WriteAllText(Path.Combine(folder, "sub0.vtt"), "WEBVTT\n\n00:00:00.500 --> 00:00:02.000\nこんにちは\n");
                File.WriteAllText(Path.Combine(folder, "subs.m3u8"), "#EXTM3U\n#EXT-X-TARGETDURATION:4\n#EXTINF:4.0,\nsub0.vtt\n#EXT-X-ENDLIST\n");
                playlist = Path.Combine(folder, "master.m3u8");
                // The master playlist points its only variant at index.m3u8 and links subtitle
                // group s to subs.m3u8.
                File.WriteAllText(playlist, "#EXTM3U\n#EXT-X-MEDIA:TYPE=SUBTITLES,GROUP-ID=\"s\",NAME=\"ja\",LANGUAGE=\"ja\",DEFAULT=YES,URI=\"subs.m3u8\"\n"
                    + "#EXT-X-STREAM-INF:BANDWIDTH=300000,SUBTITLES=\"s\"\nindex.m3u8\n");
            }
            Source stream = new Source { Session = await HlsSession.CreateAsync(new HlsOpenRequest { Input = playlist }, CancellationToken.None) };
            stream.Lease = stream.Session.AcquireLease(new HlsSelection());
            stream.Manifest = await stream.Session.GetSelectedMediaManifestAsync(new HlsSelection(), CancellationToken.None);
            // This guards the setup: the manifest must report live exactly when the end tag was
            // removed.
            Assert.Equal(live, stream.Manifest.IsLive);
            return stream;
        }


        /// <summary>The format's duration and the stream types, as ffprobe reads the file.</summary>
        static (double Duration, string Streams) Probe(string path)
        {
            // nw=1:nk=1 prints bare values, one per line. The code takes the last line as the
            // format duration and the lines before it as stream types, giving for example
            // "video,audio".
            string[] lines = Tools.Run("ffprobe", "-v error -show_entries format=duration:stream=codec_type -of default=nw=1:nk=1 \"" + path + "\"")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The invariant culture keeps the decimal point readable whatever the machine's
            // locale.
            return (double.Parse(lines.Last(), CultureInfo.InvariantCulture), string.Join(",", lines.Take(lines.Length - 1)));
        }

        static async Task WaitForFileAsync(string path)
        {
            // The loop polls every 50 ms for up to 200 tries, which is about 10 seconds.
            for (int i = 0; i < 200 && !File.Exists(path); i++) await Task.Delay(50);
            Assert.True(File.Exists(path), "ffmpeg did not start writing " + path);
        }

        [Fact]
        public async Task SavesVodStreamToPlayableFile()
        {
            string output = Path.Combine(directory, "saved.mkv");
            Sink sink = new Sink();
            using (Source stream = await OpenAsync(false))
            using (StreamRecorder recorder = new StreamRecorder(sink))
            {
                await recorder.StartAsync(stream.Request(output), CancellationToken.None);
                StreamRecordingResult result = await recorder.Completion;
                Assert.Equal(StreamRecordingState.Completed, recorder.State);
                Assert.Equal(output, result.OutputPath);
                Assert.False(result.StoppedByUser);
                // The reported byte count must match the size of the file on disk exactly.
                Assert.Equal(new FileInfo(output).Length, result.BytesWritten);
                // The 4 seconds of input allow a window of 3.5–4.5 s for rounding in the
                // container.
                Assert.InRange(result.DurationSeconds, 3.5, 4.5);
            }
            var probe = Probe(output);
            Assert.InRange(probe.Duration, 3.5, 4.5);
            Assert.Equal("video,audio", probe.Streams);
            // Only the final file remains; no part file or HLS leftovers are in the directory.
            Assert.Equal(new[] { output }, Directory.GetFiles(directory));
            Assert.True(sink.Reached(StreamRecordingState.Preparing));
            Assert.True(sink.Reached(StreamRecordingState.Completed));
            // The last Recording report must show at least 85 percent, which shows that progress
            // followed the expected 4-second duration.
            Assert.InRange(sink.Last(StreamRecordingState.Recording).Percent.Value, 85, 100);
        }

        [Fact]
        public async Task AudioOnlyM4aHoldsOnlyAudio()
        {
            string output = Path.Combine(directory, "saved.m4a");
            using (Source stream = await OpenAsync(false))
            using (StreamRecorder recorder = new StreamRecorder(null))
            {
                StreamRecordingRequest request = stream.Request(output);
                request.AudioOnly = true;
                // Subtitles are turned off for the audio-only save.
                request.IncludeSubtitles = false;
                await recorder.StartAsync(request, CancellationToken.None);
                await recorder.Completion;
            }
            var probe = Probe(output);
            Assert.Equal("audio", probe.Streams);
            // The format name that ffprobe reports must include m4a.
            Assert.Contains("m4a", Tools.Run("ffprobe", "-v error -show_entries format=format_name -of default=nw=1:nk=1 \"" + output + "\""));
            Assert.InRange(probe.Duration, 3.5, 4.5);
        }

        [Fact]
        public async Task StopOnLiveStreamEndsInputAndKeepsWhatWasReceived()
        {
            string output = Path.Combine(directory, "live.mkv");
            Sink sink = new Sink();
            using (Source stream = await OpenAsync(true))
            using (StreamRecorder recorder = new StreamRecorder(sink))
            {
                await recorder.StartAsync(stream.Request(output), CancellationToken.None);
                // StartAsync returns while recording is still underway, so the state is Recording
                // and not yet finished.
                Assert.Equal(StreamRecordingState.Recording, recorder.State);
                // The wait for the .part file ensures that the stop reaches a process that is
                // already writing.
                await WaitForFileAsync(Path.Combine(directory, "live.part.mkv"));
                Stopwatch watch = Stopwatch.StartNew();
                await recorder.StopAsync();
                // Ending the input lets ffmpeg finish well before the drain timeout and the "q".
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "stop took " + watch.Elapsed);
                StreamRecordingResult result = await recorder.Completion;
                Assert.True(result.StoppedByUser);
                // A live recording's progress carries no percent, because the request has no
                // expected duration.
                Assert.Null(sink.Last(StreamRecordingState.Recording).Percent);
            }
            // The Stopping state must have been reported on the way to completion.
            Assert.True(sink.Reached(StreamRecordingState.Stopping));
            // Live starts three segments from the end of the playlist.
            Assert.InRange(Probe(output).Duration, 2.5, 3.5);
        }

        [Fact]
        public async Task CancelKillsRecordingAndLeavesNoFile()
        {
            string output = Path.Combine(directory, "cancel.mkv");
            using (Source stream = await OpenAsync(true))
            using (StreamRecorder recorder = new StreamRecorder(null))
            {
                await recorder.StartAsync(stream.Request(output), CancellationToken.None);
                await WaitForFileAsync(Path.Combine(directory, "cancel.part.mkv"));
                // Cancel must end in the Canceled state, and Completion must throw instead of
                // returning a result.
                await recorder.CancelAsync();
                Assert.Equal(StreamRecordingState.Canceled, recorder.State);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => recorder.Completion);
            }
            // Neither the output nor its part file survives a cancel.
            Assert.Empty(Directory.GetFiles(directory));
        }

        [Fact]
        public async Task SubtitleRenditionIsSaved()
        {
            string output = Path.Combine(directory, "subs.mkv");
            using (Source stream = await OpenAsync(false, true))
            using (StreamRecorder recorder = new StreamRecorder(null))
            {
                StreamRecordingRequest request = stream.Request(output);
                // RequireSubtitles makes a missing subtitle stream an error, not something
                // silently skipped.
                request.RequireSubtitles = true;
                await recorder.StartAsync(request, CancellationToken.None);
                await recorder.Completion;
            }
            // The third stream type shows that the WebVTT rendition was written into the mkv.
            Assert.Equal("video,audio,subtitle", Probe(output).Streams);
        }

        [Fact]
        public async Task RequiredSubtitlesMissingFails()
        {
            string output = Path.Combine(directory, "subs.mkv");
            using (Source stream = await OpenAsync(false))
            using (StreamRecorder recorder = new StreamRecorder(null))
            {
                StreamRecordingRequest request = stream.Request(output);
                request.RequireSubtitles = true;
                await recorder.StartAsync(request, CancellationToken.None);
                InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.Completion);
                // "0:s" is ffmpeg's stream specifier for the subtitle streams of the first input,
                // and the message must name it.
                Assert.Contains("0:s", error.Message);
                Assert.Equal(StreamRecordingState.Failed, recorder.State);
            }
            // The failure leaves neither an output nor a part file behind.
            Assert.Empty(Directory.GetFiles(directory));
        }

        [Fact]
        public async Task StopBeforeStartCancelsTheRecorder()
        {
            using (StreamRecorder recorder = new StreamRecorder(null))
            {
                // Stopping before any start puts the recorder straight into Canceled.
                await recorder.StopAsync();
                Assert.Equal(StreamRecordingState.Canceled, recorder.State);
                // A later start is refused with a cancellation; the URL points at port 1 on
                // localhost, where nothing is expected to answer.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => recorder.StartAsync(
                    new StreamRecordingRequest { SourceUrl = "http://127.0.0.1:1/a.m3u8", OutputPath = Path.Combine(directory, "x.mkv") }, CancellationToken.None));
                Assert.True(recorder.Completion.IsCanceled);
            }
        }
    }
}
