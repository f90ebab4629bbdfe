/*
 * Runs a night sea event that the server decides. It binds the event's admin-only settings,
 * registers a persistent anchor prefab and handles the request, reply and cancel RPCs. Each Tick
 * advances a background ZDO scan. On the server, Tick also removes stale anchors and finishes
 * pending cancels. Every 60 s, if all local gates pass, it has the local player send Ask with a
 * sea start point and a shore target. OnAsk on the server checks rate, admin rights, geometry,
 * busy state and the night roll, then spawns an anchor whose ZDO keys (start, origin, target,
 * approach, total, seed, tier, boss, lease) drive everything else. Cancel writes a retreat time on
 * each live anchor and takes ownership itself when the owner does not answer.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // 0.40.554: ZDARZENIE ŚWIATA „UPIORNY GON” (tryb V1).
    // Nocą, przy spokojnym morzu, gdy gracz stoi na lądzie (nie na statku), na morzu
    // PRZED nim pojawia się zielona kula światła, która jako chmura zielonej mgły
    // nadciąga ku brzegowi; z mgły wychodzą upiory aż do pokonania bossa.
    //
    // Jedno losowanie na noc (szansa UpiornyGonSzansaNaNocProcV2) rozstrzyga serwer,
    // log nocy trzymany w globalnym kluczu świata. Najwyżej jedno zdarzenie na świat.
    // Tylko serwer tworzy kotwicę (ZDO), klienci czytają ją ze świata.
    internal static class UpiornyGon
    {
        internal static ConfigEntry<bool> OnCfg;        // „15 – Świat”, synchronizowane z serwera
        internal static ConfigEntry<float> ChanceCfg;   // procent na noc (0–100)
        internal static ConfigEntry<float> MaxMinCfg;   // czas mgły bez upiorów, minuty (2–8)
        internal static ConfigEntry<float> OdynClaimCfg;
        /// <summary>
        /// These fallbacks apply before Bind has run: the event counts as on, the chance as 2 % and
        /// the fog time as 4 minutes.
        /// </summary>
        internal static bool On { get { return OnCfg == null || OnCfg.Value; } }
        internal static float Chance { get { return ChanceCfg == null ? 2f : ChanceCfg.Value; } }
        internal static float MaxMinutes { get { return MaxMinCfg == null ? 4f : MaxMinCfg.Value; } }

        /// <summary>
        /// RPC names are registered per ZRoutedRpc instance in EnsureRpc. RpcZoneCancel and
        /// RpcBossDown are named here, but only RpcZoneCancel is invoked in this class.
        /// </summary>
        internal const string RpcAsk = "MR_UpiornyGon_Prosba";
        internal const string RpcReply = "MR_UpiornyGon_Odp";
        internal const string RpcCancel = "MR_UpiornyGon_Odwolaj";
        internal const string RpcZoneCancel = "MR_GonOdwolaj";
        internal const string RpcBossDown = "MR_GonBossPokonany";
        /// <summary>
        /// ZDO field keys written on the anchor. Positions and times are stored here so that any
        /// peer reading the ZDO can rebuild the same event state.
        /// </summary>
        internal const string ZWell969 = "mr969_gon_studnia";
        internal const string ZStart = "mr_gon_start";
        internal const string ZOrigin = "mr_gon_o";
        internal const string ZTarget = "mr_gon_t";
        internal const string ZApproach = "mr_gon_ap";
        internal const string ZTotal = "mr_gon_total";
        internal const string ZRetreat = "mr_gon_retreat";
        internal const string ZSeed = "mr_gon_seed";
        /// <summary>
        /// Spawn limits shared with the walker code; this class only declares them.
        /// </summary>
        internal const int SpawnCapAlive = 8;
        internal const int SpawnPerSecond = 2;

        internal static bool CanEdit
        {
            // Admin status comes from Jotunn's synchronization manager. Any exception counts as
            // "not admin", so config writes through Set are refused.
            get { try { return SynchronizationManager.Instance != null && SynchronizationManager.Instance.PlayerIsAdmin; } catch (Exception e) { MagiaLog.Site("UpiornyGon.CanEdit", e); return false; } }
        }

        /// <summary>
        /// Creates every config entry this event uses. It also delegates binding for several other
        /// features, so all of their entries exist once this call returns.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            string sec = "15 - Świat (synchronizowane z serwera)";
            // All entries carry IsAdminOnly, so Jotunn syncs them from the server and only admins
            // can change them.
            OnCfg = cfg.Bind(sec, "UpiornyGonV1", true, new ConfigDescription("0.40.554: zdarzenie świata „Upiorny Gon” – nocą, przy spokojnym morzu, gdy gracz stoi na lądzie (nie na statku), na morzu pojawia się zielona kula światła, rośnie i jako chmura zielonej mgły nadciąga ku brzegowi. Fałsz = bez zdarzenia. Ustawienie także w Księdze (zakładka Świat, tylko administrator).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ChanceCfg = cfg.Bind(sec, "UpiornyGonSzansaNaNocProc", 5f, new ConfigDescription("0.40.556: szansa (%) na Upiorny Gon w danej nocy – jedno losowanie na noc, gdy pierwszy gracz stoi nocą na lądzie przy spokojnym morzu (domyślnie 5). Najwyżej raz na noc i najwyżej 3 noce z rzędu, potem 7 nocy przerwy (stan w świecie). Przywołanie testowe administratora się nie liczy.", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // ChanceCfg is assigned a second time. From here on, Chance reads the V2 key, whose
            // default is 2 %, while the earlier Bind still leaves its key in the config file.
            ChanceCfg = cfg.Bind(sec, "UpiornyGonSzansaNaNocProcV2", 2f, new ConfigDescription("0.41.30: szansa (%) na Upiorny Gon w danej nocy – jedno losowanie na noc (domyślnie 2). Najwyżej raz na noc i najwyżej 3 noce z rzędu, potem 7 nocy przerwy. Przywołanie testowe administratora się nie liczy. Dawny klucz UpiornyGonSzansaNaNocProc nie jest już czytany.", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MaxMinCfg = cfg.Bind(sec, "UpiornyGonMaksCzasMin", 4f, new ConfigDescription("0.40.561: czas mgły w minutach (domyślnie 4; 2–8) – TYLKO gdy upiory z mgły są wyłączone (UpiornyGonUpioryV1 = fałsz). Z upiorami zdarzenie trwa, dopóki boss nie zostanie pokonany (awaryjnie: świt i nikogo przy brzegu przez minutę albo Odwołaj).", new AcceptableValueRange<float>(2f, 8f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This entry drives MagiaOdynRules.ClaimSeconds, converted from minutes by
            // ClaimFromMinutes and limited to 1–60 minutes.
            OdynClaimCfg = cfg.Bind("16 - Sieć Odyna (synchronizowane z serwera)", "OdynCzasNaOdbiorMin", 15f, new ConfigDescription("0.40.554: ile minut po wykonaniu zadania Sieci Odyna dar czeka na odbiór u Hugina (domyślnie 15; dawniej 5). Pentagram i Hugin trzymane do końca okna. Pinezka „Hugin: odbierz dar” na mapie przez ten czas.", new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Keeps ClaimSeconds in step when an admin or a server sync changes the value at
            // runtime.
            OdynClaimCfg.SettingChanged += (s, e) => { MagiaOdynRules.ClaimSeconds = MagiaOdynRules.ClaimFromMinutes(OdynClaimCfg.Value); };
            // Sets the initial value, because SettingChanged does not fire for the value loaded at
            // bind time.
            MagiaOdynRules.ClaimSeconds = MagiaOdynRules.ClaimFromMinutes(OdynClaimCfg.Value);
            MagiaScrollRead.Bind(cfg);
            MagiaBeltKLR.Bind(cfg);
            MagiaAstralSight.Bind(cfg);
            MannazVision.Bind(cfg);
            MagiaOdynBeam.Bind(cfg);
            // WalkersOn follows this entry. It switches between the two modes: the boss-ending
            // event, or fog only with a fixed length from MaxMinutes. It feeds EventTotal,
            // BossForTier and the lease length.
            WalkersCfg = cfg.Bind(sec, "UpiornyGonUpioryV1", true, new ConfigDescription("0.40.561: z mgły Upiornego Gonu wychodzą grupy szkieletów, draugrów i upiorów (wg liczby pokonanych bossów), idą PO wodzie ku brzegowi, na lądzie idą w głąb (do ok. 60 m) i atakują graczy i każdego stwora, fale idą do pokonania bossa (do 12 naraz), z cofającą się mgłą uciekają i w niej znikają. Fałsz = sama mgła (bez bossa, koniec po UpiornyGonMaksCzasMin).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BossOnCfg = cfg.Bind(sec, "UpiornyGonBossV1", true, new ConfigDescription("0.40.561: NIEUŻYWANE – boss (Kościany Olbrzym albo Topielczy Jarl) wychodzi zawsze z trzecią falą, bo zdarzenie kończy się dopiero po jego pokonaniu.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BossChanceCfg = cfg.Bind(sec, "UpiornyGonBossSzansaProc", 50f, new ConfigDescription("0.40.561: NIEUŻYWANE – boss wychodzi zawsze (koniec zdarzenia = pokonanie bossa).", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Writes a config value only when the local player is an admin, the entry exists and the
        /// value actually differs. Equal values return early, so the file is not saved or reloaded
        /// for nothing.
        /// </summary>
        internal static void Set<T>(ConfigEntry<T> e, T v)
        {
            try
            {
                if (!CanEdit || e == null || Equals(e.Value, v)) return;
                e.Value = v;
                // Save writes the file and Reload reads it back, so listeners and the sync layer
                // see the new value. Exceptions are logged, not thrown.
                e.ConfigFile.Save();            // plik → SCFG → serwer (jak Odyn)
                e.ConfigFile.Reload();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UpiornyGon.Set", ex);
            }
        }

        // Krótki zielony rozbłysk w miejscu znikającego upiora.
        internal static void VanishFx(Vector3 p)
        {
            // One-shot effect object. It destroys itself after 3 s, which covers the 0.5 s
            // emission plus the longest particle lifetime of 2 s (2.5 s in total).
            GameObject go = new GameObject("MR_GonZnika");
            go.transform.position = p + Vector3.up * 1f;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Unity only allows main.duration to be set while the system is stopped. The system is
            // therefore stopped and cleared before it is configured, then started with Play at the
            // end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.5f;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(1f, 2.2f);
            main.maxParticles = 40;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 1f, 0.5f, 0.6f), new Color(0.2f, 0.7f, 0.3f, 0.5f));
            ParticleSystem.EmissionModule em = ps.emission;
            // Continuous emission is off. All 30 particles come from a single burst at time 0,
            // within the cap of 40.
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)30) });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.6f;
            Renderer r = go.GetComponent<ParticleSystemRenderer>();
            // Shares the soft material from UpiornyGonTint rather than making a new one for each
            // effect.
            r.sharedMaterial = UpiornyGonTint.SoftMat();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            UnityEngine.Object.Destroy(go, 3f);
        }

        /// <summary>
        /// Defers prefab creation until Jotunn reports that vanilla prefabs are loaded. If
        /// subscribing fails, only a warning is logged and PrefabReady stays false.
        /// </summary>
        internal static void Register()
        {
            try { PrefabManager.OnVanillaPrefabsAvailable += OnVanilla; }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Upiorny Gon: rejestracja " + e.Message); }
        }

        private static void OnVanilla()
        {
            // Unsubscribes first, so the prefab is built only once even if the event is raised
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                // A persistent empty prefab acts as the event anchor; its ZDO is saved with the
                // world and carries all event state.
                GameObject prefab = CirclePrefab.Empty("MR_UpiornyGon", persistent: true);
                ZNetView nv = prefab.GetComponent<ZNetView>();
                // Marks the network view as distant, so the anchor is handled with Valheim's
                // distant-object range.
                if (nv != null) nv.m_distant = true;
                prefab.AddComponent<UpiornyGonZone>();
                PrefabManager.Instance.AddPrefab(prefab);
                // s_prefab is set only after AddPrefab succeeds. PrefabReady and both spawn paths
                // depend on it being non-null.
                s_prefab = prefab;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Upiorny Gon: " + e); }
        }

        internal static bool PrefabReady { get { return s_prefab != null; } }

        // ---------- RPC ----------

        private static GameObject s_prefab;
        /// <summary>
        /// Remembers which ZRoutedRpc instance already has the handlers. A new session creates a
        /// new instance, and the handlers are then registered again.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Time.time at which the local player may next send an automatic request.
        /// </summary>
        private static float s_askAt;
        /// <summary>
        /// Network time until which the server refuses new spawns. It covers the gap before a
        /// freshly created anchor shows up in scans.
        /// </summary>
        private static double s_serverBusyUntil;

        private static void EnsureRpc()
        {
            // Runs at most once per ZRoutedRpc instance. s_reg is set even if registration threw,
            // so a failed registration is not retried in the same session.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
                ZRoutedRpc.instance.Register(RpcCancel, OnCancel);
                ZRoutedRpc.instance.Register<string>(RpcReply, (s, txt) =>
                {
                    // odpowiedź przyjmowana tylko od serwera
                    ZNetPeer sp969x = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    // Accepts a reply only from the server peer's uid, or from anyone when there
                    // is no server peer (the host case). A null text is stored as an empty string.
                    if (sp969x == null || s == sp969x.m_uid) LastReply = txt ?? "";
                });
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.Register", e); }
            // Set after the try block, so every later call in this session returns at once.
            s_reg = ZRoutedRpc.instance;
        }

        internal static double NowSec()
        {
            // Network time in seconds, the clock used for leases and phases. Callers multiply by
            // 1000 to compare with the millisecond longs stored on ZDOs. It returns 0 without
            // ZNet.
            try { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.NowSec", e); return 0d; }
        }

        /// <summary>
        /// A synchronous full scan, unlike the background ScanStep. It returns anchors that are
        /// still leased and not yet retreating. The shared s_anchors buffer means two calls must
        /// not overlap.
        /// </summary>
        internal static List<ZDO> Anchors(double now)
        {
            List<ZDO> res = new List<ZDO>();
            try
            {
                if (ZDOMan.instance == null) return res;
                // pełny skan krokami iteratora, z bezpiecznikiem liczby kroków
                s_anchors.Clear();
                int loop = 0, guard = 0;
                // The iterator returns true when the pass is complete. The guard stops after
                // 100000 steps, so a scan that never finishes cannot freeze the frame.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("MR_UpiornyGon", s_anchors, ref loop))
                {
                    if (++guard >= 100000) break;
                }
                foreach (ZDO z in s_anchors)
                {
                    if (z == null || !z.IsValid()) continue;
                    // Lease times are milliseconds. For example, at now = 100.5 s an anchor whose
                    // end is 100500 is already skipped, because the test is "<=".
                    if (z.GetLong("mr_odyn_end", 0L) <= (long)(now * 1000d)) continue;   // dzierżawa minęła
                    // A positive retreat time means a cancel or the natural end was already
                    // written, so the event no longer counts as active.
                    if (z.GetFloat(ZRetreat, 0f) > 0f) continue;                          // już się wycofuje
                    res.Add(z);
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.Anchors", e); }
            return res;
        }

        /// <summary>
        /// Used as a busy check by both spawn paths and by OnCancel.
        /// </summary>
        internal static bool AnyAnchor(double now) { return Anchors(now).Count > 0; }

        internal static bool Night()
        {
            // Any exception counts as day, which blocks automatic requests rather than allowing
            // them.
            try { return EnvMan.instance != null && EnvMan.IsNight(); }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.Night", e); return false; }
        }

        // Spokojne morze: siła wiatru i nazwa bieżącego środowiska.
        // Reguła czysta: UpiornyGonRules.Calm.
        internal static bool CalmSea()
        {
            try
            {
                if (EnvMan.instance == null) return false;
                EnvSetup setup = EnvMan.instance.GetCurrentEnvironment();
                // An unknown environment passes an empty name to the rule, and a missing EnvMan
                // counts as a rough sea.
                return UpiornyGonRules.Calm(EnvMan.instance.GetWindIntensity(), setup != null ? setup.m_name : "");
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.CalmSea", e); return false; }
        }

        /// <summary>
        /// True when standing on a ship deck or attached to a ship, for example steering it; either
        /// one blocks the event.
        /// </summary>
        internal static bool OnShip(Player p)
        {
            try
            {
                if (p == null) return false;
                return p.GetStandingOnShip() != null || p.IsAttachedToShip();
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.OnShip", e); return false; }
        }

        // Świeży odczyt: gracz na lądzie (nie w wodzie) i wysokość terenu nad wodą –
        // „stoi na lądzie według gry” (zapas 0,3 m na tolerancję bliskiej granicy).
        internal static bool OnLand(Player p)
        {
            try
            {
                // Swimming or touching water fails at once, before terrain height is checked.
                if (p == null || p.IsSwimming() || p.InWater()) return false;
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p.transform.position) : -1000f;
                // Example: water 30 and ground 29.8 gives 29.8 > 29.7, so the player counts as on
                // land. Without ZoneSystem the ground fallback of -1000 always fails.
                return ground > water - 0.3f;
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.OnLand", e); return false; }
        }

        /// <summary>
        /// Returns null when every local gate passes, otherwise the text of the first failing
        /// reason. A running local zone also blocks a new request.
        /// </summary>
        internal static string LocalReason(Player p)
        {
            return UpiornyGonRules.LocalReason(On, Night(), CalmSea(), OnLand(p), OnShip(p), UpiornyGonZone.All.Count > 0);
        }

        // Co tick: skan w tle, na serwerze sprzątanie kotwic; lokalny gracz co 60 s
        // wysyła prośbę, jeśli spełnia bramki.
        internal static void Tick()
        {
            // Order matters: handlers must exist before any request is sent, and ScanStep advances
            // the scan that ServerSweep and Status read.
            EnsureRpc();
            ScanStep();
            // Only the server cleans up anchors and takes over cancels that were not answered.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { ServerSweep(); ServerPendingCancels(); }

            Player p = Player.m_localPlayer;
            if (p == null || !PrefabReady || !On) return;
            // Skips while Time.time is inside the 65 s window before s_askAt. If the clock jumps
            // back past that window, the check lets a request through. Example: a request at t =
            // 100 sets s_askAt = 160; t = 130 returns, and t = 160 passes.
            if (Time.time < s_askAt && Time.time > s_askAt - 60f - 5f) return;
            // The next slot is reserved before the gates are checked, so a failing gate also waits
            // a full 60 s.
            s_askAt = Time.time + 60f;
            if (LocalReason(p) != null) return;       // serwer nie dostaje próśb spoza bramki
            Ask(p, false);
        }

        // 0.40.963: Gon wywołany ze studni – start na morzu przy studni, trasa
        // omijająca bazy (tylko serwer, tylko nocą).
        internal static bool StartFromWell(Vector3 from, out string why)
        {
            // why stays null on success. Every false return explains itself in why, including the
            // exception message.
            why = null;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { why = "tylko serwer"; return false; }
                if (!Night()) { why = "tylko nocą"; return false; }
                if (s_prefab == null || ZNetScene.instance == null) { why = "brak prefabu zdarzenia"; return false; }
                double now = NowSec();
                // Three checks together refuse a second event: a loaded zone, the 30 s busy
                // window, or any live anchor.
                if (UpiornyGonZone.All.Count > 0 || now < s_serverBusyUntil || AnyAnchor(now)) { why = "Upiorny Gon już trwa"; return false; }
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                WorldGenerator wgen = WorldGenerator.instance;
                if (wgen == null) { why = "brak świata"; return false; }
                float bx = 0f, bz = 0f, cx = 0f, cz = 0f;
                // Base discs within 650 m of the well. The clear delegate checks a route segment
                // against them, with 24 samples and a 30 margin passed to SegmentClear.
                List<MagiaStudnia969Rules.Disc> discs = MagiaStudnia969Bazy.ServerDiscs(from, 650f);
                Func<float, float, float, float, bool> clear = (ax, az, dx, dz) => MagiaStudnia969Rules.SegmentClear(ax, az, dx, dz, 24, discs, 30f);
                // Candidate start points come back as a flat list of x,z pairs, so pair i sits at
                // indexes 2i and 2i+1.
                List<float> froms = MagiaStudnia969Rules.GonFroms(from.x, from.z, from.x, from.z);
                bool ok = false, sea = false;
                // One random direction is shared by all candidates, so the only thing that varies
                // between tries is the start point.
                float angle = UnityEngine.Random.value * 6.2832f;
                for (int i = 0; i < froms.Count / 2 && !ok; i++)
                {
                    float fx = froms[2 * i], fz = froms[2 * i + 1];
                    // The plain Pick only records whether any sea was reachable (sea), which
                    // chooses the failure message. Its outputs are overwritten by Pick969 on the
                    // same pass.
                    if (!sea) sea = UpiornyGonRules.Pick(fx, fz, water, (x, z) => wgen.GetHeight(x, z), angle, out bx, out bz, out cx, out cz);
                    // The loop stops at the first candidate whose route also clears the bases.
                    // bx..cz then hold that candidate's start and target.
                    ok = UpiornyGonRules.Pick969(fx, fz, water, (x, z) => wgen.GetHeight(x, z), angle, clear, out bx, out bz, out cx, out cz);
                }
                if (!ok) { why = sea ? (MagiaStudnia963Piece.En() ? "the sea near the well is inside bases" : "morze przy studni jest w bazach") : "za daleko od morza"; return false; }
                // from3 is the sea start (origin) and di3 the shore target, both at water level.
                Vector3 from3 = new Vector3(bx, water, bz), di3 = new Vector3(cx, water, cz);
                float dmag = new Vector2(di3.x - from3.x, di3.z - from3.z).magnitude;
                // Approach time comes from the start-to-target distance.
                float approach = UpiornyGonRules.Approach(dmag);
                float total = UpiornyGonRules.EventTotal(WalkersOn, MaxMinutes);
                // The object spawns at the sea start, but the ZDO position is then moved to the
                // shore target. ZOrigin keeps the start for the zone code.
                GameObject go = UnityEngine.Object.Instantiate(s_prefab, from3, Quaternion.identity);
                ZNetView nv = go.GetComponent<ZNetView>();
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo == null) { UnityEngine.Object.Destroy(go); why = "brak ZDO"; return false; }
                zdo.SetPosition(di3);
                // Start time in network milliseconds; PhaseOf measures elapsed time from this
                // value.
                zdo.Set(ZStart, (long)(now * 1000d));
                zdo.Set(ZOrigin, from3); zdo.Set(ZTarget, di3);
                zdo.Set(ZApproach, approach); zdo.Set(ZTotal, total);
                // The seed is never 0, since Range(1, int.MaxValue) excludes 0.
                zdo.Set(ZSeed, UnityEngine.Random.Range(1, int.MaxValue));
                int tier = TierNow;
                zdo.Set("mr_gon_tier", tier);
                // Marks the event as started from a well. Unlike OnAsk, this path writes nothing
                // to the night log.
                zdo.Set(ZWell969, true);
                int boss = UpiornyGonRules.BossForTier(WalkersOn, UnityEngine.Random.value, tier);
                zdo.Set("mr_gon_boss", boss);
                // Lease: 1200 s (20 min) with walkers, otherwise total + 45 + 60 s. Anchors,
                // Anchors' callers and ServerSweep stop treating the anchor as live after this
                // time.
                zdo.Set("mr_odyn_end", (long)((now + (WalkersOn ? 1200d : total + 45f + 60d)) * 1000d));
                // MagiaOdynTimed is added after the ZDO fields are written.
                go.AddComponent<MagiaOdynTimed>();
                // Blocks another start for 30 s, until scans pick up the new anchor.
                s_serverBusyUntil = now + 30d;
                Spawned++;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.963: Upiorny Gon ze studni – start na morzu " + from3.ToString("0") + " (" + dmag.ToString("0") + " m), cel " + di3.ToString("0"));
                return true;
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.StartFromWell", e); why = e.Message; return false; }
        }

        // force=true → z wiersza konsoli (bez bramek nocy/morza, odpowiedź do LastReply).
        internal static bool Ask(Player p, bool force)
        {
            try
            {
                EnsureRpc();
                // Checks that need the world run first; only a forced request writes failures to
                // LastReply, while automatic ones fail silently.
                if (p == null || ZRoutedRpc.instance == null || WorldGenerator.instance == null) { LastReply = "Brak świata."; return false; }
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                Vector3 pp = p.transform.position;
                WorldGenerator wgen = WorldGenerator.instance;
                float bx, bz, cx, cz;
                // Picks a sea point ahead of the player (delta) and a shore target (beta) from
                // world-generator heights. The server later re-checks both against the sender's
                // real position.
                if (!UpiornyGonRules.Pick(pp.x, pp.z, water, (x, z) => wgen.GetHeight(x, z),
                    UnityEngine.Random.value * 6.2832f, out bx, out bz, out cx, out cz))
                { if (force) LastReply = "Za daleko od morza – podejdź do brzegu."; return false; }
                ZPackage pkg = new ZPackage();
                // Message layout: version 1, force flag, delta, beta. OnAsk drops any message
                // whose first int is not 1.
                pkg.Write(1); pkg.Write(force);
                pkg.Write(new Vector3(bx, water, bz));      // δ: morze przed graczem
                pkg.Write(new Vector3(cx, water, cz));      // β: cel przy brzegu
                if (force) LastReply = "Prośba wysłana…";
                // The host handles its own request directly. A fresh package is built from the
                // bytes so that reading starts at the beginning.
                if (ZNet.instance != null && ZNet.instance.IsServer()) OnAsk(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
                else
                {
                    ZNetPeer sp = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    // With no server peer the request is silently dropped. A true return only
                    // means the request was sent, not that an event spawned.
                    if (sp == null) return false;
                    ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, RpcAsk, pkg);
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.Ask", e); return false; }
        }

        private static void Reply(long to, bool force, string text)
        {
            // Only forced requests get a text reply, so automatic requests stay silent on both
            // success and rejection.
            if (!force || string.IsNullOrEmpty(text)) return;
            // A reply to ourselves is stored directly, with no RPC round trip.
            if (to == ZDOMan.GetSessionID()) { LastReply = text; return; }
            try { ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcReply, text); }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.Reply", e); }
        }

        private static bool SenderAdmin(long sender)
        {
            try
            {
                if (ZNet.instance == null) return false;
                // Locally, a Jotunn admin or any non-dedicated host (single player or listen
                // server) counts as admin.
                if (sender == ZDOMan.GetSessionID()) return CanEdit || !ZNet.instance.IsDedicated();
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                // A remote peer counts as admin only when its socket host name is on the server's
                // admin list.
                return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.SenderAdmin", e); return false; }
        }

        // poziom Gonu z kluczy świata
        internal static int TierNow
        {
            get
            {
                try
                {
                    ZoneSystem zs = ZoneSystem.instance;
                    // The tier is derived from world global keys by GonTier. Without ZoneSystem,
                    // and on exceptions, it is 0.
                    return zs == null ? 0 : UpiornyGonRules.GonTier(k => zs.GetGlobalKey(k));
                }
                catch (Exception e) { MagiaLog.Site("UpiornyGon.TierNow", e); return 0; }
            }
        }

        /// <summary>
        /// -1 means the anchor has no stored tier, which falls back to the current world tier. A
        /// stored value is clamped to the valid range.
        /// </summary>
        internal static int TierOf(ZDO z)
        {
            int t = z != null ? z.GetInt("mr_gon_tier", -1) : -1;
            if (t < 0) return TierNow;
            return UpiornyGonRules.ClampTier(t);
        }

        // ---------- liczniki diagnostyczne ----------
        internal static int Cancelled, Spawned, Walkers;
        internal static ConfigEntry<bool> WalkersCfg, BossOnCfg;
        /// <summary>
        /// Like On, a missing entry counts as enabled.
        /// </summary>
        internal static bool WalkersOn { get { return WalkersCfg == null || WalkersCfg.Value; } }
        internal static bool BossOn { get { return BossOnCfg == null || BossOnCfg.Value; } }
        internal static ConfigEntry<float> BossChanceCfg;
        internal static float BossChance { get { return BossChanceCfg == null ? 50f : BossChanceCfg.Value; } }
        internal static int Bosses, Early, LootDrops, Rejected, BossDownRejected;
        internal static int Claims, ServerCancels, ServerDrops, CancelFallbacks;
        // limit logu odrzuceń: najwyżej 20 wpisów na minutę, licznik `Rejected` zostaje pełny
        private static float s_rejectLogAt;
        private static int s_rejectLogN;

        /// <summary>
        /// Counts and logs a refused request, then sends the user-facing text; Reply only delivers
        /// it for forced requests.
        /// </summary>
        private static void Reject(long sender, bool force, string why, string reply)
        {
            Rejected++;
            try
            {
                if (Time.time >= s_rejectLogAt) { s_rejectLogAt = Time.time + 60f; s_rejectLogN = 0; }
                if (++s_rejectLogN <= 20)
                    MagiaRunicznaPlugin.Log?.LogWarning("0.40.565: Upiorny Gon – odrzucona prośba od " + sender + (force ? " (Przywołaj)" : "") + ": " + why);
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.Reject", e); }
            Reply(sender, force, reply);
        }

        // Pozycja „autentyczna": nadawca to my → lokalny gracz; inny peer → jego ZDO
        // postaci → refPos.
        private static bool SenderPos(long sender, out Vector3 pos)
        {
            // The server's own view of where the sender stands, so the position a client reports
            // in its geometry is not taken on trust.
            pos = Vector3.zero;
            try
            {
                if (sender == ZDOMan.GetSessionID())
                {
                    Player lp = Player.m_localPlayer;
                    if (lp == null) return false;
                    pos = lp.transform.position; return true;
                }
                ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                if (peer == null) return false;
                // Prefers the sender's character ZDO, then falls back to the peer's reference
                // position.
                ZDO z = peer.m_characterID != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (z != null) { pos = z.GetPosition(); return true; }
                pos = peer.m_refPos;
                // A zero reference position is treated as unknown, so validation gets have =
                // false.
                return peer.m_refPos != Vector3.zero;
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.SenderPos", e); return false; }
        }

        // Prośba klienta/hosta → serwer rozstrzyga (jedna noc – losowanie odrzucane, o ile
        // już dziś padł zapis, lub zdarzenie trwa). Forma wiadomości: 1, force, δ, β.
        private static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                // Only the server decides; clients that receive this RPC do nothing.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
                if (pkg.ReadInt() != 1) return;
                bool force = pkg.ReadBool();
                Vector3 delta = pkg.ReadVector3(), beta = pkg.ReadVector3();
                double now = NowSec();
                // ograniczenie tempa – 20 s między prośbami gracza (5 s dla Przywołaj)
                double lastSent;
                // A sender never seen before reads 0 as its last time, so its first request passes
                // the rate check.
                s_askLast.TryGetValue(sender, out lastSent);
                if (!UpiornyGonRules.RateOk(lastSent, now, force ? 5f : 20f))
                { Reject(sender, force, "za często (" + (now - lastSent).ToString("0.0") + " s od poprzedniej)", "Za często – poczekaj chwilę."); return; }
                // The time is recorded before the admin check, so refused non-admin requests also
                // use up the rate window.
                s_askLast[sender] = now;
                if (force && !SenderAdmin(sender)) { Reject(sender, true, "Przywołaj bez praw administratora", "Tylko administrator."); return; }
                // With the event switched off, automatic requests are dropped silently and only
                // admin force still works.
                if (!On && !force) return;                // zdarzenie wyłączone: nie losujemy ani nie spawnujemy
                // Walidacja geometrii po stronie serwera względem pozycji nadawcy.
                Vector3 pos;
                bool have = SenderPos(sender, out pos);
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                WorldGenerator wgen = WorldGenerator.instance;
                // Delta and beta are checked against the sender's position, terrain heights and
                // the ocean biome. Automatic requests also pass !force and need the server's own
                // CalmSea; force skips the calm check.
                string vr = UpiornyGonRules.ValidateAsk(have, pos.x, pos.z, delta.x, delta.z, beta.x, beta.z,
                    water, wgen != null ? (Func<float, float, float>)((x, z) => wgen.GetHeight(x, z)) : null,
                    wgen != null ? (Func<float, float, bool>)((x, z) => wgen.GetBiome(x, z) == Heightmap.Biome.Ocean) : null,
                    !force, force || CalmSea());
                if (vr != null) { Reject(sender, force, vr, "Serwer odrzucił miejsce: " + vr + "."); return; }
                // Busy is answered only to forced requests; the night log is not touched, so the
                // night is not used up.
                if (UpiornyGonZone.All.Count > 0 || now < s_serverBusyUntil || AnyAnchor(now))
                { Reply(sender, force, "Upiorny Gon już trwa."); return; }
                int nights = int.MinValue;
                UpiornyGonRules.Nights ns = null;
                if (!force)
                {
                    // Automatic requests are checked against night on the server, whatever the
                    // client reported.
                    if (!Night() || EnvMan.instance == null) return;       // noc po stronie serwera
                    nights = UpiornyGonRules.NightId(EnvMan.instance.GetDay(), EnvMan.instance.GetDayFraction());
                    ns = LoadNights();
                    // The verdict uses the stored night log, with one roll per night and streak
                    // and pause limits, and stops unless the night is still open.
                    if (UpiornyGonRules.Verdict(ns, nights) != UpiornyGonRules.NightVerdict.Go) return;
                    bool roll = UpiornyGonRules.NightRollHits(Chance, UnityEngine.Random.value);
                    // The roll is logged as tried before its result is known and saved at once.
                    // Every player's later request that night then gets a non-Go verdict, whether
                    // the roll hit or missed.
                    UpiornyGonRules.Record(ns, nights, false);   // log niezależnie od wyniku losowania
                    SaveNights(ns);
                    try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.556: Upiorny Gon – losowanie nocy " + nights + ": " + (roll ? "wypadło" : "nie tej nocy") + " (" + Chance.ToString("0") + "%)"); } catch (Exception e) { MagiaLog.Site("UpiornyGon.OnAsk#roll", e); }
                    if (!roll) return;
                }
                if (s_prefab == null || ZNetScene.instance == null) { Reply(sender, force, "Brak prefabu zdarzenia."); return; }
                // Start-to-target distance; it sets the approach time and is also logged.
                float betaMag = new Vector2(beta.x - delta.x, beta.z - delta.z).magnitude;     // log zawiera odległość celu
                float approach = UpiornyGonRules.Approach(betaMag);
                float total = UpiornyGonRules.EventTotal(WalkersOn, MaxMinutes);
                // As in StartFromWell, the object spawns at sea (delta) while the ZDO position
                // becomes the shore target (beta).
                GameObject prefab = UnityEngine.Object.Instantiate(s_prefab, delta, Quaternion.identity);
                ZNetView nv = prefab.GetComponent<ZNetView>();
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo == null) { UnityEngine.Object.Destroy(prefab); return; }
                zdo.SetPosition(beta);
                zdo.Set(ZStart, (long)(now * 1000d));
                zdo.Set(ZOrigin, delta); zdo.Set(ZTarget, beta);
                zdo.Set(ZApproach, approach); zdo.Set(ZTotal, total);
                zdo.Set(ZSeed, UnityEngine.Random.Range(1, int.MaxValue));
                int tier = TierNow;      // poziom Gonu z kluczy świata
                zdo.Set("mr_gon_tier", tier);
                int boss = UpiornyGonRules.BossForTier(WalkersOn, UnityEngine.Random.value, tier);
                zdo.Set("mr_gon_boss", boss);
                // Same lease as in StartFromWell: 1200 s with walkers, otherwise total + 105 s.
                zdo.Set("mr_odyn_end", (long)((now + (WalkersOn ? 1200d : total + 45f + 60d)) * 1000d));
                prefab.AddComponent<MagiaOdynTimed>();
                s_serverBusyUntil = now + 30d;
                // A second record marks the night as having had an event. Forced requests have ns
                // null and never touch the night log.
                if (ns != null) { UpiornyGonRules.Record(ns, nights, true); SaveNights(ns); }
                Spawned++;
                Reply(sender, force, "Upiorny Gon nadciąga.");
                try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.561: Upiorny Gon – start na morzu " + delta.ToString("0") + " (" + betaMag.ToString("0") + " m od celu), cel przy brzegu " + beta.ToString("0") + ", dojście " + approach.ToString("0") + " s, " + (WalkersOn ? "do pokonania bossa " + UpiornyGonRules.BossName(boss) : "do " + (total / 60f).ToString("0.#") + " min (bez upiorów)") + (force ? " (administrator)" : "")); } catch (Exception e) { MagiaLog.Site("UpiornyGon.OnAsk#log", e); }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.OnAsk", e); }
        }

        // ---------- skan ZDO w klatkach ----------
        // ScanStep rozłożony w Update, wynik czytany ze świeżego cache.
        private static readonly List<ZDO> s_scanWork = new List<ZDO>();
        /// <summary>
        /// Finished result of the last completed scan, with s_scanDoneAt as its timestamp.
        /// s_scanWork collects the scan that is still running.
        /// </summary>
        private static readonly List<ZDO> s_scanDone = new List<ZDO>();
        private static float s_scanDoneAt = -1000f;
        private static int s_scanIdx;
        private static bool s_scanRunning;
        /// <summary>
        /// The ZDOMan the running scan started on. If it changes, the world was left or reloaded
        /// and the scan is thrown away.
        /// </summary>
        private static ZDOMan s_scanMan;
        /// <summary>
        /// Lazily computed stable hash of the anchor prefab name; 0 means not computed yet.
        /// </summary>
        private static int s_anchorHash;

        /// <summary>
        /// Starts a new incremental scan unless one is already running; repeated requests during a
        /// scan are merged into it.
        /// </summary>
        private static void ScanRequest()
        {
            if (s_scanRunning) return;
            s_scanRunning = true;
            s_scanIdx = 0;
            s_scanWork.Clear();
            s_scanMan = ZDOMan.instance;
        }

        private static void ScanStep()
        {
            if (!s_scanRunning) return;
            try
            {
                // A changed or missing ZDOMan clears both lists and the timestamp, so ZDOs from
                // another session are never reported.
                if (ZDOMan.instance == null || !ReferenceEquals(s_scanMan, ZDOMan.instance))
                {
                    s_scanRunning = false;
                    s_scanWork.Clear();
                    s_scanDone.Clear();
                    s_scanDoneAt = -1000f;
                    return;
                }
                // Advances the iterator by one step per Tick; results are only published once the
                // pass is complete.
                if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("MR_UpiornyGon", s_scanWork, ref s_scanIdx)) return;
                s_scanDone.Clear();
                s_scanDone.AddRange(s_scanWork);
                s_scanWork.Clear();
                s_scanRunning = false;
                // Published results are timestamped. ServerSweep compares this with its request
                // time to know the data is new enough.
                s_scanDoneAt = Time.time;
            }
            catch (Exception e)
            {
                // On failure the scan stops and the old finished result stays in place.
                s_scanRunning = false;
                s_scanWork.Clear();
                MagiaLog.Site("UpiornyGon.ScanStep", e);
            }
        }

        // świeży wynik skanu lub stary (>maxAge) – wtedy dosyła skan w tle i zwraca to,
        // co jest
        private static List<ZDO> ScanCached(float maxAge)
        {
            // Requests a rescan when the result is older than maxAge, or when Time.time is earlier
            // than the timestamp (clock reset). The current list is still returned at once.
            if (Time.time - s_scanDoneAt > maxAge || Time.time < s_scanDoneAt)
                ScanRequest();
            // Results from a previous ZDOMan are dropped, so the caller gets an empty list until a
            // new scan finishes.
            if (!ReferenceEquals(s_scanMan, ZDOMan.instance))
                s_scanDone.Clear();
            return s_scanDone;
        }

        private static bool IsAnchorZdo(ZDO z)
        {
            if (z == null || !z.IsValid()) return false;
            if (s_anchorHash == 0) s_anchorHash = "MR_UpiornyGon".GetStableHashCode();
            return z.GetPrefab() == s_anchorHash;
        }

        /// <summary>
        /// Phase comes from seconds since start. Missing fields default to 20 s approach, 240 s
        /// total and no retreat; a missing start gives Phase.None.
        /// </summary>
        internal static UpiornyGonRules.Phase PhaseOf(ZDO z, long nowMs)
        {
            long start = z.GetLong(ZStart, 0L);
            if (start <= 0L) return UpiornyGonRules.Phase.None;
            return UpiornyGonRules.PhaseAt((nowMs - start) / 1000f, z.GetFloat(ZApproach, 20f), z.GetFloat(ZTotal, 240f), z.GetFloat(ZRetreat, 0f));
        }

        // Serwer usuwa kotwice, które nie mają działającego obiektu, gdy mgła wróciła
        // albo dzierżawa wygasła. Skan chodzi w tle (ScanRequest/ScanStep).
        private static readonly List<ZDO> s_sweep = new List<ZDO>();
        private static float s_sweepAt;
        private static float s_sweepReqAt;
        private static bool s_sweepPending;

        private static void ServerSweep()
        {
            // faza 1: zainicjuj skan co 30 s
            if (!s_sweepPending)
            {
                // Same window throttle as the ask timer, here every 30 s.
                if (Time.time < s_sweepAt && Time.time > s_sweepAt - 30f - 5f) return;
                s_sweepAt = Time.time + 30f;
                s_sweepReqAt = Time.time;
                s_sweepPending = true;
                ScanRequest();
                return;
            }
            // faza 2: czekaj na wynik skanu nowszy niż prośba; dosyłaj skan, gdy żaden nie działa
            if (s_scanRunning || s_scanDoneAt < s_sweepReqAt)
            {
                if (!s_scanRunning) ScanRequest();
                return;
            }
            // faza 3: wykonaj wg aktualnego stanu
            s_sweepPending = false;
            try
            {
                if (ZDOMan.instance == null || ZNetScene.instance == null) return;
                s_sweep.Clear();
                // Copies the result, because a new scan may refill s_scanDone while the loop runs.
                s_sweep.AddRange(s_scanDone);
                long now = (long)(NowSec() * 1000d);
                foreach (ZDO z in s_sweep)
                {
                    // Only anchors owned by the server and with no loaded object in the scene are
                    // considered. A loaded zone object runs its own ending.
                    if (!IsAnchorZdo(z) || !z.IsOwner()) continue;
                    if (ZNetScene.instance.FindInstance(z) != null) continue;
                    UpiornyGonRules.Phase ph = PhaseOf(z, now);
                    // Drops an anchor whose phase is over or whose lease has ended, depending on
                    // the rule.
                    if (UpiornyGonRules.ServerShouldDrop(ph, z.GetLong("mr_odyn_end", 0L), now))
                    {
                        ZDOMan.instance.DestroyZDO(z);
                        ServerDrops++;
                        try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.564: Upiorny Gon – serwer usuwa kotwicę bez obiektu (" + (ph == UpiornyGonRules.Phase.Over ? "po powrocie mgły" : "dzierżawa wygasła") + ")"); } catch (Exception e) { MagiaLog.Site("UpiornyGon.ServerSweep#log", e); }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.ServerSweep", e); }
        }

        // ---------- log nocy (globalne klucze świata; pisze wyłącznie serwer) ----------
        internal static UpiornyGonRules.Nights LoadNights()
        {
            // Reads the value part of the mr_gon global key; DecodeNights also gets null when the
            // key is missing.
            string v = null;
            try { if (ZoneSystem.instance != null) ZoneSystem.instance.GetGlobalKey("mr_gon", out v); }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.LoadNights", e); }
            return UpiornyGonRules.DecodeNights(v);
        }

        private static void SaveNights(UpiornyGonRules.Nights s)
        {
            // The key and its value are stored as one string, "mr_gon" plus the encoded log.
            try { if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey("mr_gon " + UpiornyGonRules.EncodeNights(s)); }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.SaveNights", e); }
        }

        // Admin kończy Gon przedwcześnie – każda kotwica bez wycofania dostaje Retreat
        // (u serwera bezpośrednio, u innego właściciela przez RPC), potem cooldown.
        private static readonly Dictionary<ZDOID, long> s_pendingCancels = new Dictionary<ZDOID, long>();

        /// <summary>
        /// Runs the cancel locally on the server, or sends it to the server. The client only learns
        /// the result from LastReply via the reply RPC.
        /// </summary>
        internal static bool Cancel()
        {
            try
            {
                EnsureRpc();
                if (ZRoutedRpc.instance == null || ZNet.instance == null) { LastReply = "Brak świata."; return false; }
                if (ZNet.instance.IsServer()) OnCancel(ZDOMan.GetSessionID());
                else
                {
                    ZNetPeer sp = ZNet.instance.GetServerPeer();
                    if (sp == null) return false;
                    ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, RpcCancel);
                    LastReply = "Odwołanie wysłane…";
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.Cancel", e); return false; }
        }

        private static void OnCancel(long sender)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                double now = NowSec();
                double lastCancel;
                s_cancelLast.TryGetValue(sender, out lastCancel);
                // Cancels are limited to one every 3 s per sender, and a refused cancel always
                // gets a reply.
                if (!UpiornyGonRules.RateOk(lastCancel, now, 3f))
                { Reject(sender, true, "Odwołaj za często", "Za często – poczekaj chwilę."); return; }
                s_cancelLast[sender] = now;
                if (!SenderAdmin(sender)) { Reject(sender, true, "Odwołaj bez praw administratora", "Tylko administrator."); return; }
                int n = 0;
                // Iterates over a snapshot of the loaded zones, so changes to All during AskCancel
                // do not break the loop.
                foreach (UpiornyGonZone z in UpiornyGonZone.All.ToArray())
                    if (z != null && z.AskCancel()) n++;
                foreach (ZDO z in Anchors(NowSec()))
                {
                    try
                    {
                        // Depending on ownership, the server writes the retreat time itself or
                        // asks the current owner.
                        if (UpiornyGonRules.CancelWayFor(z.HasOwner(), z.IsOwner()) == UpiornyGonRules.CancelWay.Local)
                        {
                            // An anchor with no owner is claimed first, so this server's write is
                            // the one that counts.
                            if (!z.HasOwner()) z.SetOwner(ZDOMan.GetSessionID());
                            z.Set(ZRetreat, UpiornyGonRules.CancelAt(z.GetLong(ZStart, 0L), (long)(NowSec() * 1000d)));
                            ServerCancels++;
                            MagiaRunicznaPlugin.Log?.LogInfo("0.40.564: Upiorny Gon – Odwołaj: kotwica u serwera, powrót mgły zapisany bezpośrednio");
                        }
                        else
                        {
                            // Routed to the anchor's ZDO so its owner writes the retreat. The time
                            // is stored so ServerPendingCancels can take over if no retreat shows
                            // up.
                            ZRoutedRpc.instance.InvokeRoutedRPC(0L, z.m_uid, RpcZoneCancel);
                            // brak echa od właściciela → ServerPendingCancels przejmuje kotwicę
                            s_pendingCancels[z.m_uid] = (long)(NowSec() * 1000d);
                            MagiaRunicznaPlugin.Log?.LogInfo("0.40.564: Upiorny Gon – Odwołaj: prośba do właściciela kotwicy " + z.GetOwner());
                        }
                        // n counts loaded zones and anchors, so one event may be counted twice.
                        // Only n > 0 matters.
                        n++;
                    }
                    catch (Exception e) { MagiaLog.Site("UpiornyGon.OnCancel#zdo", e); }
                }
                // After a cancel the server stays busy for 50 s, giving the fog time to retreat
                // before a new event can start.
                if (n > 0) { s_serverBusyUntil = NowSec() + 45d + 5d; Cancelled++; }
                Reply(sender, true, n > 0 ? "Upiorny Gon odwołany – mgła wraca w morze." : "Teraz nic nie trwa.");
                try { if (n > 0) MagiaRunicznaPlugin.Log?.LogInfo("0.40.556: Upiorny Gon odwołany przez administratora"); } catch (Exception e) { MagiaLog.Site("UpiornyGon.OnCancel#log", e); }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.OnCancel", e); }
        }

        // Odwołania wysłane do właściciela kotwicy: echo (Retreat zapisany) kończy wpis;
        // brak echa w czasie → serwer przejmuje kotwicę i sam zapisuje powrót mgły.
        private static void ServerPendingCancels()
        {
            // Nothing to do in the common case with no open cancels.
            if (s_pendingCancels.Count == 0 || ZDOMan.instance == null) return;
            try
            {
                long now = (long)(NowSec() * 1000d);
                foreach (ZDOID id in new List<ZDOID>(s_pendingCancels.Keys))
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    // A vanished anchor is forgotten; its lease still bounds it.
                    if (z == null || !z.IsValid()) { s_pendingCancels.Remove(id); continue; }   // zniknęła – dzierżawa pilnuje
                    float retreat = z.GetFloat(ZRetreat, 0f);
                    // A retreat time written by the owner has reached the server, so the entry is
                    // done.
                    if (retreat > 0f) { s_pendingCancels.Remove(id); continue; }                // echo doszło (happy path)
                    // CancelFallback decides from the send time and now whether the owner has had
                    // long enough to answer.
                    if (UpiornyGonRules.CancelFallback(s_pendingCancels[id], now, retreat))
                    {
                        s_pendingCancels.Remove(id);
                        long was = z.GetOwner();
                        // The server takes ownership before writing, so its retreat value is what
                        // every peer then reads.
                        z.SetOwner(ZDOMan.GetSessionID());                                      // serwer przejmuje kotwicę
                        z.Set(ZRetreat, UpiornyGonRules.CancelAt(z.GetLong(ZStart, 0L), now));  // i sam zapisuje powrót mgły
                        CancelFallbacks++; ServerCancels++;
                        MagiaRunicznaPlugin.Log?.LogInfo("0.40.564: Upiorny Gon – Odwołaj: właściciel " + was + " nie odpowiedział w " + 4f.ToString("0") + " s, serwer przejął kotwicę i zapisał powrót mgły");
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.ServerPendingCancels", e); }
        }

        // Właściciel ZDO jako tekst: „nikt”, ten komputer, serwer, nazwa gracza albo numer.
        internal static string OwnerText(long owner)
        {
            // Turns an owner id into readable text for the status line. Exceptions give "?".
            try
            {
                // An owner of 0 means no one owns the ZDO.
                if (owner == 0L) return "nikt";
                if (owner == ZDOMan.GetSessionID()) return ZNet.instance != null && ZNet.instance.IsServer() ? "ten komputer (serwer)" : "ty";
                if (ZNet.instance != null)
                {
                    if (!ZNet.instance.IsServer())
                    {
                        ZNetPeer sp = ZNet.instance.GetServerPeer();
                        if (sp != null && sp.m_uid == owner) return "serwer";
                    }
                    // Player names are matched by the UserID of each listed player's character ID;
                    // without a match, the raw number is shown.
                    foreach (ZNet.PlayerInfo pl in ZNet.instance.GetPlayerList())
                        if (pl.m_characterID.UserID == owner) return pl.m_name;
                }
                return "gracz " + owner;
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.OwnerText", e); return "?"; }
        }

        // Najbliższa trwająca kotwica (cache skanu), bez faz None i Over.
        private static ZDO NearestAnchorZdo(Vector3 pos, long nowMs)
        {
            // Picks the closest running anchor by horizontal distance to its shore target. It
            // falls back to the ZDO position when no target is stored.
            ZDO best = null;
            float bd = float.MaxValue;
            try
            {
                if (ZDOMan.instance == null) return null;
                // czyta z cache skanu (świeżość 3 s)
                foreach (ZDO z in ScanCached(3f))
                {
                    if (!IsAnchorZdo(z) || z.GetLong("mr_odyn_end", 0L) <= nowMs) continue;
                    UpiornyGonRules.Phase ph = PhaseOf(z, nowMs);
                    // Not-started and finished anchors are skipped, so the status never shows an
                    // event that is already over.
                    if (ph == UpiornyGonRules.Phase.None || ph == UpiornyGonRules.Phase.Over) continue;
                    float dd = Utils.DistanceXZ(pos, z.GetVec3(ZTarget, z.GetPosition()));
                    if (dd < bd) { bd = dd; best = z; }
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGon.NearestAnchorZdo", e); }
            return best;
        }

        internal static string Status()
        {
            // Without a local player, distances are measured from the world origin.
            Vector3 lp = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // ta sama podstawa czasu co dzierżawa (ZNet.GetTimeSeconds)
            long nowMs = (long)(NowSec() * 1000d);
            // Status tries, in order: an anchor from the scan cache, then a loaded local zone,
            // then the reason the event cannot start now.
            ZDO anchor = NearestAnchorZdo(lp, nowMs);
            if (anchor != null)
            {
                // A boss kind of 0 or below shows an empty boss name.
                int bossKind = anchor.GetInt("mr_gon_boss", 0);
                return UpiornyGonRules.StatusLineTier(PhaseOf(anchor, nowMs),
                    anchor.GetInt("mr_gon_waves", 0),
                    anchor.GetBool("mr_gon_bs", false),
                    anchor.GetBool("mr_gon_bdown", false),
                    bossKind > 0 ? UpiornyGonRules.BossName(bossKind) : "",
                    OwnerText(anchor.GetOwner()),
                    UpiornyGonWalker.Alive(anchor.GetLong(ZStart, 0L)), TierOf(anchor));
            }
            // bez ZDO w cache zostaje lokalny obiekt zdarzenia
            UpiornyGonZone z = UpiornyGonZone.Nearest(lp);
            if (z != null)
            {
                // Walkers are counted by the zone's start time, which links them to this event.
                int wd = UpiornyGonWalker.Alive(z.StartMs);
                return "Upiorny Gon trwa – " + z.PhaseName() + (wd > 0 ? ", upiorów w pobliżu: " + wd : "")
                    + (z.BossAlive ? ", boss: " + UpiornyGonRules.BossName(z.BossKind) : "") + ".";
            }
            if (!On) return "Zdarzenie wyłączone.";
            // Status only reads the night log and never rolls or records, so asking for status
            // does not use up a night.
            string why = Player.m_localPlayer != null ? LocalReason(Player.m_localPlayer) : "brak postaci";
            // gdy z bramką jest ok, dołącz stan nocy (bez losowania – status nie zjada nocy)
            if (why == null && EnvMan.instance != null) why = UpiornyGonRules.NightText(LoadNights(),
                UpiornyGonRules.NightId(EnvMan.instance.GetDay(), EnvMan.instance.GetDayFraction()));
            // The current world tier is always added, whether the event can start or not.
            string tier = " Poziom Gonu " + TierNow + " (" + UpiornyGonRules.TierName(TierNow) + ").";
            return (why == null ? "Warunki spełnione – Gon może nadejść tej nocy." : "Teraz nie: " + why + ".") + tier;
        }

        /// <summary>
        /// Latest text for the console user, written by Ask, Cancel, Reply and the reply RPC
        /// handler.
        /// </summary>
        internal static string LastReply = "";
        /// <summary>
        /// Reused buffer for Anchors, cleared on every call.
        /// </summary>
        private static readonly List<ZDO> s_anchors = new List<ZDO>();
        /// <summary>
        /// Last request and cancel time per sender id in network seconds, read by RateOk.
        /// </summary>
        private static readonly Dictionary<long, double> s_askLast = new Dictionary<long, double>();
        private static readonly Dictionary<long, double> s_cancelLast = new Dictionary<long, double>();
    }
}
