/*
 * Pairs an SsvHeader with a list of expected SsvResult entries; both start non-null and the list
 * starts empty.
 */
using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    public class SsvHeaderAndResult
    {
        public SsvHeader Header;
        public List<SsvResult> ExpectedResults;

        public SsvHeaderAndResult()
        {
            this.Header = new SsvHeader();
            this.ExpectedResults = new List<SsvResult>();
        }
    }
}
