/*
 * Returns scratchpad bytes, which are hex-encoded when XML-serialized, together with an array of
 * counters; both stay null unless the second constructor sets them.
 */
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class MessagePackerReadResponse
    {
        [XmlElement(DataType = "hexBinary")]
        public byte[] Scratchpad;
        public int[] Counters;

        public MessagePackerReadResponse()
        {
        }

        public MessagePackerReadResponse(byte[] scratchpad, int[] counters)
        {
            Scratchpad = scratchpad;
            Counters = counters;
        }
    }
}
