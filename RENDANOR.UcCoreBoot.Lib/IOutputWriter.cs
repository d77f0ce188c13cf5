namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Writer of programming files.
    /// </summary>
    public interface IOutputWriter
    {
        /// <summary>
        /// Writes programming file to disk.
        /// </summary>
        /// <param name="outputFile">Output file</param>
        /// <param name="programmingFile">Programming file</param>
        /// <param name="arguments">Comma-separated arguments-string</param>
        void Write(string outputFile, ProgrammingFile programmingFile, string arguments = "");
    }
}
