/*
 * Removes and returns the set's smallest element under its comparer; First throws on an empty set.
 */
using System.Collections.Generic;
using System.Linq;

namespace DijkstraNET
{
    internal static class SortedSetExtensions
    {
        public static T Deque<T>(this SortedSet<T> set)
        {
            T t = set.First();

            set.Remove(t);

            return t;
        }
    }
}
