/*
 * Selects which result to fetch; defaults are XML output on, Can1External and the IsoTp result,
 * with GetResultEol off.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class GetResult
    {
        public bool WriteXml;
        public CanController Controller;
        public byte ObjectIndex;
        public bool GetResultIsoTp;
        public bool GetResultEol;

        public GetResult()
        {
            this.WriteXml = true;
            this.Controller = CanController.Can1External;
            this.GetResultIsoTp = true;
        }
    }
}
