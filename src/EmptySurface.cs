/*
 * Paints a placeholder panel with a bold heading, optional wrapped detail text, an optional
 * circle-and-triangle icon and a progress bar, all centred in the control. Setting Heading, Detail
 * or Progress normalizes the value, keeps the accessible name or description in step and repaints.
 * OnPaint first measures whether the full layout fits. If it does not, DrawCompact squeezes
 * heading and detail into one shrunken line; otherwise it stacks the icon, the heading, up to
 * three detail lines and the bar, dropping the icon when space is short. Both paths share
 * DrawProgress for the bar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace ZenneLia
{
    internal sealed class EmptySurface : Panel
    {
        /// <summary>
        /// Kept non-null once the constructor has run, because the setter maps null to an empty
        /// string.
        /// </summary>
        string heading;
        string detail;
        /// <summary>
        /// Percentage in 0–100, with non-finite input stored as 0. Only values strictly between 0
        /// and 100 show a bar or appear in the accessible description.
        /// </summary>
        double progress;

        public string Heading
        {
            get { return heading; }
            // The heading doubles as the accessible name, so screen readers announce the same text
            // that is painted.
            set { heading = value ?? ""; AccessibleName = heading; Invalidate(); }
        }

        public string Detail
        {
            get { return detail; }
            set { detail = value ?? ""; RefreshDescription(); Invalidate(); }
        }

        public double Progress
        {
            get { return progress; }
            set
            {
                // Clamps, e.g. 120 becomes 100 and -5 becomes 0; a value PlayerTime.IsFinite
                // rejects becomes 0, which hides the bar.
                progress = PlayerTime.IsFinite(value) ? Math.Max(0, Math.Min(100, value)) : 0;
                RefreshDescription();
                Invalidate();
            }
        }

        public EmptySurface()
        {
            // Assigned through the properties rather than the fields, so the accessible name and
            // description are filled in from the start.
            Heading = "動画をドロップ";
            Detail = "または、ファイルを開く  Ctrl + O";
            // Double-buffered user painting with a full repaint on resize, since the whole layout
            // is recentred from the current size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = System.Drawing.Color.FromArgb(12, 16, 23);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Too small to lay anything out, so nothing is drawn.
            if (Width < 2 || Height < 2) return;
            float scale = ControlMetrics.DpiScale(g);
            // The margin is the smaller of 16 passed through Pixels and a tenth of the shorter
            // side, so a 400 by 60 surface gets a margin of at most 6.
            int margin = Math.Min(ControlMetrics.Pixels(16, scale), Math.Max(0, Math.Min(Width, Height) / 10));
            // The text column is centred and capped at 800 passed through Pixels, however wide the
            // control is.
            int textWidth = Math.Min(Math.Max(1, Width - margin * 2), ControlMetrics.Pixels(800, scale));
            Rectangle area = new Rectangle((Width - textWidth) / 2, margin, textWidth, Math.Max(1, Height - margin * 2));
            int gap = Math.Max(2, ControlMetrics.Pixels(8, scale));
            bool showProgress = Progress > 0 && Progress < 100; int barHeight = showProgress ? Math.Max(2, ControlMetrics.Pixels(4, scale)) : 0;
            TextFormatFlags textFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // The heading font is 1.4 times the control font when the height divided by the scale
            // is under 150, else 1.73 times; it is disposed after painting.
            using (Font headingFont = new Font(Font.FontFamily, Font.SizeInPoints * (Height / scale < 150 ? 1.4f : 1.73f), FontStyle.Bold))
            {
                int headingHeight = TextRowHeight(g, Heading, headingFont, scale);
                int detailLine = TextRowHeight(g, Detail, Font, scale);
                // Room left for detail rows after the heading, the bar with its gap and the gap
                // before the detail; it can go negative.
                int detailAvailable = area.Height - headingHeight - (showProgress ? gap + barHeight : 0) - (Detail.Length > 0 ? gap : 0);
                // Falls back to the one-line compact layout when even the heading and bar don't
                // fit, or when there is detail text but not a single detail row fits.
                if (area.Height < headingHeight + (showProgress ? gap + barHeight : 0) || (Detail.Length > 0 && detailAvailable < detailLine))
                {
                    DrawCompact(g, area, scale, showProgress, barHeight, gap, textFlags);
                    return;
                }
                int idealDetail = Detail.Length == 0 ? 0 : TextRenderer.MeasureText(g, Detail, Font, new Size(area.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                // Natural wrapped height in rows, capped at 3: a 70-pixel wrap with 24-pixel rows
                // gives ceil(2.92) = 3. The next line further caps it by the rows that fit.
                int maxLines = Detail.Length == 0 ? 0 : Math.Max(1, Math.Min(3, (int)Math.Ceiling(idealDetail / (double)detailLine)));
                string[] detailLines = ControlMetrics.WrapLines(g, Detail, Font, area.Width, Math.Min(maxLines, Math.Max(0, detailAvailable / detailLine)));
                int blockHeight = headingHeight + (detailLines.Length > 0 ? gap + detailLines.Length * detailLine : 0) + (showProgress ? gap + barHeight : 0);
                int iconSize = Math.Max(1, ControlMetrics.Pixels(66, scale));
                // The icon needs twice its size in width and enough height for itself plus two
                // gaps above the text block.
                bool showIcon = area.Width >= iconSize * 2 && area.Height >= blockHeight + iconSize + gap * 2;
                if (showIcon) blockHeight += iconSize + gap * 2;
                // Vertically centres the whole block; if it is taller than the area it starts at
                // the top and runs downward.
                int top = area.Top + Math.Max(0, (area.Height - blockHeight) / 2);
                if (showIcon)
                {
                    int centerX = Width / 2, centerY = top + iconSize / 2;
                    using (Pen iconPen = new Pen(Theme.Border, Math.Max(1, ControlMetrics.Pixels(2, scale)))) g.DrawEllipse(iconPen, centerX - iconSize / 2, top, iconSize, iconSize);
                    // Right-pointing triangle, offset left of centre by fractions of the icon
                    // size.
                    using (SolidBrush iconFill = new SolidBrush(Theme.Accent)) g.FillPolygon(iconFill, new[] { new PointF(centerX - iconSize * .12f, centerY - iconSize * .21f), new PointF(centerX - iconSize * .12f, centerY + iconSize * .21f), new PointF(centerX + iconSize * .26f, centerY) });
                    top += iconSize + gap * 2;
                }
                TextRenderer.DrawText(g, ControlMetrics.FitSingleLine(g, Heading, headingFont, area.Width), headingFont, new Rectangle(area.Left, top, area.Width, headingHeight), Theme.Text, textFlags);
                top += headingHeight;
                if (detailLines.Length > 0) { top += gap; foreach (string line in detailLines) { TextRenderer.DrawText(g, line, Font, new Rectangle(area.Left, top, area.Width, detailLine), Theme.Muted, textFlags); top += detailLine; } }
                if (showProgress) DrawProgress(g, area, top + gap, barHeight, scale);
            }
        }

        static int TextRowHeight(Graphics graphics, string text, Font font, float scale)
        {
            // The fixed prefix makes the row tall enough for CJK, capital and descender glyphs
            // even when the text is empty, and line breaks become spaces so the single-line
            // measurement matches what is drawn.
            string sample = "あAg " + (text ?? "").Replace('\r', ' ').Replace('\n', ' ');
            int measured = TextRenderer.MeasureText(graphics, sample, font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            int fontHeight = (int)Math.Ceiling(font.GetHeight(graphics));
            // Takes the larger of the measured and font line heights, plus at least 4 pixels of
            // extra room.
            return Math.Max(measured, fontHeight) + Math.Max(4, ControlMetrics.Pixels(6, scale));
        }

        void DrawCompact(Graphics graphics, Rectangle area, float scale, bool showProgress, int barHeight, int gap, TextFormatFlags flags)
        {
            // In a very short area the bar may take the whole height, leaving no room for text.
            if (showProgress) barHeight = Math.Min(barHeight, area.Height);
            // The gap is capped at a fifth of the area height so it cannot take over the text row.
            int textHeight = area.Height - (showProgress ? barHeight + Math.Min(gap, area.Height / 5) : 0);
            string line = Heading + (Detail.Length > 0 ? " — " + Detail : "");
            if (textHeight > 0)
            {
                // Picks a point size whose line, taken as 1.4 times the size, fits the text
                // height: 20 pixels at 96 DPI gives 1440 / 134.4 ≈ 10.7 pt, never larger than the
                // control font. Below 5 pt the text is skipped.
                float pointSize = Math.Min(Font.SizeInPoints, textHeight * 72f / (graphics.DpiY * 1.4f));
                if (pointSize >= 5)
                    using (Font compact = new Font(Font.FontFamily, pointSize, FontStyle.Regular)) TextRenderer.DrawText(graphics, ControlMetrics.FitSingleLine(graphics, line, compact, area.Width), compact, new Rectangle(area.Left, area.Top, area.Width, textHeight), Theme.Text, flags);
            }
            // In the compact layout the bar hugs the bottom of the area.
            if (showProgress) DrawProgress(graphics, area, area.Bottom - barHeight, barHeight, scale);
        }

        void DrawProgress(Graphics graphics, Rectangle area, int y, int height, float scale)
        {
            // Clips the bar to the area bottom and draws nothing when no pixel row is left.
            height = Math.Min(height, Math.Max(0, area.Bottom - y)); if (height <= 0) return;
            int width = Math.Min(area.Width, Math.Max(1, ControlMetrics.Pixels(200, scale)));
            int left = area.Left + (area.Width - width) / 2;
            using (SolidBrush track = new SolidBrush(Theme.Border)) graphics.FillRectangle(track, left, y, width, height);
            // The filled width rounds the share and keeps at least one pixel: 37.4% of 200 gives
            // 75.
            using (SolidBrush fill = new SolidBrush(Theme.Accent)) graphics.FillRectangle(fill, left, y, Math.Max(1, (int)Math.Round(width * Progress / 100.0)), height);
        }

        void RefreshDescription()
        {
            // Appends the rounded percentage only under the same condition that shows the bar,
            // e.g. 42.6 gives "43%".
            AccessibleDescription = detail + (progress > 0 && progress < 100 ? " " + progress.ToString("0", CultureInfo.InvariantCulture) + "%" : "");
        }
    }
}
