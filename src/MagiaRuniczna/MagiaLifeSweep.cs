/*
 * Periodically destroys expired objects of sixteen prefab kinds from the server's world data.
 * Every ten seconds Tick takes the next kind in round-robin order and starts a sliced ZDO search
 * for it. Later Ticks step that search until it finishes, so only one kind is searched at a time.
 * Process then destroys each found object that the upkeep rules consider expired and no star
 * ritual holds, and after each full cycle of kinds asks MagiaCircleUpkeep to recount.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaLifeSweep
    {
        private struct Kind { public string Prefab; public float Life; public string Need; }
        /// <summary>
        /// A Life of -1 means CircleLifetime.MaxLife is used. Need, when set, names a long that
        /// must be positive for an object to be touched.
        /// </summary>
        private static readonly Kind[] s_kinds = {
            new Kind { Prefab = "RuneOfKenaz_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfTiwaz_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfHealing_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfJeran_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfFehu_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfLaguz_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfIngwaz_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfDagaz_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfGebo_Zone", Life = -1f },
            new Kind { Prefab = "RuneOfThurisaz_Wall", Life = -1f },
            new Kind { Prefab = "MagiaZaklecieObiektu", Life = 300f },
            new Kind { Prefab = "MR_ZjawaUlv", Life = 300f },
            new Kind { Prefab = "MR_ZjawaOlbrzym", Life = 300f },
            new Kind { Prefab = MagiaNiedzwiedzRules.Prefabs[0], Life = 1200f, Need = "mr_niedz" },
            new Kind { Prefab = MagiaNiedzwiedzRules.Prefabs[1], Life = 1200f, Need = "mr_niedz" },
            new Kind { Prefab = MagiaNiedzwiedzRules.Prefabs[2], Life = 1200f, Need = "mr_niedz" }
        };
        private static float s_next;
        private static int s_k;
        private static readonly List<ZDO> s_buf = new List<ZDO>(64);
        private static readonly MagiaZdoSlice s_slice = new MagiaZdoSlice { MaxCalls = 1024 };
        /// <summary>
        /// Stored so that Ticks after the first apply the right kind's rules when the sliced search
        /// finishes.
        /// </summary>
        private static Kind s_sliceKind;
        internal static int KindCount { get { return s_kinds.Length; } }
        internal static int Removed;
        internal static int Scanned;
        internal static int Rounds;
        internal static void Tick()
        {
            if (s_slice.Running)
            {
                // Losing server status in the middle of a search cancels it instead of finishing
                // it.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { s_slice.Cancel(); return; }
                if (s_slice.Step()) Process(s_sliceKind, s_slice.Result);
                return;
            }
            if (Time.time < s_next) return;
            // The next round is scheduled before the server check, so non-servers also re-check
            // only every ten seconds. With sixteen kinds, a full cycle takes at least 160 s.
            s_next = Time.time + 10f;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            Kind k = s_kinds[s_k];
            s_k = (s_k + 1) % s_kinds.Length;
            Rounds++;
            s_sliceKind = k;
            s_slice.Start(k.Prefab);
            // The first step runs in the same Tick and may finish the search at once.
            if (s_slice.Step()) Process(k, s_slice.Result);
        }

        private static void Process(Kind k, List<ZDO> found)
        {
            float life = k.Life > 0f ? k.Life : CircleLifetime.MaxLife;
            foreach (ZDO z in found)
            {
                if (z == null || !z.IsValid()) continue;
                if (k.Need != null && z.GetLong(k.Need, 0L) <= 0L) continue; // only objects carrying the marker
                Scanned++;
                // Expired objects are destroyed unless a star ritual holds them.
                bool stamped = z.GetLong("magia_born_ms", 0L) > 0;
                float age = CircleLifetime.AgeSeconds(z);
                // Whether the object has a birth stamp, its age and its pillar anchoring decide
                // expiry inside CircleUpkeepRules.SweepExpired; an object held by a star ritual
                // survives even when expired.
                if (CircleUpkeepRules.SweepExpired(stamped, age, life, CircleLifetime.IsPillarAnchored(z)) && !MagiaStarRitual.Holds(z))
                {
                    try { MagiaGlyphLimits.Destroy(z); Removed++; }
                    catch (Exception e) { MagiaLog.Site("MagiaLifeSweep.Destroy", e); }
                }
            }
            // Rounds is counted at each start, so it is a multiple of sixteen exactly when the
            // last kind in the table was processed. Removed is cumulative, so any removal so far
            // triggers the recount.
            if (Removed > 0 && Rounds % s_kinds.Length == 0) MagiaCircleUpkeep.Recount();
        }
    }
}
