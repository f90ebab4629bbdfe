/*
 * Removes data left by the old enchanting system from items as the game touches them. Harmony
 * hooks sweep the local player's inventory when it loads, strip an item just before it is
 * equipped, and sweep a chest when the local player opens it as its network owner. StripItem skips
 * special items, sends books to their own stripper, and applies MagiaOldEnchantStripRules. It then
 * pays any kept charge back into the belt's essence. ItemsStripped and ChargeRefundedTotal are
 * static counters shared by all the hooks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaOldEnchantStrip
    {
        internal const bool Retired = true;
        internal const string BlockMsg = MagiaOldEnchantStripRules.BlockMsg;
        /// <summary>
        /// Counts items stripped since start-up; nothing in this class resets it.
        /// </summary>
        internal static int ItemsStripped;
        /// <summary>Suma ładunku zwróconego na Pas ze zdjętych starych zaklinań.</summary>
        internal static float ChargeRefundedTotal;
        internal static readonly string[] Keys = MagiaOldEnchantStripRules.Keys;

        /// <summary>
        /// Each hook is patched only if its target method is found. An exception while patching is
        /// logged and leaves any later hooks unpatched.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var mLoad = AccessTools.Method(typeof(Inventory), "Load", new Type[] { typeof(ZPackage) });
                if (mLoad != null)
                    h.Patch(mLoad, postfix: new HarmonyMethod(typeof(MagiaOldEnchantStrip), nameof(LoadPost)));
                var mEquip = AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
                if (mEquip != null)
                    h.Patch(mEquip, prefix: new HarmonyMethod(typeof(MagiaOldEnchantStrip), nameof(EquipPre)));
                var mInt = AccessTools.Method(typeof(Container), "Interact", new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
                // If the three-argument overload is missing, falls back to looking up Interact by
                // name alone.
                if (mInt == null) mInt = AccessTools.Method(typeof(Container), "Interact");
                if (mInt != null)
                    h.Patch(mInt, postfix: new HarmonyMethod(typeof(MagiaOldEnchantStrip), nameof(ChestPost)));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaOldEnchantStrip.Apply", ex); }
        }

        /// <summary>Wrapper na regułę zdejmowania starego zaklinania.</summary>
        internal static bool StripData(Dictionary<string, string> data)
        {
            return MagiaOldEnchantStripRules.StripData(data);
        }

        internal static bool LooksEnchantedData(Dictionary<string, string> data)
        {
            return MagiaOldEnchantStripRules.LooksEnchantedData(data);
        }


        /// <summary>
        /// Returns true only when this call removed enchant data. Ward stones, amulets and Pas
        /// items are left alone, and books go to MagiaEnchant.StripBook, whose result is returned.
        /// An item that already carries the strip marker is skipped, so repeated equips or sweeps
        /// do nothing.
        /// </summary>
        internal static bool StripItem(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null) return false;
            if (MagiaWardStone.IsOurs(it)) return false;
            if (MagiaAmulet.IsAmulet(it)) return false;
            if (MagiaPasItem.IsPas(it)) return false;
            if (MagiaBookAccess.IsBookItem(it)) return MagiaEnchant.StripBook(it);
            if (it.m_customData.ContainsKey(MagiaOldEnchantStripRules.KeyStrip)) return false;
            float preserved;
            if (!MagiaOldEnchantStripRules.StripData_NEW(it.m_customData, out preserved)) return false;
            ItemsStripped++;
            // The kept charge goes into the belt first, and only then is the refund key removed.
            // If AddEssence throws, the key stays on the item and the total is not raised.
            if (preserved > 0f)
            {
                try
                {
                    MagiaBeltState.AddEssence(preserved);
                    it.m_customData.Remove(MagiaOldEnchantStripRules.KeyRefundCharge);
                    ChargeRefundedTotal += preserved;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaOldEnchantStrip.RefundPas", ex); }
            }
            return true;
        }

        /// <summary>
        /// Returns how many items in the inventory were stripped; a null inventory or item list
        /// yields 0.
        /// </summary>
        internal static int Sweep(Inventory inv)
        {
            if (inv == null) return 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            if (all == null) return 0;
            int n = 0;
            foreach (var it in all) if (StripItem(it)) n++;
            return n;
        }

        internal static int SweepContainer(Container c)
        {
            if (c == null) return 0;
            try { return Sweep(c.GetInventory()); } catch (Exception ex) { MagiaLog.Site("MagiaOldEnchantStrip.SweepContainer", ex); return 0; }
        }

        private static void LoadPost(Inventory __instance)
        {
            try
            {
                // Only the local player's own inventory is swept on load; chests are swept by their owner on open.
                var lp = Player.m_localPlayer;
                if (lp == null || __instance != lp.GetInventory()) return;
                int n = Sweep(__instance);
                if (n > 0) MagiaLog.Once("pas.oldench.strip.inv", "Pas: zdjęto stare zaklinanie z " + n + " przedmiot(ów) w ekwipunku.", LogLevel.Warning);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaOldEnchantStrip.Load", ex); }
        }

        /// <summary>
        /// Runs before equipping, so the item is already stripped when the equip goes ahead.
        /// </summary>
        private static void EquipPre(ItemDrop.ItemData item)
        {
            try { StripItem(item); } catch (Exception ex) { MagiaLog.Site("MagiaOldEnchantStrip.Equip", ex); }
        }

        private static void ChestPost(Container __instance, Humanoid character, bool hold, bool alt)
        {
            // Hold interactions are ignored, and only the local player opening the chest triggers
            // a sweep.
            if (hold) return;
            if (character == null || character != Player.m_localPlayer) return;
            try
            {
                // If the ownership check throws, owner stays false and the chest is left
                // untouched.
                bool owner = false;
                try
                {
                    var nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                    owner = nv != null && nv.IsValid() && nv.IsOwner();
                }
                catch (Exception ex) { MagiaLog.Site("MagiaOldEnchantStrip.Chest#own", ex); }
                if (!MagiaOldEnchantStripRules.MayStripChest_NEW(owner)) return;
                int n = SweepContainer(__instance);
                if (n > 0)
                {
                    MagiaLog.Once("pas.oldench.strip.chest", "Pas: zdjęto stare zaklinanie z " + n + " przedmiot(ów) w skrzyni.", LogLevel.Warning);
                    try
                    {
                        var inv = __instance.GetInventory();
                        if (inv != null)
                        {
                            // After items change, the inventory's m_onChanged callback is fetched
                            // by reflection and invoked so its listeners see the stripped data.
                            var f = AccessTools.Field(typeof(Inventory), "m_onChanged");
                            var cb = f?.GetValue(inv) as Action;
                            cb?.Invoke();
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaOldEnchantStrip.Chest#changed", ex); }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaOldEnchantStrip.Chest", ex); }
        }
    }
}
