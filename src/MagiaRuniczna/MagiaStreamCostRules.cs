/*
 * Works out the cost of a stream as the amount times a scale held between 0.05 and 2. An amount
 * that is NaN, infinite or not above zero costs 0; a scale that is NaN, infinite or not above zero
 * falls back to 0.25. Example: amount 10 and scale 5 give 10 × 2 = 20.
 */
using BepInEx.Configuration;
using UnityEngine;
using ZRpc = global::ZRpc;

namespace MagiaRuniczna
{
    /// <summary>Koszt strumienia: ilość Y pomnożona przez skalę przyciętą do dozwolonego zakresu.</summary>
    internal static class MagiaStreamCostRules
    {
        internal const float DefaultScale = 0.25f;
        internal const float MinScale = 0.05f;
        internal const float MaxScale = 2f;
        internal const string ScaleKey = "StrumienKosztSkalaV1";

        internal static float Cost(float y, float scale)
        {
            if (float.IsNaN(y) || float.IsInfinity(y) || y <= 0f) return 0f;
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f) scale = DefaultScale;
            if (scale < MinScale) scale = MinScale;
            if (scale > MaxScale) scale = MaxScale;
            return y * scale;
        }
    }

    internal static class MagiaStreamStartRules
    {
        /// <summary>
        /// While the stream is starting, a positive need does not require eitr.
        /// </summary>
        internal static bool NeedsEitr(bool streamStart, float need) => need > 0f && !streamStart;
    }
}
