/*
 * Keeps the viewer's and the collector's user settings in one static class and stores them as
 * indented JSON in the app data directory. The viewer uses its own file and the collector uses
 * another. Each property guards its value with the shared syncLock, or is set by code that already
 * holds it. Setters call MarkAsChanged so that TrySaveSettingsIfChanged writes a file only after a
 * real change. TryLoadSettings resets every setting through LoadFrom_Unlocked and then clears the
 * flag. The GUI language lives in a separate text file that is written as soon as it changes, and
 * EnableFileLogging sets up the file log under the same directory.
 */
using Zennorio.Log;
using Zennorio.Taxonomy2;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using EldaRia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PullingCollect;
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using static Zennorio.Translation3.Translations;
using Path = System.IO.Path;
using IO = System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Zennorio.Translation3;
using PullingView.Report;

namespace PullingView
{
    static class AppSettings
    {
        /// <summary>
        /// One lock for all settings state. Monitor locks are reentrant, so the save and load paths
        /// can call property accessors that lock again on the same thread.
        /// </summary>
        static readonly object syncLock = new object();


        /// <summary>
        /// Dirty flag. Setters raise it, a successful save clears it, and every load clears it.
        /// </summary>
        static bool _hasChanged = false;
        public static bool HasChanged
        {
            get { lock (syncLock) { return _hasChanged; } }
            private set { lock (syncLock) { _hasChanged = value; } }
        }
        static void MarkAsChanged() => HasChanged = true;


        static JObject? _biomech_WindowSettings = null;

        static CultureInfo _guiLanguage = Translations.CurrentLanguage;


        static WindowStatus? _pullingView_MainWindowStatus = null;

        /// <summary>
        /// Neither SaveToJson_Unlocked nor LoadFrom_Unlocked touches this value, and its setter
        /// does not call MarkAsChanged.
        /// </summary>
        static RinstrumUnits.Units _rinstrumForceUnit = RinstrumUnits.Units.Autodetect;
        /// <summary>
        /// The force unit the collector assumes for Rinstrum readings; kept by the collector's
        /// settings.
        /// </summary>
        public static RinstrumUnits.Units RinstrumForceUnit
        {
            get { lock (syncLock) { return _rinstrumForceUnit; } }
            set { lock (syncLock) { _rinstrumForceUnit = value; } }
        }



        /// <summary>
        /// Both settings files, the language file and the logs folder all sit in this one
        /// directory.
        /// </summary>
        internal static string SettingsDirPath => Util.getAppdataDir();
        internal static string CollectorSettingsFilePath => Path.Combine(SettingsDirPath, "settings.json");
        internal static string ViewerSettingsFilePath => Path.Combine(SettingsDirPath, "settings_pullingview.json");
        static string LanguageFilePath => Path.Combine(SettingsDirPath, "language.txt");

        /// <summary>
        /// File name prefixes for log files. EnableFileLogging uses the viewer prefix.
        /// </summary>
        internal const string LogPrefix_PullingView = "pviewlog_";
        internal const string LogPrefix_PullingCollect = "pcolllog_";




