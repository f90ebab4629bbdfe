/*
 * Computes GUI-pixel rectangles for the bottom HUD, with y measured down from the top of the
 * screen. Compute scales two artwork frames into screen pixels: a left frame holding the health
 * orb, food circles and quick slots, and a right frame holding the flow orb, belt circles and
 * medallion. The scale comes from the element spacing divided by the quick-slot pitch in art
 * units. Each frame is placed in a bottom corner, and every slot rectangle is taken from an
 * art-space centre. The wrapper methods call Compute with the default spacing and pick out fields,
 * the drain-list methods place a list next to the medallion or the flow orb, and SelfTest checks
 * placement rules at 1920×1080 and 2560×1440.
 */
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna;

/// <summary>
/// Single source of truth for ES bottom icons (GUI px, sw×sh).
/// </summary>
internal static class MagiaHudLayoutRules
{
    /// <summary>
    /// Axis-aligned rectangle whose X,Y is the top-left corner in GUI pixels, so Bottom is Y+H
    /// because y grows downward.
    /// </summary>
    public struct RectF
    {
        public float X, Y, W, H;

        public RectF(float x, float y, float w, float h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        public float CX => X + W * 0.5f;
        public float CY => Y + H * 0.5f;
        public float Bottom => Y + H;
        public float Right => X + W;
    }

    /// <summary>
    /// Output of Compute; every RectF is in screen pixels. ScaleL converts left-frame art units to
    /// pixels and ScaleR converts right-frame art units.
    /// </summary>
    public struct Layout
    {
        public float Sw;
        public float Sh;
        public float Sc;
        public float OrbD;
        public float ScaleL;
        public float ScaleR;
        public RectF Health;
        public RectF Flow;
        public RectF Food0;
        public RectF Food1;
        public RectF Food2;
        public RectF Food3;
        public RectF Gp;
        public RectF Belt;
        public RectF Ess;
        public RectF Belt0;
        public RectF Belt1;
        public RectF Belt2;
        public RectF Belt3;
        public RectF Belt4;
        public RectF Belt5;
        public RectF Belt6;
        public RectF LeftFrame;
        public RectF RightFrame;
        public RectF Q0;
        public RectF Q1;
        public RectF Q2;
        public RectF Q3;
        public RectF Q4;
        public RectF Q5;
        public RectF AltarBar;
        public float EsFoodX;
        public float EsQuickX;
        public float EsBottom;
        public float EsSpace;
        public float FoodSlotPx;
        public float FoodGapPx;
        public float QuickSlotPx;
        public float QuickGapPx;
        public float BeltSlotPx;
        public float MedCx;
        public float MedCy;
        public float MedD;
    }

    public const float FoodSlot = 48f;
    public const float FoodGap = 4f;
    public const int FoodCount = 4;
    public const float QuickSlot = 52f;
    public const float QuickGap = 5f;
    public const float QuickCount = 6f;
    public const float BeltSlot = 49f;
    public const float BeltGap = 5f;
    public const float BeltCount = 7f;
    public const float GpBelowOrb = 10f;
    public const float FoodAboveOrb = 10f;
    public const float BeltAboveEss = 4f;
    public const float EssBarH = 20f;
    public const float EssAboveQuick = 8f;
    public const float LeftGap = 14f;
    public const float BottomMargin = 12f;
    public const float QuickLabelH = 22f;
    public const float LeftMargin = 14f;
    public const float Hud2LowerPx1080 = 24f;

    public const float GpIconH = 160f;
    public const float GpIconW = 90f;
    public const float AltarBarW = 252f;
    public const float AltarBarH = 36f;
    public const float AltarBarFont = 13f;

    public const float EsElementSpaceDefault = 70f;

    /// <summary>
    /// A spacing below 8, NaN or infinite falls back to 70; the NaN test is separate because NaN
    /// &lt; 8 is false. At 1080 px height or taller the value is returned unscaled, and shorter
    /// screens multiply it by MagiaUiScaleRules.Hud(sh).
    /// </summary>
    public static float EsSpaceForScreen(float sh, float rawEs)
    {
        if (rawEs < 8f || float.IsNaN(rawEs) || float.IsInfinity(rawEs))
        {
            rawEs = EsElementSpaceDefault;
        }

        if (sh >= 1079.5f)
        {
            return rawEs;
        }

        return rawEs * MagiaUiScaleRules.Hud(sh);
    }

