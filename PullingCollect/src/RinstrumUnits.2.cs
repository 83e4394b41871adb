/*
 * Maps the force-unit enum to translated labels and to lowercase short names and back, and lists
 * its members in numeric order; the two short-name methods are exact inverses over the four
 * members.
 */
using System;
using System.Linq;

namespace PullingCollect
{
    internal static class RinstrumUnits
    {
        internal static string ToTranslation(Units unit)
        {
            // The key is built from the enum name; e.g. Newton looks up RinstrumForceUnit_Newton.
            return PullingView.Translations.Get($"RinstrumForceUnit_{unit}");
        }

        internal static Units[] Values
        {
            get
            {
                // The values are reordered by integer value, so Autodetect (0) comes first and
                // Newton (3) last.
                return ((Units[])Enum.GetValues(typeof(Units)))
                    .OrderBy(u => (int)u)
                    .ToArray();
            }
        }

        internal static string FromValueToShortName(Units units)
        {
            switch (units)
            {
                case Units.Autodetect:
                    {
                        return "auto";
                    }
                case Units.KilogramForce:
                    {
                        return "kgf";
                    }

                case Units.Kilonewton:
                    {
                        return "kn";
                    }

                case Units.Newton:
                    {
                        return "n";
                    }

                // Any value outside the four members, such as a cast integer, throws
                // ArgumentException.
                default:
                    throw new ArgumentException($"Unknown unit: {units}!");
            }
        }

        internal static Units FromShortNameToValue(string shortName)
        {
            // Matching is ordinal and case-sensitive, so "KGF" or null throws; only the exact
            // strings from FromValueToShortName are accepted.
            if (string.Equals(shortName, "auto", StringComparison.Ordinal))
            {
                return Units.Autodetect;
            }
            else if (string.Equals(shortName, "kgf", StringComparison.Ordinal))
            {
                return Units.KilogramForce;
            }
            else if (string.Equals(shortName, "kn", StringComparison.Ordinal))
            {
                return Units.Kilonewton;
            }
            else if (string.Equals(shortName, "n", StringComparison.Ordinal))
            {
                return Units.Newton;
            }

            throw new ArgumentException($"Unknown short name: {shortName}!");
        }

        internal enum Units
        {
            Autodetect,
            KilogramForce,
            Kilonewton,
            Newton
        }
    }
}
