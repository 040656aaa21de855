/*
 * Hosts a non-modal window that sets the videos open in the host player side by side against one
 * chosen reference video. Each video gets a time offset, such that video time = reference time +
 * offset. A 250 ms timer pulls fresh media state from the host and rebuilds or updates the table.
 * Seek and playback buttons run one at a time through RunOperation under a cancellable token.
 * Quality measurement runs separately, one candidate after another, and stale results are dropped
 * by comparing a captured version number.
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

namespace ZenneLia {
/// <summary>複数動画の同時操作と対応点補正を、非モーダルな一つの専用画面に集約します。</summary>
internal sealed class ComparisonWindow : Form {
	/// <summary>
	/// Per-player table entry, keyed by the host's player object; ToString returns the title so the
	/// reference combo box can list Row objects directly.
	/// </summary>
	private sealed class Row {
		internal ComparisonMediaState State;
		/// <summary>
		/// Seconds added to the reference time to reach this video's matching moment; the reference
		/// row is kept at 0 by re-basing every offset when the reference changes.
		/// </summary>
		internal double Offset;
		/// <summary>
		/// Latest measurement for this row, or null; InvalidateQuality clears it together with
		/// QualityError whenever timing or settings change.
		/// </summary>
		internal VideoQualityResult Quality;
		internal string QualityError;
		internal DataGridViewRow View;
		public override string ToString(){ return State.Title; }
	}
	private readonly MultiPlayerForm host;
	private readonly Dictionary<MainForm,Row> rows=new Dictionary<MainForm,Row>();
	/// <summary>
	/// Successful measurements kept for CSV export, trimmed oldest-first to 500 entries in
	/// RunQuality.
	/// </summary>
	private readonly List<VideoQualityResult> history=new List<VideoQualityResult>();
	private readonly ComboBox reference, qualitySize;
	private readonly TextBox time, detail;
	private readonly DataGridView grid;
	private readonly Label status, qualityStatus, rangeHint;
	private readonly CheckBox continuous,assume709;
	private readonly Button measure,cancel,export;
	private readonly VideoQualityService qualityService=new VideoQualityService();
	/// <summary>
	/// Cancelled when the window closes; operation and measurement tokens are linked to it so
	/// closing stops both.
	/// </summary>
	private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
	/// <summary>
	/// Non-null only while the matching busy flag is set; each is disposed and nulled in the
	/// finally block of its runner.
	/// </summary>
	private CancellationTokenSource operation, measurement;
	private readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=250};
	/// <summary>
	/// Seek/playback buttons, the time box and the reference combo; UpdateButtons disables all of
	/// them while an operation runs.
	/// </summary>
	private readonly List<Control> operationControls=new List<Control>();
	private Row referenceRow;
	/// <summary>
	/// refreshing suppresses ReferenceChanged and offset validation while RefreshMedia reloads the
	/// combo box; windowClosing stops late async continuations from touching disposed controls.
	/// </summary>
	private bool refreshing, operationBusy, measurementBusy, windowClosing;
	/// <summary>
	/// Incremented by InvalidateQuality; a measurement captures it at start and throws away its
	/// results if it has moved on.
	/// </summary>
	private int qualityVersion;
	/// <summary>
	/// Earliest UTC time the timer may start another continuous measurement; MinValue means start
	/// at the next tick.
	/// </summary>
	private DateTime nextMeasurement;
	internal ComparisonWindow(MultiPlayerForm owner) {
		host=owner; Text="ZenneLia — 動画テスト"; BackColor=Theme.Background; ForeColor=Theme.Text;
		Font=new Font("Yu Gothic UI",9.25F);
		AutoScaleDimensions=new SizeF(96F,96F);AutoScaleMode=AutoScaleMode.Dpi;
		ClientSize=new Size(1100,650);MinimumSize=new Size(780,600);StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;
		var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Padding=new Padding(12)};
		root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
		// Seven rows: header, operation buttons, status, the grid (takes remaining height),
		// quality controls, a fixed 105 px detail box, and the quality note.
		root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100F));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Absolute,105F));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		Controls.Add(root);
		var header=Flow(); header.Controls.Add(Caption("基準動画", 70));
		reference=Combo(430); reference.AccessibleName="比較の基準動画"; header.Controls.Add(reference);
		rangeHint=Caption("ローカルの有限動画を2本以上開いてください。",500); header.Controls.Add(rangeHint);
		root.Controls.Add(header,0,0);
		var operations=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=1,RowCount=2,Margin=Padding.Empty};
		operations.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F)); operations.RowStyles.Add(new RowStyle(SizeType.AutoSize)); operations.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		var seekRow=Flow(); seekRow.Controls.Add(Caption("基準時刻", 70));
		time=new TextBox{Text="00:00:00.000",Width=130,BackColor=Theme.Raised,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(3,7,7,3),AccessibleName="全動画の移動先の基準時刻"}; seekRow.Controls.Add(time); operationControls.Add(time);
		AddAction(seekRow,"先頭へ揃える",118,delegate{return AlignAsync("start",false);});
		AddAction(seekRow,"時刻へ揃える",118,delegate{return AlignAsync("time",false);});
		AddAction(seekRow,"揃えて再生",116,delegate{return AlignAsync("time",true);},true);
		AddAction(seekRow,"基準の現在位置へ",140,delegate{return AlignAsync("reference",false);});
		operations.Controls.Add(seekRow,0,0);
		var playRow=Flow();
		AddAction(playRow,"全再生",90,delegate{return PlaybackAsync(false);});
		AddAction(playRow,"全一時停止",108,delegate{return PlaybackAsync(true);});
		AddAction(playRow,"1フレーム前へ揃える",166,delegate{return AlignAsync("previous-frame",false);});
		AddAction(playRow,"1フレーム後へ揃える",166,delegate{return AlignAsync("next-frame",false);});
		AddAction(playRow,"現在位置を対応点にする",184,CaptureOffsetsAsync);
		cancel=Theme.Button("中止",delegate{CancelWork();},false);cancel.Width=82;cancel.Enabled=false;playRow.Controls.Add(cancel);
		operations.Controls.Add(playRow,0,1);
		root.Controls.Add(operations,0,1);
		// Caps both flow rows at the panel width so their buttons wrap instead of overflowing;
		// Math.Max keeps the width at least 1 while the panel has no size.
		operations.SizeChanged+=delegate{ seekRow.MaximumSize=new Size(Math.Max(1, operations.ClientSize.Width),0); playRow.MaximumSize=new Size(Math.Max(1, operations.ClientSize.Width),0); };
		status=new Label{AutoSize=true,ForeColor=Theme.Muted,Margin=new Padding(3,5,3,9),Text="揃える操作は全て一時停止 → シーク完了待ち → 一斉開始。ABは一時解除、速度は1倍にします。"};
		root.Controls.Add(status,0,2);
		grid=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Theme.Surface,BorderStyle=BorderStyle.None,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,EnableHeadersVisualStyles=false,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None,RowTemplate={Height=30},GridColor=Theme.Border,EditMode=DataGridViewEditMode.EditOnEnter,AccessibleName="動画の時刻補正と品質比較結果"};
		grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Theme.Surface,ForeColor=Theme.Text,SelectionBackColor=Theme.Raised,SelectionForeColor=Theme.Text,Font=Font};
		grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Theme.Raised,ForeColor=Theme.Text,Font=Font};
		string[] headers={"動画","補正（秒）","再生位置","基準との差","区間VMAF","SSIM","PSNR (dB)","基準の測定区間"}; int[] widths={225,90,112,100,92,90,100,160};
		// Only column 1 (the offset) is editable; UpdateButtons reapplies this rule after every
		// toggle of grid.ReadOnly.
		for(int i=0;i<headers.Length;i++) grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=headers[i],Width=widths[i],ReadOnly=i!=1,SortMode=DataGridViewColumnSortMode.NotSortable});
		// DataError is silenced because offset input is already checked in ValidateOffset and
		// re-parsed in OffsetChanged.
		grid.CellValidating+=ValidateOffset; grid.CellEndEdit+=OffsetChanged; grid.SelectionChanged+=delegate{RefreshDetail();}; grid.DataError+=delegate(object sender,DataGridViewDataErrorEventArgs e){ e.ThrowException=false; };
		root.Controls.Add(grid,0,3);
		var qualityRow=Flow();
		measure=Theme.Button("現在位置を測定",delegate{RunQuality();},false); measure.Width=132; qualityRow.Controls.Add(measure);
		continuous=new CheckBox{Text="連続サンプル測定（遅延）",AutoSize=true,ForeColor=Theme.Text,Margin=new Padding(10,10,12,3)}; qualityRow.Controls.Add(continuous);
		qualitySize=Combo(143); qualitySize.Items.AddRange(new object[]{"軽量・最大1080p","基準の解像度"}); qualitySize.SelectedIndex=0; qualityRow.Controls.Add(qualitySize);
		assume709=new CheckBox{Text="色タグ不明をBT.709 SDRと仮定",AutoSize=true,ForeColor=Theme.Text,Margin=new Padding(10,10,12,3)}; qualityRow.Controls.Add(assume709);
		export=Theme.Button("測定CSVを保存",delegate{ExportResults();},false); export.Width=126; export.Enabled=false; qualityRow.Controls.Add(export);
		root.Controls.Add(qualityRow,0,4);
		detail=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,BackColor=Theme.Surface,ForeColor=Theme.Muted,BorderStyle=BorderStyle.FixedSingle,AccessibleName="測定条件と結果の詳細"};
		root.Controls.Add(detail,0,5);
		qualityStatus=new Label{AutoSize=true,ForeColor=Theme.Muted,Margin=new Padding(3,8,3,3),Text="基準時刻＋補正で元動画の2秒区間を比較します。全編の点数・表示フレームごとのリアルタイム値ではありません。"}; root.Controls.Add(qualityStatus,0,6);
		operationControls.Add(reference); reference.SelectedIndexChanged+=ReferenceChanged;
		// Ticking the box clears the wait and measures at once; unticking cancels any measurement
		// in progress.
		continuous.CheckedChanged+=delegate{ if(continuous.Checked){nextMeasurement=DateTime.MinValue;RunQuality();} else CancelMeasurement(false); };
		qualitySize.SelectedIndexChanged+=delegate{InvalidateQuality();}; assume709.CheckedChanged+=delegate{InvalidateQuality();};
		// The first refresh and the timer start wait for Shown, so the host is queried only once
		// the window handle exists.
		Shown+=delegate{NativeMethods.DarkTitle(Handle);RefreshMedia();timer.Start();};
		SizeChanged+=delegate{ status.MaximumSize=qualityStatus.MaximumSize=new Size(Math.Max(350,ClientSize.Width-34),0); };
		// The 250 ms tick refreshes the table. A continuous measurement starts only once
		// nextMeasurement has passed, and not while an offset is being typed.
		timer.Tick+=delegate{RefreshMedia(); if(continuous.Checked && DateTime.UtcNow>=nextMeasurement && !grid.IsCurrentCellInEditMode) RunQuality();};
		// windowClosing is set first so every handler and async finally block that runs after the
		// cancellations below skips UI work.
		FormClosing+=delegate{windowClosing=true;timer.Stop();lifetime.Cancel();if(operation!=null)operation.Cancel();CancelMeasurement(false);qualityService.Dispose();};
		FormClosed+=delegate{timer.Dispose();};
		// Initial wrap width for the two status labels; the SizeChanged handler above keeps it in
		// step afterwards, with a floor of 350 px.
		status.MaximumSize=qualityStatus.MaximumSize=new Size(ClientSize.Width-34,0);
	}
	private static FlowLayoutPanel Flow(){return new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=Padding.Empty};}
	private static Label Caption(string text,int width){return new Label{Text=text,ForeColor=Theme.Muted,Width=width,Height=31,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(3)};}
	private static ComboBox Combo(int width){return new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=width,BackColor=Theme.Raised,ForeColor=Theme.Text,Margin=new Padding(3,6,8,3)};}
	/// <summary>
	/// Every action button goes through RunOperation, which serialises actions and supplies the
	/// operation token the actions read.
	/// </summary>
	private void AddAction(Control parent,string text,int width,Func<Task> action,bool accent=false){ var b=Theme.Button(text,async delegate{await RunOperation(action);},accent); b.Width=width; parent.Controls.Add(b); operationControls.Add(b); }
	/// <summary>
	/// Rows the host reports as both available and current; only these are aligned, played or
	/// measured.
	/// </summary>
	private Row[] AvailableRows{get{return rows.Values.Where(r=>r.State.Available&&r.State.IsCurrent).ToArray();}}
	/// <summary>
	/// Pulls the host's media list and, when the set of players or any generation has changed,
	/// rebuilds the grid; otherwise it only swaps in fresh state.
	/// </summary>
	private void RefreshMedia(){
		if(windowClosing)return;
		var states=host.ReadComparisonMedia(); bool changed=rows.Count!=states.Length||states.Any(s=>!rows.ContainsKey(s.Player)||rows[s.Player].State.Generation!=s.Generation);
		// A changed media set makes the cached metrics meaningless and cancels any running
		// operation, whose target list is now out of date.
		if(changed){InvalidateQuality(); if(operationBusy && operation!=null)operation.Cancel();
			var previous=rows.ToDictionary(p=>p.Key,p=>p.Value); rows.Clear(); grid.Rows.Clear();
			// A Row object (with its offset) is reused only when both player and generation match;
			// otherwise a fresh Row starts at offset 0.
			foreach(var state in states){ Row row; if(!previous.TryGetValue(state.Player,out row)||row.State.Generation!=state.Generation)row=new Row(); row.State=state; rows.Add(state.Player,row); row.View=grid.Rows[grid.Rows.Add()]; row.View.Tag=row; }
		} else foreach(var state in states)rows[state.Player].State=state;
		// The current reference stays selectable even after it becomes unavailable, so the combo
		// does not silently jump to another video.
		var available=AvailableRows; var selectable=rows.Values.Where(r=>r.State.Available||r==referenceRow).ToArray();
		if(changed||reference.Items.Count!=selectable.Length||selectable.Any(r=>!reference.Items.Contains(r))){
			refreshing=true;reference.Items.Clear();reference.Items.AddRange(selectable);
			Row oldReference=referenceRow;
			// Falls back to the first available row when there is no reference or it has left the
			// list; this can still be null.
			if(referenceRow==null || Array.IndexOf(selectable,referenceRow)<0)referenceRow=available.FirstOrDefault();
			reference.SelectedItem=referenceRow;refreshing=false;
			// Re-bases offsets on the new reference: with offsets A=0, B=1.5, C=-0.5 and B chosen,
			// delta=1.5 gives A=-1.5, B=0, C=-2.0. With no reference, delta is 0.
			if(!ReferenceEquals(oldReference,referenceRow)){double delta=referenceRow==null?0:referenceRow.Offset; foreach(var row in rows.Values)row.Offset-=delta; if(referenceRow!=null)referenceRow.Offset=0;InvalidateQuality();}
		}
		// The offset cell is not overwritten while the user is typing in it. The difference column
		// is (position − offset − reference position)×1000, e.g. 12.340 − 0.300 − 12.000 → "+40
		// ms".
		foreach(var row in rows.Values){ row.View.Cells[0].Value=(row==referenceRow?"基準  ":"")+row.State.Title; row.View.Cells[0].ToolTipText=row.State.Unavailable??row.State.Title; if(!grid.IsCurrentCellInEditMode||!ReferenceEquals(grid.CurrentCell,row.View.Cells[1]))row.View.Cells[1].Value=row.Offset.ToString("0.###",CultureInfo.InvariantCulture); row.View.Cells[1].ReadOnly=row==referenceRow||!row.State.Available; row.View.Cells[2].Value=PlayerTime.Format(row.State.Position,true); row.View.Cells[3].Value=row.State.Available&&referenceRow!=null?((row.State.Position-row.Offset-referenceRow.State.Position)*1000).ToString("+0;-0;0",CultureInfo.InvariantCulture)+" ms":"対象外"; row.View.Cells[4].Value=row==referenceRow?"基準":row.Quality!=null?Metric(row.Quality.Vmaf,"0.00"):row.QualityError!=null?"取得不可":"—"; row.View.Cells[5].Value=row.Quality==null?"—":Metric(row.Quality.Ssim,"0.00000"); row.View.Cells[6].Value=row.Quality==null?"—":Metric(row.Quality.Psnr,"0.00"); row.View.Cells[7].Value=row.Quality==null?"—":PlayerTime.Format(row.Quality.ReferenceTime,true)+" + "+row.Quality.DurationSeconds.ToString("0.##",CultureInfo.InvariantCulture)+"秒"; row.View.DefaultCellStyle.ForeColor=row.State.Available?Theme.Text:Theme.Muted; }
		// CommonRange reports problems by throwing; the exception message is shown in the hint
		// label instead of a range.
		try{double start,end; ComparisonTimeline.CommonRange(available.Select(r=>r.State).ToArray(),available.Select(r=>r.Offset).ToArray(),out start,out end);rangeHint.Text=available.Length+"本 / 共通範囲 "+PlayerTime.Format(start,true)+" ～ "+PlayerTime.Format(end,true);}catch(Exception ex){rangeHint.Text=ex.Message;}
		UpdateButtons();
	}
	/// <summary>
	/// Null prints a dash and positive infinity prints ∞; other values use the given
	/// invariant-culture format.
	/// </summary>
	private static string Metric(double? value,string format){return value==null?"—":(double.IsPositiveInfinity(value.Value)?"∞":value.Value.ToString(format,CultureInfo.InvariantCulture));}
	/// <summary>
	/// Applies the same re-basing as RefreshMedia when the user picks a reference, then moves the
	/// time box to the new reference's position.
	/// </summary>
	private void ReferenceChanged(object sender,EventArgs e){ if(refreshing)return; var next=reference.SelectedItem as Row; if(next==null||ReferenceEquals(next,referenceRow))return; double delta=next.Offset; foreach(var row in rows.Values)row.Offset-=delta; referenceRow=next; next.Offset=0; time.Text=PlayerTime.Format(next.State.Position,true); InvalidateQuality(); RefreshMedia(); RefreshDetail(); }
	/// <summary>
	/// Accepts only invariant-culture numbers that are finite and within ±86400 s; cancelling keeps
	/// the editor open with a row error.
	/// </summary>
	private void ValidateOffset(object sender,DataGridViewCellValidatingEventArgs e){ if(e.ColumnIndex!=1||e.RowIndex<0||refreshing)return; double value; if(!double.TryParse(Convert.ToString(e.FormattedValue),NumberStyles.Float,CultureInfo.InvariantCulture,out value)||!PlayerTime.IsFinite(value)||Math.Abs(value)>86400){e.Cancel=true;grid.Rows[e.RowIndex].ErrorText="補正を±86400秒以内の数値で入力してください。";}else grid.Rows[e.RowIndex].ErrorText=""; }
	/// <summary>
	/// Re-parses the committed text and acts only on a real change, so re-committing the same value
	/// does not wipe the metrics.
	/// </summary>
	private void OffsetChanged(object sender,DataGridViewCellEventArgs e){ if(e.ColumnIndex!=1||e.RowIndex<0)return; var row=grid.Rows[e.RowIndex].Tag as Row; double value; if(row!=null&&double.TryParse(Convert.ToString(row.View.Cells[1].Value),NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&value!=row.Offset){row.Offset=value;InvalidateQuality();RefreshMedia();} }
	/// <summary>
	/// Returns at once when busy, closing, or when a pending edit fails validation. Media is
	/// refreshed first so the action sees current targets. Measurement is cancelled before the
	/// action starts.
	/// </summary>
	private async Task RunOperation(Func<Task> action){ if(windowClosing||operationBusy||!grid.EndEdit())return; RefreshMedia(); operationBusy=true; operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); CancelMeasurement(false); UpdateButtons(); try{ await action(); }catch(OperationCanceledException){SetStatus("操作を中止しました。対象が変わっていない動画は一時停止します。",false);}catch(Exception ex){SetStatus(MediaPrivacy.SafeSource(ex.Message),true);}finally{operationBusy=false;operation.Dispose();operation=null;if(!windowClosing){RefreshMedia();UpdateButtons();}} }
	/// <summary>
	/// Works out one reference-time target. "start" uses the common-range start, "time" uses the
	/// text box, and the others read the reference's live position. A frame step adds ±1/FPS
	/// clamped into the common range, e.g. 10.0 s at 25 fps → 10.04 s. The reported spread is
	/// max−min of decoded position minus offset.
	/// </summary>
	private async Task AlignAsync(string kind,bool play){ var targets=AvailableRows; var baseline=referenceRow; if(targets.Length==0||baseline==null||!baseline.State.Available||!baseline.State.IsCurrent)throw new InvalidOperationException("比較できる基準動画の準備が完了してから操作してください。"); var states=targets.Select(r=>r.State).ToArray(); var offsets=targets.Select(r=>r.Offset).ToArray(); double first,last;ComparisonTimeline.CommonRange(states,offsets,out first,out last); double target=first; if(kind=="time"){if(!PlayerTime.TryParse(time.Text,out target))throw new InvalidOperationException("基準時刻を 時:分:秒.ミリ秒 または秒数で入力してください。");} else if(kind!="start"){target=await baseline.State.Player.ReadComparisonPositionAsync(baseline.State.Generation,baseline.State.EngineGeneration,operation.Token); if(kind=="previous-frame"||kind=="next-frame"){if(baseline.State.FrameRate<=0)throw new InvalidOperationException("基準動画のFPSが不明なため、フレーム間隔を指定できません。");target=Math.Max(first,Math.Min(last,target+(kind=="next-frame"?1:-1)/baseline.State.FrameRate));}} time.Text=PlayerTime.Format(target,true); InvalidateQuality(); SetStatus("全動画を一時停止して位置を揃えています…",false); var result=await host.AlignComparisonAsync(states,offsets,target,play,operation.Token); var actual=result.Select((p,i)=>p-offsets[i]).ToArray(); SetStatus(targets.Length+"本を "+PlayerTime.Format(target,true)+" に揃え"+(play?"、再生を開始しました。":"て一時停止しました。")+" デコード位置差 "+((actual.Max()-actual.Min())*1000).ToString("0",CultureInfo.InvariantCulture)+" ms。独立再生のため再生中の差は変動します。",false); }
	/// <summary>
	/// Plays or pauses every available video where it stands, without aligning positions.
	/// </summary>
	private async Task PlaybackAsync(bool pause){ var states=AvailableRows.Select(r=>r.State).ToArray(); if(states.Length==0)throw new InvalidOperationException("比較できる動画を開いてください。"); await host.SetComparisonPlaybackAsync(states,pause,operation.Token); SetStatus(states.Length+"本を"+(pause?"一時停止しました。":"現在位置から再生しました。位置を揃える場合は「揃えて再生」を使ってください。"),false); }
	/// <summary>
	/// Pauses all, reads every position concurrently, and stores offset = position − reference
	/// position rounded to 6 places, e.g. 31.25 − 30.0 → 1.25. The baseline is among the targets,
	/// so its offset becomes 0.
	/// </summary>
	private async Task CaptureOffsetsAsync(){ var targets=AvailableRows; var baseline=referenceRow; if(baseline==null||!baseline.State.Available||!baseline.State.IsCurrent||targets.Length==0)throw new InvalidOperationException("比較できる基準動画を選択してください。"); var states=targets.Select(r=>r.State).ToArray(); await host.SetComparisonPlaybackAsync(states,true,operation.Token); double[] positions=await Task.WhenAll(states.Select(s=>s.Player.ReadComparisonPositionAsync(s.Generation,s.EngineGeneration,operation.Token))); double basePosition=positions[Array.IndexOf(targets,baseline)]; for(int i=0;i<targets.Length;i++)targets[i].Offset=Math.Round(positions[i]-basePosition,6); time.Text=PlayerTime.Format(basePosition,true); InvalidateQuality(); SetStatus("各動画の現在位置を同じ内容の対応点として記録しました。動画の時刻 = 基準時刻 + 補正。補正値は表で編集できます。",false); }
	private void SetStatus(string text,bool error){if(!windowClosing){status.Text=text;status.ForeColor=error?Theme.Warning:Theme.Muted;}}
	/// <summary>
	/// Unticking continuous comes first so the timer cannot start a new measurement right after
	/// this one is cancelled.
	/// </summary>
	private void CancelWork(){continuous.Checked=false; if(operation!=null)operation.Cancel();CancelMeasurement(false);}
	/// <summary>
	/// Measuring needs a usable reference and at least two available rows, i.e. at least one
	/// candidate besides the reference.
	/// </summary>
	private void UpdateButtons(){if(windowClosing)return;foreach(Control control in operationControls)control.Enabled=!operationBusy;grid.ReadOnly=operationBusy;foreach(DataGridViewColumn column in grid.Columns)column.ReadOnly=column.Index!=1;cancel.Enabled=operationBusy||measurementBusy;measure.Enabled=!operationBusy&&!measurementBusy&&referenceRow!=null&&referenceRow.State.Available&&referenceRow.State.IsCurrent&&AvailableRows.Length>1;export.Enabled=history.Count>0;}
	/// <summary>
	/// Bumping the version before cancelling makes any in-flight measurement drop its result even
	/// if it completes.
	/// </summary>
	private void InvalidateQuality(){qualityVersion++;CancelMeasurement(false);foreach(var row in rows.Values){row.Quality=null;row.QualityError=null;}nextMeasurement=DateTime.MinValue;RefreshDetail();}
	private void CancelMeasurement(bool clearContinuous){if(measurement!=null)measurement.Cancel();if(clearContinuous&&continuous!=null)continuous.Checked=false;}
	/// <summary>
	/// async void, started from the timer and the button. The busy flag keeps at most one run
	/// active, and each exit path resets state in finally.
	/// </summary>
	private async void RunQuality(){
		// A failed EndEdit means an invalid offset is being typed, so nothing is measured against
		// it.
		if(windowClosing||operationBusy||measurementBusy||!grid.EndEdit())return; RefreshMedia(); var baseline=referenceRow; var candidates=AvailableRows.Where(r=>!ReferenceEquals(r,baseline)).ToArray(); if(baseline==null||!baseline.State.Available||!baseline.State.IsCurrent||candidates.Length==0)return;
		// Without reference stream info no candidate can be compared, so continuous mode is
		// switched off instead of retrying every tick.
		if(baseline.State.QualitySource==null){qualityStatus.Text="基準動画の映像ストリーム情報を取得できません。";continuous.Checked=false;return;}
		// Version, token and the two option settings are captured now. Changing either option
		// calls InvalidateQuality, which cancels this run instead of mixing settings.
		int version=qualityVersion;measurementBusy=true;measurement=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);var thisMeasurement=measurement;var token=measurement.Token;UpdateButtons(); int completed=0,failed=0; var baseState=baseline.State; bool assume=assume709.Checked; bool light=qualitySize.SelectedIndex==0;
		try{
			// The reference position is read once; every candidate is compared at that same time
			// plus its own offset.
			double baseTime=await baseState.Player.ReadComparisonPositionAsync(baseState.Generation,baseState.EngineGeneration,token);
			foreach(var row in candidates){
				// Before each candidate, the run aborts if it was cancelled, a state went stale,
				// or the results were invalidated. A candidate with no stream info counts as
				// failed and is skipped.
				token.ThrowIfCancellationRequested();var candidate=row.State;if(!baseState.IsCurrent||!candidate.IsCurrent||version!=qualityVersion)throw new OperationCanceledException();if(candidate.QualitySource==null){row.Quality=null;row.QualityError="選択された映像ストリーム情報が不足しています。";failed++;continue;}
				qualityStatus.Text=row.State.Title+" を区間測定中… 再生とは独立した処理です。";
				// Two-second window with subsample 5; the light size passes a 1920×1080 limit and
				// the other choice passes 0. Progress text is shown only while this same
				// measurement is still current.
				try{var request=new VideoQualityRequest{Reference=baseState.QualitySource,Candidate=candidate.QualitySource,ReferenceTime=baseTime,CandidateTime=baseTime+row.Offset,DurationSeconds=2,Subsample=5,MaxWidth=light?1920:0,MaxHeight=light?1080:0,AssumeBt709=assume};var progress=new Progress<EngineInstallProgress>(p=>{if(!windowClosing&&measurementBusy&&ReferenceEquals(measurement,thisMeasurement)&&!token.IsCancellationRequested&&version==qualityVersion)qualityStatus.Text=p.Message;});
					VideoQualityResult result=await qualityService.MeasureAsync(request,progress,token);
					// The media or settings may have changed during the await, so the result is
					// rechecked before it is stored.
					if(windowClosing||token.IsCancellationRequested||version!=qualityVersion||!baseState.IsCurrent||!candidate.IsCurrent)throw new OperationCanceledException();
					// The oldest entry is removed once the history passes 500.
					row.Quality=result;row.QualityError=null;completed++;history.Add(result);if(history.Count>500)history.RemoveAt(0);
				}catch(OperationCanceledException){throw;}catch(Exception ex){if(version==qualityVersion){row.Quality=null;row.QualityError=MediaPrivacy.SafeSource(ex.Message);}failed++;}RefreshMedia();RefreshDetail();
			}
			// Summary of the run; failed counts both missing stream info and measurement errors.
			if(!windowClosing)qualityStatus.Text=completed+"本の区間測定が完了"+(failed>0?"、取得不可 "+failed+"本。行を選ぶと理由を表示します。":"。行を選ぶとモデル・測定位置・解像度・警告を表示します。");
			// When no candidate succeeded, continuous mode stops instead of repeating a run that
			// keeps failing.
			if(completed==0&&!windowClosing)continuous.Checked=false;
		}catch(OperationCanceledException){if(!windowClosing)qualityStatus.Text="区間測定を中止しました。";}catch(Exception ex){if(!windowClosing){qualityStatus.Text=MediaPrivacy.SafeSource(ex.Message);continuous.Checked=false;}}
		finally{measurementBusy=false;measurement.Dispose();measurement=null;nextMeasurement=DateTime.UtcNow.AddSeconds(5);if(!windowClosing){UpdateButtons();RefreshMedia();}}
	}
	/// <summary>
	/// Chooses the text by priority: no selected row, then unavailable video, then error, then no
	/// result yet, then the full measurement conditions.
	/// </summary>
	private void RefreshDetail(){if(detail==null||grid==null||windowClosing)return;var row=grid.CurrentRow==null?null:grid.CurrentRow.Tag as Row;if(row==null){detail.Text="動画の時刻 = 基準時刻 + 補正。基準との差は時刻通知の差であり、表示・音声の完全同期を保証する値ではありません。\r\nVMAFは標準モデル vmaf_v0.6.1、2秒区間の5フレームおき。SSIM/PSNRは同じ区間の正規化フレームを使用します。\r\n字幕・ズーム・GPUの表示効果は評価しません。HDR・回転・非正方画素などは対象外です。";return;}if(!row.State.Available){detail.Text=row.State.Title+"\r\n"+row.State.Unavailable;return;}if(row.QualityError!=null){detail.Text=row.State.Title+"\r\n取得不可: "+row.QualityError;return;}var q=row.Quality;if(q==null){detail.Text=row.State.Title+"\r\n補正 "+row.Offset.ToString("+0.###;-0.###;0",CultureInfo.InvariantCulture)+" 秒。動画の時刻 = 基準時刻 + 補正。\r\n元動画の2秒区間を比較します。VMAFは5フレームおき、SSIM/PSNRは同じ区間を正規化して測定します。字幕・ズーム・GPUの表示効果は評価しません。";return;}detail.Text="基準 "+PlayerTime.Format(q.ReferenceTime,true)+" / 比較 "+PlayerTime.Format(q.CandidateTime,true)+" / 区間 "+q.DurationSeconds.ToString("0.###",CultureInfo.InvariantCulture)+"秒\r\n"+q.Model+" / "+q.Width+"×"+q.Height+" / "+q.FrameRate.ToString("0.###",CultureInfo.InvariantCulture)+" fps / VMAF "+q.Frames+"サンプル（"+q.Subsample+"フレームおき）/ SSIM・PSNR "+q.MetricFrames+"フレーム / 処理 "+q.ProcessSeconds.ToString("0.##",CultureInfo.InvariantCulture)+"秒\r\n"+q.Normalization+"\r\n"+q.Status+(string.IsNullOrWhiteSpace(q.Warning)?"":"\r\n注意: "+q.Warning);}
	/// <summary>
	/// The dialog does not prompt on overwrite; an existing file is refused with an IOException, so
	/// earlier exports are never replaced. All stored history is written.
	/// </summary>
	private void ExportResults(){if(history.Count==0)return;using(var save=new SaveFileDialog{Title="測定結果をCSVへ保存（最新500件）",Filter="CSV (*.csv)|*.csv",DefaultExt="csv",FileName="Valviria-video-test-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".csv",OverwritePrompt=false,AddExtension=true}){if(save.ShowDialog(this)!=DialogResult.OK)return;try{if(File.Exists(save.FileName))throw new IOException("同名のファイルがあります。新しい名前で保存してください。");VideoQualityCsv.Write(save.FileName,history.ToArray());qualityStatus.Text=history.Count+"件の測定結果と条件をCSVに保存しました。";}catch(Exception ex){qualityStatus.Text="保存できませんでした: "+MediaPrivacy.SafeSource(ex.Message);}}}
}
}
