// Stand-in for MsgPack.Cli (MessagePack for CLI), which no registry here serves.
// Only the members that ZennorioSerialRecorder's RecordWriter and RecordReader call, with the real MessagePack
// wire format: array headers (fixarray, array16, array32), float64/float32 and bin8/16/32.
using System;
using System.IO;

namespace MsgPack
{
    public enum PackerCompatibilityOptions
    {
        None = 0,
    }

    public sealed class Packer : IDisposable
    {
        private readonly Stream stream;
        private readonly bool ownsStream;

        private Packer(Stream stream, bool ownsStream)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.ownsStream = ownsStream;
        }

        public static Packer Create(Stream stream, PackerCompatibilityOptions compatibilityOptions, bool ownsStream)
        {
            // compatibilityOptions is ignored in this stub, so binary always goes out as
            // bin8/16/32. MsgPack.Cli does that only with None and writes raw under Classic.
            return new Packer(stream, ownsStream);
        }

        public Packer PackArrayHeader(int length)
        {
            if (length < 16)
                stream.WriteByte((byte)(0x90 | length));
            else if (length <= ushort.MaxValue)
                WriteHeader(0xdc, (uint)length, 2);
            else
                WriteHeader(0xdd, (uint)length, 4);
            return this;
        }

        public Packer Pack(double value)
        {
            WriteHeader(0xcb, (ulong)BitConverter.DoubleToInt64Bits(value), 8);
            return this;
        }

        public Packer PackBinary(byte[] value)
        {
            if (value.Length <= byte.MaxValue)
                WriteHeader(0xc4, (uint)value.Length, 1);
            else if (value.Length <= ushort.MaxValue)
                WriteHeader(0xc5, (uint)value.Length, 2);
            else
                WriteHeader(0xc6, (uint)value.Length, 4);
            stream.Write(value, 0, value.Length);
            return this;
        }

        public void Flush()
        {
            stream.Flush();
        }

        public void Dispose()
        {
            if (ownsStream)
                stream.Dispose();
        }

        // A type byte followed by a big-endian value of the given size.
        private void WriteHeader(byte type, ulong value, int size)
        {
            var buffer = new byte[1 + size];
            buffer[0] = type;
            for (int i = size; i >= 1; i--, value >>= 8)
                buffer[i] = (byte)value;
            stream.Write(buffer, 0, buffer.Length);
        }
    }

    public sealed class Unpacker : IDisposable
    {
        private readonly Stream stream;
        private readonly bool ownsStream;

        private Unpacker(Stream stream, bool ownsStream)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.ownsStream = ownsStream;
        }

        public static Unpacker Create(Stream stream, bool ownsStream)
        {
            return new Unpacker(stream, ownsStream);
        }

        /// <summary>False at the end of the stream or when the next item is not an array.</summary>
        public bool ReadArrayLength(out long length)
        {
            length = 0;
            int type = stream.ReadByte();
            if (type >= 0x90 && type <= 0x9f)
                length = type & 0x0f;
            else if (type == 0xdc)
                return ReadBigEndian(2, out length);
            else if (type == 0xdd)
                return ReadBigEndian(4, out length);
            else
                return false;
            return true;
        }

        public bool ReadDouble(out double value)
        {
            value = 0;
            int type = stream.ReadByte();
            if (type == 0xcb && ReadBigEndian(8, out long bits))
                value = BitConverter.Int64BitsToDouble(bits);
            else if (type == 0xca && ReadBigEndian(4, out long bits32))
                value = BitConverter.ToSingle(BitConverter.GetBytes((int)bits32), 0);
            else
                return false;
            return true;
        }

        public bool ReadBinary(out byte[] value)
        {
            value = null;
            int type = stream.ReadByte();
            int size = type == 0xc4 ? 1 : type == 0xc5 ? 2 : type == 0xc6 ? 4 : 0;
            if (size == 0 || !ReadBigEndian(size, out long length))
                return false;
            var bytes = new byte[length];
            int read = 0;
            while (read < bytes.Length)
            {
                int n = stream.Read(bytes, read, bytes.Length - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            value = bytes;
            return true;
        }

        public void Dispose()
        {
            if (ownsStream)
                stream.Dispose();
        }

        private bool ReadBigEndian(int size, out long value)
        {
            value = 0;
            for (int i = 0; i < size; i++)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return false;
                value = (value << 8) | (uint)b;
            }
            return true;
        }
    }
}
