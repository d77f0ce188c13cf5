/*
 * Thin static wrappers over System.IO.Compression.ZipFile: pack a folder into a zip, unpack a zip
 * into a folder, and list the entry names.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace RENDANOR.masp1.Shared
{
    public class ZipTools
    {
        /// <summary>
        /// Throws IOException if destinationZip already exists.
        /// </summary>
        public static void CreateFromDirectory(string sourceDirectory, string destinationZip)
        {
            ZipFile.CreateFromDirectory(sourceDirectory, destinationZip);
        }

        public static void ExtractToDirectory(string sourceZip, string destinationDirectory)
        {
            // Throws IOException if a file to be extracted already exists in the destination
            // directory.
            ZipFile.ExtractToDirectory(sourceZip, destinationDirectory);
        }

        /// <summary>
        /// Returns each entry's FullName, which is its path inside the archive including folders,
        /// in archive order.
        /// </summary>
        public static List<string> GetFullNames(string sourceZip)
        {
            List<string> fullNames = new List<string>();
            using (ZipArchive archive = ZipFile.OpenRead(sourceZip))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    fullNames.Add(entry.FullName);
                }
            }
            return fullNames;
        }
    }
}
