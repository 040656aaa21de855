/*
 * Defines two modal WinForms dialogs and the plain data types that pass HLS choices between them
 * and the rest of the player. Open asks for a stream source, an optional key override and a
 * Referer, then returns them as an HlsOpenRequest. Selection fills its lists from the variants and
 * renditions of an HlsSession's manifest. It checks the user's pick with the session before
 * returning it as an HlsSelection. Both dialogs use the same private helpers for the form, a
 * scrolling body, a button strip, labels and inputs, and both fill a captured local inside the OK
 * handler because out parameters cannot be used inside anonymous methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ZenneLia
{
    internal static class HlsDialogs
    {
        /// <summary>
        /// Returns true only when the dialog closes with OK, and only then sets request and append;
        /// on cancel or close they stay null and false.
        /// </summary>
        public static bool Open(IWin32Window owner, out HlsOpenRequest request, out bool append)
        {
            request = null; append = false;
            // The using block disposes the form and every control on it on both return paths. The
            // checkbox and key box are still readable after ShowDialog returns because disposal
            // happens only at the end of the block.
            using (Form form=Dialog("HLSストリームを開く", 650, 540)) {
                FlowLayoutPanel body=Body(form);
                AddLabel(body, "HLSのURL、または .m3u8 ファイル", 34, true);
                Panel pInput=new Panel { Width=608, Height=40 };
                TextBox input=Input();
                input.Dock=DockStyle.Fill;
                Button browse=Theme.Button("ファイル…", null, false);
                browse.Dock=DockStyle.Right; browse.Width=94;
                browse.Click+=delegate {
                    OpenFileDialog d=new OpenFileDialog();
                    d.Filter="HLSプレイリスト|*.m3u8|すべてのファイル|*.*";
                    d.CheckFileExists=true;
                    // The file dialog is disposed right after it is shown, and only a confirmed
                    // choice overwrites the text box.
                    using (d) if (d.ShowDialog(form)==DialogResult.OK) input.Text=d.FileName;
                };
                pInput.Controls.Add(input); pInput.Controls.Add(browse);
                body.Controls.Add(pInput);
                CheckBox chkAppend=new CheckBox { Text="プレイリストに追加", AutoSize=true, Margin=new Padding(3,2,3,14) };
                body.Controls.Add(chkAppend);
                AddLabel(body, "暗号化されたHLSの鍵", 29, true);
                ComboBox keyMethod=Combo();
                // The item order is part of the logic: index 0 means the key comes from the
                // stream, 1 means a key file path and 2 means hex text. The change handler and the
                // OK handler both branch on these indices, so reordering the items changes what is
                // sent.
                keyMethod.Items.AddRange(new object[] {
                    "配信側の EXT-X-KEY から取得（通常）", "手元の鍵ファイルを使用（生の16バイト）", "鍵を16進数で入力（32桁）"});
                keyMethod.SelectedIndex=0;
                body.Controls.Add(keyMethod);
                Panel pKey=new Panel { Width=608, Height=35 };
                TextBox key=Input();
                key.Dock=DockStyle.Fill; key.UseSystemPasswordChar=true;
                Button keyBrowse=Theme.Button("鍵ファイル…", null, false);
                keyBrowse.Width=112; keyBrowse.Dock=DockStyle.Right;
                keyBrowse.Click+=delegate {
                    OpenFileDialog d=new OpenFileDialog();
                    d.Filter="鍵ファイル|*.key;*.bin|すべてのファイル|*.*"; d.CheckFileExists=true;
                    using (d) if (d.ShowDialog(form)==DialogResult.OK) key.Text=d.FileName;
                };
                pKey.Controls.Add(key); pKey.Controls.Add(keyBrowse);
                body.Controls.Add(pKey);
                AddLabel(body, "置き換える鍵の完全なURL（KEYのURIを解決したURL）", 25, false);
                TextBox keyMatch=Input();
                body.Controls.Add(keyMatch);
                CheckBox allKeys=new CheckBox { Text="すべての区間で同じ鍵を使用する", AutoSize=true, Margin=new Padding(3,5,3,8) };
                body.Controls.Add(allKeys);
                AddLabel(body, "鍵が切り替わる配信では「通常」を使います。入力した鍵やURLは履歴に保存しません。", 39, false).ForeColor=Theme.Muted;
                // Clearing the text on every switch stops a file path from being sent as hex, or
                // hex as a path. The key, target URL and all-keys controls are enabled only when a
                // key is supplied by the user, and only hex entry is masked.
                keyMethod.SelectedIndexChanged+=delegate {
                    key.Text="";
                    bool provided=keyMethod.SelectedIndex!=0;
                    keyMatch.Enabled=key.Enabled=allKeys.Enabled=provided; keyBrowse.Visible=(keyMethod.SelectedIndex==1);
                    key.UseSystemPasswordChar=(keyMethod.SelectedIndex==2);
                };
                // SelectedIndex was set to 0 before the handler was attached, so the handler never
                // ran for it, and the starting state for index 0 has to be applied here by hand.
                keyMatch.Enabled=key.Enabled=allKeys.Enabled=false; keyBrowse.Visible=false;
                AddLabel(body, "Referer（配信側が指定している場合のみ）", 26, false);
                TextBox referer=Input();
                body.Controls.Add(referer);
                Label error=AddLabel(body, "", 44, false); error.ForeColor=Theme.Warning;
                FlowLayoutPanel bottom=Bottom(form);
                Button cancel=Theme.Button("キャンセル", delegate { form.DialogResult=DialogResult.Cancel; }, false);
                cancel.Width=108;
                Button ok=Theme.Button("開く", null, true);
                ok.Width=110; HlsOpenRequest chosen=null;
                // Each failed check writes a message to the error label and returns before
                // form.DialogResult is set. The checks run in order: a source is required, then a
                // key when the method is not 0, then either a target key URL or the all-keys
                // option.
                ok.Click+=delegate {
                    if (string.IsNullOrWhiteSpace(input.Text)) { error.Text="URLまたはファイルを指定してください。"; return; }
                    if (keyMethod.SelectedIndex!=0 && string.IsNullOrWhiteSpace(key.Text)) {
                        error.Text="使用する鍵を指定してください。"; return;
                    }
                    if (keyMethod.SelectedIndex!=0 && !allKeys.Checked && string.IsNullOrWhiteSpace(keyMatch.Text)) {
                        error.Text="対象の鍵URLを指定するか、すべての区間に同じ鍵を使う設定を選んでください。"; return;
                    }
                    // Only the field for the chosen method is filled and the others stay null.
                    // OverrideAllKeys is forced false for method 0 even if the box was ticked
                    // earlier. Example: hex method, all-keys ticked, blank target URL gives KeyHex
                    // set, KeyUriMatch "" and OverrideAllKeys true.
                    chosen=new HlsOpenRequest { Input=input.Text.Trim(), Referer=referer.Text.Trim(),
                        KeyFilePath=keyMethod.SelectedIndex==1 ? key.Text.Trim() : null,
                        KeyHex=keyMethod.SelectedIndex==2 ? key.Text.Trim() : null,
                        KeyUriMatch=keyMethod.SelectedIndex==0 ? null : keyMatch.Text.Trim(),
                        OverrideAllKeys=keyMethod.SelectedIndex!=0 && allKeys.Checked };
                    form.DialogResult=DialogResult.OK;
                };
                // With a RightToLeft flow, the button added first sits at the far right, so OK
                // ends up to the right of Cancel.
                bottom.Controls.Add(ok); bottom.Controls.Add(cancel);
                form.AcceptButton=ok; form.CancelButton=cancel;
                if (form.ShowDialog(owner)!=DialogResult.OK) return false;
                // The key text is cleared once the request already holds its own copy of the
                // trimmed string.
                request=chosen; append=chkAppend.Checked; key.Clear(); return true;
            }
        }

        /// <summary>
        /// saving changes the title, help text and button label, and when no subtitle was chosen it
        /// makes "none" the default instead of the stream's own subtitle. selected is set only
        /// after ValidateSelection has accepted the choice and the dialog closed with OK.
        /// </summary>
        public static bool Selection(IWin32Window owner, HlsSession session, HlsSelection initial, bool saving, out HlsSelection selected)
        {
            selected=null;
            Form form=Dialog(saving ? "HLSを保存する内容" : "HLSの画質・音声・字幕", 650, 455);
            try {
                FlowLayoutPanel body=Body(form);
                AddLabel(body, session.FriendlyName, 34, true);
                AddLabel(body, "画質・映像", 27, false);
                ComboBox quality=Combo();
                foreach (HlsVariant variant in session.Manifest.Variants) {
                    quality.Items.Add(new Choice<int>(variant.DisplayName, variant.Index));
                }
                // A playlist with no variants still gets one quality entry with value -1. This
                // keeps the OK handler's cast on quality.SelectedItem from ever meeting an empty
                // list.
                if (quality.Items.Count==0) quality.Items.Add(new Choice<int>("配信の既定ストリーム", -1));
                // An initial index of -1 means no earlier choice, so the variant with the highest
                // Bandwidth is preselected. Example: bandwidths 800000 and 2500000 preselect the
                // 2500000 variant. An index that is not in the list falls back to the first item.
                int activeQuality=initial.VariantIndex;
                if (activeQuality<0 && session.Manifest.Variants.Count>0) {
                    activeQuality=session.Manifest.Variants.OrderByDescending(v => v.Bandwidth).First().Index;
                }
                SelectValue(quality, activeQuality);
                body.Controls.Add(quality);
                CheckBox audioOnly=new CheckBox { Text="音声のみ（映像を再生・保存しない）", AutoSize=true, Checked=initial.AudioOnly, Margin=new Padding(3,7,3,12) };
                body.Controls.Add(audioOnly);
                AddLabel(body, "音声レンディション", 27, false);
                ComboBox audio=Combo();
                body.Controls.Add(audio);
                AddLabel(body, "字幕レンディション", 31, false);
                ComboBox subtitle=Combo();
                body.Controls.Add(subtitle);
                // Rebuilds the audio and subtitle lists so they show only renditions whose
                // GROUP-ID matches the chosen variant's audio or subtitle group. When no variant
                // matches, as with the -1 entry, every rendition of that type is listed. It runs
                // once at startup and again on each quality change.
                Action refresh=delegate {
                    Choice<int> q=quality.SelectedItem as Choice<int>;
                    HlsVariant selectedVariant=q==null ? null : session.Manifest.Variants.FirstOrDefault(v => v.Index==q.Value);
                    // The current pick is read before the lists are cleared so that it survives a
                    // quality change. On the first run the lists are empty, so the initial IDs are
                    // used instead.
                    string oldAudio=ChoiceValue(audio, initial.AudioRenditionId);
                    string oldSubtitle=ChoiceValue(subtitle, initial.SubtitleRenditionId);
                    audio.Items.Clear(); subtitle.Items.Clear();
                    audio.Items.Add(new Choice<string>("配信の既定 / 内蔵音声", null));
                    foreach (HlsRendition rendition in session.Manifest.Renditions.Where(r => r.Type=="AUDIO" &&
                        (selectedVariant==null || r.GroupId==selectedVariant.AudioGroup))) {
                        audio.Items.Add(new Choice<string>(rendition.DisplayName, rendition.Id));
                    }
                    // "none" and null mean different things: "none" turns subtitles off, while
                    // null leaves the choice to the stream. The null entries are the only way to
                    // ask for the stream default.
                    subtitle.Items.Add(new Choice<string>("字幕なし", "none"));
                    subtitle.Items.Add(new Choice<string>("配信の既定字幕", null));
                    foreach (HlsRendition rendition in session.Manifest.Renditions.Where(r => r.Type=="SUBTITLES" &&
                        (selectedVariant==null || r.GroupId==selectedVariant.SubtitleGroup))) {
                        subtitle.Items.Add(new Choice<string>(rendition.DisplayName, rendition.Id));
                    }
                    SelectValue(audio, oldAudio);
                    // A null old value comes either from the default entry or from having no
                    // earlier choice. Saving then switches to "none", while playback returns to
                    // the initial ID. An ID missing from the new group falls back to index 0.
                    SelectValue(subtitle, oldSubtitle ?? (saving ? "none" : initial.SubtitleRenditionId));
                    subtitle.Enabled=!audioOnly.Checked;
                };
                quality.SelectedIndexChanged+=delegate { refresh(); };
                // Ticking audio-only only disables the subtitle list; the OK handler is what
                // forces subtitles to "none" in that case.
                audioOnly.CheckedChanged+=delegate { subtitle.Enabled=!audioOnly.Checked; };
                refresh();
                AddLabel(body, saving ? "VODは先頭から保存し、ライブは現在配信中の範囲から録画します。\n保存中もプレイヤーの操作を続けられます。" : "選択を変更するとストリームを開き直します。\nVODは現在位置を引き継ぎ、ライブは配信中の位置から再開します。", 61, false);
                AddLabel(body, "字幕レンディションはVODの通常のWebVTTに対応します。", 29, false).ForeColor=Theme.Muted;
                Label error=AddLabel(body, "", 46, false); error.ForeColor=Theme.Warning;
                HlsSelection result=null;
                FlowLayoutPanel bottom=Bottom(form);
                Button cancel=Theme.Button("キャンセル", delegate { form.DialogResult=DialogResult.Cancel; }, false);
                cancel.Width=108;
                Button ok=Theme.Button(saving ? "保存先へ" : "適用", null, true);
                ok.Width=110;
                ok.Click+=delegate {
                    // The cast cannot fail because the quality list always has at least one item
                    // and SelectValue always selects one. Audio-only always sends "none" for
                    // subtitles, whatever the list shows.
                    result=new HlsSelection { VariantIndex=((Choice<int>)quality.SelectedItem).Value,
                        AudioOnly=audioOnly.Checked, AudioRenditionId=ChoiceValue(audio, null),
                        SubtitleRenditionId=audioOnly.Checked ? "none" : ChoiceValue(subtitle, "none") };
                    // Any exception from validation keeps the dialog open and shows its message,
                    // passed through MediaPrivacy.SafeSource, in the error label.
                    try { session.ValidateSelection(result); form.DialogResult=DialogResult.OK; }
                    catch (Exception ex) { error.Text=MediaPrivacy.SafeSource(ex.Message); }
                };
                bottom.Controls.Add(ok); bottom.Controls.Add(cancel);
                form.AcceptButton=ok; form.CancelButton=cancel;
                if (form.ShowDialog(owner)!=DialogResult.OK) return false;
                selected=result;
                return true;
            }
            finally { if (form!=null) form.Dispose(); }
        }

        /// <summary>
        /// The fallback is used only when nothing is selected; a selected entry whose value is null
        /// returns null.
        /// </summary>
        private static string ChoiceValue(ComboBox combo, string fallback)
        {
            Choice<string> choice=combo.SelectedItem as Choice<string>;
            return choice!=null ? choice.Value : fallback;
        }
        /// <summary>
        /// Selects the first item whose value equals value under the default equality for T,
        /// otherwise index 0. T must match the items' Choice type, or no item matches and the first
        /// is picked. An empty list is left with no selection.
        /// </summary>
        private static void SelectValue<T>(ComboBox combo, T value)
        {
            int selected=0;
            for (int i=0;i<combo.Items.Count;i++) {
                Choice<T> choice=combo.Items[i] as Choice<T>;
                if (choice!=null && EqualityComparer<T>.Default.Equals(choice.Value, value)) { selected=i; break; }
            }
            if (combo.Items.Count>0) combo.SelectedIndex=selected;
        }
        /// <summary>
        /// AutoScaleMode.Dpi with a 96 DPI base means the fixed pixel sizes used throughout are
        /// scaled up on higher-DPI screens.
        /// </summary>
        private static Form Dialog(string title, int width, int height)
        {
                return new Form { Text=title, ClientSize=new Size(width, height), MinimumSize=new Size(width, height),
                    StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.Sizable,
                    MinimizeBox=false, MaximizeBox=false, ShowInTaskbar=false,
                    BackColor=Theme.Surface, ForeColor=Theme.Text, Font=new System.Drawing.Font("Yu Gothic UI", 9.25F),
                    AutoScaleMode=AutoScaleMode.Dpi, AutoScaleDimensions=new SizeF(96F, 96F) };
        }
        private static FlowLayoutPanel Body(Form form)
        {
                // A top-down flow with no wrapping and auto-scroll puts one control per row and
                // scrolls when the rows overflow the height.
                FlowLayoutPanel body=new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown,
                    WrapContents=false, AutoScroll=true, Padding=new Padding(18,10,18,8) };
                form.Controls.Add(body);
                // Every resize sets each child to the body width minus 48, never below 100, so the
                // fixed 608 widths only hold until the first resize. Example: a client width of
                // 500 gives 452-pixel rows.
                body.SizeChanged+=delegate { foreach (Control c in body.Controls) c.Width=Math.Max(100, body.ClientSize.Width-48); };
                return body;
        }
        /// <summary>
        /// Must be called after Body. The later-added control docks first and claims the bottom
        /// strip, and the fill panel then takes only what is left.
        /// </summary>
        private static FlowLayoutPanel Bottom(Form form)
        {
                FlowLayoutPanel p=new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=55, FlowDirection=FlowDirection.RightToLeft,
                    Padding=new Padding(13,8,13,6), WrapContents=false, BackColor=Theme.Background };
                form.Controls.Add(p);
                return p;
        }
        /// <summary>
        /// Accent labels get a bold 10-point font in the body's font family; the 608 width is later
        /// replaced by the body's resize handler.
        /// </summary>
        private static Label AddLabel(FlowLayoutPanel body, string text, int height, bool accent=false)
        {
                Label l=Theme.Label(text, accent ? Theme.Accent : Theme.Text);
                l.Width=608; l.Height=height;
                if (accent) l.Font=new System.Drawing.Font(body.Font.FontFamily, 10F, FontStyle.Bold);
                body.Controls.Add(l);
                return l;
        }
        private static TextBox Input()
        {
                return new TextBox { Width=608, Height=28, BorderStyle=BorderStyle.FixedSingle,
                    BackColor=Theme.Raised, ForeColor=Theme.Text };
        }
        private static ComboBox Combo()
        {
                return new ComboBox { Width=608, DropDownStyle=ComboBoxStyle.DropDownList, FlatStyle=FlatStyle.Flat,
                    BackColor=Theme.Raised, ForeColor=Theme.Text };
        }
        /// <summary>
        /// A ComboBox item that shows Text through ToString and carries Value, which may be null
        /// for strings, for the helpers above to read back.
        /// </summary>
        private sealed class Choice<T>
        {
            public string Text; public T Value;
            public Choice(string text, T value) { Text=text; Value=value; }
            public override string ToString() { return Text; }
        }
    }

    /// <summary>
    /// Open never sets UserAgent. Clone copies every property field by field, and its ToString
    /// shows HlsMedia.DisplaySource(Input) rather than the raw input.
    /// </summary>
    public sealed class HlsOpenRequest
    {
        public string Input { get; set; }
        public string KeyFilePath { get; set; }
        public string KeyHex { get; set; }
        public string KeyUriMatch { get; set; }
        public bool OverrideAllKeys { get; set; }
        public string Referer { get; set; }
        public string UserAgent { get; set; }
        internal HlsOpenRequest Clone() { return (HlsOpenRequest)MemberwiseClone(); }
        public override string ToString() { return HlsMedia.DisplaySource(Input); }
    }

    /// <summary>
    /// VariantIndex -1 means no variant chosen. For SubtitleRenditionId, "none" turns subtitles off
    /// and null leaves them to the stream.
    /// </summary>
    public sealed class HlsSelection
    {
        public int VariantIndex { get; set; } = -1;
        public string AudioRenditionId { get; set; }
        public string SubtitleRenditionId { get; set; }
        public bool AudioOnly { get; set; }
        public HlsSelection Clone() { return (HlsSelection)MemberwiseClone(); }
    }

    public sealed class HlsVariant
    {
        internal int TagLine;
        internal int UriLine;
        internal List<HlsAttribute> Attributes;
        public int Index { get; internal set; }
        /// <summary>
        /// Built with the invariant culture, so index 3 always gives "v3".
        /// </summary>
        public string Id { get { return "v"+Index.ToString(CultureInfo.InvariantCulture); } }
        public Uri Uri { get; internal set; }
        public long Bandwidth { get; internal set; }
        public long AverageBandwidth { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public double FrameRate { get; internal set; }
        public string Codecs { get; internal set; }
        public string AudioGroup { get; internal set; }
        public string SubtitleGroup { get; internal set; }
        public string VideoGroup { get; internal set; }
        public string ClosedCaptionsGroup { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>
        /// Requires no resolution, no video group and a non-empty codec list in which every
        /// comma-separated entry passes HlsMedia.IsAudioCodec. Entries are passed as split, without
        /// trimming spaces.
        /// </summary>
        public bool IsAudioOnly {
            get {
                return Width==0 && Height==0 && string.IsNullOrEmpty(VideoGroup) &&
                    !string.IsNullOrEmpty(Codecs) && Codecs.Split(',').All(HlsMedia.IsAudioCodec);
            }
        }
        /// <summary>
        /// Example: 1280×720 at Bandwidth 2500000 with no Name gives "1280×720 · 2.5 Mbps". A
        /// Bandwidth of 0 leaves out the rate part, and a Name is appended after HlsMedia.SafeLabel
        /// with a limit of 160.
        /// </summary>
        public string DisplayName {
            get {
                string resolution=Height>0 ? (Width.ToString()+"×"+Height.ToString()) : (IsAudioOnly ? "音声のみ" : "映像");
                string rate=Bandwidth>0 ? " · "+(Bandwidth/1000000.0).ToString("0.###", CultureInfo.InvariantCulture)+" Mbps" : "";
                return resolution+rate+(string.IsNullOrEmpty(Name) ? "" : " · "+HlsMedia.SafeLabel(Name, 160));
            }
        }
    }

    public sealed class HlsRendition
    {
        internal int TagLine;
        internal List<HlsAttribute> Attributes;
        public string Id { get; internal set; }
        public string Type { get; internal set; }
        public string GroupId { get; internal set; }
        public string Name { get; internal set; }
        public string Language { get; internal set; }
        public string Channels { get; internal set; }
        public bool IsDefault { get; internal set; }
        public bool AutoSelect { get; internal set; }
        public bool Forced { get; internal set; }
        public Uri Uri { get; internal set; }
        /// <summary>
        /// Uses Name, or Type when Name is empty, then optional language and channel parts, each
        /// through HlsMedia.SafeLabel with a limit of 160. A null Uri adds an embedded marker.
        /// </summary>
        public string DisplayName {
            get {
                return HlsMedia.SafeLabel(string.IsNullOrEmpty(Name) ? Type : Name, 160)+(string.IsNullOrEmpty(Language) ? "" : " · "+HlsMedia.SafeLabel(Language, 160))+(string.IsNullOrEmpty(Channels) ? "" : " · "+HlsMedia.SafeLabel(Channels, 160)+" ch")+(Uri==null ? "（埋め込み）" : "");
            }
        }
    }

    /// <summary>
    /// Keeps the key method, IV and byte range as strings, without interpreting them.
    /// </summary>
    public sealed class HlsSegment
    {
        public Uri Uri { get; internal set; }
        public long SequenceNumber { get; internal set; }
        public double DurationSeconds { get; internal set; }
        public string KeyMethod { get; internal set; }
        public Uri KeyUri { get; internal set; }
        public string IV { get; internal set; }
        public string ByteRange { get; internal set; }
    }

    public sealed class HlsManifest
    {
        internal string[] Lines;
        internal Dictionary<string,string> Variables;
        public Uri SourceUri { get; internal set; }
        public bool IsMaster { get; internal set; }
        /// <summary>
        /// Only a non-master playlist reports liveness, so IsLive is meaningful only while
        /// IsLiveKnown is true.
        /// </summary>
        public bool IsLiveKnown => !IsMaster;
        public bool IsLive { get; internal set; }
        public double? DurationSeconds { get; internal set; }
        public int Version { get; internal set; }
        public double TargetDurationSeconds { get; internal set; }
        public IReadOnlyList<HlsVariant> Variants { get; internal set; }
        public IReadOnlyList<HlsRendition> Renditions { get; internal set; }
        public IReadOnlyList<HlsSegment> Segments { get; internal set; }
        public IReadOnlyList<string> EncryptionMethods { get; internal set; }
        public IReadOnlyList<string> UnsupportedFeatures { get; internal set; }
    }

    public sealed class HlsException : Exception
    {
        public HlsException(string message) : base(message) { }
    }

    /// <summary>
    /// Quoted records whether the value was written in quotes. Clone is a field-by-field copy, so
    /// the name and value strings are shared with the original.
    /// </summary>
    internal sealed class HlsAttribute
    {
        internal string Name, Value;
        internal bool Quoted;
        internal HlsAttribute Clone() { return (HlsAttribute)MemberwiseClone(); }
    }
}
