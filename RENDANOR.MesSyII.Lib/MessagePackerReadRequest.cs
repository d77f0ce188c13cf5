/*
 * Describes a slot range to read: the first slot, the slot count and the bytes per slot, all zero
 * by default.
 */
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class MessagePackerReadRequest
    {
        public ushort StartSlot;
        public ushort NumberSlots;
        public ushort BytesPerSlot;

        public MessagePackerReadRequest()
        {
        }
    }
}
