/*
 * Lays a fixed 1677×938 background texture out on screen and derives the rune-circle panel
 * geometry from it. Fit picks the scale K. Compute centres a tab row, the panel and a hint strip,
 * maps texture rectangles (y from top) to screen, and places the ring and two plank buttons.
 * Angle, RuneX and RuneY put 24 runes on the ring. SelfTest checks the whole layout at three 16:9
 * resolutions.
 */
using System;

namespace MagiaRuniczna
{
    // Geometria panelu kręgu runicznego na gotowej teksturze tła (zasób osadzony):
    // pola tekstury, pierścień 24 run z tarczą w środku i przyciski na desce.
    internal static class MagiaKragTexRules
    {
        /// <summary>
        /// Manifest resource name of the embedded background image.
        /// </summary>
        internal const string Res = "MagiaRuniczna.krag-tlo.jpg";
        /// <summary>
        /// Texture size in pixels; every texture-space coordinate below is measured in this space.
        /// </summary>
        internal const float TexW = 1677f, TexH = 938f;
        /// <summary>
        /// Tab row, gap and hint heights are in texture pixels and multiplied by K in Compute.
        /// </summary>
        internal const float RowH = 36f;
        internal const float RowGap = 8f;
        internal const float HintH = 26f;
        internal const float HintGap = 6f;
        internal const float Edge = 10f;
        internal const float Pad = 10f;
        /// <summary>
        /// Ring centre in texture pixels; RingR is the radius on which rune centres sit.
        /// </summary>
        internal const float RingCX = 838f;
        internal const float RingCY = 348.5f;
        internal const float RingR = 219f;
        internal const float RingInner = 202f;
        /// <summary>
        /// Cell is a rune's square size and Medal the size of the item drawn in the ring's centre,
        /// both in texture pixels.
        /// </summary>
        internal const float Cell = 40f;
        internal const float Medal = 140f;
        /// <summary>
        /// Half of the 15° step between 24 runes (24 × 15 = 360).
        /// </summary>
        internal const float HalfStepDeg = 7.5f;
        /// <summary>
        /// Scale of the selected rune; SelfTest uses it with Outline for clearance checks.
        /// </summary>
        internal const float SelMul = 1.3f;
        internal const float Outline = 2.2f;
        /// <summary>
        /// The plank spans texture y 873–924; the ornament spans x 745–935, and the buttons flank
        /// it.
        /// </summary>
        internal const float PlankY0 = 873f;
        internal const float PlankY1 = 924f;
        internal const float OrnX0 = 745f;
        internal const float OrnX1 = 935f;
        internal const float BtnW = 120f;
        internal const float BtnH = 30f;
        internal const float BtnGap = 12f;
        // Prostokąty źródłowe (px tekstury): x, y(od góry), w, h.
        internal static readonly float[] Left = { 45, 46, 395, 805 };      // lewe pole
        /// <summary>
        /// Centre covers the ring area (y 42–601) and the description below it (y 650–855).
        /// </summary>
        internal static readonly float[] Centre = { 468, 42, 742, 813 };     // krąg + opis niżej (0.29.310)
        internal static readonly float[] RingArea = { 468, 42, 742, 559 };   // obszar pierścienia
        internal static readonly float[] Desc = { 474, 650, 729, 205 };      // opis
        internal static readonly float[] Top = { 1238, 46, 393, 181 };        // prawe pole, góra
        internal static readonly float[] Mid = { 1238, 239, 393, 214 };       // prawe pole, środek
        internal static readonly float[] Bot = { 1238, 464, 393, 387 };       // prawe pole, dół

