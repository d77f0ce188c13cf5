namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// CAN header of a SSV telegram.
    /// </summary>
    public class SsvHeader
    {
        #region Properties

        /// <summary>
        /// Extended ID used.
        /// </summary>
        public bool IsExtendedId;

        /// <summary>
        /// CAN ID to detect.
        /// </summary>
        public uint RxId;

        /// <summary>
        /// CAN controller to use.
        /// </summary>
        public CanController Controller;

        #endregion

        #region Constructors

        /// <summary>
        /// Create SsvHeader object.
        /// </summary>
        public SsvHeader()
        {
        }

        /// <summary>
        /// Create and fill SsvHeader object.
        /// </summary>
        /// <param name="isExtendedId">Use CAN extended addressing (29 bit).</param>
        /// <param name="rxId">CAN ID or CAN ID range.</param>
        /// <param name="controller">Select CAN controller to use for detection.</param>
        public SsvHeader(bool isExtendedId, uint rxId, CanController controller)
        {
            // RxId may hold a single ID or an ID range. Its width is not checked against
            // IsExtendedId. The parameterless constructor leaves all three fields at their type
            // defaults.
            IsExtendedId = isExtendedId;
            RxId = rxId;
            Controller = controller;
        }

        #endregion
    }
}
