/*
 * Formats MAC and IPv4 byte arrays as text and parses CAN identifiers and dotted IPv4 addresses
 * from user text. Numbers are always read with the invariant culture, so results do not depend on
 * the machine's locale.
 */
using System;
using System.Globalization;
using System.Linq;

namespace RENDANOR.CmmIV.Shared.Commands
{
    public class CommandTools
    {
        public static string BuildMacString(byte[] mac)
        {
            // Each byte becomes two uppercase hex digits, so {0x00, 0x0A} gives "00:0A".
            return string.Join(":", mac.Select(b => b.ToString("X2")));
        }

        public static string BuildIpString(byte[] ip)
        {
            return string.Join(".", ip.Select(b => b.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>CAN identifier, hexadecimal with "0x" or decimal.</summary>
        public static int ParseCanId(string text)
        {
            text = text.Trim();
            // Example: " 0x7E8" is trimmed, loses its prefix and is read as hex, giving 2024. The
            // text "2024" without a prefix gives the same value.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return int.Parse(text, CultureInfo.InvariantCulture);
        }

        public static byte[] ParseIpAddress(string text)
        {
            string[] parts = text.Trim().Split('.');
            if (parts.Length != 4)
            {
                throw new FormatException(string.Format("'{0}' is no IPv4 address.", text));
            }
            // Each part must parse as 0 to 255, or byte.Parse throws.
            return parts.Select(p => byte.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
