using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennorio.SerialRecorder;
using Zennorio.Utils;

namespace Tests.PullingCollect
{
    /// <summary>
    /// The collector's jobs, through its window and its modules as Program joins them, with the
    /// unified unit (stubs/SerialDevice/devices/unified.pl: inclinometer, force, elongation) as device.
    /// </summary>
    [Collection("Collector")]
    public class CollectorTests
    {
        /// <summary>
        /// The fixture is shared by every test in the collection, so window state left by one test
        /// is what the next one sees.
        /// </summary>
        private readonly CollectorApp app;

        public CollectorTests(CollectorApp app)
        {
            this.app = app;
        }

        [Fact]
        public void DevicesAreFoundAndShownAndALostDeviceComesBack()
        {
            using (var device = StartTaredUnified("/dev/ttyUSB81"))
            {
                // Against the tare at 0.5 -0.25 100 1000 2000, this gives 130-100 = 30 kg,
                // elongations 1100-1000 = 100 and 2250-2000 = 250. The tilt change (0.5, 0.75) has
                // length √(0.25+0.5625) ≈ 0.901°.
                device.Set("1.0 0.5 130 1100 2250");
                app.WaitForUi(f => f.lbForceValue.Text == "30.0 kg" && f.lbDlenValue.Text == "100.0 / 250.0 µm"
                    && f.lbInclinoValue.Text.StartsWith("0.901°"), 20, "live values");

                // With the value "silent", all three readers must fall back to "no data" within 10
                // s.
                device.Set("silent");
                app.WaitForUi(f => f.lbForceStatus.Text == "no data" && f.lbInclinoStatus.Text == "no data" && f.lbDlenStatus.Text == "no data", 10, "lost");
                // The same device comes back with 140-100 = 40 kg, and the readers must show it
                // connected again.
                device.Set("1.0 0.5 140 1100 2250");
                app.WaitForUi(f => f.lbForceStatus.Text == "connected" && f.lbForceValue.Text == "40.0 kg", 10, "back");
            }
        }

        [Fact]
        public void RecordingWritesAPulFileTheViewerOpensWithTheSameValues()
        {
            // The folder lies under app.Dir, so the fixture's Dispose removes it with the rest.
            string dir = Directory.CreateDirectory(Path.Combine(app.Dir, "record")).FullName;
            using (var device = StartTaredUnified("/dev/ttyUSB82"))
            {
                // The folder is set through a message on the bus, the way the window passes its
                // own.
                app.Send(new { msg = "user_sets_collector_dir", val = dir });
                // New test clears the stored metadata; the shown rope height stays and is recorded.
                app.Ui(() => { app.Form.nudRopeHeight.Value = 3.5m; app.Form.btNewTest.PerformClick(); app.Form.tbName.Text = "Oak 1"; });
                device.Set("1.0 0.5 125 1100 2250");
                app.WaitForUi(f => f.lbForceValue.Text == "25.0 kg", 20, "force");
                app.Ui(() => app.Form.btStart.PerformClick());
                // The second word of the recording label is the point count, and at least 10
                // points must be recorded.
                app.WaitForUi(f => f.lbRecording.Text.EndsWith(" points") && int.Parse(f.lbRecording.Text.Split(' ')[1]) >= 10, 20, "points");
                app.Ui(() => app.Form.btStop.PerformClick());
                // The start button turning enabled again marks the end of the stop, and the file
                // is read only after it.
                app.WaitForUi(f => f.btStart.Enabled, 20, "stop");
            }

            // The file is named after the text in tbName.
            var project = OpenWithViewer(Path.Combine(dir, "Oak 1.pul"));
            Assert.Equal("Oak 1", project.GetString("name"));
            Assert.Equal(3.5, project.GetDouble("rope_height"));
            var data = project.GetData();
            Assert.True(data.Count >= 10);
            var last = data.Last();
            Assert.True(last["force"] != null && last["inclino"] != null && last["dlen"] != null, last.ToString());
            Assert.Equal(25f, (float)last["force"]["val"]);
            // The raw frame keeps the device's untared text, while val holds the tared 25.
            Assert.Contains("125.0G", (string)last["force"]["raw"]);
            Assert.Equal(0.901, (double)last["inclino"]["val"], 3);
            Assert.Equal(100f, (float)last["dlen"]["val1"]);
            Assert.Equal(250f, (float)last["dlen"]["val2"]);
        }

