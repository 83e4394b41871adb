using System;
using System.IO;

namespace Zennorio.Utils
{
    /// <summary>
    /// Holds a file open (locked with the given share mode) from Lock until Dispose, so other programs
    /// cannot change, replace or delete it meanwhile. The file is read and written through the streams of
    /// SimulateOpen and SimulateCreate, which share the locked handle and don't unlock it when disposed.
    /// Failures to open the file are thrown as <see cref="UserFacingIOException"/>, whose OsErrorMessage can
    /// be shown to the user.
    /// </summary>
    public sealed class FileLocker : IDisposable
    {
        private readonly object syncLock = new object();
        private FileStream lockedStream;
        private readonly bool deleteOnFail;
        private readonly bool flushOnSuccess;
        private string movedExistingFilePath;

        private FileLocker(string fullPath, FileStream lockedStream, bool deleteOnFail, bool flushOnSuccess, string movedExistingFilePath)
        {
            this.FullPath = fullPath;
            this.lockedStream = lockedStream;
            this.deleteOnFail = deleteOnFail;
            this.flushOnSuccess = flushOnSuccess;
            this.movedExistingFilePath = movedExistingFilePath;
        }

        public string FullPath { get; }

        /// <summary>
        /// Opens and locks filePath.
        /// <list type="bullet">
        /// <item>simpleRollbackOnFail: Dispose(false) deletes the file if this Lock created it.</item>
        /// <item>simpleCommitOnSuccess: Dispose() / Dispose(true) flushes the file to disk before unlocking.</item>
        /// <item>tryMoveExistingFile: with Create or Truncate, an existing file is first renamed aside; Dispose()
        /// deletes it, Dispose(false) puts it back. If renaming fails, the file is overwritten in place.</item>
        /// <item>tryLockExistingFile: if an existing file is held by another program so that shareMode
        /// can't be had, it is locked again sharing reads and writes (still not deletion).</item>
        /// </list>
        /// access defaults to Read for FileMode.Open and to ReadWrite otherwise. A file opened with
        /// FileMode.Open for reading only must hold data: an empty file throws <see cref="EmptyFileException"/>,
        /// one of only zero bytes <see cref="FileContainsOnlyZeroesException"/>.
        /// </summary>
        public static FileLocker Lock(
            string filePath,
            FileMode mode,
            bool simpleRollbackOnFail = false,
            bool simpleCommitOnSuccess = false,
            bool tryMoveExistingFile = false,
            bool tryLockExistingFile = false,
            FileShare shareMode = FileShare.Read,
            FileAccess? access = null)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("Invalid file path!", nameof(filePath));

            string fullPath = Path.GetFullPath(filePath);
            FileAccess fileAccess = access ?? (mode == FileMode.Open ? FileAccess.Read : FileAccess.ReadWrite);
            bool existed = File.Exists(fullPath);

            string movedPath = null;
            if (tryMoveExistingFile && existed && (mode == FileMode.Create || mode == FileMode.Truncate))
            {
                string candidate = fullPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".old";
                try
                {
                    File.Move(fullPath, candidate);
                    movedPath = candidate;
                    if (mode == FileMode.Truncate)
                        mode = FileMode.CreateNew;
                }
                catch (Exception ex)
                {
                    ZennorioUtils.RaiseSilentErrorLog("Failed to move existing file, it will be overwritten: " + fullPath, ex);
                }
            }

