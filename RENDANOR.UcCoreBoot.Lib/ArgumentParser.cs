using System;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Argument parser.
    /// </summary>
    internal class ArgumentParser
    {
        #region Internal Members

        /// <summary>
        /// Parses argument string for string value.
        /// </summary>
        /// <param name="arguments">Arguments</param>
        /// <param name="key">Key to search</param>
        /// <param name="value">Value</param>
        /// <returns>bool</returns>
        public static bool GetString(string arguments, string key, out string value)
        {
            // Prepare
            value = string.Empty;

            // Split
            string[] splittedArguments = arguments.Split(',');
            // A non-null string always splits into at least one entry; a null arguments string
            // throws before this point.
            if (splittedArguments.Length < 1)
            {
                return false;
            }

            // Iterate OK
            foreach (string argument in splittedArguments)
            {
                // Entries with no '=' or an empty key (index 0) are skipped; values therefore
                // cannot contain commas.
                int index = argument.IndexOf('=');
                if (index >= 1)
                {
                    // Keys match case-insensitively after trimming, and the first match wins, e.g.
                    // "a=1, A=2" yields "1" for key "a".
                    string currentKey = argument.Substring(0, index).Trim();
                    string currentValue = argument.Substring(index + 1).Trim();
                    if (currentKey.ToLower() == key.ToLower())
                    {
                        value = currentValue;
                        return true;
                    }
                }
            }

            // Nothing found
            return false;
        }

        /// <summary>
        /// Parses argument string for uint value.
        /// </summary>
        /// <param name="arguments">Arguments</param>
        /// <param name="key">Key to search</param>
        /// <param name="value">Value</param>
        /// <returns>bool</returns>
        public static bool GetUint(string arguments, string key, out uint value)
        {
            // Prepare
            value = 0;

            // Parse out
            string current;
            // Returns false only when the key is absent; text that does not convert makes Convert
            // throw instead.
            if (!GetString(arguments, key, out current))
            {
                return false;
            }

            // Convert out
            if (current.Contains("0x"))
            {
                // A value containing "0x" is read as hex, e.g. "0x08000000" gives 134217728; any
                // other value is read as decimal.
                current = current.Replace("0x", string.Empty);
                value = Convert.ToUInt32(current, 16);
            }
            else
            {
                value = Convert.ToUInt32(current, 10);
            }

            // Done
            return true;
        }

        /// <summary>
        /// Parses argument string for int value.
        /// </summary>
        /// <param name="arguments">Arguments</param>
        /// <param name="key">Key to search</param>
        /// <param name="value">Value</param>
        /// <returns>bool</returns>
        public static bool GetInt(string arguments, string key, out int value)
        {
            // Prepare
            value = 0;

            // Parse out
            string current;
            if (!GetString(arguments, key, out current))
            {
                return false;
            }

            // Convert out
            if (current.Contains("0x"))
            {
                current = current.Replace("0x", string.Empty);
                // Hex input is read as two's complement, so "0xFFFFFFFF" gives -1 rather than
                // overflowing.
                value = Convert.ToInt32(current, 16);
            }
            else
            {
                value = Convert.ToInt32(current, 10);
            }

            // Done
            return true;
        }

        /// <summary>
        /// Parses argument string for bool value.
        /// </summary>
        /// <param name="arguments">Arguments</param>
        /// <param name="key">Key to search</param>
        /// <param name="value">Value</param>
        /// <returns>bool</returns>
        public static bool GetBool(string arguments, string key, out bool value)
        {
            // Prepare
            value = false;

            // Parse out
            string current;
            // Returns true whenever the key exists; the value itself is only checked below.
            if (!GetString(arguments, key, out current))
            {
                return false;
            }

            // Convert out
            if (current == "true")
            {
                // Only the exact lowercase "true" sets the flag; "True" or "1" leave it false.
                value = true;
            }
            else
            {
                value = false;
            }

            // Done
            return true;
        }

        #endregion
    }
}
