/*
 * Tests for video quality measurement, the CSV export and the comparison timeline. MakeClips
 * encodes a reference clip at high quality and a candidate re-encoded from it at a very high CRF,
 * both tagged BT.709. Source and Request then describe the clips to the service. MeasureAsync is
 * run on the lossy pair and on the reference paired with itself. The CSV test writes two fixed
 * results and checks the exact text, the byte order mark and the refusal to overwrite. The last
 * test works through the CommonRange arithmetic and its error messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZenneLia.Tests
{
    public class VideoQualityTests : IDisposable
    {
        readonly string directory = Path.Combine(Path.GetTempPath(), "zennelia-quality-" + Guid.NewGuid().ToString("N"));

        public VideoQualityTests() { Directory.CreateDirectory(directory); }

        public void Dispose()
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        /// <summary>
        /// A 3 s 320x240 25 fps testsrc tagged BT.709, and a heavily re-encoded copy of it.
        /// </summary>
        (string reference, string candidate) MakeClips()
        {
            string reference = Path.Combine(directory, "reference.mp4");
            string candidate = Path.Combine(directory, "candidate.mp4");
            // Both clips carry the same color tags, so any difference between them comes from
            // compression alone.
            const string tags = "-pix_fmt yuv420p -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv";
            Tools.Run("ffmpeg", "-hide_banner -loglevel error -y -f lavfi -i testsrc=size=320x240:rate=25:duration=3 -c:v libx264 -crf 10 " + tags + " \"" + reference + "\"");
            // CRF 45 means heavy loss, so SSIM must fall clearly below 1.
            Tools.Run("ffmpeg", "-hide_banner -loglevel error -y -i \"" + reference + "\" -c:v libx264 -crf 45 " + tags + " \"" + candidate + "\"");
            return (reference, candidate);
        }


        /// <summary>
        /// What MainForm.ReadComparisonState reports for the clips.
        /// </summary>
        static VideoQualitySource Source(string path)
        {
            // Every property is fixed to match the generated clips: 320x240, 25 fps, 3 s long,
            // limited-range BT.709, yuv420p.
            return new VideoQualitySource
            {
                Path = path, VideoStreamIndex = 0, Width = 320, Height = 240, FrameRate = 25, Duration = 3,
                PixelAspect = 1, Rotation = 0, ColorTransfer = "bt.1886", ColorMatrix = "bt.709",
                ColorPrimaries = "bt.709", ColorRange = "limited", PixelFormat = "yuv420p"
            };
        }

        /// <summary>
        /// Built as the comparison window builds it, which leaves Model unset.
        /// </summary>
        static VideoQualityRequest Request(string reference, string candidate, double referenceTime, double candidateTime)
        {
            // 2 seconds at 25 fps is 50 frames, which is the MetricFrames value the lossy test
            // expects; Model is left unset, so the result reports the default model.
            return new VideoQualityRequest
            {
                Reference = Source(reference), Candidate = Source(candidate), ReferenceTime = referenceTime,
                CandidateTime = candidateTime, DurationSeconds = 2, Subsample = 5, MaxWidth = 1920, MaxHeight = 1080
            };
        }

        [Fact]
        public async Task MeasuresALossyCopyBelowOneAndAnIdenticalClipAtOne()
        {
            var (reference, candidate) = MakeClips();
            using (var service = new VideoQualityService())
            {
                VideoQualityResult lossy = await service.MeasureAsync(Request(reference, candidate, 0.5, 0.5), null, CancellationToken.None);
                // The range 0.3–0.9999 accepts any real loss but rejects a perfect score of 1.
                Assert.InRange(lossy.Ssim, 0.3, 0.9999);
                Assert.True(PlayerTime.IsFinite(lossy.Psnr) && lossy.Psnr > 10, lossy.Psnr.ToString());
                Assert.Equal(2, lossy.DurationSeconds, 3);
                Assert.Equal(50, lossy.MetricFrames);
                // With Model unset in the request, the result names the default model.
                Assert.Equal("vmaf_v0.6.1", lossy.Model);
                Assert.Equal(candidate, lossy.CandidatePath);

                VideoQualityResult same = await service.MeasureAsync(Request(reference, reference, 1, 1), null, CancellationToken.None);
                // Identical inputs give a mean squared error of zero, so SSIM is exactly 1 and
                // PSNR is infinite.
                Assert.Equal(1.0, same.Ssim);
                Assert.True(double.IsPositiveInfinity(same.Psnr));
            }
        }

        [Fact]
        public async Task RequestsOutsideTheFilesFailWithTheirMessage()
        {
            var (reference, candidate) = MakeClips();
            using (var service = new VideoQualityService())
            {
                // A negative offset puts the candidate before its start.
                var before = await Assert.ThrowsAsync<ArgumentException>(() =>
                    service.MeasureAsync(Request(reference, candidate, 0.2, 0.2 - 0.5), null, CancellationToken.None));
                // The message text must match exactly, because the interface shows it as it is.
                Assert.Equal("解析時刻は0秒以上の有限値を指定してください。", before.Message);
                var after = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    service.MeasureAsync(Request(reference, candidate, 2.95, 2.95), null, CancellationToken.None));
                Assert.Equal("この時刻から両動画に共通する解析区間が足りません。少し前へ移動してください。", after.Message);
            }
        }

        [Fact]
        public void CsvHoldsEveryResultFieldAndNeverOverwrites()
        {
            // The values exercise the CSV escaping: a comma in one path, quotes in another, a null
            // VMAF, infinite PSNR, an empty version and non-ASCII status text.
            var first = new VideoQualityResult
            {
                ReferencePath = "/v/ref,a.mp4", CandidatePath = "/v/say \"hi\".mp4", ReferenceStreamIndex = 0,
                CandidateStreamIndex = 1, ReferenceTime = 1.5, CandidateTime = 2.25, DurationSeconds = 2, Vmaf = null,
                Ssim = 0.98765, Psnr = double.PositiveInfinity, Frames = 0, MetricFrames = 50, Subsample = 5,
                Width = 320, Height = 240, FrameRate = 25, Model = "vmaf_v0.6.1", VmafVersion = "",
                Normalization = "reference a; candidate b / c", EngineVersion = "ffmpeg version 5.1",
                Status = "VMAF非対応エンジン（SSIM/PSNRのみ）", Warning = "x / y", ProcessSeconds = 0.5,
                MeasuredUtc = new DateTime(2026, 12, 15, 4, 0, 0, DateTimeKind.Utc)
            };
            // Stream indexes, times, normalization, engine version and warning are left unset
            // here, so the row shows them as 0 or empty.
            var second = new VideoQualityResult
            {
                ReferencePath = "/v/r.mp4", CandidatePath = "/v/c.mp4", DurationSeconds = 1.25, Vmaf = 93.25,
                Ssim = 0.9, Psnr = 41.5, Frames = 10, MetricFrames = 31, Subsample = 3, Width = 1280, Height = 720,
                FrameRate = 29.97, Model = "vmaf_v0.6.1neg", VmafVersion = "2.3.1", Status = "短区間の解析完了",
                MeasuredUtc = new DateTime(2026, 12, 15, 4, 0, 1, DateTimeKind.Utc)
            };
            string path = Path.Combine(directory, "results.csv");
            VideoQualityCsv.Write(path, new[] { first, second });

            // Columns come in a fixed order and lines end in CRLF. A field containing a comma or a
            // quote is wrapped in quotes, with any inner quotes doubled. Null is written empty,
            // infinity as inf, and times in round-trip UTC form.
            string expected =
                "MeasuredUtc,ReferencePath,ReferenceStreamIndex,ReferenceTime,CandidatePath,CandidateStreamIndex,CandidateTime," +
                "DurationSeconds,Vmaf,Ssim,Psnr,Frames,MetricFrames,Subsample,Width,Height,FrameRate,Model,VmafVersion," +
                "Normalization,EngineVersion,Status,Warning,ProcessSeconds\r\n" +
                "2026-12-15T04:00:00.0000000Z,\"/v/ref,a.mp4\",0,1.5,\"/v/say \"\"hi\"\".mp4\",1,2.25,2,,0.98765,inf,0,50,5,320,240,25," +
                "vmaf_v0.6.1,,reference a; candidate b / c,ffmpeg version 5.1,VMAF非対応エンジン（SSIM/PSNRのみ）,x / y,0.5\r\n" +
                "2026-12-15T04:00:01.0000000Z,/v/r.mp4,0,0,/v/c.mp4,0,0,1.25,93.25,0.9,41.5,10,31,3,1280,720,29.97," +
                "vmaf_v0.6.1neg,2.3.1,,,短区間の解析完了,,0\r\n";
            byte[] bytes = File.ReadAllBytes(path);
            // The file must begin with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
            Assert.Equal(expected, File.ReadAllText(path));

            // Writing to an existing path throws IOException and leaves the first file's contents
            // untouched.
            Assert.Throws<IOException>(() => VideoQualityCsv.Write(path, new[] { second }));
            Assert.Equal(expected, File.ReadAllText(path));
        }

        [Fact]
        public void CommonRangeIsTheSpanEveryVideoCoversOnTheReferenceTimeline()
        {
            // This local helper builds media states that differ only in duration.
            ComparisonMediaState[] states(params double[] durations) =>
                Array.ConvertAll(durations, d => new ComparisonMediaState { Duration = d });
            double start, end;
            // A video with offset o covers reference times -o to duration - o. Here the starts are
            // 0, -1.5 and 0.25, and the ends are 60, 98.5 and 30.25. The common range runs from
            // the largest start, 0.25, to the smallest end, 30.25.
            ComparisonTimeline.CommonRange(states(60, 100, 30), new[] { 0, 1.5, -0.25 }, out start, out end);
            Assert.Equal(0.25, start, 9);
            Assert.Equal(30.25, end, 9);
            // Every offset positive: the range still starts at 0.
            ComparisonTimeline.CommonRange(states(10, 10), new[] { 0, 2.0 }, out start, out end);
            Assert.Equal(0, start);
            Assert.Equal(8, end, 9);

            // An offset of 12 places the second video at -12..-2, entirely before 0, so the videos
            // share nothing.
            var none = Assert.Throws<InvalidOperationException>(() =>
                ComparisonTimeline.CommonRange(states(10, 10), new[] { 0, 12.0 }, out start, out end));
            Assert.Equal("補正後の全動画に共通する範囲がありません。補正を確認してください。", none.Message);
            // An offset of -11 places the 5-second video at 11..16, after the first video ends at
            // 10.
            none = Assert.Throws<InvalidOperationException>(() =>
                ComparisonTimeline.CommonRange(states(10, 5), new[] { 0, -11.0 }, out start, out end));
            Assert.Equal("補正後の全動画に共通する範囲がありません。補正を確認してください。", none.Message);
            // An empty list gets its own error, which asks for at least two videos.
            var empty = Assert.Throws<InvalidOperationException>(() =>
                ComparisonTimeline.CommonRange(new ComparisonMediaState[0], new double[0], out start, out end));
            Assert.Equal("ローカルの有限動画を2本以上開いてください。", empty.Message);
        }
    }
}
