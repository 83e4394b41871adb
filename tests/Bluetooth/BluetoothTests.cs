using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Tests.PullingView;
using Xunit;

namespace Tests.Bluetooth
{
    /// <summary>
    /// The collector's Bluetooth devices on the stand-in stack, and its link with the viewer and with
    /// a second start, from the collector's start (a child process) and the viewer's window.
    /// </summary>
    public class BluetoothTests
    {
        /// <summary>
        /// Each declaration ends with ';' so that a test can append its last field: the file a BLE
        /// device's bytes grow in, or the port of a classic device.
        /// </summary>
        const string CentralUnit2 = "ble;00:1e:c0:11:22:33;PullingCentral_1a2b;49535343-FE7D-4AE5-8FA9-9FAFD205E455;49535343-1E4D-4BD9-BA61-23C647249616;";
        const string LineScale3 = "ble;00:1e:c0:aa:bb:cc;LineScale 3;00001000-0000-1000-8000-00805f9b34fb;00001001-0000-1000-8000-00805f9b34fb,00001002-0000-1000-8000-00805f9b34fb;";
        const string LM048 = "classic;00:1e:c0:44:55:66;SerialADT_4455;1234;";

        // Centres of the collector window's buttons (MainForm.Designer.cs, MainForm.Bluetooth.cs).
        const int StartRecordingX = 193, StartRecordingY = 424, PairLM048X = 498, PairLM048Y = 138;

        [Fact]
        public void CentralUnit2OnBleGivesValuesThatTheRecordingHolds()
        {
            using (var collector = new CollectorProcess())
            {
                // Central Unit 2's frames: inclinometer 0.5/-0.25 deg, 100 kg, elongation 1000/2000 um.
                var bytes = collector.StartDeviceOutputFile("cu2.bin", "centralunit2.pl 0.5 -0.25 100 1000 2000");
                collector.Declare(CentralUnit2 + bytes);
                collector.WaitForLine("[CU2] Connected to 00:1e:c0:11:22:33");

                var pul = StartRecording(collector);
                // WaitForRows polls for up to 30 s, because nothing can be read until the
                // collector's first commit.
                var points = CollectorProcess.WaitForRows(pul, "SELECT data_item FROM data");
                // The stream name is "CU2" plus the MAC address without colons: 00:1e:c0:11:22:33
                // gives 001ec0112233.
                Assert.Contains("CU2001ec0112233", CollectorProcess.Query(pul, "SELECT name FROM streams"));
                // One data point per sensor reading, a JSON object a line.
                var readings = points.SelectMany(p => p.Split('\n')).Where(l => l.Trim().Length > 0).Select(JObject.Parse).ToList();
                var dlen = readings.First(r => r["dlen"] != null)["dlen"];
                // The LDC frame of channel 1: 1000 um as int16 in 0.1 um after the header and 8 zero bytes.
                Assert.Equal(10000, BitConverter.ToInt16(Convert.FromBase64String((string)dlen["raw"]), 12));
                // The inclinometer's raw value is ASCII text. 0.5 deg appears signed with two
                // integer digits and three decimals, as "X=+00.500".
                Assert.StartsWith("X=+00.500", Encoding.ASCII.GetString(Convert.FromBase64String((string)readings.First(r => r["inclino"] != null)["inclino"]["raw"])));
                // The force reading's raw value is a plain string, not base64, so 100 kg is looked
                // for as the text "100.0".
                Assert.Contains("100.0", (string)readings.First(r => r["force"] != null)["force"]["raw"]);
            }
        }

        [Fact]
        public void LineScale3IsRefusedByTheDeviceRegistry()
        {
            using (var collector = new CollectorProcess())
            {
                var bytes = Path.Combine(collector.Dir, "ls3.bin");
                // An empty byte file is enough, since this test only checks that the device is
                // refused and never connects.
                File.WriteAllBytes(bytes, new byte[0]);
                collector.Declare(LineScale3 + bytes);
                collector.WaitForLine("[LS3] Device 00:1e:c0:aa:bb:cc (LineScale 3) refused by verify.");
                // The 2 s pause gives a connection attempt time to reach the log before its
                // absence is asserted.
                Thread.Sleep(2000);
                Assert.DoesNotContain("[LS3] Connected", collector.Log);
            }
        }

