/*
 * Starts the main window, handles messages from other processes, and opens project files.
 * MainForm_Load runs the startup steps and always completes hasMainFormLoadFinished in its finally
 * block. InterProcessReceiver_MessageReceived awaits that signal, so messages that arrive early
 * wait until startup ends, even a failed one. A message either answers a pending
 * collector-recording-path request or names a file to open. doOpenAsync, reached from both paths,
 * refuses a missing file or one the collector is recording. It then makes sure a cloud file is
 * downloaded, settles unsaved changes, locks and loads the file as legacy or JSON, and fills the
 * form.
 */
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using PullingCollect;
using PullingView.ProjectUpload;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PullingView
{
    public partial class MainForm : Form
    {
		#region Helpers

		private static int _isCloudFilesApiSupported = -1;

		#endregion Helpers


		private static readonly object exceptionHandlerLock = new object();

		private static readonly string ProjectBackupDirPath = Path.Combine(AppSettings.SettingsDirPath, "backup");

        /// <summary>
        /// This is async void, so every exception is caught here and sent to HandleException
        /// instead of escaping to the UI thread.
        /// </summary>
        private async void InterProcessReceiver_MessageReceived(string message)
        {
            try {
                await hasMainFormLoadFinished.Task;

                // The form may have closed or been disposed while waiting, for example after the
                // updater closed it.
                if (Instance == null || !IsHandleCreated || IsDisposed)
                    return;

                if (message?.StartsWith("?get_collector_recording_path:", StringComparison.Ordinal) ?? false) {
                    // Exchange takes the pending request and clears the field in one step, so only
                    // the first reply completes it and a duplicate reply finds null and is
                    // dropped. The prefix length plus one also skips the colon:
                    // "?get_collector_recording_path:D:\a.rec" yields "D:\a.rec".
                    Interlocked.Exchange(ref collectorRecordingPathCommand, null)?.TrySetResult(message.Substring("?get_collector_recording_path".Length + 1));
                }
                else if (File.Exists(message)) {
                    // An open file dialog would block the form, so it is closed before a path sent
                    // by another process is opened.
                    ClosableFileDialog.ForceClose(ref lastOpenFileDialog);
                    // Passing true means current unsaved changes are backed up and saved instead
                    // of asking the user.
                    await doOpenAsync(message, true);
                }
                else {
                    FLog.Warn("Unknown IPC command: " + message);
                }
            }
            catch (Exception ex) {
                HandleException(ex);
            }
        }

        private async void MainForm_Load(object sender, EventArgs e)
        {
            try {
                Exception tlsFixException = null;
                if (!ZennorioUtils.TryApplyWin7TlsFix(out tlsFixException))
                    FLog.Error("Failed to apply Win7 TLS fix!", tlsFixException);

                LoadVersionText();
                AppSettings.TryLoadSettings(true);

                // From here on, exceptions reported by the WinForms helpers are logged and handled
                // like local ones.
                WinFormsUtils.UnhandledException += new Action<(Exception ex, string sourceFilePath, string methodName, int lineNumber)>((t) => {
                    FLog.Error("Unhandled exception! (WinFormsUtils)", t.ex, t.sourceFilePath, t.methodName, t.lineNumber);
                    HandleException(t.ex, null, t.sourceFilePath, t.methodName, t.lineNumber);
                });

                // File logging is turned on only after settings are loaded; Program's static
                // constructor switched it off.
                AppSettings.EnableFileLogging();

                try {
                    // The updater is told whether PullingCollect is not running. If it asks to
                    // close, returning still passes through finally, which releases any waiting
                    // messages.
                    RunUpdater(AppSettings.SettingsDirPath, !IsPullingCollectRunning(), out bool shouldClose);
                    if (shouldClose) {
                        Close();
                        return;
                    }
                }
                catch (Exception ex) {
                    FLog.Error("Failed to run updater!", ex);
                }

                SetTranslations();
                FillLanguagesComboBox();
                gbRecent.Location = new Point(0, 0);
                ShowInclino2Controls(false);
                ShowElastoControls(false);
                SetResultLabelVisibility(false);
                SetPlotAndAxisTitles(false);

                // All four axes use the same label formatter.
                zedGraph.GraphPane.XAxis.ScaleFormatEvent += GraphAxis_ScaleFormatEvent;
                zedGraph.GraphPane.YAxis.ScaleFormatEvent += GraphAxis_ScaleFormatEvent;
                zedGraph.GraphPane.X2Axis.ScaleFormatEvent += GraphAxis_ScaleFormatEvent;
                zedGraph.GraphPane.Y2Axis.ScaleFormatEvent += GraphAxis_ScaleFormatEvent;

                InitializeDrawnBiomech();
                UpdateEN1991Labels(null);
                biomechTabControl.SelectedTab = en1991BiomechTabPage;
                deleteBiomechanicsMenuItem.Enabled = false;
                InitializeTreeSpecies();

                AppSettings.PullingView_MainWindowStatus?.ApplyTo(this, null);
                AdjustMeasurementsGroupBoxForVerticalScrollBar();

                PullingErrorReport.BeginSendUnsentReports();

                // Setting up the fields must not count as an unsaved change. The form stays
                // disabled until doOpenAsync enables it after a successful open.
                document.ClearHasChanged();
                SetFormEnabled(false);

                string projectFile = Program.CmdLineOptions?.ProjectFile;
                // File.Exists is false for a null path, so a missing command-line option is
                // skipped.
                if (File.Exists(projectFile))
                    await doOpenAsync(projectFile, false);

                btOpen.Focus();

                try {
                    UploadedFileNamesList.Load();
                    UploadTask.Start();
                }
                catch (Exception ex) {
                    FLog.Error("Failed to start queue!", ex);
                }

                // If the results table is taller than the panel, the tab control moves up and
                // grows by the shortfall. For example, required 300 and available 260 move Top up
                // by 40 and add 40 to Height.
                Size requiredSize = resultsTableLayoutPanel.Size;
                Size availableSize = pnResults.ClientSize;
                if (availableSize.Height < requiredSize.Height) {
                    int difference = requiredSize.Height - availableSize.Height;
                    tcResults.Top -= difference;
                    tcResults.Height += difference;
                }

                // The required height counts the table's bottom edge, its bottom margin and the
                // tab page's bottom padding.
                requiredSize = new Size(tableLayoutPanel1.Width, tableLayoutPanel1.Bottom + tableLayoutPanel1.Margin.Bottom + en1991BiomechTabPage.Padding.Bottom);
                availableSize = en1991BiomechTabPage.ClientSize;
                if (availableSize.Height < requiredSize.Height) {
                    int difference = requiredSize.Height - availableSize.Height;
                    biomechTabControl.Height += difference;
                }

                // This runs on the thread pool and is not awaited, so loading does not wait for it
                // and its exceptions do not reach the catch below.
                Task.Run(new Action(() => {
                    BluetoothClassicDeviceList.LoadAndSend();
                }));

                FLog.Debug("MainForm_Load finished.");
            }
            catch (Exception ex) {
                HandleException(ex);
            }
            finally {
                hasMainFormLoadFinished.TrySetResult(null);
            }
        }

        private async Task doOpenAsync(string filename, bool forceCloseOld)
        {
            // The path may come from another process or the command line, so surrounding
            // whitespace is removed first.
            filename = filename.Trim();

            if (!File.Exists(filename)) {
                MessageBox.Show(string.Format(Translations.Get("msgDoesntExist", "File {0} doens't exists.", null), filename));
                return;
            }

            string collectorRecordingPath = await GetCurrentCollectorRecordingPathAsync();
            // A file that the collector is currently recording is refused.
            if (FileLocker.IsSamePath(filename, collectorRecordingPath)) {
                MessageBox.Show(
                    Translations.Get("FileLockedByCollector_Message", null, null),
                    Translations.Get("Error", null, null),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            try {
                // The file is made available locally before opening. If the user cancels, nothing
                // changes.
                if (IsCloudFilesApiSupported && File.Exists(filename)) {
                    bool cancelled = false;
                    CloudFileHydratingForm.EnsureFileHydrated_CallFromUI(
                        filename,
                        new Action<(string message, Exception ex, string sourceFilePath, string methodName, int lineNumber)>((t) => {
                            FLog.Debug(t.message, t.ex, t.sourceFilePath, t.methodName, t.lineNumber);
                        }),
                        this,
                        ref cancelled);

                    if (cancelled) {
                        FLog.Debug("File hydration dialog cancelled.");
                        return;
                    }
                }
            }
            catch (Exception ex) {
                // Hydration errors are only logged, and opening goes on.
                FLog.Error("Cloud file hydration dialog error!", ex);
            }

            // If not forced, the user may cancel at the unsaved-changes prompt. If forced, a
            // changed project is backed up and then saved through the Save button handler.
            if (!forceCloseOld) {
                ShowUnsavedChangesDialogIfNecessary(out bool cancel);
                if (cancel)
                    return;
            }

            if (forceCloseOld && document.HasChanged) {
                BackupCurrentProject(false);
                btSave_Click(btSave, EventArgs.Empty);
            }

            // The current project is closed before the new file is locked, so a failed lock leaves
            // no project open.
            CloseProjectFile(document);

            ckFilterTareForce.Checked = true;
            ckFilterMonoF.Checked = true;
            ckFilterMonoI.Checked = true;

            if (!TryLockFileForReading(filename, out FileLocker fileLocker))
                return;

            FLog.Debug("Opening project file: " + filename);

            Exception loadException = null;
            try {
                // Legacy files are detected first; anything else is read as JSON. A JSON failure
                // reports its error through loadException.
                if (isLegacyFile(fileLocker)) {
                    document = loadLegacyDocument(fileLocker);
                }
                else if (TryLoadJsonDocument(fileLocker, out ProjectFile loadedDocument, out loadException)) {
                    document = loadedDocument;
                }
            }
            catch (Exception ex) {
                loadException = ex;
            }

            // On any load error the lock is released. Its own failure is only logged, so the error
            // report still appears.
            if (loadException != null) {
                try {
                    fileLocker.Dispose();
                }
                catch (Exception ex) {
                    FLog.Error("Failed to close locked file!", ex);
                }

                OnFailedToOpenProjectFileDueToUnknownError(filename, loadException);
                return;
            }

            UploadQueue.SaveToQueueIfNew(document);

            UpdateFormTitle();
            OnTreeSpeciesAddedOrRemoved(true);
            documentToFields(document);

            ShowInclino2Controls(hasInclinoData(document, 2));
            bool hasElasto = hasElastoData(document);
            ShowElastoControls(hasElasto);

            // Tab choice: Inclino 2 only when there is no Inclino 1 data, otherwise Inclino 1,
            // otherwise Elasto. Each choice applies only if that tab page is present.
            if (tcResults.TabCount > 0) {
                bool hasInclino1 = hasInclinoData(document, 1);
                bool hasInclino2 = hasInclinoData(document, 2);

                if (!hasInclino1 && hasInclino2 && tcResults.TabPages.Contains(tpInclino2))
                    tcResults.SelectedTab = tpInclino2;
                else if (hasInclino1 && tcResults.TabPages.Contains(tpInclino))
                    tcResults.SelectedTab = tpInclino;
                else if (hasElasto && tcResults.TabPages.Contains(tpElasto1))
                    tcResults.SelectedTab = tpElasto1;
            }

            SetResultLabelVisibility(false);

            // Suppresses the text-changed handlers while the biomechanics fields are filled from
            // the document.
            ignoreTextChanged = true;
            LoadDrawnBiomech(IsEN1991BiomechTabShown, document);
            ignoreTextChanged = false;

            SetUniformBiomechTextBoxContents(document.UseDrawnImageForUniformBiomech);

            refreshAll();
            btCloseRecent_Click(btCloseRecent, EventArgs.Empty);
            IndicateProjectTreeSpecies();
            SetFormEnabled(true);
            saveReportToolStripMenuItem.Enabled = true;

            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;

            ForceToForeground(this);

            // Cleared last, so filling the fields does not mark the freshly opened project as
            // changed.
            document.ClearHasChanged();
        }
    }
}
