/*
 * Lets the user edit video enhancement settings through a dialog. Each checkbox, trackbar and
 * combo box is keyed by an EnhancementSettings property name, and every user change goes through
 * Edit. Edit writes the property by reflection, marks the preset custom where needed, clamps the
 * values and passes a clone to the change callback. SetValue goes the other way, pushing a
 * settings object into every control while the syncing flag stops those writes from reaching Edit.
 * A one-second timer polls the status callback for diagnostics text and per-feature reasons that
 * disable checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenneLia {
internal sealed class EnhancementDialog : Form {
  /// <summary>
  /// Working copy of the settings. A preset choice or SetValue replaces it as a whole, and callers
  /// only ever receive clones, so later edits here never alter an object already handed out.
  /// </summary>
  private EnhancementSettings value;
  private readonly Action<EnhancementSettings> changed;
  private readonly Func<Task<Dictionary<string,object>>> readStatus;
  /// <summary>
  /// syncing is true while SetValue writes controls, so the change events it triggers do not call
  /// Edit or the preset handler. querying stops a timer tick from starting a second status read
  /// while an earlier await is still pending.
  /// </summary>
  private bool syncing, querying;
  /// <summary>
  /// Keys in these maps must be exact EnhancementSettings property names, because Edit and SetValue
  /// pass them straight to GetProperty.
  /// </summary>
  private readonly Dictionary<string,CheckBox> checks = new Dictionary<string,CheckBox>();
  private readonly Dictionary<string,TrackBar> sliders = new Dictionary<string,TrackBar>();
  private readonly Dictionary<string,Label> numbers = new Dictionary<string,Label>();
  private readonly Dictionary<string,ComboBox> choices = new Dictionary<string,ComboBox>();
  /// <summary>
  /// Base tooltip text is kept per checkbox so the capability refresh can rebuild each tooltip from
  /// it plus the current reason, rather than appending to the old text.
  /// </summary>
  private readonly Dictionary<string,string> explanations = new Dictionary<string,string>();
  private readonly ToolTip tips = new ToolTip { AutoPopDelay = 18000, InitialDelay = 250 };
  /// <summary>
  /// This is the Windows Forms timer, so Tick runs on the UI thread and its handler may touch
  /// controls directly.
  /// </summary>
  private readonly Timer poll = new Timer { Interval = 1000 };
  private readonly ComboBox preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
  private readonly TextBox diagnostics = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false };

  public EnhancementDialog(EnhancementSettings initial, Action<EnhancementSettings> onChange, Action saveDefault, Action applyAll, Func<Task<Dictionary<string,object>>> read) {
    // The initial settings are cloned so edits never write into the caller's object. SetValue
    // below clones again when filling the controls.
    value = initial.Clone(); changed = onChange; readStatus = read;
    Text = "画質改善 — ZenneLia"; StartPosition = FormStartPosition.CenterParent; Font = new Font("Yu Gothic UI", 9F);
    AutoScaleMode = AutoScaleMode.Dpi;
    ClientSize = new Size(730, 760); MinimumSize = new Size(620, 540);
    BackColor = Theme.Background; ForeColor = Theme.Text;
    // Four rows: the toolbar sizes to its content, the tabs take all remaining height, diagnostics
    // get a fixed 165 pixels and the buttons size to content.
    var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(10) };
    root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 165)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    Controls.Add(root);
    var top = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
    top.Controls.Add(AddCheck("Enabled", "画質改善 ON（F8）", "元ファイルは変更しません。拡大方式とは独立した設定です。"));
    // Preset items are the Presets array itself, so SetValue can select the current preset by its
    // name string.
    preset.Items.AddRange(EnhancementSettings.Presets); top.Controls.Add(preset);
    top.Controls.Add(AddCheck("Split", "左右比較（F9）", "同じフレーム全体を左右に表示します。左はBilinear基準、右は選択中の拡大縮小とGPUフィルタ。HDR変換・色差補間・RTX VSR・時間軸処理は両側共通です。"));
    root.Controls.Add(top,0,0);
    var tabs = new TabControl { Dock = DockStyle.Fill }; root.Controls.Add(tabs,0,1);
    var noise=Page(tabs,"ノイズ・AI");
    Row(noise,"Spatial","Spatial Denoise","3×3エッジ保持型バイラテラルフィルタ。GPU上で単一フレームのノイズを弱めます。","SpatialStrength");
    Row(noise,"Temporal","Temporal Denoise","GPU履歴画像と現在フレームを比較。動き・シーン切替を検出し、近傍範囲で履歴をクランプ。シーク時は履歴を破棄します。未来フレームは使わない低遅延方式です。","TemporalStrength");
    Row(noise,"Deblock","Deblocking","8ピクセル境界の弱い不連続を、輪郭を保護しながら軽減します。","DeblockStrength");
    Row(noise,"Deband","Debanding","低勾配領域に限定したGPU平滑化。原画の細い線や模様を保護します。","DebandStrength");
    Slider(noise,"DebandThreshold","Debanding しきい値",0,100); Slider(noise,"Dither","Debanding ディザ量",0,100);
    Row(noise,"Ai","AI Artifact Removal（アニメ向け）","Anime4K Restore CNN Soft Mの学習済み重みをGPUで実行。解像度は変えません。SDRアニメ向けで実写の万能な復元ではありません。HDR・RTX VSR併用時は二重処理を避けて無効になります。","AiStrength");
    var sharp=Page(tabs,"鮮明化");
    Row(sharp,"Sharpen","Sharpen","局所コントラスト適応型シャープニング。近傍の最小・最大値でオーバーシュートを抑制します。AMD CASそのものではありません。","SharpenStrength");
    Row(sharp,"Deblur","Deblur","ガウシアンPSFを仮定した2反復の正則化Richardson–Lucy逆畳み込み。単なる輪郭強調ではなく、ぼけの逆問題を近似します。大きな手ぶれは復元できません。","DeblurStrength");
    Row(sharp,"Dehalo","Dehalo","近傍の極値とエッジ勾配に基づき、輪郭付近のオーバーシュート・リンギングを抑えます。","DehaloStrength");
    var color=Page(tabs,"色・HDR");
    color.Controls.Add(AddCheck("Color","色調整（SDR）","明るさ・コントラスト・彩度・ガンマ・色温度をGPUで処理。HDR信号を誤補正しないよう、HDR入力では無効化します。"));
    Slider(color,"Brightness","明るさ",-100,100); Slider(color,"Contrast","コントラスト",-100,100); Slider(color,"Saturation","彩度",-100,100); Slider(color,"Gamma","ガンマ",-100,100); Slider(color,"Temperature","色温度（寒色 ↔ 暖色）",-100,100);
    color.Controls.Add(AddCheck("ToneMap","HDR → SDR トーンマッピング","mpv/libplaceboでHDRの転送関数・色域・輝度メタデータを利用してBT.709へ変換します。SDR入力ではこの処理を要求しません。"));
    Slider(color,"SdrPeak","SDR出力ピーク（nit）",80,300);
    Row(color,"Chroma","Chroma Upsampling","色差面にEWA Lanczos補間を使用し、リンギング抑制を調整します。映像本体の拡大方式は変えません。","ChromaStrength");
    var time=Page(tabs,"時間軸・比較");
    time.Controls.Add(AddCheck("Deinterlace","Deinterlace","D3D11処理を優先。自動ではインターレースとタグ付けされたフレームだけ処理。CPUフォールバックは明示的に許可した場合のみです。"));
    Choice(time,"DeinterlaceMode","判定",new[] {"自動（フレームのフラグ）","強制（全フレーム）"});
    time.Controls.Add(AddCheck("CpuDeinterlaceFallback","CPU解除へのフォールバックを許可","GPU非対応時にbwdifを使用します。HWデコードからのコピーが発生し得ます。"));
    time.Controls.Add(AddCheck("Interpolate","Frame Interpolation","GPU時間補間は表示リフレッシュレートへの時間再サンプリングで、光学フローではありません。CPUモードはFFmpegの動き補償で、高負荷・コピー増加があります。"));
    Choice(time,"InterpolationMode","補間方式",new[] {"GPU時間補間（非動き補償）","CPU動き補償（高負荷・任意）"});
    Slider(time,"InterpolationFps","CPU補間の出力fps",24,120);
    time.Controls.Add(AddCheck("AutoFallback","負荷超過・補間失敗時は通常再生へ戻す","連続した大きな映像遅延やドロップ増加を検出した場合、補間を停止して音声同期を優先します。"));
    Slider(time,"SplitPosition","比較境界（映像上でもドラッグ可）",2,98);
    diagnostics.BackColor=Theme.Surface; diagnostics.ForeColor=Theme.Text; diagnostics.Font=new Font("Consolas",9); root.Controls.Add(diagnostics,0,2);
    var bottom=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};
    var save=new Button{Text="デフォルトに保存",AutoSize=true}; save.Click += delegate{ saveDefault(); }; bottom.Controls.Add(save);
    var all=new Button{Text="同じ窓の全動画へ適用",AutoSize=true}; all.Click += delegate{ applyAll(); }; bottom.Controls.Add(all);
    var close=new Button{Text="閉じる",AutoSize=true}; close.Click += delegate{ Close(); }; bottom.Controls.Add(close);
    root.Controls.Add(bottom,0,3);
    // Choosing a named preset rebuilds the settings from scratch but carries over Split and
    // SplitPosition, so the comparison view is not reset. "カスタム" is ignored because FromPreset has
    // no values for it. SetValue then refreshes the controls under syncing, so exactly one change
    // notification is sent.
    preset.SelectedIndexChanged += delegate {
      if(syncing || preset.SelectedItem==null) return; string name=Convert.ToString(preset.SelectedItem);
      if(name=="カスタム") return; bool split=value.Split; int pos=value.SplitPosition; value=EnhancementSettings.FromPreset(name); value.SplitPosition=pos; value.Split=split; value.Diagnostics=true; SetValue(value); changed(value.Clone());
    };
    // Runs after all controls and handlers exist, and under syncing, so filling in the initial
    // values sends no change notification.
    SetValue(initial);
    poll.Tick += async delegate { await RefreshStatusAsync(); };
    // Polling starts only once the form is shown, with an immediate first read so the diagnostics
    // box is not empty for the first second.
    Shown += async delegate { poll.Start(); await RefreshStatusAsync(); };
    FormClosed += delegate { poll.Stop(); poll.Dispose(); tips.Dispose(); };
  }

  private FlowLayoutPanel Page(TabControl tabs, string title) {
    var tab=new TabPage(title){BackColor=Theme.Background,ForeColor=Theme.Text};
    var panel=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Dock=DockStyle.Fill,Padding=new Padding(8)};
    tab.Controls.Add(panel); tabs.TabPages.Add(tab); return panel;
  }
  /// <summary>
  /// Add throws if the same key is used twice, so each property can have only one checkbox. The
  /// explanation indexer just overwrites.
  /// </summary>
  private CheckBox AddCheck(string key,string title,string explanation) {
    var check=new CheckBox{Text=title,AutoSize=true,Margin=new Padding(3,7,3,4)}; checks.Add(key,check); explanations[key]=explanation; tips.SetToolTip(check,explanation);
    check.CheckedChanged += delegate { Edit(key,check.Checked); }; return check;
  }
  /// <summary>
  /// The strength slider's 0–100 range matches the range Validate clamps these strength properties
  /// to.
  /// </summary>
  private void Row(FlowLayoutPanel parent,string key,string title,string explanation,string strength) { parent.Controls.Add(AddCheck(key,title,explanation)); Slider(parent,strength,"強度",0,100); }
  private void Slider(FlowLayoutPanel parent,string key,string title,int min,int max) {
    var row=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(12,0,0,3)};
    row.Controls.Add(new Label{Text=title,Width=200,Height=26,TextAlign=ContentAlignment.MiddleLeft});
    var track=new TrackBar{Minimum=min,Maximum=max,Width=290,Height=28,AutoSize=false,TickStyle=TickStyle.None,SmallChange=1,LargeChange=10};
    var number=new Label{Width=45,Height=26,TextAlign=ContentAlignment.MiddleRight,Text=track.Value.ToString(CultureInfo.InvariantCulture)}; sliders.Add(key,track); numbers.Add(key,number); row.Controls.Add(track); row.Controls.Add(number); parent.Controls.Add(row);
    // The number label updates even during SetValue; only the Edit call is suppressed by syncing.
    track.ValueChanged += delegate { number.Text=track.Value.ToString(CultureInfo.InvariantCulture); Edit(key,track.Value); };
  }
  private void Choice(FlowLayoutPanel parent,string key,string title,string[] items) {
    var row=new FlowLayoutPanel{AutoSize=true,WrapContents=false};
    row.Controls.Add(new Label{Text=title,Width=200,Height=28});
    var combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=320}; combo.Items.AddRange(items); choices[key]=combo;
    row.Controls.Add(combo); parent.Controls.Add(row);
    // No selection gives index −1, which becomes 0 so the property is never set to an out-of-range
    // mode.
    combo.SelectedIndexChanged += delegate { Edit(key,Math.Max(0,combo.SelectedIndex)); };
  }
  /// <summary>
  /// The boxed value must match the property type (bool from checkboxes, int from sliders and
  /// combos) or the reflective SetValue throws. Split, SplitPosition and Enabled do not change what
  /// the filters do, so they leave the preset name alone; any other edit turns it into "カスタム".
  /// Diagnostics is forced on for edits made in the dialog.
  /// </summary>
  private void Edit(string key,object setting) {
    if(syncing) return; typeof(EnhancementSettings).GetProperty(key).SetValue(value,setting,null);
    if(key!="SplitPosition"&&key!="Split"&&key!="Enabled") value.Preset="カスタム";
    value.Diagnostics=true; value.Validate(); changed(value.Clone());
  }
  /// <summary>
  /// Lets the owner push new settings into the dialog. Validate runs before the controls are
  /// written, because TrackBar.Value throws for values outside Minimum–Maximum. Both mode combos
  /// have exactly two items, which matches the 0–1 clamp.
  /// </summary>
  internal void SetValue(EnhancementSettings settings) {
    if(IsDisposed) return; syncing=true;
    try {
      value=settings.Clone(); value.Validate();
      // The unboxing casts need every checked key to be a bool property and every slider or combo
      // key to be an int property.
      foreach(KeyValuePair<string,CheckBox> item in checks) item.Value.Checked=(bool)typeof(EnhancementSettings).GetProperty(item.Key).GetValue(value,null);
      foreach(KeyValuePair<string,TrackBar> item in sliders) item.Value.Value=(int)typeof(EnhancementSettings).GetProperty(item.Key).GetValue(value,null);
      foreach(KeyValuePair<string,ComboBox> item in choices) item.Value.SelectedIndex=(int)typeof(EnhancementSettings).GetProperty(item.Key).GetValue(value,null);
      preset.SelectedItem=value.Preset;
    } finally { syncing=false; }
  }
  private async Task RefreshStatusAsync() {
    if(querying || IsDisposed) return; querying=true;
    try {
      // After the await the form may already be closed, so disposal is checked again before any
      // control is touched.
      var status=await readStatus(); if(IsDisposed) return; object raw;
      string text=status!=null && status.TryGetValue("text",out raw) ? Convert.ToString(raw) : "再生エンジンの診断を待っています。";
      // Line endings become platform newlines so the multiline box breaks lines. For example
      // "a\rb\r\nc" becomes "a\nb\nc" and then uses Environment.NewLine. Text is assigned only
      // when it differs, so the box is not rewritten every second.
      text=(text??"").Replace("\r\n","\n").Replace("\r","\n").Replace("\n",Environment.NewLine);
      if(diagnostics.Text!=text) diagnostics.Text=text;
      // Each capability value is a reason text. Null or empty means the feature is available;
      // anything else disables the checkbox and is added to its tooltip. Keys with no matching
      // checkbox are skipped. A disabled checkbox keeps its checked state.
      Dictionary<string,object> caps=status!=null && status.TryGetValue("capabilities",out raw) ? raw as Dictionary<string,object> : null;
      if(caps!=null) foreach(KeyValuePair<string,object> item in caps) {
        CheckBox check; if(!checks.TryGetValue(item.Key,out check)) continue;
        string reason=Convert.ToString(item.Value); check.Enabled=string.IsNullOrEmpty(reason);
        tips.SetToolTip(check,explanations[item.Key]+(string.IsNullOrEmpty(reason)?"":"\n\n現在は使用不可: "+reason));
      }
    } catch(Exception exception) { if(!IsDisposed) diagnostics.Text="診断取得に失敗: "+exception.Message; }
    finally { querying=false; }
  }
}
public sealed class EnhancementSettings {
  /// <summary>
  /// These strings are the preset names Validate accepts. "カスタム" marks settings that were edited by
  /// hand.
  /// </summary>
  public static readonly string[] Presets=new[] {"オフ","自然","高精細","古い動画","アニメ","AI高画質","カスタム"};
  public string Preset { get; set; } = "オフ"; public bool Enabled { get; set; }
  public bool Spatial { get; set; } public int SpatialStrength { get; set; } = 20;
  public bool Temporal { get; set; } public int TemporalStrength { get; set; } = 30;
  public bool Deblock { get; set; } public int DeblockStrength { get; set; } = 25;
  public bool Deband { get; set; } public int DebandStrength { get; set; } = 30; public int DebandThreshold { get; set; } = 25; public int Dither { get; set; } = 20;
  public bool Ai { get; set; } public int AiStrength { get; set; } = 35;
  public bool Sharpen { get; set; } public int SharpenStrength { get; set; } = 20;
  public bool Deblur { get; set; } public int DeblurStrength { get; set; } = 25;
  public bool Dehalo { get; set; } public int DehaloStrength { get; set; } = 25;
  public bool Color { get; set; } public int Brightness { get; set; }
  public int Contrast { get; set; }
  public int Saturation { get; set; }
  public int Gamma { get; set; }
  public int Temperature { get; set; }
  public bool ToneMap { get; set; } public int SdrPeak { get; set; } = 100;
  public bool Chroma { get; set; } public int ChromaStrength { get; set; } = 70;
  public bool Deinterlace { get; set; } public int DeinterlaceMode { get; set; }
          public bool CpuDeinterlaceFallback { get; set; }
  public bool Interpolate { get; set; } public int InterpolationMode { get; set; }
            public int InterpolationFps { get; set; } = 60;
  public bool Split { get; set; } public int SplitPosition { get; set; } = 50; public bool AutoFallback { get; set; } = true; public bool Diagnostics { get; set; }
  /// <summary>
  /// Every property is a bool, int or string, so a memberwise copy is fully independent of the
  /// original.
  /// </summary>
  public EnhancementSettings Clone() { return (EnhancementSettings)MemberwiseClone();} 
  private static int Clamp(int value,int minimum,int maximum) { return Math.Max(minimum,Math.Min(maximum,value));} 
  public void Validate() {
    // Clamps each strength property to 0–100 by reflection, so for example 130 becomes 100 and −5
    // becomes 0. Boolean switches are left unchanged.
    foreach(string key in new[] {"SpatialStrength","TemporalStrength","DeblockStrength","DebandStrength","DebandThreshold","Dither","AiStrength","SharpenStrength","DeblurStrength","DehaloStrength","ChromaStrength"}) { PropertyInfo p=GetType().GetProperty(key); p.SetValue(this,Clamp((int)p.GetValue(this,null),0,100),null); }
    // These ranges match the sliders built in the dialog. For example, SdrPeak 50 becomes 80.
    Brightness=Clamp(Brightness,-100,100); Contrast=Clamp(Contrast,-100,100); Saturation=Clamp(Saturation,-100,100); Gamma=Clamp(Gamma,-100,100); Temperature=Clamp(Temperature,-100,100); SdrPeak=Clamp(SdrPeak,80,300); SplitPosition=Clamp(SplitPosition,2,98);
    DeinterlaceMode=Clamp(DeinterlaceMode,0,1); InterpolationMode=Clamp(InterpolationMode,0,1); InterpolationFps=Clamp(InterpolationFps,24,120);
    // Any name that is not in Presets, including null, is turned into "カスタム".
    if(Array.IndexOf(Presets,Preset)<0) Preset="カスタム";
  }
  /// <summary>
  /// Leaves out the comparison view and the diagnostics flag, so a saved default never starts in
  /// split mode with diagnostics on.
  /// </summary>
  public EnhancementSettings ForDefault() { var clone=Clone(); clone.Split=false; clone.Diagnostics=false; clone.Validate(); return clone; }
  /// <summary>
  /// Starts from the property defaults, then turns on the named filters. Enabled is true for every
  /// name except "オフ", so an unknown name or "カスタム" gives enabled settings with every filter off.
  /// For example, "高精細" also turns on Chroma at its default strength of 70.
  /// </summary>
  public static EnhancementSettings FromPreset(string name) {
    var settings=new EnhancementSettings{Preset=name,Enabled=name!="オフ"};
    switch(name) {
      case "自然": settings.Spatial=true; settings.SpatialStrength=12; settings.Sharpen=true; settings.SharpenStrength=12; break;
      case "高精細": settings.Sharpen=true; settings.SharpenStrength=35; settings.Dehalo=true; settings.DehaloStrength=15; settings.Chroma=true; break;
      case "古い動画": settings.Spatial=settings.Temporal=settings.Deblock=settings.Deband=true; settings.SpatialStrength=25; settings.TemporalStrength=35; settings.DeblockStrength=30; settings.DebandStrength=30; break;
      case "アニメ": settings.Deband=settings.Dehalo=settings.Chroma=true; settings.DebandStrength=35; settings.DehaloStrength=15; break;
      case "AI高画質": settings.Ai=settings.Dehalo=true; settings.AiStrength=35; settings.DehaloStrength=10; break;
    }
    // The preset values are already in range, so this mainly keeps the name check: an unknown name
    // is stored as "カスタム".
    settings.Validate(); return settings;
  }
}
}
