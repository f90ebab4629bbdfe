/*
 * Holds the Uruz and Berkano belt effect ids and tuning numbers, with pure helpers that turn a
 * copy count into a multiplier or test a threshold; callers supply the counts, skill types,
 * stamina and times.
 */
using UnityEngine;
using SkillType = Skills.SkillType;
namespace MagiaRuniczna {
    // Stałe i reguły efektów Pasa Uruz i Berkano.
    internal static class MagiaBeltUruzBerkanoRules {
        internal const string Arms = "Uruz_2";
        internal const string Drain = "Uruz_3";
        internal const string Pierce = "Uruz_5";
        internal const string Feet = "Uruz_6";
        internal const string LastStand = "Uruz_8";
        internal const string Break = "Uruz_9";
        internal const string Ram = "Uruz_10";

        internal const string Herbs = "Berkano_4";
        internal const string Share = "Berkano_6";
        internal const string Regrow = "Berkano_8";
        internal const string Roots = "Berkano_10";

        internal const float ArmsPer = 0.10f;
        internal const float DrainPer = 0.35f, DrainMax = 0.80f;
        internal const float PiercePer = 0.20f;
        internal const float FeetPer = 0.25f, FeetMax = 0.80f;
        internal const float LastStandPer = 0.15f, LastStandBelow = 0.30f;
        internal const float BreakChance = 0.20f, BreakSeconds = 6f, BreakBonus = 0.15f;
        internal const float RamCooldown = 10f, RamStagger = 4f, RamPushMul = 3f, RamPushMin = 60f;
        internal const float HerbsPer = 0.25f;
        internal const float SharePer = 0.30f, ShareRange = 8f;
        internal const float RegrowSeconds = 4f, RegrowPerSec = 1f;
        internal const float RootsChance = 0.15f, RootsSlow = 0.30f, RootsSeconds = 3f;

        /// <summary>
        /// Reduction grows 0.35 per copy but is capped at 0.80, so two copies give 0.30 and three
        /// already reach the floor of 0.20.
        /// </summary>
        internal static float DrainMul(int n) { return n > 0 ? 1f - Mathf.Min(DrainMax, DrainPer * n) : 1f; }
        /// <summary>
        /// Same shape at 0.25 per copy, e.g. one copy gives 0.75 and four copies hit the 0.20
        /// floor.
        /// </summary>
        internal static float FeetMul(int n) { return n > 0 ? 1f - Mathf.Min(FeetMax, FeetPer * n) : 1f; }
        internal static float Bonus(int n, float per) { return n > 0 ? 1f + per * n : 1f; }
        internal static bool Melee(SkillType s) {
            return s == SkillType.Swords || s == SkillType.Axes || s == SkillType.Clubs
                || s == SkillType.Polearms || s == SkillType.Knives || s == SkillType.Unarmed
                || s == SkillType.Spears;
        }
        /// <summary>
        /// Max stamina must exceed 0.1 before dividing; 20 of 100 is below the 30% line.
        /// </summary>
        internal static bool LowStamina(float sta, float max) { return max > 0.1f && sta / max < LastStandBelow; }
        /// <summary>
        /// A negative last time means the ram was never used, so it is ready at once.
        /// </summary>
        internal static bool RamReady(float now, float last) { return last < 0f || now - last >= RamCooldown; }
    }
}
