using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Log
{
    /// <summary>
    /// Application log. Every line is kept in memory (the last <see cref="MaxMemoryLines"/> lines, for
    /// error reports) and, while <see cref="AllowCreatingLogFiles"/> is on and <see cref="DirPath"/> is set,
    /// appended to a CSV log file "DirPath/FileNamePrefix + yyyyMMdd_HHmmss + .csv".
    /// Columns: time (UTC, ISO 8601), level, thread id, message, exception, file, member, line.
    /// The file is opened on the first line written after logging to files was allowed; then
    /// <see cref="LogFileOpened"/> is raised.
    /// </summary>
    public static class FLog
    {
        private static readonly object syncLock = new object();

        private const int MaxMemoryLines = 2000;
        private static readonly Queue<string> memoryLines = new Queue<string>();

        private static StreamWriter currentWriter;
        private static string currentFilePath;
        private static int fileLoggingDisabledCount;

        private static string _dirPath;
        /// <summary>
        /// Directory of the log files. Changing it closes the current log file.
        /// </summary>
        public static string DirPath
        {
            get { lock (syncLock) { return _dirPath; } }
            set { lock (syncLock) { CloseFile_Locked(); _dirPath = value; } }
        }

        private static string _fileNamePrefix = "log_";
        public static string FileNamePrefix
        {
            get { lock (syncLock) { return _fileNamePrefix; } }
            set { lock (syncLock) { CloseFile_Locked(); _fileNamePrefix = value ?? string.Empty; } }
        }

        private static bool _allowCreatingLogFiles = true;
        /// <summary>
        /// While false, lines go to memory only. Turning it off closes the current log file.
        /// </summary>
        public static bool AllowCreatingLogFiles
        {
            get { lock (syncLock) { return _allowCreatingLogFiles; } }
            set { lock (syncLock) { _allowCreatingLogFiles = value; if (!value) CloseFile_Locked(); } }
        }

        /// <summary>
        /// Turns an exception into the text of the exception column. Defaults to ToString().
        /// </summary>
        public static Func<Exception, string> ExceptionFormatter { get; set; }

        /// <summary>
        /// Raised (outside the lock, so handlers may log) with the path and local time of a newly created log file.
        /// </summary>
        public static event Action<string, DateTime> LogFileOpened;

        public static void Debug(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
            => Write("DEBUG", message, exception, file, member, line);

        public static void Warn(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
            => Write("WARN", message, exception, file, member, line);

        public static void Error(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
            => Write("ERROR", message, exception, file, member, line);

        private static void Write(string level, string message, Exception exception, string file, string member, int line)
        {
            string exceptionText = null;
            if (exception != null)
            {
                try
                {
                    exceptionText = ExceptionFormatter?.Invoke(exception) ?? exception.ToString();
                }
                catch (Exception formatterException)
                {
                    exceptionText = exception + Environment.NewLine + "(ExceptionFormatter failed: " + formatterException.Message + ")";
                }
            }

            string csvLine = string.Join(",",
                CsvField(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
                CsvField(level),
                CsvField(Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture)),
                CsvField(message),
                CsvField(exceptionText),
                CsvField(file),
                CsvField(member),
                CsvField(line.ToString(CultureInfo.InvariantCulture)));

            System.Diagnostics.Debug.WriteLine(level + ": " + message);

            string openedFilePath = null;
            DateTime openedTimestamp = default(DateTime);
            lock (syncLock)
            {
                memoryLines.Enqueue(csvLine);
                while (memoryLines.Count > MaxMemoryLines)
                    memoryLines.Dequeue();

                if (_allowCreatingLogFiles && fileLoggingDisabledCount == 0 && !string.IsNullOrEmpty(_dirPath))
                {
                    try
                    {
                        if (currentWriter == null)
                        {
                            bool isNewFile = currentFilePath == null;
                            if (isNewFile)
                            {
                                openedTimestamp = DateTime.Now;
                                Directory.CreateDirectory(_dirPath);
                                currentFilePath = Path.Combine(_dirPath, _fileNamePrefix + openedTimestamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
                                openedFilePath = currentFilePath;
                            }
                            // A file closed by DisableFileLoggingWhile is continued, not replaced.
                            currentWriter = new StreamWriter(new FileStream(currentFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false)) { AutoFlush = true };
                        }
                        currentWriter.WriteLine(csvLine);
                    }
                    catch (Exception ex)
                    {
                        CloseFile_Locked();
                        System.Diagnostics.Debug.WriteLine("FLog: failed to write the log file: " + ex);
                    }
                }
            }

            if (openedFilePath != null)
            {
                try
                {
                    LogFileOpened?.Invoke(openedFilePath, openedTimestamp);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("FLog: LogFileOpened handler failed: " + ex);
                }
            }
        }

        private static string CsvField(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Closes the writer; the next line opens a new file unless keepPath, which appends to the same one.
        /// </summary>
        private static void CloseFile_Locked(bool keepPath = false)
        {
            try
            {
                currentWriter?.Dispose();
            }
            catch { }
            currentWriter = null;
            if (!keepPath)
                currentFilePath = null;
        }

        /// <summary>
        /// Returns the lines kept in memory (CSV, one per line, oldest first); clear empties the memory log.
        /// </summary>
        public static string FlushMemoryLogToString(bool clear)
        {
            lock (syncLock)
            {
                var builder = new StringBuilder();
                foreach (var line in memoryLines)
                    builder.AppendLine(line);
                if (clear)
                    memoryLines.Clear();
                return builder.ToString();
            }
        }

        /// <summary>
        /// Closes the log file and runs action while nothing is written to files (lines still go to
        /// memory), so the log files can be read or packed; the file is continued afterwards.
        /// </summary>
        public static void DisableFileLoggingWhile(Action action)
        {
            BeginDisable();
            try
            {
                action();
            }
            finally
            {
                EndDisable();
            }
        }

        public static async Task DisableFileLoggingWhileAsync(Func<Task> action)
        {
            BeginDisable();
            try
            {
                await action().ConfigureAwait(false);
            }
            finally
            {
                EndDisable();
            }
        }

        private static void BeginDisable()
        {
            lock (syncLock)
            {
                fileLoggingDisabledCount++;
                CloseFile_Locked(keepPath: true);
            }
        }

        private static void EndDisable()
        {
            lock (syncLock)
            {
                fileLoggingDisabledCount--;
            }
        }

        /// <summary>
        /// Compresses every finished CSV log file in DirPath that starts with FileNamePrefix into
        /// "name.csv.zst" (Zstandard) and deletes the .csv. The file currently written is left alone. Failures are logged.
        /// </summary>
        public static void CompressCsvFiles()
        {
            string dirPath, prefix, openFile;
            lock (syncLock)
            {
                dirPath = _dirPath;
                prefix = _fileNamePrefix;
                openFile = currentFilePath;
            }
            if (string.IsNullOrEmpty(dirPath) || !Directory.Exists(dirPath))
                return;

            foreach (var csvPath in Directory.GetFiles(dirPath, prefix + "*.csv"))
            {
                if (Zennorio.Utils.FileLocker.IsSamePath(csvPath, openFile))
                    continue;
                try
                {
                    Zstd.Compress(csvPath, csvPath + ".zst", out _, 9);
                    File.Delete(csvPath);
                }
                catch (Exception ex)
                {
                    Warn("Failed to compress log file: " + csvPath, ex);
                }
            }
        }
    }
}
