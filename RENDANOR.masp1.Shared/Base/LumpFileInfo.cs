/*
 * Input for one lump when Wad.Create writes a file: the name already padded to 8 bytes, the source
 * file path, and its length in bytes.
 */
namespace RENDANOR.masp1.Shared.Base
{
    internal class LumpFileInfo
    {
        public byte[] LumpNameSerialized;
        public string File;
        public int Size;

        public LumpFileInfo(byte[] lumpNameSerialized, string file, int size)
        {
            LumpNameSerialized = lumpNameSerialized;
            File = file;
            Size = size;
        }
    }
}
