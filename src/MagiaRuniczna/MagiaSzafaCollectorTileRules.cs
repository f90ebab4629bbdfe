/*
 * Computes tile sizes and icon/count rectangles for collector item tiles at UI scale sc.
 * CollectorItemTileSize gives a tile 1.52 times taller than wide. CollectorIconCountRects anchors
 * the count row just above a bottom rail inset and fits the icon into the space above it.
 * RuneStyleIconLabelRects with CountRowHeight798, and the Old795 methods with a square tile and
 * the count on the border band, are kept as the layouts the self-tests expect to fail. Both
 * self-tests build these layouts from fixed numbers and check them with the rectangle predicates
 * here.
 */
using System;

namespace MagiaRuniczna;

/// <summary>
/// Testable layout pieces for Kolektor item tiles (build 803).
/// Count row uses <c>max(fontPx*lineHeightFactor + 2, calcHeight+2)</c> via
/// <see cref="CountRowHeightFromFont"/>, so the old <c>16*1.05 =16.8</c> row is no longer used.
/// Deterministic rects:
/// icon above centred count row above a bottom Card border inset.
/// </summary>
internal static class MagiaSzafaCollectorTileRules
{
    /// <summary>
    /// Base size scaled by sc in CountRowHeight798 and PasRuneLabelFontSize.
    /// </summary>
    internal const float FontSmall = 16f;
    /// <summary>Build 798 — too short for a 20px body font.</summary>
    internal const float CountRowFactor798 = 1.05f;
    /// <summary>Count row height factor applied to the font size.</summary>
    internal const float CountLineHeightFactor = 1.25f;
    /// <summary>Typical count body font size.</summary>
    internal const float TypicalCountFontBody = 20f;

    /// <summary>
    /// Same shape as the take-bar rectangle but a separate type, so the two R structs are not
    /// interchangeable.
    /// </summary>
    internal struct R
    {
        public float X, Y, W, H;

        public R(float x, float y, float w, float h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        public float XMin => X;
        public float XMax => X + W;
        public float YMin => Y;
        public float YMax => Y + H;
    }

    // ── Build 803 stretchy tile + Card-border count ──

    /// <summary>
    /// Build 798 — rune icon above the count label, group placed in the tile.
    /// </summary>
    internal static void RuneStyleIconLabelRects(float tileX, float tileY, float tileW, float tileH, float sc,
        out float iconX, out float iconY, out float iconW, out float iconH,
        out float labelX, out float labelY, out float labelW, out float labelH)
    {
        // Example at sc 1 on a 64 x 88.32 tile at y 0: the label is 16.8 and the rune is
        // min(39.68, 45.93) = 39.68, so the group is 58.48 tall. The group starts 0.55 of the
        // spare 29.84 down, at 16.41, and the label starts at 58.09.
        float labelHt = CountRowHeight798(sc);
        float gap = 2f * sc;
        float runeSz = Math.Min(tileW * 0.62f, tileH * 0.52f);
        float groupH = runeSz + gap + labelHt;
        // A factor of 0.55 rather than 0.5 puts slightly more spare space above the group than
        // below it.
        float groupY = tileY + (tileH - groupH) * 0.55f;
        iconX = tileX + (tileW - runeSz) * 0.5f;
        iconY = groupY;
        iconW = runeSz;
        iconH = runeSz;
        // The label spans the tile width minus 2*sc on each side, independent of the icon width.
        labelX = tileX + 2f * sc;
        labelY = iconY + iconH + gap;
        labelW = tileW - 4f * sc;
        labelH = labelHt;
    }

    /// <summary>
    /// Gives 16.8 at sc 1 and 22.34 at sc 1.33.
    /// </summary>
    internal static float CountRowHeight798(float sc) => FontSmall * sc * CountRowFactor798;

