namespace ZenneLia
{
    /// <summary>
    /// One video stream of a local file as the player reports it, checked by VideoQualityService
    /// before a measurement. Colour tags are mpv's names and may be empty or null when unknown.
    /// </summary>
    internal sealed class VideoQualitySource
    {
        public string Path { get; set; }
        /// <summary>
        /// 0-based ordinal among the file's own video streams, used as "[n:v:index]".
        /// </summary>
        public int VideoStreamIndex { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double FrameRate { get; set; }
        public double Duration { get; set; }
        public double PixelAspect { get; set; }
        public int Rotation { get; set; }
        public string ColorTransfer { get; set; }
        public string ColorMatrix { get; set; }
        public string ColorPrimaries { get; set; }
        public string ColorRange { get; set; }
        public string PixelFormat { get; set; }
    }
}
