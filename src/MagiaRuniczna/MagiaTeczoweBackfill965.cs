/*
 * Runs a server-side background pass, after the world starts, that plants mature trees of this
 * mod's tree prefab into already generated zones not yet processed, without loading those zones.
 * Tick drives a phase machine (Wait, Classify, Index, Place, TopUp, Finish, Done) under a 3 ms
 * time budget per call, and each step also caps how many items it handles. Classify splits
 * unprocessed zones into rolled candidates and a reserve. Index scans every ZDO once to find
 * blocked zones, existing trees and object positions; Place and TopUp then create tree ZDOs.
 * Finish marks the zones and saves the marked set in a marker ZDO so restarts skip them; all state
 * is static and ResetSession clears it when the world objects disappear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using TMPro;

namespace MagiaRuniczna {
    static class MagiaTeczoweBackfill965 {
        internal const string CfgSection = "Jotunowe drewno";
        internal const string CfgKey = "JotunoweDrzewoDosadzanieV1";
        internal const string MarkerPrefab = "MagiaRuniczna_TeczoweBackfill965";
        /// <summary>
        /// Extra clearance in metres added to a location's exterior radius in NearLocation.
        /// </summary>
        const float LocMargin = 8f;

        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Packed zone keys already handled, loaded from and saved to the marker ZDO; a zone in
        /// here is never classified again.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<long> Marked = new System.Collections.Generic.HashSet<long>();
        static readonly System.Collections.Generic.List<long> ToClassify = new System.Collections.Generic.List<long>();
        /// <summary>
        /// Per-zone data for zones that passed classification in this session, keyed by packed zone
        /// coordinates; only these zones are indexed, planted and marked in Finish.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<long, ZoneInfo> Bf = new System.Collections.Generic.Dictionary<long, ZoneInfo>();
        static readonly System.Collections.Generic.List<long> Candidates = new System.Collections.Generic.List<long>();
        static readonly System.Collections.Generic.List<long> Reserve = new System.Collections.Generic.List<long>();
        static readonly System.Collections.Generic.List<string> PlacedAt = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Reused buffer for FindStore so the iterative prefab query does not allocate a new list
        /// each time.
        /// </summary>
        static readonly System.Collections.Generic.List<ZDO> s_zdoBuf = new System.Collections.Generic.List<ZDO>();

        enum Phase { Wait, Classify, Index, Place, TopUp, Finish, Done }
        static Phase s_phase = Phase.Wait;

        /// <summary>
        /// What the index pass learned about one zone: Blocked means player-built objects or
        /// terrain edits, HasTree means one of the three tree prefabs is present, and Xs/Zs hold
        /// the x,z of every object in the zone for spacing checks.
        /// </summary>
        sealed class ZoneInfo {
            public bool Blocked;
            public bool HasTree;
            public bool Candidate;
            public readonly System.Collections.Generic.List<float> Xs = new System.Collections.Generic.List<float>();
            public readonly System.Collections.Generic.List<float> Zs = new System.Collections.Generic.List<float>();
        }

        /// <summary>
        /// Snapshot of all ZDOs, held only between the end of Classify and the end of Index.
        /// </summary>
        static List<ZDO> s_all;
        static System.Collections.Generic.List<long> s_reserveOrder;
        /// <summary>
        /// Shared cursor for whichever phase is running; each phase change resets it to 0 so the
        /// next list starts from its beginning.
        /// </summary>
        static int s_ix;
        static int s_placed;
        static int s_topUp;
        static int s_existing;
        static int s_blocked;
        static int s_markedNew;

        static bool s_bound;
        static bool s_prefab;
        /// <summary>
        /// Set once a pass has processed at least one zone; it is persisted as "min966" and passed
        /// to TopUpNeeded.
        /// </summary>
        static bool s_minDone;
        static float s_readyAt;
        /// <summary>
        /// The marker ZDO that stores the marked zone set; null until found or created.
        /// </summary>
        static ZDO s_store;
        static int s_hashMature;
        static int s_hashYoung;
        static int s_hashKiel;
        static int s_hashTerrain;
        static System.Random s_rng;
        static HarmonyLib.AccessTools.FieldRef<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>> s_byId;

        /// <summary>
        /// Binds the enable switch once; later calls and a null config do nothing.
        /// </summary>
        internal static void Bind(ConfigFile cfg) {
            if (s_bound || cfg == null) return;
            try {
                Enabled = cfg.Bind(CfgSection, CfgKey, true,
                    new ConfigDescription("0.40.988: po starcie świata serwer / host dosadza Jotunowe Drzewo " +
                        "w już wygenerowanych strefach każdej krainy (rzadko, jak w nowych strefach) – " +
                        "także na serwerze dedykowanym, bez wczytywania stref. Pomija wodę, strome zbocza, " +
                        "strefy z budowlami gracza i zmienionym terenem. Każda strefa dostaje znacznik " +
                        "i nie jest przetwarzana ponownie, także po restarcie. Pierwsze przejście daje co " +
                        "najmniej 3 drzewa.",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_bound = true;
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Bind", e); }
        }

        /// <summary>
        /// Registers an empty networked prefab under MarkerPrefab, marked persistent and distant,
        /// so the marker ZDO can be saved and found by prefab name. It is called on every Tick
        /// until registration succeeds, and if the prefab already exists it is only recorded as
        /// done.
        /// </summary>
        internal static void EnsurePrefab() {
            if (s_prefab) return;
            try {
                if (PrefabManager.Instance == null) return;
                if (PrefabManager.Instance.GetPrefab(MarkerPrefab) != null) { s_prefab = true; return; }
                GameObject go = PrefabManager.Instance.CreateEmptyPrefab(MarkerPrefab, true);
                if (go == null) return;
                ZNetView nview = go.GetComponent<ZNetView>();
                if (nview != null) { nview.m_persistent = true; nview.m_distant = true; }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(go, true));
                s_prefab = true;
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Prefab", e); }
        }

        static void Info(string s) {
            var l = MagiaRunicznaPlugin.Log; if (l != null) l.LogInfo("Jotunowe drewno: " + s);
        }

        /// <summary>
        /// Called repeatedly while the game runs. It only works on the server, and once Done it
        /// does nothing until ResetSession puts it back to Wait.
        /// </summary>
        internal static void Tick() {
            try {
                if (Enabled != null && !Enabled.Value) return;
                ZNet net = ZNet.instance;
                ZoneSystem zs = ZoneSystem.instance;
                if (net == null || zs == null || WorldGenerator.instance == null ||
                    ZDOMan.instance == null || ZNetScene.instance == null) {
                    // The world is gone or not ready yet, so session state is cleared; the next
                    // world load starts again from Wait.
                    ResetSession();
                    return;
                }
                if (!net.IsServer()) return;
                if (s_phase == Phase.Done) return;

                EnsurePrefab();

                if (s_phase == Phase.Wait) {
                    // The first call only schedules the start 20 s ahead. If Begin finds no
                    // generated zones, it retries every 10 s.
                    if (s_readyAt <= 0f) { s_readyAt = Time.time + 20f; return; }
                    if (Time.time < s_readyAt) return;
                    if (!Begin(zs)) { s_readyAt = Time.time + 10f; return; }
                }

                // Steps are called in a loop until 3 ms have passed, so a single Tick can run
                // several phases; each step also caps its own work per call.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                const float Budget = 3f;
                while (sw.Elapsed.TotalMilliseconds < Budget && s_phase != Phase.Done) {
                    switch (s_phase) {
                    case Phase.Classify: StepClassify(zs); break;
                    case Phase.Index: StepIndex(); break;
                    case Phase.Place: StepPlace(zs); break;
                    case Phase.TopUp: StepTopUp(zs); break;
                    case Phase.Finish: Finish(); break;
                    default: return;
                    }
                }
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Tick", e); s_phase = Phase.Done; }
        }

        static void ResetSession() {
            // Already reset, so repeated calls while the world is absent do no work.
            if (s_phase == Phase.Wait && s_readyAt <= 0f && ToClassify.Count == 0) return;
            s_phase = Phase.Wait;
            s_readyAt = 0f;
            s_store = null;
            s_all = null;
            s_reserveOrder = null;
            s_markedNew = 0; s_blocked = 0; s_existing = 0; s_topUp = 0; s_placed = 0; s_ix = 0;
            s_topUpDone = 0;
            s_minDone = false;
            Marked.Clear(); ToClassify.Clear(); Bf.Clear(); Candidates.Clear(); Reserve.Clear();
            PlacedAt.Clear();
        }

        /// <summary>
        /// Returns false only when no generated zone set is available, which makes Tick retry.
        /// Otherwise it decides between Done and Classify. Loading the marked set here is what lets
        /// zones finished in earlier runs be left out of ToClassify.
        /// </summary>
        static bool Begin(ZoneSystem zs) {
            var gen = GeneratedZones(zs);
            if (gen == null || gen.Count == 0) return false;
            s_hashMature = "MagiaRuniczna_TeczoweDrzewo".GetStableHashCode();
            s_hashYoung = "MagiaRuniczna_TeczoweDrzewoMlode".GetStableHashCode();
            s_hashKiel = "MagiaRuniczna_TeczoweDrzewoKiel".GetStableHashCode();
            s_hashTerrain = "_TerrainCompiler".GetStableHashCode();
            // Without the mature tree prefab no ZDO could be created, so the pass ends but still
            // returns true, which stops the retries.
            if (ZNetScene.instance.GetPrefab(s_hashMature) == null) {
                Info("dosadzanie 966: brak prefabu drzewa w ZNetScene – pomijam");
                s_phase = Phase.Done;
                return true;
            }
            LoadMarked();
            foreach (Vector2s z in gen) {
                long k = MagiaRules966.Pack(z.x, z.y);
                if (!Marked.Contains(k)) ToClassify.Add(k);
            }
            // Placement positions come from a generator seeded by the world seed XOR a fixed
            // constant.
            s_rng = new System.Random(WorldGenerator.instance.GetSeed() ^ 99539302);
            s_ix = 0;
            s_phase = ToClassify.Count == 0 ? Phase.Done : Phase.Classify;
            Info("dosadzanie 966: start na " + (ZNet.instance.IsDedicated() ? "serwerze dedykowanym" : "hoście") +
                ", do sprawdzenia " + ToClassify.Count + " stref (już oznaczonych " + Marked.Count + ")");
            return true;
        }

        // Krok 1: które strefy w ogóle chcą drzewko (bez wczytywania stref)
        static void StepClassify(ZoneSystem zs) {
            // All zones classified. If none qualified, Index and Place are skipped; if the ZDO
            // snapshot cannot be taken, the zones still in Bf are marked in Finish without any
            // planting.
            if (s_ix >= ToClassify.Count) {
                s_ix = 0;
                if (Bf.Count == 0) { s_phase = Phase.Finish; return; }
                s_all = AllZdos();
                if (s_all == null) { Info("dosadzanie 966: brak listy obiektów świata – pomijam"); s_phase = Phase.Finish; return; }
                s_phase = Phase.Index;
                return;
            }
            // At most 64 zones are classified per call.
            int budget = 64;
            while (s_ix < ToClassify.Count && budget-- > 0) {
                long k = ToClassify[s_ix++];
                int zx, zy;
                MagiaRules966.Unpack(k, out zx, out zy);
                var zone = new Vector2s(zx, zy);
                // Rejected zones are marked at once, so they are skipped from now on as well.
                if (!WantsZone988(zs, zone)) { Mark(k); continue; }
                var info = new ZoneInfo();
                // Candidate status comes from the world seed and zone coordinates through
                // MagiaRules966.Roll with 0.04, not from s_rng. Non-candidates become the reserve
                // for the top-up.
                info.Candidate = MagiaRules966.Roll(WorldGenerator.instance.GetSeed(), zx, zy, 0.04f);
                Bf[k] = info;
                if (info.Candidate) Candidates.Add(k);
                else Reserve.Add(k);
            }
        }

        // Krok 2: jeden przejazd po całej strukturze ZDO
        static void StepIndex() {
            // Copies fields into locals for the tight loop. It processes at most 2048 ZDOs per
            // call and resumes from s_ix, which StepClassify reset to 0.
            var all = s_all;
            int hashMature = s_hashMature, hashYoung = s_hashYoung, hashKiel = s_hashKiel, hashTerrain = s_hashTerrain;
            int budget = 2048;
            while (s_ix < all.Count && budget-- > 0) {
                ZDO z = all[s_ix++];
                if (z == null) continue;
                int p = z.GetPrefab();
                bool isTree = p == hashMature || p == hashYoung || p == hashKiel;
                // Mature trees are counted across the whole world, including zones outside Bf, for
                // the final log only.
                if (p == hashMature) s_existing++;
                Vector2s zone = z.GetSector();
                ZoneInfo info;
                if (!Bf.TryGetValue(MagiaRules966.Pack(zone.x, zone.y), out info)) continue;
                if (isTree) info.HasTree = true;
                // A zone counts as blocked if it holds a terrain compiler object or any ZDO with a
                // non-zero creator id.
                if (p == hashTerrain || z.GetLong(ZDOVars.s_creator, 0L) != 0L) info.Blocked = true;
                Vector3 zp = z.GetPosition();
                // Every object's position in a tracked zone is kept, so a new tree can keep its
                // distance from all of them.
                info.Xs.Add(zp.x);
                info.Zs.Add(zp.z);
            }
            if (s_ix >= all.Count) {
                s_all = null;
                s_ix = 0;
                foreach (var kv in Bf) if (kv.Value.Blocked) s_blocked++;
                s_phase = Phase.Place;
            }
        }

        // Krok 3: sadzenie w wylosowanych strefach, potem zapas z pozostałych
        static void StepPlace(ZoneSystem zs) {
            // TryPlace samples terrain many times, so only 4 candidate zones are tried per call.
            int budget = 4;
            while (s_ix < Candidates.Count && budget-- > 0) {
                long k = Candidates[s_ix++];
                ZoneInfo info = Bf[k];
                if (!info.Blocked && !info.HasTree && TryPlace(zs, k, info)) s_placed++;
            }
            if (s_ix >= Candidates.Count) {
                s_ix = 0;
                // Once the candidates are done, the reserve is filtered to unblocked zones without
                // a tree. It is then shuffled from the world seed, and TopUpNeeded decides how
                // many extra trees to plant from it, given the trees placed so far and the
                // persisted flag.
                var cand = new System.Collections.Generic.List<long>();
                foreach (long k in Reserve) {
                    ZoneInfo info = Bf[k];
                    if (!info.Blocked && !info.HasTree) cand.Add(k);
                }
                s_reserveOrder = MagiaRules966.ShuffleReserve(cand, WorldGenerator.instance.GetSeed());
                s_topUp = MagiaRules966.TopUpNeeded(s_placed, s_minDone, s_reserveOrder.Count);
                s_phase = s_topUp > 0 ? Phase.TopUp : Phase.Finish;
            }
        }

        static void StepTopUp(ZoneSystem zs) {
            int budget = 4;
            // Goes through the shuffled reserve, 4 zones per call, and stops when the quota is
            // reached or the list runs out; a zone where placement fails just moves on to the
            // next.
            while (s_ix < s_reserveOrder.Count && s_topUpDone < s_topUp && budget-- > 0) {
                long k = s_reserveOrder[s_ix++];
                if (TryPlace(zs, k, Bf[k])) { s_placed++; s_topUpDone++; }
            }
            if (s_ix >= s_reserveOrder.Count || s_topUpDone >= s_topUp) s_phase = Phase.Finish;
        }
        /// <summary>
        /// Count of trees planted by the top-up in this session; Finish logs it and ResetSession
        /// resets it.
        /// </summary>
        static int s_topUpDone;

        static void Finish() {
            // Every classified zone is marked, whether or not a tree was planted, so it is not
            // retried on restart.
            foreach (long k in Bf.Keys) Mark(k);
            bool did = Bf.Count > 0;
            SaveMarked();
            // The flag is only written when this pass handled at least one zone and it was not
            // already set. If no store exists, only the in-memory flag changes.
            if (did && !s_minDone) {
                s_minDone = true;
                try { if (s_store != null) s_store.Set("min966", 1); }
                catch (Exception e) { MagiaLog.Site("Teczowe966.Min", e); }
            }
            var sb = new System.Text.StringBuilder();
            sb.Append("dosadzanie 988: koniec – stref ").Append(Bf.Count)
              .Append(" (pominięte z budowlami / zmienionym terenem ").Append(s_blocked)
              .Append("), posadzono ").Append(s_placed).Append(" Jotunowych Drzew (w tym minimum ")
              .Append(s_topUpDone).Append("), już było w świecie ").Append(s_existing)
              .Append(", nowych znaczników ").Append(s_markedNew);
            if (PlacedAt.Count > 0) sb.Append("; pozycje x,z: ").Append(string.Join(" | ", PlacedAt.ToArray()));
            Info(sb.ToString());
            // Marked is kept and PlacedAt is cleared only by ResetSession; after this the pass
            // stays Done for the rest of the session.
            Bf.Clear(); Candidates.Clear(); Reserve.Clear(); ToClassify.Clear();
            s_reserveOrder = null;
            s_phase = Phase.Done;
        }

        /// <summary>
        /// Returns true whenever the zone system and world generator exist, the zone size is
        /// positive and GetZonePos does not throw. The terrain checks happen later, in TryPlace.
        /// </summary>
        static bool WantsZone988(ZoneSystem zs, Vector2s zone) {
            try {
                if (zs == null || WorldGenerator.instance == null || zs.m_zoneSize <= 0f) return false;
                ZoneSystem.GetZonePos(zone);
                return true;
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Biome", e); }
            return false;
        }

        /// <summary>
        /// Tries up to 16 random points in the zone square, inset 3 m from each edge, with a
        /// minimum half-width of 4 m. For example, m_zoneSize 64 gives half 29, so points fall
        /// within ±29 m of the zone centre. Returns false once the attempts run out or the ZDO
        /// cannot be created.
        /// </summary>
        static bool TryPlace(ZoneSystem zs, long id, ZoneInfo info) {
            try {
                int tx, ty;
                MagiaRules966.Unpack(id, out tx, out ty);
                Vector3 c = ZoneSystem.GetZonePos(new Vector2s(tx, ty));
                float half = zs.m_zoneSize * 0.5f - 3f;
                if (half < 4f) half = 4f;
                // Ground must be more than 1 m above water level. This applies both at the point
                // and at its lowest neighbour sample.
                float waterLvl = zs.m_waterLevel + 1f;
                var g = WorldGenerator.instance;
                for (int attempt = 0; attempt < 16; attempt++) {
                    float px = c.x + ((float)s_rng.NextDouble() * 2f - 1f) * half;
                    float pz = c.z + ((float)s_rng.NextDouble() * 2f - 1f) * half;
                    var probe = new Vector3(px, 0f, pz);
                    if (g.GetBiome(probe) == Heightmap.Biome.None) continue;
                    float h = g.GetHeight(px, pz);
                    if (h <= waterLvl) continue;
                    // Slope test on four samples 1.5 m away. If the highest minus the lowest is
                    // over 2.2 m, the point is rejected as too steep.
                    float h1 = g.GetHeight(px + 1.5f, pz), h2 = g.GetHeight(px - 1.5f, pz);
                    float h3 = g.GetHeight(px, pz + 1.5f), h4 = g.GetHeight(px, pz - 1.5f);
                    float lo = Mathf.Min(Mathf.Min(h1, h2), Mathf.Min(h3, h4));
                    float hi = Mathf.Max(Mathf.Max(h1, h2), Mathf.Max(h3, h4));
                    if ((hi - lo) > 2.2f) continue;
                    if (lo <= waterLvl) continue;
                    // Keeps 3.2 m from every object recorded in this zone, including trees placed
                    // earlier in this pass.
                    if (!MagiaRules966.FarEnough(px, pz, info.Xs, info.Zs, 3.2f)) continue;
                    // Sinks the base slightly below the lower of the point height and the lowest
                    // neighbour plus 0.4. Example: h 30, lo 29 gives y = min(30, 29.4) - 0.25 =
                    // 29.15.
                    probe.y = Mathf.Min(h, lo + 0.4f) - 0.25f;
                    if (NearLocation(zs, probe)) continue;
                    // A failed ZDO creation ends this zone at once; the remaining attempts would
                    // fail the same way.
                    if (!CreateTreeZdo(probe, (float)s_rng.NextDouble() * 360f)) return false;
                    // The zone's info is updated so it is not planted again in the same pass.
                    info.HasTree = true;
                    info.Xs.Add(px); info.Zs.Add(pz);
                    PlacedAt.Add(Mathf.RoundToInt(px) + "," + Mathf.RoundToInt(pz));
                    return true;
                }
            } catch (Exception e) { MagiaLog.Site("Teczowe966.Place", e); }
            return false;
        }

        /// <summary>
        /// Creates the tree purely as a ZDO, with no GameObject. Persistence, type and distance
        /// come from the prefab's ZNetView, and a missing ZNetView counts as persistent.
        /// </summary>
        static bool CreateTreeZdo(Vector3 p, float yaw) {
            int hash = s_hashMature;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab == null) return false;
            ZNetView nview = prefab.GetComponent<ZNetView>();
            ZDO z = ZDOMan.instance.CreateNewZDO(p, hash);
            if (z == null) return false;
            z.Persistent = nview == null || nview.m_persistent;
            if (nview != null) { z.Type = nview.m_type; z.Distant = nview.m_distant; }
            z.SetPrefab(hash);
            z.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            // Stores the tree as fully grown and wild, not planted by a player.
            z.Set("mr960_stage", 2);
            z.Set("mr960_wild", 1);
            z.Set("mr960_planted", 0);
            // Picks a height between 22 and 28, then passes it through the shared mature-height
            // clamp before storing it.
            float height = 22f + (float)s_rng.NextDouble() * 6f;
            z.Set("mr963_h", MagiaTeczowe960Rules.ClampMatureHeight(height));
            // The stored variant is one higher than VariantOf's result for this position.
            z.Set("mr966_var", MagiaRules966.VariantOf(p.x, p.z) + 1);
            // The new ZDO is left without an owner.
            z.SetOwner(0L);
            return true;
        }

        /// <summary>
        /// True if the point lies within a location's exterior radius plus LocMargin. Only
        /// locations in the point's zone and the eight zones around it are checked.
        /// </summary>
        static bool NearLocation(ZoneSystem zs, Vector3 p) {
            try {
                if (zs.m_locationInstances == null) return false;
                Vector2s cz = ZoneSystem.GetZone(p);
                foreach (var kv in zs.m_locationInstances) {
                    Vector2s lz = kv.Key;
                    if (Math.Abs(lz.x - cz.x) > 1 || Math.Abs(lz.y - cz.y) > 1) continue;
                    ZoneSystem.LocationInstance li = kv.Value;
                    float r = 16f;
                    try {
                        if (li.m_location != null) r = li.m_location.m_exteriorRadius;
                    } catch (Exception e) { MagiaLog.Site("Teczowe965.LocR", e); }
                    // A missing or near-zero radius falls back to 16 m; with a 16 m radius, points
                    // closer than 24 m are rejected.
                    if (r < 0.1f) r = 16f;
                    float dx = li.m_position.x - p.x, dz = li.m_position.z - p.z;
                    if (dx * dx + dz * dz < (r + LocMargin) * (r + LocMargin)) return true;
                }
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Loc", e); }
            return false;
        }

        /// <summary>
        /// Reads ZDOMan's private ZDO dictionary by reflection and caches the accessor. It returns
        /// a copied list of the values, so the index pass walks a fixed snapshot.
        /// </summary>
        static List<ZDO> AllZdos() {
            try {
                if (s_byId == null) s_byId = AccessTools.FieldRefAccess<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>>("m_objectsByID");
                var d = s_byId(ZDOMan.instance);
                return d != null ? new List<ZDO>(d.Values) : null;
            } catch (Exception e) { MagiaLog.Site("Teczowe966.AllZdos", e); return null; }
        }

        /// <summary>
        /// Counts only zones newly added to the set, for the log.
        /// </summary>
        static void Mark(long id) { if (Marked.Add(id)) s_markedNew++; }

        /// <summary>
        /// Reads the private set of generated zones by reflection. The returned set is the live
        /// one, which Begin iterates straight away.
        /// </summary>
        static System.Collections.Generic.HashSet<Vector2s> GeneratedZones(ZoneSystem zs) {
            try {
                var fi = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
                return fi != null ? fi.GetValue(zs) as System.Collections.Generic.HashSet<Vector2s> : null;
            } catch (Exception e) { MagiaLog.Site("Teczowe965.GenZones", e); return null; }
        }

        /// <summary>
        /// Reloads the persisted zone set and the flag from the marker ZDO. Without a store both
        /// start empty, and the store is created later on save.
        /// </summary>
        static void LoadMarked() {
            Marked.Clear();
            s_minDone = false;
            s_store = FindStore();
            if (s_store == null) return;
            try {
                var arr = MagiaRules966.Decode(s_store.GetByteArray("zones988", null));
                foreach (long v in arr) Marked.Add(v);
                s_minDone = s_store.GetInt("min966", 0) == 1;
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Load", e); }
        }

        /// <summary>
        /// Writes the whole marked set back as one encoded byte array, creating the marker ZDO if
        /// it does not exist yet.
        /// </summary>
        static void SaveMarked() {
            try {
                if (s_store == null) s_store = GetOrCreateStore();
                if (s_store == null) return;
                s_store.Set("zones988", MagiaRules966.Encode(Marked));
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Save", e); }
        }

        /// <summary>
        /// Runs the iterative prefab query until it reports completion, capped at 256 calls. If
        /// several markers exist, the first non-null one is used.
        /// </summary>
        static ZDO FindStore() {
            try {
                if (ZDOMan.instance == null) return null;
                s_zdoBuf.Clear();
                int cursor = 0;
                for (int guard = 0; guard < 256 &&
                         !ZDOMan.instance.GetAllZDOsWithPrefabIterative(MarkerPrefab, s_zdoBuf, ref cursor); guard++) { }
                for (int i = 0; i < s_zdoBuf.Count; i++) if (s_zdoBuf[i] != null) return s_zdoBuf[i];
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Find", e); }
            return null;
        }

        /// <summary>
        /// Creates the marker ZDO far below the world at y -2000, persistent and owned by this
        /// server's UID.
        /// </summary>
        static ZDO GetOrCreateStore() {
            ZDO z = FindStore();
            if (z != null) return z;
            try {
                EnsurePrefab();
                int hash = MarkerPrefab.GetStableHashCode();
                ZDO o = ZDOMan.instance.CreateNewZDO(new Vector3(0f, -2000f, 0f), hash);
                o.Persistent = true;
                o.SetType(ZDO.ObjectType.Default);
                o.SetOwner(ZNet.GetUID());
                o.SetPrefab(hash);
                return o;
            } catch (Exception e) { MagiaLog.Site("Teczowe965.Create", e); return null; }
        }
    }
}
