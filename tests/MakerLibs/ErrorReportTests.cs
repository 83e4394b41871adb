using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;
using Zennorio.ErrorReport;

namespace Tests.MakerLibs
{
    public class ErrorReportTests
    {
        internal static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "makerlibstest-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A report built the way PullingErrorReport builds one, saved into errorReports.</summary>
        private static ErrorReportBuilder Build(string settingsDir)
        {
            var logPath = Path.Combine(settingsDir, "pviewlog_2026-12-13.csv");
            File.WriteAllText(logPath, "line 1\nline 2\n");
            var settingsPath = Path.Combine(settingsDir, "settings_pullingview.json");
            File.WriteAllText(settingsPath, "{\"a\":1}");

            var builder = new ErrorReportBuilder(appName: "PullingView", appVersion: new Version(2, 4, 1), platform: "Desktop",
                settingsDirPath: settingsDir, countOnlyUnsentReports: false);
            builder.Info.AppLanguage = CultureInfo.GetCultureInfo("en-US");
            builder.Info.Exception = new InvalidOperationException("boom");
            builder.AddFile(logPath, "logs/" + Path.GetFileName(logPath), addFileToZipRootFolder: false, isAlreadyCompressed: false);
            builder.AddTextFile("logs/memory_log.csv", "memory line", addFileToZipRootFolder: false);
            builder.AddFileToRoot(settingsPath, addFileToZipRootFolder: false);
            return builder;
        }

        [Fact]
        public void ReportZipHoldsTheAddedFilesAndTheInfo()
        {
            var settingsDir = TempDir();
            var builder = Build(settingsDir);

            Assert.True(ErrorReportDirectory.TrySave(builder, Path.Combine(settingsDir, "errorReports"), out var zipPath, out var ex));
            Assert.Null(ex);

            using (var zip = new ZipArchive(File.OpenRead(zipPath)))
            {
                Assert.Equal(new[] { "error_report.txt", "logs/memory_log.csv", "logs/pviewlog_2026-12-13.csv", "settings_pullingview.json" },
                    zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal("line 1\nline 2\n", new StreamReader(zip.GetEntry("logs/pviewlog_2026-12-13.csv").Open()).ReadToEnd());
                var info = new StreamReader(zip.GetEntry("error_report.txt").Open()).ReadToEnd();
                Assert.Contains("PullingView 2.4.1", info);
                Assert.Contains("System.InvalidOperationException: boom", info);
            }
        }

        /// <summary>
        /// With the server down the report stays in the folder; BeginSendUnsentReports sends it
        /// to the stand-in server once it runs, and the sent file is removed.
        /// </summary>
        [Fact]
        public void UnsentReportStaysAndIsSentLater()
        {
            var settingsDir = TempDir();
            var reportsDir = Path.Combine(settingsDir, "errorReports");
            using (var server = new StandInServer(start: false))
            {
                var (success, _) = ErrorReportDirectory.TrySaveAndSendAsync(Build(settingsDir), reportsDir, CancellationToken.None).Result;
                Assert.False(success);
                var saved = Directory.GetFiles(reportsDir, "*.zip").Single();
                var savedBytes = File.ReadAllBytes(saved);

                server.Start();
                ErrorReportDirectory.BeginSendUnsentReports(reportsDir);
                for (int i = 0; i < 100 && File.Exists(saved); i++)
                    Thread.Sleep(50);

                Assert.False(File.Exists(saved));
                var received = Directory.GetFiles(Path.Combine(server.DataDirPath, "errorreports.example", "v1", "upload")).Single();
                Assert.EndsWith(Path.GetFileName(saved), received);
                Assert.Equal(savedBytes, File.ReadAllBytes(received));
            }
        }
    }
}
