/*
 * Static helpers that turn text into numbers and return false instead of throwing. The integer
 * methods treat any text containing "0x" as hexadecimal once every "0x" is removed; other text
 * gets default decimal parsing. The decimal and double methods first reject any character other
 * than digits, '-' and the current culture's decimal separator, then parse with the current
 * culture.
 */
using System;
using System.Globalization;
using System.Linq;

namespace RENDANOR.masp1.Shared
{
    public class TextParser
    {
        /// <summary>
        /// Example: "0xFF" becomes "FF" and parses to 255, and "255" parses directly. "0x1FF" fails
        /// because 511 does not fit in a byte. ToUshort, ToInt and ToUint follow the same pattern.
        /// </summary>
        public static bool ToByte(string text, out byte value)
        {
            // The test is case-sensitive, so "0X10" is not seen as hex; it goes to decimal parsing
            // and fails.
            if (text.Contains("0x"))
            {
                text = text.Replace("0x", string.Empty);
                return byte.TryParse(text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value);
            }
            return byte.TryParse(text, out value);
        }

        public static bool ToUshort(string text, out ushort value)
        {
            if (text.Contains("0x"))
            {
                text = text.Replace("0x", string.Empty);
                return ushort.TryParse(text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value);
            }
            return ushort.TryParse(text, out value);
        }

        /// <summary>
        /// With HexNumber, eight hex digits are read as a two's-complement bit pattern, so
        /// "0xFFFFFFFF" gives -1 rather than failing.
        /// </summary>
        public static bool ToInt(string text, out int value)
        {
            if (text.Contains("0x"))
            {
                text = text.Replace("0x", string.Empty);
                return int.TryParse(text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value);
            }
            return int.TryParse(text, out value);
        }

        public static bool ToUint(string text, out uint value)
        {
            if (text.Contains("0x"))
            {
                text = text.Replace("0x", string.Empty);
                return uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value);
            }
            return uint.TryParse(text, out value);
        }

        /// <summary>
        /// The filter runs before parsing, so '+', inner spaces, exponents and group separators all
        /// fail even though NumberStyles.Any would accept them. With '.' as the separator, "-1.5"
        /// passes and "1,000" returns false. Empty or all-space text passes the filter, then fails
        /// in TryParse and leaves value at 0.
        /// </summary>
        public static bool ToDecimal(string text, out decimal value)
        {
            value = 0.0m;
            text = text.Trim();

            //Allowed characters: all the digits, -, current culture number decimal separator.
            string allowedChars = "-0123456789" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            foreach (char c in text)
            {
                if (! allowedChars.Contains(c))
                {
                    return false;
                }
            }

            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Uses the same filter as ToDecimal, so "1e3", "NaN" and "Infinity" are rejected before
        /// double.TryParse sees them.
        /// </summary>
        public static bool ToDouble(string text, out double value)
        {
            value = 0.0;
            text = text.Trim();

            //Allowed characters: all the digits, -, current culture number decimal separator.
            string allowedChars = "-0123456789" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            foreach (char c in text)
            {
                if (!allowedChars.Contains(c))
                {
                    return false;
                }
            }

            return double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
        }
    }
}
