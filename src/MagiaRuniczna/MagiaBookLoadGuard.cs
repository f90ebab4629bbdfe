/*
 * Watches Player.Load through a Harmony prefix, postfix and finalizer. The prefix counts inactive
 * objects in the book prefab in ObjectDB and logs an error when any exist. The postfix counts
 * successful loads and logs when the loaded player has the book equipped. The finalizer counts
 * failed loads and logs the exception with the equipped item names. All three share the static
 * counters and InactiveInPrefab, so the later hooks report whatever value the prefix stored last.
 * Each hook catches its own errors, and the finalizer passes the original exception on unchanged.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Straż wczytania (0.36.146): monitoring Player.Load — sprawdza, czy prefab
    /// Księgi ma wyłączone obiekty (grożą NRE przy wczytaniu), i łapie ewentualne
    /// wyjątki z pełnym kontekstem wyposażenia.
    /// </summary>
    internal static class MagiaBookLoadGuard
    {
        /// <summary>
        /// Incremented by the postfix on each Load that returned normally, including a null player.
        /// </summary>
        internal static int LoadsOk;
        /// <summary>
        /// Incremented by the finalizer for every failed Load, even after logging stops.
        /// </summary>
        internal static int LoadsFailed;
        /// <summary>
        /// −1 means not yet measured, because ObjectDB or the book prefab was missing at every
        /// prefix so far.
        /// </summary>
        internal static int InactiveInPrefab = -1;

        /// <summary>
        /// Finds Load by name. If it is missing, a warning is logged and nothing is patched.
        /// </summary>
        internal static void Apply(HarmonyLib.Harmony h)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Player), "Load");
                if (m == null)
                {
                    MagiaRunicznaPlugin.Log.LogWarning("Straż wczytania: brak Player.Load");
                    return;
                }
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(MagiaBookLoadGuard), "Prefix"),
                    postfix: new HarmonyMethod(typeof(MagiaBookLoadGuard), "Postfix"),
                    finalizer: new HarmonyMethod(typeof(MagiaBookLoadGuard), "Finalizer"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookLoadGuard.Apply", e); }
        }

        /// <summary>
        /// GetComponentsInChildren with true includes the root and inactive children. Only
        /// activeSelf is checked, so an active child under a disabled parent is not counted.
        /// Example: root active, child A disabled, A's active child → 1. A null root gives 0.
        /// </summary>
        internal static int CountInactive(Transform root)
        {
            if (root == null) return 0;
            int n = 0;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && !all[i].gameObject.activeSelf) n++;
            return n;
        }

        /// <summary>
        /// Runs before every Load. An early return keeps the previous InactiveInPrefab value.
        /// </summary>
        private static void Prefix()
        {
            try
            {
                if (ObjectDB.instance == null) return;
                GameObject prefab = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_KsiegaRun");
                if (prefab == null) return;
                InactiveInPrefab = CountInactive(prefab.transform);
                if (InactiveInPrefab > 0)
                    MagiaRunicznaPlugin.Log.LogError("Straż wczytania: prefab Księgi ma "
                        + InactiveInPrefab + " wyłączonych obiektów – grozi NRE w Player.Load (0.36.146)");
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookLoadGuard.Prefix", e); }
        }

        /// <summary>
        /// Runs only when Load did not throw. An equipped book is detected by its shared name
        /// token, the one Create assigns.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                LoadsOk++;
                if (__instance == null) return;
                var inv = __instance.GetInventory();
                bool holds = false;
                foreach (var it in inv.GetEquippedItems())
                    if (it != null && it.m_shared != null && it.m_shared.m_name == "$item_magiaruniczna_ksiegarun") holds = true;
                if (holds)
                    MagiaLog.Once("book.load.ok", "Straż wczytania: postać z Księgą w ręce wczytana poprawnie (prefab: nieaktywnych " + InactiveInPrefab + ")", LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookLoadGuard.Postfix", e); }
        }

        /// <summary>
        /// Runs after Load whether or not it threw; with no exception it does nothing. Returning
        /// the exception lets it propagate, while returning null would swallow it.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Player __instance)
        {
            if (__exception == null) return null;
            LoadsFailed++;
            try
            {
                var sb = new StringBuilder();
                // Collects the equipped item names for the error message, when an inventory
                // exists.
                if (__instance != null && __instance.GetInventory() != null)
                    foreach (var it in __instance.GetInventory().GetEquippedItems())
                        if (it != null && it.m_shared != null) sb.Append(it.m_shared.m_name).Append(' ');
                // logujemy najwyżej 3 pierwsze porażki
                if (LoadsFailed <= 3)
                    MagiaRunicznaPlugin.Log.LogError("Straż wczytania: Player.Load rzucił " + __exception.GetType().Name
                        + " (nieaktywnych w prefabie Księgi: " + InactiveInPrefab + ", wyposażenie: " + sb + ")\n" + __exception);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookLoadGuard.Finalizer", e); }
            return __exception; // nie zjadamy wyjątku
        }
    }
}