    /// <summary>
    /// Art-space sizes of the left frame (LeftAw×LeftAh) and right frame (RightAw×RightAh) and the
    /// centres and radii of elements within them; Compute multiplies these by ScaleL or ScaleR.
    /// </summary>
    public const float LeftAw = 932f;
    public const float LeftAh = 378f;
    public const float HpCx = 170.13f;
    public const float HpCy = 207.98f;
    public const float HpRin = 103.9f;
    public const float HpRout = 149.5f;
    public const float RightAw = 971f;
    public const float RightAh = 316f;
    public const float FlowCx = 826.79f;
    public const float FlowCy = 152.95f;
    public const float FlowRin = 96.1f;
    public const float FlowRout = 133f;
    public const float TrophyGap = 4f;
    public const float TrophyCooldownPad = 20f;
    public const float TrophySideMul = 0.84f;
    public const float QsCountFrameFrac = 0.1f;
    public const float QsCountInsetPx1920 = 3.5f;
    public const float QsCountBottomInsetPx1920 = 1.5f;
    public const float QsCountInsetFrac = 0.2f;
    public const float MedScale = 1.35f;
    public const float MedBase = 76f;
    public const float KnotCx = 700f;
    public const float PasBarBottom = 228f;
    private const float QsCy = 237.5f;
    private const float QsSide = 96f;
    public const float FlowFrameMul = 1.12f;

    /// <summary>
    /// Per-slot art-space centres and radii indexed by slot number; the spread of QsCx sets the
    /// pitch that the spacing is matched to.
    /// </summary>
    private static readonly float[] FoodCx = { 68.6f, 137.7f, 223f, 288.5f };
    private static readonly float[] FoodCy = { 90.8f, 49f, 48.6f, 91f };
    private static readonly float[] FoodRin = { 28.4f, 28.4f, 28.4f, 28.3f };
    private static readonly float[] FoodRout = { 53f, 58f, 57f, 50f };
    private static readonly float[] QsCx = { 381.5f, 472.5f, 572.5f, 673f, 774f, 867f };
    private static readonly float[] PasCx = { 60.81f, 154f, 243.66f, 335.2f, 426.2f, 518.2f, 607.5f };
    private static readonly float[] PasCy = { 173.18f, 173.69f, 174.45f, 171.92f, 171.76f, 172.91f, 170.97f };
    private static readonly float[] PasRout = { 56f, 59f, 59f, 59f, 59f, 59f, 59f };
    private static readonly float[] PasRin = { 34f, 33f, 35f, 33.5f, 32.5f, 34f, 32f };

    /// <summary>
    /// Turns a top-based y of a rectangle of height h into the distance from its lower edge to the
    /// screen bottom, e.g. sh 1080, y 1000, h 50 gives 30.
    /// </summary>
    public static float FromBottom(float sh, float guiY, float h)
    {
        return sh - guiY - h;
    }

