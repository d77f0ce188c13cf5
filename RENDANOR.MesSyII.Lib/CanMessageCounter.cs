using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// CAN message counter object.
    /// </summary>
    public class CanMessageCounter
    {
        #region Properties

        /// <summary>
        /// Object index.
        /// </summary>
        public byte ObjectIndex;

        /// <summary>
        /// CAN controller.
        /// </summary>
        public CanController Controller;

        /// <summary>
        /// Use extended ID.
        /// </summary>
        public bool IsExtendedId;

        /// <summary>
        /// CAN ID.
        /// </summary>
        public uint Id;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public CanMessageCounter()
        {
        }

        /// <summary>
        /// Create and initialize counter object.
        /// </summary>
        /// <param name="objectIndex">Counter index.</param>
        /// <param name="canController">Select CAN controller.</param>
        /// <param name="isExtendedId">Extended ID requested.</param>
        /// <param name="id">CAN ID.</param>
        public CanMessageCounter(byte objectIndex, CanController canController, bool isExtendedId,
            uint id)
        {
            ObjectIndex = objectIndex;
            Controller = canController;
            IsExtendedId = isExtendedId;
            Id = id;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Serialize counter object.
        /// </summary>
        /// <param name="counterObject">Counter object to serialize.</param>
        /// <returns>Serialized data in bytes format.</returns>
        public static byte[] Serialize(CanMessageCounter counterObject)
        {
            // Output is the index byte, an option byte, then the ID as a big-endian 32-bit word, 6
            // bytes in total.
            var data = new List<byte>();
            // Option bits 7 (extended ID) and 4 (onboard controller) sit in the same positions as
            // in the CanFdMessage header byte.
            byte options = 0;

            if (counterObject.IsExtendedId)
                options |= (byte)(1 << 7);
            if (counterObject.Controller == CanController.Can2Onboard)
                options |= (byte)(1 << 4);

            data.Add(counterObject.ObjectIndex);
            data.Add(options);
            // The ID is sent as given. Unlike CanFdMessage, it is not masked to 29 bits here.
            data.AddRange(BigEndianBitConverter.GetBytes(counterObject.Id));

            return data.ToArray();
        }

        #endregion
    }
}
