using System;

namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// Settings and log events shared by every Bluetooth connection of the process.
	/// </summary>
	public static class BluetoothSettings
	{
		/// <summary>
		/// exception, file, member, line
		/// </summary>
		public static event Action<Exception, string, string, int> UnhandledException;

		/// <summary>
		/// message, exception, file, member, line
		/// </summary>
		public static event Action<string, Exception, string, string, int> DebugLog;

		public static bool LogAllAdvertisements { get; set; }

		/// <summary>
		/// Runs an action on the UI thread, without waiting for it.
		/// </summary>
		public static Action<Action> RunOnUIAsync { get; private set; }

		public static void SetRunOnUIAsync(Action<Action> runOnUIAsync)
		{
			RunOnUIAsync = runOnUIAsync;
		}
	}
}
