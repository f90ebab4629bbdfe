/*
 * Runs a networked healing circle. Each frame it reads radius, level and pooled eitr from its ZDO,
 * clamps them and draws the glyph, light, boundary ring and ripples. On the owning client it also
 * heals characters inside once per second and takes the cost from the pool. When the ZDO dispel
 * flag is set, whether by a dispel, the lifetime limit or an empty pool, every client fades the
 * circle over BreakSeconds and the owner destroys it. Static Spawn seeds a new circle's ZDO and
 * caps how many circles this client has made, and ClaimPay makes sure only the fastest of several
 * overlapping circles pays for a given character.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace RuneOfHealing {
    /// <summary>Krąg Berkano: odnawia (uzdrawia) drużynę we wnętrzu, oczyszcza.
    /// Karmiony wlanym eitrem do wyczerpania; pusty - gaśnie i znika.</summary>
    public class HealZone : MonoBehaviour {
        /// <summary>
        /// ZDO keys shared by all clients. Readers pass defaults, such as radius defaulting to the
        /// level's maximum, so renaming a key makes existing circles fall back to those defaults.
        /// </summary>
        public const string ZRadius = "roh_radius";
        public const string ZPoured = "roh_sat";
        public const string ZLevel = "roh_level";
        public const string ZOwnerPid = "roh_owner_pid";
        public const string ZDispelled = "roh_dispelled";
        /// <summary>
        /// RPC names are registered on the ZNetView in Awake through Break and Pour and must match
        /// on every client.
        /// </summary>
        public const string RpcDispel = "RoH_ZDispel";
        public const string RpcSat = "RoH_ZSat";
        /// <summary>
        /// Length of the fade in Tick's break branch; it is also handed to CircleBreak and used as
        /// the break sound's parameter in OnBreak.
        /// </summary>
        public const float BreakSeconds = 0.55f;

        /// <summary>
        /// The ZNetView carries the ZDO that holds all persistent state; without it the circle
        /// stays inactive.
        /// </summary>
        private ZNetView _nview;
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly List<HealZone> s_all = new List<HealZone>();
        /// <summary>
        /// ZNetViews created by this client through Spawn, used only for the per-level circle cap;
        /// invalid entries are pruned on each Spawn.
        /// </summary>
        private static readonly List<ZNetView> s_myZones = new List<ZNetView>();
        private MagiaRuniczna.RuneGlyphOrb _glyph;
        /// <summary>
        /// Last hover and pour highlight states, so CircleGlyphScale.Apply runs only when one of
        /// them changes.
        /// </summary>
        private bool _lastGlyphHover, _lastGlyphPour;
        private Light _light;
        private MagiaRuniczna.CircleBreak _breakObj;

        /// <summary>
        /// These values are refreshed from the ZDO on every Tick; outside Tick only TryNudgeRadius
        /// and the pour callback write them.
        /// </summary>
        internal bool IsActive { get; private set; }
        internal int Level { get; private set; }
        internal float Radius { get; private set; }
        internal float PouredEitr { get; private set; }
        internal Vector3 Center { get { return transform.position; } }
        /// <summary>Środek kręgu na ziemi (glif wisi GlyphHeight nad ziemią).</summary>
        internal Vector3 GroundCenter { get { return transform.position - Vector3.up * RuneOfHealingPlugin.GlyphHeight.Value; } }
        /// <summary>
        /// True from the moment the break begins until the object is destroyed; pool spending and
        /// radius nudges are refused while it holds.
        /// </summary>
        internal bool IsDispelling { get { return Break.Active; } }

        /// <summary>
        /// Returns 0 when the view is missing or invalid or the key was never set, for example a
        /// circle spawned with no local player; FindOwner treats 0 as the local player.
        /// </summary>
        internal long OwnerPid {
            get {
                if (_nview != null && _nview.IsValid())
                    return _nview.GetZDO().GetLong(ZOwnerPid, 0L);
                return 0L;
            }
        }
        /// <summary>
        /// Built lazily on first use with the RPC name, the ZDO flag key, the fade length, the
        /// permission check and the OnBreak callback, so Awake can register it on the view.
        /// </summary>
        private MagiaRuniczna.CircleBreak Break {
            get { return _breakObj ?? (_breakObj = new MagiaRuniczna.CircleBreak(
                             RpcDispel, ZDispelled, BreakSeconds,
                             CanBeDispelledBy, OnBreak, "HealZone.OnBreak")); }
        }
        private MagiaRuniczna.CirclePour _pourObj;
        /// <summary>
        /// Built lazily; its setter callback is the only path that updates PouredEitr outside Tick,
        /// and the getter lambda lets it read the current local value.
        /// </summary>
        private MagiaRuniczna.CirclePour Pour {
            get {
                return _pourObj ?? (_pourObj = new MagiaRuniczna.CirclePour(RpcSat, ZPoured, MagiaRuniczna.CirclePour.NonNeg,
                    p => { PouredEitr = p; }, "HealZone.Pour", () => PouredEitr));
            }
        }

        /// <summary>
        /// _nextPulse gates OwnerPulse to one run per second.
        /// </summary>
        private float _seed, _nextPulse;
        /// <summary>
        /// Presence value from CirclePresence, reused for glyph fade, ripple alpha and ring
        /// visibility.
        /// </summary>
        private float _presence;
        /// <summary>
        /// Earliest time the next cleanse rolls may run; it is advanced after a whole pulse, not
        /// per target.
        /// </summary>
        private float _cleanseAt;
        /// <summary>
        /// -1 means not yet shown. It is set on the first active Tick, and an age under 1.8 s marks
        /// the circle as newly born for presence and ring visibility.
        /// </summary>
        private float _ringBornAt = -1f;
        private readonly MagiaRuniczna.CirclePresence _pres = new MagiaRuniczna.CirclePresence(true);
        private readonly SurfaceRing _ring = new SurfaceRing("BerkanoBoundary");
        private readonly MagiaRuniczna.CircleRipples _ripples = new MagiaRuniczna.CircleRipples("Berkano", 3.2f);

        private void Awake() {
            // The glyph starts at fade 0 below, so it stays invisible until Tick sets the fade
            // from presence.
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Berkano, () => Radius);
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            _seed = UnityEngine.Random.value * 100f;
            // Break and Pour are registered only when a ZNetView exists; without one Tick keeps
            // the circle inactive.
            if (_nview != null) { Break.Register(_nview); Pour.Register(_nview); }
            _glyph = GetComponentInChildren<MagiaRuniczna.RuneGlyphOrb>(true);
            if (_glyph != null) { _glyph.MakeUnique(); _glyph.SetFade(0f); }
            _light = GetComponentInChildren<Light>(true);
        }

        /// <summary>
        /// Each cleanup step sits in its own try so that one failure does not skip the rest; the
        /// shared registries are keyed by this instance's id.
        /// </summary>
        private void OnDestroy() {
            s_all.Remove(this);
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.OnDestroy#1", ex); }
            try { MagiaRuniczna.RuneCircleCore.Remove(GetInstanceID()); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.OnDestroy#2", ex); }
            try { _ring.Dispose(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.OnDestroy#3", ex); }
            try { _ripples.Destroy(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.OnDestroy#4", ex); }
        }

        /// <summary>
        /// Pending pour changes are flushed before Tick reads the pool. Errors from Tick or the
        /// ring are reported under the single key berkano.zone.
        /// </summary>
        private void Update() {
            Pour.Flush();
            try {
                Tick();
                _ring.Tick();
            } catch (Exception ex) {
                MagiaRuniczna.MagiaLog.Once(RuneOfHealingPlugin.Log, "berkano.zone", "Błąd Berkano strefa: " + ex, BepInEx.Logging.LogLevel.Error);
            }
        }

        private void Tick() {
            // With no valid view or network the circle is marked inactive and nothing else
            // updates, including visuals.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) {
                IsActive = false;
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // A dispel flag written by any client starts the local break once, so every client
            // fades the circle.
            if (zdo.GetBool(ZDispelled, false) && !Break.Active)
                StartBreak();

            // Stored levels of 0 or below are treated as level 1.
            Level = Mathf.Max(1, zdo.GetInt(ZLevel, 1));
            // oczekujący wpust do puli nie cofa się przed odpowiedzią serwera
            float tp = Mathf.Max(0f, zdo.GetFloat(ZPoured, PouredEitr));
            if (Pour.Holding) { if (PouredEitr < tp) PouredEitr = tp; }
            else PouredEitr = tp;

            // The maximum radius comes from the level and is then capped by pillar sockets. A
            // missing stored radius means the maximum. Example: min 2, max 8, stored 10 gives
            // Radius 8, and the owner writes 8 back because it differs by more than 0.05.
            float minR = RuneOfHealingPlugin.RadiusMinFor();
            float maxR = RuneOfHealingPlugin.RadiusMaxFor(Level);
            maxR = MagiaRuniczna.PillarSockets.CapFor(zdo, maxR);
            float asked = zdo.GetFloat(ZRadius, maxR);
            Radius = Mathf.Clamp(asked, minR, maxR);
            if (_nview.IsOwner() && Mathf.Abs(asked - Radius) > 0.05f)
                zdo.Set(ZRadius, Radius);

            // Break branch: fade goes from 0 to 1 over BreakSeconds after Break.Start. At 0.275 s,
            // fade is 0.5, glyph fade is 0.5 and light is 0.075. It returns early, so no healing,
            // lifetime or ring work runs.
            if (Break.Active) {
                try {
                    _ripples.Tick(GroundCenter, Radius, false, RuneVisual.RingColor, 0f, 0.035f);
                } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealZone.Tick#1", ex); }
                float fade = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
                if (_glyph != null) _glyph.SetFade(1f - fade);
                if (_light != null) _light.intensity = 0.15f * (1f - fade);
                // Only the owner destroys the networked object, once the fade is complete.
                if (_nview.IsOwner() && fade >= 1f && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // Lifetime checks run only outside a break. An exceeded lifetime sets the shared flag
            // so other clients follow.
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, _nview.IsOwner());
            if (_nview.IsOwner() && MagiaRuniczna.CircleLifetime.LifetimeExceeded(zdo)) {
                zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }
            // Idle drain reports the reduced pool through its out value, and that value is applied
            // through Pour.
            if (_nview.IsOwner() && MagiaRuniczna.CircleLifetime.TickIdleDrain(zdo, PouredEitr, out float drained))
                SetPouredLocal(drained);
            if (_nview.IsOwner()) {
                // A rescued amount is applied only when it raises the pool by more than 0.001.
                float rescued = MagiaRuniczna.CircleLifetime.Rescue(transform.position, PouredEitr);
                if (rescued > PouredEitr + 0.001f) SetPouredLocal(rescued);
            }

            // Below 0.001 the pool counts as empty: the glyph, light and ring switch to empty
            // colours, ripples stop and healing is skipped.
            bool empty = PouredEitr <= 0.001f;
            IsActive = true;
            if (_nview.IsOwner() && MagiaRuniczna.CircleLifetime.ShouldVanishEmpty(PouredEitr)) {
                zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }

            // Urgency is 0 when the pool is empty; the glyph receives it scaled by 0.35 and
            // clamped, so it never goes above 0.35.
            float urg = empty ? 0f : MagiaRuniczna.RuneCircleCore.UrgencyFromUnits(PouredEitr, MagiaRuniczna.CircleLifetime.WarnUnits);
            if (_ringBornAt < 0f) _ringBornAt = Time.time;
            // Vector3.zero is passed when there is no glyph pivot.
            _presence = _pres.Tick(GroundCenter, Radius,
                _glyph != null && _glyph.m_glyphPivot != null ? _glyph.m_glyphPivot.position : Vector3.zero,
                GetInstanceID(), OwnerPid, Time.time - _ringBornAt < 1.8f);

            // Each highlight lookup fails on its own and falls back to false.
            bool hand = false, pourHover = false;
            try { hand = MagiaRuniczna.RuneCircleCore.IsHoverHighlighted(GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealZone.Tick#2", ex); }
            try { pourHover = MagiaRuniczna.RuneCircleCore.IsPourHighlighted(GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealZone.Tick#3", ex); }
            if (_glyph != null) {
                _glyph.SetEmptyPool(empty);
                _glyph.SetFade(MagiaRuniczna.CirclePresence.Glyph(1f, _presence));
                _glyph.SetUrgency(Mathf.Clamp01(urg * 0.35f));
                if (hand != _lastGlyphHover || pourHover != _lastGlyphPour) {
                    _lastGlyphHover = hand;
                    _lastGlyphPour = pourHover;
                    MagiaRuniczna.CircleGlyphScale.Apply(_glyph.transform, hand, pourHover);
                }
            }

            // Range is at least 3, otherwise 1.05 × radius: radius 2 gives 3 and radius 6 gives
            // 6.3. Intensity ranks pour highlight over hover over idle, with dimmer values when
            // the pool is empty.
            if (_light != null) {
                _light.range = Mathf.Max(3f, Radius * 1.05f);
                _light.color = empty ? RuneVisual.EmptyLightColor : new Color(0.35f, 0.7f, 1f);
                _light.intensity = pourHover ? (empty ? 0.28f : 0.40f)
                                 : hand      ? (empty ? 0.18f : 0.22f)
                                             : (empty ? 0.05f : 0.08f);
            }

            Color ringCol = empty ? RuneVisual.EmptyRingColor : RuneVisual.RingColor;
            // A missing config entry counts as enabled.
            bool showRing = RuneOfHealingPlugin.ShowBoundaryOnHover == null || RuneOfHealingPlugin.ShowBoundaryOnHover.Value;
            bool ringHand = false, ringPour = false;
            try { ringHand = MagiaRuniczna.RuneCircleCore.IsHoverHighlighted(GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealZone.Tick#6", ex); }
            try { ringPour = MagiaRuniczna.RuneCircleCore.IsPourHighlighted(GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealZone.Tick#7", ex); }
            // With presence disabled the ring is fully visible; otherwise visibility depends on
            // highlight, age and presence, and anything under 0.02 hides the ring.
            float ringVis = !MagiaRuniczna.CirclePresenceCfg.On
                ? 1f
                : MagiaRuniczna.RuneCircleCore.RingVisPresence(ringHand || ringPour, Time.time - _ringBornAt, _presence);
            if (!showRing || ringVis < 0.02f)
                _ring.Hide();
            else
                _ring.Show(GroundCenter, Radius, MagiaRuniczna.RuneCircleCore.BoundaryAlpha(RuneOfHealingPlugin.BoundaryAlpha.Value, ringVis, 1f), MagiaRuniczna.RuneCircleCore.BoundaryWidth(RuneOfHealingPlugin.BoundaryWidth.Value), ringCol, false);

            try {
                // Ripples run only while the pool has eitr, with their alpha following presence.
                _ripples.Tick(GroundCenter, Radius, !empty, RuneVisual.RingColor, MagiaRuniczna.CirclePresence.Alpha(0.22f, 0.30f, _presence), 0.035f);
            } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealZone.Tick#4", ex); }

            // Publishes this circle's ground centre, radius, active state and glyph height to the
            // shared registry under its instance id; OnBreak republishes it as inactive.
            try {
                // kolizja kręgów: strefa Berkano
                MagiaRuniczna.RuneCircleCore.Upsert(
                    MagiaRuniczna.RuneCircleCore.CircleKind.Berkano, GetInstanceID(), GroundCenter, Radius, IsActive,
                    _glyph != null ? _glyph.transform.position.y : Center.y);
            } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealZone.Tick#5", ex); }

            // Only the owner heals and spends, so the pool is debited once rather than once per
            // client.
            if (!empty && _nview.IsOwner()) OwnerPulse(zdo);
        }

        /// <summary>Zmienia promień kręgu o krok kółka myszy.</summary>
        internal bool TryNudgeRadius(int notch) {
            // Rejected for a zero notch, a missing view or an active break; pillar circles and
            // failed ownership claims are also refused.
            if (notch == 0 || _nview == null || !_nview.IsValid() || Break.Active) return false;
            if (MagiaRuniczna.MagiaHandLimits.InPillar(this)) {
                MagiaRuniczna.MagiaLog.Once("nudge.pillar.RuneOfHealing", "Kółko na kręgu słupa: wielkość zmienia panel słupa", BepInEx.Logging.LogLevel.Info);
                return false;
            }
            if (!MagiaRuniczna.MagiaOwn.Claim(_nview)) {
                MagiaRuniczna.MagiaLog.Once("nudge.owner.RuneOfHealing", "Kółko na kręgu: nie udało się przejąć kręgu (właściciel ZDO inny)", BepInEx.Logging.LogLevel.Info);
                return false;
            }
            // Step per notch is the larger of 0.25 and (max − min) × step fraction. Example: min
            // 2, max 8, fraction 0.1 gives 0.6, so radius 5 with notch −2 becomes 3.8.
            float pStep = RuneOfHealingPlugin.WheelSizeStep != null ? RuneOfHealingPlugin.WheelSizeStep.Value : 0.1f;
            float minR = RuneOfHealingPlugin.RadiusMinFor(), maxR = RuneOfHealingPlugin.RadiusMaxFor(Level);
            float val = Mathf.Clamp(Radius + notch * Mathf.Max(0.25f, (maxR - minR) * pStep), minR, maxR);
            // Changes under 0.04, for example when already at a limit, return false without
            // writing.
            if (Mathf.Abs(val - Radius) < 0.04f) return false;
            Radius = val;
            // Writing the ZDO lets other clients pick up the new radius; the next Tick clamps it
            // again, including the pillar cap.
            try { _nview.GetZDO().Set(ZRadius, val); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.TryNudgeRadius#1", ex); }
            return true;
        }

        /// <summary>
        /// Permission check passed into CircleBreak; it combines the dispel config flags, the
        /// stored owner and the requesting player.
        /// </summary>
        internal bool CanBeDispelledBy(long playerId) {
            return MagiaRuniczna.CircleBreak.Allowed(
                RuneOfHealingPlugin.DispelEnabled.Value, RuneOfHealingPlugin.DispelOwnOnly.Value,
                OwnerPid, playerId);
        }

        /// <summary>
        /// Dispels go through Break using the RPC and flag it was built with.
        /// </summary>
        internal void RequestDispel(long playerId) {
            Break.Request(playerId);
        }

        /// <summary>
        /// Both setters route pool changes through Pour, which updates PouredEitr through its
        /// callback.
        /// </summary>
        internal void SetPouredLocal(float poured) { Pour.Set(poured); }

        internal void SetPouredPaid(float poured, float paid) { Pour.SetPaid(poured, paid); }

        private void StartBreak() {
            Break.Begin();
        }

        /// <summary>
        /// Callback run by CircleBreak when the break begins. It marks the circle inactive, plays
        /// the break sound and burst, hides the ring and republishes the circle as inactive. It
        /// restores the glyph to full so Tick can fade it down.
        /// </summary>
        private void OnBreak() {
            IsActive = false;
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.StartBreak#1", ex); }
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, BreakSeconds, 22f, 1.05f); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.StartBreak#2", ex); }
            try { MagiaRuniczna.RuneCircleCore.SpawnBreakBurst(transform.position, RuneVisual.RingColor); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.StartBreak#3", ex); }
            try { _ring.Hide(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.StartBreak#4", ex); }
            try {
                MagiaRuniczna.RuneCircleCore.Upsert(
                    MagiaRuniczna.RuneCircleCore.CircleKind.Berkano, GetInstanceID(), GroundCenter, Radius, false,
                    _glyph != null ? _glyph.transform.position.y : Center.y);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.GetInstanceID#1", ex); }
            if (_glyph != null) { _glyph.SetEmptyPool(false); _glyph.SetFade(1f); }
        }

        /// <summary>
        /// Owner id 0, an owner not found, or a lookup error all fall back to the local player,
        /// which may itself be null.
        /// </summary>
        private static Player FindOwner(long pid) {
            if (pid == 0L) return Player.m_localPlayer;
            try {
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && p.GetPlayerID() == pid) return p;
            } catch (Exception ex) {
                MagiaRuniczna.MagiaLog.Site("HealZone.FindOwner#1", ex);
            }
            return Player.m_localPlayer;
        }

        /// <summary>
        /// Returns false when the prefab is missing, when this client has reached
        /// MaxZonesFor(level) live circles, or when the new view is invalid.
        /// </summary>
        public static bool Spawn(Vector3 groundPoint, float radius, float initialPool, int level) {
            if (RuneOfHealingPlugin.ZonePrefab == null) {
                RuneOfHealingPlugin.Log.LogError("Brak prefabu Berkano.");
                return false;
            }
            s_myZones.RemoveAll(v => v == null || !v.IsValid());
            int localCap = RuneOfHealingPlugin.MaxZonesFor(level);
            if (s_myZones.Count >= localCap) {
                try {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        $"Za dużo kręgów Berkano ({s_myZones.Count}/{localCap}). Zgaś stary [prawy przycisk myszy].");
                } catch (Exception ex) {
                    MagiaRuniczna.MagiaLog.Site("HealZone.Spawn#1", ex);
                }
                return false;
            }
            float h = RuneOfHealingPlugin.GlyphHeight.Value;
            // The object sits GlyphHeight above the ground; GroundCenter subtracts the same
            // height.
            Vector3 p = groundPoint + Vector3.up * h;
            GameObject go = Instantiate(RuneOfHealingPlugin.ZonePrefab, p, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { Destroy(go); return false; }
            ZDO zdo = nv.GetZDO();
            zdo.Set(ZRadius, radius);
            zdo.Set(ZLevel, level);
            // The starting pool is floored at 0. The owner id is written only when a local player
            // exists, otherwise it stays 0.
            zdo.Set(ZPoured, Mathf.Max(0f, initialPool));
            zdo.Set(ZDispelled, false);
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, true);
            if (Player.m_localPlayer != null) zdo.Set(ZOwnerPid, Player.m_localPlayer.GetPlayerID());
            s_myZones.Add(nv);
            return true;
        }

        /// <summary>
        /// Builds and registers the prefab with Jotunn's PrefabManager. A failure to add the glyph
        /// only logs a warning, so the prefab is still created without one. The glow uses the same
        /// blue as the active light.
        /// </summary>
        public static GameObject CreatePrefab() {
            GameObject go = MagiaRuniczna.CirclePrefab.Empty("RuneOfHealing_Zone");
            try {
                MagiaRuniczna.MagiaRuneDisplay.FloatingGlyph(go.transform, 0.6f, MagiaRuniczna.MagiaRuneId.Berkano, "BerkanoGlyph");
            } catch (Exception ex) {
                RuneOfHealingPlugin.Log.LogWarning("Glif Berkano: " + ex.Message);
            }
            MagiaRuniczna.CirclePrefab.Glow(go, new Color(0.35f, 0.7f, 1f), 0.35f, 5f);
            go.AddComponent<HealZone>();
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(go);
            RuneOfHealingPlugin.Log.LogInfo("Prefab RuneOfHealing_Zone");
            return go;
        }

        // --- jeden płaci za wszystkich ---

        private struct PayClaim { internal int Zone; internal float Hps, Until; }
        /// <summary>
        /// Pay claims keyed by character instance id, each holding the paying zone's id, its heal
        /// rate and when the claim expires.
        /// </summary>
        private static readonly Dictionary<int, PayClaim> s_payClaims = new Dictionary<int, PayClaim>();
        /// <summary>
        /// Longer than the 1 s pulse interval, so the paying zone's claim is still alive at its
        /// next pulse and gets renewed.
        /// </summary>
        internal const float PayHoldSeconds = 1.5f;
        /// <summary>
        /// Expired claims are swept at most once every 10 s.
        /// </summary>
        private static float s_payCleanAt;
        /// <summary>
        /// Counts heals refused because another circle holds the claim.
        /// </summary>
        internal static int PaySkipped;

        /// <summary>Płaci ten, kto leczy SZYBCIEJ; przy remisie płaci dotychczasowy;
        /// brak roszczenia, własne roszczenie, wyłącznik lub koniec terminu - płaci każdy.</summary>
        internal static bool PayRule(bool on, bool hasClaim, int claimZone, float claimHps,
                                     float claimUntil, int me, float myHps, float now) {
            // Example: zone 2 holds 5 hp/s until 1.5. At time 1, zone 1 at 5 hp/s gets false
            // because the tie goes to the holder, and zone 1 at 8 hp/s gets true. At time 2 the
            // claim has lapsed and anyone pays.
            if (!on || !hasClaim || claimZone == me || now >= claimUntil) return true;
            return myHps > claimHps + 0.001f;
        }

        /// <summary>
        /// A null character always pays. When a zone is allowed, it overwrites the claim with its
        /// own rate and a fresh expiry. A refused zone leaves the claim untouched and the caller
        /// skips that character.
        /// </summary>
        internal static bool ClaimPay(Character ch, int me, float hps) {
            if (ch == null) return true;
            bool on = RuneOfHealingPlugin.OnePaysV1 == null || RuneOfHealingPlugin.OnePaysV1.Value;
            float now = Time.time;
            if (now >= s_payCleanAt) {
                s_payCleanAt = now + 10f;
                var stale = new List<int>();
                foreach (var kv in s_payClaims) if (now >= kv.Value.Until) stale.Add(kv.Key);
                foreach (int k in stale) s_payClaims.Remove(k);
            }
            int id = ch.GetInstanceID();
            bool has = s_payClaims.TryGetValue(id, out PayClaim cl);
            // When no claim exists, cl is the default struct, which PayRule ignores because
            // hasClaim is false.
            if (!PayRule(on, has, cl.Zone, cl.Hps, cl.Until, me, hps, now)) { PaySkipped++; return false; }
            s_payClaims[id] = new PayClaim { Zone = me, Hps = hps, Until = now + PayHoldSeconds };
            return true;
        }

        /// <summary>
        /// Runs PayRule over seven fixed cases and reports the result as a short label.
        /// </summary>
        internal static bool PaySelfTest(out string detail) {
            bool ok =
                PayRule(true, false, 0, 0f, 0f, 1, 5f, 0f) &&            // brak roszczenia
                !PayRule(true, true, 2, 5f, PayHoldSeconds, 1, 5f, 1f) &&// remis nie płaci
                !PayRule(true, true, 2, 8f, PayHoldSeconds, 1, 5f, 1f) &&// wolniejszy nie płaci
                PayRule(true, true, 2, 5f, PayHoldSeconds, 1, 8f, 1f) && //  szybszy płaci
                PayRule(true, true, 2, 5f, PayHoldSeconds, 1, 5f, 2f) && //  po terminie każdy
                PayRule(true, true, 1, 5f, PayHoldSeconds, 1, 5f, 1f) && //  własne roszczenie
                PayRule(false, true, 2, 8f, PayHoldSeconds, 1, 5f, 1f);  //  wyłącznik
            detail = ok ? "jeden płaci" : "reguła";
            return ok;
        }

        /// <summary>
        /// Shared overlap buffer: colliders beyond 48 in a single query are not returned. The set
        /// tracks characters already handled in the current pulse.
        /// </summary>
        private static readonly Collider[] s_overlap = new Collider[48];
        private static readonly HashSet<int> s_healedNow = new HashSet<int>();
        /// <summary>
        /// Owner-only healing pulse, once per second. Cost is min(hpsBase, missing) × eitr per hp ×
        /// synergy multiplier. Example: base 4, missing 10, 0.5 per hp, multiplier 1 gives cost 2.
        /// Spending adds up in spentThis and is deducted from the pool once at the end.
        /// </summary>
        private void OwnerPulse(ZDO zdo) {
            if (Time.time < _nextPulse) return;
            _nextPulse = Time.time + 1f;
            Player owner = FindOwner(OwnerPid);
            float poured = PouredEitr;
            float hpsBase = RuneOfHealingPlugin.HealPerSecFor(Level);
            float eitrPerHp = RuneOfHealingPlugin.EitrPerHpFor();
            float eitrMul = 1f;
            try { if (owner != null) eitrMul = MagiaRuniczna.MagiaSynergy.HealEitrMul(owner.transform.position, GroundCenter); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.OwnerPulse#1", ex); }
            // The search sphere is 0.5 larger than the radius; ContainsPoint then applies the
            // exact shape.
            int n = Physics.OverlapSphereNonAlloc(GroundCenter, Radius + 0.5f, s_overlap,
                LayerMask.GetMask("character", "character_net", "character_ghost"),
                QueryTriggerInteraction.Collide);
            float spentThis = 0f;
            float beastSpent = 0f;
            float beastCap = MagiaRuniczna.MagiaBerkanoBeastRules.CapPerPulse();
            s_healedNow.Clear();
            bool pourHover = false;
            try { pourHover = MagiaRuniczna.RuneCircleCore.IsPourHighlighted(GetInstanceID()); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.OwnerPulse#2", ex); }
            for (int i = 0; i < n; i++) {
                Collider c = s_overlap[i];
                if (c == null) continue;
                Character ch = c.GetComponentInParent<Character>();
                if (ch == null) continue;
                if (!MagiaRuniczna.MagiaEnchant595.HealTarget(owner, ch)) continue;
                // The set is cleared at the start of each pulse, so each character is handled at
                // most once per pulse.
                if (!s_healedNow.Add(ch.GetInstanceID())) continue; // dziecko ma własny collider - nie tnij dwa razy
                if (!ContainsPoint(ch.transform.position)) continue;
                float missDraw = 0f;
                try { missDraw = Mathf.Max(0f, ch.GetMaxHealth() - ch.GetHealth()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.OwnerPulse#3", ex); }
                // dla gracza ubytek zdrowia wyceniany z premią BerkanoHp
                try {
                    if (ch is Player)
                        missDraw = MagiaRuniczna.MagiaBerkanoBeastRules.BillMissing(
                            missDraw, MagiaRuniczna.MagiaEnchant598.BerkanoHp);
                } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.BonusGap", ex); }
                // Under pour highlight the heal rate is multiplied and stamina raised, but
                // realHeal and cost below still use hpsBase.
                float hpsTarget = hpsBase;
                // Stamina regeneration only applies from level 4.
                float stmTarget = Level >= 4 ? RuneOfHealingPlugin.StaminaPerSecL4() : 0f;
                if (pourHover) {
                    hpsTarget *= RuneOfHealingPlugin.ConcentrateHealMulFor();
                    stmTarget = Mathf.Max(stmTarget, RuneOfHealingPlugin.ConcentrateStaminaFor());
                }
                float realHeal = Mathf.Min(hpsBase, missDraw);
                float cost = realHeal * eitrPerHp * eitrMul;
                // Targets at full health get scale 1, make no pay claim and spend nothing, but
                // they still receive rates. Non-players are further limited by the remaining beast
                // cap for this pulse.
                float scale = realHeal > 0.01f ? MagiaRuniczna.MagiaPartialAction.Scale(poured - spentThis, cost) : 1f;
                if (!(ch is Player) && realHeal > 0.01f)
                    scale = Mathf.Min(scale, MagiaRuniczna.MagiaBerkanoBeastRules.BeastScale(beastCap - beastSpent, cost));
                if (scale <= 0f) continue;
                // The claim carries the boosted, scaled rate, so a concentrated circle outranks a
                // plain one.
                if (realHeal > 0.01f && !ClaimPay(ch, GetInstanceID(), hpsTarget * scale)) continue;
                HealBlessing.ApplyRates(owner, ch, hpsTarget * scale, stmTarget * scale, 2.2f);
                if (realHeal > 0.01f) {
                    // Estimated spend is added to the pulse total and, for non-players, to the
                    // beast total.
                    float est = cost * scale;
                    spentThis += est;
                    if (!(ch is Player)) beastSpent += est;
                    try {
                        MagiaRuniczna.MagiaPoolSpendLog.Add("Berkano", ch.m_name, est);
                    } catch (Exception ex) {
                        MagiaRuniczna.MagiaLog.Site("HealZone.SpendLog", ex);
                    }
                    MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Berkano, Mathf.Min(hpsTarget, missDraw));
                    if (owner != null) MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Berkano, est);
                }
                // Every target in the pulse rolls for cleanse while the window is open; the window
                // is advanced once after the loop, with the shorter or longer interval chosen by
                // level.
                if (Level >= 3 && RuneOfHealingPlugin.CleanseEnabled.Value
                                && Time.time >= _cleanseAt) {
                    try { HealCleanse.TryCleanseRoll(ch, Level); }
                    catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealZone.OwnerPulse#4", ex); }
                }
            }
            if (Level >= 3 && Time.time >= _cleanseAt)
                _cleanseAt = Time.time + (Level >= 4 ? RuneOfHealingPlugin.L4CleanseInterval.Value
                                                     : RuneOfHealingPlugin.L3CleanseInterval.Value);
            // Nothing is written unless more than 0.01 was spent; the pool is floored at 0.
            if (spentThis > 0.01f) {
                MagiaRuniczna.MagiaPoolDiag.Circle(transform.position, "Berkano", "leczenie i oczyszczanie", Mathf.Min(poured, spentThis));
                poured = Mathf.Max(0, poured - spentThis);
                SetPouredLocal(poured);
            }
        }

        /// <summary>krąg kupuje własny twór (ruszt i stanowiska) z własnej puli</summary>
        internal bool TrySpendOwned(float cost) { return TrySpendPool(cost); }

        /// <summary>
        /// Costs up to 0.0001 succeed for free. Spending is refused for an invalid view, an
        /// inactive or dispelling circle, or a short pool, with a 0.001 tolerance: a pool of 4.9995
        /// can still pay 5.
        /// </summary>
        internal bool TrySpendPool(float cost) {
            if (cost <= 0.0001f) return true;
            try {
                if (_nview == null || !_nview.IsValid()) return false;
            } catch (Exception ex) {
                MagiaRuniczna.MagiaLog.Site("HealZone.TrySpendPool", ex);
                return false;
            }
            if (!IsActive || IsDispelling) return false;
            if (PouredEitr + 0.001f < cost) return false;
            MagiaRuniczna.MagiaPoolDiag.Circle(transform.position, "Berkano", "ruszt i stanowiska", cost);
            SetPouredLocal(PouredEitr - cost);
            return true;
        }

        /// <summary>
        /// The vertical offset is scaled by 0.35, so the zone reaches about 2.86 × Radius above and
        /// below. With radius 5, a point 10 above the centre counts as inside because 3.5 ≤ 5.
        /// </summary>
        internal bool ContainsPoint(Vector3 worldPos) {
            Vector3 d = worldPos - GroundCenter;
            d.y *= 0.35f;
            return d.magnitude <= Radius;
        }
    }
}
