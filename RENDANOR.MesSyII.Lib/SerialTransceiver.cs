/*
 * Pairs a serial controller with an enable flag; the parameterless constructor gives Serial1 and
 * true, and the other stores its arguments.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SerialTransceiver
    {
        public SerialController SerialController;
        public bool Enable;

        public SerialTransceiver()
        {
            this.SerialController = SerialController.Serial1;
            this.Enable = true;
        }

        public SerialTransceiver(SerialController serialController, bool enable)
        {
            this.SerialController = serialController;
            this.Enable = enable;
        }
    }
}
