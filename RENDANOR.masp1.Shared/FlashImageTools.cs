using RENDANOR.masp1.Shared.Base;
using System.Text;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Flash image header, laid out like the BOOTIMG header of BootImgWriter:
    /// "TINYIMG" | u8 header version (0x10, 0x11 with module id) | 3 reserved | u8 operations
    /// | u32 start address | 4 ASCII characters module id (header version 0x11) | u32 checksum | payload
    /// </summary>
    public class FlashImageTools
    {
        public const int HeaderLength = 24;

        /// <summary>
        /// information is always a new object. An image that is null, shorter than 24 bytes, lacks
        /// "TINYIMG" or has another header version leaves it at its defaults.
        /// </summary>
        public static void ReadModuleInformation(byte[] image, out FlashImageInformation information)
        {
            information = new FlashImageInformation();
            if (image == null || image.Length < HeaderLength || Encoding.ASCII.GetString(image, 0, 7) != "TINYIMG")
            {
                return;
            }
            byte headerVersion = image[7];
            if (headerVersion != 0x10 && headerVersion != 0x11)
            {
                return;
            }
            information.ImageType = FlashImageType.TinyImg;
            // The high nibble holds the major version and the low nibble the minor: 0x11 gives
            // 1.1.
            information.ImageVersionMajor = headerVersion >> 4;
            information.ImageVersionMinor = headerVersion & 0x0F;
            if (headerVersion == 0x11)
            {
                // Offset 16 = 7 signature + 1 version + 3 reserved + 1 operations + 4 start
                // address.
                information.ModuleId = Encoding.ASCII.GetString(image, 16, 4);
            }
        }
    }
}
