/*
 * Combines an SsvHeader with a floating-point signal; the constructor creates both, so neither is
 * null.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SsvHeaderAndFloatingPoint
    {
        public SsvHeader Header;
        public SsvSignalFloatingPoint Signal;

        public SsvHeaderAndFloatingPoint()
        {
            this.Header = new SsvHeader();
            this.Signal = new SsvSignalFloatingPoint();
        }
    }
}
