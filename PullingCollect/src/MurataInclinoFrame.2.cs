using System;
using System.Collections.Generic;
using System.Linq;

namespace PullingCollect
{
    /// <summary>
    /// class that is represent frame for Murata MWS inclinometer
    /// It helps to convert List of bytes to object that is named same as the variable in message
    /// </summary>
    public class MurataInclinoFrame
    {
        //- velikost jednoho rámce Murata 
        public const int FRAME_SIZE = 18;


        private readonly byte[] bytes;

        //- hlavička rámce
        public readonly ushort header;

        //- naše vlastní přepočítané int na double deg - viz metoda níže
        public float Deg_X => (float)RadToDeg(Math.Asin(ACCX / 32768.0));
        public float Deg_Y => (float)RadToDeg(Math.Asin(ACCY / 32768.0));

        //- x a y naakcelerometru 
        public readonly Int16 ACCX;
        public readonly Int16 ACCY;

        // mur_overflws, uart_overflws, rs_errors - debugové informace
        public readonly byte MUR_OVERFLOWS;
        public readonly byte UART_OVERFLOWS;
        public readonly byte RS_ERRORS;

        //status rámce 
        public readonly ushort STATUS;

        //Uint16, 2 B: CRC result
        public readonly ushort frameChecksum;

        /// <summary>
        /// The CRC covers the 14 bytes from offset 2 to 15, that is, everything between the 2-byte
        /// header and the stored checksum at offset 16.
        /// </summary>
        public ushort CalculatedChecksum => CRC16.ComputeChecksum(bytes, 2, 14);
        public bool IsValidChecksum => CalculatedChecksum == frameChecksum;

        //- kontrola hlavičky 
        public bool IsValidHeader => (bytes[0] == 0xF0) && (bytes[1] == 0x01);

        private static double RadToDeg(double radians) => (radians * 180) / Math.PI;



        //-- konstruktor ---
        public MurataInclinoFrame(List<byte> byteList)
        {
            // Fields are read in the byte order of the host by BitConverter, which is
            // little-endian on Windows.
            this.bytes = byteList.ToArray();

            //hlavička rámce
            this.header = BitConverter.ToUInt16(bytes, 0);

            // ACCX and ACCY are read from offsets 7 and 10.
            this.ACCX = BitConverter.ToInt16(bytes, 7);

            this.ACCY = BitConverter.ToInt16(bytes, 9);

            this.MUR_OVERFLOWS = bytes[11];
            this.UART_OVERFLOWS = bytes[12];
            this.RS_ERRORS = bytes[13];

            this.STATUS = BitConverter.ToUInt16(bytes, 14);

            this.frameChecksum = BitConverter.ToUInt16(bytes, 16);
        }

        public static bool TryParse(List<byte> byteList, out MurataInclinoFrame result)
        {
            // The length is checked before the constructor runs, because a shorter list would
            // throw ArgumentException in BitConverter.
            if ((byteList?.Count ?? 0) != FRAME_SIZE)
            {
                result = null;
                return false;
            }


            // On a bad checksum or header, result is still set even though the method returns
            // false.
            result = new MurataInclinoFrame(byteList);
            return result.IsValidChecksum && result.IsValidHeader;
        }
    }
}
