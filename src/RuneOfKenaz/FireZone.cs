/*
 * Runs one networked fire circle on every client that loads it. Each frame Update syncs the Eitr
 * pool, advances any queued paid resize and sends buffered sparks. Tick then reads level, pool and
 * radius from the ZDO, handles the break animation, lifetime and empty-pool checks, and drives
 * glyph, light and ring visuals. Only the ZDO owner goes on to OwnerTick, which spends the pool on
 * heating players in freezing weather, on a cached target list and on a once-per-second combat
 * pulse. The static Spawn, EvictOldestMine and CountMine work over the shared s_all registry to
 * keep each player under a circle cap.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using MagiaRuniczna;
using MagiaRuniczna.Core;
using UnityEngine;

namespace RuneOfKenaz
{
    /// <summary>
    /// Krąg ognia Kenaz: parzy wrogów i gniazda w promieniu, grzeje graczy na mrozie,
    /// wszystko opłacane z wlanej puli Eitru.
    /// </summary>
    public class FireZone : MonoBehaviour
    {
        /// <summary>
        /// State of a queued resize that is paid gradually: the pending flag, the target radius and
        /// the Eitr collected so far. ResizeFlowClear resets all three together.
        /// </summary>
        bool _rzPend;
        float _rzTarget;
        float _rzE;
        /// <summary>
        /// Kolejkuje zmianę promienia opłacaną stopniowo przepływem Eitru.
        /// Kolejne ruchy kółkiem w trakcie przesuwają cel w granicach rozmiaru.
        /// </summary>
        internal bool ResizeFlowQueue(float next, float minR, float maxR)
        {
            // The first queued notch sets the target directly. Later notches, while one is
            // pending, shift the existing target by the same step they would apply to the live
            // Radius, clamped to the range. Example: Radius 5, first next 6 gives target 6; a
            // second notch with next 6 (Radius is still 5) gives target 7. The method always
            // returns true.
            _rzTarget = _rzPend
                ? Mathf.Clamp(_rzTarget + (next - Radius), minR, maxR) : next;
            _rzPend = true;
            return true;
        }
        internal void ResizeFlowTick()
        {
            if (!_rzPend) return;
            // Cancels the queued resize and releases its flow when the feature is off, the view is
            // gone, or the circle is breaking.
            if (!MagiaCastFlow.KenazResizeOn || _nview == null
                || !_nview.IsValid() || Break.Active)
            { ResizeFlowClear(); return; }
            // The cost is recomputed every frame from the current Level and Radius. A target that
            // costs nothing, such as a shrink or one equal to the current radius, cancels the
            // queue.
            float need = RuneOfKenazPlugin.ResizeCostFor(Level, Radius, _rzTarget);
            if (need <= 0.0001f) { ResizeFlowClear(); return; }
            // Requests part of the remaining need under the "KenazRozm" key, which ResizeFlowClear
            // releases. Granted amounts build up in _rzE until CastFlowRules.Complete reports that
            // the need is met; until then the method returns and tries again next frame.
            float g = MagiaCastFlow.Grant("KenazRozm", _rzE, need);
            if (g > 0f) _rzE = CastFlowRules.Add(_rzE, g);
            if (!CastFlowRules.Complete(_rzE, need)) return;
            // The target is copied first because ResizeFlowClear zeroes _rzTarget.
            float did = _rzTarget;
            ResizeFlowClear();
            // The new radius is written only after full payment. Tick re-clamps it against the
            // level's range on the next frame.
            Radius = did; _displayRadius = did;
            try { _nview.GetZDO().Set(ZRadius, did); }
            catch (Exception ex) { MagiaLog.Site("FireZone.ResizeFlowTick#1", ex); }
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuneId.Kenaz, need);
        }
        void ResizeFlowClear()
        {
            _rzPend = false; _rzE = 0f; _rzTarget = 0f;
            MagiaCastFlow.Release("KenazRozm");
        }
        /// <summary>
        /// ZDO keys and RPC names are matched by name across clients, so every peer must use the
        /// same strings.
        /// </summary>
        public const string ZRadius = "rok_radius";
        public const string ZPoured = "rok_sat";
        public const string ZLevel = "rok_level";
        public const string ZOwnerPid = "rok_owner_pid";
        public const string ZDispelled = "rok_dispelled";
        public const string ZBorn = "rok_born";
        public const string RpcDispel = "RoK_Dispel";
        public const string RpcSat = "RoK_Sat";
        /// <summary>
        /// Length of the break animation. Tick fades the glyph and light over this span, and the
        /// owner destroys the object when it ends.
        /// </summary>
        public const float BreakSeconds = 0.55f;
        const string RpcSpark = "RPC_KenazSpark";
        const string RpcSparks = "RPC_KenazSparks";
        const string RpcCookDone = "RPC_KenazCookDone";

        ZNetView _nview;
        RuneGlyphOrb _glyph;
        /// <summary>
        /// Last applied hover and pour highlight, kept so CircleGlyphScale.Apply runs only when one
        /// of them changes.
        /// </summary>
        bool _lastGlyphHover;
        bool _lastGlyphPour;
        Light _light;
        CircleBreak _breakObj;
        /// <summary>
        /// Random phase for this circle's light breathing, so several circles do not pulse in step.
        /// </summary>
        float _seed;
        float _displayRadius;
        /// <summary>
        /// Times of the next combat pulse and of the next target-cache refresh, plus the heat cost
        /// built up but not yet taken from the pool.
        /// </summary>
        float _nextCombat, _nextCache, _heatAcc;
        float _presence;

        CirclePresence _pres = new CirclePresence(true);
        /// <summary>
        /// Local time of the first active Tick. It opens a 1.8 s intro window for CirclePresence
        /// and is BornStamp's fallback.
        /// </summary>
        float _ringBornAt = -1f;
        CirclePour _pourObj;
        /// <summary>
        /// Ownership entry and the time of the next ownership claim attempt made by a non-owner.
        /// </summary>
        MrOwnership.Entry _own; float _nextClaim;
        static MrScaleRule s_rule;
        SurfaceRing _ring = new SurfaceRing("KenazBoundary");
        readonly KenazEdgeFire _edgeFire = new KenazEdgeFire();
        readonly CircleRipples _ripples = new CircleRipples("Kenaz", 2.6f);

        /// <summary>
        /// Enemies found by RefreshTargetCache. CombatPulse reuses the list between refreshes and
        /// re-checks each entry before hitting it.
        /// </summary>
        readonly System.Collections.Generic.List<Character> _cached = new System.Collections.Generic.List<Character>(24);
        // Dopalanie mokrych celów w kolejnych pulsach (kenaz_krag.mokryDopalanie*).
        sealed class WetAfter { public int Left; public float Amount; }
        /// <summary>
        /// Wet targets waiting for follow-up burns, each with the pulses left and the burn per
        /// pulse.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Character, WetAfter> _after = new System.Collections.Generic.Dictionary<Character, WetAfter>();
        /// <summary>
        /// Characters hit in the current pulse. WetAfterPulse skips them because their follow-up
        /// entry was just refreshed.
        /// </summary>
        readonly System.Collections.Generic.HashSet<Character> _hitNow = new System.Collections.Generic.HashSet<Character>();
        /// <summary>
        /// Removal buffer, because entries cannot leave _after while it is being enumerated.
        /// </summary>
        readonly System.Collections.Generic.List<Character> _afterDone = new System.Collections.Generic.List<Character>();
        /// <summary>
        /// Hit positions from CombatPulse, capped at 32. The next Update sends them in a single
        /// RPC.
        /// </summary>
        readonly System.Collections.Generic.List<Vector3> _sparkBuf = new System.Collections.Generic.List<Vector3>();

        /// <summary>
        /// Every live FireZone on this client, added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly List<FireZone> s_all = new List<FireZone>();
        static readonly List<ZNetView> s_myZones = new List<ZNetView>();
        /// <summary>
        /// Shared overlap buffer for all circles. A query that touches more than 48 colliders only
        /// sees the first 48.
        /// </summary>
        static readonly Collider[] s_overlap = new Collider[48];
        /// <summary>
        /// Next allowed knockback time for each character instance ID. It is static, so one
        /// cooldown covers a target standing in several circles.
        /// </summary>
        static readonly Dictionary<int, float> s_knockCd = new Dictionary<int, float>(32);
        internal static readonly MrStack s_stack = new MrStack();

        internal bool IsActive { get; private set; }
        internal int Level { get; private set; }
        internal float Radius { get; private set; }
        internal float PouredEitr { get; private set; }
        internal Vector3 Center => transform.position;
        internal Vector3 GroundCenter => transform.position - Vector3.up * RuneOfKenazPlugin.GlyphHeight.Value;
        internal bool IsDispelling => Break.Active;
        internal long OwnerPid
        {
            get
            {
                // Without a valid view the owner reads as 0, which matches no player.
                if (_nview == null || !_nview.IsValid()) return 0L;
                return _nview.GetZDO().GetLong(ZOwnerPid, 0L);
            }
        }
        /// <summary>Czas powstania koła — kolejność dla limitu; gdy ZDO puste, fallback na lokalny start.</summary>
        internal float BornStamp
        {
            get
            {
                try
                {
                    if (_nview != null && _nview.IsValid())
                    {
                        // The world clock's birth (CircleLifetime) comes first: ZBorn is the
                        // session's Time.unscaledTime, which starts again with every session.
                        long ms = _nview.GetZDO().GetLong(CircleLifetime.ZBornMs, 0L);
                        // Birth time in milliseconds turned into seconds, e.g. 90000 ms gives 90.
                        if (ms > 0L) return ms / 1000f;
                        float b = _nview.GetZDO().GetFloat(ZBorn, -1f);
                        if (b >= 0f) return b;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("FireZone.TryNudgeRadius#2", ex); }
                // Last resort when nothing is stored: the instance ID as a float, used only for
                // ordering.
                if (_ringBornAt >= 0f) return _ringBornAt;
                return GetInstanceID();
            }
        }

        /// <summary>Rozwiewanie kręgu: RPC, flaga w ZDO i animacja pęknięcia.</summary>
        CircleBreak Break => _breakObj ?? (_breakObj = new CircleBreak(
            RpcDispel, ZDispelled, BreakSeconds,
            CanBeDispelledBy, OnBreak, "FireZone.OnBreak"));

        /// <summary>
        /// Czytanie/Zapis puli — synchronizowane przez ZDO i RPC.
        /// </summary>
        CirclePour Pour => _pourObj ?? (_pourObj = new CirclePour(
            RpcSat, ZPoured, CirclePour.NonNeg,
            p => PouredEitr = p, "FireZone.Pour",
            () => PouredEitr, null));

void Awake()
        {
            // Attached with a radius getter, so the effect reads the current Radius rather than
            // the 0 it holds here.
            MagiaRuneFx.Attach(this, MagiaRuneId.Kenaz, () => Radius, 0);
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            // Radius is still 0 at this point; Tick copies the real radius into _own every frame.
            if (_nview != null) _own = MrOwnership.Register("Kenaz", _nview, Radius);
            _seed = UnityEngine.Random.value * 100f;
            if (_nview != null)
            {
                // RPC handlers are registered once per view here, before any Tick can send or
                // receive them.
                Break.Register(_nview);
                Pour.Register(_nview);
                _nview.Register<Vector3>(RpcSpark, RPC_Spark);
                _nview.Register<ZPackage>(RpcSparks, RPC_Sparks);
                _nview.Register<Vector3>(RpcCookDone, RPC_CookDone);
            }
            _glyph = GetComponentInChildren<RuneGlyphOrb>(true);
            // Starts the glyph invisible; Tick fades it in through CirclePresence.
            if (_glyph != null) { _glyph.MakeUnique(); _glyph.SetFade(0f); }
            _light = GetComponentInChildren<Light>(true);
        }

        void OnDestroy()
        {
            // Each cleanup below sits in its own try, so one failure does not skip the rest.
            s_all.Remove(this);
            KenazGroundSnow.Forget(this);
            MrOwnership.Unregister(_own); _own = null;
            // Ostatni krąg zniknął — przywróć śnieg spod glifu.
            try { if (s_all.Count == 0) KenazSnow.RestoreAll(); }
            catch (Exception ex) { MagiaLog.Site("FireZone.OnDestroy#1", ex); }
            try { RuneCircleCore.Remove(GetInstanceID()); } catch (Exception ex) { MagiaLog.Site("FireZone.OnDestroy#2", ex); }
            try { _ring.Dispose(); } catch (Exception ex) { MagiaLog.Site("FireZone.OnDestroy#3", ex); }
            try { _ripples.Destroy(); } catch (Exception ex) { MagiaLog.Site("FireZone.OnDestroy#4", ex); }
            try { KenazHeat.NotifyZoneDestroyed(this); } catch (Exception ex) { MagiaLog.Site("FireZone.OnDestroy#5", ex); }
        }

        void Update()
        {
            // Order matters: pool sync first, then the paid resize, then sparks buffered by the
            // previous frame's pulse, then the per-circle Tick.
            Pour.Flush();
            ResizeFlowTick();
            if (_sparkBuf.Count > 0) FlushSparks();
            // The static ticks for snow, cooking and ground snow are called from every instance's
            // Update, so they run once per live circle per frame.
            try { Tick(); _ring.Tick(); KenazSnow.Tick(); KenazCook.Tick();
                  KenazGroundSnow.Tick(); }
            catch (Exception ex) { MagiaLog.Once(RuneOfKenazPlugin.Log, "kenaz.zone", "Błąd Kenaz: " + (ex == null ? null : ex.ToString()), LogLevel.Error); }
        }

        void Tick()
        {
            // Without a valid view or network the circle counts as inactive and does nothing.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) { IsActive = false; return; }
            ZDO zdo = _nview.GetZDO();

            // A dispel flag set by another client starts the same break animation here.
            if (zdo.GetBool(ZDispelled, false) && !Break.Active) StartBreak();

            // Level is at least 1, even if the stored value is 0 or negative.
            Level = Mathf.Max(1, zdo.GetInt(ZLevel, 1));
            float syncedPool = Mathf.Max(0f, zdo.GetFloat(ZPoured, PouredEitr));
            // While a local pour is held, the larger of the local and synced values wins, so a
            // stale ZDO value cannot undo a local increase. Otherwise the ZDO value is taken as
            // is.
            if (Pour.Holding) PouredEitr = Mathf.Max(PouredEitr, syncedPool); else PouredEitr = syncedPool;

            // Promień z ZDO przycięty do zakresu poziomu.
            float minR = RuneOfKenazPlugin.RadiusMinFor();
            float maxR = RuneOfKenazPlugin.RadiusMaxFor(Level);
            maxR = PillarSockets.CapFor(zdo, maxR);   // na słupach: limit słupa
            // A missing radius defaults to the level's maximum.
            float syncedRadius = zdo.GetFloat(ZRadius, maxR);
            float clampedRadius = Mathf.Clamp(syncedRadius, minR, maxR);
            _displayRadius = clampedRadius;
            Radius = clampedRadius;
            // Only the owner writes back, and only when clamping moved the value by more than
            // 0.05. Example: stored 8 with a maximum of 6 is rewritten as 6.
            if (_nview.IsOwner() && Mathf.Abs(syncedRadius - clampedRadius) > 0.05f) zdo.Set(ZRadius, clampedRadius);

            if (Break.Active)
            {
// Animacja pęknięcia; iskry/dźwięk odpalamy tylko na starcie.
                try { _ripples.Tick(GroundCenter, Radius, false, RuneVisual.RingColor, 0f); }
                catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.Tick#1", ex); }
                // Break progress from 0 to 1. At 0.275 s t is 0.5, so the glyph fade is 0.5 and
                // the light 0.1.
                float t = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
                if (_glyph != null) _glyph.SetFade(1f - t);
                if (_light != null) _light.intensity = 0.2f * (1f - t);
                // Only the owner destroys the network object; other clients just play the
                // animation.
                if (_nview.IsOwner() && t >= 1f && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }

            CircleLifetime.EnsureBorn(zdo, _nview.IsOwner());
            // The owner ends circles that have outlived their lifetime by setting the dispel flag,
            // which other clients follow.
            if (_nview.IsOwner() && CircleLifetime.LifetimeExceeded(zdo))
            {
                zdo.Set(ZDispelled, true); StartBreak(); return;
            }
            // The idle drain runs on the owner only and writes the drained pool through
            // SetPouredLocal.
            if (_nview.IsOwner()
                && CircleLifetime.TickIdleDrain(zdo, PouredEitr, out float drained))
                SetPouredLocal(drained);

            IsActive = true;

            if (_nview.IsOwner())
            {
                // Rescue may raise the pool; the new value is applied only when it is higher by
                // more than 0.001.
                float r = CircleLifetime.Rescue(transform.position, PouredEitr);
                if (r > PouredEitr + 0.001f) SetPouredLocal(r);
            }
            // An empty pool makes the owner dispel the circle for everyone.
            if (_nview.IsOwner() && CircleLifetime.ShouldVanishEmpty(PouredEitr))
            {
                zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }

            // Constant visibility factor; through Mathf.Max(BreakSeconds, h) below, the glyph
            // always receives 1.
            float h    = 1f; // stała widoczność
            float pool = RuneOfKenazPlugin.PoolForFullRadius(Level);
            if (pool > 1f) Mathf.Clamp01(PouredEitr / pool);

            float urgency = RuneCircleCore.UrgencyFromUnits(PouredEitr, CircleLifetime.WarnUnits);
            if (_ringBornAt < 0f) _ringBornAt = Time.time;
            // The last argument is true for 1.8 s after the first active Tick, giving
            // CirclePresence an intro window.
            _presence = _pres.Tick(GroundCenter, Radius,
                (_glyph != null && _glyph.m_glyphPivot != null) ? _glyph.m_glyphPivot.position : Vector3.zero, GetInstanceID(),
                OwnerPid, Time.time - _ringBornAt < 1.8f);
            // Urgency is damped for visuals, so the glyph and breathing see at most 0.38.
            float urgencyVis = Mathf.Clamp01(urgency * 0.38f);
            if (_glyph != null)
            {
                _glyph.SetFade(CirclePresence.Glyph(Mathf.Max(BreakSeconds, h), _presence));
                _glyph.SetUrgency(urgencyVis);
                bool hov = false; try { hov = RuneCircleCore.IsHoverHighlighted(GetInstanceID()); }
                           catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.Tick#2", ex); }
                Transform t = _glyph.transform;
                bool pr = false; try { pr = RuneCircleCore.IsPourHighlighted(GetInstanceID()); }
                          catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.Tick#3", ex); }
                // The glyph scale is reapplied only when the hover or pour state changes.
                if (hov != _lastGlyphHover || pr != _lastGlyphPour)
                { _lastGlyphHover = hov; _lastGlyphPour = pr; CircleGlyphScale.Apply(t, hov, pr); }
            }
            if (_light != null)
            {
                // Light range is at least 3; a radius of 10 gives 11.
                _light.range = Mathf.Max(3f, Radius * 1.1f);
                bool aimAt = false;
                try { aimAt = CircleAimHover.IsAimedAt(GroundCenter, Radius); }
                catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.Tick#4", ex); }
                bool hl = false;
                try { hl = RuneCircleCore.IsHoverHighlighted(GetInstanceID()); }
                catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.Tick#5", ex); }
                // Base intensity is 0.42 plus 0.08 times urgency when hovered, 0.18 plus 0.10
                // times urgency when aimed at, and a flat 0.05 otherwise. Hovered at urgency 1
                // gives 0.5 before breathing.
                float baseI = hl ? 0.42f + urgency * 0.08f : aimAt ? 0.18f + urgency * 0.10f : 0.05f;
                float breathLight = GlyphBreathe.LightMul(_seed, urgencyVis);
                _light.intensity = baseI * breathLight;
            }

            bool hiL = false, poL = false;
            try { hiL = RuneCircleCore.IsHoverHighlighted(GetInstanceID()); } catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.Tick#6", ex); }
            try { poL = RuneCircleCore.IsPourHighlighted(GetInstanceID()); }  catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.Tick#7", ex); }
            float vis  = RuneCircleCore.RingVisPresence(hiL || poL, Time.time - _ringBornAt, _presence);
            float breath = 0.97f + 0.03f * Mathf.Sin(Time.time * BreakSeconds);
            // The ring is hidden when visibility falls below 0.02, instead of being drawn almost
            // transparent.
            if (vis < 0.02f) _ring.Hide();
            else _ring.Show(GroundCenter, Radius, RuneCircleCore.BoundaryAlpha(RuneOfKenazPlugin.BoundaryAlpha.Value, vis, breath),
                            RuneCircleCore.BoundaryWidth(RuneOfKenazPlugin.BoundaryWidth.Value), RuneVisual.RingColor);
            // Edge flames show only when presence is above 0.3.
            try { _edgeFire.Tick(transform, GroundCenter, Radius, IsActive && _presence > 0.3f); }
            catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.EdgeFire", ex); }
            try { _ripples.Tick(GroundCenter, Radius, PouredEitr > 1f, RuneVisual.RingColor, CirclePresence.Alpha(0.20f, 0.30f, _presence)); }
            catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/FireZone.Tick#8", ex); }

            // Publishes this circle to RuneCircleCore under its instance ID. The height is the
            // glyph's if there is one, otherwise the glyph-height center.
            RuneCircleCore.Upsert(RuneCircleCore.CircleKind.Kenaz, GetInstanceID(), GroundCenter,
                Radius, IsActive, _glyph != null ? _glyph.transform.position.y : Center.y);
            if (_own != null) _own.Radius = Radius;
            // A non-owner tries to claim ownership at most once per second.
            if (!_nview.IsOwner() && Time.time >= _nextClaim)
            { _nextClaim = Time.time + 1f; MrOwnership.TryClaim(_own); }

            // Gameplay effects run only on the ZDO owner. Other clients report a probe with -1
            // counts because they have no target data.
            if (_nview.IsOwner()) OwnerTick(zdo);
            else MagiaCircleProbe.Report("Kenaz-nie-właściciel", _nview, GroundCenter,
                     Radius, -1, -1, PouredEitr, OwnerPid);
        }

        /// <summary>Gracz obraca kółkiem myszy nad kręgiem — zmienia promień. Zwraca false gdy krąg znika / za mało Eitru.</summary>
        internal bool TryNudgeRadius(int notch)
        {
            // A zero notch, a missing view or an active break rejects the nudge.
            if (notch == 0 || _nview == null || !_nview.IsValid() || Break.Active) return false;

            if (MagiaRuniczna.MagiaHandLimits.InPillar(this)) // krąg na słupie: wielkość zmienia panel
            { MagiaRuniczna.MagiaLog.Once("nudge.pillar.RuneOfKenaz", "Kółko na kręgu słupa: wielkość zmienia panel słupa", BepInEx.Logging.LogLevel.Info); return false; }
            // Instancja może być u sąsiada (na serwerze właścicielem ZDO bywa host).
            // Zmiany ZDO działają dopiero po przejęciu właściciela — inaczej
            // właściciel nadpisze je starą wartością.
            if (!MagiaRuniczna.MagiaOwn.Claim(_nview))
            { MagiaRuniczna.MagiaLog.Once("nudge.owner.RuneOfKenaz", "Kółko na kręgu: nie udało się przejąć kręgu (właściciel ZDO inny)", BepInEx.Logging.LogLevel.Info); return false; }
            float minR = RuneOfKenazPlugin.RadiusMinFor();
            float maxR = RuneOfKenazPlugin.RadiusMaxFor(Level);
            float step = RuneOfKenazPlugin.WheelSizeStep != null ? RuneOfKenazPlugin.WheelSizeStep.Value : 0.1f;

            // Each notch moves by at least 0.25, or by the range times the step setting. Example:
            // range 2–12 with step 0.1 gives 1 per notch, so radius 5 and notch -2 give 3. With
            // range 2–3 the step would be 0.1 and is raised to 0.25.
            float next = Mathf.Clamp(Radius + notch * Mathf.Max(0.25f, (maxR - minR) * step), minR, maxR);
            // A change under 0.04, for example when the radius is already at a limit, counts as no
            // change.
            if (Mathf.Abs(next - Radius) < 0.04f) return false;
            float cost = RuneOfKenazPlugin.ResizeCostFor(Level, Radius, next);
            // In flow mode a resize that costs anything is queued and paid over time, and true is
            // returned before Radius changes.
            if (cost > 0f && MagiaCastFlow.KenazResizeOn)
                return ResizeFlowQueue(next, minR, maxR);
            var pl = Player.m_localPlayer;
            if (cost > 0f)
            {
                if (pl == null) return false;
                // The check compares the cost scaled by RuneCaster.EitrRate with the player's
                // Eitr. The message tells a need above the player's cap apart from a merely low
                // current amount.
                float need = cost * RuneCaster.EitrRate;
                if (need > 0.0f && !MagiaEnergy.Have(pl, need))
                {
                    // Za mało Eitru: tylko komunikat, promień bez zmian.
                    try
                    {
                        if (MagiaEnergy.Cap(pl) < need)
                            pl.Message(MessageHud.MessageType.TopLeft,
                                string.Format("Za mało Eitru (potrzeba {0:0}, najwyżej {1:0})",
                                              need, MagiaEnergy.Cap(pl)));
                        else
                            pl.Message(MessageHud.MessageType.TopLeft,
                                string.Format("Za mało Eitru (potrzeba {0:0}, masz {1:0})",
                                              need, MagiaEnergy.Peek(pl)));
                    }
                    catch (Exception ex) { MagiaLog.Site("FireZone.TryNudgeRadius#3", ex); }
                    return false;
                }
            }

            // A free change, such as a shrink, is applied without touching the player's Eitr.
            Radius = next;
            _displayRadius = next;
            try { _nview.GetZDO().Set(ZRadius, next); }
            catch (Exception ex) { MagiaLog.Site("FireZone.TryNudgeRadius#1", ex); }

            // Zmiana promienia płacona od razu przy przewinięciu.
            if (cost > 0f && pl != null)
            {
                // Payment happens after the radius is written.
                MagiaEnergy.Pay(pl, cost, EnergyUse.Cast);
                MagiaRuneStats.AddEitr(MagiaRuneId.Kenaz, cost);
            }
            return true;
        }

        /// <summary>Czy ten gracz może rozwiać krąg — wg ustawień rozwiewania i właściciela kręgu.</summary>
        internal bool CanBeDispelledBy(long playerId)
        {
            // Decided by the dispel settings, the circle's owner and the requesting player.
            return CircleBreak.Allowed(RuneOfKenazPlugin.DispelEnabled.Value,
                RuneOfKenazPlugin.DispelOwnOnly.Value, OwnerPid, playerId);
        }

        /// <summary>Wejście rozwiania przez <see cref="CircleBreak"/>: host przyjmuje
        /// raz, klient gada z hostem.</summary>
        internal void RequestDispel(long playerId) { Break.Request(playerId); }

        /// <summary>Gaszenie kręgu przy przekroczeniu limitu: właściciel ZDO ustawia flagę
        /// rozwiania, a krąg przechodzi w animację pęknięcia.</summary>
        internal void BreakForCapEvict()
        {
            // A circle already breaking is left alone, so the break is not started twice.
            if (Break.Active) return;
            try
            {
                // Only the ZDO owner can set the flag other clients follow; on a non-owner the
                // break still starts locally.
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                    _nview.GetZDO().Set(ZDispelled, true);
            }
            catch (Exception ex) { MagiaLog.Site("FireZone.BreakForCapEvict#1", ex); }
            StartBreak();
        }

        /// <summary>Ustawia pulę kręgu lokalnie i synchronizuje ją.</summary>
        internal void SetPouredLocal(float poured) { Pour.Set(poured); }

        /// <summary>
        /// Ustawia pulę kręgu po wlaniu Eitru wraz z zapłaconą kwotą.
        /// </summary>
        internal void SetPouredPaid(float poured, float paid) { Pour.SetPaid(poured, paid); }

        void StartBreak() { Break.Begin(); }

        /// <summary>
        /// Run by CircleBreak when a break begins. Setting IsActive to false removes the circle
        /// from CountMine and EvictOldestMine. It is published as inactive, and the glyph is reset
        /// to full so the animation fades from 1.
        /// </summary>
        void OnBreak()
        {
            IsActive = false;
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); }
            catch (Exception ex) { MagiaLog.Site("FireZone.StartBreak#1", ex); }
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.7f); }
            catch (Exception ex) { MagiaLog.Site("FireZone.StartBreak#2", ex); }
            try { RuneCircleCore.SpawnBreakBurst(transform.position, RuneVisual.RingColor); }
            catch (Exception ex) { MagiaLog.Site("FireZone.StartBreak#3", ex); }
            try { _ring.Hide(); } catch (Exception ex) { MagiaLog.Site("FireZone.StartBreak#4", ex); }
            try { RuneCircleCore.Upsert(RuneCircleCore.CircleKind.Kenaz, GetInstanceID(), GroundCenter, Radius,
                false, _glyph != null ? _glyph.transform.position.y : Center.y); }
            catch (Exception ex) { MagiaLog.Site("FireZone.StartBreak#5", ex); }
            if (_glyph != null) _glyph.SetFade(1f);
        }

        void SpawnerPulse()
        {
            // Spawner damage uses the same saturation strength as combat. The Eitr per hit is the
            // damage times the level's rate.
            float dmg = RuneOfKenazPlugin.FireDamageFor(Level);
            dmg = MagiaKenazSaturationRules.Scale(dmg,
                MagiaKenazSaturationRules.StrengthIf(
                    RuneOfKenazPlugin.SaturationEnabled, Radius, PouredEitr));
            float perDmg = dmg * RuneOfKenazPlugin.EitrPerDamageFor(Level);
            float pool = PouredEitr;
            // Nothing happens unless the pool covers at least one full hit.
            if (pool < perDmg || dmg <= 0.01f) return;

            // Damage is credited to the owner only if the owner is among the loaded players;
            // otherwise the attacker is null.
            Player attacker = null;
            long ownerId = OwnerPid;
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && pl.GetPlayerID() == ownerId) { attacker = pl; break; }

            // Liczba trafionych gniazd ograniczona tym, na co stać pulę;
            // pula schodzi za każde faktycznie trafione gniazdo.
            int hits = MagiaRuniczna.MagiaWorldHit.HitSpawnersBudgeted(GroundCenter, Radius,
                dmg, attacker, MagiaWorldHitBudgetRules.Affordable(pool, perDmg));
            if (hits > 0)
            {
                MagiaPoolDiag.Circle(transform.position, "Kenaz", "gniazda potworów", Mathf.Min(pool, perDmg * hits));
                // Pool minus the cost of the hits actually landed. Example: perDmg 5 with 2 hits
                // takes 12 down to 2.
                SetPouredLocal(Mathf.Max(0f, pool - perDmg * hits));
            }
        }

        void RPC_Sparks(long sender, ZPackage pkg)
        {
            try
            {
                // Nadawca pokazał iskry już lokalnie — własne RPC pomijamy.
                if (ZNet.instance != null && sender == ZNet.GetUID()) return;
                // The count is clamped to 0–32, which matches the sender's 32-position cap; a
                // malformed package is caught.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 32);
                for (int i = 0; i < n; i++) SpawnHitSpark(pkg.ReadVector3());
            }
            catch (Exception ex) { MagiaLog.Site("FireZone.RPC_Sparks", ex); }
        }

        void RPC_Spark(long sender, Vector3 pos)
        {
            try
            {
                // Nadawca już pokazał iskrę przy zadaniu obrażeń — własne RPC pomijamy.
                if (ZNet.instance != null && sender == ZNet.GetUID()) return;
                SpawnHitSpark(pos);
            }
            catch (Exception ex) { MagiaLog.Site("FireZone.RPC_Spark#1", ex); }
        }

        /// <summary>
        /// Local-only one-shot burst of 10 particles; the object removes itself after 0.8 s.
        /// </summary>
        static void SpawnHitSpark(Vector3 pos)
        {
            try
            {
                var go = new GameObject("KenazHitSpark");
                go.transform.position = pos;
                var ps = go.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.duration = 0.25f; main.loop = false;
                main.startLifetime = 0.3f; main.startSpeed = 1.5f;
                main.startSize = 0.08f; main.startColor = new Color(1f, 0.7f, 0.25f, 0.9f);
                main.maxParticles = 16;
                var emission = ps.emission;
                emission.rateOverTime = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 10) });
                ps.Play();
                UnityEngine.Object.Destroy(go, 0.8f);
            }
            catch (Exception ex) { MagiaLog.Site("FireZone.SpawnHitSpark#1", ex); }
        }

        // ------------------------------------------------------------------ statyczne

        /// <summary>
        /// Utrzymuje limit gracza: gdy chce <c>keepUnder&gt;=1</c> kręgów, a już ma ich tyle lub więcej
        /// (aktywnych, nie milknących), gasi najstarsze — tyle, by po nowym było dokładnie
        /// <c>keepUnder</c>. Wykorzystuje istniejący przepływ ZDO: <c>BreakForCapEvict</c> ustawia
        /// <c>ZDispelled</c>, więc podpięte sieciowe przejście do stanu „milknie” (<c>StartBreak</c>)
        /// dalej robi całą robotę na każdym kliencie — bez nowych RPC. Zwraca, ile właśnie zgaszono.
        /// </summary>
        internal static int EvictOldestMine(int keepUnder, long pid)
        {
            // A cap below 1 or an unknown player evicts nothing.
            if (keepUnder < 1 || pid == 0L) return 0;
            int evicted = 0;
            // Each pass recounts and ends the oldest active, not-yet-breaking circle of pid. On
            // equal BornStamp the earlier circle in s_all wins.
            while (CountMine() >= keepUnder)
            {
                FireZone oldest = null;
                float oldestBorn = float.MaxValue;
                for (int i = 0; i < s_all.Count; i++)
                {
                    FireZone z = s_all[i];
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid != pid) continue;
                    float born = z.BornStamp;
                    if (born < oldestBorn) { oldestBorn = born; oldest = z; }
                }
                // The loop also stops when no candidate is left.
                if (oldest == null) break;
                oldest.BreakForCapEvict();
                // Natychmiast „posprzątaj" we własnym rejestrze, żeby pętla nie zgasiła ZA DUŻO
                // (CountMine przestanie widzieć ten krąg od razu, zamiast czekać na animację).
                try { oldest.UntrackMine(); }
                catch (Exception ex) { MagiaLog.Site("FireZone.EvictOldestMine#1", ex); }
                evicted++;
                // Stops after the ninth eviction at the latest.
                if (evicted > 8) break; // twardy ogranicznik pętli
            }
            return evicted;
        }

        public static void Spawn(Vector3 groundPoint, float radius, float initialPool, int level)
        {
            if (RuneOfKenazPlugin.ZonePrefab == null)
            {
                RuneOfKenazPlugin.Log.LogError("Brak prefabu Kenaz.");
                return;
            }

            // Limit kręgów gracza (najwyżej 4): przy pełnym limicie gasimy najstarsze.
            s_myZones.RemoveAll(v => v == null || !v.IsValid());
            int cap = RuneOfKenazPlugin.MaxZonesFor(level);
            // Whatever the configuration, the cap stays between 1 and 4.
            cap = Mathf.Clamp(cap, 1, 4);
            long pidSpawn = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            int cnt = CountMine();
            int evicted = 0;
            // Eviction needs a known local player, because circles are matched by player ID.
            if (cnt >= cap && pidSpawn != 0L) evicted = EvictOldestMine(cap, pidSpawn);

            float glyphH = RuneOfKenazPlugin.GlyphHeight.Value;
            // The object sits at glyph height above the ground point; GroundCenter subtracts the
            // same height.
            Vector3 spawnPoint = groundPoint + Vector3.up * glyphH;

            var go = UnityEngine.Object.Instantiate(RuneOfKenazPlugin.ZonePrefab, spawnPoint, Quaternion.identity);
            var nview = go.GetComponent<ZNetView>();
            // If the instance has no valid network view it is destroyed and no circle is created.
            if (nview == null || !nview.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            // The creator writes the initial state, which every client's Tick then reads.
            ZDO zdo = nview.GetZDO();
            zdo.Set(ZRadius, radius);
            zdo.Set(ZLevel, level);
            zdo.Set(ZPoured, Mathf.Max(0f, initialPool));
            zdo.Set(ZDispelled, false);
            // ZBorn is BornStamp's fallback for ordering circles for the cap, after CircleLifetime's birth.
            zdo.Set(ZBorn, Time.unscaledTime);
            CircleLifetime.EnsureBorn(zdo, true);
            // Without a local player no owner is stored, and OwnerPid reads 0.
            if (Player.m_localPlayer != null) zdo.Set(ZOwnerPid, pidSpawn);

            s_myZones.Add(nview);
            if (evicted > 0)
            {
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                        evicted == 1
                            ? "Kenaz — zgaszono najstarszy krąg (limit 4)"
                            : $"Kenaz — zgaszono {evicted} najstarsze kręgi (limit 4)");
                }
                catch (Exception ex) { MagiaLog.Site("FireZone.Spawn#1", ex); }
            }
        }

        public static GameObject CreatePrefab()
        {
            // The prefab is built in code; a glyph failure only logs a warning and leaves the
            // circle without its floating glyph.
            var go = CirclePrefab.Empty("RuneOfKenaz_Zone", true, true, true);
            try { MagiaRuniczna.MagiaRuneDisplay.FloatingGlyph(go.transform, 0.6f, MagiaRuniczna.MagiaRuneId.Kenaz, "KenazGlyph"); }
            catch (Exception ex) { RuneOfKenazPlugin.Log.LogWarning("Glif Kenaz: " + ex.Message); }
            CirclePrefab.Glow(go, new Color(1f, BreakSeconds, 0.22f), 0.4f, 5f);

go.AddComponent<FireZone>();
            // Registered with the Jotunn PrefabManager so instances can be created over the
            // network.
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(go);
            RuneOfKenazPlugin.Log.LogInfo("Prefab RuneOfKenaz_Zone");
            return go;
        }

        internal void UntrackMine()
        {
            // Removes this circle from the client's spawned list.
            if (_nview != null) s_myZones.Remove(_nview);
        }

        void OwnerTick(ZDO zdo)
        {
            bool freezing = false;
            try { freezing = EnvMan.IsFreezing(); }
            catch (Exception ex) { MagiaLog.Site("FireZone.OwnerTick#1", ex); }
            // Players inside are counted only when it is freezing and the pool holds more than
            // 0.01.
            int inside = freezing && PouredEitr > 0.01f ? PlayersInside() : 0;
            if (freezing && PouredEitr > 0.01f && inside > 0)
            {
                // Grzanie graczy w kręgu na mrozie kosztuje pulę.
                float rate = HeatRate(inside, MagiaSynergy.HeatEitrPerSecForKenaz(GetInstanceID(), HeatBase()));
                // The heat rate is scaled by the radius upkeep multiplier.
                rate = MagiaKenazSaturationRules.Scale(rate, UpkeepMul());
                _heatAcc += Time.deltaTime * rate;
                // Heat cost is taken in chunks of at least 0.25, which limits pool writes; at 0.5
                // per second one chunk is spent every 0.5 s. When heating stops the built-up
                // remainder is dropped.
                if (_heatAcc >= 0.25f)
                {
                    float spend = _heatAcc;
                    _heatAcc = 0f;
                    float left = Mathf.Max(0f, PouredEitr - spend);
                    MagiaPoolDiag.Circle(transform.position, "Kenaz", "grzanie na mrozie", PouredEitr - left);
                    SetPouredLocal(left);
                }
            }
            else _heatAcc = 0f;

            if (Time.time >= _nextCache)
            {
                // The refresh interval setting is clamped to 0.35–1.5 s.
                _nextCache = Time.time + Mathf.Clamp(RuneOfKenazPlugin.TargetCacheInterval.Value, 0.35f, 1.5f);
                RefreshTargetCache();
            }
            if (Time.time >= _nextCombat)
            {
                // One combat pulse per second.
                _nextCombat = Time.time + 1f;
                CombatPulse();
            }
        }

        void RefreshTargetCache()
        {
            _cached.Clear();
            Vector3 center = GroundCenter;
            // The sphere is 0.5 larger than the radius and includes triggers. ContainsPoint then
            // applies the circle's real shape.
            int n = Physics.OverlapSphereNonAlloc(center, Radius + 0.5f, s_overlap,
                LayerMask.GetMask("character", "character_net", "character_ghost", "character_large"),
                QueryTriggerInteraction.Collide);
            long ownerId = OwnerPid;
            for (int i = 0; i < n; i++)
            {
                Collider col = s_overlap[i];
                if (col == null) continue;
                Character ch = col.GetComponentInParent<Character>();
                if (ch == null || ch.IsDead() || !ContainsPoint(ch.transform.position)) continue;
                if (!MagiaHostileFilter.IsValidEnemy(ch, ownerId)) continue;
                // A character with several colliders is added only once.
                if (!_cached.Contains(ch)) _cached.Add(ch);
            }
            MagiaCircleProbe.Report("Kenaz", _nview, center, Radius, n, _cached.Count, PouredEitr, ownerId);
        }

        internal static float WetMul(bool wet)
        {
            if (!wet) return 1f;
            // Dry targets take full damage; wet ones take the spec value, 0.75 by default.
            return MrSpec.Num("kenaz_krag.deszcz", 0.75f);
        }

        internal static int WetAfterPulses()
        {
            // The spec value is rounded and never negative, 2 by default.
            return Mathf.Max(0, Mathf.RoundToInt(MrSpec.Num("kenaz_krag.mokryDopalaniePulsy", 2f)));
        }

        internal static float WetAfterShare()
        {
            return MrSpec.Num("kenaz_krag.mokryDopalanieUdzial", 0.33f);
        }

        internal static bool IsWetTarget(Character ch)
        {
            try
            {
                // World rain makes every target wet; otherwise the target's own Wet status
                // decides. Any failure counts as dry.
                if (EnvMan.IsWet()) return true;
                SEMan se = ch != null ? ch.GetSEMan() : null;
                return se != null && se.HaveStatusEffect(SEMan.s_statusEffectWet);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("FireZone.IsWetTarget", ex);
                return false;
            }
        }

        float WetAfterPulse(Player owner, float pool, float costMul)
        {
            // Each pending entry burns once. A partial pool scales the burn and empties the pool;
            // for example pool 4 against cost 8 gives half the burn and pool 0. Dead targets,
            // finished entries and an empty pool remove the entry.
            if (_after.Count == 0) return pool;
            _afterDone.Clear();
            foreach (var kv in _after)
            {
                Character ch = kv.Key;
                WetAfter wa = kv.Value;
                if (_hitNow.Contains(ch)) continue;
                if (ch == null || ch.IsDead() || wa.Left <= 0 || pool <= 0f) { _afterDone.Add(ch); continue; }
                // The cost uses the same per-damage rate as the main pulse.
                float cost = MrDamage.Cost(wa.Amount, 0f, costMul);
                float scale = PartialScale(pool, cost);
                if (scale <= 0f) { _afterDone.Add(ch); continue; }
                try
                {
                    var pkt = new MrPacket { Source = "KenazKragMokry", BurnFire = wa.Amount * scale };
                    MrEffects.Apply(ch, owner, pkt);
                    MagiaRuneStats.AddSpec(MagiaRuneId.Kenaz, wa.Amount * scale);
                }
                catch (Exception ex) { MagiaLog.Site("FireZone.WetAfterPulse", ex); }
                pool = scale < 1f ? 0f : pool - cost;
                wa.Left--;
                if (wa.Left <= 0) _afterDone.Add(ch);
            }
            foreach (var ch in _afterDone) _after.Remove(ch);
            return pool;
        }

        void CombatPulse()
        {
            // Spawners are hit first. PouredEitr is read afterward, once SpawnerPulse has run.
            _hitNow.Clear();
            try { SpawnerPulse(); }
            catch (Exception ex) { MagiaLog.Site("FireZone.SpawnerPulse", ex); }
            // With no cached targets, the pulse ends after the spawners.
            if (_cached.Count == 0) return;

            float dmg = RuneOfKenazPlugin.FireDamageFor(Level);
            float perDmg = RuneOfKenazPlugin.EitrPerDamageFor(Level);
            float slowEdge = RuneOfKenazPlugin.SlowEdgeFor(Level);
            float knock = RuneOfKenazPlugin.KnockbackForceFor(Level);
            float knockEitr = RuneOfKenazPlugin.KnockbackEitrFor(Level);
            float knockCd = RuneOfKenazPlugin.KnockbackCooldown.Value;
            long ownerId = OwnerPid;
            Player attacker = null;
            try
            {
                foreach (var pl in Player.GetAllPlayers())
                    if (pl != null && pl.GetPlayerID() == ownerId) { attacker = pl; break; }
            }
            catch (Exception ex) { MagiaLog.Site("FireZone.CombatPulse#1", ex); }

            float pool = PouredEitr;
            float poolBefore = pool;
            float strength = MagiaKenazSaturationRules.StrengthIf(RuneOfKenazPlugin.SaturationEnabled, Radius, pool);
            int hits = 0, applied = 0;
            Vector3 center = GroundCenter;
            for (int i = 0; i < _cached.Count; i++)
            {
                Character ch = _cached[i];
                if (ch == null || ch.IsDead() || !ContainsPoint(ch.transform.position)) continue;

                bool wet = IsWetTarget(ch);
                float wetMul = WetMul(wet);
                // Flat and percentage damage both take the wet multiplier and the saturation
                // strength.
                float flat = MagiaKenazSaturationRules.Scale(dmg * wetMul, strength);
                float pct = MagiaKenazSaturationRules.Scale(wetMul * MrDamage.PctPart(
                    s_rule ?? (s_rule = MrDamage.Rule("kenaz_krag")), Level,
                    MrEffects.MaxHp(ch), MrEffects.Boss(ch)), strength);
                float total = flat + pct;
                // s_stack.Share returns how much of the total this circle may apply to the target,
                // keyed by the target's and the circle's ZDO ids. shareMul scales flat and
                // percentage alike, so the cost follows the share; total 20 with share 10 gives
                // 0.5.
                float share = s_stack.Share(ch.GetZDOID().ToString(), _nview.GetZDO().m_uid.ToString(), total, Time.time);
                float shareMul = total > 0.0001f ? share / total : 0f;
                float cost = MrDamage.Cost(flat * shareMul, pct * shareMul, perDmg);
                float scale = PartialScale(pool, cost);
                // When the pool covers nothing, the remaining pool is written and the whole pulse
                // ends: later targets, wet follow-ups and the final diagnostics are skipped.
                if (scale <= 0f) { SetPouredLocal(Mathf.Max(0f, pool)); return; }
                float burn = share * scale;

                try
                {
                    string nm = (ch.name + ch.m_name).ToLowerInvariant();
                    // Stone-like targets are recognised by name substrings. Burn 10 becomes 5.5
                    // fire, 9 pickaxe and 2.5 instant damage at tool tier 4.
                    bool golem = nm.Contains("golem") || nm.Contains("construct") || nm.Contains("stonegole");
                    var pkt = new MrPacket { Source = "KenazKrag" };
                    if (golem)
                    {
                        // Kamienne stwory: mniej ognia, więcej obrażeń kilofem.
                        pkt.BurnFire = burn * 0.55f;
                        pkt.Instant.m_pickaxe = burn * 0.9f;
                        pkt.Instant.m_damage = burn * 0.25f;
                        pkt.ToolTier = 4;
                    }
                    else pkt.BurnFire = burn;
                    if (MrEffects.Apply(ch, attacker, pkt)) applied++;
                    _hitNow.Add(ch);
                    // A wet, non-stone target gets a fresh follow-up entry that replaces any older
                    // one; any other target loses its entry.
                    if (wet && !golem)
                        _after[ch] = new WetAfter { Left = WetAfterPulses(), Amount = burn * WetAfterShare() };
                    else
                        _after.Remove(ch);
                    MagiaRuneStats.AddSpec(MagiaRuneId.Kenaz, burn);
                    MagiaKenazCookedDrops.MarkBurnedByKenaz(ch);
                    hits++;
                    // The spark shows here at once and is buffered for the other clients, whose
                    // RPC handler skips the sender.
                    SpawnHitSpark(ch.GetCenterPoint());
                    if (_sparkBuf.Count < 32) _sparkBuf.Add(ch.GetCenterPoint());
                }
                catch (Exception ex) { MagiaLog.Site("FireZone.CombatPulse#4", ex); }
                // A partial payment empties the pool; a full one subtracts the cost.
                pool = scale < 1f ? 0f : pool - cost;

                // Spowolnienie przy krawędzi kręgu.
                float dist = HorizontalDist(ch.transform.position, center);
                float edgeStart = Radius * 0.7f;
                if (dist >= edgeStart && Radius > 0.1f)
                {
                    // The slow starts at 70% of the radius and is full at the edge. Radius 10 at
                    // distance 8.5 gives 0.5 of slowEdge.
                    float edgeT = Mathf.Clamp01((dist - edgeStart) / (Radius * 0.3f));
                    KenazSlow.Apply(ch, slowEdge * edgeT, 1.2f);
                }

                // Odrzut od środka, z własnym czasem odnowienia.
                if (knock > 0.05f && !MagiaHostileFilter.IsHeavyOrBoss(ch))
                {
                    int id = ch.GetInstanceID();
                    s_knockCd.TryGetValue(id, out float readyAt);
                    if (Time.time >= readyAt)
                    {
                        // A knockback the pool cannot afford writes the pool and ends the pulse.
                        if (pool < knockEitr) { SetPouredLocal(Mathf.Max(0f, pool)); return; }
                        pool -= knockEitr;
                        s_knockCd[id] = Time.time + knockCd;
                        try
                        {
                            Vector3 dir = ch.transform.position - center;
                            // A small upward component lifts the push. A target almost at the
                            // center is pushed along world forward instead of an undefined
                            // direction.
                            dir.y = 0.15f;
                            if (dir.x * dir.x + dir.z * dir.z < 0.01f) dir = Vector3.forward;
                            ch.ApplyPushback(dir.normalized, knock);
                        }
                        catch (Exception ex) { MagiaLog.Site("FireZone.CombatPulse#5", ex); }
                    }
                }
            }

            // Wet follow-ups spend whatever pool the direct hits left.
            pool = WetAfterPulse(attacker, pool, perDmg);
            _hitNow.Clear();
            // The pool is written only when it changed by more than 0.01.
            if (Mathf.Abs(pool - PouredEitr) > 0.01f)
            {
                MagiaPoolDiag.Circle(transform.position, "Kenaz", "ogień w walce", PouredEitr - Mathf.Max(0f, pool));
                SetPouredLocal(Mathf.Max(0f, pool));
            }
            MagiaCircleProbe.Pulse("Kenaz", hits, applied, poolBefore, PouredEitr, _nview.GetZDO().GetFloat(ZPoured, -1f));
        }

        /// <summary>Jaką część kosztu pokrywa pula: 1 gdy całą, 0 gdy pusto.</summary>
        internal static float PartialScale(float pool, float need)
        {
            // Pool 3 against need 6 gives 0.5. Both an empty pool and a need of 0 or less give 0,
            // which callers treat as unpaid.
            if (pool <= 0.0001f || need <= 0f) return 0f;
            return pool >= need ? 1f : pool / need;
        }

        static float HorizontalDist(Vector3 a, Vector3 b)
        {
            // Height is ignored; only ground-plane distance counts.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        internal bool ContainsPoint(Vector3 worldPos)
        {
            Vector3 d = worldPos - GroundCenter;
            // Vertical offset counts at 0.35, so the test shape reaches Radius/0.35 up and down.
            // At radius 7 a point 20 above the center is inside, since 20 × 0.35 = 7.
            d.y *= 0.35f;
            return d.magnitude <= Radius;
        }

        internal float UpkeepMul()
        {
            return MagiaKenazSaturationRules.UpkeepIf(RuneOfKenazPlugin.SaturationEnabled, Radius);
        }

        internal static float HeatBase()
        {
            // Without the setting the base rate is 0.5 per second; a configured value is never
            // negative.
            if (RuneOfKenazPlugin.HeatEitrPerSecV2 == null) return 0.5f;
            return Mathf.Max(0f, RuneOfKenazPlugin.HeatEitrPerSecV2.Value);
        }

        internal static float HeatRate(int playersInside, float baseRate)
        {
            if (playersInside <= 0) return 0f;
            // Two or more players multiply the rate by the group setting, at least 1 and 1.25 by
            // default. Base 0.5 with three players gives 0.625.
            float groupMul = playersInside >= 2
                ? (RuneOfKenazPlugin.HeatGroupMulMax != null ? Mathf.Max(1f, RuneOfKenazPlugin.HeatGroupMulMax.Value) : 1.25f)
                : 1f;
            return Mathf.Max(0f, baseRate) * groupMul;
        }

        int PlayersInside()
        {
            int n = 0;
            try
            {
                foreach (var pl in Player.GetAllPlayers())
                    if (pl != null && !pl.IsDead() && ContainsPoint(pl.transform.position)) n++;
            }
            catch (Exception ex) { MagiaLog.Site("FireZone.PlayersInside#1", ex); }
            return n;
        }

        internal bool IsPlayerInside(Player p)
        {
            if (p == null) return false;
            return ContainsPoint(p.transform.position);
        }

        /// <summary>Aktywne, nie milknące kręgi lokalnego gracza (bez gracza: wszystkie).</summary>
        internal static int CountMine()
        {
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            int n = 0;
            for (int i = 0; i < s_all.Count; i++)
            {
                FireZone z = s_all[i];
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                // With no local player, pid is 0 and every active circle counts.
                if (pid == 0L || z.OwnerPid == pid) n++;
            }
            return n;
        }

        void FlushSparks()
        {
            try
            {
                if (_nview != null && _nview.IsValid())
                {
                    var pkg = new ZPackage();
                    // A count followed by positions, the layout RPC_Sparks reads back.
                    pkg.Write(_sparkBuf.Count);
                    for (int i = 0; i < _sparkBuf.Count; i++) pkg.Write(_sparkBuf[i]);
                    // Sent to everybody, including the sender, whose handler ignores it.
                    _nview.InvokeRPC(ZNetView.Everybody, RpcSparks, pkg);
                }
            }
            catch (Exception ex) { MagiaLog.Site("FireZone.FlushSparks", ex); }
            // The buffer is cleared even when sending fails.
            _sparkBuf.Clear();
        }

        internal bool IsZoneOwner => _nview != null && _nview.IsValid() && _nview.IsOwner();

        /// <summary>Stały klucz kręgu z ZDOID; gdy brak ZDO — wartość zastępcza.</summary>
        internal long ZoneKey
        {
            get
            {
                try
                {
                    if (_nview != null && _nview.IsValid())
                    {
                        ZDOID id = _nview.GetZDO().m_uid;
                        // Combines the ZDO's user ID and ID into one long. Without a ZDO the key
                        // is long.MaxValue - 1.
                        return id.UserID * 1000003L + id.ID;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("FireZone.ZoneKey", ex); }
                return long.MaxValue - 1L;
            }
        }

        internal void BroadcastCookDone(Vector3 pos)
        {
            // The flash shows locally first; RPC_CookDone on the sender skips its own broadcast.
            KenazCookFx.Flash(pos);
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC(ZNetView.Everybody, RpcCookDone, pos);
        }

        void RPC_CookDone(long sender, Vector3 pos)
        {
            try
            {
                // Nadawca już pokazał błysk lokalnie.
                if (ZNet.instance != null && sender == ZNet.GetUID()) return;
                KenazCookFx.Flash(pos);
            }
            catch (Exception ex) { MagiaLog.Site("FireZone.RPC_CookDone", ex); }
        }
    }
}