        /// <summary>
        /// The viewer flag picks the file. The whole snapshot is written under the lock, and the
        /// flag is cleared only after the file write succeeds, so a failed write leaves HasChanged
        /// set and the next call tries again.
        /// </summary>
        public static void TrySaveSettingsIfChanged(bool viewer)
        {
            lock (syncLock)
            {
                try
                {
                    if (!HasChanged)
                        return;

                    JObject obj = SaveToJson_Unlocked();
                    SaveSettingsFile(viewer ? ViewerSettingsFilePath : CollectorSettingsFilePath, obj);

                    HasChanged = false;
                }
                catch (Exception ex)
                {
                    FLog.Error("Failed to save settings file!", ex);
                }
            }
        }
        /// <summary>
        /// On the viewer side, the collector's file is first copied over when no viewer file exists
        /// yet. If there is still none, empty JSON loads the defaults. For the collector, a missing
        /// file throws inside LoadSettingsFile and lands in the catch, which also falls back to
        /// defaults.
        /// </summary>
        public static void TryLoadSettings(bool viewer)
        {
            lock (syncLock)
            {
                try
                {
                    if (viewer) {
                        TryCopyCollectorSettingsFileIfRequired();
                        if (!IO.File.Exists(ViewerSettingsFilePath)) {
                            LoadFrom_Unlocked(new JObject());
                            return;
                        }
                    }

                    LoadFrom_Unlocked(LoadSettingsFile(viewer ? ViewerSettingsFilePath : CollectorSettingsFilePath));
                }
                catch (Exception ex)
                {
                    // Any failure in a single key, such as a value of the wrong JSON type, ends up
                    // here, and the retry with an empty object then resets every setting, not just
                    // the broken one.
                    FLog.Error("Failed to load settings file!", ex);
                    try {
                        LoadFrom_Unlocked(new JObject());
                    } catch (Exception ex2) {
                        FLog.Error("Failed to load empty settings!", ex2);
                    }
                }
                finally
                {
                    // Loading goes through setters that raise the dirty flag; clearing it here
                    // keeps a fresh load, even of defaults, from being saved back at once.
                    HasChanged = false;
                }
            }
        }


        /// <summary>
        /// Builds a fresh object on every save. Keys whose value is null are left out by their Save
        /// methods, and their Load methods treat a missing key as null.
        /// </summary>
        static JObject SaveToJson_Unlocked()
        {
            JObject obj = new JObject();
            SaveBiomechWindowSettings(obj);
            SavePullingView_MainWindowStatus(obj);
            SaveRecentTreeSpecies(obj);
            SaveLastTaxonomyTabPageShownWasTree(obj);
            SaveLastReportTemplateFilePath(obj);
            SaveReportTemplatePaths(obj);
            SavePlotImageExportOptions(obj);
            return obj;
        }

        /// <summary>
        /// LoadGuiLanguage ignores the JSON and reads the language file, so the language is
        /// reloaded even when the settings file failed.
        /// </summary>
        static void LoadFrom_Unlocked(JObject settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            LoadBiomechWindowSettings(settings);
            LoadGuiLanguage();
            LoadPullingView_MainWindowStatus(settings);
            LoadRecentTreeSpecies(settings);
            LoadLastTaxonomyTabPageShownWasTree(settings);
            LoadLastReportTemplateFilePath(settings);
            LoadReportTemplatePaths(settings);
            LoadPlotImageExportOptions(settings);
        }


        static void SaveSettingsFile(string filePath, JObject settings)
        {
            // Creates the settings directory on first save. The writer opens with append false, so
            // the file is overwritten.
            IO.Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            using IO.StreamWriter sw = new IO.StreamWriter(filePath, false);
            using JsonTextWriter writer = new Newtonsoft.Json.JsonTextWriter(sw);
            writer.Formatting = Newtonsoft.Json.Formatting.Indented;
            settings.WriteTo(writer);
        }
        static JObject LoadSettingsFile(string filePath)
        {
            using IO.StreamReader sr = new IO.StreamReader(filePath);
            using JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(sr);
            // With date parsing off, strings that look like dates stay plain strings instead of
            // becoming DateTime values that would be written back in another format.
            reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
            // The cast throws when the file's root is not a JSON object; TryLoadSettings catches
            // that and loads defaults.
            return (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader, new Newtonsoft.Json.Linq.JsonLoadSettings() { LineInfoHandling = LineInfoHandling.Load });
        }
        static void TryCopyCollectorSettingsFileIfRequired()
        {
            // Copies only once, when the viewer has no file of its own yet, so the viewer starts
            // from the collector's settings and later edits stay separate.
            if (IO.File.Exists(ViewerSettingsFilePath) || !IO.File.Exists(CollectorSettingsFilePath))
                return;

            // Sharing violation possible
            for (int i = 0; i < 3; i++) {
                try {
                    IO.File.Copy(CollectorSettingsFilePath, ViewerSettingsFilePath, true);
                } catch (Exception ex) {
                    FLog.Warn($"Failed to copy collector settings file! (i == {i})", ex);
                    Thread.Sleep(50);
                    continue;
                }
                break;
            }
        }





