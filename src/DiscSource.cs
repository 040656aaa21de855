using System.Collections.Generic;
using System.Globalization;

namespace ZenneLia
{
    /// <summary>
    /// A DVD or Blu-ray to play: the device mpv reads (a disc root folder, an ISO or a drive), its
    /// kind and, once chosen, the 0-based title. Instances never change; WithTitle makes a new one.
    /// </summary>
    public sealed class DiscSource
    {
        private readonly string name;
        private readonly int title;

        internal DiscSource(string devicePath, DiscKind kind, string name, int title)
        {
            DevicePath = devicePath;
            Kind = kind;
            this.name = name;
            this.title = title < 0 ? -1 : title;
        }

        public string DevicePath { get; }

        public DiscKind Kind { get; }

        /// <summary>
        /// "DVD · NAME", "Blu-ray · NAME" or, before the kind is known, "ディスク · NAME", with
        /// " · タイトル N" (1-based) once a title is chosen.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string kind = Kind == DiscKind.Dvd ? "DVD" : Kind == DiscKind.BluRay ? "Blu-ray" : "ディスク";
                return kind + " · " + name + (title >= 0 ? " · タイトル " + (title + 1).ToString(CultureInfo.InvariantCulture) : "");
            }
        }

        /// <summary>
        /// The URL carries the title and never the device: mpv splits "dvd:///path" at the first
        /// slash and loses the leading one, so the device goes through PerFileOptions. With no
        /// title mpv picks the longest one.
        /// </summary>
        public string MpvUrl
        {
            get
            {
                return (Kind == DiscKind.BluRay ? "bd://" : "dvd://") + (title >= 0 ? title.ToString(CultureInfo.InvariantCulture) : "");
            }
        }

        /// <summary>
        /// A new dictionary on every read, because callers add their own load options to it.
        /// </summary>
        public Dictionary<string, object> PerFileOptions
        {
            get { return new Dictionary<string, object> { { Kind == DiscKind.BluRay ? "bluray-device" : "dvd-device", DevicePath } }; }
        }

        /// <summary>
        /// The same disc with the given 0-based title; a negative one means no title.
        /// </summary>
        public DiscSource WithTitle(int title)
        {
            return new DiscSource(DevicePath, Kind, name, title);
        }
    }
}
