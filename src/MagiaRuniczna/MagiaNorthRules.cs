/*
 * Two prefab-name checks. One is an exact, case-sensitive match against three material names. The
 * other accepts "FallenWarrior" or any "FallenWarrior_" prefix regardless of case, and returns
 * false for null or empty names.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaNorthRules
    {
        internal static bool IsBuildingMaterial(string prefab)
        {
            return prefab == "Gold" || prefab == "Frostwood" || prefab == "Ice";
        }

        internal static bool IsWarrior(string prefab)
        {
            return string.Equals(prefab, "FallenWarrior", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(prefab) && prefab.StartsWith("FallenWarrior_", StringComparison.OrdinalIgnoreCase));
        }
    }
}
