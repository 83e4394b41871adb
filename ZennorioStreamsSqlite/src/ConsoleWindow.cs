using System;
using System.Runtime.InteropServices;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// Gives a GUI program a console window for its debug output (Windows only; elsewhere the
    /// program's own terminal is used and nothing is done).
    /// </summary>
    public static class ConsoleWindow
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        public static void Enable()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            AllocConsole();
        }
    }
}
