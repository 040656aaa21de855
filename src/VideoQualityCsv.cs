using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenneLia
{
    /// <summary>
    /// Writes measurement results with their conditions as CSV (RFC 4180, UTF-8 with BOM,
    /// invariant culture), one row per result after a header row.
    /// </summary>
    internal static class VideoQualityCsv
    {
        private static readonly string[] Header =
        {
            "MeasuredUtc", "ReferencePath", "ReferenceStreamIndex", "ReferenceTime",
            "CandidatePath", "CandidateStreamIndex", "CandidateTime", "DurationSeconds",
            "Vmaf", "Ssim", "Psnr", "Frames", "MetricFrames", "Subsample", "Width", "Height",
            "FrameRate", "Model", "VmafVersion", "Normalization", "EngineVersion", "Status",
            "Warning", "ProcessSeconds"
        };

        /// <summary>
        /// CreateNew makes an existing file fail with IOException, so an earlier export is never
        /// replaced. A missing VMAF is an empty cell and an infinite PSNR is "inf".
        /// </summary>
        public static void Write(string path, IEnumerable<VideoQualityResult> results)
        {
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true)))
            {
                writer.NewLine = "\r\n";
                writer.WriteLine(Line(Header));
                foreach (VideoQualityResult r in results)
                    writer.WriteLine(Line(new[]
                    {
                        r.MeasuredUtc.ToString("o", CultureInfo.InvariantCulture),
                        r.ReferencePath, I(r.ReferenceStreamIndex), D(r.ReferenceTime),
                        r.CandidatePath, I(r.CandidateStreamIndex), D(r.CandidateTime), D(r.DurationSeconds),
                        r.Vmaf == null ? "" : D(r.Vmaf.Value), D(r.Ssim),
                        double.IsPositiveInfinity(r.Psnr) ? "inf" : D(r.Psnr),
                        I(r.Frames), I(r.MetricFrames), I(r.Subsample), I(r.Width), I(r.Height),
                        D(r.FrameRate), r.Model, r.VmafVersion, r.Normalization, r.EngineVersion, r.Status,
                        r.Warning, D(r.ProcessSeconds)
                    }));
            }
        }

        private static string Line(IEnumerable<string> cells) { return string.Join(",", cells.Select(Cell)); }
        /// <summary>
        /// A cell holding a comma, quote or line break is quoted, with inner quotes doubled.
        /// </summary>
        private static string Cell(string value)
        {
            value = value ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        private static string I(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        private static string D(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    }
}
