/*
 * Turns text signal descriptions into CAN FD messages that share one controller and id. Each
 * Messages entry is split at ';' into signals, EncodeSignal ORs each signal into a fresh 64-byte
 * buffer, and the highest end bit reached decides how many bytes the message keeps. Delay and
 * Repetitions play no part in building.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RENDANOR.MesSyII.Lib
{
    public enum SsvTestType
    {
        SIG,
        REQ,
        ERR,
        TATP
    }

    public class SsvTest
    {
        public CanController Controller;
        public bool IsExtendedId;
        public uint Id;
        public int Delay;
        public int Repetitions;
        public List<string> Messages;

        public SsvTest()
        {
            this.Controller = CanController.Can1External;
            this.IsExtendedId = false;
            this.Id = 111;
            this.Delay = 0;
            this.Repetitions = 1;
            this.Messages = new List<string>();
        }

        /// <summary>
        /// Each message gets FdMode and Brs set. Signals ending at bits 12 and 20 give (20 + 7) / 8
        /// = 3 bytes; CanFdMessage.Serialize later accepts only lengths found in DlcToBytes.
        /// </summary>
        public List<CanFdMessage> BuildMessages()
        {
            List<CanFdMessage> messages = new List<CanFdMessage>();
            byte[] messageBuffer;
            int bitCounter;
            int maxBitCounter = 0;
            int bytes;

            foreach (string message in Messages)
            {
                messageBuffer = new byte[64];
                maxBitCounter = 0;

                // Overlapping signals merge by OR. An empty entry or a trailing ';' yields an
                // empty signal, which EncodeSignal rejects.
                foreach (string signal in message.Split(';'))
                {
                    bitCounter = EncodeSignal(signal, ref messageBuffer);

                    if (bitCounter > maxBitCounter)
                        maxBitCounter = bitCounter;
                }

                bytes = (maxBitCounter + 7) / 8;
                messages.Add(new CanFdMessage(Controller, IsExtendedId, true, true, Id, messageBuffer.Take(bytes).ToArray()));
            }

            return messages;
        }

        /// <summary>
        /// The format is 'type:settings'. float or double take 'startBit,value'; int or uint take
        /// 'endianness,startBit,bits,value' with LE or BE and a decimal or 0x-prefixed hex value. A
        /// wrong settings count writes nothing and returns 0; a missing ':' or an unknown type
        /// throws.
        /// </summary>
        private int EncodeSignal(string signal, ref byte[] buffer)
        {
            int bitCounter = 0;
            string[] configuration = signal.Split(':');

            if (configuration.Length != 2)
                throw new ArgumentException("Unknown message format.");

            string type = configuration[0].Trim().ToLower();
            string[] settings = configuration[1].Split(',');

            switch (type)
            {
                case "float":
                case "double":
                    bool isFloat = type == "float";

                    if (settings.Length == 2)
                    {
                        int startBit = int.Parse(settings[0]);
                        double value = double.Parse(settings[1], CultureInfo.InvariantCulture);
                        bitCounter = EncodeFloatingPoint(isFloat, startBit, value, ref buffer);
                    }
                    break;

                case "int":
                case "uint":
                    if (settings.Length == 4)
                    {
                        string endianness = settings[0].Trim().ToLower();
                        int startBit = int.Parse(settings[1]);
                        int bits = int.Parse(settings[2]);
                        string valueString = settings[3];

                        uint pattern;

                        if (type == "int")
                        {
                            int temp;
                            // A negative decimal becomes its two's-complement pattern, so -1 gives
                            // 0xFFFFFFFF, and only the low bits count of it are written.
                            if (valueString.Contains("0x"))
                            {
                                temp = System.Convert.ToInt32(valueString.Replace("0x", string.Empty), 16);
                            }
                            else
                            {
                                temp = System.Convert.ToInt32(valueString);
                            }
                            pattern = (uint)temp;
                        }
                        else
                        {
                            if (valueString.Contains("0x"))
                            {
                                pattern = System.Convert.ToUInt32(valueString.Replace("0x", string.Empty), 16);
                            }
                            else
                            {
                                pattern = System.Convert.ToUInt32(valueString);
                            }
                        }

                        bool isLittleEndian;

                        if (endianness == "le")
                        {
                            isLittleEndian = true;
                        }
                        else if (endianness == "be")
                        {
                            isLittleEndian = false;
                        }
                        else
                        {
                            throw new ArgumentException("Endianess must be LE or BE.");
                        }

                        bitCounter = EncodeInteger(isLittleEndian, startBit, bits, pattern, ref buffer);
                    }
                    break;

                default:
                    throw new ArgumentException("Unknown data type.");
            }

            return bitCounter;
        }


        /// <summary>
        /// Requires a byte-aligned start and copies 4 or 8 bytes in BitConverter order, which
        /// follows the machine rather than the LE/BE option used for integers. 'double:0,1.5' fills
        /// bytes 0 to 7 and returns 64; writing past byte 63 throws.
        /// </summary>
        private int EncodeFloatingPoint(bool isFloat, int startBit, double value, ref byte[] buffer)
        {
            if (startBit % 8 != 0)
                throw new ArgumentOutOfRangeException("Start bit for float/double values must be a multiple of 8.");

            int index = startBit / 8;

            if (isFloat)
            {
                byte[] temp = BitConverter.GetBytes((float)value);

                for (int i = 0; i < 4; i++)
                    buffer[index + i] = temp[i];

                return startBit + 32;
            }
            else
            {
                byte[] temp = BitConverter.GetBytes(value);

                for (int i = 0; i < 8; i++)
                    buffer[index + i] = temp[i];

                return startBit + 64;
            }
        }

        /// <summary>
        /// Only sets bits and never clears them; pattern supplies at most 32 bits.
        /// </summary>
        private int EncodeInteger(bool isLittleEndian, int startBit, int length, uint pattern, ref byte[] buffer)
        {
            if (isLittleEndian)
            {
                // Pattern bit i goes to absolute bit startBit + i, counted from the low bit of
                // byte 0: startBit 4, length 8 and pattern 0xAB give byte 0 |= 0xB0 and byte 1 |=
                // 0x0A, returning 12.
                for (int i = 0; i < length; i++)
                {
                    int index = (startBit + i) / 8;
                    int bit = (startBit + i) % 8;
                    uint mask = (uint)(1 << i);

                    if ((pattern & mask) != 0U)
                    {
                        buffer[index] |= (byte)(1 << bit);
                    }
                }
                return startBit + length;
            }
            else
            {
                // startBit names the most significant bit in LSB-first numbering; tempStart
                // restates it MSB-first, where bits run 7 down to 0 and then continue into the
                // next byte. startBit 7 gives tempStart 0, so length 16 with pattern 0x1234 writes
                // 0x12 and 0x34 and returns 16; startBit 3 gives tempStart 4.
                int tempStart = (startBit - (startBit % 8)) + 7 - (startBit % 8);

                for (int i = 0; i < length; i++)
                {
                    int index = (tempStart + i) / 8;
                    int bit = 7 - ((tempStart + i) % 8);
                    uint mask = (uint)(1 << (length - 1 - i));

                    if ((pattern & mask) != 0U)
                    {
                        buffer[index] |= (byte)(1 << bit);
                    }
                }
                // The end is given in MSB-first numbering, so the byte count in BuildMessages
                // covers the last byte written.
                return tempStart + length;
            }
        }
    }
}
