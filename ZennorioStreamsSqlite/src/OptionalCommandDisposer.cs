/*
 * Wraps a SqliteCommand for use in a using statement, either reusing a command the caller passes
 * in or creating a temporary one from the connection. CreateOrReset clears a passed command's
 * parameters so earlier bindings don't carry over, attaches the given transaction in both cases
 * and records who owns the command; Dispose disposes it only when this wrapper created it.
 */
using Microsoft.Data.Sqlite;
using System;

namespace Zennorio.Streams.Sqlite
{
    internal readonly ref struct OptionalCommandDisposer : IDisposable
    {
        private readonly bool disposeCommand;

        private OptionalCommandDisposer(SqliteCommand cmd, bool disposeCommand)
        {
            Command = cmd ?? throw new ArgumentNullException(nameof(cmd));
            this.disposeCommand = disposeCommand;
        }

        internal static OptionalCommandDisposer CreateOrReset(SqliteCommand command, SqliteTransaction transaction,
            SqliteConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            bool disposeCommand = (command == null);
            if (disposeCommand)
            {
                command = connection.CreateCommand();
            }
            else
            {
                command.Parameters.Clear();
            }
            command.Transaction = transaction;
            return new OptionalCommandDisposer(command, disposeCommand);
        }

        internal SqliteCommand Command { get; }

        internal string CommandText
        {
            get => Command.CommandText;
            set => Command.CommandText = value;
        }

        internal void AddParameter(string parameterName, object value)
        {
            Command.Parameters.AddWithValue(parameterName, value);
        }

        public void Dispose()
        {
            if (disposeCommand)
            {
                Command.Dispose();
            }
        }
    }
}
