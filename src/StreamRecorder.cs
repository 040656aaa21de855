using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenneLia
{
    /// <summary>
    /// Saves the stream served by a local HLS session lease with ffmpeg (stream copy). ffmpeg
    /// writes a ".part" file beside the output, which is renamed to OutputPath only when ffmpeg
    /// ends cleanly, so OutputPath never holds an unfinished file.
    /// </summary>
    public sealed class StreamRecorder : IDisposable
    {
        private readonly IProgress<StreamRecordingProgress> progress;
        private readonly TaskCompletionSource<StreamRecordingResult> completion =
            new TaskCompletionSource<StreamRecordingResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Guards every state change, so each change and its report happen in one order.
        /// </summary>
        private readonly object sync = new object();
        private volatile StreamRecordingState state;
        private StreamRecordingRequest request;
        private Process process;
        private string partPath;
        /// <summary>
        /// Runs from the start of ffmpeg until the recording is finalised; it never faults.
        /// </summary>
        private Task monitor = Task.FromResult(0);
        private CancellationTokenRegistration registration;
        private double duration, speed;
        private long bytes;
        private bool stoppedByUser;
        private int disposed;

        public StreamRecorder(IProgress<StreamRecordingProgress> progress)
        {
            this.progress = progress;
        }

        public StreamRecordingState State { get { return state; } }
        public Task<StreamRecordingResult> Completion { get { return completion.Task; } }

        /// <summary>
        /// Returns once ffmpeg is running; the result comes through Completion.
        /// </summary>
        public async Task StartAsync(StreamRecordingRequest request, CancellationToken cancellationToken)
        {
            lock (sync)
            {
                // A stop or cancel that came before the start has already ended this recorder.
                if (state == StreamRecordingState.Canceled) throw new OperationCanceledException("保存は開始前に取り消されました。");
                if (state != StreamRecordingState.Idle) throw new InvalidOperationException("この保存処理はすでに開始されています。");
                SetState(StreamRecordingState.Preparing, "保存エンジンを準備しています…");
            }
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.SourceUrl)) throw new ArgumentException("保存するHLSのURLがありません。");
                if (string.IsNullOrWhiteSpace(request.OutputPath) || !Path.IsPathRooted(request.OutputPath)) throw new ArgumentException("保存先のファイルパスが正しくありません。");
                string directory = Path.GetDirectoryName(request.OutputPath);
                if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("保存先のフォルダーが見つかりません。");
                string engine = await FfmpegInstaller.EnsureAsync(new EngineRelay(this), cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                string extension = Path.GetExtension(request.OutputPath);
                string part = Path.Combine(directory, Path.GetFileNameWithoutExtension(request.OutputPath) + ".part" + extension);
                // Another recording's partial file is neither overwritten nor deleted.
                if (File.Exists(part)) throw new IOException("保存用の一時ファイルがすでにあります: " + part);
                lock (sync)
                {
                    if (state != StreamRecordingState.Preparing) throw new OperationCanceledException("保存は開始前に取り消されました。");
                    this.request = request;
                    partPath = part;
                    process = Process.Start(new ProcessStartInfo
                    {
                        FileName = engine, Arguments = BuildArguments(request, part, FormatFor(extension)),
                        UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                        RedirectStandardOutput = true, RedirectStandardError = true
                    });
                    SetState(StreamRecordingState.Recording, null);
                    monitor = MonitorAsync(process);
                    // After the start, cancelling the preparation token discards the recording too.
                    registration = cancellationToken.Register(() => CancelAsync());
                }
            }
            catch (OperationCanceledException)
            {
                lock (sync) if (state == StreamRecordingState.Preparing) SetState(StreamRecordingState.Canceled, "保存を取り消しました。");
                completion.TrySetCanceled();
                throw;
            }
            catch (Exception ex)
            {
                lock (sync) if (state == StreamRecordingState.Preparing) SetState(StreamRecordingState.Failed, ex.Message);
                completion.TrySetException(ex);
                throw;
            }
        }

        /// <summary>
        /// Keeps what was received: a live input is ended through the lease so ffmpeg drains
        /// and finalises the file; otherwise ffmpeg is asked to quit with "q", and killed last.
        /// Before anything is written this is a cancel.
        /// </summary>
        public Task StopAsync()
        {
            StreamRecordingRequest current;
            Process running;
            Task waiting;
            lock (sync)
            {
                if (state == StreamRecordingState.Idle || state == StreamRecordingState.Preparing) return CancelAsync();
                if (state != StreamRecordingState.Recording) return monitor;
                stoppedByUser = true;
                SetState(StreamRecordingState.Stopping, "受信済みの範囲を確定しています…");
                current = request;
                running = process;
                waiting = monitor;
            }
            return FinishStopAsync(current, running, waiting);
        }

        private static async Task FinishStopAsync(StreamRecordingRequest request, Process running, Task waiting)
        {
            if (request.IsLive)
            {
                if (request.RequestEndOfInput != null) request.RequestEndOfInput();
                // ffmpeg still has the listed segments to read, about three target durations.
                double target = request.InputTargetDurationSeconds ?? 0d;
                TimeSpan drain = TimeSpan.FromSeconds(Math.Max(15d, 3d * target + 5d));
                if (await Task.WhenAny(waiting, Task.Delay(drain)).ConfigureAwait(false) == waiting) return;
            }
            try
            {
                running.StandardInput.Write('q');
                running.StandardInput.Flush();
            }
            catch (IOException) {} catch (InvalidOperationException) {}
            if (await Task.WhenAny(waiting, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != waiting) Kill(running);
            await waiting.ConfigureAwait(false);
        }

        /// <summary>
        /// Discards the recording in any state that is not final: kills ffmpeg and deletes the
        /// partial file. Never throws; completes once the file is gone.
        /// </summary>
        public Task CancelAsync()
        {
            Process running;
            Task waiting;
            lock (sync)
            {
                if (state == StreamRecordingState.Completed || state == StreamRecordingState.Failed || state == StreamRecordingState.Canceled) return monitor;
                SetState(StreamRecordingState.Canceled, "保存を取り消しました。");
                running = process;
                waiting = monitor;
            }
            // Without a process the recorder ends here; otherwise the monitor deletes the file
            // and cancels Completion once ffmpeg has exited.
            if (running == null) completion.TrySetCanceled();
            else Kill(running);
            return waiting;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // The lease and its server go away right after this, so ffmpeg must not outlive it.
            CancelAsync();
            completion.TrySetCanceled();
        }

        private async Task MonitorAsync(Process running)
        {
            StringBuilder errors = new StringBuilder();
            Exception failure = null;
            try
            {
                Task drain = DrainAsync(running.StandardError, errors);
                // -progress writes key=value lines in blocks that end with "progress=...".
                string line;
                while ((line = await running.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    int equals = line.IndexOf('=');
                    if (equals <= 0) continue;
                    string key = line.Substring(0, equals), value = line.Substring(equals + 1).Trim();
                    long number;
                    lock (sync)
                    {
                        if (key == "out_time_us" && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) duration = Math.Max(0d, number / 1e6);
                        else if (key == "total_size" && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) bytes = number;
                        else if (key == "speed")
                        {
                            double parsed;
                            speed = double.TryParse(value.TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0d;
                        }
                        else if (key == "progress" && state == StreamRecordingState.Recording) Report(state, null);
                    }
                }
                await drain.ConfigureAwait(false);
                await Task.Run(() => running.WaitForExit()).ConfigureAwait(false);
                if (running.ExitCode != 0)
                    failure = new InvalidOperationException("HLSを保存できませんでした（FFmpeg 終了コード " + running.ExitCode.ToString(CultureInfo.InvariantCulture) + "）。"
                        + Environment.NewLine + Tail(errors.ToString()));
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            // Disposed outside the lock: Dispose waits for a running callback, which takes it.
            CancellationTokenRegistration started;
            lock (sync) started = registration;
            started.Dispose();
            StreamRecordingResult result = null;
            bool canceled;
            lock (sync)
            {
                canceled = state == StreamRecordingState.Canceled;
                if (!canceled && failure == null)
                {
                    try
                    {
                        // Move never overwrites, so a file that appeared meanwhile is kept.
                        File.Move(partPath, request.OutputPath);
                        result = new StreamRecordingResult
                        {
                            OutputPath = request.OutputPath, DurationSeconds = duration,
                            BytesWritten = new FileInfo(request.OutputPath).Length, StoppedByUser = stoppedByUser
                        };
                        bytes = result.BytesWritten;
                        SetState(StreamRecordingState.Completed, "保存が完了しました。");
                    }
                    catch (IOException ex) { failure = new InvalidOperationException("保存ファイルを確定できませんでした。" + ex.Message); }
                    catch (UnauthorizedAccessException ex) { failure = new InvalidOperationException("保存ファイルを確定できませんでした。" + ex.Message); }
                }
                if (!canceled && failure != null) SetState(StreamRecordingState.Failed, "保存に失敗しました。");
            }
            if (result == null)
            {
                try { File.Delete(partPath); }
                catch (IOException) {} catch (UnauthorizedAccessException) {}
            }
            running.Dispose();
            if (result != null) completion.TrySetResult(result);
            else if (canceled) completion.TrySetCanceled();
            else completion.TrySetException(failure);
        }

        /// <summary>
        /// Call under sync.
        /// </summary>
        private void SetState(StreamRecordingState value, string message)
        {
            state = value;
            Report(value, message);
        }

        /// <summary>
        /// Call under sync. Each report is a new object, because the UI keeps the reference.
        /// </summary>
        private void Report(StreamRecordingState value, string message, double? percent = null)
        {
            if (progress == null) return;
            double? expected = request == null ? null : request.ExpectedDurationSeconds;
            progress.Report(new StreamRecordingProgress
            {
                State = value, Message = message, DurationSeconds = duration, BytesWritten = bytes, Speed = speed,
                Percent = percent ?? (expected > 0d ? Math.Max(0d, Math.Min(100d, 100d * duration / expected.Value)) : (double?)null)
            });
        }

        /// <summary>
        /// Passes engine preparation messages on as Preparing reports.
        /// </summary>
        private sealed class EngineRelay : IProgress<EngineInstallProgress>
        {
            private readonly StreamRecorder owner;
            public EngineRelay(StreamRecorder owner) { this.owner = owner; }
            public void Report(EngineInstallProgress value)
            {
                lock (owner.sync)
                    if (owner.state == StreamRecordingState.Preparing) owner.Report(StreamRecordingState.Preparing, value.Message, value.Percent);
            }
        }

        /// <summary>
        /// The container comes from the output extension: .mp4 is MP4, .m4a is M4A (ipod), and
        /// anything else is Matroska.
        /// </summary>
        private static string FormatFor(string extension)
        {
            extension = extension.ToLowerInvariant();
            if (extension == ".mp4") return "mp4";
            if (extension == ".m4a") return "ipod";
            return "matroska";
        }

        private static string BuildArguments(StreamRecordingRequest request, string part, string format)
        {
            bool subtitles = !request.AudioOnly && (request.IncludeSubtitles || request.RequireSubtitles);
            // stdin stays open for "q", so there is no -nostdin. -n never overwrites.
            List<string> args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "warning", "-progress", "pipe:1", "-n" };
            // The hls demuxer exposes WebVTT subtitle renditions only under -strict experimental.
            if (subtitles) args.AddRange(new[] { "-strict", "experimental" });
            // The loopback routes keep the source's extensions, or a stand-in by kind.
            args.AddRange(new[] { "-allowed_extensions", "ALL", "-allowed_segment_extensions", "ALL", "-extension_picky", "0", "-i", request.SourceUrl });
            if (request.AudioOnly) args.AddRange(new[] { "-map", "0:a", "-vn", "-sn", "-dn", "-c", "copy" });
            else
            {
                args.AddRange(new[] { "-map", "0:v?", "-map", "0:a?" });
                // A required subtitle stream that is missing makes ffmpeg fail ("matches no streams").
                if (request.RequireSubtitles) args.AddRange(new[] { "-map", "0:s" });
                else if (request.IncludeSubtitles) args.AddRange(new[] { "-map", "0:s?" });
                args.AddRange(new[] { "-c", "copy" });
                // MP4 holds text subtitles only as mov_text.
                if (subtitles && format == "mp4") args.AddRange(new[] { "-c:s", "mov_text" });
            }
            args.AddRange(new[] { "-f", format, part });
            return string.Join(" ", args.Select(Quote));
        }

        /// <summary>
        /// Follows Windows argv rules: backslashes before a quote are doubled and the quote is
        /// escaped, and trailing backslashes are doubled.
        /// </summary>
        private static string Quote(string value)
        {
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

        private static async Task DrainAsync(StreamReader reader, StringBuilder text)
        {
            char[] buffer = new char[4096];
            int count;
            while ((count = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                text.Append(buffer, 0, count);
                if (text.Length > 65536) text.Remove(0, text.Length - 65536);
            }
        }

        private static string Tail(string text)
        {
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Up to the last five non-empty lines.
            return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - 5)));
        }

        private static void Kill(Process running)
        {
            // The process can exit, or be disposed by the monitor, between the check and Kill.
            try { if (!running.HasExited) running.Kill(); }
            catch (InvalidOperationException) {} catch (Win32Exception) {}
        }
    }
}
