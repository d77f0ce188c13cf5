/*
 * One directory entry as read back by Wad.ReadDirectory: where the lump's bytes start, how many
 * bytes it has, and its name.
 */
namespace RENDANOR.masp1.Shared.Base
{
    internal class LumpDirectoryEntry
    {
        public int Offset;
        public int Size;
        public string LumpName;

        public LumpDirectoryEntry(int offset, int size, string lumpName)
        {
            Offset = offset;
            Size = size;
            LumpName = lumpName;
        }
    }
}
