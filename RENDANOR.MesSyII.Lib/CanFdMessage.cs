/*
 * Models one CAN or CAN FD frame and converts it to and from the byte record used on the device
 * link. Serialize writes a header byte holding flags and the DLC code, then a 32-bit id word
 * carrying the FD, BRS and RTR flags, then the payload padded to at least 8 bytes. Deserialize
 * reads the same layout plus a trailing 32-bit receive timestamp. Both directions map between DLC
 * code and payload length through DlcToBytes.
 */
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class CanFdMessage
    {
        private const string Source = "CAN(FD)Message";
        public const uint MaxStandardMessageId = 0x7FF;
        public CanController Controller;
        public bool IsExtendedId;
        public bool FdMode;
        public bool Brs;
        public bool Esi;
        public bool Rtr;
        public bool ClearRxBuffer;
        public bool ClearTxBuffer;
        /// <summary>
        /// Only the low 29 bits are sent; Serialize puts RTR, BRS and FD in bits 29, 30 and 31 of
        /// the same word.
        /// </summary>
        public uint Id;
        [XmlElement(DataType = "hexBinary")]
        public byte[] Data;
        public ulong TimestampRx;

        /// <summary>
        /// The index is the 4-bit DLC code and the value is the payload length: codes 0 to 8 equal
        /// the length, and codes 9 to 15 step up to 64.
        /// </summary>
        public static readonly byte[] DlcToBytes = new byte[]
        {
            0, 1, 2, 3, 4, 5, 6, 7,
            8, 12, 16, 20, 24, 32, 48, 64
        };

        /// <summary>
        /// A 64-byte payload serializes as code 15, which also needs FdMode set.
        /// </summary>
        public CanFdMessage()
        {
            this.Data = new byte[64];
        }

        public CanFdMessage(CanController canController, bool isExtendedId, uint id, byte[] data)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
            this.TimestampRx = 0;
            this.FdMode = false;
            this.Brs = false;
            this.Esi = false;
            this.Rtr = false;
        }

        /// <summary>
        /// Builds a remote request: the zeroed buffer carries only a length, which must be a
        /// DlcToBytes value for Serialize to accept it.
        /// </summary>
        public CanFdMessage(CanController canController, bool isExtendedId, uint id, byte expectedDlc)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = new byte[expectedDlc];
            this.TimestampRx = 0;
            this.FdMode = false;
            this.Brs = false;
            this.Esi = false;
            this.Rtr = true;
        }

        public CanFdMessage(CanController canController, bool isExtendedId, bool fdMode, bool brs, uint id, byte[] data)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
            this.TimestampRx = 0;
            this.FdMode = fdMode;
            this.Brs = brs;
            this.Esi = false;
            this.Rtr = false;
        }

        public CanFdMessage(CanController canController, bool isExtendedId, uint id, byte[] data, ulong timestampRx)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
            this.TimestampRx = timestampRx;
            this.FdMode = false;
            this.Brs = false;
            this.Esi = false;
            this.Rtr = false;
        }

        public CanFdMessage(CanController canController, bool isExtendedId, bool fdMode, bool brs, bool esi, uint id, byte[] data, ulong timestampRx)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
            this.TimestampRx = timestampRx;
            this.FdMode = fdMode;
            this.Brs = brs;
            this.Esi = esi;
            this.Rtr = false;
        }


        /// <summary>
        /// Example: extended id 0x123 on Can2Onboard with FdMode, Brs and 12 data bytes gives
        /// header 0x80 | 0x10 | 9 = 0x99 and id word 0xC0000123, followed by the 12 bytes. No
        /// timestamp is written.
        /// </summary>
        public static byte[] Serialize(CanFdMessage message)
        {
            List<byte> tx = new List<byte>();
            byte first = 0x00;

            if (message.IsExtendedId)
                first |= 1 << 7;

            // Deserialize does not read bits 6 and 5 back.
            if (message.ClearRxBuffer)
                first |= 1 << 6;

            if (message.ClearTxBuffer)
                first |= 1 << 5;

            if (message.Controller == CanController.Can2Onboard)
                first |= 1 << 4;

            // Needs an exact length match, so a 10-byte payload finds no code and is reported;
            // callers must pad to a table length.
            int idx = -1;
            for (int i = 0; i < DlcToBytes.Length; i++)
            {
                if (DlcToBytes[i] == message.Data.Length)
                {
                    idx = i;
                    break;
                }
            }

            if (idx < 0)
                Error.Throw(Source, "Unable to match user data length with correct DLC.");

            // Codes above 8 mean more than 8 bytes, which a classic frame cannot carry.
            if (message.FdMode == false && idx > 8)
                Error.Throw(Source, "FD mode must be enabled to send more than 8 data bytes within one frame.");

            if (message.FdMode == true && idx > 64)
                Error.Throw(Source, "Length limited to 64 bytes.");

            first |= (byte)idx;

            // parse id
            uint id = (message.Id) & 0x1FFFFFFF;

            if (message.FdMode)
                id |= 1U << 31;

            if (message.Brs)
                id |= 1U << 30;

            if (message.Rtr)
                id |= 1U << 29;

            tx.Add(first);
            tx.AddRange(BigEndianBitConverter.GetBytes(id));
            tx.AddRange(message.Data);

            // Pads the data field to 8 bytes, so 3 bytes get 5 zeros, because Deserialize always
            // skips 8 bytes for codes below 8.
            if (idx < 8)
            {
                for (int i = idx; i < 8; i++)
                    tx.Add(0);
            }

            return tx.ToArray();
        }

        /// <summary>
        /// Reads one record at index and leaves index just past it, so repeated calls walk
        /// consecutive records. A record is 1 header + 4 id + max(8, payload) + 4 timestamp bytes,
        /// so code 3 needs 17 bytes and code 15 needs 73.
        /// </summary>
        public static CanFdMessage Deserialize(byte[] rx, ref int index)
        {
            byte first = rx[index];
            int idx = first & 0x0F;
            int expBytes = DlcToBytes[idx];
            bool isExtended = (first & 0x80) > 0;
            // Bit 4 gives controller index 1, otherwise 0, and the index is cast straight to
            // CanController.
            int deviceIdx = (first & 0x10) > 0 ? 1 : 0;

            if ((9 + (expBytes < 8 ? 8 : expBytes)) + index > rx.Length)
                Error.Throw(Source, "Insufficient input data.");

            index++;
            uint idBuffer = BigEndianBitConverter.ToUInt32(rx, index);
            index += 4;
            bool fdMode = ((idBuffer & (1u << 31)) > 0);
            bool brs = ((idBuffer & (1u << 30)) > 0);
            bool rtr = ((idBuffer & (1u << 29)) > 0);
            idBuffer &= 0x1FFFFFFF;
            byte[] data;

            // Below code 8 only the real bytes are kept, but the whole padded 8-byte field is
            // skipped.
            if (idx < 8)
            {
                data = rx.Skip(index).Take(idx).ToArray();
                index += 8;
            }
            else
            {
                data = rx.Skip(index).Take(expBytes).ToArray();
                index += expBytes;
            }

            uint timeStamp = BigEndianBitConverter.ToUInt32(rx, index);
            index += 4;

            // ESI has no bit in the record and is always false; Rtr is set afterwards because this
            // constructor forces it to false.
            return new CanFdMessage((CanController)deviceIdx, isExtended, fdMode, brs, false, idBuffer, data, timeStamp) { Rtr = rtr };
        }
    }
}
