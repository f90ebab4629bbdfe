/*
 * Static rules and drawing helpers for the rune circle panel. They decide whether orbs match a
 * recipe, which message blocks crafting or engraving, which inventory items can be listed, charged
 * or moved into the station piece, and how a rune is rewritten onto an item; there are also the
 * animation curves. DrawGuiTex drives the textured layout: it loads the background through
 * KragTex, computes geometry into _texGeo and sets _texOn only for the span of its own drawing, so
 * RingPos and TexEnchGeo follow the texture layout only during that call. Engrave re-runs
 * EngraveBlock before it takes any materials, and PutExact reads all item data before removing the
 * item from the inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        /// <summary>
        /// Self-check that returns false as soon as any case fails. The two-part recipe of
        /// Recipe(5) must match whatever slots its keys sit in, and must reject a missing part and
        /// a duplicated part. A one-part recipe must reject an extra orb. The Tiwaz amulet recipe
        /// must have three parts, and a gap in the slots makes it fail.
        /// </summary>
        internal static bool OrbsMatchRecipesOk()
        {
            // Checks the count before ds[0] and ds[1] are indexed, so a null or differently sized
            // recipe ends the check instead of throwing.
            var ds = MagiaRingRules.Recipe(5);
            if (ds == null || ds.Count != 2) return false;
            bool ok =
                OrbsMatch(new[] { ds[0].Key, ds[1].Key, null }, ds) &&
                OrbsMatch(new[] { ds[1].Key, null, ds[0].Key }, ds) &&
                !OrbsMatch(new[] { ds[0].Key, null, null }, ds) &&
                !OrbsMatch(new[] { ds[0].Key, ds[0].Key, null }, ds);
            var res = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("Resin", 1) };
            ok = ok && OrbsMatch(new[] { "Resin", null, null }, res) &&
                !OrbsMatch(new[] { "Resin", "Amber", null }, res);
            var a1 = MagiaAmulet.RecipeFor(MagiaRuneId.Tiwaz);
            ok = ok && a1 != null && a1.Count == 3 &&
                OrbsMatch(new[] { "Resin", "Amber", "GreydwarfEye" }, a1) &&
                !OrbsMatch(new[] { "Resin", null, "Amber" }, a1);
            // Each value in sil goes in as the first argument of RecipeFor, for every craftable
            // rune id 0..23. The recipe's keys are laid into three slots padded with null, so a
            // two-part recipe becomes {k0, k1, null}, and it must match its own recipe.
            int[] sil = { 0, 1, 3, 4, 5 };
            for (int si = 0; si < sil.Length; si++)
                for (int id = 0; id < 24; id++)
                {
                    if (!MagiaAmulet.Craftable((MagiaRuneId)id)) continue;
                    var r = MagiaAmulet.RecipeFor(sil[si], (MagiaRuneId)id);
                    if (r == null) continue;
                    // A recipe with no parts, or with more than three, cannot be shown in three
                    // orb slots, so the check fails.
                    if (r.Count < 1 || r.Count > 3) return false;
                    var rq = new string[3];
                    for (int k = 0; k < 3; k++) rq[k] = k < r.Count ? r[k].Key : null;
                    if (!OrbsMatch(rq, r)) return false;
                    // The all-clear combination of CraftBlock must produce no message.
                    if (CraftBlock(true, false, true, true) != null) return false;
                }
            return ok;
        }

        /// <summary>
        /// Returns the amount of the first entry whose key equals prefab. A null list or an
        /// unlisted prefab yields 1.
        /// </summary>
        private static int Need(List<KeyValuePair<string, int>> req, string prefab)
        {
            if (req != null)
                foreach (var q in req) if (q.Key == prefab) return q.Value;
            return 1;
        }

        /// <summary>
        /// For each part the shortage is required minus max(0, have). For example, needing 5 and
        /// having 3 adds "name 2", and a negative count from have is treated as 0. The result is
        /// empty when req is null or nothing is short, and name is called only for parts that are
        /// short.
        /// </summary>
        internal static string MissingText(List<KeyValuePair<string, int>> req,
            Func<string, int> have, Func<string, string> name)
        {
            if (req == null) return "";
            var miss = new List<string>();
            foreach (var part in req)
            {
                int short_ = part.Value - Mathf.Max(0, have(part.Key));
                if (short_ > 0) miss.Add(name(part.Key) + " " + short_);
            }
            return miss.Count > 0 ? "Brakuje: " + string.Join(", ", miss.ToArray()) : "";
        }

        /// <summary>
        /// The checks run in a fixed priority: recipe, busy slot, materials, name. Only the first
        /// failing one is reported, so a rune with no recipe and a busy slot shows only the recipe
        /// message. Null means crafting may start.
        /// </summary>
        internal static string CraftBlock(bool hasRecipe, bool slotBusy, bool haveAll, bool named)
        {
            if (!hasRecipe) return "Ta runa jeszcze nie ma amuletu.";
            if (slotBusy) return "Gniazdo zajęte – najpierw zabierz amulet.";
            if (!haveAll) return "Brakuje materiałów.";
            if (!named) return "Wpisz nazwę amuletu.";
            return null;
        }

        /// <summary>
        /// A negative start means no craft is running and gives 0. Otherwise elapsed time over
        /// CraftAnimSec is clamped to 0..1; if CraftAnimSec were 2, start 10 and now 11 would give
        /// 0.5.
        /// </summary>
        internal static float CraftProgress(float start, float now)
        {
            return start < 0f ? 0f : Mathf.Clamp01((now - start) / CraftAnimSec);
        }

        // Tekst zrodla zasilania.
        internal static string SourceText(int src, float pool)
        {
            // src 2 and src 1 name two placements of the giver, and any other value means none is
            // in range. The pool is floored, so 12.9 shows as 12.
            if (src == 2)
                return "Gebo Dawca w słupie – pula " + Mathf.FloorToInt(pool);
            if (src == 1)
                return "Gebo Dawca z ręki – pula " + Mathf.FloorToInt(pool);
            return "Gebo Dawca – brak w zasięgu";
        }

        /// <summary>
        /// Uses the same test as LooseFrom but returns only the first hit in GetAllItems order, or
        /// null.
        /// </summary>
        internal static ItemDrop.ItemData FirstLoose(Inventory inv)
        {
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
                if (MagiaAmulet.IsAmulet(it) && !it.m_equipped && MagiaAmulet.RuneOf(it) >= 0)
                    return it;
            return null;
        }

        internal static float ChargeGlowAlpha(float pulse)
        {
            // Linear between 0.25 and 0.5 with pulse clamped to 0..1; pulse 0.5 gives 0.375.
            return Mathf.Lerp(0.25f, 0.5f, Mathf.Clamp01(pulse));
        }

        internal static float ChargeBulbAlpha(float pulse)
        {
            // Same shape as the glow, but from 0.15 up to SideCompact.
            return Mathf.Lerp(0.15f, SideCompact, Mathf.Clamp01(pulse));
        }

        /// <summary>
        /// Never returns null: a null source gives an empty list. Null and equipped items are
        /// dropped before Enchantable is asked.
        /// </summary>
        internal static List<ItemDrop.ItemData> EnchantableFrom(IEnumerable<ItemDrop.ItemData> items)
        {
            var r = new List<ItemDrop.ItemData>();
            if (items == null) return r;
            foreach (var it in items)
                if (it != null && !it.m_equipped && MagiaEnchant.Enchantable(it))
                    r.Add(it);
            return r;
        }

        /// <summary>
        /// Returns the first blocking message in this order: no item, book, item neither ward stone
        /// nor amulet, equipped, no rune, rune without cost, rune without effect for the item's
        /// scope, same rune already engraved, no materials. An equipped item with no rune chosen
        /// therefore reports the equipped message. Null means engraving may go ahead.
        /// </summary>
        internal static string EngraveBlock(ItemDrop.ItemData it, int rune, bool hasMats)
        {
            if (it == null) return "Wybierz przedmiot po lewej";
            if (MagiaBookAccess.IsBookItem(it)) return "Księgi run nie można zaklinać";
            if (!MagiaWardStone.IsOurs(it) && !MagiaAmulet.IsAmulet(it))
                return "Stare zaklinanie wyłączone – użyj Pasa runicznego";
            if (it.m_equipped) return "Zdejmij przedmiot";
            if (rune < 0) return "Wybierz runę na kręgu";
            if (MagiaEnchant.CostFor(rune) == null) return "Tej runy nie da się wyryć";
            if (MagiaEnchantFxRules.Empty(rune, MagiaEnchantLevels.ScopeOf(it)))
                return "Ta runa nie ma dziś efektu na tym przedmiocie";
            if (MagiaEnchant.RuneOf(it) == rune) return "Ta runa jest już wyryta";
            if (!hasMats) return "Brak materiałów";
            return null;
        }

        /// <summary>
        /// Works on the current selection in _enchItem and _enchRune. The cached material check
        /// inside EngraveBlock only gates the attempt; TakeExactWithChests actually removes the
        /// materials. Engraving happens only after that succeeds, so failing input costs nothing.
        /// </summary>
        private void Engrave(Player p, List<KeyValuePair<string, int>> req)
        {
            var it = _enchItem;
            int rune = _enchRune;
            if (p == null || it == null || req == null) return;    // miękko: nigdy rzut
            if (EngraveBlock(it, rune, MagiaBookInventory.HasExactCached(p, req)) != null) return;
            if (!MagiaBookInventory.TakeExactWithChests(p, req)) { Hint(p, "Brak materiałów"); return; }
            // The spent amount is read before Engrave, so AfterEngrave receives the value the item
            // held beforehand; an item without an enchantment passes 0.
            int mana = MagiaEnchant.Has(it) ? MagiaEnchantLevels.SpentOf(it) : 0;
            MagiaEnchant.Engrave(it, rune);
            AfterEngrave(p, it, mana);
            // The typed name is written only when the name buffer belongs to this very item
            // instance, so a name typed for another item never lands here.
            if (ReferenceEquals(_enchNameFor, it))
                MagiaEnchant.SetName(it, _enchName, MagiaChargeable.VanillaName(it));
            _enchFlashAt = Time.unscaledTime;
            Hint(p, "Wyryto runę " + MagiaAmulet.RuneName(rune) + " – naładuj ją (Nasycanie albo Gebo-dawca)");
            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.37.37): wyryto " + MagiaAmulet.RuneName(rune) +
                " na " + MagiaChargeable.Label(it) + " (" + MagiaEnchant.ScopeName(MagiaEnchant.Scope(it)) + ")");
        }

        /// <summary>
        /// Collects every unequipped amulet that carries a rune id of 0 or more; empty list on null
        /// input.
        /// </summary>
        internal static List<ItemDrop.ItemData> LooseFrom(IEnumerable<ItemDrop.ItemData> items)
        {
            var r = new List<ItemDrop.ItemData>();
            if (items == null) return r;
            foreach (var it in items)
                if (MagiaAmulet.IsAmulet(it) && !it.m_equipped && MagiaAmulet.RuneOf(it) >= 0)
                    r.Add(it);
            return r;
        }

        /// <summary>
        /// Accepts unequipped amulets that carry a rune, or any unequipped item for which
        /// MagiaEnchant.Has is true.
        /// </summary>
        internal static List<ItemDrop.ItemData> ChargeableFrom(IEnumerable<ItemDrop.ItemData> items)
        {
            var r = new List<ItemDrop.ItemData>();
            if (items == null) return r;
            foreach (var it in items)
                if (it != null && !it.m_equipped
                    && ((MagiaAmulet.IsAmulet(it) && MagiaAmulet.RuneOf(it) >= 0)
                        || MagiaEnchant.Has(it)))
                    r.Add(it);          // 0.37.16: laduj tez wyryte runy na broni
            return r;
        }

        /// <summary>
        /// FedText(2, 5) yields "... 2 z 5".
        /// </summary>
        internal static string FedText(int fed, int all) => "Gebo-dawca ładuje " + fed + " z " + all;

        /// <summary>
        /// Returns true only once the item has left the inventory and a put request has been sent.
        /// Items that are missing from the inventory or equipped are refused untouched. A book has
        /// its enchantment stripped and is refused.
        /// </summary>
        internal static bool PutExact(Inventory inv, ItemDrop.ItemData it, MagiaRuneStationPiece st)
        {
            if (inv == null || it == null || st == null || !inv.ContainsItem(it) || it.m_equipped) return false;
            // Księgi nie trafiają do stacji — zdejmij z niej zaklęcie i odmów.
            if (MagiaBookAccess.IsBookItem(it))
            {
                MagiaEnchant.StripBook(it);
                Hint(Player.m_localPlayer, "Księgi run nie można zaklinać");
                return false;
            }
            if (MagiaEnchant.Has(it) && !MagiaAmulet.IsAmulet(it)) // wyryta runa: przedmiot idzie do stacji w postaci zserializowanej
            {
                // Rune, label, charge and base prefab are read while the item still exists in the
                // inventory. An empty blob aborts before RemoveItem, so the item is never removed
                // without a request.
                string blob = MagiaEnchant.Serialize(it);
                if (blob.Length == 0) return false;
                int s0 = MagiaEnchant.RuneOf(it);
                string nm0 = MagiaChargeable.Label(it);
                float ch0 = MagiaEnchant.ChargeOf(it);
                string base0 = MagiaEnchant.PrefabOf(it);
                if (!inv.RemoveItem(it)) return false;
                // Engraved non-amulet items go to the station as kind 2 with their serialized
                // blob. Amulets pass their own KindOf, their packed levels and an empty base.
                st.RequestPut(s0, nm0, ch0, 2, blob, base0);
                return true;
            }
            int src = MagiaAmulet.RuneOf(it);
            string nm = MagiaAmulet.NameOf(it);
            float cp = MagiaAmulet.ChargeOf(it);
            int kd = MagiaAmulet.KindOf(it);
            string lv = MagiaEnchantLevels.Pack(it); // wyryte stopnie wracaja z przedmiotem
            // If removal fails the method returns false and no request is made, so the station
            // never receives a copy of an item that is still in the inventory.
            if (!inv.RemoveItem(it)) return false;
            st.RequestPut(src, nm, cp, kd, lv, "");
            return true;
        }

        // --- animacje ---

        internal static float AnimSweep(float t)
        {
            // Sawtooth from 0 up to 1 once per SweepSec; t equal to 1.5 × SweepSec gives 0.5.
            return Mathf.Repeat(t, SweepSec) / SweepSec;
        }

        // Trzy okregi krecace sie powoli.
        internal static float AnimOrbitAngle(float t, int k)
        {
            // Angle in radians, one turn per OrbitSec. Each k adds 2π/3, so k = 0, 1, 2 sit 120°
            // apart.
            return t * Mathf.PI * 2f / OrbitSec + k * Mathf.PI * 2f / 3f;
        }

        // Iskry: kazda przesunieta w fazie, rosna i gasna.
        internal static float AnimSpark(float t, int k)
        {
            // Each k shifts the phase by 0.2 s, and the result is the 0..1 fraction of SparkSec.
            return Mathf.Repeat(t + k * 0.2f, SparkSec) / SparkSec;
        }

        internal static float AnimBreathAlpha(float t)
        {
            // A sine with a 2 s period is mapped to 0..1 and then to 0.11..0.27; at t = 0.5 it
            // peaks at 0.27.
            return 0.11f + 0.16f * (0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f / 2f));
        }

        internal static float AnimGlyphAlpha(float t, int k)
        {
            // Also a 2 s period, shifted by k radians, ranging from 0.16 to 0.40.
            return 0.28f + 0.12f * Mathf.Sin(t * Mathf.PI + k);
        }

        internal static float AnimFullPulse(float since)
        {
            // Fades linearly from 1 at since = 0 to 0 at since = 1, so 0.25 gives 0.75. Negative
            // values or values above 1 give 0.
            return since >= 0f && since <= 1f ? 1f - since / 1f : 0f;
        }

        internal static bool CanPay(float eitr)
        {
            // The comparison is inclusive: eitr exactly equal to TransCost is enough.
            return eitr >= TransCost;
        }

        internal static bool TransTargetOk(bool enchanted, int rune)
        {
            // Rune ids outside 0..23 are rejected. Enchanted items need a cost entry for the rune,
            // and amulets need a passive for it.
            if (rune < 0 || rune >= 24) return false;
            return enchanted ? MagiaEnchant.CostFor(rune) != null : MagiaAmuletPassive.Has((MagiaRuneId)rune);
        }

        internal static bool CanTransform(ItemDrop.ItemData it, int rune)
        {
            // Non-amulets are judged as enchanted. The target must differ from the current rune
            // and must have an effect for the item's scope.
            return it != null && MagiaChargeable.Is(it) && !it.m_equipped && TransTargetOk(!MagiaAmulet.IsAmulet(it), rune)
                && rune != MagiaChargeable.RuneOf(it)
                && !MagiaEnchantFxRules.Empty(rune, MagiaEnchantLevels.ScopeOf(it));
        }

        /// <summary>
        /// Rechecks CanTransform, so calling it directly cannot bypass the rules. An amulet gets
        /// its amulet rune key plus a wear reset, any other item gets its enchant rune key, and
        /// WriteFresh then resets the level data.
        /// </summary>
        internal static bool ApplyRune(ItemDrop.ItemData it, int rune)
        {
            if (!CanTransform(it, rune)) return false;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // Formatted with the invariant culture so the stored id does not depend on the
            // player's locale.
            string rs = rune.ToString(CultureInfo.InvariantCulture);
            if (MagiaAmulet.IsAmulet(it))
            {
                it.m_customData["mr_amulet_runa"] = rs;
                MagiaAmuletWear.SetOn(it, false); // 0.37.24: zdjety reset - przelozenie runy nie wlacza noszonego
            }
            else it.m_customData["MR_Ench_Rune"] = rs; // 0.37.11: transmutacja to teraz czyste przepisanie
            MagiaEnchantLevels.WriteFresh(it);
            return true;
        }

        /// <summary>
        /// Returns the cleaned name, or null when the cleaned text is empty or equals the current
        /// name (a null current counts as ""); null means there is nothing to write.
        /// </summary>
        internal static string JewelNameToWrite818(string typed, string current, int max)
        {
            string clean = MagiaAmulet.CleanName(typed, max);
            if (clean.Length == 0 || clean == (current ?? "")) return null;
            return clean;
        }

        /// <summary>
        /// Does nothing unless the name buffer belongs to this item. Amulets store at most 40
        /// cleaned characters and skip unchanged names; other items go through SetName with their
        /// vanilla name.
        /// </summary>
        private void SaveEnchName818(ItemDrop.ItemData it)
        {
            if (it == null || !ReferenceEquals(_enchNameFor, it)) return;
            if (MagiaAmulet.IsAmulet(it))
            {
                string g = JewelNameToWrite818(_enchName, MagiaAmulet.NameOf(it), 40);
                if (g == null) return;
                if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                it.m_customData["mr_amulet_nazwa"] = g;
            }
            else
                MagiaEnchant.SetName(it, _enchName, MagiaChargeable.VanillaName(it));
        }

        /// <summary>
        /// The selected item must still be in the inventory and not equipped.
        /// </summary>
        internal static bool EnchItemStillHere818(Inventory inv, ItemDrop.ItemData it)
        {
            return inv != null && it != null && inv.ContainsItem(it) && !it.m_equipped;
        }

        /// <summary>
        /// Adds only an inventory-membership check in front of ApplyRune; paying eitr is not part
        /// of it.
        /// </summary>
        internal static bool Transform(Inventory inv, ItemDrop.ItemData it, int rune)
        {
            return inv != null && it != null && inv.ContainsItem(it) && ApplyRune(it, rune);
        }

        /// <summary>
        /// The load is attempted once. An exception is logged and treated as a missing texture, and
        /// the info log with the size or the failure runs only on that first call. After a failure
        /// the method keeps returning null, and DrawGuiTex then returns false.
        /// </summary>
        internal static Texture2D KragTex()
        {
            if (s_kragTex == null && !s_kragTried)
            {
                s_kragTried = true; // 0.41.156 (review f156b): nie ponawiaj czytania co klatke przy braku pliku
                try { s_kragTex = MagiaPillar.LoadTexture("MagiaRuniczna.krag-tlo.jpg", false); }
                catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPanel.KragTex", ex); }
                MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.42.218): tło panelu " +
                    (s_kragTex != null ? s_kragTex.width + "×" + s_kragTex.height : "nie wczytane – okno pokaże komunikat (0.40.818)"));
            }
            return s_kragTex;
        }

        /// <summary>
        /// The array is read as x, y, width, height and needs at least four entries.
        /// </summary>
        private static Rect R(float[] a) { return new Rect(a[0], a[1], a[2], a[3]); }

        // Bez tekstury → stary okrag bez zmian.
        private Vector2 RingPos(int i, Vector2 c, float r)
        {
            // _texOn is true only inside DrawGuiTex, so outside that call positions fall back to
            // the plain circle.
            return _texOn
                ? new Vector2(MagiaKragTexRules.RuneX(c.x, r, i), MagiaKragTexRules.RuneY(c.y, r, i))
                : RuneOnCircle(i, c, r);
        }

        /// <summary>
        /// Builds enchanting geometry from the cached _texGeo: centre, ring, cell and medal are
        /// copied, and Block is the description area. Missing is a strip at the bottom of Block,
        /// inset by SecGap × sc on the left and 10 × sc from the bottom. Head and the three orb
        /// rects are zero-sized at the top of Block, centred on its middle.
        /// </summary>
        private EnchGeo TexEnchGeo(float sc)
        {
            var g = _texGeo;
            var e = new EnchGeo();
            e.C = new Vector2(g.Cx, g.Cy);
            e.Ring = g.Ring;
            e.Cell = g.Cell;
            e.Medal = g.Medal;
            e.Block = R(g.Desc);
            e.Btn1 = R(g.Btn1);
            e.Btn2 = R(g.Btn2);
            float h = EnchActH * sc;
            e.Missing = new Rect(e.Block.x + SecGap * sc, e.Block.yMax - 10f * sc - h,
                e.Block.width - 36f * sc, h);
            e.Head = new Rect(e.Block.x, e.Block.y, 0f, 0f);
            e.OrbAxis = e.Block.center.x;
            for (int i = 0; i < 3; i++)
            {
                e.Orb[i] = new Rect(e.OrbAxis, e.Block.y, 0f, 0f);
                e.OrbText[i] = e.Orb[i];
            }
            return e;
        }

        // Tlo na calym oknie + lewa kolumna + zawartosc zakladki.
        private bool DrawGuiTex()
        {
            var bg = KragTex();
            if (bg == null) return false;
            _sc = MagiaKragTexRules.Fit((float)Screen.width, (float)Screen.height, _sc);
            float sc = _sc;
            var g = MagiaKragTexRules.Compute(Screen.width, Screen.height, sc);
            _texGeo = g;
            _texOn = true;
            TexDraws++;
            var p = Player.m_localPlayer;
            try
            {
                GUI.DrawTexture(R(g.Panel), bg, ScaleMode.StretchToFill);
                MagiaLog.Once("krag.tex752",
                    "Krąg: DrawGuiTex path=krag-tlo (nie panel_wide); panel=" + g.Panel[2].ToString("0") + "x" + g.Panel[3].ToString("0"),
                    BepInEx.Logging.LogLevel.Warning);
                // After a close click nothing more is drawn this frame; true is still returned,
                // and finally still runs.
                if (DrawTexRow(R(g.Row), sc, p)) { Close(); return true; }
                // The hint shows until s_hintUntil in unscaled time. Its centred, non-wrapping
                // style is created once and cached in _mutedCenterHint.
                if (!string.IsNullOrEmpty(s_hint) && Time.unscaledTime < s_hintUntil)
                {
                    var hintBox = R(g.Hint);
                    GamePanelSkin.Dark(hintBox, sc);
                    GamePanelSkin.Label(hintBox, s_hint,
                        _mutedCenterHint ?? (_mutedCenterHint = new GUIStyle(_body)
                        { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip }));
                }
                // Tab 3 shows the enchanting area, and only when there is a local player. Every
                // other tab draws the ring, and tab 2 adds the transformation strip over the
                // description area.
                if (_tab == 3)
                {
                    DrawLeft(R(g.Left));
                    DrawSideTex(g, sc, p);
                    if (p != null) DrawEnchRight(R(g.Centre), p);
                }
                else
                {
                    DrawLeft(R(g.Left));
                    DrawSideTex(g, sc, p);
                    var c = new Vector2(g.Cx, g.Cy);
                    // The description area is passed as left x, width, top y and bottom y, the
                    // last being Desc[1] + Desc[3].
                    DrawRight(c, g.Ring, g.Cell, g.Desc[0], g.Desc[2], g.Desc[1], g.Desc[1] + g.Desc[3]);
                    if (_tab == 2) DrawTransStrip(R(g.Desc), p);
                }
            }
            finally
            {
                _texOn = false;
            }
            return true;
        }

        // Pasek kart: tytul, zakladki, ramka energii i przycisk zamkniecia.
        private bool DrawTexRow(Rect row, float sc, Player p)
        {
            if (_texTitle == null)
                _texTitle = new GUIStyle(_section) { alignment = TextAnchor.MiddleCenter,
                    wordWrap = false, clipping = TextClipping.Clip };
            GamePanelSkin.Apply(_texTitle, ChargeHintH * sc, GamePanelSkin.Head, false, true);
            float pad = 10f * sc;
            float gap = 8f * sc;
            float wTitle = _texTitle.CalcSize(
                new GUIContent(MagiaLang.Tr("Krąg runiczny"))).x
                + 2f * pad;
            var lk = new Rect(row.x, row.y, wTitle, row.height);
            GamePanelSkin.Dark(lk, sc);
                GamePanelSkin.Label(lk, "Krąg runiczny", _texTitle);
            float wClose = _btnText.CalcSize(
                new GUIContent(MagiaLang.Tr(CloseLabel))).x
                + 2f * pad;
            var close = new Rect(row.xMax - wClose, row.y, wClose, row.height);
            var eng = new Rect(close.x - gap - 300f * sc, row.y, 300f * sc, row.height);
            float t = lk.xMax + gap;
            float rr = eng.x - gap;
            float w = Mathf.Min(MagiaRuneStationPanel.EnchBlockH * sc, (rr - t - gap * (UiTabs.Length - 1)) / UiTabs.Length);
            for (int i = 0; i < UiTabs.Length; i++)
            {
                int ti = UiTabs[i];
                // Tab clicks are ignored while a craft is running (_craftStart at 0 or above), so
                // the tab cannot change mid-animation.
                if (GamePanelSkin.Button(new Rect(t + i * (w + gap), row.y, w, row.height), Tabs[i], _btnText, sc,
                    ti == _tab) && _craftStart < 0f)
                    _tab = ti;
            }
            if (p != null)
            {
                GamePanelSkin.Dark(eng, sc);
                var er = new Rect(eng.x + pad, eng.y + 2f * sc, eng.width - 2f * pad, 22f * sc);
                float frac;
                string text;
                // In station mode the free flow is clamped into 0..gross, and the bar shows free /
                // gross. Otherwise it shows the player's eitr over its cap. A zero gross or zero
                // cap gives an empty bar instead of a division by zero.
                if (MagiaEnergyLabels.StationY)
                {
                    float gross = MagiaEnergyLabels.GrossYps;
                    float free = Mathf.Clamp(MagiaEnergyLabels.FreeYps, 0f, Mathf.Max(0f, gross));
                    text = "Wolny przepływ: " + free.ToString("0.#") + " / " + gross.ToString("0.#") + " Y/s";
                    frac = gross > 0f ? free / gross : 0f;
                }
                else
                {
                    text = "Twój eitr: " + Mathf.FloorToInt(MagiaEnergy.Peek(p)) + " / " + Mathf.FloorToInt(MagiaEnergy.Cap(p));
                    frac = MagiaEnergy.Cap(p) > 0f ? MagiaEnergy.Peek(p) / MagiaEnergy.Cap(p) : 0f;
                }
                EnsureEnchTextStyles();
                FitLabel(er, text, _ed16, MagiaTextFitRules.SmallSizes);
                MagiaUiSkin.Bar(new Rect(eng.x + pad, eng.yMax - 9f * sc, eng.width - 2f * pad, 5f * sc), frac, sc);
            }
            if (GamePanelSkin.Button(close, CloseLabel, _btnText, sc, false))
                return true;
            return false;
        }

        /// <summary>
        /// Shrinks the area by 10 × sc on every side; at sc 1, {0, 0, 100, 50} becomes {10, 10, 80,
        /// 30}.
        /// </summary>
        private static Rect Inner(float[] a, float sc)
        {
            float pad = 10f * sc;
            return new Rect(a[0] + pad, a[1] + pad, a[2] - 2f * pad, a[3] - 2f * pad);
        }

        /// <summary>
        /// Advances y by 32 × sc, which leaves 4 × sc under the 28 × sc label.
        /// </summary>
        private void BoxTitle(Rect r, ref float y, string title, float sc)
        {
            GamePanelSkin.Label(new Rect(r.x, y, r.width, 28f * sc), title, _section);
            y += 32f * sc;
        }

        /// <summary>
        /// Empty lines are skipped. Each line's height is its wrapped translated height, at least
        /// 22 × sc and at most the space left down to r.yMax. Drawing stops once less than 18 × sc
        /// remains, so text never spills past the box, and y advances by the height plus 4 × sc.
        /// </summary>
        private void BoxLines(Rect r, ref float y, IEnumerable<string> lines, float sc)
        {
            EnsureEnchTextStyles();
            foreach (var line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                float lh = Mathf.Min(Mathf.Max(22f * sc, _ed16.CalcHeight(new GUIContent(MagiaLang.Tr(line)), r.width)),
                    Mathf.Max(0f, r.yMax - y));
                if (lh < 18f * sc) return;
                FitLabel(new Rect(r.x, y, r.width, lh), line, _ed16, MagiaTextFitRules.SmallSizes);
                y += lh + 4f * sc;
            }
        }
    }
}
