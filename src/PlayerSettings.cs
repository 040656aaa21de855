/*
 * Holds user preferences and per-file resume positions with their defaults. Validate repairs them
 * after loading: it clamps ranges, maps names to canonical values, and removes duplicates from
 * lists and caps their length. Values are only guaranteed to be in range after Validate has run.
 * The file also defines ResumeEntry records and ABLoopRange, which keeps the A–B loop points
 * consistent with each other. HardwareDecodeModes maps mode strings to a canonical set, display
 * names and a description of the decoding actually in use. HardwareDecoding and
 * HardwareDecoderMode share one backing field, so writing either property changes what the other
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZenneLia
{
    // 破損・型違い・範囲外の値は、ここで安全な既定値へ戻す。
    public sealed class PlayerSettings
    {
        /// <summary>
        /// int.MinValue means no saved position, and ValidateCoordinate passes it through without
        /// clamping.
        /// </summary>
        public int WindowX { get; set; } = int.MinValue;
        public int WindowY { get; set; } = int.MinValue;
        public int WindowWidth { get; set; } = 1100;
        public int WindowHeight { get; set; } = 740;
        public bool Maximized { get; set; }
        public int WindowDpi { get; set; } = 96;
        public int Volume { get; set; } = 70;
        public bool Muted { get; set; }
        public double Speed { get; set; } = 1.0;
        public double Zoom { get; set; } = 1.0;
        public bool AlwaysOnTop { get; set; }
        /// <summary>
        /// A boolean view of hardwareDecoderMode. Setting false stores "no". Setting true changes
        /// "no" to "auto" and otherwise keeps the specific mode already chosen.
        /// </summary>
        public bool HardwareDecoding
        {
            get { return hardwareDecoderMode != "no"; }
            set
            {
                if (!value) hardwareDecoderMode = "no";
                else if (hardwareDecoderMode == "no") hardwareDecoderMode = "auto";
            }
        }
        private string hardwareDecoderMode = "auto";
        /// <summary>
        /// The setter normalizes using the current HardwareDecoding state. An unknown name
        /// therefore becomes "auto" while hardware decoding is on, and "no" while it is off.
        /// </summary>
        public string HardwareDecoderMode
        {
            get { return hardwareDecoderMode; }
            set { hardwareDecoderMode = HardwareDecodeModes.Normalize(value, HardwareDecoding); }
        }
        /// <summary>
        /// Remembers the last mode other than "no"; Validate never leaves it as "no".
        /// </summary>
        public string LastHardwareDecoderMode { get; set; } = "auto";
        public EnhancementSettings EnhancementDefault { get; set; } = new EnhancementSettings();
        public bool PlaylistVisible { get; set; }
        public bool MediaInfoVisible { get; set; }
        public bool PlaylistRepeat { get; set; }
        public string MultiVideoLayout { get; set; } = "Auto";
        public int MultiVideoColumns { get; set; } = 2;
        public bool ResumeEnabled { get; set; } = true;
        public bool FileRepeat { get; set; } = true;
        internal bool RepeatDefaultMigrated { get; set; }
        public int FileRepeatPolicyVersion { get; set; } = 1;
        public string ScreenshotDirectory { get; set; } = DefaultScreenshotDirectory();
        public List<string> RecentFiles { get; set; } = new List<string>();
        public List<ResumeEntry> ResumeEntries { get; set; } = new List<ResumeEntry>();

        /// <summary>
        /// Falls back to a Pictures folder under the user profile when MyPictures is empty, then
        /// appends the application folder.
        /// </summary>
        private static string DefaultScreenshotDirectory()
        {
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(directory)) directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            return Path.Combine(directory, "ZenneLia");
        }

        /// <summary>
        /// Repairs the object in place. Null lists and a null EnhancementDefault are replaced
        /// rather than rejected.
        /// </summary>
        internal void Validate()
        {
            EnhancementDefault = (EnhancementDefault ?? new EnhancementSettings()).ForDefault();
            WindowX = ValidateCoordinate(WindowX); WindowY = ValidateCoordinate(WindowY);
            WindowWidth = Clamp(WindowWidth, 320, 16384);
            WindowHeight = Clamp(WindowHeight, 240, 16384);
            WindowDpi = Clamp(WindowDpi, 48, 768);
            Volume = Clamp(Volume, 0, 100);
            Speed = FiniteClamp(Speed, 0.25, 4.0, 1.0);
            Zoom = FiniteClamp(Zoom, 0.1, 10.0, 1.0);
            HardwareDecoderMode = HardwareDecodeModes.Normalize(HardwareDecoderMode, HardwareDecoding);
            LastHardwareDecoderMode = HardwareDecodeModes.Normalize(LastHardwareDecoderMode, true);
            // Copies the active mode into the remembered mode. For example, mode d3d11va sets the
            // last mode to d3d11va, while mode "no" keeps the previous last mode.
            if (HardwareDecoderMode != "no") LastHardwareDecoderMode = HardwareDecoderMode;
            if (LastHardwareDecoderMode == "no") LastHardwareDecoderMode = "auto";
            // Matches case-insensitively and stores the canonical spelling: "grid" becomes "Grid",
            // and an unknown value becomes "Auto".
            string layout = "Auto";
            foreach (string candidate in new[] { "Auto", "Grid", "Vertical", "Horizontal", "Columns" })
                if (string.Equals(candidate, MultiVideoLayout, StringComparison.OrdinalIgnoreCase)) layout = candidate;
            MultiVideoLayout = layout;
            MultiVideoColumns = Clamp(MultiVideoColumns, 1, 8);
            FileRepeatPolicyVersion = Math.Max(1, FileRepeatPolicyVersion);
            // Keeps the first 20 distinct normalized paths in their stored order, comparing
            // without regard to case. Paths that normalize to empty are dropped.
            List<string> recent = new List<string>();
            var recentSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in RecentFiles ?? new List<string>())
            {
                string normalized = FileTypes.NormalizePath(path);
                if (normalized.Length > 0 && recentSeen.Add(normalized)) recent.Add(normalized);
                if (recent.Count == 20) break;
            }
            RecentFiles = recent;
            List<ResumeEntry> valid = new List<ResumeEntry>();
            recentSeen.Clear();
            // Drops null entries, entries with a non-finite, negative or oversized position,
            // entries with a negative length or write time, entries with an empty path, and
            // entries with an unparsable date. A date with no offset is read as UTC.
            foreach (ResumeEntry entry in ResumeEntries ?? new List<ResumeEntry>())
            {
                if (entry == null || !PlayerTime.IsFinite(entry.Position) || entry.Position < 0 || entry.Position > TimeSpan.MaxValue.TotalSeconds ||
                    entry.FileLength < 0 || entry.LastWriteTicks < 0) continue;
                string normalized = FileTypes.NormalizePath(entry.Path);
                if (normalized.Length == 0 || !DateTimeOffset.TryParse(entry.UpdatedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset updated)) continue;
                entry.Path = normalized;
                // Rewrites the date in round-trip "o" UTC form, so that ordinal string order
                // matches time order for the sort below.
                entry.UpdatedUtc = updated.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
                valid.Add(entry);
            }
            // Comparing right to left sorts the entries newest first.
            valid.Sort(delegate(ResumeEntry left, ResumeEntry right) { return string.CompareOrdinal(right.UpdatedUtc, left.UpdatedUtc); });
            ResumeEntries = new List<ResumeEntry>();
            // The set is reused after Clear and keeps its case-insensitive comparer. Only the
            // newest entry for each path survives, with at most 200 entries.
            foreach (ResumeEntry entry in valid)
            {
                if (recentSeen.Add(entry.Path)) ResumeEntries.Add(entry);
                if (ResumeEntries.Count == 200) break;
            }
            string directory = FileTypes.NormalizePath(ScreenshotDirectory);
            ScreenshotDirectory = directory.Length > 0 ? directory : DefaultScreenshotDirectory();
        }

        /// <summary>
        /// Preserves the int.MinValue sentinel and clamps any other value to ±100000.
        /// </summary>
        private static int ValidateCoordinate(int value)
        {
            return value == int.MinValue ? value : Clamp(value, -100000, 100000);
        }

        private static int Clamp(int value, int min, int max)
        {
            return Math.Min(max, Math.Max(min, value));
        }

        /// <summary>
        /// Non-finite input returns the fallback, because clamping NaN with Math.Min and Math.Max
        /// would still return NaN.
        /// </summary>
        private static double FiniteClamp(double value, double min, double max, double fallback)
        {
            return !PlayerTime.IsFinite(value) ? fallback : Math.Min(max, Math.Max(min, value));
        }
    }

    public sealed class ResumeEntry
    {
        public string Path { get; set; }
        public double Position { get; set; }
        public string UpdatedUtc { get; set; }
        public long FileLength { get; set; }
        public long LastWriteTicks { get; set; }
    }

    /// <summary>
    /// A and B are optional loop points in seconds. Enabled is true only when both are set and B is
    /// more than 0.05 s after A.
    /// </summary>
    public sealed class ABLoopRange
    {
        public double? A { get; private set; }
        public double? B { get; private set; }
        public bool Enabled { get { return A.HasValue && B.HasValue && B.Value > A.Value + 0.05; } }

        /// <summary>
        /// An invalid or negative position clears both points. A B that is no longer more than 0.05
        /// s after the new A is dropped; for example, setting A to 10 clears a B of 10.03.
        /// </summary>
        public void SetA(double position)
        {
            if (!PlayerTime.IsFinite(position) || position < 0) { Clear(); return; }
            A = position;
            if (B.HasValue && B.Value <= position + 0.05) B = null;
        }

        /// <summary>
        /// B is checked against A, or against 0 when A is unset. A rejected B returns false and
        /// leaves the state unchanged. Setting B without A sets A to 0, so the loop runs from the
        /// start: SetB(30) gives 0–30, and SetB(0.04) fails.
        /// </summary>
        public bool SetB(double position)
        {
            double start = A.GetValueOrDefault();
            if (!PlayerTime.IsFinite(position) || position <= start + 0.05) return false;
            if (!A.HasValue) A = 0;
            B = position;
            return true;
        }

        /// <summary>
        /// Clearing one point keeps the other, and Enabled stays false until both are set again.
        /// </summary>
        public void ClearA() { A = null; }
        public void ClearB() { B = null; }
        public void Clear() { A = null; B = null; }
    }

    public static class HardwareDecodeModes
    {
        /// <summary>
        /// SupportedModes lists only these values. "nvdec" and "dxva2" are not in the list but
        /// still pass through Normalize unchanged.
        /// </summary>
        private static readonly string[] Modes = {
            "auto", "auto-copy", "d3d11va", "d3d11va-copy",
            "nvdec-copy", "dxva2-copy", "no" };
        private static readonly HashSet<string> ModeSet = new HashSet<string>(Modes, StringComparer.Ordinal);

        /// <summary>
        /// Returns a copy so callers cannot change the shared array.
        /// </summary>
        public static string[] SupportedModes { get { return (string[])Modes.Clone(); } }

        /// <summary>
        /// Trims the input, lowercases it and maps aliases ("yes" and "auto-safe" to "auto",
        /// "auto-copy-safe" to "auto-copy"). Null is treated as empty. Unknown values become "auto"
        /// or "no" depending on legacyEnabled; for example, " D3D11VA " becomes "d3d11va", and
        /// "vaapi" with legacyEnabled false becomes "no".
        /// </summary>
        public static string Normalize(string mode, bool legacyEnabled = true)
        {
            string normalized = (mode ?? "").Trim().ToLowerInvariant();
            if (normalized == "yes" || normalized == "auto-safe") normalized = "auto";
            if (normalized == "auto-copy-safe") normalized = "auto-copy";
            if (normalized == "nvdec" || normalized == "dxva2") return normalized;
            if (!ModeSet.Contains(normalized)) return legacyEnabled ? "auto" : "no";
            return normalized;
        }

        /// <summary>
        /// Normalizes with legacyEnabled true, so an unknown mode gets the automatic label. Only
        /// "no" reaches the default branch.
        /// </summary>
        public static string DisplayName(string mode)
        {
            switch (Normalize(mode))
            {
                case "auto": return "自動（推奨）";
                case "auto-copy": return "自動（メモリーにコピー）";
                case "d3d11va": return "D3D11VA";
                case "d3d11va-copy": return "D3D11VA（メモリーにコピー）";
                case "nvdec": return "NVIDIA NVDEC";
                case "nvdec-copy": return "NVIDIA NVDEC（メモリーにコピー）";
                case "dxva2": return "DXVA2（旧方式）";
                case "dxva2-copy": return "DXVA2（旧方式・メモリーにコピー）";
                default: return "無効（CPU）";
            }
        }

        /// <summary>
        /// An empty value, the dash placeholder, "auto" or "yes" means the decoder has not been
        /// resolved yet. "no", matched case-insensitively, means CPU decoding, worded by whether
        /// CPU was requested. Any other value is reported as GPU together with its raw name.
        /// </summary>
        public static string DescribeActual(string hwdecCurrent, string requestedMode)
        {
            string current = (hwdecCurrent ?? "").Trim();
            if (current.Length == 0 || current == "—" || current == "auto" ||
                current == "yes") return "未確認（映像の再生後に表示）";
            if (string.Equals(current, "no", StringComparison.OrdinalIgnoreCase))
                return Normalize(requestedMode) == "no" ? "CPU（ソフトウェア）" : "CPU（HWデコード未使用）";
            return "GPU（" + current + "）";
        }
    }
}
