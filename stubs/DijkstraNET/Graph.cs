// Stands in for the graph types of the Dijkstra.NET library, whose search code this tree keeps in a
// fork (EldaRia/src/DijkstraNET, int node keys and double costs) without its graph. Only what
// the fork and PolygonLib.Polygon.GetVisibilityGraph call is present.
using System;
using System.Collections.Generic;

namespace DijkstraNET
{
    public delegate void Edge(int node, double cost);

    public interface IDijkstraGraph
    {
        /// <summary>
        /// Calls the given edge callback once for every edge leaving node.
        /// </summary>
        Action<Edge> this[int node] { get; }
    }

    public class Graph : IDijkstraGraph
    {
        private readonly List<List<(int to, double cost)>> edges = new List<List<(int, double)>>();

        /// <summary>
        /// Node keys are given out in order from 0.
        /// </summary>
        public int AddNode()
        {
            edges.Add(new List<(int, double)>());
            return edges.Count - 1;
        }

        public void Connect(int from, int to, double cost)
        {
            edges[from].Add((to, cost));
        }

        public Action<Edge> this[int node] => edge =>
        {
            foreach (var (to, cost) in edges[node])
            {
                edge(to, cost);
            }
        };
    }
}
