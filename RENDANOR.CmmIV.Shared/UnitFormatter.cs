/*
 * Formats a value with a micro, milli or no prefix, rounded to three decimals in the current
 * culture.
 */
using System;

namespace RENDANOR.CmmIV.Shared
{
    public class UnitFormatter
    {

        public static string Format(double value, string unit)
        {
            // Every value below 0.01, zero and negatives included, gets µ; e.g. 0.005 gives "5000
            // µ" plus the unit.
            if (value < 0.01)
            {
                return string.Format("{0} µ{1}", Math.Round(1e6 * value, 3),  unit);
            }
            if(value < 1.0)
            {
                return string.Format("{0} m{1}", Math.Round(1e3 * value, 3), unit);
            }
            return string.Format("{0} {1}", Math.Round(value, 3), unit);
        }

    }
}
