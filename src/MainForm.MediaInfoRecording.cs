/*
 * Turns the player's cached property values (mediaInfoValues, tracks, videoParams) into the
 * audio-only surface and the media information text, and maps raw key messages to fixed player
 * commands. It also runs HLS saving. ChooseStreamSave collects a selection and a path.
 * StartStreamSaveAsync sets the shared recorder, recordingPreparation and recordingProgress
 * fields, and RunStreamSaveAsync clears them in its finally block, which also hides the status
 * panel and refreshes the menus. DeferCloseForRecording holds a window close until that run
 * finishes. The rest tracks a natural repeat so the A-B range can be cleared, and drives timeline
 * scrub sessions whose Target and Version are changed here and consumed by RunTimelineScrubAsync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenneLia
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Shows the surface only when media is loaded, an audio track is selected and no video is
        /// selected, and hides it in every other case. The title falls back to mediaTitle when the
        /// metadata has no usable title.
        /// </summary>
        private void RefreshAudioSurface()
        {
            if (audioSurface == null || !mediaLoaded) return;
            // This runs before the early returns below, so the seek thumbnail track is refreshed
            // even when the surface stays hidden.
            RefreshSeekThumbnailTrack();
            // Takes the first track whose "type" is "audio" and whose "selected" flag is true; the
            // result is null when no audio track is selected.
            Dictionary<string, object> audio = tracks.FirstOrDefault(t => StringValue(t, "type", "") == "audio" && Bool(Value(t, "selected")));
            bool showSurface = audio != null && !HasSelectedVideo;
            audioSurface.Visible = showSurface;
            if (!showSurface) return;
            Dictionary<string, object> metadata = InfoValue("metadata") as Dictionary<string, object> ?? new Dictionary<string, object>();
            // The key match ignores case, so "TITLE" also matches. A missing key yields a default
            // pair whose Value is null, and title then falls back below.
            string title = metadata.FirstOrDefault(v => string.Equals(v.Key, "title", StringComparison.OrdinalIgnoreCase)).Value as string;
            string artist = metadata.FirstOrDefault(v => string.Equals(v.Key, "artist", StringComparison.OrdinalIgnoreCase)).Value as string;
            Dictionary<string, object> audioParams = InfoValue("audio-params") as Dictionary<string, object> ?? new Dictionary<string, object>();
            string codec = StringValue(audio, "codec", "音声").ToUpperInvariant();
            // The sample rate arrives in Hz and is shown in kHz. For example, 44100 gives "44.1
            // kHz" and 48000 gives "48 kHz"; a missing or zero rate gives an empty string.
            string sampleRate = Number(Value(audioParams, "samplerate"), 0d) > 0d
                ? (Number(Value(audioParams, "samplerate"), 0d) / 1000d).ToString("0.###", CultureInfo.InvariantCulture) + " kHz"
                : "";
            audioSurface.TrackTitle = string.IsNullOrWhiteSpace(title) ? mediaTitle : title;
            audioSurface.Artist = artist ?? "";
            // The channel text prefers hr-channels, then channels, then empty. The Where filter
            // drops empty parts, so a track with no rate or channel info shows just the codec with
            // no dangling separators.
            audioSurface.FormatDescription = string.Join("  ·  ", new string[] { codec, sampleRate, StringValue(audioParams, "hr-channels", StringValue(audioParams, "channels", "")) }.Where(s => s.Length > 0));
            audioSurface.PlayState = paused ? "一時停止" : "音声を再生中";
            // Invalidate schedules a repaint with the new text, and BringToFront keeps the surface
            // above the other controls in the same parent.
            audioSurface.Invalidate();
            audioSurface.BringToFront();
        }

        /// <summary>
        /// Returns the cached property value, or null when the name was never stored; callers treat
        /// null as unknown.
        /// </summary>
        private object InfoValue(string name)
        {
            object value;
            if (!mediaInfoValues.TryGetValue(name, out value)) return null;
            return value;
        }

        /// <summary>
        /// Converts the value with the invariant culture; null, empty or whitespace text returns
        /// the fallback, which defaults to a dash.
        /// </summary>
        private string InfoText(string name, string fallback = "—")
        {
            object value = InfoValue(name);
            string text = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(text)) return text;
            return fallback;
        }

        /// <summary>
        /// Only a null value produces a dash. Any other value is formatted from what Number
        /// returns, with 0 as its default, so an unreadable value prints as 0 plus the suffix.
        /// </summary>
        private static string InfoNumber(object value, string format, string suffix)
        {
            if (value != null) return Number(value, 0d).ToString(format, CultureInfo.InvariantCulture) + suffix;
            return "—";
        }

        /// <summary>
        /// Takes bits per second. For example, 2500000 gives "2.50 Mb/s" and 320000 gives "320
        /// kb/s"; zero, negative or unreadable input gives a dash.
        /// </summary>
        private static string Bitrate(object value)
        {
            double bitsPerSecond = Number(value, 0d);
            if (bitsPerSecond <= 0d) return "—";
            if (bitsPerSecond >= 1e6) return (bitsPerSecond / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " Mb/s";
            return (bitsPerSecond / 1000d).ToString("0", CultureInfo.InvariantCulture) + " kb/s";
        }

        /// <summary>
        /// Builds the text in a fixed order: state, video, audio, playback and network, optional
        /// disc, HLS, input source, then the track list. The lines are joined with CRLF so the
        /// multiline TextBox shows them as separate lines.
        /// </summary>
        private string BuildMediaInformation()
        {
            // Before any media is loaded, a fixed hint is returned instead of property data.
            if (!mediaLoaded) return "動画・音声を開くと、実際の再生情報を表示します。\r\n\r\nCtrl + I で表示を切り替え。";
            // The state label prefers the cache-wait label over paused, and paused over playing.
            // An unknown duration (0 or less) shows the live/unknown label instead of a time.
            List<string> lines = new List<string>
            {
                "再生状態  " + (Bool(InfoValue("paused-for-cache")) ? "バッファ待ち" : paused ? "一時停止" : "再生中"),
                PlayerTime.Format(position, true) + " / " + (duration > 0d ? PlayerTime.Format(duration, true) : "LIVE / 長さ不明"),
                "形式  " + InfoText("file-format", "—"),
                "",
                "映像"
            };
            // Video details appear only when a video track is selected; otherwise a single
            // audio-only line replaces them.
            if (HasSelectedVideo)
            {
                lines.Add("コーデック  " + (string.IsNullOrWhiteSpace(videoCodec) ? "—" : videoCodec));
                lines.Add("サイズ  " + StringValue(videoParams, "w", "—") + " × " + StringValue(videoParams, "h", "—"));
                // Shows the container's declared fps next to the estimated output fps, so a
                // mismatch between them is visible.
                lines.Add("FPS  " + InfoNumber(InfoValue("container-fps"), "0.###", "") + "  / 出力 " + InfoNumber(InfoValue("estimated-vf-fps"), "0.###", ""));
                lines.Add("ビットレート  " + Bitrate(InfoValue("video-bitrate")));
                lines.Add("ピクセル形式  " + StringValue(videoParams, "pixelformat", "—"));
                lines.Add("色空間  " + StringValue(videoParams, "colormatrix", "—"));
                lines.Add("原色 / 転送  " + StringValue(videoParams, "primaries", "—") + " / " + StringValue(videoParams, "gamma", "—"));
                lines.Add("");
                lines.Add("HWデコード・実測");
                // Shows the hardware decoder actually in use, described against the configured
                // mode, followed by the mode setting itself.
                lines.Add(HardwareDecodeModes.DescribeActual(hardwareDecoder, settings.HardwareDecoderMode));
                lines.Add("設定  " + HardwareDecodeModes.DisplayName(settings.HardwareDecoderMode));
                lines.Add("デコーダー  " + (string.IsNullOrWhiteSpace(videoDecoderDescription) ? "—" : videoDecoderDescription));
                lines.Add("映像出力  " + InfoText("current-vo", "—"));
                lines.Add("ドロップ  " + InfoNumber(InfoValue("frame-drop-count"), "0", "") + " / デコード " + InfoNumber(InfoValue("decoder-frame-drop-count"), "0", ""));
            }
            else
            {
                lines.Add("音声のみ（映像HWデコード対象なし）");
            }
            lines.Add("");
            lines.Add("音声");
            // Uses the same selected-audio rule as RefreshAudioSurface.
            Dictionary<string, object> audio = tracks.FirstOrDefault(t => StringValue(t, "type", "") == "audio" && Bool(Value(t, "selected")));
            if (audio == null)
            {
                lines.Add("選択された音声なし");
            }
            else
            {
                Dictionary<string, object> audioParams = InfoValue("audio-params") as Dictionary<string, object> ?? new Dictionary<string, object>();
                // Prefers the codec reported under current-tracks and falls back to the track's
                // own codec field.
                lines.Add("コーデック  " + InfoText("current-tracks/audio/codec", StringValue(audio, "codec", "—")));
                lines.Add("言語 / トラック  " + StringValue(audio, "lang", "—") + " / #" + StringValue(audio, "id", ""));
                // Unlike the surface, this shows the sample rate in whole Hz, for example 48000
                // Hz.
                lines.Add("サンプルレート  " + InfoNumber(Value(audioParams, "samplerate"), "0", " Hz"));
                lines.Add("チャンネル  " + StringValue(audioParams, "hr-channels", StringValue(audioParams, "channels", "—")));
                lines.Add("サンプル形式  " + StringValue(audioParams, "format", "—"));
                lines.Add("ビットレート  " + Bitrate(InfoValue("audio-bitrate")));
                lines.Add("音声出力  " + InfoText("current-ao", "—"));
                lines.Add("デコーダー  " + InfoText("current-tracks/audio/decoder-desc", "—"));
            }
            lines.Add("");
            lines.Add("再生・通信");
            lines.Add("バッファ目安  " + InfoNumber(InfoValue("demuxer-cache-duration"), "0.0", " 秒"));
            // cache-speed is multiplied by 8 before Bitrate, so it is read as bytes per second.
            // For example, 250000 becomes 2000000 bits and shows as "2.00 Mb/s"; a missing or zero
            // value shows a dash.
            lines.Add("読込速度目安  " + (InfoValue("cache-speed") == null ? "—" : Bitrate(Number(InfoValue("cache-speed"), 0d) * 8d)));
            lines.Add("音声・映像差  " + InfoNumber(InfoValue("avsync"), "0.000", " 秒"));
            if (currentDisc != null)
            {
                lines.Add("ディスク  " + (currentDisc.Kind == DiscKind.BluRay ? "Blu-ray" : "DVD-Video"));
                // currentEdition is zero-based and shown one-based, so 0 shows as 1; a negative
                // value shows a dash.
                lines.Add("タイトル  " + (currentEdition < 0 ? "—" : (currentEdition + 1).ToString(CultureInfo.InvariantCulture)));
            }
            AddHlsInformation(lines);
            lines.Add("");
            lines.Add("入力");
            // A plain source goes through MediaPrivacy.SafeSource; an HLS source shows the
            // session's SourceDisplay instead.
            lines.Add(currentHls == null ? MediaPrivacy.SafeSource(currentPath) : currentHls.Session.SourceDisplay);
            lines.Add("");
            lines.Add("トラック一覧");
            foreach (Dictionary<string, object> track in tracks)
            {
                // A filled marker means the track's "selected" flag is true; the track name also
                // goes through SafeSource.
                lines.Add((Bool(Value(track, "selected")) ? "● " : "○ ") + StringValue(track, "type", "") + "  " + MediaPrivacy.SafeSource(TrackName(track)));
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Rebuilds the text on each call but assigns it only when it changed, so an unchanged
        /// refresh does not reset the caret or scroll position.
        /// </summary>
        private void RefreshMediaInfoText()
        {
            if (mediaInfoText == null) return;
            // Skips the refresh while the focused box has a selection, so a user copying text does
            // not lose it.
            if (mediaInfoText.Focused && mediaInfoText.SelectionLength > 0) return;
            string text = BuildMediaInformation();
            if (mediaInfoText.Text != text)
            {
                // Remembers the caret's line before replacing the text, then puts the caret at the
                // start of that line again. If the new text is shorter, GetFirstCharIndexFromLine
                // returns -1, and Math.Max clamps it to 0.
                int line = mediaInfoText.GetLineFromCharIndex(mediaInfoText.SelectionStart);
                mediaInfoText.Text = text;
                if (mediaInfoText.Focused)
                {
                    int start = mediaInfoText.GetFirstCharIndexFromLine(line);
                    mediaInfoText.SelectionStart = Math.Max(0, start);
                }
            }
        }

        /// <summary>
        /// As an IMessageFilter, this sees key-down and system key-down (Alt combinations) before
        /// any control does. It acts only when there is no host and player input is active, and
        /// returning true swallows the message.
        /// </summary>
        public bool PreFilterMessage(ref Message message)
        {
            const int WmKeyDown = 0x0100;
            const int WmSysKeyDown = 0x0104;
            if (host != null || !IsPlayerInputActive || (message.Msg != WmKeyDown && message.Msg != WmSysKeyDown)) return false;
            // WParam carries the virtual key code. ORing in the current modifier state gives the
            // same Keys shape as a KeyDown handler's keyData.
            Keys keyData = (Keys)(message.WParam.ToInt32() | (int)Control.ModifierKeys);
            return HandleFixedPlayerKey(keyData);
        }

        /// <summary>
        /// HandleEnhancementKey gets the first chance at the key. Unmatched keys return false so
        /// normal processing continues, and a matched command is passed to Act.
        /// </summary>
        internal bool HandleFixedPlayerKey(Keys keyData)
        {
            if (closing || !Enabled) return false;
            if (HandleEnhancementKey(keyData)) return true;
            Keys keyCode = keyData & Keys.KeyCode;
            string command = null;
            // Exact equality means Ctrl+R rotates by +90 and Ctrl+Shift+R by -90, while Ctrl+Alt+R
            // matches neither.
            if (keyData == (Keys.R | Keys.Control))
            {
                ActTask(() => RotateVideoAsync(90));
                return true;
            }
            if (keyData == (Keys.R | Keys.Shift | Keys.Control))
            {
                ActTask(() => RotateVideoAsync(-90));
                return true;
            }
            if (keyData == (Keys.H | Keys.Control))
            {
                command = "toggle-decoder";
            }
            else if (keyCode == Keys.Left || keyCode == Keys.Right)
            {
                string direction = keyCode == Keys.Left ? "seek-back" : "seek-forward";
                bool group = (keyData & Keys.Shift) != 0;
                // Worked names: Left gives "seek-back", Ctrl+Right gives "seek-forward-big" and
                // Alt+Left gives "seek-back-small". Shift+Ctrl+Left gives "group-seek-back-big",
                // and Shift+Alt+Left gives "group-seek-back", because the small suffix needs Shift
                // to be absent.
                command = (group ? "group-" : "") + direction
                    + ((keyData & Keys.Control) != 0 ? "-big" : !group && (keyData & Keys.Alt) != 0 ? "-small" : "");
            }
            else if (keyCode == Keys.Up || keyCode == Keys.Down)
            {
                // Shift switches to the group volume command; Ctrl and Alt do not change it.
                command = ((keyData & Keys.Shift) != 0 ? "group-" : "") + (keyCode == Keys.Up ? "volume-up" : "volume-down");
            }
            else
            {
                Keys extra;
                // The opening bracket is tried first. If it fails, the closing bracket is tried,
                // and extra is overwritten with that attempt's result.
                bool open = MatchesBracketKey(keyData, '[', Keys.OemOpenBrackets, out extra);
                if (open || MatchesBracketKey(keyData, ']', Keys.OemCloseBrackets, out extra))
                {
                    // Ctrl takes priority over Shift. Ctrl+bracket changes speed, Shift+bracket
                    // clears A or B, and a bare bracket sets A or B.
                    command = (extra & Keys.Control) != 0 ? (open ? "speed-down" : "speed-up")
                        : (extra & Keys.Shift) != 0 ? (open ? "clear-a" : "clear-b")
                        : (open ? "set-a" : "set-b");
                }
            }
            if (command == null) return false;
            Act(command);
            return true;
        }

        /// <summary>
        /// Finds the key and the modifiers that produce the bracket character on the current
        /// layout. extra gets the pressed modifiers beyond those the layout needs, and the match
        /// fails when Alt is among them.
        /// </summary>
        private static bool MatchesBracketKey(Keys keys, char bracket, Keys fallback, out Keys extra)
        {
            Keys keyCode = fallback;
            Keys required = Keys.None;
            // Off Windows, the fixed OEM key is used with no required modifiers.
            if (Program.IsWindows)
            {
                // VkKeyScanExW returns -1 when the layout cannot type the character. Otherwise the
                // low byte is the virtual key and the high byte holds the shift state, where bit 1
                // is Shift, 2 is Ctrl and 4 is Alt.
                short scan = VkKeyScanExW(bracket, GetKeyboardLayout(0u));
                if (scan != -1)
                {
                    keyCode = (Keys)(scan & 0xFF);
                    int shiftState = (scan >> 8) & 0xFF;
                    if ((shiftState & 1) != 0) required |= Keys.Shift;
                    if ((shiftState & 2) != 0) required |= Keys.Control;
                    if ((shiftState & 4) != 0) required |= Keys.Alt;
                }
            }
            // If the layout needs Shift for the bracket, then Shift+key leaves extra empty (set
            // command) and Ctrl+Shift+key leaves extra as Ctrl (speed command).
            extra = (keys & Keys.Modifiers) & ~required;
            return (keys & Keys.KeyCode) == keyCode && (keys & required) == required && (extra & Keys.Alt) == 0;
        }

        /// <summary>
        /// In host mode, the host toggles fullscreen instead. Otherwise full screen is left first,
        /// so the maximize toggle applies to the normal window, and the new geometry is saved.
        /// </summary>
        private void ToggleMaximizedWindow()
        {
            if (closing) return;
            if (host != null)
            {
                host.ToggleFullscreen();
                return;
            }
            HideSeekPreview();
            if (fullScreen) ToggleFullScreen();
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            lastActivity = DateTime.UtcNow;
            SaveGeometry();
        }

        private void AddRecordingFileMenus(ToolStripMenuItem file)
        {
            // Stop and cancel start disabled; RefreshRecordingStatus enables them while a recorder
            // exists.
            saveStreamMenu = MenuItem("HLSを保存…", ChooseStreamSave, "Ctrl+S");
            stopStreamMenu = MenuItem("保存を停止して確定", () => ActTask(StopStreamSaveAsync), null);
            cancelStreamMenu = MenuItem("保存を取り消す", () => ActTask(CancelStreamSaveAsync), null);
            stopStreamMenu.Enabled = cancelStreamMenu.Enabled = false;
            file.DropDownItems.Add(saveStreamMenu);
            file.DropDownItems.Add(stopStreamMenu);
            file.DropDownItems.Add(cancelStreamMenu);
        }

        private void BuildRecordingPanel(Panel center)
        {
            // The panel starts hidden; StartStreamSaveAsync shows it and RunStreamSaveAsync hides
            // it again.
            recordingPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                Visible = false,
                BackColor = Color.FromArgb(28, 59, 55),
                Padding = new Padding(13, 5, 8, 5)
            };
            recordingLabel = Theme.Label("保存の準備中…", Theme.Accent);
            recordingLabel.Dock = DockStyle.Fill;
            recordingStopButton = Theme.Button("停止して確定", () => ActTask(StopStreamSaveAsync), false);
            recordingStopButton.Width = 111;
            recordingStopButton.Dock = DockStyle.Right;
            recordingCancelButton = Theme.Button("取り消し", () => ActTask(CancelStreamSaveAsync), false);
            recordingCancelButton.Width = 79;
            recordingCancelButton.Dock = DockStyle.Right;
            recordingPanel.Controls.Add(recordingLabel);
            recordingPanel.Controls.Add(recordingStopButton);
            recordingPanel.Controls.Add(recordingCancelButton);
            center.Controls.Add(recordingPanel);
        }

        private void ChooseStreamSave()
        {
            // Only one save runs per window, and a save needs a loaded HLS binding.
            if (closing || finishingBeforeClose) return;
            if (recorder != null)
            {
                ShowStatus("保存処理が実行中です。新しい保存は別のウィンドウでも開始できます。", false);
                return;
            }
            HlsBinding binding = currentHls;
            if (binding == null || !mediaLoaded)
            {
                ShowStatus("先に保存するHLSストリームを開いてください。", false);
                return;
            }
            HlsSelection initial = binding.Selection.Clone();
            // With no video track selected, the dialog opens already in audio-only mode.
            initial.AudioOnly = initial.AudioOnly || !HasSelectedVideo;
            HlsSelection selected;
            // Cancelling the selection dialog ends the flow without saving.
            if (!HlsDialogs.Selection(DialogOwner, binding.Session, initial, true, out selected)) return;
            string baseName = binding.Session.FriendlyName;
            // The default name is built from the session name. Invalid characters become '_', the
            // extension is dropped, an empty result becomes "HLS", and the name is cut to 100
            // characters before a local timestamp is appended.
            foreach (char invalid in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(invalid, '_');
            baseName = Path.GetFileNameWithoutExtension(baseName);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "HLS";
            if (baseName.Length > 100) baseName = baseName.Substring(0, 100);
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Title = selected.AudioOnly ? "音声の保存先" : "HLSの保存先",
                Filter = selected.AudioOnly ? "Matroska音声（推奨）|*.mka|M4A音声|*.m4a" : "Matroska動画（推奨）|*.mkv|MP4動画|*.mp4",
                DefaultExt = selected.AudioOnly ? "mka" : "mkv",
                AddExtension = true,
                OverwritePrompt = false,
                FileName = baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
            })
            {
                // OverwritePrompt is off; instead, picking an existing file shows a message and
                // reopens the dialog, so an existing file is never chosen. Cancelling the dialog
                // leaves the loop.
                while (dialog.ShowDialog(DialogOwner) == DialogResult.OK)
                {
                    if (File.Exists(dialog.FileName))
                    {
                        MessageBox.Show(DialogOwner, "同名のファイルがあります。別のファイル名を指定してください。", "保存先", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        continue;
                    }
                    string output = dialog.FileName;
                    // The path is copied to a local before the lambda captures it, and the save
                    // starts through ActTask.
                    ActTask(() => StartStreamSaveAsync(binding, selected, output));
                    return;
                }
            }
        }

        /// <summary>
        /// This runs after the dialogs, so the guards are checked again. A recorder that appeared
        /// meanwhile throws, and a session that is no longer in hlsSessions stops with a status
        /// message.
        /// </summary>
        private async Task StartStreamSaveAsync(HlsBinding binding, HlsSelection selection, string outputPath)
        {
            if (closing || finishingBeforeClose) return;
            if (recorder != null) throw new InvalidOperationException("このウィンドウでは保存処理が実行中です。");
            if (!hlsSessions.Contains(binding.Session))
            {
                ShowStatus("保存内容を選択している間に、このHLSの再生が終了しました。保存するストリームを開き直してください。", true);
                return;
            }
            // The lease is taken before the recorder exists; RunStreamSaveAsync disposes it in its
            // finally block.
            HlsSessionLease lease = binding.Session.AcquireLease(selection);
            StreamRecorder operation = null;
            // operation is declared first so the callback can compare it with recorder. Reports
            // from a replaced recorder, or arriving while closing, are dropped. Progress<T> posts
            // each report to the context it was created on.
            operation = new StreamRecorder(new Progress<StreamRecordingProgress>(p =>
            {
                if (closing || !ReferenceEquals(recorder, operation)) return;
                recordingProgress = p;
                RefreshRecordingStatus();
            }));
            // These shared fields are set before the run task starts, so the close handling and
            // the status refresh see an active save.
            recorder = operation;
            lastRecordingResult = null;
            lastRecordingError = null;
            // Linked to lifetime, so ending the form's lifetime also cancels the preparation.
            recordingPreparation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            recordingProgress = new StreamRecordingProgress { State = StreamRecordingState.Preparing, Message = "保存するプレイリストを確認しています…" };
            recordingPanel.Visible = true;
            RefreshRecordingStatus();
            // The selection is cloned, so later changes to the caller's object do not reach the
            // running save.
            recordingTask = RunStreamSaveAsync(operation, lease, binding.Session, selection.Clone(), outputPath, recordingPreparation);
            await recordingTask;
        }

        private async Task RunStreamSaveAsync(StreamRecorder operation, HlsSessionLease lease, HlsSession session, HlsSelection selection, string outputPath, CancellationTokenSource preparation)
        {
            try
            {
                // The media manifest and the subtitle check run concurrently, and WhenAll fails if
                // either of them fails.
                Task<HlsManifest> mediaTask = session.GetSelectedMediaManifestAsync(selection, preparation.Token);
                Task subtitleTask = session.ValidateSelectedSubtitleAsync(selection, preparation.Token);
                await Task.WhenAll(mediaTask, subtitleTask);
                HlsManifest manifest = await mediaTask;
                // A cancel that lands after both tasks finished is still honoured before the
                // recorder starts.
                preparation.Token.ThrowIfCancellationRequested();
                StreamRecordingRequest request = new StreamRecordingRequest
                {
                    SourceUrl = lease.PlaybackUrl,
                    OutputPath = outputPath,
                    IsLive = manifest.IsLive,
                    ExpectedDurationSeconds = manifest.IsLive ? (double?)null : manifest.DurationSeconds,
                    RequestEndOfInput = lease.RequestEndOfInput,
                    InputTargetDurationSeconds = manifest.TargetDurationSeconds,
                    RequireSubtitles = !selection.AudioOnly && !string.IsNullOrEmpty(selection.SubtitleRenditionId) && selection.SubtitleRenditionId != "none",
                    AudioOnly = selection.AudioOnly,
                    IncludeSubtitles = !selection.AudioOnly && selection.SubtitleRenditionId != "none"
                };
                await operation.StartAsync(request, preparation.Token);
                lastRecordingResult = await operation.Completion;
                // StoppedByUser picks the partial-range message over the completion message; both
                // show the output path.
                ShowStatus((lastRecordingResult.StoppedByUser ? "受信済みの範囲を保存しました: " : "保存が完了しました: ") + lastRecordingResult.OutputPath, false);
            }
            catch (OperationCanceledException)
            {
                ShowStatus("保存を取り消しました。", false);
            }
            catch (Exception ex)
            {
                // Reading Exception marks a faulted Completion as observed, so it is not reported
                // later as an unobserved task exception.
                if (operation.Completion.IsFaulted) _ = operation.Completion.Exception;
                // The error text goes through SafeSource before it is stored and shown.
                lastRecordingError = MediaPrivacy.SafeSource(ex.Message);
                ShowStatus(lastRecordingError, true);
            }
            finally
            {
                operation.Dispose();
                lease.Dispose();
                // Shared fields are cleared only if they still point at this run's objects, so a
                // newer save is left untouched.
                if (ReferenceEquals(recordingPreparation, preparation)) recordingPreparation = null;
                preparation.Dispose();
                if (ReferenceEquals(operation, recorder)) recorder = null;
                recordingProgress = null;
                // While the form is closing, the panel and menus are not touched.
                if (!closing)
                {
                    recordingPanel.Visible = false;
                    RefreshRecordingStatus();
                }
            }
        }

        /// <summary>
        /// During Preparing there is no output to keep yet, so stopping cancels instead. A recorder
        /// already in the Canceled state is left alone.
        /// </summary>
        private async Task StopStreamSaveAsync()
        {
            StreamRecorder operation = recorder;
            if (operation == null) return;
            if (operation.State == StreamRecordingState.Canceled) return;
            if (operation.State == StreamRecordingState.Preparing)
            {
                if (recordingPreparation != null) recordingPreparation.Cancel();
                await operation.CancelAsync();
                return;
            }
            try
            {
                // A cancellation raised while stopping is ignored, and other errors show a
                // sanitized status.
                await operation.StopAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ShowStatus(MediaPrivacy.SafeSource(ex.Message), true);
            }
        }

        private async Task CancelStreamSaveAsync()
        {
            StreamRecorder operation = recorder;
            if (operation == null) return;
            // Cancels the preparation token too, so manifest loading in RunStreamSaveAsync also
            // stops.
            if (recordingPreparation != null) recordingPreparation.Cancel();
            await operation.CancelAsync();
        }

        /// <summary>
        /// Menu and button states follow the recorder. Save is enabled only with no active recorder
        /// and no close in progress, and stop is disabled once the recorder is stopping. The label
        /// changes only while a recorder and a progress report both exist.
        /// </summary>
        private void RefreshRecordingStatus()
        {
            bool active = recorder != null;
            bool stopping = active && recorder.State == StreamRecordingState.Stopping;
            if (saveStreamMenu != null) saveStreamMenu.Enabled = !active && !closing && !finishingBeforeClose;
            if (stopStreamMenu != null) stopStreamMenu.Enabled = active && !stopping;
            if (cancelStreamMenu != null) cancelStreamMenu.Enabled = active;
            if (recordingStopButton != null) recordingStopButton.Enabled = active && !stopping;
            if (recordingCancelButton != null) recordingCancelButton.Enabled = active;
            if (recordingLabel == null || !active || recordingProgress == null) return;
            StreamRecordingProgress progress = recordingProgress;
            string text;
            if (progress.State == StreamRecordingState.Recording)
            {
                // For example, 5242880 bytes shows as "5.0 MB". The percent appears only when
                // known, and the speed only when it is above 0.
                text = "● 保存中  " + PlayerTime.Format(progress.DurationSeconds, false)
                    + "  ·  " + (progress.BytesWritten / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
                    + (progress.Percent.HasValue ? "  ·  " + progress.Percent.Value.ToString("0", CultureInfo.InvariantCulture) + "%" : "")
                    + (progress.Speed > 0d ? "  ·  " + progress.Speed.ToString("0.0", CultureInfo.InvariantCulture) + "×" : "");
            }
            else
            {
                text = progress.Message ?? "保存の準備中…";
            }
            recordingLabel.Text = text;
            // The same text goes into the tooltip, so it can still be read if the label cuts it
            // off.
            tips.SetToolTip(recordingLabel, text);
        }

        /// <summary>
        /// Returns true and cancels the close while a recorder exists. Only the first attempt
        /// starts stop-and-wait; later attempts are just cancelled until it finishes.
        /// </summary>
        private bool DeferCloseForRecording(FormClosingEventArgs e)
        {
            if (recorder == null) return false;
            e.Cancel = true;
            if (!finishingBeforeClose)
            {
                finishingBeforeClose = true;
                // The running save task is captured before stopping, so the wait covers the same
                // run even if the fields change.
                Task savingAtClose = recordingTask;
                RefreshRecordingStatus();
                ActTask(async () =>
                {
                    try
                    {
                        ShowStatus("保存ファイルを確定してからウィンドウを閉じます…", false);
                        await StopStreamSaveAsync();
                        if (savingAtClose != null) await savingAtClose;
                    }
                    finally
                    {
                        finishingBeforeClose = false;
                        // Closing again after the save finishes works because RunStreamSaveAsync
                        // has cleared recorder by then, so this method returns false and the close
                        // proceeds.
                        if (!closing && !IsDisposed) Close();
                    }
                });
            }
            return true;
        }

        private double RepeatBoundaryMargin
        {
            get
            {
                double fps = Number(InfoValue("container-fps"), 0d);
                // The margin is one frame plus 0.15 seconds, clamped between 0.25 and 2. For
                // example, 30 fps gives 0.183, which rises to 0.25; 2 fps gives 0.65; an unknown
                // fps gives 1.
                return Math.Max(0.25, Math.Min(2d, fps > 0d ? 1d / fps + 0.15 : 1d));
            }
        }

        private void ObserveNaturalRepeatSeek(MpvMessage message)
        {
            // Marks a non-explicit seek made within the margin of the end, while file repeat is
            // on, the loop is off and A or B is set, as a natural wrap. The load generation and
            // loop version are stored so the mark can be checked later.
            naturalRepeatPending = !message.IsExplicitSeek && mediaLoaded && !closing && !paused && settings.FileRepeat && !loopEnabled
                && (range.A.HasValue || range.B.HasValue) && duration > 0d
                && position >= Math.Max(0d, duration - RepeatBoundaryMargin);
            naturalRepeatGeneration = loadGeneration;
            naturalRepeatLoopVersion = loopVersion;
        }

        private void ClearRangeAfterNaturalRepeat()
        {
            if (!naturalRepeatPending) return;
            // Drops the mark if the media, the loop version or the repeat settings changed after
            // it was set.
            if (closing || !mediaLoaded || naturalRepeatGeneration != loadGeneration || naturalRepeatLoopVersion != loopVersion || !settings.FileRepeat || loopEnabled)
            {
                naturalRepeatPending = false;
                return;
            }
            // The mark stays pending until the position has wrapped back within the margin of the
            // start, and only then is the A-B range reset.
            if (position > RepeatBoundaryMargin) return;
            naturalRepeatPending = false;
            ResetPlaybackRange();
        }

        private bool IsTimelineScrubCurrent(TimelineScrubSession session)
        {
            // A session is current only if it is still the active one, is not cancelled, uses the
            // same engine, and its generations still match.
            return ReferenceEquals(timelineScrub, session) && !session.Cancellation.IsCancellationRequested && ReferenceEquals(player, session.Engine)
                && IsComparisonTargetCurrent(session.Generation, session.EngineGeneration);
        }

        private void CheckTimelineScrub(TimelineScrubSession session)
        {
            session.Cancellation.Token.ThrowIfCancellationRequested();
            // Staleness is raised as a cancellation, so callers handle a media change the same way
            // as a cancel.
            if (!IsTimelineScrubCurrent(session)) throw new OperationCanceledException("再生中のメディアが変更されました。");
        }

        private double TimelineScrubTarget(double seconds)
        {
            double fps = Number(InfoValue("container-fps"), 0d);
            // The end limit stays one frame before the duration, or 0.05 seconds before it when
            // the fps is unknown. For example, with a 10 second duration at 25 fps, the target
            // range is 0 to 9.96.
            double frame = fps > 0d && PlayerTime.IsFinite(fps) ? 1d / fps : 0.05;
            return Math.Max(0d, Math.Min(Math.Max(0d, duration - frame), seconds));
        }

        private void BeginTimelineScrub(double seconds)
        {
            // A seekable value that is missing is allowed; only an explicit false, or no duration,
            // or a stale player cancels the timeline scrub.
            if (!CanUseGroupControls || !IsComparisonTargetCurrent(loadGeneration, player.MediaGeneration) || duration <= 0d
                || (InfoValue("seekable") != null && !Bool(InfoValue("seekable"))))
            {
                timeline.CancelScrub();
                return;
            }
            HideSeekPreview();
            lastActivity = DateTime.UtcNow;
            // A drag that resumes on a current session reuses it rather than starting another.
            if (timelineScrub != null && IsTimelineScrubCurrent(timelineScrub))
            {
                timelineScrub.Dragging = true;
                UpdateTimelineScrub(seconds);
                return;
            }
            AbandonTimelineScrub(false);
            TimelineScrubSession session = new TimelineScrubSession
            {
                Engine = player,
                Generation = loadGeneration,
                EngineGeneration = player.MediaGeneration,
                Target = TimelineScrubTarget(seconds),
                Cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)
            };
            timelineScrub = session;
            // The session is stored before its run starts, and ActTask awaits the run so its
            // failures are handled there.
            session.Completion = RunTimelineScrubAsync(session);
            ActTask(() => session.Completion);
        }

        private void UpdateTimelineScrub(double seconds)
        {
            TimelineScrubSession session = timelineScrub;
            if (session == null || !IsTimelineScrubCurrent(session)) return;
            double target = TimelineScrubTarget(seconds);
            // Version rises only when the target moves by more than 1e-6, but Wake is always
            // called.
            if (Math.Abs(target - session.Target) > 1e-6)
            {
                session.Target = target;
                session.Version++;
            }
            lastActivity = DateTime.UtcNow;
            session.Wake();
        }

        /// <summary>
        /// Applies the final position before clearing Dragging, so the run sees the last target
        /// when it wakes.
        /// </summary>
        private void CompleteTimelineScrub(double seconds)
        {
            TimelineScrubSession session = timelineScrub;
            if (session == null) return;
            UpdateTimelineScrub(seconds);
            session.Dragging = false;
            session.Wake();
        }

        /// <summary>
        /// Completes the scrub on the timeline control, then waits until the session's run has
        /// finished.
        /// </summary>
        private async Task FinishTimelineScrubAsync()
        {
            TimelineScrubSession session = timelineScrub;
            if (session == null) return;
            timeline.CompleteScrub();
            session.Dragging = false;
            session.Wake();
            await session.Completion;
        }
    }
}
