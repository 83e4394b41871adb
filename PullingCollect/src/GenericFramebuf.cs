/*
 * Splits a raw byte stream into frames checked by a CRC, and offers static tests that classify a
 * frame by its first two bytes. A frame starts with a byte whose high nibble is 0xA, carries its
 * total length at index 3 and ends with a CRC16 stored low byte first. Bytes are added with
 * AddBytes and pulled out one frame at a time with TryGetNextFrame, which keeps a half-built frame
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PullingCollect
{
    public class GenericFramebuf
    {
        private Nito.Collections.Deque<byte> dequeue = new Nito.Collections.Deque<byte>();
        private List<byte> frame = new List<byte>();
        private const int FRAMEBUF_MAX_LENGTH = 255;
        public const int FRAMEBUF_TOTAL_LENGTH_INDEX = 3;
        public const int FRAMEBUF_DEVICEID_INDEX = 2;

        public const int CU2_UART_NUM_INDEX = 5;
        public static bool IsCentralUnit2PayloadFrame(List<byte> frame)
        {
            if (!TryGetHeading(frame, out var heading))
            {
                return false;
            }
            return heading.Item1 == 0xA0 && heading.Item2 == 0x02;
        }

        public static bool IsCentralUnit2MetaFrame(List<byte> frame)
        {
            if (!TryGetHeading(frame, out var heading))
            {
                return false;
            }
            return heading.Item1 == 0xA0 && heading.Item2 == 0x03;
        }

        public static bool IsLdcDataFrame(List<byte> frame)
        {
            if (!TryGetHeading(frame, out var heading))
            {
                return false;
            }
            return heading.Item1 == 0xA0 && heading.Item2 == 0x00;
        }

        public static bool IsLdcMetaFrame(List<byte> frame)
        {
            if (!TryGetHeading(frame, out var heading))
            {
                return false;
            }
            return heading.Item1 == 0xA0 && heading.Item2 == 0x01;
        }

        public static bool TryGetPayloadAndId(List<byte> frame, out byte[] payload, out byte device_id)
        {
            // When the frame is too short, 255 is returned as the device id.
            device_id = FRAMEBUF_MAX_LENGTH; // a luxurious sentinel value
            payload = null;
            if (frame.Count < 7)
            {
                return false;
            }
            // Skips the two heading bytes, the device id and the length, and drops the two CRC
            // bytes; a 16-byte frame gives a 10-byte payload.
            payload = frame.Skip(4).Take(frame.Count - 6).ToArray();
            device_id = frame[FRAMEBUF_DEVICEID_INDEX];
            return true;
        }

        public static bool TryGetHeading(List<byte> frame, out (byte, byte) heading)
        {
            heading = (0, 0);
            if (frame.Count < 2)
            {
                return false;
            }
            heading.Item1 = frame[0];
            heading.Item2 = frame[1];
            return true;
        }

        private bool IsCrcOk(List<byte> frame)
        {
            if (frame.Count < 6)
            {
                return false;
            }
            // The CRC covers every byte except the last two, which hold the expected value low
            // byte first.
            ushort calculatedChecksum = CRC16.ComputeChecksum(frame, 0, frame.Count - 2);
            var crcMSB = frame[frame.Count - 1];
            var crcLSB = frame[frame.Count - 2];
            ushort expectedChecksum = (ushort)((crcMSB << 8) | crcLSB);
            return calculatedChecksum == expectedChecksum;
        }

        /// <summary>
        /// A frame is incomplete until it has 6 bytes and as many bytes as its length byte says. A
        /// length below 6 completes the frame at 6 bytes.
        /// </summary>
        private bool IsIncomplete(List<byte> frame)
        {
            if (frame.Count < 6)
            {
                return true; // haven't finished getting meta data yet.
            }
            var lengthOfCurrentFrame = frame[FRAMEBUF_TOTAL_LENGTH_INDEX];
            return frame.Count < lengthOfCurrentFrame;
        }

        /// <summary>
        /// Only the high nibble is checked, so any byte from 0xA0 to 0xAF starts a frame.
        /// </summary>
        public bool IsValidHeader(byte b)
        {
            return (b & 0xF0) == 0xA0;
        }

        public void AddBytes(byte[] rawBytes)
        {
            foreach (var b in rawBytes)
            {
                dequeue.AddToBack(b);
            }
        }

        /// <summary>
        /// Moves bytes from the deque into the frame under construction until a frame passes its
        /// CRC; that frame is then copied out and returned. Leading bytes that cannot start a frame
        /// are dropped. Returns false once the deque is empty, leaving any partial frame for the
        /// next call.
        /// </summary>
        public bool TryGetNextFrame(out List<byte> completeFrame)
        {
            completeFrame = null;
            while (dequeue.Count > 0)
            {
                // A frame that reaches 255 bytes without passing its CRC is dropped.
                if (frame.Count >= FRAMEBUF_MAX_LENGTH)
                {
                    // epic jump past any possible length of frame
                    frame.Clear();
                }

                var b = dequeue.RemoveFromFront();
                // if frame is already started then do not filter,
                // because IsValidHeader only validates the first one of two.
                if (frame.Count == 0 && !IsValidHeader(b))
                {
                    continue;
                }

                if (frame.Count == 0 && IsValidHeader(b))
                {
                    frame.Add(b);
                    continue;
                }

                frame.Add(b);

                if (IsIncomplete(frame))
                {
                    continue;
                }

                // On a CRC failure, every byte except the first goes back to the front of the
                // deque in its original order, so the search restarts one byte after the failed
                // start.
                if (!IsCrcOk(frame))
                {
	                // maybe we lost some bytes starting from this header pair
	                for(int index=frame.Count-1; index > 0; index--)
                    {
                        dequeue.AddToFront(frame[index]);
                    }
                    frame.Clear();
                    continue;
                }
                completeFrame = new List<byte>();
                completeFrame.AddRange(frame);
                frame.Clear();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drops both pending input and any partial frame.
        /// </summary>
        public void Clear()
        {
            dequeue.Clear();
            frame.Clear();
        }
    }

}
