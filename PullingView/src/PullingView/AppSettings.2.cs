/*
 * Keeps the viewer's app-wide settings in static state guarded by one lock, with a dirty flag that
 * tells whether anything needs writing. TryLoadSettings reads one JSON file and hands it to the
 * per-setting loaders, which assign through the public setters. TrySaveSettingsIfChanged rebuilds
 * a fresh JSON object from the per-setting savers and writes it only when the dirty flag is set.
 * The viewer seeds its own file from the collector's file when it has none. The GUI language lives
 * in a separate text file that is written as soon as it changes.
 */
using Zennorio.Log;
using Zennorio.Taxonomy2;
using Zennorio.Taxonomy2.WinForms;
using Zennorio.Translation3;
using Zennorio.Utils;
using EldaRia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PullingCollect;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WindowStatus = EldaRia.WindowStatus;

namespace PullingView
{
	static class AppSettings
	{
		/// <summary>
		/// One monitor shared by every accessor; C# lock is reentrant, so loaders calling locking
		/// setters while TryLoadSettings holds it do not deadlock.
		/// </summary>
		private static readonly object syncLock = new object();
		/// <summary>
		/// Dirty flag set by setters and list changes, cleared after a successful save and after
		/// every load attempt.
		/// </summary>
		private static bool _hasChanged = false;

		private static JObject _biomech_WindowSettings = null;
		/// <summary>
		/// Placeholder until LoadGuiLanguage replaces it from the language file.
		/// </summary>
		private static System.Globalization.CultureInfo _guiLanguage = Translations.CurrentLanguage;
		private static WindowStatus _pullingView_MainWindowStatus = null;
		internal const string LogPrefix_PullingView = "pviewlog_";
		internal const string LogPrefix_PullingCollect = "pcolllog_";

		internal static string SettingsDirPath => Util.getAppdataDir();
		internal static string CollectorSettingsFilePath => Path.Combine(AppSettings.SettingsDirPath, "settings.json");
		internal static string ViewerSettingsFilePath => Path.Combine(AppSettings.SettingsDirPath, "settings_pullingview.json");
		private static string LanguageFilePath => Path.Combine(AppSettings.SettingsDirPath, "language.txt");

		public static bool HasChanged
		{
			get { lock (syncLock) { return _hasChanged; } }
			private set { lock (syncLock) { _hasChanged = value; } }
		}
		private static void MarkAsChanged() => HasChanged = true;

		/// <remarks>
		/// This method protects against things such as exceptions.
		/// </remarks>
		public static void TrySaveSettingsIfChanged(bool viewer)
		{
			lock (syncLock)
			{
				try
				{
					// Skips the file write entirely when nothing changed since the last load or
					// save.
					if (!HasChanged)
					{
						return;
					}

					JObject settings = SaveToJson_Unlocked();
					SaveSettingsFile(viewer ? ViewerSettingsFilePath : CollectorSettingsFilePath, settings);
					// Cleared only after the write returns, so a failed save leaves the flag set
					// and the next call retries.
					HasChanged = false;
				}
				catch (Exception ex)
				{
					FLog.Error("Failed to save settings file!", ex);
				}
			}
		}

		/// <remarks>
		/// This method protects against things such as exceptions.
		/// </remarks>
		public static void TryLoadSettings(bool viewer)
		{
			lock (syncLock)
			{
				try
				{
					// The viewer first tries to copy the collector's file when it has no file of
					// its own.
					if (viewer)
					{
						TryCopyCollectorSettingsFileIfRequired();
						// Still no viewer file (no collector file, or all copy attempts failed):
						// apply defaults from an empty object.
						if (!File.Exists(ViewerSettingsFilePath))
						{
							LoadFrom_Unlocked(new JObject());
							return;
						}
					}

					// For the collector, a missing file throws here and falls through to the
					// defaults below.
					LoadFrom_Unlocked(LoadSettingsFile(viewer ? ViewerSettingsFilePath : CollectorSettingsFilePath));
				}
				catch (Exception ex)
				{
					FLog.Error("Failed to load settings file!", ex);

					try
					{
						// An empty object makes each loader take its default branch.
						LoadFrom_Unlocked(new JObject());
					}
					catch (Exception ex2)
					{
						FLog.Error("Failed to load empty settings!", ex2);
					}
				}
				finally
				{
					// Loaders assign through setters that mark the flag, so it is reset here;
					// otherwise the values just read would be written back at the next save.
					HasChanged = false;
				}
			}
		}

