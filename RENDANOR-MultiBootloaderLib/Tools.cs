/*
 * Helpers shared by the updaters. They build a MesSy connection string from an IP address and
 * check that an image belongs to the expected module, either from a TINYIMG header or by searching
 * a raw binary.
 */
using RENDANOR.MesSyII.Lib;
using RENDANOR.UcCoreBoot.Lib;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PririNor
{
    class Tools
    {
        public static string BuildConnectionString(string ip)
        {
            return string.Format("{0} {1} {2} {3} false", ip, -1, 1, 2000u);
        }

        public static bool CheckModuleId(byte[] flashImage, string expectedModuleId)
        {
            FlashImageInformation flashImageInformation;
            FlashImageTools.ReadModuleInformation(flashImage, out flashImageInformation);

            // Returns false for anything FlashImageTools does not recognise as a TINYIMG with
            // header version 0x10 or 0x11.
            return ((flashImageInformation.ImageType == FlashImageType.TinyImg) &&
              (flashImageInformation.ModuleId == expectedModuleId));
        }

        public static bool CheckModuleIdRawBinary(byte[] flashImage, string expectedModuleId)
        {
            List<string> strings = new List<string>();
            List<byte> chars = new List<byte>();

            // Find all strings with at least 4 consecutive ASCII uppercase alphanumeric characters
            for (int index = 0; index < flashImage.Length; index++)
            {
                byte data = flashImage[index];

                // Lowercase letters end a run, so an ID containing lowercase letters is never
                // found.
                if (((data >= 0x41) && (data <= 0x5A)) || ((data >= 0x30) && (data <= 0x39))) // A-Z, 0-9
                {
                    chars.Add(data);
                }
                else
                {
                    if (chars.Count >= 4)
                    {
                        strings.Add(Encoding.ASCII.GetString(chars.ToArray()));
                    }
                    chars.Clear();
                }
            }

            // A run that reaches the end of the image is kept as well.
            if (chars.Count >= 4)
            {
                strings.Add(Encoding.ASCII.GetString(chars.ToArray()));
            }

            // The reversed ID also counts, so for "FDCN" a run such as "NCDF1" matches.
            string expectedModuleIdReversed = new string(expectedModuleId.Reverse().ToArray());

            foreach (string foundString in strings)
            {
                if (foundString.Contains(expectedModuleId) ||
                  foundString.Contains(expectedModuleIdReversed))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
