using System;
using System.Collections.Generic;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Conversion helpers.
    /// </summary>
    internal class Tools
    {
        #region Internal Members

        /// <summary>
        /// Converts hex text to bytes.
        /// </summary>
        /// <param name="text">Hex text, two characters per byte</param>
        /// <returns>Bytes</returns>
        public static byte[] GetByteArray(string text)
        {
            // Integer division drops a trailing odd character.
            return GetByteArray(text, 0, text.Length / 2);
        }

        /// <summary>
        /// Converts hex text to bytes.
        /// </summary>
        /// <param name="text">Hex text, two characters per byte</param>
        /// <param name="start">Index of the first character</param>
        /// <param name="count">Number of bytes</param>
        /// <returns>Bytes</returns>
        public static byte[] GetByteArray(string text, int start, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // Non-hex characters throw FormatException. Too short a text for start and count
                // throws ArgumentOutOfRangeException.
                bytes[i] = Convert.ToByte(text.Substring(start + (2 * i), 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Swaps the byte order of each 32-bit word.
        /// </summary>
        /// <param name="data">Data, a multiple of 4 bytes</param>
        /// <returns>Swapped data</returns>
        public static List<byte> SwapArray(List<byte> data)
        {
            List<byte> swapped = new List<byte>(data.Count);
            // Each 4-byte group is reversed. Example: 01 02 03 04 becomes 04 03 02 01. A length
            // that is not a multiple of 4 fails on the last partial group.
            for (int i = 0; i < data.Count; i += 4)
            {
                for (int j = 3; j >= 0; j--)
                {
                    swapped.Add(data[i + j]);
                }
            }
            return swapped;
        }

        #endregion
    }
}
