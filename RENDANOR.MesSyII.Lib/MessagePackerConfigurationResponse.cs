/*
 * Reports a board count, a channel count and a scratchpad size; the parameterless constructor
 * leaves all three at zero and the other sets them as passed.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class MessagePackerConfigurationResponse
    {
        public int NumberBoards;
        public int NumberChannels;
        public int ScratchpadSize;

        public MessagePackerConfigurationResponse()
        {
        }

        public MessagePackerConfigurationResponse(int numberBoards, int numberChannels, int scratchpadSize)
        {
            NumberBoards = numberBoards;
            NumberChannels = numberChannels;
            ScratchpadSize = scratchpadSize;
        }
    }
}
