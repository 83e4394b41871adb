/*
 * These tests drive the viewer's File ▸ Save report end to end. Each test starts the viewer, opens
 * a generated project and calls SaveReport, which clicks the menu item and passes each modal
 * window that comes up to an ordered list of steps: Report, Target, Message, Cancel or lambdas
 * written in the test. A step that does not recognise its window returns false and is offered the
 * next window instead. The saved .docx is opened as a zip to check the text of word/document.xml
 * and the entries under word/media/. Tests that add user templates give them Guid-suffixed names
 * and delete them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PullingView;
using PullingView.Report;
using Tests.EldaRia;
using Tests.PullingView;
using Xunit;

namespace Tests.Report
{
    /// <summary>
    /// File ▸ Save report of the viewer, started as Program.Main starts it (<see cref="Viewer"/>).
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Short alias for Viewer.Get, so the control lookups below stay on one line.
        /// </summary>
        static T C<T>(Form f, string name) where T : class => Viewer.Get<T>(f, name);

        /// <summary>
        /// Clicks File ▸ Save report and handles the windows that come up, the top one at a time,
        /// with the steps in turn (a step returns true when it is done with its window). Returns
        /// the texts of the message boxes.
        /// </summary>
        static List<string> SaveReport(MainForm f, params Func<Form, bool>[] steps)
        {
            // next is the index of the step still waiting for its window; it moves on only when
            // that step returns true, so steps are consumed strictly in order.
            int next = 0;
            var messages = new List<string>();
            var clock = Stopwatch.StartNew();
            // The callback returns false only when d is not the top modal window. For the top
            // window it returns true, whether or not a step used it.
            Viewer.Answering(() => ((ToolStripItem)C<object>(f, "saveReportToolStripMenuItem")).PerformClick(), d =>
            {
                // Only the topmost visible modal form is handled. While a file dialog is open over
                // the report dialog, the report dialog is skipped and the Report step cannot fire
                // on it again.
                if (d != Application.OpenForms.Cast<Form>().Last(x => x.Visible && x.Modal))
                    return false;
                // A message box may be offered more than once, so its text is added only the first
                // time.
                if (d.GetType().Name == "MessageBoxForm" && !messages.Contains(Viewer.MessageText(d)))
                    messages.Add(Viewer.MessageText(d));
                // After 30 s the top window is cancelled instead of being handed to a step. A test
                // stuck on an unexpected window then unwinds, and the Assert below fails because
                // next is short of steps.Length.
                if (clock.Elapsed > TimeSpan.FromSeconds(30))
                    d.DialogResult = DialogResult.Cancel;
                else if (next < steps.Length && steps[next](d))
                    next++;
                return true;
            });
            // Every step must have run. With Report() and Target(path) that means next reached 2.
            Assert.Equal(steps.Length, next);
            return messages;
        }

        /// <summary>In the report dialog: selects the template by name (null: as offered) and saves.</summary>
        static Func<Form, bool> Report(string template = null, bool withBiomechImage = false) => d =>
        {
            // Returning false keeps this step waiting, so it ignores windows until a ReportForm is
            // on top.
            if (!(d is ReportForm))
                return false;
            var list = C<ListBox>(d, "templateFilesListBox");
            // With null the template preselected by the dialog is kept;
            // OffersTheAddedUserTemplateFirstNextTime relies on that preselection.
            if (template != null)
                list.SelectedItem = template;
            if (withBiomechImage)
                C<CheckBox>(d, "addBiomechImageCheckBox").Checked = true;
            // The click is posted so the callback returns first. The file dialog that the save
            // button opens then arrives as a new window for the next step.
            d.BeginInvoke((Action)(() => C<Button>(d, "saveReportButton").PerformClick()));
            return true;
        };

        /// <summary>In the file dialog: accepts the path (after this step's turn, so a question it asks comes next).</summary>
        static Func<Form, bool> Target(string path) => d =>
        {
            // Any window that is neither the report dialog nor a message box is taken to be the
            // file dialog.
            if (d is ReportForm || d.GetType().Name == "MessageBoxForm")
                return false;
            // Posting the accept lets this step finish first, so a message box raised by accepting
            // the path reaches the following step.
            d.BeginInvoke((Action)(() => Viewer.AcceptFileDialog(d, path)));
            return true;
        };

        static Func<Form, bool> Message(DialogResult answer) => d =>
        {
            if (d.GetType().Name != "MessageBoxForm")
                return false;
            d.DialogResult = answer;
            return true;
        };

        /// <summary>
        /// The assignment in the condition cancels the report dialog and always compares equal, so
        /// the step returns true for a ReportForm and false for any other window.
        /// </summary>
        static Func<Form, bool> Cancel => d => d is ReportForm && (d.DialogResult = DialogResult.Cancel) == DialogResult.Cancel;

        static (string document, string[] media) ReadDocx(string path)
        {
            // A .docx is a zip: the body text is in word/document.xml and the images are entries
            // under word/media/.
            using (var zip = ZipFile.OpenRead(path))
            using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                return (reader.ReadToEnd(), zip.Entries.Where(e => e.FullName.StartsWith("word/media/")).Select(e => e.FullName).ToArray());
        }

        /// <summary>
        /// A JSON project with drawn biomechanics: a crown photo, its drawn shapes and its EN 1991 result.
        /// </summary>
        static string MakeJsonWithBiomechanics(string name, out byte[] photo)
        {
            // Starts from the plain JSON project and adds an en1991_biomech object with a photo,
            // the drawn shapes' state and a result.
            string path = Viewer.MakeJson(name);
            var o = JObject.Parse(File.ReadAllText(path));
            // The photo bytes are handed back through photo, so the test can check that the
            // report's image is not a plain copy of it.
            photo = EldaRiaHarness.Convert(EldaRiaHarness.MakePhoto()).Bytes;
            o["en1991_biomech"] = new JObject
            {
                ["imageFileName"] = "crown.jpg",
                ["imageBase64"] = Convert.ToBase64String(photo),
                ["guiParameters"] = EldaRiaHarness.State(),
                ["en1991Result"] = new JObject { ["crownArea_m2"] = 55.5, ["trunkArea_m2"] = 3.0, ["torque_Nm"] = 123456.0 },
            };
            // The edited object is written back over the same file, whose path is returned.
            File.WriteAllText(path, o.ToString());
            return path;
        }

        /// <summary>
        /// User templates live in this folder. The tests write real files there and remove them
        /// afterwards.
        /// </summary>
        static string TemplateDir => TemplateList.TemplateDirPath;

        /// <summary>
        /// Deletes every .docx whose name starts with prefix. The Guid suffix in each test's name
        /// keeps this to that test's own files.
        /// </summary>
        static void DeleteUserTemplates(string prefix)
        {
            if (Directory.Exists(TemplateDir))
                foreach (var file in Directory.GetFiles(TemplateDir, prefix + "*.docx"))
                    File.Delete(file);
        }

        [Fact]
        public void SavesTheReportOfAProjectWithAndWithoutBiomechanics()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                Viewer.Open(f, Viewer.MakePul("report_plain"));
                string plain = Path.Combine(Viewer.Dir, "report_plain.docx");
                // Report() keeps the offered template, and Target gives the file dialog the .docx
                // path.
                SaveReport(f, Report(), Target(plain));
                var (document, media) = ReadDocx(plain);
                Assert.Contains("report_plain", document);
                Assert.Contains("Rope height on tree (m)", document);
                // The report must carry the same Fmax text the form shows, followed by " N".
                Assert.Contains(C<Label>(f, "lbFmaxValue").Text + " N", document);
                Assert.Contains(C<Label>(f, "lbSFValue").Text, document);
                // No "{{" may be left over from the template's placeholders.
                Assert.DoesNotContain("{{", document);
                // A report without biomechanics holds exactly one image.
                Assert.Single(media);

                Viewer.Open(f, MakeJsonWithBiomechanics("report_biomech", out byte[] photo));
                string biomech = Path.Combine(Viewer.Dir, "report_biomech.docx");
                // The biomechanics image is only added when its check box is ticked, which Report
                // does here.
                SaveReport(f, Report(withBiomechImage: true), Target(biomech));
                (document, media) = ReadDocx(biomech);
                Assert.Contains("report_biomech", document);
                Assert.Contains("Elastic Limit", document);
                Assert.Contains("EN1991", document);
                Assert.Contains(C<Label>(f, "en1991TorqueValueLabel").Text, document);
                // The plots of both inclinometers and the crown photo.
                Assert.Equal(2, media.Count(m => m.EndsWith(".png")));
                // Exactly one JPEG: the crown photo with the shapes drawn on it.
                Assert.Single(media, m => m.EndsWith(".jpeg"));
                // The drawn image is the photo with the shapes: the crown's top (200, 60) in the crown line's red.
                var drawn = new MemoryStream();
                using (var zip = ZipFile.OpenRead(biomech))
                using (var stream = zip.GetEntry(media.Single(m => m.EndsWith(".jpeg"))).Open())
                    stream.CopyTo(drawn);
                Assert.NotEqual(photo, drawn.ToArray());
                // Eleven rows, y 55 to 65, are scanned at x = 200 around the crown's top at y =
                // 60. Any strongly red pixel among them (R > 180, G < 90, B < 90) passes.
                using (var image = new Bitmap(drawn))
                    Assert.Contains(Enumerable.Range(55, 11).Select(y => image.GetPixel(200, y)), c => c.R > 180 && c.G < 90 && c.B < 90);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void ReportsATemplateWithABrokenPlaceholderInsteadOfRenderingIt()
        {
            // The first six hex digits of a Guid make the template name unique and give
            // DeleteUserTemplates a prefix that only this test uses.
            string name = "broken_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Viewer.Run(() =>
            {
                try
                {
                    // The default template with one placeholder left unclosed.
                    Directory.CreateDirectory(TemplateDir);
                    string templatePath = Path.Combine(TemplateDir, name + ".docx");
                    // The broken template is a copy of the default one, so everything in it except
                    // the edited placeholder is known to render.
                    File.Copy(TemplateList.DefaultTemplateFilePath, templatePath);
                    using (var zip = ZipFile.Open(templatePath, ZipArchiveMode.Update))
                    {
                        var entry = zip.GetEntry("word/document.xml");
                        string xml;
                        using (var reader = new StreamReader(entry.Open()))
                            xml = reader.ReadToEnd();
                        // The entry is deleted and written anew, so the shorter text is not
                        // followed by leftover bytes of the old content.
                        entry.Delete();
                        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                            writer.Write(xml.Replace("{{ds.Name.Value}}", "{{ds.Name.Value"));
                    }

                    var f = Viewer.Start();
                    Viewer.Open(f, Viewer.MakePul("report_broken"));
                    string target = Path.Combine(Viewer.Dir, "report_broken.docx");
                    // Report picks the broken template and Target accepts the path. Message(No)
                    // answers the message box that follows, and Cancel then closes the report
                    // dialog, which is shown again after the failure.
                    var messages = SaveReport(f, Report(name), Target(target), Message(DialogResult.No), Cancel);
                    Assert.Contains(messages, m => m.Contains(name) && m.Contains("Unclosed placeholder"));
                    // The failed render must not leave a report file behind.
                    Assert.False(File.Exists(target));
                    Viewer.Close(f);
                }
                finally
                {
                    DeleteUserTemplates(name);
                }
            });
        }

        [Fact]
        public void ShowsTheCodesMessageWhenTheTargetIsLocked()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                Viewer.Open(f, Viewer.MakePul("report_locked"));
                string target = Path.Combine(Viewer.Dir, "report_locked.docx");
                // The target already exists with known text. The FileStream below holds it with
                // FileShare.None for as long as the save is attempted.
                File.WriteAllText(target, "open elsewhere");
                List<string> messages;
                using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    messages = SaveReport(f, Report(), Target(target), Message(DialogResult.Yes), Message(DialogResult.OK), Cancel);
                // The expected text is the translated message with the target's file name filled
                // in.
                Assert.Contains(string.Format(Translations.report_targetLocked_MsgBoxText, "report_locked.docx"), messages);
                // The locked file keeps its content.
                Assert.Equal("open elsewhere", File.ReadAllText(target));
                Viewer.Close(f);
            });
        }

        [Fact]
        public void RefusesAReportInTheTemplateFolderAndAsksAgain()
        {
            string name = "in_templates_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Viewer.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(TemplateDir);
                    var f = Viewer.Start();
                    Viewer.Open(f, Viewer.MakePul("report_folder"));
                    string elsewhere = Path.Combine(Viewer.Dir, "report_folder.docx");
                    // The first Target points into the template folder. After that path is refused
                    // and its message answered with OK, the file dialog comes up again and the
                    // second Target accepts a path elsewhere.
                    var messages = SaveReport(f, Report(), Target(Path.Combine(TemplateDir, name + ".docx")),
                        Message(DialogResult.OK), Target(elsewhere));
                    Assert.Contains(Translations.report_invalidTargetDir_MsgBoxText, messages);
                    // Nothing is written in the template folder; the report is saved at the second
                    // path.
                    Assert.False(File.Exists(Path.Combine(TemplateDir, name + ".docx")));
                    Assert.True(File.Exists(elsewhere));
                    Viewer.Close(f);
                }
                finally
                {
                    DeleteUserTemplates(name);
                }
            });
        }

        [Fact]
        public void OffersTheAddedUserTemplateFirstNextTime()
        {
            string name = "mine_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Viewer.Run(() =>
            {
                try
                {
                    var f = Viewer.Start();
                    string project = Viewer.MakePul("report_mine");
                    Viewer.Open(f, project);
                    // Posted like Report's click, so the copy dialog that the button opens reaches
                    // the next step.
                    Func<Form, bool> addTemplate = d =>
                    {
                        if (!(d is ReportForm))
                            return false;
                        d.BeginInvoke((Action)(() => C<Button>(d, "addTemplateButton").PerformClick()));
                        return true;
                    };
                    // Gives the copy its unique name and closes the copy dialog with OK.
                    Func<Form, bool> nameCopy = d =>
                    {
                        if (!(d is CopyTemplateForm))
                            return false;
                        C<TextBox>(d, "nameTextBox").Text = name;
                        d.DialogResult = DialogResult.OK;
                        return true;
                    };
                    // The copy is selected in the list; the report is saved with it.
                    SaveReport(f, addTemplate, nameCopy, Report(), Target(Path.Combine(Viewer.Dir, "report_mine.docx")));
                    // The added template is stored in the user template folder under the name
                    // typed in.
                    Assert.True(File.Exists(Path.Combine(TemplateDir, name + ".docx")));
                    Viewer.Close(f);

                    // A fresh viewer instance, so the template list is built anew from the folder.
                    f = Viewer.Start();
                    Viewer.Open(f, project);
                    string offered = null;
                    int index = -1;
                    SaveReport(f, d =>
                    {
                        if (!(d is ReportForm))
                            return false;
                        var list = C<ListBox>(d, "templateFilesListBox");
                        (offered, index) = ((string)list.SelectedItem, list.SelectedIndex);
                        return Cancel(d);
                    });
                    Assert.Equal(name, offered);
                    // Only the default template stays above it.
                    Assert.Equal(1, index);
                    Viewer.Close(f);
                }
                finally
                {
                    DeleteUserTemplates(name);
                }
            });
        }
    }
}
