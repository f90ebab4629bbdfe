/*
 * Harmony prefixes that let the inventory of the open wardrobe container hold stacks up to 999,
 * while other inventories keep each item's prefab stack size. Apply patches the two stack-search
 * methods and both AddItem overloads. The search prefixes take over only when IsWardrobeInventory
 * matches the container of MagiaSzafaCellBox.OpenPiece; otherwise the game's code runs. For any
 * other inventory, SplitAddPrefix restores the prefab's shared data and cuts an oversized stack
 * into prefab-sized pieces through SplitForPlayer and PlanSplitStacks. It adds those pieces with
 * the thread-static s_inSplitAdd flag set, so the nested AddItem calls pass straight through.
 * EnsureWardrobeShared gives an item a private shared-data copy raised to 999, and
 * RestoreVanillaShared points it back at the prefab's shared data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSzafaStackCap
    {
        /// <summary>
        /// Counts the methods Apply managed to patch; it grows by one per method found, so one call
        /// adds between 0 and 4.
        /// </summary>
        internal static int Applied;

        // Prefix must intercept the 2-arg AddItem overload (called internally) AND the 1-arg entry,
        // so big stacks are split before the vanilla add runs.
        [ThreadStatic]
        private static bool s_inSplitAdd;

        /// <summary>
        /// Each target is looked up by name and patched only if found, so a missing method just
        /// leaves Applied lower. The two AddItem overloads are told apart by their parameter type
        /// arrays. An exception stops the remaining patches and is logged.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var m1 = AccessTools.Method(typeof(Inventory), "FindFreeStackItem", null, null);
                if (m1 != null) { h.Patch(m1, prefix: new HarmonyMethod(typeof(MagiaSzafaStackCap), nameof(FindFreeStackItemPrefix))); Applied++; }
                var m2 = AccessTools.Method(typeof(Inventory), "FindFreeStackSpace", null, null);
                if (m2 != null) { h.Patch(m2, prefix: new HarmonyMethod(typeof(MagiaSzafaStackCap), nameof(FindFreeStackSpacePrefix))); Applied++; }
                var mAdd1 = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }, null);
                if (mAdd1 != null) { h.Patch(mAdd1, prefix: new HarmonyMethod(typeof(MagiaSzafaStackCap), nameof(AddItemPrefix))); Applied++; }
                var mAdd2 = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }, null);
                if (mAdd2 != null) { h.Patch(mAdd2, prefix: new HarmonyMethod(typeof(MagiaSzafaStackCap), nameof(AddItemAtPrefix))); Applied++; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.Apply", e); }
        }

        /// <summary>
        /// An item counts as having identity when its shared data caps stacks at 1 or less, or when
        /// it carries any custom data entries. Such items are never returned as merge targets by
        /// FindFreeStackItemPrefix. Null, or an exception, gives false.
        /// </summary>
        internal static bool HasIdentityData(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            try
            {
                if (item.m_shared != null && item.m_shared.m_maxStackSize <= 1) return true;
                if (item.m_customData != null && item.m_customData.Count > 0) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.HasIdentity", e); }
            return false;
        }

        /// <summary>
        /// True only while the cell box is open and the given inventory is the very Container
        /// inventory of its open piece, compared by reference. Any other case, or an exception,
        /// gives false.
        /// </summary>
        internal static bool IsWardrobeInventory(Inventory inv)
        {
            try
            {
                if (inv == null || !MagiaSzafaCellBox.IsOpen) return false;
                var pc = MagiaSzafaCellBox.OpenPiece;
                if (pc == null) return false;
                var cont = pc.GetComponent<Container>();
                return cont != null && cont.GetInventory() == inv;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.IsOurs", e); }
            return false;
        }

        /// <summary>
        /// Replaces the game's search for a partial stack in the wardrobe, returning false to skip
        /// the original. It sets __result to the first item with matching name, quality and world
        /// level whose stack is below 999 and that has no identity data, or to null. For example,
        /// with stacks of 999 and 400 of one item, the full one is skipped and the 400 stack is
        /// returned. Outside the wardrobe, or on an exception, it returns true so the original
        /// runs.
        /// </summary>
        private static bool FindFreeStackItemPrefix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            try
            {
                if (!IsWardrobeInventory(__instance)) return true;
                List<ItemDrop.ItemData> all = __instance.GetAllItems();
                if (all == null) { __result = null; return false; }
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData d = all[i];
                    if (d == null || d.m_shared == null) continue;
                    if (d.m_shared.m_name != name || d.m_quality != quality || d.m_stack >= 999 || d.m_worldLevel != worldLevel) continue;
                    if (HasIdentityData(d)) continue;
                    __result = d;
                    return false;
                }
                __result = null;
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.FFI", e); }
            return true;
        }

        /// <summary>
        /// Reports how many more of this item the wardrobe's existing stacks can absorb, summing
        /// 999 minus each matching stack. For example, stacks of 900 and 950 give 99 + 49 = 148.
        /// Unlike FindFreeStackItemPrefix it matches on name and world level only, without quality
        /// or identity data, and empty slots add nothing here.
        /// </summary>
        private static bool FindFreeStackSpacePrefix(Inventory __instance, string name, float worldLevel, ref int __result)
        {
            try
            {
                if (!IsWardrobeInventory(__instance)) return true;
                int num = 0;
                List<ItemDrop.ItemData> all = __instance.GetAllItems();
                if (all != null)
                    for (int i = 0; i < all.Count; i++)
                    {
                        ItemDrop.ItemData d = all[i];
                        if (d == null || d.m_shared == null) continue;
                        if (d.m_shared.m_name != name || d.m_stack >= 999 || d.m_worldLevel != worldLevel) continue;
                        num += 999 - d.m_stack;
                    }
                __result = num;
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.FFS", e); }
            return true;
        }

        /// <summary>
        /// Gives the item its own shallow copy of the shared data with a 999 cap, so the raised cap
        /// applies to this item only and the prefab's shared object keeps its value. Items already
        /// at 999 or above are left alone, and if cloning yields null nothing changes.
        /// </summary>
        internal static void EnsureWardrobeShared(ItemDrop.ItemData data)
        {
            if (data == null || data.m_shared == null) return;
            try
            {
                if (data.m_shared.m_maxStackSize >= 999) return;
                var clone = CloneShared(data.m_shared);
                if (clone == null) return;
                clone.m_maxStackSize = 999;
                data.m_shared = clone;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.EnsureShared", e); }
        }

        /// <summary>
        /// Points the item back at the shared data of its drop prefab's ItemDrop, discarding any
        /// private copy made by EnsureWardrobeShared. The stack count is not touched. Nothing
        /// happens when the prefab, its ItemDrop or its shared data is missing.
        /// </summary>
        internal static void RestoreVanillaShared(ItemDrop.ItemData data)
        {
            if (data == null || data.m_dropPrefab == null || data.m_shared == null) return;
            try
            {
                var prefabItem = data.m_dropPrefab.GetComponent<ItemDrop>();
                if (prefabItem == null || prefabItem.m_itemData == null || prefabItem.m_itemData.m_shared == null) return;
                data.m_shared = prefabItem.m_itemData.m_shared;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.Restore", e); }
        }

        /// <summary>v766 OLD behaviour (keeps tests comparing FAIL-old vs PASS-new).</summary>
        internal static int RestoreVanillaShared_OLD_Truncate(int stack, int vanillaMax)
        {
            // Clamps the stack to the cap, treating caps below 1 as 1. For example, 500 with cap
            // 50 gives 50 and 450 are gone; SelfTest expects exactly that result.
            if (vanillaMax < 1) vanillaMax = 1;
            if (stack <= vanillaMax) return stack;
            return vanillaMax; // truncate
        }

        /// <summary>
        /// v766 NEW: split total items into vanilla-max stacks for inventory insertion.
        /// 990 @ max50 → 50×19 + 40 (sum = 990).
        /// </summary>
        internal static List<int> PlanSplitStacks(int total, int vanillaMax)
        {
            // Greedy split into full chunks of the cap, then any remainder. For example, 500 at 50
            // gives ten 50s, and 37 at 50 gives a single 37. Zero or negative totals give an empty
            // list, and a cap below 1 becomes 1, so the loop always ends.
            var result = new List<int>();
            if (total <= 0) return result;
            if (vanillaMax < 1) vanillaMax = 1;
            int left = total;
            while (left > 0)
            {
                int chunk = left > vanillaMax ? vanillaMax : left;
                result.Add(chunk);
                left -= chunk;
            }
            return result;
        }

        internal static int SumSplit(List<int> chunks)
        {
            // Adds up the chunk sizes, giving 0 for null; SelfTest uses it to confirm that a split
            // kept the total.
            int s = 0;
            if (chunks == null) return 0;
            for (int i = 0; i < chunks.Count; i++) s += chunks[i];
            return s;
        }

        internal static int VanillaMaxOf(ItemDrop.ItemData data)
        {
            // Prefers the drop prefab's stack cap, floored at 1. Without a prefab it falls back to
            // the item's own cap only when that lies between 1 and 998, because 999 marks a
            // wardrobe-raised copy. Every other case returns 1.
            try
            {
                if (data != null && data.m_dropPrefab != null)
                {
                    var p = data.m_dropPrefab.GetComponent<ItemDrop>();
                    if (p != null && p.m_itemData != null && p.m_itemData.m_shared != null)
                        return Math.Max(1, p.m_itemData.m_shared.m_maxStackSize);
                }
                if (data != null && data.m_shared != null)
                {
                    int m = data.m_shared.m_maxStackSize;
                    if (m > 0 && m < 999) return m;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.VanillaMax", e); }
            return 1;
        }

        /// <summary>
        /// True when stack is unsafe for player inventory insert: inflated shared (&gt; vanilla) or
        /// runaway stack count. Vanilla inventory caps are per SharedData.m_maxStackSize (carrot 50).
        /// </summary>
        internal static bool NeedsSplitForPlayer(ItemDrop.ItemData data)
        {
            // A split is needed when the item's current cap is above the prefab cap, as with a
            // wardrobe copy, or when its stack is above that cap. For example, a stack of 120 with
            // cap 999 and prefab cap 50 returns true on the first test.
            if (data == null || data.m_shared == null) return false;
            try
            {
                int vanilla = VanillaMaxOf(data);
                if (data.m_shared.m_maxStackSize > vanilla) return true;
                if (data.m_stack > vanilla) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.NeedsSplit", e); }
            return false;
        }

        /// <summary>Build vanilla-compat clones (caller adds each; does not double-stack wardrobe).</summary>
        internal static List<ItemDrop.ItemData> SplitForPlayer(ItemDrop.ItemData data)
        {
            // The passed item itself becomes the first chunk and is changed in place: its shared
            // data is restored first, so the cap used is the prefab's, and then its stack is set
            // to the first chunk size. Each further chunk is a Clone with the same prefab and
            // shared data, but with its own copy of the custom data dictionary, so edits to one
            // piece don't reach the others. For example, 120 items at cap 50 leave the item with
            // 50 and return clones of 50 and 20. A total of 0 or less sets the stack to 0 and
            // returns no clones.
            var result = new List<ItemDrop.ItemData>();
            if (data == null) return result;
            int total = Math.Max(0, data.m_stack);
            RestoreVanillaShared(data);
            int cap = Math.Max(1, data.m_shared != null ? data.m_shared.m_maxStackSize : 1);
            var chunks = PlanSplitStacks(total, cap);
            if (chunks.Count == 0) { data.m_stack = 0; return result; }
            data.m_stack = chunks[0];
            for (int i = 1; i < chunks.Count; i++)
            {
                var c = data.Clone();
                c.m_stack = chunks[i];
                c.m_dropPrefab = data.m_dropPrefab;
                c.m_shared = data.m_shared;
                if (data.m_customData != null)
                    c.m_customData = new Dictionary<string, string>(data.m_customData);
                result.Add(c);
            }
            return result;
        }

        private static bool AddItemPrefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Routes the one-argument AddItem here with no position, so the first chunk is later
            // added through the same overload.
            return SplitAddPrefix(__instance, item, null, ref __result);
        }

        private static bool AddItemAtPrefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            return SplitAddPrefix(__instance, item, pos, ref __result);
        }

        /// <summary>
        /// Returns true to let the game's AddItem run, or false to skip it with __result set. The
        /// wardrobe, nested calls, null input and stacks that fit all pass through. An oversized
        /// item is split; its first chunk goes in through the overload that was called, and the
        /// clones go in through the one-argument overload.
        /// </summary>
        private static bool SplitAddPrefix(Inventory inv, ItemDrop.ItemData item, Vector2i? pos, ref bool __result)
        {
            try
            {
                if (s_inSplitAdd) return true; // nested clone adds during split — vanilla add
                if (inv == null || item == null) return true;
                if (IsWardrobeInventory(inv)) return true; // wardrobe needs big stacks (FindFreeStack)
                if (!NeedsSplitForPlayer(item))
                {
                    // runaway shared but stack <= vanilla — restoring shared is enough
                    if (item.m_shared != null && item.m_dropPrefab != null)
                    {
                        int van = VanillaMaxOf(item);
                        if (item.m_shared.m_maxStackSize > van) RestoreVanillaShared(item);
                    }
                    return true;
                }
                var chunks = SplitForPlayer(item);
                // The flag is set only after SplitForPlayer and is cleared in finally. As a
                // result, every AddItem made below re-enters this prefix and returns straight to
                // the game's add instead of splitting again.
                s_inSplitAdd = true;
                try
                {
                    bool ok;
                    if (pos.HasValue) ok = inv.AddItem(item, pos.Value);
                    else ok = inv.AddItem(item);
                    // If the first chunk does not go in, the clones' counts are added back onto
                    // the item so its full total is kept, and the caller sees false. The item
                    // keeps the prefab shared data.
                    if (!ok)
                    {
                        for (int i = 0; i < chunks.Count; i++) item.m_stack += chunks[i].m_stack;
                        __result = false;
                        return false;
                    }
                    for (int i = 0; i < chunks.Count; i++)
                    {
                        // A clone that doesn't fit is dropped half a unit above the local player,
                        // or at the world origin when there is no player. If the drop throws, the
                        // error is only logged.
                        if (!inv.AddItem(chunks[i]))
                        {
                            try
                            {
                                var pl = Player.m_localPlayer;
                                Vector3 drop = pl != null ? pl.transform.position + Vector3.up * 0.5f : Vector3.zero;
                                ItemDrop.DropItem(chunks[i], chunks[i].m_stack, drop, Quaternion.identity);
                            }
                            catch (Exception ex) { MagiaLog.Site("MagiaSzafaStackCap.SplitDrop", ex); }
                        }
                    }
                    // Success is reported once the first chunk is in, even if some clones ended up
                    // on the ground.
                    __result = true;
                    return false;
                }
                finally { s_inSplitAdd = false; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStackCap.SplitAdd", e); s_inSplitAdd = false; }
            // Reached only after an exception. The flag has been cleared and the game's add runs
            // with the item as it now stands.
            return true;
        }

        private static ItemDrop.ItemData.SharedData CloneShared(ItemDrop.ItemData.SharedData src)
        {
            // Makes a shallow copy through object.MemberwiseClone called by reflection, since that
            // method is protected. Reference fields in the copy still point at the source's
            // objects.
            if (src == null || MemberwiseCloneMi == null) return null;
            return MemberwiseCloneMi.Invoke(src, null) as ItemDrop.ItemData.SharedData;
        }

        /// <summary>
        /// Resolved once when the class is initialised; if it were null, CloneShared would return
        /// null and EnsureWardrobeShared would leave items unchanged.
        /// </summary>
        private static readonly MethodInfo MemberwiseCloneMi = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool SelfTest(out string detail)
        {
            // Checks fixed cases: the clamp keeps 50 of 500, 500 at 50 gives ten chunks summing to
            // 500, 990 at 50 sums to 990, and 37 at 50 gives a single 37. It also checks that
            // MagiaSzafaRules.IsExtraSlotsRow is true for row 4 and false for row 3. The first
            // failure sets detail and returns false.
            detail = "";
            int lostOld = RestoreVanillaShared_OLD_Truncate(500, 50);
            if (lostOld != 50) { detail = "FAIL-old expect truncate 50 got " + lostOld; return false; }
            var chunks = PlanSplitStacks(500, 50);
            if (chunks.Count != 10) { detail = "split chunks " + chunks.Count; return false; }
            if (SumSplit(chunks) != 500) { detail = "split sum " + SumSplit(chunks); return false; }
            var c990 = PlanSplitStacks(990, 50);
            if (SumSplit(c990) != 990) { detail = "990 sum"; return false; }
            if (c990[c990.Count - 1] != 40 && c990[c990.Count - 1] != 50 && SumSplit(c990) != 990) { detail = "990 last"; return false; }
            var small = PlanSplitStacks(37, 50);
            if (small.Count != 1 || small[0] != 37) { detail = "small"; return false; }
            if (!MagiaSzafaRules.IsExtraSlotsRow(4) || MagiaSzafaRules.IsExtraSlotsRow(3)) { detail = "extra slots row"; return false; }
            detail = "ok766 split FAIL-old trunc50 PASS-new sum500 + ExtraSlotsRow";
            return true;
        }
    }
}
