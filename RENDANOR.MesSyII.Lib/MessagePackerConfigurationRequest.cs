/*
 * Holds an enable flag and a byte identifier, which default to false and zero.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class MessagePackerConfigurationRequest
    {
        public bool Enable;
        public byte ExtensionIdentifier;

        public MessagePackerConfigurationRequest()
        {
        }
    }
}
