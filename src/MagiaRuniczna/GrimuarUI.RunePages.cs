/*
 * Draws the rune book of the Grimuar window with Unity's immediate-mode GUI: an atlas grid of rune
 * slots with a glyph colour row beneath it, and a detail page for one rune with underlined section
 * tabs, an unlock ritual block while the rune is not owned, and scrollable section text. Clicking
 * an atlas slot calls SelectRune, and DrawBookPage then renders the card it is given. Both pages
 * share _bookTextScroll, which is reset whenever the rune or tab changes, and _bookSection picks
 * between memoised section text (tabs 0–4) and the measured detail tabs (5 and up). Every tinted
 * or rotated draw saves GUI.color or GUI.matrix and restores it, so later draws are unaffected.
 * Sizes scale with UiScale.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// Quiet book page fonts and responsive tabs.
    public partial class GrimuarUI
    {
        /// <summary>
        /// Lays out up to 24 slots from BookOrder in a 4-column by 6-row grid under a centred title
        /// and rule, then fills the bottom padB strip with the colour row.
        /// </summary>
        private void DrawBookAtlas(Rect page)
        {
            float k = UiScale;
            // With _bookArt present the page rect is used edge to edge; without it a 16-pixel
            // margin is applied on every side.
            float lm = _bookArt != null ? 0f : 16f;
            float rm = lm, tm = lm, bm = lm, padB = 64f * k;
            float titleH = 44f * k;
            Rect cb = new Rect(page.x + lm, page.y + tm, page.width - lm - rm,
                page.height - tm - bm);
            GUI.Label(new Rect(cb.x, cb.y, cb.width, titleH), "Grimuar Run", BookCentered(_bookTitle));
            DrawBookRule(new Rect(cb.x, cb.y + titleH + 2f, cb.width, 1f));
            float top = cb.y + titleH + 10f * k;
            // The grid height leaves room for the title, the gap under it, the colour strip and a
            // further 8k spacer.
            Rect grid = new Rect(cb.x, top, cb.width, cb.height - titleH - 10f * k - padB - 8f * k);
            // Three gaps separate four columns. With k = 1 and a 400-pixel grid, cellW = (400 −
            // 18) / 4 = 95.5.
            float gapX = 6f * k, cellW = (grid.width - 3f * gapX) / 4f;
            // Five gaps separate six rows. A 600-pixel grid gives cellH = (600 − 30) / 6 = 95.
            float gapY = 6f * k, cellH = (grid.height - 5f * gapY) / 6f;
            MagiaBookState.EnsureLoaded();
            bool testMode = MagiaBookItem.IsTestMode;
            // The loop stops at the shorter of BookOrder and 24, so the six rows never overflow.
            for (int slot = 0; slot < BookOrder.Length && slot < 24; slot++)
            {
                int ri = CardIndexOf(BookOrder[slot]);
                // An order entry with no matching card is skipped, but it still uses its slot
                // position, so the grid shows a gap there.
                if (ri < 0) continue;
                int col = slot % 4, row = slot / 4;
                Rect cell = new Rect(grid.x + col * (cellW + gapX), grid.y + row * (cellH + gapY), cellW, cellH);
                bool sel = ri == _selected;
                // In test mode every slot counts as unlocked and, because of the short-circuit,
                // TryFindRune is not called.
                bool unlocked = testMode || TryFindRune(Cards[ri], out var slotRune);
                bool hover = cell.Contains(Event.current.mousePosition);
                GUI.DrawTexture(cell, sel ? _lvlBgOn : _slotBg);
                // The hover outline is drawn first, and the regular border is then drawn over the
                // same edge. Selected cells get a 2-pixel gold border instead.
                if (hover && !sel) DrawBorder(cell, 1f, _goldSoft);
                DrawBorder(cell, sel ? 2f : 1f, sel ? _goldSoft : _silverDim);
                float nameH = Mathf.Min(26f * k, cell.height * 0.3f);
                // The icon is a square that fits the cell width minus 12 and the height left above
                // the name, and it never drops below 8. For a 95.5×95 cell, nameH = min(26, 28.5)
                // = 26 and iconSize = min(83.5, 63) = 63.
                float iconSize = Mathf.Max(8f, Mathf.Min(cell.width - 12f, cell.height - nameH - 6f));
                Rect icon = new Rect(cell.center.x - iconSize * 0.5f, cell.y + 3f, iconSize, iconSize);
                Color priorTint = GUI.color;
                // Locked runes draw their icon through a grey, semi-transparent tint, and the
                // previous tint is put back right after.
                if (!unlocked) GUI.color = new Color(0.45f, 0.45f, 0.5f, 0.75f);
                DrawIcon(icon, ri, Cards[ri]);
                GUI.color = priorTint;
                string label = unlocked ? Cards[ri].ShortName
                    : "<color=#8a8a92>" + Cards[ri].ShortName + "</color>";
                GUI.Label(new Rect(cell.x + 2f, cell.yMax - nameH - 2f, cell.width - 4f, nameH), label, _bookName);
                // Locked slots get a padlock in the top-right corner. An unlocked slot outside
                // test mode gets a gold underline when its StatsId is MagiaBookState.Active.
                if (!unlocked)
                    DrawLock(new Rect(cell.xMax - 20f * k, cell.y + 4f * k, 16f * k, 16f * k));
                else if (!testMode && MagiaBookState.Active == Cards[ri].StatsId)
                    GUI.DrawTexture(new Rect(cell.x + 6f, cell.yMax - 3f, cell.width - 12f, 2f), _goldSoft);
                // An invisible button covering the whole cell is drawn last. It carries the name
                // and lock state as a tooltip, and a click selects the rune and scrolls its text
                // back to the top.
                if (GUI.Button(cell, new GUIContent("", Cards[ri].ShortName + " · "
                        + (unlocked ? MagiaLang.L("odblokowana", "unlocked") : MagiaLang.L("zablokowana", "locked"))),
                    GUIStyle.none))
                {
                    SelectRune(ri);
                    _bookTextScroll = Vector2.zero;
                }
            }
            DrawBookColors(new Rect(cb.x, cb.yMax - padB, cb.width, padB));
        }

        /// Small gold padlock over a locked slot.
        private void DrawLock(Rect r)
        {
            // Builds the padlock only from white-texture rectangles tinted through GUI.color. The
            // body is the lower 55% of the rect, the shackle is two posts and a top bar, and a
            // dark strip forms the keyhole. For a 16-pixel rect, th = max(1.5, 2.24) = 2.24.
            Color prior = GUI.color;
            GUI.color = new Color(0.85f, 0.72f, 0.42f, 0.95f);
            // Body.
            float w = r.width, h = r.height;
            Rect body = new Rect(r.x, r.y + h * 0.45f, w, h * 0.55f);
            GUI.DrawTexture(body, Texture2D.whiteTexture);
            // Shackle — three edge strips.
            float th = Mathf.Max(1.5f, w * 0.14f);
            GUI.DrawTexture(new Rect(r.x + w * 0.18f, r.y, th, h * 0.48f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - w * 0.18f - th, r.y, th, h * 0.48f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x + w * 0.18f, r.y, w * 0.64f, th), Texture2D.whiteTexture);
            // Keyhole notch in the body.
            GUI.color = new Color(0.15f, 0.1f, 0.05f, 1f);
            GUI.DrawTexture(new Rect(r.center.x - th * 0.5f, body.y + body.height * 0.3f,
                th, body.height * 0.4f), Texture2D.whiteTexture);
            GUI.color = prior;
        }

        /// Quiet section divider: hairline with a small diamond over it.
        private void DrawBookRule(Rect r)
        {
            Color prior = GUI.color;
            GUI.color = new Color(0.82f, 0.66f, 0.36f, 0.55f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), Texture2D.whiteTexture);
            GUI.color = new Color(0.9f, 0.75f, 0.45f, 0.9f);
            float dia = 6f * UiScale;
            // Rotating 45° about the rule's centre point turns the square into a diamond sitting
            // on the hairline. Restoring GUI.matrix afterwards is required, or every later control
            // would be drawn rotated.
            Matrix4x4 prior2 = GUI.matrix;
            GUIUtility.RotateAroundPivot(45f, new Vector2(r.center.x, r.y));
            GUI.DrawTexture(new Rect(r.center.x - dia * 0.5f, r.y - dia * 0.5f, dia, dia),
                Texture2D.whiteTexture);
            GUI.matrix = prior2;
            GUI.color = prior;
        }

        /// <summary>
        /// Draws the caption and a centred row of ten swatches through MagiaRuneColorRow.Draw, and
        /// stores the player's pick.
        /// </summary>
        private void DrawBookColors(Rect area)
        {
            float k = UiScale;
            float gap = 6f * k;
            GUI.Label(new Rect(area.x, area.y, area.width, 25f * k), "Kolor znaków", BookCentered(_bookSmall));
            int n = 10;
            // Each swatch is at most 30k wide and shrinks so ten of them plus their gaps fit the
            // width. With k = 1 and a 400-pixel area, s = min(30, 34) = 30 and the row is 10 × 36
            // − 6 = 354 wide, so it starts 177 pixels left of centre.
            float s = Mathf.Min(30f * k, area.width / n - gap);
            int sel = MagiaRuneColorRow.Draw(
                area.center.x - (n * (s + gap) - gap) * 0.5f,
                area.y + 30f * k,
                s,
                gap,
                MagiaRuneColor.LocalNo,
                true);
            // A negative result, or the colour already in use, leaves the stored colour untouched.
            if (sel < 0 || sel == MagiaRuneColor.LocalNo)
            {
                return;
            }

            // The outcome of Store goes to a throttled log entry keyed by its own id, with a
            // different text for success and failure.
            bool saved = MagiaRuneColor.Store(MagiaRuneColor.Own, sel);
            MagiaLog.Throttled(
                "kolor.ksiega.klik",
                "Księga: kolor znaków " + sel + (saved ? " zapisany" : " — zapis nie powiódł się"),
                0.5f,
                LogLevel.Info);
        }

        /// <summary>
        /// Each source style gets one centred, word-wrapping copy held in _centered. Font and size
        /// are copied on every call, so scale changes to the source are followed; other later
        /// changes to the source are not.
        /// </summary>
        private GUIStyle BookCentered(GUIStyle st)
        {
            if (!_centered.TryGetValue(st, out var s))
            {
                s = new GUIStyle(st) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                _centered[st] = s;
            }
            s.fontSize = st.fontSize;
            s.font = st.font;
            return s;
        }

        /// Returns the height consumed in book-area coordinates.
        private float DrawBookUnlock(Rect area, RuneCard card)
        {
            // Builds the unlock ritual for level 1 from the parsed recipe. Each material gets an
            // icon cell with a have/need count below it, and the Unlock button is enabled only
            // when the book is carried and every cost is covered.
            float k = UiScale;
            Player p = Player.m_localPlayer;
            bool hasBook = MagiaBookAccess.HasBookInInventory(p);
            List<KeyValuePair<string, int>> costs = MagiaBookCosts.Parse(MagiaBookCosts.RecipeString(card.StatsId, 1));
            float y = area.y;
            GUI.Label(new Rect(area.x, y, area.width, 26f * k), "Rytuał odblokowania", _detailHead);
            y += 30f * k;
            float size = 54f * k, gap = 8f * k;
            // The column count is as many cells as fit the width, but at least one. A 500-pixel
            // area at k = 1 gives floor(508 / 62) = 8 columns.
            int cols = Mathf.Max(1, Mathf.FloorToInt((area.width + gap) / (size + gap)));
            bool canAfford = true;
            for (int i = 0; i < costs.Count; i++)
            {
                // Rows advance by the cell, the gap and 18k more, leaving room for the count label
                // under each cell.
                Rect cell = new Rect(area.x + (i % cols) * (size + gap), y + (i / cols) * (size + gap + 18f * k), size, size);
                // Without a local player, every count reads 0, so a material is satisfied only if
                // its cost is 0 or less.
                int have = p == null ? 0 : MagiaBookInventory.CountPrefabCached(p, costs[i].Key);
                bool ok = have >= costs[i].Value;
                // A single shortfall is enough to keep canAfford false for the whole recipe.
                if (!ok) canAfford = false;
                bool known = MagiaBookCosts.IsMaterialKnown(p, costs[i].Key);
                GUI.DrawTexture(cell, _slotBg);
                DrawBorder(cell, 1f, ok ? _goldSoft : _silverDim);
                ItemDrop.ItemData id = MagiaBookCosts.ResolveItemData(costs[i].Key);
                Sprite s = null;
                // A failure while getting the icon is logged through MagiaLog.Site, and the cell
                // is left without an icon.
                try { s = id != null ? id.GetIcon() : null; }
                catch (System.Exception ex) { MagiaLog.Site("GrimuarUI.BookUnlock.Icon", ex); }
                if (s != null && s.texture != null)
                {
                    Texture2D t = s.texture;
                    Rect tr = s.textureRect;
                    Color priorTint = GUI.color;
                    // A material the player has not discovered yet is drawn as a near-black
                    // silhouette.
                    if (!known) GUI.color = new Color(0f, 0f, 0f, 0.9f);
                    // The texture coordinates are the sprite's textureRect divided by the texture
                    // size, so a sprite packed into an atlas shows only its own region.
                    GUI.DrawTextureWithTexCoords(
                        new Rect(cell.x + 5f, cell.y + 5f, cell.width - 10f, cell.height - 10f),
                        t,
                        new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height),
                        true);
                    GUI.color = priorTint;
                }
                string color = ok ? "#8fdf8f" : "#df8a6a";
                GUI.Label(new Rect(cell.x - 10f, cell.yMax, cell.width + 20f, 18f * k), "<color=" + color + ">" + have + "/" + costs[i].Value + "</color>", _bookName);
                // This button only provides the material-name tooltip, and its click result is
                // ignored.
                GUI.Button(cell, new GUIContent("", MagiaBookCosts.DisplayName(p, costs[i].Key) + " — " + have + "/" + costs[i].Value), GUIStyle.none);
            }
            // Rounds the row count up. Max(1, rows) reserves one row of height even when the
            // recipe is empty.
            int rows = (costs.Count + cols - 1) / cols;
            y += Mathf.Max(1, rows) * (size + gap + 18f * k);
            string detail = MagiaBookCosts.FormatReqs(p, costs, 0);
            float detailH = _bookSmall.CalcHeight(new GUIContent(detail), area.width);
            GUI.Label(new Rect(area.x, y, area.width, detailH), detail, _bookSmall);
            y += detailH + 6f * k;
            // The note mentions chests only when the FromChests setting exists and is on. The
            // radius text falls back to "10" when its entry is absent.
            string note = MagiaBookInventory.FromChests != null && MagiaBookInventory.FromChests.Value
                ? "Materiały bierzemy z plecaka i ze skrzyń w promieniu " + (MagiaBookInventory.ChestRadius != null ? MagiaBookInventory.ChestRadius.Value.ToString("0") : "10") + " m."
                : "Materiały bierzemy z plecaka.";
            if (card.StatsId == MagiaRuneId.Raidho) note += " Raidho: stań przy kuźni poziomu ≥ 2.";
            float btnW = Mathf.Min(260f * k, area.width * 0.42f), btnH = 44f * k;
            Rect unlockBtn = new Rect(area.xMax - btnW, y, btnW, btnH);
            GUI.Label(new Rect(area.x, y, area.width - btnW - 10f, btnH), note, _bookSmall);
            string label = !hasBook ? "Potrzebujesz Księgi Run"
                : (canAfford ? "Odblokuj" : "Brak materiałów");
            // While GUI.enabled is false the button cannot be clicked. It is set back to true
            // right after, so controls drawn later stay enabled.
            GUI.enabled = hasBook && canAfford;
            DrawBorder(new Rect(unlockBtn.x - 2f, unlockBtn.y - 2f, unlockBtn.width + 4f, unlockBtn.height + 4f), 2f, _goldSoft);
            if (GUI.Button(unlockBtn, label, Fit956(unlockBtn, label, _btnGrant))) TryUnlockRune(card, 1);
            GUI.enabled = true;
            y += btnH;
            // Only the x, y and width of area are read (the caller passes zero height), so the
            // returned height is what tells the caller how far to advance.
            return y - area.y;
        }

        /// <summary>
        /// Styles are built once from _bookTabText. On every call the tabs get an equal share of
        /// the width, one shared font size that fits the widest label, a baseline, separators and a
        /// highlight for the active tab.
        /// </summary>
        private void DrawBookTopTabs(Rect area, RuneCard card)
        {
            // Quiet underlined tabs.
            if (_tabFlat == null)
            {
                _tabFlat = new GUIStyle(_bookTabText) { alignment = TextAnchor.MiddleCenter, wordWrap = false,
                    clipping = TextClipping.Clip };
                _tabFlat.normal.background = null; _tabFlat.hover.background = null; _tabFlat.active.background = null;
                _tabFlat.normal.textColor = new Color(0.78f, 0.76f, 0.7f);
                _tabFlat.hover.textColor = new Color(1f, 0.9f, 0.65f);
                _tabFlatOn = new GUIStyle(_tabFlat);
                _tabFlatOn.normal.textColor = new Color(0.95f, 0.78f, 0.42f);
                _tabFlatOn.hover.textColor = _tabFlatOn.normal.textColor;
            }
            int n = BookSections.Length;
            float w = area.width / n;
            // Title size from the tab style, but never wider than its tab.
            int px = _bookTabText.fontSize > 0 ? _bookTabText.fontSize : 18;
            _tabFlat.fontSize = px;
            float widest = 0f;
            for (int i = 0; i < n; i++)
                widest = Mathf.Max(widest, _tabFlat.CalcSize(new GUIContent(TabLabel(i, card))).x);
            // When the widest label is too wide, the font shrinks in proportion, to no less than
            // 10. With w = 100, widest = 120 and px = 18, px = floor(18 × 92 / 120) = 13.
            if (widest > w - 8f) px = Mathf.Max(10, Mathf.FloorToInt(px * (w - 8f) / widest));
            _tabFlat.fontSize = px; _tabFlatOn.fontSize = px;
            Color priorTint = GUI.color;
            GUI.color = new Color(0.82f, 0.66f, 0.36f, 0.35f);
            GUI.DrawTexture(new Rect(area.x, area.yMax - 1f, area.width, 1f), Texture2D.whiteTexture);
            for (int i = 0; i < n; i++)
            {
                Rect r = new Rect(area.x + i * w, area.y, w, area.height);
                bool on = _bookSection == i;
                // A short vertical separator is drawn before every tab except the first.
                if (i > 0)
                {
                    GUI.color = new Color(0.82f, 0.66f, 0.36f, 0.25f);
                    GUI.DrawTexture(new Rect(r.x, r.y + r.height * 0.25f, 1f, r.height * 0.5f), Texture2D.whiteTexture);
                }
                // The active tab gets a faint gold wash plus a 2-pixel underline, inset 6 pixels
                // on each side.
                if (on)
                {
                    GUI.color = new Color(0.9f, 0.72f, 0.38f, 0.1f);
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                    GUI.color = new Color(0.95f, 0.78f, 0.42f, 1f);
                    GUI.DrawTexture(new Rect(r.x + 6f, r.yMax - 2f, r.width - 12f, 2f), Texture2D.whiteTexture);
                }
                // The tint is restored before the button, so the label text is not tinted.
                GUI.color = priorTint;
                if (GUI.Button(r, TabLabel(i, card), on ? _tabFlatOn : _tabFlat))
                {
                    // Switching tabs resets the scroll. Tab 7 also invalidates MagiaRuneStats'
                    // cache, so the level-dependent cap is computed fresh.
                    _bookSection = i;
                    _bookTextScroll = Vector2.zero;
                    // Stat cap of the selected rune — fresh, since it follows leveling.
                    if (i == 7) MagiaRuneStats.InvalidateCache();
                }
            }
            GUI.color = priorTint;
        }

        // Short tab name; tab 1 follows the rune's LPM action.
        private static string TabLabel(int i, RuneCard card)
        {
            // The two generic LPM labels are shortened for the tab. "Pocisk" and any other label
            // pass through unchanged.
            if (i == 1)
            {
                string l = BookLpmLabel(card.StatsId);
                if (l == "Działanie LPM") return "LPM";
                if (l == "Skok / przelot") return "Skok";
                return l;
            }
            // Tab 5 is relabelled only for runes where SatSteps holds. All other tabs come from
            // BookTabShort.
            if (i == 5 && SatSteps(card.StatsId)) return "Nasycenie";
            return BookTabShort[i];
        }

        private void DrawBookPage(Rect page, RuneCard card)
        {
            // Without book art, the content is inset by BookPageContentRect. With art, the page
            // rect is already the parchment area.
            Rect cb = _bookArt != null ? page : BookPageContentRect(page);
            bool owned = TryFindRune(card, out int lvl) || MagiaBookItem.IsTestMode;
            float k = UiScale;
            float tabH = 38f * k;
            DrawBookTopTabs(new Rect(cb.x, cb.y, cb.width, tabH), card);
            float y = cb.y + tabH + 14f * k;
            float iconSize = Mathf.Min(80f * k, cb.width * 0.18f);
            Rect icon = new Rect(cb.x + 8f, y, iconSize, iconSize);
            Color priorTint = GUI.color;
            GUI.color = new Color(0.9f, 0.72f, 0.38f, 0.1f);
            GUI.DrawTexture(new Rect(icon.x - 6f, icon.y - 6f, icon.width + 12f, icon.height + 12f), Texture2D.whiteTexture);
            GUI.color = priorTint;
            DrawBorder(icon, 1f, _goldSoft);
            if (!owned) GUI.color = new Color(0.5f, 0.5f, 0.55f, 0.8f);
            DrawIcon(icon, _selected, card);
            GUI.color = priorTint;
            float tx = icon.xMax + 18f * k, tw = cb.xMax - tx;
            float nameH = _bookTitle.CalcHeight(new GUIContent(card.ShortName), tw);
            string ol = card.OneLiner ?? "";
            float oneH = ol.Length > 0
                ? _bookSmall.CalcHeight(new GUIContent("<i>" + ol + "</i>"), tw) : 0f;
            // Centres the name and one-liner vertically beside the icon. When the text is taller
            // than the icon, the offset clamps to 0 and the text starts at the icon's top.
            float textY = y + Mathf.Max(0f, (iconSize - nameH - oneH) * 0.5f);
            GUI.Label(new Rect(tx, textY, tw, nameH), card.ShortName, _bookTitle);
            if (oneH > 0f)
                GUI.Label(new Rect(tx, textY + nameH, tw, oneH), "<i>" + ol + "</i>", _bookSmall);
            // Advances past whichever is taller, the icon or the text block.
            y += Mathf.Max(iconSize, nameH + oneH) + 12f * k;
            DrawBookRule(new Rect(cb.x, y, cb.width, 1f));
            y += 10f * k;
            if (!owned)
            {
                // A height of 0 is passed because DrawBookUnlock reports its own consumed height.
                float used = DrawBookUnlock(new Rect(cb.x, y, cb.width, 0f), card);
                y += used + 8f * k;
                DrawBookRule(new Rect(cb.x, y, cb.width, 1f));
                y += 10f * k;
            }
            float detailY = y - cb.y;
            Rect content = new Rect(cb.x, cb.y + detailY, cb.width, Mathf.Max(BookTextPad, cb.height - detailY));
            // The view is 26 pixels narrower than the content rect, which leaves room for the
            // vertical scrollbar.
            float viewW = content.width - 26f;
            float pad = BookTextPad * k;
            float inner = Mathf.Max(40f, viewW - 2f * pad);
            // Tabs 5 and up map to detail tab numbers starting at 1 (5 → 1, 6 → 2). The level
            // shown is the owned level, or _grantLevel for a rune not yet owned.
            if (_bookSection >= 5)
            {
                int es = _bookSection - 4;
                int gl = owned ? lvl : _grantLevel;
                string eitrText = FormatEitrSummary(card, gl);
                float contentH = MeasureDetailTab(card, eitrText, inner, es) + 2f * pad;
                // The view rect is never shorter than the visible area, and the vertical scrollbar
                // appears only when the measured content is taller.
                _bookTextScroll = GUI.BeginScrollView(
                    content, _bookTextScroll,
                    new Rect(0f, 0f, viewW, Mathf.Max(contentH, content.height)),
                    false, contentH > content.height);
                // The group offsets the detail drawing by the padding inside the scroll view.
                GUI.BeginGroup(new Rect(pad, pad, inner, Mathf.Max(contentH, content.height)));
                DrawDetailTabContent(card, eitrText, inner, es);
                GUI.EndGroup();
                GUI.EndScrollView();
                return;
            }

            // Tabs 0–4 take heading and body from the memo, so text building and height measuring
            // are not repeated every frame.
            BookTextCached(card, _bookSection, inner, out var head, out var body, out float headH, out float textH);
            // The extra 16 pixels plus the padding on both sides make up the scrollable height.
            float totalH = headH + textH + 16f + 2f * pad;
            _bookTextScroll = GUI.BeginScrollView(
                content, _bookTextScroll, new Rect(0f, 0f, viewW, Mathf.Max(totalH, content.height)),
                false, totalH > content.height);
            GUI.Label(new Rect(pad, pad, inner, headH), head, _detailHead);
            GUI.Label(new Rect(pad, pad + headH, inner, textH), body, _detailBody);
            GUI.EndScrollView();
        }

        /// Forget the cached page text (rune/level/section/language/width/font).
        internal void BookTextInvalidate() => _btRune = -1;

        /// Section text+layout memo keyed by rune, section, language, width and font.
        private void BookTextCached(RuneCard card, int section, float w,
            out string heading, out string text, out float headH, out float textH)
        {
            // The memo key is rune, section, language, width and body font size, together with the
            // stored time. When GrimuarTextCacheRules818.Hit reports a miss, the text is rebuilt
            // and remeasured.
            bool en = MagiaLang.En;
            int bodyFont = _detailBody.fontSize;
            if (!GrimuarTextCacheRules818.Hit(_btRune, _btSection, _btEn, _btW, _btFont, _btAt,
                (byte)card.StatsId, section, en, w, bodyFont, UnityEngine.Time.unscaledTime, 2f))
            {
                BookSectionText(card, section, out _btHead, out _btText);
                // The heading height gets 14 pixels of spacing below it, which is where the body
                // label begins.
                _btHeadH = _detailHead.CalcHeight(new GUIContent(_btHead), w) + 14f;
                _btTextH = _detailBody.CalcHeight(new GUIContent(_btText), w);
                // The rune is stored as (byte)card.StatsId, the same form that is passed to Hit.
                _btRune = (byte)card.StatsId; _btSection = section; _btEn = en;
                _btW = w; _btFont = bodyFont; _btAt = UnityEngine.Time.unscaledTime;
            }
            heading = _btHead; text = _btText; headH = _btHeadH; textH = _btTextH;
        }

        /// <summary>
        /// Insets the page by 36k on the left and 28k at the top, 52k on the right (88k − 36k) and
        /// 32k at the bottom, with at least 24 pixels of height. At k = 1, a 600×800 page gives a
        /// 512×740 content rect.
        /// </summary>
        private static Rect BookPageContentRect(Rect page)
        {
            float k = UiScale;
            float pad = 36f * k;
            return new Rect(page.x + pad, page.y + 28f * k, page.width - 88f * k, Mathf.Max(24f, page.height - 60f * k));
        }

        /// <summary>
        /// Five projectile runes share "Pocisk", Raidho gets its jump label, and every other rune
        /// falls back to the generic LPM label.
        /// </summary>
        private static string BookLpmLabel(MagiaRuneId id) => id switch
        {
            MagiaRuneId.Light or MagiaRuneId.Kenaz or MagiaRuneId.Tiwaz
                or MagiaRuneId.Thurisaz or MagiaRuneId.Laguz => "Pocisk",
            MagiaRuneId.Raidho => "Skok / przelot",
            _ => "Działanie LPM"
        };

        /// <summary>
        /// The heading defaults to BookSections[section]. Cases 0–2 replace it, while section 3 and
        /// the default keep it. The default case serves section 4 and any other number.
        /// </summary>
        private static void BookSectionText(RuneCard card, int section, out string heading, out string text)
        {
            heading = BookSections[section];
            switch (section)
            {
                case 0:
                    heading = "Opis runy";
                    // Uses LoreNordic when it is set and the one-liner otherwise. The
                    // troubleshooting and ward power blocks are appended only when they have
                    // content.
                    text = WhereText(card.StatsId) + "\n\n" + (MagiaLang.En ? "Description" : "Opis") + "\n" + (card.LoreNordic ?? card.OneLiner) + "\n\n" + card.HowItWorks;
                    if (!string.IsNullOrEmpty(card.Troubleshoot))
                        text += "\n\nGdy nie działa\n" + card.Troubleshoot;
                    text += "\n\nBindruny\n" + BindrunesText(card.StatsId);
                    string gun = MagiaWardGunRules.BookLine((byte)card.StatsId);
                    if (gun != null) text += "\n\nMoc Strażnika\n" + gun;
                    break;
                case 1:
                    heading = BookLpmLabel(card.StatsId);
                    text = BookLpmText(card) + "\n\nSterowanie\n" + card.ControlsE;
                    string charges = ChargesText(card.StatsId);
                    if (charges != null) text += "\n\nŁadunki: " + charges;
                    break;
                case 2:
                    heading = "Krąg i działanie E";
                    text = card.ControlsE ?? "Szczegóły działania znajdziesz w opisie runy.";
                    text += "\n\nDziałanie runy\n" + card.HowItWorks;
                    break;
                case 3:
                    text = "Amulet\n" + (AmuletText(card.StatsId) ?? "Ta runa nie ma działania amuletu w obecnej wersji.")
                        + "\n\nBroń\n" + (WeaponText(card.StatsId) ?? "Ta runa nie ma zaklęcia broni w obecnej wersji.")
                        + "\n\nZbroja\n" + (ArmourText(card.StatsId) ?? "Ta runa nie ma zaklęcia zbroi w obecnej wersji.")
                        + EnchantChoicesText(card.StatsId);
                    break;
                default:
                    // PillarText's fallback message covers runes that cannot be set in a pillar.
                    // The upkeep line is added only when pillarMaat is non-empty.
                    text = PillarText(card.StatsId, out string pillarMaat) ?? "Ta runa nie jest osadzana w słupie.";
                    if (!string.IsNullOrEmpty(pillarMaat)) text += "\n\nUtrzymanie: " + pillarMaat;
                    break;
            }
        }

        private static string BookLpmText(RuneCard card)
        {
            // Unless MagiaLightThrow.On is set and the rune has a charge key, the click tab shows
            // just HowItWorks.
            if (!MagiaLightThrow.On || ChargeKey(card.StatsId) == null)
                return card.HowItWorks;
            string basic = "Kliknięcie korzysta z darmowego podstawowego ładunku. Ładunki odnawiają się zgodnie z konfiguracją.";
            return card.StatsId switch
            {
                MagiaRuneId.Kenaz => basic + " Przytrzymanie nasyca ogień przepływem i zwiększa obrażenia.",
                MagiaRuneId.Light => basic + " Światło świeci przez 60–90 sekund. Przytrzymanie LPM nasyca je i tworzy kulę przy Tobie; puszczenie wysyła ją naprzód. PPM podczas nasycania, potem puszczenie LPM: zatrzymaj całą kulę przy sobie. Q dodaje odstraszanie; Przytrzymane Q + PPM rozwija stożek przed graczem i przygasza objęte nim światła: do minimum najwyżej 10 s, kolejne 2,5 s gasi całkowicie. Limit 8 kul gracza, światła słupów osobno. E na wskazanej runie napełnia jej energię do pełnej mocy.",
                MagiaRuneId.Tiwaz => basic + " Przytrzymanie zwiększa siłę i czas efektów ograniczających przeciwnika.",
                MagiaRuneId.Laguz => basic + " Przytrzymanie zwiększa obrażenia od mrozu; odpychanie i rozmiar zachowują własne granice.",
                MagiaRuneId.Thurisaz => basic + " Przytrzymanie wzmacnia salwę. Liczba kolców ma osobną granicę.",
                MagiaRuneId.Dagaz => basic + " Przytrzymanie wydłuża działanie pola oczyszczania.",
                _ => basic + "\n\n" + card.HowItWorks
            };
        }

        private void BookSpread(Rect area, out Rect left, out Rect right)
        {
            // With book art, the whole spread image is drawn and both pages come from ArtPage.
            // Otherwise the area is split into two framed halves inset by 16 pixels. For an
            // 800-pixel area at k = 1, each half is 388 wide, the right one starts 412 in, and
            // each is 356 wide after the inset.
            float gap = 24f * UiScale;
            Rect bg = new Rect(area.x - 8f, area.y - 6f, area.width + 16f, area.height + 12f);
            if (_bookArt != null)
            {
                GUI.DrawTexture(bg, _bookArt);
                // Mockup spread: content sits on cream parchment, never in the
                // dark engraving between and around the pages.
                left = ArtPage(bg, right: false);
                right = ArtPage(bg, right: true);
                return;
            }
            float pageW = area.width * 0.5f;
            left = new Rect(area.x, area.y, pageW - gap * 0.5f, area.height);
            right = new Rect(area.x + pageW + gap * 0.5f, area.y, pageW - gap * 0.5f, area.height);
            GUI.DrawTexture(left, _slotBg);
            GUI.DrawTexture(right, _slotBg);
            DrawBorder(left, 1f, _silverDim);
            DrawBorder(right, 1f, _silverDim);
            left = new Rect(left.x + 16f, left.y + 16f, left.width - 32f, left.height - 32f);
            right = new Rect(right.x + 16f, right.y + 16f, right.width - 32f, right.height - 32f);
        }

        /// <summary>
        /// Each source style gets one rich-text, word-wrapping, top-centred copy with no
        /// backgrounds in _richPlain. Hover keeps the normal text colour, so the text does not
        /// change on mouseover, and font and size are resynced on every call.
        /// </summary>
        private GUIStyle RichPlain(GUIStyle st)
        {
            if (!_richPlain.TryGetValue(st, out var s))
            {
                s = new GUIStyle(st) { richText = true, wordWrap = true, alignment = TextAnchor.UpperCenter };
                s.normal.background = null; s.hover.background = null; s.active.background = null; s.focused.background = null;
                s.hover.textColor = s.normal.textColor;
                _richPlain[st] = s;
            }
            s.fontSize = st.fontSize;
            s.font = st.font;
            return s;
        }

        // Returns the next content y after the page title.
        private float BookPageTitle(Rect page, string title)
        {
            // Draws the centred title and a rule, and returns the y 58k below the page top. At k =
            // 1 with page.y = 100, content starts at 158.
            float k = UiScale;
            float titleH = 44f * k;
            GUI.Label(new Rect(page.x, page.y, page.width, titleH), title, BookCentered(_bookTitle));
            DrawBookRule(new Rect(page.x, page.y + titleH + 2f, page.width, 1f));
            return page.y + titleH + 14f * k;
        }
    }
}
