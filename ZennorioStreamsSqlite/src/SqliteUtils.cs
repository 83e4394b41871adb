using Microsoft.Data.Sqlite;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// Values below 0x100 name one compression method. The two flags sit above them so they can be
    /// OR-ed with a method; for example, Zstd_9 | PurgeUnusedEntries is 0x201.
    /// </summary>
    public enum DbCompressionOptions
    {
        Uncompressed,
        Zstd_9,
        Fzst_Lines_c9_b8K,
        Fzst_MsgPack_c9_b8K,
        GZIP,
        ZstandardMax,

        // Flags of DbByteStreams.CompressAllStreams, above the compression method:
        DeleteUncompressedIfCompressionWins = 0x100,
        PurgeUnusedEntries = 0x200
    }

    public static class SqliteUtils
    {
        static SqliteUtils()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        public static SqliteConnection CreateConnectionFromFile(string filePath, bool readOnly)
        {
            // ReadWriteCreate creates the file if it is missing. Pooling is off, so disposing the
            // connection closes the file rather than returning it to a pool, and foreign key
            // constraints are enforced. The connection is returned open and the caller owns it.
            var connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = filePath,
                Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                ForeignKeys = true,
                Pooling = false
            };

            var connection = new SqliteConnection(connectionStringBuilder.ToString());
            connection.Open();

            return connection;
        }

        public static SqliteConnection CreateConnectionFromMemory()
        {
            // Each call gets a separate private in-memory database that disappears when this
            // connection closes.
            var connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                Mode = SqliteOpenMode.Memory,
                ForeignKeys = true,
                Pooling = false
            };

            var connection = new SqliteConnection(connectionStringBuilder.ToString());
            connection.Open();

            return connection;
        }

        /// <summary>
        /// Checks whether a given the sqlite connection instance is in the correct writability mode, and if
        /// in auto-commit mode (for debug builds only).
        /// </summary>
        /// <param name="conn">the sqlite connection to test</param>
        /// <param name="readOnly">whether the connection is expected to be in read-only or read/write mode</param>
        /// <exception cref="Exception">Thrown if test fails.</exception>
        [Conditional("DEBUG")]
#pragma warning disable IDE0051 // Remove unused private members
        static private void TestConnectionCreated_DebugOnly(SqliteConnection conn, bool readOnly)
