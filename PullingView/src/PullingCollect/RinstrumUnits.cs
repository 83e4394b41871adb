/*
 * Maps the force unit enum to translated display text, to short names and to an ordered list for
 * selection. FromValueToShortName and FromShortNameToValue are inverses over the four members, and
 * both throw ArgumentException on input they do not know. Short names match ordinally and are
 * case-sensitive, so "KN" throws while "kn" returns Kilonewton.
 */
using System;
using System.Linq;
using PullingView;

namespace PullingCollect
{
    static class RinstrumUnits
    {
        internal enum Units
        {
            Autodetect = 0,
            KilogramForce = 1,
            Kilonewton = 2,
            Newton = 3,
        }

        /// <summary>
        /// The translation key is built from the enum member name, for example Kilonewton gives
        /// "RinstrumForceUnit_Kilonewton".
        /// </summary>
        internal static string ToTranslation(Units unit) => Translations.Get("RinstrumForceUnit_" + unit);

        /// <summary>
        /// Sorted by numeric value, so Autodetect comes first; a new array is built on each access.
        /// </summary>
        internal static Units[] Values =>
            ((Units[])Enum.GetValues(typeof(Units)))
            .OrderBy(u => (int)u)
            .ToArray();

        internal static string FromValueToShortName(Units units)
        {
            switch (units)
            {
                case Units.Autodetect:
                    return "auto";
                case Units.KilogramForce:
                    return "kgf";
                case Units.Kilonewton:
                    return "kn";
                case Units.Newton:
                    return "n";
                default:
                    throw new ArgumentException(string.Format("Unknown unit: {0}!", units));
            }
        }

        internal static Units FromShortNameToValue(string shortName)
        {
            if (string.Equals(shortName, "auto", StringComparison.Ordinal))
                return Units.Autodetect;
            if (string.Equals(shortName, "kgf", StringComparison.Ordinal))
                return Units.KilogramForce;
            if (string.Equals(shortName, "kn", StringComparison.Ordinal))
                return Units.Kilonewton;
            if (string.Equals(shortName, "n", StringComparison.Ordinal))
                return Units.Newton;
            throw new ArgumentException("Unknown short name: " + shortName + "!");
        }
    }
}
