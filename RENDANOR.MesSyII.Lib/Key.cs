using System.Linq;
using System.Security.Cryptography;
using System.Text;

////////////////////////////////////////////////////////////////////////////////////////////////////
//! \file Key.cs
//!
//! \brief      Encryption key.
////////////////////////////////////////////////////////////////////////////////////////////////////

namespace RENDANOR.MesSyII.Lib
{
    //! \brief      Encryption key.
    //! \detailed   This key is not used for sbRIO communication.
    internal class Key
    {
        /////////////////////////////////////////////////////////////////////
        //! \brief      Get MD5 hash from the input text.
        //! \param[in]  text    The text.
        //! \return     MD5 hash.
        internal static string GetMd5Hash(string text)
        {
            MD5CryptoServiceProvider encrypt = new MD5CryptoServiceProvider();
            // Encoding.ASCII turns each non-ASCII character into '?', so texts that differ only
            // there share a hash.
            byte[] encryptBytes = Encoding.ASCII.GetBytes(text);
            // The return value is discarded; Hash holds the same result afterwards.
            encrypt.ComputeHash(encryptBytes);
            byte[] hash = encrypt.Hash;
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                // Two uppercase hex digits per byte: the 16-byte MD5 becomes 32 characters, e.g.
                // 0x0A gives "0A".
                builder.Append(hash[i].ToString("X2"));
            }

            return builder.ToString();
        }
    }
}
