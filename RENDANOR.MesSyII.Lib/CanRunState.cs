/*
 * Set of CAN run-mode switches; the default holds one CanObjectRunState built from Can1External,
 * 0, false, false and sets both Reset and EnableAll.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class CanRunState
    {
        public bool ResidualBus;
        public bool Repeater;
        public bool MessageCounter;
        public CanObjectRunState[] RunStates;
        public bool Reset;
        public bool EnableAll;

        public CanRunState()
        {
            this.RunStates = new CanObjectRunState[1];
            this.RunStates[0] = new CanObjectRunState(CanController.Can1External, 0, false, false);
            this.Reset = true;
            this.EnableAll = true;
        }
    }
}
