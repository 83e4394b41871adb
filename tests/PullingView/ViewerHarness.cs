using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PullingView;
using Zennorio.Streams.Sqlite;

namespace Tests.PullingView
{
    /// <summary>
    /// Runs the viewer's window on one UI thread for all tests, and makes the try projects:
    /// a .pul written through ZennorioStreamsSqlite the way the collector writes it, a JSON project and a legacy
    /// .pit of PullingtestGui.
    /// </summary>
    internal static class Viewer
    {
        static readonly BlockingCollection<(Action action, TaskCompletionSource<object> done)> work = new BlockingCollection<(Action, TaskCompletionSource<object>)>();

        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "viewertest-" + Path.GetRandomFileName());

        static Viewer()
        {
            Directory.CreateDirectory(Dir);
            // The settings folder (Util.getAppdataDir) of the tries.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            // No project upload from the tries.
            Environment.SetEnvironmentVariable("ZENNORIO_REPOS", Dir);
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var (action, done) in work.GetConsumingEnumerable())
                {
                    try { action(); done.SetResult(null); }
                    catch (Exception ex) { done.SetException(ex); }
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs the test body on the UI thread.
        /// </summary>
        internal static void Run(Action action)
        {
            var done = new TaskCompletionSource<object>();
            work.Add((action, done));
            try { done.Task.Wait(); }
            catch (AggregateException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// The window as Program.Main creates it, shown and loaded.
        /// </summary>
        internal static MainForm Start()
        {
            Application.EnableVisualStyles();
            var form = new MainForm();
            form.Show();
            var loaded = Get<TaskCompletionSource<object>>(form, "hasMainFormLoadFinished");
            PumpUntil(() => loaded.Task.IsCompleted);
            return form;
        }

        internal static void PumpUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Condition not met in time.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal static void Pump(int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal static T Get<T>(Form form, string name) where T : class
        {
            return (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(form);
        }

        internal static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        /// <summary>
        /// Answers the next modal windows (message boxes, dialogs) with the given handler while
        /// the action runs; returns the titles of the windows it answered.
        /// </summary>
        internal static List<string> Answering(Action action, Func<Form, bool> answer)
        {
            var seen = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            var main = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is MainForm);
            timer.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f == main || !f.Visible || !f.Modal)
                        continue;
                    seen.Add(f.Text + "|" + MessageText(f));
                    if (answer(f))
                        break;
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return seen;
        }

        /// <summary>
        /// The text of a Mono message box (its labels and its own message field).
        /// </summary>
        internal static string MessageText(Form f)
        {
            var field = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return field?.GetValue(f) as string ?? string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text));
        }

        /// <summary>Closes the window, answering "No" to the unsaved-changes question.</summary>
        internal static void Close(MainForm f)
        {
            Answering(() => { f.Close(); Pump(100); }, d => { d.DialogResult = DialogResult.No; return true; });
            f.Dispose();
        }

        /// <summary>Opens the project with the Open button, discarding unsaved changes, and waits for its results.</summary>
        internal static void Open(MainForm f, string path)
        {
            Answering(() => { Get<Button>(f, "btOpen").PerformClick(); Pump(100); }, d =>
                d.GetType().Name == "MessageBoxForm" ? (d.DialogResult = DialogResult.No) == DialogResult.No : AcceptFileDialog(d, path));
            PumpUntil(() => f.document?.FilePath == path && Get<Label>(f, "lbFmaxValue").Visible);
        }

        /// <summary>
        /// Fills a Mono file dialog's file name box and presses its accept button.
        /// </summary>
        internal static bool AcceptFileDialog(Form f, string path)
        {
            var all = AllControls(f).ToList();
            var nameBox = all.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.Name != "dirComboBox")
                ?? (Control)all.OfType<TextBox>().FirstOrDefault();
            var accept = all.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Save" || b.Text.Replace("&", "") == "Open");
            if (nameBox == null || accept == null)
                return false;
            nameBox.Text = path;
            accept.PerformClick();
            return true;
        }

