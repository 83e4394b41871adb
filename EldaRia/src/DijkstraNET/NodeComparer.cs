/*
 * Orders node keys by their current distance, treating nodes with no entry as double.MaxValue, so
 * a SortedSet of keys acts as a priority queue.
 */
using System.Collections.Generic;

namespace DijkstraNET
{
    internal class NodeComparer : IComparer<int>
    {
        private readonly IDictionary<int, double> _distance;

        public NodeComparer(IDictionary<int, double> distance)
        {
            _distance = distance;
        }

        public int Compare(int x, int y)
        {
            double xDistance = _distance.ContainsKey(x) ? _distance[x] : double.MaxValue;
            double yDistance = _distance.ContainsKey(y) ? _distance[y] : double.MaxValue;

            int result = xDistance.CompareTo(yDistance);

            // Ties fall back to the key, because SortedSet keeps only one of any two elements that
            // compare as equal.
            return result == 0 ? x.CompareTo(y) : result;
        }
    }
}
