/*
 * Holds one enable flag, which is true unless the second constructor passes false.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SerialRunState
    {
        public bool EnableAll;

        public SerialRunState() { EnableAll = true; }
        public SerialRunState(bool enableAll) { this.EnableAll = enableAll; }
    }
}
