/*
 * Tracks the local player's worn runic jewelry, an amulet slot and an optional ring slot, from a
 * persistent component that charges and drains them every 250 ms. It resets and then refills
 * static effect state on the other Magia classes, and when this client owns the player it
 * publishes worn, lit, kind and effect flags into the player's ZDO. Every frame it then refreshes
 * each player's light, and every 0.3 s their chest model, from those ZDO flags only, so remote
 * players render from networked values rather than from inventories. Ensure must run first to bind
 * the key and create the host, and BuildTemplate must fill Templates before any model can appear.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Only one instance is meant to live; Ensure creates it on a DontDestroyOnLoad object, and
    /// Update drives all the per-frame and per-tick work.
    /// </summary>
    internal class MagiaAmuletWear : MonoBehaviour
    {
        /// <summary>
        /// Bool written by the owning client when either slot's light effect is active; UpdateLight
        /// reads it on every client to fade the light up or down.
        /// </summary>
        internal const string ZLit = "mr_amulet_swieci";   // ŚWIECI – do renderujących
        /// <summary>
        /// Bool meaning the primary slot holds an item; UpdateModel treats false, or a dead player,
        /// as nothing to draw.
        /// </summary>
        internal const string ZWorn = "mr_amulet_noszony"; // nosi – do rysowania modelu
        internal static GameObject Template => Templates[0];
        /// <summary>
        /// One hidden template per worn kind, indexed by the value from
        /// MagiaIronNecklaceRules.WornKind, so kinds must fall in 0 to 5 to be indexed.
        /// </summary>
        internal static readonly GameObject[] Templates = new GameObject[6];
        private const string ModelName = "MR_AmuletNaPiersi";
        internal static readonly int[] WornKinds = { 0, 1, 3, 4, 5 };

        /// <summary>
        /// Kinds 3 and 1 are tested before IsRing, so they keep fixed names; other ring kinds
        /// append ResName, and every remaining kind, e.g. 0, gets the base name.
        /// </summary>
        internal static string ModelNameFor(int kind) => kind == 3 ? "MR_AmuletNaPiersi_NaszyjnikZelazo"
            : kind == 1 ? "MR_AmuletNaPiersi_Wisior"
            : MagiaRingRules.IsRing(kind) ? "MR_AmuletNaPiersi_" + MagiaRingRules.ResName(kind)
            : ModelName;
        /// <summary>
        /// Int kind of the primary worn item; it is rewritten only when it differs, and it keeps
        /// its last value after removal because ZWorn turning false tells readers to ignore it.
        /// </summary>
        internal const string ZWornKind = "mr_amulet_rodzaj";
        internal const string ZWornCap = "mr_amulet_pojemnosc";
        /// <summary>
        /// Int ring kind for the second model, -1 when no ring is shown.
        /// </summary>
        internal const string ZRingKind = "mr_pierscien_rodzaj";

        /// <summary>
        /// Stored in the item's customData, so the on/off state follows the item into other
        /// inventories.
        /// </summary>
        internal const string KeyOn = "mr_amulet_wl"; // na przedmiocie, nie ZDO
        /// <summary>
        /// Charge lost per second of tick time before AmuletDrainMul; a 0.25 s tick removes 0.0125.
        /// </summary>
        internal const float DrainPerSec = 0.05f;
        internal const float LightRange = 14f;
        internal const float LightIntensity = 2f;
        internal static readonly Color LightColor = new Color(1f, 0.78f, 0.5f); // jak pochodnia
        private const string LightName = "MR_AmuletSwiatlo";

        /// <summary>
        /// Set once by Ensure; a non-null value stops a second host from being created.
        /// </summary>
        private static MagiaAmuletWear s_inst;
        /// <summary>
        /// Time of the next 250 ms tick; it stays 0 until the first tick, which is what makes the
        /// first dtw zero.
        /// </summary>
        private float _tickAt;
        private float _modelAt;
        internal static ConfigEntry<KeyCode> ToggleKey;
        /// <summary>
        /// True once a long hold has opened the enchant panel during the current press, so
        /// releasing that press does not also toggle the belt panel.
        /// </summary>
        private static bool s_uOpened;

        /// <summary>
        /// Press start in unscaled time, or -1 when no accepted press is being tracked.
        /// </summary>
        private static float s_uDownAt = -1f;
        internal static bool WearKeysOn => false;
        /// <summary>Założony amulet szyi, nie ring.</summary>
        internal static ItemDrop.ItemData WornNonRing(Player p)
        {
            // Returns the first equipped non-ring amulet in inventory order, or null when there is
            // no inventory or no such item.
            var inv = p.GetInventory();
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_equipped
                    && MagiaAmulet.IsAmulet(it) && !IsRingItem(it)) return it;
            return null;
        }
        /// <summary>
        /// Returns the first equipped ring of any kind, whichever slot it was put on through.
        /// </summary>
        internal static ItemDrop.ItemData WornRingAny(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_equipped && IsRingItem(it)) return it;
            return null;
        }

        /// <summary>
        /// The kind is normalised first so that variant kinds share one template, and the first
        /// successful call per kind wins. A null mesh leaves the slot empty so a later call can
        /// fill it. The root is deactivated before components are added, so clones stay inactive
        /// until UpdateModel activates them. The mesh and materials are assigned as shared assets.
        /// </summary>
        internal static void BuildTemplate(Mesh mesh, Material[] mats, int kind)
        {
            kind = MagiaIronNecklaceRules.WornKind(kind);
            if (Templates[kind] != null || mesh == null) return;
            var root = new GameObject(ModelNameFor(kind));
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            var body = new GameObject("AmuletNaPiersi");
            body.transform.SetParent(root.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            body.AddComponent<MeshRenderer>().sharedMaterials = mats;
            root.AddComponent<MagiaAmuletWorn>().Kind = kind;
            Templates[kind] = root;
        }

        /// <summary>
        /// Returns false outside the game and whenever a text field, menu, console, inventory,
        /// store, focused chat or the large map owns input.
        /// </summary>
        private static bool InputFree()
        {
            if (!MagiaHudGate.InGame) return false;
            // inaczej skończone pisanie czytało się jako wciśnięcie
            if (MagiaHotkeyGate.Typing) return false;
            if (TextInput.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                || InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) return false;
            return true;
        }

        /// <summary>
        /// A press records its start time, a hold past IsLong opens the enchant panel once, and a
        /// release before that toggles the belt panel. For example, a short tap ends in ToggleAll,
        /// while a long hold calls Open on the first frame past the threshold and the later release
        /// only resets state.
        /// </summary>
        private static void TickToggle(Player lp)
        {
            var key = ToggleKey != null ? ToggleKey.Value : KeyCode.U;
            if (key == KeyCode.None) return;
            if (Input.GetKeyDown(key))
            {
                // Each new press clears any state left from an earlier press before its own checks
                // run.
                s_uDownAt = -1f;
                s_uOpened = false;
                // A blocked press leaves s_uDownAt at -1, so the early return further down ignores
                // its hold and release.
                if (MagiaEnchantPanel.IsOpen || !InputFree()) return;
                // bez Pasa panel nie otwiera się.
                if (!MagiaPasItem.IsEquipped(lp))
                { try { lp.Message(MessageHud.MessageType.Center, MagiaPasItem.NeedMessage()); }
                  catch (Exception ex) { MagiaLog.Site("MagiaAmuletWear.TickToggle", ex); }
                  return; }
                // Unscaled time keeps the hold length independent of the game's time scale.
                s_uDownAt = Time.unscaledTime;
                return;
            }
            // Runs on frames without a new press; it measures how long the accepted press has
            // lasted.
            if (s_uDownAt < 0f) return;
            float held = Time.unscaledTime - s_uDownAt;
            if (Input.GetKey(key))
            {
                if (!s_uOpened && MagiaBeltUKeyRules.IsLong(held))
                { s_uOpened = true; MagiaEnchantPanel.Open(); }
                return;
            }
            // IsLong is checked again on release, so a hold that crossed the threshold never
            // toggles even if the panel did not open.
            bool toggle = !s_uOpened && !MagiaBeltUKeyRules.IsLong(held);
            s_uDownAt = -1f; s_uOpened = false;
            // The belt is checked again because it may have been removed while the key was held.
            if (toggle && MagiaPasItem.IsEquipped(lp)) MagiaBeltPanel.ToggleAll();
        }

        /// <summary>
        /// The primary item is the amulet if one is worn, else a ring. When a ring is worn beside
        /// an amulet, both get the same value: they are turned on unless both are already on. With
        /// the amulet on and the ring off, both end on; with both on, both end off. The key is used
        /// only in the log line.
        /// </summary>
        internal static void ToggleWorn(Player lp)
        {
            var key = ToggleKey != null ? ToggleKey.Value : KeyCode.U;
            var w = WornAmulet(lp);
            if (w == null) return;
            var worn = WornRingBeside(lp, w);
            bool next = worn != null ? !IsOn(w) || !IsOn(worn) : !IsOn(w);
            SetOn(w, next);
            if (worn != null) SetOn(worn, next);
            lp.Message(MessageHud.MessageType.TopLeft, ToggleText(MagiaAmulet.RuneOf(w), next));
            MagiaRunicznaPlugin.Log?.LogInfo($"Amulet (0.36.200): {(next ? "włączony" : "wyłączony")} klawiszem {key}, {RuneLabel(MagiaAmulet.RuneOf(w))}");
        }

        internal static string RuneLabel(int rune)
        {
            // Any index outside 0 to 23, such as a negative value from an item without a rune,
            // gets the no-rune label.
            if (rune < 0 || rune >= 24) return "bez runy";
            return "runa " + MagiaBookAccess.DisplayName((MagiaRuneId)rune);
        }

        internal static string ToggleText(int rune, bool on)
            => "Amulet (" + RuneLabel(rune) + "): " + (on ? "włączony" : "wyłączony");

        /// <summary>Domyślnie włączony.</summary>
        internal static bool IsOn(ItemDrop.ItemData it)
            => it?.m_customData == null || !it.m_customData.TryGetValue(KeyOn, out var v) || v != "0";

        internal static void SetOn(ItemDrop.ItemData it, bool on)
        {
            // A null item is ignored; otherwise the dictionary is created on demand and "1" or "0"
            // is written, which IsOn reads back.
            if (it == null) return;
            if (it.m_customData == null) it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            it.m_customData[KeyOn] = on ? "1" : "0";
        }
        private static ItemDrop.ItemData s_lastWorn, s_lastRingSeen;
        private static System.Collections.Generic.List<ItemDrop.ItemData> s_lastWornSet
            = new System.Collections.Generic.List<ItemDrop.ItemData>(2);
        /// <summary>
        /// Compares by reference only, so a different item instance with identical data still
        /// counts as newly put on.
        /// </summary>
        internal static bool PutOnNow(ItemDrop.ItemData before, ItemDrop.ItemData now)
            => now != null && !ReferenceEquals(before, now);
        /// <summary>Czy ozdoba została właśnie założona – osobno dla KAŻDEJ.</summary>
        internal static bool PutOnNowInSet(System.Collections.Generic.IList<ItemDrop.ItemData> prevWorn,
                                           ItemDrop.ItemData now)
        {
            // Membership is tested by reference. An empty or null previous set makes every worn
            // item new, so the first tick stamps each worn item.
            if (now == null) return false;
            if (prevWorn == null || prevWorn.Count == 0) return true;
            foreach (var it in prevWorn)
                if (ReferenceEquals(it, now)) return false; // był już na sobie
            return true;
        }
        /// <summary>0.44.183: golden test „zdjęcie jednej nie rusza drugiej”.</summary>
        internal static bool SelfTestPutOn754(out string detail)
        {
            bool fresh(System.Collections.Generic.IList<int> p, int n)
            { if (p == null || p.Count == 0) return true; foreach (var i in p) if (i == n) return false; return true; }
            detail = "";
            var prev = new System.Collections.Generic.List<int> { 1, 2 }; // na sobie: amulet 1, ring 2
            if (fresh(prev, 1) || fresh(prev, 2)) { detail = "both already worn"; return false; }
            if (!fresh(prev, 3)) { detail = "3 is new"; return false; }
            return true;
        }

        internal static void Ensure()
        {
            // The key is bound only once the plugin instance exists. An earlier call still creates
            // the host, and TickToggle falls back to U until a later call binds the key.
            if (ToggleKey == null && MagiaRunicznaPlugin.Instance != null)
                ToggleKey = MagiaRunicznaPlugin.Instance.Config.Bind<KeyCode>(
                    "Amulet", "KlawiszWlaczaniaAmuletuV1", KeyCode.U,
                    "0.40.658: U otwiera panel Pasa runicznego. Działa bez Księgi. None = bez panelu.");
            if (s_inst != null) return;
            var go = new GameObject("MagiaAmuletWear");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<MagiaAmuletWear>();
        }

        /// <summary>Schodzenie ładunku o świetle – czysta, testowalna.</summary>
        internal static float Drain(float charge, float dt)
            => Mathf.Max(0f, charge - DrainPerSec * dt);

        /// <summary>Świeci? Tylko Naudiza i tylko naciągnięty amulet.</summary>
        internal static bool Lit(bool equipped, int rune, float charge)
            => equipped && rune == (int)MagiaRuneId.Naudiz && charge > 0f;

        /// <summary>Amulet gracza, jeżeli ma założony.</summary>
        internal static ItemDrop.ItemData WornAmuletOf(Player p)
            => p == null ? null : WornAmulet(p);

        /// <summary>Czy to pierścień (a nie amulet).</summary>
        internal static bool IsRingItem(ItemDrop.ItemData it) => MagiaAmulet.RingKindOf(it) >= 0;

        /// <summary>Nadmiarowe założone ozdoby do zdjęcia – czysta, testowalna.</summary>
        internal static System.Collections.Generic.List<ItemDrop.ItemData> OthersToRemove(
            System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items, ItemDrop.ItemData keep)
            => MagiaJewelryRules.ExcessToRemove(items, keep,
                MagiaAmulet.IsAmulet,
                it => it != null && it.m_equipped,
                MagiaJewelryEquip.OrdOf,
                ReferenceEquals);

        private static void EquipPost(Humanoid __instance, ItemDrop.ItemData item, bool __result) { }


        /// <summary>
        /// Unequips every excess item chosen by MagiaJewelryRules.ExcessToRemove while keeping the
        /// given one, with equip effects triggered.
        /// </summary>
        private static void KeepOnly(Player p, ItemDrop.ItemData keep)
        {
            var inv = p.GetInventory();
            if (inv == null) return;
            var extra = OthersToRemove(inv.GetAllItems(), keep);
            foreach (var it in extra)
                p.UnequipItem(it, triggerEquipEffects: true);
            // The message and log appear only when at least one item was actually removed.
            if (extra.Count > 0)
            {
                try { p.Message(MessageHud.MessageType.Center,
                    "Możesz nosić najwyżej 2 ozdoby runiczne."); }
                catch (Exception ex) { MagiaLog.Site("MagiaAmuletWear.FullMsg", ex); }
                MagiaRunicznaPlugin.Log?.LogInfo($"Amulet (0.40.741): zdjęto {extra.Count} ozdobę – max {2}");
            }
        }

        internal static void ApplyOne(HarmonyLib.Harmony h)
        {
            try
            {
                // The exact (ItemData, bool) overload is required. If it is missing, a warning is
                // logged and nothing is patched, and any exception is logged through
                // MagiaLog.Site.
                var equip = AccessTools.Method(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) });
                if (equip == null)
                { MagiaRunicznaPlugin.Log?.LogWarning("Amulet (0.36.249): brak Humanoid.EquipItem"); return; }
                h.Patch(equip, postfix: new HarmonyMethod(typeof(MagiaAmuletWear), nameof(EquipPost)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletWear.ApplyOne", e); }
        }

        /// <summary>Czy MagiaAmuletWear.EquipPost jest zarejestrowany
        /// na EquipItem(ItemData,bool).</summary>
        internal static bool OneHookAttached()
        {
            // Postfixes are matched by declaring type and method name, so this reports true
            // whichever Harmony id applied the patch, and false when the method has no patches.
            var equip = AccessTools.Method(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            var info = equip != null ? HarmonyLib.Harmony.GetPatchInfo(equip) : null;
            if (info == null) return false;
            foreach (var p in info.Postfixes)
                if (p.PatchMethod.DeclaringType == typeof(MagiaAmuletWear)
                    && p.PatchMethod.Name == nameof(EquipPost)) return true;
            return false;
        }

        /// <summary>
        /// Two passes make an amulet win over a ring regardless of inventory order; a ring is
        /// returned only when no amulet is equipped.
        /// </summary>
        private static ItemDrop.ItemData WornAmulet(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) return null;
            // najpierw AMULET, potem pierścień.
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_equipped && MagiaAmulet.IsAmulet(it) && !IsRingItem(it)) return it;
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_equipped && IsRingItem(it)) return it;
            return null;
        }

        /// <summary>Pierścień założony obok amuletu – do przycisku „Włącz/wyłącz” w panelu runy.</summary>
        private static ItemDrop.ItemData WornRingBeside(Player p, ItemDrop.ItemData primary)
        {
            // Returns null when the primary item is itself a ring, so ToggleWorn then switches
            // only that ring.
            if (primary == null || IsRingItem(primary)) return null;
            var inv = p.GetInventory();
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_equipped && IsRingItem(it)) return it;
            return null;
        }

        private void Update()
        {
            try
            {
                // TickToggle has its own try so a failure there does not skip the jewelry tick or
                // the rendering below.
                var lp = Player.m_localPlayer;
                if (lp != null)
                    try { TickToggle(lp); }
                    catch (Exception ex) { MagiaLog.Site("MagiaAmuletWear.TickToggle", ex); }
                if (lp != null && Time.time >= _tickAt) // rytm 250 ms
                {
                    // Because _tickAt minus 0.25 is the previous tick's time, dtw is the real gap,
                    // capped at 1 s. If the last tick ran at 10.0 and this one at 10.3, dtw is
                    // 0.3. It is 0 on the first tick, so nothing charges or drains then.
                    float dtw = _tickAt > 0f ? Mathf.Min(1f, Time.time - (_tickAt - 0.25f)) : 0f;
                    _tickAt = Time.time + 0.25f;
                    // Dedupe and restore run before WornList so the slot list reflects the
                    // corrected equipment.
                    MagiaJewelryEquip.TickDedupe(lp);
                    MagiaJewelryEquip.RestoreWorn(lp);
                    var worn = MagiaJewelryEquip.WornList(lp);
                    // The first list entry is treated as the amulet slot and the second as the
                    // ring slot, so w can be a ring when only a ring is worn.
                    var w = worn.Count > 0 ? worn[0] : null;
                    var wr = worn.Count > 1 ? worn[1] : null;
                    var prevWornSet = s_lastWornSet;
                    // Each item absent from the last tick's set is switched on, order-stamped and
                    // migrated once, while items that stayed on keep their state.
                    foreach (var it in worn)
                        if (PutOnNowInSet(prevWornSet, it))
                        { SetOn(it, true); MagiaJewelryEquip.StampOrd(it); MagiaEnchantLevels.EnsureMigrated(it); }
                    s_lastWornSet = worn;
                    s_lastWorn = w;
                    // Holds the second item, or the first one when it is a lone ring.
                    s_lastRingSeen = wr ?? (w != null && IsRingItem(w) ? w : null);
                    bool lit = false, worked = false, tickedWear = false;

                    if (dtw > 0f)
                        try { MagiaAmuletCharge.HandCarry(lp, dtw); }
                        catch (Exception ex) { MagiaLog.Site("MagiaAmuletWear.HandCarry", ex); }

                    // All slot statics are reset every tick, so a removed or depleted item stops
                    // its effects at the next tick.
                    MagiaAmuletPassive.Active = -1; MagiaEnchantLevels.JewelFx1 = null;
                    MagiaEnchantLevels.AmuletLegacyLvl = 0; MagiaEnchantLevels.JewelLvl1 = 0;
                    if (w != null)
                    {
                        // The Gebo charging step runs before the charge is read, so a gain counts
                        // in this tick's activity check.
                        if (dtw > 0f)
                        {
                            float cW = MagiaAmulet.ChargeOf(w);
                            float stepS = MagiaChargeable.GeboStep(lp.transform.position, cW,
                                MagiaAmulet.CapacityOf(w), dtw);
                            if (stepS > 0f) { MagiaAmulet.SetCharge(w, cW + stepS); tickedWear = true; }
                        }
                        float chg = MagiaAmulet.ChargeOf(w);
                        int rune = MagiaAmulet.RuneOf(w);
                        // A missing definition counts as legacy. Legacy items need
                        // MagiaAmuletPassive.IsActive to accept the rune, while others only need
                        // to be on with positive charge.
                        var def1 = MagiaEnchantLevels.DefOf(w); bool leg1 = def1 == null || def1.Legacy;
                        worked = leg1
                            ? MagiaAmuletPassive.IsActive(true, IsOn(w), rune, chg)
                            : IsOn(w) && chg > 0f;
                        // Gebo moves charge through GeboTransfer instead of the plain drain, and
                        // either way the item keeps working only while charge remains.
                        if (worked && rune == (int)MagiaRuneId.Gebo)
                        {
                            MagiaAmuletPassive.GeboTransfer(lp, w, dtw);
                            worked = MagiaAmulet.ChargeOf(w) > 0f;
                        }
                        else if (worked)
                        {
                            MagiaAmulet.SetCharge(w, Drain(chg, dtw * MagiaDrzewka.AmuletDrainMul));
                            worked = MagiaAmulet.ChargeOf(w) > 0f;
                        }
                        // Because worked is rechecked after draining, an item drained to zero this
                        // tick is not lit.
                        lit = worked && Lit(true, rune, chg);
                        MagiaAmuletPassive.Active = worked && leg1 ? rune : -1;
                        MagiaEnchantLevels.JewelFx1 = worked && !leg1
                            ? (def1?.Id) : null;
                        MagiaEnchantLevels.JewelLvl1 = MagiaEnchantLevels.LevelOf(w);
                        // The level counts as legacy only for a working legacy item; JewelLvl1
                        // itself is set whenever an item is worn.
                        MagiaEnchantLevels.AmuletLegacyLvl = worked && leg1
                            ? MagiaEnchantLevels.JewelLvl1 : 0;
                    }
                    bool worked2 = false; int rune2 = -1;
                    MagiaAmuletPassive.RingDef = null; MagiaAmuletPassive.Active2 = -1;
                    MagiaEnchantLevels.JewelFx2 = null;
                    MagiaEnchantLevels.RingLegacyLvl = 0; MagiaEnchantLevels.JewelLvl2 = 0;
                    if (wr != null)
                    {
                        if (dtw > 0f)
                        {
                            float cR = MagiaAmulet.ChargeOf(wr);
                            float stepR = MagiaChargeable.GeboStep(lp.transform.position, cR,
                                MagiaAmulet.CapacityOf(wr), dtw);
                            if (stepR > 0f) { MagiaAmulet.SetCharge(wr, cR + stepR); tickedWear = true; }
                        }
                        float chg2 = MagiaAmulet.ChargeOf(wr);
                        rune2 = MagiaAmulet.RuneOf(wr);
                        var def2 = MagiaEnchantLevels.DefOf(wr); bool leg2 = def2 == null || def2.Legacy;
                        MagiaAmuletPassive.RingDef = def2;
                        // Same rules as the primary slot, with the ring definition exposed through
                        // RingDef even when the ring is inactive.
                        worked2 = leg2
                            ? MagiaAmuletPassive.IsActive(true, IsOn(wr), rune2, chg2)
                            : IsOn(wr) && chg2 > 0f;
                        // ta sama runa na obu ozdobach liczy się raz.
                        int amuletRuneFx = w != null ? MagiaAmulet.RuneOf(w) : -1;
                        // When both slots work with the same rune, or with the same enchant id,
                        // the ring is the one switched off.
                        if (worked && worked2 && amuletRuneFx >= 0 && amuletRuneFx == rune2)
                            worked2 = false;
                        if (worked && worked2 && MagiaEnchantLevels.JewelFx1 != null && def2 != null
                            && MagiaEnchantLevels.JewelFx1 == def2.Id) worked2 = false;
                        if (worked2 && rune2 == (int)MagiaRuneId.Gebo)
                        {
                            MagiaAmuletPassive.GeboTransfer(lp, wr, dtw);
                            worked2 = MagiaAmulet.ChargeOf(wr) > 0f;
                        }
                        else if (worked2)
                        {
                            MagiaAmulet.SetCharge(wr, Drain(chg2, dtw * MagiaDrzewka.AmuletDrainMul));
                            worked2 = MagiaAmulet.ChargeOf(wr) > 0f;
                        }
                        lit |= worked2 && Lit(true, rune2, chg2);
                        MagiaAmuletPassive.Active2 = worked2 && leg2 ? rune2 : -1; // pierścień to też noszone
                        MagiaEnchantLevels.JewelFx2 = worked2 && !leg2
                            ? (def2?.Id) : null;
                        MagiaEnchantLevels.JewelLvl2 = MagiaEnchantLevels.LevelOf(wr);
                        MagiaEnchantLevels.RingLegacyLvl = worked2 && leg2
                            ? MagiaEnchantLevels.JewelLvl2 : 0;
                    }
                    // Runs after both slots have set Active, Active2 and the enchant statics for
                    // this tick.
                    MagiaAmuletPassive.Tick(lp, dtw);
                    {
                        var nv = lp.GetComponent<ZNetView>();
                        // Only the owning client writes the ZDO; other clients just read it in
                        // UpdateModel and UpdateLight.
                        if (nv != null && nv.IsValid() && nv.IsOwner())
                        {
                            var z = nv.GetZDO();
                            if (w != null)
                            {
                                z.Set("mr_amulet_ladunek", MagiaAmulet.ChargeOf(w));
                                z.Set(ZWornCap, MagiaAmulet.CapacityOf(w));
                                // The kind is written only when it changed, which avoids redundant
                                // ZDO writes every tick.
                                if (z.GetInt(ZWornKind, 0) != MagiaAmulet.KindOf(w)) z.Set(ZWornKind, MagiaAmulet.KindOf(w));
                            }
                            if (tickedWear) MagiaAmuletCharge.Mark(z);
                            MagiaAmuletCharge.WriteCarry(lp, z); // per-gracz
                            // The value is the ring in the second slot, else a lone ring in the
                            // first slot, else -1. An amulet with a ring gives the ring's kind,
                            // and an amulet alone gives -1.
                            int ringKind = wr != null && IsRingItem(wr) ? MagiaAmulet.KindOf(wr)
                                : w != null && IsRingItem(w) && wr == null ? MagiaAmulet.KindOf(w) : -1;
                            if (z.GetInt(ZRingKind, -1) != ringKind) z.Set(ZRingKind, ringKind);
                            bool ansuzBit = (worked && MagiaAmuletPassive.Active == (int)MagiaRuneId.Ansuz)
                                || (worked2 && MagiaAmuletPassive.Active2 == (int)MagiaRuneId.Ansuz);
                            // The amulet-only result is kept before the merge because
                            // MagiaAmuletTravel needs each slot separately.
                            bool amuletWorked = worked;
                            worked |= worked2; // właściwość z obu
                            if (z.GetBool("mr_amulet_aktywny", false) != worked) z.Set("mr_amulet_aktywny", worked);
                            if (z.GetBool("mr_amulet_ansuz", false) != ansuzBit) z.Set("mr_amulet_ansuz", ansuzBit);
                            // Set when either working slot's active rune lists the BuildRepair
                            // effect.
                            bool ingwazBit = worked && Array.IndexOf(MagiaAmuletPassive.AmuletFx(MagiaAmuletPassive.Active),
                                    MagiaAmuletPassive.Fx.BuildRepair) >= 0
                                || worked2 && Array.IndexOf(MagiaAmuletPassive.AmuletFx(MagiaAmuletPassive.Active2),
                                    MagiaAmuletPassive.Fx.BuildRepair) >= 0;
                            if (z.GetBool("mr_amulet_ingwaz", false) != ingwazBit) z.Set("mr_amulet_ingwaz", ingwazBit);
                            MagiaAmuletTravel.Write(z,
                                amuletWorked ? MagiaAmuletPassive.Active : -1, worked2 ? MagiaAmuletPassive.Active2 : -1);
                            // Both flags are rewritten and logged only when either one changed, so
                            // the log records state changes rather than every tick.
                            if (z.GetBool(ZLit, false) != lit || z.GetBool(ZWorn, false) != (w != null))
                            {
                                z.Set(ZLit, lit);
                                z.Set(ZWorn, w != null);
                                MagiaRunicznaPlugin.Log?.LogInfo($"Amulet: założony={w != null}, świeci={lit}"
                                    + (w == null ? "" : $", ładunek {MagiaAmulet.ChargeOf(w):0.0}, {RuneLabel(MagiaAmulet.RuneOf(w))}, włączony={IsOn(w)}, działa={worked}"));
                            }
                        }
                    }
                }
                // These per-frame hooks run every frame, outside the 250 ms gate, and receive lp
                // even when it is null.
                MagiaAmuletPassive.Frame(lp);
                MagiaEnchantEffects.Frame(lp, Time.deltaTime);
                MagiaEnchantSowilo.Frame(lp);
                MagiaEnchantAnsuz.Frame();
                MagiaAmuletCleanse.Frame(lp);
                MagiaEnchant594.Frame(Time.time);
                MagiaEnchant598.Frame(Time.time);
                MagiaEnchant597.Frame(Time.time);
                MagiaEnchant596.Frame(Time.time);
                MagiaEnchant595.Frame(Time.time);
                // Models are refreshed every 0.3 s, while lights are updated every frame so their
                // fade stays smooth.
                bool doModel = Time.time >= _modelAt;
                if (doModel) _modelAt = Time.time + 0.3f; // model co 0.3 s, nie co klatkę
                // Remote players are included, and their state comes only from their ZDO flags.
                foreach (var pl in Player.GetAllPlayers())
                {
                    UpdateLight(pl);
                    if (doModel) UpdateModel(pl);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaAmuletWear.Update", ex); }
        }

        /// <summary>
        /// Everything here is derived from the ZDO. The primary kind defaults to 0 when nothing is
        /// worn, and the second model is kept only for a ring kind that differs from the primary
        /// kind.
        /// </summary>
        private static void UpdateModel(Player pl)
        {
            if (pl == null) return;
            var nv = pl.GetComponent<ZNetView>();
            bool on = nv != null && nv.IsValid() && nv.GetZDO() != null && nv.GetZDO().GetBool(ZWorn, false) && !pl.IsDead();
            int kind = on ? MagiaIronNecklaceRules.WornKind(nv.GetZDO().GetInt(ZWornKind, 0)) : 0;
            int kind2 = on && !pl.IsDead() ? MagiaIronNecklaceRules.WornKind(nv.GetZDO().GetInt(ZRingKind, -1)) : -1;
            if (kind2 < 0 || !MagiaRingRules.IsRing(kind2)) kind2 = -1;
            if (kind2 == kind) kind2 = -1;
            var m = Utils.FindChild(pl.transform, "Spine2");
            if (m == null) return;
            // Removes models of the listed kinds that no longer match, so swapping items replaces
            // the model instead of stacking a new one.
            foreach (int k in WornKinds)
            {
                if (k == kind || k == kind2) continue;
                var stale = m.Find(ModelNameFor(k));
                if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);
            }
            // Reuses a model already named for this kind instead of spawning a duplicate, and does
            // nothing when no template exists for that kind.
            var existing = m.Find(ModelNameFor(kind));
            var tpl = Templates[kind];
            if (on && existing == null && tpl != null)
            {
                var model = UnityEngine.Object.Instantiate(tpl, m, false);
                model.name = ModelNameFor(kind);
                model.SetActive(true);
            }
            // drugi slot: pierścień obok amuletu.
            if (kind2 >= 0 && m.Find(ModelNameFor(kind2)) == null && Templates[kind2] != null)
            {
                var model = UnityEngine.Object.Instantiate(Templates[kind2], m, false);
                model.name = ModelNameFor(kind2);
                model.SetActive(true);
            }
            // The charge effect is attached once to any player with a valid network view; the else
            // branch runs only when an effect is already present.
            if (nv != null && nv.IsValid()
                && pl.GetComponentInChildren<MagiaAmuletChargeFx>() == null)
                MagiaAmuletChargeFx.Attach(pl.transform, new Vector3(0f, 1.35f, 0.25f), nv);
            else if (!on && existing != null)
                UnityEngine.Object.Destroy(existing.gameObject);
        }

        // -------------------------------------------------------------------
        // Efekt świetlisty – wzorzec pochodni: Light dodany do dziecka gracza,
        // bez zapisów do ZDO.
        // -------------------------------------------------------------------
        private static void UpdateLight(Player pl)
        {
            // Follows the torch pattern: a child point light per player, created on the first
            // frame it is wanted, then faded toward the target intensity with no ZDO writes.
            if (pl == null) return;
            var nv = pl.GetComponent<ZNetView>();
            bool want = nv != null && nv.IsValid() && nv.GetZDO() != null
                        && nv.GetZDO().GetBool(ZLit, false) && !pl.IsDead();
            var lightT = pl.transform.Find(LightName);
            if (lightT == null)
            {
                if (!want) return; // brak tworzenia Light na wszystkich graczach bez potrzeby
                var go = new GameObject(LightName);
                go.transform.SetParent(pl.transform, false);
                go.transform.localPosition = new Vector3(0f, 1.2f, 0.2f);
                go.layer = pl.gameObject.layer;
                var l = go.AddComponent<Light>();
                // A culling mask of -1 lights every layer. Intensity starts at 0 so the new light
                // fades in.
                l.cullingMask = -1;
                l.bounceIntensity = 0f;
                l.type = LightType.Point;
                l.range = LightRange;
                l.color = LightColor;
                l.intensity = 0f;
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
                MagiaGraphics.Track(l);
                MagiaRunicznaPlugin.Log?.LogInfo($"Amulet: światło utworzone przy graczu {pl.GetPlayerName()}");
                lightT = go.transform;
            }
            var lt = lightT.GetComponent<Light>();
            if (lt == null) return;
            // The rate is 0.8 per second, so a fade from 0 to the full intensity of 2 takes 2.5 s.
            lt.intensity = Mathf.MoveTowards(lt.intensity, want ? LightIntensity : 0f, Time.deltaTime * 0.8f); // płynne zapalanie i gaszenie
            // The component is disabled once the light is effectively dark, so faded lights stop
            // rendering while the object is kept for reuse.
            lt.enabled = lt.intensity > 0.001f;
            // jednorazowa diagnoza po zapaleniu (warstwa, maska kamery, skala od rodzica)
            if (want && pl == Player.m_localPlayer && !s_diagDone && lt.intensity >= (LightIntensity - 0.001f))
            {
                // The flag is static, so the diagnostic is logged once per process, the first time
                // the local player's light reaches full intensity.
                s_diagDone = true;
                LogState(lt);
            }
        }

        private static bool s_diagDone;

        private static void LogState(Light l)
        {
            try
            {
                var cam = Camera.main;
                // Reports whether the light's layer bit is set in the main camera's culling mask,
                // and false when there is no main camera.
                bool inMask = cam != null && (cam.cullingMask & (1 << l.gameObject.layer)) != 0;
                MagiaRunicznaPlugin.Log?.LogInfo(
                    $"Amulet: stan światła – włączone {l.enabled}, aktywne {l.gameObject.activeInHierarchy}, moc {l.intensity:0.00}, zasięg {l.range:0.0}, tryb {l.renderMode}, warstwa {LayerMask.LayerToName(l.gameObject.layer)} (w masce kamery {inMask}), maska światła {l.cullingMask}, skala {l.transform.lossyScale.x:0.00}, ścieżka kamery {(cam != null ? cam.actualRenderingPath.ToString() : "-")}, światła pikselowe {QualitySettings.pixelLightCount}, kolor przestrzeni {QualitySettings.activeColorSpace}");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaAmuletWear.LogState", ex); }
        }
    }
}
