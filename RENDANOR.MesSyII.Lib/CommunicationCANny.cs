using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;

////////////////////////////////////////////////////////////////////////////////////////////////////
//! \file CommunicationCANny.cs
//!
//! \brief      Communication - Cannyboard.
//!
//!             This class defines the communication interface according to Cannyboard
//!             communication specification.
////////////////////////////////////////////////////////////////////////////////////////////////////

namespace RENDANOR.MesSyII.Lib
{
    //! \brief      Communication - Cannyboard.
    public class CommunicationCANny : ICommunication
    {
        #region Commands ......................................................

        //! \brief      Source.
        private const string Source = "Communication-CANny";

        //! \brief      Signature of CANny protocol.
        private const string Signature = "Fd";

        #endregion //####################################################

        #region Fields and Properties .........................................

        //! \brief      The object to be used for thread synchronization.
        private readonly object LockObject = new object();

        //! \brief      The TCP socket.
        private TcpClient TcpSocket;

        //! \brief      The TCP stream.
        private NetworkStream TcpStream;

        #endregion //####################################################

        #region Public Methods ................................................

        //! \brief      Connect.
        //! \param[in]  connectionString        IP/Host name and timeout.
        public void Connect(string connectionString)
        {
            // Check if already opened

            if (TcpSocket != null)
            {
                return; // already connected
            }

            // Parse connections string

            var tokens = connectionString.Split(' ');
            // The string is split on single spaces, so a doubled or trailing space yields an empty
            // token and fails this count.
            if (tokens.Length != 2)
            {
                Error.Throw(Source, "Connection string must contain 2 values: IP TIMEOUT");
            }

            var ip = tokens[0];
            if (!int.TryParse(tokens[1], out int timeoutMs))
            {
                Error.Throw(Source, "Failed to parse timeout.");
            }

            // Open TCP connection

            TcpSocket = new TcpClient() { NoDelay = true };
            // Anything thrown inside this try closes the client and clears TcpSocket before it
            // propagates. A refused connect reaches here wrapped in AggregateException by Wait.
            try
            {
                // The port is fixed at 65000. timeoutMs bounds this connect wait and, further
                // down, each socket read and write.
                if (!TcpSocket.ConnectAsync(ip, 65000).Wait(timeoutMs))
                {
                    Error.Throw(Source, "TCP connection timeout to {0}:{1}.", ip, 65000);
                }
            }
            catch
            {
                Disconnect(); // not connected: a later Connect tries again
                throw;
            }

            // Configure stream

            TcpStream = TcpSocket.GetStream();
            // 32768 * 1024 = 33,554,432 bytes (32 MiB) of receive buffer.
            TcpSocket.ReceiveBufferSize = 32768 * 1024;
            TcpSocket.SendTimeout = timeoutMs;
            TcpSocket.ReceiveTimeout = timeoutMs;
            TcpStream.WriteTimeout = timeoutMs;
            // These timeouts apply to each Read or Write call, so a reply that needs several reads
            // can take several timeouts in total.
            TcpStream.ReadTimeout = timeoutMs;
        }

        //! \brief      Disconnect.
        public void Disconnect()
        {
            if (TcpStream != null)
            {
                TcpStream.Close();
            }

            if (TcpSocket != null)
            {
                TcpSocket.Close();
            }

            TcpStream = null;
            TcpSocket = null;
        }

        //! \brief      Send and receive.
        //! \param[in]  txData       User data to send.
        //! \param[out] rxData       Data received.
        public void SendReceive(List<byte> txData, out byte[] rxData, byte controller=1)
        {
            // Holding the lock across both calls keeps each reply paired with its own request when
            // threads share this connection.
            lock (LockObject)
            {
                Send(txData);
                Receive(out rxData);
            }
        }

        //! \brief      Send.
        //! \param[in]  txData       User data to send.
        //! \param[in]  command      Command.
        public void Send(List<byte> txData, string command = "")
        {
            // Check data length.
            if (txData.Count > 1448)
            {
                Error.Throw(Source, "Maximum user data length limited to {0} bytes.", 1448);
            }

            // Build header.
            var txDataArray = txData.ToArray();
            // Header is the two ASCII bytes "FD" then the data length as a big-endian ushort. For
            // 10 bytes of data it is 'F','D',0x00,0x0A. The 1448 limit keeps the length well
            // inside ushort range.
            var txHeader = new List<byte>();
            txHeader.AddRange(Encoding.ASCII.GetBytes(Signature.ToUpper()));
            txHeader.AddRange(BigEndianBitConverter.GetBytes((ushort)txDataArray.Length));

            // Assemble complete message.
            var fullTxMessage = new List<byte>();
            fullTxMessage.AddRange(txHeader);
            fullTxMessage.AddRange(txDataArray);

            // Send message.
            TcpStream.Write(fullTxMessage.ToArray(), 0, fullTxMessage.Count);
        }

        //! \brief      Receive.
        //! \param[out] rxData       Data received.
        //! \param[in]  commandSent  Command sent.
        public void Receive(out byte[] rxData, string commandSent = "")
        {
            // Receive header.
            var rxHeader = new byte[4];
            TcpStream.Read(rxHeader, 0, rxHeader.Length);

            // Parse signature.
            string signature = Encoding.ASCII.GetString(rxHeader, 0, 2);
            // Outgoing frames carry "FD" but a reply must start with lowercase "fd"; the
            // comparison is case-sensitive.
            if (signature != Signature.ToLower())
            {
                Error.Throw(Source, "Invalid signature read.");
            }

            // Parse Length.
            ushort len = BigEndianBitConverter.ToUInt16(rxHeader, 2);

            // Receive user data.
            var rxUserData = new byte[len];
            // A length of 0 skips the loop and yields an empty array.
            for (int received = 0; received < rxUserData.Length; )
            {
                // A long reply arrives in several TCP segments.
                int read = TcpStream.Read(rxUserData, received, rxUserData.Length - received);
                // Read returns 0 when the peer has closed the stream; without this check the loop
                // would never end.
                if (read == 0)
                {
                    Error.Throw(Source, "Connection closed by remote host.");
                }
                received += read;
            }

            rxData = rxUserData.ToArray();
        }

        #endregion //####################################################
    }
}
