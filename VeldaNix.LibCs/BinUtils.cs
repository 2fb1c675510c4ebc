using System;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Byte array helpers. Numbers are laid out big-endian.
    /// </summary>
    public static class BinUtils
    {
        public enum PaddMethod
        {
            NULL_BYTES_LEFT
        }

        public static byte[] Copy(byte[] value, int offset, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(value, offset, result, 0, length);
            return result;
        }

        /// <summary>
        /// Pads a shorter array up to minSize, e.g. {0x12, 0x34} to {0x00, 0x00, 0x12, 0x34} with
        /// NULL_BYTES_LEFT; a longer one keeps its last maxSize bytes.
        /// </summary>
        public static byte[] EnsureSize(byte[] value, int minSize, int maxSize, PaddMethod method)
        {
            if (value.Length > maxSize)
                return Copy(value, value.Length - maxSize, maxSize);
            if (value.Length >= minSize)
                return value;
            byte[] result = new byte[minSize];
            Array.Copy(value, 0, result, minSize - value.Length, value.Length);
            return result;
        }

        public static byte[] FromDword(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static byte[] FromQword(ulong value)
        {
            byte[] result = new byte[8];
            for (int i = 7; i >= 0; i--)
            {
                result[i] = (byte)value;
                value >>= 8;
            }
            return result;
        }
    }
}
