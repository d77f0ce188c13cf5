using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Serial repeater object.
    /// </summary>
    public class SerialRepeater
    {
        #region Fields

        /// <summary>
        /// Prefixes every exception message thrown here, e.g. "[SerialRepeater] ...".
        /// </summary>
        private const string Source = "SerialRepeater";

        #endregion

        #region Properties

        /// <summary>
        /// Object index.
        /// </summary>
        public byte ObjectIndex;

        /// <summary>
        /// Serial controller.
        /// </summary>
        public SerialController Controller;

        /// <summary>
        /// Options.
        /// </summary>
        public uint Options;

        /// <summary>
        /// Data to expect.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] ExpectedData;

        /// <summary>
        /// Mask.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] Mask;

        /// <summary>
        /// Data to echo.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] Echo;

        #endregion

        #region Constructors

        /// <summary>
        /// Create object.
        /// </summary>
        public SerialRepeater()
        {
            // The byte arrays stay null here. All three must be set before Serialize, which reads
            // their lengths first.
            Controller = SerialController.Serial1;
        }

        /// <summary>
        /// Create repeating message object.
        /// </summary>
        /// <param name="objectIndex">Object index.</param>
        /// <param name="controller">Serial controller.</param>
        /// <param name="options">Options.</param>
        /// <param name="expectedData">Data to expect.</param>
        /// <param name="mask">Mask.</param>
        /// <param name="echo">Data to echo.</param>
        public SerialRepeater(byte objectIndex, SerialController controller, uint options,
            byte[] expectedData, byte[] mask, byte[] echo)
        {
            ObjectIndex = objectIndex;
            Controller = controller;
            Options = options;
            ExpectedData = expectedData;
            Mask = mask;
            Echo = echo;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create serialized byte array ready to send to MesSy II.
        /// </summary>
        /// <param name="serialRepeaterObject">Serial repeating message object.</param>
        /// <returns>Byte serialized message.</returns>
        public static byte[] Serialize(SerialRepeater serialRepeaterObject)
        {
            // A null array throws a NullReferenceException here, before any length check.
            var patternLength = serialRepeaterObject.ExpectedData.Length;
            var maskLength = serialRepeaterObject.Mask.Length;
            var echoLength = serialRepeaterObject.Echo.Length;
            // 255 because each length is sent as a single byte.
            var maximumLength = 255;

            // The mask pairs byte-for-byte with the expected data.
            if (patternLength != maskLength)
                Error.Throw(Source, "Length of expected data and length of mask must be identical.");
            if ((patternLength > maximumLength) || (echoLength > maximumLength))
                Error.Throw(Source, "Serial data length is limited to {0} bytes.", maximumLength);

            var idx = SerialBase.GetControllerIndex(serialRepeaterObject.Controller);
            // The controller index and these flags share one byte. soe (0x04) and enable (0x01)
            // are always set, whatever the controller.
            int soe = 4;
            int enable = 1;
            idx |= (byte)(soe | enable);

            // Header: object index, controller/flag byte, pattern length, echo length. Options,
            // mask, expected data and echo follow. The mask goes before the expected data, unlike
            // the property order. Example: a 3-byte pattern with a 2-byte echo adds 3 + 3 + 2
            // bytes after the options.
            var data = new List<byte>(new[]
            {
                serialRepeaterObject.ObjectIndex,
                idx,
                (byte)patternLength,
                (byte)echoLength
            });
            data.AddRange(BigEndianBitConverter.GetBytes(serialRepeaterObject.Options));
            data.AddRange(serialRepeaterObject.Mask);
            data.AddRange(serialRepeaterObject.ExpectedData);
            data.AddRange(serialRepeaterObject.Echo);

            return data.ToArray();
        }

        #endregion
    }
}
