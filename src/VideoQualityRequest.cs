namespace ZenneLia
{
    /// <summary>
    /// One short clip to compare: the reference from ReferenceTime against the candidate from
    /// CandidateTime, both in seconds of their own file.
    /// </summary>
    internal sealed class VideoQualityRequest
    {
        public VideoQualitySource Reference { get; set; }
        public VideoQualitySource Candidate { get; set; }
        public double ReferenceTime { get; set; }
        public double CandidateTime { get; set; }
        public double DurationSeconds { get; set; }
        /// <summary>
        /// VMAF scores every Subsample-th frame.
        /// </summary>
        public int Subsample { get; set; }
        /// <summary>
        /// Both 0 for no limit, or both set to cap the analysed size.
        /// </summary>
        public int MaxWidth { get; set; }
        public int MaxHeight { get; set; }
        public bool AssumeBt709 { get; set; }
        /// <summary>
        /// The comparison window never sets it, so it starts as the standard model.
        /// </summary>
        public string Model { get; set; } = "vmaf_v0.6.1";
    }
}
