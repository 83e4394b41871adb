/*
 * Thread-safe pool of reusable objects backed by a ConcurrentBag. It keeps a separate interlocked
 * count, which TryGet and Add report after each change so callers can cap the pool's size.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    public class ConcurrentPool<T> where T : class
    {
        /// <summary>
        /// One shared pool per type argument.
        /// </summary>
        public static readonly ConcurrentPool<T> Default = new();

        public T? TryGet() => TryGet(out var newCount);
        public T? TryGet(out int newCount)
        {
            if (pool.TryTake(out var item))
            {
                newCount = Interlocked.Decrement(ref _count);
                return item;
            }
            // An empty pool returns null and reports a count of 0.
            newCount = 0;
            return null;
        }

        public void Add(T item) => Add(item, out var _);
        public void Add(T item, out int newCount)
        {
            pool.Add(item);
            newCount = Interlocked.Increment(ref _count);
        }

        public int Count => Interlocked.CompareExchange(ref _count, 0, 0);

        private readonly ConcurrentBag<T> pool = new();
        private          int              _count;
    }
}
