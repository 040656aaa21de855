/*
 * Overrides paint steps of ToolStripProfessionalRenderer so that menus follow Theme colours.
 * Drop-down backgrounds, borders and image margins are filled with Theme.Surface, while a
 * top-level strip keeps its own BackColor. Hovered or pressed items get Theme.Raised. Text and
 * arrows get Theme colours before the base class draws them, and separators and check marks are
 * drawn entirely here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZenneLia
{
    /// <summary>
    /// Paints menu bars, dropdowns and context menus in the dark theme, whatever their BackColor.
    /// </summary>
    internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // ToolStripDropDown covers dropdown and context menus, so they get the surface colour
            // whatever their BackColor is. A menu bar uses its own BackColor.
            var color = e.ToolStrip is ToolStripDropDown ? Theme.Surface : e.ToolStrip.BackColor;
            using (var brush = new SolidBrush(color))
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Top-level strips return without calling the base, so they get no border at all.
            if (!(e.ToolStrip is ToolStripDropDown))
                return;
            // Width - 1 and Height - 1 keep the one-pixel outline inside the strip, since
            // DrawRectangle covers one pixel past its width and height.
            using (var pen = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (var brush = new SolidBrush(Theme.Surface))
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // The rectangle starts at the origin because the fill is made in the item's own
            // coordinates.
            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            // Selection wins over every other state. Otherwise the fill matches the strip
            // background chosen in OnRenderToolStripBackground, so unselected items blend in.
            Color color = e.Item.Selected || e.Item.Pressed ? Theme.Raised
                : e.ToolStrip is ToolStripDropDown ? Theme.Surface : e.ToolStrip.BackColor;
            using (var brush = new SolidBrush(color))
                e.Graphics.FillRectangle(brush, bounds);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Setting TextColor before calling the base lets the base renderer still lay out and
            // draw the text, only in the theme colour.
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Theme.Text;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // A horizontal line through the item's middle, inset 4 pixels on each side.
            int y = e.Item.Height / 2;
            using (var pen = new Pen(Theme.Border))
                e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var box = e.ImageRectangle;
            // Without an image rectangle, a 16×16 box is placed 4 pixels from the left and centred
            // vertically: an item 24 high gives a top of 4.
            if (box.Width <= 0 || box.Height <= 0)
                box = new Rectangle(4, (e.Item.Height - 16) / 2, 16, 16);
            var g = e.Graphics;
            // The caller's smoothing mode is saved and restored afterwards, so later drawing on
            // the same Graphics is not antialiased.
            var smoothing = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var pen = new Pen(Theme.Accent, 2f))
            {
                // The three points are fractions of the box, so the check mark scales with it.
                g.DrawLines(pen, new[]
                {
                    new PointF(box.Left + box.Width * 0.2f, box.Top + box.Height * 0.55f),
                    new PointF(box.Left + box.Width * 0.42f, box.Top + box.Height * 0.75f),
                    new PointF(box.Left + box.Width * 0.8f, box.Top + box.Height * 0.28f),
                });
            }
            g.SmoothingMode = smoothing;
        }
    }
}
