/*
 * Turns failures into exceptions and decodes a 32-bit status word into readable text. Throw always
 * raises a plain Exception with the source in square brackets ahead of the formatted text.
 * ExplainStatus maps each set bit to a message through GetErrorMessage.
 */
using System;

////////////////////////////////////////////////////////////////////////////////////////////////////
//! \file Error.cs
//!
//! \brief      Error.
////////////////////////////////////////////////////////////////////////////////////////////////////

namespace RENDANOR.MesSyII.Lib
{
    //! \brief      Error.
    public class Error
    {
        //! \brief      Throw exception.
        //! \param[in]  source      Source.
        //! \param[in]  text        Text.
        //! \param[in]  arguments   Arguments.
        public static void Throw(string source, string text, params object[] arguments)
        {
            // string.Format fills the placeholders, so Throw("X", "id {0}", 5) gives "[X] id 5". A
            // literal brace in text must be doubled.
            throw new Exception("[" + source + "] " + string.Format(text, arguments));
        }

        //! \brief      Explain status.
        //! \param[in]  status      Status to be expanded.
        //! \return     Detailed status.
        public static string ExplainStatus(uint status)
        {
            if (status == 0)
            {
                return "No errors found.";
            }

            string output = string.Empty;

            for (int i = 0; i < 32; i++)
            {
                // For i = 31, 1 << i is negative as an int, but the & with a uint is evaluated as
                // long, so bit 31 still tests as set.
                if ((status & (1 << i)) > 0)
                {
                    output += GetErrorMessage(i) + Environment.NewLine;
                }
            }

            // Messages appear from the lowest bit upward, one per line, and Trim drops the final
            // newline; status 0x11 gives SPITXOVERFLOW, then CANFIFOFULL.
            return output.Trim();
        }

        //! \brief      Get error message.
        //! \param[in]  bit     The bit.
        //! \return     Error message.
        private static string GetErrorMessage(int bit)
        {
            switch (bit)
            {
                case 0: return "SPITXOVERFLOW";
                case 1: return "SPIRXOVERFLOW";
                case 2: return "COMMANDTXOVERFLOW";
                case 3: return "LOGOVERFLOW";
                case 4: return "CANFIFOFULL";
                case 5: return "SERIALFIFOFULL";
                case 7: return "GENERICFIFOFULL ";
                case 8: return "SPITXBUSY";
                case 9: return "COMMUNICATION";
                case 16: return "CANNY HARDWARE ID";
                case 17: return "CANNY PHY SETTINGS FAILED";
                case 18: return "CANNY NETWORKSETTINGS";
                case 24: return "CANCONTROLLERINDEX";
                case 25: return "SERIALINDEX";
                case 31: return "ASSERTFAILED";
                // Bits without a case, such as 6 or 10 to 15, get this placeholder.
                default: return "---- NOT DEFINED ----";
            }
        }
    }
}
