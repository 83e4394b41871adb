/*
 * Runs the main window's project workflow: opening, closing and saving project files, handling
 * edits in the input text boxes, and redrawing the results area. Most input handlers follow one
 * pattern: return early while ignoreTextChanged is set, parse the box, write the value into
 * document, then call refreshAll. refreshAll reads the document's data for the selected results
 * tab. For an inclino tab it filters the force/inclination points, fits them when all filters are
 * on, plots them and passes FMax to recalcResults, which fills the alpha, Fmax, Mmax, Mwind and SF
 * labels. For an elasto tab it plots the elastogram points and clears LastFitResult. Exceptions in
 * event handlers are passed to HandleException instead of reaching WinForms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zennorio.Log;
using Zennorio.Streams.Sqlite;
using EldaRia.EN1991;
using Newtonsoft.Json.Linq;
using UnitsNet;

namespace PullingView
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Reports a failed open in one of two ways. If a UserFacingIOException appears anywhere in
        /// the exception chain, only its OS message is shown and a warning is logged. Otherwise a
        /// generic translated message with the path is shown, and the exception goes through
        /// HandleException.
        /// </summary>
        private void OnFailedToOpenProjectFileDueToUnknownError(string filePath, Exception exception)
        {
            // See if it's an OS IO exception wrapped by the file locker classes:
            var osException = Zennorio.Utils.ZennorioUtils.FindFirstException<Zennorio.Utils.FileLocker.UserFacingIOException>(exception);
            // This branch returns early, so no error report is created when the OS already
            // explained the failure.
            if (osException != null)
            {
                // If so, it already has a nice error message we can show for this specific failure mode:
                MessageBox.Show(this, osException?.OsErrorMessage,
                    Translations.Get("Error"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                FLog.Warn("Failed to open file (OS error): " + filePath);
                return;
            }

            var msg = Translations.Get("unableToOpenProjectFile_MsgBoxText");
            MessageBox.Show(this, msg + ":" + Environment.NewLine + filePath,
                Translations.Get("Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            // Also send an error report so that we can try to fix this failure mode, if any.
            HandleException(exception, files =>
            {
                // The callback gets the report's file collection and adds the project file, so the
                // report includes the file that could not be opened.
                files.TryAddFileToZipRoot(filePath);
            });
        }

        internal void CloseProjectFile()
        {
            // Delegates to the static overload with the form's current document. A null document
            // does nothing there because of the null-conditional call.
            CloseProjectFile(document);
        }

        private static void CloseProjectFile(ProjectFile project)
        {
            // Exceptions while releasing the file lock are logged rather than rethrown, so a
            // failed close does not interrupt the caller.
            try
            {
                project?.CloseLockedFile();
            }
            catch (Exception ex)
            {
                FLog.Error($"Failed to close project file!", ex);
            }
        }

        /// <summary>
        /// Because the await is inside the try, exceptions from doOpenAsync are caught here, even
        /// though the handler is async void.
        /// </summary>
        async private void btnOpen_Click(object sender, EventArgs e)
        {
            try
            {
                string filePath;
                // Cancelling the dialog leaves the currently open project untouched.
                if (ShowOpenProjectFileDialog(out filePath) == DialogResult.OK)
                {
                    await doOpenAsync(filePath);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private DialogResult ShowOpenProjectFileDialog(out string filePath, string title = null)
        {
            // Single selection with FilterIndex 1, which in WinForms is the first entry of
            // FileDialogFilter because the index is 1-based.
            var dialog = new OpenFileDialog()
            {
                Filter = FileDialogFilter,
                FilterIndex = 1,
                Multiselect = false,
            };

            if (!string.IsNullOrEmpty(title))
            {
                dialog.Title = title;
            }

            // The lastOpenFileDialog field is passed by reference alongside the dialog. The chosen
            // path comes back through filePath and the dialog result is returned as-is.
            return ClosableFileDialog.ShowDialogAndDispose(dialog, ref lastOpenFileDialog, this, out filePath);
        }

        /// <summary>
        /// True only when all three filter boxes (mono F, mono I, tare force) are checked. If any
        /// one is unchecked, refreshAll shows the plain results label and skips fitting.
        /// </summary>
        public bool isFilteringOn()
        {
            return ckFilterMonoF.Checked && ckFilterMonoI.Checked && ckFilterTareForce.Checked;
        }

        /// <summary>
        /// Only 1 and 2 are valid; any other number throws. Returns false without changing the
        /// selection when the page is not currently in tcResults, for example after
        /// ShowInclino2Controls(false) removed the second inclino tab.
        /// </summary>
        internal bool SelectInclinoTab(int inclinoNum)
        {
            TabPage tabPage;
            switch (inclinoNum)
            {
                case 1:
                    tabPage = tpInclino;
                    break;
                case 2:
                    tabPage = tpInclino2;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            if (tcResults.TabPages.Contains(tabPage))
            {
                tcResults.SelectedTab = tabPage;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Switches between the EN1991 and the legacy biomech calculation tab. Mostly useful for
        /// the keyboard shortcut (CTRL + \).
        /// </summary>
        internal void SwitchSelectedBiomechTab()
        {
            // Cycles with wrap-around. With two pages, index 1 becomes (1 + 1) % 2 = 0 and index 0
            // becomes 1.
            var newIndex = (biomechTabControl.SelectedIndex + 1) % biomechTabControl.TabPages.Count;
            biomechTabControl.SelectedIndex = newIndex;
        }

        /// <summary>
        /// The last calculated polynomial fit. Contains the information necessary to visualize the fit,
        /// including how the algorithm decided on which points to fit (FitStartN), which value to use
        /// as the maximum (FMaxN). This property is null for elasto files.
        /// </summary>
        internal CalcUtil.FitResult LastFitResult { get; private set; }

        /// <summary>
        /// Redraws the results for the selected tab from the document's data. It is called after
        /// nearly every input change, so it must tolerate missing data and too few points.
        /// </summary>
        public void refreshAll()
        {
            // Shared reset for the no-data, too-few-points and no-fit cases: it empties the plot
            // and data box and hides the result labels and the tilt warning.
            void ClearGraphAndShowNoResult()
            {
                ClearPlot(false);
                ClearDataTextBox();
                SetResultLabelVisibility(false);
                lblTiltWarning.Visible = false;
            }
            // Covers both a missing document and a document whose data is null.
            if (document?.GetData() is null)
            {
                ClearGraphAndShowNoResult();
                return;
            }

            // The results panel and the results-only label are single controls that get moved into
            // whichever tab is selected, so each tab shows the same instances.
            pnResults.Parent = tcResults.SelectedTab;
            lbResultsOnly.Parent = tcResults.SelectedTab;


            if (tcResults.SelectedTab == tpInclino || tcResults.SelectedTab == tpInclino2)
            {
                // The full results panel appears only when all filters are on. Otherwise only the
                // compact results label is shown.
                if (isFilteringOn())
                {
                    lbResultsOnly.Visible = false;
                    pnResults.Visible = true;
                }
                else
                {
                    lbResultsOnly.Visible = true;
                    pnResults.Visible = false;
                }

                // JSON key of the inclino series read from the document; the second inclino tab
                // reads "inclino2".
                var inclinoKey = "inclino";
                if (tcResults.SelectedTab == tpInclino2)
                {
                    inclinoKey = "inclino2";
                }

                // Tare-force points are kept when the tare-force filter box is unchecked, and
                // dropped from the request when it is checked.
                var keepTareForce = !ckFilterTareForce.Checked;
                var list = jsonToFiDataList(document, inclinoKey, keepTareForce);
                // Here FilterRawDoc gets false as its second argument;
                // GetInclinoFitErrorNormalizedRmse passes true.
                List<ForceInclino> filtered_fi = FilterRawDoc(list, false);

                // With two points or fewer nothing is plotted. Three points pass on to fitting.
                if (TooFewPointsForInclinoFit(filtered_fi))
                {
                    ClearGraphAndShowNoResult();
                    return;
                }

                showFiDataList(filtered_fi);

                // Old curves are removed before drawFiCurve adds the new one, so curves don't pile
                // up across refreshes.
                zedGraph.GraphPane.CurveList.Clear();

                // Set the tilt warning label visibility if the filtered list is not empty. If it is,
                // Max() would throw an exception.
                if (filtered_fi.Count > 0)
                {
                    // The warning shows when even the largest inclination is under 0.05. For
                    // example, a maximum of 0.04 shows it and 0.06 hides it.
                    lblTiltWarning.Visible = filtered_fi.Max((v) => v.InclinoDeg) < 0.05;
                }

                CalcUtil.FitResult fit;
                if (isFilteringOn())
                {
                    // The fit chooses FMaxN and FitStartN itself. It may ask for a silent error
                    // report when it fails internally.
                    fit = CalcUtil.FindFMaxAndFitStart(filtered_fi);
                    if (fit.SendSilentErrorReport)
                    {
                        // Add returns false for a path already recorded, so refreshing the same
                        // project again does not create another silent report.
                        if (this.fitErrorReportProjectPaths.Add(document?.FilePath))
                        {
                            FLog.Debug($"Creating silent error report because Math.NET fit failed.");
                            this.BeginCreateSilentErrorReport(fit.ToSingleException());
                        }
                    }

                    // On NoFit the method returns before LastFitResult is assigned and before
                    // recalcResults runs.
                    if (fit.Algorithm == CalcUtil.FitAlgorithm.NoFit)
                    {
                        ClearGraphAndShowNoResult();
                        return;
                    }

                    // The drawn curve uses the fit's FMaxN and FitStartN, the same values passed
                    // to displayFiPoints and recalcResults below.
                    drawFiCurve(filtered_fi, fit.FMaxN, fit.FitStartN);
                }
                else
                {
                    // With filtering off there is no fit. The placeholder result holds NaN, the
                    // smallest point force converted from kg to newtons, the NoFit algorithm and
                    // no exception info.
                    fit = new CalcUtil.FitResult(
                        double.NaN, Util.KgToN(filtered_fi.Min((e) => e.ForceKg)),
                        CalcUtil.FitAlgorithm.NoFit,
                        Array.Empty<CalcUtil.FitExceptionInfo>());
                }
                // Points are shown relative to FitStartN and the safety results use FMaxN.
                // LastFitResult is stored last, so it matches what was just drawn.
                displayFiPoints(filtered_fi, fit.FitStartN);
                recalcResults(fit.FMaxN);
                LastFitResult = fit;
            }
            else
            {
                lbResultsOnly.Visible = false;
                pnResults.Visible = true;

                // Stays 0 if the selected tab is neither elasto tab; 1 and 2 select the matching
                // elastogram.
                int ElastoType = 0;

                if (tcResults.SelectedTab == tpElasto1)
                {
                    ElastoType = 1;
                }
                else if (tcResults.SelectedTab == tpElasto2)
                {
                    ElastoType = 2;
                }

                // The elasto list is both plotted and written to the data view. No fitting applies
                // here.
                var list = jsonToElastoDataList(document, ElastoType);
                displayElastoPoints(list);
                showElastoDataList(list);

                LastFitResult = null;
            }

            // Resets the zoom and scale so the freshly drawn data is fully visible, whichever
            // branch drew it.
            zedGraph.ZoomOutAll(zedGraph.GraphPane);
            zedGraph.RestoreScale(zedGraph.GraphPane);
        }

        /// <summary>
        /// Fitting requires at least 3 points. Removing points (because too close together, because
        /// of filter F> values) may result in fewer than 3 points being left, making the fit distorted
        /// and "highly inaccurate". Furthermore, when we have just one point, the algorithm would try
        /// to "fit" in creative ways, which results in unusable values for the user.
        /// </summary>
        private static bool TooFewPointsForInclinoFit(List<ForceInclino> filtered_fi)
        {
            // A null list counts as 0 points. Counts 0, 1 and 2 return true, and 3 returns false.
            return (filtered_fi?.Count ?? 0) <= 2;
        }

        /// <summary>
        /// The <paramref name="inclino_key"/> key is the JSON dict key of the inclino to get the fit error for.
        /// </summary>
        internal double GetInclinoFitErrorNormalizedRmse(string inclino_key, out CalcUtil.FitResult result)
        {
            // Tare-force points are not kept and FilterRawDoc gets true, regardless of the filter
            // check boxes or the selected tab.
            var list = jsonToFiDataList(document, inclino_key, false);
            var filtered_fi = FilterRawDoc(list, true);
            if (TooFewPointsForInclinoFit(filtered_fi))
            {
                // Too few points gives a NoFit result with no exception info and a NaN error.
                result = CalcUtil.FitResult.NoFit(Array.Empty<CalcUtil.FitExceptionInfo>());
                return double.NaN;
            }
            result = CalcUtil.FindFMaxAndFitStart(filtered_fi);
            // A NoFit result from the fit also yields NaN, so callers must handle NaN rather than
            // expect a number.
            if (result.Algorithm == CalcUtil.FitAlgorithm.NoFit)
            {
                return double.NaN;
            }
            // The error is computed at the fit's own FMaxN and FitStartN over the same filtered
            // points.
            return CalcUtil.GetNormalizedRmseWhenFmaxIs(filtered_fi, result.FMaxN, result.FitStartN);
        }

        /// <summary>
        /// Each filter check box change redraws, which switches between the fitted and unfitted
        /// views.
        /// </summary>
        private void ckFilters_Changed(object sender, EventArgs e)
        {
            try
            {
                refreshAll();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbRopeHeight_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // ignoreTextChanged is set while code fills the boxes, so programmatic text
                // changes don't write back into the document.
                if (ignoreTextChanged)
                    return;

                double value;
                // Text that doesn't validate leaves the stored rope_height unchanged and skips the
                // redraw.
                if (ValidateDoubleInput(sender, out value))
                {
                    document.Set("rope_height", value);
                    refreshAll();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbAnchorTreeLevel_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged)
                    return;

                double value;
                if (ValidateDoubleInput(sender, out value))
                {
                    // Same pattern as the rope height, stored under the tree_anchor_level key.
                    document.Set("tree_anchor_level", value);
                    refreshAll();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbAnchorTreeDistance_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged)
                    return;

                double value;
                if (ValidateDoubleInput(sender, out value))
                {
                    // Same pattern, stored under tree_anchor_distance. recalcResults needs all
                    // three keys before it shows any result.
                    document.Set("tree_anchor_distance", value);
                    refreshAll();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbDrag_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // The handler also returns when a tree species is set, so a species-derived drag
                // factor is never overwritten from the text box.
                if (ignoreTextChanged || tbDrag.ReadOnly || document?.TreeSpecies is not null)
                {
                    // Read-only state is (hopefully) always caused by a tree species being set.
                    // In that case, the drag factor and elastic limit values must always be null
                    // irrespective of what's in the text boxes (which should also be empty, ideally).
                    return;
                }
                // Accepts 0.01 to 1 inclusive. For example, 0.25 is stored, while 1.5, 0 or
                // unparsable text clears LegacyDragFactor and marks the box.
                if (ValidateDoubleInput(sender, out double value) && 0.01 <= value && value <= 1)
                {
                    document.LegacyDragFactor = value;
                }
                else
                {
                    document.LegacyDragFactor = null;
                    SetTextBoxError(tbDrag);
                }
                refreshAll();
                // The drag factor affects wind load, so both the results and the drawn biomech
                // view are recalculated; the flag picks the EN1991 tab's mode.
                TryRecalculateDrawnBiomech(IsEN1991BiomechTabShown);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// A click on the read-only box opens the same species finder as the finder button.
        /// </summary>
        private void tbDrag_Click(object sender, EventArgs e)
        {
            // Open the tree species find dialog if this field is read-only. This makes the dialog
            // opener button the fallback method.
            if (tbDrag.ReadOnly || document?.TreeSpecies is not null)
            {
                taxonomy2RecentListView_FindTreeSpeciesClicked(taxonomy2RecentListView, EventArgs.Empty);
            }
        }

        /// <summary>
        /// When the tree species is added to or removed from the form, update
        /// the read-only status of the drag factor and elastic limit text boxes.
        /// </summary>
        /// <param name="projectJustOpened">
        /// True if the text box may not have been filled in yet. In this case, the
        /// values of the text boxes may be null.
        /// </param>
        private void OnTreeSpeciesAddedOrRemoved(bool projectJustOpened = false)
        {
            // Runs before the open code fills the boxes. They are emptied under ignoreTextChanged
            // so these writes don't reach the document.
            if (projectJustOpened)
            {
                // Force refresh the values of the text boxes, instead of relying on ignoreTextChanged,
                // because otherwise the drag would temporarily have an SF of 0.00. BEGIN atomic operation:
                ignoreTextChanged = true;
                tbDrag.Text = string.Empty;
                tbElasticLimit.Text = string.Empty;
                ignoreTextChanged = false; // END atomic operation.
                // Also remove the errors. Their values will be restored when we fill in the values and
                // fire a changed event. (Fire for one, they're linked.)
                SetTextBoxError(tbDrag, false);
                SetTextBoxError(tbElasticLimit, false);
            }
            // Either way, the read-only property value follows the logic below:
            if (document?.TreeSpecies is not null)
            {
                // With a species set, both boxes become read-only and their error marks are
                // cleared, since their values no longer come from typing.
                tbDrag.ReadOnly = true;
                SetTextBoxError(tbDrag, false);
                tbElasticLimit.ReadOnly = true;
                SetTextBoxError(tbElasticLimit, false);
            }
            else
            {
                // Without a species the boxes become editable again and their current text becomes
                // the source of the legacy values.
                tbDrag.ReadOnly = false;
                tbElasticLimit.ReadOnly = false;
                // Don't re-fire the text changed events if the project has just been opened because they are not done parsing the data yet (and will fire in DoOpen):
                if (document == null | projectJustOpened)
                {
                    // Without a document or right after opening, only the error marks are cleared;
                    // the changed events are not replayed.
                    SetTextBoxError(tbDrag, false);
                    SetTextBoxError(tbElasticLimit, false);
                }
                else
                {
                    // Fire the event to recalculate the drag factor:
                    tbDrag_TextChanged(tbDrag, EventArgs.Empty);

                    // Recalculate the elastic limit (depends on the drag factor, calculated above):
                    if (hasElastoData(document))
                    {
                        // Also don't re-fire it if there's no elastogram data.
                        tbElasticLimit_TextChanged(tbElasticLimit, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// In read-only mode the box shows the document's effective drag factor with up to two
        /// decimals, e.g. 0.25 as "0.25" and 0.3 as "0.3". A null value empties the box. Otherwise
        /// the stored metadata value is loaded.
        /// </summary>
        private void UpdateDragFactorTextBoxText(bool disableEmptyTextError = false)
        {
            if (tbDrag.ReadOnly)
            {
                tbDrag.Text = this.DragFactor?.ToString("0.##", Zennorio.WinForms.Utils.WinFormsUtils.NumberCulture);
            }
            else
            {
                // Misspelled (due to historical bug), but still works (because it's the name used in the Translations class):
                assignMetaToTb("drag_factor", tbDrag, "drug_factor");
                // Don't show an error for an empty text box if requested.
                if (disableEmptyTextError && string.IsNullOrEmpty(tbDrag.Text))
                {
                    SetTextBoxError(tbDrag, false);
                }
            }
        }

        private void UpdateElasticLimitTextBoxText(bool disableEmptyTextError = false)
        {
            if (tbElasticLimit.ReadOnly)
            {
                // Read-only mode shows the effective elastic limit in parts per thousand with up
                // to two decimals. A null limit or document empties the box.
                tbElasticLimit.Text = document?.ActualElasticLimit?.PartsPerThousand.ToString("0.##", Zennorio.WinForms.Utils.WinFormsUtils.NumberCulture);
            }
            else
            {
                // Loads the stored elastic_limit metadata into the box, as the drag branch does
                // for its own key.
                assignMetaToTb("elastic_limit", tbElasticLimit);
                // Don't show an error for an empty text box if requested.
                if (disableEmptyTextError && string.IsNullOrEmpty(tbElasticLimit.Text))
                {
                    SetTextBoxError(tbElasticLimit, false);
                }
            }
        }

        /// <summary>
        /// The drag factor of the project, or null.
        /// </summary>
        private double? DragFactor
        {
            // Read on every call, so it always reflects the document's current state.
            // recalcResults shows no results while it is null.
            get => document?.ActualDragFactor;
        }

        private void tbWind_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged)
                    return;

                if (ValidateDoubleInput(sender, out double value))
                {
                    // In manual uniform entry mode the typed value is also kept as the manual
                    // value. The uniform value that the calculations use is always updated.
                    if (IsUniformManualEntrySelected)
                    {
                        document.ManualUniformWindSpeed_MetersPerSecond = value;
                    }
                    document.UniformWindSpeed_MetersPerSecond = value;
                    // When skipUniformRefreshAll is set, the document is updated but the redraw is
                    // left to whoever set the flag.
                    if (!this.skipUniformRefreshAll)
                    {
                        refreshAll();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbCrownArea_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged)
                    return;

                double value;
                if (ValidateDoubleInput(sender, out value))
                {
                    // Same manual/uniform split as the wind handler, here for crown area in square
                    // meters.
                    if (IsUniformManualEntrySelected)
                    {
                        document.ManualUniformCrownArea_SquareMeters = value;
                    }
                    document.UniformCrownArea_SquareMeters = value;
                    if (!this.skipUniformRefreshAll)
                    {
                        refreshAll();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbCrownCenterHeight_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged)
                    return;

                double value;
                if (ValidateDoubleInput(sender, out value))
                {
                    // Same split again, for the crown center height in meters.
                    if (IsUniformManualEntrySelected)
                    {
                        document.ManualUniformCrownCenterHeight_Meters = value;
                    }
                    document.UniformCrownCenterHeight_Meters = value;
                    if (!this.skipUniformRefreshAll)
                    {
                        refreshAll();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbElasticLimit_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Returns while a species is set, so typed text never replaces the elastic limit
                // derived from the species.
                if (ignoreTextChanged || tbElasticLimit.ReadOnly || document?.TreeSpecies is not null)
                {
                    // Read-only means the value is being calculated from the tree species, and the entrusted
                    // value should always be dominant.
                    return;
                }
                // The typed number is read as parts per thousand, e.g. 2 becomes 2‰. Unlike the
                // drag factor there is no range check, and invalid text clears the legacy value.
                if (ValidateDoubleInput(sender, out double value))
                {
                    document.LegacyElasticLimit = Ratio.FromPartsPerThousand(value);
                }
                else
                {
                    document.LegacyElasticLimit = null;
                }
                refreshAll();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbElasticLimit_Click(object sender, EventArgs e)
        {
            // See tbDrag_Click() for more info.
            if (tbElasticLimit.ReadOnly || document?.TreeSpecies is not null)
            {
                // Opens the same species finder as tbDrag_Click when the box is read-only or a
                // species is set.
                taxonomy2RecentListView_FindTreeSpeciesClicked(taxonomy2RecentListView, EventArgs.Empty);
            }
        }

        private void tbElasto1Height_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged)
                {
                    return;
                }
                // The parsed height is stored in meters as Elasto1HeightM, then the results are
                // redrawn.
                ValidateDoubleInput(tbElasto1Height, out double value);
                document.Elasto1HeightM = value;
                refreshAll();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbElasto2Height_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged)
                {
                    return;
                }
                // Same as the first elasto height, stored as Elasto2HeightM.
                ValidateDoubleInput(tbElasto2Height, out double value);
                document.Elasto2HeightM = value;
                refreshAll();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Computes the anchor angle, the maximum pulling moment, the wind moment and their safety
        /// factor, then writes them to the labels. The three geometry keys and a drag factor are
        /// required; otherwise the labels are hidden.
        /// </summary>
        public void recalcResults(double fmaxNewton)
        {
            if (document == null || !document.ContainsKey("rope_height") || !document.ContainsKey("tree_anchor_level") || !document.ContainsKey("tree_anchor_distance") || !this.DragFactor.HasValue)
            {
                SetResultLabelVisibility(false);
                return;
            }

            bool uses_en1991_biomech = false;
            // A missing uses_en1991_biomech key counts as false, i.e. the legacy wind calculation.
            if (document?.ContainsKey("uses_en1991_biomech") ?? false)
            {
                uses_en1991_biomech = document.GetBoolean("uses_en1991_biomech");
            }
            if (!uses_en1991_biomech)
            {
                // Legacy mode also needs wind speed, crown area and center height in the document,
                // or no results are shown.
                if (!(document.ContainsKey("wind_speed") && document.ContainsKey("crown_area") && document.ContainsKey("center_height")))
                {
                    SetResultLabelVisibility(false);
                    return;
                }
            }

            // Total torque from the last EN1991 biomech output, if any. It stands in for the wind
            // moment in EN1991 mode.
            var mmax_override_en1991 = this.lastBiomechOutput?.EN1991ImageResult?.TotalTorque;
            var ropeHeight = document.GetDouble("rope_height");
            var anchorHeight = document.GetDouble("tree_anchor_level");
            var anchorOffsetM = document.GetDouble("tree_anchor_distance");
            var dragFactor = this.DragFactor.Value;
            
            // The rope angle comes from rope height, anchor level and anchor distance. Mmax then
            // combines that angle with the rope height and the fitted FMax.
            var alpha = CalcUtil.Alpha(ropeHeight, anchorHeight, anchorOffsetM);
            var fmax = fmaxNewton;
            
            var mmax = CalcUtil.M_max(fmax, ropeHeight, alpha);

            // Stays 0 in EN1991 mode when no biomech torque is available yet.
            double mwind = 0;
            if (!uses_en1991_biomech)
            {
                // Fetch these from the doc data:
                var docWind = document.GetDouble("wind_speed");
                var docCrownArea = document.GetDouble("crown_area");
                var docCenter = document.GetDouble("center_height");
                // The legacy wind moment uses the document's crown area, wind speed, drag factor
                // and crown center height.
                mwind = CalcUtil.M_wind(docCrownArea, docWind, dragFactor, docCenter);
            }
            else if (uses_en1991_biomech && mmax_override_en1991 is not null)
            {
                mwind = mmax_override_en1991.Value.NewtonMeters;
            }
            
            // Alpha is shown in degrees with two decimals; forces and moments are rounded to whole
            // units.
            lbAlphaValue.Text = NumberFormatter.Format(CalcUtil.RadToDeg(alpha),2);
            lbFmaxValue.Text = NumberFormatter.Format(fmax, 0);
            lbMmaxValue.Text = NumberFormatter.Format(mmax, 0);
            lbMwindValue.Text = NumberFormatter.Format(mwind, 0);
            
            var sf = CalcUtil.SF(mmax, mwind);
            // An infinite safety factor is shown as an empty label instead of a number.
            lbSFValue.Text = double.IsInfinity(sf) ? string.Empty : NumberFormatter.Format(sf,2);
            
            SetResultLabelVisibility(true);
        }

        /// <summary>
        /// Toggles the value labels and their unit labels together, so units never appear without
        /// values.
        /// </summary>
        private void SetResultLabelVisibility(bool visible)
        {
            lbAlphaValue.Visible = visible;
            lbFmaxValue.Visible = visible;
            lbMmaxValue.Visible = visible;
            lbMwindValue.Visible = visible;
            lbSFValue.Visible = visible;
            lbAlphaUnit.Visible = visible;
            lbFmaxUnit.Visible = visible;
            lbMmaxUnit.Visible = visible;
            lbMwindUnit.Visible = visible;
        }

        private void btSave_Click(object sender, EventArgs e)
        {
            try
            {
                DoSave(false);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void DoSave(bool saveAs)
        {
            // Without a locked project file there is no target path, so only a warning is shown.
            if (!HasOpenedProjectFile)
            {
                MessageBox.Show(this,
                    Translations.Get("unableToSaveProjectWithoutName_MsgBoxText",
                        "Unable to save: no file has been opened."),
                    Translations.Get("Warning"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }

            string path = document?.FilePath;

            // If you open a .pit file (PIT files are the old extension), then save the project, we want to write to a new
            // file and keep the PIT file too (to let you know it was converted, so you can locate it again if needed).
            if (Path.GetExtension(path)?.ToLowerInvariant() == ".pit")
            {
                path = Path.Combine(Path.GetDirectoryName(path),
                    Path.GetFileNameWithoutExtension(path) + ".pul");
            }

            if (saveAs)
            {
                // The dialog starts at the (possibly renamed) path's folder and file name.
                // Cancelling aborts the save before anything is written.
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = FileDialogFilter;
                saveFileDialog.FilterIndex = 1;
                saveFileDialog.FileName = Path.GetFileNameWithoutExtension(path);
                saveFileDialog.InitialDirectory = Path.GetDirectoryName(path);

                DialogResult result = ClosableFileDialog.ShowDialogAndDispose(saveFileDialog, ref lastSaveFileDialog, this, out path);
                if (result != DialogResult.OK)
                {
                    return;
                }
            }

            // Only after a successful write are the title, the recent list and the upload queue
            // updated, all with the final path.
            if (document.TrySaveTo(path, out var saveException))
            {
                UpdateFormTitle();
                Util.addToRecent(path);
                PullingView.ProjectUpload.UploadQueue.SaveToQueueIfNew(document);
            }
            else
            {
                // See if it's an IO exception wrapped by the file locker classes:
                var osException = Zennorio.Utils.ZennorioUtils.FindFirstException<Zennorio.Utils.FileLocker.UserFacingIOException>(saveException);
                // As when opening, a wrapped OS error shows its own message. Any other failure
                // goes to HandleException.
                if (osException != null)
                {
                    // If it is, it already has a nice error message we can show for this failure mode:
                    MessageBox.Show(this, osException?.OsErrorMessage,
                        Translations.Get("Error"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else
                {
                    HandleException(saveException);
                }
            }
        }

        private bool HasOpenedProjectFile
        {
            // False when no document is open.
            get { return document?.HasLockedFile ?? false; }
        }

        private void btRecent_Click(object sender, EventArgs e)
        {
            try
            {
                // Replaces recent_files with the existing paths and binds only their file names,
                // so list box indices match recent_files indices.
                LoadRecentFiles(out recent_files, out List<string> fileNames);
                lbRecent.DataSource = fileNames;
                gbRecent.Visible = true;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private static void LoadRecentFiles(out List<string> filePaths, out List<string> fileNames)
        {
            string recentPath = Path.Combine(Util.getAppdataDir(), "recent.json");
            // The recent list is read from recent.json in the app data folder, and entries whose
            // files no longer exist are dropped before display.
            filePaths = Util.KeepExistingPaths(Util.loadListFromJson(recentPath));
            fileNames = filePaths.Select(path => Path.GetFileName(path)).ToList();
        }

        private void btCloseRecent_Click(object sender, EventArgs e)
        {
            try
            {
                gbRecent.Visible = false;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private async void openSelectedRecent()
        {
            int rIdx = lbRecent.SelectedIndex;
            // -1 means nothing is selected. The count check guards against a list box that is out
            // of step with recent_files.
            if (rIdx != -1 && recent_files.Count > rIdx)
            {
                // Checked again because the file may have been removed after the list was loaded.
                if (!File.Exists(recent_files[rIdx]))
                {
                    MessageBox.Show(string.Format(Translations.Get("msgDoesntExist", "File {0} doens't exists."), recent_files[rIdx]));
                    return;
                }
                await doOpenAsync(recent_files[rIdx]);
            }
        }

        private void btOpenRecent_Click(object sender, EventArgs e)
        {
            try
            {
                // Shares its open logic with lbRecent_DoubleClick through openSelectedRecent.
                this.openSelectedRecent();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void ShowInclino2Controls(bool visible)
        {
            try
            {
                if (!visible)
                {
                    if (tcResults.TabPages.Contains(tpInclino2))
                    {
                        tcResults.TabPages.Remove(tpInclino2);
                    }
                }
                else if (!tcResults.TabPages.Contains(tpInclino2))
                {
                    // The second inclino tab goes right after the first one when that is present,
                    // otherwise at the front.
                    var targetIndex = tcResults.TabPages.Contains(tpInclino) ? 1 : 0;
                    tcResults.TabPages.Insert(targetIndex, tpInclino2);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void ShowElastoControls(bool showElasto)
        {
            try
            {
                // The elastic limit label's visibility also tells UpdateElastoHeightVisibility
                // whether elasto controls are shown.
                lbElasticLimit.Visible = showElasto;
                tbElasticLimit.Visible = showElasto;
                if (!showElasto)
                {
                    if (tcResults.TabPages.Contains(tpElasto1))
                    {
                        tcResults.TabPages.Remove(tpElasto1);
                    }

                    if (tcResults.TabPages.Contains(tpElasto2))
                    {
                        tcResults.TabPages.Remove(tpElasto2);
                    }
                }
                else
                {
                    // Elasto tabs are appended at the end, and only when missing, so repeated
                    // calls don't duplicate them.
                    if (!tcResults.TabPages.Contains(tpElasto1))
                    {
                        tcResults.TabPages.Add(tpElasto1);
                    }

                    if (!tcResults.TabPages.Contains(tpElasto2))
                    {
                        tcResults.TabPages.Add(tpElasto2);
                    }
                }

                UpdateElastoHeightVisibility();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void UpdateElastoHeightVisibility()
        {
            // The height inputs appear only when elasto controls are enabled and an elasto tab is
            // selected.
            bool elastoTabVisible = lbElasticLimit.Visible;
            bool usingElastoTab = (tcResults.SelectedTab == tpElasto1 || tcResults.SelectedTab == tpElasto2);

            bool heightUiVisible = elastoTabVisible && usingElastoTab;

            lbElasto1Height.Visible = heightUiVisible;
            lbElasto2Height.Visible = heightUiVisible;
            tbElasto1Height.Visible = heightUiVisible;
            tbElasto2Height.Visible = heightUiVisible;
        }

        private void SetElastoHeight(TextBox elastoHeightTextBox, double? heightM)
        {
            // The error mark is cleared before the text is set. A null height leaves the box
            // empty.
            SetTextBoxError(elastoHeightTextBox, false);
            elastoHeightTextBox.Text = heightM?.ToString("0.##", Zennorio.WinForms.Utils.WinFormsUtils.NumberCulture);
        }

        private bool hasElastoData(ProjectFile doc)
        {
            try
            {
                // Elasto data counts as present when the first data item's dlen.val1 converts to a
                // non-null float. Any exception in the chain counts as no data.
                return doc?.GetData()?.GetItem(0)?.GetPropertyValue("dlen")?.GetPropertyValue("val1")?.ToObject<float?>() != null;
            }
            catch
            {
                return false;
            }
        }

        private bool hasInclinoData(ProjectFile doc, int inclinoNum)
        {
            // Only inclino numbers 1 and 2 are accepted; anything else throws before the data is
            // read.
            if (inclinoNum != 1 && inclinoNum != 2)
            {
                throw new ArgumentOutOfRangeException(nameof(inclinoNum));
            }
            try
            {
                var inclinoKey = inclinoNum == 1 ? "inclino" : "inclino2";
                // A missing document or missing data is scanned as an empty array, which gives
                // false. Any item with the key gives true.
                foreach (var token in doc?.GetData() ?? new JArray())
                {
                    if (token is JObject jObject && jObject.TryGetValue(inclinoKey, out var _))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private void tcResults_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Height visibility is updated before the redraw. The filter group is shown only
                // on inclino tabs, where filtering applies.
                UpdateElastoHeightVisibility();
                refreshAll();
                bool shouldBeEnabled = (tcResults.SelectedTab == tpInclino || tcResults.SelectedTab == tpInclino2);
                gbFilters.Visible = shouldBeEnabled;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbName_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged)
                    return;

                // The project name is stored as-is, without validation.
                var sender2 = (TextBox)sender;
                document.Set("name", sender2.Text);
                refreshAll();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void lbRecent_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // A double-click opens the selected entry, the same as the open-recent button.
                this.openSelectedRecent();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
    }
}
