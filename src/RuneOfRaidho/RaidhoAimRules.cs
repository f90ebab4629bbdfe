using System;

namespace RuneOfRaidho
{
    // Pure aim math.
    internal static class RaidhoAimRules
    {
        // Hitscan ray length toward a point `along` the view axis and
        // `offsetSquared` off it, with the search sphere of radius `range`.
        //
        // NaN / Infinity inputs and a non-positive range are rejected
        // explicitly: NaN's `>` and `<` both come back false in .NET, so
        // without the check a degenerate input would slip past the guards.
        internal static float RayLength(float offsetSquared, float along, float range)
        {
            if (float.IsNaN(offsetSquared) || float.IsInfinity(offsetSquared) ||
                offsetSquared < 0f ||
                float.IsNaN(along) || float.IsInfinity(along) ||
                float.IsNaN(range) || float.IsInfinity(range) ||
                range <= 0f)
            {
                return 0f;
            }

            // A negative budget means `range` can't reach the point; its
            // square root would NaN out.
            double budget = (double)along * along + (double)range * range - offsetSquared;
            if (budget < 0d)
            {
                return 0f;
            }
            // This is the far intersection of the ray with the sphere. For example, with along 3,
            // offset² 16 and range 5, the result is -3 + √18 ≈ 1.24. A negative result is clamped
            // to 0.
            return (float)System.Math.Max(0d, -along + System.Math.Sqrt(budget));
        }
    }
}
