using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Reader for SRecord files.
    /// </summary>
    /// <remarks>
    /// Uses the following arguments:
    /// alignment [int value in hexadecimal or decimal]
    /// Example:
    /// Alignment=32
    /// </remarks>
    public class SrecReader : IProgrammingFileReader
    {
        #region IProgrammingFileReader Members

        /// <summary>
        /// Reads programming data.
        /// </summary>
        /// <param name="files">Files</param>
        /// <param name="arguments">Comma-separated arguments-string</param>
        /// <returns>ProgrammingFile</returns>
        public ProgrammingFile Read(string[] files, string arguments = "")
        {
            // Prepare
            ProgrammingFile programmingFile = new ProgrammingFile();

            // Parse arguments
            int alignment = 32; // Default flash page size
            int alingmentTemp;
            // Keeps the default of 32 when the argument is absent.
            if (ArgumentParser.GetInt(arguments, "alignment", out alingmentTemp))
            {
                alignment = alingmentTemp;
            }

            // Parse
            foreach (string file in files)
            {
                string header;
                uint startAddress;
                // All files fill the same ProgrammingFile, so the overlap check at the end of each
                // file also covers sections from earlier files.
                ParseSrec(file, alignment, ref programmingFile, out header, out startAddress);

                // Update meta
                if (!string.IsNullOrEmpty(header))
                {
                    Metadata.AddKeyValuePair(ref programmingFile.Metadata, "Header", header);
                }
                Metadata.AddKeyValuePair(ref programmingFile.Metadata, "StartAddress", "0x{0:X8}", startAddress);
            }

            // Done
            return programmingFile;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads programming data.
        /// </summary>
        /// <param name="file">File</param>
        /// <param name="alignment">Sections alignment</param>
        /// <param name="programmingFile">Programming file</param>
        /// <param name="header">Extracted header data</param>
        /// <param name="startAddress">Extracted start address</param>
        private static void ParseSrec(string file, int alignment, ref ProgrammingFile programmingFile, out string header, out uint startAddress)
        {
            // Prepare
            header = string.Empty;
            startAddress = 0;
            bool readerTerminated = false;
            uint rowAddress = 0;
            uint expectedAddress = 0;
            uint sectionAddress = 0;
            List<byte> sectionData = new List<byte>();

            //---------------------------
            // Open and parse every line
            //---------------------------
            string[] allLines = File.ReadAllLines(file);
            for (int i = 0; i < allLines.Length; i++)
            {
                // Prepare
                string line = allLines[i];
                int indexLine = i + 1;
                // Only truly empty lines are skipped. A whitespace-only line still fails the
                // length or start-code check.
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                // Parse line
                byte[] data = ParseLine(line, indexLine);
                // ParseLine prefixes "0" to the digit after 'S', so "S3" becomes byte 0x03.
                // data[1] is the count of address, data and checksum bytes.
                byte recordType = data[0];
                byte byteCount = data[1];

                // Determine line content
                switch (recordType)
                {
                    // Header / Comment
                    case 0x00:
                        {
                            // The total is the type byte, the count byte and count further bytes.
                            // Example: a count of 0x15 requires 23 bytes.
                            CheckLength(indexLine, data, (2 + byteCount));
                            // Skip(4) drops type, count and the 2-byte address. byteCount - 3
                            // removes that address and the checksum from the length.
                            byte[] headerData = data.Skip(4).Take(byteCount - 3).ToArray(); // Works for regular and termination records
                            for (int j = 0; j < headerData.Length; j++)
                            {
                                // Only add valid ASCII characters
                                if ((headerData[j] >= 32) && (headerData[j] <= 126))
                                {
                                    // Non-printable bytes are dropped. Text from several S0 lines
                                    // is concatenated into one header.
                                    header += Encoding.ASCII.GetString(headerData, j, 1);
                                }
                            }
                            break;
                        }
                    // Data
                    case 0x03:
                        {
                            // Determine regular packet
                            CheckLength(indexLine, data, (2 + byteCount));
                            // Skip(6) drops type, count and the 4-byte address. Example: a count
                            // of 21 leaves 21 - 5 = 16 data bytes.
                            byte[] dataRecord = data.Skip(6).Take(byteCount - 5).ToArray();

                            // Get row start address
                            rowAddress = BigEndianBitConverter.ToUInt32(data, 2);

                            // Update internals
                            if (sectionData.Count == 0) // first record of a section, also at address 0
                            {
                                // Also covers the start of a section after a flush, because
                                // AddSection leaves sectionData empty.
                                sectionAddress = rowAddress;
                                expectedAddress = rowAddress;
                            }
                            // Any gap or backward jump closes the current section and starts a new
                            // one at this record's address.
                            if (rowAddress != expectedAddress)
                            {
                                ParserTools.AddSection(sectionAddress, ref sectionData, ref programmingFile);
                                sectionAddress = rowAddress;
                                expectedAddress = rowAddress;
                            }
                            uint dataByteCount = (uint)dataRecord.Length;
                            rowAddress += dataByteCount;
                            expectedAddress += dataByteCount;

                            // Store
                            sectionData.AddRange(dataRecord);
                            break;
                        }
                    // Termination, start address/execution
                    case 0x07:
                        // An S7 line is always 7 bytes: type, count, 4 address bytes and checksum.
                        CheckLength(indexLine, data, 7);
                        startAddress = BigEndianBitConverter.ToUInt32(data, 2);
                        // Lines after the S7 record are never parsed.
                        readerTerminated = true;
                        break;
                    // Count, record count = 000011
                    case 0x05:
                        // Count records are accepted, but their value is not compared with the
                        // number of data records read.
                        break;
                    // Count, record count < 65536
                    case 0x06:
                        break;
                    // Others
                    default:
                        // ThrowError always throws, so the break is never reached.
                        ParserTools.ThrowError(indexLine, "Type record not supported.");
                        break;
                }
                if (readerTerminated)
                {
                    break;
                }
            }

            // Check terminationfound
            if (!readerTerminated)
            {
                // A file without an S7 record is rejected even if its data parsed.
                ParserTools.ThrowError("Termination record not found.");
            }
            // Flushes the last open section. Nothing is added if no data record was read.
            ParserTools.AddSection(sectionAddress, ref sectionData, ref programmingFile);
            ParserTools.CheckSectionsOverlap(alignment, programmingFile);
        }

        /// <summary>
        /// Checks line length.
        /// </summary>
        /// <param name="indexLine">Line number</param>
        /// <param name="data">Data</param>
        /// <param name="expectedLength">Expected length</param>
        private static void CheckLength(int indexLine, byte[] data, int expectedLength)
        {
            // Requires an exact match. Trailing bytes fail as well as missing ones.
            if (data.Length != expectedLength)
            {
                ParserTools.ThrowError(indexLine, "Invalid line length detected");
            }
        }

        /// <summary>
        /// Parses line.
        /// </summary>
        /// <param name="line">Line</param>
        /// <param name="indexLine">Line number</param>
        /// <returns>Data without complementChecksum (not included)</returns>
        private static byte[] ParseLine(string line, int indexLine)
        {
            // Check line content
            if (line.Length < 10)
            {
                // Ten characters is the shortest possible record: 'S', type digit, 2 count digits,
                // 4 address digits and 2 checksum digits.
                ParserTools.ThrowError(indexLine, "Minimum line length underrun detected");
            }
            if (line[0] != 'S')
            {
                ParserTools.ThrowError(indexLine, "Invalid start code detected");
            }

            // Convert hex bytes
            byte[] dataBytes = Tools.GetByteArray("0" + line.Substring(1));

            // Validate checksum (S-Records use the checksum concatenated with the record type)
            if (!ParserTools.ValidateChecksum(false, dataBytes.Skip(1).ToArray()))
            {
                // Skip(1) leaves out the inserted type byte, so the ones' complement covers count,
                // address and data as S-Records require.
                ParserTools.ThrowError(indexLine, "Invalid checksum detected");
            }

            // Done
            return dataBytes;
        }
        #endregion
    }
}
