using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System;
using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Serial port configuration.
    /// </summary>
    [Serializable]
    public class SerialConfiguration
    {
        #region Properties

        /// <summary>
        /// Serial port.
        /// </summary>
        public SerialController SerialController;

        /// <summary>
        /// Baudrate in decimal format.
        /// </summary>
        public uint Baudrate;

        /// <summary>
        /// Word length.
        /// </summary>
        public SerialWordLength WordLength;

        /// <summary>
        /// Parity option.
        /// </summary>
        public SerialParity Parity;

        /// <summary>
        /// Stop bit option.
        /// </summary>
        public SerialStopbit StopBit;

        /// <summary>
        /// Mode (raw or LIN).
        /// </summary>
        public LinMode Mode;

        #endregion

        #region Constructor

        /// <summary>
        /// Create object.
        /// </summary>
        public SerialConfiguration()
        {
            // Defaults: Serial1, 19200 baud, 8 data bits, no parity, 1 stop bit, raw mode.
            SerialController = SerialController.Serial1;
            Baudrate = 19200;
            WordLength = SerialWordLength.Bit8;
            Parity = SerialParity.None;
            StopBit = SerialStopbit.Bit1;
            Mode = LinMode.Raw;
        }

        /// <summary>
        /// Create and fill configuration object.
        /// </summary>
        /// <param name="serialController">Serial port.</param>
        /// <param name="baudrate">Baudrate in decimal format.</param>
        /// <param name="wordLength">Word length.</param>
        /// <param name="parity">Parity option.</param>
        /// <param name="stopBit">Stop bit option.</param>
        /// <param name="mode">Mode (raw or LIN).</param>
        public SerialConfiguration(SerialController serialController, uint baudrate,
            SerialWordLength wordLength, SerialParity parity, SerialStopbit stopBit, LinMode mode)
        {
            SerialController = serialController;
            Baudrate = baudrate;
            WordLength = wordLength;
            Parity = parity;
            StopBit = stopBit;
            Mode = mode;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create serialized byte array ready to send to MesSy II.
        /// </summary>
        /// <param name="configuration">Serial port configuration.</param>
        /// <returns>Serial port configuration data in byte format.</returns>
        public static byte[] Serialize(SerialConfiguration configuration)
        {
            // Any value other than Bit8 is sent as 9.
            var wordLength = configuration.WordLength == SerialWordLength.Bit8 ? 8 : 9;

            // Parity goes out as an ASCII letter. Anything other than Odd or Even, including None,
            // gives 'n'.
            var parity = (byte)'n';

            if (configuration.Parity == SerialParity.Odd)
                parity = (byte)'o';
            else if (configuration.Parity == SerialParity.Even)
                parity = (byte)'e';

            // Stop bits are sent in tenths: 0.5 gives 5, 1 gives 10, 1.5 gives 15 and 2 gives 20.
            // Bit1 and unknown values keep the default of 10.
            var stopBit = 10;

            switch (configuration.StopBit)
            {
                case SerialStopbit.Bit05:
                    stopBit = 5;
                    break;
                case SerialStopbit.Bit15:
                    stopBit = 15;
                    break;
                case SerialStopbit.Bit2:
                    stopBit = 20;
                    break;
            }

            var idx = SerialBase.GetControllerIndex(configuration.SerialController);
            // Field order: controller index, baud rate from BigEndianBitConverter, word length,
            // parity, stop bits, mode.
            var data = new List<byte>(new[] { idx });
            data.AddRange(BigEndianBitConverter.GetBytes(configuration.Baudrate));
            data.Add((byte)wordLength);
            data.Add(parity);
            data.Add((byte)stopBit);
            // The LinMode value is sent unchanged, e.g. Raw gives 0x02.
            data.Add((byte)configuration.Mode);

            return data.ToArray();
        }

        #endregion
    }
}
