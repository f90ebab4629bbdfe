/*
 * Maintains a networked, timed protective circle whose settings live in its ZDO. Spawn writes
 * radius, duration, start time in milliseconds, level and the caster's player id, and keeps a
 * per-client list capped at MaxZonesPerPlayer. Every frame, Update runs Tick, which rereads those
 * values, computes the remaining time, and drives the glyph, boundary ring, inner timer ring and
 * dome; it also reports the circle to RuneCircleCore. When time runs out or the dispelled flag is
 * set, the break sequence fades the zone and the owner destroys it. Extend and drain requests
 * reach the ZDO owner by RPC and move the stored start time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using MagiaRuniczna;

namespace RuneOfShelter
{
    /// <summary>Strefa schronienia postawiona rzuconą runą.</summary>
    public class ShelterZone : MonoBehaviour
    {
        /// <summary>
        /// Every live zone on this client, added in Awake and removed in OnDestroy; the static
        /// queries walk it and skip zones that are inactive or dispelling.
        /// </summary>
        internal static readonly List<ShelterZone> s_all = new List<ShelterZone>();

        // network
        public const string ZRadius = "ros_radius";
        public const string ZDuration = "ros_duration";
        /// <summary>
        /// Network time in milliseconds when the zone began; 0 means unset, and Tick then treats
        /// elapsed time as 0 while ApplyDrainLocal does nothing.
        /// </summary>
        public const string ZStartMs = "ros_start_ms";
        public const string ZLevel = "ros_level";
        /// <summary>
        /// Caster's player id, written only when a local player exists; read through OwnerPid for
        /// dispel permission and for IsLocalPlayerInOwnShelter.
        /// </summary>
        public const string ZOwnerPid = "ros_owner_pid";

        /// <summary>
        /// Persistent flag: Tick starts the break whenever it is set, so a client that joins or
        /// reconnects after expiry still plays the break instead of showing a live zone.
        /// </summary>
        public const string ZDispelled = "ros_dispelled";
        public const string RpcDispel = "RoS_Dispel";
        public const string RpcExtend = "RoS_Extend";
        public const string RpcDrain = "RoS_Drain";
        /// <summary>
        /// Length of the break fade in seconds; it is also the floor of the "all" visibility factor
        /// in Tick, so that factor never drops below 0.55.
        /// </summary>
        public const float BreakSeconds = 0.55f;
        /// <summary>
        /// Hover state last applied to the glyph scale, so CircleGlyphScale.Apply runs only when
        /// the hover state changes, not every frame.
        /// </summary>
        private bool _lastGlyphHover;

        // state
        internal bool IsActive { get; private set; }
        internal int Level { get; private set; }
        internal float Radius { get; private set; }
        /// <summary>
        /// Set on the first active Tick; the age since then decides the 1.8 s growth flag for
        /// presence and feeds ring visibility.
        /// </summary>
        private float _ringBornAt = -1f;   // pierwszy rysunek pierścienia (nabór po stawianiu)
        // Obecność runy na powierzchni (narastanie/zanikanie).
        private readonly CirclePresence _pres = new CirclePresence(true);
        private float _presence;
        // Przyciemnienie nakładki kolorystycznej postaci w strefie.
        private readonly CircleLightDim _lightDim = new CircleLightDim();

        // components
        private ZNetView _nview;
        private RuneGlyphOrb _glyph;
        private AudioSource _ambient;
        private bool _chimeDone;
        private readonly SurfaceRing _ring = new SurfaceRing("ShelterBoundary");
        private readonly SurfaceRing _timerRing = new SurfaceRing("ShelterTimer");
        private CircleBreak _breakObj;
        /// <summary>
        /// Created lazily because it binds instance methods; the first access, in Awake, registers
        /// the dispel RPC on the view.
        /// </summary>
        private CircleBreak Break =>
            _breakObj ?? (_breakObj = new CircleBreak(
                RpcDispel, ZDispelled, BreakSeconds,
                CanBeDispelledBy,
                OnBreak, "ShelterZone.OnBreak"));

        private float _seed;

        // dome visual (translucent half sphere)
        private Transform _dome;
        private Material _domeMat;
        private const float DomeAlpha = 0.022f;
        private const float RingWidthScale = 0.32f;
        private const float TimerRingWidthScale = 0.28f;
        /// <summary>
        /// Uses the values cached by the last Tick, so it lags by at most a frame; it reports 0
        /// while inactive or breaking, and negative leftovers are clamped to 0.
        /// </summary>
        internal float RemainingSeconds => IsActive && !Break.Active ? Mathf.Max(0f, _cachedRemaining) : 0f;
        internal float DurationSeconds => Mathf.Max(1f, _cachedDuration);
        /// <summary>
        /// Example: 30 s left of a 60 s duration gives 0.5; the duration getter is at least 1, so
        /// the division is always defined.
        /// </summary>
        internal float RemainingFraction => DurationSeconds > 0.01f ? Mathf.Clamp01(RemainingSeconds / DurationSeconds) : 0f;

        private float _cachedRemaining;
        private float _cachedDuration = 1f;

        // =====================================================================
        internal Vector3 Center => transform.position;
        /// <summary>
        /// The object sits GlyphHeight above the cast point (see Spawn), so subtracting it recovers
        /// the ground point used for containment and ring placement.
        /// </summary>
        internal Vector3 GroundCenter => transform.position - Vector3.up * RuneOfShelterPlugin.GlyphHeight.Value;

        internal bool IsDispelling => Break.Active;
        /// <summary>
        /// Returns 0 when the view is missing or invalid, or when no owner id was stored.
        /// </summary>
        internal long OwnerPid =>
            _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(ZOwnerPid, 0L) : 0L;

        // --------------------------------------------- lifecycle
        private static readonly List<ZNetView> s_myZones = new List<ZNetView>();

        /// <summary>
        /// Registration order matters: the zone joins s_all, then the dispel, extend and drain RPCs
        /// are bound to the view, and the glyph starts fully faded so Tick can raise it with
        /// presence.
        /// </summary>
        private void Awake()
        {
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Shelter, () => Radius);
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            _seed = UnityEngine.Random.value * 100f;

            if (_nview != null)
            {
                Break.Register(_nview);
                _nview.Register<float>(RpcExtend, RPC_Extend);
                // Drain RPC handler: only the ZDO owner acts, and non-finite values from the
                // network are dropped; ApplyDrainLocal then rejects amounts at or below 0.01 or
                // above 3600.
                _nview.Register<float>(RpcDrain, (long s, float sec) =>
                {
                    if (_nview != null && _nview.IsValid() && _nview.IsOwner() &&
                        MagiaRuniczna.MagiaTx.Finite(sec))
                        ApplyDrainLocal(sec);
                });
            }

            _glyph = GetComponentInChildren<RuneGlyphOrb>(true);
            if (_glyph != null) { _glyph.MakeUnique(); _glyph.SetFade(0f); }

            try
            {
                _ambient = null;
            }
            catch (Exception e)
            {
                RuneOfShelterPlugin.Log.LogWarning("Dźwięk strefy pominięty: " + e.Message);
                _ambient = null;
            }

            try
            {
                // A dome failure is logged and the zone keeps working without the dome.
                BuildDome();
            }
            catch (Exception e)
            {
                RuneOfShelterPlugin.Log.LogWarning("Kopuła pominięta: " + e.Message);
            }
        }

        /// <summary>
        /// Each cleanup step is wrapped on its own, so one failure still lets the remaining steps
        /// run; the dome material was created with new Material, so it is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            s_all.Remove(this);
            try { MagiaRuniczna.RuneCircleCore.Remove(GetInstanceID()); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.OnDestroy#1", e); }
            try { _ring.Dispose(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.OnDestroy#2", e); }
            try { _timerRing.Dispose(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.OnDestroy#3", e); }
            if (_domeMat) Destroy(_domeMat);
        }

        /// <summary>
        /// Errors are logged once under a fixed key, so an exception repeated every frame does not
        /// flood the log.
        /// </summary>
        private void Update()
        {
            try
            {
                Tick();
                _ring.Tick();
                _timerRing.Tick();
            }
            catch (Exception e)
            {
                MagiaLog.Once(RuneOfShelterPlugin.Log, "shelter.zone.update", "Błąd strefy schronienia: " + e, LogLevel.Error);
            }
        }

        private void Tick()
        {
            // Without a valid view or network the zone counts as inactive, so FindCovering and the
            // other queries ignore it.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
            { IsActive = false; return; }

            var zdo = _nview.GetZDO();

            // Trwałe ros_dispelled: po reconnect rozproszenie nie znika.
            if (zdo.GetBool(ZDispelled, false) && !Break.Active)
                StartBreak();

            // Missing or bad ZDO values fall back and are clamped: radius at least 0.5 (default
            // 4), duration at least 1 s (default 60), level at least 1.
            Radius = Mathf.Max(0.5f, zdo.GetFloat(ZRadius, 4f));
            float duration = Mathf.Max(1f, zdo.GetFloat(ZDuration, 60f));
            Level = Mathf.Max(1, zdo.GetInt(ZLevel, 1));

            long start = zdo.GetLong(ZStartMs, 0L);
            double now = ZNet.instance.GetTimeSeconds() * 1000.0;
            // Example: a start of 100000 ms and a now of 130500 ms give 30.5 s elapsed; with a 60
            // s duration, 29.5 s remain.
            float elapsed = start > 0L ? (float)((now - start) / 1000.0) : 0f;
            float remaining = duration - elapsed;
            _cachedDuration = duration;
            _cachedRemaining = remaining;
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, _nview.IsOwner());
            // Once the shared lifetime limit is exceeded, remaining is forced to 0, which sends
            // this Tick into the expiry branch below.
            if (MagiaRuniczna.CircleLifetime.LifetimeExceeded(zdo))
            {
                remaining = 0f;
                _cachedRemaining = 0f;
            }

            // Break branch: the glyph fades linearly over BreakSeconds, so 0.275 s in the fade is
            // 0.5. Only the owner destroys the network object when the fade completes; other
            // clients keep it until that destroy reaches them.
            if (Break.Active)
            {
                float breakT = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
                float fade = 1f - breakT;
                if (_glyph != null) _glyph.SetFade(fade);
                if (_ambient != null) _ambient.volume = 0f;
                if (_nview.IsOwner() && breakT >= 1.0f && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // Expiry: the owner starts the break and stores the dispelled flag in the ZDO, so
            // other and reconnecting clients follow; a non-owner starts its own local break
            // without writing the ZDO.
            if (remaining <= 0f)
            {
                IsActive = false;
                if (_nview.IsOwner() && !Break.Active)
                {
                    // Wygaśnięcie strefy – rozpocznij przerywanie i utrwal flagę rozproszenia.
                    StartBreak();
                    zdo.Set(ZDispelled, true);
                    return;
                }

                // widok klienta: gdy trwałe ros_dispelled już tu dotarło po reconnect, odpal iskry
                if (!Break.Active) StartBreak();
                return;
            }

            IsActive = true;

            // INTRO: the zone appears immediately (charging)
            float intro = Mathf.Clamp01(elapsed / 0.7f);
            // frakcja pozostałego czasu
            float timerFrac = duration > 0.01f ? Mathf.Clamp01(remaining / duration) : 0f;

            // Zbliża się wygaśnięcie: progi w jednostkach
            float ShelterWarnUnits = MagiaRuniczna.CircleLifetime.WarnUnits;
            // Urgency comes from the units of time left at this level, measured against the shared
            // warning threshold; it speeds up and enlarges the glyph bob below.
            float S_urgency = RuneCircleCore.UrgencyFromUnits(
                        RuneOfShelterPlugin.UnitsLeft(remaining, duration, Level),
                        ShelterWarnUnits);

            // Because BreakSeconds is 0.55, all is max(0.55, intro): at 0.35 s it is 0.55, and
            // from 0.7 s onward it is 1.
            float all = Mathf.Max(BreakSeconds, intro);
            if (_ringBornAt < 0f) _ringBornAt = Time.time;
            // Obecność: runa na powierzchni (kropla wzrasta do pełnego kontura).
            _presence = _pres.Tick(GroundCenter, Radius,
                _glyph != null && _glyph.m_glyphPivot != null ? _glyph.m_glyphPivot.position : Vector3.zero,
                GetInstanceID(), OwnerPid, Time.time - _ringBornAt < 1.8f);
            _lightDim.Apply(this, 0.5f, _presence);

            if (_glyph != null)
            {
                _glyph.SetFade(CirclePresence.Glyph(all, _presence));
                _glyph.SetUrgency(S_urgency);
                var partPivot = _glyph.transform;
                bool wantHov = false;
                try { wantHov = RuneCircleCore.IsHoverHighlighted(GetInstanceID()); } catch (Exception e) { MagiaLog.Site("RuneOfShelter/ShelterZone.Tick#1", e); }
                if (wantHov != _lastGlyphHover)
                {
                    _lastGlyphHover = wantHov;
                    CircleGlyphScale.Apply(partPivot, wantHov);
                }
                // At urgency 0 the glyph bobs by 0.03 at speed 0.7; at urgency 1, by 0.05 at speed
                // 1.05. The seed shifts the phase per zone.
                float floatAmp = 0.03f + S_urgency * 0.02f;
                partPivot.localPosition = new Vector3(0f, Mathf.Sin(Time.time * (0.7f + S_urgency * 0.35f) + _seed) * floatAmp, 0f);
            }

            if (_ambient != null)
            {
                // Volume moves toward its target at 1/0.4 per second, so a full 0-to-1 change
                // takes 0.4 s; the audible distance is at least 8 or 1.4 times the radius.
                float target = RuneSounds.Volume * 0.2f * all;
                _ambient.maxDistance = Mathf.Max(8f, Radius * 1.4f);
                _ambient.volume = Mathf.MoveTowards(_ambient.volume, target, Time.deltaTime / 0.4f);
            }

            // Plays once per instance, after intro passes 0.2, which is 0.14 s after the start.
            if (!_chimeDone && intro > 0.2f)
            {
                _chimeDone = true;
                try
                {
                    RuneSounds.PlayAt(RuneSounds.Kind.Cast, transform.position, BreakSeconds, 22f, 1.05f);
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterZone.Tick#2", e); }
            }


            // Pierścień granicy:
            bool ShelterHover = false;
            try
            {
                ShelterHover = RuneCircleCore.IsHoverHighlighted(GetInstanceID());
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterZone.Tick#3", e); }

            // Slow pulse between 0.88 and 1.0, phase-shifted by the seed.
            float rPulse = 0.94f + 0.06f * Mathf.Sin(Time.time * 0.75f + _seed);

            float S_ringVis = RuneCircleCore.RingVisPresence(ShelterHover, Time.time - _ringBornAt, _presence) * all;
            // Below 0.02 visibility the boundary ring is hidden instead of drawn almost invisibly.
            if (S_ringVis < 0.02f) { _ring.Hide(); }
            else
            {
                float bAlpha = RuneCircleCore.BoundaryAlpha(RuneOfShelterPlugin.BoundaryAlpha.Value, S_ringVis, rPulse);
                _ring.Show(transform.position, Radius, bAlpha,
                           RuneCircleCore.BoundaryWidth(RuneOfShelterPlugin.BoundaryWidth.Value),
                           RuneVisual.RingColor);
            }

            // Reports the circle to the shared registry each active frame under this instance id;
            // the glyph height falls back to the zone's own height.
            try { RuneCircleCore.Upsert(RuneCircleCore.CircleKind.Shelter, GetInstanceID(), GroundCenter, Radius,
                                        IsActive,
                                        _glyph != null ? _glyph.transform.position.y : Center.y); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterZone.Tick#4", e); }

            // Pierścień WEWNĄTRZ obszaru = pozostały czas runy, ciągły ułamek 1.0->0.0.
            float timerFill = MagiaPillarTimerRules.Fraction(zdo.GetBool("magia_slup", false), timerFrac);
            float timerR = Mathf.Max(0.12f, Radius * timerFill);
            Color timerColor = Color.Lerp(RuneVisual.RingColor, new Color(0.55f, 0.72f, 0.85f, 1f), 0.35f);
            // Timer ring opacity is 36% of the configured boundary alpha, further scaled from 0.75
            // at expiry to 1.0 at full time.
            float timerAlpha = Mathf.Clamp01(RuneOfShelterPlugin.BoundaryAlpha.Value * 0.36f * all * (0.75f + 0.25f * timerFrac));
            _timerRing.Show(transform.position, timerR, timerAlpha,
                            RuneOfShelterPlugin.BoundaryWidth.Value * TimerRingWidthScale,
                            timerColor, true);

            if (_dome != null && RuneOfShelterPlugin.ShowDome.Value)
            {
                _dome.gameObject.SetActive(all > 0.05f);
                // The sphere is sized to a diameter of twice the radius and flattened vertically
                // to 0.82 of that.
                float d = Radius * 2f;
                _dome.localScale = new Vector3(d, d * 0.82f, d);
                if (_domeMat != null)
                {
                    Color c = RuneVisual.HaloColor;
                    float pulse = 0.88f + 0.12f * Mathf.Sin(Time.time * 0.7f + _seed);
                    // Dome alpha combines the base 0.022, the intro factor, a 0.88–1.0 pulse and
                    // the presence multiplier.
                    c.a = DomeAlpha * all * pulse * MagiaRuniczna.CirclePresence.Mul(0.5f, _presence);
                    MagiaRuniczna.FxUtil.SetMatColor(_domeMat, c);
                }
            }
        }

        // --------------------------------------------- queries / actions
        internal bool CanBeDispelledBy(long playerId)
        {
            // Permission depends on the dispel config switches plus the zone owner and the
            // requesting player id.
            return CircleBreak.Allowed(
                RuneOfShelterPlugin.DispelEnabled.Value, RuneOfShelterPlugin.DispelOwnOnly.Value,
                OwnerPid, playerId);
        }

        /// <summary>
        /// Handled by CircleBreak, which was built with the dispel RPC name and the persistent
        /// dispelled key.
        /// </summary>
        internal void RequestDispel(long playerId) { Break.Request(playerId); }

        /// <summary>RPC: aktualizacja strefy tylko u właściciela.</summary>
        private void RPC_Extend(long sender, float addSeconds)
        {
            // Only the ZDO owner changes the timing; the same RPC reaching a non-owner is ignored.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            ApplyExtendLocal(addSeconds);
        }

        // --------------------------------------------- break FX (sparks fly outward, then stop)
        private void StartBreak()
        {
            Break.Begin();
        }

        /// <summary>
        /// Callback handed to CircleBreak: it marks the zone inactive, plays the break sound and
        /// burst, reports the circle as inactive to the registry, and hides both rings and the
        /// dome. Each effect is wrapped separately.
        /// </summary>
        private void OnBreak()
        {
            IsActive = false;
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.7f, 28f, 0.92f); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.StartBreak#1", e); }

            // Rozbłysk gdy runa się rozpada: jedna sygnatura wszystkich kręgów
            try { MagiaRuniczna.RuneCircleCore.SpawnBreakBurst(base.transform.position, RuneVisual.RingColor); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.StartBreak#2", e); }

            try { MagiaRuniczna.RuneCircleCore.Upsert(RuneCircleCore.CircleKind.Shelter, GetInstanceID(), GroundCenter, Radius, false, _glyph != null ? _glyph.transform.position.y : Center.y); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.StartBreak#3", e); }
            try { _ring.Hide(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.StartBreak#4", e); }
            try { _timerRing.Hide(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.StartBreak#5", e); }
            if (_dome != null) _dome.gameObject.SetActive(false);
        }

        // --------------------------------------------- factory / network bootstrap
        /// <summary>Spawns a zone for all clients. Called after the rune cast.</summary>
        public static void Spawn(Vector3 groundPoint, float radius, float duration, int level)
        {
            // Without the prefab no zone can be cast; the error is logged and nothing is created.
            if (RuneOfShelterPlugin.ZonePrefab == null)
            {
                RuneOfShelterPlugin.Log.LogError("Brak prefabu strefy – nie mogę rzucić.");
                return;
            }

            // Destroyed views are pruned first. While the cap is reached, the oldest entry is
            // dropped; example: with a cap of 2 and two live zones, the first is removed so the
            // new one fits. It is destroyed only if this client still owns it.
            s_myZones.RemoveAll(v => v == null || !v.IsValid());
            int max = Mathf.Max(1, RuneOfShelterPlugin.MaxZonesPerPlayer.Value);
            while (s_myZones.Count >= max)
            {
                ZNetView old = s_myZones[0];
                s_myZones.RemoveAt(0);
                if (old != null && old.IsValid() && old.IsOwner() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(old.gameObject);
            }

            float h = RuneOfShelterPlugin.GlyphHeight.Value;
            // Raised by GlyphHeight; GroundCenter subtracts the same value to get back to
            // groundPoint.
            Vector3 pos = groundPoint + Vector3.up * h;

            var go = UnityEngine.Object.Instantiate(RuneOfShelterPlugin.ZonePrefab, pos, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            // An instance without a usable view is removed locally right away, so no untracked
            // zone is left behind.
            if (nv == null || !nv.IsValid())
            {
                RuneOfShelterPlugin.Log.LogWarning("ZNetView strefy niepoprawny – usuwam.");
                UnityEngine.Object.Destroy(go);
                return;
            }
            var zdo = nv.GetZDO();
            zdo.Set(ZRadius, radius);
            zdo.Set(ZDuration, duration);
            // Same time base and unit as Tick, which turns this value back into seconds with now
            // minus start divided by 1000.
            zdo.Set(ZStartMs, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, true);
            zdo.Set(ZLevel, level);
            if (Player.m_localPlayer != null) zdo.Set(ZOwnerPid, Player.m_localPlayer.GetPlayerID());

            // Only successfully set up zones count toward the per-player cap.
            s_myZones.Add(nv);
        }

        /// <summary>Procedurally builds the network prefab and registers it with Jotunn.</summary>
        public static GameObject CreatePrefab()
        {
            // Builds the prefab from code: an empty circle object, a floating glyph, a ground glow
            // and this component, then registers it with PrefabManager so network spawning can
            // find it.
            var go = MagiaRuniczna.CirclePrefab.Empty("RuneOfShelter_Zone");

            // Glif Othala unoszący się nad strefą.
            try
            {
                // A failed glyph is only a warning; the prefab is still registered.
                MagiaRuniczna.MagiaRuneDisplay.FloatingGlyph(go.transform, 0.6f, MagiaRuniczna.MagiaRuneId.Shelter, "OthalaGlyph");
            }
            catch (Exception e) { RuneOfShelterPlugin.Log.LogWarning("Glif Othala pominięty: " + e.Message); }

            // bladoblue halo circle on the ground
            CirclePrefab.Glow(go, new Color(0.65f, 0.78f, 0.95f, 1f), 0.3f, 5f, bounce: 0f);

            go.AddComponent<ShelterZone>();
            PrefabManager.Instance.AddPrefab(go);
            RuneOfShelterPlugin.Log.LogInfo("Zarejestrowano prefab sieciowy RuneOfShelter_Zone");
            return go;
        }

        private void BuildDome()
        {
            // When the dome is disabled or no transparent shader is found, _dome stays null and
            // Tick skips all dome work.
            if (!RuneOfShelterPlugin.ShowDome.Value) return;
            string shName;
            Shader sh = MagiaRuniczna.FxUtil.FindTransparentShader(out shName);
            if (sh == null) return;
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "ShelterDome";
            // The collider is removed so the dome does not physically block anything.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, false);
            // Lowered by 15% of GlyphHeight below the glyph-level origin.
            go.transform.localPosition = Vector3.down * RuneOfShelterPlugin.GlyphHeight.Value * 0.15f;
            go.transform.localScale = Vector3.one;

            var r = go.GetComponent<Renderer>();
            _domeMat = new Material(sh) { name = "RoS_Dome", renderQueue = 3001 };
            if (_domeMat.HasProperty("_MainTex")) _domeMat.mainTexture = Texture2D.whiteTexture;
            Color c = RuneVisual.HaloColor;
            c.a = 0.03f;
            MagiaRuniczna.FxUtil.SetMatColor(_domeMat, c);
            r.sharedMaterial = _domeMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _dome = go.transform;
            // Starts hidden; Tick turns it on once the zone is active.
            go.SetActive(false);
        }

        internal void RequestExtend(float addSeconds)
        {
            // Ignored while breaking or for amounts at or below 0.01 s. The owner applies the
            // extension directly; any other client asks the ZDO owner by RPC.
            if (Break.Active || addSeconds <= 0.01f || _nview == null || !_nview.IsValid()) return;
            if (_nview.IsOwner()) ApplyExtendLocal(addSeconds);
            else _nview.InvokeRPC(_nview.GetZDO().GetOwner(), RpcExtend, addSeconds);
        }

        /// <summary>Skraca pozostały czas strefy (konsument rozproszenia/pasma niesprzyjającego).
        /// Przesuwa ZStartMs w przeszłość o <paramref name="seconds"/> – pozostały czas maleje,
        /// pasek i licznik reagują natychmiast na obu klientach.</summary>
        internal void RequestDrain(float seconds)
        {
            // Written as !(seconds > 0.01f), so NaN is rejected too, which a plain <= comparison
            // would let through.
            if (Break.Active || !(seconds > 0.01f) || _nview == null || !_nview.IsValid()) return;
            if (_nview.IsOwner()) ApplyDrainLocal(seconds);
            else _nview.InvokeRPC(_nview.GetZDO().GetOwner(), RpcDrain, seconds);
        }

        private void ApplyDrainLocal(float seconds)
        {
            // Guard: bez niego niepoprawny RPC przesuwałby ZStartMs o dowolnie wiele sekund w przeszłość.
            if (_nview == null || !_nview.IsValid() || !(seconds > 0.01f) || seconds > 3600f) return;
            var zdo = _nview.GetZDO();
            long start = zdo.GetLong(ZStartMs, 0L);
            // An unset start time leaves nothing to shift, so the drain does nothing.
            if (start <= 0L) return;
            // Example: a start of 100000 ms drained by 10 s becomes 90000 ms, so every client's
            // next Tick computes 10 s more elapsed and 10 s less remaining.
            zdo.Set(ZStartMs, start - (long)(seconds * 1000.0));
            // Pushes the changed ZDO at once, so other clients see the shorter timer without
            // waiting for the normal sync.
            try { ZDOMan.instance?.ForceSendZDO(zdo.m_uid); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.ApplyDrainLocal#1", e); }
        }

        private void ApplyExtendLocal(float addSeconds)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Shared helpers using this zone's start and duration keys move the timing, then bound
            // the end against the shared lifetime limit.
            MagiaRuniczna.RuneCircleCore.ApplyExtendShiftStart(_nview.GetZDO(), ZStartMs, ZDuration, addSeconds);
            MagiaRuniczna.CircleLifetime.ClampTimedEnd(_nview.GetZDO(), ZStartMs, ZDuration);
            try { ZDOMan.instance?.ForceSendZDO(_nview.GetZDO().m_uid); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterZone.ApplyExtendLocal#1", e); }
        }

        /// <summary>
        /// The vertical offset counts at 35%, making the test an ellipsoid. Example: with radius 4,
        /// a player 5 m straight above the ground center counts as 1.75 away and is inside, because
        /// the limit is the radius plus 0.35.
        /// </summary>
        internal bool IsPlayerInside(Player p)
        {
            if (p == null) return false;
            var d = p.transform.position - GroundCenter;
            d.y *= 0.35f;
            return d.magnitude <= Radius + 0.35f; // small tolerance so standing on the edge counts
        }

        /// <summary>
        /// Same flattened distance as IsPlayerInside but without the 0.35 tolerance.
        /// </summary>
        internal bool ContainsPoint(Vector3 worldPos)
        {
            Vector3 d = worldPos - GroundCenter;
            d.y *= 0.35f;
            return d.magnitude <= Radius;
        }

        /// <summary>
        /// Picks the active, non-dispelling zone with the highest level around the player; because
        /// of &gt;=, ties go to the later zone in s_all. With no match it returns null and
        /// bestLevel stays 0.
        /// </summary>
        internal static ShelterZone FindCovering(Player p, out int bestLevel)
        {
            bestLevel = 0;
            if (p == null) return null;
            ShelterZone best = null;
            foreach (var z in s_all)
            {
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (!z.IsPlayerInside(p)) continue;
                if (z.Level >= bestLevel) { bestLevel = z.Level; best = z; }
            }
            return best;
        }

        /// <summary>
        /// Like FindCovering but for a world point; zones of level 4 or higher are skipped, so only
        /// levels 1–3 can be returned.
        /// </summary>
        internal static ShelterZone FindBuildBlockAt(Vector3 worldPos, out int level)
        {
            level = 0;
            ShelterZone best = null;
            foreach (var z in s_all)
            {
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.Level >= 4) continue;
                if (!z.ContainsPoint(worldPos)) continue;
                if (z.Level >= level) { level = z.Level; best = z; }
            }
            return best;
        }

        /// <summary>
        /// True only if the local player stands inside an active, non-dispelling zone whose stored
        /// owner id matches their own player id.
        /// </summary>
        internal static bool IsLocalPlayerInOwnShelter()
        {
            var p = Player.m_localPlayer;
            if (p == null) return false;
            long me = p.GetPlayerID();
            foreach (var z in s_all)
            {
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.OwnerPid != me) continue;
                if (z.IsPlayerInside(p)) return true;
            }
            return false;
        }
    }

}
