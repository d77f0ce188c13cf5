/*
 * Loads an image into a bootloader over UDP with fixed ports, sending from local port 55555 to
 * port 55111 of the target and receiving replies on local port 55112. Update runs three exchanges
 * in order: PREPARE? to clear flash, WRITE? for each chunk, and VERIFY?. Each needs a reply that
 * starts with the same word ending in "!". A wrong reply throws, and the sockets are closed in the
 * finally block.
 */
using RENDANOR.MesSyII.Lib;
using RENDANOR.UcCoreBoot.Lib;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PririNor
{
    public class Udp : Notifier
    {
        public static void Update(string ip, byte[] flashImage)
        {
            PublishMessage(string.Format("Connecting to remote host at {0}:{1}...", ip, 55111));
            PublishMessage("Check firewall settings if UDP communication fails.");
            UdpClient clientTx = new UdpClient(55555);
            clientTx.Connect(ip, 55111);

            UdpClient clientRx = new UdpClient(55112);
            // Receive throws a SocketException when no reply arrives within 2000 ms.
            clientRx.Client.ReceiveTimeout = 2000;
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 55112);
            UdpComm udpComm = new UdpComm(clientTx, clientRx, endPoint);

            try
            {
                Prepare(udpComm);
                Write(udpComm, flashImage);
                Verify(udpComm);

                PublishMessage("Update completed.");
                PublishMessage("Application will be programmed automatically on next power-up.");
            }
            finally
            {
                clientTx.Close();
                clientRx.Close();
            }
        }

        static void Prepare(UdpComm udpComm)
        {
            PublishMessage("Clear EEPROM...");
            byte[] rx = SendReceive(udpComm, Encoding.ASCII.GetBytes("PREPARE?"));

            // The reply must be at least 16 bytes, since this check and the reads below use bytes
            // 0 to 15.
            if (Encoding.ASCII.GetString(rx, 0, "PREPARE!".Length) != "PREPARE!")
            {
                throw new Exception("Microcontroller error, clear sectors failed.");
            }

            // Big-endian fields: start address at byte 8, page count at 12 and page size at 14;
            // they are only reported.
            UInt32 referenceStartAddress = BigEndianBitConverter.ToUInt32(rx, 8);
            UInt16 flashPages = BigEndianBitConverter.ToUInt16(rx, 12);
            UInt16 flashPageSize = BigEndianBitConverter.ToUInt16(rx, 14);

            PublishMessage(string.Format("Start address: 0x{0:X8}, available flash pages: {1}, page size: {2} KiB",
              referenceStartAddress, flashPages, flashPageSize / 1024));
        }

        static void Write(UdpComm udpComm, byte[] binary)
        {
            int bytesWritten = 0;
            int binaryLength = binary.Length;

            while (bytesWritten < binaryLength)
            {
                // Example: 1030 bytes go out as 512, 512 and 6 bytes at offsets 0, 512 and 1024,
                // with word counts 128, 128 and 1.
                int packetSize = (binaryLength - bytesWritten);

                if (packetSize > 512)
                {
                    packetSize = 512;
                }

                int wordCount = packetSize / 4;

                // Frame layout: "WRITE?", a 16-bit word count, a 32-bit byte offset, then the
                // data.
                IEnumerable<byte> tx = Encoding.ASCII.GetBytes("WRITE?")
                  .Concat(BigEndianBitConverter.GetBytes((UInt16)wordCount)) // UInt24 not supported
                  .Concat(BigEndianBitConverter.GetBytes((UInt32)bytesWritten))
                  .Concat(binary.Skip(bytesWritten).Take(packetSize).ToArray());

                // Each chunk waits for its own reply before the next one is sent.
                byte[] rx = SendReceive(udpComm, tx.ToArray());

                if (Encoding.ASCII.GetString(rx, 0, "WRITE!".Length) != "WRITE!")
                {
                    throw new Exception("Microcontroller error, write failed.");
                }

                bytesWritten += packetSize;
                PublishMessage(string.Format("{0:n0}/{1:n0}", bytesWritten, binaryLength));
            }
        }

        static void Verify(UdpComm udpComm)
        {
            PublishMessage("Verify...");
            byte[] rx = SendReceive(udpComm, Encoding.ASCII.GetBytes("VERIFY?"));

            if (Encoding.ASCII.GetString(rx, 0, "VERIFY!".Length) != "VERIFY!")
            {
                throw new Exception("Microcontroller error, verify failed.");
            }
        }

        static byte[] SendReceive(UdpComm comm, byte[] tx)
        {
            comm.ClientTx.Send(tx, tx.Length);
            // Receive overwrites EndPoint with the sender of the reply, which is why it is passed
            // by reference.
            return comm.ClientRx.Receive(ref comm.EndPoint);
        }
    }
}
