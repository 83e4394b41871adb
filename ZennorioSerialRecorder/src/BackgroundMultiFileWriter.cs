/*
 * Routes byte chunks tagged with a stream id into per-stream record files, all written by one
 * low-priority background thread. BeginWrite queues data into an unbounded single-reader,
 * single-writer channel. The thread opens a file per stream on first use and starts a new one when
 * the gap between a stream's entries reaches FileCloseTimeout. After BeginStop completes the
 * channel, the thread drains the rest, disposes every open writer and sets the handle read by
 * WaitUntilStopped and HasStopped. Errors go to the instance UnhandledException event rather than
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;

namespace Zennorio.SerialRecorder
{
    public class BackgroundMultiFileWriter
    {
        public BackgroundMultiFileWriter(string baseDirPath, bool autoFlush, TimeSpan? fileCloseTimeout = null)
        {
            if (string.IsNullOrEmpty(baseDirPath))
                throw new ArgumentException($"Invalid directory path!");
            // A null timeout disables file rotation; zero rotates on every entry whose gap to the
            // previous write is non-negative.
            if (fileCloseTimeout != null && fileCloseTimeout < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(fileCloseTimeout));

            BaseDirPath = baseDirPath;
            AutoFlush = autoFlush;
            FileCloseTimeout = fileCloseTimeout;

            var options = new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = true,
            };
            // SingleWriter lets the channel assume BeginWrite calls never overlap, so callers must
            // not write from several threads at once.
            channel = Channel.CreateUnbounded<(string StreamId, RecordEntry Data)>(options);

            backgroundThread = new Thread(BackgroundWork)
            {
                IsBackground = true,
                Priority = ThreadPriority.Lowest,
            };
            backgroundThread.Start();
        }

        public string BaseDirPath { get; }
        public bool AutoFlush { get; }
        public TimeSpan? FileCloseTimeout { get; }

        /// <summary>
        /// With bytesUsedAfterwards false, ownership of the array passes to the queued entry, which
        /// is released with ownsBytes true after writing, so the caller must not touch it again;
        /// true queues a pooled copy instead.
        /// </summary>
        public void BeginWrite(string streamId, byte[] bytes, bool bytesUsedAfterwards, DateTime? timestamp = null)
        {
            // The default timestamp is UTC at call time, not at write time; null or empty data is
            // then dropped silently.
            if (timestamp == null)
                timestamp = DateTime.UtcNow;

            if (bytes == null || bytes.Length == 0)
                return;

            try
            {
                byte[] clonedBytes = (bytesUsedAfterwards ? ByteArrayPool.Clone(bytes, startIndex: 0, bytes.Length) : bytes);
                WriteOwnedBytes(streamId, ref timestamp, clonedBytes);
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }

        public void BeginWrite(string streamId, byte[] buffer, int startIndex, int count, DateTime? timestamp = default)
        {
            if (timestamp == null)
                timestamp = DateTime.UtcNow;

            // An invalid span is ignored rather than thrown, e.g. startIndex 8 with count 4 on a
            // 10-byte buffer gives 12 > 10 and returns; a valid range is always copied because the
            // caller keeps the buffer.
            if (buffer == null || buffer.Length == 0 || startIndex < 0 || count <= 0 || startIndex + count > buffer.Length)
                return;

            try
            {
                byte[] clonedBytes = ByteArrayPool.Clone(buffer, startIndex, count);
                WriteOwnedBytes(streamId, ref timestamp, clonedBytes);
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }

        private void WriteOwnedBytes(string streamId, ref DateTime? timestamp, byte[] bytes)
        {
            // An empty or null stream id drops the data before anything is queued.
            if (string.IsNullOrEmpty(streamId))
                return;

            RecordEntry entry = RecordEntry.FromPool(timestamp.Value, bytes, true);
            // TryWrite on an unbounded channel fails only once BeginStop has completed it; the
            // entry is then not queued.
            channel.Writer.TryWrite((streamId, entry));
        }

        /// <summary>
        /// Only closes the writer side; the thread keeps going until queued entries are written, so
        /// use WaitUntilStopped to know when files are closed.
        /// </summary>
        public void BeginStop()
        {
            try
            {
                // teljesen lezárja az író felet
                channel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }

        private void BackgroundWork()
        {
            var writers = new Dictionary<string, IFileWriter>(StringComparer.Ordinal);
            var reader = channel.Reader;

            try
            {
                while (true)
                {
                    // blokkoló várakozás, amíg nem lesz adat
                    var waitTask = reader.WaitToReadAsync();
                    // Blocks this dedicated thread synchronously; the result is false only when
                    // the channel is completed and empty, which ends the loop.
                    bool hasData = (waitTask.IsCompleted ? waitTask.Result : waitTask.AsTask().GetAwaiter().GetResult());
                    if (!hasData)
                        break;

                    (string streamId, RecordEntry entry) item;
                    // With a single reader, the item that WaitToReadAsync announced is still
                    // there, so this TryRead succeeds.
                    reader.TryRead(out item);
                    try
                    {
                        WriteToFile(streamId: item.streamId, entry: item.entry, writers);
                    }
                    catch (Exception ex)
                    {
                        RaiseUnhandledException(ex);
                    }
                    // Runs whether or not writing failed, so entries of a failing stream are still
                    // released.
                    item.entry.ReturnToPool(ownsBytes: true);
                }
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }

            // Each writer gets its own try, so one failing Dispose does not leave the others open.
            foreach (IFileWriter writer in writers.Values)
            {
                try
                {
                    if (writer != null)
                        writer.Dispose();
                }
                catch (Exception ex)
                {
                    RaiseUnhandledException(ex);
                }
            }
            writers.Clear(); // probably unnecessary statement

            // Set last, after every file is disposed, so a completed wait means all writers are
            // closed.
            MarkAsStopped();
        }

        private void WriteToFile(string streamId, RecordEntry entry, Dictionary<string, IFileWriter> writers)
        {
            IFileWriter writer;

            // Rotation compares the entries' own timestamps, not the clock: with a 5 minute
            // timeout, an entry stamped 6 minutes after the last write closes the file, and the
            // block below opens a new one.
            if (FileCloseTimeout != null && writers.TryGetValue(streamId, out writer) && writer != null)
            {
                DateTime? lastLogTimestamp = writer.LastWriteTimestamp;
                if (lastLogTimestamp != null)
                {
                    TimeSpan? elapsed = entry.Timestamp - lastLogTimestamp;
                    if (elapsed >= FileCloseTimeout)
                    { 
                        writers.Remove(streamId);
                        writer.Dispose();
                        writer = null;
                    }
                }
            }

            // A stream id mapped to null after a failed creation or append is still found here, so
            // no new file is created and later entries for that stream are skipped.
            if (!writers.TryGetValue(streamId, out writer))
            {
                // log naming
                var timestamp = DateTime.Now;
                // The file is named after local time when it is opened, not after the entry's
                // timestamp.
                var filePath = GenerateFilePath(BaseDirPath, streamId, timestamp);
                writer = CreateFileWriter(filePath, AutoFlush);
                writers.Add(streamId, writer);
            }

            try
            {
                if (writer != null)
                    writer.Append(entry);
            }
            catch
            {
                try
                {
                    // The stream is marked failed before Dispose, so later entries skip it even if
                    // Dispose throws.
                    writers[streamId] = null;
                    if (writer != null)
                        writer.Dispose();
                }
                catch (Exception ex)
                {
                    RaiseUnhandledException(ex);
                }
                // Rethrowing reports the error in BackgroundWork, which goes on with later
                // entries.
                throw;
            }
        }

        /// <summary>
        /// Reports the error and returns null when the file cannot be created; WriteToFile then
        /// stores that null for the stream.
        /// </summary>
        private IFileWriter CreateFileWriter(string filePath, bool autoFlush)
        {
            Stream fileStream;
            try
            {
                fileStream = BackgroundFileWriter.CreateFileStream(filePath, autoFlush);
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
                return null;
            }

            return new RecordWriter(fileStream, autoFlush, true);
        }

        /// <summary>
        /// Builds baseDir/yyyy-MM-dd__HH_mm_ss-streamId.msgpack with invariant digits, so names
        /// sort lexically by start time.
        /// </summary>
        private static string GenerateFilePath(string baseDirPath, string streamId, in DateTime startTimestamp)
        {
            string localPart = startTimestamp.ToLocalTime().ToString("yyyy-MM-dd__HH_mm_ss", CultureInfo.InvariantCulture);
            return Path.Combine(baseDirPath, $"{localPart}-{streamId}{OutputFileExtension}");
        }

        public static string OutputFileExtension { get => ".msgpack"; }
        /// <summary>
        /// Returns the date part of the same naming pattern, for matching files started on one
        /// local day; Unspecified is rejected because ToLocalTime would treat it as UTC.
        /// </summary>
        public static string GenerateFileNamePrefixFromDate(DateTime dateOnly)
        {
            if (dateOnly.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
            return dateOnly.ToLocalTime().Date.ToString("yyyy-MM-dd__", CultureInfo.InvariantCulture);
        }

        private readonly Channel<(string StreamId, RecordEntry Data)> channel;
        private readonly Thread backgroundThread;

        #region unhandled exception event
        /// <summary>
        /// Caller attributes record where the error was reported; the lock stops handler calls from
        /// the background thread and from caller threads running at once, and handler exceptions
        /// are swallowed.
        /// </summary>
        private void RaiseUnhandledException(Exception ex, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                if (ex == null)
                    return;
                 lock (errorSync)
                {
                    UnhandledException?.Invoke((ex, file, member, line));
                }
            }
            catch
            {
                // don't allow any of our threads to crash
            }
        }
        public event Action<(Exception Exception, string FilePath, string Member, int Line)> UnhandledException;
        private readonly object errorSync = new object();
        #endregion // unhandled exception event

        #region gracefull shutdown event
        private readonly ManualResetEventSlim hasStoppedWaitHandle = new ManualResetEventSlim(false);
        private void MarkAsStopped()
        {
            try
            {
                hasStoppedWaitHandle.Set();
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }
        /// <summary>
        /// Blocks for up to timeout without saying whether stopping finished, so check HasStopped
        /// afterwards; an invalid timeout, such as a negative one other than infinite, is rethrown.
        /// </summary>
        public void WaitUntilStopped(TimeSpan timeout)
        {
            try
            {
                hasStoppedWaitHandle.Wait(timeout);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw; // timeout error
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }
        public bool HasStopped { get => hasStoppedWaitHandle.IsSet; }
        #endregion // gracefull shutdown event
    }
}
