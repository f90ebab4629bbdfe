/*
 * Lays out the rune-station panel on screen, draws rune icons on the ring, and holds small pure
 * rules for charging, crafting and engraving. Compute splits the screen into a centred panel with
 * header, hint strip and three body columns. The ring helpers (RingIcon, RingR, Geo, GeoFor) place
 * a circle inside the middle column, while EnchLayout and the Left*Rects methods stack rows inside
 * a card. Nearly every method is static and multiplies its pixel constants by the scale sc, so
 * SelfTest542, SelfTest624, GeoOk and RectsOk can check the results without a live UI.
 * DrawRingRune is an instance method that reads _sc, _texOn, _cellBg and _frame and must run
 * inside an IMGUI draw pass.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        // Spec 1280+: karta 1480×880 wyśrodkowana, 60 px zapasu na ekranie.
        // Spec <1280: węższe kolumny – lewa 230 px, prawa 260 px.
        internal static Layout Compute(float sw, float sh, float sc)
        {
            // Layout is rebuilt from scratch on every call, so callers must call again whenever
            // screen size or scale changes.
            Layout L = new Layout { Sc = sc };
            bool narrow = sw < NarrowW;
            float margin = 60f * sc;
            // Width and height are capped by both the screen minus a 60*sc margin and the scaled
            // design size. On small screens the margin wins, which leaves at least 30*sc on each
            // side.
            float w = Mathf.Min(sw - margin, WinW * sc);
            float h = Mathf.Min(sh - margin, WinH * sc);
            // Only the panel origin is rounded to whole pixels; width and height keep their
            // fractional values.
            L.Panel = new Rect(Mathf.Round((sw - w) / 2f), Mathf.Round((sh - h) / 2f), w, h);

            float pad = 10f * sc;
            float gap = 10f * sc;
            float gX = L.Panel.x + pad;
            float iw = w - 2f * pad;
            float gY = L.Panel.y + pad;
            L.Header = new Rect(gX, gY, iw, 52f * sc);
            float y0 = L.Header.yMax + gap;
            // The hint strip is pinned to the panel bottom inside the padding. The body height is
            // whatever remains between the header plus gap and the hint minus gap.
            L.Hint   = new Rect(gX, L.Panel.yMax - pad - 26f * sc, iw, 26f * sc);
            float bodyH = L.Hint.y - gap - y0;
            // Each side column takes the larger of its fixed scaled width and a share of the inner
            // width (24% left, 27% side), so both grow on wide panels.
            float lw = Mathf.Max((narrow ? 230f : LeftW) * sc, iw * 0.24f);
            float rw = Mathf.Max((narrow ? SideWNarrow : SideW) * sc, iw * 0.27f);
            L.Left  = new Rect(gX, y0, lw, bodyH);
            L.Side  = new Rect(gX + iw - rw, y0, rw, bodyH);
            // The middle column gets the leftover width with one gap on each side. It is not
            // clamped, so SelfTest542 requires it to stay positive at the smallest tested
            // resolution.
            L.Right = new Rect(L.Left.xMax + gap, y0, L.Side.x - gap - L.Left.xMax - gap, bodyH);
            return L;
        }

        /// <summary>
        /// Every check is ANDed into ok, so all of them run, and the result is true only if each
        /// one holds.
        /// </summary>
        internal static bool SelfTest542()
        {
            // 1920×1080: panel 1480×880 wyśrodkowany; kolumny 10 px od krawędzi i od siebie; prawa ≥400.
            int ok = 1;
            Layout L = Compute(1920f, 1080f, 1f);
            // With 1920×1080 at scale 1, centring gives x = (1920−1480)/2 = 220 and y =
            // (1080−880)/2 = 100.
            ok &= (L.Panel.width == WinW && L.Panel.height == WinH && L.Panel.x == 220f && L.Panel.y == 100f) ? 1 : 0;
            ok &= (Mathf.Abs(L.Left.x - L.Panel.x - 10f) < 0.01f
                && Mathf.Abs(L.Panel.xMax - L.Side.xMax - 10f) < 0.01f) ? 1 : 0;
            ok &= (Mathf.Abs(L.Right.x - L.Left.xMax - 10f) < 0.01f
                && Mathf.Abs(L.Side.x - L.Right.xMax - 10f) < 0.01f) ? 1 : 0;
            ok &= (Mathf.Abs(L.Panel.yMax - L.Hint.yMax - 10f) < 0.01f && L.Hint.y >= L.Left.yMax + 10f - 0.01f
                && L.Side.width >= 399.99f) ? 1 : 0;
            // edge: minimalna rozdzielczość 1024×737 – bez nakładania/zjazdu
            Layout E = Compute(1024f, 737f, Mathf.Min(1024f / 1920f, 737f / 1080f));
            // The scale is the smaller of the two screen ratios. The test requires the panel to
            // stay on screen and the three columns to keep their left-to-right order without
            // touching.
            ok &= (E.Panel.x >= 0 && E.Panel.y >= 0 && E.Panel.xMax <= 1024f && E.Panel.yMax <= 737f
                && E.Right.width > 0 && E.Left.xMax < E.Right.x && E.Right.xMax < E.Side.x) ? 1 : 0;
            return ok == 1;
        }

        /// <summary>
        /// Stops at the first failed check and returns its short name in detail. On success, detail
        /// records the left column height.
        /// </summary>
        internal static bool SelfTest624(out string detail)
        {
            Layout L = Compute(1920f, 1080f, 1f);
            if (!LeftCraftExtraOk(L.Left, 1f)) { detail = "LeftCraftExtraOk 1920×1080"; return false; }
            Rect[] ex = LeftCraftExtraRects(L.Left, 1f);
            // The extra rows must come in order, the first ending no lower than the second begins,
            // within 0.01 px.
            if (ex.Length != 2 || ex[0].yMax > ex[1].y + 0.01f) { detail = "kolejność Serce→Kamień"; return false; }
            float top = LeftCraftExtraTop(L.Left, 1f);
            // Top may not sit below the first row and may not reach into the 10 px card padding
            // (0.5 px tolerance).
            if (top > ex[0].y + 0.01f || top < L.Left.y + 10f - 0.5f) { detail = "extrasTop"; return false; }
            if (ex[0].height < 37.5f || ex[1].height < 37.5f) { detail = "wysokość wiersza"; return false; }
            if (ex[1].yMax > L.Left.yMax - 10f + 0.5f) { detail = "Kamień poza kartą"; return false; }
            float mn, mx;
            // Only the boolean result counts; mn and mx are ignored.
            if (!MagiaWardStoneRules.CraftExtraLayoutOk(L.Left.height, 1f, out mn, out mx)) { detail = "CraftExtraLayoutOk numbers"; return false; }
            detail = "OK Serce+Kamień pinned @1920×1080 left.h=" + L.Left.height.ToString("0");
            return true;
        }

        // Ikona runy na kręgu i promień kręgu wg rozmiaru prawej kolumny.
        internal static float RingIcon(Rect right, float sc)
        { return Mathf.Clamp((Mathf.Min(right.width, right.height) / 2f - OrbitSec * sc) * 0.15f, 30f * sc, 44f * sc); }
        /// <summary>
        /// RingIcon above is 15% of (half the smaller side minus OrbitSec*sc), clamped to 30–44
        /// *sc. The radius subtracts the same margin plus three quarters of an icon, so icons
        /// centred on the ring stay inside the column; the result is capped at 292*sc.
        /// </summary>
        internal static float RingR(Rect right, float sc)
        { return Mathf.Min(292f * sc, Mathf.Min(right.width, right.height) / 2f - OrbitSec * sc - RingIcon(right, sc) * 0.75f); }
        /// <summary>
        /// The button is 230*sc wide, centred on c.x, and placed ChargeBtnGap below the circle's
        /// bottom edge. It is lifted when needed so its bottom stays TabH*sc above cardBottom.
        /// </summary>
        internal static Rect ChargeBtnRect(Vector2 c, float rin, float cardBottom, float sc)
        {
            float w = 230f * sc, h = ChargeBtnH * sc;
            float dy = Mathf.Min(c.y + rin + ChargeBtnGap * sc, cardBottom - h - TabH * sc);
            return new Rect(c.x - w / 2f, dy, w, h);
        }

        /// <summary>
        /// k = 0 sits at the top (90°), k = 1 at 210° (lower left), k = 2 at 330° (lower right).
        /// </summary>
        private static float OrbAngle(int k) { return Mathf.PI / 2f + k * Mathf.PI * 2f / 3f; }
        /// <summary>
        /// Y subtracts the sine because GUI y grows downward, so positive angles point up on
        /// screen.
        /// </summary>
        internal static Vector2 OnCircle(Vector2 c, float r, float a)
        { return new Vector2(c.x + Mathf.Cos(a) * r, c.y - Mathf.Sin(a) * r); }

        /// <summary>
        /// Builds every circle element from the ring radius alone: separator radius, three orbs on
        /// an inner orbit, three dots, labels beside the orbs, and a centre button.
        /// </summary>
        internal static CircleGeo Geo(Vector2 cc, float ring, float icon, float sc, float lineH)
        {
            CircleGeo g = new CircleGeo { C = cc, Rune = ring, LineH = lineH };
            // Sep is the inner boundary, half an icon plus 3*sc inside the rune ring, so orbs and
            // labels must stay within it.
            g.Sep = ring - icon * 0.5f - 3f * sc;
            g.OrbR = ring * 0.1991342f * OrbScale;
            // The orbit radius keeps the whole orb, plus a further ring-proportional gap, inside
            // Sep.
            g.OrbC = g.Sep - g.OrbR - ring * 0.04761905f;
            // Dot radius and line width have floors of 4 and 2 px, so they stay visible on small
            // rings.
            g.DotR = Mathf.Max(4f, ring * 30f / 990f);
            g.LineW = Mathf.Max(2f, ring * 12f / 924f);
            for (int k = 0; k < 3; k++)
                g.Orb[k] = OnCircle(cc, g.OrbC, OrbAngle(k));
            // The dots sit at 30°, 150° and −90°, each halfway between two orbs (90°, 210°, 330°).
            float[] da = { Mathf.PI / 6f, Mathf.PI * 5f / 6f, -Mathf.PI / 2f };
            for (int k = 0; k < 3; k++)
                g.Dot[k] = OnCircle(cc, g.OrbC, da[k]);
            float dxm = ring * 52f / 924f, dym = ring * 40f / 924f;
            float tw = lineH * 2f;                                    // 2 linie etykiety
            // pmax is the horizontal room between the two lower orbs after removing their radii
            // and margins. Each side label gets half of it minus 6*sc, capped at 130*sc, but never
            // less than EnchActH*sc.
            float pmax = Mathf.Abs(g.Orb[2].x - g.Orb[1].x) - 2f * (g.OrbR + dym);   // odstęp między orbitami 1–2
            float saw = Mathf.Max(EnchActH * sc, Mathf.Min(130f * sc, pmax / 2f - 6f * sc));
            // The top orb's 130*sc label is centred under the orb, on the side facing the centre.
            g.Label[0] = new Rect(g.Orb[0].x - 65f * sc, g.Orb[0].y + g.OrbR + dxm, 130f * sc, tw);
            g.Align[0] = TextAnchor.UpperCenter;
            // Labels for the lower-left and lower-right orbs sit beside them and are aligned
            // toward the centre, so the text grows inward.
            g.Label[1] = new Rect(g.Orb[1].x + g.OrbR + dym, g.Orb[1].y - tw / 2f, saw, tw);
            g.Align[1] = TextAnchor.UpperLeft;
            g.Label[2] = new Rect(g.Orb[2].x - g.OrbR - dym - saw, g.Orb[2].y - tw / 2f, saw, tw);
            g.Align[2] = TextAnchor.UpperRight;
            // The centre button is no wider than EnchBtnW*sc or the scaled orbit radius.
            float bw2 = Mathf.Min(EnchBtnW * sc, g.OrbC * OrbScale);
            float bh2 = EnchActH * sc;
            g.Btn = new Rect(cc.x - bw2 / 2f, cc.y - bh2 / 2f, bw2, bh2);
            return g;
        }

        /// <summary>
        /// Thresholds are 1/6 for dot 0, 5/6 for dot 1 and 1/2 for dot 2, so dots light in the
        /// order 0, 2, 1. For example, prog 0.6 lights dots 0 and 2.
        /// </summary>
        internal static bool DotLit(int i, float prog)
        {
            float thr = i == 0 ? 0.16666667f : (i == 1 ? 0.8333333f : 0.5f);
            return prog >= thr;
        }
        /// <summary>
        /// Collects failures instead of returning early. It checks that the orbit fits inside Sep
        /// with 2 px spare, that labels touch no orb and no other label, that orbs don't overlap,
        /// that the button clears every label and orb, and that each label's farthest corner stays
        /// within Sep.
        /// </summary>
        internal static bool GeoOk(CircleGeo g)
        {
            bool ok = g.OrbC + g.OrbR + 2f <= g.Sep;
            for (int i = 0; i < 3; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    if (RectHitsCircle(g.Label[i], g.Orb[k], g.OrbR)) ok = false;
                    if (k > i && g.Label[i].Overlaps(g.Label[k])) ok = false;
                    if (k > i && Vector2.Distance(g.Orb[i], g.Orb[k]) < 2f * g.OrbR) ok = false;
                }
                if (g.Label[i].Overlaps(g.Btn) || RectHitsCircle(g.Btn, g.Orb[i], g.OrbR)) ok = false;
                if (Vector2.Distance(g.C, Corner(g.Label[i], g.C)) > g.Sep) ok = false;
            }
            return ok;
        }
        /// <summary>
        /// On each axis, picks the rectangle edge farther from c, giving the corner most likely to
        /// leave the circle.
        /// </summary>
        private static Vector2 Corner(Rect r, Vector2 c)
        { return new Vector2(Mathf.Abs(r.xMin - c.x) > Mathf.Abs(r.xMax - c.x) ? r.xMin : r.xMax,
                             Mathf.Abs(r.yMin - c.y) > Mathf.Abs(r.yMax - c.y) ? r.yMin : r.yMax); }
        /// <summary>
        /// Clamping the centre into the rectangle gives its nearest point; strict &lt; means merely
        /// touching is not a hit.
        /// </summary>
        private static bool RectHitsCircle(Rect r, Vector2 c, float rad)
        { return (new Vector2(Mathf.Clamp(c.x, r.xMin, r.xMax), Mathf.Clamp(c.y, r.yMin, r.yMax)) - c).sqrMagnitude < rad * rad; }
        /// <summary>
        /// Rounded so that label line height is a whole number of pixels.
        /// </summary>
        internal static float LabelLineFor(float sc)
        { return Mathf.Round(15.3f * sc * RingSelMul); }
        /// <summary>
        /// Chains Compute, the middle column, and the ring radius and icon size, giving the same
        /// geometry the panel uses for that screen.
        /// </summary>
        internal static CircleGeo GeoFor(float sw, float sh, float sc)
        {
            Layout L = Compute(sw, sh, sc);
            float icon = RingIcon(L.Right, sc);
            return Geo(L.Right.center, RingR(L.Right, sc), icon, sc, LabelLineFor(sc));
        }

        /// <summary>
        /// Splits the space between title and close button into n equal tabs with 6*sc gaps. For
        /// example, x0=100, x1=400, n=3 gives w=(300−12)/3=96 and tabs at 100, 202 and 304. When
        /// n≤0 the result is empty.
        /// </summary>
        internal static Rect[] HeaderTabs(Rect header, float titleW, float closeW, int n, float sc)
        {
            if (n <= 0) return new Rect[0];
            float x0 = header.x + titleW + EnchGap * sc;
            float x1 = header.xMax - closeW - EnchSmallSize * sc;
            float pad = 6f * sc;
            float w = (x1 - x0 - pad * (n - 1)) / n;
            Rect[] r = new Rect[n];
            for (int i = 0; i < n; i++)
                r[i] = new Rect(x0 + i * (w + pad), header.y, Mathf.Max(0f, w), 36f * sc);
            return r;
        }
        // Spec: blok Zaklinanie = 184 px stałe (skalowane).
        internal static float EnchFixedBlock(float sc) { return 184f * sc; }
        // costInSide: koszt w panelu bocznym – bez kolumny plamek 150 px i bez odstępu.
        internal static EnchGeo EnchLayout(Rect card, float sc, float blockH = 0f, bool costInSide = false)
        {
            EnchGeo g = new EnchGeo();
            float pad = 10f * sc;
            float t = card.y + pad;                                    // góra karty
            float b = card.yMax - pad;
            // With costInSide, both the orb column and its gap are zero, so the rune area spans
            // the full card width.
            float orbW = costInSide ? 0f : EnchOrbW * sc;              // kolumna plamek
            float gap = costInSide ? 0f : EnchGap * sc;
            float rx = card.xMax - pad;                                // prawa ściana kolumny
            float cx = rx - orbW;
            float lx = card.x + pad;
            float ax = cx - gap;                                       // prawa ściana siatki i rodzaju
            // The bottom block takes the larger of the scaled default and the caller's blockH.
            float rightD = b - Mathf.Max(EnchBlockH * sc, blockH);         // dolny blok
            g.Block = new Rect(lx, rightD, rx - lx, b - rightD);
            float capOrb = rightD - gap;
            float capW = ax - lx;
            // avail is the side of the square holding the circle: the smaller of the free width
            // and the height above the block, never under 10.
            float avail = Mathf.Max(10f, Mathf.Min(capW, capOrb - t));
            g.Cell = Mathf.Min(52f * sc, avail * 0.12f);               // pole runy (do 1.3× przy wyborze)
            // koło wpasowane (bez nachodzenia na plamki)
            float fitR = avail / 2f - g.Cell / 2f - 2f;
            // chord is the length of a 15° arc chord on the fitted circle. When the enlarged icon
            // half-size exceeds it, cell shrinks in proportion so neighbouring icons don't
            // overlap.
            float chord = 2f * fitR * Mathf.Sin(7.5f * Mathf.Deg2Rad);
            float icon0 = g.Cell * 2.3f / 2f + 4.4f;
            if (icon0 > chord && icon0 > 1f) g.Cell *= chord / icon0;
            g.C = new Vector2((lx + ax) / 2f, t + avail / 2f);
            // The ring radius is computed from the final, possibly reduced, cell size.
            g.Ring = avail / 2f - g.Cell / 2f - 2f;
            g.Medal = Mathf.Max(8f, (g.Ring - g.Cell / 2f - 34f * sc) * 0.9f);
            // kolumna plamek: 3 komórki 64 + 14 + 26 nagłówek
            g.OrbAxis = cx + orbW / 2f;
            g.Head = new Rect(g.OrbAxis - orbW / 2f, t, orbW, 26f * sc);
            float os = Mathf.Min(64f * sc, orbW * 0.6f);
            float orbH = g.Head.yMax + 14f * sc;
            float step = Mathf.Min(os + 56f * sc, (capOrb - orbH) / 3f);
            for (int i = 0; i < 3; i++)
            {
                g.Orb[i] = new Rect(g.OrbAxis - os / 2f, orbH + i * step, os, os);
                // Text under each orb fills the rest of its step minus 6*sc, floored at 0.
                g.OrbText[i] = new Rect(g.OrbAxis - orbW / 2f,
                    g.Orb[i].yMax + 4f * sc, orbW, Mathf.Max(0f, step - os - 6f * sc));
            }
            // dolny pas: braki po lewej, dwa przyciski po prawej
            float ah = 30f * sc;
            // The action row sits 10*sc above b, and its 30*sc buttons are centred vertically
            // within the EnchActH row.
            float ay = b - 10f * sc - EnchActH * sc;
            float aty = ay + (EnchActH * sc - ah) / 2f;
            // Button width is capped so that both buttons plus EnchMissMin still fit across the
            // card.
            float bw = Mathf.Min(EnchBtnW * sc, (rx - lx - 36f * sc - EnchGap * sc - EnchMissMin * sc) / 2f);
            // Btn2 is rightmost and Btn1 sits left of it. The missing-items text takes what
            // remains, floored at 0 width.
            g.Btn2 = new Rect(rx - SecGap * sc - bw, aty, bw, ah);
            g.Btn1 = new Rect(g.Btn2.x - OrbitSec * sc - bw, aty, bw, ah);
            g.Missing = new Rect(lx + SecGap * sc, ay, Mathf.Max(0f, g.Btn1.x - OrbitSec * sc - lx - SecGap * sc), EnchActH * sc);
            return g;
        }
        // Wysokość bloku zaklinania: odstęp 14 + tekst + 2 + sloty 30 + podpis 16.
        internal static float EnchBlockFor(float textH, float sc)
        {
            // Sums the block's parts top to bottom, so a taller text grows the block one for one.
            return 14f * sc + textH + 2f * sc + 30f * sc + EnchSmallSize * sc;
        }
        // Pasy lewej kolumny przy wytwarzaniu (indeksy 10–12 to dodatkowe wiersze rodzaju).
        internal static Rect[] LeftCraftRects(Rect card, float y, float sc, float effH)
        {
            // Stacks rows from y, each starting after the previous yMax. Slots 10–12 are placed
            // between 2 and 3, so array index order differs from vertical order. Nothing clamps
            // the bottom; RectsOk can verify the fit.
            float x = card.x + 10f * sc;
            float w = card.width - ChargeHintH * sc; // 10 px marginesu z każdej strony
            Rect[] r = new Rect[13];
            r[0] = new Rect(x, y, w, EnchRowH * sc);
            y = r[0].yMax + 4f * sc;
            r[1] = new Rect(x, y, w, KindRowH * sc);            // wiersz rodzaju
            y = r[1].yMax + 3f * sc;
            r[2] = new Rect(x, y, w, KindRowH * sc);            // wiersz rodzaju
            y = r[2].yMax + 3f * sc;
            r[10] = new Rect(x, y, w, KindRowH * sc);           // wiersz rodzaju
            y = r[10].yMax + 3f * sc;
            r[11] = new Rect(x, y, w, KindRowH * sc);           // wiersz rodzaju
            y = r[11].yMax + 3f * sc;
            r[12] = new Rect(x, y, w, KindRowH * sc);           // wiersz rodzaju
            y = r[12].yMax + SecGap * sc;
            r[3] = new Rect(x, y, w, 1f);                       // separator
            y = r[3].yMax + SecGap * sc;
            // The item icon uses a fixed 64*sc square rather than the row width.
            r[4] = new Rect(x, y, 64f * sc, 64f * sc);          // ikona wytwarzanego
            y = r[4].yMax + OrbitSec * sc;
            // effH comes from the caller, so this row's height decides where every row below it
            // lands.
            r[5] = new Rect(x, y, w, effH);                     // stan celu / progres / wynik
            y = r[5].yMax + SecGap * sc;
            r[6] = new Rect(x, y, w, 1f);                       // separator
            y = r[6].yMax + SecGap * sc;
            r[7] = new Rect(x, y, w, 26f * sc);
            y = r[7].yMax + 4f * sc;
            r[8] = new Rect(x, y, w, 34f * sc);
            y = r[8].yMax + 8f * sc;
            r[9] = new Rect(x, y, w, 44f * sc);
            return r;
        }
        // Pasy lewej kolumny przy ładowaniu; ostatni przypięty do dołu karty.
        internal static Rect[] LeftChargeRects(Rect card, float y, float sc)
        {
            // Stacks rows the same way, but r[9] is pinned to the card bottom regardless of y. If
            // the rows above run long, it can overlap r[8], which RectsOk reports.
            float x = card.x + 10f * sc;
            float w = card.width - ChargeHintH * sc; // 10 px marginesu z każdej strony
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
            y = r[4].yMax+SecGap*sc;
            r[5]=new Rect(x,y,w,1f);                           // separator
            y = r[5].yMax+SecGap*sc;
            r[6]=new Rect(x,y,w,EnchRowH*sc);
            y = r[6].yMax+2f*sc;
            r[7]=new Rect(x,y,w,26f*sc);
            // The +0f places r[8] directly under r[7] with no gap.
            y = r[7].yMax+0f;
            r[8]=new Rect(x,y,w,26f*sc);
            r[9]=new Rect(x, card.yMax - 10f * sc - 34f * sc, w, 34f * sc);
            return r;
        }
        /// <summary>
        /// Sides need about 10*sc of margin (0.5 px tolerance); the bottom allows roughly 1 px
        /// more. The top only has to be inside the card. Any pair of overlapping rows fails.
        /// </summary>
        internal static bool RectsOk(Rect card, Rect[] r, float sc)
        {
            float eps = 10f * sc - 0.5f;
            for (int i = 0; i < r.Length; i++)
            {
                // 10 px marginesu od boków i dołu karty, bez nakładania pasów.
                if (r[i].x < card.x + eps || r[i].xMax > card.xMax - eps
                    || r[i].yMax > card.yMax - eps + 0.5f || r[i].y < card.y) return false;
                for (int k = i + 1; k < r.Length; k++)
                    if (r[i].Overlaps(r[k])) return false;
            }
            return true;
        }

        // Picker w lewej: pozostałość od y[1] do dołu karty.
        internal static Rect PickerArea(Rect card, Rect[] r, float sc)
        {
            // Starts 10*sc below r[1] and ends 10*sc above the card bottom; height is floored at
            // 0.
            float y0 = r[1].yMax + 10f * sc;
            return new Rect(card.x + 10f * sc, y0, card.width - ChargeHintH * sc, Mathf.Max(0f, card.yMax - 10f * sc - y0));
        }
        // Wiersze wyboru: pełna szerokość; pasek jest użyty tylko wtedy, gdy lista się nie mieści.
        internal static Rect[] PickerRows(Rect area, int n, float sc)
        {
            // The total is n*rh plus gaps only between rows; Mathf.Max stops n=0 producing a
            // negative gap. For example, height 200, rh 40, gap 6, n 5 gives 224 > 200, so rows
            // narrow by 10*sc for the scrollbar. Rows are not clipped to the area.
            float rh = PickRowH * sc, gap = 6f * sc;
            bool scroll = n * rh + Mathf.Max(0, n - 1) * gap > area.height;
            float w = area.width - (scroll ? 10f * sc : 0f);   // pasek przesuwny w szczelinie 10 px
            Rect[] r = new Rect[n];
            for (int i = 0; i < n; i++) r[i] = new Rect(area.x, area.y + i * (rh + gap), w, rh);
            return r;
        }
        /// <summary>
        /// Matches PickerRows' total height minus the area height, or 0 when the list fits; the
        /// example above gives 24.
        /// </summary>
        internal static float PickerMaxScroll(Rect area, int n, float sc)
        { return Mathf.Max(0f, n * PickRowH * sc + Mathf.Max(0, n - 1) * 6f * sc - area.height); }

        /// <summary>
        /// The charge orb's radius is 40% of the orbit radius.
        /// </summary>
        internal static float ChargeOrbR(float orbC){return orbC*0.4f;}


        // ---- Rendering ----
        private void DrawRingRune(Vector2 pc, float cell, Texture2D icon, bool sel, bool ok, Color tint)
        {
            // The selected rune grows by RingSelMul, and every rect below derives from the
            // enlarged d.
            float sc = _sc;
            float d = sel ? cell * RingSelMul : cell;        // wybrana zauważalnie większa
            Rect cr = new Rect(pc.x - d/2f, pc.y - d/2f, d, d);
            Color prev = GUI.color;
            if (sel)  // poświata za wybraną runą
            {
                // The glow is drawn before the icon, so it appears behind it.
                float gd = d * RingGlowMul;
                GUI.color = new Color(1f, 0.82f, 0.38f, 0.55f);
                GUI.DrawTexture(new Rect(pc.x - gd/2f, pc.y - gd/2f, gd, gd), Glow());
                GUI.color = prev;
            }
            else if (!_texOn)
                GUI.DrawTexture(cr, _cellBg);
            if (icon != null)
            {
                float pad = (sel ? 2f : 3f) * sc;
                Rect iconR = new Rect(cr.x + pad, cr.y + pad, cr.width - 2*pad, cr.height - 2*pad);
                // ciemna obwódka: ikona przesunięta w 8 kierunkach
                float off = Mathf.Max(CraftAnimSec * sc, RingOutline * sc);
                GUI.color = new Color(0.04f, 0.03f, 0.02f, ok ? 0.95f : 0.55f);
                for (int i = 0; i < 8; i++)
                {
                    // Indices 0–3 shift right, left, down and up; 4–7 shift diagonally, giving a
                    // dark outline on all sides. The outline is fainter when ok is false.
                    float ox = i == 0 || i == 4 || i == 5 ? off : (i == 1 || i == 6 || i == 7 ? -off : 0f);
                    float oy = i == 2 || i == 4 || i == 6 ? off : (i == 3 || i == 5 || i == 7 ? -off : 0f);
                    GUI.DrawTexture(new Rect(iconR.x + ox, iconR.y + oy, iconR.width, iconR.height), icon, ScaleMode.ScaleToFit);
                }
                // dostępna: biała lub w kolorze tintu; niedostępna: wygaszona
                if (sel) GUI.color = new Color(1f, 0.90f, 0.48f, 1f);  // wybrana: złota
                else if (ok) GUI.color = tint.a > 0.99f && tint.r >= 0.99f && tint.g >= 0.99f && tint.b >= 0.99f
                    ? Color.white : tint;
                else GUI.color = new Color(0.78f, 0.74f, 0.68f, 0.42f);
                GUI.DrawTexture(iconR, icon, ScaleMode.ScaleToFit);
                // GUI.color is restored so later draws are not tinted.
                GUI.color = prev;
            }
            // The selection frame is drawn twice: on the cell and again inset by 2*sc.
            if (sel)   // wybrana: podwójna ramka
            {
                Frame(cr, _frame);
                float ins = 2f * sc;
                Frame(new Rect(cr.x + ins, cr.y + ins, cr.width - 2*ins, cr.height - 2*ins), _frame);
            }
        }
        /// <summary>
        /// True only if RingSelMul enlarges the cell by more than 0.01 px.
        /// </summary>
        internal static bool RingSelLarger(float cell)
        { return cell * RingSelMul > cell + 0.01f; }

        /// <summary>
        /// Both labels are evaluated on each read; nothing is cached.
        /// </summary>
        internal static string StationUnit { get { return MagiaYLabelRules.Gen(MagiaEnergyLabels.StationY); } }
        internal static string TransUnit { get { return MagiaYLabelRules.Gen(MagiaCastFlow.TransOn); } }

        // Krok ładowania: do 30/s, nie więcej niż zostało eitru i miejsca.
        internal static float ChargeStep(float dt, float eitrLeft, float room)
        { return Mathf.Max(0f, Mathf.Min(30f * dt, Mathf.Min(eitrLeft, room))); }

        // Wyświetlana wartość dąży do docelowej: wzrost wykładniczo,
        // spadek liniowo 4/s, a spadek > 10 od razu.
        internal static float SmoothCharge(float shown, float target, float dt)
        {
            // A negative dt is treated as 0, so the value never moves backwards in time.
            dt = Mathf.Max(0f, dt);
            if (target >= shown)
            {
                // The gap shrinks by e^(−12·dt) each call, so progress depends on elapsed time,
                // not frame count. At dt=1/60, a≈0.18.
                float a = 1f - Mathf.Exp(-12f * dt);            // połowa < 0,25 s niezależnie od klatki
                float nx = shown + (target - shown) * a;
                // Snaps to the target within 0.05, so the approach actually ends.
                return target - nx < 0.05f ? target : nx;
            }
            // A drop over 10 jumps at once. Smaller drops fall 4 per second, so 50 to 45 takes
            // 1.25 s.
            if (shown - target > 10f) return target;            // realny import → snap
            return Mathf.MoveTowards(shown, target, 4f * dt);
        }
        /// <summary>
        /// The 0.01 tolerance treats floating-point residue as full. For example, a total of 99.995
        /// against a cap of 100 counts as full.
        /// </summary>
        internal static bool ChargeFull(float charge, float acc, float gebo, float cap)
        { return charge + acc + gebo >= cap - 0.01f; }   // spec: ostatni ułamek też domykany

        // Wytwarzanie: bez zaznaczonego typu przycisk OFF – nic się nie dzieje.
        internal static bool TakeAllowed(bool armed) { return armed; }

        // Kruszce w gniazdach pasują do receptury niezależnie od kolejności.
        internal static bool OrbsMatch(string[] orbs, List<KeyValuePair<string, int>> req)
        {
            // Only prefab names are compared; amounts are ignored. Null slots are empty. Each
            // filled slot must consume one matching requirement, so {A,B} matches {B,null,A}, but
            // {A,A,null} fails on the second A.
            if (orbs == null || req == null) return false;
            List<string> need = new List<string>();
            foreach (KeyValuePair<string, int> kv in req) need.Add(kv.Key);
            foreach (string pr in orbs) if (pr != null && !need.Remove(pr)) return false;
            return need.Count == 0;
        }
        /// <summary>
        /// Exercises order independence, a missing ingredient, a duplicate, and an extra item. It
        /// then lays out each craftable rune's recipe for the listed indices in recipe order, which
        /// must match and hold 1–3 entries.
        /// </summary>
        internal static bool OrbsMatchRecipesOk()
        {
            List<KeyValuePair<string, int>> dual = MagiaRingRules.Recipe(5);
            bool ok = dual != null && dual.Count == 2
                && OrbsMatch(new string[] { dual[0].Key, dual[1].Key, null }, dual)
                && OrbsMatch(new string[] { dual[1].Key, null, dual[0].Key }, dual)
                && !OrbsMatch(new string[] { dual[0].Key, null, null }, dual)
                && !OrbsMatch(new string[] { dual[0].Key, dual[0].Key, null }, dual);
            List<KeyValuePair<string, int>> single = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("Resin", 1) };
            ok = ok && OrbsMatch(new string[] { "Resin", null, null }, single) && !OrbsMatch(new string[] { "Resin", "Amber", null }, single);
            List<KeyValuePair<string, int>> triple = MagiaAmulet.RecipeFor(0);
            ok = ok && triple != null && triple.Count == 3
                && OrbsMatch(new string[] { "Resin", "Amber", "GreydwarfEye" }, triple)
                && !OrbsMatch(new string[] { "Resin", null, "Amber" }, triple);
            int[] eps = { 0, 1, 3, 4, 5 };
            for (int e = 0; e < eps.Length; e++) for (int r = 0; r < 24; r++)
            {
                if (!MagiaAmulet.Craftable((MagiaRuneId)r)) continue;
                List<KeyValuePair<string, int>> rec = MagiaAmulet.RecipeFor(eps[e], (MagiaRuneId)r);
                if (rec == null) continue;
                if (rec.Count < 1 || rec.Count > 3) return false;
                string[] w = new string[3];
                for (int k = 0; k < 3; k++) w[k] = k < rec.Count ? rec[k].Key : null;
                if (!OrbsMatch(w, rec)) return false;
                if (CraftBlock(true, false, true, true) != null) return false;
            }
            return ok;
        }
        // "Brakuje: Amber 2, Resin 1" – naturalna nazwa, braki w sztukach.
        private static int Need(List<KeyValuePair<string, int>> req, string prefab)
        {
            if (req != null) foreach (KeyValuePair<string, int> kv in req) if (kv.Key == prefab) return kv.Value;
            return 1;
        }
        /// <summary>
        /// Negative stock counts as 0, and covered entries are skipped. For example, Amber 3 and
        /// Resin 1 against stock Amber 1, Resin 0 yields "Brakuje: " plus both names with 2 and 1,
        /// in req order. The result is empty when nothing is missing or req is null.
        /// </summary>
        internal static string MissingText(List<KeyValuePair<string, int>> req,
            Func<string, int> have, Func<string, string> name)
        {
            if (req == null) return "";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in req)
            {
                int miss = kv.Value - Mathf.Max(0, have(kv.Key));
                if (miss > 0) parts.Add(name(kv.Key) + " " + miss);
            }
            return parts.Count > 0 ? "Brakuje: " + string.Join(", ", parts.ToArray()) : "";
        }
        // Pierwszy bloker wytwarzania amuletu; null = można wytworzyć.
        internal static string CraftBlock(bool hasRecipe, bool slotBusy, bool haveAll, bool named)
        {
            // Checks run in a fixed order, so only the first blocker is reported.
            if (!hasRecipe) return "Ta runa jeszcze nie ma amuletu.";
            if (slotBusy) return "Gniazdo zajęte – najpierw zabierz amulet.";
            if (!haveAll) return "Brakuje materiałów.";
            if (!named) return "Wpisz nazwę amuletu.";
            return null;
        }

        /// <summary>
        /// A negative start means crafting has not begun. Otherwise the result is the elapsed share
        /// of CraftAnimSec, clamped to 0–1.
        /// </summary>
        internal static float CraftProgress(float start, float now)
        { return start < 0f ? 0f : Mathf.Clamp01((now - start) / CraftAnimSec); }   // 1,5 s


        /// <summary>
        /// Sources 2 and 1 show the pool rounded down (12.9 shows 12); any other value reports
        /// nothing in range.
        /// </summary>
        internal static string SourceText(int src, float pool)
        {
            return src == 2 ? "Gebo Dawca w słupie – pula " + Mathf.FloorToInt(pool)
                 : src == 1 ? "Gebo Dawca z ręki – pula " + Mathf.FloorToInt(pool)
                 : "Gebo Dawca – brak w zasięgu";
        }

        // Pierwszy niezałożony amulet z runą w ekwipunku.
        internal static ItemDrop.ItemData FirstLoose(Inventory inv)
        {
            // Scans in inventory order and returns the first unequipped amulet with a rune, or
            // null.
            if (inv == null) return null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (MagiaAmulet.IsAmulet(it) && !it.m_equipped && MagiaAmulet.RuneOf(it) >= 0) return it;
            return null;
        }
        // Przezroczystość poświaty i żarówki ładowania wg pulsu.
        internal static float ChargeGlowAlpha(float pulse) { return Mathf.Lerp(0.25f, 0.50f, Mathf.Clamp01(pulse)); }
        /// <summary>
        /// Pulse is clamped to 0–1. Glow alpha runs 0.25–0.5 and bulb alpha 0.15–0.55, so pulse 0.5
        /// gives a bulb alpha of 0.35.
        /// </summary>
        internal static float ChargeBulbAlpha(float pulse) { return Mathf.Lerp(0.15f, 0.55f, Mathf.Clamp01(pulse)); }

        // Niezałożone przedmioty z listy, które da się zaklinać.
        internal static List<ItemDrop.ItemData> EnchantableFrom(IEnumerable<ItemDrop.ItemData> items)
        {
            // Always returns a list, empty for null input; null and equipped items are skipped.
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            if (items == null) return list;
            foreach (var it in items)
                if (it != null && !it.m_equipped && MagiaEnchant.Enchantable(it)) list.Add(it);
            return list;
        }

        // Powód blokady wyrycia runy na przedmiocie; null = można wyryć.
        internal static string EngraveBlock(ItemDrop.ItemData it, int rune, bool hasMats)
        {
            // Only the first failing condition is returned, so an equipped item reports "take it
            // off" even if no rune is chosen yet.
            if (it == null) return "Wybierz przedmiot po lewej";
            if (MagiaBookAccess.IsBookItem(it)) return "Księgi run nie można zaklinać";
            if (it.m_equipped) return "Zdejmij przedmiot";
            if (rune < 0) return "Wybierz runę na kręgu";
            if (MagiaEnchant.CostFor(rune) == null) return "Tej runy nie da się wyryć";
            if (MagiaEnchantFxRules.Empty(rune, MagiaEnchantLevels.ScopeOf(it))) return "Ta runa nie ma dziś efektu na tym przedmiocie";
            if (MagiaEnchant.RuneOf(it) == rune) return "Ta runa jest już wyryta";
            if (!hasMats) return "Brak materiałów";
            return null;
        }

    }
}