        public static Newtonsoft.Json.Linq.JObject? Biomech_WindowSettings
        {
            get { lock (syncLock) { return _biomech_WindowSettings; } }
            set
            {
                lock (syncLock)
                {
                    // Assigning the same value does not count as a change.
                    if (_biomech_WindowSettings == value)
                        return;
                    _biomech_WindowSettings = value;
                    MarkAsChanged();
                }
            }
        }
        static void SaveBiomechWindowSettings(JObject obj)
        {
            var o = Biomech_WindowSettings;
            if (o == null)
                return;
            // The object is stored as is, not converted.
            obj.Add(new JProperty("biomechWindowSettings", o));
        }
        static void LoadBiomechWindowSettings(JObject obj)
        {
            if (!obj.ContainsKey("biomechWindowSettings")) {
                Biomech_WindowSettings = null;
                return;
            }
            // Throws when the stored value is not a JSON object.
            Biomech_WindowSettings = (JObject)obj["biomechWindowSettings"]!;
        }




        public static CultureInfo GuiLanguage
        {
            get { lock (syncLock) { return _guiLanguage; } }
            set
            {
                // The lock is taken and released inside this call, so the file write below runs
                // outside the lock.
                SetGuiLanguage_Locked(value, out bool languageChanged);
                if (!languageChanged)
                    return;

                // The language is written to its own file at once, not through HasChanged.
                // SaveGuiLanguage rejects a null or empty name by throwing, after the in-memory
                // language has already changed.
                SaveGuiLanguage(_guiLanguage.Name);
            }
        }
        static void SetGuiLanguage_Locked(CultureInfo language, out bool languageChanged)
        {
            if (language == null)
                throw new ArgumentNullException(nameof(language));
            lock (syncLock) {
                // Equality is decided by LanguageComparer.Default, so an equal culture is not
                // stored again.
                if (LanguageComparer.Default.Equals(_guiLanguage, language)) {
                    languageChanged = false;
                    return;
                }
                _guiLanguage = language;
                languageChanged = true;
            }
        }
        static void SaveGuiLanguage(string langName)
        {
            if (string.IsNullOrEmpty(langName))
                throw new ArgumentException("Invalid language!");
            IO.Directory.CreateDirectory(Path.GetDirectoryName(LanguageFilePath)!);
            IO.File.WriteAllText(LanguageFilePath, langName.Trim());
        }
        /// <summary>
        /// Without a language file, the current translation language is used. An unknown name in
        /// the file, which makes GetCultureInfo throw CultureNotFoundException, is logged and the
        /// current language is kept. The file is never written from here.
        /// </summary>
        internal static void LoadGuiLanguage()
        {
            string langName;
            if (!IO.File.Exists(LanguageFilePath))
                langName = CurrentLanguage.Name;
            else
                langName = IO.File.ReadAllText(LanguageFilePath).Trim();
            CultureInfo language;
            try {
                language = CultureInfo.GetCultureInfo(langName);
            } catch (CultureNotFoundException ex) {
                FLog.Warn($"Unknown GUI language '{langName}'; keeping the current language.", ex);
                return;
            }
            SetGuiLanguage_Locked(language, out _);
        }





        public static WindowStatus? PullingView_MainWindowStatus
        {
            get { lock (syncLock) { return _pullingView_MainWindowStatus; } }
            set
            {
                lock (syncLock)
                {
                    // Same value means no change mark.
                    if (_pullingView_MainWindowStatus == value)
                        return;

                    _pullingView_MainWindowStatus = value;
                    MarkAsChanged();
                }
            }
        }
        static void SavePullingView_MainWindowStatus(JObject obj)
        {
            var o = PullingView_MainWindowStatus;
            if (o == null)
                return;
            // Stored in the form WindowStatus.ToJSON produces and read back with
            // WindowStatus.Parse.
            obj.Add(new JProperty("pullingView_MainWindowStatus", o.ToJSON()));
        }
        static void LoadPullingView_MainWindowStatus(JObject obj)
        {
            if (!obj.ContainsKey("pullingView_MainWindowStatus")) {
                PullingView_MainWindowStatus = null;
                return;
            }
            PullingView_MainWindowStatus = WindowStatus.Parse((JObject)obj["pullingView_MainWindowStatus"]!);
        }







