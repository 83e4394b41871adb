/*
 * Queues byte chunks for named streams on an unbounded channel and writes them into SQLite from
 * one dedicated low-priority thread, which does all database work synchronously. BeginWrite and
 * BeginWriteCopy stamp each chunk with a Unix time and enqueue it. The thread collects chunks into
 * a batch and appends the whole batch in one transaction, in arrival order, once MinCommitInterval
 * has passed since the batch's first chunk. All of the thread's database work runs under the
 * caller-supplied lock object, so every other user of the same connection must lock that object
 * too. BeginStop completes the channel; the thread then flushes the remaining chunks, optionally
 * compresses streams, disposes its command and sets the stopped event.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// A class that performs database related tasks in a background thread. AFAIK SQLite doesn't support asynchronous queries.
    /// This class uses a channel. Stream data is queued as it arrives and the background thread collects chunks
    /// for at least <see cref="MinCommitInterval"/>. A single transaction is then created that inserts all collected chunks
    /// in the order they arrived.
    /// </summary>
    public class BackgroundDbStreamWriter
    {
        /// <summary>
        /// Minimum wait, counted from the arrival of a batch's first chunk, before a commit is
        /// tried; zero makes every arriving chunk commit at once.
        /// </summary>
        public TimeSpan MinCommitInterval { get; }

        /// <summary>
        /// Carries the exception plus the file, member and line where it was reported; apart from
        /// argument checks in StartNew and the timeout check in WaitUntilStopped, failures are
        /// reported here rather than thrown.
        /// </summary>
        public event Action<(Exception exception, string file, string member, int lineNumber)> UnhandledException;

        /// <summary>
        /// Returns a value indicating whether the stop+compress process has finished.
        /// </summary>
        public bool HasStopped => hasStoppedWaitHandle.IsSet;

        /// <summary>
        /// Specifies whether all uncompress streams will be compressed once the background writer stops.
        /// </summary>
        public DbCompressionOptions CompressOnStop
        {
            // volatile isn't enough
            get { return (DbCompressionOptions)Interlocked.CompareExchange(ref _compressOnStop, 0, 0); }
            // Exchange stores atomically, and the getter's CompareExchange with 0 and 0 is an
            // atomic read that never changes the value, so the background thread sees the latest
            // setting when it reads it at stop.
            set { Interlocked.Exchange(ref _compressOnStop, (int)value); }
        }

        /// <summary>
        /// The returned writer already has its thread running, so the connection is shared from
        /// this point on and every other use of it must lock connectionSync.
        /// </summary>
        public static BackgroundDbStreamWriter StartNew(SqliteConnection connection, object connectionSync, TimeSpan minCommitInterval)
        {
            return new BackgroundDbStreamWriter(connection, connectionSync, minCommitInterval);
        }

        /// <summary>
        /// Unbounded, so TryWrite fails only after the channel has been completed; the background
        /// thread is its only reader.
        /// </summary>
        private readonly Channel<StreamChunk> channel;
        private readonly Thread backgroundThread;
        private readonly SqliteConnection dbConnection;
        private readonly object dbSync;
        private readonly object errorSync = new object();
        /// <summary>
        /// Set when the background thread ends, after a normal stop or after failed table setup.
        /// </summary>
        private readonly ManualResetEventSlim hasStoppedWaitHandle = new ManualResetEventSlim(false);
        /// <summary>
        /// Holds a DbCompressionOptions value as an int so Interlocked can read and write it.
        /// </summary>
        private int _compressOnStop;

        private BackgroundDbStreamWriter(SqliteConnection connection, object connectionSync, TimeSpan minCommitInterval)
        {
            // Zero is allowed and makes every chunk commit on arrival; only negative intervals are
            // rejected.
            if (minCommitInterval < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(minCommitInterval));
            dbConnection = connection ?? throw new ArgumentNullException(nameof(connection));
            dbSync = connectionSync ?? throw new ArgumentNullException(nameof(connectionSync));
            MinCommitInterval = minCommitInterval;

            var opts = new UnboundedChannelOptions { SingleReader = true, SingleWriter = true };
            channel = Channel.CreateUnbounded<StreamChunk>(opts);
            // IsBackground keeps this thread from holding the process open. It is started last
            // because BackgroundWork reads the fields assigned above.
            backgroundThread = new Thread(BackgroundWork) { IsBackground = true, Priority = ThreadPriority.Lowest };
            backgroundThread.Start();
        }

        /// <summary>
        /// Unless <paramref name="bytesUsedAfterwards"/> is true, it's expected that the caller will no longer use the specified array afterwards!
        /// </summary>
        public void BeginWrite(string stream_name, byte[] bytes, bool bytesUsedAfterwards,
            DateTime? timestamp = null)
        {
            // The default timestamp is the time of this call, not the later time of the database
            // write.
            if (timestamp == null)
                timestamp = DateTime.UtcNow;
            // Null or empty arrays are dropped without queuing anything or raising the event.
            if (bytes == null || bytes.Length == 0)
                return;
            try
            {
                // Without the copy, the queued chunk shares the caller's array, so a change made
                // before the background thread writes it would alter the stored data.
                byte[] bytesToUse = bytesUsedAfterwards ? Clone(bytes, 0, bytes.Length) : bytes;
                this.WriteOwnedBytes(stream_name, timestamp.Value, bytesToUse);
            }
            catch (Exception ex)
            {
                // Failures such as a null stream name, or a timestamp of Unspecified kind rejected
                // by UnixTimestamp, reach the caller only through UnhandledException.
                this.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// This methid does more work compared to <see cref="BeginWrite"/> though it allows the caller to use the specified byte array
        /// arbitrarily as well.
        /// </summary>
        public void BeginWriteCopy(string stream_name, byte[] buffer, int startIndex, int count,
            DateTime? timestamp = null)
        {
            if (timestamp == null)
                timestamp = DateTime.UtcNow;
            // Example: with a buffer of length 10, startIndex 8 and count 2 are accepted (8 + 2 =
            // 10), while count 3 gives 11 > 10 and the call does nothing.
            if (buffer == null || buffer.Length == 0 || startIndex < 0 || count <= 0 || (startIndex + count) > buffer.Length)
                return;
            try
            {
                // Only the requested range is copied, into a new array of exactly count bytes, so
                // the caller may reuse buffer at once.
                byte[] bytesToUse = Clone(buffer, startIndex, count);
                this.WriteOwnedBytes(stream_name, timestamp.Value, bytesToUse);
            }
            catch (Exception ex)
            {
                this.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Assumes the ownership of the specified byte array.
        /// </summary>
        private void WriteOwnedBytes(string stream_name, in DateTime timestamp, byte[] bytes)
        {
            if (stream_name == null)
                throw new ArgumentNullException(nameof(stream_name));
            var chunk = new StreamChunk(stream_name, new UnixTimestamp(timestamp).Value, bytes);
            // On an unbounded channel TryWrite returns false only after BeginStop has completed
            // the channel; the result is ignored, so a chunk written after that is not queued.
            channel.Writer.TryWrite(chunk);
        }

        private static byte[] Clone(byte[] buffer, int startIndex, int count)
        {
            byte[] bytesToUse = new byte[count];
            Buffer.BlockCopy(buffer, startIndex, bytesToUse, 0, count);
            return bytesToUse;
        }

        /// <summary>
        /// Notifies the background thread that no more requests are to follow. When the background thread finishes,
        /// <see cref="WaitUntilStopped"/> will return and <see cref="HasStopped"/> will return true.
        /// </summary>
        public void BeginStop()
        {
            try
            {
                // The reader still drains chunks already queued before WaitToReadAsync reports
                // false; a second call returns false without throwing.
                channel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                this.RaiseUnhandledException(ex);
            }
        }

        private void BackgroundWork()
        {
            // Caches each stream's database id and running byte count, keyed with the comparer
            // DbByteStreams uses; only this thread touches it, so it takes no lock.
            var infosByName = new Dictionary<string, StreamInfo>(DbByteStreams.StreamNameComparer);
            // The pending batch. It is kept across a failed commit so those chunks are retried.
            var transactionChunks = new List<StreamChunk>();

            var myReader = channel.Reader;
            var lastTransaction = DateTime.UtcNow;
            var dbStreams = new DbByteStreams(dbConnection);

            //Ensure database tables exist
            SqliteCommand transactionCommand = null;
            // Table setup and command creation run under dbSync like every other use of the shared
            // connection.
            lock (dbSync)
            {
                try
                {
                    transactionCommand = dbConnection.CreateCommand();
                    dbStreams.CreateTablesIfMissing();
                }
                catch (Exception ex)
                {
                    this.RaiseUnhandledException(ex);
                    transactionCommand?.Dispose();
                    transactionCommand = null;
                }
            }
            // If setup failed, the thread ends without reading the channel, and HasStopped becomes
            // true at once.
            if (transactionCommand == null)
            {
                MarkAsStopped();
                return;
            }

            try
            {
                // Blocks this thread on the asynchronous wait; it returns false only when the
                // channel is completed and empty, which ends the loop.
                while (myReader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
                {
                    // With a single reader, the item that WaitToReadAsync signalled is still there
                    // to read.
                    myReader.TryRead(out var item);
                    transactionChunks.Add(item);

                    var now = DateTime.UtcNow;
                    // The first chunk of a new batch starts the interval. After a failed commit
                    // the list is not cleared, Count stays above one, and the next arrival retries
                    // at once because the old start time is kept.
                    if (transactionChunks.Count == 1)
                    {
                        lastTransaction = now;
                    }

                    // The interval is only checked when a chunk arrives. With a 2 s interval,
                    // chunks at 0 s, 1 s and 2.5 s are committed together on the third arrival; a
                    // batch with no later arrival waits for the final flush.
                    if (now >= lastTransaction + MinCommitInterval)
                    {
                        lock (dbSync)
                        {
                            try
                            {
                                AppendStreamBytes_Unlocked(dbStreams, transactionChunks, infosByName, dbConnection, transactionCommand);
                                // Cleared only after a successful commit; if the append throws, the
                                // same chunks are retried by the next commit or the final flush below.
                                transactionChunks.Clear();
                            }
                            catch (Exception ex)
                            {
                                this.RaiseUnhandledException(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the loop ends reading, but the final flush and stop steps
                // below still run.
                this.RaiseUnhandledException(ex);
            }

            // The final flush runs even when the list is empty, which commits an empty
            // transaction.
            lock (dbSync)
            {
                try
                {
                    AppendStreamBytes_Unlocked(dbStreams, transactionChunks, infosByName, dbConnection, transactionCommand);
                }
                catch (Exception ex)
                {
                    this.RaiseUnhandledException(ex);
                }

                // compress everything on exit
                try
                {
                    // Read once here, so later changes to CompressOnStop have no effect.
                    var compress = CompressOnStop;
                    if (compress != DbCompressionOptions.Uncompressed)
                        dbStreams.CompressAllUncompressedStreams(compress);
                }
                catch (Exception ex)
                {
                    this.RaiseUnhandledException(ex);
                }

                try
                {
                    transactionCommand?.Dispose();
                    transactionCommand = null;
                }
                catch (Exception ex)
                {
                    this.RaiseUnhandledException(ex);
                }
            } // lock(dbSync)

            // Signalled only after the lock is released and every stop step is done, so waiters
            // see a finished writer.
            MarkAsStopped();
        }

        /// <summary>
        /// Both callers hold dbSync around this call. On any failure it rolls back the transaction
        /// and restores the in-memory cache before rethrowing, so the caller keeps the batch for a
        /// retry.
        /// </summary>
        private static void AppendStreamBytes_Unlocked(DbByteStreams dbStreams, List<StreamChunk> transactionChunks, Dictionary<string, StreamInfo> infosByName,
                    SqliteConnection connection, SqliteCommand command)
        {
            var addedNames = new List<string>();
            var addedCounts = new List<(StreamInfo info, int count)>();
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    foreach (var item in transactionChunks)
                    {
                        if (!infosByName.ContainsKey(item.StreamName))
                            addedNames.Add(item.StreamName);
                        // A name that occurs twice in one batch is recorded once, because its
                        // second occurrence finds the cache entry the first one added.
                        var info = AddOrGetStreamInfo_Unlocked(infosByName, item.StreamName, dbStreams, command, transaction);

                        dbStreams.AppendUncompressed(info.StreamId, item.Data, command, transaction);
                        // Passes the stream's byte count before this chunk together with the chunk
                        // length; e.g. a stream at 100 bytes receiving a 20-byte chunk passes 100
                        // and 20, then its count becomes 120.
                        dbStreams.AddTimestamp(info.StreamId, new UnixTimestamp(item.UnixTimestamp),
                            info.NumBytesWritten, item.Data.Length, command, transaction);

                        // Updated only after both inserts succeed; a rollback undoes counts
                        // already added for earlier chunks of the same batch.
                        info.AddBytesWritten(item.Data.Length);
                        addedCounts.Add((info, item.Data.Length));
                    }
                }
                catch
                {
                    // Example: a known stream at 100 bytes gets chunk A of 10 bytes (count 110),
                    // then chunk B fails; subtracting 10 restores 100. Names first cached in this
                    // batch are removed so the retry adds their streams again.
                    foreach (var added in addedCounts)
                        added.info.AddBytesWritten(-added.count);
                    foreach (var name in addedNames)
                        infosByName.Remove(name);
                    transaction.Rollback();
                    throw;
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Cached stream id plus the bytes this writer has appended to that stream; each new entry
        /// starts at zero.
        /// </summary>
        private class StreamInfo
        {
            internal StreamInfo(int id)
            {
                StreamId = id;
            }

            internal int StreamId { get; }

            internal int NumBytesWritten => _numBytesWritten;

            private int _numBytesWritten;

            internal void AddBytesWritten(int numBytes)
            {
                _numBytesWritten += numBytes;
            }
        }

        /// <summary>
        /// Immutable queued item: stream name, seconds after the Unix epoch, and a data array the
        /// writer owns.
        /// </summary>
        private readonly struct StreamChunk
        {
            internal StreamChunk(string stream_name, double unixTimestamp, byte[] data)
            {
                if (stream_name == null)
                    throw new ArgumentNullException(nameof(stream_name));
                if (data == null)
                    throw new ArgumentNullException(nameof(data));
                StreamName = stream_name;
                UnixTimestamp = unixTimestamp;
                Data = data;
            }

            internal string StreamName { get; }
            internal double UnixTimestamp { get; }
            internal byte[] Data { get; }
        }

        /// <summary>
        /// Returns the cached entry, or adds the stream inside the current transaction and caches
        /// its new id.
        /// </summary>
        private static StreamInfo AddOrGetStreamInfo_Unlocked(Dictionary<string, StreamInfo> infosByName, string stream_name,
            DbByteStreams dbStreams, SqliteCommand command, SqliteTransaction transaction)
        {
            if (stream_name == null)
                stream_name = string.Empty;
            // This doesn't overwrite a value that already exists:
            if (infosByName.TryGetValue(stream_name, out var id))
                return id;
            dbStreams.AddStream(out var streamId, stream_name, command, transaction);
            id = new StreamInfo(streamId);
            infosByName.Add(stream_name, id);
            return id;
        }

        /// <summary>
        /// The caller attributes fill in the reporting site. errorSync runs handlers one at a time
        /// across the calling threads and the background thread, and the empty catch keeps a
        /// handler's exception from escaping into the code that reported the error.
        /// </summary>
        private void RaiseUnhandledException(Exception ex,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerMemberName] string member = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            try
            {
                if (ex == null)
                    return;
                lock (errorSync)
                {
                    this.UnhandledException?.Invoke((ex, file, member, line));
                }
            }
            catch
            {
            }
        }

        private void MarkAsStopped()
        {
            try
            {
                // Set on an event that is already set changes nothing, so repeated calls are
                // harmless.
                hasStoppedWaitHandle.Set(); // Latches if already set
            }
            catch (Exception ex)
            {
                this.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Blocks the caller thread until the stop/compress process has finished or until the specified timeout elapsed.
        /// </summary>
        public void WaitUntilStopped(TimeSpan timeout)
        {
            try
            {
                // The bool from Wait is discarded, so a timeout returns normally; check HasStopped
                // to learn whether stopping finished.
                hasStoppedWaitHandle.Wait(timeout);
            }
            catch (ArgumentOutOfRangeException)
            {
                // An invalid timeout (negative and not -1 ms) goes to the caller instead of the
                // event.
                throw;
            }
            catch (Exception ex)
            {
                this.RaiseUnhandledException(ex);
            }
        }
    }
}
