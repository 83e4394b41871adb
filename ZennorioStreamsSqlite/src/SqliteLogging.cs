/*
 * Writes SQLite activity to the console for debugging, switched on once per process by an
 * environment variable. Each public logging method returns at once when logging is disabled.
 * Otherwise it writes under one static lock, so lines from different threads don't interleave. Log
 * expands a command's parameters into its text before printing. BeginLogFileSizeDelta returns a
 * using-scoped value that reads the main database file size on creation and prints the change on
 * disposal.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;

namespace Zennorio.Streams.Sqlite
{
    public static class SqliteLogging
    {
        public static bool IsEnabled { get; }

        static SqliteLogging()
        {
            // Read once in the static constructor, so changing the variable later in the process
            // has no effect.
            IsEnabled = GetIsLoggingEnabled();
            if (IsEnabled)
            {
                ConsoleWindow.Enable();
            }
        }

        private static readonly object syncLock = new object();

        private static readonly char[] NewLineChars = new char[2] { '\r', '\n' };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool GetIsLoggingEnabled()
        {
            string? envVar = Environment.GetEnvironmentVariable("ZENNORIO_SQLITE_DEBUGLOG");

            // Only the exact value 1, ignoring surrounding whitespace, enables logging: " 1 "
            // does, while "true" or "01" do not.
            return string.Equals(envVar?.Trim(), "1", StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Log(this SqliteCommand cmd)
        {
            if (!IsEnabled) return;

            if (cmd == null) throw new ArgumentNullException(nameof(cmd));

            // Parameter expansion runs outside the lock; only the console write is serialized.
            var boundString = GetBoundCommandText(cmd);
            lock (syncLock)
            {
                var transaction = cmd.Transaction;
                // Commands bound to a transaction get a "[T] " prefix.
                Console.WriteLine((transaction is null) ? boundString : ($"[T] {boundString}"));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void LogBeginTransaction()
        {
            if (!IsEnabled) return;

            lock (syncLock)
            {
                Console.WriteLine("SqliteConnection.BeginTransaction()");
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void LogCommit()
        {
            if (!IsEnabled) return;

            lock (syncLock)
            {
                Console.WriteLine("SqliteTransaction.Commit()");
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void LogRollback()
        {
            if (!IsEnabled) return;

            lock (syncLock)
            {
                Console.WriteLine("SqliteTransaction.Rollback()");
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LogFileSizeDeltaOnDispose BeginLogFileSizeDelta(SqliteConnection connection) => new LogFileSizeDeltaOnDispose(connection);

        /// <summary>
        /// A ref struct, so it can only live on the stack and is meant for a using block around a
        /// single operation, as the commit methods use it.
        /// </summary>
        public readonly ref struct LogFileSizeDeltaOnDispose : IDisposable
        {
            private readonly SqliteConnection connection;
            private readonly long oldSize;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal LogFileSizeDeltaOnDispose(SqliteConnection connection)
            {
                this.oldSize = 0;
                this.connection = connection ?? throw new ArgumentNullException(nameof(connection));

                // When logging is off, the file lookup is skipped here and in Dispose, oldSize
                // stays 0 and nothing is printed.
                if (!SqliteLogging.IsEnabled)
                {
                    oldSize = 0;
                    return;
                }

                lock (syncLock)
                {
                    oldSize = GetFileSize_Unlocked();
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Dispose()
            {
                if (!SqliteLogging.IsEnabled) return;

                lock (syncLock)
                {
                    long newSize = GetFileSize_Unlocked();
                    // For example, 4096 bytes before and 8192 after prints a delta of 4,096 B,
                    // with digit grouping from the current culture.
                    long delta = newSize - oldSize;
                    Console.WriteLine($"File size delta: {delta:N0} B");
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private long GetFileSize_Unlocked()
            {
                if (!SqliteLogging.IsEnabled) return 0;

                var filePath = SqliteLogging.GetDatabaseFile(connection);
                // A missing file reads as -1, and File.Exists returns false for a null path, so a
                // database name that isn't found also yields -1.
                if (!File.Exists(filePath)) return -1;
                return new FileInfo(filePath).Length;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetBoundCommandText(SqliteCommand cmd)
        {
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));

            var str = cmd.CommandText!;
            // Longest names are replaced first so that, with $id and $id2, replacing $id cannot
            // corrupt the $id2 placeholder. Replace matches every occurrence, including text
            // inside literals.
            foreach (var param in cmd.Parameters.Cast<SqliteParameter>().OrderByDescending(b => b.ParameterName.Length))
            {
                var paramName = param.ParameterName!;
                var paramValue = ToString(param.Value);
                str = str.Replace(paramName, paramValue);
            }
            // Splitting on CR and LF separately leaves empty entries for CRLF endings; those and
            // whitespace-only lines are dropped before rejoining with the platform newline.
            return string.Join(Environment.NewLine, str.Split(NewLineChars).Where(str => !string.IsNullOrWhiteSpace(str)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string ToString(object? value)
        {
            if (value == null)
            {
                return "NULL";
            }
            if (value is byte[] arr)
            {
                return $"byte[{arr.Length}]";
            }
            if (value is string str)
            {
                // Long strings are cut to 50 characters: a 60-character value keeps its first 47
                // characters and gains "...", then is quoted.
                if (str.Length > 50)
                {
                    str = str.Substring(0, 47) + "...";
                }
                return $"\"{str}\"";
            }
            // Other values are formatted with invariant culture, so 1.5 prints as 1.5 rather than
            // 1,5.
            return string.Format(CultureInfo.InvariantCulture, "{0}", value ?? "NULL");
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string? GetDatabaseFile(SqliteConnection connection, string? dbName = "main")
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA database_list;";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, dbName, StringComparison.Ordinal))
                        {
                            var path = reader.GetString(2);
                            return path;
                        }
                    }
                    return null;
                }
            }
        }
    }
}
