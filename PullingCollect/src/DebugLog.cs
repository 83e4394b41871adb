/*
 * Writes timestamped debug lines to the console and to a log file, only when the program was
 * started with --debugLog (matched case-insensitively). Each line ends with the collector's
 * message queue size. The log file goes beside the executable, or into the settings directory if
 * that write fails.
 */
using System;
using System.IO;
using System.Linq;

namespace PullingCollect
{
    internal static class DebugLog
    {
        private static readonly string ExecutableDirPath = Path.GetDirectoryName(typeof(DebugLog).Assembly.Location);
        /// <summary>
        /// The name holds only the time of day at class initialization, so runs started in the same
        /// second on different days append to the same file.
        /// </summary>
        private static readonly string LogFileName = "log_" + DateTime.Now.ToString("HH-mm-ss") + ".txt";

        internal static bool IsEnabled { get; } = Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, "--debugLog", StringComparison.OrdinalIgnoreCase));

        static DebugLog()
        {
            if (IsEnabled)
            {
                Zennorio.Streams.Sqlite.ConsoleWindow.Enable();
            }
        }

        internal static void PrintLine(string str)
        {
            if (!IsEnabled)
            {
                return;
            }

            // Any failure, including the queue-size lookup, is swallowed, so PrintLine never
            // throws to its caller.
            try
            {
                int queueSize = CollectorModule.Instance?.messageQueue?.Count ?? 0;
                string msg = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + str + " (collector queue size: " + queueSize + ")" + Environment.NewLine;
                Console.Write(msg);
                AppendToLogFile(msg);
            }
            catch
            {
            }
        }

        private static void AppendToLogFile(string msg)
        {
            try
            {
                File.AppendAllText(Path.Combine(ExecutableDirPath, LogFileName), msg);
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText(Path.Combine(PullingView.AppSettings.SettingsDirPath, LogFileName), msg);
                }
                catch
                {
                    // Reports the first error from the executable directory, not the error from
                    // the fallback write.
                    Console.WriteLine("Log file error! (" + ex.GetType().Name + ": " + ex.Message + ")");
                }
            }
        }
    }
}
