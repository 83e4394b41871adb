using System;
using System.Collections.Generic;

namespace PullingCollect
{
    /// <summary>
    /// The LineScale 3 devices the product accepts, by the hash of the end of their BLE address
    /// (LinescaleIdHasher). No device is known here, so every LineScale 3 is refused.
    /// </summary>
    internal static class LineScale3DeviceRegistry
    {
        private static readonly HashSet<string> KnownIdHashes = new HashSet<string>(StringComparer.Ordinal);

        internal static bool IsKnownAddress(string bleAddress)
        {
            string id = LinescaleIdHasher.BleAddressToIdOrNull(bleAddress);
            if (id == null)
                return false;
            return KnownIdHashes.Contains(LinescaleIdHasher.IdToHash(id));
        }
    }
}