    public static Layout Compute(float sw, float sh, float orbSizeMul, float esSpace)
    {
        // Sc comes from screen height alone and scales margins, while sL and orb scale the
        // artwork; the two can differ.
        Layout L = default(Layout);
        L.Sw = sw;
        L.Sh = sh;
        L.Sc = MagiaFlowOrbRules.Scale(sh);
        float ui = L.Sc;
        // The spacing is scaled for screen height first, then multiplied by the global bottom-HUD
        // factor MagiaHudBottomScaleRules.Active, and the result is stored as EsSpace.
        if (esSpace < 8f)
        {
            esSpace = EsElementSpaceDefault;
        }

        esSpace = EsSpaceForScreen(sh, esSpace);
        esSpace *= MagiaHudBottomScaleRules.Active;
        L.EsSpace = esSpace;

        // Pitch is (867 - 381.5) / 5 = 97.1 art units, so sL maps that pitch to esSpace pixels.
        // With spacing 70 and factors of 1, sL ≈ 0.721, OrbD ≈ 149.8 and orb ≈ 0.779, which makes
        // the right frame about 1.081 times as large per art unit as the left.
        float crystalPitch = (QsCx[5] - QsCx[0]) / 5f;
        float sL = esSpace / crystalPitch;
        L.OrbD = 207.8f * sL;
        float orb = L.OrbD / 192.2f;
        L.ScaleL = sL;
        L.ScaleR = orb;

        float fw = LeftAw * sL;
        float fh = LeftAh * sL;
        float rw = RightAw * orb;
        float rh = RightAh * orb;
        float margin = LeftMargin * ui;
        // Trophy side is 84% of the health ring's outer radius; foodTopArt is 49 - 58 = -9, so the
        // upper food ring reaches above the frame top.
        float trophySide = HpRout * sL * TrophySideMul;
        float foodTopArt = FoodCy[1] - FoodRout[1];
        // hud2Px grows in proportion to screen height (24 px at 1080), while the same constant is
        // scaled by ui further down.
        float hud2Px = Hud2LowerPx1080 * (sh / 1080f);

        // Sets the left frame top so its bottom sits 2 px plus the label height above the screen
        // bottom, then moves it down by hud2Px. The frame is kept on screen, and the 4*ui top
        // limit is applied last, so it wins when the frame is taller than the screen.
        float leftY = sh - 2f - QuickLabelH * ui - fh + hud2Px;
        float x0 = margin;
        if (leftY + fh > sh)
        {
            leftY = sh - fh;
        }

        if (leftY < 4f * ui)
        {
            leftY = 4f * ui;
        }

        // The right frame is right-aligned with the margin. Its top is chosen so the flow centre
        // has the same y as the health centre (leftY + HpCy*sL).
        float rightX = sw - margin - rw;
        float rightY = leftY + HpCy * sL - FlowCy * orb;
        float rightMaxY = sh - rh;
        // If matching the centres would push the right frame below the screen, the frame is pinned
        // to the bottom and the left frame is moved up to keep the centres level, then the left
        // frame is clamped again.
        if (rightY > rightMaxY)
        {
            rightY = rightMaxY;
            leftY = rightY + FlowCy * orb - HpCy * sL;
            if (leftY + fh > sh)
            {
                leftY = sh - fh;
            }

            if (leftY < 4f * ui)
            {
                leftY = 4f * ui;
            }
        }

        // This final clamp can leave the orb centres unequal; SelfTest checks that they match at
        // its two resolutions.
        if (rightY < 4f * ui)
        {
            rightY = 4f * ui;
        }

        float hpX = x0 + HpCx * sL;
        L.LeftFrame = new RectF(x0, leftY, fw, fh);
        float hpY = leftY + HpCy * sL;
        // Both orbs use the same diameter OrbD centred on the art centre, so their widths always
        // match.
        L.Health = new RectF(hpX - L.OrbD * 0.5f, hpY - L.OrbD * 0.5f, L.OrbD, L.OrbD);

        // The trophy top is placed above the food art's top line by 24*ui plus its own side, and
        // it stays at least 4*ui from the screen top.
        float gpY = leftY + foodTopArt * sL - Hud2LowerPx1080 * ui - trophySide;
        if (gpY < 4f * ui)
        {
            gpY = 4f * ui;
        }

        L.Gp = new RectF(hpX - trophySide * 0.5f, gpY, trophySide, trophySide);

        // All four food circles share slot 0's diameter (28.4 × 2 × 1.15 ≈ 65.3 art units × sL).
        // The gap is 0 because each circle is placed by its own centre.
        float foodD = FoodRin[0] * 2f * sL * 1.15f;
        L.FoodSlotPx = foodD;
        L.FoodGapPx = 0f;
        L.Food0 = CircleRect(x0, leftY, sL, FoodCx[0], FoodCy[0], foodD);
        L.Food1 = CircleRect(x0, leftY, sL, FoodCx[1], FoodCy[1], foodD);
        L.Food2 = CircleRect(x0, leftY, sL, FoodCx[2], FoodCy[2], foodD);
        L.Food3 = CircleRect(x0, leftY, sL, FoodCx[3], FoodCy[3], foodD);

        // Quick slot side is 96*sL. The gap uses the art pitch of the first two QsCx entries,
        // (472.5 - 381.5 - 96) * sL = -5*sL, which is negative. Slot centres come from
        // MagiaHud941Rules.DrawCx/DrawCy rather than QsCx.
        float qsq = QsSide * sL;
        L.QuickSlotPx = qsq;
        L.QuickGapPx = (QsCx[1] - QsCx[0]) * sL - qsq;
        L.Q0 = SqRect(x0, leftY, sL, MagiaHud941Rules.DrawCx(0), MagiaHud941Rules.DrawCy, qsq);
        L.Q1 = SqRect(x0, leftY, sL, MagiaHud941Rules.DrawCx(1), MagiaHud941Rules.DrawCy, qsq);
        L.Q2 = SqRect(x0, leftY, sL, MagiaHud941Rules.DrawCx(2), MagiaHud941Rules.DrawCy, qsq);
        L.Q3 = SqRect(x0, leftY, sL, MagiaHud941Rules.DrawCx(3), MagiaHud941Rules.DrawCy, qsq);
        L.Q4 = SqRect(x0, leftY, sL, MagiaHud941Rules.DrawCx(4), MagiaHud941Rules.DrawCy, qsq);
        L.Q5 = SqRect(x0, leftY, sL, MagiaHud941Rules.DrawCx(5), MagiaHud941Rules.DrawCy, qsq);
        // EsFoodX is the left edge a slot would have at QsCx[0], and EsQuickX is the left edge of
        // Q3. EsBottom is the gap from the screen bottom to the lower edge of a slot centred at
        // QsCy.
        L.EsFoodX = x0 + QsCx[0] * sL - qsq * 0.5f;
        L.EsQuickX = L.Q3.X;
        L.EsBottom = FromBottom(sh, leftY + QsCy * sL - qsq * 0.5f, qsq);

        L.RightFrame = new RectF(rightX, rightY, rw, rh);
        float flowX = rightX + FlowCx * orb;
        float flowY = rightY + FlowCy * orb;
        L.Flow = new RectF(flowX - L.OrbD * 0.5f, flowY - L.OrbD * 0.5f, L.OrbD, L.OrbD);

        // BeltSlotPx uses slot 0's inner radius, but each belt circle uses its own radius, so the
        // sizes differ slightly. Belt spans Belt0's left edge to Belt6's right edge, with Belt0's
        // Y and height.
        L.BeltSlotPx = PasRin[0] * 2f * orb;
        L.Belt0 = CircleRect(rightX, rightY, orb, PasCx[0], PasCy[0], PasRin[0] * 2f * orb);
        L.Belt1 = CircleRect(rightX, rightY, orb, PasCx[1], PasCy[1], PasRin[1] * 2f * orb);
        L.Belt2 = CircleRect(rightX, rightY, orb, PasCx[2], PasCy[2], PasRin[2] * 2f * orb);
        L.Belt3 = CircleRect(rightX, rightY, orb, PasCx[3], PasCy[3], PasRin[3] * 2f * orb);
        L.Belt4 = CircleRect(rightX, rightY, orb, PasCx[4], PasCy[4], PasRin[4] * 2f * orb);
        L.Belt5 = CircleRect(rightX, rightY, orb, PasCx[5], PasCy[5], PasRin[5] * 2f * orb);
        L.Belt6 = CircleRect(rightX, rightY, orb, PasCx[6], PasCy[6], PasRin[6] * 2f * orb);
        float beltLeft = L.Belt0.X;
        float beltRight = L.Belt6.Right;
        L.Belt = new RectF(beltLeft, L.Belt0.Y, beltRight - beltLeft, L.Belt0.H);

        // The medallion centre sits 0.275*medD below the pas bar bottom, so its top is 0.225*medD
        // above the bar; SelfTest accepts a fraction from 0.18 to 0.30.
        float medD = 102.6f * orb;
        float medCx = rightX + 697.7f * orb;
        float medCy = rightY + PasBarBottom * orb + medD * 0.275f;
        L.MedD = medD;
        L.MedCx = medCx;
        L.MedCy = medCy;
        L.Ess = new RectF(medCx - medD * 0.5f, medCy - medD * 0.5f, medD, medD);

        float aw = AltarBarW * ui;
        float ah = AltarBarH * ui;
        // The altar bar is centred horizontally, and its lower edge sits LineY(0)*ui above the
        // screen bottom.
        float ay = sh - AltarHudRules.LineY(0) * ui - ah;
        L.AltarBar = new RectF((sw - aw) * 0.5f, ay, aw, ah);
        return L;
    }

