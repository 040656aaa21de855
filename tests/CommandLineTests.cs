/*
 * Checks that files given at start-up each open as a separate playing tile and that an unknown
 * switch between them is skipped. The test waits until both media report available.
 */
using System;
using System.Linq;
using Xunit;

namespace ZenneLia.Tests
{
    [Collection("app")]
    public class CommandLineTests
    {
        [Fact]
        public void FilesOnTheCommandLineOpenAsTilesAndPlay()
        {
            using (var app = new AppHost())
            {
                string first = app.MakeClip("first.mkv", 3), second = app.MakeClip("second.mkv", 5);
                app.Start(first, "--ignored-switch", second);
                app.WaitUntil(() => app.Host.ReadComparisonMedia().Count(s => s.Available) == 2);
                var states = app.UI(() => app.Host.ReadComparisonMedia());
                // The rounded durations of 3 and 5 s must come back in argument order, and each
                // tile must have its own player.
                Assert.Equal(new[] { 3.0, 5.0 }, states.Select(s => Math.Round(s.Duration)).ToArray());
                Assert.Equal(2, states.Select(s => s.Player).Distinct().Count());
            }
        }
    }
}
