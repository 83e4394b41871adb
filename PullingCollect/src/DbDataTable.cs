/*
 * Stores JSON objects in a SQLite table named data, where each row holds one batch as JSON lines.
 * AddDatapoints writes the non-empty objects one per line, each ended by CRLF, into a single new
 * row. MoveAllToFile joins all rows in insertion order into one stream, saves it through DbFiles,
 * overwriting any file of that name and optionally GZIP-compressed, and then deletes the rows.
 * Each method takes an optional transaction so that callers can group table creation, inserts and
 * the move.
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

namespace PullingCollect
{
    public class DbDataTable
    {
        private readonly SqliteConnection connection;

        public DbDataTable(SqliteConnection conn)
        {
            connection = conn ?? throw new ArgumentNullException(nameof(conn));
        }



        /// <summary>
        /// STRICT makes SQLite enforce the declared column types, and IF NOT EXISTS makes repeated
        /// calls harmless.
        /// </summary>
        public void CreateTableIfMissing(SqliteTransaction transaction = null)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = @"
-- the items of the previous ""data"" json array
CREATE TABLE IF NOT EXISTS ""data"" (
    ""data_item_id"" INTEGER NOT NULL,
    ""data_item""    TEXT NOT NULL,
    PRIMARY KEY(""data_item_id"" AUTOINCREMENT)
) STRICT;
";

                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }

        public void AddDatapoints(IReadOnlyList<JObject> list, SqliteTransaction transaction = null)
        {
            // A null or empty list inserts nothing.
            if ((list?.Count ?? 0) == 0) return;

            StringBuilder json = new StringBuilder();
            using (StringWriter stringWriter = new StringWriter(json))
            {
                // Null and empty objects are dropped; if none remain, the content is empty and the
                // method returns without inserting a row.
                var nonEmptyObj = list.Where(obj => obj?.Count > 0).ToArray();

                WriteJsonLinesTo(stringWriter, nonEmptyObj, false);
            }

            string newDataItemContent = json.ToString();

            if (String.IsNullOrWhiteSpace(newDataItemContent))
            {
                return;
            }

            var command = connection.CreateCommand();
            try
            {
                command.Transaction = transaction;

                command.CommandText = @"
                INSERT INTO data (""data_item"")
                VALUES ($data_item);
                ";

                command.Parameters.AddWithValue("$data_item", newDataItemContent);

                SqliteLogging.Log(command);
                int rowsInserted = command.ExecuteNonQuery();
                // A single-row VALUES insert must change exactly one row; any other count raises
                // IOException.
                if (rowsInserted != 1)
                {
                    throw new IOException($"Expected to insert 1 row, but found {rowsInserted} rows modified instead!");
                }
            }
            finally
            {
                command?.Dispose();
            }
        }

        /// <summary>
        /// Lazy: the command and reader stay open while the caller enumerates, yielding rows one at
        /// a time in id order.
        /// </summary>
        private IEnumerable<string> ReadAllBlobs(SqliteTransaction transaction)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = @"
                SELECT data_item FROM data
                ORDER BY data_item_id ASC;
                ";

                SqliteLogging.Log(command);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string data = reader.GetString(0);
                        yield return data;
                    }
                }
            }
        }

        public void Clear(SqliteTransaction transaction = null)              // To delete all data from the table
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = @"DELETE FROM data;";

                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }

        private bool IsEmpty(SqliteTransaction transaction = null)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = "SELECT EXISTS (SELECT 1 FROM data);";

                SqliteLogging.Log(command);
                object res = command.ExecuteScalar();

                if (res == null) throw new Exception("Unexpected null result from sqlite!");

                // SELECT EXISTS returns 0 or 1 as a long, so 0 means the table has no rows.
                long resLong = (long)res;

                return resLong == 0;
            }
        }

        /// <summary>
        /// Serializes each array element as one JSON line in memory, then stores it as a file; with
        /// overwrite false, an existing name raises IOException.
        /// </summary>
        public static void SaveAsFile(SqliteConnection connection, JArray data, string fileNameAndExt, bool caseSensitive, bool overwrite, out int file_id, SqliteTransaction transaction = null, bool compress = true)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            using (var dataStream = new MemoryStream())
            {
                using (var writer = Util.CreateStreamWriter(dataStream, true))
                {
                    WriteJsonLinesTo(writer, data, true);
                }

                SaveAsFile(connection, dataStream, fileNameAndExt, caseSensitive, overwrite, out file_id, transaction, compress);
            }
        }

        /// <summary>
        /// Each token is written compactly and followed by CRLF, so every row ends with a line
        /// break and joined rows remain valid JSON lines. The flush pushes the token's text into
        /// textWriter before the separator is written there directly, keeping the two in order.
        /// </summary>
        private static void WriteJsonLinesTo(TextWriter textWriter, IEnumerable<JToken> tokens, bool leaveOpen)
        {
            using (JsonTextWriter writer = new JsonTextWriter(textWriter))
            {
                writer.Formatting = Formatting.None;

                foreach (var token in tokens)
                {
                    token.WriteTo(writer);
                    writer.Flush();
                    textWriter.Write("\r\n");
                }
            }
        }

        private static void SaveAsFile(SqliteConnection connection, Stream dataStream, string fileNameAndExt, bool caseSensitive, bool overwrite, out int file_id, SqliteTransaction transaction, bool compress)
        {
            var dbFiles = new DbFiles(connection);
            dbFiles.CreateTableIfMissing(transaction);

            bool exists = dbFiles.Exists(fileNameAndExt, caseSensitive, out int existingFileId, transaction);

            if (exists)
            {
                if (overwrite)
                {
                    dbFiles.Delete(existingFileId, transaction);
                }
                else
                {
                    throw new IOException($"File \"{fileNameAndExt}\" already exists! (file_id: {existingFileId})");
                }
            }

            // Rewinds the stream, which the writer left at its end, so Insert reads it from the
            // start.
            dataStream.Position = 0;
            var compOpt = compress ? DbCompressionOptions.GZIP : DbCompressionOptions.Uncompressed;
            dbFiles.Insert(fileNameAndExt, dataStream, compOpt, out file_id, transaction);
        }

        public void MoveAllToFile(string fileNameAndExt, bool caseSensitive, SqliteTransaction transaction = null, bool compress = true)
        {
            // An empty table returns early, so no empty file is created and no existing file is
            // overwritten.
            if (IsEmpty(transaction))
            {
                return;
            }

            using (var dataStream = new MemoryStream())
            {
                using (var writer = Util.CreateStreamWriter(dataStream, true))
                {
                    foreach (var blob in ReadAllBlobs(transaction))
                    {
                        writer.Write(blob);
                    }
                }

                SaveAsFile(connection, dataStream, fileNameAndExt, caseSensitive, true, out int file_id, transaction, compress);
                // Rows are cleared only after the save succeeds, in the same transaction when one
                // is given, so a failed save throws and leaves the rows in place.
                Clear(transaction);
            }
        }
    }
}