    /// <summary>Count strip height: the larger of the font metric and the measured <c>calcHeight</c>, plus padding.</summary>
    internal static float CountRowHeightFromFont(float fontPx, float calcHeight, float sc)
    {
        // Example at sc 1: a 20 px font needs 20*1.25 + 2 = 27. With calcHeight 26, the measured
        // need of 28 wins. A calcHeight of 0.5 or less is treated as unmeasured and ignored.
        float pad = 2f * sc;
        float needFont = fontPx * CountLineHeightFactor + pad;
        float needCalc = calcHeight > 0.5f ? calcHeight + pad : 0f;
        return Math.Max(needFont, needCalc);
    }

    /// <summary>Inset kept free above the bottom Card rail.</summary>
    internal static float TileBottomRailInset(float sc) => Math.Max(5f, 6f * sc);

    /// <summary>New-build tile: count row above the bottom rail inset, icon above the count.</summary>
    internal static void CollectorIconCountRects(float tileX, float tileY, float tileW, float tileH, float sc,
        float countFontPx, float calcHeight,
        out float iconX, out float iconY, out float iconW, out float iconH,
        out float labelX, out float labelY, out float labelW, out float labelH)
    {
        // The count row is placed from the bottom, so its position never depends on the icon. The
        // rune takes up to 62% of the tile width, limited by the height left after top pad, rail,
        // gap and label. Example at sc 1, font 20, on a 64 x 97.28 tile at y 20: the label is 27
        // tall at y 84.28, and the width-limited rune of 39.68 sits at y 42.6, below the 25 top
        // pad.
        float labelHt = CountRowHeightFromFont(countFontPx, calcHeight, sc);
        float borderRailBottom = TileBottomRailInset(sc);
        float gap = 2f * sc;
        float topPad = Math.Max(4f, 5f * sc);
        // avail is at least 8, and the height term for the rune is at least 8 too, so the rune is
        // only smaller when the tile is very narrow.
        float avail = Math.Max(8f, tileH - borderRailBottom - topPad);
        float runeSz = Math.Min(tileW * 0.62f, Math.Max(8f, avail - gap - labelHt));
        labelH = labelHt;
        labelW = tileW - 4f * sc;
        labelX = tileX + 2f * sc;
        labelY = tileY + tileH - borderRailBottom - labelHt;
        iconW = runeSz;
        iconH = runeSz;
        iconX = tileX + (tileW - runeSz) * 0.5f;
        iconY = labelY - gap - runeSz;
        // If the icon would rise above the top pad, it is pinned to the pad and shrunk to the
        // space left above the label. That fitted size has a floor of 8, and the icon is recentred
        // horizontally after shrinking.
        if (iconY < tileY + topPad)
        {
            iconY = tileY + topPad;
            float maxRune = Math.Max(8f, labelY - gap - iconY);
            if (runeSz > maxRune)
            {
                runeSz = maxRune;
                iconW = runeSz;
                iconH = runeSz;
                iconX = tileX + (tileW - runeSz) * 0.5f;
            }
        }
    }

    /// <summary>Stretchy tile — taller than wide so the count row is readable.</summary>
    internal static void CollectorItemTileSize(float sc, out float tw, out float th)
    {
        // Width is 64*sc clamped to 52..84, so it stops growing from sc 1.3125. The tile is 64 x
        // 97.28 at sc 1 and 84 x 127.68 at sc 1.33.
        tw = Clamp(64f * sc, 52f, 84f);
        th = tw * 1.52f;
    }

    /// <summary>Build 798 tile — taller than the 795 square, height <c>1.38w</c>.</summary>
    internal static void CollectorItemTileSize798(float sc, out float tw, out float th)
    {
        // Same width rule with a 1.38 height factor: 64 x 88.32 at sc 1.
        tw = Clamp(64f * sc, 52f, 84f);
        th = tw * 1.38f;
    }

    // ── Build 795 square tile + border-band count ──

