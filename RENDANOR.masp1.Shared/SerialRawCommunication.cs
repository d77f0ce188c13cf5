/*
 * Implements the raw byte link over a serial port. Connect parses a "PORTNAME|BAUDRATE" string and
 * opens the port with 8 data bits, no parity, one stop bit and no handshake. SendReceive clears
 * both buffers, writes the request, and polls until the wanted number of bytes arrives or the
 * timeout passes. Disconnect closes the port. The port field is the only state, and null means not
 * connected, so Connect must succeed before SendReceive is called.
 */
using RENDANOR.masp1.Shared.Base;
using System;
using System.IO.Ports;
using System.Threading;

namespace RENDANOR.masp1.Shared
{
    public class SerialRawCommunication : IRawCommunication
    {
        private SerialPort SerialComm;

        public void Connect(string connectionString)
        {
            if(SerialComm != null)
            {
                // Already connected.
                return;
            }

            // Example: "COM3|115200" gives port COM3 at 115200 baud. A missing or extra '|' throws
            // before any port is created, so the object stays unconnected.
            string[] splitted = connectionString.Split('|');
            if(splitted.Length != 2)
            {
                throw new ArgumentException("Connection string must contain 2 values: PORTNAME|BAUDRATE");
            }
            string portName = splitted[0];
            if (!int.TryParse(splitted[1], out int baudrate))
            {
                throw new FormatException("Failed to parse baudrate.");
            }

            SerialComm = new SerialPort();
            SerialComm.PortName = portName;
            SerialComm.BaudRate = baudrate;
            SerialComm.Parity = Parity.None;
            SerialComm.DataBits = 8;
            SerialComm.StopBits = StopBits.One;
            SerialComm.Handshake = Handshake.None;
            // Reads never block here, because SendReceive only reads when BytesToRead is above
            // zero and enforces its own time limit.
            SerialComm.ReadTimeout = -1;
            SerialComm.WriteTimeout = 100;
            try
            {
                SerialComm.Open();
            }
            catch
            {
                // Not connected: a later Connect tries again.
                SerialComm.Dispose();
                SerialComm = null;
                throw;
            }
        }

        /// <summary>
        /// Always returns rxData of exactly numberBytesToReceive bytes. If the timeout ends first,
        /// the unfilled tail stays zero and no error is raised. If Connect has not succeeded, the
        /// null port makes this throw.
        /// </summary>
        public void SendReceive(byte[] txData, int numberBytesToReceive, int rxTimeout, out byte[] rxData)
        {
            // Without this, stale bytes from an earlier exchange would be read as part of this
            // reply.
            SerialComm.DiscardInBuffer();
            SerialComm.DiscardOutBuffer();

            SerialComm.Write(txData, 0, txData.Length);

            rxData = new byte[numberBytesToReceive];
            // With nothing to receive or a zero timeout, the call only sends and returns an
            // all-zero array of the requested length.
            if(numberBytesToReceive == 0 || rxTimeout == 0)
            {
                return;
            }

            DateTime start = DateTime.Now;
            int offset = 0;
            while (DateTime.Now.Subtract(start).TotalMilliseconds < rxTimeout)
            {
                if (SerialComm.BytesToRead > 0)
                {
                    // Asking only for the remainder keeps Read inside the array. Read may return
                    // fewer bytes, so offset grows over several passes, e.g. 10 wanted, then 4
                    // read, then 6 read.
                    int numberBytesToRead = numberBytesToReceive - offset;
                    int bytesRead = SerialComm.Read(rxData, offset, numberBytesToRead);

                    offset += bytesRead;
                    if (offset >= numberBytesToReceive)
                    {
                        break;
                    }
                }
                else
                {
                    // Give up the CPU.
                    Thread.Sleep(1);
                }
            }
        }

        public void Disconnect()
        {
            if (SerialComm != null)
            {
                SerialComm.Close();
            }
            // Cleared even when already null, so a later Connect opens a fresh port.
            SerialComm = null;
        }
    }
}
