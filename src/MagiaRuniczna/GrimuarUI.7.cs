/*
 * Draws the pages of an in-game rune tutorial and builds their content, using code-drawn shapes,
 * keycaps, mouse diagrams and item icons instead of fixed images. DrawTutIllustration fits a
 * 600-wide design box into the given area and sets the shared _is, _ix and _iy fields. It then
 * dispatches to one Ill method per page kind, and those methods build everything from the Tut
 * helpers. TutorialPages assembles the page list, with texts partly computed from game values such
 * as the Kenaz shot cost and configured ship keys. TutLayout, TutStep, TutParagraphs and TutFlip
 * handle the page frame, the paging and the splitting of body text.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Grimuar: strony samouczka i ich ilustracje rysowane kodem, bez grafik bazowych.
    public partial class GrimuarUI
    {
        void TutText(float x, float y, float w, float h, string t, float size, Color c,
            TextAnchor a, bool bold = false)
        {
            // _tutLabel is one shared GUIStyle, so each call overwrites its size, style, alignment
            // and colour. Any field set here or in TutTextFit carries over to the next label drawn
            // with it.
            var s = _tutLabel;
            // The font scales with the illustration but never drops below 12 px: size 22 at _is
            // 0.5 gives 11, which is raised to 12.
            s.fontSize = Mathf.Max(12, Mathf.RoundToInt(size * _is));
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            s.alignment = a;
            s.normal.textColor = c;
            GUI.Label(Rr(x, y, w, h), t, s);
        }

        // Klawisz: cien, wypukla plytka, obrys, napis
        void TutKeycap(float x, float y, float w, float h, string label, float fs)
        {
            // Layers are painted back to front: a shadow offset by (4,7), the plate, a silver
            // outline, then a smaller lighter top inset 7 px and shortened by 22 px. The label is
            // lifted 4 px so it sits on that top face.
            TutRound(Rr(x + 4f, y + 7f, w, h), TutShadow, 14f * _is);
            TutRound(Rr(x, y, w, h), TutKeyFill, 14f * _is);
            TutRoundLine(Rr(x, y, w, h), TutSilver, Mathf.Max(2f, 3f * _is), 14f * _is);
            TutRound(Rr(x + 7f, y + 6f, w - 14f, h - 22f), TutKeyTop, 10f * _is);
            TutText(x, y - 4f, w, h - 8f, label, fs, TutCream, TextAnchor.MiddleCenter, true);
        }

        // Mysz: podswietlony zlotem lewy albo prawy przycisk albo kolko ze strzalkami
        void TutMouse(float x, float y, char which)
        {
            TutRound(Rr(x + 4f, y + 7f, PillarRuneSize, 104f), TutShadow, 34f * _is);
            TutRound(Rr(x, y, PillarRuneSize, 104f), TutKeyFill, 34f * _is);
            TutRoundLine(Rr(x, y, PillarRuneSize, 104f), TutSilver, Mathf.Max(2f, 3f * _is), 34f * _is);
            // Two silver lines split the body into buttons: a horizontal seam at 43.68 and a
            // vertical one at x+36 running from the top down to that seam.
            TutLine(Pv(x + 4f, y + 43.68f), Pv(x + 68f, y + 43.68f), Mathf.Max(1.5f, 2f * _is), TutSilver);
            TutLine(Pv(x + 36f, y + 4f), Pv(x + 36f, y + 43.68f), Mathf.Max(1.5f, 2f * _is), TutSilver);
            // which selects the highlight: 'L' fills the left button, 'R' the right one and 'W'
            // draws the wheel with arrows above and below the body. Any other char leaves the bare
            // mouse outline.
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
                TutRound(Rr(x + 36f - 6f, y + 12f, 12f, 31.2f), TutGold, 5f * _is);
                TutArrow(Pv(x + 36f, y - 4f), Pv(x + 36f, y - 22f), Mathf.Max(2f, 3f * _is), 10f * _is, TutGold);
                TutArrow(Pv(x + 36f, y + 43.68f + 6f), Pv(x + 36f, y + 43.68f + 24f), Mathf.Max(2f, 3f * _is), 10f * _is, TutGold);
            }
        }

        void TutIcon(MagiaRuneId id, float x, float y, float size)
        {
            // A rune with no card (idx < 0) still gets its slot background and outline, so the
            // layout of the page stays the same.
            int idx = CardIndexOf(id);
            Rect box = Rr(x, y, size, size);
            GUI.DrawTexture(box, _slotBg);
            if (idx >= 0)
                DrawIcon(box, idx, Cards[idx]);
            // The corner radius 4 is not multiplied by _is, unlike the line width.
            TutRoundLine(box, TutMute, Mathf.Max(1.5f, 2f * _is), 4f);
        }

        void TutBars(float x, float y, bool glowEitr)
        {
            // Bars are health, stamina and eitr in that order. Only index 2, the eitr bar, can
            // glow.
            Color[] fills = { new Color(0.75f, 0.19f, 0.19f), new Color(0.87f, 0.77f, 0.27f), TutEitr };
            float[] part = { 0.82f, TutPentScale, 0.76f };
            for (int i = 0; i < 3; i++)
            {
                float yy = y + i * 70f;
                if (i == 2 && glowEitr)
                {
                    // Three rings are drawn from the outermost inward, each 4 px further out per
                    // step. Alpha is 0.22/g + 0.06: about 0.13 for g=3 and 0.28 for g=1, so the
                    // glow fades outward.
                    for (int g = 3; g >= 1; g--)
                    {
                        TutRoundLine(Rr(x - g * 4f, yy - g * 4f, PillarCx + g * 8f, 36f + g * 8f),
                            new Color(TutEitr.r, TutEitr.g, TutEitr.b, 0.22f / g + 0.06f), 2f, 12f + g * 4f);
                    }
                }
                TutRound(Rr(x, yy, PillarCx, 36f), new Color(0.07f, 0.075f, 0.085f), 10f * _is);
                // The fill sits 4 px inside the trough and its width is 292 times the fraction in
                // part, for example 0.82 * 292 ≈ 239 for the first bar.
                TutRound(Rr(x + 4f, yy + 4f, 292f * part[i], 28f), fills[i], 8f * _is);
                TutRoundLine(Rr(x, yy, PillarCx, 36f), new Color(0.36f, 0.39f, 0.44f), 2f, 10f * _is);
            }
        }

        void DrawTutIllustration(TutKind kind, Rect area)
        {
            GUI.DrawTexture(area, s_tutIllGrad);
            DrawBorder(area, 2f, s_tutGoldDim);
            // _is fits the 600 x IllH design box into the area without distortion. The smaller
            // ratio wins, and _ix and _iy centre the leftover space. For a 900-wide area whose
            // height limits _is to 1, the box is 600 wide and _ix = area.x + 150.
            _is = Mathf.Min(area.width / 600f, area.height / IllH);
            _ix = area.x + (area.width - 600f * _is) * 0.5f;
            _iy = area.y + (area.height - IllH * _is) * 0.5f;
            // These fields must be set before the switch, because every Ill method and Tut helper
            // reads _is, _ix and _iy for sizes and positions.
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
                // The default branch also covers TutKind.Enchant, which has no case of its own.
                default: IllEnchant(); break;
            }
        }

        void IllEitr()
        {
            TutBars(TutGlyphLeftX, 70f, true);
            Vector2 rune = Pv(PillarCx, 480f);
            // Six discs shrink from radius 104 to 29 (step 15, scaled by _is) and shift from
            // orange to pale yellow. Drawing the largest first leaves the brightest core on top.
            for (int i = 0; i < 6; i++)
            {
                float d = (104f - i * 15f) * _is;
                TutDisc(new Rect(rune.x - d, rune.y - d, d * 2f, d * 2f), Color.Lerp(new Color(0.95f, 0.45f, 0.13f), new Color(1f, 0.85f, 0.4f), i / 5f));
            }
            TutRing(new Rect(rune.x - 110f * _is, rune.y - 110f * _is, 220f * _is, 220f * _is), new Color(1f, 0.67f, 0.27f));
            int idx = CardIndexOf(MagiaRuneId.Kenaz);
            if (idx >= 0) DrawIcon(Rr(250f, TutPentD, 100f, 100f), idx, Cards[idx]);
            // The arrow runs upward from below the rune toward the bars, in the eitr colour.
            TutArrow(Pv(PillarCx, 366f), Pv(PillarCx, 256f), Mathf.Max(3f, 4f * _is), 18f * _is, TutEitr);
        }

        void IllSelect()
        {
            TutKeycap(60f, 70f, 220f, 84f, "lewy Alt", PillarRuneGap);
            TutText(280f, 70f, 50f, 84f, "+", 40f, TutCream, TextAnchor.MiddleCenter, true);
            TutMouse(380f, 74f, 'W');
            TutText(PillarCx, 168f, 290f, PillarRuneGap, "kręć kółkiem", 22f, TutCream, TextAnchor.MiddleCenter);
            // The out parameter receives the header text for the hint bar. A null header is drawn
            // as an empty string further down.
            string _;
            var hints = MagiaKeyBar.Build(MagiaRuneId.Tiwaz, MagiaKeyBar.Ctx.None, MagiaRuneId.Tiwaz, false, out _, -1, 0, false);
            // With a null hint list, n is 0 and only the empty header box is drawn.
            int n = hints != null ? hints.Count : 0;
            // The box height grows by 46 per hint row. With 3 hints hy = 208, the rows sit at 286,
            // 332 and 378, and the footer line starts at 230 + 208 + PillarRuneGap.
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
            // Three concentric rings of radius 28, 52 and 76 around (500,312) fade in alpha from
            // 0.85 to 0.35, with a solid 28-px disc at their centre.
            for (int i = 0; i < 3; i++)
            {
                float d = 28f + i * 24f;
                TutRing(Rr(500f - d, 312f - d, d * 2f, d * 2f), new Color(1f, 0.67f, 0.27f, 0.85f - i * 0.25f));
            }
            TutDisc(Rr(486f, 298f, 28f, 28f), new Color(1f, 0.85f, 0.4f));
            TutMouse(50f, TutGlyphRightX, 'R');
            TutText(160f, 446f, TutWallHeadY, 112f, "prawy: przerwij ładowanie", 24f, TutCream, TextAnchor.MiddleLeft);
        }

        void IllCircles()
        {
            // A large translucent green disc with a brighter outline, plus a smaller inner ring,
            // forms the circle that the Berkano icon sits inside.
            Rect krag = Rr(PillarRuneGap, 70f, 540f, TutWallY);
            TutDisc(krag, new Color(0.27f, 0.75f, 0.43f, 0.16f));
            TutRing(krag, new Color(0.59f, 1f, 0.63f, TutPentScale));
            TutRing(Rr(44f, 80f, 512f, 170f), new Color(0.59f, 1f, 0.63f, 0.35f));
            int idxk = CardIndexOf(MagiaRuneId.Berkano);
            if (idxk >= 0) DrawIcon(Rr(262f, 118f, 76f, 76f), idxk, Cards[idxk]);
            // The dark disc and rounded block beside the icon make a silhouette figure standing in
            // the circle.
            TutDisc(Rr(130f, 118f, PillarRuneGap, PillarRuneGap), new Color(0.03f, 0.03f, 0.03f));
            TutRound(Rr(122f, 146f, 46f, 70f), new Color(0.04f, 0.04f, 0.04f), 12f * _is);
            TutKeycap(40f, 350f, 88f, 88f, "E", 44f);
            TutText(140f, 346f, 260f, 96f, "w trakcie ładowania: postaw krąg", 21f, TutCream, TextAnchor.MiddleLeft);
            TutMouse(TutPentD, 346f, 'W');
            TutText(512f, 346f, 90f, 96f, "wielkość", 20f, TutCream, TextAnchor.MiddleLeft);
            TutKeycap(40f, 500f, 88f, 88f, "E", 44f);
            TutText(140f, 496f, 260f, 96f, "na znaku kręgu: dolej eitr", 21f, TutCream, TextAnchor.MiddleLeft);
            TutMouse(TutPentD, 492f, 'R');
            TutText(512f, 492f, 90f, 104f, "1,5 s: złam krąg", 20f, TutCream, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Returns unscaled design-space coordinates without touching _is, so it is static.
        /// IllPillar passes the results through Rr before drawing.
        /// </summary>
        internal static void PillarGeom(out Rect pillar, out Vector2 runeCenter, out float runeSize)
        {
            // slup stoi podstawa w punkcie (PillarCx, PillarGy), przeskalowany o PillarScale
            float s = PillarScale;
            // The rect is placed so that the texture point (PillarGroundX, PillarGroundY), scaled
            // by s, lands on (PillarCx, PillarGy).
            pillar = new Rect(PillarCx - PillarGroundX * s, PillarGy - PillarGroundY * s, PillarTexW * s, 600f * s);
            // runa wisi NAD szczytem slupa: dol znaku = czubek - gap, srodek runy = dol - size/2
            float topX = pillar.x + PillarTopX * s;
            float topY = pillar.y + PillarTopY * s;
            runeSize = PillarRuneSize;
            runeCenter = new Vector2(topX, topY - PillarRuneGap - runeSize * 0.5f);
        }

        void IllPillar()
        {
            // Both textures are cached in static fields and loaded on first use. If a load returns
            // null, the field stays null and the load is tried again on the next call.
            // HideAndDontSave keeps the cached texture from being unloaded with the scene or
            // saved.
            if (s_tutPillar == null)
            {
                s_tutPillar = MagiaPillar.LoadTexture("MagiaRuniczna.Slup.tutorial.png", false);
                if (s_tutPillar != null)
                    s_tutPillar.hideFlags = HideFlags.HideAndDontSave;
            }
            if (s_tutRune == null)
                s_tutRune = MagiaItemBadge.GlyphTexture(8, 256, 0.8f);
            Rect pillar; Vector2 rCenter; float rSize;
            PillarGeom(out pillar, out rCenter, out rSize);
            Rect wiazka = Rr(TutGlyphLeftX, 564f, PillarCx, 52f);
            TutDisc(wiazka, new Color(1f, 0.55f, 0.2f, 0.10f));
            TutRing(wiazka, new Color(1f, 0.67f, 0.31f, 0.8f));
            if (s_tutPillar != null)
                GUI.DrawTexture(Rr(pillar.x, pillar.y, pillar.width, pillar.height), s_tutPillar);
            // Runa nad slupem: dwa kregi zarzenia i glif
            TutDisc(Rr(rCenter.x - rSize * TutWallScale, rCenter.y - rSize * TutWallScale, rSize * 1.6f, rSize * 1.6f), new Color(1f, 0.27f, 0.2f, 0.16f));
            TutDisc(Rr(rCenter.x - rSize * 0.55f, rCenter.y - rSize * 0.55f, rSize * 1.1f, rSize * 1.1f), new Color(1f, 0.27f, 0.2f, 0.16f));
            if (s_tutRune != null)
                GUI.DrawTexture(Rr(rCenter.x - rSize * 0.5f, rCenter.y - rSize * 0.5f, rSize, rSize), s_tutRune);
            TutKeycap(26f, 638f, 70f, 50f, "E", PillarRuneGap);
            TutTextFit(106f, 638f, 190f, 50f, "krótko: panel run", 21f, TutCream, TextAnchor.MiddleLeft);
            TutKeycap(312f, 638f, 70f, 50f, "E", PillarRuneGap);
            TutTextFit(392f, 638f, 204f, 50f, "przytrzymaj: dolej eitr", 21f, TutCream, TextAnchor.MiddleLeft);
        }

        void IllBind()
        {
            TutIcon(MagiaRuneId.Dagaz, 70f, 70f, 120f);
            TutText(TutWallY, 70f, 70f, 120f, "+", 50f, TutCream, TextAnchor.MiddleCenter, true);
            TutIcon(MagiaRuneId.Light, 260f, 70f, 120f);
            TutArrow(Pv(420f, 130f), Pv(490f, 130f), Mathf.Max(3f, 4f * _is), 16f * _is, TutGold);
            Rect slot = Rr(180f, 230f, 240f, 240f);
            GUI.DrawTexture(slot, _slotBg);
            DrawBorder(slot, Mathf.Max(2f, 3f * _is), s_tutGoldDim);
            // The slot image is inset 10 px (scaled) on the left and top. Its width and height
            // shrink by BookTextPad scaled, and ScaleToFit keeps the glyph's aspect ratio.
            Texture2D g = MagiaBindrune.GlyphTexture(26);
            if (g != null)
                GUI.DrawTexture(new Rect(slot.x + 10f * _is, slot.y + 10f * _is, slot.width - BookTextPad * _is, slot.height - BookTextPad * _is), g, ScaleMode.ScaleToFit);
            TutKeycap(60f, 540f, TutWallY, 76f, "lewy Alt", 26f);
            TutText(250f, 540f, 40f, 76f, "+", 34f, TutCream, TextAnchor.MiddleCenter, true);
            TutMouse(PillarCx, 532f, 'L');
            TutText(384f, 532f, 210f, 100f, "narysuj znak", 22f, TutCream, TextAnchor.MiddleLeft);
        }

        void IllShip()
        {
            var rows = ShipTutorialRows();
            // The row spacing shrinks so that all rows fit in about 620 units, capped at 70. Ten
            // rows give a gap of 62 and keycaps 50 tall. Max(1, …) avoids dividing by zero, and an
            // empty list draws nothing.
            float top = 40f; float gap = Mathf.Min(70f, 620f / Mathf.Max(1, rows.Count));
            for (int i = 0; i < rows.Count; i++)
            {
                float ry = top + i * gap;
                TutKeycap(20f, ry, 200f, gap - 12f, rows[i].Key, 26f);
                TutTextFit(236f, ry, 354f, gap - 12f, rows[i].Text, 21f, TutCream, TextAnchor.MiddleLeft);
            }
        }

        static Sprite TutVanillaIcon(string prefab)
        {
            // Each step of the lookup can be missing, such as the database before the game has
            // loaded or an unknown prefab name. Any gap returns null, and callers then leave the
            // slot empty.
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            GameObject go = db.GetItemPrefab(prefab);
            if (go == null) return null;
            ItemDrop item = go.GetComponent<ItemDrop>();   // ikona przedmiotu z prefabu gry
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_icons : null;
            // Only the first icon of the item is used.
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        void TutSlot(float x, float y, float size, Sprite icon)
        {
            Rect r = Rr(x, y, size, size);
            GUI.DrawTexture(r, _slotBg);
            DrawBorder(r, Mathf.Max(2f, 3f * _is), _silverDim);
            // Without a sprite or texture, the slot still shows its background and border.
            if (icon == null || icon.texture == null)
                return;
            // The icon is inset by 8 % of the slot size on every side: 13.6 units for a 170 slot,
            // then scaled by _is.
            float inset = size * 0.08f;
            GUI.DrawTexture(new Rect(r.x + inset * _is, r.y + inset * _is, r.width - 2f * inset * _is, r.height - 2f * inset * _is),
                icon.texture, ScaleMode.ScaleToFit, true);
        }

        void IllEnchant()
        {
            // S6: na ilustracji amulet, kilof i laska z plakietka runy.
            if (s_tutAmulet == null)
            {
                Texture2D badged = MagiaRuneStationPanel.AmuletIcon();
                if (badged != null) s_tutAmulet = MagiaItemBadge.BadgedCopy(badged, 5);
            }
            if (s_tutPick == null)
            {
                Sprite pick = TutVanillaIcon("PickaxeBronze");
                if (pick != null) s_tutPick = MagiaItemBadge.WithBadge(pick, 5);
            }
            if (s_tutStaff == null)
            {
                Sprite st = TutVanillaIcon("StaffFireball");
                if (st != null) s_tutStaff = MagiaItemBadge.WithBadge(st, 8);
            }
            if (s_tutAmulet != null)
                GUI.DrawTexture(Rr(26f, 78f, PillarCx, PillarCx), s_tutAmulet, ScaleMode.ScaleToFit);
            TutSlot(366f, 78f, 170f, s_tutPick);
            TutSlot(366f, 318f, 170f, s_tutStaff);
            TutKeycap(46f, 518f, 70f, 60f, "U", 34f);
            TutTextFit(128f, 518f, 468f, 60f, "włącz albo wyłącz noszony amulet", 22f, TutCream, TextAnchor.MiddleLeft);
        }

        // Tekst dopasowany do pola: font w dol, az sie zmiesci w szerokosci pola.
        void TutTextFit(float x, float y, float w, float h, string t, float size, Color c,
            TextAnchor a, bool bold = false)
        {
            var s = _tutLabel;
            float fs = size;
            // Wrapping is switched off while measuring so that CalcSize returns the width of one
            // line. It is switched back on before the final draw.
            s.wordWrap = false;
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            // The font shrinks 1 point at a time until the text fits w * _is. The loop stops at 12
            // without measuring it, so text that is still too wide is drawn at 12 and may
            // overflow.
            while (fs > 12f)
            {
                s.fontSize = Mathf.Max(12, Mathf.RoundToInt(fs * _is));
                if (s.CalcSize(new GUIContent(t)).x <= w * _is)
                    break;
                fs -= 1f;
            }
            s.wordWrap = true;
            // TutText recomputes fontSize from fs and sets style, alignment and colour itself, so
            // only fs is handed on from the loop.
            TutText(x, y, w, h, t, fs, c, a, bold);
        }

        // Koszt krotkiego i w pelni naladowanego rzutu Kenaz.
        internal static float TutKenazMin() { return RuneOfKenaz.RuneOfKenazPlugin.ShotCostFor(4, 0f); }
        /// <summary>
        /// Both costs use the same first argument 4. The second is 0 for a short shot and 1 for a
        /// fully charged one.
        /// </summary>
        internal static float TutKenazMax() { return RuneOfKenaz.RuneOfKenazPlugin.ShotCostFor(4, 1f); }

        internal static List<TutPage> TutorialPages()
        {
            float shotMin = TutKenazMin(), shotMax = TutKenazMax();
            // The count assumes a pool of 100 eitr: a short-shot cost of 12 gives floor(100/12) =
            // 8 shots. Costs of 0.01 or less show 0 instead of dividing by a near-zero value.
            int shots = shotMin > 0.01f ? Mathf.FloorToInt(100f / shotMin) : 0;   // ile krotkich rzutow ze 100 eitru
            string pillar = PillarText(MagiaRuneId.Kenaz, out _);
            string weapon = WeaponText(MagiaRuneId.Isaz);
            List<TutPage> p = new List<TutPage>();
            // The Book pool part of the sentence is omitted when MagiaEnergyLabels.BookEitrOff is
            // set.
            p.Add(new TutPage { Kind = TutKind.Eitr, Title = "Eitr", Body = "Każda runa kosztuje eitr – fioletowy pasek obok zdrowia. Eitr daje jedzenie z eitrem" + (MagiaEnergyLabels.BookEitrOff ? "" : " i pula Księgi (zakładka Eitr)") + ". Wraca sam z czasem.", Example = "Krótka kula ognia Kenaz kosztuje " + Num(shotMin) + " eitru, w pełni naładowana " + Num(shotMax) + ". Przy 100 eitru rzucisz " + shots + " krótkich kul pod rząd." });
            p.Add(new TutPage { Kind = TutKind.Select, Title = "Wybór runy", Body = "Weź Księgę Run do ręki. Przytrzymaj lewy Alt i kręć kółkiem – na dole ekranu pasek podpowiedzi pokaże sterowanie wybranej runy. Możesz też trzymać lewy Alt i narysować znak runy lewym przyciskiem.", Example = "Lewy Alt + pionowa kreska od dołu do góry, a potem daszek ^ na jej szczycie (strzałka w górę) = Tiwaz." });
            p.Add(new TutPage { Kind = TutKind.Cast, Title = "Rzucanie", Body = "Lewy przycisk to główne działanie runy. Przy niektórych runach krótki klik i przytrzymanie z puszczeniem robią co innego. Prawy przycisk przerywa ładowanie.", Example = "Eihwaz: klik = zryw 7 m do przodu, przytrzymaj i puść = wzmocnienie na siebie." });
            p.Add(new TutPage { Kind = TutKind.Circles, Title = "Kręgi", Body = "W trakcie ładowania naciśnij E, a po puszczeniu krąg stanie pod celownikiem. Kółko ustawia wielkość. Z celownikiem na glifie: przytrzymane E dolewa eitr, prawy przycisk trzymany 1,5 sekundy łamie krąg.", Example = "Ładuj Berkano, naciśnij E i puść przy ognisku – kto stoi w kręgu, ten się leczy." });
            // If PillarText returns empty, a fixed fallback text is used. The Enchant page below
            // does the same with WeaponText.
            p.Add(new TutPage { Kind = TutKind.Pillar, Title = "Słupy", Body = "Słup runiczny trzyma runę na stałe i bierze eitr ze swojego zapasu. Krótkie E otwiera panel run, przytrzymane E dolewa eitr. Runę wyłączasz w panelu słupa.", Example = "Słup z Kenaz: " + (string.IsNullOrEmpty(pillar) ? "ogień przy bramie." : pillar) });
            p.Add(new TutPage { Kind = TutKind.Bind, Title = "Runy wiązane", Body = "Dwie odblokowane runy tworzą runę wiązaną. Przytrzymaj lewy Alt i narysuj jej znak – runa wiązana trafia do ręki, wtedy rzucasz ją lewym przyciskiem. Wybranie zwykłej runy ją odkłada.", Example = "Dagaz i Sowilo dają bindrunę „" + MagiaBindrune.Name(26) + "”: klepsydra Dagaz z błyskawicą Sowilo przez środek." });
            p.Add(new TutPage { Kind = TutKind.Enchant, Title = "Zaklinanie i amulet", Body = "Przy stole run zakładka Zaklinanie nakłada runę na broń, zbroję albo amulet. Opisy działania są w zakładkach Amulety oraz Zbroje i Bronie. Na broni, narzędziu i zbroi wybierasz jeden efekt. Amulet i pierścień nie mają poziomów i nie kupuje się ich Esencją. Działają po założeniu. Klawisz U otwiera panel zaklętych przedmiotów (bez Księgi): ładowanie oraz włączanie i wyłączanie.", Example = "Isaz na broni: " + (string.IsNullOrEmpty(weapon) ? "spowalnia wroga." : weapon) });
            // Page order: the seven fixed pages, then the glyph pages, then the ship page last.
            // The paging code only works on indices, so this order is what the player steps
            // through.
            p.AddRange(GlyphTutorialPages());
            p.Add(ShipTutorialPage());
            return p;
        }

        // Te same klawisze w tekscie samouczka co w sterowaniu statkiem.
        internal static List<MagiaShipTutorialRules.Row> ShipTutorialRows()
        {
            // Each key name comes from its live config entry when present, otherwise from a fixed
            // default name. This keeps the tutorial text matching the actual flight controls.
            string first = MagiaShipFlight.UpKey != null ? MagiaShipFlight.UpKey.Value.ToString() : MagiaShipFlightRules.DefaultUpKeyName;
            string brake = MagiaShipFlight.DownKey != null ? MagiaShipFlight.DownKey.Value.ToString() : MagiaShipFlightRules.DefaultDownKeyName;
            string wt = MagiaShipFlight.UpAltKey != null ? MagiaShipFlight.UpAltKey.Value.ToString() : "PageUp";
            string s = MagiaShipFlight.DownAltKey != null ? MagiaShipFlight.DownAltKey.Value.ToString() : "PageDown";
            string et = MagiaShipFlight.EndKey != null ? MagiaShipFlight.EndKey.Value.ToString() : "Backspace";
            // Arguments go to Rows in the order up, up-alt, down, down-alt, end, which differs
            // from the order the locals are declared in.
            return MagiaShipTutorialRules.Rows(first, wt, brake, s, et, MagiaShipFlight.ShiftCostMult, MagiaShipAnchor.On);
        }

        internal static TutPage ShipTutorialPage()
        {
            return new TutPage { Kind = TutKind.Ship, Title = "Statek", Body = MagiaShipTutorialRules.Body(ShipTutorialRows()), Example = MagiaShipTutorialRules.Example() };
        }

        // Geometria strony: plansza miedzy przyciskami nawigacji, ilustracja z lewej, tekst z prawej, kropki pod spodem.
        internal static TutGeom TutLayout(Rect a, float k)
        {
            var g = new TutGeom();
            // The side columns for the previous and next buttons take 6 % of the width, clamped to
            // 60–130. At width 1600 that is 96, so the board starts 108 in from each edge and is
            // 1384 wide.
            float nav = Mathf.Clamp(a.width * 0.06f, 60f, 130f);
            float gap = 12f;
            float footer = 56f * k;
            float pad = 22f * k;
            float bx = a.x + nav + gap;
            float bw = Mathf.Max(TutWallScribble, a.width - 2f * (nav + gap));
            // The footer strip for the dots is reserved below the board, but the board never gets
            // shorter than 160.
            float bh = Mathf.Max(160f, a.height - footer);
            g.Board = new Rect(bx, a.y, bw, bh);
            float nw = Mathf.Min(nav, 118f * k);
            float cy = a.y + bh * 0.5f;
            g.Prev = new Rect(a.x + (nav - nw) * 0.5f, cy - nw * 0.5f, nw, nw);
            g.Next = new Rect(a.xMax - nav + (nav - nw) * 0.5f, cy - nw * 0.5f, nw, nw);
            // With bw 1384 and k 1 (pad 22), the illustration is (1384 − 66) * 0.42 ≈ 553.6 wide.
            // The text column takes the remaining 764.4 between the paddings.
            float iw = Mathf.Max(120f, (bw - 3f * pad) * 0.42f);
            g.Illus = new Rect(bx + pad, a.y + pad, iw, bh - 2f * pad);
            g.Text = new Rect(g.Illus.xMax + pad, a.y + pad, g.Board.xMax - pad - (g.Illus.xMax + pad), bh - 2f * pad);
            g.Dots = new Rect(a.x, g.Board.yMax + 4f * k, a.width, footer - 4f * k);
            return g;
        }

        // Krok strony w granicach 0..count-1.
        internal static int TutStep(int cur, int dir, int count)
        {
            // Both ends clamp rather than wrap: from page 4 of 5, a step of +1 stays on 4. Max(0,
            // …) keeps count 0 from giving an upper bound of −1, so the result is then 0.
            return Mathf.Clamp(cur + dir, 0, Mathf.Max(0, count - 1));
        }

        // Dzieli tekst na akapity po kropce, spacji i wielkiej literze.
        internal static List<string> TutParagraphs(string body)
        {
            var lines = new List<string>(4);
            if (string.IsNullOrEmpty(body))
                return lines;
            int start = 0;
            // A split happens only at ". " followed by an uppercase letter. The period stays with
            // the earlier paragraph and the space is dropped, so "Ab. Cd" gives "Ab." and "Cd". A
            // period before a lowercase letter or a digit does not split.
            for (int i = 0; i + 2 < body.Length; i++)
            {
                if (body[i] == '.' && body[i + 1] == ' ' && char.IsUpper(body[i + 2]))
                {
                    lines.Add(body.Substring(start, i + 1 - start));
                    start = i + 2;
                }
            }
            // The remaining tail is always added, so any non-empty body yields at least one
            // paragraph.
            lines.Add(body.Substring(start));
            return lines;
        }

        // Przy zmianie strony scroll wraca na poczatek.
        void TutFlip(int dir, int count)
        {
            int np = TutStep(_tutPage, dir, count);
            // Scroll resets only when the page really changes. Pressing past the first or last
            // page leaves both the page and the scroll position as they were.
            if (np != _tutPage) { _tutPage = np; _tutScroll = Vector2.zero; }
        }
    }
}
