using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ZenneLia.Tests
{
    /// <summary>
    /// The engine folder's enhancement script, driven as the program drives it: EnhancementSettings
    /// as JSON through `script-message-to enhancement configure`, against the real mpv.
    /// </summary>
    public class EnhancementScriptTests : IClassFixture<EngineFixture>
    {
        static readonly string EngineDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine");
        readonly EngineFixture fixture;

        public EnhancementScriptTests(EngineFixture fixture) { this.fixture = fixture; }

        async Task<MpvClient> StartAsync(List<string> output)
        {
            var client = new MpvClient();
            client.Diagnostic += line => { lock (output) output.Add(line); };
            await client.StartAsync(fixture.Surface, await EngineInstaller.EnsureAsync(null, CancellationToken.None),
                EngineDirectory, "no", 50, true);
            return client;
        }

        static Task Configure(MpvClient client, EnhancementSettings settings) =>
            client.CommandAsync("script-message-to", "enhancement", "configure", new JavaScriptSerializer().Serialize(settings));

        /// <summary>The labels in the engine's vf, once they match (the script applies them after the command returns).</summary>
        static async Task<List<string>> Labels(MpvClient client, Func<List<string>, bool> done)
        {
            List<string> labels = null;
            for (int i = 0; i < 50; i++)
            {
                labels = ((object[])await client.GetPropertyAsync("vf")).Cast<Dictionary<string, object>>()
                    .Select(f => f.TryGetValue("label", out object label) ? (string)label : "").ToList();
                if (done(labels)) break;
                await Task.Delay(100);
            }
            return labels;
        }

        [Fact]
        public async Task PresetAddsItsFiltersAndOffRemovesOnlyThem()
        {
            var output = new List<string>();
            using (var client = await StartAsync(output))
            {
                await client.CommandAsync("vf", "add", "@valviria-vsr:hflip");
                await client.CommandAsync("loadfile", fixture.Clip);
                await Configure(client, EnhancementSettings.FromPreset("古い動画"));
                var labels = await Labels(client, l => l.Any(x => x.StartsWith("valviria-enh-")));
                Assert.Contains("valviria-enh-picture", labels);
                Assert.Contains("valviria-vsr", labels);
                // The filters run on the playing clip: a graph mpv cannot build or configure is
                // reported as failed (and one it cannot build leaves no video at all).
                await Task.Delay(1500);
                lock (output) Assert.DoesNotContain(output, line => line.Contains("filter") && line.Contains("failed"));

                await Configure(client, new EnhancementSettings { Preset = "古い動画", Enabled = false });
                labels = await Labels(client, l => !l.Any(x => x.StartsWith("valviria-enh-")));
                Assert.Equal(new[] { "valviria-vsr" }, labels);
            }
        }

        [Fact]
        public async Task SplitKeepsTheLeftOfThePictureUnprocessed()
        {
            using (var client = await StartAsync(new List<string>()))
            {
                // As at the program's start, the settings reach the idle engine before the file.
                var grey = new EnhancementSettings { Enabled = true, Color = true, Saturation = -100, Split = true, SplitPosition = 50 };
                await Configure(client, grey);
                await Labels(client, l => l.Contains("valviria-enh-picture"));
                var shown = new TaskCompletionSource<bool>();
                client.Message += m => { if (m.Event == "playback-restart") shown.TrySetResult(true); };
                await client.CommandAsync("loadfile", fixture.Clip, "replace", new Dictionary<string, object> { { "pause", "yes" } });
                Assert.Same(shown.Task, await Task.WhenAny(shown.Task, Task.Delay(10000)));
                string shot = Path.Combine(fixture.Folder, "split.png");
                await client.CommandAsync("screenshot-to-file", shot, "video");
                using (var picture = new Bitmap(shot))
                {
                    // testsrc's colour bars run across the whole frame: coloured on the left of the
                    // split, grey on the right.
                    int coloured = 0;
                    for (int x = 0; x < picture.Width; x += 8)
                    {
                        Color c = picture.GetPixel(x, picture.Height / 3);
                        bool chroma = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) > 40;
                        if (x < picture.Width * 45 / 100 && chroma) coloured++;
                        if (x > picture.Width * 55 / 100) Assert.False(chroma, "colour at x=" + x);
                    }
                    Assert.True(coloured > 5, "left side lost its colour");
                }
            }
        }
    }
}
