/*
 * Computes the screen geometry of the rune station panel and its cards, and draws a single ring
 * rune. Compute splits the screen into header, hint strip and three body columns; the other
 * helpers turn a card or column Rect into row, orb, label and button Rects, scaled by sc. The
 * SelfTest methods rebuild these layouts at fixed resolutions and check the bounds, order and
 * overlap rules that the layout code must keep. A few small helpers also decide charge animation
 * steps, which rows are shown and whether placed orbs match a recipe.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        /// <summary>
        /// Maps an item kind to its index in the LeftCraftRects array: kinds 3, 4 and 5 go to the
        /// appended rows 12, 11 and 10, and any other kind goes to 1 + kind, so kind 0 is row 1 and
        /// kind 1 is row 2.
        /// </summary>
        internal static int KindRowIndex(int kind)
        {
            switch (kind)
            {
                case 5: return 12;
                case 4: return 11;
                case 3: return 10;
            }
            return 1 + kind;
        }

        /// <summary>
        /// Kinds 0 and 1 are always shown, and kind 3 is shown when iron is enabled. Any other
        /// kind, including kind 3 with iron off, must be a ring, listed in RingKinds and enabled.
        /// </summary>
        internal static bool KindRowShown(int kind)
        {
            if (kind == 0 || kind == 1) return true;
            if (kind == 3 && MagiaAmulet.IronEnabled) return true;
            return MagiaRingRules.IsRing(kind)
                   && Array.IndexOf(MagiaAmulet.RingKinds, kind) >= 0
                   && MagiaAmulet.RingEnabled(kind);
        }

        /// <summary>
        /// The three extra rows start below the tab strip and five kind rows plus their gaps, so
        /// they sit under the same five rows that LeftCraftRects lays out. They are stacked with a
        /// 10*sc gap and share the kind-row width and height.
        /// </summary>
        internal static Rect[] LeftCraftExtraRects(Rect card, float sc)
        {
            float x = card.x + 10f * sc;
            float w = card.width - ChargeHintH * sc;
            float rowH = KindRowH * sc;
            float gap = 10f * sc;
            float y = card.y + 10f * sc + TabH * sc + 5f * (rowH + gap);
            Rect first = new Rect(x, y, w, rowH);
            Rect second = new Rect(x, first.yMax + gap, w, rowH);
            Rect third = new Rect(x, second.yMax + gap, w, rowH);
            return new[] { first, second, third };
        }

        internal static float LeftCraftExtraTop(Rect card, float sc)
        {
            // Reports the top edge of the extra block, 10*sc above its first row.
            return LeftCraftExtraRects(card, sc)[0].y - 10f * sc;
        }

        /// <summary>
        /// Checks that the card is tall enough, and that all three extra rows keep the 10*sc inner
        /// padding, have full kind-row height and do not overlap, allowing 0.5 px of rounding
        /// slack.
        /// </summary>
        internal static bool LeftCraftExtraOk(Rect card, float sc)
        {
            if (card.height < EnchBtnW * sc) return false;
            Rect[] rows = LeftCraftExtraRects(card, sc);
            float pad = 10f * sc;
            if (rows.Length != 3) return false;
            for (int i = 0; i < 3; i++)
            {
                if (rows[i].x < card.x + pad - 0.5f || rows[i].xMax > card.xMax - pad + 0.5f) return false;
                if (rows[i].y < card.y + pad - 0.5f || rows[i].yMax > card.yMax - pad + 0.5f) return false;
                if (rows[i].height < KindRowH * sc - 0.5f) return false;
                if (i > 0 && (rows[i - 1].yMax > rows[i].y + 0.5f || rows[i - 1].Overlaps(rows[i]))) return false;
            }
            return true;
        }

        /// <summary>
        /// The panel is the smaller of the scaled window size and the screen minus a 60*sc margin,
        /// centred. FitAboveHud2 may then move its top and shrink its height through ref before the
        /// position and height are rounded. The header is pinned to the top, the hint strip to the
        /// bottom, and the body fills the space between them. Left and Side each get at least a
        /// fixed scaled width or a share of the inner width (24% and 27%), and Right takes whatever
        /// lies between them, with a gap on each side.
        /// </summary>
        internal static Layout Compute(float sw, float sh, float sc)
        {
            Layout l = new Layout { Sc = sc };
            bool narrow = sw < NarrowW;
            float margin = 60f * sc;
            float w = Mathf.Min(sw - margin, WinW * sc);
            float h = Mathf.Min(sh - margin, WinH * sc);
            float top = (sh - h) / 2f;
            MagiaHud2PanelRules.FitAboveHud2(sw, sh, 0f, ref top, ref h);
            l.Panel = new Rect(Mathf.Round((sw - w) / 2f), Mathf.Round(top), w, Mathf.Round(h));
            float pad = 10f * sc;
            float gap = 10f * sc;
            float x = l.Panel.x + pad;
            float innerW = w - 2f * pad;
            float y = l.Panel.y + pad;
            l.Header = new Rect(x, y, innerW, 52f * sc);
            y = l.Header.yMax + gap;
            l.Hint = new Rect(x, l.Panel.yMax - pad - 26f * sc, innerW, 26f * sc);
            float bodyH = l.Hint.y - gap - y;
            float leftW = Mathf.Max((narrow ? 230f : LeftW) * sc, innerW * 0.24f);
            float sideW = Mathf.Max((narrow ? SideWNarrow : SideW) * sc, innerW * 0.27f);
            l.Left = new Rect(x, y, leftW, bodyH);
            l.Side = new Rect(x + innerW - sideW, y, sideW, bodyH);
            l.Right = new Rect(l.Left.xMax + gap, y, l.Side.x - gap - l.Left.xMax - gap, bodyH);
            return l;
        }

        /// <summary>
        /// At 1920×1080 and scale 1, checks the panel size and position, that it ends at least 4 px
        /// above the HUD rows, that all column gaps and paddings are 10 px, and that Side is at
        /// least 400 px wide. At 1024×737, with scale set to the smaller of the two screen ratios,
        /// checks that the panel stays on screen and that all three columns keep a positive,
        /// ordered width.
        /// </summary>
        internal static bool SelfTest542()
        {
            Layout big = Compute(1920f, 1080f, 1f);
            bool ok = big.Panel.width == WinW && big.Panel.x == 220f
                      && Mathf.Abs(big.Panel.height - WinH) < 0.5f
                      && big.Panel.yMax <= MagiaHud2PanelRules.Hud2RowsTop(1920f, 1080f, 70f) - 4f;
            ok &= Mathf.Abs(big.Left.x - big.Panel.x - 10f) < 0.01f
                  && Mathf.Abs(big.Panel.xMax - big.Side.xMax - 10f) < 0.01f;
            ok &= Mathf.Abs(big.Right.x - big.Left.xMax - 10f) < 0.01f
                  && Mathf.Abs(big.Side.x - big.Right.xMax - 10f) < 0.01f;
            ok &= Mathf.Abs(big.Panel.yMax - big.Hint.yMax - 10f) < 0.01f
                  && big.Hint.y >= big.Left.yMax + 10f - 0.01f
                  && big.Side.width >= 399.99f;
            Layout small = Compute(1024f, 737f, Mathf.Min(1024f / 1920f, 737f / 1080f));
            ok &= small.Panel.x >= 0f && small.Panel.y >= 0f
                  && small.Panel.xMax <= 1024f && small.Panel.yMax <= 737f
                  && small.Right.width > 0f
                  && small.Left.xMax < small.Right.x && small.Right.xMax < small.Side.x;
            return ok;
        }

        /// <summary>
        /// Each failed check returns false and puts a short label in detail. On success detail
        /// carries the measured Left height.
        /// </summary>
        internal static bool SelfTest624(out string detail)
        {
            Layout l = Compute(1920f, 1080f, 1f);
            if (!LeftCraftExtraOk(l.Left, 1f))
            {
                detail = "LeftCraftExtraOk 1920×1080";
                return false;
            }
            Rect[] rows = LeftCraftExtraRects(l.Left, 1f);
            if (rows.Length != 3 || rows[0].yMax > rows[1].y + 0.01f || rows[1].yMax > rows[2].y + 0.01f)
            {
                detail = "kolejność Serce→Kamień→Pas";
                return false;
            }
            float top = LeftCraftExtraTop(l.Left, 1f);
            if (top > rows[0].y + 0.01f || top < l.Left.y + 10f - 0.5f)
            {
                detail = "extrasTop";
                return false;
            }
            if (rows[0].height < 55.5f || rows[1].height < 55.5f || rows[2].height < 55.5f)
            {
                detail = "wysokość wiersza";
                return false;
            }
            if (rows[2].yMax > l.Left.yMax - 10f + 0.5f)
            {
                detail = "Pas poza kartą";
                return false;
            }
            float extraTop, extraBottom;
            if (!MagiaWardStoneRules.CraftExtraLayoutOk(l.Left.height, 1f, out extraTop, out extraBottom))
            {
                detail = "CraftExtraLayoutOk numbers";
                return false;
            }
            detail = "OK Serce+Kamień+Pas pinned @1920×1080 left.h=" + l.Left.height.ToString("0");
            return true;
        }

        /// <summary>
        /// Leaves a square icon of row height minus 6*sc at the row's left, then places the title
        /// near the top and the subtitle from EnchGap*sc down to the row bottom. The text width
        /// never falls below 8 px, even in very narrow rows.
        /// </summary>
        internal static void CraftRowTextRects(Rect row, float sc, out Rect title, out Rect subtitle)
        {
            float icon = row.height - 6f * sc;
            float x = row.x + 10f * sc + icon + 6f * sc;
            float w = Mathf.Max(8f, row.xMax - 10f * sc - x);
            title = new Rect(x, row.y + 4f * sc, w, ChargeHintH * sc);
            float subY = row.y + EnchGap * sc;
            subtitle = new Rect(x, subY, w, Mathf.Max(ChargeHintH * sc, row.yMax - subY - 2f * sc));
        }

        /// <summary>
        /// Runs at scales 0.75, 1 and 1.25 against two cards: the Layout left column, and the left
        /// card from MagiaKragTexRules, which uses its own factor tex.K. On each card it gathers
        /// the six kind rows and the three extra rows, then checks that they fit without overlap,
        /// that each row's title and subtitle stay inside it and keep their order, and that the
        /// extra rows are 10*k apart.
        /// </summary>
        internal static bool SelfTest626(out string detail)
        {
            foreach (float scale in new[] { 0.75f, 1f, 1.25f })
            {
                Layout l = Compute(1920f, 1080f, scale);
                MagiaKragTexRules.Geo tex = MagiaKragTexRules.Compute(1920f, 1080f, scale);
                foreach (Rect card in new[] { l.Left, new Rect(tex.Left[0], tex.Left[1], tex.Left[2], tex.Left[3]) })
                {
                    float k = card == l.Left ? scale : tex.K;
                    Rect[] craft = LeftCraftRects(card, card.y + 10f * k, k, 22f * k);
                    Rect[] extra = LeftCraftExtraRects(card, k);
                    Rect[] rows = { craft[0], craft[1], craft[2], craft[10], craft[11], craft[12], extra[0], extra[1], extra[2] };
                    if (!RectsOk(card, rows, k))
                    {
                        detail = "wiersze poza kartą lub nakładają się: " + scale.ToString();
                        return false;
                    }
                    for (int i = 1; i < rows.Length; i++)
                    {
                        Rect title, subtitle;
                        CraftRowTextRects(rows[i], k, out title, out subtitle);
                        if (title.x < rows[i].x || title.xMax > rows[i].xMax || title.y < rows[i].y
                            || subtitle.yMax > rows[i].yMax || title.yMax > subtitle.y + 0.01f)
                        {
                            detail = "tekst poza wierszem (0.40.819: skala " + scale.ToString()
                                     + ", k " + k.ToString("0.###")
                                     + ", wiersz " + i.ToString() + " " + rows[i].ToString()
                                     + ", tytuł " + title.ToString()
                                     + ", podpis " + subtitle.ToString() + ")";
                            return false;
                        }
                    }
                    if (extra[1].y - extra[0].yMax < 10f * k - 0.01f || extra[2].y - extra[1].yMax < 10f * k - 0.01f)
                    {
                        detail = "odstęp poniżej 10 px";
                        return false;
                    }
                }
            }
            detail = "1920x1080: wszystkie 8 wierszy w panelu, skale 75/100/125%, odstęp 10 px";
            return true;
        }

        internal static float RingIcon(Rect right, float sc)
        {
            // The icon size is 15% of the radius left after the orbit margin, clamped to the range
            // 30*sc to 44*sc.
            return Mathf.Clamp((Mathf.Min(right.width, right.height) / 2f - OrbitSec * sc) * 0.15f, 30f * sc, 44f * sc);
        }

        internal static float RingR(Rect right, float sc)
        {
            // Subtracts three quarters of the icon size so icons on the ring stay inside the
            // half-size of Right, and caps the radius at 292*sc.
            return Mathf.Min(292f * sc, Mathf.Min(right.width, right.height) / 2f - OrbitSec * sc - RingIcon(right, sc) * 0.75f);
        }

        internal static Rect ChargeBtnRect(Vector2 c, float rin, float cardBottom, float sc)
        {
            float w = 230f * sc;
            float h = ChargeBtnH * sc;
            // Places the button ChargeBtnGap below the inner radius, but lifts it when needed so
            // that it ends a tab height above the card bottom.
            float y = Mathf.Min(c.y + rin + ChargeBtnGap * sc, cardBottom - h - TabH * sc);
            return new Rect(c.x - w / 2f, y, w, h);
        }

        private static float OrbAngle(int k)
        {
            // Orb k sits at 90° + k·120°, so orb 0 is at the top, orb 1 at the lower left and orb
            // 2 at the lower right.
            return Mathf.PI / 2f + k * Mathf.PI * 2f / 3f;
        }

        internal static Vector2 OnCircle(Vector2 c, float r, float a)
        {
            // The sine is subtracted because GUI y grows downward, so positive angles point up on
            // screen.
            return new Vector2(c.x + Mathf.Cos(a) * r, c.y - Mathf.Sin(a) * r);
        }

        /// <summary>
        /// Sep is the inner limit of the rune ring: the ring radius minus half an icon and 3*sc.
        /// All orb and dot sizes and distances scale with the ring radius. Orbs and dots share the
        /// circle of radius OrbC. Label 0 hangs centred below the top orb. Labels 1 and 2 sit
        /// beside the lower orbs and face inward, and their width is bounded by half the horizontal
        /// span between those two orbs. The action button is centred on cc.
        /// </summary>
        internal static CircleGeo Geo(Vector2 cc, float ring, float icon, float sc, float lineH)
        {
            CircleGeo g = new CircleGeo { C = cc, Rune = ring, LineH = lineH };
            g.Sep = ring - icon * 0.5f - 3f * sc;
            g.OrbR = ring * 0.1991342f * OrbScale;
            g.OrbC = g.Sep - g.OrbR - ring * 0.04761905f;
            g.DotR = Mathf.Max(4f, ring * 0.030303031f);
            g.LineW = Mathf.Max(2f, ring * 0.012987013f);
            for (int i = 0; i < 3; i++)
                g.Orb[i] = OnCircle(cc, g.OrbC, OrbAngle(i));
            float[] dotAngles = { 0.5235988f, 2.617994f, -1.5707964f };
            for (int i = 0; i < 3; i++)
                g.Dot[i] = OnCircle(cc, g.OrbC, dotAngles[i]);
            float below = ring * 0.056277055f;
            float beside = ring * 0.043290045f;
            float labelH = lineH * 2f;
            float span = Mathf.Abs(g.Orb[2].x - g.Orb[1].x) - 2f * (g.OrbR + beside);
            float sideW = Mathf.Max(EnchActH * sc, Mathf.Min(130f * sc, span / 2f - 6f * sc));
            g.Label[0] = new Rect(g.Orb[0].x - 65f * sc, g.Orb[0].y + g.OrbR + below, 130f * sc, labelH);
            g.Align[0] = TextAnchor.UpperCenter;
            g.Label[1] = new Rect(g.Orb[1].x + g.OrbR + beside, g.Orb[1].y - labelH / 2f, sideW, labelH);
            g.Align[1] = TextAnchor.UpperLeft;
            g.Label[2] = new Rect(g.Orb[2].x - g.OrbR - beside - sideW, g.Orb[2].y - labelH / 2f, sideW, labelH);
            g.Align[2] = TextAnchor.UpperRight;
            float btnW = Mathf.Min(EnchBtnW * sc, g.OrbC * OrbScale);
            float btnH = EnchActH * sc;
            g.Btn = new Rect(cc.x - btnW / 2f, cc.y - btnH / 2f, btnW, btnH);
            return g;
        }

        internal static bool DotLit(int i, float prog)
        {
            // Dot 0 lights at a progress of 1/6, dot 2 at 1/2 and dot 1 at 5/6. For example, a
            // progress of 0.6 lights dots 0 and 2 but not dot 1.
            float threshold = i == 1 ? 0.8333333f : i == 0 ? 0.16666667f : 0.5f;
            return prog >= threshold;
        }

        /// <summary>
        /// Returns false when an orb crosses within 2 px of Sep, a label touches any orb, labels
        /// overlap each other, orbs overlap, a label or orb meets the button, or a label's farthest
        /// corner leaves the Sep circle.
        /// </summary>
        internal static bool GeoOk(CircleGeo g)
        {
            bool ok = g.OrbC + g.OrbR + 2f <= g.Sep;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (RectHitsCircle(g.Label[i], g.Orb[j], g.OrbR)) ok = false;
                    if (j > i && g.Label[i].Overlaps(g.Label[j])) ok = false;
                    if (j > i && Vector2.Distance(g.Orb[i], g.Orb[j]) < 2f * g.OrbR) ok = false;
                }
                if (g.Label[i].Overlaps(g.Btn) || RectHitsCircle(g.Btn, g.Orb[i], g.OrbR)) ok = false;
                if (Vector2.Distance(g.C, Corner(g.Label[i], g.C)) > g.Sep) ok = false;
            }
            return ok;
        }

        private static Vector2 Corner(Rect r, Vector2 c)
        {
            // Picks, on each axis, the rect edge farthest from c, giving the corner most likely to
            // leave a circle centred on c.
            return new Vector2(Mathf.Abs(r.xMin - c.x) > Mathf.Abs(r.xMax - c.x) ? r.xMin : r.xMax,
                               Mathf.Abs(r.yMin - c.y) > Mathf.Abs(r.yMax - c.y) ? r.yMin : r.yMax);
        }

        private static bool RectHitsCircle(Rect r, Vector2 c, float rad)
        {
            // Clamping the centre into the rect gives the rect point closest to the circle. A hit
            // needs strictly less than the radius, so a rect that only touches the circle does not
            // count.
            float x = Mathf.Clamp(c.x, r.xMin, r.xMax);
            float y = Mathf.Clamp(c.y, r.yMin, r.yMax);
            return (new Vector2(x, y) - c).sqrMagnitude < rad * rad;
        }

        internal static float LabelLineFor(float sc)
        {
            return Mathf.Round(15.3f * sc * RingSelMul);
        }

        internal static CircleGeo GeoFor(float sw, float sh, float sc)
        {
            Layout l = Compute(sw, sh, sc);
            float icon = RingIcon(l.Right, sc);
            return Geo(l.Right.center, RingR(l.Right, sc), icon, sc, LabelLineFor(sc));
        }

        internal static Rect[] HeaderTabs(Rect header, float titleW, float closeW, int n, float sc)
        {
            // The tabs share the strip between the title and the close button equally, with 6*sc
            // gaps. Too little room yields zero-width tabs rather than negative ones.
            if (n <= 0) return new Rect[0];
            float x0 = header.x + titleW + EnchGap * sc;
            float x1 = header.xMax - closeW - EnchSmallSize * sc;
            float gap = 6f * sc;
            float w = (x1 - x0 - gap * (n - 1)) / n;
            Rect[] tabs = new Rect[n];
            for (int i = 0; i < n; i++)
                tabs[i] = new Rect(x0 + i * (w + gap), header.y, Mathf.Max(0f, w), 36f * sc);
            return tabs;
        }

        internal static float EnchFixedBlock(float sc)
        {
            return 184f * sc;
        }

        /// <summary>
        /// Splits the card into a bottom block at least EnchBlockH*sc tall, a square ring box above
        /// it, and, unless costInSide zeroes its width and gap, an orb column on the right.
        /// </summary>
        internal static EnchGeo EnchLayout(Rect card, float sc, float blockH = 0f, bool costInSide = false)
        {
            EnchGeo g = new EnchGeo();
            float pad = 10f * sc;
            float top = card.y + pad;
            float bottom = card.yMax - pad;
            float orbW = costInSide ? 0f : EnchOrbW * sc;
            float gap = costInSide ? 0f : EnchGap * sc;
            float right = card.xMax - pad;
            float orbLeft = right - orbW;
            float left = card.x + pad;
            float ringRight = orbLeft - gap;
            float blockTop = bottom - Mathf.Max(EnchBlockH * sc, blockH);
            g.Block = new Rect(left, blockTop, right - left, bottom - blockTop);
            float ringBottom = blockTop - gap;
            float ringW = ringRight - left;
            float box = Mathf.Max(10f, Mathf.Min(ringW, ringBottom - top));
            // The cell starts at the smaller of 52*sc and 12% of the box, then shrinks when a cell
            // with its margin (half of 2.3 cells plus 4.4) needs more than the chord on the
            // estimated ring. Example: with box 400 and sc 1, cell = 48, ringGuess = 174, chord ≈
            // 45.4 and need ≈ 59.6, so the cell becomes about 36.6.
            g.Cell = Mathf.Min(52f * sc, box * 0.12f);
            float ringGuess = box / 2f - g.Cell / 2f - 2f;
            float chord = 2f * ringGuess * Mathf.Sin(0.1308997f);
            float need = g.Cell * 2.3f / 2f + 4.4f;
            if (need > chord && need > 1f) g.Cell *= chord / need;
            g.C = new Vector2((left + ringRight) / 2f, top + box / 2f);
            // The ring radius is recomputed with the final cell, so in the example above it
            // becomes 400/2 − 18.3 − 2 ≈ 179.7.
            g.Ring = box / 2f - g.Cell / 2f - 2f;
            g.Medal = Mathf.Max(8f, (g.Ring - g.Cell / 2f - 34f * sc) * 0.9f);
            g.OrbAxis = orbLeft + orbW / 2f;
            g.Head = new Rect(g.OrbAxis - orbW / 2f, top, orbW, 26f * sc);
            float orbSize = Mathf.Min(64f * sc, orbW * 0.6f);
            float orbTop = g.Head.yMax + 14f * sc;
            // Three orbs step down the column by the orb size plus a kind row, squeezed to a third
            // of the space above the ring bottom when that is smaller. The text under each orb
            // gets what remains of its step.
            float orbStep = Mathf.Min(orbSize + KindRowH * sc, (ringBottom - orbTop) / 3f);
            for (int i = 0; i < 3; i++)
            {
                g.Orb[i] = new Rect(g.OrbAxis - orbSize / 2f, orbTop + i * orbStep, orbSize, orbSize);
                g.OrbText[i] = new Rect(g.OrbAxis - orbW / 2f, g.Orb[i].yMax + 4f * sc, orbW,
                                        Mathf.Max(0f, orbStep - orbSize - 6f * sc));
            }
            float btnH = 30f * sc;
            float actH = EnchActH * sc;
            float actY = bottom - 10f * sc - actH;
            float btnY = actY + (actH - btnH) / 2f;
            // The two buttons share what is left after the fixed insets and the minimum
            // missing-text width. Btn2 is right-aligned, Btn1 sits to its left, and Missing fills
            // the rest of the row, never falling below zero width.
            float btnW = Mathf.Min(EnchBtnW * sc, (right - left - 36f * sc - EnchGap * sc - EnchMissMin * sc) / 2f);
            g.Btn2 = new Rect(right - SecGap * sc - btnW, btnY, btnW, btnH);
            g.Btn1 = new Rect(g.Btn2.x - OrbitSec * sc - btnW, btnY, btnW, btnH);
            g.Missing = new Rect(left + SecGap * sc, actY,
                                 Mathf.Max(0f, g.Btn1.x - OrbitSec * sc - left - SecGap * sc), actH);
            return g;
        }

        internal static float EnchBlockFor(float textH, float sc)
        {
            return 14f * sc + textH + 2f * sc + 30f * sc + EnchSmallSize * sc;
        }

        /// <summary>
        /// Fills 13 slots out of index order. Slots 0, 1, 2, 10, 11 and 12 are the top rows in
        /// screen order, so KindRowIndex can address kinds 3–5 as 10–12. Slots 3 and 6 are 1 px
        /// separators, slot 4 is a 64*sc square, and slot 5 takes the caller's effH.
        /// </summary>
        internal static Rect[] LeftCraftRects(Rect card, float y, float sc, float effH)
        {
            float x = card.x + 10f * sc;
            float w = card.width - ChargeHintH * sc;
            Rect[] r = new Rect[13];
            r[0] = new Rect(x, y, w, EnchRowH * sc);
            y = r[0].yMax + 4f * sc;
            r[1] = new Rect(x, y, w, KindRowH * sc);
            y = r[1].yMax + 10f * sc;
            r[2] = new Rect(x, y, w, KindRowH * sc);
            y = r[2].yMax + 10f * sc;
            r[10] = new Rect(x, y, w, KindRowH * sc);
            y = r[10].yMax + 10f * sc;
            r[11] = new Rect(x, y, w, KindRowH * sc);
            y = r[11].yMax + 10f * sc;
            r[12] = new Rect(x, y, w, KindRowH * sc);
            y = r[12].yMax + SecGap * sc;
            r[3] = new Rect(x, y, w, 1f);
            y = r[3].yMax + SecGap * sc;
            r[4] = new Rect(x, y, 64f * sc, 64f * sc);
            y = r[4].yMax + OrbitSec * sc;
            r[5] = new Rect(x, y, w, effH);
            y = r[5].yMax + SecGap * sc;
            r[6] = new Rect(x, y, w, 1f);
            y = r[6].yMax + SecGap * sc;
            r[7] = new Rect(x, y, w, 26f * sc);
            y = r[7].yMax + 4f * sc;
            r[8] = new Rect(x, y, w, 34f * sc);
            y = r[8].yMax + 8f * sc;
            r[9] = new Rect(x, y, w, 44f * sc);
            return r;
        }

        internal static Rect[] LeftChargeRects(Rect card, float y, float sc)
        {
            float x = card.x + 10f * sc;
            float w = card.width - ChargeHintH * sc;
            Rect[] r = new Rect[10];
            r[0] = new Rect(x, y, w, EnchRowH * sc);
            y = r[0].yMax + 4f * sc;
            r[1] = new Rect(x, y, w, EnchGap * sc);
            y = r[1].yMax;
            r[2] = new Rect(x, y, w, 22f * sc);
            y = r[2].yMax + 2f * sc;
            r[3] = new Rect(x, y, w, EnchGap * sc);
            y = r[3].yMax;
            r[4] = new Rect(x, y, w, 22f * sc);
            y = r[4].yMax + SecGap * sc;
            r[5] = new Rect(x, y, w, 1f);
            y = r[5].yMax + SecGap * sc;
            r[6] = new Rect(x, y, w, EnchRowH * sc);
            y = r[6].yMax + 2f * sc;
            r[7] = new Rect(x, y, w, 26f * sc);
            y = r[7].yMax;
            r[8] = new Rect(x, y, w, 26f * sc);
            // The last row ignores the running y and is pinned 10*sc above the card bottom, so it
            // can overlap earlier rows on a short card.
            r[9] = new Rect(x, card.yMax - 10f * sc - 34f * sc, w, 34f * sc);
            return r;
        }

        internal static bool RectsOk(Rect card, Rect[] r, float sc)
        {
            // Rows must keep the side and bottom padding, minus 0.5 px of slack, but only need to
            // start inside the card top. Every pair of rows is also checked for overlap.
            float pad = 10f * sc - 0.5f;
            for (int i = 0; i < r.Length; i++)
            {
                if (r[i].x < card.x + pad || r[i].xMax > card.xMax - pad
                    || r[i].yMax > card.yMax - pad + 0.5f || r[i].y < card.y)
                    return false;
                for (int j = i + 1; j < r.Length; j++)
                    if (r[i].Overlaps(r[j])) return false;
            }
            return true;
        }

        internal static Rect PickerArea(Rect card, Rect[] r, float sc)
        {
            // The picker starts 10*sc below row 1 and reaches the card bottom padding, with its
            // height clamped at zero.
            float y = r[1].yMax + 10f * sc;
            return new Rect(card.x + 10f * sc, y, card.width - ChargeHintH * sc, Mathf.Max(0f, card.yMax - 10f * sc - y));
        }

        internal static Rect[] PickerRows(Rect area, int n, float sc)
        {
            float rowH = PickRowH * sc;
            float gap = 6f * sc;
            // When n rows with 6*sc gaps exceed the area height, 10*sc of width is kept for a
            // scrollbar. Rows are still laid out unscrolled, so later ones may extend below the
            // area.
            bool scroll = n * rowH + Mathf.Max(0, n - 1) * gap > area.height;
            float w = area.width - (scroll ? 10f * sc : 0f);
            Rect[] rows = new Rect[n];
            for (int i = 0; i < n; i++)
                rows[i] = new Rect(area.x, area.y + i * (rowH + gap), w, rowH);
            return rows;
        }

        internal static float PickerMaxScroll(Rect area, int n, float sc)
        {
            // Gives the content height minus the area height, or 0 when everything fits, matching
            // the scroll test in PickerRows.
            return Mathf.Max(0f, n * PickRowH * sc + Mathf.Max(0, n - 1) * 6f * sc - area.height);
        }

        internal static float ChargeOrbR(float orbC)
        {
            return orbC * 0.4f;
        }

        private void DrawRingRune(Vector2 pc, float cell, Texture2D icon, bool sel,
                                  bool ok, Color tint)
        {
            float k = _sc;
            // A selected rune is drawn RingSelMul larger with a warm glow behind it. An unselected
            // rune gets the cell background only when _texOn is off.
            float cc = sel ? cell * RingSelMul : cell;
            Rect r = new Rect(pc.x - cc / 2f, pc.y - cc / 2f, cc, cc);
            Color prev = GUI.color;
            if (sel)
            {
                float fl = cc * RingGlowMul;
                GUI.color = new Color(1f, 0.82f, 0.38f, SideCompact);
                GUI.DrawTexture(new Rect(pc.x - fl / 2f, pc.y - fl / 2f, fl, fl), Glow());
                GUI.color = prev;
            }
            else if (!_texOn) GUI.DrawTexture(r, _cellBg);
            if (icon != null)
            {
                float p = (sel ? 2f : 3f) * k;
                Rect fr = new Rect(r.x + p, r.y + p, r.width - 2f * p, r.height - 2f * p);
                // dark outline: the icon drawn shifted in eight directions
                float vib = Mathf.Max(CraftAnimSec * k, RingOutline * k);
                GUI.color = new Color(0.04f, 0.03f, 0.02f, ok ? 0.95f : SideCompact);
                for (int d = 0; d < 8; d++)
                {
                    // Directions 0–3 shift along x or y only, and 4–7 along both diagonals, giving
                    // eight offset copies that form the dark outline.
                    float dx = d == 0 || d == 4 || d == 5 ? vib : d == 1 || d == 6 || d == 7 ? -vib : 0f;
                    float dy = d == 2 || d == 4 || d == 6 ? vib : d == 3 || d == 5 || d == 7 ? -vib : 0f;
                    GUI.DrawTexture(new Rect(fr.x + dx, fr.y + dy, fr.width, fr.height), icon, ScaleMode.ScaleToFit);
                }
                if (sel) GUI.color = new Color(1f, 0.9f, 0.48f, 1f);
                else if (ok) GUI.color = tint.a > 0.99f && tint.r >= 0.99f && tint.g >= 0.99f && tint.b >= 0.99f ? Color.white : tint;
                else GUI.color = new Color(0.78f, 0.74f, 0.68f, 0.42f);
                GUI.DrawTexture(fr, icon, ScaleMode.ScaleToFit);
                GUI.color = prev;
            }
            // selection = double frame border
            if (sel)
            {
                Frame(r, _frame);
                float ins = 2f * k;
                Frame(new Rect(r.x + ins, r.y + ins, r.width - 2f * ins, r.height - 2f * ins), _frame);
            }
        }

        internal static bool RingSelLarger(float cell)
        {
            // True only when RingSelMul makes a selected cell more than 0.01 px larger than its
            // normal size.
            return cell * RingSelMul > cell + 0.01f;
        }

        internal static string StationUnit
        {
            get { return MagiaYLabelRules.Gen(MagiaEnergyLabels.StationY); }
        }

        internal static string TransUnit
        {
            get { return MagiaYLabelRules.Gen(MagiaCastFlow.TransOn); }
        }

        internal static float ChargeStep(float dt, float eitrLeft, float room)
        {
            // Moves at most 30 units per second, limited by the eitr left and the room left in the
            // charge, and never goes below zero.
            return Mathf.Max(0f, Mathf.Min(30f * dt, Mathf.Min(eitrLeft, room)));
        }

        internal static float SmoothCharge(float shown, float target, float dt)
        {
            dt = Mathf.Max(0f, dt);
            // A rising value eases exponentially and snaps to the target within 0.05. For example,
            // shown 0, target 10 and dt 0.1 give about 6.99. A drop of more than 10 jumps straight
            // to the target, while a smaller drop moves down at 4 units per second.
            if (target >= shown)
            {
                float t = 1f - Mathf.Exp(-12f * dt);
                float next = shown + (target - shown) * t;
                return target - next < 0.05f ? target : next;
            }
            if (shown - target > 10f) return target;
            return Mathf.MoveTowards(shown, target, 4f * dt);
        }

        internal static bool ChargeFull(float charge, float acc, float gebo, float cap)
        {
            // The three parts are summed against the cap with 0.01 of tolerance, so rounding just
            // below the cap still counts as full.
            return charge + acc + gebo >= cap - 0.01f;
        }

        internal static bool TakeAllowed(bool armed)
        {
            return armed;
        }

        internal static bool OrbsMatch(string[] orbs, List<KeyValuePair<string, int>> req)
        {
            if (orbs == null || req == null) return false;
            List<string> needed = new List<string>();
            foreach (KeyValuePair<string, int> entry in req)
                needed.Add(entry.Key);
            foreach (string orb in orbs)
            {
                if (orb != null && !needed.Remove(orb)) return false;
            }
            return needed.Count == 0;
        }
    }
}
