/*
 * Turns an accumulated value, era, into effect size: Factor is era/200, Seconds is 180 times that
 * and Radius is 20 times that, at least 1. Era of 1 or below, NaN or infinity gives Factor 0.
 * Example: era 100 gives 0.5, 90 s and radius 10. Add treats NaN, infinite or negative inputs as 0
 * and caps the sum at float.MaxValue.
 */
using System;

namespace MagiaRuniczna;

internal static class NieboScaleRules
{
    internal static bool Ready(float era)
    {
        return !float.IsNaN(era) && !float.IsInfinity(era) && era > 1f;
    }

    internal static float Add(float era, float got)
    {
        float b = (float.IsNaN(era) || float.IsInfinity(era) || era < 0f) ? 0f : era;
        float add = (float.IsNaN(got) || float.IsInfinity(got) || got < 0f) ? 0f : got;
        return (float)Math.Min(float.MaxValue, (double)b + (double)add);
    }

    internal static float Factor(float era)
    {
        if (!Ready(era)) return 0f;
        return era / 200f;
    }

    internal static float Seconds(float era)
    {
        return 180f * Factor(era);
    }

    internal static float Radius(float era)
    {
        return Math.Max(1f, 20f * Factor(era));
    }
}
