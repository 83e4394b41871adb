// Stand-in for the XDMessaging library (cross-process messaging on one machine), which no
// registry here serves. Only what PullingView's InterProcessComm uses: XDMessagingClient with
// Broadcasters/Listeners, XDTransportMode.HighPerformanceUI, IXDBroadcaster.SendToChannel,
// IXDListener.RegisterChannel/MessageReceived, XDMessageEventArgs.DataGram.Channel/Message.
// Transport: each registered listener owns a mailbox folder
// <temp>/XDMessaging/<channel>/<pid>_<id>/; a broadcaster writes one file per message into the
// mailbox of every live listener of the channel, and the listener's thread reads and deletes
// them. Like a broadcast, a message sent while nobody listens is dropped.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using XDMessaging.Entities.Listeners;

namespace XDMessaging
{
    public enum XDTransportMode
    {
        /// <summary>Messages are raised on the synchronization context (UI thread) that created the listener.</summary>
        HighPerformanceUI,
    }

    public sealed class DataGram
    {
        internal DataGram(string channel, string message)
        {
            Channel = channel;
            Message = message;
        }

        public string Channel { get; }
        public string Message { get; }
    }

    public sealed class XDMessageEventArgs : EventArgs
    {
        internal XDMessageEventArgs(DataGram dataGram)
        {
            DataGram = dataGram;
        }

        public DataGram DataGram { get; }
    }

    public interface IXDBroadcaster
    {
        void SendToChannel(string channelName, string message);
    }

    public interface IXDListener : IDisposable
    {
        event EventHandler<XDMessageEventArgs> MessageReceived;
        void RegisterChannel(string channelName);
    }

    public sealed class XDMessagingClient
    {
        public BroadcasterFactory Broadcasters { get; } = new BroadcasterFactory();
        public ListenerFactory Listeners { get; } = new ListenerFactory();

        public sealed class BroadcasterFactory
        {
            /// <summary>
            /// The mode is ignored in this stub, and broadcasters and listeners always use the
            /// mailbox folders. XDMessaging's HighPerformanceUI mode sends Windows messages between
            /// windows instead.
            /// </summary>
            public IXDBroadcaster GetBroadcasterForMode(XDTransportMode mode) => new MailboxBroadcaster();
        }

        public sealed class ListenerFactory
        {
            public IXDListener GetListenerForMode(XDTransportMode mode) => new MailboxListener();
        }
    }

    internal static class Mailboxes
    {
        internal static readonly string RootDirPath = Path.Combine(Path.GetTempPath(), "XDMessaging");

        internal static string GetChannelDirPath(string channelName)
        {
            if (string.IsNullOrWhiteSpace(channelName) || channelName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Invalid channel name!", nameof(channelName));
            return Path.Combine(RootDirPath, channelName);
        }

        /// <summary>A mailbox folder is named "&lt;pid&gt;_&lt;id&gt;"; its owner is alive when that process runs.</summary>
        internal static bool IsOwnerAlive(string mailboxDirPath)
        {
            var name = Path.GetFileName(mailboxDirPath);
            var sep = name.IndexOf('_');
            if (sep <= 0 || !int.TryParse(name.Substring(0, sep), NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
                return false;
            try
            {
                using (var process = Process.GetProcessById(pid))
                    return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    internal sealed class MailboxBroadcaster : IXDBroadcaster
    {
        public void SendToChannel(string channelName, string message)
        {
            var channelDirPath = Mailboxes.GetChannelDirPath(channelName);
            if (!Directory.Exists(channelDirPath))
                return;
            var bytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
            foreach (var mailboxDirPath in Directory.GetDirectories(channelDirPath))
            {
                if (!Mailboxes.IsOwnerAlive(mailboxDirPath))
                {
                    try { Directory.Delete(mailboxDirPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    continue;
                }
                // Written under a temporary name and renamed, so the listener never reads half a message.
                var name = DateTime.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N");
                var tempPath = Path.Combine(mailboxDirPath, name + ".tmp");
                try
                {
                    File.WriteAllBytes(tempPath, bytes);
                    File.Move(tempPath, Path.Combine(mailboxDirPath, name + ".msg"));
                }
                catch (DirectoryNotFoundException)
                {
                    // The listener went away meanwhile.
                }
            }
        }
    }
}

namespace XDMessaging.Entities.Listeners
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Polls its mailbox folders every 50 ms on a background thread.
    /// </summary>
    public sealed class MailboxListener : IXDListener
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private readonly object syncLock = new object();
        private readonly Dictionary<string, string> mailboxes = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly string id = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N");
        private Thread thread;
        private volatile bool disposed;

        public event EventHandler<XDMessageEventArgs> MessageReceived;

        public void RegisterChannel(string channelName)
        {
            var mailboxDirPath = Path.Combine(Mailboxes.GetChannelDirPath(channelName), id);
            Directory.CreateDirectory(mailboxDirPath);
            lock (syncLock)
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(MailboxListener));
                mailboxes[channelName] = mailboxDirPath;
                if (thread == null)
                {
                    thread = new Thread(Poll) { IsBackground = true, Name = "XDMessaging listener" };
                    thread.Start();
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose();
                }
            }
        }

        private void Poll()
        {
            while (!disposed)
            {
                KeyValuePair<string, string>[] current;
                lock (syncLock)
                    current = mailboxes.ToArray();
                foreach (var mailbox in current)
                {
                    try
                    {
                        // Recreated when someone removed it, e.g. a temp folder clean-up.
                        Directory.CreateDirectory(mailbox.Value);
                        foreach (var filePath in Directory.GetFiles(mailbox.Value, "*.msg").OrderBy(p => p, StringComparer.Ordinal))
                        {
                            var message = Encoding.UTF8.GetString(File.ReadAllBytes(filePath));
                            File.Delete(filePath);
                            Raise(new XDMessageEventArgs(new DataGram(mailbox.Key, message)));
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                Thread.Sleep(50);
            }
        }

        private void Raise(XDMessageEventArgs e)
        {
            if (context != null)
                context.Post(_ => MessageReceived?.Invoke(this, e), null);
            else
                MessageReceived?.Invoke(this, e);
        }

        public void Dispose()
        {
            KeyValuePair<string, string>[] current;
            lock (syncLock)
            {
                disposed = true;
                current = mailboxes.ToArray();
                mailboxes.Clear();
            }
            foreach (var mailbox in current)
            {
                try { Directory.Delete(mailbox.Value, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
