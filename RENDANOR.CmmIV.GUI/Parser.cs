/*
 * Checks that text holds only digits and the current culture's decimal separator, and warns the
 * user at the first bad character.
 */
using System.Globalization;
using System.Linq;

namespace RENDANOR.CmmIV.GUI
{
    class Parser
    {
        public static bool CheckInputForTryParse(string text)
        {
            // No sign or group separator is allowed, so "-1" fails; an empty string passes.
            string allowedChars = "0123456789" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            foreach (char character in text)
            {
                if (!allowedChars.Contains(character))
                {
                    Message.ShowWarning("Text parser", "Input contains invalid character, maybe wrong decimal separator has been used.");
                    return false;
                }
            }
            return true;
        }
    }
}
