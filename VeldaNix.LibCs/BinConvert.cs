using System;
using System.Globalization;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Conversions between binary values and their text forms. Hex is upper-case, without
    /// separators.
    /// </summary>
    public static class BinConvert
    {
        public static string ToHex(byte value)
        {
            return value.ToString("X2");
        }

        public static string ToHex(ushort value)
        {
            return value.ToString("X4");
        }

        /// <summary>
        /// A null array gives an empty string.
        /// </summary>
        public static string ToHex(byte[] value)
        {
            if (value == null)
                return "";
            return ToHex(value, (uint)value.Length);
        }

        /// <summary>
        /// The first length bytes of the array, e.g. the part of a response buffer that was filled.
        /// </summary>
        public static string ToHex(byte[] value, uint length)
        {
            if (value == null)
                return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; (i < length) && (i < value.Length); i++)
                sb.Append(value[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Spaces are ignored; an empty or null string gives an empty array. Throws FormatException
        /// for an odd number of digits or a non-hex character.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null)
                return new byte[0];
            hex = hex.Replace(" ", "");
            if ((hex.Length % 2) != 0)
                throw new FormatException("Odd number of hex digits");
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
            return result;
        }

        /// <summary>
        /// Reads a 16-bit value written in hex, e.g. "10" gives 16. An empty string gives 0.
        /// </summary>
        public static ushort HexToWord(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return 0;
            return ushort.Parse(hex, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Reads a 32-bit value written in decimal, or in hex after a "0x" prefix.
        /// </summary>
        public static uint ParseDW(string value)
        {
            value = value.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return uint.Parse(value.Substring(2), NumberStyles.HexNumber);
            return uint.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The ASCII bytes of the string.
        /// </summary>
        public static byte[] AsciiToHex(string value)
        {
            return Encoding.ASCII.GetBytes(value);
        }
    }
}