    /// <summary>
    /// Square bounding box of diameter d centred at the frame origin plus the art centre times the
    /// scale; SqRect uses the same formula.
    /// </summary>
    private static RectF CircleRect(float fx, float fy, float s, float cx, float cy, float d)
    {
        return new RectF(fx + cx * s - d * 0.5f, fy + cy * s - d * 0.5f, d, d);
    }

    private static RectF SqRect(float fx, float fy, float s, float cx, float cy, float side)
    {
        return new RectF(fx + cx * s - side * 0.5f, fy + cy * s - side * 0.5f, side, side);
    }

    /// <summary>
    /// Out-of-range indices clamp: i ≤ 0 gives Food0 and i ≥ 3 gives Food3.
    /// </summary>
    public static RectF FoodAt(Layout L, int i)
    {
        if (i <= 0)
        {
            return L.Food0;
        }

        if (i == 1)
        {
            return L.Food1;
        }

        if (i == 2)
        {
            return L.Food2;
        }

        return L.Food3;
    }

    public static RectF QuickAt(Layout L, int i)
    {
        // Any index other than 0–4, including a negative one, returns Q5.
        switch (i)
        {
            case 0:
                return L.Q0;
            case 1:
                return L.Q1;
            case 2:
                return L.Q2;
            case 3:
                return L.Q3;
            case 4:
                return L.Q4;
            default:
                return L.Q5;
        }
    }

