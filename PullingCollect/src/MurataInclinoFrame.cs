/*
 * Decodes one 18-byte inclinometer frame in BitConverter byte order. The header is at bytes 0–1,
 * the signed X and Y readings at 7 and 9, the error counters at 11–13 and the status at 14. A
 * CRC16 at byte 16 covers bytes 2 to 15.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PullingCollect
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

		public ushort CalculatedChecksum => CRC16.ComputeChecksum(bytes, ofs: 2, cnt: 14);

		public bool IsValidChecksum => CalculatedChecksum == frameChecksum;

		public bool IsValidHeader => (bytes[0] == 0xf0) && (bytes[1] == 0x01);

		/// <summary>
		/// The reading is divided by 32768 and passed to arcsine: 16384 gives asin(0.5) = 30
		/// degrees, and -32768 gives -90.
		/// </summary>
		public float Deg_X => (float)RadToDeg(Math.Asin(ACCX / (double)0x8000));

		public float Deg_Y => (float)RadToDeg(Math.Asin(ACCY / (double)0x8000));

		private static double RadToDeg(double radians) => (radians * 180) / Math.PI;

		//============
		
		public MurataInclinoFrame(List<byte> byteList)
		{
			bytes = byteList.ToArray();

			header = BitConverter.ToUInt16(bytes, 0x00);
			ACCX = BitConverter.ToInt16(bytes, 0x07);
			ACCY = BitConverter.ToInt16(bytes, 0x09);
			MUR_OVERFLOWS = bytes[0x0b];
			UART_OVERFLOWS = bytes[0x0c];
			RS_ERRORS = bytes[0x0d];
			STATUS = BitConverter.ToUInt16(bytes, 0x0e);
			frameChecksum = BitConverter.ToUInt16(bytes, 0x10);
		}

		public static bool TryParse(List<byte> byteList, out MurataInclinoFrame result)
		{
			{
				int frameSize = byteList?.Count ?? 0;
				if (frameSize != FRAME_SIZE) {
					result = null;
					return false;
				}
			}

			result = new MurataInclinoFrame(byteList);
			// result is still set when the header or checksum check fails, so callers must check
			// the return value.
			return result.IsValidChecksum && result.IsValidHeader;
		}
	}
}
