using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// The collector's own helpers; the shared ones are in PullingView's Util.cs.
/// </summary>
internal static partial class Util
{
	/// <summary>
	/// Milliseconds of the system's monotonic clock (counted from system start, as Environment.TickCount,
	/// without its wrap-around); never goes back when the clock is changed.
	/// </summary>
	internal static long TickCount => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

	/// <summary>
	/// True when the program was restarted by itself ("--norestart"), so it must not restart again.
	/// </summary>
	internal static bool HasNorestartFlag()
	{
		return Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, "--norestart", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Tries to create and delete a file in the folder.
	/// </summary>
	internal static bool isDirWriteable(string dirPath)
	{
		try
		{
			string probePath = Path.Combine(dirPath, Path.GetRandomFileName());
			using (File.Create(probePath, 1, FileOptions.DeleteOnClose))
			{
			}
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Text that isn't a number gives 0.
	/// </summary>
	internal static float safeParseFloat(string text)
	{
		float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value);
		return value;
	}
}
