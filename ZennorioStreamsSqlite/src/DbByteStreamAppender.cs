using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// Gathers stream bytes from any thread and appends them to <see cref="DbByteStreams"/>, in the order
    /// they were enqueued, when the caller commits them.
    /// </summary>
    public class DbByteStreamAppender
    {
        private readonly SqliteConnection connection;
        private readonly DbByteStreams dbStreams;
        private readonly ConcurrentQueue<(string StreamName, DateTime Timestamp, byte[] Data)> queue = new ConcurrentQueue<(string, DateTime, byte[])>();
        // Stream ids and byte counts of the streams this appender has added.
        private readonly Dictionary<string, (int StreamId, int NumBytesWritten)> infosByName = new Dictionary<string, (int, int)>(DbByteStreams.StreamNameComparer);

        private DbByteStreamAppender(SqliteConnection conn, DbByteStreams streams)
        {
            connection = conn;
            dbStreams = streams;
        }

        /// <summary>
        /// The _Unlocked suffix means the caller is expected to hold whatever lock guards this
        /// connection.
        /// </summary>
        public static DbByteStreamAppender Begin_Unlocked(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            var streams = new DbByteStreams(connection);
            streams.CreateTablesIfMissing(transaction);
            return new DbByteStreamAppender(connection, streams);
        }

        /// <summary>
        /// Unless <paramref name="bytesUsedAfterwards"/> is true, the caller must no longer change the array.
        /// </summary>
        public void Enqueue(string stream_name, byte[] bytes, bool bytesUsedAfterwards, DateTime timestamp)
        {
            if (stream_name == null) throw new ArgumentNullException(nameof(stream_name));
            if (bytes == null || bytes.Length == 0) return;

            queue.Enqueue((stream_name, timestamp, bytesUsedAfterwards ? (byte[])bytes.Clone() : bytes));
        }

        public void EnqueueCopy(string stream_name, byte[] buffer, int startIndex, int count, DateTime timestamp)
        {
            if (stream_name == null) throw new ArgumentNullException(nameof(stream_name));
            if (buffer == null || count <= 0) return;

            byte[] bytes = new byte[count];
            Buffer.BlockCopy(buffer, startIndex, bytes, 0, count);
            queue.Enqueue((stream_name, timestamp, bytes));
        }

        /// <summary>
        /// Appends only what is queued at this moment.
        /// </summary>
        public void AppendToStreams_Unlocked(SqliteTransaction transaction)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                while (queue.TryDequeue(out var item))
                {
                    if (!infosByName.TryGetValue(item.StreamName, out var info))
                    {
                        dbStreams.AddStream(out info.StreamId, item.StreamName, command, transaction);
                    }

                    dbStreams.AppendUncompressed(info.StreamId, item.Data, command, transaction);
                    // The offset is the stream's byte count before this chunk.
                    dbStreams.AddTimestamp(info.StreamId, new UnixTimestamp(item.Timestamp),
                        info.NumBytesWritten, item.Data.Length, command, transaction);

                    info.NumBytesWritten += item.Data.Length;
                    infosByName[item.StreamName] = info;
                }
            }
        }
    }
}
