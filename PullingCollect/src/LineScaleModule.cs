/*
 * Collects raw BLE payloads from LineScale3Reader into a blocking queue, and Run drains that
 * queue, broadcasting each payload as a base64 message until the application exits.
 */
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json;
using System;
using Convert = System.Convert;

namespace PullingCollect
{
    internal class LineScaleModule : AbstractModule
    {
        public LineScaleModule()
        {
            if (LineScale3Reader.TryStart())
            {
                // Subscribed only when this constructor's call actually started the reader.
                LineScale3Reader.BytesRead += (timestamp, buf) => buffer.TryAdd(buf.ToArray());
            }

            // Completing the collection ends the consuming loop in Run, which would otherwise
            // block waiting for more data.
            RunOnAppExiting(() => { buffer.CompleteAdding(); });
        }

        private readonly BlockingCollection<byte[]> buffer = new BlockingCollection<byte[]>();

        public override void Run()
        {
            messageQueue.StopReceivingMessages();
            foreach (var buf in buffer.GetConsumingEnumerable())
            {
                if (IsApplicationExiting) return;
                messageQueue.Broadcast(new
                {
                    type = "linescale_raw_ble",
                    rawBleData = Convert.ToBase64String(buf)
                });
            }
        }
    }
}
