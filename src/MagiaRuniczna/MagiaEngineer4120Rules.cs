/*
 * Tuning values for where a spear sticks, how the bell yoke and swing behave, and how fast a
 * flying spear falls. Also the sound-name keywords for the bell, listed in order of preference,
 * with a self-check on that order.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using MagiaRuniczna;

namespace MagiaRuniczna
{
    internal static class MagiaEngineer4120Rules
    {
        internal const float StickDown = 0.55f;
        internal const float StickBack = 1.05f;
        internal const float StickDepth = 0.28f;

        internal const bool CauldronCut = false;

        internal const bool SpearVanillaLook = true;

        internal const bool TreeFarLod = false;

        internal const float YokeDrop = 0.06f;
        internal const float BellSwingDeg = 14f;
        internal const float BellSwingSpeed = 2.6f;
        internal const float FallNear = 0.25f;
        internal const float FallFar = 1.00f;
        internal const float MaxFlySec = 6f;
        internal const float FallFullCharge = 0.05f;

        /// <summary>
        /// Charge is clamped to 0–1 and turns into a fall factor from 1 down to 0.05, the
        /// FallFullCharge value; charge 0.5 gives 0.525.
        /// </summary>
        internal static float FallByCharge(float charge)
        {
            float c = charge < 0f ? 0f : (charge > 1f ? 1f : charge);
            return 1f + -0.95f * c;
        }

        internal static readonly string[] BellSfxKeys = new[]
        {
            "gong", "bell", "chime", "ding", "metal"
        };

        /// <summary>
        /// why holds a description either way; true only when there are at least three keys, "gong"
        /// is first and "bell" is second.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = BellSfxKeys.Length >= 3
                && BellSfxKeys[0] == "gong" && BellSfxKeys[1] == "bell"
                ? "dzwon: gong, dzwon, dzwonek, potem metal"
                : "lista dzwiekow dzwonu";
            return BellSfxKeys.Length >= 3 && BellSfxKeys[0] == "gong" && BellSfxKeys[1] == "bell";
        }
    }
}
