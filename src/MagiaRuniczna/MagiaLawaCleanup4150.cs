/*
 * On the server, periodically finds and destroys the world objects left by one prefab, matched by
 * its stable name hash or by an older fixed hash. Tick is meant to be called repeatedly: every six
 * seconds it starts a scan through MagiaZdoSlice and advances it one step per call. Once a step
 * reports completion, Tick claims each match for the local session and destroys it. Static fields
 * hold the scan timer, the running total and a one-time log flag, and all of them reset when the
 * ZDOMan instance changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.41.50 – usuwanie martwego prefabu MagiaRuniczna_LatarniaLawa944.
    /// Właściciel = sesja serwera, potem ZDOMan.DestroyZDO.</summary>
    internal static class MagiaLawaCleanup4150
    {
        internal const string PrefabName = "MagiaRuniczna_LatarniaLawa944";

        /// <summary>Dodatkowy, stary hash prefabu (obok stabilnego hasha nazwy).</summary>
        internal const int PrefabHash = 1847726740;

        internal const float EverySeconds = 6f;
        internal const float LogDelay = 12f;

        private static ZDOMan s_man;
        private static float s_next;
        private static float s_logAt;
        private static int s_removed;
        private static bool s_firstDone;
        private static bool s_logged;

        private static readonly MagiaZdoSlice s_slice = new MagiaZdoSlice { MaxCalls = 1024 };

        static bool IsAuthority()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;
        }

        internal static void Tick()
        {
            // Anything other than a server with a ZDOMan cancels a running scan and does nothing
            // more.
            if (!IsAuthority()) { s_slice.Cancel(); return; }
            ZDOMan man = ZDOMan.instance;
            // A different ZDOMan instance resets scan, counter and log state, so totals are not
            // carried from one instance to the next.
            if (man != s_man) { s_man = man; s_slice.Cancel(); s_removed = 0; s_firstDone = false; s_logged = false; s_next = 0f; s_logAt = 0f; }

            if (!s_slice.Running)
            {
                if (Time.time < s_next) { MaybeLog(); return; }
                // The next scan is timed from this scan's start, so a scan that takes longer than
                // six seconds is followed at once by the next one.
                s_next = Time.time + EverySeconds;
                // Skan świata w porcjach (limit wywołań), wznawiany co klatkę.
                s_slice.Start(PrefabName);
            }
            if (!s_slice.Step()) return;

            int hashStable = StringExtensionMethods.GetStableHashCode(PrefabName);
            List<ZDO> found = s_slice.Result;
            int removed = 0;
            long session = ZDOMan.GetSessionID();
            for (int i = 0; i < found.Count; i++)
            {
                ZDO zdo = found[i];
                if (zdo == null || !zdo.IsValid()) continue;
                int prefab = zdo.GetPrefab();
                if (prefab != hashStable && prefab != PrefabHash) continue;
                try
                {
                    // The object is taken over by this session first, then destroyed through
                    // ZDOMan.
                    zdo.SetOwner(session);
                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
                catch (System.Exception ex) { MagiaLog.Site("Lawa4150.Destroy", ex); }
            }
            s_removed += removed;
            // Raport po 12 s od zakończenia pierwszej serii – licznik obejmie też kolejne serie.
            if (!s_firstDone) { s_firstDone = true; s_logAt = Time.time + LogDelay; }
            MaybeLog();
        }

        static void MaybeLog()
        {
            // Logs once only, after the first completed scan plus its 12-second delay.
            if (s_logged || !s_firstDone || Time.time < s_logAt) return;
            s_logged = true;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Lawa 4150: usunięto " + s_removed + " ZDO " + PrefabName + " (hash " + PrefabHash + ")"); }
            catch (System.Exception ex) { MagiaLog.Site("Lawa4150.Log", ex); }
        }
    }
}