        internal static IEnumerable<Control> AllControls(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var grand in AllControls(child))
                    yield return grand;
            }
        }

        #region Try projects
        // A tree that fails at 40 kN with the fit starting at 8 kN: tilt follows the code's own curve.
        internal const double FmaxN = 40000, FitStartN = 8000;

        static IEnumerable<(double forceKg, double tiltDeg)> Curve(int count)
        {
            for (int i = 0; i < count; i++)
            {
                double forceN = 30000.0 * i / (count - 1);
                double tilt = forceN <= FitStartN ? 0 : CalcUtil.CalcPhi(forceN, FmaxN, FitStartN);
                yield return (Util.NToKg(forceN), tilt);
            }
        }

        static void Meta(JObject o, string name)
        {
            o["name"] = name;
            o["rope_height"] = 8.0;
            o["tree_anchor_level"] = 1.0;
            o["tree_anchor_distance"] = 20.0;
            o["drag_factor"] = 0.25;
            o["wind_speed"] = 32.7;
            o["crown_area"] = 60.0;
            o["center_height"] = 11.0;
        }

        /// <summary>
        /// A .pul as the collector records it: SQLite with a "metadata" table and "data" rows
        /// (JSON lines with force val/raw and the inclinometer's raw ASCII frame, base64).
        /// </summary>
        internal static string MakePul(string name, bool oldTouchPanel = false)
        {
            string path = Path.Combine(Dir, name + ".pul");
            using (var conn = SqliteUtils.CreateConnectionFromFile(path, false))
            {
                var meta = new DbMetadata(conn, "metadata");
                meta.CreateTableIfMissing();
                var o = new JObject();
                Meta(o, name);
                foreach (var p in o.Properties())
                    meta.Set(p.Name, p.Value.Type == JTokenType.String ? (string)p.Value : ((double)p.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
                meta.Set("force_tara", "0");
                meta.Set("inclino_tara", "0;0");
                // The old touch panel stored no unit and raw whole numbers ten times the force.
                if (!oldTouchPanel)
                    meta.Set("rinstrum_units", "kgf");
                var data = new DbDataTable(conn);
                data.CreateTableIfMissing();
                var rows = new List<JObject>();
                foreach (var (kg, tilt) in Curve(120))
                {
                    string frame = FormattableString.Invariant($"X=+00.000\r\nY={(tilt >= 0 ? "+" : "-")}{Math.Abs(tilt):00.000}");
                    rows.Add(new JObject
                    {
                        ["force"] = new JObject { ["val"] = Math.Round(kg, 1), ["raw"] = oldTouchPanel ? FormattableString.Invariant($"\u0002 {kg * 10:000000}G\u0003") : FormattableString.Invariant($"\u0002 {kg:0000.0}G\u0003") },
                        ["inclino"] = new JObject { ["val"] = tilt, ["raw"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(frame)) },
                    });
                }
                data.AddDatapoints(rows);
            }
            return path;
        }

        /// <summary>
        /// A JSON project: scalars are the metadata, "data" the rows (force and inclino values).
        /// </summary>
        internal static string MakeJson(string name, JObject en1991Biomech = null)
        {
            var o = new JObject();
            if (en1991Biomech != null)
            {
                o["en1991_biomech"] = en1991Biomech;
                o["uses_en1991_biomech"] = true;
            }
            Meta(o, name);
            o["elastic_limit"] = 0.5;
            var data = new JArray();
            foreach (var (kg, tilt) in Curve(80))
                data.Add(new JObject
                {
                    ["force"] = new JObject { ["val"] = kg },
                    ["inclino"] = new JObject { ["val"] = tilt },
                    ["inclino2"] = new JObject { ["val"] = tilt / 2 },
                    // The elastometers lengthen 1 µm per 20 kg.
                    ["dlen"] = new JObject { ["val1"] = kg / 20, ["val2"] = -kg / 25 },
                });
            o["data"] = data;
            string path = Path.Combine(Dir, name + ".pul");
            File.WriteAllText(path, o.ToString());
            return path;
        }

        /// <summary>
        /// A legacy .pit as PullingtestGui saves it (force in tenths of a kg, tilt as X/Y).
        /// </summary>
        internal static string MakePit(string name)
        {
            var doc = new Pullingtest.PullingtestDocument();
            doc.UservalueHk = 8; doc.UservalueDeltah = 1; doc.UservalueL = 20; doc.UservalueCw = 0.25;
            doc.UservalueVw = 32.7; doc.UservalueCrownarea = 60; doc.UservalueHcrowncenter = 11;
            foreach (var (kg, tilt) in Curve(80))
                doc.AddRawLine(new Pullingtest.PullingtestDataPoint(0.3, 0.4 + tilt, kg * 10));
            string path = Path.Combine(Dir, name + ".pit");
            Pullingtest.PullingtestDocument.Save(doc, path);
            return path;
        }
        #endregion
    }
}
