/*
 * Turns HLS playlist text into an HlsManifest and rejects playlists the player cannot handle
 * before playback starts. Parse checks the header and size first. It then collects EXT-X-DEFINE
 * variables and substitutes them into URI lines and into tags with quoted attributes. A single
 * pass over the lines keeps pending state that the next URI line consumes: the last stream-info
 * tag, the next segment's duration, byte range and sequence number, and the keys in force. A URI
 * line becomes a variant when a stream-info tag is pending and a segment otherwise. The helpers
 * parse, read, edit and reformat attribute lists and resolve URIs against the playlist's address,
 * and every rejection is raised as an HlsException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenneLia
{
    /// <summary>
    /// HTTP Live Streaming の入力、プレイリスト解析、および再生前の安全検査。
    /// RFC 8216 を基本とし、draft-pantos-hls-rfc8216bis-22（2026 年 5 月）および
    /// Apple WWDC 2026 で公開されている先行仕様の挙動を組み込む。
    /// </summary>
    public static class HlsMedia
    {
        public const string Specification = "RFC 8216 / draft-pantos-hls-rfc8216bis-22 (May 2026) / Apple WWDC 2026 preliminary (June 2026)";
        /// <summary>
        /// Matches a {$NAME} reference and captures the name. The allowed characters are the same
        /// ones ReadVariables permits in variable names.
        /// </summary>
        private static readonly Regex VariablePattern = new Regex(@"\{\$([A-Za-z0-9_-]+)\}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Serves as the upper bound on the playlist's character count in Parse and on the running
        /// length of each expansion in ExpandVariables.
        /// </summary>
        internal const int MaximumManifestBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Any absolute http or https URI counts as HLS whatever its path. Other input counts only
        /// when its path, with surrounding quotes removed, ends in .m3u8 in any letter case.
        /// </summary>
        public static bool IsHlsInput(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            Uri remote;
            if (Uri.TryCreate(input.Trim(), UriKind.Absolute, out remote) && IsNetworkUri(remote)) return true;
            // Path.GetExtension can throw ArgumentException for characters that are invalid in a
            // path; such input is treated as not HLS.
            try { return string.Equals(Path.GetExtension(input.Trim().Trim('"')), ".m3u8", StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; }
        }
        public static bool IsNetworkUri(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
        /// <summary>
        /// Builds a label for display. For network URIs the credentials, query and fragment are
        /// dropped, keeping only scheme, host and path, capped at 500 characters. Other input is
        /// reduced to its file name, capped at 250.
        /// </summary>
        public static string DisplaySource(string input)
        {
            if (string.IsNullOrEmpty(input)) return "HLS";
            Uri uri;
            if (Uri.TryCreate(input, UriKind.Absolute, out uri) && IsNetworkUri(uri))
            {
                var builder = new UriBuilder(uri) { UserName = "", Password = "", Query = "", Fragment = "" };
                return SafeLabel(builder.Uri.GetLeftPart(UriPartial.Path), 500);
            }
            try { return SafeLabel(Path.GetFileName(input.Trim().Trim('"')), 250); }
            catch (ArgumentException) { return "HLS"; }
        }

        /// <summary>
        /// Drops control characters and stops once maximumLength characters have been kept. The
        /// limit applies to the output, so skipped characters do not count toward it.
        /// </summary>
        internal static string SafeLabel(string value, int maximumLength = 160)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var result = new StringBuilder(Math.Min(value.Length, maximumLength));
            foreach (char c in value)
            {
                if (result.Length >= maximumLength) break;
                if (!char.IsControl(c)) result.Append(c);
            }
            return result.ToString();
        }
        /// <summary>
        /// Matching ignores case and surrounding whitespace. Any codec starting with mp4a counts as
        /// audio; the other names must match exactly.
        /// </summary>
        internal static bool IsAudioCodec(string codec)
        {
            string text = codec.Trim().ToLowerInvariant();
            return text.StartsWith("mp4a", StringComparison.Ordinal) || text == "mp3" ||
                text == "aac" || text == "ac-3" || text == "ec-3" || text == "ac-4" ||
                text == "opus" || text == "flac" || text == "alac";
        }

        public static HlsManifest Parse(string text, Uri sourceUri)
        {
            return Parse(text, sourceUri, null);
        }

        /// <summary>
        /// inheritedVariables supplies the values for IMPORT definitions. The public overload
        /// passes null, so any IMPORT in a playlist parsed that way is rejected.
        /// </summary>
        internal static HlsManifest Parse(string text, Uri sourceUri,
            IDictionary<string, string> inheritedVariables)
        {
            if (sourceUri == null || !sourceUri.IsAbsoluteUri)
                throw new HlsException("HLS の読み込み元が正しくありません。");
            if (string.IsNullOrEmpty(text) || text.Length > MaximumManifestBytes || text.IndexOf('\0') >= 0)
                throw new HlsException("HLS プレイリストが空か、許容サイズを超えています。");
            // A leading byte-order mark is removed, and CRLF and lone CR endings are both turned
            // into LF before splitting. The header check below then compares exactly against the
            // trimmed first line.
            var lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != "#EXTM3U")
                throw new HlsException("HLS プレイリストではありません。m3u8 の URL またはファイルを指定してください。");
            // Variables are read from the raw lines before the trimming loop runs, so every
            // definition is known before any substitution takes place.
            var variables = ReadVariables(lines, sourceUri, inheritedVariables);
            // Each line is trimmed in place. Definition lines are blanked because they have
            // already been consumed. Substitution happens only in URI lines and in EXT-X- tags
            // containing a quoted value; other tags keep any {$...} text literally.
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = lines[i].Trim();
                if (lines[i].StartsWith("#EXT-X-DEFINE:", StringComparison.Ordinal)) lines[i] = "";
                else if (lines[i].Length > 0 && (lines[i][0] != '#' ||
                    (lines[i].StartsWith("#EXT-X-", StringComparison.Ordinal) && lines[i].Contains("=\""))))
                    lines[i] = ExpandVariables(lines[i], variables);
            }

            var variants = new List<HlsVariant>();
            var renditions = new List<HlsRendition>();
            var segments = new List<HlsSegment>();
            var encryption = new HashSet<string>(StringComparer.Ordinal);
            var unsupported = new HashSet<string>(StringComparer.Ordinal);
            var keys = new Dictionary<string, List<HlsAttribute>>(StringComparer.Ordinal);
            int version = 1, pendingStreamInf = -1;
            bool ended = false, hasLiveTimeline = false;
            double targetDuration = 0, pendingDuration = 0, totalDuration = 0;
            long nextSequence = 0;
            string pendingByteRange = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                // Only the line index of the stream-info tag is stored; its attributes are parsed
                // when the following URI line arrives. A second stream-info tag before that URI is
                // an error.
                if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal))
                { if (pendingStreamInf >= 0) throw new HlsException("HLS の映像プレイリスト URI がありません。"); pendingStreamInf = i; continue; }
                if (line.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal))
                {
                    var attr = ParseAttributes(AfterColon(line));
                    string type = Attribute(attr, "TYPE"), group = Attribute(attr, "GROUP-ID"), name = Attribute(attr, "NAME");
                    if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(group) || string.IsNullOrEmpty(name))
                        throw new HlsException("HLS のレンディション定義に TYPE、GROUP-ID または NAME がありません。");
                    string uri = Attribute(attr, "URI");
                    if (type == "SUBTITLES" && string.IsNullOrEmpty(uri))
                        throw new HlsException("HLS 字幕レンディションの URI がありません。");
                    // Ids are assigned in order of appearance (r0, r1, …). TagLine is an index
                    // into the normalized Lines array returned with the manifest.
                    renditions.Add(new HlsRendition {
                        Id = "r" + renditions.Count.ToString(CultureInfo.InvariantCulture), Type = type, GroupId = group, Name = name,
                        Language = Attribute(attr, "LANGUAGE"), Channels = Attribute(attr, "CHANNELS"),
                        IsDefault = Attribute(attr, "DEFAULT") == "YES", AutoSelect = Attribute(attr, "AUTOSELECT") == "YES",
                        Forced = Attribute(attr, "FORCED") == "YES", Uri = string.IsNullOrEmpty(uri) ? null : Resolve(sourceUri, uri),
                        TagLine = i, Attributes = attr });
                    continue;
                }
                if (line.StartsWith("#EXT-X-VERSION:", StringComparison.Ordinal)) { version = PositiveInt(AfterColon(line), 1); continue; }
                // Target duration, media sequence and EXTINF all set hasLiveTimeline. The flag
                // marks the playlist as containing media-playlist tags for the mixing check after
                // the loop.
                if (line.StartsWith("#EXT-X-TARGETDURATION:", StringComparison.Ordinal)) { targetDuration = Number(AfterColon(line)); hasLiveTimeline = true; continue; }
                if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:", StringComparison.Ordinal))
                {
                    // NumberStyles.None accepts only digits, so signs, spaces and decimals all
                    // fail and throw.
                    if (!long.TryParse(AfterColon(line), NumberStyles.None, CultureInfo.InvariantCulture, out nextSequence) || nextSequence < 0)
                        throw new HlsException("HLS のメディアシーケンス番号が正しくありません。");
                    hasLiveTimeline = true; continue;
                }
                // Only the text before the first comma is the duration; the title is ignored.
                // Unreadable values become 0 through Number.
                if (line.StartsWith("#EXTINF:", StringComparison.Ordinal)) { pendingDuration = Number(AfterColon(line).Split(',')[0]); hasLiveTimeline = true; continue; }
                if (line == "#EXT-X-ENDLIST") { ended = true; continue; }
                if (line.StartsWith("#EXT-X-BYTERANGE:", StringComparison.Ordinal)) { pendingByteRange = AfterColon(line); continue; }
                if (line.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal))
                {
                    var attr = ParseAttributes(AfterColon(line));
                    string method = Attribute(attr, "METHOD");
                    if (string.IsNullOrEmpty(method)) throw new HlsException("HLS の暗号化方式が指定されていません。");
                    encryption.Add(method);
                    // METHOD=NONE removes every stored key, so later segments are unencrypted.
                    // Otherwise the key is stored under its KEYFORMAT, defaulting to identity, and
                    // replaces any earlier key of the same format.
                    if (method == "NONE") keys.Clear();
                    else keys[Attribute(attr, "KEYFORMAT") ?? "identity"] = attr;
                    continue;
                }
                if (line.StartsWith("#EXT-X-SESSION-KEY:", StringComparison.Ordinal))
                {
                    var attr = ParseAttributes(AfterColon(line));
                    string method = Attribute(attr, "METHOD") ?? "不明"; encryption.Add(method);
                    // A session key in a non-identity format is only noted as unsupported rather
                    // than rejected. Identity session keys get the same checks as segment keys.
                    if (!IdentityKey(attr))
                        unsupported.Add("DRM のセッション鍵は使用しません。identity 鍵があるメディアのみ再生できます。");
                    else ValidateKey(attr, sourceUri);
                    continue;
                }
                if (line.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal))
                {
                    // 初期化セグメントにも AES-128-CBC の IV が必要。
                    var key = GetActiveKey(keys, sourceUri);
                    // GetActiveKey itself throws when only non-identity keys are in force, so a
                    // map tag after such a key fails here.
                    if (key != null && Attribute(key, "METHOD") == "AES-128" && string.IsNullOrEmpty(Attribute(key, "IV")))
                        throw new HlsException("AES-128 で暗号化された HLS 初期化セグメントには明示的な IV が必要です。");
                    continue;
                }
                if (line.StartsWith("#EXT-X-CONTENT-STEERING:", StringComparison.Ordinal))
                { unsupported.Add("Content Steering は初期プレイリストの範囲で再生します。"); continue; }
                if (line.StartsWith("#EXT-X-DATERANGE:", StringComparison.Ordinal) &&
                    Attribute(ParseAttributes(AfterColon(line)), "CLASS") == "com.apple.hls.daterange-schedule")
                { unsupported.Add("Date Range Schedules による追加コンテンツの挿入・更新には対応していません。"); continue; }
                if (line.StartsWith("#EXT-X-SKIP:", StringComparison.Ordinal))
                {
                    // A delta update that actually skips segments cannot be played because the
                    // skipped segments are absent. A skip tag with zero or unreadable
                    // SKIPPED-SEGMENTS is only noted.
                    if (PositiveLong(Attribute(ParseAttributes(AfterColon(line)), "SKIPPED-SEGMENTS")) > 0)
                        throw new HlsException("HLS の差分プレイリストには対応していません。_HLS_skip のない通常のプレイリスト URL を指定してください。");
                    unsupported.Add("LL-HLS は通常セグメントで再生します。低遅延・差分更新制御は未実装です。"); continue;
                }
                // A key preload hint gets its own note. Every other preload hint falls through to
                // the generic low-latency note below.
                if (line.StartsWith("#EXT-X-PRELOAD-HINT:", StringComparison.Ordinal) &&
                    Attribute(ParseAttributes(AfterColon(line)), "TYPE") == "KEY")
                { unsupported.Add("鍵の事前読み込みヒントを保持します。鍵は通常の EXT-X-KEY で必要になった時点で取得します。"); continue; }
                if (line.StartsWith("#EXT-X-PART:", StringComparison.Ordinal) ||
                    line.StartsWith("#EXT-X-SERVER-CONTROL:", StringComparison.Ordinal) ||
                    line.StartsWith("#EXT-X-PRELOAD-HINT:", StringComparison.Ordinal))
                { unsupported.Add("LL-HLS は通常セグメントで再生します。低遅延・差分更新制御は未実装です。"); continue; }
                // Any tag not recognized above is ignored.
                if (line[0] == '#') continue;
                if (pendingStreamInf >= 0)
                {
                    var attr = ParseAttributes(AfterColon(lines[pendingStreamInf]));
                    // A value such as 1280x720 splits into width 1280 and height 720. A missing or
                    // malformed value gives a different part count, leaving both at 0.
                    var resolution = (Attribute(attr, "RESOLUTION") ?? "").Split('x');
                    variants.Add(new HlsVariant {
                        Index = variants.Count, Uri = Resolve(sourceUri, line),
                        Bandwidth = PositiveLong(Attribute(attr, "BANDWIDTH")), AverageBandwidth = PositiveLong(Attribute(attr, "AVERAGE-BANDWIDTH")),
                        Width = resolution.Length == 2 ? PositiveInt(resolution[0], 0) : 0, Height = resolution.Length == 2 ? PositiveInt(resolution[1], 0) : 0,
                        FrameRate = Number(Attribute(attr, "FRAME-RATE")), Codecs = Attribute(attr, "CODECS") ?? "",
                        AudioGroup = Attribute(attr, "AUDIO"), SubtitleGroup = Attribute(attr, "SUBTITLES"),
                        VideoGroup = Attribute(attr, "VIDEO"), ClosedCaptionsGroup = Attribute(attr, "CLOSED-CAPTIONS"),
                        Name = Attribute(attr, "NAME"), TagLine = pendingStreamInf, UriLine = i, Attributes = attr });
                    pendingStreamInf = -1;
                    continue;
                }
                // The key is looked up, and so revalidated, for each segment. The segment records
                // the key's method, resolved URI and IV as they stand at that URI line.
                var activeKey = GetActiveKey(keys, sourceUri);
                segments.Add(new HlsSegment {
                    Uri = Resolve(sourceUri, line), SequenceNumber = nextSequence, DurationSeconds = pendingDuration,
                    KeyMethod = activeKey == null ? "NONE" : Attribute(activeKey, "METHOD"), KeyUri = activeKey == null ? null : Resolve(sourceUri, Attribute(activeKey, "URI")),
                    IV = activeKey == null ? null : Attribute(activeKey, "IV"), ByteRange = pendingByteRange });
                // The counter saturates instead of overflowing, so segments after long.MaxValue
                // share that number.
                if (nextSequence < long.MaxValue) nextSequence++;
                // Duration and byte range apply only to the segment just added and are cleared
                // here. A URI without a preceding EXTINF therefore gets duration 0.
                totalDuration += pendingDuration; pendingDuration = 0; pendingByteRange = null;
            }
            // A stream-info tag on the last line has no URI to attach to.
            if (pendingStreamInf >= 0) throw new HlsException("HLS の映像プレイリスト URI がありません。");
            // A playlist is a master as soon as it has one variant or rendition. Any segment or
            // media-timeline tag in it then makes it invalid.
            bool masterPlaylist = variants.Count > 0 || renditions.Count > 0;
            if (masterPlaylist && (hasLiveTimeline || segments.Count > 0))
                throw new HlsException("HLS のマスター定義とメディア定義が混在しています。");
            // IsLive holds only for media playlists without EXT-X-ENDLIST, and DurationSeconds is
            // set only for ended media playlists. Method and feature lists are sorted ordinally,
            // so output order does not depend on tag order. Lines holds the trimmed, expanded text
            // that TagLine and UriLine index into.
            return new HlsManifest { SourceUri = sourceUri, IsMaster = masterPlaylist,
                IsLive = !masterPlaylist && !ended, DurationSeconds = masterPlaylist || !ended ? (double?)null : totalDuration,
                TargetDurationSeconds = targetDuration, Version = version, Variants = variants.AsReadOnly(),
                Renditions = renditions.AsReadOnly(), Segments = segments.AsReadOnly(),
                EncryptionMethods = encryption.OrderBy(x => x, StringComparer.Ordinal).ToList().AsReadOnly(),
                UnsupportedFeatures = unsupported.OrderBy(x => x, StringComparer.Ordinal).ToList().AsReadOnly(),
                Lines = lines, Variables = variables };
        }
        /// <summary>
        /// A missing or empty KEYFORMAT counts as identity, matching the default used when keys are
        /// stored in Parse.
        /// </summary>
        internal static bool IdentityKey(List<HlsAttribute> attributes)
        { string format = Attribute(attributes, "KEYFORMAT"); return string.IsNullOrEmpty(format) || format == "identity"; }
        /// <summary>
        /// When keys of several formats are in force, the identity one is chosen. When none of them
        /// is identity, playback is refused with an error.
        /// </summary>
        private static List<HlsAttribute> GetActiveKey(Dictionary<string, List<HlsAttribute>> keys, Uri sourceUri)
        {
            if (keys.Count == 0) return null;
            List<HlsAttribute> attr;
            if (!keys.TryGetValue("identity", out attr))
                throw new HlsException("この HLS は DRM の鍵形式を使用しています。FairPlay、Widevine、PlayReady のライセンス取得には対応していません。");
            ValidateKey(attr, sourceUri); return attr;
        }
        /// <summary>
        /// Only AES-128 and SAMPLE-AES are accepted. Resolve is called only for its check, which
        /// throws on an unusable key URI; its result is discarded.
        /// </summary>
        private static void ValidateKey(List<HlsAttribute> attributes, Uri sourceUri)
        {
            string method = Attribute(attributes, "METHOD");
            if (method == "NONE") return;
            if (method != "AES-128" && method != "SAMPLE-AES")
                throw new HlsException("この HLS 暗号化方式には再生エンジンが対応していません（AES-256-GCM / SAMPLE-AES-CTR など）。");
            if (string.IsNullOrEmpty(Attribute(attributes, "URI"))) throw new HlsException("HLS の鍵 URI がありません。");
            Resolve(sourceUri, Attribute(attributes, "URI"));
            string iv = Attribute(attributes, "IV");
            // An IV is optional, but when present it must be 0x or 0X followed by 1 to 32 hex
            // digits. The limit of 34 characters is those 2 prefix characters plus 32 digits,
            // which is 128 bits.
            if (!string.IsNullOrEmpty(iv) && (!iv.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || iv.Length <= 2 ||
                iv.Length > 34 || iv.Substring(2).Any(c => !Uri.IsHexDigit(c))))
                throw new HlsException("HLS の IV が正しくありません。");
        }
        /// <summary>
        /// Relative values are resolved against the playlist's own URI, and absolute values are
        /// kept as they are. Blank values, embedded CR or LF, and values that do not form an
        /// absolute URI are rejected.
        /// </summary>
        internal static Uri Resolve(Uri sourceUri, string value)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0 ||
                !Uri.TryCreate(sourceUri, value, out uri) || !uri.IsAbsoluteUri)
                throw new HlsException("HLS 内の URI が正しくありません。");
            return uri;
        }
        /// <summary>
        /// Splits at the first colon only, so colons inside attribute values or URIs are kept. A
        /// line without a colon yields an empty string.
        /// </summary>
        internal static string AfterColon(string line)
        { int index = line.IndexOf(':'); return index < 0 ? "" : line.Substring(index + 1); }
        /// <summary>
        /// Reads a NAME=value list. Names may use only A–Z, digits and '-', up to 100 characters,
        /// and must be unique. Quoted values run to the next double quote with no escapes and may
        /// contain commas, so CODECS="a,b" is one attribute. After the closing quote only
        /// whitespace may precede the next comma. Unquoted values run to the next comma and are
        /// trimmed.
        /// </summary>
        internal static List<HlsAttribute> ParseAttributes(string text)
        {
            var result = new List<HlsAttribute>(); var names = new HashSet<string>(StringComparer.Ordinal); int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && (text[i] == ',' || char.IsWhiteSpace(text[i]))) i++;
                if (i == text.Length) break;
                int equals = text.IndexOf('=', i); if (equals < 0) throw new HlsException("HLS の属性一覧が正しくありません。");
                string name = text.Substring(i, equals - i).Trim();
                if (name.Length == 0 || name.Length > 100 || name.Any(c => !((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-')) || !names.Add(name))
                    throw new HlsException("HLS の属性名が正しくないか、重複しています。");
                i = equals + 1; bool quoted = i < text.Length && text[i] == '"'; string value;
                if (quoted)
                {
                    int close = text.IndexOf('"', i + 1); if (close < 0) throw new HlsException("HLS の引用符が閉じられていません。");
                    value = text.Substring(i + 1, close - i - 1); i = close + 1;
                    while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                    if (i < text.Length && text[i] != ',') throw new HlsException("HLS 属性の区切りが正しくありません。");
                }
                else { int comma = text.IndexOf(',', i); if (comma < 0) comma = text.Length; value = text.Substring(i, comma - i).Trim(); i = comma; }
                result.Add(new HlsAttribute { Name = name, Value = value, Quoted = quoted });
            }
            return result;
        }
        /// <summary>
        /// Returns the first attribute with that exact name, or null when it is absent.
        /// ParseAttributes rejects duplicate names, so at most one can match in parsed lists.
        /// </summary>
        internal static string Attribute(List<HlsAttribute> attributes, string name)
        { var value = attributes.FirstOrDefault(x => x.Name == name); return value == null ? null : value.Value; }
        /// <summary>
        /// A null value removes the attribute. An existing attribute keeps its position and takes
        /// the new value and quoting; a new one is appended at the end.
        /// </summary>
        internal static void SetAttribute(List<HlsAttribute> attributes, string name, string value, bool quoted)
        {
            var existing = attributes.FirstOrDefault(x => x.Name == name);
            if (value == null) { if (existing != null) attributes.Remove(existing); return; }
            if (existing == null) { existing = new HlsAttribute { Name = name }; attributes.Add(existing); }
            existing.Value = value; existing.Quoted = quoted;
        }
        /// <summary>
        /// Writes the list back in ParseAttributes syntax, quoting by each attribute's Quoted flag.
        /// Values are not escaped, which relies on quoted values never containing a double quote.
        /// </summary>
        internal static string FormatAttributes(List<HlsAttribute> attributes)
        { return string.Join(",", attributes.Select(x => x.Name + "=" + (x.Quoted ? "\"" + x.Value + "\"" : x.Value))); }
        private static Dictionary<string, string> ReadVariables(string[] lines, Uri source, IDictionary<string, string> inherited)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in lines.Where(x => x.Trim().StartsWith("#EXT-X-DEFINE:", StringComparison.Ordinal)))
            {
                var attr = ParseAttributes(AfterColon(raw.Trim())); string name = Attribute(attr, "NAME");
                string import = Attribute(attr, "IMPORT"), query = Attribute(attr, "QUERYPARAM"); string value;
                // Exactly one of NAME, IMPORT and QUERYPARAM must be present. With NAME, the value
                // comes from VALUE, and a missing VALUE fails the validation below.
                if ((name != null ? 1 : 0) + (import != null ? 1 : 0) + (query != null ? 1 : 0) != 1) throw new HlsException("HLS の変数定義が正しくありません。");
                if (import != null)
                {
                    name = import;
                    if (inherited == null || !inherited.TryGetValue(import, out value)) throw new HlsException("HLS のインポート変数が見つかりません。");
                }
                else if (query != null)
                {
                    // The value is looked up in the playlist URI's own query string, decoded.
                    name = query; value = QueryValue(source.Query, query);
                    if (value == null) throw new HlsException("HLS に必要な URL クエリ変数がありません。");
                }
                else value = Attribute(attr, "VALUE");
                // Names are limited to ASCII letters, digits, '-' and '_', the same set
                // VariablePattern captures. Values may not contain control characters or double
                // quotes, and a name defined twice is rejected.
                if (string.IsNullOrEmpty(name) || name.Length > 100 || !name.All(c => (char.IsLetterOrDigit(c) && c < 128) || c == '-' || c == '_') || value == null ||
                    value.Any(char.IsControl) || value.IndexOf('"') >= 0 || result.ContainsKey(name))
                    throw new HlsException("HLS の変数が正しくないか、重複しています。");
                result.Add(name, value);
            }
            // Values may refer to other variables. Each value is expanded against the whole
            // dictionary, and because ExpandVariables repeats passes, the order in which keys are
            // visited does not change the result.
            foreach (string key in result.Keys.ToArray()) result[key] = ExpandVariables(result[key], result);
            return result;
        }
        /// <summary>
        /// At most 12 passes are made. If a reference remains afterwards, the definitions are
        /// treated as circular; for example, A={$B} with B={$A} keeps swapping and fails. Undefined
        /// names fail at once.
        /// </summary>
        private static string ExpandVariables(string value, IDictionary<string, string> variables)
        {
            // Each pass can multiply the length, so the size check runs at every replacement,
            // before the pass has built its result, and not only at the end.
            for (int i = 0; i < 12 && VariablePattern.IsMatch(value); i++)
            {
                long length = value.Length;
                value = VariablePattern.Replace(value, match => {
                    string replacement; if (!variables.TryGetValue(match.Groups[1].Value, out replacement)) throw new HlsException("HLS の参照変数が定義されていません。");
                    // length tracks the result size without building it. For example, replacing
                    // {$X} (4 characters) with a 10-character value adds 6.
                    length += replacement.Length - match.Length;
                    if (length > MaximumManifestBytes) throw new HlsException("HLS の変数展開が大きすぎます。");
                    return replacement;
                });
            }
            if (VariablePattern.IsMatch(value)) throw new HlsException("HLS の変数定義が循環しています。");
            return value;
        }
        /// <summary>
        /// The query is split on '&amp;'. Keys and values are percent-decoded, and the first
        /// matching key wins. A key without '=' yields an empty string, and a missing key yields
        /// null.
        /// </summary>
        internal static string QueryValue(string query, string name)
        {
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                int equals = pair.IndexOf('='); string key = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                if (key == name) return Uri.UnescapeDataString(equals < 0 ? "" : pair.Substring(equals + 1));
            }
            return null;
        }
        /// <summary>
        /// NumberStyles.None accepts plain digits only, so signs, spaces and decimals give the
        /// fallback.
        /// </summary>
        private static int PositiveInt(string value, int fallback)
        { int result; return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) && result >= 0 ? result : fallback; }
        private static long PositiveLong(string value)
        { long result; return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) && result >= 0 ? result : 0; }
        /// <summary>
        /// Only digits and a decimal point are accepted, so 6.006 parses but -1, 1e3 or padded text
        /// yield 0, as do NaN and infinity.
        /// </summary>
        private static double Number(string value)
        { double result; return double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result) && !double.IsNaN(result) && !double.IsInfinity(result) && result >= 0 ? result : 0; }
    }
}
