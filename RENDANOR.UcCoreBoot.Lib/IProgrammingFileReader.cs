namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Reader of programming files.
    /// </summary>
    public interface IProgrammingFileReader
    {
        /// <summary>
        /// Reads programming data.
        /// </summary>
        /// <param name="files">Files</param>
        /// <param name="arguments">Comma-separated arguments-string</param>
        /// <returns>ProgrammingFile</returns>
        ProgrammingFile Read(string[] files, string arguments = "");
    }
}
