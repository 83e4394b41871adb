/*
 * Adapts the updater's integration interface to this application through one shared instance:
 * warnings and errors go to the application log, and the language comes from the GUI setting.
 */
using System;
using System.Globalization;

using Zennorio.Log;
using Zennorio.Updater2;

namespace PullingView {
	internal class UpdaterIntegration : IUpdaterIntegration {
		internal static readonly UpdaterIntegration Default = new UpdaterIntegration();

		public void LogWarning(string message, Exception exception) {
			FLog.Warn(message, exception);
		}

		public void LogError(string message, Exception exception) {
			FLog.Error(message, exception);
		}

		/// <summary>
		/// Read on each access, so a changed GUI language is picked up.
		/// </summary>
		public CultureInfo CurrentLanguage { get { return AppSettings.GuiLanguage; } }
    }
}
