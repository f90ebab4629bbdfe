/*
 * Finds where player bases stand so that summoned creatures keep away from them. On the server,
 * ServerDiscs scans ZDOs in the zones around a point, unloaded ones included. It turns wards and
 * player-base areas into fixed discs and collects player-built piece positions, and
 * MagiaStudnia969Rules.Build merges these into a capped disc list. Write and Read carry the list
 * in a package behind a version tag. The client stores it with SetDiscs, and Clear then tests
 * points against those discs and against loaded wards, base areas and pieces.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.969 / 0.41.14: bazy graczy wokół Studni Odyna – koła z ZDO serwera (budowle graczy,
    // Strażniki, obszary bazy), przesyłane w zgodzie do klienta; u klienta także wczytane obiekty.
    internal static class MagiaStudnia969Bazy
    {
        /// <summary>
        /// SetDiscs replaces this list whole, and Clear reads it; an empty list blocks nothing.
        /// </summary>
        private static List<MagiaStudnia969Rules.Disc> s_discs = new List<MagiaStudnia969Rules.Disc>();
        private static Vector3 s_at;
        /// <summary>
        /// These scratch lists are reused and cleared before each fill, so no list is allocated per
        /// zone or per call.
        /// </summary>
        private static readonly List<ZDO> s_buf = new List<ZDO>();
        private static readonly List<Piece> s_pieces = new List<Piece>();
        /// <summary>
        /// Caches Info per prefab hash, filled lazily by InfoOf and never cleared; a prefab whose
        /// lookup failed is cached with empty fields.
        /// </summary>
        private static readonly Dictionary<int, Info> s_info = new Dictionary<int, Info>();
        /// <summary>
        /// The ward list comes from a private static field through reflection, tried once;
        /// s_wardsTried stops retries after a failure.
        /// </summary>
        private static List<PrivateArea> s_wards;
        private static bool s_wardsTried;

        /// <summary>
        /// Ward and Base hold the radius sources for their discs, and 0 means the prefab has
        /// neither.
        /// </summary>
        private struct Info { public bool Piece; public float Ward; public float Base; }

        /// <summary>Koła baz w promieniu radius od from, z ZDO serwera (także niewczytanych stref).</summary>
        internal static List<MagiaStudnia969Rules.Disc> ServerDiscs(Vector3 from, float radius)
        {
            var fixedDiscs = new List<MagiaStudnia969Rules.Disc>();
            // Player piece positions are stored as flat x, z pairs, the form Build takes.
            var pieceXZ = new List<float>();
            try
            {
                ZDOMan zm = ZDOMan.instance;
                // Without a ZDO manager the result is an empty list, and Build is not called.
                if (zm == null) return new List<MagiaStudnia969Rules.Disc>();
                Vector2s c = ZoneSystem.GetZone(from);
                // Zones are 64 m wide. If radius plus PieceClear were 150 m, zr would be 3 and a
                // 7×7 block of zones around the centre zone would be scanned.
                int zr = Mathf.CeilToInt((radius + MagiaStudnia969Rules.PieceClear) / 64f);
                // Objects up to MaxR beyond the radius still count, since a disc centred outside
                // can reach inside.
                float lim = radius + MagiaStudnia969Rules.MaxR;
                for (int i = -zr; i <= zr; i++)
                    for (int j = -zr; j <= zr; j++)
                    {
                        s_buf.Clear();
                        zm.FindSectorObjects(new Vector2s(c.x + i, c.y + j), new SimulationDistance(1, 0, false), s_buf, null);
                        for (int k = 0; k < s_buf.Count; k++)
                        {
                            ZDO z = s_buf[k];
                            if (z == null || !z.IsValid()) continue;
                            Vector3 p = z.GetPosition();
                            float dx = p.x - from.x, dz = p.z - from.z;
                            // Squared XZ distance avoids a square root, and height is ignored.
                            if (dx * dx + dz * dz > lim * lim) continue;
                            Info info = InfoOf(z.GetPrefab());
                            // Strażnik i obszar bazy liczą się zawsze, bez względu na twórcę i stan.
                            if (info.Ward > 0f) fixedDiscs.Add(new MagiaStudnia969Rules.Disc(p.x, p.z, MagiaStudnia969Rules.WardR(info.Ward)));
                            if (info.Base > 0f) fixedDiscs.Add(new MagiaStudnia969Rules.Disc(p.x, p.z, MagiaStudnia969Rules.BaseR(info.Base)));
                            if (!info.Piece) continue;
                            // A nonzero creator id marks a piece as built by a player; pieces
                            // without one are skipped.
                            bool player = z.GetLong(ZDOVars.s_creator, 0L) != 0L;
                            if (!player) continue;
                            pieceXZ.Add(p.x); pieceXZ.Add(p.z);
                        }
                    }
            }
            catch (Exception e) { MagiaLog.Site("Studnia969.ServerDiscs", e); }
            // The cell size that Build reports is not needed here. After an exception, whatever
            // was gathered so far is still passed on.
            float cell;
            return MagiaStudnia969Rules.Build(pieceXZ, fixedDiscs, MagiaStudnia969Rules.MaxDiscs, out cell);
        }

        private static Info InfoOf(int hash)
        {
            Info info;
            if (s_info.TryGetValue(hash, out info)) return info;
            info = new Info();
            try
            {
                GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                // All three facts come from the prefab: any PlayerBase effect area gives the fixed
                // DefaultBaseR rather than that area's own size.
                if (pf != null)
                {
                    info.Piece = pf.GetComponent<Piece>() != null;
                    // Inactive children are searched as well, so a ward nested in a disabled child
                    // still counts.
                    PrivateArea pa = pf.GetComponentInChildren<PrivateArea>(true);
                    // A ward with no positive radius gets DefaultWardR.
                    if (pa != null) info.Ward = pa.m_radius > 0f ? pa.m_radius : MagiaStudnia969Rules.DefaultWardR;
                    foreach (EffectArea ea in pf.GetComponentsInChildren<EffectArea>(true))
                        if (ea != null && (ea.m_type & EffectArea.Type.PlayerBase) != 0) { info.Base = MagiaStudnia969Rules.DefaultBaseR; break; }
                }
            }
            catch (Exception e) { MagiaLog.Site("Studnia969.Info", e); }
            // The result is cached even when lookup failed, so a broken prefab is looked up only
            // once.
            s_info[hash] = info;
            return info;
        }

        internal static void Write(ZPackage pkg, List<MagiaStudnia969Rules.Disc> discs)
        {
            if (pkg == null) return;
            // The layout is a version int, a count int, then x, z and r floats per disc; Read
            // expects exactly this order.
            pkg.Write(MagiaStudnia969Rules.DiscVer);
            // A null list is written as zero discs.
            int n = discs != null ? discs.Count : 0;
            pkg.Write(n);
            for (int i = 0; i < n; i++) { pkg.Write(discs[i].X); pkg.Write(discs[i].Z); pkg.Write(discs[i].R); }
        }

        /// <summary>Koła z odpowiedzi; null, gdy paczka ich nie niesie (stary serwer, start na serwerze).</summary>
        internal static List<MagiaStudnia969Rules.Disc> Read(ZPackage pkg)
        {
            try
            {
                // Returning null, unlike an empty list, tells the caller the reply carried no disc
                // data at all.
                if (pkg == null || pkg.GetPos() >= pkg.Size()) return null;
                if (pkg.ReadInt() != MagiaStudnia969Rules.DiscVer) return null;
                int n = pkg.ReadInt();
                // Counts outside 0..100000 are treated as corrupt, and so is any exception while
                // reading.
                if (n < 0 || n > 100000) return null;
                var l = new List<MagiaStudnia969Rules.Disc>(n);
                for (int i = 0; i < n; i++)
                {
                    float x = pkg.ReadSingle(), z = pkg.ReadSingle(), r = pkg.ReadSingle();
                    l.Add(new MagiaStudnia969Rules.Disc(x, z, r));
                }
                return l;
            }
            catch (Exception e) { MagiaLog.Site("Studnia969.Read", e); return null; }
        }

        /// <summary>Koła od serwera dla zdarzenia startującego u tego klienta przy studni wellPos.</summary>
        internal static void SetDiscs(Vector3 wellPos, List<MagiaStudnia969Rules.Disc> discs)
        {
            s_at = wellPos;
            // Null is stored as an empty list so Clear can use it directly.
            s_discs = discs ?? new List<MagiaStudnia969Rules.Disc>();
        }

        /// <summary>Punkt poza każdą bazą: koła z serwera i wczytane obiekty (obszar bazy, Strażniki, budowle).</summary>
        internal static bool Clear(float x, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(z)) return false;
            // The server discs are checked first because that needs no scene queries.
            if (MagiaStudnia969Rules.Blocked(x, z, s_discs)) return false;
            try
            {
                // The test height is the water level, or 30 when there is no zone system.
                float y = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                Vector3 p = new Vector3(x, y, z);
                if (EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 0f) != null) return false;
                if (!s_wardsTried)
                {
                    s_wardsTried = true;
                    // The reflection attempt runs once; if it fails, the ward loop is skipped from
                    // then on.
                    try { s_wards = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas"); }
                    catch (Exception e) { MagiaLog.Site("Studnia969.Wards", e); }
                }
                if (s_wards != null)
                    foreach (PrivateArea pa in s_wards)
                    {
                        if (pa == null) continue;
                        Vector3 w = pa.transform.position;
                        // Each loaded ward blocks the point when InWard places it within that
                        // ward's radius.
                        if (MagiaStudnia969Rules.InWard(x, z, w.x, w.z, pa.m_radius)) return false;
                    }
                s_pieces.Clear();
                // Only pieces within PieceClear that carry a creator id block the point. An
                // exception in any of these scene checks is logged and the point counts as clear.
                Piece.GetAllPiecesInRadius(p, MagiaStudnia969Rules.PieceClear, s_pieces);
                foreach (Piece pc in s_pieces)
                    if (pc != null && pc.GetCreator() != 0L) return false;
            }
            catch (Exception e) { MagiaLog.Site("Studnia969.Clear", e); }
            return true;
        }

        /// <summary>
        /// This overload takes a position and ignores its height.
        /// </summary>
        internal static bool ClearV(Vector3 p) { return Clear(p.x, p.z); }

        /// <summary>Gon przy studni: punkt w bazie (koła ze zgody albo wczytana baza).</summary>
        internal static bool LocalBlocked(Vector3 p) { return !Clear(p.x, p.z); }
    }
}
