using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using EldaRia.EN1991;
using PullingView.Clean;
using PullingView.Report;
using Zennorio.Log;
using Zennorio.Utils;

namespace PullingView
{
    partial class MainForm
    {
        /// <summary>
        /// File ▸ Save report: ReportForm picks the template and the target file, then the template
        /// is filled with the open project's inputs and results and written to the target.
        /// </summary>
        private void saveReportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ReportForm reportForm = null;
            FileLocker newReportFile = null;
            bool saved = false;
            try
            {
                reportForm = new ReportForm();
                var name = document.GetString("name");
                reportForm.InitialReportNameWithoutExt = string.IsNullOrEmpty(name)
                    ? Path.GetFileNameWithoutExtension(document.FilePath)
                    : Util.Filenameize(name);
                // The drawn biomechanics image is the photo with the shapes; it is partial while a shape is missing.
                if (!(lastBiomechOutput?.ImageSource?.Bytes is { Length: > 0 }))
                    reportForm.IndicateDrawnBiomechImageIsNotAvailable();
                else if (!lastBiomechOutput.AreAllShapesValid())
                    reportForm.IndicateDrawnBiomechImageIsPartial();

                if (reportForm.ShowDialog(this) != DialogResult.OK)
                    return;

                var reportData = CreateReportData(reportForm.AddPlotImages, reportForm.AddDrawnBiomechImage);
                reportForm.Template.BindModel("ds", reportData);
                // Rendered in memory first, so a failure leaves an existing report as it was.
                var report = new MemoryStream();
                reportForm.Template.Save(report);

                // ReportForm locked the target only if it existed already.
                var target = reportForm.LockedOutputFile
                    ?? (newReportFile = FileLocker.Lock(reportForm.OutputFilePath, FileMode.Create, simpleRollbackOnFail: true, simpleCommitOnSuccess: true));
                using (var stream = target.SimulateCreate())
                {
                    report.WriteTo(stream);
                }
                saved = true;
            }
            catch (Exception ex)
            {
                var ioEx = ZennorioUtils.FindFirstException<FileLocker.UserFacingIOException>(ex);
                if (ioEx != null)
                {
                    FLog.Debug("Failed to save report due to an OS error!", ex);
                    MessageBox.Show(this, ioEx.OsErrorMessage, Translations.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    HandleException(ex);
                }
            }
            finally
            {
                newReportFile?.Dispose(saved);
                if (reportForm != null)
                {
                    reportForm.LockedOutputFile?.Dispose(saved);
                    reportForm.LockedInputFile?.Dispose();
                    reportForm.Template?.Dispose();
                    reportForm.Dispose();
                }
            }
        }

        internal static string GetVisibleText(Control ctrl) => ctrl.Visible ? ctrl.Text : null;

