/*
 * Wires one recording session together. A port reader thread feeds an unbounded single-reader,
 * single-writer channel, and a background file writer drains it. Data can also pass through to a
 * second port at the same baud rate.
 */
using System;
using System.Threading.Channels;

namespace Zennorio.SerialRecorder
{
    public class SerialPortRecorder
    {
        private readonly Channel<RecordEntry> channel;
        private readonly BackgroundSerialPortReader portReader;
        private readonly BackgroundFileWriter fileWriter;

        private SerialPortRecorder(Channel<RecordEntry> chn, BackgroundSerialPortReader reader, BackgroundFileWriter writer)
        {
            this.channel = chn ?? throw new ArgumentNullException(nameof(chn));
            this.portReader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.fileWriter = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public static SerialPortRecorder StartNew(string portName, int baudRate, string outputFilePath, string passthruPortName, bool dumpDataOnly, bool autoFlush)
        {
            var options = new UnboundedChannelOptions { SingleReader = true, SingleWriter = true };
            var chn = Channel.CreateUnbounded<RecordEntry>(options);
            // The reader starts reading on construction, so entries arriving before the file
            // writer exists wait in the channel.
            var reader = new BackgroundSerialPortReader(portName, baudRate, chn.Writer);
            var passthru = string.IsNullOrEmpty(passthruPortName) ? null : SerialPortWriter.Open(passthruPortName, baudRate);
            var fileWriter = new BackgroundFileWriter(outputFilePath, autoFlush, chn.Reader, passthru, dumpDataOnly);
            return new SerialPortRecorder(chn, reader, fileWriter);
        }

        public void Stop()
        {
            // Only the reader is cancelled; when its loop exits it completes the channel writer.
            portReader.Cancel();
        }

        /// <summary>
        /// True only when both background workers have ended.
        /// </summary>
        public bool IsFinished => portReader.IsFinished && fileWriter.IsFinished;
    }
}
