using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenneLia
{
    /// <summary>
    /// Finds ffmpeg for the quality comparison and stream saving, the same way as the engine.
    /// </summary>
    internal static class FfmpegInstaller
    {
        internal static Task<string> EnsureAsync(IProgress<EngineInstallProgress> progress, CancellationToken token)
        {
            return EngineInstaller.LocateAsync("ffmpeg", "FFmpeg", progress, token);
        }
    }
}
