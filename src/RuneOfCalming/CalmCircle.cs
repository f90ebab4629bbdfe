/*
 * Runs a timed, networked ground circle whose settings live in its ZDO. Spawn instantiates the
 * prefab and writes the radius, attract range, animal cap, duration, start time, level and caster
 * id. Each frame Tick re-reads those keys and drives the glyph, the boundary ring, the light
 * dimming and the sounds from the time left. Only the ZDO owner changes shared state: it sets the
 * dispelled flag on timeout or when the grace time runs out, applies extensions by moving the
 * start time, and destroys the object once the break fade ends. Other clients reach the owner
 * through the dispel and extend RPCs registered in Awake. Inside and range tests measure a
 * vertically flattened distance from the ground-level centre.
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

namespace RuneOfCalming
{
    public class CalmCircle : MonoBehaviour
    {
        // ZDO keys
        public const string ZRadius      = "roc_radius";
        /// <summary>
        /// Tick reads every key with a fallback (radius 5, attract radius+50, max animals 3,
        /// duration 30, level 1), so a missing key yields defaults rather than an error.
        /// </summary>
        public const string ZAttract     = "roc_attract";
        public const string ZMaxAnimals  = "roc_max_animals";
        public const string ZDuration    = "roc_duration";
        /// <summary>
        /// Network time in milliseconds when the circle started; age is now minus this, and
        /// extending the circle pushes it forward.
        /// </summary>
        public const string ZStartMs     = "roc_start_ms";
        public const string ZLevel       = "roc_level";
        public const string ZOwnerPid    = "roc_owner_pid";
        public const string ZDispelled   = "roc_dispelled";
        /// <summary>
        /// Zero means no grace clock is running, meaning no player was inside on the owner's last
        /// check.
        /// </summary>
        public const string ZGraceStartMs = "roc_grace_ms";
        /// <summary>
        /// Both RPC names are registered in Awake on every instance, so any client can send to the
        /// owner.
        /// </summary>
        public const string RpcDispel    = "RoC_Dispel";
        public const string RpcExtend    = "RoC_Extend";

        /// <summary>
        /// Length of the break fade in seconds; the same value also sets the minimum idle fade, the
        /// cast chime volume and the scale of the ring shake.
        /// </summary>
        public const float BreakSeconds = 0.55f;

        /// <summary>
        /// Every instance adds itself in Awake and removes itself in OnDestroy.
        /// </summary>
        internal static readonly List<CalmCircle> s_all = new List<CalmCircle>();

        // Live state, recomputed each Update
        internal bool IsActive { get; private set; }
        internal int  Level { get; private set; }
        internal float Radius { get; private set; }
        internal float AttractRange { get; private set; }
        internal int  MaxAnimals { get; private set; }
        internal Vector3 Center => transform.position;
        /// <summary>Centrum na poziomie gruntu.</summary>
        internal Vector3 GroundCenter => transform.position - Vector3.up * RuneOfCalmingPlugin.GlyphHeight.Value;
        internal bool IsDispelling => Break.Active;
        /// <summary>
        /// Player id of the caster as written by Spawn, not the ZDO owner; 0 when the view is
        /// invalid or the key was never set.
        /// </summary>
        internal long OwnerPid
        {
            get
            {
                ZNetView v = _nview;
                if (!(v != null) || !v.IsValid())
                {
                    return 0L;
                }
                return v.GetZDO().GetLong(ZOwnerPid, 0L);
            }
        }

        private bool _lastGlyphHover;
        private float _urgShown;
        private float _inShown;                 // obecność lokalnego gracza w kręgu 0..1 (wygładzona)
        private ZNetView _nview;
        private RuneGlyphOrb _glyph;
        private AudioSource _ambient;
        private bool _chimeDone;
        private bool _crackPlayed;
        private MagiaRuniczna.CircleBreak _breakObj;
        /// <summary>
        /// Random phase in the range 0 to 100, so circles near each other don't bob or shake in
        /// step.
        /// </summary>
        private float _seed;
        /// <summary>
        /// Output of the presence helper each active tick; it feeds the light dimming, the glyph
        /// fade and the ring visibility.
        /// </summary>
        private float _presence;

        private MagiaRuniczna.CircleBreak Break
        {
            // Created on first use with this circle's RPC name, dispelled key, fade length,
            // permission check and break callback; Awake forces creation by registering it.
            get { return _breakObj ?? (_breakObj = new MagiaRuniczna.CircleBreak(RpcDispel, ZDispelled, BreakSeconds, new Func<long, bool>(CanBeDispelledBy), new System.Action(OnBreak), "CalmCircle.OnBreak")); }
        }

        private void Awake()
        {
            // The radius is passed as a lambda so the attached effect reads the live value after
            // Tick or TryNudgeRadius change it.
            MagiaRuneFx.Attach(this, MagiaRuneId.Wunjo, () => Radius, 0);
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            _seed  = UnityEngine.Random.value * 100f;
            if (_nview != null)
            {
                // Registration has to happen in Awake, before any RPC arrives; without a ZNetView
                // neither dispel nor extend can be received.
                Break.Register(_nview);
                _nview.Register<float>(RpcExtend, RPC_Extend);
            }
            _glyph = GetComponentInChildren<RuneGlyphOrb>(true);
            if (_glyph != null)
            {
                _glyph.MakeUnique();
                // The glyph starts invisible, and Tick fades it in through the appear ramp.
                _glyph.SetFade(0f);
            }
            try
            {
                _ambient = null;
            }
            catch (Exception ex)
            {
                RuneOfCalmingPlugin.Log.LogWarning("Dźwięk kręgu pominięty: " + ex.Message);
                _ambient = null;
            }
        }

        /// <summary>
        /// -1 means not yet set; the first active tick stamps it, and its age drives the 1.8 s
        /// intro flag and ring visibility.
        /// </summary>
        private float _ringBornAt = -1f;
        private readonly MagiaRuniczna.CirclePresence _pres = new MagiaRuniczna.CirclePresence(true);
        private readonly MagiaRuniczna.CircleLightDim _lightDim = new MagiaRuniczna.CircleLightDim();
        private readonly SurfaceRing _ring = new SurfaceRing("CalmBoundary");

        /// <summary>
        /// Each cleanup step has its own try, so a failure in removing the registry entry still
        /// lets the ring be disposed.
        /// </summary>
        private void OnDestroy()
        {
            s_all.Remove(this);
            try
            {
                RuneCircleCore.Remove(GetInstanceID());
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CalmCircle.OnDestroy#1", ex);
            }
            try
            {
                _ring.Dispose();
            }
            catch (Exception ex2)
            {
                MagiaLog.Site("CalmCircle.OnDestroy#2", ex2);
            }
        }

        /// <summary>Pozostałe sekundy życia kręgu wg ostatniego Tick.</summary>
        internal float RemainingSeconds => (!IsActive || Break.Active) ? 0f : Mathf.Max(0f, _cachedRemaining);
        /// <summary>Czas trwania z ostatniego Tick.</summary>
        internal float DurationSeconds => Mathf.Max(1f, _cachedDuration);
        /// <summary>
        /// Starts at 1 so DurationSeconds is sane before the first Tick.
        /// </summary>
        private float _cachedDuration = 1f;
        /// <summary>
        /// May go negative once time has run out; RemainingSeconds clamps it at 0.
        /// </summary>
        private float _cachedRemaining;

        private void Update()
        {
            // An exception is caught and logged through MagiaLog.Once under a fixed key, so it
            // never escapes Update; the ring tick is skipped on that frame.
            try
            {
                Tick();
                _ring.Tick();
            }
            catch (Exception ex)
            {
                MagiaLog.Once(RuneOfCalmingPlugin.Log, "calming.circle.update", "Błąd kręgu oswajania: " + ex, LogLevel.Error);
            }
        }

        private void Tick()
        {
            // Without a valid view or a network instance there is no ZDO to read, so the circle
            // reports inactive and does nothing else.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) { IsActive = false; return; }
            ZDO zdo = _nview.GetZDO();
            // Non-owners learn about a dispel only through this replicated flag, which starts
            // their local break once.
            if (zdo.GetBool(ZDispelled, false) && !Break.Active) StartBreak();

            // Clamps guard against bad stored values: a radius of 0.2 becomes 0.5, and an attract
            // range of 3 with radius 5 becomes 5.
            Radius       = Mathf.Max(0.5f, zdo.GetFloat(ZRadius, 5f));
            AttractRange = Mathf.Max(Radius, zdo.GetFloat(ZAttract, Radius + 50f));
            MaxAnimals   = Mathf.Max(1, zdo.GetInt(ZMaxAnimals, 3));
            float duration = Mathf.Max(1f, zdo.GetFloat(ZDuration, 30f));
            Level        = Mathf.Max(1, zdo.GetInt(ZLevel, 1));

            long startMs = zdo.GetLong(ZStartMs, 0L);
            double nowMs = ZNet.instance.GetTimeSeconds() * 1000.0;
            // A start of 0 gives age 0, so remaining equals the full duration. Example: duration
            // 30 started 12 s ago gives age 12 and remaining 18.
            float age = startMs > 0 ? (float)((nowMs - startMs) / 1000.0) : 0f;
            float remaining = duration - age;
            _cachedDuration = duration;
            _cachedRemaining = remaining;

            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, _nview.IsOwner());
            // A total-lifetime limit overrides the timed count and forces the circle into the
            // timeout path below.
            if (MagiaRuniczna.CircleLifetime.LifetimeExceeded(zdo)) { remaining = 0f; _cachedRemaining = 0f; }

            // While breaking, the glyph fades linearly over BreakSeconds; 0.275 s in gives breakT
            // 0.5 and fade 0.5. Only the owner destroys the object when the fade ends, and the
            // return skips all active logic and the registry update.
            if (Break.Active)
            {
                float breakT = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
                float breakFade = 1f - breakT;
                if (_glyph != null) _glyph.SetFade(breakFade);
                if (_ambient != null) _ambient.volume = 0f;
                if (_nview.IsOwner() && breakT >= 1f && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }

            // Timeout uses the same break path as a dispel; the owner also sets the flag so other
            // clients enter their break through the check above.
            if (remaining <= 0f)
            {
                // Timed out naturally — owner converts to a dispelled break so the FX/cleanup path is unified.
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
            // Ramps from 0 to 1 over the first 0.7 s of the circle's age.
            float appear     = Mathf.Clamp01(age / 0.7f);
            // t is the fraction of time left. Urgency stays 0 until half the time is left, then
            // rises linearly: duration 30 with 6 s left gives t 0.2 and urgency 0.6.
            float t      = duration > 0.1f ? Mathf.Clamp01(remaining / duration) : 1f;
            float urgency  = t >= 0.5f ? 0f : Mathf.Clamp01((0.5f - t) / 0.5f);

            bool showHearts = false;
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp != null)
                {
                    // True when the local player stands in the circle area; it drives _inShown
                    // and, through it, the boundary ring visibility.
                    showHearts = MagiaRuniczna.MagiaDesignConstants.PlayerInCircleArea(lp.GetCenterPoint(), GroundCenter, Radius);
                }
            }
            catch (Exception exLp)
            {
                MagiaLog.Site("RuneOfCalming/CalmCircle.Tick#1", exLp);
            }

            try
            {
                // Grace time also shows as urgency in its second half, eased with smoothstep. With
                // grace 4 s and 3 s elapsed: reveal 2, gT 0.5, ease 0.5, and urgency becomes at
                // least 0.5.
                float graceSeconds = Mathf.Max(0f, RuneOfCalmingPlugin.GraceSeconds.Value);
                long graceStart = zdo.GetLong(ZGraceStartMs, 0L);
                if (graceStart > 0L && graceSeconds > 0.05f)
                {
                    float graceElapsed = (float)((nowMs - graceStart) / 1000.0);
                    float graceReveal = graceSeconds * 0.5f;
                    if (graceElapsed >= graceReveal)
                    {
                        float gT = Mathf.Clamp01((graceElapsed - graceReveal) / Mathf.Max(0.05f, graceSeconds - graceReveal));
                        float gEase = gT * gT * (3.0f - 2.0f * gT);
                        urgency = Mathf.Max(urgency, gEase);
                    }
                }
            }
            catch (Exception exG)
            {
                MagiaLog.Site("RuneOfCalming/CalmCircle.Tick#2", exG);
            }

            // Shown urgency jumps up at once but falls by at most 1/1.5 per second, so it takes
            // 1.5 s to fall from 1 to 0.
            _urgShown = urgency >= _urgShown ? urgency : Mathf.MoveTowards(_urgShown, urgency, Time.deltaTime / 1.5f);
            urgency = _urgShown;
            // Goes to 1 within 0.25 s of entering and back to 0 over 1.5 s after leaving.
            _inShown = Mathf.MoveTowards(_inShown, showHearts ? 1f : 0f, Time.deltaTime / (showHearts ? 0.25f : 1.5f));

            // Live present-time motion: breathe in, breathe/flicker out as it runs down.
            float fade = urgency > 0.001f ? 1f : Mathf.Max(BreakSeconds, appear);
            // The fade above is 1 once urgent; otherwise it is at least 0.55 (BreakSeconds) and
            // reaches 1 as appear completes.
            if (_ringBornAt < 0f)
            {
                _ringBornAt = Time.time;
            }
            // The glyph pivot is sent as a zero vector when missing; the last argument is true for
            // the first 1.8 s after the ring first appeared.
            _presence = _pres.Tick(GroundCenter, Radius,
                (_glyph != null && _glyph.m_glyphPivot != null) ? _glyph.m_glyphPivot.position : Vector3.zero,
                GetInstanceID(), OwnerPid, Time.time - _ringBornAt < 1.8f);
            _lightDim.Apply(this, 0.5f, _presence);
            if (_glyph != null)
            {
                _glyph.SetFade(MagiaRuniczna.CirclePresence.Glyph(fade, _presence));
                _glyph.SetUrgency(urgency);
                Transform gt = _glyph.transform;
                {
                    bool hitClient = false;
                    try
                    {
                        hitClient = MagiaRuniczna.RuneCircleCore.IsHoverHighlighted(GetInstanceID());
                    }
                    catch (Exception exH)
                    {
                        MagiaLog.Site("RuneOfCalming/CalmCircle.Tick#3", exH);
                    }
                    // Scale is reapplied only when the hover state changes, not every frame.
                    if (hitClient != _lastGlyphHover)
                    {
                        _lastGlyphHover = hitClient;
                        MagiaRuniczna.CircleGlyphScale.Apply(gt, hitClient, false);
                    }
                }
                // When calm the glyph bobs 0.04 at 1.15 rad/s; when urgent the amplitude starts at
                // 0.08 and the frequency at 1.4, both growing with EaseU2(urgency), plus a shake
                // offset.
                float bob = urgency > 0.001f ? (0.08f + GlyphBreathe.EaseU2(urgency) * 0.2f) : 0.04f;
                float bobFreq = urgency > 0.001f ? (1.4f + GlyphBreathe.EaseU2(urgency) * 12f) : 1.15f;
                Vector3 shake = urgency > 0.001f ? GlyphBreathe.ShatterShakePos(_seed, urgency) : Vector3.zero;
                // Local position, so the bob and shake are relative to the parent at glyph height.
                gt.localPosition = new Vector3(shake.x, Mathf.Sin(Time.time * bobFreq + _seed) * bob + shake.y, shake.z);
            }

            if (_ambient != null)
            {
                float want = RuneSounds.Volume * 0.22f * fade;
                _ambient.maxDistance = Mathf.Max(8f, Radius * 1.4f);
                _ambient.volume = Mathf.MoveTowards(_ambient.volume, want, Time.deltaTime * (1f / 0.4f));
            }

            // Plays once, when appear passes 0.2 (about 0.14 s after start).
            if (!_chimeDone && appear > 0.2f)
            {
                _chimeDone = true;
                try
                {
                    RuneSounds.PlayAt(RuneSounds.Kind.Cast, transform.position, BreakSeconds, 22f, 1.05f);
                }
                catch (Exception exCh)
                {
                    MagiaLog.Site("RuneOfCalming/CalmCircle.Tick#4", exCh);
                }
            }

            // Plays once, when a tenth of the duration is left: 3 s for a 30 s circle.
            if (!_crackPlayed && t <= 0.1f)
            {
                _crackPlayed = true;
                try
                {
                    RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.85f, 28f, 1.15f);
                }
                catch (Exception exCr)
                {
                    MagiaLog.Site("RuneOfCalming/CalmCircle.Tick#5", exCr);
                }
            }

            bool hit = false;
            try
            {
                hit = RuneCircleCore.IsHoverHighlighted(GetInstanceID());
            }
            catch (Exception exHr)
            {
                MagiaLog.Site("RuneOfCalming/CalmCircle.Tick#6", exHr);
            }
            // Urgent circles always show the boundary; otherwise it is as visible as the larger of
            // the player's smoothed presence and the hover- and age-based value.
            float boundaryPresence = urgency > 0.001f ? 1f : Mathf.Max(_inShown, RuneCircleCore.RingVisPresence(hit, Time.time - _ringBornAt, _presence));
            float shatterPulse = urgency > 0.001f ? GlyphBreathe.ShatterRingPulse(_seed, urgency) : 0.94f + 0.06f * Mathf.Sin(Time.time * 0.75f + _seed);
            Color baseRing = GlyphBreathe.ShatterTint(RuneVisual.RingColor, urgency);
            // The shake is scaled by 0.55 and flattened on y so the ring jitters only in the
            // ground plane.
            Vector3 shatterShake = urgency > 0.001f ? GlyphBreathe.ShatterShakePos(_seed + 3.1f, urgency) * BreakSeconds : Vector3.zero;
            shatterShake.y = 0f;
            float ringVisPresence = fade * boundaryPresence;
            // Near-invisible rings are hidden instead of drawn, with 0.02 as the threshold.
            if (ringVisPresence < 0.02f)
            {
                _ring.Hide();
            }
            else
            {
                _ring.Show(
                    transform.position + shatterShake,
                    Radius,
                    MagiaRuniczna.RuneCircleCore.BoundaryAlpha(RuneOfCalmingPlugin.BoundaryAlpha.Value, ringVisPresence, shatterPulse),
                    MagiaRuniczna.RuneCircleCore.BoundaryWidth(RuneOfCalmingPlugin.BoundaryWidth.Value),
                    baseRing,
                    false);
            }

            try
            {
                // Publishes this circle under its instance id with its ground centre, radius,
                // active flag and glyph height; OnDestroy removes the same id.
                RuneCircleCore.Upsert(MagiaRuniczna.RuneCircleCore.CircleKind.Wunjo, GetInstanceID(),
                    GroundCenter,
                    Radius, IsActive, _glyph != null ? _glyph.transform.position.y : Center.y);
            }
            catch (Exception exUp)
            {
                MagiaLog.Site("RuneOfCalming/CalmCircle.Tick#7", exUp);
            }

            // Owner-only state mutation: grace and dispel-on-player-contact.
            if (_nview.IsOwner())
            {
                OwnerGraceAndPlayers(zdo, nowMs);
            }
        }

        /// <summary>Zmienia promień kręgu o ząbki kółka myszy, w granicach wyznaczonych przez poziom.</summary>
        internal bool TryNudgeRadius(int notch)
        {
            // Rejects zero notches, missing or invalid views and circles that are breaking.
            if (notch == 0 || _nview == null || !_nview.IsValid() || Break.Active)
            {
                return false;
            }
            if (MagiaRuniczna.MagiaHandLimits.InPillar(this))
            {
                MagiaLog.Once(
                    "nudge.pillar.RuneOfCalming",
                    "Kółko na kręgu słupa: wielkość zmienia panel słupa",
                    LogLevel.Info);
                return false;
            }
            // The ZDO write below is made only after taking ownership; if that fails the radius
            // stays unchanged.
            if (!MagiaRuniczna.MagiaOwn.Claim(_nview))
            {
                MagiaLog.Once(
                    "nudge.owner.RuneOfCalming",
                    "Kółko na kręgu: nie udało się przejąć kręgu (właściciel ZDO inny)",
                    LogLevel.Info);
                return false;
            }

            float minRadius = RuneOfCalmingPlugin.RadiusBaseFor(Level);
            float maxRadius = RuneOfCalmingPlugin.RadiusMaxFor(Level);
            // One notch moves by a fraction of the level's radius range, never less than 0.25.
            // Example: min 4, max 10, step 0.1 gives 0.6 per notch; from 9.8, one notch up clamps
            // to 10.
            float step = ((ConfigEntry<float>)RuneOfCalmingPlugin.WheelSizeStep != null)
                ? RuneOfCalmingPlugin.WheelSizeStep.Value
                : 0.1f;
            float nudged = Mathf.Clamp(
                Radius + notch * Mathf.Max(0.25f, (maxRadius - minRadius) * step),
                minRadius,
                maxRadius);
            // Moves under 0.04, such as at a limit, report no change.
            if (Mathf.Abs(nudged - Radius) < 0.04f)
            {
                return false;
            }

            // Set locally so the new size applies at once, before the next Tick re-reads the ZDO.
            Radius = nudged;
            try
            {
                _nview.GetZDO().Set(ZRadius, nudged);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CalmCircle.TryNudgeRadius#1", ex);
            }
            return true;
        }

        /// <summary>Whether the given player may dispel this circle.</summary>
        internal bool CanBeDispelledBy(long playerId)
        {
            // Combines the enable and own-only config toggles with the stored caster id and the
            // requesting player.
            return MagiaRuniczna.CircleBreak.Allowed(RuneOfCalmingPlugin.DispelEnabled.Value, RuneOfCalmingPlugin.DispelOwnOnly.Value, OwnerPid, playerId);
        }

        /// <summary>Requests a dispel from the given player.</summary>
        internal void RequestDispel(long playerId)
        {
            Break.Request(playerId);
        }

        private void RPC_Extend(long sender, float addSeconds)
        {
            // Only the ZDO owner applies an extension; any other receiver ignores it.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            ApplyExtendLocal(addSeconds);
        }

        private void StartBreak()
        {
            Break.Begin();
        }

        /// <summary>Start of a break: sound, burst, circle marked inactive, ring hidden.</summary>
        private void OnBreak()
        {
            IsActive = false;
            try
            {
                RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.7f, 28f, 0.92f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CalmCircle.StartBreak#1", ex);
            }

            try
            {
                RuneCircleCore.SpawnBreakBurst(transform.position, RuneVisual.RingColor);
            }
            catch (Exception ex2)
            {
                MagiaLog.Site("CalmCircle.StartBreak#2", ex2);
            }
            try
            {
                // The inactive state is written here because Tick returns early while breaking and
                // never updates the registry again.
                RuneCircleCore.Upsert(MagiaRuniczna.RuneCircleCore.CircleKind.Wunjo, GetInstanceID(),
                    GroundCenter,
                    Radius, false, _glyph != null ? _glyph.transform.position.y : Center.y);
            }
            catch (Exception ex3)
            {
                MagiaLog.Site("CalmCircle.StartBreak#3", ex3);
            }
            try
            {
                _ring.Hide();
            }
            catch (Exception ex4)
            {
                MagiaLog.Site("CalmCircle.StartBreak#4", ex4);
            }
            // Full opacity, so the break branch in Tick fades the glyph from 1 down to 0.
            if (_glyph != null) _glyph.SetFade(1f);
        }

        // ===== Spawn / prefab =====

        /// <summary>Tracked own circles that are still alive so we can cap stacking each player at a time.</summary>
        private static readonly List<ZNetView> s_myCircles = new List<ZNetView>();

        /// <summary>Spawns a circle visual centered at the rune mark. Enforces the maximum-concurrent cap first so players can't pile circles up.</summary>
        public static void Spawn(Vector3 groundPoint, float radius, float duration, int level)
        {
            if (RuneOfCalmingPlugin.CirclePrefab == null)
            {
                RuneOfCalmingPlugin.Log.LogError("Brak prefabu kręgu – nie mogę rzucić.");
                return;
            }

            // Drops entries whose objects have been destroyed or have lost their network view.
            s_myCircles.RemoveAll(v => v == null || !v.IsValid());
            int cap = Mathf.Max(1, RuneOfCalmingPlugin.MaxCirclesPerPlayer.Value);
            // Removes the oldest entries until there is room; with cap 2 and two live circles, the
            // first is removed. It is destroyed only if still owned here, otherwise it only leaves
            // the list.
            while (s_myCircles.Count >= cap)
            {
                ZNetView oldest = s_myCircles[0];
                s_myCircles.RemoveAt(0);
                if (oldest != null && oldest.IsValid() && oldest.IsOwner() && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(oldest.gameObject);
                }
            }

            float h      = RuneOfCalmingPlugin.GlyphHeight.Value;
            // Spawned above the ground by GlyphHeight, which GroundCenter subtracts again.
            Vector3 pos  = groundPoint + Vector3.up * h;
            GameObject go = UnityEngine.Object.Instantiate(RuneOfCalmingPlugin.CirclePrefab, pos, Quaternion.identity);

            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                RuneOfCalmingPlugin.Log.LogWarning("ZNetView kręgu niepoprawny – usuwam.");
                UnityEngine.Object.Destroy(go);
                return;
            }

            ZDO zdo = nv.GetZDO();
            zdo.Set(ZRadius,     radius);
            zdo.Set(ZAttract,    RuneOfCalmingPlugin.AttractRangeFor(level));
            zdo.Set(ZMaxAnimals, RuneOfCalmingPlugin.MaxAnimalsFor(level));
            zdo.Set(ZDuration,   duration);
            // Stamped with network time, the same clock Tick reads, so every client computes the
            // same age.
            zdo.Set(ZStartMs,    (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, true);
            zdo.Set(ZLevel,      level);
            // A new circle starts with no grace clock running.
            zdo.Set(ZGraceStartMs, 0L);
            // With no local player the caster id stays unset and OwnerPid reads 0.
            if (Player.m_localPlayer != null)
            {
                zdo.Set(ZOwnerPid, Player.m_localPlayer.GetPlayerID());
            }

            // The list is static and local to this process, so the cap counts only circles spawned
            // here.
            s_myCircles.Add(nv);
        }

        /// <summary>Builds the circle prefab (one per process).</summary>
        public static GameObject CreatePrefab()
        {
            GameObject go = MagiaRuniczna.CirclePrefab.Empty("RuneOfCalming_Circle", false, true, true);

            try
            {
                MagiaRuniczna.MagiaRuneDisplay.FloatingGlyph(go.transform, 0.6f, MagiaRuniczna.MagiaRuneId.Wunjo, "WunjoGlyph");
            }
            catch (Exception exG) { RuneOfCalmingPlugin.Log.LogWarning("Glif Wunjo pominięty: " + exG.Message); }

            MagiaRuniczna.CirclePrefab.Glow(go, new Color(1f, 0.88f, 0.62f), 0.35f, 4f, 0f);

            go.AddComponent<CalmCircle>();
            // Registered with Jotunn's prefab manager so the prefab can be instantiated as a
            // network object.
            PrefabManager.Instance.AddPrefab(go);
            RuneOfCalmingPlugin.Log.LogInfo("Zarejestrowano prefab sieciowy RuneOfCalming_Circle");
            return go;
        }

        // ===== Extension =====

        /// <summary>Adds seconds to this circle's remaining lifetime. Routed to owner via RPC.</summary>
        internal void RequestExtend(float addSeconds)
        {
            // Ignored while breaking, for amounts of 0.01 s or less, and without a valid view.
            if (Break.Active || addSeconds <= 0.01f || _nview == null || !_nview.IsValid()) return;
            if (_nview.IsOwner()) { ApplyExtendLocal(addSeconds); return; }
            // Non-owners send the request to the peer that owns the ZDO.
            _nview.InvokeRPC(_nview.GetZDO().GetOwner(), RpcExtend, addSeconds);
        }

        /// <summary>Shifts ZStartMs forward by <paramref name="addSeconds"/> seconds -&gt; increases remaining lifetime.</summary>
        private void ApplyExtendLocal(float addSeconds)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Moving the start time forward lengthens the remaining time; the clamp then caps the
            // timed end.
            MagiaRuniczna.RuneCircleCore.ApplyExtendShiftStart(_nview.GetZDO(), ZStartMs, ZDuration, addSeconds);
            MagiaRuniczna.CircleLifetime.ClampTimedEnd(_nview.GetZDO(), ZStartMs, ZDuration);
            // Forces the changed ZDO out at once so other clients see the new start time without
            // waiting.
            try { ZDOMan.instance?.ForceSendZDO(_nview.GetZDO().m_uid); }
            catch (Exception ex) { MagiaLog.Site("CalmCircle.ApplyExtendLocal#1", ex); }
        }

        /// <summary>Grace: ZGraceStartMs clock starts when a player is inside and resets when the circle is empty; break when elapsed.</summary>
        private void OwnerGraceAndPlayers(ZDO zdo, double nowMs)
        {
            // With grace 3 s, a player who stays inside 3 s breaks the circle; grace 0 breaks it
            // on first contact. Leaving empties the clock, and the next entry starts it again.
            float grace = Mathf.Max(0f, RuneOfCalmingPlugin.GraceSeconds.Value);
            bool anyInside = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                // One living player inside is enough, so the loop stops at the first one.
                if (IsPlayerInside(p)) { anyInside = true; break; }
            }

            long graceStart = zdo.GetLong(ZGraceStartMs, 0L);
            if (anyInside)
            {
                if (graceStart <= 0L)
                {
                    zdo.Set(ZGraceStartMs, (long)nowMs);
                    graceStart = (long)nowMs;
                }
                float graceElapsed = (float)((nowMs - graceStart) / 1000.0);
                if (graceElapsed >= grace)
                {
                    zdo.Set(ZDispelled, true);
                    StartBreak();
                    // The message shows on the owner's own screen, whoever the entering player
                    // was.
                    try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Runa Oswajania pękła – ktoś wszedł do kręgu", 0, null, false); }
                    catch (Exception ex) { MagiaLog.Site("CalmCircle.OwnerGraceAndPlayers#1", ex); }
                }
            }
            else if (graceStart > 0L)
            {
                zdo.Set(ZGraceStartMs, 0L);
            }
        }

        internal bool IsPlayerInside(Player p)
        {
            if (p == null) return false;
            Vector3 d = p.transform.position - GroundCenter;
            // Vertical offset counts at 35%, so 2 m of height difference adds only 0.7 m, and
            // players get 0.35 m of slack past the radius.
            d.y *= 0.35f;
            return d.magnitude <= Radius + 0.35f;
        }

        internal bool ContainsPoint(Vector3 worldPos)
        {
            Vector3 d = worldPos - GroundCenter;
            d.y *= 0.35f;
            // Same flattened distance as the player test, but with no slack beyond the radius.
            return d.magnitude <= Radius;
        }

        internal bool InAttractRange(Vector3 worldPos)
        {
            Vector3 d = worldPos - GroundCenter;
            d.y *= 0.35f;
            // Same flattened distance, measured against the attract range, which Tick keeps at
            // least as large as the radius.
            return d.magnitude <= AttractRange;
        }
    }
}
