/*
 * Pairs a controller with a byte delay, defaulting to Can1External and 10.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class CanTxDelay
    {
        public CanController Controller;
        public byte Delay;

        public CanTxDelay()
        {
            Controller = CanController.Can1External;
            Delay = 10;
        }
    }
}
