/*
 * Describes the acceptance filters of an external and an onboard CAN controller, each as four
 * lists of 32-bit and 16-bit identifiers in mask or list form, and turns them into one
 * configuration record. Serialize validates the list sizes, then writes a flag byte, eight count
 * bytes and every list entry in a fixed order. The parameterless constructor and the one taking
 * removeAllIds start from empty lists, so every count is defined.
 */
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class CanFilter
    {
        private const string Source = "CanFilter";
        public bool Streaming;
        public bool GlobalEnable;
        public bool RemoveIdsCan1External;
        public bool RemoveIdsCan2Onboard;
        public CanController Controller;
        /// <summary>
        /// Mask lists hold entries in pairs, so their counts must be even; Serialize writes half
        /// the count as the number of pairs but still writes every entry.
        /// </summary>
        public List<uint> CanExternal32BitMask;
        public List<uint> CanExternal32BitList;
        public List<ushort> CanExternal16BitMask;
        public List<ushort> CanExternal16BitList;
        public List<uint> CanOnboard32BitMask;
        public List<uint> CanOnboard32BitList;
        public List<ushort> CanOnboard16BitMask;
        public List<ushort> CanOnboard16BitList;

        public CanFilter()
        {
            DefaultConstructor();
        }

        /// <summary>
        /// Fills the lists of one controller only: value 0 picks the external lists and any other
        /// value picks the onboard ones, while the other controller keeps empty lists.
        /// </summary>
        public CanFilter(bool removeAllIds,
                         CanController controller,
                         List<ushort> standardIdsList,
                         List<uint> extendedIdsList)
        {
            DefaultConstructor();

            if (controller == 0)
            {
                RemoveIdsCan1External = removeAllIds;
                CanExternal16BitList = standardIdsList;
                CanExternal32BitList = extendedIdsList;
            }
            else
            {
                RemoveIdsCan2Onboard = removeAllIds;
                CanOnboard16BitList = standardIdsList;
                CanOnboard32BitList = extendedIdsList;
            }
        }

        /// <summary>
        /// Lists are stored as passed; each must be non-null because Serialize reads every Count.
        /// </summary>
        public CanFilter(bool streaming,
                         CanController controller,
                         List<uint> canExternal32BitMask,
                         List<uint> canExternal32BitList,
                         List<ushort> canExternal16BitMask,
                         List<ushort> canExternal16BitList,
                         List<uint> canOnboard32BitMask,
                         List<uint> canOnboard32BitList,
                         List<ushort> canOnboard16BitMask,
                         List<ushort> canOnboard16BitList)
        {
            Streaming = streaming;
            CanExternal32BitMask = canExternal32BitMask;
            CanExternal32BitList = canExternal32BitList;
            CanExternal16BitMask = canExternal16BitMask;
            CanExternal16BitList = canExternal16BitList;
            CanOnboard32BitMask = canOnboard32BitMask;
            CanOnboard32BitList = canOnboard32BitList;
            CanOnboard16BitMask = canOnboard16BitMask;
            CanOnboard16BitList = canOnboard16BitList;
            Controller = controller;
        }

        /// <summary>
        /// Like the previous constructor, but Controller is fixed to Can1External.
        /// </summary>
        public CanFilter(bool streaming,
                         List<uint> canExternal32BitMask,
                         List<uint> canExternal32BitList,
                         List<ushort> canExternal16BitMask,
                         List<ushort> canExternal16BitList,
                         List<uint> canOnboard32BitMask,
                         List<uint> canOnboard32BitList,
                         List<ushort> canOnboard16BitMask,
                         List<ushort> canOnboard16BitList)
        {
            Streaming = streaming;
            CanExternal32BitMask = canExternal32BitMask;
            CanExternal32BitList = canExternal32BitList;
            CanExternal16BitMask = canExternal16BitMask;
            CanExternal16BitList = canExternal16BitList;
            CanOnboard32BitMask = canOnboard32BitMask;
            CanOnboard32BitList = canOnboard32BitList;
            CanOnboard16BitMask = canOnboard16BitMask;
            CanOnboard16BitList = canOnboard16BitList;
            Controller = CanController.Can1External;
        }


        /// <summary>
        /// Layout: config byte, then the eight counts in the order of values, then each list's
        /// entries in that same order.
        /// </summary>
        public static byte[] Serialize(CanFilter filter)
        {
            // The budget applies to each controller separately, external lists and onboard lists.
            int cap = 56; // filter registers
            int[] values = new int[8];
            int length = values.Length;

            values[0] = filter.CanExternal32BitMask.Count;
            values[1] = filter.CanExternal32BitList.Count;
            values[2] = filter.CanExternal16BitMask.Count;
            values[3] = filter.CanExternal16BitList.Count;
            values[4] = filter.CanOnboard32BitMask.Count;
            values[5] = filter.CanOnboard32BitList.Count;
            values[6] = filter.CanOnboard16BitMask.Count;
            values[7] = filter.CanOnboard16BitList.Count;

            // check
            if (filter.Streaming)
            {
                // With streaming on, every mask list must be empty.
                if ((values[0] > 0) || (values[2] > 0) || (values[4] > 0) || (values[6] > 0))
                    Error.Throw(Source, "Streaming does not support list mode.");
            }

            // An odd mask count leaves one entry without its partner and is refused.
            if (HasRemainder(values[0]) || HasRemainder(values[2]) || HasRemainder(values[4]) || HasRemainder(values[6]))
                Error.Throw(Source, "List configuration invalid.");

            // Weights: an extended mask pair costs 4, an extended id 2, a standard mask pair 2 and
            // a standard id 1. Example: 4 extended mask entries (2 pairs), 10 extended ids, 2
            // standard mask entries and 20 standard ids cost 8 + 20 + 2 + 20 = 50, which is within
            // 56.
            if (CalculateTotal(values[0] / 2, values[1], values[2] / 2, values[3]) > cap
            || CalculateTotal(values[4] / 2, values[5], values[6] / 2, values[7]) > cap) // masks count in id/mask pairs
            {
                Error.Throw(Source, "Number of usable filter registers per CAN controller is limited to {0}.", cap);
            }

            // correct
            values[0] /= 2;
            values[2] /= 2;
            values[4] /= 2;
            values[6] /= 2;

            // Bit 6 removes ids on the onboard controller, bit 5 on the external one, bit 4
            // selects Can2Onboard and bit 0 streaming; streaming on Can2Onboard gives 0x11.
            byte config = 0;

            if (filter.RemoveIdsCan2Onboard)
                config |= 1 << 6;

            if (filter.RemoveIdsCan1External)
                config |= 1 << 5;

            if (filter.Controller == CanController.Can2Onboard)
                config |= 1 << 4;

            if (filter.Streaming)
                config |= 1 << 0;

            List<byte> tx = new List<byte>();

            tx.Add(config);

            // Counts are cast to byte; the register check keeps each at 56 or less, so none is
            // truncated.
            for (int i = 0; i < length; i++)
                tx.Add((byte)values[i]);

            // Mask lists are written in full, not halved, so each counted pair sends two entries.
            foreach (uint item in filter.CanExternal32BitMask)
                tx.AddRange(BigEndianBitConverter.GetBytes(item));

            foreach (uint item in filter.CanExternal32BitList)
                tx.AddRange(BigEndianBitConverter.GetBytes(item));

            foreach (ushort item in filter.CanExternal16BitMask)
                tx.AddRange(BigEndianBitConverter.GetBytes(item));

            foreach (ushort item in filter.CanExternal16BitList)
                tx.AddRange(BigEndianBitConverter.GetBytes(item));

            foreach (uint item in filter.CanOnboard32BitMask)
                tx.AddRange(BigEndianBitConverter.GetBytes(item));

            foreach (uint item in filter.CanOnboard32BitList)
                tx.AddRange(BigEndianBitConverter.GetBytes(item));

            foreach (ushort item in filter.CanOnboard16BitMask)
                tx.AddRange(BigEndianBitConverter.GetBytes(item));

            foreach (ushort item in filter.CanOnboard16BitList)
                tx.AddRange(BigEndianBitConverter.GetBytes(item));

            return tx.ToArray();
        }


        /// <summary>
        /// Gives every list an empty instance so Serialize can read counts without null checks.
        /// </summary>
        private void DefaultConstructor()
        {
            CanExternal32BitMask = new List<uint>();
            CanExternal32BitList = new List<uint>();
            CanExternal16BitMask = new List<ushort>();
            CanExternal16BitList = new List<ushort>();
            CanOnboard32BitMask = new List<uint>();
            CanOnboard32BitList = new List<uint>();
            CanOnboard16BitMask = new List<ushort>();
            CanOnboard16BitList = new List<ushort>();
        }

        private static bool HasRemainder(int i)
        {
            return (i % 2) != 0;
        }

        /// <summary>
        /// Returns the register cost of one controller's filters; the mask arguments are pair
        /// counts.
        /// </summary>
        private static int CalculateTotal(int extendedMask, int extendedList, int standardMask, int standardList)
        {
            return (4 * extendedMask) + (2 * extendedList) + (2 * standardMask) + standardList;
        }
    }
}
