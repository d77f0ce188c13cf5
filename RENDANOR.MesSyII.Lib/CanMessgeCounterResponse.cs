namespace RENDANOR.MesSyII.Lib
{
    public class CanMessgeCounterResponse
    {
        public bool ObjectEnabled;
        public uint Counter;
        public CanFdMessage LastMessage;

        public CanMessgeCounterResponse()
        {
        }

        public CanMessgeCounterResponse(bool objectEnabled, uint counter, CanFdMessage lastMessage)
        {
            ObjectEnabled = objectEnabled;
            Counter = counter;
            LastMessage = lastMessage;
        }
    }
}
