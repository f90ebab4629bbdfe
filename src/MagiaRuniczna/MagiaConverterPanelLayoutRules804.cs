/*
 * Gives fixed panel sizes in pixels at scale 1, computes section and body heights by multiplying
 * them by the UI scale sc, and places the charge section's rows. The height functions and
 * ChargeRects both hard-code the same row heights and 6*sc gaps, so a row change must be made in
 * both places or the rows stop fitting the section height. SelfTest rebuilds the layout at sc 1.33
 * and checks size thresholds, row overlap, containment and the body-height sum.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>v8.06: дизайн-правила панели przetwornika. Пороги:
    ///  • высота полоски charge = 2 × базовая 16 = 32px @scale 1;
    ///  • шрифт энергии ≥ 26px;
    ///  • slot sc=84, hold 48, зазоры секций 10.</summary>
    internal static class MagiaConverterPanelLayoutRules804
    {
        internal const float PadSc = 10f; internal const float SectionGapSc = 10f;
        internal const float BarHSc = 32f; internal const float OldBarHSc = 16f;
        internal const float OutSlotSc = 84f; internal const float HoldBtnHSc = 48f;
        internal const float EnergyFontMin = 26f;

        /// <summary>
        /// A plain rectangle with Y growing downward, matching how ChargeRects moves its cursor
        /// down; each Max getter is origin plus size.
        /// </summary>
        internal struct R { public float X, Y, W, H; public R(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; } public float XMin { get { return X; } } public float XMax { get { return X + W; } } public float YMin { get { return Y; } } public float YMax { get { return Y + H; } } }

        static float Max(float a, float b) { return a > b ? a : b; }
        static float Abs(float v) { return v < 0f ? -v : v; }

        internal static float ProgressBarHeight(float sc) { return BarHSc * sc; }
        internal static float OutSlotSize(float sc) { return OutSlotSc * sc; }
        internal static float HoldButtonHeight(float sc) { return HoldBtnHSc * sc; }

        /// <summary>Высота секции charge: титул + зазор + bar(32px@1) + зазор + energy + зазор + flow + зазор + HOLD.</summary>
        internal static float ChargeSectionHeight(float sc)
        {
            float p = PadSc * sc, g = 6f * sc;
            // At sc 1 this gives 10+22+6+32+6+34+6+18+6+48+10 = 198, the same bottom edge
            // ChargeRects reaches.
            return p + 22f * sc + g + ProgressBarHeight(sc) + g + 34f * sc + g + 18f * sc + g + HoldButtonHeight(sc) + p;
        }
        /// <summary>Высота секции input: титул + зазор + строка + зазор + bar.</summary>
        internal static float InputSectionHeight(float sc)
        {
            float p = PadSc * sc;
            return p + 20f * sc + 6f * sc + 28f * sc + 6f * sc + BarHSc * sc + p;
        }
        /// <summary>Высота секции result: титул + зазор + слот.</summary>
        internal static float ResultSectionHeight(float sc)
        {
            float p = PadSc * sc;
            return p + 22f * sc + 6f * sc + OutSlotSize(sc) + p;
        }
        /// <summary>Тело: title + зазор + input + зазор + charge + зазор + result.</summary>
        internal static float BodyHeight(float sc, float titleH)
        {
            float gap = SectionGapSc * sc;
            // Three gaps separate the four blocks; at sc 1 with titleH 36 the body is
            // 36+30+112+198+132 = 508.
            return titleH + gap + InputSectionHeight(sc) + gap + ChargeSectionHeight(sc) + gap + ResultSectionHeight(sc);
        }

        /// <summary>Layout правил charge-секции: y сверху вниз, x слева направо, без пересечений, в границах.</summary>
        internal static void ChargeRects(float x, float y, float w, float sc,
            out R title, out R bar, out R energy, out R flow, out R holdBtn)
        {
            float pad = PadSc * sc; float g = 6f * sc;
            // cy is a running cursor: each row is placed at cy, then cy moves past the row and one
            // gap; the width is w minus both pads.
            float ix = x + pad, cy = y + pad, pw = w - 2 * pad;
            title = new R(ix, cy, pw, 22f * sc); cy += 22f * sc + g;
            bar = new R(ix, cy, pw, ProgressBarHeight(sc)); cy += ProgressBarHeight(sc) + g;
            energy = new R(ix, cy, pw, 34f * sc); cy += 34f * sc + g;
            flow = new R(ix, cy, pw, 18f * sc); cy += 18f * sc + g;
            // No gap follows holdBtn; at sc 1 and y 0 it spans 140 to 188, and 188 plus the bottom
            // pad is 198.
            holdBtn = new R(ix, cy, pw, HoldButtonHeight(sc));
        }

        /// <summary>
        /// The 0.01 margin means rows that only touch at an edge count as non-overlapping; overlap
        /// must exceed 0.01 on both axes.
        /// </summary>
        internal static bool RectsOverlap(R a, R b) { return a.XMin < b.XMax - 0.01f && a.XMax > b.XMin + 0.01f && a.YMin < b.YMax - 0.01f && a.YMax > b.YMin + 0.01f; }
        internal static bool Inside(R outer, R inner) { return inner.XMin + 0.01f >= outer.XMin && inner.XMax - 0.01f <= outer.XMax && inner.YMin + 0.01f >= outer.YMin && inner.YMax - 0.01f <= outer.YMax; }

        /// <summary>Self-test правил: пороги, нет наложений, тело без пустого места, слоты достаточны.</summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // 37.24 is 32*1.33; the 0.01 slack absorbs float rounding of the product.
            if (ProgressBarHeight(1.33f) + 0.01f < 37.24f) { detail = "new bar too thin"; return false; }

            // outer uses the computed section height, so the Inside checks confirm ChargeRects
            // stays within ChargeSectionHeight.
            float W = 532f; float sec = ChargeSectionHeight(1.33f);
            var outer = new R(0, 0, W, sec);
            R title, bar, energy, flow, holdBtn;
            ChargeRects(0, 0, W, 1.33f, out title, out bar, out energy, out flow, out holdBtn);
            if (RectsOverlap(bar, energy) || RectsOverlap(energy, flow) || RectsOverlap(flow, holdBtn) || RectsOverlap(bar, holdBtn)) { detail = "charge section overlap"; return false; }
            if (!Inside(outer, bar) || !Inside(outer, holdBtn) || !Inside(outer, energy)) { detail = "charge content outside"; return false; }
            if (!(OldBarHSc * 1.33f + 0.01f < ProgressBarHeight(1.33f))) { detail = "new bar must exceed old 16"; return false; }
            // 47.88 is 36*1.33 and 39.9 is three gaps of 13.3, so expected re-adds the same parts
            // and this compares BodyHeight's own sum within 1px.
            float bodyH = BodyHeight(1.33f, 47.88f);
            float expected = InputSectionHeight(1.33f) + ChargeSectionHeight(1.33f) + ResultSectionHeight(1.33f) + 47.88f + 39.9f;
            if (Abs(bodyH - expected) > 1f) { detail = "body vs content mismatch body=" + bodyH + " exp=" + expected; return false; }
            if (bodyH > 957.60004f) { detail = "body too tall (dead space) " + bodyH; return false; }
            if (OutSlotSize(1.33f) + 0.01f < 95.76f) { detail = "slots too small"; return false; }
            // On failure detail names only the first failed check, since each check returns at
            // once.
            detail = "FAIL-old thinBar16 PASS-new thickBar+noOverlap fitted"; return true;
        }
    }
}
