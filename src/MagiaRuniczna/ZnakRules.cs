/*
 * Helpers for the sign: rotation in 15° steps wrapped to [0, 360), and a warm emission colour
 * scaled by glow, both checked by SelfTest.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Zasady znaku: rotacja o 15 stopni, poświata.</summary>
    internal static class ZnakRules
    {
        internal const float RotStep = 15f;

        internal static float Roll(float deg, int notch)
        {
            if (float.IsNaN(deg) || float.IsInfinity(deg)) deg = 0f;
            // Only the sign of notch counts, so one call moves at most one 15° step.
            float v = deg + (notch > 0 ? ZnakRules.RotStep : notch < 0 ? -ZnakRules.RotStep : 0f);
            // The result wraps into [0, 360): 350 + 15 = 365 gives 5, and 0 − 15 = −15 gives 345.
            v %= 360f;
            if (v < 0f) v += 360f;
            return v;
        }

        /// <summary>RGBA poświaty; glow ograniczony do [0.05, 2].</summary>
        internal static float[] Emission(float glow)
        {
            // NaN or non-positive glow falls back to 0.5; a small positive value is raised to 0.05
            // and values above 2 are cut to 2.
            if (float.IsNaN(glow) || glow <= 0f) glow = 0.5f;
            if (glow < 0.05f) glow = 0.05f;
            if (glow > 2f) glow = 2f;
            // Alpha stays 1; for example, glow 0.5 gives (0.5, 0.39, 0.21, 1).
            return new float[] { 1f * glow, 0.78f * glow, 0.42f * glow, 1f };
        }

        internal static bool SelfTest(out string detail)
        {
            detail = null;
            if (ZnakRules.Roll(0f, 1) != 15f || ZnakRules.Roll(0f, -1) != 345f
                || ZnakRules.Roll(350f, 1) != 5f || ZnakRules.Roll(30f, 0) != 30f
                || ZnakRules.Roll(float.NaN, 1) != 15f)
            { detail = "Roll"; return false; }
            var e = ZnakRules.Emission(0.5f);
            var e2 = ZnakRules.Emission(99f);
            if (Math.Abs(e[0] - 0.5f) > 1e-5f || Math.Abs(e[2] - 0.21f) > 1e-5f
                || e2[0] != 2f || ZnakRules.Emission(float.NaN)[0] != 0.5f)
            { detail = "Emission"; return false; }
            return true;
        }
    }
}
