/*
 * Implements the playback commands of the main form: A–B loop, volume, speed, zoom, repeat modes,
 * opening files, folders and discs, drag and drop, the playlist view, stop, and the audio menu.
 * Each handler first updates local state and the persisted settings and refreshes the controls. It
 * then, when a player is connected, sends the matching property change or command through Set or
 * Send inside ActTask. Loop changes are serialized by loopGate and opens by openGate. The
 * loopVersion and loadGeneration counters let any pending async work notice that a newer request
 * or a new load has replaced it and stop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenneLia
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        private void ClearLoopPoint(bool start)
        {
            // Clearing one point leaves the other in place, but the loop is turned off and the
            // player's loop properties are cleared because a single point cannot form a range.
            if (start) range.ClearA(); else range.ClearB();
            loopEnabled = false;
            ActTask(() => ApplyLoopAsync(false));
            RefreshControls();
            ShowStatus((start ? "A点" : "B点") + "を解除しました。", false);
        }

        private void ResetPlaybackRange()
        {
            // Also drops any pending natural repeat, so a cleared range cannot restart playback on
            // its own.
            naturalRepeatPending = false;
            range.Clear();
            loopEnabled = false;
            ActTask(() => ApplyLoopAsync(false));
            RefreshControls();
        }

        private async Task ApplyLoopAsync(bool startPlaying)
        {
            if (player == null || !player.IsConnected) return;
            // Incrementing the version marks every earlier in-flight call as stale; the snapshot
            // of loadGeneration does the same for a media change that happens while this call
            // waits.
            int version = ++loopVersion;
            int generation = loadGeneration;
            // The range values are read before waiting on the gate, so this call applies the state
            // as it was when it was requested. A missing point becomes 0 but is only sent when the
            // range is enabled.
            bool enabled = loopEnabled && range.Enabled;
            double start = range.A ?? 0d;
            double end = range.B ?? 0d;
            await loopGate.WaitAsync(lifetime.Token);
            try
            {
                // This guard is repeated after every await because any awaited step can let a
                // newer loop request, a new load, or form closing run in between.
                if (version != loopVersion || generation != loadGeneration || closing) return;
                // B is cleared before A is written so the player never pairs the new A with the
                // previous B; the new B is written last.
                await Set("ab-loop-b", "no");
                if (version != loopVersion || generation != loadGeneration || closing) return;
                await Set("ab-loop-a", enabled ? (object)start : "no");
                if (version != loopVersion || generation != loadGeneration || closing) return;
                if (enabled) await Set("ab-loop-b", end);
                if (version != loopVersion || generation != loadGeneration || closing) return;
                if (enabled && startPlaying)
                {
                    // When a loop starts, playback jumps exactly to A and unpauses, so the loop is
                    // heard at once rather than when playback next reaches A.
                    await Send("seek", start, "absolute+exact");
                    if (version != loopVersion || generation != loadGeneration || closing) return;
                    await Set("pause", false);
                    ShowStatus("A–Bリピート  " + PlayerTime.Format(start, true) + " → " + PlayerTime.Format(end, true), false);
                }
                RefreshControls();
            }
            finally { loopGate.Release(); }
        }

        private void EditAB()
        {
            if (!mediaLoaded) { ShowStatus("先に動画を開いてください。", false); return; }
            double a, b;
            // Dialog defaults come from the existing points or else the current position and five
            // seconds later, capped at the duration. At position 58 with duration 60, B defaults
            // to 60.
            if (PlayerDialogs.AB(DialogOwner, range.A ?? position, range.B ?? Math.Min(duration, position + 5), duration, out a, out b))
            {
                // Clearing before setting A and B avoids any check inside the range type that
                // compares a new point against a stale one.
                range.Clear();
                range.SetA(a);
                range.SetB(b);
                loopEnabled = true;
                ActTask(() => ApplyLoopAsync(true));
                RefreshControls();
            }
        }

        private void GoToTime()
        {
            if (!mediaLoaded) return;
            double value;
            if (PlayerDialogs.Time(DialogOwner, "再生位置へ移動", position, out value)) ActTask(() => SeekAsync(value));
        }

        private void SetVolume(int value)
        {
            // Clamped to 0–100. The volume keys pass the current value ±5, so 100 + 5 becomes 100
            // here.
            value = Math.Max(0, Math.Min(100, value));
            settings.Volume = value;
            settings.Muted = false;
            volume.Value = value;
            RefreshControls();
            // The clamped value is copied so the persist callback and the async player update both
            // use it.
            int captured = value;
            Persist(s => { s.Volume = captured; s.Muted = false; });
            if (player != null && player.IsConnected)
            {
                ActTask(async delegate
                {
                    await Set("volume", captured);
                    // Changing volume always unmutes, both locally and in the player.
                    await Set("mute", false);
                });
            }
        }

        private void ToggleMute()
        {
            bool target = !settings.Muted;
            settings.Muted = target;
            Persist(s => s.Muted = target);
            RefreshControls();
            if (player != null && player.IsConnected) ActTask(() => Set("mute", target));
        }

        private void SetSpeed(double value)
        {
            // Speed is clamped to 0.25–4, the same range the speed menu offers.
            value = Math.Max(0.25, Math.Min(4, value));
            settings.Speed = speed = value;
            double captured = value;
            Persist(s => s.Speed = captured);
            RefreshControls();
            if (player != null && player.IsConnected) ActTask(() => Set("speed", captured));
            ShowStatus("再生速度 " + value.ToString("0.##") + "倍", false);
        }

        private void SetZoom(double value)
        {
            // Zoom is clamped to 0.25–8. At 1 or below the picture fits, so any Ctrl-drag panning
            // in progress is cancelled.
            value = Math.Max(0.25, Math.Min(8, value));
            settings.Zoom = zoom = value;
            if (value <= 1d) CancelTileInteraction();
            double captured = value;
            Persist(s => s.Zoom = captured);
            RefreshControls();
            if (player != null && player.IsConnected)
            {
                ActTask(async delegate
                {
                    // The player's zoom property is a base-2 exponent: factor 2 sends 1, factor
                    // 0.5 sends −1, and factor 1 sends 0.
                    await Set("video-zoom", Math.Log(captured, 2));
                    // Pan is reset whenever the picture no longer exceeds the view, so a later
                    // zoom-in starts centered.
                    if (captured <= 1) { await Set("video-pan-x", 0); await Set("video-pan-y", 0); }
                });
            }
            ShowStatus("ズーム " + (value * 100).ToString("0") + "%" + (value > 1 ? "  •  Ctrl＋ドラッグで表示位置を移動 / 0でリセット" : ""), false);
        }

        private void ToggleFileRepeat()
        {
            bool target = !settings.FileRepeat;
            settings.FileRepeat = target;
            Persist(s => s.FileRepeat = target);
            RefreshControls();
            // "inf" repeats without limit and "no" turns the repeat off.
            if (player != null && player.IsConnected) ActTask(() => Set("loop-file", target ? "inf" : "no"));
        }

        private void TogglePlaylistRepeat()
        {
            bool target = !settings.PlaylistRepeat;
            settings.PlaylistRepeat = target;
            Persist(s => s.PlaylistRepeat = target);
            RefreshControls();
            if (player != null && player.IsConnected) ActTask(() => Set("loop-playlist", target ? "inf" : "no"));
        }

        private void ShowSpeedMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            // Each value is copied into captured so every menu item's lambda keeps its own speed.
            foreach (double value in new[] { 0.25, 0.5, 0.75, 1d, 1.25, 1.5, 1.75, 2d, 3d, 4d })
            {
                double captured = value;
                var item = MenuItem(captured.ToString("0.##") + "倍", () => SetSpeed(captured), null);
                // A tolerance is used because speed is a double; the item nearest the current
                // speed gets the check mark.
                item.Checked = Math.Abs(speed - captured) < 0.01;
                menu.Items.Add(item);
            }
            // The negative Y offset of the menu's preferred height opens it above the button.
            DisposeTemporaryPopupAfterClose(menu); menu.Show(speedButton, new Point(0, -menu.GetPreferredSize(Size.Empty).Height));
        }

        private void ShowZoomMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            foreach (double value in new[] { 0.25, 0.5, 0.75, 1d, 1.25, 1.5, 2d, 3d, 4d, 8d })
            {
                double captured = value;
                // Only the 100% item is labeled as fitting the whole picture.
                var item = MenuItem((captured * 100).ToString("0") + "%" + (captured == 1 ? "（全体が収まる）" : ""), () => SetZoom(captured), null);
                item.Checked = Math.Abs(zoom - captured) < 0.01;
                menu.Items.Add(item);
            }
            DisposeTemporaryPopupAfterClose(menu); menu.Show(zoomButton, new Point(0, -menu.GetPreferredSize(Size.Empty).Height));
        }

        private void ChooseFiles(bool append, bool replaceTile = false)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = append ? "プレイリストに追加" : replaceTile ? "この画面を置き換えて開く" : "動画・音声ファイルを開く";
                dialog.Filter = DiscOpenFilter;
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                // The dialog starts in the folder of the current file only when that file still
                // exists on disk.
                if (!string.IsNullOrEmpty(currentPath) && File.Exists(currentPath)) dialog.InitialDirectory = Path.GetDirectoryName(currentPath);
                if (dialog.ShowDialog(DialogOwner) == DialogResult.OK)
                {
                    // With a host and no append, the choice goes to the host: either replacing
                    // this tile or adding files there. Appending, or having no host, goes through
                    // this form's own open path.
                    if (host != null && !append)
                        ActTask(() => replaceTile ? host.OpenDroppedFilesAsync(dialog.FileNames, this, true) : host.AddFilesAsync(dialog.FileNames));
                    else
                        ActTask(() => OpenPathsAsync(dialog.FileNames, append));
                }
            }
        }

        private void ChooseFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "動画フォルダー、または BDMV / VIDEO_TS を含むディスクフォルダーを開きます。", ShowNewFolderButton = false })
            {
                if (dialog.ShowDialog(DialogOwner) == DialogResult.OK)
                {
                    // A folder is handed over as a single path; the opener expands it into files
                    // or treats it as a disc.
                    ActTask(() => host != null ? host.AddFilesAsync(new[] { dialog.SelectedPath }) : OpenPathsAsync(new[] { dialog.SelectedPath }, false));
                }
            }
        }

        private void FileDragEnter(object sender, DragEventArgs e)
        {
            // A host, when present, handles the whole drag sequence; otherwise only file drops are
            // accepted, as a copy.
            if (host != null) { host.RouteDragEnter(e); return; }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        private void FileDragOver(object sender, DragEventArgs e)
        {
            if (host != null) host.RouteDragOver(e);
        }

        private void FileDragLeave(object sender, EventArgs e)
        {
            if (host != null) host.RouteDragLeave();
        }

        private void FileDragDrop(object sender, DragEventArgs e)
        {
            if (host != null) { host.RouteDragDrop(e); return; }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Bit 8 of KeyState is the Ctrl key, so Ctrl-drop appends to the playlist instead
                // of replacing it.
                bool append = (e.KeyState & 8) != 0;
                ActTask(() => OpenPathsAsync(paths, append));
            }
        }

        private async Task OpenPathsAsync(IEnumerable<string> inputs, bool append)
        {
            // The gate lets only one open run at a time, so two drops cannot interleave their
            // loads.
            await openGate.WaitAsync(lifetime.Token);
            try
            {
                List<string> files = new List<string>();
                var discs = new Dictionary<string, DiscSource>(StringComparer.OrdinalIgnoreCase);
                foreach (string input in inputs)
                {
                    // Network inputs skip path normalization and disc probing and are only
                    // trimmed.
                    if (IsNetworkInput(input)) { files.Add(input.Trim()); continue; }
                    string normalized = FileTypes.NormalizePath(input);
                    // Disc probing runs off the UI thread. A disc of unknown kind asks the user,
                    // and declining skips that input.
                    DiscSource disc = await Task.Run(() => DiscMedia.Probe(normalized), lifetime.Token);
                    if (disc != null)
                    {
                        if (disc.Kind == DiscKind.Unknown && !DiscDialogs.ChooseKind(DialogOwner, disc, out disc)) continue;
                        files.Add(disc.DevicePath);
                        // Discs are remembered by device path so the load loop can pass each one
                        // with its own path.
                        discs[disc.DevicePath] = disc;
                    }
                    else if (Directory.Exists(normalized))
                    {
                        // Only the folder's top level is listed, filtered to media, in natural
                        // order (for example "2" before "10"), with at most 5,000 files.
                        string[] found = await Task.Run(() => Directory.EnumerateFiles(normalized)
                            .Where(FileTypes.IsMedia)
                            .OrderBy(p => p, new NaturalPathComparer())
                            .Take(5000).ToArray(), lifetime.Token);
                        files.AddRange(found);
                    }
                    else if (File.Exists(normalized))
                    {
                        files.Add(normalized);
                    }
                    else
                    {
                        ShowStatus("ファイルが見つかりません: " + input, true);
                    }
                    // The 5,000 cap also spans all inputs: the list is cut, the user is told, and
                    // any remaining inputs are ignored.
                    if (files.Count >= 5000) { files = files.Take(5000).ToList(); ShowStatus("一度に追加できる件数は5,000件です。", false); break; }
                }
                if (files.Count == 0) { ShowStatus("再生できるファイルが見つかりませんでした。", true); return; }

                await EnsureEngineAsync();
                string[] subtitleFiles = files.Where(FileTypes.IsSubtitle).ToArray();
                // Subtitles are split off; duplicate media paths are removed with exact
                // case-sensitive matching.
                string[] media = files.Where(f => !FileTypes.IsSubtitle(f)).Distinct(StringComparer.Ordinal).ToArray();
                if (media.Length == 0)
                {
                    // When only subtitles were given, they are added to the current video, which
                    // must already be loaded.
                    if (!mediaLoaded) { ShowStatus("字幕を追加する前に動画を開いてください。", false); return; }
                    foreach (string subtitle in subtitleFiles) await Send("sub-add", subtitle, "select");
                    ShowStatus("字幕を追加しました。", false);
                    return;
                }

                // On replace, the resume position of the current file is saved before it is
                // unloaded.
                if (!append) SaveResume();
                int generationBeforeOpen = loadGeneration;
                bool hadPlayingFile = mediaLoaded;
                for (int i = 0; i < media.Length; i++)
                {
                    if (closing) return;
                    DiscSource disc = null;
                    discs.TryGetValue(media[i], out disc);
                    // The first item replaces the playlist or is appended, using "append-play"
                    // when group controls are unavailable; every later item is appended.
                    await LoadInputAsync(media[i], disc, i == 0 ? (append ? (CanUseGroupControls ? "append" : "append-play") : "replace") : "append");
                }
                if (media.Length > 1 || append)
                {
                    playlistPanel.Visible = true;
                    settings.PlaylistVisible = true;
                    Persist(s => s.PlaylistVisible = true);
                    RefreshControls();
                    ShowStatus(media.Length + "件をプレイリストに追加しました。", false);
                }
                if (subtitleFiles.Length > 0)
                {
                    // With append and something already playing, the new first item is not the
                    // current video, so subtitles would attach to the wrong file.
                    if (append && hadPlayingFile) { ShowStatus("動画をリストに追加しました。字幕は対象の動画を再生してから追加してください。", false); return; }
                    string target = media[0];
                    // Polls every 50 ms up to 400 times, about 20 seconds, until the first new
                    // media is loaded in a generation newer than before this open and is the
                    // current path.
                    for (int i = 0; i < 400 && !(mediaLoaded && loadedGeneration > generationBeforeOpen && string.Equals(currentPath, target, StringComparison.OrdinalIgnoreCase)); i++)
                        await Task.Delay(50, lifetime.Token);
                    if (mediaLoaded && loadedGeneration > generationBeforeOpen && string.Equals(currentPath, target, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (string subtitle in subtitleFiles) await Send("sub-add", subtitle, "select");
                    }
                    else ShowStatus("対象動画の読み込みが完了していないため、字幕を追加していません。", true);
                }
            }
            finally
            {
                openGate.Release();
            }
        }

        private void BuildRecentMenu()
        {
            recentMenu.DropDownItems.Clear();
            // History is read from the store each time the menu opens, so it reflects the latest
            // saved list.
            List<string> recent = store.Load().RecentFiles;
            if (recent.Count == 0) { recentMenu.DropDownItems.Add(new ToolStripMenuItem("履歴はありません") { Enabled = false }); return; }
            foreach (string path in recent)
            {
                // Each item is a replace-open of one path; the full path is shown as the tooltip.
                var item = MenuItem(Path.GetFileName(path), delegate { ActTask(() => OpenPathsAsync(new[] { path }, false)); }, null);
                item.ToolTipText = path;
                recentMenu.DropDownItems.Add(item);
            }
        }

        private void UpdatePlaylist(object data)
        {
            var entries = Dictionaries(data);
            // HLS sessions whose entries are gone from the playlist are pruned before titles are
            // resolved.
            PruneHlsSessions(entries);
            var next = entries.Select(item => {
                string path = StringValue(item, "filename", "");
                DiscSource disc;
                discEntries.TryGetValue((long)Number(Value(item, "id"), -1), out disc);
                HlsBinding binding = ResolveHlsBinding(path);
                // Titles are chosen in order: HLS session name, disc label, then the player's
                // title or a safe title from the path, all passed through SafeSource.
                return new PlaylistItem { Path = path, Title = binding != null ? binding.Session.FriendlyName : disc != null ? DiscLabel(disc) : MediaPrivacy.SafeSource(StringValue(item, "title", SafeMediaTitle(path))) };
            }).ToList();
            // When paths and titles match entry by entry, the box is left alone, which avoids
            // flicker and lost scroll position.
            bool same = next.Count == playlist.Count && next.Select((p, i) => p.Path == playlist[i].Path && p.Title == playlist[i].Title).All(value => value);
            if (same) return;
            int old = playlistBox.SelectedIndex;
            playlist.Clear(); playlist.AddRange(next);
            // This flag stays set while the box is rebuilt, so code that checks it can ignore the
            // selection changes made here.
            updatingList = true;
            playlistBox.BeginUpdate();
            playlistBox.SelectedIndex = -1;
            playlistBox.Items.Clear();
            foreach (PlaylistItem item in playlist) playlistBox.Items.Add(item);
            // Selection and scroll are restored only when the box is visible and tall enough for
            // at least one item. The previous selection is kept if still in range, otherwise the
            // playing entry is selected.
            if (playlistBox.Visible && playlistBox.ClientSize.Height >= playlistBox.ItemHeight)
            {
                if (old >= 0 && old < playlist.Count) playlistBox.SelectedIndex = old;
                else if (playlistIndex >= 0 && playlistIndex < playlist.Count) playlistBox.SelectedIndex = playlistIndex;
                if (playlistBox.Items.Count > 0) playlistBox.TopIndex = Math.Max(0, Math.Min(playlistIndex, playlistBox.Items.Count - 1));
            }
            playlistBox.EndUpdate();
            updatingList = false;
            playlistTitle.Text = "プレイリスト  ·  " + playlist.Count;
        }

        private void DrawPlaylistItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= playlist.Count) return;
            // The playing entry gets an accent bar and a ▶ prefix; other entries show their
            // 1-based number.
            bool active = e.Index == playlistIndex;
            using (SolidBrush background = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Raised : Theme.Surface))
                e.Graphics.FillRectangle(background, e.Bounds);
            if (active) using (SolidBrush marker = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(marker, e.Bounds.Left, e.Bounds.Top + 5, 3, e.Bounds.Height - 10);
            Rectangle textRect = new Rectangle(e.Bounds.X + 11, e.Bounds.Y + 5, e.Bounds.Width - 21, e.Bounds.Height - 10);
            TextRenderer.DrawText(e.Graphics, (active ? "▶ " : (e.Index + 1) + ". ") + playlist[e.Index].Title, Font, textRect, active ? Theme.Accent : Theme.Text, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private void RemoveSelected()
        {
            int selected = playlistBox.SelectedIndex;
            if (selected < 0) return;
            // The index is copied before the async call so a later selection change does not alter
            // what is removed.
            ActTask(() => Send("playlist-remove", selected));
        }

        private void MoveSelected(int direction)
        {
            int selected = playlistBox.SelectedIndex;
            int target = selected + direction;
            if (selected < 0 || target < 0 || target >= playlist.Count) return;
            ActTask(async delegate
            {
                // The move command places the entry before the given index, so moving down from 2
                // to 3 sends 4; moving up sends the target as it is.
                await Send("playlist-move", selected, direction > 0 ? target + 1 : target);
                // The selection follows the moved entry, if the box still holds that many items.
                if (target < playlistBox.Items.Count) playlistBox.SelectedIndex = target;
            });
        }

        private async Task StopAsync()
        {
            if (player == null || !player.IsConnected) return;
            // Scrubbing and tile interaction end and the resume point is saved before anything is
            // unloaded.
            AbandonTimelineScrub(true);
            CancelTileInteraction();
            SaveResume();
            ResetSeekThumbnailSource();
            range.Clear();
            loopEnabled = false;
            // Loop properties are cleared in the player before the stop command.
            await ApplyLoopAsync(false);
            await Send("stop");
            // Bumping the generation makes pending loads, loop applies and subtitle waits treat
            // their work as stale.
            loadGeneration++;
            mediaLoaded = false;
            paused = true;
            currentPath = null;
            // Current, loading and requested disc and HLS state are all dropped so that no later
            // event can reattach them.
            currentDisc = loadingDisc = requestedDisc = null;
            currentHls = loadingHls = requestedHls = null;
            ResetMediaInformation();
            editions.Clear(); currentEdition = -1;
            position = duration = 0;
            range.Clear();
            loopEnabled = false;
            mediaTitle = "ZenneLia";
            ShowStatus("再生を停止しました。", false);
            // The window returns to the empty drop-target view and its default title.
            ShowEmpty("動画をドロップ", "または、ファイルを開く  Ctrl + O", 0);
            RefreshControls();
            UpdatePlaybackPowerState();
        }

        private void BuildAudioMenu()
        {
            audioMenu.DropDownItems.Clear();
            var mute = MenuItem("ミュート", ToggleMute, "M"); mute.Checked = settings.Muted;
            audioMenu.DropDownItems.Add(mute);
            // The steps are ±5; SetVolume clamps the result into 0–100.
            audioMenu.DropDownItems.Add(MenuItem("音量を上げる", delegate { SetVolume(settings.Volume + 5); }, "↑"));
            audioMenu.DropDownItems.Add(MenuItem("音量を下げる", delegate { SetVolume(settings.Volume - 5); }, "↓"));
            audioMenu.DropDownItems.Add(new ToolStripSeparator());
            // The HLS chooser appears only while an HLS stream is the current media.
            if (currentHls != null)
                audioMenu.DropDownItems.Add(MenuItem("HLSの音声・画質を選ぶ…", ChooseHlsSelection, null));
            var audio = tracks.Where(t => StringValue(t, "type", "") == "audio").ToArray();
            if (audio.Length == 0) audioMenu.DropDownItems.Add(new ToolStripMenuItem("音声トラックなし") { Enabled = false });
            foreach (Dictionary<string, object> track in audio)
            {
                // The track id is read once so each item's handler selects its own track by id.
                int id = (int)Number(Value(track, "id"), 0);
                var item = MenuItem(TrackName(track), delegate { ActTask(() => Set("aid", id)); }, null);
                item.Checked = Bool(Value(track, "selected"));
                audioMenu.DropDownItems.Add(item);
            }
            audioMenu.DropDownItems.Add(new ToolStripSeparator());
            // These steps add to the player's current audio delay; only the reset item sets it
            // back to 0.
            audioMenu.DropDownItems.Add(MenuItem("音声を0.1秒遅らせる", delegate { ActTask(() => Send("add", "audio-delay", 0.1)); }, null));
            audioMenu.DropDownItems.Add(MenuItem("音声を0.1秒早める", delegate { ActTask(() => Send("add", "audio-delay", -0.1)); }, null));
            audioMenu.DropDownItems.Add(MenuItem("音声の時間補正をリセット", delegate { ActTask(() => Set("audio-delay", 0)); }, null));
        }
    }
}