        /// <summary>
        /// Field initializers such as syncLock and ReportTemplates have already run. The embedded
        /// taxonomy is loaded before the species list exists, and every later change to the list
        /// marks the settings as changed.
        /// </summary>
        static AppSettings()
        {
            LatestTaxonomy.LoadEmbedded();
            RecentTreeSpecies = new RecentTreeSpeciesList();
            RecentTreeSpecies.ListChanged += (object s, EventArgs e) => MarkAsChanged();
        }

        public static RecentTreeSpeciesList RecentTreeSpecies { get; }

        static void SaveRecentTreeSpecies(JObject obj)
        {
            JArray jarray = new JArray();
            // Only node ids are stored, in list order.
            foreach (TaxonomyNode node in RecentTreeSpecies)
                jarray.Add(node.Id);

            obj.Add(new JProperty("recentTreeSpecies", jarray));
        }
        static void LoadRecentTreeSpecies(JObject obj)
        {
            if (!obj.ContainsKey("recentTreeSpecies")) {
                RecentTreeSpecies.Set(Array.Empty<TaxonomyNode>());
                return;
            }

            JArray jarray = (JArray)obj["recentTreeSpecies"]!;

            // May wait until the taxonomy database is ready.
            TaxonomyDatabase db = LatestTaxonomy.GetOrWaitForDB();
            // Ids with no node in the current database are dropped. For example, a stored [12, 99,
            // 7] where 99 is no longer found gives a list of nodes 12 and 7. A token that is not
            // an integer throws and sends the whole load to defaults.
            TaxonomyNode[] nodes = jarray
                .Children()
                .Select((JToken token) => (int)token)
                .Select((int id) => db.FindNode(id))
                .Where((TaxonomyNode? node) => node != null)
                .ToArray()!;

            RecentTreeSpecies.Set(nodes!);
        }








        /// <summary>
        /// Used when the key is missing from the file.
        /// </summary>
        const bool Default_LastTaxonomyTabPageShownWasTree = false;

        static bool _lastTaxonomyTabPageShownWasTree = false;
        public static bool LastTaxonomyTabPageShownWasTree
        {
            get { return _lastTaxonomyTabPageShownWasTree; }
            set
            {
                if(_lastTaxonomyTabPageShownWasTree == value)
                    return;
                _lastTaxonomyTabPageShownWasTree = value;
                MarkAsChanged();
            }
        }

        static void SaveLastTaxonomyTabPageShownWasTree(JObject obj)
        {
            // Always written, even when it holds the default.
            obj.Add(new JProperty("lastTaxonomyTabPageShownWasTree", LastTaxonomyTabPageShownWasTree));
        }
        static void LoadLastTaxonomyTabPageShownWasTree(JObject obj)
        {
            if (!obj.ContainsKey("lastTaxonomyTabPageShownWasTree")) {
                LastTaxonomyTabPageShownWasTree = Default_LastTaxonomyTabPageShownWasTree;
                return;
            }
            LastTaxonomyTabPageShownWasTree = (bool)obj["lastTaxonomyTabPageShownWasTree"]!;
        }








        static string? _lastReportTemplateFilePath = null;
        public static string? LastReportTemplateFilePath
        {
            get
            {
                return _lastReportTemplateFilePath;
            }
            set
            {
                // Compares through FileLocker.IsSamePath, so a different spelling of the same path
                // does not mark a change.
                if (FileLocker.IsSamePath(_lastReportTemplateFilePath, value))
                    return;
                _lastReportTemplateFilePath = value;
                MarkAsChanged();
            }
        }
        static void SaveLastReportTemplateFilePath(JObject obj)
        {
            // A null path is written as a JSON null.
            obj.Add(new JProperty("lastReportTemplateFilePath", LastReportTemplateFilePath));
        }
        static void LoadLastReportTemplateFilePath(JObject obj)
        {
            if (!obj.ContainsKey("lastReportTemplateFilePath")) {
                // The load sets the field directly and skips the setter's change mark;
                // TryLoadSettings clears the flag afterwards anyway.
                _lastReportTemplateFilePath = null;
                return;
            }
            _lastReportTemplateFilePath = (string?)obj["lastReportTemplateFilePath"];
        }



