/*
 * Holds one recorded chunk of serial bytes with its time, stored as a double of seconds since the
 * Unix epoch. Entries can be recycled through the shared ConcurrentPool, capped at 1024, and their
 * byte arrays through ByteArrayPool. ownsBytes says whether the entry keeps the given array or
 * takes it through ByteArrayPool.Clone instead. Fields are read and written with interlocked
 * calls.
 */
using System;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    public class RecordEntry
    {
        private const    int            MaxEntriesPerPool   = 1024;

        private static readonly DateTime UnixEpoch = new(
            year: 1970, month: 1, day: 1, hour: 0, minute: 0, second: 0,
            DateTimeKind.Utc
        );

        public RecordEntry(double unixTimestamp, byte[] bytes, bool ownsBytes)
        {
            UnixTimestamp = unixTimestamp;
            SetBytes(bytes, ownsBytes, throwIfNullOrEmpty: true);
        }

        public RecordEntry(DateTime timestamp, byte[] bytes, bool ownsBytes)
            : this(unixTimestamp: ToUnixTimestamp(timestamp), bytes, ownsBytes) { }

        /// <summary>
        /// Reuses a pooled entry when one is available and otherwise constructs a new one; either
        /// way, null or empty bytes throw.
        /// </summary>
        public static RecordEntry? FromPool(double unixTimestamp, byte[] bytes, bool ownsBytes)
        {
            var entry = ConcurrentPool<RecordEntry>.Default.TryGet();
            if (entry is not null)
            {
                entry.UnixTimestamp = unixTimestamp;
                entry.SetBytes(bytes, ownsBytes, throwIfNullOrEmpty: true);
                return entry;
            }
            return new RecordEntry(unixTimestamp, bytes, ownsBytes);
        }

        public static RecordEntry? FromPool(DateTime timestamp, byte[] bytes, bool ownsBytes)
            => FromPool(unixTimestamp: ToUnixTimestamp(timestamp), bytes, ownsBytes);

        /// <summary>
        /// ownsBytes decides whether the cleared array is handed to ByteArrayPool.Add or simply
        /// dropped from the entry.
        /// </summary>
        public void ReturnToPool(bool ownsBytes)
        {
            var bytes = this.ClearBytes();
            if (ownsBytes && bytes != null)
                ByteArrayPool.Add(bytes);

            var pool = ConcurrentPool<RecordEntry>.Default;
            pool.Add(this, out var newCount);
            // Keeps the pool at no more than 1024: an add that brings the count to 1025 takes one
            // entry out again and lets it go.
            if (newCount > MaxEntriesPerPool)
                _ = pool.TryGet();
        }

        private byte[]? _bytes;
        public byte[]? Bytes => Interlocked.CompareExchange(ref _bytes, null, null);

        public byte[]? ClearBytes() => Interlocked.Exchange(ref _bytes, null);

        public byte[]? SetBytes(byte[] newBytes, bool ownsBytes, bool throwIfNullOrEmpty)
        {
            if (throwIfNullOrEmpty)
            {
                if (newBytes is null || newBytes.Length == 0)
                    throw new ArgumentException("Bytes are null or empty!");
            }
            var clonedBytes = ownsBytes ? newBytes : ByteArrayPool.Clone(newBytes);
            // Returns the array that was replaced, or null if there was none.
            return Interlocked.Exchange(ref _bytes, clonedBytes);
        }

        private double _unixTimestamp;
        public double UnixTimestamp
        {
            // An interlocked read keeps the 8-byte double from being torn on platforms where such
            // reads are not atomic.
            get => Interlocked.CompareExchange(ref _unixTimestamp, 0.0, 0.0);
            private set => Interlocked.Exchange(ref _unixTimestamp, value);
        }

        public DateTime Timestamp => FromUnixTimestamp(this.UnixTimestamp);

        private static double ToUnixTimestamp(DateTime dt)
        {
            // Only UTC times are accepted; e.g. a UTC time 1.5 seconds after the epoch becomes
            // 1.5.
            if (dt.Kind != DateTimeKind.Utc)
                throw new ArgumentException();
            return (dt - UnixEpoch).TotalSeconds;
        }

        private static DateTime FromUnixTimestamp(double ts) => UnixEpoch.AddSeconds(ts);
    }
}
