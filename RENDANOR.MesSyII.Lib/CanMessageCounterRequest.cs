/*
 * Parameters of a message-counter query; defaults are XML output on, Can1External and UseObjectId
 * set, with the other fields left at zero or false.
 */
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class CanMessageCounterRequest
    {
        public bool WriteXml;
        public CanController Controller;
        public bool UseObjectId;
        public byte ObjectIndex;
        public bool IsExtendedId;
        public uint Id;

        public CanMessageCounterRequest()
        {
            this.WriteXml = true;
            this.Controller = CanController.Can1External;
            this.UseObjectId = true;
        }
    }
}
