/*
 * Converts between seconds and clock text. Format renders seconds as mm:ss or hh:mm:ss with
 * optional milliseconds, and TryParse reads "s", "m:s" or "h:m:s" with fractional seconds. Both
 * limit values to TimeSpan.MaxValue in seconds and reject NaN and infinity through IsFinite.
 */
using System;
using System.Globalization;

namespace ZenneLia
{
    public static class PlayerTime
    {
        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Negative or non-finite input prints as zero. The tiny epsilon keeps products stored just
        /// below a whole millisecond from flooring one millisecond low. Hours appear only when
        /// nonzero and never wrap: 3725.25 gives 01:02:05.250.
        /// </summary>
        public static string Format(double seconds, bool milliseconds = false)
        {
            if (!IsFinite(seconds) || seconds < 0) seconds = 0;
            seconds = Math.Min(seconds, TimeSpan.MaxValue.TotalSeconds);
            long totalMs = (long)Math.Floor(seconds * 1000 + 0.00001);
            long total = totalMs / 1000;
            long h = total / 3600;
            int m = (int)((total / 60) % 60);
            int s = (int)(total % 60);
            string text = (h > 0 ? h.ToString("00", CultureInfo.InvariantCulture) + ":" : "")
                + m.ToString("00", CultureInfo.InvariantCulture) + ":" + s.ToString("00", CultureInfo.InvariantCulture);
            if (milliseconds) text += "." + (totalMs % 1000).ToString("000", CultureInfo.InvariantCulture);
            return text;
        }

        /// <summary>
        /// The last part is the seconds and may be fractional; it must be under 60 when a minute
        /// part exists. Minutes must be whole and under 60 only when hours are present. Hours are
        /// unbounded. "90" gives 90, "90:00" gives 5400, "1:30.5" gives 90.5, and "1:60" or ":30"
        /// fails.
        /// </summary>
        public static bool TryParse(string text, out double seconds)
        {
            seconds = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string[] parts = text.Trim().Split(':');
            if (parts.Length > 3) return false;

            double value;
            if (!TryParseSeconds(parts[parts.Length - 1], out value) || value < 0) return false;
            if (parts.Length > 1 && value >= 60) return false;
            double result = value;

            long whole;
            if (parts.Length > 1)
            {
                if (!TryParseWhole(parts[parts.Length - 2], out whole)) return false;
                if (parts.Length == 3 && whole >= 60) return false;
                result += whole * 60.0;
            }
            if (parts.Length == 3)
            {
                if (!TryParseWhole(parts[0], out whole)) return false;
                result += whole * 3600.0;
            }
            if (!IsFinite(result) || result > TimeSpan.MaxValue.TotalSeconds) return false;
            seconds = result;
            return true;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so signs, decimals and empty parts fail.
        /// </summary>
        private static bool TryParseWhole(string text, out long value)
        {
            return long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Accepts the current culture's decimal separator when no '.' is present; in a comma
        /// culture "1,5" reads as 1.5. Signs and thousands separators are rejected.
        /// </summary>
        private static bool TryParseSeconds(string text, out double value)
        {
            string normalized = text.Trim();
            string cultureSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (cultureSeparator != "." && cultureSeparator.Length > 0 && normalized.IndexOf('.') < 0)
                normalized = normalized.Replace(cultureSeparator, ".");
            return double.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && IsFinite(value);
        }
    }
}
