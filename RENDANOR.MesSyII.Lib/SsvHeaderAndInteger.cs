/*
 * Combines an SsvHeader with an integer signal; the constructor creates both up front.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SsvHeaderAndInteger
    {
        public SsvHeader Header;
        public SsvSignalInteger Signal;

        public SsvHeaderAndInteger()
        {
            this.Header = new SsvHeader();
            this.Signal = new SsvSignalInteger();
        }
    }
}
