using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Run ISO-TP request.
    /// </summary>
    public class CanIsoTpRequest
    {
        #region Fields

        private const string Source = "CanIsoTpRequest";

        #endregion

        #region Properties

        /// <summary>
        /// CAN controller on MesSy II.
        /// </summary>
        public CanController Controller;

        /// <summary>
        /// Object index.
        /// </summary>
        public byte ObjectIndex;

        /// <summary>
        /// Enable extended addressing.
        /// </summary>
        public bool ExtendedAddressing;

        /// <summary>
        /// Extended address value.
        /// </summary>
        public byte ExtendedAddress;

        /// <summary>
        /// Enable padding.
        /// </summary>
        public bool Padding;

        /// <summary>
        /// Padding value.
        /// </summary>
        public byte PaddingByte;

        /// <summary>
        /// Do not receive response data.
        /// </summary>
        public bool DoNotReceiveData;

        /// <summary>
        /// Maximum DLC to handle.
        /// </summary>
        public byte MaximumDlc;

        /// <summary>
        /// Extended ID for the message to send.
        /// </summary>
        public bool ExtendedIdTx;

        /// <summary>
        /// Use CAN FD frames in any case.
        /// </summary>
        public bool UseFd;

        /// <summary>
        /// Use bitrate switch.
        /// </summary>
        public bool UseBrs;

        /// <summary>
        /// ID for the message to send.
        /// </summary>
        public uint IdTx;

        /// <summary>
        /// Extended ID for the response.
        /// </summary>
        public bool ExtendedIdRx;

        /// <summary>
        /// ID for the response.
        /// </summary>
        public uint IdRx;

        [XmlElement(DataType = "hexBinary")]
        public byte[] Data;

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor (used for XML serialization).
        /// </summary>
        public CanIsoTpRequest()
        {
            // Controller and ObjectIndex keep their default value 0. MaximumDlc is 9 here but 0xF
            // in the short constructor.
            Padding = true;
            PaddingByte = 0x33;

            MaximumDlc = 9;
            ExtendedIdTx = true;
            UseFd = true;
            UseBrs = true;
            IdTx = 0x1234;
            ExtendedIdRx = true;
            // With the defaults, IdRx is 0x1234 + 1 = 0x1235.
            IdRx = IdTx + 1;
            Data = new byte[4];
        }

        /// <summary>
        /// Create request.
        /// </summary>
        /// <param name="controller">CAN controller on MesSy II.</param>
        /// <param name="objectIndex">Object index.</param>
        /// <param name="extendedIdTx">Extended ID for the message to send.</param>
        /// <param name="idTx">ID for the message to send.</param>
        /// <param name="extendedIdRx">Extended ID for the response.</param>
        /// <param name="idRx">ID for the response.</param>
        /// <param name="data">Data to send.</param>
        public CanIsoTpRequest(CanController controller, byte objectIndex, bool extendedIdTx, uint idTx,
               bool extendedIdRx, uint idRx, byte[] data)
        {
            Controller = controller;
            ObjectIndex = objectIndex;
            ExtendedAddressing = false;
            // ExtendedAddress is sent in every request, even when ExtendedAddressing is off.
            ExtendedAddress = 0xAA;
            Padding = true;
            PaddingByte = 0x33;
            DoNotReceiveData = false;
            // 0xF is the largest value a 4-bit DLC field can hold.
            MaximumDlc = 0xF;
            ExtendedIdTx = extendedIdTx;
            UseFd = true;
            UseBrs = true;
            IdTx = idTx;
            ExtendedIdRx = extendedIdRx;
            IdRx = idRx;
            Data = data;
        }

        /// <summary>
        /// Create request.
        /// </summary>
        /// <param name="controller">CAN controller on MesSy II.</param>
        /// <param name="objectIndex">Object index.</param>
        /// <param name="extendedAddressing">Enable extended addressing.</param>
        /// <param name="extendedAddress">Extended address value.</param>
        /// <param name="padding">Enable padding.</param>
        /// <param name="paddingByte">Padding value.</param>
        /// <param name="doNotReceiveData">Do not receive response data.</param>
        /// <param name="maximumDlc">Maximum DLC to handle.</param>
        /// <param name="extendedIdTx">Extended ID for the message to send.</param>
        /// <param name="useFd">Use CAN FD frames in any case.</param>
        /// <param name="useBrs">Use bitrate switch.</param>
        /// <param name="idTx">ID for the message to send.</param>
        /// <param name="extendedIdRx">Extended ID for the response.</param>
        /// <param name="idRx">ID for the response.</param>
        /// <param name="data">Data to send.</param>
        public CanIsoTpRequest(CanController controller, byte objectIndex, bool extendedAddressing,
               byte extendedAddress, bool padding, byte paddingByte, bool doNotReceiveData, byte maximumDlc,
               bool extendedIdTx, bool useFd, bool useBrs, uint idTx,
               bool extendedIdRx, uint idRx, byte[] data)
        {
            Controller = controller;
            ObjectIndex = objectIndex;
            ExtendedAddressing = extendedAddressing;
            ExtendedAddress = extendedAddress;
            Padding = padding;
            PaddingByte = paddingByte;
            DoNotReceiveData = doNotReceiveData;
            MaximumDlc = maximumDlc;
            ExtendedIdTx = extendedIdTx;
            UseFd = useFd;
            UseBrs = useBrs;
            IdTx = idTx;
            ExtendedIdRx = extendedIdRx;
            IdRx = idRx;
            Data = data;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create serialized byte array ready to send to MesSy II.
        /// </summary>
        /// <param name="request">Request object.</param>
        /// <returns>Serialized request data.</returns>
        public static byte[] Serialize(CanIsoTpRequest request)
        {
            // The object index uses the low two bits of the first byte, and bit 2 is always set
            // below. An index above 3 would run into it.
            if (request.ObjectIndex > 3)
                Error.Throw(Source, "Object index out of range.");

            // First byte: bit 7 is extended addressing, 6 padding, 5 do-not-receive, 4 the onboard
            // controller, 2 always set, and 1..0 the object index.
            var idx = request.ObjectIndex;
            byte options1 = 0;
            byte options3 = 0;

            if (request.ExtendedAddressing)
                idx |= (byte)(1 << 7);
            if (request.Padding)
                idx |= (byte)(1 << 6);
            if (request.DoNotReceiveData)
                idx |= (byte)(1 << 5);
            if (request.Controller == CanController.Can2Onboard)
                idx |= (byte)(1 << 4);
            idx |= 1 << 2;

            if (request.ExtendedIdTx)
                options1 |= 1 << 7;
            if (request.UseFd)
                options1 |= 1 << 6;
            if (request.UseBrs)
                options1 |= 1 << 5;

            if (request.ExtendedIdRx)
                options3 |= 1 << 7;

            // Layout: 6 option bytes, 4 zero bytes, then IdTx, IdRx, the data length as an int,
            // and the data, all big-endian. Data must not be null, since its Length is read.
            var data = new List<byte>(new[] { idx, options1, options3, request.ExtendedAddress, request.PaddingByte, request.MaximumDlc });
            data.AddRange(new byte[] { 0, 0, 0, 0 });
            data.AddRange(BigEndianBitConverter.GetBytes(request.IdTx));
            data.AddRange(BigEndianBitConverter.GetBytes(request.IdRx));
            data.AddRange(BigEndianBitConverter.GetBytes(request.Data.Length));
            data.AddRange(request.Data);
            return data.ToArray();
        }

        #endregion
    }
}
