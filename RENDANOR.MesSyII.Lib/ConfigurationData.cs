using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// MesSyII configuration.
    /// All strings are limited to 32 bytes.
    /// </summary>
    public class ConfigurationData
    {
        #region Fields

        /// <summary>
        /// Prefixes every exception message thrown here, e.g. "[ConfigurationData] Configuration
        /// data signature invalid."
        /// </summary>
        private const string Source = "ConfigurationData";

        #endregion

        #region Properties

        /// <summary>
        /// BaseCommHardware. The version consists of 4 bytes (X.Y.Z.Revision).
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] BaseCommHwVersion;

        /// <summary>
        /// DigitalOut. The version consists of 4 bytes (X.Y.Z.Revision).
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] DigitalOutHwVersion;

        /// <summary>
        /// AnalogIn. The version consists of 4 bytes (X.Y.Z.Revision).
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] AnalogInHwVersion;

        /// <summary>
        /// BaseComm serial number (string representation).
        /// </summary>
        public string BaseCommSerialNumber;

        /// <summary>
        /// DigitalOut serial number (string representation).
        /// </summary>
        public string DigitalOutSerialNumber;

        /// <summary>
        /// AnalogIn serial number (string representation).
        /// </summary>
        public string AnalogInSerialNumber;

        /// <summary>
        /// MesSy II serial number (string representation).
        /// </summary>
        public string MesSySerialNumber;

        /// <summary>
        /// Calibration date (4 bytes).
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] CalibrationDate;

        /// <summary>
        /// User text.
        /// </summary>
        public string UserText;

        #endregion

        #region Methods

        /// <summary>
        /// Create and serialize configuration data.
        /// </summary>
        /// <param name="configuration">MesSy II configuration item.</param>
        /// <returns>Serialized configuration data.</returns>
        public static byte[] Serialize(ConfigurationData configuration)
        {
            // Frame layout: 4 signature bytes, 3 x 4 version bytes, 4 x 32 serial-number bytes, 4
            // calibration bytes and 32 user-text bytes, which is 180 bytes in all. Deserialize
            // expects exactly this order and size, so both methods must change together.
            var txData = new List<byte>();
            txData.AddRange(Encoding.ASCII.GetBytes("REN"));
            txData.Add((byte)'o');

            // A null array fails with a NullReferenceException inside CheckLength, not with the
            // Error message.
            txData.AddRange(CheckLength("BaseComm HW version", 4, configuration.BaseCommHwVersion));
            txData.AddRange(CheckLength("DigitalOut HW version", 4, configuration.DigitalOutHwVersion));
            txData.AddRange(CheckLength("AnalogIn HW version", 4, configuration.AnalogInHwVersion));

            txData.AddRange(PadText("BaseComm serial number", 32, configuration.BaseCommSerialNumber));
            txData.AddRange(PadText("DigitalOut serial number", 32, configuration.DigitalOutSerialNumber));
            txData.AddRange(PadText("AnalogIn serial number", 32, configuration.AnalogInSerialNumber));
            txData.AddRange(PadText("MesSy II serial number", 32, configuration.MesSySerialNumber));

            txData.AddRange(CheckLength("Calibration data", 4, configuration.CalibrationDate));

            txData.AddRange(PadText("User text", 32, configuration.UserText));

            return txData.ToArray();
        }

        /// <summary>
        /// Deserialize and create MesSy II configuration.
        /// </summary>
        /// <param name="data">Serialized configuration data.</param>
        /// <returns>Configuration object.</returns>
        public static ConfigurationData Deserialize(byte[] data)
        {
            // Only exactly 180 bytes are accepted, so longer input is rejected as well.
            if (data.Length != 180)
                Error.Throw(Source, "Insufficient input data.");
            var cfgData = new ConfigurationData();

            if (Encoding.ASCII.GetString(data, 0, 3) != "REN" || data[3] != (byte)'o')
                Error.Throw(Source, "Configuration data signature invalid.");

            // Offsets: versions at 4, 8 and 12; serial numbers at 16, 48, 80 and 112; calibration
            // date at 144; user text at 148 to 179.
            int start = 4;

            cfgData.BaseCommHwVersion = data.Skip(start).Take(4).ToArray();
            start += 4;
            cfgData.DigitalOutHwVersion = data.Skip(start).Take(4).ToArray();
            start += 4;
            cfgData.AnalogInHwVersion = data.Skip(start).Take(4).ToArray();
            start += 4;

            // The space padding added by PadText is not trimmed, so "ABC" comes back as "ABC"
            // followed by 29 spaces.
            cfgData.BaseCommSerialNumber = Encoding.ASCII.GetString(data, start, 32);
            start += 32;
            cfgData.DigitalOutSerialNumber = Encoding.ASCII.GetString(data, start, 32);
            start += 32;
            cfgData.AnalogInSerialNumber = Encoding.ASCII.GetString(data, start, 32);
            start += 32;
            cfgData.MesSySerialNumber = Encoding.ASCII.GetString(data, start, 32);
            start += 32;

            cfgData.CalibrationDate = data.Skip(start).Take(4).ToArray();
            start += 4;

            cfgData.UserText = Encoding.ASCII.GetString(data, start, 32);
            start += 32;

            return cfgData;
        }

        private static byte[] CheckLength(string text, int expectedLength, byte[] data)
        {
            // Byte fields must match the length exactly; both shorter and longer arrays are
            // rejected.
            if (data.Length != expectedLength)
                Error.Throw(Source, "Data length for item '{0}' is limited to {1} bytes.", text, expectedLength);
            return data;
        }

        private static byte[] PadText(string text, int expectedLength, string data)
        {
            // The limit counts characters. Encoding.ASCII writes one byte per character, so for
            // ASCII text the padded result is exactly expectedLength bytes.
            if (data.Length > expectedLength)
                Error.Throw(Source, "Data length for item '{0}' is limited to {1} bytes.", text, expectedLength);
            // Pads with spaces, e.g. "SN1" to 32 characters becomes 35 bytes less 3, i.e. "SN1"
            // and 29 spaces.
            return Encoding.ASCII.GetBytes(data.PadRight(expectedLength));
        }

        #endregion
    }
}
