using System;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// SSV value container structure.
    /// </summary>
    public class SsvValue : IEquatable<SsvValue>
    {
        /// <summary>
        /// Selected data type.
        /// </summary>
        public SsvDataType DataType;

        /// <summary>
        /// Signed integer value.
        /// </summary>
        public int SignedInteger;

        /// <summary>
        /// Unsigned integer value.
        /// </summary>
        public uint UnsignedInteger;

        /// <summary>
        /// Single precision (float) value.
        /// </summary>
        public float SinglePrecision;

        /// <summary>
        /// Double precision value.
        /// </summary>
        public double DoublePrecision;

        /// <summary>
        /// Create SSV value object.
        /// </summary>
        public SsvValue()
        {
            // A new value is a signed integer of zero, so an unset value still has a defined type.
            DataType = SsvDataType.SignedInteger;
        }

        /// <summary>
        /// Create SSV value object and update signed value.
        /// </summary>
        /// <param name="signed">Signed value.</param>
        public SsvValue(int signed)
        {
            DataType = SsvDataType.SignedInteger;
            SignedInteger = signed;
        }

        /// <summary>
        /// Create SSV value object and update unsigned value.
        /// </summary>
        /// <param name="unsigned">Unsigned value.</param>
        public SsvValue(uint unsigned)
        {
            DataType = SsvDataType.UnsignedInteger;
            UnsignedInteger = unsigned;
        }

        /// <summary>
        /// Create SSV value object and update single precision value.
        /// </summary>
        /// <param name="singlePrecision">Float value.</param>
        public SsvValue(float singlePrecision)
        {
            DataType = SsvDataType.SinglePrecision;
            SinglePrecision = singlePrecision;
        }

        /// <summary>
        /// Create SSV value object and update double precision value.
        /// </summary>
        /// <param name="doublePrecision">Double precision value.</param>
        public SsvValue(double doublePrecision)
        {
            DataType = SsvDataType.DoublePrecision;
            DoublePrecision = doublePrecision;
        }

        /// <summary>
        /// Override equal operation.
        /// </summary>
        /// <param name="other">Object to compare.</param>
        /// <returns>True if objects are identical.</returns>
        public bool Equals(SsvValue other)
        {
            // Every field is compared, not only the one named by DataType. Two values of the same
            // type therefore differ if an unused field was set directly. The other value must not
            // be null, because its fields are read without a check.
            if (DataType != other.DataType)
                return false;
            if (SignedInteger != other.SignedInteger)
                return false;
            if (UnsignedInteger != other.UnsignedInteger)
                return false;
            // Floating-point comparison treats NaN as unequal to itself, so a value holding NaN
            // never equals even itself. Positive and negative zero compare equal.
            if (SinglePrecision != other.SinglePrecision)
                return false;
            if (DoublePrecision != other.DoublePrecision)
                return false;
            return true;
        }
    }
}
