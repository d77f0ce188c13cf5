using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Serial object to enable or disable.
    /// </summary>
    public class SerialObjectRunState
    {
        #region Properties

        /// <summary>
        /// Serial controller.
        /// </summary>
        public SerialController SerialController;

        /// <summary>
        /// Selects which object to enable or disable.
        /// </summary>
        public byte Index;

        /// <summary>
        /// Enable or disable the handling of the object.
        /// </summary>
        public bool Enable;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public SerialObjectRunState()
        {
            SerialController = SerialController.Serial1;
        }

        /// <summary>
        /// Create event object.
        /// </summary>
        /// <param name="serialController">Serial controller.</param>
        /// <param name="index">Select which object to run.</param>
        /// <param name="enable">Enable or disable the handling of the object.</param>
        public SerialObjectRunState(SerialController serialController, byte index, bool enable)
        {
            SerialController = serialController;
            Index = index;
            Enable = enable;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Serialize operation.
        /// </summary>
        /// <param name="state">Object to serialize.</param>
        /// <returns>Serialized serial port object.</returns>
        public static byte[] Serialize(SerialObjectRunState state)
        {
            // The options byte starts with the controller number in the high nibble, for example
            // 0x20 for Serial2.
            byte options = SerialBase.GetControllerIndex(state.SerialController);

            // Bit 0 carries the enable flag, so Serial2 enabled gives 0x21. The controller nibble
            // is never touched by this flag.
            if (state.Enable)
                options |= 1 << 0;

            // The output is always two bytes, the index followed by the options. Index is sent as
            // given and is not merged with the controller nibble here.
            return new List<byte>(new[] { state.Index, options }).ToArray();
        }

        #endregion
    }
}
