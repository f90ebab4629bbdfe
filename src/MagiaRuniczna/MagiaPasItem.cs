/*
 * Defines the Pas item and answers whether a player carries or wears it. Recipe and Build fall
 * back to costs of 10/2/10 when Bind has not run. Register adds translations and defers Build to
 * Jotunn's vanilla-prefabs event, where the BeltStrength clone has its SharedData rewritten by
 * ApplyShared and is added through ItemManager. IsPas identifies the item, and HasInInventory,
 * IsEquipped and IsPasInUtilitySlot build on it. TickEquippedVisual re-applies ApplyShared to each
 * Pas, reconciles every m_equipped flag with the real utility slot through MagiaPasItemRules, and
 * sets a one-time per-character marker in m_customData.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
namespace MagiaRuniczna
{
    // Pas Runiczny (0.40.663): custom Utility-slot item. Built as a CLONE of the base-game
    // "BeltStrength" template (the vanilla Utility belt), deferred to Jotunn OnVanillaPrefabsAvailable
    // (item clone needs vanilla prefabs loaded). Changes only the SharedData: name/desc ($item_magia_pas),
    // icon; m_itemType=Utility and WITHOUT the vanilla Megingjord SE.
    internal static class MagiaPasItem
    {
        /// <summary>
        /// Set only after Build has added the item; Register returns at once after that, but a
        /// failed Build leaves it false.
        /// </summary>
        internal static bool Registered;
        private static CustomItem s_item;
        private static ConfigEntry<int> s_leather;
        private static ConfigEntry<int> s_iron;
        // 0.40.679: Esencja (kryształ z Przetwornika runicznego), nie eitr
        private static ConfigEntry<int> s_ess;

        // Recipe costs (admin-only config entries).
        internal static void Bind(ConfigFile cfg)
        {
            // All three recipe costs are admin-only and limited to 0..999.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            s_leather = cfg.Bind("12 - Pas runiczny", "PasKosztSkoraV1", 10,
                new ConfigDescription("0.40.679: ile skrawków skóry (LeatherScraps) kosztuje Pas runiczny w Kręgu.",
                    new AcceptableValueRange<int>(0, 999), admin));
            s_iron = cfg.Bind("12 - Pas runiczny", "PasKosztZelazoV1", 2,
                new ConfigDescription("0.40.679: ile żelaza (Iron) kosztuje Pas runiczny w Kręgu.",
                    new AcceptableValueRange<int>(0, 999), admin));
            s_ess = cfg.Bind("12 - Pas runiczny", "PasKosztEsencjiV1", 10,
                new ConfigDescription("0.40.679: ile Esencji (kryształ MagiaRuniczna_Esencja z Przetwornika) kosztuje Pas runiczny w Kręgu. Nie eitr.",
                    new AcceptableValueRange<int>(0, 999), admin));
        }

        internal static List<KeyValuePair<string, int>> Recipe()
        {
            // These fallbacks equal the Bind defaults, so Recipe gives a full recipe even before
            // Bind runs.
            return MagiaPasItemRules.Recipe(
                s_leather != null ? s_leather.Value : 10,
                s_iron != null ? s_iron.Value : 2,
                s_ess != null ? s_ess.Value : 10);
        }

        internal static void Register()
        {
            if (Registered) return;
            try
            {
                var lc = LocalizationManager.Instance.GetLocalization();
                // Keys are stored without the leading $ of the item tokens. A failure here is
                // logged and does not stop the deferred build below.
                lc.AddTranslation("Polish", new Dictionary<string, string>
                {
                    { "$item_magia_pas".TrimStart('$'), "Pas runiczny" },
                    { "$item_magia_pas_desc".TrimStart('$'), "Załóż w slocie pasa (Utility), aby korzystać z Pasa runicznego (panel U i efekty). Bez bonusów Megingjorda." },
                });
                lc.AddTranslation("English", new Dictionary<string, string>
                {
                    { "$item_magia_pas".TrimStart('$'), "Runic Belt" },
                    { "$item_magia_pas_desc".TrimStart('$'), "Equip in the belt (Utility) slot to use the Runic Belt (U panel and effects). No Megingjord carry bonus." },
                });
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.Loc", ex); }
            try
            {
                // Unsubscribing first stops repeated Register calls from attaching the handler
                // more than once.
                PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.Defer", ex); }
        }

        private static void OnVanilla()
        {
            // The handler unhooks itself before building, so one subscription runs Build once.
            // Build exceptions are logged rather than thrown back into the event.
            try { PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla; } catch (Exception ex) { MagiaLog.Site("MagiaPasItem.Unhook", ex); }
            try { Build(); } catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogError("Pas runiczny: " + ex); }
        }

        private static void Build()
        {
            var cfg = new ItemConfig();
            cfg.Name = "$item_magia_pas";
            cfg.Description = "$item_magia_pas_desc";
            cfg.Weight = 1f;
            cfg.StackSize = 1;
            // Clones the BeltStrength prefab under the prefab name MagiaPas with the config's
            // name, description, weight and stack size.
            s_item = new CustomItem("MagiaPas", "BeltStrength", cfg);
            // clone source is the vanilla Utility belt: its shared data carries the Megingjord SE --
            // strip that and convert to pure Utility.
            if (s_item.ItemPrefab == null || s_item.ItemDrop == null)
            {
                // With no template the item is not added and Registered stays false.
                MagiaRunicznaPlugin.Log?.LogError("Pas runiczny: brak prefabu bazowego BeltStrength");
                return;
            }
            ApplyShared(s_item.ItemDrop.m_itemData.m_shared);
            // dedicated icon
            try
            {
                // Prefers the 128 px icon and falls back to the 64 px one. If neither loads, the
                // icon cloned from the template stays.
                var spr = MagiaRuneStation.LoadSprite("MagiaRuniczna.Pas.belt_item_icon_128.png") ?? MagiaRuneStation.LoadSprite("MagiaRuniczna.Pas.belt_item_icon_64.png");
                if (spr != null) s_item.ItemDrop.m_itemData.m_shared.m_icons = new UnityEngine.Sprite[] { spr };
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.Icon", ex); }
            ItemManager.Instance.AddItem(s_item);
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Pas runiczny: dodany (klon BeltStrength, Utility, bez SE Megingjorda, przepis Krąg: skóra " + (s_leather != null ? s_leather.Value : 10) + " + żelazo " + (s_iron != null ? s_iron.Value : 2) + " + Esencja " + (s_ess != null ? s_ess.Value : 10) + ").");
        }

        // Strip the vanilla Megingjord/BeltStrength identity from the cloned SharedData.
        internal static void ApplyShared(ItemDrop.ItemData.SharedData shared)
        {
            // Clears the equip status effect and the set data, then forces Utility type, stack and
            // quality 1, no durability, teleportable and no equip delay. Every field gets a fixed
            // value, so re-applying it each tick gives the same result.
            if (shared == null) return;
            shared.m_name = "$item_magia_pas";
            shared.m_description = "$item_magia_pas_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_movementModifier = 0f;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            shared.m_equipDuration = 0f;
        }

        // Name token first, then prefab name fallback.
        internal static bool IsPas(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            string n = it.m_shared.m_name;
            // Matches the token or either translated name first. It then asks
            // MagiaPasItemRules.IsPasPrefab about the drop prefab's name and about the name
            // without its $.
            if (n == "$item_magia_pas" || n == "Pas runiczny" || n == "Runic Belt") return true;
            try
            {
                GameObject prefab = it.m_dropPrefab != null ? it.m_dropPrefab : null;
                if (prefab != null && MagiaPasItemRules.IsPasPrefab(prefab.name)) return true;
                if (!string.IsNullOrEmpty(n) && MagiaPasItemRules.IsPasPrefab(n.TrimStart('$'))) return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.IsPas", ex); }
            return false;
        }

        internal static bool HasInInventory(Player p)
        {
            try
            {
                var inv = p != null ? p.GetInventory() : null;
                if (inv == null) return false;
                var all = inv.GetAllItems();
                // Counts any Pas in the inventory, equipped or not.
                foreach (var it in all) if (IsPas(it)) return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.Has", ex); }
            return false;
        }

        // a Pas in the inventory carrying the equipped flag
        internal static bool IsEquipped(Player p)
        {
            try
            {
                var inv = p != null ? p.GetInventory() : null;
                if (inv == null) return false;
                var all = inv.GetAllItems();
                foreach (var it in all)
                {
                    // Relies on the item's m_equipped flag, checked through MagiaPasItemRules,
                    // rather than the utility slot. TickEquippedVisual keeps that flag in line
                    // with the slot.
                    if (IsPas(it) && MagiaPasItemRules.IsEquippedFlag(true, it.m_equipped)) return true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.IsEq", ex); }
            return false;
        }

        // Local player's result, cached once per frame.
        internal static bool IsEquippedLocal()
        {
            try
            {
                // Calls in the same frame reuse the cached answer. TickEquippedVisual sets
                // s_eqFrame to int.MinValue after editing flags, so the next call recomputes.
                int fr = Time.frameCount;
                if (fr == s_eqFrame) return s_eqCached;
                s_eqFrame = fr;
                s_eqCached = IsEquipped(Player.m_localPlayer);
                return s_eqCached;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.IsEqLocal", ex); return false; }
        }

        internal static bool Give(Player p)
        {
            try
            {
                if (p == null || ObjectDB.instance == null) return false;
                var prefab = ObjectDB.instance.GetItemPrefab("MagiaPas");
                if (prefab == null) return false;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) return false;
                // Works on a clone of the prefab's item data, set to stack 1 and unequipped with
                // its shared data re-applied, before MagiaWardStone.GiveOrDrop hands it to the
                // player.
                var data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = 1;
                data.m_equipped = false;
                ApplyShared(data.m_shared);
                return MagiaWardStone.GiveOrDrop(p, prefab, data);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.Give", ex); return false; }
        }

        // Message shown when the Pas must be equipped.
        internal static string NeedMessage()
        {
            return MagiaLang.En ? "Equip the Runic Belt (belt slot)" : "Załóż Pas runiczny (slot pasa)";
        }

        internal static UnityEngine.Sprite CraftIcon()
        {
            try
            {
                return MagiaRuneStation.LoadSprite("MagiaRuniczna.Pas.belt_item_icon_64.png") ?? MagiaRuneStation.LoadSprite("MagiaRuniczna.Pas.belt_item_icon_128.png");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.CraftIcon", ex); return null; }
        }

        // Normalizes the Pas items' shared data and reconciles their equipped flag with the real
        // utility slot; the one-time migration marker is stored per character in m_customData.
        private static long s_fakeEqPid = long.MinValue;
        private static bool s_fakeEqMigrated;

        internal static void TickEquippedVisual(Player p)
        {
            try
            {
                var inv = p != null ? p.GetInventory() : null;
                if (inv == null) return;
                // load the marker before reconciling
                EnsureFakeEqMarkerLoaded(p);
                var all = inv.GetAllItems();
                if (all == null) return;
                int found = 0;
                int equippedFlags = 0;
                var pasList = new List<ItemDrop.ItemData>(8);
                // Every Pas has its shared data re-applied and is collected here, whether or not
                // it is worn.
                foreach (var it in all)
                {
                    if (IsPas(it))
                    {
                        found++;
                        ApplyShared(it.m_shared);
                        pasList.Add(it);
                    }
                }
                if (pasList.Count > 0)
                {
                    // Parallel arrays, one entry per Pas. isPas is always true here, wasEq starts
                    // as the current flag, and reallyEq records whether the item sits in a utility
                    // slot.
                    int n = pasList.Count;
                    var isPas = new bool[n];
                    var wasEq = new bool[n];
                    var reallyEq = new bool[n];
                    int k;
                    bool justMigrated;
                    for (k = 0; k < n; k++)
                    {
                        var it = pasList[k];
                        isPas[k] = true;
                        wasEq[k] = it.m_equipped;
                        reallyEq[k] = IsPasInUtilitySlot(p, it);
                    }
                    // The reconcile gets the migration state and returns a count that is logged as
                    // cleared flags. justMigrated reports whether this call performed the one-time
                    // migration.
                    int cleared = MagiaPasItemRules.ApplyEquipReconcile(
                        isPas, wasEq, reallyEq, s_fakeEqMigrated, out justMigrated);
                    for (k = 0; k < n; k++)
                    {
                        // wasEq is read back after the reconcile and written to each item as its
                        // new equipped flag.
                        pasList[k].m_equipped = wasEq[k];
                        if (wasEq[k])
                        {
                            equippedFlags++;
                        }
                    }
                    // Drops the per-frame IsEquippedLocal cache so the edited flags are seen
                    // within the same frame.
                    s_eqFrame = int.MinValue; // after edits
                    if (justMigrated)
                    {
                        // Sets both the static flag and the character's marker;
                        // EnsureFakeEqMarkerLoaded reads that marker back whenever the player id
                        // changes.
                        s_fakeEqMigrated = true;
                        try
                        {
                            if (p.m_customData != null)
                            {
                                p.m_customData["MR_PasFakeEq697"] = "1";
                            }
                        }
                        catch (Exception ex) { MagiaLog.Site("MagiaPasItem.FakeEqMark", ex); }
                        if (cleared > 0)
                        {
                            MagiaRunicznaPlugin.Log?.LogInfo("[697-pas] migrate: cleared fake equipped on " + cleared + " MagiaPas (utility slot left intact); marker MR_PasFakeEq697");
                        }
                        else
                        {
                            MagiaRunicznaPlugin.Log?.LogInfo("[697-pas] migrate marker set (MR_PasFakeEq697), no fakes");
                        }
                    }
                }
                // The detection summary is logged only on the first call that reaches this point.
                if (!s_loggedPasDetect)
                {
                    s_loggedPasDetect = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("[697-pas] detect found=" + found + " equipped=" + equippedFlags + " migrated=" + s_fakeEqMigrated + " token=$item_magia_pas type=Utility");
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.TickEq", ex); }
        }

        private static void EnsureFakeEqMarkerLoaded(Player p)
        {
            try
            {
                // The marker is re-read only when the player id changes, and a null player counts
                // as id 0.
                long pid = p != null ? p.GetPlayerID() : 0L;
                if (pid == s_fakeEqPid)
                {
                    return;
                }
                s_fakeEqPid = pid;
                // The flag is reset before reading, so a character without the marker starts as
                // not migrated.
                s_fakeEqMigrated = false;
                string mark;
                if (p != null && p.m_customData != null && p.m_customData.TryGetValue("MR_PasFakeEq697", out mark) && mark == "1")
                {
                    s_fakeEqMigrated = true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.FakeEqLoad", ex); }
        }

        /// <summary>
        /// Per-frame cache of IsEquippedLocal: the frame it was computed in and its result.
        /// </summary>
        private static bool s_loggedPasDetect;
        private static int s_eqFrame = int.MinValue;
        private static bool s_eqCached;

        /// <summary>
        /// Reflection lookups, resolved on first use and then reused.
        /// </summary>
        private static FieldInfo s_utilF;

        private static FieldInfo[] s_esFields;

        // 0.41.351: true only when THIS exact item instance is in the typed Utility slot (m_utilityItem),
        // reported by Humanoid.IsItemEquiped, or held by another mod's utility slot field.
        internal static bool IsPasInUtilitySlot(Player p, ItemDrop.ItemData it)
        {
            if (p == null || it == null) return false;
            if (!IsPas(it)) return false;
            try
            {
                Humanoid h = p;
                if (h != null)
                {
                    // The Humanoid.m_utilityItem field is looked up once and compared by reference
                    // with this exact item instance.
                    FieldInfo f = s_utilF ?? (s_utilF = AccessTools.Field(typeof(Humanoid), "m_utilityItem"));
                    if (f != null && f.GetValue(h) as ItemDrop.ItemData == it)
                        return true;
                    // Next comes the game's own equip check, then other utility-slot fields
                    // through ExtraSlotsHoldsPas.
                    if (h.IsItemEquiped(it))
                        return true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.UtilHumanoid", ex); }
            // 0.42.545: other mods' utility slot fields count too.
            try
            {
                if (ExtraSlotsHoldsPas(p, it))
                    return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasItem.UtilExtra", ex); }
            return false;
        }

        private static bool ExtraSlotsHoldsPas(Player p, ItemDrop.ItemData it)
        {
            // The field list is built once from the runtime type of the first player seen, then
            // reused. Names that don't exist on that type are skipped.
            if (s_esFields == null)
            {
                var list = new List<FieldInfo>();
                foreach (var name in new string[]
                {
                    "m_utilityItems",
                    "m_extraUtility",
                    "m_equippedUtility",
                })
                {
                    FieldInfo f = p.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null)
                        list.Add(f);
                }
                s_esFields = list.ToArray();
            }
            foreach (var f in s_esFields)
            {
                // Null or non-enumerable field values are skipped, and each element is compared by
                // reference with the item.
                var seq = f.GetValue(p) as System.Collections.IEnumerable;
                if (seq == null)
                    continue;
                foreach (object o in seq)
                {
                    if (o == it)
                        return true;
                    var data = o as ItemDrop.ItemData;
                    if (data != null && data == it)
                        return true;
                }
            }
            return false;
        }
    }
}
