/*
 * A timestamped chunk of bytes. The time is kept as seconds since the Unix epoch in UTC, stored as
 * a double. Entries and their arrays are recycled: FromPool reuses a pooled entry when one is
 * there, and ReturnToPool clears the bytes, gives owned arrays to ByteArrayPool and puts the entry
 * back. With ownsBytes true the caller's array is kept as it is; with false a pooled clone is
 * stored.
 */
using System;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    public class RecordEntry
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The cap is checked after each return: once the count goes over 1024, one entry is taken
        /// out and dropped, so the pool stays near 1024.
        /// </summary>
        private const int MaxEntriesPerPool = 1024; // Not 100% precise, but who cares


        private byte[] _bytes;
        private double _unixTimestamp;

        public RecordEntry(double unixTimestamp, byte[] bytes, bool ownsBytes)
        {
            UnixTimestamp = unixTimestamp;
            SetBytes(bytes, ownsBytes, throwIfNullOrEmpty: true);
        }
        public RecordEntry(DateTime timestamp, byte[] bytes, bool ownsBytes) : this(ToUnixTimestamp(timestamp), bytes, ownsBytes) { }


        public static RecordEntry FromPool(double unixTimestamp, byte[] bytes, bool ownsBytes)
        {
            var entryOrNull = ConcurrentPool<RecordEntry>.Default.TryGet();
            if (entryOrNull != null)
            {
                entryOrNull.UnixTimestamp = unixTimestamp;
                entryOrNull.SetBytes(bytes, ownsBytes, throwIfNullOrEmpty: true);
                return entryOrNull;
            }

            return new RecordEntry(unixTimestamp, bytes, ownsBytes); // We have no choice, so make one and return it.
        }
        public static RecordEntry FromPool(DateTime timestamp, byte[] bytes, bool ownsBytes) => FromPool(ToUnixTimestamp(timestamp), bytes, ownsBytes);

        public void ReturnToPool(bool ownsBytes)
        {
            byte[] eatenBytes = ClearBytes();
            // The array is only recycled when the caller says the entry owns it. ByteArrayPool.Add
            // still ignores empty arrays and arrays longer than 256 bytes.
            if (ownsBytes && eatenBytes != null)
                ByteArrayPool.Add(eatenBytes);

            ConcurrentPool<RecordEntry>.Default.Add(this, out int newCount);
            if (newCount > MaxEntriesPerPool)
                ConcurrentPool<RecordEntry>.Default.TryGet(); // Purge one
        }


        public byte[] Bytes => Interlocked.CompareExchange(ref _bytes, null, null);
        public byte[] ClearBytes() => Interlocked.Exchange(ref _bytes, null);
        public byte[] SetBytes(byte[] newBytes, bool ownsBytes, bool throwIfNullOrEmpty)
        {
            if (throwIfNullOrEmpty)
            {
                if (newBytes == null || newBytes.Length == 0)
                    throw new System.ArgumentException("Bytes are null or empty!");
            }

            // With throwIfNullOrEmpty false and a null array, the clone is null and the entry ends
            // up with no bytes. The previous array is returned so the caller can recycle it.
            byte[] clonedBytesOrNull = ownsBytes ? newBytes : ByteArrayPool.Clone(newBytes);

            return Interlocked.Exchange(ref _bytes, clonedBytesOrNull);
        }

        public double UnixTimestamp
        {
            // CompareExchange with 0.0 on both sides returns the current double atomically and
            // leaves it unchanged.
            get => Interlocked.CompareExchange(ref _unixTimestamp, 0.0, 0.0);
            private set => Interlocked.Exchange(ref _unixTimestamp, value);
        }
        public DateTime Timestamp => FromUnixTimestamp(UnixTimestamp);


        private static double ToUnixTimestamp(DateTime dt)
        {
            // Only UTC is accepted; Local or Unspecified times throw. For example, 1970-01-02
            // 00:00 UTC gives 86400.0.
            if (dt.Kind != DateTimeKind.Utc)
                throw new ArgumentException();
            return (dt - UnixEpoch).TotalSeconds;
        }
        private static DateTime FromUnixTimestamp(double ts)
        {
            // The result is a UTC DateTime, because AddSeconds keeps the Kind of UnixEpoch.
            return UnixEpoch.AddSeconds(ts);
        }
    }
}
