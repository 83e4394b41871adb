extern alias collect;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Collect = collect::PullingCollect;

namespace Tests.PullingCollect
{
    /// <summary>
    /// The collector started once for its tests as users start it (Program.Main: its modules, the bus
    /// and its window), with its settings folder in a temporary folder that holds the settings of an
    /// earlier session. Stand-in devices are socat pseudo-terminals (stubs/SerialDevice); opening them
    /// needs the test run to have LD_PRELOAD=stubs/SerialDevice/libptyioctl.so.
    /// </summary>
    [CollectionDefinition("Collector")]
    public class CollectorCollection : ICollectionFixture<CollectorApp>
    {
    }

    public sealed class CollectorApp : IDisposable
    {
        internal static readonly string CollectorExePath = new Uri(typeof(Collect.MainForm).Assembly.CodeBase).LocalPath;
        internal static readonly string DeviceDir = FindDeviceDir();

        internal readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "collecttest-" + Path.GetRandomFileName())).FullName;
        internal string SettingsDir => Path.Combine(Dir, "config", "Zennorio", "PullingTest");
        private readonly Thread mainThread;

        public CollectorApp()
        {
            if (!(Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").Contains("libptyioctl.so"))
                throw new InvalidOperationException("The collector's tests open pseudo-terminal serial ports: run them with LD_PRELOAD=stubs/SerialDevice/libptyioctl.so.");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(Path.Combine(SettingsDir, "settings.json"), "{\"inclino_limit\": 4.5, \"collector_dir\": \"" + Dir + "\"}");
            // As if started with --skipPort<NAME> for each serial port of this machine: Mono can't end a read
            // of a port that never answers, and such a thread would keep the test run from ending.
            typeof(Collect.PortCollection).GetField("PortNamesToSkip", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, SerialPort.GetPortNames().Where(name => !name.StartsWith("/dev/ttyUSB8", StringComparison.Ordinal)).ToArray());
            mainThread = new Thread(() => Collect.Program.Main(new string[0])) { IsBackground = true };
            mainThread.Start();
            // InvokeRequired turns true once the window thread owns the handle, a moment after the handle exists.
            WaitUntil(() => Collect.MainForm.form is Form f && f.IsHandleCreated && f.InvokeRequired || !mainThread.IsAlive, 60, "window");
            if (!mainThread.IsAlive)
                throw new InvalidOperationException("The collector ended at once: another collector runs on this machine (one at a time).");
            // The start ends when the window has shown the stored settings; a test that changes them before would race it.
            WaitForUi(f => f.tbFolder.Text == Dir, 60, "the stored settings");
        }

        internal Collect.MainForm Form => (Collect.MainForm)Collect.MainForm.form;

        internal T Ui<T>(Func<T> func) => (T)Form.Invoke(func);

        internal void Ui(Action action) => Form.Invoke(action);

        internal void Send(object message) => Ui(() => Form.messageQueue.Broadcast(message));

        internal static void WaitUntil(Func<bool> condition, int seconds, string what = "condition")
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        internal void WaitForUi(Func<Collect.MainForm, bool> condition, int seconds, string what)
        {
            try
            {
                WaitUntil(() => Ui(() => condition(Form)), seconds, what);
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException(ex.Message + ". The window shows: " + Ui(() => string.Join(" | ",
                    Form.Controls.Cast<Control>().SelectMany(box => box.Controls.Cast<Control>()).Select(c => c.Text))), ex);
            }
        }

        /// <summary>
        /// Waits until no device of an earlier test is shown as connected.
        /// </summary>
        internal void WaitUntilNoDeviceConnected() =>
            WaitForUi(f => new[] { f.lbInclinoStatus, f.lbForceStatus, f.lbDlenStatus }.All(l => l.Text != "connected" && l.Text != "LIMIT"), 15, "no device");

        /// <summary>
        /// Starts a device script of stubs/SerialDevice/devices on the port; its values are the
        /// device's VALUES_FILE.
        /// </summary>
        internal Device StartDevice(string script, string port, string values) => new Device(this, script, port, values);

        internal sealed class Device : IDisposable
        {
            private readonly Process frames, port;
            private readonly string valuesFile;

            internal Device(CollectorApp app, string script, string portPath, string values)
            {
                valuesFile = Path.Combine(app.Dir, Path.GetFileName(portPath) + ".values");
                Set(values);
                port = Process.Start(new ProcessStartInfo("sh", $"\"{Path.Combine(DeviceDir, "serial-device.sh")}\" \"{portPath}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                });
                frames = Process.Start(new ProcessStartInfo("perl", $"\"{Path.Combine(DeviceDir, "devices", script)}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    EnvironmentVariables = { ["VALUES_FILE"] = valuesFile },
                });
                frames.StandardOutput.BaseStream.CopyToAsync(port.StandardInput.BaseStream, 64);
                port.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                try
                {
                    WaitUntil(() => File.Exists(portPath), 10, portPath);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            internal void Set(string values) => File.WriteAllText(valuesFile, values);

            public void Dispose()
            {
                foreach (var process in new[] { frames, port })
                {
                    try
                    {
                        if (!process.HasExited) // TERM, not Kill(): socat then removes its /dev/ttyUSB8x link, which would point at a later pty.
                            Process.Start("kill", process.Id.ToString()).WaitForExit();
                        process.WaitForExit(5000);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        private static string FindDeviceDir()
        {
            for (var d = new DirectoryInfo(Path.GetDirectoryName(CollectorExePath)); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "SerialDevice")))
                    return Path.Combine(d.FullName, "stubs", "SerialDevice");
            throw new DirectoryNotFoundException("stubs/SerialDevice");
        }

        public void Dispose()
        {
            try
            {
                Ui(() => Form.Close());
                mainThread.Join(10000);
                Directory.Delete(Dir, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
