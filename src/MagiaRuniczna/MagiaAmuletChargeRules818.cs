/*
 * Token bucket. It refills by elapsed time up to burst, then grants at most maxPerCall from the
 * available tokens.
 */
using System;

namespace MagiaRuniczna;

internal static class MagiaAmuletChargeRules818 {
    /// <summary>
    /// Example: tokens 80, a 1 s gap at 40/s and want 100 grant 50, leaving 30. If no time has
    /// passed, there is no refill and at stays put.
    /// </summary>
    internal static float Take(ref float tokens, ref float at, float now, float want, float maxPerCall, float ratePerSec, float burst) {
        if (!(want > 0f) || float.IsInfinity(want)) return 0f;
        float dt = now - at;
        if (dt > 0f) {
            tokens = Math.Min(burst, tokens + dt * ratePerSec);
            at = now;
        }
        float got = Math.Min(Math.Min(want, maxPerCall), Math.Max(0f, tokens));
        tokens -= got;
        return got;
    }
}
