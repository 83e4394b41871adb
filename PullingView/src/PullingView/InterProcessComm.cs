/*
 * Supports message passing between this viewer and a collector process. It defines shared channel
 * names and command strings, finds other running processes with the current process's name, and
 * can bring one to the foreground. Sender and Receiver are thin wrappers over XDMessaging: a
 * Sender broadcasts text to one channel, and a Receiver registers one channel and raises
 * MessageReceived with the text of each message addressed to it. Both use the HighPerformanceUI
 * transport mode, so a message from one reaches the other only when both use the same channel
 * string.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using XDMessaging;
using XDMessaging.Entities.Listeners;


namespace PullingView
{
    internal static class InterProcessComm
    {
        internal const string CollectorIpcId = @"zennorio_pullingcollect_8ce77d96f6db47a8ba7948a8fdf9a46a";
        internal const string ViewerIpcId = @"zennorio_pullingview_6430df6874f84e2aa866a8588dfc9256";

        internal const string GetCurrentCollectorRecordingPathCommand = "?get_collector_recording_path";
        internal const string DropCollectorComPortCommand = "!drop_collector_com_port";

        [DllImport("USER32.DLL", SetLastError = true)]
        private static extern uint SetForegroundWindow(IntPtr hwnd);

        public static Process[] GetOtherProcessInstances()
        {
            Process currProcess = Process.GetCurrentProcess();
            // Any process running under the same process name counts as another instance; only the
            // current process itself is excluded, by its id.
            return Process.GetProcessesByName(currProcess.ProcessName).Where(p => p.Id != currProcess.Id).ToArray();
        }

        public static void BringToFront(Process process)
        {
            // A null process, or one without a main window (handle zero), is silently ignored.
            IntPtr hwnd = process?.MainWindowHandle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            SetForegroundWindow(hwnd);
        }


        /// <summary>
        /// Wraps the sending part of the XDMessaging library: creates a client and sends a message to a given channel.
        /// </summary>
        internal class Sender
        {
#pragma warning disable CA1823 // Avoid unused private fields
#pragma warning disable IDE0052 // Remove unread private members
            private readonly XDMessagingClient client;
#pragma warning restore IDE0052 // Remove unread private members
#pragma warning restore CA1823 // Avoid unused private fields
            private readonly IXDBroadcaster broadcaster;
            private readonly string channel;

            internal Sender(string channelName)
            {
                // Null, empty or whitespace channel names are rejected before any messaging client
                // is created.
                if (string.IsNullOrWhiteSpace(channelName))
                {
                    throw new ArgumentException("Invalid channel name!");
                }
                client = new XDMessagingClient();
                broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.HighPerformanceUI);
                channel = channelName;
            }

            internal void Send(string message)
            {
                broadcaster.SendToChannel(channel, message);
            }
        }

        /// <summary>
        /// Wraps the receiving part of the XDMessaging library: creates a client on a given channel,
        /// and emits an event when the server receives a message.
        /// </summary>
        internal class Receiver
        {
#pragma warning disable CA1823 // Avoid unused private fields
#pragma warning disable IDE0052 // Remove unread private members
            private readonly XDMessagingClient client;
#pragma warning restore IDE0052 // Remove unread private members
#pragma warning restore CA1823 // Avoid unused private fields
            private readonly IXDListener listener;
            private readonly string channel;

            internal Receiver(string channelName)
            {
                if (string.IsNullOrWhiteSpace(channelName))
                {
                    throw new ArgumentException("Invalid channel name!");
                }
                client = new XDMessagingClient();
                listener = client.Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI);
                channel = channelName;
                // The handler is attached before the channel is registered, so messages that
                // arrive right after registration are still raised.
                listener.MessageReceived += Listener_MessageReceived;
                listener.RegisterChannel(channelName);
            }

            private void Listener_MessageReceived(object sender, XDMessageEventArgs e)
            {
                // The comparison is ordinal, so a channel whose name differs only in letter case
                // is not forwarded.
                if (!string.Equals(channel, e.DataGram.Channel, StringComparison.Ordinal))
                {
                    return;
                }
                MessageReceived?.Invoke(e.DataGram.Message);
            }


            /// <summary>
            /// Handlers receive only the message text, not the channel name; nothing is raised when
            /// there are no subscribers.
            /// </summary>
            internal event Action<string> MessageReceived;
        }

    }
}
