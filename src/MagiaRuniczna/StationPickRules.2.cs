using System;

namespace MagiaRuniczna
{
    /// <summary>Reguły wiersza listy amuletów przy stacji: ikona, złota poświata i nazwa runy.</summary>
    internal static class StationPickRules
    {
        internal const float OldIcon = 44f;
        internal const float MaxIcon = 64f;
        /// <summary>Udział szerokości wiersza przypadający na bok ikony.</summary>
        internal const float WidthShare = 0.3f;
        internal const float PadLeft = 6f;
        internal const float Gap = 6f;
        internal const float PadRight = 10f;
        internal const float MinTextW = 100f;
        /// <summary>Wysokość wiersza listy (pikselowa siatka Canvasa, bez mnożenia ekranu).</summary>
        internal const float RowH = 78f;
        internal const float GlowShare = 1.5f;
        /// <summary>Pionowy zapas ikony w wierszu, u góry i u dołu.</summary>
        internal const float IconVPad = 6f;

        /// <summary>Bok ikony w danym wierszu: 30% jego szerokości, ale nie więcej niż 64 × skala i nie mniej niż 44 × skala.</summary>
        internal static float IconSize(float rowWidth, float sc)
        {
            // A bad scale falls back to 1.
            float s = float.IsNaN(sc) || float.IsInfinity(sc) || sc <= 0f ? 1f : sc;
            // An unusable width yields the minimum side.
            if (float.IsNaN(rowWidth) || float.IsInfinity(rowWidth) || rowWidth <= 0f) return OldIcon * s;
            float share = rowWidth * WidthShare;
            float max = MaxIcon * s;
            float old = OldIcon * s;
            // 30% of the width is clamped to 44..64 times scale; e.g. 190 gives 57 and 364 gives
            // 64.
            float v = share < max ? share : max;
            return v < old ? old : v;
        }

        /// <summary>Gdzie zaczyna się nazwa runy: po ikonie i jej odstępie, zawsze w tym samym miejscu.</summary>
        internal static float TextX(float icon, float sc) { return (PadLeft + Gap) * sc + icon; }

        /// <summary>Ile szerokości zostaje nazwie: od startu tekstu do prawego marginesu.</summary>
        internal static float TextWidth(float rowWidth, float icon, float sc)
        {
            // For example, width 190 with icon 57 leaves 190 − 10 − 69 = 111.
            float w = rowWidth - PadRight * sc - TextX(icon, sc);
            return w > 0f ? w : 0f;
        }

        /// <summary>Bok złotej poświaty runy w wierszu: 1,5 × ikona, nigdy wyżej niż wiersz.</summary>
        internal static float GlowSize(float icon, float sc)
        {
            // Glow is 1.5 × icon but capped at 78 × scale; e.g. icon 64 at scale 1 gives 96, which
            // is capped to 78.
            float cap = RowH * sc;
            float want = icon * GlowShare;
            return want < cap ? want : cap;
        }

        /// <summary>Czy wiersz ma dość miejsca na ikonę z zapasem pionowym i na nazwę.</summary>
        internal static bool Fits(float rowWidth, float sc, float rowHeight = RowH)
        {
            float icon = IconSize(rowWidth, sc);
            float s = float.IsNaN(sc) || float.IsInfinity(sc) || sc <= 0f ? 1f : sc;
            // Needs icon + 12 × scale within the row height and at least 100 × scale for text; a
            // 64 icon needs a row of 76.
            return icon + 2f * IconVPad * s <= rowHeight * s && TextWidth(rowWidth, icon, sc) >= MinTextW * s;
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int done = 0;
            Action<bool, string> Check = delegate(bool ok, string name) { done += 1; if (!ok && bad == null) bad = name; };
            Check(Math.Abs(IconSize(190f, 1f) - 57f) < 1e-3f && Math.Abs(IconSize(200f, 1f) - 60f) < 1e-3f, "wąski ekran: 30% szerokości wiersza");
            Check(IconSize(364f, 1f) == MaxIcon && Math.Abs(IconSize(488f, 1.3333334f) - 85.333336f) < 1e-3f, "szeroki ekran: 64 × skala");
            Check(IconSize(MinTextW, 1f) == OldIcon && IconSize(0f, 1f) == OldIcon && IconSize(float.NaN, 1f) == OldIcon && IconSize(300f, float.NaN) == MaxIcon && IconSize(300f, 0f) == MaxIcon && IconSize(-5f, 2f) == 88f, "dolna granica i złe liczby");
            Check(Math.Abs(TextX(57f, 1f) - 69f) < 1e-3f && Math.Abs(TextWidth(190f, 57f, 1f) - 111f) < 1e-3f && TextWidth(50f, MaxIcon, 1f) == 0f, "początek i szerokość tekstu");
            Check(GlowSize(MaxIcon, 1f) == RowH && GlowSize(OldIcon, 1f) == 66f && GlowSize(MaxIcon, 2f) == 96f && GlowSize(MinTextW, 2f) == 150f && GlowSize(120f, 2f) == 156f, "poświata nie wyższa niż wiersz");
            Check(Fits(190f, 1f, RowH) && Fits(364f, 1f, RowH) && Fits(488f, 1.3333334f, RowH) && !Fits(120f, 1f, RowH), "mieści się: 1024 / 1920 / 2560, za wąski nie");
            Check(Fits(364f, 1f, 76f) && !Fits(364f, 1f, 75f) && !Fits(364f, 1f, 50f), "wysokość wiersza: ikona z zapasem 6 px u góry i u dołu");
            detail = bad == null ? "ikona listy amuletów (" + done + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
