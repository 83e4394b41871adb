using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// Named files in the "files" table. Each row keeps the compression method its data was stored with.
    /// </summary>
    public class DbFiles
    {
        private readonly SqliteConnection connection;

        public DbFiles(SqliteConnection conn)
        {
            this.connection = conn ?? throw new ArgumentNullException(nameof(conn));
        }

        public void CreateTableIfMissing(SqliteTransaction transaction = null)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = @"
-- named files, (optionally) compressed
CREATE TABLE IF NOT EXISTS ""files"" (
    ""file_id""     INTEGER NOT NULL,
    ""name""        TEXT NOT NULL UNIQUE,
    ""compression"" INTEGER NOT NULL,
    ""data""        BLOB NOT NULL,
    PRIMARY KEY(""file_id"" AUTOINCREMENT)
) STRICT;
";
                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Without <paramref name="caseSensitive"/>, ASCII letters are compared ignoring case.
        /// </summary>
        public bool Exists(string name, bool caseSensitive, out int fileId, SqliteTransaction transaction = null)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                // Only the fixed COLLATE clause is spliced into the text; the name itself is bound
                // as a parameter. NOCASE folds ASCII letters only.
                command.CommandText = @$"
                SELECT file_id FROM files
                WHERE name = $name {(caseSensitive ? "" : "COLLATE NOCASE")}
                ORDER BY file_id ASC LIMIT 1;
                ";
                command.Parameters.AddWithValue("$name", name);

                SqliteLogging.Log(command);
                object result = command.ExecuteScalar();
                // SQLite returns INTEGER values as long.
                fileId = (result == null) ? 0 : (int)(long)result;
                return result != null;
            }
        }

        /// <returns>True if a file was deleted.</returns>
        public bool Delete(int fileId, SqliteTransaction transaction = null)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = "DELETE FROM files WHERE file_id = $file_id;";
                command.Parameters.AddWithValue("$file_id", fileId);

                SqliteLogging.Log(command);
                // file_id is the primary key, so at most one row is deleted.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <returns>True if a file was deleted; a missing file is no error.</returns>
        public bool Delete(string name, bool caseSensitive, SqliteTransaction transaction = null)
        {
            // The lookup and the delete are separate statements. Pass a transaction to keep them
            // together.
            if (!Exists(name, caseSensitive, out int fileId, transaction))
            {
                return false;
            }
            return Delete(fileId, transaction);
        }

        /// <summary>
        /// Stores <paramref name="data"/> from its current position to its end.
        /// </summary>
        public void Insert(string name, Stream data, DbCompressionOptions compression, out int fileId, SqliteTransaction transaction = null)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (data == null) throw new ArgumentNullException(nameof(data));

            byte[] bytes;
            using (var memStream = new MemoryStream())
            {
                // The source stream is left at its end.
                data.CopyTo(memStream);
                bytes = memStream.ToArray();
            }
            // Only the method byte is stored. Flag bits in compression have no effect here.
            var method = DbCompression.GetMethod(compression);

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = @"
                INSERT INTO files (name, compression, data)
                VALUES ($name, $compression, $data);
                ";
                command.Parameters.AddWithValue("$name", name);
                command.Parameters.AddWithValue("$compression", (int)method);
                // An unsupported method throws here, before the insert runs, so no row is written.
                command.Parameters.AddWithValue("$data", DbCompression.Compress(bytes, method));

                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
            fileId = SqliteUtils.GetLastInsertRowId(connection, transaction);
        }

        /// <summary>
        /// Hands the decompressed content to <paramref name="reader"/> as a stream that knows its length.
        /// </summary>
        public void Read(int fileId, Action<Stream> reader, SqliteTransaction transaction = null)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            byte[] bytes;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = "SELECT compression, data FROM files WHERE file_id = $file_id;";
                command.Parameters.AddWithValue("$file_id", fileId);

                SqliteLogging.Log(command);
                using (SqliteDataReader dataReader = command.ExecuteReader())
                {
                    if (!dataReader.Read())
                    {
                        // A missing id throws rather than calling reader.
                        throw new FileNotFoundException($"File not found! (file_id: {fileId})");
                    }
                    var method = (DbCompressionOptions)dataReader.GetInt32(0);
                    bytes = DbCompression.Decompress((byte[])dataReader.GetValue(1), method);
                }
            }

            // The stream is read-only and is disposed when reader returns, so reader must not keep
            // it.
            using (var stream = new MemoryStream(bytes, false))
            {
                reader(stream);
            }
        }
    }
}
