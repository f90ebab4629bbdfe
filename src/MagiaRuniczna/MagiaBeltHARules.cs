/*
 * Holds the tier keys and tuning numbers for the Dance and Algiz belt bonuses, plus pure helpers
 * with no game state that turn a stack count into a multiplier, check cooldowns, and decide Calm
 * blocking.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    // Stałe i czyste reguły HA#120.
    // Tier: Dance_4..10 Kości/Chłód/Krew/Cisza/Noc/Ostatni Taniec;
    //       Algiz_1..10 Dzicz/Schronienie/Korzenie/Kojenie/Sok/Furia.
    internal static class MagiaBeltHARules
    {
        internal const string Bones = "Dance_4";
        internal const string Chill = "Dance_5";
        internal const string Blood = "Dance_7";
        internal const string Silence = "Dance_8";
        internal const string Night = "Dance_9";
        internal const string LastDance = "Dance_10";

        internal const string Wild = "Algiz_1";
        internal const string Hide = "Algiz_3";
        internal const string Roots = "Algiz_5";
        internal const string Calm = "Algiz_8";
        internal const string Sap = "Algiz_9";
        internal const string Wrath = "Algiz_10";

        internal const float BonesPer = 0.20f;
        internal const float ChillChance = 0.20f;
        internal const float BloodRange = 15f;
        internal const float BloodHeal = 0.25f;
        internal const float SilenceCut = 0.20f;
        internal const float NightPer = 0.15f;
        internal const float LastDanceDmg = 25f;
        internal const float LastDanceRange = 4f;

        internal const float WildPer = 0.20f;
        internal const float HideCut = 0.20f;
        internal const float RootsChance = 0.20f;
        internal const float SapPer = 0.01f;
        internal const float WrathCd = 20f;
        internal const float WrathRange = 5f;
        internal const float WrathDmg = 15f;
        internal const float WrathSlow = 0.5f;
        internal const float WrathSec = 4f;

        /// <summary>
        /// Linear boost per stack; for example, n 3 with per 0.20 gives 1.6, and n 0 or below gives
        /// 1.
        /// </summary>
        internal static float Up(int n, float per)
        {
            return n > 0 ? 1f + per * n : 1f;
        }

        /// <summary>
        /// Reduction per stack, capped at 80%; for example, n 5 with per 0.20 gives 1 − min(0.8,
        /// 1.0) = 0.2.
        /// </summary>
        internal static float Down(int n, float per)
        {
            return n > 0 ? 1f - Mathf.Min(0.8f, per * n) : 1f;
        }

        /// <summary>
        /// A negative last time means never used, so it is ready; for example, now 30, last 5 and
        /// cooldown 20 gives 25 ≥ 20, which is ready.
        /// </summary>
        internal static bool Ready(float now, float last, float cd)
        {
            return last < 0f || now - last >= cd;
        }

        /// <summary>
        /// True only when Calm is on, one side is a player, and the other side's faction is
        /// `AnimalsVeg`.
        /// </summary>
        internal static bool CalmBlocks(bool on, bool oneIsPlayer, Character.Faction otherFaction)
        {
            return on && oneIsPlayer && otherFaction == Character.Faction.AnimalsVeg;
        }
    }
}
