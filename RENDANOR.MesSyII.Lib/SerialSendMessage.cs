/*
 * Bytes to send on a serial controller, written as hexBinary in XML; the parameterless constructor
 * gives Serial1 and an empty array, and the other stores the array as passed.
 */
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class SerialSendMessage
    {
        public SerialController SerialController;
        [XmlElement(DataType = "hexBinary")]
        public byte[] Data;

        public SerialSendMessage()
        {
            this.SerialController = SerialController.Serial1;
            this.Data = new byte[0];
        }

        public SerialSendMessage(SerialController SerialController, byte[] data)
        {
            this.SerialController = SerialController;
            this.Data = data;
        }
    }
}
