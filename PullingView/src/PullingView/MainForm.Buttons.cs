/*
 * Runs the biomechanics part of the main form: opening the drawing dialog, recalculating without
 * it, importing drawn data from another project file, and deleting it. The drawn result is held in
 * the lastBiomechOutput field. Every path that changes it refreshes the EN1991 labels, writes it
 * into the document through SaveDrawnBiomech, and enables or disables the delete menu item. The
 * uniform combo box chooses between manual values kept on the document and values taken from the
 * drawn result. useDrawnUniformBiomech keeps the combo box, the text boxes and the document flag
 * in step, and falls back to manual entry when no uniform result can be produced.
 */
using PullingCollect;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Zennorio.WinForms.Utils;
using Zennorio.Taxonomy2;
using Newtonsoft.Json.Linq;
using Zennorio.Log;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Zennorio.Utils;
using System.Runtime.CompilerServices;
using UnitsNet;
using static EldaRia.BiomechOutput;
using EldaRia;
using EldaRia.EN1991;

namespace PullingView
{
	partial class MainForm
	{
		#region Biomechanics button
		/// <summary>
		/// Opens the drawing dialog. When no result exists yet it browses for a new image;
		/// otherwise it reopens the existing result and merges what comes back. A drag factor is
		/// required first; without one, a message is shown and nothing changes. The name text
		/// passed to the dialog comes from the project file name, prefixed with " v" and
		/// versionText when that is set. For example, versionText "3" and file oak.pull give " v3 -
		/// oak".
		/// </summary>
		private void showDrawnBiomechanicsButton_Click(object sender, EventArgs e)
		{
			try
			{
				// Read before the dialog opens, so the tab shown at click time decides the dialog
				// mode.
				bool wasEN1991Tab = IsEN1991BiomechTabShown;
				if (DragFactor == null)
				{
					MessageBox.Show(this, Translations.Get("noEN1991BiomechDragFactor_MsgBoxText", "Please enter the drag factor or select a tree species first."), Translations.Get("noEN1991BiomechDragFactor_MsgBoxTitle", "No drag factor"), MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}
				// Stays null when no project file is open, so the dialog gets no name text.
				string preloadedPhotoGuid = null;
				if (HasOpenedProjectFile)
				{
					preloadedPhotoGuid = string.IsNullOrEmpty(versionText)
						? " - " + Path.GetFileNameWithoutExtension(document.FilePath)
						: " v" + versionText + " - " + Path.GetFileNameWithoutExtension(document.FilePath);
				}
				if (lastBiomechOutput == null)
				{
					lastBiomechOutput = BiomechForm.BrowseImageAndShowDialog_CallFromUI(
						this, ImportBiomechImage, wasEN1991Tab, AppSettings.Biomech_WindowSettings, DragFactor.Value, document?.TreeSpeciesDensity_Rounded, document.UniformWindSpeed, preloadedPhotoGuid);
				}
				else
				{
					var res = BiomechForm.ShowDialog_CallFromUI(
						this, lastBiomechOutput, wasEN1991Tab, ImportBiomechImage, DragFactor.Value, document?.TreeSpeciesDensity_Rounded, document.UniformWindSpeed, preloadedPhotoGuid);
					// The merged object replaces the field, so later recalculations start from the
					// combined output.
					lastBiomechOutput = BiomechOutput.Merge(lastBiomechOutput, res, false);
				}
				if (lastBiomechOutput?.WindowSettings != null)
					AppSettings.Biomech_WindowSettings = lastBiomechOutput.WindowSettings;
				// Drawn mode is kept for the uniform values only if a uniform image result now
				// exists; otherwise this falls back to manual entry.
				useDrawnUniformBiomech(lastBiomechOutput?.UniformImageResult != null);
				UpdateEN1991Labels(lastBiomechOutput?.EN1991ImageResult);
				// Called on every path that reaches here, so the project is marked changed even if
				// the dialog returned nothing new.
				SaveDrawnBiomech(true);
				deleteBiomechanicsMenuItem.Enabled = lastBiomechOutput != null;
				refreshAll();
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Fills the three uniform text boxes, either from the drawn result (read-only) or from the
		/// manual values stored on the document (editable). In manual mode, any document value that
		/// is still null is first seeded from the drawn result, while values already stored are
		/// kept. Switching to manual therefore starts from the last drawn numbers. Each value is
		/// formatted with two decimals by NumberFormatter, and a missing value leaves its box
		/// empty.
		/// </summary>
		private void SetUniformBiomechTextBoxContents(bool fromPhotoBiomechResult)
		{
			double? uniformWindSpeed = lastBiomechOutput?.GetUniformMaximalWind()?.MetersPerSecond;
			double? uniformCrownArea = lastBiomechOutput?.UniformImageResult?.TotalCrownArea.SquareMeters;
			double? uniformCrownCenterHeight = lastBiomechOutput?.UniformImageResult?.CrownCenterHeight.Meters;
			// Update stored values if unset
			if (!fromPhotoBiomechResult)
			{
				// Only nulls are overwritten here, so a manual value the user typed earlier
				// survives repeated calls.
				if (document.ManualUniformWindSpeed_MetersPerSecond == null)
					document.ManualUniformWindSpeed_MetersPerSecond = uniformWindSpeed;
				if (document.ManualUniformCrownArea_SquareMeters == null)
					document.ManualUniformCrownArea_SquareMeters = uniformCrownArea;
				if (document.ManualUniformCrownCenterHeight_Meters == null)
					document.ManualUniformCrownCenterHeight_Meters = uniformCrownCenterHeight;
			}
			// Fill textboxes in
			double? wind = fromPhotoBiomechResult ? uniformWindSpeed : document?.ManualUniformWindSpeed_MetersPerSecond;
			double? area = fromPhotoBiomechResult ? uniformCrownArea : document?.ManualUniformCrownArea_SquareMeters;
			double? height = fromPhotoBiomechResult ? uniformCrownCenterHeight : document?.ManualUniformCrownCenterHeight_Meters;
			// tbWind
			tbWind.Text = wind != null
				? NumberFormatter.Format(wind.Value, 2)
				: null;
			// tbCrownArea
			tbCrownArea.Text = area != null
				? NumberFormatter.Format(area.Value, 2)
				: null;
			// tbCrownCenterHeight
			tbCrownCenterHeight.Text = height != null
				? NumberFormatter.Format(height.Value, 2)
				: null;

			// Drawn values cannot be edited in place; the dialog is the way to change them.
			tbWind.ReadOnly = fromPhotoBiomechResult;
			tbCrownArea.ReadOnly = fromPhotoBiomechResult;
			tbCrownCenterHeight.ReadOnly = fromPhotoBiomechResult;

			// Re-validate and update GUI manually
			skipUniformRefreshAll = true;
			// The TextChanged handlers are called directly to validate the new text, with
			// skipUniformRefreshAll set during the calls. The finally block clears the flag even
			// if a handler throws. An empty box is not validated; its error mark is cleared
			// instead.
			try
			{
				if (!string.IsNullOrEmpty(tbWind.Text)) tbWind_TextChanged(tbWind, EventArgs.Empty);
				else SetTextBoxError(tbWind, false);
				if (!string.IsNullOrEmpty(tbCrownArea.Text)) tbCrownArea_TextChanged(tbCrownArea, EventArgs.Empty);
				else SetTextBoxError(tbCrownArea, false);
				if (!string.IsNullOrEmpty(tbCrownCenterHeight.Text)) tbCrownCenterHeight_TextChanged(tbCrownCenterHeight, EventArgs.Empty);
				else SetTextBoxError(tbCrownCenterHeight, false);
			}
			finally
			{
				skipUniformRefreshAll = false;
			}
		}

		/// <summary>
		/// Crown area is shown with two decimals and m², torque with no decimals and Nm. A null
		/// result shows N/A in both labels.
		/// </summary>
		private void UpdateEN1991Labels(EN1991Result modelResult)
		{
			if (modelResult == null)
			{
				en1991CrownAreaValueLabel.Text = "N/A";
				en1991TorqueValueLabel.Text = "N/A";
				return;
			}
			en1991CrownAreaValueLabel.Text = NumberFormatter.Format(modelResult.TotalCrownArea.SquareMeters, 2) + " m²";
			en1991TorqueValueLabel.Text = NumberFormatter.Format(modelResult.TotalTorque.NewtonMeters, 0) + " Nm";
		}

		/// <summary>
		/// Serialises lastBiomechOutput to JSON, embedding image bytes by re-importing each
		/// referenced image file through ImportBiomechImage, and hands it to the document. A null
		/// output passes null to SetEN1991Biomech, which the delete handler relies on.
		/// </summary>
		private void SaveDrawnBiomech(bool markProjectAsChanged)
		{
			var en1991_obj = lastBiomechOutput?.ToImageJSON(imageFilePath => ImportBiomechImage(imageFilePath).Bytes);
			document.SetEN1991Biomech(en1991_obj, markProjectAsChanged);
			// Save window settings
			if (lastBiomechOutput?.WindowSettings != null)
				AppSettings.Biomech_WindowSettings = lastBiomechOutput.WindowSettings;
		}

		/// <summary>
		/// Recomputes results from the existing drawn output without showing the dialog and merges
		/// them in. It returns false and changes nothing when there is no output or no drag factor.
		/// For a classic, non-EN1991 recalculation with drawn uniform mode selected, the text boxes
		/// are refilled from the new result.
		/// </summary>
		private bool TryRecalculateDrawnBiomech(bool isEN1991, bool markProjectAsChanged)
		{
			if (lastBiomechOutput != null && DragFactor != null)
			{
				var results = BiomechForm.CalculateOnly(this, lastBiomechOutput, isEN1991, DragFactor.Value, document?.TreeSpeciesDensity_Rounded, document.UniformWindSpeed);
				lastBiomechOutput = BiomechOutput.Merge(lastBiomechOutput, results, false);
				if (!isEN1991 && !IsUniformManualEntrySelected)
					SetUniformBiomechTextBoxContents(true);
				UpdateEN1991Labels(lastBiomechOutput?.EN1991ImageResult);
				SaveDrawnBiomech(markProjectAsChanged);
				return true;
			}
			else
				return false;
		}
		#endregion /Biomechanics */
		#region Biomechanics menu
		/// <summary>
		/// Shows the context menu just below the button by converting its bottom-left corner to
		/// screen coordinates. The sender must be a Button; otherwise the cast throws and is
		/// reported.
		/// </summary>
		private void biomechanicsMenuButton_Click(object sender, EventArgs e)
		{
			try
			{
				var button = (Button)sender;
				var buttonPosition = button.PointToScreen(new Point(0, button.Height));
				biomechanicsMenuStrip.Show(buttonPosition);
			}
			catch (Exception ex) { HandleException(ex); }
		}

		#region Submenu
		private void cancelBiomechanicsMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				biomechanicsMenuStrip.Close();
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Copies biomechanics values and drawn results from another project file into the open
		/// one. A file that is the open project itself, or that cannot be locked, is ignored
		/// without a message. CloseProjectFile runs in finally on every path, with null if loading
		/// never succeeded.
		/// </summary>
		private void importBiomechanicsMenuItem_Click(object sender, EventArgs e)
		{
			ProjectFile importedProject = null;
			try
			{
				bool wasEN1991Tab = IsEN1991BiomechTabShown;
				// Select File
				if (ShowOpenProjectFileDialog(out var importFilePath, Translations.Get("importBiomechanicsMenuItem")) != DialogResult.OK)
					return;
				if (FileLocker.IsSamePath(importFilePath, document.FilePath))
					return;
				// Lock source file for reading
				if (!TryLockFileForReading(importFilePath, out var sourceLock))
					return;
				// Open source file
				if (!ProjectFile.TryLoadFromFile(sourceLock, out importedProject, out var openError))
				{
					try
					{
						// The lock is released because loading failed. A dispose error is only
						// logged, so the open error is still reported below.
						sourceLock.Dispose();
					}
					catch (Exception ex) { FLog.Error("Failed to close locked file!", ex); }
					OnFailedToOpenProjectFileDueToUnknownError(importFilePath, openError);
					return;
				}
				// Overwrite with unselected values
				if (importedProject.UniformWindSpeed_MetersPerSecond != null)
					tbWind.Text = NumberFormatter.Format(importedProject.UniformWindSpeed_MetersPerSecond.Value, 2);
				// As with the wind speed above, imported uniform values go only into the text
				// boxes, and only when present.
				if (importedProject.UniformCrownArea_SquareMeters != null)
					tbCrownArea.Text = NumberFormatter.Format(importedProject.UniformCrownArea_SquareMeters.Value, 2);
				if (importedProject.UniformCrownCenterHeight_Meters != null)
					tbCrownCenterHeight.Text = NumberFormatter.Format(importedProject.UniformCrownCenterHeight_Meters.Value, 2);

				// Manual values from the import overwrite the document only where the import has
				// them; a null keeps the current value.
				if (importedProject.ManualUniformWindSpeed_MetersPerSecond != null)
					document.ManualUniformWindSpeed_MetersPerSecond = importedProject.ManualUniformWindSpeed_MetersPerSecond;
				if (importedProject.ManualUniformCrownArea_SquareMeters != null)
					document.ManualUniformCrownArea_SquareMeters = importedProject.ManualUniformCrownArea_SquareMeters;
				if (importedProject.ManualUniformCrownCenterHeight_Meters != null)
					document.ManualUniformCrownCenterHeight_Meters = importedProject.ManualUniformCrownCenterHeight_Meters;
				// The drawn-or-manual flag is taken only when the imported file explicitly stores
				// it.
				if (importedProject.Contains_UseDrawnImageForUniformBiomech)
					document.UseDrawnImageForUniformBiomech = importedProject.UseDrawnImageForUniformBiomech;

				// Set whenever something shown on screen changed, so refreshAll runs only then.
				// Species or legacy values are imported only when the open document has no
				// species, and an imported species takes precedence over legacy values.
				bool updateOverlayDrag = false;
				if (document.TreeSpecies == null)
				{
					if (importedProject.TreeSpecies != null)
					{
						document.TreeSpecies = importedProject.TreeSpecies;
						taxonomy2RecentListView.SelectedNode = importedProject.TreeSpecies;
						OnTreeSpeciesAddedOrRemoved(false);
						UpdateDragFactorTextBoxText(false);
						UpdateElasticLimitTextBoxText(false);
						updateOverlayDrag = true;
					}
					else if (importedProject.LegacyDragFactor != null || importedProject.LegacyElasticLimit != null)
					{
						document.TreeSpecies = null;
						document.LegacyDragFactor = importedProject.LegacyDragFactor;
						document.LegacyElasticLimit = importedProject.LegacyElasticLimit;
						OnTreeSpeciesAddedOrRemoved(false);
						UpdateDragFactorTextBoxText(true);
						UpdateElasticLimitTextBoxText(true);
						updateOverlayDrag = true;
					}
				}
				// This first check leaves out images. LoadDrawnBiomech reads the data again with
				// images only when drawn data exists.
				CheckProjectContainsEN1991Biomech(importedProject, out _, out var en1991_img_obj, false);
				if (en1991_img_obj != null)
				{
					// Replaces any drawn result the open document had with the imported one, then
					// stores it in the document marked as changed.
					LoadDrawnBiomech(wasEN1991Tab, importedProject);
					SaveDrawnBiomech(true);
					updateOverlayDrag = true;
				}
				if (!IsEN1991BiomechTabShown) useDrawnUniformBiomech(document.UseDrawnImageForUniformBiomech);
				if (updateOverlayDrag) refreshAll();
			}
			catch (Exception ex) { HandleException(ex); }
			finally
			{
				CloseProjectFile(importedProject);
			}
		}

		/// <summary>
		/// showEN1991Tab is true only when the project has a uses_en1991_biomech key set to true. A
		/// null project gives false and a null object.
		/// </summary>
		private static void CheckProjectContainsEN1991Biomech(ProjectFile project, out bool showEN1991Tab, out JObject en1991_obj, bool includeImage)
		{
			showEN1991Tab = false;
			if (project?.ContainsKey("uses_en1991_biomech") == true)
			{
				showEN1991Tab = project.GetBoolean("uses_en1991_biomech");
			}
			en1991_obj = project?.GetEN1991Biomech(includeImage);
		}

		/// <summary>
		/// Replaces lastBiomechOutput with the drawn data from sourceProject, or null if it has
		/// none, and tries a recalculation without marking the project changed. If recalculation is
		/// not possible, the text boxes are filled in manual mode and the labels from the stored
		/// result. The tab and the uniform mode are then taken from sourceProject, which must not
		/// be null. Setting the combo index can raise its SelectedIndexChanged handler.
		/// </summary>
		private void LoadDrawnBiomech(bool isEN1991, ProjectFile sourceProject)
		{
			// Check whether imported project is EN1991 or classic
			CheckProjectContainsEN1991Biomech(sourceProject, out bool showEN1991Tab, out JObject en1991_obj, true);
			// EN1991 browsed successfully
			lastBiomechOutput = en1991_obj != null ? BiomechOutput.LoadFrom(en1991_obj, AppSettings.Biomech_WindowSettings) : null;
			if (!TryRecalculateDrawnBiomech(isEN1991, false))
			{
				SetUniformBiomechTextBoxContents(false);
				UpdateEN1991Labels(lastBiomechOutput?.EN1991ImageResult);
			}
			biomechTabControl.SelectedTab = showEN1991Tab ? en1991BiomechTabPage : classicBiomechTabPage;
			IsUniformManualEntrySelected = !sourceProject.UseDrawnImageForUniformBiomech;
			showEN1991BiomechanicsButton.Enabled = true;
			deleteBiomechanicsMenuItem.Enabled = lastBiomechOutput != null;
		}

		/// <summary>
		/// The confirmation defaults to No, so pressing Enter keeps the data.
		/// </summary>
		private void deleteBiomechanicsMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if (lastBiomechOutput == null)
					return;
				if (MessageBox.Show(this, Translations.Get("deleteDrawnBiomech_MsgBoxText", "Are you sure you wish to discard all EN1991 biomechanics data?"),
					Translations.Get("deleteDrawnBiomech_MsgBoxTitle", "Reset biomechanics"), MessageBoxButtons.YesNo,
					MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
					return;
				// Runs while lastBiomechOutput still exists, so unset manual values can be seeded
				// from the drawn result before it is cleared.
				useDrawnUniformBiomech(false);
				SetUniformBiomechTextBoxContents(false);
				lastBiomechOutput = null;
				UpdateEN1991Labels(null);
				SaveDrawnBiomech(true);
				deleteBiomechanicsMenuItem.Enabled = false;
				refreshAll();
			}
			catch (Exception ex) { HandleException(ex); }
		}
		#endregion
		#region Common Functions
		#region Import Image
		/// <summary>
		/// Loads an image file as prepared JPEG bytes, limited by MaxBiomechImageSide and
		/// BiomechImageQuality. It is used both by the dialog and when saving the drawn result.
		/// </summary>
		private static ImageSource ImportBiomechImage(
			string imageFilePath) =>
			ImageSource.ToPreparedJpegBytes(
				imageFilePath,
				MaxBiomechImageSide,
				BiomechImageQuality);
		#endregion
		/// <summary>
		/// Switches the uniform values between manual and drawn. The combo handler is detached
		/// while the index is set, so this method is not re-entered through it. Manual mode just
		/// refills the text boxes. Drawn mode first tries a silent recalculation. If that fails, it
		/// opens the dialog and falls back to manual by calling itself with false when no uniform
		/// result came back.
		/// </summary>
		private void useDrawnUniformBiomech(bool useDrawnBiomech)
		{
			try
			{
				uniformBiomechComboBox.SelectedIndexChanged -= uniformBiomechComboBox_SelectedIndexChanged;
				IsUniformManualEntrySelected = !useDrawnBiomech;
				uniformBiomechComboBox.SelectedIndexChanged += uniformBiomechComboBox_SelectedIndexChanged;
				editUniformPhotBiomechButton.Visible = useDrawnBiomech;
				document.UseDrawnImageForUniformBiomech = useDrawnBiomech;
				if (!useDrawnBiomech)
				{
					SetUniformBiomechTextBoxContents(false);
					return;
				}
				// Try to recalculate everything
				if (CanRecalculateUniformPhotoBiomech() && TryRecalculateDrawnBiomech(false, true))
				{
					SetUniformBiomechTextBoxContents(true);
					return;
				}
				// Recalculation impossible, require to open the form
				var oldLastBiomechOut = lastBiomechOutput;
				// The click handler itself calls back into this method with whether a uniform
				// result exists.
				showDrawnBiomechanicsButton_Click(showEN1991BiomechanicsButton, EventArgs.Empty);
				// Stop if form closed without uniform image output
				if (lastBiomechOutput?.UniformImageResult == null || lastBiomechOutput == oldLastBiomechOut)
				{
					useDrawnUniformBiomech(false);
					return;
				}
			}
			catch (Exception ex) { HandleException(ex); }
		}

		/// <summary>
		/// Rebuilds both entries in the current language and keeps the selected index, or selects
		/// manual entry when none was selected. Entry order matters: index 0 is manual and 1 is
		/// drawn, as IsUniformManualEntrySelected assumes.
		/// </summary>
		private void FillUniformBiomechComboBox()
		{
			uniformBiomechComboBox.BeginUpdate();
			int oldIndex = uniformBiomechComboBox.SelectedIndex;
			uniformBiomechComboBox.Items.Clear();
			uniformBiomechComboBox.Items.Add(Translations.Get("uniformBiomechComboBox_ManualEntry"));
			uniformBiomechComboBox.Items.Add(Translations.Get("uniformBiomechComboBox_PhotoBiomech"));
			if (oldIndex >= 0)
				uniformBiomechComboBox.SelectedIndex = oldIndex;
			else
				uniformBiomechComboBox.SelectedIndex = 0;
			uniformBiomechComboBox.EndUpdate();
		}

		/// <summary>
		/// Only index 0 counts as manual, so -1 with no selection reads as drawn. The setter writes
		/// 0 or 1.
		/// </summary>
		bool IsUniformManualEntrySelected
		{
			get => uniformBiomechComboBox.SelectedIndex == 0;
			set => uniformBiomechComboBox.SelectedIndex = value ? 0 : 1;
		}
		#endregion

		/// <summary>
		/// Keeps the edit button in step with the selection before switching modes.
		/// </summary>
		private void uniformBiomechComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			bool useDrawn = !IsUniformManualEntrySelected;
			editUniformPhotBiomechButton.Visible = useDrawn;
			useDrawnUniformBiomech(useDrawn);
		}

		private void editUniformPhotBiomechButton_Click(object sender, EventArgs e)
		{
			showDrawnBiomechanicsButton_Click(showEN1991BiomechanicsButton, EventArgs.Empty);
		}
		/// <summary>
		/// Clicking a read-only uniform box in drawn mode on the classic tab opens the dialog to
		/// edit the drawing.
		/// </summary>
		private void uniformBiomechTextBox_Click(object sender, EventArgs e)
		{
			if (!IsEN1991BiomechTabShown && !IsUniformManualEntrySelected)
				showDrawnBiomechanicsButton_Click(showEN1991BiomechanicsButton, EventArgs.Empty);
		}
		#endregion /Biomechanics menu */
	}
}
