/*
 * Drives the biomechanics part of the main form and several form-wide helpers. The user picks
 * either the uniform tab or the EN1991 tab. On the uniform tab, values come either from manual
 * entry or from a drawn photo analysed in BiomechForm. The last analysis result is held in
 * lastBiomechOutput. It is recalculated when the drag factor, density or wind inputs allow, shown
 * in the text boxes and labels, and written back into the project document through
 * SaveDrawnBiomech. The same file also routes unhandled exceptions into error reports, applies
 * translations to all controls and menu items, normalises decimal separators and formats graph
 * axis labels.
 */
using Zennorio.Log;
using Zennorio.Taxonomy2.TreeSpeciesInfo;
using Zennorio.Updater2;
using Zennorio.Utils;
using Zennorio.Utils.Collections.Generic;
using Zennorio.Utils.Interfaces;
using Zennorio.WinForms.Utils;
using EldaRia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PullingCollect;
using PullingTest;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using UnitsNet;
using ZedGraph;
using EldaRia.Uniform;

namespace PullingView
{
    public partial class MainForm : Form
    {
        private void InitializeDrawnBiomech()
        {
            // Forwards exceptions raised inside BiomechForm, unpacking the tuple as exception,
            // file, member and line, so they reach the same error report path as this form's own
            // failures.
            BiomechForm.UnhandledException += e => HandleException(e.Item1, null, e.Item2, e.Item3, e.Item4);

            System.Reflection.Assembly asm = typeof(MainForm).Assembly;
            // Text is cleared so both menu buttons show only the icon.
            this.uniformBiomechanicsMenuButton.Text = null;
            this.en1991BiomechanicsMenuButton.Text = null;

            // Each button opens its own stream from the embedded resource, so each gets a separate
            // Image instance.
            using (Stream stream = asm.GetManifestResourceStream("PullingView.menu16.png"))
                this.uniformBiomechanicsMenuButton.Image = Image.FromStream(stream);

            using (Stream stream = asm.GetManifestResourceStream("PullingView.menu16.png"))
                this.en1991BiomechanicsMenuButton.Image = Image.FromStream(stream);

            // These start disabled. LoadDrawnBiomech enables the show button, and the delete item
            // is enabled only while lastBiomechOutput exists.
            this.showEN1991BiomechanicsButton.Enabled = false;
            this.deleteBiomechanicsMenuItem.Enabled = false;
        }

        private void biomechTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // True when the document has never stored the flag. The flag is first written when
                // the EN1991 tab is shown and kept in sync on every later tab switch. A project
                // that only ever used the uniform tab therefore never gets the key.
                bool startedUsingEN1991 = !document.ContainsKey("uses_en1991_biomech");
                bool usesEN1991 = IsEN1991BiomechTabShown;

                if (!startedUsingEN1991 || usesEN1991)
                    document.Set("uses_en1991_biomech", usesEN1991, true);

                // The EN1991 tab and uniform photo mode both rely on the drawn result, so it is
                // recalculated silently without marking the project changed. Manual uniform entry
                // just redisplays the stored manual values.
                if (usesEN1991 || !IsUniformManualEntrySelected)
                    TryRecalculateDrawnBiomech(isEN1991: usesEN1991, markProjectAsChanged: false);
                else
                    SetUniformBiomechTextBoxContents(fromPhotoBiomechResult: false);

                refreshAll();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        private bool IsEN1991BiomechTabShown => this.biomechTabControl.SelectedTab == this.en1991BiomechTabPage;

