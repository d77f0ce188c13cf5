/*
 * Holds a new-data flag and the bytes; Data starts as an empty array, not null.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SerialReadSchedulerMessageResponse
    {
        public bool NewData;
        public byte[] Data;

        public SerialReadSchedulerMessageResponse()
        {
            this.Data = new byte[0];
        }
    }
}
