using System.Collections.Generic;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Checksum calculation helpers.
    /// </summary>
    internal class Checksum
    {
        #region Internal Members

        /// <summary>
        /// Calculate CRC32 using a 16-step table.
        /// </summary>
        /// <param name="input">Input data</param>
        /// <param name="start">Start index</param>
        /// <param name="length">Length</param>
        /// <returns>CRC32</returns>
        public static uint CalculateCRC32(List<byte> input, int start, int length)
        {
            uint[] crcCalcLookupTable = new uint[]
            {
                0x4DBDF21C, 0x500AE278, 0x76D3D2D4, 0x6B64C2B0, 0x3B61B38C, 0x26D6A3E8, 0x000F9344, 0x1DB88320,
                0xA005713C, 0xBDB26158, 0x9B6B51F4, 0x86DC4190, 0xD6D930AC, 0xCB6E20C8, 0xEDB71064, 0xF0000000
            };

            // Starts at 0 with no final XOR, so zero length returns 0.
            uint crc = 0;
            for (int i = 0; i < length; i++)
            {
                // Each byte is folded in as two nibbles, low nibble first, one table lookup per
                // nibble.
                crc = (crc >> 4) ^ crcCalcLookupTable[(crc ^ input[start + i]) & 0x0F];
                crc = (crc >> 4) ^ crcCalcLookupTable[(crc ^ (input[start + i] >> 4)) & 0x0F];
            }

            return crc;
        }

        /// <summary>
        /// Calculates and appends a checksum to a record.
        /// </summary>
        /// <param name="isIntelHex">Is IntelHex type file</param>
        /// <param name="record">Record</param>
        public static void AddChecksum(bool isIntelHex, List<byte> record)
        {
            byte calculatedChecksum = 0x00;
            foreach (byte b in record)
            {
                calculatedChecksum += b;
            }
            // Byte addition wraps, so this is the one's complement of the sum mod 256, e.g. 0x10
            // and 0x20 give 0xCF.
            calculatedChecksum = (byte)(0xFF - calculatedChecksum);

            if (isIntelHex)
            {
                // Adding one gives the two's complement (0xD0 in the example), so the record plus
                // checksum sums to 0 mod 256.
                calculatedChecksum += 1;
            }
            
            record.Add(calculatedChecksum);
        }

        #endregion
    }
}
