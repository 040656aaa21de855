/*
 * Declares the enumerations for disc type, multi-video layout mode and the named states of a
 * stream recording.
 */
using System.Windows.Forms;
using System.IO.Compression;

namespace ZenneLia
{
    public enum DiscKind { None, Unknown, Dvd, BluRay }
    public enum MultiVideoLayoutMode { Auto, Grid, Vertical, Horizontal, Columns }

    public enum StreamRecordingState
    {
        Idle,
        Preparing,
        Recording,
        Stopping,
        Completed,
        Canceled,
        Failed
    }
}
