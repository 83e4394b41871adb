/*
 * Forwards raw payloads from the two BLE devices in BleReader to the message queue as base64
 * broadcasts. The constructor starts BleReader and, only if that succeeds, subscribes to BytesRead
 * and copies each payload into a blocking buffer. Run drains that buffer on its own thread and
 * tags each payload by its event id. At application exit the buffer is completed, which ends the
 * consuming loop.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Zennorio.Taxonomy2;

namespace PullingCollect
{
    class BleModule : AbstractModule
    {
        public BleModule()
        {
            // Completing adding makes GetConsumingEnumerable in Run finish once the queue is
            // empty. Without this, Run would block forever at exit.
            RunOnAppExiting(() => buffer.CompleteAdding());

            if (!BleReader.TryStart())
            {
                // BleReader.TryStart can fail after LineScale3 has already started, so both
                // connections are stopped before giving up. In that case nothing is subscribed,
                // and Run just waits for exit.
                BleReader.TryStop();
                return;
            }
            BleReader.BytesRead += (eventId, timestamp, buf) =>
                buffer.TryAdd((eventId, buf.ToArray())); // clone
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the buffer exists when the exit
        /// hook and the BytesRead handler use it.
        /// </summary>
        private readonly BlockingCollection<(int, byte[])> buffer = new BlockingCollection<(int, byte[])>();

        public override void Run()
        {
            messageQueue.StopReceivingMessages();

            // Blocks until an item arrives or adding is completed.
            foreach (var item in buffer.GetConsumingEnumerable())
            {
                if (IsApplicationExiting)
                    break;
                // Payloads with an event id other than the two cases are dropped silently.
                switch (item.Item1)
                {
                    case BleReader.LineScale3.EventID:
                        messageQueue.Broadcast(
                            new
                            {
                                msg = "linescale_raw_ble",
                                val = Convert.ToBase64String(item.Item2),
                            });
                        break;
                    case BleReader.CentralUnit2.EventID:
                        messageQueue.Broadcast(
                            new
                            {
                                msg = "centralunit2_raw_ble",
                                val = Convert.ToBase64String(item.Item2),
                            });
                        break;
                }
            }
        }
    }
}
