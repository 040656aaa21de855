/*
 * Starts mpv with its IPC server on a pipe, connects to it, then exchanges one JSON line per
 * command, reply and event. Send writes under a lock and records a Pending entry by request id.
 * ReadLoop runs on its own thread: it completes that entry from the matching reply and routes
 * events through OnEvent, which also completes seek waits. The sync lock guards the pending table,
 * the seek waits, the seek counters and the connection fields, and mediaGeneration is bumped under
 * it whenever the loaded media changes. StartAsync must finish before any command, and Dispose or
 * the engine's exit fails everything still outstanding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenneLia
{
    /// <summary>
    /// One mpv process drawing into a window, driven over its JSON IPC: one JSON object per line,
    /// commands with a request_id, replies matched by that id, and events raised through Message
    /// on the reader thread. MediaGeneration counts changes of the loaded media, so work aimed at
    /// one medium fails once another has taken its place.
    /// </summary>
    internal sealed class MpvClient : IDisposable
    {
        // The same test as Program.IsWindows.
        static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        // Every property MainForm.HandleProperty reacts to. The media information is read on demand.
        static readonly string[] ObservedProperties =
        {
            "time-pos", "duration", "pause", "eof-reached", "volume", "mute", "speed", "video-zoom",
            "video-pan-x", "video-pan-y", "video-out-params", "osd-dimensions", "media-title", "playlist",
            "playlist-pos", "track-list", "chapter-list", "edition-list", "current-edition", "video-params",
            "hwdec-current", "current-tracks/video/codec", "current-tracks/video/decoder-desc", "loop-file",
            "loop-playlist",
        };

        // mpv can merge queued seeks into one seek event, so unmatched explicit seeks are forgotten
        // once this long passes without a new one.
        static readonly TimeSpan ExplicitSeekWindow = TimeSpan.FromSeconds(2);

        /// <summary>
        /// One outstanding request: its completion source, the command name for error messages, and
        /// whether a successful reply counts as a media change.
        /// </summary>
        sealed class Pending
        {
            /// <summary>
            /// Continuations run asynchronously, so completing a request from the reader thread or
            /// under sync never runs caller code inline there.
            /// </summary>
            public readonly TaskCompletionSource<object> Source =
                new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            public string Command;
            public bool BumpOnSuccess;
        }

        /// <summary>
        /// A seek waiter that needs a seek event and then a playback-restart. SawSeek records the
        /// first half.
        /// </summary>
        sealed class SeekWait
        {
            public readonly TaskCompletionSource<bool> Source =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public bool SawSeek;
        }

        readonly object sync = new object();
        readonly Dictionary<long, Pending> pending = new Dictionary<long, Pending>();
        readonly List<SeekWait> seekWaits = new List<SeekWait>();
        /// <summary>
        /// Lifts the serializer's default length cap.
        /// </summary>
        readonly JavaScriptSerializer writer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// The same UTF-8 encoding without a byte-order mark serves the pipe in both directions and
        /// the console output.
        /// </summary>
        readonly UTF8Encoding encoding = new UTF8Encoding(false);
        /// <summary>
        /// Cancelled by Dispose to cut short the retry delay in StartAsync.
        /// </summary>
        readonly CancellationTokenSource disposal = new CancellationTokenSource();
        Process process;
        NamedPipeClientStream pipe;
        /// <summary>
        /// Set only off Windows, where the socket is a file that Dispose deletes.
        /// </summary>
        string socketPath;
        long nextRequestId;
        /// <summary>
        /// Incremented only under sync, and read through Interlocked, so MediaGeneration needs no
        /// lock.
        /// </summary>
        long mediaGeneration;
        /// <summary>
        /// The number of explicit seeks sent but not yet matched to a seek event. It resets once
        /// the window has passed.
        /// </summary>
        int explicitSeeks;
        DateTime lastExplicitSeek;
        /// <summary>
        /// Volatile because IsConnected reads it without the lock.
        /// </summary>
        volatile bool connected;
        bool disposed;

        /// <summary>
        /// Raised on the reader thread, after the lock is released.
        /// </summary>
        public event Action<MpvMessage> Message;
        /// <summary>The engine's console output, one line at a time (libaacs and libbdplus messages among them).</summary>
        public event Action<string> Diagnostic;

        public bool IsConnected => connected;
        public long MediaGeneration => Interlocked.Read(ref mediaGeneration);

        public async Task StartAsync(IntPtr windowHandle, string enginePath, string engineDirectory,
                                     string hardwareDecoderMode, int volume, bool muted)
        {
            // A new GUID per start keeps two players from sharing a pipe name.
            string name = "zennelia-" + Guid.NewGuid().ToString("N");
            // Under Mono the pipe name is an absolute Unix socket path, which must stay under 108 bytes.
            string pipeName = IsWindows ? name : "/tmp/" + name + ".sock";
            // mpv is given the full Windows pipe path, while NamedPipeClientStream takes the bare
            // name.
            string server = IsWindows ? @"\\.\pipe\" + name : pipeName;
            var arguments = new List<string>
            {
                "--wid=" + windowHandle.ToInt64().ToString(CultureInfo.InvariantCulture),
                // Without a hardware OpenGL driver mpv skips its gpu output for a software one and can
                // fall back to an output that opens its own window instead of drawing into --wid.
                "--gpu-sw=yes",
                "--idle=yes", "--keep-open=yes", "--input-ipc-server=" + server,
                "--config-dir=" + engineDirectory, "--input-default-bindings=no", "--no-input-terminal", "--osc=no",
                // No status line on the console output, which the Diagnostic event passes on line by line.
                "--quiet",
                "--volume=" + volume.ToString(CultureInfo.InvariantCulture), "--mute=" + (muted ? "yes" : "no"),
            };
            // An empty mode adds no --hwdec argument.
            if (!string.IsNullOrEmpty(hardwareDecoderMode)) arguments.Add("--hwdec=" + hardwareDecoderMode);
            // The arguments are joined into one command line, and Quote wraps those that contain
            // spaces, tabs or quotes.
            var info = new ProcessStartInfo(enginePath, string.Join(" ", arguments.ConvertAll(Quote)))
            {
                // Output can only be redirected, which Diagnostic depends on, when UseShellExecute
                // is false.
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding,
            };
            if (Directory.Exists(engineDirectory)) info.WorkingDirectory = engineDirectory;
            var engine = new Process { StartInfo = info };
            engine.OutputDataReceived += (s, e) => RaiseDiagnostic(e.Data);
            engine.ErrorDataReceived += (s, e) => RaiseDiagnostic(e.Data);
            lock (sync)
            {
                // The disposed check and the start happen under one lock. Either Dispose sees the
                // process, or StartAsync sees disposal; no process starts after Dispose has run.
                if (disposed) throw new OperationCanceledException("再生エンジンの起動は中止されました。");
                if (process != null) throw new InvalidOperationException("再生エンジンはすでに起動しています。");
                process = engine;
                if (!IsWindows) socketPath = pipeName;
                try { engine.Start(); }
                catch (Exception ex)
                {
                    // Clearing process lets a later StartAsync try again.
                    process = null;
                    throw new InvalidOperationException("再生エンジンを起動できませんでした: " + enginePath + "\n" + ex.Message, ex);
                }
            }
            engine.BeginOutputReadLine();
            engine.BeginErrorReadLine();

            // The IPC server may not exist yet, so connecting is retried with 200 ms attempts and
            // 50 ms pauses until 15 seconds have passed.
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            NamedPipeClientStream client;
            while (true)
            {
                bool exited;
                // Checked under the lock, because Dispose releases the process once it has set disposed.
                lock (sync)
                {
                    if (disposed) throw new OperationCanceledException("再生エンジンの起動は中止されました。");
                    exited = engine.HasExited;
                }
                // An engine that quits while starting fails at once with its exit code instead of
                // waiting for the deadline.
                if (exited)
                    throw new InvalidOperationException("再生エンジンが起動直後に終了しました（終了コード " +
                        engine.ExitCode.ToString(CultureInfo.InvariantCulture) + "）。");
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("再生エンジンに接続できませんでした。時間をおいて「開く」から再試行してください。");
                client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    // Connect blocks, so it runs on the thread pool. The short timeout per attempt
                    // keeps the exit and disposal checks frequent.
                    await Task.Run(() => client.Connect(200)).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    // Each attempt uses a new client, and a failed one is disposed.
                    client.Dispose();
                }
                // If Dispose cancels the token, the delay ends with an OperationCanceledException.
                await Task.Delay(50, disposal.Token).ConfigureAwait(false);
            }
            lock (sync)
            {
                // Dispose may have run during the last attempt without seeing the new client, so
                // it is released here.
                if (disposed)
                {
                    client.Dispose();
                    throw new OperationCanceledException("再生エンジンの起動は中止されました。");
                }
                pipe = client;
                connected = true;
            }
            // A background thread does not keep the process alive. It gets the client and engine
            // directly rather than reading fields that Dispose changes.
            new Thread(() => ReadLoop(client, engine)) { IsBackground = true, Name = "mpv reader" }.Start();
        }

        public async Task<object> CommandAsync(params object[] command)
        {
            // No generation and no token: the command is sent whatever media is loaded, and it
            // waits until a reply or a disconnect.
            return await Send(command, null, CancellationToken.None, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the command only while <paramref name="mediaGeneration"/> is still current, and
        /// cancels when the token does or when the media changes before the reply.
        /// </summary>
        public async Task<object> CommandForMediaAsync(long mediaGeneration, CancellationToken token, params object[] command)
        {
            // Send rejects a stale generation before writing. The registration drops the pending
            // entry when the token fires.
            Task<object> reply = Send(command, mediaGeneration, token, null);
            object result;
            using (token.Register(() => Cancel(reply)))
                result = await reply.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // A successful reply is still discarded if the media changed meanwhile, for example
            // through a start-file event read before this continuation ran.
            if (MediaGeneration != mediaGeneration) throw new OperationCanceledException("再生中のメディアが変更されました。");
            return result;
        }

        public Task<object> GetPropertyAsync(string name)
        {
            return CommandAsync("get_property", name);
        }

        public Task ObserveAsync()
        {
            var observations = new List<Task>();
            // Each property gets id i + 1 in list order, and every request is sent before any
            // reply is awaited.
            for (int i = 0; i < ObservedProperties.Length; i++)
                observations.Add(ObserveOneAsync(i + 1, ObservedProperties[i]));
            // An unknown property cannot fail the whole call, because ObserveOneAsync swallows
            // MpvCommandException. A lost connection still fails it.
            return Task.WhenAll(observations);
        }

        async Task ObserveOneAsync(int id, string name)
        {
            // An older engine that does not know one property must not stop the others.
            try { await CommandAsync("observe_property", id, name).ConfigureAwait(false); }
            catch (MpvCommandException) { }
        }

        public Task SeekAbsoluteAndWaitAsync(double seconds, long mediaGeneration, CancellationToken token)
        {
            // "exact" asks mpv for the precise time rather than the nearest keyframe.
            return SeekAndWaitAsync(seconds, "absolute+exact", mediaGeneration, token);
        }

        public Task SeekRelativeAndWaitAsync(double seconds, CancellationToken token)
        {
            // A relative seek binds to whatever media is current when it is called.
            return SeekAndWaitAsync(seconds, "relative+exact", MediaGeneration, token);
        }

        /// <summary>
        /// Completes at the first playback-restart after a seek event read after the command was
        /// written, that is once the frame at the new position is shown (also while paused).
        /// </summary>
        async Task SeekAndWaitAsync(double seconds, string mode, long mediaGeneration, CancellationToken token)
        {
            var wait = new SeekWait();
            // The wait is registered in the same locked step as the write, so only seek events
            // read afterwards count for it.
            Task<object> reply = Send(new object[] { "seek", seconds, mode }, mediaGeneration, token, wait);
            try
            {
                // Cancellation ends both the reply and the wait, so neither await can hang.
                using (token.Register(() => { Cancel(reply); wait.Source.TrySetCanceled(); }))
                {
                    await reply.ConfigureAwait(false);
                    // Completed by the playback-restart handling in OnEvent, or ended by
                    // BumpLocked, FailLocked or the token.
                    await wait.Source.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                // Always removed, because a rejected or cancelled reply leaves the wait
                // registered.
                lock (sync) seekWaits.Remove(wait);
            }
            token.ThrowIfCancellationRequested();
            if (MediaGeneration != mediaGeneration) throw new OperationCanceledException("再生中のメディアが変更されました。");
        }

        Task<object> Send(object[] command, long? mediaGeneration, CancellationToken token, SeekWait wait)
        {
            string name = command.Length == 0 ? "" : Convert.ToString(command[0], CultureInfo.InvariantCulture);
            // Removing a playlist entry changes the media only if mpv accepts it, so that bump
            // waits for the reply in OnReply.
            var request = new Pending { Command = name, BumpOnSuccess = name == "playlist-remove" };
            lock (sync)
            {
                if (!connected) throw new InvalidOperationException("再生エンジンに接続していません。「開く」から再試行してください。");
                if (mediaGeneration.HasValue)
                {
                    // These checks run under the lock that also orders bumps, so a command for an
                    // old medium is never written.
                    token.ThrowIfCancellationRequested();
                    if (MediaGeneration != mediaGeneration.Value) throw new OperationCanceledException("再生中のメディアが変更されました。");
                }
                // Ids start at 1 and are never reused by this client.
                long id = ++nextRequestId;
                byte[] line = encoding.GetBytes(writer.Serialize(new Dictionary<string, object>
                {
                    { "command", command },
                    { "request_id", id },
                }) + "\n");
                // Registered before the write, so a reply the reader sees at once always finds its
                // entry.
                pending[id] = request;
                if (wait != null) seekWaits.Add(wait);
                // A load that replaces the media, a playlist move and stop change the media as they
                // are sent, even when the engine rejects them. The bump comes before the write, so
                // nothing sent afterwards can still be bound to the old medium.
                if (ChangesMediaWhenSent(name, command)) BumpLocked();
                if (IsExplicitSeek(name, command))
                {
                    // A stale count is dropped first: when the last explicit seek is over 2
                    // seconds old, the count restarts at 1.
                    if (DateTime.UtcNow - lastExplicitSeek > ExplicitSeekWindow) explicitSeeks = 0;
                    explicitSeeks++;
                    lastExplicitSeek = DateTime.UtcNow;
                }
                try
                {
                    // Writing under the lock keeps concurrent commands from interleaving their
                    // lines on the pipe.
                    pipe.Write(line, 0, line.Length);
                    pipe.Flush();
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // A failed write leaves no entry behind, so nothing waits for a reply that
                    // cannot come.
                    pending.Remove(id);
                    seekWaits.Remove(wait);
                    throw new InvalidOperationException("再生エンジンとの接続が切れました。「開く」から再試行してください。", ex);
                }
            }
            return request.Source.Task;
        }

        static bool ChangesMediaWhenSent(string name, object[] command)
        {
            switch (name)
            {
                case "loadfile":
                case "loadlist":
                    // Appends and inserts leave the playing media alone. Without flags a load replaces.
                    string mode = command.Length > 2 ? command[2] as string : null;
                    return mode != "append" && mode != "insert-at" && mode != "insert-next";
                case "playlist-next":
                case "playlist-prev":
                case "playlist-play-index":
                case "stop":
                    return true;
                default:
                    return false;
            }
        }

        static bool IsExplicitSeek(string name, object[] command)
        {
            switch (name)
            {
                case "seek":
                case "frame-back-step":
                case "revert-seek":
                case "sub-seek":
                    return true;
                case "set_property":
                    string property = command.Length > 1 ? command[1] as string : null;
                    // Setting these properties moves playback as a seek command does.
                    return property == "time-pos" || property == "percent-pos" || property == "playback-time" || property == "chapter";
                default:
                    return false;
            }
        }

        // The caller holds sync. A seek being waited for belongs to the old medium, so it is cancelled.
        void BumpLocked()
        {
            // Waits are cancelled rather than failed, so a waiter sees an
            // OperationCanceledException, just as for a media change.
            Interlocked.Increment(ref mediaGeneration);
            foreach (var wait in seekWaits) wait.Source.TrySetCanceled();
            seekWaits.Clear();
        }

        void Cancel(Task<object> reply)
        {
            lock (sync)
            {
                // Finds the entry by its task and returns right after removing it, so the
                // enumeration never continues past the change. A reply that already arrived leaves
                // no entry, and nothing happens.
                foreach (var entry in pending)
                {
                    if (entry.Value.Source.Task != reply) continue;
                    pending.Remove(entry.Key);
                    entry.Value.Source.TrySetCanceled();
                    return;
                }
            }
        }

        void ReadLoop(NamedPipeClientStream client, Process engine)
        {
            // The reader thread uses a serializer of its own.
            var reader = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            try
            {
                // Byte-order mark detection is off, so the stream is always read as UTF-8.
                // Disposing the reader also closes the pipe.
                using (var lines = new StreamReader(client, encoding, false))
                {
                    string line;
                    while ((line = lines.ReadLine()) != null)
                    {
                        Dictionary<string, object> value;
                        // Unparseable lines and JSON that is not an object are skipped instead of
                        // ending the loop.
                        try { value = reader.DeserializeObject(line) as Dictionary<string, object>; }
                        catch (ArgumentException) { continue; }
                        catch (InvalidOperationException) { continue; }
                        if (value == null) continue;
                        // A line with an event key is an event, and anything else is treated as a
                        // reply.
                        if (value.ContainsKey("event")) OnEvent(new MpvMessage(value));
                        else OnReply(value);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            // Reached when the pipe closes or a read fails. After Dispose, OnDisconnected does
            // nothing.
            OnDisconnected(engine);
        }

        void OnReply(Dictionary<string, object> value)
        {
            object idValue;
            // A reply without an id cannot be matched, so it is dropped.
            if (!value.TryGetValue("request_id", out idValue) || idValue == null) return;
            long id = Convert.ToInt64(idValue, CultureInfo.InvariantCulture);
            Pending request;
            object error, data;
            value.TryGetValue("error", out error);
            value.TryGetValue("data", out data);
            // Any error text other than "success" becomes part of the MpvCommandException.
            string errorText = Convert.ToString(error, CultureInfo.InvariantCulture);
            lock (sync)
            {
                // A reply to a cancelled request finds no entry and is dropped.
                if (!pending.TryGetValue(id, out request)) return;
                pending.Remove(id);
                // The bump runs before the caller's task completes, so the caller already sees the
                // new generation.
                if (errorText == "success" && request.BumpOnSuccess) BumpLocked();
            }
            // Completion happens outside the lock.
            if (errorText == "success") request.Source.TrySetResult(data);
            else request.Source.TrySetException(new MpvCommandException(request.Command, errorText));
        }

        void OnEvent(MpvMessage message)
        {
            lock (sync)
            {
                switch (message.Event)
                {
                    case "start-file":
                        // start-file also covers loads that mpv begins by itself, such as moving
                        // on in a playlist, so the generation changes even when no command was
                        // sent.
                        BumpLocked();
                        break;
                    case "seek":
                        // A seek event uses up one outstanding explicit seek, and other seek
                        // events stay unmarked. If two seeks are sent and mpv merges them into one
                        // event, one count is left over until the window clears it.
                        if (DateTime.UtcNow - lastExplicitSeek > ExplicitSeekWindow) explicitSeeks = 0;
                        if (explicitSeeks > 0)
                        {
                            explicitSeeks--;
                            message.IsExplicitSeek = true;
                        }
                        // Only waits registered before this event are marked, since a wait is
                        // added in the same locked step as its command's write.
                        foreach (var wait in seekWaits) wait.SawSeek = true;
                        break;
                    case "playback-restart":
                        // Every wait that saw a seek completes. A restart without a prior seek
                        // leaves waits alone.
                        seekWaits.RemoveAll(wait =>
                        {
                            if (!wait.SawSeek) return false;
                            wait.Source.TrySetResult(true);
                            return true;
                        });
                        break;
                }
            }
            // Handlers run after the lock is released, with IsExplicitSeek already set.
            Raise(message);
        }

        void OnDisconnected(Process engine)
        {
            string error = "再生エンジンが終了しました。";
            try
            {
                // Waits up to one second so that the message can include the exit code.
                if (engine.WaitForExit(1000))
                    error = "再生エンジンが終了しました（終了コード " + engine.ExitCode.ToString(CultureInfo.InvariantCulture) + "）。";
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception) { }
            lock (sync)
            {
                // After Dispose, or after an earlier disconnect, nothing is failed or raised; this
                // is how Dispose avoids engine-exited.
                if (disposed || !connected) return;
                connected = false;
                Interlocked.Increment(ref mediaGeneration);
                // The factory gives each request its own exception instance.
                FailLocked(() => new InvalidOperationException(error + "「開く」から再試行してください。"));
            }
            // A synthetic event, so Message handlers learn of the exit through the same path as
            // engine events.
            Raise(new MpvMessage(new Dictionary<string, object> { { "event", "engine-exited" }, { "error", error } }));
        }

        // The caller holds sync. A null exception cancels.
        void FailLocked(Func<Exception> exception)
        {
            foreach (var request in pending.Values)
            {
                // Tasks that have already completed ignore the Try calls.
                if (exception == null) request.Source.TrySetCanceled();
                else request.Source.TrySetException(exception());
            }
            pending.Clear();
            foreach (var wait in seekWaits)
            {
                if (exception == null) wait.Source.TrySetCanceled();
                else wait.Source.TrySetException(exception());
            }
            seekWaits.Clear();
        }

        void Raise(MpvMessage message)
        {
            var handlers = Message;
            if (handlers == null) return;
            foreach (Action<MpvMessage> handler in handlers.GetInvocationList())
            {
                // A throwing handler is swallowed, so it cannot end the reader thread or stop
                // later handlers.
                try { handler(message); }
                catch { }
            }
        }

        void RaiseDiagnostic(string line)
        {
            var handlers = Diagnostic;
            if (line == null || handlers == null) return;
            foreach (Action<string> handler in handlers.GetInvocationList())
            {
                try { handler(line); }
                catch { }
            }
        }

        static string Quote(string argument)
        {
            // Arguments without a space, tab or quote pass unchanged. Others are wrapped in quotes
            // with inner quotes escaped, so a b becomes "a b", and an empty argument becomes "".
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return argument;
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Ends the engine without raising engine-exited. Pending commands and waits are cancelled.
        /// Safe to call more than once and while StartAsync runs.
        /// </summary>
        public void Dispose()
        {
            Process engine;
            NamedPipeClientStream client;
            lock (sync)
            {
                if (disposed) return;
                // Once disposed is set, StartAsync's checks fail and OnDisconnected stays silent.
                disposed = true;
                connected = false;
                FailLocked(null);
                engine = process;
                client = pipe;
            }
            // Ends the retry delay of a StartAsync still running.
            disposal.Cancel();
            if (engine != null)
            {
                try
                {
                    if (!engine.HasExited)
                    {
                        // Kill, then a short wait, so the process has usually exited before its
                        // handle is disposed.
                        engine.Kill();
                        engine.WaitForExit(500);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception) { }
            }
            if (client != null) client.Dispose();
            if (engine != null) engine.Dispose();
            // A killed engine can leave its socket file behind, so the file is deleted, and
            // failures are ignored.
            if (socketPath != null)
            {
                try { File.Delete(socketPath); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }
    }
}
