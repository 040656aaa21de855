using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace ZenneLia.Tests
{
    public class MultiVideoLayoutTests
    {
        const int Gap = 3;
        static readonly Rectangle Area = new Rectangle(10, 20, 1001, 603);

        static double[] Wide(int n) { return Enumerable.Repeat(16.0 / 9.0, n).ToArray(); }

        /// <summary>
        /// The grid the host relies on: row-major, first row full, equal cells, the gap only
        /// between neighbours, no outer margin, a shorter last row centred. Returns the columns.
        /// </summary>
        static int AssertGrid(Rectangle area, Rectangle[] bounds)
        {
            int n = bounds.Length;
            int columns = bounds.Count(r => r.Top == bounds[0].Top);
            int rows = (n + columns - 1) / columns;
            for (int i = 0; i < n; i++)
            {
                Rectangle r = bounds[i];
                Assert.True(area.Contains(r), "tile " + i + " " + r + " leaves " + area);
                Assert.InRange(r.Width, bounds[0].Width - 1, bounds[0].Width + 1);
                Assert.InRange(r.Height, bounds[0].Height - 1, bounds[0].Height + 1);
                for (int j = i + 1; j < n; j++)
                    Assert.False(r.IntersectsWith(bounds[j]), "tiles " + i + " and " + j + " overlap");
                int row = i / columns, column = i % columns;
                if (column > 0) Assert.Equal(Gap, r.Left - bounds[i - 1].Right);
                if (column > 0) Assert.Equal(bounds[i - 1].Top, r.Top);
                if (row > 0) Assert.Equal(Gap, r.Top - bounds[i - columns].Bottom);
                if (row == 0) Assert.Equal(area.Top, r.Top);
                if (row == rows - 1) Assert.Equal(area.Bottom, r.Bottom);
                if (row == 0 && column == 0) Assert.Equal(area.Left, r.Left);
                if (row == 0 && column == columns - 1) Assert.Equal(area.Right, r.Right);
            }
            Rectangle first = bounds[(rows - 1) * columns], last = bounds[n - 1];
            Assert.InRange((first.Left - area.Left) - (area.Right - last.Right), -1, 1);
            return columns;
        }

        [Fact]
        public void EveryModeGivesAGapOnlyGridWithItsColumnCount()
        {
            foreach (int n in new[] { 1, 2, 3, 5 })
            {
                var expected = new[]
                {
                    Tuple.Create(MultiVideoLayoutMode.Grid, 2, (int)Math.Ceiling(Math.Sqrt(n))),
                    Tuple.Create(MultiVideoLayoutMode.Vertical, 2, 1),
                    Tuple.Create(MultiVideoLayoutMode.Horizontal, 2, n),
                    Tuple.Create(MultiVideoLayoutMode.Columns, 2, Math.Min(n, 2)),
                    // The column count is clamped to 1..8 and never exceeds the tiles.
                    Tuple.Create(MultiVideoLayoutMode.Columns, 0, 1),
                    Tuple.Create(MultiVideoLayoutMode.Columns, 12, n),
                    Tuple.Create(MultiVideoLayoutMode.Auto, 2, -1),
                };
                foreach (var c in expected)
                {
                    Rectangle[] bounds = MultiVideoLayout.Calculate(Area, Wide(n), c.Item1, c.Item2, Gap);
                    Assert.Equal(n, bounds.Length);
                    int columns = AssertGrid(Area, bounds);
                    if (c.Item3 > 0) Assert.True(c.Item3 == columns, c.Item1 + " with " + n + " tiles gave " + columns + " columns");
                }
            }
            Assert.Empty(MultiVideoLayout.Calculate(Area, new double[0], MultiVideoLayoutMode.Auto, 2, Gap));
        }

        [Fact]
        public void AutoPicksTheShapeThatShowsTheMostVideo()
        {
            var wide = new Rectangle(0, 0, 1600, 450);
            var tall = new Rectangle(0, 0, 400, 900);
            Func<Rectangle, double[], MultiVideoLayoutMode, int> columns = (area, ratios, mode) =>
                AssertGrid(area, MultiVideoLayout.Calculate(area, ratios, mode, 2, Gap));
            Assert.Equal(2, columns(wide, Wide(2), MultiVideoLayoutMode.Auto));
            Assert.Equal(1, columns(tall, Wide(2), MultiVideoLayoutMode.Auto));
            // Portrait videos in a square area go side by side; unknown ratios count as 16:9.
            Assert.Equal(2, columns(new Rectangle(0, 0, 900, 900), new[] { 9.0 / 16.0, 9.0 / 16.0 }, MultiVideoLayoutMode.Auto));
            Assert.Equal(1, columns(tall, new[] { 0, double.NaN, double.PositiveInfinity }, MultiVideoLayoutMode.Auto));
            // Four 16:9 videos in a 16:9 area make a 2 x 2 grid.
            Assert.Equal(2, columns(new Rectangle(0, 0, 1600, 900), Wide(4), MultiVideoLayoutMode.Auto));
            // An undefined mode, as a parsed setting can give, is treated as Auto.
            Assert.Equal(columns(wide, Wide(3), MultiVideoLayoutMode.Auto), columns(wide, Wide(3), (MultiVideoLayoutMode)42));
        }

        [Fact]
        public void FitShowsVideoAtItsOwnSizeAndShrinksItOnlyToFitTheScreen()
        {
            var work = new Rectangle(0, 0, 1600, 900);
            var chrome = new Size(20, 100);
            var minimum = new Size(300, 200);
            // Smaller than the screen: chrome plus the video at 100%, in place.
            Assert.Equal(new Rectangle(50, 60, 660, 460),
                VideoFitBounds.Calculate(new Point(50, 60), work, minimum, chrome, new Size(640, 360), 1, 1));
            // Two columns of the same video, pushed back inside the working area.
            Assert.Equal(new Rectangle(300, 440, 1300, 460),
                VideoFitBounds.Calculate(new Point(900, 700), work, minimum, chrome, new Size(640, 360), 2, 1));
            // Larger than the screen: scaled down by one factor, so the aspect holds and the
            // window fills the height.
            Rectangle big = VideoFitBounds.Calculate(new Point(100, 100), work, minimum, chrome, new Size(3840, 2160), 1, 1);
            Assert.Equal(work.Height, big.Height);
            Assert.Equal(20 + (int)Math.Round(3840 * 800 / 2160.0), big.Width);
            Assert.True(work.Contains(big));
            // Fitting again from the fitted place changes nothing, so the host's loop stops.
            Assert.Equal(big, VideoFitBounds.Calculate(big.Location, work, minimum, chrome, new Size(3840, 2160), 1, 1));
            // Tiny video keeps the minimum size; no video gives the minimum at the clamped place.
            Assert.Equal(new Size(300, 200), VideoFitBounds.Calculate(Point.Empty, work, minimum, chrome, new Size(16, 16), 1, 1).Size);
            Assert.Equal(new Rectangle(1300, 0, 300, 200),
                VideoFitBounds.Calculate(new Point(5000, -50), work, minimum, chrome, Size.Empty, 1, 1));
        }

        [Fact]
        public void DropReplaceZoneIsTheCentreHalfAndMovesWithTheTile()
        {
            Assert.Equal(new Rectangle(100, 50, 200, 100), VideoInputWindow.DropReplaceBounds(new Rectangle(0, 0, 400, 200)));
            Rectangle screen = VideoInputWindow.DropReplaceBounds(new Rectangle(500, 300, 401, 201));
            Assert.Equal(new Rectangle(600, 350, 201, 101), screen);
            Assert.Equal(Rectangle.Empty, VideoInputWindow.DropReplaceBounds(new Rectangle(10, 10, 0, 50)));
        }
    }
}
