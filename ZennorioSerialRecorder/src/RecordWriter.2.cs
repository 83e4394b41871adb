/*
 * Serializes each RecordEntry onto any stream as a MessagePack two-element array of its Unix
 * timestamp and bytes, the layout RecordReader expects. Flushing goes through the packer and the
 * stream, and to disk when the stream is a FileStream.
 */
using MsgPack;
using System;
using System.Collections.Generic;
using System.IO;

namespace Zennorio.SerialRecorder
{
    public class RecordWriter : DisposableBase, IFileWriter
    {
        private readonly FileStream fileStream; // Optional.
        private readonly Stream stream;
        private readonly Packer packer;
        private readonly bool autoFlush;
        private readonly bool ownsStream;

        public RecordWriter(Stream stream, bool autoFlush, bool ownsStream)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
            // Null when the stream is not a FileStream; FlushAll then skips the flush to disk.
            this.fileStream = this.stream as FileStream;
            this.packer = Packer.Create(this.stream, PackerCompatibilityOptions.None, false);
            this.autoFlush = autoFlush;
            this.ownsStream = ownsStream;
        }

        protected override void OnDispose()
        {
            // Each step runs even if an earlier one failed, and the collected failures are
            // rethrown as one AggregateException.
            var exceptions = new List<Exception>();

            try
            {
                FlushAll();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            try
            {
                packer.Dispose();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            try
            {
                if (ownsStream)
                {
                    stream.Dispose();
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            if (exceptions.Count > 0)
            {
                throw new AggregateException(exceptions);
            }
        }

        private void FlushAll()
        {
            // Order matters: the packer's buffered output must reach the stream before the stream,
            // and then the file, are flushed.
            packer.Flush();
            stream.Flush();
            fileStream?.Flush(true);
        }

        public void Append(RecordEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            ThrowIfDisposed();

            // An append that races with disposal is dropped silently.
            try
            {
                // The header count must stay 2 to match the length check in RecordReader.Read.
                packer.PackArrayHeader(2);
                packer.Pack(entry.UnixTimestamp);
                packer.PackBinary(entry.Bytes);
                if (autoFlush)
                {
                    FlushAll();
                }
            }
            catch (ObjectDisposedException)
            { }
        }
    }
}
