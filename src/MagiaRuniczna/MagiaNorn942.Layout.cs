/*
 * Computes the magic panel's screen layout from a screen size. Compute derives one scale factor
 * from the screen height and centres a window. It then places boxes from top to bottom: a map with
 * target buttons on the left and, on the right, three orb columns, per-Norn effect lists, option
 * rows and a cast button pinned to the bottom. Every placed rectangle is appended in order to
 * L.All. Overflows checks those rectangles against a rough glyph-width estimate, ChoiceBottom
 * finds the lowest option row, and Dump prints them as tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    // Pure screen geometry for the magic panel; the same rects serve the UI and the tests.
    internal static class MagiaNorn942Layout
    {
        /// <summary>
        /// A value type, so every copy is independent; Right and Bottom are derived from position
        /// plus size rather than stored.
        /// </summary>
        internal struct Box
        {
            public string Name, Label;
            public float X, Y, W, H, Font;
            public bool Button;
            public float Right { get { return X + W; } }
            public float Bottom { get { return Y + H; } }
        }

        internal sealed class L
        {
            public float Sc, Line, Gap, BtnH;
            public Box Win, Content, Map, Title, Close;
            public float RightX, RightW, ColW, OrbD, OrbTop, EffTop, DescY, ChoiceY;
            public float LabelW, CostY, CastY;
            public readonly List<Box> All = new List<Box>();
            /// <summary>
            /// Records the box in All and returns a copy; changing fields on the returned Box does
            /// not change the entry already in All.
            /// </summary>
            public Box Add(string name, string label, float x, float y, float w, float h, float font, bool button)
            { var b = new Box { Name = name, Label = label, X = x, Y = y, W = w, H = h, Font = font, Button = button }; All.Add(b); return b; }
        }

        internal static readonly string[] OrbNames = { "Przygotowanie", "Żar", "Esencja w puli" };
        internal const float WidthFrac = 0.78f, MaxW = 1500f, MaxH = 880f;
        internal const float FontBtn = 15f, FontHead = 16f, FontTitle = 26f, FontBig = 19f;
        internal const string LabPour = "Wlej (przytrzymaj)", LabQuiet = "Wycisz (przytrzymaj)";
        internal const string LabEss1 = "+1", LabEss10 = "+10", LabEssAll = "Wszystko";

        /// <summary>
        /// Estimates text width as a sum of per-character em fractions times the font size, with no
        /// font metrics. For example, "+1" at font 15 gives (0.58 + 0.36) × 15 = 14.1.
        /// </summary>
        internal static float TextW(string s, float font)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            float narrow = 0f;
            foreach (char c in s)
            {
                // Thin glyphs and the space count 0.36 em, capitals and m/w count 0.74 em, and
                // every other character counts 0.58 em.
                if ("iljtfrI1.,:;!|()' ".IndexOf(c) >= 0 || c == 'ł' || c == 'í') narrow += 0.36f;
                else if (char.IsUpper(c) || c == 'm' || c == 'w' || c == 'M' || c == 'W') narrow += 0.74f;
                else if (char.IsDigit(c)) narrow += 0.58f;
                else narrow += 0.58f;
            }
            return narrow * font;
        }
        /// <summary>
        /// Horizontal padding on each side of a button label, with the scale clamped to 0.85–1.6.
        /// At scale 1 this gives 18 × 0.75 = 13.5.
        /// </summary>
        internal static float BtnPad(float sc)
        {
            float k = Math.Max(0.85f, Math.Min(1.6f, sc));
            return Math.Max(6f, 18f * k * 0.75f);
        }
        /// <summary>
        /// The 0.01 tolerance keeps a label whose estimated width exactly matches the box from
        /// failing through float rounding.
        /// </summary>
        internal static bool Fits(string label, float font, float w, float sc)
        { return TextW(label, font) + 2f * BtnPad(sc) <= w + 0.01f; }

        /// <summary>
        /// Scale is relative to a 1080-pixel-high screen and clamped to 0.5–1.55. A height of 1440
        /// gives about 1.333; NaN or a height below 1 is treated as 1080, so the scale is 1.
        /// </summary>
        internal static float Scale(float sh)
        {
            if (float.IsNaN(sh) || sh < 1f) sh = 1080f;
            return Math.Max(0.5f, Math.Min(1.55f, sh / 1080f));
        }
        /// <summary>
        /// Inset from the window edge to the content area, for example 28 + 8 = 36 at scale 1.
        /// </summary>
        internal static float EdgePad(float sc)
        { return 28f * Math.Max(0.85f, Math.Min(1.6f, sc)) + 8f * sc; }

        internal static void EssWidths(float colW, float gap, float sc,
            out float w1, out float w10, out float wAll)
        { MagiaNorn943Rules.EssWidths(colW, gap, sc, out w1, out w10, out wAll); }

        /// <summary>
        /// Splits areaW into n equal cells with n − 1 gaps between them. For example, 300 wide, 3
        /// options and gap 4 gives (300 − 8) / 3 ≈ 97.3. Zero or negative n yields 0.
        /// </summary>
        internal static float ChoiceW(float areaW, int n, float gap)
        { return n > 0 ? (areaW - gap * (n - 1)) / n : 0f; }

        internal static L Compute(float sw, float sh, float btnH = -1f)
        {
            var l = new L();
            float sc = Scale(sh); l.Sc = sc;
            // With no button height given, 19.5·sc + 12·sc = 31.5·sc always exceeds 30·sc, so the
            // default is 31.5·sc.
            if (btnH <= 0f) btnH = Math.Max(30f * sc, 19.5f * sc + 12f * sc);
            l.BtnH = btnH;
            l.Line = 22f * sc;
            l.Gap = 8f * sc;

            // The width is the smallest of the screen width less 16, 78 % of the screen, and 1500
            // scaled. On a 1920×1080 screen (sc = 1) that gives w = 1497.6 and h = min(1064, 880)
            // = 880.
            float w = Math.Min(sw - FontHead, Math.Min(sw * WidthFrac, MaxW * sc));
            float h = Math.Min(sh - FontHead, MaxH * sc);
            // Horizontally centred; the 0.45 factor puts the window slightly above vertical
            // centre. For 1920×1080 this gives X = 211.2 and Y = 90.
            l.Win = new Box { X = (sw - w) * 0.5f, Y = (sh - h) * 0.45f, W = w, H = h };
            float pad = EdgePad(sc);
            l.Content = new Box { X = l.Win.X + pad, Y = l.Win.Y + pad,
                W = Math.Max(8f, w - 2f * pad), H = Math.Max(8f, h - 2f * pad) };
            var c = l.Content;

            l.Title = l.Add("tytul", "Stół Norn – przygotowany", c.X, c.Y, c.W - 40f * sc, 32f * sc, FontTitle * sc, false);
            l.Close = l.Add("zamknij", "X", c.Right - 32f * sc, c.Y, 32f * sc, 32f * sc, FontBtn * sc, true);

            // --- left: map + target choice
            float contentTop = c.Y + 40f * sc;
            // The square map is capped by the height left after the title band, the question line,
            // the target buttons and the hint line, and by 42 % of the content width. At 1920×1080
            // that is min(686.5, 598.75) = 598.75.
            float mapSz = Math.Min(c.H - 40f * sc - l.Line - btnH - 6f * sc - l.Line, c.W * 0.42f);
            l.Map = l.Add("mapa", "", c.X, contentTop, mapSz, mapSz, 0f, false);
            float askY = contentTop + mapSz + 4f * sc;
            l.Add("cel", "", c.X, askY, mapSz, l.Line, FontHead * sc, false);
            float halfW = (mapSz - l.Gap) / 2f;   // moja + przede split ONE map width
            l.Add("moja", "Moja pozycja", c.X, askY + l.Line + 2f * sc, halfW, btnH, FontBtn * sc, true);
            l.Add("przede", "Przede mną (20 m)",
                c.X + halfW + l.Gap, askY + l.Line + 2f * sc, halfW, btnH, FontBtn * sc, true);

            // --- right: three orbs sharing widths
            l.RightX = c.X + mapSz + FontHead * sc;
            // The right area starts 16·sc past the map and runs to the content's right edge.
            l.RightW = c.Right - l.RightX;
            // Three columns plus two column gaps of 2·Gap add up to RightW exactly, so the last
            // column ends flush with the content edge.
            l.ColW = (l.RightW - 4f * l.Gap) / 3f;
            float colGap = 2f * l.Gap;
            float y = contentTop;
            l.OrbTop = y + l.Line;
            l.OrbD = MagiaNorn943Rules.OrbD(l.ColW, sc);
            for (int i = 0; i < 3; i++)
            {
                float x = l.RightX + i * (l.ColW + colGap);
                l.Add("kula" + i + "_napis", OrbNames[i] + " 300/300", x, y, l.ColW, l.Line, FontHead * sc, false);
                l.Add("kula" + i, "", x + (l.ColW - l.OrbD) * 0.5f, l.OrbTop, l.OrbD, l.OrbD, 0f, false);
                float by = l.OrbTop + l.OrbD + 6f * sc;
                // Column 0 gets the pour button and column 1 the quiet button. Column 2 splits its
                // width into three essence buttons separated by Gap.
                if (i == 0)
                    l.Add("wlej", LabPour, x, by, l.ColW, btnH, FontBtn * sc, true);
                else if (i == 1)
                    l.Add("wycisz", LabQuiet, x, by, l.ColW, btnH, FontBtn * sc, true);
                else
                { float w1, w10, wAll; EssWidths(l.ColW, l.Gap, sc, out w1, out w10, out wAll);
                    l.Add("ess1", LabEss1, x, by, w1, btnH, FontBtn * sc, true);
                    l.Add("ess10", LabEss10, x + w1 + l.Gap, by, w10, btnH, FontBtn * sc, true);
                    l.Add("essAll", LabEssAll, x + w1 + w10 + 2f * l.Gap, by, wAll, btnH, FontBtn * sc, true); }
                l.Add("kula" + i + "_kto", "", x, by + btnH + 2f * sc, l.ColW, l.Line, 14f * sc, false);
            }
            // Recomputes the bottom of the orb block: orb, 6·sc gap, button row, owner line and
            // the small spacers between them.
            y = l.OrbTop + l.OrbD + 6f * sc + btnH + 2f * sc + l.Line + 2f * sc;

            l.Add("zasieg", "", l.RightX, y, l.RightW, l.Line, 14f * sc, false);
            y += l.Line + 6f * sc;

            // --- right, below the orbs: effects, one column per Norn
            l.EffTop = y;
            int maxRows = 0;
            for (int n = 0; n < 3; n++)
            {
                float x = l.RightX + n * (l.ColW + colGap);
                float ey = y;
                l.Add("norna" + n, MagiaNornRules.NornNames[n], x, ey, l.ColW, l.Line, FontBtn * sc, false);
                ey += l.Line;
                int rows = 0;
                // Each Norn column lists only the effects whose Norn index matches. The label's
                // cooldown is raised to at least 1799 seconds before formatting, so the label is
                // sized from that value when the real cooldown is shorter.
                foreach (var e in MagiaNornRules.Effects)
                {
                    if (e.Norn != n) continue;
                    l.Add("efekt" + e.Id, e.Name + " (" + MagiaNorn942Rules.ShortClock(Math.Max(e.CooldownSec, 1799)) + ")",
                        x, ey, l.ColW, btnH * 0.9f, FontBtn * sc, true);
                    ey += btnH * 0.9f + 3f * sc;
                    rows++;
                }
                maxRows = Math.Max(maxRows, rows);
            }
            // The block advances by the tallest column's row count, so shorter columns leave blank
            // space below them.
            y += l.Line + maxRows * (btnH * 0.9f + 3f * sc) + 4f * sc;

            // --- right below effects: current-effect frame (description + choices) ---
            l.DescY = y;
            y += l.Line * 1.7f;
            l.LabelW = 96f * sc;
            l.ChoiceY = y;
            float areaX = l.RightX + l.LabelW;
            float areaW = l.RightW - l.LabelW;
            float choiceH = btnH * 0.85f;
            // Every effect's option rows restart at the same ChoiceY, so boxes of different
            // effects share one area. Within one effect, rows stack in this order: variants, group
            // arrows, radii, minutes.
            foreach (var e in MagiaNornRules.Effects)
            {
                float rowY = y;
                if (e.Options != null) { AddChoice(l, "wariant" + e.Id, e.Options, areaX, rowY, areaW, choiceH, sc); rowY += choiceH + 4f * sc; }
                if (e.NeedsGroup)
                {
                    l.Add("grupa<" + e.Id, "<", areaX, rowY, 36f * sc, choiceH, FontBtn * sc, true);
                    l.Add("grupa>" + e.Id, ">", areaX + areaW - 36f * sc, rowY, 36f * sc, choiceH, FontBtn * sc, true);
                    rowY += choiceH + 4f * sc;
                }
                // A radius row is added only when there is more than one radius to choose from; a
                // single radius produces no buttons.
                if (e.Radii.Length > 1)
                {
                    var opts = new string[e.Radii.Length];
                    for (int k = 0; k < opts.Length; k++) opts[k] = e.Radii[k] + " m";
                    AddChoice(l, "promien" + e.Id, opts, areaX, rowY, areaW, choiceH, sc); rowY += choiceH + 4f * sc;
                }
                if (e.Minutes != null)
                {
                    var opts = new string[e.Minutes.Length];
                    for (int k = 0; k < opts.Length; k++) opts[k] = e.Minutes[k] + " min";
                    AddChoice(l, "czas" + e.Id, opts, areaX, rowY, areaW, choiceH, sc); rowY += choiceH + 4f * sc;
                }
            }

            // --- cost + cast pinned to the panel bottom ---
            l.CastY = c.Bottom - btnH - 4f * sc;
            // Leaves 3.6 lines above the cast button for the ritual bar and cost text.
            l.CostY = l.CastY - l.Line * 3.6f;   // band for the ritual bar and cost lines
            // The long sample label sizes the cast button, so Overflows can flag it if a long cast
            // text would not fit.
            l.Add("rzuc", "Rzuć: Wezwanie zwierzyny (999 esencji)", l.RightX, l.CastY, l.RightW, btnH, FontBig * sc, true);

            l.Add("podpowiedz", "", c.X, c.Bottom - l.Line, mapSz, l.Line, 14f * sc, false);
            return l;
        }

        /// <summary>
        /// Choice buttons are named name_0, name_1 and so on, with a 4·sc gap between them, filling
        /// the given width.
        /// </summary>
        static void AddChoice(L l, string name, string[] opts, float x, float y, float w, float h, float sc)
        {
            float cw = ChoiceW(w, opts.Length, 4f * sc);
            for (int k = 0; k < opts.Length; k++)
                l.Add(name + "_" + k, opts[k], x + k * (cw + 4f * sc), y, cw, h, FontBtn * sc, true);
        }

        /// <summary>
        /// Matches boxes by name prefix and returns the largest Bottom among the option-row boxes,
        /// or 0 when there are none.
        /// </summary>
        internal static float ChoiceBottom(L l)
        {
            float y = 0;
            foreach (var b in l.All)
                if (b.Name.StartsWith("wariant", StringComparison.Ordinal) || b.Name.StartsWith("promien", StringComparison.Ordinal)
                    || b.Name.StartsWith("czas", StringComparison.Ordinal) || b.Name.StartsWith("grupa", StringComparison.Ordinal))
                    y = Math.Max(y, b.Bottom);
            return y;
        }

        /// <summary>
        /// Lists every button whose estimated label width plus padding exceeds its box. The close
        /// button and the group arrows are excluded. Each entry reports the name, label, text
        /// width, total padding and box width.
        /// </summary>
        internal static List<string> Overflows(L l)
        {
            var bad = new List<string>();
            foreach (var b in l.All)
                if (b.Button && b.Name != "zamknij" && !b.Name.StartsWith("grupa", StringComparison.Ordinal)
                    && !Fits(b.Label, b.Font, b.W, l.Sc))
                    bad.Add(b.Name + " „" + b.Label + "” " + TextW(b.Label, b.Font).ToString("0") + "+" + (2f * BtnPad(l.Sc)).ToString("0") + ">" + b.W.ToString("0"));
            return bad;
        }

        /// <summary>
        /// Uses invariant culture so decimal points are stable across locales. The output has one
        /// tab-separated row per box in All, after a screen row and a window row.
        /// </summary>
        internal static string Dump(L l, float sw, float sh)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("screen\t").Append(sw.ToString(inv)).Append('\t').Append(sh.ToString(inv)).Append('\t')
              .Append(l.Sc.ToString("0.###", inv)).Append('\n');
            // The window row leaves the label empty and writes 0 for font and button, keeping the
            // same column count as the box rows.
            sb.Append("win\t\t").Append(l.Win.X.ToString("0.#", inv)).Append('\t').Append(l.Win.Y.ToString("0.#", inv)).Append('\t')
              .Append(l.Win.W.ToString("0.#", inv)).Append('\t').Append(l.Win.H.ToString("0.#", inv)).Append("\t0\t0\n");
            foreach (var b in l.All)
                sb.Append(b.Name).Append('\t').Append(b.Label).Append('\t').Append(b.X.ToString("0.#", inv)).Append('\t')
                  .Append(b.Y.ToString("0.#", inv)).Append('\t').Append(b.W.ToString("0.#", inv)).Append('\t')
                  .Append(b.H.ToString("0.#", inv)).Append('\t').Append(b.Font.ToString("0.#", inv)).Append('\t')
                  .Append(b.Button ? 1 : 0).Append('\n');
            return sb.ToString();
        }
    }
}
