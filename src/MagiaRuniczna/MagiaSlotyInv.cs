/*
 * Hooks Inventory, InventoryGrid, ZInput, InventoryGui and Humanoid so that the local player's
 * inventory acts like an 8×4 backpack while rows 4 and above hold slot items. IsMine limits the
 * inventory hooks to that inventory, and only while slots are Active. Empty-cell queries and
 * CanAddItem count only rows 0–3 (32 cells), and grid drawing hides the slot rows for the length
 * of UpdateGui. Equipping moves the item into a matching armor slot, and grave creation moves slot
 * items into visible rows. FreeMain is also used by MagiaSlotyExtra.Rescue.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Etap 2: sloty Rune World leżą w plecaku gracza w rzędach od 4 w górę.
// Tu wyłącznie:
//   • FindEmptySlot/HaveEmptySlot/GetEmptySlots – puste sloty nie należą do plecaka, więc
//     AddItem i podnoszenie lokują przedmiot wyłącznie w rzędach 0–3;
//   • CanAddItem – liczy miejsce tylko w rzędach 0–3;
//   • InventoryGrid – rzędy slotów są ukryte na czas rysowania siatki;
//   • ZInput.GetButtonDown("Hotbar…") – zablokowane przy wciśniętym Alcie;
//   • EquipItem – założony przedmiot trafia do pasującego slotu;
//   • MoveInventoryToGrave – przedmioty ze slotów trafiają do widocznych rzędów nagrobka.
namespace MagiaRuniczna
{
    internal static class MagiaSlotyInv
    {
        /// <summary>
        /// The inventory hooks return early unless this holds, so any inventory other than the
        /// local player's keeps the game's behavior.
        /// </summary>
        internal static bool IsMine(Inventory inv)
        {
            Player lp = Player.m_localPlayer;
            return inv != null && lp != null && MagiaSloty.Active && inv == lp.GetInventory();
        }

        /// <summary>
        /// Slot membership is judged by row alone: any item at row 4 or higher counts, stray items
        /// included.
        /// </summary>
        internal static bool InSlot(ItemDrop.ItemData it)
            => it != null && it.m_gridPos.y >= 4;

        internal static void Apply(Harmony h)
        {
            var t = typeof(MagiaSlotyInv);
            h.Patch(AccessTools.Method(typeof(Inventory), "FindEmptySlot"),
                postfix: new HarmonyMethod(t, nameof(FindEmptyPost)));
            h.Patch(AccessTools.Method(typeof(Inventory), "HaveEmptySlot"),
                postfix: new HarmonyMethod(t, nameof(HaveEmptyPost)));
            h.Patch(AccessTools.Method(typeof(Inventory), "GetEmptySlots"),
                postfix: new HarmonyMethod(t, nameof(EmptySlotsPost)));
            h.Patch(AccessTools.Method(typeof(Inventory), "CanAddItem",
                new[] { typeof(ItemDrop.ItemData), typeof(int) }),
                postfix: new HarmonyMethod(t, nameof(CanAddPost)));

            h.Patch(AccessTools.Method(typeof(InventoryGrid), "UpdateGui"),
                prefix: new HarmonyMethod(t, nameof(GridPre)), finalizer: new HarmonyMethod(t, nameof(GridPost)));
            h.Patch(AccessTools.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }),
                prefix: new HarmonyMethod(t, nameof(HotbarPre)));

            // Panel dodatkowy (etap 3): upuszczanie poza okno obsługuje MagiaSlotyPanel.
            h.Patch(AccessTools.Method(typeof(InventoryGui), "OnDropOutside"),
                prefix: new HarmonyMethod(typeof(MagiaSlotyPanel), nameof(MagiaSlotyPanel.DropOutsidePre)));
            h.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem",
                new[] { typeof(ItemDrop.ItemData), typeof(bool) }),
                postfix: new HarmonyMethod(t, nameof(EquipPost)));
            h.Patch(AccessTools.Method(typeof(Inventory), "MoveInventoryToGrave"),
                postfix: new HarmonyMethod(t, nameof(GravePost)));
        }

        // Przy wciśniętym Alcie przyciski Hotbar są blokowane.
        private static bool HotbarPre(string name, ref bool __result)
        {
            // Only button names starting with Hotbar are affected; every other name goes to the
            // original.
            if (!MagiaSloty.Active || name == null || !name.StartsWith("Hotbar", StringComparison.Ordinal))
                return true;
            if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
                return true;
            // Reports the button as not pressed and skips the original call.
            __result = false;
            return false;
        }

        /// <summary>
        /// 32 is the 8×4 visible area, and used counts the items outside the slot rows. Example: 30
        /// such items leave 2.
        /// </summary>
        private static int MainEmpty(Inventory inv)
        {
            int used = 0;
            foreach (var it in inv.GetAllItems()) if (!InSlot(it)) used++;
            return 32 - used;
        }

        private static void FindEmptyPost(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            try
            {
                // Only a result the game placed in a slot row is replaced. A result in rows 0–3,
                // or no result, stays as it is.
                if (!IsMine(__instance) || __result.y < 4) return;
                __result = new Vector2i(-1, -1);
                for (int i = 0; i < 4; i++)
                {
                    // With topFirst, rows are scanned from 0 to 3, otherwise from 3 down to 0,
                    // with columns always left to right. If all 32 cells are taken, the result
                    // stays (-1,-1).
                    int y = topFirst ? i : 3 - i;
                    for (int x = 0; x < 8; x++)
                        if (__instance.GetItemAt(x, y) == null) { __result = new Vector2i(x, y); return; }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Sloty.FindEmpty", ex); }
        }

        private static void HaveEmptyPost(Inventory __instance, ref bool __result)
        {
            try { if (IsMine(__instance)) __result = MainEmpty(__instance) > 0; }
            catch (Exception ex) { MagiaLog.Site("Sloty.HaveEmpty", ex); }
        }

        private static void EmptySlotsPost(Inventory __instance, ref int __result)
        {
            try { if (IsMine(__instance)) __result = MainEmpty(__instance); }
            catch (Exception ex) { MagiaLog.Site("Sloty.EmptySlots", ex); }
        }

        // Podnoszenie woła CanAddItem przed AddItem – liczy się tylko miejsce w rzędach 0–3
        // (wolne stosy plus puste pola).
        private static void CanAddPost(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            try
            {
                // Only narrows a true answer; a false from the game is kept.
                if (!__result || !IsMine(__instance) || item == null) return;
                // A stack of 0 or less means the item's own stack size.
                if (stack <= 0) stack = item.m_stack;
                // Capacity is the room left on existing stacks plus a full stack for each empty
                // visible cell. Example: 5 free on stacks and 2 empty cells at max stack 50 give
                // 105, so 100 fits and 110 does not.
                int free = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                         + MainEmpty(__instance) * item.m_shared.m_maxStackSize;
                __result = free >= stack;
            }
            catch (Exception ex) { MagiaLog.Site("Sloty.CanAdd", ex); }
        }

        // Siatka pokazuje tylko rzędy 0–3; przedmioty ze slotów są na czas rysowania
        // wyjęte z listy, a wysokość plecaka obniżona do 4.
        private static void GridPre(InventoryGrid __instance, out List<ItemDrop.ItemData> __state)
        {
            // __state stays null when the inventory is not handled, which tells GridPost to do
            // nothing.
            __state = null;
            try
            {
                Inventory inv = __instance.GetInventory();
                if (!IsMine(inv)) return;
                var all = inv.GetAllItems();
                // The removed items are kept in __state so GridPost can put them back into the
                // same list.
                __state = all.FindAll(InSlot);
                if (__state.Count > 0) all.RemoveAll(InSlot);
                Traverse.Create(inv).Field<int>("m_height").Value = 4;
            }
            catch (Exception ex) { MagiaLog.Site("Sloty.GridPre", ex); }
        }

        /// <summary>
        /// Runs as a finalizer, so height and items are restored even when UpdateGui throws. The
        /// original exception is returned unchanged and still propagates.
        /// </summary>
        private static Exception GridPost(InventoryGrid __instance,
            List<ItemDrop.ItemData> __state, Exception __exception)
        {
            try
            {
                if (__state == null) return __exception;
                Inventory inv = __instance.GetInventory();
                // Height goes back to 7, the value AwakePost and SizePre keep.
                Traverse.Create(inv).Field<int>("m_height").Value = 7;
                // The items are re-added at the end of the list, with their grid positions
                // untouched.
                if (__state.Count > 0) inv.GetAllItems().AddRange(__state);
            }
            catch (Exception ex) { MagiaLog.Site("Sloty.GridPost", ex); }
            return __exception;
        }

        private static void EquipPost(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                // Only a successful equip by the local player is handled.
                if (!__result || item == null || __instance != Player.m_localPlayer) return;
                Inventory inv = __instance.GetInventory();
                // An item already in a slot row, or not in this inventory, is left where it is.
                if (!IsMine(inv) || InSlot(item) || !inv.ContainsItem(item)) return;
                MagiaSlotyRules.Slot target;
                // preferEquip true limits the search to slot indexes 0–8.
                if (!FindSlotFor(inv, item, true, out target)) return;
                MoveIntoSlot(inv, item, target);
            }
            catch (Exception ex) { MagiaLog.Site("Sloty.Equip", ex); }
        }

        // Nagrobek pokazuje tylko rzędy 0–3: przedmioty ze slotów przenosimy do wolnych
        // pól widocznych rzędów.
        private static void GravePost(Inventory __instance, Inventory original)
        {
            try
            {
                // The code treats original as the player's inventory the grave was filled from,
                // and __instance as the grave inventory.
                if (!IsMine(original) || __instance == null) return;
                var items = __instance.GetAllItems();
                int moved = 0;
                foreach (var it in items)
                {
                    if (it == null || it.m_gridPos.y < 4) continue;
                    Vector2i free = FreeMain(__instance);
                    if (free.x < 0) break;  // nie zmieści się – część zostaje w nagrobku
                    it.m_gridPos = free;
                    moved++;
                }
                bool anyLeft = false;
                foreach (var it in items)
                    if (it != null && it.m_gridPos.y >= 4) { anyLeft = true; break; }
                // Height drops to 4 only when no item remains at row 4 or above, so leftover items
                // stay within the inventory height.
                if (!anyLeft) Traverse.Create(__instance).Field<int>("m_height").Value = 4;
                if (moved > 0)
                    MagiaRunicznaPlugin.Log?.LogInfo("[sloty] nagrobek: przedmioty ze slotów przeniesione do widocznych rzędów: " + moved
                        + (anyLeft ? " (część została – brak miejsca)" : ""));
            }
            catch (Exception ex) { MagiaLog.Site("Sloty.Grave", ex); }
        }

        internal static bool Allowed(MagiaSlotyRules.Slot s, ItemDrop.ItemData it)
        {
            string itemType = it.m_shared.m_itemType.ToString();
            // Food means a consumable with a positive m_food, m_foodStamina or m_foodEitr.
            bool food = it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                        && (it.m_shared.m_food > 0f || it.m_shared.m_foodStamina > 0f || it.m_shared.m_foodEitr > 0f);
            // Key detection is a case-insensitive search for "key" anywhere in the item's name.
            bool key = it.m_shared.m_name != null && it.m_shared.m_name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0;
            bool pas = false;
            // If the belt check throws, the item is treated as not a belt.
            try { pas = MagiaPasItem.IsPas(it); } catch (Exception ex) { MagiaLog.Site("Sloty.IsPas", ex); }
            return MagiaSlotyRules.Allowed(s, itemType, food, key, pas, false);
        }

        // Najpierw pusty pasujący slot, potem pierwszy pasujący zajęty.
        internal static bool FindSlotFor(Inventory inv, ItemDrop.ItemData it, bool preferEquip, out MagiaSlotyRules.Slot found)
        {
            // Glowa only fills the out value when nothing is found, so callers must check the
            // return value.
            found = MagiaSlotyRules.Slot.Glowa;
            bool hit = false;
            // Slot indexes 0–19 are tried in order. The first allowed empty slot wins; otherwise
            // the first allowed occupied one is returned. Example: allowed slots 2 (occupied) and
            // 5 (empty) give 5.
            for (int i = 0; i < 20; i++)
            {
                var s = (MagiaSlotyRules.Slot)i;
                if (preferEquip && (int)s > 8) break;  // przy zakładaniu tylko sloty zbroi
                if (!Allowed(s, it)) continue;
                MagiaSlotyRules.Pos(s, out int x, out int y);
                if (inv.GetItemAt(x, y) == null) { found = s; return true; }
                if (!hit) { found = s; hit = true; }
            }
            return hit;
        }

        internal static void MoveIntoSlot(Inventory inv, ItemDrop.ItemData it, MagiaSlotyRules.Slot s)
        {
            MagiaSlotyRules.Pos(s, out int x, out int y);
            var at = inv.GetItemAt(x, y);
            // Moving an item onto its own position changes nothing.
            if (at == it) return;
            Vector2i prev = it.m_gridPos;
            if (at != null)
            {
                Player lp = Player.m_localPlayer;
                // The occupant is unequipped only when the target is an armor slot.
                if (lp != null && lp.IsItemEquiped(at) && MagiaSlotyRules.IsArmor(s)) lp.UnequipItem(at, false);
                // Swap: the occupant takes the moving item's old cell. If the moving item came
                // from another slot row, the occupant goes to a free cell in rows 0–3 instead.
                at.m_gridPos = InSlot(it) ? FreeMain(inv) : prev;
                // With no free visible cell, FreeMain gives x = -1 and the local player drops the
                // occupant.
                if (at.m_gridPos.x < 0) Player.m_localPlayer?.DropItem(inv, at, at.m_stack);
            }
            it.m_gridPos = new Vector2i(x, y);
            // Changed is invoked through Traverse once the positions are set.
            Traverse.Create(inv).Method("Changed", new object[] { false, false }).GetValue();
        }

        internal static Vector2i FreeMain(Inventory inv)
        {
            // Scans rows 0–3 top to bottom and columns left to right; (-1,-1) means all 32 cells
            // are taken.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 8; x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }
    }
}
