using System;
using System.Collections.Generic;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Parser helpers.
    /// </summary>
    internal class ParserTools
    {
        #region Internal Members

        /// <summary>
        /// Checks data checksum.
        /// </summary>
        /// <param name="isIntelHex">Is IntelHex type</param>
        /// <param name="dataBytes">Databytes, including checksum/complement</param>
        /// <returns>True if the checksum/complement matches</returns>
        public static bool ValidateChecksum(bool isIntelHex, byte[] dataBytes)
        {
            // Calculate
            byte calculatedChecksum = 0x00;
            // The byte sum wraps modulo 256. The last byte is excluded because it is the checksum
            // being compared.
            for (int i = 0; i < dataBytes.Length - 1 /* Exclude existing checksum/complement */; i++)
            {
                calculatedChecksum += dataBytes[i];
            }
            // The ones' complement gives the S-Record checksum. Intel HEX adds 1 to get the two's
            // complement. Example: 02 00 00 04 08 00 sums to 0x0E, giving 0xF1 for S-Record and
            // 0xF2 for Intel HEX.
            calculatedChecksum ^= 0xFF;
            if (isIntelHex)
            {
                calculatedChecksum += 1;
            }

            // Done
            return (calculatedChecksum == dataBytes[dataBytes.Length - 1 /* Include existing checksum/complement */]);
        }

        /// <summary>
        /// Adds a section to the programming file.
        /// </summary>
        /// <param name="startAddress">Start address</param>
        /// <param name="data">Data</param>
        /// <param name="programmingFile">Programming file</param>
        public static void AddSection(uint startAddress, ref List<byte> data, ref ProgrammingFile programmingFile)
        {
            // Ignore if no record found
            if (data.Count > 0)
            {
                // Empty data adds no section, so flushing at a gap or at end of file never creates
                // zero-length sections.
                programmingFile.Sections.Add(new Section(startAddress, data));
            }
            // Always hands the caller a fresh list, so later records are not appended to the list
            // just given to the section.
            data = new List<byte>();
        }
        
        /// <summary>
        /// Checks if sections overlap.
        /// </summary>
        /// <param name="alignment">Alignment</param>
        /// <param name="programmingFile">Programming file</param>
        public static void CheckSectionsOverlap(int alignment, ProgrammingFile programmingFile)
        {
            // Iterate all sections to all other
            int sectionsCount = programmingFile.Sections.Count;
            // Every ordered pair is checked both ways, which also catches one section fully inside
            // another through the start test of the inner one.
            for (int indexA = 0; indexA < sectionsCount; indexA++)
            {
                Section temp = programmingFile.Sections[indexA];
                uint startAddressA = temp.StartAddress;
                // The end is exclusive. Example: start 0x1000 with 0x20 bytes gives an end of
                // 0x1020.
                uint endAddressA = temp.StartAddress + (uint)temp.Data.Count;
                // An alignment of zero throws DivideByZeroException here rather than the alignment
                // message.
                if ((startAddressA % alignment) != 0)
                {
                    throw new ArgumentException(string.Format("Section start address not aligned to {0} bytes. Alignment can be adjusted with 'alignment' parameter.", alignment));
                }
                for (int indexB = 0; indexB < sectionsCount; indexB++)
                {
                    if (indexA != indexB)
                    {
                        temp = programmingFile.Sections[indexB];
                        uint startAddressB = temp.StartAddress;
                        uint endAddressB = temp.StartAddress + (uint)temp.Data.Count;
                        if ((startAddressA >= startAddressB) && (startAddressA < endAddressB)) // end addresses are exclusive
                        {
                            throw new ArgumentException(string.Format("Sections {0} and {1} overlap (start) (0x{2:X8}-0x{3:X8}, 0x{4:X8}-0x{5:X8}).", indexA, indexB, startAddressA, endAddressA, startAddressB, endAddressB));
                        }
                        // Together with the strict comparison above, this lets adjacent sections
                        // pass, where A's end equals B's start.
                        if ((endAddressA > startAddressB) && (endAddressA <= endAddressB))
                        {
                            throw new ArgumentException(string.Format("Sections {0} and {1} overlap (end) (0x{2:X8}-0x{3:X8}, 0x{4:X8}-0x{5:X8}).", indexA, indexB, startAddressA, endAddressA, startAddressB, endAddressB));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws an internal Exception.
        /// </summary>
        /// <param name="indexLine">Line number</param>
        /// <param name="text">Text</param>
        public static void ThrowError(int indexLine, string text)
        {
            // indexLine is 1-based as passed by the reader, matching editor line numbers.
            throw new ParserException(string.Format("{0} (line {1}).", text, indexLine));
        }

        /// <summary>
        /// Throws an internal Exception.
        /// </summary>
        /// <param name="text">Text</param>
        /// <param name="arguments">Arguments</param>
        public static void ThrowError(string text, params object[] arguments)
        {
            throw new ParserException(string.Format(text, arguments));
        }

        #endregion
    }
}
