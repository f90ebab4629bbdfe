using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Przyspieszenie pod wiezia Fehu+Kenaz: mnoznik tempa stosowany tylko gdy opcja jest
    // wlaczona i wiez aktywna; przy czynniku 1 wartosci bazowe zostaja bez zmian.
    internal static class MagiaFehuKenazTempoRules
    {
        internal const string Key = "FehuKenazTempoV1";
        internal const float Factor = 1.25f;

        internal static float FactorFor(bool enabled, bool bonded)
        {
            return (enabled && bonded) ? Factor : 1f;
        }

        /// <summary>
        /// Factor 1 returns the base value unchanged; with the bond active a base of 1.2 becomes
        /// 1.5.
        /// </summary>
        internal static float Mult(float baseMult, float factor) { return factor == 1f ? baseMult : baseMult * factor; }
        internal static float Rate(float baseRate, float factor) { return factor == 1f ? baseRate : baseRate * factor; }
        // Nadwyzka mnoznika ponad 1 (0 gdy brak).
        internal static float Extra(float baseMult, float factor)
        {
            float n = Mult(baseMult, factor);
            // Never negative: 0.8*1.25=1.0 gives 0, and 1.2*1.25=1.5 gives 0.5.
            return n > 1f ? n - 1f : 0f;
        }
    }
}
