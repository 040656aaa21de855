/*
 * Plays HLS streams through the player's property and command interface, and handles group seek
 * and volume requests and the media information panel. An open runs from ChooseHls through
 * OpenHlsAsync into LoadHlsRequestAsync. That method creates a session, maps its playback URL to a
 * binding in hlsBindings and sends loadfile. ResolveLoadingHls later maps the loading playlist
 * entry back to that binding, and ApplyHlsLoadedStateAsync attaches subtitles and restores
 * position, loop and pause. Opens and rendition switches share openGate; hlsMutations keeps
 * PruneHlsSessions from dropping bindings while loadfile is in flight. Every await is followed by
 * a generation or closing check so that stale work stops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenneLia {
  internal sealed partial class MainForm : Form, IMessageFilter {
    /// <summary>
    /// Returns false as soon as the group target is no longer current, checked after each await.
    /// With an active A–B loop, a target outside [A, B) turns the loop off first. Example: position
    /// 50, seconds +10, duration 55 gives target 55, and with B at 54 the loop is released before
    /// seeking.
    /// </summary>
    internal async Task<bool> SeekGroupRelativeAsync(int generation, double seconds) {
      await FinishTimelineScrubAsync();
      if (!IsGroupTargetCurrent(generation)) return false;
      if (!Bool(await Get("seekable")) || !IsGroupTargetCurrent(generation)) return false;
      if (loopEnabled && range.Enabled) {
        double currentPosition = Number(await Get("time-pos"), position);
        if (!IsGroupTargetCurrent(generation)) return false;
        // An unknown duration (0 or less) leaves the upper bound unclamped; the lower bound is
        // always 0.
        double target = Math.Max(0, duration > 0 ? Math.Min(duration, currentPosition + seconds) : currentPosition + seconds);
        if (target < range.A.Value || target >= range.B.Value) {
          loopEnabled = false;
          await ApplyLoopAsync(false);
          if (!IsGroupTargetCurrent(generation)) return false;
          ShowStatus("区間外へ移動したためA–Bリピートを一時解除しました。Lキーで再開できます。", false);
        }
      }
      // While the loop stays on, the seek goes through SeekRelativeAndWaitAsync, which takes the
      // lifetime token; otherwise a plain relative exact seek is sent.
      if (loopEnabled && range.Enabled) await player.SeekRelativeAndWaitAsync(seconds, lifetime.Token);
      else await Send("seek", seconds, "relative+exact");
      if (!IsGroupTargetCurrent(generation)) return false;
      lastActivity = DateTime.UtcNow;
      return true;
    }

    /// <summary>
    /// Reads the live volume, falling back to settings.Volume, then adds the change, clamps to
    /// 0–100 and rounds. Example: 97 plus 5 gives 100. The player is also unmuted. Settings and the
    /// slider change only after both sets succeed with the generation still current, and they are
    /// persisted only when persist is true.
    /// </summary>
    internal async Task<bool> AdjustGroupVolumeAsync(int generation, int change, bool persist) {
      if (!IsGroupTargetCurrent(generation)) return false;
      double currentValue = Number(await Get("volume"), settings.Volume);
      if (!IsGroupTargetCurrent(generation)) return false;
      int target = (int)Math.Round(Math.Max(0, Math.Min(100, currentValue + change)));
      await Set("volume", target);
      if (!IsGroupTargetCurrent(generation)) return false;
      await Set("mute", false);
      if (!IsGroupTargetCurrent(generation)) return false;
      settings.Volume = target; settings.Muted = false;
      volume.Value = target; lastActivity = DateTime.UtcNow; RefreshControls();
      if (persist) Persist(s => { s.Volume = target; s.Muted = false; });
      return true;
    }

    /// <summary>
    /// True only for absolute http or https URIs; local paths and other schemes return false.
    /// </summary>
    private static bool IsNetworkInput(string input) {
      Uri uri;
      return Uri.TryCreate(input, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// For http(s) inputs the title is the unescaped last path segment, so a path ending in
    /// "b%20c.m3u8" gives "b c.m3u8". A path ending in a slash has no file name, so the host is
    /// used instead. Every other input goes through SafeFileName.
    /// </summary>
    private static string SafeMediaTitle(string path) {
      Uri uri;
      if (Uri.TryCreate(path, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) {
        string name = Path.GetFileName(uri.AbsolutePath);
        return string.IsNullOrWhiteSpace(name) ? uri.Host : Uri.UnescapeDataString(name);
      }
      return SafeFileName(path);
    }

    private void ChooseHls() {
      HlsOpenRequest request;
      bool append;
      if (HlsDialogs.Open(DialogOwner, out request, out append)) ActTask(() => OpenHlsAsync(request, append));
    }

    /// <summary>
    /// openGate serializes this with other opens and with SelectHlsRenditionAsync. A replacing open
    /// saves the resume point first. An append that leaves more than one playlist entry reveals the
    /// playlist panel and persists that choice.
    /// </summary>
    private async Task OpenHlsAsync(HlsOpenRequest request, bool append) {
      await openGate.WaitAsync(lifetime.Token);
      try {
        await EnsureEngineAsync();
        if (!append) SaveResume();
        await LoadHlsRequestAsync(request, append ? "append-play" : "replace");
        if (append && playlist.Count > 1) { settings.PlaylistVisible = true; playlistPanel.Visible = true; Persist(s => s.PlaylistVisible = true); RefreshControls(); }
      } finally { openGate.Release(); }
    }

    /// <summary>
    /// Picks the highest-bandwidth variant, then an AUDIO rendition in that variant's audio group.
    /// Ordering descending by IsDefault puts default renditions first. Subtitles start as "none".
    /// With no variants, any AUDIO rendition qualifies; with no audio match, AudioRenditionId is
    /// left unset.
    /// </summary>
    private static HlsSelection DefaultHlsSelection(HlsManifest manifest) {
      var selection = new HlsSelection { SubtitleRenditionId = "none" };
      var variant = manifest.Variants.OrderByDescending(v => v.Bandwidth).FirstOrDefault();
      if (variant != null) selection.VariantIndex = variant.Index;
      var audio = manifest.Renditions.Where(r => r.Type == "AUDIO" && (variant == null || r.GroupId == variant.AudioGroup)).OrderByDescending(r => r.IsDefault).FirstOrDefault();
      if (audio != null) selection.AudioRenditionId = audio.Id;
      return selection;
    }

    /// <summary>
    /// The session is disposed in the outer finally unless it was added to hlsSessions. If loadfile
    /// fails, the catch removes the binding and session and resets added, so the session is
    /// disposed before the exception propagates. hlsMutations is raised around the mutation so
    /// pruning cannot drop the new binding before the player's playlist contains its URL.
    /// </summary>
    private async Task LoadHlsRequestAsync(HlsOpenRequest request, string flags) {
      ShowStatus("HLSプレイリストを確認しています…", false);
      HlsSession session = await HlsSession.CreateAsync(request, lifetime.Token);
      bool added = false;
      try {
        // Returning here leaves added false, so a session created while the form closed is
        // disposed.
        if (closing) return;
        var selection = DefaultHlsSelection(session.Manifest);
        session.ValidateSelection(selection);
        var binding = new HlsBinding { Session = session, SourceInput = request.Input, Selection = selection, PlaybackUrl = session.GetSelectionUrl(selection, false) };
        hlsMutations++;
        try {
          hlsSessions.Add(session);
          // Bindings are keyed by playback URL, so loading the same URL again overwrites the
          // earlier binding.
          hlsBindings[binding.PlaybackUrl] = binding;
          added = true;
          // Diagnostics are shown only for the current binding's session, or, while no media is
          // loaded yet, for the loading binding's session.
          session.Diagnostic += s => UI(() => { if (currentHls != null && ReferenceEquals(currentHls.Session, session) || (!mediaLoaded && loadingHls != null && ReferenceEquals(loadingHls.Session, session))) ShowStatus(MediaPrivacy.SafeSource(s), true); });
          if (flags == "replace") discEntries.Clear();
          if (flags == "replace" || (flags == "append-play" && !mediaLoaded)) requestedDisc = null;
          // requestedHls is the fallback ResolveLoadingHls uses when the loading entry's id cannot
          // be mapped to a path. A plain append while media is already playing leaves it
          // untouched.
          if (flags == "replace" || (flags == "append-play" && !mediaLoaded)) requestedHls = binding;
          var options = HlsPlaybackOptions(binding);
          // Playback starts unpaused unless the options paused it for subtitle attachment or state
          // restore.
          if (!options.ContainsKey("pause")) options["pause"] = "no";
          // The index-taking form of loadfile receives -1; the other form omits the index.
          if (loadFileHasIndex) await Send("loadfile", binding.PlaybackUrl, flags, -1, options);
          else await Send("loadfile", binding.PlaybackUrl, flags, options);
        } catch { hlsBindings.Remove(binding.PlaybackUrl); hlsSessions.Remove(session); added = false; throw; }
        finally {
          hlsMutations--;
          // Runs even when loadfile failed, after the counter is lowered, and only while the
          // player is still connected.
          if (!closing && player != null && player.IsConnected) UpdatePlaylist(await Get("playlist"));
        }
        ShowStatus("HLSを読み込んでいます。画質・音声・字幕は「ツール」から切り替えられます。", false);
      } finally { if (!added) session.Dispose(); }
    }

    /// <summary>
    /// Per-file options. On Windows the demuxer options allow any segment extension, and the
    /// highest bitrate is requested. Video is disabled for audio-only selections. Embedded
    /// subtitles are switched off because the selected rendition is added later with sub-add.
    /// Loading is paused when a subtitle must be attached or state restored, so
    /// ApplyHlsLoadedStateAsync can finish that work before playback advances.
    /// </summary>
    private static Dictionary<string, object> HlsPlaybackOptions(HlsBinding binding) {
      var options = new Dictionary<string, object> {
        { "force-media-title", binding.Session.FriendlyName },
        { "demuxer-lavf-o", Program.IsWindows ? "allowed_extensions=ALL,allowed_segment_extensions=ALL,extension_picky=0" : "allowed_extensions=ALL" },
        { "hls-bitrate", "max" },
        { "vid", binding.Selection.AudioOnly ? "no" : "auto" },
        { "sid", "no" },
        { "sub-visibility", binding.Selection.SubtitleRenditionId == "none" ? "no" : "yes" }
      };
      if (HasHlsSubtitle(binding) || binding.RestorePlaybackState) options["pause"] = "yes";
      return options;
    }

    /// <summary>
    /// False for audio-only selections, for "none", and for ids that match no SUBTITLES rendition.
    /// </summary>
    private static bool HasHlsSubtitle(HlsBinding binding) {
      return !binding.Selection.AudioOnly && binding.Session.Manifest.Renditions.Any(r => r.Type == "SUBTITLES" && r.Id == binding.Selection.SubtitleRenditionId);
    }

    /// <summary>
    /// A null path returns null without touching the dictionary, which would throw on a null key.
    /// </summary>
    private HlsBinding ResolveHlsBinding(string path) {
      HlsBinding binding;
      return path != null && hlsBindings.TryGetValue(path, out binding) ? binding : null;
    }

    /// <summary>
    /// Maps the event's playlist_entry_id through nativePlaylistPaths. An unknown or missing id
    /// (read as -1) falls back to requestedHls. A known id whose path has no binding yields null.
    /// requestedHls is consumed in every case.
    /// </summary>
    private HlsBinding ResolveLoadingHls(Dictionary<string, object> eventData) {
      long entryId = (long)Number(Value(eventData, "playlist_entry_id"), -1);
      string path;
      HlsBinding binding = nativePlaylistPaths.TryGetValue(entryId, out path) ? ResolveHlsBinding(path) : requestedHls;
      requestedHls = null;
      return binding;
    }

    /// <summary>
    /// The id-to-filename map is rebuilt on every call, even during a mutation. Pruning waits while
    /// hlsMutations is above zero because an in-flight URL may not be listed yet. Bindings whose
    /// URLs left the playlist are removed. A session is disposed only when no binding still refers
    /// to it, since a rendition switch gives several bindings the same session.
    /// </summary>
    private void PruneHlsSessions(List<Dictionary<string, object>> entries) {
      nativePlaylistPaths.Clear();
      foreach (var entry in entries) nativePlaylistPaths[(long)Number(Value(entry, "id"), -1)] = StringValue(entry, "filename", "");
      if (hlsMutations > 0) return;
      var urls = new HashSet<string>(entries.Select(e => StringValue(e, "filename", "")), StringComparer.Ordinal);
      foreach (string url in hlsBindings.Keys.Where(url => !urls.Contains(url)).ToArray()) hlsBindings.Remove(url);
      foreach (var session in hlsSessions.Where(s => !hlsBindings.Values.Any(b => ReferenceEquals(b.Session, s))).ToArray()) { hlsSessions.Remove(session); session.Dispose(); }
    }

    private void DisposeHlsSessions() {
      foreach (var session in hlsSessions) session.Dispose();
      hlsSessions.Clear(); hlsBindings.Clear(); nativePlaylistPaths.Clear(); currentHls = loadingHls = requestedHls = null;
    }

    /// <summary>
    /// The binding is captured here so the async switch can tell whether another load replaced it
    /// meanwhile.
    /// </summary>
    private void ChooseHlsSelection() {
      HlsSelection selected;
      var previous = currentHls;
      if (!mediaLoaded || previous == null) { ShowStatus("先にHLSストリームを開いてください。", false); return; }
      if (HlsDialogs.Selection(DialogOwner, previous.Session, previous.Selection, false, out selected)) ActTask(() => SelectHlsRenditionAsync(previous, selected));
    }

    /// <summary>
    /// Validates the selection, fetches the selected media manifest and records the playlist ids
    /// and the current entry. It then builds a replacement binding carrying position, pause and
    /// loop state, inserts it at the current index, plays it, and removes the old entry by id.
    /// Every await is followed by a check of generation, closing and currentHls identity.
    /// </summary>
    private async Task SelectHlsRenditionAsync(HlsBinding previous, HlsSelection selection) {
      await openGate.WaitAsync(lifetime.Token);
      try {
        if (!mediaLoaded || !ReferenceEquals(previous, currentHls)) return;
        previous.Session.ValidateSelection(selection);
        int generation = loadGeneration;
        HlsManifest mediaManifest = await previous.Session.GetSelectedMediaManifestAsync(selection, lifetime.Token);
        if (generation != loadGeneration || closing || !ReferenceEquals(previous, currentHls)) return;
        var entries = Dictionaries(await Get("playlist"));
        int index = (int)Number(await Get("playlist-pos"), -1);
        if (index < 0 || index >= entries.Count || generation != loadGeneration) return;
        long oldId = (long)Number(Value(entries[index], "id"), -1);
        // Ids from before the insert let the new entry be found by id even when its URL equals the
        // old entry's URL.
        var beforeIds = new HashSet<long>(entries.Select(e => (long)Number(Value(e, "id"), -1)));
        await FinishTimelineScrubAsync();
        if (generation != loadGeneration || closing || !ReferenceEquals(previous, currentHls)) return;
        var replacement = new HlsBinding {
          Session = previous.Session, SourceInput = previous.SourceInput, Selection = selection.Clone(),
          PlaybackUrl = previous.Session.GetSelectionUrl(selection, false),
          ResumePosition = mediaManifest.IsLive || !(duration > 0) ? (double?)null : position,
          ResumePaused = paused, LoopA = range.A, LoopB = range.B, ResumeLoop = loopEnabled, RestorePlaybackState = true
        };
        bool inserted = false; long insertedId = -1;
        hlsMutations++;
        try {
          hlsBindings[replacement.PlaybackUrl] = replacement;
          var options = HlsPlaybackOptions(replacement);
          if (loadFileHasIndex) await Send("loadfile", replacement.PlaybackUrl, "insert-at", index, options);
          else await Send("loadfile", replacement.PlaybackUrl, "append", options);
          var afterEntries = Dictionaries(await Get("playlist"));
          var insertedEntry = afterEntries.FirstOrDefault(e => !beforeIds.Contains((long)Number(Value(e, "id"), -1)) && StringValue(e, "filename", "") == replacement.PlaybackUrl);
          if (insertedEntry == null) throw new InvalidOperationException("HLSの選択をプレイリストに反映できませんでした。");
          insertedId = (long)Number(Value(insertedEntry, "id"), -1); inserted = true;
          // If superseded after inserting, only the inserted entry and its binding are undone; with
          // an identical URL the previous binding is put back. No mpv call is made while closing.
          if (generation != loadGeneration || closing) { if (!closing) await RemovePlaylistEntryAsync(insertedId); if (replacement.PlaybackUrl != previous.PlaybackUrl) hlsBindings.Remove(replacement.PlaybackUrl); else hlsBindings[previous.PlaybackUrl] = previous; return; }
          int targetPosition = afterEntries.IndexOf(insertedEntry);
          // Without index support the entry was appended. Example: with three entries and index 1,
          // it lands at 3 and is moved to 1.
          if (!loadFileHasIndex && targetPosition != index) { await Send("playlist-move", targetPosition, index); targetPosition = index; }
          // Set right before playing so ResolveLoadingHls can fall back to the replacement.
          requestedHls = replacement;
          await Send("playlist-play-index", targetPosition);
          // Removal by id still works after the old entry has shifted one place down.
          await RemovePlaylistEntryAsync(oldId);
          ShowStatus("HLSの画質・音声・字幕を切り替えています…", false);
        } catch {
          // Undoes only the inserted entry and its binding. With the same URL the previous binding
          // is put back rather than removed.
          if (inserted && !closing) await RemovePlaylistEntryAsync(insertedId);
          if (replacement.PlaybackUrl != previous.PlaybackUrl) hlsBindings.Remove(replacement.PlaybackUrl); else hlsBindings[previous.PlaybackUrl] = previous;
          throw;
        } finally {
          hlsMutations--;
          if (!closing && player != null && player.IsConnected) UpdatePlaylist(await Get("playlist"));
        }
      } finally { openGate.Release(); }
    }

    /// <summary>
    /// Consumes the binding's restore flags at the start so a later load of the same binding does
    /// not repeat them. The demuxer start time anchors subtitle timestamps. A subtitle failure is
    /// recorded but does not stop playback. Position, loop and pause are restored in that order.
    /// </summary>
    private async Task ApplyHlsLoadedStateAsync(int generation) {
      var binding = currentHls;
      if (binding == null) return;
      bool hasSubtitle = HasHlsSubtitle(binding);
      bool restoreState = binding.RestorePlaybackState;
      bool targetPaused = binding.ResumePaused;
      binding.RestorePlaybackState = false; binding.ResumePaused = false;
      string subtitleError = null;
      double startTime = Number(await GetOptionalAsync("demuxer-start-time"), 0);
      if (generation != loadGeneration || closing) return;
      binding.Session.SetSubtitleTimestampAnchor(startTime);
      if (hasSubtitle) {
        // Only one preparation runs at a time: any earlier one is cancelled. The new source is
        // linked to the form's lifetime.
        CancelHlsSubtitlePreparation();
        var preparation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        hlsSubtitlePreparation = preparation;
        try {
          ShowStatus("選択したHLS字幕を読み込んでいます…", false);
          HlsSubtitleSource subtitle = await binding.Session.PrepareSubtitleAsync(binding.Selection, startTime, preparation.Token);
          if (generation != loadGeneration || closing) return;
          if (subtitle != null) { await Send("sub-add", subtitle.Url, "select", subtitle.Name, subtitle.Language ?? ""); await Set("sub-visibility", true); }
        } catch (OperationCanceledException) { if (generation != loadGeneration || closing) return; }
        catch (Exception exception) { subtitleError = "字幕: " + MediaPrivacy.SafeSource(exception.Message); }
        finally { if (ReferenceEquals(hlsSubtitlePreparation, preparation)) hlsSubtitlePreparation = null; preparation.Dispose(); }
      }
      if (generation != loadGeneration || closing) return;
      if (binding.ResumePosition.HasValue) {
        double restorePosition = binding.ResumePosition.Value;
        binding.ResumePosition = null;
        // Skips positions within 0.1 s of the end. Example: duration 120 and position 119.95 is
        // not seeked.
        if (duration > 0 && restorePosition < duration - 0.1) { await Send("seek", Math.Max(0, restorePosition), "absolute+exact"); if (generation != loadGeneration || closing) return; position = restorePosition; }
        // The loop is restored only when B lies before the new duration.
        if (binding.LoopA.HasValue && binding.LoopB.HasValue && duration > binding.LoopB.Value) {
          range.SetA(binding.LoopA.Value); range.SetB(binding.LoopB.Value); loopEnabled = binding.ResumeLoop; await ApplyLoopAsync(false);
        }
        binding.LoopA = binding.LoopB = null;
      }
      // When only a subtitle caused the paused load, targetPaused is false, so this unpauses
      // playback.
      if (restoreState || hasSubtitle) { await Set("pause", targetPaused); if (generation != loadGeneration || closing) return; paused = targetPaused; }
      if (generation != loadGeneration || closing) return;
      if (subtitleError != null) ShowStatus(subtitleError + " 映像・音声の再生は続けられます。", true);
      else ShowStatus("HLSを再生しています。Ctrl+S で保存、Ctrl+I でメディア情報を表示できます。", false);
    }

    /// <summary>
    /// Clears the field before cancelling. The preparing method's finally disposes the source.
    /// </summary>
    private void CancelHlsSubtitlePreparation() {
      var preparation = hlsSubtitlePreparation;
      hlsSubtitlePreparation = null;
      if (preparation != null) preparation.Cancel();
    }

    /// <summary>
    /// Appends HLS lines to the information text. "none" shows as none, and an id without a
    /// rendition shows as the stream default or embedded. An empty encryption list means the
    /// playlist's KEY tags apply.
    /// </summary>
    private void AddHlsInformation(List<string> lines) {
      if (currentHls == null) return;
      var binding = currentHls; lines.Add(""); lines.Add("HLS");
      var variant = binding.Session.Manifest.Variants.FirstOrDefault(v => v.Index == binding.Selection.VariantIndex);
      lines.Add("画質  " + (variant == null ? "配信の既定" : variant.DisplayName));
      foreach (string type in new[] { "AUDIO", "SUBTITLES" }) {
        string id = type == "AUDIO" ? binding.Selection.AudioRenditionId : binding.Selection.SubtitleRenditionId;
        var rendition = binding.Session.Manifest.Renditions.FirstOrDefault(r => r.Type == type && r.Id == id);
        lines.Add((type == "AUDIO" ? "音声  " : "字幕  ") + (id == "none" ? "なし" : rendition == null ? "配信の既定 / 内蔵" : rendition.DisplayName));
      }
      var methods = binding.Session.Manifest.EncryptionMethods;
      lines.Add("暗号方式  " + (methods.Count == 0 ? "プレイリストのKEY指定に従う" : string.Join(", ", methods)));
      if (binding.Selection.AudioOnly) lines.Add("音声のみを選択中");
    }
    private void BuildMediaInfoPanel(Panel center) {
      // Controls are added fill-first, then bottom, then top. WinForms docks later-added controls
      // first, so the text box receives the space the header and copy button leave. Clipboard
      // failures raise ExternalException and only set a status message.
      mediaInfoPanel = new Panel { Dock = DockStyle.Right, Width = 310, BackColor = Theme.Surface, Padding = new Padding(13, 8, 12, 8), Visible = settings.MediaInfoVisible };
      var header = new Panel { Dock = DockStyle.Top, Height = 39 };
      var title = Theme.Label("メディア情報", Theme.Accent); title.Dock = DockStyle.Fill; title.Font = new Font(Font.FontFamily, 10f, FontStyle.Bold);
      var close = Theme.Button("×", ToggleMediaInfo, false); close.Dock = DockStyle.Right; close.Width = 32; close.AccessibleName = "メディア情報パネルを閉じる";
      header.Controls.Add(title); header.Controls.Add(close);
      var copy = Theme.Button("情報をコピー", () => { try { Clipboard.SetText(BuildMediaInformation()); ShowStatus("メディア情報をコピーしました。", false); } catch (ExternalException) { ShowStatus("クリップボードを使用できません。", true); } }, false);
      copy.Dock = DockStyle.Bottom; copy.Height = 34;
      mediaInfoText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = new Font(Font.FontFamily, 9.25f), ScrollBars = ScrollBars.Vertical, WordWrap = true, TabStop = false, AccessibleName = "再生中のメディア情報" };
      mediaInfoPanel.Controls.Add(mediaInfoText); mediaInfoPanel.Controls.Add(copy); mediaInfoPanel.Controls.Add(header); center.Controls.Add(mediaInfoPanel);
      RefreshMediaInfoText();
    }

    /// <summary>
    /// Starts hidden and takes the same double-click, context-menu and file-drop handlers as the
    /// video area.
    /// </summary>
    private void BuildAudioSurface() {
      audioSurface = new AudioSurface { Dock = DockStyle.Fill, Visible = false, Font = Font };
      audioSurface.DoubleClick += (s, e) => ToggleFullScreen();
      audioSurface.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) videoMenu.Show(Cursor.Position); };
      audioSurface.AllowDrop = true;
      audioSurface.DragEnter += FileDragEnter; audioSurface.DragOver += FileDragOver;
      audioSurface.DragLeave += FileDragLeave; audioSurface.DragDrop += FileDragDrop;
      videoContainer.Controls.Add(audioSurface);
    }

    private void ToggleMediaInfo() {
      settings.MediaInfoVisible = !settings.MediaInfoVisible;
      mediaInfoPanel.Visible = settings.MediaInfoVisible;
      Persist(s => s.MediaInfoVisible = settings.MediaInfoVisible);
      RefreshControls(); RefreshMediaInfoText();
      // Information is fetched only when media is loaded and the panel has just been shown.
      if (mediaLoaded && settings.MediaInfoVisible) ActTask(RefreshMediaInformationAsync);
    }

    private bool HasSelectedVideo {
      // Album-art video tracks do not count as selected video.
      get { return tracks.Any(t => StringValue(t, "type", "") == "video" && Bool(Value(t, "selected")) && !Bool(Value(t, "albumart"))); }
    }
    private void ResetMediaInformation() {
      CancelHlsSubtitlePreparation();
      tracks.Clear(); videoParams.Clear(); tileVideoOutput.Clear(); mediaInfoValues.Clear();
      if (audioSurface != null) audioSurface.Visible = false;
      RefreshMediaInfoText();
    }
    /// <summary>
    /// All properties are fetched concurrently. Index 0 is read as the track list and index 1 as
    /// video parameters, so InformationProperties must keep that order. Results are dropped if the
    /// form is closing or a newer load started.
    /// </summary>
    private async Task SnapshotMediaInformationAsync(int generation) {
      object[] values = await Task.WhenAll(InformationProperties.Select(GetOptionalAsync));
      if (closing || generation != loadGeneration) return;
      for (int i = 0; i < InformationProperties.Length; i++) mediaInfoValues[InformationProperties[i]] = values[i];
      tracks = Dictionaries(values[0]);
      videoParams = values[1] as Dictionary<string, object> ?? new Dictionary<string, object>();
    }
    private async Task RefreshMediaInformationAsync() {
      // The busy flag drops overlapping refreshes rather than queueing them.
      if (!mediaLoaded || mediaInfoRefreshBusy || player == null || !player.IsConnected) return;
      mediaInfoRefreshBusy = true; int generation = loadGeneration;
      try { await SnapshotMediaInformationAsync(generation); if (generation != loadGeneration || closing) return; RefreshMediaInfoText(); RefreshAudioSurface(); }
      finally { mediaInfoRefreshBusy = false; }
    }
  }
}
