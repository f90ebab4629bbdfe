/*
 * Computes the screen rectangles for the magic panel from a given area. ContentRect fits the fixed
 * 1672×941 source panel into the area without distortion. Cell maps the source-pixel cell arrays
 * onto that fitted rect. The belt, slot, glyph, selection-ring and slot-number rects then nest
 * inside the top cell in that order. The bottom cells are split into the essence strip and a
 * three-button row, and PourFooter places a centered button below both bottom cells using the
 * row's button height. Collector and rune-tile sizing delegates to MagiaSzafaCollectorTileRules,
 * and SelfTest checks the combined geometry at two sample area sizes.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Układ panelu magii: komórki panelu, pas czarów ze slotami i stopka z przyciskami.
    /// </summary>
    internal static class MagiaBeltLayout
    {
        /// <summary>
        /// Size of the panel art in source pixels. Every Cell array is expressed in this space, and
        /// ContentRect preserves this 1672:941 aspect ratio.
        /// </summary>
        internal const float PanelSrcW = 1672f;
        internal const float PanelSrcH = 941f;

        internal const float FrameL = 28f;
        internal const float FrameT = 30f;
        internal const float FrameR = 28f;
        internal const float FrameB = 28f;

        /// <summary>Slot + pasek czarów skalowane razem (szerokość źródła 1066 px).</summary>
        internal const float BeltSrcW = 1066f;
        internal const float BeltSrcH = 156f;

        internal const float FontHead = 26f;
        internal const float FontBody = 20f;
        internal const float FontSmall = 16f;

        internal const float Pad = 10f;
        /// <summary>Wewnętrzne przedziały komórek panelu.</summary>
        internal const float CellPad = 16f;

        internal const float HeaderAbove = 14f;
        internal const float HeaderBelow = 8f;
        internal const float LineGap = 7f;
        internal const float LabelColW = 140f;
        internal const float LabelValueGap = 16f;
        internal const float BoxInner = 12f;
        internal const float ListTopMargin = 14f;
        internal const float SectionGap = 16f;

        /// <summary>
        /// The rune grid is 4 columns by 6 rows. RuneTileRect subtracts 3 horizontal and 5 vertical
        /// gaps to match these counts.
        /// </summary>
        internal const int RuneCols = 4;
        internal const int RuneRows = 6;

        internal const float EffectRowH = 44f;
        internal const float EffectMidW = 150f;
        internal const float EffectCostW = 120f;
        internal const float EffectColGap = 12f;
        /// <summary>Wewnętrzny padding glifu w komórce (× rozmiar slotu).</summary>
        internal const float BeltGlyphInset = 0.245f;
        internal const float BeltGlyphInsetSelected = 0.245f;
        internal const float ClassIconPx = 32f;
        internal const float FilterTabW = 110f;
        internal const float FilterTabH = 26f;
        internal const float BtnAspect = 4f;
        internal const float ActivateH = 64f;
        /// <summary>
        /// Period in seconds of PulseAlpha. BotBar3 also multiplies its side margin by this value
        /// to get the vertical space not used by the button height.
        /// </summary>
        internal const float PulsePeriod = 1.1f;
        /// <summary>
        /// ShimmerT wraps time over this period.
        /// </summary>
        internal const float ShimmerPeriod = 9.6f;
        internal const float SlotNumH = 16f;
        internal const float BeltGlyphNudgeX = 0f;
        /// <summary>Lekkie podniesienie ikony w slocie.</summary>
        internal const float BeltGlyphNudgeY = -0.07f;
        /// <summary>
        /// The ring is 1.2× the slot size, around the same nudged center as the glyph. SelfTest
        /// requires the ring and glyph Y nudges to be equal.
        /// </summary>
        internal const float BeltSelectRingScale = 1.2f;
        internal const float BeltSelectRingNudgeX = 0f;
        internal const float BeltSelectRingNudgeY = -0.07f;
        internal const float BotBtnGap = 8f;
        /// <summary>Odstęp detal ↔ Activate spell.</summary>
        internal const float DetailGap = 10f;
        internal const float SaveBtnAspect = 4f;
        internal const float LoadBtnAspect = 4f;
        internal const float ActivateBtnAspect = 4f;
        internal const float ScriptBtnIconFrac = 0.25f;

        internal static Rect ContentRect(Rect area)
        {
            // The uniform scale is the smaller of the two axis ratios, so the whole panel fits,
            // and the leftover on the other axis is split equally. For example, a 1920×1080 area
            // gives 1920/1672 ≈ 1.1483 and 1080/941 ≈ 1.1477, so the panel is 1080 high, about
            // 1919 wide and centered with about 0.5 px on each side.
            float scale = Mathf.Min(area.width / PanelSrcW, area.height / PanelSrcH);
            float w = PanelSrcW * scale;
            float h = PanelSrcH * scale;
            return new Rect(area.x + (area.width - w) * 0.5f, area.y + (area.height - h) * 0.5f, w, h);
        }

        internal static Rect Cell(Rect content, float[] c)
        {
            // Cell arrays are {x, y, width, height} in source pixels. With content from
            // ContentRect, sx and sy are nearly equal. For example, CellBotL at scale ≈ 1.148
            // starts at y ≈ 973 from the content top.
            float sx = content.width / PanelSrcW;
            float sy = content.height / PanelSrcH;
            return new Rect(content.x + c[0] * sx, content.y + c[1] * sy, c[2] * sx, c[3] * sy);
        }

        /// <summary>Pas czarów w komórce: proporcje 41:6, wyśrodkowany.</summary>
        internal static Rect BeltRect(Rect top, float sc)
        {
            // Insets the cell by 2 scaled pixels on every side. The height is floored at 8 so a
            // very short cell still yields a belt with positive height.
            Rect inner = new Rect(
                top.x + 2f * sc,
                top.y + 2f * sc,
                top.width - 4f * sc,
                Mathf.Max(8f, top.height - 4f * sc));
            float w = inner.width;
            const float hRatio = 6f / 41f; // 0.146341
            const float actionRowRatio = 41f / 6f; // 6.833333
            // The belt keeps a 41:6 width-to-height ratio. It first fits by width; if the derived
            // height overflows, the height is capped and the width is recomputed from it. For
            // example, CellTop 822×117 at sc 1 gives an inner 818×113, so h = 818×6/41 ≈ 119.7 >
            // 113. The result is h = 113 and w ≈ 772, centered horizontally.
            float h = w * hRatio;
            if (h > inner.height)
            {
                h = inner.height;
                w = h * actionRowRatio;
            }

            return new Rect(inner.x + (inner.width - w) * 0.5f, inner.y + (inner.height - h) * 0.5f, w, h);
        }

        /// <summary>
        /// Uses scale 1, so the inset stays 2 px whatever the panel size.
        /// </summary>
        internal static Rect BeltRect(Rect top)
        {
            return BeltRect(top, 1f);
        }

        internal static Rect SlotRect(Rect belt, int i)
        {
            // Slot centers and radii are in belt source pixels, where the belt is 1066 wide.
            // Because the belt keeps a fixed ratio, scaling by its width alone keeps the slots
            // aligned. For example, on a 772-wide belt the scale is ≈ 0.724, so slot 0's radius
            // becomes ≈ 39.8 and its center ≈ (184, 59.4) from the belt origin. i must be in 0..6,
            // since both arrays hold 7 entries.
            float scale = belt.width / BeltSrcW;
            Vector2 c = SlotCenters[i];
            float r = SlotRadii[i] * scale;
            return new Rect(belt.x + c.x * scale - r, belt.y + c.y * scale - r, r * 2f, r * 2f);
        }

        /// <summary>Obszar glifu w komórce: padding <see cref="BeltGlyphInset"/> wewnątrz <paramref name="slot"/>.</summary>
        internal static Rect GlyphRect(Rect slot)
        {
            // Shrinks the slot by 24.5% of its width on every side, leaving a glyph about 51% of
            // the slot size. The glyph is then shifted by the nudge fractions. For example, an 80
            // px slot gives p = 19.6 and a 40.8 px glyph, moved up 5.6 px by the -0.07 Y nudge.
            const float pad = BeltGlyphInset;
            float p = slot.width * pad;
            Rect r = new Rect(slot.x + p, slot.y + p, slot.width - 2f * p, slot.height - 2f * p);
            r.x += slot.width * BeltGlyphNudgeX;
            r.y += slot.height * BeltGlyphNudgeY;
            return r;
        }

        internal static Rect SelectRingRect(Rect slot)
        {
            float s = BeltSelectRingScale;
            // The center is the slot center plus the nudge fractions. The same Y nudge as
            // GlyphRect keeps the ring around the glyph.
            float cx = slot.x + slot.width * 0.5f + slot.width * BeltSelectRingNudgeX;
            float cy = slot.y + slot.height * 0.5f + slot.height * BeltSelectRingNudgeY;
            float w = slot.width * s;
            float h = slot.height * s;
            return new Rect(cx - w * 0.5f, cy - h * 0.5f, w, h);
        }

        internal static Rect SlotNumberRect(Rect belt, int i, float sc)
        {
            Rect slot = SlotRect(belt, i);
            // The number label spans the slot's width but sits 2 scaled px under the belt's bottom
            // edge, not the slot's, so all labels share one row.
            return new Rect(
                slot.x,
                belt.yMax + 2f * sc,
                slot.width,
                SlotNumH * sc);
        }

        internal static void RuneTileRect(Rect body, int index, out Rect tile)
        {
            // The gap scales with body width relative to 380 and is never below 6. Tiles fill
            // row-major, so index 5 lands in column 1, row 1. For example, a 380×600 body gives
            // gap 10 and tiles of 87.5 × ≈ 91.7. Indices above 23 land below the body because
            // nothing clamps them.
            float gap = Mathf.Max(6f, 10f * (body.width / 380f));
            float cw = (body.width - gap * 3f) / RuneCols;
            float ch = (body.height - gap * 5f) / RuneRows;
            int c = index % RuneCols;
            int r = index / RuneCols;
            tile = new Rect(body.x + c * (cw + gap), body.y + r * (ch + gap), cw, ch);
        }

        internal static void RuneStyleIconLabelRects(Rect tile, float sc, out Rect icon, out Rect label)
        {
            // The geometry comes from MagiaSzafaCollectorTileRules. This wrapper only converts the
            // Rect to separate floats and back.
            MagiaSzafaCollectorTileRules.RuneStyleIconLabelRects(
                tile.x,
                tile.y,
                tile.width,
                tile.height,
                sc,
                out float ix,
                out float iy,
                out float iw,
                out float ih,
                out float lx,
                out float ly,
                out float lw,
                out float lh);
            icon = new Rect(ix, iy, iw, ih);
            label = new Rect(lx, ly, lw, lh);
        }

        internal static void CollectorIconCountRects(
            Rect tile,
            float sc,
            float countFontPx,
            float calcHeight,
            out Rect icon,
            out Rect label)
        {
            MagiaSzafaCollectorTileRules.CollectorIconCountRects(
                tile.x,
                tile.y,
                tile.width,
                tile.height,
                sc,
                countFontPx,
                calcHeight,
                out float ix,
                out float iy,
                out float iw,
                out float ih,
                out float lx,
                out float ly,
                out float lw,
                out float lh);
            icon = new Rect(ix, iy, iw, ih);
            label = new Rect(lx, ly, lw, lh);
        }

        internal static void CollectorItemTileSize(float sc, out float tw, out float th)
        {
            MagiaSzafaCollectorTileRules.CollectorItemTileSize(sc, out tw, out th);
        }

        internal static void CollectorItemTileSizeOld795(float sc, out float tw, out float th)
        {
            MagiaSzafaCollectorTileRules.CollectorItemTileSizeOld795(sc, out tw, out th);
        }

        internal static void CollectorItemIconCountOld795(
            Rect tile,
            float sc,
            out Rect icon,
            out Rect count)
        {
            MagiaSzafaCollectorTileRules.CollectorItemIconCountOld795(
                tile.x,
                tile.y,
                tile.width,
                tile.height,
                sc,
                out float ix,
                out float iy,
                out float iw,
                out float ih,
                out float cx,
                out float cy,
                out float cw,
                out float ch);
            icon = new Rect(ix, iy, iw, ih);
            count = new Rect(cx, cy, cw, ch);
        }

        internal static float PasRuneLabelFontSize(float sc)
        {
            return MagiaSzafaCollectorTileRules.PasRuneLabelFontSize(sc);
        }

        internal static Rect EssStrip(Rect botL, float sc)
        {
            // Insets by the full scaled Pad horizontally but only 0.45 Pad at top and bottom. For
            // example, a 794×60 cell at sc 1 gives a 774×51 strip.
            float pad = Pad * sc;
            return new Rect(botL.x + pad, botL.y + pad * 0.45f, botL.width - 2f * pad, botL.height - pad * 0.9f);
        }

        internal static Rect PourFooter(Rect panelOuter, float k)
        {
            Rect content = ContentRect(panelOuter);
            // sc is derived from the fitted content width, so the spell button computed here
            // matches BotBar3's row in the right bottom cell.
            float sc = content.width / PanelSrcW;
            Rect left = Cell(content, CellBotL);
            Rect right = Cell(content, CellBotR);
            BotBar3(right, sc, out _, out _, out Rect spell);
            // The button goes under the lower of the two bottom cells, 2k below it. If that would
            // pass 1 px above the outer bottom, it is pulled up, but never closer than 1k to the
            // cells, so with too little room it can still overflow.
            float rowY = Mathf.Max(left.yMax, right.yMax);
            float h = spell.height;
            float by = rowY + 2f * k;
            if (by + h > panelOuter.yMax - 1f)
            {
                by = Mathf.Max(rowY + 1f * k, panelOuter.yMax - h - 1f);
            }

            // The width is 44% of the outer width, capped at 440k, and centered. For example,
            // outer width 1600 with k = 1 gives min(704, 440) = 440.
            float bw = Mathf.Min(panelOuter.width * 0.44f, 440f * k);
            return new Rect(panelOuter.x + (panelOuter.width - bw) * 0.5f, by, bw, h);
        }

        /// <summary>Przycisk czyszczenia slotu: wyśrodkowany poziomo, przy dolnej krawędzi slota.</summary>
        internal static Rect SlotClearBtnRect(Rect slot, float sc)
        {
            // The size is clamped to 14..26 px, so sc ≈ 1.148 gives ≈ 22.4. btnBottom is used as
            // the rect's top edge: it lies the gap plus a quarter of the size above the slot
            // bottom, so three quarters of the button extend below that line. For example, an 80
            // px slot at sc 1 gives size 19.5, gap 6.5 and top ≈ yMax − 11.4.
            float size = Mathf.Clamp(19.5f * sc, 14f, 26f);
            float gap = slot.height * 0.08181818f;
            float btnBottom = slot.yMax - gap - size * ScriptBtnIconFrac;
            return new Rect(slot.x + (slot.width - size) * 0.5f, btnBottom, size, size);
        }

        internal static void BotLZones(Rect botL, float sc, out Rect essFrame, out Rect pourBtn)
        {
            essFrame = EssStrip(botL, sc);
            // The pour rect is zero-size at the strip's right edge, so the essence strip occupies
            // the cell alone.
            pourBtn = new Rect(essFrame.xMax, essFrame.y, 0f, 0f);
        }

        internal static void EssDrainZones(Rect botL, float sc, out Rect essFrame, out Rect drainFrame)
        {
            essFrame = EssStrip(botL, sc);
            // The drain frame has zero width but the strip's height, anchored at the strip's right
            // edge.
            drainFrame = new Rect(essFrame.xMax, essFrame.y, 0f, essFrame.height);
        }

        /// <summary>SAVE / LOAD / Activate w jednym rzędzie, odstęp 8 px.</summary>
        internal static void BotBar3(Rect botR, float sc, out Rect save, out Rect load, out Rect act)
        {
            // The side margin is 1.15 scaled Pad and the top margin is 0.55 of that. The height is
            // the cell height minus margin × PulsePeriod. The width left after two side margins
            // and two 8·sc gaps is split into three equal buttons. For example, a 796×60 cell at
            // sc 1 gives margin 11.5, top 6.3, height 47.35 and buttons ≈ 252.3 wide.
            float btnW = Pad * sc * 1.15f;
            float gap = 8f * sc;
            float gapTop = btnW * 0.55f;
            float btnH = botR.height - btnW * PulsePeriod;
            float w3 = (botR.width - 2f * btnW - 2f * gap) / 3f;
            float x0 = botR.x + btnW;
            float y0 = botR.y + gapTop;
            save = new Rect(x0, y0, w3, btnH);
            load = new Rect(x0 + w3 + gap, y0, w3, btnH);
            act = new Rect(x0 + 2f * (w3 + gap), y0, w3, btnH);
        }

        internal static void BotBar2(Rect botR, float sc, out Rect save, out Rect load)
        {
            // Uses the same row as BotBar3, so SAVE and LOAD keep the positions they have when
            // Activate is shown.
            BotBar3(botR, sc, out save, out load, out _);
        }

        internal static Rect ActivateRect(Rect botR, float sc)
        {
            BotBar3(botR, sc, out _, out _, out Rect act);
            return act;
        }

        internal static Rect ActivateRect(Rect cell)
        {
            // Uses scale 1, so the margins and gaps do not grow with the panel.
            return ActivateRect(cell, 1f);
        }

        /// <summary>Bez osobnego obszaru pod detalem — stopka wypełniona SAVE/LOAD/Spell.</summary>
        internal static Rect DetailActivate(Rect right, float sc)
        {
            // sc is unused. The result is a zero-size rect at the cell's bottom-left corner.
            return new Rect(right.x, right.yMax, 0f, 0f);
        }

        internal static void ScriptBtnParts(Rect btn, out Rect icon, out Rect label)
        {
            // Padding scales with button height relative to 48 and is at least 2. The square icon
            // is limited to 28% of the width; if that leaves it under 8 px, the padding term is
            // dropped. For example, a 252×47 button gives pad ≈ 3.9 and icon ≈ 39.2. The label
            // fills the space right of the icon, less one pad on each side.
            float pad = Mathf.Max(2f, 4f * (btn.height / 48f));
            float iconSize = Mathf.Min(btn.height - 2f * pad, btn.width * 0.28f);
            if (iconSize < 8f)
            {
                iconSize = Mathf.Min(btn.height, btn.width * 0.28f);
            }

            float iy = btn.y + (btn.height - iconSize) * 0.5f;
            icon = new Rect(btn.x + pad, iy, iconSize, iconSize);
            float lx = icon.xMax + pad;
            label = new Rect(lx, btn.y, btn.xMax - lx - pad, btn.height);
        }

        internal static float PulseAlpha(float time)
        {
            // The phase runs 0..1 over the period, and the sine maps it to an alpha between 0.45
            // and 1.0, peaking at a quarter period. Negative time yields a negative phase, but the
            // sine keeps the same range.
            float t = time % PulsePeriod / PulsePeriod;
            return 0.45f + 0.55f * (0.5f + 0.5f * (float)System.Math.Sin(t * System.Math.PI * 2.0));
        }

        internal static float ShimmerT(float time)
        {
            // Returns a 0..1 ramp that repeats every ShimmerPeriod seconds. Negative time gives a
            // value in -1..0.
            return (time % ShimmerPeriod) / ShimmerPeriod;
        }

        internal static bool SelfTest(out string detail)
        {
            // Every check is ANDed into ok so all of them run. Only an overall pass/fail string
            // comes back, not which check failed.
            Rect content = ContentRect(new Rect(0f, 0f, 1920f, 1080f));
            bool ok = Mathf.Abs(content.width / content.height - PanelSrcW / PanelSrcH) < 0.001f;
            float sc = content.width / PanelSrcW;
            Rect top = Cell(content, CellTop);
            Rect belt = BeltRect(top, sc);
            ok &= belt.width <= top.width + 0.1f;
            for (int i = 0; i < SlotCenters.Length; i++)
            {
                Rect slot = SlotRect(belt, i);
                ok &= slot.x >= belt.x - 2f && slot.xMax <= belt.xMax + 2f;
            }

            Rect botL = Cell(content, CellBotL);
            Rect botR = Cell(content, CellBotR);
            Rect ess = EssStrip(botL, sc);
            ok &= ess.width > 100f && ess.height > FontBody;
            ok &= Mathf.Abs(ess.width - (botL.width - 2f * Pad * sc)) < 1f;
            // Pins some cell array values, so editing CellCenter or CellBotL makes the test fail
            // until these numbers are updated.
            ok &= Mathf.Abs(CellCenter[3] - 646f) < 0.1f
                && Mathf.Abs(CellBotL[1] - 848f) < 0.1f
                && Mathf.Abs(CellBotL[3] - 60f) < 0.1f;

            // A second outer size checks that the pour button matches the footer button height and
            // starts at or below the left bottom cell.
            Rect outer = new Rect(0f, 0f, 1600f, 940f);
            Rect pour = PourFooter(outer, 1f);
            ok &= pour.width > 100f && pour.height > FontBody;
            Rect outerContent = ContentRect(outer);
            float outerSc = outerContent.width / PanelSrcW;
            BotBar3(Cell(outerContent, CellBotR), outerSc, out Rect outerSave, out _, out _);
            ok &= Mathf.Abs(pour.height - outerSave.height) < 0.5f;
            ok &= pour.y + 0.1f >= Cell(outerContent, CellBotL).yMax;

            Rect slot0 = SlotRect(belt, 0);
            Rect clear = SlotClearBtnRect(slot0, sc);
            ok &= clear.width >= 14f && clear.height >= 14f && clear.y >= slot0.y && clear.y < slot0.yMax;
            ok &= clear.width >= 18f * sc - 1f;
            float clearGap = slot0.height * 0.08181818f;
            ok &= Mathf.Abs(slot0.yMax - clearGap - clear.y - clear.height * ScriptBtnIconFrac) < 0.6f;

            BotBar3(botR, sc, out Rect save, out Rect load, out Rect act);
            ok &= Mathf.Abs(save.width - load.width) < 0.1f && Mathf.Abs(load.width - act.width) < 0.1f;
            ok &= Mathf.Abs(save.height - load.height) < 0.1f && Mathf.Abs(load.height - act.height) < 0.1f;
            ok &= Mathf.Abs(save.height - (botR.height - Pad * sc * 1.15f * PulsePeriod)) < 2f;
            ok &= Mathf.Abs(save.y - load.y) < 0.1f && Mathf.Abs(load.y - act.y) < 0.1f;
            ok &= load.x >= save.xMax + 8f * sc - 1f && act.x >= load.xMax + 8f * sc - 1f;

            // The X nudges must stay 0, and the glyph and ring must share inset and Y nudge. The
            // centering checks below depend on this.
            ok &= Mathf.Abs(BeltGlyphNudgeX) < 0.0001f;
            ok &= Mathf.Abs(BeltSelectRingNudgeX) < 0.0001f;
            ok &= Mathf.Abs(BeltGlyphInset - BeltGlyphInsetSelected) < 0.0001f
                && Mathf.Abs(BeltGlyphNudgeY - BeltSelectRingNudgeY) < 0.0001f;
            // Pins slot 0's source center, so changing SlotCenters also requires updating this
            // check.
            ok &= Mathf.Abs(SlotCenters[0].x - 254f) < 0.1f && Mathf.Abs(SlotCenters[0].y - 82f) < 0.1f;

            Rect ring = SelectRingRect(slot0);
            float slotCx = slot0.x + slot0.width * 0.5f;
            float slotCy = slot0.y + slot0.height * 0.5f + slot0.height * BeltSelectRingNudgeY;
            ok &= Mathf.Abs(ring.x + ring.width * 0.5f - slotCx) < 0.05f;
            ok &= Mathf.Abs(ring.y + ring.height * 0.5f - slotCy) < 0.05f;

            Rect glyph = GlyphRect(slot0);
            ok &= Mathf.Abs(glyph.x + glyph.width * 0.5f - slotCx) < 0.5f
                && Mathf.Abs(glyph.y + glyph.height * 0.5f - slotCy) < 0.5f;

            ok &= clear.y >= slot0.y && clear.y <= slot0.yMax
                && Mathf.Abs(clear.x + clear.width * 0.5f - slotCx) < 0.5f;

            ScriptBtnParts(save, out Rect icon, out Rect label);
            ok &= label.x >= icon.xMax - 0.1f;

            detail = ok ? "ok" : "layout fail";
            return ok;
        }

        // Komórki panelu w pikselach źródła: x, y, szerokość, wysokość
        internal static readonly float[] CellLeft = { 30f, 33f, 370f, 789f };
        internal static readonly float[] CellTop = { 424f, 41f, 822f, 117f };
        internal static readonly float[] CellCenter = { 424f, 176f, 822f, 646f };
        internal static readonly float[] CellRight = { 1271f, 33f, 370f, 789f };
        /// <summary>
        /// Both bottom cells share y 848 and height 60, so PourFooter's rowY is the same whichever
        /// cell it takes.
        /// </summary>
        internal static readonly float[] CellBotL = { 29f, 848f, 794f, 60f };
        internal static readonly float[] CellBotR = { 846f, 848f, 796f, 60f };

        /// <summary>
        /// Seven slot centers in belt source pixels, about 110 apart. Their count sets the valid
        /// SlotRect index range and the SelfTest loop.
        /// </summary>
        internal static readonly Vector2[] SlotCenters =
        {
            new Vector2(254f, 82f),
            new Vector2(365f, 80f),
            new Vector2(476f, 83f),
            new Vector2(587f, 81f),
            new Vector2(694f, 82f),
            new Vector2(806f, 82f),
            new Vector2(914f, 82f)
        };
        // Promienie slotów (~110 px średnicy)
        internal static readonly float[] SlotRadii = { 55f, 56f, 55f, 56f, 56f, 55f, 56f };
    }
}
