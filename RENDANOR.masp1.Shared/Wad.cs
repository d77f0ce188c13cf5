/*
 * Builds and reads WAD archives. A WAD has a 12-byte header ("PWAD" or "IWAD", lump count,
 * directory offset), a directory of 16-byte entries (offset, size, 8-byte name), and the lump
 * data. Create checks every name and input file first, then writes the header, the directory right
 * after it, and each file's bytes in the same order, optionally padded to 4-byte boundaries.
 * Reading always starts with ReadDirectory, which parses the header and directory; the extract
 * methods then seek to an entry's offset. Names can repeat within a file, so lookups take an
 * occurrence number that counts matches from zero.
 */
using RENDANOR.masp1.Shared.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RENDANOR.masp1.Shared
{
    public class Wad
    {
        /// <summary>
        /// Reads a list file with lines of the form "NAME: path" and skips lines without a colon;
        /// the WAD is written beside it with extension .wad. Lines split at the first colon, so
        /// "LOGO: C:\img\logo.bin" gives name LOGO and path C:\img\logo.bin. A name listed twice
        /// with the same case throws from Dictionary.Add before any other check runs.
        /// </summary>
        public static void Create(string listFile)
        {
            string wadFileName = Path.ChangeExtension(listFile, "wad");
            string[] lines = File.ReadAllLines(listFile);
            Dictionary<string, string> lumpNamesAndInputFiles = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                int splitIndex = line.IndexOf(':');
                if (splitIndex > -1)
                {
                    lumpNamesAndInputFiles.Add(line.Substring(0, splitIndex).Trim(), line.Substring(splitIndex + 1).Trim());
                }
            }
            Create(lumpNamesAndInputFiles, wadFileName);
        }

        /// <summary>
        /// Nothing is written until every input passes, so a bad name or missing file throws
        /// without creating the output; once writing starts, an existing file of the same name is
        /// overwritten. Lumps are stored in the dictionary's enumeration order.
        /// </summary>
        public static void Create(Dictionary<string, string> lumpNamesAndInputFiles, string wadFile, bool alignTo32Bit = false)
        {
            // File header parameters.
            const int HEADER_SIZE = 12;
            List<string> usedLumpNames = new List<string>();

            // Directory parameters.
            List<LumpFileInfo> lumpFileInformations = new List<LumpFileInfo>();

            // Stage 0: Check the inputs.
            // 1. Name length must be at most 8 chars.
            // 2. No same lump name for two files.
            // 3. File size must be 32-bit number.
            foreach (KeyValuePair<string, string> nameAndFile in lumpNamesAndInputFiles)
            {
                // Names are stored in upper case, so "logo" and "LOGO" count as the same name and
                // the second one throws.
                string currentLumpName = nameAndFile.Key.Trim().ToUpper();
                string file = nameAndFile.Value;
                if (string.IsNullOrWhiteSpace(currentLumpName))
                {
                    throw new ArgumentException("No lump name given.");
                }
                if (currentLumpName.Length > 8)
                {
                    throw new ArgumentException("Lump name limited to 8 bytes.");
                }
                if (usedLumpNames.Contains(currentLumpName))
                {
                    throw new ArgumentException("'" + currentLumpName + "' already defined.");
                }
                if (!CheckLumpName(currentLumpName))
                {
                    throw new ArgumentException("'" + currentLumpName + "' contains invalid characters.");
                }
                usedLumpNames.Add(currentLumpName);

                // Check whether file exists.
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException("Input file '" + file + "' not found.");
                }
                var input = new FileInfo(file);

                // Check whether the file will fit in the 32-bit integer value of the lump size.
                long inputFileSize = input.Length;
                // Sizes are written as 32-bit signed integers, so inputs larger than int.MaxValue
                // bytes are refused.
                if (inputFileSize > int.MaxValue)
                {
                    throw new ArgumentException("File size out of range.");
                }
                lumpFileInformations.Add(new LumpFileInfo(SerializeLumpName(currentLumpName), file, (int)inputFileSize));
            }

            // Stage 1: Calculate directory parameters.
            int currentLumpFileOffset = HEADER_SIZE + 16 * lumpFileInformations.Count;

            // Stage 2: Write the file.
            using (BinaryWriter writer = new BinaryWriter(File.Open(wadFile, FileMode.Create)))
            {
                // Stage 2.1: Write the header.
                writer.Write(Encoding.ASCII.GetBytes("PWAD"));
                // BinaryWriter writes the lump count and then directory offset 12, each as a
                // little-endian 32-bit value.
                writer.Write(lumpFileInformations.Count);
                writer.Write(HEADER_SIZE);

                // The first lump starts after the header and directory: with 3 lumps, 12 + 16 * 3
                // = 60. Each later offset adds the previous size plus its padding. This matches
                // what the data loop below writes, so both loops must use the same order and the
                // same padding rule.
                foreach (LumpFileInfo lumpFileInformation in lumpFileInformations)
                {
                    // Stage 2.2: Write directory element.
                    writer.Write(currentLumpFileOffset);
                    writer.Write(lumpFileInformation.Size);
                    // Always exactly 8 bytes, because names were limited to 8 ASCII characters and
                    // padded with zeros.
                    writer.Write(lumpFileInformation.LumpNameSerialized);

                    currentLumpFileOffset += lumpFileInformation.Size + CalculateNumberPaddingBytes(alignTo32Bit, lumpFileInformation.Size);
                }

                // Stage 2.3: Write input data.
                // Stage 2.4: Write padding bytes.
                foreach (LumpFileInfo lumpFileInformation in lumpFileInformations)
                {
                    // Input files must keep the size measured during the checks, because the
                    // directory entries above already hold that size.
                    byte[] allBytesLump = File.ReadAllBytes(lumpFileInformation.File);
                    writer.Write(allBytesLump);

                    int numberPaddingBytes = CalculateNumberPaddingBytes(alignTo32Bit, allBytesLump.Length);
                    for (int index = 0; index < numberPaddingBytes; index++)
                    {
                        // Padding uses 0xFF bytes and is not counted in the lump's recorded size.
                        writer.Write((byte)0xFF);
                    }
                }
            }
        }

        /// <summary>
        /// Names come back in directory order with trailing zero bytes removed, and repeated names
        /// are kept.
        /// </summary>
        public static List<string> GetLumpNames(string wadFile)
        {
            List<string> lumpNames = new List<string>();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(wadFile)))
            {
                List<LumpDirectoryEntry> directory = ReadDirectory(reader);
                foreach (LumpDirectoryEntry lumpInfo in directory)
                {
                    lumpNames.Add(lumpInfo.LumpName);
                }
            }
            return lumpNames;
        }

        /// <summary>
        /// Returns the number of directory entries, which equals the number of .bin files written.
        /// For example, names A, B, A give A.bin, B.bin and A.1.bin. The WAD is reopened for each
        /// lump.
        /// </summary>
        public static int ExtractAllLumps(string wadFile)
        {
            List<string> allLumps = GetLumpNames(wadFile);
            for (int index = 0; index < allLumps.Count; index++)
            {
                // A name that stands more than once (as in map WADs) is extracted once for each entry.
                ExtractLumpToFile(wadFile, allLumps[index], allLumps.Take(index).Count(lump => lump == allLumps[index]));
            }
            return allLumps.Count;
        }

        /// <summary>
        /// occurrence counts matching names from zero, so occurrence 1 picks the second entry with
        /// that name. Names are compared exactly, including case. If the name or that occurrence is
        /// absent, this throws ArgumentException. If a size reaches past the end of the file,
        /// ReadBytes returns a shorter array instead of failing.
        /// </summary>
        public static byte[] ExtractLump(string wadFile, string lumpName, int occurrence = 0)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(wadFile)))
            {
                List<LumpDirectoryEntry> directory = ReadDirectory(reader);
                byte[] returnArray = null;
                foreach (LumpDirectoryEntry lumpInfo in directory)
                {
                    // Because of the && short-circuit, occurrence is decremented only when the
                    // name matches. The test is true on the match where the counter has counted
                    // down to zero.
                    if (lumpInfo.LumpName == lumpName && occurrence-- == 0)
                    {
                        reader.BaseStream.Position = lumpInfo.Offset;
                        returnArray = reader.ReadBytes(lumpInfo.Size);
                        break;
                    }
                }
                if (returnArray == null)
                {
                    throw new ArgumentException("'" + lumpName + "' not found in directory.");
                }
                return returnArray;
            }
        }

        /// <summary>
        /// Example: lump "MAP01" with occurrence 2 is written as MAP01.2.bin in the WAD's folder,
        /// replacing any file of that name.
        /// </summary>
        public static void ExtractLumpToFile(string wadFile, string lumpName, int occurrence = 0)
        {
            // The file stays in the WAD's folder: characters a file name cannot hold (path separators) become '_'.
            string fileName = string.Join("_", lumpName.Split(Path.GetInvalidFileNameChars())) + (occurrence > 0 ? "." + occurrence : "") + ".bin";
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(wadFile), fileName), ExtractLump(wadFile, lumpName, occurrence));
        }

        /// <summary>
        /// The check is case-sensitive, which works because Create upper-cases names before calling
        /// it. An empty name would pass here, but Create rejects blank names earlier.
        /// </summary>
        private static bool CheckLumpName(string lumpName)
        {
            // Valid characters: ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789[]-_
            const string VALID_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789[]-_";
            foreach (char character in lumpName)
            {
                if (!VALID_CHARS.Contains(character))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Encodes the name as ASCII and pads it with zero bytes to 8, e.g. "LOGO" gives L, O, G, O
        /// and four zeros. Longer names are not cut, so callers must keep the 8-character limit.
        /// </summary>
        private static byte[] SerializeLumpName(string lumpName)
        {
            var bytes = Encoding.ASCII.GetBytes(lumpName).ToList();
            while (bytes.Count < 8)
            {
                bytes.Add(0x00);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Rewinds the stream first, so it works on a reader at any position. Each directory entry
        /// is read as offset, then size, then 8 name bytes, and lumpCount is used as read.
        /// </summary>
        private static List<LumpDirectoryEntry> ReadDirectory(BinaryReader reader)
        {
            // Seek to the beginning of the file.
            reader.BaseStream.Position = 0;

            // Header.
            string buffer = Encoding.ASCII.GetString(reader.ReadBytes(4));
            // Accepts both signatures, although Create only writes PWAD.
            if (buffer != "PWAD" && buffer != "IWAD")
            {
                throw new FormatException("Invalid WAD format.");
            }
            int lumpCount = reader.ReadInt32();
            int directoryOffset = reader.ReadInt32();

            // Directory content.
            reader.BaseStream.Position = directoryOffset;
            List<LumpDirectoryEntry> directory = new List<LumpDirectoryEntry>();
            for (int index = 0; index < lumpCount; index++)
            {
                int lumpOffset = reader.ReadInt32();
                int lumpSize = reader.ReadInt32();
                byte[] lumpNameRaw = reader.ReadBytes(8);
                // Stripping the zero padding makes names match the text given to Create, e.g.
                // "LOGO" followed by four zero bytes reads back as "LOGO".
                string lumpName = Encoding.ASCII.GetString(lumpNameRaw).TrimEnd('\0');
                directory.Add(new LumpDirectoryEntry(lumpOffset, lumpSize, lumpName));
            }

            return directory;
        }

        /// <summary>
        /// Returns 0 when alignment is off. Otherwise it returns the bytes needed to reach the next
        /// multiple of 4, using the low two bits of length. Examples: 5 gives (4 - 1) &amp; 3 = 3,
        /// 7 gives 1, and 8 gives (4 - 0) &amp; 3 = 0.
        /// </summary>
        private static int CalculateNumberPaddingBytes(bool alignTo32Bit, int length)
        {
            if (!alignTo32Bit)
            {
                return 0;
            }

            return (4 - (length & 0x3)) & 0x3;
        }
    }
}
