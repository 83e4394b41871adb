using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.Translation3
{
    /// <summary>
    /// Compares languages by LCID; two nulls are
    /// equal and a null never equals a culture.
    /// </summary>
    public sealed class LanguageComparer : IEqualityComparer<CultureInfo>
    {
        public static readonly LanguageComparer Default = new LanguageComparer();

        public bool Equals(CultureInfo x, CultureInfo y) => x?.LCID == y?.LCID;

        public int GetHashCode(CultureInfo obj) => obj?.LCID.GetHashCode() ?? 0;
    }
}
