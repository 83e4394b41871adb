/*
 * Builds, saves and sends error reports by wrapping one ErrorReportBuilder that holds an optional
 * exception plus attached files. FromException and FromLogs create the builder, then attach the
 * current recording file, the newest log files, the in-memory log and the settings files; FromLogs
 * also attaches serial logs named with today's date prefix. Each attachment step catches its own
 * failure and records it on the report, so one bad file does not abort the report.
 * HandleUsingErrorReportForm builds a report on the thread pool, then moves to the UI thread to
 * show a dialog. Depending on the user's answer, it either saves and sends the report or only
 * saves it. Reports go under an errorReports folder beneath the settings directory, and the user's
 * email is remembered in a text file there.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.ErrorReport;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using Zennorio.Log;
using Zennorio.SerialRecorder;

namespace PullingCollect
{
	public class PullingErrorReport
	{
		/// <summary>
		/// All report state lives in this builder's Info; the public properties below read and
		/// write it directly rather than keeping copies.
		/// </summary>
		private readonly ErrorReportBuilder errorReportBuilder;

		/// <summary>
		/// The exception may be null for log-only reports; a version that cannot be parsed becomes
		/// an empty Version, so a bad version text never stops construction.
		/// </summary>
		private PullingErrorReport(Exception exception)
		{
			var version = TryParseVersionString();
			errorReportBuilder = new ErrorReportBuilder("PullingCollect", version, "Desktop", PullingView.AppSettings.SettingsDirPath, false);
			errorReportBuilder.Info.AppLanguage = PullingView.AppSettings.GuiLanguage;
			errorReportBuilder.Info.Exception = exception;
		}

		/// <summary>
		/// The null check sits outside the try, so a null argument still throws; any failure after
		/// that, such as settings access in the constructor, is logged and turns into a null
		/// return.
		/// </summary>
		public static PullingErrorReport FromException(Exception exception)
		{
			if (exception == null) throw new ArgumentNullException(nameof(exception));
			try
			{
				var errorReport = new PullingErrorReport(exception);
				errorReport.AddCurrentProject();
				errorReport.AddLogFiles();
				errorReport.AddAppSettingsFiles();

				return errorReport;
			}
			catch (Exception e)
			{
				FLog.Error("Failed to create error report!", e);
				return null;
			}
		}

		/// <summary>
		/// Unlike FromException there is no exception, the recording file is attached only when
		/// asked for, and today's serial logs are added too.
		/// </summary>
		public static PullingErrorReport FromLogs(bool addCurrentProject = false)
		{
			try
			{
				var errorReport = new PullingErrorReport(null);
				if (addCurrentProject)
					errorReport.AddCurrentProject();
				errorReport.AddLogFiles();
				errorReport.AddAppSettingsFiles();
				errorReport.AddTodaysSerialLogFiles();

				return errorReport;
			}
			catch (Exception e)
			{
				FLog.Error("Failed to create error report!", e);
				return null;
			}
		}

		public Exception Exception => errorReportBuilder.Info.Exception;
		public bool HasException => Exception != null;
		/// <summary>
		/// Set from the dialog result in HandleUsingErrorReportForm.
		/// </summary>
		public bool? UserClickedSend { get => errorReportBuilder.Info.UserClickedSend; set => errorReportBuilder.Info.UserClickedSend = value; }
		internal bool IsSilentReport { get => errorReportBuilder.Info.IsSilentReport; set => errorReportBuilder.Info.IsSilentReport = value; }

		internal static string GetRawVersionString()
		{
			return MainForm.GetVersionText();
		}

		/// <summary>
		/// Uses the first whitespace-separated token, e.g. "1.4.2 beta" gives "1.4.2" and Version
		/// 1.4.2; empty text or an unparseable token throws.
		/// </summary>
		internal static Version ParseVersionString()
		{
			var rawVersionText = GetRawVersionString();
			if (string.IsNullOrEmpty(rawVersionText)) throw new Exception("No version found!");

			// A null separator array splits on whitespace, and RemoveEmptyEntries drops runs of
			// spaces, so text made only of spaces leaves no entries and the index below throws.
			var versionTextParts = rawVersionText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			var versionRaw = versionTextParts[0];
			return Version.Parse(versionRaw);
		}

		private static Version TryParseVersionString()
		{
			try
			{
				return ParseVersionString();
			}
			catch
			{
				// Any failure, including a missing version text, yields version 0.0.
				return new Version();
			}
		}

		private void AddCurrentProject()
		{
			try
			{
				// With no collector instance the path is null; File.Exists returns false for null,
				// so nothing is attached.
				var currProjectFilePath = CollectorModule.Instance?.CurrentRecordingFilePath;

				TryAddFileToZipRoot(currProjectFilePath);
			}
			catch (Exception e)
			{
				errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddCurrentProject), e);
			}
		}

		/// <summary>
		/// The entry name is the bare file name with no folder prefix, unlike the logs/ and
		/// seriallog/ entries. Even recording the internal failure is wrapped, so this public
		/// method never throws.
		/// </summary>
		public void TryAddFileToZipRoot(string filePath)
		{
			try
			{
				if(File.Exists(filePath))
				{
					errorReportBuilder.AddFile(filePath, Path.GetFileName(filePath),
						addFileToZipRootFolder: false,
						isAlreadyCompressed: false
					);
				}
			}
			catch (Exception e)
			{
				try
				{
					errorReportBuilder.Info.SetErrorReportInternalException(nameof(TryAddFileToZipRoot), e);
				}
				catch
				{
					// ignored
				}
			}
		}

		private void AddLogFiles()
		{
			try
			{
				var logDirPath = FLog.DirPath;
				if (!Directory.Exists(logDirPath)) return;

				var allFiles = Directory.GetFiles(logDirPath, "*", SearchOption.TopDirectoryOnly);
				if (allFiles == null || allFiles.Length == 0) return;

				// Sorting ordinal, case-insensitive, then taking Last() keeps only the lexically
				// greatest name per prefix, e.g. of pcolllog_a.txt and pcolllog_b.txt only
				// pcolllog_b.txt is attached.
				var pviewLogFiles = allFiles.Where(path => Path.GetFileName(path).StartsWith("pviewlog_", StringComparison.OrdinalIgnoreCase)).OrderBy(str => str, StringComparer.OrdinalIgnoreCase).ToArray();
				var pcollLogFiles = allFiles.Where(path => Path.GetFileName(path).StartsWith("pcolllog_", StringComparison.OrdinalIgnoreCase)).OrderBy(str => str, StringComparer.OrdinalIgnoreCase).ToArray();

				// Each prefix is handled on its own, so a missing pview log does not stop the
				// pcoll log from being attached.
				if (pviewLogFiles.Length > 0)
				{
					errorReportBuilder.AddFile(pviewLogFiles.Last(), "logs/" + Path.GetFileName(pviewLogFiles.Last()),
						addFileToZipRootFolder: false,
						isAlreadyCompressed: IsAlreadyCompressed(pviewLogFiles.Last())
					);
				}

				if (pcollLogFiles.Length > 0)
				{
					errorReportBuilder.AddFile(pcollLogFiles.Last(), "logs/" + Path.GetFileName(pcollLogFiles.Last()),
						addFileToZipRootFolder: false,
						isAlreadyCompressed: IsAlreadyCompressed(pcollLogFiles.Last())
					);
				}

				var logFileMemoryString = FLog.FlushMemoryLogToString(true); // we also need to reset the FLog memory log since that is where errors will be saved now that report is being sent
				if (!string.IsNullOrEmpty(logFileMemoryString))
				{
					errorReportBuilder.AddTextFile("logs/memory_log.csv", logFileMemoryString, addFileToZipRootFolder: false);
				}
			}
			catch (Exception e)
			{
				errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddLogFiles), e);
			}

			// Files ending in .zst are flagged to the builder as already compressed; all others
			// are passed as uncompressed.
			bool IsAlreadyCompressed(string filePathWithExt)
			{
				return filePathWithExt.EndsWith(".zst", StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// The two settings files are checked separately, so either one may be attached without the
		/// other.
		/// </summary>
		private void AddAppSettingsFiles()
		{
			try
			{
				if (File.Exists(PullingView.AppSettings.CollectorSettingsFilePath))
				{
					errorReportBuilder.AddFileToRoot(PullingView.AppSettings.CollectorSettingsFilePath,
						addFileToZipRootFolder: false);
				}

				if (File.Exists(PullingView.AppSettings.ViewerSettingsFilePath))
				{
					errorReportBuilder.AddFileToRoot(PullingView.AppSettings.ViewerSettingsFilePath,
						addFileToZipRootFolder: false);
				}
			}
			catch (Exception e)
			{
				errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddAppSettingsFiles), e);
			}
		}

		private void AddTodaysSerialLogFiles()
		{
			try
			{
				if (!Directory.Exists(SerialRecordingsDirPath)) return;

				// Uses the writer's own date-based prefix for the current local date, so only
				// today's files match.
				var seriallogPrefix = GetSerialLogPrefixForToday();

				// Matches the writer's output extension in the top folder only, then filters by
				// the prefix; each match is placed under seriallog/ in the report.
				var serialLogFilePaths = Directory.GetFiles(
					SerialRecordingsDirPath,
					"*" + BackgroundMultiFileWriter.OutputFileExtension,
					SearchOption.TopDirectoryOnly
				).Where(path => FileNameStartsWith(seriallogPrefix, path)).ToArray();

				foreach(var filePath in serialLogFilePaths)
				{
					var entryPath = "seriallog/" + Path.GetFileName(filePath);

					errorReportBuilder.AddFile(filePath, entryPath,
						addFileToZipRootFolder: false,
						isAlreadyCompressed: false
					);
				}
			}
			catch (Exception e)
			{
				errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddTodaysSerialLogFiles), e);
			}
		}

		internal static string SerialRecordingsDirPath => Path.Combine(PullingView.AppSettings.SettingsDirPath, "seriallog");

		internal static string GetSerialLogPrefixForToday()
		{
			return BackgroundMultiFileWriter.GenerateFileNamePrefixFromDate(DateTime.Now); // assume we are only interested in a file from todays date
		}

		internal static bool FileNameStartsWith(string prefix, string filePath)
		{
			// Returns false instead of throwing when the file name is null.
			return Path.GetFileName(filePath)?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ?? false;
		}

		/// <summary>
		/// Returns false when there is no settings directory or anything throws. An exception
		/// handed back by the directory helper is only logged, and the result still comes from its
		/// success flag.
		/// </summary>
		public async Task<bool> TrySaveAndSendAsync(CancellationToken cancellationToken, IProgress<int> progress = null)
		{
			try
			{
				var errorReportsDirPath = ErrorReportsDirPath;
				if (string.IsNullOrEmpty(errorReportsDirPath)) return false;

				var (success, ex) = await ErrorReportDirectory.TrySaveAndSendAsync(errorReportBuilder, errorReportsDirPath, cancellationToken, progress);
				if (ex != null)
				{
					FLog.Error($"{nameof(ErrorReportDirectory)}.{nameof(ErrorReportDirectory.TrySaveAndSendAsync)} returned an exception!", ex);
				}

				return success;
			}
			catch (Exception e)
			{
				FLog.Error("Failed to send error report", e);
				return false;
			}
		}

		/// <summary>
		/// Synchronous counterpart of TrySaveAndSendAsync with the same return rules; it only
		/// stores the report locally.
		/// </summary>
		public bool TrySave()
		{
			try
			{
				var errorReportsDirPath = ErrorReportsDirPath;
				if (string.IsNullOrEmpty(errorReportsDirPath)) return false;

				var success = ErrorReportDirectory.TrySave(errorReportBuilder, errorReportsDirPath, out var errorFilePath, out var ex);
				if(ex != null)
				{
					FLog.Error($"{nameof(ErrorReportDirectory)}.{nameof(ErrorReportDirectory.TrySave)} returned an exception!", ex);
				}

				return success;
			}
			catch (Exception e)
			{
				FLog.Error("Failed to save error report", e);
				return false;
			}
		}

		/// <summary>
		/// Null when the settings directory path is empty; both save methods treat that as a
		/// failure and return false.
		/// </summary>
		public static string ErrorReportsDirPath
		{
			get
			{
				var appSettingsDirPath = PullingView.AppSettings.SettingsDirPath;
				if (string.IsNullOrEmpty(appSettingsDirPath))
				{
					return null;
				}

				var errorReportsDirPath = Path.Combine(appSettingsDirPath, "errorReports");
				return errorReportsDirPath;
			}
		}

		public static void BeginSendUnsentReports()
		{
			ErrorReportDirectory.BeginSendUnsentReports(ErrorReportsDirPath);
		}

		public override string ToString()
		{
			return errorReportBuilder.Info.ToString();
		}

		public static string Print(Exception ex)
		{
			return ErrorReportBuilder.Print(ex);
		}

		internal static async void HandleUsingErrorReportForm(Form mainForm, Exception exception, string file, string member, int line, Action<PullingErrorReport> onReportCreated)
		{
			if (exception == null) return;

			exception.Data.SafeAdd("HandleException_CallSite", $"{Path.GetFileName(file)}:{line}; {member}");

			var errorReport = await Task.Run(() =>
			{
				return FromException(exception);
			});

			// FromException has already logged the failure, so there is nothing to show.
			if (errorReport == null) return;

			// Notify the caller of the report being created and let it do something with this error report if it wants to (e.g. to handle in a special way)
			try { onReportCreated?.Invoke(errorReport); }
			catch (Exception e) { FLog.Error("\"onReportCreated\" error report callback failed!", e); return; }

			// Show the User Error Report Form
			WinFormsUtils.TryBeginInvoke(mainForm, new Action(async () =>
			{
				try
				{
					// Must show dialogs in UI thread
					var sendError = TryShowErrorReportDialog_CallFromUI(mainForm, errorReport);
					// Declining the dialog still saves the report locally; only an accepted dialog
					// sends it.
					errorReport.UserClickedSend = sendError;
					if (sendError)
					{
						await FLog.DisableFileLoggingWhileAsync(() => errorReport.TrySaveAndSendAsync(CancellationToken.None));
					}
					else
					{
						FLog.DisableFileLoggingWhile(() => errorReport.TrySave());
					}
				}
				catch (Exception e)
				{
					FLog.Error("Failed to send error report!", e);
				}
			}), false);
		}

		/// <summary>
		/// Must run on the UI thread. On any exception it records the failure on the report and
		/// returns false, so the caller falls back to saving only.
		/// </summary>
		private static bool TryShowErrorReportDialog_CallFromUI(Form mainForm, PullingErrorReport errorReport)
		{
			try
			{
				using (var errorReportForm = new ErrorReportForm())
				{
					var lastSavedEmail = TryLoadEmail();
					errorReportForm.Email = lastSavedEmail;
					errorReportForm.ExceptionDetails = Print(errorReport.Exception);
					errorReportForm.IsFatalErrorLabelVisible = false;

					var result = errorReportForm.ShowDialog(mainForm);

					// Remember email address if it was changed
					var newEmail = errorReportForm.Email?.Trim();
					// The stored value was trimmed on load, so comparing trimmed values avoids
					// rewriting an unchanged email; clearing the field counts as a change and
					// deletes the file.
					if (!string.Equals(lastSavedEmail, newEmail, StringComparison.Ordinal))
					{
						TrySaveEmail(newEmail);
					}

					// The email is set on the report whether or not it changed.
					errorReport.errorReportBuilder.Info.Email = newEmail;

					return result;
				}
			}
			catch (Exception e)
			{
				errorReport.errorReportBuilder.Info.SetErrorReportInternalException(nameof(TryShowErrorReportDialog_CallFromUI), e);
				return false;
			}
		}

		private static string EmailFilePath => Path.Combine(PullingView.AppSettings.SettingsDirPath, "email.txt");

		/// <summary>
		/// Null or whitespace-only input deletes the stored file; otherwise the folder is created
		/// if needed and the trimmed value is written. Failures are logged only at debug level.
		/// </summary>
		protected static void TrySaveEmail(string email)
		{
			try
			{
				var filePath = EmailFilePath;
				if (string.IsNullOrWhiteSpace(email))
				{
					if (File.Exists(filePath))
					{
						File.Delete(filePath);
					}
				}
				else
				{
					Directory.CreateDirectory(Path.GetDirectoryName(filePath));
					File.WriteAllText(filePath, email.Trim());
				}
			}
			catch (Exception e)
			{
				FLog.Debug("Failed to save email to text file!", e);
			}
		}

		/// <summary>
		/// Returns null when the file is absent or cannot be read.
		/// </summary>
		protected static string TryLoadEmail()
		{
			try
			{
				// This will be saved until user updates the email in the Error Report window afterwards
				// Do it in a text file instead of in a windows registry key to make it simple and universal cross platform
				var filePath = EmailFilePath;
				if (!File.Exists(filePath)) return null;

				var email = File.ReadAllText(filePath)?.Trim();
				return email;
			}
			catch (Exception e)
			{
				FLog.Debug("Failed to load email from text file!", e);
				return null;
			}
		}
	}
}
