/*
 * Picks where a craft refund goes: to a chest with room, else to the inventory, else dropped on
 * the ground; SelfTest checks that order on five input combinations.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaCraftRefund4165Rules
    {
        internal enum Dest { Chest, Inventory, Drop }

        internal static Dest Choose(bool chestExists, bool chestHasSpace, bool inventoryHasSpace)
        {
            // chestHasSpace matters only when a chest exists; with no chest, the choice falls to
            // the inventory even if chestHasSpace is true.
            if (chestExists && chestHasSpace) return Dest.Chest;
            if (inventoryHasSpace) return Dest.Inventory;
            return Dest.Drop;
        }

        internal static bool SelfTest(out string why)
        {
            if (Choose(true, true, true) != Dest.Chest) { why = "pełna skrzynia jest pierwszym celem"; return false; }
            if (Choose(true, false, true) != Dest.Inventory) { why = "pełna skrzynia → ekwipunek"; return false; }
            if (Choose(false, true, true) != Dest.Inventory) { why = "brak skrzyni → ekwipunek"; return false; }
            if (Choose(true, false, false) != Dest.Drop) { why = "brak miejsca → ziemia"; return false; }
            if (Choose(false, false, false) != Dest.Drop) { why = "nic nie zostało → ziemia"; return false; }
            why = "zwrot: skrzynia, ekwipunek, ziemia";
            return true;
        }
    }
}
