/*
 * Writes one recorded stream to a single file on a dedicated low-priority background thread. The
 * constructor creates or truncates the file and picks a RecordWriter, or a DumpWriter for
 * data-only output. It then starts the thread, which drains a RecordEntry channel. The thread
 * echoes each entry to the passthrough serial port if one was given, appends it and returns it to
 * the pool. Once the channel is completed and empty, or an exception ends the loop, the writer is
 * disposed and IsFinished becomes true.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;

namespace Zennorio.SerialRecorder
{
    internal class BackgroundFileWriter
    {
        private readonly IFileWriter recordWriter;
        private readonly ChannelReader<RecordEntry> channelReader;
        private readonly SerialPortWriter passthruSerialPort;
        private readonly Thread backgroundThread;
        private int _backroundWorkFinished;

        internal BackgroundFileWriter(string filePath, bool autoFlush, ChannelReader<RecordEntry> reader, SerialPortWriter passthruPort, bool dumpDataOnly)
        {
            FileStream fileStream = CreateFileStream(filePath, autoFlush);

            recordWriter = !dumpDataOnly ? new RecordWriter(fileStream, autoFlush, true) : new DumpWriter(fileStream, autoFlush, true);
            channelReader = reader ?? throw new ArgumentNullException(nameof(reader));
            passthruSerialPort = passthruPort;

            backgroundThread = new Thread(BackgroundWork)
            {
                IsBackground = true,
                Priority = ThreadPriority.Lowest,
            };
            backgroundThread.Start();
        }

        private void BackgroundWork()
        {
            try
            {
                // Polls without blocking: Completion.Wait(0) succeeds only after the writer side
                // is completed and every queued entry has been read, so nothing queued is skipped;
                // an open but empty channel is rechecked every 20 ms.
                while (true)
                {
                    // teljes lezárás esetén mindegy
                    if (channelReader.Completion.Wait(0))
                        break;
                    
                    if (!channelReader.TryRead(out RecordEntry item))
                    {
                        Thread.Sleep(20);
                        continue;
                    }

                    passthruSerialPort?.WriteBytesImmediately(item);
                    recordWriter.Append(item);
                    // The entry and its bytes are released here, so neither the passthrough port
                    // nor the file writer may hold on to them after their calls return.
                    item.ReturnToPool(ownsBytes: true);
                }
            }
            catch (Exception ex)
            {
                BackgroundEvents.RaiseUnhandledException(ex); ;
            }

            try
            {
                // Reached both on normal completion and after an exception, which stops processing
                // of all remaining entries; the file is closed either way.
                recordWriter.Dispose();
            }
            catch (Exception ex)
            {
                BackgroundEvents.RaiseUnhandledException(ex); ;
            }

            BackroundWorkFinished = true;
        }

        private bool BackroundWorkFinished { get => Interlocked.CompareExchange(ref _backroundWorkFinished, 0, 0) != 0; set => Interlocked.Exchange(ref _backroundWorkFinished, value ? 1 : 0); }
        public bool IsFinished { get { return BackroundWorkFinished; } }

        internal static FileStream CreateFileStream(string filePath, bool autoFlush)
        {
            string directory = Path.GetDirectoryName(filePath);
            // Creates any missing parent directories; an existing directory is left as it is.
            Directory.CreateDirectory(directory);

            FileOptions fileOptions = FileOptions.SequentialScan;
            if (autoFlush)
                fileOptions |= FileOptions.WriteThrough;
            // FileMode.Create truncates an existing file, FileShare.Read lets others read it
            // during recording, and WriteThrough bypasses OS write caching when autoFlush is on.
            return new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096, fileOptions);
        }
    }
}