    public static RectF BeltAt(Layout L, int i)
    {
        // Any index other than 0–5, including a negative one, returns Belt6.
        switch (i)
        {
            case 0:
                return L.Belt0;
            case 1:
                return L.Belt1;
            case 2:
                return L.Belt2;
            case 3:
                return L.Belt3;
            case 4:
                return L.Belt4;
            case 5:
                return L.Belt5;
            default:
                return L.Belt6;
        }
    }

    /// <summary>
    /// Rebuilds the layout with the default spacing. If d differs from OrbD by more than 0.5 px,
    /// the corner is recomputed so a d-sized orb keeps the same centre; otherwise the layout corner
    /// is used as is.
    /// </summary>
    public static void HealthOrb(float sw, float sh, float sc, float d, out float x, out float y)
    {
        Layout L = Compute(sw, sh, 0.61f, EsElementSpaceDefault);
        x = L.Health.X;
        y = L.Health.Y;
        if (System.Math.Abs(d - L.OrbD) > 0.5f)
        {
            x = L.Health.CX - d * 0.5f;
            y = L.Health.CY - d * 0.5f;
        }
    }

    public static void FlowOrb(float sw, float sh, float sc, float d, out float x, out float y)
    {
        // Unlike HealthOrb, this always re-centres a d-sized orb on the flow centre.
        Layout L = Compute(sw, sh, 0.61f, EsElementSpaceDefault);
        x = L.Flow.CX - d * 0.5f;
        y = L.Flow.CY - d * 0.5f;
    }

    public static void FoodCol(
        float orbX, float orbY, float orbD, float sc,
        out float x, out float y, out float slot, out float gap)
    {
        // The layout is computed for 1920×1080 whatever the arguments are; it returns Food0's
        // corner, the food diameter as slot and a gap of 0.
        Layout L = Compute(1920f, 1080f, 0.61f, EsElementSpaceDefault);
        slot = L.FoodSlotPx;
        gap = L.FoodGapPx;
        x = L.Food0.X;
        y = L.Food0.Y;
    }

    public static void FoodRow(
        float orbX, float orbY, float orbD, float sc,
        out float x, out float y, out float slot, out float gap)
    {
        // Delegates directly, so column and row results are the same.
        FoodCol(orbX, orbY, orbD, sc, out x, out y, out slot, out gap);
    }

    public static void GpBelow(
        float orbX, float orbY, float orbD, float sc,
        out float cx, out float topY)
    {
        // Like FoodCol, the trophy position is taken from a fixed 1920×1080 layout.
        Layout L = Compute(1920f, 1080f, 0.61f, EsElementSpaceDefault);
        cx = L.Gp.CX;
        topY = L.Gp.Y;
    }

    public static void GpAbove(
        float orbX, float orbY, float orbD, float sc,
        out float cx, out float bottomY)
    {
        Layout L = Compute(1920f, 1080f, 0.61f, EsElementSpaceDefault);
        cx = L.Gp.CX;
        bottomY = L.Gp.Bottom;
    }

    public static void QuickRow(
        float sw, float sh, float sc, float beltX,
        out float x, out float y, out float slot, out float gap,
        out float ammoX)
    {
        // x is EsFoodX rather than Q0.X, y is the top of Q0, and ammoX is the left edge of Q3.
        Layout L = Compute(sw, sh, 0.61f, EsElementSpaceDefault);
        slot = L.QuickSlotPx;
        gap = L.QuickGapPx;
        x = L.EsFoodX;
        y = L.Q0.Y;
        ammoX = L.EsQuickX;
    }

    public static void QuickRow(
        float sw, float sh, float sc,
        out float x, out float y, out float slot, out float gap,
        out float ammoX)
    {
        QuickRow(sw, sh, sc, 0f, out x, out y, out slot, out gap, out ammoX);
    }

    public static void Belt(
        float sw, float sh, float sc, float quickY, float healthRight,
        out float x, out float y, out float slot, out float gap)
    {
        // The gap here is 5*sc from the caller's scale, not a layout value.
        Layout L = Compute(sw, sh, 0.61f, EsElementSpaceDefault);
        x = L.Belt.X;
        y = L.Belt.Y;
        slot = L.BeltSlotPx;
        gap = 5f * sc;
    }

