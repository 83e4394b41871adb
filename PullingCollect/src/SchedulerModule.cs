/*
 * Registers a one-second shared-timer handler that broadcasts a settings_save message and prints
 * module stats every ten ticks. Its own queue is only drained until app exit.
 */
using System.Threading;

namespace PullingCollect
{
	public class SchedulerModule : AbstractModule
	{
		/// <summary>
		/// Starts at -1 so the first tick's increment gives 0; stats print on ticks 0, 10, 20 and
		/// so on.
		/// </summary>
		private int numSecondsSinceStart = -1;

		public SchedulerModule()
		{
			SharedTimers.AddTickHandler(SharedTimers.INTERVAL_1SEC, () =>
			{
				var secsSinceStartInit = Interlocked.Increment(ref numSecondsSinceStart);
				RunEachSec(secsSinceStartInit);
				if (numSecondsSinceStart % 10 == 0) AbstractModule.PrintStats();
			});

			name = "listener";
		}

		public override void Run()
		{
			Message msg;
			do
			{
				// Messages are discarded; the loop ends when the queue returns null at app exit.
				msg = messageQueue.Get_BlockUntilMessageOrAppExit();
			} while (msg != null);
		}

		private void RunEachSec(int secs)
		{
			var msg = new l<string>("settings_save");

			messageQueue.Broadcast(msg, messageQueue.threadId);
		}
	}
}
