/*
 * Runs the online jobs of the viewer and the collector against one StandInServer shared by the
 * whole process: the update check, the project upload queue, error reports, log sending and the
 * device list. The server keeps what it receives as files under its data folder and counts the
 * requests it gets. Online starts or stops that server and points the service setting at it only
 * while a test's action runs in the viewer; the static constructor clears the setting so tests
 * start without it. Tests that need a fresh process start PullingView.exe under mono, or the
 * collector through CollectorProcess, each with its own settings folder. Most tests take a file or
 * request count first and wait for it to grow, so leftovers from earlier tests don't count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PullingView;
using Tests.Bluetooth;
using Tests.MakerLibs;
using Tests.PullingView;
using Xunit;
using static Tests.PullingCollect.CollectorApp;
using Zennorio.ErrorReport;
using Zennorio.Updater2.Gui;
using Zennorio.Utils;

namespace Tests.OnlineServices
{
    /// <summary>
    /// The programs' online jobs against stubs/ServiceStandIn, the viewer through its
    /// window as <see cref="Viewer"/> starts it, the collector as its own process.
    /// </summary>
    public class OnlineServicesTests
    {
        // One server for the process: the viewer reads some addresses once (UploadRequest.UrlBase).
        static readonly StandInServer Server = new StandInServer();

        // The setting is given only while a test wants it.
        static OnlineServicesTests() => Environment.SetEnvironmentVariable(ServiceUrl.EnvironmentVariable, null);

        /// <summary>Points the setting at the stand-in (running or stopped) while the action runs.</summary>
        static void Online(bool running, Action action)
        {
            if (!running) Server.Stop();
            else Server.Start();
            // The finally clears the setting even when the action throws. Without it, a later test
            // that expects no setting, such as ViewerStartsOfflineWithoutTheSetting, would find it
            // still set.
            Environment.SetEnvironmentVariable(ServiceUrl.EnvironmentVariable, "http://127.0.0.1:" + Server.Port + "/");
            try { Viewer.Run(action); }
            finally { Environment.SetEnvironmentVariable(ServiceUrl.EnvironmentVariable, null); }
        }

        static string ServerDir(params string[] parts) => Path.Combine(new[] { Server.DataDirPath }.Concat(parts).ToArray());

        /// <summary>
        /// A folder that doesn't exist yet counts as empty, so a count taken before the first
        /// upload is 0 instead of an exception.
        /// </summary>
        static string[] Files(string dir) => Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];

        /// <summary>
        /// Returns whether a button with exactly this text was found and clicked, so the answer
        /// handlers given to Viewer.Answering can tell it whether they answered the dialog.
        /// </summary>
        static bool Press(Form d, string text)
        {
            var button = Viewer.AllControls(d).OfType<Button>().FirstOrDefault(b => b.Text == text);
            button?.PerformClick();
            return button != null;
        }

        [Fact]
        public void ViewerStartOffersANewerVersionWithItsChangelogAndGoesOnSilentlyWithTheSame()
        {
            Online(true, () =>
            {
                var dir = ServerDir("updates.example", "pullingtest");
                Directory.CreateDirectory(dir);
                // The running version comes from version.txt next to the test binaries. The newer
                // one raises the minor part and resets the build, e.g. 3.4.2 gives 3.5.0.
                var current = Version.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt")).Trim());
                var newer = new Version(current.Major, current.Minor + 1, 0);
                // The changelog lists both versions, so the offer can be checked to quote only the
                // entry newer than the running one (the asserts at the end).
                File.WriteAllText(Path.Combine(dir, "changelog.csv"), $"version,date,en\n{newer},2026-12-01,\"Faster plots, new report\"\n{current},2026-10-01,Fixes\n");

                File.WriteAllText(Path.Combine(dir, "latest.json"), "{\"version\":\"" + current + "\",\"installer_url\":\"setup.exe\"}");
                // The count is taken before the start, so the wait below sees the check made by
                // this start and not an earlier one.
                int checks = Server.CountRequests("GET /updates.example/pullingtest/latest.json");
                MainForm f = null;
                // seen collects what each answered dialog showed. With the server announcing the
                // running version, no dialog may appear.
                var seen = Viewer.Answering(() => f = Viewer.Start(), d => Press(d, "Later"));
                Assert.Empty(seen);
                // Pumping until the server has counted another request proves the check took place
                // before the window closes. The empty result above therefore means "no offer", not
                // "no check yet".
                Viewer.PumpUntil(() => Server.CountRequests("GET /updates.example/pullingtest/latest.json") > checks);
                Viewer.Close(f);

                File.WriteAllText(Path.Combine(dir, "latest.json"), "{\"version\":\"" + newer + "\",\"installer_url\":\"setup.exe\"}");
                // Only an UpdaterForm is answered with Later. The finally deletes latest.json so
                // later viewer starts don't find a newer version announced.
                try { seen = Viewer.Answering(() => f = Viewer.Start(), d => d is UpdaterForm && Press(d, "Later")); }
                finally { File.Delete(Path.Combine(dir, "latest.json")); }
                var offer = Assert.Single(seen);
                Assert.Contains(newer.ToString(), offer);
                Assert.Contains("Faster plots, new report", offer);
                Assert.DoesNotContain("Fixes", offer);
                Viewer.Close(f);
            });
        }

        /// <summary>
        /// The viewer as users start it, as its own process: the upload queue is read once per
        /// process, and the other tries run with it off (ZENNORIO_REPOS).
        /// </summary>
        static Process StartViewer(string configDir, string project = null)
        {
            // The viewer runs under mono with --norestart and, if given, the project path in
            // quotes.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PullingView.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" --norestart" + (project == null ? "" : " \"" + project + "\""))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // XDG_CONFIG_HOME gives each run its own settings folder, and so its own
            // Zennorio/PullingTest/queue.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = configDir;
            info.EnvironmentVariables.Remove("ZENNORIO_REPOS");
            info.EnvironmentVariables.Remove("ZENNORIO_SHARED");
            info.EnvironmentVariables[ServiceUrl.EnvironmentVariable] = "http://127.0.0.1:" + Server.Port + "/";
            var process = Process.Start(info);
            // The handlers do nothing; reading both redirected streams asynchronously keeps their
            // pipes drained so the child process is not blocked writing output.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Presses Ctrl+S in the viewer's window showing the project and waits for the file to be written.</summary>
        static void Save(Process viewer, string project)
        {
            // The write time is taken before the key press, so the wait ends only on a newer
            // write.
            var written = File.GetLastWriteTimeUtc(project);
            // xdotool waits for a visible window whose title ends with " - " and the project name,
            // focuses it and sends Ctrl+S.
            CollectorProcess.Xdotool("search --sync --onlyvisible --name \" - " + Path.GetFileNameWithoutExtension(project) + "$\" windowfocus --sync key ctrl+s");
            WaitUntil(() => File.GetLastWriteTimeUtc(project) != written, 30, "the saved project");
        }

        /// <summary>The server's count of these requests, once it has printed the expected number (or after 5 s).</summary>
        static int Requests(string prefix, int expected)
        {
            // At most 50 polls of 100 ms, about 5 s. The count is returned even if it is still
            // short, so the assertion shows the actual number.
            for (int i = 0; i < 50 && Server.CountRequests(prefix) < expected; i++)
                Thread.Sleep(100);
            return Server.CountRequests(prefix);
        }

        static void Stop(Process viewer)
        {
            // The viewer is killed only if it still runs. Waiting for the exit before disposing
            // means no process is left writing the queue when the test reads it.
            if (!viewer.HasExited) viewer.Kill();
            viewer.WaitForExit();
            viewer.Dispose();
        }

        /// <summary>
        /// Opens the project with the server down (so the parts stay queued), saves it, and
        /// returns the names then queued.
        /// </summary>
        static List<string> OpenAndSaveOffline(string configDir, string queue, string project)
        {
            // The server goes down before the viewer starts, so the uploads fail and the parts
            // stay in the queue.
            Server.Stop();
            var viewer = StartViewer(configDir, project);
            Save(viewer, project);
            // Both the main file and at least one part must be queued before the wait ends.
            WaitUntil(() => Files(queue).Any(n => n.Contains("main.")) && Files(queue).Any(n => n.Contains("part.")), 30, "the queued parts");
            // The extra second lets further queue files appear before the viewer is killed.
            Thread.Sleep(1000);
            Stop(viewer);
            // The server is back up before returning, so the next viewer start can send the queue.
            Server.Start();
            return Files(queue).Select(Path.GetFileName).ToList();
        }

        [Fact]
        public void SavedProjectIsUploadedOnceAndPexistsKeepsASecondSaveFromUploadingAgain()
        {
            // A new random settings folder means the queue starts empty for this test.
            var configDir = Path.Combine(Path.GetTempPath(), "uploadtest-" + Path.GetRandomFileName());
            var queue = Path.Combine(configDir, "Zennorio", "PullingTest", "queue");
            var uploads = ServerDir("uploads.example", "pullingtest", "v1", "uploads");
            string project = Viewer.MakeJson("upload_json");

            var queued = OpenAndSaveOffline(configDir, queue, project);
            // The next start sends the queue.
            int posts = Server.CountRequests("POST /uploads.example/");
            // Started without a project, the viewer only has the queue left from the offline save
            // to send.
            var viewer = StartViewer(configDir);
            WaitUntil(() => Files(queue).Length == 0, 30, "the sent queue");
            Stop(viewer);
            // One POST per queued file, e.g. 3 queued files with posts = 10 must give 13.
            Assert.Equal(posts + queued.Count, Requests("POST /uploads.example/", posts + queued.Count));
            Assert.All(queued, n => Assert.True(File.Exists(Path.Combine(uploads, n))));

            // Saved again where queue.dat doesn't know the parts (e.g. it was emptied): queued
            // again, and pexists keeps those the server holds from being sent a second time.
            File.WriteAllText(Path.Combine(configDir, "Zennorio", "PullingTest", "queue.dat"), "");
            // With queue.dat emptied, the offline save queues the parts again, including those the
            // server already holds.
            var again = OpenAndSaveOffline(configDir, queue, project);
            // fresh counts the queued names the server has not stored yet.
            int fresh = again.Count(n => !File.Exists(Path.Combine(uploads, n)));
            // At least one queued part must already be on the server, or the pexists check would
            // have nothing to keep back.
            Assert.True(again.Count > fresh);
            int asks = Server.CountRequests("GET /uploads.example/pullingtest/v1/pexists");
            viewer = StartViewer(configDir);
            WaitUntil(() => Files(queue).Length == 0, 30, "the sent queue");
            Stop(viewer);
            // Every queued name is asked about once, but only the fresh ones are posted. For
            // example, 4 queued names with 3 already held give 4 more pexists requests and 1 more
            // POST.
            Assert.Equal(asks + again.Count, Requests("GET /uploads.example/pullingtest/v1/pexists", asks + again.Count));
            Assert.Equal(posts + queued.Count + fresh, Requests("POST /uploads.example/", posts + queued.Count + fresh));
        }

        static T C<T>(MainForm f, string name) where T : class => Viewer.Get<T>(f, name);

        /// <summary>
        /// Raises an error the way the window's handlers pass theirs on and answers the report
        /// form with Send; pumps until done.
        /// </summary>
        static void RaiseAndSend(MainForm f, Func<bool> done)
        {
            // Only an ErrorReportForm is answered, and only with Send.
            var seen = Viewer.Answering(() =>
            {
                // The exception goes straight to the static handler, the same way the window's own
                // handlers pass theirs on.
                MainForm.HandleException(new InvalidOperationException("online services try"));
                // Pumping inside the answered action keeps the message loop running until the send
                // shows its result, before Answering returns.
                Viewer.PumpUntil(done);
            }, d => d is ErrorReportForm && Press(d, "Send"));
            // Exactly one report form may appear for one error.
            Assert.Single(seen);
        }

        /// <summary>
        /// Static fields are initialised in textual order, so Server already exists when this path
        /// is built.
        /// </summary>
        static readonly string ReportsDir = ServerDir("errorreports.example", "v1", "upload");

        [Fact]
        public void UnhandledErrorShowsTheReportFormAndSendDeliversAZipWithTheLogAndTheProject()
        {
            Online(true, () =>
            {
                var f = Viewer.Start();
                Viewer.Open(f, Viewer.MakeJson("report_json"));
                int before = Files(ReportsDir).Length;
                RaiseAndSend(f, () => Files(ReportsDir).Length > before);

                // The newest file by write time is the report just sent.
                var zipPath = Files(ReportsDir).OrderBy(File.GetLastWriteTimeUtc).Last();
                // Opening is retried until it no longer throws IOException, so the archive is read
                // only once it can be opened.
                Viewer.PumpUntil(() => { try { using (File.OpenRead(zipPath)) return true; } catch (IOException) { return false; } });
                using (var zip = new ZipArchive(File.OpenRead(zipPath)))
                {
                    var names = zip.Entries.Select(e => e.FullName).ToList();
                    // The viewer's logs travel under the logs/pviewlog_ prefix, and the open
                    // project travels under its own name with .pul.
                    Assert.Contains(names, n => n.StartsWith("logs/pviewlog_"));
                    var project = new StreamReader(zip.GetEntry("report_json.pul").Open()).ReadToEnd();
                    Assert.Contains("\"name\": \"report_json\"", project);
                    Assert.Contains("\"inclino\"", project);
                    Assert.Contains("online services try", new StreamReader(zip.GetEntry("error_report.txt").Open()).ReadToEnd());
                }
                Viewer.Close(f);
            });
        }

        [Fact]
        public void ReportMadeWhileTheServerIsDownStaysAndIsSentAtTheNextStart()
        {
            string local = null;
            int sent = 0;
            Online(false, () =>
            {
                // The local reports folder is read from the viewer's settings path inside the
                // viewer run.
                local = Path.Combine(AppSettings.SettingsDirPath, "errorReports");
                var f = Viewer.Start();
                // Only .zip files count as reports.
                int before = Files(local).Count(p => p.EndsWith(".zip"));
                RaiseAndSend(f, () => Files(local).Count(p => p.EndsWith(".zip")) > before);
                // Half a second later the report must still be in the local folder, since the
                // server is down and nothing could take it.
                Viewer.Pump(500);
                Assert.True(Files(local).Count(p => p.EndsWith(".zip")) > before);
                Viewer.Close(f);
                // The server's report count while it was down is the baseline for the next start.
                sent = Files(ReportsDir).Length;
            });
            Online(true, () =>
            {
                var f = Viewer.Start();
                // With the server up, the next start must send every waiting report and empty the
                // local folder.
                Viewer.PumpUntil(() => Files(local).Count(p => p.EndsWith(".zip")) == 0);
                Assert.True(Files(ReportsDir).Length > sent);
                Viewer.Close(f);
            });
        }

        [Fact]
        public void SendLogFilesDeliversTheLogs()
        {
            Online(true, () =>
            {
                var f = Viewer.Start();
                int before = Files(ReportsDir).Length;
                // The menu item sends the logs without any error.
                Viewer.Get<ToolStripMenuItem>(f, "sendLogFilesToolStripMenuItem").PerformClick();
                Viewer.PumpUntil(() => Files(ReportsDir).Length > before);
                var zipPath = Files(ReportsDir).OrderBy(File.GetLastWriteTimeUtc).Last();
                // A short pump before reading, in place of the open retry used in the report test.
                Viewer.Pump(300);
                using (var zip = new ZipArchive(File.OpenRead(zipPath)))
                    Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logs/pviewlog_"));
                Viewer.Close(f);
            });
        }

        [Fact]
        public void ViewerStartsOfflineWithoutTheSetting()
        {
            // Cleared again so the test doesn't depend on an earlier test's finally.
            Environment.SetEnvironmentVariable(ServiceUrl.EnvironmentVariable, null);
            Viewer.Run(() =>
            {
                MainForm f = null;
                // The handler closes any dialog and records it, so an empty result means no dialog
                // appeared during the 2 s after start.
                var seen = Viewer.Answering(() => { f = Viewer.Start(); Viewer.Pump(2000); }, d => { d.Close(); return true; });
                Assert.Empty(seen);
                Viewer.Open(f, Viewer.MakeJson("offline_json"));
                // Without the service, the project still opens and its values are shown.
                Assert.True(C<Label>(f, "lbFmaxValue").Visible);
                Viewer.Close(f);
            });
        }

        #region The collector, as its own process

        /// <summary>
        /// The collector with one Bluetooth device in its stored list that was not sent yet.
        /// </summary>
        static CollectorProcess StartCollector(bool online) =>
            new CollectorProcess(online ? "http://127.0.0.1:" + Server.Port + "/" : null, "LS3,00:11:22:33:44:55,LineScale 3,AQIDBA==,false\r\n");

        [Fact]
        public void CollectorsDeviceListReachesTheStandIn()
        {
            // This test doesn't go through Online, so it starts the server itself.
            Server.Start();
            var received = ServerDir("service.example", "pullingtest", "v1", "save_classic_bt_device");
            int before = Files(received).Length;
            using (var collector = StartCollector(true))
            {
                WaitUntil(() => Files(received).Length > before, 30, "the device list");
                var posted = File.ReadAllText(Files(received).OrderBy(File.GetLastWriteTimeUtc).Last());
                // The posted JSON carries the address and the data field from the device's line in
                // the stored list.
                Assert.Contains("\"bluetoothAddress\":\"00:11:22:33:44:55\"", posted);
                Assert.Contains("\"data\":\"AQIDBA==\"", posted);
                var csv = Path.Combine(collector.Dir, "config", "Zennorio", "PullingTest", "bt_devices.csv");
                // After sending, the collector rewrites its list with the device's last field set
                // to true.
                WaitUntil(() => File.ReadAllText(csv).Contains("true"), 30, "the device marked as sent");
            }
        }

        [Fact]
        public void CollectorStartsOfflineWithoutTheSetting()
        {
            using (var collector = StartCollector(false))
            {
                // The reader module sends the list first, then looks for ports.
                collector.WaitForLine("module com_reader");
                // The 5 s give a failing send of the list time to end the process or log an error
                // before the checks.
                Thread.Sleep(5000);
                Assert.False(collector.HasExited, collector.Log);
                Assert.DoesNotContain("Unhandled exception", collector.Log);
                Assert.DoesNotContain("Error:", collector.Log);
                // The device stays unsent for the next start.
                Assert.Contains(",false", File.ReadAllText(Path.Combine(collector.Dir, "config", "Zennorio", "PullingTest", "bt_devices.csv")));
            }
        }

        #endregion
    }
}
