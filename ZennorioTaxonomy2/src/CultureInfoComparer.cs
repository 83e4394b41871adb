using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.Taxonomy2 {
    /// <summary>
    /// CultureInfo comparer that compares two objects based on LCID (which is their real unique identifier anyway).
    /// This comparer also properly handles null values in the compared pair of values.
    /// </summary>
    internal class CultureInfoComparer : IEqualityComparer<CultureInfo> {
        /// <summary>
        /// Shared stateless instance, so callers can reuse it instead of allocating a new comparer.
        /// </summary>
        internal static readonly CultureInfoComparer Default = new CultureInfoComparer();

        public bool Equals(CultureInfo x, CultureInfo y) {
            int? xLcid = x?.LCID;
            int? yLcid = y?.LCID;

            // Two nulls compare equal, and a null never equals a non-null culture.
            return xLcid == yLcid;
        }

        public int GetHashCode(CultureInfo obj) {
            int? objLcid = obj?.LCID;

            if (objLcid == null) {
                // Null hashes to 0, consistent with Equals treating two nulls as equal.
                return 0;
            }

            return objLcid.GetHashCode();
        }
    }
}
