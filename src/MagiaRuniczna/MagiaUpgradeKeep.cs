/*
 * Keeps enchantment and amulet entries in m_customData when an item is upgraded. Harmony wraps
 * InventoryGui.DoCrafting with Begin as the prefix and End as the finalizer, and adds Added as a
 * postfix on the ten-argument Inventory.AddItem. Begin copies the listed keys from the item being
 * upgraded into a Pending record held in a thread-static slot. Added writes them onto a new single
 * item that appears in the same inventory at the same grid position with the same prefab name,
 * once the source item is gone. End pops the record so that nested calls get back the outer one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zaklęty przedmiot nie traci danych przy ulepszeniu: przed DoCrafting zapamiętuje się klucze
    /// zaklęcia i amuletu z m_customData ulepszanego przedmiotu, a po dodaniu nowego egzemplarza
    /// w tym samym miejscu ekwipunku kopiuje się je na niego - tylko raz na jedno ulepszenie.
    /// </summary>
    internal static class MagiaUpgradeKeep
    {
        /// <summary>
        /// Read by reflection in Begin; if the field is not found, Apply patches nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_upgrade =
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");

        // Klucze m_customData przenoszone na ulepszony egzemplarz:
        private static readonly string[] Keys =
        {
            "MR_Ench_Rune", "MR_Ench_Charge", "MR_Ench_Ver", "MR_Ench_Name",
            "mr_amulet_runa", "mr_amulet_eitr", "mr_amulet_nazwa", "mr_amulet_wl",
            "MR_Ench_Efekt", "MR_Ench_Poziom", "MR_Ench_Esencja", "MR_Ench_Wl",
            "mr_amulet_efekt", "mr_amulet_poziom", "mr_amulet_esencja"
        };

        /// <summary>
        /// Plain ordinal equality over the fifteen keys, so "mr_amulet_runa" and "MR_Amulet_Runa"
        /// are different keys.
        /// </summary>
        internal static bool Keeps(string key) => System.Linq.Enumerable.Contains(Keys, key);

        /// <summary>Stan jednego wywołania DoCrafting; Previous przywraca poprzedni stan przy zagnieżdżeniu.</summary>
        internal sealed class Pending
        {
            /// <summary>
            /// The item being upgraded; it stays null when Begin rejects the item, and that makes
            /// Added do nothing.
            /// </summary>
            internal ItemDrop.ItemData Source;
            internal Inventory Inventory;
            /// <summary>
            /// Holds only those Keys that are present on the source; keys missing from it are not
            /// removed from the new item.
            /// </summary>
            internal Dictionary<string, string> Data;
            /// <summary>
            /// Set after the first copy, so later AddItem calls in the same DoCrafting do not get
            /// the data.
            /// </summary>
            internal bool Used;
            internal Pending Previous;
        }

        /// <summary>
        /// Thread-static, so a DoCrafting running on another thread never sees this thread's
        /// record.
        /// </summary>
        [ThreadStatic] private static Pending s_pending;

        /// <summary>Czy łatki ulepszania zostały założone.</summary>
        internal static bool HooksReady { get; private set; }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                var craft = AccessTools.Method(typeof(InventoryGui), "DoCrafting",
                    new[] { typeof(Player) });
                var add = AccessTools.Method(typeof(Inventory), "AddItem",
                    new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long),
                        typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) });
                if (craft == null || add == null || s_upgrade == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Zaklinanie: nie znaleziono drogi ulepszania przedmiotów; ochrona danych nieaktywna.");
                    return;
                }
                // A finalizer rather than a postfix, so End pops the record even when DoCrafting
                // throws; End returns the exception unchanged, so it still propagates.
                harmony.Patch(craft, prefix: new HarmonyMethod(typeof(MagiaUpgradeKeep), nameof(Begin)),
                    finalizer: new HarmonyMethod(typeof(MagiaUpgradeKeep), nameof(End)));
                harmony.Patch(add, postfix: new HarmonyMethod(typeof(MagiaUpgradeKeep), nameof(Added)));
                HooksReady = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaUpgradeKeep.Apply", e); }
        }

        // Tylko pojedynczy (stos 1) zaklęty przedmiot albo amulet z runą, obecny w ekwipunku gracza.
        internal static void Begin(InventoryGui __instance, Player player, out Pending __state)
        {
            // Pushed before any checks, so End's pop always pairs with this push, even for
            // rejected items.
            __state = new Pending { Previous = s_pending };
            s_pending = __state;
            try
            {
                var upgrade = s_upgrade.GetValue(__instance) as ItemDrop.ItemData;
                var inv = player != null ? player.GetInventory() : null;
                // Rejects stacked items, items not in the player's inventory, items without a
                // prefab, and items that are neither enchanted nor an amulet with a rune index of
                // 0 or more.
                if (upgrade == null || inv == null || !inv.ContainsItem(upgrade) || upgrade.m_stack != 1
                    || upgrade.m_dropPrefab == null
                    || (!MagiaEnchant.Has(upgrade) && !(MagiaAmulet.IsAmulet(upgrade) && MagiaAmulet.RuneOf(upgrade) >= 0)))
                    return;
                __state.Source = upgrade;
                __state.Inventory = inv;
                __state.Data = new Dictionary<string, string>();
                if (upgrade.m_customData != null)
                    foreach (var k in Keys)
                        if (upgrade.m_customData.TryGetValue(k, out var v)) __state.Data[k] = v;
            }
            catch (Exception e) { MagiaLog.Site("MagiaUpgradeKeep.Begin", e); }
        }

        internal static void Added(Inventory __instance, ItemDrop.ItemData __result)
        {
            try
            {
                var pending = s_pending;
                var upgrade = pending?.Source;
                // The source must already be gone from the inventory, and the result must be a
                // different single item with the same prefab name and the same grid x and y.
                // Example: a sword upgraded at (3,1) is replaced by a new sword added at (3,1),
                // which matches; an item added at (4,1) does not.
                if (pending == null || pending.Used || upgrade == null || pending.Data == null || __instance != pending.Inventory || __instance.ContainsItem(upgrade)
                    || __result == null || upgrade == __result || __result.m_stack != 1 || !__instance.ContainsItem(__result)
                    || __result.m_dropPrefab == null || upgrade.m_dropPrefab.name != __result.m_dropPrefab.name
                    || upgrade.m_gridPos.x != __result.m_gridPos.x
                    || upgrade.m_gridPos.y != __result.m_gridPos.y) return;
                // Values taken from the snapshot overwrite any entries the new item already has
                // under the same keys.
                if (__result.m_customData == null) __result.m_customData = new Dictionary<string, string>();
                foreach (var kv in pending.Data) __result.m_customData[kv.Key] = kv.Value;
                pending.Used = true; // jedno przeniesienie na jedno ulepszenie
            }
            catch (Exception e) { MagiaLog.Site("MagiaUpgradeKeep.Added", e); }
        }

        /// <summary>
        /// Restores the outer record; if __state is null, the slot becomes null.
        /// </summary>
        internal static Exception End(Exception __exception, Pending __state) { s_pending = __state?.Previous; return __exception; }
    }
}
