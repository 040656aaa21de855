using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenneLia
{
    /// <summary>
    /// Recognises DVD and Blu-ray folders and images and builds the DiscSource that mpv plays.
    /// Probe and Create normalize a path the same way, so Create(x.DevicePath, x.Kind) gives back
    /// x.DevicePath: the form compares the device mpv reports with the path it opened.
    /// </summary>
    public static class DiscMedia
    {
        private static readonly string[] DiscSchemes = { "dvd://", "dvdnav://", "bd://", "bluray://" };

        /// <summary>
        /// Only the schemes that the form can tell apart: it takes bd:// and bluray:// for Blu-ray
        /// and the rest for DVD, so mpv's other Blu-ray schemes are left out.
        /// </summary>
        public static bool IsDiscUrl(string value)
        {
            return value != null && DiscSchemes.Any(s => value.StartsWith(s, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a source from a known device and kind without detecting the kind. A disc folder
        /// or a folder inside it becomes the disc root; anything else that exists is used as is.
        /// Throws ArgumentException for a blank or invalid path or a kind other than DVD or
        /// Blu-ray, and IOException when the path does not exist.
        /// </summary>
        public static DiscSource Create(string device, DiscKind kind)
        {
            if (kind != DiscKind.Dvd && kind != DiscKind.BluRay) throw new ArgumentException("DVDかBlu-rayを指定してください。", nameof(kind));
            string full = FullPath(device);
            if (Directory.Exists(full))
            {
                DiscSource found = Folder(full);
                return Make(found != null ? found.DevicePath : full, kind);
            }
            if (File.Exists(full)) return Make(full, kind);
            throw new FileNotFoundException("ディスクが見つかりません: " + full, full);
        }

        /// <summary>
        /// Returns the disc at a dropped or opened path, or null when it is none. It runs off the UI
        /// thread for every dropped path, so it never throws: a missing or unreadable path is null.
        /// An image whose contents do not tell DVD from Blu-ray comes back as Unknown.
        /// </summary>
        public static DiscSource Probe(string path)
        {
            try
            {
                string full = FullPath(path);
                if (Directory.Exists(full)) return Folder(full);
                if (!File.Exists(full)) return null;
                string extension = Path.GetExtension(full);
                if (extension.Equals(".iso", StringComparison.OrdinalIgnoreCase)) return Make(full, InspectImage(full));
                // VIDEO_TS.IFO or index.bdmv: the disc is the folder they lie in.
                if (extension.Equals(".ifo", StringComparison.OrdinalIgnoreCase) || extension.Equals(".bdmv", StringComparison.OrdinalIgnoreCase))
                    return Folder(Path.GetDirectoryName(full));
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A full path with no trailing separator except at a root. GetFullPath's
        /// NotSupportedException (for example "a:b") is turned into the ArgumentException that
        /// callers catch.
        /// </summary>
        private static string FullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("ディスクの場所が指定されていません。", nameof(path));
            string full;
            try { full = Path.GetFullPath(path.Trim()); }
            catch (NotSupportedException ex) { throw new ArgumentException(ex.Message, nameof(path), ex); }
            string root = Path.GetPathRoot(full);
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }

        /// <summary>
        /// The disc that a folder is or lies in: the VIDEO_TS or BDMV folder itself (its parent is
        /// the root), a folder holding one of them, or a flat copy of VIDEO_TS. Null for any other
        /// folder. Names are matched ignoring case, since copies on Linux may use video_ts.
        /// </summary>
        private static DiscSource Folder(string dir)
        {
            string name = Path.GetFileName(dir);
            string parent = Path.GetDirectoryName(dir);
            if (parent != null && name.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase) && Entry(dir, "VIDEO_TS.IFO", false) != null)
                return Make(parent, DiscKind.Dvd);
            if (parent != null && name.Equals("BDMV", StringComparison.OrdinalIgnoreCase) && IsBdmv(dir))
                return Make(parent, DiscKind.BluRay);
            string video = Entry(dir, "VIDEO_TS", true);
            if (video != null && Entry(video, "VIDEO_TS.IFO", false) != null) return Make(dir, DiscKind.Dvd);
            string bdmv = Entry(dir, "BDMV", true);
            if (bdmv != null && IsBdmv(bdmv)) return Make(dir, DiscKind.BluRay);
            if (Entry(dir, "VIDEO_TS.IFO", false) != null) return Make(dir, DiscKind.Dvd);
            return null;
        }

        private static bool IsBdmv(string dir)
        {
            return Entry(dir, "index.bdmv", false) != null || Entry(dir, "MovieObject.bdmv", false) != null;
        }

        private static string Entry(string dir, string name, bool directory)
        {
            IEnumerable<string> entries = directory ? Directory.EnumerateDirectories(dir) : Directory.EnumerateFiles(dir);
            return entries.FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks for the VIDEO_TS or BDMV folder name in the directory records at the start of an
        /// image. An ISO 9660 record stores the name after its length byte (8 or 4) and a UDF file
        /// identifier after the compression id 8, so one search covers both file systems.
        /// </summary>
        private static DiscKind InspectImage(string path)
        {
            byte[] head = new byte[4 << 20];
            int length = 0;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int read;
                while (length < head.Length && (read = stream.Read(head, length, head.Length - length)) > 0) length += read;
            }
            if (Contains(head, length, "\u0008VIDEO_TS")) return DiscKind.Dvd;
            if (Contains(head, length, "\u0004BDMV") || Contains(head, length, "\u0008BDMV")) return DiscKind.BluRay;
            return DiscKind.Unknown;
        }

        private static bool Contains(byte[] data, int length, string text)
        {
            byte[] pattern = Encoding.ASCII.GetBytes(text);
            for (int i = 0; i + pattern.Length <= length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return true;
            }
            return false;
        }

        private static DiscSource Make(string root, DiscKind kind)
        {
            return new DiscSource(root, kind, Name(root), -1);
        }

        /// <summary>
        /// An image's name without extension, a drive's volume label, or the root folder's name.
        /// </summary>
        private static string Name(string root)
        {
            if (File.Exists(root)) return Path.GetFileNameWithoutExtension(root);
            if (root == Path.GetPathRoot(root))
            {
                try
                {
                    string label = new DriveInfo(root).VolumeLabel;
                    if (!string.IsNullOrWhiteSpace(label)) return label;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return root;
            }
            return Path.GetFileName(root);
        }
    }
}
