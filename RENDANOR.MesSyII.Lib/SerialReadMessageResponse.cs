/*
 * Read result holding overflow and Lin bytes, the requested, serialized and remaining byte counts,
 * and the data, which is hex-encoded in XML.
 */
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class SerialReadMessageResponse
    {
        public byte Overflow;
        public byte Lin;
        public int NumberRequestedBytesOut;
        public int NumberSerializedBytes;
        public int NumberRemainingBytes;
        [XmlElement(DataType = "hexBinary")]
        public byte[] Data;
    }
}
