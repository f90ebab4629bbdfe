/*
 * Builds the "Jak używać" tab of the grimoire: a paged board with a live-drawn picture on the left
 * and the page text on the right. TutorialPages rebuilds the page list from current rune costs,
 * rune texts and key bindings, then adds the glyph pages and a ship page. DrawTutorialTab lays the
 * board out with TutLayout, turns pages on arrow keys, wheel, side buttons and dot clicks through
 * TutFlip and TutStep, and hands drawing to DrawTutIllustration and DrawTutText. The fields
 * _tutPage, _tutShown and _tutScroll keep the page and scroll offset across frames, and a page
 * change sets the scroll offset back to zero. TutorialSmoke and its helpers check page texts,
 * gesture recognition, layout and pillar art without drawing anything.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using MagiaRuniczna;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Places the scaled pillar picture so that its ground point (PillarGroundX, PillarGroundY
        /// in texture units) lands on PillarCx, PillarGy. The rune then sits above the picture's
        /// top point. IllPillar draws from this result and TutRealArtSmoke checks it, so both
        /// always agree.
        /// </summary>
        internal static void PillarGeom(out Rect pillar, out Vector2 runeCenter, out float runeSize)
        {
            float scale = PillarScale;
            // The rectangle height is the texture's 600-unit height times the same scale as the
            // width.
            pillar = new Rect(PillarCx - PillarGroundX * scale,
                              PillarGy - PillarGroundY * scale, PillarTexW * scale, 600f * scale);
            float topX = pillar.x + PillarTopX * scale;
            float topY = pillar.y + PillarTopY * scale;
            runeSize = PillarRuneSize;
            // The centre is raised by half the rune size, so the rune's bottom edge sits exactly
            // PillarRuneGap above topY.
            runeCenter = new Vector2(topX, topY - PillarRuneGap - runeSize * 0.5f);
        }

        // ===== Paginator "Jak używać" z ilustracjami rysowanymi na żywo =====

        private void IllPillar()
        {
            // The texture is cached in a static field and loaded only while the field is null, so
            // a missing resource is retried on later draws.
            if (s_tutPillar == null)
            {
                s_tutPillar = MagiaPillar.LoadTexture(
                    "MagiaRuniczna.Slup.tutorial.png", false);
                // HideAndDontSave keeps Unity from showing the texture in the hierarchy, saving it
                // with a scene or unloading it as an unused asset.
                if (s_tutPillar != null) s_tutPillar.hideFlags = HideFlags.HideAndDontSave;
            }
            if (s_tutRune == null)
                s_tutRune = MagiaItemBadge.GlyphTexture(8, 256, TutWallScale);

            PillarGeom(out Rect pillar, out Vector2 runeCenter, out float runeSize);
            // A translucent disc and ring are drawn under the pillar base before the pillar, so
            // the picture covers them.
            Rect area = Rr(TutGlyphLeftX, 564f, PillarCx, 52f);
            TutDisc(area, new Color(1f, 0.55f, 0.2f, 0.1f));
            TutRing(area, new Color(1f, 0.67f, 0.31f, TutWallScale));
            // Without the PNG the halo, the glow and the rune are still drawn, and only the pillar
            // is left out.
            if (s_tutPillar != null)
                GUI.DrawTexture(Rr(pillar.x, pillar.y, pillar.width, pillar.height),
                    s_tutPillar, ScaleMode.StretchToFill, true);
            // Two translucent red discs of different sizes are drawn behind the rune, and where
            // they overlap the glow looks stronger.
            TutDisc(Rr(runeCenter.x - runeSize * TutWallScale, runeCenter.y - runeSize * TutWallScale,
                runeSize * 1.6f, runeSize * 1.6f), new Color(1f, 0.27f, 0.2f, 0.16f));
            TutDisc(Rr(runeCenter.x - runeSize * 0.55f, runeCenter.y - runeSize * 0.55f,
                runeSize * 1.1f, runeSize * 1.1f), new Color(1f, 0.27f, 0.2f, 0.16f));
            if (s_tutRune != null)
                GUI.DrawTexture(Rr(runeCenter.x - runeSize * 0.5f, runeCenter.y - runeSize * 0.5f,
                    runeSize, runeSize), s_tutRune, ScaleMode.StretchToFill, true);
            // The two keycap rows show the same E key twice: a short press opens the rune panel,
            // and a held press adds eitr. This matches the Pillar page text.
            TutKeycap(26f, 638f, 70f, 50f, "E", PillarRuneGap);
            TutTextFit(106f, 638f, TutWallY, 50f, "krótko: panel run", 21, TutCream, TextAnchor.MiddleLeft);
            TutKeycap(312f, 638f, 70f, 50f, "E", PillarRuneGap);
            TutTextFit(392f, 638f, 204f, 50f,
                "przytrzymaj: dolej eitr", 21, TutCream, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Shows two rune icons joined by "+", an arrow to a framed slot holding bindrune glyph 26,
        /// and the left Alt + left mouse gesture below. Glyph 26 is the bindrune that the Bind page
        /// example names.
        /// </summary>
        private void IllBind()
        {
            TutIcon(MagiaRuneId.Dagaz, 70, 70, 120);
            TutText(TutWallY, 70, 70, 120, "+", 50, TutCream, TextAnchor.MiddleCenter, true);
            TutIcon(MagiaRuneId.Light, 260, 70, 120);
            TutArrow(Pv(420, 130), Pv(490, 130), Mathf.Max(3f, 4f * _is), 16f * _is, TutGold);
            Rect bx = Rr(180, 230, 240, 240);
            GUI.DrawTexture(bx, _slotBg);
            DrawBorder(bx, Mathf.Max(2f, 3f * _is), s_tutGoldDim);
            // If no texture is returned, the framed slot is left empty.
            Texture2D gl = MagiaBindrune.GlyphTexture(26);
            if (gl != null)
                GUI.DrawTexture(new Rect(bx.x + 10 * _is, bx.y + 10 * _is,
                    bx.width - BookTextPad * _is, bx.height - BookTextPad * _is), gl, ScaleMode.ScaleToFit);
            TutKeycap(60, 540, TutWallY, 76, "lewy Alt", 26);
            TutText(250, 540, 40, 76, "+", 34, TutCream, TextAnchor.MiddleCenter, true);
            TutMouse(PillarCx, 532, 'L');
            TutText(384, 532, 210, 100, "narysuj znak", 22, TutCream, TextAnchor.MiddleLeft, false);
        }

        /// <summary>
        /// Draws one keycap and one description per ship control row. Each row is at most 70 units
        /// high, and rows shrink so that all of them fit in 620 units from the top. Example: with
        /// 12 rows, rowH = 620/12 ≈ 51.7. With 5 rows, 620/5 = 124, which is capped to 70.
        /// </summary>
        private void IllShip()
        {
            List<MagiaShipTutorialRules.Row> rows = ShipTutorialRows();
            // Mathf.Max(1, …) keeps the division defined when the row list is empty. The loop then
            // draws nothing.
            float top = 40f, rowH = Mathf.Min(70f, 620f / Mathf.Max(1, rows.Count));
            for (int i = 0; i < rows.Count; i++)
            {
                float y = top + i * rowH;
                TutKeycap(BookTextPad, y, TutWallScribble, rowH - 12f, rows[i].Key, 26);
                TutTextFit(236, y, 354f, rowH - 12f, rows[i].Text, 21, TutCream, TextAnchor.MiddleLeft);
            }
        }

        /// <summary>Pierwsza ikona przedmiotu z gry o podanym prefabie albo null.</summary>
        private static Sprite TutVanillaIcon(string prefab)
        {
            // Each step of the lookup is null-checked. With no ObjectDB, an unknown prefab, no
            // ItemDrop or no icons, the result is null instead of an exception.
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            GameObject go = db.GetItemPrefab(prefab);
            if (go == null) return null;
            ItemDrop item = go.GetComponent<ItemDrop>();
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// The slot background and border are always drawn. The icon is inset by 8% of the size on
        /// each side. Example: size 170 gives a 13.6-unit margin before the interface scale.
        /// </summary>
        private void TutSlot(float x, float y, float size, Sprite icon)
        {
            Rect outer = Rr(x, y, size, size);
            GUI.DrawTexture(outer, _slotBg);
            DrawBorder(outer, Mathf.Max(2f, 3f * _is), _silverDim);
            if (icon == null || icon.texture == null) return;  // brak ikony = pusty slot
            float border = size * 0.08f;
            GUI.DrawTexture(new Rect(outer.x + border * _is, outer.y + border * _is,
                outer.width - 2f * border * _is, outer.height - 2f * border * _is),
                icon.texture, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// The three badged icons are built lazily and cached in static fields. Each is retried
        /// while still null, so icons that the item database cannot yet supply appear on a later
        /// draw.
        /// </summary>
        private void IllEnchant()
        {
            if (s_tutAmulet == null)
            {
                Texture2D amu = MagiaRuneStationPanel.AmuletIcon();
                // The copy gets badge 5, the pickaxe also gets 5, and the staff gets 8.
                if (amu != null) s_tutAmulet = MagiaItemBadge.BadgedCopy(amu, 5);
            }
            if (s_tutPick == null)
            {
                Sprite p = TutVanillaIcon("PickaxeBronze");
                if (p != null) s_tutPick = MagiaItemBadge.WithBadge(p, 5);
            }
            if (s_tutStaff == null)
            {
                Sprite s = TutVanillaIcon("StaffFireball");
                if (s != null) s_tutStaff = MagiaItemBadge.WithBadge(s, 8);
            }
            if (s_tutAmulet != null)
                GUI.DrawTexture(Rr(26, 78, PillarCx, PillarCx), s_tutAmulet,
                    ScaleMode.ScaleToFit, true);
            // A null icon still draws an empty framed slot through TutSlot.
            TutSlot(366, 78, 170, s_tutPick);
            TutSlot(366, 318, 170, s_tutStaff);
            TutKeycap(46, 518, 70, 60, "U", 34);
            TutTextFit(128, 518, 468, 60, "włącz albo wyłącz noszony amulet", 22, TutCream, TextAnchor.MiddleLeft);
        }

        /// <summary>TutText z czcionką zmniejszaną (nie poniżej 12), aż napis
        /// zmieści się w jednym wierszu o szerokości w.</summary>
        private void TutTextFit(float x, float y, float w, float h, string t, float size, Color c,
            TextAnchor a, bool bold = false)
        {
            // _tutLabel is a shared style that this method changes. Font size and style stay as
            // they were last set, and wrapping is switched back on after measuring.
            GUIStyle st = _tutLabel;
            st.wordWrap = false;                                       // zmierz wszystko w 1 wierszu
            st.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            // The size drops by one point until the single-line width fits in w, both scaled the
            // same way. The reduced size is then passed to TutText. Example: 21 that first fits at
            // 18 draws at 18. When no size above 12 fits, the loop ends at 12 without measuring
            // it.
            for (; size > 12f; size--)
            {
                st.fontSize = Mathf.Max(12, Mathf.RoundToInt(size * _is));
                if (st.CalcSize(new GUIContent(t)).x <= w * _is) break;
            }
            st.wordWrap = true;
            TutText(x, y, w, h, t, size, c, a, bold);
        }
        /// <summary>
        /// The cost of an uncharged Kenaz shot, as the Kenaz plugin reports it. The Eitr page calls
        /// this the short fireball cost.
        /// </summary>
        internal static float TutKenazMin()
        {
            return RuneOfKenaz.RuneOfKenazPlugin.ShotCostFor(4, 0f);
        }
        /// <summary>
        /// The same cost at full charge, shown as the fully charged price.
        /// </summary>
        internal static float TutKenazMax()
        {
            return RuneOfKenaz.RuneOfKenazPlugin.ShotCostFor(4, 1f);
        }
        // Liczby w treści nie są na sztywno: tekst czyta aktualne koszty i opisy run.
        internal static List<TutPage> TutorialPages()
        {
            // The costs are read again on each call, so the Eitr page follows the plugin's current
            // values.
            float eitrMin = TutKenazMin(), eitrMax = TutKenazMax();
            // Counts how many short shots a full 100-point pool pays for. Example: a cost of 15
            // gives floor(100/15) = 6. A cost of 0.01 or less gives 0 instead of a huge or
            // infinite count.
            int shotsFromEmpty = eitrMin > 0.01f ? Mathf.FloorToInt(100f / eitrMin) : 0;
            // Either rune text may come back empty, and the Pillar and Enchant examples then fall
            // back to a fixed phrase.
            string pillarRune = PillarText(MagiaRuneId.Kenaz, out _), weaponRune = WeaponText(MagiaRuneId.Isaz);
            var pages = new List<TutPage>
            {
                new TutPage
                {
                    // The order matters to TutorialSmoke: index 0 must be the Eitr page, and index
                    // 1 the page whose example names Tiwaz. TutLayoutSmoke also requires each Kind
                    // to appear only once.
                    Kind = TutKind.Eitr,
                    Title = "Eitr",
                    Body = "Każda runa kosztuje eitr – fioletowy pasek obok zdrowia. Eitr daje jedzenie z eitrem" + (MagiaEnergyLabels.BookEitrOff ? "" : " i pula Księgi (zakładka Eitr)") + ". Wraca sam z czasem.",
                    Example = "Krótka kula ognia Kenaz kosztuje " + Num(eitrMin) + " eitru, w pełni naładowana " + Num(eitrMax) + ". Przy 100 eitru rzucisz " + shotsFromEmpty + " krótkich kul pod rząd.",
                },
                new TutPage
                {
                    Kind = TutKind.Select,
                    Title = "Wybór runy",
                    Body = "Weź Księgę Run do ręki. Przytrzymaj lewy Alt i kręć kółkiem – na dole ekranu pasek podpowiedzi pokaże sterowanie wybranej runy. Możesz też trzymać lewy Alt i narysować znak runy lewym przyciskiem.",
                    Example = "Lewy Alt + pionowa kreska od dołu do góry, a potem daszek ^ na jej szczycie (strzałka w górę) = Tiwaz.",
                },
                new TutPage
                {
                    Kind = TutKind.Cast,
                    Title = "Rzucanie",
                    Body = "Lewy przycisk to główne działanie runy. Przy niektórych runach krótki klik i przytrzymanie z puszczeniem robią co innego. Prawy przycisk przerywa ładowanie.",
                    Example = "Eihwaz: klik = zryw 7 m do przodu, przytrzymaj i puść = wzmocnienie na siebie.",
                },
                new TutPage
                {
                    Kind = TutKind.Circles,
                    Title = "Kręgi",
                    Body = "W trakcie ładowania naciśnij E, a po puszczeniu krąg stanie pod celownikiem. Kółko ustawia wielkość. Z celownikiem na glifie: przytrzymane E dolewa eitr, prawy przycisk trzymany 1,5 sekundy łamie krąg.",
                    Example = "Ładuj Berkano, naciśnij E i puść przy ognisku – kto stoi w kręgu, ten się leczy.",
                },
                new TutPage
                {
                    Kind = TutKind.Pillar,
                    Title = "Słupy",
                    Body = "Słup runiczny trzyma runę na stałe i bierze eitr ze swojego zapasu. Krótkie E otwiera panel run, przytrzymane E dolewa eitr. Runę wyłączasz w panelu słupa.",
                    Example = "Słup z Kenaz: " + (string.IsNullOrEmpty(pillarRune) ? "ogień przy bramie." : pillarRune),
                },
                new TutPage
                {
                    Kind = TutKind.Bind,
                    Title = "Runy wiązane",
                    Body = "Dwie odblokowane runy tworzą runę wiązaną. Przytrzymaj lewy Alt i narysuj jej znak – runa wiązana trafia do ręki, wtedy rzucasz ją lewym przyciskiem. Wybranie zwykłej runy ją odkłada.",
                    Example = "Dagaz i Sowilo dają bindrunę „" + MagiaBindrune.Name(26) + "”: klepsydra Dagaz z błyskawicą Sowilo przez środek.",
                },
                new TutPage
                {
                    Kind = TutKind.Enchant,
                    Title = "Zaklinanie i amulet",
                    Body = "Przy stole run zakładka Zaklinanie nakłada runę na broń, zbroję albo amulet. Opisy działania są w zakładkach Amulety oraz Zbroje i Bronie. Na każdym przedmiocie wybierasz jeden efekt runy; poziomy P2 i P3 kupuje się za Esencję. Założony amulet i pierścień działają same. Klawisz U otwiera panel zaklętych przedmiotów (bez Księgi): ładowanie oraz włączanie i wyłączanie.",
                    Example = "Isaz na broni: " + (string.IsNullOrEmpty(weaponRune) ? "spowalnia wroga." : weaponRune),
                },
            };
            // Seven fixed pages, four glyph pages and one ship page give the 12 pages that
            // TutorialSmoke expects.
            pages.AddRange(GlyphTutorialPages());
            pages.Add(ShipTutorialPage());
            return pages;
        }
        internal static List<MagiaShipTutorialRules.Row> ShipTutorialRows()
        {
            // Each key name comes from its config entry when the entry exists. Otherwise a fixed
            // default name is used, so the rows always have a key label.
            string up = MagiaShipFlight.UpKey != null
                ? MagiaShipFlight.UpKey.Value.ToString() : MagiaShipFlightRules.DefaultUpKeyName;
            string down = MagiaShipFlight.DownKey != null
                ? MagiaShipFlight.DownKey.Value.ToString() : MagiaShipFlightRules.DefaultDownKeyName;
            string upAlt = MagiaShipFlight.UpAltKey != null
                ? MagiaShipFlight.UpAltKey.Value.ToString() : "PageUp";
            string downAlt = MagiaShipFlight.DownAltKey != null
                ? MagiaShipFlight.DownAltKey.Value.ToString() : "PageDown";
            string end = MagiaShipFlight.EndKey != null
                ? MagiaShipFlight.EndKey.Value.ToString() : "Backspace";
            // The shift cost multiplier and the anchor flag are passed through, so the generated
            // rows and text follow the current ship settings.
            return MagiaShipTutorialRules.Rows(
                up, upAlt, down, downAlt, end,
                MagiaShipFlight.ShiftCostMult, MagiaShipAnchor.On);
        }

        /// <summary>
        /// The rows are built here for the page body, and IllShip builds them again when it draws,
        /// so both show the same bindings.
        /// </summary>
        internal static TutPage ShipTutorialPage()
        {
            return new TutPage
            {
                Kind = TutKind.Ship,
                Title = "Statek",
                Body = MagiaShipTutorialRules.Body(ShipTutorialRows()),
                Example = MagiaShipTutorialRules.Example()
            };
        }

        // ---- geometria paginatora: tablica, strzałki po bokach, ilustracja,
        // tekst i pasek kropek, skalowana przez k.
        internal struct TutGeom
        {
            public Rect Board;    // tablica
            public Rect Prev, Next;   // strzałki po bokach tablicy
            public Rect Illus;    // ilustracja (lewa kolumna)
            public Rect Text;     // tekst (prawa kolumna)
            public Rect Dots;     // pasek kropek
        }

        /// <summary>
        /// Splits area a into side columns for the arrows, a central board, and a dot strip below
        /// it. The board holds an illustration column (about 42% of its usable width) and a text
        /// column that takes the rest. Example with width 1500 and k = 1: side 90, board width
        /// 1296, illustration (1296 − 66) × 0.42 ≈ 516.6, text 713.4.
        /// </summary>
        internal static TutGeom TutLayout(Rect a, float k)
        {
            TutGeom g = new TutGeom();
            // The side width and the 12-unit gap do not scale with k, unlike the dot strip and the
            // inner margins.
            float side = Mathf.Clamp(a.width * 0.06f, 60f, 130f);
            float gap = 12f;
            float dotsH = 56f * k;
            float stripS = 22f * k;
            float x0 = a.x + side + gap;
            float stripW = Mathf.Max(TutWallScribble, a.width - 2f * (side + gap));
            // The board is at least 160 high even when a is shorter, so in that case it runs past
            // the bottom of a.
            float avail = Mathf.Max(160f, a.height - dotsH);

            g.Board = new Rect(x0, a.y, stripW, avail);
            // The arrow is capped at the side column width and centred both ways in its column at
            // mid-board height.
            float arr = Mathf.Min(side, 118f * k);
            float cy = a.y + avail * 0.5f;
            g.Prev = new Rect(a.x + (side - arr) * 0.5f, cy - arr * 0.5f, arr, arr);
            g.Next = new Rect(a.xMax - side + (side - arr) * 0.5f, cy - arr * 0.5f, arr, arr);
            // The width is 42% of the board width left after three margins, and never below 120.
            float illW = Mathf.Max(120f, (stripW - 3f * stripS) * 0.42f);
            g.Illus = new Rect(x0 + stripS, a.y + stripS, illW, avail - 2f * stripS);
            g.Text = new Rect(g.Illus.xMax + stripS, a.y + stripS,
                g.Board.xMax - stripS - (g.Illus.xMax + stripS), avail - 2f * stripS);
            // The dot strip starts 4k below the board and spans the full width of a.
            g.Dots = new Rect(a.x, g.Board.yMax + 4f * k, a.width, dotsH - 4f * k);
            return g;
        }

        // ---- krok strony bez zawijania: na brzegach zostaje pierwsza/ostatnia
        internal static int TutStep(int cur, int dir, int count)
        {
            // The page index is clamped instead of wrapped, so flipping past either end stays on
            // the edge page. With count 0 or 1, the result is 0.
            return Mathf.Clamp(cur + dir, 0, Mathf.Max(0, count - 1));
        }

        // Akapity: każde zdanie (kropka, spacja, wielka litera) zaczyna nowy
        // akapit. Pusty tekst zwraca pustą listę, nie listę z jednym pustym wpisem.
        internal static List<string> TutParagraphs(string body)
        {
            // The split happens only at ". " followed by an uppercase letter. The period stays on
            // the earlier piece, and only the space is dropped. Joining the pieces with single
            // spaces rebuilds the body, which TutLayoutSmoke checks. Example: "Raz. Dwa. Trzy 0,6
            // s." gives "Raz.", "Dwa." and "Trzy 0,6 s.".
            var outList = new List<string>(4);
            if (string.IsNullOrEmpty(body)) return outList;
            int start = 0;
            // The i + 2 bound keeps the two-character look-ahead inside the string, so a period at
            // the very end never splits.
            for (int i = 0; i + 2 < body.Length; i++)
            {
                if (body[i] == '.' && body[i + 1] == ' ' && char.IsUpper(body[i + 2]))
                {
                    outList.Add(body.Substring(start, i + 1 - start));
                    start = i + 2;
                }
            }
            outList.Add(body.Substring(start));
            return outList;
        }

        private void TutFlip(int dir, int count)
        {
            // At an edge TutStep returns the same page, and the scroll position is kept.
            int next = TutStep(_tutPage, dir, count);
            if (next != _tutPage) { _tutPage = next; _tutScroll = Vector2.zero;  }
        }

        // Okrągła strzałka nawigacji z cieniem, obrysem i stanem pod kursorem.
        private bool TutNavButton(Rect r, bool left, bool enabled)
        {
            // Hover is counted only when the button is enabled, so a disabled arrow never lights
            // up.
            bool hover = enabled && r.Contains(Event.current.mousePosition);
            // A copy of the disc, shifted 4 units right and 7 down, is drawn first as the shadow.
            TutDisc(new Rect(r.x + 4f, r.y + 7f, r.width, r.height), TutShadow);
            TutDisc(r, enabled
                ? (hover ? new Color(0.2901961f, 0.31764707f, 0.36078432f) : new Color(0.22745098f, 0.24705882f, 0.28235295f))
                : new Color(0.14f, 0.152f, 0.172f));
            TutRing(r, enabled ? TutSilver : new Color(0.27f, 0.29f, 0.32f));
            Color ink = enabled ? TutGold : new Color(0.31f, 0.33f, 0.36f);
            // d mirrors the chevron: the two lines meet at cx + d·0.6·arm, which is the left tip
            // for the previous arrow and the right tip for the next arrow.
            float d = left ? -1f : 1f, cx = r.center.x, cy = r.center.y;
            float arm = r.width * 0.20f, lw = Mathf.Max(5f, r.width * 0.1f);
            TutLine(new Vector2(cx - d * arm * 0.45f, cy - arm * 1.1f),
                new Vector2(cx + d * arm * 0.6f, cy), lw, ink);
            TutLine(new Vector2(cx + d * arm * 0.6f, cy),
                new Vector2(cx - d * arm * 0.45f, cy + arm * 1.1f), lw, ink);
            // An invisible button over the drawing reports the click. A disabled arrow never calls
            // GUI.Button, so it neither reports nor consumes a click.
            return enabled && GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private void DrawTutorialTab(Rect a)
        {
            // The page list is rebuilt on every call, so costs and key names follow the current
            // configuration.
            EnsureTutArt();
            if (s_tutBoxEdgeTex == null) s_tutBoxEdgeTex = Solid(TutBoxEdge);

            List<TutPage> pages = TutorialPages();
            int count = pages.Count;
            // Clamping keeps a stored index valid if the page list became shorter.
            _tutPage = Mathf.Clamp(_tutPage, 0, count - 1);
            // _tutShown records the last page drawn, so a page change from any source clears the
            // scroll offset.
            if (_tutShown != _tutPage) { _tutShown = _tutPage; _tutScroll = Vector2.zero;  }
            float k = UiScale;
            TutGeom g = TutLayout(a, k);

            // ---- nawigacja: strzałki klawiatury, kółko myszy poza tekstem
            Event e = Event.current;
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow))
            { TutFlip(e.keyCode == KeyCode.RightArrow ? 1 : -1, count);  e.Use();  }
            // Wheel events over the text column are left to its scroll view. Elsewhere, scrolling
            // down (positive delta) moves to the next page.
            if (e.type == EventType.ScrollWheel && !g.Text.Contains(e.mousePosition))
                { TutFlip(e.delta.y > 0 ? 1 : -1, count);  e.Use();  }

            // The page is picked after input handling, so a key or wheel flip in this event is
            // drawn at once.
            TutPage p = pages[_tutPage];
            GUI.DrawTexture(g.Board, s_tutBoardGrad);
            DrawBorder(g.Board, 2f, s_tutGoldDim);
            DrawTutIllustration(p.Kind, g.Illus);
            DrawTutText(g.Text, p, _tutPage, count, k);
            // A click on an arrow changes the page after this call has drawn the current page, and
            // the new page appears on the next draw.
            if (TutNavButton(g.Prev, true, _tutPage > 0)) TutFlip(-1, count);
            if (TutNavButton(g.Next, false, _tutPage < count - 1)) TutFlip(1, count);

            // Pasek kropek.
            float dot = 7f * k, gap = PillarRuneGap * k;
            // The row of dots is centred: the first dot sits (count − 1)/2 gaps left of centre.
            // Example: 12 pages start 5.5 gaps left.
            float x0 = g.Dots.center.x - (count - 1) * gap * 0.5f;
            float y0 = g.Dots.y + 12f * k;
            for (int i = 0; i < count; i++)
            {
                bool cur = i == _tutPage;
                // The current page's dot has 1.5 times the radius and the gold colour.
                float dr = cur ? dot * 1.5f : dot;
                Rect r = new Rect(x0 + i * gap - dr, y0 - dr, dr * 2f, dr * 2f);
                TutDisc(r, cur ? TutGold : new Color(0.22745098f, 0.24705882f, 0.28235295f));
                // The click area is wider than the dot by half a gap and taller by 8 units, and is
                // drawn with no style.
                if (GUI.Button(new Rect(r.x - gap * 0.25f, r.y - 4f, r.width + gap * 0.5f, r.height + 8f),
                    GUIContent.none, GUIStyle.none))
                { _tutPage = i;  _tutScroll = Vector2.zero; }
            }
        }

        private void DrawTutText(Rect area, TutPage p, int pageIndex, int total, float k)
        {
            // The body is split at sentence starts, and each sentence is drawn as its own
            // paragraph.
            List<string> paras = TutParagraphs(p.Body);
            // The title and width are stored so that TutApplyFonts can shrink the title to fit the
            // column.
            _tutTitleText = p.Title;  _tutTitleW = area.width - 0;

            // Rozmiary czcionki z TutFontSteps po kolei: pierwszy, przy którym
            // całość mieści się w obszarze; jeśli żaden, tekst się przewija.
            float tw = area.width;
            // The values from the last step tried stay in use for drawing after the loop.
            float lineCap = 0, titleCap = 0, smallH = 0, bodyH = 0, exH = 0, fullH = 0;
            // Each step in TutFontSteps sets all fonts and measures the whole page. The first size
            // whose total fits the area wins. If none fits, the last step's sizes are kept and the
            // page scrolls.
            for (int s = 0; s < TutFontSteps.Length; s++)
            {
                float bodySize = TutFontSteps[s];
                TutApplyFonts(bodySize, k);
                lineCap = _tutSmall.lineHeight + 2;
                titleCap = _tutTitle.lineHeight + 6;
                smallH = lineCap + titleCap + 18;
                bodyH = 0;
                for (int i = 0; i < paras.Count; i++)
                    bodyH += CalcH(paras[i], _tutBody, tw) + 10 * k;
                // Example box height: one label line of title line height × TutTriScale, the
                // example text measured 36k narrower for its inner padding, and 34k of padding.
                exH = _tutTitle.lineHeight * TutTriScale + CalcH(p.Example, _tutBody, tw - 36 * k) + 34 * k;
                fullH = smallH + bodyH + 12 * k + exH;
                if (fullH <= area.height) break;
            }
            bool scroll = fullH > area.height;
            // 22 units are kept free for the vertical scrollbar. Paragraph heights are measured
            // again below at this narrower width.
            float cw = tw - (scroll ? 22f : 0f);
            if (scroll)
                _tutScroll = GUI.BeginScrollView(area, _tutScroll, new Rect(0, 0, cw, fullH), false, true);
            else
                GUI.BeginGroup(area);
            // Positions from here on are relative to the group or scroll view, not to area.
            float yy = 0;
            GUI.Label(new Rect(0, yy, cw, lineCap), TutPageLabel(pageIndex, total), _tutSmall);
            yy += lineCap;
            GUI.Label(new Rect(0, yy, cw, titleCap), p.Title, _tutTitle);
            yy += titleCap + 4;
            GUI.DrawTexture(new Rect(0, yy, cw, 3f), s_tutGoldDim);
            yy += 14;
            for (int i = 0; i < paras.Count; i++)
            {
                float h = CalcH(paras[i], _tutBody, cw);
                GUI.Label(new Rect(0, yy, cw, h), paras[i], _tutBody);
                yy += h + 10 * k;
            }

            // Ramka z przykładem.
            yy += 12 * k;
            // The example height is measured again at the drawing width, with the same 36k inset
            // as the measuring loop.
            float eh = CalcH(p.Example, _tutBody, cw - 36 * k);
            Rect boxR = new Rect(0, yy, cw, exH);
            // The white texture is tinted with TutDeep through the colour argument to fill the
            // box.
            GUI.DrawTexture(boxR, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, TutDeep, Vector4.zero, Vector4.zero);
            DrawBorder(boxR, 2f, s_tutBoxEdgeTex);
            GUI.Label(new Rect(18 * k, yy + 8 * k, cw, _tutTitle.lineHeight * TutTriScale + 4), "Przykład", _tutSmallGold);
            GUI.Label(new Rect(18 * k, yy + 12 * k + _tutTitle.lineHeight * TutTriScale, cw - 36 * k, eh),
                p.Example, _tutBody);

            // Each Begin call is closed by its matching End call. Leaving one open would unbalance
            // the IMGUI group stack.
            if (scroll) GUI.EndScrollView();
            else GUI.EndGroup();
        }

        internal static string TutPageLabel(int index, int total)
        {
            // The index is zero-based in code but shown one-based, so index 2 of 7 reads "Strona 3
            // z 7".
            return "Strona " + (index + 1) + " z " + total;
        }

        // Czcionki paginatora dla rozmiaru treści: tytuł 2,1x (najwyżej 58,
        // zmniejszany do szerokości), metadane 18 px, etykieta przykładu 1,15x.
        private void TutApplyFonts(float bodySize, float k)
        {
            // Every size is multiplied by k and rounded to whole pixels.
            _tutBody.fontSize = Mathf.RoundToInt(bodySize * k);
            // The title starts at 2.1 times the body size, capped at 58 before scaling. It then
            // drops by 2 points until it fits _tutTitleW or reaches 18 or less. Example: body 24
            // with k = 1 gives a title of 50.
            _tutTitle.fontSize = Mathf.RoundToInt(Mathf.Min(bodySize * 2.1f, 58) * k);
            while (_tutTitle.fontSize > 18
                && _tutTitle.CalcSize(new GUIContent(_tutTitleText ?? "")).x > _tutTitleW)
                _tutTitle.fontSize -= 2;
            _tutSmall.fontSize = Mathf.RoundToInt(18 * k);
            _tutSmall.alignment = TextAnchor.MiddleLeft;
            // The gold label style is copied from the title style once and then only resized,
            // recoloured and made bold.
            if (_tutSmallGold == null) _tutSmallGold = new GUIStyle(_tutTitle) { wordWrap = false };
            _tutSmallGold.fontSize = Mathf.RoundToInt(bodySize * 1.15f * k);
            _tutSmallGold.normal.textColor = TutGold;
            _tutSmallGold.fontStyle = FontStyle.Bold;
        }

        // Autotest zakładki "Jak używać": 12 stron z pełnymi tekstami, aktualny
        // koszt Kenaz w przykładzie, rozpoznanie narysowanego gestu, układ,
        // grafika słupa i strony glifów.
        internal static bool TutorialSmoke()
        {
            List<TutPage> pages = TutorialPages();
            // The count must stay in step with TutorialPages plus the glyph and ship pages.
            if (pages.Count != 12) return false;
            foreach (TutPage p in pages)
                if (string.IsNullOrEmpty(p.Title) || string.IsNullOrEmpty(p.Body)
                    || string.IsNullOrEmpty(p.Example)) return false;
            // Strona Eitr podaje aktualny koszt krótkiej kuli Kenaz.
            if (!pages[0].Example.Contains(Num(TutKenazMin()) + " eitru")) return false;
            // Gest z dwóch kresek musi zostać rozpoznany jako glif 11.
            var pure = new List<MagiaGlyphRecognizer.Pt>();
            // Each inner array is a list of x, y pairs in unit coordinates. The outer index
            // becomes the stroke number, and points are scaled by TutWallScribble.
            float[][] shot = { new float[] { 0.31f, 0, 0.31f, 1 }, new float[] { 0, TutTriScale, 0.31f, 1, TutTriScale, TutTriScale } };
            for (int s = 0; s < shot.Length; s++)
                for (int i2 = 0; i2 + 1 < shot[s].Length; i2 += 2)
                    pure.Add(new MagiaGlyphRecognizer.Pt(shot[s][i2] * TutWallScribble, shot[s][i2 + 1] * TutWallScribble, s));
            // The recognized Id and the "Tiwaz" in the Select page example must agree, so the
            // drawn test gesture and the page text describe the same rune.
            var rr = MagiaGlyphRecognizer.Recognize(pure);
            if (rr.Id != 11 || !pages[1].Example.Contains("Tiwaz")) return false;
            if (!TutLayoutSmoke(pages)) return false;
            if (!TutRealArtSmoke()) return false;
            return GlyphTutorialSmoke();
        }

        // Autotest stron glifów: cztery strony, każda z tytułem, treścią i przykładem.
        internal static bool GlyphTutorialSmoke()
        {
            // A null list or any count other than four fails, as does a page with an empty title,
            // body or example.
            List<TutPage> pages = GlyphTutorialPages();
            if (pages == null || pages.Count != 4) return false;
            foreach (TutPage p in pages)
                if (string.IsNullOrEmpty(p.Title) || string.IsNullOrEmpty(p.Body)
                    || string.IsNullOrEmpty(p.Example)) return false;
            return true;
        }

        // Autotest grafiki słupa: położenie glifu względem rysunku, mieszczenie
        // się w kartce 600x630, obecność zasobu PNG i barwy tablicy.
        internal static bool TutRealArtSmoke()
        {
            // The geometry is checked against fixed offsets from the pillar rectangle. The rune
            // centre must match within 0.01 horizontally.
            PillarGeom(out Rect r, out Vector2 rune, out float runeSize);
            float expectedCx = r.x + 121.05166f;
            if (Mathf.Abs(rune.x - expectedCx) > 0.01f) return false;
            float expectedBottom = r.y + 15.092155f;
            float expectedGap = rune.y + runeSize * 0.5f - expectedBottom;
            // The rune's bottom edge must sit 30 units (±0.01) above the reference point on the
            // picture.
            if (expectedGap > -29.99f || expectedGap < -30.01f) return false;
            // The outer glow must stay within the 600-unit-wide page and not go above its top.
            if (rune.x - runeSize * TutWallScale < 0f
                || rune.x + runeSize * TutWallScale > 600f
                || rune.y - runeSize * TutWallScale < 0f) return false;
            if (r.x < 0f || r.xMax > 600f || r.yMax > 630f) return false;
            // The embedded PNG must exist and hold at least 1000 bytes.
            byte[] png = MagiaPillar.ReadResourceBytes("MagiaRuniczna.Slup.tutorial.png");
            if (png == null || png.Length < 1000) return false;
            Color[] rich = { TutBoardTop, TutBoardBot, TutIllTop, TutIllBot,
                TutDeep, TutKeyFill, TutKeyTop, TutEdge };
            // Every board colour must have a blue channel at least as large as its red channel.
            foreach (var c in rich)
                if (c.b < c.r) return false;
            return TutPageLabel(2, 7) == "Strona 3 z 7";
        }

        private static bool TutLayoutSmoke(List<TutPage> pages)
        {
            // Four area sizes with scale factors from 1.0 to 1.55 are each laid out and checked.
            foreach (var dim in new[] {
                new[] { 900f, 420f, 1.0f }, new[] { 1500f, 760f, 1.0f },
                new[] { 2200f, 1000f, 1.33f }, new[] { 3400f, 1500f, 1.55f } })
            {
                Rect a = new Rect(40, 60, dim[0], dim[1]);
                // Each rectangle may extend at most half a unit past the area on any side, which
                // allows for rounding.
                Func<Rect, bool> inside = r => r.xMin >= a.xMin - 0.5f && r.xMax <= a.xMax + 0.5f
                    && r.yMin >= a.yMin - 0.5f && r.yMax <= a.yMax + 0.5f;
                TutGeom g = TutLayout(a, dim[2]);
                if (!inside(g.Board) || !inside(g.Prev) || !inside(g.Next) || !inside(g.Dots)) return false;
                if (g.Prev.Overlaps(g.Board) || g.Next.Overlaps(g.Board) || g.Dots.Overlaps(g.Board)) return false;
                // The illustration and text columns must not overlap. Minimum sizes are 120 wide
                // for the illustration and 220 × 100 for the text.
                if (g.Illus.Overlaps(g.Text) || g.Illus.width < 120f || g.Text.width < 220f || g.Text.height < 100f)
                    return false;
                if (g.Illus.xMin < g.Board.xMin || g.Text.xMax > g.Board.xMax
                    || g.Illus.yMax > g.Board.yMax || g.Text.yMax > g.Board.yMax) return false;
            }
            // Paging must stay put at both ends of 12 pages and move by one in between.
            if (TutStep(0, -1, 12) != 0 || TutStep(11, 1, 12) != 11
                || TutStep(2, 1, 12) != 3 || TutStep(2, -1, 12) != 1) return false;
            var kinds = new HashSet<TutKind>();
            foreach (var p in pages)
            {
                // HashSet.Add returns false for a repeat, so two pages with the same Kind fail the
                // test.
                if (!kinds.Add(p.Kind)) return false;
                if (string.Join(" ", TutParagraphs(p.Body).ToArray()) != p.Body) return false;
            }
            // Three sentences must give three paragraphs, and an empty body must give an empty
            // list.
            return TutParagraphs("Raz. Dwa. Trzy 0,6 s.").Count == 3 && TutParagraphs("").Count == 0;
        }
    }
}
