/*
 * Carries the data that CmmCommandsExtended reads from the device: the identity from "idn", the
 * parsed "stat" counters, and the full set of settings that ReadAllSettings fills and
 * WriteAllSettings sends back through an XML file.
 */
namespace RENDANOR.CmmIV.Shared.Base
{
    public class SystemInformation
    {
        public int HardwareRevision;
        public int FirmwareMajor;
        public int FirmwareMinor;
        public string SerialNumber;

        public SystemInformation()
        {
            // SerialNumber starts empty rather than null, so ToString always has text to print.
            SerialNumber = string.Empty;
        }

        public SystemInformation(int hardwareRevision, int firmwareMajor, int firmwareMinor, string serialNumber)
        {
            HardwareRevision = hardwareRevision;
            FirmwareMajor = firmwareMajor;
            FirmwareMinor = firmwareMinor;
            SerialNumber = serialNumber;
        }

        public override string ToString()
        {
            // The firmware minor version is printed as a plain int, so major 1 with minor 4 shows
            // as "V1.4" and minor 10 as "V1.10".
            return string.Format("Hardware revision: {0}\r\nFirmware version: V{1}.{2}\r\nSerial number: {3}", HardwareRevision, FirmwareMajor, FirmwareMinor, SerialNumber);
        }
    }

    public class CmmStatistics
    {
        public long OperatingSecondsCounter;
        public int MaximumTemperature;
        public long Above70DegreesCounter;
        public long AboveRange0Counter;
        public long InRange6Counter;
    }

    /// <summary>
    /// Mac and DefaultIpActive are only filled when reading; WriteAllSettings sends neither back to
    /// the device. The address arrays hold the bytes decoded from the device's hex text.
    /// </summary>
    public class CmmSettings
    {
        public bool OnOff;
        public OnOffMode Mode;
        public bool Termination;
        public NominalBaudrate Nominal;
        public DataBaudrate Data;
        public TxFrameFormat FrameFormat;
        public bool ExtendedCyclic;
        public int IdCyclic;
        public bool ExtendedLocal;
        public int IdLocal;
        public bool ExtendedRemote;
        public int IdRemote;
        public int Interval;
        public byte[] Mac;
        public byte[] Ip;
        public byte[] Subnet;
        public byte[] Gateway;
        public bool DefaultIpActive;
        public int PortCommand;
        public int PortEcho;
        public int PortStreaming;
        public int MinimumRange;
        public SampleRate SampleRate;
        public string UserText;
    }
}
