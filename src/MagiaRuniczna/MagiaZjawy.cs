/*
 * Runs two rare, harmless sightings over the network. On the client, Tick checks whether the local
 * player stands where a sighting could appear. Ask then picks a spot with MagiaZjawyRules and
 * packs it into an RpcAsk request. On the server, OnAsk checks the spot again, applies per-sender
 * and per-world gaps and one chance roll per game day, and then instantiates a prefab whose ZDO
 * holds the start time, path points, a random seed and an end time. ServerSweep visits those
 * anchors every 10 s and destroys them once the end time passes or an admin cancellation has gone
 * unanswered for 6 s. StartFromWell968 is a second server path that skips gaps and rolls but keeps
 * spots out of bases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    // 0.40.578: ZJAWISKA. Dwa rzadkie, tajemnicze widoki - nic poza
    // patrzeniem, nigdy atak.
    //
    // ULV: w gorach, z dala od budowli, 80-150 m od gracza stoi wielki
    // wilkolak i patrzy; gdy gracz podejdzie, ucieka i znika.
    //
    // OLBRZYM NA MORZU: tylko w czasie burzy, daleko od brzegu, brodzi
    // 200-240 m od gracza; gdy ktos sie zblizy, znika we mgle.
    //
    // MP: klient wysyla prosbe ZjawaProsba do serwera; serwer sprawdza
    // miejsce, przerwy i losowanie na dobe, tworzy zakotwiczenie (ZDO).
    internal static class MagiaZjawy
    {
        // Ustawienia (sekcja synchronizowana z serwera).
        internal static ConfigEntry<bool> UlvOnCfg;
        /// <summary>
        /// Like UlvOnCfg, read through the GiantOn property, which treats an unbound entry as
        /// enabled.
        /// </summary>
        internal static ConfigEntry<bool> GiantOnCfg;
        /// <summary>
        /// A daily chance in percent, limited by its range to 0–20. It is read through UlvChance,
        /// which falls back to 3 when the entry is not bound.
        /// </summary>
        internal static ConfigEntry<float> UlvChanceCfg;   // % na dobe
        internal static ConfigEntry<float> GiantChanceCfg;
        /// <summary>
        /// A per-player setting with no IsAdminOnly attribute. Volume clamps it to 0–1 and falls
        /// back to 0.6 when it is unbound.
        /// </summary>
        internal static ConfigEntry<float> VolumeCfg;      // 0.40.580: glosnosc dzwiekow

        // Glosnosc zjaw u tego gracza.
        internal static float Volume { get { return VolumeCfg == null ? 0.6f : Mathf.Clamp01(VolumeCfg.Value); } }

        /// <summary>
        /// Names of the routed RPCs. RpcAsk, RpcReply and RpcCancel are registered in EnsureRpc.
        /// RpcEnd is sent per anchor ZDO in OnCancel. RpcTrigger is not used in this class.
        /// </summary>
        internal const string RpcAsk = "MR_Zjawa_Prosba";
        /// <summary>
        /// Carries a plain string back to the asker. Reply sends it only for forced requests, so
        /// ordinary automatic requests get no answer.
        /// </summary>
        internal const string RpcReply = "MR_Zjawa_Odp";
        internal const string RpcCancel = "MR_Zjawa_Odwolaj";
        internal const string RpcEnd = "MR_ZjawaKoniec";
        internal const string RpcTrigger = "MR_ZjawaUciekaj";

        // 0.40.580: czas ostatniego zjawiska w kluczach globalnych swiata.
        internal const string KeyUlvLast = "mr_zjawa_ulv";
        /// <summary>
        /// The value is stored by SaveLast as a world global key of the form "name seconds" and
        /// parsed back by LoadLast.
        /// </summary>
        internal const string KeyGiantLast = "mr_zjawa_olb";

        /// <summary>
        /// Both are set once in OnVanilla. PrefabsReady is false until both exist, which keeps Tick
        /// from asking.
        /// </summary>
        static GameObject s_ulvPrefab, s_giantPrefab;
        /// <summary>
        /// The ZRoutedRpc instance whose handlers are already registered. A new instance, for
        /// example after joining another world, triggers registration again.
        /// </summary>
        static ZRoutedRpc s_reg;
        /// <summary>
        /// Client timer for the next automatic request, in Time.time seconds, moved 60 s ahead each
        /// time Tick gets past its guard.
        /// </summary>
        static float s_askAt;
        /// <summary>
        /// Server time, in Time.time seconds, at which the next sweep pass may start.
        /// </summary>
        static float s_sweepAt;

        // Statystyki (panel wsparcia).
        internal static int UlvSpawned, GiantSpawned, Rejected, ServerDrops, Cancels, ClientLogs, Shakes, UlvHints, DayRolls, Sounds, SoundMissing;

        // Ostatnia odpowiedz serwera - klient ja pokazuje na zywo w Ustawieniach.
        internal static string LastReply = "";
        /// <summary>
        /// Reused by BuiltNear for every query, so it must only be used from the main thread and is
        /// cleared before each fill.
        /// </summary>
        static readonly List<Piece> s_pieces = new List<Piece>();

        // 0.40.581: przerwy miedzy prosbami i zjawiskami, osobno na gracza.
        static readonly Dictionary<long, double> s_askLast = new Dictionary<long, double>();
        /// <summary>
        /// Server-side time, in NowSec seconds, of each sender's last successful non-forced Ulv
        /// roll. It drives the 45 min per-player gap.
        /// </summary>
        static readonly Dictionary<long, double> s_ulvPlayer = new Dictionary<long, double>();
        /// <summary>
        /// Same as s_ulvPlayer, for the Giant, with a 90 min gap.
        /// </summary>
        static readonly Dictionary<long, double> s_giantPlayer = new Dictionary<long, double>();
        /// <summary>
        /// Layer mask for Clear. It is built on first use, so zero means "not built yet".
        /// </summary>
        static int s_losMask;
        // 0.40.583: bufor na kolizje pni drzew (bez alokacji)
        static readonly Collider[] s_trunkCols = new Collider[32];
        /// <summary>
        /// Reused by Anchors as the target list for the iterative ZDO search, and cleared at the
        /// start of each call.
        /// </summary>
        static readonly System.Collections.Generic.List<ZDO> s_buf = new System.Collections.Generic.List<ZDO>();
        /// <summary>
        /// Spreads the server sweep's ZDO search over several frames. Running is true while a
        /// search is in progress, and Result holds the matches once Step returns true.
        /// </summary>
        static readonly MagiaZdoSlice s_sweepSlice = new MagiaZdoSlice();
        /// <summary>
        /// Counts forced-free Giant requests dropped because the client's weather did not count as
        /// a storm. Every tenth one, starting with the first, is logged.
        /// </summary>
        internal static int StormRejected;                       // prosby o Olbrzyma bez burzy u klienta
        /// <summary>
        /// Anchor ZDOs that were sent RpcEnd, mapped to the time in ms when it was sent. SweepFound
        /// destroys any that still exist 6000 ms later.
        /// </summary>
        static readonly Dictionary<ZDOID, long> s_pending = new Dictionary<ZDOID, long>();
        /// <summary>
        /// False while the sweep slice is walking Ulv anchors and true once it has moved on to
        /// Giant anchors.
        /// </summary>
        static bool s_sweepGiant;
        /// <summary>
        /// Status is cached: s_status is rebuilt at most once per s_statusAt step of 1 s of
        /// unscaled time.
        /// </summary>
        static float s_statusAt;
        static string s_status = "";

        /// <summary>
        /// Unbound settings count as enabled, and the chance getters below fall back to 3%.
        /// </summary>
        internal static bool UlvOn { get { return UlvOnCfg == null || UlvOnCfg.Value; } }
        internal static bool GiantOn { get { return GiantOnCfg == null || GiantOnCfg.Value; } }
        internal static float UlvChance { get { return UlvChanceCfg == null ? 3f : UlvChanceCfg.Value; } }
        internal static float GiantChance { get { return GiantChanceCfg == null ? 3f : GiantChanceCfg.Value; } }
        /// <summary>
        /// Both prefabs exist only after OnVanilla has run successfully.
        /// </summary>
        internal static bool PrefabsReady { get { return s_ulvPrefab != null && s_giantPrefab != null; } }

        /// <summary>
        /// Binds the five settings. Four are admin-only in a section synced from the server; volume
        /// is per player. It must run before the property getters return configured values.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            string s = "15 - Świat (synchronizowane z serwera)";
            UlvOnCfg = cfg.Bind(s, "ZjawaUlvV1", true, new ConfigDescription("0.40.578: zjawisko „Ulv” – rzadko, głównie o zmierzchu i nocą, w wysokich górach (także między drzewami) 80–150 m od gracza stoi wielki wilkołak (3–4 m) i tylko patrzy. Gdy podejdziesz bliżej niż 45 m, wycelujesz w niego z bliska albo ruszysz ku niemu, ucieka długimi skokami ku szczytowi i znika. Nie atakuje, nie da się go zranić, bez łupu i pinezki. Fałsz = bez zjawiska.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            UlvChanceCfg = cfg.Bind(s, "ZjawaUlvSzansaNaDzienV1", 3f, new ConfigDescription("0.40.580: szansa (%) na Ulva – JEDNO losowanie na dobę gry na świat, przy pierwszej prośbie tego dnia, gdy warunki są spełnione (gracz w górach z wysokim szczytem w pobliżu, z dala od budowli, przerwy minęły). Domyślnie 3%. Przycisk „Przywołaj Ulva” administratora pomija losowanie. (Dawny klucz ZjawaUlvSzansaV1 – losowanie co minutę – nie jest już używany.)", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            VolumeCfg = cfg.Bind(s, "ZjawyGlosnoscV1", 0.6f, new ConfigDescription("0.40.580: głośność dźwięków zjaw u tego gracza (zew Olbrzyma, warczenie Ulva – dźwięki z gry); 0 = bez dźwięku.", new AcceptableValueRange<float>(0f, 1f)));
            GiantOnCfg = cfg.Bind(s, "ZjawaOlbrzymV1", true, new ConfigDescription("0.40.578: zjawisko „Olbrzym na morzu” – bardzo rzadko, tylko w czasie burzy, daleko od brzegu: ogromna, w połowie zanurzona sylwetka powoli brodzi przez morze 200–240 m od gracza. Gdy ktoś zbliży się na 130 m, szara mgła ją połyka i znika. Obojętny na graczy i statki. Fałsz = bez zjawiska.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GiantChanceCfg = cfg.Bind(s, "ZjawaOlbrzymSzansaNaDzienV1", 3f, new ConfigDescription("0.40.580: szansa (%) na Olbrzyma – JEDNO losowanie na dobę gry na świat, przy pierwszej prośbie tego dnia, gdy warunki są spełnione (burza, statek albo woda, bez lądu w 350 m, przerwy minęły). Domyślnie 3%. Przycisk „Przywołaj Olbrzyma” administratora pomija losowanie. (Dawny klucz ZjawaOlbrzymSzansaV1 – co minutę – nie jest już używany.)", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Subscribes once to Jotunn's vanilla-prefab event; OnVanilla unsubscribes itself on first
        /// call.
        /// </summary>
        internal static void Register()
        {
            try { PrefabManager.OnVanillaPrefabsAvailable += OnVanilla; }
            catch (Exception e) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogWarning("Zjawiska: rejestracja " + e.Message); }
        }

        /// <summary>
        /// Builds both prefabs, attaches the behaviour components that play each sighting, and
        /// registers them with PrefabManager. Any exception is only logged, which leaves
        /// PrefabsReady false.
        /// </summary>
        static void OnVanilla()
        {
            // Unsubscribing first means a later firing of the event will not build the prefabs a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                s_ulvPrefab = Make("MR_ZjawaUlv"); s_ulvPrefab.AddComponent<MagiaZjawaUlv>();
                s_giantPrefab = Make("MR_ZjawaOlbrzym"); s_giantPrefab.AddComponent<MagiaZjawaOlbrzym>();
                PrefabManager.Instance.AddPrefab(s_ulvPrefab);
                PrefabManager.Instance.AddPrefab(s_giantPrefab);
            }
            catch (Exception e) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogError("Zjawiska: " + e); }
        }

        static GameObject Make(string name)
        {
            // Builds an empty network prefab with the given name. The prefab name is what Anchors
            // and ServerSweep later search ZDOs by.
            GameObject go = CirclePrefab.Empty(name, false, false, false);
            ZNetView nv = go.GetComponent<ZNetView>();
            // m_distant keeps the object synced at long range. This matters because sightings sit
            // 80–240 m away from the player.
            if (nv != null) nv.m_distant = true; // widac je z daleka
            return go;
        }

        /// <summary>
        /// Registers the server-side ask and cancel handlers and the client-side reply handler on
        /// the current ZRoutedRpc, once per instance. Callers run it before every send.
        /// </summary>
        static void EnsureRpc()
        {
            // Skips the work when there is no network yet, or when this instance is already
            // registered.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
                ZRoutedRpc.instance.Register(RpcCancel, OnCancel);
                // Odpowiedz serwera tylko od serwera - reszta ignorowana.
                ZRoutedRpc.instance.Register<string>(RpcReply, (sender, txt) =>
                {
                    ZNetPeer host = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    // On a host, GetServerPeer gives null, so any sender is accepted. On a client,
                    // only the server's uid may set LastReply, and the reply is also shown on
                    // screen through ClientLog.
                    if (host == null || sender == host.m_uid) { LastReply = txt ?? ""; ClientLog("odpowiedź serwera: " + LastReply, true); }
                });
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.EnsureRpc", e); }
            // Stored even when registration threw, so a failed registration is not retried on the
            // same instance.
            s_reg = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Network time in seconds, shared by server and clients. It returns 0 when there is no
        /// ZNet or the call fails.
        /// </summary>
        internal static double NowSec()
        {
            try { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.NowSec", e); return 0d; }
        }

        /// <summary>
        /// Sea level from ZoneSystem, or 30 when there is no ZoneSystem.
        /// </summary>
        internal static float Water { get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; } }

        /// <summary>
        /// Ground height at x, z. It prefers the loaded ground from ZoneSystem, falls back to the
        /// world generator's height, and returns NaN when neither is available or the call fails.
        /// </summary>
        internal static float Height(float x, float z)
        {
            try
            {
                Vector3 p = new Vector3(x, 0f, z);
                float h;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out h)) return h;
                return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : float.NaN;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Height", e); return float.NaN; }
        }

        /// <summary>
        /// True when the world generator reports the Mountain biome at x, z. It is false when there
        /// is no generator or the call fails.
        /// </summary>
        internal static bool Mountain(float x, float z)
        {
            try { return WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(x, z, 0.02f) == Heightmap.Biome.Mountain; }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Mountain", e); return false; }
        }

        /// <summary>
        /// Treats a spot as built-up when it is inside a PlayerBase effect area within 40 m, or
        /// when any piece within 40 m has a non-zero creator.
        /// </summary>
        internal static bool BuiltNear(float x, float z)
        {
            try
            {
                Vector3 p = new Vector3(x, Height(x, z), z);
                if (EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 40f) != null) return true;
                s_pieces.Clear();
                Piece.GetAllPiecesInRadius(p, 40f, s_pieces);
                // A creator of 0 marks a piece not placed by a player, so such pieces do not count
                // as buildings.
                foreach (Piece pc in s_pieces) if (pc != null && pc.GetCreator() != 0L) return true; // gracz postawil
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.BuiltNear", e); return true; } // blad - traktuj jak zabudowane
        }

        /// <summary>
        /// False when there is no EnvMan, so sightings that need night never trigger in menus.
        /// </summary>
        internal static bool Night()
        {
            try { return EnvMan.instance != null && EnvMan.IsNight(); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Night", e); return false; }
        }

        internal static bool Dusk()
        {
            // Passes the current day fraction to MagiaZjawyRules.Dusk, which decides whether it is
            // dusk.
            try { return EnvMan.instance != null && MagiaZjawyRules.Dusk(EnvMan.instance.GetDayFraction()); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Dusk", e); return false; }
        }

        internal static bool Storm()
        {
            try
            {
                // Without EnvMan there is never a storm, so Giant requests are never sent.
                if (EnvMan.instance == null) return false;
                EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
                // Wind intensity and the environment's name go to MagiaZjawyRules.Storm. A missing
                // environment is passed as an empty name.
                return MagiaZjawyRules.Storm(EnvMan.instance.GetWindIntensity(), env != null ? env.m_name : "");
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Storm", e); return false; }
        }

        /// <summary>
        /// Counts on a ship, swimming, or standing in water as being at sea.
        /// </summary>
        internal static bool AtSea(Player p)
        {
            // Na statku, plynie albo stoi w wodzie.
            return p != null && (UpiornyGon.OnShip(p) || p.IsSwimming() || p.InWater());
        }

        /// <summary>
        /// Returns null when a Ulv request may be sent, otherwise a short Polish reason that Status
        /// shows. The checks run in order, so only the first failing reason is reported.
        /// </summary>
        internal static string UlvReason(Player p)
        {
            // The switch is checked first, so a disabled sighting always reports "wyłączony" even
            // with no player.
            if (!UlvOn) return "wyłączony";
            if (p == null) return "brak postaci";
            Vector3 r = p.transform.position;
            if (!Mountain(r.x, r.z)) return "nie w górach";
            if (BuiltNear(r.x, r.z)) return "przy budowlach";
            // Counts only Ulv components loaded near this client; an anchor far away does not
            // block here.
            if (MagiaZjawaUlv.All.Count > 0) return "już jest";
            return null;
        }

        /// <summary>
        /// Same contract as UlvReason. The cheap checks on the player come before the shore test,
        /// which samples terrain heights through Height.
        /// </summary>
        internal static string GiantReason(Player p)
        {
            if (!GiantOn) return "wyłączony";
            if (p == null) return "brak postaci";
            if (!AtSea(p)) return "nie na morzu";
            if (!Storm()) return "bez burzy";
            Vector3 r = p.transform.position;
            // The shore test receives Height as a delegate and samples the terrain around the
            // player's position.
            if (!MagiaZjawyRules.FarFromShore(r.x, r.z, Water, Height)) return "za blisko lądu";
            if (MagiaZjawaOlbrzym.All.Count > 0) return "już jest";
            return null;
        }

        // Klient: prosi serwer, gdy naprawde jest taki czas, i pilnuje znikajacych kotwic.
        internal static void Tick()
        {
            // Registration runs on every tick, so handlers appear as soon as a ZRoutedRpc exists.
            EnsureRpc();
            // Only the server runs the sweep; a host does both this and the client part below.
            if (ZNet.instance != null && ZNet.instance.IsServer()) ServerSweep();
            // Other sighting systems tick here. Each is wrapped in its own try so a failure in one
            // does not stop the rest.
            try { MagiaNiedzwiedz.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Tick#Niedzwiedz", e); }
            try { MagiaUlvBoss4156.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Tick#UlvBoss", e); }
            Player p = Player.m_localPlayer;
            // No request is sent before the prefabs are registered, since the server could not
            // spawn without them.
            if (p == null || !PrefabsReady) return;
            // Waits while the next ask time is up to 65 s in the future. If s_askAt is further
            // ahead than that, for example 200 s, the check passes and the timer is reset below.
            if (Time.time < s_askAt && Time.time > s_askAt - 60f - 5f) return;
            // The timer advances whether or not a request is sent, so a player who meets the
            // conditions is asked about at most once a minute.
            s_askAt = Time.time + 60f;
            // Pierwszy wykonalny cel: Olbrzym (rzadszy) albo Ulv.
            if (GiantReason(p) == null) Ask(p, true, false);
            else if (UlvReason(p) == null) Ask(p, false, false);
        }

        // Klient: wysyla prosbe na serwer.
        internal static bool Ask(Player p, bool giant, bool force)
        {
            try
            {
                EnsureRpc();
                if (p == null || ZRoutedRpc.instance == null || WorldGenerator.instance == null)
                { LastReply = MagiaLang.Tr("Brak świata."); return false; }
                Vector3 me = p.transform.position;
                // A random start angle in radians from 0 to about 2π, used by GiantPick to spread
                // starting positions around the player.
                double ang = UnityEngine.Random.value * 6.2832;
                ZPackage pkg = new ZPackage();
                // The package layout is int version, bool giant, bool force, Vector3 spot, Vector3
                // second point, string environment, float wind. OnAsk reads it in exactly this
                // order.
                pkg.Write(2);                               // wersja 2: z pogoda; 1 - starszy klient
                pkg.Write(giant);
                pkg.Write(force);
                if (giant)
                {
                    float sx, sz, dx, dz;
                    // GiantPick searches around the player for a path start and a second point.
                    // With force, the admin gets a message explaining that deep water 200–240 m
                    // away is missing.
                    if (!MagiaZjawyRules.GiantPick(me.x, me.z, Water, Height, ang, force, out sx, out sz, out dx, out dz))
                    { if (force) LastReply = MagiaLang.Tr("Brak głębokiej wody 200–240 m wokół – wypłyń dalej w morze."); return false; }
                    // The Giant's start is placed at sea level, and its second point is sent with
                    // y = 0.
                    pkg.Write(new Vector3(sx, Water, sz));
                    pkg.Write(new Vector3(dx, 0f, dz));
                }
                else
                {
                    // 0.40.580: miejsce szukane wzgledem kierunku, w ktorym patrzy gracz.
                    float tx, tz, kx, kz;
                    // Ulv spots are searched in the direction the camera faces, so the sighting
                    // tends to appear in view.
                    Vector3 fwd = Forward(p);
                    // Passes terrain height, the mountain test, the building test and the
                    // tree-trunk test into UlvPick580, which returns the standing spot (tx, tz)
                    // and a second point (kx, kz).
                    if (!MagiaZjawyRules.UlvPick580(me.x, me.z, Water, Height, Mountain, BuiltNear,
                        (float cx, float cz, float top) => { return ClearTrunk(cx, cz, top); },
                        fwd.x, fwd.z, force, out tx, out tz, out kx, out kz))
                    {
                        if (force) LastReply = MagiaLang.Tr("Brak miejsca 80–150 m wokół (przy górach, z dala od budowli).");
                        // ClientLog shows LastReply, not its own text, so LastReply is set first.
                        // Without force, the message is logged only.
                        ClientLog("Ulv: brak miejsca – " + LastReply, force);
                        return false;
                    }
                    ClientLog("Ulv: proponuję (" + tx.ToString("0") + ", " + tz.ToString("0") + "), " + Vector2.Distance(new Vector2(me.x, me.z), new Vector2(tx, tz)).ToString("0") + " m od gracza" + (force ? " (administrator)" : ""), false);
                    // Both Ulv points are sent with ground height as y.
                    pkg.Write(new Vector3(tx, Height(tx, tz), tz));
                    pkg.Write(new Vector3(kx, Height(kx, kz), kz));
                }
                string envName = ""; float wind = 0f;
                // The client's own weather goes to the server so StormFor can judge the storm from
                // where the player is. A missing environment or EnvMan leaves an empty name and 0
                // wind.
                try { if (EnvMan.instance != null) { EnvSetup env = EnvMan.instance.GetCurrentEnvironment(); envName = env != null ? env.m_name ?? "" : ""; wind = EnvMan.instance.GetWindIntensity(); } }
                catch (Exception e) { MagiaLog.Site("MagiaZjawy.Ask#env", e); }
                pkg.Write(envName);
                pkg.Write(wind);
                // A host calls OnAsk directly. It passes a fresh package built from the bytes so
                // reading starts at the beginning and does not share the write position.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    OnAsk(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
                else
                {
                    ZNetPeer host = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    if (host == null) return false;
                    ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid, RpcAsk, pkg);
                }
                if (force) LastReply = MagiaLang.Tr("Prośba wysłana…");
                ClientLog((giant ? "Olbrzym" : "Ulv") + ": prośba wysłana do serwera" + (force ? " (administrator)" : ""), false);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Ask", e); return false; }
        }

        /// <summary>
        /// Sends a server message only for forced requests and non-empty text. Text for the local
        /// session is translated and shown directly, and anything else is sent by RPC to the asker.
        /// </summary>
        static void Reply(long to, bool force, string text)
        {
            if (!force || string.IsNullOrEmpty(text)) return;
            if (to == ZDOMan.GetSessionID()) { LastReply = MagiaLang.Tr(text); ClientLog("odpowiedź serwera: " + LastReply, true); return; }
            try { ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcReply, text); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Reply", e); }
        }

        /// <summary>
        /// For the host's own session, admin means UpiornyGon.CanEdit or any non-dedicated server.
        /// For a remote peer, ZNet's admin check is applied to the socket's host name. It returns
        /// false on errors or unknown peers.
        /// </summary>
        internal static bool SenderAdmin(long sender)
        {
            try
            {
                if (ZNet.instance == null) return false;
                if (sender == ZDOMan.GetSessionID()) return UpiornyGon.CanEdit || !ZNet.instance.IsDedicated(); // host/singleplayer: siebie znamy
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.SenderAdmin", e); return false; }
        }

        /// <summary>
        /// Gets the sender's position: the local player for the host's own session, otherwise the
        /// position of the peer's character ZDO. It returns false with pos at zero when neither is
        /// available.
        /// </summary>
        internal static bool SenderPos(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            try
            {
                if (sender == ZDOMan.GetSessionID())
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) return false;
                    pos = p.transform.position;
                    return true;
                }
                ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                if (peer == null) return false;
                // Peers without a character, such as those still loading, have no position, and
                // the validators then receive hasMe = false.
                ZDO d = peer.m_characterID != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (d != null) { pos = d.GetPosition(); return true; }
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.SenderPos", e); return false; }
        }

        /// <summary>
        /// Reads a world global key of the form "key value" and parses its number with invariant
        /// culture. It returns 0 when the key is missing or cannot be parsed.
        /// </summary>
        internal static double LoadLast(string key)
        {
            try
            {
                if (ZoneSystem.instance != null)
                {
                    string v;
                    double t;
                    if (ZoneSystem.instance.GetGlobalKey(key, out v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out t)) return t;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.LoadLast", e); }
            return 0d;
        }

        internal static void SaveLast(string key, double now)
        {
            // Stores the number rounded to whole units. For example, now = 1234.56 gives
            // "mr_zjawa_ulv 1235", and LoadLast later reads 1235.
            try { if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(key + " " + now.ToString("0", CultureInfo.InvariantCulture)); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.SaveLast", e); }
        }

        // 0.40.578: dzwiek z prefabu gry (ZSFX) odtworzony w danym miejscu.
        internal static void PlayVanilla(string[] names, Vector3 at, float pitch, float maxDist, float vol)
        {
            try
            {
                // The gain is the caller's volume times the player's setting. For example, 0.5 × 0
                // = 0, so no object is made.
                if (ZNetScene.instance == null || names == null || vol * Volume <= 0.001f) return; // 0.40.580: glosnosc gracza
                foreach (string nm in names)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(nm);
                    ZSFX sfx = prefab != null ? prefab.GetComponentInChildren<ZSFX>(true) : null;
                    if (sfx == null || sfx.m_audioClips == null || sfx.m_audioClips.Length == 0) continue;
                    AudioClip clip = sfx.m_audioClips[UnityEngine.Random.Range(0, sfx.m_audioClips.Length)];
                    if (clip == null) continue;
                    AudioSource donor = prefab.GetComponentInChildren<AudioSource>(true);
                    GameObject g = new GameObject("MR_ZjawaDzwiek"); g.transform.position = at;
                    AudioSource a = g.AddComponent<AudioSource>();
                    a.clip = clip;
                    a.pitch = Mathf.Clamp(pitch, 0.2f, 2f);
                    a.volume = Mathf.Clamp01(vol * Volume); // 0.40.580: glosnosc gracza
                    a.spatialBlend = 1f;
                    a.rolloffMode = AudioRolloffMode.Linear;
                    // For maxDist 300, minDistance is min(40, 30) = 30 m; for 600 it is 40 m, with
                    // linear falloff out to maxDist.
                    a.minDistance = Mathf.Min(40f, maxDist * 0.1f);
                    a.maxDistance = maxDist;
                    a.dopplerLevel = 0f;
                    // The mixer group is copied from the prefab's own AudioSource so the sound
                    // follows the game's SFX volume.
                    if (donor != null) a.outputAudioMixerGroup = donor.outputAudioMixerGroup; // mikser SFX
                    a.Play();
                    Sounds++;
                    // Lifetime follows the clip played at its pitch. For example, a 4 s clip at
                    // pitch 0.5 lasts 8 s, plus 0.5 s margin.
                    UnityEngine.Object.Destroy(g, clip.length / a.pitch + 0.5f);
                    // Only the first usable prefab in the list is played; the later names act as
                    // fallbacks.
                    return;
                }
                SoundMissing++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.PlayVanilla", e); }
        }

        /// <summary>
        /// Logs the text. With show set, it puts LastReply, not text, in the centre of the screen,
        /// so callers set LastReply before calling.
        /// </summary>
        internal static void ClientLog(string text, bool show)
        {
            ClientLogs++;
            try { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("0.40.580: zjawisko – " + text); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.ClientLog", e); }
            if (!show || string.IsNullOrEmpty(text)) return;
            try { Player p = Player.m_localPlayer; if (p != null) p.Message(MessageHud.MessageType.Center, LastReply); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.ClientLog#msg", e); }
        }

        // Linia wzroku (oczy gracza -> punkt) przez teren i konstrukcje.
        internal static bool Clear(Player p, float x, float z, float top)
        {
            try
            {
                // Blocking layers are terrain, static geometry and building pieces. Triggers are
                // ignored below.
                if (s_losMask == 0) s_losMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
                // Returns true when nothing lies between the player's eyes and (x, top, z). It
                // also returns true on errors, so a failure does not block a spot.
                Vector3 eye = p.GetEyePoint();
                Vector3 spot = new Vector3(x, top, z);
                return !Physics.Linecast(eye, spot, s_losMask, QueryTriggerInteraction.Ignore);
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Clear", e); return true; }
        }

        // 0.40.583: czy w miejscu nie stoi pien drzewa (TreeBase).
        internal static bool ClearTrunk(float x, float z, float top)
        {
            try
            {
                // Checks a 1.5 m sphere centred 2.5 m below top. Any collider under a TreeBase
                // there means a trunk stands at the spot.
                int n = Physics.OverlapSphereNonAlloc(new Vector3(x, top - 2.5f, z), 1.5f, s_trunkCols, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = s_trunkCols[i];
                    if (c != null && c.GetComponentInParent<TreeBase>() != null) return false;
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.ClearTrunk", e); return true; }
        }

        // 0.40.580: pozioma strona, w ktora patrzy gracz (kamera).
        static Vector3 Forward(Player p)
        {
            // The camera's forward direction is flattened to the ground plane. It falls back to
            // the player's forward, and then to world forward when looking straight up or down
            // leaves almost no length.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 f = cam != null ? cam.forward : p != null ? p.transform.forward : Vector3.forward;
            f.y = 0f;
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }

        // Serwer: prosba od gracza.
        static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
                int ver = pkg.ReadInt();                    // 1 starszy klient, 2 z pogoda
                // Unknown versions are dropped silently, before anything else is read.
                if (ver != 1 && ver != 2) return;
                bool giant = pkg.ReadBool();
                bool force = pkg.ReadBool();
                Vector3 t = pkg.ReadVector3();
                Vector3 d = pkg.ReadVector3();
                string env = ""; float wind = 0f;
                // Version 1 clients send no weather, so env stays empty and wind stays 0.
                if (ver >= 2) { env = pkg.ReadString(); wind = pkg.ReadSingle(); }
                double now = NowSec();
                double prevSelf;
                s_askLast.TryGetValue(sender, out prevSelf);
                // Minimum gap between requests from one sender: 3 s when forced, 20 s otherwise.
                // The timestamp is saved only once the gap passes, so too-early requests do not
                // push the window later.
                if (!MagiaZjawyRules.GapOk(prevSelf, now, force ? 3.0 : 20.0))
                { Rejected++; Reply(sender, force, "Za często – poczekaj chwilę."); return; }
                s_askLast[sender] = now;
                // The rate limit is applied before the admin check, so a non-admin's forced
                // attempt still uses up the sender's slot.
                if (force && !SenderAdmin(sender)) { Rejected++; Reply(sender, true, "Tylko administrator."); return; }
                // A forced request ignores the enable switches, so an admin can summon a disabled
                // sighting.
                if (!force && !(giant ? GiantOn : UlvOn)) return;
                Vector3 me;
                bool hasMe = SenderPos(sender, out me);
                WorldGenerator wg = WorldGenerator.instance;
                // The server validates with the generator's height rather than loaded ground,
                // because the spot may be outside zones the server has loaded.
                Func<float, float, float> height = wg != null ? new Func<float, float, float>((x, z) => wg.GetHeight(x, z)) : null;
                string err = giant
                    ? MagiaZjawyRules.GiantValidate(hasMe, me.x, me.z, t.x, t.z, d.x, d.z, Water, height, force)
                    : MagiaZjawyRules.UlvValidate(hasMe, me.x, me.z, t.x, t.z, d.x, d.z, Water, height,
                        wg != null ? new Func<float, float, bool>(Mountain) : null, force);
                if (err != null)
                {
                    Rejected++;
                    Reply(sender, force, "Serwer odrzucił miejsce: " + err + ".");
                    // Logs the 1st, 21st, 41st rejection and so on, so the log does not fill up.
                    if (Rejected % 20 == 1 && MagiaRunicznaPlugin.Log != null)
                        MagiaRunicznaPlugin.Log.LogWarning("0.40.578: zjawisko – odrzucone od " + sender + ": " + err);
                    return;
                }
                // Only one living anchor of each kind may exist in the whole world.
                if (AnyAnchor(giant)) { Reply(sender, force, giant ? "Olbrzym już jest na morzu." : "Ulv już się pojawił."); return; }
                if (!force)
                {
                    // 0.40.581: przerwy (sekundy): na swiecie Ulv 20 min, Olbrzym 40 min;
                    // na gracza Ulv 45 min, Olbrzym 90 min.
                    Dictionary<long, double> mine = giant ? s_giantPlayer : s_ulvPlayer;
                    double prevP;
                    mine.TryGetValue(sender, out prevP);
                    // World gap since the last spawn, in seconds: Ulv 20 × 60 = 1200, Giant 40 ×
                    // 60 = 2400. It is read from the global key, so it persists with the world.
                    if (!MagiaZjawyRules.GapOk(LoadLast(giant ? KeyGiantLast : KeyUlvLast), now, giant ? 40.0 * 60.0 : 20.0 * 60.0))
                        return;
                    // Per-player gap: Ulv 2700 s, Giant 5400 s. Failures return without a reply,
                    // because non-forced requests never get one.
                    if (!MagiaZjawyRules.GapOk(prevP, now, giant ? 90.0 * 60.0 : 45.0 * 60.0))
                        return;
                    // For version 2 the client's wind and environment decide the storm. For
                    // version 1 the server's own Storm() result is passed instead.
                    if (giant && !MagiaZjawyRules.StormFor(ver, wind, env, ver < 2 && Storm()))
                    {
                        if (++StormRejected % 10 == 1 && MagiaRunicznaPlugin.Log != null) // 0.40.585: u klienta nie bylo burzy
                            MagiaRunicznaPlugin.Log.LogInfo("0.40.585: Olbrzym – u klienta bez burzy (" + env + ", wiatr " + wind.ToString("0.00") + ")");
                        return;
                    }
                    // 0.40.580: jedno losowanie na dobe gry na swiat; dzien
                    // ostatniego losowania w kluczu globalnym.
                    long day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0L;
                    string dayKey = giant ? "mr_zjawa_olb_d" : "mr_zjawa_ulv_d";
                    // The stored day is the last game day on which a roll took place; it is 0 when
                    // none was ever made.
                    long holdDay = (long)LoadLast(dayKey);
                    if (!MagiaZjawyRules.DayRollDue(holdDay, day)) return;
                    // The day is saved before the roll, so a failed roll still uses up the world's
                    // single roll for that day.
                    SaveLast(dayKey, day);
                    DayRolls++;
                    // The chance is clamped by ClampDayChance and compared with a uniform random
                    // value. For example, 3% passes only for a small share of rolls.
                    if (!MagiaZjawyRules.Roll(MagiaZjawyRules.ClampDayChance(giant ? GiantChance : UlvChance), 1f, UnityEngine.Random.value))
                        return;
                    // The per-player gap starts only after a roll succeeds.
                    mine[sender] = now;
                }
                GameObject prefab = giant ? s_giantPrefab : s_ulvPrefab;
                if (prefab == null || ZNetScene.instance == null) { Reply(sender, force, "Brak prefabu zjawiska."); return; }
                Vector3 spawn = giant ? t : t;
                // The server instantiates the object, so its ZDO reaches every client and all
                // players see the same sighting.
                GameObject go = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.identity); // zjawisko widoczne dla wszystkich - tworzy je serwer
                ZNetView nv = go.GetComponent<ZNetView>();
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                // Without a ZDO the object cannot be synced, so it is destroyed and nothing is
                // counted.
                if (zdo == null) { UnityEngine.Object.Destroy(go); return; }
                // Times are stored in ms. For example, now = 1234.5 s gives 1234500. The end time
                // is now plus EndAfter in seconds, times 1000, which Anchors and the sweep compare
                // against.
                zdo.Set("mr_zj_s", (long)(now * 1000.0));
                zdo.Set("mr_zj_p", t);
                if (giant) zdo.Set("mr_zj_d", d); else zdo.Set("mr_zj_k", d);
                // The random value is at least 1.
                zdo.Set("mr_zj_r", UnityEngine.Random.Range(1, int.MaxValue));
                zdo.Set("magia_born_ms", (long)(now * 1000.0)); zdo.Set("mr_odyn_end", (long)((now + MagiaZjawyRules.EndAfter(giant)) * 1000.0));
                if (!giant) MagiaUlvBoss4156.MarkAtSpawn(zdo);
                // The asking client owns the ZDO.
                zdo.SetOwner(sender);
                // Forced spawns do not move the world gap, so admin summons do not delay natural
                // sightings.
                if (!force) SaveLast(giant ? KeyGiantLast : KeyUlvLast, now);
                if (giant) GiantSpawned++; else UlvSpawned++;
                Reply(sender, force, giant ? "Olbrzym brodzi przez burzę." : "Ulv pojawił się w górach i patrzy.");
                try
                {
                    if (MagiaRunicznaPlugin.Log != null)
                        MagiaRunicznaPlugin.Log.LogInfo("0.40.578: zjawisko " + (giant
                            ? "Olbrzym na morzu – droga od " + t.ToString("0")
                            : "Ulv – grań " + t.ToString("0") + ", szczyt " + d.ToString("0")) + ", właściciel " + sender + (force ? " (administrator)" : ""));
                }
                catch (Exception e) { MagiaLog.Site("MagiaZjawy.OnAsk#log", e); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.OnAsk", e); }
        }

        // 0.40.968: miejsce zjawiska przywolanego ze Studni Odyna - z dala
        // od baz (MagiaStudnia969Bazy.Clear), bez losowania i przerw.
        internal static bool WellPick968(Player p, bool giant, out Vector3 t, out Vector3 d)
        {
            t = d = Vector3.zero;
            try
            {
                if (p == null || WorldGenerator.instance == null) return false;
                Vector3 me = p.transform.position;
                double ang = UnityEngine.Random.value * 6.2832;
                if (giant)
                {
                    // Up to 12 tries, each turning the start angle a further 0.2618 rad (about
                    // 15°), covering roughly 165° in total.
                    for (int attempt = 0; attempt < 12; attempt++)
                    {
                        float sx, sz, dx, dz;
                        if (!MagiaZjawyRules.GiantPick(me.x, me.z, Water, Height, ang + attempt * 0.2618, true, out sx, out sz, out dx, out dz))
                        { return false; }
                        if (!GiantPathClear969(sx, sz, dx, dz, MagiaStudnia969Bazy.Clear)) continue; // 0.40.974: droga Olbrzyma omija bazy
                        t = new Vector3(sx, Water, sz);
                        d = new Vector3(dx, 0f, dz);
                        return true;
                    }
                    return false;
                }
                float tx, tz, kx, kz;
                Vector3 fwd = Forward(p);
                // The building test is widened so spots that are not base-clear also count as
                // built, which makes UlvPick580 steer around bases.
                if (!MagiaZjawyRules.UlvPick580(me.x, me.z, Water, Height, Mountain, (x, z) => BuiltNear(x, z) || !MagiaStudnia969Bazy.Clear(x, z),
                    (float cx, float cz, float top) => { return ClearTrunk(cx, cz, top); },
                    fwd.x, fwd.z, true, out tx, out tz, out kx, out kz))
                {
                    return false;
                }
                // Both returned points are checked again against the base test before they are
                // accepted.
                if (!MagiaStudnia969Bazy.Clear(tx, tz) || !MagiaStudnia969Bazy.Clear(kx, kz)) return false;
                t = new Vector3(tx, Height(tx, tz), tz);
                d = new Vector3(kx, Height(kx, kz), kz);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.WellPick968", e); return false; }
        }

        // 0.40.968: serwer - zjawisko ze Studni, bez losowania i przerw;
        // powod odmowy w why.
        internal static bool StartFromWell968(long sender, bool giant, Vector3 t, Vector3 d, out string why)
        {
            why = null;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { why = "tylko serwer"; return false; }
                Vector3 me;
                bool hasMe = SenderPos(sender, out me);
                WorldGenerator wg = WorldGenerator.instance;
                Func<float, float, float> height = wg != null ? new Func<float, float, float>((x, z) => wg.GetHeight(x, z)) : null;
                string err = giant
                    ? MagiaZjawyRules.GiantValidate(hasMe, me.x, me.z, t.x, t.z, d.x, d.z, Water, height, true)
                    : MagiaZjawyRules.UlvValidate(hasMe, me.x, me.z, t.x, t.z, d.x, d.z, Water, height,
                        wg != null ? new Func<float, float, bool>(Mountain) : null, true);
                if (err != null) { why = "serwer odrzucił miejsce: " + err; return false; }
                // Base discs are gathered within 400 m of the start for the Giant and 250 m for
                // the Ulv.
                var discs = MagiaStudnia969Bazy.ServerDiscs(t, giant ? 400f : 250f);
                // For the Giant, every sampled point on its path must lie outside the discs. For
                // the Ulv, only its two points are tested.
                bool inSet = giant ? !GiantPathClear969(t.x, t.z, d.x, d.z, (x, z) => !MagiaStudnia969Rules.Blocked(x, z, discs)) // 0.40.974: liczy sie cala droga, nie tylko start
                    : MagiaStudnia969Rules.Blocked(t.x, t.z, discs) || MagiaStudnia969Rules.Blocked(d.x, d.z, discs);
                if (inSet) { why = giant ? "droga Olbrzyma przez bazę" : "Ulv w bazie"; return false; }
                if (AnyAnchor(giant)) { why = giant ? "Olbrzym już jest na morzu" : "Ulv już się pojawił"; return false; }
                GameObject prefab = giant ? s_giantPrefab : s_ulvPrefab;
                if (prefab == null || ZNetScene.instance == null) { why = "brak prefabu zjawiska"; return false; }
                double now = NowSec();
                GameObject go = UnityEngine.Object.Instantiate(prefab, t, Quaternion.identity);
                ZNetView nv = go.GetComponent<ZNetView>();
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo == null) { UnityEngine.Object.Destroy(go); why = "brak ZDO"; return false; }
                // The ZDO keys and their values match OnAsk, so the same components play both
                // kinds of spawn.
                zdo.Set("mr_zj_s", (long)(now * 1000.0));
                zdo.Set("mr_zj_p", t);
                if (giant) zdo.Set("mr_zj_d", d); else zdo.Set("mr_zj_k", d);
                zdo.Set("mr_zj_r", UnityEngine.Random.Range(1, int.MaxValue));
                zdo.Set("magia_born_ms", (long)(now * 1000.0)); zdo.Set("mr_odyn_end", (long)((now + MagiaZjawyRules.EndAfter(giant)) * 1000.0));
                if (!giant) MagiaUlvBoss4156.MarkAtSpawn(zdo);
                zdo.SetOwner(sender);
                if (giant) GiantSpawned++; else UlvSpawned++;
                if (MagiaRunicznaPlugin.Log != null)
                    MagiaRunicznaPlugin.Log.LogInfo("0.40.968: zjawisko ze Studni Odyna – " + (giant
                        ? "Olbrzym na morzu, droga od " + t.ToString("0")
                        : "Ulv, grań " + t.ToString("0")) + ", właściciel " + sender);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.StartFromWell968", e); why = e.Message; return false; }
        }

        // Czy cala droga Olbrzyma (17 punktow) jest wolna.
        internal static bool GiantPathClear969(float ox, float oz, float dx, float dz, Func<float, float, bool> clear)
        {
            float ex, ez;
            MagiaZjawyRules.GiantAt(ox, oz, dx, dz, MagiaZjawyRules.GiantDuration, out ex, out ez);
            for (int i = 0; i <= 16; i++)
            {
                float f = i / 16f;
                if (!clear(ox + (ex - ox) * f, oz + (ez - oz) * f)) return false;
            }
            return true;
        }
        /// <summary>
        /// Returns live anchors of one kind: valid ZDOs whose end time in ms is still in the
        /// future. Expired anchors that the sweep has not yet removed are left out.
        /// </summary>
        internal static List<ZDO> Anchors(bool giant)
        {
            List<ZDO> all = new List<ZDO>();
            try
            {
                if (ZDOMan.instance == null) return all;
                s_buf.Clear(); int cur = 0; int _p = 0;
                // Repeats the iterative search until it reports completion, capped at 100000
                // passes so it always ends.
                while (_p++ < 100000)
                {
                    if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(giant ? "MR_ZjawaOlbrzym" : "MR_ZjawaUlv", s_buf, ref cur)) break;
                }
                long now = (long)(NowSec() * 1000.0);
                foreach (ZDO d in s_buf) if (d != null && d.IsValid() && d.GetLong("mr_odyn_end", 0L) > now) all.Add(d);
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Anchors", e); }
            return all;
        }

        /// <summary>
        /// Walks every anchor ZDO of that prefab on each call, so it is not cheap. Status limits
        /// how often it runs by caching its result.
        /// </summary>
        internal static bool AnyAnchor(bool giant)
        {
            return Anchors(giant).Count > 0;
        }

        // Serwer: co 10 s, w porcjach, usuwa wygasle i odwolane zjawiska.
        static void ServerSweep()
        {
            try
            {
                if (s_sweepSlice.Running)
                {
                    // Step returns false while the search is still in progress; sweeping waits
                    // until it finishes.
                    if (!s_sweepSlice.Step()) return;
                    SweepFound(s_sweepSlice.Result, (long)(NowSec() * 1000.0));
                    // After the Ulv pass, the same slice is restarted for the Giant. After the
                    // Giant pass, Running ends and the 10 s wait begins.
                    if (!s_sweepGiant) { s_sweepGiant = true; s_sweepSlice.Start("MR_ZjawaOlbrzym"); }
                    return;
                }
                if (Time.time < s_sweepAt) return;
                s_sweepAt = Time.time + 10f;
                if (ZDOMan.instance == null) return;
                s_sweepGiant = false;
                s_sweepSlice.Start("MR_ZjawaUlv");
            }
            catch (Exception e) { s_sweepSlice.Cancel(); MagiaLog.Site("MagiaZjawy.ServerSweep", e); }
        }
        /// <summary>
        /// Destroys anchors whose end time has passed, and anchors that were sent RpcEnd more than
        /// 6000 ms ago and still exist. It iterates over a copy of the slice's result.
        /// </summary>
        static void SweepFound(List<ZDO> found, long now)
        {
            try
            {
                foreach (ZDO d in found.ToArray())
                {
                    if (d == null || !d.IsValid()) continue;
                    long end = d.GetLong("mr_odyn_end", 0L);
                    long sentAt; bool missed = s_pending.TryGetValue(d.m_uid, out sentAt) && now - sentAt > 6000L;
                    if (end <= now || missed)
                    {
                        s_pending.Remove(d.m_uid);
                        MagiaGlyphLimits.Destroy(d);
                        ServerDrops++;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.ServerSweep", e); }
        }

        // Klient: odwolanie - prosi serwer, ktory konczy wszystkie zjawiska.
        internal static bool Cancel()
        {
            try
            {
                EnsureRpc();
                if (ZRoutedRpc.instance == null || ZNet.instance == null) { LastReply = MagiaLang.Tr("Brak świata."); return false; }
                if (ZNet.instance.IsServer()) OnCancel(ZDOMan.GetSessionID());
                else
                {
                    ZNetPeer host = ZNet.instance.GetServerPeer();
                    if (host == null) return false;
                    ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid, RpcCancel);
                    LastReply = MagiaLang.Tr("Odwołanie wysłane…");
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Cancel", e); return false; }
        }

        /// <summary>
        /// Admin-only. For each live anchor of both kinds, it broadcasts RpcEnd on that anchor's
        /// ZDO and remembers when it did, so the sweep can destroy the anchor if it has not gone
        /// away 6 s later.
        /// </summary>
        static void OnCancel(long sender)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (!SenderAdmin(sender)) { Reply(sender, true, "Tylko administrator."); return; }
                int n = 0;
                long now = (long)(NowSec() * 1000.0);
                foreach (bool giant in new[] { false, true })
                foreach (ZDO d in Anchors(giant))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, d.m_uid, RpcEnd);
                    s_pending[d.m_uid] = now;
                    n++;
                }
                // The count also includes whatever MagiaNiedzwiedz.ServerCancel ended, so the
                // reply and the counter cover that too.
                n += MagiaNiedzwiedz.ServerCancel();       // 0.40.580: niedzwiedz tez znika
                // Cancels counts calls that ended at least one sighting, not the number of
                // sightings ended.
                if (n > 0) Cancels++;
                Reply(sender, true, n > 0 ? "Zjawiska odwołane." : "Teraz żadne zjawisko nie trwa.");
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.OnCancel", e); }
        }

        /// <summary>
        /// On a host, a message from its own session counts as coming from the server. On a client,
        /// only the server peer's uid does.
        /// </summary>
        internal static bool FromServer(long sender)       // czy nadawca to serwer
        {
            if (ZNet.instance == null) return false;
            if (sender == ZDOMan.GetSessionID()) return ZNet.instance.IsServer();
            ZNetPeer host = ZNet.instance.GetServerPeer();
            return host != null && sender == host.m_uid;
        }

        // Podpis panelu wsparcia - trwajace zjawiska albo powod, dlaczego ich nie ma.
        internal static string Status() // odswiezany co 1 s
        {
            if (Time.unscaledTime < s_statusAt) return s_status;
            s_statusAt = Time.unscaledTime + 1f;
            try { s_status = BuildStatus(); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawy.Status", e); }
            return s_status;
        }

        /// <summary>
        /// Builds three lines: Ulv, Giant, and the bear status. For each sighting it says, in order
        /// of priority, that one is loaded near the player, that an anchor exists elsewhere, or
        /// what the reason check says.
        /// </summary>
        static string BuildStatus()
        {
            Player p = Player.m_localPlayer;
            string ulv = MagiaZjawaUlv.All.Count > 0 ? "Ulv: jest w pobliżu."
                : AnyAnchor(false) ? "Ulv: gdzieś w górach."
                : "Ulv: " + (UlvReason(p) == null ? "warunki spełnione" : "teraz nie (" + UlvReason(p) + ")") + ".";
            string giant = MagiaZjawaOlbrzym.All.Count > 0 ? "Olbrzym: brodzi w pobliżu."
                : AnyAnchor(true) ? "Olbrzym: gdzieś na morzu."
                : "Olbrzym: " + (GiantReason(p) == null ? "warunki spełnione" : "teraz nie (" + GiantReason(p) + ")") + ".";
            return ulv + "\n" + giant + "\n" + MagiaNiedzwiedz.Status(p); // 0.40.580
        }
    }
}
