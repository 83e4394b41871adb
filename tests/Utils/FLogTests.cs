/*
 * Tests the static FLog logger, writing to a file and to the memory log. Its settings are shared
 * by all code, so each test sets DirPath and AllowCreatingLogFiles before logging and resets them
 * in finally. The first test also listens to LogFileOpened to learn which file was created.
 */
using System;
using System.IO;
using Xunit;
using Zennorio.Log;

namespace Tests.Utils
{
    public class FLogTests
    {
        [Fact]
        public void LogFileAppearsAndHoldsTheLines()
        {
            string dir = Path.Combine(Path.GetTempPath(), "flogtest-" + Path.GetRandomFileName());
            string openedPath = null;
            // Records the path of the file FLog reports as opened.
            Action<string, DateTime> onOpened = (path, _) => openedPath = path;
            FLog.LogFileOpened += onOpened;
            try
            {
                FLog.DirPath = dir;
                FLog.FileNamePrefix = "testlog_";
                FLog.AllowCreatingLogFiles = true;

                FLog.Debug("first line");
                FLog.Error("second line", new InvalidOperationException("boom"));

                string[] files = Directory.GetFiles(dir, "testlog_*.csv");
                // Both calls write to one file, named by the prefix with a .csv ending.
                Assert.Single(files);
                Assert.Equal(files[0], openedPath);
                string content = null;
                // The file is read while file logging is off.
                FLog.DisableFileLoggingWhile(() => content = File.ReadAllText(files[0]));
                Assert.Contains("first line", content);
                Assert.Contains("second line", content);
                Assert.Contains("boom", content);
                // Each line also holds the name of the method that logged it.
                Assert.Contains(nameof(LogFileAppearsAndHoldsTheLines), content);
                Assert.Contains("second line", FLog.FlushMemoryLogToString(false));
            }
            finally
            {
                FLog.LogFileOpened -= onOpened;
                FLog.AllowCreatingLogFiles = false;
                FLog.DirPath = null;
            }
        }

        [Fact]
        public void NoFileIsCreatedWhileCreatingLogFilesIsOff()
        {
            string dir = Path.Combine(Path.GetTempPath(), "flogtest-" + Path.GetRandomFileName());
            try
            {
                FLog.AllowCreatingLogFiles = false;
                FLog.DirPath = dir;
                FLog.Warn("memory only");

                // With file creation off, not even the directory is made.
                Assert.False(Directory.Exists(dir));
                Assert.Contains("memory only", FLog.FlushMemoryLogToString(true));
                // After a flush with true, the line is gone from the memory log.
                Assert.DoesNotContain("memory only", FLog.FlushMemoryLogToString(false));
            }
            finally
            {
                FLog.DirPath = null;
            }
        }
    }
}
