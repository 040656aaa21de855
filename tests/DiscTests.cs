/*
 * Tests disc detection and playback. DiscMedia.Probe maps folders, files and image files to a disc
 * root and kind, and DiscMedia.Create's exceptions are checked. The tests also cover the mpv URL
 * and per-file options a DiscSource carries, and BluRaySupport.DescribeDiagnostic on engine log
 * lines. Each test instance gets its own temporary folder, created in the constructor and deleted
 * recursively in Dispose. The Mpv helper runs the engine found by EngineInstaller with no config
 * and null audio and video, and returns its exit code and non-blank output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZenneLia.Tests
{
    public class DiscTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps test instances from sharing files.
        /// </summary>
        readonly string directory = Path.Combine(Path.GetTempPath(), "zennelia-disc-" + Guid.NewGuid().ToString("N"));

        public DiscTests() { Directory.CreateDirectory(directory); }

        public void Dispose()
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        /// <summary>
        /// Creates any missing parent folders and writes 16 zero bytes when no content is given, so
        /// the path exists. Returns the full path.
        /// </summary>
        string Make(string relative, byte[] content = null)
        {
            string path = Path.Combine(directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content ?? new byte[16]);
            return path;
        }

        static byte[] Image(string marker)
        {
            // An image whose directory records name the folder after the length byte, as ISO 9660
            // and UDF store it.
            var bytes = new byte[40000];
            // The marker lands at byte 36000 of a 40000-byte buffer. With a null marker the image
            // stays all zero, and Probe must report it as Unknown.
            if (marker != null) Encoding.ASCII.GetBytes(marker).CopyTo(bytes, 36000);
            return bytes;
        }

        [Fact]
        public void ProbeFindsTheDiscRootOfFoldersFilesAndImages()
        {
            string dvd = Path.Combine(directory, "Movie");
            Make("Movie/video_ts/video_ts.ifo");
            string bd = Path.Combine(directory, "Film");
            Make("Film/BDMV/index.bdmv");
            string flat = Path.GetDirectoryName(Make("Flat/VIDEO_TS.IFO"));
            // Keys are the probed paths and values the expected DevicePath and kind. Every path
            // inside a DVD or Blu-ray tree resolves to the folder that holds VIDEO_TS or BDMV,
            // whatever the case of those names. A folder holding VIDEO_TS.IFO directly is its own
            // root, and an image file is its own device.
            var expected = new Dictionary<string, Tuple<string, DiscKind>>
            {
                [dvd + "/"] = Tuple.Create(dvd, DiscKind.Dvd),
                [dvd + "/video_ts"] = Tuple.Create(dvd, DiscKind.Dvd),
                [dvd + "/video_ts/video_ts.ifo"] = Tuple.Create(dvd, DiscKind.Dvd),
                [flat] = Tuple.Create(flat, DiscKind.Dvd),
                [bd] = Tuple.Create(bd, DiscKind.BluRay),
                [bd + "/BDMV"] = Tuple.Create(bd, DiscKind.BluRay),
                [bd + "/BDMV/index.bdmv"] = Tuple.Create(bd, DiscKind.BluRay),
                [Make("a.iso", Image("\u0008VIDEO_TS"))] = Tuple.Create(Path.Combine(directory, "a.iso"), DiscKind.Dvd),
                [Make("b.ISO", Image("\u0008BDMV"))] = Tuple.Create(Path.Combine(directory, "b.ISO"), DiscKind.BluRay),
                [Make("c.iso", Image(null))] = Tuple.Create(Path.Combine(directory, "c.iso"), DiscKind.Unknown),
            };
            foreach (var pair in expected)
            {
                DiscSource disc = DiscMedia.Probe(pair.Key);
                Assert.NotNull(disc);
                Assert.Equal(pair.Value.Item1, disc.DevicePath);
                Assert.Equal(pair.Value.Item2, disc.Kind);
                // The form matches the device mpv reports, made into a source by Create, against
                // the probed path.
                if (disc.Kind != DiscKind.Unknown) Assert.Equal(disc.DevicePath, DiscMedia.Create(disc.DevicePath, disc.Kind).DevicePath);
            }
            // DisplayName joins the kind and the root folder's name with a middle dot.
            Assert.Equal("DVD · Movie", DiscMedia.Probe(dvd).DisplayName);

            // None of these is a disc: an empty folder, a BDMV without index.bdmv, an ordinary
            // clip, an IFO that is not VIDEO_TS.IFO, a missing path, and empty, null or invalid
            // strings. Probe returns null for each instead of throwing.
            Directory.CreateDirectory(Path.Combine(directory, "empty"));
            Make("Other/BDMV/notes.txt");
            foreach (string none in new[] { Path.Combine(directory, "empty"), Path.Combine(directory, "Other"), Make("clip.mp4"),
                Make("stray/VTS_01_0.IFO"), Path.Combine(directory, "missing"), "", null, "bad\0path" })
                Assert.Null(DiscMedia.Probe(none));
        }

        [Fact]
        public void CreateThrowsOnlyWhatTheFormCatches()
        {
            // A blank path and the Unknown kind are argument errors. A missing device gives an
            // IOException or a subtype of it.
            Assert.Throws<ArgumentException>(() => DiscMedia.Create("  ", DiscKind.Dvd));
            Assert.Throws<ArgumentException>(() => DiscMedia.Create(directory, DiscKind.Unknown));
            Assert.ThrowsAny<IOException>(() => DiscMedia.Create(Path.Combine(directory, "missing"), DiscKind.BluRay));
        }

        [Fact]
        public void UrlCarriesTheTitleAndOptionsCarryTheDevice()
        {
            DiscSource dvd = DiscMedia.Create(directory, DiscKind.Dvd);
            // The device goes into the per-file options and not the URL, so an untitled source's
            // URL is the bare scheme.
            Assert.Equal("dvd://", dvd.MpvUrl);
            Dictionary<string, object> options = dvd.PerFileOptions;
            Assert.Equal(new Dictionary<string, object> { { "dvd-device", directory } }, options);
            // Changing the returned dictionary leaves the source untouched, so every read of
            // PerFileOptions hands out a separate dictionary.
            options["pause"] = "no";
            Assert.Single(dvd.PerFileOptions);

            // WithTitle returns a new source. Title 2 appears as 2 in the URL but as タイトル 3 in
            // DisplayName, and the original keeps its bare URL.
            DiscSource title = dvd.WithTitle(2);
            Assert.Equal("dvd://2", title.MpvUrl);
            Assert.EndsWith(" · タイトル 3", title.DisplayName);
            Assert.Equal("dvd://", dvd.MpvUrl);

            DiscSource bd = DiscMedia.Create(directory, DiscKind.BluRay);
            Assert.Equal("bd://", bd.MpvUrl);
            // Title 0 stays in the URL instead of being dropped, and Blu-ray uses the
            // bluray-device key.
            Assert.Equal("bd://0", bd.WithTitle(0).MpvUrl);
            Assert.Equal(new Dictionary<string, object> { { "bluray-device", directory } }, bd.WithTitle(0).PerFileOptions);

            // The scheme match ignores case and accepts dvd, dvdnav, bd and bluray. Other schemes,
            // plain paths, web URLs, empty and null are rejected.
            foreach (string url in new[] { "dvd://", "DVDNAV://1", "bd://3", "bluray://" }) Assert.True(DiscMedia.IsDiscUrl(url));
            foreach (string other in new[] { "br://", "bdnav://", "/tmp/dvd", "https://example.invalid/a.m3u8", "", null }) Assert.False(DiscMedia.IsDiscUrl(other));
        }

        [Fact]
        public void DescribeDiagnosticExplainsDiscFailuresOnly()
        {
            // Lines mpv 0.35 logs for a broken Blu-ray and a wrong DVD title.
            foreach (string line in new[] { "AACS error: opening or reading of AACS files failed\n", "[bd] Can't find any Blu-ray-compatible title here.",
                "dvdnav_stream, couldn't select title 4, error 'Title out of range.'", "AACS encryption detected but cannot find libaacs." })
                Assert.NotNull(BluRaySupport.DescribeDiagnostic(line));
            Assert.Contains("KEYDB.cfg", BluRaySupport.DescribeDiagnostic("AACS error: missing config file"));

            // What the engine prints for a device that cannot be opened: only the open failure is
            // explained, and the follow-up lines after it stay null so the explanation is kept.
            string missing = Path.Combine(directory, "missing");
            foreach (string url in new[] { "bd://", "dvd://" })
            {
                string[] lines = Mpv("--" + (url == "bd://" ? "bluray" : "dvd") + "-device=" + missing + " " + url).Item2;
                string[] explained = lines.Where(l => BluRaySupport.DescribeDiagnostic(l) != null).ToArray();
                Assert.Single(explained);
                Assert.Contains("Couldn't open " + (url == "bd://" ? "Blu-ray" : "DVD") + " device: " + missing, explained[0]);
                // More than one line shows that follow-up lines were printed and left unexplained.
                Assert.True(lines.Length > 1, string.Join("\n", lines));
            }
            // A DVD open failure about write access, an unrelated timestamp warning, and empty or
            // null lines must all give null.
            foreach (string other in new[] { "Couldn't open DVD device for writing, changing DVD speed needs write access.",
                "Invalid video timestamp: 1.000 -> 0.900", "", null })
                Assert.Null(BluRaySupport.DescribeDiagnostic(other));
        }

        [Fact]
        public void DvdAuthoredFromAClipPlaysThroughTheSourcesUrlAndOptions()
        {
            // AuthorDvd returns the disc root, and probing its VIDEO_TS subfolder must still give
            // Dvd.
            string root = Tools.AuthorDvd(directory, "Authored", 1);

            DiscSource disc = DiscMedia.Probe(Path.Combine(root, "VIDEO_TS"));
            Assert.Equal(DiscKind.Dvd, disc.Kind);
            foreach (DiscSource source in new[] { disc, disc.WithTitle(0) })
            {
                string shots = Path.Combine(directory, "shots" + source.MpvUrl.Length);
                // Each option becomes a quoted --key=value argument, e.g. "--dvd-device=<root>".
                string options = string.Join(" ", source.PerFileOptions.Select(o => "\"--" + o.Key + "=" + o.Value + "\""));
                // The image output writes one file per frame, so three frames must leave three
                // files.
                var result = Mpv("--vo=image \"--vo-image-outdir=" + shots + "\" --frames=3 " + options + " " + source.MpvUrl);
                Assert.True(result.Item1 == 0, string.Join("\n", result.Item2));
                Assert.Equal(3, Directory.GetFiles(shots).Length);
            }
        }

        /// <summary>The engine's exit code and every line it printed.</summary>
        static Tuple<int, string[]> Mpv(string arguments)
        {
            string mpv = EngineInstaller.EnsureAsync(null, CancellationToken.None).Result;
            // --msg-level=all=warn keeps only warnings and errors, which are the lines
            // DescribeDiagnostic is tested against.
            var info = new ProcessStartInfo(mpv, "--no-config --ao=null --vo=null --msg-level=all=warn " + arguments)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read to its end, so neither pipe
                // fills up and stalls the process.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // The 20 s limit fails the test instead of letting it hang.
                Assert.True(process.WaitForExit(20000), "mpv did not finish");
                // Both streams are joined and split on newlines, and blank lines are dropped.
                string[] lines = (output + "\n" + error.Result).Split('\n').Where(l => l.Trim().Length > 0).ToArray();
                return Tuple.Create(process.ExitCode, lines);
            }
        }
    }
}
