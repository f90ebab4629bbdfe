/*
 * Pure layout math and self-tests for placing a status row relative to a minimap rectangle.
 * Coordinates are y-up, the row's right edge stays fixed, and extra width extends the row
 * leftward. Place750Under and Place797Left compute the row's box below or left of the map.
 * PassesLeftOfMinimap and FailsAs795UnderOrOverlap classify a box, and PivotLocal797 gives the
 * anchor point for the left placement. EffectiveIconPx compares icon size across two canvas scale
 * factors against the vanilla 64 px, and the two self-tests run fixed scenarios through these
 * helpers, returning false with a detail message at the first mismatch.
 */
using System;

namespace MagiaRuniczna;

/// <summary>Status row: right edge fixed; placement left of the minimap.</summary>
internal static class MagiaHudStatusListRules
{
    /// <summary>
    /// Horizontal gap in pixels between the row and the minimap; the self-tests use it unscaled.
    /// </summary>
    public const float GapPx = 6f;
    public const float VanillaSpacing = 55f;
    public const float VanillaTemplateW = 46f;
    public const float VanillaTemplateH = 53f;
    public const float VanillaIconW = 64f;
    public const float VanillaIconH = 64f;
    public const float VanillaListScale = 1f;

    /// <summary>
    /// Right-aligns the row with the map's right edge and puts the row's top gap below the map's
    /// bottom. mapXMin and mapYMax are not used.
    /// </summary>
    public static void Place750Under(
        float mapXMin, float mapXMax, float mapYMin, float mapYMax,
        float seW, float seH, float gap,
        out float seXMin, out float seXMax, out float seYMin, out float seYMax)
    {
        seXMax = mapXMax;
        seYMax = mapYMin - gap;
        seXMin = seXMax - seW;
        seYMin = seYMax - seH;
    }

    /// <summary>
    /// Puts the row's top level with the map top and its right edge gap to the left of the map's
    /// left edge. Example: map x 1710..1910, y 870..1070, row 280×64, gap 6 gives x 1424..1704, y
    /// 1006..1070.
    /// </summary>
    public static void Place797Left(
        float mapXMin, float mapXMax, float mapYMin, float mapYMax,
        float seW, float seH, float gap,
        out float seXMin, out float seXMax, out float seYMin, out float seYMax)
    {
        seXMax = mapXMin - gap;
        seYMax = mapYMax;
        seXMin = seXMax - seW;
        seYMin = seYMax - seH;
    }

    /// <summary>
    /// Accepts a box whose right edge is no further right than mapXMin − gap (with 0.01 tolerance),
    /// whose top is within topEps of the map top, and whose width is not negative. mapYMin and the
    /// box bottom are not checked.
    /// </summary>
    public static bool PassesLeftOfMinimap(
        float mapXMin, float mapYMin, float mapYMax,
        float seXMin, float seXMax, float seYMin, float seYMax,
        float gap, float topEps)
    {
        if (seXMax > mapXMin - gap + 0.01f) return false;
        if (Math.Abs(seYMax - mapYMax) > topEps) return false;
        if (seXMin > seXMax) return false;
        return true;
    }

    /// <summary>
    /// True when the box's top lies below the map's bottom, or when its x span overlaps the map's x
    /// span by more than 0.01. A box that ends exactly at mapXMin is not an overlap.
    /// </summary>
    public static bool FailsAs795UnderOrOverlap(
        float mapXMin, float mapXMax, float mapYMin, float mapYMax,
        float seXMin, float seXMax, float seYMin, float seYMax)
    {
        bool below = seYMax < mapYMin - 0.01f;
        bool overlap = seXMax > mapXMin + 0.01f && seXMin < mapXMax - 0.01f;
        return below || overlap;
    }

    /// <summary>
    /// Local-space counterpart of the top-right corner that Place797Left produces.
    /// </summary>
    public static void PivotLocal797(float mapLeftLocal, float mapTopLocal, float gapLocal, out float pivotX, out float pivotY)
    {
        pivotX = mapLeftLocal - gapLocal;
        pivotY = mapTopLocal;
    }

    /// <summary>True iff the minimap's parent has its own Canvas.</summary>
    public static bool ShouldClimbPastMinimapCanvas(bool mapParentHasOwnCanvas) => mapParentHasOwnCanvas;

