/*
 * Wraps an opened serial port for synchronous writes of whole RecordEntry payloads. On disposal,
 * output still queued in the port buffer is discarded before the port is closed.
 */
using System;
using System.IO.Ports;

namespace Zennorio.SerialRecorder
{
    public class SerialPortWriter : DisposableBase
    {
        private readonly SerialPort serialPort;

        private SerialPortWriter(SerialPort sp)
        {
            this.serialPort = sp ?? throw new ArgumentNullException(nameof(sp));
        }

        public static SerialPortWriter Open(string portName, int baudRate)
        {
            // The port is opened before wrapping, so a bad name or a busy port throws here.
            var serialPort = new SerialPort(portName);
            serialPort.BaudRate = baudRate;
            serialPort.Open();
            return new SerialPortWriter(serialPort);
        }

        public void WriteBytesImmediately(RecordEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }
            ThrowIfDisposed();
            serialPort.Write(entry.Bytes, 0, entry.Bytes.Length);
        }

        protected override void OnDispose()
        {
            // Discarding first drops any bytes still queued for transmission.
            serialPort.DiscardOutBuffer();
            serialPort.Dispose();
        }
    }
}
