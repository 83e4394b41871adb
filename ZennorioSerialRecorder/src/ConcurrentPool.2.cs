/*
 * Wraps a ConcurrentBag in a counter kept with Interlocked, so each Add and each successful take
 * reports the new pool size. ByteArrayPool and RecordEntry use that reported size to trim their
 * pools. The counter is updated right after the bag operation, so under concurrency it can briefly
 * differ from the bag's real size.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    public class ConcurrentPool<T> where T : class
    {
        public static readonly ConcurrentPool<T> Default = new ConcurrentPool<T>();

        private readonly ConcurrentBag<T> pool = new ConcurrentBag<T>();
        private int _count = 0;

        public T TryGet()
        {
            return TryGet(out _);
        }
        public T TryGet(out int newCount)
        {
            if (!pool.TryTake(out T removedEntry))
            {
                // When the bag is empty the method reports 0 without touching the counter.
                newCount = 0;
                return null;
            }

            newCount = Interlocked.Decrement(ref _count);
            return removedEntry;
        }

        public void Add(T item)
        {
            Add(item, out _);
        }
        public void Add(T item, out int newCount)
        {
            pool.Add(item);
            newCount = Interlocked.Increment(ref _count);
        }

        public int Count => Interlocked.CompareExchange(ref _count, 0, 0);
    }
}
