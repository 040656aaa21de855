/*
 * Handles hardware-decoder switching, DVD/Blu-ray opening and title changes, video enhancement
 * settings, and the playback calls used by group controls, all through the connected mpv player. A
 * decoder change bumps decoderRequestVersion, persists the mode, and sends hwdec under
 * decoderGate. It then reads the actual decoder back, and the version counters make late results
 * from superseded requests get dropped. Disc loads and title changes run under openGate and find
 * their new playlist entries by comparing playlist ids before and after loadfile, recording them
 * in discEntries. Enhancement edits mark the settings dirty and start a 100 ms debounce timer,
 * which sends a JSON snapshot to the enhancement script.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace ZenneLia {
internal sealed partial class MainForm : Form, IMessageFilter {
 /// <summary>
 /// Switching to "no" keeps LastHardwareDecoderMode untouched, so toggling back restores whichever
 /// GPU mode was last chosen.
 /// </summary>
 private void ToggleHardwareDecoder() {
  ActTask(delegate { return SetHardwareDecoderAsync(settings.HardwareDecoderMode=="no"?settings.LastHardwareDecoderMode:"no"); });
 }

 private void BuildHardwareMenu() {
  hwMenuItem.DropDownItems.Clear();
  foreach (var m in HardwareDecodeModes.SupportedModes) {
   string mode=m;
   var item=MenuItem(HardwareDecodeModes.DisplayName(mode),delegate {ActTask(delegate{return SetHardwareDecoderAsync(mode);});},null);
   item.Checked=settings.HardwareDecoderMode==mode;
   hwMenuItem.DropDownItems.Add(item);
  }
  hwMenuItem.DropDownItems.Add(new ToolStripSeparator());
  // The disabled item shows the real decoder only while a video track is playing and no switch is
  // in flight; otherwise it falls back to DecoderStatusText.
  hwMenuItem.DropDownItems.Add(new ToolStripMenuItem("現在: "+(mediaLoaded&&HasSelectedVideo&&!decoderSwitching?HardwareDecodeModes.DescribeActual(hardwareDecoder,settings.HardwareDecoderMode):DecoderStatusText())){Enabled=false});

 }

 private async Task SetHardwareDecoderAsync(string mode) {
  if(closing)return;
  string normalized=HardwareDecodeModes.Normalize(mode,true);
  // Each call takes a new version, and later checks compare against it so only the newest request
  // clears the switching flag or shows status. For example, with two quick clicks giving versions
  // 5 and 6, request 5 finishes, sees 5 != 6, and leaves everything to request 6.
  int request=++decoderRequestVersion;
  settings.HardwareDecoderMode=normalized;
  // "no" is never stored as the last GPU mode, which is what the Ctrl+H toggle depends on.
  if(normalized!="no")settings.LastHardwareDecoderMode=normalized;
  // Copied into locals so the Persist lambda writes the values as they are at this point.
  string lastGpu=settings.LastHardwareDecoderMode;
  Persist(s=>{s.HardwareDecoderMode=normalized;s.LastHardwareDecoderMode=lastGpu;});
  // The flag is only raised when a connected player exists; without one,
  // ApplyHardwareDecoderSettingAsync returns before sending anything.
  decoderSwitching=player!=null&&player.IsConnected;
  decoderRefreshPending=true;
  hardwareDecoder="—";
  RefreshControls();
  RefreshMediaDescription();
  await ApplyHardwareDecoderSettingAsync(request);
  if(!closing&&request==decoderRequestVersion)ShowStatus(normalized=="no"?"CPUデコードを選択しました。":"GPUデコードを選択しました: "+HardwareDecodeModes.DisplayName(normalized),false);
 }

 private async Task ApplyHardwareDecoderSettingAsync(int request) {
  // decoderGate serializes hwdec changes, so a queued request re-checks its version after waiting
  // and skips sending if it has been superseded.
  await decoderGate.WaitAsync(lifetime.Token);
  try {
   if(closing||request!=decoderRequestVersion)return;
   var target=player;
   if(target==null||!target.IsConnected)return;
   decoderSwitching=true;
   RefreshHardwareControls();
   await target.CommandAsync("set_property","hwdec",settings.HardwareDecoderMode);
   // A newer request or a replaced player owns the state now, so this one stops without touching
   // the decoder fields.
   if(closing||request!=decoderRequestVersion||!ReferenceEquals(target,player))return;
   hardwareDecoder="—";
   decoderRefreshPending=true;
  } finally {
   // The gate is released before the state update. If CommandAsync throws, the current request
   // still clears decoderSwitching here, but the exception skips the status read below.
   decoderGate.Release();
   if(!closing&&request==decoderRequestVersion){
    decoderSwitching=false;
    RefreshMediaDescription();
   }
  }
  // Reads back what mpv actually chose, after the gate is free and the switching flag is cleared;
  // otherwise the refresh would return immediately.
  await RefreshDecoderStatusAsync();
 }

 private async Task RefreshDecoderStatusAsync() {
  var target=player;
  // decoderRefreshBusy prevents overlapping reads, and a refresh during a switch is skipped
  // because the decoder is about to change.
  if(closing||decoderSwitching||decoderRefreshBusy||target==null||!target.IsConnected)return;
  int generation=loadGeneration;
  int request=decoderRequestVersion;
  int observation=decoderObservationVersion;
  decoderRefreshBusy=true;
  try {
   // The three reads run concurrently; a property mpv rejects becomes null rather than failing the
   // whole batch.
   var results=await Task.WhenAll(DecoderPropertyAsync(target,"hwdec-current"),DecoderPropertyAsync(target,"current-tracks/video/codec"),DecoderPropertyAsync(target,"current-tracks/video/decoder-desc"));
   // Results are dropped if a new file loaded, a new decoder request started, or the player
   // changed while awaiting.
   if(closing||generation!=loadGeneration||request!=decoderRequestVersion||!ReferenceEquals(target,player)||decoderSwitching)return;
   // Another decoder observation arrived during the reads, so these values may be stale; they are
   // discarded and the refresh is left pending.
   if(observation!=decoderObservationVersion){decoderRefreshPending=true;return;}
   hardwareDecoder=results[0]==null?"—":Convert.ToString(results[0]);
   videoCodec=results[1]==null?"":Convert.ToString(results[1]);
   videoDecoderDescription=results[2]==null?"":Convert.ToString(results[2]);
   // Stays pending while hwdec-current is unavailable, so the decoder is treated as unconfirmed.
   decoderRefreshPending=results[0]==null;
   RefreshMediaDescription();
  } finally {decoderRefreshBusy=false;}
 }

 private static async Task<object> DecoderPropertyAsync(MpvClient target,string property) {
  try {return await target.GetPropertyAsync(property);}
  catch(MpvCommandException) {return null;}
 }

 /// <summary>
 /// Checks run in order of precedence. Reporting "no" while a GPU mode is selected means mpv fell
 /// back to CPU, which gets its own text.
 /// </summary>
 private string DecoderStatusText() {
  if(!mediaLoaded)return "実使用: 未再生";
  if(!HasSelectedVideo)return "実使用: 音声のみ";
  if(decoderSwitching)return "デコード切替中…";
  if(HardwareDecodeModes.DescribeActual(hardwareDecoder,settings.HardwareDecoderMode).StartsWith("未確認",StringComparison.Ordinal))return "実使用: 確認中…";
  if(String.Equals(hardwareDecoder,"no",StringComparison.OrdinalIgnoreCase))return settings.HardwareDecoderMode=="no"?"使用: CPU":"使用: CPU（GPU不可）";
  return "使用: GPU";
 }

 private void RefreshHardwareControls() {
  // The toolbar controls may not exist yet, in which case there is nothing to update.
  if(hardwareCpuButton==null||hardwareGpuButton==null||hardwareStatusLabel==null)return;
  bool gpu=settings.HardwareDecoderMode!="no";
  Mark(hardwareCpuButton,!gpu);Mark(hardwareGpuButton,gpu);
  hardwareCpuButton.AccessibleDescription="CPUデコードを選択"+(!gpu?"（選択中）":"");
  hardwareGpuButton.AccessibleDescription="GPUデコードを選択"+(gpu?"（選択中）":"");
  hardwareStatusLabel.Text=DecoderStatusText();
  // Warning colour appears exactly when a GPU mode is selected but the playing video is decoded by
  // CPU.
  hardwareStatusLabel.ForeColor=mediaLoaded&&HasSelectedVideo&&!decoderSwitching&&hardwareDecoder=="no"&&gpu?Theme.Warning:Theme.Muted;
  tips.SetToolTip(hardwareGpuButton,"GPUデコードを選択  Ctrl + H でCPUと切り替え\n方式: "+HardwareDecodeModes.DisplayName(settings.LastHardwareDecoderMode)+"\n詳細は「ツール → ハードウェアデコード」");
  tips.SetToolTip(hardwareStatusLabel,DecoderStatusText()+"\n設定: "+HardwareDecodeModes.DisplayName(settings.HardwareDecoderMode)+(mediaLoaded&&HasSelectedVideo&&!decoderSwitching?"\n"+HardwareDecodeModes.DescribeActual(hardwareDecoder,settings.HardwareDecoderMode):"")+"\nクリックでメディア情報を表示");
 }

 private void ConfigureBluRay() {BluRayDialogs.Show(DialogOwner,null);}

 private string PlaybackFailureDescription() {
  // Priority: the recorded Blu-ray error, then disc-kind hints, then the HLS session's own error,
  // then a generic message.
  if(!String.IsNullOrWhiteSpace(lastBluRayError))return lastBluRayError;
  if(loadingDisc!=null&&loadingDisc.Kind==DiscKind.BluRay)return "ディスクと対応する鍵を確認してください。\n「ツール → Blu-rayの鍵・ライブラリ」で鍵の配置状態を確認できます。";
  if(loadingDisc!=null)return "ディスクの種類、ドライブ、ディスク構造を確認してください。";
  var failedHls=currentHls??loadingHls;
  if(failedHls!=null){
   if(!String.IsNullOrWhiteSpace(failedHls.Session.LastError))return failedHls.Session.LastError;
   return "HLSのURL、鍵、通信状態を確認してください。";
  }
  return "ファイル形式、破損、アクセス権、またはHLSの通信状態を確認してください。";
 }

 /// <summary>
 /// Takes the pattern list of the first filter (the text between the first and second '|') and
 /// builds a combined entry that adds disc extensions. It then prepends two disc-only entries
 /// before the full original filter. For example, "Media|*.mp4;*.mkv|All|*.*" yields a first entry
 /// with "*.mp4;*.mkv;*.iso;*.ifo;*.bdmv". The original filter needs at least two '|' characters.
 /// </summary>
 private static string DiscOpenFilter { get {
  string original=FileTypes.MediaDialogFilter;
  int startIndex=original.IndexOf('|');
  int endIndex=original.IndexOf('|',startIndex+1);
  string mediaExtensions=original.Substring(startIndex+1,endIndex-startIndex-1);
  return "動画・音声・ディスクイメージ|"+mediaExtensions+";*.iso;*.ifo;*.bdmv|DVD / Blu-rayイメージ|*.iso|ディスク情報ファイル|*.ifo;*.bdmv|"+original;
 }}

 private async Task<object> GetOptionalAsync(string property) {
  // Turns a rejected property read into null so callers can treat the property as absent.
  try {return await Get(property);} catch (MpvCommandException) {return null;}
 }

 private async Task ReadEngineCapabilitiesAsync() {
  // Disc support is inferred from whether mpv lists the dvd-device and bluray-device options.
  string[] optionNames=Objects(await Get("options")).Select(v=>Convert.ToString(v,CultureInfo.InvariantCulture)).ToArray();
  supportsDvd=optionNames.Contains("dvd-device");
  supportsBluRay=optionNames.Contains("bluray-device");
  // The lookbehind stops "10.5" from matching as 0.5. For "mpv 0.37.0", group 1 is 37, so
  // loadFileHasIndex becomes false. An unparseable version assumes the newer loadfile signature
  // with an index argument.
  Match version=Regex.Match(Convert.ToString(await Get("mpv-version"),CultureInfo.InvariantCulture)??"","(?<!\\d)0\\.(\\d+)");
  loadFileHasIndex=!version.Success||Int32.Parse(version.Groups[1].Value,CultureInfo.InvariantCulture)>=38;
 }

 private static string DiscLabel(DiscSource source){return source.DisplayName;}

 private void ChooseDisc() {
  DiscSource source;
  if(DiscDialogs.Open(DialogOwner,out source))ActTask(()=>OpenDiscAsync(source,false));
 }

 private async Task OpenDiscAsync(DiscSource source,bool append) {
  // openGate serializes this with other opens and title changes so playlist diffs do not
  // interleave.
  await openGate.WaitAsync(lifetime.Token);
  try {
   await EnsureEngineAsync();
   // Resume position is saved only when the current item is about to be replaced.
   if(!append)SaveResume();
   await LoadInputAsync(source.DevicePath,source,append?"append-play":"replace");
  } finally {
   openGate.Release();
  }
 }

 private async Task LoadInputAsync(string path,DiscSource disc,string flags) {
  // Non-disc network or HLS inputs go through the HLS loader instead of a direct loadfile.
  if(disc==null&&(IsNetworkInput(path)||FileTypes.IsHlsPlaylist(path))){
   await LoadHlsRequestAsync(new HlsOpenRequest{Input=path},flags);
   return;
  }
  if(disc!=null&&((disc.Kind==DiscKind.Dvd&&!supportsDvd)||(disc.Kind==DiscKind.BluRay&&!supportsBluRay))) throw new InvalidOperationException("この再生エンジンには"+(disc.Kind==DiscKind.Dvd?"DVD":"Blu-ray")+"機能がありません。手動配置した engine/mpv.exe を確認するか、同梱の説明書に従って対応エンジンを取得してください。");
  if(flags=="replace") discEntries.Clear();
  // requestedDisc is consumed by ResolveLoadingDisc. An append only sets it when nothing is
  // loaded, because only then does the appended entry start playing.
  if(flags=="replace"||(flags=="append-play"&&!mediaLoaded)) {requestedDisc=disc;requestedHls=null;}
  if(disc==null) {
   var loadOptions=new Dictionary<string,object>{{"pause","no"}};
   // The -1 fills the index argument that newer mpv expects before the options.
   if(loadFileHasIndex)await Send("loadfile",path,flags,-1,loadOptions);
   else await Send("loadfile",path,flags,loadOptions);
   return;
  }
  object before=await Get("playlist");
  // Ids present before the load let the new entry be picked out afterwards.
  var previousIds=new HashSet<long>(Dictionaries(before).Select(e=>(long)Number(Value(e,"id"),-1)));
  var options=disc.PerFileOptions;
  options["pause"]="no";
  options["edition"]="auto";
  options["force-media-title"]=DiscLabel(disc);
  if(loadFileHasIndex)await Send("loadfile",disc.MpvUrl,flags,-1,options);
  else await Send("loadfile",disc.MpvUrl,flags,options);
  object after=await Get("playlist");
  foreach (var entry in Dictionaries(after)) {
   long entryId=(long)Number(Value(entry,"id"),-1);
   // Only entries that are new and whose filename matches the disc URL are mapped; entries without
   // an id (-1) are ignored.
   if(entryId>=0&&!previousIds.Contains(entryId)&&StringValue(entry,"filename","")==disc.MpvUrl)discEntries[entryId]=disc;
  }
  UpdatePlaylist(after);
  ShowStatus("読み込み中: "+DiscLabel(disc),false);
 }

 private DiscSource ResolveLoadingDisc(Dictionary<string,object> eventData) {
  // Prefers the disc recorded for the starting playlist entry and falls back to the last requested
  // disc. Clearing requestedDisc makes that fallback usable only once.
  long entry=(long)Number(Value(eventData,"playlist_entry_id"),-1);
  DiscSource source;
  if(!discEntries.TryGetValue(entry,out source))source=requestedDisc;
  requestedDisc=null;
  return source;
 }

 private async Task<DiscSource> ResolveCurrentDiscAsync(string path) {
  if(!DiscMedia.IsDiscUrl(path))return null;
  var kind=path.StartsWith("bd://",StringComparison.OrdinalIgnoreCase)||path.StartsWith("bluray://",StringComparison.OrdinalIgnoreCase)?DiscKind.BluRay:DiscKind.Dvd;
  string device=Convert.ToString(await GetOptionalAsync(kind==DiscKind.Dvd?"dvd-device":"bluray-device"),CultureInfo.InvariantCulture);
  // When mpv reports no device, or the device cannot be opened as a disc, the disc that was
  // loading is kept.
  if(String.IsNullOrWhiteSpace(device))return loadingDisc;
  try {return DiscMedia.Create(device,kind);} catch(IOException) {return loadingDisc;} catch(UnauthorizedAccessException) {return loadingDisc;} catch(ArgumentException) {return loadingDisc;}
 }

 private void BuildDiscTitleMenu() {
  discTitleMenu.DropDownItems.Clear();
  if(!mediaLoaded||currentDisc==null){discTitleMenu.DropDownItems.Add(new ToolStripMenuItem("DVD / Blu-rayの再生中に選べます"){Enabled=false});return;}
  if(editions.Count==0){discTitleMenu.DropDownItems.Add(new ToolStripMenuItem("タイトル一覧を取得できませんでした"){Enabled=false});return;}
  for (int i=0;i<editions.Count;i++) {
   // The edition id falls back to the list index, and titles are shown one-based, so id 0 appears
   // as "タイトル 1".
   int edition=(int)Number(Value(editions[i],"id"),i);
   string suffix=StringValue(editions[i],"title","");
   var item=MenuItem("タイトル "+(edition+1)+(String.IsNullOrEmpty(suffix)?"":"  ·  "+suffix),delegate{ActTask(()=>SelectDiscTitleAsync(edition));},null);
   item.Checked=currentEdition==edition;discTitleMenu.DropDownItems.Add(item);
  }
 }

 private async Task SelectDiscTitleAsync(int edition) {
  await openGate.WaitAsync(lifetime.Token);
  try {
  // Replaces the current playlist entry with the same disc at another edition, keeping its
  // position and pause state.
  if(!mediaLoaded||currentDisc==null||edition<0||edition==currentEdition)return;
  int generation=loadGeneration;
  var source=currentDisc.WithTitle(edition);
  var before=Dictionaries(await Get("playlist"));
  int index=(int)Number(await Get("playlist-pos"),-1);
  if(index<0||index>=before.Count||generation!=loadGeneration)return;
  long oldId=(long)Number(Value(before[index],"id"),-1);
  var previousIds=new HashSet<long>(before.Select(e=>(long)Number(Value(e,"id"),-1)));
  // A-B range and loop belong to the previous title, so they are cleared before switching.
  range.Clear();loopEnabled=false;await ApplyLoopAsync(false);
  if(generation!=loadGeneration||closing)return;
  var options=source.PerFileOptions;
  options["edition"]=edition.ToString(CultureInfo.InvariantCulture);
  options["force-media-title"]=DiscLabel(source);
  await FinishTimelineScrubAsync();
  if(generation!=loadGeneration||closing)return;
  options["pause"]=paused?"yes":"no";
  // Create the target before retiring the old entry. Without insert-at, it is appended and moved
  // into the old entry's slot below.
  if(loadFileHasIndex)await Send("loadfile",source.MpvUrl,"insert-at",index,options);
  else await Send("loadfile",source.MpvUrl,"append",options);
  var merged=Dictionaries(await Get("playlist"));
  // The new entry is the one whose id was absent before and whose filename matches the title URL.
  var inserted=merged.FirstOrDefault(e=>!previousIds.Contains((long)Number(Value(e,"id"),-1))&&StringValue(e,"filename","")==source.MpvUrl);
  if(inserted==null)throw new InvalidOperationException("タイトルをプレイリストに追加できませんでした。");
  long insertedId=(long)Number(Value(inserted,"id"),-1);
  discEntries[insertedId]=source;
  // If another load started meanwhile, the just-inserted entry is removed and the old one is left
  // playing.
  if(generation!=loadGeneration||closing){if(!closing)await RemovePlaylistEntryAsync(insertedId);return;}
  int mergedIndex=merged.IndexOf(inserted);
  // Older engines appended at the end, so the entry is moved to the old entry's index, pushing the
  // old entry down by one.
  if(!loadFileHasIndex&&mergedIndex!=index){await Send("playlist-move",mergedIndex,index);mergedIndex=index;}
  try{await Send("playlist-play-index",mergedIndex);}
  catch{await RemovePlaylistEntryAsync(insertedId);throw;}
  // Removal looks the old entry up by id because its index has shifted after the insert.
  await RemovePlaylistEntryAsync(oldId);
  UpdatePlaylist(await Get("playlist"));
  ShowStatus("タイトル "+(edition+1)+" を読み込んでいます。",false);
  } finally {
   openGate.Release();
  }
 }

 private async Task RemovePlaylistEntryAsync(long id) {
  // Looks up the entry's current index by id. The discEntries mapping is dropped even when the
  // entry is no longer in the playlist.
  int index=Dictionaries(await Get("playlist")).FindIndex(e=>(long)Number(Value(e,"id"),-1)==id);
  if(index>=0)await Send("playlist-remove",index);
  discEntries.Remove(id);
 }

 private void InitializeEnhancement() {
  // Starts from the saved default, or from new settings when none is saved.
  enhancement=(settings.EnhancementDefault??new EnhancementSettings()).ForDefault();
  enhancementDebounce=new Forms.Timer{Interval=100};
  enhancementDebounce.Tick+=async delegate{enhancementDebounce.Stop();await ApplyEnhancementAsync();};
  bool cleaned=false;
  EventHandler cleanup=delegate {
   // FormClosed and Disposed can both fire, so the flag makes the cleanup run once.
   if(cleaned)return;cleaned=true;enhancementDebounce.Stop();enhancementDebounce.Dispose();
   if(enhancementDialog!=null&&!enhancementDialog.IsDisposed)enhancementDialog.Close();
  };
  FormClosed+=(s,e)=>{cleanup(s,e);};
  Disposed+=cleanup;
 }

 private ToolStripMenuItem CreateEnhancementMenu() {
  var menu=MenuItem("画質改善",null,null);
  var enabled=MenuItem("画質改善を有効にする",ToggleEnhancement,"F8");
  var split=MenuItem("左右比較（基準・処理後）",ToggleEnhancementSplit,"F9");
  menu.DropDownItems.Add(enabled);
  menu.DropDownItems.Add(MenuItem("設定・診断…",ShowEnhancementDialog,"Ctrl+Shift+Q"));
  menu.DropDownItems.Add(split);
  var presetsMenu=MenuItem("プリセット",null,null);
  // Presets replace the quality values but keep the current split, split position and diagnostics
  // state.
  foreach (var p in EnhancementSettings.Presets.Where(p=>p!="カスタム")) { string preset=p;
   var item=MenuItem(preset,delegate {
    var value=EnhancementSettings.FromPreset(preset);
    value.Split=enhancement.Split;value.SplitPosition=enhancement.SplitPosition;value.Diagnostics=enhancement.Diagnostics;ChangeEnhancement(value);
   },null);
   presetsMenu.DropDownItems.Add(item);
  }
  menu.DropDownItems.Add(presetsMenu);
  menu.DropDownItems.Add(MenuItem("この設定を全画面へ適用",delegate{if(host!=null)host.ApplyEnhancementToAll(enhancement);},null));
  menu.DropDownItems.Add(MenuItem("起動時のデフォルトとして保存",delegate{ActTask(SaveEnhancementDefaultAsync);},null));
  // Check marks are refreshed on each opening, since settings can change from keys, the dialog, or
  // another window.
  menu.DropDownOpening+=delegate {
   enabled.Checked=enhancement.Enabled;split.Checked=enhancement.Split;
   foreach (ToolStripMenuItem item in presetsMenu.DropDownItems)item.Checked=item.Text==enhancement.Preset;
  };
  return menu;
 }

 private void ToggleEnhancement(){enhancement.Enabled=!enhancement.Enabled;QueueEnhancement();ShowStatus(enhancement.Enabled?"画質改善 ON（F8で切替）":"画質改善 OFF。アップスケーリング設定は維持します。",false);}

 private void ToggleEnhancementSplit(){enhancement.Split=!enhancement.Split;QueueEnhancement();ShowStatus(enhancement.Split?"左はBilinear基準、右は現在の画質。境界をドラッグすると幅を変更できます。":"左右比較を終了しました。",false);}

 private bool HandleEnhancementKey(Forms.Keys keyData) {
  if(keyData==Forms.Keys.F8){ToggleEnhancement();return true;}
  if(keyData==Forms.Keys.F9){ToggleEnhancementSplit();return true;}
  // Ctrl+Shift+Q and F10 both open the dialog; returning true marks the key as handled.
  if(keyData==(Forms.Keys.Control|Forms.Keys.Shift|Forms.Keys.Q)||keyData==Forms.Keys.F10){ShowEnhancementDialog();return true;}
  return false;
 }

 internal void ChangeEnhancement(EnhancementSettings value) {
  // A null value resets to defaults. Cloning keeps the caller's object separate from the live
  // settings.
  enhancement=(value??new EnhancementSettings()).Clone();enhancement.Validate();QueueEnhancement();
 }

 private void QueueEnhancement() {
  if(closing||tileClosing||IsDisposed||enhancementDebounce==null)return;
  enhancement.Validate();enhancementDirty=true;
  // The comparison overlay updates immediately without waiting for the debounce; SplitPosition is
  // a percentage, so 35 becomes 0.35.
  if(tileInput!=null&&!tileInput.IsDisposed){tileInput.ComparisonEnabled=enhancement.Split;tileInput.ComparisonSplit=enhancement.SplitPosition/100.0;}
  // A running timer is not restarted, so a burst of edits is sent at most 100 ms after the first
  // one.
  if(!enhancementDebounce.Enabled)enhancementDebounce.Start();
  if(enhancementDialog!=null&&!enhancementDialog.IsDisposed)enhancementDialog.SetValue(enhancement);
 }

 private async Task ApplyEnhancementAsync() {
  if(enhancementApplying||closing||tileClosing||IsDisposed)return;
  enhancementApplying=true;
  try {
   // Looping while dirty means edits made during the await are sent in a later pass instead of
   // being lost.
   while(enhancementDirty&&!closing&&!tileClosing&&!IsDisposed) {
    enhancementDirty=false;var target=player;if(target==null||!target.IsConnected)return;
    var snapshot=enhancement.Clone();
    await target.CommandAsync("script-message-to","enhancement","configure",enhancementJson.Serialize(snapshot));
    // The player changed mid-send, so the settings are marked dirty again for the new player.
    if(!ReferenceEquals(target,player)){enhancementDirty=true;return;}
   }
  } catch(Exception ex){if(!closing&&!tileClosing)ShowStatus("画質改善設定の送信に失敗: "+ex.Message,true);}
  finally {enhancementApplying=false;}
 }

 private void ConfigureEnhancementInput() {
  if(tileInput==null)return;
  tileInput.ComparisonEnabled=enhancement.Split;tileInput.ComparisonSplit=enhancement.SplitPosition/100.0;
  // Converts the dragged fraction back to a whole percent, for example 0.347 becomes 35.
  tileInput.ComparisonChanged+=fraction=>{enhancement.SplitPosition=(int)Math.Round(fraction*100.0);QueueEnhancement();};
 }

 private async Task SaveEnhancementDefaultAsync() {
  var value=enhancement.ForDefault();
  // The store write runs off the UI thread, and the in-memory default changes only if the write
  // succeeds.
  bool saved=await Task.Run(()=>store.Update(s=>s.EnhancementDefault=value));
  if(closing||IsDisposed)return;
  if(saved){settings.EnhancementDefault=value;ShowStatus("画質改善のデフォルトを保存しました。新しい動画画面・次回起動から適用します。",false);}
  else ShowStatus("画質改善設定を保存できませんでした: "+store.LastError,true);
 }

 private void ShowEnhancementDialog() {
  if(closing||tileClosing)return;
  // Only one dialog exists; a second request just brings it forward.
  if(enhancementDialog!=null&&!enhancementDialog.IsDisposed){enhancementDialog.Activate();return;}
  // Diagnostics are turned on while the dialog is open and off again when it closes.
  enhancement.Diagnostics=true;QueueEnhancement();
  enhancementDialog=new EnhancementDialog(enhancement,ChangeEnhancement,()=>ActTask(SaveEnhancementDefaultAsync),delegate{if(host!=null)host.ApplyEnhancementToAll(enhancement);},GetEnhancementStatusAsync);
  enhancementDialog.FormClosed+=delegate {enhancement.Diagnostics=false;enhancementDialog=null;QueueEnhancement();};
  enhancementDialog.Show(DialogOwner);
 }

 private async Task<Dictionary<string,object>> GetEnhancementStatusAsync() {
  var target=player;if(target==null||!target.IsConnected)return null;
  // Any failure, or a value that is not a dictionary, becomes null.
  try{return await target.CommandAsync("get_property","user-data/valviria-quality") as Dictionary<string,object>;}catch{return null;}
 }

 internal int GroupGeneration {get{return loadGeneration;}}
 /// <summary>
 /// Group controls act only when the loaded file is the one from the current load generation and
 /// the player is connected.
 /// </summary>
 internal bool CanUseGroupControls {get{return !closing&&!tileClosing&&!IsDisposed&&mediaLoaded&&loadedGeneration==loadGeneration&&player!=null&&player.IsConnected;}}
 internal bool IsGroupTargetCurrent(int generation) {return CanUseGroupControls&&generation==loadGeneration;}

 /// <summary>
 /// Returns null when the target has changed; otherwise playing means neither paused nor at end of
 /// file.
 /// </summary>
 internal async Task<bool?> ReadGroupPlayingAsync(int generation) {
  await FinishTimelineScrubAsync();
  if(!IsGroupTargetCurrent(generation))return null;
  var reads=await Task.WhenAll(Get("pause"),Get("eof-reached"));
  if(!IsGroupTargetCurrent(generation))return null;
  return !Bool(reads[0])&&!Bool(reads[1]);
 }

 /// <summary>
 /// Returns false as soon as any await leaves the target stale, so callers can tell an applied
 /// change from a dropped one.
 /// </summary>
 internal async Task<bool> SetGroupPausedAsync(int generation,bool targetPaused) {
  await FinishTimelineScrubAsync();
  if(!IsGroupTargetCurrent(generation))return false;
  if(!targetPaused) {
   bool finished=Bool(await Get("eof-reached"));
   if(!IsGroupTargetCurrent(generation))return false;
   if(finished) {
    // Resuming at the end restarts from the loop's A point when looping with A set, otherwise from
    // 0.
    await SeekAsync(loopEnabled&&range.A.HasValue?range.A.Value:0);
    if(!IsGroupTargetCurrent(generation))return false;
   }
  }
  await Set("pause",targetPaused);
  if(!IsGroupTargetCurrent(generation))return false;
  paused=targetPaused;lastActivity=DateTime.UtcNow;
  UpdatePlaybackPowerState();
  RefreshControls();
  return true;
 }
}
}