    internal static void CollectorItemTileSizeOld795(float sc, out float tw, out float th)
    {
        // Square tile: 72 x 72 at sc 1, clamped to 56..96.
        tw = Clamp(72f * sc, 56f, 96f);
        th = tw;
    }

    /// <summary>Build 795: icon above count; count sits in the <see cref="CardBottomBorderBand"/>.</summary>
    internal static void CollectorItemIconCountOld795(float tileX, float tileY, float tileW, float tileH, float sc,
        out float iconX, out float iconY, out float iconW, out float iconH,
        out float countX, out float countY, out float countW, out float countH)
    {
        // At sc 1 on a 72 tile, the icon is 60 x 42 at a 6 inset. The count starts at y 50, is 20
        // tall and ends at 70, so it crosses the 14 px border band from 58 to 72.
        float pad = 6f * sc;
        iconX = tileX + pad;
        iconY = tileY + pad;
        iconW = tileW - 2f * pad;
        iconH = tileH - 2f * pad - 18f * sc;
        countX = tileX + 2f * sc;
        countY = tileY + tileH - 22f * sc;
        countW = tileW - 4f * sc;
        countH = TypicalCountFontBody * sc;
    }

    /// <summary>Rune label font size: <c>16 * sc</c>.</summary>
    internal static float PasRuneLabelFontSize(float sc) => FontSmall * sc;

    internal static float CardBorderPx795(float sc)
    {
        // sc is clamped to 0.85..1.6 before scaling 14, so the border is 12 at or below sc 0.85,
        // 14 at sc 1 and 22 from sc 1.6. Math.Round rounds exact halves to even.
        float boost = Clamp(sc, 0.85f, 1.6f);
        return Math.Max(6f, Round(14f * boost));
    }

    /// <summary>
    /// Edges must cross by more than 0.01, so rectangles that only touch do not overlap.
    /// </summary>
    internal static bool RectsOverlap(R a, R b)
        => a.XMin < b.XMax - 0.01f && a.XMax > b.XMin + 0.01f
        && a.YMin < b.YMax - 0.01f && a.YMax > b.YMin + 0.01f;

    /// <summary>Icon above centred count; rune entirely above count top.</summary>
    internal static bool IconEntirelyAboveCount(R icon, R count)
        => icon.YMax <= count.YMin + 0.01f;

    /// <summary>Count rect inside tile bounds.</summary>
    internal static bool CountInsideTile(R tile, R count)
        => count.XMin + 0.01f >= tile.XMin && count.XMax - 0.01f <= tile.XMax
        && count.YMin + 0.01f >= tile.YMin && count.YMax - 0.01f <= tile.YMax;

    /// <summary>
    /// Count strip sits entirely above the bottom Card rail inset.
    /// </summary>
    internal static bool CountAboveBottomRail(R tile, R count, float railPx)
        => count.YMax <= tile.YMax - railPx + 0.01f;

    /// <summary>
    /// Full-width strip of height borderPx along the tile bottom.
    /// </summary>
    internal static R CardBottomBorderBand(R tile, float borderPx)
        => new R(tile.X, tile.YMax - borderPx, tile.W, borderPx);

