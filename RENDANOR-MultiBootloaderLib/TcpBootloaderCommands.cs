using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PririNor
{
    /// <summary>
    /// TINYBOOT frames, shared by TCP (TcpBootloader) and MesSy SPI (SpiMesSyFd, behind the 0xDD wrapper).
    /// </summary>
    /// <remarks>
    /// All numbers are big-endian.
    /// Request frame:  'T' 'B' | u16 message length | message = u8 command, parameters
    /// Response frame: 't' 'b' | u16 message length | message = u8 command (echo), u8 status (0 = OK), results
    ///
    /// command                     parameters                        results
    /// 0x01 info                   -                                 u8 version major, u8 version minor, u32 flash sector size,
    ///                                                               u16 flash word size, u16 TCP MSS, ASCII text (lines split by '\n')
    /// 0x02 module id              -                                 u32 module id (four ASCII characters)
    /// 0x03 clear                  u32 start address or bank id,     -
    ///                             u32 length or sector              (bank id 'SCTR' = bank 2, 'sctr' = bank 1, sector counted from 1)
    /// 0x04 busy flag              -                                 u8 flag: 1 once the last clear has completed, 0 while it runs
    /// 0x05 write and verify       u32 address, data                 the data read back from flash after writing
    /// 0x06 reset                  u16 delay (ms)                    -
    /// </remarks>
    public class TcpBootloaderCommands
    {
        /// <summary>
        /// Two marker bytes plus the u16 message length.
        /// </summary>
        public const int HeaderLength = 4;
        public const byte CommandInfo = 0x01;
        public const byte CommandModuleId = 0x02;
        public const byte CommandClear = 0x03;
        public const byte CommandBusyFlag = 0x04;
        public const byte CommandWriteAndVerify = 0x05;
        public const byte CommandReset = 0x06;

        public static byte[] PrepareTxHeader(byte[] message)
        {
            // Only the low 16 bits of the message length are sent. For the info request the frame
            // is 'T', 'B', 0x00, 0x01, 0x01.
            return Encoding.ASCII.GetBytes("TB").Concat(BigEndianBitConverter.GetBytes((ushort)message.Length)).Concat(message).ToArray();
        }

        /// <summary>
        /// Bytes beyond the announced length are accepted and stay in the message that callers take
        /// after HeaderLength.
        /// </summary>
        public static int CheckRxHeader(byte[] rx)
        {
            if (rx.Length < HeaderLength || rx[0] != 't' || rx[1] != 'b')
            {
                throw new Exception("Invalid bootloader response header.");
            }
            if (BigEndianBitConverter.ToUInt16(rx, 2) > rx.Length - HeaderLength)
            {
                throw new Exception("Bootloader response shorter than announced.");
            }
            return HeaderLength;
        }

        public static byte[] BootloaderInfoTx()
        {
            return new byte[] { CommandInfo };
        }

        public static List<string> BootloaderInfoRx(List<byte> rx, out BootloaderInfo info)
        {
            // The first 10 bytes are fixed fields; any remaining bytes are the ASCII text.
            byte[] data = CheckMessage(rx, CommandInfo, 10);
            info = new BootloaderInfo();
            info.VersionMajor = data[0];
            info.VersionMinor = data[1];
            info.FlashSectorSize = BigEndianBitConverter.ToUInt32(data, 2);
            info.FlashWordSize = BigEndianBitConverter.ToUInt16(data, 6);
            info.TcpMss = BigEndianBitConverter.ToUInt16(data, 8);

            List<string> lines = new List<string>();
            lines.Add(string.Format("Bootloader version: V{0}.{1}", info.VersionMajor, info.VersionMinor));
            lines.Add(string.Format("Flash sector size:  {0} bytes", info.FlashSectorSize));
            lines.Add(string.Format("Flash word size:    {0} bytes", info.FlashWordSize));
            lines.Add(string.Format("TCP MSS:            {0} bytes", info.TcpMss));
            // Empty lines are dropped, and a '\r' before a '\n' stays in the line.
            lines.AddRange(Encoding.ASCII.GetString(data, 10, data.Length - 10).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            return lines;
        }

        public static byte[] BootloaderModuleIdTx()
        {
            return new byte[] { CommandModuleId };
        }

        public static uint BootloaderModuleIdRx(List<byte> rx)
        {
            return BigEndianBitConverter.ToUInt32(CheckMessage(rx, CommandModuleId, 4), 0);
        }

        public static byte[] BootloaderClearTx(uint startOrBankId, uint lengthOrSector)
        {
            return new byte[] { CommandClear }.Concat(BigEndianBitConverter.GetBytes(startOrBankId)).Concat(BigEndianBitConverter.GetBytes(lengthOrSector)).ToArray();
        }

        public static void BootloaderClearRx(List<byte> rx)
        {
            CheckMessage(rx, CommandClear, 0);
        }

        public static byte[] BootloaderBusyFlagTx()
        {
            return new byte[] { CommandBusyFlag };
        }

        public static bool BootloaderBusyFlagRx(List<byte> rx)
        {
            // Any nonzero byte counts as set, which means the clear has completed.
            return CheckMessage(rx, CommandBusyFlag, 1)[0] != 0;
        }

        public static byte[] BootloaderWriteAndVerifySegmentTx(uint address, byte[] data)
        {
            return new byte[] { CommandWriteAndVerify }.Concat(BigEndianBitConverter.GetBytes(address)).Concat(data).ToArray();
        }

        public static void BootloaderWriteAndVerifySegmentRx(List<byte> rx, byte[] data)
        {
            // The read-back must match data exactly; extra trailing bytes also fail the
            // comparison.
            byte[] readBack = CheckMessage(rx, CommandWriteAndVerify, data.Length);
            if (!readBack.SequenceEqual(data))
            {
                throw new Exception("Verify failed.");
            }
        }

        public static byte[] BootloaderResetTx(int delayMs)
        {
            // Only the low 16 bits of delayMs are sent.
            return new byte[] { CommandReset }.Concat(BigEndianBitConverter.GetBytes((ushort)delayMs)).ToArray();
        }

        public static void BootloaderResetRx(List<byte> rx)
        {
            CheckMessage(rx, CommandReset, 0);
        }

        /// <summary>
        /// Checks the echoed command, a status of 0 and at least minimumLength result bytes, in
        /// that order. Returns the results without the two leading bytes. A response with fewer
        /// than 2 bytes is reported as missing.
        /// </summary>
        static byte[] CheckMessage(List<byte> rx, byte command, int minimumLength)
        {
            if (rx.Count < 2 || rx[0] != command)
            {
                throw new Exception(string.Format("Bootloader response to command 0x{0:X2} missing.", command));
            }
            if (rx[1] != 0)
            {
                throw new Exception(string.Format("Bootloader reported error 0x{0:X2} (command 0x{1:X2}).", rx[1], command));
            }
            if (rx.Count - 2 < minimumLength)
            {
                throw new Exception(string.Format("Bootloader response to command 0x{0:X2} too short.", command));
            }
            return rx.Skip(2).ToArray();
        }
    }
}
