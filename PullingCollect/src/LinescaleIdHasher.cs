/*
 * Derives a short id from the last three octets of a 17-character BLE address and turns such an id
 * into a SHA-1 hex hash. BleAddressToIdOrNull returns null for any input that does not fit the
 * format. IdToHash throws for such input, lowercases the id, appends SaltBytes and hashes the
 * result.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PullingCollect
{
    internal static class LinescaleIdHasher
    {
        private static readonly Regex formatRegex = new Regex(
            "^[\\da-f]{2}:[\\da-f]{2}:[\\da-f]{2}$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static bool IsValidFormat(string str) => formatRegex.IsMatch(str ?? String.Empty);

        /// <summary>
        /// Example: " aa:bb:cc:dd:ee:ff " trims to 17 characters, and Substring(9) yields
        /// "dd:ee:ff". Any other length, or non-hex octets, returns null.
        /// </summary>
        internal static string BleAddressToIdOrNull(string fullBleAddress)
        {
            // The id is the end part of the BLE address.
            // Here we trim the beginning.
            string trimmed = fullBleAddress?.Trim();
            if (trimmed?.Length != 17)
                return null;
            string id = trimmed.Substring(9);
            if (!IsValidFormat(id))
                return null;
            return id;
        }

        // Do not modify these bytes arbitrarily!
        // The algorithm must not be changed!
        private static readonly byte[] SaltBytes = new byte[]{ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        internal static string IdToHash(string id)
        {
            if (!IsValidFormat(id))
                throw new ArgumentException("Invalid id!");

            // Lowercasing makes "DD:EE:FF" and "dd:ee:ff" hash the same.
            string modif = id.ToLowerInvariant();

            byte[] bytesToHash = Encoding.ASCII.GetBytes(modif)
                .Concat(SaltBytes).ToArray();
            using (SHA1 shaManaged = new SHA1Managed())
            {
                byte[] hashBytes = shaManaged.ComputeHash(bytesToHash);
                // Each of the 20 SHA-1 bytes becomes two lowercase hex digits, giving a
                // 40-character string.
                return String.Join(String.Empty, hashBytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }
}
