/*
 * Draws part of the rune station panel with Unity immediate-mode GUI: the engraving-effect picker
 * with its paid retune button, the amulet crafting column and the charging column, and applies the
 * essence-costed upgrade, retune and post-engrave writes to the selected item. The effect choice
 * is held in _enchFx; SelFx checks it against the current rune and item scope on each call and,
 * when it is not allowed, resets it to the item's engraved effect or to the rune's default.
 * Upgrade, Retune and AfterEngrave write the chosen definition, level and spent essence back
 * through MagiaEnchantLevels. The text helpers choose a font size from a list, fall back to
 * cutting whole words, cache results in _fit keyed by text and rectangle size, and restore the
 * style's font size afterwards.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        /// <summary>
        /// DrawEnchFx advances y by exactly these two scaled amounts on every path, so the column
        /// below never moves; e.g. at sc = 1.5 the height is 54 plus 1.5 × EnchActH.
        /// </summary>
        internal static float EnchFxH(float sc) => 36f * sc + EnchActH * sc; // rząd efektów + rząd przycisków
        int FxScope()
        {
            // With no item selected the scope is 0; otherwise it comes from the item and limits
            // which effects Allowed and Options accept.
            return _enchItem == null ? 0 : MagiaEnchantLevels.ScopeOf(_enchItem);
        }
        MagiaEnchantFxRules.Def SelFx()
        {
            int scope = FxScope();
            var d = MagiaEnchantFxRules.Find(_enchFx);
            // A null or unknown id from Find goes through the same Allowed check, so only a choice
            // valid for this rune and scope is returned unchanged.
            if (MagiaEnchantFxRules.Allowed(d, _enchRune, scope)) return d;
            // Niedostępny/nieznany wybór nie może nadpisywać zapisanego efektu: wracamy do efektu
            // wyrytego na przedmiocie albo do domyślnego dla runy.
            d = _enchItem != null && MagiaChargeable.RuneOf(_enchItem) == _enchRune
                ? MagiaEnchantLevels.DefOf(_enchItem)
                : MagiaEnchantFxRules.Default(_enchRune, scope);
            // The fallback is written back so later frames, the button highlight and AfterEngrave
            // all see the same choice; it becomes null when no fallback exists.
            _enchFx = d == null ? null : d.Id;
            return d;
        }
        string EnchFxText(ItemDrop.ItemData it, int rune, int scope0)
        {
            // SelFx may rewrite _enchFx as a side effect.
            var d = SelFx();
            if (d == null) return MagiaEnchant.Effect(rune, scope0);
            // The current level is used only when the item already carries this rune and this
            // exact effect; otherwise the effect is described at level 0, as a fresh engraving.
            bool same = it != null && MagiaChargeable.RuneOf(it) == rune && MagiaEnchantLevels.FxIdOf(it) == d.Id;
            string s = MagiaEnchantFxRules.Describe(d, same ? MagiaEnchantLevels.LevelOf(it) : 0,
                MagiaEnchantPolicy.FlowMode);
            // Legacy definitions with no text of their own get the base text appended: the amulet
            // passive for amulets, the rune's plain effect otherwise.
            if (d.Legacy && d.What.Length == 0)
                s += "\n" + (MagiaAmulet.IsAmulet(it) ? MagiaAmuletPassive.Describe((MagiaRuneId)rune) : MagiaEnchant.Effect(rune, scope0));
            return s;
        }

        /// <summary>
        /// Wybór efektu grawerunku + Przestrój za Esencję.
        /// Stała wysokość – nie przesuwa kolumny.
        /// </summary>
        void DrawEnchFx(float bx, ref float y, float bw, float sc, Player p)
        {
            var it = _enchItem;
            Color keep = GUI.color;

            // Bez opcji wiersz i tak zajmuje stałą wysokość.
            var opts = MagiaEnchantFxRules.Options(_enchRune, FxScope());
            var sel = SelFx();
            // Even with nothing to show, y still advances by the full EnchFxH.
            if (opts.Count == 0 || sel == null) { y += EnchFxH(sc); return; }
            bool runaSame = MagiaChargeable.RuneOf(it) == _enchRune;
            // The engraved effect id counts only when the item's rune equals the selected rune;
            // otherwise it is null and no button gets the "• " marker.
            string fxSame = runaSame ? MagiaEnchantLevels.FxIdOf(it) : null;
            float g6 = 6 * sc;
            // The gaps are taken out of bw before dividing; e.g. bw = 300, sc = 1 and three
            // options give (300 − 12) / 3 = 96, with buttons at bx, bx + 102 and bx + 204.
            float cw = (bw - g6 * (opts.Count - 1)) / opts.Count;
            for (int k = 0; k < opts.Count; k++)
            {
                var d = opts[k];
                Rect rr = new Rect(bx + k * (cw + g6), y, cw, 30 * sc);
                // The selected effect is gold even when it is also the engraved one; the engraved
                // one alone gets a pale green tint, the rest stay white.
                GUI.color = d.Id == sel.Id ? Gold : d.Id == fxSame ? new Color(0.85f, 0.95f, 0.85f) : Color.white;
                if (GamePanelSkin.Button(rr, Fit((d.Id == fxSame ? "• " : "") + d.Name, _lblName, cw - 8 * sc), _btnText, _sc))
                    _enchFx = d.Id; // tylko wybór – zapis przy wyryciu lub przestrojeniu
            }
            GUI.color = keep;
            // This 36 × sc matches the first part of EnchFxH.
            y += 36 * sc;

            // Przestrój: płatny Esencją, gdy wybrano inny efekt niż wyryty
            int ess = MagiaEnchantLevels.EssenceCount(p);
            // The retune row appears only when the item already holds this rune and the selection
            // differs from the engraved effect.
            if (runaSame && sel.Id != fxSame)
            {
                int curLv = MagiaEnchantLevels.LevelOf(it);
                MagiaEnchantFxRules.RetuneLevel(sel, curLv);
                int cost = MagiaEnchantLevels.RetuneCost;
                GUI.enabled = ess >= cost;
                if (GamePanelSkin.Button(new Rect(bx, y, Mathf.Min(bw, 460 * sc), TabH * sc),
                    "Przestrój na „" + sel.Name + "” – " + cost + " Esencji", _btnText, _sc)) Retune(p, sel);
                GUI.enabled = true;
                GamePanelSkin.Label(new Rect(bx + Mathf.Min(bw, 460 * sc) + 10 * sc, y,
                    bw - Mathf.Min(bw, 460 * sc) - 10 * sc, TabH * sc), "masz " + ess, _lblName);
            }
            // The action row height is added whether or not the retune row was drawn.
            y += EnchActH * sc;
        }

        void Upgrade(Player p)
        {
            var it = _enchItem;
            var d = it != null ? MagiaEnchantLevels.DefOf(it) : null;
            // Upgrading needs a player, an engraved definition and a definition marked Leveled.
            if (p == null || d == null || !d.Leveled) return;
            int lv = MagiaEnchantLevels.LevelOf(it);
            // Level 3 is the cap.
            if (lv >= 3) return;
            // Essence is taken before anything is written; if it cannot be taken, only a hint is
            // shown and the item is unchanged.
            int cost = MagiaEnchantLevels.CostTo(lv + 1);
            if (!MagiaEnchantLevels.TakeEssence(p, cost))
            {
                Hint(p, "Za mało Esencji (" + cost + ")");
                return;
            }
            // Spent essence accumulates; e.g. going from level 1 to 2 with 0 spent stores level 2
            // and spent = CostTo(2), which AfterEngrave later bases a refund on.
            MagiaEnchantLevels.Write(it, d, lv + 1, MagiaEnchantLevels.SpentOf(it) + cost);
            // Unscaled time keeps the flash timing independent of the game's time scale.
            _enchFlashAt = Time.unscaledTime;
            Hint(p, d.Name + ": P" + (lv + 1) + " – runa świeci mocniej");
            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.513): " + MagiaChargeable.Label(it) + " – " + d.Name
                + " P" + lv + " → P" + (lv + 1) + " za " + cost + " Esencji");
        }

        void Retune(Player p, MagiaEnchantFxRules.Def target)
        {
            var it = _enchItem;
            // The target is checked against the item's own rune and scope rather than the panel's
            // selection.
            if (p == null || it == null || target == null
                || !MagiaEnchantFxRules.Allowed(target, MagiaChargeable.RuneOf(it), MagiaEnchantLevels.ScopeOf(it))) return;
            int cost = MagiaEnchantLevels.RetuneCost;
            if (!MagiaEnchantLevels.TakeEssence(p, cost))
            {
                Hint(p, "Za mało Esencji (" + cost + ")");
                return;
            }
            int curLv = MagiaEnchantLevels.LevelOf(it);
            // The new level depends on the target definition and the current level.
            int newLv = MagiaEnchantFxRules.RetuneLevel(target, curLv);
            // Spent essence is recomputed from the old total and the new level using the P2 and P3
            // costs, so later refunds match the level actually kept.
            int spent = MagiaEnchantFxRules.SpentAfterRetune(MagiaEnchantLevels.SpentOf(it), newLv,
                MagiaEnchantLevels.CostP2, MagiaEnchantLevels.CostP3);
            MagiaEnchantLevels.Write(it, target, newLv, spent);
            _enchFlashAt = Time.unscaledTime;
            Hint(p, "Przestrojono: " + target.Name);
            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.513): przestrojenie " + MagiaChargeable.Label(it) + " → "
                + target.Name + " P" + newLv + " za " + cost + " Esencji");
        }

        void AfterEngrave(Player p, ItemDrop.ItemData it, int spentBefore)
        {
            // The panel's choice is used only if it is allowed for the rune now on the item;
            // otherwise the rune's default for that scope is used.
            var d = MagiaEnchantFxRules.Find(_enchFx);
            if (!MagiaEnchantFxRules.Allowed(d, MagiaChargeable.RuneOf(it), MagiaEnchantLevels.ScopeOf(it)))
                d = MagiaEnchantFxRules.Default(MagiaChargeable.RuneOf(it), MagiaEnchantLevels.ScopeOf(it));
            // A new engraving starts at the definition's start level with 0 spent.
            if (d != null)
                MagiaEnchantLevels.Write(it, d, MagiaEnchantFxRules.StartLevel(d), 0);
            // zwrot części Esencji wydanej na poprzedni grawerunek
            MagiaEnchantLevels.GiveEssence(p, MagiaEnchantFxRules.Refund(spentBefore, MagiaEnchantLevels.RefundShare));
        }

        void LeftCraft(float x, float y, float w, Rect card, float sc, Player p, MagiaRuneStationPiece st)
        {
            string passive = MagiaAmuletPassive.Describe((MagiaRuneId)_rune);
            // The description row is at least 22 × sc tall and grows to fit the passive text
            // wrapped to width w.
            float descH = Mathf.Max(22f * sc, _small.CalcHeight(new GUIContent(passive), w));
            Rect[] rows = LeftCraftRects(card, y, sc, descH);
            Color keep = GUI.color;
            GamePanelSkin.Label(rows[0], "Amulety", _section);
            // Kind rows whose bottom passes extraTop are skipped, so they never overlap the extra
            // crafting buttons.
            float extraTop = LeftCraftExtraTop(card, sc);

            // rodzaje amuletów (wiersz 2 to separator)
            for (int k = 0; k <= 5; k++)
            {
                if (k == 2 || !KindRowShown(k)) continue;
                Rect r = rows[KindRowIndex(k)];
                if (r.yMax > extraTop) continue;
                GUI.DrawTexture(r, k == _kind ? _cellSel : _cellBg);
                if (k == _kind) Frame(r, _frame);
                Texture2D icon = KindIcon(k);
                // The icon is the row height minus 6 unscaled units; e.g. a 40-unit row at sc = 1
                // gives a 34-unit icon.
                float ic = (r.height / sc - 6f) * sc;
                if (icon != null)
                    GUI.DrawTexture(new Rect(r.x + 10f * sc, r.center.y - ic / 2f, ic, ic), icon, ScaleMode.ScaleToFit);
                float tx = r.x + 10f * sc + ic + 8f * sc;
                float tw = r.xMax - 10f * sc - tx;
                GamePanelSkin.Label(new Rect(tx, r.y + 1f * sc, tw, 20f * sc), Fit(MagiaAmulet.KindName(k), _lblCount, tw), _lblCount);
                GamePanelSkin.Label(new Rect(tx, r.y + 19f * sc, tw, 18f * sc),
                    Mathf.FloorToInt(MagiaAmulet.CapacityFor(k)) + " " + StationUnit, _lblName);
                // Clicks are accepted only while _craftStart is negative; choosing a kind also
                // switches back to amulet mode (0).
                if (_craftStart < 0f && GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    _kind = k;
                    _craftMode = 0;
                }
            }

            // The lower details are drawn only when both rows 4 and 5 end above extraTop.
            bool fits = rows[4].yMax <= extraTop && rows[5].yMax <= extraTop;
            if (_craftMode == 0 && fits)
            {
                GUI.DrawTexture(rows[3], _line);
                Rect cell = rows[4];
                GUI.DrawTexture(cell, _cellSel);
                Frame(cell, _frame);
                Texture2D runeIcon = RuneIcon(_rune);
                if (runeIcon != null)
                    GUI.DrawTexture(new Rect(cell.x + 4f * sc, cell.y + 4f * sc, cell.width - 8f * sc, cell.height - 8f * sc),
                        runeIcon, ScaleMode.ScaleToFit);
                float nx = cell.xMax + 14f * sc;
                float nw = card.xMax - 10f * sc - nx;
                GamePanelSkin.Label(new Rect(nx, cell.y + 6f * sc, nw, 30f * sc), MagiaAmulet.RuneName(_rune), _section);
                GamePanelSkin.Label(new Rect(nx, cell.y + 36f * sc, nw, 22f * sc), "wybrana runa", _lblName);
                if (passive.Length > 0)
                {
                    GUI.color = Gold;
                    GamePanelSkin.Label(rows[5], passive, _small);
                    GUI.color = keep;
                }
            }
            else if (_craftMode != 0 && fits)
            {
                GUI.DrawTexture(rows[3], _line);
                GamePanelSkin.Label(rows[4], _craftMode == 1 ? "Runiczne Serce" : WardTargetName, _section);
                GamePanelSkin.Label(rows[5], _craftMode == 1 ? "Paliwo ołtarza lotu – bez runy." : "Bez runy tutaj – wyryj Moc w Zaklinaniu.", _small);
            }

            // dodatkowe wyroby: 1 = paliwo ołtarza, 2 = kamień strażniczy
            Rect[] extra = LeftCraftExtraRects(card, sc);
            // Modes 1 and 2 map to extra[0] and extra[1]; clicking one selects that mode instead
            // of an amulet.
            for (int m = 1; m <= 2; m++)
            {
                Rect r = extra[m - 1];
                bool on = _craftMode == m;
                GUI.DrawTexture(r, on ? _cellSel : _cellBg);
                if (on) Frame(r, _frame);
                string title = m == 1 ? "Runiczne Serce" : WardTargetName;
                string sub = m == 1 ? "paliwo ołtarza lotu" : "potem Zaklinanie → Moc Strażnika";
                float ic = (r.height / sc - 6f) * sc;
                float tx = r.x + 10f * sc + ic + 8f * sc;
                float tw = r.xMax - 10f * sc - tx;
                GamePanelSkin.Label(new Rect(tx, r.y + 1f * sc, tw, 20f * sc), Fit(title, _lblCount, tw), _lblCount);
                GamePanelSkin.Label(new Rect(tx, r.y + 19f * sc, tw, 18f * sc), sub, _lblName);
                if (_craftStart < 0f && GUI.Button(r, GUIContent.none, GUIStyle.none))
                    _craftMode = m;
            }
        }

        void LeftCharge(float x, float y, float w, Rect card, float sc, Player p, MagiaRuneStationPiece st)
        {
            Rect[] rows = LeftChargeRects(card, y, sc);
            Color keep = GUI.color;
            int rune = st.PendingRune;
            GamePanelSkin.Label(rows[0], "Nasycanie", _section);
            // Without a pending rune only the picker is drawn.
            if (rune < 0)
            {
                Picker(card, rows, sc, p, st, false);
                return;
            }
            string name = st.PendingName;
            // An empty pending name falls back to "Amulet" plus the rune name.
            GamePanelSkin.Label(rows[1], name.Length > 0 ? Fit(name, _lblCount, rows[1].width) : "Amulet " + MagiaAmulet.RuneName(rune), _lblCount);
            GamePanelSkin.Label(rows[2], MagiaAmulet.KindName(st.PendingKind) + " · " + MagiaAmulet.RuneName(rune), _lblName);
            GamePanelSkin.Label(rows[3], "Ładunek " + MagiaStationPanelRules.ChargeShown(ShownCharge(st), st.PendingCap)
                + " / " + Mathf.RoundToInt(st.PendingCap) + " " + StationUnit, _lblCount);
            if (st.Charging)
            {
                GUI.color = Gold;
                GamePanelSkin.Label(rows[4], "+" + 3f.ToString("0") + "/s z Gebo Dawcy", _lblName);
                GUI.color = keep;
            }
            else if (!MagiaStationFlow.On && ChargeHeld && _chargeSrc == 0 && MagiaEnergy.Peek(p) - _chargeAcc <= 0.5f)
            {
                GUI.color = new Color(1f, 0.55f, 0.5f);
                GamePanelSkin.Label(rows[4], "Brak eitru", _lblName);
                GUI.color = keep;
            }

            GUI.DrawTexture(rows[5], _line);
            GamePanelSkin.Label(rows[6], MagiaStationFlow.On ? "Źródło Y" : "Źródło eitru", _section);
            // A positive _chargeSrc means the pool source: row 7 is marked for the pool, row 8 for
            // the player's own supply.
            bool pool = _chargeSrc > 0;
            for (int k = 0; k < 2; k++)
            {
                Rect r = rows[7 + k];
                bool on = k == 0 ? pool : !pool;
                float dot = 6f * sc;
                GUI.color = on ? Gold : Dim;
                GUI.DrawTexture(new Rect(r.x, r.y + 6f * sc, dot * 2f, dot * 2f), DotTex());
                GUI.color = keep;
                GamePanelSkin.Label(new Rect(r.x + 20f * sc, r.y, r.width - 20f * sc, r.height),
                    k == 0 ? SourceText(_chargeSrc, _chargeSrcPool) : MagiaStationFlow.On ? "Twój przepływ" : "Twój eitr",
                    on ? _lblCount : _lblName);
            }
        }

        FitHit FitText(Rect r, string text, GUIStyle st, float[] sizes, bool count = true)
        {
            string t = MagiaLang.Tr(text ?? "");
            // The key holds font style, wrap flag, first size, rounded rectangle size and
            // translated text, so any change to these triggers a new measurement.
            string key = "L|" + st.fontStyle + "|" + st.wordWrap + "|" + sizes[0] + "|" + Mathf.RoundToInt(r.width) + "x" + Mathf.RoundToInt(r.height) + "|" + t;
            FitHit h;
            if (_fit.TryGetValue(key, out h)) return h;
            int keep = st.fontSize;
            Func<string, float> wid = x => st.CalcSize(new GUIContent(x)).x;
            Func<float, bool> fits = b =>
            {
                st.fontSize = GamePanelSkin.Size(b, _sc);
                if (!st.wordWrap) return wid(t) <= r.width + .5f && st.lineHeight <= r.height + .5f;
                // Najpierw sprawdzenie, czy całe wyrazy mieszczą się w szerokości, potem wysokość. Samo CalcHeight
                // potrafi uznać źle złamany wariant za mieszczący i zostawić „Przestroj”/„…iąz”.
                st.wordWrap = false;
                bool words = MagiaTextFitRules.WordsFit(t, wid, r.width);
                st.wordWrap = true;
                return words && st.CalcHeight(new GUIContent(t), r.width) <= r.height + .5f;
            };
            // Pick gives the index of a size that fits, or a negative value when none does.
            int pick = MagiaTextFitRules.Pick(sizes, fits);
            float[] rs = sizes;
            // When nothing fits, the last size in the list is used and the text is shortened
            // below.
            h = new FitHit { Size = GamePanelSkin.Size(rs[pick >= 0 ? pick : rs.Length - 1], _sc), Text = t };
            if (pick < 0)
            {
                st.fontSize = h.Size;
                bool wrap = st.wordWrap;
                // Nie dodajemy „…” na siłę: tylko taka porcja tekstu, która faktycznie mieści
                // się w wymiarze tego pola.
                h.Text = MagiaTextFitRules.EllipsisWords(t, c => wrap
                    ? st.CalcHeight(new GUIContent(c), r.width) <= r.height + .5f
                    : st.CalcSize(new GUIContent(c)).x <= r.width + .5f);
                // Passing count = false lets a caller measure without incrementing FitEllipsis.
                if (count) FitEllipsis++;
            }
            st.fontSize = keep;
            // Klucz zawiera wymiary, więc ewentualny stary rozmiar byłby nieosiągalny. Utrzymujemy
            // prosty limit kosztem jednorazowego pomiaru po przekroczeniu.
            if (_fit.Count > 512) _fit.Clear();
            _fit[key] = h;
            return h;
        }
        void FitLabel(Rect r, string text, GUIStyle st, float[] sizes)
        {
            // Empty text, a null style or a rectangle 1 unit or smaller draws nothing.
            if (string.IsNullOrEmpty(text) || st == null || r.width <= 1f || r.height <= 1f) return;
            FitHit h = FitText(r, text, st, sizes); int keep = st.fontSize; st.fontSize = h.Size;
            // The group clips drawing to r, so text that overflows is cut at the edge.
            GUI.BeginGroup(r); GamePanelSkin.Label(new Rect(0f, 0f, r.width, r.height), h.Text, st); GUI.EndGroup();
            st.fontSize = keep;
        }
        void FitRow(Rect r, string title, string name, GUIStyle st, Color old)
        {
            if (st == null) return;
            string tt = MagiaLang.Tr(title ?? ""), nn = MagiaLang.Tr(name ?? "");
            // The "R|" prefix keeps row entries apart from FitText's "L|" entries in the shared
            // cache.
            string key = "R|" + Mathf.RoundToInt(r.width) + "x" + Mathf.RoundToInt(r.height) + "|" + tt + "|" + nn;
            int keep = st.fontSize;
            FitHit h;
            if (!_fit.TryGetValue(key, out h))
            {
                Func<string, float> wid = x => st.CalcSize(new GUIContent(x)).x;
                int pick = MagiaTextFitRules.Pick(MagiaTextFitRules.RowSizes,
                    b => { st.fontSize = GamePanelSkin.Size(b, _sc); return wid(tt) + wid(nn) <= r.width + .5f && st.lineHeight <= r.height + .5f; });
                float[] rs = MagiaTextFitRules.RowSizes;
                h = new FitHit { Size = GamePanelSkin.Size(rs[pick >= 0 ? pick : rs.Length - 1], _sc), Text = tt, Name = nn };
                if (pick < 0)
                {
                    st.fontSize = h.Size; float tw = wid(tt);
                    // Only the name is shortened; the title keeps its full width.
                    h.Name = MagiaTextFitRules.EllipsisWords(nn, c => tw + wid(c) <= r.width + .5f);
                    FitEllipsis++;
                }
                if (_fit.Count > 512) _fit.Clear();
                _fit[key] = h;
            }
            st.fontSize = h.Size;
            // The title width is capped at r.width; the name gets whatever width remains, possibly
            // none.
            float wt = Mathf.Min(r.width, st.CalcSize(new GUIContent(h.Text)).x);
            GUI.BeginGroup(r);
            GamePanelSkin.Label(new Rect(0f, 0f, wt, r.height), h.Text, st); // tytuł biały
            GUI.color = Gold;
            GamePanelSkin.Label(new Rect(wt, 0f, r.width - wt, r.height), h.Name, st); // nazwa złota
            GUI.color = old;
            GUI.EndGroup();
            st.fontSize = keep; // po dopasowaniu nie zostawiaj zmienionego rozmiaru
        }
        static void ClipLabel(Rect r, string text, GUIStyle st)
        {
            // Grupa UI przycina rysunek do prostokąta.
            GUI.BeginGroup(r);
            GamePanelSkin.Label(new Rect(0f, 0f, r.width, r.height), text, st);
            GUI.EndGroup();
        }
        /// <summary>
        /// A cached fit result: the font size, the possibly shortened text, and Name, which only
        /// FitRow uses.
        /// </summary>
        struct FitHit
        {
            public int Size;
            public string Text;
            public string Name;
        }
    }
}