    public static void Belt(
        float sw, float sh, float sc, float quickY,
        out float x, out float y, out float slot, out float gap)
    {
        Belt(sw, sh, sc, quickY, 0f, out x, out y, out slot, out gap);
    }

    /// <summary>
    /// Returns 10% of the quick slot size plus 3.5 px scaled by width/1920, each part with a
    /// minimum of 2. For example, a 69.2 px slot at 1920 wide gives 6.92 + 3.5 = 10.42. When
    /// QuickSlotPx is 1 or less, QuickSlot*ScaleL is used instead.
    /// </summary>
    public static float QsCountInsetPx(Layout L)
    {
        float s = L.Sw > 1f ? L.Sw / 1920f : 1f;
        float side = (L.QuickSlotPx > 1f ? L.QuickSlotPx : QuickSlot * L.ScaleL) * QsCountFrameFrac;
        if (side < 2f)
        {
            side = 2f;
        }

        float inset = QsCountInsetPx1920 * s;
        if (inset < 2f)
        {
            inset = 2f;
        }

        return side + inset;
    }

    public static RectF DrainListRect(Layout L, int lines, float lineH)
    {
        return DrainListRect(L, lines, lineH, pasEquipped: true);
    }

    /// <summary>
    /// With pas equipped, the list's right edge is 8 pitch units (pitch = 0.75*Sc) left of the
    /// medallion. Its left edge is the lesser of the belt's left edge and listRight minus
    /// max(2.8*OrbD, 280*Sc), kept at least 4*Sc, and the width is at least 40.
    /// </summary>
    public static RectF DrainListRect(
        Layout L, int lines, float lineH, bool pasEquipped)
    {
        if (!pasEquipped)
        {
            return DrainListRectBesideFlow(L, lineH);
        }

        float h = lineH;
        float pitch = L.Sc * 1080f / 1440f;
        float strip = 8f * pitch;
        float listRight = L.Ess.X - strip;
        float floor = Mathf.Min(L.Belt.X, listRight - Mathf.Max(L.OrbD * 2.8f, 280f * L.Sc));
        if (floor < 4f * L.Sc)
        {
            floor = 4f * L.Sc;
        }

        if (listRight < floor + 40f)
        {
            listRight = floor + 40f;
        }

        float w = Mathf.Max(1f, listRight - floor);
        // The top starts 8 pitch units below a list centred on the medallion. It is then kept
        // below the belt plus a margin and above 1080*Sc minus a margin (that is, 1080*Sc rather
        // than L.Sh), and finally kept at least 0.
        float listTop = L.Ess.CY - h * 0.5f + 8f * pitch;
        float listTopMin = L.Belt.Bottom + BottomMargin * L.Sc;
        if (listTop < listTopMin)
        {
            listTop = listTopMin;
        }

        float screenH = 1080f * L.Sc;
        float bottomMargin = BottomMargin * L.Sc;
        if (listTop + h > screenH - bottomMargin)
        {
            listTop = screenH - bottomMargin - h;
        }

        if (listTop < 0)
        {
            listTop = 0f;
        }

        return new RectF(floor, listTop, w, h);
    }

    /// <summary>
    /// Repeats DrainListRect's vertical steps exactly; SelfTest requires both to give the same top.
    /// </summary>
    public static float DrainListY693(Layout L, float lineH)
    {
        float h = lineH;
        float pitch = L.Sc * 1080f / 1440f;
        float listTop = L.Ess.CY - h * 0.5f + 8f * pitch;
        float listTopMin = L.Belt.Bottom + BottomMargin * L.Sc;
        if (listTop < listTopMin)
        {
            listTop = listTopMin;
        }

        float screenH = 1080f * L.Sc;
        if (listTop + h > screenH - BottomMargin * L.Sc)
        {
            listTop = screenH - BottomMargin * L.Sc - h;
        }

        if (listTop < 0)
        {
            listTop = 0;
        }

        return listTop;
    }

