using System;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Error found while parsing a programming file.
    /// </summary>
    public class ParserException : Exception
    {
        /// <summary>
        /// Create a new instance of the ParserException class.
        /// </summary>
        /// <param name="message">Message</param>
        public ParserException(string message) : base(message)
        {
        }
    }
}
