using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Writer for rawBOOT framework binary.
    /// </summary>
    /// <remarks>
    /// Uses the following arguments:
    /// swapData [true, false]
    /// userText [string]
    /// xtea [string, file with key]
    /// Example:
    /// SwapData=true,UserText=TESTAPPLICATION,Xtea=Key.txt
    /// </remarks>
    public class BootImgWriter : IOutputWriter
    {
        #region IOutputWriter Members

        /// <summary>
        /// Writes programming file to disk.
        /// </summary>
        /// <param name="outputFile">Output file</param>
        /// <param name="programmingFile">Programming file</param>
        /// <param name="arguments">Comma-separated arguments-string</param>
        public void Write(string outputFile, ProgrammingFile programmingFile, string arguments = "")
        {
            // Check input
            if (programmingFile.Sections.Count != 1)
            {
                // The header holds one start address, so only one section can be described.
                throw new ArgumentException("BOOTIMG only supports one section.");
            }

            // Parse input
            List<byte> rawData = programmingFile.Sections[0].Data;
            // Without swapData, rawData is the section's own list, so the XTEA padding below also
            // extends programmingFile's data.
            uint startAddress = programmingFile.Sections[0].StartAddress;

            // Parse arguments
            byte opVer = 0x00;
            byte headerVer = 0x10;
            bool swapData;
            ArgumentParser.GetBool(arguments, "swapData", out swapData);
            if (swapData)
            {
                rawData = Tools.SwapArray(rawData);
            }
            string userText;
            ArgumentParser.GetString(arguments, "userText", out userText);
            if (!string.IsNullOrWhiteSpace(userText))
            {
                // Header version 0x11 marks that the four-byte field carries user text instead of
                // zero.
                headerVer = 0x11;
                // User text is forced to exactly four characters, e.g. "TESTAPPLICATION" becomes
                // "TEST" and "AB" becomes "AB  ".
                if (userText.Length > 4)
                {
                    userText = userText.Substring(0, 4);
                }
                userText = userText.PadRight(4);
            }

            //---------------------------------------------------------
            // Encryption - after optional userText has been terminated
            //---------------------------------------------------------
            string xteaKeyFile;
            bool encrypted = false;
            if (ArgumentParser.GetString(arguments, "xtea", out xteaKeyFile))
            {
                encrypted = true;
            }
            if (encrypted)
            {
                // Only the file's existence is checked here; its contents are read by Xtea.Encode.
                if (!File.Exists(xteaKeyFile))
                {
                    throw new ArgumentException("Key file not found.");
                }
                // XTEA works on 64-bit blocks, so the payload is padded with 0xFF to a multiple of
                // 8 bytes.
                while ((rawData.Count % 8) != 0)
                {
                    rawData.Add(0xFF);
                }
                // Bit 0 of the operations byte tells the loader the payload is encrypted.
                opVer |= (1 << 0);
                rawData = Xtea.Encode(xteaKeyFile, rawData, 32);
            }

            //---------------------------------
            // Calculate checksum - after Xtea
            //---------------------------------
            uint checksum = Checksum.CalculateCRC32(rawData, 0, rawData.Count);

            //---------------
            // Build output
            //---------------
            List<byte> outputData = new List<byte>();

            // Residual BOOT text
            outputData.AddRange(Encoding.ASCII.GetBytes("BOOTIMG")); // BOOT + IMG

            // Header is 24 bytes: 7 magic, 1 version, 3 reserved, 1 operations, then start
            // address, text or zero, and CRC, 4 bytes each, with multi-byte values big-endian.
            outputData.Add(headerVer);

            // Reserved, must be 0
            outputData.Add(0x00); outputData.Add(0x00); outputData.Add(0x00);

            // Operations
            // bit7:1 = reserved
            // bit0 = 0/1 (clear/encrypted)
            outputData.Add(opVer);

            // StartAddress
            outputData.AddRange(BigEndianBitConverter.GetBytes(startAddress));

            // User text or length
            if (headerVer == 0x11)
            {
                outputData.AddRange(Encoding.ASCII.GetBytes(userText));
            }
            else
            {
                outputData.AddRange(BigEndianBitConverter.GetBytes((uint)0x00000000));
            }

            // Checksum
            outputData.AddRange(BigEndianBitConverter.GetBytes(checksum));

            // Payload data
            outputData.AddRange(rawData);

            //---------------
            // Write to file
            //---------------
            File.WriteAllBytes(outputFile, outputData.ToArray());
        }

        #endregion
    }
}
