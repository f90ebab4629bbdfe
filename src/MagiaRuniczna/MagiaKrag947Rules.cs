/*
 * Constants for the carved side band of the circle: name strings, feature keys, band heights,
 * groove and line widths, and segment and fitting counts. LineHeat turns rune glow into a clamped
 * line brightness, and LineIsCentered checks a height against the fixed line position.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Liniowa ikona rosy na chuście (spec 2026-05-21-krag-liniowa-ikona-947).
    // Ciagly pierscien na boku, okucia 8×.
    internal static class MagiaKrag947Rules
    {
        internal const string SideName = "KragBok947";
        internal const string LineName = "KragBokLinia947";
        internal const string FittingName = "KragBokOkucia947";
        internal const string KLine = "KragBokLiniaV1";
        internal const string KHeat = "KragBokLiniaZharV1";
        internal const bool LineDefault = true;
        internal const bool HeatDefault = true;

        internal const float SideY0 = 0f;           // spod bryly na ziemi
        internal const float SideY1 = 0.11f;
        internal const float CarveDepth = 0.0012f;
        internal const float LineHalf = 0.005f;
        internal const float GrooveHalf = 0.0064f;
        internal const float LineRecess = 0.0008f;
        internal const float SleeveR = 0.505f;
        internal const int Segs = 384;
        internal const int FittingCount = 8;        // spec 2026-06-26: 8× co 45°
        internal const float FitHalfAng = 0.0246f;
        internal const float FriezeMargin = 0.01f;
        internal const float FriezeGap = 0.015f;
        internal const float FriezeH = 0.032f;
        internal const float FriezeY0 = 0.008f;
        internal const float GlyphFrac = 0.6f;
        internal const float StrokeFrac = 0.15f;
        // Bez podestu: płyta leży wprost na boku, bez szczeliny i bez obniżonego spodu.
        internal const float GapHeight = 0f;
        internal const float PlateUnder = 0f;

        // Pierscien w polowie wysokosci boku (SideY0-SideY1).
        internal static float LineY { get { return 0.055f; } }

        internal static float LineHeat(float runeGlow, bool heatOn)
        {
            // With heat off, a fixed 0.16 is returned whatever the glow.
            if (!heatOn)
                return 0.16f;
            // Glow 1 gives 0.50. Glow 2 gives 0.86, which is clamped to 0.70. Glow -1 gives -0.22,
            // which is raised to 0.08.
            float h = 0.14f + 0.36f * runeGlow;
            if (h < 0.08f) h = 0.08f;
            if (h > 0.70f) h = 0.70f;
            return h;
        }

        internal static bool LineIsCentered(float y)
        {
            // The 1e-5 tolerance absorbs float rounding. Since LineY is the literal 0.055, the
            // second test always holds and only y decides the result.
            return Math.Abs(y - LineY) < 1e-5f && Math.Abs(LineY - 0.055f) < 1e-5f;
        }
    }
}
