/*
 * Returns the inventories behind an inventory. If it is of a type named ExtendedInventory with an
 * _inventories field, that list is read through reflection. Otherwise the result is a new
 * one-element list holding the inventory itself.
 */
using System.Collections.Generic;

namespace MagiaRuniczna.WspolneSkrzynie
{
    public static class Compatibility
    {
        private static bool IsExtendedInventory(this Inventory inventory, out List<Inventory> inventories)
        {
            if (ReflectionHelper.IsType(inventory, "ExtendedInventory")
                && ReflectionHelper.HasField(inventory, "_inventories"))
            {
                inventories = ReflectionHelper.GetField<List<Inventory>>(inventory, "_inventories")!;
                return true;
            }
            inventories = null!;
            return false;
        }


        public static List<Inventory> GetInventories(this Inventory inventory)
        {
            if (inventory.IsExtendedInventory(out var inventories)) return inventories;

            return [inventory];
        }
    }
}
