using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;

////////////////////////////////////////////////////////////////////////////////////////////////////
//! \file CommunicationMesSy.cs
//!
//! \brief      Communication - MesSy II.
//!
//!             This class defines the communication interface according to MesSy II communication
//!             specification.
////////////////////////////////////////////////////////////////////////////////////////////////////

namespace RENDANOR.MesSyII.Lib
{
    //! \brief      Communication - MesSy II.
    public class CommunicationMesSy : ICommunication
    {
        #region Commands ......................................................

        //! \brief      Source.
        private const string Source = "Communication-MesSyII";

        #endregion //####################################################

        #region Fields and Properties .........................................

        //! \brief      The object to be used for thread synchronization.
        private readonly object LockObject = new object();

        //! \brief      TCP socket.
        private TcpClient TcpSocket;

        //! \brief      The TCP stream.
        private NetworkStream TcpStream;

        //! \brief      Transmission ID to be used for next communication.
        private uint TransmissionId;

        //! \brief      Timeout for communication (milliseconds).
        private int StreamTimeout;

        #endregion //####################################################

        #region Public Methods ................................................

        //! \brief      Connect.
        //! \param[in]  connectionString        IP/Host name of SB-RIO and connection parameters.
        public void Connect(string connectionString)
        {
            // Check if already opened

            if (TcpSocket != null)
            {
                return; // already connected
            }

            // Parse connections string

            var tokens = connectionString.Split(' ');
            // Tokens in order: IP, connection timeout, connection ID, RT timeout, compatibility
            // check flag.
            if (tokens.Length != 5)
            {
                Error.Throw(Source, "Connection string must contain 5 values: IP ConnectionTimeout ConnectionId RtTimeout CheckCL?");
            }

            // The non-short-circuit & runs all three TryParse calls, so every out variable is
            // definitely assigned after the if; with && the later variables would not be.
            if (!(int.TryParse(tokens[1], out int timeoutMs)
                & int.TryParse(tokens[2], out int connectionId)
                & uint.TryParse(tokens[3], out uint rtTimeoutMs)))
            {
                Error.Throw(Source, "Failed to parse numeric value.");
            }

            // Open connection

            Connect(tokens[0], timeoutMs, connectionId, tokens[4].ToLower() == "true");

            // tokens[4] enables the compatibility check only if it equals "true" ignoring case. An
            // RT timeout of 200 ms or less sends no SPI_RtTimeout command at all.
            if (rtTimeoutMs > 200) // no need to optimize below standard values
            {
                SetSpiCommandTimeout(rtTimeoutMs);
            }
        }

        //! \brief      Disconnect.
        public void Disconnect()
        {
            if (TcpSocket != null)
            {
                TcpSocket.Close();
            }

            TcpSocket = null;
        }

        //! \brief      Send and receive.
        //! \param[in]  txUserData      User data to send.
        //! \param[out] rxUserData      User data received.
        public void SendReceive(List<byte> txUserData, out byte[] rxUserData, byte controller=1)
        {
            lock (LockObject)
            {
                // Compose specific user data
                var txData = new List<byte>();
                // Payload is the controller byte, the user data length as a 4-byte big-endian int,
                // then the user data. For 3 bytes with controller 1 it starts 01 00 00 00 03. The
                // first 4 bytes of the reply data are dropped before it is returned.
                var len = txUserData.Count;
                txData.Add(controller);
                txData.AddRange(BigEndianBitConverter.GetBytes(len));
                txData.AddRange(txUserData);

                // Send
                Send(txData, "SPI_SendReceive");

                // Receive
                Receive(out byte[] data, "SPI_SendReceive");

                // Parse specific rxUserData
                rxUserData = data.Skip(4).ToArray();
            }
        }

        //! \brief      Send.
        //! \param[in]  txData       User data to send.
        //! \param[in]  command      Command.
        public void Send(List<byte> txData, string command = "")
        {
            // Check command not empty
            if (command == "")
            {
                Error.Throw(Source, "TX: Command not specified.");
            }

            // Add protocol header and other fields to data to be sent

            var data = new List<byte>();
            // Frame: int32 length of the rest, uint32 TransmissionId, length-prefixed command,
            // length-prefixed data. For "SPI_RtTimeout" (13 chars) with 4 data bytes the rest is 4
            // + (4+13) + (4+4) = 29, so 33 bytes go out.
            data.AddRange(BigEndianBitConverter.GetBytes(TransmissionId));
            data.AddRange(BuildLvString(command));
            data.AddRange(BuildLvString(txData));

            int dataLength = data.Count();
            // The prefix is inserted after counting, so it excludes its own 4 bytes.
            data.InsertRange(0, BigEndianBitConverter.GetBytes(dataLength));
            TcpStream.Write(data.ToArray(), 0, data.Count);
        }

