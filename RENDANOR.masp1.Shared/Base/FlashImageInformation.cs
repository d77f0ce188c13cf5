/*
 * Holds what is known about a flash image: its type, image version, module id and application
 * version. The constructor sets every number to -1, the text to empty and the type to Unknown, so
 * any field never filled in afterwards still reads as one of those values.
 */
namespace RENDANOR.masp1.Shared.Base
{
    public enum FlashImageType
    {
        Unknown,
        TinyImg
    }

    public class FlashImageInformation
    {
        public FlashImageType ImageType;
        public int ImageVersionMajor;
        public int ImageVersionMinor;
        public string ModuleId;
        public int ApplicationVersionMajor;
        public int ApplicationVersionMinor;

        public FlashImageInformation()
        {
            ImageType = FlashImageType.Unknown;
            ImageVersionMajor = -1;
            ImageVersionMinor = -1;
            ModuleId = string.Empty;
            ApplicationVersionMajor = -1;
            ApplicationVersionMinor = -1;
        }
    }
}
