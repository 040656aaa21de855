/*
 * Scores a candidate video against a reference over a short, time-aligned stretch by running
 * FFmpeg once with SSIM and PSNR filters, plus VMAF when the build has libvmaf. MeasureAsync
 * validates the request into a plan, waits on a static one-slot gate, resolves and probes the
 * engine, then runs it in a fresh temp folder and parses the logs and stderr it leaves. Both
 * inputs are first resampled to the reference frame rate, one even size and BT.709 limited range.
 * Source files are stamped by length and write time and rechecked before and after the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenneLia
{
    /// <summary>
    /// Instances share one static gate and counter, so measurements from every instance run one at
    /// a time; each instance holds only the engine choice, cached capabilities and a lifetime token
    /// that Dispose cancels.
    /// </summary>
    internal sealed class VideoQualityService : IDisposable
    {
        /// <summary>
        /// Engine path given to the internal constructor; when blank, EnsureEngineAsync asks
        /// FfmpegInstaller for one instead.
        /// </summary>
        private readonly string suppliedEngine;
        private string engine;
        /// <summary>
        /// Cached probe result, reused while the engine file's length and write time still match
        /// its stamp.
        /// </summary>
        private EngineCapabilities capabilities;
        /// <summary>
        /// Set to 1 by Dispose through Interlocked.Exchange and read with Volatile.Read, so a
        /// disposed instance refuses new work.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Counts measurements holding the gate across all instances, exposed through
        /// ActiveWorkers.
        /// </summary>
        private static int activeWorkers;
        /// <summary>
        /// Cancelled by Dispose and linked into each operation, so disposing aborts a running
        /// FFmpeg through the kill registration in RunAsync.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

        public VideoQualityService() {}
        internal VideoQualityService(string enginePath)
        {
            suppliedEngine = enginePath;
        }

        public async Task<VideoQualityResult> MeasureAsync(
            VideoQualityRequest request, IProgress<EngineInstallProgress> progress, CancellationToken token)
        {
            if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException("VideoQualityService");
            // Validation runs before waiting on the gate, so a bad request fails at once instead
            // of queueing behind another measurement.
            Prepared plan = Prepare(request);
            using (CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(
                token, lifetime.Token))
            {
                // The wait sits outside the try, so a cancelled wait neither releases a slot it
                // never took nor decrements the counter.
                await WorkerGate.WaitAsync(operation.Token).ConfigureAwait(false);
                string work = null;
                Interlocked.Increment(ref activeWorkers);
                try
                {
                    operation.Token.ThrowIfCancellationRequested();
                    await EnsureEngineAsync(progress, operation.Token).ConfigureAwait(false);
                    if (!capabilities.HasSsim || !capabilities.HasPsnr)
                        throw new InvalidOperationException(
                            "比較用FFmpegにSSIM/PSNRフィルターがありません。標準エンジンを使用してください。");
                    // Stamps taken in Prepare are checked here, after the possibly long wait and
                    // engine install, and again after the run, so a file replaced in between fails
                    // the measurement instead of scoring a different file.
                    plan.ReferenceStamp.Verify();
                    plan.CandidateStamp.Verify();
                    // A unique folder per run; FFmpeg writes its relative log paths (ssim.log,
                    // psnr.log, vmaf.json) here because RunAsync uses it as the working directory.
                    work = Path.Combine(Path.GetTempPath(), "ZenneLia-quality", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(work);
                    if (progress != null) progress.Report(new EngineInstallProgress("短区間の画質を解析しています…", 100));
                    Stopwatch elapsed = Stopwatch.StartNew();
                    // The 90 second limit covers only the scoring run; exceeding it raises
                    // TimeoutException rather than a nonzero exit code.
                    ProcessResult process = await RunAsync(engine, BuildArguments(plan, capabilities.HasVmaf),
                        work, TimeSpan.FromSeconds(90), operation.Token).ConfigureAwait(false);
                    operation.Token.ThrowIfCancellationRequested();
                    // Only the last five stderr lines are attached, keeping the message short.
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException("画質比較に失敗しました。動画形式・色属性・解析時刻を確認してください。" +
                            Environment.NewLine + DiagnosticTail(process.Error));
                    plan.ReferenceStamp.Verify();
                    plan.CandidateStamp.Verify();
                    VideoQualityResult result = ReadResult(plan, capabilities, process, work);
                    result.ProcessSeconds = elapsed.Elapsed.TotalSeconds;
                    result.MeasuredUtc = DateTime.UtcNow;
                    return result;
                }
                finally
                {
                    // Folder cleanup, counter decrement and gate release happen on every exit,
                    // including cancellation and parse failures.
                    if (work != null) TryDelete(work);
                    Interlocked.Decrement(ref activeWorkers);
                    WorkerGate.Release();
                }
            }
        }

        private async Task EnsureEngineAsync(IProgress<EngineInstallProgress> progress, CancellationToken token)
        {
            // The probe is skipped while the cached engine file is unchanged; a first call or a
            // replaced or rewritten binary triggers a fresh resolve and probe.
            if (capabilities != null && capabilities.Stamp.Matches()) return;
            engine = suppliedEngine;
            if (string.IsNullOrWhiteSpace(engine))
                engine = await FfmpegInstaller.EnsureAsync(progress, token).ConfigureAwait(false);
            // A relative or missing path is rejected before anything is started.
            if (!Path.IsPathRooted(engine) || !File.Exists(engine))
                throw new InvalidOperationException("比較用FFmpegが見つかりません。");
            // Lists the build's filters; stdout and stderr are joined below so the filter lines
            // and the version banner are found whichever stream carries them.
            ProcessResult probe = await RunAsync(engine, "-nostdin -filters", null,
                TimeSpan.FromSeconds(12), token).ConfigureAwait(false);
            if (probe.ExitCode != 0) throw new InvalidOperationException("比較用FFmpegの機能を確認できませんでした。");
            string output = probe.Output + "\n" + probe.Error;
            // The stamp is taken after the probe, tying the cached flags to this exact file.
            capabilities = new EngineCapabilities
            {
                HasVmaf = HasFilter(output, "libvmaf"),
                HasSsim = HasFilter(output, "ssim"), HasPsnr = HasFilter(output, "psnr"),
                Version = Regex.Match(output, "(?m)^ffmpeg version[^\\r\\n]*").Value,
                Stamp = new FileStamp(engine)
            };
        }
        /// <summary>
        /// Matches a filter-list line whose first token is two to four dots or capitals, then the
        /// exact name, then VV-&gt;V (two video inputs, one video output); for example a line "..
        /// ssim VV-&gt;V ..." counts, while ssim appearing only inside a longer name does not.
        /// </summary>
        private static bool HasFilter(string text, string name)
        {
            return Regex.IsMatch(text, @"(?m)^\s*[.A-Z]{2,4}\s+" + name + @"\s+VV->V\s");
        }

        /// <summary>
        /// Turns the request into a plan: both sources validated, times and options range-checked,
        /// the stretch clipped to what both files still have and the analysis size fixed; each
        /// adjustment appends a note to the joined warning text.
        /// </summary>
        private static Prepared Prepare(VideoQualityRequest request)
        {
            if (request == null || request.Reference == null || request.Candidate == null)
                throw new ArgumentException("基準動画と比較動画を選択してください。");
            List<string> warnings = new List<string>();
            Source reference = ValidateSource(request.Reference, "基準", request.AssumeBt709, warnings);
            Source candidate = ValidateSource(request.Candidate, "比較", request.AssumeBt709, warnings);
            if (!Finite(request.ReferenceTime) || !Finite(request.CandidateTime) ||
                request.ReferenceTime < 0 || request.CandidateTime < 0)
                throw new ArgumentException("解析時刻は0秒以上の有限値を指定してください。");
            if (!Finite(request.DurationSeconds) || request.DurationSeconds < .1 || request.DurationSeconds > 8)
                throw new ArgumentException("解析区間は0.1〜8秒で指定してください。");
            if (request.Subsample < 1 || request.Subsample > 30)
                throw new ArgumentException("VMAFの間引き間隔は1〜30フレームで指定してください。");
            if (request.Model != "vmaf_v0.6.1" && request.Model != "vmaf_v0.6.1neg")
                throw new ArgumentException("対応していないVMAFモデルです。");
            // Width and height limits must be both zero (keep reference size) or both set within
            // 16x16 to 7680x4320; giving only one is rejected.
            if ((request.MaxWidth == 0) != (request.MaxHeight == 0) ||
                request.MaxWidth < 0 || request.MaxHeight < 0 ||
                (request.MaxWidth > 0 && (request.MaxWidth < 16 || request.MaxHeight < 16 ||
                request.MaxWidth > 7680 || request.MaxHeight > 4320)))
                throw new ArgumentException("解析サイズの上限を確認してください。");
            // The stretch is the requested length cut to the shorter remaining tail; for example 8
            // s requested, a 60 s reference read from 55 s and a 100 s candidate from 10 s give
            // min(8, 5, 90) = 5 s plus a shortening warning.
            double available = Math.Min(request.DurationSeconds,
                Math.Min(reference.Duration - request.ReferenceTime, candidate.Duration - request.CandidateTime));
            // At least 0.1 s and two reference frames are needed: at 24 fps 2/24 is about 0.083,
            // so 0.1 s applies; at 10 fps it is 0.2 s.
            if (available < Math.Max(.1, 2 / reference.FrameRate))
                throw new InvalidOperationException(
                    "この時刻から両動画に共通する解析区間が足りません。少し前へ移動してください。");
            // The 0.001 slack keeps floating-point noise from reporting a shortening that did not
            // happen.
            if (available + .001 < request.DurationSeconds) warnings.Add("動画の終端に合わせて区間を短縮");
            int width = reference.Width, height = reference.Height;
            if (request.MaxWidth > 0)
            {
                // The ratio is capped at 1, so the reference is only shrunk to fit, keeping its
                // aspect; a 3840x2160 reference with a 1920x1200 limit gives min(1, 0.5, 0.556) =
                // 0.5 and 1920x1080. Results are floored to even values of at least 16.
                double ratio = Math.Min(1, Math.Min(
                    (double)request.MaxWidth / width, (double)request.MaxHeight / height));
                width = Math.Max(16, (int)Math.Floor(width * ratio / 2) * 2);
                height = Math.Max(16, (int)Math.Floor(height * ratio / 2) * 2);
            }
            else { width -= width % 2; height -= height % 2; }
            if (width != reference.Width || height != reference.Height)
                warnings.Add("基準映像も解析サイズへ縮小・偶数化（原寸のスコアとは別）");
            if (candidate.Width != width || candidate.Height != height)
                warnings.Add("比較映像を解析サイズへbicubic変換");
            if (Math.Abs(candidate.FrameRate - reference.FrameRate) > .001)
                warnings.Add("FPS差を基準FPSへ正規化（フレーム複製・間引きあり）");
            warnings.Add("時刻を揃えた短区間の平均。VMAFは" + request.Subsample +
                "フレーム間隔、SSIM/PSNRは区間内の全フレーム");
            warnings.Add("0.6.1は1080p視聴条件のモデル。解像度・FPS・色変換条件が異なる結果は直接比較しない");
            // File stamps are taken here, at validation time, so the checks in MeasureAsync
            // compare against the files as they were when the request was accepted.
            return new Prepared
            {
                Reference = reference, Candidate = candidate,
                ReferenceTime = request.ReferenceTime, CandidateTime = request.CandidateTime,
                Duration = available, Subsample = request.Subsample, Width = width, Height = height,
                Model = request.Model, Warning = string.Join(" / ", warnings),
                ReferenceStamp = new FileStamp(reference.Path), CandidateStamp = new FileStamp(candidate.Path)
            };
        }

        /// <summary>
        /// Rejects sources the pipeline cannot score as they are and reduces an accepted one to
        /// path, stream, geometry, timing and the matrix and range names passed to the scale
        /// filter.
        /// </summary>
        private static Source ValidateSource(VideoQualitySource source, string label, bool assume, List<string> warnings)
        {
            // Paths starting with two backslashes (network shares) are refused along with relative
            // and missing ones.
            if (string.IsNullOrWhiteSpace(source.Path) || !Path.IsPathRooted(source.Path) ||
                !File.Exists(source.Path) || source.Path.StartsWith(@"\\", StringComparison.Ordinal))
                throw new InvalidOperationException(label + "動画はローカルの通常ファイルを指定してください（配信・ディスクは対象外）。");
            string path = Path.GetFullPath(source.Path);
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Extension check only; playlists and disc structures are refused even when the file
            // itself exists.
            if (new[] { ".m3u8", ".m3u", ".pls", ".iso", ".ifo", ".bdmv", ".cue" }.Contains(extension))
                throw new InvalidOperationException(label + "はプレイリストまたはディスクです。画質比較には通常のローカル動画ファイルを使用してください。");
            if (source.VideoStreamIndex < 0 || source.VideoStreamIndex > 64)
                throw new InvalidOperationException(label + "動画の映像ストリームを特定できません。");
            if (source.Width < 16 || source.Height < 16 || source.Width > 7680 || source.Height > 4320 ||
                !Finite(source.FrameRate) || source.FrameRate < 1 || source.FrameRate > 120 ||
                !Finite(source.Duration) || source.Duration <= 0)
                throw new InvalidOperationException(label + "動画の解像度・FPS・長さを取得できません（16px〜8K、1〜120fpsの有限動画が対象）。");
            // Pixel aspect must be within 0.001 of 1 and rotation a multiple of 360, since the
            // filter graph neither corrects aspect nor rotates and inputs are opened with
            // -noautorotate.
            if (!Finite(source.PixelAspect) || Math.Abs(source.PixelAspect - 1) > .001 || source.Rotation % 360 != 0)
                throw new InvalidOperationException(label + "動画は非正方画素または回転付きです。画質比較では正方画素・回転なしの映像を使用してください。");
            // Tags are canonicalised before comparison, so "BT.709" and "bt-709" both read as
            // bt709.
            string transfer = Canonical(source.ColorTransfer);
            string primaries = Canonical(source.ColorPrimaries);
            string matrix = Canonical(source.ColorMatrix);
            string range = Canonical(source.ColorRange);
            // HDR and wide-gamut detection by substring, e.g. smpte2084 contains 2084 and
            // arib-std-b67 canonicalises to aribstdb67 containing b67; this runs before
            // RequireColor, so assuming BT.709 cannot override a tag already marked HDR.
            if (transfer.Contains("2084") || transfer.Contains("b67") || transfer == "pq" ||
                transfer == "hlg" || transfer.Contains("st428") || primaries.Contains("2020"))
                throw new InvalidOperationException(label + "動画はHDRまたは広色域です。この比較はBT.709系のSDR用で、HDRをSDRと仮定して採点しません。");
            bool assumed = false;
            transfer = RequireColor(transfer, label, "伝達特性", assume, "bt709", ref assumed);
            primaries = RequireColor(primaries, label, "色域", assume, "bt709", ref assumed);
            matrix = RequireColor(matrix, label, "色変換行列", assume, "bt709", ref assumed);
            range = RequireColor(range, label, "レンジ", assume, "limited", ref assumed);
            // Missing tags were replaced above only with values that pass these checks, so an
            // assumed source continues past them.
            if (transfer != "bt709" && transfer != "bt1886" && transfer != "smpte170m")
                throw new InvalidOperationException(label + "動画の伝達特性に未対応です: " + source.ColorTransfer);
            if (primaries != "bt709") throw new InvalidOperationException(label + "動画の色域に未対応です: " + source.ColorPrimaries);
            string normalizedMatrix;
            // Matrix aliases collapse to the two names given to the scale filter as
            // in_color_matrix: bt601 covers smpte170m and bt470bg.
            if (matrix == "bt709") normalizedMatrix = "bt709";
            else if (matrix == "bt601" || matrix == "smpte170m" || matrix == "bt470bg") normalizedMatrix = "bt601";
            else throw new InvalidOperationException(label + "動画の色変換行列に未対応です: " + source.ColorMatrix);
            string normalizedRange;
            // Range aliases collapse to tv or pc, the spellings passed as in_range.
            if (range == "limited" || range == "tv" || range == "mpeg") normalizedRange = "tv";
            else if (range == "full" || range == "pc" || range == "jpeg") normalizedRange = "pc";
            else throw new InvalidOperationException(label + "動画の色レンジに未対応です: " + source.ColorRange);
            // A null pixel format becomes empty and is rejected; accepted are yuv formats plus
            // nv12, nv21 and p010 or p016 variants.
            string pix = (source.PixelFormat ?? "").ToLowerInvariant();
            if (!pix.StartsWith("yuv", StringComparison.Ordinal) && pix != "nv12" && pix != "nv21" &&
                !pix.StartsWith("p010", StringComparison.Ordinal) && !pix.StartsWith("p016", StringComparison.Ordinal))
                throw new InvalidOperationException(label + "動画は比較対応のYUV映像ではありません。映像のピクセル形式を確認してください。");
            // One warning per source, however many of its four tags were assumed.
            if (assumed) warnings.Add(label + "の不明色タグをBT.709 SDR・limitedと明示仮定");
            return new Source
            {
                Path = path, Stream = source.VideoStreamIndex, Width = source.Width, Height = source.Height,
                FrameRate = source.FrameRate, Duration = source.Duration, Matrix = normalizedMatrix,
                Range = normalizedRange
            };
        }
        /// <summary>
        /// Empty, unknown, unspecified, auto and reserved count as missing; they either throw or,
        /// when assuming was chosen, return the fallback and set the shared flag.
        /// </summary>
        private static string RequireColor(string value, string label, string name, bool assume, string fallback,
            ref bool assumed)
        {
            if (value.Length > 0 && value != "unknown" && value != "unspecified" &&
                value != "auto" && value != "reserved") return value;
            if (!assume)
                throw new InvalidOperationException(label + "動画の" + name + "が不明です。色を確認するか「色タグ不明をBT.709 SDRと仮定」を明示的に選択してください。");
            assumed = true;
            return fallback;
        }
        /// <summary>
        /// Lowercases and strips dots, hyphens, underscores and spaces, with null becoming empty;
        /// e.g. "SMPTE-170M" gives smpte170m.
        /// </summary>
        private static string Canonical(string value) { return (value ?? "").ToLowerInvariant().Replace(".", "").Replace("-", "").Replace("_", "").Replace(" ", ""); }

        /// <summary>
        /// Builds one command: two seeked, duration-limited inputs, a filter graph that normalises
        /// each input and splits it into one copy per metric, and a null output so only the logs
        /// and stderr matter.
        /// </summary>
        private static string BuildArguments(Prepared plan, bool vmaf)
        {
            List<string> args = new List<string>
            {
                "-hide_banner", "-nostdin", "-nostats", "-loglevel", "info",
                "-filter_complex_threads", "2"
            };
            AddInput(args, plan.Reference, plan.ReferenceTime, plan.Duration);
            AddInput(args, plan.Candidate, plan.CandidateTime, plan.Duration);
            // Copy index 0 feeds SSIM, 1 feeds PSNR and 2, present only with VMAF, feeds libvmaf;
            // each filter takes the candidate copy first and the reference copy second.
            int splits = vmaf ? 3 : 2;
            string filter = Normalize(0, plan.Reference, plan, "r", splits) + ";" +
                            Normalize(1, plan.Candidate, plan, "d", splits) + ";";
            // libvmaf samples every Subsample-th frame and writes JSON to vmaf.json in the working
            // directory; shortest=1 and repeatlast=0 stop at the shorter input instead of
            // repeating its last frame.
            if (vmaf)
                filter += "[d2][r2]libvmaf=model=version=" + plan.Model +
                    ":n_threads=2:n_subsample=" + plan.Subsample +
                    ":log_fmt=json:log_path=vmaf.json:shortest=1:repeatlast=0[v];";
            filter += "[d0][r0]ssim=stats_file=ssim.log:shortest=1:repeatlast=0[s];" +
                      "[d1][r1]psnr=stats_file=psnr.log:shortest=1:repeatlast=0[p]";
            // Each metric output is mapped so all branches are pulled through the graph.
            args.AddRange(new[] { "-filter_complex", filter, "-map", "[s]", "-map", "[p]" });
            if (vmaf) args.AddRange(new[] { "-map", "[v]" });
            // The output -t repeats the stretch length as a cap, and -fps_mode passthrough keeps
            // the normalised frames as they arrive.
            args.AddRange(new[] { "-an", "-sn", "-dn", "-t", N(plan.Duration), "-fps_mode", "passthrough", "-f", "null", "-" });
            // Each argument is quoted separately, so paths with spaces or quotes stay single
            // arguments.
            return string.Join(" ", args.Select(Quote));
        }
        /// <summary>
        /// -ss and -t before -i seek and limit the input itself; -protocol_whitelist file limits
        /// opening to local files and -hwaccel none keeps decoding on the CPU, as the normalization
        /// note states.
        /// </summary>
        private static void AddInput(List<string> args, Source source, double start, double duration)
        {
            args.AddRange(new[] {
                "-protocol_whitelist", "file", "-hwaccel", "none", "-threads", "2", "-noautorotate",
                "-ss", N(start), "-t", N(duration), "-i", source.Path
            });
        }
        /// <summary>
        /// Per-input chain: timestamps are rebased to zero so both inputs start together, resampled
        /// to the reference frame rate, trimmed, scaled bicubically to the plan size while
        /// converting the source matrix and range to BT.709 limited, set to square pixels and
        /// 10-bit 4:2:0, then split; prefix r with three splits ends in [r0][r1][r2].
        /// </summary>
        private static string Normalize(int input, Source source, Prepared plan, string prefix, int splits)
        {
            string chain = "[" + input + ":v:" + source.Stream + "]" +
                "settb=AVTB,setpts=PTS-STARTPTS,fps=fps=" + N(plan.Reference.FrameRate) +
                ":round=near,trim=duration=" + N(plan.Duration) +
                ",scale=" + plan.Width + ":" + plan.Height +
                ":flags=bicubic+accurate_rnd:in_color_matrix=" + source.Matrix +
                ":out_color_matrix=bt709:in_range=" + source.Range + ":out_range=tv,setsar=1,format=yuv420p10le,split=" + splits;
            for (int index = 0; index < splits; index++) chain += "[" + prefix + index + "]";
            return chain;
        }
        /// <summary>
        /// Frame counts come from the stats files, the averages from stderr and VMAF from its JSON;
        /// SSIM and PSNR must report the same nonzero number of frames.
        /// </summary>
        private static VideoQualityResult ReadResult(Prepared plan, EngineCapabilities caps,
            ProcessResult process, string directory)
        {
            string ssim = ReadBoundedFile(Path.Combine(directory, "ssim.log"));
            string psnr = ReadBoundedFile(Path.Combine(directory, "psnr.log"));
            // Each per-frame stats line starts with n: and a frame number, so counting those lines
            // counts scored frames.
            int metricFrames = Regex.Matches(ssim, @"(?m)^n:\d+\s").Count;
            int psnrFrames = Regex.Matches(psnr, @"(?m)^n:\d+\s").Count;
            if (metricFrames < 1 || psnrFrames != metricFrames)
                throw new InvalidOperationException("両動画の対応する解析フレームを取得できませんでした。");
            // LastNumber takes the last summary match in stderr; PSNR may read inf when the frames
            // are identical.
            double ssimScore = LastNumber(process.Error, @"SSIM\s+Y:[^\r\n]*\sAll:(?<value>[0-9.eE+-]+)");
            double psnrScore = LastNumber(process.Error, @"PSNR\s+y:[^\r\n]*\saverage:(?<value>inf|[0-9.eE+-]+)");
            double? vmaf = null; string version = ""; int vmafFrames = 0;
            if (caps.HasVmaf)
            {
                string json = ReadBoundedFile(Path.Combine(directory, "vmaf.json"));
                // The length limit matches ReadBoundedFile's 2 MiB cap, and RecursionLimit bounds
                // nesting.
                JavaScriptSerializer serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = 2097152,
                    RecursionLimit = 32
                };
                Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                // pooled_metrics.vmaf.mean is the VMAF score; a missing level, a non-object value
                // or a non-finite mean throws.
                Dictionary<string, object> pooled = ObjectAt(ObjectAt(root, "pooled_metrics"), "vmaf");
                object meanValue;
                double mean;
                if (pooled == null || !pooled.TryGetValue("mean", out meanValue) ||
                    !double.TryParse(Convert.ToString(meanValue, CultureInfo.InvariantCulture), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out mean) || !Finite(mean))
                    throw new InvalidOperationException("VMAFの解析結果を読み取れませんでした。");
                vmaf = mean;
                // meanValue is reused as a scratch out variable for version and frames.
                if (root != null && root.TryGetValue("version", out meanValue))
                    version = Convert.ToString(meanValue, CultureInfo.InvariantCulture);
                if (root != null && root.TryGetValue("frames", out meanValue))
                {
                    // Counts the entries of the JSON frames array, the sampled frames, which must
                    // number at least one.
                    IEnumerable frames = meanValue as IEnumerable;
                    if (frames != null) foreach (object ignored in frames) vmafFrames++;
                }
                if (vmafFrames < 1)
                    throw new InvalidOperationException("VMAFのサンプルフレームがありません。");
            }
            string normalization = "reference " + SourceDescription(plan.Reference) +
                "; candidate " + SourceDescription(plan.Candidate) +
                "; output BT.709 limited / yuv420p10le / bicubic / reference FPS / decoded CPU frames";
            // Without libvmaf, Vmaf stays null, Frames stays 0, and the status and warning say
            // only SSIM and PSNR were measured.
            return new VideoQualityResult
            {
                ReferencePath = plan.Reference.Path, CandidatePath = plan.Candidate.Path,
                ReferenceStreamIndex = plan.Reference.Stream, CandidateStreamIndex = plan.Candidate.Stream,
                ReferenceTime = plan.ReferenceTime, CandidateTime = plan.CandidateTime,
                DurationSeconds = plan.Duration, Vmaf = vmaf, Ssim = ssimScore, Psnr = psnrScore,
                Frames = vmafFrames, MetricFrames = metricFrames, Subsample = plan.Subsample,
                Width = plan.Width, Height = plan.Height, FrameRate = plan.Reference.FrameRate,
                Model = plan.Model, VmafVersion = version, Normalization = normalization,
                EngineVersion = caps.Version,
                Status = caps.HasVmaf ? "短区間の解析完了" : "VMAF非対応エンジン（SSIM/PSNRのみ）",
                Warning = plan.Warning + (caps.HasVmaf ? "" :
                    " / このFFmpegにlibvmafがありません。VMAFは未測定です。")
            };
        }
        private static string SourceDescription(Source source)
        {
            return source.Width + "x" + source.Height + "@" + N(source.FrameRate) + "fps " +
                source.Matrix + "/" + source.Range;
        }
        /// <summary>
        /// Returns null when the dictionary is null, the key is absent or the value is not an
        /// object, letting lookups chain.
        /// </summary>
        private static Dictionary<string, object> ObjectAt(Dictionary<string, object> value, string key)
        {
            object item;
            return value != null && value.TryGetValue(key, out item) ?
                item as Dictionary<string, object> : null;
        }
        /// <summary>
        /// Throws when nothing matches, maps the literal inf to positive infinity and rejects any
        /// other parsed value that is not finite.
        /// </summary>
        private static double LastNumber(string text, string pattern)
        {
            MatchCollection matches = Regex.Matches(text, pattern, RegexOptions.CultureInvariant);
            if (matches.Count == 0) throw new InvalidOperationException("SSIM/PSNRの集計値を読み取れませんでした。");
            string value = matches[matches.Count - 1].Groups["value"].Value;
            if (value == "inf") return double.PositiveInfinity;
            double parsed;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || !Finite(parsed))
                throw new InvalidOperationException("比較指標が有限値ではありません。");
            return parsed;
        }
        /// <summary>
        /// Missing files and files above 2,097,152 bytes (2 MiB) are rejected before reading.
        /// </summary>
        private static string ReadBoundedFile(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 2097152)
                throw new InvalidOperationException("比較結果ファイルが見つからないか、上限を超えました。");
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Runs a process with redirected output under both the caller's token and a timeout; when
        /// either fires the registration kills the process, and caller cancellation is checked
        /// before the timeout, so it surfaces as OperationCanceledException rather than
        /// TimeoutException.
        /// </summary>
        private static async Task<ProcessResult> RunAsync(string executable, string arguments, string directory,
            TimeSpan timeout, CancellationToken token)
        {
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (Process process = new Process())
            {
                deadline.CancelAfter(timeout);
                // With no directory given, the executable's own folder becomes the working
                // directory.
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = executable, Arguments = arguments, UseShellExecute = false,
                    CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = directory ?? Path.GetDirectoryName(executable)
                };
                token.ThrowIfCancellationRequested();
                if (!process.Start()) throw new InvalidOperationException("画質比較エンジンを起動できませんでした。");
                // Lowering priority is best effort; an already exited or inaccessible process is
                // ignored.
                try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
                catch (InvalidOperationException) {} catch (Win32Exception) {}
                // Both streams are read concurrently from the start, so a full stderr pipe cannot
                // stall FFmpeg while the code waits for exit.
                Task<string> output = DrainAsync(process.StandardOutput);
                Task<string> error = DrainAsync(process.StandardError);
                using (deadline.Token.Register(() => Kill(process)))
                {
                    // WaitForExit blocks, so it runs on the thread pool; the readers are then
                    // awaited to collect the remaining output.
                    await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                    await Task.WhenAll(output, error).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    if (deadline.IsCancellationRequested) throw new TimeoutException("画質比較が時間上限を超えました。軽量サイズまたは短い区間で再試行してください。");
                    return new ProcessResult { Output = output.Result, Error = error.Result, ExitCode = process.ExitCode };
                }
            }
        }
        /// <summary>
        /// Reads in 4096-char chunks and keeps only the last 262,144 characters, so long logs stay
        /// bounded while their trailing summary lines remain.
        /// </summary>
        private static async Task<string> DrainAsync(StreamReader reader)
        {
            StringBuilder text = new StringBuilder(); char[] buffer = new char[4096];
            int count;
            while ((count = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            { text.Append(buffer, 0, count); if (text.Length > 262144) text.Remove(0, text.Length - 262144); }
            return text.ToString();
        }
        /// <summary>
        /// Ignores processes that already exited or cannot be killed.
        /// </summary>
        private static void Kill(Process process)
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) {} catch (Win32Exception) {}
        }
        /// <summary>
        /// Returns the last five non-empty lines, or all of them if there are fewer.
        /// </summary>
        private static string DiagnosticTail(string text)
        {
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - 5)));
        }
        /// <summary>
        /// Best effort: IO and access errors are swallowed so a failed cleanup does not replace the
        /// operation's result or exception.
        /// </summary>
        private static void TryDelete(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (IOException) {} catch (UnauthorizedAccessException) {} }
        /// <summary>
        /// Quotes for the Windows command-line parser: control characters are refused, backslashes
        /// are doubled only before a quote or the closing quote, and each quote gets one more; e.g.
        /// C:\dir\ becomes "C:\dir\\" and a\" becomes "a\\\"".
        /// </summary>
        private static string Quote(string value)
        {
            if (value == null || value.Any(c => c < ' ' || c == 127)) throw new ArgumentException("解析引数に不正な制御文字があります。");
            StringBuilder sb = new StringBuilder("\"");
            int pending = 0;
            foreach (char c in value)
            {
                if (c == '\\') { pending++; continue; }
                sb.Append('\\', c == '"' ? pending * 2 + 1 : pending);
                sb.Append(c);
                pending = 0;
            }
            return sb.Append('\\', pending * 2).Append('"').ToString();
        }
        /// <summary>
        /// Invariant culture with at most nine decimals, e.g. 23.976023976023978 becomes
        /// 23.976023976 and 5 stays 5.
        /// </summary>
        private static string N(double value) { return value.ToString("0.#########", CultureInfo.InvariantCulture); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Only the first call cancels the lifetime token; later calls do nothing.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref disposed, 1) == 0) lifetime.Cancel(); }

        /// <summary>
        /// Validated source: full path, stream index, geometry, timing and the normalised matrix
        /// and range names.
        /// </summary>
        private sealed class Source
        {
            public string Path, Matrix, Range; public int Stream, Width, Height;
            public double FrameRate, Duration;
        }
        /// <summary>
        /// Everything BuildArguments and ReadResult need; Duration is the clipped stretch, Width
        /// and Height the even analysis size.
        /// </summary>
        private sealed class Prepared
        {
            public Source Reference, Candidate; public double ReferenceTime, CandidateTime, Duration;
            public int Subsample, Width, Height; public string Model, Warning;
            public FileStamp ReferenceStamp, CandidateStamp;
        }
        /// <summary>
        /// Probe result cached per engine file and tied to it by Stamp.
        /// </summary>
        private sealed class EngineCapabilities
        {
            public bool HasVmaf, HasSsim, HasPsnr; public string Version;
            public FileStamp Stamp;
        }
        private sealed class ProcessResult { public string Output, Error; public int ExitCode; }
        /// <summary>
        /// Snapshot of a file's length and UTC write time; Matches is false once the file is gone
        /// or either value differs.
        /// </summary>
        private sealed class FileStamp
        {
            private readonly string path; private readonly long length; private readonly DateTime modified;
            public FileStamp(string value)
            { path = value; FileInfo info = new FileInfo(path); length = info.Length; modified = info.LastWriteTimeUtc; }
            public bool Matches()
            { FileInfo info = new FileInfo(path); return info.Exists && info.Length == length && info.LastWriteTimeUtc == modified; }
            public void Verify()
            { if (!Matches()) throw new InvalidOperationException("解析中に動画ファイルが変更されました。新しい状態で再試行してください。"); }
        }
        /// <summary>
        /// One slot shared by every instance, so at most one measurement is past the wait at a
        /// time.
        /// </summary>
        private static readonly SemaphoreSlim WorkerGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Number of measurements currently holding the gate.
        /// </summary>
        internal static int ActiveWorkers { get { return Volatile.Read(ref activeWorkers); } }
    }
}
