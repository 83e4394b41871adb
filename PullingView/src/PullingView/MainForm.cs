/*
 * Part of the main viewer form. It checks numeric text-box input, loads pulling-test projects,
 * plots the measured series in the ZedGraph control, filters force–inclination lists, and parses
 * raw inclinometer and force lines. JSON files load through ProjectFile, and legacy documents are
 * first converted into a JSON project. A successful load adds the file to the recent list through
 * Util.protectWithMutex under the 'pull_recent' key. All plotting shares the one GraphPane:
 * displayPoints adds curves without removing old ones, so ClearPlot and displayElastoPoints empty
 * CurveList first, and SetPlotAndAxisTitles reads the form's document for the title.
 * displayElastoPoints fits a line between the 50% and 90% peak-force samples and passes the force
 * it derives from the elastic limit to recalcResults.
 */
using EldaRia;
using Zennorio.Streams.Sqlite;
using Zennorio.Taxonomy2;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using MathNet.Numerics.Statistics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PullingCollect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using UnitsNet;
using UnitsNet.Units;
using ZedGraph;

namespace PullingView
{
    public partial class MainForm : Form
    {
        internal string versionText;
        private bool ignoreTextChanged;
        private ClosableFileDialog lastOpenFileDialog;
        /// <summary>
        /// Open-dialog filter in the WinForms description|pattern pair format: the first pair
        /// matches .pul files, the second .pit files labelled as the old format.
        /// </summary>
        private const string FileDialogFilter = "PullingTest collector (.pul)|*.pul|PullingTest old (*.pit)|*.pit";
        private bool skipUniformRefreshAll;
        private ClosableFileDialog lastSaveFileDialog;
        public List<string> recent_files;
        private const int MaxBiomechImageSide = 1280;
        private const int BiomechImageQuality = 90;
        private BiomechOutput lastBiomechOutput;
        internal static MainForm Instance;
        /// <summary>
        /// The two IPC endpoints are readonly, so they can only be assigned in a constructor or
        /// initializer.
        /// </summary>
        private readonly InterProcessComm.Receiver viewerIpcReceiver;
        private readonly InterProcessComm.Sender collectorIpcSender;
        private TaskCompletionSource<string> collectorRecordingPathCommand;
        /// <summary>
        /// Value of the Win32 WM_SETREDRAW message.
        /// </summary>
        private const int WM_SETREDRAW = 11;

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
        /// <summary>
        /// lbFmaxValue and lbSFValue are internal rather than private, so other types in the same
        /// assembly can read or set these result labels.
        /// </summary>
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
        private ToolStripMenuItem saveReportToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;

        /// <summary>
        /// P/Invoke into user32 keybd_event, which synthesizes a key press or release from a
        /// virtual-key code, scan code and flags.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "keybd_event")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report why SetForegroundWindow
        /// failed.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow", SetLastError = true)]
        private static extern uint SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// Raw user32 SendMessage, which delivers a message to a window handle synchronously.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        #region Specimen Parameters Methods