    /// <summary>
    /// Returns false with a detail at the first failed check. It first confirms that the square
    /// Old795 tile has its count crossing the 14 px border band. It then lays out the 64 x 88.32
    /// tile with RuneStyleIconLabelRects and requires a tile taller than wide, the icon wholly
    /// above the count, the count inside the tile without overlap, and a count row of at least
    /// FontSmall (16.8 against 16).
    /// </summary>
    internal static bool SelfTest798PasStyleTiles(out string detail)
    {
        detail = "";
        // ── 795 square tile with count on the border band ──
        CollectorItemTileSizeOld795(1f, out var oldTw, out var oldTh);
        R old = new R(0f, 0f, oldTw, oldTh);
        CollectorItemIconCountOld795(0, 0, oldTw, oldTh, 1f, out _, out _, out _, out _,
            out var oC1, out var oC2, out var oC3, out var oC4);
        R oCount = new R(oC1, oC2, oC3, oC4);
        float old795Border = CardBorderPx795(1f);
        R oldBand = CardBottomBorderBand(old, old795Border);
        bool oldSquare = Abs(oldTw - oldTh) < 0.01f;
        bool oldCountOnBand = RectsOverlap(oCount, oldBand);
        if (!oldSquare) { detail = "795 harness: expect square tile"; return false; }
        if (!oldCountOnBand) { detail = "795 harness: count must sit on thick Card border band b=" + old795Border; return false; }
        if (oldTh > oldTw + 0.5f) { detail = "795 harness unexpectedly taller"; return false; }
        CollectorItemTileSize798(1f, out var newTw, out var newTh);
        R cand = new R(10f, 20f, newTw, newTh);
        RuneStyleIconLabelRects(10f, 20f, newTw, newTh, 1f,
            out var nicX, out var nicY, out var nicW, out var nicH,
            out var lX, out var lY, out var lW, out var lH);
        R iconRune = new R(nicX, nicY, nicW, nicH);
        R countLabel = new R(lX, lY, lW, lH);
        if (newTh <= newTw + 0.5f) { detail = "798 tile must be taller than wide"; return false; }
        if (!IconEntirelyAboveCount(iconRune, countLabel)) { detail = "798 icon not above count"; return false; }
        if (!CountInsideTile(cand, countLabel)) { detail = "798 count not inside tile"; return false; }
        if (RectsOverlap(iconRune, countLabel)) { detail = "798 icon/count overlap"; return false; }
        if (countLabel.H + 0.01f < FontSmall) { detail = "798 count row shorter than FontSmall"; return false; }

        detail = "FAIL-old square+countOnCardBorder PASS-798 taller icon-above-count";
        return true;
    }

