using System;
using System.Collections.Generic;
using System.IO;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Reader for raw binary files.
    /// </summary>
    /// <remarks>
    /// Uses the following arguments:
    /// startAddress [uint value in hexadecimal or decimal]
    /// Example:
    /// StartAddress=0x08000000
    /// </remarks>
    public class BinReader : IProgrammingFileReader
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
            uint startAddress;
            // The start address is mandatory because a raw binary carries no address of its own.
            if (!ArgumentParser.GetUint(arguments, "startAddress", out startAddress))
            {
                throw new ArgumentException("Start address must be specified in arguments-string (example: StartAddress=0x08000000).");
            }

            // Get file(s) data
            List<byte> rawData = new List<byte>();
            // Files are concatenated in the given order with no gaps, so they must be contiguous
            // in memory.
            foreach (string file in files)
            {
                rawData.AddRange(File.ReadAllBytes(file));
            }

            // Pad data to have in multiples of 32bits and store data
            bool paddingApplied = false;
            // Pads with 0xFF up to a 32-bit multiple, e.g. 10 bytes become 12.
            if ((rawData.Count % 4) != 0)
            {
                paddingApplied = true;
                while ((rawData.Count % 4) != 0)
                {
                    rawData.Add(0xFF);
                }
            }

            // Store
            programmingFile.Sections.Add(new Section(startAddress, rawData));

            // Update meta
            Metadata.AddKeyValuePair(ref programmingFile.Metadata, "Padded", "{0}", paddingApplied);

            // Done
            return programmingFile;
        }

        #endregion
    }
}
