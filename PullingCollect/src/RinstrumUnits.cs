/*
 * Converts the force-unit enum to translation keys and to short lowercase names, and converts
 * those names back. The two conversions round-trip, and any unknown value or name throws
 * ArgumentException.
 */
using System;
using System.Linq;

namespace PullingCollect
{
	internal static class RinstrumUnits
	{
		/// <summary>
		/// The key is built from the enum name, e.g. Kilonewton gives
		/// "RinstrumForceUnit_Kilonewton".
		/// </summary>
		internal static string ToTranslation(Units unit) => PullingView.Translations.Get($"RinstrumForceUnit_{unit}");

		/// <summary>
		/// Ordered by numeric value: Autodetect 0, KilogramForce 1, Kilonewton 2, Newton 3.
		/// </summary>
		internal static Units[] Values => ((Units[])Enum.GetValues(typeof(Units))).OrderBy(u => (int)u).ToArray();

		internal static string FromValueToShortName(Units units)
		{
			switch (units)
			{
				case Units.Autodetect: return "auto";
				case Units.KilogramForce: return "kgf";
				case Units.Kilonewton: return "kn";
				case Units.Newton: return "n";
				default: throw new ArgumentException($"Unknown unit: {units}!");
			}
		}

		/// <summary>
		/// The comparison is ordinal and case-sensitive, so "KN" throws while "kn" gives
		/// Kilonewton.
		/// </summary>
		internal static Units FromShortNameToValue(string shortName)
		{
			if(string.Equals(shortName, "auto", StringComparison.Ordinal))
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
			else
			{
				throw new ArgumentException($"Unknown short name: {shortName}!");
			}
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
