/*
 * Data carriers for recording a stream: a request with source, destination, subtitle and duration
 * options, a progress snapshot, and a final result. None of them contain logic.
 */
using System;

namespace ZenneLia {
    public sealed class StreamRecordingRequest {
        public string SourceUrl { get; set; }
        public string OutputPath { get; set; }
        public bool IsLive { get; set; }
        public bool AudioOnly { get; set; }
        /// <summary>
        /// Subtitles are included unless a caller turns them off.
        /// </summary>
        public bool IncludeSubtitles { get; set; } = true;
        public bool RequireSubtitles { get; set; }
        public double? ExpectedDurationSeconds { get; set; }
        public Action RequestEndOfInput { get; set; }
        public double? InputTargetDurationSeconds { get; set; }
    }

    public sealed class StreamRecordingProgress {
        public string Message { get; set; }
        public StreamRecordingState State { get; set; }
        public double DurationSeconds { get; set; }
        public long BytesWritten { get; set; }
        public double Speed { get; set; }
        public double? Percent { get; set; }
    }

    public sealed class StreamRecordingResult {
        /// <summary>
        /// The result's setters are internal, so only code in this assembly fills them in.
        /// </summary>
        public string OutputPath { get; internal set; }
        public double DurationSeconds { get; internal set; }
        public long BytesWritten { get; internal set; }
        public bool StoppedByUser { get; internal set; }
    }
}
