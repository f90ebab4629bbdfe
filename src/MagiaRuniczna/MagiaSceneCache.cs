/*
 * Caches the scene-wide searches for rune stones and vegvisirs for 10 s of unscaled time, so
 * frequent callers share one FindObjectsOfType result per type. A returned array may still hold
 * objects destroyed since the last search.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSceneCache
    {
        internal const float Ttl = 10f;
        /// <summary>
        /// The −99 start value and the null check force a search on first use.
        /// </summary>
        private static float s_stonesAt = -99f;
        private static float s_vegsAt = -99f;
        private static RuneStone[] s_stones;
        private static Vegvisir[] s_vegs;

        internal static RuneStone[] RuneStones()
        {
            if (s_stones == null || Time.unscaledTime - s_stonesAt > Ttl)
            {
                s_stones = UnityEngine.Object.FindObjectsOfType<RuneStone>();
                s_stonesAt = Time.unscaledTime;
            }
            return s_stones;
        }

        internal static Vegvisir[] Vegvisirs()
        {
            if (s_vegs == null || Time.unscaledTime - s_vegsAt > Ttl)
            {
                s_vegs = UnityEngine.Object.FindObjectsOfType<Vegvisir>();
                s_vegsAt = Time.unscaledTime;
            }
            return s_vegs;
        }
    }
}
