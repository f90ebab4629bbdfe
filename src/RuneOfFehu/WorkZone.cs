/*
 * Runs one networked Fehu work zone, which gathers the smelters inside its radius. Each frame it
 * reads level, radius and poured Eitr from the ZDO, runs the owner-only lifetime, idle drain,
 * rescue and empty-pool checks, and drives the glyph, light, boundary ring and smelter glows.
 * Every instance adds itself to the static s_all list in Awake and leaves it in OnDestroy, so
 * FindCovering and the per-player cap in TrySpawn scan that list. Spending goes through
 * TrySpendEitr into the CirclePour helper. Ending goes through the CircleBreak helper, after which
 * Tick fades the glyph for BreakSeconds and the owner destroys the object.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace RuneOfFehu
{
    /// <summary>Fizyczny obszar pracy: wylano Eitr, zbiera maszyny w promieniu (wyłącznie Fehu).</summary>
    public class WorkZone : MonoBehaviour
    {
        // ZDO keys
        public const string ZRadius = "rof_radius";
        /// <summary>
        /// Pool of poured Eitr; the CirclePour helper is built on this key and Tick re-reads it
        /// every frame.
        /// </summary>
        public const string ZPoured = "rof_sat";
        public const string ZLevel = "rof_level";
        /// <summary>
        /// Placing player's id; OwnerPid reads 0 when it is missing, and TrySpawn's cap and
        /// ShowEndMessage compare it with the local player's id.
        /// </summary>
        public const string ZOwnerPid = "rof_owner_pid";
        /// <summary>
        /// Once any peer sets this true, every client's Tick starts the break locally, so one
        /// dispel spreads through the ZDO.
        /// </summary>
        public const string ZDispelled = "rof_dispelled";
        /// <summary>0.40.516: why ended – 0 still/legacy, 1 lifetime, 2 empty pool. Owner-only message.</summary>
        public const string ZEndReason = "rof_end_reason";
        /// <summary>
        /// Values stored under ZEndReason; an unset key reads as 0, which EndText turns into the
        /// generic ending text.
        /// </summary>
        internal const int EndLife = 1, EndEmpty = 2;
        /// <summary>
        /// Warning window passed with the remaining life to UrgencyFromLifeLeft to drive glyph
        /// urgency.
        /// </summary>
        internal const float LifeWarnSeconds = 30f;

        /// <summary>
        /// Holds every loaded zone, including inactive and dispelling ones, so each reader filters
        /// on IsActive and IsDispelling.
        /// </summary>
        internal static readonly List<WorkZone> s_all = new List<WorkZone>();
        /// <summary>
        /// Views this client spawned through TrySpawn; null or invalid entries are pruned before
        /// each new add.
        /// </summary>
        private static readonly List<ZNetView> s_myZones = new List<ZNetView>();

        // RPC names
        public const string RpcDispel = "RoF_Dispel";
        public const string RpcSat = "RoF_Sat";

        /// <summary>
        /// Length of the break fade; with 0.55 s, 0.275 s into a break gives t = 0.5 and a glyph
        /// fade of 0.5.
        /// </summary>
        public const float BreakSeconds = 0.55f;

        // --- instance state ---
        private ZNetView _nview;
        private MagiaRuniczna.RuneGlyphOrb _glyph;
        /// <summary>
        /// Last hover and pour states, kept so CircleGlyphScale.Apply runs only when one of them
        /// changes.
        /// </summary>
        private bool _lastGlyphHover;
        private bool _lastGlyphPour;
        private Light _light;
        private readonly SurfaceRing _ring = new SurfaceRing("FehuBoundary");
        /// <summary>
        /// Time of the first active Tick, -1 before it; ring visibility and the presence start flag
        /// use the age measured from here.
        /// </summary>
        private float _ringBornAt = -1f;
        // v0.43.8.014: visibility presence (see Nordland CirclePresence)
        private readonly MagiaRuniczna.CirclePresence _pres =
            new MagiaRuniczna.CirclePresence();
        /// <summary>
        /// Result of the presence tick; it scales both the glyph fade and the ring visibility.
        /// </summary>
        private float _presence;
        private MagiaRuniczna.CircleBreak _breakObj;
        /// <summary>
        /// ShowEndMessage stays silent for 1.5 s after Awake, so a zone that loads already
        /// dispelled does not message its owner.
        /// </summary>
        private float _awakeAt;
        /// <summary>
        /// Random phase between 0 and 100 so the bobbing and light flicker of nearby zones stay out
        /// of step.
        /// </summary>
        private float _seed;
        /// <summary>
        /// At most 8 glow lights, rebuilt on every machine scan and destroyed by ClearMachineGlows.
        /// </summary>
        private readonly List<Light> _machineGlows = new List<Light>(8);

        /// <summary>
        /// False until the first full Tick, and again when the view is invalid or OnBreak runs;
        /// spending, FindCovering and the TrySpawn cap all require it.
        /// </summary>
        internal bool IsActive { get; private set; }
        internal int Level { get; private set; }
        internal float Radius { get; private set; }
        /// <summary>
        /// Local copy of the pool, overwritten from the ZDO every Tick unless Pour is holding a
        /// local value.
        /// </summary>
        internal float PouredEitr { get; private set; }

        /// <summary>Środek obiektu (na wysokości glifu).</summary>
        internal Vector3 Center => transform.position;

        /// <summary>Płaski środek strefy na podłodze (prefab wyżej niż worldY).</summary>
        internal Vector3 GroundCenter => transform.position - Vector3.up * RuneOfFehuPlugin.GlyphHeight.Value;

        internal bool IsDispelling => Break.Active;

        /// <summary>
        /// Reads straight from the ZDO each time, so it follows ownership changes; it is 0 while
        /// the view is missing or invalid.
        /// </summary>
        internal long OwnerPid
        {
            get
            {
                if (_nview != null && _nview.IsValid())
                {
                    return _nview.GetZDO().GetLong(ZOwnerPid, 0L);
                }

                return 0L;
            }
        }

        /// <summary>
        /// Created on first use; CanBeDispelledBy is the permission check it is given and OnBreak
        /// is the callback it runs when the zone ends.
        /// </summary>
        private MagiaRuniczna.CircleBreak Break => _breakObj ?? (_breakObj = new MagiaRuniczna.CircleBreak(
            RpcDispel, ZDispelled, BreakSeconds,
            CanBeDispelledBy, OnBreak, "WorkZone.OnBreak"));

        private MagiaRuniczna.CirclePour _pourObj;

        /// <summary>
        /// Created on first use; poured values are clamped with FehuJeranClamp, and the two lambdas
        /// let the helper write and read PouredEitr.
        /// </summary>
        private MagiaRuniczna.CirclePour Pour => _pourObj ?? (_pourObj = new MagiaRuniczna.CirclePour(
            RpcSat, ZPoured, MagiaRuniczna.MagiaLimits.FehuJeranClamp,
            p => PouredEitr = p, "WorkZone.Pour", () => PouredEitr));

        private void Awake()
        {
            // Radius is passed as a lambda, so the effect reads the current value rather than the
            // value it has at Awake.
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Fehu, () => Radius, 0);
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            _seed = UnityEngine.Random.value * 100f;
            _awakeAt = Time.time;

            // RPC handlers are registered only when a view exists; without one, Tick keeps the
            // zone inactive.
            if (_nview != null)
            {
                Break.Register(_nview);
                Pour.Register(_nview);
            }

            _glyph = GetComponentInChildren<MagiaRuniczna.RuneGlyphOrb>(true);
            if (_glyph != null)
            {
                _glyph.MakeUnique();
                // The glyph starts invisible; the active branch of Tick raises it according to
                // presence.
                _glyph.SetFade(0f);
            }

            _light = GetComponentInChildren<Light>(true);
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
            // Each cleanup step has its own try, so one failure does not skip the later ones;
            // glows are cleared last.
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.OnDestroy#1", e); }
            try { MagiaRuniczna.RuneCircleCore.Remove(GetInstanceID()); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.OnDestroy#2", e); }
            try { _ring.Dispose(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.OnDestroy#3", e); }
            try { FehuSmelterPatch.OnZoneDestroyed(this); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.OnDestroy#4", e); }
            ClearMachineGlows();
        }

        private void Update()
        {
            Pour.Flush();
            // Errors from Tick or the ring are logged once under the "fehu.zone" key rather than
            // every frame.
            try { Tick(); _ring.Tick(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Once(RuneOfFehuPlugin.Log, "fehu.zone", "Błąd strefy Fehu: " + e, LogLevel.Error); }
        }

        private void Tick()
        {
            // Without a valid view or network there is no ZDO to read, so the zone stays inactive
            // and nothing is drawn.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
            {
                IsActive = false;
                return;
            }

            ZDO zdo = _nview.GetZDO();
            // Catches a dispel set by another peer; Break.Active keeps the break from starting
            // twice.
            if (zdo.GetBool(ZDispelled, false) && !Break.Active)
            {
                StartBreak();
            }

            // Level has a floor of 1, so a missing key or a stored 0 reads as level 1.
            Level = Mathf.Max(1, zdo.GetInt(ZLevel, 1));
            // A missing key keeps the current local value, and negative values read as 0.
            float zdoPoured = Mathf.Max(0f, zdo.GetFloat(ZPoured, PouredEitr));
            // While Pour is holding, the ZDO can only raise the local pool: local 40 with ZDO 35
            // stays 40, while ZDO 50 gives 50.
            if (Pour.Holding)
            {
                PouredEitr = Mathf.Max(PouredEitr, zdoPoured);
            }
            else
            {
                PouredEitr = zdoPoured;
            }

            float minR = RuneOfFehuPlugin.RadiusMinFor(Level);
            float maxR = RuneOfFehuPlugin.RadiusFor(Level);
            // v0.16: pillar sockets cap
            maxR = MagiaRuniczna.PillarSockets.CapFor(zdo, maxR);
            float desired = zdo.GetFloat(ZRadius, maxR);
            float clamped = Mathf.Clamp(desired, minR, maxR);
            Radius = clamped;
            if (_nview.IsOwner() && Mathf.Abs(desired - clamped) > 0.05f)
            {
                zdo.Set(ZRadius, clamped);
            }

            if (Break.Active)
            {
                // Progress runs from 0 to 1 over BreakSeconds from the break start, and the glyph
                // fades out along it.
                float t = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
                if (_glyph != null)
                {
                    _glyph.SetFade(1f - t);
                }

                // Only the owner destroys the networked object; other clients wait for the
                // removal, and the return keeps all active logic off during the break.
                if (_nview.IsOwner() && t >= 1f && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                }

                return;
            }

            IsActive = true;
            // Called on each active frame with the owner flag, so the birth time is set if
            // placement did not set it.
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, _nview.IsOwner());

            // v0.40.516: lifetime backstop (owner only)
            if (_nview.IsOwner()
                && MagiaRuniczna.CircleLifetime.LifetimeExceeded(zdo))
            {
                // The reason is written before the dispel flag, so ShowEndMessage can read it once
                // the break fires OnBreak.
                zdo.Set(ZEndReason, EndLife);
                zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }

            // v0.40.516: idle drain while empty (slow)
            if (_nview.IsOwner()
                && MagiaRuniczna.CircleLifetime.TickIdleDrain(zdo, PouredEitr, out float drainedZone))
            {
                // The idle drain applies only when TickIdleDrain reports a change, and its result
                // goes through Pour like any other write.
                SetPouredLocal(drainedZone);
            }

            // Rescue surplus
            if (_nview.IsOwner())
            {
                float rescued = MagiaRuniczna.CircleLifetime.Rescue(transform.position, PouredEitr);
                // A rescue is applied only if it raises the pool by more than 0.001, so the owner
                // never lowers the pool here.
                if (rescued > PouredEitr + 1e-3f)
                {
                    SetPouredLocal(rescued);
                }
            }

            // Empty pool: vanish
            if (_nview.IsOwner()
                && MagiaRuniczna.CircleLifetime.ShouldVanishEmpty(PouredEitr))
            {
                // Same ending path as the lifetime limit, with the empty-pool reason.
                zdo.Set(ZEndReason, EndEmpty);
                zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }

            // v0.20: drzemka = czarna strefa (RuneCircleCore).
            try
            {
                // Reports the zone as active every frame at its ground center, using the glyph
                // height, or the object height without a glyph; OnBreak reports it inactive.
                MagiaRuniczna.RuneCircleCore.Upsert(
                    MagiaRuniczna.RuneCircleCore.CircleKind.Fehu, GetInstanceID(),
                    GroundCenter, Radius, true,
                    _glyph != null ? _glyph.transform.position.y : Center.y);
            }
            catch (Exception ue) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/WorkZone.Tick#1", ue); }

            // Pusta pula = czarny / wypgaszony glif (jak kamienie). v0.40.512: flicker (settings).
            float fade = 1f;
            float flickerBelow = RuneOfFehuPlugin.LowPoolFlicker.Value;
            // LifeLeftSeconds returns -1 for circles without a life limit, and that value goes
            // into the urgency calculation as is.
            float urgency = MagiaRuniczna.RuneCircleCore.UrgencyFromLifeLeft(LifeLeftSeconds(zdo), LifeWarnSeconds);
            // Set on the first active frame; presence is told the zone is new for its first 1.8 s.
            if (_ringBornAt < 0f) _ringBornAt = Time.time; // v0.43.8.014

            // v0.43.8.014: ring/glyph shown by presence (Nordland CirclePresence).
            _presence = _pres.Tick(GroundCenter, Radius,
                _glyph != null && _glyph.m_glyphPivot != null ? _glyph.m_glyphPivot.position : Vector3.zero,
                GetInstanceID(), OwnerPid, Time.time - _ringBornAt < 1.8f);

            if (PouredEitr < flickerBelow)
            {
                // Example: threshold 20 and pool 5 give 1 - 0.25 = 0.75, and the glyph gets the
                // larger of that and the life urgency; Max(1, ...) keeps the divisor at 1 or more.
                float emptyness = 1f - Mathf.Clamp01(PouredEitr / Mathf.Max(1f, flickerBelow));
                if (_glyph != null)
                {
                    _glyph.SetUrgency(Mathf.Max(emptyness, urgency));
                }

                fade = 1f; // urgency handles distress; fade stays near presence
            }
            else if (_glyph != null)
            {
                _glyph.SetUrgency(urgency);
            }

            if (_glyph != null)
            {
                _glyph.SetFade(MagiaRuniczna.CirclePresence.Glyph(fade, _presence));
                // Vertical bob of ±0.035 around the glyph's rest position, offset by the zone's
                // own seed.
                float bob = Mathf.Sin(Time.time * 1.3f + _seed) * 0.035f;
                _glyph.transform.localPosition = new Vector3(0f, bob, 0f);
            }

            // v0.20: glif fehu jako radiance kamienia (wiszący widoczny zawsze).
            if (_light != null)
            {
                _light.range = Mathf.Max(3f, Radius * BreakSeconds);
                bool hov = false;
                try { hov = MagiaRuniczna.RuneCircleCore.IsHoverHighlighted(GetInstanceID()); }
                catch (Exception eh) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/WorkZone.Tick#2", eh); }
                bool pour = false;
                try { pour = MagiaRuniczna.RuneCircleCore.IsPourHighlighted(GetInstanceID()); }
                catch (Exception ep) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/WorkZone.Tick#3", ep); }
                // Pour highlight wins over hover: 0.75, then 0.55, else a dim 0.08, with a ±0.1
                // wobble only while highlighted.
                float baseIntensity = pour ? 0.75f : (hov ? 0.55f : 0.08f);
                float noise = (pour || hov) ? 0.1f * Mathf.Sin(Time.time * 2.2f + _seed) : 0f;
                _light.intensity = baseIntensity + noise;
                if (_glyph != null)
                {
                    Transform gt = _glyph.transform;
                    float bob = Mathf.Sin(Time.time * 1.3f + _seed) * 0.035f;
                    // apply only on state change (HOTPATH)
                    if (hov != _lastGlyphHover || pour != _lastGlyphPour)
                    {
                        _lastGlyphHover = hov;
                        _lastGlyphPour = pour;
                        MagiaRuniczna.CircleGlyphScale.Apply(gt, hov, pour);
                    }

                    // The bob is set again after any scale change, with the same value as the
                    // earlier bob.
                    gt.localPosition = new Vector3(0f, bob, 0f);
                }
            }

            // v0.20: granica = pas opasujący ziemię (SurfaceRing); prace zachowane.
            bool hover2 = false, pour2 = false;
            // Highlight state is queried again here because the ring still needs it when the zone
            // has no light.
            try { hover2 = MagiaRuniczna.RuneCircleCore.IsHoverHighlighted(GetInstanceID()); }
            catch (Exception egh) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/WorkZone.Tick#4", egh); }
            try { pour2 = MagiaRuniczna.RuneCircleCore.IsPourHighlighted(GetInstanceID()); }
            catch (Exception egp) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/WorkZone.Tick#5", egp); }
            float ringT = MagiaRuniczna.RuneCircleCore.RingVisPresence(hover2 || pour2, Time.time - _ringBornAt, _presence);
            // Below 0.02 visibility the ring is hidden instead of drawn almost transparent.
            if (ringT < 0.02f) _ring.Hide();
            else
            {
                float ra = MagiaRuniczna.RuneCircleCore.BoundaryAlpha(RuneOfFehuPlugin.BoundaryAlpha.Value, ringT);
                float rw = MagiaRuniczna.RuneCircleCore.BoundaryWidth(RuneOfFehuPlugin.BoundaryWidth.Value);
                _ring.Show(GroundCenter, Radius, ra, rw, RuneVisual.RingColor);
            }


            // v0.40.513 — machine patches moved off per-frame Update to low-Hz tick
            if (Time.time >= _nextMachineScan)
            {
                // Machine counting and glow rebuilding run every 2 s instead of every frame.
                _nextMachineScan = Time.time + 2f;
                _cachedMachines = CountMachinesInRange();
                UpdateMachineGlows();
            }
        }

        /// <summary>Radius notch on own circle (ZDO). Never on pillar rim.</summary>
        internal bool TryNudgeRadius(int notch)
        {
            // A zero notch, a missing or invalid view, or a running break changes nothing.
            if (notch == 0 || _nview == null || !_nview.IsValid() || Break.Active)
            {
                return false;
            }
            // Radius of a pillar circle is set from the pillar panel, so the wheel is refused
            // here.
            if (MagiaRuniczna.MagiaHandLimits.InPillar(this))
            {
                MagiaRuniczna.MagiaLog.Once("nudge.pillar.RuneOfFehu",
                    "Kółko na kręgu słupa: wielkość zmienia panel słupa", LogLevel.Info);
                return false;
            }
            // Ownership must be claimed before the ZDO radius can be written.
            if (!MagiaRuniczna.MagiaOwn.Claim(_nview))
            {
                MagiaRuniczna.MagiaLog.Once("nudge.owner.RuneOfFehu",
                    "Kółko na kręgu: nie udało się przejąć kręgu (właściciel ZDO inny)", LogLevel.Info);
                return false;
            }
            float minR = RuneOfFehuPlugin.RadiusMinFor(Level);
            float maxR = RuneOfFehuPlugin.RadiusFor(Level);
            float stepFrac = RuneOfFehuPlugin.WheelSizeStep != null ? RuneOfFehuPlugin.WheelSizeStep.Value : 0.1f;
            // Example: min 4, max 10, step fraction 0.1 give a step of 0.6, with a floor of 0.25;
            // two notches down from 7 gives 5.8.
            float step = Mathf.Max(0.25f, (maxR - minR) * stepFrac);
            float next = Mathf.Clamp(Radius + notch * step, minR, maxR);
            // At a bound, the clamped value barely moves, so the nudge reports no change.
            if (Mathf.Abs(next - Radius) < 0.04f)
            {
                return false;
            }

            // The pillar socket cap is not applied here; on the next frame Tick re-clamps the
            // radius and the owner writes the capped value back.
            Radius = next;
            try { _nview.GetZDO().Set(ZRadius, next); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.TryNudgeRadius#1", e); }
            return true;
        }

        internal bool CanBeDispelledBy(long playerId)
        {
            // The decision comes from the dispel-enabled and own-only settings together with the
            // zone owner and the requesting player.
            return MagiaRuniczna.CircleBreak.Allowed(RuneOfFehuPlugin.DispelEnabled.Value,
                RuneOfFehuPlugin.DispelOwnOnly.Value, OwnerPid, playerId);
        }

        internal void RequestDispel(long playerId)
        {
            Break.Request(playerId);
        }

        /// <summary>
        /// Every local pool change, including spending, drain and rescue, goes through the Pour
        /// helper.
        /// </summary>
        internal void SetPouredLocal(float poured)
        {
            Pour.Set(poured);
        }

        internal void SetPouredPaid(float poured, float paid)
        {
            Pour.SetPaid(poured, paid);
        }

        private void StartBreak()
        {
            Break.Begin();
        }

        /// <summary>v0.40.516: seconds before a placed circle runs out of life (-1 = immortal).</summary>
        internal static float LifeLeftSeconds(ZDO zdo)
        {
            // Returns -1 when there is no ZDO, the life cap is off, or the circle is anchored to a
            // pillar; otherwise MaxLife minus age with a floor of 0, so with MaxLife 3600 an age
            // of 3700 gives 0.
            if (zdo == null || !MagiaRuniczna.MagiaCircleUpkeep.LifeCapOn
                || MagiaRuniczna.CircleLifetime.IsPillarAnchored(zdo))
            {
                return -1f;
            }
            return Mathf.Max(0f, MagiaRuniczna.CircleLifetime.MaxLife
                - MagiaRuniczna.CircleLifetime.AgeSeconds(zdo));
        }

        /// <summary>
        /// Returns -1 while the view is missing or invalid.
        /// </summary>
        internal float LifeLeft =>
            _nview == null || !_nview.IsValid() ? -1f : LifeLeftSeconds(_nview.GetZDO());

        /// <summary>Owner-only log line (prefixed with rune name).</summary>
        internal static string EndText(int reason)
        {
            // EndEmpty and EndLife get their own suffix; any other value, including the unset 0,
            // gets the generic one.
            string reasonText = reason == EndEmpty ? " (pusta pula)" : (reason == EndLife ? " (limit czasu)" : " (zgaszony)");
            return "Krąg Fehu wygasł" + reasonText;
        }

        private void ShowEndMessage()
        {
            Player p = Player.m_localPlayer;
            // Only the local owner is told, and not within 1.5 s of Awake.
            if (p == null || _nview == null || !_nview.IsValid() ||
                Time.time - _awakeAt < 1.5f)
            {
                return;
            }

            long own = OwnerPid;
            if (own == 0L || p.GetPlayerID() != own)
            {
                return;
            }

            // The reason written by the owner's ending path is read back from the ZDO for the
            // message and the log line.
            string text = EndText(_nview.GetZDO().GetInt(ZEndReason, 0));
            p.Message(MessageHud.MessageType.TopLeft, text);
            RuneOfFehuPlugin.Log?.LogInfo(
                "0.40.516: " + text + " – pula " + PouredEitr.ToString("0.#")
                + ", wiek " + MagiaRuniczna.CircleLifetime.AgeSeconds(_nview.GetZDO()).ToString("0") + " s");
        }

        private void OnBreak()
        {
            // Runs on each client when the break fires; each effect below has its own try so one
            // failure does not stop the rest.
            IsActive = false;
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); }
            catch (Exception ec) { MagiaRuniczna.MagiaLog.Site("WorkZone.StartBreak#1", ec); }
            try { ShowEndMessage(); }
            catch (Exception em) { MagiaRuniczna.MagiaLog.Site("WorkZone.ShowEndMessage", em); }
            try { FehuSmelterPatch.OnZoneDestroyed(this); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.StartBreak#2", e); }

            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.65f, 26f, 0.95f); } // v0.16.6
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.StartBreak#3", e); }
            try { MagiaRuniczna.RuneCircleCore.SpawnBreakBurst(transform.position, RuneVisual.RingColor); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.StartBreak#4", e); }
            try
            {
                // Reports the circle as inactive with its last center and radius.
                MagiaRuniczna.RuneCircleCore.Upsert(MagiaRuniczna.RuneCircleCore.CircleKind.Fehu,
                    GetInstanceID(), GroundCenter, Radius, false,
                    _glyph != null ? _glyph.transform.position.y : Center.y);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.StartBreak#5", e); }

            try { _ring.Hide(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.StartBreak#6", e); }
            // The light stays off for the rest of the fade, since Tick returns early during a
            // break.
            ClearMachineGlows();
            if (_light != null)
            {
                _light.enabled = false;
            }
        }

        // --- spawn (server authority) ---

        /// <summary>Called when placing a Fehu rune on valid ground.</summary>
        public static bool TrySpawn(Vector3 groundPoint, float radius, float poured, int level, out string deny)
        {
            // Runs on the placing client and reports a refusal through deny.
            deny = null;
            if (RuneOfFehuPlugin.ZonePrefab == null)
            {
                deny = "Brak prefabu";
                return false;
            }

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                deny = "Brak gracza";
                return false;
            }

            long pid = p.GetPlayerID();
            int cap = RuneOfFehuPlugin.MaxZonesFor(level);
            int owned = 0;
            // Counts only this player's zones that are active and not dispelling; with a cap of 1
            // and one owned zone the deny text tells the player to break the old one.
            for (int i = 0; i < s_all.Count; i++)
            {
                var z = s_all[i];
                if (z != null && z.IsActive && !z.IsDispelling && z.OwnerPid == pid)
                {
                    owned++;
                }
            }

            if (owned >= cap)
            {
                deny = cap <= 1 ? "Masz już krąg Fehu (prawy przycisk myszy, by złamać)" : $"Limit kręgów ({cap})";
                return false;
            }

            s_myZones.RemoveAll(v => v == null || !v.IsValid());

            float glyphY = RuneOfFehuPlugin.GlyphHeight.Value;
            Vector3 pos = groundPoint + Vector3.up * glyphY;
            // Values are written right after Instantiate, before the new zone's first Update, so
            // its first Tick reads them.
            GameObject go = UnityEngine.Object.Instantiate(RuneOfFehuPlugin.ZonePrefab, pos, Quaternion.identity);
            var nview = go.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                deny = "ZNetView niepoprawny";
                return false;
            }

            var zdo = nview.GetZDO();
            zdo.Set(ZRadius, radius);
            // Uses the same clamp as the Pour helper, so spawned and later pools share one range.
            zdo.Set(ZPoured, MagiaRuniczna.MagiaLimits.FehuJeranClamp(poured));
            zdo.Set(ZLevel, level);
            zdo.Set(ZOwnerPid, pid);
            zdo.Set(ZDispelled, false);
            // v0.40.516: age starts at placement
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, true);
            s_myZones.Add(nview);

            return true;
        }

        public static GameObject CreatePrefab()
        {
            // Builds the root, a floating Fehu glyph and a glow light, adds this component and
            // registers the prefab with Jotunn's PrefabManager.
            GameObject root = MagiaRuniczna.CirclePrefab.Empty("RuneOfFehu_Zone", true, true, true);

            try
            {
                MagiaRuniczna.MagiaRuneDisplay.FloatingGlyph(root.transform, 0.6f,
                    MagiaRuniczna.MagiaRuneId.Fehu, "FehuGlyph");
            }
            catch (Exception ex)
            {
                RuneOfFehuPlugin.Log.LogWarning("Glif Fehu: " + ex.Message);
            }

            MagiaRuniczna.CirclePrefab.Glow(root, new Color(0.85f, 0.48f, 0.28f), 0.28f, 5f, 0f);
            root.AddComponent<WorkZone>();
            PrefabManager.Instance.AddPrefab(root);
            RuneOfFehuPlugin.Log.LogInfo("Zarejestrowano prefab RuneOfFehu_Zone");
            return root;
        }

        /// <summary>
        /// Overload that tags the spend with the default reason for diagnostics.
        /// </summary>
        internal bool TrySpendEitr(float amount)
            => TrySpendEitr(amount, "praca");

        internal bool TrySpendEitr(float amount, string reason)
        {
            // Amounts of 0.0001 or less are treated as free and succeed even on an inactive zone.
            if (amount <= 0.0001f)
            {
                return true;
            }

            if (!IsActive || Break.Active)
            {
                return false;
            }

            // A 0.01 tolerance: pool 9.995 with amount 10 passes, and -0.005 is handed to
            // SetPouredLocal.
            if (PouredEitr + 0.01f < amount)
            {
                return false;
            }

            float p = PouredEitr - amount;
            // The spend is recorded for pool diagnostics before the pool is lowered.
            MagiaRuniczna.MagiaPoolDiag.Circle(transform.position, "Fehu", reason, amount);
            SetPouredLocal(p);
            return true;
        }

        // --- query ---

        private int _cachedMachines;
        private float _nextMachineScan;
        // v0.40.513 — smelter enumeration cached across zones (low Hz)
        private static float s_smelterCacheAt = -999f;
        private static Smelter[] s_smelterCache;
        internal int CachedMachines => _cachedMachines;

        /// <summary>
        /// Shared by all zones and refreshed at most every 2 s of unscaled time; a failed lookup
        /// stores an empty array.
        /// </summary>
        private static Smelter[] SmelterCache()
        {
            if (s_smelterCache == null || Time.unscaledTime - s_smelterCacheAt > 2f)
            {
                try { s_smelterCache = MagiaRuniczna.MagiaObjRegistry.Smelters(); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.L332", e); s_smelterCache = Array.Empty<Smelter>(); }
                s_smelterCacheAt = Time.unscaledTime;
            }
            return s_smelterCache ?? Array.Empty<Smelter>();
        }

        /// <summary>
        /// Uses horizontal distance from the ground center only, so machine height does not matter
        /// here.
        /// </summary>
        private int CountMachinesInRange()
        {
            int n = 0;
            try
            {
                Smelter[] all = SmelterCache();
                Vector3 c = GroundCenter;
                float r2 = Radius * Radius;
                for (int i = 0; i < all.Length; i++)
                {
                    Smelter s = all[i];
                    if (s == null)
                    {
                        continue;
                    }

                    Vector3 d = s.transform.position - c;
                    d.y = 0f;
                    if (d.sqrMagnitude <= r2)
                    {
                        n++;
                    }
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.CountMachinesInRange#1", e); }

            return n;
        }

        /// <summary>
        /// Vertical offset is scaled by 0.35, so radius 10 reaches 10 horizontally but about 28.6
        /// vertically.
        /// </summary>
        internal bool ContainsPoint(Vector3 worldPos)
        {
            Vector3 d = worldPos - GroundCenter;
            d.y *= 0.35f;
            return d.magnitude <= Radius;
        }

        internal bool IsPlayerInside(Player p)
        {
            if (p == null)
            {
                return false;
            }

            return ContainsPoint(p.transform.position);
        }

        /// <summary>Active zone covering the point: highest level, then fullest pool.</summary>
        internal static WorkZone FindCovering(Vector3 worldPos, out int bestLevel)
        {
            bestLevel = 0;
            WorkZone best = null;
            float bestPoured = -1f;
            for (int i = 0; i < s_all.Count; i++)
            {
                WorkZone z = s_all[i];
                if (z == null || !z.IsActive || z.IsDispelling || !z.ContainsPoint(worldPos))
                {
                    continue;
                }

                // Ties in both level and pool keep the earlier zone in s_all; bestLevel stays 0
                // and the result stays null when nothing covers the point.
                if (z.Level > bestLevel || (z.Level == bestLevel && z.PouredEitr > bestPoured))
                {
                    bestLevel = z.Level;
                    bestPoured = z.PouredEitr;
                    best = z;
                }
            }

            return best;
        }

        private void UpdateMachineGlows()
        {
            // Old glows are always removed first, so turning the setting off or draining the pool
            // below 0.5 clears them on the next scan.
            ClearMachineGlows();
            if (!RuneOfFehuPlugin.ShowMachineGlow.Value || PouredEitr < 0.5f)
            {
                return;
            }

            try
            {
                Smelter[] all = SmelterCache();
                Vector3 c = GroundCenter;
                float r2 = Radius * Radius;
                for (int i = 0; i < all.Length && _machineGlows.Count < 8; i++)
                {
                    Smelter s = all[i];
                    if (s == null)
                    {
                        continue;
                    }

                    Vector3 d = s.transform.position - c;
                    d.y = 0f;
                    if (d.sqrMagnitude > r2)
                    {
                        continue;
                    }

                    // Only coal-fueled smelters and kilns inside the horizontal radius get a glow,
                    // up to 8 in total.
                    if (!FehuSmelterPatch.IsCoalFueled(s) && !FehuSmelterPatch.IsKiln(s))
                    {
                        continue;
                    }

                    GameObject glowGo = new GameObject("FehuMachineGlow");
                    // The glow is parented to the smelter 1.4 up, so it moves with the smelter and
                    // disappears if the smelter is destroyed.
                    glowGo.transform.SetParent(s.transform, false);
                    glowGo.transform.localPosition = Vector3.up * 1.4f;
                    Light glow = glowGo.AddComponent<Light>();
                    glow.type = LightType.Point;
                    glow.color = new Color(0.95f, 0.55f, 0.28f);
                    glow.intensity = 0.35f;
                    glow.range = 2.2f;
                    glow.shadows = LightShadows.None;
                    _machineGlows.Add(MagiaRuniczna.MagiaGraphics.Track(glow));
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WorkZone.UpdateMachineGlows#1", e); }
        }

        private void ClearMachineGlows()
        {
            // Destroys the glow objects still alive, then empties the list even for entries
            // already destroyed with their smelter.
            for (int i = 0; i < _machineGlows.Count; i++)
            {
                if (_machineGlows[i] != null)
                {
                    UnityEngine.Object.Destroy(_machineGlows[i].gameObject);
                }
            }

            _machineGlows.Clear();
        }
    }
}
