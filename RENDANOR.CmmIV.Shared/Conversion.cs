/*
 * Decodes five-byte sample records into a current, a voltage drop, a range and flags, and converts
 * a packed raw current value with the same formula. The current scales the 16-bit ADC reading by
 * 3.3/65535, divides it by a per-range table entry chosen by hardware revision, and then applies
 * that range's calibration gain and offset.
 */
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.masp1.Shared;
using System;

namespace RENDANOR.CmmIV.Shared
{
    public class Conversion
    {

        public static void ProcessRecords(int hardwareRevision, byte[] data, double[] gains, double[] offsets,
            out double[] currents, out double[] voltageDrops, out byte[] ranges, out byte[] flags)
        {
            // Trailing bytes that do not fill a whole record are ignored.
            int samples = data.Length / Cmm4Binary.BytesPerSample;
            currents = new double[samples];
            voltageDrops = new double[samples];
            ranges = new byte[samples];
            flags = new byte[samples];

            for (int i = 0; i < samples; i++)
            {
                var record = ProcessRecord(hardwareRevision, data, Cmm4Binary.BytesPerSample * i, gains, offsets);
                currents[i] = record.Current;
                voltageDrops[i] = record.VoltageDrop;
                ranges[i] = record.Range;
                flags[i] = record.Flags;
            }
        }

        public static double CalculateCurrent(StreamingInformation streamingInformation, int rawCurrentInt32)
        {
            // Bits 16–19 carry the range and the low 16 bits the ADC value; e.g. 0x0003_8000 gives
            // range 3 and ADC 32768.
            int range = (rawCurrentInt32 >> 16) & 0x0F;
            int adc = rawCurrentInt32 & 0x0000_FFFF;
            return CalculateCurrent(streamingInformation.HardwareRevision, range, adc, streamingInformation.Gains, streamingInformation.Offsets);
        }

        private static readonly double[,] GainCurrent = new double[,]
        {
            { 19960, 1996, 199.60000000000002, 20, 2, 0.2, 0.01725 },
            { 19960, 1996, 199.60000000000002, 20, 2, 0.2, 0.017   }
        };

        private static Record ProcessRecord(int hardwareRevision, byte[] buffer, int index, double[] gains, double[] offsets)
        {
            // The high nibble is kept in place as flags (0x00–0xF0); a range of 7–15 indexes past
            // the seven-entry rows and throws IndexOutOfRangeException.
            int flags   = (buffer[index + 0] & 0xF0);
            int range   = (buffer[index + 0] & 0x0F);
            // Both ADC values are big-endian 16-bit numbers built from two bytes each.
            ushort adcCurrent   = (ushort)((buffer[index + 1] << 8) | buffer[index + 2]);
            ushort adcVoltages  = (ushort)((buffer[index + 3] << 8) | buffer[index + 4]);

            double current      = CalculateCurrent(hardwareRevision, range, adcCurrent, gains, offsets);
            double voltageDrop  = CalculateVoltageDrop(adcVoltages);
            return new Record((byte)flags, (byte)range, adcCurrent, adcVoltages, current, voltageDrop);
        }

        private static double CalculateCurrent(int hardwareRevision, int range, int adc, double[] gains, double[] offsets)
        {
            // Revision 1 uses the first row and every other revision the second. Example: revision
            // 1, range 3, ADC 65535, gain 1 and offset 0 give 3.3 / 20 = 0.165.
            int index = hardwareRevision == 1 ? 0 : 1;
            return adc / 65535.0 * 3.3 / GainCurrent[index, range] * gains[range] + offsets[range];
        }

        private static double CalculateVoltageDrop(int adc)
        {
            // A full-scale reading of 65535 gives 3.3 / 13.5, about 0.244.
            return adc / 65535.0 * 3.3 / 13.5;
        }
    }
}