        /// <summary>
        /// The inputs as the form shows them, and the results of each wind-load model for each
        /// inclinometer. The plot goes with the model the project uses.
        /// </summary>
        private ReportData CreateReportData(bool addPlotImages, bool addDrawnBiomechImage)
        {
            var fits = GetReportFits(addPlotImages);
            bool uniformSelected = !IsEN1991BiomechTabShown;
            bool manualSelected = IsUniformManualEntrySelected;

            Dictionary<DataSource, (TextValuePair[] Outputs, byte[] PlotImage)> Results(double? windMomentNm, bool isSelectedModel)
            {
                var results = new Dictionary<DataSource, (TextValuePair[] Outputs, byte[] PlotImage)>();
                foreach (var fit in fits)
                    results[fit.Key] = (GetReportOutputs(fit.Value.FMaxN, windMomentNm), isSelectedModel ? fit.Value.PlotImage : null);
                return results;
            }

            double? manualWind = document.ManualUniformWindSpeed_MetersPerSecond;
            double? manualArea = document.ManualUniformCrownArea_SquareMeters;
            double? manualHeight = document.ManualUniformCrownCenterHeight_Meters;
            double? photoWind = lastBiomechOutput?.GetUniformMaximalWind()?.MetersPerSecond;
            double? photoArea = lastBiomechOutput?.UniformImageResult?.TotalCrownArea.SquareMeters;
            double? photoHeight = lastBiomechOutput?.UniformImageResult?.CrownCenterHeight.Meters;
            var en1991Result = lastBiomechOutput?.EN1991ImageResult;

            var manual = new UniformManualOrPhotoData(
                Translations.Get("uniformBiomechComboBox_ManualEntry"),
                GetUniformReportInputs(manualWind, manualArea, manualHeight),
                Results(GetUniformWindMoment(manualWind, manualArea, manualHeight), uniformSelected && manualSelected));
            var photo = new UniformManualOrPhotoData(
                Translations.Get("uniformBiomechComboBox_PhotoBiomech"),
                GetUniformReportInputs(photoWind, photoArea, photoHeight),
                Results(GetUniformWindMoment(photoWind, photoArea, photoHeight), uniformSelected && !manualSelected));
            var en1991 = new EN1991Data(
                new[] {
                    new TextValuePair(en1991CrownAreaLabel.Text.TrimEnd(':'), en1991Result == null ? null : en1991CrownAreaValueLabel.Text),
                    new TextValuePair(en1991TorqueLabel.Text.TrimEnd(':'), en1991Result == null ? null : en1991TorqueValueLabel.Text),
                },
                Results(en1991Result?.TotalTorque.NewtonMeters, !uniformSelected));

            // The elasto heights are shown only on the elasto tabs; they belong to the report
            // whenever the project has elasto data, which the elastic limit box shows.
            bool hasElasto = GetVisibleText(tbElasticLimit) != null;
            return new ReportData(
                Name: new TextValuePair(lbName.Text, tbName.Text),
                Species: new TextValuePair(lbSpecies.Text, document.TreeSpecies?.GetDisplayName(Translations.CurrentLanguage)),
                RopeHeight: new TextValuePair(lbRope.Text, tbRopeHeight.Text),
                AnchorTreeLevelDifference: new TextValuePair(lbAnchTreeLevel.Text, tbAnchorTreeLevel.Text),
                AnchorTreeDistance: new TextValuePair(lbAnchTreeDist.Text, tbAnchorTreeDistance.Text),
                DragFactor: new TextValuePair(lbDrag.Text, tbDrag.Text),
                ElasticLimit: new TextValuePair(lbElasticLimit.Text, GetVisibleText(tbElasticLimit)),
                Elasto1Height: new TextValuePair(lbElasto1Height.Text, hasElasto ? tbElasto1Height.Text : null),
                Elasto2Height: new TextValuePair(lbElasto2Height.Text, hasElasto ? tbElasto2Height.Text : null),
                UniformSelected: uniformSelected,
                SelectedDataSource: tcResults.SelectedTab == tpInclino2 ? DataSource.Inclino2 : DataSource.Inclino1,
                Uniform: new UniformData(classicBiomechTabPage.Text, manual, photo, manualSelected),
                EN1991: en1991,
                DrawnBiomechImage: addDrawnBiomechImage ? ExportDrawnBiomechImage() : null);
        }

        /// <summary>
        /// Only called when the photo is there: otherwise ReportForm hides and unchecks the image option.
        /// </summary>
        private byte[] ExportDrawnBiomechImage()
        {
            var jpeg = new MemoryStream();
            EldaRia.BiomechForm.ExportDrawnImage(jpeg, lastBiomechOutput);
            return jpeg.ToArray();
        }

