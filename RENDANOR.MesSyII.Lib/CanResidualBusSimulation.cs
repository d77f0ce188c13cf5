using System.Collections.Generic;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// CAN residual bus simulation object.
    /// </summary>
    public class CanResidualBusSimulation
    {
        #region Properties

        /// <summary>
        /// Object index.
        /// </summary>
        public byte ObjectIndex;

        /// <summary>
        /// Cycle time in milliseconds.
        /// </summary>
        public uint CycleTime;

        /// <summary>
        /// Cycle time offset in milliseconds.
        /// </summary>
        public uint Offset;

        /// <summary>
        /// Message to transmit cyclically.
        /// </summary>
        public CanFdMessage Message;

        #endregion

        #region Constructors

        /// <summary>
        /// Create and initialize object.
        /// </summary>
        public CanResidualBusSimulation()
        {
            // The defaults give a 1000 ms cycle with no offset and a 64-byte zeroed FD message on
            // Can1External, so Message is never null after this constructor.
            ObjectIndex = 0;
            CycleTime = 1000;
            Offset = 0;
            Message = new CanFdMessage(CanController.Can1External, true, true, true, 0x123456, new byte[64]);
        }

        /// <summary>
        /// Create object.
        /// </summary>
        /// <param name="objectIndex">Object index.</param>
        /// <param name="cycleTime">Cycle time in milliseconds.</param>
        /// <param name="offset">Cycle time offset in milliseconds.</param>
        /// <param name="message">Message to transmit cyclically.</param>
        public CanResidualBusSimulation(byte objectIndex, uint cycleTime, uint offset, CanFdMessage message)
        {
            ObjectIndex = objectIndex;
            CycleTime = cycleTime;
            Offset = offset;
            Message = message;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Serialize object.
        /// </summary>
        /// <param name="simulationObject">CAN residual bus simulation object.</param>
        /// <returns>CAN residual bus simulation data in byte format.</returns>
        public static byte[] Serialize(CanResidualBusSimulation simulationObject)
        {
            // Record: object index, then cycle time and offset as big-endian 32-bit values (9
            // bytes in all), then the serialized message.
            var data = new List<byte>(new[] { simulationObject.ObjectIndex });
            data.AddRange(BigEndianBitConverter.GetBytes(simulationObject.CycleTime));
            data.AddRange(BigEndianBitConverter.GetBytes(simulationObject.Offset));
            data.AddRange(CanFdMessage.Serialize(simulationObject.Message));

            return data.ToArray();
        }

        #endregion
    }
}
