/*
 * Recycles small byte arrays through one concurrent pool per exact array length, for lengths up to
 * 256 bytes. Get takes an array from the matching pool or allocates a new one. Add returns an
 * array and trims its pool to about 1024 bytes. Clone copies a span into an array obtained from
 * Get. Pools are created lazily in a shared concurrent dictionary and never removed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Zennorio.SerialRecorder
{
    public static class ByteArrayPool
    {
        private static ConcurrentPool<byte[]> GetPool(int arrayLength)
        {
            if (dict.TryGetValue(arrayLength, out var existingPool))
                return existingPool;

            var newPool = new ConcurrentPool<byte[]>();
            // If another thread added a pool for this length first, TryAdd fails and the stored
            // pool is used, so arrays of one length never end up split between two pools.
            if (dict.TryAdd(arrayLength, newPool))
                return newPool;

            // Race condition: akkor valaki más hozta létre
            return dict[arrayLength];
        }

        public static byte[] Get(int arrayLength)
        {
            // Arrays longer than 256 bytes are always freshly allocated; an array taken from a
            // pool still holds its old contents.
            if (arrayLength > MaxPooledArraySize)
                return new byte[arrayLength];
            else
                return GetPool(arrayLength).TryGet() ?? new byte[arrayLength];
        }

        public static void Add(byte[] array)
        {
            if ((array == null) || (array.Length == 0) || (array.Length > MaxPooledArraySize))
                return;

            ConcurrentPool<byte[]> arrays = GetPool(array.Length);
            arrays.Add(array, out int count);
            int consumedBytes = count * array.Length;
            // Keeps each pool near MaxBytesPerPool: with the count reported by Add, five 256-byte
            // arrays give 1280 > 1024, so one array is taken back out.
            if (consumedBytes > MaxBytesPerPool)
                arrays.TryGet(); // remove one item if fits with the new one
        }

        public static byte[] Clone(byte[] array)
        {
            return Clone(array, startIndex: 0, count: array != null ? array.Length : 0);
        }

        public static byte[] Clone(byte[] array, int startIndex, int count)
        {
            if (startIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(startIndex));

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count));

            // Null and empty inputs accept only a zero span and return null or the shared empty
            // array without touching the pool.
            if (array == null)
            {
                if (count != 0)
                    throw new ArgumentException($@"{nameof(count)} == {count} for null array!");
                if (startIndex != 0)
                    throw new ArgumentException($@"{nameof(startIndex)} == {startIndex} for null array!");
                return null;
            }

            if (array.Length == 0)
            {
                if (count != 0)
                    throw new ArgumentException($@"{nameof(count)} == {count} for empty array!");
                if (startIndex != 0)
                    throw new ArgumentException($@"{nameof(startIndex)} == {startIndex} for empty array!");
                return Array.Empty<byte>();
            }

            // The result's length equals count, since pools are keyed by length, and BlockCopy
            // overwrites every byte; a span past the array's end makes BlockCopy throw.
            var result = Get(count);
            Buffer.BlockCopy(array, startIndex, result, 0, count);
            return result;
        }

        public const int MaxPooledArraySize = 256;
        public const int MaxBytesPerPool = 1024;

        private static readonly ConcurrentDictionary<int, ConcurrentPool<byte[]>> dict = new ConcurrentDictionary<int, ConcurrentPool<byte[]>>();
    }
}
