/*
 * Pure appearance rules for runic decorations, with no mutable state beyond readonly tables.
 * StyleOf and BaseCandidates turn a prefab name into a look and an ordered list of base object
 * names. BandGold rasterizes the band texture one pixel at a time: it tests the border rows, then
 * measures the pixel's distance to the segments of one glyph from Runes using SegDist. RuneRepeats
 * fits that texture around a circumference. The profile builders return flat x,y arrays (x =
 * radius), and ProfileValid states the shape such an array must have.
 */
using System;

namespace MagiaRuniczna
{
    // Powód 952 — wygląd dekoracji runicznych. Czyste reguły: style, kandydaci bazowi,
    // tekstura paska z runami i profile obrotu.
    internal static class MagiaRunWyglad952Rules
    {
        internal const string LogPrefix = "Wygląd 952: ";
        internal const string Sec = "15 - Dekoracje runiczne";
        internal const string KOn = "RunicznyWygladV1";

        internal const float LightLerp = 0.7f;
        /// <summary>
        /// Also the low end of Noise, which returns values from 0.85 up to 0.85 + 0.30 = 1.15.
        /// </summary>
        internal const float LightIntensityMul = 0.85f;
        internal const float BandEmissionNoMap = 0.06f;   // emisyjny pasek bez elementu Emission
        /// <summary>
        /// 512 by 64 pixels is an 8:1 ratio, the same constant that BandAspect returns.
        /// </summary>
        internal const int BandW = 512;
        internal const int BandH = 64;
        internal const int Glyphs = 12;
        /// <summary>
        /// Inclusive row ranges, so each border line is three pixels tall: rows 6..8 and 55..57.
        /// </summary>
        internal const int BorderLo0 = 6, BorderLo1 = 8, BorderHi0 = 55, BorderHi1 = 57;
        internal const int GlyphY0 = 14, GlyphY1 = 50;
        /// <summary>
        /// Stroke width in pixels; BandGold accepts pixels within half of it (1.5 px) of a segment.
        /// </summary>
        internal const int Stroke = 3;
        /// <summary>
        /// Also the minimum height CrystalH will return.
        /// </summary>
        internal const float PlinthH = 0.1f;

        internal enum Style
        {
            Brak,
            Stojak,
            Palenisko,
            Kandelabr,
            LatarniaKrysztal,
            LatarniaLawa,
            Sztandar,
            Kosci,
            Mozdzierz,
            Misa,
            Polka,
        }

        // Kolory (RGB 0..1; kolor pasków = DarkMul * kolor materiału).
        internal static readonly float[] Graphite = new float[] { 0.155f, 0.145f, 0.175f };
        internal static readonly float[] Gold = new float[] { 0.80f, 0.60f, 0.24f };
        internal static readonly float[] GoldEmission = new float[] { 0.3f, 0.2f, 0.06f };
        internal static readonly float[] DarkMul = new float[] { 0.5f, 0.46f, 0.58f };
        /// <summary>
        /// Four components, unlike the three-component colors around it.
        /// </summary>
        internal static readonly float[] Glass = new float[] { 0.62f, 0.42f, 0.95f, 0.78f };
        internal static readonly float[] GlassEmission = new float[] { 0.10f, 0.05f, 0.18f };
        internal static readonly float[] LightViolet = new float[] { 0.62f, 0.40f, 1f };

        // Glify run: odcinki (x0,y0,x1,y1) we współrzędnych 0..1 komórki glifu.
        internal static readonly float[][] Runes = new float[][]
        {
            new float[] { 0.30f,0,0.30f,1, 0.30f,0.62f,0.75f,0.88f, 0.30f,0.36f,0.75f,0.62f },
            new float[] { 0.30f,0,0.30f,1, 0.30f,1f,0.75f,0.70f, 0.75f,0.70f,0.75f,0 },
            new float[] { 0.35f,0,0.35f,1, 0.35f,0.72f,0.70f,0.50f, 0.70f,0.50f,0.35f,0.28f },
            new float[] { 0.35f,0,0.35f,1, 0.35f,1f,0.70f,0.80f, 0.35f,0.70f,0.70f,0.50f },
            new float[] { 0.30f,0,0.30f,1, 0.30f,1f,0.70f,0.78f, 0.70f,0.78f,0.30f,0.55f,
                          0.30f,0.55f,0.72f,0 },
            new float[] { 0.65f,1f,0.30f,0.50f, 0.30f,0.50f,0.65f,0 },
            new float[] { 0.25f,0,0.75f,1, 0.75f,0,0.25f,1 },
            new float[] { 0.30f,0,0.30f,1, 0.70f,0,0.70f,1, 0.30f,0.62f,0.70f,0.38f },
            new float[] { 0.50f,0,0.50f,1, 0.30f,0.66f,0.70f,0.34f },
            new float[] { 0.50f,0,0.50f,1, 0.50f,1f,0.25f,0.70f, 0.50f,1f,0.75f,0.70f },
            new float[] { 0.50f,0,0.50f,1, 0.50f,0.55f,0.20f,1f, 0.50f,0.55f,0.80f,1f },
            new float[] { 0.65f,1f,0.35f,0.60f, 0.35f,0.60f,0.65f,0.40f, 0.65f,0.40f,0.35f,0 },
        };

