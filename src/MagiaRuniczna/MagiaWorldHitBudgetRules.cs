using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Liczba trafień, na które starcza puli: suma / koszt jednego, zaokrąglone w dół.
    /// Koszt 0 = bez limitu; niepoprawne lub ujemne wartości = zero.
    /// </summary>
    internal static class MagiaWorldHitBudgetRules
    {
        internal static int Affordable(float pool, float perHit)
        {
            // NaN, infinite or negative inputs give 0 hits.
            if (float.IsNaN(pool) || float.IsInfinity(pool) || pool < 0f
                || float.IsNaN(perHit) || float.IsInfinity(perHit) || perHit < 0f)
            {
                return 0;
            }
            if (perHit == 0f)
            {
                // A per-hit cost of zero means hits are unlimited.
                return int.MaxValue;
            }
            // Rounds down in double precision, e.g. pool 10, cost 3 gives 3; large ratios are
            // capped at int.MaxValue.
            double n = Math.Floor((double)pool / perHit);
            return n > int.MaxValue ? int.MaxValue : (int)n;
        }
    }
}
