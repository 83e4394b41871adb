/*
 * Keeps string key-value pairs in one SQLite table on a caller-supplied connection, with typed
 * accessors layered on top. CreateTableIfMissing has to run before the other methods so that the
 * table exists. The typed getters and setters convert values through invariant-culture text and
 * then call GetString or the string Set, so every value is stored as TEXT. Each method takes an
 * optional transaction and attaches it to its command, and each statement is passed to
 * SqliteLogging.Log before it runs.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace Zennorio.Streams.Sqlite
{
    public class DbMetadata
    {
        private readonly SqliteConnection connection;
        private readonly string tableName;
        /// <summary>
        /// Table name as a double-quoted SQL identifier, ready to splice into command text. Table
        /// names cannot be bound as parameters, so quoting is the only guard around the name.
        /// </summary>
        private readonly string quotedTableName;

        /// <summary>
        /// The table name is checked before the connection, so an empty name throws
        /// ArgumentException even when conn is also null.
        /// </summary>
        public DbMetadata(SqliteConnection conn, string tableName = "metadata")
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException("Invalid table name!");
            }
            this.connection = conn ?? throw new ArgumentNullException(nameof(conn));
            this.tableName = tableName;
            // Inner double quotes are doubled, so a name like my"t becomes "my""t".
            this.quotedTableName = "\"" + tableName.Replace("\"", "\"\"") + "\"";
        }

        public void CreateTableIfMissing(SqliteTransaction transaction = null)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
                // transaction unless that transaction is set on the command. Each method here does
                // this, and null means no transaction.
                command.Transaction = transaction;

                // STRICT makes SQLite reject non-text values in these TEXT columns. The primary
                // key makes each key unique, and the upsert in Set and the duplicate-free export
                // in ToDictionary both depend on that.
                command.CommandText = @$"
-- (string, string) key-value pairs
CREATE TABLE IF NOT EXISTS {this.quotedTableName} (
    ""key""   TEXT NOT NULL,
    ""value"" TEXT NOT NULL,
    PRIMARY KEY(""key"")
) STRICT;
";
                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null if key is not found.
        /// 
        /// Throws an exception if the value is not a string
        /// (numbers, booleans,  blobs are not implicitly converted to a string, see <a
        /// href="https://www.sqlite.org/c3ref/value_text.html">sqlite3_value_text</a>,
        /// but note that ADO.NET use <code>double</code> for <code>FLOAT</code>, <code>long</code> for
        /// <code>INTEGER</code>,, and <code>byte[]</code> for <code>BLOB</code>).
        /// </summary>
        /// <param name="key"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public string GetString(string key, SqliteTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Invalid key!");
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = @$"
                SELECT value FROM {this.quotedTableName}
                WHERE key = $key;
                ";
                command.Parameters.AddWithValue("$key", key);

                SqliteLogging.Log(command);
                // ExecuteScalar returns null when no row matches, so a missing key yields null
                // rather than an exception.
                object result = command.ExecuteScalar();
                // A null result casts to a null string. Any non-string value would make this cast
                // throw InvalidCastException.
                return (string)result;
            }
        }

        public bool ContainsKey(string key, SqliteTransaction transaction = null)
        {
            if (key is null)
            {
                // Only null is short-circuited here. An empty key still reaches GetString, which
                // throws ArgumentException.
                return false;
            }
            return this.GetString(key, transaction) != null;
        }

        /// <summary>
        /// Insert or replace a key and its value (strings only).
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="transaction"></param>
        /// <exception cref="System.IO.IOException">If the operation failed</exception>
        public void Set(string key, string value, SqliteTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Invalid key!");
            }
            if (value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                // Upsert: a new key is inserted, and an existing key has only its value replaced
                // with the incoming one (excluded.value). SQLite reports one changed row in both
                // cases.
                command.CommandText = @$"
                INSERT INTO {this.quotedTableName} (""key"", ""value"")
                VALUES ($key, $value)
                ON CONFLICT (""key"") DO UPDATE SET
                    value=excluded.value;
                ";
                command.Parameters.AddWithValue("$key", key);
                command.Parameters.AddWithValue("$value", value);

                SqliteLogging.Log(command);
                int rows = command.ExecuteNonQuery();
                // Any count other than one means the write did not land as a single insert or
                // update, so it is reported as an IOException.
                if (rows != 1)
                {
                    throw new System.IO.IOException($"Expected to modify 1 row, but found {rows} rows modified instead!");
                }
            }
        }

        /// <summary>
        /// Deletes the key and its value
        /// </summary>
        /// <param name="key"></param>
        /// <param name="transaction"></param>
        /// <returns>True if a rows was actually deleted (you deleted an existing key), or false if no rows were
        /// actually deleted (you targeted a non-existing key).</returns>
        /// <exception cref="ArgumentException">If key is invalud</exception>
        public bool Delete(string key, SqliteTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Invalid key!");
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = @$"
                DELETE FROM {this.quotedTableName}
                WHERE key = $key;
                ";
                command.Parameters.AddWithValue("$key", key);

                SqliteLogging.Log(command);
                int rows = command.ExecuteNonQuery();
                // The key is the primary key, so rows is 0 for an absent key and 1 for a present
                // one.
                return rows > 0;
            }
        }

        // Convenience methods:

        /// <summary>
        /// Returns null if the key is not found or the value cannot be parsed as an integer using
        /// InvariantCulture.
        /// 
        /// Throws an exception if the stored value is not a string.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="transaction"></param>
        public int? GetInt32(string key, SqliteTransaction transaction = null)
        {
            string result = this.GetString(key, transaction);
            // A missing key gives null, and TryParse(null) fails, so that case also returns null.
            // NumberStyles.Integer allows a sign and surrounding whitespace: " -42" gives -42,
            // while "4.5" or "1,000" give null.
            if (!int.TryParse(result, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int val))
            {
                return null;
            }
            return val;
        }
        public void Set(string key, int value, SqliteTransaction transaction = null)
        {
            // Invariant culture keeps the text free of locale-specific signs, so GetInt32 can
            // parse it back: -7 is stored as "-7".
            string text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            this.Set(key, text, transaction);
        }
        public double? GetDouble(string key, SqliteTransaction transaction = null)
        {
            string result = this.GetString(key, transaction);
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separators: "1e3" gives 1000, and "1,000.5" gives null.
            if (!double.TryParse(result, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double val))
            {
                return null;
            }
            return val;
        }
        public void Set(string key, double value, SqliteTransaction transaction = null)
        {
            // G17 round-trips any 64-bit double.
            string text = value.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
            this.Set(key, text, transaction);
        }
        public float? GetSingle(string key, SqliteTransaction transaction = null)
        {
            string result = this.GetString(key, transaction);
            // Parses with the same rules as GetDouble but into a 32-bit float. Text written by
            // Set(double) may therefore lose precision when it is read here.
            if (!float.TryParse(result, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float val))
            {
                return null;
            }
            return val;
        }
        public void Set(string key, float value, SqliteTransaction transaction = null)
        {
            // Only 32 bit floats (single precision), so the float must round-trip within 9 digits.
            string text = value.ToString("G9", System.Globalization.CultureInfo.InvariantCulture);
            this.Set(key, text, transaction);
        }

        public bool? GetBoolean(string key, SqliteTransaction transaction = null)
        {
            // Only the exact lowercase texts written by Set(bool) are recognised. "True", "1" or a
            // missing key all give null.
            string result = this.GetString(key, transaction);
            // Case sensitive:
            if (string.Equals(result, "true", StringComparison.Ordinal))
            {
                return true;
            }
            else if (string.Equals(result, "false", StringComparison.Ordinal))
            {
                return false;
            }
            else
            {
                return null;
            }
        }
        public void Set(string key, bool value, SqliteTransaction transaction = null)
        {
            // Lowercase literals match the ordinal comparisons in GetBoolean, so stored flags
            // round-trip.
            string text = value ? "true" : "false";
            this.Set(key, text, transaction);
        }

        // Export

        public Dictionary<string, string> ToDictionary(SqliteTransaction transaction = null)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                // There is no ORDER BY, so rows come in whatever order SQLite returns them.
                command.CommandText = @$"SELECT key, value FROM {this.quotedTableName};";

                SqliteLogging.Log(command);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Ordinal comparison matches SQLite's default binary text comparison. Keys
                    // that are distinct under the primary key stay distinct here, so Add below
                    // does not meet a duplicate.
                    var dict = new Dictionary<string, string>(StringComparer.Ordinal);
                    while (reader.Read())
                    {
                        // GetString on each column relies on the STRICT TEXT NOT NULL columns,
                        // which rule out nulls and other types.
                        string key = reader.GetString(0);
                        string val = reader.GetString(1);
                        dict.Add(key, val);
                    }
                    return dict;
                }
            }

        }

        public List<KeyValuePair<string, string>> ToList(SqliteTransaction transaction = null)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                // Same query as ToDictionary. The list keeps SQLite's row order instead of hashing
                // the keys.
                command.CommandText = @$"SELECT key, value FROM {this.quotedTableName};";

                SqliteLogging.Log(command);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    var list = new List<KeyValuePair<string, string>>();
                    while (reader.Read())
                    {
                        string key = reader.GetString(0);
                        string val = reader.GetString(1);
                        list.Add(new KeyValuePair<string, string>(key, val));
                    }
                    return list;
                }
            }

        }

        public void Clear(SqliteTransaction transaction = null)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                // Removes every row but keeps the table, so the methods above can still be used
                // without calling CreateTableIfMissing again.
                command.CommandText = @$"DELETE FROM {this.quotedTableName};";

                SqliteLogging.Log(command);
                command.ExecuteNonQuery();
            }
        }
    }
}
