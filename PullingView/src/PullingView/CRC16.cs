/*
 * Computes a 16-bit CRC over a byte range with one table lookup per byte, using a 256-entry table
 * built once from polynomial 0x1021 when the class is first used.
 */
namespace PullingView
{
    /// <summary>
    /// Table driven 16-bit CRC algorithm based on polynomial 1021.
    /// </summary>
    static class CRC16
    {
        private const ushort polynomial = 0x1021;//4129
        private const ushort initialValue = 0;

        private static readonly ushort[] table = CreateTable();

        internal static ushort ComputeChecksum(byte[] bytes, int startIndex, int count)
        {
            ushort crc = 0;
            for (int i = startIndex; i < startIndex + count; ++i)
            {
		           unchecked {
                // The byte XORed with the high byte of the running CRC picks the table entry,
                // which is then XORed with the CRC shifted one byte left; the running value starts
                // at zero.
                byte index = (byte)(((crc >> 8) ^ bytes[i]) & 0xFF);
                crc = (ushort)((table[index]) ^ (crc << 8));
		            	}
            }
            return crc;
        }

        private static ushort[] CreateTable()
        {
            var table = new ushort[256];
            for (int i = 0; i < table.Length; ++i)
            {
                table[i] = CreateTableEntry(i);
            }
            return table;
        }

        private static ushort CreateTableEntry(int index)
        {
            ushort value = (ushort)index;
            
            // The index moves into the high byte and is shifted out bit by bit, XORing in the
            // polynomial whenever bit 15 is set; for index 1 only the eighth shift hits bit 15,
            // yielding 0x1021.
            value <<= 8;
            
            ulong test = 0x8000;
            
            for (int i = 0; i < 8; ++i)
            {
                if ((value & test) != 0)
                {
                    unchecked {
	                    value = (ushort)((value << 1) ^ polynomial);
		                  }
                }
                else
                {
                    value <<= 1;
                }
            }

            return value;
        }
    }
}