        //! \brief      Receive.
        //! \param[out] rxData       Data received.
        //! \param[in]  commandSent  Command sent.
        public void Receive(out byte[] rxData, string commandSent = "")
        {
            // Check command
            if (commandSent == "")
            {
                Error.Throw(Source, "RX: Command not specified.");
            }

            // Receive header
            byte[] header = new byte[4];
            DateTime tstart = DateTime.Now;
            // Polling Available every 10 ms until the header is buffered lets StreamTimeout bound
            // the wait.
            while (TcpSocket.Available < 4)
            {
                // Check timeout
                if (DateTime.Now.Subtract(tstart).TotalMilliseconds > StreamTimeout)
                {
                    Error.Throw(Source, "Timeout on header reception ({0}).", commandSent);
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
            TcpStream.Read(header, 0, header.Length);

            // Check data length
            int numBytesReceived = BigEndianBitConverter.ToInt32(header, 0);
            if (numBytesReceived == 0)
            {
                Error.Throw(Source, "No data to receive.");
            }

            if (numBytesReceived < 0)
            {
                Error.Throw(Source, "Invalid data length received.");
            }

            // Receive the entire data package
            tstart = DateTime.Now;
            // The whole body must be buffered before the single Read below. The timeout restarts
            // here, so a reply may take up to twice StreamTimeout.
            while (TcpSocket.Available < numBytesReceived)
            {
                // Check timeout
                if (DateTime.Now.Subtract(tstart).TotalMilliseconds > StreamTimeout)
                {
                    Error.Throw(Source, "Timeout on data reception.");
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
            var receivedData = new byte[numBytesReceived];
            TcpStream.Read(receivedData, 0, numBytesReceived);

            // Check package Id
            int i = 0;
            // Reply layout: uint32 ID, error cluster, two 8-byte time fields, length-prefixed
            // command, length-prefixed data.
            CheckLength(receivedData, i, 4);
            uint rxTransmissionId = BigEndianBitConverter.ToUInt32(receivedData, i);
            if (TransmissionId != rxTransmissionId)
            {
                Error.Throw(Source, "Transmission ID mismatch (expected={0} received={1}).", TransmissionId, rxTransmissionId);
            }

            // The counter advances once the ID matches, before the error cluster is checked. A
            // reply carrying a LabVIEW error therefore still consumes its ID.
            TransmissionId++; // increment at each successful communication exchange
            i += 4;

            // Parse error cluster
            i = ParseErrorCluster(commandSent, receivedData, i);

            // Start VI execution time
            i += 8;

            // Finish VI execution time
            i += 8;

            // String command length
            CheckLength(receivedData, i, 4);
            // The 16 bytes skipped above are not checked separately; the CheckLength before this
            // read rejects an index past the end.
            int commandTxLength = BigEndianBitConverter.ToInt32(receivedData, i);

            // String command
            i += 4;
            CheckLength(receivedData, i, commandTxLength);
            string rxCommand = Encoding.ASCII.GetString(receivedData, i, commandTxLength);
            i += commandTxLength;

            // The reply command must echo the command sent, or be "ACK".
            if (rxCommand != commandSent && rxCommand != "ACK")
            {
                Error.Throw(Source, "Wrong command response.");
            }

            // String data length
            CheckLength(receivedData, i, 4);
            int dataTxLength = BigEndianBitConverter.ToInt32(receivedData, i);

            // String data
            i += 4;
            // Skip/Take returns only the bytes present, so a length beyond the buffer yields fewer
            // bytes and a negative one yields none.
            rxData = receivedData.Skip(i).Take(dataTxLength).ToArray();
        }

        #endregion //####################################################

        #region Private Methods ...............................................

        //! \brief      Connect.
        //! \param[in]  sbRioIp                 IP/Host name of SB-RIO.
        //! \param[in]  tcpReadTimeout          TCP read timeout (ms).
        //! \param[in]  connectionId            Connection identifier.
        //! \param[in]  checkCompatibilityLevel Check if RT and VI compatibility level match.
        //! \return     RT-TCP port.
        private int Connect(string sbRioIp, int tcpReadTimeout, int connectionId, bool checkCompatibilityLevel)
        {
            // Check if already opened

            if (TcpSocket != null)
            {
                Error.Throw(Source, "TCP connection already opened.");
            }

            // Try connection

            const int timeoutMs = 800;
            // 0xC650 is port 50768; 50769 is tried next.
            const int commPort = 0xC650;

            // StreamTimeout is fixed at 800 ms for all later receives. tcpReadTimeout is used only
            // as a field of the connection request.
            StreamTimeout = timeoutMs;

            TcpClient commSocket = new TcpClient();
            commSocket.SendTimeout = timeoutMs;
            commSocket.ReceiveTimeout = timeoutMs;
            if (!TryConnect(commSocket, sbRioIp, commPort, timeoutMs))
            {
                // The second system port is tried with a new client.
                commSocket.Close();
                commSocket = new TcpClient();
                commSocket.SendTimeout = timeoutMs;
                commSocket.ReceiveTimeout = timeoutMs;
                if (!TryConnect(commSocket, sbRioIp, commPort + 1, timeoutMs))
                {
                    commSocket.Close();
                    Error.Throw(Source, "Failed to open system ports 0x{0:X4}/0x{1:x4}).", commPort, commPort + 1);
                }
            }

            // Send connection request

            var txData = new List<byte>();
            // Request is 4 + 4 + 2 + 4 + 4 = 18 bytes, all big-endian.
            txData.AddRange(BigEndianBitConverter.GetBytes(14u));
            txData.AddRange(BigEndianBitConverter.GetBytes(1u));
            txData.AddRange(BigEndianBitConverter.GetBytes((ushort)1));
            txData.AddRange(BigEndianBitConverter.GetBytes(tcpReadTimeout));
            txData.AddRange(BigEndianBitConverter.GetBytes(connectionId));
            var txDataArray = txData.ToArray();
            NetworkStream stream = commSocket.GetStream();
            stream.Write(txDataArray, 0, txDataArray.Length);

            // Receive response

            const int commResponseLength = 29;

            DateTime tstart = DateTime.Now;
            // The fixed 29-byte response must be fully buffered so that one Read can take it.
            while (commSocket.Available < commResponseLength)
            {
                // Check timeout
                if (DateTime.Now.Subtract(tstart).TotalMilliseconds > timeoutMs)
                {
                    Error.Throw(Source, "Timeout on communication port reception.");
                }
                else
                {
                    Thread.Sleep(10);
                }
            }

            var rxData = new byte[commResponseLength];
            stream.Read(rxData, 0, commResponseLength);

            // Check connection ID

            int tcpPort = BigEndianBitConverter.ToUInt16(rxData, 8);
            // Response offsets: RT port as ushort at 8, connection ID at 10, path length at 14,
            // path text from 18, compatibility level right after the path.
            uint actualConnectionId = BigEndianBitConverter.ToUInt32(rxData, 10);
            // uint against int compares as long, so a negative connectionId can never match.
            if (actualConnectionId != connectionId)
            {
                Error.Throw(Source, "Connection ID mismatch (requested: {0}, received: {1}).", connectionId, actualConnectionId);
            }

            // Check compatibility levels

            uint vixPathLength = BigEndianBitConverter.ToUInt32(rxData, 14);
            // 29 - 22 = 7, so the longest path is 7 bytes and the level read at 18 + 7 ends
            // exactly at byte 29. Checking first also keeps the int cast below from going
            // negative.
            if (vixPathLength > commResponseLength - 22)
            {
                Error.Throw(Source, "Invalid data length received.");
            }

            int compatibilityLevel = BigEndianBitConverter.ToInt32(rxData, (int)vixPathLength + 18);
            int softwareLevel = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision;
            if (checkCompatibilityLevel && (compatibilityLevel != softwareLevel))
            {
                Error.Throw(Source, "Compatibility level mismatch (RT: {0}, DLL: {1}).", compatibilityLevel, softwareLevel);
            }

            // Close system port

            commSocket.Close();

            // Configure TCP Socket

            TcpSocket = new TcpClient();
            TcpSocket.SendTimeout = timeoutMs;
            TcpSocket.ReceiveTimeout = timeoutMs;
            TcpSocket.NoDelay = true;
            try
            {
                // This second connection goes to the RT port returned in the response, not to the
                // system port.
                if (!TcpSocket.ConnectAsync(sbRioIp, tcpPort).Wait(timeoutMs))
                {
                    Error.Throw(Source, "TCP connection timeout to {0}:{1}.", sbRioIp, tcpPort);
                }
            }
            catch
            {
                Disconnect(); // not connected: a later Connect tries again
                throw;
            }

            TcpStream = TcpSocket.GetStream();

            return tcpPort;
        }

        //! \brief      Connect within the timeout.
        //! \param[in]  client      TCP client.
        //! \param[in]  host        IP/Host name.
        //! \param[in]  port        TCP port.
        //! \param[in]  timeoutMs   Timeout (ms).
        //! \return     False if the connection is refused or times out.
        private static bool TryConnect(TcpClient client, string host, int port, int timeoutMs)
        {
            try
            {
                // Wait returns false on timeout, and a refused connect surfaces as
                // AggregateException. Any other exception propagates.
                return client.ConnectAsync(host, port).Wait(timeoutMs);
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        //! \brief      Parse cluster.
        //! \param[in]  command     Command.
        //! \param[in]  rxData      Data received.
        //! \param[in]  index       Index.
        //! \return     Next index to be used for parsing.
        private int ParseErrorCluster(string command, byte[] rxData, int index)
        {
            // The fixed part is 9 bytes: status byte, int32 code, int32 source length. With status
            // 0 and a 5-byte source the returned index is index + 14.
            CheckLength(rxData, index, 9);
            bool status = rxData[index++] != 0;
            int code = BigEndianBitConverter.ToInt32(rxData, index);
            index += 4;
            int dataLength = BigEndianBitConverter.ToInt32(rxData, index);
            index += 4;
            CheckLength(rxData, index, dataLength);
            string source = Encoding.ASCII.GetString(rxData, index, dataLength);

            if (status)
            {
                Error.Throw(Source, "LabVIEW error ({0}) {1} ({2})", command, code, source);
            }

            return index + dataLength;
        }

        //! \brief      Check that a field lies within the received data.
        //! \param[in]  data    Data received.
        //! \param[in]  index   Start index of the field.
        //! \param[in]  length  Length of the field.
        private void CheckLength(byte[] data, int index, int length)
        {
            // Comparing against data.Length - index avoids int overflow of index + length. index
            // == data.Length is allowed for a zero-length field at the end.
            if (length < 0 || index < 0 || index > data.Length || length > data.Length - index)
            {
                Error.Throw(Source, "Invalid data length received.");
            }
        }

        //! \brief      Build a LabVIEW string-like array.
        //! \param[in]  s   Text.
        //! \return     Bytes array.
        private List<byte> BuildLvString(string s)
        {
            return BuildLvString(Encoding.ASCII.GetBytes(s).ToList());
        }

        //! \brief      Build a LabVIEW string-like array.
        //! \param[in]  data    Bytes array.
        //! \return     Bytes array ready to be transmitted.
        private List<byte> BuildLvString(List<byte> data)
        {
            // "ACK" becomes 00 00 00 03 'A' 'C' 'K'. Non-ASCII characters were already turned into
            // '?' by Encoding.ASCII.
            int stringLength = data.Count;
            var output = new List<byte>();
            output.AddRange(BigEndianBitConverter.GetBytes(stringLength));
            output.AddRange(data);
            return output;
        }

        //! \brief      SPI_RtTimeout command set.
        //! \param[in]  newValueMs    New value (millisecond).
        private void SetSpiCommandTimeout(uint newValueMs)
        {
            List<byte> txData = new List<byte>();
            txData.AddRange(BigEndianBitConverter.GetBytes(newValueMs));
            Send(txData, "SPI_RtTimeout");
            byte[] rxData = null;
            Receive(out rxData, "SPI_RtTimeout");

            // The reply's user data must be exactly 4 bytes.
            if (rxData.Length != 4)
            {
                Error.Throw(Source, "SPI_RtTimeout: Invalid user data length.");
            }
        }

        //! \brief      SYS_ResetUc command set.
        //! \param[in]  state   State (true=reset line active).
        private void SetSpiResetLine(bool state)
        {
            List<byte> txData = new List<byte>();
            txData.Add(state ? (byte)1 : (byte)0);
            Send(txData, "SYS_ResetUc");
            byte[] rxData = null;
            Receive(out rxData, "SYS_ResetUc");
            // The reply must carry no user data.
            if (rxData.Length != 0)
            {
                Error.Throw(Source, "SYS_ResetUc: Invalid user data length.");
            }
        }

        #endregion //####################################################
    }
}
