/*
 * Sets up a world-feature layer for a custom region: server-synced config entries, smoothing
 * terrain-modifier prefabs in three radii, and one persistent runner object. During zone
 * generation, Terrain snaps each planned feature to a prefab radius, keeps only flat, dry spots
 * away from locations, places the modifiers and regenerates the heightmap. On the server, StarTick
 * keeps a per-player timer; when one is due and the roll passes, FindLanding searches for a clear
 * spot and Fall writes a persistent star-ore ZDO there. Build must have filled the prefab table
 * before Terrain can place anything. The last helpers find particle objects and materials on
 * existing environments and prefabs for the atmosphere.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pagórki i niecki na nowych ziemiach krainy, nocny spadek gwiezdnych bryl i atmosfera.
    /// </summary>
    internal static class MagiaKraina4177Swiat
    {
        private const string Section = "15 - Świat (synchronizowane z serwera)";

        /// <summary>
        /// Each entry stays null until Bind succeeds, and readers treat null differently: Terrain
        /// keeps working (terrain on), StarTick returns (stars off), and the numeric reads fall
        /// back to their bind defaults.
        /// </summary>
        internal static ConfigEntry<bool> TerrainOn;
        internal static ConfigEntry<bool> AtmoOn;
        internal static ConfigEntry<bool> StarsOn;
        internal static ConfigEntry<float> StarEvery;
        internal static ConfigEntry<float> StarChance;
        internal static ConfigEntry<int> StarMetal;
        internal static ConfigEntry<int> StarLimit;
        internal static ConfigEntry<int> StarTool;

        /// <summary>
        /// One prefab per radius; Nearest snaps planned radii to these values, and Info reads the
        /// radius back from the prefab name suffix, so "MR4177_Teren_8" gives Hill 8.
        /// </summary>
        internal static readonly int[] TerrainRadii = { 6, 8, 10 };
        private static readonly string[] MistDonors = { "vfx_swamp_mist", "vfx_ground_fog" };
        private const string FireflyDonor = "FireFlies";
        internal const string TerrainPrefix = "MR4177_Teren_";
        private const string StarOreName = "MagiaRuniczna_GwiezdnaBryla";
        /// <summary>
        /// Used only as a bit mask: a point counts as region land when GetBiome's result shares
        /// this bit.
        /// </summary>
        private const Heightmap.Biome RegionBiome = (Heightmap.Biome)1024;
        /// <summary>
        /// Keyed by radius and filled by Build, holding only the radii whose prefab was registered
        /// without an exception.
        /// </summary>
        private static readonly Dictionary<int, GameObject> s_terrain = new Dictionary<int, GameObject>();

        /// <summary>
        /// Running totals, only ever increased: placed terrain modifiers and fallen stars.
        /// </summary>
        internal static int TerrainPlaced, StarsFallen;
        /// <summary>
        /// Created once and marked DontDestroyOnLoad, so the runner survives scene changes.
        /// </summary>
        private static GameObject s_runner;

        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                // Admin-only attributes shared by every entry except the atmosphere, which gets
                // its own non-admin attributes because it only changes local visuals.
                var server = new ConfigurationManagerAttributes { IsAdminOnly = true };
                TerrainOn = cfg.Bind(Section, "KrainaTerenV1", true,
                    new ConfigDescription(
                        "0.42.177: Kraina Jotunów – łagodne pagórki i niecki. Tylko na nowych ziemiach (pierwsze wygenerowanie strefy), " +
                        "nigdy w odkrytych miejscach, przy budowlach ani lokacjach.",
                        null, server));
                AtmoOn = cfg.Bind(Section, "KrainaAtmosferaV1", true,
                    new ConfigDescription(
                        "0.42.177: Kraina Jotunów – mgiełka, unoszące się zarodniki, nocą świetliki i lekki szaro-zielony odcień mgły. Tylko wygląd u tego gracza.",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = false }));
                StarsOn = cfg.Bind(Section, "KrainaGwiazdyV1", false,
                    new ConfigDescription(
                        "0.42.177: nocą w Krainie Jotunów czasem spada gwiazda – gwiezdna bryła jak z rytuału, z mniejszą ilością metalu. " +
                        "Domyślnie wyłączone, dopóki liczby poniżej nie zostaną zatwierdzone.",
                        null, server));
                // Minutes; StarTick turns this into seconds and never waits less than 60 s.
                StarEvery = cfg.Bind(Section, "KrainaGwiazdyCoIleMinutV1", 5f,
                    new ConfigDescription("Co ile minut (czasu rzeczywistego) sprawdzać, czy nocą spada gwiazda przy graczu w krainie. Propozycja.", new AcceptableValueRange<float>(1f, 240f), server));
                StarChance = cfg.Bind(Section, "KrainaGwiazdySzansaV1", 0.1f,
                    new ConfigDescription("Szansa na gwiazdę przy jednym sprawdzeniu (0,1 = 10 %). Propozycja.", new AcceptableValueRange<float>(0f, 1f), server));
                StarMetal = cfg.Bind(Section, "KrainaGwiazdyMetalV1", 2,
                    new ConfigDescription("Ile gwiezdnego metalu daje bryła z nieba (z rytuału: 10). Propozycja.", new AcceptableValueRange<int>(1, 50), server));
                // Counted by NearStars against flagged, still-existing star ZDOs within 500 m
                // horizontally.
                StarLimit = cfg.Bind(Section, "KrainaGwiazdyLimitV1", 2,
                    new ConfigDescription("Najwięcej niewykopanych brył z nieba w promieniu 500 m od gracza. Propozycja.", new AcceptableValueRange<int>(0, 10), server));
                StarTool = cfg.Bind(Section, "KrainaGwiazdyKilofV1", 2,
                    new ConfigDescription("Najniższy poziom kilofa do bryły z nieba: 2 = brązowy (jak w rytuale). Propozycja.", new AcceptableValueRange<int>(0, 10), server));
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4177Swiat.Bind", ex); }
        }

        /// <summary>
        /// Each radius is built inside its own try, so one failure leaves the other radii usable;
        /// the count check afterwards logs a single error when the set is partial.
        /// </summary>
        internal static void Build()
        {
            foreach (int radius in TerrainRadii)
            {
                try
                {
                    // The collider, renderer and mesh filter are stripped below when present, so
                    // placed instances are invisible and block nothing.
                    GameObject pf = PrefabManager.Instance.CreateEmptyPrefab(TerrainPrefix + radius, true);
                    var box = pf.GetComponent<BoxCollider>();
                    if (box != null) UnityEngine.Object.DestroyImmediate(box, true);
                    var mr = pf.GetComponent<MeshRenderer>();
                    if (mr != null) UnityEngine.Object.DestroyImmediate(mr, true);
                    var mf = pf.GetComponent<MeshFilter>();
                    if (mf != null) UnityEngine.Object.DestroyImmediate(mf, true);
                    var nview = pf.GetComponent<ZNetView>();
                    // Persistent, so placed modifiers are saved with the zone and are not placed
                    // again when it loads.
                    if (nview != null) nview.m_persistent = true;

                    // The modifier sits on a child: it smooths over the given radius with power 3
                    // and does no levelling, painting or square shape.
                    var child = new GameObject("Teren");
                    child.transform.SetParent(pf.transform, false);
                    var tm = child.AddComponent<TerrainModifier>();
                    tm.m_level = false;
                    tm.m_smooth = true;
                    tm.m_smoothRadius = radius;
                    tm.m_smoothPower = 3f;
                    tm.m_square = false;
                    tm.m_levelOffset = 0f;
                    tm.m_paintCleared = false;
                    tm.m_playerModifiction = false;
                    tm.m_useTerrainCompiler = false;

                    // Only after registration succeeds is the prefab stored; a throw earlier
                    // leaves this radius absent from s_terrain.
                    PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(pf, true));
                    s_terrain[radius] = pf;
                }
                catch (Exception ex) { MagiaLog.Site("Kraina4177Swiat.Terrain " + radius, ex); }
            }

            // With a partial table, Terrain can still snap to a missing radius; its TryGetValue
            // check then skips that feature.
            if (s_terrain.Count != TerrainRadii.Length)
                MagiaLog.Once("kraina4177.teren",
                    "[Kraina 4177] teren: tylko " + s_terrain.Count + "/" + TerrainRadii.Length + " wzorów – pagórki częściowo wyłączone",
                    BepInEx.Logging.LogLevel.Error);
            try
            {
                // Guards against a second runner if Build runs again.
                if (s_runner == null)
                {
                    s_runner = new GameObject("MR4177_Swiat");
                    UnityEngine.Object.DontDestroyOnLoad(s_runner);
                    s_runner.AddComponent<MagiaKraina4177SwiatRunner>();
                }
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4177Swiat.Runner", ex); }
        }

        /// <summary>
        /// Picks the closest entry, keeping the earlier one on ties because the comparison is
        /// strict: 7 gives 6 (tie with 8), 7.1 gives 8, 12 gives 10.
        /// </summary>
        private static int Nearest(float r)
        {
            int best = TerrainRadii[0];
            foreach (int v in TerrainRadii) if (Math.Abs(v - r) < Math.Abs(best - r)) best = v;
            return best;
        }

        // ---------------------------------------------------------------------
        // Na nowo generowanych ziemiach krainy dostawia pagórki i niecki.
        // ---------------------------------------------------------------------
        internal static void Terrain(ZoneSystem zs, Vector3 center, Heightmap hmap, ZoneSystem.SpawnMode mode, List<GameObject> spawned)
        {
            // A null TerrainOn does not stop placement; only an explicit false does, and an empty
            // prefab table stops it too.
            if (TerrainOn != null && !TerrainOn.Value) return;
            if (zs == null || hmap == null || WorldGenerator.instance == null || s_terrain.Count == 0) return;
            // Other spawn modes place nothing.
            if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
            // A zone holding a location gets no features at all.
            if (zs.ZoneHasLocation(center)) return;

            // The plan depends only on seed and zone index, so the same zone always gets the same
            // candidate features.
            int seed = WorldGenerator.instance.GetSeed();
            int zx = MagiaKraina4177SwiatRules.ZoneIndex(center.x), zz = MagiaKraina4177SwiatRules.ZoneIndex(center.z);
            var plan = MagiaKraina4177SwiatRules.Plan(seed, zx, zz, center.x, center.z);
            int placed = 0;
            float water = zs.m_waterLevel;

            foreach (MagiaKraina4177SwiatRules.Feature f in plan)
            {
                int radius = Nearest(f.Radius);
                // The snapped radius is written back before Inside, so the bounds test uses the
                // radius actually placed.
                f.Radius = radius;
                if (!MagiaKraina4177SwiatRules.Inside(f, center.x, center.z)) continue;
                if (!MagiaKraina4177Rules.InRegion(seed, f.X, f.Z)) continue;
                if ((WorldGenerator.instance.GetBiome(f.X, f.Z, 0.02f, false) & RegionBiome) == 0) continue;

                // Flatness test on the center plus 8 ring points at 45° steps on the snapped
                // radius: center 30 with ring heights 29.6–30.4 gives range 0.8 and passes, while
                // 29.5–30.5 gives 1.0 and is skipped.
                float hmin = float.MaxValue, hmax = float.MinValue, c = WorldGenerator.instance.GetHeight(f.X, f.Z);
                for (int a = 0; a < 8; a++)
                {
                    float ang = a * Mathf.PI * 0.25f;
                    float hh = WorldGenerator.instance.GetHeight(f.X + Mathf.Cos(ang) * radius, f.Z + Mathf.Sin(ang) * radius);
                    hmin = Mathf.Min(hmin, hh);
                    hmax = Mathf.Max(hmax, hh);
                }
                hmin = Mathf.Min(hmin, c);
                hmax = Mathf.Max(hmax, c);
                if (hmax - hmin > 0.9f) continue;                          // flat patch only
                if (hmin < water + 2f) continue;                           // never dry out the shore
                // Only x and z matter to NearLocation, so y is left at 0.
                if (NearLocation(zs, new Vector3(f.X, 0, f.Z), radius)) continue;

                GameObject pf;
                if (!s_terrain.TryGetValue(radius, out pf) || pf == null) continue;

                // The modifier sits at center ground height plus the plan's offset.
                var pos = new Vector3(f.X, c + f.Offset, f.Z);
                // In Ghost mode the instantiation must be wrapped by StartGhostInit and
                // FinishGhostInit, and the object is handed to the caller through spawned.
                if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
                GameObject go = UnityEngine.Object.Instantiate(pf, pos, Quaternion.identity);
                if (mode == ZoneSystem.SpawnMode.Ghost) { spawned?.Add(go); ZNetView.FinishGhostInit(); }
                placed++;
            }

            // The heightmap is regenerated, and the counter raised, only when at least one
            // modifier was placed.
            if (placed == 0) return;
            TerrainPlaced += placed;
            hmap.Regenerate();
        }

        // ---------------------------------------------------------------------
        // Nocny spadek gwiazdy przy graczu w krainie.
        // Domyślnie wyłączone (KrainaGwiazdyV1); liczby propozycyjne.
        // ---------------------------------------------------------------------
        private static readonly Dictionary<long, float> s_nextCheck = new Dictionary<long, float>();
        /// <summary>
        /// One unseeded generator serves the fall roll, the landing angle and distance, and the
        /// origin angle, so falls differ between runs.
        /// </summary>
        private static readonly System.Random s_rng = new System.Random();
        /// <summary>
        /// Earliest unscaled time of the next evaluation; s_nextCheck, above, holds each player's
        /// next due time keyed by UID.
        /// </summary>
        private static float s_starTick;

        internal static void StarTick()
        {
            // The 10 s throttle is set before the enable checks, so even when disabled the checks
            // run at most once per 10 s.
            if (Time.unscaledTime < s_starTick) return;
            s_starTick = Time.unscaledTime + 10f;
            if (StarsOn == null || !StarsOn.Value) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZDOMan.instance == null || WorldGenerator.instance == null || ZoneSystem.instance == null) return;
            if (MagiaStarRitual.Ore == null)
            {
                MagiaLog.Once("kraina4177.gwiazdy.ore", "[Kraina 4177] brak prefabu gwiezdnej bryły – gwiazdy nie spadają", BepInEx.Logging.LogLevel.Error);
                return;
            }

            bool night = EnvMan.instance != null && EnvMan.IsNight();
            int seed = WorldGenerator.instance.GetSeed();
            // Example: 5 minutes gives 300 s; the bind range already starts at 1 minute, so the 60
            // s floor covers a null entry reading 0.
            float every = Mathf.Max(60f, (StarEvery != null ? StarEvery.Value : 5f) * 60f);

            var peers = ZNet.instance.GetPeers();
            // Index -1 stands for the host's own player, present only on a non-dedicated server;
            // the rest are peers at their reference positions.
            for (int i = -1; i < peers.Count; i++)
            {
                long key; Vector3 at;
                if (i < 0)
                {
                    if (ZNet.instance.IsDedicated() || Player.m_localPlayer == null) continue;
                    key = ZNet.GetUID(); at = Player.m_localPlayer.transform.position;
                }
                else { var p = peers[i]; if (p == null) continue; key = p.m_uid; at = p.m_refPos; }

                // Leaving the region drops the timer, so re-entering restarts the full wait.
                if (!MagiaKraina4177Rules.InRegion(seed, at.x, at.z)) { s_nextCheck.Remove(key); continue; }

                float now = Time.unscaledTime, due;
                // First sighting only schedules; no star can fall until a whole interval has
                // passed inside the region.
                if (!s_nextCheck.TryGetValue(key, out due)) { s_nextCheck[key] = now + every; continue; }
                if (now < due) continue;
                // Rescheduled before the roll, so a failed roll or failed landing search still
                // waits a full interval.
                s_nextCheck[key] = now + every;

                int existing = NearStars(at);
                int limit = StarLimit != null ? StarLimit.Value : 2;
                float chance = StarChance != null ? StarChance.Value : 0.1f;
                // The decision itself is delegated: the night flag, star count, limit, chance and
                // a fresh roll in [0,1) go to ShouldFall.
                if (!MagiaKraina4177SwiatRules.ShouldFall(true, true, night, existing, limit, chance, s_rng.NextDouble()))
                    continue;

                Vector3 land;
                if (!FindLanding(seed, at, out land)) continue;
                Fall(land, at);
            }
            // When over 256 players are tracked the whole table is cleared, restarting every
            // timer.
            if (s_nextCheck.Count > 256) s_nextCheck.Clear();
        }

        /// <summary>
        /// Only ZDOs carrying the mr4177_gwiazda flag count, so ores made without it never count
        /// toward the limit.
        /// </summary>
        private static int NearStars(Vector3 at)
        {
            int n = 0;
            foreach (ZDO z in MagiaStarRitual.Scan(StarOreName))
            {
                if (z == null || !z.IsValid() || !z.GetBool("mr4177_gwiazda", false)) continue;
                Vector3 d = z.GetPosition() - at; d.y = 0;
                if (d.sqrMagnitude < 500f * 500f) n++;
            }
            return n;
        }

        /// <summary>
        /// Checks the 5×5 zones around p's zone; a location's radius is the larger of exterior and
        /// interior, or 32 when its data is null. Example: r 8 and location radius 20 give a 30 m
        /// horizontal limit.
        /// </summary>
        internal static bool NearLocation(ZoneSystem zs, Vector3 p, float r)
        {
            if (zs == null || zs.m_locationInstances == null) return false;
            Vector2s z = ZoneSystem.GetZone(p);
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    ZoneSystem.LocationInstance li;
                    if (!zs.m_locationInstances.TryGetValue(new Vector2s(z.x + dx, z.y + dz), out li)) continue;
                    float rr = li.m_location != null ? Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius) : 32f;
                    float ox = li.m_position.x - p.x, oz = li.m_position.z - p.z;
                    float lim = r + rr + 2f;
                    if (ox * ox + oz * oz < lim * lim) return true;
                }
            return false;
        }

        // ---------------------------------------------------------------------
        // Cechy prefabu ZDO, które mogą zająć miejsce lądowania.
        // ---------------------------------------------------------------------
        private sealed class ZInfo
        {
            /// <summary>
            /// Piece, Terrain and Mobile record components on the prefab; Hill is the radius parsed
            /// from a terrain-prefab name, else 0; Foot is the collider footprint of non-mobile
            /// prefabs.
            /// </summary>
            internal bool Piece, Terrain, Mobile;
            internal float Hill, Foot;
        }

        /// <summary>
        /// Caches per prefab hash, including failed lookups: a prefab missing or throwing at first
        /// sight stays all-false for the rest of the session.
        /// </summary>
        private static readonly Dictionary<int, ZInfo> s_zinfo = new Dictionary<int, ZInfo>();
        private static readonly List<ZDO> s_zbuf = new List<ZDO>();

        private static ZInfo Info(int hash)
        {
            ZInfo z;
            if (s_zinfo.TryGetValue(hash, out z)) return z;

            z = new ZInfo();
            try
            {
                GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                if (pf != null)
                {
                    z.Piece = pf.GetComponent<Piece>() != null;
                    z.Terrain = pf.GetComponent<TerrainComp>() != null;
                    z.Mobile = pf.GetComponent<Character>() != null || pf.GetComponent<ItemDrop>() != null;

                    int r;
                    // Ordinal match on the prefix, then the rest must parse as an integer.
                    if (pf.name.StartsWith(TerrainPrefix, StringComparison.Ordinal) &&
                        int.TryParse(pf.name.Substring(TerrainPrefix.Length), out r))
                        z.Hill = r;

                    // Mobile prefabs get no footprint, so ClearByZdo ignores them for spacing.
                    if (!z.Mobile) z.Foot = Footprint(pf);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4177Swiat.Info", ex); }
            s_zinfo[hash] = z;
            return z;
        }

        /// <summary>Widoczna krawędź drzewa/skały względem kotwicy prefabu – zależy wyłącznie od modelu prefabu.</summary>
        private static float Footprint(GameObject pf)
        {
            // For each non-trigger box, sphere, capsule or mesh collider, the center is moved into
            // prefab-root space and the largest scaled half-extent is added to its horizontal
            // distance. Example: a box centered at (1,0,0) sized (2,4,2) at scale 1 gives half
            // max(1,1,2×0.5)=1 and radius 2. The result is capped at 25.
            float radius = 0f;
            Transform pt = pf.transform;
            foreach (Collider c in pf.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger) continue;

                Vector3 localCenter; Vector3 halfSize;
                BoxCollider b = c as BoxCollider;
                if (b != null) { localCenter = b.center; halfSize = b.size * 0.5f; }
                else
                {
                    SphereCollider s = c as SphereCollider;
                    if (s != null) { localCenter = s.center; halfSize = Vector3.one * s.radius; }
                    else
                    {
                        CapsuleCollider cap = c as CapsuleCollider;
                        if (cap != null) { localCenter = cap.center; halfSize = new Vector3(cap.radius, cap.height * 0.5f, cap.radius); }
                        else
                        {
                            MeshCollider m = c as MeshCollider;
                            // Other collider types, and mesh colliders without a mesh, are
                            // skipped.
                            if (m == null || m.sharedMesh == null) continue;
                            localCenter = m.sharedMesh.bounds.center;
                            halfSize = m.sharedMesh.bounds.extents;
                        }
                    }
                }

                Transform ct = c.transform;
                Vector3 local = pt.InverseTransformPoint(ct.TransformPoint(localCenter));
                Vector3 scale = ct.lossyScale;
                // Vertical extent counts only half, so a tall thin trunk barely widens the
                // footprint.
                float half = Mathf.Max(Mathf.Abs(halfSize.x * scale.x), Mathf.Abs(halfSize.z * scale.z), Mathf.Abs(halfSize.y * scale.y) * 0.5f);
                radius = Mathf.Max(radius, new Vector2(local.x, local.z).magnitude + half);
            }
            return Mathf.Min(radius, 25f);
        }

        /// <summary>
        /// Makes up to 24 random tries around the player, rounded to whole meters; each must be
        /// region land with the region biome bit, in a generated and ready zone, at least 6 m clear
        /// of locations, and pass a height and ZDO check.
        /// </summary>
        private static bool FindLanding(int seed, Vector3 at, out Vector3 land)
        {
            land = Vector3.zero;
            ZoneSystem zs = ZoneSystem.instance;
            WorldGenerator wg = WorldGenerator.instance;
            ZDOMan zm = ZDOMan.instance;
            if (zs == null || wg == null || zm == null) return false;
            float water = zs.m_waterLevel;

            for (int i = 0; i < 24; i++)
            {
                float ang = (float)(s_rng.NextDouble() * Math.PI * 2.0);
                float dist = MagiaKraina4177SwiatRules.LandDistance(s_rng.NextDouble());
                var p = new Vector3(Mathf.Round(at.x + Mathf.Cos(ang) * dist), 0, Mathf.Round(at.z + Mathf.Sin(ang) * dist));
                if (!MagiaKraina4177Rules.InRegion(seed, p.x, p.z)) continue;
                if ((wg.GetBiome(p) & RegionBiome) == 0) continue;

                Vector2s z = ZoneSystem.GetZone(p);
                bool ready;
                if (!MagiaKraina4177.ZoneGenerated(zs, z, out ready)) continue;
                if (!ready) continue;

                if (NearLocation(zs, p, 6f)) continue;

                float hmin = float.MaxValue, hmax = float.MinValue, c = 0f;
                // 3×3 grid at 2 m spacing: a NaN center, any sample under water level + 0.5, or a
                // spread over 2 m rejects the spot.
                for (int dx = -2; dx <= 2; dx += 2)
                    for (int dz = -2; dz <= 2; dz += 2)
                    {
                        float h = wg.GetHeight(p.x + dx, p.z + dz);
                        if (dx == 0 && dz == 0) c = h;
                        hmin = Mathf.Min(hmin, h);
                        hmax = Mathf.Max(hmax, h);
                    }
                if (float.IsNaN(c) || hmin < water + 0.5f || hmax - hmin > 2f) continue;
                p.y = c;

                // The center sample becomes the landing height before the ZDO check.
                if (!ClearByZdo(zm, p, z)) continue;
                land = p;
                return true;
            }
            return false;
        }

        private static bool SameZone(Vector2s a, Vector2s b) { return a.x == b.x && a.y == b.y; }

        /// <summary>
        /// Gathers ZDOs via FindSectorObjects for the landing zone and rejects on: a piece within
        /// 30 m; any terrain-edit object in the same zone, at any distance; a placed hill within
        /// its radius + 3; a tree or rock within footprint × max(1, scale) + 2, e.g. Foot 4 at
        /// scale 1.5 gives 8 m. An exception also rejects.
        /// </summary>
        private static bool ClearByZdo(ZDOMan zm, Vector3 p, Vector2s zone)
        {
            bool ok = true;
            try
            {
                s_zbuf.Clear();
                zm.FindSectorObjects(zone, new SimulationDistance(1, 0, false), s_zbuf, null);
                const float PIECE_MARGIN = 30f;

                for (int i = 0; i < s_zbuf.Count; i++)
                {
                    ZDO z = s_zbuf[i];
                    if (z == null || !z.IsValid()) continue;
                    ZInfo info = Info(z.GetPrefab());

                    Vector3 d = z.GetPosition() - p;
                    float d2 = d.x * d.x + d.z * d.z;

                    if (info.Piece && d2 < PIECE_MARGIN * PIECE_MARGIN) { ok = false; break; }
                    if (info.Terrain && SameZone(ZoneSystem.GetZone(z.GetPosition()), zone)) { ok = false; break; }
                    if (info.Hill > 0f && d2 < (info.Hill + 3f) * (info.Hill + 3f)) { ok = false; break; }

                    // natural tree/rock: only trees quite near the landing spot matter
                    if (info.Foot > 0f)
                    {
                        // Takes the larger of the scalar scale and the x of the vector scale, each
                        // defaulting to 1.
                        float scale = Mathf.Max(z.GetFloat(ZDOVars.s_scaleScalarHash, 1f), z.GetVec3(ZDOVars.s_scaleHash, Vector3.one).x);
                        float lim = info.Foot * Mathf.Max(1f, scale) + 2f;
                        if (d2 < lim * lim) { ok = false; break; }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4177Swiat.ClearByZdo", ex); ok = false; }
            // The shared buffer is emptied on every path, so no ZDO references stay held.
            s_zbuf.Clear();
            return ok;
        }

        /// <summary>
        /// Writes the star straight into a new ZDO rather than instantiating a prefab: persistent,
        /// distant, solid, owned by this server's UID.
        /// </summary>
        private static void Fall(Vector3 land, Vector3 player)
        {
            try
            {
                int hash = StringExtensionMethods.GetStableHashCode(StarOreName);
                ZDO z = ZDOMan.instance.CreateNewZDO(land, hash);
                z.SetPrefab(hash);
                z.Persistent = true;
                z.SetDistant(true);
                z.SetType(ZDO.ObjectType.Solid);
                z.SetOwner(ZNet.GetUID());

                float ang = (float)(s_rng.NextDouble() * Math.PI * 2.0);
                // Origin point is 100 m away horizontally in a random direction, at the landing
                // height.
                z.Set("mr_star_origin494", land + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 100f);
                z.Set("mr_star_yield494", StarMetal != null ? StarMetal.Value : 2);
                z.Set("mr_star_tool494", StarTool != null ? StarTool.Value : 2);
                z.Set("mr4177_gwiazda", true);
                z.Set("mr_star_launch494", MagiaStarRitual.Now);

                StarsFallen++;
                MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] spadła gwiazda (gwiezdna bryła) " + land.ToString("0") + ", " + Vector3.Distance(land, player).ToString("0") + " m od gracza");
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4177Swiat.Fall", ex); }
        }

        // ---------------------------------------------------------------------
        // Otoczenie – wyłącznie u gracza w krainie, z bazowych środowisk.
        // ---------------------------------------------------------------------
        internal static GameObject FindEnvParticles(string exact)
        {
            // Walks each environment's particle objects, returning the first whose own name or any
            // descendant's name equals exact; environment order decides which match wins.
            EnvMan e = EnvMan.instance;
            if (e == null || e.m_environments == null) return null;
            foreach (EnvSetup setup in e.m_environments)
            {
                if (setup == null || setup.m_psystems == null) continue;
                foreach (GameObject go in setup.m_psystems)
                {
                    if (go == null) continue;
                    if (go.name == exact) return go;
                    Transform t = Child(go.transform, exact);
                    if (t != null) return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first, pre-order: a child is checked, then its subtree, before its next sibling.
        /// </summary>
        private static Transform Child(Transform t, string exact)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c.name == exact) return c;
                Transform q = Child(c, exact);
                if (q != null) return q;
            }
            return null;
        }

        /// <summary>
        /// Returns the sharedMaterial of the first particle renderer that has one, inactive
        /// children included, plus that renderer's ParticleSystem; both stay null when the prefab
        /// or material is absent.
        /// </summary>
        internal static Material PrefabParticleMaterial(string name, out ParticleSystem donorPs)
        {
            donorPs = null;
            ZNetScene zn = ZNetScene.instance;
            GameObject pf = zn != null ? zn.GetPrefab(name) : null;
            if (pf == null) return null;
            ParticleSystemRenderer[] rs = pf.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                ParticleSystemRenderer r = rs[i];
                if (r == null || r.sharedMaterial == null) continue;
                donorPs = r.GetComponent<ParticleSystem>();
                return r.sharedMaterial;
            }
            return null;
        }

        /// <summary>
        /// Hands out the array instance itself.
        /// </summary>
        internal static string[] Mist { get { return MistDonors; } }
        internal static string Firefly { get { return FireflyDonor; } }
    }
}
