/*
 * Holds the tuning numbers for the P and E belt passives and four small pure rules: a cooldown
 * check, a big-hit threshold, a lethal-hit clamp and a skill-loss factor. SelfTest runs each rule
 * on fixed inputs and returns the names of the failing checks, an empty list when all pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// CZYSTE liczby i reguly pasow rodu P i E — bez Unity.
    /// </summary>
    internal static class MagiaBeltPERules
    {
        // --- N720: liczby rodu P i E ---------------------------------------
        internal const float CraftBonus = 0.15f;             // Lightning_1
        internal const float SkillKeep = 0.50f;              // Rune_8
        internal const float LootChance = 0.10f;             // Storm_8
        internal const float LootRange = 30f;
        internal const float OmenFrac = 0.40f;               // Truth_4: cios za co najmniej 40% HP
        internal const float OmenCut = 0.50f;
        internal const float OmenSec = 3f;
        internal const float OmenCd = 60f;
        internal const float DodgeChance = 0.10f;            // Storm_2
        internal const float CritChance = 0.10f;             // Dance_2
        internal const float CritMul = 3f;
        internal const float CurseChance = 0.15f;            // Volf_10
        internal const float CurseCut = 0.25f;
        internal const float CurseSec = 5f;
        internal const float FoodSave = 0.10f;               // Forse_9
        internal const float CheatCd = 1200f;                // 20 min
        internal const float CheatSec = 3f;
        internal const float BondHp = 1.5f;                  // Guardian_4
        internal const float ThrallDmg = 0.30f;              // Forse_8
        internal const float ThrallArmor = 0.30f;
        internal const float MarkBonus = 0.20f;              // Volf_5
        internal const float MarkSec = 5f;
        internal const float ThrallSpeed = 0.30f;            // Talking_2
        internal const float ThrallRegen = 0.02f;
        internal const float ThrallFear = 0.30f;
        internal const float LastOrderDmg = 40f;             // Danger_4
        internal const float LastOrderRange = 5f;
        internal const float LastOrderCd = 300f;

        /// <summary>
        /// A negative last time means the ability was never used, so it is ready at once;
        /// Ready(1300, 50, 1200) is true because 1250 ≥ 1200, while now = 500 gives 450 and is
        /// false.
        /// </summary>
        internal static bool Ready(float now, float last, float cd) => last < 0f || now - last >= cd;
        /// <summary>
        /// True when one hit deals at least 40% of max HP: 45 of 100 passes, 30 does not; zero or
        /// negative max HP never counts.
        /// </summary>
        internal static bool BigHit(float dmg, float maxHp) =>
            maxHp > 0f && dmg >= maxHp * OmenFrac;
        /// <summary>Smiertelny cios zostawia 1 HP.</summary>
        internal static float Survive(float dmg, float hp) =>
            hp > 1f && dmg >= hp ? UnityEngine.Mathf.Max(0f, hp - 1f) : dmg;
        /// <summary>
        /// Keeping the skill halves the base factor, so 0.25 becomes 0.125; without keep the factor
        /// passes through unchanged.
        /// </summary>
        internal static float SkillFactor(float baseFactor, bool keep) =>
            keep ? baseFactor * SkillKeep : baseFactor;

        internal static List<string> SelfTest()
        {
            var blad = new List<string>();
            // The halved value is compared with a 1e-5 tolerance; the unkept case is compared
            // exactly because it is returned as given.
            if (Mathf.Abs(SkillFactor(0.25f, true) - 0.125f) > 1e-5f ||
                SkillFactor(0.25f, false) != 0.25f) blad.Add("pamięć ciała");
            if (!BigHit(45f, 100f) || BigHit(30f, 100f)) blad.Add("przeczucie 40%");
            // 500 damage at 30 HP must leave exactly 1 HP, so the clamped damage has to be 29.
            if (Survive(500f, 30f) != 29f) blad.Add("oszukać śmierć");
            if (!Ready(1300f, 50f, CheatCd) || Ready(500f, 50f, CheatCd)) blad.Add("20 min");
            return blad;
        }
    }
}
