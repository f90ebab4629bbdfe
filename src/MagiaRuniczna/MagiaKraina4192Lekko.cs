/*
 * Makes loading new zones in one world region lighter. A background thread plans where each zone's
 * decoration goes and samples terrain heights around those spots, both ahead of the players. The
 * main thread takes a finished plan or asks for one urgently, and the `Runner` component then
 * places the queued objects a few at a time within a per-frame millisecond budget. It also
 * prepares decoration materials while nothing is waiting to be placed. `s_lock` guards the plan
 * dictionary, the pending set, both work queues and the two stats the worker writes; everything
 * else runs on the main thread. Harmony prefixes drain all queued work before the world is saved
 * or shut down, and other patches time zone spawning and terrain sync for the `mr_kraina pomiar`
 * report.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.42.192: pierwszy etap przyspieszania doczytywania świata.
    //
    // Plan ozdób (miejsca) liczony w tle, stawianie co klatkę po kilka obiektów z budżetem w ms,
    // tekstury ozdób przygotowywane zawczasu. Pomiary etapów trafiają do logu.

    internal static class MagiaKraina4192Lekko
    {
        // Konfiguracja – zmiany dopiero po restarcie.
        private static ConfigEntry<bool> s_on;
        /// <summary>
        /// Read through `BudgetMs`, which passes the value to `Rules.Budget` and uses 3 ms while
        /// `Bind` has not run.
        /// </summary>
        private static ConfigEntry<float> s_budget;
        /// <summary>
        /// Lookahead radius in zones, read through `AheadN`; it falls back to 3 when unbound.
        /// </summary>
        private static ConfigEntry<int> s_ahead;

        /// <summary>
        /// Treated as enabled while the entry is null, so the lighter path is active even if `Bind`
        /// failed or was never called.
        /// </summary>
        internal static bool On
        { get { return s_on == null || s_on.Value; } }
        private static float BudgetMs
        { get { return MagiaKraina4192LekkoRules.Budget(s_budget == null ? 3f : s_budget.Value); } }
        private static int AheadN
        { get { return MagiaKraina4192LekkoRules.Ahead(s_ahead == null ? 3 : s_ahead.Value); } }

        // Plany czytane przez poczekalnię w MagiaKraina4179.
        private static readonly object s_lock = new object();
        /// <summary>
        /// Finished plans keyed by `Rules.Key(seed, zx, zz)`. `Prefetch` decodes the seed from the
        /// high 32 bits and the zone coordinates as signed 16-bit values from bits 16–31 and 0–15.
        /// A plan is removed when `Plan` or `TryPlan` takes it, so it is used at most once.
        /// </summary>
        private static readonly Dictionary<long, PlanData> s_plans = new Dictionary<long, PlanData>();
        /// <summary>
        /// Keys queued or being computed. Checking this set prevents the same zone from being
        /// queued twice, and its size counts toward the 160-entry lookahead cap.
        /// </summary>
        private static readonly HashSet<long> s_pending = new HashSet<long>();
        /// <summary>
        /// Lookahead jobs as three-element arrays `{seed, zx, zz}`; the worker takes these only
        /// when `s_urgent` is empty.
        /// </summary>
        private static readonly Queue<int[]> s_work = new Queue<int[]>();
        /// <summary>
        /// Urgent jobs carry a fourth element, and `Worker` uses `job.Length &gt; 3` to store their
        /// result even past the cap.
        /// </summary>
        private static readonly Queue<int[]> s_urgent = new Queue<int[]>(); // pierwszy plan strefy: przed planami z wyprzedzenia
        /// <summary>
        /// Flat list of zone offsets stored as pairs `(dx, dz)` and filled by `Rules.Ring`;
        /// `Prefetch` reads it two entries at a time.
        /// </summary>
        private static readonly List<int> s_ring = new List<int>();
        /// <summary>
        /// Radius the ring was last built for; -1 forces a build on the first `Prefetch`.
        /// </summary>
        private static int s_ringR = -1;
        /// <summary>
        /// Created once by `EnsureThread`; the worker loop never exits, and as a background thread
        /// it does not keep the process alive.
        /// </summary>
        private static Thread s_thread;

        // Stawianie obiektów w klatce.
        private static readonly Queue<Job> s_jobs = new Queue<Job>();
        /// <summary>
        /// Created by `Ensure`; while it is null, `Defer` returns false and the caller places
        /// objects itself.
        /// </summary>
        private static Runner s_runner;

        // Pomiary.
        internal static readonly MagiaKraina4192LekkoRules.Stat PlanMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Per-zone placement time with the synchronous spawn time subtracted in `ZoneDone`.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat PoseMs = new MagiaKraina4192LekkoRules.Stat();
        internal static readonly MagiaKraina4192LekkoRules.Stat SpawnMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Time per frame spent instantiating queued jobs in `Runner.Update`.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat FrameMs = new MagiaKraina4192LekkoRules.Stat();
        internal static readonly MagiaKraina4192LekkoRules.Stat MatMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Time per frame spent in `MagiaKraina4179Place.Work`.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat PoseFrameMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Whole `Runner.Update` time, recorded only on frames that did some work.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat BiomFrameMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Frame counts rather than milliseconds, so the report strips the " ms" suffix from its
        /// text.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat WaitFrames = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Shared by `Plan` and `TryPlan`, which both run on the main thread.
        /// </summary>
        private static readonly Stopwatch s_sw = new Stopwatch();
        // 0.42.194: etapy doczytywania strefy.
        internal static readonly MagiaKraina4192LekkoRules.Stat BgPlanMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// `BgPlanMs` and `BgHeightMs` are written by the worker thread, so every read and reset of
        /// them takes `s_lock`.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat BgHeightMs = new MagiaKraina4192LekkoRules.Stat();
        internal static readonly MagiaKraina4192LekkoRules.Stat PrefillMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Per-zone height time on the main thread, fed by `ZoneDone`.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat HeightMainMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Fed by `ZoneCall`.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat ZoneCallMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Zone latency in seconds; its text has " ms" replaced with " s" when printed.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat LatencyS = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// `SpawnZone` time for new zones during which `ZoneCall` ran.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat SzBiomMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// `SpawnZone` time for other new zones, counted only while the biome is active.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat SzOtherMs = new MagiaKraina4192LekkoRules.Stat();
        internal static readonly MagiaKraina4192LekkoRules.Stat TerrSyncMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Unscaled frame time, sampled only while loading is under way.
        /// </summary>
        internal static readonly MagiaKraina4192LekkoRules.Stat GameFrameMs = new MagiaKraina4192LekkoRules.Stat();
        internal static readonly MagiaKraina4192LekkoRules.Stat PrewarmFrameMs = new MagiaKraina4192LekkoRules.Stat();
        /// <summary>
        /// Instantiate timings per prefab name; `TopMake` ranks them by maximum.
        /// </summary>
        private static readonly Dictionary<string, MagiaKraina4192LekkoRules.Stat> s_makeBy = new Dictionary<string, MagiaKraina4192LekkoRules.Stat>();
        /// <summary>
        /// Starting at -100 keeps the 2-second "recent zone" window in `Update` closed until the
        /// first `ZoneCall`.
        /// </summary>
        private static float s_lastZoneT = -100f;
        /// <summary>
        /// `s_szSw` spans `SzPre` to `SzPost`, `s_tsSw` spans `TsPre` to `TsPost`, and `s_mkSw`
        /// times `Make` and `Prewarm`.
        /// </summary>
        private static readonly Stopwatch s_szSw = new Stopwatch(), s_tsSw = new Stopwatch(), s_mkSw = new Stopwatch();
        /// <summary>
        /// Reference positions: the local one plus each peer's, rebuilt on every `Prefetch`.
        /// </summary>
        private static readonly List<Vector3> s_refs = new List<Vector3>(8);
        private static int s_zones, s_hits, s_miss, s_prewarmed, s_urgentN, s_heightMiss, s_biom16, s_biom50, s_game50, s_game100;
        /// <summary>
        /// `s_szNew` is set only when `SpawnZone` starts on an ungenerated zone; `ZoneCall` sets
        /// `s_szHit` while that spawn runs.
        /// </summary>
        private static bool s_szNew, s_szHit;

        /// <summary>
        /// Result of one background job: the decoration spots plus an optional height grid.
        /// </summary>
        internal sealed class PlanData
        {
            internal List<MagiaKraina4179PlaceRules.Spot> Spots;
            /// <summary>
            /// Row-major, `W` by `H` cells starting at world `(X0, Z0)`; cell `(i, j)` is at index
            /// `j * W + i`. The grid stays null when `Grid` returns false, and cells that
            /// `Rules.Inner` excludes hold NaN.
            /// </summary>
            internal float[] Grid;
            internal int X0, Z0, W, H;
        }

        /// <summary>
        /// If binding throws, the entries stay null and the properties fall back to their defaults.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                // Enables the lighter loading path.
                s_on = cfg.Bind("15c - Świat – płynność doczytywania (lokalne)", "KrainaLekkieStrefyV1", true,
                    "0.42.192: lżejsze doczytywanie nowych stref Krainy Jotunów – plan ozdób liczony wcześniej w tle, obiekty stawiane po kilka na"
                    + " klatkę, tekstury ozdób przygotowane zawczasu. Wygląd i liczba ozdób bez zmian. Wyłącz, żeby porównać z dawnym sposobem.");
                // Per-frame budget, limited to 0.5–50 ms by the config range.
                s_budget = cfg.Bind("15c - Świat – płynność doczytywania (lokalne)", "KrainaBudzetKlatkiMsV1", 3f,
                    new ConfigDescription("0.42.192: ile milisekund na klatkę wolno stawiać ozdoby nowej strefy (zawsze co najmniej 4"
                    + " obiekty).", new AcceptableValueRange<float>(0.5f, 50f)));
                // Lookahead radius, limited to 1–6 zones by the config range.
                s_ahead = cfg.Bind("15c - Świat – płynność doczytywania (lokalne)", "KrainaWyprzedzenieStrefV1", 3,
                    new ConfigDescription("0.42.192: o ile stref wokół gracza plan ozdób jest liczony z wyprzedzeniem (w tle).", new AcceptableValueRange<int>(1, 6)));
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.LekkoBind", ex); }
        }

        /// <summary>
        /// Patches three points with `Flush` as a prefix: `SaveWorld(bool)`, `Shutdown` and
        /// `ZoneSystem.OnDestroy`. It adds timing prefixes and postfixes to `SpawnZone` and
        /// `RequestTerrainSync`. A target not found is skipped, and only the missing `SaveWorld` is
        /// logged.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var save = AccessTools.Method(typeof(ZNet), "SaveWorld", new Type[] { typeof(bool) });
                if (save != null) h.Patch(save, prefix: new HarmonyMethod(typeof(MagiaKraina4192Lekko), nameof(Flush)));
                else MagiaLog.Once("kraina4192.save", "[Kraina 4177] brak ZNet.SaveWorld – kolejka ozdób dokończona tylko przy zamknięciu", LogLevel.Warning);
                var stop = AccessTools.Method(typeof(ZNet), "Shutdown");
                if (stop != null) h.Patch(stop, prefix: new HarmonyMethod(typeof(MagiaKraina4192Lekko), nameof(Flush)));
                var zzs = AccessTools.Method(typeof(ZoneSystem), "OnDestroy");
                if (zzs != null) h.Patch(zzs, prefix: new HarmonyMethod(typeof(MagiaKraina4192Lekko), nameof(Flush)));
                var szr = AccessTools.Method(typeof(ZoneSystem), "SpawnZone");
                if (szr != null) h.Patch(szr, prefix: new HarmonyMethod(typeof(MagiaKraina4192Lekko), nameof(SzPre)),
                                                postfix: new HarmonyMethod(typeof(MagiaKraina4192Lekko), nameof(SzPost)));
                var ths = AccessTools.Method(typeof(HeightmapBuilder), "RequestTerrainSync");
                if (ths != null) h.Patch(ths, prefix: new HarmonyMethod(typeof(MagiaKraina4192Lekko), nameof(TsPre)),
                                              postfix: new HarmonyMethod(typeof(MagiaKraina4192Lekko), nameof(TsPost)));
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.LekkoApply", ex); }
        }

        // 0.42.193: pomiar samej strefy gry – tylko nowe strefy, osobno w krainie i poza nią.
        internal static bool Mode194;
        /// <summary>
        /// Clears `s_szHit` before the spawn, so only a `ZoneCall` during this `SpawnZone` marks it
        /// as a biome zone.
        /// </summary>
        private static void SzPre(Vector2s zoneID)
        {
            try
            {
                s_szHit = false;
                ZoneSystem zs = ZoneSystem.instance;
                // `ZoneGenerated` returning true means the zone already exists, and such spawns
                // are not timed; the `gen` out value is not used here.
                bool gen; s_szNew = zs != null && !MagiaKraina4177.ZoneGenerated(zs, zoneID, out gen);
                s_szSw.Restart();
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4195.SzPre", ex); }
        }
        /// <summary>
        /// `__result` is the patched method's return value, so failed spawns are ignored.
        /// </summary>
        private static void SzPost(bool __result)
        {
            if (!__result || !s_szNew) return;
            double ms = s_szSw.Elapsed.TotalMilliseconds;
            // New zones whose spawn called the biome go to `SzBiomMs`. Other new zones go to
            // `SzOtherMs`, but only while the biome is active.
            if (s_szHit) SzBiomMs.Add(ms); else if (MagiaKraina4178Biom.Active) SzOtherMs.Add(ms);
            // Cleared so a later spawn that skips `SzPre` cannot be counted twice.
            s_szNew = false;
        }
        private static void TsPre() { s_tsSw.Restart(); }
        private static void TsPost() { TerrSyncMs.Add(s_tsSw.Elapsed.TotalMilliseconds); }
        /// <summary>
        /// Also stamps `s_lastZoneT`, which keeps game-frame sampling in `Update` on for 2 seconds.
        /// </summary>
        internal static void ZoneCall(double ms) { s_szHit = true; ZoneCallMs.Add(ms); s_lastZoneT = Time.realtimeSinceStartup; }

        // Plan ozdób do MR4179.Pose: gotowy z wyprzedzenia, a gdy go nie ma – liczony od razu jak dawniej.
        internal static void Plan(int seed, int zx, int zz, List<MagiaKraina4179PlaceRules.Spot> spots)
        {
            // Uses a ready background plan when one exists. Otherwise it computes the plan
            // synchronously with `Place`, so the caller always gets spots. The height grid of a
            // taken plan is discarded here.
            s_sw.Restart();
            List<MagiaKraina4179PlaceRules.Spot> got = null;
            if (On)
            {
                long k = MagiaKraina4192LekkoRules.Key(seed, zx, zz);
                lock (s_lock)
                {
                    PlanData pd;
                    // Removing the plan on use means a second request for the same zone computes
                    // it again.
                    if (s_plans.TryGetValue(k, out pd)) { got = pd.Spots; s_plans.Remove(k); }
                }
            }
            if (got != null) { spots.Clear(); spots.AddRange(got); s_hits++; }
            else { MagiaKraina4179PlaceRules.Place(seed, zx, zz, spots); s_miss++; }
            PlanMs.Add(s_sw.Elapsed.TotalMilliseconds);
            s_sw.Restart();
        }

        // Plan strefy potrzebny od razu: gotowy z tła albo pilne zlecenie dla wątku w tle (wtedy false – planu jeszcze nie ma).
        internal static bool TryPlan(int seed, int zx, int zz, List<MagiaKraina4179PlaceRules.Spot> spots, out PlanData plan)
        {
            // Unlike `Plan`, this ignores `On` and never computes on the main thread. The caller
            // must retry until it returns true, and the out `plan` includes the height grid.
            s_sw.Restart();
            long k = MagiaKraina4192LekkoRules.Key(seed, zx, zz);
            List<MagiaKraina4179PlaceRules.Spot> got = null; plan = null;
            lock (s_lock)
            {
                // A key already pending from lookahead is not promoted to urgent; it stays in
                // `s_work` and this call returns false until the worker finishes it.
                if (s_plans.TryGetValue(k, out plan)) { got = plan.Spots; s_plans.Remove(k); }
                else if (!s_pending.Contains(k)) { s_pending.Add(k); s_urgent.Enqueue(new[] { seed, zx, zz, 1 }); s_urgentN++; Monitor.Pulse(s_lock); }
            }
            // Starts the worker if it does not exist yet, so an urgent job is never left without a
            // consumer.
            EnsureThread();
            if (got != null) { spots.Clear(); spots.AddRange(got); s_hits++; }
            PlanMs.Add(s_sw.Elapsed.TotalMilliseconds);
            return got != null;
        }

        /// <summary>
        /// Called once per finished zone with that zone's totals.
        /// </summary>
        internal static void ZoneDone(double poseMsTotal, double spawnMsSync, int frames, int heights, double heightMainMs, int heightMiss, double latencyS)
        {
            // Clamped at zero so a spawn total larger than the placement total cannot produce a
            // negative sample.
            PoseMs.Add(Math.Max(0, poseMsTotal - spawnMsSync));
            SpawnMs.Add(spawnMsSync);
            WaitFrames.Add(frames);
            HeightMainMs.Add(heightMainMs); s_heightMiss += heightMiss;
            LatencyS.Add(latencyS);
            s_zones++;
            // Logs after the first zone and then every 25 zones (25, 50, 75…).
            if (s_zones == 1 || s_zones % 25 == 0) Report();
        }

        /// <summary>
        /// Writes two log lines: loading totals and counts, then the stage breakdown from
        /// `StageText`.
        /// </summary>
        internal static void Report()
        {
            MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] doczytywanie (" + (On ? "lżejsze" : "dawne") + ", strefy " + s_zones + "): plan " + PlanMs.Text
                + " (gotowe z wyprzedzeniem " + s_hits + ", od razu " + s_miss + ", pilnie w tle " + s_urgentN + "), osadzanie " + PoseMs.Text
                + ", stawianie w strefie " + SpawnMs.Text + ", klatki kolejki " + FrameMs.Text + " (" + FrameMs.N + "), klatki osadzania " + PoseFrameMs.Text + " (" + PoseFrameMs.N
                + "), klatek na strefę " + WaitFrames.Text.Replace(" ms", "") + ", NAJDŁUŻSZA KLATKA BIOMU " + BiomFrameMs.Text
                + ", materiały " + MatMs.Text + " (zawczasu " + s_prewarmed + ")");
            // The label reflects `Mode194`, which only the `194`/`195` commands set.
            MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] pomiar etapów (" + (Mode194 ? "jak 0.42.194" : On ? "0.42.195" : "dawne") + "): " + StageText());
        }

        private static string F(double v)
        { return v.ToString("0.0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds the one-line stage summary for the log and the console command.
        /// </summary>
        internal static string StageText()
        {
            var sb = new System.Text.StringBuilder(512);
            // Locked because the worker adds to `BgPlanMs` concurrently.
            lock (s_lock) sb.Append("PLAN w tle ").Append(BgPlanMs.Text).Append(" (").Append(BgPlanMs.N).Append("), na głównym wątku ").Append(PlanMs.Text);
            lock (s_lock) sb.Append("; TEREN w tle ").Append(BgHeightMs.Text);
            sb.Append(", kopia siatki strefy ").Append(PrefillMs.Text)
              .Append(", na głównym wątku na strefę ").Append(HeightMainMs.Text).Append(" (wierzchołków bez zapasu ").Append(s_heightMiss).Append(")");
            sb.Append(", czekanie na teren gry ").Append(TerrSyncMs.Text);
            sb.Append("; OSADZANIE na strefę ").Append(PoseMs.Text).Append(", na klatkę ").Append(PoseFrameMs.Text)
              .Append(", klatek na strefę ").Append(WaitFrames.Text.Replace(" ms", ""))
              .Append(", strefa gotowa po ").Append(LatencyS.Text.Replace(" ms", " s"));
            sb.Append("; STAWIANIE (ze zderzaczami) na klatkę ").Append(FrameMs.Text).Append(", w strefie od razu ").Append(SpawnMs.Text);
            // Appends up to four prefabs with the largest single instantiate time.
            var mx = TopMake(); int top = 0;
            foreach (var kv in mx)
            { sb.Append(top++ == 0 ? ", najdroższe: " : ", ").Append(kv.Key).Append(' ').Append(kv.Value.Text).Append(" x").Append(kv.Value.N); }
            sb.Append("; MATERIAŁY zawczasu na klatkę ").Append(PrewarmFrameMs.Text);
            sb.Append("; STREFA GRY (SpawnZone) w krainie ").Append(SzBiomMs.Text).Append(" (").Append(SzBiomMs.N).Append(", w tym wywołanie biomu ").Append(ZoneCallMs.Text).Append("), nowe poza krainą ").Append(SzOtherMs.Text)
                .Append(" (").Append(SzOtherMs.N).Append(")");
            sb.Append("; KLATKA BIOMU ").Append(BiomFrameMs.Text).Append(" (").Append(BiomFrameMs.N).Append(", >16 ms: ").Append(s_biom16).Append(", >50 ms: ").Append(s_biom50).Append(")");
            sb.Append("; KLATKI GRY przy doczytywaniu ").Append(GameFrameMs.Text).Append(" (").Append(GameFrameMs.N).Append(", >50 ms: ").Append(s_game50).Append(", >100 ms: ").Append(s_game100).Append(")");
            return sb.ToString();
        }
        /// <summary>
        /// Copies the dictionary so sorting does not disturb it, sorts by `Max` descending, then
        /// truncates to four.
        /// </summary>
        private static List<KeyValuePair<string, MagiaKraina4192LekkoRules.Stat>> TopMake()
        {
            var l = new List<KeyValuePair<string, MagiaKraina4192LekkoRules.Stat>>(s_makeBy);
            l.Sort((a, b) => b.Value.Max.CompareTo(a.Value.Max));
            if (l.Count > 4) l.RemoveRange(4, l.Count - 4);
            return l;
        }

        /// <summary>
        /// Clears every main-thread stat directly; the worker-written stats are cleared under the
        /// lock.
        /// </summary>
        internal static void ResetStats()
        {
            foreach (MagiaKraina4192LekkoRules.Stat t in new[] { PlanMs, PoseMs, SpawnMs, FrameMs, MatMs, PoseFrameMs, BiomFrameMs, WaitFrames,
                    PrefillMs, HeightMainMs, ZoneCallMs, LatencyS, SzBiomMs, SzOtherMs, TerrSyncMs, GameFrameMs, PrewarmFrameMs }) t.Reset();
            lock (s_lock) { BgPlanMs.Reset(); BgHeightMs.Reset(); }
            s_makeBy.Clear(); s_zones = s_hits = s_miss = s_urgentN = s_heightMiss = s_biom16 = s_biom50 = s_game50 = s_game100 = 0;
        }

        // Ozdoba z planu do kolejki zamiast od razu. Tryb Ghost: instancja powstaje w trybie ducha
        // i jest niszczona zaraz po postawieniu.
        internal static bool Defer(GameObject prefab, Vector3 pos, Quaternion rot,
                                   float scale, ZoneSystem.SpawnMode mode)
        {
            // Returning false tells the caller to spawn the object immediately itself.
            if (!On || prefab == null) return false;
            Ensure();
            // `Ensure` can fail, and then jobs are not queued at all.
            if (s_runner == null) return false;
            s_jobs.Enqueue(new Job
            { Prefab = prefab, Pos = pos, Rot = rot, Scale = scale,
              Ghost = mode == ZoneSystem.SpawnMode.Ghost });
            return true;
        }

        /// <summary>
        /// Instantiates one queued decoration, applies its scale, runs the `AfterSpawn` hook and
        /// records the time under the prefab's name.
        /// </summary>
        private static void Make(Job j)
        {
            if (j.Prefab == null) return;
            bool ghost = j.Ghost;
            // `StartGhostInit` must be paired with `FinishGhostInit`, which the `finally` block
            // guarantees even when `Instantiate` throws.
            if (ghost) ZNetView.StartGhostInit();
            GameObject go = null;
            s_mkSw.Restart();
            try
            {
                go = UnityEngine.Object.Instantiate(j.Prefab, j.Pos, j.Rot);
                // Scale is applied only when it differs from 1 by more than 0.001. It goes through
                // `ZNetView.SetLocalScale` when the object has one, otherwise directly on the
                // transform.
                if (Mathf.Abs(j.Scale - 1f) > 0.001f)
                {
                    ZNetView z = go.GetComponent<ZNetView>();
                    if (z != null) z.SetLocalScale(new Vector3(j.Scale, j.Scale, j.Scale));
                    else go.transform.localScale = new Vector3(j.Scale, j.Scale, j.Scale);
                }
                MagiaKraina4198Olbrzymie.AfterSpawn(j.Prefab, go, j.Scale);
            }
            finally
            {
                // Ghost instances are destroyed right after the hook has run.
                if (ghost)
                {
                    ZNetView.FinishGhostInit();
                    if (go != null) UnityEngine.Object.Destroy(go);
                }
                // Timing is recorded even when creation threw.
                string nm = j.Prefab.name;
                MagiaKraina4192LekkoRules.Stat st;
                if (!s_makeBy.TryGetValue(nm, out st)) { st = new MagiaKraina4192LekkoRules.Stat(); s_makeBy[nm] = st; }
                st.Add(s_mkSw.Elapsed.TotalMilliseconds);
            }
        }

        // Zapis/zamknięcie: niedokończone strefy i cała kolejka ozdób są stawiane od razu.
        private static void Flush()
        {
            // Finishes unfinished zones first, then drains every queued job in this call with no
            // frame budget.
            try
            {
                int zones = MagiaKraina4179Place.FinishAll();
                if (zones > 0) MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] doczytywanie: przed zapisem/zamknięciem dokończono " + zones + " stref");
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4195.FlushZones", ex); }
            // Nothing else to do when the job queue is empty.
            if (s_jobs.Count == 0) return;
            int left = s_jobs.Count;
            try
            {
                // Without a scene the jobs cannot be created, so they are dropped and a one-time
                // warning is logged.
                if (ZNetScene.instance == null) { s_jobs.Clear(); MagiaLog.Once("kraina4192.flushlost", "[Kraina 4177] kolejka ozdób bez ZNetScene – " + left + " pominiętych", LogLevel.Warning); return; }
                while (s_jobs.Count > 0)
                {
                    Job j = s_jobs.Dequeue();
                    // Each job has its own try block, so one failing object does not stop the
                    // rest.
                    try { Make(j); }
                    catch (Exception ex) { MagiaLog.Site("Kraina4192.FlushMake", ex); }
                }
                MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] doczytywanie: przed zapisem/zamknięciem dokończono " + left + " ozdób z kolejki");
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.Flush", ex); }
        }

        // --- Runner ---
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Times each section separately.
            /// </summary>
            private readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
            /// <summary>
            /// Times the whole frame; its elapsed time is also the clock `Rules.More` checks, so
            /// placement work done earlier in the frame uses up the spawn budget.
            /// </summary>
            private readonly System.Diagnostics.Stopwatch _all = new System.Diagnostics.Stopwatch();
            /// <summary>
            /// Both start at zero, so the first frame runs `Prefetch` and `Prewarm` at once.
            /// </summary>
            private float _nextPrefetch, _nextPrewarm;

            /// <summary>
            /// Each frame runs in this order: the test flight, game-frame sampling, zone placement
            /// work, queued spawns, then lookahead planning and material preparation.
            /// </summary>
            private void Update()
            {
                try
                {
                    if (s_lot) Fly();
                    // Klatka gry przy doczytywaniu (kolejki niepuste albo strefa niedawno).
                    if (MagiaKraina4179Place.TaskCount > 0 || s_jobs.Count > 0 || Time.realtimeSinceStartup - s_lastZoneT < 2f)
                    {
                        // Example: an unscaled delta of 0.06 s gives 60 ms, which counts toward
                        // over-50 but not over-100.
                        double gms = Time.unscaledDeltaTime * 1000.0;
                        GameFrameMs.Add(gms);
                        if (gms > 50) s_game50++;
                        if (gms > 100) s_game100++;
                    }
                    _all.Restart();
                    float b = BudgetMs; bool acted = false;

                    if (MagiaKraina4179Place.TaskCount > 0)
                    {
                        acted = true;
                        _sw.Restart();
                        // `Work` receives its share from `Rules.PoseShare`, which is also told
                        // whether spawn jobs are waiting.
                        try { MagiaKraina4179Place.Work(MagiaKraina4192LekkoRules.PoseShare(b, s_jobs.Count > 0)); } catch (Exception ex) { MagiaLog.Site("Kraina4195.Work", ex); }
                        PoseFrameMs.Add(_sw.Elapsed.TotalMilliseconds);
                    }
                    if (s_jobs.Count > 0)
                    {
                        acted = true;
                        // The `return` skips the rest of this frame, including prefetch and the
                        // frame stat.
                        if (ZNetScene.instance == null) { s_jobs.Clear(); return; }
                        _sw.Restart();
                        int made = 0;
                        // Keeps creating jobs while `Rules.More` allows, given the count made so
                        // far and the frame's elapsed time.
                        while (s_jobs.Count > 0 && MagiaKraina4192LekkoRules.More(made, _all.Elapsed.TotalMilliseconds, b))
                        {
                            Job j = s_jobs.Dequeue(); made++;
                            try { Make(j); }
                            catch (Exception ex) { MagiaLog.Site("Kraina4192.Make", ex); }
                        }
                        FrameMs.Add(_sw.Elapsed.TotalMilliseconds);
                    }
                    if (MagiaKraina4192Lekko.On)
                    {
                        float now = Time.unscaledTime;
                        if (now >= _nextPrefetch) { _nextPrefetch = now + 0.5f; Prefetch(); }
                        // Material preparation runs only when both queues are empty, so it never
                        // competes with placement.
                        if (now >= _nextPrewarm && s_jobs.Count == 0 && MagiaKraina4179Place.TaskCount == 0) // materiały dopiero gdy nie ma co stawiać
                        { _nextPrewarm = now + 0.35f; s_prewarmLast = 0; Prewarm(); if (s_prewarmLast > 0) acted = true; }
                    }
                    // Only frames that did work enter `BiomFrameMs` and the over-16/over-50
                    // counters.
                    if (acted)
                    {
                        double ams = _all.Elapsed.TotalMilliseconds;
                        BiomFrameMs.Add(ams);
                        if (ams > 16) s_biom16++;
                        if (ams > 50) s_biom50++;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("Kraina4192.Runner", ex); }
            }
        }

        // --- Plan w tle ---
        private static void Prefetch()
        {
            // Runs only on the server while the biome is active, every 0.5 s from `Update`.
            ZoneSystem zs = ZoneSystem.instance;
            WorldGenerator wg = WorldGenerator.instance;
            ZNet net = ZNet.instance;
            if (zs == null || wg == null || net == null || !MagiaKraina4178Biom.Active || !net.IsServer()) return;
            int seed = wg.GetSeed();
            int n = AheadN;
            // The ring is rebuilt only when the configured radius changes.
            if (s_ringR != n) { MagiaKraina4192LekkoRules.Ring(n, s_ring); s_ringR = n; }

            s_refs.Clear();
            s_refs.Add(net.GetReferencePosition());
            foreach (ZNetPeer p in net.GetPeers()) if (p != null) s_refs.Add(p.GetRefPos());

            // Najpierw porządki: plany daleko od graczy albo z innego świata.
            lock (s_lock)
            {
                if (s_plans.Count > 0)
                {
                    List<long> drop = new List<long>();
                    foreach (KeyValuePair<long, PlanData> kv in s_plans)
                    {
                        // Unpacks the zone coordinates from the key as signed 16-bit values.
                        int zx = (short)((kv.Key >> 16) & 0xffff), zz = (short)(kv.Key & 0xffff);
                        bool far = true;
                        foreach (Vector3 r in s_refs)
                        {
                            Vector2s z = ZoneSystem.GetZone(r);
                            // A plan is kept when it is near at least one reference position.
                            if (!MagiaKraina4192LekkoRules.Far(zx, zz, z.x, z.y, n)) { far = false; break; }
                        }
                        // Plans from a different seed are dropped even when near.
                        if (far || (int)(kv.Key >> 32) != seed) drop.Add(kv.Key);
                    }
                    foreach (long k in drop) s_plans.Remove(k);
                }
            }

            // Potem zlecenia wyprzedzające. Przy |x| < 5600 biom nie stawia – planu nie liczymy.
            foreach (Vector3 r in s_refs)
            {
                if (Math.Abs(r.x) < 5600) continue;
                Vector2s zid = ZoneSystem.GetZone(r);
                for (int i = 0; i < s_ring.Count; i += 2)
                {
                    Vector2s z = new Vector2s(zid.x + s_ring[i], zid.y + s_ring[i + 1]);
                    bool inside;
                    // `ZoneGenerated` returning true means the zone is already built. A false
                    // `inside` means the zone lies outside the region, so there is nothing to
                    // plan.
                    if (MagiaKraina4177.ZoneGenerated(zs, z, out inside)) continue; // strefa już wygenerowana
                    if (!inside) continue;
                    long k = MagiaKraina4192LekkoRules.Key(seed, z.x, z.y);
                    lock (s_lock)
                    {
                        // Skipping keys already ready or pending keeps each zone to one job.
                        if (s_plans.ContainsKey(k) || s_pending.Contains(k)) continue;
                        // Queued plus stored plans are capped at 160. Only lookahead jobs check
                        // this; urgent jobs from `TryPlan` do not.
                        if (s_plans.Count + s_pending.Count >= 160) continue; // limit pamięci
                        s_pending.Add(k); s_work.Enqueue(new[] { seed, z.x, z.y });
                        // Wakes the worker blocked in `Monitor.Wait`.
                        Monitor.Pulse(s_lock);
                    }
                }
            }
            EnsureThread();
        }

        /// <summary>
        /// Called only from the main thread (`Prefetch` and `TryPlan`), which is why the null check
        /// is done without the lock.
        /// </summary>
        private static void EnsureThread()
        {
            if (s_thread != null) return;
            // Below-normal priority leaves the main thread ahead of planning.
            s_thread = new Thread(Worker) { IsBackground = true, Name = "MR4192_PlanStref", Priority = ThreadPriority.BelowNormal };
            s_thread.Start();
        }

        /// <summary>
        /// Waits on `s_lock` until either queue has work and takes urgent jobs first. It computes
        /// the spots and height grid outside the lock, then publishes the result under the lock.
        /// </summary>
        private static void Worker()
        {
            while (true)
            {
                int[] job;
                lock (s_lock)
                {
                    while (s_work.Count == 0 && s_urgent.Count == 0) Monitor.Wait(s_lock);
                    job = s_urgent.Count > 0 ? s_urgent.Dequeue() : s_work.Dequeue();
                }
                // `hms` stays at -1 when no grid was built, so `BgHeightMs` only gets real
                // samples.
                PlanData pd = null; double pms = 0, hms = -1;
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    List<MagiaKraina4179PlaceRules.Spot> spots = new List<MagiaKraina4179PlaceRules.Spot>(224);
                    MagiaKraina4179PlaceRules.Place(job[0], job[1], job[2], spots);
                    pms = sw.Elapsed.TotalMilliseconds;
                    pd = new PlanData { Spots = spots };
                    sw.Restart();
                    if (Grid(job[0], job[1], job[2], pd)) hms = sw.Elapsed.TotalMilliseconds;
                }
                catch (Exception ex) { MagiaLog.Site("Kraina4192.Worker", ex); pd = null; }
                long key = MagiaKraina4192LekkoRules.Key(job[0], job[1], job[2]);
                lock (s_lock)
                {
                    // Removed from pending before the result is stored.
                    s_pending.Remove(key);
                    // A lookahead result finished when 160 plans are already stored is discarded.
                    if (pd != null && (job.Length > 3 || s_plans.Count < 160)) s_plans[key] = pd; // pilny plan oddajemy nawet z nadmiarem: grze czekającej jest potrzebny
                    if (pd != null) BgPlanMs.Add(pms);
                    if (hms >= 0) BgHeightMs.Add(hms);
                }
            }
        }

        // 0.42.194: wysokości terenu wokół ozdób strefy liczone w tle (wnętrze strefy pominięte).
        private static bool Grid(int seed, int zx, int zz, PlanData pd)
        {
            // Returns false when the generator is missing, the world seed has changed since the
            // job was queued, or the plan has no spots.
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || wg.GetSeed() != seed || pd.Spots.Count == 0) return false;
            // Bounding box of all spots in world coordinates, which `GridBox` uses to size the
            // grid.
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            foreach (MagiaKraina4179PlaceRules.Spot sp in pd.Spots)
            { if (sp.X < minx) minx = sp.X; if (sp.X > maxx) maxx = sp.X; if (sp.Z < miny) miny = sp.Z; if (sp.Z > maxy) maxy = sp.Z; }
            // Zone index times 64; for zone (-3, 2) this gives `sx` = -192 and `sz` = 128, and
            // `GridBox` and `Inner` work relative to these values.
            int sx = zx * 64, sz = zz * 64, x0, z0, gw, gh;
            if (!MagiaKraina4192LekkoRules.GridBox(sx, sz, minx, maxx, miny, maxy, out x0, out z0, out gw, out gh)) return false;
            float[] grid = new float[gw * gh];
            for (int j = 0; j < gh; j++)
            for (int i = 0; i < gw; i++)
            {
                int lx = x0 + i, lz = z0 + j;
                // Cells that `Inner` reports, by their offset from `(sx, sz)`, are not sampled and
                // hold NaN.
                grid[j * gw + i] = MagiaKraina4192LekkoRules.Inner(lx - sx, lz - sz) ? float.NaN : wg.GetHeight(lx, lz);
            }
            // The grid is attached only after it is fully filled, before the plan is published
            // under the lock.
            pd.Grid = grid; pd.X0 = x0; pd.Z0 = z0; pd.W = gw; pd.H = gh;
            return true;
        }

        // Jeden materiał ozdoby na wywołanie, tylko gdy gracz jest w krainie.
        private static void Prewarm()
        {
            // Handles one prop per call. `s_prewarmIdx` only moves forward, so after the last prop
            // this returns at once for the rest of the session.
            if (!MagiaKraina4177.Gfx || !MagiaKraina4178Biom.Active || s_prewarmIdx >= MagiaKraina4177Rules.Props.Length) return;
            Player me = Player.m_localPlayer;
            // Requires the local player to be at `|x|` ≥ 5600, the same threshold `Prefetch` uses.
            if (me == null || Math.Abs(me.transform.position.x) < 5600) return;
            var pr = MagiaKraina4177Rules.Props[s_prewarmIdx++];
            s_mkSw.Restart();
            // Counts only props for which `MatFor` returned a material.
            if (MagiaKraina4177.MatFor(pr.Prefab) != null) s_prewarmed++;
            // Read by `Update` to decide whether this frame did work.
            s_prewarmLast = s_mkSw.Elapsed.TotalMilliseconds;
            PrewarmFrameMs.Add(s_prewarmLast);
        }
        private static double s_prewarmLast;
        private static int s_prewarmIdx;

        // --- komenda mr_kraina pomiar [194|195|zero|lot x z m/s wys|stop] ---
        // Tryb 194/195 zeruje pomiary.
        internal static void Command(string[] args, Action<string> print)
        {
            // `args[0]` is not read here; a missing second argument falls through to the report.
            string a = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            // `194` and `195` switch the `Mode194` label and clear all stats, so the next report
            // covers only the new mode.
            if (a == "194" || a == "195")
            {
                Mode194 = a == "194";
                ResetStats();
                print("Pomiar: strefy rozkładane " + (Mode194 ? "jak w 0.42.194 (plan i osadzanie od razu w klatce)" : "jak w 0.42.195 (w tle i po kawałku)") + "; pomiary wyzerowane.");
                return;
            }
            if (a == "zero") { ResetStats(); print("Pomiar: wyzerowane."); return; }
            if (a == "lot")
            {
                Player me = Player.m_localPlayer;
                float x, z;
                // A flight needs a local player and parseable x and z values.
                if (me == null || args.Length < 4 || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                { print("Pomiar: mr_kraina pomiar lot <x> <z> [m/s=25] [wysokość nad terenem=40]"); return; }
                s_lotSpeed = 25f; s_lotAgl = 40f;
                // A failed parse writes 0. The speed then becomes 1 m/s through the clamp, while
                // the height above terrain stays 0.
                if (args.Length > 4) float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out s_lotSpeed);
                if (args.Length > 5) float.TryParse(args[5], NumberStyles.Float, CultureInfo.InvariantCulture, out s_lotAgl);
                s_lotSpeed = Mathf.Clamp(s_lotSpeed, 1f, 200f);
                // The target's y is irrelevant because `Fly` flattens the direction.
                s_lotA = me.transform.position; s_lotB = new Vector3(x, 0, z); s_lotT0 = Time.realtimeSinceStartup;
                s_lotPrint = print; s_lot = true;
                // The runner must exist because `Update` is what calls `Fly`.
                Ensure();
                print("Pomiar: lot z " + s_lotA.x.ToString("0") + "," + s_lotA.z.ToString("0") + " do " + x.ToString("0") + "," + z.ToString("0")
                    + " z prędkością " + s_lotSpeed.ToString("0") + " m/s (włącz wcześniej god i ghost).");
                return;
            }
            if (a == "stop") { s_lot = false; print("Pomiar: lot zatrzymany."); return; }
            // Logs the full report and also prints a summary with both queue lengths to the
            // console.
            Report();
            print("Pomiar (" + (Mode194 ? "jak 0.42.194" : On ? "0.42.195" : "dawne") + ", strefy " + s_zones + ", w kolejce " + MagiaKraina4179Place.TaskCount + "/" + s_jobs.Count + "): " + StageText());
        }

        /// <summary>
        /// While true, `Runner.Update` calls `Fly` every frame.
        /// </summary>
        private static bool s_lot;
        private static Vector3 s_lotA, s_lotB;
        private static float s_lotSpeed, s_lotAgl, s_lotT0;
        private static Action<string> s_lotPrint;
        /// <summary>
        /// Moves the local player along a straight line at the set speed, measured in real time.
        /// Example: at 25 m/s after 4 s the player is 100 m from the start, and a 1000 m flight
        /// ends after 40 s.
        /// </summary>
        private static void Fly()
        {
            Player me = Player.m_localPlayer; WorldGenerator wg = WorldGenerator.instance;
            // The flight stops when the player or generator is missing.
            if (me == null || wg == null) { s_lot = false; return; }
            Vector3 d = s_lotB - s_lotA; d.y = 0; float total = d.magnitude;
            float e = (Time.realtimeSinceStartup - s_lotT0) * s_lotSpeed;
            bool done = e >= total;
            if (done) e = total;
            // The guard avoids dividing by a near-zero length when start and target coincide.
            Vector3 p = s_lotA + (total > 0.01f ? d / total * e : Vector3.zero);
            // Height is terrain height with a floor of 30, plus the chosen offset.
            p.y = Mathf.Max(wg.GetHeight(p.x, p.z), 30f) + s_lotAgl;
            me.transform.position = p;
            Rigidbody rb = me.GetComponent<Rigidbody>();
            // The rigidbody is set too, with velocity zeroed, so the next physics step starts from
            // `p` with no momentum.
            if (rb != null) { rb.position = p; rb.linearVelocity = Vector3.zero; }
            if (done)
            {
                s_lot = false;
                MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] pomiar: lot zakończony (" + total.ToString("0") + " m)");
                // The print callback may belong to a closed console, so it is wrapped in a try
                // block.
                try { s_lotPrint?.Invoke("Pomiar: lot zakończony (" + total.ToString("0") + " m). Wpisz mr_kraina pomiar po dokończeniu kolejki."); }
                catch (Exception ex) { MagiaLog.Site("Kraina4195.LotPrint", ex); }
            }
        }

        /// <summary>
        /// Creates the runner object once. `DontDestroyOnLoad` keeps it alive across scene loads,
        /// and on failure `s_runner` stays null.
        /// </summary>
        private static void Ensure()
        {
            if (s_runner != null) return;
            try
            {
                var go = new GameObject("MR4192_Doczytywanie");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_runner = go.AddComponent<Runner>();
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.Ensure", ex); }
        }

        /// <summary>
        /// Creates the runner at startup only when the lighter path is enabled; otherwise `Defer`
        /// or the flight command create it later.
        /// </summary>
        internal static void Start() { if (On) Ensure(); }

        /// <summary>
        /// One deferred decoration: prefab, pose, uniform scale and whether it is made in ghost
        /// mode.
        /// </summary>
        private struct Job { internal GameObject Prefab; internal Vector3 Pos; internal Quaternion Rot; internal float Scale; internal bool Ghost; }
    }
}
