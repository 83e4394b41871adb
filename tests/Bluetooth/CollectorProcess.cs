using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Tests.Bluetooth
{
    /// <summary>
    /// A collector started as users start it: PullingCollect.exe under mono, its window on the tests'
    /// X display, with --debugLog so its log comes on stdout. It runs in a folder of its own (home,
    /// settings, registry, recording folder) with the Bluetooth devices the test declares for the
    /// stand-in stack (stubs/Bluetooth), under the process name PullingCollect, as the viewer looks
    /// for it (a copy of the mono binary by that name; mono's own processes are all "mono-sgen").
    /// </summary>
    internal sealed class CollectorProcess : IDisposable
    {
        internal static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PullingCollect.exe");
        static readonly Lazy<string> launcher = new Lazy<string>(CopyMonoAsPullingCollect);

        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "bttest-" + Path.GetRandomFileName());
        internal string RecordingDir => Path.Combine(Dir, "rec");
        readonly Process process;
        readonly List<string> lines = new List<string>();
        readonly List<Process> devices = new List<Process>();
        readonly string serviceUrl;

        /// <param name="serviceUrl">ZENNORIO_SERVICE_URL, or null for the code's own addresses.</param>
        /// <param name="btDevicesCsv">The collector's stored Bluetooth device list (bt_devices.csv), or null.</param>
        internal CollectorProcess(string serviceUrl = "http://127.0.0.1:9/", string btDevicesCsv = null)
        {
            this.serviceUrl = serviceUrl;
            Directory.CreateDirectory(RecordingDir);
            var settingsDir = Path.Combine(Dir, "config", "Zennorio", "PullingTest");
            Directory.CreateDirectory(settingsDir);
            File.WriteAllText(Path.Combine(settingsDir, "settings.json"), "{\"collector_dir\": \"" + RecordingDir + "\"}");
            if (btDevicesCsv != null)
                File.WriteAllText(Path.Combine(settingsDir, "bt_devices.csv"), btDevicesCsv);
            // Not the ports of the collector's in-process tests (tests/PullingCollect, /dev/ttyUSB8x), which may run
            // at the same time: this collector would read their devices too.
            process = Start(new[] { "--debugLog" }.Concat(Enumerable.Range(80, 10).Select(n => "--skipPort/dev/ttyUSB" + n)).ToArray());
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            try
            {
                WaitForLine("[BLE] BLE is supported.");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Declares the Bluetooth devices in range: the lines of the stand-in's declaration file
        /// (stubs/Bluetooth/BluetoothPlatform.cs), which it reads at each search.
        /// </summary>
        internal void Declare(params string[] devices) => File.WriteAllLines(Path.Combine(Dir, "devices.txt"), devices);

        /// <summary>
        /// Another start of the collector in the same environment.
        /// </summary>
        internal Process Start(params string[] args)
        {
            var info = new ProcessStartInfo(launcher.Value, "\"" + ExePath + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = Dir;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, "config");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            info.EnvironmentVariables["ZENNORIO_BLUETOOTH_DEVICES"] = Path.Combine(Dir, "devices.txt");
            if (serviceUrl != null)
                info.EnvironmentVariables["ZENNORIO_SERVICE_URL"] = serviceUrl;
            else
                info.EnvironmentVariables.Remove("ZENNORIO_SERVICE_URL");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Tests.PullingCollect.CollectorApp.DeviceDir, "libptyioctl.so");
            return Process.Start(info);
        }

        /// <summary>
        /// The first log line holding text after the lines already seen, or a TimeoutException.
        /// </summary>
        internal string WaitForLine(string text, int timeoutMs = 20000, int skip = 0)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                lock (lines)
                {
                    var line = lines.Skip(skip).FirstOrDefault(l => l.Contains(text));
                    if (line != null)
                        return line;
                }
                if (process.HasExited)
                    break;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The collector " + (process.HasExited ? "ended (is another collector running on this machine?) and " : "")
                + "logged no \"" + text + "\". Its log:\n" + Log);
        }

        internal bool HasExited => process.HasExited;

        internal int LineCount { get { lock (lines) return lines.Count; } }

        internal int IndexOf(string text) { lock (lines) return lines.FindIndex(l => l.Contains(text)); }

        internal string Log { get { lock (lines) return string.Join("\n", lines); } }

        /// <summary>
        /// Clicks the collector's window at a point of its client area.
        /// </summary>
        internal void Click(int x, int y)
        {
            var window = Xdotool("search --sync --onlyvisible --name ^PullingCollect").Split('\n').First(l => l.Length > 0);
            Xdotool("mousemove --window " + window + " " + x + " " + y + " click 1");
        }

        /// <summary>
        /// A serial device stand-in (stubs/SerialDevice) on port, writing what the device script writes.
        /// </summary>
        internal void StartSerialDevice(string port, string deviceScriptAndArgs)
        {
            var dir = Tests.PullingCollect.CollectorApp.DeviceDir;
            devices.Add(Process.Start(new ProcessStartInfo("sh", "-c \"perl " + dir + "/devices/" + deviceScriptAndArgs + " | " + dir + "/serial-device.sh " + port + "\"") { UseShellExecute = false }));
            Tests.PullingCollect.CollectorApp.WaitUntil(() => File.Exists(port), 10, port);
        }

        /// <summary>
        /// A device script's output into a file, which the file grows by, as a BLE device's bytes.
        /// </summary>
        internal string StartDeviceOutputFile(string name, string deviceScriptAndArgs)
        {
            var path = Path.Combine(Dir, name);
            var dir = Path.Combine(Tests.PullingCollect.CollectorApp.DeviceDir, "devices");
            devices.Add(Process.Start(new ProcessStartInfo("sh", "-c \"exec perl " + dir + "/" + deviceScriptAndArgs + " > " + path + "\"") { UseShellExecute = false }));
            return path;
        }

        /// <summary>
        /// The rows of a query on the .pul being recorded, once it gives any (the collector commits
        /// about every 10 s).
        /// </summary>
        internal static List<string> WaitForRows(string pulPath, string sql, int timeoutMs = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                try
                {
                    var rows = Query(pulPath, sql);
                    if (rows.Count > 0 || DateTime.UtcNow > end)
                        return rows;
                }
                catch (SqliteException) when (DateTime.UtcNow < end)
                {
                    // Not committed yet: the tables come with the first save.
                }
                Thread.Sleep(500);
            }
        }

        internal static List<string> Query(string pulPath, string sql)
        {
            var rows = new List<string>();
            using (var connection = new SqliteConnection("Data Source=" + pulPath + ";Mode=ReadOnly"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            rows.Add(Convert.ToString(reader.GetValue(0)));
                }
            }
            return rows;
        }

        public void Dispose()
        {
            foreach (var device in devices.Concat(new[] { process }))
            {
                try
                {
                    // The device pipelines' perl and socat are children of their shell.
                    Run("pkill", "-P " + device.Id);
                    if (!device.HasExited)
                        device.Kill();
                    device.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
            }
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// xdotool (at most 30 s a try), again while it fails: its search aborts with BadWindow when a
        /// window goes away while it looks.
        /// </summary>
        internal static string Xdotool(string args)
        {
            for (int i = 0; ; i++)
                using (var p = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode == 0 || i == 4)
                        return output;
                }
        }

        internal static string Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        static string CopyMonoAsPullingCollect()
        {
            var dir = Path.Combine(Path.GetTempPath(), "bttest-launcher");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "PullingCollect");
            if (!File.Exists(path))
            {
                File.Copy(Run("readlink", "-f /proc/" + Process.GetCurrentProcess().Id + "/exe").Trim(), path + ".tmp", true);
                File.Move(path + ".tmp", path);
                Run("chmod", "+x " + path);
            }
            return path;
        }
    }
}