        /// <summary>
        /// F_max of each inclinometer as its result tab shows it (after the filters), with the
        /// plot. A tab that is not there or gives no fit has no entry. The shown tab is restored.
        /// </summary>
        private Dictionary<DataSource, (double FMaxN, byte[] PlotImage)> GetReportFits(bool addPlotImages)
        {
            var fits = new Dictionary<DataSource, (double FMaxN, byte[] PlotImage)>();
            var shownTab = tcResults.SelectedTab;
            try
            {
                foreach (DataSource ds in Enum.GetValues(typeof(DataSource)))
                {
                    LastFitResult = null;
                    var tabBefore = tcResults.SelectedTab;
                    if (!SelectInclinoTab((int)ds + 1))
                        continue;
                    // Selecting another tab refreshes the view (tcResults_SelectedIndexChanged); the tab already shown is not refreshed.
                    if (tcResults.SelectedTab == tabBefore)
                        refreshAll();
                    if (LastFitResult == null)
                        continue;

                    byte[] plotImage = null;
                    if (addPlotImages)
                    {
                        GetCurrentPlotDimensions_CallFromUI(out var widthPx, out var heightPx);
                        using (var stream = new MemoryStream())
                        {
                            if (TryExportCurrentPlotTo_CallFromUI(stream, widthPx, heightPx, 96))
                                plotImage = stream.ToArray();
                        }
                    }
                    fits[ds] = (LastFitResult.FMaxN, plotImage);
                }
            }
            finally
            {
                // Refreshes the view unless it is the tab the loop showed last.
                tcResults.SelectedTab = shownTab;
            }
            return fits;
        }

        /// <summary>
        /// The results as recalcResults shows them, for one wind moment. None without a fit, a
        /// wind moment or the geometry.
        /// </summary>
        private TextValuePair[] GetReportOutputs(double fmaxNewton, double? windMomentNm)
        {
            if (double.IsNaN(fmaxNewton) || windMomentNm == null || !DragFactor.HasValue || !document.ContainsKey("rope_height")
                || !document.ContainsKey("tree_anchor_level") || !document.ContainsKey("tree_anchor_distance"))
                return Array.Empty<TextValuePair>();

            double RtL = document.GetDouble("rope_height");
            double Alpha = CalcUtil.Alpha(RtL, document.GetDouble("tree_anchor_level"), document.GetDouble("tree_anchor_distance"));
            double M_max = CalcUtil.M_max(fmaxNewton, RtL, Alpha);
            double sf = CalcUtil.SF(M_max, windMomentNm.Value);
            return new[] {
                new TextValuePair(lbAlpha.Text, NumberFormatter.Format(CalcUtil.RadToDeg(Alpha), 2) + " " + lbAlphaUnit.Text),
                new TextValuePair(lbFmax.Text, NumberFormatter.Format(fmaxNewton, 0) + " " + lbFmaxUnit.Text),
                new TextValuePair(lbMmax.Text, NumberFormatter.Format(M_max, 0) + " " + lbMmaxUnit.Text),
                new TextValuePair(lbMwind.Text, NumberFormatter.Format(windMomentNm.Value, 0) + " " + lbMwindUnit.Text),
                new TextValuePair(lbSF.Text, double.IsInfinity(sf) ? string.Empty : NumberFormatter.Format(sf, 2)),
            };
        }

        private double? GetUniformWindMoment(double? windSpeed, double? crownArea, double? crownCenterHeight)
            => windSpeed.HasValue && crownArea.HasValue && crownCenterHeight.HasValue && DragFactor.HasValue
                ? CalcUtil.M_wind(crownArea.Value, windSpeed.Value, DragFactor.Value, crownCenterHeight.Value)
                : null;

        private TextValuePair[] GetUniformReportInputs(double? windSpeed, double? crownArea, double? crownCenterHeight)
        {
            static string Format(double? value) => value.HasValue ? NumberFormatter.Format(value.Value, 2) : null;
            return new[] {
                new TextValuePair(lbWind.Text, Format(windSpeed)),
                new TextValuePair(lbCrownArea.Text, Format(crownArea)),
                new TextValuePair(lbCrownCenter.Text, Format(crownCenterHeight)),
            };
        }
    }
}
