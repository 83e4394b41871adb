/*
 * Menu, painting and helper handlers of the main window, kept as one part of the partial form
 * class. Most event handlers wrap their work in try/catch and pass failures to HandleException,
 * but a few only log them instead. The File menu is rebuilt each time it opens, from the
 * recent-files list, and each recent item opens its stored path. The plot export path runs through
 * an options dialog, a save dialog, the stored export settings and the graph's master pane
 * renderer. The file also talks to the PullingCollect process through IPC channels and process
 * lookups, handles tree species selection, project backups and the update check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CsvHelper;
using Zennorio;
using Zennorio.Log;
using Zennorio.Taxonomy2;
using Zennorio.Taxonomy2.WinForms;
using Zennorio.Translation3;
using Zennorio.Updater2;
using Zennorio.Updater2.Gui;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;
using UnitsNet;
using ZedGraph;

using PullingCollect;

namespace PullingView
{
	public partial class MainForm : Form
	{
		private void languagesComboBox_SelectedIndexChanged
			(object sender,
			 EventArgs e)
		{
			try
			{
				// The combo box items are expected to line up with SupportedLanguages by index, so
				// the selected index picks the language directly.
				var languages = Translations.AllTranslations.SupportedLanguages;

				var selectedIndex = languagesComboBox.SelectedIndex;

				// A negative index (nothing selected) or one past the end of the language array is
				// ignored rather than throwing.
				if (selectedIndex < 0 || languages.Length <= selectedIndex)
				{
					return;
				}

				// The changed flag is read before the translations are reapplied. If the document
				// was unchanged before, any changed marking caused by SetTranslations is cleared
				// afterwards, so a language switch alone never asks the user to save.
				var hasChanged = document.HasChanged;

				AppSettings.GuiLanguage = languages[selectedIndex];

				SetTranslations();

				if (!hasChanged)
				{
					document.ClearHasChanged();
				}
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		private void languagesComboBox_DrawItem
			(object sender,
			 DrawItemEventArgs e)
		{
			try
			{
				var combobox = sender as ComboBox;

				if (!(combobox is null))
				{
					e.DrawBackground();

					if (e.Index >= 0)
					{
						using (var sf = new StringFormat())
						{
							// Both alignments are centered, so each language name is drawn in the
							// middle of its item rectangle.
							sf.LineAlignment = StringAlignment.Center;
							sf.Alignment = StringAlignment.Center;

							using (var fontBrush = new SolidBrush(combobox.ForeColor))
							{
								var brush = (Brush)fontBrush;

								// A selected item is drawn with the system highlight text brush so
								// it stays readable on the highlight background that
								// DrawBackground painted.
								if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
								{
									brush = SystemBrushes.HighlightText;
								}

								e.Graphics.DrawString(combobox.Items[e.Index].ToString(),
									combobox.Font,
									brush,
									e.Bounds,
									sf);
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

		private void resultsTableLayoutPanel_CellPaint
			(object sender,
			 TableLayoutCellPaintEventArgs e)
		{
			try
			{
				// When the Fmax value label is hidden, the table is treated as one column wide, so
				// column 0 counts as the last column and gets the right border.
				var colCount = lbFmaxValue.Visible ? resultsTableLayoutPanel.ColumnCount : 1;

				var row = e.Row;
				var isLastRow = e.Row >= resultsTableLayoutPanel.RowCount - 1;

				var col = e.Column;
				var isFirstCol = e.Column == 0;
				var isLastCol = e.Column >= colCount - 1;

				var clientSize = resultsTableLayoutPanel.ClientSize;

				var bounds = e.CellBounds;

				// Coordinates are clamped into the client area. Right and bottom stop at size
				// minus one, so edge lines land on the last visible pixel: with a client width of
				// 200 and a cell right of 200, right becomes 199.
				var x = Math.Max(0, bounds.Left);
				var y = Math.Max(0, bounds.Top);
				var right = Math.Min(bounds.Right, clientSize.Width - 1);
				var bottom = Math.Min(bounds.Bottom, clientSize.Height - 1);

				// (Top)
				e.Graphics.DrawLine(ResultsTableCellBorderPen, x, y, right, y);

				// Every cell draws only its top border. The right border is drawn only in the last
				// column, the bottom only in the last row and the left only in the first column,
				// so shared inner edges are drawn once.
				if (isLastCol)
				{
					// (Right)
					e.Graphics.DrawLine(ResultsTableCellBorderPen, right, y, right, bottom);
				}

				if (isLastRow)
				{
					// (Bottom)
					e.Graphics.DrawLine(ResultsTableCellBorderPen, x, bottom, right, bottom);
				}

				if (isFirstCol)
				{
					// (Left)
					e.Graphics.DrawLine(ResultsTableCellBorderPen, x, y, x, bottom);
				}
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		/// <summary>
		/// Makes a timestamped copy of the open project in the backup directory. When
		/// saveChangesToBackup is true, the in-memory document with its unsaved edits is written;
		/// otherwise the file on disk is copied unchanged.
		/// </summary>
		private void BackupCurrentProject(bool saveChangesToBackup)
		{
			if (!HasOpenedProjectFile)
			{
				return;
			}

			var projectFilePath = document.FilePath;

			// Does nothing for a project that was never saved or whose file no longer exists.
			if (!File.Exists(projectFilePath))
			{
				return;
			}

			var projectFileName = Path.GetFileName(projectFilePath);

			var timestamp = DateTime.Now;
			// The name is the local time formatted as year-month-day_hour-minute-second, then an
			// underscore and the original file name. Sorting by name therefore orders the backups
			// by age.
			var timestampString = FormattableString.Invariant($"{timestamp:yyyy-MM-dd_HH-mm-ss}_{projectFileName}");

			var backupFilePath = Path.Combine(ProjectBackupDirPath, timestampString);

			Directory.CreateDirectory(ProjectBackupDirPath);

			if (saveChangesToBackup)
			{
				// Save failures are only logged. The backup is best effort and never interrupts
				// the caller.
				document.TrySaveCopyTo(backupFilePath,
					out var ex);

				if (!(ex is null))
				{
					FLog.Error("Failed to create project backup! (with changes)",
						ex);
				}
			}
			else
			{
				try
				{
					// Overwrite is allowed, so a second backup within the same second replaces the
					// first.
					File.Copy(projectFilePath, backupFilePath, true);
				}
				catch (Exception ex)
				{
					FLog.Error("Failed to create project backup! (without changes)",
						ex);
				}
			}

			// Trims the backup directory after every backup attempt, with file age read from the
			// file name, which the timestamp prefix above supplies.
			DirectorySizeLimiter.EnforceQuota(ProjectBackupDirPath, 50, false, DirectorySizeLimiter.FileAgeSource.FileName);
		}

		private static bool IsPullingCollectRunning()
		{
			var allProcesses = Process.GetProcesses();

			// Process names are matched case-insensitively; any one match counts as running.
			var pullingCollectProcess =
				allProcesses
					.FirstOrDefault(p =>
						string.Equals(p.ProcessName,
							"PullingCollect",
							StringComparison.OrdinalIgnoreCase));

			return !(pullingCollectProcess is null);
		}

		/// <summary>
		/// Checks for a newer installer and may show the download dialog. exit is set to true only
		/// when an installer was downloaded and started, so the caller can shut the application
		/// down.
		/// </summary>
		private void RunUpdater
			(string appDataDirPath,
			 bool searchForUpdates,
			 out bool exit)
		{
			exit = false;

			if (!searchForUpdates)
			{
				FLog.Debug("Not searching for updates.");
				return;
			}

			var currentVersion = PullingErrorReport.ParseVersionString();

			var clientInfoDict = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(currentVersion, appDataDirPath);

			var latestInstaller =
				LatestAppInstaller.DownloadLatestInfo
					(LatestAppInstaller.MetadataFileUrl.GetLegacyPullingTest(clientInfoDict),
						clientInfoDict,
						UpdaterIntegration.Default,
						appDataDirPath,
						null);

			// A missing installer counts as offering no downgrade.
			var latestOffersDowngrade = latestInstaller?.OfferDowngrade(currentVersion) ?? false;

			if (!(latestInstaller is null))
			{
				if (latestInstaller.Version == currentVersion)
				{
					FLog.Debug(FormattableString.Invariant($"No new update found. (version: {currentVersion})"));
					return;
				}
				else if (latestInstaller.Version > currentVersion
					|| (latestInstaller.Version < currentVersion) && latestOffersDowngrade)
				{
					// The result of the changelog download is ignored; the fallback changelog is
					// passed on as is, even when the download failed.
					Changelog.TryDownloadFrom("https://updates.example/pullingtest/changelog.csv",
						UpdaterIntegration.Default,
						out var fallbackChangelog);

					var updateResult =
						UpdaterForm.ShowUpdateDownloader(latestInstaller,
							Path.Combine(appDataDirPath, "download"),
							UpdaterIntegration.Default,
							fallbackChangelog,
							currentVersion,
							appDataDirPath,
							this);

					switch (updateResult)
					{
						case UpdateResult.Cancelled:
							FLog.Debug("The user cancelled the update process.");
							break;

						case UpdateResult.Started:
							FLog.Debug("A new installer was downloaded and started. Exiting...");
							exit = true;
							break;

						case UpdateResult.Silent:
							break;

						// Any update result not handled here is treated as a programming error.
						default:
							throw new NotImplementedException(
								FormattableString.Invariant($"Unknown update result: {updateResult}!"));
					}
				}
				else
				{
					FLog.Debug(FormattableString.Invariant(
						$"Update skipped (current version: {currentVersion}; online version: {latestInstaller?.Version}; offer downgrade: {latestOffersDowngrade})"));
				}
			}
		}

		private void saveAsToolStripMenuItem_Click
			(object sender,
			 EventArgs e)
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

		private void exitToolStripMenuItem_Click
			(object sender,
			 EventArgs e)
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

		private void showManualToolStripMenuItem_Click
			(object sender,
			 EventArgs e)
		{
			try
			{
				// The manual is looked up next to the executing assembly, not in the working
				// directory.
				var executableDirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

				var fileName = "pullingtest_manual.pdf";

				// The ISO 639 three-letter code "hun" selects the Hungarian manual; every other UI
				// language gets the default file.
				if (string.Equals(Translations.CurrentLanguage?.ThreeLetterISOLanguageName,
					"hun",
					StringComparison.OrdinalIgnoreCase))
				{
					fileName = "pullingtest_manual_hu.pdf";
				}

				Process.Start(Path.Combine(executableDirPath, fileName));
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		private void aboutToolStripMenuItem_Click
			(object sender,
			 EventArgs e)
		{
			try
			{
				using (var f = new AboutForm())
				{
					f.Owner = this;
					f.ShowDialog(this);
				}
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		/// <summary>
		/// async void is used because this is an event handler. The awaited work is wrapped so that
		/// failures are logged rather than shown through HandleException.
		/// </summary>
		private async void sendLogFilesToolStripMenuItem_Click
			(object sender,
			 EventArgs e)
		{
			try
			{
				const bool showZippingMessage = false;

				// SendFileForm supplies the cancellation token and progress reporter, and these
				// are passed straight on to the error report upload.
				await SendFileForm.ShowAsync(async (cancellationToken,
					progress) =>
				{
					await
						PullingErrorReport
							.FromLogs(showZippingMessage)
							.TrySaveAndSendAsync(cancellationToken,
								progress);
				},
					this);
			}
			catch (Exception ex)
			{
				FLog.Error("Failed to send log files!",
					ex);
			}
		}

		private void fileToolStripMenuItem_DropDownOpening
			(object sender,
			 EventArgs e)
		{
			try
			{
				// The recent list is reloaded on every opening, so paths added elsewhere since the
				// last opening appear without restarting.
				LoadRecentFiles(out var recentProjectFilePaths,
					out _);

				// Layout is suspended while items are removed and inserted. ResumeLayout runs in
				// finally so the menu is not left suspended if the rebuild throws.
				menuStrip.SuspendLayout();

				try
				{
					RemoveRecentMenuItems();
					AddRecentMenuItems(recentProjectFilePaths);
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
		/// Removes every File menu item except the seven fixed ones listed here, which clears the
		/// separator and recent entries added by AddRecentMenuItems.
		/// </summary>
		private void RemoveRecentMenuItems()
		{
			fileToolStripMenuItem
				.DropDownItems
				.Cast<ToolStripItem>()
				.Where(i => (i != openToolStripMenuItem)
					&& (i != saveToolStripMenuItem)
					&& (i != saveAsToolStripMenuItem)
					&& (i != toolStripSeparator3)
					&& (i != saveReportToolStripMenuItem)
					&& (i != aboveExitToolStripSeparator)
					&& (i != exitToolStripMenuItem))
				.ToList()
				.ForEach(i =>
					fileToolStripMenuItem.DropDownItems.Remove(i));
		}

		private void AddRecentMenuItems
			(List<string> filePaths)
		{
			// With no recent files, not even the separator is added.
			if (filePaths.Count == 0)
			{
				return;
			}

			// Recent items are inserted just above the separator before Exit. If that separator
			// sits at index 5, the new separator goes to 5, itemIndex becomes 6, the items fill 6
			// and onward, and the old separator moves below them.
			var itemIndex = fileToolStripMenuItem.DropDownItems.IndexOf(aboveExitToolStripSeparator);

			fileToolStripMenuItem.DropDownItems.Insert(itemIndex++, new ToolStripSeparator());

			// At most 10 recent files are shown, taken from the start of the list.
			for (var i = 0; i < Math.Min(filePaths.Count, 10); i++)
			{
				fileToolStripMenuItem.DropDownItems.Insert(itemIndex + i, CreateRecentMenuItem(i, filePaths[i]));
			}
		}

		private ToolStripItem CreateRecentMenuItem
			(int index,
			 string projectFilePath)
		{
			// The full path is kept in Tag for the click handler. The text shows the one-based
			// position and file name only, e.g. "1: tree.ext".
			var item =
				new ToolStripMenuItem
				{
					Tag = projectFilePath,
					Text =
						FormattableString.Invariant($"{index + 1}: {(Path.GetFileName(projectFilePath))}")
				};

			item.Click += RecentMenuDropDownItem_Click;

			return item;
		}

		private async void RecentMenuDropDownItem_Click
			(object sender,
			 EventArgs e)
		{
			try
			{
				var projectFilePath = (string)((ToolStripMenuItem)sender).Tag;

				// The second argument to doOpenAsync is false for recent-file opening.
				await doOpenAsync(projectFilePath, false);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		/// <summary>
		/// The changes are relative, so each call shifts and widens the controls again by the
		/// scroll bar width plus one pixel.
		/// </summary>
		private void AdjustMeasurementsGroupBoxForVerticalScrollBar()
		{
			var vscrollbarWidthWithSpacing = SystemInformation.VerticalScrollBarWidth + 1;

			middleTableLayoutPanel.Width -= vscrollbarWidthWithSpacing;
			middleTableLayoutPanel.Left += vscrollbarWidthWithSpacing;

			gbMeasurement.Width += vscrollbarWidthWithSpacing;
			tcResults.Width += vscrollbarWidthWithSpacing;
			gbFilters.Width += vscrollbarWidthWithSpacing;

			gbRecent.Width += vscrollbarWidthWithSpacing;
			{
				// The spare width is split among three buttons, with the last taking the
				// remainder. For an extraWidth of 10, each third is 3: btOpen grows 3, btSave
				// moves 3 and grows 3, and btRecent moves 6 and grows 4.
				var extraWidth = gbMeasurement.Right - btRecent.Right;

				var extraWidth1 = extraWidth / 3;

				btOpen.Width += extraWidth1;
				btSave.Left += extraWidth1;
				btSave.Width += extraWidth1;
				btRecent.Left += 2 * extraWidth1;
				btRecent.Width += extraWidth - (2 * extraWidth1);
			}

			{
				// The same idea for two buttons: a spare width of 7 gives 3 to btCloseRecent and 4
				// to btOpenRecent, which also moves right by 3.
				var extraWidth = gbRecent.ClientSize.Width - btCloseRecent.Left - btOpenRecent.Right;

				var extraWidth1 = extraWidth / 2;

				btCloseRecent.Width += extraWidth1;
				btOpenRecent.Left += extraWidth1;
				btOpenRecent.Width += extraWidth - extraWidth1;
			}
		}

		private void SetFormEnabled(bool isEnabled)
		{
			btSave.Enabled = isEnabled;
			saveToolStripMenuItem.Enabled = isEnabled;
			saveAsToolStripMenuItem.Enabled = isEnabled;

			gbMeasurement.Enabled = isEnabled;
			tcResults.Enabled = isEnabled;
			gbFilters.Enabled = isEnabled;

			middleTableLayoutPanel.Enabled = isEnabled;
		}

		private void btGraphMenu_Click
			(object sender,
			 EventArgs e)
		{
			try
			{
				// Turns the button's bottom-left corner into screen coordinates, so the menu opens
				// directly below the button.
				var menuPoint = btGraphMenu.PointToScreen(new Point(0, btGraphMenu.Height));

				graphMenuStrip.Show(menuPoint);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		private void exportPlotToolStripMenuItem_Click
			(object sender,
			 EventArgs e)
		{
			try
			{
				// Falls back to "plot.png" when the document has no name; otherwise the name is
				// passed through Filenameize before the extension is added.
				var filename = "plot.png";

				var mpName = document?.GetString("name");

				if (!string.IsNullOrEmpty(mpName))
				{
					filename = Util.Filenameize(mpName) + ".png";
				}

				GetCurrentPlotDimensions_CallFromUI(out var widthPx,
					out var heightPx);

				using (var f = new ExportImageForm())
				{
					f.ShowMetricUnits = true;

					f.OriginalImageSizePx = new Size(widthPx, heightPx);

					f.IsFixedAspectRatio = true;

					f.SetCustomSizeLimits(100);

					// Stored export options fill in the dialog; without them it starts in custom
					// size mode shown in pixels.
					if (!(AppSettings.PlotImageExportOptions is null))
					{
						AppSettings.PlotImageExportOptions.ApplyTo(f);
					}
					else
					{
						f.UseCustomImageSize = true;
						f.ShowCustomSizeInPixels = true;
					}

					if (f.ShowDialog(this) != DialogResult.OK)
					{
						return;
					}

					using (var sfd = new SaveFileDialog())
					{
						sfd.Filter = "PNG (*.png)|*.png";
						sfd.DefaultExt = "png";

						if (!string.IsNullOrEmpty(document?.FilePath))
						{
							sfd.InitialDirectory = Path.GetDirectoryName(document?.FilePath);
						}

						sfd.FileName = filename;

						if (sfd.ShowDialog(this) != DialogResult.OK)
						{
							return;
						}

						// The export settings are saved only after both dialogs are confirmed, so
						// cancelling either one leaves the stored settings untouched.
						AppSettings.PlotImageExportOptions = AppSettings.PlotExportOptions.From(f, AppSettings.PlotImageExportOptions);

						var (finalWidth, finalHeight, finalDpi) = f.FinalImageDimensions;

						using (var bitmap = zedGraph.MasterPane.GetImage(finalWidth, finalHeight, finalDpi, false))
						{
							using (var writableBitmapStream = FileLocker.Lock(
								sfd.FileName,
								FileMode.Create))
							{
								using (var stream = writableBitmapStream.SimulateOpen(false))
								{
									bitmap.Save(stream, ImageFormat.Png);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Looks in the caught exception for a user-facing I/O error from FileLocker. If
				// one is found, only its OS message is shown instead of the general exception
				// handling.
				var specialEx = ZennorioUtils.FindFirstException<FileLocker.UserFacingIOException>(ex);

				if (!(specialEx is null))
				{
					FLog.Debug("Ignoring failure to export image file due to an OS error!",
						ex);

					MessageBox.Show(specialEx.OsErrorMessage,
						Translations.Get("Error"),
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
				}
				else
				{
					HandleException(ex);
				}
			}
		}

		/// <summary>
		/// The size comes from the master pane rectangle; the float width and height are cut off to
		/// whole pixels, not rounded.
		/// </summary>
		private void GetCurrentPlotDimensions_CallFromUI
			(out int widthPx,
			 out int heightPx)
		{
			var plotSize = zedGraph.MasterPane.Rect;

			widthPx = (int)plotSize.Width;
			heightPx = (int)plotSize.Height;
		}

		private bool TryExportCurrentPlotTo_CallFromUI
			(Stream writableBitmapStream,
			 int widthPx,
			 int heightPx,
			 int dpi)
		{
			try
			{
				using (var bitmap = zedGraph.MasterPane.GetImage(widthPx, heightPx, dpi, true))
				{
					bitmap.Save(writableBitmapStream, ImageFormat.Png);

					return true;
				}
			}
			catch (Exception ex)
			{
				// The requested size and dpi are attached to the exception data so the logged
				// error records them. The method then returns false instead of throwing.
				ex.Data.SafeAdd("widthPx", widthPx.ToString());
				ex.Data.SafeAdd("heightPx", heightPx.ToString());
				ex.Data.SafeAdd("dpi", dpi.ToString());

				FLog.Error("Failed to export current plot!",
					ex);

				return false;
			}
		}

		private void resetZoomToolStripMenuItem_Click
			(object sender,
			 EventArgs e)
		{
			try
			{
				// Zoom history is undone first, then the pane's saved scale is restored.
				zedGraph.ZoomOutAll(zedGraph.GraphPane);
				zedGraph.RestoreScale(zedGraph.GraphPane);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		private void zedGraph_ContextMenuBuilder
			(ZedGraphControl sender,
			 ContextMenuStrip menuStrip,
			 Point mousePt,
			 ZedGraphControl.ContextMenuObjectState objState)
		{
			try
			{
				if ((menuStrip?.Items?.Count ?? 0) == 0)
				{
					return;
				}

				// Finds the position of the built-in item whose Tag is "save_as", ignoring case.
				// The index is nullable so that FirstOrDefault's default tuple, which has a null
				// index, maps to -1 when no item matches.
				var menuItemIndex =
					menuStrip.Items
						.Cast<object>()
						.Select((obj, idx) =>
						{
							var item = obj as ToolStripItem;

							return (index: idx as int?, tag: item?.Tag);
						})
						.FirstOrDefault(t => string.Equals(t.tag as string, "save_as", StringComparison.OrdinalIgnoreCase))
						.index ?? -1;

				if (menuItemIndex == -1)
				{
					return;
				}

				// The built-in item is removed and disposed. Its replacement keeps its text, tag
				// and position but calls this form's export handler instead.
				using (var oldMenuItem = menuStrip.Items[menuItemIndex])
				{
					menuStrip.Items.RemoveAt(menuItemIndex);

					var newMenuItem = new ToolStripMenuItem();

					newMenuItem.Click += exportPlotToolStripMenuItem_Click;

					newMenuItem.Text = oldMenuItem.Text;
					newMenuItem.Tag = oldMenuItem.Tag;

					menuStrip.Items.Insert(menuItemIndex, newMenuItem);
				}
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

		private void taxonomy2RecentListView_FindTreeSpeciesClicked
			(object sender,
			 EventArgs e)
		{
			try
			{
				// The tab choice is passed by reference and stored afterwards even when the dialog
				// is cancelled.
				var treeTabOpen = AppSettings.LastTaxonomyTabPageShownWasTree;

				if (Taxonomy2FindNodeForm.ShowDialog(this,
					out var resultNode,
					ref treeTabOpen,
					true,
					null,
					null,
					taxonomy2RecentListView.SelectedNode))
				{
					taxonomy2RecentListView.SelectedNode = resultNode;
				}

				AppSettings.LastTaxonomyTabPageShownWasTree = treeTabOpen;
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		private void taxonomy2RecentListView_SelectedNodeChanged
			(object sender,
			 EventArgs eventArgs)
		{
			try
			{
				if (document is null)
				{
					return;
				}

				var currTreeSpecies = document.TreeSpecies;
				var nextTreeSpecies = taxonomy2RecentListView.SelectedNode;

				// The document takes the new selection first; the steps below compare it against
				// the earlier value.
				document.TreeSpecies = nextTreeSpecies;

				// When a species is cleared and a biomechanics result exists, the density from the
				// old species is written into the result and saved, so the result keeps that
				// density after the species is removed.
				if (!(currTreeSpecies is null)
					&& (nextTreeSpecies is null)
					&& !(lastBiomechOutput is null))
				{
					var density = ProjectFile.GetDensity_Rounded(currTreeSpecies).Value;

					lastBiomechOutput.SetDensity(density, false);

					SaveDrawnBiomech(true);
				}

				// Runs when either side is null, which means a species was added, removed, or none
				// was set before or after.
				if ((currTreeSpecies is null) || (nextTreeSpecies is null))
				{
					OnTreeSpeciesAddedOrRemoved(false);
				}

				UpdateDragFactorTextBoxText(false);
				UpdateElasticLimitTextBoxText(false);

				TryRecalculateDrawnBiomech(IsEN1991BiomechTabShown, false);

				refreshAll();
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		private void IndicateProjectTreeSpecies()
		{
			var projectTreeSpecies = document.TreeSpecies;

			// The handler is detached while the selection is set from code. Without this, the
			// change handler would write the species back into the document and recalculate.
			taxonomy2RecentListView.SelectedNodeChanged -= taxonomy2RecentListView_SelectedNodeChanged;

			if (!(projectTreeSpecies is null))
			{
				taxonomy2RecentListView.SelectedNode = projectTreeSpecies;
			}
			else
			{
				taxonomy2RecentListView.ClearSelectedNode(false);
			}

			taxonomy2RecentListView.SelectedNodeChanged += taxonomy2RecentListView_SelectedNodeChanged;

			UpdateDragFactorTextBoxText(false);
			UpdateElasticLimitTextBoxText(false);
		}

		/// <summary>
		/// Sets up two channels: a receiver on this application's own channel and a sender to the
		/// collector's channel. On failure the error is logged and both are returned as null, so
		/// callers must allow for null.
		/// </summary>
		private (InterProcessComm.Receiver ipcReceiver, InterProcessComm.Sender ipcSender) InitializeIPC()
		{
			const string ipcViewChannelId = "zennorio_pullingview_6430df6874f84e2aa866a8588dfc9256";

			const string ipcCollectChannelId = "zennorio_pullingcollect_8ce77d96f6db47a8ba7948a8fdf9a46a";

			try
			{
				var ipcReceiver = new InterProcessComm.Receiver(ipcViewChannelId);

				ipcReceiver.MessageReceived += InterProcessReceiver_MessageReceived;

				var ipcSender = new InterProcessComm.Sender(ipcCollectChannelId);

				return (ipcReceiver, ipcSender);
			}
			catch (Exception ex)
			{
				FLog.Error("Failed to listen for IPC messages!",
					ex);

				return (null, null);
			}
		}

		private Task<string> GetCurrentCollectorRecordingPathAsync()
		{
			if (!IsCollectorRunning())
			{
				return Task.FromResult<string>(null);
			}

			// Only one request is pending at a time. Exchange installs the new completion source,
			// and any earlier one is completed with null so its awaiter does not hang.
			var t = new TaskCompletionSource<string>();

			var oldT =
				Interlocked.Exchange(
					ref collectorRecordingPathCommand,
					t);

			oldT?.TrySetResult(null);

			// After one second the task completes with null if nothing has answered yet.
			// TrySetResult ignores whichever of the two completions comes second.
			Task.Delay(1000).ContinueWith(t0 =>
			{
				t.TrySetResult(null);
			});

			collectorIpcSender?.Send("?get_collector_recording_path");

			return t.Task;
		}

		private static bool IsCollectorRunning()
		{
			var procs = Process.GetProcessesByName("PullingCollect");

			// The processes returned by the lookup are counted and then disposed before returning.
			var isRunning = (procs?.Length ?? 0) > 0;

			procs.ToList().ForEach(p => p.Dispose());

			return isRunning;
		}

		private static void ForceToForeground
			(Form form)
		{
			// Only a null form throws; failures from the native calls are logged instead.
			if (form is null)
			{
				throw new ArgumentNullException(nameof(form));
			}

			try
			{
				// simulate a keypress to circumvent the restriction
				// that prevents apps from stealing focus
				keybd_event(0, 0, 0, 0);

				SetForegroundWindow(form.Handle);
			}
			catch (Exception ex)
			{
				FLog.Error("Failed to bring window to foreground!",
					ex);
			}
		}
	}
}
