/*
 * Pairs a status byte with a payload that XmlSerializer writes as hexBinary; the parameterless
 * constructor leaves Data null.
 */
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class Result
    {
        public byte Status;
        [XmlElement(DataType = "hexBinary")]
        public byte[] Data;

        public Result()
        {
        }

        public Result(byte status, byte[] data)
        {
            Status = status;
            Data = data;
        }
    }
}
