using System;
using System.Drawing;

namespace ZenneLia
{
    /// <summary>
    /// Places the tiles of the multi-player window. Tiles fill a row-major grid of equal cells
    /// with the gap between neighbours and no outer margin; the first row is always full, and a
    /// shorter last row is centred. bounds[i] belongs to aspectRatios[i].
    /// </summary>
    internal static class MultiVideoLayout
    {
        internal const int MaximumColumns = 8;

        public static Rectangle[] Calculate(Rectangle area, double[] aspectRatios, MultiVideoLayoutMode mode, int columns, int gap)
        {
            int n = aspectRatios == null ? 0 : aspectRatios.Length;
            if (n == 0) return new Rectangle[0];
            gap = Math.Max(0, gap);
            int c = Columns(area, aspectRatios, mode, columns, gap);
            int rows = (n + c - 1) / c;
            int[] xs = Split(area.Left, area.Width, c, gap);
            int[] ys = Split(area.Top, area.Height, rows, gap);
            var bounds = new Rectangle[n];
            for (int i = 0; i < n; i++)
            {
                int row = i / c, column = i % c;
                int inRow = Math.Min(c, n - row * c);
                // A shorter last row keeps the cell size and is centred in the area.
                int used = xs[2 * (inRow - 1) + 1] - xs[0];
                int offset = inRow < c ? (area.Width - used) / 2 : 0;
                bounds[i] = Rectangle.FromLTRB(xs[2 * column] + offset, ys[2 * row],
                    xs[2 * column + 1] + offset, ys[2 * row + 1]);
            }
            return bounds;
        }

        static int Columns(Rectangle area, double[] aspectRatios, MultiVideoLayoutMode mode, int columns, int gap)
        {
            int n = aspectRatios.Length;
            switch (mode)
            {
                case MultiVideoLayoutMode.Grid: return (int)Math.Ceiling(Math.Sqrt(n));
                case MultiVideoLayoutMode.Vertical: return 1;
                case MultiVideoLayoutMode.Horizontal: return n;
                // Never more columns than tiles, so the first row is full and the host counts
                // the columns right when it fits the window.
                case MultiVideoLayoutMode.Columns: return Math.Min(n, Math.Max(1, Math.Min(MaximumColumns, columns)));
                default: return BestColumns(area, aspectRatios, gap);
            }
        }

        /// <summary>
        /// The column count under which the letterboxed videos cover the most of the area. Ties go
        /// to fewer columns, so the choice is stable.
        /// </summary>
        static int BestColumns(Rectangle area, double[] aspectRatios, int gap)
        {
            int n = aspectRatios.Length;
            int best = 1;
            double bestCovered = -1;
            for (int c = 1; c <= n; c++)
            {
                int rows = (n + c - 1) / c;
                double cellWidth = Math.Max(0, area.Width - (c - 1) * gap) / (double)c;
                double cellHeight = Math.Max(0, area.Height - (rows - 1) * gap) / (double)rows;
                double covered = 0;
                foreach (double value in aspectRatios)
                {
                    double ratio = value > 0 && !double.IsInfinity(value) ? value : 16.0 / 9.0;
                    double width = Math.Min(cellWidth, cellHeight * ratio);
                    covered += width * (width / ratio);
                }
                if (covered > bestCovered) { bestCovered = covered; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Start and end of each of count cells along one side, as pairs. Rounding pixels go to the
        /// first cells so the cells end exactly at the far edge.
        /// </summary>
        static int[] Split(int start, int length, int count, int gap)
        {
            int free = Math.Max(0, length - (count - 1) * gap);
            var edges = new int[2 * count];
            int position = start;
            for (int i = 0; i < count; i++)
            {
                int size = free / count + (i < free % count ? 1 : 0);
                edges[2 * i] = position;
                edges[2 * i + 1] = position + size;
                position += size + gap;
            }
            return edges;
        }
    }
}
