using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Reader for IntelHex files.
    /// </summary>
    /// <remarks>
    /// Uses the following arguments:
    /// alignment [int value in hexadecimal or decimal]
    /// throwError [true, false]
    /// Example:
    /// Alignment=32
    /// </remarks>
    public class HexReader : IProgrammingFileReader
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
            // Parse
            ProgrammingFile programmingFile = new ProgrammingFile();

            // Parse arguments
            List<uint> startAddresses = new List<uint>();
            // Default 32; only used for the overlap check after each file.
            int alignment = 32; // Default flash page size
            int alignmentTemp;
            if (ArgumentParser.GetInt(arguments, "alignment", out alignmentTemp))
            {
                alignment = alignmentTemp;
            }
            // This flag only gates the missing extended linear address check; all other checks
            // report through ParserTools.ThrowError regardless.
            bool throwError = true; // If errors are not thrown, the read method must be terminated later. In this case we should not throw errors to get the correct metadata for output.
            bool throwErrorTemp;
            if (ArgumentParser.GetBool(arguments, "throwError", out throwErrorTemp))
            {
                throwError = throwErrorTemp;
            }

            // Loop through every file
            foreach (string file in files)
            {
                // Parse
                startAddresses.Add(ParseIntelHex(file, alignment, ref programmingFile, throwError));
            }

            // Update meta
            string metaData = string.Empty;
            // One StartLinearAddress entry per file, in file order; a file without a type 05
            // record contributes 0x00000000.
            for (int i = 0; i < startAddresses.Count; i++)
            {
                Metadata.AddKeyValuePair(ref metaData, "StartLinearAddress", "0x{0:X8}", startAddresses[i]);
            }

            // Done
            programmingFile.Metadata = metaData;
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
        /// <param name="throwError">Throw errors if they occur or not</param>
        /// <returns>Start address</returns>
        private static uint ParseIntelHex(string file, int alignment, ref ProgrammingFile programmingFile, bool throwError)
        {
            // Prepare
            bool readerTerminated = false;
            uint baseOffset = 0;
            bool baseOffsetSet = false;
            uint startLinearAddress = 0;
            uint sectionAddress = 0;
            uint expectedAddress = 0;
            List<byte> sectionData = new List<byte>();

            // Open file
            string[] allLines = File.ReadAllLines(file);

            // Iterate every line
            for (int i = 0; i < allLines.Length; i++)
            {
                // Prepare
                string line = allLines[i];
                int indexLine = i + 1;
                // Blank lines are skipped but still counted, so reported line numbers match the
                // file.
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                // Parse line
                byte[] data = ParseLine(line, indexLine);
                // Decoded record: byte count, 16-bit offset, record type, data, checksum.
                byte byteCount = data[0];
                ushort offset = BigEndianBitConverter.ToUInt16(data, 1);
                byte recordType = data[3];

                // Determine line content
                uint linearAddress = baseOffset + offset;
                // Upper 16 bits come from the last type 04 record: base 0x0800 and offset 0x1234
                // give 0x08001234. Without one the base is 0.
                switch (recordType)
                {
                    // Data
                    case 0x00:
                        if (!baseOffsetSet && throwError)
                        {
                            ParserTools.ThrowError(indexLine, "Extended linear address not set");
                        }
                        // Tested by emptiness, not by address, since 0 is a valid section start.
                        if (sectionData.Count == 0) // first record of a section, also at address 0
                        {
                            sectionAddress = linearAddress;
                        }
                        // A gap or jump closes the current section and opens a new one.
                        // expectedAddress starts at 0, so a first record elsewhere also passes
                        // here with nothing collected yet.
                        if (linearAddress != expectedAddress)
                        {
                            ParserTools.AddSection(sectionAddress, ref sectionData, ref programmingFile);
                            expectedAddress = linearAddress;
                            sectionAddress = linearAddress;
                        }
                        linearAddress += byteCount;
                        // 16 bytes at 0x100 make the next expected address 0x110.
                        expectedAddress += byteCount;
                        sectionData.AddRange(data.Skip(4).Take(byteCount));
                        break;
                    // EOF
                    case 0x01:
                        // Lines after the end-of-file record are never read.
                        readerTerminated = true;
                        break;
                    // Extended linear address
                    case 0x04:
                        // This does not close the section: 16 bytes at 0x0000FFF0 followed by data
                        // at 0x00010000 stay in one section.
                        baseOffset = ((uint)BigEndianBitConverter.ToUInt16(data, 4) << 16);
                        baseOffsetSet = true;
                        break;
                    // Start linear address
                    case 0x05:
                        // A second type 05 record is rejected once a non-zero start address is
                        // held.
                        if (startLinearAddress > 0)
                        {
                            ParserTools.ThrowError(indexLine, "Start linear address already defined");
                        }
                        startLinearAddress = BigEndianBitConverter.ToUInt32(data, 4);
                        break;
                    // Unknown
                    default:
                        // Types 02 and 03, segment addressing, also end up here.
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
                // Reported regardless of throwError.
                ParserTools.ThrowError("Tag 'End of record' not found.");
            }
            // Flushes the last open section; a file without data records still reaches this with
            // an empty list.
            ParserTools.AddSection(sectionAddress, ref sectionData, ref programmingFile);
            // Runs over every section in programmingFile, including those from earlier files.
            ParserTools.CheckSectionsOverlap(alignment, programmingFile);

            // Done
            return startLinearAddress;
        }

        /// <summary>
        /// Parse line.
        /// </summary>
        /// <param name="line">Line</param>
        /// <param name="indexLine">Line index</param>
        /// <returns>Bytes</returns>
        private static byte[] ParseLine(string line, int indexLine)
        {
            // Check line content
            if (line.Length < ((1 + 2 + 4 + 2 + 2) /* ':' + LL + AAAA + TT + CC (minimum, zero data-bytes) */))
            {
                // 11 characters: ':', count, address, type and checksum with no data.
                ParserTools.ThrowError(indexLine, "Minimum line length underrun detected");
            }
            if (line[0] != ':')
            {
                ParserTools.ThrowError(indexLine, "Invalid start code detected");
            }

            // Convert hex bytes
            byte[] dataBytes = Tools.GetByteArray(line, 1, (line.Length - 1) / 2);

            // Validate checksum
            if (!ParserTools.ValidateChecksum(true, dataBytes))
            {
                ParserTools.ThrowError(indexLine, "Invalid checksum detected");
            }

            // Validate length
            if (line.Length != (1 + 2 + 4 + 2 + 2 + (2 * dataBytes[0])))
            {
                // Length must equal 11 + 2 x count: count 0x10 gives 43 characters.
                ParserTools.ThrowError(indexLine, "Invalid line length detected");
            }

            // Done
            return dataBytes;
        }
        #endregion
    }
}
