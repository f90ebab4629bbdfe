/*
 * Draws and runs the right half of the rune station's enchant card. A ring of 24 runes surrounds a
 * medallion that shows the chosen item, its current rune badge and its charge bar. Below it sit a
 * text block for the chosen rune's effect, a blocker or note line, and two buttons. DrawEnchRight
 * picks one of three flows: a first jewelry engraving for 3 Essence, a jewelry rune swap paid in
 * energy or by a held button, or engraving and erasing on other items. The text helpers try a list
 * of font sizes, fall back to word ellipsis, and cache results in the shared _fit dictionary.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace MagiaRuniczna;

public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        internal static float EnchTextH => EnchBtnW;

        /// <summary>
        /// Runs once per IMGUI pass; in ward mode the whole side is handed to DrawEnchWard. Drawing
        /// order matters: ring, glows, then medallion, so later textures cover earlier ones. Every
        /// path that changes GUI.enabled sets it back to true before returning.
        /// </summary>
        void DrawEnchRight(Rect card, Player p)
        {
            if (_enchWard) { DrawEnchWard(card, p); return; }
            float sc = _sc;
            Color old = GUI.color;
            bool valid = EnchItemValid(p);
            EnsureLeftStyles818();
            // Without the base left-column styles nothing can be measured, so this frame draws
            // nothing on this side.
            if (_lblName == null || _lblCount == null) return;
            // The wrapping copies are built once, but their font size is copied on every call
            // because the base styles are resized with the panel scale.
            if (_lblWrapC == null)
            {
                _lblWrapC = new GUIStyle(_lblCount) { wordWrap = true, clipping = TextClipping.Overflow };
                _lblWrapN = new GUIStyle(_lblName) { wordWrap = true, clipping = TextClipping.Overflow };
            }
            _lblWrapC.fontSize = _lblCount.fontSize;
            _lblWrapN.fontSize = _lblName.fontSize;
            NormalizeStyles();
            // Scope 0 stands for "no valid item" and flows into the cost and effect texts below.
            int scope = valid ? MagiaEnchant.Scope(_enchItem) : 0;
            // Text width comes from a layout with no fixed block, minus 36*sc of side padding,
            // matching the width used for the text block further down.
            float textW = EnchLayout(card, sc, 0f, true).Block.width - 36f * sc;
            string[] fxLines = null;
            float[] fxHeights = null;
            bool amulet = valid && MagiaAmulet.IsAmulet(_enchItem);
            // The three effect lines are only built when an item is valid and a rune is selected;
            // otherwise fxLines stays null and EnchFxReady later refuses the text block.
            if (valid && _enchRune >= 0)
            {
                // Jewelry gets a note about passive use and the swap price; other items get the
                // running cost, the optional policy state and the engraving price.
                fxLines = amulet
                    ? new string[] {
                        EnchFxText(_enchItem, _enchRune, scope),
                        "Działa sam po założeniu; ładunek ubywa, gdy włączony (panel biżuterii: klawisz I).",
                        "Zamień runę = " + Mathf.RoundToInt(TransCost) + " " + TransUnit + " (bez Esencji); albo Przemiana. Tutaj też efekt i poziom." }
                    : new string[] {
                        EnchFxText(_enchItem, _enchRune, scope),
                        "Koszt działania: " + MagiaEnchant.CostText(scope) + "." + (MagiaEnchantPolicy.On ? "\nStan wybranego przedmiotu: " + MagiaEnchantPolicy.State(_enchItem) + "." : ""),
                        "Wyrycie kosztuje tyle, co amulet " + MagiaAmulet.RuneName(_enchRune) + ". Ładowanie: Nasycanie albo Gebo-dawca." };
                fxHeights = new float[3];
                for (int i = 0; i < 3; i++)
                    fxHeights[i] = Mathf.Max(22f * sc, (i == 0 ? _lblWrapC : _lblWrapN).CalcHeight(new GUIContent(fxLines[i]), textW));
                // Lines two and three go to _enchSideLines and their heights are zeroed, so only
                // the first effect line takes space in this block.
                _enchSideLines = new string[] { fxLines[1], fxLines[2] };
                fxHeights[1] = 0f;
                fxHeights[2] = 0f;
            }
            // The texture layout, when enabled, replaces the computed geometry entirely.
            EnchGeo geo = EnchLayout(card, sc, EnchFixedBlock(sc), true);
            if (_texOn) geo = TexEnchGeo(sc);
            // cur is the rune already on the item, or -1 when the item has none or no valid item
            // is chosen.
            int cur = valid ? MagiaChargeable.RuneOf(_enchItem) : -1;
            // All 24 runes are drawn, but only runes with a cost react to clicks and only when an
            // item is valid. Clicking the already selected rune changes nothing.
            for (int rune = 0; rune < 24; rune++)
            {
                Vector2 pos = RingPos(rune, geo.C, geo.Ring);
                bool has = MagiaEnchant.CostFor(rune) != null;
                bool sel = rune == _enchRune;
                float size = sel ? geo.Cell * RingSelMul : geo.Cell;
                Rect hit = new Rect(pos.x - size / 2f, pos.y - size / 2f, size, size);
                // The rune the item already carries is tinted gold; the selected one is drawn
                // larger by RingSelMul.
                DrawRingRune(pos, geo.Cell, RuneIcon(rune), sel, has, rune == cur ? Gold : Color.white);
                if (has && valid && GUI.Button(hit, GUIContent.none, GUIStyle.none) && _enchRune != rune)
                {
                    _enchRune = rune;
                    // Clearing the chosen effect id makes SelFx pick a new default for the new
                    // rune.
                    _enchFx = null;
                }
            }
            float medal = geo.Medal;
            float now = Time.unscaledTime;
            float charge = valid ? MagiaChargeable.Of(_enchItem) : 0f;
            float cap = valid ? MagiaChargeable.Cap(_enchItem) : EnchMissMin;
            // The warm glow behind the medallion appears only when the item carries a rune and has
            // some charge left.
            if (valid && cur >= 0 && charge > 0f)
            {
                float glow = medal * 2.5f;
                GUI.color = new Color(1f, 0.78f, 0.35f, 0.28f);
                GUI.DrawTexture(new Rect(geo.C.x - glow / 2f, geo.C.y - glow / 2f, glow, glow), Glow());
                GUI.color = old;
            }
            // The gold flash is drawn only while the pulse for the time since _enchFlashAt is
            // above zero.
            float pulse = AnimFullPulse(now - _enchFlashAt);
            if (pulse > 0f)
            {
                float flash = medal * 2.6f;
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, pulse * 0.5f);
                GUI.DrawTexture(new Rect(geo.C.x - flash / 2f, geo.C.y - flash / 2f, flash, flash), Glow());
                GUI.color = old;
            }
            // The medallion is drawn after both glows so it covers their centres.
            GUI.DrawTexture(new Rect(geo.C.x - medal, geo.C.y - medal, medal * 2f, medal * 2f), _orbBig);
            if (!valid)
            {
                GamePanelSkin.Label(new Rect(geo.C.x - EnchOrbW * sc, geo.C.y - 14f * sc, 300f * sc, EnchRowH * sc), "wybierz przedmiot po lewej", _mutedCenter);
            }
            else
            {
                float icon = medal * 1f;
                // The item icon is raised by 0.62 of its size so the charge bar and label fit
                // below the centre.
                DrawSpriteFit(new Rect(geo.C.x - icon / 2f, geo.C.y - icon * 0.62f, icon, icon), _enchItem.GetIcon());
                if (cur >= 0)
                {
                    Texture2D runeTex = RuneIcon(cur);
                    float badge = icon * 0.4f;
                    if (runeTex != null)
                    {
                        GUI.color = new Color(1f, 0.84f, 0.47f);
                        // The rune badge sits at the icon's top-right corner, 0.4 of the icon
                        // size.
                        GUI.DrawTexture(new Rect(geo.C.x + icon / 2f - badge * 0.6f, geo.C.y - icon * 0.62f - badge * 0.4f, badge, badge), runeTex, ScaleMode.ScaleToFit);
                        GUI.color = old;
                    }
                    float barW = medal * 1.1f;
                    float barY = geo.C.y + icon * 0.42f;
                    GUI.color = Track;
                    GUI.DrawTexture(new Rect(geo.C.x - barW / 2f, barY, barW, 8f * sc), Texture2D.whiteTexture);
                    GUI.color = Gold;
                    // Fill is charge / max(1, cap), clamped to 0..1: charge 30 with cap 120 fills
                    // a quarter of barW. A cap under 1 counts as 1, so it never divides by zero.
                    GUI.DrawTexture(new Rect(geo.C.x - barW / 2f, barY, barW * Mathf.Clamp01(charge / Mathf.Max(1f, cap)), 8f * sc), Texture2D.whiteTexture);
                    GUI.color = old;
                    GamePanelSkin.Label(new Rect(geo.C.x - EnchMissMin * sc, barY + 10f * sc, 200f * sc, 22f * sc),
                        "ładunek " + MagiaStationPanelRules.ChargeShown(charge, cap) + " / " + Mathf.RoundToInt(cap), _mutedCenter);
                }
            }
            // Cost is a list of prefab name and amount pairs for the selected rune, or null when
            // no rune is selected.
            List<KeyValuePair<string, int>> cost = _enchRune >= 0 ? MagiaEnchant.CostFor(_enchRune) : null;
            if (_enchHead == null) _enchHead = new GUIStyle(_section) { alignment = TextAnchor.UpperCenter, wordWrap = false };
            _enchHead.fontSize = _section.fontSize;
            NormalizeStyles();
            string lack = null;
            bool enough = cost != null;
            // Only the first three cost entries are counted here. The first shortfall is kept as
            // the message: need 5, have 2 gives "Brak: <name> 3". A null cost leaves enough false.
            for (int i = 0; i < 3; i++)
            {
                if (cost != null && i < cost.Count)
                {
                    string prefab = cost[i].Key;
                    int need = cost[i].Value;
                    int have = MagiaBookInventory.CountExactCached(p, prefab);
                    if (have < need)
                    {
                        enough = false;
                        if (lack == null) lack = "Brak: " + ItemName(prefab) + " " + (need - have);
                    }
                }
            }
            // When the list has more than three entries and the first three are covered, the whole
            // list is checked again in one call.
            if (enough && cost.Count > 3) enough = MagiaBookInventory.HasExactCached(p, cost);
            // Faint 5 % white backdrop marks the text block area.
            GUI.color = new Color(1f, 1f, 1f, 0.05f);
            GUI.DrawTexture(geo.Block, Texture2D.whiteTexture);
            GUI.color = old;
            float left = geo.Block.x + SecGap * sc;
            float width = geo.Block.width - 36f * sc;
            float top = geo.Block.y + 14f * sc;
            string note = "";
            // Prefers the written entry from MagiaEnchantTexts; without one the title uses SelFx's
            // name and the line falls back to the first effect line.
            if (MagiaStationPanelRules.EnchFxReady(valid, _enchRune, fxLines, fxHeights))
            {
                int textScope = EnchTextScope();
                MagiaEnchantTexts.Entry entry = MagiaEnchantTexts.Get(_enchRune, textScope);
                EnsureEnchTextStyles();
                top = geo.Block.y + 10f * sc;
                string title = MagiaEnchantTexts.Title(_enchRune, textScope) + " – ";
                string name = entry != null ? entry.Name : SelFx() != null ? SelFx().Name : "";
                FitRow(new Rect(left, top, width, EnchRowH * sc), title, name, _ed20, old);
                // Rows move down by the tab height after the title and 44*sc after each text line;
                // the "works" row only exists when an entry was found.
                top += TabH * sc;
                FitLabel(new Rect(left, top, width, 44f * sc), entry != null ? entry.Line : fxLines[0], _ed18, MagiaTextFitRules.TextSizes);
                top += 44f * sc;
                if (entry != null)
                {
                    FitLabel(new Rect(left, top, width, 44f * sc), entry.Works, _ed18, MagiaTextFitRules.TextSizes);
                    top += 44f * sc;
                }
                note = entry != null ? entry.Note : "";
            }
            else
            {
                GamePanelSkin.Label(new Rect(left, top, width, EnchRowH * sc), valid ? "Wybierz runę na kręgu" : "Wybierz przedmiot po lewej", _section);
            }
            // block holds the reason the main action is refused; null means allowed. Jewelry
            // without a rune is a first engraving, a different rune is a swap, and the same rune
            // or none selected is a prompt. Other items use EngraveBlock.
            string block;
            if (amulet && valid && cur < 0)
            {
                // A first jewelry engraving needs a rune with a jewelry effect and at least 3
                // Essence.
                if (_enchRune < 0) block = MagiaLang.En ? "Pick a rune on the circle" : "Wybierz runę na kręgu";
                else if (MagiaEnchantFxRules.Empty(_enchRune, 3)) block = "Ta runa nie ma efektu na biżuterii";
                else if (p != null && MagiaEnchantLevels.EssenceCount(p) < 3) block = MagiaLang.En ? "Need 3 Essence" : "Brak Esencji: 3";
                else block = null;
            }
            else if (amulet && valid && cur >= 0 && _enchRune >= 0 && _enchRune != cur)
            {
                // Energy is checked only when the transformation flow is off; with it on the held
                // button is the price.
                if (MagiaEnchantFxRules.Empty(_enchRune, 3)) block = "Ta runa nie ma efektu na biżuterii";
                else if (!MagiaCastFlow.TransOn && p != null && !CanPay(MagiaEnergy.Peek(p))) block = "Brak energii: " + Mathf.RoundToInt(TransCost) + " " + TransUnit;
                else block = null;
            }
            else if (amulet)
            {
                block = MagiaLang.En ? "Pick another rune on the circle" : "Wybierz inną runę na kręgu";
            }
            else
            {
                block = EngraveBlock(valid ? _enchItem : null, _enchRune, enough);
            }
            // A materials blocker is replaced by the specific shortage text. Other blockers show
            // only with a valid item and a selected rune; with none, the entry's note is shown in
            // the smaller muted style.
            string shown = block == "Brak materiałów" && lack != null ? lack : block != null && valid && _enchRune >= 0 ? block : null;
            if (shown != null)
            {
                EnsureEnchTextStyles();
                GUI.color = new Color(1f, 0.45f, 0.4f);
                FitLabel(geo.Missing, shown, _ed18, MagiaTextFitRules.TextSizes);
                GUI.color = old;
            }
            else if (note.Length > 0)
            {
                FitLabel(geo.Missing, note, _ed16, MagiaTextFitRules.SmallSizes);
            }
            // Buttons are greyed out whenever block is set; each click handler also rechecks
            // block.
            GUI.enabled = block == null;
            // First jewelry engraving. Order of checks: item still in inventory and transformable,
            // Essence taken, rune applied. If applying fails the Essence is given back. On success
            // the selection is cleared so the card returns to item choice.
            if (amulet && valid && cur < 0 && _enchRune >= 0)
            {
                int essence = 3;
                string label = MagiaLang.En ? "Engrave (" + essence + " Ess.)" : "Wyryj (" + essence + " Es.)";
                if (GamePanelSkin.Button(geo.Btn1, label, _btnText, _sc, false) && block == null)
                {
                    ItemDrop.ItemData item = _enchItem;
                    if (!EnchItemStillHere818(p.GetInventory(), item) || !CanTransform(item, _enchRune))
                    {
                        Hint(p, MagiaLang.En ? "Item is no longer in your inventory" : "Przedmiotu nie ma już w plecaku");
                    }
                    else if (!MagiaEnchantLevels.TakeEssence(p, essence))
                    {
                        Hint(p, MagiaLang.En ? "Need 3 Essence" : "Brak Esencji: 3");
                    }
                    else if (ApplyRune(item, _enchRune))
                    {
                        SaveEnchName818(item);
                        _enchFx = null;
                        Hint(p, MagiaLang.En
                            ? "Engraved " + MagiaAmulet.RuneName(_enchRune) + " (−" + essence + " Essence)"
                            : "Wyryto " + MagiaAmulet.RuneName(_enchRune) + " (−" + essence + " Esencji)");
                        MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.808): wyrycie biżuterii → " + MagiaAmulet.RuneName(_enchRune) + " za " + essence + " Esencji");
                        _enchItem = null;
                        _enchRune = -1;
                    }
                    else
                    {
                        MagiaEnchantLevels.GiveEssence(p, essence);
                        Hint(p, MagiaLang.En ? "Could not engrave" : "Nie udało się wyryć");
                    }
                }
                // Erasing is never offered in this flow, so its button is drawn disabled only to
                // keep the layout.
                GUI.enabled = false;
                GamePanelSkin.Button(geo.Btn2, "Zetrzyj runę", _btnText, _sc, false);
                GUI.enabled = true;
                return;
            }
            // Jewelry rune swap. One wide button spans both button slots.
            if (amulet && valid && cur >= 0 && _enchRune >= 0 && _enchRune != cur)
            {
                bool can = block == null && CanTransform(_enchItem, _enchRune);
                // With the transformation flow on, energy is not required, so paid is true
                // whatever the energy level.
                bool paid = MagiaCastFlow.TransOn || p != null && CanPay(MagiaEnergy.Peek(p));
                Rect wide = MagiaJewelSwapUi847.Wide(geo.Btn1, geo.Btn2);
                // TransFlowHold runs the hold-to-confirm progress on the wide button; the gold
                // hint shows only while it is not being held.
                TransFlowHold(p, wide, can && paid, _enchItem, _enchRune);
                if (MagiaCastFlow.TransOn && !_tfHeld && can && paid)
                {
                    Color prev = GUI.color;
                    GUI.color = Gold;
                    GamePanelSkin.Label(new Rect(wide.x, wide.y - 26f * _sc, wide.width, EnchGap * _sc), "Przytrzymaj przycisk, aż pasek się zapełni", _mutedCenter);
                    GUI.color = prev;
                }
                GUI.enabled = can && paid;
                // The swap runs on a plain click when the flow is off, or when TransFlowGo reports
                // a completed hold.
                if (GamePanelSkin.Button(wide, MagiaJewelSwapUi847.Label(MagiaCastFlow.TransOn), _btnText, _sc, false) && can && paid && !MagiaCastFlow.TransOn
                    || TransFlowGo(can && paid))
                {
                    // Inventory and energy are checked again at the moment of the swap, since they
                    // may change between frames.
                    if (!EnchItemStillHere818(p.GetInventory(), _enchItem))
                    {
                        Hint(p, MagiaLang.En ? "Item is no longer in your inventory" : "Przedmiotu nie ma już w plecaku");
                    }
                    else if (!MagiaCastFlow.TransOn && !CanPay(MagiaEnergy.Peek(p)))
                    {
                        Hint(p, "Zamiana kosztuje " + Mathf.RoundToInt(TransCost) + " " + TransUnit);
                    }
                    else if (ApplyRune(_enchItem, _enchRune))
                    {
                        // Energy is charged only after ApplyRune succeeds and only when the flow
                        // is off.
                        if (!MagiaCastFlow.TransOn) MagiaEnergy.Pay(p, TransCost, EnergyUse.Station);
                        SaveEnchName818(_enchItem);
                        _enchFx = null;
                        Hint(p, "Zamieniono runę → " + MagiaAmulet.RuneName(_enchRune) + " (−" + Mathf.RoundToInt(TransCost) + " " + TransUnit + ")");
                        MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.743): zamiana runy biżuterii → " + MagiaAmulet.RuneName(_enchRune) + " za " + Mathf.RoundToInt(TransCost) + " " + TransUnit);
                    }
                    else
                    {
                        Hint(p, "Nie udało się zamienić runy");
                    }
                }
                GUI.enabled = true;
                return;
            }
            // Non-jewelry path: Engrave handles paying the cost list.
            if (GamePanelSkin.Button(geo.Btn1, "Wyryj runę", _btnText, _sc, false) && block == null)
                Engrave(p, cost);
            // Erasing is only for non-jewelry items that already carry a rune.
            GUI.enabled = valid && cur >= 0 && !amulet;
            if (GamePanelSkin.Button(geo.Btn2, "Zetrzyj runę", _btnText, _sc, false) && valid && _enchItem != null && cur >= 0 && !amulet)
            {
                // The refund is computed from the Essence spent on the item before Erase runs.
                // cur, read earlier, still names the erased rune for the hint and log.
                int refund = MagiaEnchantFxRules.Refund(MagiaEnchantLevels.SpentOf(_enchItem), MagiaEnchantLevels.RefundShare);
                MagiaEnchant.Erase(_enchItem);
                _enchFx = null;
                MagiaEnchantLevels.GiveEssence(p, refund);
                Hint(p, "Starto runę " + MagiaAmulet.RuneName(cur));
                MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.37.37): starto runę " + MagiaAmulet.RuneName(cur) + " z " + MagiaChargeable.Label(_enchItem));
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// Uses the item's effect scope when texts exist for it. Otherwise jewelry falls back to 3,
        /// items whose enchant scope is 2 to 2, and everything else, including no item, to 1.
        /// </summary>
        int EnchTextScope()
        {
            int scope = FxScope();
            if (MagiaEnchantTexts.Get(_enchRune, scope) != null) return scope;
            if (_enchItem != null && MagiaAmulet.IsAmulet(_enchItem)) return 3;
            return _enchItem != null && MagiaEnchant.Scope(_enchItem) == 2 ? 2 : 1;
        }

        /// <summary>
        /// The three text styles are built once from the count style and resized each call from the
        /// panel scale.
        /// </summary>
        void EnsureEnchTextStyles()
        {
            EnsureLeftStyles818();
            if (_lblCount == null) return;
            if (_ed20 == null)
            {
                _ed20 = new GUIStyle(_lblCount) { wordWrap = false, clipping = TextClipping.Clip };
                _ed18 = new GUIStyle(_lblCount) { wordWrap = true, clipping = TextClipping.Clip };
                _ed16 = new GUIStyle(_lblCount) { wordWrap = true, clipping = TextClipping.Clip };
            }
            GamePanelSkin.Apply(_ed20, ChargeHintH * _sc, GamePanelSkin.Text, false, true);
            GamePanelSkin.Apply(_ed18, SecGap * _sc, GamePanelSkin.Text, false, false);
            GamePanelSkin.Apply(_ed16, EnchSmallSize * _sc, _muted.normal.textColor, false, false);
            // Wrapping, clipping and zero padding are set again after Apply on every call so these
            // styles always keep them.
            _ed20.wordWrap = false; _ed18.wordWrap = true; _ed16.wordWrap = true;
            _ed20.clipping = _ed18.clipping = _ed16.clipping = TextClipping.Clip;
            _ed20.padding = _ed18.padding = _ed16.padding = s_noPad;
            // Cache keys hold pixel rect sizes but not the scale, so cached font sizes go stale
            // when scale or language changes; the whole cache is cleared then.
            if (!Mathf.Approximately(_fitSc, _sc) || _fitEn != MagiaLang.En) { _fit.Clear(); _fitSc = _sc; _fitEn = MagiaLang.En; }
        }

        /// <summary>
        /// Same pattern as the enchant text styles, for the item picker: two count-based styles and
        /// one name-based style.
        /// </summary>
        void EnsurePickStyles()
        {
            EnsureLeftStyles818();
            if (_lblName == null || _lblCount == null) return;
            if (_pick1 == null)
            {
                _pick1 = new GUIStyle(_lblCount);
                _pick2 = new GUIStyle(_lblCount);
                _pickM = new GUIStyle(_lblName);
            }
            GamePanelSkin.Apply(_pick1, SecGap * _sc, GamePanelSkin.Text, false, false);
            GamePanelSkin.Apply(_pick2, EnchSmallSize * _sc, GamePanelSkin.Text, false, false);
            GamePanelSkin.Apply(_pickM, SecGap * _sc, _lblName.normal.textColor, false, false);
            _pick1.wordWrap = _pickM.wordWrap = false;
            _pick2.wordWrap = true;
            _pick1.clipping = _pick2.clipping = _pickM.clipping = TextClipping.Clip;
            _pick1.padding = _pick2.padding = _pickM.padding = s_noPad;
        }

        /// <summary>
        /// Tries the name on one line first. If it fits without shortening it is drawn in one and
        /// false is returned. Otherwise it is drawn wrapped in twoR at the small sizes and true is
        /// returned. The single-line try passes count=false so a failed try does not raise
        /// FitEllipsis.
        /// </summary>
        bool PickName(Rect one, Rect twoR, string name)
        {
            EnsurePickStyles();
            FitHit single = FitText(one, name, _pick1, MagiaTextFitRules.TextSizes, false);
            if (single.Text == MagiaLang.Tr(name ?? "")) { FitDraw(one, single, _pick1); return false; }
            FitHit wrapped = FitText(twoR, name, _pick2, MagiaTextFitRules.SmallSizes, true);
            FitDraw(twoR, wrapped, _pick2);
            return true;
        }

        void PickLine(Rect r, string text)
        {
            EnsurePickStyles();
            FitDraw(r, FitText(r, text, _pickM, MagiaTextFitRules.TextSizes, true), _pickM);
        }

        /// <summary>
        /// Sets the fitted size only for this draw and restores it. The group clips text to r.
        /// </summary>
        static void FitDraw(Rect r, FitHit h, GUIStyle st)
        {
            int oldSize = st.fontSize;
            st.fontSize = h.Size;
            GUI.BeginGroup(r);
            GamePanelSkin.Label(new Rect(0f, 0f, r.width, r.height), h.Text, st);
            GUI.EndGroup();
            st.fontSize = oldSize;
        }

        /// <summary>
        /// Picks a font size for text in r and memoizes it. The key holds style, wrap mode, first
        /// size, rounded rect and translated text. Without wrapping, the width and one line height
        /// must fit. With wrapping, each word must fit the width with wrapping off, then the full
        /// wrapped height must fit; the 0.5 px slack absorbs rounding.
        /// </summary>
        FitHit FitText(Rect r, string text, GUIStyle st, float[] sizes, bool count = true)
        {
            string t = MagiaLang.Tr(text ?? "");
            string key = "L|" + st.fontStyle + "|" + st.wordWrap + "|" + sizes[0] + "|"
                       + Mathf.RoundToInt(r.width) + "x" + Mathf.RoundToInt(r.height) + "|" + t;
            FitHit hit;
            if (_fit.TryGetValue(key, out hit)) return hit;
            int oldSize = st.fontSize;
            Func<string, float> wid = s => st.CalcSize(new GUIContent(s)).x;
            Func<float, bool> fits = size =>
            {
                st.fontSize = GamePanelSkin.Size(size, _sc);
                if (!st.wordWrap)
                    return wid(t) <= r.width + 0.5f && st.lineHeight <= r.height + 0.5f;
                st.wordWrap = false;
                bool words = MagiaTextFitRules.WordsFit(t, wid, r.width);
                st.wordWrap = true;
                return words && st.CalcHeight(new GUIContent(t), r.width) <= r.height + 0.5f;
            };
            // A negative Pick result means no size fit: the last size in the list is used and
            // words are cut with an ellipsis until the text fits.
            int pick = MagiaTextFitRules.Pick(sizes, fits);
            hit = new FitHit { Size = GamePanelSkin.Size(sizes[pick >= 0 ? pick : sizes.Length - 1], _sc), Text = t };
            if (pick < 0)
            {
                st.fontSize = hit.Size;
                bool wrap = st.wordWrap;
                hit.Text = MagiaTextFitRules.EllipsisWords(t, c => wrap
                    ? st.CalcHeight(new GUIContent(c), r.width) <= r.height + 0.5f
                    : st.CalcSize(new GUIContent(c)).x <= r.width + 0.5f);
                if (count) FitEllipsis++;
            }
            st.fontSize = oldSize;
            // The cache is shared by all fit helpers. Past 512 entries it is emptied entirely
            // rather than trimmed.
            if (_fit.Count > 512) _fit.Clear();
            _fit[key] = hit;
            return hit;
        }

        void FitLabel(Rect r, string text, GUIStyle st, float[] sizes)
        {
            // Empty text, a missing style or a rect of 1 px or less draws nothing.
            if (string.IsNullOrEmpty(text) || st == null || r.width <= 1f || r.height <= 1f) return;
            FitHit hit = FitText(r, text, st, sizes, true);
            int oldSize = st.fontSize;
            st.fontSize = hit.Size;
            GUI.BeginGroup(r);
            GamePanelSkin.Label(new Rect(0f, 0f, r.width, r.height), hit.Text, st);
            GUI.EndGroup();
            st.fontSize = oldSize;
        }

        /// <summary>
        /// Draws a title and a gold name on one line, sharing one font size that fits both widths.
        /// When nothing fits only the name is shortened, since the title width is subtracted first.
        /// </summary>
        void FitRow(Rect r, string title, string name, GUIStyle st, Color old)
        {
            if (st == null) return;
            string tt = MagiaLang.Tr(title ?? "");
            string nn = MagiaLang.Tr(name ?? "");
            string key = "R|" + Mathf.RoundToInt(r.width) + "x" + Mathf.RoundToInt(r.height) + "|" + tt + "|" + nn;
            int oldSize = st.fontSize;
            FitHit hit;
            if (!_fit.TryGetValue(key, out hit))
            {
                Func<string, float> wid = s => st.CalcSize(new GUIContent(s)).x;
                int pick = MagiaTextFitRules.Pick(MagiaTextFitRules.RowSizes, size =>
                {
                    st.fontSize = GamePanelSkin.Size(size, _sc);
                    return wid(tt) + wid(nn) <= r.width + 0.5f && st.lineHeight <= r.height + 0.5f;
                });
                float[] sizes = MagiaTextFitRules.RowSizes;
                hit = new FitHit { Size = GamePanelSkin.Size(sizes[pick >= 0 ? pick : sizes.Length - 1], _sc), Text = tt, Name = nn };
                if (pick < 0)
                {
                    st.fontSize = hit.Size;
                    float tw = wid(tt);
                    hit.Name = MagiaTextFitRules.EllipsisWords(nn, c => tw + wid(c) <= r.width + 0.5f);
                    FitEllipsis++;
                }
                if (_fit.Count > 512) _fit.Clear();
                _fit[key] = hit;
            }
            st.fontSize = hit.Size;
            // The name starts where the title ends, capped at the row width so the name rect is
            // never negative.
            float split = Mathf.Min(r.width, st.CalcSize(new GUIContent(hit.Text)).x);
            GUI.BeginGroup(r);
            GamePanelSkin.Label(new Rect(0f, 0f, split, r.height), hit.Text, st);
            GUI.color = Gold;
            GamePanelSkin.Label(new Rect(split, 0f, r.width - split, r.height), hit.Name, st);
            GUI.color = old;
            GUI.EndGroup();
            st.fontSize = oldSize;
        }

        /// <summary>
        /// Clips the label to r through a group without any size fitting.
        /// </summary>
        static void ClipLabel(Rect r, string text, GUIStyle st)
        {
            GUI.BeginGroup(r);
            GamePanelSkin.Label(new Rect(0f, 0f, r.width, r.height), text, st);
            GUI.EndGroup();
        }

        internal static float EnchFxH(float sc) => 36f * sc + EnchActH * sc;

        /// <summary>
        /// 0 means no item; otherwise the scope stored on the item decides which effects are
        /// allowed.
        /// </summary>
        int FxScope()
        {
            if (_enchItem == null) return 0;
            return MagiaEnchantLevels.ScopeOf(_enchItem);
        }

        /// <summary>
        /// Keeps the chosen effect while it is allowed for the rune and scope. Otherwise it uses
        /// the item's own effect when the item already carries this rune, or the rune's default,
        /// and stores that id so later frames reuse it.
        /// </summary>
        MagiaEnchantFxRules.Def SelFx()
        {
            int scope = FxScope();
            MagiaEnchantFxRules.Def def = MagiaEnchantFxRules.Find(_enchFx);
            if (MagiaEnchantFxRules.Allowed(def, _enchRune, scope)) return def;
            def = _enchItem != null && MagiaChargeable.RuneOf(_enchItem) == _enchRune
                ? MagiaEnchantLevels.DefOf(_enchItem)
                : MagiaEnchantFxRules.Default(_enchRune, scope);
            _enchFx = def != null ? def.Id : null;
            return def;
        }

        /// <summary>
        /// Falls back to the plain rune effect when no effect definition exists. The level is shown
        /// only when the item already carries this rune with this same effect; otherwise level 0 is
        /// described.
        /// </summary>
        string EnchFxText(ItemDrop.ItemData it, int rune, int scope0)
        {
            MagiaEnchantFxRules.Def def = SelFx();
            if (def == null) return MagiaEnchant.Effect(rune, scope0);
            bool own = it != null && MagiaChargeable.RuneOf(it) == rune && MagiaEnchantLevels.FxIdOf(it) == def.Id;
            string text = MagiaEnchantFxRules.Describe(def, own ? MagiaEnchantLevels.LevelOf(it) : 0, MagiaEnchantPolicy.FlowMode);
            // Legacy definitions with no own description get the jewelry passive text or the plain
            // effect appended.
            if (def.Legacy && def.What.Length == 0)
                text = text + "\n" + (MagiaAmulet.IsAmulet(it) ? MagiaAmuletPassive.Describe((MagiaRuneId)rune) : MagiaEnchant.Effect(rune, scope0));
            return text;
        }
    }
