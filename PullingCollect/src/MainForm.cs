using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Zennorio.Log;

namespace PullingCollect
{
    /// <summary>
    /// The collector's window. It talks to the modules only through the bus: it polls its queue on a
    /// timer, shows the devices, limits, alerts and the recording, and sends the user's choices.
    /// </summary>
    public partial class MainForm : Form
    {
        public MessageQueue messageQueue;

        /// <summary>
        /// The open main window, or null before it exists.
        /// </summary>
        internal static Form form;

        /// <summary>
        /// Multiplier of legacy Rinstrum readings.
        /// </summary>
        internal static float force_multiplier = 1f;

        static readonly ConcurrentQueue<string> pendingLogLines = new ConcurrentQueue<string>();

        bool settingsReceived = false;
        bool applyingSettings = false;
        int settingsRequestTicks = 0;
        int recordedDataPoints = 0;
        DateTime alertShownUntil = DateTime.MinValue;
        string lastSentName = null;

        public MainForm()
        {
            InitializeComponent();
            InitializeBluetoothPairing();
            form = this;
            CollectorIpcReceiver.Start();
            string versionText = GetVersionText();
            if (!string.IsNullOrEmpty(versionText))
                this.Text += " v" + versionText;
            foreach (var unit in RinstrumUnits.Values)
                cbRinstrumUnit.Items.Add(RinstrumUnits.ToTranslation(unit));
            applyingSettings = true;
            cbRinstrumUnit.SelectedIndex = Array.IndexOf(RinstrumUnits.Values, PullingView.AppSettings.RinstrumForceUnit);
            applyingSettings = false;
        }

        internal static string GetAppDataDirPath()
        {
            return PullingView.AppSettings.SettingsDirPath;
        }