        [Fact]
        public void TareMakesTheRecordedValuesFollowTheNewZero()
        {
            string dir = Directory.CreateDirectory(Path.Combine(app.Dir, "tare")).FullName;
            // Tared at 2.0 1.0 150 1500 2600, so the values below differ from the tare only in
            // force and the first elongation.
            using (var device = StartTaredUnified("/dev/ttyUSB83", "2.0 1.0 150 1500 2600"))
            {
                app.Send(new { msg = "user_sets_collector_dir", val = dir });
                app.Ui(() => app.Form.tbName.Text = "tared");
                device.Set("2.0 1.0 170 1540 2600");
                // 170-150 = 20 kg, 1540-1500 = 40 and 2600-2600 = 0 µm, with the tilt unchanged.
                app.WaitForUi(f => f.lbForceValue.Text == "20.0 kg" && f.lbDlenValue.Text == "40.0 / 0.0 µm", 20, "values");
                app.Ui(() => app.Form.btStart.PerformClick());
                app.WaitForUi(f => f.lbRecording.Text.EndsWith(" points") && int.Parse(f.lbRecording.Text.Split(' ')[1]) >= 5, 20, "points");
                app.Ui(() => app.Form.btStop.PerformClick());
                app.WaitForUi(f => f.btStart.Enabled, 20, "stop");
            }

            var project = OpenWithViewer(Path.Combine(dir, "tared.pul"));
            // The tares are stored as text: force as given, elongations and tilt with two decimals
            // each, joined by ';'.
            Assert.Equal("150", project.GetString("force_tara"));
            Assert.Equal("1500.00;2600.00", project.GetString("dlen_tara"));
            Assert.Equal("2.00;1.00", project.GetString("inclino_tara"));
            var last = project.GetData().Last();
            Assert.True(last["force"] != null && last["inclino"] != null && last["dlen"] != null, last.ToString());
            Assert.Equal(20f, (float)last["force"]["val"]);
            Assert.Equal(40f, (float)last["dlen"]["val1"]);
            Assert.Equal(0.0, (double)last["inclino"]["val"], 3);
        }

        [Fact]
        public void LimitsRaiseTheirAlerts()
        {
            using (var device = StartTaredUnified("/dev/ttyUSB84"))
            {
                try
                {
                    // The limits are set inside the try, so the finally always puts them back.
                    app.Ui(() => { app.Form.nudForceLimit.Value = 10; app.Form.nudInclinoLimit.Value = 0.5m; app.Form.nudElasticWarning.Value = 0.2m; });
                    // 105-100 = 5 kg, below the 10 kg limit, so the force reader stays connected.
                    device.Set("0.5 -0.25 105 1000 2000");
                    app.WaitForUi(f => f.lbForceValue.Text == "5.0 kg", 20, "below the limits");
                    Assert.Equal("connected", app.Ui(() => app.Form.lbForceStatus.Text));

                    // 20 kg is over 10 kg, the tilt moves by 1.0 against a 0.5 limit, and the
                    // first elongation grows by 100. All three readers must show LIMIT.
                    device.Set("1.5 -0.25 120 1100 2000");
                    app.WaitForUi(f => f.lbForceStatus.Text == "LIMIT" && f.lbInclinoStatus.Text == "LIMIT" && f.lbDlenStatus.Text == "LIMIT", 20, "alerts");
                    Assert.EndsWith("limit exceeded!", app.Ui(() => app.Form.lbAlert.Text));
                }
                finally
                {
                    // 4.5 is the inclinometer limit stored in the fixture's settings.json, which
                    // SettingsAreKeptAcrossARestart expects to find.
                    app.Ui(() => { app.Form.nudForceLimit.Value = 0; app.Form.nudInclinoLimit.Value = 4.5m; app.Form.nudElasticWarning.Value = 0; });
                }
            }
        }

