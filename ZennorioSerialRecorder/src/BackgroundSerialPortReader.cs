/*
 * Records a serial port on a dedicated foreground thread. The constructor opens the port and
 * starts the thread. The thread reads chunks of up to 4096 bytes, copies each one, stamps it with
 * a UTC time and pushes it into the channel as a RecordEntry. The loop ends when Cancel is called,
 * when the channel refuses an entry or when a read fails. The thread then completes the channel
 * writer so the consumer sees the end of the data. Cancel disposes the port so that a blocked Read
 * returns with an exception.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Channels;

namespace Zennorio.SerialRecorder
{
    class BackgroundSerialPortReader
    {
        private readonly SerialPort serialPort;
        private readonly ChannelWriter<RecordEntry> channelWriter;
        /// <summary>
        /// Cancelled once by Cancel; the read loop and TryReadBytes check it to tell a requested
        /// stop from a real failure.
        /// </summary>
        private readonly CancellationTokenSource cts;
        private readonly Thread backgroundThread;

        internal BackgroundSerialPortReader(string portName, int baudRate, ChannelWriter<RecordEntry> writer)
        {
            serialPort = new SerialPort(portName);
            serialPort.BaudRate = baudRate;
            serialPort.Open();
            this.channelWriter = writer ?? throw new ArgumentNullException(nameof(writer));
            this.cts = new CancellationTokenSource();
            backgroundThread = new Thread(() => BackgroundWork(cts.Token)) { IsBackground = false, Priority = ThreadPriority.Highest };
            backgroundThread.Start();
        }

        private void BackgroundWork(CancellationToken cancellationToken)
        {
            try
            {
                byte[] buffer = new byte[4096];
                DateTime startTime = DateTime.UtcNow;
                var stopwatch = Stopwatch.StartNew();
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (TryReadBytes(buffer, in cancellationToken, out byte[] newArray))
                    {
                        // Stamps are one UTC reading plus monotonic stopwatch time, so they don't
                        // jump with clock changes; a start of 10:00:00.000 plus 1.5 s elapsed
                        // gives 10:00:01.500.
                        var readTimestamp = startTime + stopwatch.Elapsed;
                        var entry = RecordEntry.FromPool(readTimestamp, newArray, true);
                        if (!channelWriter.TryWrite(entry))
                        {
                            break;
                        }
                        BackgroundEvents.IncrementBytesReadSinceLastTick(newArray.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors after cancellation come from the disposed port and are not reported.
                if (!cancellationToken.IsCancellationRequested)
                {
                    BackgroundEvents.RaiseUnhandledException(ex);
                }
            }
            try
            {
                channelWriter.Complete(null);
            }
            catch (Exception ex)
            {
                BackgroundEvents.RaiseUnhandledException(ex);
            }
        }

        private bool TryReadBytes(byte[] buffer, in CancellationToken cancellationToken, out byte[] newArray)
        {
            try
            {
                int bytesRead = serialPort.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    // The shared buffer is overwritten by the next read, so the bytes are copied
                    // out first.
                    newArray = ByteArrayPool.Clone(buffer, 0, bytesRead);
                    return true;
                }
            }
            catch (Exception)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
            }
            newArray = null;
            return false;
        }

        internal void Cancel()
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }
            cts.Cancel();
            serialPort.Dispose(); // Read() will throw, and BackgroundWork() will exit.
        }

        internal bool IsFinished => backgroundThread.IsAlive == false;
    }
}