        /// <summary>
        /// Screen-space results; each array is x, y, w, h.
        /// </summary>
        internal sealed class Geo
        {
            /// <summary>
            /// Screen pixels per texture pixel.
            /// </summary>
            internal float K;
            internal float[] Row;            // zakładki nad panelem
            internal float[] Panel;          // obraz: x,y,w,h
            internal float[] Hint;           // podpowiedź pod panelem
            internal float[] Left, Centre, RingArea, Desc, Top, Mid, Bot;
            internal float[] Btn1, Btn2;     // przyciski na desce
            internal float Cx, Cy, Ring;     // środek tarczy na ekranie, r pierścienia
            internal float Cell, Medal;      // pole kratki runy, przedmiot w środku
        }

        /// <summary>
        /// 1697 is the texture width plus 20, and 1034 is the 1014 px of tabs, gaps, panel and hint
        /// plus 20. At 1920×1080, fit = min(1.131, 1.044) = 1.044. A NaN or non-positive sc uses
        /// fit; any other sc is capped at fit.
        /// </summary>
        internal static float Fit(float sw, float sh, float sc)
        {
            // 0.36.454 (ręczna): powiększenie tylko w preferencjach (sc>0), ale nigdy poza ekran
            float fit = Math.Min(sw / 1697f, sh / 1034f);
            return float.IsNaN(sc) || sc <= 0f ? fit : Math.Min(sc, fit);
        }

        /// <summary>
        /// Expects a 4-element texture rectangle; offsets it by the panel origin and scales it by
        /// k.
        /// </summary>
        internal static float[] Map(float[] r, float x0, float y0, float k)
        {
            return new[] { x0 + r[0] * k, y0 + r[1] * k, r[2] * k, r[3] * k };
        }

        internal static Geo Compute(float sw, float sh, float sc)
        {
            float K = Fit(sw, sh, sc);
            Geo g = new Geo { K = K };
            float pw = TexW * K, ph = TexH * K;
            // Całość: zakładki, odstęp, panel, odstęp, podpowiedź — wyśrodkowana na ekranie
            float total = (RowH + RowGap + HintGap + HintH) * K + ph;
            // Only the origins are rounded to whole pixels; sizes keep their fractions.
            float px = (float)Math.Round((sw - pw) / 2f);
            float top = (float)Math.Round((sh - total) / 2f);
            // The panel starts below the tab row and its gap.
            float py = top + (RowH + RowGap) * K;
            g.Row = new[] { px, top, pw, RowH * K };
            g.Panel = new[] { px, py, pw, ph };
            // The hint strip covers the middle 70% of the panel width, starting 15% in.
            g.Hint = new[] { px + pw * 0.15f, py + ph + HintGap * K, pw * 0.7f, HintH * K };
            g.Left = Map(Left, px, py, K);
            g.Centre = Map(Centre, px, py, K);
            g.RingArea = Map(RingArea, px, py, K);
            g.Desc = Map(Desc, px, py, K);
            g.Top = Map(Top, px, py, K);
            g.Mid = Map(Mid, px, py, K);
            g.Bot = Map(Bot, px, py, K);
            g.Cx = px + RingCX * K;
            g.Cy = py + RingCY * K;
            g.Ring = RingR * K;
            g.Cell = Cell * K;
            g.Medal = Medal * K;
            // Przyciski na środku wysokości deski, po obu stronach ozdoby
            float by = py + ((PlankY0 + PlankY1) / 2f - BtnH / 2f) * K;
            // Btn1 ends at texture x 733 (OrnX0 − BtnGap) and Btn2 starts at 947 (OrnX1 + BtnGap).
            g.Btn1 = new float[] { px + (OrnX0 - BtnGap - BtnW) * K, by, BtnW * K, BtnH * K };
            g.Btn2 = new float[] { px + (OrnX1 + BtnGap) * K, by, BtnW * K, BtnH * K };
            return g;
        }

