using System;

namespace ZenneLia
{
    /// <summary>
    /// The engine answered a command with an error, for example "property unavailable". Only a
    /// rejected command raises it: a lost connection or a cancellation is another exception.
    /// The message names the command but not its arguments, which can hold paths or URLs.
    /// </summary>
    public sealed class MpvCommandException : Exception
    {
        public MpvCommandException(string command, string error)
            : base("再生エンジンがコマンド「" + command + "」を実行できませんでした: " + error)
        {
            Command = command;
            Error = error;
        }

        public string Command { get; }
        public string Error { get; }
    }
}
