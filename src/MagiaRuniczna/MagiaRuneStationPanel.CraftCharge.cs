/*
 * Draws parts of the rune-station panel in Unity's immediate-mode GUI: the enchant-effect selector
 * with paid retuning, effect setup after engraving, the left crafting list, the charging status
 * with source rows, an inventory picker of chargeable items, and the animated charge orb. The
 * methods share panel fields such as _enchItem, _enchFx, _kind, _craftMode, _pickScroll,
 * _transItem and _fullWas/_fullAt, and they advance a layout cursor y passed by reference. Tinted
 * draws save GUI.color and restore it afterwards. LeftCharge hands off to Picker when the station
 * has no pending rune. DrawChargeCentre finishes by drawing the charge button.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna;

// Panel Kręgu: zaklinanie, warsztat i nasycanie amuletów.
public partial class MagiaRuneStationPanel : MonoBehaviour
{
    /// <summary>
    /// Draws one row of effect buttons for the selected rune and scope, then a retune button with
    /// the Essence count. Both parts always advance y by fixed heights, so the layout below stays
    /// in place whether or not the retune button appears.
    /// </summary>
    private void DrawEnchFx(float bx, ref float y, float bw, float sc, Player p)
    {
        var it = _enchItem;
        Color keep = GUI.color;
        var fxs = MagiaEnchantFxRules.Options(_enchRune, FxScope());
        var selFx = SelFx();
        // With no options or no selected effect, y still moves by the full section height, so
        // callers get the same layout as when the row is drawn.
        if (fxs.Count == 0 || selFx == null) { y += EnchFxH(sc); return; }
        // The item's current effect counts only if the item already carries the rune chosen in the
        // panel. Otherwise cur stays null and no button is marked as current.
        bool mine = MagiaChargeable.RuneOf(it) == _enchRune;
        // „bieżący efekt" pokazujemy tylko gdy runa przedmiotu to wybrana runa
        string cur = mine ? MagiaEnchantLevels.FxIdOf(it) : null;
        float gap = 6f * sc;
        // Buttons split the width evenly after the gaps. For example, with bw=300, sc=1 and three
        // options: fw=(300-12)/3=96, and the buttons start at bx, bx+102 and bx+204.
        float fw = (bw - gap * (fxs.Count - 1)) / fxs.Count;
        for (int j = 0; j < fxs.Count; j++)
        {
            var f = fxs[j];
            var r = new Rect(bx + (fw + gap) * j, y, fw, 30f * sc);
            // The selected effect is tinted gold, and that takes precedence over the pale green of
            // the current effect when both are the same option.
            GUI.color = f.Id == selFx.Id ? Gold : f.Id == cur ? new Color(0.85f, 0.95f, 0.85f) : Color.white;
            // In immediate mode the click returns true only on the frame it happens; it just
            // changes the selection, and nothing is spent here.
            if (GamePanelSkin.Button(r, Fit((f.Id == cur ? "• " : "") + f.Name, _lblName, fw - 8f * sc), _btnText, _sc))
                _enchFx = f.Id;
        }
        GUI.color = keep;
        y += 36f * sc; // pasek rzędu + odstęp
        int esses = MagiaEnchantLevels.EssenceCount(p);
        // Retuning is offered only when the item already has this rune and the selection differs
        // from the active effect.
        if (mine && selFx.Id != cur)
        {
            int lvl = MagiaEnchantLevels.LevelOf(it);
            MagiaEnchantFxRules.RetuneLevel(selFx, lvl);
            int cost = MagiaEnchantLevels.RetuneCost;
            // The button is disabled when Essence is below the cost. GUI.enabled is set back to
            // true right after, or every later control on the panel would also be disabled.
            GUI.enabled = esses >= cost;
            // The button is capped at 460*sc, and the leftover width on its right holds the "masz
            // N" Essence count.
            float bw2 = Mathf.Min(bw, 460f * sc);
            var btn = new Rect(bx, y, bw2, TabH * sc);
            if (GamePanelSkin.Button(btn,
                "Przestrój na „" + selFx.Name + "” – " + cost + " Esencji", _btnText, _sc))
                Retune(p, selFx);
            GUI.enabled = true;
            LblFit(new Rect(bx + bw2 + 10f * sc, y, bw - bw2 - 10f * sc,
                TabH * sc), "masz " + esses);
        }
        y += EnchActH * sc;
    }

    // Przestrojenie efektu za Esencję; poziom P zostaje zachowany.
    private void Retune(Player p, MagiaEnchantFxRules.Def target)
    {
        // Retune swaps the item's effect, keeps its level through RetuneLevel, recomputes the
        // recorded spent Essence, and writes all three back together.
        var it = _enchItem;
        // This re-checks the target against the item's actual rune and scope. If the check fails
        // it returns silently, before any Essence is taken.
        if (p == null || it == null || target == null
            || !MagiaEnchantFxRules.Allowed(target, MagiaChargeable.RuneOf(it),
                MagiaEnchantLevels.ScopeOf(it))) return;
        int cost = MagiaEnchantLevels.RetuneCost;
        // Essence is removed before anything is written. If TakeEssence fails, only a hint is
        // shown and the item is left unchanged.
        if (!MagiaEnchantLevels.TakeEssence(p, cost))
        {
            Hint(p, "Za mało Esencji (" + cost + ")"); return;
        }
        int now = MagiaEnchantLevels.LevelOf(it);
        int np = MagiaEnchantFxRules.RetuneLevel(target, now); // P zachowane
        // The stored spent amount is recalculated for the new level using the P2 and P3 cost
        // constants, so later refunds reflect the retuned state.
        int spent = MagiaEnchantFxRules.SpentAfterRetune(
            MagiaEnchantLevels.SpentOf(it), np,
            MagiaEnchantLevels.CostP2, MagiaEnchantLevels.CostP3);
        MagiaEnchantLevels.Write(it, target, np, spent);
        // The flash time uses unscaledTime, so the highlight timing does not depend on the game's
        // time scale.
        _enchFlashAt = Time.unscaledTime;
        Hint(p, "Przestrojono: " + target.Name);
        // The null-conditional skips logging when no logger is set.
        MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.513): przestrojenie " + MagiaChargeable.Label(it)
            + " → " + target.Name + " P" + np + " za " + cost + " Esencji");
    }

    // Po wyryciu: wybrany efekt jako startowy (0 Esencji) i zwrot części wydanej Esencji
    private void AfterEngrave(Player p, ItemDrop.ItemData it, int spentBefore)
    {
        // The effect chosen in the panel is used only if it is allowed for the engraved item's
        // rune and scope. Otherwise the rule's default effect for that pair is used instead.
        var fx = MagiaEnchantFxRules.Find(_enchFx);
        if (!MagiaEnchantFxRules.Allowed(fx, MagiaChargeable.RuneOf(it),
            MagiaEnchantLevels.ScopeOf(it)))
            fx = MagiaEnchantFxRules.Default(MagiaChargeable.RuneOf(it),
                MagiaEnchantLevels.ScopeOf(it));
        // A null effect (no allowed default) writes nothing, but the refund below is still paid.
        // The start effect is written with 0 spent, so it costs no Essence.
        if (fx != null) MagiaEnchantLevels.Write(it, fx,
            MagiaEnchantFxRules.StartLevel(fx), 0);
        // The refund is computed from the Essence recorded before engraving and the fixed refund
        // share.
        MagiaEnchantLevels.GiveEssence(p,
            MagiaEnchantFxRules.Refund(spentBefore, MagiaEnchantLevels.RefundShare));
    }

    // ---------------- panel LEWY: Warsztat ----------------
    // Tryby panelu środkowego + przyciski wejścia; akcja zależna od trybu.
    private void LeftCraft(float x, float y, float w, Rect card, float sc, Player p, MagiaRuneStationPiece st)
    {
        // The passive description for the current rune sets the height of its text block, and that
        // height feeds the rectangle layout below.
        string pasDesc = MagiaAmuletPassive.Describe((MagiaRuneId)_rune);
        float pasH = Mathf.Max(22f * sc, _small.CalcHeight(new GUIContent(pasDesc), w));
        var rs = LeftCraftRects(card, y, sc, pasH);
        _ = GUI.color;
        GamePanelSkin.Label(rs[0], "Przedmioty", _section);
        // Rows whose bottom edge passes this line are skipped, so the three extra entries below
        // never get overlapped.
        float rowBottom = LeftCraftExtraTop(card, sc);
        // Kinds 0 to 5 are listed except kind 2. Elsewhere in this code kind 2 means an already
        // enchanted item, not a craftable amulet.
        for (int k = 0; k <= 5; k++)
        {
            if (k == 2 || !KindRowShown(k)) continue;
            var r = rs[KindRowIndex(k)];
            if (r.yMax > rowBottom) continue; // zostaw miejsce wewnętrznym pozycjom
            GUI.DrawTexture(r, k == _kind ? _cellSel : _cellBg);
            if (k == _kind) Frame(r, _frame);
            var ikonaKindu = KindIcon(k);
            // The icon is the row height in unscaled units minus 6, scaled back up. For example, a
            // 40*sc row gives a 34*sc icon.
            float kiK = r.height / sc - 6f; kiK *= sc;
            if (ikonaKindu != null)
                GUI.DrawTexture(new Rect(r.x + 10 * sc, r.center.y - kiK / 2, kiK, kiK), ikonaKindu, ScaleMode.ScaleToFit);
            CraftRowTextRects(r, sc, out var c1, out var c2);
            float craftW = c1.width;
            GamePanelSkin.Label(c1, Fit(MagiaAmulet.KindName(k), _lblCount, craftW), _lblCount);
            LblFit(c2, Mathf.FloorToInt(MagiaAmulet.CapacityFor(k)) + " " + StationUnit);
            // Clicks are ignored while _craftStart is non-negative. Picking a kind resets
            // _craftMode to 0, which also hides the description block below.
            if (_craftStart < 0f && GUI.Button(r, GUIContent.none, GUIStyle.none)) { _kind = k; _craftMode = 0; }
        }

        var extras = LeftCraftExtraRects(card, sc);
        // The description block stacks below the last extra entry: a 1-pixel line, a 64*sc title
        // area, then a hint area.
        var extraGap = extras[2]; // opis wybranej pozycji pod ostatnim rzędem
        float gy = extraGap.yMax + 10 * sc;
        var gapLine = new Rect(x, gy, w, 1);
        float gy2 = gapLine.yMax + 10 * sc;
        float giH = 64 * sc;
        var gapIcon = new Rect(x, gy2, 64 * sc, giH);
        float gy3 = gapIcon.yMax + 10 * sc;
        // Mathf.Max always yields 44*sc here for any positive scale.
        float hintH = Mathf.Max(22f * sc, 44f * sc);
        var gapHint = new Rect(x, gy3, w, hintH);
        // opis musi zmieścić się w karcie
        bool fit = gapHint.yMax <= card.yMax - 10 * sc;
        if (_craftMode != 0 && fit)
        {
            GUI.DrawTexture(gapLine, _line);
            string t = _craftMode == 1 ? "Runiczne Serce"
                : _craftMode == 2 ? WardTargetName
                : "Pas runiczny";
            string d = _craftMode == 1 ? "Paliwo ołtarza lotu – bez runy."
                : _craftMode == 2 ? "Bez runy tutaj – wyryj Moc w Zaklinaniu."
                : MagiaLang.En ? "Keep in inventory - Belt panel (U) and effects." : "Trzymaj w ekwipunku - panel Pasa (U) i efekty.";
            GamePanelSkin.Label(new Rect(gapIcon.x, gapIcon.y, w, giH), t, _section);
            GamePanelSkin.Label(gapHint, d, _small);
        }

        // Extra entries map to _craftMode 1 to 3 (heart, ward target, belt) and use extras[k-1].
        // Clicking one leaves _kind unchanged.
        for (int k = 1; k <= 3; k++)
        {
            var r = extras[k - 1];
            bool m = _craftMode == k;
            GUI.DrawTexture(r, m ? _cellSel : _cellBg);
            if (m) Frame(r, _frame);
            string tit = k == 2 ? WardTargetName
                : k == 1 ? "Runiczne Serce"
                : "Pas runiczny";
            string hint = k == 2 ? "potem Zaklinanie - Moc Strażnika"
                : k == 1 ? "paliwo ołtarza lotu"
                : "panel U + efekty";
            float extraIconSize = r.height / sc - 6f; extraIconSize *= sc;
            // Modes 1 and 2 use panel-owned sprites, and the belt takes its icon from
            // MagiaPasItem.
            if (k <= 2)
            {
                var ic = k == 1 ? HeartCraftIcon() : WardIcon();
                if (ic != null)
                    DrawSpriteFit(new Rect(r.x + 10 * sc, r.center.y - extraIconSize / 2, extraIconSize, extraIconSize), ic);
            }
            else
            {
                var pasIcon = MagiaPasItem.CraftIcon();
                if (pasIcon != null)
                    DrawSpriteFit(new Rect(r.x + 10 * sc, r.center.y - extraIconSize / 2, extraIconSize, extraIconSize), pasIcon);
            }
            CraftRowTextRects(r, sc, out var e1, out var e2);
            float extraW = e1.width;
            GamePanelSkin.Label(e1, Fit(tit, _lblCount, extraW), _lblCount);
            LblFit(e2, hint);
            if (_craftStart < 0f && GUI.Button(r, GUIContent.none, GUIStyle.none)) _craftMode = k;
        }
    }

    // ---------------- panel LEWY: Nasycanie ----------------
    // Stan gniazda i wybór źródła eitru; puste gniazdo pokazuje wybór amuletu.
    private void LeftCharge(float x, float y, float w, Rect card, float sc, Player p, MagiaRuneStationPiece st)
    {
        // A PendingRune of 0 or more means the socket holds an item. A negative value means it is
        // empty, which shows the picker instead.
        var rs = LeftChargeRects(card, y, sc);
        Color keep = GUI.color;
        int pend = st.PendingRune;
        GamePanelSkin.Label(rs[0], "Nasycanie", _section);
        if (pend >= 0)
        {
            string pn = st.PendingName;
            // An empty pending name falls back to "Amulet" plus the rune name.
            GamePanelSkin.Label(rs[1], pn.Length > 0 ? Fit(pn, _lblCount, rs[1].width)
                : "Amulet " + MagiaAmulet.RuneName(pend), _lblCount);
            LblFit(rs[2], MagiaAmulet.KindName(st.PendingKind) + " · " + MagiaAmulet.RuneName(pend));
            GamePanelSkin.Label(rs[3], "Ładunek " + MagiaStationPanelRules.ChargeShown(ShownCharge(st), st.PendingCap) + " / " + Mathf.RoundToInt(st.PendingCap) + " " + StationUnit, _lblCount);
            // Station-driven charging shows a fixed donor rate of 3 per second.
            if (st.Charging)
            {
                GUI.color = Gold;
                LblFit(rs[4], "+" + 3f.ToString("0") + "/s z Gebo Dawcy");
                GUI.color = keep;
            }
            else if (!MagiaStationFlow.On && ChargeHeld && _chargeSrc == 0 && MagiaEnergy.Peek(p) - _chargeAcc <= 0.5f)
            {
                GUI.color = new Color(1f, SideCompact, 0.5f);
                LblFit(rs[4], "Brak eitru");
                GUI.color = keep;
            }
        }
        else
        {
            // An empty socket returns right after the picker, so the source section is never
            // drawn.
            Picker(card, rs, sc, p, st);
            return;
        }

        // źródło eitru
        GUI.DrawTexture(rs[5], _line);
        GamePanelSkin.Label(rs[6], MagiaStationFlow.On ? "Źródło Y" : "Źródło eitru", _section);
        // _chargeSrc above zero selects the external source, shown in the first row. Zero or below
        // selects the player's own eitr, shown in the second row.
        bool down = _chargeSrc > 0;
        // These rows only show the current choice with a lit dot; no clicks are handled here.
        for (int i = 0; i < 2; i++)
        {
            var r = rs[7 + i];
            bool on = (i == 0) ? down : !down;
            float d = 6f * sc;
            GUI.color = on ? Gold : Dim;
            GUI.DrawTexture(new Rect(r.x, r.y + 6 * sc, d * 2, d * 2), DotTex());
            GUI.color = keep;
            GamePanelSkin.Label(new Rect(r.x + ChargeHintH * sc, r.y, r.width - ChargeHintH * sc, r.height),
                i == 0 ? SourceText(_chargeSrc, _chargeSrcPool) : MagiaStationFlow.On ? "Twój przepływ" : "Twój eitr", on ? _lblCount : _lblName);
        }
    }

    // Wybór amuletu lub zaklętego przedmiotu z ekwipunku, z miernikami ładunku.
    private void Picker(Rect card, Rect[] r, float sc, Player p, MagiaRuneStationPiece st, bool trans = false)
    {
        // Lists chargeable items from the inventory with charge meters, scrolling and a
        // recently-fed highlight. In transfer mode (trans) a click selects _transItem; otherwise
        // it inserts the item into the station.
        Color keep = GUI.color;
        // Player is cast to Humanoid to reach GetInventory, and a null inventory passes null into
        // ChargeableFrom.
        var inv = ((Humanoid)p).GetInventory();
        var found = ChargeableFrom(inv?.GetAllItems());
        // With nothing chargeable, two messages are shown and the method returns before any scroll
        // or group work.
        if (found.Count == 0)
        {
            LblFit(r[1], trans ? "Wybierz amulet lub przedmiot" : "Gniazdo puste");
            GamePanelSkin.Label(new Rect(r[1].x, r[1].yMax + OrbitSec * sc, r[1].width, 26f * sc), "Brak amuletów i zaklętych przedmiotów", _lblCount);
            return;
        }
        LblFit(r[1], "Wybierz amulet lub przedmiot");
        float now = Time.unscaledTime;
        // The number of recently fed items decides whether the blue hint line appears and the list
        // shifts down.
        int cntFed = 0;
        foreach (var fcI in found)
            if (MagiaAmuletCharge.FedRecently(fcI, now)) cntFed++;

        if (!trans && cntFed > 0)
        {
            float fIco = 14f * sc;
            var fIcon = RuneIcon(21);
            var fHint = new Rect(r[1].x, r[1].yMax - 2f * sc, r[1].width,
                ChargeHintH * sc);
            if (fIcon != null)
            {
                GUI.color = GeboBlue;
                GUI.DrawTexture(new Rect(fHint.x, fHint.y + 3f * sc, fIco, fIco),
                    fIcon, ScaleMode.ScaleToFit);
            }
            GUI.color = GeboBlue;
            LblFit(new Rect(fHint.x + fIco + 6f * sc, fHint.y,
                fHint.width - fIco - 6f * sc, fHint.height), FedText(cntFed, found.Count));
            GUI.color = keep;
        }
        var of = PickerArea(card, r, sc);
        // Below the hint line, the list area moves down by one hint height and shrinks, but never
        // to less than one row.
        if (!trans && cntFed > 0)
        {
            of.y += ChargeHintH * sc;
            of.height = Mathf.Max(PickRowH * sc, of.height - ChargeHintH * sc);
        }
        var pr = PickerRows(of, found.Count, sc);
        float pickScroll = PickerMaxScroll(of, found.Count, sc);
        var pickEvt = Event.current;
        // Only wheel events over the list area scroll it, at ChargeHintH*sc per wheel unit. Use()
        // consumes the event so nothing else scrolls with it.
        if (pickEvt != null && pickEvt.type == EventType.ScrollWheel && of.Contains(pickEvt.mousePosition))
        {
            _pickScroll += pickEvt.delta.y * ChargeHintH * sc;
            pickEvt.Use();
        }
        // Clamping keeps the offset within 0 and the maximum, even when the item count drops
        // between frames.
        _pickScroll = Mathf.Clamp(_pickScroll, 0f, pickScroll);
        ItemDrop.ItemData pickedItem = null;
        // Inside the group, coordinates are relative to the list area and drawing is clipped. That
        // is why each row subtracts of.x, of.y and the scroll offset.
        GUI.BeginGroup(of);
        for (int k = 0; k < found.Count; k++)
        {
            var pitem = found[k];
            var pr0 = pr[k];
            var lr = new Rect(pr0.x - of.x, pr0.y - of.y - _pickScroll, pr0.width, pr0.height);
            // Rows entirely above or below the visible area are skipped.
            if (lr.yMax < 0 || lr.y > of.height) continue;
            // In transfer mode the chosen item stays highlighted as if hovered.
            bool hov = lr.Contains(Event.current.mousePosition)
                || (trans && pitem == _transItem);
            GUI.DrawTexture(lr, hov ? _cellSel : _cellBg);
            bool fed = !trans && MagiaAmuletCharge.FedRecently(pitem, now);
            if (hov)
                Frame(lr, _frame);
            else if (fed) // po dokarmieniu karta połyskuje na chwilę
            {
                GUI.color = new Color(GeboBlue.r, GeboBlue.g, GeboBlue.b, SideCompact);
                Frame(lr, _frame);
                GUI.color = keep;
            }
            float ico = StationPickRules.IconSize(lr.width, sc);
            float cx = lr.x + 6f * sc;
            if (fed)
            {
                float gs0 = StationPickRules.GlowSize(ico, sc);
                // The glow alpha pulses between 0.18 and 0.42.
                GUI.color = new Color(GeboBlue.r, GeboBlue.g, GeboBlue.b, 0.3f + 0.12f * Mathf.Sin(now * 3f));
                GUI.DrawTexture(new Rect(cx + ico / 2 - gs0 / 2, lr.center.y - gs0 / 2, gs0, gs0), Glow());
                GUI.color = keep;
            }
            int pk = MagiaChargeable.KindOf(pitem);
            int pr0r = MagiaChargeable.RuneOf(pitem);
            // Kind 2 items draw their own item sprite, and the other kinds use the kind texture.
            var tk = pk == 2 ? null : KindIcon(pk);
            if (tk != null)
                GUI.DrawTexture(new Rect(cx, lr.center.y - ico / 2, ico, ico), tk, ScaleMode.ScaleToFit);
            else if (pk == 2)
                DrawSpriteFit(new Rect(cx, lr.center.y - ico / 2, ico, ico), pitem.GetIcon());
            float tx3 = lr.x + StationPickRules.TextX(ico, sc);
            float twp = StationPickRules.TextWidth(lr.width, ico, sc);
            string custom = MagiaChargeable.Label(pitem);
            GamePanelSkin.Label(new Rect(tx3, lr.y + 6 * sc, twp, EnchGap * sc),
                custom.Length > 0 ? Fit(custom, _lblCount, twp) : MagiaAmulet.KindName(pk), _lblCount);
            // dolna linia: runiczna ikona + nazwa runy + typ przedmiotu
            float ric = EnchSmallSize * sc;
            var rIcon = RuneIcon(pr0r);
            if (rIcon != null)
                GUI.DrawTexture(new Rect(tx3, lr.y + 31 * sc, ric, ric), rIcon, ScaleMode.ScaleToFit);
            var nrRow = new Rect(tx3 + ric + 4 * sc, lr.y + EnchRowH * sc, twp - ric - 4 * sc, 22f * sc);
            string runName = MagiaAmulet.RuneName(pr0r);
            string sep = " · ";
            string pk0 = pk == 3 ? "Naszyjnik" : pk == 1 ? "Wisior" : MagiaRingRules.IsRing(pk) ? "Pierścień"
                : pk == 2 ? MagiaEnchant.ScopeName(MagiaEnchant.Scope(pitem)) : "Amulet";
            LblFit(nrRow, runName + sep + pk0);
            if (!trans)
            {
                // The gold fill is cur/cap clamped to 0..1. For example, cur 45 with cap 60 fills
                // 0.75 of ctw.
                float cap = MagiaChargeable.Cap(pitem);
                float cur = MagiaChargeable.Of(pitem);
                float cty = lr.yMax - SecGap * sc;
                float ctw = twp - EnchDescH * sc;  // margines na licznik po prawej
                GUI.color = Track;
                GUI.DrawTexture(new Rect(tx3, cty, ctw, 5f * sc), Texture2D.whiteTexture);
                GUI.color = Gold;
                GUI.DrawTexture(new Rect(tx3, cty, ctw * Mathf.Clamp01(cur / cap), 5f * sc), Texture2D.whiteTexture);
                // The blue tail starts where the fill ends and is at most 14*sc wide, shrinking to
                // the remaining track near full.
                if (fed && cur < cap) // niebieski ogon paska przy dokarmianiu
                {
                    GUI.color = GeboBlue;
                    GUI.DrawTexture(new Rect(tx3 + ctw * Mathf.Clamp01(cur / cap), cty,
                        Mathf.Min(14f * sc, ctw * (1f - Mathf.Clamp01(cur / cap))), 5f * sc), Texture2D.whiteTexture);
                }
                GUI.color = keep;
                if (fed)
                {
                    GUI.color = GeboBlue;
                    GamePanelSkin.Label(new Rect(tx3, lr.y + EnchRowH * sc, twp, 22f * sc), "+3/s", _pickNum);
                    GUI.color = keep;
                }
                var nurRect2 = new Rect(tx3 + ctw + 4 * sc, cty - 9 * sc, twp - ctw - 4 * sc, 22f * sc);
                // Within 0.01 of capacity the label reads "pełny". Otherwise both values are
                // floored, so 44.9 of 60 shows "44 / 60".
                string nurText2 = cur >= cap - 0.01f ? "pełny" : Mathf.FloorToInt(cur) + " / " + Mathf.FloorToInt(cap);
                GamePanelSkin.Label(nurRect2, nurText2, _pickNum);
            }
            // The click is only recorded here and acted on after EndGroup, so the group is closed
            // before the selection changes.
            if (GUI.Button(lr, GUIContent.none, GUIStyle.none)) pickedItem = pitem;
        }
        GUI.EndGroup();
        if (pickScroll > 0f)
        {
            float trackW = 4f * sc;
            // The thumb height is visible/(visible+max scroll), at least 30*sc. For example, an
            // area 200 high with 200 of scroll gives a 100-high thumb that moves over the
            // remaining 100.
            float thumbH = Mathf.Max(30f * sc, of.height * of.height / (of.height + pickScroll));
            float thumbY = of.y + (of.height - thumbH) * (_pickScroll / pickScroll);
            GUI.color = Track;
            GUI.DrawTexture(new Rect(of.xMax - trackW, of.y, trackW, of.height), Texture2D.whiteTexture);
            GUI.color = Dim;
            GUI.DrawTexture(new Rect(of.xMax - trackW, thumbY, trackW, thumbH), Texture2D.whiteTexture);
            GUI.color = keep;
        }

        if (pickedItem != null && trans)
        {
            // Choosing a different item clears the transfer rune to -1, while picking the same
            // item again keeps it.
            if (_transItem != pickedItem) _transRune = -1; // nowy wybór kasuje runę
            _transItem = pickedItem; // panel runy w prawym
        }
        else if (pickedItem != null)
            PutExact(inv, pickedItem, st); // ten sam stack, który widział panel
    }

    // ---------------- orb stanu ----------------
    // Złoty pierścień z runą: oddech łuny, trzy mikro-runy krążą po okręgu,
    // a koniec paska postępu sypie iskrami podczas nasycania.
    private void DrawChargeCentre(CircleGeo g, MagiaRuneStationPiece st)
    {
        // The track ring is drawn first, even for an empty socket. An empty socket then returns
        // after its label, without the charge button.
        float sc = _sc;
        Color keep = GUI.color;
        float orbR = g.OrbC;
        float w = Mathf.Max(4f * sc, g.LineW * 1.6f);
        int rn = st.PendingRune;
        Ring(g.C, orbR, w, Track);
        if (rn < 0)
        {
            GamePanelSkin.Label(new Rect(g.C.x - EnchOrbW * sc, g.C.y - 14f * sc, 300f * sc, EnchRowH * sc),
                "Gniazdo puste", _mutedCenter);
            return;
        }
        float shown = ShownCharge(st);
        // The progress fraction is clamped to 0..1.
        float frac = Mathf.Clamp01(shown / st.PendingCap);
        // Pumping means charging is held or the station is charging, and the charge is not yet
        // full. It drives every motion effect below.
        bool pumping = (ChargeHeld || st.Charging) && frac < 1f;
        float t = Time.unscaledTime;
        // breath oscillates between 0 and 1 at 3.2 radians per second.
        float breath = 0.5f + 0.5f * Mathf.Sin(t * 3.2f);
        float runR = ChargeOrbR(orbR);
        // łuna za ikoną, mocniejsza podczas nasycania
        float glowA = pumping ? AnimBreathAlpha(t) : 0.12f;
        float glow = runR * 1.9f;
        GUI.color = new Color(Gold.r, Gold.g, Gold.b, glowA);
        GUI.DrawTexture(new Rect(g.C.x - glow, g.C.y - glow, glow * 2, glow * 2), Glow());
        GUI.color = keep;
        var runIcon = RuneIcon(rn);
        if (runIcon != null)
        {
            for (int i = 0; i < 3; i++) // krążące mikro-runy
            {
                float a = AnimOrbitAngle(t, i);
                float gsz = 22f * sc;
                // Because GUI y grows downward, positions subtract the sine so that positive
                // angles point up. The glyphs orbit at 0.7 of the ring radius.
                var gc = new Vector2(g.C.x + Mathf.Cos(a) * orbR * 0.7f,
                    g.C.y - Mathf.Sin(a) * orbR * 0.7f);
                GUI.color = new Color(1, 1, 1, AnimGlyphAlpha(t, i));
                GUI.DrawTexture(new Rect(gc.x - gsz / 2, gc.y - gsz / 2, gsz, gsz),
                    runIcon, ScaleMode.ScaleToFit);
                GUI.color = keep;
            }
        }
        if (pumping) // poświata łuku postępu (lekko przygaszona)
            Arc(g.C, orbR, w * 3f, 0f, frac,
                new Color(Gold.r, Gold.g, Gold.b, 0.12f));
        if (frac > 0f)
            Arc(g.C, orbR, w, 0f, frac, Gold); // postęp
        if (pumping && frac > 0.02f)
        {
            // A short bright segment 0.04 long sweeps along the filled part, ending at AnimSweep
            // times frac.
            float bright = AnimSweep(t) * frac;
            Arc(g.C, orbR, w, Mathf.Max(0f, bright - 0.04f), bright,
                new Color(1f, 0.95f, 0.82f, SideCompact));
            // Progress starts at the top (PI/2) and runs clockwise. For example, frac 0.25 gives
            // angle 0, to the right of the centre.
            float end = Mathf.PI / 2f - frac * Mathf.PI * 2f;
            for (int i = 0; i < 6; i++)
            {
                float ph = AnimSpark(t, i), a = end + 0.15f * i - 0.4f + ph * SparkSec;
                // As the phase grows, each spark moves in from the ring toward 0.6 of the rune
                // radius, shrinks from 7*sc to 2*sc, and fades out.
                float rr = orbR - (orbR - runR * 0.6f) * ph;
                float sz = (5f * (1f - ph) + 2f) * sc;
                var pos = new Vector2(g.C.x + Mathf.Cos(a) * rr, g.C.y - Mathf.Sin(a) * rr);
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.45f * (1f - ph));
                GUI.DrawTexture(new Rect(pos.x - sz * 2f, pos.y - sz * 2f, sz * 4f, sz * 4f), Glow());
                GUI.color = new Color(1f, 0.9f, 0.65f, 1f - ph);
                GUI.DrawTexture(new Rect(pos.x - sz / 2, pos.y - sz / 2, sz, sz), DotTex());
                GUI.color = keep;
            }
        }

        // rozbłysk po pełnym naładowaniu
        if (frac >= 1f && !_fullWas) _fullAt = t;
        _fullWas = frac >= 1f;
        // The pulse strength comes from the time since the charge became full.
        float pulse = AnimFullPulse(t - _fullAt);
        if (pulse > 0f)
        {
            float pr = orbR * 1.25f;
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, pulse * 0.5f);
            GUI.DrawTexture(new Rect(g.C.x - pr, g.C.y - pr, pr * 2, pr * 2), Glow());
            GUI.color = keep;
        }

        // punkt świetlny na końcu paska
        if (pumping && frac > 0f)
        {
            // The bead sits at the same angle as the end of the progress arc.
            float tip = Mathf.PI / 2f - frac * Mathf.PI * 2f;
            float tipD = w * RingGlowMul;
            float tipR = orbR;
            var bead = new Vector2(g.C.x + Mathf.Cos(tip) * tipR, g.C.y - Mathf.Sin(tip) * tipR);
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.5f);
            GUI.DrawTexture(new Rect(bead.x - tipD * 3f, bead.y - tipD * 3f, tipD * 6f, tipD * 6f), Glow());
            GUI.color = new Color(1f, 0.93f, 0.75f, 1f);
            GUI.DrawTexture(new Rect(bead.x - tipD, bead.y - tipD, tipD * 2f, tipD * 2f), DotTex());
            GUI.color = keep;
        }

        // ikona przedmiotu w centrum; podczas nasycania maska kolby na ikonie
        float ir = ChargeOrbR(orbR);
        int ik = st.PendingKind;
        var ktex = ik == 2 ? null : KindIcon(ik);
        float isz = ir * 2f * 0.72f;
        var irc = new Rect(g.C.x - isz / 2, g.C.y - isz / 2, isz, isz);
        if (ktex != null)
            GUI.DrawTexture(irc, ktex, ScaleMode.ScaleToFit);
        else if (ik == 2)
            DrawSpriteFit(irc, ItemIcon(st.PendingPrefab));
        // The tinted bulb mask is drawn only for kind 0 with a kind texture while pumping. Its
        // alpha follows breath.
        if (pumping && ik == 0 && ktex != null && BulbMask() != null)
        {
            var bulbColor = new Color(1f, 0.6f, 0.5f, ChargeBulbAlpha(breath));
            GUI.color = bulbColor;
            GUI.DrawTexture(irc, BulbMask(), ScaleMode.ScaleToFit);
            GUI.color = keep;
        }
        GamePanelSkin.Label(new Rect(g.C.x - 160f * sc, g.C.y + orbR + SecGap * sc, 320f * sc, EnchRowH * sc),
            "Ładunek " + MagiaStationPanelRules.ChargeShown(shown, st.PendingCap) + " / " + Mathf.RoundToInt(st.PendingCap),
            _chargeLbl);

        // The station-charging line takes precedence over the held-charging line. In flow mode the
        // held line shows the last flow rate with up to one decimal, so 2.5 shows "2.5" and 3
        // shows "3".
        if (st.Charging)
        {
            GUI.color = Gold;
            GamePanelSkin.Label(new Rect(g.C.x - 160f * sc, g.C.y + orbR + ChargeBtnH * sc, 320f * sc, EnchGap * sc), "ładuje się · Gebo Dawca +" + 3f.ToString("0") + "/s", _mutedCenter);
            GUI.color = keep;
        }
        else if (ChargeHeld)
        {
            GUI.color = Gold;
            var chargeRate = MagiaStationFlow.On ? "nasycanie +" + MagiaFlowChargeStep.LastRate.ToString("0.#") + " Y/s (wolny przepływ)" : "nasycanie +" + 30f.ToString("0") + "/s";
            GamePanelSkin.Label(new Rect(g.C.x - 160f * sc, g.C.y + orbR + ChargeBtnH * sc, 320f * sc, EnchGap * sc), chargeRate, _mutedCenter);
            GUI.color = keep;
        }

        // przycisk nasycania
        DrawChargeButton(g, st, sc);
    }

    // Przyciski boczne u dołu karty: źródło eitru nad przyciskiem nasycania.
    internal static Rect[] SideButtons(Rect side, float sc)
    {
        // Returns the ether button at index 0 and the charge button at index 1. The charge button
        // sits 10*sc above the bottom edge, and the ether button sits one button height plus a
        // 10*sc gap above it.
        float m = 10f * sc, h = SideBtnH * sc, gap = 10f * sc;
        var charge = new Rect(side.x + m, side.yMax - m - h, side.width - 2 * m, h);
        var ether = new Rect(charge.x, charge.y - gap - h, charge.width, h);
        return new[] { ether, charge };
    }
}
