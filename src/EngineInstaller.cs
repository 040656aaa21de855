using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZenneLia
{
    /// <summary>
    /// Finds the playback engine: the mpv placed in the engine folder next to the program, else,
    /// off Windows, the mpv on PATH. No download source is known, so nothing is downloaded.
    /// </summary>
    internal static class EngineInstaller
    {
        internal static string EngineDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine");

        internal static Task<string> EnsureAsync(IProgress<EngineInstallProgress> progress, CancellationToken token)
        {
            return LocateAsync("mpv", "再生エンジン", progress, token);
        }

        /// <summary>
        /// The full path of <paramref name="name"/> in the engine folder, else on PATH (off Windows).
        /// Throws a message telling where to place it when neither has it.
        /// </summary>
        internal static Task<string> LocateAsync(string name, string label, IProgress<EngineInstallProgress> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string file = Program.IsWindows ? name + ".exe" : name;
            string local = Path.Combine(EngineDirectory, file);
            if (File.Exists(local))
                return Task.FromResult(local);
            if (!Program.IsWindows)
            {
                foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                {
                    if (directory.Length == 0 || !Path.IsPathRooted(directory))
                        continue;
                    string candidate = Path.Combine(directory, file);
                    if (File.Exists(candidate))
                        return Task.FromResult(candidate);
                }
            }
            string message = label + "が見つかりません。" + local + " に " + file + " を配置してください" +
                (Program.IsWindows ? "。" : "（または " + name + " をインストールして PATH に置いてください）。");
            if (progress != null)
                progress.Report(new EngineInstallProgress(message, 0));
            throw new FileNotFoundException(message, local);
        }
    }
}
