/*
 * Builds error-report packages for the application. A private constructor fills an
 * ErrorReportBuilder with the app name, the parsed version, the GUI language and an optional
 * exception. The FromException and FromLogs factories then attach the open project, log files and
 * settings files, and FromLogs also attaches today's serial recordings. Each attach step catches
 * its own failure and records it on the builder's info, so one failed attachment does not stop the
 * others. TrySave and TrySaveAndSendAsync pass the builder to ErrorReportDirectory under the
 * settings "errorReports" folder. HandleUsingErrorReportForm builds a report off the UI thread,
 * shows a dialog on the UI thread, then either sends or only saves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.ErrorReport;
using Zennorio.Log;
using Zennorio.SerialRecorder;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using PullingView;
using CollectorMainForm = PullingView.MainForm;

namespace PullingCollect
{
    /// <summary>
    /// One instance wraps one report; the constructor is private, so instances come only from
    /// FromException and FromLogs.
    /// </summary>
    public class PullingErrorReport
    {
        /// <summary>
        /// Every Add* method appends to this builder, and ToString, saving and sending all read
        /// from it.
        /// </summary>
        readonly ErrorReportBuilder errorReportBuilder;

        /// <summary>
        /// The exception may be null, as FromLogs passes. TryParseVersionString falls back to
        /// version 0.0, so a missing version text does not make construction fail.
        /// </summary>
        PullingErrorReport(Exception exception)
        {
            errorReportBuilder = new ErrorReportBuilder(
                appName: "PullingView",
                appVersion: TryParseVersionString(),
                platform: "Desktop",
                settingsDirPath: AppSettings.SettingsDirPath,
                countOnlyUnsentReports: false
            );

            errorReportBuilder.Info.AppLanguage = AppSettings.GuiLanguage;
            errorReportBuilder.Info.Exception = exception;
        }

        /// <summary>
        /// The null check sits outside the try, so an ArgumentNullException reaches the caller
        /// instead of being logged and turned into a null result.
        /// </summary>
        public static PullingErrorReport FromException(Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException("exception");

            try
            {
                var errorReport = new PullingErrorReport(exception); //the whole error report creation is wrapped in a try/catch to prevent one exception from being thrown as another one (hiding the real cause)

                errorReport.AddCurrentProject();
                errorReport.AddLogFiles();
                errorReport.AddAppSettingsFiles();

                return errorReport;
            }
            catch (Exception ex)
            {
                // Callers must handle a null report; HandleUsingErrorReportForm stops when it gets
                // one.
                FLog.Error("Failed to create error report!", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a report with no exception, so HasException is false. Unlike FromException, it
        /// attaches the project only on request and also adds today's serial log files.
        /// </summary>
        public static PullingErrorReport FromLogs(bool addCurrentProject = false)
        {
            try
            {
                var errorReport = new PullingErrorReport(null); //the whole error report creation is wrapped in a try/catch to prevent one exception from being thrown as another one (hiding the real cause)

                if (addCurrentProject)
                    errorReport.AddCurrentProject();
                errorReport.AddLogFiles();
                errorReport.AddAppSettingsFiles();
                errorReport.AddTodaysSerialLogFiles();

                return errorReport;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to create error report!", ex);
                return null;
            }
        }

        public Exception Exception => errorReportBuilder.Info.Exception;

        public bool HasException => Exception != null;

        /// <summary>
        /// This stays null until set; HandleUsingErrorReportForm stores the dialog result here
        /// before saving or sending.
        /// </summary>
        public bool? UserClickedSend
        {
            get => errorReportBuilder.Info.UserClickedSend;
            set => errorReportBuilder.Info.UserClickedSend = value;
        }

        internal bool IsSilentReport
        {
            get => errorReportBuilder.Info.IsSilentReport;
            set => errorReportBuilder.Info.IsSilentReport = value;
        }

        /// <summary>
        /// Reads the version text from the main form, asking the form to load it first when it is
        /// still empty.
        /// </summary>
        internal static string GetRawVersionString()
        {
            if (string.IsNullOrEmpty(CollectorMainForm.Instance.versionText))
                CollectorMainForm.Instance?.LoadVersionText();
            return CollectorMainForm.Instance.versionText;
        }

        /// <exception cref="Exception">When version string is missing.</exception>
        /// <exception cref="ArgumentException">When version string can't be parsed - e.g. contains non-ASCII characters.</exception>
        internal static Version ParseVersionString()
        {
            var rawVersion = GetRawVersionString();
            if (string.IsNullOrEmpty(rawVersion))
                throw new Exception("No version found!");
            // A null separator array splits on whitespace, and only the first token is parsed. For
            // example, "1.4.2 beta" becomes "1.4.2", which gives Version 1.4.2. Version.Parse
            // throws on malformed text.
            return Version.Parse(rawVersion.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[0]);
        }

        /// <summary>
        /// Any failure, whether the text is missing or cannot be parsed, yields new Version(),
        /// which is 0.0.
        /// </summary>
        static Version TryParseVersionString()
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

        /// <summary>
        /// Uses the open document's file name, or "project.pul" when the document has no path. The
        /// content is the metadata-only JSON export with a "data" property set to the document
        /// data. A failure anywhere, including a missing document, is recorded as an internal
        /// exception on the report.
        /// </summary>
        void AddCurrentProject()
        {
            try
            {
                var fileName = CollectorMainForm.Instance?.document?.FilePath;
                fileName = string.IsNullOrEmpty(fileName) ? "project.pul" : Path.GetFileName(fileName);
                // The project as JSON text (metadata and "data"), the legacy project form the viewer opens.
                var projectJson = CollectorMainForm.Instance.document.ExportMetadataOnly();
                projectJson["data"] = CollectorMainForm.Instance.document.GetData();
                var fileContent = projectJson.ToString();

                AddProjectFileText(fileName, fileContent);
            }
            catch (Exception ex)
            {
                errorReportBuilder.Info.SetErrorReportInternalException("AddCurrentProject", ex);
            }
        }

        /// <summary>
        /// Adds nothing when the name or content is empty. It also adds nothing when an entry
        /// already in the builder has a zip path ending with this file name, compared
        /// case-insensitively.
        /// </summary>
        void AddProjectFileText(string fileName, string fileContent)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(fileContent))
                    return;
                // avoid duplicating current project if it matches one of the auto-saves
                if (errorReportBuilder.Files.Any(f => f.ZipFilePath?.EndsWith(fileName, StringComparison.OrdinalIgnoreCase) == true))
                    return;
                errorReportBuilder.AddTextFile(fileName, fileContent, addFileToZipRootFolder: false);
            }
            catch (Exception ex)
            {
                errorReportBuilder.Info.SetErrorReportInternalException("AddProjectFileText", ex);
            }
        }

        /// <summary>
        /// Adds an existing file under its bare file name; a file that does not exist is skipped
        /// silently. The inner catch keeps a failure while recording the error from leaving this
        /// method.
        /// </summary>
        public void TryAddFileToZipRoot(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    errorReportBuilder.AddFile(filePath, pathInZip: Path.GetFileName(filePath), addFileToZipRootFolder: false, isAlreadyCompressed: false);
            }
            catch (Exception ex)
            {
                try
                {
                    errorReportBuilder.Info.SetErrorReportInternalException("TryAddFileToZipRoot", ex);
                }
                catch { }
            }
        }

        /// <summary>
        /// Looks only at the top level of the log folder. For each of the two name prefixes, it
        /// takes the file that sorts last by full path, ignoring case. For example, of
        /// "pviewlog_a.txt" and "pviewlog_b.txt", only b is added, under "logs/".
        /// </summary>
        void AddLogFiles()
        {
            try
            {
                var logsDirPath = FLog.DirPath;
                if (!Directory.Exists(logsDirPath))
                    return;
                var allFiles = Directory.GetFiles(logsDirPath, "*", SearchOption.TopDirectoryOnly);
                if (allFiles == null || allFiles.Length == 0)
                    return;

                var userLogs = allFiles
                    .Where(path => Path.GetFileName(path).StartsWith("pviewlog_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(str => str, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var serialLogs = allFiles
                    .Where(path => Path.GetFileName(path).StartsWith("pcolllog_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(str => str, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                if (userLogs.Length > 0)
                    errorReportBuilder.AddFile(userLogs.Last(), "logs/" + Path.GetFileName(userLogs.Last()), addFileToZipRootFolder: false, isAlreadyCompressed: IsAlreadyCompressed(userLogs.Last()));
                if (serialLogs.Length > 0)
                    errorReportBuilder.AddFile(serialLogs.Last(), "logs/" + Path.GetFileName(serialLogs.Last()), addFileToZipRootFolder: false, isAlreadyCompressed: IsAlreadyCompressed(serialLogs.Last()));

                // The in-memory log is flushed to a string and added as logs/memory_log.csv only
                // when it is not empty.
                var memoryLog = FLog.FlushMemoryLogToString(true);
                if (!string.IsNullOrEmpty(memoryLog))
                    errorReportBuilder.AddTextFile("logs/memory_log.csv", memoryLog, addFileToZipRootFolder: false);
            }
            catch (Exception ex)
            {
                errorReportBuilder.Info.SetErrorReportInternalException("AddLogFiles", ex);
            }

            // Files ending in ".zst", in any case, are marked as already compressed.
            bool IsAlreadyCompressed(string filePathWithExt) => filePathWithExt.EndsWith(".zst", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each settings file is added only if it exists on disk.
        /// </summary>
        void AddAppSettingsFiles()
        {
            try
            {
                if (File.Exists(AppSettings.CollectorSettingsFilePath))
                    errorReportBuilder.AddFileToRoot(AppSettings.CollectorSettingsFilePath, addFileToZipRootFolder: false);
                if (File.Exists(AppSettings.ViewerSettingsFilePath))
                    errorReportBuilder.AddFileToRoot(AppSettings.ViewerSettingsFilePath, addFileToZipRootFolder: false);
            }
            catch (Exception ex)
            {
                errorReportBuilder.Info.SetErrorReportInternalException("AddAppSettingsFiles", ex);
            }
        }

        /// <summary>
        /// The prefix comes from the local DateTime.Now. Only files in the seriallog folder that
        /// carry the writer's output extension and start with that prefix are added, each under
        /// "seriallog/". A missing folder makes Directory.GetFiles throw, which is recorded as an
        /// internal exception.
        /// </summary>
        void AddTodaysSerialLogFiles()
        {
            try
            {
                var seriallogPrefix = GetSerialLogPrefixForToday();
                var files = Directory
                    .GetFiles(SerialRecordingsDirPath, "*" + BackgroundMultiFileWriter.OutputFileExtension, SearchOption.TopDirectoryOnly)
                    .Where(path => FileNameStartsWith(seriallogPrefix, path))
                    .ToArray();
                foreach (var filePath in files)
                {
                    var pathInZip = "seriallog/" + Path.GetFileName(filePath);
                    errorReportBuilder.AddFile(filePath, pathInZip: pathInZip, addFileToZipRootFolder: false, isAlreadyCompressed: false);
                }
            }
            catch (Exception ex)
            {
                errorReportBuilder.Info.SetErrorReportInternalException("AddTodaysSerialLogFiles", ex);
            }
        }

        internal static string SerialRecordingsDirPath => Path.Combine(AppSettings.SettingsDirPath, "seriallog");

        internal static string GetSerialLogPrefixForToday() => BackgroundMultiFileWriter.GenerateFileNamePrefixFromDate(DateTime.Now);

        /// <summary>
        /// Returns false when the file name is null; the prefix comparison ignores case.
        /// </summary>
        internal static bool FileNameStartsWith(string prefix, string filePath) => Path.GetFileName(filePath)?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Returns false without trying when there is no settings folder. An exception returned by
        /// ErrorReportDirectory is only logged, and its success flag is still returned as it is.
        /// </summary>
        public async Task<bool> TrySaveAndSendAsync(CancellationToken cancellationToken, IProgress<int> progress = null)
        {
            try
            {
                var errorReportsDirPath = ErrorReportsDirPath;
                if (string.IsNullOrEmpty(errorReportsDirPath))
                    return false;
                var (success, ex) = await ErrorReportDirectory.TrySaveAndSendAsync(errorReportBuilder, errorReportsDirPath, cancellationToken, progress);
                if (ex != null)
                    FLog.Error("ErrorReportDirectory.TrySaveAndSendAsync returned an exception!", ex);
                return success;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to send error report", ex);
                return false;
            }
        }

        /// <summary>
        /// The synchronous counterpart of TrySaveAndSendAsync; the saved path it gets back is
        /// discarded.
        /// </summary>
        public bool TrySave()
        {
            try
            {
                var errorReportsDirPath = ErrorReportsDirPath;
                if (string.IsNullOrEmpty(errorReportsDirPath))
                    return false;
                var success = ErrorReportDirectory.TrySave(errorReportBuilder, errorReportsDirPath, out _, out var ex);
                if (ex != null)
                    FLog.Error("ErrorReportDirectory.TrySave returned an exception!", ex);
                return success;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to save error report", ex);
                return false;
            }
        }

        /// <summary>
        /// Null when SettingsDirPath is empty; otherwise, for example, "S" becomes
        /// "S\errorReports".
        /// </summary>
        public static string ErrorReportsDirPath
        {
            get
            {
                var settingsDirPath = AppSettings.SettingsDirPath;
                if (string.IsNullOrEmpty(settingsDirPath))
                    return null;
                return Path.Combine(settingsDirPath, "errorReports");
            }
        }

        /// <summary>
        /// Passes ErrorReportsDirPath as it is, which may be null.
        /// </summary>
        public static void BeginSendUnsentReports() => ErrorReportDirectory.BeginSendUnsentReports(ErrorReportsDirPath);

        public override string ToString() => errorReportBuilder.Info.ToString();

        public static string Print(Exception ex) => ErrorReportBuilder.Print(ex);

        /// <summary>
        /// Because this is async void, the caller cannot observe its completion or failures, so
        /// each stage guards itself. The call site is stored in the exception's Data as "file:line;
        /// member", using only the file name, for example "MainForm.cs:120; OnLoad".
        /// </summary>
        internal static async void HandleUsingErrorReportForm(Form mainForm, Exception exception, string file, string member, int line, Action<PullingErrorReport> onReportCreated)
        {
            if (exception == null)
                return;

            exception.Data.SafeAdd("HandleException_CallSite", string.Format("{0}:{1}; {2}", Path.GetFileName(file), line, member));
            // The report is built on the thread pool so that collecting files does not block the
            // caller.
            var errorReport = await Task.Run(() => FromException(exception));

            if (errorReport == null)
                return;

            try
            {
                // If the callback throws, the method returns before the dialog, and the report is
                // neither saved nor sent.
                onReportCreated?.Invoke(errorReport);
            }
            catch (Exception ex)
            {
                FLog.Error("\"onReportCreated\" error report callback failed!", ex);
                return;
            }

            // The dialog must run on the UI thread, so it is posted to mainForm. File logging is
            // disabled while the report is sent or saved.
            mainForm.TryBeginInvoke(async () =>
            {
                try
                {
                    var userClickedSend = TryShowErrorReportDialog_CallFromUI(mainForm, errorReport);
                    errorReport.UserClickedSend = userClickedSend;
                    if (userClickedSend)
                        await FLog.DisableFileLoggingWhileAsync(async () => await errorReport.TrySaveAndSendAsync(CancellationToken.None));
                    else
                        FLog.DisableFileLoggingWhile(() => { errorReport.TrySave(); });
                }
                catch (Exception ex)
                {
                    FLog.Error("Failed to send error report!", ex);
                }
            });
        }

        /// <summary>
        /// Returns the dialog's result; an error inside returns false, so the caller only saves.
        /// The email is loaded, shown, trimmed afterwards, written back to the file only when it
        /// changed (ordinal comparison), and always stored on the report.
        /// </summary>
        static bool TryShowErrorReportDialog_CallFromUI(Form mainForm, PullingErrorReport errorReport)
        {
            try
            {
                using (var errorReportForm = new ErrorReportForm())
                {
                    // load saved email from text file
                    var loadedEmail = TryLoadEmail();
                    errorReportForm.Email = loadedEmail;

                    errorReportForm.ExceptionDetails = Print(errorReport.Exception);
                    errorReportForm.IsFatalErrorLabelVisible = false;
                    var res = errorReportForm.ShowDialog(mainForm);

                    // save updated email into text file
                    var email = errorReportForm.Email?.Trim();
                    if (!string.Equals(loadedEmail, email, StringComparison.Ordinal))
                        TrySaveEmail(email);

                    errorReport.errorReportBuilder.Info.Email = email;

                    return res;
                }
            }
            catch (Exception ex)
            {
                errorReport.errorReportBuilder.Info.SetErrorReportInternalException("TryShowErrorReportDialog_CallFromUI", ex);
                return false;
            }
        }

        static string EmailFilePath => Path.Combine(AppSettings.SettingsDirPath, "email.txt");

        /// <summary>
        /// A blank or whitespace-only email deletes the stored file rather than writing an empty
        /// one. The folder is created first, so the write works on a fresh settings folder.
        /// Failures are logged at debug level only.
        /// </summary>
        protected static void TrySaveEmail(string email)
        {
            try
            {
                var filePath = EmailFilePath;
                if (string.IsNullOrWhiteSpace(email))
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, email.Trim());
            }
            catch (Exception ex)
            {
                FLog.Debug("Failed to save email to text file!", ex);
            }
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read; otherwise returns its trimmed
        /// text.
        /// </summary>
        protected static string TryLoadEmail()
        {
            try
            {
                var filePath = EmailFilePath;
                if (!File.Exists(filePath))
                    return null;
                return File.ReadAllText(filePath).Trim();
            }
            catch (Exception ex)
            {
                FLog.Debug("Failed to load email from text file!", ex);
                return null;
            }
        }
    }
}
