/*
 * Limits the extra boat thrust from Laguz with pure arithmetic. Sail and row power form a budget
 * of ThrustCap times their sum, and thrust already raised by multipliers counts against it. Speed
 * scales as the square root of the thrust ratio. Negative inputs count as zero and multipliers
 * below 1 count as 1.
 */
using System;
using HarmonyLib;
using JotunnUtils = Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfLaguz
{
    // Budżet dodatkowego ciągu łodzi pod Laguzem.
    internal static class LaguzBoatBudget
    {
        internal const float MaxSpeedBonus = 0.20f;
        /// <summary>
        /// sqrt(1.44) = 1.2, so using the whole budget gives the 20% of MaxSpeedBonus.
        /// </summary>
        internal const float ThrustCap = 1.44f;
        internal const float TailwindAngle = 0.70f;

        internal static float SpeedRatio(float thrustRatio) => thrustRatio <= 0f ? 0f : (float)Math.Sqrt(thrustRatio);

        /// <summary>
        /// Example: with sail 1, row 0 and sailMul 1, the result is 1.44 − 1 = 0.44; with sailMul
        /// 1.3 it is 0.14; at 1.44 or above it is 0.
        /// </summary>
        internal static float MaxExtraThrust(float sail, float row, float sailMul, float rowMul)
        {
            float totalPower = Math.Max(0f, sail) + Math.Max(0f, row);
            if (totalPower <= 0f) return 0f;
            float unmodifierPoweredThrust = Math.Max(0f, sail) * Math.Max(1f, sailMul) +
                                            Math.Max(0f, row) * Math.Max(1f, rowMul);
            return Math.Max(0f, ThrustCap * totalPower - unmodifierPoweredThrust);
        }

        internal static float TailwindThrust(float windIntensity, float sailForceFactor, float sailSize)
        {
            float wind = Math.Max(0f, Math.Min(1f, windIntensity));
            // Wind is clamped to 0..1, and even calm air keeps a quarter share: 0.7 × 0.25 = 0.175
            // per unit of force × size.
            return TailwindAngle * (0.25f + 0.75f * wind) * Math.Max(0f, sailForceFactor) * Math.Max(0f, sailSize);
        }

        internal static float MaxExtraThrustFav(
            float sail,
            float row,
            float sailMul,
            float rowMul,
            float tailwind)
        {
            float built = Math.Max(0f, sail);
            float oars = Math.Max(0f, row);
            float effectiveWind = float.IsNaN(tailwind) ? 0f : Math.Max(0f, tailwind);
            // Tailwind is not added to sail and row; it raises the budget only when it exceeds
            // their sum. A NaN tailwind counts as 0.
            float availableWeight = Math.Max(built + oars, effectiveWind);
            if (availableWeight <= 0f) return 0f;

            float weightedThrust = built * Math.Max(1f, sailMul) + oars * Math.Max(1f, rowMul);
            return Math.Max(0f, ThrustCap * availableWeight - weightedThrust);
        }

        /// <summary>
        /// Acceleration times the time step, capped by the budget; a negative acceleration or dt
        /// gives 0.
        /// </summary>
        internal static float ClampPush(float requestedAccel, float dt, float maxExtraThrust) =>
            Math.Min(Math.Max(0f, requestedAccel) * Math.Max(0f, dt), Math.Max(0f, maxExtraThrust));

        // Zwraca względny przyrost prędkości wynikający z dodatkowego ciągu.
        internal static float SpeedBonus(float sail, float row, float sailMul, float rowMul, float pushThrust)
        {
            float totalPower = Math.Max(0f, sail) + Math.Max(0f, row);
            if (totalPower <= 0f) return 0f;
            float weightedThrust = Math.Max(0f, sail) * Math.Max(1f, sailMul) +
                                   Math.Max(0f, row) * Math.Max(1f, rowMul) + Math.Max(0f, pushThrust);
            // Example: sail 1, multipliers 1 and push 0.44 give sqrt(1.44) − 1 = 0.2.
            return SpeedRatio(weightedThrust / totalPower) - 1f;
        }
    }
}
