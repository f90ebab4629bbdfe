/*
 * Draws the left pane of the rune station panel. DrawLeft prepares the shared label styles each
 * frame and then hands off to the crafting, transmutation, enchanting or charging view according
 * to _tab. DrawCraftCircle draws the crafting circle: a progress ring, three milestone dots, three
 * ingredient orbs with have/need counts, and a central kind or rune icon. LeftEnch lists
 * unequipped jewelry plus a ward-stone row in a scrollable picker, and a click on a row updates
 * the _enchItem, _enchWard and _enchRune selection fields. FillOrbs supplies the item names shown
 * in the orbs.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        private void DrawCraftCircle(CircleGeo g, Player p, MagiaRuneStationPiece st)
        {
            Color og = GUI.color;
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> req;
            // req holds the item/amount pairs that Need looks up for each orb; the method's return
            // value is discarded here.
            CraftBlockNow(p, out req);
            p.GetInventory();
            float prog = Progress;
            // The ring texture is drawn at twice OrbC, so OrbC serves as the ring's radius.
            float cd = g.OrbC * 2f;
            GUI.color = Track;
            GUI.DrawTexture(new Rect(g.C.x - cd / 2f, g.C.y - cd / 2f, cd, cd), _trackTex);
            GUI.color = og;
            if (prog > 0f)
            {
                // A wide translucent arc is drawn first as a halo, then the thin gold arc on top
                // of it. Both run from 0 to the current progress.
                Arc(g.C, g.OrbC, g.LineW * 2.6f, 0f, prog, new Color(Gold.r, Gold.g, Gold.b, 0.12f));
                Arc(g.C, g.OrbC, g.LineW, 0f, prog, Gold);
            }

            for (int i = 0; i < 3; i++)
            {
                Vector2 d = g.Dot[i];
                float dr = g.DotR;
                // DotLit decides from the progress whether milestone i has been reached. A lit dot
                // gets a glow five times its radius behind it.
                if (DotLit(i, prog))
                {
                    float gl = dr * 5f;
                    GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
                    GUI.DrawTexture(new Rect(d.x - gl / 2f, d.y - gl / 2f, gl, gl), Glow());
                    GUI.color = Gold;
                    GUI.DrawTexture(new Rect(d.x - dr, d.y - dr, dr * 2f, dr * 2f), DotTex());
                }
                else
                {
                    GUI.color = Dim;
                    GUI.DrawTexture(new Rect(d.x - dr, d.y - dr, dr * 2f, dr * 2f), DotTex());
                    GUI.color = new Color(0.11f, 0.1f, 0.09f, 1f);
                    // An unlit dot is drawn as a hollow ring by covering a dark inner disc over
                    // it. For dr=4 the inset is 1.5, giving ir=2.5; for dr=10 the inset is 3,
                    // giving ir=7.
                    float ir = dr - Mathf.Max(1.5f, dr * 0.3f);
                    GUI.DrawTexture(new Rect(d.x - ir, d.y - ir, ir * 2f, ir * 2f), DotTex());
                }
                // The colour is restored on every iteration so that one dot's tint never leaks
                // into the next dot or into the orbs.
                GUI.color = og;
            }

            for (int i = 0; i < 3; i++)
            {
                Vector2 o = g.Orb[i];
                float or = g.OrbR;
                GUI.DrawTexture(new Rect(o.x - or, o.y - or, or * 2f, or * 2f), _orbBig);
                // The orb background is drawn for every slot, but an empty slot gets no icon or
                // labels.
                if (_orb[i] == null) continue;
                // The icon fills 64% of the orb diameter; with OrbR=30 it is 38.4 wide.
                float ic = or * 2f * 0.64f;
                DrawSpriteFit(new Rect(o.x - ic / 2f, o.y - ic / 2f, ic, ic), ItemIcon(_orb[i]));
                int need = Need(req, _orb[i]);
                int have = MagiaBookInventory.CountExactCached(p, _orb[i]);
                Rect lr = g.Label[i];
                float lh = g.LineH;
                // Each slot has its own alignment on these shared styles, which is why DrawLeft
                // resets them to UpperLeft every frame.
                _lblName.alignment = g.Align[i];
                _lblCount.alignment = g.Align[i];
                _lblName.fontSize = Mathf.RoundToInt(18f * _sc);
                LblFit(new Rect(lr.x, lr.y, lr.width, lh), ItemName(_orb[i]));
                // The count turns reddish whenever the player holds fewer than the recipe needs.
                _lblCount.normal.textColor = have < need ? new Color(1f, 0.5f, 0.45f) : new Color(0.93f, 0.91f, 0.86f);
                // Only the held amount is capped at 999 for display. A stack of 1500 against a
                // need of 20 shows "999 / 20".
                GamePanelSkin.Label(new Rect(lr.x, lr.y + lh, lr.width, lh), Mathf.Min(have, 999) + " / " + need, _lblCount);
            }

            // The glow's alpha grows linearly with progress, from 0.35 at 0 to 0.6 at 1.
            MagiaUiSkin.GlowAt(g.C, g.Btn.width * 0.9f, new Color(Gold.r, Gold.g, Gold.b, 0.35f + 0.25f * prog));
            // The central button is square and never wider than 90% of the ring radius.
            float bs = Mathf.Min(g.Btn.width, g.OrbC * 0.9f);
            Rect btn = new Rect(g.C.x - bs / 2f, g.C.y - bs / 2f, bs, bs);
            // Craft mode 0 shows the selected kind's icon, and any other mode shows the selected
            // rune's icon. If the icon is null, nothing is drawn in the centre.
            if (_craftMode == 0)
            {
                Texture2D ki = KindIcon(_kind);
                if (ki != null) GUI.DrawTexture(btn, ki, ScaleMode.ScaleToFit);
            }
            else
            {
                Texture2D ri = RuneIcon(_rune);
                if (ri != null) GUI.DrawTexture(btn, ri, ScaleMode.ScaleToFit);
            }
        }

        float ShownCharge(MagiaRuneStationPiece st) { return ShownSmooth(st); }

        /// <summary>
        /// Creates the derived styles once, cloning _body or _muted. They are built together, so
        /// testing _warn alone tells whether all of them exist. Font sizes are left for DrawLeft to
        /// set each frame.
        /// </summary>
        private void EnsureLeftStyles818()
        {
            if (_body == null || _muted == null) return;
            if (_warn == null)
            {
                _warn = new GUIStyle(_body) { alignment = TextAnchor.UpperRight, wordWrap = false, normal = { textColor = new Color(1f, 0.55f, 0.5f) } };
                _warn2 = new GUIStyle(_body) { wordWrap = true, normal = { textColor = new Color(1f, 0.55f, 0.5f) } };
                _chargeLbl = new GUIStyle(_body) { alignment = TextAnchor.UpperCenter, wordWrap = false, fontStyle = FontStyle.Bold };
                _pickNum = new GUIStyle(_muted) { alignment = TextAnchor.UpperRight, wordWrap = false };
                _small = new GUIStyle(_muted) { wordWrap = true };
                _mutedCenter = new GUIStyle(_muted) { alignment = TextAnchor.UpperCenter, wordWrap = false };
                _lblName = new GUIStyle(_muted) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft };
                _lblCount = new GUIStyle(_body) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft };
            }
        }

        /// <summary>
        /// Fits the text into r with the _lblName style, choosing from the sizes in
        /// MagiaTextFitRules.TextSizes. Does nothing before the styles exist.
        /// </summary>
        private void LblFit(Rect r, string text)
        {
            if (_lblName == null) return;
            FitLabel(r, text, _lblName, MagiaTextFitRules.TextSizes);
        }

        /// <summary>
        /// Draws nothing when there is no station target or no local player.
        /// </summary>
        private void DrawLeft(Rect card)
        {
            MagiaRuneStationPiece st = Target; Player p = Player.m_localPlayer;
            if (st == null || p == null) return;
            float sc = _sc;
            EnsureLeftStyles818();
            // If the base styles are not ready, _warn is still null and the pane stays empty this
            // frame.
            if (_warn == null) return;
            _warn.fontSize = _body.fontSize;
            _warn2.fontSize = _muted.fontSize;
            _chargeLbl.fontSize = _body.fontSize;
            // Sizes scale with the UI factor; at sc=1 this gives 14.4, rounded to 14.
            _pickNum.fontSize = Mathf.RoundToInt(8 * 1.8f * sc);
            _small.fontSize = _muted.fontSize;
            _mutedCenter.fontSize = _muted.fontSize;
            _lblName.fontSize = Mathf.RoundToInt(8.5f * 1.8f * sc);
            _lblCount.fontSize = _lblName.fontSize;
            NormalizeStyles();
            // Undoes the per-slot alignments that DrawCraftCircle left on these shared styles.
            if (_lblName != null) _lblName.alignment = TextAnchor.UpperLeft;
            if (_lblCount != null) _lblCount.alignment = TextAnchor.UpperLeft;
            // The content area is inset by 10*sc on the left and right and by 10*sc at the top.
            float x0 = card.x + 10 * sc, w = card.width - 20 * sc;
            float y0 = card.y + 10 * sc;

            // Tab 0 is crafting, 2 is transmutation and 3 is enchanting. Tab 1, or any other
            // value, falls through to charging.
            if (_tab == 0) LeftCraft(x0, y0, w, card, sc, p, st);
            else if (_tab == 2) LeftTrans(x0, y0, w, card, sc, p, st);
            else if (_tab == 3) LeftEnch(x0, y0, w, card, sc, p);
            else LeftCharge(x0, y0, w, card, sc, p, st);
        }

        /// <summary>
        /// Takes the keys of the first three requirement entries. Missing entries become null, a
        /// null list clears all three orbs, and entries beyond the third are ignored.
        /// </summary>
        internal void FillOrbs(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> req)
        {
            for (int i = 0; i < 3; i++)
                _orb[i] = req != null && i < req.Count ? req[i].Key : null;
        }

        /// <summary>
        /// Selects the ward stone only when nothing is selected yet, whether ward or item.
        /// </summary>
        void EnsureWardDefault(Inventory inv)
        {
            if (_enchWard || _enchItem != null) return;
            SelectWard(inv);
        }

        /// <summary>
        /// Drops the selected item, together with its rune and effect, once it leaves the
        /// inventory, becomes equipped, or no inventory is available. Returns whether a selection
        /// remains.
        /// </summary>
        bool EnchItemValid(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (_enchItem != null && (inv == null || !inv.ContainsItem(_enchItem) || _enchItem.m_equipped))
            {
                _enchItem = null; _enchRune = -1; _enchFx = null;
            }
            return _enchItem != null;
        }

        void LeftEnch(float x, float y, float w, Rect card, float sc, Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            EnsureWardDefault(inv);
            Color og = GUI.color;
            Rect[] r = LeftChargeRects(card, y, sc);

            GamePanelSkin.Label(r[0], "Twoje przedmioty", _section);
            // Lists unequipped items that MagiaJewelReEnchRules846.CanList accepts, given whether
            // the item is an amulet and its rune. The Contains check keeps each item to a single
            // row.
            System.Collections.Generic.List<ItemDrop.ItemData> list = new System.Collections.Generic.List<ItemDrop.ItemData>();
            if (inv != null)
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (it != null && !it.m_equipped && MagiaJewelReEnchRules846.CanList(MagiaAmulet.IsAmulet(it), MagiaAmulet.RuneOf(it))
                        && !list.Contains(it))
                        list.Add(it);
            // The row loop below treats this null entry as the ward-stone row, so it always comes
            // last.
            list.Add(null);    // kamień strażniczy
            LblFit(r[1], MagiaLang.En ? "Blank jewelry + ward stone (gear → Pas)" : "Biżuteria bez runy + kamień strażniczy");

            Rect list2 = PickerArea(card, r, sc);
            bool any = false;
            if (inv != null)
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (it != null && it.m_equipped && MagiaAmulet.IsAmulet(it)) { any = true; break; }
            // When any amulet is equipped, the picker gives up 48*sc instead of 12*sc to leave
            // room for the notice below it, but never shrinks below one row height.
            list2.height = Mathf.Max(PickRowH * sc, list2.height - (any ? 48f : 12f) * sc);
            if (any)
                GamePanelSkin.Label(new Rect(list2.x, list2.yMax + 8 * sc, list2.width, 40 * sc),
                    "Założone – zdejmij, by zaklinać.", _small);
            Rect[] rows = PickerRows(list2, list.Count, sc);
            float maxS = PickerMaxScroll(list2, list.Count, sc);
            Event ev = Event.current;
            // The wheel scrolls only while the pointer is over the picker, at 20*sc per delta
            // unit, and the event is consumed so nothing else scrolls.
            if (ev != null && ev.type == EventType.ScrollWheel && list2.Contains(ev.mousePosition))
            { _enchScroll += ev.delta.y * 20f * sc; ev.Use(); }
            // Clamping after every frame keeps the offset valid even when the list shrinks.
            _enchScroll = Mathf.Clamp(_enchScroll, 0, maxS);
            ItemDrop.ItemData onScr = null;
            GUI.BeginGroup(list2);
            for (int i = 0; i < list.Count; i++)
            {
                ItemDrop.ItemData it = list[i];
                // Row rects are converted into group-local coordinates and shifted up by the
                // scroll offset.
                Rect row = new Rect(rows[i].x - list2.x, rows[i].y - list2.y - _enchScroll, rows[i].width, rows[i].height);
                // Rows entirely outside the visible area are skipped.
                if (row.yMax < 0 || row.y > list2.height) continue;
                if (it == null)
                {
                    if (WardRow(row, sc, MagiaWardStone.CountIn(inv))) SelectWard(inv);
                    continue;
                }
                bool sel = it == _enchItem;
                bool hov = row.Contains(Event.current.mousePosition);
                GUI.DrawTexture(row, sel || hov ? _cellSel : _cellBg);
                if (sel || hov) Frame(row, _frame);
                float im = 64 * sc; float pa = 10 * sc;
                DrawSpriteFit(new Rect(row.x + pa, row.center.y - im / 2f, im, im), it.GetIcon());
                float u = row.x + pa + im + pa, tw = row.xMax - pa - u;
                int sc2 = MagiaEnchantLevels.ScopeOf(it);
                // Ward stones carry their rune through MagiaWardStone; every other item uses
                // MagiaChargeable.
                int crune = MagiaWardStone.IsOurs(it) ? MagiaWardStone.RuneOf(it) : MagiaChargeable.RuneOf(it);
                // PickName reports whether the name fit on one line. If it did, the scope text is
                // appended to the third line instead of getting its own line.
                bool one = PickName(new Rect(u, row.y + 6 * sc, tw, 24 * sc),
                                 new Rect(u, row.y + 4 * sc, tw, 44 * sc),
                                 MagiaChargeable.Label(it));
                string scopeLine = MagiaWardStone.IsOurs(it) ? "Moc Strażnika" : MagiaEnchantFxRules.ScopeName(sc2);
                if (!one)
                    PickLine(new Rect(u, row.y + 28 * sc, tw, 22 * sc), scopeLine);
                if (crune >= 0)
                {
                    float isz = EnchSmallSize * sc;
                    Texture2D ri = RuneIcon(crune);
                    if (ri != null) GUI.DrawTexture(new Rect(u, row.y + 51 * sc, isz, isz), ri, ScaleMode.ScaleToFit);
                    GUI.color = Gold;
                    // Shows the rune name and its charge against capacity, with the capacity
                    // rounded, for example "name · 40/100".
                    string rns = MagiaAmulet.RuneName(crune) + " · " + MagiaStationPanelRules.ChargeShown(MagiaChargeable.Of(it), MagiaChargeable.Cap(it)) + "/" + Mathf.RoundToInt(MagiaChargeable.Cap(it));
                    PickLine(new Rect(u + isz + 4 * sc, row.y + 48 * sc, tw - isz - 4 * sc, 22 * sc), one ? rns + " · " + scopeLine : rns);
                    GUI.color = og;
                }
                else PickLine(new Rect(u, row.y + 48 * sc, tw, 22 * sc), one ? "bez runy · " + scopeLine : "bez runy");
                // An invisible button covers the whole row. The clicked item is only recorded here
                // and applied after EndGroup.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) onScr = it;
            }
            GUI.EndGroup();
            if (onScr != null)
            {
                // Reacts only when leaving ward mode or choosing a different item, so clicking the
                // already selected item changes nothing.
                if (_enchWard || onScr != _enchItem)
                {
                    // Choosing a ward stone turns ward mode on, takes the ward rune from the stone
                    // and resets the side lines. Any other item leaves ward mode, takes its rune
                    // from MagiaChargeable and has its enchant levels migrated.
                    if (MagiaWardStone.IsOurs(onScr))
                    { _enchWard = true; _enchItem = onScr; _enchRune = -1; _enchFx = null;
                        _wardRune = MagiaWardStone.RuneOf(onScr); _enchSideLines = null; }
                    else
                    { _enchWard = false; _enchItem = onScr; _enchRune = MagiaChargeable.RuneOf(onScr); _enchFx = null;
                        MagiaEnchantLevels.EnsureMigrated(onScr); }
                }
            }
        }
    }
}