            // Create and Truncate empty the file only once it is locked: Mono truncates before it checks
            // the share mode, so opening with them directly would empty a file someone else has locked.
            bool truncate = mode == FileMode.Create || mode == FileMode.Truncate;
            FileMode openMode = mode == FileMode.Create ? FileMode.OpenOrCreate : mode == FileMode.Truncate ? FileMode.Open : mode;
            FileStream stream;
            try
            {
                try
                {
                    stream = new FileStream(fullPath, openMode, fileAccess, shareMode);
                }
                catch (IOException ex) when (tryLockExistingFile && existed && IsSharingViolation(ex) && (shareMode & FileShare.ReadWrite) != FileShare.ReadWrite)
                {
                    stream = new FileStream(fullPath, openMode, fileAccess, shareMode | FileShare.ReadWrite);
                }
                if (truncate)
                {
                    try
                    {
                        stream.SetLength(0);
                    }
                    catch
                    {
                        stream.Dispose();
                        throw;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (movedPath != null)
                    TryMove(movedPath, fullPath);
                throw new UserFacingIOException(fullPath, ex);
            }

            var locker = new FileLocker(fullPath, stream, simpleRollbackOnFail && !existed, simpleCommitOnSuccess, movedPath);
            if (mode == FileMode.Open && fileAccess == FileAccess.Read)
            {
                try
                {
                    ThrowIfNoData(stream, fullPath);
                }
                catch
                {
                    locker.Dispose(false);
                    throw;
                }
            }
            return locker;
        }

        private static void ThrowIfNoData(FileStream stream, string fullPath)
        {
            if (stream.Length == 0)
                throw new EmptyFileException(fullPath);
            stream.Position = 0;
            var buffer = new byte[64 * 1024];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != 0)
                    {
                        stream.Position = 0;
                        return;
                    }
                }
            }
            throw new FileContainsOnlyZeroesException(fullPath);
        }

        private static bool IsSharingViolation(IOException ex)
        {
            // ERROR_SHARING_VIOLATION (32) and ERROR_LOCK_VIOLATION (33)
            int code = ex.HResult & 0xFFFF;
            return code == 32 || code == 33;
        }

        private static void TryMove(string from, string to)
        {
            try
            {
                if (File.Exists(to))
                    File.Delete(to);
                File.Move(from, to);
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to restore file: " + to, ex);
            }
        }

        private FileStream LockedStream => this.lockedStream ?? throw new ObjectDisposedException(nameof(FileLocker), this.FullPath);

        /// <summary>
        /// A stream over the locked file, positioned at origin (Begin: start, End: end). Disposing it
        /// keeps the lock. readOnly streams can't write.
        /// </summary>
        public Stream SimulateOpen(bool readOnly = true, SeekOrigin origin = SeekOrigin.Begin)
        {
            lock (this.syncLock)
            {
                var stream = this.LockedStream;
                if (!readOnly && !stream.CanWrite)
                    throw new UserFacingIOException(this.FullPath, new UnauthorizedAccessException($"The file \"{this.FullPath}\" was locked for reading only."));
                stream.Seek(0, origin);
                return new NonClosingStream(stream, readOnly);
            }
        }

        /// <summary>
        /// Empties the locked file and returns a writable stream over it, as File.Create would. Disposing
        /// it keeps the lock.
        /// </summary>
        public Stream SimulateCreate()
        {
            lock (this.syncLock)
            {
                var stream = this.LockedStream;
                if (!stream.CanWrite)
                    throw new UserFacingIOException(this.FullPath, new UnauthorizedAccessException($"The file \"{this.FullPath}\" was locked for reading only."));
                stream.SetLength(0);
                stream.Position = 0;
                return new NonClosingStream(stream, false);
            }
        }

        public bool PathEquals(string filePath) => IsSamePath(this.FullPath, filePath);

        /// <summary>
        /// True if the locked file can be written; otherwise error tells why.
        /// </summary>
        public bool IsFileWritable(ref UserFacingIOException error)
        {
            lock (this.syncLock)
            {
                if (this.lockedStream == null)
                {
                    error = new UserFacingIOException(this.FullPath, new ObjectDisposedException(nameof(FileLocker), this.FullPath));
                    return false;
                }
                if (!this.lockedStream.CanWrite)
                {
                    error = new UserFacingIOException(this.FullPath, new UnauthorizedAccessException($"The file \"{this.FullPath}\" was locked for reading only."));
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Both paths name the same location (full paths compared, trailing separators ignored, case
        /// ignored on Windows). A null or empty path is never the same.
        /// </summary>
        public static bool IsSamePath(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
                return false;
            try
            {
                string full1 = Normalize(path1);
                string full2 = Normalize(path2);
                return string.Equals(full1, full2, Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to compare paths!", ex);
                return false;
            }
        }

        private static string Normalize(string path)
        {
            string full = Path.GetFullPath(ZennorioUtils.RemoveLongPathPrefix(path));
            string root = Path.GetPathRoot(full);
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }

        /// <summary>
        /// Unlocks the file as after success.
        /// </summary>
        public void Dispose() => this.Dispose(true);

        /// <summary>
        /// Unlocks the file. success = false undoes what the Lock options promise to undo.
        /// </summary>
        public void Dispose(bool success)
        {
            lock (this.syncLock)
            {
                var stream = this.lockedStream;
                if (stream == null)
                    return;
                this.lockedStream = null;
                try
                {
                    if (success && this.flushOnSuccess && stream.CanWrite)
                        stream.Flush(true);
                }
                finally
                {
                    stream.Dispose();
                }

                if (!success && this.deleteOnFail)
                {
                    try
                    {
                        File.Delete(this.FullPath);
                    }
                    catch (Exception ex)
                    {
                        ZennorioUtils.RaiseSilentErrorLog("Failed to delete file after failure: " + this.FullPath, ex);
                    }
                }

                if (this.movedExistingFilePath != null)
                {
                    if (success)
                    {
                        try
                        {
                            File.Delete(this.movedExistingFilePath);
                        }
                        catch (Exception ex)
                        {
                            ZennorioUtils.RaiseSilentErrorLog("Failed to delete replaced file: " + this.movedExistingFilePath, ex);
                        }
                    }
                    else
                    {
                        TryMove(this.movedExistingFilePath, this.FullPath);
                    }
                    this.movedExistingFilePath = null;
                }
            }
        }

        /// <summary>
        /// An OS error about a file (in use, access denied, not found, ...). OsErrorMessage is the OS's own
        /// text, fit to show to the user; InnerException is the original exception.
        /// </summary>
        public class UserFacingIOException : IOException
        {
            public UserFacingIOException(string filePath, Exception osException)
                : base($"Failed to lock file \"{filePath}\"! {osException.Message}", osException)
            {
                this.OsErrorMessage = osException.Message;
            }

            public string OsErrorMessage { get; }
        }

        public class EmptyFileException : IOException
        {
            public EmptyFileException(string filePath) : base($"The file \"{filePath}\" is empty!") { }
        }

        public class FileContainsOnlyZeroesException : IOException
        {
            public FileContainsOnlyZeroesException(string filePath) : base($"The file \"{filePath}\" contains only zeroes!") { }
        }

        /// <summary>
        /// Passes everything to the locked stream except Dispose, which only flushes.
        /// </summary>
        private sealed class NonClosingStream : Stream
        {
            private readonly Stream inner;
            private readonly bool readOnly;

            public NonClosingStream(Stream inner, bool readOnly)
            {
                this.inner = inner;
                this.readOnly = readOnly;
            }

            public override bool CanRead => this.inner.CanRead;
            public override bool CanSeek => this.inner.CanSeek;
            public override bool CanWrite => !this.readOnly && this.inner.CanWrite;
            public override long Length => this.inner.Length;
            public override long Position { get => this.inner.Position; set => this.inner.Position = value; }
            public override void Flush() => this.inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);

            public override void SetLength(long value)
            {
                if (!this.CanWrite) throw new NotSupportedException("The stream is read-only.");
                this.inner.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (!this.CanWrite) throw new NotSupportedException("The stream is read-only.");
                this.inner.Write(buffer, offset, count);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && this.CanWrite)
                    this.inner.Flush();
                base.Dispose(disposing);
            }
        }
    }
}
