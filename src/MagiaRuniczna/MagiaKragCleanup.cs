/*
 * Holds spawn-cleanup thresholds and predicates, but the live path does nothing: Apply registers
 * nothing on the Harmony instance, and ShouldRunOnSpawn always returns false.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // 2026-06-30: memorial wycofany -> sprzątanie jednorazowych kręgów
    // zamienione na no-op (stałe zostawione tylko dla rozpoznania wyniku v13).
    internal static class MagiaKragCleanup
    {
        internal const float MinAboveTerrain = 20f;
        internal const float SupportDepth = 25f;
        internal const float SupportRadius = 4f;

        internal static void Apply(Harmony h)
        {
        }

        /// <summary>
        /// A point is stray only with no support below and more than 20 m above terrain; at exactly
        /// 20 m it is not.
        /// </summary>
        internal static bool IsStray(float y, float terrainY, bool supportBelow)
        {
            return !supportBelow && (y - terrainY) > MinAboveTerrain;
        }

        internal static bool ShouldRunOnSpawn_OLD(bool hasFlag, bool isServer)
        {
            return !hasFlag;
        }

        internal static bool ShouldRunOnSpawn(bool hasFlag, bool isServer)
        {
            return false;
        }
    }
}
