using System.Collections.Generic;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Programming file.
    /// </summary>
    public class ProgrammingFile
    {
        #region Public Members

        /// <summary>
        /// List of sections.
        /// </summary>
        public List<Section> Sections;

        /// <summary>
        /// File metadata.
        /// </summary>
        public string Metadata;

        /// <summary>
        /// Create a new instance of the ProgrammingFile class.
        /// </summary>
        public ProgrammingFile()
        {
            // Both start non-null so readers can add sections and Metadata.AddKeyValuePair can
            // trim the string.
            this.Sections = new List<Section>();
            this.Metadata = string.Empty;
        }

        #endregion
    }
}
