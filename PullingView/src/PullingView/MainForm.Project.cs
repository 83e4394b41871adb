/*
 * Handles the project-file side of the main window: opening and locking files, prompting to save
 * on close and releasing resources after close. It turns the JSON samples of an open project into
 * force/inclination or force/elongation lists, median-filters them, lists them in the data text
 * box and draws a fitted curve on the graph. `document` is the shared state most members read, and
 * `HasOpenedProjectFile` decides whether its path and changes matter. Opening goes through
 * `TryLockFileForReading`, which reports each kind of failure to the user and returns false.
 */
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using Newtonsoft.Json.Linq;
using PullingCollect;
using PullingView.ProjectUpload;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZedGraph;
using static Util;

namespace PullingView
{
    public partial class MainForm : Form
    {
        // create new project document
        internal ProjectFile document = ProjectFile.CreateNew();

        // create file path hashset to check if a bug was reported 
        private readonly HashSet<string> fitErrorReportProjectPaths
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly TaskCompletionSource<object> hasMainFormLoadFinished =
            new TaskCompletionSource<object>();
        /// <summary>
        /// Gray (160,160,160) one-pixel pen, created once and kept for the form's lifetime instead
        /// of being built on every cell paint.
        /// </summary>
        private readonly Pen ResultsTableCellBorderPen =
            new Pen(Color.FromArgb(160, 160, 160), 1.0f);

        /// <summary>
        /// `Instance` is set before `InitializeComponent`, so the static reference already exists
        /// while the controls are being built. Unhandled-exception handlers are registered before
        /// the IPC receiver and sender are created, so those handlers are in place during IPC
        /// setup.
        /// </summary>
        public MainForm()
        {
            Instance = this;
            InitializeComponent();
            RegisterUnhandledExceptionHandlers();

            (viewerIpcReceiver, collectorIpcSender) = InitializeIPC();

            FLog.Debug("MainForm ctor.");
        }

        /// <summary>
        /// Reads `version.txt` from the folder of the executing assembly and trims it. If the file
        /// is absent, `versionText` keeps its current value, and `UpdateFormTitle` then adds no
        /// version suffix when that value is empty.
        /// </summary>
        internal void LoadVersionText()
        {
            string versionFilePath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "version.txt");

            if (File.Exists(versionFilePath))
                versionText = File.ReadAllText(versionFilePath).Trim();
        }

        /// <summary>
        /// If the user cancels the save prompt, setting `e.Cancel` keeps the window open. The
        /// window status is stored in the settings either way. Exceptions go to `HandleException`
        /// so they don't escape the closing event.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                ShowUnsavedChangesDialogIfNecessary(out var dialogCancelled);
                e.Cancel = dialogCancelled;

                AppSettings.PullingView_MainWindowStatus = EldaRia.WindowStatus.From(this);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Prompts only when a project is open and the document reports changes; a null document
        /// counts as unchanged. Yes saves through the Save button handler, No backs up the current
        /// project, and both let closing continue. Cancel, or dismissing the dialog, sets
        /// `dialogCancelled`.
        /// </summary>
        private void ShowUnsavedChangesDialogIfNecessary(out bool dialogCancelled)
        {
            // The null-conditional with `?? false` keeps a missing document from throwing here.
            bool hasChanges = HasOpenedProjectFile && (document?.HasChanged ?? false);

            if (!hasChanges)
            {
                dialogCancelled = false;
                return;
            }

            var result = MessageBox.Show(
                this,
                string.Format(
                    Translations.Get("saveProjectChanges_MsgBoxText"),
                    Path.GetFileNameWithoutExtension(document.FilePath)),
                Translations.Get("saveProjectChanges_MsgBoxTitle"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1);

            if (result == DialogResult.Yes)
            {
                // Runs the same path as clicking Save, so saving behaves the same as from the
                // toolbar.
                btSave_Click(btSave, EventArgs.Empty);
                dialogCancelled = false;
                return;
            }

            if (result == DialogResult.No)
            {
                BackupCurrentProject(true);
                dialogCancelled = false;
                return;
            }

            dialogCancelled = true;
        }

        /// <summary>
        /// Three separate try blocks, so a failure to release the file lock or stop the upload
        /// queue does not skip saving the settings.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                document?.CloseLockedFile();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to close project file!", ex);
            }

            try
            {
                UploadTask.Abort();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to stop queue!", ex);
            }

