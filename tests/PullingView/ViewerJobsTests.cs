/*
 * End-to-end tests that drive the viewer's main window the way a user would. Each test hands its
 * body to Viewer.Run so it runs on the one shared UI thread, starts a fresh MainForm, and loads
 * try projects made by Viewer. The tests reach private controls and handlers by field or method
 * name through reflection, and they answer modal dialogs through Viewer.Answering while an action
 * runs. They share the static command-line options, AppSettings and the settings folder under
 * Viewer.Dir, so a test that changes any of these sets them back before it ends. Each test closes
 * its window with Viewer.Close, or closes and disposes it itself.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EldaRia;
using EldaRia.EN1991;
using Newtonsoft.Json.Linq;
using Tests.EldaRia;
using PullingView;
using Xunit;

namespace Tests.PullingView
{
    /// <summary>
    /// The viewer's jobs, each through the main window as Program.Main creates it, on the try
    /// projects of <see cref="Viewer"/>.
    /// </summary>
    public class ViewerJobsTests
    {
        /// <summary>
        /// Reads a control field of the form by name; a wrong name or type fails inside Viewer.Get,
        /// not here.
        /// </summary>
        static T C<T>(MainForm f, string name) where T : class => Viewer.Get<T>(f, name);

        /// <summary>
        /// Presses either a Button or a ToolStripItem field; any other control type throws
        /// InvalidCastException. The 100 ms pump afterwards lets the messages and handlers queued
        /// by the click run before the caller checks the result.
        /// </summary>
        static void Click(MainForm f, string name)
        {
            object o = Viewer.Get<object>(f, name);
            if (o is Button b) b.PerformClick(); else ((ToolStripItem)o).PerformClick();
            Viewer.Pump(100);
        }

        static void Open(MainForm f, string path)
        {
            // Delivers the path over InterProcessComm to the viewer's IPC id instead of through
            // the Open button, so no file dialog appears. It then waits until the document has
            // that path and the Fmax label is visible, which is the sign that the results have
            // been computed.
            new InterProcessComm.Sender(InterProcessComm.ViewerIpcId).Send(path);
            Viewer.PumpUntil(() => f.document?.FilePath == path && C<Label>(f, "lbFmaxValue").Visible);
        }

        /// <summary>
        /// Short alias so the dialog handlers below fit on one line.
        /// </summary>
        static bool Accept(Form d, string path) => Viewer.AcceptFileDialog(d, path);

        [Fact]
        public void OpensAProjectByCommandLineOpenButtonRecentListAndSecondLaunch()
        {
            Viewer.Run(() =>
            {
                string pul = Viewer.MakePul("open_pul"), json = Viewer.MakeJson("open_json"), pit = Viewer.MakePit("open_pit");
                // Writes the static options through the backing field of Program's auto-property.
                // They are set only around Start and cleared right after it, otherwise every later
                // Start in other tests would open this project too.
                var options = typeof(Program).GetField("<CmdLineOptions>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic);
                options.SetValue(null, new CommandLineOptions { ProjectFile = pul });
                var f = Viewer.Start();
                options.SetValue(null, null);
                Assert.Equal(pul, f.document.FilePath);
                Assert.Equal("open_pul", C<TextBox>(f, "tbName").Text);

                // The Open button shows a file dialog, and Accept types the .pit path into it and
                // confirms.
                Viewer.Answering(() => Click(f, "btOpen"), d => Accept(d, pit));
                Viewer.PumpUntil(() => f.document.FilePath == pit);
                // The 8 comes from UservalueHk in MakePit, shown with two decimals.
                Assert.Equal(NumberFormatter.Format(8, 2), C<TextBox>(f, "tbRopeHeight").Text);
                // The .pit's wind speed, crown area and crown centre height fill the manual entry boxes.
                Assert.Equal(new[] { 32.7, 60, 11 }.Select(v => NumberFormatter.Format(v, 2)),
                    new[] { "tbWind", "tbCrownArea", "tbCrownCenterHeight" }.Select(n => C<TextBox>(f, n).Text));

                Click(f, "btRecent");
                var recent = C<ListBox>(f, "lbRecent");
                // Both earlier opens put the .pul on the recent list under its file name. If it is
                // missing, IndexOf gives -1 and the PumpUntil below times out.
                recent.SelectedIndex = recent.Items.Cast<string>().ToList().IndexOf("open_pul.pul");
                Click(f, "btOpenRecent");
                Viewer.PumpUntil(() => f.document.FilePath == pul);

                // A second launch with a file, while this one holds the single-instance mutex.
                options.SetValue(null, new CommandLineOptions { ProjectFile = json });
                // Program.Main is private, so it is called by reflection with empty arguments on
                // its own thread; that second run sees the json options set above.
                var main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                using (var mutex = new Mutex(false, "Global\\4zb41688-59d6-419d-8b52-dfd18625a408"))
                {
                    // A zero timeout takes the named mutex at once on this UI thread, so the
                    // second Main finds it already held.
                    mutex.WaitOne(0);
                    var second = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
                    second.Start();
                    // Pumping here lets the window receive the path the second run hands over. The
                    // wait ends only when that thread has returned and the json is the open
                    // document.
                    Viewer.PumpUntil(() => !second.IsAlive && f.document.FilePath == json);
                    // A Mutex has to be released by the thread that acquired it, which is why this
                    // happens here rather than on the second thread.
                    mutex.ReleaseMutex();
                }
                options.SetValue(null, null);
                Assert.Equal("open_json", C<TextBox>(f, "tbName").Text);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void ShowsThePlotResultsFiltersAndTabs()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                Open(f, Viewer.MakePul("results_pul"));

                // These are the rope height 8, anchor level 1 and anchor distance 20 that Meta
                // writes, so the label must show the same angle in degrees.
                double alpha = CalcUtil.Alpha(8, 1, 20);
                Assert.Equal(NumberFormatter.Format(CalcUtil.RadToDeg(alpha), 2), C<Label>(f, "lbAlphaValue").Text);
                // Spaces are stripped before parsing, because the formatted number may group its
                // digits with them.
                double fmax = double.Parse(C<Label>(f, "lbFmaxValue").Text.Replace(" ", ""), Zennorio.WinForms.Utils.WinFormsUtils.NumberCulture);
                // The curve only reaches 30 kN while the tree fails at 40 kN, so the extrapolated
                // Fmax is checked to within ±10 % rather than for an exact value.
                Assert.InRange(fmax, Viewer.FmaxN * 0.9, Viewer.FmaxN * 1.1);
                // Crown area 60, wind 32.7, drag 0.25 and centre height 11 all come from Meta.
                double mWind = CalcUtil.M_wind(60, 32.7, 0.25, 11);
                Assert.Equal(NumberFormatter.Format(mWind, 0), C<Label>(f, "lbMwindValue").Text);
                // The safety factor is rebuilt from the displayed Fmax, so the label's rounding is
                // part of the expected value.
                Assert.Equal(NumberFormatter.Format(CalcUtil.SF(CalcUtil.M_max(fmax, 8, alpha), mWind), 2), C<Label>(f, "lbSFValue").Text);
                var pane = C<ZedGraph.ZedGraphControl>(f, "zedGraph").GraphPane;
                // The .pul holds 120 rows, so more than 50 plotted points means the data reached
                // the plot.
                Assert.True(pane.CurveList.Sum(c => c.Points.Count) > 50);
                // A .pul has no dlen values, so the elastometer tab must be left out.
                Assert.False(C<TabControl>(f, "tcResults").TabPages.Contains(C<TabPage>(f, "tpElasto1")));

                // Filters off: no fit, the results give way to the code's note.
                C<CheckBox>(f, "ckFilterMonoF").Checked = false;
                Viewer.Pump(100);
                Assert.True(C<Label>(f, "lbResultsOnly").Visible);
                C<CheckBox>(f, "ckFilterMonoF").Checked = true;
                Viewer.Pump(100);
                Assert.False(C<Label>(f, "lbResultsOnly").Visible);

                // The JSON project holds a second inclinometer and the elastometer.
                Open(f, Viewer.MakeJson("results_json"));
                var tabs = C<TabControl>(f, "tcResults");
                // MakeJson writes inclino2 and dlen, which bring in the second-inclinometer and
                // elastometer tabs.
                Assert.True(tabs.TabPages.Contains(C<TabPage>(f, "tpInclino2")));
                tabs.SelectedTab = C<TabPage>(f, "tpElasto1");
                Viewer.Pump(200);
                Assert.True(C<Label>(f, "lbFmaxValue").Visible);
                // The elastometer plot shows strain, whose axis title is in per mille.
                Assert.Contains("‰", pane.YAxis.Title.Text);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void EditedInputsAndTreeSpeciesChangeTheResults()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                Open(f, Viewer.MakeJson("edit_json"));
                var rope = C<TextBox>(f, "tbRopeHeight");
                string mmax = C<Label>(f, "lbMmaxValue").Text;
                rope.Text = "12";
                Viewer.Pump(100);
                // A valid entry goes straight into the document's rope_height, and the moment is
                // recomputed from it.
                Assert.Equal(12, f.document.GetDouble("rope_height"));
                Assert.NotEqual(mmax, C<Label>(f, "lbMmaxValue").Text);
                Assert.True(f.document.HasChanged);

                rope.Text = "";
                // These checks run without pumping: empty text and text that will not parse turn
                // the box red, while the document keeps the last valid value, 12.
                Assert.Equal(Color.Red, rope.BackColor);
                rope.Text = "1x";
                Assert.Equal(Color.Red, rope.BackColor);
                Assert.Equal(12, f.document.GetDouble("rope_height"));

                // The finder dialog of ZennorioTaxonomy2WinForms opens from the species box.
                var species = C<Zennorio.Taxonomy2.WinForms.Taxonomy2RecentListView>(f, "taxonomy2RecentListView");
                // The species box's handler is invoked directly by reflection with the box as
                // sender. Cancel dismisses the finder, and seen proves that a modal window
                // actually appeared.
                var seen = Viewer.Answering(() => Viewer.Call(f, "taxonomy2RecentListView_FindTreeSpeciesClicked", species, EventArgs.Empty),
                    d => { d.DialogResult = DialogResult.Cancel; return true; });
                Assert.NotEmpty(seen);

                // A species from the recent list sets the drag factor and locks its box.
                var node = Zennorio.Taxonomy2.LatestTaxonomy.GetOrWaitForDB().Nodes.First(n => n.Constants.ContainsKey("Wessolly Drag Factor"));
                species.SelectedNode = node;
                Viewer.Pump(100);
                Assert.Equal(node, species.SelectedNode);
                // The species is stored in the project as the node id in text form.
                Assert.Equal(node.Id.ToString(), f.document.GetString("tree_species_id"));
                Assert.Equal(node, f.document.TreeSpecies);
                Assert.True(C<TextBox>(f, "tbDrag").ReadOnly);
                // The drag text uses at most two decimals in the app's number culture.
                Assert.Equal(node.DragFactor_Wessolly.ToString("0.##", Zennorio.WinForms.Utils.WinFormsUtils.NumberCulture), C<TextBox>(f, "tbDrag").Text);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void SavesSavesAsAsksBeforeClosingAndKeepsBackups()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                string path = Viewer.MakeJson("save_json");
                Open(f, path);
                C<TextBox>(f, "tbName").Text = "saved name";
                Click(f, "btSave");
                Assert.False(f.document.HasChanged);
                // Saving a JSON project rewrites it as SQLite; the first 15 characters are the
                // SQLite header.
                Assert.StartsWith("SQLite format 3", File.ReadAllText(path).Substring(0, 15));

                string copy = Path.Combine(Viewer.Dir, "save_copy.pul");
                // Save As moves the document onto the new path, leaving the original file as it
                // was saved.
                Viewer.Answering(() => Click(f, "saveAsToolStripMenuItem"), d => Accept(d, copy));
                Assert.Equal(copy, f.document.FilePath);

                // Reopened, the saved project holds the edit.
                Open(f, path);
                Assert.Equal("saved name", C<TextBox>(f, "tbName").Text);

                C<TextBox>(f, "tbName").Text = "unsaved";
                // Backups live in the settings folder, which the harness points into Viewer.Dir.
                string backups = Path.Combine(AppSettings.SettingsDirPath, "backup");
                int before = Directory.Exists(backups) ? Directory.GetFiles(backups).Length : 0;
                // Answering No discards the edit. The question is expected to name the project or
                // its file.
                var seen = Viewer.Answering(() => { f.Close(); Viewer.Pump(200); }, d => { d.DialogResult = DialogResult.No; return true; });
                Assert.Contains(seen, s => s.Contains("saved name") || s.Contains("save_json"));
                // GetFiles throws if the folder is missing, so closing must create it as well as
                // add a file to it.
                Assert.True(Directory.GetFiles(backups).Length > before);
                f.Dispose();
            });
        }

        [Fact]
        public void ComputesClassicAndEN1991BiomechanicsAndSavesThemWithTheProject()
        {
            Viewer.Run(() =>
            {
                // A project with a crown drawing as EldaRia's dialog saves it (tests/EldaRia's photo and shapes).
                JObject drawn;
                // The drawing is computed without showing EldaRia's dialog, under a throwaway
                // parent form, and File.ReadAllBytes loads the images into the JSON.
                using (var parent = new Form())
                    drawn = BiomechForm.CalculateOnly(parent, EldaRiaHarness.Output(EldaRiaHarness.MakePhoto(), EldaRiaHarness.State()), true)
                        .ToImageJSON(File.ReadAllBytes);
                string path = Viewer.MakeJson("biomech_json", drawn);
                var f = Viewer.Start();
                Open(f, path);
                var torque = C<Label>(f, "en1991TorqueValueLabel");
                Assert.EndsWith(" Nm", torque.Text);
                string torqueText = torque.Text;
                // With the EN 1991 model the wind moment is the drawing's torque.
                Assert.Equal(torqueText, C<Label>(f, "lbMwindValue").Text + " Nm");

                // The dialog of EldaRia opens on the drawing and gives it back.
                EldaRiaHarness.RunDialog<object>(() => { Click(f, "showEN1991BiomechanicsButton"); return null; },
                    form => EldaRiaHarness.Find<Button>(form, "okButton").PerformClick());
                // Confirming the dialog unchanged must leave the torque as it was.
                Assert.Equal(torqueText, torque.Text);

                // Classic model from the photo: the wind speed comes from the drawing's parameters.
                var tabs = C<TabControl>(f, "biomechTabControl");
                tabs.SelectedTab = C<TabPage>(f, "classicBiomechTabPage");
                // Index 1 picks the photo-based choice, which makes the wind box read-only and
                // fills it from the drawing.
                C<ComboBox>(f, "uniformBiomechComboBox").SelectedIndex = 1;
                Viewer.Pump(200);
                Assert.True(C<TextBox>(f, "tbWind").ReadOnly);
                Assert.Equal(NumberFormatter.Format(30, 2), C<TextBox>(f, "tbWind").Text);
                double area = double.Parse(C<TextBox>(f, "tbCrownArea").Text, Zennorio.WinForms.Utils.WinFormsUtils.NumberCulture);
                double height = double.Parse(C<TextBox>(f, "tbCrownCenterHeight").Text, Zennorio.WinForms.Utils.WinFormsUtils.NumberCulture);
                // Area and height are read back from the boxes, and drag 0.25 is from Meta, so the
                // moment must follow the wind value taken from the drawing.
                Assert.Equal(NumberFormatter.Format(CalcUtil.M_wind(area, 30, 0.25, height), 0), C<Label>(f, "lbMwindValue").Text);

                // Saved with the project and back after reopening.
                Click(f, "btSave");
                Open(f, Viewer.MakeJson("biomech_other"));
                // A project without a drawing shows N/A, which shows the torque label is refreshed
                // on open.
                Assert.Equal("N/A", torque.Text);
                Open(f, path);
                Assert.Equal(torqueText, torque.Text);
                // The classic choice was saved, so the combo does not come back at index 0.
                Assert.False(C<ComboBox>(f, "uniformBiomechComboBox").SelectedIndex == 0);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void ExportsThePlotImage()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                Open(f, Viewer.MakePit("export_pit"));
                string png = Path.Combine(Viewer.Dir, "export.png");
                Viewer.Answering(() => Click(f, "exportPlotToolStripMenuItem"),
                    d => d is Zennorio.WinForms.Utils.ExportImageForm ? (d.DialogResult = DialogResult.OK) == DialogResult.OK : Accept(d, png));
                // A readable image at least 100 pixels wide shows the plot was rendered.
                using (var image = Image.FromFile(png))
                    Assert.True(image.Width >= 100);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void CopiesTheResultsToTheClipboard()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                Open(f, Viewer.MakePul("clip_pul"));
                Click(f, "copyToClipboardButton");
                string text = Clipboard.GetText();
                Assert.Contains("clip_pul", text);
                // The copied results are tab-separated: name, the Fmax label's exact text, then
                // the unit N.
                Assert.Contains("F_max\t" + C<Label>(f, "lbFmaxValue").Text + "\tN", text);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void SwitchesTheLanguage()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                var languages = C<ComboBox>(f, "languagesComboBox");
                // Choosing an entry switches the interface at once and stores the culture in
                // AppSettings.
                languages.SelectedIndex = languages.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith("Deutsch"));
                Viewer.Pump(100);
                Assert.Equal("Speichern", C<Button>(f, "btSave").Text);
                Assert.Equal("de", AppSettings.GuiLanguage.TwoLetterISOLanguageName);
                languages.SelectedIndex = languages.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith("English"));
                Viewer.Pump(100);
                Assert.Equal("Save", C<Button>(f, "btSave").Text);

                // An unknown language in language.txt keeps the language and loads the other settings.
                string languageFile = Path.Combine(AppSettings.SettingsDirPath, "language.txt");
                AppSettings.LastReportTemplateFilePath = "kept.docx";
                AppSettings.TrySaveSettingsIfChanged(true);
                AppSettings.LastReportTemplateFilePath = null;
                // The template path is saved, cleared in memory and then reloaded, so its return
                // proves the other settings still load despite the bad language.
                File.WriteAllText(languageFile, "xx-NOPE");
                AppSettings.TryLoadSettings(true);
                // language.txt is set back before the checks run, so a failing assert cannot leave
                // later tests with the unknown language.
                File.WriteAllText(languageFile, "en-US");
                Assert.Equal("kept.docx", AppSettings.LastReportTemplateFilePath);
                Assert.Equal("en", AppSettings.GuiLanguage.TwoLetterISOLanguageName);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void ShowsAboutAndTheManual()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                // Closing the dialog is enough; seen holds its title and text.
                var seen = Viewer.Answering(() => Click(f, "aboutToolStripMenuItem"), d => { d.Close(); return true; });
                Assert.Contains(seen, s => s.Contains("PullingView v1.33.0"));

                // The manual ships beside the exe. Mono cannot shell-open a document (it only
                // executes files), so here the code's own error handling reports the failure.
                string manual = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "pullingtest_manual.pdf");
                // The file has to be there and start with the PDF signature.
                Assert.StartsWith("%PDF", File.ReadAllText(manual));
                seen = Viewer.Answering(() => Click(f, "showManualToolStripMenuItem"), d => { d.Close(); return true; });
                // The error message reported by the viewer contains the name of the handler that
                // failed.
                Assert.Contains(seen, s => s.Contains("showManualToolStripMenuItem_Click"));
                Viewer.Close(f);
            });
        }
    }
}
