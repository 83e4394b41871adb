using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Zennorio.SerialRecorder
{
    /// <summary>
    /// Single producer, single consumer: BeginWrite calls must come from one thread at a time,
    /// because the channel is created with SingleWriter.
    /// </summary>
    public class BackgroundMultiFileWriter
    {
        private readonly Channel<(string streamId, RecordEntry entry)> channel;
        private readonly Thread backgroundThread;

        // For input data / either a serial port, or a file, the contents are serialized transparently to msgpack.
        // The data may see breaks (incomplete byte chunks), so it's important not to timestamp (and split) it when reading.
        // Instead, it's done when writing - so that the timestamps match the original incoming byte timings.
        // The start timestamp marks a complete session's start, so that for repeated sessions, files won't get overwritten.
        public DateTime StarTimestamp { get; } = DateTime.Now;
        private readonly object errorSync = new object();
        private readonly ManualResetEventSlim hasStoppedWaitHandle = new ManualResetEventSlim(false);

        public BackgroundMultiFileWriter(string baseDirPath, bool autoFlush)
        {
            if (string.IsNullOrEmpty(baseDirPath))
                throw new System.ArgumentException($"Invalid directory path!");
            BaseDirPath = baseDirPath;
            AutoFlush = autoFlush;

            // SingleReader and SingleWriter let the channel skip synchronisation; unbounded means
            // writes never block but memory grows if the disk is slower than the input.
            var channelOptions = new UnboundedChannelOptions() { SingleReader = true, SingleWriter = true };

            channel = Channel.CreateUnbounded<(string streamId, RecordEntry entry)>(channelOptions);
            backgroundThread = new Thread(BackgroundWork) { IsBackground = true, Priority = ThreadPriority.Lowest };
            backgroundThread.Start(); // Indicate that it can start doing work now.
        }

        public string BaseDirPath { get; }
        public bool AutoFlush { get; }

        // Timestamp is the time when the data was received to Zennorio.bdaq.dll (read from the device port or file).
        // If timestamp is not given, the current DateTime.UtcNow is used then - when writing bytes to the channel.
        // There is a slight inaccuracy for the time of arrival by this, but it doesn't matter much (~100ms).
        // It's essential to guarantee writted-time-stamped data after the original read-time-stamped values for accurate recording.

        // USED OPTION: The bytes will be cloned (for pooled cloning, best to use bytesUsedAfterwards = false and add bytes)
        public void BeginWrite(string streamId, byte[] bytes, bool bytesUsedAfterwards, DateTime? timestamp = null)
        {
            // The default timestamp is UTC because RecordEntry rejects any other Kind; a supplied
            // Local or Unspecified time ends up at the error event.
            if (timestamp is null) timestamp = DateTime.UtcNow;
            if (bytes == null || bytes.Length == 0)
                return; // Nothing to do.

            try
            {
                // No owning of the bytes: It's likely the Zennorio.bdaq.dll session's ArrayPool (if the user has recording enabled).
                byte[] finalBytes = bytesUsedAfterwards ? ByteArrayPool.Clone(bytes) : bytes;
                WriteOwnedBytes(streamId, timestamp.Value, finalBytes);
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }


        // USED OPTION: The bytes will be cloned (for pooled cloning, best to use bytesUsedAfterwards = false and add bytes)
        public void BeginWrite(string streamId, byte[] buffer, int startIndex, int count, DateTime? timestamp = null)
        {
            if (timestamp is null) timestamp = DateTime.UtcNow;
            // Out-of-range arguments are dropped silently rather than thrown.
            if (buffer == null || buffer.Length == 0 || startIndex < 0 || count <= 0 || (startIndex + count) > buffer.Length)
                return; // Nothing to do.

            try
            {
                // We own this clone.
                byte[] finalBytes = ByteArrayPool.Clone(buffer, startIndex, count);
                WriteOwnedBytes(streamId, timestamp.Value, finalBytes);
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }

        private void WriteOwnedBytes(string streamId, in DateTime timestamp, byte[] bytes)
        {
            if (string.IsNullOrEmpty(streamId))
                return; // Eh, nah.

            var entry = RecordEntry.FromPool(timestamp, bytes, true);
            // After BeginStop, TryWrite returns false and the entry with its bytes is dropped
            // without returning to the pool.
            channel.Writer.TryWrite((streamId, entry)); // Returns false for an invalid channel or completed.
        }

        /// <summary>
        /// Only completes the channel; entries already queued are still written. Use
        /// WaitUntilStopped to wait for the files to be closed.
        /// </summary>
        public void BeginStop()
        {
            try
            {
                // Serves as marking as completed and preferably as early as possible.
                channel.Writer.TryComplete(); // We can't block the calling thread due to potentially time sensitive environments.
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }


        private void BackgroundWork()
        {
            // We use the Channels API here, ending in a bit more code but *cleaner*.
            // Useful, if this grows into a much bigger beast with multiple threads touching shared resources.

            // For each stream ID a new writer is created, if not exists - as well as its file.
            // CAUTION: It's an *ordinal* dictionary (all bytes count). To avoid duplicated StreamIDs.
            // It's possible to a bug in the DAQ API to return both "COM22" and "\\.\COM22", just to be on the safe side.
            var writers = new Dictionary<string, IFileWriter>(StringComparer.Ordinal);

            // Aliased shortcut as it's already broken into multiple lines.
            ChannelReader<(string streamId, RecordEntry entry)> reader = channel.Reader;

            try
            {
                while (true)
                {
                    // Either we run here, or we check "Channel.Reader.Completion" completed, no other option (data purge may just write, never finishes).
                    // If success is false, it's not completed.
                    ValueTask<bool> waitTask = reader.WaitToReadAsync();
                    // Blocks this dedicated thread synchronously; only a completed channel that
                    // has been drained returns false, so every queued entry is written before the
                    // loop ends.
                    bool success = waitTask.IsCompleted ? waitTask.Result : waitTask.AsTask().GetAwaiter().GetResult();
                    if (!success)
                        break; // Read stream ended. Done, nothing to do anymore. Contains (either way) valid data.

                    // We have either writes or a final completion event to handle.
                    // Continue reading more, until there is nothing else to read.
                    reader.TryRead(out (string streamId, RecordEntry entry) val);
                    // If writing throws, the error is reported and that stream's writer is dropped;
                    // the loop goes on with later entries.
                    try { WriteToFile(val.streamId, val.entry, writers); } // Automatically creates writers (files) as needed (when a new StreamID arrives).
                    catch (System.Exception ex) { RaiseUnhandledException(ex); }
                    val.entry.ReturnToPool(true);
                }
            }
            catch (System.Exception ex)
            {
                RaiseUnhandledException(ex);
            }

            foreach (IFileWriter w in writers.Values)
            {
                // Null entries come from failed file creation or from a writer removed after an
                // error.
                try { w?.Dispose(); } // This usually needs File.Dispose() which means flushing data to physical storage (can be slow).
                catch (System.Exception ex)
                {
                    RaiseUnhandledException(ex);
                }
            }
            writers.Clear();

            // Signals WaitUntilStopped only after every file has been disposed.
            MarkAsStopped(); // Make it public.
        }

        private void WriteToFile(string streamId, RecordEntry entry, Dictionary<string, IFileWriter> writers)
        {
            if (!writers.TryGetValue(streamId, out IFileWriter writer))
            {
                string filePath = GenerateFilePath(BaseDirPath, streamId, StarTimestamp);
                // Null on failure; the null is cached, so that stream is skipped from then on
                // without retrying.
                writer = CreateFileWriter(filePath, AutoFlush);
                writers.Add(streamId, writer);
            }
            try { writer?.Append(entry); }
            catch
            {
                try
                {
                    // Get rid of the broken writer and its file.
                    writers[streamId] = null;
                    writer?.Dispose(); // May fail for stupid reasons (e.g. already closed file handle), but not critical.
                }
                catch (System.Exception ex)
                {
                    RaiseUnhandledException(ex);
                }
                throw; // Rethrow the original, important.
            }
        }

        // Returns null if error occurs.
        private IFileWriter CreateFileWriter(string filePath, bool autoFlush)
        {
            Stream fileStreamOrNull;

            try
            {
                fileStreamOrNull = BackgroundFileWriter.CreateFileStream(filePath, autoFlush);
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
                return null; // An error occured, file not created.
            }
            return new RecordWriter(fileStreamOrNull, autoFlush, true);
        }
        private static string GenerateFilePath(string baseDirPath, string streamId, DateTime startTimestamp)
        {
            // Local time, second resolution: e.g. 2024-03-05 14:07:09 plus stream "COM3" gives
            // "2024-03-05__14_07_09-COM3.msgpack". Two sessions started in the same second
            // overwrite each other.
            string startTimestampStr = startTimestamp.ToLocalTime().ToString("yyyy-MM-dd__HH_mm_ss", CultureInfo.InvariantCulture);
            string fileName = startTimestampStr + "-" + streamId + OutputFileExtension;
            return Path.Combine(baseDirPath, fileName);
        }
        public static string OutputFileExtension => ".msgpack";

        // For including the data of the whole date into the file name.
        // For instance, it's important if the same streams are being exported in different periods (for repeated measurements).
        public static string GenerateFileNamePrefixFromDate(DateTime dateOnly)
        {
            if (dateOnly.Kind == DateTimeKind.Unspecified)
                throw new System.ArgumentException($"{nameof(DateTimeKind)}.{DateTimeKind.Unspecified} is not supported!");

            // A Utc input is converted to local time first, so its local calendar date can differ
            // from its UTC date.
            DateTime localDate = dateOnly.ToLocalTime().Date; // Time part sanitized.
            return localDate.ToString("yyyy-MM-dd" + "__", CultureInfo.InvariantCulture);
        }


        // Exception plus the source code file and line number where the event was raised from.
        public event Action<(Exception exception, string sourceFilePath, string sourceMemberName, int sourceLineNumber)> UnhandledException;
        private void RaiseUnhandledException(Exception ex,
                                             [CallerFilePath] string file = "",
                                             [CallerMemberName] string member = "",
                                             [CallerLineNumber] int line = 0)
        {
            try
            {
                if (ex == null)
                    return; // Who knows. Nothing to do.

                // Only one at a time, or we risk resource race conditions.
                lock (errorSync)
                    UnhandledException?.Invoke((ex, file, member, line));
            }
            catch { } // Swallow it.
        }

        private void MarkAsStopped()
        {
            try { hasStoppedWaitHandle.Set(); }
            catch (Exception ex) { RaiseUnhandledException(ex); }
        }


        // Waits until the background writing is done, to guarantee that nothing remains in the channel buffer.
        public void WaitUntilStopped(TimeSpan timeout)
        {
            // A timeout simply returns; check HasStopped to tell a timeout from a real stop.
            try { hasStoppedWaitHandle.Wait(timeout); }
            catch (ArgumentOutOfRangeException) { throw; } // It's the normal way of letting us know, nothing to do here.
            catch (Exception ex) { RaiseUnhandledException(ex); }
        }
        public bool HasStopped => hasStoppedWaitHandle.IsSet;
    }
}