		/// <summary>
		/// The caller must hold syncLock. Keys appear in the file in call order. The GUI language
		/// is not part of this object.
		/// </summary>
		private static JObject SaveToJson_Unlocked()
		{
			JObject obj = new JObject();
			SaveBiomechWindowSettings(obj);
			SavePullingView_MainWindowStatus(obj);
			SaveRecentTreeSpecies(obj);
			SaveLastTaxonomyTabPageShownWasTree(obj);
			return obj;
		}

		private static void LoadFrom_Unlocked(JObject settings)
		{
			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}

			// LoadGuiLanguage ignores the settings object and reads its own file.
			LoadBiomechWindowSettings(settings);
			LoadGuiLanguage();
			LoadPullingView_MainWindowStatus(settings);
			LoadRecentTreeSpecies(settings);
			LoadLastTaxonomyTabPageShownWasTree(settings);
		}
		#region Boring stuff related to file IO

		private static void SaveSettingsFile(string filePath, JObject settings)
		{
			// Creates the settings directory on first save.
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			// append: false truncates, so the file holds only the new object.
			using (StreamWriter w = new StreamWriter(filePath, append: false))
			using (JsonTextWriter writer = new JsonTextWriter(w) { Formatting = Formatting.Indented })
			{
				settings.WriteTo(writer);
			}
		}

		private static JObject LoadSettingsFile(string filePath)
		{
			// DateParseHandling.None keeps date-like strings as plain strings instead of turning
			// them into DateTime values.
			using (var reader = new JsonTextReader(new StreamReader(filePath)) { DateParseHandling = DateParseHandling.None })
			{
				JsonLoadSettings loadSettings = new JsonLoadSettings()
				{
					LineInfoHandling = LineInfoHandling.Load,
				};
				// A root that is not a JSON object throws InvalidCastException, which
				// TryLoadSettings catches.
				return (JObject)JObject.ReadFrom(reader, loadSettings);
			}
		}

		private static void TryCopyCollectorSettingsFileIfRequired()
		{
			if (File.Exists(ViewerSettingsFilePath))
			{
				return;
			}

			if (!File.Exists(CollectorSettingsFilePath))
			{
				return;
			}

			// Up to three attempts, sleeping 50 ms after each failure. If i = 0, 1 and 2 all fail,
			// the loop ends without a copy and the caller falls back to defaults.
			for (int i = 0; i < 3; ++i)
			{
				try
				{
					File.Copy(CollectorSettingsFilePath, ViewerSettingsFilePath, overwrite: true);
				}
				catch (Exception ex)
				{
					FLog.Warn($"Failed to copy collector settings file! (i == {i})", ex);
					Thread.Sleep(50);
					continue;
				}
				break;
			}
		}
		#endregion /Boring stuff related to file IO

		#region Biomech Window Settings

		public static JObject Biomech_WindowSettings
		{
			get { lock (syncLock) { return _biomech_WindowSettings; } }
			set
			{
				lock (syncLock)
				{
					// Reference comparison: assigning a different JObject with equal content still
					// marks the settings changed.
					if (_biomech_WindowSettings == value)
					{
						return;
					}
					_biomech_WindowSettings = value;
					MarkAsChanged();
				}
			}
		}

		private static void SaveBiomechWindowSettings(JObject obj)
		{
			JObject settings = Biomech_WindowSettings;
			if (settings == null)
			{
				return;
			}
			obj.Add(new JProperty("biomechWindowSettings", settings));
		}

		private static void LoadBiomechWindowSettings(JObject obj)
		{
			// A missing key clears the value, so the next save omits the key.
			if (!obj.ContainsKey("biomechWindowSettings"))
			{
				Biomech_WindowSettings = null;
				return;
			}
			// A non-object value throws here, and the whole load then falls back to defaults.
			Biomech_WindowSettings = (JObject)obj["biomechWindowSettings"];
		}
		#endregion /Biomech Window Settings

		#region GUI Language

