/*
 * Replays a recorded file to a serial port with the original spacing between entries. All entries
 * are loaded up front. A long-running task then sends each one once the time since replay start
 * reaches its offset from the first entry, and repeats the whole list if asked. Progress is
 * reported as a percentage through BackgroundEvents. Stop cancels the token and disposes the port,
 * and IsFinished reads a flag the task sets as its last step.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.SerialRecorder
{
    public class SerialPortReplayer
    {
        private static readonly TimeSpan LongSleepTime = TimeSpan.FromMilliseconds(50);
        private readonly RecordEntry[] entries;
        private readonly SerialPortWriter serialPort;
        private readonly bool raiseProgressEvents;
        private readonly bool repeatEntries;
        private readonly CancellationTokenSource cts;
        private readonly Task backgroundTask;
        /// <summary>
        /// Starts at -1 so the first update, 0%, is always raised.
        /// </summary>
        private int lastProgressPercentage = -1;
        private int _backroundWorkFinished; // Used with Interlocked.

        private SerialPortReplayer(RecordEntry[] entries, SerialPortWriter sp, bool raiseProgress, bool repeat)
        {
            // At least one entry is required because the replay measures every offset from
            // entries[0].
            if (entries == null || entries.Length == 0)
            {
                throw new ArgumentException("No entries to replay!");
            }
            this.entries = entries;
            this.serialPort = sp ?? throw new ArgumentNullException(nameof(sp));
            this.raiseProgressEvents = raiseProgress;
            this.repeatEntries = repeat;
            cts = new CancellationTokenSource();
            backgroundTask = Task.Factory.StartNew(async () => await BackgroundWorkAsync(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public static SerialPortReplayer FromFile(string filePath, SerialPortWriter sp, bool raiseProgress, bool repeat)
        {            
            var entries = RecordReader.LoadAllFromFile(filePath).ToArray();
            return new SerialPortReplayer(entries, sp, raiseProgress, repeat);
        }

        private async Task BackgroundWorkAsync(CancellationToken cancellationToken)
        {
            try
            {
                do
                {
                    var fileStartTime = entries[0].Timestamp;
                    var startTime = DateTime.UtcNow;
                    // Each pass, including a repeat, restarts timing from zero, so the first entry
                    // is sent immediately.
                    var stopwatch = Stopwatch.StartNew();
                    UpdateProgressPercentage(0);
                    int nextIndexToSend = 0;
                    while (!cancellationToken.IsCancellationRequested && nextIndexToSend < entries.Length)
                    {
                        var entry = entries[nextIndexToSend];
                        TimeSpan fileTimeSinceStart = entry.Timestamp - fileStartTime;
                        TimeSpan clockTimeSinceStart = stopwatch.Elapsed;
                        // Example: an entry 120 ms after the first, with 30 ms elapsed, leaves 90
                        // ms, so the loop awaits 50 ms. At 80 ms elapsed, 40 ms remain, and it
                        // sleeps 1 ms per pass until the entry is due.
                        var timeToSleep = fileTimeSinceStart - clockTimeSinceStart;
                        if (timeToSleep <= TimeSpan.Zero)
                        {
                            serialPort.WriteBytesImmediately(entry);
                            // Called with the index before incrementing, so the last of four
                            // entries reports 75%; 100% is set after the loop.
                            UpdateProgressPercentage(nextIndexToSend);
                            nextIndexToSend++;
                        }
                        else if (timeToSleep > LongSleepTime)
                        {
                            await Task.Delay(LongSleepTime, cancellationToken);
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                while (repeatEntries && !cancellationToken.IsCancellationRequested);
                // All entries sent: 100%.
                UpdateProgressPercentage(entries.Length);
            }
            catch (TaskCanceledException)
            { // Expected exception.
            }
            catch(Exception ex)
            {
                BackgroundEvents.RaiseUnhandledException(ex);
            }
            this.BackroundWorkFinished = true;
        }

        private bool BackroundWorkFinished
        {
            // CompareExchange with equal values is an atomic read and Exchange an atomic write, so
            // the flag is seen across threads.
            get => Interlocked.CompareExchange(ref _backroundWorkFinished, 0, 0) != 0;
            set => Interlocked.Exchange(ref _backroundWorkFinished, value ? 1 : 0);
        }

        private void UpdateProgressPercentage(int idx)
        {
            if (!raiseProgressEvents)
            {
                return;
            }
            // Example: index 1 of 3 gives 33.33, rounded to 33; the result is clamped to 0..100
            // and raised only when it changes.
            var newProgress = (idx * 100.0) / entries.Length;
            int newProgressPercentage = Math.Max(0, Math.Min(100, (int)Math.Round(newProgress)));
            if (newProgressPercentage != lastProgressPercentage)
            {
                lastProgressPercentage = newProgressPercentage;
                BackgroundEvents.ReplayPercentage = newProgressPercentage;
                BackgroundEvents.BeginRaiseReplayProgressPercentageUpdate();
            }
        }    

        public void Stop()
        {
            // The guard makes repeated Stop calls do nothing.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            cts.Cancel();
            serialPort.Dispose(); // BackgroundWork() should end.
        }

        public bool IsFinished => BackroundWorkFinished;
    }
}
