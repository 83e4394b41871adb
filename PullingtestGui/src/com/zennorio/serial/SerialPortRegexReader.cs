using System;
using System.IO.Ports;
using System.Threading;

// These includes are for regular expressions
using System.Text.RegularExpressions;

// ***********************
// This package offers source code that uses a System.IO.Ports.serialPort class to:
//  - Open a user specified port at a user specified baud rate
//  - Read serial data when it becomes available on separate thread
//  - Use a regular expression to identify incoming messages
//  - Send serial data to that regular expression delegate
// ***********************


namespace com.zennorio.serial
{
    public class SerialPortRegexReader
    {

        // Regular expression
        private System.Text.RegularExpressions.Regex readRegex;

        // Create the serial port with basic settings
        private volatile bool running;
        private Thread readerThread;
        private SerialPort port;

        // Port settings
        private int portNum;

        private SerialRegexCallback readSerialData;
        private object readSerialDataLock;

        public SerialPortRegexReader(Regex reg)
        {
            port = new SerialPort();
            port.ReadTimeout = 250;
            port.WriteTimeout = 250;
            port.BaudRate = 9600;

            portNum = 1;

            readSerialDataLock = new object();
            readRegex = reg;
        }


        // Gets and sets the baud rate of the port
        public int BaudRate
        {
            get { return port.BaudRate; }
            set
            {
                // The speed may only change while closed; the new value applies from the next
                // Open.
                if (IsOpen) throw new InvalidOperationException("BaudRate can not be modified when port is open.");

                port.BaudRate = value;
            }
        }

        // Gets and sets the serial port number
        public int PortNumber
        {
            get { return portNum; }
            set
            {
                if (IsOpen) throw new InvalidOperationException("PortNumber can not be modified when port is open.");

                portNum = value;
            }
        }

        // Open the serial port
        public void Open()
        {
            // A second Open while already open does nothing.
            if (readerThread == null)
            {
                // The name is built only here, so changes to PortNumber apply from the next Open;
                // a value of 3 gives "COM3".
                port.PortName = "COM" + portNum;
                port.ReadTimeout = 250;
                port.WriteTimeout = 250;

                port.Open();

                running = true;
                readerThread = new Thread(Reader);
                readerThread.Start();
            }
        }

        // Close the serial port
        public void Close()
        {
            if (readerThread != null)
            {
                // The reader loop sees running go false only at its next pass, and the port is
                // closed without waiting for the thread to end.
                running = false;
                readerThread = null;

                try
                {
                    port.Close();
                }
                catch
                {}
            }
        }

        // Check if the port is currently open/closed
        public Boolean IsOpen
        {
            // Open state follows the reader thread, not the port, so a failed port.Open leaves
            // IsOpen false.
            get { return readerThread != null; }
        }

        // Set the read serial data callback function
        public SerialRegexCallback ReadSerialData
        {
            get { return readSerialData; }
            set { lock(readSerialDataLock) { readSerialData = value; } }
        }

        // Private function that continually read data from serial port and invokes read serial data callback
        private void Reader()
        {
            String buffer = "";

            while (running)
            {
                try
                {
                    // ReadExisting returns whatever has arrived so far, and text accumulates until
                    // the pattern matches; if it never matches, the buffer keeps growing.
                    buffer += port.ReadExisting();

                    Match match = readRegex.Match(buffer);
                    if(match.Success) {
                        // Text up to the end of the match is discarded; any text after the matched
                        // message is kept for the next pass.
                        buffer = buffer.Substring(match.Index + match.Length);

                        lock(readSerialDataLock)
                        {
                            if(readSerialData != null) {
                                // BeginInvoke is followed at once by EndInvoke, so this thread
                                // still waits for the handler to finish; the lock stays held
                                // meanwhile, and setting ReadSerialData blocks until the handler
                                // returns.
                                IAsyncResult result = readSerialData.BeginInvoke(match, this, null, null);
                                readSerialData.EndInvoke(result);
                            }
                        }
                    }
                }
                catch(TimeoutException) {}
                // A port that fails to read (the device is gone) fails again at each pass, so the loop ends.
                catch(System.IO.IOException) { running = false; }
                catch(Exception)
                {
                }
            }

        }
    }
}
