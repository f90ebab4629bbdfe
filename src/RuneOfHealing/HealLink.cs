/*
 * Keeps a healing beam between two players. The owning player's client moves HP to the target in
 * ticks of about 0.1 s and pays Eitr for every point healed, while every client draws the glyph,
 * light, sound and beam from values held on the ZDO. Spawn creates the networked object, writes
 * the level, both player IDs and the rates to its ZDO, and stops this client's earlier links. The
 * owner's client ends the link unless KeepAlive is called again within KeepAliveSeconds. Update
 * runs Tick, which ends the link when a player is missing or dead, too far away or no longer kept
 * alive, and otherwise runs TickFlow on the owner's client. Ending always goes through
 * CircleBreak: ZDispelled is set, every client fades over BreakSeconds, and the ZDO owner destroys
 * the object, while the static s_all lets lookups find live links.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfHealing
{
    /// <summary>Nić leczenia: właściciel płaci Eitr za każdy punkt HP przekazany celowi.</summary>
    public class HealLink : MonoBehaviour
    {
        // ZDO klucze
        public const string ZLevel = "roh_level";
        public const string ZOwnerPid = "roh_owner_pid";
        public const string ZTargetPid = "roh_target_pid";
        public const string ZHealPerSec = "roh_hps";
        public const string ZEitrPerHp = "roh_eph";
        public const string ZRange = "roh_range";
        public const string ZBreakRange = "roh_break_range";
        /// <summary>
        /// Written only by the owner's TickFlow when the flow state changes; every client reads it
        /// to drive the light, orb and sound.
        /// </summary>
        public const string ZFlow = "roh_flow";
        /// <summary>
        /// Once true, any client that sees it starts its local break fade in Tick.
        /// </summary>
        public const string ZDispelled = "roh_dispelled";
        public const string RpcDispel = "RoH_Dispel";
        public const string RpcCleanse = "RoH_Cleanse";

        /// <summary>
        /// Length of the break fade; Tick also uses it as the lowest beam visibility factor while
        /// nothing flows.
        /// </summary>
        public const float BreakSeconds = 0.45f;

        /// <summary>Interwał naliczania (s).</summary>
        public const float TickSeconds = 0.1f;

        /// <summary>
        /// Heal amounts younger than this many seconds still count as pending, because the game
        /// applies healing after a delay.
        /// </summary>
        private const float InFlightWindow = 0.35f;

        /// <summary>Wszystkie żywe linki.</summary>
        internal static readonly List<HealLink> s_all = new List<HealLink>();
        /// <summary>
        /// Network views of the links this client spawned; Spawn stops them all before it creates a
        /// new one.
        /// </summary>
        private static readonly List<ZNetView> s_myLinks = new List<ZNetView>();

        /// <summary>
        /// Flowing means HP was applied this tick, Full means at most 0.05 HP is missing, Paused
        /// means out of range, NoEitr means the affordable amount fell below 0.05.
        /// </summary>
        public enum FlowState { Flowing, Full, Paused, NoEitr}

        /// <summary>Bieżący stan przepływu (liczony u właściciela).</summary>
        internal FlowState State { get; private set; } = FlowState.Full;

        /// <summary>Udział HP celu z uwzględnieniem wiązek w locie (0..1).</summary>
        internal float TargetHpFrac { get; private set; } = 1f;

        // runtime
        public const float KeepAliveSeconds = 0.3f;
        private ZNetView _nview;
        private RuneGlyphOrb _glyph;
        private LineRenderer _beam;
        private Material _beamMat;
        private AudioSource _ambient;
        private bool _chimeDone;
        private CircleBreak _breakObj;
        /// <summary>
        /// _seed, a random value from 0 to 100, shifts the phase of every sine wobble so that links
        /// do not pulse in unison; _born starts the fade-in.
        /// </summary>
        private float _seed, _born;
        private float _lastKeepAlive;
        private float _lastTick;
        /// <summary>
        /// Heal done and time passed since the last "+X" number; both are reset about once a
        /// second.
        /// </summary>
        private float _textTimer, _textAccum;
        private float _flowVis; // wygładzony przepływ 0..1 – stabilne światło
        /// <summary>
        /// Starting far in the past lets the first message and the first cleanse roll through at
        /// once.
        /// </summary>
        private float _lastNoEitrMsg = -999f;
        private float _lastCleanseRoll = -999f;

        // Dokładny zapis wiązek w locie: leczenie zmienia HP dopiero po opóźnieniu.
        // Bez tego ten sam brak HP byłby leczony i opłacany podwójnie.
        private readonly List<KeyValuePair<float, float>> _inFlight = new List<KeyValuePair<float, float>>();

        internal bool IsActive { get; private set; }
        internal int Level { get; private set; }
        internal bool IsDispelling => Break.Active;
        /// <summary>
        /// Reads 0 when the view is missing or invalid, and FindPlayerByPid then returns null for
        /// it.
        /// </summary>
        internal long OwnerPid => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(ZOwnerPid, 0L) : 0L;
        internal long TargetPid => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(ZTargetPid, 0L) : 0L;
        internal float Distance { get; private set; }
        internal float HealedTotal { get; private set; }
        internal float EitrSpentTotal { get; private set; }
        /// <summary>
        /// Created on first use with this link's RPC name, flag key, fade length and callbacks, so
        /// Awake's Register and every later call share one instance.
        /// </summary>
        private CircleBreak Break => _breakObj ?? (_breakObj = new CircleBreak(
            RpcDispel, ZDispelled, BreakSeconds,
            CanBeDispelledBy, OnBreak, "HealLink.OnBreak"));

        /// <summary>
        /// CircleGlyphScale is applied only when the hover state changes, not every frame.
        /// </summary>
        private bool _lastGlyphHover;

        /// <summary>
        /// Every instance, on every client, joins s_all and registers both RPCs, so a dispel or
        /// cleanse sent to everybody reaches each copy.
        /// </summary>
        private void Awake()
        {
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            _seed = UnityEngine.Random.value * 100f;
            _born = Time.time;
            _lastKeepAlive = Time.time;
            _lastTick = Time.time;

            if (_nview != null)
            {
                Break.Register(_nview);
                _nview.Register(RpcCleanse, new Action<long>(RPC_Cleanse));
            }

            _glyph = GetComponentInChildren<RuneGlyphOrb>(true);
            if (_glyph != null)
            {
                _glyph.MakeUnique();
                // The orb starts invisible, and Tick fades it in over KeepAliveSeconds.
                _glyph.SetFade(0f);
            }

            try { BuildBeam(); } catch (Exception ex) { RuneOfHealingPlugin.Log.LogWarning("Wiązka leczenia pominięta: " + ex.Message); }

            try
            {
                _ambient = RuneSounds.CreateSource(gameObject, spatial: true, minDist: 1.2f, maxDist: 18f);
                _ambient.clip = RuneSounds.Get(RuneSounds.Kind.Ambient);
                _ambient.loop = true;
                _ambient.volume = 0f;
                if (_ambient.clip != null)
                {
                    // Starts the loop at a random point within the first 90% of the clip, so links
                    // made close together do not sound in phase.
                    _ambient.time = UnityEngine.Random.value * _ambient.clip.length * 0.9f;
                    _ambient.Play();
                }
            }
            catch (Exception ex) { RuneOfHealingPlugin.Log.LogWarning("Dźwięk linku pominięty: " + ex.Message); _ambient = null; }

            _glow = GetComponentInChildren<Light>(true);
        }

        /// <summary>
        /// The beam material was created at runtime in BuildBeam, so it is destroyed here along
        /// with the link.
        /// </summary>
        private void OnDestroy()
        {
            s_all.Remove(this);
            if (_beamMat) Destroy(_beamMat);
        }

        private Light _glow;

        private void Update()
        {
            try { Tick(); }
            catch (Exception ex) { MagiaLog.Once(RuneOfHealingPlugin.Log, "heal.link.update", ("Błąd linku leczenia: " + ex).ToString(), LogLevel.Error); }
        }

        private void Tick()
        {
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) { IsActive = false; return; }

            var zdo = _nview.GetZDO();
            // Another client may have set the flag; this starts the same fade locally.
            if (zdo.GetBool(ZDispelled, false) && !Break.Active) StartBreak();

            // Clamps keep the level at least 1, the range at least 1 m, the break range at least
            // the range (default range + 3), healing at least 1 HP/s and the cost never negative;
            // for example ZRange 12 with ZBreakRange 10 gives a break range of 12.
            Level = Mathf.Max(1, zdo.GetInt(ZLevel, 1));
            float range = Mathf.Max(1f, zdo.GetFloat(ZRange, 12f));
            float breakRange = Mathf.Max(range, zdo.GetFloat(ZBreakRange, range + 3f));
            float hps = Mathf.Max(1f, zdo.GetFloat(ZHealPerSec, 12f));
            float eph = Mathf.Max(0f, zdo.GetFloat(ZEitrPerHp, 2f));

            float t = Time.time;

            Player owner = FindPlayerByPid(OwnerPid);
            Player target = FindPlayerByPid(TargetPid);

            // Each client measures time from Break.Start, so 0.225 s into the break fin is 0.5 and
            // everything is at half strength; only the ZDO owner destroys the object once fin
            // reaches 1.
            if (Break.Active)
            {
                // Wszyscy klienci kończą wizję w tym samym czasie od startu (deterministycznie).
                float fin = Mathf.Clamp01((t - Break.Start) / BreakSeconds);
                float fade = 1f - fin;
                if (_glyph != null) _glyph.SetFade(fade);
                if (_ambient != null) _ambient.volume = 0f;
                if (_glow != null) _glow.intensity = 0.15f * fade;
                if (_nview.IsOwner() && fin >= 1f && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // stan sieciowy
            bool isLocalOwner = (Player.m_localPlayer != null && OwnerPid == Player.m_localPlayer.GetPlayerID());
            // Only the owning player's client checks the keep-alive timeout; other clients learn
            // of the end through ZDispelled.
            bool expired = isLocalOwner && (t - _lastKeepAlive > KeepAliveSeconds);

            if (owner == null || target == null || target.IsDead() || owner.IsDead() || expired)
            {
                IsActive = false;
                // Only the ZDO owner may write the flag, but every client starts its own fade.
                if (_nview.IsOwner()) zdo.Set(ZDispelled, true);
                StartBreak();
                return;
            }

            IsActive = true;
            Vector3 oc = GetChest(owner), tc = GetChest(target);
            // The center sits 55% of the way toward the target, while Spawn first placed it at the
            // midpoint.
            Vector3 center = Vector3.Lerp(oc, tc, 0.55f);
            transform.position = center;

            // Distance, range and payment are handled only where the owning player is also the ZDO
            // owner, so Eitr is charged on one client.
            if (isLocalOwner && _nview.IsOwner())
            {
                float d = Vector3.Distance(owner.transform.position, target.transform.position);
                Distance = d;
                // With range 12 and break range 15, healing pauses beyond 12.5 m and the link
                // breaks beyond 15.5 m.
                if (d > breakRange + 0.5f)
                {
                    owner.Message(MessageHud.MessageType.Center, "Leczenie – link zerwany (za daleko)");
                    zdo.Set(ZDispelled, true);
                    StartBreak();
                    IsActive = false;
                    return;
                }
                TickFlow(owner, target, d <= range + 0.5f, hps, eph);
            }

            // wygładzony przepływ — łuna oddycha z fluktuacją, nie migocze
            bool flow = zdo.GetBool(ZFlow, false);
            // Moves by at most 4 units per second, so a full swing between 0 and 1 takes 0.25 s,
            // which keeps the light steady when ZFlow toggles.
            _flowVis = Mathf.MoveTowards(_flowVis, flow ? 1f : 0f, Time.deltaTime / 0.25f);
            // appear climbs from 0 to 1 over the first 0.3 s of life; vis then ranges from 0.45 to
            // 1 times appear as the flow rises.
            float appear = Mathf.Clamp01((t - _born) / KeepAliveSeconds);
            float vis = appear * Mathf.Lerp(BreakSeconds, 1f, _flowVis);

            if (_glyph != null)
            {
                _glyph.SetFade(appear * Mathf.Lerp(0.6f, 1f, _flowVis));
                // orb powiększa się, gdy gracz celuje w ten link
                bool gh = false;
                try
                {
                    gh = RuneCircleCore.IsHoverHighlighted(GetInstanceID());
                }
                catch (Exception sf) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealLink.Tick#1", sf); }
                if (gh != _lastGlyphHover)
                {
                    _lastGlyphHover = gh;
                    CircleGlyphScale.Apply(_glyph.transform, gh, false);
                }
                // Bobs the orb up and down by up to 0.05 m.
                _glyph.transform.localPosition = new Vector3(0f, Mathf.Sin(Time.time * 1.2f + _seed) * 0.05f, 0f);
            }

            if (_glow != null)
            {
                // Base intensity runs from 0.2 to 0.55 with the flow, with a ±15% wobble; the
                // range grows 0.4 per level, so level 3 gives 5.2.
                _glow.intensity = (0.2f + 0.35f * _flowVis) * appear * (0.85f + 0.15f * Mathf.Sin(Time.time * 2.2f + _seed));
                _glow.range = 4f + Level * 0.4f;
            }

            // głośność pętli rośnie wraz z przepływem
            if (_ambient != null)
            {
                float targetVol = RuneSounds.Volume * (0.08f + 0.14f * _flowVis) * appear;
                _ambient.volume = Mathf.MoveTowards(_ambient.volume, targetVol, Time.deltaTime / 0.35f);
            }

            // The cast chime plays once per instance, as soon as appear passes 0.15, which is
            // about 0.045 s after Awake.
            if (!_chimeDone && appear > 0.15f)
            {
                _chimeDone = true;
                try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, center, 0.5f, 24f, 1.1f); } catch (Exception xe) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealLink.Tick#2", xe); }
            }

            UpdateBeam(oc, tc, vis);
        }

        /// <summary>
        /// The owner can always dispel. Others are refused when dispel is off in the config and
        /// allowed when own-only is off; with own-only on, a non-owner succeeds only when the owner
        /// ID reads 0.
        /// </summary>
        internal bool CanBeDispelledBy(long playerId)
        {
            long oid = OwnerPid;
            if (oid != 0 && oid == playerId) return true;
            if (!RuneOfHealingPlugin.DispelEnabled.Value) return false;
            if (!RuneOfHealingPlugin.DispelOwnOnly.Value) return true;
            return oid == 0 || oid == playerId;
        }

        // ---------------- dispel koła ----------------
        internal void RequestDispel(long playerId) => Break.Request(playerId);

        private void StartBreak() => Break.Begin();

        /// <summary>
        /// Break callback: plays the break sound at the link and hides the beam; Tick then runs the
        /// fade.
        /// </summary>
        private void OnBreak()
        {
            IsActive = false;
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.55f, 22f, 1.05f); }
            catch (Exception x) { MagiaRuniczna.MagiaLog.Site("HealLink.StartBreak#1", x); }
            if (_beam != null) _beam.enabled = false;
        }

        // ---------------- Cleanse by strong links ----------------
        private void RPC_Cleanse(long sender)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null) return;
                if (TargetPid != 0 && lp.GetPlayerID() != TargetPid) return;
                int cleared = HealCleanse.ClearNegatives(lp);
                if (cleared > 0)
                    lp.Message(MessageHud.MessageType.TopLeft, "Runa Leczenia – oczyszczenie");
            }
            catch (Exception ex) { RuneOfHealingPlugin.Log.LogWarning("Cleanse RPC: " + ex.Message); }
        }

        // ---------------- wyszukiwanie / spawn ----------------
        internal static HealLink FindNearbyForDispel(Player p)
        {
            // The search radius is DispelDistance + 4, never below 4 m; the link with the lowest
            // finite score wins, and links that cannot be dispelled by this player are skipped
            // first.
            if (p == null || s_all.Count == 0) return null;
            float r = Mathf.Max(4f, RuneOfHealingPlugin.DispelDistance.Value + 4f);
            HealLink best = null; float bs = float.PositiveInfinity;
            long pid = p.GetPlayerID();
            for (int i = 0; i < s_all.Count; i++)
            {
                var hl = s_all[i];
                if (hl == null || !hl.IsActive || hl.IsDispelling || !hl.CanBeDispelledBy(pid)) continue;
                float sc = CircleAimHover.ScoreAndClaimObject(hl.transform.position, 0.55f, r);
                if (float.IsInfinity(sc) || sc >= bs) continue;
                best = hl; bs = sc;
            }
            return best;
        }

        /// <summary>
        /// Returns null without the prefab, a target, a local player or a valid network view.
        /// </summary>
        public static HealLink Spawn(Player target, int level)
        {
            if (RuneOfHealingPlugin.LinkPrefab == null) { RuneOfHealingPlugin.Log.LogError("Brak prefabu linku leczenia."); return null; }
            if (target == null || Player.m_localPlayer == null) return null;

            // Poprzednie linki tego gracza wygaszają się (lub są usuwane), zanim powstanie nowy.
            s_myLinks.RemoveAll(v => v == null || !v.IsValid());
            foreach (ZNetView old in s_myLinks)
            {
                var prev = old.GetComponent<HealLink>();
                if (prev != null) prev.Stop();
                else if (old.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(old.gameObject);
            }
            s_myLinks.Clear();

            Vector3 center = Vector3.Lerp(Player.m_localPlayer.GetCenterPoint(), target.GetCenterPoint(), 0.5f);
            GameObject go = UnityEngine.Object.Instantiate(RuneOfHealingPlugin.LinkPrefab, center, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { RuneOfHealingPlugin.Log.LogWarning("ZNetView linku niepoprawny – usuwam."); UnityEngine.Object.Destroy(go); return null; }

            ZDO zdo = nv.GetZDO();
            // Rates are computed once here from the level and stored, so every client later reads
            // the same numbers from the ZDO.
            zdo.Set(ZLevel, level);
            zdo.Set(ZOwnerPid, Player.m_localPlayer.GetPlayerID());
            zdo.Set(ZTargetPid, target.GetPlayerID());
            zdo.Set(ZHealPerSec, RuneOfHealingPlugin.HealPerSecFor(level));
            zdo.Set(ZEitrPerHp, RuneOfHealingPlugin.EitrPerHpFor());
            zdo.Set(ZRange, RuneOfHealingPlugin.RangeFor(level));
            zdo.Set(ZBreakRange, RuneOfHealingPlugin.BreakRangeFor(level));
            zdo.Set(ZFlow, false);

            s_myLinks.Add(nv);
            var hl = go.GetComponent<HealLink>();
            // Resets the keep-alive clock; the caller must keep calling KeepAlive, or Tick ends
            // the link after KeepAliveSeconds.
            if (hl != null) hl.KeepAlive();
            return hl;
        }

        // ---------------- prefab ----------------
        public static GameObject CreatePrefab()
        {
            // The root holds the floating Berkano glyph, a light and this component, and is
            // registered through Jotunn's PrefabManager; a failed glyph is only logged.
            GameObject root = CirclePrefab.Empty("RuneOfHealing_Link");

            // glif Berkano unoszący się nad linkiem
            try { MagiaRuneDisplay.FloatingGlyph(root.transform, 0.6f, MagiaRuneId.Berkano, "BerkanoGlyph"); }
            catch (Exception ex) { RuneOfHealingPlugin.Log.LogWarning("Glif Berkano pominięty: " + ex.Message); }

            CirclePrefab.Glow(root, new Color(0.4f, 0.74f, 1f), 0.4f, 4.5f, 0f);

            root.AddComponent<HealLink>();

            PrefabManager.Instance.AddPrefab(root);
            RuneOfHealingPlugin.Log.LogInfo("Zarejestrowano prefab sieciowy RuneOfHealing_Link");
            return root;
        }

        internal void KeepAlive() => _lastKeepAlive = Time.time;

        /// <summary>
        /// Does nothing when a break is already running or the view is invalid; a client without
        /// ZDO ownership asks through the dispel RPC with the local player's ID.
        /// </summary>
        internal void Stop()
        {
            if (Break.Active || _nview == null || !_nview.IsValid()) return;
            if (_nview.IsOwner()) { _nview.GetZDO().Set(ZDispelled, true); StartBreak(); }
            else if (Player.m_localPlayer != null) RequestDispel(Player.m_localPlayer.GetPlayerID());
        }

        // =====================================================================
        // PRZEPŁYW z kosztem
        // =====================================================================
        private void TickFlow(Player owner, Player target, bool inRange, float hps, float eph)
        {
            float now = Time.time;
            float maxHp = Mathf.Max(1f, target.GetMaxHealth());
            float hpNow = target.GetHealth();

            // Drops entries older than InFlightWindow; the rest are summed as HP already sent but
            // not yet visible in GetHealth.
            _inFlight.RemoveAll(kv => now - kv.Key > InFlightWindow);
            float pending = 0f;
            for (int i = 0; i < _inFlight.Count; i++) pending += _inFlight[i].Value;

            TargetHpFrac = Mathf.Clamp01((hpNow + pending) / maxHp);

            float dt = now - _lastTick;
            // Nothing is charged until 0.1 s has passed, and dt is capped at 0.25 s so a stall
            // does not heal in one burst; at 12 HP/s a 0.1 s tick moves 1.2 HP.
            if (dt < TickSeconds) return;          // naliczaj ~10×/s, nie per-klatkę
            _lastTick = now;
            dt = Mathf.Min(dt, 0.25f);
            float appliedThisTick = 0f;

            FlowState state;
            if (!inRange)
            {
                state = FlowState.Paused;
            }
            else if ((maxHp - hpNow - pending) <= 0.05f)
            {
                // cel wyleczony – nie kradnij Eitru
                state = FlowState.Full;
            }
            else
            {
                float amount = Mathf.Min(hps * dt, (maxHp - hpNow - pending));
                float rate = Mathf.Max(0f, MagiaEnergy.Rate());
                // A non-positive energy rate is treated as 1, so the cost is never zero just from
                // the rate.
                if (rate <= 0f) rate = 1f;
                float costE = eph * rate;

                // Synergia run w pobliżu mnoży koszt Eitru za punkt HP.
                float eph_mul = MagiaSynergy.HealEitrMul(owner.transform.position, target.transform.position);
                costE *= eph_mul;

                // Scales the heal down to what the owner can afford: 1.2 HP at a cost of 2 needs
                // 2.4 Eitr, so with 1 Eitr available only 0.5 HP is healed.
                if (costE > 0f)
                {
                    float avail = MagiaEnergy.Peek(owner);
                    if (avail < amount * costE)
                        amount = Mathf.Max(0f, avail / costE);
                }

                // Below 0.05 HP nothing is paid or healed, and the state becomes NoEitr.
                if (amount < 0.05f)
                {
                    state = FlowState.NoEitr;
                }
                else
                {
                    float payE = amount * costE;
                    if (payE > 0.0001f)
                    {
                        // Przepływ runy płaci jako kanał.
                        MagiaEnergy.Pay(
                            owner,
                            MagiaHealFlowRules.PayBase(RuneOfHealingPlugin.SingleRateV1 == null || RuneOfHealingPlugin.SingleRateV1.Value, amount, eph, eph_mul, payE),
                            EnergyUse.Channel);
                    }

                    try { target.Heal(amount, false); }
                    catch (Exception ex) { RuneOfHealingPlugin.Log.LogWarning("Heal: " + ex.Message); }

                    // Recorded with the current time, so the next ticks subtract it from the
                    // missing HP until InFlightWindow passes.
                    _inFlight.Add(new KeyValuePair<float, float>(now, amount));
                    appliedThisTick = amount;

                    HealedTotal += amount;
                    EitrSpentTotal += payE;
                    MagiaRuneStats.AddSpec(MagiaRuneId.Berkano, amount);
                    MagiaRuneStats.AddEitr(MagiaRuneId.Berkano, payE);

                    TargetHpFrac = Mathf.Clamp01((hpNow + pending + amount) / maxHp);
                    state = FlowState.Flowing;
                }
            }

            // The "no Eitr" message repeats at most every 2 s.
            if (state == FlowState.NoEitr && now - _lastNoEitrMsg > 2f)
            {
                _lastNoEitrMsg = now;
                owner.Message(MessageHud.MessageType.Center, "Leczenie – brak Eitru");
            }

            // ZFlow is written only when the state changes and the stored value differs, so the
            // ZDO is not written every tick.
            if (state != State)
            {
                State = state;
                bool f = state == FlowState.Flowing;
                if (_nview.GetZDO().GetBool(ZFlow, false) != f) _nview.GetZDO().Set(ZFlow, f);
            }

            // Cleanse rolls only while the target is in range.
            if (inRange && RuneOfHealingPlugin.CleanseEnabled.Value) TickCleanse(target, now);

            // tekst „+X” — tylko właściciel, co sekundę (ponawia dopóki link żywy)
            _textAccum += appliedThisTick;
            // Uses the capped dt; once a second the rounded sum is shown if it reaches 0.5, and
            // the sum is always reset.
            _textTimer += dt;
            if (_textTimer >= 1f)
            {
                _textTimer = 0f;
                if (_textAccum >= 0.5f)
                {
                    try { DamageText.instance?.ShowText(DamageText.TextType.Heal, target.GetTopPoint(), Mathf.Round(_textAccum), huge: true); }
                    catch (Exception x) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealLink.TickFlow#1", x); }
                    try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, GetChest(target), KeepAliveSeconds, 18f, 1.15f); }
                    catch (Exception x) { MagiaRuniczna.MagiaLog.Site("RuneOfHealing/HealLink.TickFlow#2", x); }
                }
                _textAccum = 0f;
            }
        }

        /// <summary>
        /// Levels 1 and 2 do nothing. Level 4 refreshes the ward on every flow tick, then levels 3
        /// and 4 roll a percent chance at an interval of at least 0.5 s; a chance of 25 triggers
        /// when Random.value is below 0.25.
        /// </summary>
        private void TickCleanse(Player target, float now)
        {
            if (target == null) return;
            if (Level < 3) return;
            bool l4 = Level >= 4;

            if (l4)
            {
                // L4: aura oczyszczenia ciągle aktywna (odnawiana co naliczenie)
                try { HealCleanse.ApplyOrRefreshWard(target); } catch (Exception x) { RuneOfHealingPlugin.Log.LogWarning("Ward L4: " + x.Message); }
            }

            float interval = Mathf.Max(0.5f, l4
                ? RuneOfHealingPlugin.L4CleanseInterval.Value
                : RuneOfHealingPlugin.L3CleanseInterval.Value);
            if (now - _lastCleanseRoll < interval) return;
            _lastCleanseRoll = now;
            float chance = Mathf.Clamp(l4
                ? RuneOfHealingPlugin.L4CleanseChance.Value
                : RuneOfHealingPlugin.L3CleanseChance.Value, 0f, 100f) / 100f;
            if (UnityEngine.Random.value >= chance) return;

            RequestCleanse();
        }

        private void RequestCleanse()
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Goes to every client; RPC_Cleanse keeps only the target's copy.
            _nview.InvokeRPC(ZNetView.Everybody, RpcCleanse);
        }

        // ---------------- helpery ----------------
        private static Vector3 GetChest(Player p)
        {
            if (p == null) return Vector3.zero;
            try { return p.GetCenterPoint(); }
            catch (Exception chestEx) { MagiaRuniczna.MagiaLog.Site("HealLink.L442", chestEx); return p.transform.position + Vector3.up * 1.2f; }
        }

        /// <summary>
        /// Linear search of the loaded players; an ID of 0 or a missing list gives null.
        /// </summary>
        internal static Player FindPlayerByPid(long pid)
        {
            if (pid == 0) return null;
            var list = Player.GetAllPlayers();
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                Player p = list[i];
                if (p == null) continue;
                try { if (p.GetPlayerID() == pid) return p; } catch (Exception pe) { MagiaRuniczna.MagiaLog.Site("HealLink.FindPlayerByPid#1", pe); }
            }
            return null;
        }

        /// <summary>
        /// Returns the first link in s_all that is active, not breaking and owned by pid.
        /// </summary>
        internal static HealLink FindOwnedBy(long pid)
        {
            for (int i = 0; i < s_all.Count; i++)
            {
                var hl = s_all[i]; if (hl == null) continue;
                if (hl.IsActive && !hl.IsDispelling && hl.OwnerPid == pid) return hl;
            }
            return null;
        }

        private void BuildBeam()
        {
            // Without a transparent shader no beam is built, and UpdateBeam then returns at once.
            Shader sh = FxUtil.FindTransparentShader(out _);
            if (sh == null) return;
            var bgo = new GameObject("HealBeam");
            bgo.transform.SetParent(transform, false);
            _beam = bgo.AddComponent<LineRenderer>();
            _beam.positionCount = 2;
            _beam.widthMultiplier = 0.12f;
            _beam.numCapVertices = 4; _beam.numCornerVertices = 2;
            _beam.useWorldSpace = true;
            _beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _beam.receiveShadows = false;
            _beam.textureMode = LineTextureMode.Stretch;
            _beamMat = new Material(sh);
            _beamMat.name = "RoH_Beam";
            // Queue 3005 draws the beam after the default transparent queue (3000); the white main
            // texture lets the tint color show unchanged.
            _beamMat.renderQueue = 3005;
            if (_beamMat.HasProperty("_MainTex")) _beamMat.mainTexture = Texture2D.whiteTexture;
            FxUtil.SetMatColor(_beamMat, RuneVisual.LinkColor);
            _beam.sharedMaterial = _beamMat;
            _beam.startColor = RuneVisual.LinkColor;
            _beam.endColor = RuneVisual.LinkGold;
            _beam.enabled = false;
        }

        /// <summary>Nić jaśnieje i pulsuje wraz z przepływem.</summary>
        private void UpdateBeam(Vector3 a, Vector3 b, float vis)
        {
            if (_beam == null) return;
            // Hidden when vis is at or below 0.02 or the beam is switched off in the config.
            bool show = vis > 0.02f && RuneOfHealingPlugin.ShowBeam.Value;
            _beam.enabled = show;
            if (!show) return;

            float pulse = 0.9f + 0.1f * Mathf.Sin(Time.time * (3.5f + 3f * _flowVis) + _seed);
            // Width runs from 0.06 to 0.11 with the flow, ±10% pulse, and grows with the level;
            // level 1 at full flow gives about 0.11 m.
            _beam.widthMultiplier = (0.06f + 0.05f * _flowVis) * pulse * (0.85f + 0.15f * Level);
            _beam.SetPosition(0, a);
            _beam.SetPosition(1, b);

            var c0 = RuneVisual.LinkColor;
            // Both end colors keep their hue and scale their alpha by vis, so the beam fades
            // together with the orb.
            c0.a *= vis * 0.9f;
            var c1 = RuneVisual.LinkGold;
            c1.a *= vis * 0.85f;
            _beam.startColor = c0;
            _beam.endColor = c1;
            if (_beamMat != null) FxUtil.SetMatColor(_beamMat, c0);
        }
    }
}
