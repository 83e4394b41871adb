/*
 * Each test runs the recorder executable as its own mono process through Start, which redirects
 * all three standard streams and sets LD_PRELOAD to libptyioctl.so. StartDevice launches
 * serial-device.sh, which makes the pseudo-terminal at the given port path. The test then plays
 * the device side by writing to that script's standard input or reading its standard output.
 * Recordings are checked with RecordReader, and the dump and replay inputs are written by
 * WriteRecording with RecordWriter. Every started process is kept in started and killed in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennorio.SerialRecorder;

namespace Tests.SerialRecorder
{
    /// <summary>
    /// Runs the recorder as users do, as its own process, with a socat pseudo-terminal standing in
    /// for the serial device (stubs/SerialDevice; build.sh must have made libptyioctl.so).
    /// </summary>
    public class SerialRecorderTests : IDisposable
    {
        // CodeBase, not Location: the test runner runs a shadow copy of the assemblies.
        private static readonly string ExePath = new Uri(typeof(Program).Assembly.CodeBase).LocalPath;
        /// <summary>
        /// This folder comes from the collector tests and holds serial-device.sh and
        /// libptyioctl.so.
        /// </summary>
        private static readonly string DeviceDir = Tests.PullingCollect.CollectorApp.DeviceDir;
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own temp folder and the
        /// port and file names can repeat across tests.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "srtest-" + Path.GetRandomFileName())).FullName;
        private readonly List<Process> started = new List<Process>();

        [Fact]
        public void RecordSavesWhatTheDeviceSent()
        {
            string port = Path.Combine(dir, "ttyUSB0"), output = Path.Combine(dir, "rec.msgpack");
            var device = StartDevice(port);
            // In a terminal, as a user runs it, so that CTRL+C reaches the program. Mono handles CTRL+C only
            // with a terminal type other than "dumb"; exec, as script's shell may be one that dies of CTRL+C.
            var recorder = Start("script", $"-qec \"exec env TERM=xterm mono '{ExePath}' record --port '{port}' --output '{output}' --verbose\" /dev/null");
            // Reads output lines until one contains "Recording", for at most 30 s, before the
            // device sends anything.
            Assert.True(Task.Run(() => { while (!recorder.StandardOutput.ReadLine().Contains("Recording")) { } }).Wait(30000));
            Write(device, "hello");
            // The 500 ms pauses keep the two writes apart as separate entries, with a timestamp
            // gap checked below against 300 ms.
            Thread.Sleep(500);
            Write(device, " world");
            Thread.Sleep(500);
            // '\x03' is the CTRL+C character. Typed into the terminal that script provides, it
            // interrupts the recorder.
            recorder.StandardInput.Write('\x03');
            recorder.StandardInput.Flush();
            // On Mono a pending port read ends only at the device's next byte or hang-up.
            Thread.Sleep(1000);
            // Closing the device's input ends the device process, so the port hangs up.
            device.StandardInput.Close();
            Assert.True(recorder.WaitForExit(30000));
            Assert.Equal(0, recorder.ExitCode);
            var entries = RecordReader.LoadAllFromFile(output);
            // Each write comes back as one entry, in order.
            Assert.Equal(new[] { "hello", " world" }, entries.Select(e => Encoding.ASCII.GetString(e.Bytes)));
            Assert.True(entries[1].Timestamp - entries[0].Timestamp > TimeSpan.FromMilliseconds(300));
        }

        [Fact]
        public void DumpGivesBackTheRecordedBytes()
        {
            string input = WriteRecording("abc", "def"), output = Path.Combine(dir, "dump.bin");
            var dump = Start("mono", $"\"{ExePath}\" dump --input \"{input}\" --output \"{output}\"");
            Assert.True(dump.WaitForExit(30000));
            Assert.Equal(0, dump.ExitCode);
            // Dump writes the chunks' bytes one after another, so "abc" and "def" become "abcdef".
            Assert.Equal("abcdef", File.ReadAllText(output));
        }

        [Fact]
        public void ReplayDeliversTheRecordedBytesInOrder()
        {
            string port = Path.Combine(dir, "ttyUSB1"), input = WriteRecording("abc", "def", "ghi");
            var device = StartDevice(port);
            var received = new MemoryStream();
            // Copying the device's output starts before the replayer runs, so every replayed byte
            // is captured.
            var receiving = device.StandardOutput.BaseStream.CopyToAsync(received);
            var replayer = Start("mono", $"\"{ExePath}\" replay --input \"{input}\" --port \"{port}\"");
            Assert.True(replayer.WaitForExit(30000));
            Assert.Equal(0, replayer.ExitCode);
            // The device ends once its input has ended.
            device.StandardInput.Close();
            // The copy finishes only when the device's output ends.
            Assert.True(receiving.Wait(30000));
            Assert.Equal("abcdefghi", Encoding.ASCII.GetString(received.ToArray()));
        }

        [Fact]
        public void MissingRequiredOptionPrintsTheErrorAndFails()
        {
            var recorder = Start("mono", $"\"{ExePath}\" record --port \"{Path.Combine(dir, "ttyUSB2")}\"");
            // All output is read before waiting for exit, so a full output pipe cannot keep the
            // process from ending.
            string text = recorder.StandardOutput.ReadToEnd();
            Assert.True(recorder.WaitForExit(30000));
            Assert.Contains("Missing required option: output", text);
            Assert.NotEqual(0, recorder.ExitCode);
        }

        private string WriteRecording(params string[] chunks)
        {
            string path = Path.Combine(dir, "in.msgpack");
            var start = DateTime.UtcNow;
            // Entries are stamped 200 ms apart from now. With ownsStream the writer closes the
            // file stream when it is disposed.
            using (var writer = new RecordWriter(File.Create(path), autoFlush: false, ownsStream: true))
                for (int i = 0; i < chunks.Length; i++)
                    writer.Append(new RecordEntry(start.AddMilliseconds(200 * i), Encoding.ASCII.GetBytes(chunks[i]), ownsBytes: true));
            return path;
        }

        private Process StartDevice(string port)
        {
            var device = Start("sh", $"\"{Path.Combine(DeviceDir, "serial-device.sh")}\" \"{port}\"");
            // Waits until the port path exists, so the recorder or replayer started next can open
            // it.
            Tests.PullingCollect.CollectorApp.WaitUntil(() => File.Exists(port), 10, port);
            return device;
        }

        private static void Write(Process device, string text)
        {
            // Raw bytes go to the base stream and are flushed at once, so the device sends each
            // chunk when it is written.
            var bytes = Encoding.ASCII.GetBytes(text);
            device.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            device.StandardInput.BaseStream.Flush();
        }

        private Process Start(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                EnvironmentVariables = { ["LD_PRELOAD"] = Path.Combine(DeviceDir, "libptyioctl.so") },
            });
            started.Add(process);
            return process;
        }

        public void Dispose()
        {
            // Kill exceptions are ignored, so one process that cannot be killed does not stop the
            // others from being killed.
            foreach (var process in started)
                try { process.Kill(); } catch (Exception) { } // Most have ended already.
        }
    }
}
