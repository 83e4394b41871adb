/*
 * Computes set differences: items only in p1 go to removed, and items only in p2 go to added.
 */
using System.Collections.Generic;
using System.Linq;

namespace PullingCollect
{
	class SetDifference<T>
	{
		public readonly HashSet<T> added;
		public readonly HashSet<T> removed;

		public SetDifference(IEnumerable<T> p1, IEnumerable<T> p2)
		{
			removed = new HashSet<T>(p1.Except(p2));
			added = new HashSet<T>(p2.Except(p1));
		}
	}
}
