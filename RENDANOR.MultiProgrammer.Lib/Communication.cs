namespace RENDANOR.MultiProgrammer.Lib
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;

    /// <summary>
    /// This class handles all serial communication calls.
    /// </summary>
    public class Communication
    {
        /// <summary>
        /// Serial communication handle.
        /// </summary>
        private static SerialPort Port = new SerialPort();

        /// <summary>
        /// Open a serial communication port.
        /// </summary>
        /// <param name="port">Port name.</param>
        /// <param name="baudrate">Baudrate.</param>
        public static void Open(string port, int baudrate)
        {
            // All settings are applied before Open: 8 data bits, no parity, 1 stop bit, no flow
            // control.
            Port.BaudRate = baudrate;
            Port.DataBits = 8;
            Port.Handshake = Handshake.None;
            Port.Parity = Parity.None;
            Port.PortName = port;
            Port.StopBits = StopBits.One;

            Port.Open();
        }

        /// <summary>
        /// Close an open serial port.
        /// </summary>
        public static void Close()
        {
            Port.Close();
        }

        /// <summary>
        /// Send a list of bytes to the programmer and wait for the response.
        /// </summary>
        /// <param name="send">List to be sent.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <param name="received">Received data.</param>
        public static void SendReceive(List<byte> send, int timeout, out List<byte> received)
        {
            // Leftover bytes from an earlier exchange are dropped, so they are not taken as the
            // reply to this command.
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();

            received = new List<byte>();

            Port.Write(send.ToArray(), 0, send.Count);

            DateTime start = DateTime.Now;
            bool endReceived = false;

            while (endReceived == false)
            {
                int bytesToRead = Port.BytesToRead;

                for (int i = 0; i < bytesToRead; i++)
                {
                    byte dataByte = (byte)Port.ReadByte();

                    // The carriage return ends the reply and is not stored in received.
                    if (dataByte == 13)
                    {
                        endReceived = true;
                    }
                    else
                    {
                        received.Add(dataByte);
                    }
                }

                if (endReceived == false)
                {
                    // The timeout is only checked between polls. The real wait can exceed it by up
                    // to one 20 ms sleep plus read time.
                    if (DateTime.Now.Subtract(start).TotalMilliseconds > timeout)
                    {
                        ErrorHandling.Throw("Serial reception timeout ({0} bytes received).", received.Count);
                    }
                }

                // This sleep also runs once after the terminator arrives, so every call takes at
                // least 20 ms after the reply.
                Thread.Sleep(20);
            }
        }
    }
}
