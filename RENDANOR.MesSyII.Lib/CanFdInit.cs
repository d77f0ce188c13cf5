namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// RAM baudrate object based on FD.
    /// </summary>
    public class CanFdInit
    {
        #region Properties

        /// <summary>
        /// CAN controller.
        /// </summary>
        public CanController Controller;

        /// <summary>
        /// Nominal baudrate.
        /// </summary>
        public CanBaudrateNominal NominalBaudrate;

        /// <summary>
        /// Data baudrate.
        /// </summary>
        public CanBaudrateData DataBaudrate;

        /// <summary>
        /// Termination value.
        /// </summary>
        public TerminationResistorValue Termination;

        /// <summary>
        /// Enable transceiver.
        /// </summary>
        public bool TransceiverState;

        /// <summary>
        /// Force classic CAN mode.
        /// </summary>
        public bool ForceClassicMode;

        #endregion

        #region Constructors

        /// <summary>
        /// Create and init object.
        /// </summary>
        public CanFdInit()
        {
            // Defaults are the first external controller, 1000 kbit/s nominal, 4000 kbit/s data,
            // 120 ohm termination and the transceiver switched on. ForceClassicMode keeps its
            // default of false, so classic mode is not forced unless a caller sets it.
            Controller = CanController.Can1External;
            NominalBaudrate = CanBaudrateNominal.KBit1000;
            DataBaudrate = CanBaudrateData.KBit4000;
            Termination = TerminationResistorValue.Ohm120;
            TransceiverState = true;
        }

        #endregion
    }
}
