using System.IO;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// File information.
    /// </summary>
    internal class FileInformation
    {
        #region Internal Members

        /// <summary>
        /// File name.
        /// </summary>
        public string Name;

        /// <summary>
        /// File length.
        /// </summary>
        public long Length;

        /// <summary>
        /// File start.
        /// </summary>
        public long Start;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">File name</param>
        public FileInformation(string name)
        {
            this.Name = name;
            // Reading Length throws if the file does not exist.
            FileInfo fileInfo = new FileInfo(name);
            this.Length = fileInfo.Length;
            // Start of 0 with the full length covers the whole file.
            this.Start = 0;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">File name</param>
        /// <param name="length">Length</param>
        /// <param name="start">Start</param>
        public FileInformation(string name, long length, long start)
        {
            // No file access here; length and start are stored unchecked.
            this.Name = name;
            this.Length = length;
            this.Start = start;
        }

        #endregion
    }
}