    /// <summary>744 no-Pas extends left of flow frame.</summary>
    public static RectF DrainListRectBesideFlow(Layout L, float lineH)
    {
        // Without pas, the right edge sits left of the flow ring's outer face
        // (FlowRout*ScaleR*1.12) by 8 pitch units. The width is max(2.6*OrbD, 220*Sc), and it
        // shrinks if the left edge must be raised to 4*Sc.
        float h = lineH;
        float pitch = L.Sc * 1080f / 1440f;
        float strip = 8f * pitch;
        float flowFace = FlowRout * L.ScaleR * FlowFrameMul;
        float listRight = L.Flow.CX - flowFace - strip;
        float w = Mathf.Max(L.OrbD * 2.6f, 220f * L.Sc);
        float floor = listRight - w;
        if (floor < 4f * L.Sc)
        {
            floor = 4f * L.Sc;
            w = Mathf.Max(1f, listRight - floor);
        }

        // The list is vertically centred on the flow orb, then kept within 0 to 1080*Sc.
        float listTop = L.Flow.CY - h * 0.5f;
        if (listTop < 0)
        {
            listTop = 0;
        }

        float screenH = 1080f * L.Sc;
        if (listTop + h > screenH)
        {
            listTop = Mathf.Max(0f, screenH - h);
        }

        return new RectF(floor, listTop, w, h);
    }