        // Styl wyglądu dla prefabu dekoracji.
        internal static Style StyleOf(string prefab)
        {
            // A null prefab becomes the empty string and falls through to Brak.
            string p = prefab ?? "";
            switch (p)
            {
                case "MagiaRuniczna_Palenisko944":
                    return Style.Palenisko;
                case "MagiaRuniczna_Kandelabr944":
                    return Style.Kandelabr;
                case "MagiaRuniczna_Latarnia944":
                    return Style.LatarniaKrysztal;
                case "MagiaRuniczna_Sztandar944":
                    return Style.Sztandar;
                // Two prefab names share the Kosci style; Stojak and LatarniaLawa are never
                // returned here.
                case "MagiaRuniczna_Czaszki944":
                case "MagiaRuniczna_Kosci944":
                    return Style.Kosci;
                case "MagiaRuniczna_Mozdzierz944":
                    return Style.Mozdzierz;
                case "MagiaRuniczna_Misa944":
                    return Style.Misa;
                case "MagiaRuniczna_Polka944":
                    return Style.Polka;
                default:
                    return Style.Brak;
            }
        }

        internal static string[] BaseCandidates(string prefab, string vanilla)
        {
            // Kolejność tu = kolejność preferencji.
            if (prefab == "MagiaRuniczna_Misa944")
            {
                // The Misa prefab is checked first, so it ignores the vanilla argument entirely.
                return new string[] { "Candle_resin", "piece_walltorch" };
            }
            if (vanilla == "piece_jute_carpet")
            {
                return new string[] { "piece_jute_carpet", "jute_carpet", "jute_carpet_blue",
                    "rug_deer", "rug_wolf" };
            }
            // Any other input gives a one-element array holding vanilla as passed, even if it is
            // null.
            return new string[] { vanilla };
        }

        // Stosunek szerokości do wysokości tekstury paska.
        internal static float BandAspect
        {
            // A constant, not computed from BandW and BandH.
            get { return 8f; }
        }

        // Liczba powtórzeń tekstury paska na obwodzie (1..16).
        internal static int RuneRepeats(float radius, float height)
        {
            // A zero or negative size would divide badly, so it falls back to a single repeat.
            if (radius <= 0f || height <= 0f)
            {
                return 1;
            }
            // Circumference over band width; e.g. radius 0.5, height 0.06: 3.1416 / 0.48 = 6.54,
            // rounded to 7. Math.Round(double) rounds exact halves to even.
            int n = (int)Math.Round(2.0 * Math.PI * radius / (height * BandAspect));
            return Math.Max(1, Math.Min(16, n));
        }

        // Pasek = ramka (6..8 / 55..57) + dwanaście glifów (y 14..50).
        internal static bool BandGold(int x, int y)
        {
            // Border rows are tested first, so they are gold across the full width regardless of
            // glyph cells.
            if ((y >= BorderLo0 && y <= BorderLo1) || (y >= BorderHi0 && y <= BorderHi1))
            {
                return true;
            }
            if (y < GlyphY0 || y > GlyphY1)
            {
                return false;
            }
            // 512 / 12 = 42.67 px per cell; the Min clamps x values at or past the right edge into
            // the last cell.
            float cell = (float)BandW / Glyphs;
            int gi = Math.Min(Glyphs - 1, (int)(x / cell));
            // The glyph box starts 18% into its cell and is 64% wide; for cell 0 that is x 7.68 to
            // 34.99.
            float gx0 = gi * cell + cell * 0.18f;
            float gw = cell * 0.64f;
            float gxRel = (x - gx0) / gw;
            // Points farther than 15% of the box width outside it are rejected before any segment
            // math, leaving room for stroke thickness past the box edges.
            if (gxRel < -0.15f || gxRel > 1.15f)
            {
                return false;
            }
            // With twelve cells and twelve runes, each cell gets its own glyph.
            float[] seg = Runes[gi % Runes.Length];
            float half = Stroke * 0.5f;
            // Four floats per segment; a trailing group shorter than four is ignored.
            for (int s = 0; s + 3 < seg.Length; s += 4)
            {
                float xa = gx0 + seg[s] * gw;
                // Rune y is scaled onto rows 14..50, a 36-pixel span, so y = 0 maps to row 14.
                float ya = GlyphY0 + seg[s + 1] * (GlyphY1 - GlyphY0);
                float xb = gx0 + seg[s + 2] * gw;
                float yb = GlyphY0 + seg[s + 3] * (GlyphY1 - GlyphY0);
                // Measured from the pixel centre, hence the +0.5 offsets.
                if (SegDist(x + 0.5f, y + 0.5f, xa, ya, xb, yb) <= half)
                {
                    return true;
                }
            }
            return false;
        }