        /// <summary>
        /// Validates double keyboard input, parses value and sets error flag.
        /// </summary>
        /// <param name="sender">The text box to check and set the error flag of.</param>
        /// <param name="value">Where to store the filtered content.</param>
        /// <returns>true if the textbox content is valid, otherwise false.</returns>
        private bool ValidateDoubleInput(object sender, out double value)
        {
            // The out value is set to 0 first, so every return path, including the early one for a
            // non-TextBox sender, leaves a defined value.
            value = 0;
            var tb = sender as TextBox;
            var decimalSeparator = CurrentDecimalSeparator;
            if (tb == null)
                return false;
            // Assigning Text moves the caret, so the caret position is saved and restored. Both
            // '.' and ',' are rewritten to the culture's separator, so in a comma culture typing
            // '3.5' becomes '3,5'.
            var selStart = tb.SelectionStart;
            var s = tb.Text.Replace(".", decimalSeparator).Replace(",", decimalSeparator);
            tb.Text = s;
            tb.SelectionStart = selStart;
            try
            {
                // double.Parse throws on empty or malformed text; the catch turns that into the
                // red error state and a false result instead of letting the exception escape.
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
        /// Sets ok/error bg color of a textbox
        /// </summary>
        /// <param name="tb"></param>
        /// <param name="hasError"></param>
        private void SetTextBoxError(TextBox tb, bool hasError)
        {
            // Read-only boxes return to light gray rather than the window color, so clearing an
            // error keeps their read-only look.
            var okColor = tb.ReadOnly ? Color.LightGray : SystemColors.Window;
            tb.BackColor = hasError ? Color.Red : okColor;
        }

        /// <summary>
        /// Checks for errors marked in textbox
        /// </summary>
        /// <param name="tb"></param>
        /// <returns></returns>
        private static bool HasTextBoxError(TextBox tb)
        {
            // The error state exists only as the red back color set by SetTextBoxError, so any box
            // painted red by other means also counts as having an error.
            return tb.BackColor == Color.Red;
        }

        /// <summary>
        /// Gets the decimal separator for the number format of the main windows forms number culture.
        /// </summary>
        private static string CurrentDecimalSeparator => WinFormsUtils.NumberCulture.NumberFormat.NumberDecimalSeparator;

        #endregion

        #region Data Loading and Displaying Methods

        /// <summary>
        /// Tries to load the specified json file
        /// </summary>
        /// <param name="lockedFile"></param>
        /// <param name="project"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        internal bool TryLoadJsonDocument(FileLocker lockedFile, out ProjectFile project, out Exception exception)
        {
            // On failure, project and exception come straight from ProjectFile.TryLoadFromFile and
            // the recent list is left unchanged.
            if (!ProjectFile.TryLoadFromFile(lockedFile, out project, out exception))
                return false;
            // The recent-list update runs inside Util.protectWithMutex with the 'pull_recent' key
            // and a wait argument of 500, the same key loadLegacyDocument uses.
            Util.protectWithMutex("pull_recent", 500, delegate { Util.addToRecent(lockedFile.FullPath); });
            return true;
        }

        /// <summary>
        /// Loads a legacy pulling test document and converts it to a project
        /// </summary>
        /// <param name="lockedFile"></param>
        internal ProjectFile loadLegacyDocument(FileLocker lockedFile)
        {
            Pullingtest.PullingtestDocument legacyDocument = new Pullingtest.PullingtestDocument();
            // The legacy loader reads a copy in a new temp file rather than the locked path
            // itself; the copy overwrites the empty file GetTempFileName creates.
            string openTempFile = Path.GetTempFileName();
            try
            {
                File.Copy(lockedFile.FullPath, openTempFile, true);
                Pullingtest.PullingtestDocument.Load(legacyDocument, openTempFile);
            }
            finally
            {
                // maybe the file is not locked anymore (= not opened in collector), try to remove it
                try
                {
                    // This cleanup runs whether the load succeeds or throws, and a failing delete
                    // is swallowed so it cannot replace the load's own exception.
                    if (File.Exists(openTempFile)) File.Delete(openTempFile);
                }
                catch { }
            }
            // Builds a JSON project in the key layout handed to ProjectFile.FromLegacyProject,
            // storing each legacy user value as a float under a named field; the name is the file
            // name without extension.
            var newProject = new JObject();
            newProject["name"] = Path.GetFileNameWithoutExtension(lockedFile.FullPath);
            newProject["rope_height"] = (float)legacyDocument.UservalueHk;
            newProject["tree_anchor_level"] = (float)legacyDocument.UservalueDeltah;
            newProject["tree_anchor_distance"] = (float)legacyDocument.UservalueL;
            newProject["drag_factor"] = (float)legacyDocument.UservalueCw;
            newProject["wind_speed"] = (float)legacyDocument.UservalueVw;
            newProject["crown_area"] = (float)legacyDocument.UservalueCrownarea;
            newProject["center_height"] = (float)legacyDocument.UservalueHcrowncenter;
            // JToken.Parse("[]") gives an empty JArray to collect the points. When rawData is null
            // or empty, the method returns null below without touching the recent list, so callers
            // must handle a null project.
            var newData = JToken.Parse("[]") as JContainer;
            // first data row
            if (legacyDocument.rawData == null || legacyDocument.rawData.Count == 0)
                return null;
            // The first sample's X and Y tilt is the zero reference, and each point stores its
            // distance from it, sqrt(dx²+dy²). Example: first (1.0, 2.0), later (4.0, 6.0) gives
            // sqrt(9+16) = 5.0.
            var initialInclinoX = legacyDocument.rawData[0].InclinationX;
            var initialInclinoY = legacyDocument.rawData[0].InclinationY;
            foreach (var oldDataPoint in legacyDocument.rawData)
            {
                var newDataPoint = new JObject();
                newDataPoint["force"] = new JObject();
                // The legacy force is divided by 10 before it is stored in force.val, e.g. a raw
                // 1234 becomes 123.4.
                newDataPoint["force"]["val"] = oldDataPoint.Force / 10d;
                newDataPoint["inclino"] = new JObject();
                newDataPoint["inclino"]["val"] = Math.Sqrt((oldDataPoint.InclinationX - initialInclinoX) * (oldDataPoint.InclinationX - initialInclinoX) + (oldDataPoint.InclinationY - initialInclinoY) * (oldDataPoint.InclinationY - initialInclinoY));
                newData.Add(newDataPoint);
            }
            newProject["data"] = newData;

            // The path is added to the recent list once the legacy data has converted, before
            // FromLegacyProject builds the project object.
            Util.protectWithMutex("pull_recent", 500, delegate { Util.addToRecent(lockedFile.FullPath); });
            // open project from newProject/original file data
            return ProjectFile.FromLegacyProject(newProject, lockedFile);
        }

        /// <summary>
        /// Displays inclination/force points
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="ppLight"></param>
        public void displayPoints(PointPairList pp, PointPairList ppLight = null)
        {
            // Curves are appended to whatever the pane already holds; ClearPlot and
            // displayElastoPoints empty CurveList before they plot.
            var myPane = zedGraph.GraphPane;
            var curve = myPane.AddCurve("Data", pp, Color.Blue);
            // Points are drawn as size-2 filled symbols with no connecting line, giving a scatter
            // plot; the optional light series uses the same style in light sky blue.
            curve.Line.IsVisible = false;
            curve.Symbol.Fill = new Fill(Color.Blue);
            curve.Symbol.Size = 2;
            if (ppLight != null)
            {
                var curve2 = myPane.AddCurve("DataLight", ppLight, Color.LightSkyBlue);
                curve2.Line.IsVisible = false;
                curve2.Symbol.Fill = new Fill(Color.LightSkyBlue);
                curve2.Symbol.Size = 2;
            }
            myPane.Legend.IsVisible = false;

            myPane.XAxis.MajorGrid.IsVisible = true;
            myPane.YAxis.MajorGrid.IsVisible = true;
            myPane.YAxis.MajorGrid.IsZeroLine = true;
            myPane.XAxis.MajorGrid.IsZeroLine = true;

            // AxisChange recomputes axis ranges from the new curves; Invalidate and Update then
            // repaint the control at once instead of waiting for the message loop.
            zedGraph.AxisChange();
            zedGraph.Invalidate();
            zedGraph.Update();
        }

        /// <summary>
        /// Deletes all datapoints and clears axis title
        /// </summary>
        private void ClearPlot(bool isElasto)
        {
            // Titles are reset even when no data follows, so the axis labels match the chosen
            // mode.
            zedGraph.GraphPane.CurveList.Clear();
            SetPlotAndAxisTitles(isElasto);
            zedGraph.AxisChange();
            zedGraph.Invalidate();
            zedGraph.Update();
        }

        /// <summary>
        /// Sets axes' titles of the plot
        /// </summary>
        private void SetPlotAndAxisTitles(bool isElasto)
        {
            // The X axis is always force in kN; the Y axis shows relative displacement in per
            // mille for elasto data and inclination in degrees otherwise.
            string xTitle = Translations.Get("msgForce", "Force") + "  kN";
            string yTitle = isElasto ? Translations.Get("msgFibreCompressio", "Relative displacement") + "  ‰" : Translations.Get("msgInclination", "Inclination") + "  °";

            GraphPane myPane = zedGraph.GraphPane;
            // The plot title is the document's 'name' entry, or empty when the key is absent.
            if (document.ContainsKey("name"))
                myPane.Title.Text = document.GetString("name");
            else
                myPane.Title.Text = String.Empty;
            myPane.XAxis.Title.Text = xTitle;
            myPane.YAxis.Title.Text = yTitle;
        }

        /// <summary>
        /// Displays datapoints in ForceInclino list, split at the force where fitting starts
        /// </summary>
        /// <param name="fdl">Datapoints to be displayed</param>
        public void displayFiPoints(List<ForceInclino> fdl, double fitStartAtForceN)
        {
            // A null list leaves the plot untouched.
            if (fdl == null)
                return;
            PointPairList ppStronger = new PointPairList(), ppLighter = new PointPairList();
            // The threshold arrives in newtons and is converted to kilograms to compare with
            // ForceKg. Samples above it form the blue series, and those at or below it form the
            // light one. Each pass keeps input order, and the X values are plotted in kN. Example:
            // with a threshold of 10 kg, a 12 kg sample is blue and one at exactly 10 kg is light.
            double fitStartAtForceKg = Util.NToKg(fitStartAtForceN);
            foreach (var f in fdl)
            {
                if (f.ForceKg > fitStartAtForceKg)
                    ppStronger.Add(f.Force.Kilonewtons, (double)f.InclinoDeg);
            }
            foreach (var f in fdl)
            {
                if (f.ForceKg <= fitStartAtForceKg)
                    ppLighter.Add(f.Force.Kilonewtons, (double)f.InclinoDeg);
            }
            SetPlotAndAxisTitles(false);
            displayPoints(ppStronger, ppLighter);
        }

        /// <summary>
        /// Displayes and dataprocesses epsilon(75%) styled pulling data
        /// </summary>
        /// <param name="edl">measured datapoints to be displayed</param> 
        public void displayElastoPoints(List<ForceElasto> edl)
        {
            // Fewer than three points counts as no data: the plot, the data text box and the
            // result labels are cleared, and the tilt warning is hidden.
            if (edl == null || (edl != null && edl.Count < 3))
            {
                ClearPlot(true);
                ClearDataTextBox();
                SetResultLabelVisibility(false);
                lblTiltWarning.Visible = false;
                return;
            }

            //displaying raw measured datapoints in modulus of force, and relative displacement
            //obtaining FullForce & Deformation values of datapoints
            List<double> ListOfForces = new List<double>();
            List<double> ListOfDeformations = new List<double>();
            double maxForceY = double.NegativeInfinity;
            foreach (var f in edl)
            {
                // Each force is converted from kilograms to newtons and then to kN to match the
                // plot's X axis; maxForceY keeps the largest kN value as the end of the fitted
                // line.
                double force_kN = Util.KgToN(f.ForceKg) / 1000; //kN unit
                if (force_kN > maxForceY)
                    maxForceY = force_kN;
                ListOfForces.Add(force_kN);
                ListOfDeformations.Add(f.ElastoPerMille);
            }

            //finding data points of given force to calculate Eps
            //calculating force at 90%, 50%, 100% to determine which points to be taken
            var force90pct = ListOfForces.Max() * 0.9;
            var force50pct = ListOfForces.Max() * 0.5;
            var force100pct = ListOfForces.Max();
            int Eps90PctIndex = ListOfForces.Select((elem, idx) => (elem, idx)).Where(t => t.elem >= force90pct).FirstOrDefault().idx;
            int Eps50PctIndex = ListOfForces.Select((elem, idx) => (elem, idx)).Where(t => t.elem >= force50pct).FirstOrDefault().idx;
            int Eps100PctIndex = ListOfForces.Select((elem, idx) => (elem, idx)).Where(t => t.elem >= force100pct).FirstOrDefault().idx;
            //linear regression with minimum two data points, at least 50% and at most 90% of max force
            Util.LinearRegression(ListOfForces.ToArray(), ListOfDeformations.ToArray(), Eps50PctIndex, Eps90PctIndex, out double rSquared, out double intercept, out double slope);
            //if slope is negative, multiply by -1
            if (slope < 0)
                for (int i = 0; i < ListOfDeformations.Count; i++)
                    ListOfDeformations[i] *= -1;
            //resetting minimum defative value = 0, subtracting min value from all values
            double min_def_value = ListOfDeformations.Min();
            for (int i = 0; i < ListOfDeformations.Count; i++)
                ListOfDeformations[i] -= min_def_value;

            PointPairList primaryDatapoints = new PointPairList();
            PointPairList secondaryDatapoints = new PointPairList();

            //obtaining PointPairLists to display
            for (int i = 0; i < ListOfForces.Count; i++)
            {
                // Samples recorded before the first peak-force sample form the primary series; the
                // peak sample and everything after it go to the light secondary series.
                if (i < Eps100PctIndex)
                    primaryDatapoints.Add(ListOfForces[i], ListOfDeformations[i]);
                else
                    secondaryDatapoints.Add(ListOfForces[i], ListOfDeformations[i]);
            }

            GraphPane myPane = zedGraph.GraphPane;
            // Clearing here makes the fitted line the first curve; displayPoints later adds the
            // scatter curves after it.
            myPane.CurveList.Clear();

            //linearregression for displaying function of Eps90
            Util.LinearRegression(ListOfForces.ToArray(), ListOfDeformations.ToArray(), Eps50PctIndex, Eps90PctIndex, out rSquared, out double yIntercept, out double lineSlope);

            if (maxForceY != double.NegativeInfinity)
            {
                //function line displaying
                PointPairList lineSegment = new PointPairList();
                double xStartpoint, xEndpoint, yStartpoint, yEndpoint;
                // The line runs from zero force at the intercept to the peak force. Example: slope
                // 0.5 ‰/kN, intercept 0.2 and peak 20 kN give endpoints (0, 0.2) and (20, 10.2).
                xStartpoint = 0;
                yStartpoint = yIntercept;
                xEndpoint = maxForceY;
                yEndpoint = lineSlope * maxForceY + yIntercept;
                lineSegment.Add(xStartpoint, yStartpoint); //x,y
                lineSegment.Add(xEndpoint, yEndpoint);

                myPane = zedGraph.GraphPane;
                LineItem functionSegment = myPane.AddCurve("Function", lineSegment, Color.Crimson);
                functionSegment.Line.Width = 2;
                functionSegment.Line.IsVisible = true;
                functionSegment.Symbol.IsVisible = false;
                zedGraph.Update();
                zedGraph.Invalidate();
            }

            SetPlotAndAxisTitles(true);
            displayPoints(primaryDatapoints, secondaryDatapoints);

            //E modulus calculation reset before each loading
            var document_limit = document?.ActualElasticLimit;
            if (document_limit.HasValue)
            {
                // The limit in per mille divided by the slope in per mille per kN gives kN, and
                // ×1000 turns it into newtons for recalcResults. Example: a 2 ‰ limit with slope
                // 0.5 ‰/kN gives 4 kN, i.e. 4000 N.
                double fmaxNewton = document.ActualElasticLimit.Value.PartsPerThousand / lineSlope * 1000;
                recalcResults(fmaxNewton);
            }
            else
            {
                SetResultLabelVisibility(false);
            }
        }

        #endregion

        #region Data Processing Methods

        /// <summary>
        /// Filters datapoints in list to remove taring force offset
        /// </summary>
        /// <param name="inp">Datapoints to be filtered</param>
        /// <returns>Filtered datapoints</returns>
        private static List<ForceInclino> FilterTaraForce(List<ForceInclino> inp)
        {
            // The first sample's force is the tare, and it is subtracted from every sample, so the
            // first point becomes zero. Example: 5, 7, 12 kg become 0, 2, 7 kg, with each
            // inclination copied unchanged.
            var outp = new List<ForceInclino>();
            if (inp != null && inp.Count > 0)
            {
                var taraF = inp[0].ForceKg;
                foreach (ForceInclino f in inp)
                    outp.Add(new ForceInclino(f.ForceKg - taraF, f.InclinoDeg));
                return outp; //dont return sorted array, property of force or inclino not considered
            }
            // Null or empty input comes back as the same reference, not as a new list.
            return inp;
        }

        /// <summary>
        /// Filters datapoints in list to remove decreasing force change trend
        /// </summary>
        /// <param name="inp">Datapoints to be filtered</param>
        /// <returns>Filtered</returns>
        private static List<ForceInclino> FilterMonoF(List<ForceInclino> inp)
        {
            var outp = new List<ForceInclino>();
            if (inp != null && inp.Count > 0)
            {
                // A sample is kept only if its force exceeds the last kept force, so the output is
                // strictly increasing; the very low start value lets the first sample through.
                // Example: 1, 3, 2, 4, 4 keeps 1, 3, 4.
                var f_prev = -1e11f; //ZedGraph axes work bad with too large numbers
                foreach (ForceInclino f in inp)
                {
                    if (f.ForceKg > f_prev)
                    {
                        outp.Add(new ForceInclino(f.ForceKg, f.InclinoDeg));
                        f_prev = f.ForceKg;
                    }
                }
                return outp;
            }
            return inp;
        }

        /// <summary>
        /// Filters datapoints in list to remove decreasing inclination change trend
        /// </summary>
        /// <param name="inp">Datapoints to be filtered</param>
        /// <returns>Filtered</returns>
        private static List<ForceInclino> FilterMonoI(List<ForceInclino> inp)
        {
            var outp = new List<ForceInclino>();
            if (inp != null && inp.Count > 0)
            {
                // The same rule applies to inclination: 0.1, 0.3, 0.2, 0.5 keeps 0.1, 0.3, 0.5.
                var deg_prev = -1e11f;
                foreach (ForceInclino f in inp)
                {
                    if (f.InclinoDeg > deg_prev)
                    {
                        outp.Add(f);
                        deg_prev = f.InclinoDeg;
                    }
                }
                return outp;
            }
            return inp;
        }

        /// <summary>
        /// Wraps Convert.FromBase64String so malformed input yields false and a null array instead
        /// of a FormatException.
        /// </summary>
        private static bool TryParseBase64(string b64encoded, out byte[] result)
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
        /// Parses an inclino line given as plain text or as a base64 encoded Murata or Zennorio inclinometer frame.
        /// </summary>
        /// <param name="rawInclino">The inclino line recieved.</param>
        /// <param name="result">The parsed X and Y angles.</param>
        /// <param name="isMurata">Whether the line came from a Murata inclinometer.</param>
        /// <returns>Is the inclino line sucefully parsed.</returns>
        private static bool parseRawInclino(string rawInclino, out Tuple<float, float> result, out bool isMurata)
        {
            // isMurata is set only by the '8A' branch. A 'WD' input that decodes as base64 is
            // turned into ASCII and parsed again by this method, so its result and flag come from
            // that inner call.
            isMurata = false;
            #region Plain text
            string aX_s;
            string aY_s;
            // The plain-text form is two CRLF-separated lines, each a sign, two integer digits and
            // three decimals. Example: 'X=+01.250\r\nY=-00.500' gives (1.25, -0.5), parsed with
            // the invariant culture whatever the UI culture is.
            Match inclinoMatch = Regex.Match(rawInclino, @"X=([-+]\d\d\.\d\d\d)\r\nY=([-+]\d\d\.\d\d\d)");
            if (inclinoMatch.Success)
            {
                aX_s = inclinoMatch.Groups[1].Value;
                aY_s = inclinoMatch.Groups[2].Value;
                var iXValue = float.Parse(aX_s, System.Globalization.CultureInfo.InvariantCulture);
                var iYValue = float.Parse(aY_s, System.Globalization.CultureInfo.InvariantCulture);
                result = Tuple.Create(iXValue, iYValue);
                return true;
            }
            #endregion
            #region Murata
            //    WD4KgIAAAAAAAAAAAAAAAAAAAAAAAAAA
            if (rawInclino.StartsWith("WD") && TryParseBase64(rawInclino, out var buf))
                return parseRawInclino(Encoding.ASCII.GetString(buf), out result, out isMurata);
            //    8AJ4/1nnx/9072QQT1Vvog==

            if (rawInclino.StartsWith("8A") && TryParseBase64(rawInclino, out var buf2) && MurataInclinoFrame.TryParse(buf2, out MurataInclinoFrame frame))
            {
                // Reached only when the text starts with '8A', decodes as base64 and
                // MurataInclinoFrame.TryParse accepts the bytes; the frame's angles are returned
                // as they are.
                isMurata = true;
                result = Tuple.Create(frame.Deg_X, frame.Deg_Y);
                return true;
            }
            #endregion
            #region Zennorio
            //    //Ip/+LfL+VK49AYAZABkAHA=
            if (rawInclino.StartsWith("//") && TryParseBase64(rawInclino, out var buf3) && ZennorioInclinometer3Frame.TryParse(buf3, out ZennorioInclinometer3Frame frame3) && frame3.IsValid)
            {
                // The '//' branch also requires frame3.IsValid, and its angles are cast to float.
                result = Tuple.Create((float)frame3.Deg_X, (float)frame3.Deg_Y);
                return true;
            }
            #endregion
            // Input matching none of the forms ends here with a null result, including an '8A' or
            // '//' prefix whose decode or frame parse fails, and a 'WD' prefix that is not valid
            // base64.
            result = null;
            return false;
        }

        /// <summary>
        /// Converts one raw scale line to a force on the kilogram-force scale. It tries the old
        /// Rinstrum pattern, then the new one, then LineScale3, and any exception or unparsable
        /// number yields NaN.
        /// </summary>
        internal static float parseRawForceValue(PullingCollect.RinstrumUnits.Units rinstrum_unit, string forceRaw, float fmul)
        {
            try
            {
                Match m = ProjectFile.OldRinstrumRegex.Match(forceRaw);
                if (!m.Success)
                {
                    m = ProjectFile.NewRinstrumRegex.Match(forceRaw);
                    if (!m.Success)
                        return ParseLineScale3(forceRaw);
                }

                var valueString = m.Groups["value"].Value;

                if (!float.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedValue))
                    return float.NaN;

                // The sign is a separate group, and any text other than '-' counts as positive,
                // e.g. sign '-' with value '12.5' gives -12.5.
                float sign = m.Groups["sign"].Value == "-" ? -1 : 1;
                parsedValue *= sign;
                // With no unit configured (the enum default), the value is multiplied by fmul. If
                // the value text also matches KnRinstrumRegex, it is treated as kilonewtons: with
                // fmul 1, 1.5 becomes 1500 / 9.8084 ≈ 152.9.
                if (rinstrum_unit == default(PullingCollect.RinstrumUnits.Units))
                {
                    parsedValue = parsedValue * fmul;
                    if (ProjectFile.KnRinstrumRegex.Match(valueString).Success)
                    {
                        parsedValue = parsedValue * 1000 / 9.8084f;
                    }
                }
                else
                {

                    // A configured unit ignores fmul. Newton values are divided by 9.8084, e.g.
                    // 98.084 N gives 10, and kilonewtons are multiplied by 1000 first; any other
                    // unit passes through unchanged.
                    parsedValue = rinstrum_unit switch
                    {
                        RinstrumUnits.Units.KilogramForce => parsedValue,
                        RinstrumUnits.Units.Kilonewton => parsedValue * 1000 / 9.8084f,
                        RinstrumUnits.Units.Newton => parsedValue / 9.8084f,
                        _ => parsedValue
                    };
                }
                return parsedValue;

            }
            catch
            {
                // Every failure reaches callers only as NaN, never as an exception.
                return float.NaN;
            }
        }

        /// <summary>
        /// Fallback for lines that neither Rinstrum pattern matches: a LineScale3 raw string yields
        /// its AbsoluteValue in kilograms-force, and anything else yields NaN.
        /// </summary>
        private static float ParseLineScale3(string raw)
        {
            if (LineScale3RawFrameBytes.IsRawString(raw))
            {
                return (float)LineScale3RawFrameBytes.ParseRawString(raw).AbsoluteValue.KilogramsForce;
            }
            return float.NaN;
        }
        /// <summary>
        /// Returns the middle of three values: b if it lies between a and c in either order, else a
        /// if it lies between b and c, else c. Example: (5, 1, 3) rejects b = 1 and a = 5, so it
        /// returns 3.
        /// </summary>
        private static float GetMedian3(float a, float b, float c) => a <= b && b <= c || a >= b && b >= c ? b : b <= a && a <= c || b >= a && a >= c ? a : c;
        #endregion
    }
}
