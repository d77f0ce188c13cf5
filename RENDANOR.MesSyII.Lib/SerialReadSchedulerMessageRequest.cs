/*
 * Addresses one scheduler message by table and message index; defaults are Serial1 and index zero
 * for both.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SerialReadSchedulerMessageRequest
    {
        public SerialController SerialController;
        public byte TableIndex;
        public byte MessageIndex;

        public SerialReadSchedulerMessageRequest()
        {
            this.SerialController = SerialController.Serial1;
        }
    }
}
