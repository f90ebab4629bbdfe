/*
 * Stateless checks for species matching, snowy weather names, server-sent masks and finite floats.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaBiomeRules
    {
        internal static bool SpeciesMatches(string prefab, string key)
        {
            // Matches a key case-insensitively: the special key dvergermage covers three mage
            // prefabs. Any other key matches an equal prefab or one that continues with '_'. For
            // example, "Wolf" matches "Wolf_cub" but not "Wolfy".
            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(key)) return false;
            if (string.Equals(key, "dvergermage", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(prefab, "DvergerMageFire", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(prefab, "DvergerMageIce", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(prefab, "DvergerMageSupport", StringComparison.OrdinalIgnoreCase)))
                return true;
            return string.Equals(prefab, key, StringComparison.OrdinalIgnoreCase) ||
                   prefab.Length > key.Length && prefab[key.Length] == '_' &&
                   prefab.StartsWith(key, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool SnowWeather(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                   (name.IndexOf("blizzard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("snowstorm", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        internal static bool ServerMaskAllowed(long sender, long server, int mask, int count)
        {
            // Accepts the mask only from a known nonzero server. The count must be 1 to 30, which
            // keeps the shift in range, and the mask must fit in count bits; e.g. count 3 allows 0
            // to 7.
            return server != 0L && sender == server && count > 0 && count < 31 && mask >= 0 && mask >> count == 0;
        }

        internal static bool Finite(float x)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x);
        }
    }
}
