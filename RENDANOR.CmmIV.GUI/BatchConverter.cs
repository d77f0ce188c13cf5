using System.Collections.Generic;

namespace RENDANOR.CmmIV.GUI
{
    /// <summary>
    /// The .cmm4 files selected for one batch export, converted one after the other.
    /// </summary>
    public class BatchConverter
    {
        public bool IsTdms;
        /// <summary>
        /// MainWindow takes files from the front of this list, removing one per conversion until
        /// the list is empty.
        /// </summary>
        public List<string> Files;

        public BatchConverter(bool isTdms, List<string> files)
        {
            IsTdms = isTdms;
            Files = files;
        }
    }
}
