/*
 * Verifies that the TDM C DLL folder next to the application holds its expected directories and
 * libraries. Check resolves the folder, tests two directories first and only then the DLLs and the
 * data model file. Results are combined with &=, so every file check runs and the result is false
 * if any one is missing.
 */
using System.IO;

namespace RENDANOR.CmmIV.GUI
{
    class TdmsInstallation
    {
        public static bool Check(string baseDirectory)
        {
            bool installationOkay = true;
            // GetDirectoryName drops the last path segment, so "C:\App\bin" yields "C:\App" while
            // "C:\App\bin\" yields "C:\App\bin".
            string correctPath = Path.Combine(Path.GetDirectoryName(baseDirectory), "TDM C DLL\\dev\\bin\\32-bit\\");
            installationOkay &= CheckDirectoryOrFile(true, correctPath, string.Empty);
            installationOkay &= CheckDirectoryOrFile(true, correctPath, "DataModels\\USI\\TDM\\1_0");
            // Returns early when either directory is missing, which skips the file checks.
            if (!installationOkay)
            {
                return false;
            }
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "dacasr.dll");
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "nilibddc.dll");
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "tdms_ebd.dll");
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "Uds.dll");
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "usiEx.dll");
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "usiPluginTDM.dll");
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "uspTdms.dll");
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "xerces-c_3_1_usi.dll");
            installationOkay &= CheckDirectoryOrFile(false, correctPath, "DataModels\\USI\\TDM\\1_0\\USI_TDM_1_0.xml");

            return installationOkay;
        }

        private static bool CheckDirectoryOrFile(bool isDirectory, string basePath, string path)
        {
            // Combining with an empty path returns basePath unchanged, which is how the root
            // folder itself is tested.
            string pathToCheck = Path.Combine(basePath, path);

            if (isDirectory)
            {
                if (!Directory.Exists(pathToCheck))
                {
                    return false;
                }
            }
            else
            {
                if (!File.Exists(pathToCheck))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