        /// <summary>
        /// The text of version.txt beside the program, or null.
        /// </summary>
        internal static string GetVersionText()
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "version.txt");
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (Exception ex)
            {
                FLog.Warn("Failed to read version.txt!", ex);
                return null;
            }
        }

        /// <summary>
        /// Logs the exception and offers the error report; callable from any thread.
        /// </summary>
        internal static void HandleException(Exception ex, string message = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            FLog.Error(message ?? "Unhandled exception!", ex, file, member, line);
            AddLog((message ?? "Error") + ": " + ex?.GetType().Name + ": " + ex?.Message);
            if (form != null && !form.IsDisposed)
                PullingErrorReport.HandleUsingErrorReportForm(form, ex, file, member, line, null);
        }

        /// <summary>
        /// Adds a line to the window's log; callable from any thread, also before the window exists.
        /// </summary>
        internal static void AddLog(string message, Exception ex = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            FLog.Debug(message, ex, file, member, line);
            DebugLog.PrintLine(message);
            pendingLogLines.Enqueue(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            messageTimer.Start();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            messageTimer.Stop();
            if (CollectorModule.Instance != null)
                CollectorModule.StopIfRecording();
            AbstractModule.SignalAppExit();
        }

        private void messageTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The settings module starts after this window; ask until it answers.
                if (!settingsReceived && settingsRequestTicks++ % 20 == 0)
                    messageQueue.Send("settings", new { msg = "settings_get" });

                for (Message msg; (msg = messageQueue.TryGet_NonBlocking()) != null;)
                    HandleMessage(msg);

                while (pendingLogLines.TryDequeue(out string line))
                    tbLog.AppendText(line + Environment.NewLine);

                if (lbAlert.Text.Length > 0 && DateTime.UtcNow > alertShownUntil)
                    lbAlert.Text = string.Empty;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void HandleMessage(Message msg)
        {
            JObject m = msg.message;
            msg.whenString("msg", val =>
            {
                switch (val)
                {
                    case "settings_response":
                        if (!settingsReceived)
                        {
                            settingsReceived = true;
                            ApplySettings(m);
                        }
                        break;

                    case "inclino_data":
                        (msg.originator == "inclino2" ? lbInclino2Value : lbInclinoValue).Text =
                            (bool)m["outofrange"] ? "out of range" : Invariant($"{(double)m["distance"]:0.000}°  (x {(float)m["x"]:0.000}, y {(float)m["y"]:0.000})");
                        break;
                    case "force_data":
                        lbForceValue.Text = Invariant($"{(float)m["val"]:0.0} kg");
                        break;
                    case "dlen_data":
                        lbDlenValue.Text = Invariant($"{(float?)m["val1_um"]:0.0} / {(float?)m["val2_um"]:0.0} µm");
                        break;

                    case "inclino_status_change":
                        ShowStatus(msg.originator == "inclino2" ? lbInclino2Status : lbInclinoStatus, (string)m["status"]);
                        break;
                    case "force_status_change":
                        ShowStatus(lbForceStatus, (string)m["val"]);
                        break;
                    case "dlen_status_change":
                        ShowStatus(lbDlenStatus, (string)m["val"]);
                        break;

                    case "inclino_tara":
                        (msg.originator == "inclino2" ? lbInclino2Tara : lbInclinoTara).Text = Invariant($"tare {(float)m["x"]:0.00}; {(float)m["y"]:0.00}");
                        break;
                    case "force_tara":
                        lbForceTara.Text = Invariant($"tare {(float)m["val"]:0.0}");
                        break;
                    case "dlen_tara":
                        lbDlenTara.Text = Invariant($"tare {(float)m["val1"]:0.0}; {(float)m["val2"]:0.0}");
                        break;

                    case "inclino_limit_alert":
                        ShowAlert("Inclination limit exceeded!");
                        break;
                    case "force_limit_alert":
                        ShowAlert("Force limit exceeded!");
                        break;
                    case "elasto_limit_alert":
                        ShowAlert("Elastic limit exceeded!");
                        break;

                    case "collector_reports_recording":
                        bool recording = (bool)m["val"];
                        recordedDataPoints = 0;
                        btStart.Enabled = !recording;
                        btStop.Enabled = recording;
                        btBrowse.Enabled = !recording;
                        lbRecording.Text = recording ? "Recording" : string.Empty;
                        if (recording)
                            lbError.Text = string.Empty;
                        break;
                    case "collector_reporting_data":
                        recordedDataPoints++;
                        lbRecording.Text = "Recording: " + recordedDataPoints + " points";
                        break;
                    case "collector_reporting_filename":
                        lbFile.Text = (string)m["val"];
                        break;
                    case "collector_reports_savedone":
                        AddLog("Saved " + (string)m["val"]);
                        break;
                    case "settings_set":
                        if ((string)m["key"] == "collector_dir")
                            tbFolder.Text = (string)m["val"];
                        break;
                    case "collector_reports_error":
                        lbError.Text = (string)m["val"];
                        AddLog((string)m["val"]);
                        break;
                }
            });
        }

        /// <summary>
        /// Shows the stored settings and hands them to the modules that use them.
        /// </summary>
        private void ApplySettings(JObject settings)
        {
            applyingSettings = true;
            try
            {
                tbFolder.Text = (string)settings["collector_dir"];
                nudInclinoLimit.Value = ToDecimal(settings["inclino_limit"], nudInclinoLimit);
                nudForceLimit.Value = ToDecimal(settings["force_limit"], nudForceLimit);
                if (settings["rinstrum_units"] is JToken units)
                    PullingView.AppSettings.RinstrumForceUnit = RinstrumUnits.FromShortNameToValue((string)units);
                cbRinstrumUnit.SelectedIndex = Array.IndexOf(RinstrumUnits.Values, PullingView.AppSettings.RinstrumForceUnit);
            }
            finally
            {
                applyingSettings = false;
            }
            messageQueue.Broadcast(new { msg = "user_sets_inclinolimit", val = (float)nudInclinoLimit.Value });
            messageQueue.Broadcast(new { msg = "user_sets_forcelimit", val = (float)nudForceLimit.Value });
            messageQueue.Broadcast(new { msg = "user_sets_elasticwarning", val = (float)nudElasticWarning.Value });
            if (settings["dlen_v1_corr"] is JToken v1Corr)
                messageQueue.Broadcast(new { msg = "user_sets_dlen_v1_corr", val = (float)v1Corr });
            if (settings["dlen_v2_corr"] is JToken v2Corr)
                messageQueue.Broadcast(new { msg = "user_sets_dlen_v2_corr", val = (float)v2Corr });
        }

        private static decimal ToDecimal(JToken token, NumericUpDown range)
        {
            decimal value = token == null ? 0 : (decimal)token;
            return Math.Min(range.Maximum, Math.Max(range.Minimum, value));
        }

        private static void ShowStatus(Label label, string status)
        {
            switch (DeviceStatusTracker.Parse(status))
            {
                case DeviceStatusTracker.Status.Alive:
                    label.Text = "connected";
                    label.ForeColor = Color.Green;
                    break;
                case DeviceStatusTracker.Status.LimitAlert:
                    label.Text = "LIMIT";
                    label.ForeColor = Color.Red;
                    break;
                default:
                    label.Text = "no data";
                    label.ForeColor = Color.Gray;
                    break;
            }
        }

        private void ShowAlert(string text)
        {
            lbAlert.Text = text;
            alertShownUntil = DateTime.UtcNow.AddSeconds(2);
        }

        private void btInclinoTara_Click(object sender, EventArgs e)
        {
            messageQueue.Broadcast(new { msg = "inclino_set_tara" });
        }

        private void btForceTara_Click(object sender, EventArgs e)
        {
            messageQueue.Broadcast(new { msg = "force_set_tara" });
        }

        private void btDlenTara_Click(object sender, EventArgs e)
        {
            messageQueue.Broadcast(new { msg = "dlen_set_tara" });
        }

        private void nudInclinoLimit_ValueChanged(object sender, EventArgs e)
        {
            if (!applyingSettings)
                messageQueue.Broadcast(new { msg = "user_sets_inclinolimit", val = (float)nudInclinoLimit.Value });
        }

        private void nudForceLimit_ValueChanged(object sender, EventArgs e)
        {
            if (!applyingSettings)
                messageQueue.Broadcast(new { msg = "user_sets_forcelimit", val = (float)nudForceLimit.Value });
        }

        private void nudElasticWarning_ValueChanged(object sender, EventArgs e)
        {
            if (!applyingSettings)
                messageQueue.Broadcast(new { msg = "user_sets_elasticwarning", val = (float)nudElasticWarning.Value });
        }

        private void cbRinstrumUnit_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (applyingSettings || cbRinstrumUnit.SelectedIndex < 0)
                return;
            PullingView.AppSettings.RinstrumForceUnit = RinstrumUnits.Values[cbRinstrumUnit.SelectedIndex];
            messageQueue.Broadcast(new { msg = "settings_set", key = "rinstrum_units", val = RinstrumUnits.FromValueToShortName(PullingView.AppSettings.RinstrumForceUnit) });
        }

        private void btBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = tbFolder.Text })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                tbFolder.Text = dialog.SelectedPath;
            }
            messageQueue.Broadcast(new { msg = "user_sets_collector_dir", val = tbFolder.Text });
        }

        private void tbName_Leave(object sender, EventArgs e)
        {
            SendName();
        }

        private void SendName()
        {
            if (tbName.Text == lastSentName)
                return;
            lastSentName = tbName.Text;
            messageQueue.Broadcast(new { msg = "meta_name", val = tbName.Text });
        }

        private void nudRopeHeight_ValueChanged(object sender, EventArgs e)
        {
            messageQueue.Broadcast(new { msg = "meta_rope_height", val = (double)nudRopeHeight.Value });
        }

        private void nudAnchorDistance_ValueChanged(object sender, EventArgs e)
        {
            messageQueue.Broadcast(new { msg = "meta_tree_anchor_distance", val = (double)nudAnchorDistance.Value });
        }

        private void btNewTest_Click(object sender, EventArgs e)
        {
            messageQueue.Broadcast(new { msg = "user_new_meta" });
            tbName.Text = string.Empty;
            SendName();
            // The new test keeps the shown rope height and anchor distance.
            nudRopeHeight_ValueChanged(sender, e);
            nudAnchorDistance_ValueChanged(sender, e);
        }

        private void btStart_Click(object sender, EventArgs e)
        {
            SendName();
            messageQueue.Broadcast(new { msg = "user_starts_collector" });
        }

        private void btStop_Click(object sender, EventArgs e)
        {
            messageQueue.Broadcast(new { msg = "user_stops_collector" });
        }

        private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
    }
}
