/*
 * Holds the effect ids and tuning numbers for the Kenaz, Laguz and Raidho belt effects, together
 * with pure helpers that turn copy counts, cooldowns and health into multipliers and yes-or-no
 * decisions. None of it keeps state; callers pass in the current time and values.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBeltKLRRules
    {
        internal const string Ember = "Kenaz_2";
        internal const string Blade = "Kenaz_6";
        internal const string Glow = "Kenaz_7";
        internal const string Thorn = "Kenaz_8";
        internal const string Hearth = "Kenaz_9";
        internal const string Phoenix = "Kenaz_10";
        internal const string WetChild = "Laguz_3";
        internal const string Wave = "Laguz_6";
        internal const string Rain = "Laguz_9";
        internal const string Tide = "Laguz_10";
        internal const string Arrive = "Raidho_2";
        internal const string Sailor = "Raidho_5";
        internal const string Rower = "Raidho_6";
        internal const string Mapper = "Raidho_7";
        internal const string Hull = "Raidho_8";
        internal const string Strike = "Raidho_9";
        internal const string Anchor = "Raidho_10";

        /// <summary>
        /// Fractions used as chances or per-copy rates sit beside flat amounts, cooldowns in
        /// seconds and distances in metres.
        /// </summary>
        internal const float BladeChance = 0.25f;
        internal const float BladeFire = 8f;
        internal const float GlowPer = 0.15f;
        internal const float ThornChance = 0.2f;
        internal const float ThornFire = 10f;
        internal const float HearthHeal = 1f;
        internal const float PhoenixBelow = 0.15f;
        internal const float PhoenixCd = 600f;
        internal const float PhoenixRange = 5f;
        internal const float PhoenixFire = 30f;
        internal const float PhoenixHeal = 30f;
        internal const float WaveChance = 0.15f;
        internal const float WavePush = 2f;
        internal const float RainHeal = 1f;
        internal const float AnchorCd = 600f;
        internal const float ArriveSec = 4f;
        internal const float ArriveCut = 0.6f;
        internal const float StrikeSec = 3f;
        internal const float StrikeBonus = 0.25f;
        internal const float StrikeStagger = 2f;
        internal const float SailPer = 0.12f;
        internal const float RowPer = 0.25f;
        internal const float MapPer = 0.4f;
        internal const float HullCut = 0.3f;
        internal const float JumpMeters = 8f;

        /// <summary>
        /// Returns 1 plus the per-copy rate for each copy, or 1 with no copies. For example, 3
        /// copies at 0.15 give 1.45.
        /// </summary>
        internal static float Mul(int n, float per)
        {
            return n > 0 ? 1f + per * n : 1f;
        }

        /// <summary>
        /// Returns a reduction multiplier capped at max. For example, 2 copies at 0.3 with a max of
        /// 0.5 give 1 − min(0.5, 0.6) = 0.5. Zero or fewer copies give 1.
        /// </summary>
        internal static float Cut(int n, float per, float max)
        {
            return n > 0 ? 1f - Mathf.Min(max, per * n) : 1f;
        }

        /// <summary>
        /// True when a teleport has just ended, or when a single jump moves the player more than 8
        /// metres.
        /// </summary>
        internal static bool Arrived(bool wasTeleporting, bool teleporting, float jump)
        {
            return (wasTeleporting && !teleporting) || jump > JumpMeters;
        }

        internal static bool Ready(float now, float last, float cd)
        {
            return last < 0f || now - last >= cd;
        }

        /// <summary>
        /// Triggers below 15% health. For example, 10 out of 100 gives 0.1, so it fires. A max of 1
        /// or less, or a health of zero or below, never triggers.
        /// </summary>
        internal static bool PhoenixNow(float hp, float max, bool ready)
        {
            return ready && max > 1f && hp > 0f && hp / max < PhoenixBelow;
        }

        /// <summary>
        /// Checks the reasons in a fixed order and returns the first that applies: cooldown, then
        /// disabled portals, then a non-teleportable inventory. Null means the action is allowed.
        /// </summary>
        internal static string AnchorBlock(bool noPortals, bool teleportable, bool ready)
        {
            if (!ready) return "odnawia się";
            if (noPortals) return "portale są zablokowane na tym świecie";
            if (!teleportable) return "Raidho nie przepuści: masz rudę lub metal, których ten serwer nie pozwala przenosić";
            return null;
        }
    }
}
