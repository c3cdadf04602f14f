/*
 * Converts between byte arrays and uppercase hex text using two 256-entry lookup tables that are
 * built once when the type is initialized.
 */
using System;

namespace MelneVan.ThinClient.Util
{
    /// <summary>
    /// Converts between byte arrays and hex strings.
    /// </summary>
    internal static class Hex
    {
        /// <summary>
        /// Marks table slots for characters that are not hex digits.
        /// </summary>
        private const uint INVALID_CHAR = 0xffffffff;

        /// <summary>
        /// Each entry packs the two characters of the byte's "X2" form, the first in the low 16
        /// bits and the second in the high 16 bits. For example, 0xAB is stored as 'A' | 'B'
        /// &lt;&lt; 16.
        /// </summary>
        private static uint[] CreateByteToHexLookup()
        {
            uint[] result = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                string s = i.ToString("X2");
                result[i] = ((uint)s[0]) + ((uint)s[1] << 16);
            }
            return result;
        }
        private static readonly uint[] byteToHexLookup = CreateByteToHexLookup();

        public static string ByteArrayToHex(byte[] bytes)
        {
            var lookup = byteToHexLookup;
            // An empty array produces an empty string.
            var result = new char[bytes.Length * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                var val = lookup[bytes[i]];
                result[2 * i] = (char)val;
                result[2 * i + 1] = (char)(val >> 16);
            }
            return new string(result);
        }

        /// <summary>
        /// Null is treated as empty and yields an empty array. Each pair of characters forms one
        /// byte, high nibble first, so "1f" gives 1*16+15 = 31.
        /// </summary>
        public static byte[] HexToByteArray(string hex)
        {
            if (hex == null)
            {
                hex = "";
            }
            if (hex.Length % 2 == 1)
            {
                throw new ArgumentException("Hex data an odd number of digits");
            }
            var arr = new byte[hex.Length >> 1];
            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((HexCharToInt(hex[i << 1]) << 4) + (HexCharToInt(hex[(i << 1) + 1])));
            }
            return arr;
        }

        /// <summary>
        /// Maps both the uppercase and the lowercase form of each digit to its value, and marks
        /// every other slot as invalid.
        /// </summary>
        private static uint[] CreateHexToNibbleLookup()
        {
            uint[] result = new uint[256];

            for (uint i = 0; i < 256; i++)
            {
                result[i] = INVALID_CHAR;
            }

            for (uint i = 0; i < 0x10; i++)
            {
                var c = i.ToString("X")[0];
                result[char.ToUpper(c)] = i;
                result[char.ToLower(c)] = i;
            }

            return result;
        }
        private static readonly uint[] hexToNibbleLookup = CreateHexToNibbleLookup();

        private static uint HexCharToInt (char hex) {
            // Characters above 255 are rejected here, so the index into the 256-entry table always
            // stays in range.
            if (hex > 255)
            {
                throw new ArgumentException("Invalid hex character");
            }
            var val = hexToNibbleLookup[hex % 256];
            if (val == INVALID_CHAR) {
                throw new ArgumentException("Invalid hex character");
            }
            return val;
        }
    }
}
