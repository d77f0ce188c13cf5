/*
 * Delete and reset flags for an SsvHeader; Reset defaults to true and Header to a new instance.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SsvCommand
    {
        public bool Delete;
        public bool Reset;
        public SsvHeader Header;

        public SsvCommand()
        {
            this.Reset = true;
            this.Header = new SsvHeader();
        }
    }
}
