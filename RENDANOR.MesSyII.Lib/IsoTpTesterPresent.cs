/*
 * Tester-present settings for a controller and object index; defaults are Can1External, enabled,
 * and a cycle time of 1000.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class IsoTpTesterPresent
    {
        public CanController Controller;
        public byte ObjectIndex;
        public bool Enabled;
        public uint CyleTime;

        public IsoTpTesterPresent()
        {
            Controller = CanController.Can1External;
            Enabled = true;
            CyleTime = 1000;
        }
    }
}