        public static TemplateList ReportTemplates { get; } = new Report.TemplateList();


        /// <summary>
        /// The template list reports whether ordering it changed its members, and only then are the
        /// settings marked changed.
        /// </summary>
        internal static TemplateList.TemplateFile[] GetOrderedReportTemplateFiles()
        {
            var value = ReportTemplates.GetOrderedTemplateFiles_CallFromAppSettings(out bool memberChanged);
            if (memberChanged)
                MarkAsChanged();
            return value;
        }
        internal static void MoveReportTemplateToTop(string templateFilePath)
        {
            ReportTemplates.MoveToTop_CallFromAppSettings(templateFilePath, out bool memberChanged);
            if (memberChanged)
                MarkAsChanged();
        }
        static void SaveReportTemplatePaths(JObject obj)
        {
            obj.Add(new JProperty("reportTemplateFilePaths", ReportTemplates.ToJArray()));
        }
        static void LoadReportTemplatePaths(JObject obj)
        {
            if (!obj.ContainsKey("reportTemplateFilePaths")) {
                // Don't use defaults in this case - the list can be filled after setting is loaded
                return;
            }
            ReportTemplates.LoadFrom((JArray)obj["reportTemplateFilePaths"]!);
        }







        /// <summary>
        /// Remembered choices for the plot image export dialog. As a record it compares by value,
        /// which the PlotImageExportOptions setter relies on.
        /// </summary>
        internal record PlotExportOptions(bool UseCustomImageSize, int CustomWidthPx, int CustomHeightPx, int CustomDpi, bool ShowSizeInPixels)
        {
            internal void ApplyTo(ExportImageForm exportForm)
            {
                if (exportForm is null)
                    throw new ArgumentNullException(nameof(exportForm));
                exportForm.UseCustomImageSize = UseCustomImageSize;
                // A width, height or DPI of zero or less is not applied, so the form keeps its own
                // values; FromJObject yields 0, 0 and 300 when custom sizing was off.
                if (CustomWidthPx > 0 && CustomHeightPx > 0)
                    exportForm.CustomImageSizePx = new Size(CustomWidthPx, CustomHeightPx);
                if (CustomDpi > 0)
                    exportForm.CustomImageDPI = CustomDpi;
                exportForm.ShowCustomSizeInPixels = ShowSizeInPixels;
            }
            internal static PlotExportOptions? From(ExportImageForm exportForm, PlotExportOptions? prevExportOptions)
            {
                if (exportForm is null)
                    return null;

                var finalDims = exportForm.FinalImageDimensions;
                // True when the final image equals the plot's original size and DPI.
                bool defaultStateApplied = exportForm.OriginalImageSizePx.Width == finalDims.Item1 && exportForm.OriginalImageSizePx.Height == finalDims.Item2 && exportForm.OriginalImageDpi == finalDims.Item3;
                // Custom values are taken only when custom sizing is on and the result differs
                // from the original. For example, with an original of 800x600 at 96 DPI and a
                // custom 1600x1200 at 300 DPI, 1600, 1200 and 300 are kept. If custom sizing is on
                // but the result is 800x600 at 96, the previous values stay, or 0, 0 and 300 when
                // there were none.
                bool customSizeChanged = exportForm.UseCustomImageSize && !defaultStateApplied;

                return new PlotExportOptions(
                    exportForm.UseCustomImageSize,
                    customSizeChanged       ? finalDims.Item1                     : prevExportOptions?.CustomWidthPx  ?? 0,
                    customSizeChanged       ? finalDims.Item2                     : prevExportOptions?.CustomHeightPx ?? 0,
                    customSizeChanged       ? finalDims.Item3                     : prevExportOptions?.CustomDpi      ?? 300,
                    customSizeChanged || prevExportOptions == null ? exportForm.ShowCustomSizeInPixels : prevExportOptions.ShowSizeInPixels
                );
            }

