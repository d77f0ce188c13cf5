/*
 * Programs controllers behind a serial-port adapter by selecting each one on the adapter and then
 * running an external SWD command-line tool against it. Update opens the serial link, reads the
 * adapter version, programs every address from minController to maxController in turn, and closes
 * the link in a finally block, so the port is released even when a step throws. Each tool run is
 * judged by a success text in its standard output. A missing text stops the whole update with an
 * exception that carries both output streams. ClearOptionBytesOfActiveController neither opens the
 * port nor selects an address; it runs the tool against whichever controller the adapter currently
 * has selected, such as one chosen earlier with ActivateController.
 */
using RENDANOR.MultiProgrammer.Lib;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;

namespace PririNor
{
    public class MultiSwd : Notifier
    {
        /// <summary>
        /// Prefix placed in front of every argument string handed to the tool. Each job appends its
        /// own option after the trailing space, so "-ME" becomes "-c SWD FREQ=480 -ME".
        /// </summary>
        static string Connection = @"-c SWD FREQ=480 ";

        public static void Update(string commandLineTool, string port, byte minController, byte maxController, bool eraseFlash, string[] hexFiles)
        {
            PublishMessage("Command line tool:      {0}", Path.GetFileName(commandLineTool));
            PublishMessage("Serial port:            {0}", port);
            PublishMessage("Images to program:      {0}", hexFiles.Length);
            // The count is inclusive: minController 2 and maxController 5 report 4. If
            // maxController is below minController, the figure is zero or negative and the loop
            // below does not run.
            PublishMessage("Controllers to program: {0}", maxController - minController + 1);

            try
            {
                // The serial link has to be open before the version read and the address switches,
                // which both go through Commands.
                Open(port);
                PublishMessage("Adapter Firmware-Version: {0}", ReadVersion());

                for (byte controller = minController; controller <= maxController; controller++)
                {
                    ProgramController(commandLineTool, controller, eraseFlash, hexFiles);
                }
                PublishMessage("Due to flash read-out protection the controller cores are locked up.");
                PublishMessage("Remove Multi-SWD connector, power off and power on again.");
            }
            catch
            {
                throw;
            }
            finally
            {
                Close();
            }
        }

        public static void ActivateController(string port, byte address)
        {
            try
            {
                Open(port);
                PublishMessage("Adapter Firmware-Version: {0}", ReadVersion());

                PublishMessage("Switch to controller {0}...", address);
                Commands.SetAddress(address);
            }
            catch
            {
                throw;
            }
            finally
            {
                Close();
            }
        }

        public static void ClearOptionBytesOfActiveController(string commandLineTool)
        {
            ProcessStartInfo startInfo;
            Process process;

            CreateProcess(commandLineTool, out startInfo, out process);

            RunCommandLineTool("Clear option bytes...", Connection + "-OB RDP=0", "Option bytes updated successfully.", startInfo, process);
        }

        static void Open(string port)
        {
            // The adapter link always runs at 9600 baud.
            Communication.Open(port, 9600);
        }

        static string ReadVersion()
        {
            string version;
            Commands.ReadVersion(out version);
            return version;
        }

        /// <summary>
        /// Selects the address first, so every tool run below reaches that controller. For each
        /// file it programs with verify, resets the controller, and then waits 8000 ms for TINYBOOT
        /// to update flash before the next file or controller starts.
        /// </summary>
        static void ProgramController(string commandLineTool, byte address, bool eraseFlash, string[] hexFiles)
        {
            PublishMessage("Switch to controller {0}...", address);
            Commands.SetAddress(address);

            ProcessStartInfo startInfo;
            Process process;

            // One Process object is created per controller and reused for every job;
            // RunCommandLineTool only changes its arguments.
            CreateProcess(commandLineTool, out startInfo, out process);

            if (eraseFlash)
            {
                RunCommandLineTool("Erase flash...", Connection + "-ME", "Flash memory erased.", startInfo, process);
            }

            foreach (string hexFile in hexFiles)
            {
                // The path is quoted so a file name with spaces stays a single argument: "C:\fw
                // a\x.hex" becomes -P "C:\fw a\x.hex" -V after the prefix.
                string commandLine = string.Format(Connection + "-P \"{0}\" -V", hexFile);
                RunCommandLineTool("Program file (" + Path.GetFileName(hexFile) + ")...", commandLine, "Programming Complete.", startInfo, process);

                RunCommandLineTool("Reset microcontroller...", Connection + "-Rst", "MCU Reset.", startInfo, process);
                PublishMessage("Wait until TINYBOOT has updated flash memory...");
                Thread.Sleep(8000);
            }
        }

        static void CreateProcess(string commandLineTool, out ProcessStartInfo startInfo, out Process process)
        {
            startInfo = new ProcessStartInfo();
            process = new Process();

            // Redirecting the streams requires UseShellExecute to be false; the outputs are read
            // back in RunCommandLineTool.
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;

            startInfo.FileName = commandLineTool;
        }

        /// <summary>
        /// Success depends only on whether standard output contains expectedMessage; the exit code
        /// is not checked. On a miss, the exception text holds the output under a STDOUT line and
        /// the error output under a STDERR line.
        /// </summary>
        static void RunCommandLineTool(string job, string arguments, string expectedMessage, ProcessStartInfo startInfo, Process process)
        {
            PublishMessage(job);

            startInfo.Arguments = arguments;

            process.StartInfo = startInfo;
            process.Start();

            // Both pipes are read while the tool runs, so that a full pipe does not stop it.
            Task<string> error = process.StandardError.ReadToEndAsync();
            string strResult = process.StandardOutput.ReadToEnd();
            string strError = error.Result;
            process.WaitForExit();
            // Close releases the finished run so the same Process object can be started again for
            // the next job.
            process.Close();

            if (!strResult.Contains(expectedMessage))
            {
                throw new Exception(string.Format("STDOUT{0}{1}{0}STDERR{0}{2}", Environment.NewLine, strResult, strError));
            }
        }

        static void Close()
        {
            Communication.Close();
        }
    }
}
