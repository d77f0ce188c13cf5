/*
 * Runs the UDP link to a device. ConfigureAndConnect opens a connected client, starts an
 * asynchronous receive loop and a one-second watchdog timer, and sends the start commands. Each
 * datagram is one of two kinds: a four-byte text message, which is treated as an error when
 * recognized, or a four-byte big-endian running byte counter followed by whole records. The
 * counter is checked, and the records are gathered in RxBuffer and handed to RxDataHandler when
 * nearly full and once more on Close. Errors and silence go to Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using RENDANOR.CmmIV.Shared.Base;

namespace RENDANOR.CmmIV.Shared.Streaming
{
    public abstract class UdpComm
    {
        private UdpClient UdpListener;
        private IPEndPoint Remote;
        private readonly Timer Watchdog = new Timer(1000.0);
        private readonly List<Byte> RxBuffer = new List<Byte>(200000); // NOTE: To increase performance
        private Boolean DataReceived;
        private Int32 TimeoutCounter;
        /// <summary>
        /// Running total of payload bytes, compared with the counter in each data datagram. UInt32
        /// addition wraps at 2^32 in the default unchecked context.
        /// </summary>
        private UInt32 ExpectedByteCounter;
        protected String ConnectionString;

        protected abstract void Shutdown(Exception e);

        protected abstract void RxDataHandler(Byte[] data);

        protected abstract void TickHandler();

        protected void ConfigureAndConnect(String remoteIp, Int32 portStreaming, String[] startCommands)
        {
            RxBuffer.Clear();

            ConnectionString = $"{remoteIp}:{portStreaming}";
            UdpListener = new UdpClient(remoteIp, portStreaming);
            // 2097152 bytes, or 2 MiB, of socket receive buffer hold datagrams while the callback
            // is busy.
            UdpListener.Client.ReceiveBufferSize = 2097152;
            UdpListener.Client.ReceiveTimeout = 20;
            UdpListener.Connect(remoteIp, portStreaming);
            Remote = new IPEndPoint(IPAddress.Parse(remoteIp), portStreaming);

            // The handler is subscribed here and removed in Close.
            Watchdog.Elapsed += OnTimedEvent;
            Watchdog.Enabled = true;
            Watchdog.Start();
            ExpectedByteCounter = 0;
            DataReceived = false;
            TimeoutCounter = 0;

            // The receive is armed before the start commands go out.
            UdpListener.BeginReceive(ReceiveCallback, null);
            foreach (var command in startCommands)
            {
                Write(command);
            }
        }

        protected Boolean IsRunning()
        {
            if (UdpListener == null || UdpListener.Client == null)
            {
                return false;
            }

            // For a UDP socket this reflects the earlier Connect call, not whether data is
            // arriving.
            return UdpListener.Client.Connected;
        }

        protected void Close()
        {
            Watchdog.Elapsed -= OnTimedEvent;
            Watchdog.Enabled = false;
            Watchdog.Stop();

            // stop must be sent while the socket is still open, so it comes before
            // UdpListener.Close.
            Write("stop");
            if (UdpListener != null)
            {
                UdpListener.Close();
            }

            // Records still buffered are handed on after the socket closes, so they reach
            // RxDataHandler when the stream ends.
            HandOnRxBuffer();
        }

        // The buffer is emptied before its records are handed on, so that a handler which stops streaming
        // (and so closes) does not get the same records again.
        private void HandOnRxBuffer()
        {
            var records = RxBuffer.ToArray();
            RxBuffer.Clear();
            if (records.Length > 0)
            {
                RxDataHandler(records);
            }
        }

        protected void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            Write("wdog");
            // There is no timeout before the first datagram. After that, ten one-second ticks
            // without any datagram end the stream, and every datagram resets the count.
            if (DataReceived && ++TimeoutCounter >= 10)
            {
                Shutdown(new MicrocontrollerException("UDP RX timeout"));
            }

            TickHandler();
        }

        protected void ReceiveCallback(IAsyncResult asyncResult)
        {
            try
            {
                var receiveBytes = UdpListener.EndReceive(asyncResult, ref Remote);

                DataReceived = true;
                TimeoutCounter = 0;

                // A four-byte datagram carries only text, and messages other than runs or those
                // starting with err are ignored.
                if (receiveBytes.Length == 4)
                {
                    var message = Encoding.ASCII.GetString(receiveBytes);
                    if (message == "runs")
                    {
                        Shutdown(new MicrocontrollerException("UDP streaming already active."));
                    }
                    else if (message.StartsWith("err"))
                    {
                        Shutdown(new MicrocontrollerException($"UDP streaming error '{message}'."));
                    }
                }
                else
                {
                    // After the four-byte counter, the rest must hold whole records.
                    if ((receiveBytes.Length - 4) % Cmm4Binary.BytesPerSample != 0)
                    {
                        Shutdown(new MicrocontrollerException("Incomplete record detected."));
                        return;
                    }

                    // Check byte counter
                    var receivedByteCounter = (UInt32)((receiveBytes[0] << 24) | (receiveBytes[1] << 16) | (receiveBytes[2] << 8) | (receiveBytes[3]));
                    // The counter is big-endian, e.g. bytes 00 00 02 58 read as 600. It must equal
                    // the sum of all payload lengths so far, so a lost or reordered datagram ends
                    // the stream.
                    ExpectedByteCounter += (UInt32)(receiveBytes.Length - 4);
                    if (receivedByteCounter != ExpectedByteCounter)
                    {
                        Shutdown(new MicrocontrollerException($"Byte counter mismatch (received: 0x{receivedByteCounter:X8}, expected: 0x{ExpectedByteCounter:X8}, {(receivedByteCounter - ExpectedByteCounter):n0} bytes missing)"));
                        return;
                    }

                    var payload = receiveBytes.Skip(4);

                    RxBuffer.AddRange(payload);
                    // The buffer is handed on once 196000 of the 200000 reserved bytes are in use.
                    if (RxBuffer.Count >= RxBuffer.Capacity - 4000) // 800 samples
                    {
                        HandOnRxBuffer();
                    }
                }

                // The receive is re-armed only while the client still has a socket.
                if (UdpListener.Client != null)
                {
                    UdpListener.BeginReceive(ReceiveCallback, null);
                }

            }
            catch (ObjectDisposedException)
            {
                // the underyling socket has been closed
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted)
            {
                // the underyling socket has been closed while a receive was pending (.NET on Linux)
            }
            catch (SocketException e)
            {
                // e.g. the remote port is unreachable
                Shutdown(e);
            }
        }

        /// <summary>
        /// Sends ASCII text to the connected remote, and does nothing before a client exists.
        /// </summary>
        private void Write(String message)
        {
            var sendBytes = Encoding.ASCII.GetBytes(message);
            if (UdpListener != null && UdpListener.Client != null)
            {
                UdpListener.Send(sendBytes, sendBytes.Length);
            }
        }
    }
}
