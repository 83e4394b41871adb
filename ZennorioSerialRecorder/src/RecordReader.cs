/*
 * Reads back the MessagePack stream that RecordWriter produces and turns each entry into a
 * RecordEntry. Each entry is a two-element array of timestamp and payload bytes. LoadAllFromFile
 * reads a whole file this way until Read returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MsgPack;

namespace Zennorio.SerialRecorder
{
    public class RecordReader : DisposableBase
    {
        private readonly Unpacker unpacker;

        public RecordReader(Stream stream, bool ownsStream)
        {
            unpacker = Unpacker.Create(stream ?? throw new ArgumentNullException(nameof(stream)), ownsStream);
        }

        protected override void OnDispose()
        {
            this.unpacker.Dispose();
        }

        public RecordEntry? Read()
        {
            // End of data or any structural mismatch yields null, so reading stops at the first
            // entry that does not match.
            if (!unpacker.ReadArrayLength(out var len) || len != 2)
                return null;

            if (!unpacker.ReadDouble(out var ts))
                return null;

            if (!unpacker.ReadBinary(out var bytes))
                return null;

            return new RecordEntry(ts, bytes, ownsBytes: true);
        }

        public static List<RecordEntry> LoadAllFromFile(string filePath)
        {
            // ReadWrite sharing lets the file be read while another process still has it open for
            // writing.
            using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new RecordReader(file, ownsStream: true);
            var list = new List<RecordEntry>();

            RecordEntry? entry;
            while ((entry = reader.Read()) != null)
                list.Add(entry);

            return list;
        }
    }
}
