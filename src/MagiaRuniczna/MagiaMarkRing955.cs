/*
 * Supplies fixed line widths and one gold colour whose only input is its alpha.
 */
using UnityEngine;

namespace MagiaRuniczna;

// Wspolne szerokosci linii i zloty kolor znacznikow plomien955.
internal static class MagiaMarkRing955
{
    internal const float PointW = 0.028f;
    internal const float HaloW = 0.026f;
    internal const float HaloOuterW = 0.018f;
    internal const float MinW = 0.012f;
    internal const float MaxW = 0.040f;

    /// <summary>
    /// Alpha is clamped to 0..1, so Gold(1.5f) gives full opacity and Gold(-0.2f) full
    /// transparency.
    /// </summary>
    internal static Color Gold(float a)
        => new Color(1.000f, 0.800f, 0.360f, Mathf.Clamp01(a));
}