    public static bool SelfTest(out string detail)
    {
        // Returns false with a message at the first failed check. The layouts depend on
        // MagiaHudBottomScaleRules.Active and the other scale rules as they are at call time.
        detail = "";
        float sw = 1920f;
        float sh = 1080f;
        Layout L = Compute(sw, sh, 0.61f, 70f);
        // At 1920×1080 with spacing 70, the orb centres and bottom margins must agree within 1.5
        // px, and the health margin must be 40–60 px.
        if (Mathf.Abs(L.Health.CY - L.Flow.CY) > QsCountBottomInsetPx1920)
        {
            detail = "702 orb CY asymmetry " + L.Health.CY + "/" + L.Flow.CY;
            return false;
        }

        float hBot = sh - L.Health.Bottom;
        float fBot = sh - L.Flow.Bottom;
        if (Mathf.Abs(hBot - fBot) > QsCountBottomInsetPx1920)
        {
            detail = "702 orb bottom margin " + hBot + "/" + fBot;
            return false;
        }

        if (hBot < 40f || hBot > 60f)
        {
            detail = "704 orb bot margin " + hBot;
            return false;
        }

        if (L.Ess.Bottom > sh + 0.5f)
        {
            detail = "704 medallion clipped";
            return false;
        }

        if (L.Health.Bottom > sh + 0.5f || L.Flow.Bottom > sh + 0.5f)
        {
            detail = "704 orb clipped";
            return false;
        }

        if (L.Q0.Bottom > sh + 0.5f || L.Belt0.Bottom > sh + 0.5f)
        {
            detail = "704 slots clipped";
            return false;
        }

        if (Mathf.Abs(L.Health.W - L.Flow.W) > 0.01f)
        {
            detail = "orb size mismatch";
            return false;
        }

        // Trophy rules: above the food or the health orb, a gap over 0.85 × 20*Sc to Food1,
        // centred within 2 px of the health centre, and sized as in Compute.
        if (L.Gp.Bottom > L.Food1.Y + 1f && L.Gp.Bottom > L.Health.Y)
        {
            detail = "trophy not above food/HP";
            return false;
        }

        float trophyGap = L.Food1.Y - L.Gp.Bottom;
        if (trophyGap < TrophyCooldownPad * L.Sc * 0.85f)
        {
            detail = "trophy cooldown gap " + trophyGap;
            return false;
        }

        if (Mathf.Abs(L.Gp.CX - L.Health.CX) > 2f)
        {
            detail = "trophy not centred on HP";
            return false;
        }

        float wantSide = HpRout * L.ScaleL * TrophySideMul;
        if (Mathf.Abs(L.Gp.W - wantSide) > QsCountBottomInsetPx1920)
        {
            detail = "trophy side " + L.Gp.W + " vs " + wantSide;
            return false;
        }

        // The with-pas drain list must start below the belt, end 1 to 40*Sc px left of the
        // medallion, clear the flow frame and match DrainListY693.
        RectF drain = DrainListRect(L, 1, 20f, pasEquipped: true);
        if (drain.Y + 1f < L.Belt.Bottom)
        {
            detail = "drain above pas bottom";
            return false;
        }

        if (drain.Right > L.Ess.X - 1f || drain.Right < L.Ess.X - 40f * L.Sc)
        {
            detail = "drain with-pas right edge " + drain.Right + " ess=" + L.Ess.X;
            return false;
        }

        if (drain.Right > L.Flow.CX - FlowRout * L.ScaleR * FlowFrameMul)
        {
            detail = "drain overlaps flow frame";
            return false;
        }

        float prevDrain = DrainListY693(L, 20f);
        if (Mathf.Abs(drain.Y - prevDrain) > 0.01f)
        {
            detail = "drain Y!=693 @" + sw + " got=" + drain.Y + " want=" + prevDrain;
            return false;
        }

        // Orb alignment and the with-pas drain rules are repeated at 2560×1440 with a 26.1 px line
        // height.
        Layout L1440 = Compute(2560f, 1440f, 0.61f, 70f);
        if (Mathf.Abs(L1440.Health.CY - L1440.Flow.CY) > QsCountBottomInsetPx1920)
        {
            detail = "702 orb CY2560 " + L1440.Health.CY + "/" + L1440.Flow.CY;
            return false;
        }

        float hBot2 = 1440f - L1440.Health.Bottom;
        float fBot2 = 1440f - L1440.Flow.Bottom;
        if (Mathf.Abs(hBot2 - fBot2) > QsCountBottomInsetPx1920)
        {
            detail = "702 orb bot2560";
            return false;
        }

        const float l2560 = 26.1f;
        RectF pL = DrainListRect(L1440, 1, l2560, pasEquipped: true);
        if (pL.Right > L1440.Ess.X - 1f || pL.Y + 1f < L1440.Belt.Bottom)
        {
            detail = "drain 2560 with-pas";
            return false;
        }

        if (Mathf.Abs(pL.Right - (L1440.Ess.X - 8f * L1440.Sc * 1080f / 1440f)) > QsCountBottomInsetPx1920)
        {
            detail = "drain 2560 right-anchor";
            return false;
        }

        float prevList = DrainListY693(L1440, l2560);
        if (Mathf.Abs(pL.Y - prevList) > 0.01f)
        {
            detail = "drain Y!=693 @2560 got=" + pL.Y + " want=" + prevList;
            return false;
        }

        const float lineH = 26.1f;
        foreach (Layout q in new[] { L, L1440 })
        {
            // 744: without Pas — only left of flow frame (no bottom-row/frame overlap).
            RectF n = DrainListRect(q, 1, lineH, pasEquipped: false);
            float nFlowLeftEdge = q.Flow.CX - FlowRout * q.ScaleR * FlowFrameMul;
            const float nFlowOverlapTol = 1f;
            if (n.Right > nFlowLeftEdge - nFlowOverlapTol)
            {
                detail = "no-pas drain overlaps frame " + n.Right + ">=" + nFlowLeftEdge;
                return false;
            }

            float nCY = n.Y + n.H * 0.5f;
            if (Mathf.Abs(nCY - q.Flow.CY) > QsCountBottomInsetPx1920)
            {
                detail = "no-pas drain not CY";
                return false;
            }
        }

        // The pas bar must cover 18–30% of the medallion's diameter; the medallion must sit below
        // the belt centre and be at least 95 art units × ScaleR across.
        float pasBarY = L.RightFrame.Y + PasBarBottom * L.ScaleR;
        float medTop = L.Ess.Y;
        float overlapFrac = (pasBarY - medTop) / L.MedD;
        if (overlapFrac < 0.18f || overlapFrac > 0.3f)
        {
            detail = "medallion bar overlap " + overlapFrac.ToString("F2");
            return false;
        }

        if (L.Ess.CY < L.Belt0.CY)
        {
            detail = "medallion not under pas bar";
            return false;
        }

        if (L.MedD < 95f * L.ScaleR)
        {
            detail = "medallion too small";
            return false;
        }

        // Each quick slot centre must lie within 1 px of the hole at QsHoleCx[i] and art y 235.5
        // in the left frame.
        for (int i = 0; i < 6; i++)
        {
            RectF s = QuickAt(L, i);
            float dx = s.CX - (L.LeftFrame.X + MagiaHud941Rules.QsHoleCx[i] * L.ScaleL);
            float dy = s.CY - (L.LeftFrame.Y + 235.5f * L.ScaleL);
            if (Mathf.Abs(dx) > 1f || Mathf.Abs(dy) > 1f)
            {
                detail = "941 quick " + i + " off hole " + dx.ToString("F2") + "/" + dy.ToString("F2");
                return false;
            }
        }

        // Each adjacent quick slot pitch must lie between 0.7 and 1.35 (MedScale) times EsSpace.
        for (int i = 1; i < 6; i++)
        {
            float wPitch = QuickAt(L, i).CX - QuickAt(L, i - 1).CX;
            if (wPitch < L.EsSpace * 0.7f || wPitch > L.EsSpace * MedScale)
            {
                detail = "quick pitch " + i + "=" + wPitch;
                return false;
            }
        }

        return true;
    }
}
