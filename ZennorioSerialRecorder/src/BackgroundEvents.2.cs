using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.SerialRecorder
{
    public static class BackgroundEvents
    {
        // We rely on this to record and spot background errors.
        // It should be registered as the last one so that it can re-throw the exception
        // after calling the ones registered before it.
        public static event Action<Exception/*ex*/> UnhandledException;
        /// <summary>
        /// Runs every subscriber, swallows anything a subscriber throws, and always marks the
        /// process exit code as failed, even when nobody is subscribed.
        /// </summary>
        internal static void RaiseUnhandledException(Exception ex)
        {
            try
            {
                // Careful about first chance exceptions.
                UnhandledException?.Invoke(ex);
            }
            catch
            {
                // Even risk of infinite loop here (if the event handler triggers another background exception).
                // Enough for us to swallow it at this point.
            }
            finally
            {
                // In finally so the error exit code is set even if a handler throws.
                CommandLineOptions.SetErrorExitCode();
            }
        }

        // In case of debugging, as it produces so much random noise in the debugger, which makes it very hard
        // to set a breakpoint and be immediately notified (e.g. when only a single breakpoint is added for something).
        // Useful for clearing debugger in e.g. Nunit where error dialogs don't pop out automatically.
        public static void ClearEventHandlers()
        {
            // Assigning null to an event inside its declaring class drops every subscriber at
            // once.
            UnhandledException = null;

            BytesReadUpdate = null;
            ReplayProgressPercentageUpdate = null;
        }



        // 0 = false, not 0 = true.
        private static int _enableBytesReadStatistics = 0;
        public static bool EnableBytesReadStatistics
        {
            // CompareExchange with equal values is an atomic read that never changes the field.
            get { return Interlocked.CompareExchange(ref _enableBytesReadStatistics, 0, 0) != 0; }
            set
            {
                int newValue = value == false ? 0 : 1;
                // Exchange returns the previous flag, so only a real transition starts or stops
                // the timer; setting true twice does not restart it.
                int oldValue = Interlocked.Exchange(ref _enableBytesReadStatistics, newValue);
                if (newValue == oldValue)
                    return;
                if (value)
                    StartTimer();
                else
                    StopTimer();
            }
        }

        private static readonly TimeSpan TimerInterval = TimeSpan.FromSeconds(1);
        private static readonly Timer bytesReadTimer = new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);

        private static void StartTimer()
        {
            // Discards bytes counted while statistics were off, so the first tick after enabling
            // reports only the first second.
            ClearBytesReadSinceLastTick(out int oldCounter);
            // Fires every second, first tick one second after enabling.
            bytesReadTimer.Change(TimerInterval, TimerInterval);
        }
        private static void StopTimer()
        {
            bytesReadTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        private static void OnTimerTick(object state)
        {
            // A tick already queued when statistics were switched off is ignored here.
            if (!EnableBytesReadStatistics)
                return;
            // Reads and zeroes the counter in one step, so bytes added between ticks are counted
            // exactly once.
            ClearBytesReadSinceLastTick(out int oldCounter);
            BytesReadUpdate?.Invoke(oldCounter);
        }

        private static int _bytesReadSinceLastTick = 0;
        private static int BytesReadSinceLastTick =>
            Interlocked.CompareExchange(ref _bytesReadSinceLastTick, 0, 0);

        private static void ClearBytesReadSinceLastTick(out int oldValue)
        {
            oldValue = Interlocked.Exchange(ref _bytesReadSinceLastTick, 0);
        }
        /// <summary>
        /// Lock-free add via a compare-and-swap retry loop; a sum past int.MaxValue wraps to
        /// negative without an exception.
        /// </summary>
        internal static void IncrementBytesReadSinceLastTick(int value)
        {
            int currentCounter = BytesReadSinceLastTick;
            while (true)
            {
                int newValue = currentCounter + value;
                int oldValue = Interlocked.CompareExchange(ref _bytesReadSinceLastTick, newValue, currentCounter);
                if (oldValue == currentCounter)
                    break; // Successfully updated, enough.
                // Race condition, try again.
                currentCounter = oldValue;
            }
        }

        public static event Action<int/*bytesRead*/> BytesReadUpdate;



        internal static int ReplayPercentage { get; set; } = 0;

        public static event Action<int/*percentage*/> ReplayProgressPercentageUpdate;

        /// <summary>
        /// Cached delegate so each progress raise does not allocate a new lambda.
        /// </summary>
        private static readonly Action progressEventAction = () => ReplayProgressPercentageUpdate?.Invoke(ReplayPercentage);

        /// <summary>
        /// Fire and forget on the thread pool; the handler sees ReplayPercentage as read when the
        /// task runs, which may be newer than at the call.
        /// </summary>
        internal static void BeginRaiseReplayProgressPercentageUpdate()
        {
            Task.Run(progressEventAction); // We don't await, no value to it (if we did offload it in the function itself).
        }
    }
}
