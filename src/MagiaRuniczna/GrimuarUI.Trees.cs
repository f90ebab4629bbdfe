/*
 * Draws the grimoire's skill-tree and eitr tabs with Unity IMGUI, so every method here runs inside
 * a GUI pass and redraws from scratch each frame. EnsureStyles builds the shared textures and
 * GUIStyles once and resizes their fonts on each call, and the drawing methods read those styles,
 * so it has to run before them. DrawBookTrees lays out the selected tree's nodes from
 * MagiaDrzewkaRules.Nodes, draws links and cards, and passes the chosen node to DrawTreeNodePage,
 * which shows its details and buys it through MagiaDrzewka.Buy. The fields _treeSel, _nodeSel,
 * _treeMsg and _treeMsgUntil carry the selection and the purchase message between frames.
 * DrawEitrTab stacks its rows by threading a running y through EitrSlider and similar helpers.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Textures and styles are created only on the first call, guarded by _stylesReady. Font
        /// sizes are reapplied on every call, so a change in screen height takes effect on the next
        /// frame without rebuilding anything. For example, if Panel returns 1.5, the title size is
        /// Sz(32) = 48 px.
        /// </summary>
        private void EnsureStyles()
        {
            float scale = MagiaUiScaleRules.Panel(Screen.height);
            // Converts a design size to whole pixels at the current scale; with a scale of 0.75,
            // Sz(24) rounds 18.0 to 18.
            int Sz(float u) => Mathf.RoundToInt(u * scale);
            if (!_stylesReady)
            {
                // The fill textures are built before the styles because the button styles below
                // use _lvlBg, _btnBgHover and the accent textures as state backgrounds.
                _veil = Solid(Veil);
                _panelBg = Solid(Panel);
                _cardBg = Solid(Graphite);
                _cardSel = Solid(GraphiteSel);
                _cardLocked = Solid(GraphiteDeep);
                _slotBg = Solid(GraphiteDeep);
                _silver = Solid(Silver);
                _silverDim = Solid(SilverDim);
                _goldSoft = Solid(GoldSoft);
                _btnBg = Solid(BtnFill);
                _btnBgHover = Solid(BtnHover);
                _btnAccent = Solid(AccentFill);
                _btnAccentHover = Solid(AccentHover);
                _lvlBg = Solid(GraphiteDeep);
                _lvlBgOn = Solid(AccentFill);

                _titleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Cream }
                };
                _subStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Normal,
                    normal = { textColor = SilverDim }
                };
                _hintStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Normal,
                    normal = { textColor = SilverDim }
                };
                _stripName = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    normal = { textColor = Cream }
                };
                _stripMeta = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Silver }
                };
                _detailName = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    normal = { textColor = Cream }
                };
                _detailHead = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = GoldSoft }
                };
                _detailBody = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Normal,
                    wordWrap = true,
                    richText = false,
                    normal = { textColor = Cream }
                };
                _detailMuted = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontStyle = FontStyle.Normal,
                    wordWrap = true,
                    normal = { textColor = Silver }
                };
                _detailMutedLeft = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = true,
                    normal = { textColor = Silver }
                };
                _panelTitle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Silver }
                };
                _panelBody = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = true,
                    normal = { textColor = Cream }
                };
                // Level button in its off state; hover and active share the hover texture, while
                // focused and onNormal keep the plain background so a focused button looks
                // unpressed.
                _lvlOff = new GUIStyle(GUI.skin.button)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Silver, background = _lvlBg },
                    hover = { textColor = Cream, background = _btnBgHover },
                    active = { textColor = Cream, background = _btnBgHover },
                    focused = { textColor = Silver, background = _lvlBg },
                    onNormal = { textColor = Silver, background = _lvlBg },
                    border = new RectOffset(4, 4, 4, 4),
                    padding = new RectOffset(6, 6, 6, 6)
                };
                // Copies _lvlOff, so alignment, border, padding and bold text carry over and only
                // the state colours and backgrounds change to the accent set.
                _lvlOn = new GUIStyle(_lvlOff)
                {
                    normal = { textColor = Cream, background = _lvlBgOn },
                    hover = { textColor = Color.white, background = _btnAccentHover },
                    active = { textColor = Color.white, background = _btnAccentHover },
                    focused = { textColor = Cream, background = _lvlBgOn },
                    onNormal = { textColor = Cream, background = _lvlBgOn }
                };
                _btnGrant = new GUIStyle(GUI.skin.button)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Cream, background = _btnAccent },
                    hover = { textColor = Color.white, background = _btnAccentHover },
                    active = { textColor = Color.white, background = _btnAccentHover },
                    focused = { textColor = Cream, background = _btnAccent },
                    onNormal = { textColor = Cream, background = _btnAccent },
                    onHover = { textColor = Color.white, background = _btnAccentHover },
                    border = new RectOffset(4, 4, 4, 4),
                    padding = new RectOffset(10, 10, 8, 8)
                };
                // Copied from _detailBody, so it keeps word wrap and alignment and differs only in
                // its text colour.
                _eitrStyle = new GUIStyle(_detailBody)
                {
                    normal = { textColor = EitrGreen }, richText = false
                };
                _barLabel = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Silver }
                };
                // When the body font is null, the styles keep the default skin font instead of
                // being set to null.
                Font body = GamePanelSkin.BodyFont;
                Font title = GamePanelSkin.TitleFont;
                GUIStyle[] bodyStyles = { _subStyle, _hintStyle, _stripName, _stripMeta, _detailHead, _detailBody, _detailMuted, _detailMutedLeft, _panelTitle, _panelBody, _lvlOff, _lvlOn, _btnGrant, _eitrStyle, _barLabel };
                foreach (GUIStyle s in bodyStyles)
                {
                    if (s != null && body != null)
                    {
                        s.font = body;
                    }
                }
                // Title styles fall back to the body font when no title font exists, and are left
                // untouched when both fonts are null.
                GUIStyle[] titleStyles = { _titleStyle, _detailName };
                foreach (GUIStyle s in titleStyles)
                {
                    if (s != null)
                    {
                        if ((title ?? body) != null)
                        {
                            s.font = title ?? body;
                        }
                    }
                }
                // Created after both font loops and listed in neither, so the glyph style always
                // keeps the skin's default font.
                _glyphStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                _stylesReady = true;
            }
            int titlePx = Sz(32f);
            int subPx = Sz(24f);
            int smallPx = Sz(BookTextPad);
            _titleStyle.fontSize = titlePx;
            _subStyle.fontSize = smallPx;
            _hintStyle.fontSize = smallPx;
            _stripName.fontSize = smallPx;
            _stripMeta.fontSize = smallPx;
            // Colour and weight are reassigned every call together with the size, which undoes any
            // change made to _stripMeta between frames.
            _stripMeta.normal.textColor = Silver;
            _stripMeta.fontStyle = FontStyle.Bold;
            _detailName.fontSize = titlePx;
            _detailHead.fontSize = subPx;
            _detailBody.fontSize = smallPx;
            _detailMuted.fontSize = smallPx;
            _detailMutedLeft.fontSize = smallPx;
            _panelTitle.fontSize = subPx;
            _panelBody.fontSize = smallPx;
            _lvlOff.fontSize = smallPx;
            _lvlOn.fontSize = smallPx;
            _btnGrant.fontSize = subPx;
            _eitrStyle.fontSize = smallPx;
            _barLabel.fontSize = smallPx;
            _glyphStyle.fontSize = titlePx;
        }

        // Trzy drzewka umiejętności: siatka węzłów po lewej, opis wybranego po prawej
        private void DrawBookTrees(Rect area)
        {
            // The left page holds the tabs, the points line and the node grid, and the right page
            // holds the selected node's details.
            BookSpread(area, out Rect left, out Rect right);
            float s = UiScale;
            var owned = MagiaDrzewka.Owned;
            float tabH = 38f * s;
            DrawTreeTabs(new Rect(left.x, left.y, left.width, tabH));
            float ty = left.y + tabH + 10f * s;
            // Points are read per tree, so switching tabs changes both counts; the label shows
            // free points, then earned points against the tree's total cost.
            int pts = MagiaDrzewka.Points(_treeSel);
            int free = MagiaDrzewka.Free(_treeSel);
            int cost = MagiaDrzewkaRules.TreeCost(_treeSel);
            GUI.Label(new Rect(left.x, ty, left.width, 26f * s), "Wolne punkty: <color=#e8c070>" + free + "</color>   ·   zdobyte " + pts + " z " + cost, BookCentered(_bookSmall));
            ty += 34f * s;
            Rect grid = new Rect(left.x, ty, left.width, left.yMax - ty);
            // The column count is the largest Col + 1 in this tree and is at least 1; for columns
            // 0 to 2 it becomes 3. A negative Col never raises it.
            int maxCol = 1;
            foreach (MagiaDrzewkaRules.Node node in MagiaDrzewkaRules.Nodes)
            {
                if (node.Tree == _treeSel)
                {
                    maxCol = Mathf.Max(maxCol, node.Col + 1);
                }
            }
            // Tree 0 gets taller gaps between rows and an extra PillarRuneGap from row 2 down to
            // make room for the bindrun frame.
            bool pillar = _treeSel == 0;
            float gap = 14f * s;
            float slotH = (pillar ? 34f : 26f) * s;
            // Card width is capped at 170 units. For example, with s = 1, a 500 px grid, 3 columns
            // and 14 px gaps, (500 − 28) / 3 ≈ 157.3 is used.
            float w = Mathf.Min(170f * s, (grid.width - (maxCol - 1) * gap) / maxCol);
            // The height is fitted for four card rows with three gaps between them, after the
            // pillar gap is subtracted, and is capped at 92 units.
            float h = Mathf.Min(92f * s, (grid.height - 3f * slotH - (pillar ? PillarRuneGap * s : 0f)) / 4f);
            // Shifts the first column so the whole block of columns and gaps is centred in the
            // grid.
            float x0 = grid.center.x - (maxCol * w + (maxCol - 1) * gap) * 0.5f;
            var rects = new Dictionary<string, Rect>();
            foreach (MagiaDrzewkaRules.Node n in MagiaDrzewkaRules.Nodes)
            {
                if (n.Tree != _treeSel || n.Col < 0)
                {
                    continue;
                }
                // w Filarach od rzędu 2 jest dodatkowy odstęp na ramkę bindrun
                float ry = grid.y + n.Row * (h + slotH) + (pillar && n.Row >= 2 ? PillarRuneGap * s : 0f);
                // Nodes with a negative Col get no rectangle, so the later loops skip them and
                // they have no card, no link and no click area.
                rects[n.Id] = new Rect(x0 + n.Col * (w + gap), ry, w, h);
            }
            // linki tylko w pionie między kolejnymi rzędami: złoto = zdobyte, szare = niezdobyte
            Color linkOn = new Color(0.95f, 0.78f, 0.42f, TutPentScale);
            Color linkOff = new Color(0.6f, 0.6f, 0.65f, 0.4f);
            foreach (MagiaDrzewkaRules.Node n in MagiaDrzewkaRules.Nodes)
            {
                if (n.Tree != _treeSel || !rects.ContainsKey(n.Id))
                {
                    continue;
                }
                // A link is drawn only when the required node is in this tree's grid, sits in the
                // same column within 1 px, and lies exactly one row above. Bindrun nodes (BindId ≥
                // 0) never get links.
                foreach (string req in n.Req)
                {
                    if (!rects.ContainsKey(req) || Mathf.Abs(rects[req].x - rects[n.Id].x) > 1f)
                    {
                        continue;
                    }
                    MagiaDrzewkaRules.Node rq = MagiaDrzewkaRules.Find(req);
                    if (n.BindId >= 0 || rq == null || n.Row != rq.Row + 1)
                    {
                        continue;
                    }
                    // The link colour and thickness depend on whether the required node is owned,
                    // not the node it leads to.
                    bool got = owned.Contains(req);
                    TreeLine(new Vector2(rects[req].center.x, rects[req].yMax), new Vector2(rects[n.Id].center.x, rects[n.Id].y), got ? linkOn : linkOff, got ? 3f : 2f);
                }
            }
            // ramka bindrun pod Wiązaniem run, połączona z nim pionową linią
            if (pillar && rects.ContainsKey("r_wiaz"))
            {
                // The frame's top is 4 units below the start of row 2. It spans rows 2 and 3 plus
                // the gap between them, and reaches 8 units past the outer columns on each side.
                float cy = grid.y + 2f * (h + slotH) + 4f * s;
                Rect rings = new Rect(x0 - 8f * s, cy, maxCol * w + (maxCol - 1) * gap + 16f * s, 2f * h + slotH + PillarRuneGap * s);
                var src = rects["r_wiaz"];
                bool opened = owned.Contains("r_wiaz");
                TreeLine(new Vector2(src.center.x, src.yMax), new Vector2(src.center.x, rings.y), opened ? linkOn : linkOff, opened ? 3f : 2f);
                DrawBorder(rings, 1f, opened ? _goldSoft : _silverDim);
                GUI.Label(new Rect(rings.x, rings.y + 2f, rings.width, 24f * s), "<color=" + (opened ? "#e8c070" : "#8a8a92") + ">Bindruny – otwiera je Wiązanie run</color>", BookCentered(_bookSmall));
            }
            foreach (MagiaDrzewkaRules.Node n in MagiaDrzewkaRules.Nodes)
            {
                if (n.Tree != _treeSel || !rects.ContainsKey(n.Id))
                {
                    continue;
                }
                Rect r = rects[n.Id];
                bool has = owned.Contains(n.Id);
                bool chosen = _nodeSel == n.Id;
                // CanBuy receives the earned points (pts), not the free count, and its reason text
                // is used only on the right page.
                bool can = MagiaDrzewkaRules.CanBuy(n, owned, pts, out string why);
                bool reqOk = MagiaDrzewkaRules.ReqMet(n, owned);
                Color prev = GUI.color;
                // Owned cards get a tinted overlay drawn by colouring the white texture, and
                // GUI.color is restored straight away so later drawing is not tinted.
                if (has)
                {
                    GUI.color = new Color(TutPentScale, 0.72f, TutPentSquash, 0.28f);
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                    GUI.color = prev;
                }
                else
                {
                    GUI.DrawTexture(r, _slotBg);
                }
                DrawBorder(r, chosen ? 2f : 1f, (has || can || chosen) ? _goldSoft : _silverDim);
                // The text colour goes by priority: owned, then buyable, then live with
                // requirements met, and otherwise dimmed.
                string tint = has ? "#f0d090" : can ? "#e8e4d8" : (reqOk && n.Live) ? "#b8b4a8" : "#7a7a82";
                GUI.Label(new Rect(r.x + 12f * s, r.y + 2f, r.width - 24f * s, r.height - 26f * s), "<color=" + tint + ">" + n.Name + "</color>", BookCentered(_bookSmall));
                // The footer shows a tick when owned, "wkrótce" when the node is not live, and
                // otherwise its cost.
                string tail = has ? "✓" : !n.Live ? "wkrótce" : (n.Cost + " pkt");
                GUI.Label(new Rect(r.x, r.yMax - 26f * s, r.width, 22f * s), "<color=" + (has ? "#e8c070" : "#9a968c") + ">" + tail + "</color>", BookCentered(_bookSmall));
                // The lock appears only on unowned nodes whose requirements are unmet or that are
                // not live yet.
                if (!has && (!reqOk || !n.Live))
                {
                    DrawLock(new Rect(r.xMax - 16f * s, r.y + 4f * s, 12f * s, 12f * s));
                }
                // An invisible button covers the whole card and only selects the node; buying
                // happens on the right page.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    _nodeSel = n.Id;
                }
            }
            // When nothing is selected, or the selection belongs to another tree, the first node
            // of this tree in Nodes order is selected and stored. That node may have no grid card.
            // If the tree has no nodes, sel stays null and the page shows only its title.
            MagiaDrzewkaRules.Node sel = _nodeSel != null ? MagiaDrzewkaRules.Find(_nodeSel) : null;
            if (sel == null || sel.Tree != _treeSel)
            {
                sel = null;
                foreach (MagiaDrzewkaRules.Node n in MagiaDrzewkaRules.Nodes)
                {
                    if (n.Tree == _treeSel)
                    {
                        sel = n;
                        _nodeSel = n.Id;
                        break;
                    }
                }
            }
            DrawTreeNodePage(right, sel, owned, pts);
        }

        // zakładki drzewek: płaskie napisy i złota kreska pod aktywną
        private void DrawTreeTabs(Rect area)
        {
            // Three equal tabs whose index is the tree id written to _treeSel.
            float w = area.width / 3f;
            Color prev = GUI.color;
            // A faint full-width baseline under the tab row; the active tab's gold underline is
            // drawn over it.
            GUI.color = new Color(0.82f, 0.66f, 0.36f, 0.35f);
            GUI.DrawTexture(new Rect(area.x, area.yMax - 1f, area.width, 1f), Texture2D.whiteTexture);
            GUI.color = prev;
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(area.x + i * w, area.y, w, area.height);
                bool on = _treeSel == i;
                if (on)
                {
                    GUI.color = new Color(0.95f, 0.78f, 0.42f, 1f);
                    // The active underline starts 10 px in (unscaled) and is BookTextPad narrower
                    // than the tab.
                    GUI.DrawTexture(new Rect(r.x + 10f, r.yMax - 2f, r.width - BookTextPad, 2f), Texture2D.whiteTexture);
                    GUI.color = prev;
                }
                // płaski styl zakładki, wyśrodkowany
                GUIStyle flat = on ? _tabFlatOn : _tabFlat;
                // Builds a new style for each tab on every call. It falls back to _bookTabText
                // when the flat style is null, and uses size 18 when that style has no size set.
                GUIStyle st = new GUIStyle(flat ?? _bookTabText) { alignment = TextAnchor.MiddleCenter, fontSize = _bookTabText.fontSize > 0 ? _bookTabText.fontSize : 18 };
                if (GUI.Button(r, MagiaDrzewkaRules.TreeNames[i], st))
                {
                    // Clearing _nodeSel makes DrawBookTrees select the first node of the new tree
                    // on the next pass.
                    _treeSel = i;
                    _nodeSel = null;
                }
            }
        }

        // prawa strona: tytuł, lore, opis i koszt wybranego węzła
        private void DrawTreeNodePage(Rect page, MagiaDrzewkaRules.Node n, ICollection<string> owned, int pts)
        {
            float s = UiScale;
            // BookPageTitle returns the y below the title; with no node, the page shows only the
            // generic title.
            float y = BookPageTitle(page, n != null ? n.Name : "Drzewka");
            if (n == null)
            {
                return;
            }
            bool has = owned.Contains(n.Id);
            // Tier indexes the numeral array, so it must be 0 to 4. Tier 1 shows "I", Tier 4 shows
            // "IV", and 0 shows nothing.
            GUI.Label(new Rect(page.x, y, page.width, 26f * s), "<i>Drzewko " + MagiaDrzewkaRules.TreeNames[n.Tree] + " · poziom " + (new[] { string.Empty, "I", "II", "III", "IV" })[n.Tier] + " · koszt " + n.Cost + " pkt</i>", BookCentered(_bookSmall));
            y += 38f * s;
            if (!string.IsNullOrEmpty(n.Lore))
            {
                // The quote is centred at a fraction of the page width and measured with
                // CalcHeight, so the divider and the text below follow its real height.
                string lore = "<i>„" + n.Lore + "”</i>";
                GUIStyle italic = BookCentered(_bookSmall);
                float lw = page.width * TutPentScale;
                float lh = italic.CalcHeight(new GUIContent(lore), lw);
                GUI.Label(new Rect(page.center.x - lw * 0.5f, y, lw, lh), lore, italic);
                y += lh + 14f * s;
                DrawBookRule(new Rect(page.x + page.width * 0.3f, y, page.width * 0.4f, 1f));
                y += 14f * s;
            }
            GUI.Label(new Rect(page.x, y, page.width, PillarRuneGap * s), "Działanie", _detailHead);
            y += 34f * s;
            float dh = CalcH(n.Desc, _detailBody, page.width);
            GUI.Label(new Rect(page.x, y, page.width, dh), n.Desc, _detailBody);
            y += dh + 16f * s;
            // Lists each prerequisite with a tick or cross based on ownership; an id that Find
            // cannot resolve is shown as the raw id.
            if (n.Req.Length > 0 || n.ReqBinds > 0)
            {
                GUI.Label(new Rect(page.x, y, page.width, 32f * s), "Wymaga", _detailHead);
                y += 36f * s;
                foreach (string rq in n.Req)
                {
                    MagiaDrzewkaRules.Node rn = MagiaDrzewkaRules.Find(rq);
                    bool got = owned.Contains(rq);
                    GUI.Label(new Rect(page.x, y, page.width, 26f * s), "<color=" + (got ? "#8fdf8f" : "#df8a6a") + ">" + (got ? "✓ " : "✗ ") + (rn != null ? rn.Name : rq) + "</color>", RichLeft(_detailBody));
                    y += 28f * s;
                }
                if (n.ReqBinds > 0)
                {
                    // Compares the number of owned bindruns with the requirement; having 1 against
                    // 2 needed shows a cross and "1 z 2".
                    int have = MagiaDrzewkaRules.OwnedBinds(owned);
                    bool got = have >= n.ReqBinds;
                    GUI.Label(new Rect(page.x, y, page.width, 26f * s), "<color=" + (got ? "#8fdf8f" : "#df8a6a") + ">" + (got ? "✓ " : "✗ ") + "wykupione bindruny: " + have + " z " + n.ReqBinds + "</color>", RichLeft(_detailBody));
                    y += 28f * s;
                }
                y += 8f * s;
            }
            // The note appears only for bindrun nodes when the character has the Legacy flag.
            if (n.BindId >= 0 && MagiaDrzewka.Legacy)
            {
                string note = "Twoja postać pochodzi sprzed drzewek – ta bindruna działa u ciebie bez wykupu.";
                float nh = CalcH(note, _detailMutedLeft, page.width);
                GUI.Label(new Rect(page.x, y, page.width, nh), note, _detailMutedLeft);
                y += nh + 8f * s;
            }
            // The bottom block is anchored 140 units above the page's bottom edge, independent of
            // how far the text above reached.
            float rodY = page.yMax - 140f * s;
            DrawBookRule(new Rect(page.x, rodY, page.width, 1f));
            rodY += 12f * s;
            // The skill level is floored for display, so 99.7 shows as 99.
            int lvl = Mathf.FloorToInt(MagiaDrzewka.Level(n.Tree));
            int bosses = MagiaDrzewka.Bosses();
            GUI.Label(new Rect(page.x, rodY, page.width, 26f * s), "Umiejętność " + MagiaDrzewkaRules.TreeNames[n.Tree] + ": poziom " + lvl + "   ·   pokonani bossowie: " + bosses + " z " + 7, _bookSmall);
            rodY += 28f * s;
            GUI.Label(new Rect(page.x, rodY, page.width, 26f * s), "<i>Poziom 100 i wszyscy bossowie dają punkty na całe drzewko.</i>", _bookSmall);
            rodY += 36f * s;
            bool can = MagiaDrzewkaRules.CanBuy(n, owned, pts, out string why);
            float btnW = Mathf.Min(240f * s, page.width * 0.5f);
            float btnH = 44f * s;
            Rect btn = new Rect(page.xMax - btnW, rodY, btnW, btnH);
            // A purchase message stays for 3 seconds of unscaled time, so it counts down even when
            // the game's time scale is zero. Otherwise, owned nodes show nothing and other nodes
            // show CanBuy's reason, or "Możesz wykupić" when that reason is null.
            string hint = (Time.unscaledTime < _treeMsgUntil) ? _treeMsg : (has ? string.Empty : why ?? "Możesz wykupić");
            GUI.Label(new Rect(page.x, rodY, page.width - btnW - 12f, btnH), hint, _bookSmall);
            // GUI.enabled also greys out the frame and the button when buying is not allowed; it
            // is set back to true at the end so later controls stay active.
            GUI.enabled = can;
            DrawBorder(new Rect(btn.x - 2f, btn.y - 2f, btn.width + 4f, btn.height + 4f), 2f, _goldSoft);
            if (GUI.Button(btn, has ? "Wykupiony" : "Wykup", Fit956(btn, "Wykup", _btnGrant)))
            {
                // The result of Buy becomes the temporary message: the node name on success, or
                // the returned error on failure.
                bool ok = MagiaDrzewka.Buy(n.Id, out string err);
                _treeMsg = ok ? "Wykupiono: " + n.Name : err;
                _treeMsgUntil = Time.unscaledTime + 3f;
            }
            GUI.enabled = true;
        }

        // styl do lewej z kolorami (rich text) dla listy wymagań
        private GUIStyle RichLeft(GUIStyle st)
        {
            // One cached style is shared by all callers; everything except the font and size comes
            // from the style passed on the first call.
            if (_richLeft == null)
            {
                _richLeft = new GUIStyle(st) { richText = true };
            }
            // Font and size are copied on every call, so the shared style follows the current
            // scaling of the style passed in.
            _richLeft.fontSize = st.fontSize;
            _richLeft.font = st.font;
            return _richLeft;
        }

        // odcinek linii między dwoma punktami
        private static void TreeLine(Vector2 a, Vector2 b, Color col, float width)
        {
            // Draws the segment as a white bar rotated about its start point. For a = (100, 50)
            // and b = (100, 150), d = (0, 100), the angle is 90°, and a 100 px bar is turned to
            // point straight down.
            Vector2 d = b - a;
            float len = d.magnitude;
            // Segments shorter than 1 px are skipped; for zero length the angle would be
            // meaningless.
            if (len < 1f)
            {
                return;
            }
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            Matrix4x4 prev = GUI.matrix;
            Color prevCol = GUI.color;
            GUI.color = col;
            // Rotating the GUI matrix around a lets a plain axis-aligned rectangle become the
            // line, centred on it by the half-width offset.
            GUIUtility.RotateAroundPivot(ang, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, len, width), Texture2D.whiteTexture);
            // The matrix and colour are restored so later GUI drawing is neither rotated nor
            // tinted.
            GUI.matrix = prev;
            GUI.color = prevCol;
        }


        // podsumowanie przepływu w Y/s; poniżej trybu przepływu podsumowanie eitru z trofeów
        private static string BookFlowSummary()
        {
            // Below flow scope 5, the trophy-based eitr summary is shown instead of flow figures.
            if (MagiaEnergy.Scope < 5)
            {
                return MagiaEitrProgress.Summary();
            }
            float mine = MagiaEnergy.FlowYMine;
            float free = MagiaEnergy.FlowFree;
            // Load is the own flow above the free flow, clamped at zero. With 20 and 15 it shows
            // 5, and with 12 and 15 it shows 0.
            return "Przepływ " + Num(mine) + " Y/s" + "    |    Obciążenie " + Num(Mathf.Max(0f, mine - free)) + " Y/s" + "    |    Wolne " + Num(free) + " Y/s";
        }

        // zakładka Eitr: suwaki gracza i postęp z trofeów
        private void DrawEitrTab(Rect a)
        {
            float s = UiScale;
            float row = _detailBody.lineHeight + 6f;
            float y = a.y;
            float barW = Mathf.Min(a.width, 640f * s);
            // Each block draws at y and returns the next free y, which keeps the tab's rows
            // stacked.
            y = DrawMocButton(a.x, y, barW, s);
            GUI.Label(new Rect(a.x, y, barW, _detailHead.lineHeight + 8f), "Twoje ustawienia", _detailHead);
            y += _detailHead.lineHeight + 14f;
            if (MagiaEnergyLabels.BookEitrOff)
            {
                float offH = CalcH("Eitr gry jak w czystej grze – w trybie przepływu Księga nie dodaje puli ani regeneracji.", _detailMutedLeft, barW);
                GUI.Label(new Rect(a.x, y, barW, offH), "Eitr gry jak w czystej grze – w trybie przepływu Księga nie dodaje puli ani regeneracji.", _detailMutedLeft);
                y += offH + 10f;
            }
            bool on = MagiaEitrPlayer.Enabled;
            bool above = MagiaEitrPlayer.Above;
            y = EitrSlider(a.x, y, barW, s, "Pula eitru z Księgi", "MR_EitrPula", MagiaEitrProgress.TrophyPool(), MagiaEitrProgress.PoolCapV, on, above, "0", string.Empty);
            y = EitrSlider(a.x, y, barW, s, "Regeneracja eitru gry", "MR_EitrRegen", MagiaEitrProgress.TrophyRegen(), MagiaEitrProgress.RegenCapV, on, above, "0.#", " /s");
            bool wave = MagiaEitrPlayer.Wave;
            // The wave setting is saved as −1 when on and 0 when off, and only when the toggle
            // actually changes.
            bool nextWave = GUI.Toggle(new Rect(a.x, y, barW, row + 4f), wave, "  Fala regeneracji – wolno na początku, najszybciej w połowie, wolno na końcu (średnio tyle samo)");
            if (nextWave != wave)
            {
                MagiaEitrPlayer.Set("MR_EitrFala", nextWave ? -1f : 0f);
            }
            y += row + 12f;
            // rozbicie maks. eitru na źródła
            if (MagiaEitrCap.Breakdown(Player.m_localPlayer, out float foodPart, out float trophyPart, out float ownerPart, out float totalCap))
            {
                string why = "Twój maks. eitr teraz: " + totalCap.ToString("0") + " = jedzenie " + foodPart.ToString("0") + " + Księga " + trophyPart.ToString("0") + " + inne mody " + ownerPart.ToString("0") + " (limit " + MagiaEitrCap.Max.ToString("0") + "). Suwak ustawia tylko część Księgi.";
                float whyH = CalcH(why, _detailMutedLeft, barW);
                GUI.Label(new Rect(a.x, y, barW, whyH), why, _detailMutedLeft);
                y += whyH + 10f;
            }
            // Chooses one of three notes: sliders disabled by the server, sliders allowed up to
            // the server cap, or sliders limited to lowering the trophy value.
            string capNote = !on ? "Serwer wyłączył suwaki – działają wartości z trofeów." : above ? "Suwak sięga limitu serwera – możesz ustawić więcej niż dają trofea. „Auto” = wartość z trofeów." : "Suwak tylko w dół od wartości z trofeów (ustawienie serwera).";
            float noteH = CalcH(capNote, _detailMutedLeft, barW);
            GUI.Label(new Rect(a.x, y, barW, noteH), capNote, _detailMutedLeft);
            y += noteH + 16f;
            GUI.Label(new Rect(a.x, y, barW, _detailHead.lineHeight + 8f), MagiaEnergy.Scope >= 5 ? "Przepływ z trofeów (Y/s)" : "Trofea na ofiarnych kamieniach", _detailHead);
            y += _detailHead.lineHeight + 10f;
            bool flow = MagiaEnergy.Scope >= 5;
            float[] stepVals = flow ? MagiaEnergy.FlowSteps() : MagiaEitrProgress.Steps();
            // In flow mode the running total starts from the configured base, or 1 if there is no
            // config; otherwise it starts at 0.
            float running = flow ? (MagiaEnergy.FlowBaseCfg != null ? MagiaEnergy.FlowBaseCfg.Value : 1f) : 0f;
            if (flow)
            {
                GUI.Label(new Rect(a.x, y, barW, row), "Początek: " + running.ToString("0.#") + " Y/s · teraz " + MagiaEnergy.FlowYMine.ToString("0.#") + " Y/s · wolne " + MagiaEnergy.FlowFree.ToString("0.#") + " Y/s", _detailBody);
                y += row;
            }
            // The list stops at the shorter of the boss list and the step array. Each row adds its
            // step to the running total; for example, a base of 1 with steps 2 and 3 shows totals
            // 3 and 6.
            for (int i = 0; i < MagiaEitrProgress.Bosses.Length && i < stepVals.Length; i++)
            {
                running += stepVals[i];
                bool got = MagiaEitrProgress.Has(i);
                GUI.Label(new Rect(a.x, y, barW * 0.55f, row), (got ? "● " : "○ ") + MagiaEitrProgress.Bosses[i], got ? _detailBody : _detailMutedLeft);
                GUI.Label(new Rect(a.x + barW * 0.55f, y, barW * 0.2f, row), "+" + stepVals[i].ToString("0.#") + (flow ? " Y/s" : "/s"), got ? _detailBody : _detailMutedLeft);
                GUI.Label(new Rect(a.x + barW * 0.75f, y, barW * 0.25f, row), "= " + running.ToString("0.#") + (flow ? " Y/s" : "/s"), got ? _detailBody : _detailMutedLeft);
                y += row;
            }
        }

        // jeden suwak zakładki Eitr: nazwa + wartość, suwak i przycisk Auto
        private float EitrSlider(float x, float y, float w, float k, string name, string key, float trophy, float cap, bool on, bool above, string fmt, string unit)
        {
            // A negative stored value means automatic mode, which the value label marks with
            // "(auto)" and the Auto button writes as −1.
            float raw = MagiaEitrPlayer.Get(key);
            float current = MagiaEitrPlayer.Effective(trophy, raw, cap, on, above);
            // The slider's maximum is at least 1 so its range never collapses to zero.
            float max = Mathf.Max(1f, MagiaEitrPlayer.SliderMax(trophy, cap, above));
            float rowH = _detailBody.lineHeight + 6f;
            GUI.Label(new Rect(x, y, w * 0.6f, rowH), name, _detailBody);
            GUI.Label(new Rect(x + w * 0.45f, y, w * 0.55f, rowH), current.ToString(fmt) + " / " + max.ToString(fmt) + unit + (raw < 0f ? "  (auto)" : string.Empty), _detailMutedLeft);
            y += rowH + 2f;
            float spool = 90f * k;
            GUI.enabled = on;
            // The slider is disabled when the server turns sliders off, and changes are saved only
            // if it moved by more than 0.001.
            float next = GUI.HorizontalSlider(new Rect(x, y + 4f, w - spool - 12f, 18f * k), current, 0f, max);
            if (on && Mathf.Abs(next - current) > 0.001f)
            {
                // Values with format "0" are rounded to whole numbers and others to halves; for
                // example, 2.3 becomes Round(4.6) / 2 = 2.5.
                MagiaEitrPlayer.Set(key, fmt == "0" ? Mathf.Round(next) : Mathf.Round(next * 2f) / 2f);
            }
            if (GUI.Button(new Rect(x + w - spool, y - 2f, spool, 28f * k), "Auto", _btnGrant))
            {
                MagiaEitrPlayer.Set(key, -1f);
            }
            GUI.enabled = true;
            y += 32f * k;
            string source = "Z trofeów: " + trophy.ToString(fmt) + unit + ". Limit serwera: " + cap.ToString(fmt) + unit + ".";
            float sourceH = CalcH(source, _detailMutedLeft, w);
            GUI.Label(new Rect(x, y, w, sourceH), source, _detailMutedLeft);
            // Returns the y below the source line, with spacing added, so the next slider stacks
            // under this one.
            return y + sourceH + 14f;
        }
    }
}
