/*
 * Postfix on Player.UpdateStations that acts only for the local player while the inventory GUI is
 * open at the anvil. It reads the private m_zanim field through Traverse and passes it, with the
 * player and station, to Eng959AnimForce.DriveForgeAnim959. Exceptions are logged instead of being
 * allowed to escape the postfix.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Forge crafting pose while crafting at our anvil.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateStations")]
    internal static class Eng959KowadloAnimPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null)
                return;
            if (__instance != Player.m_localPlayer)
                return;
            try
            {
                CraftingStation cs = __instance.GetCurrentCraftingStation();
                if (cs == null || !InventoryGui.IsVisible())
                    return;
                string prefab = cs.gameObject != null ? Utils.GetPrefabName(cs.gameObject) : "";
                // Same anvil test as IsOurs in Eng946KowadloPatches: a match on either the prefab
                // name or m_name is enough.
                if (!MagiaEngineer946Rules.IsKowadlo(prefab) && cs.m_name != "$piece_magiaruniczna_kowadlo")
                    return;
                ZSyncAnimation zanim = Traverse.Create(__instance).Field("m_zanim").GetValue<ZSyncAnimation>();
                Eng959AnimForce.DriveForgeAnim959(__instance, zanim, cs);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer959.UpdateStations", ex);
            }
        }
    }
}
