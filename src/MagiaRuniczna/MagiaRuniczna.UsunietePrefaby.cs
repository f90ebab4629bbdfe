/*
 * On the server, finds the ZDOs of each listed prefab name in turn through MagiaZdoSlice and
 * destroys every match. Tick must be called repeatedly: each call advances the slice by one Step,
 * and the matches are handled once Step returns true. Once the last name is done, the next pass
 * waits EverySeconds. When ZDOMan.instance changes, the slice, position, timer, counts and log
 * flags are reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Co sześć sekund wyrzuca pojedyncze ZDO prefabów, których już w mod nie ma
    // — wiszą w bazach graczy jeszcze z czasów, gdy miały modelki.
    internal static class MagiaUsunietePrefaby
    {
        internal static readonly string[] Names = MagiaUsunietePrefabyRules.Names;
        internal const float EverySeconds = 6f;

        private static readonly MagiaZdoSlice s_slice = new MagiaZdoSlice { MaxCalls = 1024 };
        /// <summary>
        /// Totals per name, indexed in parallel with Names, as are the log flags below.
        /// </summary>
        private static readonly int[] s_removed = new int[MagiaUsunietePrefabyRules.Names.Length];
        private static readonly bool[] s_logged = new bool[MagiaUsunietePrefabyRules.Names.Length];
        private static ZDOMan s_man;
        /// <summary>
        /// Time.time before which no new pass starts; it is set only when the index wraps back to
        /// the first name.
        /// </summary>
        private static float s_next;
        private static int s_index;

        internal static void Tick()
        {
            // Sprząta tylko serwer.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                // Cancelling here means a search left from a server session is not resumed on a
                // client.
                s_slice.Cancel();
                return;
            }

            // Świat dotarł z nowego wczytania: stan z poprzedniego świata kończy się tu.
            if (!ReferenceEquals(ZDOMan.instance, s_man))
            {
                s_man = ZDOMan.instance;
                s_slice.Cancel();
                s_next = 0f;
                s_index = 0;
                for (int i = 0; i < Names.Length; i++)
                {
                    s_removed[i] = 0;
                    s_logged[i] = false;
                }
            }

            if (!s_slice.Running)
            {
                if (Time.time < s_next) return;
                s_slice.Start(Names[s_index]);
            }
            if (!s_slice.Step()) return;

            string name = Names[s_index];
            // Matches are compared by stable hash, the form GetPrefab returns.
            int hash = name.GetStableHashCode();
            int removed = 0;
            long session = ZDOMan.GetSessionID();
            List<ZDO> list = s_slice.Result;
            for (int i = 0; i < list.Count; i++)
            {
                ZDO zdo = list[i];
                // The slice result may hold null, invalid or other prefabs' ZDOs, so each is
                // checked again.
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != hash) continue;
                try
                {
                    // Bez tego ZDO należy do gracza i destroy też od niego wychodzi.
                    zdo.SetOwner(session);
                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
                catch (System.Exception ex) { MagiaLog.Site("UsunietePrefaby.Destroy", ex); }
            }
            s_removed[s_index] += removed;

            // Jeden wpis na prefab na świat.
            if (!s_logged[s_index])
            {
                s_logged[s_index] = true;
                // Logged only on the first completed search per name, so the count shown is that
                // pass's total; later passes add to it but are not logged.
                try { MagiaRunicznaPlugin.Log?.LogInfo("Usunięte prefaby: " + name + " – sprzątnięto " + s_removed[s_index] + " ZDO"); }
                catch (System.Exception ex) { MagiaLog.Site("UsunietePrefaby.Log", ex); }
            }

            // With two names, index 0 moves to 1 with no wait, and 1 wraps to 0 and starts the
            // six-second wait.
            s_index = (s_index + 1) % Names.Length;
            if (s_index == 0) s_next = Time.time + EverySeconds;
        }

    }

    internal static class MagiaUsunietePrefabyRules
    {
        internal static readonly string[] Names = { "MagiaRuniczna_LatarniaLawa944", "MagiaRuniczna_Zioly944" };

        internal static bool SelfTest(out string why)
        {
            bool ok = Names.Length == 2 &&
                      Names[0] == "MagiaRuniczna_LatarniaLawa944" &&
                      Names[1] == "MagiaRuniczna_Zioly944" &&
                      "MagiaRuniczna_LatarniaLawa944".GetHashCode() != 0;
            why = ok ? "latarnia z lawą i stojak na przyprawy na liście sprzątania" : "lista usuniętych prefabów";
            return ok;
        }
    }
}
