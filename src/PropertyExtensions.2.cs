using DentalShareServiceInterface;
using System;
using System.Linq;

namespace RenriNex
{
    public static class PropertyExtensions
    {
        /// <summary>
        /// Decodes a hex hash and re-encodes it as Base64, e.g. "0aff" becomes the bytes 0x0A 0xFF,
        /// then "Cv8=".
        /// </summary>
        public static string GetBase64Hash(this PropertyInfo pi)
        {
            return Convert.ToBase64String(StringToByteArray(pi.Hash));
        }

        /// <summary>
        /// Reads two hex digits per byte; an odd-length string throws on its last single digit, and
        /// an empty string gives an empty array.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
    }
}
