/*
 * Classifies paths as media, subtitle or HLS playlist by extension alone, and builds open-dialog
 * filters from the same extension lists. It also turns path text, file URIs included, into
 * absolute paths. Both the checks and NormalizePath strip surrounding whitespace and quotes first,
 * so quoted input follows the same rules.
 */
using System;
using System.IO;
using System.Linq;

namespace ZenneLia
{
    /// <summary>
    /// File-type rules by extension (no disk access) and path normalisation for settings keys.
    /// </summary>
    internal static class FileTypes
    {
        /// <summary>
        /// Each entry keeps its leading dot, because HasExtension compares against
        /// Path.GetExtension, which returns the dot.
        /// </summary>
        static readonly string[] MediaExtensions =
        {
            ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".webm", ".flv", ".mpg", ".mpeg", ".m2ts", ".mts", ".ts",
            ".m4v", ".3gp", ".ogv", ".vob", ".mp3", ".m4a", ".aac", ".flac", ".wav", ".ogg", ".opus", ".wma",
            ".aiff", ".ac3", ".eac3", ".mka",
        };

        static readonly string[] SubtitleExtensions =
        {
            ".srt", ".ass", ".ssa", ".vtt", ".webvtt", ".sub", ".idx", ".sup", ".smi",
        };

        /// <summary>
        /// A filter string is made of description|patterns pairs, so the media part reads
        /// *.mp4;*.mkv;… and is followed by an all-files entry.
        /// </summary>
        public static string MediaDialogFilter { get; } = "動画・音声|" + Patterns(MediaExtensions) + "|すべてのファイル|*.*";

        public static string SubtitleDialogFilter { get; } = "字幕ファイル|" + Patterns(SubtitleExtensions) + "|すべてのファイル|*.*";

        public static bool IsMedia(string path) => HasExtension(path, MediaExtensions);

        public static bool IsSubtitle(string path) => HasExtension(path, SubtitleExtensions);

        /// <summary>
        /// Only .m3u8 counts, matched without regard to case.
        /// </summary>
        public static bool IsHlsPlaylist(string path) => HasExtension(path, ".m3u8");

        /// <summary>
        /// A trimmed, unquoted absolute path, or "" for input that is not a usable path.
        /// The path need not exist.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";
            try
            {
                // Whitespace is trimmed before the quotes, so padded, quoted input works, while
                // whitespace inside the quotes stays.
                string trimmed = path.Trim().Trim('"');
                Uri uri;
                // Only file URIs are converted, with escapes decoded into their local path. Any
                // other text stays as trimmed.
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && uri.IsFile)
                    trimmed = uri.LocalPath;
                if (trimmed.Length == 0)
                    return "";
                // Relative input resolves against the current directory.
                string full = Path.GetFullPath(trimmed);
                string root = Path.GetPathRoot(full);
                // Trailing separators are removed except on a bare root, so C:\ stays C:\ while
                // C:\Videos\ becomes C:\Videos.
                return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException || ex is System.Security.SecurityException)
            {
                return "";
            }
        }

        static string Patterns(string[] extensions) => string.Join(";", extensions.Select(e => "*" + e));

        static bool HasExtension(string path, params string[] extensions)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            try
            {
                // A name without an extension matches no entry.
                string extension = Path.GetExtension(path.Trim().Trim('"'));
                return extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                // If GetExtension rejects the path, it counts as not matching rather than
                // throwing.
                return false;
            }
        }
    }
}