		/// <remarks>
		/// Saves itself via <see cref="SaveGuiLanguage"/> as opposed to via <see cref="TrySaveSettingsIfChanged"/>, because this way it is possible to change the language and close the app without ever saving and pressing the requisite OK/Apply buttons.
		/// </remarks>
		public static CultureInfo GuiLanguage
		{
			get
			{
				lock (syncLock)
				{
					return _guiLanguage;
				}
			}
			set
			{
				// Throws on null. The file is written only when the comparer says the language
				// really differs.
				SetGuiLanguage_Locked(value, out var languageChanged);
				if (!languageChanged)
				{
					return;
				}

				SaveGuiLanguage(_guiLanguage.Name);
			}
		}

		private static void SetGuiLanguage_Locked(CultureInfo language, out bool languageChanged)
		{
			if (language == null)
			{
				throw new ArgumentNullException(nameof(language));
			}

			lock (syncLock)
			{
				// Equality is decided by LanguageComparer.Default rather than by reference.
				if (LanguageComparer.Default.Equals(_guiLanguage, language))
				{
					languageChanged = false;
					return;
				}

				_guiLanguage = language;
				languageChanged = true;
			}
		}

		private static void SaveGuiLanguage(string langName)
		{
			if (string.IsNullOrEmpty(langName))
			{
				// A null or empty name is rejected before the file is touched.
				throw new ArgumentException("Invalid language!");
			}

			Directory.CreateDirectory(Path.GetDirectoryName(LanguageFilePath));
			// Overwrites the file with the trimmed culture name only.
			File.WriteAllText(LanguageFilePath, langName.Trim());
		}

		internal static void LoadGuiLanguage()
		{
			string langName;
			if (!File.Exists(LanguageFilePath))
			{
				// With no language file, the current translation language is used.
				langName = Translations.CurrentLanguage.Name;
			}
			else
			{
				// Trimmed so a trailing newline or spaces in the file do not break the culture
				// lookup.
				langName = File.ReadAllText(LanguageFilePath).Trim();
			}

			// This sets the field directly, so loading never rewrites the language file. An
			// unknown culture name in the file keeps the current language.
			CultureInfo language;
			try
			{
				language = CultureInfo.GetCultureInfo(langName);
			}
			catch (CultureNotFoundException ex)
			{
				FLog.Warn($"Unknown GUI language '{langName}'; keeping the current language.", ex);
				return;
			}
			SetGuiLanguage_Locked(language, out _);
		}
		#endregion /GUI Language

		#region PullingView MainWindow Status

		public static WindowStatus PullingView_MainWindowStatus
		{
			get { lock (syncLock) { return _pullingView_MainWindowStatus; } }
			set
			{
				lock (syncLock)
				{
					if (_pullingView_MainWindowStatus == value)
					{
						return;
					}
					_pullingView_MainWindowStatus = value;
					MarkAsChanged();
				}
			}
		}

		private static void SavePullingView_MainWindowStatus(JObject obj)
		{
			WindowStatus status = PullingView_MainWindowStatus;
			if (status == null)
			{
				return;
			}
			// Stored as the JSON from ToJSON and read back with WindowStatus.Parse.
			obj.Add(new JProperty("pullingView_MainWindowStatus", status.ToJSON()));
		}

		private static void LoadPullingView_MainWindowStatus(JObject obj)
		{
			if (!obj.ContainsKey("pullingView_MainWindowStatus"))
			{
				PullingView_MainWindowStatus = null;
				return;
			}
			PullingView_MainWindowStatus = WindowStatus.Parse((JObject)obj["pullingView_MainWindowStatus"]);
		}
		#endregion /PullingView MainWindow Status

