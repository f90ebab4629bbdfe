/*
 * Draws the grimoire's reference pages in Unity IMGUI, along with the vector illustrations used by
 * the tutorial. DrawReference sends six tabs to their own page methods and renders the remaining
 * tabs as a scrolling list of rune rows. Both that list and the bindrune page work in two passes:
 * they first measure every row or card with CalcH, then open a scroll view sized to the total and
 * draw at the same offsets, so the measuring and drawing code must change together. The
 * illustrations draw in a 600-unit-wide space that DrawTutIllustration maps to screen pixels
 * through the shared fields _ix, _iy and _is. Every Tut* drawing helper needs EnsureTutArt to have
 * built the shared textures and styles first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Draws the whole reference card, then either hands the padded inner rect to a tab's own
        /// page or lays out the tab's rows in a scroll view. The list is measured first so that the
        /// content height passed to BeginScrollView matches the height that is drawn.
        /// </summary>
        private void DrawReference(Rect area)
        {
            GUI.DrawTexture(area, _cardBg);
            DrawBorder(area, 1f, _silver);
            float s = UiScale;
            float pad = 18f * s;
            // The inner rect keeps 18 px (scaled) of the card's background and border visible on
            // each side.
            Rect inner = new Rect(area.x + pad, area.y + pad, area.width - pad * 2f, area.height - pad * 2f);

            // Each of these tabs owns its whole page and returns early. Every other tab falls
            // through to the generic row list below.
            if (_mainTab == MainTab.Bindruny)
            {
                DrawBindrunes(inner);
                return;
            }
            if (_mainTab == MainTab.Eitr)
            {
                DrawEitrTab(inner);
                return;
            }
            if (_mainTab == MainTab.Samouczek)
            {
                DrawTutorialTab(inner);
                return;
            }
            if (_mainTab == MainTab.Grafika)
            {
                DrawGraphicsTab(inner);
                return;
            }
            if (_mainTab == MainTab.Funkcje)
            {
                DrawFeaturesTab(inner);
                return;
            }
            if (_mainTab == MainTab.Swiat)
            {
                DrawWorldTab(inner);
                return;
            }

            string head = RefHeader(_mainTab);
            float headH = CalcH(head, _detailMutedLeft, inner.width);
            GUI.Label(new Rect(inner.x, inner.y, inner.width, headH), head, _detailMutedLeft);
            Rect list = new Rect(inner.x, inner.y + headH + 10f, inner.width, inner.height - headH - 10f);

            // Amulety and Bronie use their own row sources, and any other tab that reaches this
            // point gets the pillar rows.
            List<RefRow> rows = _mainTab == MainTab.Amulety ? AmuletRows() : _mainTab == MainTab.Bronie ? ArmsRows() : PillarRows();
            float glyph = 52f * s;
            float nameW = TutGlyphLeftX * s;
            // The label column for Label1 and Label2 has width only on the Bronie tab. On other
            // tabs it is zero, so those labels get a zero-width rect and the body text starts
            // right after the name column.
            float runeLabelAdd = _mainTab == MainTab.Bronie ? 96f * s : 0f;
            // The right-hand tag column for row.Right gets width only on the Slupy tab.
            float tagW = _mainTab == MainTab.Slupy ? TutWallY * s : 0f;
            // Body width is what remains after the 24 px scrollbar, the icon, the 16 px gap, the
            // name column and the optional label and tag columns. On the Bronie tab at scale 1,
            // for example, that is list.width − 24 − 52 − 16 − nameW − 96.
            float bw = list.width - 24f - glyph - 16f - nameW - runeLabelAdd - tagW;
            float totalH = 0f;
            float[] rowH = new float[rows.Count];
            // This is the measuring pass. Heights must use the same widths and styles as the
            // drawing pass below, or rows will overlap or leave gaps.
            for (int i = 0; i < rows.Count; i++)
            {
                RefRow row = rows[i];
                float t1 = CalcH(row.Text1, _detailBody, bw);
                // The second text adds a 6 px gap, which matches its draw offset of yy+12+used
                // against yy+6 for the first text.
                float t2 = row.Text2 != null ? CalcH(row.Text2, _detailBody, bw) + (6f) : 0f;
                // A row is as tall as the largest of the icon, the wrapped name and the text
                // block, plus 14·s of padding. At s=1, a 30 px name and 40 px of text give max(52,
                // 30, 40) + 14 = 66.
                rowH[i] = Mathf.Max(Mathf.Max(glyph, CalcH(row.Name, _detailHead, nameW)), t1 + t2) + (14f * s);
                totalH += rowH[i];
            }
            // The vertical scrollbar is always shown, and the content is 24 px narrower than the
            // list to leave room for it.
            _refScroll = GUI.BeginScrollView(list, _refScroll,
                new Rect(0f, 0f, list.width - (24f), totalH), false, true);
            float yy = 0f;
            for (int i = 0; i < rows.Count; i++)
            {
                RefRow row = rows[i];
                // A rune with no matching card keeps an empty slot background and gets no icon.
                int ci = CardIndexOf(row.Rune);
                Rect iconRect = new Rect(0f, yy + (4f), glyph, glyph);
                GUI.DrawTexture(iconRect, _slotBg);
                if (ci >= 0)
                {
                    DrawIcon(iconRect, ci, Cards[ci]);
                }
                GUI.Label(new Rect(glyph + (16f), yy + (4f), nameW,
                    Mathf.Max(glyph, CalcH(row.Name, _detailHead, nameW))), row.Name, _detailHead);
                float left = glyph + (16f) + nameW;
                GUIStyle bodyStyle = row.Muted ? _detailMutedLeft : _detailBody;
                if (row.Label1 != null)
                {
                    GUI.Label(new Rect(left, yy + (6f), runeLabelAdd, PillarRuneGap * s), row.Label1, _barLabel);
                }
                // DrawWrapped returns the height it used, and the second text is placed below it.
                float used = DrawWrapped(left + runeLabelAdd, yy + (6f), bw, row.Text1, bodyStyle);
                if (row.Text2 != null)
                {
                    if (row.Label2 != null)
                    {
                        GUI.Label(new Rect(left, yy + (12f) + used, runeLabelAdd, PillarRuneGap * s),
                            row.Label2, _barLabel);
                    }
                    DrawWrapped(left + runeLabelAdd, yy + (12f) + used, bw, row.Text2, _detailBody);
                }
                if (row.Right != null)
                {
                    // The tag is right-aligned against the scrollbar gap inside the tagW column.
                    // Outside the Slupy tab that column has zero width.
                    GUI.Label(new Rect(list.width - 24f - tagW, yy + (6f), tagW, PillarRuneGap * s),
                        row.Right, _barLabel);
                }
                yy += rowH[i];
                // The divider is drawn after advancing, so it sits 6·s above the next row's top,
                // inside this row's bottom padding.
                GUI.DrawTexture(new Rect((0f), yy - (6f) * s, list.width - PillarRuneGap, 1f), _silverDim);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Height of one binding card: at least the glyph plus a margin, else the text block under the
        /// name and the runes.
        /// </summary>
        internal static float BindCardHeight(float textH, float k)
        {
            // The 106·k term is the body text's offset inside the card (see DrawBindrunes), and
            // 18·k is the bottom margin. With k=1 and 60 px of text this gives max(glyph+40, 184).
            return Mathf.Max(BindGlyphSize(k) + 40f, 106f * k + textH + 18f * k);
        }

        /// <summary>Size of the square that holds the glyph of a Bindruna.</summary>
        internal static float BindGlyphSize(float k)
        {
            // The glyph square's size scales linearly with k.
            return TutGlyphLeftX * k;
        }

        /// <summary>
        /// The name and the body both wrap inside the text column, so a card has to be made taller when
        /// the name takes two lines.
        /// </summary>
        private float BindNameExtra(string name, float tw, float k)
        {
            // The name label is given 40·k of height for one line. Anything the wrapped name
            // measures beyond that is returned as extra height, for example 70 − 40 = 30 at k=1. A
            // one-line name adds 0.
            return Mathf.Max(0f, CalcH(name, _detailHead, tw) - 40f * k);
        }

        /// <summary>The Bindruny page: one card per bindrune with its glyph, its two runes and its text.</summary>
        private void DrawBindrunes(Rect inner)
        {
            // Bindrunes use ids 24 and up, which matches BindPair. At most six are shown, and
            // fewer if the stroke table is shorter.
            int n = Mathf.Min(6, MagiaRuneGlyphTable.BindStrokes.Length);
            float k = UiScale;
            float gap = 16f;
            float listW = inner.width - (24f);
            float glyph = BindGlyphSize(k);
            // The text column starts after the card padding, the glyph and a 28 px gap, and it
            // uses the rest of the width minus the right padding.
            float textX = BookTextPad + glyph + (28f);
            float tw = listW - textX - BookTextPad;
            string[] bodies = new string[n];
            float[] cardH = new float[n];
            float total = 0f;
            for (int i = 0; i < n; i++)
            {
                // The body text is looked up by the first rune of the pair, not by the bindrune
                // id. A null result becomes an empty string so CalcH and DrawWrapped always get
                // text.
                bodies[i] = MagiaBindrune.GrimuarText(BindPair(24 + i)[0]) ?? "";
                cardH[i] = BindCardHeight(CalcH(bodies[i], _detailBody, tw), k)
                           + BindNameExtra(MagiaBindrune.Name(24 + i), tw, k);
                // The gap is counted only between cards, not above the first one.
                total += cardH[i] + (i > 0 ? gap : 0f);
            }
            // The content is at least as tall as the view so the cards lay out against a
            // full-height area. The vertical scrollbar appears only when the cards overflow.
            _bindOuter = GUI.BeginScrollView(inner, _bindOuter,
                new Rect(0f, 0f, listW, Mathf.Max(total, inner.height - 2f)),
                false, total > inner.height);
            float y = 0f;
            for (int i = 0; i < n; i++)
            {
                int id = 24 + i;
                Rect card = new Rect(0f, y, listW, cardH[i]);
                GUI.DrawTexture(card, _panelBg);
                DrawBorder(card, 1f, _silverDim);

                Rect gr = new Rect(card.x + BookTextPad, card.y + BookTextPad, glyph, glyph);
                GUI.DrawTexture(gr, _slotBg);
                DrawBorder(gr, 2f, _goldSoft);
                Texture2D shot = MagiaBindrune.GlyphTexture(id);
                if (shot != null)
                {
                    GUI.DrawTexture(new Rect(gr.x + (8f), gr.y + (8f), glyph - (16f), glyph - (16f)),
                        shot, ScaleMode.ScaleToFit);
                }

                float tx = card.x + textX;
                // nE is recomputed here with the same inputs as in the measuring pass, so the
                // offsets below match the heights stored in cardH.
                float nE = BindNameExtra(MagiaBindrune.Name(id), tw, k);
                GUI.Label(new Rect(tx, card.y + (16f), tw, 40f * k + nE),
                    MagiaBindrune.Name(id), _detailHead);
                MagiaRuneId[] runes = BindPair(id);
                float cx = tx;
                for (int c = 0; c < runes.Length; c++)
                {
                    int ix = CardIndexOf(runes[c]);
                    // The rune icons sit 56·k below the card top, pushed down by any extra name
                    // height.
                    Rect ir = new Rect(cx, card.y + 56f * k + nE, 40f * k, 40f * k);
                    GUI.DrawTexture(ir, _slotBg);
                    if (ix >= 0)
                    {
                        DrawIcon(ir, ix, Cards[ix]);
                    }
                    // The first rune's label ends in " +" so the pair reads as "A + B".
                    string lab = RuneName(runes[c]) + (c == 0 ? "  +" : "");
                    float lw = _barLabel.CalcSize(new GUIContent(lab)).x;
                    GUI.Label(new Rect(ir.xMax + 8f, ir.y, lw + (4f), ir.height), lab, _barLabel);
                    // The next icon starts after this label's measured width plus 16 px, so long
                    // rune names push the second icon to the right.
                    cx = ir.xMax + 16f + lw;
                }
                // The body is placed at 106·k + nE, the same offset that BindCardHeight and
                // BindNameExtra assume.
                DrawWrapped(tx, card.y + 106f * k + nE, tw, bodies[i], _detailBody);
                y += cardH[i] + gap;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// The table of a rune's numbers from its configuration and specification, with a note below.
        /// Draws only when draw is set. Returns the height.
        /// </summary>
        private float LevelTable(float y0, float tw, MagiaRuneId id, int myLevel, bool draw)
        {
            // When draw is false the same code runs as a measuring pass, so the returned height
            // always matches what a drawing call would occupy.
            List<MagiaLevelTable.Row> rows = MagiaLevelTable.For(id);
            float k = UiScale;
            float y = y0;
            // With no rows, only a fixed message is shown, and its height plus 12 px is returned.
            if (rows.Count == 0)
            {
                const string text = "Ta runa nie ma dodatkowych liczb w konfiguracji ani w specyfikacji.";
                float h0 = CalcH(text, _detailBody, tw);
                if (draw)
                {
                    GUI.Label(new Rect(0f, y, tw, h0), text, _detailBody);
                }
                return h0 + (12f);
            }
            // The label column takes tw scaled by TutTriScale, and the value column takes the
            // remainder.
            float c1 = tw * TutTriScale;
            float c2 = tw - c1;
            float hh = _detailHead.lineHeight + (10f);
            if (draw)
            {
                GUI.Label(new Rect(0f, y, c1, hh), "Liczba", _detailHead);
                GUI.Label(new Rect(c1, y, c2, hh), "Wartość", _detailHead);
            }
            y += hh + (4f);
            for (int i = 0; i < rows.Count; i++)
            {
                MagiaLevelTable.Row row = rows[i];
                string v = MagiaLevelTable.Fixed(row);
                // Each row is as tall as the taller of its two wrapped cells, measured with the
                // same inner widths used when drawing, plus 8·k of padding.
                float h = Mathf.Max(CalcH(row.Label, _detailBody, c1 - (12f)), CalcH(v, _detailBody, c2 - (8f)))
                          + (8f * k);
                if (draw)
                {
                    GUI.Label(new Rect(0f, y + (2f), c1 - (12f), h), row.Label, _detailBody);
                    GUI.Label(new Rect(c1, y + (2f), c2 - (8f), h), v, _detailBody);
                    // A one-pixel rule is drawn at the bottom of each row.
                    GUI.DrawTexture(new Rect(0f, y + h - (1f), tw, 1f), _silverDim);
                }
                y += h;
            }
            const string note = "Liczby z konfiguracji runy (na serwerze – z serwera) i ze specyfikacji. "
                                + "Runa nie ma poziomów: odblokowana działa z pełną mocą.";
            float nh = CalcH(note, _detailMutedLeft, tw);
            if (draw)
            {
                GUI.Label(new Rect(0f, y + (8f), tw, nh), note, _detailMutedLeft);
            }
            // The returned height is the table's height (header and rows) plus the note and a
            // BookTextPad margin.
            return (y - y0) + nh + BookTextPad;
        }

        /// <summary>
        /// The two runes a Bindrune pairs, ids 24 to 29; an empty array for any other id.
        /// </summary>
        internal static MagiaRuneId[] BindPair(int id)
        {
            // Each call returns a new array, so a caller can keep or change it. An unknown id
            // yields an empty array, and loops over it simply draw nothing.
            switch (id)
            {
                case 29:
                    return new[] { MagiaRuneId.Uruz, MagiaRuneId.Tiwaz };
                case 28:
                    return new[] { MagiaRuneId.Wunjo, MagiaRuneId.Dagaz };
                case 27:
                    return new[] { MagiaRuneId.Thurisaz, MagiaRuneId.Kenaz };
                case 26:
                    return new[] { MagiaRuneId.Dagaz, MagiaRuneId.Light };
                case 25:
                    return new[] { MagiaRuneId.Laguz, MagiaRuneId.Kenaz };
                case 24:
                    return new[] { MagiaRuneId.Eihwaz, MagiaRuneId.Jeran };
            }
            return new MagiaRuneId[0];
        }

        /// <summary>Which Card an in-game rune uses as its icon; -1 if none matches.</summary>
        private static int CardIndexOf(MagiaRuneId id)
        {
            // This is a linear scan that returns the first card whose StatsId matches. Callers
            // check for -1 before indexing Cards.
            for (int i = 0; i < Cards.Length; i++)
            {
                if (Cards[i].StatsId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        // ---- Samouczek: vector illustrations drawn with IMGUI -------------------

        /// <summary>
        /// A white circle on a transparent texture. inner is the fraction of it left transparent in the
        /// middle: 0 for a filled disc, bigger for a band. Edges are feathered, so anti-aliased.
        /// </summary>
        private static Texture2D TutCircle(int n, float inner)
        {
            // HideAndDontSave keeps this runtime texture out of saved scenes and out of
            // Resources.UnloadUnusedAssets, so it lives until destroyed explicitly.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[n * n];
            // c is the pixel centre. For n=128 it is 63.5, so the outer radius rO is 63 and alpha
            // ramps from 0 at d=63 to 1 at d≈61.4.
            float c = (n - 1) * 0.5f;
            float feather = 1.6f;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float rO = c - (0.5f);
                    float rI = rO * inner;
                    float a = Mathf.Clamp01((rO - d) / feather);
                    // For a ring, alpha also fades in across the inner radius. The smaller of the
                    // two ramps wins, which leaves a band between rI and rO.
                    if (inner > (0f))
                    {
                        a = Mathf.Min(a, Mathf.Clamp01((d - rI) / feather));
                    }
                    px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            t.SetPixels32(px);
            // Apply with makeNoLongerReadable=true uploads the pixels and drops the CPU-side copy,
            // so this texture can't be read or edited afterwards.
            t.Apply(false, true);
            return t;
        }

        /// <summary>A vertical two-stop gradient, one pixel wide.</summary>
        private static Texture2D TutGradient(Color top, Color bottom)
        {
            const int h = 32;
            Texture2D t = new Texture2D(1, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < h; y++)
            {
                // Row 0 of a Unity texture is the bottom, so the lerp runs from the bottom colour
                // at y=0 to the top colour at y=31.
                t.SetPixel(0, y, Color.Lerp(bottom, top, y / (float)(h - 1)));
            }
            t.Apply(false, true);
            return t;
        }

        /// <summary>The illustrations share these; they are built once, the first time one is drawn.</summary>
        private void EnsureTutArt()
        {
            // The shared textures are built lazily and only once. A texture that has been
            // destroyed compares equal to null in Unity, so it is rebuilt.
            if (s_tutDisc == null)
            {
                s_tutDisc = TutCircle(128, 0f);
            }
            if (s_tutRing == null)
            {
                s_tutRing = TutCircle(128, TutPentScale);
            }
            if (s_tutBoardGrad == null)
            {
                s_tutBoardGrad = TutGradient(TutBoardTop, TutBoardBot);
            }
            if (s_tutIllGrad == null)
            {
                s_tutIllGrad = TutGradient(TutIllTop, TutIllBot);
            }
            if (s_tutGoldTex == null)
            {
                s_tutGoldTex = Solid(TutGold);
            }
            if (s_tutGoldDim == null)
            {
                s_tutGoldDim = Solid(TutEdge);
            }
            // The tutorial styles are copied from _detailBody and _detailHead. They are rebuilt
            // whenever _detailBody is a different style object from the one they were last built
            // from.
            if (_tutBody == null || _tutBase != _detailBody)
            {
                _tutBase = _detailBody;
                _tutSmallGold = null;
                _tutTitle = new GUIStyle(_detailHead)
                {
                    fontStyle = FontStyle.Bold, wordWrap = false,
                    normal = { textColor = TutGold }
                };
                _tutBody = new GUIStyle(_detailBody)
                {
                    wordWrap = true, normal = { textColor = TutCream }
                };
                _tutSmall = new GUIStyle(_detailBody)
                {
                    wordWrap = false, normal = { textColor = TutMute }
                };
                _tutLabel = new GUIStyle(_detailBody)
                {
                    wordWrap = true, richText = false, normal = { textColor = TutCream }
                };
            }
        }

        /// <summary>
        /// Tints the white disc through GUI.color and restores it afterwards, so later draws are
        /// not tinted.
        /// </summary>
        private static void TutDisc(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, s_tutDisc);
            GUI.color = old;
        }

        private static void TutRing(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, s_tutRing);
            GUI.color = old;
        }

        /// <summary>A filled rectangle with rounded corners.</summary>
        private static void TutRound(Rect r, Color c, float rad)
        {
            // The borderWidths are zero and the four corner radii are equal, so this DrawTexture
            // overload fills a rounded rect with colour c.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, Vector4.zero,
                new Vector4(rad, rad, rad, rad));
        }

        private static void TutRoundLine(Rect r, Color c, float w, float rad)
        {
            // A non-zero border width makes DrawTexture draw only a rounded outline of width w.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c,
                new Vector4(w, w, w, w), new Vector4(rad, rad, rad, rad));
        }

        /// <summary>A straight line between two screen points, drawn as a rotated thin texture.</summary>
        private static void TutLine(Vector2 a, Vector2 b, float w, Color c)
        {
            float len = (b - a).magnitude;
            // A segment shorter than half a pixel has no usable direction for Atan2 and is
            // skipped.
            if (len < (0.5f))
            {
                return;
            }
            Matrix4x4 old = GUI.matrix;
            Color oldC = GUI.color;
            // Atan2 gives the angle in radians, and 57.29578 converts it to the degrees
            // RotateAroundPivot expects. After rotating about a, a horizontal strip of length len,
            // centred on a.y, lands along a→b.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y - a.y, b.x - a.x) * (57.29578f), a);
            GUI.color = c;
            GUI.DrawTexture(new Rect(a.x, a.y - w * 0.5f, len, w), Texture2D.whiteTexture);
            GUI.color = oldC;
            // GUI.matrix and GUI.color are both restored, so the rotation and tint don't leak into
            // later draws.
            GUI.matrix = old;
        }

        private static void TutArrow(Vector2 from, Vector2 tip, float w, float head, Color c)
        {
            TutLine(from, tip, w, c);
            // dir points from the tip back along the shaft. Each head stroke goes head units back
            // and 0.6·head to one side.
            Vector2 dir = (from - tip).normalized;
            Vector2 perp = new Vector2(-dir.y, dir.x);
            TutLine(tip, tip + dir * head + perp * head * 0.6f, w, c);
            TutLine(tip, tip + dir * head - perp * head * 0.6f, w, c);
        }

        /// <summary>Map an illustration-space rect to screen pixels: 600 units across the card.</summary>
        private Rect Rr(float x, float y, float w, float h)
        {
            // This reads the origin and scale that DrawTutIllustration set, so it gives correct
            // results only after that method has run for the current band.
            return new Rect(_ix + x * _is, _iy + y * _is, w * _is, h * _is);
        }

        /// <summary>Map an illustration-space point to screen pixels: 600 units across the card.</summary>
        private Vector2 Pv(float x, float y)
        {
            return new Vector2(_ix + x * _is, _iy + y * _is);
        }

        /// <summary>Text in illustration space, sized with the illustration's scale, in the shared label style.</summary>
        private void TutText(float x, float y, float w, float h, string t, float size, Color c,
            TextAnchor a, bool bold = false)
        {
            // This writes to the shared _tutLabel style in place, so each call resets every
            // property it depends on. The font size never drops below 12.
            GUIStyle st = _tutLabel;
            st.fontSize = Mathf.Max(12, Mathf.RoundToInt(size * _is));
            st.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            st.alignment = a;
            st.normal.textColor = c;
            GUI.Label(Rr(x, y, w, h), t, st);
        }

        /// <summary>A keyboard key: a cap with a shadow and a lighter top.</summary>
        private void TutKeycap(float x, float y, float w, float h, string label, float fs)
        {
            // The layers go from back to front: a shadow offset by (4,7), the body, a silver
            // outline, and a lighter inset top. The label is raised 4 units so it sits on the top
            // face.
            TutRound(Rr(x + 4f, y + 7f, w, h), TutShadow, 14f * _is);
            TutRound(Rr(x, y, w, h), TutKeyFill, 14f * _is);
            TutRoundLine(Rr(x, y, w, h), TutSilver, Mathf.Max(2f, 3f * _is), 14f * _is);
            TutRound(Rr(x + 7f, y + 6f, w - 14f, h - 22f), TutKeyTop, 10f * _is);
            TutText(x, y - 4f, w, h - 8f, label, fs, TutCream, TextAnchor.MiddleCenter, true);
        }

        /// <summary>A mouse seen from above. 'L' paints the left button, 'R' the right, 'W' puts a scroll
        /// arrow above and below the wheel.</summary>
        private void TutMouse(float x, float y, char which)
        {
            float w = PillarRuneSize;
            const float h = 104f;
            Color gold = TutGold;
            TutRound(Rr(x + 4f, y + 7f, w, h), TutShadow, 34f * _is);
            TutRound(Rr(x, y, w, h), TutKeyFill, 34f * _is);
            TutRoundLine(Rr(x, y, w, h), TutSilver, Mathf.Max(2f, 3f * _is), 34f * _is);
            // These lines split the mouse into its two buttons: a horizontal line at 43.68 units
            // and a vertical line at x+36.
            TutLine(Pv(x + 4f, y + 43.68f), Pv(x + w - 4f, y + 43.68f), Mathf.Max(1.5f, 2f * _is), TutSilver);
            TutLine(Pv(x + 36f, y + 4f), Pv(x + 36f, y + 43.68f), Mathf.Max(1.5f, 2f * _is), TutSilver);
            // Any other value of which draws a plain mouse with no highlight.
            if (which == 'L')
            {
                GUI.DrawTexture(Rr(x + 8f, y + 14f, 26f, 27.68f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, gold, Vector4.zero, Vector4.zero);
            }
            if (which == 'R')
            {
                GUI.DrawTexture(Rr(x + 36f + (3f), y + 14f, 25f, 27.68f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, gold, Vector4.zero, Vector4.zero);
            }
            if (which == 'W')
            {
                TutRound(Rr(x + 36f - 6f, y + 12f, 12f, 31.2f), gold, 5f * _is);
                // The wheel hint has one arrow pointing up above the mouse and one pointing down
                // below the button line.
                TutArrow(Pv(x + 36f, y - 4f), Pv(x + 36f, y - 22f), Mathf.Max(2f, 3f * _is), 10f * _is, gold);
                TutArrow(Pv(x + 36f, y + 43.68f + (6f)), Pv(x + 36f, y + 43.68f + (24f)), Mathf.Max(2f, 3f * _is), 10f * _is, gold);
            }
        }

        /// <summary>One of the palette's own rune images, in a parchment slot.</summary>
        private void TutIcon(MagiaRuneId id, float x, float y, float size)
        {
            int ix = CardIndexOf(id);
            Rect r = Rr(x, y, size, size);
            GUI.DrawTexture(r, _slotBg);
            if (ix >= 0)
            {
                DrawIcon(r, ix, Cards[ix]);
            }
            // The outline is drawn even when no icon is found, so the slot always has a frame.
            TutRoundLine(r, TutMute, Mathf.Max(1.5f, 2f * _is), 4f);
        }

        /// <summary>Three resource bars – health, stamina and eitr; the eitr bar can glow.</summary>
        private void TutBars(float x, float y, bool glowEitr)
        {
            Color[] fills = { new Color(0.75f, 0.19f, 0.19f), new Color(0.87f, 0.77f, 0.27f), TutEitr };
            // These are the fill fractions of the health, stamina and eitr bars.
            float[] rates = { 0.82f, TutPentScale, 0.76f };
            for (int i = 0; i < 3; i++)
            {
                float yy = y + (i) * (70f);
                if (i == 2 && glowEitr)
                {
                    // The glow is three outlines grown by 4 units each. The outermost (q=3) is
                    // faintest: alpha is 0.22/q+0.06, which gives 0.28, 0.17 and about 0.13.
                    for (int q = 3; q >= 1; q--)
                    {
                        TutRoundLine(Rr(x - q * (4f), yy - q * (4f), PillarCx + q * (8f), 36f + q * (8f)),
                            new Color(TutEitr.r, TutEitr.g, TutEitr.b, 0.22f / q + 0.06f), 2f, (12f) + q * (4f));
                    }
                }
                TutRound(Rr(x, yy, PillarCx, 36f), new Color(0.07f, 0.075f, 0.085f, 1f), 10f * _is);
                // The fill sits inside a 4-unit inset, and its width is 292 units times the rate.
                // At 0.82 that is about 239 units.
                TutRound(Rr(x + 4f, yy + 4f, (300f - 8f) * rates[i], 28f), fills[i], 8f * _is);
                TutRoundLine(Rr(x, yy, PillarCx, 36f), new Color(0.36f, 0.39f, 0.44f, 1f), 2f, 10f * _is);
            }
        }

        /// <summary>Background and frame of the band, then this kind's illustration inside it.</summary>
        private void DrawTutIllustration(TutKind kind, Rect area)
        {
            GUI.DrawTexture(area, s_tutIllGrad);
            DrawBorder(area, 2f, s_tutGoldDim);
            // The scale fits the 600×IllH design space inside the area while keeping its aspect
            // ratio. The leftover space is split evenly so the drawing is centred.
            _is = Mathf.Min(area.width / (600f), area.height / (IllH));
            _ix = area.x + (area.width - (600f) * _is) * 0.5f;
            _iy = area.y + (area.height - IllH * _is) * 0.5f;
            switch (kind)
            {
                case TutKind.Eitr: IllEitr(); break;
                case TutKind.Select: IllSelect(); break;
                case TutKind.Cast: IllCast(); break;
                case TutKind.Circles: IllCircles(); break;
                case TutKind.Pillar: IllPillar(); break;
                case TutKind.Bind: IllBind(); break;
                case TutKind.GlyphTriangle: IllTriangle(); break;
                case TutKind.GlyphCircle: IllShapeAndDrawing(GlyphKind.Circle); break;
                case TutKind.GlyphSquare: IllShapeAndDrawing(GlyphKind.Square); break;
                case TutKind.GlyphPentagram: IllPentagram(); break;
                case TutKind.Ship: IllShip(); break;
                // Any kind not listed here falls back to the enchant illustration.
                default: IllEnchant(); break;
            }
        }

        /// <summary>Eitr: the resource bars with eitr lit, a glowing orb with the Kenaz rune, an arrow up.</summary>
        private void IllEitr()
        {
            TutBars(TutGlyphLeftX, 70f, true);
            Vector2 c = Pv(PillarCx, 480f);
            for (int i = 0; i < 6; i++)
            {
                // Six discs shrink in radius from 104 to 29 units in steps of 15, and their colour
                // runs from orange toward pale gold (i/5 goes from 0 to 1).
                float d = (104f - i * (15f)) * _is;
                TutDisc(new Rect(c.x - d, c.y - d, d * 2f, d * 2f),
                    Color.Lerp(new Color(0.95f, 0.45f, 0.13f), new Color(1f, 0.85f, 0.4f), i / (5f)));
            }
            TutRing(new Rect(c.x - 110f * _is, c.y - 110f * _is, 220f * _is, 220f * _is), new Color(1f, 0.67f, 0.27f));
            int ken = CardIndexOf(MagiaRuneId.Kenaz);
            if (ken >= 0)
            {
                // The Kenaz icon is drawn over the orb only if a card for it exists.
                DrawIcon(Rr(250f, TutPentD, 100f, 100f), ken, Cards[ken]);
            }
            TutArrow(Pv(PillarCx, 366f), Pv(PillarCx, 256f), Mathf.Max(3f, 4f * _is), 18f * _is, TutEitr);
        }

        /// <summary>Select a Rune.</summary>
        private void IllSelect()
        {
            TutKeycap(60f, 70f, 220f, 84f, "lewy Alt", PillarRuneGap);
            TutText(280f, 70f, 50f, 84f, "+", 40f, TutCream, TextAnchor.MiddleCenter, true);
            TutMouse(380f, 74f, 'W');
            TutText(PillarCx, 168f, 290f, PillarRuneGap, "kręć kółkiem", 22f, TutCream, TextAnchor.MiddleCenter);

            string mode;
            List<MagiaKeyBar.Hint> hints = MagiaKeyBar.Build(MagiaRuneId.Tiwaz, MagiaKeyBar.Ctx.None,
                MagiaRuneId.Tiwaz, false, out mode, -1, 0, false);
            int nh = hints != null ? hints.Count : 0;
            // The box grows by 46 units per hint on top of a 70-unit base, so the title and every
            // hint line fit.
            float bh = 70f + nh * (46f);
            TutRound(Rr(24f, 230f, 552f, bh), TutDeep, 14f * _is);
            TutRoundLine(Rr(24f, 230f, 552f, bh), TutEdge, 2f, 14f * _is);
            TutText(40f, 238f, 520f, 40f, mode ?? "", 24f, TutGold, TextAnchor.MiddleLeft, true);
            for (int i = 0; i < nh; i++)
            {
                float hy = 286f + (i) * (46f);
                TutText(44f, hy, 270f, 44f, hints[i].Key, 19f, TutGold, TextAnchor.MiddleLeft, true);
                TutText(PillarTexW, hy, 250f, 44f, hints[i].Text, 19f, TutCream, TextAnchor.MiddleLeft);
            }

            // The closing row is placed below the box, whatever the box's height turns out to be.
            float ry = 230f + bh + PillarRuneGap;
            TutIcon(MagiaRuneId.Tiwaz, 60f, ry, 110f);
            TutText(TutWallY, ry, 380f, 110f, "albo przytrzymaj lewy Alt i narysuj znak runy lewym przyciskiem",
                22f, TutCream, TextAnchor.MiddleLeft);
        }

        /// <summary>Cast: click, hold and release for a stronger cast, right button to cancel.</summary>
        private void IllCast()
        {
            TutMouse(50f, 70f, 'L');
            TutText(160f, 66f, TutWallHeadY, 112f, "klik: główne działanie runy", 24f, TutCream, TextAnchor.MiddleLeft);
            TutMouse(50f, 260f, 'L');
            TutText(160f, 256f, 260f, 112f, "przytrzymaj i puść: mocniejszy rzut", 24f, TutCream, TextAnchor.MiddleLeft);
            for (int i = 0; i < 3; i++)
            {
                // Three rings with radii 28, 52 and 76 units are centred on (500, 312), and each
                // outer ring is fainter, with alpha 0.85, 0.6 and 0.35.
                float d = (28f) + i * (24f);
                TutRing(Rr(500f - d, 312f - d, d * 2f, d * 2f), new Color(1f, 0.67f, 0.27f, 0.85f - i * 0.25f));
            }
            // A 28-unit disc at (486, 298) shares the rings' centre of (500, 312).
            TutDisc(Rr(486f, 298f, 28f, 28f), new Color(1f, 0.85f, 0.4f));
            TutMouse(50f, TutGlyphRightX, 'R');
            TutText(160f, 446f, TutWallHeadY, 112f, "prawy: przerwij ładowanie", 24f, TutCream, TextAnchor.MiddleLeft);
        }

        /// <summary>Magic circles.</summary>
        private void IllCircles()
        {
            Rect c = Rr(PillarRuneGap, 70f, 540f, TutWallY);
            // A translucent green disc fills the ellipse, and rings of the same green outline it.
            TutDisc(c, new Color(0.27f, 0.75f, 0.43f, 0.16f));
            TutRing(c, new Color(0.59f, 1f, 0.63f, TutPentScale));
            TutRing(Rr(44f, 80f, 512f, 170f), new Color(0.59f, 1f, 0.63f, 0.35f));
            int lj = CardIndexOf(MagiaRuneId.Berkano);
            if (lj >= 0)
            {
                // The Berkano icon sits inside the circle only if a card for it exists.
                DrawIcon(Rr(262f, 118f, 76f, 76f), lj, Cards[lj]);
            }
            TutDisc(Rr(130f, 118f, PillarRuneGap, PillarRuneGap), new Color(0.03f, 0.03f, 0.03f));
            TutRound(Rr(122f, 146f, 46f, 70f), new Color(0.04f, 0.04f, 0.04f), 12f * _is);
            TutKeycap(40f, 350f, 88f, 88f, "E", 44f);
            TutText(140f, 346f, 260f, 96f, "w trakcie ładowania: postaw krąg", 21f, TutCream, TextAnchor.MiddleLeft);
            TutMouse(TutPentD, 346f, 'W');
            TutText(512f, 346f, 90f, 96f, "wielkość", BookTextPad, TutCream, TextAnchor.MiddleLeft);
            TutKeycap(40f, 500f, 88f, 88f, "E", 44f);
            TutText(140f, 496f, 260f, 96f, "na znaku kręgu: dolej eitr", 21f, TutCream, TextAnchor.MiddleLeft);
            TutMouse(TutPentD, 492f, 'R');
            TutText(512f, 492f, 90f, 104f, "1,5 s: złam krąg", BookTextPad, TutCream, TextAnchor.MiddleLeft);
        }
    }
}
