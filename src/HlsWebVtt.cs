/*
 * Reshapes WebVTT subtitle text fetched from HLS segments into a single timeline and joins
 * segments. Normalize parses the text into header lines and blocks, moves every cue by the
 * X-TIMESTAMP-MAP offset after correcting for 33-bit MPEG-TS wraparound, subtracts a rebase, drops
 * or clips cues that fall before zero, and renders text without the map line. Merge accepts only
 * such map-free output: it collects header lines, non-cue blocks and cues across segments with
 * duplicates removed, then orders cues by start time. HlsSessionLease ties a playback URL to a
 * session until it is disposed.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

using System.Net.Security;
using System.Net.WebSockets;

namespace ZenneLia
{
    public sealed class HlsSubtitleSource
    {
        public string Url { get; internal set; }
        public string Name { get; internal set; }
        public string Language { get; internal set; }
    }

    /// <summary>
    /// Dispose swaps the session out atomically, so ReleaseLease runs at most once even if several
    /// threads dispose the lease.
    /// </summary>
    public sealed class HlsSessionLease : IDisposable
    {
        private HlsSession session;
        private readonly Action requestEndOfInput;
        public string PlaybackUrl { get; private set; }

        internal HlsSessionLease(HlsSession session, string playbackUrl, Action requestEndOfInput)
        {
            this.session = session;
            PlaybackUrl = playbackUrl;
            this.requestEndOfInput = requestEndOfInput;
        }

        public void RequestEndOfInput()
        {
            // Once Dispose has cleared the session, end-of-input requests are no longer forwarded.
            if (Volatile.Read(ref session) != null) requestEndOfInput();
        }

        public void Dispose()
        {
            HlsSession current = Interlocked.Exchange(ref session, null);
            if (current != null) current.ReleaseLease();
        }
    }

    public static class HlsWebVtt
    {
        private const int MaximumTextCharacters = 4 * 1024 * 1024;
        private const int MaximumMergedCharacters = 16 * 1024 * 1024;
        /// <summary>
        /// Length in seconds of the 2^33-tick, 90 kHz MPEG-TS clock cycle, about 95443.718 s;
        /// offsets are shifted by whole multiples of it.
        /// </summary>
        private const double WrapSeconds = 8589934592.0 / 90000.0;
        /// <summary>
        /// Bound on the magnitude of any parsed, shifted or supplied time, checked before
        /// formatting.
        /// </summary>
        private const double MaximumSeconds = 900000000000.0;

        /// <summary>
        /// Parsed form of one WebVTT text; the X-TIMESTAMP-MAP line is stored in the map fields
        /// instead of Header, so rendering drops it.
        /// </summary>
        private sealed class Document
        {
            public readonly List<string> Header = new List<string>();
            public readonly List<Block> Blocks = new List<Block>();
            public bool HasMap;
            public double MapLocalSeconds;
            public double MapMpegSeconds;
        }

        /// <summary>
        /// Lines keeps the raw block text; TimingLine is 0, or 1 when an identifier line comes
        /// first; Order is assigned only by Merge as a tie-break.
        /// </summary>
        private sealed class Block
        {
            public string[] Lines;
            public bool IsCue;
            public int TimingLine;
            public int Order;
            public double Start;
            public double End;
            public string Settings;
        }

        /// <summary>
        /// Hours are optional and may have more than two digits; milliseconds need exactly three
        /// digits, so "01:02:03.450" gives 3723.45 s and "1:02.5" is rejected.
        /// </summary>
        private static readonly Regex ClockPattern = new Regex(
            "^(?:([0-9]{2,}):)?([0-5][0-9]):([0-5][0-9])\\.([0-9]{3})$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 3 keeps the cue settings with their leading whitespace, so they can be appended
        /// verbatim after a rewritten timing line.
        /// </summary>
        private static readonly Regex CuePattern = new Regex(
            "^([^ \\t]+)[ \\t]+-->[ \\t]+([^ \\t]+)([ \\t].*)?$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Deliberately loose match; a malformed tag such as "&lt;1:2&gt;" is caught and rejected
        /// by ParseClock.
        /// </summary>
        private static readonly Regex InlineTimestampPattern = new Regex(
            "<([0-9][0-9:.]*)>",
            RegexOptions.CultureInvariant);

        public static string Normalize(string text,
            double? expectedMpegTimestampSeconds = null,
            double rebaseSeconds = 0.0)
        {
            if (!Finite(rebaseSeconds) || Math.Abs(rebaseSeconds) > MaximumSeconds ||
                (expectedMpegTimestampSeconds.HasValue &&
                    (!Finite(expectedMpegTimestampSeconds.Value) ||
                     Math.Abs(expectedMpegTimestampSeconds.Value) > MaximumSeconds))) {
                throw Error("字幕の時刻補正値が正しくありません。");
            }

            Document document = Parse(text);
            // Offset maps cue time to MPEG-TS time: LOCAL 00:00:00.000 with MPEGTS:900000 gives 10
            // s.
            double offset = document.HasMap
                ? document.MapMpegSeconds - document.MapLocalSeconds
                : 0.0;
            Block firstCue = document.Blocks.FirstOrDefault(b => b.IsCue);
            // The map alone is ambiguous after wraparound, so whole wraps are added to bring the
            // first cue nearest the expected timestamp: expected 95453.7 with the first cue mapped
            // to 10 gives (95443.7 / 95443.718) rounding to 1, so one wrap is added.
            if (document.HasMap && firstCue != null && expectedMpegTimestampSeconds.HasValue) {
                double playerStart = firstCue.Start + offset;
                double wrapCount = Math.Round(
                    (expectedMpegTimestampSeconds.Value - playerStart) / WrapSeconds,
                    MidpointRounding.AwayFromZero);
                offset += wrapCount * WrapSeconds;
            }
            offset -= rebaseSeconds;

            List<Block> output = new List<Block>();
            foreach (Block block in document.Blocks) {
                if (!block.IsCue) { output.Add(block); continue; }
                double start = block.Start + offset;
                double end = block.End + offset;
                if (!Finite(start) || !Finite(end) ||
                    Math.Abs(start) > MaximumSeconds || Math.Abs(end) > MaximumSeconds)
                    throw Error("字幕の時刻が処理できる範囲を超えています。");
                // Cues ending at or before zero are dropped; cues starting before zero are clipped
                // to start at zero.
                if (end <= 0.0) continue;
                start = Math.Max(0.0, start);
                end = Math.Max(0.0, end);
                // Compared at millisecond precision so a cue that rounds to zero length is dropped
                // instead of being written with equal times.
                if (ToMilliseconds(end) <= ToMilliseconds(start)) continue;
                // Without a map or rebase the offset is zero, so the original lines are kept
                // untouched.
                if (document.HasMap || rebaseSeconds != 0.0) {
                    block.Lines[block.TimingLine] = FormatClock(start) + " --> " + FormatClock(end) + block.Settings;
                    double previous = block.Start;
                    for (int i = block.TimingLine + 1; i < block.Lines.Length; i++) {
                        block.Lines[i] = InlineTimestampPattern.Replace(block.Lines[i], match => {
                            double old = ParseClock(match.Groups[1].Value);
                            // Inline tags are checked on the original, unshifted times and must
                            // rise strictly after the cue start and stay before its end.
                            if (old <= previous || old >= block.End)
                                throw Error("字幕内の時刻タグが開始・終了時刻の範囲外です。");
                            previous = old;
                            double value = old + offset;
                            // Tags that would fall at or before the clipped start are removed.
                            return ToMilliseconds(value) > ToMilliseconds(start)
                                ? "<" + FormatClock(value) + ">"
                                : "";
                        });
                    }
                }
                output.Add(block);
            }
            return Render(document.Header, output, MaximumTextCharacters);
        }

        /// <summary>
        /// Segments must already be normalized; any leftover X-TIMESTAMP-MAP makes the merge fail.
        /// </summary>
        public static string Merge(IEnumerable<string> normalizedSegments)
        {
            if (normalizedSegments == null) throw Error("結合する字幕データがありません。");
            List<string> header = new List<string> { "WEBVTT" };
            HashSet<string> headerSeen = new HashSet<string>(StringComparer.Ordinal) { "WEBVTT" };
            List<Block> styleBlocks = new List<Block>();
            HashSet<string> styleSeen = new HashSet<string>(StringComparer.Ordinal);
            List<Block> cues = new List<Block>();
            HashSet<string> cueSeen = new HashSet<string>(StringComparer.Ordinal);
            long inputLength = 0L;
            int order = 0;
            foreach (string value in normalizedSegments) {
                if (value == null) throw Error("字幕データが空です。");
                inputLength += value.Length;
                // The combined input may not exceed eight times the single-text limit, about 32
                // million characters.
                if (inputLength > 8L * MaximumTextCharacters) throw Error("結合する字幕データが大きすぎます。");
                Document document = Parse(value);
                if (document.HasMap) throw Error("字幕の時刻を正規化してから結合してください。");
                // The first line of each segment is skipped because the output always begins with
                // a bare "WEBVTT"; later header lines are kept once each in first-seen order.
                foreach (string line in document.Header.Skip(1))
                    if (headerSeen.Add(line)) header.Add(line);
                foreach (Block block in document.Blocks) {
                    // Order is counted across all segments, so equal start times keep their input
                    // order.
                    block.Order = order++;
                    if (!block.IsCue) {
                        // NOTE, STYLE and REGION blocks are deduplicated by their exact text.
                        string signature = string.Join("\n", block.Lines);
                        if (styleSeen.Add(signature)) styleBlocks.Add(block);
                        continue;
                    }
                    string payload = string.Join("\n", block.Lines.Skip(block.TimingLine + 1));
                    // Cue identity uses millisecond times, sorted settings and payload but not the
                    // cue identifier, so the same cue repeated in overlapping segments under
                    // different identifiers is kept once.
                    string signatureValue =
                        ToMilliseconds(block.Start).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                        ToMilliseconds(block.End).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                        NormalizeSettings(block.Settings) + "\n" + payload;
                    if (cueSeen.Add(signatureValue)) cues.Add(block);
                }
            }
            // Non-cue blocks come first in first-seen order, followed by cues sorted by start and
            // then by Order.
            List<Block> ordered = styleBlocks.Concat(
                cues.OrderBy(c => c.Start).ThenBy(c => c.Order)).ToList();
            return Render(header, ordered, MaximumMergedCharacters);
        }

        private static Document Parse(string text)
        {
            // Empty text, text over 4 Mi characters and text containing NUL are all rejected
            // before any parsing.
            if (string.IsNullOrEmpty(text) || text.Length > MaximumTextCharacters || text.IndexOf('\0') >= 0)
                throw Error("WebVTT 字幕が空か、許容サイズを超えています。");
            if (text[0] == '\uFEFF') text = text.Substring(1);
            // CRLF and lone CR become LF so blank-line block splitting works for any line ending.
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split(new[] { '\n' });
            // The first line must be exactly "WEBVTT" or "WEBVTT" followed by a space or tab, and
            // may not contain a timing arrow.
            if (lines.Length == 0 || (!lines[0].Equals("WEBVTT") &&
                !lines[0].StartsWith("WEBVTT ", StringComparison.Ordinal) &&
                !lines[0].StartsWith("WEBVTT\t", StringComparison.Ordinal)) || lines[0].Contains("-->"))
                throw Error("WebVTT 形式の字幕ではありません。");
            Document document = new Document();
            document.Header.Add(lines[0]);
            int index = 1;
            // The header runs until the first empty line; a timing line inside it means the blank
            // separator is missing.
            while (index < lines.Length && lines[index].Length != 0) {
                string headerLine = lines[index];
                if (headerLine.StartsWith("X-TIMESTAMP-MAP", StringComparison.Ordinal)) {
                    if (document.HasMap || !headerLine.StartsWith("X-TIMESTAMP-MAP=", StringComparison.Ordinal))
                        throw Error("字幕の X-TIMESTAMP-MAP 指定が正しくありません。");
                    ParseMap(headerLine.Substring("X-TIMESTAMP-MAP=".Length), document);
                } else if (headerLine.Contains("-->")) {
                    throw Error("WebVTT ヘッダーと字幕の間に空行が必要です。");
                } else {
                    document.Header.Add(headerLine);
                }
                index++;
            }
            // Blocks are separated by one or more empty lines; trailing empty lines yield no
            // block.
            while (index < lines.Length) {
                while (index < lines.Length && lines[index].Length == 0) index++;
                if (index >= lines.Length) break;
                List<string> block = new List<string>();
                while (index < lines.Length && lines[index].Length != 0) block.Add(lines[index++]);
                Block parsed = new Block { Lines = block.ToArray() };
                string first = block[0];
                // NOTE, STYLE and REGION blocks are stored as-is and never shifted.
                if (first == "NOTE" || first.StartsWith("NOTE ", StringComparison.Ordinal) ||
                    first.StartsWith("NOTE\t", StringComparison.Ordinal) || first == "STYLE" || first == "REGION") {
                    document.Blocks.Add(parsed);
                    continue;
                }
                // A block whose first line lacks "-->" is treated as having an identifier line
                // before its timing line.
                int timing = first.Contains("-->") ? 0 : 1;
                if (timing >= block.Count) throw Error("字幕の開始・終了時刻がありません。");
                Match cue = CuePattern.Match(block[timing]);
                if (!cue.Success) throw Error("字幕の開始・終了時刻が正しくありません。");
                parsed.Start = ParseClock(cue.Groups[1].Value);
                parsed.End = ParseClock(cue.Groups[2].Value);
                if (parsed.End <= parsed.Start) throw Error("字幕の終了時刻は開始時刻より後に指定する必要があります。");
                parsed.TimingLine = timing;
                parsed.Settings = cue.Groups[3].Success ? cue.Groups[3].Value : "";
                parsed.IsCue = true;
                document.Blocks.Add(parsed);
            }
            return document;
        }

        /// <summary>
        /// LOCAL and MPEGTS must each appear exactly once, separated by commas; a repeated or
        /// unknown key throws, so "LOCAL:00:00.000,MPEGTS:900000" gives a local time of 0 and an
        /// MPEG time of 10 s.
        /// </summary>
        private static void ParseMap(string value, Document document)
        {
            bool local = false, mpeg = false;
            foreach (string part in value.Split(',')) {
                string item = part.Trim();
                if (item.StartsWith("LOCAL:", StringComparison.Ordinal) && !local) {
                    document.MapLocalSeconds = ParseClock(item.Substring("LOCAL:".Length));
                    local = true;
                } else if (item.StartsWith("MPEGTS:", StringComparison.Ordinal) && !mpeg) {
                    string number = item.Substring("MPEGTS:".Length);
                    ulong timestamp;
                    // Digits only, with no sign or whitespace, and at most 2^33 - 1.
                    if (number.Length == 0 || number.Any(c => c < '0' || c > '9') ||
                        !ulong.TryParse(number, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out timestamp) ||
                        timestamp > 8589934591UL)
                        throw Error("字幕の MPEGTS 時刻は 33 ビットの非負整数で指定してください。");
                    document.MapMpegSeconds = timestamp / 90000.0;
                    mpeg = true;
                } else {
                    throw Error("字幕の X-TIMESTAMP-MAP 指定が正しくありません。");
                }
            }
            if (!local || !mpeg)
                throw Error("字幕の X-TIMESTAMP-MAP には LOCAL と MPEGTS が必要です。");
            document.HasMap = true;
        }

        private static double ParseClock(string value)
        {
            Match match = ClockPattern.Match(value);
            if (!match.Success) throw Error("字幕の時刻は hh:mm:ss.mmm または mm:ss.mmm で指定してください。");
            long hours = 0;
            // Hours parse as long, so a digit run too long for long throws instead of overflowing.
            if (match.Groups[1].Success && !long.TryParse(match.Groups[1].Value,
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out hours))
                throw Error("字幕の時刻が処理できる範囲を超えています。");
            double result = hours * 3600.0 + int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 60 +
                int.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) +
                int.Parse(match.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture) / 1000.0;
            if (!Finite(result) || result > MaximumSeconds) throw Error("字幕の時刻が処理できる範囲を超えています。");
            return result;
        }

        /// <summary>
        /// Rounds half away from zero; 3723.45 s becomes 3723450 ms.
        /// </summary>
        private static long ToMilliseconds(double seconds)
        {
            return (long)Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);
        }

        private static string FormatClock(double seconds)
        {
            long totalMilliseconds = ToMilliseconds(seconds);
            // Hours are not wrapped, so times past 99 hours print with three or more digits.
            long hours = totalMilliseconds / 3600000;
            long minutes = totalMilliseconds / 60000 % 60;
            long sec = totalMilliseconds / 1000 % 60;
            long ms = totalMilliseconds % 1000;
            return hours.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" +
                minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" +
                sec.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "." +
                ms.ToString("000", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits on spaces and tabs and sorts the pieces, so "line:0 align:start" and
        /// "\talign:start  line:0" compare equal.
        /// </summary>
        private static string NormalizeSettings(string settings)
        {
            return string.Join(" ", settings.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(s => s, StringComparer.Ordinal));
        }

        /// <summary>
        /// Output is the header, a blank line, then each block followed by a blank line; the size
        /// limit is checked after every append, so oversized output fails early.
        /// </summary>
        private static string Render(IEnumerable<string> header, IEnumerable<Block> blocks, int maximum)
        {
            StringBuilder result = new StringBuilder(string.Join("\n", header));
            result.Append("\n\n");
            if (result.Length > maximum) throw Error("字幕データが許容サイズを超えています。");
            foreach (Block block in blocks) {
                result.Append(string.Join("\n", block.Lines)).Append("\n\n");
                if (result.Length > maximum) throw Error("字幕データが許容サイズを超えています。");
            }
            return result.ToString();
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static HlsException Error(string message)
        {
            return new HlsException(message);
        }
    }
}
