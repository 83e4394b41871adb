/*
 * These tests call Zennorio.Streams.Sqlite on .pul files in the temp folder and on in-memory
 * databases. Record writes two streams through a DbByteStreamAppender inside one
 * SharedDbTransaction, in two committed batches, then compresses the streams and compacts the
 * file. The tests reopen the file and read stream_chunks and stream_timestamps with plain SQL
 * through Query and StreamBytes. StreamBytes decodes chunks without the library, so stored data is
 * checked independently of the code that wrote it. The remaining tests cover DbFiles and
 * DbMetadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;
using Zennorio.Streams.Sqlite;

namespace Tests.StreamsSqlite
{
    // Called as PullingCollect's CollectorModule (recording a .pul file) and PullingView's ProjectFile (opening it) call ZennorioStreamsSqlite.
    public class StreamsSqliteTests
    {
        /// <summary>
        /// A random name per call, so no test meets another test's database.
        /// </summary>
        static string NewPulPath() => Path.Combine(Path.GetTempPath(), "streams-" + Path.GetRandomFileName() + ".pul");

        // Records two streams in two committed batches, then stops as the collector does.
        static void Record(string path, byte[] force1, byte[] force2, byte[] inclino, DateTime t0, DbCompressionOptions onStop)
        {
            // The second argument is false here, where the file is written, and true where the
            // tests only read it back.
            var connection = SqliteUtils.CreateConnectionFromFile(path, false);
            using (var db = SharedDbTransaction.BeginOn(connection, true))
            {
                // The appender queues bytes with their timestamps. Nothing reaches the streams
                // until AppendToStreams_Unlocked writes the queue in the given transaction.
                var appender = DbByteStreamAppender.Begin_Unlocked(db.Connection_Unlocked, db.CurrentTransaction_Unlocked);
                appender.Enqueue("force", force1, false, t0);
                // Offset 0 and the full length enqueue a copy of the whole array, stamped half a
                // second after t0.
                appender.EnqueueCopy("inclino", inclino, 0, inclino.Length, t0.AddSeconds(0.5));
                appender.AppendToStreams_Unlocked(db.CurrentTransaction_Unlocked);
                // The first batch (force 3 bytes, inclino 4 bytes) is committed, and a new
                // transaction begins for the second.
                db.CommitAndBegin_Unlocked();

                // The second force chunk is stamped one second after t0 and is appended after the
                // first one's bytes.
                appender.Enqueue("force", force2, true, t0.AddSeconds(1));
                appender.AppendToStreams_Unlocked(db.CurrentTransaction_Unlocked);

                var streams = new DbByteStreams(db.Connection_Unlocked);
                streams.CreateTablesIfMissing(db.CurrentTransaction_Unlocked);
                // The tables are ensured before compressing, which uses the caller's onStop
                // options.
                streams.CompressAllStreams(onStop, db.CurrentTransaction_Unlocked);
                // The final commit starts no new transaction, and the file is compacted
                // afterwards.
                db.CommitWithoutRenewal_Unlocked();
                SqliteUtils.Compact(db.Connection_Unlocked);
            }
        }

        /// <summary>
        /// Every row is read into an object array. SQLite integers come back as long, which is why
        /// the asserts use 0L and (long) casts.
        /// </summary>
        static List<object[]> Query(SqliteConnection connection, string sql)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    return rows;
                }
            }
        }

        // The stored bytes of a stream, decoded here independently of ZennorioStreamsSqlite (0 = uncompressed, zstd otherwise).
        static byte[] StreamBytes(SqliteConnection connection, string name)
        {
            // Ordering by chunk_id puts the chunks back in the order they were written before they
            // are joined.
            var chunks = Query(connection, "SELECT c.compression, c.data FROM stream_chunks c JOIN streams s USING (stream_id) " +
                "WHERE s.name = '" + name + "' ORDER BY c.chunk_id;");
            // A compression code of 0 means the bytes are raw; any other code is unwrapped as
            // zstd. The chunks are then concatenated.
            return chunks.SelectMany(c => (long)c[0] == 0 ? (byte[])c[1] : new ZstdSharp.Decompressor().Unwrap((byte[])c[1]).ToArray()).ToArray();
        }

        [Fact]
        public void StreamsAreAppendedInBatchesWithTimestamps()
        {
            string path = NewPulPath();
            // A fixed UTC time lets the stored unix time be computed exactly below.
            var t0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            Record(path, new byte[] { 1, 2, 3 }, new byte[] { 4, 5 }, new byte[] { 9, 9, 9, 9 }, t0, DbCompressionOptions.PurgeUnusedEntries);

            using (var connection = SqliteUtils.CreateConnectionFromFile(path, true))
            {
                // The two force batches join into 1..5, and inclino's single batch is kept as is.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, StreamBytes(connection, "force"));
                Assert.Equal(new byte[] { 9, 9, 9, 9 }, StreamBytes(connection, "inclino"));
                var stamps = Query(connection, "SELECT t.unix_time, t.byte_offset, t.byte_count FROM stream_timestamps t " +
                    "JOIN streams s USING (stream_id) WHERE s.name = 'force' ORDER BY t.byte_offset;");
                // Seconds since 1970 as a double, the form unix_time is compared in.
                double unix0 = (t0 - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // First batch: t0, at byte offset 0, 3 bytes long.
                Assert.Equal(new object[] { unix0, 0L, 3L }, stamps[0]);
                // Second batch: t0 + 1 s, starting at offset 3 right after the first batch, 2
                // bytes long.
                Assert.Equal(new object[] { unix0 + 1, 3L, 2L }, stamps[1]);
            }
        }

        [Fact]
        public void CompressingStreamsKeepsTheirBytes()
        {
            string path = NewPulPath();
            // 200 repeats of 9 characters make 1800 bytes of highly repetitive text, which zstd
            // shrinks.
            byte[] force1 = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("F=12.5kN;", 200)));
            // 900 more bytes, so both force batches together make 2700 bytes.
            byte[] force2 = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("F=12.6kN;", 100)));
            byte[] inclino = new byte[] { 7, 1, 200 };
            Record(path, force1, force2, inclino, DateTime.UtcNow,
                DbCompressionOptions.DeleteUncompressedIfCompressionWins | DbCompressionOptions.PurgeUnusedEntries);

            // Opened as the viewer does: copied into memory and recompressed there.
            using (var file = SqliteUtils.CreateConnectionFromFile(path, true))
            using (var memory = SqliteUtils.CreateConnectionFromMemory())
            {
                var chunks = Query(file, "SELECT s.name, c.compression, length(c.data) FROM stream_chunks c JOIN streams s USING (stream_id) ORDER BY s.name;");
                // Rows are ordered by name, so force comes first. inclino sitting at index 1 shows
                // that force is left as a single chunk, stored with the Zstd_9 code.
                Assert.Equal(new object[] { "force", (long)DbCompressionOptions.Zstd_9 }, chunks[0].Take(2));
                // The compressed force chunk is smaller than the 2700 raw bytes.
                Assert.True((long)chunks[0][2] < force1.Length + force2.Length);
                // 3 random bytes don't compress, so they stay uncompressed.
                Assert.Equal(new object[] { "inclino", 0L, 3L }, chunks[1]);

                // The whole file database is copied into the in-memory connection before
                // recompressing.
                file.BackupDatabase(memory);
                var streams = new DbByteStreams(memory);
                streams.CreateTablesIfMissing(transaction: null);
                streams.CompressAllStreams(DbCompressionOptions.ZstandardMax, transaction: null);

                // Recompression keeps force as force1 followed by force2.
                Assert.Equal(force1.Concat(force2), StreamBytes(memory, "force"));
                Assert.Equal(inclino, StreamBytes(memory, "inclino"));
                Assert.All(Query(memory, "SELECT compression FROM stream_chunks;"), r => Assert.Equal((long)DbCompressionOptions.ZstandardMax, r[0]));
            }
        }

        [Fact]
        public void FilesAreInsertedFoundReadBackAndDeleted()
        {
            using (var connection = SqliteUtils.CreateConnectionFromMemory())
            {
                var files = new DbFiles(connection);
                files.CreateTableIfMissing(transaction: null);
                // Two JSON lines ending in CRLF, which must come back byte for byte.
                string json = "{\"force\":1.5}\r\n{\"force\":2.5}\r\n";
                int insertedId;
                using (var transaction = connection.BeginTransaction())
                {
                    // Both files are inserted in one transaction, the JSON with GZIP and the image
                    // uncompressed.
                    files.Insert("data.json", new MemoryStream(Encoding.UTF8.GetBytes(json)), DbCompressionOptions.GZIP, out insertedId, transaction);
                    files.Insert("en1991_biomech.image", new MemoryStream(new byte[] { 1, 2, 3 }), DbCompressionOptions.Uncompressed, out int imageId, transaction);
                    // Inside the same transaction the JSON is found, and the id found equals the
                    // one Insert returned.
                    Assert.True(files.Exists("data.json", true, out int fileId, transaction));
                    Assert.Equal(insertedId, fileId);
                    transaction.Commit();
                }

                string read = null;
                // Read hands the file's content to the callback as a stream, and the text is
                // captured in read.
                files.Read(insertedId, (Stream stream) => {
                    using (var sr = new StreamReader(stream)) read = sr.ReadToEnd();
                });
                Assert.Equal(json, read);

                // Deleting the image leaves data.json in place.
                files.Delete("en1991_biomech.image", true, null);
                Assert.False(files.Exists("en1991_biomech.image", true, out _));
                Assert.True(files.Exists("data.json", true, out _));
            }
        }

        [Fact]
        public void MetadataValuesAreSetAndRead()
        {
            string path = NewPulPath();
            var connection = SqliteUtils.CreateConnectionFromFile(path, false);
            using (var db = SharedDbTransaction.BeginOn(connection, true))
            {
                var metadata = new DbMetadata(db.Connection_Unlocked, "metadata");
                metadata.CreateTableIfMissing(db.CurrentTransaction_Unlocked);
                metadata.Set("name", "Oak 1", db.CurrentTransaction_Unlocked);
                metadata.Set("force_tara", 1.25, db.CurrentTransaction_Unlocked);
                metadata.Set("uniform", true, db.CurrentTransaction_Unlocked);
                // Setting "name" a second time replaces "Oak 1", so "Oak 2" is read back.
                metadata.Set("name", "Oak 2", db.CurrentTransaction_Unlocked);
                db.CommitWithoutRenewal_Unlocked();
            }

            using (var file = SqliteUtils.CreateConnectionFromFile(path, true))
            {
                var metadata = new DbMetadata(file, "metadata");
                Assert.Equal("Oak 2", metadata.GetString("name"));
                Assert.Equal(1.25, metadata.GetDouble("force_tara"));
                Assert.True(metadata.GetBoolean("uniform"));
                // A key that was never set reports false.
                Assert.False(metadata.ContainsKey("create_time"));
            }
        }

        [Fact]
        public void AMissingFileAnswersExistsFalse()
        {
            using (var connection = SqliteUtils.CreateConnectionFromMemory())
            {
                var files = new DbFiles(connection);
                files.CreateTableIfMissing(transaction: null);
                // Stored as "Data.json", with a capital D.
                files.Insert("Data.json", new MemoryStream(new byte[] { 1 }), DbCompressionOptions.Uncompressed, out int id, null);

                Assert.False(files.Exists("en1991_biomech.json", true, out _));
                // Delete of a name that is not there returns false.
                Assert.False(files.Delete("en1991_biomech.json", true, null));
                // With true, "data.json" does not match the stored "Data.json"; with false it
                // does, and the matching id is returned.
                Assert.False(files.Exists("data.json", true, out _));
                Assert.True(files.Exists("data.json", false, out int foundId));
                Assert.Equal(id, foundId);
            }
        }
    }
}
