/*
 * Names a serial controller, a flag and a requested byte count; the parameterless constructor
 * chains to the full one with Serial1, false and 16, so both paths set every field.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SerialReadMessageRequest
    {
        public SerialController SerialController;
        public bool ClearStoreUserRxFlag;
        public ushort NumberRequestedBytes;

        public SerialReadMessageRequest() : this(SerialController.Serial1, false, 16) { }
        public SerialReadMessageRequest(SerialController serialController, bool clearStoreUserRxFlag, ushort numberRequestedBytes)
        {
            this.SerialController = serialController;
            this.ClearStoreUserRxFlag = clearStoreUserRxFlag;
            this.NumberRequestedBytes = numberRequestedBytes;
        }
    }
}
