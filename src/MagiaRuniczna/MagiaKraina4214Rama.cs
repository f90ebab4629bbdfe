/*
 * On the server, after ZDOMan has loaded world data, finds every saved object whose prefab is
 * listed by MagiaKraina4177Rules.RemovedPrefabs and destroys it. Apply attaches PostLoad as a
 * Harmony postfix to whichever of LoadChunks and Load exist. For each prefab, PostLoad collects
 * ZDOs through the iterative search, takes ownership of each one, destroys it, and logs a
 * per-prefab report. s_queued stops a ZDO from being destroyed twice when both patched methods
 * run.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Po wczytaniu świata na serwerze usuwa zapisane obiekty wycofanych ram z fioletowego drewna.
    /// </summary>
    internal static class MagiaKraina4214Rama
    {
        /// <summary>
        /// -1 until a pass finishes; after that, the total removed by the latest pass, not a
        /// running sum.
        /// </summary>
        internal static int LastRemoved = -1;
        /// <summary>
        /// Ids already destroyed in this process, so later load passes skip them.
        /// </summary>
        private static readonly HashSet<ZDOID> s_queued = new HashSet<ZDOID>();

        internal static void Apply(Harmony h)
        {
            int patched = 0;
            // Each method that exists is patched, so PostLoad may run twice during one load.
            foreach (string name in new string[] { "LoadChunks", "Load" })
            {
                MethodInfo target = AccessTools.Method(typeof(ZDOMan), name);
                if (target == null)
                {
                    continue;
                }
                try
                {
                    h.Patch(target, null, new HarmonyMethod(typeof(MagiaKraina4214Rama), nameof(PostLoad)));
                    patched++;
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Kraina4214.Patch " + name, ex);
                }
            }
            // With neither method found, the error is logged once.
            if (patched == 0)
            {
                MagiaLog.Once("kraina4214.patch",
                    "[Kraina 4177] brak ZDOMan.LoadChunks/Load – zapisane ramy z fioletowego drewna nie zostaną usunięte",
                    LogLevel.Error);
            }
        }

        private static void PostLoad(ZDOMan __instance)
        {
            try
            {
                // Clients stop here; if ZNet.instance is null, the pass still runs.
                if (__instance == null || (ZNet.instance != null && !ZNet.instance.IsServer()))
                {
                    return;
                }
                int total = 0;
                List<string> report = new List<string>();
                List<ZDO> found = new List<ZDO>();
                foreach (string prefab in MagiaKraina4177Rules.RemovedPrefabs("MR_Mlotek_"))
                {
                    found.Clear();
                    int index = 0;
                    int guard = 0;
                    bool complete = false;
                    do
                    {
                        // Caps the loop at 100000 search calls; hitting the cap leaves complete
                        // false, and the report then marks the scan as incomplete.
                        if (guard++ >= 100000)
                        {
                            break;
                        }
                        complete = __instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index);
                    }
                    while (!complete);

                    int removed = 0;
                    foreach (ZDO zdo in found)
                    {
                        // HashSet.Add returns false for an id already handled, which skips
                        // duplicates.
                        if (zdo == null || !zdo.IsValid() || !s_queued.Add(zdo.m_uid))
                        {
                            continue;
                        }
                        try
                        {
                            // Takes ownership for this session before calling DestroyZDO on the
                            // object.
                            zdo.SetOwner(ZDOMan.GetSessionID());
                            __instance.DestroyZDO(zdo);
                            removed++;
                        }
                        catch (Exception ex)
                        {
                            MagiaLog.Site("Kraina4214.Destroy " + prefab, ex);
                        }
                    }
                    total += removed;
                    report.Add(prefab + " " + removed + (complete ? "" : " (skan niepełny)"));
                }
                // Recorded only when the whole pass ran without an outer exception.
                LastRemoved = total;
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "[Kraina 4177] rama z fioletowego drewna usunięta z gry: skasowane zapisane obiekty w świecie "
                    + total + " (" + string.Join(", ", report) + ")");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Kraina4214.PostLoad", ex);
            }
        }
    }
}
