using System;
using System.Drawing;

namespace ZenneLia
{
    /// <summary>
    /// Window bounds that show columns x rows videos at their own size, shrunk to fit the working
    /// area but never enlarged. chrome is everything in the window that is not video.
    /// </summary>
    internal static class VideoFitBounds
    {
        public static Rectangle Calculate(Point location, Rectangle workingArea, Size minimumSize, Size chrome, Size video, int columns, int rows)
        {
            Size size = minimumSize;
            if (video.Width > 0 && video.Height > 0)
            {
                int c = Math.Max(1, columns), r = Math.Max(1, rows);
                double scale = Math.Min(1, Math.Min(
                    (workingArea.Width - chrome.Width) / (double)(c * (long)video.Width),
                    (workingArea.Height - chrome.Height) / (double)(r * (long)video.Height)));
                scale = Math.Max(0, scale);
                int width = chrome.Width + c * (int)Math.Round(video.Width * scale);
                int height = chrome.Height + r * (int)Math.Round(video.Height * scale);
                size = new Size(
                    Math.Min(workingArea.Width, Math.Max(minimumSize.Width, width)),
                    Math.Min(workingArea.Height, Math.Max(minimumSize.Height, height)));
            }
            // The window stays inside the working area; Math.Max keeps it at the left or top edge
            // when it is wider or taller than the area.
            int x = Math.Max(workingArea.Left, Math.Min(workingArea.Right - size.Width, location.X));
            int y = Math.Max(workingArea.Top, Math.Min(workingArea.Bottom - size.Height, location.Y));
            return new Rectangle(new Point(x, y), size);
        }
    }
}
