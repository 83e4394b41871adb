/*
 * Turns the open project's JSON samples into force–inclination and force–elongation lists, filters
 * them, and shows them as text and as a fitted curve. It also opens project files and handles the
 * form's load and close. On load, a project path passed on the command line may be redirected
 * through reverse-linkage info before doOpenAsync is called. doOpenAsync locks the file, reads it
 * as legacy or JSON into the shared `document` field, then fills the UI from it. Closing asks
 * about unsaved changes, then releases the file lock, aborts the upload task and saves settings.
 */
using EldaRia;
using System;
using System.Collections.Generic;
using System.Drawing;
using ZedGraph;
using System.IO;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Reflection;
using Microsoft.Data.Sqlite;
using XDMessaging.Lite;
using System.Net.NetworkInformation;
using PullingView;
using PullingView.ProjectUpload;
using Zennorio.Utils;
using Zennorio.Log;
using System.Runtime.CompilerServices;
using PullingView.EN1991;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using EldaRia.EN1991;
using Zennorio.Taxonomy2;
using PullingCollect;
using Zennorio.Threading;

namespace PullingView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Starts as an empty new project; doOpenAsync replaces it with the loaded file, and
        /// MainForm_FormClosed releases its file lock.
        /// </summary>
        internal ProjectFile document = ProjectFile.CreateNew();

        /// <summary>
        /// Compares paths ignoring letter case, so two paths that differ only in case count as one
        /// entry.
        /// </summary>
        private readonly HashSet<string> fitErrorReportProjectPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly TaskCompletionSource<object> hasMainFormLoadFinished = new TaskCompletionSource<object>();
        private readonly Pen ResultsTableCellBorderPen = new Pen(Color.FromArgb(160, 160, 160), 1);

        #region Static methods

        /// <summary>
        /// Builds force/tilt pairs for one inclinometer key. Each sample's force comes from its
        /// "raw" string (parsed with unit and fmul; tare subtracted only when useManualForceTara)
        /// or, in old files, from "val" as is. With only "val" inclination, values are offset from
        /// the first one and returned unfiltered. With "raw", X/Y are median-filtered, optionally
        /// moving-averaged, zeroed to their first value and combined into one magnitude. Fewer than
        /// 3 raw samples gives an empty list.
        /// </summary>
        static List<ForceInclino> jsonToFiDataList(ProjectFile doc, string inclino_key, bool useManualForceTara)
        {
            List<ForceInclino> forceInclinoList = new List<ForceInclino>();

            var originalDataArray = doc.GetData();
            // DetectFMUL below is given the uncorrected array, while the loop iterates the
            // sign-fixed copy.
            var signFixedDataArray = ProjectFile.OldRinstrumForce_SignFix(originalDataArray);

            RinstrumUnits.Units rinstrumForceUnit = doc.RinstrumForceUnit;
            // The multiplier is only detected for gram readings; every other unit uses 1.
            float fmul = rinstrumForceUnit == RinstrumUnits.Units.Grams ? ProjectFile.DetectFMUL(originalDataArray, doc.ForceTara ?? 0.0f) : 1.0f;
            float rinstrum_tara = doc.ForceTara ?? 0.0f;
            // Holds (force, raw X, raw Y) per sample for the filtered path.
            List<(float, float, float)> device_tmp = new List<(float, float, float)>();
            List<ForceInclino> device_bypass_tmp = new List<ForceInclino>();
            // NaN marks that no "val" inclination has been seen yet; the first one seen becomes
            // the zero reference.
            float inclino0Val = float.NaN;
            bool hasToUseDeviceReconstructedInclino = false;

            foreach (JToken item in signFixedDataArray)
            {
                JToken forceValProp = item?.GetPropertyValue("force")?.GetPropertyValue("val");
                // Samples without a force "val" are skipped entirely, even if they carry a "raw"
                // force.
                if (forceValProp == null)
                    continue;
                float forceKg;

                JToken forceRawProp = item?.GetPropertyValue("force")?.GetPropertyValue("raw");
                if (forceRawProp == null)
                {
                    forceKg = (float)forceValProp; //old style
                }
                else
                {
                    forceKg = parseRawForceValue(rinstrumForceUnit, forceRawProp.ToString(), fmul);
                    // An unparseable raw force comes back as NaN and the whole sample is dropped.
                    if (float.IsNaN(forceKg))
                        continue;
                    if (useManualForceTara)
                        forceKg -= rinstrum_tara;
                }

                // Samples with neither "raw" nor "val" under the inclino key add nothing.
                JToken inclinoRawProp = item?.GetPropertyValue(inclino_key)?.GetPropertyValue("raw");
                if (inclinoRawProp == null)
                {
                    JToken inclinoProp = item?.GetPropertyValue(inclino_key)?.GetPropertyValue("val");
                    if (inclinoProp != null)
                    {
                        float inclinovalue = (float)inclinoProp;
                        // Example: vals 1.2, 1.5, 1.1 become 0, 0.3, -0.1.
                        if (float.IsNaN(inclino0Val))
                            inclino0Val = inclinovalue;
                        float bypass_inclino = inclinovalue - inclino0Val;
                        device_bypass_tmp.Add(new ForceInclino(forceKg, bypass_inclino));
                    }
                }
                else
                {
                    string inclino_raw_str = item[inclino_key]["raw"].Value<string>();
                    if (parseRawInclino(inclino_raw_str, out Tuple<float, float> inclinoRawValues, out bool usedDeviceReconstructedInclino))
                    {
                        device_tmp.Add((forceKg, inclinoRawValues.Item1, inclinoRawValues.Item2));
                        // Once any sample needed device reconstruction the flag stays set, which
                        // later forces averaging.
                        hasToUseDeviceReconstructedInclino |= usedDeviceReconstructedInclino;
                    }
                }
            }

            // The "val" list is used only when no sample had a raw inclination; if any raw sample
            // exists, the "val" samples are ignored.
            if (device_tmp.Count == 0 && device_bypass_tmp.Count > 0)
                return device_bypass_tmp;

            // The 3-point median below needs at least one neighbour on each side.
            if (device_tmp.Count < 3)
                return forceInclinoList.ToList();

            float[] inclinoX = device_tmp.Select(t => t.Item2).ToArray();
            float[] inclinoY = device_tmp.Select(t => t.Item3).ToArray();
            float[] force = device_tmp.Select(t => t.Item1).ToArray();
            // The median drops the first and last sample, so N inputs give N-2 filtered values.
            float[] inclinoXMedianFiltered = Enumerable.Range(1, inclinoX.Length - 2).Select(i => GetMedian3(inclinoX[i - 1], inclinoX[i], inclinoX[i + 1])).ToArray();
            float[] inclinoYMedianFiltered = Enumerable.Range(1, inclinoY.Length - 2).Select(i => GetMedian3(inclinoY[i - 1], inclinoY[i], inclinoY[i + 1])).ToArray();

            float[] inclinoAnal_x, inclinoAnal_y, inclinoAnal_force;

            // The 200 threshold counts every entry in the data array, including those skipped
            // above.
            if (((signFixedDataArray.Count() > 200) || hasToUseDeviceReconstructedInclino) && inclinoXMedianFiltered.Length > 20 && inclinoYMedianFiltered.Length > 20)
            {
                //perform averaging only if there are more than 200 samples (otherwise we don't want to filter anything)
                float[] inclinoXAveraged = Enumerable.Range(0, inclinoXMedianFiltered.Length - 20).Select(i => inclinoXMedianFiltered.Skip(i).Take(20).Average()).ToArray();
                float[] inclinoYAveraged = Enumerable.Range(0, inclinoYMedianFiltered.Length - 20).Select(i => inclinoYMedianFiltered.Skip(i).Take(20).Average()).ToArray();
                inclinoAnal_x = inclinoXAveraged.Select(inclinox => inclinox - inclinoXAveraged[0]).ToArray();
                inclinoAnal_y = inclinoYAveraged.Select(inclinoy => inclinoy - inclinoYAveraged[0]).ToArray();
                // Keeps force samples 21 up to 21+(N-23), i.e. N-22 values, to match the averaged
                // length. For N=250 that is samples 21..248.
                inclinoAnal_force = force.Skip(21).Take(force.Length - 20 - 2).ToArray();
            }
            else
            {
                inclinoAnal_x = inclinoXMedianFiltered.Select(inclinox => inclinox - inclinoXMedianFiltered[0]).ToArray();
                inclinoAnal_y = inclinoYMedianFiltered.Select(inclinoy => inclinoy - inclinoYMedianFiltered[0]).ToArray();
                // Keeps samples 1..N-2, the centres of the median windows.
                inclinoAnal_force = force.Skip(1).Take(force.Length - 2).ToArray();
            }

            // Pairs are cut to the shortest array, so no index can run past any of the three.
            int min = new int[] { inclinoAnal_x.Length, inclinoAnal_y.Length, inclinoAnal_force.Length }.Min();
            foreach (int idx in Enumerable.Range(0, min))
            {
                // Tilt magnitude from the two axes; e.g. X=3°, Y=4° gives 5°.
                forceInclinoList.Add(new ForceInclino(inclinoAnal_force[idx], (float)Math.Sqrt(Math.Pow(inclinoAnal_x[idx], 2) + Math.Pow(inclinoAnal_y[idx], 2))));
            }
            return forceInclinoList;
        }

        /// <summary>
        /// Builds force/elongation pairs for elastometer 1 or 2 from "dlen"/"val1" or "val2". Any
        /// other idx returns null. Samples missing the key or holding JSON null are skipped. The
        /// result is returned only when more than 3 pairs survive, otherwise null.
        /// </summary>
        internal static List<ForceElasto> jsonToElastoDataList(ProjectFile doc, int idx)
        {
            if (idx != 1 && idx != 2)
                return null;
            var originalDataArray = doc.GetData();
            var signFixedDataArray = ProjectFile.OldRinstrumForce_SignFix(originalDataArray);

            RinstrumUnits.Units rinstrumForceUnit = doc.RinstrumForceUnit;
            float fmul = rinstrumForceUnit == RinstrumUnits.Units.Grams ? ProjectFile.DetectFMUL(originalDataArray, doc.ForceTara ?? 0.0f) : 1.0f;
            float rinstrum_tara = doc.ForceTara ?? 0.0f;
            List<ForceElasto> forceElastoList = new List<ForceElasto>();

            foreach (JToken item in signFixedDataArray)
            {
                JToken forceValProp = item?.GetPropertyValue("force")?.GetPropertyValue("val");
                if (forceValProp == null)
                    continue;
                JToken elastoProp = item?.GetPropertyValue("dlen")?.GetPropertyValue("val" + idx);
                if (elastoProp == null)
                    continue;
                // A present property whose JSON value is null is a different case from a missing
                // one, so both checks are needed.
                if (elastoProp.Type == JTokenType.Null)
                    continue;

                JToken forceRawProp = item?.GetPropertyValue("force")?.GetPropertyValue("raw");
                // Unlike jsonToFiDataList, the tare is always subtracted on the raw path. A NaN
                // parse stays NaN after subtraction.
                float forceKg = forceRawProp == null ? (float)forceValProp : parseRawForceValue(rinstrumForceUnit, forceRawProp.ToString(), fmul) - rinstrum_tara;

                // Negative forces and NaN are dropped. Since NaN >= 0 is false, the first test
                // already rejects NaN.
                if (forceKg >= 0.0 && !float.IsNaN(forceKg))
                    forceElastoList.Add(new ForceElasto(forceKg, (float)elastoProp));
            }

            if (forceElastoList.Count <= 3)
                return null;

            // Median filter keyed on force with a 1000 kg limit; it removes the first and last
            // pair. Example: forces 10, 5000, 12 become one pair, the whole pair with force 12,
            // because 5000 is more than 1000 away from the median.
            forceElastoList = Enumerable.Range(1, forceElastoList.Count - 2)
                .Select(y =>
                {
                    return GetMedianFilteredItem(forceElastoList, e => e.ForceKg, y, 1000);
                })
                .ToList();

            return forceElastoList;
        }

        #endregion

        #region initialization
        /// <summary>
        /// Instance is set before InitializeComponent, so it is available while the controls are
        /// being created.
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
        /// version.txt is looked up next to the executing assembly; if it is missing, versionText
        /// keeps its previous value.
        /// </summary>
        internal void LoadVersionText()
        {
            var s = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "version.txt");
            if (File.Exists(s))
                versionText = File.ReadAllText(s).Trim();
        }

        /// <summary>
        /// Declared async void, so every exception is caught here and passed to HandleException
        /// instead of escaping the event.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                await OnMainFormLoad();

                if (!string.IsNullOrEmpty(outerFilterType))
                    ckFilterTareForce.Checked = false;

                AppSettings.PullingView_MainWindowStatus?.ApplyTo(this);


                // The first argument after the executable path, if any, is treated as the file to
                // open.
                var cmdLineFilename = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault();
                try
                {
                    // Only .fpview and .fserial arguments are handled; anything else leaves the
                    // viewer empty.
                    if (cmdLineFilename?.EndsWith(".fpview", StringComparison.OrdinalIgnoreCase) == true || (cmdLineFilename?.EndsWith(".fserial", StringComparison.OrdinalIgnoreCase) == true))
                    {
                        btCloseRecent_Click(btCloseRecent, EventArgs.Empty);
                        try
                        {
                            // If the file can be locked and its linkage says PullingView reported
                            // something else, the viewer path from the linkage is opened instead.
                            // Linkage versions below 2 also set the QR flag.
                            var dummyResult = FileLocker.Lock(cmdLineFilename, FileMode.Open, true, true, false, true);
                            ReverseLinkageInfo linkage = TryReadReverseLinkageInfo(dummyResult);
                            if (linkage != null && linkage.QRFileReported == FileForQRCodePresentState.SomethingElseReportedByPullingView)
                            {
                                if (linkage.Version < 2)
                                    outerShowQRFlag = true;
                                cmdLineFilename = linkage.ViewerPath;
                            }
                            dummyResult.ReleaseLock();
                        }
                        catch (Exception ex)
                        {
                            // Fallback when locking or reading fails: the argument is validated
                            // together with the input file it refers to. Invalid files show an
                            // error and stop; the finally block below still runs.
                            var cmdLineFilenameRinFromFpview = ProjectFile.GetInputFilePath(cmdLineFilename);

                            ValueTuple<bool, string, string> checkFpviewRes = ProjectFile.IsFpviewValid(cmdLineFilename, cmdLineFilenameRinFromFpview);
                            if (!checkFpviewRes.Item1)
                            {
                                MessageBox.Show(this, checkFpviewRes.Item2, checkFpviewRes.Item3, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                FLog.Error("invalid project file", ex);
                                return;
                            }

                            // Same directory and base name, .fpview extension; e.g. D:\t\a.fserial
                            // becomes D:\t\a.fpview.
                            cmdLineFilename = Path.Combine(Path.GetDirectoryName(cmdLineFilename), Path.GetFileNameWithoutExtension(cmdLineFilename) + ".fpview");

                            // The linkage is read without locking the input file. If that fails,
                            // the path is cleared and nothing is opened.
                            var (res, linkage) = TryGetReverseLinkageWithoutLockingInputFile(cmdLineFilenameRinFromFpview);
                            if (!res)
                            {
                                cmdLineFilename = null;
                            }
                            else if (linkage.QRFileReported == FileForQRCodePresentState.SomethingElseReportedByPullingView)
                            {
                                if (linkage.Version < 2)
                                    outerShowQRFlag = true;
                                cmdLineFilename = linkage.ViewerPath;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(cmdLineFilename))
                            await doOpenAsync(cmdLineFilename, true);

                        if (HasOpenedProjectFile)
                        {
                            // doOpenAsync resets all three filters to checked; these lines then
                            // apply the ProjectFile filter flags.
                            ckFilterTareForce.Checked = ProjectFile.FilterTareForce;
                            ckFilterMonoF.Checked = ProjectFile.FilterMonoF;
                            ckFilterMonoI.Checked = ProjectFile.FilterMonoI;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the block, including the early return after an
                    // invalid file.
                    inditcateTestCollectorConnected();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
        #endregion

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try 
            {
                // A Cancel answer cancels closing. The window status below is stored even when
                // closing is cancelled.
                ShowUnsavedChangesDialogIfNecessary(out bool dialogCancelled);
                e.Cancel = dialogCancelled;
                AppSettings.PullingView_MainWindowStatus = WindowStatus.From(this);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Asks only when a project is open and changed; `is true` also treats a null document as
        /// unchanged. Yes saves the project, No backs it up with true, and Cancel sets
        /// dialogCancelled.
        /// </summary>
        private void ShowUnsavedChangesDialogIfNecessary(out bool dialogCancelled)
        {
            if (!(HasOpenedProjectFile && document?.HasChanged is true))
            {
                dialogCancelled = false;
                return;
            }
            var result = MessageBox.Show(this, string.Format(Translations.Get("saveProjectChanges_MsgBoxText"),
                Path.GetFileNameWithoutExtension(document.FilePath)),
                Translations.Get("saveProjectChanges_MsgBoxTitle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1);

            if (result == DialogResult.Yes)
            {
                btSave_Click(btSave, EventArgs.Empty);
                dialogCancelled = false;
            }
            else if (result == DialogResult.No)
            {
                BackupCurrentProject(true);
                dialogCancelled = false;
            }
            else
            {
                dialogCancelled = true;
            }
        }

        /// <summary>
        /// Three separate try blocks, so a failure in one step does not skip the others. The first
        /// two only log; a settings failure goes to HandleException.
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

        #region data filtration
        /// <summary>
        /// idx must have a valid neighbour on each side. The local GetMedian returns the item whose
        /// key is the median of the three, checking the centre first so ties keep it. The centre is
        /// replaced by that item only when their keys differ by more than limit. Any NaN key fails
        /// every comparison, so the centre is kept.
        /// </summary>
        public static T GetMedianFilteredItem<T>(List<T> L, Func<T, float> f, int idx, float limit)
        {
            T GetMedian(T a, T p, T c)
            {
                var fa = f(a);
                var fp = f(p);
                var fc = f(c);
                if ((fa <= fp && fp <= fc) || (fa >= fp && fp >= fc)) return p;
                if ((fp <= fa && fa <= fc) || (fp >= fa && fa >= fc)) return a;
                if ((fa <= fc && fc <= fp) || (fa >= fc && fc >= fp)) return c;
                return p;
            }
            T filtered = GetMedian(L[idx - 1], L[idx], L[idx + 1]);
            if (Math.Abs(f(L[idx]) - f(filtered)) > limit)
                return filtered;
            return L[idx];
        }

        /// <summary>
        /// Applies selected filters (consecutive duplicates, median etc.) on measured data
        /// </summary>
        /// <param name="unfilteredList"></param>
        /// <returns></returns>
        List<ForceInclino> FilterRawDoc(List<ForceInclino> unfilteredList, bool useAllFilters = false)
        {
            // Returns null, not an empty list, for fewer than 3 points. The median step drops the
            // first and last point; the remaining filters then run in a fixed order: tare,
            // monotonic force, monotonic inclination.
            if (unfilteredList.Count < 3)
                return null;
            List<ForceInclino> filtered = Enumerable.Range(1, unfilteredList.Count - 2).Select(idx =>
            {
                return GetMedianFilteredItem(unfilteredList, e => e.ForceKg, idx, 1000);
            }).ToList<ForceInclino>();

            if (useAllFilters || ckFilterTareForce.Checked)
                filtered = FilterTaraForce(filtered);
            if (useAllFilters || ckFilterMonoF.Checked)
                filtered = FilterMonoF(filtered);
            if (useAllFilters || ckFilterMonoI.Checked)
                filtered = FilterMonoI(filtered);
            return filtered;
        }
        #endregion

        #region plotting

        // Draw calculated phi - F curve
        public void drawFiCurve(List<ForceInclino> filtered_fi, double fmax_N, double fitStartAtForceN)
        {
            if (filtered_fi == null || filtered_fi.Count == 0)
                return;
            var lowerFit = fitStartAtForceN;
            var upperFit = Util.KgToN(filtered_fi.Last().ForceKg);

            PointPairList fc_pairs = new PointPairList();
            foreach(var i in Enumerable.Range(0,101))
            {
                var x = lowerFit + ((upperFit - lowerFit) / 100.0) * i;
                fc_pairs.Add(x / 1000.0, CalcUtil.CalcPhi(x, fmax_N, fitStartAtForceN));
            }
            LineItem li_fc = zedGraph.GraphPane.AddCurve("Function", fc_pairs, Color.Crimson);
            li_fc.Line.Width = 2;
            li_fc.Line.IsVisible = true;
            li_fc.Symbol.IsVisible = false;
            // Invalidate marks the graph dirty and Update repaints it immediately.
            zedGraph.Invalidate();
            zedGraph.Update();
        }

#endregion

        #region file & project management
        /// <summary>
        /// Falls back to altMetaKey only when metaKey is absent. The error mark is cleared first,
        /// and a missing value empties the box. The value is shown with 2 decimals and assigned
        /// only if the text differs.
        /// </summary>
        public void assignMetaToTb(string metaKey, TextBox tb, string altMetaKey = null)
        {
            double? mainValue = null;
            if (document.ContainsKey(metaKey))
                mainValue = document.GetDouble(metaKey);
            else if (!string.IsNullOrEmpty(altMetaKey) && document.ContainsKey(altMetaKey))
                mainValue = document.GetDouble(altMetaKey);

            SetTextBoxError(tb, false);

            if (!mainValue.HasValue)
            {
                tb.Text = string.Empty;
                return;
            }

            var formatted = NumberFormatter.Format((float)mainValue.Value, 2);
            if (tb.Text != formatted)
                tb.Text = formatted;
        }
        
        /// <summary>
        /// A file counts as legacy when its first two bytes are 0 and 1. A file shorter than two
        /// bytes makes the indexing throw, which is caught and gives false, as do all other errors.
        /// </summary>
        bool isLegacyFile(FileLocker lockedFile)
        {
            try
            {
                byte[] firstTwoBytes;
                using (Stream stream = lockedFile.SimulateOpen())
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    firstTwoBytes = reader.ReadBytes(2);
                }

                return firstTwoBytes[0] == 0 && firstTwoBytes[1] == 1;
            }
            catch { }

            return false;
        }

        // Fill the input fields from the project document
        internal void documentToFields(ProjectFile document)
        {
            // Set for the whole fill so text-change handlers ignore these programmatic edits, then
            // cleared at the end.
            ignoreTextChanged = true;
            // metadata
            if (document.ContainsKey("name"))
                tbName.Text = document.GetString("name");
            else
                tbName.Clear();

            assignMetaToTb("rope_height", tbRopeHeight);
            assignMetaToTb("tree_anchor_level", tbAnchorTreeLevel);
            assignMetaToTb("tree_anchor_distance", tbAnchorTreeDistance);
            // The drag factor and elastic limit boxes are refreshed without validating their
            // input.
            UpdateDragFactorTextBoxText(validateInput: false);
            assignMetaToTb("wind_speed", tbWind);
            assignMetaToTb("crown_area", tbCrownArea);
            assignMetaToTb("center_height", tbCrownCenterHeight);
            UpdateElasticLimitTextBoxText(validateInput: false);
            SetElastoHeight(tbElasto1Height, document.Elasto1HeightM);
            SetElastoHeight(tbElasto2Height, document.Elasto2HeightM);
            ignoreTextChanged = false;
        }

        #endregion

        #region display data

        /// <summary>
        /// Each line is prepended, so the last list item appears at the top. Force is shown in N
        /// with 0 decimals in an 8-wide column, and tilt with 3 decimals in a 12-wide column.
        /// </summary>
        public void showFiDataList(List<ForceInclino> doc)
        {
            string buffer = "";
            foreach (var i in doc)
            {
                var f = NumberFormatter.Format(i.InclinoDeg, 3);
                var forceN = NumberFormatter.Format(Util.KgToN(i.ForceKg), 0);
                buffer = string.Format("{0,8}N {1,12}°\r\n", forceN, f) + buffer;
            }
            tbData.Text = buffer;
        }

        // Display force-elasto data list
        public void showElastoDataList(List<ForceElasto> elastoDataList)
        {
            if (elastoDataList == null || elastoDataList.Count == 0)
            {
                ClearDataTextBox();
                return;
            }
            string buffer = "";
            // Sorts the caller's list in place by ascending force. Prepending then puts the
            // largest force on the first line.
            elastoDataList.Sort((x, y) => Math.Sign(x.ForceKg - y.ForceKg));
            foreach (var i in elastoDataList)
            {
                var f = NumberFormatter.Format(i.ElastoPerMille, 3);
                var forceN = NumberFormatter.Format(Util.KgToN(i.ForceKg), 0);
                buffer = string.Format("{0,8}N {1,12}\r\n", forceN, f) + buffer;
            }
            tbData.Text = buffer;
        }

        private void ClearDataTextBox()
        {
            tbData.Text = "";
        }

        // Change window title to the name ob opened project - form Text
        public void UpdateFormTitle()
        {
            // Produces e.g. "<translated name> v<version> - <project base name>"; the last two
            // parts are only added when present.
            this.Text = Translations.Get("MainForm", "Zennorio Pulling-test Viewer");
            if (!string.IsNullOrEmpty(versionText))
                this.Text = this.Text + " v" + versionText;
            if (HasOpenedProjectFile)
                this.Text = this.Text + " - " + Path.GetFileNameWithoutExtension(document.FilePath);
        }

        /// <summary>
        /// Refuses a missing file and the file the collector is currently recording. Without
        /// forceCloseOld the user may cancel; with it, a changed project is backed up and saved.
        /// The old project is then closed, the filters are reset, and the file is locked and read
        /// as legacy or JSON. A read error releases the lock and is reported. After a successful
        /// read, the UI is rebuilt from the new document.
        /// </summary>
        internal async Task doOpenAsync(string filename, bool forceCloseOld)
        {
            filename = filename.Trim();
            if (!File.Exists(filename))
            {
                MessageBox.Show(string.Format(Translations.Get("msgDoesntExist", "File {0} doens't exists."), filename));
                return;
            }

            string currentCollectorRecordingPath = await GetCurrentCollectorRecordingPathAsync();

            if (FileLocker.IsSamePath(filename, currentCollectorRecordingPath))
            {
                MessageBox.Show(Translations.Get("FileLockedByCollector_Message"), Translations.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!forceCloseOld)
            {
                ShowUnsavedChangesDialogIfNecessary(out bool dialogCancelled);
                if (dialogCancelled)
                    return;
            }

            // Backup first, then save, so the changed state is kept in the backup as well.
            if (forceCloseOld && document.HasChanged)
            {
                BackupCurrentProject(false);
                btSave_Click(btSave, EventArgs.Empty);
            }

            CloseProjectFile(document);

            // Every newly opened file starts with all three filters on; MainForm_Load may override
            // them afterwards.
            ckFilterTareForce.Checked = true;
            ckFilterMonoF.Checked = true;
            ckFilterMonoI.Checked = true;

            if (!TryLockFileForReading(filename, out FileLocker fl))
                return;

            Exception exception = null;
            try //to read the file
            {
                if (isLegacyFile(fl))
                    document = loadLegacyDocument(fl);
                else if (TryLoadJsonDocument(fl, out ProjectFile projectFile, out exception))
                    document = projectFile;
            }
            catch (Exception e)
            {
                exception = e;
            }

            if (exception != null)
            {
                try
                {
                    // The lock is released before reporting, so the failed file stays accessible.
                    fl.Dispose();
                }
                catch (Exception e)
                {
                    FLog.Error("Failed to close locked file!", e);
                }

                OnFailedToOpenProjectFileDueToUnknownError(filename, exception);
                return;
            }

            UploadQueue.SaveToQueueIfNew(document);
            UpdateFormTitle();

            OnTreeSpeciesAddedOrRemoved(addedOrReloaded: true);

            documentToFields(document);

            ShowInclino2Controls(hasInclinoData(document, 2));

            bool hasElasto = hasElastoData(document);
            ShowElastoControls(hasElasto);

            if (tcResults.TabCount > 0)
            {
                bool hasInclino1 = hasInclinoData(document, 1);
                bool hasInclino2 = hasInclinoData(document, 2);
                // Tab preference: Inclino2 only when Inclino1 has no data, otherwise Inclino1,
                // then Elasto1, each only if that tab is present.
                if (!hasInclino1 && hasInclino2 && tcResults.TabPages.Contains(tpInclino2))
                    tcResults.SelectedTab = tpInclino2;
                else if (hasInclino1 && tcResults.TabPages.Contains(tpInclino))
                    tcResults.SelectedTab = tpInclino;
                else if (hasElasto && tcResults.TabPages.Contains(tpElasto1))
                    tcResults.SelectedTab = tpElasto1;
            }

            SetResultLabelVisibility(false);

            // Loading the drawn biomechanics data edits text boxes, so text-change handling is
            // suppressed around it.
            ignoreTextChanged = true;
            LoadDrawnBiomech(IsEN1991BiomechTabShown, document);
            ignoreTextChanged = false;
            SetUniformBiomechTextBoxContents(document.UseDrawnImageForUniformBiomech);

            refreshAll();
            btCloseRecent_Click(btCloseRecent, EventArgs.Empty);
            IndicateProjectTreeSpecies();
            SetFormEnabled(true);
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            ForceToForeground(this);
            // Done last, so the edits made while populating the UI do not leave the document
            // marked as changed.
            document.ClearHasChanged();
        }

        /// <summary>
        /// Locks with FileShare.ReadWrite. Empty and all-zero files, as detected by
        /// FindFirstException on the thrown exception, get their own messages; any other failure
        /// goes to the generic open-error handler. On failure lockedFile stays null and the method
        /// returns false.
        /// </summary>
        private bool TryLockFileForReading(string filePath, out FileLocker lockedFile)
        {
            lockedFile = null;
            try
            {
                lockedFile = FileLocker.Lock(filePath, FileMode.Open, true, true, false, true, FileShare.ReadWrite);
                return true;
            }
            catch (Exception e) when (ZennorioUtils.FindFirstException<FileLocker.EmptyFileException>(e) != null)
            {
                FLog.Error("Unable to open empty file!", e);
                ShowOpeningEmptyProjectMessageBox();
            }
            catch (Exception e) when (ZennorioUtils.FindFirstException<FileLocker.FileContainsOnlyZeroesException>(e) != null)
            {
                FLog.Error("Unable to open file containing only zeroes!", e);
                ShowOpeningProjectContainingOnlyZeroesMessageBox();
            }
            catch (Exception e)
            {
                FLog.Error("Failed to lock file to be opened!", e);
                OnFailedToOpenProjectFileDueToUnknownError(filePath, e);
            }

            return false;
        }

        /// <summary>
        /// Modal error box owned by the form; both texts come from Translations.
        /// </summary>
        private void ShowOpeningEmptyProjectMessageBox()
        {
            MessageBox.Show(
                this,
                Translations.Get("OpeningEmptyFile_Message"),
                Translations.Get("Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        /// <summary>
        /// Same layout as the empty-file message, with the zeroed-out file text.
        /// </summary>
        private void ShowOpeningProjectContainingOnlyZeroesMessageBox()
        {
            MessageBox.Show(
                this,
                Translations.Get("OpeningZeroedOutFile_Message"),
                Translations.Get("Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        #endregion
    }
}