        private void showDrawnBiomechanicsButton_Click(object sender, EventArgs e)
        {
            try
            {
                bool en1991 = this.IsEN1991BiomechTabShown;

                // Both dialog paths and later recalculation need DragFactor.Value, so the dialog
                // is never opened without it.
                if (!this.DragFactor.HasValue)
                {
                    MessageBox.Show(this,
                        Translations.Get("noEN1991BiomechDragFactor_MsgBoxText", "Please enter the drag factor or select a tree species first."),
                        Translations.Get("noEN1991BiomechDragFactor_MsgBoxTitle", "No drag factor"),
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                string versionPart = null;
                // Creates project title in Dialog's window caption
                if (HasOpenedProjectFile)
                {
                    // Builds the caption suffix. For example, versionText "3" and file "Plot.proj"
                    // give " v3 - Plot", while an empty versionText gives " - Plot".
                    versionPart = string.IsNullOrEmpty(versionText) ?
                            " - " + Path.GetFileNameWithoutExtension(document.FilePath) :
                            " v" + versionText + " - " + Path.GetFileNameWithoutExtension(document.FilePath);
                }

                // The first time, the user browses for an image and starts a fresh analysis. Later
                // calls reopen the dialog on the existing output, and the returned output is
                // merged into the stored one.
                if (lastBiomechOutput == null)
                    this.lastBiomechOutput = BiomechForm.BrowseImageAndShowDialog_CallFromUI(this,
                        ImportBiomechImage,
                        en1991,
                        AppSettings.Biomech_WindowSettings,
                        DragFactor.Value,
                        document?.TreeSpeciesDensity_Rounded,
                        document.UniformWindSpeed,
                        versionPart);
                else
                {
                    var newOutput = BiomechForm.ShowDialog_CallFromUI(this,
                        lastBiomechOutput,
                        en1991,
                        ImportBiomechImage,
                        DragFactor.Value,
                        document?.TreeSpeciesDensity_Rounded,
                        document.UniformWindSpeed,
                        versionPart);
                    this.lastBiomechOutput = BiomechOutput.Merge(this.lastBiomechOutput, newOutput, false, false);
                }

                // Window position and size chosen in the dialog are kept in application settings
                // for the next opening.
                if (this.lastBiomechOutput?.WindowSettings != null)
                    AppSettings.Biomech_WindowSettings = this.lastBiomechOutput.WindowSettings;

                // Uniform photo mode is switched on only if the dialog produced a uniform result;
                // otherwise the combo box falls back to manual entry.
                this.useDrawnUniformBiomech(this.lastBiomechOutput?.UniformImageResult != null);

                this.UpdateEN1991Labels(this.lastBiomechOutput?.EN1991ImageResult);

                // Opening the dialog counts as an edit, so the project is marked changed even if
                // the user altered nothing.
                this.SaveDrawnBiomech(markProjectAsChanged: true);

                this.deleteBiomechanicsMenuItem.Enabled = this.lastBiomechOutput != null;
                this.refreshAll();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Shows either photo-derived values or the document's manual values in the three uniform
        /// text boxes. In manual mode, any manual value that is still null is first seeded from the
        /// photo result. Switching from photo to manual therefore starts from the last computed
        /// numbers rather than empty boxes.
        /// </summary>
        private void SetUniformBiomechTextBoxContents(bool fromPhotoBiomechResult)
        {
            double? newWind = this.lastBiomechOutput?.GetUniformMaximalWind()?.MetersPerSecond;
            double? newArea = this.lastBiomechOutput?.UniformImageResult?.TotalCrownArea.SquareMeters;
            double? newHeight = this.lastBiomechOutput?.UniformImageResult?.CrownCenterHeight.Meters;

            // Only empty manual fields are seeded, so values the user already typed are never
            // overwritten by the photo result.
            if (fromPhotoBiomechResult == false)
            {
                if (this.document.ManualUniformWindSpeed_MetersPerSecond == null)
                    this.document.ManualUniformWindSpeed_MetersPerSecond = newWind;
                if (this.document.ManualUniformCrownArea_SquareMeters == null)
                    this.document.ManualUniformCrownArea_SquareMeters = newArea;
                if (this.document.ManualUniformCrownCenterHeight_Meters == null)
                    this.document.ManualUniformCrownCenterHeight_Meters = newHeight;
            }

            double? wind = fromPhotoBiomechResult ? newWind : this.document?.ManualUniformWindSpeed_MetersPerSecond;
            double? area = fromPhotoBiomechResult ? newArea : this.document?.ManualUniformCrownArea_SquareMeters;
            double? height = fromPhotoBiomechResult ? newHeight : this.document?.ManualUniformCrownCenterHeight_Meters;

            this.tbWind.Text = wind.HasValue ? EldaRia.EN1991.NumberFormatter.Format(wind.Value, 2) : null;
            this.tbCrownArea.Text = area.HasValue ? EldaRia.EN1991.NumberFormatter.Format(area.Value, 2) : null;
            this.tbCrownCenterHeight.Text = height.HasValue ? EldaRia.EN1991.NumberFormatter.Format(height.Value, 2) : null;

            // Photo-derived values are read-only because they are produced by the drawing dialog.
            // Clicking a box in that mode reopens the dialog through uniformBiomechTextBox_Click.
            this.tbWind.ReadOnly = fromPhotoBiomechResult;
            this.tbCrownArea.ReadOnly = fromPhotoBiomechResult;
            this.tbCrownCenterHeight.ReadOnly = fromPhotoBiomechResult;

            // The TextChanged handlers are called directly because assigning an unchanged Text
            // does not raise TextChanged. The flag is held for the duration and cleared in
            // finally, so an exception in a handler cannot leave it set.
            this.skipUniformRefreshAll = true;
            try
            {
                // An empty box has nothing to parse, so only its error marker is cleared.
                if (string.IsNullOrEmpty(this.tbWind.Text))
                    this.SetTextBoxError(this.tbWind, false);
                else
                    this.tbWind_TextChanged(this.tbWind, EventArgs.Empty);

                if (string.IsNullOrEmpty(this.tbCrownArea.Text))
                    this.SetTextBoxError(this.tbCrownArea, false);
                else
                    this.tbCrownArea_TextChanged(this.tbCrownArea, EventArgs.Empty);

                if (string.IsNullOrEmpty(this.tbCrownCenterHeight.Text))
                    this.SetTextBoxError(this.tbCrownCenterHeight, false);
                else
                    this.tbCrownCenterHeight_TextChanged(this.tbCrownCenterHeight, EventArgs.Empty);
            }
            finally
            {
                this.skipUniformRefreshAll = false;
            }
        }

        /// <summary>
        /// A null result, meaning no drawing or no EN1991 result, shows "N/A" in both labels.
        /// Otherwise crown area is shown with two decimals and torque with none.
        /// </summary>
        private void UpdateEN1991Labels(EldaRia.EN1991.EN1991Result modelResult)
        {
            if (modelResult == null)
            {
                this.en1991CrownAreaValueLabel.Text = "N/A";
                this.en1991TorqueValueLabel.Text = "N/A";
                return;
            }

            this.en1991CrownAreaValueLabel.Text = EldaRia.EN1991.NumberFormatter.Format(modelResult.TotalCrownArea.SquareMeters, 2) + " m²";
            this.en1991TorqueValueLabel.Text = EldaRia.EN1991.NumberFormatter.Format(modelResult.TotalTorque.NewtonMeters, 0) + " Nm";
        }

        private void SaveDrawnBiomech(bool markProjectAsChanged)
        {
            // Each image path referenced by the output is re-read through ImportBiomechImage, so
            // the stored JSON carries prepared JPEG bytes rather than file paths. A null output
            // yields null JSON, which is passed on to the document unchanged.
            var imageJSON = this.lastBiomechOutput?.ToImageJSON((imageFilePath) => ImportBiomechImage(imageFilePath).Bytes);
            this.document.SetEN1991Biomech(imageJSON, markProjectAsChanged);

            if (this.lastBiomechOutput?.WindowSettings != null)
                AppSettings.Biomech_WindowSettings = this.lastBiomechOutput.WindowSettings;
        }

        /// <summary>
        /// Returns false and changes nothing when there is no drawn output or no drag factor.
        /// Otherwise it recomputes with the current drag factor, density and wind, and merges the
        /// new results into lastBiomechOutput. It then refreshes the displays and saves. Callers
        /// use the false result to fall back to manual display or to open the dialog.
        /// </summary>
        private bool TryRecalculateDrawnBiomech(bool isEN1991, bool markProjectAsChanged)
        {
            if (this.lastBiomechOutput == null || !this.DragFactor.HasValue)
                return false;

            var newResults = BiomechForm.CalculateOnly(this, lastBiomechOutput, isEN1991, DragFactor.Value, document?.TreeSpeciesDensity_Rounded, document.UniformWindSpeed);

            this.lastBiomechOutput = BiomechOutput.Merge(this.lastBiomechOutput, newResults, false, false);

            // Only uniform photo mode shows drawn values in the text boxes. The EN1991 tab shows
            // them through the labels below.
            if (!isEN1991 && !this.IsUniformManualEntrySelected)
                this.SetUniformBiomechTextBoxContents(fromPhotoBiomechResult: true);

            this.UpdateEN1991Labels(this.lastBiomechOutput?.EN1991ImageResult);
            this.SaveDrawnBiomech(markProjectAsChanged);

            return true;
        }

        private void biomechanicsMenuButton_Click(object sender, EventArgs e)
        {
            try
            {
                Button senderButton = (Button)sender;
                // Converts the button's bottom-left corner, (0, Height) in button coordinates, to
                // screen coordinates, so the menu drops down directly under the button.
                Point buttonLowerLeft = senderButton.PointToScreen(new Point(0, senderButton.Height));

                this.biomechanicsMenuStrip.Show(buttonLowerLeft);
            }
            catch (Exception ex) { HandleException(ex); }
        }

        private void cancelBiomechanicsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                this.biomechanicsMenuStrip.Close();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Copies biomechanics input from another project file into the current document. Uniform
        /// text values and non-null manual values are always taken. Tree species or legacy drag and
        /// elastic values are taken only when the current document has no species. The drawn
        /// biomechanics are taken only if the source contains them.
        /// </summary>
        private void importBiomechanicsMenuItem_Click(object sender, EventArgs e)
        {
            ProjectFile project = null;

            try
            {
                bool isEN1991 = this.IsEN1991BiomechTabShown;

                string path;
                var result = ShowOpenProjectFileDialog(out path, Translations.Get("importBiomechanicsMenuItem"));
                if (result != DialogResult.OK)
                    return;

                // Importing the currently open file into itself is ignored.
                if (FileLocker.IsSamePath(path, document.FilePath))
                    return;

                if (!TryLockFileForReading(path, out var locker))
                    return;

                if (!ProjectFile.TryLoadFromFile(
                    stream: locker,
                    project: out project,
                    loadException: out Exception loadException))
                {
                    // On a failed load the lock is released here before the error is reported.
                    try
                    {
                        locker?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        FLog.Error("Failed to close locked file!", ex);
                    }

                    OnFailedToOpenProjectFileDueToUnknownError(path, loadException);
                    return;
                }

                // Assigning these texts lets the usual TextChanged handling parse and apply them,
                // as if the user had typed them.
                if (project.UniformWindSpeed_MetersPerSecond.HasValue)
                    this.tbWind.Text = EldaRia.EN1991.NumberFormatter.Format(project.UniformWindSpeed_MetersPerSecond.Value, 2);
                if (project.UniformCrownArea_SquareMeters.HasValue)
                    this.tbCrownArea.Text = EldaRia.EN1991.NumberFormatter.Format(project.UniformCrownArea_SquareMeters.Value, 2);
                if (project.UniformCrownCenterHeight_Meters.HasValue)
                    this.tbCrownCenterHeight.Text = EldaRia.EN1991.NumberFormatter.Format(project.UniformCrownCenterHeight_Meters.Value, 2);

                if (project.ManualUniformWindSpeed_MetersPerSecond.HasValue)
                    this.document.ManualUniformWindSpeed_MetersPerSecond = project.ManualUniformWindSpeed_MetersPerSecond;
                if (project.ManualUniformCrownArea_SquareMeters.HasValue)
                    this.document.ManualUniformCrownArea_SquareMeters = project.ManualUniformCrownArea_SquareMeters;
                if (project.ManualUniformCrownCenterHeight_Meters.HasValue)
                    this.document.ManualUniformCrownCenterHeight_Meters = project.ManualUniformCrownCenterHeight_Meters;

                if (project.Contains_UseDrawnImageForUniformBiomech)
                    this.document.UseDrawnImageForUniformBiomech = project.UseDrawnImageForUniformBiomech;

                bool update = false;

                // A species already chosen in the current document wins, so the import never
                // replaces it.
                if (this.document.TreeSpecies == null)
                {
                    if (project.TreeSpecies != null)
                    {
                        document.TreeSpecies = project.TreeSpecies;

                        this.taxonomy2RecentListView.SelectedNode = project.TreeSpecies;
                        this.OnTreeSpeciesAddedOrRemoved(persistDrag: false);

                        this.UpdateDragFactorTextBoxText(false);
                        this.UpdateElasticLimitTextBoxText(false);
                        update = true;
                    }
                    else if (project.LegacyDragFactor != null || project.LegacyElasticLimit != null)
                    {
                        // Legacy projects store drag factor and elastic limit directly instead of
                        // through a species; the text boxes are updated in the legacy mode flagged
                        // by true.
                        document.TreeSpecies = null;
                        document.LegacyDragFactor = project.LegacyDragFactor;
                        document.LegacyElasticLimit = project.LegacyElasticLimit;
                        this.OnTreeSpeciesAddedOrRemoved(persistDrag: false);

                        this.UpdateDragFactorTextBoxText(true);
                        this.UpdateElasticLimitTextBoxText(true);
                        update = true;
                    }
                }

                // This is a cheap presence check that asks for the data without images.
                // LoadDrawnBiomech repeats it with images when the data is actually loaded.
                CheckProjectContainsEN1991Biomech(project, out var startedUsingEN1991, out var containedEN1991Obj, false);
                bool containsEN1991 = containedEN1991Obj != null;

                if (containsEN1991)
                {
                    this.LoadDrawnBiomech(isEN1991, project);
                    // Loaded results are saved straight into the current document and mark it
                    // changed, since they came from another file.
                    this.SaveDrawnBiomech(markProjectAsChanged: true);
                    update = true;
                }

                // Reapplies the imported photo-or-manual choice on the uniform tab, which may
                // recalculate or open the dialog.
                if (!this.IsEN1991BiomechTabShown)
                    this.useDrawnUniformBiomech(this.document.UseDrawnImageForUniformBiomech);

                if (update)
                    this.refreshAll();
            }
            catch (Exception ex) { HandleException(ex); }
            finally { CloseProjectFile(project); }
        }

        private static void CheckProjectContainsEN1991Biomech(ProjectFile project, out bool showEN1991Tab, out JObject en1991_obj, bool includeImage)
        {
            showEN1991Tab = false;

            // A missing key leaves showEN1991Tab false, so the uniform tab is selected. A null
            // project gives false and a null object.
            if (project?.ContainsKey("uses_en1991_biomech") == true)
                showEN1991Tab = project.GetBoolean("uses_en1991_biomech");

            en1991_obj = project?.GetEN1991Biomech(includeImage);
        }

        private void LoadDrawnBiomech(bool isEN1991, ProjectFile sourceProject)
        {
            CheckProjectContainsEN1991Biomech(sourceProject, out bool showEN1991Tab, out var en1991_obj, includeImage: true);

            // The current application window settings are passed in, so the dialog layout follows
            // the user's machine rather than the source file.
            this.lastBiomechOutput = en1991_obj != null ? BiomechOutput.LoadFrom(en1991_obj, AppSettings.Biomech_WindowSettings) : null;

            // If recalculation is not possible, for example with no drag factor yet, the stored
            // values are displayed as loaded.
            if (!TryRecalculateDrawnBiomech(isEN1991, false))
            {
                this.SetUniformBiomechTextBoxContents(fromPhotoBiomechResult: false);
                this.UpdateEN1991Labels(this.lastBiomechOutput?.EN1991ImageResult);
            }

            // Changing the selected tab raises biomechTabControl_SelectedIndexChanged, and setting
            // the combo box raises its handler. Both may recalculate or redisplay again.
            this.biomechTabControl.SelectedTab = showEN1991Tab ? this.en1991BiomechTabPage : this.classicBiomechTabPage;
            this.IsUniformManualEntrySelected = !sourceProject.UseDrawnImageForUniformBiomech;

            this.showEN1991BiomechanicsButton.Enabled = true;
            this.deleteBiomechanicsMenuItem.Enabled = this.lastBiomechOutput != null;
        }

        private void deleteBiomechanicsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // With nothing drawn there is nothing to delete, so no confirmation is shown.
                if (this.lastBiomechOutput == null)
                    return;

                DialogResult result = MessageBox.Show(this,
                    Translations.Get("deleteDrawnBiomech_MsgBoxText", "Are you sure you wish to discard all EN1991 biomechanics data?"),
                    Translations.Get("deleteDrawnBiomech_MsgBoxTitle", "Reset biomechanics"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                if (result != DialogResult.Yes)
                    return;

                // Switching to manual entry happens while lastBiomechOutput still exists. Any
                // empty manual fields are thus seeded from the photo result before it is cleared.
                this.useDrawnUniformBiomech(false);
                this.SetUniformBiomechTextBoxContents(false);

                this.lastBiomechOutput = null;
                this.UpdateEN1991Labels(null);
                // Saving the null output passes null biomechanics JSON to the document and marks
                // the project changed.
                this.SaveDrawnBiomech(true);

                this.deleteBiomechanicsMenuItem.Enabled = false;
                this.refreshAll();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Prepares an image for storage as JPEG bytes limited to MaxBiomechImageSide per side at
        /// BiomechImageQuality. Every image embedded through SaveDrawnBiomech passes through here.
        /// </summary>
        private static ImageSource ImportBiomechImage(string imageFilePath)
        {
            return ImageSource.ToPreparedJpegBytes(
                imageFilePath,
                maxImageSide: MaxBiomechImageSide,
                quality: BiomechImageQuality);
        }

        /// <summary>
        /// Sets uniform mode to photo or manual. Photo mode first tries a silent recalculation. If
        /// that is impossible, it opens the drawing dialog. If the dialog leaves no uniform result
        /// or no new output object, the method calls itself with false to fall back to manual
        /// entry.
        /// </summary>
        private void useDrawnUniformBiomech(bool useDrawnBiomech)
        {
            try
            {
                // The handler is detached while the index is set, because
                // uniformBiomechComboBox_SelectedIndexChanged calls this method and would re-enter
                // it.
                this.uniformBiomechComboBox.SelectedIndexChanged -= this.uniformBiomechComboBox_SelectedIndexChanged;
                this.IsUniformManualEntrySelected = !useDrawnBiomech;
                this.uniformBiomechComboBox.SelectedIndexChanged += this.uniformBiomechComboBox_SelectedIndexChanged;

                this.editUniformPhotBiomechButton.Visible = useDrawnBiomech;
                document.UseDrawnImageForUniformBiomech = useDrawnBiomech;

                if (!useDrawnBiomech)
                {
                    this.SetUniformBiomechTextBoxContents(false);
                    return;
                }

                if (this.CanRecalculateUniformPhotoBiomech() && this.TryRecalculateDrawnBiomech(false, true))
                {
                    this.SetUniformBiomechTextBoxContents(true);
                    return;
                }

                var before = this.lastBiomechOutput;
                // The show dialog handler itself calls this method again with the dialog's
                // outcome, so the check below only reverts when that outcome gave no usable
                // uniform result.
                this.showDrawnBiomechanicsButton_Click(this.showEN1991BiomechanicsButton, EventArgs.Empty);

                // Reference equality with the previous output detects a dialog that produced
                // nothing new.
                if (this.lastBiomechOutput?.UniformImageResult == null || this.lastBiomechOutput == before)
                    this.useDrawnUniformBiomech(false);

            }
            catch (Exception ex) { HandleException(ex); }
        }

        private void FillUniformBiomechComboBox()
        {
            // Rebuilds the two entries in the current language. Index 0 must stay manual entry and
            // index 1 photo, because IsUniformManualEntrySelected depends on that order.
            this.uniformBiomechComboBox.BeginUpdate();

            // Items.Clear resets the selection to -1, so the previous index is captured first and
            // restored. With no previous selection, manual entry is chosen. Setting the index
            // raises SelectedIndexChanged.
            int lastIndex = uniformBiomechComboBox.SelectedIndex;
            uniformBiomechComboBox.Items.Clear();
            uniformBiomechComboBox.Items.Add(Translations.Get("uniformBiomechComboBox_ManualEntry"));
            uniformBiomechComboBox.Items.Add(Translations.Get("uniformBiomechComboBox_PhotoBiomech"));
            if (lastIndex >= 0)
                uniformBiomechComboBox.SelectedIndex = lastIndex;
            else
                uniformBiomechComboBox.SelectedIndex = 0;

            this.uniformBiomechComboBox.EndUpdate();
        }

        private bool IsUniformManualEntrySelected
        {
            get => this.uniformBiomechComboBox.SelectedIndex == 0;
            // True selects index 0 (manual) and false selects index 1 (photo); setting it raises
            // SelectedIndexChanged when the index changes.
            set => this.uniformBiomechComboBox.SelectedIndex = value ? 0 : 1;
        }

        private void uniformBiomechComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool drawnBiomech = !IsUniformManualEntrySelected;
            this.editUniformPhotBiomechButton.Visible = drawnBiomech;

            this.useDrawnUniformBiomech(drawnBiomech);
        }

        private void editUniformPhotBiomechButton_Click(object sender, EventArgs e)
        {
            this.showDrawnBiomechanicsButton_Click(this.showEN1991BiomechanicsButton, EventArgs.Empty);
        }

        private void uniformBiomechTextBox_Click(object sender, EventArgs e)
        {
            // The dialog opens from a text box click only in uniform photo mode, where the boxes
            // are read-only.
            if (this.IsEN1991BiomechTabShown || this.IsUniformManualEntrySelected)
                return;

            this.showDrawnBiomechanicsButton_Click(this.showEN1991BiomechanicsButton, EventArgs.Empty);
        }

        /// <summary>
        /// Handles an unhandled exception.
        /// </summary>
        public static void HandleException(Exception ex, Action<PullingCollect.PullingErrorReport> onReportCreated = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                // The lock serialises handling, so exceptions from several threads show their
                // report forms one at a time.
                lock (exceptionHandlerLock)
                {
                    FLog.Error("Unhandled exception!", ex, file, member, line);
                    // File, member and line come from the caller attributes or, for BiomechForm,
                    // from its event tuple, so the report points to where the exception was
                    // caught.
                    PullingCollect.PullingErrorReport.HandleUsingErrorReportForm(Instance, ex, file, member, line, onReportCreated);
                }
            }
            catch (Exception unhandled)
            {
                FLog.Error("Unhandled exception handler failed!", unhandled);
            }
        }

        /// <summary>
        /// Hooks the three global exception sources into HandleException: UI thread exceptions,
        /// unobserved task exceptions and domain-wide unhandled exceptions.
        /// </summary>
        private static void RegisterUnhandledExceptionHandlers()
        {
            Application.ThreadException += (s, e) => HandleException(e.Exception);
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                HandleException(e.Exception);
                // Marking the exception observed makes the runtime treat it as handled once it has
                // been reported.
                e.SetObserved();
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // ExceptionObject is typed as object; anything that is not an Exception is
                // ignored.
                if (e.ExceptionObject is Exception ex)
                    HandleException(ex);
            };
        }

        /// <summary>
        /// Builds and saves, and optionally sends, an error report on a thread pool task without
        /// showing any UI. The caller returns immediately. File logging is switched off while the
        /// report is saved or sent. Failures are only logged, with the original caller's file,
        /// member and line.
        /// </summary>
        private void BeginCreateSilentErrorReport(Exception exception, bool trySend = true, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Task.Run(async () =>
            {
                try
                {
                    PullingErrorReport errorReport = PullingErrorReport.FromException(exception);
                    errorReport.UserClickedSend = false;
                    errorReport.IsSilentReport = true;

                    if (trySend)
                    {
                        await FLog.DisableFileLoggingWhileAsync(async () =>
                        {
                            return await errorReport.TrySaveAndSendAsync();
                        });
                    }
                    else
                        FLog.DisableFileLoggingWhile(() => errorReport.TrySave());
                }
                catch (Exception ex)
                {
                    FLog.Error("Failed to send or save silent error report!", ex, file, member, line);
                }
            });
        }

        internal void SetTranslations()
        {
            Translations.CurrentLanguage = AppSettings.GuiLanguage;

            // Controls are collected recursively with the form added last. A translation is looked
            // up by control name plus its Tag string, and an empty result keeps the existing text.
            var controlsToProcess = GetAllChildren(this);
            controlsToProcess.Add(this);

            foreach (var control in controlsToProcess)
            {
                // Each control is handled in its own try block, so one failed lookup does not stop
                // the rest from being translated.
                try
                {
                    string tag = control.Tag as string;
                    string translation = Translations.Get(control.Name, tag: tag);

                    if (!string.IsNullOrEmpty(translation))
                        control.Text = translation;
                }
                catch (Exception ex)
                {
                    FLog.Error("Failed to set translation for control!", ex);
                }
            }

            foreach (var menuItem in GetAllMenuItems())
            {
                // Menu items without a name have no translation key and are skipped.
                if (!string.IsNullOrEmpty(menuItem.Name))
                {
                    string translation = Translations.Get(menuItem.Name);
                    if (!string.IsNullOrEmpty(translation))
                        menuItem.Text = translation;
                }
            }

            UpdateFormTitle();
            UpdateTextBoxDecimalSeparators();
            // The combo box entries are not controls with names, so they are rebuilt separately in
            // the new language.
            FillUniformBiomechComboBox();

            this.zedGraph.Invalidate();
            refreshAll();
        }

        /// <summary>
        /// Depth-first collection of all nested controls; each control's descendants are added
        /// before the control itself.
        /// </summary>
        private static List<Control> GetAllChildren(Control container)
        {
            var list = new List<Control>();

            foreach (Control c in container.Controls)
            {
                list.AddRange(GetAllChildren(c));
                list.Add(c);
            }

            return list;
        }

        /// <summary>
        /// Breadth-first walk over the main menu and the two context menus, using itemsToProcess as
        /// a queue. Each menu item's drop-down children are appended as it is dequeued. Context
        /// menus contribute only their ToolStripMenuItem entries, while main menu top-level items
        /// of any type are included.
        /// </summary>
        private List<ToolStripItem> GetAllMenuItems()
        {
            var itemsToProcess = menuStrip.Items.Cast<ToolStripItem>().ToList();

            new ContextMenuStrip[]{ biomechanicsMenuStrip, graphMenuStrip }.ToList().ForEach(contextMenu =>
            {
                itemsToProcess.AddRange(contextMenu.Items.OfType<ToolStripMenuItem>());
            });

            List<ToolStripItem> processedItems = new List<ToolStripItem>();

            while (itemsToProcess.Count > 0)
            {
                ToolStripItem item = itemsToProcess[0];
                itemsToProcess.RemoveAt(0);

                if (item is ToolStripMenuItem toolStripMenuItem)
                    itemsToProcess.AddRange(toolStripMenuItem.DropDownItems.Cast<ToolStripItem>());

                processedItems.Add(item);
            }

            return processedItems;
        }

        private void UpdateTextBoxDecimalSeparators()
        {
            // Null-tolerant check; a null text counts as containing neither character.
            bool HasChar(string str, char ch) => (str?.IndexOf(ch) ?? -1) != -1;

            var textBoxesWithDecimals = new[] {
                tbRopeHeight, tbAnchorTreeLevel, tbAnchorTreeDistance,
                tbDrag, tbWind, tbCrownArea, tbCrownCenterHeight, tbElasticLimit, tbElasto1Height, tbElasto2Height,
            };

            string decimalSeparator = this.CurrentDecimalSeparator;

            foreach (var textBox in textBoxesWithDecimals)
            {
                string text = textBox.Text;

                // Only update text if changes are necessary to avoid carriage changing issues
                if (HasChar(text, '.') || HasChar(text, ','))
                    textBox.Text = text.Replace(".", decimalSeparator).Replace(",", decimalSeparator); // not a typo: always replace with the same separator
            }
        }

        private string GraphAxis_ScaleFormatEvent(GraphPane pane, Axis axis, double val, int index)
        {
            try
            {
                // Divides the tick value by 10 raised to the axis magnitude, so the label shows
                // the scaled number. With Mag 3, a value of 2500 becomes 2.5, formatted in the
                // culture from WinFormsUtils.NumberCulture.
                string format = axis.Scale.Format ?? Scale.Default.Format;
                double justToMakeItClear_xAxisAndY2Axis_are_alwaysMillimetersAndMeters_accordingly = Math.Pow(10, axis.Scale.Mag);
                double result = val / justToMakeItClear_xAxisAndY2Axis_are_alwaysMillimetersAndMeters_accordingly;
                return result.ToString(format, WinFormsUtils.NumberCulture);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return string.Empty;
            }
        }
    }
}
