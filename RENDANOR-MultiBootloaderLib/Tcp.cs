/*
 * Updates one or more controllers over TCP, one address after the other, using TcpBootloader for
 * every request. Update opens a connection per address. When flashImage is null, it only saves the
 * bootloader information to a temp text file and opens it. Otherwise it reads the information,
 * checks the module ID unless legacy is set, erases flash, waits until the erase is reported done,
 * writes and verifies the image in blocks sized from the bootloader's TCP MSS, and resets the
 * controller. The erase method, start address, port and image format come from the
 * TargetConfiguration. Any exception stops the loop, so later addresses are not updated.
 */
using RENDANOR.MesSyII.Lib;
using RENDANOR.UcCoreBoot.Lib;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PririNor
{
    public class Tcp : Notifier
    {
        public static void Update_CMM4(string ip, string imageFile, bool checkModuleId)
        {
            // Uses the "All other devices" entry and inverts the flag, so checkModuleId false
            // selects legacy mode.
            Update(ip, TargetConfigurations.Get("All other devices"), File.ReadAllBytes(imageFile), !checkModuleId);
        }

        public static void Update(string ips, TargetConfiguration targetConfiguration, byte[] flashImage, bool legacy)
        {
            string[] ipAddresses = ips.Split('/');

            if (ipAddresses.Length < 1)
            {
                throw new ArgumentException("IP addresses must be specified in connection string (example: 192.168.222.1/192.168.222.2).");
            }

            int numIps = ipAddresses.Length;
            int port = targetConfiguration.Port;
            UInt32 startAddress = targetConfiguration.StartAddress;
            // TcpBootloader holds no fields, so one instance serves every address.
            TcpBootloader tcpBootloader = new TcpBootloader();

            for (int i = 0; i < numIps; i++)
            {
                string ip = ipAddresses[i].Trim();

                PublishMessage("[IP {0}/{1}] Connecting to {2}:{3}...", i + 1, numIps, ip, port);

                TcpClient tcpClient = new TcpClient();
                tcpClient.SendTimeout = 2000;
                tcpClient.ReceiveTimeout = 2000;

                // Wait returns false when no connection is made within 2000 ms. A connect attempt
                // that fails sooner surfaces as an exception from Wait instead.
                if (!tcpClient.ConnectAsync(ip, port).Wait(2000))
                {
                    throw new TimeoutException("Failed to connect (timeout).");
                }

                NetworkStream tcpStream = tcpClient.GetStream();

                if (flashImage == null) // Read bootloader info
                {
                    string tempFile = @"BootloaderInformation_" + ip.Replace(".", "-") + ".txt";
                    string txtFile = Path.Combine(Path.GetTempPath(), tempFile);

                    tcpBootloader.BootloaderInfo(tcpStream, txtFile);
                    PublishMessage("Bootloader information read.");
                    Process.Start(txtFile);
                }
                else // Program microcontroller flash
                {
                    // Passing string.Empty tells BootloaderInfo not to write a file.
                    BootloaderInfo info = tcpBootloader.BootloaderInfo(tcpStream, string.Empty);

                    if (info.VersionMajor > 0)
                    {
                        PublishMessage("Bootloader firmware version: V{0}.{1}", info.VersionMajor, info.VersionMinor);
                        PublishMessage("Flash sector size: {0} KiB, flash word size: {1} bytes", info.FlashSectorSize / 1024, info.FlashWordSize);
                    }

                    if (legacy)
                    {
                        PublishMessage("Legacy mode active, module ID not verified.");
                    }
                    else
                    {
                        tcpBootloader.BootloaderModuleId(tcpStream, out UInt32 moduleId);
                        // The 32-bit ID becomes four ASCII characters, high byte first, so
                        // 0x41424344 reads "ABCD".
                        byte[] moduleIdBytes = BigEndianBitConverter.GetBytes(moduleId);
                        string moduleIdString = Encoding.ASCII.GetString(moduleIdBytes);
                        PublishMessage("Module ID read from microcontroller: " + moduleIdString);

                        // Raw binaries have no header, so the ID is searched for in the image
                        // contents; TINYIMG files compare the ID stored in the header.
                        if (targetConfiguration.Format == ImageFormat.RawBinary)
                        {
                            if (!Tools.CheckModuleIdRawBinary(flashImage, moduleIdString))
                            {
                                throw new ArgumentException("Failed to read module ID from raw binary.");
                            }
                        }
                        else if (!Tools.CheckModuleId(flashImage, moduleIdString))
                        {
                            throw new ArgumentException("Module ID in image file not matching.");
                        }
                    }

                    int flashImageLength = flashImage.Length;
                    UInt32 flashSectorSize = info.FlashSectorSize;

                    bool clearSectors = false;

                    // Use sector erase only for firmware larger than 128 KiB or when bank 1 shall be programmed
                    if ((flashImageLength > 128 * 1024) || (targetConfiguration.Bank == FlashBank.Bank1))
                    {
                        if (flashSectorSize == 0)
                        {
                            PublishMessage("Assuming flash sector size of 128 KiB.");

                            // Older TiBos firmware does not provide this parameter
                            // For sector cleaning in this case, sector size 128 KiB must be assumed
                            flashSectorSize = 128 * 1024;
                        }

                        clearSectors = true;
                    }

                    DateTime start = DateTime.Now;

                    if (clearSectors)
                    {
                        // Rounds up: a 200,000-byte image with 131,072-byte sectors needs 2
                        // sectors, numbered from 1.
                        int sectors = (int)((flashImageLength + flashSectorSize - 1) / flashSectorSize);

                        PublishMessage($"Using sector-by-sector erase method (sectors to clear: {sectors}).");

                        UInt32 bankId;
                        int bankNumber;

                        if (targetConfiguration.Bank == FlashBank.Bank1)
                        {
                            bankId = 0x73637472; // 'sctr'
                            bankNumber = 1;
                        }
                        else
                        {
                            bankId = 0x53435452; // 'SCTR'
                            bankNumber = 2;
                        }

                        for (int sectorCounter = 0; sectorCounter < sectors; sectorCounter++)
                        {
                            int sector = 1 + sectorCounter;

                            PublishMessage($"Erase sector {sector} of bank {bankNumber}...");
                            // The bank ID travels in the address argument and the sector number in
                            // the length argument.
                            tcpBootloader.BootloaderClear(tcpStream, bankId, (uint)sector);                            
                            // Each sector gets its own 4000 ms limit, counted from now.
                            WaitForEepromClear(tcpBootloader, tcpStream, DateTime.Now);
                        }
                    }
                    else
                    {
                        // Legacy method, no transmission of bank id and sector
                        PublishMessage($"Using legacy erase method (0x{startAddress:X8}, {flashImageLength:n0} bytes).");

                        tcpBootloader.BootloaderClear(tcpStream, startAddress, (uint)flashImageLength);
                        // Timed from start, so one 4000 ms limit covers the whole legacy erase.
                        WaitForEepromClear(tcpBootloader, tcpStream, start);
                    }

                    // A multiple of 32 that stays at least 32 bytes below the MSS: an MSS of 1460
                    // gives 32 * (45 - 1) = 1408 bytes.
                    int maxBlockSizeWrite = 32 * (info.TcpMss / 32 - 1);
                    int done = 0;
                    int todo = flashImageLength;
                    // Blocks are written back to back from the configured start address, with the
                    // last block holding the remainder.
                    uint commandAddress = startAddress;

                    PublishMessage($"EEPROM erase time: {(int)DateTime.Now.Subtract(start).TotalMilliseconds:n0} ms.");
                    PublishMessage($"Write and verify (start address: 0x{startAddress:X8}, TCP MSS: {info.TcpMss} bytes)...");

                    while (done < todo)
                    {
                        int blockSize = (todo - done);

                        if (blockSize > maxBlockSizeWrite)
                        {
                            blockSize = maxBlockSizeWrite;
                        }

                        tcpBootloader.BootloaderWriteAndVerifySegment(tcpStream, commandAddress, flashImage.Skip(done).Take(blockSize).ToArray());
                        done += blockSize;
                        commandAddress += (uint)blockSize;
                    }

                    PublishMessage("Reset microcontroller...");
                    tcpBootloader.BootloaderReset(tcpStream, 400);
                }

                // Each address gets its own connection, closed before the next one is opened.
                tcpStream.Close();
                tcpClient.Close();
            }

            // Only programming mode reports completion; info mode has already reported for each
            // address.
            if (flashImage != null)
            {
                PublishMessage("Update completed.");
            }
        }

        /// <summary>
        /// Ends as soon as the bootloader reports the flag as true. Otherwise it sleeps 200 ms and
        /// throws TimeoutException once more than 4000 ms have passed since start.
        /// </summary>
        static void WaitForEepromClear(TcpBootloader tcpBootloader, NetworkStream tcpStream, DateTime start)
        {
            do
            {
                tcpBootloader.BootloaderBusyFlag(tcpStream, out bool busyFlagRx);

                if (busyFlagRx)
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
    }
}
