/*
 * Harmony postfixes on CraftingStation that change behaviour only for stations recognised as the
 * anvil. A station counts as the anvil when its prefab passes MagiaEngineer946Rules.IsKowadlo or
 * its m_name equals the anvil token. CheckUsable makes the anvil unusable when
 * MagiaEngineer946.ForgeNearby reports no forge, showing a centred message when asked. GetLevel
 * raises the reported level to at least MagiaEngineer946.KowadloLevel. GetHoverText appends the
 * same forge warning while no forge is near.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class Eng946KowadloPatches
    {
        /// <summary>
        /// Either test is enough, so a station whose prefab name or m_name does not match is still
        /// recognised by the other. Any exception is logged and the station is treated as not the
        /// anvil.
        /// </summary>
        private static bool IsOurs(CraftingStation cs)
        {
            if (cs == null)
                return false;
            try
            {
                string prefab = cs.gameObject != null ? Utils.GetPrefabName(cs.gameObject) : "";
                return MagiaEngineer946Rules.IsKowadlo(prefab)
                    || cs.m_name == "$piece_magiaruniczna_kowadlo";
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng946Patch.IsOurs", ex);
                return false;
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
        [HarmonyPostfix]
        private static void CheckUsable(CraftingStation __instance, Player player, bool showMessage, ref bool __result)
        {
            // This postfix can only narrow vanilla's answer: a station that is already unusable
            // stays unusable, and the forge check runs only when vanilla allowed use.
            if (!__result || __instance == null)
                return;
            if (!IsOurs(__instance))
                return;
            if (MagiaEngineer946.ForgeNearby(__instance.transform.position))
                return;
            __result = false;
            if (showMessage && player != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    MagiaLang.L("Potrzebujesz kuźni w pobliżu.", "You need a forge nearby."), 0, null);
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "GetLevel")]
        [HarmonyPostfix]
        private static void GetLevel(CraftingStation __instance, ref int __result)
        {
            if (__instance == null || !IsOurs(__instance))
                return;
            int lvl = MagiaEngineer946.KowadloLevel;
            // This only raises the level: vanilla 1 with KowadloLevel 3 gives 3, while vanilla 4
            // stays 4.
            if (__result < lvl)
                __result = lvl;
        }

        [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
        [HarmonyPostfix]
        private static void Hover(CraftingStation __instance, ref string __result)
        {
            if (__instance == null || !IsOurs(__instance))
                return;
            if (MagiaEngineer946.ForgeNearby(__instance.transform.position))
                return;
            // Without a Localization instance the warning is appended as plain text, without the
            // colour tags.
            string extra = Localization.instance != null
                ? Localization.instance.Localize("\n<color=#ffaa66>" + MagiaLang.L("Potrzebujesz kuźni w pobliżu.", "You need a forge nearby.") + "</color>")
                : "\n" + MagiaLang.L("Potrzebujesz kuźni w pobliżu.", "You need a forge nearby.");
            __result += extra;
        }
    }
}
