using System;
using System.Collections.Generic;
using System.IO;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// XTEA block cipher (64-bit blocks, 128-bit key, big-endian words).
    /// </summary>
    /// <remarks>
    /// The key file holds the 128-bit key as 32 hexadecimal characters (whitespace and "0x" prefixes are ignored).
    /// </remarks>
    internal class Xtea
    {
        #region Internal Members

        /// <summary>
        /// Encrypts data.
        /// </summary>
        /// <param name="keyFile">Key file</param>
        /// <param name="data">Data, a multiple of 8 bytes</param>
        /// <param name="rounds">Number of rounds</param>
        /// <returns>Encrypted data</returns>
        public static List<byte> Encode(string keyFile, List<byte> data, uint rounds)
        {
            // Removes "0x" anywhere in the text, before the separators are stripped.
            string keyText = File.ReadAllText(keyFile).Replace("0x", string.Empty);
            keyText = string.Concat(keyText.Split(new char[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries));
            // 32 hex characters make 16 bytes, split into four big-endian 32-bit key words.
            if (keyText.Length != 32)
            {
                throw new ArgumentException("Key file must hold 128 bits as 32 hexadecimal characters.");
            }
            byte[] keyBytes = Tools.GetByteArray(keyText);
            uint[] key = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                key[i] = BigEndianBitConverter.ToUInt32(keyBytes, 4 * i);
            }

            byte[] input = data.ToArray();
            List<byte> output = new List<byte>(input.Length);
            for (int offset = 0; offset < input.Length; offset += 8)
            {
                uint v0 = BigEndianBitConverter.ToUInt32(input, offset);
                uint v1 = BigEndianBitConverter.ToUInt32(input, offset + 4);
                // sum restarts at zero for every 8-byte block, so each block is encrypted
                // independently of the others.
                uint sum = 0;
                const uint DELTA = 0x9E3779B9;
                // With 0 rounds, the output equals the input.
                for (uint i = 0; i < rounds; i++)
                {
                    // The first half picks the key word from sum's low 2 bits before DELTA is
                    // added. The second half picks it from bits 11-12 after. The decoder must keep
                    // this order, and uint arithmetic wraps.
                    v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
                    sum += DELTA;
                    v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
                }
                output.AddRange(BigEndianBitConverter.GetBytes(v0));
                output.AddRange(BigEndianBitConverter.GetBytes(v1));
            }
            return output;
        }

        #endregion
    }
}
