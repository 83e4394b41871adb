/*
 * Decodes one fixed 18-byte inclinometer frame. It reads the header at 0–1, X and Y readings at 7
 * and 9, three counters at 11–13, status at 14 and the checksum at 16, all in the machine's byte
 * order. TryParse checks the length before building a frame, then accepts it only if both the
 * checksum and the header match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PullingView
{
    public class MurataInclinoFrame
    {
        public const int FRAME_SIZE = 18;

        private readonly byte[] bytes;

        public readonly ushort header;

        public readonly short ACCX;
        public readonly short ACCY;
        public readonly byte MUR_OVERFLOWS;
        public readonly byte UART_OVERFLOWS;
        public readonly byte RS_ERRORS;
        public readonly ushort STATUS;

        public readonly ushort frameChecksum;

        public ushort CalculatedChecksum {
            get {
                // Covers 14 bytes from offset 2, that is bytes 2 to 15. The header and the stored
                // checksum are excluded.
                return CRC16.ComputeChecksum(bytes, 2, 14);
            }
        }

        public bool IsValidChecksum {
            get {
                return this.CalculatedChecksum == this.frameChecksum;
            }
        }

        public bool IsValidHeader
        {
            get {
                return bytes[0] == 0xF0 && bytes[1] == 0x01;
            }
        }

        public MurataInclinoFrame(IList<byte> byteList)
        {
            bytes = byteList as byte[] ?? byteList.ToArray();
            
            header = BitConverter.ToUInt16(bytes, 0);

            ACCX = BitConverter.ToInt16(bytes, 7);
            ACCY = BitConverter.ToInt16(bytes, 9);
            MUR_OVERFLOWS = bytes[11];
            UART_OVERFLOWS = bytes[12];
            RS_ERRORS = bytes[13];
            STATUS = BitConverter.ToUInt16(bytes, 14);

            frameChecksum = BitConverter.ToUInt16(bytes, 16);
        }

        private static double RadToDeg(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        public float Deg_X {
            get {
                // Raw values are scaled to −1..1 before taking the arcsine. For example, 16384
                // gives asin(0.5) = 30°, and −32768 gives −90°.
                return (float)RadToDeg(Math.Asin(this.ACCX / 32768.0));
            }
        }

        public float Deg_Y {
            get {
                return (float)RadToDeg(Math.Asin(this.ACCY / 32768.0));
            }
        }

        public static bool TryParse(IList<byte> byteList, out MurataInclinoFrame result)
        {
            // Checking the length first keeps the constructor from reading past the end of a short
            // array.
            if ((byteList?.Count ?? 0) != FRAME_SIZE) {
                result = null;
                return false;
            }

            result = new MurataInclinoFrame(byteList);
            return result.IsValidChecksum && result.IsValidHeader;
        }
    }
}
