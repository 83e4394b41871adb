using System;
using System.Collections.Concurrent;

namespace Zennorio.SerialRecorder
{
    /// <summary>
    /// Pools arrays of up to 256 bytes, one pool per exact length, with each pool kept to about
    /// 1024 bytes in total.
    /// </summary>
    public static class ByteArrayPool
    {
        public const int MaxPooledArraySize = 256;

        public const int MaxBytesPerPool = 1024;

        private static readonly ConcurrentDictionary<int, ConcurrentPool<byte[]>> dict = new ConcurrentDictionary<int, ConcurrentPool<byte[]>>();
        private static ConcurrentPool<byte[]> GetPool(int arrayLength)
        {
            if (dict.TryGetValue(arrayLength, out ConcurrentPool<byte[]> pool))
                return pool;

            var newPool = new ConcurrentPool<byte[]>();

            if (dict.TryAdd(arrayLength, newPool))
                return newPool; // Success. May not necessarily be the same as new pool, race condition is easy.
            else
                return dict[arrayLength];
        }

        public static byte[] Get(int arrayLength)
        {
            if (arrayLength > MaxPooledArraySize)
                return new byte[arrayLength]; // Don't waste the memory, rather give away a new one.

            // Arrays from the pool are not cleared and hold data from their previous use.
            return GetPool(arrayLength).TryGet() ?? new byte[arrayLength];
        }

        // Caution if the values were used by the caller before (possibly corrupted data).
        // This shouldn't happen if used correctly, as it's only for internal classes.
        public static void Add(byte[] array)
        {
            if (array == null || array.Length == 0 || array.Length > MaxPooledArraySize)
                return; // No point in adding that (or can't, and there is no way to handle the contents)

            ConcurrentPool<byte[]> pool = GetPool(array.Length);
            pool.Add(array, out int newCount);
            int newByteCount = newCount * array.Length;
            // Counts are only approximate under concurrency. E.g. length 256: adding a fifth array
            // gives 1280 > 1024, so one is taken back out.
            if (newByteCount > MaxBytesPerPool)
                pool.TryGet(); // Purge one.
        }


        public static byte[] Clone(byte[] array) => Clone(array, 0, array != null ? array.Length : 0);
        public static byte[] Clone(byte[] array, int startIndex, int count)
        {
            if (startIndex < 0) throw new ArgumentOutOfRangeException(nameof(startIndex));
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));

            if (array == null)
            {
                if (count != 0) throw new ArgumentException($"{nameof(count)} == {count} for null array!");
                if (startIndex != 0) throw new ArgumentException($"{nameof(startIndex)} == {startIndex} for null array!");
                return null;
            }

            if (array.Length == 0)
            {
                if (count != 0) throw new ArgumentException($"{nameof(count)} == {count} for empty array!");
                if (startIndex != 0) throw new ArgumentException($"{nameof(startIndex)} == {startIndex} for empty array!");
                return Array.Empty<byte>();
            }

            // Same length as count, so callers must not rely on a length longer than the copied
            // data.
            byte[] clone = Get(count);
            // BlockCopy throws if startIndex + count goes past the source length.
            Buffer.BlockCopy(array, startIndex, clone, 0, count);

            return clone;
        }
    }
}
