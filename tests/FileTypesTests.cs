/*
 * Checks FileTypes' path helpers: extension tests for media, subtitles and HLS playlists, path
 * normalisation, and the shape of the open-dialog filter strings. Inputs come with surrounding
 * spaces and quotes, upper-case extensions, file URLs and bad values. Each helper must trim,
 * ignore case, and return false or empty instead of throwing.
 */
using System;
using System.IO;
using Xunit;

namespace ZenneLia.Tests
{
    public class FileTypesTests
    {
        [Fact]
        public void RecognisesMediaSubtitlesAndHlsByExtensionOnly()
        {
            Assert.True(FileTypes.IsMedia(@"C:\videos\clip.MKV"));
            Assert.True(FileTypes.IsMedia(" \"/tmp/a.mp4\" "));
            // Only the extension decides: .iso is not media, .srt is a subtitle, and .m3u is not
            // an HLS playlist.
            Assert.False(FileTypes.IsMedia("/tmp/disc.iso"));
            Assert.False(FileTypes.IsMedia("/tmp/notes.srt"));
            Assert.True(FileTypes.IsSubtitle("/tmp/notes.SRT"));
            Assert.False(FileTypes.IsSubtitle("/tmp/clip.mp4"));
            Assert.True(FileTypes.IsHlsPlaylist("/tmp/live/index.m3u8"));
            Assert.False(FileTypes.IsHlsPlaylist("/tmp/list.m3u"));
            foreach (string bad in new[] { null, "", "   ", "bad\0path.mp4" })
            {
                Assert.False(FileTypes.IsMedia(bad));
                Assert.False(FileTypes.IsSubtitle(bad));
                Assert.False(FileTypes.IsHlsPlaylist(bad));
            }
        }

        [Fact]
        public void NormalizePathGivesAbsolutePathsOrEmpty()
        {
            string relative = Path.Combine("sub", "clip.mp4");
            Assert.Equal(Path.GetFullPath(relative), FileTypes.NormalizePath(" \"" + relative + "\" "));
            // A trailing separator is trimmed except on the root. A file URL is unescaped, so %20
            // becomes a space.
            Assert.Equal("/tmp/x", FileTypes.NormalizePath("/tmp/x/"));
            Assert.Equal("/", FileTypes.NormalizePath("/"));
            Assert.Equal("/tmp/a b.mkv", FileTypes.NormalizePath("file:///tmp/a%20b.mkv"));
            foreach (string bad in new[] { null, "", "  ", "\"\"", "bad\0path" })
                Assert.Equal("", FileTypes.NormalizePath(bad));
        }

        [Fact]
        public void MediaFilterHasTheShapeTheDiscFilterSplices()
        {
            string filter = FileTypes.MediaDialogFilter;
            string[] parts = filter.Split('|');
            // The filter alternates description and pattern, separated by '|', so an even count of
            // at least four means two or more entries.
            Assert.True(parts.Length >= 4 && parts.Length % 2 == 0);
            string first = parts[1];
            // A pattern such as *.mkv becomes x.mkv, which IsMedia must accept, so the first entry
            // and IsMedia agree.
            foreach (string pattern in first.Split(';'))
                Assert.True(FileTypes.IsMedia("x" + pattern.Substring(1)), pattern);
            Assert.DoesNotContain("*.iso", first);
            // The last pattern is *.*, the all-files entry.
            Assert.Equal("*.*", parts[parts.Length - 1]);
            Assert.Equal(0, FileTypes.SubtitleDialogFilter.Split('|').Length % 2);
        }
    }
}
