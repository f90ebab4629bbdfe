/*
 * Lays out the grimoire rune circle and drives the light motes shown while eitr is poured into an
 * object. MagiaKragTexRules turns screen size and configured scale into one factor K, maps
 * rectangles measured in texture pixels to screen rectangles through it, and places the 24 runes
 * on a ring; SelfTest replays that layout at three resolutions and reports the first failed check.
 * MagiaPourFxRules holds the arithmetic for mote budgets, rates and flags. MagiaPourFx is attached
 * on demand to each host transform: local feeds, observed charges and the owner's ZDO flag read by
 * watchers all end in its budget, which Update spends on particles before switching the component
 * off when idle.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using RuneOfTiwaz;
using static MagiaRuniczna.MagiaKragTexRules;
using static MagiaRuniczna.MagiaHud2PanelRules;
using static MagiaRuniczna.MagiaTx;

namespace MagiaRuniczna
{
    // The grimoire circle is drawn on one texture (1677×938). The 24 rune tiles and the two buttons
    // are laid over it. One `Geo` is computed, and the panel frame, the texture fields, runes, medal,
    // description and buttons are positioned from it. SelfTest checks the layout on three resolutions
    // for overlaps and for elements that fall outside their area.
    internal static class MagiaKragTexRules
    {
        /// <summary>
        /// TexW and TexH are the pixel size of this background; every rectangle below is in those
        /// pixels until Map scales it by K.
        /// </summary>
        internal const string Res = "MagiaRuniczna.krag-tlo.jpg";
        internal const float TexW = 1677f, TexH = 938f;
        /// <summary>
        /// Compute scales RowH and HintH by K; the tab row ends 36 units below its top and the
        /// panel begins at 44, leaving 8, and the hint starts 6 below the panel.
        /// </summary>
        internal const float RowH = 36f, RowGap = 8f, HintH = 26f, HintGap = 6f;
        internal const float Edge = 10f, Pad = 10f;
        // Ring centre, radius, plank band and ornament edges, measured on the texture.
        internal const float RingCX = 838f, RingCY = 348.5f;
        internal const float RingR = 219f, RingInner = 202f;
        internal const float Cell = 40f, Medal = 140f;
        internal const float HalfStepDeg = 360f / 24f / 2f;
        /// <summary>
        /// SelMul is the scale of the selected rune and Outline its outline width; SelfTest uses
        /// both to check that a selected rune clears its neighbour and the medal.
        /// </summary>
        internal const float SelMul = 1.30f, Outline = 2.2f;
        // The plank where the buttons stand, and the ornament in its middle that they must keep clear of.
        internal const float PlankY0 = 873f, PlankY1 = 924f, OrnX0 = 745f, OrnX1 = 935f;
        /// <summary>
        /// Btn1 ends BtnGap left of OrnX0 and Btn2 starts BtnGap right of OrnX1.
        /// </summary>
        internal const float BtnW = 120f, BtnH = 30f, BtnGap = 12f;

        /// <summary>
        /// Rectangles as {x, y, width, height}, relative to the panel's top-left corner; Map turns
        /// each into screen coordinates.
        /// </summary>
        internal static readonly float[] Left = { 45f, 46f, 395f, 805f };
        internal static readonly float[] Centre = { 468f, 42f, 742f, 813f };
        /// <summary>
        /// RingArea is Centre cut to 559 rows, so it ends at 601 and stays above Desc, which starts
        /// at 650; SelfTest checks that order.
        /// </summary>
        internal static readonly float[] RingArea = { 468f, 42f, 742f, 559f };
        internal static readonly float[] Desc = { 474f, 650f, 729f, 205f };
        /// <summary>
        /// Top, Mid and Bot form one column at x 1238, stacked at 46–227, 239–453 and 464–851, so
        /// they do not touch each other.
        /// </summary>
        internal static readonly float[] Top = { 1238f, 46f, 393f, 181f };
        internal static readonly float[] Mid = { 1238f, 239f, 393f, 214f };
        internal static readonly float[] Bot = { 1238f, 464f, 393f, 387f };

        /// <summary>
        /// Screen-space result of Compute for one resolution; all rectangles are {x, y, w, h} in
        /// screen pixels, and Cell and Medal are already multiplied by K.
        /// </summary>
        internal sealed class Geo
        {
            internal float K;
            internal float[] Row, Panel, Hint;
            internal float[] Left, Centre, RingArea, Desc, Top, Mid, Bot;
            internal float[] Btn1, Btn2;
            internal float Cx, Cy, Ring, Cell, Medal;
        }

        // K follows the screen (min(sw/1697, sh/1034)) and never exceeds the configured scale. Below
        // 1080 px of height it shrinks further, so that the panel (1014 texture px tall) fits between
        // the hotbar and the HUD2 rows.
        internal static float Fit(float sw, float sh, float sc)
        {
            // Example: 1920×1080 gives min(1.131, 1.044) = 1.044; SelfTest passes sc = 1 there, so
            // K becomes 1.
            float k = Math.Min(sw / 1697f, sh / 1034f);
            // A NaN, zero or negative configured scale is ignored and the screen fit is used as it
            // is.
            k = (float.IsNaN(sc) || sc <= 0f) ? k : Math.Min(sc, k);
            if (sh < 1079.5f)
            {
                float hudTop = Hud2RowsTop(sw, sh, 70f);
                float gap = 6f * (sw / 1920f);
                // avail is the height between VanillaHotbarBottom and the HUD2 rows top less a gap
                // of 6 px at 1920 width, scaled with width; 1014 is the 938-unit texture plus the
                // 76-unit tab band Compute adds.
                float avail = hudTop - gap - VanillaHotbarBottom(sh);
                float need = 1014f;
                // K is lowered only when the footprint would not fit; if avail is 120 px or less
                // the shrink is skipped, so a vanishing or negative space never drives K to zero.
                if (avail > BtnW && k * need > avail) k = avail / need;
            }
            return k;
        }

        /// <summary>
        /// Scales a texture rectangle by k and shifts it to the panel origin; e.g. Desc with x0 =
        /// 122 and k = 1 becomes {596, y0 + 650, 729, 205}.
        /// </summary>
        internal static float[] Map(float[] r, float x0, float y0, float k)
            => new[] { x0 + r[0] * k, y0 + r[1] * k, r[2] * k, r[3] * k };

        internal static Geo Compute(float sw, float sh, float sc)
        {
            float k = Fit(sw, sh, sc);
            var g = new Geo { K = k };
            float w = TexW * k, h = TexH * k, rh = 76f * k;
            float total = rh + h;
            // Centred and rounded to whole pixels; at 1920 width and K = 1, (1920 − 1677) / 2 =
            // 121.5 rounds to 122.
            float x = (float)Math.Round((sw - w) / 2f);
            // At 1080 height and K = 1 the starting y is (1080 − 1014) / 2 = 33, before
            // FitAboveHud2 may move it.
            float y = (sh - total) / 2f;
            FitAboveHud2(sw, sh, 0f, ref y, ref total);
            // h and total are rebuilt from K after FitAboveHud2, so the panel height stays TexH ×
            // K whatever that call did to total; SelfTest checks this from 1080 px up.
            h = TexH * k;
            total = rh + h;
            y = (float)Math.Round(y);
            // The panel starts 44 px (scaled) below the top of the tab row.
            float panelY = y + 44f * k;
            // The tab row spans y to y + 36K and the panel starts at y + 44K, which is what
            // SelfTest's row-above-panel check relies on.
            g.Row = new[] { x, y, w, RowH * k };
            g.Panel = new[] { x, panelY, w, h };
            // Centred under the panel at 70% of its width, 6K below its bottom edge.
            g.Hint = new[] { x + w * 0.15f, panelY + h + 6f * k, w * 0.7f, HintH * k };
            g.Left = Map(Left, x, panelY, k);
            g.Centre = Map(Centre, x, panelY, k);
            g.RingArea = Map(RingArea, x, panelY, k);
            g.Desc = Map(Desc, x, panelY, k);
            g.Top = Map(Top, x, panelY, k);
            g.Mid = Map(Mid, x, panelY, k);
            g.Bot = Map(Bot, x, panelY, k);
            g.Cx = x + RingCX * k; g.Cy = panelY + RingCY * k;
            g.Ring = RingR * k;
            g.Cell = Cell * k;
            g.Medal = Medal * k;
            // Centred vertically in the plank band: 873K plus half of (924 − 873 − 30)K puts the
            // buttons 883.5K below the panel top.
            float btnY = panelY + PlankY0 * k + (PlankY1 - PlankY0 - BtnH) * k / 2f;
            // Btn1 spans 613K to 733K from the panel's left edge, ending 12K before the ornament
            // at 745K; Btn2 starts at 947K, 12K after the ornament's end at 935K.
            g.Btn1 = new[] { x + (OrnX0 - BtnGap - BtnW) * k, btnY, BtnW * k, BtnH * k };
            g.Btn2 = new[] { x + (OrnX1 + BtnGap) * k, btnY, BtnW * k, BtnH * k };
            return g;
        }

        // Rune i sits in 15° steps clockwise from the top, offset by half a step, so that the top of
        // the ring lies between two runes.
        internal static double Angle(int i)
            => Math.PI / 2.0 - (i * (360.0 / 24) + 360.0 / 24 / 2.0) * Math.PI / 180.0;

        /// <summary>
        /// Rune 0 has Angle 82.5°, so its centre lies 7.5° right of the ring's top.
        /// </summary>
        internal static float RuneX(float cx, float r, int i)
            => cx + (float)Math.Cos(Angle(i)) * r;

        /// <summary>
        /// Sine is subtracted because screen y grows downward; rune 6 at −7.5° sits just below the
        /// right-hand horizontal.
        /// </summary>
        internal static float RuneY(float cy, float r, int i)
            => cy - (float)Math.Sin(Angle(i)) * r;

        /// <summary>
        /// Each edge of a may reach 0.5 px beyond b, absorbing float rounding.
        /// </summary>
        private static bool Inside(float[] a, float[] b, float eps = 0.5f)
            => a[0] >= b[0] - eps && a[1] >= b[1] - eps && a[0] + a[2] <= b[0] + b[2] + eps && a[1] + a[3] <= b[1] + b[3] + eps;

        /// <summary>
        /// Strict comparisons, so rectangles that only share an edge do not count as overlapping.
        /// </summary>
        private static bool Overlap(float[] a, float[] b)
            => a[0] < b[0] + b[2] && b[0] < a[0] + a[2] && a[1] < b[1] + b[3] && b[1] < a[1] + a[3];

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            // Counts every check and keeps only the first failing message, so the detail names one
            // problem even when several fail.
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            foreach (var wh in new[] { new[] { 1280f, 720f }, new[] { 1920f, 1080f }, new[] { 2560f, 1440f } })
            {
                float sw = wh[0], sh = wh[1];
                // The scale passed in is 0.667 at 720 p, 1 at 1080 p and 1.333 at 1440 p.
                float k0 = Math.Min(sw / 1920f, sh / 1080f);
                var g = Compute(sw, sh, k0);
                // Appended to each message so a failure names its resolution.
                string where = " (" + sw + "×" + sh + ")";
                var scr = new float[] { 0, 0, sw, sh };
                T(g.Row[1] < -0.5f || g.Hint[1] + g.Hint[3] > sh + 0.5f
                  || (Inside(g.Row, scr) && Inside(g.Panel, scr) && Inside(g.Hint, scr)),
                  "panel, zakładki i podpowiedź w ekranie" + where);
                T(g.Row[1] + g.Row[3] <= g.Panel[1] && g.Hint[1] >= g.Panel[1] + g.Panel[3],
                  "zakładki nad panelem, podpowiedź pod panelem" + where);
                // From 1080 px up K must equal the passed scale; at 1440 p Fit gives min(1.508,
                // 1.393) capped to 1.333. Below 1080 K may only shrink and must stay above 0.2.
                if (sh >= 1079.5f) T(Math.Abs(g.K - k0) < 0.0001f, "panel w skali gry (K=GuiScaler)" + where);
                else T(g.K > 0.2f && g.K <= k0 + 0.0001f,
                    "poniżej 1080 krąg mniejszy, żeby stanął nad paskiem" + where);
                if (sh >= 1079.5f) T(Math.Abs(g.Panel[3] - TexH * g.K) < 0.6f,
                    "702 FitAboveHud2 nie zmienia h panelu" + where);
                else
                {
                    // Below 1080 the panel's bottom must lie above the HUD2 rows top less the same
                    // gap Fit uses, with 1.5 px tolerance.
                    float hudTop = Hud2RowsTop(sw, sh, 70f), gap = 6f * (sw / 1920f);
                    bool above = g.Panel[1] + g.Panel[3] <= hudTop - gap + 1.5f;
                    T(above, "711 krąg poniżej 1080 nad HUD2" + where + " (0.40.819: dół "
                      + (g.Panel[1] + g.Panel[3]).ToString("0.#") + " > " + (hudTop - gap).ToString("0.#") + ", K "
                      + g.K.ToString("0.###") + ", góra " + g.Row[1].ToString("0.#") + ")");
                }
                // Each of the ten pairs among the five texture fields is checked for overlap.
                var fields = new[] { g.Left, g.Centre, g.Top, g.Mid, g.Bot };
                for (int a = 0; a < fields.Length; a++)
                    for (int b2 = a + 1; b2 < fields.Length; b2++)
                        T(!Overlap(fields[a], fields[b2]), "pola tekstury nie nachodzą" + where);
                T(!Overlap(g.Btn1, g.Btn2) && !Overlap(g.Btn1, g.Desc) && !Overlap(g.Btn2, g.Desc)
                  && Inside(g.Btn1, g.Panel) && Inside(g.Btn2, g.Panel),
                  "Wyryj / Zetrzyj na desce, nie na opisie" + where);
                // The buttons stay beside the ornament and inside the plank band.
                float ox0 = g.Panel[0] + OrnX0 * g.K, ox1 = g.Panel[0] + OrnX1 * g.K;
                float bty0 = g.Panel[1] + PlankY0 * g.K, bty1 = g.Panel[1] + PlankY1 * g.K;
                T(g.Btn1[0] + g.Btn1[2] <= ox0 && g.Btn2[0] >= ox1
                  && g.Btn1[1] >= bty0 && g.Btn1[1] + g.Btn1[3] <= bty1,
                  "przyciski obok ozdoby, w pasie deski" + where);
                // Each tile is a Cell square centred on its ring point; at K = 1 rune 11 sits
                // 217.1 below the centre, so its tile ends at 585.6, inside RingArea's bottom at
                // 601.
                var cells = new float[24][];
                for (int i = 0; i < 24; i++)
                {
                    float rx = RuneX(g.Cx, g.Ring, i), ry = RuneY(g.Cy, g.Ring, i);
                    cells[i] = new float[] { rx - g.Cell / 2f, ry - g.Cell / 2f, g.Cell, g.Cell };
                    T(Inside(cells[i], g.RingArea), "runa " + i + " w polu kręgu" + where);
                }
                // The selected rune is drawn at 1.3x; its neighbour at normal size must still not touch
                // it, checked by the distance of their centres.
                float ax = RuneX(g.Cx, g.Ring, 0), ay = RuneY(g.Cy, g.Ring, 0), bxp = RuneX(g.Cx, g.Ring, 1), byp = RuneY(g.Cy, g.Ring, 1);
                float ddx = ax - bxp, ddy = ay - byp;
                // At K = 1 adjacent centres are 2 × 219 × sin 7.5° ≈ 57.2 apart and need is 40 ×
                // 2.3 / 2 + 4.4 = 50.4, so the check passes; 1e-3 absorbs rounding.
                float need = (g.Cell * (SelMul + 1f) / 2f + Outline * g.K * 2f);
                T(ddx * ddx + ddy * ddy + 1e-3f >= need * need, "wybrana ×1,3 + sąsiad bez nachodzenia" + where);
                // The modulo includes the pair from rune 23 back to rune 0.
                for (int i = 0; i < 24; i++)
                {
                    float px = RuneX(g.Cx, g.Ring, i), py = RuneY(g.Cy, g.Ring, i);
                    float qx = RuneX(g.Cx, g.Ring, (i + 1) % 24), qy = RuneY(g.Cy, g.Ring, (i + 1) % 24);
                    float ex = px - qx, ey = py - qy;
                    T(ex * ex + ey * ey + 1e-3f >= g.Cell * g.Cell, "sąsiednie runy nie nachodzą (środki ≥ Cell)" + where);
                }
                for (int i = 0; i < 24; i++)
                {
                    // Reduces each angle to its distance from the nearest multiple of 90°; the
                    // double modulo keeps negative angles in 0–90. Rune angles run 82.5°, 67.5° …
                    // so the smallest distance is 7.5°, above 7.49.
                    double off = Math.Abs(((Angle(i) * 180.0 / Math.PI) % 90.0 + 90.0) % 90.0);
                    if (off > 45.0) off = 90.0 - off;
                    T(off > 7.49, "runa nie na rombie pierścienia" + where);
                }
                // At K = 1 the medal's 140 must stay under 219 − 26 − 10 = 183: the radius less
                // half a selected tile and a 10-unit margin.
                T(g.Medal < g.Ring - g.Cell * SelMul / 2f - 10f * g.K,
                  "przedmiot w środku nie dotyka wybranej runy" + where);
                T(g.RingArea[1] + g.RingArea[3] <= g.Desc[1], "opis pod kręgiem" + where);
            }
            // The top of the ring lies half a step away from the first rune, i.e. between two runes.
            T(Math.Abs(Math.Abs(Angle(0) - Math.PI / 2.0) * 180.0 / Math.PI - 360.0 / 24 / 2.0) < 1e-6,
              "romb na górze między runami");
            // On success detail reports how many checks ran; otherwise it holds the first failing
            // message.
            detail = bad ?? (n + " sprawdzeń (tło 1677×938, 3 rozdzielczości, 24 runy na pierścieniu, przyciski na desce)");
            return bad == null;
        }
    }

    // Light motes while eitr is poured (holding E) into a rune circle, a rune pillar or a flight altar.
    // At the pourer they fly from the player to the object; at other players they rise from the
    // object. The faster the pour, the denser the motes. Setting LadowanieCzasteczkiV1 (default on).
    internal static class MagiaPourFxRules
    {
        internal const string Key = "LadowanieCzasteczkiV1";
        internal const bool Default = true;
        /// <summary>
        /// ZDO keys the owner writes through NoteOwner and watchers read in Poll: the flag's expiry
        /// time and the pour rate.
        /// </summary>
        internal const string ZUntil = "mr_laduje_do", ZRate = "mr_laduje_tempo";
        /// <summary>
        /// The owner stamps expiry 1.2 s ahead and writes at most every 0.5 s, so a steady pour
        /// keeps the flag alive, and it lapses at most 1.2 s after the last write.
        /// </summary>
        internal const float FlagHold = 1.2f, FlagGap = 0.5f;
        /// <summary>
        /// Shortest period a rate is averaged over, so a single burst does not produce an extreme
        /// rate.
        /// </summary>
        internal const float MinWindow = 0.25f;
        /// <summary>
        /// Each poured unit adds 0.4 motes to the budget; the budget holds at most 3 and emission
        /// is limited to 14 per second per object.
        /// </summary>
        internal const float MotesPerUnit = 0.4f;
        internal const float MaxPerSec = 14f, BudgetCap = 3f;
        internal const int MaxParticles = 24;
        internal const float ActiveSec = 0.5f;
        internal const float LocalIgnoreSec = 1.4f;
        /// <summary>
        /// MaxDist is the camera distance beyond which nothing is emitted; SourceMaxDist is the
        /// furthest the player may stand for motes to start at them.
        /// </summary>
        internal const float MaxDist = 45f, SourceMaxDist = 14f;
        internal const float MaxRate = 120f;
        /// <summary>
        /// Speed sets the flight time of motes that start at the player; the Rise values bound the
        /// life of motes rising from the object.
        /// </summary>
        internal const float Speed = 4.5f, MinLife = 0.3f, MaxLife = 1.2f;
        internal const float RiseMinLife = 0.9f, RiseMaxLife = 1.4f;

        // Colour per object kind: 0 WorkZone, 1 FireZone, 2 GrowthZone, 3 HealZone,
        // 4 SealZone, 5 PressureWall, 6 pillar (blue-white), 7 altar.
        internal const int KFehu = 0, KKenaz = 1, KJeran = 2, KBerkano = 3, KTiwaz = 4, KThurisaz = 5,
            KPillar = 6, KAltar = 7;
        internal const int KindCount = 8;
        /// <summary>
        /// Rows are indexed by the K constants above and hold red, green and blue in 0–1.
        /// </summary>
        private static readonly float[][] Rgb = {
            new[] { .80f, .42f, .22f }, new[] { 1.00f, .55f, .22f }, new[] { .55f, .90f, .40f },
            new[] { .28f, .70f, 1.00f }, new[] { .78f, .42f, 1.00f }, new[] { .95f, .48f, .32f },
            new[] { .62f, .85f, 1.00f }, new[] { .78f, .50f, 1.00f } };

        /// <summary>
        /// Out-of-range kinds fall back to the pillar colour and channels are clamped to 0–2, so
        /// any input yields a component.
        /// </summary>
        internal static float Channel(int kind, int ch)
        {
            if (kind < 0 || kind >= KindCount) kind = KPillar;
            if (ch < 0) ch = 0; else if (ch > 2) ch = 2;
            return Rgb[kind][ch];
        }

        /// <summary>
        /// Matches by ordinal, case-sensitive prefix; null or unknown names give KPillar. KAltar is
        /// not returned here and reaches the effect only as an explicit kind.
        /// </summary>
        internal static int KindOfSite(string site)
        {
            if (site == null) return KPillar;
            if (site.StartsWith("FireZone", StringComparison.Ordinal)) return KKenaz;
            if (site.StartsWith("WorkZone", StringComparison.Ordinal)) return KFehu;
            if (site.StartsWith("GrowthZone", StringComparison.Ordinal)) return KJeran;
            if (site.StartsWith("HealZone", StringComparison.Ordinal)) return KBerkano;
            if (site.StartsWith("SealZone", StringComparison.Ordinal)) return KTiwaz;
            if (site.StartsWith("PressureWall", StringComparison.Ordinal)) return KThurisaz;
            return KPillar;
        }

        internal static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// NaN or infinite rates become 0; others are clamped to 0–120.
        /// </summary>
        internal static float ClampRate(float r) => Finite(r) ? (r < 0 ? 0 : (r > MaxRate ? MaxRate : r)) : 0f;

        /// <summary>
        /// From an empty budget, pouring 5 units gives 2 motes and pouring 10 gives the cap of 3. A
        /// broken or negative budget restarts from 0, and a non-positive amount only returns that
        /// cleaned budget.
        /// </summary>
        internal static float AddBudget(float budget, float amount)
        {
            float v = Finite(budget) && budget > 0 ? budget : 0f;
            if (!Finite(amount) || amount <= 0) return v;
            v += amount * MotesPerUnit;
            return v > BudgetCap ? BudgetCap : v;
        }

        // How many motes one Update frame may produce: takes the whole budget, limited by the
        // local rate limit stored in allow (it refills with time).
        internal static int Take(ref float budget, ref float allow, float dt)
        {
            // dt is capped at 0.1 s so one long frame cannot refill much; allow grows 14 per
            // second up to 2, so one frame emits at most 2 motes. At 60 fps allow gains about 0.23
            // a frame, about one mote every fifth frame from empty.
            float d = !Finite(dt) || dt < 0 ? 0f : (dt > 0.1f ? 0.1f : dt);
            allow += MaxPerSec * d;
            if (allow > 2f) allow = 2f;
            if (!Finite(budget) || budget < 0) budget = 0;
            // Whole motes only: budget 2.7 and allow 1.4 take one mote and carry 1.7 and 0.4 over.
            int n = (int)Math.Min(Math.Floor(budget), Math.Floor(allow));
            if (n < 0) n = 0;
            budget -= n; allow -= n;
            return n;
        }

        // How long a mote flies from the source to the object at a fixed speed, kept between
        // MinLife and MaxLife.
        internal static float Lifetime(float dist)
        {
            if (!Finite(dist) || dist < 0) return MinLife;
            // 3 m gives 0.67 s; 0.5 m would give 0.11 s and is raised to 0.3, 10 m would give 2.2
            // s and is cut to 1.2. EmitOne divides the path by this life, so a mote reaches its
            // target as it expires.
            float lt = dist / Speed;
            return lt < MinLife ? MinLife : (lt > MaxLife ? MaxLife : lt);
        }

        // Owner: how often, and with what rate, the rate gets written to the object (flag refresh).
        internal static bool FlagDue(double now, double lastWrite) => now - lastWrite >= FlagGap;

        /// <summary>
        /// A gap longer than FlagHold is treated as a fresh pour and spread over 0.25 s. Example: 6
        /// units after 0.5 s give 12 per second; the first write, with lastWrite at −999, turns 6
        /// units into 24.
        /// </summary>
        internal static float NoteRate(float acc, double sinceLast)
        {
            if (!Finite(acc) || acc <= 0) return 0f;
            double secs = sinceLast > FlagHold ? MinWindow : (sinceLast < MinWindow ? MinWindow : sinceLast);
            return ClampRate((float)(acc / secs));
        }

        // The watcher's motes follow the flag; the window stored in the flag ends at its expiry.
        internal static bool FlagActive(float until, float now) => Finite(until) && Finite(now) && until > now;

        /// <summary>
        /// Capped at FlagHold so a far-future expiry keeps watcher motes running at most 1.2 s per
        /// read.
        /// </summary>
        internal static float FlagRemain(float until, float now)
            => FlagActive(until, now) ? (until - now > FlagHold ? FlagHold : until - now) : 0f;

        // Feed observed on an object whose local mark is newer than 1.4 s is the pourer's own
        // feeding; they have their own motes then.
        internal static bool IgnoreObserved(float now, float localAt) => now - localAt < LocalIgnoreSec;

        // Motes fly from the local player only right after their own feed and when the player stands
        // close enough to the object.
        internal static bool FromPlayer(float now, float localAt, float distToPlayer)
            => now - localAt < 0.6f && Finite(distToPlayer) && distToPlayer <= SourceMaxDist;
    }

    /// <summary>
    /// One instance per host transform, created by Host; the static entry points route into it and
    /// Update drains its budget into its own particle system.
    /// </summary>
    internal sealed class MagiaPourFx : MonoBehaviour
    {
        /// <summary>
        /// While unbound the effect counts as on.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;

        private ParticleSystem _ps;
        /// <summary>
        /// Time.time of the last local feed; the −999 start keeps the ignore and from-player
        /// windows closed until one happens.
        /// </summary>
        internal float _localAt = -999f;
        private bool _near = true;
        private Vector3 _off;
        private int _kind;
        private float _budget, _allow;
        /// <summary>
        /// Update runs while _activeUntil (set by Feed) or _obsUntil (set by Observe) lies in the
        /// future.
        /// </summary>
        private float _activeUntil, _obsUntil, _obsRate;
        /// <summary>
        /// Next camera distance check; it starts at 0, so the first Update checks at once.
        /// </summary>
        private float _farAt;
        private float _lastLocalFeed = -999f;
        /// <summary>
        /// Once set, the particle system is not built again on this object.
        /// </summary>
        private bool _psFailed;
        /// <summary>
        /// Owner side: amount poured since the last flag write, then that write's time on the
        /// MagiaAmuletCharge.Now clock and the last rate written; −1 makes the first clamped rate
        /// differ by more than 0.5.
        /// </summary>
        private float _ownAcc;
        private double _ownWriteAt = -999d;
        private float _ownRateWritten = -1f;

        internal static bool On => Cfg == null || Cfg.Value;

        /// <summary>
        /// On reads Cfg.Value on every call, so a change takes effect without rebinding.
        /// </summary>
        internal static void Bind(ConfigFile cfg) => Cfg = cfg.Bind("1 - Grimuar",
            MagiaPourFxRules.Key, MagiaPourFxRules.Default,
            new ConfigDescription("0.40.234: drobne świetliki podczas wlewania eitru (przytrzymanie E) do kręgu runy, słupa runy i ołtarza lotu: u wlewającego lecą od niego do obiektu, u innych graczy unoszą się z obiektu; gęściej przy szybszym wlewie. Bardzo lekkie (do 24 cząstek na obiekt, tylko podczas wlewu). Domyślnie włączone. Wyłączone: jak do 0.40.233. Ustawienie lokalne, nie zależy od serwera."));

        // Local feed: eitr has just left the inventory, reported by the writing site.
        internal static void Local(Transform host, Vector3 off, float amount, int kind)
        {
            // !(amount > 0f) also rejects NaN. Besides the local motes, the world pour point, kind
            // and amount go to MagiaPourPeer.NotePour.
            if (!On || host == null || !(amount > 0f)) return;
            try
            {
                var fx = Host(host);
                fx.Feed(true, off, amount, kind);
                MagiaPourPeer.NotePour(host.TransformPoint(off), kind, amount);
            }
            catch (Exception e) { MagiaLog.Site("MagiaPourFx.Local", e); }
        }

        internal static void Local(Transform host, float amount, int kind)
            => Local(host, Vector3.zero, amount, kind);

        // Charge observed on the object: skipped while the local player's own feed is recent,
        // they see their own motes then.
        internal static void Observed(Transform host, float amount, string site)
        {
            // Charges of 0.05 or less, and NaN, are ignored; observed feeds use zero offset and
            // leave _localAt unchanged.
            if (!On || host == null || !(amount > 0.05f)) return;
            try
            {
                MagiaPourFx fx = Host(host);
                if (MagiaPourFxRules.IgnoreObserved(Time.time, fx._localAt)) return;
                fx.Feed(false, Vector3.zero, amount, MagiaPourFxRules.KindOfSite(site));
            }
            catch (Exception e) { MagiaLog.Site("MagiaPourFx.Observed", e); }
        }

        // Owner, every time they actually pour into the object: a short flag refreshed about twice
        // a second, with the average rate over the period.
        internal static void OwnerNote(ZDO z, Transform host, float amount)
        {
            // Only positive finite amounts are added to the running sum NoteOwner turns into a
            // rate.
            if (!On || z == null || host == null || !MagiaTx.Finite(amount) || amount <= 0f) return;
            try { Host(host).NoteOwner(z, amount); }
            catch (Exception e) { MagiaLog.Site("MagiaPourFx.OwnerNote", e); }
        }

        // Watcher: a live flag on the object, with the rate stored in it.
        internal static void Poll(Transform host, ZDO z, Vector3 off, int kind)
        {
            if (!On || z == null || host == null) return;
            try
            {
                // The expiry was written on the MagiaAmuletCharge.Now clock, so it is compared
                // there and only the remaining duration is carried to the Time.time clock Observe
                // uses.
                float now = (float)MagiaAmuletCharge.Now;
                float until = z.GetFloat(MagiaPourFxRules.ZUntil, 0f);
                if (!MagiaPourFxRules.FlagActive(until, now)) return;
                var fx = Host(host);
                // The stored rate is clamped again on read, so an oversized value cannot inflate
                // the budget.
                fx.Observe(MagiaPourFxRules.ClampRate(z.GetFloat(MagiaPourFxRules.ZRate, 0f)),
                    MagiaPourFxRules.FlagRemain(until, now), off, kind);
            }
            catch (Exception e) { MagiaLog.Site("MagiaPourFx.Poll", e); }
        }

        /// <summary>
        /// Reuses the host's component or adds one; a new one disables itself in Awake until Feed
        /// or Observe enables it.
        /// </summary>
        private static MagiaPourFx Host(Transform t)
        {
            var fx = t.GetComponent<MagiaPourFx>();
            return fx != null ? fx : t.gameObject.AddComponent<MagiaPourFx>();
        }

        // Off until there is something to emit; Feed and Observe switch it on.
        private void Awake() => enabled = false;

        /// <summary>
        /// A new feed replaces offset and kind, adds to the budget at once and keeps Update running
        /// 0.5 s past the last feed.
        /// </summary>
        private void Feed(bool local, Vector3 off, float amount, int kind)
        {
            float now = Time.time;
            _off = off; _kind = kind;
            if (local) _localAt = now;
            _budget = MagiaPourFxRules.AddBudget(_budget, amount);
            _activeUntil = now + MagiaPourFxRules.ActiveSec;
            enabled = true;
        }

        private void Observe(float rate, float remain, Vector3 off, int kind)
        {
            // Motes keep rising until the flag's remaining life runs out, unless another Poll
            // extends it.
            if (remain <= 0f) return;
            float now = Time.time;
            if (MagiaPourFxRules.IgnoreObserved(now, _localAt)) return;
            _off = off; _kind = kind;
            _obsRate = rate;
            _obsUntil = now + remain;
            enabled = true;
        }

        /// <summary>
        /// Every pour is summed, but the ZDO is written at most every 0.5 s: the expiry each time,
        /// moved 1.2 s ahead, and the rate only when it moved by more than 0.5 since the last
        /// write.
        /// </summary>
        private void NoteOwner(ZDO z, float amount)
        {
            double now = MagiaAmuletCharge.Now;
            _ownAcc += amount;
            if (!MagiaPourFxRules.FlagDue(now, _ownWriteAt)) return;
            float rate = MagiaPourFxRules.NoteRate(_ownAcc, now - _ownWriteAt);
            _ownAcc = 0f; _ownWriteAt = now;
            z.Set(MagiaPourFxRules.ZUntil, (float)(now + MagiaPourFxRules.FlagHold));
            if (Mathf.Abs(rate - _ownRateWritten) > 0.5f) { z.Set(MagiaPourFxRules.ZRate, rate); _ownRateWritten = rate; }
        }

        private void Update()
        {
            try
            {
                float now = Time.time;
                bool feeding = now < _activeUntil;
                bool observing = now < _obsUntil;
                // With nothing active or the setting off, pending budget and allowance are dropped
                // and the component sleeps until the next Feed or Observe.
                if (!(feeding || observing) || !On)
                {
                    _budget = 0f; _allow = 0f;
                    enabled = false;
                    return;
                }
                // At rate 12 per second and 60 fps each frame adds 12/60 × 0.4 = 0.08 motes to the
                // budget, about 4.8 motes a second.
                float dt = Mathf.Min(Time.deltaTime, 0.1f);
                // Watcher: the rate from the flag feeds the budget, unless the local player fed the
                // object just now.
                if (observing && !MagiaPourFxRules.IgnoreObserved(now, _localAt))
                    _budget = MagiaPourFxRules.AddBudget(_budget, _obsRate * dt);
                // The distance to the camera is checked twice a second; motes nobody can see are
                // not emitted.
                if (now >= _farAt)
                {
                    // A missing camera counts as near, so motes are still emitted.
                    _farAt = now + 0.5f;
                    var cam = Utils.GetMainCamera();
                    _near = cam == null || (cam.transform.position - transform.TransformPoint(_off)).sqrMagnitude <=
                        MagiaPourFxRules.MaxDist * MagiaPourFxRules.MaxDist;
                }
                // Out of range the budget is discarded rather than kept, so coming closer does not
                // release a backlog.
                if (!_near) { _budget = 0f; return; }
                int n = MagiaPourFxRules.Take(ref _budget, ref _allow, dt);
                if (n <= 0) return;
                // The particle system is built only when a mote is first due; if building failed
                // the budget is dropped each frame.
                if (!EnsureSystem()) { _budget = 0f; return; }
                Vector3 tgt = transform.TransformPoint(_off);
                var p = Player.m_localPlayer;
                // Without a local player dist is float.MaxValue and fromPlayer is false, so motes
                // rise from the object.
                float dist = p != null ? (p.GetCenterPoint() - tgt).magnitude : float.MaxValue;
                bool fromPlayer = p != null && MagiaPourFxRules.FromPlayer(now, _localAt, dist);
                for (int i = 0; i < n; i++) EmitOne(fromPlayer, tgt, p, dist);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaPourFx.Update", e);
                // After an exception the component stays off until the next Feed or Observe.
                enabled = false;
            }
        }

        private void EmitOne(bool fromPlayer, Vector3 tgt, Player p, float dist)
        {
            var ep = new ParticleSystem.EmitParams();
            var col = new Color(MagiaPourFxRules.Channel(_kind, 0), MagiaPourFxRules.Channel(_kind, 1),
                MagiaPourFxRules.Channel(_kind, 2), 1f);
            // Kind colour mixed 30% toward white at 0.9 alpha; the lifetime gradient then fades
            // each mote in and out.
            col = Color.Lerp(col, Color.white, 0.3f);
            col.a = 0.9f;
            ep.startColor = col;
            ep.startSize = UnityEngine.Random.Range(0.04f, 0.075f);
            if (fromPlayer)
            {
                // Starts 0.25 m in front of the player's centre with up to 0.12 m jitter and flies
                // to a point within 0.18 m of the target.
                Vector3 from = p.GetCenterPoint() + p.transform.forward * 0.25f + UnityEngine.Random.insideUnitSphere * 0.12f;
                Vector3 to = tgt + UnityEngine.Random.insideUnitSphere * 0.18f;
                float lt = MagiaPourFxRules.Lifetime(dist);
                ep.position = from;
                ep.velocity = (to - from) / lt;
                ep.startLifetime = lt;
            }
            else
            {
                // Starts within a 0.45 m disc around the target, ±0.15 m in height, and drifts up
                // at 0.25–0.5 m/s; over 0.9–1.4 s that is about 0.2–0.7 m of rise.
                Vector2 c = UnityEngine.Random.insideUnitCircle * 0.45f;
                ep.position = tgt + new Vector3(c.x, UnityEngine.Random.Range(-0.15f, 0.15f), c.y);
                ep.velocity = new Vector3(UnityEngine.Random.Range(-0.05f, 0.05f),
                    UnityEngine.Random.Range(0.25f, 0.5f), UnityEngine.Random.Range(-0.05f, 0.05f));
                ep.startLifetime = UnityEngine.Random.Range(MagiaPourFxRules.RiseMinLife, MagiaPourFxRules.RiseMaxLife);
            }
            // Emission is disabled, so motes appear only through this call from Update.
            _ps.Emit(ep, 1);
        }

        private bool EnsureSystem()
        {
            if (_ps != null) return true;
            if (_psFailed) return false;
            try
            {
                var go = new GameObject("MR_LadowanieCzasteczki");
                // Parented without keeping world position and placed on the host's layer.
                go.transform.SetParent(transform, false);
                go.layer = gameObject.layer;
                _ps = MagiaGraphics.Track(go.AddComponent<ParticleSystem>());
                // Stopped and cleared while the modules are set up, then played once configured.
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = _ps.main;
                main.playOnAwake = false;
                main.loop = true;
                main.startLifetime = 1f;
                main.startSpeed = 0f;
                main.startSize = 0.05f;
                main.maxParticles = MagiaPourFxRules.MaxParticles;
                main.gravityModifier = 0f;
                // World space: motes already emitted keep their path even if the host moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = _ps.emission;
                // Emission and shape are off; each mote comes from an explicit Emit with its own
                // position, velocity and lifetime.
                em.enabled = false;
                var shape = _ps.shape;
                shape.enabled = false;
                var col = _ps.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                // White colour keys leave the start colour unchanged; alpha rises from 0 to full
                // at 20% of life and falls back to 0 at its end.
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                var renderer = go.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    // All instances share the material from Mat, which is null when no shader was
                    // found.
                    renderer.sharedMaterial = Mat();
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
                _ps.Play();
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaPourFx.EnsureSystem", e);
                // The failure is latched so setup is not retried every frame; callers drop their
                // budget instead.
                _psFailed = true;
                _ps = null;
                return false;
            }
        }

        private static Material s_mat;

        private static Material Mat()
        {
            if (s_mat != null) return s_mat;
            // Prefers the transparent shader from FxUtil, then Sprites/Default; with neither it
            // returns null without caching, so the next call searches again.
            Shader sh = FxUtil.FindTransparentShader(out _);
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;
            s_mat = new Material(sh) { name = "LadowanieDrobina" };
            // The texture from TiwazShot.GasTexture is set only if the shader has a main texture
            // slot.
            if (s_mat.HasProperty("_MainTex")) s_mat.mainTexture = TiwazShot.GasTexture();
            return s_mat;
        }
    }
}
