using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Ułamek paska czasu słupa: zakotwiczony słup ma pasek pełny, inaczej pozostała część
    /// przycięta do [0, 1]; NaN i nieskończoność dają 0.
    /// </summary>
    internal static class MagiaPillarTimerRules
    {
        internal static float Fraction(bool anchored, float remaining)
        {
            // An anchored pillar never runs down, so its bar stays full regardless of the
            // remaining value.
            if (anchored) return 1f;
            return float.IsNaN(remaining) || float.IsInfinity(remaining)
                ? 0f
                : Math.Max(0f, Math.Min(1f, remaining));
        }
    }
}
