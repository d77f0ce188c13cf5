/*
 * Builds text lines describing the installed modules and, when a device is connected, its identity
 * and usage statistics. Each .exe and then each .dll in the executing assembly's folder is read
 * for version info and kept only if its company name contains a fixed substring. The device lines
 * are appended after those.
 */
using RENDANOR.CmmIV.Shared.Base;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RENDANOR.CmmIV.GUI
{
    public class ModuleInformation
    {
        public static List<string> Collect(bool connect, SystemInformation sysInfo, string statisticsRaw, CmmStatistics statistics)
        {
            string baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            List<string> filePaths = new List<string>();
            filePaths.AddRange(Directory.GetFiles(baseDirectory, "*.exe"));
            filePaths.AddRange(Directory.GetFiles(baseDirectory, "*.dll"));
            var information = new List<string>();
            foreach (var filePath in filePaths)
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(filePath);
                // Files with no company name in their version resource are skipped, so Contains is
                // never called on null.
                if (fileVersion.CompanyName != null && fileVersion.CompanyName.Contains("RENDANOR"))
                {
                    information.Add($"[{Path.GetFileName(filePath)}] [{fileVersion.FileVersion}]");
                }
            }
            // sysInfo and statistics are read only in this branch, so a caller passing connect
            // false never dereferences them.
            if (connect)
            {
                // Empty strings act as blank separator lines between the module, device and
                // statistics sections.
                information.Add(string.Empty);
                information.Add($"[Hardware] [{sysInfo.HardwareRevision}]");
                information.Add($"[Software] [{sysInfo.FirmwareMajor}.{sysInfo.FirmwareMinor}]");
                information.Add($"[Serial] [{sysInfo.SerialNumber}]");
                information.Add($"[Statistics] [{statisticsRaw}]");
                information.Add(string.Empty);
                information.Add($"[OperatingSecondsCounter] [{statistics.OperatingSecondsCounter}]");
                information.Add($"[MaximumTemperature] [{statistics.MaximumTemperature}]");
                information.Add($"[Above70DegreesCounter] [{statistics.Above70DegreesCounter}]");
                information.Add($"[AboveRange0Counter] [{statistics.AboveRange0Counter}]");
                information.Add($"[InRange6Counter] [{statistics.InRange6Counter}]");
            }
            return information;
        }
    }
}
