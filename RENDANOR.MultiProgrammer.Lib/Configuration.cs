/*
 * Writes and reads a plain-text settings file of key = value lines that name the serial port, the
 * flashing application path, two optional flags and one or more hex images. CreateDefault writes a
 * file in the format Read parses, using the first reported serial port and three image paths under
 * an images folder next to the running assembly. Read splits each line with GetKeyAndValue and
 * GetBool and reports duplicate, unknown or missing required keys through ErrorHandling.Throw. It
 * then checks that the application and every listed image exist on disk.
 */
namespace RENDANOR.MultiProgrammer.Lib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;

    /// <summary>
    /// This class handles programmer configuration.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Create a default configuration file using the first serial port found and the images next to the executable.
        /// </summary>
        public static void CreateDefault(string file)
        {
            string[] portNames = SerialPort.GetPortNames();
            // Used only when GetPortNames reports no ports; otherwise the first returned name
            // replaces it.
            string portName = "COM1";

            if (portNames.Length > 0)
            {
                portName = portNames[0];
            }

            // GetDirectoryName turns the slashes of the CodeBase URI into backslashes, so the
            // prefix left is file:\ and removing it leaves a plain directory path.
            string exeLocation = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Replace(@"file:\", string.Empty);

            // No wait or clear line is written, so Read keeps waitForKey true and clearOnly false
            // for this file.
            string[] lines = 
            {
                "port        = " + portName,
                "application = C:\\Program Files (x86)\\STMicroelectronics\\STM32 ST-LINK Utility\\ST-LINK Utility\\ST-LINK_CLI.exe",
                 "file        = " + Path.Combine(exeLocation, "images\\MesSyII_DefaultConfiguration.hex"),
                 "file        = " + Path.Combine(exeLocation, "images\\MesSyII_Application.hex"),
                "file        = " + Path.Combine(exeLocation, "images\\MesSyII_Bootloader.hex")
            };

            File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// Read programmer configuration from file.
        /// </summary>
        /// <param name="port">Serial port.</param>
        /// <param name="application">Application to be used.</param>
        /// <param name="hexFiles">File(s) to be flashed.</param>
        public static void Read(string file, out string port, out string application, out bool waitForKey, out bool clearOnly, out List<string> hexFiles)
        {
            // Every out parameter is given a default first; wait and clear are optional and keep
            // these values when absent.
            port = string.Empty;
            application = string.Empty;
            hexFiles = new List<string>();
            waitForKey = true;
            clearOnly = false;

            string[] lines = File.ReadAllLines(file);
            bool portSet = false;
            bool applicationSet = false;
            bool fileSet = false;
            bool waitSet = false;
            bool clearOnlySet = false;

            foreach(string line in lines)
            {
                // Only a '#' in the first column marks a comment. An indented '#' line, or a line
                // of just spaces, reaches GetKeyAndValue, which throws because it has no single
                // '='.
                if (string.IsNullOrEmpty(line) || line[0] == '#')
                {
                    // Empty or comment ('#') character, ignore
                }
                else
                {
                    string key;
                    string value;

                    GetKeyAndValue(line, out key, out value);

                    // The key is already lower-cased, so "PORT = COM3" matches "port".
                    switch (key)
                    {
                        case "port":
                            if (portSet) ErrorHandling.Throw("Key PORT already set.");
                            port = value;
                            portSet = true;
                            break;
                        case "application":
                            if (applicationSet) ErrorHandling.Throw("Key APPLICATION already set.");
                            application = value;
                            applicationSet = true;
                            break;
                        // This is the only key allowed to repeat; images are added in file order
                        // with no duplicate check.
                        case "file":
                            hexFiles.Add(value);
                            fileSet = true;
                            break;
                        case "clear":
                            if (clearOnlySet) ErrorHandling.Throw("Key CLEAR already set.");
                            clearOnly = GetBool(value);
                            clearOnlySet = true;
                            break;
                        case "wait":
                            if (waitSet) ErrorHandling.Throw("Key WAIT already set.");
                            waitForKey = GetBool(value);
                            waitSet = true;
                            break;
                        default:
                            ErrorHandling.Throw("Unexpected token ({0}) read.", key);
                            break;
                    }
                }
            }

            if (!portSet) ErrorHandling.Throw("Key PORT not set.");
            if (!applicationSet) ErrorHandling.Throw("Key APPLICATION not set.");
            if (!fileSet) ErrorHandling.Throw("Key FILE not set.");

            // Existence is checked only after every line has parsed, so format errors are reported
            // before missing files.
            if (!File.Exists(application)) ErrorHandling.Throw("Application ({0}) not found.", application);

            foreach (string hexFile in hexFiles)
            {
                if (!File.Exists(hexFile)) ErrorHandling.Throw("HEX file ({0}) not found.", hexFile);
            }
        }

        /// <summary>
        /// Internal function to get key and value from pair of <key> = <value>.
        /// </summary>
        private static void GetKeyAndValue(string line, out string key, out string value)
        {
            // Splitting on every '=' means a value that itself contains '=' yields three parts and
            // is rejected. For "port = COM3" the key is "port" and the value "COM3", with the
            // value's case kept.
            string[] parts = line.Split('=');

            if (parts.Length != 2)
            {
                ErrorHandling.Throw("Unexpected input file format detected.");
            }

            key = parts[0].Trim().ToLower();
            value = parts[1].Trim();
        }

        private static bool GetBool(string value)
        {
            value = value.ToLower();

            // Any other text, such as "no" or a misspelling, gives false rather than an error.
            return (value == "yes" || value == "true" || value == "1");
        }
    }
}
