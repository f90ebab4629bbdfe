/*
 * Builds the Grimuar's reference text and draws the reference tabs in immediate-mode GUI. Static
 * helpers turn each rune into description strings: amulet, weapon, armour, pillar and bindrune
 * text. The `*Rows` builders wrap these strings into RefRow lists that DrawReference lays out.
 * DrawHeader, DrawColorRow, DrawIconStrip and DrawReference each return the y where the next block
 * starts, and the static RootRect, InnerOf, HeaderBottomOf and ColorRowRect reproduce the same
 * layout numbers without drawing. The tutorial part lazily creates shared static textures and
 * styles, then draws tinted discs, rings, rounded boxes, lines and arrows with them.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Liczba do napisu: najwyżej 3 cyfry po przecinku, bez „17,00000001", a razem
        /// z ułamkiem, gdy te są (17,5; 20,25).
        /// </summary>
        internal static string Num(float v)
            => Mathf.Abs(v - Mathf.Round(v)) < 0.05f ? Mathf.RoundToInt(v).ToString() : v.ToString("0.###").Replace('.', ',');

        /// <summary>Bierne działanie amuletu/wisiora runy (null – brak).</summary>
        internal static string AmuletText(MagiaRuneId id)
        {
            // An empty description is folded into null, so callers only need to test for null.
            string p = MagiaAmuletPassive.Has(id) ? MagiaAmuletPassive.Describe(id) : null;
            return string.IsNullOrEmpty(p) ? null : p;
        }

        /// <summary>
        /// Slot code 1 is the weapon, the same code RefHeader passes to MagiaEnchant.CostText for
        /// the weapon cost.
        /// </summary>
        internal static string WeaponText(MagiaRuneId id)
        {
            return MagiaEnchant.Effect((byte)id, 1);
        }

        /// <summary>
        /// Slot code 2 is the armour, matching the armour cost in RefHeader.
        /// </summary>
        internal static string ArmourText(MagiaRuneId id)
        {
            return MagiaEnchant.Effect((byte)id, 2);
        }

        /// <summary>
        /// Returns null, with upkeep null, when the rune has no entry in PillarRune.All or the
        /// entry is null. Upkeep is only filled when it is above zero, so a zero-upkeep pillar rune
        /// gets no right-hand text.
        /// </summary>
        internal static string PillarText(MagiaRuneId id, out string upkeep)
        {
            upkeep = null;
            if (!PillarRune.All.TryGetValue(id, out PillarRune p) || p == null) return null;
            if (p.Upkeep > 0f) upkeep = "do " + Num(p.Upkeep) + " eitru/s";
            return p.Desc;
        }

        /// <summary>Numery bindrun, do których należy ta runa.</summary>
        internal static List<int> BindrunesOf(MagiaRuneId id)
        {
            // The list is copied from whatever BindsForCard yields, so callers get a list they can
            // count and index.
            List<int> r = new List<int>(2);
            foreach (int s in MagiaBindrune.BindsForCard(id)) r.Add(s);
            return r;
        }

        /// <summary>
        /// Rune order in every reference tab is the order of Cards.
        /// </summary>
        internal static IEnumerable<MagiaRuneId> AllRunes()
        {
            for (int i = 0; i < Cards.Length; i++) yield return Cards[i].StatsId;
        }

        /// <summary>Amulety/wisiory: działanie bierne.</summary>
        internal static List<RefRow> AmuletRows()
        {
            // Every rune gets a row; runes without an amulet effect show a placeholder in the
            // muted style instead of being skipped.
            List<RefRow> rows = new List<RefRow>();
            foreach (MagiaRuneId id in AllRunes())
            {
                string t = AmuletText(id);
                rows.Add(new RefRow
                {
                    Rune = id, Name = RuneName(id),
                    Text1 = t ?? "brak działania amuletu",
                    Muted = t == null,
                });
            }
            return rows;
        }

        /// <summary>Bronie i zbroje: dwie kolumny.</summary>
        internal static List<RefRow> ArmsRows()
        {
            // Both columns are always filled, because every rune is listed for weapon and armour;
            // Text2 being non-null is what makes DrawReference give the row a second line.
            List<RefRow> rows = new List<RefRow>();
            foreach (MagiaRuneId id in AllRunes())
                rows.Add(new RefRow
                {
                    Rune = id, Name = RuneName(id),
                    Label1 = "Broń", Text1 = WeaponText(id),
                    Label2 = "Zbroja", Text2 = ArmourText(id),
                });
            return rows;
        }

        /// <summary>Słupy: jak działa umieszczona w nim runa.</summary>
        internal static List<RefRow> PillarRows()
        {
            List<RefRow> rows = new List<RefRow>();
            foreach (MagiaRuneId id in AllRunes())
            {
                // The upkeep string goes to the Right column, which DrawReference only gives width
                // on the Slupy tab.
                string u;
                string t = PillarText(id, out u);
                rows.Add(new RefRow
                {
                    Rune = id, Name = RuneName(id),
                    Text1 = t ?? "Nie osadza się w słupie.",
                    Right = u, Muted = t == null,
                });
            }
            return rows;
        }

        /// <summary>Podtytuł zakładki.</summary>
        internal static string RefHeader(MainTab t)
        {
            // Num(5f) prints as "5". Tabs not handled here get an empty subtitle.
            switch (t)
            {
                case MainTab.Amulety:
                    return "Działanie bierne amuletu / wisiora wg runy – działa sam po założeniu, gdy naładowany (wyłączysz go w panelu U). Zużycie " + Num(5f) + "/100 ładunku na sekundę, także podczas oczekiwania na okazję. Efekt i poziom (P1–P3) wybierasz w Kręgu runicznym (Zaklinanie); amulet i pierścień mają własny zapas. Pierścień z tą samą runą czeka bez zużycia, gdy działa ona już z amuletu. Gebo przekazuje energię zgodnie ze swoim opisem.";
                case MainTab.Bronie:
                    return "Zaklęcie runą na broni lub zbroi. Koszt: broń " + MagiaEnchant.CostText(1) + "; zbroja " + MagiaEnchant.CostText(2) + ".";
                case MainTab.Slupy:
                    return "Działanie runy osadzonej w słupie (2 pola, wspólna pula eitru).";
                default:
                    return "";
            }
        }


        /// <summary>Wybór efektu runy w Kręgu runicznym.</summary>
        internal static string EnchantChoicesText(MagiaRuneId id)
        {
            // The two leading newlines separate this block from text it is appended to.
            return "\n\nWybór efektu (Krąg runiczny → Zaklinanie)\n" + MagiaEnchantLevels.BookText((byte)id);
        }

        /// <summary>Działanie runy w amulecie, broni, zbroi i słupie.</summary>
        internal static string PassiveScopesText(MagiaRuneId id)
        {
            // Always four lines in the fixed order amulet, weapon, armour, pillar; pillar upkeep
            // is appended in parentheses only when PillarText supplied it.
            StringBuilder b = new StringBuilder();
            string amulet = AmuletText(id);
            b.Append("Amulet: ").Append(amulet ?? "brak działania");
            b.Append("\nBroń: ").Append(WeaponText(id));
            b.Append("\nZbroja: ").Append(ArmourText(id));
            string up;
            string slup = PillarText(id, out up);
            b.Append("\nSłup: ").Append(slup ?? "nie osadza się w słupie.");
            if (up != null) b.Append(" (").Append(up).Append(")");
            return b.ToString();
        }

        /// <summary>Bindruny, do których należy runa.</summary>
        internal static string BindrunesText(MagiaRuneId id)
        {
            List<int> owner = BindrunesOf(id);
            // A rune with no bindrune gets one explanatory sentence instead of an empty string.
            if (owner.Count == 0) return RuneName(id) + " nie należy do żadnej bindruny.";
            StringBuilder b = new StringBuilder();
            foreach (int s in owner)
            {
                // The newline goes before every entry except the first, so there is no trailing
                // newline.
                if (b.Length > 0) b.Append('\n');
                b.Append(MagiaBindrune.Name(s)).Append(" (").Append(MagiaBindrune.Pair(s)).Append(")");
            }
            return b.ToString();
        }

        private float DrawHeader(Rect root, float inner)
        {
            // The header spans from root.y + 14 for a 46k title plus a 24k subtitle;
            // HeaderBottomOf must stay consistent with these sizes.
            float y = root.y + 14f;
            float k = UiScale;
            GUI.Label(new Rect(root.x + inner * 2f, y, root.width * 0.4f, 46f * k), "Grimuar Run", _titleStyle);
            GUI.Label(new Rect(root.x + inner * 2f + 2f, y + 46f * k, root.width * 0.4f, 24f * k), "Magia Runiczna 0.42.218", _subStyle);
            float bw = 46f * k;
            // zakładki układane od prawej krawędzi
            float x = root.xMax - inner * 2f;
            // Iterating from the last tab down while x moves left puts tab 0 leftmost. Each button
            // is its label width plus 36k, followed by an 8 px gap.
            for (int i = MainTabNames.Length - 1; i >= 0; i--)
            {
                string label = MagiaLang.Tr(MainTabNames[i]);
                float w = _lvlOff.CalcSize(new GUIContent(label)).x + 36f * k;
                x -= w;
                Rect b = new Rect(x, y + 6f, w, bw);
                bool sel = (int)_mainTab == i;
                if (GUI.Button(b, label, sel ? _lvlOn : _lvlOff))
                {
                    _mainTab = (MainTab)i;
                    // Switching tabs resets the reference scroll so the new tab opens at the top.
                    _refScroll = Vector2.zero;
                }
                if (sel)
                {
                    DrawBorder(b, 2f, _goldSoft);
                }
                x -= 8f;
            }
            float bottom = HeaderBottomOf(root, k);
            GUI.DrawTexture(new Rect(root.x + inner * 2f, bottom, root.width - inner * 4f, 2f), _goldSoft);
            // The 12 px below the gold line is the same offset ColorRowRect adds to
            // HeaderBottomOf.
            return bottom + 12f;
        }


        /// <summary>Skala panelu wg wysokości okna gry.</summary>
        private static float UiScale { get { return MagiaUiScaleRules.Panel(Screen.height); } }

        /// <summary>Ten sam przelicznik co UiScale, ale dla dowolnej wysokości okna.</summary>
        internal static float UiScaleFor(float screenHeight) { return MagiaUiScaleRules.Panel(screenHeight); }

        /// <summary>Pełny prostokąt Grimuara dla podanego okna gry, z marginesem 3 %.</summary>
        internal static Rect RootRect(float sw, float sh)
        {
            // Example: a 1920×1080 window gives mx = Round(57.6) = 58 and my = Round(32.4) = 32,
            // so the rect is (58, 32, 1804, 1016).
            float mx = Mathf.Round(sw * 0.03f);
            float my = Mathf.Round(sh * 0.03f);
            return new Rect(mx, my, sw - mx * 2f, sh - my * 2f);
        }

        /// <summary>Margines wewnątrz Grimuara.</summary>
        internal static float InnerOf(Rect root)
        {
            // 1.2 % of the width, clamped to 16–36 and rounded; the 1804-wide root above gives
            // Round(21.648) = 22.
            return Mathf.Round(Mathf.Clamp(root.width * 0.012f, 16f, 36f));
        }

        /// <summary>Dolna krawędź nagłówka (tytuł + pasek zakładek).</summary>
        internal static float HeaderBottomOf(Rect root, float k)
        {
            // 76k covers the 46k title and 24k subtitle rows drawn by DrawHeader, plus 6k.
            return root.y + 14f + 76f * k;
        }

        /// <summary>Prostokąt rzędu kolorów run dla podanego okna gry.</summary>
        internal static Rect ColorRowRect(float sw, float sh)
        {
            // Repeats the math of DrawHeader and DrawColorRow without drawing: y is header bottom
            // + 12 (DrawHeader's return) + 2k (DrawColorRow's offset). Changing sizes in those
            // methods requires changing them here too.
            Rect root = RootRect(sw, sh);
            float k = UiScaleFor(sh);
            float sz = 44f * k;
            float gap = 10f * k;
            float bottom = GrimuarUI.HeaderBottomOf(root, k);
            float y = bottom + 12f + 2f * k;
            return new Rect(root.x + InnerOf(root), y, MagiaRuneColorRow.Width(sz, gap), sz);
        }

        private float DrawColorRow(Rect area)
        {
            float k = UiScale;
            float sz = 44f * k;
            float gap = 10f * k;
            // Draw returns the clicked colour index, or a negative value when nothing was clicked.
            int click = MagiaRuneColorRow.Draw(area.x, area.y + 2f * k, sz, gap, MagiaRuneColor.LocalNo, true);
            // Clicking the colour already in use does nothing, so no store or log happens.
            if (click >= 0 && click != MagiaRuneColor.LocalNo)
            {
                bool wrote = MagiaRuneColor.Store(MagiaRuneColor.Own, click);
                // The log call is keyed and throttled, so repeated clicks do not flood the log; it
                // records whether Store reported writing the value.
                MagiaLog.Throttled("kolor.ksiega.klik", "Księga: wybrano kolor run " + MagiaRuneColor.LocalNo + " (KolorRunV1 " + (wrote ? "zapisany" : "NIE zapisany") + ")", 0.5f, LogLevel.Info);
            }
            // Runs every frame, not only on clicks; a warning is logged whenever Diagnose returns
            // text.
            string diag = MagiaRuneColorClick.Diagnose();
            if (diag != null) MagiaRunicznaPlugin.Log.LogWarning(diag);
            return area.y + sz + 12f * k;
        }

        /// <summary>
        /// Example at k = 1: 20 cards need 20 × 62 − 10 = 1230 px. If that exceeds the area width,
        /// the strip becomes a horizontal scroll view and is 18 px taller for the scrollbar.
        /// </summary>
        private float DrawIconStrip(Rect area)
        {
            float k = UiScale;
            float icon = 52f * k;
            float gap = 10f * k;
            float tab = 5f * k;
            // scroll tylko wtedy, gdy ikony nie mieszczą się w szerokości
            float need = Cards.Length * (icon + gap) - gap;
            bool scroll = need > area.width;
            float stripH = icon + tab + 8f + (scroll ? 18f : 0f);
            Rect iconArea = new Rect(area.x, area.y, area.width, stripH);
            if (scroll) _stripScroll = GUI.BeginScrollView(iconArea, _stripScroll, new Rect(0f, 0f, need, icon + tab + 8f), true, false);
            // Inside the scroll view, coordinates are relative to its content and start at 0;
            // without scrolling, they are the area's absolute position.
            float y0 = scroll ? 0f : area.x;
            float y1 = scroll ? 0f : area.y;
            for (int i = 0; i < Cards.Length; i++)
            {
                Rect icR = new Rect(y0 + i * (icon + gap), y1, icon, icon);
                bool sel = i == _selected;
                bool unlocked = TryFindRune(Cards[i], out int ul);
                GUI.DrawTexture(icR, sel ? _cardSel : _slotBg);
                DrawBorder(icR, sel ? 3f : 1f, sel ? _goldSoft : _silverDim);
                DrawIcon(new Rect(icR.x + 2f, icR.y + 2f, icR.width - 4f, icR.height - 4f), i, Cards[i]);
                // The level bar under the icon fills ul/4 of the inner width, clamped to 1: level
                // 2 fills half, level 4 or more fills all of it.
                if (unlocked && ul >= 1)
                    GUI.DrawTexture(new Rect(icR.x + 6f, icR.yMax + 3f, (icR.width - 12f) * Mathf.Clamp01(ul / 4f), tab), _lvlBgOn);
                // The empty-label button carries the tooltip text, and GUIStyle.none keeps it
                // invisible over the drawn icon.
                GUIContent tip = new GUIContent("", Cards[i].ShortName + (unlocked ? "  ·  odblokowana" : "  ·  zablokowana"));
                if (GUI.Button(icR, tip, GUIStyle.none)) SelectRune(i);
            }
            if (scroll) GUI.EndScrollView();
            // GUI.tooltip is read after EndScrollView, so the box is drawn outside the scroll
            // clip, offset from the mouse.
            if (!string.IsNullOrEmpty(GUI.tooltip))
            {
                Vector2 m = Event.current.mousePosition;
                Vector2 sz = _barLabel.CalcSize(new GUIContent(GUI.tooltip));
                Rect tr = new Rect(m.x + 16f, m.y + 18f, sz.x + BookTextPad, sz.y + 8f);
                GUI.DrawTexture(tr, _panelBg);
                DrawBorder(tr, 1f, _goldSoft);
                GUI.Label(new Rect(tr.x + 10f, tr.y + 4f, sz.x, sz.y), GUI.tooltip, _barLabel);
            }
            return iconArea.yMax + 8f;
        } // DrawIconStrip

        private void DrawReference(Rect area)
        {
            GUI.DrawTexture(area, _cardBg);
            DrawBorder(area, 1f, _silver);
            float k = UiScale;
            float margin = 18f * k;
            Rect inner = new Rect(area.x + margin, area.y + margin, area.width - margin * 2f, area.height - margin * 2f);
            // Tabs with their own layout return early; every other tab falls through to the row
            // table below.
            if (_mainTab == MainTab.Bindruny) { DrawBindrunes(inner); return; }
            if (_mainTab == MainTab.Eitr) { DrawEitrTab(inner); return; }
            if (_mainTab == MainTab.Samouczek) { DrawTutorialTab(inner); return; }
            if (_mainTab == MainTab.Grafika) { DrawGraphicsTab(inner); return; }
            if (_mainTab == MainTab.Funkcje) { DrawFeaturesTab(inner); return; }
            if (_mainTab == MainTab.Drzewka) { DrawBookTrees(inner); return; }
            if (_mainTab == MainTab.Dziennik) { DrawJournalTab(inner); return; }
            if (_mainTab == MainTab.Swiat) { DrawWorldTab(inner); return; }
            string text = RefHeader(_mainTab);
            float hh = CalcH(text, _detailMutedLeft, inner.width);
            GUI.Label(new Rect(inner.x, inner.y, inner.width, hh), text, _detailMutedLeft);
            Rect scrollArea = new Rect(inner.x, inner.y + hh + 10f, inner.width, inner.height - hh - 10f);
            // Any tab reaching this point that is not Amulety or Bronie gets pillar rows.
            List<RefRow> rows = _mainTab == MainTab.Amulety ? AmuletRows()
                : (_mainTab == MainTab.Bronie ? ArmsRows() : PillarRows());
            float iconSz = 52f * k;
            float nameW = TutGlyphLeftX * k;
            // The label column exists only on Bronie and the right-hand upkeep column only on
            // Slupy; on other tabs both are zero width.
            float colW = (_mainTab == MainTab.Bronie ? 96f : 0f) * k;
            float colR = (_mainTab == MainTab.Slupy ? TutWallY : 0f) * k;
            // 24 is left for the vertical scrollbar and 16 for the gap after the icon; the
            // remaining width is for the wrapped text.
            float textW = scrollArea.width - 24f - iconSz - 16f - nameW - colW - colR;
            float total = 0f;
            float[] rowH = new float[rows.Count];
            // The first pass measures each row so the scroll view's content height is known before
            // anything is drawn; the draw pass reuses rowH so both passes agree.
            for (int i = 0; i < rows.Count; i++)
            {
                RefRow row = rows[i];
                float t1 = CalcH(row.Text1, _detailBody, textW);
                float t2 = row.Text2 != null ? CalcH(row.Text2, _detailBody, textW) + 6f : 0f;
                // A row is as tall as its tallest part, icon, wrapped name or the two texts with 6
                // px between them, plus 14k padding.
                rowH[i] = Mathf.Max(Mathf.Max(iconSz, CalcH(row.Name, _detailHead, nameW)), t1 + t2) + 14f * k;
                total += rowH[i];
            }
            _refScroll = GUI.BeginScrollView(scrollArea, _refScroll, new Rect(0f, 0f, scrollArea.width - 24f, total), false, true);
            float y = 0f;
            for (int r = 0; r < rows.Count; r++)
            {
                RefRow row = rows[r];
                int idx = CardIndexOf(row.Rune);
                Rect icon = new Rect(0f, y + 4f, iconSz, iconSz);
                GUI.DrawTexture(icon, _slotBg);
                // A rune missing from Cards keeps only the empty slot background.
                if (idx >= 0) DrawIcon(icon, idx, Cards[idx]);
                GUI.Label(new Rect(iconSz + 16f, y + 4f, nameW, Mathf.Max(iconSz, CalcH(row.Name, _detailHead, nameW))), row.Name, _detailHead);
                float tx = iconSz + 16f + nameW;
                GUIStyle st = row.Muted ? _detailMutedLeft : _detailBody;
                if (row.Label1 != null) GUI.Label(new Rect(tx, y + 6f, colW, PillarRuneGap * k), row.Label1, _barLabel);
                float h1 = DrawWrapped(tx + colW, y + 6f, textW, row.Text1, st);
                if (row.Text2 != null)
                {
                    if (row.Label2 != null) GUI.Label(new Rect(tx, y + 12f + h1, colW, PillarRuneGap * k), row.Label2, _barLabel);
                    DrawWrapped(tx + colW, y + 12f + h1, textW, row.Text2, _detailBody);
                }
                if (row.Right != null) GUI.Label(new Rect(scrollArea.width - 24f - colR, y + 6f, colR, PillarRuneGap * k), row.Right, _barLabel);
                y += rowH[r];
                // The separator sits 6k above the next row's top, inside the 14k padding of the
                // current row.
                GUI.DrawTexture(new Rect(0f, y - 6f * k, scrollArea.width - PillarRuneGap, 1f), _silverDim);  // cienka kreska między wierszami
            }
            GUI.EndScrollView();
        } // DrawReference

        // ----- zakładka Bindruny: dwie runy składają się w bindrunę -----
        /// <summary>Wysokość karty bindruny dla danej wysokości opisu.</summary>
        internal static float BindCardHeight(float textH, float k)
        {
            // 106k is where DrawBindrunes starts the description, under the name and rune icons;
            // the card is at least glyph + 40 tall when the text is short.
            return Mathf.Max(BindGlyphSize(k) + 40f, 106f * k + textH + 18f * k);
        }

        /// <summary>Rozmiar glifu bindruny.</summary>
        internal static float BindGlyphSize(float k)
        {
            return TutGlyphLeftX * k;
        }

        /// <summary>Dodatek na dłuższą nazwę bindruny: rośnie wysokość nagłówka – treść schodzi o tyle w dół, by nie nachodzić.</summary>
        private float BindNameExtra(string name, float tw, float k)
        {
            // Zero while the name fits in one 40k header line; any extra wrapped height is
            // returned so icons and description move down by it.
            return Mathf.Max(0f, CalcH(name, _detailHead, tw) - 40f * k);
        }

        private void DrawBindrunes(Rect inner)
        {
            // One card per entry in BindStrokes; card b shows bindrune number 24 + b.
            int n = MagiaRuneGlyphTable.BindStrokes.Length;
            float k = UiScale;
            float gap = 16f;
            float vw = inner.width - 24f;
            float glyph = BindGlyphSize(k);
            float nameW = BookTextPad + glyph + 28f;
            float tw = vw - nameW - BookTextPad;
            string[] tx = new string[n];
            float[] hh = new float[n];
            float total = 0f;
            for (int b = 0; b < n; b++)
            {
                // Descriptions come from the first rune of the pair; a null description is drawn
                // as empty.
                tx[b] = MagiaBindrune.GrimuarText(BindPair(24 + b)[0]) ?? "";
                hh[b] = BindCardHeight(CalcH(tx[b], _detailBody, tw), k) + BindNameExtra(MagiaBindrune.Name(24 + b), tw, k);
                total += hh[b] + (b > 0 ? gap : 0f);
            }
            // Content height is at least the view height, and a vertical scrollbar is requested
            // only when the cards overflow it.
            _bindOuter = GUI.BeginScrollView(inner, _bindOuter, new Rect(0f, 0f, vw, Mathf.Max(total, inner.height - 2f)), false, total > inner.height);
            float y = 0f;
            for (int b = 0; b < n; b++)
            {
                // Must use the same 24 + b numbering as the measuring loop so hh[b] matches the
                // card.
                int s = 24 + b;           // numery bindrun
                Rect card = new Rect(0f, y, vw, hh[b]);
                GUI.DrawTexture(card, _panelBg);
                DrawBorder(card, 1f, _silverDim);
                Rect icon = new Rect(card.x + BookTextPad, card.y + BookTextPad, glyph, glyph);
                GUI.DrawTexture(icon, _slotBg);
                DrawBorder(icon, 2f, _goldSoft);
                Texture2D gtex = MagiaBindrune.GlyphTexture(s);
                if (gtex != null) GUI.DrawTexture(new Rect(icon.x + 8f, icon.y + 8f, glyph - 16f, glyph - 16f), gtex, ScaleMode.ScaleToFit);
                float x0 = card.x + nameW;
                float extra = BindNameExtra(MagiaBindrune.Name(s), tw, k);
                GUI.Label(new Rect(x0, card.y + 16f, tw, 40f * k + extra), MagiaBindrune.Name(s), _detailHead);
                MagiaRuneId[] pair = BindPair(s);
                float cx = x0;
                for (int j = 0; j < pair.Length; j++)
                {
                    int idx = CardIndexOf(pair[j]);
                    Rect ir = new Rect(cx, card.y + 56f * k + extra, 40f * k, 40f * k);
                    GUI.DrawTexture(ir, _slotBg);
                    if (idx >= 0) DrawIcon(ir, idx, Cards[idx]);
                    // The first rune's name ends with "  +" so the pair reads as "A  +  B". cx
                    // then advances past the icon, the 8 px gap and the measured name.
                    string nm = RuneName(pair[j]) + (j == 0 ? "  +" : "");
                    float wnm = _barLabel.CalcSize(new GUIContent(nm)).x;
                    GUI.Label(new Rect(ir.xMax + 8f, ir.y, wnm + 4f, ir.height), nm, _barLabel);
                    cx = ir.xMax + 16f + wnm;
                }
                DrawWrapped(x0, card.y + 106f * k + extra, tw, tx[b], _detailBody); // opis pod ikonami
                y += hh[b] + gap;
            }
            GUI.EndScrollView();
        } // DrawBindrunes

        /// <summary>Tabela liczb runy z konfiguracji i specyfikacji; przy draw == false tylko liczy wysokość.</summary>
        private float LevelTable(float y0, float tw, MagiaRuneId id, int myLevel, bool draw)
        {
            // When draw is false, nothing is drawn but the returned height is identical, so
            // callers can size a scroll view first and then draw with the same arguments.
            List<MagiaLevelTable.Row> rows = MagiaLevelTable.For(id);
            float k = UiScale;
            float y = y0;
            if (rows.Count == 0)
            {
                float nh = CalcH("Ta runa nie ma dodatkowych liczb w konfiguracji ani w specyfikacji.", _detailBody, tw);
                if (draw) GUI.Label(new Rect(0f, y, tw, nh), "Ta runa nie ma dodatkowych liczb w konfiguracji ani w specyfikacji.", _detailBody);
                // Empty tables take the height of the explanatory sentence plus 12.
                return nh + 12f;
            }
            // The label column takes TutTriScale of the width and values get the rest.
            float xl = tw * TutTriScale;
            float xr = tw - xl;
            float head = _detailHead.lineHeight + 10f;
            if (draw) { GUI.Label(new Rect(0f, y, xl, head), "Liczba", _detailHead); GUI.Label(new Rect(xl, y, xr, head), "Wartość", _detailHead); }
            y += head + 4f;
            for (int i = 0; i < rows.Count; i++)
            {
                MagiaLevelTable.Row row = rows[i];
                string fixedVal = MagiaLevelTable.Fixed(row);
                // Each row is as tall as its taller wrapped cell plus 8k; a 1 px line is drawn at
                // its bottom.
                float h = Mathf.Max(CalcH(row.Label, _detailBody, xl - 12f), CalcH(fixedVal, _detailBody, xr - 8f)) + 8f * k;
                if (draw)
                {
                    GUI.Label(new Rect(0f, y + 2f, xl - 12f, h), row.Label, _detailBody);
                    GUI.Label(new Rect(xl, y + 2f, xr - 8f, h), fixedVal, _detailBody);
                    GUI.DrawTexture(new Rect(0f, y + h - 1f, tw, 1f), _silverDim);
                }
                y += h;
            }
            const string note = "Liczby z konfiguracji runy (na serwerze – z serwera) i ze specyfikacji. Runa nie ma poziomów: odblokowana działa z pełną mocą.";
            float nh2 = CalcH(note, _detailMutedLeft, tw);
            if (draw) GUI.Label(new Rect(0f, y + 8f, tw, nh2), note, _detailMutedLeft);
            // The returned height counts from y0 to the end of the note plus BookTextPad.
            return y - y0 + nh2 + BookTextPad;
        }
        internal static MagiaRuneId[] BindPair(int id)
        {
            // Only numbers 24–31 have pairs; any other number gets an empty array, so loops over
            // the pair draw nothing.
            switch (id)
            {
                case 31: return new[] { MagiaRuneId.Raidho, MagiaRuneId.Laguz };
                case 30: return new[] { MagiaRuneId.Algiz, MagiaRuneId.Ingwaz };
                case 29: return new[] { MagiaRuneId.Uruz, MagiaRuneId.Tiwaz };
                case 28: return new[] { MagiaRuneId.Wunjo, MagiaRuneId.Dagaz };
                case 27: return new[] { MagiaRuneId.Thurisaz, MagiaRuneId.Kenaz };
                case 26: return new[] { MagiaRuneId.Dagaz, MagiaRuneId.Light };
                case 25: return new[] { MagiaRuneId.Laguz, MagiaRuneId.Kenaz };
                case 24: return new[] { MagiaRuneId.Eihwaz, MagiaRuneId.Jeran };
                default: return new MagiaRuneId[0];
            }
        }

        private static int CardIndexOf(MagiaRuneId id)
        {
            // Linear search in Cards order; −1 means not found, and callers then skip drawing the
            // icon.
            for (int i = 0; i < Cards.Length; i++) if (Cards[i].StatsId == id) return i;
            return -1;
        }

        // ---------------- Samouczek

        /// <summary>Koło z gładką krawędzią (i pierścień z pustym środkiem, gdy inner &gt; 0).</summary>
        private static Texture2D TutCircle(int n, float inner)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Texture2D tex = t;
            Color32[] px = new Color32[n * n];
            // c is the pixel centre. Alpha fades to zero over 1.6 px around the outer radius c −
            // 0.5, which gives the smooth edge.
            float c = (n - 1) * 0.5f, fade = 1.6f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // Example, n = 128: c = 63.5 and outer = 63, so a pixel at r = 62.2 gets alpha
                    // (63 − 62.2) / 1.6 = 0.5, about 128.
                    float outer = (c - 0.5f), ri = outer * inner;
                    float a = Mathf.Clamp01((outer - r) / fade);
                    // With inner > 0, alpha also fades in from the radius outer × inner, cutting a
                    // hole and giving a ring.
                    if (inner > 0f) a = Mathf.Min(a, Mathf.Clamp01((r - ri) / fade));
                    // Pixels are white so GUI.color can tint them to any colour.
                    px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            tex.SetPixels32(px);
            // Apply's second argument makes the texture no longer readable from script once
            // uploaded.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Pionowy gradient jednopikselowy.</summary>
        private static Texture2D TutGradient(Color top, Color bottom)
        {
            Texture2D t = new Texture2D(1, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Texture2D tex = t;
            // Unity textures start at the bottom row, so y = 0 gets the bottom colour and y = 31
            // the top colour.
            for (int y = 0; y < 32; y++) tex.SetPixel(0, y, Color.Lerp(bottom, top, y / 31f));
            tex.Apply(false, true);
            return tex;
        }

        private void EnsureTutArt()
        {
            // Textures are static and created only when missing, so all instances share them and
            // they are built once.
            if (s_tutDisc == null) s_tutDisc = TutCircle(128, 0f);
            if (s_tutRing == null) s_tutRing = TutCircle(128, TutPentScale);
            if (s_tutBoardGrad == null) s_tutBoardGrad = TutGradient(TutBoardTop, TutBoardBot);
            if (s_tutIllGrad == null) s_tutIllGrad = TutGradient(TutIllTop, TutIllBot);
            if (s_tutGoldTex == null) s_tutGoldTex = Solid(TutGold);
            if (s_tutGoldDim == null) s_tutGoldDim = Solid(TutEdge);
            // style samouczka odtwarzane, gdy zmieni się styl treści panelu
            if (_tutBody == null || _tutBase != _detailBody)
            {
                _tutBase = _detailBody;
                // _tutSmallGold is cleared together with the other styles so a copy built from the
                // old base is not kept.
                _tutSmallGold = null;
                _tutTitle = new GUIStyle(_detailHead) { fontStyle = FontStyle.Bold, wordWrap = false,
                    normal = { textColor = TutGold } };
                _tutBody = new GUIStyle(_detailBody) { wordWrap = true, normal = { textColor = TutCream } };
                _tutSmall = new GUIStyle(_detailBody) { wordWrap = false, normal = { textColor = TutMute } };
                _tutLabel = new GUIStyle(_detailBody) { wordWrap = true, richText = false, normal = { textColor = TutCream } };
            }
        }

        // --- proste kształty samouczka
        private static void TutDisc(Rect r, Color c)
        {
            // GUI.color is saved and restored so the tint does not leak into later drawing.
            Color keep = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, s_tutDisc);
            GUI.color = keep;
        }

        private static void TutRing(Rect r, Color c)
        {
            Color keep = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, s_tutRing);
            GUI.color = keep;
        }

        private static void TutRound(Rect r, Color c, float rad)
        {
            // With zero border widths and four equal radii, this DrawTexture overload draws a
            // filled rounded rectangle in colour c.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, Vector4.zero, new Vector4(rad, rad, rad, rad));
        }

        private static void TutRoundLine(Rect r, Color c, float w, float rad)
        {
            // Non-zero border widths make the same overload draw only a rounded outline w pixels
            // thick.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, new Vector4(w, w, w, w), new Vector4(rad, rad, rad, rad));
        }

        private static void TutLine(Vector2 a, Vector2 b, float w, Color c)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Segments shorter than half a pixel are skipped.
            if (len < 0.5f) return;
            Matrix4x4 keep = GUI.matrix;
            Color keepC = GUI.color;
            // The GUI matrix is rotated about a so a horizontal bar of length len, centred on the
            // line, lands along a→b. The matrix and colour are restored afterwards.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, a);
            GUI.color = c;
            GUI.DrawTexture(new Rect(a.x, a.y - w * 0.5f, len, w), Texture2D.whiteTexture);
            GUI.color = keepC;
            GUI.matrix = keep;
        }

        private static void TutArrow(Vector2 from, Vector2 tip, float w, float head, Color c)
        {
            TutLine(from, tip, w, c);
            // dir points from the tip back toward the start, so both barbs open backwards. Each
            // barb is head long along dir and 0.6 × head to the side.
            Vector2 dir = (from - tip).normalized;
            Vector2 perp = new Vector2(-dir.y, dir.x);
            TutLine(tip, tip + dir * head + perp * head * 0.6f, w, c);
            TutLine(tip, tip + dir * head - perp * head * 0.6f, w, c);
        }

        // --- prostokąt i punkt w skali zakładki
        private Rect Rr(float x, float y, float w, float h)
        {
            // Converts the tab's own units to screen space: offset by _ix, _iy and scaled by _is.
            // With _is = 2, Rr(10, 5, 20, 10) gives (_ix + 20, _iy + 10, 40, 20).
            return new Rect(_ix + x * _is, _iy + y * _is, w * _is, h * _is);
        }

        /// <summary>
        /// Same mapping as Rr for a single point.
        /// </summary>
        private Vector2 Pv(float x, float y)
        {
            return new Vector2(_ix + x * _is, _iy + y * _is);
        }
    }
}
