/*
 * Carries a replacement SerialSchedulerMessage for one table and message index; defaults are
 * Serial1, both indexes zero and a new message instance, so Message is not null.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SerialSchedulerModifyMessage
    {
        public SerialController SerialController;
        public byte TableIndex;
        public byte MessageIndex;
        public SerialSchedulerMessage Message;

        public SerialSchedulerModifyMessage()
        {
            this.SerialController = SerialController.Serial1;
            this.TableIndex = 0;
            this.MessageIndex = 0;
            this.Message = new SerialSchedulerMessage();
        }
    }
}
