/*
 * Holds tuning constants and small stateless checks for the belt's NM mode: a cooldown test, a
 * low-HP pact test, an immediate-heal amount and a kill test. SelfTest runs sample cases and
 * returns one message per failing rule; an empty list means all passed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Stałe i reguły pasa czarów w trybie NM.
    /// </summary>
    internal static class MagiaBeltNMRules
    {
        internal const float DrainMul = 1.3f;

        internal const float RadiusAdd = 3f;
        internal const float HealShareMul = 2f;
        internal const float GrowMul = 2f;
        internal const float WeakCut = 0.2f;
        internal const float WeakSec = 2f;
        internal const float NowShare = 0.1f;
        internal const float FearSlow = 0.3f;
        internal const float BurstDmg = 15f;
        internal const float BurstRange = 3f;
        /// <summary>Pakt krwi przy &lt; 30% HP.</summary>
        internal const float PactHp = 0.3f;
        internal const float PactMul = 2f;
        internal const int TargetsAdd = 4;
        internal const float RadarMul = 1.4f;
        internal const float TtlAdd = 60f;
        internal const float ChargeMul = 0.6f;
        internal const float WallSec = 10f;
        internal const float HuntBonus = 0.2f;
        internal const float WeakSpotChance = 0.2f;
        internal const float LootChance = 0.25f;
        internal const float AlertRange = 20f;
        internal const float AlertCd = 15f;
        internal const float ChaseSlow = 0.2f;
        internal const float EyeCd = 300f;
        internal const float EyeCharge = 0.05f;

        /// <summary>
        /// A negative last time means the action was never used, so it is ready at once. For
        /// example, with a 300 s cooldown and last = 50, it is ready from now = 350 on.
        /// </summary>
        internal static bool Ready(float now, float last, float cd)
        {
            return last < 0f || now - last >= cd;
        }

        internal static bool Pact(float hp, float maxHp)
        {
            // False when maxHp is zero or less. The comparison is strict, so 30 of 100 HP does not
            // count.
            return maxHp > 0f && hp < maxHp * PactHp;
        }

        internal static float HealNow(float got, bool steady, bool pact)
        {
            // The immediate share is 10% when steady and all of it under the pact, capped at 1.
            // For example, got 10 with steady only gives 1; with steady and pact it is min(1, 1.1)
            // → 10.
            return got * Mathf.Min(1f, (steady ? NowShare : 0f) + (pact ? 1f : 0f));
        }

        internal static bool Killed(float hp, float got)
        {
            // A 0.01 tolerance counts near-exact hits as kills. A target already at 0 HP or below
            // never counts as killed.
            return hp > 0f && got >= hp - 0.01f;
        }

        internal static List<string> SelfTest()
        {
            List<string> f = new List<string>();
            if (!Pact(20f, 100f) || Pact(40f, 100f)) f.Add("Pakt krwi poniżej 30%");
            if (Mathf.Abs(HealNow(10f, true, false) - 1f) > 0.0001f
                || Mathf.Abs(HealNow(10f, true, true) - 10f) > 0.0001f
                || HealNow(10f, false, false) != 0f) f.Add("zwrot od razu");
            if (!Killed(5f, 5f) || Killed(10f, 5f)) f.Add("zabicie przez sferę");
            if (!Ready(400f, 50f, EyeCd) || Ready(100f, 50f, EyeCd)) f.Add("Oko Odyna 5 min");
            return f;
        }
    }
}
