/*
 * Builds a diagnostic error report for the application. The report holds an optional exception,
 * the newest view and collector logs, the in-memory log, the two settings files and, for log-only
 * reports, today's serial recordings, all collected into one ErrorReportBuilder. The private
 * constructor seeds that builder with the app name, parsed version, settings directory and GUI
 * language. The static FromException and FromLogs factories then call the Add helpers; the log,
 * settings and serial-log helpers record their own failures on the builder's info instead of
 * throwing. HandleUsingErrorReportForm ties it together for the UI: it tags the exception with its
 * call site, builds the report on a worker thread, runs a callback, and then moves to the form's
 * thread to show a dialog and either save and send, or only save. The user's email is kept in a
 * text file under the settings directory between dialogs.
 */
using Zennorio.ErrorReport;
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinFormsUtils = Zennorio.WinForms.Utils.WinFormsUtils;
using System.Windows.Forms;
using Zennorio.SerialRecorder;

namespace PullingCollect
{
    /// <summary>
    /// Wraps one ErrorReportBuilder; instances come only from the static factories because the
    /// constructor is private.
    /// </summary>
    public class PullingErrorReport
    {
        /// <summary>
        /// Holds the report metadata (Info) and the files to package; every public member reads or
        /// writes through it.
        /// </summary>
        private readonly ErrorReportBuilder errorReportBuilder;

        /// <summary>
        /// Reads the settings directory and GUI language from PullingView.AppSettings, so those
        /// must be available before any report is built. The exception may be null, as FromLogs
        /// passes it. A version string that cannot be parsed becomes 0.0 through
        /// TryParseVersionString rather than failing construction.
        /// </summary>
        private PullingErrorReport(Exception exception)
        {
            this.errorReportBuilder = new ErrorReportBuilder(
                "PullingCollect",
                TryParseVersionString(),
                "Desktop",
                PullingView.AppSettings.SettingsDirPath,
                checkAndDeleteFiles: false);

            this.errorReportBuilder.Info.AppLanguage = PullingView.AppSettings.GuiLanguage;
            this.errorReportBuilder.Info.Exception = exception;
        }

