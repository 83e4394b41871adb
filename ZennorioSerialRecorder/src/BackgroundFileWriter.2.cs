using System.IO;
using System.Threading;
using System.Threading.Channels;

namespace Zennorio.SerialRecorder
{
    /// <summary>
    /// Drains one channel on a dedicated low-priority thread, optionally echoes each entry to a
    /// passthru port, writes it to one file, then disposes the writer and sets IsFinished.
    /// </summary>
    internal class BackgroundFileWriter
    {
        private readonly IFileWriter recordWriter = null;
        private readonly ChannelReader<RecordEntry> channelReader;
        private readonly SerialPortWriter passthruSerialPort; // Default = null, if Passthru is not specified.
        private readonly Thread backgroundThread;

        private int _backroundWorkFinished = 0;


        // If passthruPort is specified, it's to write back the recording immediately.
        // That's useful for transparent recording (fake a "receiver" device).
        internal BackgroundFileWriter(string filePath, bool autoFlush, ChannelReader<RecordEntry> reader, SerialPortWriter passthruPort, bool dumpDataOnly)
        {
            // Overwrites an existing file; the directory is created first.
            FileStream fileStreamOrNull = CreateFileStream(filePath, autoFlush);

            // Either a timed record writer, or a writer dumping the raw data only.
            recordWriter = !dumpDataOnly ? (IFileWriter)new RecordWriter(fileStreamOrNull, autoFlush, true)
                                         : (IFileWriter)new DumpWriter(fileStreamOrNull, autoFlush, true);

            // Checked after the file is opened, so a null reader leaves that file stream open.
            channelReader = reader ?? throw new System.ArgumentNullException(nameof(reader));
            this.passthruSerialPort = passthruPort;
            // Background thread, so it does not keep the process alive; pending entries may be
            // lost if the process exits first.
            backgroundThread = new Thread(BackgroundWork) { IsBackground = true, Priority = ThreadPriority.Lowest };
            backgroundThread.Start(); // Indicate that it can start doing work now.
        }

        private void BackgroundWork()
        {
            // We use the Channels API here, ending in a bit more code but *cleaner*.
            // Useful, if this grows into a much bigger beast with multiple threads touching shared resources.

            try
            {
                while (true)
                {
                    // Either we run here, or we check "Channel.Completion" completed, no other option (fetcher may just write, never finishes).
                    bool readEmitterResult = channelReader.Completion.Wait(0);
                    if (readEmitterResult)
                        break; // Done, nothing to do anymore.

                    // Continue reading more, until there is nothing else to read.
                    bool hasTake = channelReader.TryRead(out RecordEntry entry);
                    if (!hasTake)
                    {
                        // Simple trick to make sure we DO NOT make a busy loop (and check for a byte every few milliseconds).
                        // We may end up sharing the thread with the fetcher (due to limited CPU power), so it's not actually the whole CPU.
                        Thread.Sleep(20);
                    }
                    else
                    {
                        // Passthru comes first, so a passthru failure means the entry is neither
                        // recorded nor returned to the pool.
                        passthruSerialPort?.WriteBytesImmediately(entry); // No error = success. Else exception.
                        recordWriter.Append(entry);
                        // Called after Append, which must not keep the entry or its bytes; both
                        // are reused from pools afterwards.
                        entry.ReturnToPool(true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends the loop; the writer is still disposed below.
                BackgroundEvents.RaiseUnhandledException(ex);
            }

            try { recordWriter.Dispose(); } // This usually needs File.Dispose() which means flushing data to physical storage (can be slow).
            catch (System.Exception ex) { BackgroundEvents.RaiseUnhandledException(ex); }
            BackroundWorkFinished = true;
        }


        // 0 = false, not 0 = true.
        private bool BackroundWorkFinished
        {
            get { return Interlocked.CompareExchange(ref _backroundWorkFinished, 0, 0) != 0; }
            set { Interlocked.Exchange(ref _backroundWorkFinished, value == false ? 0 : 1); }
        }

        public bool IsFinished => BackroundWorkFinished;

        internal static FileStream CreateFileStream(string filePath, bool autoFlush)
        {
            // Prepare directory for recording.
            string directoryPath = Path.GetDirectoryName(filePath);
            // Skipped if filePath has no directory part, because GetDirectoryName then returns null
            // or empty.
            if (!string.IsNullOrEmpty(directoryPath))
                Directory.CreateDirectory(directoryPath);

            var flags = FileOptions.SequentialScan;
            if (autoFlush)
                flags |= FileOptions.WriteThrough;

            // Only FileShare.Read flag works when record is replayed (both access flags raise an I/O exception).
            return new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096, flags);
        }
    }
}