        /// <summary>Runa i-ta na pierścieniu: co 15° zgodnie ze wskazówkami zegara od góry, przesunięta o pół kroku (7,5°); Y ekranu w dół.</summary>
        internal static double Angle(int i) { return Math.PI / 2.0 - ((i * 15.0) + 7.5) * Math.PI / 180.0; }
        /// <summary>
        /// Angle(0) is 82.5°, so rune 0 sits at x = cx + 0.1305r, y = cy − 0.9914r. Y is subtracted
        /// because screen y grows downward.
        /// </summary>
        internal static float RuneX(float cx, float r, int i) { return cx + (float)Math.Cos(Angle(i)) * r; }
        internal static float RuneY(float cy, float r, int i) { return cy - (float)Math.Sin(Angle(i)) * r; }

        /// <summary>
        /// Rectangle a lies within b, with a tolerance of eps on every edge.
        /// </summary>
        private static bool Inside(float[] a, float[] b, float eps = 0.5f)
        {
            return a[0] >= b[0] - eps && a[1] >= b[1] - eps
                && a[0] + a[2] <= b[0] + b[2] + eps && a[1] + a[3] <= b[1] + b[3] + eps;
        }
        /// <summary>
        /// Strict comparisons, so rectangles that only touch at an edge do not overlap.
        /// </summary>
        private static bool Overlap(float[] a, float[] b)
        {
            return a[0] < b[0] + b[2] && b[0] < a[0] + a[2] && a[1] < b[1] + b[3] && b[1] < a[1] + a[3];
        }

