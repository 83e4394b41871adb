/*
 * Rebuilds the results area of the main form from the open project document. refreshAll is the
 * hub: on an inclino tab it loads force/inclination points, filters them, fits F max when all
 * filters are on, draws the points and curve, and then calls recalcResults to show the anchor
 * angle, maximum moment, wind moment and safety factor. On an elasto tab it lists and plots the
 * elasto points instead. Text box handlers write edited values into the document and then call
 * refreshAll, but skip all of this while the shared ignoreTextChanged flag is set by code that
 * fills the boxes. The file also handles saving, the recent-files list, adding and removing the
 * inclino2 and elasto tabs, and switching between the biomechanics tabs.
 */
using EldaRia;
using EldaRia.EN1991;
using Zennorio.Streams.Sqlite;
using Zennorio.Taxonomy2;
using Zennorio.Taxonomy2.WinForms;
using Zennorio.Updater2;
using static Zennorio.Utils.FileLocker;
using Zennorio.WinForms.Utils;
using Zennorio.Utils;
using Microsoft.Data.Sqlite;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Double;
using Newtonsoft.Json;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UnitsNet;

namespace PullingView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// True only when all three filter checkboxes are checked. If any one is off, refreshAll
        /// shows the plain results list box, skips the fit, and uses the lowest force as the fit
        /// start.
        /// </summary>
        public bool isFilteringOn()
        {
            return ckFilterMonoF.Checked && ckFilterMonoI.Checked && ckFilterTareForce.Checked;
        }

        /// <summary>
        /// Maps 1 to tpInclino and 2 to tpInclino2, and throws for any other number. Returns false
        /// and leaves the selection unchanged when that page is not currently in tcResults, because
        /// ShowInclino2Controls can remove tpInclino2.
        /// </summary>
        internal bool SelectInclinoTab(int inclinoNum)
        {
            TabPage targetTab;
            switch (inclinoNum)
            {
                case 1:
                    targetTab = tpInclino;
                    break;

                case 2:
                    targetTab = tpInclino2;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (tcResults.TabPages.Contains(targetTab))
            {
                tcResults.SelectedTab = targetTab;
                return true;
            }
            return false;
        }

        internal void SwitchSelectedBiomechTab()
        {
            var tabCount = biomechTabControl.TabPages.Count;
            // Advances to the next biomech tab and wraps around. With 2 tabs and index 1, (1 + 1)
            // % 2 = 0 selects the first tab again.
            var nextIndex = (biomechTabControl.SelectedIndex + 1) % tabCount;
            biomechTabControl.SelectedIndex = nextIndex;
        }

        /// <summary>
        /// Set by refreshAll to the inclino fit, or to null on elasto tabs. The early-return paths
        /// in refreshAll (no data, too few points, NoFit) leave the previous value in place.
        /// </summary>
        internal CalcUtil.FitResult LastFitResult { get; private set; }

        public void refreshAll()
        {
            // With no document or no data array, the plot, data text box, result labels and tilt
            // warning are all cleared, and nothing else runs.
            if (document?.GetData() == null)
            {
                ClearPlot(false);
                ClearDataTextBox();
                SetResultLabelVisibility(false);
                lblTiltWarning.Visible = false;
                return;
            }

            // There is only one results panel and one results list box, so they are moved onto
            // whichever tab is selected before they are shown or hidden.
            pnResults.Parent = tcResults.SelectedTab;
            lbResultsOnly.Parent = tcResults.SelectedTab;

            if (tcResults.SelectedTab == tpInclino || tcResults.SelectedTab == tpInclino2)
            {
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

                // Selects which per-point JSON field the force/inclination list is read from:
                // "inclino" for the first tab, "inclino2" for the second.
                string raw_key = "inclino";
                if (tcResults.SelectedTab == tpInclino2)
                {
                    raw_key = "inclino2";
                }
                // The flag is the inverse of the checkbox: the data loader takes the manual force tare
                // off only while the tare-force filter is unchecked.
                bool useManualForceTara = !ckFilterTareForce.Checked;
                var its_data = jsonToFiDataList(document, raw_key, useManualForceTara);
                // Called without useAllFilters, unlike GetInclinoFitErrorNormalizedRmse, which
                // forces every filter on.
                var its_filtered_data = FilterRawDoc(its_data);

                // Three or more points are needed. Fewer gives the same cleared display as having
                // no data.
                if (TooFewPointsForInclinoFit(its_filtered_data))
                {
                    ClearPlot(false);
                    ClearDataTextBox();
                    SetResultLabelVisibility(false);
                    lblTiltWarning.Visible = false;
                    return;
                }

                showFiDataList(its_filtered_data);

                // Curves are cleared before redrawing so that a fitted curve from an earlier
                // refresh does not stay on the graph when filtering is switched off and
                // drawFiCurve is not called.
                zedGraph.GraphPane.CurveList.Clear();
                if (its_filtered_data.Count > 0)
                {
                    // Warns when even the largest InclinoDeg in the filtered points is below 0.05.
                    // For example, a maximum of 0.03 shows the warning.
                    lblTiltWarning.Visible = its_filtered_data.Max(v => v.InclinoDeg) < 0.05;
                }

                CalcUtil.FitResult fitResult;
                if (isFilteringOn())
                {
                    fitResult = CalcUtil.FindFMaxAndFitStart(its_filtered_data);
                    // The silent report is created only when the fit asks for one and Add reports
                    // this project path as newly added. The path can be null when the document has
                    // none.
                    if (fitResult.SendSilentErrorReport && fitErrorReportProjectPaths.Add(document?.FilePath))
                    { // send a silent error report to learn about such failures from fit
                        Zennorio.Log.FLog.Debug("Creating silent error report because Math.NET fit failed.");
                        BeginCreateSilentErrorReport(fitResult.ToSingleException());
                    }
                    // A fit that produced nothing clears the display the same way the
                    // too-few-points case does, so no curve and no result labels are shown.
                    if (fitResult.Algorithm == CalcUtil.FitAlgorithm.NoFit)
                    {
                        ClearPlot(false);
                        ClearDataTextBox();
                        SetResultLabelVisibility(false);
                        lblTiltWarning.Visible = false;
                        return;
                    }
                    drawFiCurve(its_filtered_data, fitResult.FMaxN, fitResult.FitStartN);
                }
                else
                {
                    // With filtering off there is no fit. F max is NaN and the fit start is the
                    // smallest ForceKg converted to newtons by Util.KgToN.
                    var minValue = its_filtered_data.Min(e => e.ForceKg);
                    fitResult = new CalcUtil.FitResult(double.NaN, Util.KgToN(minValue), CalcUtil.FitAlgorithm.NoFit, Array.Empty<CalcUtil.FitExceptionInfo>());
                }

                displayFiPoints(its_filtered_data, fitResult.FitStartN);
                // recalcResults receives F max here, which is NaN when filtering is off. The fit
                // result is stored only after the points and labels are updated.
                recalcResults(fitResult.FMaxN);
                LastFitResult = fitResult;
            }
            else
            {
                lbResultsOnly.Visible = false;
                pnResults.Visible = true;

                // Stays 0 when the selected tab is neither elasto page, and jsonToElastoDataList
                // receives that 0 as it is.
                int elastoNum = 0;
                if (tcResults.SelectedTab == tpElasto1)
                {
                    elastoNum = 1;
                }
                else if (tcResults.SelectedTab == tpElasto2)
                {
                    elastoNum = 2;
                }

                var its_elasto_data = jsonToElastoDataList(document, elastoNum);
                displayElastoPoints(its_elasto_data);

                showElastoDataList(its_elasto_data);
                LastFitResult = null;
            }

            // After the curves are replaced, any user zoom is undone and the axes are rescaled so
            // the new data fills the graph.
            zedGraph.ZoomOutAll(zedGraph.GraphPane);
            zedGraph.RestoreScale(zedGraph.GraphPane);
        }

        static bool TooFewPointsForInclinoFit(List<ForceInclino> filtered_fi)
        {
            // A null list counts as 0 points. Two or fewer points are too few, so a list of
            // exactly 3 points goes on to the fit.
            var count = filtered_fi?.Count ?? 0;
            return count <= 2;
        }

        /// <summary>
        /// Always drops the manual force tara and forces all filters on, so the result does not
        /// depend on the filter checkboxes. It returns NaN when there are too few points or the fit fails,
        /// and result is assigned on every path.
        /// </summary>
        internal double GetInclinoFitErrorNormalizedRmse(string inclino_key, out CalcUtil.FitResult result)
        {
            var its_data = jsonToFiDataList(document, inclino_key, useManualForceTara: false);
            var its_filtered_data = FilterRawDoc(its_data, useAllFilters: true);
            if (TooFewPointsForInclinoFit(its_filtered_data))
            {
                result = CalcUtil.FitResult.NoFit(Array.Empty<CalcUtil.FitExceptionInfo>());
                return double.NaN;
            }
            // Unlike refreshAll, this does not depend on the checkboxes and sends no error report.
            // It only returns the fit and its error.
            result = CalcUtil.FindFMaxAndFitStart(its_filtered_data);
            if (result.Algorithm == CalcUtil.FitAlgorithm.NoFit) return double.NaN;
            // The normalized RMSE measures how far the filtered points lie from the fit defined by
            // F max and the fit start.
            var error_rmse = CalcUtil.GetNormalizedRmseWhenFmaxIs(its_filtered_data, result.FMaxN, result.FitStartN);
            return error_rmse;
        }

        /// <summary>
        /// Shared by the filter checkboxes. Any change re-runs the whole refresh, so the fit and
        /// the visible results control follow the checkbox state.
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
                // ignoreTextChanged is true while code fills the boxes, as in
                // OnTreeSpeciesAddedOrRemoved, so filling them does not write back into the
                // document.
                if (ignoreTextChanged) return;
                if (ValidateDoubleInput(sender, out double val))
                {
                    // Input that fails validation leaves the stored rope_height unchanged.
                    // markAsChanged flags the document as having unsaved edits.
                    document.Set("rope_height", val, markAsChanged: true);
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
                if (ignoreTextChanged) return;
                if (ValidateDoubleInput(sender, out double val))
                {
                    // Same pattern as rope height: only a valid number is stored, marked as
                    // changed, and the results are refreshed.
                    document.Set("tree_anchor_level", val, markAsChanged: true);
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
                if (ignoreTextChanged) return;
                if (ValidateDoubleInput(sender, out double val))
                {
                    // Same pattern for the anchor distance, which recalcResults needs together
                    // with rope height and anchor level.
                    document.Set("tree_anchor_distance", val, markAsChanged: true);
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
                if (ignoreTextChanged) return;
                // The drag factor can only be edited when the document has no tree species.
                // Otherwise the value comes from the species, and the box is read-only.
                if (tbDrag.ReadOnly || document?.TreeSpecies != null) return;

                // Accepts 0.01 to 1.20, inclusive at both ends. For example, 1.2 is stored, while
                // 1.5 or non-numeric text clears LegacyDragFactor to null and marks the box as in
                // error.
                if (ValidateDoubleInput(sender, out double val) && 0.01 <= val && val <= 1.20)
                {
                    document.LegacyDragFactor = val;
                }
                else
                {
                    document.LegacyDragFactor = null;
                    SetTextBoxError(tbDrag, true); // Unhide if underlying value became invalid, even if tb contents didn't change, e.g. when DragFactor propery getter switched to another override.
                }

                refreshAll();
                // Both the results labels and the drawn biomechanics for the current tab depend on
                // the drag factor, so both are refreshed.
                TryRecalculateDrawnBiomech(IsEN1991BiomechTabShown, false);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void tbDrag_Click(object sender, EventArgs e)
        {
            if (tbDrag.ReadOnly || document?.TreeSpecies != null)
            {
                // Clicking the read-only drag box opens the tree species search instead of
                // allowing an edit.
                taxonomy2RecentListView_FindTreeSpeciesClicked(taxonomy2RecentListView, EventArgs.Empty);
            }
        }

        /// <summary>
        /// With a tree species, both boxes become read-only and lose their error marks. Without
        /// one, they become editable. When the project has just opened or there is no document,
        /// only the errors are cleared. Otherwise the text handlers are re-run so the document and
        /// validation match the box contents.
        /// </summary>
        void OnTreeSpeciesAddedOrRemoved(bool projectJustOpened = false)
        {
            if (projectJustOpened)
            {
                // Keep this init logic idempotent as method may be called multiple times in this case.
                ignoreTextChanged = true;
                // The boxes are emptied while ignoreTextChanged is set, so the handlers do not
                // store empty values into the document.
                tbDrag.Text = string.Empty;
                tbElasticLimit.Text = string.Empty;
                ignoreTextChanged = false;

                SetTextBoxError(tbDrag, false);
                SetTextBoxError(tbElasticLimit, false);
            }

            if (document?.TreeSpecies != null)
            {
                tbDrag.ReadOnly = true;
                SetTextBoxError(tbDrag, false);

                tbElasticLimit.ReadOnly = true;
                SetTextBoxError(tbElasticLimit, false);

                return;
            }

            tbDrag.ReadOnly = false;
            tbElasticLimit.ReadOnly = false;
            if (document == null || projectJustOpened)
            {
                SetTextBoxError(tbDrag, false);
                SetTextBoxError(tbElasticLimit, false);

                return;
            }

            // Re-running the handler pushes the current box text back into LegacyDragFactor now
            // that no species overrides it. The elastic limit is only re-run when the project has
            // elasto data.
            tbDrag_TextChanged(tbDrag, EventArgs.Empty);
            if (hasElastoData(document))
                tbElasticLimit_TextChanged(tbElasticLimit, EventArgs.Empty);
        }

        void UpdateDragFactorTextBoxText(bool disableEmptyTextError = false)
        {
            // A read-only box shows ActualDragFactor with up to two decimals. For example, 0.7
            // shows as "0.7" and 0.456 as "0.46". An editable box is filled by assignMetaToTb from
            // the metadata keys as given.
            if (tbDrag.ReadOnly)
            {
                // Read from tree_species == true
                tbDrag.Text = DragFactor?.ToString("0.##", WinFormsUtils.NumberCulture);
            }
            else
            {
                // Read from drag_factor == true and tree_species == false
                assignMetaToTb("drag_factor", tbDrag, "drug_factor");
                // When asked, an empty editable box is not flagged as an error, so a project with
                // no stored value opens without a red box.
                if (disableEmptyTextError && string.IsNullOrEmpty(tbDrag.Text))
                    SetTextBoxError(tbDrag, false);
            }
        }

        void UpdateElasticLimitTextBoxText(bool disableEmptyTextError = false)
        {
            // In read-only mode the box shows ActualElasticLimit in parts per thousand, with up to
            // two decimals.
            if (tbElasticLimit.ReadOnly)
            {
                // Read from tree_species == true
                tbElasticLimit.Text = document?.ActualElasticLimit?.PartsPerThousand.ToString("0.##", WinFormsUtils.NumberCulture);
            }
            else
            {
                // Read from legacy_elastic_limit == true and tree_species == false
                assignMetaToTb("elastic_limit", tbElasticLimit, null);
                if (disableEmptyTextError && string.IsNullOrEmpty(tbElasticLimit.Text))
                    SetTextBoxError(tbElasticLimit, false);
            }
        }

        /// <summary>
        /// Null when there is no document. recalcResults shows no results unless this has a value.
        /// </summary>
        double? DragFactor => document?.ActualDragFactor;

        private void tbWind_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged) return;

                // In manual uniform entry mode the value is kept in the manual field as well. The
                // uniform field is always updated. skipUniformRefreshAll lets code that fills
                // several uniform boxes avoid a refresh after each one.
                if (ValidateDoubleInput(sender, out double val))
                {
                    if (IsUniformManualEntrySelected)
                        document.ManualUniformWindSpeed_MetersPerSecond = val;
                    document.UniformWindSpeed_MetersPerSecond = val;
                    if (!skipUniformRefreshAll)
                        refreshAll();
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
                if (ignoreTextChanged) return;

                // Same pattern as wind speed, applied to the crown area in square meters.
                if (ValidateDoubleInput(sender, out double val))
                {
                    if (IsUniformManualEntrySelected)
                        document.ManualUniformCrownArea_SquareMeters = val;
                    document.UniformCrownArea_SquareMeters = val;
                    if (!skipUniformRefreshAll)
                        refreshAll();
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
                if (ignoreTextChanged) return;

                // Same pattern as wind speed, applied to the crown center height in meters.
                if (ValidateDoubleInput(sender, out double val))
                {
                    if(IsUniformManualEntrySelected)
                        document.ManualUniformCrownCenterHeight_Meters = val;
                    document.UniformCrownCenterHeight_Meters = val;
                    if (!skipUniformRefreshAll)
                        refreshAll();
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
                if (ignoreTextChanged) return;
                // Like the drag factor, this is editable only without a tree species. The value
                // typed is in parts per thousand. For example, 1.5 is stored as
                // Ratio.FromPartsPerThousand(1.5).
                if (tbElasticLimit.ReadOnly || document?.TreeSpecies != null) return;

                if (ValidateDoubleInput(sender, out double val))
                {
                    // 1‰ equals to 1 point on PullingTest (e.g. 1500 points for failed elasto 1)
                    document.LegacyElasticLimit = Ratio.FromPartsPerThousand(val);
                }
                else
                {
                    // Unlike the drag factor box, no error mark is set here when the text is
                    // invalid. The legacy value is simply cleared.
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
            if (tbElasticLimit.ReadOnly || document?.TreeSpecies != null)
            {
                taxonomy2RecentListView_FindTreeSpeciesClicked(taxonomy2RecentListView, EventArgs.Empty);
            }
        }

        private void tbElasto1Height_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (ignoreTextChanged) return;

                ValidateDoubleInput(tbElasto1Height, out double val);
                // The height in meters is written to the document and the results are refreshed.
                document.Elasto1HeightM = val;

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
                if (ignoreTextChanged) return;

                ValidateDoubleInput(tbElasto2Height, out double val);
                // Second elasto height, handled the same way as the first.
                document.Elasto2HeightM = val;

                refreshAll();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void recalcResults(double fmaxNewton)
        {
            // Rope height, anchor level, anchor distance and a drag factor are all required. When
            // any is missing, the result labels are hidden.
            if (document == null || !document.ContainsKey("rope_height") || !document.ContainsKey("tree_anchor_level") ||
               !document.ContainsKey("tree_anchor_distance") || !DragFactor.HasValue)
            {
                SetResultLabelVisibility(false);
                return;
            }

            bool usesEN1991Biomech = false;
            // A missing uses_en1991_biomech key is treated as uniform mode. In that mode wind
            // speed, crown area and center height must also be present.
            if (document?.ContainsKey("uses_en1991_biomech") == true)
            {
                usesEN1991Biomech = document.GetBoolean("uses_en1991_biomech");
            }

            if (!usesEN1991Biomech)
            {
                if (!document.ContainsKey("wind_speed") ||
                !document.ContainsKey("crown_area") ||
                !document.ContainsKey("center_height"))
                {
                    SetResultLabelVisibility(false);
                    return;
                }
            }

            // Null when there is no biomech output or no EN1991 result yet.
            Torque? windMoment = lastBiomechOutput?.EN1991ImageResult?.TotalTorque;

            double RtL = document.GetDouble("rope_height");
            double TreeL = document.GetDouble("tree_anchor_level");
            double TreeD = document.GetDouble("tree_anchor_distance");

            // Alpha is the rope angle in radians, computed from rope height, anchor level and
            // anchor distance. M_max then combines F max with rope height and that angle.
            double Alpha = CalcUtil.Alpha(RtL, TreeL, TreeD);
            double M_max = CalcUtil.M_max(fmaxNewton, RtL, Alpha);

            double M_wind = 0;

            // In uniform mode the wind moment comes from the document's crown and wind values. In
            // EN1991 mode it is the torque of the last biomech result. If no result exists yet,
            // the wind moment stays 0.
            if (!usesEN1991Biomech)
            {
                double wind_speed = document.GetDouble("wind_speed");
                double crown_area = document.GetDouble("crown_area");
                double crown_center_height = document.GetDouble("center_height");

                M_wind = CalcUtil.M_wind(crown_area, wind_speed, DragFactor.Value, crown_center_height);
            }
            else if (usesEN1991Biomech && windMoment.HasValue)
            {
                M_wind = windMoment.Value.NewtonMeters;
            }


            // Alpha is shown in degrees with 2 decimals. Forces and moments are shown with none.
            lbAlphaValue.Text = NumberFormatter.Format(CalcUtil.RadToDeg(Alpha), 2);
            lbFmaxValue.Text = NumberFormatter.Format(fmaxNewton, 0);
            lbMmaxValue.Text = NumberFormatter.Format(M_max, 0);
            lbMwindValue.Text = NumberFormatter.Format(M_wind, 0);

            double sf = CalcUtil.SF(M_max, M_wind);
            // An infinite safety factor is shown as an empty label instead of a number.
            lbSFValue.Text = double.IsInfinity(sf) ? string.Empty : NumberFormatter.Format(sf, 2);

            SetResultLabelVisibility(true);
        }

        /// <summary>
        /// Shows or hides each value label together with its unit label. lbSFValue has no unit
        /// label.
        /// </summary>
        void SetResultLabelVisibility(bool visible)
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

        void DoSave(bool saveAs)
        {
            // Saving needs a project whose file is locked. Without one, the user gets a warning
            // and nothing is written.
            if (!HasOpenedProjectFile)
            {
                MessageBox.Show(this,
                    Translations.Get("unableToSaveProjectWithoutName_MsgBoxText", "Unable to save: no file has been opened."),
                    Translations.Get("Warning"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }


            string initial_fn = document?.FilePath;

            // A .pit path is replaced by the same folder and name with .pul, so tree.pit becomes
            // tree.pul. Both plain Save and Save As start from that path.
            if (Path.GetExtension(initial_fn)?.ToLowerInvariant() == ".pit")
            {
                // Saving .pit is not supported anymore.
                initial_fn = Path.Combine(Path.GetDirectoryName(initial_fn),
                    Path.GetFileNameWithoutExtension(initial_fn) + ".pul");
            }

            string selected_fn;
            if (saveAs)
            {
                var sfd = new SaveFileDialog
                {
                    Filter = FileDialogFilter, FilterIndex = 1,
                    FileName = Path.GetFileNameWithoutExtension(initial_fn),
                    InitialDirectory = Path.GetDirectoryName(initial_fn),
                };
                // Save As starts in the folder of the current file. Cancelling the dialog returns
                // without saving.
                if (ClosableFileDialog.ShowDialogAndDispose(sfd, ref lastSaveFileDialog, this, out selected_fn) != DialogResult.OK)
                {
                    return;
                }
            }
            else
            {
                selected_fn = initial_fn;
            }

            // On success, the title, the recent list and the upload queue are updated, in that
            // order.
            if (document.TrySaveTo(selected_fn, out var saveException))
            {
                UpdateFormTitle();
                Util.addToRecent(selected_fn); // pasisaugojam į recent sąrašą.
                ProjectUpload.UploadQueue.SaveToQueueIfNew(document);
            }
            else
            {
                // An OS-level IO error found anywhere in the exception chain is shown as a plain
                // message box. Any other failure goes to HandleException.
                var userFacingException = ZennorioUtils.FindFirstException<UserFacingIOException>(saveException);
                if (userFacingException != null)
                {
                    MessageBox.Show(this, userFacingException.OsErrorMessage,
                        Translations.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                HandleException(saveException);
            }
        }

        /// <summary>
        /// True only when a document exists and holds a locked file.
        /// </summary>
        private bool HasOpenedProjectFile => document?.HasLockedFile == true;

        private void btRecent_Click(object sender, EventArgs e)
        {
            try
            {
                // recent_files keeps the full paths in the same order as the file names bound to
                // lbRecent, so a list index selects the matching path.
                LoadRecentFiles(out recent_files, out var recentFileNames);

                lbRecent.DataSource = recentFileNames;
                gbRecent.Visible = true;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        static void LoadRecentFiles(out List<string> filePaths, out List<string> fileNames)
        {
            // The list is read from recent.json in the app data folder. Paths that no longer exist
            // are dropped, and each remaining path is shown by its file name alone.
            string fn = Path.Combine(Util.getAppdataDir(), @"recent.json");

            filePaths = Util.KeepExistingPaths(Util.loadListFromJson(fn));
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

        async void openSelectedRecent()
        {
            // -1 means nothing is selected. An index beyond recent_files is ignored.
            int ind = lbRecent.SelectedIndex;
            if (ind != -1)
            {
                if (recent_files.Count > ind)
                {
                    // A file missing at open time is reported, and the entry stays in the list.
                    if (!File.Exists(recent_files[ind]))
                    {
                        MessageBox.Show(string.Format(Translations.Get("msgDoesntExist", "File {0} doens't exists."), recent_files[ind]));
                        return;
                        // Tikrai neslėplinėti failo iš recent sąrašo? Tai tik pvz. tik ką sukūrus šiame kompiuteryje nurodyta
                        // versija, kai ji dar nėra pasiekiama iš tinklo diskų ar pan.
                    }

                    // Because this method is async void, the callers' try/catch only covers the
                    // code that runs before the first await that actually suspends.
                    await doOpenAsync(recent_files[ind], false);
                }
            }
        }

        private void btOpenRecent_Click(object sender, EventArgs e)
        {
            try
            {
                openSelectedRecent();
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
                // Hiding removes tpInclino2 if it is present. Showing inserts it right after
                // tpInclino when that page exists, at position 1, or first, at position 0, when it
                // does not.
                if (visible == false)
                {
                    if (tcResults.TabPages.Contains(tpInclino2)) tcResults.TabPages.Remove(tpInclino2);
                }
                else
                {
                    if (!tcResults.TabPages.Contains(tpInclino2))
                    {
                        int pos = (tcResults.TabPages.Contains(tpInclino)) ? 1 : 0;
                        tcResults.TabPages.Insert(pos, tpInclino2);
                    }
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
                // The elastic limit label's visibility also serves as the "elasto shown" flag read
                // by UpdateElastoHeightVisibility.
                lbElasticLimit.Visible = showElasto;
                tbElasticLimit.Visible = showElasto;

                if (!showElasto)
                {
                    if (tcResults.TabPages.Contains(tpElasto1))
                        tcResults.TabPages.Remove(tpElasto1);

                    if (tcResults.TabPages.Contains(tpElasto2))
                        tcResults.TabPages.Remove(tpElasto2);
                }
                else
                {
                    // Elasto1 is always present if elasto is shown.
                    if (!tcResults.TabPages.Contains(tpElasto1))
                        tcResults.TabPages.Add(tpElasto1);
                    // Both elasto pages are appended at the end of the tab strip, and only if they
                    // are not already present.
                    if (!tcResults.TabPages.Contains(tpElasto2))
                        tcResults.TabPages.Add(tpElasto2);
                }

                UpdateElastoHeightVisibility();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        void UpdateElastoHeightVisibility()
        {
            // The height boxes show only when elasto is shown and an elasto tab is selected.
            bool anyElasto = lbElasticLimit.Visible;
            bool onElastoTab = tcResults.SelectedTab == tpElasto1 || tcResults.SelectedTab == tpElasto2;
            bool visible = anyElasto && onElastoTab;
            lbElasto1Height.Visible = visible;
            lbElasto2Height.Visible = visible;
            tbElasto1Height.Visible = visible;
            tbElasto2Height.Visible = visible;
        }

        void SetElastoHeight(TextBox elastoHeightTextBox, double? heightM)
        {
            // Clears any error mark. A null height gives an empty box, and other heights are shown
            // with up to two decimals.
            SetTextBoxError(elastoHeightTextBox, false);
            elastoHeightTextBox.Text = heightM?.ToString("0.##", WinFormsUtils.NumberCulture);
        }

        private bool hasElastoData(ProjectFile doc)
        {
            try
            {
                // Only the first data item is checked for dlen.val1. A missing document, empty
                // data, or any exception while reading counts as no elasto data.
                return (float?)doc?.GetData()?.GetItem(0)?.GetPropertyValue("dlen")?.GetPropertyValue("val1") != null;
            }
            catch
            {
                return false;
            }
        }

        private bool hasInclinoData(ProjectFile doc, int inclinoNum)
        {
            if (inclinoNum != 1 && inclinoNum != 2) throw new ArgumentOutOfRangeException(nameof(inclinoNum));
            try
            {
                var field = inclinoNum == 1 ? "inclino" : "inclino2";
                // Every data item is scanned for the inclino field. Items that are not JSON
                // objects are skipped, and a null document scans an empty array and returns false.
                foreach (var item in doc?.GetData() ?? new Newtonsoft.Json.Linq.JArray())
                {
                    if ((item as Newtonsoft.Json.Linq.JObject)?.TryGetValue(field, out _) == true)
                        return true;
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
                // The height visibility is updated before the refresh. The filter group is only
                // shown on the inclino tabs, because filters do not apply to elasto data.
                UpdateElastoHeightVisibility();
                refreshAll();

                bool filtersenabled = tcResults.SelectedTab == tpInclino || tcResults.SelectedTab == tpInclino2;
                gbFilters.Visible = filtersenabled;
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
                if (ignoreTextChanged) return;

                TextBox tb = (TextBox)sender;
                // The project name is stored directly as typed, with no validation.
                document.Set("name", tb.Text, markAsChanged: true);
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
                openSelectedRecent();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        void InitializeDrawnBiomech()
        {
            // Unhandled exceptions from BiomechForm arrive as a tuple, and its four parts are
            // forwarded to HandleException.
            BiomechForm.UnhandledException += (details) => {
                HandleException(details.Item1, null, details.Item2, details.Item3, details.Item4);
            };

            var assembly = typeof(MainForm).Assembly;

            // Both menu buttons show only the same embedded menu icon. The EN1991 show button and
            // the delete item start disabled.
            uniformBiomechanicsMenuButton.Text = null; // Hide label.
            using (var stream = assembly.GetManifestResourceStream("PullingView.menu16.png"))
                uniformBiomechanicsMenuButton.Image = Image.FromStream(stream);

            en1991BiomechanicsMenuButton.Text = null; // Hide label.
            using (var stream = assembly.GetManifestResourceStream("PullingView.menu16.png"))
                en1991BiomechanicsMenuButton.Image = Image.FromStream(stream);

            showEN1991BiomechanicsButton.Enabled = false;
            deleteBiomechanicsMenuItem.Enabled = false;
        }

        private void biomechTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // A missing key means the user has not chosen a biomech mode yet. The choice is
                // stored, and marked as changed, when one already exists or when EN1991 is picked.
                // Landing on the uniform tab in a project without the key therefore leaves the
                // document untouched.
                bool isNewUserAction = !document.ContainsKey("uses_en1991_biomech");
                bool isEN1991Selected = IsEN1991BiomechTabShown;
                if (!isNewUserAction || isEN1991Selected)
                    document.Set("uses_en1991_biomech", isEN1991Selected, true);

                // For the uniform tab with manual entry, the boxes are refilled instead of
                // recalculating. The refresh afterwards runs in both cases.
                if (!isEN1991Selected && IsUniformManualEntrySelected)
                {
                    SetUniformBiomechTextBoxContents(false);
                }
                else
                {
                    TryRecalculateDrawnBiomech(isEN1991Selected, false);
                }

                refreshAll();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// This decides which biomech mode is active, and it is stored as uses_en1991_biomech.
        /// </summary>
        bool IsEN1991BiomechTabShown => biomechTabControl.SelectedTab == en1991BiomechTabPage;
    }
}
