using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Serial scheduler message object.
    /// </summary>
    public class SerialSchedulerMessage
    {
        #region Fields

        private const string Source = "SerialSchedulerMessage";

        #endregion

        #region Properties

        /// <summary>
        /// Add sync.
        /// </summary>
        public bool AddSync;

        /// <summary>
        /// Add checksum.
        /// </summary>
        public bool AddChecksum;

        /// <summary>
        /// Checksum mode.
        /// </summary>
        public LinChecksumMode CrcMode;

        /// <summary>
        /// Add parity.
        /// </summary>
        public bool AddParity;

        /// <summary>
        /// Delay to wait after executing this message.
        /// </summary>
        public ushort Delay;

        /// <summary>
        /// Message identifier.
        /// </summary>
        public byte MessageIdentifier;

        /// <summary>
        /// TX data.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] DataTx;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public SerialSchedulerMessage()
        {
        }

        /// <summary>
        /// Create message object.
        /// </summary>
        /// <param name="addSync">Add sync break and sync bytes.</param>
        /// <param name="addChecksum">Add checksum.</param>
        /// <param name="checksumMode">Select checksum mode.</param>
        /// <param name="addParity">Add parity.</param>
        /// <param name="delay">Delay to wait after executing this message.</param>
        /// <param name="messageIdentifier">Message identifier.</param>
        /// <param name="dataTx">TX data.</param>
        public SerialSchedulerMessage(bool addSync, bool addChecksum, LinChecksumMode checksumMode,
            bool addParity, ushort delay, byte messageIdentifier, byte[] dataTx)
        {
            AddSync = addSync;
            AddChecksum = addChecksum;
            CrcMode = checksumMode;
            AddParity = addParity;
            Delay = delay;
            MessageIdentifier = messageIdentifier;
            DataTx = dataTx;
            // Runs after all fields are set and only with checksum on; with checksum on, a null
            // dataTx fails on Length instead of reaching this message.
            if (addChecksum && dataTx.Length < 1)
                Error.Throw(Source, "Checksum calculation activated, TX data must not be empty.");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create serialized byte array ready to send to MesSy II.
        /// </summary>
        /// <param name="message">Serial scheduler message object.</param>
        /// <returns>Byte serialized message.</returns>
        public static byte[] Serialize(SerialSchedulerMessage message)
        {
            // Option bits: 7 sync, 6 checksum, 5 LIN 2.0 checksum mode, 4 parity; bits 0-3 stay
            // zero. Sync plus checksum gives 0xC0.
            byte options = 0;
            var txLength = message.DataTx.Length;
            var maximumTxLength = 16;

            // The limit is enforced here, not in the constructor, and keeps the length byte below
            // within range.
            if (txLength > maximumTxLength)
                Error.Throw(Source, "TX length is limited to {0}.", maximumTxLength);

            if (message.AddSync)
                options |= 1 << 7;
            if (message.AddChecksum)
                options |= 1 << 6;
            // Bit 5 follows CrcMode even when AddChecksum is false.
            if (message.CrcMode == LinChecksumMode.LinV20)
                options |= 1 << 5;
            if (message.AddParity)
                options |= 1 << 4;

            // Layout: options, delay high byte, delay low byte, data length, identifier, data; 5 +
            // length bytes in total. Delay 1000 with 3 data bytes gives 8 bytes, with 0x03 0xE8
            // after the options byte.
            var data = new List<byte>(new[] { options });
            data.AddRange(BigEndianBitConverter.GetBytes(message.Delay));
            data.Add((byte)txLength);
            data.Add(message.MessageIdentifier);
            data.AddRange(message.DataTx);

            return data.ToArray();
        }

        #endregion
    }
}
