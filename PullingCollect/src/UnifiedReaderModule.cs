using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PullingCollect
{
    /// <summary>
    /// Splits the streams that carry several devices into one stream per device and hands each to
    /// the reader that parses it:
    /// * "unified_raw" (serial): each device's bytes follow a channel marker "*A".."*D";
    /// * "centralunit2_raw_com"/"centralunit2_raw_ble": Central Unit 2 frames. Payload frames
    ///   (0xA0 0x02) carry a device's UART bytes, its UART number at CU2_UART_NUM_INDEX; the LDC
    ///   elongation data and meta frames go to the dlen reader, which parses them itself.
    /// Channel A / UART 0 is the inclinometer, B / 1 the second inclinometer, C / 2 the force meter
    /// and D / 3 the elongation sensor, the order Program starts their readers in.
    /// </summary>
    public class UnifiedReaderModule : AbstractModule
    {
        private static readonly string[] ReaderModuleNames = { "inclino", "inclino2", "forcereader", "dlenreader" };
        private static readonly string[] RawMessageNames = { "inclino_raw", "inclino_raw", "force_raw", "dlen_raw" };

        private const byte ChannelMarker = (byte)'*';

        // Channel of the bytes at the start of the next "unified_raw" chunk; -1 before the first marker.
        private int currentChannel = -1;
        // A marker may be split between two chunks: a trailing '*' waits for the next chunk.
        private byte[] pendingUnifiedBytes = Array.Empty<byte>();

        private readonly GenericFramebuf centralUnit2ComFramebuf = new GenericFramebuf();
        private readonly GenericFramebuf centralUnit2BleFramebuf = new GenericFramebuf();

        public UnifiedReaderModule()
        {
            name = "unified";
        }

        public override void Run()
        {
            while (true)
            {
                var msg = messageQueue.Get_BlockUntilMessageOrAppExit();
                if (msg is null)
                {
                    break;
                }
                msg.whenString("msg", val =>
                {
                    switch (val)
                    {
                        case "unified_raw":
                            ReadUnified(Convert.FromBase64String((string)msg.message["val"]));
                            return;
                        case "centralunit2_raw_com":
                            ReadCentralUnit2(centralUnit2ComFramebuf, Convert.FromBase64String((string)msg.message["val"]));
                            return;
                        case "centralunit2_raw_ble":
                            ReadCentralUnit2(centralUnit2BleFramebuf, Convert.FromBase64String((string)msg.message["val"]));
                            return;
                    }
                });
            }
        }

        private void ReadUnified(byte[] chunk)
        {
            byte[] bytes = pendingUnifiedBytes.Concat(chunk).ToArray();
            int end = bytes.Length;
            if (end > 0 && bytes[end - 1] == ChannelMarker)
            {
                end--;
            }
            pendingUnifiedBytes = bytes.Skip(end).ToArray();

            int start = 0;
            for (int i = 0; i < end; i++)
            {
                int channel = i + 1 < bytes.Length ? bytes[i + 1] - 'A' : -1;
                if (bytes[i] == ChannelMarker && channel >= 0 && channel < ReaderModuleNames.Length)
                {
                    SendToReader(currentChannel, bytes.Skip(start).Take(i - start).ToArray());
                    currentChannel = channel;
                    i++;
                    start = i + 1;
                }
            }
            SendToReader(currentChannel, bytes.Skip(start).Take(end - start).ToArray());
        }

        private void ReadCentralUnit2(GenericFramebuf framebuf, byte[] chunk)
        {
            framebuf.AddBytes(chunk);
            while (framebuf.TryGetNextFrame(out List<byte> frame))
            {
                if (GenericFramebuf.IsCentralUnit2PayloadFrame(frame))
                {
                    if (frame.Count > GenericFramebuf.CU2_UART_NUM_INDEX + 2)
                    {
                        int uart = frame[GenericFramebuf.CU2_UART_NUM_INDEX];
                        int dataStart = GenericFramebuf.CU2_UART_NUM_INDEX + 1;
                        SendToReader(uart, frame.Skip(dataStart).Take(frame.Count - dataStart - 2).ToArray());
                    }
                }
                else
                {
                    // LDC data (0xA0 0x00) and meta frames (0xA0 0x01, 0xA0 0x03) are parsed by the dlen reader.
                    SendToReader(3, frame.ToArray());
                }
            }
        }

        private void SendToReader(int channel, byte[] bytes)
        {
            if (channel < 0 || channel >= ReaderModuleNames.Length || bytes.Length == 0)
            {
                return;
            }
            // The force reader parses Rinstrum text, the other readers take Base64.
            string val = channel == 2 ? Encoding.ASCII.GetString(bytes) : Convert.ToBase64String(bytes);
            messageQueue.Send(ReaderModuleNames[channel], new { msg = RawMessageNames[channel], val = val });
        }
    }
}