    /// <summary>
    /// Inputs under 0.01 fall back to 64, 1, 1 and 1, so a zero size or scale never yields zero or
    /// divides by zero. The result is the icon size times the list scale times host factor over HUD
    /// factor: 64 with factors 1 and 0.75 gives about 85.3, and with 0.75 and 0.75 it gives 64.
    /// </summary>
    public static float EffectiveIconPx(float iconSizeDelta, float listLocalScale, float hostCanvasScaleFactor, float hudCanvasScaleFactor)
    {
        float sd = iconSizeDelta < 0.01f ? VanillaIconW : iconSizeDelta;
        float ls = listLocalScale < 0.01f ? VanillaListScale : listLocalScale;
        float hf = hostCanvasScaleFactor < 0.01f ? 1f : hostCanvasScaleFactor;
        float cf = hudCanvasScaleFactor < 0.01f ? 1f : hudCanvasScaleFactor;
        return sd * ls * (hf / cf);
    }

    /// <summary>
    /// eps is the allowed excess; with eps 0.5, anything above 64.5 counts as oversized.
    /// </summary>
    public static bool IsOversizedVsVanilla(float effectiveIconPx, float eps)
    {
        return effectiveIconPx > VanillaIconW + eps;
    }

    /// <summary>
    /// Runs Case on four map sizes. detail carries the failing case's message, or a fixed summary
    /// when all four pass.
    /// </summary>
    public static bool SelfTest797(out string detail)
    {
        detail = "";
        if (!Case(1910, 1070f, 200f, 200f, 280f, 64f, 1f, out detail)) return false;
        if (!Case(1270, 710f, 140f, 140f, 200f, 48f, 1f, out detail)) return false;
        if (!Case(1900, 1060f, 300f, 300f, 420f, 96f, 1.5f, out detail)) return false;
        if (!Case(1910, 1070f, 80f, 80f, 160f, 40f, 1f, out detail)) return false;
        detail = "750-under FAIL→797-left PASS @1080/720/sc1.5/small";
        return true;
    }

    public static bool SelfTest802IconSize(out string detail)
    {
        detail = "";
        // Host factor 1 against HUD factor 0.75 must come out oversized, while equal factors must
        // give exactly 64 within 0.5.
        float oldEff = EffectiveIconPx(VanillaIconW, VanillaListScale, 1f, 0.75f);
        if (!IsOversizedVsVanilla(oldEff, 0.5f))
        {
            detail = "797-old must be oversized vs vanilla oldEff=" + oldEff;
            return false;
        }
        if (!ShouldClimbPastMinimapCanvas(mapParentHasOwnCanvas: true))
        {
            detail = "797 MiniMap parent has Canvas → must climb";
            return false;
        }
        float newEff = EffectiveIconPx(VanillaIconW, VanillaListScale, 0.75f, 0.75f);
        if (IsOversizedVsVanilla(newEff, 0.5f))
        {
            detail = "802 must match vanilla newEff=" + newEff;
            return false;
        }
        if (Math.Abs(newEff - VanillaIconW) > 0.5f)
        {
            detail = "802 effective must equal VanillaIconW got=" + newEff;
            return false;
        }
        if (ShouldClimbPastMinimapCanvas(mapParentHasOwnCanvas: false))
        {
            detail = "hudroot parent has no own Canvas → do not climb";
            return false;
        }

        // Same geometry as the first SelfTest797 case, with the vanilla icon height as row height.
        // The left placement must pass and must not be classed as under or overlapping.
        float cw = 1910f, ch = 1070f;
        float mapW = 200f, mapH = 200f;
        float seW = 280f, seH = VanillaIconH;
        float mapXMin = cw - mapW, mapYMax = ch, mapYMin = ch - mapH;
        float gap = GapPx;
        Place797Left(mapXMin, cw, mapYMin, ch, seW, seH, gap,
            out float seXMin, out float seXMax, out float seYMin, out float seYMax);
        if (!PassesLeftOfMinimap(mapXMin, mapYMin, ch, seXMin, seXMax, seYMin, seYMax, gap, 0.5f))
        {
            detail = "802 must keep 797 left-of-minimap layout";
            return false;
        }
        if (FailsAs795UnderOrOverlap(mapXMin, cw, mapYMin, ch, seXMin, seXMax, seYMin, seYMax))
        {
            detail = "802 must not regress to 750-under";
            return false;
        }
        PivotLocal797(mapXMin, ch, gap, out float pivotX, out float pivotY);
        if (Math.Abs(pivotX - (mapXMin - gap)) > 0.01f || Math.Abs(pivotY - ch) > 0.01f)
        {
            detail = "802 pivot/gap mismatch";
            return false;
        }
        // Checks that the vanilla template and spacing constants still hold their expected values.
        if (Math.Abs(VanillaTemplateW - 46f) > 0.01f || Math.Abs(VanillaTemplateH - 53f) > 0.01f || Math.Abs(VanillaSpacing - 55f) > 0.01f)
        {
            detail = "vanilla template/spacing constants drifted";
            return false;
        }
        // Repeats the scale check at 0.5: 1/0.5 gives 128, which is oversized, and 0.5/0.5 gives
        // 64.
        float oldEff2 = EffectiveIconPx(VanillaIconW, VanillaListScale, 1f, 0.5f);
        float newEff2 = EffectiveIconPx(VanillaIconW, VanillaListScale, 0.5f, 0.5f);
        if (!IsOversizedVsVanilla(oldEff2, 0.5f) || IsOversizedVsVanilla(newEff2, 0.5f))
        {
            detail = "scale pair 0.5 fail old2=" + oldEff2 + " new2=" + newEff2;
            return false;
        }
        detail = "FAIL-old MiniMap-canvas oversized PASS-new hudroot vanilla icon=" + VanillaIconW + " spacing=" + VanillaSpacing + " template=" + VanillaTemplateW + "x" + VanillaTemplateH;
        return true;
    }