            internal JObject ToJObject()
            {
                return new JObject(
                    new JProperty("useCustomImageSize", UseCustomImageSize),
                    new JProperty("customWidthPx",      CustomWidthPx),
                    new JProperty("customHeightPx",     CustomHeightPx),
                    new JProperty("customDpi",          CustomDpi),
                    new JProperty("showSizeInPixels",   ShowSizeInPixels)
                );
            }
            internal static PlotExportOptions? FromJObject(JObject obj)
            {
                // Without this key no options are restored.
                if(!obj.ContainsKey("useCustomImageSize"))
                    return null;
                bool UseCustomImageSize = (bool)obj["useCustomImageSize"]!;
                int CustomWidthPx = 0;
                if(obj.ContainsKey("customWidthPx"))
                    CustomWidthPx = (int)obj["customWidthPx"]!;
                else if(UseCustomImageSize)
                    return null;
                int CustomHeightPx = 0;
                if(obj.ContainsKey("customHeightPx"))
                    CustomHeightPx = (int)obj["customHeightPx"]!;
                else if(UseCustomImageSize)
                    return null;
                int CustomDpi = 300;
                if(obj.ContainsKey("customDpi"))
                    CustomDpi = (int)obj["customDpi"]!;
                else if(UseCustomImageSize)
                    return null;
                // Defaults to true when the key is missing.
                bool ShowSizeInPixels = true;
                if(obj.ContainsKey("showSizeInPixels"))
                    ShowSizeInPixels = (bool)obj["showSizeInPixels"]!;

                return new PlotExportOptions(UseCustomImageSize, CustomWidthPx, CustomHeightPx, CustomDpi, ShowSizeInPixels);
            }
        }


        static PlotExportOptions? _plotImageExportOptions = null;
        public static PlotExportOptions? PlotImageExportOptions
        {
            get {
                return _plotImageExportOptions;
            }
            set {
                // Value equality of the record means an equal set of options does not mark a
                // change.
                if(_plotImageExportOptions == value)
                    return;
                _plotImageExportOptions = value;
                MarkAsChanged();
            }
        }




        static void SavePlotImageExportOptions(JObject obj)
        {
            if(PlotImageExportOptions == null)
                return;

            obj.Add(new JProperty("plotExportOptions", PlotImageExportOptions.ToJObject()));
        }
        static void LoadPlotImageExportOptions(JObject obj)
        {
            if(!obj.ContainsKey("plotExportOptions")) {
                _plotImageExportOptions = null;
                return;
            }

            // FromJObject may return null, so a stored but incomplete entry loads as no options.
            _plotImageExportOptions = PlotExportOptions.FromJObject((obj["plotExportOptions"] as JObject)!);
        }





        #region Logging

        internal static void EnableFileLogging()
        {
            // Logs go to a "logs" folder under the settings directory, turned into a full path.
            FLog.DirPath = Path.GetFullPath(Path.Combine(SettingsDirPath, "logs"));
            FLog.FileNamePrefix = LogPrefix_PullingView;
            FLog.ExceptionFormatter = (Exception ex) => PullingErrorReport.Print(ex);
            FLog.LogFileOpened += (string filePath, DateTime timestamp) => {
                // A lone "K" would be read as a standard format specifier and throw, so a leading
                // space makes it a custom format and Trim removes the space again, giving an
                // offset such as "+02:00".
                string utcOffsetString = DateTime.Now.ToString(" K", CultureInfo.InvariantCulture).Trim();
                Version appVersion = PullingErrorReport.ParseVersionString();
                FLog.Debug($"Log file opened. App version: {appVersion}. UTC offset: {utcOffsetString}");
            };
            FLog.AllowCreatingLogFiles = true;

            // Errors the Zennorio utilities report quietly are forwarded to the debug log with
            // their source location.
            ZennorioUtils.SilentErrorLog += (t) => FLog.Debug($"[{t.AssemblyTag}] {t.Message}", t.exception, t.FilePath, t.MemberName, t.LineNumber);

            FLog.CompressCsvFiles();
        }

        #endregion
    }
}