		/// <remarks>
		/// Logs some debug messages to the log file once it is opened.
		/// </remarks>
		internal static void EnableFileLogging()
		{
			// Log files go into a logs folder under the settings directory.
			FLog.DirPath = Path.GetFullPath(Path.Combine(AppSettings.SettingsDirPath, "logs"));
			FLog.FileNamePrefix = LogPrefix_PullingView;
			FLog.ExceptionFormatter = ex => PullingErrorReport.Print(ex);
			// Runs each time a log file is opened and writes a header line with the app version
			// and UTC offset.
			FLog.LogFileOpened += (filePath, timestamp) =>
			{
				// The leading space turns "K" into a custom format; a lone "K" would be read as a
				// standard format specifier and throw. Trim then removes the space.
				string utcOffset = DateTime.Now.ToString(" K", CultureInfo.InvariantCulture).Trim(); // Should look something like "+02:00" on the time of writing.
				Version appVersion = PullingErrorReport.ParseVersionString();
				FLog.Debug($"Log file opened. App version: {appVersion}. UTC offset: {utcOffset}");
			};
			FLog.AllowCreatingLogFiles = true;

			// Forwards Zennorio's silent errors into the debug log, prefixed with the thread id.
			ZennorioUtils.SilentErrorLog += info =>
			{
				FLog.Debug($"[{info.ManagedThreadId}] " + info.Message, info.Ex, info.FilePath, info.MemberName, info.FileLineNumber);
			};

			FLog.CompressCsvFiles();
		}

		#region Recent tree species

		public static RecentTreeSpeciesList RecentTreeSpecies { get; }

		/// <summary>
		/// Runs before the first member access. It loads the embedded taxonomy that
		/// LoadRecentTreeSpecies resolves IDs against, and ties list edits to the dirty flag.
		/// </summary>
		static AppSettings()
		{
			LatestTaxonomy.LoadEmbedded();
			RecentTreeSpecies = new RecentTreeSpeciesList();
			RecentTreeSpecies.ListChanged += (s, e) => MarkAsChanged();
		}

		private static void SaveRecentTreeSpecies(JObject obj)
		{
			JArray array = new JArray();
			foreach (var node in RecentTreeSpecies)
			{
				// Only node IDs are stored; nodes are rebuilt from the taxonomy database on load.
				array.Add(node.Id);
			}
			obj.Add(new JProperty("recentTreeSpecies", array));
		}


		private static void LoadRecentTreeSpecies(JObject obj)
		{
			if (!obj.ContainsKey("recentTreeSpecies"))
			{
				// A missing key empties the list.
				RecentTreeSpecies.Set(new TaxonomyNode[0]);
				return;
			}

			JArray array = (JArray)obj["recentTreeSpecies"];
			TaxonomyDatabase db = LatestTaxonomy.GetOrWaitForDB();
			// IDs the database cannot resolve are dropped and order is kept: [12, 99, 7] with 99
			// unknown gives the nodes for 12 and 7. A non-integer entry throws and sends the load
			// to defaults.
			TaxonomyNode[] taxonomyNodes = array.Children().Select(token => (int)token)
				.Select(id => db.FindNode(id)).Where(node => node != null).ToArray();

			RecentTreeSpecies.Set(taxonomyNodes);
		}
		#endregion /Recent tree species

		#region LastTaxonomyTabPageShownWasTree

		/// <summary>
		/// Used both as the initial value and when the key is missing from the file.
		/// </summary>
		private const bool Default_LastTaxonomyTabPageShownWasTree = false;
		private static bool _lastTaxonomyTabPageShownWasTree = Default_LastTaxonomyTabPageShownWasTree;

		/// <summary>
		/// Unlike the other settings, this property reads and writes its field without taking
		/// syncLock.
		/// </summary>
		public static bool LastTaxonomyTabPageShownWasTree
		{
			get { return _lastTaxonomyTabPageShownWasTree; }
			set
			{
				if (_lastTaxonomyTabPageShownWasTree == value)
				{
					return;
				}
				_lastTaxonomyTabPageShownWasTree = value;
				MarkAsChanged();
			}
		}

		private static void SaveLastTaxonomyTabPageShownWasTree(JObject obj)
		{
			// Always written, even when it equals the default.
			obj.Add(new JProperty("lastTaxonomyTabPageShownWasTree", LastTaxonomyTabPageShownWasTree));
		}

		private static void LoadLastTaxonomyTabPageShownWasTree(JObject obj)
		{
			if (!obj.ContainsKey("lastTaxonomyTabPageShownWasTree"))
			{
				LastTaxonomyTabPageShownWasTree = Default_LastTaxonomyTabPageShownWasTree;
				return;
			}
			// A value that cannot be converted to bool throws, and the load falls back to
			// defaults.
			LastTaxonomyTabPageShownWasTree = (bool)obj["lastTaxonomyTabPageShownWasTree"];
		}
		#endregion /LastTaxonomyTabPageShownWasTree
	}
}
