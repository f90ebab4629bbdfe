/*
 * Numeric helpers that turn configured or charged values into clamped ranges, speeds and per-step
 * distances, returning a default when an input is NaN or infinite.
 */
using System;
using MagiaRuniczna;

namespace RuneOfRaidho
{
    internal static class RaidhoFlightRules
    {
        internal static float Setting(float value, float fallback, float min, float max)
        {
            if (!Finite(value))
                return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Range grows with energy per base cost and is capped at maximum before the belt
        /// multiplier. Example: base 10, cost 20 and energy 30 give 15. If the multiplier throws,
        /// the unmultiplied value is kept.
        /// </summary>
        internal static float Range(float energy, float baseCost, float baseRange, float maximum)
        {
            if (!Finite(energy) || !Finite(baseCost) || !Finite(baseRange) || !Finite(maximum) || baseRange <= 0f)
                return 0f;
            maximum = Math.Max(baseRange, maximum);
            if (baseCost <= 0f)
                return baseRange;
            float result = Math.Min(maximum, baseRange * Math.Max(0f, energy) / baseCost);
            try { result *= MagiaBeltPas684.RaidhoSusRangeMul(); } catch (Exception ex) { MagiaLog.Site("Raidho.SusPas", ex); }
            return result;
        }

        internal static float Step(float remaining, float speed, float dt)
        {
            if (!Finite(remaining) || !Finite(speed) || !Finite(dt) || remaining <= 0f || speed <= 0f || dt <= 0f)
                return 0f;
            // dt is capped at 0.05 s so a long frame cannot produce an oversized step.
            return Math.Min(remaining, speed * Math.Min(dt, 0.05f));
        }

        internal static float ChargedRange(float energy, float budget, float baseRange, float maximum)
        {
            if (!Finite(energy) || !Finite(budget) || !Finite(baseRange) || !Finite(maximum)) return 0f;
            maximum = Math.Max(baseRange, maximum);
            if (budget <= 0f) return baseRange;
            // Linear from baseRange to maximum by energy / budget clamped to 0–1. Example: 10 to
            // 30 at half budget gives 20.
            return baseRange + (maximum - baseRange) * Math.Max(0f, Math.Min(1f, energy / budget));
        }

        internal static int Release(float held, float threshold, float energy, float minimum)
        {
            // Returns 0 below threshold, 1 when energy is finite and either minimum is not
            // positive or energy exceeds 0.1, and otherwise 2.
            if (held < threshold) return 0;
            if (Finite(energy) && (minimum <= 0f || energy > 0.1f)) return 1;
            return 2;
        }

        private static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
    }
}
