using System;
using System.Collections.Generic;
using System.Threading;
using Zennorio.Log;

namespace PullingCollect
{
	/// <summary>
	/// A module runs on its own thread (MessageQueue.StartModule) and talks to the others through its
	/// message queue. App exit is signalled once for all modules: the token is cancelled and the exit
	/// actions run.
	/// </summary>
	public abstract class AbstractModule
	{
		public string name;
		public MessageQueue messageQueue;

		public abstract void Run();

		static readonly CancellationTokenSource appExitTokenSource = new CancellationTokenSource();
		static readonly object appExitSync = new object();
		static readonly List<Action> appExitActions = new List<Action>();

		public static CancellationToken AppExitToken => appExitTokenSource.Token;

		public static bool IsApplicationExiting => appExitTokenSource.IsCancellationRequested;

		/// <summary>
		/// The action runs when the app exits; if it is already exiting, it runs at once.
		/// </summary>
		public static void RunOnAppExiting(Action action)
		{
			lock (appExitSync)
			{
				if (!IsApplicationExiting)
				{
					appExitActions.Add(action);
					return;
				}
			}
			action();
		}

		/// <summary>
		/// Called once by the GUI when its window closes. Every exit action runs, even if one throws.
		/// </summary>
		public static void SignalAppExit()
		{
			Action[] actions;
			lock (appExitSync)
			{
				if (IsApplicationExiting)
					return;
				appExitTokenSource.Cancel();
				actions = appExitActions.ToArray();
				appExitActions.Clear();
			}
			foreach (var action in actions)
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					FLog.Error("App exit action failed!", ex);
				}
			}
		}

		/// <summary>
		/// Logs each module's queue length and running time (debug log only).
		/// </summary>
		public static void PrintStats()
		{
			var queues = CollectorModule.Instance?.messageQueue?.msg_control?.messageQueues;
			if (!DebugLog.IsEnabled || queues == null)
				return;
			foreach (var queue in queues.Values)
			{
				DebugLog.PrintLine($"module {queue.module?.name}: {queue.Count} queued, running {(Util.TickCount - queue.startTickTime) / 1000} s");
			}
		}
	}
}
