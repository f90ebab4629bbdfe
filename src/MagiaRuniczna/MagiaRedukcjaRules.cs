/*
 * Turns a target's energy fill into the seconds a Redukcja hold needs to break it, linearly from 2
 * s when empty to 6 s when full. SelfTest checks the empty, full and half points.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>703 Redukcja.</summary>
    internal static class MagiaRedukcjaRules
    {
        internal const float ReachMax = 8f;
        internal const float WeakestSeconds = 2f;
        internal const float StrongestSeconds = 6f;

        /// <summary>Pusty limit 2 s, pełny energii 6 s (liniowo).</summary>
        internal static float BreakSeconds(float energy, float capacity)
        {
            // A capacity that is zero, negative or NaN, and a NaN or infinite energy, all fall
            // back to the shortest 2 s.
            if (!(capacity > 0f) || float.IsNaN(energy) || float.IsInfinity(energy))
                return WeakestSeconds;
            // Example: 300 of 400 gives 0.75, so 2 + 4·0.75 = 5 s. Over-full and negative energies
            // are clamped to 6 s and 2 s.
            float f = energy / capacity;
            if (f < 0f) f = 0f;
            if (f > 1f) f = 1f;
            return WeakestSeconds + (StrongestSeconds - WeakestSeconds) * f;
        }

        internal static bool SelfTest(out string detail)
        {
            if (Math.Abs(BreakSeconds(0f, 100f) - 2f) > 0.001f) { detail = "empty 2s"; return false; }
            if (Math.Abs(BreakSeconds(100f, 100f) - 6f) > 0.001f) { detail = "full 6s"; return false; }
            if (Math.Abs(BreakSeconds(50f, 100f) - 4f) > 0.001f) { detail = "half 4s"; return false; }
            detail = "703 Redukcja rules 8 m / 2–6 s";
            return true;
        }
    }
}
