namespace ZenneLia
{
    /// <summary>
    /// A progress report while the engine is being prepared. Percent runs 0-100; 0 means
    /// indeterminate and 100 done.
    /// </summary>
    internal sealed class EngineInstallProgress
    {
        public EngineInstallProgress(string message, double percent)
        {
            Message = message;
            Percent = percent;
        }

        public string Message { get; }
        public double Percent { get; }
    }
}
