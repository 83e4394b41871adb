using System;
using PullingView;
using Zennorio.Log;

namespace PullingCollect
{
    /// <summary>
    /// The collector's end of the link with the viewer and with a second collector start: listens on
    /// the collector's channel, answers the viewer's question for the file being recorded on the
    /// viewer's channel, and queues the ports a second start asks it to drop.
    /// </summary>
    internal static class CollectorIpcReceiver
    {
        private static InterProcessComm.Receiver collectorIpcReceiver;
        private static InterProcessComm.Sender viewerIpcSender;

        internal static void Start()
        {
            try
            {
                viewerIpcSender = new InterProcessComm.Sender(InterProcessComm.ViewerIpcId);
                collectorIpcReceiver = new InterProcessComm.Receiver(InterProcessComm.CollectorIpcId);
                collectorIpcReceiver.MessageReceived += CollectorIpcReceiver_MessageReceived;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to listen for IPC messages!", ex);
            }
        }

        private static void CollectorIpcReceiver_MessageReceived(string message)
        {
            try
            {
                if (message == InterProcessComm.GetCurrentCollectorRecordingPathCommand)
                {
                    // Not recording gives an empty path.
                    viewerIpcSender.Send(InterProcessComm.GetCurrentCollectorRecordingPathCommand + ":" + CollectorModule.Instance?.CurrentRecordingFilePath);
                }
                else if (message?.StartsWith(InterProcessComm.DropCollectorComPortCommand + ":", StringComparison.Ordinal) ?? false)
                {
                    PortCollection.DropComPortNamesQueue.Enqueue(message.Substring(InterProcessComm.DropCollectorComPortCommand.Length + 1));
                }
                else
                {
                    FLog.Warn("Unknown IPC command: " + message);
                }
            }
            catch (Exception ex)
            {
                MainForm.HandleException(ex);
            }
        }
    }
}
