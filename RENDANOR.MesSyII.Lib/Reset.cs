/*
 * Two reset flags; a new instance requests a software reset and no system reset.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class Reset
    {
        public bool SoftwareReset;
        public bool SystemReset;

        public Reset()
        {
            SoftwareReset = true;
            SystemReset = false;
        }
    }
}
