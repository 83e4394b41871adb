/*
 * Part of the main window: it validates numeric text boxes, loads project files in the current and
 * legacy formats, parses raw sensor strings into force and inclination values, filters
 * force–inclination series and plots them with ZedGraph. Raw strings go through parseRawInclino
 * and parseRawForceValue. The resulting series can be cleaned by the Filter methods and are drawn
 * by displayFiPoints or displayElastoPoints, which set titles via SetPlotAndAxisTitles and then
 * hand the points to displayPoints. Every plotting method shares the zedGraph pane and reads the
 * form's document for the title. displayPoints only adds curves, so any clearing has to happen
 * before it is called, as ClearPlot and displayElastoPoints do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zennorio.Taxonomy2;
using UnitsNet;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using InterProcessComm;
using Newtonsoft.Json.Linq;
using Pullingtest;
using PullingCollect;
using PullingCollect.RinstrumUnits;
using System.Windows.Forms;
using ZedGraph;
using Zennorio.Streams.Sqlite;
using Newtonsoft.Json;

namespace PullingView
{
    /// <summary>
    /// Main PullView form.
    /// </summary>
    public partial class MainForm : Form
    {

        /// <summary>
        /// Win32 import that synthesizes a keyboard event from a virtual-key code, scan code and
        /// flags.
        /// </summary>
        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, Int32 dwExtraInfo);

        /// <summary>
        /// Win32 import that brings the window with the given handle to the foreground.
        /// </summary>
        [DllImport("User32.Dll", SetLastError = true)]
        private static extern uint SetForegroundWindow(IntPtr hwnd);

        internal string versionText;

        private bool ignoreTextChanged = false;

        /**
         * Last result file dialog (to "remember" the path).
         */
        private ClosableFileDialog lastOpenFileDialog = null;

        /// <summary>
        /// Open/save dialog filter with two entries: the current .pul format and the older .pit
        /// format.
        /// </summary>
        private const string FileDialogFilter = "PullingTest collector (.pul)|*.pul|PullingTest old (*.pit)|*.pit";

        private bool skipUniformRefreshAll = false;

        private ClosableFileDialog lastSaveFileDialog = null;

        /// <summary>
        /// Filled once when the form is constructed from the shared recent-files list. It is not
        /// refreshed by the load methods below, which only append to the shared list.
        /// </summary>
        public List<string> recent_files = Util.getRecentList();

        private const int MaxBiomechImageSide = 1280;
        private const int BiomechImageQuality = 90;

        private EldaRia.BiomechOutput lastBiomechOutput = null;

        /// <summary>
        /// Static handle to the form so other classes in the assembly can reach it.
        /// </summary>
        internal static MainForm Instance;
        /// <summary>
        /// Readonly, so it can only be assigned in a field initializer or a constructor.
        /// </summary>
        readonly InterProcessComm.Receiver viewerIpcReceiver;

        // The Sender instance we'll be using.
        readonly InterProcessComm.Sender collectorIpcSender;

        // TaskCompletionSource that is used to wait for a command from collector ("ok" or "identifier:path")
        private TaskCompletionSource<string> collectorRecordingPathCommand;

        /// <summary>
        /// Normalises the box's decimal separator and then parses it. Both '.' and ',' are replaced
        /// by the culture's separator before parsing, so with a ',' culture "1.5" becomes "1,5".
        /// The text is written back and the caret position restored, because assigning Text moves
        /// the caret. On a parse failure the box turns red, value stays 0.0 and false is returned.
        /// A non-TextBox sender returns false before anything is touched.
        /// </summary>
        private bool ValidateDoubleInput(object sender, out double value)
        {
            value = 0.0;
            var tb = sender as TextBox;
            var sep = CurrentDecimalSeparator;
            if (tb == null) return false;
            var sel = tb.SelectionStart;
            // A string holding both separators, such as "1.234,5", ends up with two separators and
            // fails to parse.
            var txt = tb.Text.Replace(".", sep).Replace(",", sep);
            tb.Text = txt;
            tb.SelectionStart = sel;
            try
            {
                value = double.Parse(tb.Text, WinFormsUtils.NumberCulture);
                SetTextBoxError(tb, false);
                return true;
            }
            catch (Exception)
            {
                SetTextBoxError(tb, true);
                return false;
            }
        }

        /// <summary>
        /// The red background is the only error flag. Any code that colours a box red is treated as
        /// an error by this check.
        /// </summary>
        private static bool HasTextBoxError(TextBox tb) => tb.BackColor == Color.Red;

        private static string CurrentDecimalSeparator => WinFormsUtils.NumberCulture.NumberFormat.NumberDecimalSeparator;

        private void SetTextBoxError(TextBox tb, bool hasError)
        {
            // On clearing the error, read-only boxes go back to light grey and editable ones to
            // the system window colour.
            var bgcolor = tb.ReadOnly ? Color.LightGray : SystemColors.Window;
            tb.BackColor = hasError ? Color.Red : bgcolor;
        }

        /// <summary>
        /// Delegates parsing to ProjectFile. The recent-files list is updated only when loading
        /// succeeds, under the named mutex "pull_recent" with a 500 timeout, so concurrent
        /// instances do not write it at the same time.
        /// </summary>
        internal bool TryLoadJsonDocument(FileLocker lockedFile, out ProjectFile project, out Exception exception)
        {
            if (!ProjectFile.TryLoadFromFile(lockedFile, out project, out exception))
                return false;
            
            Util.protectWithMutex("pull_recent", 500, () =>
            {
                Util.addToRecent(lockedFile.FullPath);
            });
            return true;
        }

        /// <summary>
        /// Converts an old-format file into a ProjectFile. The document is read from a temporary
        /// copy, and the copy is deleted in the finally block even if Load throws; errors from that
        /// delete are ignored. User values are copied into a JObject under the field names the
        /// converter expects. Returns null when the file holds no raw data, and in that case the
        /// path is not added to the recent list.
        /// </summary>
        internal ProjectFile loadLegacyDocument(FileLocker lockedFile)
        {
            PullingtestDocument tmpdoc = new PullingtestDocument();
            string tmpcopy = System.IO.Path.GetTempFileName();
            try
            {
                File.Copy(lockedFile.FullPath, tmpcopy, true);
                PullingtestDocument.Load(tmpdoc, tmpcopy);
            }
            finally
            {
                try
                {
                    if (File.Exists(tmpcopy))
                        File.Delete(tmpcopy);
                }
                catch { }
            }

            JObject loadedProject = new JObject();
            loadedProject["name"] = System.IO.Path.GetFileNameWithoutExtension(lockedFile.FullPath);
            loadedProject["rope_height"] = (float) tmpdoc.UservalueHk;
            loadedProject["tree_anchor_level"] = (float) tmpdoc.UservalueDeltah;
            loadedProject["tree_anchor_distance"] = (float) tmpdoc.UservalueL;
            loadedProject["drag_factor"] = (float) tmpdoc.UservalueCw;
            loadedProject["wind_speed"] = (float)tmpdoc.UservalueVw;
            loadedProject["crown_area"] = (float) tmpdoc.UservalueCrownarea;
            loadedProject["center_height"] = (float) tmpdoc.UservalueHcrowncenter;

            // Each raw sample becomes {force:{val}, inclino:{val}}, with the stored force divided
            // by 10.
            JContainer dataArray = JToken.Parse("[]") as JContainer;
            if (tmpdoc.rawData == null || tmpdoc.rawData.Count == 0)
                return null;

            // Inclination is measured relative to the first sample: the Euclidean distance of
            // (X,Y) from it. For example, a first sample at (1,2) and a later one at (4,6) give
            // sqrt(9+16) = 5.
            var initialInclinoX = tmpdoc.rawData[0].InclinationX;
            var initialInclinoY = tmpdoc.rawData[0].InclinationY;
            foreach (var dataPoint in tmpdoc.rawData)
            {
                JObject jdataPoint = new JObject();
                jdataPoint["force"] = new JObject();
                jdataPoint["force"]["val"] = dataPoint.Force / 10.0;
                jdataPoint["inclino"] = new JObject();
                jdataPoint["inclino"]["val"] = Math.Sqrt((dataPoint.InclinationX - initialInclinoX) *
                                                         (dataPoint.InclinationX - initialInclinoX) + (dataPoint.InclinationY - initialInclinoY) * (dataPoint.InclinationY - initialInclinoY));
                dataArray.Add(jdataPoint);
            }

            loadedProject["data"] = dataArray;
            Util.protectWithMutex("pull_recent", 500, () =>
            {
                Util.addToRecent(lockedFile.FullPath);
            });
            var proj = ProjectFile.FromLegacyProject(loadedProject, lockedFile);
            return proj;
        }

        /// <summary>
        /// Adds a dark blue scatter series and, if given, a light blue one, drawn as 2-point
        /// symbols with no connecting line. Curves already in the pane are kept, so callers that
        /// want a fresh plot must clear CurveList first. AxisChange rescales the axes to the new
        /// data, and Invalidate/Update repaint the control straight away.
        /// </summary>
        public void displayPoints(PointPairList pp, PointPairList ppLight = null)
        {
            GraphPane myPane = zedGraph.GraphPane;

            LineItem myCurve = myPane.AddCurve("Data", pp, Color.Blue);
            myCurve.Line.IsVisible = false;
            myCurve.Symbol.Fill = new Fill(Color.Blue);
            myCurve.Symbol.Size = 2f;

            if (ppLight != null) {
                LineItem myLightCurve = myPane.AddCurve("DataLight", ppLight, Color.LightSkyBlue);
                myLightCurve.Line.IsVisible = false;
                myLightCurve.Symbol.Fill = new Fill(Color.LightSkyBlue);
                myLightCurve.Symbol.Size = 2f;
            }
            myPane.Legend.IsVisible = false;
            myPane.XAxis.MajorGrid.IsVisible = true;
            myPane.YAxis.MajorGrid.IsVisible = true;

            // Set the Zero Lines
            myPane.YAxis.MajorGrid.IsZeroLine = true;
            myPane.XAxis.MajorGrid.IsZeroLine = true;

            zedGraph.AxisChange();
            zedGraph.Invalidate();
            zedGraph.Update();
        }

        /// <summary>
        /// Empties the plot but keeps the titles that match the chosen mode, then rescales and
        /// repaints.
        /// </summary>
        private void ClearPlot(bool isElasto)
        {
            zedGraph.GraphPane.CurveList.Clear();
            SetPlotAndAxisTitles(isElasto);
            zedGraph.AxisChange();
            zedGraph.Invalidate();
            zedGraph.Update();
        }

        /// <summary>
        /// The x axis always shows force in kN. The y axis shows relative displacement in per mille
        /// for elasto data and inclination in degrees otherwise. The title is the document's "name"
        /// entry, or empty if it has none.
        /// </summary>
        private void SetPlotAndAxisTitles(bool isElasto) {
            // z.B. x-Achse
            var xUnit = Translations.Get("msgForce", "Force", null) + "  kN";

            // z.B. y-Achse
            var yUnit = isElasto
                ? Translations.Get("msgFibreCompressio", "Relative displacement", null) + "  ‰"
                : Translations.Get("msgInclination", "Inclination", null) + "  °";

            var pane = zedGraph.GraphPane;
            pane.Title.Text = document.ContainsKey("name") ? document.GetString("name") : string.Empty;
            pane.XAxis.Title.Text = xUnit;
            pane.YAxis.Title.Text = yUnit;
        }

        /// <summary>
        /// Splits the series at the fit threshold, after converting it from newtons to kg. Points
        /// strictly above the limit go to the dark series and the rest to the light one. For
        /// example, with a 100 kg limit a 150 kg point is dark and a 100 kg point is light. A null
        /// list returns before the plot or its titles are touched.
        /// </summary>
        public void displayFiPoints(List<ForceInclino> fdl, double fitStartAtForceN)
        {
            if (fdl == null) return;
            PointPairList ppFit = new PointPairList();
            var limKg = Util.NToKg(fitStartAtForceN);
            foreach (ForceInclino fi in fdl)
            {
                if (fi.ForceKg > limKg) ppFit.Add(fi.Force.Kilonewtons, fi.InclinoDeg);
            }

            var ppFitLight = new PointPairList();
            foreach (ForceInclino fi in fdl)
            {
                if (fi.ForceKg <= limKg) ppFitLight.Add(fi.Force.Kilonewtons, fi.InclinoDeg);
            }

            SetPlotAndAxisTitles(false);
            displayPoints(ppFit, ppFitLight);
        }

        /// <summary>
        /// Draws elasto data with a regression line and then refreshes the result labels. Forces
        /// are converted from kg to N and then to kN. Indices mark the first sample that reaches
        /// 50%, 90% and 100% of the peak force. For x = [1,2,4,5,3] the peak is 5, so 50% (2.5)
        /// gives index 2, 90% (4.5) gives index 3 and 100% gives index 3. The fit is done over the
        /// samples between the 50% and 90% indices.
        /// </summary>
        public void displayElastoPoints(List<ForceElasto> edl)
        {
            // Do not show graph or results with fewer than three data points
            if (edl == null || (edl != null && edl.Count < 3))
            {
                ClearPlot(true);
                ClearDataTextBox();
                SetResultLabelVisibility(false);
                lblTiltWarning.Visible = false;
                return;
            }

            // Parallel lists: xArray[i] and yArray[i] belong to the same sample.
            List<double> xArray = new List<double>();
            List<double> yArray = new List<double>();

            double curMax = double.NegativeInfinity;
            PointPairList ppFit = new PointPairList();
            PointPairList ppFitLight = new PointPairList(); // Points from the maximum force on
            for (int i = 0; i < edl.Count; i++)
            {
                ForceElasto fe = edl[i];
                var force_kN = Util.KgToN(fe.ForceKg) / 1000.0;
                if (force_kN > curMax)
                {
                    curMax = force_kN;
                }
                xArray.Add(force_kN);
                yArray.Add(fe.ElastoPerMille);
            }

            double force90Pct = xArray.Max() * 0.9;
            double force50Pct = xArray.Max() * 0.5;
            double force100Pct = xArray.Max();

            int max90pX = xArray.Select((elem, idx) => (elem, idx)).Where(t => t.elem >= force90Pct).FirstOrDefault().idx;
            int min50pX = xArray.Select((elem, idx) => (elem, idx)).Where(t => t.elem >= force50Pct).FirstOrDefault().idx;
            int min100pX = xArray.Select((elem, idx) => (elem, idx)).Where(t => t.elem >= force100Pct).FirstOrDefault().idx;

            Util.LinearRegression(xArray.ToArray(), yArray.ToArray(), min50pX, max90pX, out _, out _, out var r);
            // A negative third regression output flips every displacement, so the plotted trend
            // rises with force.
            if (r < 0)
                for (int i = 0; i < yArray.Count; i++)
                    yArray[i] = -yArray[i];
            // Shifts the series so its smallest displacement becomes 0.
            var min_y = yArray.Min();
            for (int i = 0; i < yArray.Count; i++)
                yArray[i] -= min_y;
            for (int i = 0; i < xArray.Count; i++)
            {
                // Samples before the first peak are dark; the peak and everything after it are
                // light.
                if (i < min100pX)
                    ppFit.Add(xArray[i], yArray[i]);
                else
                    ppFitLight.Add(xArray[i], yArray[i]);
            }

            GraphPane pane = zedGraph.GraphPane;
            pane.CurveList.Clear();
            // Linear regression has to be computed again due to a different inclination slope of the interpolation function
            Util.LinearRegression(xArray.ToArray(), yArray.ToArray(), min50pX, max90pX, out _, out double b, out var m);

            // Draws the fitted line from (0, b) to (curMax, m·curMax + b).
            if (curMax != double.NegativeInfinity)
            {
                double [] xArrInterp = {0.0, curMax};
                double [] yArrInterp = {b, m * curMax + b};

                PointPairList pp = new PointPairList();
                pp.Add(xArrInterp[0], yArrInterp[0]);
                pp.Add(xArrInterp[1], yArrInterp[1]);

                LineItem ly = pane.AddCurve("Function", pp, Color.Crimson);
                ly.Line.Width = 2.0F;
                ly.Line.IsVisible = true;
                ly.Symbol.IsVisible = false;
                zedGraph.Update();
                zedGraph.Invalidate();
            }

            SetPlotAndAxisTitles(true);
            displayPoints(ppFit, ppFitLight);
            // The elastic limit in per mille is turned into a force through the slope. For
            // example, a limit of 2 with m = 0.5 gives 2 / 0.5 · 1000 = 4000, which is passed to
            // recalcResults. Without a limit the result labels are hidden.
            if (document?.ActualElasticLimit.HasValue == true) {
                var maxElasticForceKN = document.ActualElasticLimit.Value.PartsPerThousand / m * 1000;
                recalcResults(maxElasticForceKN);
            } else {
                SetResultLabelVisibility(false);
            }
        }
        #region Text Auswertung

        /// <summary>
        /// Subtracts the first sample's force from every sample, so the series starts at zero
        /// force. For example, forces 5, 7, 9 kg become 0, 2, 4. A null or empty input is returned
        /// as it is.
        /// </summary>
        private static List<ForceInclino> FilterTaraForce(List<ForceInclino> inp)
        {
            List<ForceInclino> fdl = new List<ForceInclino>();

            if (inp != null && inp.Count > 0)
            {
                float tara = inp[0].ForceKg;
                foreach (ForceInclino fd in inp)
                {
                    fdl.Add(new ForceInclino(fd.ForceKg - tara, fd.InclinoDeg));
                }
                return fdl;
            }
            else return inp;
        }

        /// <summary>
        /// Keeps only the samples whose force is strictly greater than every earlier one. For
        /// example, forces 1, 3, 2, 4 keep 1, 3, 4, and equal values are dropped. A null or empty
        /// input is returned unchanged.
        /// </summary>
        private static List<ForceInclino> FilterMonoF(List<ForceInclino> inp)
        {
            List<ForceInclino> fdl = new List<ForceInclino>();
            if (inp != null && inp.Count > 0)
            {
                // start below any force value
                float maxF = -1e11f;
                foreach (ForceInclino fd in inp)
                {
                    if (fd.ForceKg > maxF)
                    {
                        fdl.Add(new ForceInclino(fd.ForceKg, fd.InclinoDeg));
                        maxF = fd.ForceKg;
                    }
                }
                return fdl;
            }
            else
                return inp;
        }

        /// <summary>
        /// Same rule as FilterMonoF, applied to inclination: only strictly rising inclination
        /// values survive.
        /// </summary>
        private static List<ForceInclino> FilterMonoI(List<ForceInclino> inp)
        {
            List<ForceInclino> fdl = new List<ForceInclino>();
            if (inp != null && inp.Count > 0)
            {
                // start below any inclination value
                float maxI = -1e11f;
                foreach (ForceInclino fd in inp)
                {
                    if (fd.InclinoDeg > maxI)
                    {
                        fdl.Add(fd);
                        maxI = fd.InclinoDeg;
                    }
                }
                return fdl;
            }
            else
                return inp;
        }
        #endregion

        /// <summary>
        /// Turns the exception from an invalid Base64 string into a false return with a null
        /// result.
        /// </summary>
        static bool TryParseBase64(string b64encoded, out byte[] result)
        {
            try
            {
                result = Convert.FromBase64String(b64encoded);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Returns <c>true</c> if inclinometer X and Y values were read from <paramref name="rawInclino"/>, <c>false</c> otherwise.
        /// </summary>
        /// <param name="rawInclino">Raw inclinometer sensor readout.</param>
        /// <param name="result">Result pair of inclinometer X and Y values in degrees.</param>
        /// <param name="isMurata">outputs if a Murata inclinometer is used</param>
        private static bool parseRawInclino(string rawInclino, out Tuple<float, float> result, out bool isMurata)
        {
            isMurata = false;
            // Text form: an explicit sign, two integer digits and three decimals per axis,
            // separated by CRLF, for example "X=+01.250\r\nY=-00.500".
            Match inclinoMatch = Regex.Match(rawInclino, @"X=([-+]\d\d\.\d\d\d)\r\nY=([-+]\d\d\.\d\d\d)");
            if (inclinoMatch.Success)
            {
                string angleX = inclinoMatch.Groups[1].Value;
                string angleY = inclinoMatch.Groups[2].Value;
                float i1 = float.Parse(angleX, CultureInfo.InvariantCulture);
                float i2 = float.Parse(angleY, CultureInfo.InvariantCulture);
                result = Tuple.Create(i1, i2);
                return true;
            }
            // new Zennorio 3-axis inclinometer:
            else if (rawInclino.StartsWith("WD") && TryParseBase64(rawInclino, out var zennorioIncl3Binary))
                return parseRawInclino(System.Text.Encoding.ASCII.GetString(zennorioIncl3Binary), out result, out isMurata);
            // Murata
            else if (rawInclino.StartsWith("8A") && TryParseBase64(rawInclino, out var murataBinary)
                                             && MurataInclinoFrame.TryParse(murataBinary, out var murataFrame))
            {
                isMurata = true;
                result = Tuple.Create((float) murataFrame.Deg_X, (float) murataFrame.Deg_Y);
                return true;
            }
            // Legacy Zennorio inclinometer
            else if (rawInclino.StartsWith("//") && TryParseBase64(rawInclino, out var fakInclinoBinary)
                    && ZennorioInclinometer3Frame.TryParse(fakInclinoBinary, out var fakInclinoFrame) && fakInclinoFrame.IsValid)
            {
                result = Tuple.Create((float) fakInclinoFrame.Deg_X, (float) fakInclinoFrame.Deg_Y);
                return true;
            }
            else
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the force in kgf, or NaN when nothing parses or any exception occurs. The old
        /// regex is tried first, then the new one. If neither matches, the whole string goes to the
        /// fallback frame parser. Both regexes are expected to provide "value" and "sign" groups,
        /// and the sign is applied before conversion.
        /// </summary>
        internal static float parseRawForceValue(Units rinstrum_unit, string forceRaw, float fmul)
        {
            try
            {
                // try to parse the old (forticator, using "kgf" in the unit column) nonsense 
                Match m = ProjectFile.OldRinstrumRegex.Match(forceRaw);
                if (!m.Success)
                {
                    // try to parse the new forticator raw values
                    m = ProjectFile.NewRinstrumRegex.Match(forceRaw);
                    if (!m.Success)
                    {
                        // fallback to rinstrum raw values = LineScale3
                        return ParseLineScale3(forceRaw);
                    }
                }
                var valStr = m.Groups["value"].Value;
                if (!float.TryParse(valStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
                    return float.NaN;
                var valSign = m.Groups["sign"].Value == "-" ? -1.0f : 1.0f;
                val *= valSign;
                // Forticator units: "KGF,LBF,N,KN,GRAMF,OZF,TONNEF,G". Convert to kgf.
                if (rinstrum_unit == Units.Kg)
                {
                    val *= fmul;
                    if (ProjectFile.KnRinstrumRegex.Match(valStr).Success)
                    {
                        val = val * 1000.0f / 9.8084f;
                    }
                }
                else
                {
                    // Units LB, N, KN, Kg
                    var newVal = rinstrum_unit switch
                    {
                        Units.KilogramForce => val,
                        Units.Kilonewton => val * 1000.0f / 9.8084f,
                        Units.Newton => val / 9.8084f,
                        // LB:
                        _ => val
                    };
                    val = newVal;
                }
                return val;
            }
            catch
            {
                return float.NaN;
            }
        }

        /// <summary>
        /// Returns the frame's absolute value in kilogram-force, or NaN if the string is not a
        /// recognised raw frame.
        /// </summary>
        private static float ParseLineScale3(string raw)
        {
            if (LineScale3RawFrameBytes.IsRawString(raw))
            {
                var ls3 = LineScale3RawFrameBytes.ParseRawString(raw);
                return (float) ls3.AbsoluteValue.KilogramsForce;
            }

            return float.NaN;
        }

        /// <summary>
        /// Returns the middle value of three by checking whether b and then a lies between the
        /// other two. For example, (3,1,2): b=1 is not between 3 and 2, and a=3 is not between 1
        /// and 2, so c=2 is returned.
        /// </summary>
        private static float GetMedian3(float a, float b, float c)
        {
            if ((a <= b && b <= c) || (a >= b && b >= c))
                return b;
            if ((b <= a && a <= c) || (b >= a && a >= c))
                return a;
            return c;
        }

        #region Controls

        /// <summary>
        /// Controls created by the designer code. lbFmaxValue and lbSFValue are internal so that
        /// other classes in the assembly can read or set the result values.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private GroupBox gbRecent;
        private ListBox lbRecent;
        private ZedGraphControl zedGraph;
        private Button btOpen;
        private CheckBox ckFilterTareForce;
        private GroupBox gbFilters;
        private CheckBox ckFilterMonoF;
        private CheckBox ckFilterMonoI;
        private GroupBox gbMeasurement;
        private GroupBox gbData;
        private TextBox tbData;
        private Button btSave;
        private Button btOpenRecent;
        private Button btCloseRecent;
        private Button btRecent;
        private System.Windows.Forms.Label lblTiltWarning;
        private ComboBox languagesComboBox;
        private TableLayoutPanel middleTableLayoutPanel;
        private MenuStrip menuStrip;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripMenuItem saveToolStripMenuItem;
        private ToolStripMenuItem saveAsToolStripMenuItem;
        private ToolStripSeparator aboveExitToolStripSeparator;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem showManualToolStripMenuItem;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem sendLogFilesToolStripMenuItem;
        private Panel scrollableMeasurementPanel;
        private TabControl biomechTabControl;
        private TabPage classicBiomechTabPage;
        private System.Windows.Forms.Label lbWind;
        private System.Windows.Forms.Label lbCrownArea;
        private System.Windows.Forms.Label lbCrownCenter;
        private TextBox tbWind;
        private TextBox tbCrownArea;
        private TextBox tbCrownCenterHeight;
        private TabPage en1991BiomechTabPage;
        private TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label en1991TorqueValueLabel;
        private System.Windows.Forms.Label en1991CrownAreaLabel;
        private System.Windows.Forms.Label en1991CrownAreaValueLabel;
        private System.Windows.Forms.Label en1991TorqueLabel;
        private Button en1991BiomechanicsMenuButton;
        private Button showEN1991BiomechanicsButton;
        private TextBox tbElasticLimit;
        private System.Windows.Forms.Label lbElasticLimit;
        private TextBox tbDrag;
        private TextBox tbAnchorTreeDistance;
        private TextBox tbAnchorTreeLevel;
        private TextBox tbRopeHeight;
        private TextBox tbName;
        private System.Windows.Forms.Label lbDrag;
        private System.Windows.Forms.Label lbAnchTreeDist;
        private System.Windows.Forms.Label lbAnchTreeLevel;
        private System.Windows.Forms.Label lbRope;
        private System.Windows.Forms.Label lbName;
        private TabControl tcResults;
        private TabPage tpInclino;
        private Panel pnResults;
        private TableLayoutPanel resultsTableLayoutPanel;
        private System.Windows.Forms.Label lbMwindUnit;
        private System.Windows.Forms.Label lbMmaxUnit;
        private System.Windows.Forms.Label lbFmaxUnit;
        private System.Windows.Forms.Label lbAlpha;
        private System.Windows.Forms.Label lbSF;
        private System.Windows.Forms.Label lbFmax;
        private System.Windows.Forms.Label lbMwind;
        private System.Windows.Forms.Label lbMmax;
        private System.Windows.Forms.Label lbAlphaValue;
        internal System.Windows.Forms.Label lbFmaxValue;
        private System.Windows.Forms.Label lbMmaxValue;
        private System.Windows.Forms.Label lbMwindValue;
        internal System.Windows.Forms.Label lbSFValue;
        private System.Windows.Forms.Label lbAlphaUnit;
        private System.Windows.Forms.Label lbResultsOnly;
        private TabPage tpInclino2;
        private TabPage tpElasto1;
        private TabPage tpElasto2;
        private ContextMenuStrip biomechanicsMenuStrip;
        private ToolStripMenuItem importBiomechanicsMenuItem;
        private ToolStripMenuItem deleteBiomechanicsMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem cancelBiomechanicsMenuItem;
        private Button btGraphMenu;
        private ContextMenuStrip graphMenuStrip;
        private ToolStripMenuItem exportPlotToolStripMenuItem;
        private ToolStripMenuItem resetZoomToolStripMenuItem;
        private Zennorio.Taxonomy2.WinForms.Taxonomy2RecentListView taxonomy2RecentListView;
        private System.Windows.Forms.Label lbSpecies;
        private System.Windows.Forms.Label lbElasto2Height;
        private System.Windows.Forms.Label lbElasto1Height;
        private TextBox tbElasto2Height;
        private TextBox tbElasto1Height;
        private TableLayoutPanel tableLayoutPanelNameSpecies;
        private Button copyToClipboardButton;
        private Button uniformBiomechanicsMenuButton;
        private ComboBox uniformBiomechComboBox;
        private Button editUniformPhotBiomechButton;

        #endregion
    }
}
