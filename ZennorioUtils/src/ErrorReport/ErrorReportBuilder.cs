using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Zennorio.Utils;

namespace Zennorio.ErrorReport
{
    /// <summary>
    /// Collects what an error report holds and writes it as a zip: error_report.txt (Info) and
    /// the added files under their paths in the zip. Files are read only when the zip is written.
    /// </summary>
    public class ErrorReportBuilder
    {
        public class ReportFile
        {
            /// <summary>Null for a text added with AddTextFile.</summary>
            public string SourceFilePath { get; internal set; }
            public string Text { get; internal set; }
            public string ZipFilePath { get; internal set; }
            public bool IsAlreadyCompressed { get; internal set; }
        }

        internal const string InfoFileName = "error_report.txt";

        private readonly object syncLock = new object();
        private readonly List<ReportFile> files = new List<ReportFile>();

        /// <param name="settingsDirPath">The app's settings folder: its mid.txt gives the machine id,
        /// its errorReports folder the count of earlier reports.</param>
        /// <param name="countOnlyUnsentReports">True: the earlier reports counted are the unsent ones
        /// still in errorReports; false: the sent ones too.</param>
        public ErrorReportBuilder(string appName, Version appVersion, string platform, string settingsDirPath, bool countOnlyUnsentReports)
        {
            Info = new ErrorReportInfo(appName, appVersion, platform);
            RootFolderName = appName + "_" + Info.CreatedUtc.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            Info.OS = ZennorioUtils.TryGetOSFriendlyVersion();
            if (string.IsNullOrEmpty(Info.OS))
                Info.OS = Environment.OSVersion.ToString();
            if (!string.IsNullOrEmpty(settingsDirPath))
            {
                Info.MachineId = ZennorioUtils.TryGetSystemUUID(settingsDirPath);
                Info.PreviousReportCount = ErrorReportDirectory.CountReports(Path.Combine(settingsDirPath, "errorReports"), countOnlyUnsentReports);
            }
        }

        public ErrorReportInfo Info { get; }

        /// <summary>The folder name used with addFileToZipRootFolder, also the saved zip's name.</summary>
        public string RootFolderName { get; }

        public IReadOnlyList<ReportFile> Files
        {
            get { lock (syncLock) return files.ToArray(); }
        }

        /// <param name="pathInZip">Path of the entry, "/"-separated, e.g. "logs/x.log".</param>
        /// <param name="addFileToZipRootFolder">True puts the entry inside the zip's one root folder
        /// (RootFolderName) instead of the top of the zip.</param>
        /// <param name="isAlreadyCompressed">Stored without compressing again.</param>
        public void AddFile(string filePath, string pathInZip, bool addFileToZipRootFolder = false, bool isAlreadyCompressed = false)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File to add to the error report not found!", filePath);
            Add(new ReportFile { SourceFilePath = filePath, IsAlreadyCompressed = isAlreadyCompressed }, pathInZip, addFileToZipRootFolder);
        }

        public void AddFileToRoot(string filePath, bool addFileToZipRootFolder = false)
        {
            AddFile(filePath, Path.GetFileName(filePath), addFileToZipRootFolder);
        }

        public void AddTextFile(string pathInZip, string content, bool addFileToZipRootFolder = false)
        {
            Add(new ReportFile { Text = content ?? string.Empty }, pathInZip, addFileToZipRootFolder);
        }

        private void Add(ReportFile file, string pathInZip, bool addFileToZipRootFolder)
        {
            if (string.IsNullOrWhiteSpace(pathInZip))
                throw new ArgumentException("Empty path in the zip!", nameof(pathInZip));
            var path = pathInZip.Replace('\\', '/').TrimStart('/');
            if (addFileToZipRootFolder)
                path = RootFolderName + "/" + path;
            lock (syncLock)
            {
                // A name already taken gets a number: "a.txt", "a (2).txt", …
                var unique = path;
                for (int i = 2; files.Any(f => string.Equals(f.ZipFilePath, unique, StringComparison.OrdinalIgnoreCase)) || unique == InfoFileName; i++)
                    unique = Path.ChangeExtension(path, null) + " (" + i.ToString(CultureInfo.InvariantCulture) + ")" + Path.GetExtension(path);
                file.ZipFilePath = unique;
                files.Add(file);
            }
        }

        /// <summary>
        /// Writes the zip. A file that can't be read is left out and noted in error_report.txt.
        /// </summary>
        internal void WriteZip(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var file in Files)
                {
                    try
                    {
                        var entry = zip.CreateEntry(file.ZipFilePath, file.IsAlreadyCompressed ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                        using (var output = entry.Open())
                        {
                            if (file.SourceFilePath == null)
                            {
                                var bytes = Encoding.UTF8.GetBytes(file.Text);
                                output.Write(bytes, 0, bytes.Length);
                            }
                            else
                            {
                                // Shared so that a log file still being written can be read.
                                using (var input = new FileStream(file.SourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                    input.CopyTo(output);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Info.SetErrorReportInternalException("WriteZip " + file.ZipFilePath, ex);
                    }
                }

                var infoEntry = zip.CreateEntry(InfoFileName, CompressionLevel.Optimal);
                using (var writer = new StreamWriter(infoEntry.Open(), new UTF8Encoding(false)))
                    writer.Write(Info.ToString());
            }
        }

        /// <summary>
        /// The exception's type, message, Data entries and stack trace, then those of its inner
        /// exceptions (all of them for an AggregateException).
        /// </summary>
        public static string Print(Exception ex)
        {
            var sb = new StringBuilder();
            Print(ex, sb, 0);
            return sb.ToString().TrimEnd();
        }

        private static void Print(Exception ex, StringBuilder sb, int depth)
        {
            if (ex == null)
                return;
            var indent = new string(' ', depth * 4);
            sb.Append(indent).Append(ex.GetType().FullName).Append(": ").AppendLine(ex.Message);
            try
            {
                foreach (DictionaryEntry item in ex.Data)
                    sb.Append(indent).Append("  Data[").Append(item.Key).Append("] = ").AppendLine(item.Value?.ToString());
            }
            catch { }
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                foreach (var line in ex.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    sb.Append(indent).AppendLine(line);
            }
            if (ex is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    sb.Append(indent).AppendLine("---> (inner)");
                    Print(inner, sb, depth + 1);
                }
            }
            else if (ex.InnerException != null)
            {
                sb.Append(indent).AppendLine("---> (inner)");
                Print(ex.InnerException, sb, depth + 1);
            }
        }
    }
}
