/*
 * Holds a shortest-path answer: endpoints, total distance, and the predecessor map filled during
 * the search. The path is rebuilt lazily by following predecessors from ToNode back to FromNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DijkstraNET
{
    public readonly struct ShortestPathResult
    {
        private readonly IDictionary<int, int> _path;

        internal ShortestPathResult(int from, int to, double distance, IDictionary<int, int> path)
        {
            FromNode = from;
            ToNode = to;
            Distance = distance;
            _path = path;
        }

        /// <summary>
        /// Unreachable result: Distance is double.MaxValue and there is no predecessor map.
        /// </summary>
        internal ShortestPathResult(int from, int to) : this(from, to, double.MaxValue, null)
        {
        }

        /// <summary>
        /// Distance
        /// </summary>
        public double Distance { get; }

        /// <summary>
        /// Start node
        /// </summary>
        public int FromNode { get; }

        /// <summary>
        /// Destination node
        /// </summary>
        public int ToNode { get; }

        /// <summary>
        /// Is path available
        /// </summary>
        public bool IsPathAvailable
        {
            // False when there is no map or it is empty, so a search from a node to itself reports
            // false although Distance is 0.
            get { return (_path?.Count ?? 0) != 0; }
        }

        /// <summary>
        /// Get nodes path
        /// </summary>
        /// <returns>Nodes enumerator</returns>
        public IEnumerable<int> GetReversePath()
        {
            if (_path == null)
            {
                yield break;
            }

            // Yields ToNode first and stops before FromNode, which is never yielded; for path
            // A->B->C this gives C, B.
            int currentNode = ToNode;
            while (currentNode != FromNode)
            {
                yield return currentNode;
                currentNode = _path[currentNode];
            };
        }

        /// <summary>
        /// Forward order without the start node: for A-&gt;B-&gt;C this gives B, C.
        /// </summary>
        public IEnumerable<int> GetPath() => GetReversePath().Reverse();

        public override string ToString()
        {
            return string.Format("Distance from {0} to {1} = {2}", FromNode, ToNode, Distance);
        }
    }
}