        [Fact]
        public void SettingsAreKeptAcrossARestart()
        {
            // The settings of the earlier session (CollectorApp, which waits for its folder) are back in the window ...
            app.WaitForUi(f => f.nudInclinoLimit.Value == 4.5m, 20, "restored settings");
            // ... and a changed one is saved for the next.
            app.Ui(() => app.Form.nudForceLimit.Value = 321);
            string settingsPath = Path.Combine(app.SettingsDir, "settings.json");
            // SavedSetting gives null while the file is half written or the key is missing, so the
            // poll goes on until 321 is read back.
            CollectorApp.WaitUntil(() => SavedSetting(settingsPath, "force_limit") == 321f, 10, "saved setting");
            // Reset so later tests see no force limit.
            app.Ui(() => app.Form.nudForceLimit.Value = 0);
        }

        [Fact]
        public void RawSerialDataIsLoggedThroughTheSerialRecorder()
        {
            // Starting and taring the device is enough traffic for the log, and disposing it ends
            // the port before the log is read.
            using (StartTaredUnified("/dev/ttyUSB85"))
            {
            }
            // Single fails if there is no log for this port or more than one.
            string log = Directory.GetFiles(Path.Combine(app.SettingsDir, "seriallog"), "*-ttyUSB85.msgpack").Single();
            string copy = Path.Combine(app.Dir, "seriallog-copy.msgpack");
            // The test reads a copy, not the file the collector writes to.
            File.Copy(log, copy);
            string text = string.Concat(RecordReader.LoadAllFromFile(copy).Select(e => Encoding.ASCII.GetString(e.Bytes)));
            // These are the frames for the default tare values: X and Y, force 100.0G between the
            // STX and ETX control characters, then elongations A and B.
            Assert.Contains("*AX=+00.500\r\nY=-00.250\r\n*C\u0002   100.0G\u0003*DA=1000  B=2000\r\n", text);
        }

        [Fact]
        public void NotWritableFolderShowsAccessDenied()
        {
            // /proc doesn't allow folders to be created, so setting the collector folder there
            // must fail.
            app.Send(new { msg = "user_sets_collector_dir", val = "/proc/no-such-folder" });
            // The collector falls back to the Personal folder, and the window shows it.
            app.WaitForUi(f => f.lbError.Text == "Access denied: /proc/no-such-folder"
                && f.tbFolder.Text == Environment.GetFolderPath(Environment.SpecialFolder.Personal), 10, "access denied");
            // The fixture's folder is set back so later recordings have a folder they can write
            // to.
            app.Send(new { msg = "user_sets_collector_dir", val = app.Dir });
        }

        [Fact]
        public void CentralUnit2FramesReachTheReaders()
        {
            // Same values as the unified-unit test, so the same shown results must come through
            // the other frame format.
            using (var device = StartTared("centralunit2.pl", "/dev/ttyUSB86"))
            {
                device.Set("1.0 0.5 130 1100 2250");
                app.WaitForUi(f => f.lbForceValue.Text == "30.0 kg" && f.lbDlenValue.Text == "100.0 / 250.0 µm"
                    && f.lbInclinoValue.Text.StartsWith("0.901°"), 20, "live values");
            }
        }

        /// <summary>
        /// The settings module rewrites the file in place, so a read can come while it is being written.
        /// </summary>
        private static float? SavedSetting(string settingsPath, string key)
        {
            try
            {
                // Casting a missing key to float? also gives null, and that keeps the caller
                // polling as well.
                return (float?)JObject.Parse(File.ReadAllText(settingsPath))[key];
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return null;
            }
        }

        /// <summary>
        /// The default values are the tare that the tests' worked numbers are measured from.
        /// </summary>
        private CollectorApp.Device StartTaredUnified(string port, string values = "0.5 -0.25 100 1000 2000") =>
            StartTared("unified.pl", port, values);