    /// <summary>
    /// Builds the map box from its top-right corner and size. It then checks that both tests reject
    /// the under placement and both accept the left placement.
    /// </summary>
    private static bool Case(float mapXMax, float mapYMax, float mapW, float mapH, float seW, float seH, float uiScale, out string detail)
    {
        detail = "";
        float gap = GapPx * (uiScale < 0.01f ? 1f : 1f);
        float mapXMin = mapXMax - mapW;
        float mapYMin = mapYMax - mapH;
        // First case: the map spans 1710..1910 × 870..1070. The under box's top is at 864, below
        // 869.99, so FailsAs795UnderOrOverlap returns true.
        Place750Under(mapXMin, mapXMax, mapYMin, mapYMax, seW, seH, gap,
            out float u1, out float u2, out float u3, out float u4);
        if (!FailsAs795UnderOrOverlap(mapXMin, mapXMax, mapYMin, mapYMax, u1, u2, u3, u4))
        {
            detail = "750 must FAIL under/overlap mapW=" + mapW;
            return false;
        }
        if (PassesLeftOfMinimap(mapXMin, mapYMin, mapYMax, u1, u2, u3, u4, gap, 0.5f))
        {
            detail = "750 must NOT pass left-of-minimap";
            return false;
        }
        Place797Left(mapXMin, mapXMax, mapYMin, mapYMax, seW, seH, gap,
            out float l1, out float l2, out float l3, out float l4);
        if (FailsAs795UnderOrOverlap(mapXMin, mapXMax, mapYMin, mapYMax, l1, l2, l3, l4))
        {
            detail = "797 must not look like 750-under mapW=" + mapW;
            return false;
        }
        if (!PassesLeftOfMinimap(mapXMin, mapYMin, mapYMax, l1, l2, l3, l4, gap, 0.5f))
        {
            detail = "797 must PASS left-of-minimap mapW=" + mapW + " seXMax=" + l2 + " mapXMin=" + mapXMin;
            return false;
        }
        // Widening by 80 must keep the right edge and move the left edge 80 further left. The b1
        // test requires a shift of at least 79.
        Place797Left(mapXMin, mapXMax, mapYMin, mapYMax, seW + 80f, seH, gap,
            out float b1, out float b2, out float b3, out float b4);
        if (Math.Abs(b2 - l2) > 0.01f || b1 >= l1 - 79f)
        {
            detail = "797 must grow leftward (right edge fixed)";
            return false;
        }
        // Checks the pivot helper with fixed local values that do not depend on this case's map.
        PivotLocal797(100f, 200f, gap, out float px, out float py);
        if (Math.Abs(px - (100f - gap)) > 0.01f || Math.Abs(py - 200f) > 0.01f)
        {
            detail = "PivotLocal797 mismatch";
            return false;
        }
        return true;
    }
}
