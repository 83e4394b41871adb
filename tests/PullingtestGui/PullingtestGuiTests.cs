/*
 * Tests the Pullingtest window through a GuiHarness and calls the document and serial reader
 * directly. Most GUI tests start from an imported collector file of 41 rows. They press named
 * controls, sometimes passing a file path for the command to use, and queue answers to questions.
 * They wait for a refresh, then check list views, result labels, graph curves and files on disk.
 * The last three tests use no harness: an import that fails, a file holding other serialized
 * types, and a serial reader whose device goes away.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using com.zennorio.serial;
using Pullingtest;
using Xunit;
using ZedGraph;
using Label = System.Windows.Forms.Label;

namespace Tests.PullingtestGui
{
    public class PullingtestGuiTests
    {
        /// <summary>
        /// Each test that calls this gets a harness loaded with the 41-row collector file and owns
        /// it, disposing it through using. WaitForRefresh makes sure the list and graph show the
        /// imported rows before anything is checked.
        /// </summary>
        static GuiHarness Imported()
        {
            var h = new GuiHarness();
            h.Click("importToolStripMenuItem", h.WriteCollectorFile());
            h.WaitForRefresh();
            return h;
        }

        [Fact]
        public void ImportsCollectorFile()
        {
            using (var h = Imported())
            {
                var list = h.Get<ListView>("listRawData");
                Assert.Equal(41, list.Items.Count);
                // Row 40 starts with 10000 and row 1 with 250 (see the CSV test), so the first
                // column rises by 250 per row.
                Assert.Equal(new[] { "10000", "0.6113", "-0.1996" }, list.Items[40].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            }
        }

        [Fact]
        public void ShowsPlotAndResults()
        {
            using (var h = Imported())
            {
                h.SetText("textBox_hk", "8");
                h.SetText("textBox_deltah", "0.5");
                h.SetText("textBox_l", "25");
                h.SetText("textBox_cw", "0.25");
                h.SetText("textBox_vw", "33");
                h.SetText("textBox_crownarea", "60");
                h.SetText("textBox_hcrowncenter", "12");
                // The labels are only recalculated on refresh, so this wait must follow the last
                // SetText before any label is read.
                h.WaitForRefresh();
                Assert.Equal("Alpha (rad) = 0.29", h.Get<Label>("labelResultAlpha").Text);
                Assert.Equal("F_max (N) = 40000.00", h.Get<Label>("labelResultFmax").Text);
                Assert.Equal("M_max (Nm) = 306504.41", h.Get<Label>("labelResultMmax").Text);
                Assert.Equal("M_wind (Nm) = 117612.00", h.Get<Label>("labelResultMwind").Text);
                // The expected values agree with each other: 306504.41 / 117612.00 is about 2.606,
                // which rounds to the SF shown.
                Assert.Equal("SF = 2.61", h.Get<Label>("labelResultSF").Text);
                var curves = h.Get<ZedGraphControl>("zedGraphControl").GraphPane.CurveList;
                Assert.Equal(new[] { "Data", "Function" }, curves.Select(c => c.Label.Text));
                // The Data curve has one point per raw row, so its count matches the 41 rows in
                // the list.
                Assert.Equal(41, curves[0].Points.Count);
            }
        }

        [Fact]
        public void SavesPit()
        {
            using (var h = Imported())
            {
                h.SetText("textBox_hk", "8");
                string pit = h.File("tree.pit");
                h.Click("saveToolStripMenuItem", pit);
                // A successful save puts the file path into the window title.
                Assert.Equal("Pulling Test - " + pit, h.Form.Text);
                var back = new PullingtestDocument();
                PullingtestDocument.Load(back, pit);
                Assert.Equal(41, back.RawData.Count);
                // Reading the file back into a new document confirms that both the raw rows and
                // the entered Hk value were written.
                Assert.Equal(8, back.UservalueHk);

                // After New, Save asks for a name instead of overwriting the saved file.
                h.Click("newToolStripMenuItem");
                h.WaitForRefresh();
                h.Click("saveToolStripMenuItem", h.File("new.pit"));
                // Reading tree.pit again and finding all 41 rows shows that the save after New
                // went to new.pit and left the old file unchanged.
                PullingtestDocument.Load(back, pit);
                Assert.Equal(41, back.RawData.Count);
                Assert.True(File.Exists(h.File("new.pit")));
            }
        }

        [Fact]
        public void OpensPit()
        {
            using (var h = new GuiHarness())
            {
                var doc = new PullingtestDocument();
                doc.AddRawLine(new PullingtestDataPoint(1.0, 2.0, 0));
                doc.AddRawLine(new PullingtestDataPoint(1.3, 2.4, 5000));
                doc.UservalueL = 20;
                PullingtestDocument.Save(doc, h.File("hand.pit"));
                // The answer is queued before the click, so any question that Load asks is
                // answered No and loading goes on.
                h.AnswerNextQuestion(DialogResult.No);
                h.Click("loadToolStripMenuItem", h.File("hand.pit"));
                h.WaitForRefresh();
                Assert.Equal(2, h.Get<ListView>("listRawData").Items.Count);
                // The stored L value of 20 shows up in the text box with two decimals.
                Assert.Equal("20.00", h.Get<TextBox>("textBox_l").Text);
                // The result is compared to 9 decimal places, which allows for floating-point
                // rounding.
                Assert.Equal(0.5, h.Get<PullingtestDocument>("document").WorkingData.Inclination(1), 9);
            }
        }

        [Fact]
        public void LoadAsksToSaveUnsavedDataFirst()
        {
            using (var h = Imported())
            {
                PullingtestDocument.Save(new PullingtestDocument(), h.File("other.pit"));
                // Cancel stops the load, so the 41 imported rows must still be there afterwards.
                h.AnswerNextQuestion(DialogResult.Cancel);
                h.Click("loadToolStripMenuItem", h.File("other.pit"));
                h.WaitForRefresh();
                Assert.Equal(41, h.Get<ListView>("listRawData").Items.Count);
            }
        }

        [Fact]
        public void ExportsCsv()
        {
            using (var h = Imported())
            {
                string csv = h.File("tree.csv");
                h.Click("exportToolStripMenuItem", csv);
                var lines = File.ReadAllLines(csv);
                Assert.Equal(41, lines.Length);
                // Fields are separated by semicolons, and the file has 41 lines for 41 rows. So
                // lines[1] is the second data row, not a header.
                Assert.Equal("250;0.5138;-0.2727", lines[1]);
            }
        }

        [Fact]
        public void ClearsRecordedData()
        {
            using (var h = Imported())
            {
                h.Click("buttonClear");
                Assert.Empty(h.Get<ListView>("listRawData").Items);
                // Clear empties both the list view and the document's RawData.
                Assert.Empty(h.Get<PullingtestDocument>("document").RawData);
            }
        }

        [Fact]
        public void EmptyCollectorFileKeepsTheData()
        {
            var doc = new PullingtestDocument();
            doc.AddRawLine(new PullingtestDataPoint(0, 0, 100));
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "X\tY\tforce\n");
            // The file has a header line and no data rows, so importing it throws.
            Assert.Throws<CollectorFileEmptyException>(() => doc.ImportCollectorFormat(path));
            // The row added earlier is still there, so the failed import did not replace the
            // existing data.
            Assert.Single(doc.RawData);
        }

        [Fact]
        public void PitWithForeignTypesIsRefused()
        {
            string path = Path.GetTempFileName();
            // The file holds only a boxed int in an ArrayList, not a document. Load must refuse it
            // with SerializationException.
            using (var s = File.Create(path))
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(s, new System.Collections.ArrayList { 1 });
            Assert.Throws<SerializationException>(() => PullingtestDocument.Load(new PullingtestDocument(), path));
        }

        [Fact]
        public void ReaderStopsWhenItsDeviceIsGone()
        {
            // "COM90" opens as a file of the current folder: a pseudo-terminal that goes away when its input has ended.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, cwd = Environment.CurrentDirectory;
            string port = Path.Combine(dir, "COM90");
            // The device script gets the port path and writes "12N 13N" as its input, then ends.
            var device = Process.Start(new ProcessStartInfo("sh", $"-c \"printf '12N 13N' | '{Path.Combine(Tests.PullingCollect.CollectorApp.DeviceDir, "serial-device.sh")}' '{port}'\"") { UseShellExecute = false });
            // Opening the port fails until the script has created the device file, so the test
            // waits for it first.
            Tests.PullingCollect.CollectorApp.WaitUntil(() => File.Exists(port), 10, port);
            int frames = 0;
            // The regex matches each "<digits>N" frame, and the callback counts the matches.
            var reader = new SerialPortRegexReader(new Regex(@"(\d+)N")) { PortNumber = 90, ReadSerialData = (m, r) => frames++ };
            try
            {
                // CurrentDirectory is shared by the whole process. It is changed only around Open
                // so that "COM90" resolves in dir, and the finally block restores it.
                Environment.CurrentDirectory = dir;
                reader.Open();
                device.WaitForExit(10000);
                Thread.Sleep(500);
                var process = Process.GetCurrentProcess();
                // CPU time is measured over two idle seconds after the device has exited. Less
                // than one second used means the reader is not looping hard on the closed port.
                var cpu = process.TotalProcessorTime;
                Thread.Sleep(2000);
                process.Refresh();
                Assert.Equal(2, frames);
                Assert.True((process.TotalProcessorTime - cpu).TotalSeconds < 1, "the reader spins on the dead port");
            }
            finally
            {
                // The folder is restored before Close, so other tests run in the usual folder even
                // if an assertion failed.
                Environment.CurrentDirectory = cwd;
                reader.Close();
            }
        }
    }
}
