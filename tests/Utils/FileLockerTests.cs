/*
 * Tests FileLocker: a held lock blocks a second lock on the same path, empty or all-zero files are
 * refused on open, and a failed replacement restores the earlier contents. Each test uses its own
 * random temp file.
 */
using System.IO;
using Xunit;
using Zennorio.Utils;

namespace Tests.Utils
{
    public class FileLockerTests
    {
        private static string TempFile() => Path.Combine(Path.GetTempPath(), "locktest-" + Path.GetRandomFileName());

        [Fact]
        public void SecondLockOnALockedFileFailsWithTheUserFacingError()
        {
            string path = TempFile();
            using (var locker = FileLocker.Lock(path, FileMode.Create, false, false))
            {
                // Writes through the stream the locker holds, without opening the path a second
                // time.
                using (var stream = locker.SimulateOpen(false))
                    stream.WriteByte(42);

                // The second lock fails while the first is still held, and the wrapped OS
                // exception keeps its code.
                var ex = Assert.Throws<FileLocker.UserFacingIOException>(() => FileLocker.Lock(path, FileMode.Create, false, false));
                Assert.False(string.IsNullOrEmpty(ex.OsErrorMessage));
                Assert.Equal(-2147024864, ex.InnerException.HResult); // ERROR_SHARING_VIOLATION, as ReportForm expects
            }
            Assert.Equal(new byte[] { 42 }, File.ReadAllBytes(path));
            // After disposal the file opens again, and its one non-zero byte passes the open
            // checks below.
            FileLocker.Lock(path, FileMode.Open).Dispose(); // unlocked again
        }

        [Fact]
        public void OpeningAnEmptyOrZeroedFileIsRefused()
        {
            string path = TempFile();
            File.WriteAllBytes(path, new byte[0]);
            Assert.Throws<FileLocker.EmptyFileException>(() => FileLocker.Lock(path, mode: FileMode.Open));
            File.WriteAllBytes(path, new byte[100]);
            // A file of 100 zero bytes is refused with its own exception, not the empty-file one.
            Assert.Throws<FileLocker.FileContainsOnlyZeroesException>(() => FileLocker.Lock(path, mode: FileMode.Open));
        }

        [Fact]
        public void FailedReplacementPutsTheOldFileBack()
        {
            string path = TempFile();
            File.WriteAllText(path, "old");
            var locker = FileLocker.Lock(path, FileMode.Create, false, false, true, false, FileShare.Read);
            using (var stream = locker.SimulateCreate())
                stream.WriteByte(1);
            // Dispose(false) drops the new contents, so "old" is back.
            locker.Dispose(false);
            Assert.Equal("old", File.ReadAllText(path));
            // Only the original file is left, with no other files whose names start with it.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + "*"));
        }
    }
}
