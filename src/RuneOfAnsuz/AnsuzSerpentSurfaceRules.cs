/*
 * Arithmetic for where the serpent floats. SurfaceDepth picks the swim depth at the surface,
 * SwimDepthField adds any dive depth on top of it, and CenterAboveWater turns a swim depth into
 * the height of the model centre above water.
 */
using System;

namespace RuneOfAnsuz
{
    internal static class AnsuzSerpentSurfaceRules
    {
        internal const string Key = "WazPowierzchniaV1";
        internal const float SurfaceSwimDepth = 0.6f;
        internal const float ModelCenterAboveFeet = 0.45f;
        internal const float ModelRadius = 0.35f;

        internal static float SurfaceDepth(bool on, float baseSwim)
        {
            // With the key on, the depth is capped at 0.6: a base of 1.2 gives 0.6 and 0.4 stays
            // 0.4. A NaN or non-positive base gives 0.6.
            if (!on) return baseSwim;
            if (float.IsNaN(baseSwim) || baseSwim <= 0f) return SurfaceSwimDepth;
            return Math.Min(baseSwim, SurfaceSwimDepth);
        }

        // Nurkowanie pozostaje odstępem od głębokości powierzchni.
        internal static float SwimDepthField(bool on, float baseSwim, float depth)
        {
            return SurfaceDepth(on, baseSwim) + (depth > 0f ? depth : 0f);
        }

        // Wysokość środka modelu nad wodą przy danej głębokości zanurzenia.
        internal static float CenterAboveWater(float swimDepth)
        {
            return ModelCenterAboveFeet - swimDepth;
        }
    }
}
