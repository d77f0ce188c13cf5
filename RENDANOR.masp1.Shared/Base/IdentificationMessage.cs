/*
 * Plain container for identity and network fields: MAC, IPv4 address and subnet mask, module id,
 * serial number, product name, and firmware and hardware versions.
 */
namespace RENDANOR.masp1.Shared.Base
{
    public class IdentificationMessage
    {
        public string Mac;
        public string Ipv4;
        public string ModuleId;
        public int FirmwareVersionMajor;
        public int FirmwareVersionMinor;
        public string SerialNumber;
        public string Product;
        public int HardwareVersionMajor;
        public int HardwareVersionMinor;
        public string SubnetMask;
    }
}