        // Odległość punktu od odcinka (piksele).
        internal static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax;
            float dy = by - ay;
            float l2 = dx * dx + dy * dy;
            // A near-zero-length segment is treated as the point a.
            float t = l2 > 1e-6f ? ((px - ax) * dx + (py - ay) * dy) / l2 : 0f;
            // Clamping t makes the nearest point stay on the segment, so distance past an end is
            // measured to that endpoint.
            t = Math.Max(0f, Math.Min(1f, t));
            float cx = ax + t * dx - px;
            float cy = ay + t * dy - py;
            return (float)Math.Sqrt(cx * cx + cy * cy);
        }

        // Deterministyczny szum jasności runy (0.85..1.15).
        internal static float Noise(int x, int y)
        {
            // Integer hash of the coordinates, so the same pixel always gets the same value; the
            // low 16 bits, scaled to 0..1, set the result.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return LightIntensityMul + 0.30f * (h & 0xFFFF) / 65535f;
        }

        // Profile obrotu (x = promień, y = od dołu).
        internal static float[] BandProfile(float r, float h, float t)
        {
            // A closed rectangle in the r/y plane: inner radius r, outer r + t, height h, ending
            // back at the first point.
            return new float[] { r, 0, r + t, 0, r + t, h, r, h, r, 0 };
        }

        internal static float[] PlinthProfile(float R, float h)
        {
            // Runs out from the axis, up to 62% of h, bevels in to 93% of R at the top, then back
            // to the axis.
            return new float[] { 0, 0, R, 0, R, h * 0.62f, R * 0.93f, h, 0, h };
        }

        internal static float[] BowlProfile()
        {
            // Fixed-size bowl: outer wall up to the rim at 0.26, then the inner surface back down
            // to the axis at height 0.07.
            return new float[]
            {
                0,0, 0.13f,0, 0.17f,0.03f, 0.24f,0.12f, 0.26f,0.20f, 0.245f,0.212f,
                0.215f,0.19f, 0.13f,0.085f, 0,0.07f,
            };
        }

        // Kształt flaszki skalowany względem wysokości bazowej 0.16.
        internal static float[] FlaskProfile(float h)
        {
            // Every coordinate is scaled by k; the top points use h directly, which equals 0.16 *
            // k.
            float k = h / 0.16f;
            return new float[]
            {
                0f,0,               0.045f * k,0,         0.050f * k,0.04f * k,
                0.045f * k,0.09f * k, 0.016f * k,0.12f * k, 0.016f * k,h,   0,h,
            };
        }

        internal static float[] CrystalProfile(float r, float h)
        {
            // Widest (r) at 22% of height, 0.92r at 74%, apex on the axis.
            return new float[] { 0,0, r,h*0.22f, r*0.92f,h*0.74f, 0,h };
        }

        // Profil poprawny: co najmniej 3 punkty, parzysta długość, bez NaN i bez ujemnego promienia.
        internal static bool ProfileValid(float[] p)
        {
            // At least six floats (three points) and an even count, so every x has its y.
            if (p == null || p.Length < 6 || (p.Length & 1) != 0)
            {
                return false;
            }
            for (int i = 0; i < p.Length; i++)
            {
                // Only even indices (radii) are checked for sign; infinities are not rejected.
                if (float.IsNaN(p[i]) || (i % 2 == 0 && p[i] < 0f))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Half the width plus 3%, at least 0.04; w = 1 gives 0.515.
        /// </summary>
        internal static float WrapRadius(float w) { return Math.Max(0.04f, w * 0.5f * 1.03f); }
        /// <summary>
        /// 9% of object height clamped to 0.03..0.09; objH = 0.5 gives 0.045.
        /// </summary>
        internal static float BandHeight(float objH) { return Math.Max(0.03f, Math.Min(0.09f, objH * 0.09f)); }
        /// <summary>
        /// Half the width plus 12%, at least 0.18.
        /// </summary>
        internal static float PlinthRadius(float w) { return Math.Max(0.18f, w * 0.5f * 1.12f); }
        /// <summary>
        /// 38% of object height clamped to PlinthH..0.32; objH = 0.5 gives 0.19.
        /// </summary>
        internal static float CrystalH(float objH) { return Math.Max(PlinthH, Math.Min(0.32f, objH * 0.38f)); }

        internal static bool IsFlame(string matOrObj)
        {
            // Null-tolerant, case-insensitive substring test; any one keyword is enough.
            string s = (matOrObj ?? "").ToLowerInvariant();
            return s.Contains("flame") || s.Contains("fire") || s.Contains("glass")
                || s.Contains("lava") || s.Contains("ember") || s.Contains("glow");
        }

        internal static float[] Darken(float r, float g, float b)
        {
            // Per-channel multiply; Gold (0.80, 0.60, 0.24) becomes (0.40, 0.276, 0.139).
            return new float[] { r * DarkMul[0], g * DarkMul[1], b * DarkMul[2] };
        }
    }
}
