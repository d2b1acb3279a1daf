/*
 * Turns a property's hexadecimal hash string into bytes and returns them Base64-encoded.
 */
using DentalConfig;
using DentalShareServiceInterface;
using System;
using System.Linq;

namespace RenriNex
{
    public static class PropertyExtensions
    {
        public static string GetBase64Hash(this PropertyInfo pi)
        {
            return Convert.ToBase64String(StringToByteArray(pi.Hash));
        }

        private static byte[] StringToByteArray(string hex)
        {
            // Decodes each hex pair at even offsets, e.g. "0aff" gives 0x0A and 0xFF; an odd
            // length or non-hex digit throws.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
    }
}
