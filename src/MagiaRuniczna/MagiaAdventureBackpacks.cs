/*
 * Looks up an optional backpack plugin through the BepInEx chainloader and caches, via reflection,
 * a static API method that returns a player's equipped backpack inventory. Resolve does the lookup
 * lazily on first use from Present, Equipped or Smoke, records the plugin version, and leaves
 * s_get null when the plugin, the API type or the method is missing. Equipped returns an inventory
 * only when the config switch allows it, the method was found, and the call yields something other
 * than the player's own inventory. Smoke reports whether the found state matches whether the
 * plugin is installed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zgodność z Adventure Backpacks (vapok.mods.adventurebackpacks) – koszty biorą też
    /// z założonego plecaka tego pluginu.
    /// Dostęp tylko przez refleksję: plugin jest opcjonalny.
    /// </summary>
    public static class MagiaAdventureBackpacks
    {
        public const string Guid = "vapok.mods.adventurebackpacks";

        /// <summary>
        /// Set before the lookup, so a lookup that fails or throws is not attempted again in this
        /// session.
        /// </summary>
        static bool s_resolved;
        static MethodInfo s_get;
        internal static string Version = "";

        public static bool Present { get { Resolve(); return s_get != null; } }

        static void Resolve()
        {
            if (s_resolved) return;
            s_resolved = true;
            try
            {
                PluginInfo info;
                // With the plugin absent, s_get stays null and Version stays empty, and nothing is
                // logged.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info == null || info.Instance == null)
                    return;
                Version = info.Metadata != null ? info.Metadata.Version.ToString() : "";
                Type api = info.Instance.GetType().Assembly.GetType("AdventureBackpacks.API.ABAPI");
                // Matched by exact signature (one Player parameter), so overloads with other
                // parameters are not picked up; a missing type makes s_get null through the
                // null-conditional.
                s_get = api?.GetMethod("GetEquippedBackpackInventory",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Player) }, null);
                MagiaRunicznaPlugin.Log?.LogInfo("Adventure Backpacks " + Version + ": " +
                    (s_get != null
                        ? "znaleziony – koszty Księgi i stacji run biorą też z założonego plecaka."
                        : "brak ABAPI.GetEquippedBackpackInventory – zgodność wyłączona."));
            }
            catch (Exception e) { MagiaLog.Site("MagiaAdventureBackpacks.Resolve", e); s_get = null; }
        }

        /// <summary>Inventory założonego plecaka, albo null.</summary>
        public static Inventory Equipped(Player p)
        {
            if (p == null) return null;
            // A null config entry counts as enabled; only an explicit false turns the backpack
            // off.
            if (MagiaBookInventory.UseBackpacks != null && !MagiaBookInventory.UseBackpacks.Value) return null;
            Resolve();
            if (s_get == null) return null;
            try
            {
                Inventory inv = s_get.Invoke(null, new object[] { p }) as Inventory;
                // A result equal to the player's own inventory is treated as no backpack.
                return inv != null && inv != p.GetInventory() ? inv : null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaAdventureBackpacks.Equipped", e); return null; }
        }

        internal static bool Smoke(out string info)
        {
            bool installed = Chainloader.PluginInfos.ContainsKey(Guid);
            // Installed means success only if the API was found. Not installed means success only
            // if nothing resolved and Equipped yields null for the local player.
            bool ok = installed ? Present : (!Present && Equipped(Player.m_localPlayer) == null);
            info = installed ? ("Adventure Backpacks " + Version + (Present ? " podłączony" : " BEZ API"))
                             : "Adventure Backpacks nie zainstalowany – bez zmian";
            return ok;
        }
    }
}
