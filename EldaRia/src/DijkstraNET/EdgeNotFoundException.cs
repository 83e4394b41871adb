/*
 * Exception whose message names a missing edge, either by one node key or by a from->to pair.
 */
using System;

namespace DijkstraNET
{
    /// <summary>
    /// Edge not found exception.
    /// </summary>
    public class EdgeNotFoundException : Exception
    {
        internal EdgeNotFoundException(int node) : base(string.Format("Edge with {0} node key doesn't exist.", node)) { }

        internal EdgeNotFoundException(int nodeFrom, int nodeTo) : base(string.Format("Edge with {0}->{1} doesn't exist.", nodeFrom, nodeTo)) { }
    }
}
