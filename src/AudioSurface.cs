/*
 * Draws a centred now-playing card: a filled circle holding a music-note glyph, then title,
 * artist, format and play-state rows stacked beneath it. The four public strings are plain fields,
 * so setting them does not repaint the control by itself. OnPaint lays out every row from one top
 * offset, which keeps the block centred vertically as the control resizes.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenneLia
{
    sealed class AudioSurface : Control
    {
        public string TrackTitle = "";
        public string Artist = "";
        public string FormatDescription = "";
        public string PlayState = "";

        public AudioSurface()
        {
            // Double buffering stops flicker. ResizeRedraw repaints the whole control on resize,
            // which is needed because every position depends on the client size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // For a width of 400 this gives 200, so the 92 px circle spans 154 to 246.
            int centerX = ClientSize.Width / 2;
            // The drawn block is about 228 px tall, with its last row ending at top + 229. A
            // height of 500 gives 136. Below 258 the top stays at 15 and the bottom rows clip
            // instead.
            int top = Math.Max(15, (ClientSize.Height - 228) / 2);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var glow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(27, 54, 53)))
            {
                e.Graphics.FillEllipse(glow, centerX - 46, top, 92, 92);
            }
            using (var font = new System.Drawing.Font(Font.FontFamily, 35f))
            {
                TextRenderer.DrawText(e.Graphics, "♫", font, new System.Drawing.Rectangle(centerX - 46, top + 4, 92, 82), Theme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            using (var titleFont = new System.Drawing.Font(Font.FontFamily, 14f, System.Drawing.FontStyle.Bold))
            {
                // The text rows are inset 24 px on each side. Math.Max keeps the width at 1 or
                // more when the control is narrower than 48 px.
                TextRenderer.DrawText(e.Graphics, TrackTitle, titleFont, new System.Drawing.Rectangle(24, top + 108, Math.Max(1, Width - 48), 34), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
            }
            TextRenderer.DrawText(e.Graphics, Artist, Font, new System.Drawing.Rectangle(24, top + 144, Math.Max(1, Width - 48), 24), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(e.Graphics, FormatDescription, Font, new System.Drawing.Rectangle(24, top + 173, Math.Max(1, Width - 48), 24), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
            // Unlike the rows above, this one has no EndEllipsis flag, so long text is clipped at
            // the rectangle edge instead of ending in an ellipsis.
            TextRenderer.DrawText(e.Graphics, PlayState, Font, new System.Drawing.Rectangle(24, top + 205, Math.Max(1, Width - 48), 24), Theme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
        }
    }
}
