/*
 * Computes a table-driven 16-bit CRC over a slice of a byte list or array. It uses polynomial
 * 0x1021 and initial value 0, and works most-significant bit first. The 256-entry lookup table is
 * built once when the class initializes. For each input byte, the byte is XORed with the high byte
 * of the running CRC to pick a table entry, and that entry is XORed with the CRC shifted left by
 * eight bits.
 */
using System.Collections.Generic;

namespace PullingCollect
{
    static class CRC16
    {
        const ushort polynomial = 0x1021; //Found on Wikipedia: http://en.wikipedia.org/wiki/Cyclic_redundancy_check
        const ushort initialValue = 0;

        internal static ushort ComputeChecksum(List<byte> bytes, int startIndex, int count)
        {
            ushort crc = initialValue;
            // Covers indices startIndex through startIndex+count-1; a count of 0 returns the
            // initial value 0.
            for (int i = startIndex; i < startIndex + count; ++i)
            {
                byte index = (byte)((crc >> 8) ^ bytes[i]);
                crc = (ushort)((table[index & 0xff]) ^ (crc << 8));
            }
            return crc;
        }

        internal static ushort ComputeChecksum(byte[] bytes, int startIndex, int count)
        {
            ushort crc = initialValue;
            for (int i = startIndex; i < startIndex + count; ++i)
            {
                byte index = (byte)((crc >> 8) ^ bytes[i]);
                crc = (ushort)((table[index & 0xff]) ^ (crc << 8));
            }
            return crc;
        }

        private static readonly ushort[] table = CreateTable();

        private static ushort[] CreateTable()
        {
            ushort[] table = new ushort[256];
            for (int i = 0; i < table.Length; ++i)
            {
                table[i] = CreateTableEntry(i);
            }
            return table;
        }

        /// <summary>
        /// The index goes into the high byte and is shifted left eight times, XORing the polynomial
        /// whenever a set top bit is shifted out; e.g. index 1 starts as 0x0100, reaches 0x8000
        /// after seven shifts, and the eighth gives 0x0000 ^ 0x1021, so table[1] is 0x1021.
        /// </summary>
        private static ushort CreateTableEntry(int index)
        {
            ushort v = (ushort)index;
            v <<= 8;
            ulong msBitMask = 0x8000; // Is 32768, but in C# 7.2 you can make binary literals, and that would be 0b1000_0000_0000_0000
            for (int i = 0; i < 8; ++i)
            {
                if ((v & msBitMask) != 0)
                {
                    v = (ushort)((v << 1) ^ polynomial);
                }
                else
                {
                    v <<= 1;
                }
            }
            return v;
        }
    }
}
