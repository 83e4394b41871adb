/*
 * Holds process-wide background notifications: an error event, a once-per-second bytes-read total
 * driven by a timer, and throttled per-port replay progress. Raising the error event also sets the
 * process's error exit code. Reader threads add to a shared counter through
 * IncrementBytesReadSinceLastTick. While statistics are enabled, the timer swaps that counter to
 * zero each second and reports the old total. ResetReplayProgress must build the per-port slots
 * before UpdateReplayProgress runs; at most every 250 ms, updates pass a snapshot to subscribers
 * on a thread-pool task.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.SerialRecorder
{
    public static class BackgroundEvents
    {
        public static event Action<Exception> UnhandledException;
        /// <summary>
        /// Called from worker threads; even with no subscriber, or a subscriber that throws, the
        /// finally block still sets the error exit code.
        /// </summary>
        internal static void RaiseUnhandledException(Exception ex)
        {
            try
            {
                UnhandledException?.Invoke(ex);
            }
            catch
            {
                // don't allow any of our threads to crash
            }
            finally
            {
                CommandLineOptions.SetErrorExitCode();
            }
        }

        /// <summary>
        /// Drops every subscriber of the three events; it neither stops the timer nor changes
        /// EnableBytesReadStatistics.
        /// </summary>
        public static void ClearEventHandlers()
        {
            UnhandledException = null;
            BytesReadUpdate = null;
            ReplayProgressPercentageUpdate = null;
        }

        public static bool EnableBytesReadStatistics
        {
            get
            {
                // CompareExchange with equal comparand and value is an atomic read that never
                // modifies the field.
                return Interlocked.CompareExchange(ref _enableBytesReadStatistics, 0, 0) != 0;
            }
            set
            {
                int newValue = (value ? 1 : 0);
                // Exchange returns the previous flag, so only a real false-to-true or
                // true-to-false change reaches StartTimer or StopTimer; two threads setting the
                // same value start the timer at most once.
                int orig = Interlocked.Exchange(ref _enableBytesReadStatistics, newValue);
                if (newValue == orig)
                {
                    // value did not change. nothing to do
                    return;
                }

                if (value)
                {
                    StartTimer();
                }
                else
                {
                    StopTimer();
                }
            }
        }

        private static readonly TimeSpan TimerInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Created with infinite due time and period, so it stays idle until statistics are first
        /// enabled.
        /// </summary>
        private static readonly Timer bytesReadTimer = new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);

        private static void StartTimer()
        {
            // Discards bytes counted while statistics were off, so the first tick reports only
            // bytes read since enabling.
            ClearBytesReadSinceLastTick(out _);
            bytesReadTimer.Change(TimerInterval, TimerInterval);
        }

        private static void StopTimer()
        {
            bytesReadTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private static void OnTimerTick(object state)
        {
            // A tick already queued when StopTimer runs can still arrive; this check keeps it from
            // reporting.
            if (!EnableBytesReadStatistics)
                return; // operation cancellation

            // Swapping to zero and reporting the old value counts each added byte in exactly one
            // tick.
            ClearBytesReadSinceLastTick(out int oldValue);
            BytesReadUpdate?.Invoke(oldValue);
        }

        private static int _enableBytesReadStatistics = 0; // 0 == false, non-zero == true

        private static int _bytesReadSinceLastTick = 0;

        public static event Action<int> BytesReadUpdate;

        private static int BytesReadSinceLastTick
        {
            get
            {
                return Interlocked.CompareExchange(ref _bytesReadSinceLastTick, 0, 0);
            }
        }

        private static void ClearBytesReadSinceLastTick(out int oldValue)
        {
            oldValue = Interlocked.Exchange(ref _bytesReadSinceLastTick, 0);
        }

        /// <summary>
        /// Lock-free add that retries until no other thread changed the counter between read and
        /// write; e.g. orig 10, value 5, another thread made it 12: witness is 12 and the next try
        /// writes 17.
        /// </summary>
        internal static void IncrementBytesReadSinceLastTick(int value)
        {
            int orig = BytesReadSinceLastTick;
            while (true)
            {
                int newValue = orig + value;
                int witness = Interlocked.CompareExchange(ref _bytesReadSinceLastTick, newValue, orig);
                if (witness == orig)
                    break;

                orig = witness;
            }
        }

        public static void ResetReplayProgress(string[] comPortNames)
        {
            // Replaces the whole slot array with one slot per name, each at zero percent and zero
            // elapsed time; later lookups match names by exact ordinal comparison.
            replayProgressArray = comPortNames
                .Select((name) => new ReplayProgressInfo() { PortName = name })
                .ToArray()
            ;
        }

        internal static void UpdateReplayProgress(string portName, int percentage, TimeSpan elapsedTime)
        {
            bool progressChanged = false;
            // A port name not in the array leaves progressChanged false, so that update is
            // ignored.
            for (int i = 0; i < replayProgressArray.Length; i++)
            {
                if (string.Equals(replayProgressArray[i].PortName, portName, StringComparison.Ordinal))
                {
                    replayProgressArray[i].Set(percentage, elapsedTime, out progressChanged);
                    break; // ← teljesen internal loop, no external call -> no extra lock
                }
            }
            if (!progressChanged)
                return; // nothing to do

            TimeSpan currentTimestamp = replayProgressStopwatch.Elapsed;
            // The initial value of minus 250 ms lets the first change pass the interval check even
            // right after the stopwatch started.
            TimeSpan lastRaiseTime = TimeSpan.FromTicks(Interlocked.CompareExchange(ref lastReplayProgressRaiseTime, 0L, 0L)); ;
            TimeSpan elapsed = currentTimestamp - lastRaiseTime;
            if (elapsed < UpdateInterval)
                return; // nothing to do

            // Storing the raise time before building the snapshot throttles later callers while
            // this one is still copying.
            Interlocked.Exchange(ref lastReplayProgressRaiseTime, currentTimestamp.Ticks);

            // The tuples copy the current values, so subscribers get a snapshot that later Set
            // calls cannot change.
            var progressCopy = replayProgressArray
                .Select((p) => (p.PortName, p.Percentage, p.ElapsedTime))
                .ToArray()
            ;
            
            // fire-and-forget: ne blokkoljunk semmit
            Task.Run(() => ReplayProgressPercentageUpdate?.Invoke(progressCopy));
        }

        private static readonly TimeSpan UpdateInterval = TimeSpan.FromMilliseconds(250);
        private static readonly Stopwatch replayProgressStopwatch = Stopwatch.StartNew();
        private static long lastReplayProgressRaiseTime = -UpdateInterval.Ticks;
        private static ReplayProgressInfo[] replayProgressArray;

        public static event Action<(string PortName, int Percentage, TimeSpan ElapsedTime)[]> ReplayProgressPercentageUpdate;

        private class ReplayProgressInfo
        {
            private int _percentage;
            private long _elapsedTime;

            internal required string PortName { get; init; }

            internal int Percentage => Interlocked.CompareExchange(ref _percentage, 0, 0);
            internal TimeSpan ElapsedTime => TimeSpan.FromTicks(Interlocked.Read(ref _elapsedTime));

            /// <summary>
            /// Reports a change when the percentage differs or elapsed time enters another 250 ms
            /// bucket: going from 1.10 s to 1.20 s stays in bucket 4 (no change), while 1.30 s
            /// reaches bucket 5 (change).
            /// </summary>
            internal void Set(int percentage, TimeSpan elapsedTime, out bool changed)
            {
                int oldP = Interlocked.Exchange(ref _percentage, percentage);
                long oldEt = Interlocked.Exchange(ref _elapsedTime, elapsedTime.Ticks);

                changed = (oldP != percentage) || ((oldEt / UpdateInterval.Ticks) != (elapsedTime.Ticks / UpdateInterval.Ticks));
            }
        };
    }
}
