/*
 * Decodes one 18-byte inclinometer frame from fixed offsets and converts its two signed
 * accelerations into tilt angles in degrees. TryParse checks the length, then the header and
 * checksum.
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
    // Byte 6: Not used.
    public readonly byte MUR_OVERFLOWS;
    public readonly byte UART_OVERFLOWS;
    public readonly byte RS_ERRORS;
    public readonly ushort STATUS;
    public readonly ushort frameChecksum;
    /// <summary>
    /// Called with offset 2 and count FRAME_SIZE - 4 = 14, which spans the bytes between the header
    /// and the trailing checksum.
    /// </summary>
    public ushort CalculatedChecksum => CRC16.ComputeChecksum(bytes, 2, FRAME_SIZE - 4);
    public bool IsValidChecksum => CalculatedChecksum == frameChecksum;
    public bool IsValidHeader => bytes[0] == 0xF0 && bytes[1] == 0x01;

    /// <summary>
    /// A short spans -32768..32767, so the ratio stays in [-1, 1) and Asin is defined. For example,
    /// ACCX 16384 gives Asin(0.5), which is 30 degrees.
    /// </summary>
    public float Deg_X => (float)RadToDeg(Math.Asin(ACCX / 32768.0));
    public float Deg_Y => (float)RadToDeg(Math.Asin(ACCY / 32768.0));

    static double RadToDeg(double radians)
    {
      return radians * 180 / Math.PI;
    }

    public MurataInclinoFrame(IList<byte> byteList)
    {
      // Needs at least 18 bytes. BitConverter reads the fields in the machine's byte order.
      this.bytes = (byteList as byte[]) ?? byteList.ToArray();

      this.header = BitConverter.ToUInt16(this.bytes, 0);
      this.ACCX = BitConverter.ToInt16(this.bytes, 7);
      this.ACCY = BitConverter.ToInt16(this.bytes, 9);
      // Byte 6: Not used.
      this.MUR_OVERFLOWS = this.bytes[11];
      this.UART_OVERFLOWS = this.bytes[12];
      this.RS_ERRORS = this.bytes[13];
      this.STATUS = BitConverter.ToUInt16(this.bytes, 14);
      this.frameChecksum = BitConverter.ToUInt16(this.bytes, FRAME_SIZE - 2);
    }

    public static bool TryParse(IList<byte> byteList, out MurataInclinoFrame result)
    {
      if ((byteList?.Count ?? 0) != FRAME_SIZE)
      {
        result = null;
        return false;
      }

      // On a bad header or checksum, the frame is still returned, along with false.
      result = new MurataInclinoFrame(byteList);
      return result.IsValidChecksum && result.IsValidHeader;
    }
  }
}
