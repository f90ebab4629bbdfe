/*
 * Stops item pickup while any inventory slot is blocked, through a Harmony prefix on
 * Humanoid.Pickup.
 */
using HarmonyLib;

namespace MagiaRuniczna.WspolneSkrzynie.Patches
{
    [HarmonyPatch]
    public static class PickupPatch
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        [HarmonyPrefix]
        public static bool HaveEmptySlotPrefix(Humanoid __instance, ref bool __result)
        {
            if (InventoryBlock.Get(__instance.GetInventory()).IsAnySlotBlocked())
            {
                // Returning false skips the original Pickup, so callers see the false set in
                // __result.
                __result = false;
                return false;
            }
            return true;
        }
    }
}