#pragma warning restore IDE0051 // Remove unused private members
        {
            // Maps the flag to text for the error message; true means read-only.
            string ToWritability(bool t) => t ? "read-only" : "read/write";

            var isReadOnly = IsReadOnly(conn);
            if (isReadOnly != readOnly)
            {
                throw new Exception($"Invalid sqlite database writability! (expected: {ToWritability(readOnly)}; actual: {ToWritability(isReadOnly)})");
            }

            // Auto-commit is on only while no transaction is open, so a freshly created connection
            // must not already be inside one.
            if (!IsAutoCommit(conn))
            {
                throw new Exception($"The sqlite database connection is not in autocommit mode!");
            }
        }

        public static bool IsReadOnly(SqliteConnection connection, string dbName = "main")
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (string.IsNullOrEmpty(dbName)) throw new ArgumentException("Invalid database name!");

            // The native call returns 1 for read-only, 0 for read/write and -1 when no database on
            // the connection has that name.
            int cRes = raw.sqlite3_db_readonly(connection.Handle, dbName);
            if (cRes == -1)
            {
                throw new ArgumentException($"Database \"{dbName}\" not found!");
            }

            return cRes == 1;
        }

        public static bool IsAutoCommit(SqliteConnection connection)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            // Returns false while a transaction is open, for example while a SharedDbTransaction
            // holds the connection.
            int cRes = raw.sqlite3_get_autocommit(connection.Handle);
            return (cRes != 0);
        }

        public static string GetNativeSqliteVersion()
        {
            return raw.sqlite3_libversion().utf8_to_string();
        }

        public static void SaveToUnlockedFile(SqliteConnection connection, string unlockedFilePath, string dbName = "main")
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (string.IsNullOrEmpty(dbName)) throw new ArgumentException("Invalid database name!");

            // VACUUM INTO refuses to write over an existing non-empty file, so any old copy is
            // deleted first. The path goes in as a parameter, while the schema name must be
            // spliced in as a quoted identifier.
            if (File.Exists(unlockedFilePath))
            {
                File.Delete(unlockedFilePath);
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = $"VACUUM {QuoteIdentifier(dbName)} INTO $file;";
                cmd.Parameters.AddWithValue("$file", unlockedFilePath);
                SqliteLogging.Log(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        public static void Compact(SqliteConnection connection, string dbName = "main")
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (string.IsNullOrEmpty(dbName)) throw new ArgumentException("Invalid database name!");

            using (var cmd = connection.CreateCommand())
            {
                // SQLite rejects VACUUM inside an open transaction, so this needs a connection in
                // auto-commit mode.
                cmd.CommandText = $"VACUUM {QuoteIdentifier(dbName)};";
                SqliteLogging.Log(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        public static int GetLastInsertRowId(SqliteConnection connection, SqliteTransaction? transaction = null)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            using (var cmd = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command's Transaction to match the connection's
                // open transaction, so callers inside one must pass it. last_insert_rowid is
                // tracked per connection and gives 0 when nothing has been inserted.
                cmd.Transaction = transaction;
                cmd.CommandText = "SELECT last_insert_rowid();";

                SqliteLogging.Log(cmd);
                object result = cmd.ExecuteScalar() ?? throw new FormatException("null returned from \"last_insert_rowid()\" sqlite call!");
                long insertRowId = (long)result;
                return (int)insertRowId;
            }
        }

        public static string[] GetTableNames(SqliteConnection connection, string dbName = "main")
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            using (var cmd = connection.CreateCommand())
            {
                // Only rows of type 'table' are selected, so views and indexes are skipped.
                // Internal tables such as sqlite_sequence are included when present.
                cmd.CommandText = $"SELECT tbl_name FROM {QuoteIdentifier(dbName)}.sqlite_schema WHERE type='table';";
                SqliteLogging.Log(cmd);
                using (var reader = cmd.ExecuteReader())
                {
                    var list = new List<string>();
                    while (reader.Read())
                    {
                        var tbl = reader.GetString(0);
                        list.Add(tbl);
                    }
                    return list.ToArray();
                }
            }
        }

        public static string[] GetDatabaseNames(SqliteConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA database_list;";
                SqliteLogging.Log(cmd);
                using (var reader = cmd.ExecuteReader())
                {
                    var list = new List<string>();
                    while (reader.Read())
                    {
                        var db = reader.GetString(1);
                        list.Add(db);
                    }
                    return list.ToArray();
                }
            }
        }

        public static int GetLastAutoIncrementPrimaryKey(SqliteConnection connection, string tableName, SqliteTransaction? transaction = null)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // sqlite_sequence has one row per AUTOINCREMENT table, holding the largest key
                // issued so far.
                cmd.CommandText = "SELECT seq FROM sqlite_sequence WHERE name = $name;";
                cmd.Parameters.AddWithValue("$name", tableName);

                SqliteLogging.Log(cmd);

                object? result;
                try
                {
                    result = cmd.ExecuteScalar();
                }
                catch (SqliteException ex) when ((ex.Message?.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) ?? -1) != -1)
                {
                    // The table does not exist - that is OK since we cannot know whether there has ever been any write
                    result = null;
                }

                // A missing sqlite_sequence table and a missing row for tableName both end here as
                // 0. If keys 1 to 5 were ever issued, 5 is returned even when those rows were
                // later deleted.
                if (result == null)
                {
                    // If no auto-increment primary keys exist in the table, NULL will be returned
                    return 0;
                }

                long insertRowId = (long)result;
                return (int)insertRowId;
            }
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any inner ones, so my"db becomes "my""db";
        /// null becomes an empty quoted name.
        /// </summary>
        private static string QuoteIdentifier(string? name) => "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
