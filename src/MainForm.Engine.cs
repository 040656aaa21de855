/*
 * Connects the form to the mpv playback engine and turns engine events and user commands into
 * player state. EnsureEngineAsync starts the engine once, and StartEngineCoreAsync pushes the
 * saved settings to it. Engine messages come in on the UI thread through UI and OnPlayerMessage,
 * which updates fields such as position, paused and the decoder details. The loadGeneration
 * counter goes up on each file boundary, and async work such as FileLoadedAsync stops when it
 * changes. User input from menus, keys and client messages goes through Act, which sends engine
 * commands through Send and reports errors in RunAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenneLia {
internal sealed partial class MainForm : Form, IMessageFilter {
    /// <summary>
    /// The menu entries mostly send the same action names that Act takes from keys and from engine
    /// client messages, so both paths share one handler.
    /// </summary>
    void BuildContextMenu() {
        videoMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), BackColor = Theme.Surface, ForeColor = Theme.Text };
        videoMenu.Items.Add(MenuItem("再生 / 一時停止", () => Act("playpause"), "Space"));
        videoMenu.Items.Add(MenuItem("全画面切替", ToggleFullScreen, "F11"));
        videoMenu.Items.Add(new ToolStripSeparator());
        videoMenu.Items.Add(MenuItem("A点を設定", () => Act("set-a"), "["));
        videoMenu.Items.Add(MenuItem("B点を設定してリピート", () => Act("set-b"), "]"));
        videoMenu.Items.Add(MenuItem("A点を解除", () => Act("clear-a"), "Shift+["));
        videoMenu.Items.Add(MenuItem("B点を解除", () => Act("clear-b"), "Shift+]"));
        videoMenu.Items.Add(MenuItem("A–B区間を入力…", EditAB, null));
        videoMenu.Items.Add(MenuItem("A–B区間を解除", () => Act("clear-ab"), "C"));
        videoMenu.Items.Add(new ToolStripSeparator());
        var rotate = MenuItem("動画を回転", null, null);
        // Each foreach iteration has its own angle variable, so each lambda keeps its own value:
        // the 180° item passes 180, not the last angle in the array.
        foreach (int angle in new[] { 0, 90, 180, 270 }) rotate.DropDownItems.Add(MenuItem(angle + "°", () => ActTask(() => SetVideoRotationAsync(angle)), null));
        videoMenu.Items.Add(rotate);
        videoMenu.Items.Add(CreateUpscalingMenu());
        videoMenu.Items.Add(CreateEnhancementMenu());
        videoMenu.Items.Add(MenuItem("ズーム・表示位置をリセット", () => SetZoom(1), "0"));
        videoMenu.Items.Add(MenuItem("スクリーンショット", () => Act("screenshot"), "S"));
        videoMenu.Items.Add(MenuItem("字幕ファイルを開く…", ChooseSubtitle, null));
        videoMenu.Items.Add(MenuItem("ファイルを開く…", () => ChooseFiles(false, false), "Ctrl+O"));
        videoMenu.Items.Add(MenuItem("DVD・Blu-ray・ISOを開く…", ChooseDisc, "Ctrl+D"));
        videoMenu.Items.Add(MenuItem("HLS / URLを開く…", ChooseHls, "Ctrl+U"));
        videoMenu.Items.Add(MenuItem("メディア情報パネル", ToggleMediaInfo, "Ctrl+I"));
        videoMenu.Items.Add(MenuItem("新しいウィンドウ", NewWindow, "Ctrl+N"));
    }
    /// <summary>
    /// Callers that arrive while a start is in progress await the same task instead of starting a
    /// second engine. The finally block clears engineTask after success or failure, so a failed
    /// start can be tried again by the next call.
    /// </summary>
    async Task EnsureEngineAsync() {
        if (engineTask != null) { await engineTask; return; }
        if (player != null && player.IsConnected) return;
        engineTask = StartEngineCoreAsync();
        try { await engineTask; }
        finally { engineTask = null; }
    }

    /// <summary>
    /// Installs or locates the engine with on-screen progress, then creates a new MpvClient, starts
    /// it on the video surface and pushes the saved settings to it. The closing checks after long
    /// awaits keep a closing form from being updated.
    /// </summary>
    async Task StartEngineCoreAsync() {
        ShowEmpty("再生の準備", "初回は再生エンジンを自動取得します。", 0);
        string engine = await EngineInstaller.EnsureAsync(new Progress<EngineInstallProgress>(p => {
            if (!closing) { ShowEmpty("再生の準備", p.Message, p.Percent); ShowStatus(p.Message, false); }
        }), lifetime.Token);
        if (closing) return;
        InitializeSeekThumbnails(engine);
        if (player != null) player.Dispose();
        player = new MpvClient();
        upscalingMode = UpscalingMode.Lanczos;
        // Handlers capture localPlayer and compare it with player, so events from a client that
        // has since been replaced are dropped.
        var localPlayer = player;
        localPlayer.Message += message => UI(() => { if (localPlayer == player) OnPlayerMessage(message); });
        localPlayer.Diagnostic += message => {
            // Diagnostics that start with "AACS:" or "BD+:" are shown as they are. Other text goes
            // through DescribeDiagnostic, and a null result means nothing is shown.
            string detail = message != null && (message.StartsWith("AACS:", StringComparison.Ordinal)
                || message.StartsWith("BD+:", StringComparison.Ordinal))
                ? message : BluRaySupport.DescribeDiagnostic(message);
            if (detail != null) UI(() => { if (localPlayer == player) { lastBluRayError = detail; ShowStatus(detail, true); } });
        };
        try {
            await localPlayer.StartAsync(videoSurface.Handle, engine, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine"),
                settings.HardwareDecoderMode, settings.Volume, settings.Muted);
            await ApplyHardwareDecoderSettingAsync(decoderRequestVersion);
            if (host != null) await Send("script-message", "valviria-tile-mode", "yes");
            await Set("speed", settings.Speed);
            // Settings keep zoom as a linear factor and mpv's video-zoom is log2 of it, so Zoom 2
            // sends 1 and Zoom 0.5 sends -1. HandleProperty converts it back with 2^x.
            await Set("video-zoom", Math.Log(settings.Zoom, 2));
            await Set("loop-file", settings.FileRepeat ? "inf" : "no");
            await Set("loop-playlist", settings.PlaylistRepeat ? "inf" : "no");
            await localPlayer.CommandAsync("request_log_messages", "warn");
            await localPlayer.ObserveAsync();
            await ReadEngineCapabilitiesAsync();
            QueueEnhancement();
            if (closing) return;
            ShowEmpty("動画をドロップ", "または、ファイルを開く  Ctrl + O", 0);
            ShowStatus("準備できました。動画・音声・ISO、または Ctrl+D でディスクを開いてください。", false);
            RefreshControls();
        } catch {
            // A failed start disposes this client and clears player only if it has not been
            // replaced, then rethrows so RunAsync can show the error.
            localPlayer.Dispose();
            if (player == localPlayer) player = null;
            throw;
        }
    }

    /// <summary>
    /// Runs an action on the UI thread and drops it when the form is closing, disposed or has no
    /// handle. The check is repeated inside the queued delegate because the form can start closing
    /// before it runs.
    /// </summary>
    void UI(Action action) {
        if (closing || IsDisposed || !IsHandleCreated) return;
        try {
            if (InvokeRequired) BeginInvoke(new Action(() => { if (!closing && !IsDisposed) action(); }));
            else action();
        } catch (InvalidOperationException) {
            // The form can close between the check and BeginInvoke.  Ignore only
            // that expected race instead of surfacing a background-thread error.
        }
    }

    /// <summary>
    /// Receives engine events on the UI thread, through the UI call in StartEngineCoreAsync, and
    /// updates the form's playback state.
    /// </summary>
    void OnPlayerMessage(MpvMessage message) {
        if (closing) return;
        switch (message.Event) {
            case "property-change": HandleProperty(message.Name, message.Data); break;
            case "log-message":
                string detail = BluRaySupport.DescribeDiagnostic(message.Text("text"));
                if (detail != null) { lastBluRayError = detail; ShowStatus(detail, true); }
                break;
            case "start-file":
                AbandonTimelineScrub(true);
                naturalRepeatPending = false;
                CancelTileInteraction();
                ResetSeekThumbnailSource();
                // SaveResume runs before currentPath and position are cleared below, while they
                // still hold the previous file's values.
                SaveResume();
                // Raising loadGeneration makes pending async work for the previous file, such as
                // FileLoadedAsync or SeekAsync, stop at its next generation check.
                loadGeneration++; loopVersion++; mediaLoaded = false; currentPath = null; currentHls = null; loadingHls = ResolveLoadingHls(message.Raw); currentDisc = null; loadingDisc = ResolveLoadingDisc(message.Raw); lastBluRayError = null; editions.Clear(); currentEdition = -1;
                hardwareDecoder = "—"; videoCodec = videoDecoderDescription = "";
                ResetMediaInformation();
                position = 0; duration = 0; range.Clear(); loopEnabled = false;
                ShowStatus("読み込み中…", false); RefreshControls(); break;
            case "file-loaded":
                ActTask(FileLoadedAsync); break;
            case "video-reconfig":
                // Raising the observation version makes FileLoadedAsync discard any decoder values
                // it is still fetching. The pending flag asks playback-restart to read the decoder
                // status again.
                decoderObservationVersion++;
                hardwareDecoder = "—"; decoderRefreshPending = true;
                RefreshMediaDescription();
                break;
            case "playback-restart":
                ClearRangeAfterNaturalRepeat();
                if (hardwareDecoder == "—" || decoderRefreshPending) ActTask(RefreshDecoderStatusAsync);
                break;
            case "seek":
                ObserveNaturalRepeatSeek(message);
                break;
            case "end-file":
                AbandonTimelineScrub(true);
                ResetPlaybackRange();
                ResetSeekThumbnailSource();
                string reason = StringValue(message.Raw, "reason", "");
                // Only an end with reason "error" shows the failure panel. Other reasons only
                // reset the range, the scrub and the thumbnail source.
                if (reason == "error") {
                    string issue = PlaybackFailureDescription();
                    CancelTileInteraction();
                    loadGeneration++; mediaLoaded = false; paused = true; ReleaseFailedTileLoad(); UpdatePlaybackPowerState();
                    ShowEmpty("再生できませんでした", issue, 0);
                    ShowStatus("再生エラー: " + StringValue(message.Raw, "file_error", "ファイルを読み込めません。"), true);
                }
                break;
            case "client-message":
                if (message.Raw.TryGetValue("args", out object argsValue)) {
                    // Only messages whose first argument is "valviria" and that have an action name
                    // are dispatched. Arguments are converted with the invariant culture.
                    string[] args = Objects(argsValue).Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    if (args.Length >= 2 && args[0] == "valviria") Act(args[1]);
                }
                break;
            case "engine-exited":
                AbandonTimelineScrub(true);
                CancelTileInteraction();
                ResetPlaybackRange();
                ResetSeekThumbnailSource();
                SaveResume(); loadGeneration++; mediaLoaded = false; paused = true; UpdatePlaybackPowerState(); ReleaseFailedTileLoad(); ResetMediaInformation();
                ShowEmpty("再生エンジンが終了しました", "「開く」からファイルを選ぶと再起動できます。", 0);
                ShowStatus(StringValue(message.Raw, "error", "再生エンジンが終了しました。"), true);
                RefreshControls();
                break;
        }
    }

    /// <summary>
    /// Copies observed engine properties into fields and settings. A null value is ignored for
    /// position, duration, volume, speed and zoom, so an unknown value keeps the last one.
    /// </summary>
    void HandleProperty(string name, object data) {
        switch (name) {
            case "time-pos":
                if (data != null) { position = Math.Max(0, Number(data, 0)); ClearRangeAfterNaturalRepeat(); } break;
            case "duration":
                if (data != null) duration = Math.Max(0, Number(data, 0)); break;
            case "pause":
                paused = Bool(data); UpdatePlaybackPowerState(); RefreshControls(); break;
            case "eof-reached":
                if (Bool(data) && mediaLoaded) {
                    ResetPlaybackRange();
                    ShowStatus("再生が終了しました。再生ボタンで先頭から再生します。", false);
                    SaveResume();
                }
                break;
            case "volume":
                // The engine value is rounded and clamped to 0–100 before it reaches the slider.
                // For example, 100.6 becomes 100 and -3 becomes 0.
                if (data != null) { settings.Volume = Math.Max(0, Math.Min(100, (int)Math.Round(Number(data, 0)))); volume.Value = settings.Volume; RefreshControls(); } break;
            case "mute":
                settings.Muted = Bool(data); RefreshControls(); break;
            case "speed":
                if (data != null) { speed = Number(data, 1); settings.Speed = speed; RefreshControls(); } break;
            case "video-zoom":
                // Converts mpv's log2 zoom back to a linear factor: -1 becomes 0.5.
                if (data != null) { zoom = Math.Pow(2, Number(data, 0)); RefreshControls(); } break;
            case "video-pan-x":
                tilePanX = Number(data, 0); break;
            case "video-pan-y":
                tilePanY = Number(data, 0); break;
            case "video-out-params":
                tileVideoOutput = data as Dictionary<string, object> ?? new Dictionary<string, object>();
                RefreshMediaDescription(); break;
            case "osd-dimensions":
                Dictionary<string, object> output = data as Dictionary<string, object>;
                // The pixel aspect is 1 when there are no OSD dimensions or no "par" entry.
                scalingOsdDimensions = output; tilePixelAspect = output == null ? 1 : Number(Value(output, "par"), 1);
                break;
            case "media-title":
                // Titles that arrive before the load finishes are ignored, because FileLoadedAsync
                // sets its own title.
                if (data != null && mediaLoaded) { mediaTitle = Convert.ToString(data); RefreshAudioSurface(); }
                break;
            case "playlist": UpdatePlaylist(data); break;
            case "playlist-pos":
                playlistIndex = data == null ? -1 : (int)Number(data, -1);
                playlistBox.Invalidate();
                if (updatingList || !playlistBox.Visible) break;
                // The selection follows the playing entry only while the list shows at least one
                // row, the index is within the items and the user is not focused on the list, so
                // keyboard navigation there is not overridden.
                if (playlistBox.ClientSize.Height < playlistBox.ItemHeight || playlistIndex < 0 || playlistIndex >= playlistBox.Items.Count || playlistBox.Focused) break;
                playlistBox.SelectedIndex = playlistIndex; break;
            case "track-list": tracks = Dictionaries(data); RefreshAudioSurface(); RefreshHardwareControls(); break;
            case "chapter-list": chapters = Dictionaries(data); break;
            case "edition-list": editions = Dictionaries(data); break;
            case "current-edition":
                currentEdition = data == null ? -1 : (int)Number(data, -1); RefreshMediaDescription(); break;
            case "video-params":
                videoParams = data as Dictionary<string, object> ?? new Dictionary<string, object>(); RefreshMediaDescription(); break;
            case "hwdec-current":
                // The version goes up even while a decoder switch is in progress, so
                // FileLoadedAsync still knows its snapshot is stale. Only the displayed value is
                // held back.
                decoderObservationVersion++;
                if (decoderSwitching) break;
                hardwareDecoder = data == null ? "—" : Convert.ToString(data);
                decoderRefreshPending = data == null; RefreshMediaDescription(); break;
            case "current-tracks/video/codec":
                videoCodec = data == null ? "" : Convert.ToString(data); RefreshMediaDescription(); break;
            case "current-tracks/video/decoder-desc":
                videoDecoderDescription = data == null ? "" : Convert.ToString(data); break;
            case "loop-file":
                settings.FileRepeat = IsLoopValue(data); RefreshControls(); break;
            case "loop-playlist":
                settings.PlaylistRepeat = IsLoopValue(data); RefreshControls(); break;
        }
    }

    /// <summary>
    /// Finishes a load: it resolves what kind of source is playing, resets per-file view state,
    /// applies resume, and reads the edition, pause and decoder details. mediaLoaded is set only at
    /// the end. After each await it checks the captured generation and returns if a newer file has
    /// started.
    /// </summary>
    async Task FileLoadedAsync() {
        int generation = loadGeneration;
        long comparisonEngineGeneration = player.MediaGeneration;
        string path = Convert.ToString(await Get("path"));
        if (closing || generation != loadGeneration) return;
        var disc = await ResolveCurrentDiscAsync(path);
        if (closing || generation != loadGeneration) return;
        currentDisc = disc;
        currentHls = ResolveHlsBinding(path);
        // HLS uses its source input and a disc uses its device path. Disc URLs and network inputs
        // stay as they are, other paths are normalized, and an empty result falls back to the raw
        // path.
        currentPath = currentHls != null ? currentHls.SourceInput : disc != null ? disc.DevicePath
            : DiscMedia.IsDiscUrl(path) || IsNetworkInput(path) ? path : FileTypes.NormalizePath(path);
        if (string.IsNullOrEmpty(currentPath)) currentPath = path;
        duration = Number(await GetOptionalAsync("duration"), 0);
        if (generation != loadGeneration) return;
        position = 0; mediaTitle = currentHls != null ? currentHls.Session.FriendlyName
            : disc != null ? DiscLabel(disc) : SafeMediaTitle(currentPath);
        empty.Visible = false;
        range.Clear(); loopEnabled = false; await ApplyLoopAsync(false);
        if (generation != loadGeneration || closing) return;
        // Reset speed, zoom, pan and rotation at each load boundary so the
        // previous file's view state does not leak into the next medium.
        await Set("speed", settings.Speed);
        await Set("video-zoom", Math.Log(settings.Zoom, 2));
        await Set("video-pan-x", 0);
        await Set("video-pan-y", 0);
        await Set("video-rotate", 0);
        if (generation != loadGeneration) return;
        if (currentDisc == null && currentHls == null && File.Exists(currentPath)) {
            if (!store.AddRecent(currentPath)) ShowSettingsError();
            // Resume applies only to existing local files, and only if the saved position is more
            // than 2 seconds before the end. With duration 600, 597 resumes and 598.5 starts from
            // the beginning. An unknown duration (0) always resumes.
            if (settings.ResumeEnabled && store.TryGetResume(currentPath, out double resume) && (duration <= 0 || resume < duration - 2)) {
                await Send("seek", resume, "absolute+exact"); position = resume;
                ShowStatus("前回の続き " + PlayerTime.Format(resume, false) + " から再生しています。Homeキーで先頭へ。", false);
            } else ShowStatus("再生中  •  [ → ] で区間リピート  /  Ctrl + ホイールでズーム", false);
        } else if (currentDisc != null) {
            if (File.Exists(currentPath) && !store.AddRecent(currentPath)) ShowSettingsError();
            ShowStatus("ディスクを再生しています。「再生 → ディスクタイトル」でタイトルを切り替えられます。", false);
        }
        // Decoder values from the fetch below are used only if no decoder request and no
        // hwdec-current or video-reconfig event came during it. Otherwise a later refresh is
        // requested, so a stale reply cannot overwrite a newer value.
        int decoderSnapshot = decoderRequestVersion;
        int decoderObservation = decoderObservationVersion;
        var extra = await Task.WhenAll(GetOptionalAsync("edition-list"), GetOptionalAsync("current-edition"),
            GetOptionalAsync("hwdec-current"), GetOptionalAsync("current-tracks/video/codec"), GetOptionalAsync("current-tracks/video/decoder-desc"),
            GetOptionalAsync("pause"));
        if (generation != loadGeneration || closing) return;
        // The engine's pause is read here too: a load that leaves it unchanged (after 停止 or a
        // failed file) raises no pause change.
        editions = Dictionaries(extra[0]); currentEdition = extra[1] == null ? -1 : (int)Number(extra[1], -1); paused = Bool(extra[5]);
        if (decoderSnapshot == decoderRequestVersion && decoderObservation == decoderObservationVersion && !decoderSwitching) {
            hardwareDecoder = extra[2] == null ? "—" : Convert.ToString(extra[2]);
            videoCodec = extra[3] == null ? "" : Convert.ToString(extra[3]);
            videoDecoderDescription = extra[4] == null ? "" : Convert.ToString(extra[4]);
            decoderRefreshPending = extra[2] == null;
        } else decoderRefreshPending = true;
        await SnapshotMediaInformationAsync(generation);
        if (generation != loadGeneration || closing) return;
        await ApplyHlsLoadedStateAsync(generation);
        if (generation != loadGeneration || closing) return;
        // If the comparison step rejects this load, the method returns before mediaLoaded is set,
        // so media actions stay disabled.
        if (!await CaptureComparisonLoadedIdentityAsync(generation, comparisonEngineGeneration)) return;
        mediaLoaded = true; loadedGeneration = generation; tilePlaybackEstablished = true;
        ConfigureSeekThumbnailSource(path);
        UpdatePlaybackPowerState(); lastResumeSave = DateTime.UtcNow; RefreshControls(); RefreshMediaDescription();
        RefreshAudioSurface(); RefreshMediaInfoText();
    }

    /// <summary>
    /// Every engine command goes through here. It throws when no engine is connected, and it
    /// finishes or abandons a timeline scrub before commands that change or step the media.
    /// </summary>
    async Task<object> Send(params object[] command) {
        if (player == null || !player.IsConnected) throw new InvalidOperationException("再生の準備ができていません。「開く」から再試行してください。");
        string name = command.Length == 0 ? "" : command[0] as string;
        // Without a third element the mode counts as "replace". A loadfile or loadlist that
        // replaces the playlist, or a stop, abandons the scrub instead of applying it.
        string mode = command.Length > 2 ? command[2] as string : "replace";
        if (((name == "loadfile" || name == "loadlist")
                && mode != "append" && mode != "insert-at" && mode != "insert-next") || name == "stop") {
            AbandonTimelineScrub(true);
        } else if (name == "playlist-next" || name == "playlist-prev" || name == "playlist-play-index"
            || name == "playlist-remove" || name == "frame-step" || name == "frame-back-step") {
            int generation = loadGeneration;
            var engine = player;
            long engineGeneration = engine.MediaGeneration;
            await FinishTimelineScrubAsync();
            // If the media changed while the scrub was finishing, the navigation command is
            // dropped. RunAsync ignores this OperationCanceledException without showing a status.
            if (closing || generation != loadGeneration || engine != player || engine.MediaGeneration != engineGeneration)
                throw new OperationCanceledException("再生中のメディアが変更されました。");
        }
        object result = await SendComparisonAwareAsync(command);
        // The counter goes up only after the loadfile command has returned without an exception.
        if (command.Length != 0 && string.Equals(command[0] as string, "loadfile", StringComparison.Ordinal)) tileLoadSubmission++;
        return result;
    }
    Task<object> Get(string property) => Send("get_property", property);
    Task Set(string property, object value) => Send("set_property", property, value);
    // With "weak", mpv does nothing at either end of the playlist, but answers with an error there.
    async Task StepPlaylistAsync(string command) { try { await Send(command, "weak"); } catch (MpvCommandException) { } }

    /// <summary>
    /// Runs UI-started engine work. Cancellations are silent and other errors become a status
    /// message. When the engine is not connected, the empty panel shows the first line of the
    /// privacy-filtered message, with the full text in the tooltip and the accessible description.
    /// </summary>
    async Task RunAsync(Func<Task> action) {
        if (closing) return;
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) {
            if (closing) return;
            ShowStatus(ex.Message, true);
            if (player == null || !player.IsConnected) {
                string notice = MediaPrivacy.SafeSource(ex.Message ?? "再生エンジンとの接続を確認してください。");
                string first = notice.Replace("\r\n", "\n").Split('\n')[0];
                ShowEmpty("準備できませんでした", first + "\n「開く」から再試行できます。", 0);
                tips.SetToolTip(empty, notice);
                empty.AccessibleDescription = notice + "\n「開く」から再試行できます。";
            }
        }
    }
    /// <summary>
    /// Runs a task without waiting for it, for handlers that cannot await. Exceptions from the
    /// action are reported by RunAsync.
    /// </summary>
    async void ActTask(Func<Task> action) => await RunAsync(action);

    /// <summary>
    /// Dispatches one named action from a menu, key or engine client message. The first switch
    /// holds actions that work without media. Once no media is loaded, playpause opens the file
    /// dialog and the other actions only show a hint.
    /// </summary>
    void Act(string action) {
        if (closing || tileClosing) return;
        // In a tiled host, group actions go to the host. Without a host, the prefix is removed and
        // the action runs here, so "group-mute" becomes "mute".
        if (action != null && action.StartsWith("group-", StringComparison.Ordinal)) {
            if (host != null) { host.PerformGroupAction(action, this); return; }
            action = action.Substring("group-".Length);
        }
        if (host != null) host.ActivatePlayer(this);
        lastActivity = DateTime.UtcNow;
        // While a timeline scrub is active, actions that finish it run after the scrub is applied,
        // and only if no new file has started in between.
        if (timelineScrub != null && IsScrubFinishingAction(action)) {
            int generation = loadGeneration;
            ActTask(async () => {
                await FinishTimelineScrubAsync();
                if (!closing && generation == loadGeneration) Act(action);
            });
            return;
        }
        switch (action) {
            case "open": ChooseFiles(false, false); return;
            case "open-disc": ChooseDisc(); return;
            case "open-url": ChooseHls(); return;
            case "media-info": ToggleMediaInfo(); return;
            case "toggle-decoder": ToggleHardwareDecoder(); return;
            case "save-stream": ChooseStreamSave(); return;
            case "add": ChooseFiles(true, false); return;
            case "new-window": NewWindow(); return;
            case "playlist": TogglePlaylist(); return;
            case "topmost": ToggleTop(); return;
            case "fullscreen": ToggleFullScreen(); return;
            case "maximize": ToggleMaximizedWindow(); return;
            case "tile-drag": if (host != null) host.BeginTileDrag(this); return;
            case "fit-window": FitWindowToVideo(); return;
            case "video-drag": case "window-drag": BeginVideoDrag(Cursor.Position); return;
            case "escape":
                if (host != null) host.ExitFullscreen(); else if (fullScreen) ToggleFullScreen(); return;
            case "help": PlayerDialogs.Help(DialogOwner); return;
            case "close": if (host != null) host.Close(); else Close(); return;
            case "context": videoMenu.Show(Cursor.Position); return;
            case "volume-up": SetVolume(settings.Volume + 5); return;
            case "volume-down": SetVolume(settings.Volume - 5); return;
            case "mute": ToggleMute(); return;
            // Each step multiplies or divides by 2^0.25, about 1.19, so four steps double or halve
            // the zoom.
            case "zoom-in": SetZoom(zoom * Math.Pow(2, 0.25)); return;
            case "zoom-out": SetZoom(zoom / Math.Pow(2, 0.25)); return;
            case "zoom-reset": SetZoom(1); return;
            // Speed moves to the next quarter step: 1.0 becomes 1.25, and 1.1 becomes round(5.4)/4
            // = 1.25. Going down, 1.1 becomes round(3.4)/4 = 0.75.
            case "speed-up": SetSpeed(Math.Round((speed * 4 + 1)) / 4); return;
            case "speed-down": SetSpeed(Math.Round((speed * 4 - 1)) / 4); return;
            case "speed-reset": SetSpeed(1); return;
            case "repeat-file": ToggleFileRepeat(); return;
        }
        if (!mediaLoaded) {
            if (action == "playpause") ChooseFiles(false, false);
            else ShowStatus("先に動画を開いてください。", false);
            return;
        }
        switch (action) {
            case "playpause": ActTask(TogglePlaybackAsync); break;
            case "seek-back": ActTask(() => SeekAsync(position - 5)); break;
            case "seek-forward": ActTask(() => SeekAsync(position + 5)); break;
            case "seek-back-big": ActTask(() => SeekAsync(position - 30)); break;
            case "seek-forward-big": ActTask(() => SeekAsync(position + 30)); break;
            case "seek-back-small": ActTask(() => SeekAsync(position - 1)); break;
            case "seek-forward-small": ActTask(() => SeekAsync(position + 1)); break;
            case "home": ActTask(() => SeekAsync(0)); break;
            // Seeks 0.1 s before the end, or to 0 when the duration is unknown.
            case "end": ActTask(() => SeekAsync(Math.Max(0, duration - 0.1))); break;
            case "next": ActTask(() => StepPlaylistAsync("playlist-next")); break;
            case "previous": ActTask(() => StepPlaylistAsync("playlist-prev")); break;
            case "frame-forward": ActTask(() => Send("frame-step")); break;
            case "frame-back": ActTask(() => Send("frame-back-step")); break;
            case "set-a": SetA(); break;
            case "set-b": SetB(); break;
            case "toggle-ab": ToggleAB(); break;
            case "clear-ab": ClearAB(); break;
            case "clear-a": ClearLoopPoint(true); break;
            case "clear-b": ClearLoopPoint(false); break;
            case "goto": GoToTime(); break;
            case "screenshot": ActTask(ScreenshotAsync); break;
            case "subtitles": ActTask(() => Send("cycle", "sub-visibility")); break;
            case "subtitle-next": ActTask(() => Send("cycle", "sid")); break;
            case "audio-next": ActTask(() => Send("cycle", "aid")); break;
        }
    }

    /// <summary>
    /// At the end of the file it seeks to the A point if the loop is active, otherwise to 0, and
    /// then unpauses explicitly. Everywhere else it toggles pause.
    /// </summary>
    async Task TogglePlaybackAsync() {
        int generation = loadGeneration;
        await FinishTimelineScrubAsync();
        if (closing || generation != loadGeneration) return;
        bool atEnd = Bool(await Get("eof-reached"));
        if (atEnd) await SeekAsync(loopEnabled && range.A.HasValue ? range.A.Value : 0);
        if (atEnd) await Set("pause", false);
        else await Send("cycle", "pause");
    }
    async Task SeekAsync(double target) {
        int generation = loadGeneration;
        await FinishTimelineScrubAsync();
        if (closing || !mediaLoaded || generation != loadGeneration) return;
        // Clamps to 0..duration when the duration is known and only at 0 otherwise. With duration
        // 100, 120 becomes 100 and -5 becomes 0.
        target = Math.Max(0, duration > 0 ? Math.Min(duration, target) : target);
        // A seek outside the active A–B range, including onto B itself, turns the loop off so the
        // engine does not jump back right away.
        if (loopEnabled && range.Enabled && (target < range.A.Value || target >= range.B.Value)) {
            loopEnabled = false; await ApplyLoopAsync(false); ShowStatus("区間外へ移動したためA–Bリピートを一時解除しました。Lキーで再開できます。", false);
        }
        await Send("seek", target, "absolute+exact"); position = target; UpdateTime();
    }
    void SetA() {
        if (!mediaLoaded) return;
        // Whether the loop turns on depends on range.Enabled after A is set.
        range.SetA(position); loopEnabled = range.Enabled; ActTask(() => ApplyLoopAsync(false)); RefreshControls();
        ShowStatus("A点 " + PlayerTime.Format(position, true) + " を設定しました。終了位置で ] を押してください。", false);
    }
    void SetB() {
        if (!mediaLoaded) return;
        // SetB returns false when it rejects the position, and the loop state then stays
        // unchanged.
        if (!range.SetB(position)) {
            ShowStatus("開始点より後の位置で ] を押してください。開始点が未設定の場合は先頭を使います。", true);
            return;
        }
        loopEnabled = true; ActTask(() => ApplyLoopAsync(true)); RefreshControls();
    }
    /// <summary>
    /// Turns the loop on or off only when the range is complete. Otherwise it shows a hint.
    /// </summary>
    void ToggleAB() {
        if (!range.Enabled) { ShowStatus("] で先頭から現在位置までをリピートします。[ で開始点も指定できます。", false); return; }
        loopEnabled = !loopEnabled; ActTask(() => ApplyLoopAsync(loopEnabled)); RefreshControls();
    }
    void ClearAB() { range.Clear(); loopEnabled = false; ActTask(() => ApplyLoopAsync(false)); RefreshControls(); ShowStatus("A–B区間を解除しました。", false); }
}
}
