/*
 * Holds one flag, ClearErrors, which is set by default.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SystemInformationRequest
    {
        public bool ClearErrors;

        public SystemInformationRequest() { this.ClearErrors = true; }
    }
}
