/*
 * Turns a Graphics or control DPI into a scale factor against 96 DPI, scales pixel values by that
 * factor, and fits text into a pixel width for owner drawing. FitSingleLine and WrapLines both
 * measure through Fits, which calls TextRenderer with one fixed set of flags. Both cut text
 * through LongestFit, a binary search over prefix lengths. Ellipsize trims a cut line and appends
 * the ellipsis, and WrapLines reuses it for its last line when text is left over.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneLia
{
    /// <summary>
    /// DPI scaling and text fitting shared by the owner-drawn controls.
    /// </summary>
    internal static class ControlMetrics
    {
        /// <summary>
        /// NoPrefix measures an ampersand as a literal character rather than a mnemonic marker.
        /// NoPadding and SingleLine measure only the glyphs of one line, so a fit decision holds
        /// for text drawn with the same flags.
        /// </summary>
        const TextFormatFlags MeasureFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        const string Ellipsis = "…";

        public static float DpiScale(Graphics g)
        {
            // Without a Graphics there is no DPI to read, so the factor is the neutral 1.
            return g == null ? 1f : Scale(g.DpiX);
        }

        public static float DpiScale(Control c)
        {
            // Any exception while creating the Graphics falls back to scale 1, so layout code
            // never sees a failure here.
            try
            {
                using (var g = c.CreateGraphics())
                    return Scale(g.DpiX);
            }
            catch (Exception)
            {
                return 1f;
            }
        }

        static float Scale(float dpi)
        {
            // 96 DPI is the 100% baseline: 144 DPI gives 1.5, and 120 gives 1.25.
            float scale = dpi / 96f;
            // A zero, negative, NaN or infinite reading yields 1, so callers can multiply by the
            // result without checks.
            return float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0 ? 1f : scale;
        }

        public static int Pixels(int value, float scale)
        {
            // Math.Round uses banker's rounding here: 10 at 1.25 is 12.5, which rounds to 12, and
            // 7 at 1.5 is 10.5, which rounds to 10.
            return (int)Math.Round(value * scale);
        }

        /// <summary>
        /// The text on one line within width, cut and ended with an ellipsis when it is too long.
        /// </summary>
        public static string FitSingleLine(Graphics g, string text, Font font, int width)
        {
            // Null text or no room returns an empty string instead of throwing.
            if (text == null || width <= 0)
                return "";
            // Line breaks become spaces, so the text measures and draws as one line.
            string line = text.Replace('\r', ' ').Replace('\n', ' ');
            if (Fits(g, line, font, width))
                return line;
            return Ellipsize(g, line, font, width);
        }

        static string Ellipsize(Graphics g, string line, Font font, int width)
        {
            // The longest prefix that still fits together with the ellipsis. It can be 0, and then
            // only the ellipsis is returned, even when the ellipsis alone overflows.
            int count = LongestFit(g, line, font, width, Ellipsis);
            // TrimEnd keeps a space out of the join, so a cut at "Hello " gives "Hello…".
            return line.Substring(0, count).TrimEnd() + Ellipsis;
        }

        /// <summary>
        /// At most maxLines lines that each fit width, broken at newlines, then spaces, then between
        /// characters; the last line ends with an ellipsis when text is left over.
        /// </summary>
        public static string[] WrapLines(Graphics g, string text, Font font, int width, int maxLines)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text) || maxLines <= 0)
                return lines.ToArray();
            // CRLF and lone CR are both turned into LF first, so each paragraph wraps separately.
            // Through the do-while, an empty paragraph still yields one empty line.
            foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string rest = paragraph;
                do
                {
                    // The check runs before a line is added, so a full list here means text
                    // remains and the last line gets the ellipsis. Text that ends exactly on
                    // maxLines lines leaves the loop without one.
                    if (lines.Count == maxLines)
                    {
                        lines[maxLines - 1] = Ellipsize(g, lines[maxLines - 1], font, width);
                        return lines.ToArray();
                    }
                    // Math.Max(1, …) forces at least one character per line, so a character wider
                    // than width still advances and the loop ends.
                    int count = Fits(g, rest, font, width) ? rest.Length : Math.Max(1, LongestFit(g, rest, font, width, ""));
                    if (count < rest.Length)
                    {
                        // Searches backwards from the cut for a space. A space at index 0 is
                        // ignored, because breaking there would give an empty line. For "one two
                        // three" with 9 fitting characters, the cut "one two t" moves back to the
                        // space at 7, so count becomes 8.
                        int space = rest.LastIndexOf(' ', count - 1, count);
                        if (space > 0)
                            count = space + 1;
                    }
                    // Trailing spaces leave the line and leading spaces leave the rest, so a run
                    // of spaces at a break disappears.
                    lines.Add(rest.Substring(0, count).TrimEnd());
                    rest = rest.Substring(count).TrimStart();
                }
                while (rest.Length > 0);
            }
            return lines.ToArray();
        }

        static bool Fits(Graphics g, string text, Font font, int width)
        {
            // Size.Empty sets no layout bounds, so the natural width of the text is measured.
            return TextRenderer.MeasureText(g, text, font, Size.Empty, MeasureFlags).Width <= width;
        }

        /// <summary>
        /// The search relies on width growing with prefix length. low is the longest length known
        /// to fit, and 0 counts as fitting even when the suffix alone is too wide.
        /// </summary>
        static int LongestFit(Graphics g, string text, Font font, int width, string suffix)
        {
            int low = 0, high = text.Length;
            while (low < high)
            {
                // Rounding up keeps the loop from stalling when high is low + 1: low 3 and high 4
                // give middle 4, so either low or high moves.
                int middle = (low + high + 1) / 2;
                if (Fits(g, text.Substring(0, middle) + suffix, font, width))
                    low = middle;
                else
                    high = middle - 1;
            }
            return low;
        }
    }
}