            try
            {
                AppSettings.TrySaveSettingsIfChanged(true);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the forces and inclinotests from Json-formatted data list. Based on the values in the list,
        /// the function determines if the data is fully rinstrum, Is203/Is204 or mixed.
        /// </summary>
        /// <param name="doc"> Project file which holds the measured data</param>
        /// <param name="inclino_key"> is either Is203 inclino values if raw values are used or a simple "inclino" key</param>
        private static List<ForceInclino> jsonToFiDataList(
            ProjectFile doc,
            string inclino_key,
            bool useManualForceTara)
        {
            // Stays empty unless the raw-inclino path below fills it, so the early exits that
            // return it yield an empty list.
            List<ForceInclino> fiList = new List<ForceInclino>();

            // Check for old integer force
            JArray docdata = doc.GetData();
            JArray normedRawData = ProjectFile.OldRinstrumForce_SignFix(docdata);

            // set variables to correctly convert raw value based on the magnitude
            PullingCollect.RinstrumUnits.Units forceType = doc.RinstrumForceUnit;

            // Old int value for touch panel.
            float fMul = forceType == PullingCollect.RinstrumUnits.Units.Autodetect
                ? ProjectFile.DetectFMUL(docdata, doc.ForceTara.GetValueOrDefault())
                : 1f;
            // The tare is read here but is subtracted only from raw-parsed forces and only when
            // `useManualForceTara` is set. Forces taken from `val` are used as stored.
            float forceTara = doc.ForceTara.GetValueOrDefault();

            // Raw samples are collected separately from float `val` samples because only raw
            // samples go through the median, averaging and zeroing steps below.
            List<(float ForceKg, float IncX, float IncY)> rawInclinoStuff = new List<(float, float, float)>();
            List<ForceInclino> floatInclinoStuff = new List<ForceInclino>();
            // NaN marks that no float inclination has been seen yet; the first one becomes the
            // zero reference.
            float initialIncYDeg = float.NaN;

            // Is there any changes in range (Raw Value xxx3, xxx4)
            bool anyRangeChangeFound = false;

            // A sample with no `force.val` is skipped entirely. A raw force that parses to NaN is
            // skipped too, so neither contributes an inclination.
            foreach (var f in normedRawData)
            {

                /*
                 *    See if there is 'value'. If it exists, lets move on.
                 *    Because if you accidentally disconnected the Rinstrum, there
                 *    are "force": {"raw": "abcde"} because there is no value written by the program.
                 *    We cannot use those. Program will otherwise crash if trying to convert to float
                 */
                var value = f?.GetPropertyValue("force")?.GetPropertyValue("val");
                if (value != null)
                {
                    float forcenum;
                    // is there a 'raw' value? if true then we're in rinstrum raw mode
                    var rawItem = f?.GetPropertyValue("force")?.GetPropertyValue("raw");
                    if (rawItem == null)
                        forcenum = (float)value;
                    else
                    {
                        // `fMul` is the autodetected multiplier when the unit is Autodetect and 1
                        // otherwise.
                        forcenum = parseRawForceValue(forceType, rawItem.ToString(), fMul);
                        if (float.IsNaN(forcenum))
                            continue;
                        if (useManualForceTara)
                            forcenum -= forceTara;
                    }

                    /*
                     * Find inclino values 
                     * this code is very similar to when we're propagating forcenum.
                     */
                    var inclinoRaw = f?.GetPropertyValue(inclino_key)?.GetPropertyValue("raw");
                    if (inclinoRaw == null)
                    {
                        var incYValue = f?.GetPropertyValue(inclino_key)?.GetPropertyValue("val");
                        if (incYValue != null)
                        {
                            // Float inclinations are made relative to the first one seen. For
                            // example, readings 1.2, 1.5, 1.1 become 0, 0.3, -0.1.
                            float incYDeg = (float)incYValue;
                            if (float.IsNaN(initialIncYDeg))
                                initialIncYDeg = incYDeg;
                            float yDeg = incYDeg - initialIncYDeg;
                            floatInclinoStuff.Add(new ForceInclino(forcenum, yDeg));
                        }
                    }
                    else if (parseRawInclino(f[inclino_key]["raw"].Value<string>(), out Tuple<float, float> incXY, out bool rangeChangedDetected))
                    {
                        // Raw samples keep both axes; the X and Y parts are combined into one
                        // magnitude only at the end.
                        rawInclinoStuff.Add((forcenum, incXY.Item1, incXY.Item2));
                        // One detected range change anywhere in the data is enough to force the
                        // moving-average branch below.
                        anyRangeChangeFound |= rangeChangedDetected;
                    }
                }
            }

            // Float samples are returned without filtering, and only when no raw sample was
            // parsed. If any raw sample exists, the float samples are discarded.
            if (rawInclinoStuff.Count == 0)
            {
                if (floatInclinoStuff.Count > 0)
                    return floatInclinoStuff;
            }
            
            // The three-point median needs at least three samples. With fewer raw samples
            // (including none), the result is empty.
            if (rawInclinoStuff.Count < 3)
            {
                return fiList.ToList();
            }

            // The three arrays stay index-aligned: element k of each comes from the same JSON
            // sample.
            float[] inclinoX = rawInclinoStuff.Select(t => t.IncX).ToArray();
            float[] inclinoY = rawInclinoStuff.Select(t => t.IncY).ToArray();
            float[] force = rawInclinoStuff.Select(t => t.ForceKg).ToArray(); // "force" is not filtered!

            // first, we limit the extreme inclino jumps (in every direction?)
            // should in theory also filter out any random bumped inclino ranges
            float[] inclinoXMedianFiltered = Enumerable.Range(1, inclinoX.Length-2).Select(i => GetMedian3(inclinoX[i-1], inclinoX[i], inclinoX[i + 1])).ToArray();
            // Each output is the median of one sample and its two neighbours, so n inputs give n-2
            // outputs and output i belongs to input i+1. For example, X = [0, 5, 1, 2] gives [1,
            // 2].
            float[] inclinoYMedianFiltered = Enumerable.Range(1, inclinoY.Length - 2).Select(i => GetMedian3(inclinoY[i - 1], inclinoY[i], inclinoY[i + 1])).ToArray();

            float[] inclinoXAveraged;
            float[] inclinoYAveraged;
            // The moving-average branch runs when the whole data array has more than 200 samples
            // (including samples without raw inclination) or a range change was found, and both
            // median arrays are longer than 20. Otherwise, the median values are used directly.
            float[] forcefrmd;
            // verify if inclinoX or inclinoY > 200 or Range has changed
            if (((normedRawData.Count() > 200) | anyRangeChangeFound) && (inclinoXMedianFiltered.Length > 20) && (inclinoYMedianFiltered.Length > 20))
            {   // If inclinoX, inclinoY and Force arrays are having more than 200 entries, then make the initial values to zero by considering the average of dataset
                // eg. X= X[i] - Average(X[0 - 20])
                inclinoXAveraged = Enumerable.Range(0, inclinoXMedianFiltered.Length - 20).Select(i => inclinoXMedianFiltered.Skip(i).Take(20).Average()).ToArray();
                // Element i is the mean of median values i through i+19, so m median values give
                // m-20 averages. For n = 300 raw samples: 298 medians, then 278 averages. Each
                // axis is then shifted so its first average is zero.
                inclinoYAveraged = Enumerable.Range(0, inclinoYMedianFiltered.Length - 20).Select(i => inclinoYMedianFiltered.Skip(i).Take(20).Average()).ToArray();
                // zero inclino values
                inclinoX = inclinoXAveraged.Select(inclinox => inclinox - inclinoXAveraged[0]).ToArray();
                inclinoY = inclinoYAveraged.Select(inclinoy => inclinoy - inclinoYAveraged[0]).ToArray();
                // and skip 21 first & last 20 force in inclino
                forcefrmd = force.Skip(20 + 1).Take(force.Length - 20 - 2).ToArray();
            }
            else
            {
                // zero inclino values
                inclinoX = inclinoXMedianFiltered.Select(inclinox => inclinox - inclinoXMedianFiltered[0]).ToArray();
                // Without averaging, each axis is zeroed against its first median value. The force
                // array is trimmed by one sample at each end, so force i+1 lines up with median i.
                inclinoY = inclinoYMedianFiltered.Select(inclinoy => inclinoy - inclinoYMedianFiltered[0]).ToArray();
                // skip first and last force value in inclino
                forcefrmd = force.Skip(1).Take(force.Length - 2).ToArray();

            }
            
            // In both branches the three arrays already have equal length (n-22 or n-2). The
            // minimum keeps every index in range even so.
            int minLength = new[] { inclinoX.Length, inclinoY.Length, forcefrmd.Length }.Min();

            foreach (var i in Enumerable.Range(0, minLength))
            {
                // The result is the planar magnitude of the two axes. For example, x = 3 and y = 4
                // give 5.
                fiList.Add(new ForceInclino(forcefrmd[i], (float)(Math.Sqrt(Math.Pow(inclinoX[i], 2) + Math.Pow(inclinoY[i], 2)))));
            }
            return fiList;
        }

        /// <summary>
        /// Get elasto1 or elasto2 data list by idx
        /// </summary>
        /// <param name="doc">an open project file instance</param>
        /// <param name="idx">1 = use elasto1 metadata, 2 = use elasto2 metadata</param>
        internal static List<ForceElasto> jsonToElastoDataList(ProjectFile doc, int idx)
        {
            // Any index other than 1 or 2 returns null rather than an empty list, so callers must
            // check for null.
            if (idx != 1 && idx != 2)
                return null;

            JArray docdata = doc.GetData();

            // Check for old integer force
            JArray normedRawData = ProjectFile.OldRinstrumForce_SignFix(docdata);

            // set variables to correctly convert raw value based on the magnitude
            PullingCollect.RinstrumUnits.Units forceType = doc.RinstrumForceUnit;

            // Old int value for touch panel.
            float fMul = forceType == PullingCollect.RinstrumUnits.Units.Autodetect
                ? ProjectFile.DetectFMUL(docdata, doc.ForceTara.GetValueOrDefault())
                : 1f;
            // Unlike the inclination path, the tare is always subtracted from raw-parsed forces
            // here. Forces taken from `val` are not adjusted.
            float forceTara = doc.ForceTara.GetValueOrDefault();

            List<ForceElasto> forceElastoList = new List<ForceElasto>();

            foreach (var f in normedRawData)
            {
                /*
                 * See if there is 'value'. If it exists, lets move on.
                 * Because if you accidentally disconnected the Rinstrum, there
                 * are "force": {"raw": "abcde"} because there is no value written by the program.
                 * We cannot use those. Program will otherwise crash if trying to convert to float
                 */
                var value = f?.GetPropertyValue("force")?.GetPropertyValue("val");
                if (value != null)
                {
                    // Picks `dlen.val1` or `dlen.val2` by index. A present key whose value is JSON
                    // null is rejected by the type check.
                    var value2 = f?.GetPropertyValue("dlen")?.GetPropertyValue("val" + idx);
                    if (value2 != null && value2.Type != JTokenType.Null)
                    {
                        float forcenum;

                        // is there a 'raw' value? if true then we're in rinstrum raw mode
                        var rawItem = f?.GetPropertyValue("force")?.GetPropertyValue("raw");

                        if (rawItem == null)
                            forcenum = (float)value;
                        else
                            forcenum = parseRawForceValue(forceType, rawItem.ToString(), fMul) - forceTara;

                        // Negative forces are dropped, so only tension after tare is kept.
                        if (forcenum >= 0 && !float.IsNaN(forcenum))
                            forceElastoList.Add(new ForceElasto(forcenum, (float)value2));
                    }
                }
            }

            // Three or fewer kept samples yield null. Otherwise, the filter below leaves at least
            // two items.
            if (forceElastoList.Count <= 3)
                return null;

            // The first and last items are dropped. An item is replaced by a neighbour only when
            // its force is more than 1000 away from the median force. For example, forces 10,
            // 5000, 12 make the middle item the one with force 12, elongation included.
            forceElastoList = Enumerable.Range(1, forceElastoList.Count - 2).Select(
                x => GetMedianFilteredItem(forceElastoList, e => e.ForceKg, x, 1000f)).ToList();

            return forceElastoList;
        }

        /// <summary>
        /// Returns the whole item whose key is the median of positions idx-1, idx and idx+1; idx
        /// must be between 1 and Count-2. The original item is kept unless its key differs from the
        /// median by more than `limit`.
        /// </summary>
        public static T GetMedianFilteredItem<T>(List<T> L, Func<T, float> f, int idx, float limit)
        {
            T GetMedian(T a, T p, T c)
            {
                float fa = f(a);
                float fp = f(p);
                float fc = f(c);
                // Ties pick the centre item. If any key is NaN, every comparison is false, so `p`
                // is returned and the original item stays.
                if (fa <= fp && fp <= fc || fa >= fp && fp >= fc) { return p; }
                if (fp <= fa && fa <= fc || fp >= fa && fa >= fc) { return a; }
                if (fa <= fc && fc <= fp || fa >= fc && fc >= fp) { return c; }
                return p;
            }
            T new_item = GetMedian(L[idx - 1], L[idx], L[idx + 1]);

            if (Math.Abs(f(L[idx]) - f(new_item)) > limit)
                return new_item;

            return L[idx];
        }

        private List<ForceInclino> FilterRawDoc(List<ForceInclino> unfilteredList, bool useAllFilters = false)
        {
            // Returns null for fewer than three items; the median step needs a neighbour on each
            // side.
            if (unfilteredList.Count < 3)
                return null;

            // The result is two items shorter than the input, because the median step cannot treat
            // the end points.
            List<ForceInclino> list = Enumerable.Range(1, unfilteredList.Count - 2).Select(
                idx =>
                    GetMedianFilteredItem(unfilteredList, e => e.ForceKg, idx, 1000f)).ToList();

            // The optional filters run in a fixed order: tare, then monotonic force, then
            // monotonic inclination. Each one is enabled by its checkbox or by `useAllFilters`.
            if (useAllFilters || ckFilterTareForce.Checked)
                list = FilterTaraForce(list);
            if (useAllFilters || ckFilterMonoF.Checked)
                list = FilterMonoF(list);

            if (useAllFilters || ckFilterMonoI.Checked)
                list = FilterMonoI(list);

            return list;
        }

        /// <summary>
        /// Samples the fit function at 101 evenly spaced forces from `fitStartAtForceN` to the last
        /// force in the list (in newtons). X is plotted in kilonewtons. For example, start 2000 N
        /// and last force 12000 N give points 2.0, 2.1, … 12.0 kN.
        /// </summary>
        public void drawFiCurve(List<ForceInclino> filtered_fi, double fmax_N, double fitStartAtForceN)
        {

            if (filtered_fi == null || filtered_fi.Count == 0)
                return;

            double a = fitStartAtForceN;
            double b = KgToN(filtered_fi.Last().ForceKg);

            PointPairList pplist = new PointPairList();

            for (int i = 0; i <= 100; i++)
            {
                var x = a + ((b - a) / 100.0) * i;
                pplist.Add(x / 1000, CalcUtil.CalcPhi(x, fmax_N, fitStartAtForceN));
            }

            LineItem myCurve = this.zedGraph.GraphPane.AddCurve("Function", pplist, Color.Crimson);
            myCurve.Line.Width = 2.0F;
            myCurve.Line.IsVisible = true;
            myCurve.Symbol.IsVisible = false;

            zedGraph.Invalidate();
            zedGraph.Update();
        }

        public void assignMetaToTb(string metaKey, TextBox tb, string altMetaKey = null)
        {
            double? value = null;

            // The primary key wins; the alternative key is read only when the primary key is
            // missing.
            if (this.document.ContainsKey(metaKey))
                value = this.document.GetDouble(metaKey);
            else if (!string.IsNullOrEmpty(altMetaKey) && this.document.ContainsKey(altMetaKey))
                value = this.document.GetDouble(altMetaKey);

            // Any earlier error marking is cleared before the value is shown, because a stored
            // value is treated as valid.
            SetTextBoxError(tb, false);

            if (!value.HasValue)
            {
                tb.Text = string.Empty;
            }
            else
            {
                var text = EldaRia.EN1991.NumberFormatter.Format((float)value.Value, 2);

                // Assigning only when the formatted text differs avoids raising `TextChanged` when
                // nothing changed.
                if (tb.Text != text)
                    tb.Text = text;
            }
        }

        /// <summary>
        /// Checks whether the first two bytes are 0x00 and 0x01. Any failure, including a file
        /// shorter than two bytes (the index check throws), is reported as not legacy.
        /// </summary>
        private bool isLegacyFile(FileLocker lockedFile)
        {
            try
            {
                byte[] bytes;
                using (var stream = lockedFile.SimulateOpen()) // is allowed to throw
                {
                    using (var reader = new BinaryReader(stream))
                    {
                        bytes = reader.ReadBytes(2);
                    }
                }

                return bytes[0] == 0 && bytes[1] == 1;
            }
            catch
            {
            }

            return false;
        }

        internal void documentToFields(ProjectFile document)
        {
            // The flag stays set while every field is filled from the document and is cleared
            // after the last one.
            ignoreTextChanged = true;

            // A document without `name` clears the box, so a previous project's name does not
            // remain.
            if (document.ContainsKey("name"))
                this.tbName.Text = document.GetString("name");
            else
                this.tbName.Clear();

            /////// Panel: Crane
            this.assignMetaToTb("rope_height", this.tbRopeHeight);

            this.assignMetaToTb("tree_anchor_level", this.tbAnchorTreeLevel);
            this.assignMetaToTb("tree_anchor_distance", this.tbAnchorTreeDistance);

            UpdateDragFactorTextBoxText(disableEmptyTextError: false);

            ///// Panel: Meteorology
            this.assignMetaToTb("wind_speed", this.tbWind);

            ///// Panel: Vanna
            this.assignMetaToTb("crown_area", this.tbCrownArea);
            this.assignMetaToTb("center_height", this.tbCrownCenterHeight);

            ///// Panel: Elastokierre
            this.UpdateElasticLimitTextBoxText(disableEmptyTextError: false);
            SetElastoHeight(tbElasto1Height, document.Elasto1HeightM);
            SetElastoHeight(tbElasto2Height, document.Elasto2HeightM);

            ignoreTextChanged = false;
        }

        /// <summary>
        /// Each line is placed in front of the earlier ones, so the list is shown in reverse order
        /// with the last sample at the top. Force is in newtons with no decimals, and inclination
        /// has three decimals.
        /// </summary>
        public void showFiDataList(List<ForceInclino> doc)
        {
            string forceValueSplitLineText = "";
            foreach (ForceInclino fi in doc)
            {
                string inclFmt = EldaRia.EN1991.NumberFormatter.Format(fi.InclinoDeg, 3);
                string forceNFmt = EldaRia.EN1991.NumberFormatter.Format(KgToN(fi.ForceKg), 0);
                forceValueSplitLineText = $"{forceNFmt,8}N {inclFmt,12}°\r\n" + forceValueSplitLineText;
            }
            tbData.Text = forceValueSplitLineText;
        }

        public void showElastoDataList(List<ForceElasto> elastoDataList)
        {   
            if (elastoDataList == null || (elastoDataList.Count == 0))
            {
                ClearDataTextBox();
                return;
            }
            string forceValueSplitLineText = "";

            // Sorts the caller's list in place by ascending force before it is listed.
            elastoDataList.Sort((x, y) => Math.Sign(x.ForceKg - y.ForceKg));

            foreach (ForceElasto er in elastoDataList)
            {
                string forceCompr_mmMFmt = EldaRia.EN1991.NumberFormatter.Format(er.ElastoPerMille, 3);
                string forceNFmt = EldaRia.EN1991.NumberFormatter.Format(KgToN(er.ForceKg), 0);
                forceValueSplitLineText += $"{forceNFmt,8}N {forceCompr_mmMFmt,12}\r\n";
            }
            tbData.Text = forceValueSplitLineText;
        }

        private void ClearDataTextBox()
        {
            tbData.Text = "";
        }

        public void UpdateFormTitle()
        {
            // The title is rebuilt from scratch each call: the translated name, then " v" plus the
            // version text if any, then " - " plus the project file name without extension.
            this.Text = Translations.Get("MainForm", "Zennorio Pulling-test Viewer");

            if (!String.IsNullOrEmpty(versionText))
                this.Text += " v" + versionText;

            if (HasOpenedProjectFile)
                this.Text += " - " + Path.GetFileNameWithoutExtension(document.FilePath);
        }

        /// <summary>
        /// The backing field holds -1 while undetermined, then 0 or 1. `CompareExchange(ref x, 0,
        /// 0)` is an atomic read that never changes the value.
        /// </summary>
        private static bool IsCloudFilesApiSupported
        {
            get
            {
                if (Interlocked.CompareExchange(ref _isCloudFilesApiSupported, 0, 0) == -1)
                {
                    bool isSupported = CloudFileHydratingForm.IsSupportedOS(out var os);

                    // Several threads may check the OS at once, but only the one that swaps -1 for
                    // the result logs it. The value stored first is kept.
                    if (Interlocked.CompareExchange(ref _isCloudFilesApiSupported, isSupported ? 1 : 0, -1) == -1)
                    {
                        if (!isSupported)
                        {
                            FLog.Debug($"Cloud Files API not supported (OS: {os})");
                        }
                    }
                }

                return Interlocked.CompareExchange(ref _isCloudFilesApiSupported, 0, 0) != 0;
            }
        }

        /// <summary>
        /// On success the file stays locked through `lockedFile`. On any failure the user is shown
        /// a message, `lockedFile` stays null and false is returned.
        /// </summary>
        private bool TryLockFileForReading(string filePath, out FileLocker lockedFile)
        {
            lockedFile = null;

            try
            {
                lockedFile = FileLocker.Lock(
                    filePath,
                    mode: FileMode.Open);

                return true;
            }
            catch (Exception ex) when (ZennorioUtils.FindFirstException<FileLocker.EmptyFileException>(ex) != null)
            {
                FLog.Error("Unable to open empty file!", ex);
                ShowOpeningEmptyProjectMessageBox();
            }
            catch (Exception ex) when (ZennorioUtils.FindFirstException<FileLocker.FileContainsOnlyZeroesException>(ex) != null)
            {
                FLog.Error("Unable to open file containing only zeroes!", ex);
                ShowOpeningProjectContainingOnlyZeroesMessageBox();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to lock file to be opened!", ex);
                OnFailedToOpenProjectFileDueToUnknownError(filePath, ex);
            }

            return false;
        }

        private void ShowOpeningEmptyProjectMessageBox()
        {
            MessageBox.Show(
                this,
                Translations.Get("OpeningEmptyFile_Message"),
                Translations.Get("Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        private void ShowOpeningProjectContainingOnlyZeroesMessageBox()
        {
            MessageBox.Show(
                this,
                Translations.Get("OpeningZeroedOutFile_Message"),
                Translations.Get("Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        /// <summary>
        /// An exception carrying an OS message is shown as that message with only a warning logged.
        /// Anything else shows the generic text with the path, and the file is attached to the
        /// error report.
        /// </summary>
        private void OnFailedToOpenProjectFileDueToUnknownError(string filePath, Exception exception)
        {
            var userFacingException = ZennorioUtils.FindFirstException<FileLocker.UserFacingIOException>(exception);

            if (userFacingException != null)
            {
                MessageBox.Show(
                    this,
                    userFacingException.OsErrorMessage,
                    Translations.Get("Error"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                FLog.Warn("Failed to open file (OS error): " + filePath);
                return;
            }

            string unableToOpenProjectTxt = Translations.Get("unableToOpenProjectFile_MsgBoxText");

            MessageBox.Show(
                this,
                unableToOpenProjectTxt + ":" + Environment.NewLine + filePath,
                Translations.Get("Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            HandleException(exception, errorReport =>
            {
                errorReport.TryAddFileToZipRoot(filePath);
            });
        }

        internal void CloseProjectFile()
        {
            CloseProjectFile(document);
        }

        /// <summary>
        /// Static and null-tolerant, so it can release any project. Failures are logged instead of
        /// thrown, so closing never blocks what follows.
        /// </summary>
        private static void CloseProjectFile(ProjectFile project)
        {
            try
            {
                project?.CloseLockedFile();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to close project file!", ex);
            }
        }

        /// <summary>
        /// `async void` event handler: the try/catch around the await routes failures from opening
        /// into `HandleException` instead of letting them escape the handler.
        /// </summary>
        private async void btnOpen_Click(object sender, EventArgs e)
        {
            try
            {
                if (ShowOpenProjectFileDialog(out var filePath) == DialogResult.OK)
                {
                    await doOpenAsync(filePath, false);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private DialogResult ShowOpenProjectFileDialog(out string filePath, string title = null)
        {
            var dialog = new OpenFileDialog
            {
                Filter = FileDialogFilter,
                FilterIndex = 1,
                Multiselect = false,
            };

            if (!String.IsNullOrEmpty(title))
                dialog.Title = title;

            // The dialog starts in the current project's folder when that folder still exists.
            // Failures while working out the path only log a warning, and the dialog opens anyway.
            if (!string.IsNullOrWhiteSpace(document?.FilePath))
            {
                // Try and open the dialog in the location of the current pulling test file
                try
                {
                    var path = Path.GetDirectoryName(document.FilePath);

                    if (Directory.Exists(path))
                    {
                        dialog.InitialDirectory = path;
                    }
                }
                catch (Exception ex)
                {
                    FLog.Warn("Failed to set open file dialog initial directory!", ex);
                }
            }

            // The helper shows the dialog, disposes it and returns the chosen path through
            // `filePath`.
            return ClosableFileDialog.ShowDialogAndDispose(dialog, ref lastOpenFileDialog, this, out filePath);
        }
    }
}
