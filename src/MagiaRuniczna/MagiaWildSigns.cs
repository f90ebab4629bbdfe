/*
 * Places rune trap signs in the world and manages their lifetime. Signs come from two sources: a
 * Harmony postfix on ZoneSystem.SetZoneGenerated may add one to each newly generated zone, and
 * Cycle, given the current sign ZDOs, removes expired periodic signs and tries to place new ones
 * around online players. Both paths use the same placement checks (a kind for the biome, flat dry
 * ground, no game location, no player building) and end in Create, which writes the sign's state
 * into a persistent ZDO. Until Bind runs, the config getters fall back to built-in defaults. Admin
 * helpers and RedukcjaHit act on the live MagiaWildSign components listed in MagiaWildSign.All.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaWildSigns
    {
        /// <summary>
        /// Prefab name; its stable hash, cached in s_hash, is the prefab id Create uses when it
        /// makes a bare ZDO without instantiating the prefab.
        /// </summary>
        internal const string PrefabName = "MagiaRuniczna_DzikiZnak";
        /// <summary>
        /// ZDO keys: Create writes the kind and radius, and Cycle reads ZDead to tell disarmed
        /// signs from active ones.
        /// </summary>
        internal const string ZKind = "mr_ws_kind";
        internal const string ZRadius = "mr_ws_r";
        internal const string ZDead = "mr_ws_dead";
        internal const string ZCooldown = "mr_ws_cd";

        internal const string RpcFire = "MR_WS_Fire";
        internal const string RpcDispel = "MR_WS_Dispel";
        internal const string RpcGranted = "MR_WS_Granted";
        internal const string RpcPlay = "MR_WS_Play";
        internal const string RpcBreak = "MR_WS_Break";

        /// <summary>
        /// Create sets both keys on big signs only, and the mask always starts at 15.
        /// </summary>
        internal const string ZBig = "mr_ws_big";
        internal const string ZMask = "mr_ws_maska";

        internal static ConfigEntry<bool> Cfg;
        internal static ConfigEntry<float> ChanceCfg;
        /// <summary>
        /// Reply text for the last admin helper call; each call overwrites it, including on
        /// failure.
        /// </summary>
        internal static string LastReply;

        /// <summary>
        /// A missing entry counts as enabled, so zone spawning works even if Bind never ran.
        /// </summary>
        internal static bool Enabled => Cfg == null || Cfg.Value;

        /// <summary>
        /// Unbound: 30.000002. Bound: clamped to 0..100 even if the file holds a value outside the
        /// declared range. ZoneGenerated divides this by 100 to get a probability.
        /// </summary>
        internal static float ChancePct => ChanceCfg == null ? 30.000002f : Mathf.Clamp(ChanceCfg.Value, 0f, 100f);

        /// <summary>
        /// Binds every entry of the feature in one admin-only section, then registers Build for the
        /// moment vanilla prefabs exist.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiV1", true,
                new ConfigDescription("0.40.856: dzikie znaki (pułapki z run) pojawiają się w NOWO odkrywanym terenie. Wyłączenie: nowe się nie pojawiają, istniejące nie działają.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ChanceCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiSzansaV1", 30.000002f,
                new ConfigDescription("0.40.870: szansa (%), że nowo odkryta strefa dostanie dziki znak.",
                    new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The periodic entries go through bfm, which attaches the same admin-only attribute as
            // the two entries above.
            PeriodicCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiOkresoweV1", true,
                bfm("0.40.934: dzikie znaki 2.0 – okresowe pojawianie się przy graczach i samowygasanie. Wyłączenie: żadne nowe; istniejące okresowe znikają po najbliższym cyklu."));
            IntervalCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiOkresMinutV1", 15f,
                bfm("0.40.934: co ile minut (czasu rzeczywistego) serwer próbuje postawić okresowe znaki.", new AcceptableValueRange<float>(2f, 240f)));
            PeriodChanceCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiOkresSzansaV1", 50f,
                bfm("0.40.934: szansa (%) na nowy znak przy każdym graczu online w jednym cyklu.", new AcceptableValueRange<float>(0f, 100f)));
            DistMinCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiOkresOdlegloscMinV1", 40f,
                bfm("0.40.934: najmniejsza odległość okresowego znaku od każdego gracza (m).", new AcceptableValueRange<float>(20f, 280f)));
            DistMaxCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiOkresOdlegloscMaxV1", 150f,
                bfm("0.40.934: największa odległość okresowego znaku od gracza (m).", new AcceptableValueRange<float>(30f, 300f)));
            CapCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiLimitObszaruV1", 3,
                bfm("0.40.934: najwięcej aktywnych znaków (wszystkich) w promieniu DzikieZnakiLimitPromienV1 – powyżej nie stawia nowych.", new AcceptableValueRange<int>(1, 20)));
            CapRadiusCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiLimitPromienV1", 250f,
                bfm("0.40.934: promień (m) limitu znaków na obszar.", new AcceptableValueRange<float>(60f, 1000f)));
            LifeCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", "DzikieZnakiZanikMinutV1", 90f,
                bfm("0.40.934: okresowy znak, którego nikt nie uruchomił, znika po tylu minutach czasu świata (od postawienia lub ostatniego uruchomienia; nie przy graczu). Rozbrojony znika po 10 min.", new AcceptableValueRange<float>(10f, 1440f)));
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        // ---------- 0.40.934 – dzikie znaki 2.0: konfiguracja i okres życia ----------
        internal static ConfigEntry<bool> PeriodicCfg;
        internal static ConfigEntry<float> IntervalCfg;
        internal static ConfigEntry<float> PeriodChanceCfg;
        internal static ConfigEntry<float> DistMinCfg;
        internal static ConfigEntry<float> DistMaxCfg;
        internal static ConfigEntry<float> CapRadiusCfg;
        internal static ConfigEntry<float> LifeCfg;
        internal static ConfigEntry<int> CapCfg;
        /// <summary>
        /// Same null-means-on rule as Enabled.
        /// </summary>
        internal static bool PeriodicOn => PeriodicCfg == null || PeriodicCfg.Value;
        /// <summary>
        /// Builds a config description with an optional value range and the admin-only flag.
        /// </summary>
        internal static ConfigDescription bfm(string t, AcceptableValueBase r = null)
        {
            return new ConfigDescription(t, r, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private static void Build()
        {
            // Build removes itself first, so a repeated event cannot register the prefab a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            try
            {
                var go = CirclePrefab.Empty(PrefabName);
                go.AddComponent<MagiaWildSign>();
                PrefabManager.Instance.AddPrefab(go);
                // Caching the hash here lets Create skip computing it; Create still computes it if
                // Build has not run.
                s_hash = PrefabName.GetStableHashCode();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSigns.Build", ex); }
        }

        /// <summary>
        /// Installs the zone-generation postfix and the Character.Awake postfix, then calls
        /// MagiaWildSignServer.Ensure. Each of the two blocks logs its own exceptions.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var zg = AccessTools.Method(typeof(ZoneSystem), "SetZoneGenerated");
                if (zg == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Dzikie znaki: brak ZoneSystem.SetZoneGenerated – znaki nie będą się pojawiać");
                    return;
                }
                // Harmony passes the original arguments to ZoneGenerated as __args; the first one
                // is the zone id.
                h.Patch(zg, postfix: new HarmonyMethod(typeof(MagiaWildSigns), nameof(ZoneGenerated)));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSigns.Apply", ex); }
            try
            {
                // 0.40.934: stwór ze znaku wraca po zmianie właściciela – przejmuje resztę swojego czasu
                var cAwake = AccessTools.Method(typeof(Character), "Awake");
                if (cAwake != null)
                    h.Patch(cAwake, postfix: new HarmonyMethod(typeof(MagiaWildSigns), nameof(CharacterAwake)));
                else
                    MagiaRunicznaPlugin.Log?.LogWarning("Dzikie znaki 934: brak Character.Awake – stwory nie odzyskają czasu po zmianie właściciela");
                // Ensure sits in the same try block as the Awake patch, so an exception there
                // skips it too.
                MagiaWildSignServer.Ensure();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSigns.Apply934", ex); }
        }

        private static int s_hash;
        /// <summary>
        /// Reflection lookups resolved on first use and retried while they stay null.
        /// </summary>
        private static MethodInfo s_zonePos;
        private static MethodInfo s_isGen;
        /// <summary>
        /// Counts admin spawns; AdminSpawn uses it to cycle kinds and to pick every third sign as
        /// big.
        /// </summary>
        private static int s_adminNext;

        /// <summary>
        /// Used only for the running totals in the log line.
        /// </summary>
        private static int s_made;
        private static int s_rolled;

        /// <summary>
        /// Postfix for each newly generated zone. It turns the zone id into a centre and zone
        /// coordinates, asks MagiaWildSignRules whether this zone gets a sign, and then rejects the
        /// spot for unusable biome, nearby location, bad ground or player buildings. A surviving
        /// spot becomes a non-periodic sign.
        /// </summary>
        private static void ZoneGenerated(object[] __args)
        {
            try
            {
                if (!Enabled || ZNet.instance == null || ZDOMan.instance == null ||
                    WorldGenerator.instance == null || ZoneSystem.instance == null) return;
                if (__args == null || __args.Length < 1 || __args[0] == null) return;
                if (s_zonePos == null) s_zonePos = AccessTools.Method(typeof(ZoneSystem), "GetZonePos");
                if (s_zonePos == null) return;
                // GetZonePos is static, so it is invoked with a null target; it returns the zone
                // centre in world coordinates.
                var center = (Vector3)s_zonePos.Invoke(null, new object[] { __args[0] });
                float zs = ZoneSystem.instance.m_zoneSize;
                // Zone coordinates from the centre, for example centre x 192 with m_zoneSize 64
                // gives zx 3.
                int zx = Mathf.RoundToInt(center.x / zs);
                int zz = Mathf.RoundToInt(center.z / zs);
                s_rolled++;
                // Roll receives only the seed, zone coordinates, zone size and chance, and returns
                // the offset from the centre and the radius. A false result means no sign for this
                // zone.
                if (!MagiaWildSignRules.Roll(WorldGenerator.instance.GetSeed(), zx, zz, zs, ChancePct / 100f,
                    out float ox, out float oz, out float radius)) return;
                // Each decision uses its own last argument to U (5 for kind, 6 for big, 7 for big
                // radius). Big when U is below 0.04; then radius = 15 + U·5, for example U 0.4
                // gives 17 m.
                bool big = MagiaWildSignRules.U(WorldGenerator.instance.GetSeed(), zx, zz, 6) < 0.04f;
                if (big) radius = 15f + MagiaWildSignRules.U(WorldGenerator.instance.GetSeed(), zx, zz, 7) * 5f;
                // Big signs test flatness on only 35 % of the radius (17 m gives 5.95 m); small
                // signs test the full radius.
                float checkR = big ? radius * 0.35f : radius;
                var pos = new Vector3(center.x + ox, 0f, center.z + oz);
                int kind = MagiaWildSignRules.KindFor((int)WorldGenerator.instance.GetBiome(pos), MagiaWildSignRules.U(WorldGenerator.instance.GetSeed(), zx, zz, 5));
                if (kind == 0) return;
                if (LocationNear(pos)) return;                 // 0.40.871: nie na lokacji gry (gniazdo potworów, skała runiczna, ruiny...)
                float minH = float.MaxValue, maxH = float.MinValue;
                // Nine height samples: a = 0..7 on a circle in 45° steps, a = 8 at the centre. The
                // centre height becomes pos.y so the sign sits on the generated terrain.
                for (int a = 0; a <= 8; a++)
                {
                    Vector3 p = a == 8 ? pos : pos + Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward * checkR;
                    float hh = WorldGenerator.instance.GetHeight(p.x, p.z);
                    minH = Mathf.Min(minH, hh); maxH = Mathf.Max(maxH, hh);
                    if (a == 8) pos.y = hh;
                }
                // GroundOk judges the height spread and the heights against the water level.
                if (!MagiaWildSignRules.GroundOk(minH, maxH, ZoneSystem.instance.m_waterLevel)) return;
                if (NearBuild(pos)) return;
                // Zone signs are created without the periodic flag, and Cycle passes that flag on
                // to ShouldDespawn.
                Create(pos, kind, radius, false, big);
                s_made++;
                MagiaLog.Throttled("dzikie.znak", "Dzikie znaki (0.40.856): nowy znak „" + MagiaWildSignRules.KindName(kind) + "” r=" + radius.ToString("0.0") + " m w " + pos.ToString("F0") + " (strefy sprawdzone " + s_rolled + ", znaki " + s_made + ")", 20f, BepInEx.Logging.LogLevel.Info);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSigns.ZoneGenerated", ex); }
        }

        /// <summary>
        /// Counts MagiaWildSign components within range (inclusive) of the point and returns the
        /// closest one. With a count of 0, nearest is null and nearestDist stays at float.MaxValue.
        /// With aliveOnly, signs whose Dead is true are ignored.
        /// </summary>
        internal static int Nearby(Vector3 at, float range, out MagiaWildSign nearest, out float nearestDist, bool aliveOnly = true)
        {
            nearest = null;
            nearestDist = float.MaxValue;
            int n = 0;
            var all = MagiaWildSign.All;
            // Iterates backwards and skips null entries, so destroyed components left in All are
            // tolerated.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var s = all[i];
                if (s == null) continue;
                if (aliveOnly && s.Dead) continue;
                float dist = Vector3.Distance(at, s.transform.position);
                if (dist > range) continue;
                n++;
                if (dist < nearestDist) { nearestDist = dist; nearest = s; }
            }
            return n;
        }

        /// <summary>
        /// Admin test spawn in front of the player. The ground height is taken at the 8 m point
        /// when ZoneSystem can supply it, otherwise the player's height is kept.
        /// </summary>
        internal static void AdminSpawn(Player p)
        {
            try
            {
                if (p == null || ZDOMan.instance == null || WorldGenerator.instance == null) return;
                var pos = p.transform.position + p.transform.forward * 8f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float gh)) pos.y = gh;
                // Kinds cycle 2..7. First call: kind 2 and the counter becomes 1, which is not
                // big. Third call: kind 4 and the counter becomes 3, so 3 % 3 == 0 makes it big.
                int kind = 2 + (s_adminNext++ % 6);
                // co trzeci znak – wielki, 12 m dalej
                bool big = (s_adminNext % 3) == 0;
                // A big sign goes 20 m ahead (8 + 12) with radius 16 and keeps the height sampled
                // at 8 m; the others go 8 m ahead with radius 4.
                Create(big ? pos + p.transform.forward * 12f : pos, kind, big ? 16f : 4f, false, big);
                LastReply = MagiaLang.L("Postawiono znak „", "Placed sign \"") + MagiaWildSignRules.KindName(kind) + MagiaLang.L("” 8 m przed tobą.", "\" 8 m in front of you.");
                MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki (0.40.870): test – znak „" + MagiaWildSignRules.KindName(kind) + "” w " + pos.ToString("F0"));
                // 0.40.872 diag: czy prefab jest w grze i ile znaków w pobliżu
                var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
                MagiaRunicznaPlugin.Log?.LogInfo("[dzikie-diag] prefab w grze: " + (pre != null ? "tak" : "BRAK") + ", komponent znaku: " + ((pre != null && pre.GetComponent<MagiaWildSign>() != null) ? "tak" : "brak") + ", obiekty znaków przed: " + MagiaWildSign.All.Count);
                // The follow-up check runs as a coroutine on the plugin instance and is skipped
                // when there is no instance.
                if (MagiaRunicznaPlugin.Instance != null) MagiaRunicznaPlugin.Instance.StartCoroutine(DiagLater(pos));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSigns.AdminSpawn", ex); LastReply = MagiaLang.L("Nie udało się postawić znaku.", "Could not place a sign."); }
        }

        /// <summary>
        /// Two seconds after an admin spawn, logs how many sign components exist and which one is
        /// closest to the spot, so you can see whether the object appeared.
        /// </summary>
        private static IEnumerator DiagLater(Vector3 pos)
        {
            yield return new WaitForSeconds(2f);
            try
            {
                // aliveOnly is false here, so disarmed signs are counted too.
                int n = Nearby(pos, 30f, out var near, out float d, false);
                MagiaRunicznaPlugin.Log?.LogInfo("[dzikie-diag] po 2 s: obiekty znaków " + MagiaWildSign.All.Count + ", w 30 m od miejsca: " + n + (near != null ? (", najbliższy " + d.ToString("0.0") + " m, włączony=" + near.enabled + ", aktywny=" + near.gameObject.activeInHierarchy + ", pozycja " + near.transform.position.ToString("F1")) : ""));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSigns.DiagLater", ex); }
        }

        /// <summary>
        /// Disarms the closest live sign within 60 m of the player through the component's
        /// ForceDead and reports its distance in LastReply.
        /// </summary>
        internal static void AdminDisarmNearest(Player p)
        {
            try
            {
                if (p == null) return;
                if (Nearby(p.transform.position, 60f, out var s, out float d) == 0 || s == null)
                {
                    LastReply = MagiaLang.L("Brak aktywnego znaku w promieniu 60 m.", "No active sign within 60 m.");
                    return;
                }
                s.ForceDead();
                LastReply = MagiaLang.L("Rozbrojono znak ", "Disarmed sign ") + d.ToString("0") + " m.";
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSigns.AdminDisarm", ex); }
        }

        /// <summary>
        /// True if a player-built object lies within 40 m horizontally of p. It scans ZDOMan's
        /// private per-sector lists for the zones that ZonesNear returns. When those lists cannot
        /// be read, it returns false and placement goes ahead.
        /// </summary>
        internal static bool NearBuild(Vector3 p)
        {
            List<ZDO>[] sectors;
            if (ZDOMan.instance == null || (sectors = s_bySector?.GetValue(ZDOMan.instance) as List<ZDO>[]) == null) return false;
            const float keep = 40f;
            float keep2 = keep * keep;
            foreach (var zn in MagiaWildSign934Rules.ZonesNear(p.x, p.z, keep))
            {
                // Sector indices outside the array are skipped rather than indexed.
                uint idx = ZoneSystem.SectorToIndex(zn[0], zn[1]).Sector;
                if (idx >= (uint)sectors.Length) continue;
                var list = sectors[idx];
                if (list == null) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    ZDO z = list[i];
                    if (z == null || z.GetLong("creator", 0L) == 0L) continue; // tylko obiekty postawione przez graczy
                    Vector3 ppos = z.GetPosition();
                    float ddx = ppos.x - p.x, ddz = ppos.z - p.z;
                    // Compares squared horizontal distance with 40² = 1600 and ignores height; the
                    // first hit ends the search.
                    if (ddx * ddx + ddz * ddz < keep2) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if a game location in a zone near p (64 m search) blocks the spot.
        /// m_locationInstances holds one instance per zone key. LocationBlocks decides, given
        /// whether that zone is the sign's own zone and the horizontal distance.
        /// </summary>
        internal static bool LocationNear(Vector3 p)
        {
            var zsys = ZoneSystem.instance;
            if (zsys == null || zsys.m_locationInstances == null) return false;
            Vector2s own = ZoneSystem.GetZone(p);
            foreach (var zn in MagiaWildSign934Rules.ZonesNear(p.x, p.z, 64f))
            {
                var key = new Vector2s(zn[0], zn[1]);
                if (!zsys.m_locationInstances.TryGetValue(key, out var inst)) continue;
                bool ownZone = key.x == own.x && key.y == own.y;
                float dx = inst.m_position.x - p.x, dz = inst.m_position.z - p.z;
                if (MagiaWildSign934Rules.LocationBlocks(ownZone, Mathf.Sqrt(dx * dx + dz * dz))) return true;
            }
            return false;
        }

        // Tworzy obiekt znaku (gdy jest scena i nie jest to serwer dedykowany) albo samo ZDO.
        internal static ZDO Create(Vector3 pos, int kind, float radius, bool periodic, bool big = false)
        {
            // Fallback for when Create runs before Build has cached the hash.
            if (s_hash == 0) s_hash = PrefabName.GetStableHashCode();
            ZDO zdo = null;
            // A dedicated server, or a missing scene or network, gets a bare ZDO instead of a
            // spawned object.
            var prefab = ZNetScene.instance != null && ZNet.instance != null && !ZNet.instance.IsDedicated()
                ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab != null)
            {
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                zdo = go.GetComponent<ZNetView>()?.GetZDO();
                MagiaRunicznaPlugin.Log?.LogInfo("[dzikie-diag] znak utworzony jako obiekt: " + (zdo != null ? "tak" : "bez ZDO"));
            }
            // The bare ZDO path also covers an instantiated object that has no ZDO.
            if (zdo == null) zdo = ZDOMan.instance.CreateNewZDO(pos, s_hash);
            // Persistent keeps the sign in the saved world; this peer becomes the owner so it can
            // write the fields below.
            zdo.Persistent = true; zdo.SetType(ZDO.ObjectType.Default); zdo.SetOwner(ZNet.GetUID());
            zdo.Set(ZKind, kind); zdo.Set(ZRadius, radius);
            // Birth time in milliseconds of network time (0 without ZNet); Cycle reads it as the
            // age base for despawning.
            zdo.Set("mr_ws_born934", MagiaWildSign934Rules.ToMs(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0));
            // Only periodic signs carry this flag; Cycle passes it to ShouldDespawn.
            if (periodic) zdo.Set("mr_ws_okres934", true);
            if (big) { zdo.Set(ZBig, true); zdo.Set(ZMask, 15); }
            return zdo;
        }

        // Wysokość gruntu w środku i w 8 kierunkach w odległości r; true, jeśli grunt się nadaje.
        internal static bool GroundAt(ref Vector3 pos, float radius)
        {
            // pos.y is set to the centre height even when the result is false, so callers must not
            // reuse pos after a rejection.
            float minH = float.MaxValue, maxH = float.MinValue;
            for (int a = 0; a <= 8; a++)
            {
                Vector3 p = a == 8 ? pos : pos + Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward * radius;
                float hh = WorldGenerator.instance.GetHeight(p.x, p.z);
                minH = Mathf.Min(minH, hh); maxH = Mathf.Max(maxH, hh);
                if (a == 8) pos.y = hh;
            }
            return MagiaWildSignRules.GroundOk(minH, maxH, ZoneSystem.instance.m_waterLevel);
        }

        /// <summary>
        /// Whether the zone containing p has been generated, through the private
        /// ZoneSystem.IsZoneGenerated(Vector2s). Returns false when that method or ZoneSystem is
        /// missing.
        /// </summary>
        internal static bool ZoneGeneratedAt(Vector3 p)
        {
            if (s_isGen == null) s_isGen = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new[] { typeof(Vector2s) });
            if (s_isGen == null || ZoneSystem.instance == null) return false;
            return (bool)s_isGen.Invoke(ZoneSystem.instance, new object[] { ZoneSystem.GetZone(p) });
        }

        /// <summary>
        /// Positions of ready peers (their m_refPos) plus the local player on a non-dedicated host.
        /// The list is empty without ZNet.
        /// </summary>
        internal static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            if (ZNet.instance == null) return list;
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady()) list.Add(peer.m_refPos);
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position);
            return list;
        }

        /// <summary>
        /// Horizontal distance test, inclusive of r, against every point in the list.
        /// </summary>
        private static bool AnyWithin(List<Vector3> pts, Vector3 p, float r)
        {
            foreach (var q in pts)
            {
                float dx = q.x - p.x, dz = q.z - p.z;
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        // 0.40.934: jeden cykl – usunąć wygasłe/rozbrojone, postawić okresowe przy graczach.
        internal static void Cycle(List<ZDO> signs)
        {
            // One maintenance pass: decide removal for each sign ZDO, then roll for new periodic
            // signs per player. Every decision uses the same now.
            double now = ZNet.instance.GetTimeSeconds();
            var players = PlayerPositions();
            int despawned = 0, spawned = 0;
            // Non-disarmed signs that survive this pass; the area cap counts them, and TryPeriodic
            // adds each new sign so later players in the same pass see it.
            var alive = new List<Vector3>();
            // Lifetime from the minutes setting, converted by LifeSec; default 90 minutes.
            float life = MagiaWildSign934Rules.LifeSec(LifeCfg != null ? LifeCfg.Value : 90f);
            foreach (var z in signs)
            {
                if (z == null || !z.IsValid()) continue;
                bool dead = z.GetBool(ZDead);
                bool periodic = z.GetBool("mr_ws_okres934", false);
                var pos = z.GetPosition();
                // ShouldDespawn gets the periodic and dead flags, whether any player is within 60
                // m, the current time, the born and last-use times in ms, and the lifetime.
                if (MagiaWildSign934Rules.ShouldDespawn(periodic, dead, AnyWithin(players, pos, 60f), now,
                    z.GetLong("mr_ws_born934", 0L), z.GetLong("mr_ws_last934", 0L), life))
                {
                    // Ownership is taken before DestroyZDO so that this peer performs the removal.
                    z.SetOwner(ZNet.GetUID());
                    ZDOMan.instance.DestroyZDO(z);
                    despawned++;
                    MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki 934: okresowy znak usunięty (" + (dead ? "rozbrojony" : "nieużywany") + ") w " + pos.ToString("F0"));
                }
                else if (!dead) alive.Add(pos);
            }
            // With no players online, nothing new is placed; removals still happen.
            if (players.Count > 0)
            {
                float chance = MagiaWildSign934Rules.Chance01(PeriodChanceCfg != null ? PeriodChanceCfg.Value : 50f);
                MagiaWildSign934Rules.Dist(DistMinCfg != null ? DistMinCfg.Value : 40f,
                                           DistMaxCfg != null ? DistMaxCfg.Value : 150f, out float dmin, out float dmax);
                int cap = MagiaWildSign934Rules.Cap(CapCfg != null ? CapCfg.Value : 3);
                float capR = MagiaWildSign934Rules.CapRadius(CapRadiusCfg != null ? CapRadiusCfg.Value : 250f);
                foreach (var pl in players)
                {
                    // Each player rolls independently; with chance 0.5 about half of them get an
                    // attempt.
                    if (UnityEngine.Random.value >= chance) continue;
                    if (TryPeriodic(pl, players, alive, dmin, dmax, cap, capR, out var why)) spawned++;
                    else MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki 934: okresowy znak przy graczu w " + pl.ToString("F0") + " – nie postawiony (" + why + ")");
                }
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki 934: cykl okresowy – gracze " + players.Count + ", znaki aktywne " + alive.Count + ", nowe " + spawned + ", usunięte " + despawned);
        }

        /// <summary>
        /// Up to 8 random spots in a ring around one player. Each spot must be far enough from all
        /// players, in a generated zone, in a biome with a kind, on acceptable ground, under the
        /// area cap, and clear of locations and buildings. The first spot that passes becomes a
        /// periodic sign. On failure, why holds the reason from the last attempt.
        /// </summary>
        private static bool TryPeriodic(Vector3 player, List<Vector3> players, List<Vector3> alive, float dmin, float dmax, int cap, float capR, out string why)
        {
            why = "brak miejsca";
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // Ring turns two random numbers into an offset whose length lies between dmin and
                // dmax.
                MagiaWildSign934Rules.Ring(UnityEngine.Random.value, UnityEngine.Random.value, dmin, dmax, out float dx, out float dz);
                var pos = new Vector3(player.x + dx, 0f, player.z + dz);
                // The 0.5 m slack keeps a spot at exactly dmin from the chosen player from being
                // rejected by that same player.
                if (AnyWithin(players, pos, dmin - 0.5f)) { why = "za blisko gracza"; continue; }
                if (!ZoneGeneratedAt(pos)) { why = "strefa nieodkryta"; continue; }
                int kind = MagiaWildSignRules.KindFor((int)WorldGenerator.instance.GetBiome(pos), UnityEngine.Random.value);
                if (kind == 0) { why = "biom bez znaków"; continue; }
                // Random.value lies in 0..1, so the radius is 3 to 7 m; big signs (4 %) get 15 to
                // 20 m.
                float radius = 3f + UnityEngine.Random.value * 4f;
                bool big = UnityEngine.Random.value < 0.04f;
                if (big) radius = 15f + UnityEngine.Random.value * 5f;
                if (!GroundAt(ref pos, big ? radius * 0.35f : radius)) { why = "woda / stromo"; continue; }
                // Horizontal distances from the candidate to every live sign; CapOk checks them
                // against the cap and its radius.
                var dists = new List<float>(alive.Count);
                foreach (var o in alive) { float ex = o.x - pos.x, ez = o.z - pos.z; dists.Add(Mathf.Sqrt(ex * ex + ez * ez)); }
                if (!MagiaWildSign934Rules.CapOk(dists, cap, capR)) { why = "limit znaków w obszarze"; continue; }
                if (LocationNear(pos)) { why = "lokacja gry"; continue; }
                if (NearBuild(pos)) { why = "budowla"; continue; }
                Create(pos, kind, radius, true, big);
                // Recording the new sign lets later attempts in this cycle count it toward the
                // cap.
                alive.Add(pos);
                MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki 934: okresowy znak „" + MagiaWildSignRules.KindName(kind) + "” r=" + radius.ToString("0.0") + " m w " + pos.ToString("F0") + " (" + Mathf.Sqrt(dx * dx + dz * dz).ToString("0") + " m od gracza)");
                return true;
            }
            return false;
        }

        // 0.40.934: stwór ze znaku wraca przy zmianie właściciela – daj mu resztę czasu, a nie życie od nowa
        private static void CharacterAwake(Character __instance)
        {
            // When a character's ZDO has a summon expiry time and SummonLeft reports time
            // remaining, it attaches MagiaWildTimed with that expiry and remaining life and
            // restores loot if the ZDO's loot flag is set.
            try
            {
                if (__instance == null) return;
                var nv = __instance.GetComponent<ZNetView>();
                var z = nv != null ? nv.GetZDO() : null;
                if (z == null) return;
                long exp = z.GetLong("mr_ws_exp934", 0L);
                double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
                if (!MagiaWildSign934Rules.SummonLeft(exp, now, out double life)) return;
                // A character that already has the component keeps it, which avoids a second
                // timer.
                if (__instance.GetComponent<MagiaWildTimed>() != null) return;
                var t = __instance.gameObject.AddComponent<MagiaWildTimed>();
                t.ExpMs = exp; t.Life = (float)life;
                bool loot = z.GetBool("mr_ws_loot934", false);
                if (loot) MagiaWildEffects.AddLoot(__instance.gameObject);
                MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki 934: przywrócono stwora „" + z.GetString("mr_ws_skind934", "?") + "” – zostało " + life.ToString("0") + " s" + (loot ? ", z łupem" : "") + (nv.IsOwner() ? " (właściciel)" : ""));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSigns.CharacterAwake", ex); }
        }

        /// <summary>
        /// Applies one disarm tick from a held rune charge to every live sign it reaches, not only
        /// the first. A big sign needs the aim to hit one of its glyphs; a small sign needs the aim
        /// on its centre or the player standing within radius + 1 m. In both cases the rune
        /// selected in the Book must match GlyphRune for the sign's kind, otherwise a hint is shown
        /// and the charge ring is denied.
        /// </summary>
        internal static void RedukcjaHit(Player p, Vector3 point, Vector3 dir, float range, float held)
        {
            if (p == null) return;
            // wielki – rozbrojenie tylko trafieniem w glif właściwą runą
            foreach (var s in MagiaWildSign.All)
            {
                if (s == null || !s.Live) continue;
                Vector3 to, toC;
                bool aimed, at;
                if (s.Big)
                {
                    // A negative index means no glyph was hit, so nothing happens for this sign.
                    int gi = s.AimedGlyph(point, dir, range);
                    if (gi < 0) continue;
                    int gr = MagiaWildSignRules.GlyphRune(s.Kind);
                    // The Book's active rune byte is compared with the rune id the kind requires.
                    if ((byte)MagiaBookState.Active != gr)
                    {
                        MagiaHintHud.Set("dzikiznak.red", "Ten znak rozbroi tylko runa " + RuneLabel(gr) + " wybrana w Księdze", 1f);
                        MagiaChargeRing.Deny();
                        continue;
                    }
                    // Big signs are reduced per glyph, so the hit glyph index is passed along.
                    s.ReduceTick(held, gi);
                    continue;
                }
                // Horizontal distance from the player; height is ignored for the standing test.
                to = s.Center - point;
                aimed = RuneOfLight.Sowilo628Rules.Targeted(to.x, to.y, to.z, dir.x, dir.y, dir.z, range);
                toC = s.Center - p.transform.position; toC.y = 0f;
                at = toC.magnitude <= s.Radius + 1f;
                if (!aimed && !at) continue;
                int req = MagiaWildSignRules.GlyphRune(s.Kind);
                if ((byte)MagiaBookState.Active != req)
                {
                    MagiaHintHud.Set("dzikiznak.red", "Ten znak rozbroi tylko runa " + RuneLabel(req) + " wybrana w Księdze", 1f);
                    MagiaChargeRing.Deny();
                    continue;
                }
                s.ReduceTick(held);
            }
        }

        /// <summary>
        /// Name shown in the hint: Light and Dance get fixed names, any other id shows its enum
        /// name.
        /// </summary>
        private static string RuneLabel(int id)
        {
            switch ((MagiaRuneId)(byte)id)
            {
                case MagiaRuneId.Light: return "Sowilo";
                case MagiaRuneId.Dance: return "Hagalaz";
                default: return ((MagiaRuneId)(byte)id).ToString();
            }
        }

        /// <summary>
        /// Reflection handle for ZDOMan's private m_objectsBySector, read by NearBuild; it stays
        /// null if the field cannot be found.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_bySector = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
    }
}
