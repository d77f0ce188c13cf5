/*
 * Holds a bitrate and a sample point; the parameterless constructor leaves both at zero.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class CanFdTimingResult
    {
        public uint Bitrate;
        public double SamplePoint;

        public CanFdTimingResult()
        {
        }

        public CanFdTimingResult(uint bitrate, double samplePoint)
        {
            Bitrate = bitrate;
            SamplePoint = samplePoint;
        }
    }
}
