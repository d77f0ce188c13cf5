using System;
using System.Diagnostics;
using System.IO;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Reader for an object code file in ELF format.
    /// </summary>
    /// <remarks>
    /// This reader requires an external objcopy.exe-framework with version 2.1.17.2. Get objcopy using the GNU Arm Embedded Toolchain version 4.9 2014q4-20141203.
    /// Uses the following arguments:
    /// objcopy [path to objcopy, including the framework itself]
    /// Example:
    /// objcopy=D:\Tools\arm-none-eabi-objcopy.exe
    /// </remarks>
    public class ElfReader : IProgrammingFileReader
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
            // Parse objcopy location
            string objCopyLocation;
            // The objcopy path comes only from the arguments string; there is no default location.
            if (!ArgumentParser.GetString(arguments, "objcopy", out objCopyLocation))
            {
                throw new ArgumentException("objcopy binary must be specified in arguments-string (example: objcopy=D:\\Tools\\objcopy.exe).");
            }

            // Check for objCopy
            if (!File.Exists(objCopyLocation))
            {
                throw new FileNotFoundException("objcopy binary not found.");
            }

            // Convert all ELF-file(s) to SREC-file(s)
            System.Collections.Generic.List<string> elfTempFiles = new System.Collections.Generic.List<string>();
            // Every input is converted before any is read, so one missing output stops the whole
            // set.
            foreach (string file in files)
            {
                // Parse output filename
                string elfTempFile = Path.GetFileName(file);
                elfTempFile = Path.ChangeExtension(elfTempFile, "srec");
                // The GUID prefix keeps outputs apart when two inputs share a file name, e.g. two
                // app.elf from different folders.
                elfTempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + elfTempFile); // one temp file for each input file, whatever its name
                elfTempFiles.Add(elfTempFile);

                // Prepare process
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.CreateNoWindow = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.FileName = objCopyLocation;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Gaps between sections are filled with 0xFF; both paths are quoted so spaces in
                // them survive.
                processStartInfo.Arguments = string.Format(" --gap-fill 0xFF -O srec \"{0}\" \"{1}\"", file, elfTempFile);
                Process process = new Process();
                process.StartInfo = processStartInfo;

                // Execute process
                process.Start();
                // Waits without a timeout; success is judged only by the output file existing
                // afterwards.
                process.WaitForExit();

                // Check certain result
                if (!File.Exists(elfTempFile))
                {
                    throw new FileNotFoundException("Temp file not generated.");
                }
            }

            // Read combined results
            SrecReader srecReader = new SrecReader();
            // All converted files go to SrecReader in one call, so they merge into a single
            // ProgrammingFile.
            ProgrammingFile programmingFile = srecReader.Read(elfTempFiles.ToArray());

            // Remove temp .srec-files
            foreach (string elfTempFile in elfTempFiles)
            {
                File.Delete(elfTempFile);
            }

            // Done
            return programmingFile;
        }

        #endregion
    }
}
