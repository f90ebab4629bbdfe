using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Czysta warstwa regułowa: testowalna bez Unity.</summary>
    internal static class MagiaBeltEihwazRules
    {
        internal const string Breath = "Eihwaz_4", Dash = "Eihwaz_5", Swim = "Eihwaz_6",
            AirJump = "Eihwaz_8", Heavy = "Eihwaz_9", Trip = "Eihwaz_10";
        internal const float BreathPer = 0.15f, BreathMax = 0.60f, DashPer = 0.08f,
            DashAccelMul = 1.5f, SwimPer = 0.15f, HeavyChance = 0.25f, HeavySlow = 0.30f,
            HeavySeconds = 3f, TripStaggerMul = 2f,
            AirJumpMinAir = 0.12f, AirJumpPower = 1.1f;

        /// <summary>Mnożnik kosztu wytrzymałości (mniejszy = taniej) dla ruchu;
        /// 1 = brak pasa lub inna czynność. Obniżka ograniczona do 60%.</summary>
        internal static float StaminaMul(int copies, bool movement)
        {
            // Only movement is discounted; with no copies, or for other actions, the multiplier
            // stays 1.
            if (!movement || copies <= 0) return 1f;
            // Each copy saves 15%, capped at 60%, for example 3 copies give 0.55 and 5 copies give
            // 0.40.
            return 1f - Mathf.Min(BreathMax, BreathPer * copies);
        }

        /// <summary>
        /// Run speed rises 8% per copy without a cap, for example 3 copies give 1.24.
        /// </summary>
        internal static float RunMul(int copies) { return copies > 0 ? 1f + DashPer * copies : 1f; }
        internal static float SwimMul(int copies) { return copies > 0 ? 1f + SwimPer * copies : 1f; }

        /// <summary>Skok w powietrzu pod pasem: tylko w locie (nie na ziemi,
        /// nie w wodzie, min. 0,12 s w powietrzu), raz na lot.</summary>
        internal static bool MayAirJump(bool on, bool pressed, bool grounded, bool swimming,
            float airTime, bool used, bool raidhoHand)
        {
            // All conditions must hold together; the used flag limits this to one air jump per
            // flight.
            return on && pressed && !grounded && !swimming
                   && airTime >= AirJumpMinAir && !used && !raidhoHand;
        }
    }
}
