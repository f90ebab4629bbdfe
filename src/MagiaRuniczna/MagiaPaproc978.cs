/*
 * Server-side planting of a fern prefab at fixed sites on a 168 m grid, each filled up to three
 * ferns. Tick, run repeatedly, gathers peer and host positions, picks nearby sites in already
 * generated zones, and hands at most two per call to CheckSite. CheckSite counts ferns and
 * blockers with Count, draws seeded points in a disc, filters them by terrain, water, blockers and
 * locations, and makes ZDOs through CreateFern. The pure rules class holds the grid, seed and disc
 * math plus self-test and simulation routines; any exception or count mismatch sets a flag that
 * stops planting until the world unloads.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// #978 sadzenie paproci runicznych. Serwer raz na 3 s sprawdza stanowiska wokół
    /// graczy (peery i host) – paproć rośnie tylko w strefach już wygenerowanych.
    /// </summary>
    internal static class MagiaPaproc978
    {
        /// <summary>
        /// Time.time at or after which the next check may run; throttles Tick to once every
        /// CheckEverySec seconds.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Set on any exception or a recount mismatch; Tick returns early while set, and it is
        /// cleared only when the game instances disappear.
        /// </summary>
        private static bool s_off;
        /// <summary>
        /// Stable hashes of the fern prefab and the terrain-modification prefab, filled lazily on
        /// the first server check; zero means not yet computed.
        /// </summary>
        private static int s_fern, s_terrain;
        /// <summary>
        /// Keys of sites already checked this session, so each site is examined once until the
        /// world unloads.
        /// </summary>
        private static readonly HashSet<long> s_done = new HashSet<long>();
        /// <summary>
        /// Reused scratch lists to avoid allocating each tick; s_buf holds ZDOs found by Count,
        /// s_pos the player reference positions.
        /// </summary>
        private static readonly List<ZDO> s_buf = new List<ZDO>();
        private static readonly List<UnityEngine.Vector3> s_pos = new List<UnityEngine.Vector3>();
        /// <summary>
        /// Positions of terrain edits and player-created objects within 32 m, filled by Count when
        /// blockers is true and read by CheckSite.
        /// </summary>
        private static readonly List<UnityEngine.Vector3> s_block = new List<UnityEngine.Vector3>();
        /// <summary>
        /// Points planted in the current CheckSite call, used for the pair spacing rule and the
        /// final recount.
        /// </summary>
        private static readonly List<UnityEngine.Vector3> s_made = new List<UnityEngine.Vector3>();
        /// <summary>
        /// Reflection handle for ZoneSystem's generated-zone set; s_genTried makes the lookup
        /// happen only once even if it fails.
        /// </summary>
        private static System.Reflection.FieldInfo s_genFi;
        private static bool s_genTried;
        /// <summary>
        /// Running totals reported in the throttled log line.
        /// </summary>
        internal static int Planted, SitesChecked;

        /// <summary>Jawna obsługa wyjątków: gdy coś pójdzie nie tak, sadzenie
        /// jest wyłączone do restartu.</summary>
        internal static void Tick()
        {
            try
            {
                ZNet net = ZNet.instance;
                ZoneSystem zs = ZoneSystem.instance;
                WorldGenerator wg = WorldGenerator.instance;
                ZDOMan zm = ZDOMan.instance;
                // A missing instance means no world is loaded, so session state is reset and
                // planting starts fresh in the next world.
                if (net == null || zs == null || wg == null || zm == null || ZNetScene.instance == null)
                {
                    if (s_done.Count > 0 || s_off) { s_done.Clear(); s_off = false; s_next = 0f; }
                    return;
                }
                // Only the server plants; clients and the disabled state do nothing.
                if (s_off || !net.IsServer()) return;
                float time = Time.time;
                if (time < s_next) return;
                s_next = time + MagiaPaproc978Rules.CheckEverySec;
                if (s_fern == 0)
                {
                    s_fern = "MagiaRuniczna_RunicznaPaproc971".GetStableHashCode();
                    s_terrain = "_TerrainCompiler".GetStableHashCode();
                }
                // Without the fern prefab registered nothing can be created, so the check is
                // skipped but will retry next interval.
                if (ZNetScene.instance.GetPrefab(s_fern) == null) return;
                HashSet<Vector2s> generated = MagiaPaproc978.Generated(zs);
                if (generated == null) return;

                s_pos.Clear();
                foreach (ZNetPeer peer in net.GetPeers())
                    if (peer != null && peer.IsReady()) s_pos.Add(peer.GetRefPos());
                // A non-dedicated server is also a player, so its own reference position counts
                // alongside the peers.
                if (!net.IsDedicated()) s_pos.Add(net.GetReferencePosition());

                // At most two sites are examined per tick; with a 3 s interval that spreads the
                // terrain sampling over time.
                int budget = 2;
                const float maxDist = 250f;
                const float maxDist2 = maxDist * maxDist;
                foreach (Vector3 sp in s_pos)
                {
                    // The nearest site to the player plus its eight neighbours are tried; e.g. a
                    // player at x=200 gives camI=1 and columns 0..2.
                    int camI = MagiaPaproc978Rules.SiteIndex(sp.x);
                    int camJ = MagiaPaproc978Rules.SiteIndex(sp.z);
                    for (int di = -1; di <= 1; di++)
                    {
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int i = camI + di, j = camJ + dj;
                            long key = MagiaPaproc978Rules.SiteKey(i, j);
                            // The key is recorded before CheckSite, so a site that fails or plants
                            // nothing is not revisited this session.
                            if (s_done.Contains(key)) continue;
                            Vector3 c = new Vector3(MagiaPaproc978Rules.SiteCenter(i), 0f,
                                MagiaPaproc978Rules.SiteCenter(j));
                            float dx = c.x - sp.x, dz = c.z - sp.z;
                            // Neighbouring centres can be up to about 168·√2+84 m away; only those
                            // within 250 m of the player are used.
                            if (dx * dx + dz * dz > maxDist2) continue;
                            // Sites in zones not yet generated are left alone, and are not marked
                            // done, so they are retried once the zone exists.
                            if (!generated.Contains(ZoneSystem.GetZone(c))) continue;
                            s_done.Add(key);
                            SitesChecked++;
                            CheckSite(i, j, c, zs, wg, zm);
                            // The return ends the whole tick, not just the inner loop, once the
                            // budget of two is spent or CheckSite disabled planting.
                            if (s_off || --budget <= 0) return;
                        }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("Paproc978.Tick", e); s_off = true; }
        }

        /// <summary>
        /// Reads the private generated-zone set by reflection; null means the field or value is
        /// unavailable, which makes Tick skip.
        /// </summary>
        private static HashSet<Vector2s> Generated(ZoneSystem zs)
        {
            try
            {
                if (!s_genTried)
                {
                    s_genTried = true;
                    s_genFi = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
                }
                if (s_genFi == null)
                {
                    MagiaLog.Once("paproc978.gen", MagiaPaproc978Rules.LogPrefix
                        + "brak listy wygenerowanych stref – paproć nie jest sadzona", BepInEx.Logging.LogLevel.Warning);
                    return null;
                }
                // The cast yields null if the field holds another type, and Tick then skips as
                // well.
                return s_genFi.GetValue(zs) as HashSet<Vector2s>;
            }
            catch (Exception e) { MagiaLog.Site("Paproc978.Generated", e); return null; }
        }

        /// <summary>Liczy paprocie do 12 m od środka stanowiska. Z blockers zbiera też
        /// do 32 m zapisy terenu i obiekty postawione przez graczy.</summary>
        private static int Count(Vector3 c, ZDOMan zm, bool blockers)
        {
            // s_block is cleared only in blocker mode, so a later call with blockers false keeps
            // the list from the first call.
            s_buf.Clear();
            if (blockers) s_block.Clear();
            // Candidate ZDOs come from the sector lookup around the site's zone; the distance
            // tests below narrow them to the site.
            zm.FindSectorObjects(ZoneSystem.GetZone(c), new SimulationDistance(1, 0, true), s_buf, null);
            const float stand2 = 12f * 12f;
            const float block2 = 32f * 32f;
            int standing = 0;
            foreach (ZDO z in s_buf)
            {
                if (z == null) continue;
                Vector3 p = z.GetPosition();
                float x = p.x - c.x, zz = p.z - c.z;
                float d2 = x * x + zz * zz;
                int prefab = z.GetPrefab();
                // Ferns are counted only within 12 m and never treated as blockers, whatever their
                // distance.
                if (prefab == s_fern)
                {
                    if (d2 <= stand2) standing++;
                    continue;
                }
                // A blocker is a terrain-edit object or any ZDO with a non-zero creator id within
                // 32 m of the centre.
                if (blockers && d2 <= block2
                    && (prefab == s_terrain || z.GetLong(ZDOVars.s_creator, 0L) != 0L))
                    s_block.Add(p);
            }
            return standing;
        }

        /// <summary>
        /// Tops a site up to MaxPerSite ferns, then recounts to confirm the new ZDOs are visible to
        /// the sector lookup.
        /// </summary>
        private static void CheckSite(int i, int j, Vector3 c, ZoneSystem zs, WorldGenerator wg, ZDOMan zm)
        {
            int have = Count(c, zm, true);
            // E.g. one fern already standing gives need 3−1=2, so the loop below stops after two
            // plantings or 24 tries.
            int need = MagiaPaproc978Rules.MaxPerSite - have;
            if (need <= 0) return;
            // Seeding from world seed and site indices makes the candidate points repeat for the
            // same site in the same world.
            System.Random r = new System.Random(MagiaPaproc978Rules.SiteSeed(wg.GetSeed(), i, j));
            float waterLimit = zs.m_waterLevel + MagiaPaproc978Rules.WaterMarginM;
            const float block2 = MagiaPaproc978Rules.BuildClearM * MagiaPaproc978Rules.BuildClearM;
            const float pair2 = MagiaPaproc978Rules.PairMinM * MagiaPaproc978Rules.PairMinM;
            s_made.Clear();
            for (int k = 0; k < MagiaPaproc978Rules.PlantTries && s_made.Count < need; k++)
            {
                float dx, dz;
                // Two draws per try give a uniform point in a 10.5 m disc around the centre.
                MagiaPaproc978Rules.PlantOffset(r.NextDouble(), r.NextDouble(), out dx, out dz);
                float x = c.x + dx, z = c.z + dz;
                Vector3 p = new Vector3(x, 0f, z);
                // Only Black Forest ground qualifies; other biomes just use up a try.
                if (wg.GetBiome(p) != Heightmap.Biome.BlackForest) continue;
                float h = wg.GetHeight(x, z);
                if (h <= waterLimit) continue;
                // Slope test: heights 1.5 m away on both axes must differ by at most 1.2 m, and
                // even the lowest sample must clear the water limit.
                float a = wg.GetHeight(x + 1.5f, z), b = wg.GetHeight(x - 1.5f, z);
                float cc = wg.GetHeight(x, z + 1.5f), d = wg.GetHeight(x, z - 1.5f);
                float lo = Mathf.Min(Mathf.Min(a, b), Mathf.Min(cc, d));
                if (Mathf.Max(Mathf.Max(a, b), Mathf.Max(cc, d)) - lo > MagiaPaproc978Rules.MaxSlopeM) continue;
                if (lo <= waterLimit) continue;
                bool near = false;
                foreach (Vector3 m in s_block)
                {
                    float ex = m.x - x, ez = m.z - z;
                    if (ex * ex + ez * ez < block2) { near = true; break; }
                }
                // Pair spacing only checks ferns made in this call; existing ferns are counted but
                // their positions are not kept.
                if (!near)
                    foreach (Vector3 m in s_made)
                    {
                        float ex = m.x - x, ez = m.z - z;
                        if (ex * ex + ez * ez < pair2) { near = true; break; }
                    }
                // Points within 20 m of a blocker, 2 m of a new fern, or near a location are
                // rejected.
                if (near || NearLocation(zs, p)) continue;
                p.y = h;
                // The yaw draw happens only on accepted points, so it shifts later candidates; a
                // failed create ends the loop early.
                if (!CreateFern(p, (float)r.NextDouble() * 360f, zm)) break;
                s_made.Add(p);
            }
            if (s_made.Count == 0) return;
            int now = Count(c, zm, false);
            // If the recount sees fewer ferns than before plus planted, e.g. 1+2 expected but 2
            // seen, planting is turned off for the session.
            if (now < have + s_made.Count)
            {
                s_off = true;
                MagiaRunicznaPlugin.Log?.LogError(MagiaPaproc978Rules.LogPrefix
                    + "po posadzeniu " + s_made.Count + " paproci licznik widzi " + now
                    + " (było " + have + ") – sadzenie wyłączone do restartu");
                return;
            }
            Planted += s_made.Count;
            MagiaLog.Throttled("paproc978.plant", MagiaPaproc978Rules.LogPrefix
                + "posadzone paprocie na stanowiskach: " + Planted + " (sprawdzonych stanowisk " + SitesChecked + ")",
                60f, BepInEx.Logging.LogLevel.Info);
        }

        /// <summary>Tworzenie ZDO paproci z ustawieniami jej prefabu, właściciel 0.</summary>
        private static bool CreateFern(Vector3 p, float yaw, ZDOMan zm)
        {
            // Copies persistence, type and distant flags from the prefab's ZNetView; with no view
            // the ZDO is just marked persistent.
            GameObject go = ZNetScene.instance.GetPrefab(s_fern);
            if (go == null) return false;
            ZNetView view = go.GetComponent<ZNetView>();
            ZDO z = zm.CreateNewZDO(p, s_fern);
            if (z == null) return false;
            z.Persistent = view == null || view.m_persistent;
            if (view != null)
            {
                z.Type = view.m_type;
                z.Distant = view.m_distant;
            }
            z.SetPrefab(s_fern);
            z.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            // Owner 0 leaves the ZDO unclaimed until a client takes it over.
            z.SetOwner(0L);
            return true;
        }

        /// <summary>Czy punkt leży w zasięgu lokacji ze swojej lub sąsiedniej strefy.</summary>
        private static bool NearLocation(ZoneSystem zs, Vector3 p)
        {
            try
            {
                // Location instances are keyed by zone, so only the point's zone and its eight
                // neighbours need checking.
                if (zs.m_locationInstances == null) return false;
                Vector2s z = ZoneSystem.GetZone(p);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        ZoneSystem.LocationInstance li;
                        if (!zs.m_locationInstances.TryGetValue(new Vector2s(z.x + dx, z.y + dz), out li))
                            continue;
                        // Default radius 16 m when the location has no usable exterior radius; 8 m
                        // is added as margin, e.g. radius 20 rejects points under 28 m.
                        float r = 16f;
                        if (li.m_location != null && li.m_location.m_exteriorRadius > 0.1f)
                            r = li.m_location.m_exteriorRadius;
                        float x = li.m_position.x - p.x, zz = li.m_position.z - p.z;
                        if (x * x + zz * zz < (r + 8f) * (r + 8f)) return true;
                    }
            }
            catch (Exception e) { MagiaLog.Site("Paproc978.Loc", e); }
            return false;
        }
    }

    /// <summary>Logika #978 wydzielona bez obiektów gry (siatka stanowisk, ziarno,
    /// rozkład w dysku), żeby dało się ją sprawdzić bez odpalenia gry.</summary>
    internal static class MagiaPaproc978Rules
    {
        internal const string LogPrefix = "Paproć 978: ";
        /// <summary>
        /// Grid spacing of site centres on both axes; sites sit at multiples of 168 m, with the
        /// origin as site (0,0).
        /// </summary>
        internal const float SiteStep = 168f;
        internal const float SiteRadius = 12f;
        internal const int MaxPerSite = 3;
        internal const float CheckEverySec = 3f;
        internal const float PlantRange = 250f;
        internal const int SitesPerTick = 2;
        internal const int PlantTries = 24;
        internal const float PlantInner = 10.5f;
        internal const float MaxSlopeM = 1.2f;
        internal const float BuildClearM = 20f;
        internal const float PairMinM = 2f;
        /// <summary>Nie w wodzie: zapas nad poziomem wody.</summary>
        internal const float WaterMarginM = 0.6f;

        /// <summary>Numer stanowiska najbliższego współrzędnej.</summary>
        internal static int SiteIndex(float v)
        {
            // Rounds to the nearest index; e.g. 83.9 gives floor(0.9994)=0 and 84.1 gives
            // floor(1.0006)=1.
            return (int)Math.Floor(v / SiteStep + 0.5f);
        }
        internal static float SiteCenter(int i) { return i * SiteStep; }
        /// <summary>
        /// Packs i into the high 32 bits and j as unsigned into the low bits, so (1,−2) becomes
        /// 0x1_FFFFFFFE with no collisions.
        /// </summary>
        internal static long SiteKey(int i, int j) { return ((long)i << 32) ^ (uint)j; }

        /// <summary>Czy punkt leży w kole stanowiska (promień SiteRadius).</summary>
        internal static bool InSite(float x, float z, out int i, out int j)
        {
            i = SiteIndex(x);
            j = SiteIndex(z);
            float dx = x - SiteCenter(i), dz = z - SiteCenter(j);
            return dx * dx + dz * dz <= SiteRadius * SiteRadius;
        }

        /// <summary>Przesunięcie w dysku: pierwiastek rozkłada równomiernie po polu.</summary>
        internal static void PlantOffset(double a, double b, out float dx, out float dz)
        {
            // The square root maps a uniform a to a uniform area; a=0.25 gives radius
            // 10.5·0.5=5.25 m; inputs outside 0..1 are clamped.
            double r = PlantInner * Math.Sqrt(Math.Max(0.0, Math.Min(1.0, a)));
            double t = 2 * Math.PI * b;
            dx = (float)(r * Math.Cos(t));
            dz = (float)(r * Math.Sin(t));
        }

        /// <summary>
        /// Mixes the world seed with the indices times two large constants; unchecked lets the
        /// products wrap, and (1,2) and (2,1) differ because the constants differ.
        /// </summary>
        internal static int SiteSeed(int worldSeed, int i, int j)
        {
            unchecked { return worldSeed ^ (i * 73856093) ^ (j * 19349663) ^ 0x978; }
        }

        /// <summary>
        /// Checks rounding at the midpoints, circle membership, disc bounds and seed behaviour; why
        /// lists the failed checks joined by semicolons.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> errors = new List<string>();
            if (SiteIndex(83.9f) != 0 || SiteIndex(84.1f) != 1 || SiteIndex(-84.1f) != -1
                || SiteIndex(-83.9f) != 0)
                errors.Add("numer stanowiska");
            int i, j;
            // (179,−336) rounds to site (1,−2) with dx=11, dz=0, inside the 12 m circle; (177,9)
            // is 12.73 m from (168,0), outside.
            if (!InSite(179f, -336f, out i, out j) || i != 1 || j != -2)
                errors.Add("w kole stanowiska");
            if (InSite(177f, 9f, out i, out j))
                errors.Add("poza kołem (12,7 m)");
            // Między stanowiskami (perimeter) nie ma.
            if (InSite(84f, 0f, out i, out j))
                errors.Add("w połowie drogi między stanowiskami");
            // Eleven sample pairs, including a=1, must stay within PlantInner plus a small float
            // tolerance.
            for (int k = 0; k <= 10; k++)
            {
                float dx, dz;
                PlantOffset(k / 10.0, k / 7.0, out dx, out dz);
                if (dx * dx + dz * dz > PlantInner * PlantInner + 0.001f)
                    errors.Add("punkt sadzenia poza kołem");
            }
            if (SiteSeed(5, 1, 2) == SiteSeed(5, 2, 1) || SiteSeed(5, 1, 2) != SiteSeed(5, 1, 2))
                errors.Add("ziarno stanowiska");
            why = string.Join("; ", errors);
            return errors.Count == 0;
        }

        /// <summary>Symulacja 60 tys. losowych punktów na mapie 2 km: po przycięciu
        /// przez MagiaPaproc974Rules.ToRemove liczy najgęstsze skupisko w promieniu 140 m.</summary>
        internal static bool Simulate(int seed, out int worst, out int kept)
        {
            System.Random r = new System.Random(seed);
            Dictionary<long, List<float[]>> sites = new Dictionary<long, List<float[]>>();
            for (int k = 0; k < 60000; k++)
            {
                float x = (float)(r.NextDouble() * 2000 - 1000);
                float z = (float)(r.NextDouble() * 2000 - 1000);
                int i, j;
                // Only points inside site circles are kept, grouped per site key; the loop index k
                // is stored as the point's third value and later used as age.
                if (!InSite(x, z, out i, out j)) continue;
                long key = SiteKey(i, j);
                List<float[]> list;
                if (!sites.TryGetValue(key, out list)) sites[key] = list = new List<float[]>();
                list.Add(new float[] { x, z, k });
            }
            List<float[]> kept2 = new List<float[]>();
            foreach (List<float[]> list in sites.Values)
            {
                List<long> uids = new List<long>();
                List<uint> ages = new List<uint>();
                foreach (float[] p in list)
                {
                    // Each point is given the same uid and its creation order as age, and ToRemove
                    // returns indices into the site's list to drop.
                    uids.Add(1L);
                    ages.Add((uint)p[2]);
                }
                HashSet<int> rem = new HashSet<int>(MagiaPaproc974Rules.ToRemove(true, uids, ages));
                for (int k = 0; k < list.Count; k++)
                    if (!rem.Contains(k)) kept2.Add(list[k]);
            }
            worst = 0;
            kept = kept2.Count;
            // Neighbouring circles are at least 168−24=144 m apart along an axis, so a 140 m
            // window only reaches points of one site.
            const float d2 = 140f * 140f;       // 140 m
            foreach (float[] a in kept2)
            {
                int c = 0;
                // The count includes the point itself, so a lone fern counts as 1.
                foreach (float[] b in kept2)
                {
                    float dx = a[0] - b[0], dz = a[1] - b[1];
                    if (dx * dx + dz * dz <= d2) c++;
                }
                if (c > worst) worst = c;
            }
            // Success means no kept cluster exceeds MaxPerSite.
            return worst <= MaxPerSite;
        }
    }
}
