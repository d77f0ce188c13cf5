using System.Collections.Generic;

namespace RENDANOR.UcCoreBoot.Lib
{
    /// <summary>
    /// Programming file section.
    /// </summary>
    public class Section
    {
        #region Public Members

        /// <summary>
        /// Section start address.
        /// </summary>
        public uint StartAddress;

        /// <summary>
        /// Section data.
        /// </summary>
        public List<byte> Data;

        /// <summary>
        /// Create a new instance of the Section class.
        /// </summary>
        /// <param name="startAddress"></param>
        /// <param name="data"></param>
        public Section(uint startAddress, List<byte> data)
        {
            this.StartAddress = startAddress;
            // The list is copied, so later changes to the caller's list do not reach the section;
            // a null list throws.
            this.Data = new List<byte>(data);
        }

        #endregion
    }
}
