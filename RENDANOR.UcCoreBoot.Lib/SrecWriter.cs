using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Writer for SRecord file.
    /// </summary>
    /// <remarks>
    /// Uses the following arguments:
    /// s0Record [string, 60 characters]
    /// Example:
    /// S0Record=Software update Rig_DesignStudio.
    /// </remarks>
    public class SrecWriter : IOutputWriter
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
            // Check sections
            if (programmingFile.Sections.Count < 1)
            {
                // At least one section is needed, because the S7 execution address is taken from
                // the first section.
                throw new ArgumentException("No data to write.");
            }

            // Parse arguments
            string s0Record;
            ArgumentParser.GetString(arguments, "s0Record", out s0Record);

            // Write
            WriteSrec(outputFile, programmingFile, s0Record);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Writes programming file to disk.
        /// </summary>
        /// <param name="outputFile">Output file</param>
        /// <param name="programmingFile">Programming file</param>
        /// <param name="comment">Comment</param>
        private static void WriteSrec(string outputFile, ProgrammingFile programmingFile, string comment)
        {
            // Check input
            if (comment.Length > 60)
            {
                // With at most 60 characters, the S0 byte count is at most 2 + 60 + 1 = 63, so
                // BuildS0Record's 255 limit cannot be hit from here.
                throw new ArgumentException(string.Format("Comment limited to {0} ASCII characters.", 60));
            }

            // Output builder
            StringBuilder text = new StringBuilder();

            // Prepare sections
            uint startAddress = 0;
            uint truncatedStartAddress;

            // Count data records (required for record count framework)
            int dataRecords = 0;

            // Add .s19-header
            if (!string.IsNullOrWhiteSpace(comment))
            {
                // The S0 header is written only when the comment has non-whitespace text.
                text.AppendLine(BuildS0Record(comment));
            }

            // Start address
            for (int i = 0; i < programmingFile.Sections.Count; i++)
            {
                // Get current section
                Section section = programmingFile.Sections[i];
                if (i == 0)
                {
                    // The S7 execution address is always the first section's start address.
                    startAddress = section.StartAddress;
                }
                // S3 records use 32-bit addresses, so unlike the Intel HEX writer there is no 64kB
                // splitting.
                truncatedStartAddress = section.StartAddress;

                //-----------
                // Work data
                //-----------
                int dataIndex = 0;
                int totalCount = section.Data.Count;
                while (dataIndex < totalCount)
                {
                    // Prepare
                    int currentCount = totalCount - dataIndex; // How many bytes are left to write
                    // 16 bytes stays below BuildS3Record's limit of 32.
                    if (currentCount > 16) // Maximal 16 bytes per line
                    {
                        currentCount = 16;
                    }

                    // Write record
                    text.AppendLine(BuildS3Record(truncatedStartAddress, section.Data.Skip(dataIndex).Take(currentCount).ToArray()));

                    // Prepare next iteration
                    truncatedStartAddress += (uint)currentCount;
                    // Only S3 records are counted. The S0 header is not part of the S5 count.
                    dataRecords++;
                    dataIndex += currentCount;
                }
            }

            // Write data count
            if (dataRecords <= 0xFFFF) // Limited to count field of S5-record only (32bit address framework)
            {
                // Above 65535 records the count is omitted. Example: 1 MiB in 16-byte records is
                // 65536 records, so no S5 line is written.
                text.AppendLine(BuildS5Record((ushort)dataRecords));
            }

            // Write ending
            text.AppendLine(BuildS7Record(startAddress));

            // Write
            File.WriteAllText(outputFile, text.ToString());
        }

        /// <summary>
        /// Builds a S0-record.
        /// </summary>
        /// <param name="comment">Comment</param>
        /// <returns>Record</returns>
        private static string BuildS0Record(string comment)
        {
            // Prepare
            int byteCount = (2 /* Address */ + comment.Length + 1 /* Checksum */);
            // The count byte covers the address, the comment bytes and the checksum.
            if (byteCount > 255)
            {
                throw new ArgumentException("Byte count out of range.");
            }

            // Create record
            List<byte> temp = new List<byte>();
            temp.Add((byte)byteCount);
            temp.AddRange(BigEndianBitConverter.GetBytes((ushort)0x0000));
            // ASCII gives one byte per character, so comment.Length matches the bytes written.
            // Non-ASCII characters become '?'.
            temp.AddRange(Encoding.ASCII.GetBytes(comment));
            Checksum.AddChecksum(false, temp);

            // Done
            return CreateSrecordLine(0x00, temp);
        }

        /// <summary>
        /// Builds a S3-record.
        /// </summary>
        /// <param name="address">Address</param>
        /// <param name="data">Data</param>
        /// <returns>Record</returns>
        private static string BuildS3Record(uint address, byte[] data)
        {
            // Prepare
            int byteCount = data.Length;

            // Check line length
            if (byteCount > 32)
            {
                throw new ArgumentException("Data length limited to 32 bytes.");
            }
            // Example: 16 data bytes give a count of 16 + 4 + 1 = 0x15.
            byteCount += (4 /* Address */ + 1 /* Checksum */);

            // Build line
            List<byte> temp = new List<byte>();
            temp.Add((byte)byteCount);
            temp.AddRange(BigEndianBitConverter.GetBytes(address));
            temp.AddRange(data);
            Checksum.AddChecksum(false, temp);

            // Done
            return CreateSrecordLine(0x03, temp);
        }

        /// <summary>
        /// Builds a S5-record.
        /// </summary>
        /// <param name="count">Count</param>
        /// <returns>Record</returns>
        private static string BuildS5Record(ushort count)
        {
            // Create record
            List<byte> temp = new List<byte>();
            // The count field is 2 bytes, so S5 can only hold values up to 65535.
            temp.Add(2 /* Count */ + 1 /* Checksum */);
            temp.AddRange(BigEndianBitConverter.GetBytes(count));
            Checksum.AddChecksum(false, temp);

            // Done
            return CreateSrecordLine(0x05, temp);
        }

        /// <summary>
        /// Builds a S7-record.
        /// </summary>
        /// <param name="executionAddress">Execution address</param>
        /// <returns>Record</returns>
        private static string BuildS7Record(uint executionAddress)
        {
            // Create record
            List<byte> temp = new List<byte>();
            // The 4-byte execution address plus the checksum gives a count of 5.
            temp.Add((1 * 4) /* Address */ + 1 /* Checksum */);
            temp.AddRange(BigEndianBitConverter.GetBytes(executionAddress));
            Checksum.AddChecksum(false, temp);

            // Done
            return CreateSrecordLine(0x07, temp);
        }

        /// <summary>
        /// Create record line.
        /// </summary>
        /// <param name="recordType">Record type</param>
        /// <param name="record">Record</param>
        /// <returns>Record line</returns>
        private static string CreateSrecordLine(byte recordType, List<byte> record)
        {
            // Prepare
            string recordLine = string.Empty;

            // Concatenate
            foreach (byte b in record)
            {
                recordLine += b.ToString("X2");
            }
            switch (recordType)
            {
                case 0x00:
                case 0x03:
                case 0x05:
                case 0x07:
                    // A byte concatenates as decimal, which yields "S0", "S3", "S5" and "S7" only
                    // because these types are single digits.
                    return ("S" + recordType + recordLine);
                default:
                    throw new ArgumentException("Invalid record type.");
            }
        }

        #endregion
    }
}
