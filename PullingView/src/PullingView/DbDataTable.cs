/*
 * Buffers JSON objects in a SQLite table named data, storing each inserted batch as one JSON-lines
 * text row. MoveAllToFile later joins all rows in insertion order into a single named file stored
 * through DbFiles, overwriting any file with that name, and then empties the table. Every method
 * takes an optional transaction so these steps can commit or roll back together. The public static
 * SaveAsFile writes a JArray straight into such a file without using the table.
 */
using Zennorio.Streams.Sqlite;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace PullingView
{
    public class DbDataTable
    {
        /// <summary>
        /// Used by every command; this class never opens, closes or disposes it, so its lifetime
        /// belongs to the caller.
        /// </summary>
        private readonly SqliteConnection connection;

        public DbDataTable(SqliteConnection conn)
        {
            this.connection = conn ?? throw new ArgumentNullException(nameof(conn));
        }

        /// <summary>
        /// IF NOT EXISTS makes repeat calls no-ops. STRICT makes SQLite reject values of the wrong
        /// column type, and AUTOINCREMENT keeps ids rising, so ordering by data_item_id gives
        /// insertion order.
        /// </summary>
        public void CreateTableIfMissing(SqliteTransaction transaction = null)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = @"
-- the items of the previous ""data"" json array
CREATE TABLE IF NOT EXISTS ""data"" (
    ""data_item_id"" INTEGER NOT NULL,
    ""data_item""    TEXT NOT NULL,
    PRIMARY KEY(""data_item_id"" AUTOINCREMENT)
) STRICT;
";
                cmd.Log();
                cmd.ExecuteNonQuery();
            }
        }

        /// <param name="list">
        /// the data blob that is still read from the Serial Collect process and not
        /// yet written to an actual file
        /// </param>
        /// <exception cref="IOException"></exception>
        public void AddDatapoints(IReadOnlyList<JObject> list, SqliteTransaction transaction = null)
        {
            if (list == null || list.Count == 0)
            {
                return;
            }
            // Null and empty objects are dropped, so a batch made only of them serializes to an
            // empty string and inserts nothing.
            JToken[] jTokens = list.Where(obj => obj?.Count > 0).ToArray();
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            {
                WriteJsonLinesTo(sw, jTokens, false);
            }
            // Each object becomes one compact line ending in CRLF, so two objects give
            // "{...}\r\n{...}\r\n" and stored blobs can be joined later without adding separators.
            string data_item = sb.ToString();
            if (string.IsNullOrWhiteSpace(data_item))
            {
                return;
            }
            SqliteCommand cmd = connection.CreateCommand();
            {
                try
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"
                INSERT INTO data (""data_item"")
                VALUES ($data_item);
                ";
                    cmd.Parameters.AddWithValue("$data_item", data_item);
                    cmd.Log();
                    int insertedCount = cmd.ExecuteNonQuery();
                    // Exactly one row must be added; any other count is reported as an
                    // IOException.
                    if (insertedCount != 1)
                    {
                        throw new IOException($"Expected to insert 1 row, but found {insertedCount} rows modified instead!");
                    }
                }
                finally
                {
                    cmd?.Dispose();
                }
            }
        }

        /// <summary>
        /// Lazily yields the blobs in id order; the command and reader stay open until the
        /// enumeration finishes or is disposed.
        /// </summary>
        private IEnumerable<string> ReadAllBlobs(SqliteTransaction transaction)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = @"
                SELECT data_item FROM data
                ORDER BY data_item_id ASC;
                ";
                cmd.Log();
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string jsnLinesFileContent = reader.GetString(0);
                        yield return jsnLinesFileContent;
                    }
                }
            }
        }

        public void Clear(SqliteTransaction transaction = null)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = $"DELETE FROM data;";
                cmd.Log();
                cmd.ExecuteNonQuery();
            }
        }

        private bool IsEmpty(SqliteTransaction transaction = null)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "SELECT EXISTS (SELECT 1 FROM data);";
                cmd.Log();
                object obj = cmd.ExecuteScalar();
                if (obj == null)
                {
                    throw new Exception("Unexpected null result from sqlite!");
                }
                // EXISTS yields the integer 0 or 1, which the provider returns as a long; 0 means
                // the table has no rows.
                return ((long)obj) == 0;
            }
        }

        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="IOException"></exception>
        public static void SaveAsFile(SqliteConnection connection, JArray data, string fileNameAndExt,
            bool caseSensitive, bool overwrite, out int file_id, SqliteTransaction transaction = null,
            bool compress = true)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // Each array element becomes one line, whether or not it is an object.
            JToken[] jTokens = data.ToArray();
            using (MemoryStream dataStream = new MemoryStream())
            {
                // The writer is disposed to flush its text into the stream before saving, while
                // leaveOpen keeps the MemoryStream readable afterwards.
                using (StreamWriter sw = Util.CreateStreamWriter(dataStream, leaveOpen: true/*it is closed by the MemoryStream using() block*/))
                {
                    WriteJsonLinesTo(sw, jTokens, true);
                }
                SaveAsFile(connection, dataStream, fileNameAndExt, caseSensitive, overwrite, out file_id, transaction, compress);
            }
        }

        private static void WriteJsonLinesTo(TextWriter textWriter, IEnumerable<JToken> tokens, bool leaveOpen)
        {
            using (JsonTextWriter jw = new JsonTextWriter(textWriter))
            {
                jw.Formatting = Formatting.None; // produce a compact json representation
                foreach (JToken obj in tokens)
                {
                    obj.WriteTo(jw);
                    // Flushing first pushes the JSON writer's buffered output into textWriter, so
                    // the CRLF lands after the token rather than before it.
                    jw.Flush();
                    textWriter.Write("\r\n");
                }
            }
        }

        /// <exception cref="IOException"></exception>
        private static void SaveAsFile(SqliteConnection connection, Stream dataStream, string fileNameAndExt,
            bool caseSensitive, bool overwrite, out int file_id, SqliteTransaction transaction,
            bool compress)
        {
            Zennorio.Streams.Sqlite.DbFiles files = new DbFiles(connection);
            files.CreateTableIfMissing(transaction);
            // The name lookup follows caseSensitive. With overwrite the old file is deleted first,
            // because inserting a name that already exists fails. Without overwrite an IOException
            // is thrown and nothing is written.
            if (files.Exists(fileNameAndExt, caseSensitive, out int existingFileId, transaction))
            {
                if (overwrite)
                {
                    // the simplest solution is to delete... otherwise an insert of an exisiting file name will fail.
                    files.Delete(existingFileId, transaction);
                }
                else
                {
                    throw new IOException($"File \"{fileNameAndExt}\" already exists! (file_id: {existingFileId})");
                }
            }
            // Writing left the position at the end, so the stream is rewound and Insert reads the
            // content from its start.
            dataStream.Position = 0;
            DbCompressionOptions compression = compress ? DbCompressionOptions.GZIP : DbCompressionOptions.Uncompressed;
            files.Insert(fileNameAndExt, dataStream, compression, out file_id, transaction);
        }

        public void MoveAllToFile(string fileNameAndExt, bool caseSensitive,
            SqliteTransaction transaction = null, bool compress = true)
        {
            // With an empty table no file is created and no existing file is overwritten.
            if (IsEmpty(transaction))
            {
                return;
            }
            using (MemoryStream dataStream = new MemoryStream())
            {
                using (StreamWriter sw = Util.CreateStreamWriter(dataStream, leaveOpen: true/*it is closed by the MemoryStream using() block*/))
                {
                    foreach (string jsnLinesFileContent in ReadAllBlobs(transaction))
                    {
                        // Each blob already ends in CRLF, so plain concatenation keeps one JSON
                        // object per line.
                        sw.Write(jsnLinesFileContent); // this is a blob that can be written directly into a db!
                    }
                }
                SaveAsFile(connection, dataStream, fileNameAndExt, caseSensitive, true, out int _, transaction, compress);
                // Rows are deleted only after the file has been stored, so a failing save leaves
                // them in the table; passing the same transaction commits both steps together.
                Clear(transaction);
            }
        }
    }
}
