/*
 * Reads records back as MessagePack, each a two-element array of a double Unix timestamp and a
 * binary payload, the layout RecordWriter produces. It can also load a whole file into a list.
 */
using MsgPack;
using System;
using System.Collections.Generic;
using System.IO;

namespace Zennorio.SerialRecorder
{
    public class RecordReader : DisposableBase
    {
        private readonly Unpacker unpacker;

        public RecordReader(Stream stream, bool ownsStream)
        {
            this.unpacker = Unpacker.Create(stream ?? throw new ArgumentNullException(nameof(stream)), ownsStream);
        }

        protected override void OnDispose()
        {
            unpacker.Dispose();
        }

        public RecordEntry Read()
        {
            // Anything other than a two-element array header, including a clean end of data, stops
            // reading.
            if (!unpacker.ReadArrayLength(out long length) || length != 2)
            {
                return null; // End of stream.
            }

            if (!unpacker.ReadDouble(out double unixTimestamp))
            {
                return null; // Serialization mismatch.
            }

            if (!unpacker.ReadBinary(out byte[] buffer))
            {
                return null; // Serialization mismatch.
            }

            return new RecordEntry(unixTimestamp, buffer, true);
        }

        public static List<RecordEntry> LoadAllFromFile(string filePath)
        {
            // FileShare.ReadWrite lets a file that a recorder still has open for writing be
            // loaded.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new RecordReader(fileStream, true))
            {
                var list = new List<RecordEntry>();
                // Stops at the first null, so entries after a malformed record are not returned.
                while (reader.Read() is RecordEntry entry)
                {
                    list.Add(entry);
                }
                return list;
            }
        }
    }
}
