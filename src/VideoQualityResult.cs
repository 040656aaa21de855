using System;

namespace ZenneLia
{
    /// <summary>
    /// The scores of one measured clip and the conditions they were taken under.
    /// </summary>
    internal sealed class VideoQualityResult
    {
        public string ReferencePath { get; set; }
        public string CandidatePath { get; set; }
        public int ReferenceStreamIndex { get; set; }
        public int CandidateStreamIndex { get; set; }
        public double ReferenceTime { get; set; }
        public double CandidateTime { get; set; }
        /// <summary>
        /// The clip actually measured, which can be shorter than requested near the end of a file.
        /// </summary>
        public double DurationSeconds { get; set; }
        /// <summary>
        /// Null when the engine has no libvmaf.
        /// </summary>
        public double? Vmaf { get; set; }
        public double Ssim { get; set; }
        /// <summary>
        /// Positive infinity for identical frames.
        /// </summary>
        public double Psnr { get; set; }
        /// <summary>
        /// VMAF samples; MetricFrames counts the frames SSIM and PSNR saw.
        /// </summary>
        public int Frames { get; set; }
        public int MetricFrames { get; set; }
        public int Subsample { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double FrameRate { get; set; }
        public string Model { get; set; }
        public string VmafVersion { get; set; }
        public string Normalization { get; set; }
        public string EngineVersion { get; set; }
        public string Status { get; set; }
        public string Warning { get; set; }
        public double ProcessSeconds { get; set; }
        public DateTime MeasuredUtc { get; set; }
    }
}
