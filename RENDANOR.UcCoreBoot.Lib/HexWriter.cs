using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Writer for IntelHex file.
    /// </summary>
    /// <remarks>
    /// Uses the following arguments:
    /// None
    /// </remarks>
    public class HexWriter : IOutputWriter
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
            // Prepare
            StringBuilder text = new StringBuilder();

            // Check sections
            if (programmingFile.Sections.Count < 1)
            {
                // An empty file is rejected here, which also guarantees that Sections[0] exists
                // when the start linear address is written at the end.
                throw new ArgumentException("No data to write.");
            }

            // Write every section
            foreach (Section section in programmingFile.Sections)
            {
                // Prepare
                bool addressBaseRequired = true;
                // Holds the full 32-bit address. Its low 16 bits go into each data record and its
                // high 16 bits into the extended linear address record.
                uint truncatedStartAddress = section.StartAddress; // Starting address truncated to 64kB
                int dataIndex = 0;
                int totalCount = section.Data.Count;
                int internalCount;

                // Work section data
                while (dataIndex < section.Data.Count)
                {
                    // Prepare
                    internalCount = totalCount - dataIndex; // How many bytes are left to write
                    // Keeps each record at or below the maxCount of 16 passed to BuildDataRecord,
                    // which throws for anything longer.
                    if (internalCount > 16) // Maximal 16 bytes per line
                    {
                        internalCount = 16;
                    }

                    // Records must not cross a 64kB boundary
                    int bytesToBoundary = 0x10000 - (int)(truncatedStartAddress & 0xFFFF);
                    // Example: at address 0x0001FFF8 with 16 bytes left, bytesToBoundary is
                    // 0x10000 - 0xFFF8 = 8. That record holds 8 bytes, and the next one starts at
                    // 0x00020000.
                    if (internalCount > bytesToBoundary)
                    {
                        internalCount = bytesToBoundary;
                    }

                    // New extended linear address at every 64kB boundary
                    if ((truncatedStartAddress & 0xFFFF) == 0)
                    {
                        // A section that starts mid-page already has addressBaseRequired set from
                        // its start. This line only fires again after the address has stepped onto
                        // a new 64kB page.
                        addressBaseRequired = true;
                    }

                    // Write extended linear address if required
                    if (addressBaseRequired)
                    {
                        addressBaseRequired = false;
                        // Example: address 0x08012345 gives the upper word 0x0801, which the
                        // following data records extend with their own low 16 bits.
                        text.AppendLine(BuildExtendedLinearAddress((ushort)(truncatedStartAddress >> 16)));
                    }

                    // Write record
                    text.AppendLine(BuildDataRecord(16, (ushort)truncatedStartAddress, section.Data.Skip(dataIndex).Take(internalCount).ToArray()));

                    // Prepare next iteration
                    dataIndex += internalCount;
                    // Once this crosses a 64kB boundary, the low 16 bits are zero, so the next
                    // iteration emits a new extended linear address record.
                    truncatedStartAddress += (uint)internalCount;
                }
            }

            // Write end of file 
            text.AppendLine(BuildStartLinearAddress(programmingFile.Sections[0].StartAddress));
            // The end-of-file record must be the last line. The start linear address placed before
            // it always uses the first section's start address.
            text.AppendLine(BuildEndOfRecord());

            // Write
            File.WriteAllText(outputFile, text.ToString());
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds data record.
        /// </summary>
        /// <param name="maxCount">Maximal possible count of data bytes</param>
        /// <param name="address">Start address</param>
        /// <param name="data">Data</param>
        /// <returns>Line with hex data</returns>
        private static string BuildDataRecord(int maxCount, ushort address, byte[] data)
        {
            // The record layout is byte count, 16-bit big-endian address, type 0x00 and then the
            // data. The checksum is appended in CreateRecordLine.
            int byteCount = data.Length;
            if (byteCount > maxCount)
            {
                throw new ArgumentException(string.Format("Maximum data length limited to {0} bytes.", maxCount));
            }
            List<byte> record = new List<byte>();
            record.Add((byte)byteCount);
            record.AddRange(BigEndianBitConverter.GetBytes(address));
            record.Add(0x00);
            record.AddRange(data);
            return CreateRecordLine(record);
        }

        /// <summary>
        /// Builds end of file.
        /// </summary>
        /// <returns>Line with hex data</returns>
        private static string BuildEndOfRecord()
        {
            List<byte> record = new List<byte>();
            record.Add(0x00);
            record.AddRange(BigEndianBitConverter.GetBytes((ushort)0x0000));
            // Type 0x01 has zero length and address 0000, so the line always reads ":00000001FF".
            record.Add(0x01);
            return CreateRecordLine(record);
        }

        /// <summary>
        /// Builds extended linear address.
        /// </summary>
        /// <param name="upper">Upper 16 bits</param>
        /// <returns>Line with hex data</returns>
        private static string BuildExtendedLinearAddress(ushort upper)
        {
            List<byte> record = new List<byte>();
            // Type 0x04 carries 2 data bytes and always has a zero address field.
            record.Add(0x02);
            record.AddRange(BigEndianBitConverter.GetBytes((ushort)0x0000));
            record.Add(0x04);
            record.AddRange(BigEndianBitConverter.GetBytes(upper));
            return CreateRecordLine(record);
        }

        /// <summary>
        /// Builds Start linear address.
        /// </summary>
        /// <param name="startAddress">Start address</param>
        /// <returns>Line with hex data</returns>
        private static string BuildStartLinearAddress(uint startAddress)
        {
            List<byte> record = new List<byte>();
            // Type 0x05 carries the full 32-bit start address as 4 data bytes.
            record.Add(0x04);
            record.AddRange(BigEndianBitConverter.GetBytes((ushort)0x0000));
            record.Add(0x05);
            record.AddRange(BigEndianBitConverter.GetBytes(startAddress));
            return CreateRecordLine(record);
        }

        /// <summary>
        /// Create record line.
        /// </summary>
        /// <param name="record">Record</param>
        /// <returns>Record line</returns>
        private static string CreateRecordLine(List<byte> record)
        {
            // Prepare
            string recordLine = string.Empty;

            // Calculate checksums/complements
            Checksum.AddChecksum(true, record);

            // Concatenate
            foreach (byte b in record)
            {
                // Two uppercase hex digits per byte, including the checksum that was just
                // appended.
                recordLine += b.ToString("X2");
            }
            // Index 3 is the type byte because it follows the count byte and the 2 address bytes.
            // Appending the checksum does not move it.
            byte recordType = record[3];
            if ((recordType != 0x00) && (recordType != 0x01) && (recordType != 0x04) && (recordType != 0x05))
            {
                throw new ArgumentException("Invalid record type.");
            }
            return (":" + recordLine);
        }

        #endregion
    }
}
