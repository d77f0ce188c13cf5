/*
 * Carries a counter value, an enabled flag and the last CanFdMessage; the parameterless
 * constructor leaves LastMessage null and the other fields at zero or false.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class CanMessageCounterResponse
    {
        public bool ObjectEnabled;
        public uint Counter;
        public CanFdMessage LastMessage;

        public CanMessageCounterResponse()
        {
        }

        public CanMessageCounterResponse(bool objectEnabled, uint counter, CanFdMessage lastMessage)
        {
            ObjectEnabled = objectEnabled;
            Counter = counter;
            LastMessage = lastMessage;
        }
    }
}