        [Fact]
        public void LM048IsFoundPairedWithItsPinAndItsPortFound()
        {
            using (var collector = new CollectorProcess())
            {
                collector.StartSerialDevice("/dev/ttyUSB97", "rinstrum.pl 50");
                collector.Declare(LM048 + "/dev/ttyUSB97");
                // Before pairing it is a plain serial port.
                collector.WaitForLine("/dev/ttyUSB97: opening");
                collector.Click(PairLM048X, PairLM048Y);

                // WaitForLine is called without skip here, so it searches the whole log. These
                // three calls check that each line appears, not the order they appear in.
                collector.WaitForLine("LM048: Searching");
                collector.WaitForLine("LM048: Pairing");
                collector.WaitForLine("LM048: Paired (/dev/ttyUSB97)");
                // Its port is now the adapter's outgoing Bluetooth port, which the collector doesn't
                // read (opening it would dial the adapter; PortCollection reads incoming ports only).
                collector.WaitForLine("/dev/ttyUSB97: closing");
            }
        }

        [Fact]
        public void AnLM048ThatRefusesThePinIsNotPaired()
        {
            using (var collector = new CollectorProcess())
            {
                collector.Declare("classic;00:1e:c0:44:55:77;SerialADT_4477;0000;/dev/ttyUSB96");
                collector.Click(PairLM048X, PairLM048Y);

                collector.WaitForLine("LM048: Pairing");
                // The skip starts the search just after the first "Pairing" line, so only a
                // ReadyToSearch logged after pairing began counts. The line before has already
                // made sure that "Pairing" exists, so IndexOf does not give -1 here.
                collector.WaitForLine("LM048: ReadyToSearch", skip: collector.IndexOf("LM048: Pairing") + 1);
                Assert.DoesNotContain("LM048: Paired", collector.Log);
            }
        }

        [Fact]
        public void TheViewerAsksTheCollectorForTheFileItRecords()
        {
            using (var collector = new CollectorProcess())
            {
                var pul = StartRecording(collector);
                Viewer.Run(() =>
                {
                    var f = Viewer.Start();
                    var asked = (Task<string>)Viewer.Call(f, "GetCurrentCollectorRecordingPathAsync");
                    // Result is read only once PumpUntil has seen the task complete, so reading it
                    // does not block.
                    Viewer.PumpUntil(() => asked.IsCompleted);
                    Assert.Equal(pul, asked.Result);

                    Task open = null;
                    // Dialogs shown while the file opens are closed with OK by the handler. The
                    // texts returned in seen are then checked for the refusal message.
                    var seen = Viewer.Answering(() =>
                    {
                        open = (Task)Viewer.Call(f, "doOpenAsync", pul, false);
                        Viewer.PumpUntil(() => open.IsCompleted);
                    }, d => { d.DialogResult = DialogResult.OK; return true; });
                    // The file being recorded is refused.
                    Assert.Contains(seen, s => s.Contains("This file is being recorded by PullingCollect."));
                    Assert.NotEqual(pul, f.document.FilePath);
                    // The close prompt is answered No.
                    Viewer.Answering(() => { f.Close(); Viewer.Pump(100); }, d => { d.DialogResult = DialogResult.No; return true; });
                });
            }
        }

        [Fact]
        public void ASecondStartWithDropPortMakesTheRunningCollectorDropIt()
        {
            using (var collector = new CollectorProcess())
            {
                collector.StartSerialDevice("/dev/ttyUSB98", "rinstrum.pl 20");
                collector.WaitForLine("/dev/ttyUSB98: opening");
                // The ports may open before the window's constructor has started the IPC receiver.
                CollectorProcess.Xdotool("search --sync --onlyvisible --name ^PullingCollect");
                // The lines logged so far, including this port's "opening", are skipped later, so
                // only a "closing" logged after the second start counts.
                int opened = collector.LineCount;

                using (var second = collector.Start("--dropPort/dev/ttyUSB98"))
                {
                    bool exited = second.WaitForExit(20000);
                    // An instance that has not exited is killed before the assertion, because a
                    // failing Assert throws and the process would otherwise outlive the test.
                    if (!exited)
                        CollectorProcess.Run("kill", second.Id.ToString());
                    Assert.True(exited, "The second start didn't hand over to the running collector.");
                }

                collector.WaitForLine("/dev/ttyUSB98: closing", skip: opened);
            }
        }

        static string StartRecording(CollectorProcess collector)
        {
            // The collector's settings.json points collector_dir at RecordingDir, and the new
            // recording is looked for there as untitled.pul.
            var pul = Path.Combine(collector.RecordingDir, "untitled.pul");
            var end = DateTime.UtcNow.AddSeconds(20);
            // The button is clicked once a second for up to 20 s, because the window may not be
            // ready for the first click. The loop stops as soon as the file exists.
            while (!File.Exists(pul) && DateTime.UtcNow < end)
            {
                collector.Click(StartRecordingX, StartRecordingY);
                Thread.Sleep(1000);
            }
            Assert.True(File.Exists(pul), "No recording started. Collector log:\n" + collector.Log);
            return pul;
        }
    }
}
