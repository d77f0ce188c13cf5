namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Log event.
    /// </summary>
    public class Log
    {
        #region Properties

        /// <summary>
        /// Timestamp.
        /// </summary>
        public uint TimeStamp;

        /// <summary>
        /// Bit index.
        /// </summary>
        public byte Bit;

        /// <summary>
        /// Event text.
        /// </summary>
        public string StatusText;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public Log()
        {
        }

        /// <summary>
        /// Create a log object.
        /// </summary>
        /// <param name="timeStamp">Timestamp of the event.</param>
        /// <param name="bit">Event bit.</param>
        /// <param name="statusText">Description of the event.</param>
        public Log(uint timeStamp, byte bit, string statusText)
        {
            // Fields are copied without checks. StatusText may be null, and TimeStamp and Bit are
            // kept as raw values with no unit or range applied here.
            TimeStamp = timeStamp;
            Bit = bit;
            StatusText = statusText;
        }

        #endregion
    }
}
