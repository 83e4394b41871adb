/*
 * Provides two writers for recorded entries behind IFileWriter. DumpWriter writes only each
 * entry's payload bytes, back to back. RecordWriter packs each entry as a MessagePack array of
 * timestamp and bytes, the layout RecordReader expects. Both can flush to disk after every append
 * and remember the time of the last entry written. On disposal they flush, close the stream only
 * if they own it, and collect every failure into one AggregateException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MsgPack;

namespace Zennorio.SerialRecorder
{
    public class DumpWriter : DisposableBase, IFileWriter
    {
        private readonly FileStream fileStream;
        private readonly bool autoFlush;
        private readonly bool ownsStream;

        public DateTime? LastWriteTimestamp { get; private set; } = null;

        public DumpWriter(FileStream stream, bool autoFlush, bool ownsStream)
        {
            this.fileStream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.autoFlush = autoFlush;
            this.ownsStream = ownsStream;
        }

        protected override void OnDispose()
        {
            // Each step is tried even if an earlier one failed, and all failures are rethrown
            // together.
            var exceptions = new List<Exception>();
            try
            {
                this.Flush();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
            try
            {
                if (ownsStream)
                    this.fileStream.Dispose();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            if (exceptions.Count > 0)
                throw new AggregateException(exceptions);
        }

        private void Flush()
        {
            // flushToDisk also pushes operating-system buffers to the device, not only the
            // stream's own buffer.
            this.fileStream?.Flush(flushToDisk: true);
        }

        public void Append(RecordEntry entry)
        {
            if (entry is null)
                throw new ArgumentNullException(nameof(entry));

            this.ThrowIfDisposed();

            // If the stream is disposed during the write, the exception is swallowed and the entry
            // is dropped without an error.
            try
            {
                this.fileStream.Write(entry.Bytes, 0, entry.Bytes.Length);
                // Set only after the write succeeded, so it reflects the last entry actually
                // written.
                this.LastWriteTimestamp = entry.Timestamp;
                if (this.autoFlush)
                    this.Flush();
            }
            catch (ObjectDisposedException) { return; }
        }
    }

    public class RecordWriter : DisposableBase, IFileWriter
    {
        private readonly FileStream? fileStream;
        private readonly Stream stream;
        private readonly Packer packer;
        private readonly bool autoFlush;
        private readonly bool ownsStream;

        public DateTime? LastWriteTimestamp { get; private set; } = null;

        public RecordWriter(Stream stream, bool autoFlush, bool ownsStream)
        {
            this.stream     = stream ?? throw new ArgumentNullException(nameof(stream));
            // Kept separately to allow a flush to disk when the stream is a file; it stays null
            // otherwise.
            this.fileStream = this.stream as FileStream;
            // The final false leaves the stream open when the packer is disposed; closing it is
            // governed by ownsStream.
            this.packer     = Packer.Create(this.stream, PackerCompatibilityOptions.None, false);
            this.autoFlush  = autoFlush;
            this.ownsStream = ownsStream;
        }

        protected override void OnDispose()
        {
            var exceptions = new List<Exception>();
            try
            {
                this.FlushAll();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
            try
            {
                this.packer.Dispose();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
            try
            {
                if (ownsStream)
                    this.stream.Dispose();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            if (exceptions.Count > 0)
                throw new AggregateException(exceptions);
        }

        /// <summary>
        /// The packer is flushed first, so its buffered output reaches the stream before the stream
        /// and then the disk are flushed.
        /// </summary>
        private void FlushAll()
        {
            this.packer?.Flush();
            this.stream?.Flush();
            this.fileStream?.Flush(flushToDisk: true);
        }

        public void Append(RecordEntry entry)
        {
            if (entry is null)
                throw new ArgumentNullException(nameof(entry));

            this.ThrowIfDisposed();

            try
            {
                // Two elements, timestamp then bytes, matching the check in RecordReader.Read.
                this.packer.PackArrayHeader(2);
                this.packer.Pack(entry.UnixTimestamp);
                this.packer.PackBinary(entry.Bytes);
                this.LastWriteTimestamp = entry.Timestamp;
                if (this.autoFlush)
                    this.FlushAll();
            }
            catch (ObjectDisposedException) { return; }
        }
    }
}
