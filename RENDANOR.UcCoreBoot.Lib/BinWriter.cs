using System;
using System.Collections.Generic;
using System.IO;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Writer for raw binary file.
    /// </summary>
    /// <remarks>
    /// Uses the following arguments:
    /// None
    /// </remarks>
    public class BinWriter : IOutputWriter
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
            // Check amount of sections
            if (programmingFile.Sections.Count != 1)
            {
                // Only a single section is accepted, so the loop below writes just that section's
                // data; its start address is not written.
                throw new ArgumentException("Invalid number of sections.");
            }

            // Output data
            List<byte> rawData = new List<byte>();
            foreach (Section section in programmingFile.Sections)
            {
                rawData.AddRange(section.Data);
            }

            // Write
            File.WriteAllBytes(outputFile, rawData.ToArray());
        }

        #endregion
    }
}
