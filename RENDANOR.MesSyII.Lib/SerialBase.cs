using System;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Base object to store translation functions.
    /// </summary>
    public class SerialBase
    {
        #region Fields

        private const string Source = "SerialBase";

        #endregion

        #region Methods

        /// <summary>
        /// Get serial controller number to add to object index. 
        /// </summary>
        /// <param name="controller">Serial controller object.</param>
        /// <returns>Controller index.</returns>
        public static byte GetControllerIndex(SerialController controller)
        {
            byte index = 1;
            switch (controller)
            {
                case SerialController.Serial1:
                    index = 1;
                    break;
                case SerialController.Serial2:
                    index = 2;
                    break;
                case SerialController.Serial3:
                    index = 3;
                    break;
                case SerialController.Serial4:
                    index = 4;
                    break;
                case SerialController.Serial5:
                    index = 5;
                    break;
                default:
                    Error.Throw(Source, "Serial controller index out of range.");
                    break;
            }
            // The controller number moves into the high nibble, so Serial3 gives 3 << 4 = 0x30.
            // The low four bits stay free for the object or table index that callers add with OR.
            return (byte)(index << 4);
        }

        /// <summary>
        /// Get serial controller number to add to object index. 
        /// </summary>
        /// <param name="controller">Serial controller object.</param>
        /// <param name="tableIndex">Object table index.</param>
        /// <returns>Controller index.</returns>
        public static byte GetControllerAndTableIndex(SerialController controller, byte tableIndex)
        {
            // The table index must fit in the low two bits, so 0 to 3 are accepted. Larger values
            // would spill into the controller nibble.
            int maxTableIndex = 3;

            if (tableIndex > maxTableIndex)
                Error.Throw(Source, "Table index is limited to {0}.", maxTableIndex);
            // For example, Serial3 with table index 2 gives 0x30 | 0x02 = 0x32.
            return (byte)(GetControllerIndex(controller) | tableIndex);
        }
        #endregion
    }
}
