using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// CAN repeater object.
    /// </summary>
    public class CanRepeater
    {
        #region Fields

        private const string Source = "CanRepeater";

        #endregion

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
        /// Extended ID used or detected.
        /// </summary>
        public bool IsExtendedIdRx;

        /// <summary>
        /// Extended ID used for transmission.
        /// </summary>
        public bool IsExtendedIdEcho;

        /// <summary>
        /// CAN ID to detect.
        /// </summary>
        public uint IdRx;

        /// <summary>
        /// CAN ID used for transmission.
        /// </summary>
        public uint IdEcho;

        /// <summary>
        /// Request a FD frame.
        /// </summary>
        public bool FdMode;

        /// <summary>
        /// Request Bitrate switch.
        /// </summary>
        public bool Brs;

        /// <summary>
        /// AND bit operation.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] Mask;

        /// <summary>
        /// Expected data byte sequence.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] ExpectedData;

        /// <summary>
        /// Data echo.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] Echo;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public CanRepeater()
        {
        }

        /// <summary>
        /// Create repeating message object.
        /// </summary>
        /// <param name="objectIndex">Object index.</param>
        /// <param name="controller">CAN controller.</param>
        /// <param name="isExtendedIdRx">Extended ID used or detected.</param>
        /// <param name="isExtendedIdEcho">Extended ID used for transmission.</param>
        /// <param name="idRx">CAN ID to detect.</param>
        /// <param name="idEcho">CAN ID for transmission.</param>
        /// <param name="mask">And mask.</param>
        /// <param name="expectedData">Detection pattern.</param>
        /// <param name="echo">Transmission data.</param>
        public CanRepeater(byte objectIndex, CanController controller,
            bool isExtendedIdRx, bool isExtendedIdEcho, uint idRx, uint idEcho,
            byte[] mask, byte[] expectedData, byte[] echo)
        {
            ObjectIndex = objectIndex;
            Controller = controller;
            IsExtendedIdRx = isExtendedIdRx;
            IsExtendedIdEcho = isExtendedIdEcho;
            IdRx = idRx;
            // This overload always builds a classic frame: FdMode and Brs are cleared whatever the
            // data lengths are.
            FdMode = false;
            Brs = false;
            IdEcho = idEcho;
            Mask = mask;
            ExpectedData = expectedData;
            Echo = echo;
        }

        /// <summary>
        /// Create repeating message object.
        /// </summary>
        /// <param name="objectIndex">Object index.</param>
        /// <param name="controller">CAN controller.</param>
        /// <param name="isExtendedIdRx">Extended ID used or detected.</param>
        /// <param name="isExtendedIdEcho">Extended ID used for transmission.</param>
        /// <param name="idRx">CAN ID to detect.</param>
        /// <param name="fdMode">Select FD mode.</param>
        /// <param name="brs">Select BRS mode.</param>
        /// <param name="idEcho">CAN ID for transmission.</param>
        /// <param name="mask">And mask.</param>
        /// <param name="expectedData">Detection pattern.</param>
        /// <param name="echo">Transmission data.</param>
        public CanRepeater(byte objectIndex, CanController controller,
            bool isExtendedIdRx, bool isExtendedIdEcho, uint idRx, bool fdMode,
            bool brs, uint idEcho, byte[] mask, byte[] expectedData, byte[] echo)
        {
            ObjectIndex = objectIndex;
            Controller = controller;
            IsExtendedIdRx = isExtendedIdRx;
            IsExtendedIdEcho = isExtendedIdEcho;
            IdRx = idRx;
            FdMode = fdMode;
            Brs = brs;
            IdEcho = idEcho;
            Mask = mask;
            ExpectedData = expectedData;
            Echo = echo;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create serialized byte array ready to send to MesSy II.
        /// </summary>
        /// <param name="repeaterObject">CAN repeating message object.</param>
        /// <returns>Byte serialized repeating message data.</returns>
        public static byte[] Serialize(CanRepeater repeaterObject)
        {
            // DlcToBytes maps a DLC to its byte count, so the index of a matching entry is the DLC
            // to send.
            var allowedDataLengths = CanFdMessage.DlcToBytes;
            var maskLength = repeaterObject.Mask.Length;
            var expectedDataLength = repeaterObject.ExpectedData.Length;
            var echoLength = repeaterObject.Echo.Length;

            // Without FdMode, each of mask, compare data and echo is capped at 8 bytes; with it,
            // at 64. All three arrays must be non-null, since their lengths are read first.
            if (!repeaterObject.FdMode)
                if ((maskLength > 8) || (expectedDataLength > 8) || (echoLength > 8))
                    Error.Throw(Source, "FD mode must be enabled to send more than 8 data bytes within one frame.");
            if (repeaterObject.FdMode)
                if ((maskLength > 64) || (expectedDataLength > 64) || (echoLength > 64))
                    Error.Throw(Source, "Length limited to 64 bytes.");
            // Mask and compare data must have equal length; the echo length may differ.
            if (maskLength != expectedDataLength)
                Error.Throw(Source, "Length of AND mask and compare data must match.");

            var dlcExpectedData = -1;
            var dlcEcho = -1;

            // Only exact table entries are accepted. A length that falls between two valid sizes
            // is rejected rather than padded up to the next one.
            for (var i = 0; i < allowedDataLengths.Length; i++)
            {
                if (allowedDataLengths[i] == expectedDataLength)
                {
                    dlcExpectedData = i;
                    break;
                }
            }
            for (var i = 0; i < allowedDataLengths.Length; i++)
            {
                if (allowedDataLengths[i] == echoLength)
                {
                    dlcEcho = i;
                    break;
                }
            }

            if ((dlcExpectedData < 0) || (dlcEcho < 0))
                Error.Throw(Source, "Unable to match user data length with correct DLC.");

            var data = new List<byte>();
            byte options = 0;
            // Options byte: bit 7 is an extended RX ID, bit 6 an extended echo ID, bit 4 selects
            // Can2Onboard.
            if (repeaterObject.IsExtendedIdRx)
                options |= 1 << 7;
            if (repeaterObject.IsExtendedIdEcho)
                options |= 1 << 6;
            if (repeaterObject.Controller == CanController.Can2Onboard)
                options |= 1 << 4;

            // Both IDs are cut to 29 bits. The echo ID then carries FD in bit 31 and BRS in bit
            // 30; Brs is applied even when FdMode is false.
            uint newId = repeaterObject.IdEcho & 0x1FFFFFFF;
            if (repeaterObject.FdMode)
                newId |= 1u << 31;
            if (repeaterObject.Brs)
                newId |= 1 << 30;

            data.Add(repeaterObject.ObjectIndex);
            data.Add(options);
            // The RX ID goes out masked but without FD or BRS bits.
            data.AddRange(BigEndianBitConverter.GetBytes(repeaterObject.IdRx & 0x1FFFFFFF));
            data.AddRange(BigEndianBitConverter.GetBytes(newId));
            data.Add((byte)dlcExpectedData);
            data.Add((byte)dlcEcho);
            // Each field is padded with zeros to at least 8 bytes, and longer FD fields go out at
            // full length. The record is therefore 12 header bytes plus three times max(8,
            // length): three 3-byte fields give 36 bytes, three 12-byte fields give 48.
            data.AddRange(repeaterObject.Mask);
            for (var i = maskLength; i < 8; i++)
                data.Add(0);
            data.AddRange(repeaterObject.ExpectedData);
            for (var i = expectedDataLength; i < 8; i++)
                data.Add(0);
            data.AddRange(repeaterObject.Echo);
            for (var i = echoLength; i < 8; i++)
                data.Add(0);

            return data.ToArray();
        }

        #endregion
    }
}