    /// <summary>Build 803 — count band must use the font metric, not fixed <c>16*1.05</c>.</summary>
    internal static bool SelfTest803CountRowFontMetrics(out string detail)
    {
        detail = "";
        /* A 20px body font clips the old (sc=1) row of ~16.8. */
        float countFont = TypicalCountFontBody;
        float rowFontNeed = CountRowHeightFromFont(countFont, 0f, 1f);
        float row798 = CountRowHeight798(1f);
        float bottomRail = TileBottomRailInset(1f);
        // At sc 1 the stacked row is 16.8 while a 20 px font needs 27, so this expects the stacked
        // row to be too short.
        if (!(row798 + 0.01f < rowFontNeed))
        {
            detail = "798 harness: CountRowHeight798 must be < font-metric need (" + row798 + " vs " + rowFontNeed + ")";
            return false;
        }

        CollectorItemTileSize798(1f, out var tw, out var th);
        RuneStyleIconLabelRects(0f, 0f, tw, th, 1f,
            out _, out _, out _, out _, out var lX798, out var lY798, out var lW798, out var lH798);
        R old798Count = new R(lX798, lY798, lW798, lH798);
        bool old798FontClip = old798Count.H + 0.01f < rowFontNeed;
        if (!old798FontClip)
        {
            detail = "798 harness: expect count row clip vs body font";
            return false;
        }

        float ntw, nth;
        CollectorItemTileSize(1f, out ntw, out nth);
        R newTile = new R(10f, 20f, ntw, nth);
        CollectorIconCountRects(10f, 20f, ntw, nth, 1f, countFont, 0f,
            out var nicX, out var nicY, out var nicW, out var nicH,
            out var nwLX, out var nwLY, out var nwLW, out var nwLH);
        R icon = new R(nicX, nicY, nicW, nicH);
        R count = new R(nwLX, nwLY, nwLW, nwLH);
        // On the 64 x 97.28 tile at y 20, the count runs from 84.28 to 111.28, exactly the 6 rail
        // above the 117.28 bottom, which passes through the 0.01 tolerance. The icon ends at
        // 82.28, one gap above the count.
        if (!(nth > ntw + 0.5f)) { detail = "new tile must be taller nh=" + nth.ToString("0.##"); return false; }
        if (count.H + 0.01f < rowFontNeed) { detail = "count rowH " + count.H + " < need " + rowFontNeed; return false; }
        if (!IconEntirelyAboveCount(icon, count)) { detail = "icon not above count"; return false; }
        if (RectsOverlap(icon, count)) { detail = "icon/count overlap"; return false; }
        if (!CountInsideTile(newTile, count)) { detail = "count not inside tile"; return false; }
        if (!CountAboveBottomRail(newTile, count, bottomRail)) { detail = "count intersects bottom rail inset=" + bottomRail; return false; }

        /* calcHeight band grows row — still inside tile */
        float calcWide = countFont * 1.3f;
        // calcHeight 26 raises the row to 28 and moves its top to 83.28. The icon stays
        // width-limited at 39.68 and moves up to 41.6.
        float need2 = CountRowHeightFromFont(countFont, calcWide, 1f);
        CollectorIconCountRects(10f, 20f, ntw, nth, 1f, countFont, calcWide, out nicX, out nicY, out nicW, out nicH,
            out nwLX, out nwLY, out nwLW, out nwLH);
        count = new R(nwLX, nwLY, nwLW, nwLH);
        if (count.H + 0.01f < need2) { detail = "calcHeight row too short"; return false; }
        if (!CountAboveBottomRail(newTile, count, bottomRail) || !CountInsideTile(newTile, count)) { detail = "calcHeight layout rail/inside fail"; return false; }
        /* sc=1.33 with a 26.6px font still fits row and rail */
        float scFont = 26.6f;
        // At sc 1.33 a 26.6 px font needs 26.6*1.25 + 2.66 = 35.91, against 22.34 for
        // CountRowHeight798.
        float rowScNeed = CountRowHeightFromFont(scFont, 0f, 1.33f);
        if (!(CountRowHeight798(1.33f) + 0.01f < rowScNeed))
        {
            detail = "798@1.33 must stay short vs body font";
            return false;
        }
        CollectorItemTileSize(1.33f, out ntw, out nth);
        R sc133 = new R(0f, 0f, ntw, nth);
        // On the 84 x 127.68 tile the rail is 7.98, the label starts at 83.79, and the 52.08 rune
        // sits at 29.05, well below the 6.65 top pad, so the shrink branch does not run.
        CollectorIconCountRects(0f, 0f, ntw, nth, 1.33f, scFont, 0f, out nicX, out nicY, out nicW, out nicH,
            out nwLX, out nwLY, out nwLW, out nwLH);
        R icon133 = new R(nicX, nicY, nicW, nicH);
        R cnt133 = new R(nwLX, nwLY, nwLW, nwLH);
        float rail133 = TileBottomRailInset(1.33f);
        if (!IconEntirelyAboveCount(icon133, cnt133) || RectsOverlap(icon133, cnt133) || !CountInsideTile(sc133, cnt133)
            || !CountAboveBottomRail(sc133, cnt133, rail133) || cnt133.H + 0.01f < rowScNeed)
        {
            detail = "sc=1.33 layout fail";
            return false;
        }

        detail = "FAIL-old798 row16.8<font PASS-new rowH+rail countFont=" + countFont.ToString("0");
        return true;
    }

    /// <summary>
    /// Clamp tests the lower bound first, so it returns a whenever v &lt; a, even if a &gt; b.
    /// Round casts Math.Round's double result back to float.
    /// </summary>
    private static float Clamp(float v, float a, float b) => v < a ? a : (v > b ? b : v);
    private static float Max(float a, float b) => a > b ? a : b;
    private static float Min(float a, float b) => a < b ? a : b;
    private static float Abs(float v) => v < 0 ? -v : v;
    private static float Round(float v) => (float)Math.Round(v);
}
