namespace RENDANOR.MultiProgrammer.Lib
{
    using System;

    /// <summary>
    /// This class handles application errors.
    /// </summary>
    public class ErrorHandling
    {
        /// <summary>
        /// Internal function to throw an exception.
        /// </summary>
        /// <param name="text">text in C-syntax as used for String.Format().</param>
        /// <param name="arguments">Formatting arguments.</param>
        public static void Throw(string text, params object[] arguments)
        {
            // This always throws, so callers never continue past it. Literal braces in the text
            // must be doubled for string.Format.
            throw new Exception(string.Format(text, arguments));
        }
    }
}
