/*
 * Drives the player window's chrome: it builds the subtitle and chapter menus, takes screenshots,
 * restores and saves window geometry, switches full screen, maps keys to commands, and runs the
 * periodic tick. Player commands go out through Act, ActTask, Set and Send. Settings are kept
 * twice: in the in-memory settings object and in the store, so most toggles update both.
 * OnGeometryChanged marks geometry dirty, and OnTick saves it once changes have stopped for 450
 * ms. The restoring flag hides the full-screen transitions from that tracking. When host is set,
 * the window is a tile, and top-most, full screen, controls and geometry are left to the host.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace ZenneLia {
sealed partial class MainForm : Form, IMessageFilter {
    /// <summary>
    /// Rebuilds the whole menu on each call. The HLS chooser appears only while currentHls is set,
    /// and every track whose "type" is "sub" gets its own entry, checked when the track reports
    /// itself selected.
    /// </summary>
    void BuildSubtitleMenu() {
        subtitleMenu.DropDownItems.Clear();
        subtitleMenu.DropDownItems.Add(MenuItem("字幕ファイルを開く…", ChooseSubtitle));
        subtitleMenu.DropDownItems.Add(MenuItem("表示 / 非表示", delegate { Act("subtitles"); }, "V"));
        subtitleMenu.DropDownItems.Add(MenuItem("次の字幕トラック", delegate { Act("subtitle-next"); }, "J"));
        subtitleMenu.DropDownItems.Add(MenuItem("字幕なし", delegate { ActTask(delegate { return Set("sid", "no"); }); }));
        if (currentHls != null) subtitleMenu.DropDownItems.Add(MenuItem("HLSの字幕を選ぶ…", ChooseHlsSelection));
        subtitleMenu.DropDownItems.Add(new ToolStripSeparator());
        foreach (var t in this.tracks.Where(delegate(Dictionary<string, object> item) { return StringValue(item, "type", "") == "sub"; })) {
            // sid is copied inside the loop so each entry's delegate keeps its own track id. A
            // missing or non-numeric id becomes 0 through Number's fallback.
            int sid = (int)Number(Value(t, "id"),0);
            var item = MenuItem(TrackName(t), delegate {
                // Picking a track also sets sub-visibility to true, so choosing one after hiding
                // subtitles shows it. The two Set calls are awaited in order.
                ActTask(async delegate { await Set("sid", sid); await Set("sub-visibility", true); });
            });
            item.Checked = Bool(Value(t, "selected"));
            subtitleMenu.DropDownItems.Add(item);
        }
        subtitleMenu.DropDownItems.Add(new ToolStripSeparator());
        subtitleMenu.DropDownItems.Add(MenuItem("字幕を0.1秒遅らせる", delegate {
            ChangeSubtitleDelay(0.1);
        }));
        subtitleMenu.DropDownItems.Add(MenuItem("字幕を0.1秒早める", delegate {
            ChangeSubtitleDelay(-0.1);
        }));
        subtitleMenu.DropDownItems.Add(MenuItem("字幕の時間補正をリセット", delegate {
            // The local total is zeroed as well as the player's value, so the next 0.1 s step
            // starts again from zero.
            subtitleDelay=0;
            ActTask(delegate { return Set("sub-delay",0); });
        }));
        subtitleMenu.DropDownItems.Add(MenuItem("字幕を大きくする", delegate { ActTask(delegate { return Send("add","sub-scale",0.1); }); }));
        subtitleMenu.DropDownItems.Add(MenuItem("字幕を小さくする", delegate { ActTask(delegate { return Send("add","sub-scale",-0.1); }); }));
    }
    void ChangeSubtitleDelay(double offset){
        // Rounding to one decimal stops floating-point drift: three +0.1 steps give 0.3 rather
        // than 0.30000000000000004. The format then prints "+0.3", "-0.2" or "0.0".
        subtitleDelay=Math.Round(subtitleDelay+offset,1);
        // The delegate gets a copy of the total as it is at this moment, not a reference to the
        // field, which may change before the task runs.
        double value=subtitleDelay;
        ActTask(delegate{return Set("sub-delay",value);});
        ShowStatus("字幕の時間補正: "+value.ToString("+0.0;-0.0;0.0")+"秒");
    }
    void ChooseSubtitle() {
        if (!mediaLoaded) { ShowStatus("先に動画を開いてください。"); return; }
        using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Title = "字幕ファイルを開く";
            dialog.Filter = FileTypes.SubtitleDialogFilter;
            dialog.CheckFileExists = true;
            if (dialog.ShowDialog(DialogOwner) == DialogResult.OK) ActTask(delegate { return Send("sub-add", dialog.FileName, "select"); });
        }
    }
    void BuildChapterMenu() {
        chapterMenu.DropDownItems.Clear();
        // With no chapters, a single disabled placeholder is shown and the loop adds nothing.
        if (chapters.Count == 0) chapterMenu.DropDownItems.Add(new ToolStripMenuItem("チャプターなし") { Enabled = false });
        for (int chapter = 0; chapter < chapters.Count; chapter++) {
            var current = chapters[chapter];
            double time = Number(Value(current, "time"));
            // A missing time becomes 0, and a missing title falls back to a 1-based number, so
            // index 2 is labelled "チャプター 3". time is captured per iteration for the seek delegate.
            string title = StringValue(current, "title", "チャプター " + (chapter + 1));
            chapterMenu.DropDownItems.Add(MenuItem(PlayerTime.Format(time) + "  " + title, delegate { ActTask(delegate { return SeekAsync(time); }); }));
        }
    }
    async Task ScreenshotAsync() {
        if (!mediaLoaded) return;
        // The folder is read from the store: another tile may have chosen a new one.
        string directory = store.Load().ScreenshotDirectory;
        // An empty or blank stored folder falls back to a ZenneLia folder under My Pictures.
        // CreateDirectory does nothing if the folder already exists.
        if (string.IsNullOrWhiteSpace(directory)) directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ZenneLia");
        Directory.CreateDirectory(directory);
        string stem = SafeFileName(Path.GetFileNameWithoutExtension(currentPath));
        // SafeFileName gives back its input unchanged when Path.GetFileName throws, so invalid
        // characters are still replaced here. The stem is then cut to 80 characters to keep the
        // path short.
        foreach (var invalid in Path.GetInvalidFileNameChars()) stem = stem.Replace(invalid, '_');
        if (stem.Length > 80) stem = stem.Substring(0, 80);
        // The name ends with a millisecond timestamp and the process id, so quick repeated shots,
        // or shots from several windows, don't overwrite each other.
        string path = Path.Combine(directory, stem + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Process.GetCurrentProcess().Id + ".png");
        await Send("screenshot-to-file", path, "subtitles");
        // Runs only after the player's send has completed. If Send throws, the exception
        // propagates and no success message is shown.
        ShowStatus("スクリーンショットを保存しました: " + path);
    }
    void ChooseScreenshotDirectory() {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
            dialog.Description = "スクリーンショットの保存先";
            dialog.ShowNewFolderButton = true;
            // The dialog starts in the current folder only when that folder still exists.
            if (Directory.Exists(settings.ScreenshotDirectory)) dialog.SelectedPath = settings.ScreenshotDirectory;
            if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return;
            string directory = dialog.SelectedPath;
            // Both the in-memory settings and the store are updated. Persist reports a failed
            // write through the status line.
            settings.ScreenshotDirectory = directory;
            Persist(delegate(PlayerSettings s) { s.ScreenshotDirectory = directory; });
            ShowStatus("保存先を変更しました: " + directory);
        }
    }
    void ShowMediaInfo() {
        // The panel is only toggled when it is hidden, so repeated calls never hide it again.
        if (!settings.MediaInfoVisible) ToggleMediaInfo();
        if (mediaLoaded) ActTask(delegate { return RefreshMediaInformationAsync(); });
    }
    void ClearHistory() {
        if (MessageBox.Show(DialogOwner, "最近使ったファイルと保存済み再生位置を消去します。動画ファイルはそのまま残ります。", "履歴を消去", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // Recent files and resume positions are cleared in one store update, and only after the
        // user confirms.
        Persist(delegate(PlayerSettings s) { s.RecentFiles.Clear(); s.ResumeEntries.Clear(); });
        ShowStatus("履歴と再生位置を消去しました。");
    }
    void RestoreWindow() {
        var wa = Screen.PrimaryScreen.WorkingArea;
        // int.MinValue marks a position that was never saved. The window then stays on the primary
        // working area and is centred below.
        if (settings.WindowX != int.MinValue && settings.WindowY != int.MinValue) {
            Rectangle saved = new Rectangle(settings.WindowX, settings.WindowY, settings.WindowWidth, settings.WindowHeight);
            // Picks the screen whose working area overlaps the saved rectangle most. The area is
            // computed as a long so large rectangles cannot overflow. If no screen overlaps at
            // all, for example because a monitor has gone, the primary working area is kept.
            var nearest = Screen.AllScreens.OrderByDescending(delegate(Screen s) {
                Rectangle overlap = Rectangle.Intersect(s.WorkingArea, saved);
                return (long)overlap.Width * overlap.Height;
            }).FirstOrDefault();
            if (nearest != null && nearest.WorkingArea.IntersectsWith(saved)) wa = nearest.WorkingArea;
        }
        // The minimum size never exceeds the working area, so the clamps below always leave a
        // window that fits on screen.
        MinimumSize = new Size(Math.Min(D(860), wa.Width), Math.Min(D(480), wa.Height));
        float currentDpi; using (Graphics g = CreateGraphics()) currentDpi = g.DpiX;
        // Sizes are stored with the DPI they were saved at. For example, 1000 px saved at 96 DPI
        // becomes 1500 px at 144 DPI. The floor of 48 guards against a zero or tiny stored DPI.
        double dpiScale = currentDpi / Math.Max(48.0, settings.WindowDpi);
        int width = Math.Max(MinimumSize.Width, Math.Min(wa.Width, (int)Math.Round(settings.WindowWidth * dpiScale)));
        int height = Math.Max(MinimumSize.Height, Math.Min(wa.Height, (int)Math.Round(settings.WindowHeight * dpiScale)));
        int x = settings.WindowX == int.MinValue ? wa.Left + (wa.Width - width) / 2 : settings.WindowX;
        int y = settings.WindowY == int.MinValue ? wa.Top + (wa.Height - height) / 2 : settings.WindowY;
        // The position is clamped so the whole window lies inside the chosen working area. Because
        // width never exceeds the area's width, the lower bound always holds.
        x = Math.Max(wa.Left, Math.Min(wa.Right - width, x));
        y = Math.Max(wa.Top, Math.Min(wa.Bottom - height, y));
        Bounds = new Rectangle(x, y, width, height);
        // normalBounds is set before maximizing, so a later SaveGeometry while maximized still
        // writes this restored rectangle.
        normalBounds = Bounds;
        if (settings.Maximized) WindowState = FormWindowState.Maximized;
    }
    void OnGeometryChanged() {
        // Changes are ignored while hosted, during a full-screen transition (restoring), while
        // closing, in full screen, or while minimized. Only the Normal state updates normalBounds,
        // so maximizing keeps the last normal rectangle.
        if (host != null || restoring || closing || fullScreen || WindowState == FormWindowState.Minimized) return;
        if (WindowState == FormWindowState.Normal) normalBounds = Bounds;
        // The timestamp drives OnTick's debounce: the save happens on the first tick more than 450
        // ms after the last change.
        geometryDirty = true; geometryChanged = DateTime.UtcNow;
    }
    void SaveGeometry() {
        if (host != null || !geometryDirty || restoring || fullScreen || WindowState == FormWindowState.Minimized) return;
        // A maximized window saves its remembered normal rectangle. Anything smaller than 100 px
        // on either side is treated as bogus and not saved.
        Rectangle saved = WindowState == FormWindowState.Normal ? Bounds : normalBounds;
        if (saved.Width < 100 || saved.Height < 100) return;
        int dpi; using (Graphics g = CreateGraphics()) dpi = (int)Math.Round(g.DpiX);
        bool maximized = WindowState == FormWindowState.Maximized;
        // geometryDirty is cleared only when the store write succeeds. Otherwise it stays set and
        // OnTick tries again on later ticks.
        if (store.Update(delegate(PlayerSettings s) { s.WindowX = saved.X; s.WindowY = saved.Y; s.WindowWidth = saved.Width; s.WindowHeight = saved.Height; s.WindowDpi = dpi; s.Maximized = maximized; })) geometryDirty = false; else ShowSettingsError();
    }
    void ToggleTop() {
        // When hosted, the host owns top-most. The in-memory setting mirrors the host's state but
        // is not persisted here.
        if (host != null) { host.ToggleTopmost(); settings.AlwaysOnTop = host.TopMost; RefreshControls(); return; }
        TopMost = !TopMost; settings.AlwaysOnTop = TopMost; bool value = TopMost; Persist(delegate(PlayerSettings s) { s.AlwaysOnTop = value; }); RefreshControls();
    }
    void TogglePlaylist() {
        settings.PlaylistVisible = !settings.PlaylistVisible; playlistPanel.Visible = settings.PlaylistVisible;
        bool value = settings.PlaylistVisible;
        Persist(delegate(PlayerSettings s) { s.PlaylistVisible = value; });
        RefreshControls();
    }
    void ToggleFullScreen() {
        if (closing) return;
        if (host != null) { host.ToggleFullscreen(); return; }
        HideSeekPreview();
        SuspendLayout();
        if (!fullScreen) {
            // Any pending geometry is flushed first, while the window still has its normal border
            // and state.
            SaveGeometry();
            beforeFullState = WindowState;
            beforeFullBounds = WindowState == FormWindowState.Normal ? Bounds : normalBounds;
            fullScreen = true;
            // restoring stays true until all bounds and state changes below are done, so
            // OnGeometryChanged ignores them.
            restoring = true;
            var screen = Screen.FromControl(this);
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            // The window is made Normal and borderless, then given the full monitor bounds rather
            // than the working area, so it covers the taskbar too.
            Bounds = screen.Bounds;
            playlistPanel.Visible = false;
            SetControlsVisible(true);
            // Resetting activity and the last pointer position gives the 2.5 s auto-hide in OnTick
            // a fresh start.
            lastActivity = DateTime.UtcNow; lastMouse = Cursor.Position;
        } else {
            restoring = true;
            fullScreen = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Normal;
            Bounds = beforeFullBounds;
            // The saved rectangle is applied while Normal, and only then is the window maximized
            // again, so un-maximizing later returns to that rectangle.
            if (beforeFullState == FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
            playlistPanel.Visible = settings.PlaylistVisible;
            SetControlsVisible(true);
            NativeMethods.DarkTitle(Handle);
        }
        restoring = false;
        ResumeLayout(true);
    }
    void SetControlsVisible(bool show) {
        // Tiles use the host overlay instead of the footer. The early return on an unchanged state
        // keeps OnTick from touching the footer on every tick.
        if (host != null) { if (show) ShowTileOverlay(0); else HideTileOverlay(); return; }
        if (controlsShown == show) return;
        controlsShown = show;
        footer.Visible = show;
        if (!show) HideSeekPreview();
    }
    void NewWindow() {
        try {
            ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true };
            // Off Windows, the executable is started through mono, with its path quoted and any
            // embedded quotes escaped.
            if (!Program.IsWindows) info = new ProcessStartInfo("mono", "\"" + Application.ExecutablePath.Replace("\"", "\\\"") + "\"") { UseShellExecute = false };
            Process.Start(info);
        } catch (Exception ex) { ShowStatus("新しいウィンドウを開けません: " + ex.Message, true); }
    }
    void OnTick(object sender, EventArgs e) {
        if (closing) return; tickCount++;
        UpdateTime();
        // The % 5 checks throttle the media-info and decoder refreshes to every fifth tick.
        // mediaInfoRefreshBusy stops a new refresh from starting while one is still running.
        if (tickCount % 5 == 0 && mediaLoaded && settings.MediaInfoVisible && !mediaInfoRefreshBusy) {
            ActTask(delegate { return RefreshMediaInformationAsync(); });
        }
        if (tickCount % 5 == 0 && mediaLoaded && HasSelectedVideo && decoderRefreshPending) {
            ActTask(delegate { return RefreshDecoderStatusAsync(); });
        }
        RefreshRecordingStatus();
        if (geometryDirty && (DateTime.UtcNow - geometryChanged).TotalMilliseconds > 450) SaveGeometry();
        // Resume positions are written at most once every 10 seconds while media is loaded.
        if (mediaLoaded && (DateTime.UtcNow - lastResumeSave).TotalSeconds >= 10) { SaveResume(); lastResumeSave = DateTime.UtcNow; }
        if (fullScreen) {
            var cursor = Cursor.Position;
            bool moved = cursor != lastMouse;
            if (moved) { lastActivity = DateTime.UtcNow; lastMouse = cursor; }
            // Only the top-level menu drop-downs are checked.
            bool menuOpen = menu.Items.OfType<ToolStripMenuItem>().Any(delegate(ToolStripMenuItem m) { return m.DropDown.Visible; });
            bool contextMenuOpen = videoMenu.Visible;
            bool overBar = controlsShown && footer.RectangleToScreen(footer.ClientRectangle).Contains(cursor);
            // Controls stay shown while the pointer moves, a menu or the context menu is open, the
            // pointer is over the bar, a slider holds capture, the window lacks focus, or nothing
            // is loaded.
            bool keepShown = moved || menuOpen || contextMenuOpen || overBar || timeline.Capture || volume.Capture || !ContainsFocus || !mediaLoaded;
            // Controls are hidden only after 2.5 s with none of the keep-shown conditions true.
            if (keepShown) SetControlsVisible(true);
            else if ((DateTime.UtcNow - lastActivity).TotalSeconds > 2.5) SetControlsVisible(false);
        }
        // Once a status message expires (checked every fifth tick), the label falls back to an
        // ambient line. An active A–B loop takes precedence. With no media and no loop, the old
        // text is left in place.
        if (DateTime.UtcNow > statusUntil && tickCount % 5 == 0) {
            statusLabel.ForeColor = Theme.Muted;
            // range.Enabled is relied on to mean both A and B have values.
            if (loopEnabled && range.Enabled) statusLabel.Text = "A–B リピート  " + PlayerTime.Format(range.A.Value, true) + " → " + PlayerTime.Format(range.B.Value, true);
            else if (mediaLoaded) statusLabel.Text = (paused ? "一時停止" : "再生中") + "  •  " + speed.ToString("0.##") + "倍速  •  ズーム " + (zoom*100).ToString("0") + "%  •  F1 操作ガイド";
        }
    }
    void UpdateTime() {
        // Timeline state is pushed on every call. The text label is left untouched while the
        // timeline is being dragged.
        timeline.Duration = duration; timeline.Position = position; timeline.A = range.A; timeline.B = range.B; timeline.LoopActive = loopEnabled;
        if (!timeline.IsDragging) timeLabel.Text = PlayerTime.Format(position) + " / " + PlayerTime.Format(duration);
    }
    void RefreshControls() {
        // A null playButton means the controls do not exist yet, so nothing is refreshed.
        if (playButton == null) return;
        playButton.Text = mediaLoaded && !paused ? "Ⅱ 一時停止" : "▶ 再生";
        muteButton.Text = settings.Muted ? "消音" : "音量";
        muteButton.ForeColor = settings.Muted ? Theme.Warning : Theme.Text;
        volumeLabel.Text = settings.Volume + "%";
        // Here the speed uses two fixed decimals, so 1.5 shows as "1.50×".
        speedButton.Text = speed.ToString("0.00") + "×";
        zoomButton.Text = (zoom * 100).ToString("0") + "%";
        repeatButton.Text = settings.FileRepeat ? "全体 ON" : "全体 OFF";
        Mark(repeatButton, settings.FileRepeat); Mark(topButton, settings.AlwaysOnTop); Mark(listButton, settings.PlaylistVisible);
        if (topMenuItem != null) topMenuItem.Checked = settings.AlwaysOnTop;
        if (listMenuItem != null) listMenuItem.Checked = settings.PlaylistVisible;
        if (repeatMenuItem != null) repeatMenuItem.Checked = settings.FileRepeat;
        if (playlistRepeatItem != null) playlistRepeatItem.Checked = settings.PlaylistRepeat;
        if (resumeMenuItem != null) resumeMenuItem.Checked = settings.ResumeEnabled;
        if (hwMenuItem != null) hwMenuItem.Checked = settings.HardwareDecoding;
        if (infoMenuItem != null) infoMenuItem.Checked = settings.MediaInfoVisible;
        RefreshHardwareControls();
        RefreshAudioSurface();
        UpdateTime();
    }
    void RefreshMediaDescription() { if (host != null) host.ScheduleLayout(); RefreshHardwareControls(); if (mediaLoaded) RefreshMediaInfoText(); }
    static void Mark(Button button, bool active) { button.BackColor = active ? Color.FromArgb(36, 81, 77) : Theme.Raised; button.ForeColor = active ? Theme.Accent : Theme.Text; }
    void ShowEmpty(string heading, string detail, double progress) {
        if (audioSurface != null) audioSurface.Visible = false;
        empty.Heading = heading; empty.Detail = detail; empty.Progress = progress;
        // Tooltip text passes through MediaPrivacy.SafeSource, as status text does.
        if (tips != null) tips.SetToolTip(empty, MediaPrivacy.SafeSource(heading + "\n" + detail));
        empty.Visible = true; empty.BringToFront(); empty.Invalidate();
    }
    void ShowStatus(string text, bool error = false) {
        if (closing || statusLabel == null) return;
        // Null becomes empty. The label gets a single line with CR and LF replaced by spaces,
        // while the tooltip keeps the full text.
        text = MediaPrivacy.SafeSource(text ?? "");
        statusLabel.Text = text.Replace('\r', ' ').Replace('\n', ' ');
        statusLabel.ForeColor = error ? Theme.Warning : Theme.Muted;
        tips.SetToolTip(statusLabel, text);
        // Errors stay on screen for 14 s and other messages for 7 s before OnTick replaces them.
        // Hosted tiles also forward the message to the host.
        statusUntil = DateTime.UtcNow.AddSeconds(error ? 14 : 7);
        if (host != null) host.ReportTileStatus(this, text, error);
    }
    /// <summary>
    /// Only the store is changed. Callers update the in-memory settings themselves.
    /// </summary>
    void Persist(Action<PlayerSettings> change) { if (!store.Update(change)) ShowSettingsError(); }
    void ShowSettingsError() { ShowStatus("設定を保存できませんでした: " + store.LastError, true); }
    void SaveResume() {
        // Resume positions are kept only for existing local files: discs, HLS streams and missing
        // paths are skipped, and so is everything when resume is turned off.
        if (!mediaLoaded || currentDisc != null || currentHls != null || !settings.ResumeEnabled || string.IsNullOrEmpty(currentPath) || !File.Exists(currentPath)) return;
        if (!store.SaveResume(currentPath, position, duration)) ShowSettingsError();
    }
    void OnClosing(object sender, FormClosingEventArgs e) {
        // The closing guard makes repeated close events do nothing. DeferCloseForRecording may
        // stop the close here, before any state is saved.
        if (closing) return;
        if (DeferCloseForRecording(e)) return;
        // Both saves run before closing is set, because ShowStatus returns early once closing is
        // true and a failed write could no longer be reported.
        SaveResume(); SaveGeometry(); closing = true;
        AbandonTimelineScrub(true);
        // The timer stops before the player is disposed, so OnTick cannot run against a disposed
        // player.
        timer.Stop();
        lifetime.Cancel();
        UpdatePlaybackPowerState();
        DisposeTileInterface();
        DisposeSeekThumbnails();
        if (player != null) { player.Dispose(); player = null; }
        DisposeHlsSessions();
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // Player keys are handled here only for a standalone window. When hosted, keys fall
        // through to base processing.
        if (host == null && TryHandlePlayerKey(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }
    internal bool TryHandlePlayerKey(Keys keyData) {
        // Fixed keys are tried first, then Ctrl+I. Delete and Enter are returned unhandled while
        // the playlist has focus, so the list box gets them. Keys not in the table return false
        // and go to base processing.
        if (closing || tileClosing || !Enabled) return false;
        if (HandleFixedPlayerKey(keyData)) return true;
        if (keyData == (Keys.Control | Keys.I)) { ToggleMediaInfo(); return true; }
        if (playlistBox != null && playlistBox.Focused) {
            if (keyData == Keys.Delete || keyData == Keys.Enter) return false;
        }
        string command = null;
        switch (keyData) {
            case Keys.Control | Keys.O: command = "open"; break;
            case Keys.Control | Keys.D: command = "open-disc"; break;
            case Keys.Control | Keys.U: command = "open-url"; break;
            case Keys.Control | Keys.S: command = "save-stream"; break;
            case Keys.Control | Keys.Shift | Keys.O: command = "add"; break;
            case Keys.Control | Keys.N: command = "new-window"; break;
            case Keys.Control | Keys.P: command = "playlist"; break;
            case Keys.Control | Keys.T: command = "topmost"; break;
            case Keys.Control | Keys.G: command = "goto"; break;
            case Keys.Control | Keys.L: command = "repeat-file"; break;
            case Keys.Control | Keys.W: command = "close"; break;
            case Keys.Space: command = "playpause"; break;
            case Keys.Space | Keys.Shift: command = "group-playpause"; break;
            case Keys.M: command = "mute"; break;
            case Keys.F: case Keys.F11: case Keys.Alt | Keys.Enter: command = "fullscreen"; break;
            case Keys.Escape: command = "escape"; break;
            case Keys.A: command = "set-a"; break;
            case Keys.B: command = "set-b"; break;
            case Keys.C: command = "clear-ab"; break;
            case Keys.L: command = "toggle-ab"; break;
            // Plus with or without Shift both zoom in, covering layouts where + needs Shift.
            case Keys.Add: case Keys.Oemplus: case Keys.Shift | Keys.Oemplus: command = "zoom-in"; break;
            case Keys.Subtract: case Keys.OemMinus: command = "zoom-out"; break;
            case Keys.D0: case Keys.NumPad0: command = "zoom-reset"; break;
            case Keys.Back: command = "speed-reset"; break;
            case Keys.OemPeriod: command = "frame-forward"; break;
            case Keys.Oemcomma: command = "frame-back"; break;
            case Keys.S: command = "screenshot"; break;
            case Keys.V: command = "subtitles"; break;
            case Keys.J: command = "subtitle-next"; break;
            case Keys.N: command = "next"; break;
            case Keys.P: command = "previous"; break;
            case Keys.F1: command = "help"; break;
            case Keys.Home: command = "home"; break;
            case Keys.End: command = "end"; break;
        }
        if (command == null) return false;
        Act(command);
        return true;
    }
    static object Value(Dictionary<string,object> values,string key){return values.TryGetValue(key,out object value)?value:null;}
    /// <summary>
    /// A key whose value is null is treated like a missing key and returns the fallback.
    /// </summary>
    static string StringValue(Dictionary<string,object> values,string key,string fallback=""){return values.TryGetValue(key,out object value)&&value!=null?Convert.ToString(value,CultureInfo.InvariantCulture):fallback;}
    /// <summary>
    /// The value is converted to an invariant string and parsed, so boxed numbers and numeric
    /// strings both work. Unparsable, NaN or infinite values give the fallback.
    /// </summary>
    static double Number(object value,double fallback=0){if(value==null||!double.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out double number)||!PlayerTime.IsFinite(number))return fallback;return number;}
    /// <summary>
    /// Accepts a real bool, or the strings "yes" and "true". Anything else, including null, is
    /// false.
    /// </summary>
    static bool Bool(object value){return value is bool b?b:value!=null&&(Convert.ToString(value)=="yes"||Convert.ToString(value)=="true");}
    /// <summary>
    /// "inf" or any positive number counts as looping. For example, "3" is true, while "no" parses
    /// to the fallback 0 and is false.
    /// </summary>
    static bool IsLoopValue(object value){return value is bool b?b:value!=null&&(Convert.ToString(value,CultureInfo.InvariantCulture)=="inf"||Number(value)>0);}
    /// <summary>
    /// Strings are enumerable but are excluded. Any non-enumerable value yields an empty sequence.
    /// </summary>
    static IEnumerable<object> Objects(object data){return data is System.Collections.IEnumerable enumerable&&!(data is string)?enumerable.Cast<object>():new object[0];}
    static List<Dictionary<string,object>> Dictionaries(object data){return Objects(data).OfType<Dictionary<string,object>>().ToList();}
    static string SafeFileName(string path){try{return Path.GetFileName(path);}catch{return path??"";}}
    /// <summary>
    /// Builds "#id" plus any non-blank title, lang and codec. For example, id 2 with lang "jpn" and
    /// codec "ass" gives "#2  ·  jpn  ·  ass".
    /// </summary>
    static string TrackName(Dictionary<string,object> track){var bits=new List<string>{"#"+StringValue(track,"id")};foreach(string key in new[]{"title","lang","codec"}){string value=StringValue(track,key);if(!string.IsNullOrWhiteSpace(value))bits.Add(value);}return string.Join("  ·  ",bits);}
}
}
