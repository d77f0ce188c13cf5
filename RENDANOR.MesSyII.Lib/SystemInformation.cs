/*
 * Holds one device status snapshot (tick counter, status word, firmware, compatibility and
 * hardware revision bytes) and renders it as one line of text.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SystemInformation
    {
        public uint SysTickCounter;
        public uint Status;
        public byte FirmwareMajor;
        public byte FirmwareMinor;
        public byte Compatibility;
        public byte HardwareRevision;

        public SystemInformation()
        {
        }

        public SystemInformation(uint sysTickCounter, uint status, byte firmwareMajor, byte firmwareMinor, byte compatibility, byte hardwareRevision)
        {
            SysTickCounter = sysTickCounter;
            Status = status;
            FirmwareMajor = firmwareMajor;
            FirmwareMinor = firmwareMinor;
            Compatibility = compatibility;
            HardwareRevision = hardwareRevision;
        }

        public override string ToString()
        {
            // Status is printed as eight hex digits, so 255 gives 0x000000FF, and SysTickCounter
            // uses the current culture's group separators, so 1234567 gives 1,234,567 under en-US.
            return string.Format("Firmware=V{0}.{1} Status=0x{2:X8} HardwareRevision={3} Compatibility={4} SysTickCounter={5:n0}", FirmwareMajor, FirmwareMinor, Status, HardwareRevision, Compatibility, SysTickCounter);
        }
    }
}
