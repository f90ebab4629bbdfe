/*
 * Pure layout rules for the bottom HUD: they turn a slot's stack count or its "stack / max" text
 * into a short label, place that label in the bottom-right corner of an icon tile, and move side
 * panels so their bottom stays above the highest bottom-HUD row. The label-rectangle, bottom-gap
 * and right-gap methods share the same padding and inset helpers, so the gaps they report match
 * the rectangle exactly. Panel fitting asks Hud2RowsTop for the HUD top. The Pas panel and other
 * panels differ only in the minimum top y each enforces. SelfTest runs fixed cases through all of
 * these and puts the first failing case's tag in detail.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>701: czysty licznik stack w prawym-dolnym rogu kafla ikony (wizualnie).
    /// 702 (panele Balance/Skill/Pas): nie podnosić HUD1; panel przesuwany tak,
    /// by nie zachodził na HUD2 (pasek jedzenia etc.) i nie wychodził poza ekran.
    /// 705: Pas — szczyt w granicach ekranu (nie wchodzi za ekran), reszta jak 702.</summary>
    internal static class MagiaHud2PanelRules
    {
        /// <summary>705: minimalny odstęp szczytu panelu Pas od górnej krawędzi ekranu (px przy 1080p).</summary>
        internal const float MagiaPasPanelTopSafePx1080 = 32f;
        /// <summary>Dolna granica (px) dołka hotbara.</summary>
        internal const float MagiaPasPanelLiftPx1080 = 40f;

        /// <summary>702: odstęp (px przy 1920) między dołem panelu a szczytem HUD2.</summary>
        internal const float Hud2ClearGapPx1920 = 6f;

        /// <summary>
        /// Fixed at true. IgnorePanelBlockForHud2 mirrors it, and SelfTest fails if it is ever
        /// false.
        /// </summary>
        internal static bool Hud2VisibleWhenPanelOpen
        {
            get { return true; }
        }

        internal static bool IgnorePanelBlockForHud2
        {
            get { return Hud2VisibleWhenPanelOpen; }
        }

        /// <summary>
        /// Returns null, so no label is drawn, when the item can't stack (maxStack 1 or less) or
        /// the count is below 1. From 1000 up, thousands are truncated by integer division, so 1500
        /// gives "1K" and 2000 gives "2K". Lower counts print as they are.
        /// </summary>
        internal static string FormatStack(int stack, int maxStack)
        {
            if (maxStack <= 1)
                return null;
            if (stack < 1)
                return null;
            if (stack >= 1000)
                return (stack / 1000).ToString() + "K";
            return stack.ToString();
        }

        /// <summary>Numer ze slotu „stack / max” z UI.</summary>
        internal static string FormatStackFromAmountText(string t)
        {
            if (string.IsNullOrEmpty(t))
                return null;
            // Only the text before the first '/' is the count: "9 / 20" gives "9". An empty or
            // non-numeric count yields null.
            int slash = t.IndexOf('/');
            string left = (slash >= 0 ? t.Substring(0, slash) : t).Trim();
            if (left.Length == 0)
                return null;
            int stack;
            if (!int.TryParse(left, out stack))
                return null;
            // With no slash, or when the part after it isn't a positive number, max stays 99. A
            // bare count is then still treated as stackable and shown.
            int max = 99;
            if (slash >= 0)
            {
                int parsedMax;
                if (int.TryParse(t.Substring(slash + 1).Trim(), out parsedMax) && parsedMax > 0)
                    max = parsedMax;
            }
            return FormatStack(stack, max);
        }

        /// <summary>
        /// Inner tile padding is 10% of the tile width, never under 2 px; a 70 px tile gives 7.
        /// </summary>
        private static float CountLabelPad(float sqW)
        {
            float pad = sqW * 0.1f;
            if (pad < 2f)
                pad = 2f;
            return pad;
        }

        /// <summary>
        /// Extra right margin: 3.5 px times scale, floored at 2.
        /// </summary>
        private static float CountRightInset(float scale)
        {
            float p = 3.5f * scale;
            return p < 2f ? 2f : p;
        }

        /// <summary>
        /// Extra bottom margin: 1.5 px times scale, floored at 1.
        /// </summary>
        private static float CountBottomInset(float scale)
        {
            float p = 1.5f * scale;
            return p < 1f ? 1f : p;
        }

        /// <summary>701: prostokąt licznika w prawym-dolnym rogu kafla (wcięcie od prawej i od dołu).</summary>
        internal static void CountLabelRect(
            float sqX, float sqY, float sqW, float sqH,
            float fontH, float scale1920,
            out float x, out float y, out float w, out float h)
        {
            if (scale1920 < 0.25f)
                scale1920 = 0.25f;
            // Example with tile (100, 200, 70, 70), font 16 and scale 1: pad 7, left 107, right
            // 170 - 7 - 3.5 = 159.5 and bottom 270 - 7 - 1.5 = 261.5. The label becomes x 107, y
            // 245.5, w 52.5, h 16.
            float pad = CountLabelPad(sqW);
            float left = sqX + pad;
            float right = sqX + sqW - pad - CountRightInset(scale1920);
            float bottom = sqY + sqH - pad - CountBottomInset(scale1920);
            h = fontH;
            // Height is raised to at least 8 px, then capped at 45% of tile height. The cap runs
            // second, so on tiles shorter than about 17.8 px the cap wins.
            if (h < 8f)
                h = 8f;
            if (h > sqH * 0.45f)
                h = sqH * 0.45f;
            y = bottom - h;
            x = left;
            w = right - left;
            // Width never drops below the height, even if that pushes the label past the right
            // inset on a narrow tile.
            if (w < h)
                w = h;
        }

        /// <summary>940: licznik przesunięty w dół o downPx1920 (w granicach kafla).</summary>
        internal static void CountLabelRect(
            float sqX, float sqY, float sqW, float sqH,
            float fontH, float scale1920,
            float downPx1920,
            out float x, out float y, out float w, out float h)
        {
            // Starts from the plain corner rectangle and replaces only y, so x, w and h come back
            // unchanged. MagiaHud940Rules.CountY gets the original y, the height, the tile bounds,
            // the same padding and the shift. SelfTest expects a shift of 0 to leave y as it was.
            CountLabelRect(sqX, sqY, sqW, sqH, fontH, scale1920, out x, out y, out w, out h);
            float pad = CountLabelPad(sqW);
            y = MagiaHud940Rules.CountY(y, h, sqY, sqH, pad, downPx1920, scale1920);
        }

        /// <summary>
        /// Distance from the tile's bottom edge to the label's bottom, built from the same pad and
        /// inset as CountLabelRect: 7 + 1.5 = 8.5 px for a 70 px tile at scale 1.
        /// </summary>
        internal static float CountBottomGap(float sqH, float scale1920, float sqW)
        {
            float pad = CountLabelPad(sqW);
            return pad + CountBottomInset(scale1920);
        }

        /// <summary>
        /// Distance from the tile's right edge to the label's right edge. A 70 px tile at scale 1
        /// gives 7 + 3.5 = 10.5 px; a 93.33 px tile at scale 1.333 gives 9.33 + 4.67 = 14 px.
        /// </summary>
        internal static float CountRightGap(float sqW, float scale1920)
        {
            float pad = CountLabelPad(sqW);
            return pad + CountRightInset(scale1920);
        }

        /// <summary>
        /// Górna krawędź najwyższego rzędu HUD2 (quicksloty, Pas, jedzenie, GP).
        /// </summary>
        internal static float Hud2RowsTop(float sw, float sh, float esSpace)
        {
            // An esSpace below 8 is replaced by 70.
            if (esSpace < 8f)
                esSpace = 70f;
            // Builds the layout for this screen size and keeps the smallest y, which is the
            // highest point on screen. The candidates are the first quick slot, the first belt
            // slot, the quick-slot label 22 px (times L.Sc) above the quick slot, the four food
            // positions and the GP position.
            MagiaHudLayoutRules.Layout L = MagiaHudLayoutRules.Compute(sw, sh, 0.61f, esSpace);
            float top = MagiaHudLayoutRules.QuickAt(L, 0).Y;
            float belt = MagiaHudLayoutRules.BeltAt(L, 0).Y;
            if (belt < top)
                top = belt;
            float quickLabel = MagiaHudLayoutRules.QuickAt(L, 0).Y - 22f * L.Sc;
            if (quickLabel < top)
                top = quickLabel;
            if (L.Food1.Y < top)
                top = L.Food1.Y;
            if (L.Food0.Y < top)
                top = L.Food0.Y;
            if (L.Food2.Y < top)
                top = L.Food2.Y;
            if (L.Food3.Y < top)
                top = L.Food3.Y;
            if (L.Gp.Y < top)
                top = L.Gp.Y;
            return top;
        }

        /// <summary>Hotbar quick (slots 1–8) dołek na ekranie referencyjnym 1080.</summary>
        internal static float VanillaHotbarBottom(float sh)
        {
            // 72 px at 1080, scaled with screen height and floored at 40. So 1080 gives 72, 720
            // gives 48, and 540 gives 40 instead of 36.
            float b = 72f * (sh / 1080f);
            if (b < MagiaPasPanelLiftPx1080)
                b = MagiaPasPanelLiftPx1080;
            return b;
        }

        /// <summary>705: minimalne y szczytu panelu Pas dla danej wysokości ekranu.</summary>
        internal static float MagiaPasPanelTopSafe(float sh)
        {
            // 32 px at 1080, scaled with screen height, so 720 gives about 21.3. A negative height
            // clamps the result to 0.
            float p = MagiaPasPanelTopSafePx1080 * (sh / 1080f);
            if (p < 0f)
                p = 0f;
            return p;
        }

        /// <summary>Pas: nad HUD2, szczyt nie wyżej niż <see cref="MagiaPasPanelTopSafe"/>.</summary>
        internal static void FitPasAboveHud2(
            float sw, float sh, float belowExtra,
            ref float y, ref float h)
        {
            // The Pas panel's top may rise as far as the smaller top-safe margin instead of the
            // hotbar bottom.
            FitAboveHud2Core(
                sw, sh, belowExtra, ref y, ref h,
                MagiaPasPanelTopSafe(sh), true);
        }

        /// <summary>
        /// 702 (+705 skola/vendor/balance): prześwit y+h &lt; szczyt HUD2.
        /// 0.40.707: ściśnij h jak Pas gdy ekran niższy niż 1080; nie puszczaj poza górę.
        /// Szczyt panelu nie wyżej niż dołek hotbara.
        /// </summary>
        internal static void FitAboveHud2(
            float sw, float sh, float belowExtra,
            ref float y, ref float h)
        {
            // Other panels keep their top at or below the hotbar bottom, which is 72 px at 1080.
            FitAboveHud2Core(
                sw, sh, belowExtra, ref y, ref h,
                VanillaHotbarBottom(sh), true);
        }

        private static void FitAboveHud2Core(
            float sw, float sh, float belowExtra,
            ref float y, ref float h,
            float topSafe, bool allowShrinkBelow1080)
        {
            // A screen or panel under 8 px is left untouched.
            if (sw < 8f || sh < 8f || h < 8f)
                return;
            float h0 = h;
            float scale1920 = sw / 1920f;
            if (scale1920 < 0.25f)
                scale1920 = 0.25f;
            // The clear gap is 6 px at 1920 width, scaled by width. maxY is the lowest allowed
            // panel bottom and is lowered further by a positive belowExtra.
            float gap = Hud2ClearGapPx1920 * scale1920;
            float maxY = Hud2RowsTop(sw, sh, 70f) - gap - (belowExtra > 0f ? belowExtra : 0f);
            // A panel already between topSafe and maxY comes back unchanged.
            if (y + h0 <= maxY && y >= topSafe)
            {
                h = h0;
                return;
            }
            // Otherwise the panel slides up until its bottom meets maxY, then is pushed back down
            // to topSafe and to 0 if that lifts it too high. Those clamps can leave the bottom
            // overlapping the HUD. Example at 1920x1080 with a HUD top of at most 780 (the range
            // SelfTest expects): y 70 and h 940 give a negative newY, so y becomes 72 and h stays
            // 940.
            float newY = maxY - h0;
            if (newY < topSafe)
                newY = topSafe;
            if (newY < 0f)
                newY = 0f;
            float nh = h0;
            // Height is trimmed only on screens under 1080 px, and only if the panel still runs
            // past maxY. It is cut to the space between newY and maxY, but never below 64 px. At
            // 1080 and above the height is kept and any overlap remains, which SelfTest checks
            // with a 2000 px panel.
            if (allowShrinkBelow1080 && sh < 1079.5f && newY + nh > maxY + 0.01f)
            {
                float avail = maxY - newY;
                if (avail < 64f)
                    avail = 64f;
                if (nh > avail)
                    nh = avail;
            }
            y = newY;
            h = nh;
        }

        /// <summary>
        /// Each check sets detail to a short tag and returns false on the first failure. The "1500
        /// / 9999" case confirms thousands are truncated to "1K", not rounded.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            if (!IgnorePanelBlockForHud2)
            {
                detail = "hud2 under panel";
                return false;
            }
            if (FormatStack(1, 1) != null)
            {
                detail = "unique hide";
                return false;
            }
            if (FormatStack(9, 20) != "9")
            {
                detail = "stack9";
                return false;
            }
            if (FormatStack(2000, 9999) != "2K")
            {
                detail = "stack2K";
                return false;
            }
            if (FormatStack(0, 20) != null)
            {
                detail = "empty";
                return false;
            }
            if (FormatStackFromAmountText("9 / 20") != "9")
            {
                detail = "amount9/20";
                return false;
            }
            if (FormatStackFromAmountText("1500 / 9999") != "1K")
            {
                detail = "amount1500";
                return false;
            }
            // The right gap at 1920 must fall within 8–18 px (10.5 expected) and must grow by at
            // least 20% at 2560 (14 expected).
            float gap1920 = CountRightGap(70f, 1f);
            float gap2560 = CountRightGap(93.333336f, 1.3333334f);
            if (gap1920 < 8f || gap1920 > 18f)
            {
                detail = "gap1920=" + gap1920.ToString();
                return false;
            }
            if (gap2560 < gap1920 * 1.2f)
            {
                detail = "gap2560 not scaled " + gap2560.ToString();
                return false;
            }
            float lx, ly, lw, lh;
            // For a 70 px tile at (100, 200) the label must end exactly at the right and bottom
            // gaps and be at most 18 px tall. Its top must be at y 231.5 or greater, and it must
            // not reach y 268.
            CountLabelRect(100f, 200f, 70f, 70f, 16f, 1f, out lx, out ly, out lw, out lh);
            float blx = lx + lw;
            float maxRight = 170f - gap1920;
            if (Math.Abs(blx - maxRight) > 0.5f)
            {
                detail = "right " + blx.ToString() + "!=" + maxRight.ToString();
                return false;
            }
            float bottom = 270f - (ly + lh);
            float wanted = CountBottomGap(70f, 1f, 70f);
            if (Math.Abs(bottom - wanted) > 0.5f)
            {
                detail = "botGap " + bottom.ToString() + "!=" + wanted.ToString();
                return false;
            }
            if (lh > 18f || ly < 231.5f)
            {
                detail = "707 rect not bottom " + ly.ToString() + "/" + lh.ToString();
                return false;
            }
            if (ly + lh > 268f)
            {
                detail = "touches bottom";
                return false;
            }
            if (gap1920 <= 3.8f)
            {
                detail = "not left of old";
                return false;
            }
            float cx, cy, cw, ch;
            // Shifted overload: a 3 px shift must move y by exactly 3 and leave x, w and h alone.
            // With a 10 px shift, 80% of the label height must stay above y 263. A 0 shift must
            // change nothing.
            CountLabelRect(100f, 200f, 70f, 70f, 16f, 1f, 3f, out cx, out cy, out cw, out ch);
            if (Math.Abs((cy - ly) - 3f) > 0.01f ||
                cx != lx || cw != lw || ch != lh)
            {
                detail = "940 down " + (cy - ly).ToString();
                return false;
            }
            CountLabelRect(100f, 200f, 70f, 70f, 16f, 1f, 10f, out cx, out cy, out cw, out ch);
            if (cy + 0.8f * ch > 263.01f)
            {
                detail = "940 on frame";
                return false;
            }
            CountLabelRect(100f, 200f, 70f, 70f, 16f, 1f, 0f, out cx, out cy, out cw, out ch);
            if (Math.Abs(cy - ly) > 0.0001f)
            {
                detail = "940 zero";
                return false;
            }
            // The HUD top at 1920x1080 must lie between 620 and 780, and at 2560x1440 it must sit
            // lower on screen.
            float hudTop1920 = Hud2RowsTop(1920f, 1080f, 70f);
            float hudTop2560 = Hud2RowsTop(2560f, 1440f, 70f);
            if (hudTop1920 < 620f || hudTop1920 > 780f)
            {
                detail = "hudTop1920=" + hudTop1920.ToString();
                return false;
            }
            if (hudTop2560 <= hudTop1920)
            {
                detail = "hudTop2560 not scaled";
                return false;
            }
            // Fit cases: a 940 px panel at 1080 keeps its height and stays at or below the hotbar
            // bottom. A 400 px panel keeps its height and ends at least 6 px above the HUD. Tall
            // panels at 1440 and 1080 keep their height.
            float fy = 70f, fh = 940f, fhBefore = fh;
            FitAboveHud2(1920f, 1080f, 0f, ref fy, ref fh);
            if (Math.Abs(fh - fhBefore) > 0.001f)
            {
                detail = "702 FitAboveHud2 resized h " + fhBefore.ToString() + "→" + fh.ToString();
                return false;
            }
            if (fy < VanillaHotbarBottom(1080f) - 0.5f)
            {
                detail = "into hotbar y=" + fy.ToString();
                return false;
            }
            float sy = 340f, sh = 400f;
            FitAboveHud2(1920f, 1080f, 0f, ref sy, ref sh);
            if (Math.Abs(sh - 400f) > 0.001f)
            {
                detail = "short resized";
                return false;
            }
            if (sy + sh > hudTop1920 - 6f + 0.01f)
            {
                detail = "short still overlaps " + (sy + sh).ToString();
                return false;
            }
            float syHeld = 93.33331f, shHeld = 1253.3334f, shHeldBefore = shHeld;
            FitAboveHud2(2560f, 1440f, 0f, ref syHeld, ref shHeld);
            if (Math.Abs(shHeld - shHeldBefore) > 0.001f)
            {
                detail = "702 FitAboveHud2 resized h2560";
                return false;
            }
            float tallY = 100f, tallH = 2000f;
            FitAboveHud2(1920f, 1080f, 0f, ref tallY, ref tallH);
            if (Math.Abs(tallH - 2000f) > 0.001f)
            {
                detail = "702 never resize tall";
                return false;
            }
            float py = 70f, ph = 940f, phBefore = ph;
            // At 1080 the Pas panel keeps its height and its top lands within 1.5 px of the 32 px
            // margin, not above 0. Another panel in the same spot must land at the 72 px hotbar
            // bottom instead.
            FitPasAboveHud2(1920f, 1080f, 0f, ref py, ref ph);
            if (Math.Abs(ph - phBefore) > 0.001f)
            {
                detail = "705 Pas resized";
                return false;
            }
            float pasTopSafe = MagiaPasPanelTopSafe(1080f);
            if (Math.Abs(py - pasTopSafe) > 1.5f)
            {
                detail = "705 Pas y want "
                    + pasTopSafe.ToString() + " got " + py.ToString();
                return false;
            }
            if (py < -0.01f)
            {
                detail = "705 Pas y<0";
                return false;
            }
            float y702h = 80f, h702h = 940f;
            FitAboveHud2(1920f, 1080f, 0f, ref y702h, ref h702h);
            if (Math.Abs(y702h - VanillaHotbarBottom(1080f)) > 1.5f)
            {
                detail = "705 other panels topSafe changed";
                return false;
            }
            float p720y = 46.5f, p720h = 627f;
            // At 1280x720 the Pas panel may end no more than 1 px into the scaled 4 px gap and
            // must have been shortened. The same panel at 1080 must keep 940 px.
            FitPasAboveHud2(1280f, 720f, 0f, ref p720y, ref p720h);
            float hudTop720 = Hud2RowsTop(1280f, 720f, 70f);
            float afterGap720 = 6f * (1280f / 1920f);
            if (p720y + p720h > hudTop720 - afterGap720 + 1f)
            {
                detail = "711 pas720 overlaps hud "
                    + (p720y + p720h).ToString() + ">"
                    + (hudTop720 - afterGap720).ToString();
                return false;
            }
            if (p720h >= 626.5f)
            {
                detail = "711 pas720 should shrink h got " + p720h.ToString();
                return false;
            }
            float p1080y = 70f, p1080h = 940f;
            FitPasAboveHud2(1920f, 1080f, 0f, ref p1080y, ref p1080h);
            if (Math.Abs(p1080h - 940f) > 0.001f)
            {
                detail = "711 pas1080 h changed " + p1080h.ToString();
                return false;
            }
            detail = "hud2 panel+stack+countInset+fit702+pas705+711";
            return true;
        }
    }
}
