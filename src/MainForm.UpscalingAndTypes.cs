/*
 * Builds the per-tile right-click menu and carries out its commands. It switches the upscaling
 * mode by sending scale and video-filter commands to the mpv client, fits the window to the video
 * size, starts window drags and closes a hosted tile after any recording has been saved. In a
 * hosted tile, fitting and dragging are handed to the host window. The nested types are a
 * natural-order path comparer, an enum whose values match the upscaling menu's item order, and
 * plain state holders for playlists, HLS playback and timeline scrubbing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static ZenneLia.NativeMethods;

namespace ZenneLia
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Builds a new menu each time it opens, so the speed and zoom check marks show the values
        /// current at that moment. The menu is disposed after it closes.
        /// </summary>
        private void ShowTileMenu()
        {
            if (closing) return;
            host.ActivatePlayer(this);
            var popup = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            popup.Items.Add(MenuItem("CPUデコード", () => ActTask(() => SetHardwareDecoderAsync("no"))));
            popup.Items.Add(MenuItem("GPUデコード", () => ActTask(() => SetHardwareDecoderAsync(settings.LastHardwareDecoderMode)), "Ctrl+H"));
            popup.Items.Add(new ToolStripSeparator());
            var speeds = MenuItem("速度", null);
            foreach (double value in new[] { 0.25, 0.5, .75, 1, 1.25, 1.5, 2, 3, 4 })
            {
                // Each handler keeps its own value. The check mark allows a 0.01 tolerance because
                // speeds are doubles, so a speed of 1.0 checks the "1×" item.
                double selected = value;
                var item = MenuItem(selected.ToString("0.##") + "×", () => SetSpeed(selected));
                item.Checked = Math.Abs(speed - selected) < .01;
                speeds.DropDownItems.Add(item);
            }
            popup.Items.Add(speeds);
            var zooms = MenuItem("拡大・縮小", null);
            foreach (double value in new[] { .25, .5, 1, 1.5, 2, 3, 4, 8 })
            {
                double selected = value;
                // Labels are percentages, so 0.25 becomes "25%".
                var item = MenuItem((selected * 100).ToString("0") + "%", () => SetZoom(selected));
                item.Checked = Math.Abs(zoom - selected) < .01;
                zooms.DropDownItems.Add(item);
            }
            popup.Items.Add(zooms);
            popup.Items.Add(CreateUpscalingMenu());
            popup.Items.Add(CreateEnhancementMenu());
            var rotation = MenuItem("動画を回転", null);
            rotation.DropDownItems.Add(MenuItem("右へ90°", () => ActTask(() => RotateVideoAsync(90)), "Ctrl+R"));
            rotation.DropDownItems.Add(MenuItem("左へ90°", () => ActTask(() => RotateVideoAsync(-90)), "Ctrl+Shift+R"));
            rotation.DropDownItems.Add(new ToolStripSeparator());
            foreach (int angle in new[] { 0, 90, 180, 270 })
                rotation.DropDownItems.Add(MenuItem(angle + "°に設定", () => ActTask(() => SetVideoRotationAsync(angle))));
            popup.Items.Add(rotation);
            popup.Items.Add(MenuItem("全体リピート", () => Act("repeat-file")));
            popup.Items.Add(MenuItem("メディア情報", ToggleMediaInfo, "Ctrl+I"));
            popup.Items.Add(MenuItem("この動画だけを表示 / 戻す", () => host.ToggleFocusPlayer(this)));
            popup.Items.Add(MenuItem("この動画を閉じる", () =>
            {
                if (host.IsHandleCreated && !host.IsDisposed)
                    host.BeginInvoke(new Action(() =>
                    {
                        if (!host.IsDisposed && !IsDisposed) host.RemovePlayer(this);
                    }));
            }));
            host.TrackPopup(popup);
            DisposeTemporaryPopupAfterClose(popup);
            popup.Show(Cursor.Position);
        }

        /// <summary>
        /// Only the first call starts the close. Later calls get the same task, so the recording is
        /// stopped and saved once.
        /// </summary>
        internal Task CloseHostedAsync()
        {
            return tileCloseTask ?? (tileCloseTask = CloseHostedCoreAsync());
        }

        /// <summary>
        /// Marks the tile as closing and hides its overlays. If a recording is active, it waits for
        /// the recording to stop and be saved before closing the form. A save error is shown as a
        /// status message and does not stop the close.
        /// </summary>
        private async Task CloseHostedCoreAsync()
        {
            if (IsDisposed || closing) return;
            tileClosing = true;
            HideTileOverlay();
            HideTileInputSurface();

            if (recordingTask != null)
            {
                finishingBeforeClose = true;
                RefreshRecordingStatus();
                // The task is kept in a local so it can still be awaited after
                // StopStreamSaveAsync, whatever the field holds by then.
                Task save = recordingTask;
                try
                {
                    await StopStreamSaveAsync();
                    await save;
                }
                catch (Exception ex)
                {
                    ShowStatus(MediaPrivacy.SafeSource(ex.Message), true);
                }
                finally
                {
                    finishingBeforeClose = false;
                }
            }

            if (!IsDisposed)
            {
                // The form is disposed here only when the closing flag is set once Close has
                // returned.
                Close();
                if (closing) Dispose();
            }
        }

        /// <summary>
        /// Each field is set to null after disposal, so a second call does nothing.
        /// </summary>
        private void DisposeTileInterface()
        {
            if (tileOverlay != null)
            {
                tileOverlay.Dispose();
                tileOverlay = null;
            }
            if (tileInput != null)
            {
                tileInput.Dispose();
                tileInput = null;
            }
            if (hostedMenuItems != null)
            {
                foreach (ToolStripItem item in hostedMenuItems) item.Dispose();
                hostedMenuItems = null;
            }
        }
        /// <summary>
        /// Bilinear and the two EWA modes have their own scaler names. Lanczos and any other value,
        /// including both RTX modes, map to "lanczos".
        /// </summary>
        private static string ScalingFilter(UpscalingMode mode)
        {
            switch (mode)
            {
                case UpscalingMode.Bilinear: return "bilinear";
                case UpscalingMode.EwaLanczosSharp: return "ewa_lanczossharp";
                case UpscalingMode.EwaLanczos4Sharpest: return "ewa_lanczos4sharpest";
                default: return "lanczos";
            }
        }

        /// <summary>
        /// Produces VsrFilterName + ":d3d11vpp=scale=3:scaling-mode=nvidia" for RtxVsr3x and
        /// scale=2 for RtxVsr2x. VsrFilterName is compared against "@" + label when the filter is
        /// removed.
        /// </summary>
        private static string RtxFilter(UpscalingMode mode) =>
            VsrFilterName + ":d3d11vpp=scale=" + (mode == UpscalingMode.RtxVsr3x ? "3" : "2") +
            ":scaling-mode=nvidia";

        /// <summary>
        /// Each label's index is cast to UpscalingMode, so the label order must match the enum
        /// values 0 to 5. On each opening the code refreshes the check marks and the disabled
        /// geometry line, assuming the first labels.Length items are the mode items.
        /// </summary>
        private ToolStripMenuItem CreateUpscalingMenu()
        {
            var root = MenuItem("拡大画質・アップスケーリング", null);
            var labels = new[] { "標準（Lanczos）", "高速（Bilinear）", "高画質（EWA Lanczos Sharp）",
                "最高画質（EWA Lanczos 4 Sharp）", "RTX AI 2x（実験）", "RTX AI 3x（実験）" };
            for (int index = 0; index < labels.Length; index++)
            {
                UpscalingMode selected = (UpscalingMode)index;
                root.DropDownItems.Add(MenuItem(labels[index], () => ActTask(() => SetUpscalingModeAsync(selected))));
            }
            root.DropDownItems.Add(new ToolStripSeparator());
            var geometry = new ToolStripMenuItem { Enabled = false };
            root.DropDownItems.Add(geometry);
            root.DropDownOpening += (s, e) =>
            {
                geometry.Text = ScalingGeometry();
                for (int i = 0; i < labels.Length; i++)
                    ((ToolStripMenuItem)root.DropDownItems[i]).Checked = (int)upscalingMode == i;
            };
            return root;
        }

        /// <summary>
        /// Compares the source frame size with the OSD area minus its margins. Crop sizes are
        /// preferred over the full frame, and the tile's own video output is preferred over
        /// videoParams. For example, a 1920×1080 source in a 2560×1440 area gives "1920×1080 →
        /// 2560×1440" followed by the enlarge label.
        /// </summary>
        private string ScalingGeometry()
        {
            var source = tileVideoOutput.Count > 0 ? tileVideoOutput : videoParams;
            var canvas = scalingOsdDimensions;
            if (!mediaLoaded || canvas == null) return "映像サイズを取得中";
            int w = (int)Number(Value(source, "crop-w"), Number(Value(source, "w"), 0));
            int h = (int)Number(Value(source, "crop-h"), Number(Value(source, "h"), 0));
            // A rotation of 90 or 270 degrees swaps width and height, so 1920×1080 becomes
            // 1080×1920.
            if ((int)Number(Value(source, "rotate"), 0) % 180 == 90) { var t = w; w = h; h = t; }
            int cw = (int)(Number(Value(canvas, "w"), 0) - Number(Value(canvas, "ml"), 0) -
                Number(Value(canvas, "mr"), 0));
            int ch = (int)(Number(Value(canvas, "h"), 0) - Number(Value(canvas, "mt"), 0) -
                Number(Value(canvas, "mb"), 0));
            // Any zero or negative dimension, on either side, is treated as not yet known.
            if (Math.Min(Math.Min(w, h), Math.Min(cw, ch)) <= 0) return "映像サイズを取得中";
            string result = w + "×" + h + " → " + cw + "×" + ch;
            // The order matters. An exact match is tested first, then both axes at least as large
            // (enlarge), then both no larger (shrink). Anything left grows on one axis and shrinks
            // on the other.
            if (cw == w && ch == h) return result + "\u3000等倍（主映像の拡縮なし）";
            if (cw >= w && ch >= h) return result + "\u3000拡大";
            if (cw <= w && ch <= h) return result + "\u3000縮小";
            return result + "\u3000縦横別倍率";
        }

        private static bool IsRtx(UpscalingMode mode) =>
            mode == UpscalingMode.RtxVsr2x || mode == UpscalingMode.RtxVsr3x;

        /// <summary>
        /// The player is captured before waiting on the gate and checked again afterwards. If the
        /// player was replaced in the meantime, nothing is applied. The mode field changes only
        /// after every command has succeeded.
        /// </summary>
        private async Task SetUpscalingModeAsync(UpscalingMode selected)
        {
            var target = player;
            if (closing || tileClosing) return;
            if (target == null || !target.IsConnected)
            {
                ShowStatus("再生エンジンの準備後に画質を切り替えてください。", true);
                return;
            }
            // The wait sits outside the try, so if it is cancelled the gate is not released,
            // because it was never acquired.
            await upscalingGate.WaitAsync(lifetime.Token);
            try
            {
                if (closing || tileClosing || target != player) return;
                if (IsRtx(selected))
                {
                    // RTX modes add a labelled video filter. The scaler option is left unchanged.
                    await target.CommandAsync("vf", "add", RtxFilter(selected));
                }
                else
                {
                    await target.CommandAsync("set_property", "options/scale", ScalingFilter(selected));
                    // When leaving an RTX mode, the filter is removed only if the current vf list
                    // contains an entry with that label.
                    if (IsRtx(upscalingMode))
                    {
                        var filters = Dictionaries(await target.GetPropertyAsync("vf"));
                        if (filters.Any(f => "@" + StringValue(f, "label", "") == VsrFilterName))
                            await target.CommandAsync("vf", "remove", VsrFilterName);
                    }
                }
                if (target != player) return;
                upscalingMode = selected;
                ShowStatus(IsRtx(selected)
                    ? "RTX AI " + (selected == UpscalingMode.RtxVsr3x ? "3x" : "2x") +
                        " を要求しました。AIの動作状態はNVIDIA側で確認できます。"
                    : ScalingFilter(selected) + "\u3000" + ScalingGeometry(), false);
            }
            catch (MpvCommandException ex) when (IsRtx(selected))
            {
                throw new InvalidOperationException(
                    "RTX AIを有効にできませんでした。mpv・D3D11・GPUの対応を確認してください。 " +
                        ex.Message, ex);
            }
            finally { upscalingGate.Release(); }
        }

        /// <summary>
        /// Disposal is posted to the current synchronization context, so the strip is not disposed
        /// while its Closed event is still running. If there is no context, it is not disposed
        /// here.
        /// </summary>
        private static void DisposeTemporaryPopupAfterClose(ContextMenuStrip popup)
        {
            popup.Closed += (sender, args) =>
            {
                var context = SynchronizationContext.Current;
                if (context != null)
                    context.Post(_ => { if (!popup.IsDisposed) popup.Dispose(); }, null);
            };
        }

        private void FitWindowToVideo()
        {
            if (closing || tileClosing) return;
            // With no video to fit, full screen is toggled only when nothing is loaded or the
            // loaded media has an audio track. Otherwise nothing happens.
            if (!mediaLoaded || !HasSelectedVideo)
            {
                if (!HasMedia ||
                    (mediaLoaded && tracks.Any(t => StringValue(t, "type", "") == "audio")))
                    ToggleFullScreen();
                return;
            }
            // Display size (dw/dh) is preferred over the coded size (w/h).
            double srcW = Number(Value(videoParams, "dw"), Number(Value(videoParams, "w"), 0));
            double srcH = Number(Value(videoParams, "dh"), Number(Value(videoParams, "h"), 0));
            if (srcW <= 0 || srcH <= 0) return;

            // Uses the bounding box of the rotated frame: at 90°, cos is 0 and sin is 1, so
            // 1920×1080 becomes 1080×1920. Results are capped at int.MaxValue.
            double angle = Number(Value(videoParams, "rotate"), 0) * Math.PI / 180.0;
            double cos = Math.Abs(Math.Cos(angle));
            double sin = Math.Abs(Math.Sin(angle));
            Size videoSize = new Size(
                (int)Math.Min(int.MaxValue, Math.Round(srcW * cos + srcH * sin)),
                (int)Math.Min(int.MaxValue, Math.Round(srcW * sin + srcH * cos)));
            if (host != null)
            {
                host.FitWindowToVideo(this, videoSize);
                return;
            }
            Rectangle work = Screen.FromControl(videoContainer).WorkingArea;
            // The window leaves full screen and becomes normal, and the layout is updated first,
            // so the border measured next matches the window that will be resized.
            if (fullScreen) ToggleFullScreen();
            WindowState = FormWindowState.Normal;
            PerformLayout();
            // The border and other non-video space is the form size minus the video container's
            // client size. It is added around the fitted video size.
            Size chrome = new Size(Width - videoContainer.ClientSize.Width,
                Height - videoContainer.ClientSize.Height);
            Bounds = VideoFitBounds.Calculate(Location, work, MinimumSize, chrome, videoSize, 1, 1);
            SaveGeometry();
        }

        /// <summary>
        /// In a hosted tile the drag is handed to the host. A standalone window starts a move only
        /// while the left button is still held and the window is visible, enabled, not minimised,
        /// not full screen and not already moving.
        /// </summary>
        private void BeginVideoDrag(Point pressedAt)
        {
            if (host != null)
            {
                host.BeginVideoDrag(this, pressedAt);
                return;
            }
            if (closing || standaloneWindowMoving || fullScreen || !Enabled ||
                !Visible || WindowState == FormWindowState.Minimized ||
                (Control.MouseButtons & MouseButtons.Left) == 0)
                return;

            Activate();
            HideSeekPreview();
            // This flag blocks a second drag until the gesture's completion callback clears it.
            // The callback also saves the geometry unless the form is closing.
            standaloneWindowMoving = true;
            WindowMoveGesture.Start(this, normalBounds, pressedAt, () =>
            {
                standaloneWindowMoving = false;
                if (!IsDisposed && !closing) SaveGeometry();
            });
        }
        /// <summary>
        /// mpv property paths, including sub-paths such as "current-tracks/audio/codec".
        /// </summary>
        private static readonly string[] InformationProperties = { "track-list", "video-params", "audio-params", "file-format", "metadata", "current-tracks/audio/codec", "current-tracks/audio/decoder-desc", "current-vo", "current-ao", "container-fps", "estimated-vf-fps", "video-bitrate", "audio-bitrate", "demuxer-cache-duration", "cache-speed", "frame-drop-count", "decoder-frame-drop-count", "avsync", "paused-for-cache", "seekable" };
        private sealed class PlaylistItem
        {
            public string Path;
            public string Title;
            /// <summary>
            /// List controls show an item through ToString, so the title is displayed rather than
            /// the path.
            /// </summary>
            public override string ToString() { return Title; }
        }

        /// <summary>
        /// Runs of digits are compared by numeric value: leading zeros are trimmed, then length is
        /// compared, then ordinal order, so "file9" sorts before "file10" and "007" equals "7".
        /// Runs of any length work without integer overflow. Other characters are compared
        /// case-insensitively by their upper-case form.
        /// </summary>
        internal sealed class NaturalPathComparer : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                    {
                        int ai = i, bj = j;
                        while (i < a.Length && char.IsDigit(a[i])) i++;
                        while (j < b.Length && char.IsDigit(b[j])) j++;
                        string left = a.Substring(ai, i - ai).TrimStart('0');
                        string right = b.Substring(bj, j - bj).TrimStart('0');
                        int c = left.Length.CompareTo(right.Length);
                        if (c != 0) return c;
                        c = string.Compare(left, right, StringComparison.Ordinal);
                        if (c != 0) return c;
                    }
                    else
                    {
                        int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                        if (c != 0) return c;
                        i++; j++;
                    }
                }
                // When one string runs out, the shorter remainder sorts first, so "ep1" comes
                // before "ep1b".
                return (a.Length - i).CompareTo(b.Length - j);
            }
        }
        /// <summary>
        /// Groups an HLS session and its selection with the playback URL, the source input, and the
        /// position, A-B loop points and pause and loop flags to restore.
        /// </summary>
        private sealed class HlsBinding
        {
            public HlsSession Session;
            public HlsSelection Selection;
            public string PlaybackUrl;
            public string SourceInput;
            public double? ResumePosition;
            public double? LoopA;
            public double? LoopB;
            public bool ResumePaused;
            public bool ResumeLoop;
            public bool RestorePlaybackState;
        }

        /// <summary>
        /// Changed is a one-shot signal that is replaced on every Wake. Its continuations run
        /// asynchronously, so completing it does not run waiters inline.
        /// </summary>
        private sealed class TimelineScrubSession
        {
            private static TaskCompletionSource<bool> NewSignal()
            {
                return new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            internal void Wake()
            {
                // The new signal is installed before the old one completes. A waiter resumed by
                // the old signal therefore already sees the new one and waits for the next Wake.
                var old = Changed;
                Changed = NewSignal();
                old.TrySetResult(true);
            }

            internal MpvClient Engine;
            internal int Generation;
            internal int Version;
            /// <summary>
            /// Starts at -1, below Version's initial 0, so the first version does not count as
            /// rendered.
            /// </summary>
            internal int RenderedVersion = -1;
            internal bool Dragging = true;
            internal long EngineGeneration;
            internal double Target;
            internal bool OriginalPaused;
            internal bool PauseTouched;
            internal bool Restored;
            internal CancellationTokenSource Cancellation;
            internal Task Completion;
            internal TaskCompletionSource<bool> Changed = NewSignal();
        }

        /// <summary>
        /// The explicit values matter: the upscaling menu casts each label index to this enum and
        /// compares (int)upscalingMode with item positions.
        /// </summary>
        private enum UpscalingMode
        {
            Lanczos = 0,
            Bilinear = 1,
            EwaLanczosSharp = 2,
            EwaLanczos4Sharpest = 3,
            RtxVsr2x = 4,
            RtxVsr3x = 5,
        }
    }
}
