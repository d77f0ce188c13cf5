/*
 * Programs a TINYIMG2 image with module ID "FDCN" into a range of controllers over a MesSy
 * connection, carrying the TCP bootloader frames inside SPI transfers. Every request follows the
 * same path: TcpBootloaderCommands builds the message, PrepareTxHeader adds the TCP header,
 * PrependSpiWrapper adds the SPI header, and Comm sends it to the controller number. CheckResponse
 * then strips the status byte and TCP header before the matching Rx method parses the reply. For
 * each controller, Update optionally saves the bootloader information, erases flash, waits for the
 * erase, writes and verifies the image in segments, and resets the controller. Comm is static, set
 * by Connect and disconnected by Close after the last controller.
 */
using RENDANOR.MesSyII.Lib;
using RENDANOR.UcCoreBoot.Lib;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PririNor
{
    public class SpiMesSyFd : Notifier
    {
        /// <summary>
        /// Shared by all methods below; it stays null until Connect runs.
        /// </summary>
        private static ICommunication Comm;

        public static void Update(string ip, byte[] flashImage, byte minController, byte maxController, bool writeInfo)
        {
            string connectionString = Tools.BuildConnectionString(ip);

            PublishMessage("Connection string:      {0}", connectionString);
            PublishMessage("TINYIMG2 size:          {0:n0} bytes", flashImage.Length);
            PublishMessage("Controllers to program: {0}", maxController - minController + 1);

            // The module ID is checked before connecting, so a wrong image fails without opening
            // the link.
            if (!Tools.CheckModuleId(flashImage, "FDCN"))
            {
                throw new ArgumentException("Module ID in image file not matching (expected: 'FDCN').");
            }

            Connect(connectionString);

            for (byte controller = minController; controller <= maxController; controller++)
            {
                PublishMessage("Updating controller {0}...", controller);

                if (writeInfo)
                {
                    BootloaderInfo(controller);
                }

                // Taken before the erase; both the legacy wait and the erase-time report measure
                // from here.
                DateTime start = DateTime.Now;

                uint bytesToClear = (UInt32) flashImage.Length;
                const uint SECTOR_SIZE = 128 * 1024;

                // Images above 128 KiB are erased sector by sector. Example: 300,000 bytes need
                // (300000 + 131071) / 131072 = 3 sectors, numbered 1 to 3.
                if (bytesToClear > SECTOR_SIZE)
                {
                    const UInt32 BANK2 = 0x53435452; // 'SCTR'

                    var sectors = (bytesToClear + SECTOR_SIZE - 1) / SECTOR_SIZE;

                    PublishMessage($"Using sector-by-sector erase method ({sectors} sectors to clear).");

                    for (int s = 0; s < sectors; s++)
                    {
                        int sector = 1 + s;

                        PublishMessage($"Erase sector {sector} of bank 2...");
                        // Here the bank ID travels in the address argument and the sector number
                        // in the length argument.
                        BootloaderClear(controller, BANK2, (uint) sector);
                        
                        // Each sector's wait starts its own 4000 ms limit.
                        WaitForEepromClear(controller, DateTime.Now);
                    }
                }
                else
                {
                    const uint START_ADDRESS = 0x08120000;
                    
                    PublishMessage("Using legacy flash erase method.");
                    // The legacy clear passes the start address and the image length in bytes.
                    BootloaderClear(controller, START_ADDRESS, (uint) flashImage.Length);
                    // Timed from start, so a single 4000 ms limit covers the whole legacy erase.
                    WaitForEepromClear(controller, start);
                }

                int maxPacketSize = 480; // (4 Byte (32 Bit) * 120 Values) = 480
                int done = 0;
                int todo = flashImage.Length;
                // Writing starts at the same address the legacy erase uses.
                uint commandAddress = 0x08120000;

                PublishMessage("EEPROM erase time: {0:n0} ms", (int) DateTime.Now.Subtract(start).TotalMilliseconds);
                PublishMessage($"Write and verify (packet size: {maxPacketSize} bytes)...");

                while (done < todo)
                {
                    // Example: 1000 bytes go out as 480, 480 and 40 bytes at 0x08120000,
                    // 0x081201E0 and 0x081203C0.
                    int packetSize = (todo - done);

                    if (packetSize > maxPacketSize)
                    {
                        packetSize = maxPacketSize;
                    }

                    BootloaderWriteAndVerifySegment(controller, commandAddress, flashImage.Skip(done).Take(packetSize).ToArray());
                    done += packetSize;
                    commandAddress += (uint) packetSize;
                }

                PublishMessage("Reset microcontroller...");
                BootloaderReset(controller);
            }

            Close();

            PublishMessage("Update completed.");
        }

        static void Connect(string connectionString)
        {
            Comm = new CommunicationMesSy();
            Comm.Connect(connectionString);
        }

        static void Close()
        {
            if (Comm != null)
            {
                Comm.Disconnect();
            }
        }

        /// <summary>
        /// Writes the parsed information as text lines to BootloaderInfo_&lt;controller&gt;.txt in
        /// the temp folder. The BootloaderInfo object itself is discarded.
        /// </summary>
        static void BootloaderInfo(byte controller)
        {
            List<byte> tx = PrependSpiWrapper(TcpBootloaderCommands.PrepareTxHeader(TcpBootloaderCommands.BootloaderInfoTx()));
            byte[] rx;
            Comm.SendReceive(tx, out rx, controller);

            List<string> info = TcpBootloaderCommands.BootloaderInfoRx(CheckResponse(rx), out BootloaderInfo bootloaderInfo);

            string tempFile = @"BootloaderInfo_" + controller.ToString() + ".txt";
            string txtFile = Path.Combine(Path.GetTempPath(), tempFile);

            File.WriteAllLines(txtFile, info.ToArray());
        }

        static void BootloaderClear(byte controller, UInt32 startAddress, UInt32 numberBytes)
        {
            List<byte> tx = PrependSpiWrapper(TcpBootloaderCommands.PrepareTxHeader(TcpBootloaderCommands.BootloaderClearTx(startAddress, numberBytes)));
            byte[] rx;
            Comm.SendReceive(tx, out rx, controller);

            TcpBootloaderCommands.BootloaderClearRx(CheckResponse(rx));
        }

        /// <summary>
        /// Polls the flag through BootloaderBusyFlag and returns as soon as it reads true.
        /// Otherwise it sleeps 200 ms and throws TimeoutException once more than 4000 ms have
        /// passed since start, which allows about 20 polls when start is the moment of the call.
        /// </summary>
        static void WaitForEepromClear(byte controller, DateTime start)
        {
            do
            {
                if (BootloaderBusyFlag(controller))
                {
                    break;
                }

                Thread.Sleep(200);

                DateTime now = DateTime.Now;
                TimeSpan span = now.Subtract(start);

                if (span.TotalMilliseconds > 4000)
                {
                    throw new TimeoutException("EEPROM erase timeout.");
                }
            }
            while (true);
        }

        static bool BootloaderBusyFlag(byte controller)
        {
            List<byte> tx = PrependSpiWrapper(TcpBootloaderCommands.PrepareTxHeader(TcpBootloaderCommands.BootloaderBusyFlagTx()));
            byte[] rx;
            Comm.SendReceive(tx, out rx, controller);

            return TcpBootloaderCommands.BootloaderBusyFlagRx(CheckResponse(rx));
        }

        static void BootloaderWriteAndVerifySegment(byte controller, uint startAddress, byte[] data)
        {
            List<byte> tx = PrependSpiWrapper(TcpBootloaderCommands.PrepareTxHeader(TcpBootloaderCommands.BootloaderWriteAndVerifySegmentTx(startAddress, data)));
            byte[] rx;
            Comm.SendReceive(tx, out rx, controller);

            TcpBootloaderCommands.BootloaderWriteAndVerifySegmentRx(CheckResponse(rx), data);
        }

        static void BootloaderReset(byte controller)
        {
            List<byte> tx = PrependSpiWrapper(TcpBootloaderCommands.PrepareTxHeader(TcpBootloaderCommands.BootloaderResetTx(400)));
            byte[] rx;
            Comm.SendReceive(tx, out rx, controller);

            TcpBootloaderCommands.BootloaderResetRx(CheckResponse(rx));
        }

        static List<byte> PrependSpiWrapper(byte[] tcpData)
        {
            List<byte> tx = new List<byte>() { 0xDD, 0x00, 0x00, 0x00 }; // Header = 0xDD, dummy byte = 0x00, listen only = 0x00, frame length MSB = 0x00
            tx.AddRange(tcpData);
            return tx;
        }

        /// <summary>
        /// The first reply byte is a status that must be 0xA0; any other value throws, so 0x05
        /// gives "Microcontroller error 0x05.". An empty reply throws from the index access. What
        /// follows the offset returned by CheckRxHeader is handed to the Rx parser.
        /// </summary>
        static List<byte> CheckResponse(byte[] rx)
        {
            byte code = rx[0];

            if (code != 0xA0)
            {
                throw new Exception(string.Format("Microcontroller error 0x{0:X2}.", code));
            }

            rx = rx.Skip(1).ToArray(); // Remove ok code
            int messageStart = TcpBootloaderCommands.CheckRxHeader(rx);
            return rx.Skip(messageStart).ToList(); // Remove TCP/IP header
        }
    }
}
