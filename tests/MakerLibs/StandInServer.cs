using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests.MakerLibs
{
    /// <summary>
    /// Runs stubs/ServiceStandIn on a free local port with its own data folder.
    /// </summary>
    internal sealed class StandInServer
    {
        private Process process;
        private readonly List<string> requests = new List<string>();

        public StandInServer()
        {
            DataDirPath = Path.Combine(Path.GetTempPath(), "standin-" + Path.GetRandomFileName());
            Directory.CreateDirectory(DataDirPath);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A server still running when the tests end goes with them (xunit unloads their domain).
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Stop();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
        }

        public string DataDirPath { get; }
        public int Port { get; }

        /// <summary>Starts the server unless it runs already.</summary>
        public void Start()
        {
            if (process != null && !process.HasExited)
                return;
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceStandIn.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + DataDirPath + "\" " + Port)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The server prints one line per request ("GET /host/path?query").
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (requests) requests.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The stand-in server didn't start.");
        }

        /// <summary>The requests received so far that start with the given text, e.g. "POST /uploads.example/".</summary>
        public int CountRequests(string prefix)
        {
            lock (requests)
                return requests.FindAll(r => r.StartsWith(prefix, StringComparison.Ordinal)).Count;
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
            process?.Dispose();
            process = null;
        }
    }
}
