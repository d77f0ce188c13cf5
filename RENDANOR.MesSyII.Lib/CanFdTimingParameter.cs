/*
 * Holds one set of bit-timing values (prescaler, SJW, TS1, TS2) and packs them into bytes with
 * BigEndianBitConverter.
 */
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    public class CanFdTimingParameter
    {
        public ushort Prescaler;
        public ushort Sjw;
        public ushort Ts1;
        public ushort Ts2;

        public CanFdTimingParameter()
        {
        }

        public CanFdTimingParameter(ushort prescaler, ushort sjw, ushort ts1, ushort ts2)
        {
            Prescaler = prescaler;
            Sjw = sjw;
            Ts1 = ts1;
            Ts2 = ts2;
        }

        /// <summary>
        /// The order Prescaler, Sjw, Ts1, Ts2 is the layout; no range checks are made, so any
        /// ushort value is written as given.
        /// </summary>
        public static byte[] Serialize(CanFdTimingParameter config)
        {
            List<byte> tx = new List<byte>();

            tx.AddRange(BigEndianBitConverter.GetBytes(config.Prescaler));
            tx.AddRange(BigEndianBitConverter.GetBytes(config.Sjw));
            tx.AddRange(BigEndianBitConverter.GetBytes(config.Ts1));
            tx.AddRange(BigEndianBitConverter.GetBytes(config.Ts2));

            return tx.ToArray();
        }
    }
}
