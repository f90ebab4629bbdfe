/*
 * Holds tuning constants and small pure formulas for belt effects: stacking multipliers, cooldown
 * checks, a survive-at-one-health clamp and a halved breeding count. SelfTest runs worked cases
 * through the formulas and returns the labels of those that fail, so an empty list means all
 * passed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBeltAWRules
    {
        internal const float HideCut = 0.25f;
        internal const float SprintMul = 1.2f;
        internal const float MarkMul = 1.4f;
        internal const float CdMul = 0.6f;
        internal const float StealthMul = 0.5f;
        internal const float RoarRange = 6f;
        internal const float RoarForce = 30f;
        internal const float ClawPer = 0.3f;
        internal const float FangDps = 3f;
        internal const float FangSec = 5f;
        internal const float FearSlow = 0.3f;
        internal const float FearSec = 3f;
        internal const float LastStandCd = 600f;
        internal const float TameMul = 2f;
        internal const float RangeMul = 1.3f;
        internal const float DurMul = 1.4f;
        internal const float AttractMul = 1.4f;
        internal const float PackRange = 20f;
        internal const float PetDmgPer = 0.3f;
        internal const float PetArmorCut = 0.3f;
        internal const float PetSpeed = 0.25f;
        internal const float FuryBonus = 0.5f;
        internal const float FurySec = 8f;
        internal const float FuryRange = 15f;
        internal const float BondCd = 300f;
        internal const int LoveHalf = 2;

        /// <summary>
        /// Linear stacking per copy: Up(1, 0.3) = 1.3, Up(2, 0.3) = 1.6; zero or negative counts
        /// give 1.
        /// </summary>
        internal static float Up(int n, float per)
        {
            return n > 0 ? 1f + per * n : 1f;
        }

        /// <summary>
        /// Reduction capped at 80%, so the result never drops below 0.2: Down(1, 0.25) = 0.75,
        /// Down(4, 0.25) = 0.2.
        /// </summary>
        internal static float Down(int n, float per)
        {
            return n > 0 ? 1f - Mathf.Min(0.8f, per * n) : 1f;
        }

        /// <summary>
        /// A negative last time means never used, so the first use is always ready.
        /// </summary>
        internal static bool Ready(float now, float last, float cd)
        {
            return last < 0f || now - last >= cd;
        }

        /// <summary>
        /// Lethal damage is cut to leave exactly 1 health: Survive(100, 40) = 39; at 1 health or
        /// less, damage passes through unchanged.
        /// </summary>
        internal static float Survive(float dmg, float hp)
        {
            return hp > 1f && dmg >= hp ? Mathf.Max(0f, hp - 1f) : dmg;
        }

        internal static int Love(int baseLove)
        {
            // Halves rounding up, never above the base and never below 1: Love(4) = 2, Love(3) =
            // 2, Love(1) = 1, Love(0) = 1.
            return Mathf.Max(1, Mathf.Min(baseLove, Mathf.CeilToInt(baseLove * 0.5f)));
        }

        internal static List<string> SelfTest()
        {
            List<string> bad = new List<string>();
            if (Survive(100f, 40f) != 39f || Survive(10f, 40f) != 10f)
            {
                bad.Add("przeżycie z 1 zdrowia");
            }

            if (Love(4) != 2 || Love(1) != 1)
            {
                bad.Add("rozmnażanie 2× częściej");
            }

            if (Mathf.Abs(Down(1, HideCut) - 0.75f) > 0.0001f || Mathf.Abs(Up(1, 0.3f) - RangeMul) > 0.0001f)
            {
                bad.Add("mnożniki");
            }

            return bad;
        }
    }
}
