using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zorza nad kręgiem Bifrost — czyste reguły, bez Unity.
    /// Trzy kurtyny światła stoją na <b>osobnych promieniach</b> wokół kręgu i falują w czasie;
    /// <b>środek zostaje pusty</b> (wejście).
    /// <para>
    /// Liczby są tu, żeby silnik mógł budować <i>i sprawdzać</i> grafikę bez Unity.
    /// </para>
    /// </summary>
    internal static class MagiaBifrostGlowRules
    {
        // ---------------------------------------------------------------
        // Stałe wyglądu.
        // ---------------------------------------------------------------

        /// <summary>Kurtyny (wstęgi) — każda na własnym promieniu.</summary>
        internal const int Ribbons = 3;

        /// <summary>Część pełnego koła zajmowana przez jedną wstęgę.</summary>
        internal const float Arc = 0.62f;

        /// <summary>Wysokość dołu kurtyny nad kręgiem.</summary>
        internal const float Base = 0.28f;

        /// <summary>Przyrost wysokości od dołu do góry kurtyny (across 0 → 1).</summary>
        internal const float Curtain = 0.95f;

        /// <summary>Amplituda falowania wysokości — rośnie ku górze kurtyny.</summary>
        internal const float WaveH = 0.45f;

        /// <summary>Amplituda falowania promienia.</summary>
        internal const float WaveR = 0.07f;

        /// <summary>Odstęp promieni kolejnych wstęg.</summary>
        internal const float Gap = 0.12f;

        /// <summary>Odchylenie promienia wraz z wysokością — na zewnątrz, nie stojak 2D.</summary>
        internal const float Lean = 0.36f;

        /// <summary>Liczba półokresów fali wzdłuż wstęgi.</summary>
        internal const float AlongWaves = 2.5f;

        /// <summary>Tempo falowania — wolno, jak oddech światła.</summary>
        internal const float Speed = 0.9f;

        /// <summary>Czas podglądu dla samosprawdzenia; też jasność barwy w <see cref="Hue"/>.</summary>
        internal const float PreviewTime = 0.8f;

        /// <summary>Samo światło: czytelne na nocy, ale nie bieluteńkie.</summary>
        internal const float Peak = 0.62f;

        /// <summary>Gęstość siatki kurtyny: punkty wzdłuż łuku i w poprzek.</summary>
        internal const int Along = 36;
        /// <summary>
        /// Across runs from 0 at the bottom edge of a curtain to 1 at its top edge; along runs from
        /// 0 at one end of the ribbon to 1 at the other.
        /// </summary>
        internal const int Across = 8;

        /// <summary>Nieprzezroczystość punktu: gaśnie ku końcom wstęgi oraz ku dołowi i górze kurtyny.</summary>
        internal static float EdgeAlpha(float along, float across)
        {
            // sin squared of along times pi is 0 at both ends and 1 at along 0.5, so each ribbon
            // fades out smoothly at its ends.
            float wave = (float)Math.Sin(along * Math.PI);
            float edge = wave * wave;
            // This tent peaks at across 0.5 and falls to 0 at across 0 and 1. Squaring it makes
            // the fade steeper, so at across 0.25 only 0.25 of the peak remains.
            float t = 1f - Math.Abs(across - 0.5f) * 2f;
            if (t < 0f) t = 0f;
            t = t * t;
            // The maximum is Peak (0.62) at the ribbon's centre; the self-test expects this value
            // to lie between 0.4 and 0.7.
            return edge * t * Peak;
        }

        /// <summary>
        /// Kolor z koła barw dla odcienia <paramref name="h"/> (zawijanego do 0–1).
        /// </summary>
        internal static void Hue(float h, out float r, out float g, out float b)
        {
            // This wraps h into 0–1, so a negative hue or one above 1 picks the same colour as its
            // fractional part.
            h -= (float)Math.Floor(h);
            float sh = PreviewTime;
            // Chroma is 0.8 × 0.9 = 0.72 and the offset m is 0.08. Every channel therefore stays
            // between 0.08 and 0.8, never white, and the max−min spread is always 0.72.
            float c = sh * Speed;
            float hp = h * 6f;
            // This is the standard HSV sector interpolation: x rises or falls linearly within each
            // of the six 60° sectors.
            float x = c * (1f - Math.Abs((hp % 2f) - 1f));
            float m = sh - c;
            float rr = 0, gg = 0, bb = 0;
            if (hp < 1) { rr = c; gg = x; }
            else if (hp < 2) { rr = x; gg = c; }
            else if (hp < 3) { gg = c; bb = x; }
            else if (hp < 4) { gg = x; bb = c; }
            else if (hp < 5) { rr = x; bb = c; }
            else { rr = c; bb = x; }
            r = rr + m;
            g = gg + m;
            b = bb + m;
        }

        /// <summary>Punkt kurtyny na pełnej wysokości (heightScale = 1).</summary>
        internal static void Point(float bandMid, int ribbon, float along, float across, float time,
            out float x, out float y, out float z, out float r, out float g, out float b, out float a)
        {
            Point(bandMid, ribbon, along, across, time, 1f, out x, out y, out z, out r, out g, out b, out a);
        }

        /// <summary>
        /// Jeden punkt kurtyny — to samo co w Unity, tylko bez Unity.
        /// <para>
        /// <paramref name="heightScale"/> 0 = nisko nad kręgiem, 1 = pełna wysokość kurtyny.
        /// </para>
        /// <para>
        /// Każda wstęga dostaje <b>własny promień</b> z rozstawem, a wysokość i odchylenie rosną
        /// wraz z <b>across</b> — więc kurtyna stoi, nie jest płaską kartą.
        /// </para>
        /// </summary>
        internal static void Point(float bandMid, int ribbon, float along, float across, float time, float heightScale,
            out float x, out float y, out float z, out float r, out float g, out float b, out float a)
        {
            // The ribbons start a third of a turn apart, and each one sweeps Arc × 360° ≈ 223°.
            // Neighbouring ribbons therefore overlap in azimuth, but they are kept apart by their
            // radius.
            float az = (ribbon / 3f + along * Arc) * (float)(Math.PI * 2);
            // The phase offset ribbon × 1.7 keeps the three curtains from waving in step.
            float wavein = (float)Math.Sin(along * Math.PI * AlongWaves + time * Speed + ribbon * 1.7f);
            float depth = 0.25f + 0.75f * across;
            // The radius is bandMid, plus ±Gap for ribbon 0 and ribbon 2, plus an outward lean
            // toward the top, plus a wave. For example, with bandMid 1.4 and ribbon 0 at across 0,
            // the radius is at least 1.28 − 0.07 × 0.25 ≈ 1.26, which clears the 1.15 empty-centre
            // check.
            float e = bandMid + (ribbon - 1) * Gap + across * Lean + wavein * WaveR * depth;
            // The wave amplitude grows with across, so the bottom edge stays put while the top
            // edge billows.
            float top = Base + across * Curtain + wavein * WaveH * across;
            // This is the fixed low height used when heightScale is 0: 0.22 m at the bottom edge,
            // up to 0.30 m at the top.
            float bottom = 0.22f + across * 0.08f;
            float hs = heightScale;
            // Clamping heightScale to 0–1 keeps the point between the low and full heights and
            // keeps the alpha factor between 0.35 and 1.
            if (hs < 0f) hs = 0f;
            if (hs > 1f) hs = 1f;
            y = bottom + (top - bottom) * hs;
            x = (float)Math.Sin(az) * e;
            z = (float)Math.Cos(az) * e;
            // The hue follows the same expression as the azimuth, so colour changes continuously
            // around the circle.
            Hue(ribbon / 3f + along * Arc, out r, out g, out b);
            // Even at heightScale 0 the curtain keeps 35% of its opacity.
            a = EdgeAlpha(along, across) * (0.35f + 0.65f * hs);
        }

        // ---------------------------------------------------------------
        // Samosprawdzenie reguł.
        // ---------------------------------------------------------------

        /// <summary>
        /// False + powód, jeśli reguły nie trzymają.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            // Jasność gaśnie ku brzegom i końcom wstęgi.
            float mid = EdgeAlpha(0.5f, 0.5f);
            float az = EdgeAlpha(0.5f, 0f);
            float pole = EdgeAlpha(0f, 0.5f);
            float wstega = EdgeAlpha(0.5f, 0.25f);
            float fala = EdgeAlpha(0.15f, 0.5f);
            if (az > 0.001f || pole > 0.001f || EdgeAlpha(1f, 0.5f) > 0.001f || EdgeAlpha(0.5f, 1f) > 0.001f)
            { why = "brzeg albo koniec wstęgi nie gaśnie"; return false; }
            // Zanik ma być stopniowy, a środek wstęgi najjaśniejszy.
            if (mid < 0.4f || mid > 0.7f || wstega >= mid || fala >= mid || wstega < 0.05f)
            { why = "zanik nie jest stopniowy albo wstęga jest lita"; return false; }
            // Kurtyna faluje w czasie (0,8 s kontra 2,2 s).
            float _;
            float y0, y1;
            // The points use the same ribbon, position and top edge, differing only in time (0.8 s
            // versus 2.2 s). The vertical difference comes solely from the WaveH term.
            Point(1.4f, 0, 0.35f, 1f, PreviewTime, out _, out y0, out _, out _, out _, out _, out _);
            Point(1.4f, 0, 0.35f, 1f, 2.2f, out _, out y1, out _, out _, out _, out _, out _);
            if (Math.Abs(y1 - y0) < 0.25f)
            { why = "między 0,8 a 2,2 s fala jest zbyt mała"; return false; }
            // Kurtyna ma wysokość: góra wyraźnie nad dołem.
            float dol, gora;
            Point(1.4f, 0, 0.35f, 0f, PreviewTime, out _, out dol, out _, out _, out _, out _, out _);
            Point(1.4f, 0, 0.35f, 1f, PreviewTime, out _, out gora, out _, out _, out _, out _, out _);
            if (gora - dol < 0.7f)
            { why = "wstęga jest płaską kreską, nie kurtyną"; return false; }
            // Z góry kurtyna ma szerokość: góra odchyla się dalej od środka niż dół.
            float dx, dz, gx, gz;
            // Ribbon 1 is used here because its Gap offset is zero, so the difference isolates
            // Lean plus the wave.
            Point(1.4f, 1, 0.4f, 0f, PreviewTime, out dx, out _, out dz, out _, out _, out _, out _);
            Point(1.4f, 1, 0.4f, 1f, PreviewTime, out gx, out _, out gz, out _, out _, out _, out _);
            float promienDol = (float)Math.Sqrt(dx * dx + dz * dz);
            if ((float)Math.Sqrt(gx * gx + gz * gz) - promienDol < 0.25f)
            { why = "z góry kurtyna nie ma szerokości"; return false; }
            // Wstęgi stoją na osobnych promieniach.
            float ax, azz, cx, cz;
            // At time 0 the ribbon 0 and ribbon 2 radii differ by about 2 × Gap = 0.24 plus the
            // wave difference, which must exceed 0.08.
            Point(1.4f, 0, 0.5f, 0.5f, 0f, out ax, out _, out azz, out _, out _, out _, out _);
            Point(1.4f, 2, 0.5f, 0.5f, 0f, out cx, out _, out cz, out _, out _, out _, out _);
            float n = (float)Math.Sqrt(ax * ax + azz * azz);
            float ogr = (float)Math.Sqrt(cx * cx + cz * cz);
            if (Math.Abs(n - ogr) < 0.08f)
            { why = "trzy wstęgi siedzą na jednym promieniu"; return false; }

            // This sentinel starts above any real radius and is replaced by the smallest
            // horizontal distance found on the sample grid.
            float najblizej = 99f;
            for (int kurt = 0; kurt < Ribbons; kurt++)
            for (int a = 0; a < 9; a++)
            for (int w = 0; w < 5; w++)
            {
                float t;
                float px, py, pz, hr, hg, hb;
                // The grid is 9 samples along by 5 across for each ribbon, which includes both
                // ends and both edges.
                Point(1.4f, kurt, a / 8f, w / 4f, PreviewTime,
                    out px, out py, out pz, out hr, out hg, out hb, out t);
                float poziomo = (float)Math.Sqrt(px * px + pz * pz);
                if (poziomo < najblizej) najblizej = poziomo;
                if (Math.Max(hr, Math.Max(hg, hb)) - Math.Min(hr, Math.Min(hg, hb)) < 0.2f)
                { why = "barwa jest biała"; return false; }
                if (py < 0.2f)
                { why = "zorza leży na podłodze"; return false; }
            }
            // Środek kręgu zostaje pusty.
            if (najblizej < 1.15f)
            { why = "zorza wchodzi w środek dziury"; return false; }

            // heightScale: 0 = nisko nad kręgiem, 1 = pełna kurtyna.
            float wysNisko, wysWysoko;
            Point(1.4f, 0, 0.5f, 1f, PreviewTime, 0f, out _, out wysNisko, out _, out _, out _, out _, out _);
            Point(1.4f, 0, 0.5f, 1f, PreviewTime, 1f, out _, out wysWysoko, out _, out _, out _, out _, out _);
            // At the top edge, heightScale 0 gives a height of 0.30 by the formula for bottom,
            // which falls inside the 0.18–0.35 window.
            if (wysNisko < 0.18f || wysNisko > 0.35f) { why = "heightScale=0 musi być ~0,22–0,30 m nad kręgiem"; return false; }
            if (wysWysoko < wysNisko + 0.4f) { why = "heightScale=1 musi być wyraźnie wyższa (screenshot)"; return false; }

            why = "trzy kurtyny, proximity heightScale, fala, środek pusty";
            return true;
        }
    }
}
