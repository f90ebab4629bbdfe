/*
 * Drives worn amulets, pendants and rings for the local player and mirrors their state onto every
 * player's model and light. One persistent object made by Ensure runs Update. Every 0.25 s it
 * resolves which item is worn and keeps one per ring/non-ring group. It then charges and drains
 * the item and any ring beside it, publishes their active effects to static fields, and, as owner,
 * writes the result to the player's ZDO. Each frame it reads those ZDO keys for all players to
 * fade a point light and, every 0.3 s, attach or remove neck models cloned from Templates.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Runs as a single hidden MonoBehaviour; every other member is static, so all shared state
    /// lives in the static fields.
    /// </summary>
    internal class MagiaAmuletWear : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys written by the owning client and read by every client in UpdateModel and
        /// UpdateLight, which keeps remote players' models and lights in sync.
        /// </summary>
        internal const string ZLit = "mr_amulet_swieci";
        internal const string ZWorn = "mr_amulet_noszony";
        private const string ModelName = "MR_AmuletNaPiersi";
        internal const string ZWornKind = "mr_amulet_rodzaj";
        internal const string ZWornCap = "mr_amulet_pojemnosc";
        internal const string ZRingKind = "mr_pierscien_rodzaj";

        /// <summary>
        /// Charge lost per second while an effect runs; at 0.05 one unit of charge lasts 20 s.
        /// </summary>
        internal const float DrainPerSec = 0.05f;
        internal const float LightRange = 14f;
        internal const float LightIntensity = 2f;
        private const string LightName = "MR_AmuletSwiatlo";
        internal static readonly Color LightColor = new Color(1f, 0.78f, 0.5f);
        private static MagiaAmuletWear s_inst;
        /// <summary>
        /// Prototype per worn kind, filled by BuildTemplate and indexed by the kind from
        /// MagiaIronNecklaceRules.WornKind; a null slot means that kind shows no model.
        /// </summary>
        internal static readonly GameObject[] Templates = new GameObject[6];
        /// <summary>
        /// The kinds UpdateModel sweeps when removing models that are no longer worn; kind 2 is not
        /// among them.
        /// </summary>
        internal static readonly int[] WornKinds = { 0, 1, 3, 4, 5 };
        /// <summary>
        /// Time of the next 0.25 s tick; zero until the first tick, which Update uses to give that
        /// first tick a dt of zero.
        /// </summary>
        private float _tickAt;
        /// <summary>
        /// Time of the next 0.3 s model poll in Update.
        /// </summary>
        private float _modelAt;

        internal static GameObject Template { get { return Templates[0]; } }

        /// <summary>
        /// Picks the child name under the neck bone for a kind; UpdateModel finds models by this
        /// exact name. Kinds 3 and 1 have fixed suffixes, ring kinds add MagiaRingRules.ResName,
        /// and any other kind gets the bare name.
        /// </summary>
        internal static string ModelNameFor(int kind)
        {
            switch (kind)
            {
                case 3: return ModelName + "_NaszyjnikZelazo";
                case 1: return ModelName + "_Wisior";
            }
            if (MagiaRingRules.IsRing(kind)) return ModelName + "_" + MagiaRingRules.ResName(kind);
            return ModelName; // amulet (rodzaj 0)
        }

        /// <summary>
        /// Builds one inactive prototype per normalized kind and ignores later calls for the same
        /// kind or a null mesh. It is kept across scene loads. The mesh sits on a child while the
        /// root carries MagiaAmuletWorn, and clones are switched on only when attached.
        /// </summary>
        internal static void BuildTemplate(Mesh mesh, Material[] mats, int kind)
        {
            kind = MagiaIronNecklaceRules.WornKind(kind);
            if (Templates[kind] != null || mesh == null) return;
            GameObject go = new GameObject(ModelNameFor(kind));
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            GameObject sib = new GameObject("AmuletNaPiersi");
            sib.transform.SetParent(go.transform, false);
            sib.AddComponent<MeshFilter>().sharedMesh = mesh;
            sib.AddComponent<MeshRenderer>().sharedMaterials = mats;
            go.AddComponent<MagiaAmuletWorn>().Kind = kind;
            Templates[kind] = go;
        }

        /// <summary>
        /// Absent or any value other than "0" counts as on, so items without custom data start
        /// switched on.
        /// </summary>
        internal const string KeyOn = "mr_amulet_wl"; // custom data: 0 → nieaktywny
        internal static ConfigEntry<KeyCode> ToggleKey;
        /// <summary>
        /// Item seen worn on the previous tick; PutOnNow compares against it to spot a newly put-on
        /// item.
        /// </summary>
        private static ItemDrop.ItemData s_lastWorn;
        /// <summary>
        /// Ring tracked on the previous tick, whether beside an amulet or worn alone; it stops a
        /// ring from being forced back on when it merely moves from the side slot to the primary
        /// slot.
        /// </summary>
        private static ItemDrop.ItemData s_lastRingSeen;

        /// <summary>
        /// A null item, null custom data or a missing key all return true; only the exact string
        /// "0" returns false.
        /// </summary>
        internal static bool IsOn(ItemDrop.ItemData it)
        {
            string v;
            return it?.m_customData == null || !it.m_customData.TryGetValue(KeyOn, out v) || v != "0";
        }

        /// <summary>
        /// Creates the custom data dictionary on first use, so the flag survives on items that had
        /// none.
        /// </summary>
        internal static void SetOn(ItemDrop.ItemData it, bool on)
        {
            if (it == null) return;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData[KeyOn] = on ? "1" : "0";
        }

        /// <summary>
        /// Returns false outside the game or while any text field, menu, console, inventory, store,
        /// chat focus or large map owns input.
        /// </summary>
        private static bool InputFree()
        {
            if (!MagiaHudGate.InGame) return false;
            if (TextInput.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                || InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) return false;
            return true;
        }

        /// <summary>
        /// With KeyCode.None the key is disabled. A press closes an open panel even while other UI
        /// is busy, but opens it only when InputFree allows.
        /// </summary>
        private static void TickToggle(Player lp)
        {
            KeyCode key = ToggleKey != null ? ToggleKey.Value : KeyCode.U;
            if (key == KeyCode.None || !Input.GetKeyDown(key)) return;
            if (MagiaEnchantPanel.IsOpen) { MagiaEnchantPanel.Close(); return; }
            if (!InputFree()) return;
            MagiaEnchantPanel.Open();
        }

        /// <summary>
        /// With a ring beside the amulet both share one state: if either is off both become on, and
        /// if both are on both become off. Without a ring the amulet alone flips. The player gets a
        /// top-left message.
        /// </summary>
        internal static void ToggleWorn(Player lp)
        {
            KeyCode key = ToggleKey != null ? ToggleKey.Value : KeyCode.U;
            ItemDrop.ItemData item = WornAmulet(lp);
            if (item == null) return;
            ItemDrop.ItemData ring = WornRingBeside(lp, item);
            bool on = ring != null ? (!IsOn(item) || !IsOn(ring)) : !IsOn(item);
            SetOn(item, on);
            if (ring != null) SetOn(ring, on); // amulet i pierścień razem
            lp.Message(MessageHud.MessageType.TopLeft, ToggleText(item != null ? MagiaAmulet.RuneOf(item) : -1, on));
            MagiaRunicznaPlugin.Log?.LogInfo("Amulet (0.36.200): " + (on ? "włączony" : "wyłączony")
                + " klawiszem " + key + ", " + RuneLabel(item != null ? MagiaAmulet.RuneOf(item) : -1));
        }

        /// <summary>
        /// Runes 0 to 23 map to MagiaRuneId display names; -1 or any other value falls back to the
        /// no-rune label.
        /// </summary>
        internal static string RuneLabel(int rune) => rune >= 0 && rune < 24
            ? "runa " + MagiaBookAccess.DisplayName((MagiaRuneId)(byte)rune) : "bez runy";

        internal static string ToggleText(int rune, bool on) =>
            "Amulet (" + RuneLabel(rune) + "): " + (on ? "włączony" : "wyłączony");

        /// <summary>
        /// True only when something is worn and it is a different object from before: swapping A
        /// for B gives true, taking A off gives false.
        /// </summary>
        internal static bool PutOnNow(ItemDrop.ItemData before, ItemDrop.ItemData now)
            => now != null && !ReferenceEquals(before, now);

        /// <summary>
        /// Safe to call repeatedly: it binds the toggle key once when the plugin instance exists
        /// and creates the update host only once. The host survives scene loads.
        /// </summary>
        internal static void Ensure()
        {
            if (ToggleKey == null && MagiaRunicznaPlugin.Instance != null)
                ToggleKey = MagiaRunicznaPlugin.Instance.Config.Bind("Amulet",
                    "KlawiszWlaczaniaAmuletuV1", KeyCode.U,
                    "0.40.513: otwiera panel zaklętych przedmiotów (lista założonych zaklętych rzeczy, ładowanie, włączanie / wyłączanie każdej). Działa bez Księgi run. Amulet i pierścień działają same po założeniu. None = bez panelu.");
            if (s_inst != null) return;
            GameObject go = new GameObject("MagiaAmuletWear");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<MagiaAmuletWear>();
        }

        /// <summary>
        /// Clamps at zero: charge 3 with dt 0.25 gives 2.9875, and charge 0.01 with dt 0.25 gives
        /// 0, not a negative value.
        /// </summary>
        internal static float Drain(float charge, float dt) => Mathf.Max(0f, charge - DrainPerSec * dt);

        /// <summary>
        /// Only rune 0 with positive charge lights; any other rune never does.
        /// </summary>
        internal static bool Lit(bool equipped, int rune, float charge)
            => equipped && rune == 0 && charge > 0f;

        internal static ItemDrop.ItemData WornAmuletOf(Player p)
            => p == null ? null : WornAmulet(p);

        internal static bool IsRingItem(ItemDrop.ItemData it)
            => MagiaAmulet.RingKindOf(it) >= 0;

        /// <summary>
        /// Collects equipped items other than keep that pass IsAmulet and sit in the same ring or
        /// non-ring group as keep. Keeping a non-ring amulet therefore returns other non-ring
        /// amulets but no ring. A null keep or list yields an empty list.
        /// </summary>
        internal static System.Collections.Generic.List<ItemDrop.ItemData> OthersToRemove(System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items, ItemDrop.ItemData keep)
        {
            var result = new System.Collections.Generic.List<ItemDrop.ItemData>();
            if (keep == null || items == null) return result;
            foreach (ItemDrop.ItemData it in items)
                if (it != null && !ReferenceEquals(it, keep) && it.m_equipped
                    && MagiaAmulet.IsAmulet(it) && IsRingItem(it) == IsRingItem(keep))
                    result.Add(it);
            return result;
        }

        /// <summary>
        /// Harmony postfix on Humanoid.EquipItem. It acts only when the equip succeeded, the item
        /// is an amulet and the humanoid is the local player, so the newly equipped item wins.
        /// Exceptions are logged so the patch is not lost.
        /// </summary>
        private static void EquipPost(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                if (!__result || item == null || !MagiaAmulet.IsAmulet(item)) return;
                Player p = __instance as Player;
                if (p == null || p != Player.m_localPlayer) return;
                KeepOnly(p, item);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletWear.EquipPost", e); } // postfix: patch zostaje
        }

        /// <summary>
        /// Unequips each item OthersToRemove returns and logs how many were taken off.
        /// </summary>
        private static void KeepOnly(Player p, ItemDrop.ItemData keep)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            var others = OthersToRemove(inv.GetAllItems(), keep);
            foreach (ItemDrop.ItemData it in others) p.UnequipItem(it, true);
            if (others.Count > 0)
                MagiaRunicznaPlugin.Log?.LogInfo("Amulet (0.36.249): zdjęto " + others.Count + " inny noszony amulet/wisior – nosi się tylko jeden");
        }

        /// <summary>
        /// Looks up EquipItem by its exact (ItemData, bool) signature; if it is not found it logs a
        /// warning and patches nothing.
        /// </summary>
        internal static void ApplyOne(HarmonyLib.Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
                if (m == null) { MagiaRunicznaPlugin.Log?.LogWarning("Amulet (0.36.249): brak Humanoid.EquipItem"); return; }
                h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaAmuletWear), "EquipPost"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletWear.ApplyOne", e); }
        }

        /// <summary>
        /// Reports whether this class's EquipPost is among the postfixes on EquipItem.
        /// </summary>
        internal static bool OneHookAttached()
        {
            var m = AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
            HarmonyLib.Patches info = m != null ? Harmony.GetPatchInfo(m) : null;
            if (info == null) return false;
            foreach (Patch p in info.Postfixes)
                if (p.PatchMethod.DeclaringType == typeof(MagiaAmuletWear)
                    && p.PatchMethod.Name == "EquipPost") return true;
            return false;
        }

        /// <summary>
        /// Two passes: an equipped non-ring amulet is preferred, and only if none exists does an
        /// equipped ring become the primary item.
        /// </summary>
        private static ItemDrop.ItemData WornAmulet(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
                if (i != null && i.m_equipped && MagiaAmulet.IsAmulet(i) && !IsRingItem(i)) return i;
            foreach (ItemDrop.ItemData i in inv.GetAllItems()) // wisior/pierścień, gdy nie ma amuletu
                if (i != null && i.m_equipped && IsRingItem(i)) return i;
            return null;
        }

        /// <summary>
        /// Returns null when the primary item is itself a ring, so a lone ring is not handled as
        /// both primary and side item.
        /// </summary>
        private static ItemDrop.ItemData WornRingBeside(Player p, ItemDrop.ItemData primary)
        {
            if (primary == null || IsRingItem(primary)) return null;
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
                if (i != null && i.m_equipped && IsRingItem(i)) return i;
            return null;
        }

        /// <summary>
        /// Order matters: the toggle key is polled every frame; the 0.25 s tick updates charge and
        /// effects and writes the ZDO; then per-frame effect hooks run; lights and models follow
        /// for all players. A failure in the toggle is caught separately so the tick still runs.
        /// </summary>
        private void Update()
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp != null) { try { TickToggle(lp); } catch (Exception e) { MagiaLog.Site("MagiaAmuletWear.TickToggle", e); } }
                if (lp != null && Time.time >= _tickAt)
                {
                    // dt is the time since the previous tick (the stored next time minus 0.25),
                    // capped at 1. A tick at 0.27 s gives 0.27, a 5 s stall gives 1, and the first
                    // tick gives 0, so it neither charges nor drains.
                    float dtTick = _tickAt > 0f ? Mathf.Min(1f, Time.time - (_tickAt - 0.25f)) : 0f;
                    _tickAt = Time.time + 0.25f;
                    ItemDrop.ItemData w = WornAmulet(lp);
                    if (w != null)
                    {
                        // Keeps the item tracked last tick when it is still equipped and in the
                        // same group as the one found now, then unequips the rest, so here the
                        // earlier item wins over one that came by another route.
                        ItemDrop.ItemData prior2 = s_lastWorn != null && s_lastWorn.m_equipped
                            && MagiaAmulet.IsAmulet(s_lastWorn)
                            && IsRingItem(s_lastWorn) == IsRingItem(w) ? s_lastWorn : w;
                        KeepOnly(lp, prior2);
                        w = prior2;
                    }
                    // A newly put-on item is switched on and migrated, except a ring that was
                    // already tracked, which keeps the state the player gave it.
                    if (PutOnNow(s_lastWorn, w) && !ReferenceEquals(s_lastRingSeen, w))
                    { SetOn(w, true); MagiaEnchantLevels.EnsureMigrated(w); }
                    s_lastWorn = w;
                    bool lit = false;
                    bool active = false;
                    bool chargedThisTick = false;
                    if (w != null && dtTick > 0f)
                    {
                        // GeboStep returns how much charge to add at this position for the item's
                        // capacity; any gain also flags chargedThisTick for the ZDO mark.
                        float c = MagiaAmulet.ChargeOf(w);
                        float a = MagiaChargeable.GeboStep(lp.transform.position, c, MagiaAmulet.CapacityOf(w), dtTick);
                        if (a > 0f) { MagiaAmulet.SetCharge(w, c + a); chargedThisTick = true; }
                    }
                    if (dtTick > 0f) { try { MagiaAmuletCharge.HandCarry(lp, dtTick); } catch (Exception e) { MagiaLog.Site("MagiaAmuletWear.HandCarry", e); } }
                    if (w != null)
                    {
                        float charge = MagiaAmulet.ChargeOf(w);
                        int rune = MagiaAmulet.RuneOf(w);
                        MagiaEnchantFxRules.Def ef = MagiaEnchantLevels.DefOf(w);
                        // Items without an enchant definition, or with a legacy one, use
                        // MagiaAmuletPassive.IsActive; others are active when switched on and
                        // charged.
                        bool legacy = ef == null || ef.Legacy;
                        active = legacy ? MagiaAmuletPassive.IsActive(true, IsOn(w), rune, charge)
                            : IsOn(w) && charge > 0f;
                        // Rune 21 spends charge through GeboTransfer instead of Drain; in both
                        // branches activity is then decided by the charge that remains.
                        if (active && rune == 21)
                        {
                            MagiaAmuletPassive.GeboTransfer(lp, w, dtTick);
                            active = MagiaAmulet.ChargeOf(w) > 0f;
                        }
                        else if (active)
                        {
                            MagiaAmulet.SetCharge(w, Drain(charge, dtTick));
                            active = MagiaAmulet.ChargeOf(w) > 0f; // już zero → ten tick bez efektu
                        }
                        // Uses the charge read before draining, which only matters for rune 0,
                        // since active already requires charge left after draining.
                        lit = active && Lit(true, rune, charge);
                        // Legacy items publish their rune through MagiaAmuletPassive.Active, newer
                        // ones their definition id through JewelFx1; the other channel gets -1 or
                        // null.
                        MagiaAmuletPassive.Active = (active && legacy) ? rune : -1;
                        MagiaEnchantLevels.JewelFx1 = active && !legacy ? ef.Id : null;
                        MagiaEnchantLevels.JewelLvl1 = MagiaEnchantLevels.LevelOf(w);
                        MagiaEnchantLevels.AmuletLegacyLvl = active && legacy ? MagiaEnchantLevels.JewelLvl1 : 0;
                    }
                    else
                    {
                        // With nothing worn both amulet channels are cleared so no effect outlives
                        // the item.
                        MagiaAmuletPassive.Active = -1;
                        MagiaEnchantLevels.JewelFx1 = null;
                        MagiaEnchantLevels.AmuletLegacyLvl = 0;
                    }
                    ItemDrop.ItemData ring = WornRingBeside(lp, w);
                    bool ringActive = false;
                    bool ringCharged = false;
                    int ringRune = -1;
                    // A ring seen beside the amulet for the first time is switched on and
                    // migrated, like the primary item above.
                    if (ring != null && !ReferenceEquals(s_lastRingSeen, ring))
                    { SetOn(ring, true); MagiaEnchantLevels.EnsureMigrated(ring); }
                    // Reset every tick, so without a ring RingDef stays null and the ring counts
                    // as legacy below.
                    MagiaAmuletPassive.RingDef = null;
                    // Records the ring as the primary item when no amulet is worn, or as the side
                    // ring otherwise.
                    s_lastRingSeen = w != null && IsRingItem(w) ? w : ring;
                    if (ring != null && dtTick > 0f)
                    {
                        float c = MagiaAmulet.ChargeOf(ring);
                        float a = MagiaChargeable.GeboStep(lp.transform.position, c,
                            MagiaAmulet.CapacityOf(ring), dtTick);
                        if (a > 0f) { MagiaAmulet.SetCharge(ring, c + a); chargedThisTick = true; }
                        float charge = MagiaAmulet.ChargeOf(ring);
                        ringRune = MagiaAmulet.RuneOf(ring);
                        MagiaEnchantFxRules.Def ef = MagiaEnchantLevels.DefOf(ring);
                        bool legacy = ef == null || ef.Legacy;
                        MagiaAmuletPassive.RingDef = ef;
                        ringActive = legacy ? MagiaAmuletPassive.IsActive(true, IsOn(ring), ringRune, charge)
                            : IsOn(ring) && charge > 0f;
                        // Under MagiaEnchantPolicy.On a legacy ring with the same rune the amulet
                        // already runs stays inactive, so one rune is not applied twice.
                        if (MagiaEnchantPolicy.On && legacy && MagiaAmuletPassive.Active == ringRune) ringActive = false;
                        if (ringActive && ringRune == 21)
                        {
                            MagiaAmuletPassive.GeboTransfer(lp, ring, dtTick);
                            ringActive = MagiaAmulet.ChargeOf(ring) > 0f;
                        }
                        else if (ringActive)
                        {
                            MagiaAmulet.SetCharge(ring, Drain(charge, dtTick));
                            ringActive = MagiaAmulet.ChargeOf(ring) > 0f;
                        }
                        ringCharged = ringActive && Lit(true, ringRune, charge);
                    }
                    bool ringLegacy = MagiaAmuletPassive.RingDef == null || MagiaAmuletPassive.RingDef.Legacy;
                    MagiaAmuletPassive.Active2 = ringActive && ringLegacy ? ringRune : -1;
                    MagiaEnchantLevels.JewelFx2 = ringActive && !ringLegacy ? MagiaAmuletPassive.RingDef.Id : null;
                    MagiaEnchantLevels.JewelLvl2 = ring != null ? MagiaEnchantLevels.LevelOf(ring) : 0;
                    MagiaEnchantLevels.RingLegacyLvl = ringActive && ringLegacy ? MagiaEnchantLevels.JewelLvl2 : 0;
                    lit |= ringCharged;
                    // Runs after both slots have published their runes and definitions for this
                    // tick.
                    MagiaAmuletPassive.Tick(lp, dtTick);
                    ZNetView nv = lp.GetComponent<ZNetView>();
                    // Only the owner of the player's ZDO writes it; other clients just read these
                    // keys.
                    if (nv != null && nv.IsValid() && nv.IsOwner())
                    {
                        ZDO z = nv.GetZDO();
                        bool wornNow = w != null;
                        if (wornNow)
                        {
                            // Charge, capacity and kind are written only while something is worn,
                            // so the last values remain after taking it off.
                            z.Set("mr_amulet_ladunek", MagiaAmulet.ChargeOf(w));
                            z.Set(ZWornCap, MagiaAmulet.CapacityOf(w));
                            // Compare-before-set keeps unchanged values from being set again every
                            // tick.
                            if (z.GetInt(ZWornKind, 0) != MagiaAmulet.KindOf(w))
                                z.Set(ZWornKind, MagiaAmulet.KindOf(w));
                        }
                        if (chargedThisTick) MagiaAmuletCharge.Mark(z);
                        MagiaAmuletCharge.WriteCarry(lp, z);
                        // -1 marks that no ring is beside the amulet; UpdateModel treats it as no
                        // ring model.
                        int ringKindNow = ring != null ? MagiaAmulet.KindOf(ring) : -1;
                        if (z.GetInt(ZRingKind, -1) != ringKindNow)
                            z.Set(ZRingKind, ringKindNow);
                        // Rune 12 in either slot sets the flag stored under mr_amulet_ansuz.
                        bool ansuzNow = active && MagiaAmuletPassive.Active == 12
                            || ringActive && MagiaAmuletPassive.Active2 == 12;
                        // Captured before the ring is merged in, so the travel write below sees
                        // the amulet slot alone.
                        bool travelAct = active;
                        active |= ringActive;
                        if (z.GetBool("mr_amulet_aktywny", false) != active)
                            z.Set("mr_amulet_aktywny", active);
                        if (z.GetBool("mr_amulet_ansuz", false) != ansuzNow)
                            z.Set("mr_amulet_ansuz", ansuzNow);
                        // True when either active slot's effect list from AmuletFx contains
                        // BuildRepair.
                        bool ingwazSails = (active && Array.IndexOf(MagiaAmuletPassive.AmuletFx(
                            MagiaAmuletPassive.Active), MagiaAmuletPassive.Fx.BuildRepair) >= 0)
                            || (ringActive && Array.IndexOf(MagiaAmuletPassive.AmuletFx(
                            MagiaAmuletPassive.Active2), MagiaAmuletPassive.Fx.BuildRepair) >= 0);
                        if (z.GetBool("mr_amulet_ingwaz", false) != ingwazSails)
                            z.Set("mr_amulet_ingwaz", ingwazSails);
                        MagiaAmuletTravel.Write(z, travelAct ? MagiaAmuletPassive.Active : -1,
                            ringActive ? MagiaAmuletPassive.Active2 : -1);
                        // ZLit and ZWorn are written together and logged only when either of them
                        // changes.
                        if (z.GetBool(ZLit, false) != lit || z.GetBool(ZWorn, false) != wornNow)
                        {
                            z.Set(ZLit, lit);
                            z.Set(ZWorn, wornNow);
                            MagiaRunicznaPlugin.Log?.LogInfo("Amulet: założony=" + wornNow + ", świeci=" + lit + (w != null
                                ? ", ładunek " + MagiaAmulet.ChargeOf(w).ToString("0.0") + ", " + RuneLabel(MagiaAmulet.RuneOf(w))
                                + ", włączony=" + IsOn(w) + ", działa=" + active : ""));
                        }
                    }
                }
                // These hooks run every frame, also between ticks and with a null local player,
                // and get their own time inputs.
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
                bool poll = Time.time >= _modelAt;
                if (poll) _modelAt = Time.time + 0.3f;
                // Covers all players, so remote players' lights and models follow what their
                // owners wrote to their ZDOs.
                foreach (Player p in Player.GetAllPlayers())
                {
                    UpdateLight(p);
                    if (poll) UpdateModel(p); // model co 0,3 s
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletWear.Update", e); }
        }

        /// <summary>
        /// Reads the worn kind and ring kind from the ZDO. A dead player counts as not worn. A ring
        /// kind that is negative, not a ring, or the same as the main kind is dropped.
        /// </summary>
        private static void UpdateModel(Player pl)
        {
            if (pl == null) return;
            ZNetView nv = pl.GetComponent<ZNetView>();
            bool worn = nv != null && nv.IsValid() && nv.GetZDO() != null
                && nv.GetZDO().GetBool(ZWorn, false) && !pl.IsDead();
            // When nothing is worn kind stays 0, so the sweep below leaves the kind-0 model for
            // the final branch.
            int kind = worn ? MagiaIronNecklaceRules.WornKind(nv.GetZDO().GetInt(ZWornKind, 0)) : 0;
            int ringKind = worn && !pl.IsDead() ? MagiaIronNecklaceRules.WornKind(nv.GetZDO().GetInt(ZRingKind, -1)) : -1;
            if (ringKind < 0 || !MagiaRingRules.IsRing(ringKind) || ringKind == kind) ringKind = -1;
            // Models hang under the Spine2 bone; players without it are skipped entirely.
            Transform neck = Utils.FindChild(pl.transform, "Spine2");
            if (neck == null) return;
            foreach (int k in WornKinds) // zdejmij, co nie jest noszone
                if (k != kind && k != ringKind)
                {
                    Transform stale = neck.Find(ModelNameFor(k));
                    if (stale != null) Destroy(stale.gameObject);
                }
            Transform existing = neck.Find(ModelNameFor(kind));
            GameObject tpl = Templates[kind];
            if (worn && existing == null && tpl != null)
            {
                GameObject clone = Instantiate(tpl, neck, false);
                clone.name = ModelNameFor(kind); // bez (Clone) – Find działa przy następnym sprawdzeniu
                clone.SetActive(true);
            }
            // The ring model is added separately, under its own name, beside the main model.
            if (ringKind >= 0 && neck.Find(ModelNameFor(ringKind)) == null && Templates[ringKind] != null)
            {
                GameObject clone = Instantiate(Templates[ringKind], neck, false);
                clone.name = ModelNameFor(ringKind);
                clone.SetActive(true);
            }
            // Attaches the charge effect once per player with a valid view, at a fixed offset from
            // the player root.
            if (nv != null && nv.IsValid() && pl.GetComponentInChildren<MagiaAmuletChargeFx>() == null)
                MagiaAmuletChargeFx.Attach(pl.transform, new Vector3(0f, 1.35f, 0.25f), nv);
            else if (!worn && existing != null)
                Destroy(existing.gameObject);
        }

        /// <summary>
        /// Creates the light only once shining is first needed, starting at intensity 0. It then
        /// fades toward 2 or 0 at 0.8 per second, so a full fade takes 2.5 s, and is disabled below
        /// 0.001.
        /// </summary>
        private static void UpdateLight(Player pl)
        {
            if (pl == null) return;
            ZNetView nv = pl.GetComponent<ZNetView>();
            bool shine = nv != null && nv.IsValid() && nv.GetZDO() != null
                && nv.GetZDO().GetBool(ZLit, false) && !pl.IsDead();
            Transform lt = pl.transform.Find(LightName);
            if (lt == null)
            {
                if (!shine) return;
                GameObject lgo = new GameObject(LightName);
                lgo.transform.SetParent(pl.transform, false);
                lgo.transform.localPosition = new Vector3(0f, 1.2f, 0.2f);
                lgo.layer = pl.gameObject.layer;
                var ll = lgo.AddComponent<Light>();
                ll.cullingMask = -1; ll.bounceIntensity = 0f;
                ll.type = LightType.Point; ll.range = LightRange;
                ll.color = LightColor; ll.intensity = 0; ll.shadows = LightShadows.None;
                ll.renderMode = LightRenderMode.ForcePixel;
                MagiaGraphics.Track(ll);
                MagiaRunicznaPlugin.Log?.LogInfo("Amulet: światło utworzone przy graczu " + pl.GetPlayerName());
                lt = lgo.transform;
            }
            Light light = lt.GetComponent<Light>();
            if (light == null) return;
            light.intensity = Mathf.MoveTowards(light.intensity, shine ? LightIntensity : 0f, Time.deltaTime * 0.8f);
            light.enabled = light.intensity > 0.001f;
            // Only the local player's light counts, and only after it reaches full intensity;
            // s_diagDone stays set for the rest of the session.
            if (shine && pl == Player.m_localPlayer && !s_diagDone && light.intensity >= LightIntensity - 0.001f)
            { s_diagDone = true; LogState(light); } // jednorazowo po pełnym rozjaśnieniu
        }

        private static bool s_diagDone;

        /// <summary>
        /// Logs settings that decide whether the light renders, including whether the main camera's
        /// culling mask includes the light's layer bit.
        /// </summary>
        private static void LogState(Light l)
        {
            try
            {
                Camera cam = Camera.main;
                bool inMask = cam != null && (cam.cullingMask & (1 << l.gameObject.layer)) != 0;
                MagiaRunicznaPlugin.Log?.LogInfo("Amulet: stan światła – włączone " + l.enabled
                    + ", aktywne " + l.gameObject.activeInHierarchy
                    + ", moc " + l.intensity.ToString("0.00") + ", zasięg " + l.range.ToString("0.0")
                    + ", tryb " + l.renderMode + ", warstwa " + LayerMask.LayerToName(l.gameObject.layer)
                    + " (w masce kamery " + inMask + "), maska światła " + l.cullingMask
                    + ", skala " + l.transform.lossyScale.x.ToString("0.00")
                    + ", ścieżka kamery " + (cam != null ? cam.actualRenderingPath.ToString() : "-")
                    + ", światła pikselowe " + QualitySettings.pixelLightCount
                    + ", kolor przestrzeni " + QualitySettings.activeColorSpace);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletWear.LogState", e); }
        }

        internal static bool WearKeysOn => false;

        /// <summary>
        /// Same scan as the first pass of WornAmulet, without the fallback to a ring.
        /// </summary>
        internal static ItemDrop.ItemData WornNonRing(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
                if (i != null && i.m_equipped && MagiaAmulet.IsAmulet(i) && !IsRingItem(i)) return i;
            return null;
        }

        /// <summary>
        /// Returns the first equipped ring whatever else is worn, unlike WornRingBeside, which
        /// returns null when the primary item is a ring.
        /// </summary>
        internal static ItemDrop.ItemData WornRingAny(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
                if (i != null && i.m_equipped && IsRingItem(i)) return i;
            return null;
        }
    }

}
