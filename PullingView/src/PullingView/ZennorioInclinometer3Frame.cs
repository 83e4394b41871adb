using System;
using System.Globalization;
using System.Text;

namespace PullingView;

/// <summary>
/// The structure is designed for the Zennorio inclinometer V3 respectively to its 18-byte message.
/// </summary>
public unsafe struct ZennorioInclinometer3Frame {
    /// <summary>
    /// Message frame has 18 bytes.
    /// </summary>
    private const int FRAME_SIZE = 18;

    /// <summary>
    /// A copy of the whole frame is kept only so that ToString can print the raw bytes of an
    /// invalid frame.
    /// </summary>
    private fixed byte rawBytes[FRAME_SIZE]; // Original message bytes
    readonly ushort A0L;
    readonly ushort A0H;
    readonly ushort B0L;
    readonly ushort B0H;
    readonly ushort CAL_A;
    readonly ushort CAL_B;

    //C style copy
    internal static unsafe void CopyBytes(byte[] src, byte* pDst, int count) {
        for (int i = 0; i < count; ++i) {
            *pDst = src[i];
            ++pDst;
        }
    }

    /// <summary>
    /// Expects exactly 18 bytes; only TryParse calls it, after checking the length.
    /// </summary>
    private ZennorioInclinometer3Frame(byte[] bytes) {
        HeaderHigh = bytes[0];
        HeaderLow = bytes[1];
        // Bytes 2-4 and 5-7 each carry two 12-bit values; bytes 8-11 are not read.
        Unpack24BitsFrom3Bytes(bytes, 2, out A0L, out A0H);
        Unpack24BitsFrom3Bytes(bytes, 5, out B0L, out B0H);
        // BitConverter uses the machine's byte order, which is little-endian on the Windows
        // platforms this targets.
        CAL_A = BitConverter.ToUInt16(bytes, 12);
        CAL_B = BitConverter.ToUInt16(bytes, 14);
        FrameChecksum = BitConverter.ToUInt16(bytes, 16);
        // The checksum covers 14 bytes from index 2, so it excludes the header and the checksum
        // itself.
        CalculatedChecksum = CRC16.ComputeChecksum(bytes, 2, 14);
        fixed (byte* ptr = rawBytes) {
            CopyBytes(bytes, ptr, FRAME_SIZE);
        }
    }

    /// <summary>
    /// This method is main parser/compiler of the current inclinometer message frame.
    /// The frame parameter must be the frame with 18 bytes (only frame).
    /// </summary>
    public static bool TryParse(byte[] bytes, out ZennorioInclinometer3Frame result) {
        // result is assigned on every path, as the out parameter requires, even when parsing
        // fails.
        result = new ZennorioInclinometer3Frame();
        if (bytes?.Length is not FRAME_SIZE) { // If the frame's length is not 18 bytes this is for sure error
            return false;
        }
        result = new ZennorioInclinometer3Frame(bytes);
        return true;
    }

    //Method will get 3 bytes. From them a binary number can be obtained. The number's split into 2 parts
    //Using bit shifts, it obtains the lower 12 bits as low_12bits and the upper 12 bits as high_12bits.
    private static void Unpack24BitsFrom3Bytes(byte[] array, int startIndex, out ushort low_12bits,
        out ushort high_12bits) {
        byte byte1 = array[startIndex];
        byte byte2 = array[startIndex + 1];
        byte byte3 = array[startIndex + 2];
        // Little-endian 24-bit value, e.g. bytes 0x34 0x12 0xAB give 0xAB1234, low 0x234 and high
        // 0xAB1.
        uint value = (uint)(byte1 | (byte2 << 8) | (byte3 << 16));
        low_12bits = (ushort)(value & 0xFFF);
        // The value is at most 24 bits, so the shift leaves at most 12 bits and the result fits a
        // ushort.
        high_12bits = (ushort)(value >> 12);
    }

    /// <summary>
    /// Checks the right header and the frame checksum.
    /// </summary>
    public bool IsValid => IsValidHeader && IsValidChecksum;

    /// <summary>
    /// The high byte of the header (must be 255)
    /// </summary>
    public byte HeaderHigh { get; }

    /// <summary>
    /// The low byte of the header (must be 255)
    /// </summary>
    public byte HeaderLow { get; }

    /// <summary>
    /// Inclination angle x in degrees.
    /// </summary>
    public double Deg_X => (A0L - A0H) * CAL_A / 1e7;

    /// <summary>
    /// Inclination angle y in degrees.
    /// </summary>
    public double Deg_Y => (B0L - B0H) * CAL_B / 1e7;

    /// <summary>
    /// Checksum of the 18-byte frame.
    /// </summary>
    public ushort FrameChecksum { get; }

    /// <summary>
    /// Current calculated checksum for we can compare it with FrameChecksum for body sum correctness
    /// </summary>
    public ushort CalculatedChecksum { get; }

    private bool IsValidHeader => HeaderHigh == 0xFF && HeaderLow == 0xFF;
    private bool IsValidChecksum => this.FrameChecksum == this.CalculatedChecksum;

    public override string ToString() {
        StringBuilder sb = new StringBuilder();
        // The "R" format with the invariant culture keeps a decimal point and a round-trippable
        // value whatever the locale.
        if (this.IsValid) {
            sb.Append(Deg_X.ToString("R", CultureInfo.InvariantCulture));
            sb.Append("°; ");
            sb.Append(Deg_Y.ToString("R", CultureInfo.InvariantCulture));
            sb.Append('°');
            return sb.ToString();
        }
        if (!this.IsValidHeader) {
            sb.Append("INVALID_HEADER");
        }
        if (!this.IsValidChecksum) {
            if (sb.Length != 0) {
                sb.Append(", ");
            }
            sb.Append("INVALID_CHECKSUM");
        }
        sb.Append(": ");
        fixed (byte* ptr = rawBytes)
            AppendHex(sb, ptr, ZennorioInclinometer3Frame.FRAME_SIZE);
        return sb.ToString();
    }

    internal static unsafe void AppendHex(StringBuilder sb, byte* ptr, int count) {
        for (int i = 0; i < count; ++i) {
            var val = ptr[i];
            // Printing stops at the first zero byte, so a frame that holds zeros is shown cut
            // short.
            if (val is 0)
                break;
            if (i != 0)
                sb.Append(' ');
            sb.Append(val.ToString("X2"));
        }
    }
}
