/*
 * Runs one System.Threading.Timer per distinct interval, shared by all handlers registered for
 * that interval. AddTickHandler records the handler and lazily starts the timer under a single
 * lock. Each tick copies that interval's handlers under the lock and runs them outside it. A tick
 * is skipped while the previous one for the same timer is still running. Handler exceptions go to
 * MainForm.HandleException, and at app exit all timers are disposed and every registration is
 * cleared.
 */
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

		/// <summary>
		/// Guards both dictionaries; methods ending in _Unlocked expect the caller to already hold
		/// it.
		/// </summary>
		private static readonly object syncLock;
		private static readonly Dictionary<int, Timer> timersByInterval;
		private static readonly Dictionary<int, List<Action>> tickHandlersByInterval;

		static SharedTimers()
		{
			syncLock = new object();
			timersByInterval = new Dictionary<int, Timer>();
			tickHandlersByInterval = new Dictionary<int, List<Action>>();

			AbstractModule.RunOnAppExiting(() => StopAllTimers_Locked());
		}

		private static void StopAllTimers_Locked()
		{
			lock(syncLock)
			{
				var timersList = timersByInterval.Values.ToList();
				timersByInterval.Clear();
				tickHandlersByInterval.Clear();
				timersList.ForEach(t => t.Dispose());
			}
		}

		private static Timer GetOrAddAndStartNewTimer_Unlocked(int intervalMs)
		{
			if (timersByInterval.TryGetValue(intervalMs, out var timer)) return timer;

			var tickCounter = new TimerTickCounter();
			// dueTime equals period, so the first tick comes one full interval after creation,
			// e.g. 1000 ms for INTERVAL_1SEC.
			timer = new Timer(_ => OnTimerTick(tickCounter, intervalMs), null, dueTime: intervalMs, period: intervalMs);
			timersByInterval.Add(intervalMs, timer);
			return timer;
		}

		private static List<Action> GetOrAddTickHandlers_Unlocked(int intervalMs)
		{
			if (tickHandlersByInterval.TryGetValue(intervalMs, out var list)) return list;

			list = new List<Action>();
			tickHandlersByInterval.Add(intervalMs, list);
			return list;
		}

		private class TimerTickCounter
		{
			private int count = 0;

			/// <summary>
			/// For example, a tick that starts while another runs raises the count to 2 and is
			/// skipped; its OnTickEnd brings the count back to 1.
			/// </summary>
			internal void OnTickStart(out bool anotherTickAlreadyRunning)
			{
				var newCount = Interlocked.Increment(ref count);
				anotherTickAlreadyRunning = newCount > 1;
			}

			internal void OnTickEnd()
			{
				Interlocked.Decrement(ref count);
			}
		}

		private static void OnTimerTick(TimerTickCounter tickCounter, int intervalMs)
		{
			try
			{
				// OnTickEnd runs in finally even for skipped ticks, which keeps every increment
				// paired with a decrement.
				tickCounter.OnTickStart(out var anotherTickAlreadyRunning);
				if (anotherTickAlreadyRunning)
				{
					if (intervalMs == INTERVAL_1SEC) DebugLog.PrintLine("1000ms timer tick: skip");
					return;
				}

				if (intervalMs == INTERVAL_1SEC) DebugLog.PrintLine("1000ms timer tick: start");

				Action[] handlersCopy;
				lock (syncLock)
				{
					// Iterating a copy means a handler added during a tick does not disturb the
					// loop; it first runs on the next tick.
					handlersCopy = GetOrAddTickHandlers_Unlocked(intervalMs).ToArray();
				}

				foreach (var handler in handlersCopy)
				{
					// A throwing handler ends the loop, so the handlers after it miss that tick.
					handler();
				}
			}
			catch (Exception e)
			{
				PullingCollect.MainForm.HandleException(e);
			}
			finally
			{
				tickCounter.OnTickEnd();
			}
		}

		/// <summary>
		/// Duplicates are not detected, so adding the same delegate twice runs it twice per tick.
		/// </summary>
		internal static void AddTickHandler(int intervalMs, Action tickHandler)
		{
			if (tickHandler == null) throw new ArgumentNullException(nameof(tickHandler));

			lock (syncLock)
			{
				var handlers = GetOrAddTickHandlers_Unlocked(intervalMs);
				handlers.Add(tickHandler);

				GetOrAddAndStartNewTimer_Unlocked(intervalMs);
			}
		}
	}
}
