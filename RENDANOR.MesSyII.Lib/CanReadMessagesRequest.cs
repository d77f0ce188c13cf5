/*
 * Request for CAN messages; defaults are XML output on, Can1External and 10 requested messages, a
 * count capped at 255 by its byte type.
 */
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class CanReadMessagesRequest
    {
        public bool WriteXml;
        public CanController Controller;
        public byte NumberRequestedMessages;

        public CanReadMessagesRequest()
        {
            this.WriteXml = true;
            this.Controller = CanController.Can1External;
            this.NumberRequestedMessages = 10;
        }
    }
}
