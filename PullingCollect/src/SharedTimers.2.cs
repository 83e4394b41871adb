/*
 * Shares one System.Threading.Timer per interval among any number of tick handlers, creating and
 * starting it on the first AddTickHandler call for that interval. Both dictionaries are guarded by
 * syncLock. Each tick copies its handler list under the lock and invokes the copies outside it. A
 * per-timer counter skips a tick while the previous one for that interval is still running. All
 * timers are disposed and both maps cleared when the app signals exit.
 */
using Zennorio.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PullingCollect
{
    internal static class SharedTimers
    {
        internal const int INTERVAL_100MS = 100;
        internal const int INTERVAL_1SEC = 1000;

        private static readonly object syncLock = new object();

        /// <summary>
        /// Counts the callbacks in flight for one timer with Interlocked, so overlapping callbacks
        /// can detect each other.
        /// </summary>
        private class TimerTickCounter
        {
            private int count;

            internal void OnTickStart(out bool anotherTickAlreadyRunning)
            {
                var count2 = Interlocked.Increment(ref count);
                // E.g. a tick starting while another is running raises count to 2 and reports
                // true; the skipped tick still decrements in OnTimerTick's finally, returning
                // count to 1.
                anotherTickAlreadyRunning = count2 > 1;
            }

            internal void OnTickEnd()
            {
                Interlocked.Decrement(ref count);
            }
        }

        private static readonly Dictionary<int, Timer> timersByInterval = new Dictionary<int, Timer>();
        private static readonly Dictionary<int, List<Action>> tickHandlersByInterval = new Dictionary<int, List<Action>>();

        /// <summary>
        /// Caller must hold syncLock. Due time and period both equal intervalMs, so the first tick
        /// comes one interval after creation.
        /// </summary>
        private static Timer GetOrAddAndStartNewTimer_Unlocked(int intervalMs)
        {
            if (timersByInterval.TryGetValue(intervalMs, out Timer existingTimer))
            {
                return existingTimer;
            }

            var tickCounter = new TimerTickCounter();

            Timer newTimer = new Timer(_ =>
            {
                OnTimerTick(tickCounter, intervalMs);
            }, null, intervalMs, intervalMs);
            timersByInterval.Add(intervalMs, newTimer);

            return newTimer;
        }

        private static List<Action> GetOrAddTickHandlers_Unlocked(int intervalMs)
        {
            if (tickHandlersByInterval.TryGetValue(intervalMs, out List<Action> existingList))
            {
                return existingList;
            }

            var newHandlers = new List<Action>();
            tickHandlersByInterval.Add(intervalMs, newHandlers);

            return newHandlers;
        }

        /// <summary>
        /// Runs once, when the class is first used, registering disposal of all timers at app exit.
        /// </summary>
        static SharedTimers()
        {
            AbstractModule.RunOnAppExiting(() => StopAllTimers_Locked());
        }

        private static void StopAllTimers_Locked()
        {
            lock (syncLock)
            {
                // Timers are copied out before the maps are cleared, so they can still be disposed
                // afterwards.
                var timers = timersByInterval.Values.ToList();

                timersByInterval.Clear();
                tickHandlersByInterval.Clear();

                timers.ForEach(t => t.Dispose());
            }
        }

        private static void OnTimerTick(TimerTickCounter tickCounter, int intervalMs)
        {
            try
            {
                tickCounter.OnTickStart(out bool anotherTickAlreadyRunning);

                // Only the one-second interval is traced to the debug log.
                if (anotherTickAlreadyRunning)
                {
                    if (intervalMs == INTERVAL_1SEC)
                    {
                        DebugLog.PrintLine("1000ms timer tick: skip");
                    }

                    return;
                }
                else
                {
                    if (intervalMs == INTERVAL_1SEC)
                    {
                        DebugLog.PrintLine("1000ms timer tick: start");
                    }
                }

                Action[] tickHandlers;

                lock (syncLock)
                {
                    var handlers = GetOrAddTickHandlers_Unlocked(intervalMs);
                    // Copying the handlers lets them run without holding syncLock; a handler added
                    // during a tick runs from the next tick on.
                    tickHandlers = handlers.ToArray();
                }

                foreach (var handler in tickHandlers)
                {
                    handler?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // An exception from any handler skips the rest of that tick's handlers and goes to
                // MainForm.HandleException.
                MainForm.HandleException(ex);
            }
            finally
            {
                // Also runs for skipped ticks, balancing the increment in OnTickStart.
                tickCounter.OnTickEnd();
            }
        }

        /// <summary>
        /// Adding the same handler twice makes it run twice per tick; the timer for a new interval
        /// is started as part of the same call.
        /// </summary>
        internal static void AddTickHandler(int intervalMs, Action tickHandler)
        {
            if (tickHandler == null)
            {
                throw new ArgumentNullException(nameof(tickHandler));
            }

            lock (syncLock)
            {
                var tickHandlers = GetOrAddTickHandlers_Unlocked(intervalMs);
                tickHandlers.Add(tickHandler);

                GetOrAddAndStartNewTimer_Unlocked(intervalMs);
            }
        }
    }
}
