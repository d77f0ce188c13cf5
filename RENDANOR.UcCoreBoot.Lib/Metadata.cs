namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Metadata helpers.
    /// </summary>
    internal class Metadata
    {
        #region Internal Members

        /// <summary>
        /// Adds a keyValue-pair to a string.
        /// </summary>
        /// <param name="metaData">String</param>
        /// <param name="key">Key</param>
        /// <param name="text">Text</param>
        /// <param name="arguments">Arguments</param>
        public static void AddKeyValuePair(ref string metaData, string key, string text, params object[] arguments)
        {
            // Prepare
            metaData = metaData.Trim();

            // Separator
            if (metaData.Length > 0)
            {
                // If the text already ends with a comma, no second separator is added; trimming
                // first keeps trailing spaces from hiding it.
                if (metaData[metaData.Length - 1] != ',' /* be nice concerning (missing) separators */)
                {
                    // Example: "A=1" plus key "Padded" with true becomes "A=1, Padded=True".
                    metaData += ", ";
                }
            }

            // Append
            metaData += key + "=" + string.Format(text, arguments);
        }

        #endregion
    }
}
