using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// CAN message manipulation object.
    /// </summary>
    public class CanMessageManipulation
    {
        #region Properties

        /// <summary>
        /// Select which operation to process.
        /// </summary>
        public CanMessageManipulationMode Mode;

        /// <summary>
        /// Object index.
        /// </summary>
        public byte ObjectIndex;

        /// <summary>
        /// Object index of a related residual bus simulation.
        /// </summary>
        public byte ObjectIndexResidualBus;

        /// <summary>
        /// Select which CAN controller to run the residual bus simulation.
        /// </summary>
        public CanController Controller;

        /// <summary>
        /// Length of the counter or checksum field.
        /// </summary>
        public byte FieldLength;

        /// <summary>
        /// Start byte index of the counter or checksum field.
        /// </summary>
        public byte StartByte;

        /// <summary>
        /// Start bit index of the counter or checksum field (only used for counter operation).
        /// </summary>
        public byte StartBit;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public CanMessageManipulation()
        {
        }

        /// <summary>
        /// Create and configure counter manipulation object.
        /// </summary>
        /// <param name="objectIndex">Object index of this rolling counter.</param>
        /// <param name="objectIndexResidualBus">Object index of a related residual bus simulation.</param>
        /// <param name="controller">Select which CAN controller to run the residual bus simulation.</param>
        /// <param name="counterLength">Length of the counter field.</param>
        /// <param name="startByte">Start byte index of the counter field.</param>
        /// <param name="startBit">Start bit index of the counter field.</param>
        public CanMessageManipulation(byte objectIndex, byte objectIndexResidualBus, CanController controller,
            byte counterLength, byte startByte, byte startBit)
        {
            // The counter layout sends StartBit, so this constructor sets it along with
            // FieldLength and StartByte.
            Mode = CanMessageManipulationMode.Counter;
            ObjectIndex = objectIndex;
            ObjectIndexResidualBus = objectIndexResidualBus;
            Controller = controller;
            FieldLength = counterLength;
            StartByte = startByte;
            StartBit = startBit;
        }

        /// <summary>
        /// Create and configure CRC calculation object.
        /// </summary>
        /// <param name="objectIndex">Object index of this rolling counter.</param>
        /// <param name="objectIndexResidualBus">Object index of a related residual bus simulation.</param>
        /// <param name="controller">Select which CAN controller to run the residual bus simulation.</param>
        /// <param name="crcLength">Length of the CRC field.</param>
        /// <param name="startByte">Start byte index of the CRC field.</param>
        public CanMessageManipulation(byte objectIndex, byte objectIndexResidualBus, CanController controller,
            byte crcLength, byte startByte)
        {
            // StartBit keeps its default because the CRC layout never sends it.
            Mode = CanMessageManipulationMode.Crc;
            ObjectIndex = objectIndex;
            ObjectIndexResidualBus = objectIndexResidualBus;
            Controller = controller;
            FieldLength = crcLength;
            StartByte = startByte;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create serialized byte array ready to send to MesSy II.
        /// </summary>
        /// <param name="manipulationObject">CAN message manipulation object.</param>
        /// <returns>Message manipulation data in byte format.</returns>
        public static byte[] Serialize(CanMessageManipulation manipulationObject)
        {
            // The record is 13 bytes in both modes: object index, residual bus index, options,
            // mode character, field length, start byte, then one byte that is StartBit for a
            // counter and zero for CRC, then six zero bytes.
            var data = new List<byte>();
            byte options = 1; // Run in any case

            // Bit 0 is always set; bit 4 is added only for Can2Onboard.
            if (manipulationObject.Controller == CanController.Can2Onboard)
                options |= 1 << 4;

            data.Add(manipulationObject.ObjectIndex);
            data.Add(manipulationObject.ObjectIndexResidualBus);
            data.Add(options);

            // Any Mode other than Counter is serialized with the CRC layout.
            if (manipulationObject.Mode==CanMessageManipulationMode.Counter)
            {
                // Upper-case 'C' selects counter and lower-case 'c' selects CRC, so the case of
                // the character carries the mode.
                data.Add((byte)'C');
                data.Add(manipulationObject.FieldLength);
                data.Add(manipulationObject.StartByte);
                data.Add(manipulationObject.StartBit);
                data.Add((byte)0);
                data.Add((byte)0);
                data.AddRange(new byte[] { 0, 0, 0, 0 });
            }
            else
            {
                data.Add((byte)'c');
                data.Add(manipulationObject.FieldLength);
                data.Add(manipulationObject.StartByte);
                data.Add((byte)0);
                data.Add((byte)0);
                data.Add((byte)0);
                data.AddRange(new byte[] { 0, 0, 0, 0 });
            }

            return data.ToArray();
        }

        #endregion
    }
}
