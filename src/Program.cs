using System;
using System.Reflection;
using System.Windows.Forms;

namespace ZenneLia
{
    /// <summary>
    /// Entry point. The multi-tile host window is the main UI; it opens the arguments as tiles.
    /// </summary>
    internal static class Program
    {
        internal static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        internal static string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? "0.0.0" : version.ToString(3);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Menu dropdowns that are not given a renderer use the manager's; under Mono that
            // includes those of menu bars painted with DarkMenuRenderer.
            ToolStripManager.Renderer = new DarkMenuRenderer();
            Application.Run(new MultiPlayerForm(args ?? new string[0]));
        }
    }
}
