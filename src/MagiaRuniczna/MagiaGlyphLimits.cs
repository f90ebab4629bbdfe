using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Znaki kształtu po stronie serwera: czyje są (OwnedBy), usuwanie ZDO (Destroy) i pilnowanie
    /// limitu stałych znaków w całym świecie, także niezaładowanych (Tick). Klient liczy tylko
    /// załadowane, więc po przeładowaniu świat mógł mieć ich więcej niż limit.
    /// </summary>
    internal static class MagiaGlyphLimits
    {
        /// <summary>
        /// The world scan runs at most every 10 s of unscaled time; the plugin calls Tick from its
        /// 2 s block.
        /// </summary>
        internal const float ScanEvery = 10f;
        private static float s_next;
        private static readonly List<ZDO> s_buf = new List<ZDO>(256);
        internal static int LastRemoved;

        /// <summary>Dawna reguła: liczyła tylko załadowane znaki gracza.</summary>
        internal static bool MayAddPermanent_OLD(int loaded, int inWorld, int limit)
        {
            return loaded < limit;
        }

        /// <summary>
        /// A new permanent glyph is allowed only while both the loaded count and the server's world
        /// count stay under the limit; e.g. 2 loaded, 10 in the world, limit 10 gives false.
        /// </summary>
        internal static bool MayAddPermanent(int loaded, int inWorld, int limit)
        {
            return Math.Max(loaded, inWorld) < limit;
        }

        /// <summary>
        /// Marks in remove the permanent glyphs beyond limit, newest first (added time, then uid),
        /// and then more of the newest while the points exceed budget. Entries already marked stay
        /// marked. The arrays must be the same length.
        /// </summary>
        internal static void PlanPermanentExcess(long[] uids, long[] added, int[] points, bool[] remove, int limit, int budget)
        {
            int n = uids.Length;
            var order = new List<int>(n);
            for (int i = 0; i < n; i++) order.Add(i);
            // Oldest first; equal times keep the uid order, so the highest uids are the newest.
            order.Sort((a, b) => added[a] != added[b] ? added[a].CompareTo(added[b]) : uids[a].CompareTo(uids[b]));
            int kept = 0;
            long total = 0L;
            foreach (int i in order)
            {
                if (remove[i]) continue;
                if (kept >= limit || total + points[i] > budget) { remove[i] = true; continue; }
                kept++;
                total += points[i];
            }
        }

        /// <summary>
        /// Shape glyphs that the player may remove: his player id or session stamped as owner, or
        /// no owner stamp and the asking peer is the host.
        /// </summary>
        internal static List<ZDO> OwnedBy(long pid, long session, bool host)
        {
            var res = new List<ZDO>();
            if (ZDOMan.instance == null) return res;
            Scan();
            int hash = MagiaGlyphWorld.PrefabName.GetStableHashCode();
            foreach (ZDO z in s_buf)
            {
                if (z == null || !z.IsValid() || z.GetPrefab() != hash) continue;
                if (!MagiaOwn.MayRemove(z.GetLong(MagiaGlyphWorld.ZOwner, 0L), pid, session, false, host, false)) continue;
                res.Add(z);
            }
            return res;
        }

        /// <summary>
        /// Removes the object of a ZDO for everyone: through its live instance when one is loaded
        /// here, otherwise the ZDO itself. Ownership is taken first, or the removal stays local.
        /// </summary>
        internal static void Destroy(ZDO z)
        {
            if (z == null || !z.IsValid() || ZDOMan.instance == null) return;
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            if (view != null)
            {
                var nv = view.GetComponent<ZNetView>();
                if (nv != null) { nv.ClaimOwnership(); nv.Destroy(); return; }
            }
            ZDOMan.instance.DestroyZDO(z);
        }

        private static void Scan()
        {
            s_buf.Clear();
            int cursor = 0, guard = 0;
            // The iterative call reports true once done; the guard stops a scan that never does.
            while (guard++ < 1024 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(MagiaGlyphWorld.PrefabName, s_buf, ref cursor)) { }
        }

        /// <summary>
        /// Server only. Per owner, permanent glyphs over MagiaGlyphRules.MaxPermanent or the point
        /// budget are removed, newest first; glyphs held by the star ritual or Odyn are not
        /// counted and never removed.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < s_next) return;
            s_next = Time.unscaledTime + ScanEvery;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            Scan();
            int hash = MagiaGlyphWorld.PrefabName.GetStableHashCode();
            long now = (long)CircleLifetime.NowMs();
            var byOwner = new Dictionary<long, List<ZDO>>();
            foreach (ZDO z in s_buf)
            {
                if (z == null || !z.IsValid() || z.GetPrefab() != hash) continue;
                if (z.GetLong(MagiaGlyphWorld.ZUntil, 0L) > 0L) continue;          // czasowe pilnuje klient
                if (MagiaStarRitual.Holds(z) || MagiaOdynSite.Held(z, now)) continue;
                long owner = z.GetLong(MagiaGlyphWorld.ZOwner, 0L);
                if (owner == 0L) continue;
                List<ZDO> l;
                if (!byOwner.TryGetValue(owner, out l)) byOwner[owner] = l = new List<ZDO>();
                l.Add(z);
            }
            int removed = 0;
            foreach (KeyValuePair<long, List<ZDO>> kv in byOwner)
            {
                List<ZDO> l = kv.Value;
                if (l.Count <= MagiaGlyphRules.MaxPermanent) continue;
                int n = l.Count;
                long[] uids = new long[n], added = new long[n]; int[] pts = new int[n]; bool[] rm = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    uids[i] = l[i].m_uid.ID;
                    added[i] = l[i].GetLong(MagiaGlyphWorld.ZBorn, 0L);
                    pts[i] = l[i].GetInt(MagiaGlyphWorld.ZPoints, 0);
                }
                PlanPermanentExcess(uids, added, pts, rm, MagiaGlyphRules.MaxPermanent, MagiaGlyphRules.PointBudget);
                for (int i = 0; i < n; i++)
                    if (rm[i]) { try { Destroy(l[i]); removed++; } catch (Exception e) { MagiaLog.Site("GlyphLimits.Destroy", e); } }
            }
            LastRemoved = removed;
            if (removed > 0)
                MagiaRunicznaPlugin.Log?.LogInfo("Znaki kształtu: serwer zdjął " + removed + " stałych ponad limit " + MagiaGlyphRules.MaxPermanent);
        }
    }
}
