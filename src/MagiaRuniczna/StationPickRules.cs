/*
 * Sizes the symbol and text in an amulet list row. The icon is 30% of the row width, held between
 * 44 and 64 times the scale. The text starts after the left padding, the gap and the icon, and the
 * glow is 1.5 times the icon, capped at the row height. A scale that is NaN, infinite or not above
 * zero counts as 1.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Rozmiar symbolu w liście amuletów.</summary>
    internal static class StationPickRules
    {
        internal const float OldIcon = 44f;
        internal const float MaxIcon = 64f;
        internal const float WidthShare = 0.30f;
        internal const float PadLeft = 6f;
        internal const float Gap = 6f;
        internal const float PadRight = 10f;
        internal const float MinTextW = 100f;
        internal const float RowH = 78f;
        internal const float GlowShare = 1.5f;
        internal const float IconVPad = 6f;

        /// <summary>
        /// Examples at scale 1: width 190 gives 57; 364 gives 109.2, capped to 64; 100 gives 30,
        /// raised to 44. A width that is NaN, infinite or not above zero gives 44 times the scale,
        /// e.g. 88 at scale 2.
        /// </summary>
        internal static float IconSize(float rowWidth, float sc)
        {
            var s = float.IsNaN(sc) || float.IsInfinity(sc) || sc <= 0f ? 1f : sc;
            if (float.IsNaN(rowWidth) || float.IsInfinity(rowWidth) || rowWidth <= 0f) return OldIcon * s;
            var byWidth = rowWidth * WidthShare;
            var target = MaxIcon * s;
            var floor = OldIcon * s;
            var v = byWidth < target ? byWidth : target;
            return v < floor ? floor : v;
        }

        /// <summary>
        /// With an icon of 57 at scale 1, the text starts at 6 + 6 + 57 = 69.
        /// </summary>
        internal static float TextX(float icon, float sc) => (PadLeft + Gap) * sc + icon;

        /// <summary>
        /// Never below zero: row 190 with icon 57 leaves 190 − 10 − 69 = 111.
        /// </summary>
        internal static float TextWidth(float rowWidth, float icon, float sc)
        {
            var w = rowWidth - PadRight * sc - TextX(icon, sc);
            return w > 0f ? w : 0f;
        }

        /// <summary>
        /// Icon 44 gives a glow of 66; icon 64 would give 96 but is capped at the row height of 78.
        /// </summary>
        internal static float GlowSize(float icon, float sc)
        {
            var cap = RowH * sc;
            var g = icon * GlowShare;
            return g < cap ? g : cap;
        }

        /// <summary>
        /// Row 364 at scale 1: icon 64 plus 6 + 6 padding gives 76, which is at most 78, and the
        /// text has 364 − 10 − 76 = 278, at least 100, so it fits. The comparison is negated, so a
        /// NaN height does not fit.
        /// </summary>
        internal static bool Fits(float rowWidth, float sc, float rowHeight = RowH)
        {
            var icon = IconSize(rowWidth, sc);
            var s = float.IsNaN(sc) || float.IsInfinity(sc) || sc <= 0f ? 1f : sc;
            if (!(icon + IconVPad * 2f * s <= rowHeight * s)) return false;
            return TextWidth(rowWidth, icon, sc) >= MinTextW * s;
        }

        /// <summary>
        /// Counts the checks and reports only the name of the first one that fails.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            var n = 0;
            Action<bool, string> T = (ok, nm) => { n++; if (!ok && bad == null) bad = nm; };

            T(Math.Abs(IconSize(190f, 1f) - 57f) < 0.001f && Math.Abs(IconSize(200f, 1f) - 60f) < 0.001f,
                "wąski ekran: 30% szerokości wiersza");
            T(IconSize(364f, 1f) == MaxIcon && Math.Abs(IconSize(488f, 4f / 3f) - 85.333336f) < 0.001f,
                "szeroki ekran: 64 × skala");
            T(IconSize(100f, 1f) == OldIcon && IconSize(0f, 1f) == OldIcon &&
                IconSize(float.NaN, 1f) == OldIcon && IconSize(300f, float.NaN) == MaxIcon &&
                IconSize(300f, 0f) == MaxIcon && IconSize(-5f, 2f) == 88f,
                "dolna granica i złe liczby");
            T(Math.Abs(TextX(57f, 1f) - 69f) < 0.001f && Math.Abs(TextWidth(190f, 57f, 1f) - 111f) < 0.001f &&
                TextWidth(50f, 64f, 1f) == 0f,
                "początek i szerokość tekstu");
            T(GlowSize(64f, 1f) == 78f && GlowSize(44f, 1f) == 66f && GlowSize(64f, 2f) == 96f &&
                GlowSize(100f, 2f) == 150f && GlowSize(120f, 2f) == 156f,
                "poświata nie wyższa niż wiersz");
            T(Fits(190f, 1f) && Fits(364f, 1f) && Fits(488f, 4f / 3f) && !Fits(120f, 1f),
                "mieści się: 1024 / 1920 / 2560, za wąski nie");
            T(Fits(364f, 1f, 76f) && !Fits(364f, 1f, 75f) && !Fits(364f, 1f, 50f),
                "wysokość wiersza: ikona z zapasem 6 px u góry i u dołu");
            detail = bad == null ? $"ikona listy amuletów ({n} sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
