using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using XDMessaging;

namespace Tests.MakerLibs
{
    public class XDMessagingTests
    {
        /// <summary>
        /// A message sent by another process (Mono's csharp shell, as the viewer's second launch
        /// sends its project file) reaches a listener of the channel.
        /// </summary>
        [Fact]
        public void MessageCrossesProcesses()
        {
            var channel = "xdtest_" + Guid.NewGuid().ToString("N");
            string received = null;
            var done = new ManualResetEventSlim();
            using (var listener = new XDMessagingClient().Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI))
            {
                listener.MessageReceived += (s, e) =>
                {
                    received = e.DataGram.Channel + "|" + e.DataGram.Message;
                    done.Set();
                };
                listener.RegisterChannel(channel);

                var dll = typeof(XDMessagingClient).Assembly.Location;
                var code = "new XDMessaging.XDMessagingClient().Broadcasters.GetBroadcasterForMode(XDMessaging.XDTransportMode.HighPerformanceUI)"
                    + ".SendToChannel(\"" + channel + "\", \"/tmp/tree 1.pul\");";
                var script = Path.Combine(Path.GetTempPath(), channel + ".cs");
                File.WriteAllText(script, code);
                using (var sender = Process.Start(new ProcessStartInfo("csharp", "-r:\"" + dll + "\" \"" + script + "\"") { UseShellExecute = false }))
                    Assert.True(sender.WaitForExit(60000));

                Assert.True(done.Wait(5000));
                Assert.Equal(channel + "|/tmp/tree 1.pul", received);
            }
        }
    }
}
