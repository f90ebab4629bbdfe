/*
 * Pure math behind the camera-aim correction: the distance along the camera ray to the water
 * surface and the hand-blocked test, plus SelfTest, which checks both on fixed numbers.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RuneOfTiwaz
{
    internal static class TiwazAimRules
    {
        internal const float BlockedFrac = 0.9f;

        // Where the camera line drops below the water surface before reaching the hit point.
        internal static bool WaterCut(float camY, float forwardY, float waterLevel, float hitDist, out float t)
        {
            t = 0f;
            // Only a camera above the water pointing down by more than 0.01 can cut, which also
            // keeps the divisor away from zero.
            if (!(camY > waterLevel) || !(forwardY < -0.01f))
            {
                return false;
            }
            // E.g. camera at 38, forward y -0.3 and water at 30 give t = -8 / -0.3 ≈ 26.67, which
            // counts only if it is below hitDist.
            t = (waterLevel - camY) / forwardY;
            return t > 0f && t < hitDist;
        }

        // The hand line is blocked when something sits well before its end.
        internal static bool HandBlocked(float hitDist, float len)
        {
            // E.g. with len 20, a hit at 3 blocks, while one at 19 (past 18) does not.
            return len > 0.05f && hitDist < len * BlockedFrac;
        }

        /// <summary>
        /// Returns false with a short label for the first check that fails.
        /// </summary>
        internal static bool SelfTest(out string description)
        {
            float t;
            if (!WaterCut(38f, -0.3f, 30f, 40f, out t) || Mathf.Abs(t - 26.6667f) > 0.01f)
            {
                description = "woda";
                return false;
            }
            if (WaterCut(38f, -0.3f, 30f, 20f, out t) || WaterCut(28f, -0.3f, 30f, 40f, out t) || WaterCut(38f, 0.1f, 30f, 40f, out t))
            {
                description = "woda – fałszywe cięcie";
                return false;
            }
            if (!HandBlocked(3f, 20f) || HandBlocked(19f, 20f))
            {
                description = "dłoń";
                return false;
            }
            description = "cel na wodzie zamiast dna, start z linii celownika przy zasłoniętej dłoni";
            return true;
        }
    }
}
