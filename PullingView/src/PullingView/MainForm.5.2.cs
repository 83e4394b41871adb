/*
 * Runs part of the main window's work: language selection through a custom-drawn combo box, border
 * painting for the results table, timestamped project backups, update checks, the rebuilt
 * recent-files list in the File menu, plot export, tree-species selection and messages from a
 * separate collector process. The single open document, lastBiomechOutput and the pending
 * recording-path request are the state these methods share. Several methods detach a control's own
 * event handler before changing that control from code, then reattach it, so that code-driven
 * changes are not treated as user edits. Most handlers catch exceptions and pass them to
 * HandleException, because they run from WinForms or IPC callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.Streams.Sqlite;
using Zennorio.Taxonomy2;
using Zennorio.Taxonomy2.WinForms;
using Zennorio.Updater2;
using Zennorio.Updater2.Gui;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using EldaRia;
using InterProcessComm;
using MathNet.Numerics.Statistics;
using PullingCollect;
using SerialRecordLib;
using UnitsNet;
using ZedGraph;
using static Zennorio.Log.FLog;
using static Zennorio.Updater2.LatestAppInstaller;
using static Zennorio.Utils.ZennorioUtils;
using static PullingCollect.PullingErrorReport;

namespace PullingView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// ProjectFile owned by the main form. Non-null iff a project is open.
        /// The app never handles multiple ProjectFile instances at once
        /// </summary>
        internal ProjectFile document;
        /// <summary>
        /// Result of the last biomechanical calculation. When a project's tree species is cleared,
        /// the species-selection handler writes the old species' density into it and saves it.
        /// </summary>
        private BiomechOutput lastBiomechOutput;
        /// <summary>
        /// True only when a document exists and has a non-empty file path. An open but never-saved
        /// document therefore counts as not opened here.
        /// </summary>
        private bool HasOpenedProjectFile => !String.IsNullOrEmpty(document?.FilePath);
        /// <summary>
        /// Passed to TryRecalculateDrawnBiomech so that the recalculation knows whether the EN 1991
        /// tab is the one in view.
        /// </summary>
        private bool IsEN1991BiomechTabShown =>
            BiomechModelTabControl.SelectedTab == pagerESAcsEn19912;

        /// <summary>
        /// Channel for sending commands to the collector process. The null-conditional call in
        /// GetCurrentCollectorRecordingPathAsync lets this be null.
        /// </summary>
        private readonly Sender collectorIpcSender;
        /// <summary>
        /// Holds the request for the collector's recording path that is still waiting, or null. It
        /// is swapped atomically, so a newer request can complete the older one with null.
        /// </summary>
        private TaskCompletionSource<string> collectorRecordingPathCommand;

        // propagiert nach allen Fenster
        // https://stackoverflow.com/questions/75262/simulate-keypress-input-to-other-windows/27978201#27978201 
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, UInt32 dwFlags, int dwExtraInfo);
        // bring a window into the foreground
        [DllImport("user32.dll", SetLastError = true)]
        private static extern UInt32 SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// Refills the combo box from the supported languages and selects the current one. The
        /// selection handler is detached for the duration, so setting SelectedIndex here does not
        /// change the saved language or re-run SetTranslations.
        /// </summary>
        private void FillLanguagesComboBox()
        {
            languagesComboBox.SuspendLayout();
            languagesComboBox.SelectedIndexChanged -= languagesComboBox_SelectedIndexChanged;

            try
            {
                CultureInfo[] supportedLanguages = Translations.AllTranslations.SupportedLanguages;
                // Gives -1 when the current language is not among the supported ones. Math.Max
                // below then selects the first entry.
                int currentLanguageIdx = Array.IndexOf(supportedLanguages, Translations.CurrentLanguage);
                languagesComboBox.Items.Clear();
                // Items are display strings in the same order as SupportedLanguages, so the
                // selection handler can map SelectedIndex straight back into that array.
                languagesComboBox.Items.AddRange(supportedLanguages.Select(GetLangugeDisplayName).ToArray());
                languagesComboBox.SelectedIndex = Math.Max(0, currentLanguageIdx);
            }
            finally
            {
                // The finally block reattaches the handler even when filling fails, so the combo
                // box does not stay unresponsive to the user.
                languagesComboBox.ResumeLayout();
                languagesComboBox.SelectedIndexChanged += languagesComboBox_SelectedIndexChanged;
            }
        }

        private static string GetLangugeDisplayName(CultureInfo language)
        {
            if (language == null)
                throw new ArgumentNullException("language");

            // Uses the parent culture's native name when it has one, so "de-AT" shows as its
            // neutral language. An invariant parent has an empty name, so the language itself is
            // used in that case.
            CultureInfo displayLanguage = String.IsNullOrEmpty(language.Parent?.Name) ? language : language.Parent;
            // String.Split with no arguments splits on whitespace. Only the first word is changed
            // below, and the rest of the native name is kept as it is.
            string[] tokens = displayLanguage.NativeName.Split();

            // Title-cases the first word with the language's own casing rules. A native name such
            // as "magyar" is shown as "Magyar".
            tokens[0] = language.TextInfo.ToTitleCase(tokens[0]);

            return String.Join(" ", tokens);
        }

        private void languagesComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                CultureInfo[] languages = Translations.AllTranslations.SupportedLanguages;
                int selectedLanguageIdx = languagesComboBox.SelectedIndex;

                // Guards against an index of -1, or one beyond the supported languages array,
                // before indexing into it.
                if (selectedLanguageIdx < 0 || languages.Length <= selectedLanguageIdx)
                {
                    // might be a temporary state when the program is just being set up
                    // We'll get another event later, possibly with a sensible selection.
                    return;
                }

                CultureInfo selectedLanguage = languages[selectedLanguageIdx];
                // Captured before SetTranslations runs, so that any change flag raised while
                // retranslating can be cleared afterwards. A document that already had unsaved
                // edits keeps its flag.
                bool documentNotChangedBefore = document != null && !document.HasChanged;

                AppSettings.GuiLanguage = selectedLanguage;
                SetTranslations();

                if (documentNotChangedBefore)
                {
                    // This change shouldn't count as the user changing something
                    document.ClearHasChanged();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Owner-draw handler that centres each language name in its item. Selected items are drawn
        /// in the system highlight text colour and other items in the combo box's fore colour.
        /// </summary>
        private void languagesComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            try
            {
                ComboBox comboBox = sender as ComboBox;

                if (comboBox != null)
                {
                    e.DrawBackground();

                    // e.Index is -1 when there is no item to draw, for example in an empty edit
                    // area. Only the background is painted in that case.
                    if (0 <= e.Index)
                    {
                        using (StringFormat stringFormat = new StringFormat())
                        {
                            stringFormat.LineAlignment = StringAlignment.Center;
                            stringFormat.Alignment = StringAlignment.Center;

                            using (SolidBrush solidBrush = new SolidBrush(comboBox.ForeColor))
                            {
                                Brush brush = solidBrush;

                                if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                                {
                                    brush = SystemBrushes.HighlightText;
                                }

                                e.Graphics.DrawString(comboBox.Items[e.Index].ToString(), comboBox.Font, brush, e.Bounds, stringFormat);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Draws cell borders on the proper side.
        /// </summary>
        private readonly Pen ResultsTableCellBorderPen = new Pen(Color.Black);

        /// <summary>
        /// Draws a top edge for every cell, a left edge only in the first column, a right edge only
        /// in the last column and a bottom edge only in the last row. This way a border shared by
        /// two cells is drawn once. For a 2×3 grid that makes 6 top, 2 left, 2 right and 3 bottom
        /// lines.
        /// </summary>
        private void resultsTableLayoutPanel_CellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            try
            {
                // When lbFmaxValue is hidden, only one column is treated as present. Column 0 then
                // counts as the last column and gets the right-hand border.
                int columnCount = lbFmaxValue.Visible ? resultsTableLayoutPanel.ColumnCount : 1;
                int rowCount = resultsTableLayoutPanel.RowCount;

                bool isFirstColumn = e.Column == 0;
                bool isLastColumn = columnCount <= e.Column + 1;
                bool isLastRow = rowCount <= e.Row + 1;

                Rectangle bounds = e.CellBounds;
                Size containerClientSize = resultsTableLayoutPanel.ClientSize;
                int left = Math.Max(0, bounds.Left);
                int top = Math.Max(0, bounds.Top);
                // Right and bottom are clamped to one pixel inside the client area. Edges at the
                // panel's limit would otherwise fall outside the visible area and not appear.
                int right = Math.Min(bounds.Right, containerClientSize.Width - 1);
                int bottom = Math.Min(bounds.Bottom, containerClientSize.Height - 1);

                Graphics graphics = e.Graphics;
                Pen borderPen = ResultsTableCellBorderPen;

                graphics.DrawLine(borderPen, left, top, right, top);

                if (isLastColumn)
                {
                    graphics.DrawLine(borderPen, right, top, right, bottom);
                }

                if (isLastRow)
                {
                    graphics.DrawLine(borderPen, left, bottom, right, bottom);
                }

                if (isFirstColumn)
                {
                    graphics.DrawLine(borderPen, left, top, left, bottom);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Backups go to a hidden-style ".backups" folder under the application data directory.
        /// </summary>
        private static readonly string ProjectBackupDirPath = Path.Combine(Util.AppDataDirPath, ".backups");

        /// <summary>
        /// Copies the open project into the backup folder under a name prefixed with a sortable
        /// local timestamp, yyyy-MM-dd_HH-mm-ss_ followed by the original file name. With
        /// saveChangesToBackup the in-memory document is written to the copy; otherwise the file
        /// already on disk is copied and overwrites any same-named backup. Failures are logged, not
        /// thrown. The folder's quota is enforced afterwards.
        /// </summary>
        private void BackupCurrentProject(bool saveChangesToBackup)
        {
            if (!HasOpenedProjectFile)
            {
                return;
            }

            string filePath = document.FilePath;

            // Saving should have made the file appear
            if (!File.Exists(filePath))
            {
                return;
            }

            string fileName = Path.GetFileName(filePath);
            DateTime now = DateTime.Now;
            string newFileName = FormattableString.Invariant($"{now:yyyy-MM-dd_HH-mm-ss}_{fileName}");
            string newFilePath = Path.Combine(ProjectBackupDirPath, newFileName);

            // The directory might have been deleted midway, if the user went crazy and pasted random text into the input file name by accident.
            Directory.CreateDirectory(ProjectBackupDirPath);

            if (saveChangesToBackup)
            {
                document.TrySaveCopyTo(newFilePath, out Exception backupException);

                if (backupException != null)
                {
                    Error("Failed to create project backup! (with changes)", backupException);
                }
            }
            else
            {
                try
                {
                    File.Copy(filePath, newFilePath, true);
                }
                catch (Exception ex)
                {
                    Error("Failed to create project backup! (without changes)", ex);
                }
            }

            // The quota is told to take file ages from the file names, which the timestamp prefix
            // supplies.
            DirectorySizeLimiter.EnforceQuota(ProjectBackupDirPath, 50, false, DirectorySizeLimiter.FileAgeSource.FileName);
        }

        /// <summary>
        /// Searches all running processes for the collector's process name, ignoring case.
        /// </summary>
        private static bool IsPullingCollectRunning()
        {
            return Process.GetProcesses().FirstOrDefault(p => String.Equals(p.ProcessName, "PullingCollect", StringComparison.OrdinalIgnoreCase)) != null;
        }

        /// <summary>
        /// Asks for the latest release info and, when a different version is available, shows the
        /// update downloader. exit is set to true only when a new installer has been started, which
        /// signals the caller to close the application. With searchForUpdates false, or no info
        /// returned, exit stays false.
        /// </summary>
        private void RunUpdater(string appDataDirPath, bool searchForUpdates, out bool exit)
        {
            exit = false;

            if (!searchForUpdates)
            {
                Debug("Not searching for updates.");
                return;
            }

            Version currentVersion = PullingCollect.PullingErrorReport.ParseVersionString();

            Dictionary<string, string> clientInfoDict = MetadataFileUrl.GetClientInfoDict(currentVersion, appDataDirPath);
            LatestAppInstaller latestInfo = LatestAppInstaller.DownloadLatestInfo(MetadataFileUrl.GetLegacyPullingTest(clientInfoDict), clientInfoDict, UpdaterIntegration.Default, appDataDirPath);

            bool offerDowngrade = latestInfo?.OfferDowngrade(currentVersion) ?? false;

            if (latestInfo != null)
            {
                if (latestInfo.Version == currentVersion)
                {
                    Debug($"No new update found. (version: {currentVersion})");
                }
                else if (latestInfo.Version > currentVersion || latestInfo.Version < currentVersion && offerDowngrade)
                {
                    Changelog.TryDownloadFrom(
                      "https://downloads.example/pullingtest/changelog.csv",
                      UpdaterIntegration.Default,
                      out Changelog changelog);

                    // The downloader dialog is owned by this form. Its result decides whether the
                    // application should exit.
                    UpdateResult result =
                      UpdaterForm.ShowUpdateDownloader(latestInfo, Path.Combine(appDataDirPath, "download"), UpdaterIntegration.Default, changelog, currentVersion, appDataDirPath, this);

                    switch (result)
                    {
                        case UpdateResult.NoUpdateFound: break; // Should be impossible!
                        case UpdateResult.UserCancelled:
                            Debug("The user cancelled the update process."); break;
                        case UpdateResult.NewInstallerRun:
                            Debug("A new installer was downloaded and started. Exiting..."); exit = true; break;
                        // Any UpdateResult value not listed above throws, so a new result value
                        // has to be handled here explicitly.
                        default: throw new NotImplementedException($"Unknown update result: {result}!");
                    }
                }
                else
                {
                    Debug($"Update skipped (current version: {currentVersion}; online version: {latestInfo?.Version}; offer downgrade: {offerDowngrade})");
                }
            }
        }

        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                DoSave(true);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void showManualToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // The manuals are looked up next to the running assembly, not in the working
                // directory.
                string runningDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string fileName = "pullingtest_manual.pdf";

                // Only a UI language whose three-letter ISO code is "hun" switches to the
                // Hungarian manual. Every other language, and a null CurrentLanguage, gets the
                // default file.
                if (String.Equals(Translations.CurrentLanguage?.ThreeLetterISOLanguageName, "hun", StringComparison.OrdinalIgnoreCase))
                {
                    fileName = "pullingtest_manual_hu.pdf";
                }

                Process.Start(Path.Combine(runningDir, fileName));
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                using (AboutForm aboutForm = new AboutForm())
                {
                    aboutForm.Owner = this;
                    aboutForm.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// async void handler, so exceptions are caught here and logged as an error rather than
        /// passed to HandleException. The dialog receives a delegate that packages the logs and
        /// sends them with the dialog's cancellation token and progress reporter.
        /// </summary>
        private async void sendLogFilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                await SendFileForm.ShowAsync(
                    async (cancellationToken, progress) => await FromLogs(false).TrySaveAndSendAsync(cancellationToken, progress),
                    this);
            }
            catch (Exception ex)
            {
                Error("Failed to send log files!", ex);
            }
        }

        /// <summary>
        /// The recent-files part of the File menu is rebuilt from the stored list each time the
        /// menu opens, so it reflects any change since the last open.
        /// </summary>
        private void fileToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            try
            {
                LoadRecentFiles(out List<string> projectFilePaths, out List<string> projectPreviewPaths);

                // This should suspend Windows Forms events until the next ResumeLayout call.
                // As a result, the events triggered by DropDownItems.Remove/Insert should be suppressed.
                menuStrip.SuspendLayout();

                try
                {
                    RemoveRecentMenuItems();
                    AddRecentMenuItems(projectFilePaths);
                }
                finally
                {
                    menuStrip.ResumeLayout();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Removes everything except the five fixed File menu items. That includes the separator
        /// and the entries that AddRecentMenuItems inserted on the previous opening. ToList takes a
        /// snapshot first, because removing items while enumerating DropDownItems would invalidate
        /// the enumeration.
        /// </summary>
        private void RemoveRecentMenuItems()
        {
            fileToolStripMenuItem.DropDownItems.Cast<ToolStripItem>()
                .Where(i =>
                    i != openToolStripMenuItem &&
                    i != saveToolStripMenuItem &&
                    i != saveAsToolStripMenuItem &&
                    i != aboveExitToolStripSeparator &&
                    i != exitToolStripMenuItem)
                .ToList()
                .ForEach(i => fileToolStripMenuItem.DropDownItems.Remove(i));
        }

        /// <summary>
        /// Inserts a separator plus at most ten recent entries directly above
        /// aboveExitToolStripSeparator. If that separator sits at index 4, the new separator goes
        /// to index 4 and the entries to 5 through 14. With no paths, not even the separator is
        /// added.
        /// </summary>
        private void AddRecentMenuItems(List<string> filePaths)
        {
            if (filePaths.Count == 0)
            {
                return;
            }

            int insertIdx = fileToolStripMenuItem.DropDownItems.IndexOf(aboveExitToolStripSeparator);

            fileToolStripMenuItem.DropDownItems.Insert(insertIdx, new ToolStripSeparator());
            insertIdx++;

            for (int i = 0, count = Math.Min(filePaths.Count, 10); i < count; i++)
            {
                fileToolStripMenuItem.DropDownItems.Insert(insertIdx + i, CreateRecentMenuItem(i, filePaths[i]));
            }
        }

        private ToolStripItem CreateRecentMenuItem(int index, string projectFilePath)
        {
            ToolStripMenuItem recentMenuItem = new ToolStripMenuItem();

            recentMenuItem.Tag = projectFilePath;
            // Shows a one-based number and only the file name. Index 0 for a path ending in
            // "a.ptp" shows "1: a.ptp", while the full path stays in Tag for the click handler.
            recentMenuItem.Text = FormattableString.Invariant($"{index + 1}: {Path.GetFileName(projectFilePath)}");
            recentMenuItem.Click += RecentMenuDropDownItem_Click;

            return recentMenuItem;
        }

        private async void RecentMenuDropDownItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Reads back the full path that CreateRecentMenuItem stored in Tag.
                string projectFilePath = (string)((ToolStripMenuItem)sender).Tag;

                await doOpenAsync(projectFilePath, false);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Shifts the middle panel right by the scroll bar width plus one pixel, and widens the
        /// left-hand group boxes by the same amount. The new space is then shared among the
        /// buttons. Each call shifts and widens again, so it is meant to run once per layout.
        /// </summary>
        private void AdjustMeasurementsGroupBoxForVerticalScrollBar()
        {
            int scrollBarWidth = SystemInformation.VerticalScrollBarWidth + 1;
            middleTableLayoutPanel.Width -= scrollBarWidth;
            middleTableLayoutPanel.Left += scrollBarWidth;
            gbMeasurement.Width += scrollBarWidth;
            tcResults.Width += scrollBarWidth;
            gbFilters.Width += scrollBarWidth;
            gbRecent.Width += scrollBarWidth;

            int topButtonsHorizontalSpace = gbMeasurement.Right - btRecent.Right;
            // The top gap is split in thirds. With 31 px, btOpen and btSave each grow by 10,
            // btSave moves 10, and btRecent moves 20 and takes the remaining 11, so no pixel is
            // lost to rounding.
            int firstSpaceHalves = topButtonsHorizontalSpace / 3;
            btOpen.Width += firstSpaceHalves;
            btSave.Left += firstSpaceHalves;
            btSave.Width += firstSpaceHalves;
            btRecent.Left += 2 * firstSpaceHalves;
            btRecent.Width += topButtonsHorizontalSpace - 2 * firstSpaceHalves;

            int bottomButtonsHorizontalSpace = gbRecent.ClientSize.Width - btCloseRecent.Left - btOpenRecent.Right;
            // The bottom gap is halved the same way. With 15 px, btCloseRecent grows by 7, and
            // btOpenRecent moves 7 and grows by 8.
            int secondSpaceHalves = bottomButtonsHorizontalSpace / 2;
            btCloseRecent.Width += secondSpaceHalves;
            btOpenRecent.Left += secondSpaceHalves;
            btOpenRecent.Width += bottomButtonsHorizontalSpace - secondSpaceHalves;
        }

        /// <summary>
        /// Turns saving and the measurement, result and filter controls on or off together. The
        /// message handler re-enables them after opening a file.
        /// </summary>
        void SetFormEnabled(bool isEnabled)
        {
            btSave.Enabled = isEnabled;
            saveToolStripMenuItem.Enabled = isEnabled;
            saveAsToolStripMenuItem.Enabled = isEnabled;
            gbMeasurement.Enabled = isEnabled;
            tcResults.Enabled = isEnabled;
            gbFilters.Enabled = isEnabled;
            middleTableLayoutPanel.Enabled = isEnabled;
        }

        private void btGraphMenu_Click(object sender, EventArgs e)
        {
            try
            {
                // Converts the button's bottom-left corner to screen coordinates, so the menu
                // opens directly below the button.
                Point location = btGraphMenu.PointToScreen(new Point(0, btGraphMenu.Height));

                graphMenuStrip.Show(location);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void exportPlotToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                string fileName = "plot.png";
                // The project's "name" value, made file-name-safe by Filenameize, becomes the
                // suggested file name. Without a name, "plot.png" is suggested.
                string recTitle = document?.GetString("name");

                if (!String.IsNullOrEmpty(recTitle))
                {
                    fileName = Util.Filenameize(recTitle) + ".png";
                }

                MasterPane masterPane = zedGraph.MasterPane;

                using (ExportImageForm exportForm = new ExportImageForm())
                {
                    exportForm.ShowMetricUnits = true;
                    // The export dialog starts from the master pane's current size in pixels,
                    // truncated to integers.
                    exportForm.OriginalImageSizePx = new Size((int)masterPane.Rect.Width, (int)masterPane.Rect.Height);

                    if (exportForm.ShowDialog(this) != DialogResult.OK)
                        return;

                    using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                    {
                        saveFileDialog.Filter = "PNG (*.png)|*.png";
                        saveFileDialog.DefaultExt = "png";

                        if (!String.IsNullOrEmpty(document?.FilePath))
                            saveFileDialog.InitialDirectory = Path.GetDirectoryName(document?.FilePath);

                        saveFileDialog.FileName = fileName;

                        if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                            return;

                        var dimensions = exportForm.FinalImageDimensions;

                        // ZedGraph renders the whole master pane anti-aliased at the width, height
                        // and resolution chosen in the export dialog.
                        using (Bitmap bitmap = zedGraph.MasterPane.GetImage(dimensions.Item1, dimensions.Item2, dimensions.Item3, true))
                        {
                            using (FileLocker fileLocker = FileLocker.Lock(saveFileDialog.FileName, FileMode.Create, false, false, true))
                            using (Stream stream = fileLocker.SimulateOpen(false))
                            {
                                bitmap.Save(stream, ImageFormat.Png);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Searches the exception chain for an OS-level file error. Such errors are shown
                // to the user as a plain message box with the OS text, and other errors go to the
                // general handler.
                FileLocker.UserFacingIOException userFacingEx = ex.FindFirstException<FileLocker.UserFacingIOException>();

                if (userFacingEx != null)
                {
                    Debug("Ignoring failure to export image file due to an OS error!", ex);
                    MessageBox.Show(userFacingEx.OsErrorMessage, Translations.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    HandleException(ex);
                }
            }
        }

        private void resetZoomToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // ZoomOutAll unwinds the pane's stored zoom states, and RestoreScale then returns
                // the axes to automatic scaling.
                zedGraph.ZoomOutAll(zedGraph.GraphPane);
                zedGraph.RestoreScale(zedGraph.GraphPane);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void InitializeTreeSpecies()
        {
            taxonomy2RecentListView.RecentTreeSpecies = AppSettings.RecentTreeSpecies;
        }

        private void taxonomy2RecentListView_FindTreeSpeciesClicked(object sender, EventArgs e)
        {
            try
            {
                // showTreeTab is passed by ref and saved after the dialog closes, even when it is
                // cancelled, so the next search opens on the tab last viewed. The selection
                // changes only when the dialog returns true.
                bool showTreeTab = AppSettings.LastTaxonomyTabPageShownWasTree;
                if (Taxonomy2FindNodeForm.ShowDialog(this, out TaxonomyNode selectedNode, ref showTreeTab, selectedNode: taxonomy2RecentListView.SelectedNode))
                {
                    taxonomy2RecentListView.SelectedNode = selectedNode;
                }
                AppSettings.LastTaxonomyTabPageShownWasTree = showTreeTab;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void taxonomy2RecentListView_SelectedNodeChanged(object sender, EventArgs e)
        {
            try
            {
                if (document == null)
                {
                    // Occurs if a tree species is chosen after closing the project
                    return;
                }
                // The old species is read before the assignment, so the transitions to and from no
                // species can be detected below.
                TaxonomyNode oldTreeSpecies = document.TreeSpecies;
                TaxonomyNode newTreeSpecies = taxonomy2RecentListView.SelectedNode;
                document.TreeSpecies = newTreeSpecies;

                // When a species is cleared and a result exists, the old species' rounded density
                // is written into the result and saved. The density then remains in the result
                // after the species is cleared.
                if (oldTreeSpecies != null && newTreeSpecies == null && lastBiomechOutput != null)
                {
                    Density densityRounded = ProjectFile.GetDensity_Rounded(oldTreeSpecies).Value;
                    lastBiomechOutput.SetDensity(densityRounded, false);
                    SaveDrawnBiomech(save: true);
                }

                // The added-or-removed handling runs only on transitions to or from no species,
                // not when one species replaces another.
                if (oldTreeSpecies == null || newTreeSpecies == null)
                {
                    OnTreeSpeciesAddedOrRemoved(false);
                }

                UpdateDragFactorTextBoxText(false);
                UpdateElasticLimitTextBoxText(false);

                TryRecalculateDrawnBiomech(IsEN1991BiomechTabShown);

                refreshAll();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Shows the document's species in the list without triggering SelectedNodeChanged. That
        /// handler would otherwise write the value back into the document, recalculate and refresh.
        /// It needs a non-null document.
        /// </summary>
        private void IndicateProjectTreeSpecies()
        {
            TaxonomyNode node = document.TreeSpecies;

            taxonomy2RecentListView.SelectedNodeChanged -= taxonomy2RecentListView_SelectedNodeChanged;

            if (node != null)
            {
                taxonomy2RecentListView.SelectedNode = node;
            }
            else
            {
                taxonomy2RecentListView.ClearSelectedNode();
            }

            taxonomy2RecentListView.SelectedNodeChanged += taxonomy2RecentListView_SelectedNodeChanged;

            UpdateDragFactorTextBoxText(false);
            UpdateElasticLimitTextBoxText(false);
        }

        /// <summary>
        /// Sets up a named receiver for messages addressed to this application and a named sender
        /// for the collector process. If either constructor throws, the failure is logged and both
        /// are returned as null.
        /// </summary>
        private (Receiver, Sender) InitializeIPC()
        {
            try
            {
                Receiver receiver = new Receiver("zennorio_pullingview_6430df6874f84e2aa866a8588dfc9256");
                receiver.MessageReceived += InterProcessReceiver_MessageReceived;

                Sender sender = new Sender("zennorio_pullingcollect_8ce77d96f6db47a8ba7948a8fdf9a46a");

                return (receiver, sender);
            }
            catch (Exception ex)
            {
                Error("Failed to listen for IPC messages!", ex);
                return (null, null);
            }
        }

        /// <summary>
        /// Expects messages of the form '&lt;' followed by parts that BiomechTransfer separates. A
        /// single part only brings the window forward, and a second part is a project path to open.
        /// async void handler, so every failure is caught here. An exception caused by an outdated
        /// taxonomy database shows the database-update dialog instead of the generic error.
        /// </summary>
        private async void InterProcessReceiver_MessageReceived(string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    HandleException(new FormatException("IPC message must not be blank!"));
                    return;
                }

                if (message[0] != '<')
                {
                    HandleException(new FormatException("IPC message format violated!"));
                    return;
                }

                IList<string> parts = BiomechTransfer.SeparateMessageParts(message.Substring(1)).ToArray();

                // "<%Command%>..." May not have any parameters: just respond
                if (1 == parts.Count)
                {
                    ForceToForeground(this);
                    return;
                }

                string filePath = parts[1];


                // If the requested file is already open, the user may save pending edits first.
                // Declining to continue stops the reload.
                if (HasOpenedProjectFile && FileLocker.ArePathsForTheSameFile(filePath, document.FilePath))
                {
                    ForceToForeground(this);

                    // Just in case the document was modified, allow the user to save it before overwriting
                    if (!doPossibleSave(false, "Save changes before opening the same file again?"))
                    {
                        return;
                    }
                }

                await doOpenAndHandleChooseCaseAsync(filePath, false);

                // If there were any auto-reloads or auto-saves, the document will be dirty
                if (document.HasChanged)
                {
                    document.ClearHasChanged();
                }

                SetFormEnabled(true);

                ForceToForeground(this);
            }
            catch (Exception ex)
            {
                Exception e = new Exception("Failed to process the received IPC message!", ex);
                // ShortenMessage limits how much of the message text goes into the log.
                Zennorio.Log.FLog.Error(e.Message, e, $"message content: {ShortenMessage(message)}");

                Exception innerException = PullingCollect.PullingErrorReport.FindInnerTaxonomyExceptionIfOutdated(ex);
                if (innerException != null)
                {
                    ShowAutomaticDBUpdateFailed();
                }
                else
                {
                    HandleException(e);
                }
            }
        }

        /// <summary>
        /// Sends the collector a request for its recording path and returns a task for the answer.
        /// The task resolves to null immediately when the collector is not running, and after one
        /// second if nothing completes it sooner. A new request completes any earlier pending one
        /// with null. Because TrySetResult is used throughout, whichever completion comes first
        /// wins and the later ones have no effect.
        /// </summary>
        private Task<string> GetCurrentCollectorRecordingPathAsync()
        {
            if (!IsCollectorRunning())
            {
                return Task.FromResult((string)null);
            }
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            Interlocked.Exchange(ref collectorRecordingPathCommand, tcs)?.TrySetResult((string)null);
            Task.Delay(1000).ContinueWith(t => tcs.TrySetResult((string)null));
            collectorIpcSender?.Send("?get_collector_recording_path");
            return tcs.Task;
        }

        private static bool IsCollectorRunning()
        {
            // Looks up processes by the collector's name and disposes each Process object after
            // counting them.
            Process[] processes = Process.GetProcessesByName("PullingCollect");
            bool isRunning = processes?.Length > 0;
            processes.ToList().ForEach(p => p.Dispose());
            return isRunning;
        }

        /// <summary>
        /// Throws only for a null form. Any failure while bringing the window forward is logged,
        /// not thrown, so message handling carries on.
        /// </summary>
        private static void ForceToForeground(Form form)
        {
            if (form == null)
            {
                throw new ArgumentNullException("form");
            }
            try
            {
                // This is a documented hack...
                // https://forums.asp.net/t/327719.aspx?Solved+BringToFront+not+working
                keybd_event(0, 0, 0, 0); // Simulates a key press
                SetForegroundWindow(form.Handle); // form is the form you want to show
            }
            catch (Exception ex)
            {
                Error("Failed to bring window to foreground!", ex);
            }
        }
    }
}
