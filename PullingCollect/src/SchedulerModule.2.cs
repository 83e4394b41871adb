/*
 * Module named listener that broadcasts settings_save every second from the shared one-second
 * timer and prints module stats every tenth tick; its Run loop only drains its own queue until app
 * exit.
 */
using Zennorio.Bluetooth.Reflection;
using System.Threading;

namespace PullingCollect
{
    public class SchedulerModule : AbstractModule
    {
        /// <summary>
        /// Starts at -1 so the first tick increments it to 0; stats then print on that first tick
        /// and on every tenth tick after it.
        /// </summary>
        private int numSecondsSinceStart = -1;

        public SchedulerModule() : base()
        {
            // The handler is registered in the constructor, so ticks begin one second after
            // construction, whether or not Run has started.
            SharedTimers.AddTickHandler(SharedTimers.INTERVAL_1SEC, () =>
            {
                int secsAfterStart = Interlocked.Increment(ref numSecondsSinceStart);

                RunEachSec(secsAfterStart);

                if (numSecondsSinceStart % 10 == 0)
                {
                    AbstractModule.PrintStats();
                }
            });

            this.name = "listener";
        }

        public override void Run()
        {
            while (true)
            {
                var msg = this.messageQueue.Get_BlockUntilMessageOrAppExit();
                if (msg == null)
                {
                    break;
                }            
            }
        }

        private void RunEachSec(int secs)
        {
            this.messageQueue.Broadcast(new { msg = "settings_save" }, this.messageQueue.threadId);
        }


    }
}
