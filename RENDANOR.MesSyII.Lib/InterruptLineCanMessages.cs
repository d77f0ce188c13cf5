namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Interrupt line CAN message object.
    /// </summary>
    public class InterruptLineCanMessages
    {
        #region Properties

        /// <summary>
        /// CAN controller.
        /// </summary>
        public CanController Controller;

        /// <summary>
        /// Enable or disable functionality.
        /// </summary>
        public bool IsEnabled;

        /// <summary>
        /// Use extended ID.
        /// </summary>
        public bool IsExtendedId;

        /// <summary>
        /// CAN ID.
        /// </summary>
        public uint Id;

        /// <summary>
        /// Number of messages to match until interrupt line drives low.
        /// </summary>
        public ushort NumberMessages;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public InterruptLineCanMessages()
        {
        }

        /// <summary>
        /// Create event object.
        /// </summary>
        /// <param name="canController">CAN controller.</param>
        /// <param name="isEnabled">Enable or disable functionality.</param>
        /// <param name="isExtendedId">Use extended ID.</param>
        /// <param name="id">CAN ID.</param>
        /// <param name="numberMessages">Number of messages to match until interrupt line drives low.</param>
        public InterruptLineCanMessages(CanController canController, bool isEnabled, bool isExtendedId, uint id, ushort numberMessages)
        {
            // Values are stored as given. Nothing here checks that Id fits the 11-bit or 29-bit
            // range selected by IsExtendedId, or that NumberMessages is above zero. The
            // parameterless constructor leaves every field at its type default, including
            // IsEnabled as false.
            Controller = canController;
            IsEnabled = isEnabled;
            IsExtendedId = isExtendedId;
            Id = id;
            NumberMessages = numberMessages;
        }

        #endregion
    }
}
