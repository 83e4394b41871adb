/*
 * Finds the cheapest path between two nodes of an IDijkstraGraph with Dijkstra's algorithm,
 * keeping best-known distances, predecessor links and hop counts in dictionaries keyed by node. A
 * SortedSet ordered by NodeComparer over the live distance dictionary is the priority queue, so
 * Deque yields the closest unsettled node. It returns as soon as the target is dequeued, or an
 * unreachable result once the queue empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DijkstraNET
{
    internal static class Dijkstra
    {
        public static ShortestPathResult GetShortestPath(IDijkstraGraph graph, int from, int to, int depth)
        {
            IDictionary<int, int> path = new Dictionary<int, int>();
            IDictionary<int, double> distance = new Dictionary<int, double>() { { from, 0 } };
            IDictionary<int, int> d = new Dictionary<int, int>() { { from, 0 } };

            SortedSet<int> q = new SortedSet<int>(new[] { from }, new NodeComparer(distance));
            HashSet<int> current = new HashSet<int>();

            do
            {
                int u = q.Deque();

                if (u == to)
                {
                    return new ShortestPathResult(from, to, distance[u], path);
                }

                current.Remove(u);

                // A positive depth stops expansion of any node reached in exactly that many hops;
                // zero or less means no hop limit.
                if (depth <= 0 || depth != d[u])
                {
                    graph[u](delegate (int node, double cost)
                    {
                        double DistanceOf(int key) => distance.ContainsKey(key) ? distance[key] : double.MaxValue;

                        if (DistanceOf(node) > DistanceOf(u) + cost)
                        {
                            // The set sorts by distance, so a queued node must leave it before its
                            // distance changes or the set can no longer locate it; current records
                            // which nodes are queued.
                            if (current.Contains(node))
                            {
                                q.Remove(node);
                            }

                            distance[node] = DistanceOf(u) + cost;
                            q.Add(node);
                            current.Add(node);
                            path[node] = u;
                            d[node] = d[u] + 1;
                        }
                    });
                }
            }
            while (q.Any());

            return new ShortestPathResult(from, to);
        }
    }
}
