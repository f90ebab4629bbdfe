/*
 * Runs a networked zone that spends its poured eitr to apply a seal to hostile characters standing
 * inside its radius. Each frame, Update flushes the pour helper and calls Tick. Tick reads the
 * shared ZDO values (radius, level, pool and dispel flag), clamps the radius and applies the
 * lifetime and drain rules. It then drives the glyph, light, haze and boundary ring from a
 * presence value, and only the ZDO owner goes on to scan for targets and write back the reduced
 * pool. A dispel starts a timed break that fades the visuals, after which the owner destroys the
 * object. A static list of live zones lets Spawn retire the local player's oldest circles before
 * it places a new one.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfTiwaz
{
    public class SealZone : MonoBehaviour
    {
        /// <summary>
        /// These are ZDO keys shared by every peer. Spawn writes them and Tick reads them back each
        /// frame, so renaming one makes existing circles lose that value.
        /// </summary>
        public const string ZRadius = "rot_radius";
        public const string ZPoured = "rot_sat";
        public const string ZLevel = "rot_level";
        public const string ZOwnerPid = "rot_owner_pid";
        public const string ZDispelled = "rot_dispelled";

        /// <summary>Moment postawienia świętej strefy.</summary>
        public const string ZBorn = "rot_born";

        /// <summary>
        /// These RPC names are handed to the break and pour helpers, which register them in Awake.
        /// Every peer must use the same strings.
        /// </summary>
        public const string RpcDispel = "RoT_Dispel";
        public const string RpcSat = "RoT_Sat";

        /// <summary>
        /// This is the length of the dispel fade in seconds. Tick divides the elapsed break time by
        /// it and lets the owner destroy the object once the ratio reaches 1.
        /// </summary>
        public const float BreakSeconds = 0.55f;

        private ZNetView _nview;

        internal float Radius { get; private set; }

        internal float PouredEitr { get; private set; }
        internal bool IsActive { get; private set; }
        internal int Level { get; private set; }
        internal Vector3 Center => transform.position;

        private RuneGlyphOrb _glyph;
        private bool _lastGlyphHover;
        private bool _lastGlyphPour;
        private Light _light;
        private float _seed;
        private TiwazHaze _haze;
        private float _presence;

        private CircleBreak _breakObj;

        /// <summary>
        /// The helper is built lazily, so the first access (Register in Awake) creates it. It
        /// receives CanBeDispelledBy and OnBreak as callbacks, which ties dispel permission and the
        /// break effects to this instance.
        /// </summary>
        private CircleBreak Break => _breakObj ??= new CircleBreak(
            RpcDispel, ZDispelled, BreakSeconds, CanBeDispelledBy, OnBreak, "SealZone.OnBreak");

        private CirclePour _pourObj;

        /// <summary>
        /// The setter lambda writes PouredEitr and the getter reads it, so the helper and Tick
        /// share one local pool value.
        /// </summary>
        private CirclePour Pour => _pourObj ??= new CirclePour(RpcSat, ZPoured, CirclePour.NonNeg,
            p => { PouredEitr = p; }, "SealZone.Pour", () => PouredEitr);

        /// <summary>
        /// Spawn lifts the object by GlyphHeight above the ground point, and subtracting the same
        /// value here recovers that point. The ring, haze, target scan and ContainsPoint all
        /// measure from it.
        /// </summary>
        internal Vector3 GroundCenter => transform.position - Vector3.up * RuneOfTiwazPlugin.GlyphHeight.Value;

        internal bool IsDispelling => Break.Active;

        /// <summary>
        /// The result is zero when the view is missing or invalid, or when no owner was stored.
        /// FindOwner maps zero to the local player.
        /// </summary>
        internal long OwnerPid => _nview != null && _nview.IsValid()
            ? _nview.GetZDO().GetLong(ZOwnerPid, 0L)
            : 0L;

        /// <summary>
        /// Moment postawienia zapisany w ZDO; gdy go brak — czas pierwszego rysowania kręgu,
        /// a na końcu InstanceID.
        /// </summary>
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
                        // The world-clock birth is stored in milliseconds and converted to
                        // seconds; for example, 125000 ms gives 125. A value of zero or below
                        // means it was never set, so the session stamp is tried next.
                        if (ms > 0L) return ms / 1000f;
                        float b = _nview.GetZDO().GetFloat(ZBorn, -1f);
                        if (b >= 0f) return b;
                    }
                }
                catch (System.Exception e) { MagiaLog.Site("SealZone.TryNudgeRadius#2", e); }
                // The first-draw time is only a local fallback; the instance ID at least gives
                // every zone some distinct value to compare.
                if (_ringBornAt >= 0f) return _ringBornAt;
                return GetInstanceID();
            }
        }

        /// <summary>
        /// Holds the local time of the first frame that got past the lifetime checks; -1 means that
        /// frame has not happened yet. It also starts the 1.8 s intro window passed to the presence
        /// tick.
        /// </summary>
        private float _ringBornAt = -1f;

        private readonly SurfaceRing _ring = new SurfaceRing("TiwazBoundary");
        private readonly CirclePresence _pres = new CirclePresence(true);

        private void Awake()
        {
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Tiwaz,
                () => Radius, 0);
            // Entering the static list here makes the zone visible to CountMine and
            // EvictOldestMine until OnDestroy removes it.
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            _seed = Random.value * 100f;
            // Without a ZNetView no RPC handlers are registered, and Tick keeps IsActive false on
            // every frame.
            if (_nview != null)
            {
                Break.Register(_nview);
                Pour.Register(_nview);
            }
            _glyph = GetComponentInChildren<RuneGlyphOrb>(true);
            _haze = gameObject.AddComponent<TiwazHaze>();
            // Starting the glyph at fade 0 hides it until the presence value brings it in.
            if (_glyph != null) { _glyph.MakeUnique(); _glyph.SetFade(0f); }
            _light = GetComponentInChildren<Light>(true);
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
            // Each cleanup step has its own try, so a failure in one still lets the others run.
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.OnDestroy#1", e); }
            try { MagiaRuniczna.RuneCircleCore.Remove(GetInstanceID()); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.OnDestroy#2", e); }
            try { _ring.Dispose(); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.OnDestroy#3", e); }
        }

        private void Update()
        {
            // The pour helper is flushed before Tick, so its pending state is settled before the
            // pool is re-read from the ZDO.
            Pour.Flush();
            try
            {
                Tick();
                _ring.Tick();
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Once(RuneOfTiwazPlugin.Log, "tiwaz.zone", "Błąd Tiwaz strefa: " + e, BepInEx.Logging.LogLevel.Error); }
        }

        private void Tick()
        {
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
            {
                IsActive = false;
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // A dispel made on another peer arrives through the ZDispelled flag. Starting the
            // break here, once, makes every client play the fade.
            if (zdo.GetBool(ZDispelled, false) && !Break.Active) StartBreak();
            // Missing or zero levels are treated as level 1.
            Level = Mathf.Max(1, zdo.GetInt(ZLevel, 1));
            // If the key is absent, the current local value is kept. Negative stored values become
            // 0.
            float stored = Mathf.Max(0f, zdo.GetFloat(ZPoured, PouredEitr));
            // While a pour is being held, the larger of the local and stored values is kept, so a
            // stale stored pool cannot pull the amount back down mid-pour. Otherwise the stored
            // value wins.
            PouredEitr = Pour.Holding ? Mathf.Max(PouredEitr, stored) : stored;
            float min = RuneOfTiwazPlugin.RadiusMinFor();
            float max = RuneOfTiwazPlugin.RadiusMaxFor(Level);
            max = MagiaRuniczna.PillarSockets.CapFor(zdo, max);
            // A missing radius defaults to the maximum, which pillar sockets may already have
            // lowered.
            float raw = zdo.GetFloat(ZRadius, max);
            float clamped = Mathf.Clamp(raw, min, max);
            Radius = clamped;
            // Only the owner corrects the stored radius, and only when it is off by more than
            // 0.05, so the ZDO is not rewritten every frame. For example, a raw value of 12 with
            // max 10 gives Radius 10, and the owner stores 10.
            if (_nview.IsOwner() && Mathf.Abs(raw - clamped) > 0.05f) zdo.Set(ZRadius, clamped);

            if (Break.Active)
            {
                // For example, 0.275 s into the 0.55 s break gives t = 0.5, so the glyph fade is
                // 0.5 and the light intensity is 0.1.
                float t = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
                if (_glyph != null) _glyph.SetFade(1f - t);
                try
                {
                    // During the break, the haze is ticked with active set to false so it winds
                    // down instead of tracking the zone.
                    if (_haze != null)
                        _haze.Tick(Vector3.zero, 0f, false, Vector3.zero, Vector3.right, Vector3.up, 1f);
                }
                catch (System.Exception e) { MagiaLog.Site("RuneOfTiwaz/SealZone.Tick#1", e); }
                if (_light != null) _light.intensity = 0.2f * (1f - t);
                // Only the owner destroys the network object, and only once the fade has fully
                // run.
                if (_nview.IsOwner() && t >= 1f && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // EnsureBorn must run before LifetimeExceeded so the age check has a birth time. Each
            // check that starts a break returns before any visuals are updated.
            CircleLifetime.EnsureBorn(zdo, _nview.IsOwner());
            if (_nview.IsOwner() && CircleLifetime.LifetimeExceeded(zdo))
            {
                zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }
            if (_nview.IsOwner() && CircleLifetime.TickIdleDrain(zdo, PouredEitr, out float drained))
                SetPouredLocal(drained);
            IsActive = true;
            if (_nview.IsOwner())
            {
                // A rescue only counts when it raises the pool by more than 0.001. A smaller or
                // lower result is ignored.
                float rescued = CircleLifetime.Rescue(transform.position, PouredEitr);
                if (rescued > PouredEitr + 0.001f) SetPouredLocal(rescued);
            }
            if (_nview.IsOwner() && CircleLifetime.ShouldVanishEmpty(PouredEitr))
            {
                zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }

            // The stamp is set here, after the lifetime checks, so a zone that breaks on its first
            // frame never records it.
            if (_ringBornAt < 0f) _ringBornAt = Time.time;
            Vector3 pivotPos = _glyph != null && _glyph.m_glyphPivot != null ? _glyph.m_glyphPivot.position : Vector3.zero;
            // The last argument is true for the first 1.8 s after the ring first drew.
            _presence = _pres.Tick(GroundCenter, Radius, pivotPos, GetInstanceID(), OwnerPid,
                Time.time - _ringBornAt < 1.8f);

            if (_glyph != null)
            {
                _glyph.SetFade(CirclePresence.Glyph(1f, _presence));
                _glyph.SetUrgency(0f);
                bool glyphHover = false;
                try { glyphHover = RuneCircleCore.IsHoverHighlighted(GetInstanceID()); }
                catch (System.Exception e) { MagiaLog.Site("RuneOfTiwaz/SealZone.Tick#2", e); }
                bool glyphPour = false;
                try { glyphPour = RuneCircleCore.IsPourHighlighted(GetInstanceID()); }
                catch (System.Exception e) { MagiaLog.Site("RuneOfTiwaz/SealZone.Tick#3", e); }
                Transform glyphTr = _glyph.transform;
                // The glyph scale is reapplied only when the hover or pour highlight changes, not
                // on every frame.
                if (glyphHover != _lastGlyphHover || glyphPour != _lastGlyphPour)
                {
                    _lastGlyphHover = glyphHover;
                    _lastGlyphPour = glyphPour;
                    CircleGlyphScale.Apply(glyphTr, glyphHover, glyphPour);
                }
            }

            if (_light != null)
            {
                _light.color = new Color(0.62f, 0.28f, 0.9f);
                _light.intensity = 0.7f * CirclePresence.Mul(0.35f, _presence);
                _light.range = 7f;
            }

            bool hover = false;
            bool pour = false;
            try { hover = RuneCircleCore.IsHoverHighlighted(GetInstanceID()); }
            catch (System.Exception e) { MagiaLog.Site("RuneOfTiwaz/SealZone.Tick#4", e); }
            try { pour = RuneCircleCore.IsPourHighlighted(GetInstanceID()); }
            catch (System.Exception e) { MagiaLog.Site("RuneOfTiwaz/SealZone.Tick#5", e); }
            float vis = RuneCircleCore.RingVisPresence(hover || pour, Time.time - _ringBornAt, _presence);
            // The breath factor swings between 0.94 and 1.00, completing one cycle in about 11.4 s
            // (2π / 0.55).
            float breath = 0.97f + 0.03f * Mathf.Sin(Time.time * 0.55f);
            // Below 0.02 visibility the ring is hidden instead of being drawn almost transparent.
            if (vis < 0.02f)
                _ring.Hide();
            else
                _ring.Show(GroundCenter, Radius,
                    RuneCircleCore.BoundaryAlpha(RuneOfTiwazPlugin.BoundaryAlpha.Value, vis, breath),
                    RuneCircleCore.BoundaryWidth(RuneOfTiwazPlugin.BoundaryWidth.Value),
                    RuneVisual.RingColor, false);

            try
            {
                if (_haze != null)
                {
                    Transform pivot = _glyph != null ? _glyph.m_glyphPivot : null;
                    // Without a glyph pivot, the haze sits 1.15 above the ground centre and uses
                    // the world axes.
                    Vector3 hazePos = pivot != null ? pivot.position : GroundCenter + Vector3.up * 1.15f;
                    Vector3 hazeRight = pivot != null ? pivot.right : Vector3.right;
                    Vector3 hazeUp = pivot != null ? pivot.up : Vector3.up;
                    _haze.Tick(GroundCenter, Radius, IsActive && !Break.Active, hazePos, hazeRight, hazeUp, _presence);
                }
            }
            catch (System.Exception e) { MagiaLog.Site("RuneOfTiwaz/SealZone.Tick#6", e); }

            // The zone is upserted every frame, so the shared circle registry always has the
            // current centre, radius, active state and glyph height.
            try { RuneCircleCore.Upsert(RuneCircleCore.CircleKind.Tiwaz, GetInstanceID(), GroundCenter, Radius, IsActive, _glyph != null ? _glyph.transform.position.y : Center.y); }
            catch (System.Exception e) { MagiaLog.Site("RuneOfTiwaz/SealZone.Tick#7", e); }

            // Target scanning and pool spending run only on the ZDO owner. The result reaches
            // other peers through the ZPoured value.
            if (_nview.IsOwner()) OwnerTick(zdo);
        }

        internal bool TryNudgeRadius(int notch)
        {
            // The nudge is refused for a zero notch, an invalid view or a break in progress. Later
            // checks also refuse it for circles in a pillar and circles whose ownership cannot be
            // claimed.
            if (notch == 0 || _nview == null || !_nview.IsValid() || Break.Active) return false;
            if (MagiaRuniczna.MagiaHandLimits.InPillar(this))
            {
                MagiaRuniczna.MagiaLog.Once("nudge.pillar.RuneOfTiwaz", "Kółko na kręgu słupa: wielkość zmienia panel słupa", BepInEx.Logging.LogLevel.Info);
                return false;
            }
            if (!MagiaRuniczna.MagiaOwn.Claim(_nview))
            {
                MagiaRuniczna.MagiaLog.Once("nudge.owner.RuneOfTiwaz", "Kółko na kręgu: nie udało się przejąć kręgu (właściciel ZDO inny)", BepInEx.Logging.LogLevel.Info);
                return false;
            }
            float min = RuneOfTiwazPlugin.RadiusMinFor();
            float max = RuneOfTiwazPlugin.RadiusMaxFor(Level);
            float step = RuneOfTiwazPlugin.WheelSizeStep != null ? RuneOfTiwazPlugin.WheelSizeStep.Value : 0.1f;
            // Each notch moves the radius by a share of the range, never less than 0.25. For
            // example, min 2, max 10 and step 0.1 give 0.8 per notch, so 9.5 plus one notch is
            // clamped to 10.
            float next = Mathf.Clamp(Radius + notch * Mathf.Max(0.25f, (max - min) * step), min, max);
            // Moves smaller than 0.04, as happens at a clamp limit, count as no change.
            if (Mathf.Abs(next - Radius) < 0.04f) return false;
            // Radius is set locally first so the change shows at once. The next Tick re-reads the
            // stored value and clamps it again.
            Radius = next;
            try { _nview.GetZDO().Set(ZRadius, next); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.TryNudgeRadius#1", e); }
            return true;
        }

        internal bool CanBeDispelledBy(long playerId) => CircleBreak.Allowed(
            RuneOfTiwazPlugin.DispelEnabled.Value, RuneOfTiwazPlugin.DispelOwnOnly.Value, OwnerPid, playerId);

        internal void RequestDispel(long playerId)
        {
            Break.Request(playerId);
        }

        internal void SetPouredLocal(float poured) => Pour.Set(poured);

        internal void SetPouredPaid(float poured, float paid) => Pour.SetPaid(poured, paid);

        private void StartBreak() => Break.Begin();

        private void OnBreak()
        {
            IsActive = false;
            // The break effects (timer clear, sound, burst, ring hide and registry update) each
            // run in their own try, so a failure in one does not stop the rest.
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.StartBreak#1", e); }
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.7f, 28f, 0.92f); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.StartBreak#2", e); }
            try { RuneCircleCore.SpawnBreakBurst(transform.position, RuneVisual.RingColor); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.StartBreak#3", e); }
            try { _ring.Hide(); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.StartBreak#4", e); }
            // The registry entry is updated with active set to false, so the shared circle data no
            // longer shows this zone as active once the break begins.
            try { RuneCircleCore.Upsert(RuneCircleCore.CircleKind.Tiwaz, GetInstanceID(), GroundCenter, Radius, false, _glyph != null ? _glyph.transform.position.y : Center.y); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.GetInstanceID#1", e); }
            // The glyph is reset to full fade so Tick's break branch can fade it down from 1.
            if (_glyph != null) _glyph.SetFade(1f);
        }

        private static Player FindOwner(long pid)
        {
            // An unknown owner and an owner who is not found both fall back to the local player.
            if (pid == 0L) return Player.m_localPlayer;
            try
            {
                var all = Player.GetAllPlayers();
                if (all != null) for (int i = 0; i < all.Count; i++)
                {
                    var p = all[i];
                    if (p != null && p.GetPlayerID() == pid) return p;
                }
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.FindOwner#1", e); }
            return Player.m_localPlayer;
        }

        /// <summary>
        /// Limit kręgów: liczymy i gasimy TYLKO krągi danego gracza, od najstarszego.
        /// </summary>
        internal static int EvictOldestMine(int keepUnder, long pid)
        {
            // Returns 0 without evicting when keepUnder is below 1 or the player is unknown.
            if (keepUnder < 1 || pid == 0L) return 0;
            int dispelled = 0;
            // The loop runs while the local player's count of live circles, from CountMine, is
            // still at or above keepUnder. For example, keepUnder 4 with four live circles evicts
            // the oldest until fewer remain.
            while (CountMine() >= keepUnder)
            {
                SealZone oldest = null;
                float best = float.MaxValue;
                for (int i = 0; i < s_all.Count; i++)
                {
                    var z = s_all[i];
                    // Zones that are inactive or already breaking are neither counted nor chosen.
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid != pid) continue;
                    // The smallest BornStamp marks the oldest zone, using the fallback order
                    // described above.
                    float born = z.BornStamp;
                    if (born < best) { best = born; oldest = z; }
                }
                // If no matching zone is left, the loop stops even when the count is still too
                // high.
                if (oldest == null) break;
                oldest.BreakForCapEvict();
                try { oldest.UntrackMine(); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.EvictOldestMine#1", e); }
                dispelled++;
                // The loop stops after nine evictions, even if the count has not yet dropped.
                if (dispelled > 8) break;
            }
            return dispelled;
        }

        /// <summary>Zgaszenie kręgu przy przekroczeniu limitu.</summary>
        internal void BreakForCapEvict()
        {
            // Krąg już w rozkruszaniu nie jest gaszony drugi raz.
            if (Break.Active) return;
            try
            {
                // Only the owner writes the flag that other peers react to in Tick. A non-owner
                // still plays the break locally.
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                    _nview.GetZDO().Set(ZDispelled, true);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.BreakForCapEvict#1", e); }
            StartBreak();
        }

        public static void Spawn(Vector3 groundPoint, float radius, float initialPool, int level)
        {
            if (RuneOfTiwazPlugin.ZonePrefab == null) { RuneOfTiwazPlugin.Log.LogError("Brak prefabu Tiwaz."); return; }
            // Views whose network object has gone invalid are pruned before a new one is added.
            s_myZones.RemoveAll(v => v == null || !v.IsValid());
            int max = RuneOfTiwazPlugin.MaxZonesFor(level);
            // The per-level limit is kept between 1 and 4 zones.
            max = Mathf.Clamp(max, 1, 4);
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            int mine = CountMine();
            int evicted = 0;
            // Eviction happens only when the local player is known and already has at least the
            // limit.
            if (mine >= max && pid != 0L) evicted = EvictOldestMine(max, pid);
            Vector3 pos = groundPoint + Vector3.up * RuneOfTiwazPlugin.GlyphHeight.Value;
            var go = Object.Instantiate(RuneOfTiwazPlugin.ZonePrefab, pos, Quaternion.identity);
            var nview = go.GetComponent<ZNetView>();
            // If the instance has no valid network view, it is destroyed and nothing is written.
            if (nview == null || !nview.IsValid()) { Object.Destroy(go); return; }
            var zdo = nview.GetZDO();
            zdo.Set(ZRadius, radius);
            zdo.Set(ZLevel, level);
            zdo.Set(ZPoured, Mathf.Max(0f, initialPool));
            zdo.Set(ZDispelled, false);
            // Both the session stamp and the world-clock birth are recorded, so BornStamp can
            // order circles across sessions.
            zdo.Set(ZBorn, UnityEngine.Time.unscaledTime);
            CircleLifetime.EnsureBorn(zdo, true);
            // With no local player, no owner ID is stored and OwnerPid reads 0.
            if (Player.m_localPlayer != null)
                zdo.Set(ZOwnerPid, pid);
            s_myZones.Add(nview);
            if (evicted > 0)
            {
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                        evicted == 1
                            ? "Tiwaz — zgaszono najstarszy krąg (limit 4)"
                            : $"Tiwaz — zgaszono {evicted} najstarsze kręgi (limit 4)");
                }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("SealZone.Spawn#1", e); }
            }
        }

        public static GameObject CreatePrefab()
        {
            var go = CirclePrefab.Empty("RuneOfTiwaz_Zone", true, true, true);
            try { MagiaRuniczna.MagiaRuneDisplay.FloatingGlyph(go.transform, 0.6f, MagiaRuniczna.MagiaRuneId.Tiwaz, "TiwazGlyph"); }
            catch (System.Exception e) { RuneOfTiwazPlugin.Log.LogWarning("Glif Tiwaz: " + e.Message); }
            CirclePrefab.Glow(go, new Color(0.72f, 0.38f, 1f), 0.35f, 5f);
            // SealZone is added before the prefab is registered, so every network instance carries
            // the component.
            go.AddComponent<SealZone>();
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(go);
            RuneOfTiwazPlugin.Log.LogInfo("Prefab RuneOfTiwaz_Zone");
            return go;
        }

        /// <summary>Własny krąg wyrejestrowany z liczenia po rozkruszeniu.</summary>
        internal void UntrackMine() { if (_nview != null) s_myZones.Remove(_nview); }

        /// <summary>
        /// Lists every live zone on this client, whoever owns it. CountMine and EvictOldestMine
        /// filter it by owner.
        /// </summary>
        internal static readonly System.Collections.Generic.List<SealZone> s_all = new System.Collections.Generic.List<SealZone>();
        /// <summary>
        /// Holds the network views of zones spawned from this client. Spawn prunes invalid entries
        /// and UntrackMine removes evicted ones.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZNetView> s_myZones = new System.Collections.Generic.List<ZNetView>();
        /// <summary>
        /// This is a shared buffer for the overlap query; hits beyond its 48 slots are dropped.
        /// </summary>
        private static readonly Collider[] s_overlap = new Collider[48];

        private float _nextScan;
        /// <summary>
        /// Holds the instance IDs of characters already sealed by this zone and still inside it.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _inside =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Collects the IDs of characters found inside during the current scan.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _frameInside =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Maps a character ID to the time its seal may be applied again.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, float> _nextRefresh =
            new System.Collections.Generic.Dictionary<int, float>(24);
        /// <summary>
        /// A scratch list for IDs that left the zone. They cannot be removed from the set while it
        /// is being iterated.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _tmpDead =
            new System.Collections.Generic.List<int>(8);

        private void OwnerTick(ZDO zdo)
        {
            // Scans are throttled to run every 0.25–1.5 s, depending on the configured interval.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + Mathf.Clamp(RuneOfTiwazPlugin.TargetCacheInterval.Value, 0.25f, 1.5f);
            _frameInside.Clear();
            Vector3 g = GroundCenter;
            // The sphere is padded by 0.5 so colliders whose centre lies just outside still count.
            // ContainsPoint then decides membership by the character's position.
            int n = Physics.OverlapSphereNonAlloc(
                g, Radius + 0.5f, s_overlap,
                LayerMask.GetMask("character", "character_net", "character_ghost", "character_large"),
                QueryTriggerInteraction.Collide);
            long zonePid = OwnerPid;
            Player owner = FindOwner(zonePid);
            MagiaRuniczna.MagiaCircleProbe.Report("Tiwaz", _nview, g, Radius, n, -1, PouredEitr, zonePid);
            float optimized = PouredEitr;
            float onceApply = RuneOfTiwazPlugin.SealApplyEitrFor(Level);
            float refreshSec = RuneOfTiwazPlugin.SealRefreshSec.Value;
            for (int i = 0; i < n; i++)
            {
                Collider col = s_overlap[i];
                if (col == null) continue;
                Character ch = col.GetComponentInParent<Character>();
                if (ch == null || ch.IsDead()) continue;
                if (!ContainsPoint(ch.transform.position)) continue;
                if (!MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(ch, zonePid)) continue;
                int cid = ch.GetInstanceID();
                _frameInside.Add(cid);
                // A character is processed when it is new to the zone, or when its refresh time
                // has passed or was never recorded.
                bool fresh = !_inside.Contains(cid);
                bool again = false;
                if (!fresh)
                {
                    float next;
                    if (!_nextRefresh.TryGetValue(cid, out next) || Time.time >= next) again = true;
                }
                if (!fresh && !again) continue;
                // The scaled amount comes from the remaining budget and the per-application cost
                // for this level. A zero result skips the character without marking it inside.
                float apply = MagiaRuniczna.MagiaPartialAction.Scale(optimized, onceApply);
                if (apply <= 0f) continue;
                if (TiwazSeal.ApplyFromZone(owner, ch, Level, apply))
                {
                    // The budget, refresh time and inside set change only after a successful
                    // application. A failed one is retried on the next scan.
                    optimized = MagiaRuniczna.MagiaPartialAction.After(optimized, onceApply, apply);
                    _nextRefresh[cid] = Time.time + refreshSec;
                    if (!_inside.Contains(cid)) _inside.Add(cid);
                }
            }
            _tmpDead.Clear();
            foreach (int k in _inside)
                if (!_frameInside.Contains(k)) _tmpDead.Add(k);
            // Characters missing from this scan are dropped from both collections, so a character
            // that re-enters is treated as new.
            for (int i = 0; i < _tmpDead.Count; i++) { _inside.Remove(_tmpDead[i]); _nextRefresh.Remove(_tmpDead[i]); }
            // The pool is written back only when it changed by more than 0.01, and never below 0.
            if (Mathf.Abs(optimized - PouredEitr) > 0.01f) SetPouredLocal(Mathf.Max(0f, optimized));
        }

        internal bool ContainsPoint(Vector3 worldPos)
        {
            // Vertical distance is scaled by 0.35, so the zone reaches much further up and down
            // than sideways. For example, with radius 5, a point 4 out and 6 up gives (4, 2.1)
            // with magnitude about 4.52, which is inside.
            Vector3 d = worldPos - GroundCenter; d.y *= 0.35f;
            return d.magnitude <= Radius;
        }

        /// <summary>
        /// Liczy własne, żywe krągi lokalnego gracza (gdy gracz nieznany — wszystkie żywe).
        /// </summary>
        internal static int CountMine()
        {
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            int n = 0;
            for (int i = 0; i < s_all.Count; i++)
            {
                var z = s_all[i];
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                // With no local player, every live zone is counted; otherwise only zones whose
                // stored owner matches the local player.
                if (pid == 0L || z.OwnerPid == pid) n++;
            }
            return n;
        }
    }
}
