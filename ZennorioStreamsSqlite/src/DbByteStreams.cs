using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// Named byte streams: "streams" holds the names, "stream_chunks" the bytes in order of appending (each
    /// chunk with the compression method it is stored with), "stream_timestamps" when which bytes arrived.
    /// Lightweight: it holds only the connection.
    /// </summary>
    public readonly struct DbByteStreams
    {
        /// <summary>
        /// Ordinal equality matches SQLite's default BINARY comparison of the UNIQUE name column,
        /// so the dictionary and the table agree on which names are the same.
        /// </summary>
        public static StringComparer StreamNameComparer => StringComparer.Ordinal;

        private readonly SqliteConnection connection;

        public DbByteStreams(SqliteConnection conn)
        {
            this.connection = conn ?? throw new ArgumentNullException(nameof(conn));
        }

        public void CreateTablesIfMissing(SqliteTransaction transaction = null)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                // AUTOINCREMENT never reuses ids. This makes chunk_id order the order of
                // appending, which ReadChunks relies on.
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS ""streams"" (
    ""stream_id"" INTEGER NOT NULL,
    ""name""      TEXT NOT NULL UNIQUE,
    PRIMARY KEY(""stream_id"" AUTOINCREMENT)
) STRICT;
CREATE TABLE IF NOT EXISTS ""stream_chunks"" (
    ""chunk_id""    INTEGER NOT NULL,
    ""stream_id""   INTEGER NOT NULL REFERENCES ""streams""(""stream_id"") ON DELETE CASCADE,
    ""compression"" INTEGER NOT NULL,
    ""data""        BLOB NOT NULL,
    PRIMARY KEY(""chunk_id"" AUTOINCREMENT)
) STRICT;
-- the bytes [byte_offset, byte_offset + byte_count) of the uncompressed stream arrived at unix_time
CREATE TABLE IF NOT EXISTS ""stream_timestamps"" (
    ""stream_id""   INTEGER NOT NULL REFERENCES ""streams""(""stream_id"") ON DELETE CASCADE,
    ""unix_time""   REAL NOT NULL,
    ""byte_offset"" INTEGER NOT NULL,
    ""byte_count""  INTEGER NOT NULL
) STRICT;
";
                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }

        public void AddStream(out int streamId, string name, SqliteCommand command, SqliteTransaction transaction)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));

            using (var cmd = OptionalCommandDisposer.CreateOrReset(command, transaction, connection))
            {
                cmd.CommandText = "INSERT INTO streams (name) VALUES ($name);";
                cmd.AddParameter("$name", name);
                SqliteLogging.Log(cmd.Command);
                cmd.Command.ExecuteNonQuery();
            }
            // This must run before any other insert on this connection, or it returns that row's
            // id instead.
            streamId = SqliteUtils.GetLastInsertRowId(connection, transaction);
        }

        public void AppendUncompressed(int streamId, byte[] data, SqliteCommand command, SqliteTransaction transaction)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            InsertChunk(streamId, DbCompressionOptions.Uncompressed, data, command, transaction);
        }

        /// <summary>
        /// byteOffset counts bytes of the uncompressed stream, not of any stored chunk.
        /// </summary>
        public void AddTimestamp(int streamId, UnixTimestamp timestamp, int byteOffset, int byteCount, SqliteCommand command, SqliteTransaction transaction)
        {
            using (var cmd = OptionalCommandDisposer.CreateOrReset(command, transaction, connection))
            {
                cmd.CommandText = @"
                INSERT INTO stream_timestamps (stream_id, unix_time, byte_offset, byte_count)
                VALUES ($stream_id, $unix_time, $byte_offset, $byte_count);
                ";
                cmd.AddParameter("$stream_id", streamId);
                cmd.AddParameter("$unix_time", timestamp.Value);
                cmd.AddParameter("$byte_offset", byteOffset);
                cmd.AddParameter("$byte_count", byteCount);
                SqliteLogging.Log(cmd.Command);
                cmd.Command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores every stream that is not yet in the method of <paramref name="options"/> as one chunk in that
        /// method (a stream already so stored stays as it is). Options that name no method use Zstd_9. With
        /// DeleteUncompressedIfCompressionWins, a stream is stored uncompressed when compressing does not make it
        /// smaller. PurgeUnusedEntries deletes streams that hold no bytes.
        /// </summary>
        public void CompressAllStreams(DbCompressionOptions options, SqliteTransaction transaction)
        {
            Compress(options, onlyUncompressed: false, transaction);
        }

        /// <summary>
        /// Like <see cref="CompressAllStreams"/>, for the streams that hold uncompressed chunks only.
        /// </summary>
        public void CompressAllUncompressedStreams(DbCompressionOptions options, SqliteTransaction transaction = null)
        {
            Compress(options, onlyUncompressed: true, transaction);
        }

        private void Compress(DbCompressionOptions options, bool onlyUncompressed, SqliteTransaction transaction)
        {
            var method = DbCompression.GetMethod(options);
            // The flag bits are masked off first, so options made only of flags fall back to
            // Zstd_9.
            if (method == DbCompressionOptions.Uncompressed)
            {
                method = DbCompressionOptions.Zstd_9;
            }
            // This comes from DeleteUncompressedIfCompressionWins. When set, a result that is not
            // smaller is replaced by the raw bytes.
            bool keepUncompressedIfSmaller = (options & DbCompressionOptions.DeleteUncompressedIfCompressionWins) != 0;

            foreach (int streamId in GetStreamIds(transaction))
            {
                var chunks = ReadChunks(streamId, transaction);
                bool hasUncompressed = chunks.Exists(c => c.Compression == DbCompressionOptions.Uncompressed);
                // Three cases are skipped: streams with no chunks, streams without uncompressed
                // chunks when only those are wanted, and streams already stored as one chunk in
                // the target method.
                if (chunks.Count == 0 || (onlyUncompressed && !hasUncompressed)
                    || (chunks.Count == 1 && chunks[0].Compression == method))
                {
                    continue;
                }

                byte[] bytes;
                using (var memStream = new MemoryStream())
                {
                    foreach (var chunk in chunks)
                    {
                        // Chunks are decompressed in chunk_id order and concatenated. This keeps
                        // the byte offsets in stream_timestamps pointing at the same bytes.
                        byte[] decompressed = DbCompression.Decompress(chunk.Data, chunk.Compression);
                        memStream.Write(decompressed, 0, decompressed.Length);
                    }
                    bytes = memStream.ToArray();
                }

                var storedMethod = method;
                byte[] stored = DbCompression.Compress(bytes, method);
                // For example, 100 bytes that compress to 112 are kept as the 100 raw bytes.
                if (keepUncompressedIfSmaller && stored.Length >= bytes.Length)
                {
                    storedMethod = DbCompressionOptions.Uncompressed;
                    stored = bytes;
                    // When every chunk is already uncompressed, rewriting would gain nothing, so
                    // the stream keeps its separate chunks.
                    if (chunks.TrueForAll(c => c.Compression == DbCompressionOptions.Uncompressed))
                    {
                        continue;
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM stream_chunks WHERE stream_id = $stream_id;";
                    command.Parameters.AddWithValue("$stream_id", streamId);
                    SqliteLogging.Log(command);
                    command.ExecuteNonQuery();
                }
                // Passing null makes InsertChunk use a command of its own.
                InsertChunk(streamId, storedMethod, stored, null, transaction);
            }

            if ((options & DbCompressionOptions.PurgeUnusedEntries) != 0)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Timestamps are deleted before streams, so no timestamp row is left pointing
                    // at a removed stream even without cascading deletes. Streams that were added
                    // but never received a chunk are removed too.
                    command.CommandText = @"
                    DELETE FROM stream_timestamps WHERE stream_id NOT IN (SELECT stream_id FROM stream_chunks);
                    DELETE FROM streams WHERE stream_id NOT IN (SELECT stream_id FROM stream_chunks);
                    ";
                    SqliteLogging.Log(command);
                    command.ExecuteNonQuery();
                }
            }
        }

        private void InsertChunk(int streamId, DbCompressionOptions compression, byte[] data, SqliteCommand command, SqliteTransaction transaction)
        {
            using (var cmd = OptionalCommandDisposer.CreateOrReset(command, transaction, connection))
            {
                cmd.CommandText = @"
                INSERT INTO stream_chunks (stream_id, compression, data)
                VALUES ($stream_id, $compression, $data);
                ";
                cmd.AddParameter("$stream_id", streamId);
                cmd.AddParameter("$compression", (int)compression);
                cmd.AddParameter("$data", data);
                SqliteLogging.Log(cmd.Command);
                cmd.Command.ExecuteNonQuery();
            }
        }

        private List<int> GetStreamIds(SqliteTransaction transaction)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT stream_id FROM streams ORDER BY stream_id ASC;";
                SqliteLogging.Log(command);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    var list = new List<int>();
                    while (reader.Read())
                    {
                        list.Add(reader.GetInt32(0));
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// ORDER BY chunk_id returns chunks in the order they were appended.
        /// </summary>
        private List<(DbCompressionOptions Compression, byte[] Data)> ReadChunks(int streamId, SqliteTransaction transaction)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT compression, data FROM stream_chunks WHERE stream_id = $stream_id ORDER BY chunk_id ASC;";
                command.Parameters.AddWithValue("$stream_id", streamId);
                SqliteLogging.Log(command);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    var list = new List<(DbCompressionOptions, byte[])>();
                    while (reader.Read())
                    {
                        // A BLOB column comes back as byte[].
                        list.Add(((DbCompressionOptions)reader.GetInt32(0), (byte[])reader.GetValue(1)));
                    }
                    return list;
                }
            }
        }
    }
}
