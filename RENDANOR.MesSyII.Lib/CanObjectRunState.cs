using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// CAN object to enable or disable.
    /// </summary>
    public class CanObjectRunState
    {
        #region Properties

        /// <summary>
        /// CAN controller.
        /// </summary>
        public CanController Controller;

        /// <summary>
        /// Selects which object to enable or disable.
        /// </summary>
        public byte Index;

        /// <summary>
        /// Reset object with default values.
        /// </summary>
        public bool ResetValues;

        /// <summary>
        /// Enable or disable the handling of the object.
        /// </summary>
        public bool Enable;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public CanObjectRunState()
        {
            Controller = CanController.Can1External;
        }

        /// <summary>
        /// Create event object.
        /// </summary>
        /// <param name="controller">CAN controller.</param>
        /// <param name="index">Selects which object to enable or disable.</param>
        /// <param name="resetValues">Reset object with default values.</param>
        /// <param name="enable">Enable or disable the handling of the object.</param>
        public CanObjectRunState(CanController controller, byte index, bool resetValues, bool enable)
        {
            Controller = controller;
            Index = index;
            ResetValues = resetValues;
            Enable = enable;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Serialize method.
        /// </summary>
        /// <param name="state">CAN object state object.</param>
        /// <returns>Data in byte format.</returns>
        public static byte[] Serialize(CanObjectRunState state)
        {
            // The option flags share one byte: bit 6 resets values, bit 5 enables, and bit 4 is
            // set only for Can2Onboard. Any other controller leaves bit 4 clear. For example,
            // reset and enable on Can2Onboard give 0x70.
            byte options = 0;

            if (state.ResetValues)
                options |= 1 << 6;
            if (state.Enable)
                options |= 1 << 5;
            if (state.Controller == CanController.Can2Onboard)
                options |= 1 << 4;

            // The output is always two bytes, the index followed by the options. The index is
            // passed through unchecked. The state must not be null, because its fields are read
            // directly.
            return new List<byte>(new[] { state.Index, options }).ToArray();
        }

        #endregion
    }
}
