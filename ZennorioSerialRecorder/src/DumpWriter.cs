/*
 * Writes only the raw byte payload of each RecordEntry to a file stream, without timestamps. It
 * can flush to disk after every append, and it closes the stream on disposal when it owns it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zennorio.SerialRecorder
{
    public class DumpWriter : DisposableBase, IFileWriter
    {
        private readonly FileStream fileStream;
        private readonly bool autoFlush;
        private readonly bool ownsStream;

        public DumpWriter(FileStream stream, bool autoFlush, bool ownsStream)
        {
            this.fileStream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.autoFlush = autoFlush;
            this.ownsStream = ownsStream;
        }

        protected override void OnDispose()
        {
            // Failures are collected so that a failed flush still lets the stream be disposed; all
            // of them are rethrown together.
            var exceptions = new List<Exception>();
            try
            {
                Flush();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
            try
            {
                if (ownsStream)
                {
                    fileStream.Dispose();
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

        private void Flush()
        {
            // Passing true also flushes the operating system's buffers to disk.
            fileStream?.Flush(true);
        }

        public void Append(RecordEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            ThrowIfDisposed();

            // An ObjectDisposedException from the stream is swallowed, so an append that races
            // with disposal drops the entry rather than throwing.
            try
            {
                fileStream.Write(entry.Bytes, 0, entry.Bytes.Length);
                if (autoFlush)
                {
                    Flush();
                }
            }
            catch (ObjectDisposedException )
            { }
        }
    }
}