        /// <summary>
        /// Counts every check but records only the first failure. detail is either that failure or
        /// a summary with the count, and the result is true only if nothing failed.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            Action<bool, string> T = (ok, what) => { n++; if (!ok && bad == null) bad = what; };
            float[][] sizes = { new[] { 1280f, 720f }, new[] { 1920f, 1080f }, new[] { 2560f, 1440f } };
            foreach (var z in sizes)
            {
                float sw = z[0], sh = z[1];
                // K is passed as sc, so Fit must not shrink it. At 1280×720, K 0.667 < fit 0.696;
                // at 1920×1080, 1 < 1.044; at 2560×1440, 1.333 < 1.392.
                float K = Math.Min(sw / 1920f, sh / 1080f);
                var g = Compute(sw, sh, K);
                string where = " (" + sw + "×" + sh + ")";
                var scr = new[] { 0f, 0f, sw, sh };
                T(Inside(g.Row, scr) && Inside(g.Panel, scr) && Inside(g.Hint, scr), "panel, zakładki i podpowiedź w ekranie" + where);
                T(g.Row[1] + g.Row[3] <= g.Panel[1] && g.Hint[1] >= g.Panel[1] + g.Panel[3], "zakładki nad panelem, podpowiedź pod panelem" + where);
                T(Math.Abs(g.K - K) < 0.0001f, "panel w skali gry (bez zmniejszania)" + where);
                // Pola tekstury nie nachodzą na siebie
                var parts = new[] { g.Left, g.Centre, g.Top, g.Mid, g.Bot };
                // Checks the five fields pairwise; RingArea and Desc are left out because they lie
                // inside Centre.
                for (int i = 0; i < parts.Length; i++)
                    for (int j = i + 1; j < parts.Length; j++)
                        T(!Overlap(parts[i], parts[j]), "pola tekstury nie nachodzą" + where);
                // Przyciski: na desce panelu, nie na opisie, nie na sobie
                T(!Overlap(g.Btn1, g.Btn2) && !Overlap(g.Btn1, g.Desc) && !Overlap(g.Btn2, g.Desc) && Inside(g.Btn1, g.Panel) && Inside(g.Btn2, g.Panel), "Wyryj / Zetrzyj na desce, nie na opisie" + where);
                // Ozdoba: x 745–935, deska y 873–924 (px tekstury)
                float clx = g.Panel[0] + OrnX0 * g.K, crx = g.Panel[0] + OrnX1 * g.K;
                // Recomputes the ornament and plank bounds on screen so the buttons can be checked
                // against them.
                float cpy0 = g.Panel[1] + PlankY0 * g.K, cpy1 = g.Panel[1] + PlankY1 * g.K;
                T(g.Btn1[0] + g.Btn1[2] <= clx && g.Btn2[0] >= crx
                    && g.Btn1[1] >= cpy0 && g.Btn1[1] + g.Btn1[3] <= cpy1, "przyciski obok ozdoby, w pasie deski" + where);
                // Runy pierścienia wewnątrz obszaru kręgu
                var rc = new float[24][];
                // Each rune's cell, centred on its ring point, must fit inside RingArea.
                for (int i = 0; i < 24; i++)
                {
                    float rx = RuneX(g.Cx, g.Ring, i), ry = RuneY(g.Cy, g.Ring, i);
                    rc[i] = new[] { rx - g.Cell / 2f, ry - g.Cell / 2f, g.Cell, g.Cell };
                    T(Inside(rc[i], g.RingArea, 0.5f), "runa " + i + " w polu kręgu" + where);
                }
                // Wybrana ×1,3 z obrysem nie zachodzi na sąsiednią
                float ax = RuneX(g.Cx, g.Ring, 0), ay = RuneY(g.Cy, g.Ring, 0);
                float ax1 = RuneX(g.Cx, g.Ring, 1), ay1 = RuneY(g.Cy, g.Ring, 1);
                float ddx = ax - ax1, ddy = ay - ay1;
                float d2 = ddx * ddx + ddy * ddy;
                // The selected half-size 0.65·Cell plus a neighbour's 0.5·Cell gives Cell·2.3/2,
                // plus two outlines. At K = 1 need is 50.4, and the chord 2·219·sin 7.5° ≈ 57.2
                // clears it.
                float need = g.Cell * 2.3f / 2f + Outline * g.K * 2f;
                T(d2 + 1e-3f >= need * need, "wybrana ×1,3 + sąsiad bez nachodzenia" + where);
                // Includes the wrap-around pair 23→0.
                for (int i = 0; i < 24; i++)
                {
                    float ax0 = RuneX(g.Cx, g.Ring, i), ay0 = RuneY(g.Cy, g.Ring, i);
                    float ax2 = RuneX(g.Cx, g.Ring, (i + 1) % 24), ay2 = RuneY(g.Cy, g.Ring, (i + 1) % 24);
                    float dxx = ax0 - ax2, dyy = ay0 - ay2;
                    T(dxx * dxx + dyy * dyy + 0.001f >= g.Cell * g.Cell, "sąsiednie runy nie nachodzą (środki ≥ Cell)" + where);
                }
                // Żadna runa nie leży na osi (rombie) pierścienia: odległość kątowa od wielokrotności 90° > 7,49°
                for (int i = 0; i < 24; i++)
                {
                    // The +90 then % 90 handles C#'s negative remainder. Folding past 45 gives the
                    // distance to the nearest axis; for rune 0, 82.5 folds to 7.5.
                    double w = Math.Abs(((Angle(i) * 180.0 / Math.PI % 90.0) + 90.0) % 90.0);
                    if (w > 45) w = 90 - w;
                    T(w > 7.49, "runa nie na rombie pierścienia" + where);
                }
                // Wybrana ×1,3 nie dotyka przedmiotu w środku
                T(g.Medal < g.Ring - g.Cell * SelMul / 2f - 10f * g.K, "przedmiot w środku nie dotyka wybranej runy" + where);
                // RingArea ends at texture y 601, above Desc's 650.
                T(g.RingArea[1] + g.RingArea[3] <= g.Desc[1], "opis pod kręgiem" + where);
            }
            // Resolution-independent, so it is checked once: rune 0 must sit 7.5° from the top.
            double best = Math.Abs(Angle(0) - Math.PI / 2.0);
            T(Math.Abs(best * 180.0 / Math.PI - 7.5) < 1e-6, "romb na górze między runami");
            detail = bad ?? (n + " sprawdzeń (tło 1677×938, 3 rozdzielczości, 24 runy na pierścieniu, przyciski na desce)");
            return bad == null;
        }
    }
}
