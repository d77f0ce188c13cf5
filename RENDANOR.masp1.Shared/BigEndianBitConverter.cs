/*
 * Converts numbers to and from byte arrays in big-endian order on any machine by wrapping
 * BitConverter. GetBytes reverses BitConverter's native result on little-endian hosts. The To
 * methods copy the needed bytes into a fresh array, put them in native order and let BitConverter
 * read them from index 0.
 */
using System;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// BitConverter with big-endian (network) byte order, independent of the machine.
    /// </summary>
    public class BigEndianBitConverter
    {
        public static byte[] GetBytes(short value) { return Ordered(BitConverter.GetBytes(value)); }
        public static byte[] GetBytes(ushort value) { return Ordered(BitConverter.GetBytes(value)); }
        public static byte[] GetBytes(int value) { return Ordered(BitConverter.GetBytes(value)); }
        /// <summary>
        /// Example: 0x12345678 gives {0x12, 0x34, 0x56, 0x78} on every host.
        /// </summary>
        public static byte[] GetBytes(uint value) { return Ordered(BitConverter.GetBytes(value)); }
        public static byte[] GetBytes(long value) { return Ordered(BitConverter.GetBytes(value)); }
        public static byte[] GetBytes(ulong value) { return Ordered(BitConverter.GetBytes(value)); }
        public static byte[] GetBytes(float value) { return Ordered(BitConverter.GetBytes(value)); }
        public static byte[] GetBytes(double value) { return Ordered(BitConverter.GetBytes(value)); }

        public static short ToInt16(byte[] value, int startIndex) { return BitConverter.ToInt16(Slice(value, startIndex, 2), 0); }
        public static ushort ToUInt16(byte[] value, int startIndex) { return BitConverter.ToUInt16(Slice(value, startIndex, 2), 0); }
        public static int ToInt32(byte[] value, int startIndex) { return BitConverter.ToInt32(Slice(value, startIndex, 4), 0); }
        public static uint ToUInt32(byte[] value, int startIndex) { return BitConverter.ToUInt32(Slice(value, startIndex, 4), 0); }
        public static long ToInt64(byte[] value, int startIndex) { return BitConverter.ToInt64(Slice(value, startIndex, 8), 0); }
        public static ulong ToUInt64(byte[] value, int startIndex) { return BitConverter.ToUInt64(Slice(value, startIndex, 8), 0); }
        public static float ToSingle(byte[] value, int startIndex) { return BitConverter.ToSingle(Slice(value, startIndex, 4), 0); }
        public static double ToDouble(byte[] value, int startIndex) { return BitConverter.ToDouble(Slice(value, startIndex, 8), 0); }

        private static byte[] Ordered(byte[] bytes)
        {
            // On a big-endian host the native order already matches, so the bytes pass through
            // unchanged. The reversal works in place on the array it is given.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        private static byte[] Slice(byte[] value, int startIndex, int length)
        {
            byte[] bytes = new byte[length];
            // Copying first keeps the reversal from touching the caller's array. Array.Copy throws
            // if fewer than length bytes follow startIndex.
            Array.Copy(value, startIndex, bytes, 0, length);
            return Ordered(bytes);
        }
    }
}