        /// <summary>
        /// Starts the device and tares its sensors at the given values.
        /// </summary>
        private CollectorApp.Device StartTared(string script, string port, string values = "0.5 -0.25 100 1000 2000")
        {
            // No reader of an earlier test's device may still show connected, or the "connected"
            // wait below could pass on that device.
            app.WaitUntilNoDeviceConnected();
            var device = app.StartDevice(script, port, values);
            try
            {
                app.WaitForUi(f => f.lbForceStatus.Text == "connected" && f.lbDlenStatus.Text == "connected" && f.lbInclinoStatus.Text == "connected", 30, "devices");
                Tare();
                // The tare label shows the force value with one decimal, e.g. "tare 100.0" for the
                // default values.
                string[] v = values.Split(' ');
                app.WaitForUi(f => f.lbForceTara.Text == $"tare {float.Parse(v[2], CultureInfo.InvariantCulture):0.0}"
                    && f.lbInclinoValue.Text.StartsWith("0.000°") && f.lbForceValue.Text == "0.0 kg" && f.lbDlenValue.Text == "0.0 / 0.0 µm", 20, "tare");
                return device;
            }
            catch
            {
                // On failure the device processes are ended so they don't outlive the test and
                // hold the port link.
                device.Dispose();
                throw;
            }
        }

        private void Tare()
        {
            // The labels are blanked first, so the wait after taring can only pass on texts
            // written after the tare.
            app.Ui(() => { app.Form.lbInclinoTara.Text = app.Form.lbForceTara.Text = app.Form.lbDlenTara.Text = app.Form.lbInclinoValue.Text = app.Form.lbForceValue.Text = app.Form.lbDlenValue.Text = ""; });
            app.Ui(() => { app.Form.btInclinoTara.PerformClick(); app.Form.btForceTara.PerformClick(); app.Form.btDlenTara.PerformClick(); });
        }

        private static global::PullingView.ProjectFile OpenWithViewer(string path)
        {
            // The file is opened through FileLocker and loaded the way the viewer loads it. A
            // failed load shows its exception in the assertion.
            var lockedFile = FileLocker.Lock(path, FileMode.Open, true, false);
            Assert.True(global::PullingView.ProjectFile.TryLoadFromFile(lockedFile, out var project, out var exception), exception?.ToString());
            return project;
        }
    }

    /// <summary>
    /// A collector of its own (run after the Collector collection has closed its collector, since
    /// one collector runs at a time).
    /// </summary>
    public class CollectorDebugLogTests
    {
        [Fact]
        public void DebugLogOptionWritesItsLog()
        {
            string exeDir = Path.GetDirectoryName(CollectorApp.CollectorExePath);
            // Log files already in the exe folder are listed first, so Except finds the one this
            // run creates.
            var before = Directory.GetFiles(exeDir, "log_*.txt");
            // A new settings folder keeps this collector apart from the fixture's settings.
            string configDir = Path.Combine(Path.GetTempPath(), "collecttest-" + Path.GetRandomFileName());
            var collector = Process.Start(new ProcessStartInfo("mono", $"\"{CollectorApp.CollectorExePath}\" --debugLog")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                EnvironmentVariables = { ["XDG_CONFIG_HOME"] = configDir },
            });
            // Standard output is drained so the collector is not blocked writing to it.
            collector.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            try
            {
                string logPath = null;
                // The wait ends only when the new log holds the first timer tick, so a log that
                // exists but is still empty doesn't count.
                CollectorApp.WaitUntil(() => (logPath = Directory.GetFiles(exeDir, "log_*.txt").Except(before).FirstOrDefault()) != null
                    && File.ReadAllText(logPath).Contains("1000ms timer tick: start"), 60, "debug log");
                Assert.False(collector.HasExited, "the collector ended: another collector runs on this machine");
                // Deleting the log keeps later runs from finding it among the earlier files.
                File.Delete(logPath);
            }
            finally
            {
                // The collector is killed only if it still runs, and its settings folder is
                // removed either way.
                if (!collector.HasExited)
                    collector.Kill();
                collector.WaitForExit(5000);
                Directory.Delete(configDir, true);
            }
        }
    }
}
