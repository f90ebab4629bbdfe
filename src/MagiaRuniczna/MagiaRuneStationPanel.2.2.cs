/*
 * Draws the rune station panel with immediate-mode GUI: the crafting circle, the left card chosen
 * by tab, the header tab strip, and both halves of the enchanting tab. The enchanting tab's left
 * picker writes the selection fields (_enchItem, _enchRune, _enchWard, _enchFx), and DrawEnchRight
 * reads them on the same or a later frame. DrawEnchRight also clears them through EnchItemValid
 * when the item leaves the inventory or is equipped. GUI styles are built lazily the first time a
 * draw method runs. Their font sizes are reapplied on every call, because the scale _sc can change
 * between frames. FillOrbs must fill _orb before DrawCraftCircle can show ingredient orbs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        /// <summary>
        /// Paints a track disc, a gold arc that grows with Progress, three progress dots, three
        /// ingredient orbs with have/need labels, and a central glow with the rune icon. The glow's
        /// alpha rises linearly from 0.35 at zero progress to 0.6 at full progress.
        /// </summary>
        private void DrawCraftCircle(CircleGeo g, Player p, MagiaRuneStationPiece st)
        {
            Color col = GUI.color;
            List<KeyValuePair<string, int>> req;
            // Fills req with (item key, amount) pairs. Need looks up each orb's required amount in
            // this list further down.
            CraftBlockNow(p, out req);
            Inventory inv = p.GetInventory();
            float f = Progress;
            // The disc's diameter is twice the orb-circle radius, so the disc centred on g.C
            // covers the whole circle the arc is drawn on.
            float cd = g.OrbC * 2f;
            GUI.color = Track;
            GUI.DrawTexture(new Rect(g.C.x - cd / 2f, g.C.y - cd / 2f, cd, cd), _trackTex);
            GUI.color = col;
            // With no progress there is no arc at all. Otherwise a wide faint stroke (2.6 times
            // the line width, alpha 0.12) is drawn first as a halo, and the solid gold stroke goes
            // over it.
            if (f > 0f)
            {
                Arc(g.C, g.OrbC, g.LineW * 2.6f, 0f, f, new Color(Gold.r, Gold.g, Gold.b, 0.12f));
                Arc(g.C, g.OrbC, g.LineW, 0f, f, Gold);
            }

            for (int i = 0; i < 3; i++)
            {
                Vector2 d = g.Dot[i];
                float dr = g.DotR;
                // A lit dot gets a glow five times its radius behind a solid gold disc. An unlit
                // dot is a dim disc covered by a dark inner disc, which leaves a ring. The inset
                // is max(1.5, 30% of the radius): for dr 4 the inner radius is 2.5, and for dr 10
                // it is 7.
                if (DotLit(i, f))
                {
                    float s = dr * 5f;
                    GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
                    GUI.DrawTexture(new Rect(d.x - s / 2f, d.y - s / 2f, s, s), Glow());
                    GUI.color = Gold;
                    GUI.DrawTexture(new Rect(d.x - dr, d.y - dr, dr * 2f, dr * 2f), DotTex());
                }
                else
                {
                    GUI.color = Dim;
                    GUI.DrawTexture(new Rect(d.x - dr, d.y - dr, dr * 2f, dr * 2f), DotTex());
                    GUI.color = new Color(0.11f, 0.1f, 0.09f, 1f);
                    float it = dr - Mathf.Max(1.5f, dr * 0.3f);
                    GUI.DrawTexture(new Rect(d.x - it, d.y - it, it * 2f, it * 2f), DotTex());
                }

                // GUI.color is restored after every dot so one dot's tint does not carry over to
                // the next.
                GUI.color = col;
            }

            for (int i = 0; i < 3; i++)
            {
                Vector2 od = g.Orb[i];
                float or = g.OrbR;
                GUI.DrawTexture(new Rect(od.x - or, od.y - or, or * 2f, or * 2f), _orbBig);
                // An empty slot (null in _orb) shows only the orb background, with no icon or
                // labels. A filled slot's icon spans 64% of the orb diameter.
                if (_orb[i] != null)
                {
                    float lr = or * 2f * 0.64f;
                    DrawSpriteFit(new Rect(od.x - lr / 2f, od.y - lr / 2f, lr, lr), ItemIcon(_orb[i]));
                    int need = Need(req, _orb[i]);
                    int have = MagiaBookInventory.CountExactCached(p, _orb[i]);
                    Rect er = g.Label[i];
                    float lh = g.LineH;
                    _lblName.alignment = g.Align[i];
                    _lblCount.alignment = g.Align[i];
                    // The name font is set to 18 times the scale here. DrawLeft lowers it again to
                    // 15.3 times the scale on its next call.
                    _lblName.fontSize = Mathf.RoundToInt(18f * _sc);
                    GamePanelSkin.Label(new Rect(er.x, er.y, er.width, lh), ItemName(_orb[i]), _lblName);
                    // The count turns reddish only when the player holds fewer items than
                    // required.
                    _lblCount.normal.textColor = have < need ? new Color(1f, 0.5f, 0.45f) : new Color(0.93f, 0.91f, 0.86f);
                    // The held count is capped at 999 so the label stays short: holding 1500
                    // against a need of 20 shows "999 / 20".
                    GamePanelSkin.Label(new Rect(er.x, er.y + lh, er.width, lh), Mathf.Min(have, 999) + " / " + need, _lblCount);
                }
            }

            MagiaUiSkin.GlowAt(g.C, g.Btn.width * 0.9f, new Color(Gold.r, Gold.g, Gold.b, 0.35f + 0.25f * f));
            Texture2D iv = RuneIcon(_rune);
            // The rune icon is limited both by the button width and by 90% of the orb-circle
            // radius, so it never overflows the inner circle.
            float iw = Mathf.Min(g.Btn.width, g.OrbC * 0.9f);
            if (iv != null) GUI.DrawTexture(new Rect(g.C.x - iw / 2f, g.C.y - iw / 2f, iw, iw), iv, ScaleMode.ScaleToFit);
        }

        /// <summary>
        /// Passes straight through to ShownSmooth with the same station.
        /// </summary>
        private float ShownCharge(MagiaRuneStationPiece st)
        {
            return ShownSmooth(st);
        }


        /// <summary>
        /// Returns at once when there is no station target or no local player. Otherwise it
        /// prepares the styles and hands off by _tab: 0 goes to crafting, 2 to transformation, 3 to
        /// enchanting, and any other value, including 1, to charging.
        /// </summary>
        private void DrawLeft(Rect card)
        {
            MagiaRuneStationPiece st = Target;
            Player p = Player.m_localPlayer;
            if (st == null || p == null) return;
            float sc = _sc;
            // Every style in this block is created together, so checking _warn alone tells whether
            // the whole set exists.
            if (_warn == null)
            {
                _warn = new GUIStyle(_body) { alignment = TextAnchor.UpperRight, wordWrap = false, normal = { textColor = new Color(1f, 0.55f, 0.5f) } };
                _warn2 = new GUIStyle(_body) { wordWrap = true, normal = { textColor = new Color(1f, 0.55f, 0.5f) } };
                _chargeLbl = new GUIStyle(_body) { alignment = TextAnchor.UpperCenter, wordWrap = false, fontStyle = FontStyle.Bold };
                _pickNum = new GUIStyle(_muted) { alignment = TextAnchor.UpperRight, wordWrap = false };
                _small = new GUIStyle(_muted) { wordWrap = true };
                _mutedCenter = new GUIStyle(_muted) { alignment = TextAnchor.UpperCenter, wordWrap = false };
                _lblName = new GUIStyle(_muted) { wordWrap = false, clipping = TextClipping.Clip };
                _lblCount = new GUIStyle(_body) { wordWrap = false, clipping = TextClipping.Clip };
            }

            // Sizes are copied on every call, so the derived styles follow any change to the base
            // styles or to the scale.
            _warn.fontSize = _body.fontSize;
            _warn2.fontSize = _muted.fontSize;
            _chargeLbl.fontSize = _body.fontSize;
            // The picker number is 80% of an 18-point font: at scale 1, 14.4 rounds to 14.
            _pickNum.fontSize = Mathf.RoundToInt(18f * 0.8f * _sc);
            _small.fontSize = _muted.fontSize;
            _mutedCenter.fontSize = _muted.fontSize;
            _lblName.fontSize = Mathf.RoundToInt(15.3f * sc);
            _lblCount.fontSize = _lblName.fontSize;
            NormalizeStyles();

            // A 10-unit scaled margin sits on each side, which is why 20 units are taken off the
            // card width.
            float x = card.x + 10f * sc, w = card.width - 20f * sc, y = card.y + 10f * sc;
            if (_tab == 0)
            {
                LeftCraft(x, y, w, card, sc, p, st);
                return;
            }

            if (_tab == 2)
            {
                LeftTrans(x, y, w, card, sc, p, st);
                return;
            }

            if (_tab == 3) { LeftEnch(x, y, w, card, sc, p); return; }

            LeftCharge(x, y, w, card, sc, p, st);
        }

        /// <summary>
        /// Draws one button per header cell. A click switches _tab only while _craftStart is
        /// negative, so the tab cannot change while that field is set.
        /// </summary>
        private void DrawHeaderTabs(Rect header, float titleW, float closeW, float sc)
        {
            if (_tabOn == null)
            {
                _tabOn = new GUIStyle(_cellOn) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.97f, 0.9f, 0.75f), background = _cellSel } };
                _tabOff = new GUIStyle(_cell) { normal = { textColor = new Color(0.7f, 0.68f, 0.62f), background = _cellBg } };
            }

            // Each cell index is also used to index Tabs, so the cell count must not exceed
            // Tabs.Length. When no cells come back, nothing is drawn.
            Rect[] cells = HeaderTabs(header, titleW, closeW, Tabs.Length, sc);
            if (cells.Length == 0) return;
            for (int i = 0; i < cells.Length; i++)
            {
                if (GamePanelSkin.Button(cells[i], Tabs[i], _btnText, _sc, i == _tab)) { if (_craftStart < 0f) _tab = i; }
            }
        }

        /// <summary>
        /// Copies the keys of the first three requirement entries into the orb slots and ignores
        /// any further entries. Slots without an entry, or all slots when req is null, become null.
        /// A two-entry list gives {key0, key1, null}.
        /// </summary>
        internal void FillOrbs(List<KeyValuePair<string, int>> req)
        {
            for (int i = 0; i < 3; i++) _orb[i] = req != null && i < req.Count ? req[i].Key : null;
        }

        /// <summary>
        /// Drops the whole selection (item, rune and cached effect) when the player is gone, the
        /// item is no longer in the inventory, or the item is equipped. It then reports whether an
        /// item is still selected.
        /// </summary>
        private bool EnchItemValid(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (_enchItem != null && (inv == null || !inv.ContainsItem(_enchItem) || _enchItem.m_equipped)) { _enchItem = null; _enchRune = -1; _enchFx = null; }
            return _enchItem != null;
        }

        /// <summary>
        /// Builds the picker list from enchantable items, then loose items, then ward stones not
        /// already listed. It draws the list in a scrollable group and applies a click only after
        /// GUI.EndGroup, so the group is always closed before the selection changes.
        /// </summary>
        private void LeftEnch(float x, float y, float w, Rect card, float sc, Player p)
        {
            Color baseCol = GUI.color;
            Rect[] rw = LeftChargeRects(card, y, sc);
            GamePanelSkin.Label(rw[0], "Twoje przedmioty", _section);
            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData> items = EnchantableFrom(inv != null ? inv.GetAllItems() : null);
            items.AddRange(LooseFrom(inv != null ? inv.GetAllItems() : null));
            // The Contains check keeps a ward stone from appearing twice if one of the earlier
            // filters has already added it.
            if (inv != null) foreach (ItemDrop.ItemData ward in inv.GetAllItems()) if (MagiaWardStone.IsOurs(ward) && !items.Contains(ward)) items.Add(ward);
            GamePanelSkin.Label(rw[1], "Broń, zbroja, biżuteria i kamień strażniczy", _lblName);
            Rect pk = PickerArea(card, rw, sc);
            // The picker gives up 48 scaled units for the note below it, but its height never
            // drops under 84 scaled units.
            pk.height = Mathf.Max(84f * sc, pk.height - 48f * sc);
            GamePanelSkin.Label(new Rect(pk.x, pk.yMax + 8f * sc, pk.width, 40f * sc), "Założone – zdejmij, by zaklinać.", _small);
            // The null at index 0 stands for the ward-stone row. Row layout and maximum scroll are
            // computed after this insert, so they include that row.
            items.Insert(0, null);
            Rect[] rows = PickerRows(pk, items.Count, sc);
            float maxScroll = PickerMaxScroll(pk, items.Count, sc);
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && pk.Contains(e.mousePosition))
            {
                _enchScroll += e.delta.y * 20f * sc;
                // Consuming the wheel event stops other controls from scrolling on the same event.
                e.Use();
            }

            _enchScroll = Mathf.Clamp(_enchScroll, 0f, maxScroll);
            ItemDrop.ItemData picked = null;
            GUI.BeginGroup(pk);
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                // Row rectangles are moved into the group's local coordinates and shifted up by
                // the scroll offset.
                Rect row = new Rect(rows[i].x - pk.x, rows[i].y - pk.y - _enchScroll, rows[i].width, rows[i].height);
                // Rows that lie wholly above or below the visible area are skipped.
                if (row.yMax < 0f || row.y > pk.height) continue;
                if (it == null)
                {
                    if (WardRow(row, sc)) SelectWard();
                    continue;
                }

                // In ward mode _enchItem holds the ward stone, so the check on _enchWard keeps
                // that stone's list row from being highlighted as well.
                bool on = !_enchWard && it == _enchItem;
                bool hover = row.Contains(Event.current.mousePosition);
                GUI.DrawTexture(row, on || hover ? _cellSel : _cellBg);
                if (on || hover) Frame(row, _frame);
                float isz = 64f * sc, pad = 10f * sc;
                DrawSpriteFit(new Rect(row.x + pad, row.center.y - isz / 2f, isz, isz), it.GetIcon());
                float tx = row.x + pad + isz + pad, tw = row.xMax - pad - tx;

                int scope = MagiaEnchantLevels.ScopeOf(it);
                int rn0 = MagiaChargeable.RuneOf(it);
                // PickName returns true when the name had to wrap onto two lines. In that case the
                // scope name is not given its own line and is appended to the rune or "no rune"
                // line instead.
                bool one = PickName(new Rect(tx, row.y + 6f * sc, tw, 24f * sc), new Rect(tx, row.y + 4f * sc, tw, 44f * sc), MagiaChargeable.Label(it));
                string scopeName = MagiaEnchantFxRules.ScopeName(scope);
                if (!one) PickLine(new Rect(tx, row.y + 28f * sc, tw, 22f * sc), scopeName);
                if (rn0 >= 0)
                {
                    float ss = 16f * sc;
                    Texture2D rt = RuneIcon(rn0);
                    if (rt != null) GUI.DrawTexture(new Rect(tx, row.y + 51f * sc, ss, ss), rt, ScaleMode.ScaleToFit);
                    GUI.color = Gold;
                    PickLine(new Rect(tx + ss + 4f * sc, row.y + 48f * sc, tw - ss - 4f * sc, 22f * sc), MagiaAmulet.RuneName(rn0) + " · " + MagiaStationPanelRules.ChargeShown(MagiaChargeable.Of(it), MagiaChargeable.Cap(it)) + "/" + Mathf.RoundToInt(MagiaChargeable.Cap(it)) + (one ? " · " + scopeName : ""));
                    GUI.color = baseCol;
                }
                else PickLine(new Rect(tx, row.y + 48f * sc, tw, 22f * sc), one ? "bez runy · " + scopeName : "bez runy");
                // The invisible button is placed over the already painted row, so it catches the
                // click without drawing anything.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) picked = it;
            }

            GUI.EndGroup();
            // Clicking the already selected item does nothing, unless ward mode is active, in
            // which case any pick leaves it. Picking a ward stone switches to ward mode, reads the
            // stone's rune and returns early. Any other item takes its current rune as the
            // selected one and is migrated.
            if (picked != null && (_enchWard || picked != _enchItem))
            {
                if (MagiaWardStone.IsOurs(picked)) { _enchWard = true; _enchItem = picked; _enchRune = -1; _enchFx = null; _wardRune = MagiaWardStone.RuneOf(picked); _enchSideLines = null; return; }
                _enchWard = false; _enchItem = picked; _enchRune = MagiaChargeable.RuneOf(picked); _enchFx = null;
                MagiaEnchantLevels.EnsureMigrated(picked);
            }
        }

        /// <summary>
        /// In ward mode the whole right side is handed to DrawEnchWard. Otherwise it draws the
        /// 24-rune ring, the medallion with the item and its charge, the effect text block, a
        /// missing-material or blocking message, and the engrave and erase buttons.
        /// </summary>
        private void DrawEnchRight(Rect card, Player p)
        {
            if (_enchWard) { DrawEnchWard(card, p); return; }
            float sc = _sc;
            Color baseCol = GUI.color;
            bool valid = EnchItemValid(p);
            if (_lblWrapC == null)
            {
                _lblWrapC = new GUIStyle(_lblCount) { wordWrap = true, clipping = TextClipping.Overflow };
                _lblWrapN = new GUIStyle(_lblName) { wordWrap = true, clipping = TextClipping.Overflow };
            }

            _lblWrapC.fontSize = _lblCount.fontSize;
            _lblWrapN.fontSize = _lblName.fontSize;
            NormalizeStyles();
            int scope = valid ? MagiaEnchant.Scope(_enchItem) : 0;
            // This width comes from a layout with no fixed block and is used only to measure how
            // tall the wrapped text will be.
            float textW = EnchLayout(card, sc, 0f, true).Block.width - 36f * sc;
            string[] fx = null;
            float[] fxH = null;
            bool amulet = valid && MagiaAmulet.IsAmulet(_enchItem);
            if (valid && _enchRune >= 0)
            {
                fx = amulet
                    ? new[] { EnchFxText(_enchItem, _enchRune, scope), "Działa sam po założeniu; ładunek ubywa, gdy jest włączony (panel U: włącz / wyłącz, doładuj).", "Runę amuletu i pierścienia zmienia Przemiana; tutaj wybierasz efekt i poziom." }
                    : new[] { EnchFxText(_enchItem, _enchRune, scope), "Koszt działania: " + MagiaEnchant.CostText(scope) + "." + (MagiaEnchantPolicy.On ? "\nStan wybranego przedmiotu: " + MagiaEnchantPolicy.State(_enchItem) + "." : ""), "Wyrycie kosztuje tyle, co amulet " + MagiaAmulet.RuneName(_enchRune) + ". Ładowanie: Nasycanie albo Gebo-dawca." };
                fxH = new float[3];
                for (int i = 0; i < 3; i++) fxH[i] = Mathf.Max(22f * sc, (i == 0 ? _lblWrapC : _lblWrapN).CalcHeight(new GUIContent(fx[i]), textW));
                _enchSideLines = new[] { fx[1], fx[2] };
                fxH[1] = 0f;
                fxH[2] = 0f;
            }

            EnchGeo geo = EnchLayout(card, sc, EnchFixedBlock(sc), true);
            // When _texOn is set, the computed geometry is replaced wholesale by the fixed texture
            // geometry.
            if (_texOn) geo = TexEnchGeo(sc);
            int cur = valid ? MagiaChargeable.RuneOf(_enchItem) : -1;
            // Only runes with a known cost can be clicked, and only for a valid item that is not
            // an amulet. Clicking the rune that is already selected changes nothing. Choosing a
            // new rune resets the cached effect. The selected cell's hit area is enlarged by
            // RingSelMul, and the rune already on the item is tinted gold.
            for (int r = 0; r < 24; r++)
            {
                Vector2 pos = RingPos(r, geo.C, geo.Ring);
                bool known = MagiaEnchant.CostFor(r) != null;
                bool sel = r == _enchRune;
                float cs = sel ? geo.Cell * RingSelMul : geo.Cell;
                Rect hit = new Rect(pos.x - cs / 2f, pos.y - cs / 2f, cs, cs);
                DrawRingRune(pos, geo.Cell, RuneIcon(r), sel, known, r == cur ? Gold : Color.white);
                if (known && valid && !amulet && GUI.Button(hit, GUIContent.none, GUIStyle.none) && _enchRune != r) { _enchRune = r; _enchFx = null; }
            }

            float medal = geo.Medal;
            float now = Time.unscaledTime;
            float charge = valid ? MagiaChargeable.Of(_enchItem) : 0f;
            float cap = valid ? MagiaChargeable.Cap(_enchItem) : 100f;
            // A warm glow 2.5 times the medal size shows only when the item carries a rune and has
            // positive charge.
            if (valid && cur >= 0 && charge > 0f)
            {
                float gs = medal * 2.5f;
                GUI.color = new Color(1f, 0.78f, 0.35f, 0.28f);
                GUI.DrawTexture(new Rect(geo.C.x - gs / 2f, geo.C.y - gs / 2f, gs, gs), Glow());
                GUI.color = baseCol;
            }

            // The pulse is driven by the time since _enchFlashAt, and its glow alpha is half the
            // pulse value.
            float flash = AnimFullPulse(now - _enchFlashAt);
            if (flash > 0f)
            {
                float fs = medal * 2.6f;
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, flash * 0.5f);
                GUI.DrawTexture(new Rect(geo.C.x - fs / 2f, geo.C.y - fs / 2f, fs, fs), Glow());
                GUI.color = baseCol;
            }

            GUI.DrawTexture(new Rect(geo.C.x - medal, geo.C.y - medal, medal * 2f, medal * 2f), _orbBig);
            if (!valid)
            {
                GamePanelSkin.Label(new Rect(geo.C.x - 150f * sc, geo.C.y - 14f * sc, 300f * sc, 28f * sc), "wybierz przedmiot po lewej", _mutedCenter);
            }
            else
            {
                float isz = medal;
                DrawSpriteFit(new Rect(geo.C.x - isz / 2f, geo.C.y - isz * 0.62f, isz, isz), _enchItem.GetIcon());
                if (cur >= 0)
                {
                    Texture2D rt = RuneIcon(cur);
                    float rs = isz * 0.4f;
                    if (rt != null)
                    {
                        GUI.color = new Color(1f, 0.84f, 0.47f);
                        GUI.DrawTexture(new Rect(geo.C.x + isz / 2f - rs * 0.6f, geo.C.y - isz * 0.62f - rs * 0.4f, rs, rs), rt, ScaleMode.ScaleToFit);
                        GUI.color = baseCol;
                    }

                    float bw = medal * 1.1f;
                    float by = geo.C.y + isz * 0.42f;
                    GUI.color = Track;
                    GUI.DrawTexture(new Rect(geo.C.x - bw / 2f, by, bw, 8f * sc), Texture2D.whiteTexture);
                    GUI.color = Gold;
                    // The cap is treated as at least 1, so a zero cap cannot divide by zero. For
                    // example, charge 30 against a cap of 120 fills a quarter of the bar.
                    GUI.DrawTexture(new Rect(geo.C.x - bw / 2f, by, bw * Mathf.Clamp01(charge / Mathf.Max(1f, cap)), 8f * sc), Texture2D.whiteTexture);
                    GUI.color = baseCol;
                    GamePanelSkin.Label(new Rect(geo.C.x - 100f * sc, by + 10f * sc, 200f * sc, 22f * sc), "ładunek " + MagiaStationPanelRules.ChargeShown(charge, cap) + " / " + Mathf.RoundToInt(cap), _mutedCenter);
                }
            }

            List<KeyValuePair<string, int>> cost = _enchRune >= 0 ? MagiaEnchant.CostFor(_enchRune) : null;
            if (_enchHead == null) _enchHead = new GUIStyle(_section) { alignment = TextAnchor.UpperCenter, wordWrap = false };
            _enchHead.fontSize = _section.fontSize;
            NormalizeStyles();
            string missing = null;
            // The check can only pass when a cost exists. Each of the first three entries is
            // tested separately, and only the first shortfall is written into the message: needing
            // 5 while holding 2 reports 3.
            bool enough = cost != null;
            for (int i = 0; i < 3; i++)
            {
                if (cost == null || i >= cost.Count) continue;
                string key = cost[i].Key;
                int need = cost[i].Value;
                int have = MagiaBookInventory.CountExactCached(p, key);
                if (have < need)
                {
                    enough = false;
                    if (missing == null) missing = "Brak: " + ItemName(key) + " " + (need - have);
                }
            }

            // When the cost has more than three entries, the full list is verified in one call,
            // because the loop above looked only at three.
            if (enough && cost.Count > 3) enough = MagiaBookInventory.HasExactCached(p, cost);
            GUI.color = new Color(1f, 1f, 1f, 0.05f);
            GUI.DrawTexture(geo.Block, Texture2D.whiteTexture);
            GUI.color = baseCol;
            float tx = geo.Block.x + 18f * sc, tw = geo.Block.width - 36f * sc, ty = geo.Block.y + 14f * sc;
            string note = "";
            // The title, effect line and "works" line come from the text entry for the resolved
            // scope. Without an entry, the code falls back to fx[0] and the selected effect's
            // name. The entry's note is kept for the message slot.
            if (MagiaStationPanelRules.EnchFxReady(valid, _enchRune, fx, fxH))
            {
                int textScope = EnchTextScope();
                MagiaEnchantTexts.Entry entry = MagiaEnchantTexts.Get(_enchRune, textScope);
                EnsureEnchTextStyles();
                ty = geo.Block.y + 10f * sc;
                string head = MagiaEnchantTexts.Title(_enchRune, textScope) + " – ";
                string fxName = entry != null ? entry.Name : SelFx() != null ? SelFx().Name : "";
                FitRow(new Rect(tx, ty, tw, 28f * sc), head, fxName, _ed20, baseCol);
                ty += 32f * sc;
                FitLabel(new Rect(tx, ty, tw, 44f * sc), entry != null ? entry.Line : fx[0], _ed18, MagiaTextFitRules.TextSizes);
                ty += 44f * sc;
                if (entry != null)
                {
                    FitLabel(new Rect(tx, ty, tw, 44f * sc), entry.Works, _ed18, MagiaTextFitRules.TextSizes);
                    ty += 44f * sc;
                }

                note = entry != null ? entry.Note : "";
            }
            else
            {
                GamePanelSkin.Label(new Rect(tx, ty, tw, 28f * sc), valid ? "Wybierz runę na kręgu" : "Wybierz przedmiot po lewej", _section);
            }

            // Amulets are always blocked with a fixed message. For other items, a null result from
            // EngraveBlock means engraving is allowed.
            string block = amulet ? "Runę amuletu zmienia Przemiana" : EngraveBlock(valid ? _enchItem : null, _enchRune, enough);
            // When the block is the missing-materials message and a specific shortfall was found,
            // the shortfall is shown instead. Any other block text appears only with a valid item
            // and a selected rune. When nothing is shown here, the note takes the slot.
            string shown = block == "Brak materiałów" && missing != null ? missing : block != null && valid && _enchRune >= 0 ? block : null;
            if (shown != null)
            {
                EnsureEnchTextStyles();
                GUI.color = new Color(1f, 0.45f, 0.4f);
                FitLabel(geo.Missing, shown, _ed18, MagiaTextFitRules.TextSizes);
                GUI.color = baseCol;
            }
            else if (note.Length > 0)
            {
                FitLabel(geo.Missing, note, _ed16, MagiaTextFitRules.SmallSizes);
            }

            // GUI.enabled only greys the button out. The click handler checks block again before
            // calling Engrave.
            GUI.enabled = block == null;
            if (GamePanelSkin.Button(geo.Btn1, "Wyryj runę", _btnText, _sc, false) && block == null) Engrave(p, cost);
            GUI.enabled = valid && cur >= 0 && !amulet;
            if (GamePanelSkin.Button(geo.Btn2, "Zetrzyj runę", _btnText, _sc, false) && valid && _enchItem != null && cur >= 0 && !amulet)
            {
                // The refund is worked out from the item's spent amount before Erase runs, and
                // then given to the player as essence.
                int refund = MagiaEnchantFxRules.Refund(MagiaEnchantLevels.SpentOf(_enchItem), MagiaEnchantLevels.RefundShare);
                MagiaEnchant.Erase(_enchItem);
                _enchFx = null;
                MagiaEnchantLevels.GiveEssence(p, refund);
                Hint(p, "Starto runę " + MagiaAmulet.RuneName(cur));
                MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.37.37): starto runę " + MagiaAmulet.RuneName(cur) + " z " + MagiaChargeable.Label(_enchItem));
            }

            // GUI.enabled is reset so controls drawn after this panel are not left disabled.
            GUI.enabled = true;
        }

        internal static float EnchTextH
        {
            get { return 120f; }
        }

        /// <summary>
        /// Uses FxScope when a text entry exists for the selected rune at that scope. Otherwise
        /// amulets fall back to scope 3, items whose enchant scope is 2 use 2, and everything else
        /// uses 1.
        /// </summary>
        private int EnchTextScope()
        {
            int scope = FxScope();
            if (MagiaEnchantTexts.Get(_enchRune, scope) != null) return scope;
            if (_enchItem != null && MagiaAmulet.IsAmulet(_enchItem)) return 3;
            return _enchItem != null && MagiaEnchant.Scope(_enchItem) == 2 ? 2 : 1;
        }

        /// <summary>
        /// Creates the three effect-text styles once, then reapplies size, colour, wrapping,
        /// clipping and padding on each call. When the scale or language has changed, the _fit
        /// cache is cleared, because fits measured under the old values would be wrong.
        /// </summary>
        private void EnsureEnchTextStyles()
        {
            if (_ed20 == null)
            {
                _ed20 = new GUIStyle(_lblCount) { wordWrap = false, clipping = TextClipping.Clip };
                _ed18 = new GUIStyle(_lblCount) { wordWrap = true, clipping = TextClipping.Clip };
                _ed16 = new GUIStyle(_lblCount) { wordWrap = true, clipping = TextClipping.Clip };
            }

            GamePanelSkin.Apply(_ed20, 20f * _sc, GamePanelSkin.Text, false, true);
            GamePanelSkin.Apply(_ed18, 18f * _sc, GamePanelSkin.Text, false, false);
            GamePanelSkin.Apply(_ed16, EnchSmallSize * _sc, _muted.normal.textColor, false, false);
            _ed20.wordWrap = false;
            _ed18.wordWrap = _ed16.wordWrap = true;
            _ed20.clipping = _ed18.clipping = _ed16.clipping = TextClipping.Clip;
            _ed20.padding = _ed18.padding = _ed16.padding = s_noPad;
            if (!Mathf.Approximately(_fitSc, _sc) || _fitEn != MagiaLang.En)
            {
                _fit.Clear();
                _fitSc = _sc;
                _fitEn = MagiaLang.En;
            }
        }

        /// <summary>
        /// Keeps the picker styles in step with the current scale. The first line does not wrap,
        /// the second wraps, and all three clip with no padding.
        /// </summary>
        private void EnsurePickStyles()
        {
            if (_pick1 == null) { _pick1 = new GUIStyle(_lblCount); _pick2 = new GUIStyle(_lblCount); _pickM = new GUIStyle(_lblName); }
            GamePanelSkin.Apply(_pick1, 18f * _sc, GamePanelSkin.Text, false, false);
            GamePanelSkin.Apply(_pick2, EnchSmallSize * _sc, GamePanelSkin.Text, false, false);
            GamePanelSkin.Apply(_pickM, 18f * _sc, _lblName.normal.textColor, false, false);
            _pick1.wordWrap = _pickM.wordWrap = false;
            _pick2.wordWrap = true;
            _pick1.clipping = _pick2.clipping = _pickM.clipping = TextClipping.Clip;
            _pick1.padding = _pick2.padding = _pickM.padding = s_noPad;
        }

        /// <summary>
        /// First tries to fit the name on one line. If the fitted text equals the full translated
        /// name, it was not shortened, so it is drawn on one line and the method returns false.
        /// Otherwise the name is fitted into the two-line area at smaller sizes, and the method
        /// returns true.
        /// </summary>
        private bool PickName(Rect one, Rect twoR, string name)
        {
            EnsurePickStyles();
            FitHit f1 = FitText(one, name, _pick1, MagiaTextFitRules.TextSizes, false);
            if (f1.Text == MagiaLang.Tr(name ?? ""))
            {
                FitDraw(one, f1, _pick1);
                return false;
            }

            FitHit f2 = FitText(twoR, name, _pick2, MagiaTextFitRules.SmallSizes, true);
            FitDraw(twoR, f2, _pick2);
            return true;
        }

        private void PickLine(Rect r, string text)
        {
            EnsurePickStyles();
            FitDraw(r, FitText(r, text, _pickM, MagiaTextFitRules.TextSizes, true), _pickM);
        }

        /// <summary>
        /// Sets the style's font size to the fitted size only for this draw, then restores it so
        /// the shared style is unchanged. The group clips the label to r and lets it be drawn at
        /// the local origin.
        /// </summary>
        private static void FitDraw(Rect r, FitHit h, GUIStyle st)
        {
            int z = st.fontSize;
            st.fontSize = h.Size;
            GUI.BeginGroup(r);
            GamePanelSkin.Label(new Rect(0, 0, r.width, r.height), h.Text, st);
            GUI.EndGroup();
            st.fontSize = z;
        }
    }
}
