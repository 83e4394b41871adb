/*
 * Sink that appends recorded entries and reports when it last wrote.
 */
using System;

namespace Zennorio.SerialRecorder
{
    public interface IFileWriter : IDisposable
    {
        void Append(RecordEntry entry);
        DateTime? LastWriteTimestamp { get; }
    }
}
