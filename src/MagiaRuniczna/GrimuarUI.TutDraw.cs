/*
 * Drawing helpers and four illustrations for the grimoire tutorial, all laid out in a fixed design
 * space 600 units wide. DrawTutIllustration fills the area and sets the shared scale _is and
 * offsets _ix/_iy, then dispatches on TutKind. The helpers read _is for font sizes, radii and line
 * widths, so they give correct sizes only after that call has set the scale for the current area.
 * Many sizes have a floor (fonts at 12, lines at 1.5–3) so small illustrations stay legible.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Grimuar: tutorial text, keycaps, mouse, icons and the four illustrations (eitr, select,
    // cast, circles). These members come from GrimuarUI.7.cs, which stays out of the build: its
    // other members are built from GrimuarUI.Tutorial.cs, and this is the one copy of these here.
    public partial class GrimuarUI
    {
        /// <summary>
        /// Every call reconfigures the one shared _tutLabel style, so each call must set size,
        /// style, alignment and colour, or it would inherit the previous call's values. The font
        /// never drops below 12.
        /// </summary>
        void TutText(float x, float y, float w, float h, string t, float size, Color c,
            TextAnchor a, bool bold = false)
        {
            var s = _tutLabel;
            s.fontSize = Mathf.Max(12, Mathf.RoundToInt(size * _is));
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            s.alignment = a;
            s.normal.textColor = c;
            GUI.Label(Rr(x, y, w, h), t, s);
        }

        // Klawisz: cien, wypukla plytka, obrys, napis
        void TutKeycap(float x, float y, float w, float h, string label, float fs)
        {
            // Layers from back to front: a shadow offset by (4, 7), the body, the silver outline,
            // then an inset top face. The top face ends 22 units short so a lip shows below, and
            // the label is raised 4 units to sit on that face.
            TutRound(Rr(x + 4f, y + 7f, w, h), TutShadow, 14f * _is);
            TutRound(Rr(x, y, w, h), TutKeyFill, 14f * _is);
            TutRoundLine(Rr(x, y, w, h), TutSilver, Mathf.Max(2f, 3f * _is), 14f * _is);
            TutRound(Rr(x + 7f, y + 6f, w - 14f, h - 22f), TutKeyTop, 10f * _is);
            TutText(x, y - 4f, w, h - 8f, label, fs, TutCream, TextAnchor.MiddleCenter, true);
        }

        // Mysz: podswietlony zlotem lewy albo prawy przycisk albo kolko ze strzalkami
        void TutMouse(float x, float y, char which)
        {
            // The mouse body uses the same shadow, body and outline order as the keycap. Any
            // character other than 'L', 'R' or 'W' draws a plain mouse.
            TutRound(Rr(x + 4f, y + 7f, PillarRuneSize, 104f), TutShadow, 34f * _is);
            TutRound(Rr(x, y, PillarRuneSize, 104f), TutKeyFill, 34f * _is);
            TutRoundLine(Rr(x, y, PillarRuneSize, 104f), TutSilver, Mathf.Max(2f, 3f * _is), 34f * _is);
            // The horizontal line at y + 43.68 separates the buttons from the body, and the
            // vertical line at x + 36 splits left from right. The gold highlights below fill those
            // halves.
            TutLine(Pv(x + 4f, y + 43.68f), Pv(x + 68f, y + 43.68f), Mathf.Max(1.5f, 2f * _is), TutSilver);
            TutLine(Pv(x + 36f, y + 4f), Pv(x + 36f, y + 43.68f), Mathf.Max(1.5f, 2f * _is), TutSilver);
            if (which == 'L')
            {
                GUI.DrawTexture(Rr(x + 8f, y + 14f, 26, 27.68f), Texture2D.whiteTexture,
                    ScaleMode.StretchToFill, true, 0f, TutGold, Vector4.zero, Vector4.zero);
            }
            if (which == 'R')
            {
                GUI.DrawTexture(Rr(x + 36f + 3f, y + 14f, 25, 27.68f), Texture2D.whiteTexture,
                    ScaleMode.StretchToFill, true, 0f, TutGold, Vector4.zero, Vector4.zero);
            }
            if (which == 'W')
            {
                // For the wheel, a gold bar sits on the divider and two arrows point up above the
                // mouse and down below the button line.
                TutRound(Rr(x + 36f - 6f, y + 12f, 12f, 31.2f), TutGold, 5f * _is);
                TutArrow(Pv(x + 36f, y - 4f), Pv(x + 36f, y - 22f), Mathf.Max(2f, 3f * _is), 10f * _is, TutGold);
                TutArrow(Pv(x + 36f, y + 43.68f + 6f), Pv(x + 36f, y + 43.68f + 24f), Mathf.Max(2f, 3f * _is), 10f * _is, TutGold);
            }
        }

        /// <summary>
        /// When CardIndexOf gives a negative index, only the slot background and frame are drawn,
        /// with no rune icon.
        /// </summary>
        void TutIcon(MagiaRuneId id, float x, float y, float size)
        {
            int idx = CardIndexOf(id);
            Rect box = Rr(x, y, size, size);
            GUI.DrawTexture(box, _slotBg);
            if (idx >= 0)
                DrawIcon(box, idx, Cards[idx]);
            TutRoundLine(box, TutMute, Mathf.Max(1.5f, 2f * _is), 4f);
        }

        /// <summary>
        /// Draws three bars 70 units apart: red, yellow, then eitr. Each fill is 292 times its
        /// fraction wide. When glowEitr is set, three rings are drawn around the eitr bar, each 4
        /// units further out. Alpha falls as 0.22/g + 0.06, giving 0.28, 0.17 and about 0.13, so
        /// the inner ring is strongest.
        /// </summary>
        void TutBars(float x, float y, bool glowEitr)
        {
            Color[] fills = { new Color(0.75f, 0.19f, 0.19f), new Color(0.87f, 0.77f, 0.27f), TutEitr };
            float[] part = { 0.82f, TutPentScale, 0.76f };
            for (int i = 0; i < 3; i++)
            {
                float yy = y + i * 70f;
                if (i == 2 && glowEitr)
                {
                    for (int g = 3; g >= 1; g--)
                    {
                        TutRoundLine(Rr(x - g * 4f, yy - g * 4f, PillarCx + g * 8f, 36f + g * 8f),
                            new Color(TutEitr.r, TutEitr.g, TutEitr.b, 0.22f / g + 0.06f), 2f, 12f + g * 4f);
                    }
                }
                TutRound(Rr(x, yy, PillarCx, 36f), new Color(0.07f, 0.075f, 0.085f), 10f * _is);
                TutRound(Rr(x + 4f, yy + 4f, 292f * part[i], 28f), fills[i], 8f * _is);
                TutRoundLine(Rr(x, yy, PillarCx, 36f), new Color(0.36f, 0.39f, 0.44f), 2f, 10f * _is);
            }
        }

        /// <summary>
        /// Unhandled kinds fall through to the default and draw IllEnchant.
        /// </summary>
        void DrawTutIllustration(TutKind kind, Rect area)
        {
            GUI.DrawTexture(area, s_tutIllGrad);
            DrawBorder(area, 2f, s_tutGoldDim);
            // The smaller ratio keeps the aspect ratio. Example: if a 900-wide area gives the
            // smaller ratio 1.5, then _ix = area.x and the spare height is split evenly above and
            // below by _iy.
            _is = Mathf.Min(area.width / 600f, area.height / IllH);
            _ix = area.x + (area.width - 600f * _is) * 0.5f;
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
                default: IllEnchant(); break;
            }
        }

        /// <summary>
        /// The bars start at y 70, so the eitr bar spans y 210–246. The arrow runs from the rune up
        /// to y 256, just under it.
        /// </summary>
        void IllEitr()
        {
            TutBars(TutGlyphLeftX, 70f, true);
            Vector2 rune = Pv(PillarCx, 480f);
            for (int i = 0; i < 6; i++)
            {
                // Six discs shrink by 15 from radius 104 to 29, and their colour moves from orange
                // to pale gold by i/5. The ring at radius 110 sits just outside the largest disc.
                float d = (104f - i * 15f) * _is;
                TutDisc(new Rect(rune.x - d, rune.y - d, d * 2f, d * 2f), Color.Lerp(new Color(0.95f, 0.45f, 0.13f), new Color(1f, 0.85f, 0.4f), i / 5f));
            }
            TutRing(new Rect(rune.x - 110f * _is, rune.y - 110f * _is, 220f * _is, 220f * _is), new Color(1f, 0.67f, 0.27f));
            int idx = CardIndexOf(MagiaRuneId.Kenaz);
            if (idx >= 0) DrawIcon(Rr(250f, TutPentD, 100f, 100f), idx, Cards[idx]);
            TutArrow(Pv(PillarCx, 366f), Pv(PillarCx, 256f), Mathf.Max(3f, 4f * _is), 18f * _is, TutEitr);
        }

        void IllSelect()
        {
            TutKeycap(60f, 70f, 220f, 84f, "lewy Alt", PillarRuneGap);
            TutText(280f, 70f, 50f, 84f, "+", 40f, TutCream, TextAnchor.MiddleCenter, true);
            TutMouse(380f, 74f, 'W');
            TutText(PillarCx, 168f, 290f, PillarRuneGap, "kręć kółkiem", 22f, TutCream, TextAnchor.MiddleCenter);
            // The bar's header text comes back through the out parameter and is drawn as the panel
            // title; a null header draws as empty text.
            string _;
            var hints = MagiaKeyBar.Build(MagiaRuneId.Tiwaz, MagiaKeyBar.Ctx.None, MagiaRuneId.Tiwaz, false, out _, -1, 0, false);
            int n = hints != null ? hints.Count : 0;
            // A null hint list counts as zero rows. The panel is 70 units of header and margin
            // plus 46 per row. Example: 3 hints give a height of 208, rows at 286, 332 and 378,
            // and a panel ending at 438.
            float hy = 70f + n * 46f;
            TutRound(Rr(24f, 230f, 552f, hy), TutDeep, 14f * _is);
            TutRoundLine(Rr(24f, 230f, 552f, hy), TutEdge, 2f, 14f * _is);
            TutText(40f, 238f, 520f, 40f, _ ?? "", 24f, TutGold, TextAnchor.MiddleLeft, true); // nagłówek paska
            for (int i = 0; i < n; i++)
            {
                float ry = 286f + i * 46f;
                TutText(44f, ry, 270f, 44f, hints[i].Key, 19f, TutGold, TextAnchor.MiddleLeft, true);      // klawisz
                TutText(PillarTexW, ry, 250f, 44f, hints[i].Text, 19f, TutCream, TextAnchor.MiddleLeft);   // opis
            }
            // The Tiwaz icon and the drawing hint sit below the panel, so they move down as the
            // hint count grows.
            float yy = 230f + hy + PillarRuneGap;
            TutIcon(MagiaRuneId.Tiwaz, 60f, yy, 110f);
            TutText(TutWallY, yy, 380f, 110f, "albo przytrzymaj lewy Alt i narysuj znak runy lewym przyciskiem", 22f, TutCream, TextAnchor.MiddleLeft);
        }

        void IllCast()
        {
            TutMouse(50f, 70f, 'L');
            TutText(160f, 66f, TutWallHeadY, 112f, "klik: główne działanie runy", 24f, TutCream, TextAnchor.MiddleLeft);
            TutMouse(50f, 260f, 'L');
            TutText(160f, 256f, 260f, 112f, "przytrzymaj i puść: mocniejszy rzut", 24f, TutCream, TextAnchor.MiddleLeft);
            for (int i = 0; i < 3; i++)
            {
                // Three rings around (500, 312) with radii 28, 52 and 76 and alpha 0.85, 0.6 and
                // 0.35 fade outward. The disc drawn next fills the centre with radius 14.
                float d = 28f + i * 24f;
                TutRing(Rr(500f - d, 312f - d, d * 2f, d * 2f), new Color(1f, 0.67f, 0.27f, 0.85f - i * 0.25f));
            }
            TutDisc(Rr(486f, 298f, 28f, 28f), new Color(1f, 0.85f, 0.4f));
            TutMouse(50f, TutGlyphRightX, 'R');
            TutText(160f, 446f, TutWallHeadY, 112f, "prawy: przerwij ładowanie", 24f, TutCream, TextAnchor.MiddleLeft);
        }

        void IllCircles()
        {
            // One rect gets both the faint green fill and the brighter ring. A second, smaller
            // ring at 0.35 alpha is drawn inside it.
            Rect krag = Rr(PillarRuneGap, 70f, 540f, TutWallY);
            TutDisc(krag, new Color(0.27f, 0.75f, 0.43f, 0.16f));
            TutRing(krag, new Color(0.59f, 1f, 0.63f, TutPentScale));
            TutRing(Rr(44f, 80f, 512f, 170f), new Color(0.59f, 1f, 0.63f, 0.35f));
            int idxk = CardIndexOf(MagiaRuneId.Berkano);
            if (idxk >= 0) DrawIcon(Rr(262f, 118f, 76f, 76f), idxk, Cards[idxk]);
            TutDisc(Rr(130f, 118f, PillarRuneGap, PillarRuneGap), new Color(0.03f, 0.03f, 0.03f));
            TutRound(Rr(122f, 146f, 46f, 70f), new Color(0.04f, 0.04f, 0.04f), 12f * _is);
            // Two rows: E while charging with the wheel, then E on the sign with the right button,
            // each with its caption.
            TutKeycap(40f, 350f, 88f, 88f, "E", 44f);
            TutText(140f, 346f, 260f, 96f, "w trakcie ładowania: postaw krąg", 21f, TutCream, TextAnchor.MiddleLeft);
            TutMouse(TutPentD, 346f, 'W');
            TutText(512f, 346f, 90f, 96f, "wielkość", 20f, TutCream, TextAnchor.MiddleLeft);
            TutKeycap(40f, 500f, 88f, 88f, "E", 44f);
            TutText(140f, 496f, 260f, 96f, "na znaku kręgu: dolej eitr", 21f, TutCream, TextAnchor.MiddleLeft);
            TutMouse(TutPentD, 492f, 'R');
            TutText(512f, 492f, 90f, 104f, "1,5 s: złam krąg", 20f, TutCream, TextAnchor.MiddleLeft);
        }
    }
}
