/*
 * Runs a networked ground circle that speeds up plant growth and yield inside its radius. Spawn
 * writes radius, duration, start time, level, pool and owner into a new ZDO. Every peer's instance
 * reads those values back each frame in Tick and works out whether the circle is forming, active,
 * expired or breaking. It then drives the glyph, light, ring, motes and shared circle registry.
 * Only the ZDO owner destroys the object, runs the lifetime, idle-drain and empty-pool checks, and
 * every second drives nearby plants through GrowthPatch.DriveZone and takes the cost from the
 * pool. Dispels go through CircleBreak and pool writes through CirclePour. FindCovering picks the
 * strongest zone over a point from the static list of live instances.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfJeran
{
    /// <summary>
    /// Strefa WZROSTU Jeran: krąg na ziemi, w którym rośliny rosną szybciej i dają więcej plonów.
    /// Stan (promień, czas trwania, poziom, właściciel, pula) leży w ZDO.
    /// </summary>
    public class GrowthZone : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys shared by all peers: Spawn writes them, TryNudgeRadius and the pool and break
        /// engines update some of them, and Tick reads them back every frame.
        /// </summary>
        public const string ZRadius   = "roj_radius";
        public const string ZDuration = "roj_duration";
        public const string ZStartMs  = "roj_start_ms";
        public const string ZLevel    = "roj_level";
        public const string ZOwnerPid = "roj_owner_pid";
        public const string ZDispelled = "roj_dispelled";
        public const string ZPoured    = "roj_sat";

        // RPC odbicia kręgu (CircleBreak).
        public const string RpcDispel = "RoJ_Dispel";

        // RPC autorytatywnej wpłaty do puli (CirclePour).
        public const string RpcSat = "RoJ_Sat";

        /// <summary>
        /// Length of the break animation: Tick fades the glyph and light over this many seconds
        /// after Break.Start, then the owner destroys the object.
        /// </summary>
        public const float BreakSeconds = 0.55f; // czas animacji pęknięcia

        // CircleBreak: wspólny silnik odbicia (ZDO + RPC + stan lokalny).
        private MagiaRuniczna.CircleBreak Break => _breakObj ?? (_breakObj = new MagiaRuniczna.CircleBreak(
            RpcDispel, ZDispelled, BreakSeconds,
            CanBeDispelledBy,
            OnBreak,
            "GrowthZone.OnBreak"));

        // CirclePour: wspólny silnik autorytatywnej wpłaty do puli strefy.
        private MagiaRuniczna.CirclePour Pour => _pourObj ?? (_pourObj = new MagiaRuniczna.CirclePour(
            RpcSat, ZPoured,
            MagiaRuniczna.MagiaLimits.FehuJeranClamp,
            (float p) => { PouredEitr = p; },
            "GrowthZone.Pour",
            () => PouredEitr));
        private ZNetView _nview;

        private MagiaRuniczna.RuneGlyphOrb _glyph;
        /// <summary>
        /// Last hover and pour highlight states, so the glyph is rescaled only when one of them
        /// changes.
        /// </summary>
        private bool _lastGlyphHover;

        private bool _lastGlyphPour;
        private AudioSource _ambient;
        private bool _chimeDone;

        private MagiaRuniczna.CircleBreak _breakObj;
        /// <summary>
        /// Random phase in [0, 100), so several zones do not bob or breathe in step.
        /// </summary>
        private float _seed;

        private JeranMotes _motes;
        /// <summary>
        /// Presence value from CirclePresence for the current frame; it scales the glyph, ring and
        /// motes.
        /// </summary>
        private float _presence;

        // Czas trwania z ZDO, odświeżany w Tick.
        private float _cachedDuration = 1f;

        private Light _glow;
        private MagiaRuniczna.CirclePour _pourObj;

        /// <summary>
        /// Every live instance in this process, added in Awake and removed in OnDestroy;
        /// FindCovering scans it.
        /// </summary>
        internal static readonly List<GrowthZone> s_all = new List<GrowthZone>();
        /// <summary>
        /// Views of zones spawned from this process by Spawn. Invalid entries are pruned at each
        /// Spawn before the per-player cap is checked.
        /// </summary>
        private static readonly List<ZNetView> s_myZones = new List<ZNetView>();

        internal bool IsActive { get; private set; }
        internal int  Level { get; private set; }
        internal float Radius { get; private set; }
        internal float PouredEitr { get; private set; }
        /// <summary>
        /// Visual strength derived from the pool; it drives glyph gain, light intensity and light
        /// colour.
        /// </summary>
        internal float Saturation => RuneOfJeranPlugin.SoftVisFor(PouredEitr);
        internal Vector3 Center => transform.position;
        // Środek na ziemi (pivot prefabu wisi o GlyphHeight wyżej).
        internal Vector3 GroundCenter => transform.position
                                         - Vector3.up * RuneOfJeranPlugin.GlyphHeight.Value;
        internal bool IsDispelling => Break.Active;

        /// <summary>
        /// 0 when the view is invalid or no owner id was written, for example when Spawn ran
        /// without a local player.
        /// </summary>
        internal long OwnerPid
        {
            get
            {
                if (_nview != null && _nview.IsValid())
                    return _nview.GetZDO().GetLong(ZOwnerPid, 0L);
                return 0L;
            }
        }

        /// <summary>
        /// -1 until the first active Tick, which records the time; it measures ring age for the 1.8
        /// s flag and for RingVisPresence.
        /// </summary>
        private float _ringBornAt = -1f;
        private readonly SurfaceRing _ring = new SurfaceRing("JeranBoundary");
        private readonly MagiaRuniczna.CirclePresence _pres = new MagiaRuniczna.CirclePresence(true);

        /// <summary>Pozostały czas strefy w sekundach; nieskończoność dla strefy bez końca, 0 gdy nieaktywna.</summary>
        internal float RemainingSeconds
        {
            get
            {
                if (!IsActive || Break.Active)
                    return 0f;
                // Infinity for a circle with no end; otherwise the remaining time cached by the
                // last Tick, never below 0.
                return IsUntilDispel ? float.PositiveInfinity : Mathf.Max(0f, _cachedRemaining);
            }
        }

        /// <summary>
        /// Duration minus elapsed network time, written in Tick; it can go negative once the time
        /// has run out.
        /// </summary>
        private float _cachedRemaining;

        /// <summary>True gdy strefa Jeran ma nieskończony czas bytowania (duration ≤ 0.5 s).</summary>
        internal bool IsUntilDispel { get; private set; }

        /// <summary>Czas trwania strefy w sekundach; 0 dla strefy bez końca.</summary>
        internal float DurationSeconds => IsUntilDispel ? 0f : Mathf.Max(1f, _cachedDuration);

        /// <summary>Mnożnik tempa wzrostu dla aktualnego poziomu i puli.</summary>
        internal float TimeMultiplier => RuneOfJeranPlugin.TimeMulFor(Level, PouredEitr);
        /// <summary>Mnożnik plonów dla aktualnego poziomu i puli.</summary>
        internal float YieldMultiplier => RuneOfJeranPlugin.YieldMulFor(Level, PouredEitr);

        /// <summary>
        /// Hooks the break and pour RPC handlers on the view before any Tick runs; the Break and
        /// Pour properties create their engines on first use. The glyph starts fully faded and Tick
        /// brings it in.
        /// </summary>
        private void Awake()
        {
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Jeran, () => Radius, 0);
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            _seed = UnityEngine.Random.value * 100f;
            if (_nview != null)
            {
                Break.Register(_nview);
                Pour.Register(_nview);
            }
            _glyph = GetComponentInChildren<MagiaRuniczna.RuneGlyphOrb>(true);
            _motes = gameObject.AddComponent<JeranMotes>();
            if (_glyph != null)
            {
                _glyph.MakeUnique();
                _glyph.SetFade(0f);
            }
            _glow = GetComponentInChildren<Light>(true);
            _ambient = null;
        }

        /// <summary>
        /// Each cleanup step has its own try, so one failure does not skip the rest.
        /// </summary>
        private void OnDestroy()
        {
            s_all.Remove(this);
            try { MagiaEmptyPoolTimer.Clear(GetInstanceID()); }
            catch (Exception ex) { MagiaLog.Site("GrowthZone.OnDestroy#1", ex); }
            try { RuneCircleCore.Remove(GetInstanceID()); }
            catch (Exception ex) { MagiaLog.Site("GrowthZone.OnDestroy#2", ex); }
            try { _ring.Dispose(); }
            catch (Exception ex) { MagiaLog.Site("GrowthZone.OnDestroy#3", ex); }
        }

        private void Update()
        {
            // Called every frame before the zone logic, outside the try block below.
            Pour.Flush();
            try
            {
                Tick();
                _ring.Tick();
            }
            catch (Exception ex)
            {
                // Errors from Tick or the ring are reported under one fixed key instead of being
                // rethrown from Update.
                MagiaLog.Once(RuneOfJeranPlugin.Log, "jeran.zone.update",
                    "Błąd strefy Jeran: " + ex, BepInEx.Logging.LogLevel.Error);
            }
        }

        /// <summary>
        /// Zmiana promienia kręgu kółkiem myszy (w granicach poziomu); tylko aktywny, niepękający krąg.
        /// </summary>
        internal bool TryNudgeRadius(int notch)
        {
            // Returns false, with no change, for a zero notch, an invalid view or a circle that is
            // breaking.
            if (notch == 0 || _nview == null || !_nview.IsValid() || Break.Active) return false;
            // Krąg na słupie: wielkość zmienia panel słupa, nie krąg.
            if (MagiaRuniczna.MagiaHandLimits.InPillar(this))
            {
                MagiaRuniczna.MagiaLog.Once("nudge.pillar.RuneOfJeran",
                    "Kółko na kręgu słupa: wielkość zmienia panel słupa", BepInEx.Logging.LogLevel.Info);
                return false;
            }
            // Zmiana promienia wymaga przejęcia właściciela ZDO.
            if (!MagiaRuniczna.MagiaOwn.Claim(_nview))
            {
                MagiaRuniczna.MagiaLog.Once("nudge.owner.RuneOfJeran",
                    "Kółko na kręgu: nie udało się przejąć kręgu (właściciel ZDO inny)",
                    BepInEx.Logging.LogLevel.Info);
                return false;
            }
            // The allowed radius range depends on the level.
            float rMin = RuneOfJeranPlugin.RadiusBaseFor(Level), rMax = RuneOfJeranPlugin.RadiusMaxFor(Level);
            float step = RuneOfJeranPlugin.WheelSizeStep != null ? RuneOfJeranPlugin.WheelSizeStep.Value : 0.1f;
            // Step example: rMin 4, rMax 8 and step 0.1 give (8 - 4) × 0.1 = 0.4 per notch, with
            // at least 0.25. Two notches up from 7.5 reach 8.3, which is clamped to 8.
            float next = Mathf.Clamp(Radius + notch * Mathf.Max(0.25f, (rMax - rMin) * step), rMin, rMax);
            // Changes below 0.04, such as a nudge at a bound, return false and write nothing to
            // the ZDO.
            if (Mathf.Abs(next - Radius) < 0.04f) return false;
            // The local value updates at once; Tick rereads the ZDO every frame, so the written
            // value is the one that lasts.
            Radius = next;
            try { _nview.GetZDO().Set(ZRadius, next); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("GrowthZone.TryNudgeRadius#1", ex); }
            return true;
        }

        /// <summary>Czy gracz <paramref name="playerId"/> może zbić strefę.</summary>
        internal bool CanBeDispelledBy(long playerId)
        {
            // Combines the dispel config switches with the stored owner id and the requesting
            // player.
            return MagiaRuniczna.CircleBreak.Allowed(
                RuneOfJeranPlugin.DispelEnabled.Value,
                RuneOfJeranPlugin.DispelOwnOnly.Value,
                OwnerPid, playerId);
        }

        /// <summary>Żądanie zbicia strefy przez gracza.</summary>
        internal void RequestDispel(long playerId)
        {
            Break.Request(playerId);
        }

        /// <summary>Ustawia pulę strefy (autorytatywna wpłata przez CirclePour).</summary>
        internal void SetPouredLocal(float poured)
        {
            Pour.Set(poured);
        }

        /// <summary>Ustawia pulę strefy jako wpłatę płatną (<paramref name="paid"/>).</summary>
        internal void SetPouredPaid(float poured, float paid) { Pour.SetPaid(poured, paid); }

        /// <summary>
        /// Frame time added up on the ZDO owner; it is reset each time it reaches one second and
        /// the plants are driven.
        /// </summary>
        private float _driveAcc;

        // Rozpoczyna pęknięcie kręgu.
        private void StartBreak()
        {
            Break.Begin();
        }

        // Lokalne efekty pęknięcia (dźwięk, rozbłysk, ukrycie granicy).
        private void OnBreak()
        {
            // Callback given to CircleBreak. It marks the zone inactive at once and tells the
            // circle registry it is inactive, so FindCovering and others stop using it during the
            // animation.
            IsActive = false;
            try { MagiaEmptyPoolTimer.Clear(GetInstanceID()); }
            catch (Exception ex) { MagiaLog.Site("GrowthZone.StartBreak#1", ex); }
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.70f, 28f, 0.92f); }
            catch (Exception ex) { MagiaLog.Site("GrowthZone.StartBreak#2", ex); }
            try { RuneCircleCore.SpawnBreakBurst(transform.position, RuneVisual.RingColor); }
            catch (Exception ex) { MagiaLog.Site("GrowthZone.StartBreak#3", ex); }
            try { RuneCircleCore.Upsert(RuneCircleCore.CircleKind.Jeran, GetInstanceID(),
                GroundCenter, Radius, false, _glyph != null ? _glyph.transform.position.y : Center.y); }
            catch (Exception ex) { MagiaLog.Site("GrowthZone.StartBreak#4", ex); }
            try { _ring.Hide(); }
            catch (Exception ex) { MagiaLog.Site("GrowthZone.StartBreak#5", ex); }
        }

        // `groundPoint` to punkt na ziemi; pivot prefabu ustawiany jest o `GlyphHeight` wyżej.
        public static void Spawn(Vector3 groundPoint, float radius, float duration, int level, float initialPool = 0f)
        {
            // Without the prefab nothing is spawned; only an error is logged.
            if (RuneOfJeranPlugin.ZonePrefab == null)
            {
                RuneOfJeranPlugin.Log.LogError("Brak prefabu strefy Jeran – nie mogę rzucić.");
                return;
            }

            // Ograniczenie liczby jednoczesnych kręgów gracza.
            s_myZones.RemoveAll(v => v == null || !v.IsValid());
            // A config value below 1 still allows one zone.
            int max = Mathf.Max(1, RuneOfJeranPlugin.MaxZonesPerPlayer.Value);
            if (s_myZones.Count >= max)
            {
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        $"Za dużo pól Jeran ({s_myZones.Count}/{max}). Złam stare [prawy przycisk myszy] albo poczekaj.");
                }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("GrowthZone.Spawn#1", ex); }
                return;
            }

            float glyphH = RuneOfJeranPlugin.GlyphHeight.Value;
            // The prefab pivot holds the glyph, so it sits GlyphHeight above the ground point;
            // GroundCenter reverses this offset.
            Vector3 pos = groundPoint + Vector3.up * glyphH;
            GameObject go = UnityEngine.Object.Instantiate(RuneOfJeranPlugin.ZonePrefab, pos, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            // A prefab that did not get a valid network view is destroyed, and the ZDO is never
            // written.
            if (nv == null || !nv.IsValid())
            {
                RuneOfJeranPlugin.Log.LogWarning("ZNetView strefy niepoprawny – usuwam.");
                UnityEngine.Object.Destroy(go);
                return;
            }
            ZDO zdo = nv.GetZDO();
            zdo.Set(ZRadius, radius);
            // Durations below 0 become 0. Tick treats any value of 0.5 or less as a circle that
            // lasts until dispelled.
            zdo.Set(ZDuration, Mathf.Max(0f, duration));
            // Start time in network milliseconds; Tick treats 0 as not set and reports elapsed
            // time as 0.
            zdo.Set(ZStartMs, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            zdo.Set(ZLevel, level);
            // The initial pool goes through the same clamp that CirclePour uses for later writes.
            zdo.Set(ZPoured, MagiaRuniczna.MagiaLimits.FehuJeranClamp(initialPool));
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, true);
            // With no local player the owner key is left out, and OwnerPid then reads 0.
            if (Player.m_localPlayer != null)
                zdo.Set(ZOwnerPid, (long)Player.m_localPlayer.GetPlayerID());
            s_myZones.Add(nv);
        }

        public static GameObject CreatePrefab()
        {
            // The prefab name must stay stable, because peers spawn the zone by this registered
            // prefab.
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab("RuneOfJeran_Zone", true);
            if (go == null) throw new Exception("CreateEmptyPrefab zwrócił null");

            // Usuwa kolizje i renderer pustego prefabu.
            foreach (var col in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(col);
            var mr = go.GetComponent<MeshRenderer>();
            if (mr) UnityEngine.Object.DestroyImmediate(mr);
            var mf = go.GetComponent<MeshFilter>();
            if (mf) UnityEngine.Object.DestroyImmediate(mf);

            MagiaRuniczna.MagiaShipPin.Attach(go);
            go.AddComponent<MagiaRuniczna.MagiaSurfaceCircle>();

            ZNetView nv = go.GetComponent<ZNetView>();
            // Persistent, so the zone's ZDO and its state survive saving and reloading.
            nv.m_persistent = true;
            nv.m_distant = false;
            nv.m_type = ZDO.ObjectType.Default;
            nv.m_syncInitialScale = false;

            // The glyph is optional; if building it throws, the zone still registers without one,
            // and every glyph use checks for null.
            try { MagiaRuneDisplay.FloatingGlyph(go.transform, 0.6f, MagiaRuneId.Jeran, "JeranGlyph"); }
            catch (Exception ex) { RuneOfJeranPlugin.Log.LogWarning("Glif Jeran pominięty: " + ex.Message); }
            MagiaRuniczna.CirclePrefab.Glow(go, new Color(0.50f, 0.78f, 0.38f), 0.18f, 4.5f, 0f);

            // Added after the glyph and light so that its Awake can find them as children.
            go.AddComponent<GrowthZone>();

            PrefabManager.Instance.AddPrefab(go);
            RuneOfJeranPlugin.Log.LogInfo("Zarejestrowano prefab sieciowy RuneOfJeran_Zone");
            return go;
        }

        internal bool ContainsPoint(Vector3 worldPos)
        {
            Vector3 d = worldPos - GroundCenter;
            // Vertical distance counts only 0.35 as much. With radius 4, a point 10 above the
            // ground centre still counts, because 10 × 0.35 = 3.5 ≤ 4.
            d.y *= 0.35f;
            return d.magnitude <= Radius;
        }

        /// <summary>
        /// Rozstrzyganie remisu: wcześniejszy ZDOID (UserID, potem ID) wygrywa; brak drugiej strefy = wygrana.
        /// </summary>
        private static bool Earlier(GrowthZone zone, GrowthZone other)
        {
            // A missing rival always loses, so the first candidate can win a tie.
            if (other == null) return true;
            ZNetView a = zone._nview;
            ZNetView b = other._nview;
            // If either view is invalid, the zone does not count as earlier.
            if (a == null || b == null || !a.IsValid() || !b.IsValid())
                return false;
            ZDOID idA = a.GetZDO().m_uid;
            ZDOID idB = b.GetZDO().m_uid;
            // Compares the ZDO ids by UserID first, then by ID.
            return (idA.UserID < idB.UserID) || (idA.UserID == idB.UserID && idA.ID < idB.ID);
        }

        /// <summary>
        /// Najsilniejszy aktywny krąg Jeran pokrywający punkt (wg `TimeMultiplier`), albo <c>null</c>.
        /// </summary>
        internal static GrowthZone FindCovering(Vector3 worldPos)
        {
            GrowthZone best = null;
            // Starting at 1 means zones with a multiplier below 1 are never chosen. A zone at
            // exactly 1 ties the start, and Earlier(z, null) makes it win.
            float bestMul = 1f;
            List<GrowthZone> all = s_all;
            for (int i = 0; i < all.Count; i++)
            {
                GrowthZone z = all[i];
                // Inactive or breaking zones are skipped, so expired circles stop affecting
                // plants.
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (!z.ContainsPoint(worldPos)) continue;
                float mul = z.TimeMultiplier;
                // Silniejszy mnożnik wygrywa; przy remisie wcześniejszy krąg.
                if (mul > bestMul || (mul == bestMul && Earlier(z, best)))
                {
                    bestMul = mul;
                    best = z;
                }
            }
            return best;
        }

        // Pętla strefy: odczyt ZDO, czas życia, pęknięcie, prezentacja i drenaż puli u właściciela ZDO.
        private void Tick()
        {
            // An invalid view or missing network counts as inactive, and nothing else runs.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) { IsActive = false; return; }

            ZDO zdo = _nview.GetZDO();

            // The ZDO flag makes every peer run the break once; Break.Active keeps it from
            // restarting each frame.
            if (zdo.GetBool(ZDispelled, false) && !Break.Active)
                StartBreak();

            // Defaults to 4 if the key is missing; radii below 0.5 are raised to 0.5.
            Radius = Mathf.Max(0.5f, zdo.GetFloat(ZRadius, 4f));
            float duration = zdo.GetFloat(ZDuration, 0f);
            Level = Mathf.Max(1, zdo.GetInt(ZLevel, 1));

            float serverPoured = Mathf.Max(0f, zdo.GetFloat(ZPoured, PouredEitr));
            // While CirclePour holds a local write, the larger of the local and ZDO values is
            // kept. For example, local 30 against a ZDO value of 20 stays 30 until the ZDO catches
            // up.
            if (Pour.Holding) PouredEitr = Mathf.Max(PouredEitr, serverPoured);
            else PouredEitr = serverPoured;

            long startMs = zdo.GetLong(ZStartMs, 0L);
            double nowMs = ZNet.instance.GetTimeSeconds() * 1000.0;
            // Elapsed seconds on the network clock, so all peers agree on how old the zone is.
            float elapsed = startMs > 0 ? (float)((nowMs - startMs) / 1000.0) : 0f;
            // Durations of 0.5 s or less mean the circle lasts until it is dispelled.
            IsUntilDispel = duration <= 0.5f;
            float remaining;
            if (IsUntilDispel)
            {
                remaining = float.PositiveInfinity;
                _cachedDuration = 0f;
                _cachedRemaining = remaining;
            }
            else
            {
                remaining = duration - elapsed;
                _cachedDuration = Mathf.Max(1f, duration);
                _cachedRemaining = remaining;
            }

            if (Break.Active)
            {
                // Break progress runs from 0 to 1 over BreakSeconds of local time; fade is its
                // inverse.
                float p = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
                float fade = 1f - p;
                // Animacja pęknięcia; właściciel usuwa obiekt po jej końcu.
                if (_glyph != null) _glyph.SetFade(fade);
                // Passing false only hides the rings, so the zero origin is never drawn.
                try { if (_motes != null) _motes.Tick(Vector3.zero, false, 1f); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfJeran/GrowthZone.Tick#1", ex); }
                if (_ambient != null) _ambient.volume = 0f;
                if (_glow)
                {
                    _glow.intensity = 0.30f * fade;
                }
                // Only the owner destroys the networked object, once the animation is complete.
                if (_nview.IsOwner() && p >= 1f && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // Koniec ograniczonego czasu zbija krąg.
            if (!IsUntilDispel && remaining <= 0f)
            {
                IsActive = false;
                if (_nview.IsOwner())
                {
                    StartBreak();
                    zdo.Set(ZDispelled, true);
                }
                else if (!Break.Active)
                {
                    StartBreak();
                }
                return;
            }
            IsActive = true;

            // Lifetime, idle-drain, rescue and empty-pool checks change the ZDO, so they run only
            // on the owner.
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, _nview.IsOwner());
            if (_nview.IsOwner() && MagiaRuniczna.CircleLifetime.LifetimeExceeded(zdo))
            {
                zdo.Set(ZDispelled, true); StartBreak();
                return;
            }

            if (_nview.IsOwner() && MagiaRuniczna.CircleLifetime.TickIdleDrain(zdo, PouredEitr, out float idleNew))
                SetPouredLocal(idleNew);

            if (_nview.IsOwner())
            {
                // The rescued amount is written only if it is larger than the current pool.
                float rescued = MagiaRuniczna.CircleLifetime.Rescue(transform.position, PouredEitr);
                if (rescued > PouredEitr + 0.001f)
                    SetPouredLocal(rescued);
            }

            // Wyczerpana pula zbija krąg.
            if (_nview.IsOwner() && MagiaRuniczna.CircleLifetime.ShouldVanishEmpty(PouredEitr))
            {
                zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }

            // Narastanie formy przez pierwsze 0.7 s życia strefy.
            float forming = Mathf.Clamp01(elapsed / 0.7f);
            float glyphGain = 0.22f + 0.38f * Saturation;
            // Glyph gain runs from 0.22 to 0.60 with Saturation. The result never drops below
            // 0.55, so the glyph is never dimmer than that before presence is applied.
            float glyphFade = Mathf.Max(0.55f, forming * glyphGain);

            float urgency = 0f;
            // Urgency is computed only for circles with an end, from the fraction of time left.
            if (!IsUntilDispel && _cachedDuration > 0.5f)
                urgency = MagiaRuniczna.RuneCircleCore.UrgencyFromRemainingFrac(
                    Mathf.Clamp01(_cachedRemaining / _cachedDuration));

            if (_ringBornAt < 0f) _ringBornAt = Time.time;
            // The last argument is true during the ring's first 1.8 s.
            _presence = _pres.Tick(GroundCenter, Radius,
                _glyph != null && _glyph.m_glyphPivot != null
                    ? _glyph.m_glyphPivot.position : Vector3.zero,
                GetInstanceID(), OwnerPid, Time.time - _ringBornAt < 1.8f);

            bool iAmHovering = false, iAmPouring = false;
            try { iAmHovering = MagiaRuniczna.RuneCircleCore.IsHoverHighlighted(GetInstanceID()); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfJeran/GrowthZone.Tick#2", ex); }
            try { iAmPouring = MagiaRuniczna.RuneCircleCore.IsPourHighlighted(GetInstanceID()); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfJeran/GrowthZone.Tick#3", ex); }

            if (_glyph != null)
            {
                _glyph.SetFade(MagiaRuniczna.CirclePresence.Glyph(glyphFade, _presence));
                _glyph.SetUrgency(urgency);
                Transform gt = _glyph.transform;
                if (iAmHovering != _lastGlyphHover || iAmPouring != _lastGlyphPour)
                {
                    _lastGlyphHover = iAmHovering;
                    _lastGlyphPour = iAmPouring;
                    MagiaRuniczna.CircleGlyphScale.Apply(gt, iAmHovering, iAmPouring);
                }
                // Bob amplitude runs from 0.03 to 0.09 and its angular speed from 0.9 to 8.9 as
                // urgency goes from 0 to 1.
                float bob = 0.03f + urgency * 0.06f;
                gt.localPosition = new Vector3(
                    0f,
                    Mathf.Sin(Time.time * (0.9f + urgency * 8f) + _seed) * bob,
                    0f);
            }

            if (_glow)
            {
                // Range is three quarters of the radius, but at least 2.5: radius 8 gives 6, and
                // radius 2 gives 2.5.
                _glow.range = Mathf.Max(2.5f, Radius * 0.75f);
                _glow.intensity = (0.06f + 0.22f * Saturation) * forming;
                _glow.color = Color.Lerp(new Color(0.40f, 0.62f, 0.32f), new Color(0.70f, 0.88f, 0.38f), Saturation);
            }

            if (_ambient != null)
            {
                const float SoundBase = 0.14f;
                float target = RuneSounds.Volume * SoundBase * forming * (0.35f + BreakSeconds * Saturation);
                _ambient.maxDistance = Mathf.Max(8f, Radius * 1.4f);
                _ambient.volume = Mathf.MoveTowards(_ambient.volume, target, Time.deltaTime / 0.4f);
            }

            // One cast chime per instance, once forming passes 0.2, which is about 0.14 s after
            // the start.
            if (!_chimeDone && forming > 0.2f)
            {
                _chimeDone = true;
                try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, transform.position, BreakSeconds, 22f, 1.05f); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfJeran/GrowthZone.Tick#4", ex); }
            }

            // A slow breathing factor between 0.88 and 1.0 for the boundary alpha.
            float breath = 0.94f + 0.06f * Mathf.Sin(Time.time * 0.75f + _seed);
            float visP = MagiaRuniczna.RuneCircleCore.RingVisPresence(
                iAmHovering || iAmPouring,
                Time.time - _ringBornAt, _presence) * forming;
            // Granica kręgu na ziemi; poniżej 0.02 chowana.
            if (visP < 0.02f) _ring.Hide();
            else _ring.Show(transform.position, Radius,
                MagiaRuniczna.RuneCircleCore.BoundaryAlpha(RuneOfJeranPlugin.BoundaryAlpha.Value, visP, breath),
                MagiaRuniczna.RuneCircleCore.BoundaryWidth(RuneOfJeranPlugin.BoundaryWidth.Value),
                RuneVisual.RingColor);

            try
            {
                // Motes centre on the glyph when there is one, otherwise on the pivot.
                if (_motes != null) _motes.Tick(_glyph != null ? _glyph.transform.position : transform.position, IsActive && !Break.Active, _presence);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfJeran/GrowthZone.Tick#5", ex); }
            try
            {
                // Re-registers every frame under this instance id, so the registry follows changes
                // to radius and height.
                MagiaRuniczna.RuneCircleCore.Upsert(
                    MagiaRuniczna.RuneCircleCore.CircleKind.Jeran, GetInstanceID(),
                    GroundCenter, Radius, IsActive,
                    _glyph != null ? _glyph.transform.position.y : Center.y);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfJeran/GrowthZone.Tick#6", ex); }

            // Przyspieszanie wzrostu i drenaż puli: raz na sekundę u właściciela ZDO.
            if (_nview.IsOwner())
            {
                float dt = Time.deltaTime;
                _driveAcc += dt;
                // Plants are driven in steps of at least one second, and the whole time gathered
                // is passed on.
                if (_driveAcc >= 1.0f)
                {
                    float acc = _driveAcc;
                    _driveAcc = 0f;
                    int targets = GrowthPatch.DriveZone(this, acc);
                    if (targets > 0 && PouredEitr > 0.001f)
                    {
                        // The cost grows with the speed-up above 1 and with the number of plants
                        // driven. For example, DrainK 0.01, TimeMultiplier 3, 5 targets and 1.02 s
                        // give 0.01 × 2 × 5 × 1.02 = 0.102 before the cap.
                        float rate = MagiaRuniczna.MagiaPoolDrainCaps.Cap(
                            RuneOfJeranPlugin.DrainK.Value * Mathf.Max(0f, TimeMultiplier - 1f) * targets * acc, 0.5f, acc);
                        if (rate > 0.0001f)
                        {
                            // The pool cannot go below 0; a cost larger than the pool empties it.
                            float headroom = Mathf.Max(0f, PouredEitr - rate);
                            // Only drops larger than 0.00005 are logged and written.
                            if (headroom < PouredEitr - 0.00005f)
                            {
                                MagiaRuniczna.MagiaPoolDiag.Circle(transform.position, "Jera",
                                    "przyspieszanie wzrostu", PouredEitr - headroom);
                                SetPouredLocal(headroom);
                            }
                        }
                    }
                }
            }
        }
    }
}
