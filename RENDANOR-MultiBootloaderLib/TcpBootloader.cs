/*
 * Sends bootloader requests over an open NetworkStream and returns the parsed replies, one request
 * and one reply at a time. Each public method pairs a Tx builder of TcpBootloaderCommands with its
 * Rx parser through SendReceive. SendReceive adds the TCP header, writes the frame, reads the
 * fixed-length reply header, takes the payload length from it and reads exactly that many more
 * bytes. BootloaderInfo carries the values Tcp uses to size erase sectors and write blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace PririNor
{
    public class BootloaderInfo
    {
        public int VersionMajor;
        public int VersionMinor;
        public uint FlashSectorSize;
        public int FlashWordSize;
        public int TcpMss;
    }

    /// <summary>
    /// TINYBOOT on a TCP stream; the frames are described in TcpBootloaderCommands.
    /// </summary>
    public class TcpBootloader
    {
        public BootloaderInfo BootloaderInfo(NetworkStream stream, string txtFile)
        {
            List<string> lines = TcpBootloaderCommands.BootloaderInfoRx(SendReceive(stream, TcpBootloaderCommands.BootloaderInfoTx()), out BootloaderInfo info);
            // A file is written only when a name is given; Tcp passes string.Empty while
            // programming.
            if (!string.IsNullOrEmpty(txtFile))
            {
                File.WriteAllLines(txtFile, lines);
            }
            return info;
        }

        public void BootloaderModuleId(NetworkStream stream, out uint moduleId)
        {
            moduleId = TcpBootloaderCommands.BootloaderModuleIdRx(SendReceive(stream, TcpBootloaderCommands.BootloaderModuleIdTx()));
        }

        /// <summary>
        /// Depending on the caller, the two values are either a start address and byte length, or a
        /// bank ID and sector number.
        /// </summary>
        public void BootloaderClear(NetworkStream stream, uint startOrBankId, uint lengthOrSector)
        {
            TcpBootloaderCommands.BootloaderClearRx(SendReceive(stream, TcpBootloaderCommands.BootloaderClearTx(startOrBankId, lengthOrSector)));
        }

        public void BootloaderBusyFlag(NetworkStream stream, out bool busyFlag)
        {
            busyFlag = TcpBootloaderCommands.BootloaderBusyFlagRx(SendReceive(stream, TcpBootloaderCommands.BootloaderBusyFlagTx()));
        }

        public void BootloaderWriteAndVerifySegment(NetworkStream stream, uint address, byte[] data)
        {
            TcpBootloaderCommands.BootloaderWriteAndVerifySegmentRx(SendReceive(stream, TcpBootloaderCommands.BootloaderWriteAndVerifySegmentTx(address, data)), data);
        }

        public void BootloaderReset(NetworkStream stream, int delayMs)
        {
            TcpBootloaderCommands.BootloaderResetRx(SendReceive(stream, TcpBootloaderCommands.BootloaderResetTx(delayMs)));
        }

        static List<byte> SendReceive(NetworkStream stream, byte[] message)
        {
            byte[] tx = TcpBootloaderCommands.PrepareTxHeader(message);
            stream.Write(tx, 0, tx.Length);

            byte[] header = Read(stream, TcpBootloaderCommands.HeaderLength);
            // The payload length is the big-endian 16-bit value in header bytes 2 and 3, so bytes
            // 0x01 0x20 mean 288 more bytes.
            byte[] rx = header.Concat(Read(stream, BigEndianBitConverter.ToUInt16(header, 2))).ToArray();
            return rx.Skip(TcpBootloaderCommands.CheckRxHeader(rx)).ToList();
        }

        static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                // Read may return fewer bytes than requested, so the loop continues until count
                // bytes are in; a return of 0 means the peer closed the stream.
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new IOException("Bootloader closed the connection.");
                }
                offset += read;
            }
            return buffer;
        }
    }
}