        /// <summary>
        /// Rejects null up front, unlike FromLogs; any other failure while building is logged and
        /// yields null, so callers must check the result. Adds the current project, newest logs and
        /// settings files but no serial recordings.
        /// </summary>
        public static PullingErrorReport FromException(Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            try
            {
                PullingErrorReport pullingErrorReport = new PullingErrorReport(exception);

                pullingErrorReport.AddCurrentProject();
                pullingErrorReport.AddLogFiles();
                pullingErrorReport.AddAppSettingsFiles();

                return pullingErrorReport;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to create error report!", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a report with no exception, so HasException is false; the project is added only
        /// on request, and today's serial recordings are included. Returns null if construction
        /// throws.
        /// </summary>
        public static PullingErrorReport FromLogs(bool addCurrentProject = false)
        {
            try
            {
                PullingErrorReport pullingErrorReport = new PullingErrorReport(null);

                if (addCurrentProject)
                {
                    pullingErrorReport.AddCurrentProject();
                }

                pullingErrorReport.AddLogFiles();
                pullingErrorReport.AddAppSettingsFiles();
                pullingErrorReport.AddTodaysSerialLogFiles();

                return pullingErrorReport;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to create error report!", ex);
                return null;
            }
        }

        public Exception Exception
        {
            get { return this.errorReportBuilder.Info.Exception; }
        }

        public bool HasException
        {
            get { return this.Exception != null; }
        }

        /// <summary>
        /// Null until the dialog outcome is known; HandleUsingErrorReportForm sets it after the
        /// dialog closes and before saving.
        /// </summary>
        public bool? UserClickedSend
        {
            get { return this.errorReportBuilder.Info.UserClickedSend; }
            set { this.errorReportBuilder.Info.UserClickedSend = value; }
        }

        internal bool IsSilentReport
        {
            get { return this.errorReportBuilder.Info.IsSilentReport; }
            set { this.errorReportBuilder.Info.IsSilentReport = value; }
        }

        /// <summary>
        /// ParseVersionString expects the version number to be the first whitespace-separated token
        /// of this text.
        /// </summary>
        internal static string GetRawVersionString()
        {
            return MainForm.GetVersionText();
        }

        /// <summary>
        /// Splits on whitespace (a null separator array) and drops empty entries, then parses the
        /// first token; e.g. "1.4.2 beta" gives 1.4.2. Throws on null or empty text and, through
        /// Version.Parse, on a first token that is not a version.
        /// </summary>
        internal static Version ParseVersionString()
        {
            string versionRaw = GetRawVersionString();

            if (string.IsNullOrEmpty(versionRaw))
            {
                throw new Exception("No version found!");
            }

            string[] fields = versionRaw.Split(
                separator: (char[])null,
                options: StringSplitOptions.RemoveEmptyEntries);

            string versionStr = fields[0];
            return Version.Parse(versionStr);
        }

        /// <summary>
        /// Swallows every parse failure and returns version 0.0, so a bad version string never
        /// stops a report from being built.
        /// </summary>
        private static Version TryParseVersionString()
        {
            try
            {
                return ParseVersionString();
            }
            catch
            {
                return new Version();
            }
        }

        private void AddCurrentProject()
        {
        }

        /// <summary>
        /// Skips an empty name or content and any name already present. A file whose zip path ends
        /// with fileName, compared without case, counts as a duplicate, so "a/proj.json" blocks
        /// adding "proj.json". Errors are recorded on the report info instead of thrown.
        /// </summary>
        private void AddProjectFileText(string fileName, string fileContent)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(fileContent))
                {
                    return;
                }

                // Don't add project twice
                if (this.errorReportBuilder.Files.Any(f =>
                {
                    return f.ZipFilePath?.EndsWith(fileName, StringComparison.OrdinalIgnoreCase) == true;
                }))
                {
                    return;
                }

                this.errorReportBuilder.AddTextFile(fileName, fileContent, compress: false);
            }
            catch (Exception ex)
            {
                this.errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddProjectFileText), ex);
            }
        }

        /// <summary>
        /// A missing path is ignored, and the file goes to the archive root under its bare name, so
        /// two paths with the same file name map to the same destination. If even recording the
        /// failure throws, that exception is dropped, so this method does not throw to the caller.
        /// </summary>
        public void TryAddFileToZipRoot(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return;
                }

                this.errorReportBuilder.AddFile(
                    sourceFilePath: filePath,
                    destinationFilePath: Path.GetFileName(filePath),
                    compress: false);
            }
            catch (Exception ex)
            {
                try
                {
                    this.errorReportBuilder.Info.SetErrorReportInternalException(nameof(TryAddFileToZipRoot), ex);
                }
                catch
                {
                    // Can't do anything else.
                }
            }
        }

        /// <summary>
        /// Adds only the last file of each log family in case-insensitive name order; e.g.
        /// pviewlog_a and pviewlog_b yield pviewlog_b. Then adds the flushed memory log as a CSV
        /// text entry.
        /// </summary>
        private void AddLogFiles()
        {
            try
            {
                string logDirPath = FLog.DirPath;

                if (!Directory.Exists(logDirPath))
                {
                    return;
                }

                // Only the top level of the log directory is searched; subfolders are ignored.
                string[] logFilePaths = Directory.GetFiles(
                    logDirPath,
                    searchPattern: "*",
                    searchOption: SearchOption.TopDirectoryOnly);

                if (logFilePaths == null || logFilePaths.Length == 0)
                {
                    return;
                }

                string[] pviewLogs = logFilePaths
                    .Where(path => Path.GetFileName(path).StartsWith("pviewlog_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(str => str, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                string[] collectLogs = logFilePaths
                    .Where(path => Path.GetFileName(path).StartsWith("pcolllog_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(str => str, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Files ending in .zst are flagged as already compressed by the local helper; all
                // others are added uncompressed.
                if (pviewLogs.Length > 0)
                {
                    this.errorReportBuilder.AddFile(
                        sourceFilePath: pviewLogs.Last(),
                        destinationFilePath: "logs/" + Path.GetFileName(pviewLogs.Last()),
                        compress: false,
                        isAlreadyCompressed: IsAlreadyCompressed(pviewLogs.Last()));
                }

                if (collectLogs.Length > 0)
                {
                    this.errorReportBuilder.AddFile(
                        sourceFilePath: collectLogs.Last(),
                        destinationFilePath: "logs/" + Path.GetFileName(collectLogs.Last()),
                        compress: false,
                        isAlreadyCompressed: IsAlreadyCompressed(collectLogs.Last()));
                }

                // An empty memory log adds nothing.
                string memoryLog = FLog.FlushMemoryLogToString(true);

                if (!string.IsNullOrEmpty(memoryLog))
                {
                    this.errorReportBuilder.AddTextFile("logs/memory_log.csv", memoryLog, compress: false);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps; e.g. an error on the view log skips the
                // collector and memory logs. The failure is recorded, not thrown.
                this.errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddLogFiles), ex);
            }

            bool IsAlreadyCompressed(string filePathWithExt)
            {
                return filePathWithExt.EndsWith(".zst", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Each settings file is added to the archive root only if it exists; a failure on the
        /// collector file skips the viewer file.
        /// </summary>
        private void AddAppSettingsFiles()
        {
            try
            {
                if (File.Exists(PullingView.AppSettings.CollectorSettingsFilePath))
                {
                    this.errorReportBuilder.AddFileToRoot(
                        filePath: PullingView.AppSettings.CollectorSettingsFilePath,
                        compress: false);
                }

                if (File.Exists(PullingView.AppSettings.ViewerSettingsFilePath))
                {
                    this.errorReportBuilder.AddFileToRoot(
                        filePath: PullingView.AppSettings.ViewerSettingsFilePath,
                        compress: false);
                }
            }
            catch (Exception ex)
            {
                this.errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddAppSettingsFiles), ex);
            }
        }

        /// <summary>
        /// Lists files with the recorder's output extension in the serial recording folder and
        /// keeps those whose name starts with the prefix generated from the current local date,
        /// placing each under seriallog/. A missing folder makes Directory.GetFiles throw, which is
        /// recorded on the report info.
        /// </summary>
        private void AddTodaysSerialLogFiles()
        {
            try
            {
                string seriallogPrefix = GetSerialLogPrefixForToday();
                string[] todaysSerialLogFiles = Directory.GetFiles(SerialRecordingsDirPath, "*" + BackgroundMultiFileWriter.OutputFileExtension, SearchOption.TopDirectoryOnly)
                    .Where(path => FileNameStartsWith(seriallogPrefix, path))
                    .ToArray();

                foreach (string filePath in todaysSerialLogFiles)
                {
                    string destPath = "seriallog/" + Path.GetFileName(filePath);

                    this.errorReportBuilder.AddFile(
                        sourceFilePath: filePath,
                        destinationFilePath: destPath,
                        compress: false,
                        isAlreadyCompressed: false);
                }
            }
            catch (Exception ex)
            {
                this.errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddTodaysSerialLogFiles), ex);
            }
        }

        internal static string SerialRecordingsDirPath
        {
            get { return Path.Combine(PullingView.AppSettings.SettingsDirPath, "seriallog"); }
        }

        internal static string GetSerialLogPrefixForToday()
        {
            return BackgroundMultiFileWriter.GenerateFileNamePrefixFromDate(DateTime.Now);
        }

        /// <summary>
        /// Case-insensitive prefix test on the file name only; a null file name yields false.
        /// </summary>
        internal static bool FileNameStartsWith(string prefix, string filePath)
        {
            return Path.GetFileName(filePath)?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        /// <summary>
        /// Returns false without trying when no settings directory is known, and false on any
        /// exception. A non-null exception from the directory helper is logged but does not change
        /// the returned success flag.
        /// </summary>
        public async Task<bool> TrySaveAndSendAsync(
            CancellationToken cancellationToken,
            IProgress<int> progress = null)
        {
            try
            {
                string reportsDirPath = ErrorReportsDirPath;

                if (string.IsNullOrEmpty(reportsDirPath))
                {
                    return false;
                }

                (bool success, Exception fileDeleteException) = await ErrorReportDirectory.TrySaveAndSendAsync(
                    this.errorReportBuilder,
                    reportsDirPath,
                    cancellationToken,
                    progress);

                if (fileDeleteException != null)
                {
                    FLog.Error("ErrorReportDirectory.TrySaveAndSendAsync returned an exception!", fileDeleteException);
                }

                return success;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to send error report", ex);
                return false;
            }
        }

        /// <summary>
        /// Synchronous counterpart that only saves; the saved path from the helper is discarded.
        /// </summary>
        public bool TrySave()
        {
            try
            {
                string reportsDirPath = ErrorReportsDirPath;

                if (string.IsNullOrEmpty(reportsDirPath))
                {
                    return false;
                }

                bool success = ErrorReportDirectory.TrySave(
                    this.errorReportBuilder,
                    reportsDirPath,
                    out string _,
                    out Exception fileDeleteException);

                if (fileDeleteException != null)
                {
                    FLog.Error("ErrorReportDirectory.TrySave returned an exception!", fileDeleteException);
                }

                return success;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to save error report", ex);
                return false;
            }
        }

        /// <summary>
        /// Null when the settings directory is unset, which makes TrySave and TrySaveAndSendAsync
        /// return false.
        /// </summary>
        public static string ErrorReportsDirPath
        {
            get
            {
                string settingsDirPath = PullingView.AppSettings.SettingsDirPath;

                if (string.IsNullOrEmpty(settingsDirPath))
                {
                    return null;
                }

                return Path.Combine(settingsDirPath, "errorReports");
            }
        }

        public static void BeginSendUnsentReports()
        {
            ErrorReportDirectory.BeginSendUnsentReports(PullingErrorReport.ErrorReportsDirPath);
        }

        public override string ToString()
        {
            return this.errorReportBuilder.Info.ToString();
        }

        public static string Print(Exception ex)
        {
            return ErrorReportBuilder.Print(ex);
        }

        /// <summary>
        /// Being async void, nothing it throws after its first await reaches the caller, so each
        /// stage catches or checks its own failure. A null exception returns at once.
        /// </summary>
        internal static async void HandleUsingErrorReportForm(
            Form mainForm,
            Exception exception,
            string file,
            string member,
            int line,
            Action<PullingErrorReport> onReportCreated)
        {
            if (exception == null)
            {
                return;
            }

            // Stores only the file's name with line and member; e.g. C:\src\Main.cs, 42, Load
            // becomes "Main.cs:42; Load".
            exception.Data.SafeAdd(
                "HandleException_CallSite",
                string.Format("{0}:{1}; {2}", Path.GetFileName(file), line, member));

            // Gathering files runs off the calling thread; a null result means building failed and
            // was already logged.
            var errorReport = await Task.Run(() => PullingErrorReport.FromException(exception));

            if (errorReport == null)
            {
                return;
            }

            try
            {
                // The callback runs before any dialog; if it throws, the failure is logged and no
                // dialog is shown and nothing is saved.
                onReportCreated?.Invoke(errorReport);
            }
            catch (Exception onReportCreatedEx)
            {
                FLog.Error("\"" + nameof(onReportCreated) + "\" error report callback failed!", onReportCreatedEx);
                return;
            }

            // The dialog is a WinForms form, so showing it and saving are posted to mainForm's UI
            // thread.
            WinFormsUtils.TryBeginInvoke(mainForm, async () =>
            {
                try
                {
                    bool userClicked = PullingErrorReport.TryShowErrorReportDialog_CallFromUI(mainForm, errorReport);

                    // The choice is stored on the report before saving, so the saved or sent
                    // report carries it.
                    errorReport.UserClickedSend = userClicked;

                    if (userClicked)
                    {
                        // Sending and saving both run with file logging disabled around them.
                        // Declining still saves the report locally without sending.
                        await FLog.DisableFileLoggingWhileAsync(async () => await errorReport.TrySaveAndSendAsync(CancellationToken.None));
                    }
                    else
                    {
                        FLog.DisableFileLoggingWhile(() => errorReport.TrySave());
                    }
                }
                catch (Exception ex)
                {
                    FLog.Error("Failed to send error report!", ex);
                }
            });
        }

        /// <summary>
        /// Must run on the UI thread. Prefills the last stored email and returns whether the user
        /// chose to send. The trimmed email is set on the report and written to disk only if it
        /// differs from what was loaded, so clearing the box deletes the file. Any failure is
        /// recorded on the report and counts as not sending.
        /// </summary>
        private static bool TryShowErrorReportDialog_CallFromUI(Form mainForm, PullingErrorReport errorReport)
        {
            try
            {
                using (ErrorReportForm errorReportForm = new ErrorReportForm())
                {
                    string originalEmail = TryLoadEmail();
                    errorReportForm.Email = originalEmail;
                    errorReportForm.ExceptionDetails = Print(errorReport.Exception);
                    errorReportForm.IsFatalErrorLabelVisible = false;

                    bool userWantsToSend = errorReportForm.ShowDialog(mainForm);
                    string email = errorReportForm.Email?.Trim();

                    if (!string.Equals(originalEmail, email, StringComparison.Ordinal))
                    {
                        TrySaveEmail(email);
                    }

                    errorReport.errorReportBuilder.Info.Email = email;

                    return userWantsToSend;
                }
            }
            catch (Exception ex)
            {
                errorReport.errorReportBuilder.Info.SetErrorReportInternalException(nameof(TryShowErrorReportDialog_CallFromUI), ex);
                return false;
            }
        }

        private static string EmailFilePath
        {
            get { return Path.Combine(PullingView.AppSettings.SettingsDirPath, "email.txt"); }
        }

        /// <summary>
        /// Null, empty or whitespace input deletes any stored file. Otherwise the settings
        /// directory is created if needed and the file is overwritten with the trimmed text.
        /// Failures are only logged at debug level.
        /// </summary>
        protected static void TrySaveEmail(string email)
        {
            try
            {
                string emailFilePath = EmailFilePath;

                if (string.IsNullOrWhiteSpace(email))
                {
                    if (File.Exists(emailFilePath))
                    {
                        File.Delete(emailFilePath);
                    }

                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(emailFilePath));

                File.WriteAllText(emailFilePath, email.Trim());
            }
            catch (Exception ex)
            {
                FLog.Debug("Failed to save email to text file!", ex);
            }
        }

        /// <summary>
        /// Null when the file is missing or cannot be read, otherwise its trimmed content.
        /// </summary>
        protected static string TryLoadEmail()
        {
            try
            {
                string emailFilePath = EmailFilePath;

                if (!File.Exists(emailFilePath))
                {
                    return null;
                }

                return File.ReadAllText(emailFilePath).Trim();
            }
            catch (Exception ex)
            {
                FLog.Debug("Failed to load email from text file!", ex);
                return null;
            }
        }
    }
}
