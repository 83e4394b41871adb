/*
 * Wraps one SQLite connection in a transaction that is renewed in place. BeginOn opens the first
 * transaction. Each commit-or-rollback-and-begin method ends the current transaction and at once
 * starts the next, so between calls the connection normally stays inside a transaction. Members
 * suffixed _Unlocked do no locking themselves, so callers are expected to hold SyncRoot around
 * them. Disposal releases the current transaction, and also the connection when ownsConnection was
 * passed as true.
 */
using Zennorio.SerialRecorder;
using Microsoft.Data.Sqlite;
using System;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// Manages a SQLite transaction on a shared connection that is typically used by a dedicated single thread.
    /// This class is not thread-safe and SyncRoot should be used instead to avoid multiple threads accessing the 
    /// database at the same time.
    /// </summary>
    public class SharedDbTransaction : DisposableBase
    {
        private readonly SqliteConnection connection;
        private readonly bool ownsConnection;
        private SqliteTransaction currentTransaction;

        /// <summary>
        /// Private, so instances come only from BeginOn, which begins the transaction before
        /// construction. When syncLock is null a private lock object is created instead.
        /// </summary>
        private SharedDbTransaction(SqliteConnection conn, bool ownsConn, SqliteTransaction initialTransaction, object? syncLock)
        {
            this.connection = conn ?? throw new ArgumentNullException(nameof(conn));
            this.ownsConnection = ownsConn;
            this.currentTransaction = initialTransaction ?? throw new ArgumentNullException(nameof(initialTransaction));
            this.SyncRoot = syncLock ?? new object();
        }

        public static SharedDbTransaction BeginOn(SqliteConnection connection, bool ownsConnection, object? syncLock = null)
        {
            Zennorio.Streams.Sqlite.SqliteLogging.LogBeginTransaction();
            // With a null connection no transaction is begun, and the constructor throws
            // ArgumentNullException for conn because conn is checked before the transaction; the
            // begin is still logged.
            return new SharedDbTransaction(conn: connection!, ownsConn: ownsConnection, initialTransaction: connection?.BeginTransaction(), syncLock);
        }

        /// <summary>
        /// If disposing the transaction throws, an owned connection is still disposed, any error
        /// from that is swallowed, and the original exception is rethrown.
        /// </summary>
        protected override void OnDispose()
        {
            try
            {
                currentTransaction.Dispose();
            }
            catch
            {
                try
                {
                    if (ownsConnection) connection.Dispose();
                }
                catch { }
                throw;
            }

            if (ownsConnection) connection.Dispose();
        }

        public SqliteConnection Connection_Unlocked => connection;
        public SqliteTransaction CurrentTransaction_Unlocked => currentTransaction;
        public object SyncRoot { get; }

        public void CommitAndBegin_Unlocked()
        {
            this.ThrowIfDisposed();

            SqliteLogging.LogCommit();
            using (SqliteLogging.BeginLogFileSizeDelta(connection))
            {
                currentTransaction.Commit();
            }

            currentTransaction.Dispose();

            SqliteLogging.LogBeginTransaction();
            currentTransaction = connection.BeginTransaction();
        }

        public void RollbackAndBegin_Unlocked()
        {
            this.ThrowIfDisposed();

            SqliteLogging.LogRollback();
            currentTransaction.Rollback();
            currentTransaction.Dispose();

            SqliteLogging.LogBeginTransaction();
            currentTransaction = connection.BeginTransaction();
        }

        /// <summary>
        /// Unlike CommitAndBegin_Unlocked, no new transaction is started, so the committed
        /// transaction stays current until disposal.
        /// </summary>
        public void CommitWithoutRenewal_Unlocked()
        {
            this.ThrowIfDisposed();

            SqliteLogging.LogCommit();
            using (SqliteLogging.BeginLogFileSizeDelta(connection))
            {
                currentTransaction.Commit();
            }
        }
    }
}
