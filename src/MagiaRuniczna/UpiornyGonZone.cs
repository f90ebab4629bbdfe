/*
 * Drives one ghost-mist event from a networked anchor whose ZDO holds the start time, origin,
 * target, approach and total durations, and any retreat time. Every frame, Update loads that state
 * once, derives the elapsed seconds, phase, cloud centre and radius, and resizes the orb, lights
 * and particles built by Build. Only the anchor's owner acts on the event: once per second it
 * spawns creature waves and the boss, washes loot ashore, tracks the boss and checks for an early
 * end. Other clients only watch the owner's heartbeat and claim the anchor when it goes stale.
 * Cancel and boss-death reports reach the owner by RPC and are applied only after the sender
 * passes a check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal sealed class UpiornyGonZone : MonoBehaviour
    {
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy, so it can hold entries
        /// that have not loaded yet; ByStart skips those, Nearest does not.
        /// </summary>
        internal static readonly List<UpiornyGonZone> All = new List<UpiornyGonZone>();
        /// <summary>
        /// Colour of both lights created in Build.
        /// </summary>
        internal static readonly Color Green = new Color(0.35f, 1f, 0.45f);

        ZNetView _nv;
        /// <summary>
        /// Event start in milliseconds; Update divides it by 1000 to compare with
        /// UpiornyGon.NowSec(), which is in seconds.
        /// </summary>
        long _start;
        Vector3 _o;
        Vector3 _t;
        /// <summary>
        /// Timing values from Load (defaults 20 and 240), passed unchanged into every
        /// UpiornyGonRules phase, centre and radius call.
        /// </summary>
        float _ap;
        float _total;
        /// <summary>
        /// Elapsed second at which the retreat begins, or 0 for none; non-owners refresh it from
        /// the ZDO every frame.
        /// </summary>
        float _retreat;
        /// <summary>
        /// Set once Load succeeds; until then Update retries Load every frame and does nothing
        /// else.
        /// </summary>
        bool _loaded;
        GameObject _orb;
        Light _orbLight;
        Light _cloudLight;
        ParticleSystem _ps;
        /// <summary>
        /// Time.time deadlines: ZDO write every 2 s, spawn/loot/boss/end work every 1 s.
        /// </summary>
        float _zdoAt;
        float _spawnAt;
        /// <summary>
        /// Creatures of the current wave not yet placed; when above zero, TrySpawn skips the
        /// wave-room and wave-timing checks and places these first.
        /// </summary>
        int _owed;
        /// <summary>
        /// Static, so the cap line is logged once per session across all zones.
        /// </summary>
        static bool s_capLogged;
        /// <summary>
        /// Next Time.time at which EndCheck may push the mr_odyn_end lease forward again.
        /// </summary>
        float _leaseAt;
        /// <summary>
        /// Deadline of a pending boss-death recheck; 0 means none. Only one sender is remembered,
        /// so a newer report replaces an older one.
        /// </summary>
        float _bossDownCheckUntil;
        long _bossDownSender;
        /// <summary>
        /// Next Time.time at which a non-owner may run TryClaim.
        /// </summary>
        float _claimAt;
        /// <summary>
        /// Read from the ZDO in Load; when false, InBase969 never blocks a spawn spot.
        /// </summary>
        bool _well969;
        /// <summary>
        /// Throttles the "no water in the mist" log to once per 30 s.
        /// </summary>
        float _seaWaitLog;
        float _noPlayerSince = -1f;

        internal Vector3 Center { get; private set; }
        internal long StartMs => _start;
        internal Vector3 Origin => _o;
        internal Vector3 Target => _t;
        /// <summary>
        /// Boss kind stored on the anchor's ZDO; 0 when the view is missing or invalid, or no boss
        /// is assigned.
        /// </summary>
        internal int BossKind
        {
            get
            {
                if (_nv == null || !_nv.IsValid()) return 0;
                return _nv.GetZDO().GetInt("mr_gon_boss", 0);
            }
        }
        /// <summary>
        /// True if any registered walker belongs to this event by start time, carries a boss kind
        /// and is still living.
        /// </summary>
        internal bool BossAlive
        {
            get
            {
                foreach (var w in UpiornyGonWalker.All)
                    if (w != null && w.ZoneStart == _start
                        && w.BossKind > 0 && w.Living) return true;
                return false;
            }
        }
        /// <summary>580: EARLY FINISH. When the gon boss dies, the mist
        /// stays for 45 more seconds and then heads back to sea.</summary>
        void EndCheck(float t)
        {
            // Called once per second by the owner from Update, after WashUp and WatchBoss, so a
            // boss first seen on this tick already counts.
            try
            {
                var z = _nv.GetZDO();
                double now = UpiornyGon.NowSec();
                BossDownRecheck();
                // While walkers are enabled, the anchor's end time is renewed every 10 s to 1200 s
                // ahead (stored in milliseconds); renewal stops once a retreat is set.
                if (UpiornyGon.WalkersOn && UnityEngine.Time.time >= _leaseAt && _retreat <= 0f)
                {
                    _leaseAt = UnityEngine.Time.time + 10f;
                    z.Set("mr_odyn_end", (long)((now + 1200.0) * 1000.0));
                }
                // Early finish only applies during Approach or Linger and only if no retreat is
                // set yet.
                if (_retreat > 0f || (Phase != UpiornyGonRules.Phase.Approach
                    && Phase != UpiornyGonRules.Phase.Linger))
                { _noPlayerSince = -1f; return; }
                bool manual = z.GetBool("mr_gon_bdown", false);
                // mr_gon_bs says the boss was spawned. A stale flag without a boss id is cleared;
                // a boss whose ZDO no longer exists here counts as dead only if this instance saw
                // that ZDO earlier, so a ZDO that simply has not arrived yet does not end the
                // event.
                if (!manual && z.GetBool("mr_gon_bs", false))
                {
                    var bid = z.GetZDOID("mr_gon_bid");
                    if (bid == ZDOID.None) z.Set("mr_gon_bs", false);
                    else if (!UnityEngine.Object.ReferenceEquals(ZDOMan.instance, null)
                        && UnityEngine.Object.ReferenceEquals(ZDOMan.instance.GetZDO(bid), null)
                        && BossKnownGone(bid)) manual = true;
                }
                // EndNow580 decides from walker mode and the boss-down result; any result other
                // than None starts the retreat at the second RetreatAfterBoss580 returns for t.
                if (UpiornyGonRules.EndNow580(UpiornyGon.WalkersOn, manual)
                    == UpiornyGonRules.EndKind.None) return;
                float retreat = UpiornyGonRules.RetreatAfterBoss580(t);
                z.Set("mr_gon_retreat", retreat);
                _retreat = retreat;
                UpiornyGon.Early++;
                try { MagiaRunicznaPlugin.Log?.LogInfo(
                    "0.40.580: Upiorny Gon – boss pokonany w " + t.ToString("0")
                    + " s zdarzenia, mgła stoi jeszcze " + 45f.ToString("0")
                    + " s i wraca w morze (" + 45f.ToString("0") + " s)"); } catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.EndCheck#log", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.EndCheck", ex); }
        }

        /// <summary>
        /// True only when WatchBoss or SpawnOne recorded this exact id as having existed here.
        /// </summary>
        bool BossKnownGone(ZDOID bid) => _bossSeen == bid;
        ZDOID _bossSeen = ZDOID.None;

        void WatchBoss()
        {
            try
            {
                // Remembers the boss id once its ZDO is present locally; BossKnownGone later needs
                // this to treat a vanished ZDO as a dead boss.
                var bid = _nv.GetZDO().GetZDOID("mr_gon_bid");
                if (bid != ZDOID.None && !UnityEngine.Object.ReferenceEquals(ZDOMan.instance, null)
                    && !UnityEngine.Object.ReferenceEquals(ZDOMan.instance.GetZDO(bid), null))
                    _bossSeen = bid;
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.WatchBoss", ex); }
        }

        void WashUp()
        {
            try
            {
                // Loot is thrown ashore once per event, in Linger or Retreat, and the flag is
                // written before any item spawns so a later tick or a new owner never repeats it.
                if (Phase != UpiornyGonRules.Phase.Linger && Phase != UpiornyGonRules.Phase.Retreat) return;
                var z = _nv.GetZDO();
                if (z.GetBool("mr_gon_loot", false)) return;
                if (ObjectDB.instance == null) return;
                if (UnityEngine.Object.ReferenceEquals(WorldGenerator.instance, null)) return;
                z.Set("mr_gon_loot", true);
                var wg = WorldGenerator.instance;
                float water = ZoneSystem.instance == null
                    ? 30f : ZoneSystem.instance.m_waterLevel;
                // Seeded from the event seed, so every owner that runs this draws the same count,
                // items and spots for the same world.
                var r = new System.Random(z.GetInt("mr_gon_seed", 1) * 17 + 5);
                int cnt = UpiornyGonRules.LootCount(r.NextDouble());
                int dropped = 0;
                for (int k = 0; k < cnt; k++)
                {
                    string item = UpiornyGonRules.LootPick(r.NextDouble());
                    // The two spot rolls are drawn even when no spot is found, so skipped items
                    // still advance the random sequence; the yaw roll is drawn only for items
                    // actually placed.
                    if (!UpiornyGonRules.LootSpot(_o.x, _o.z, _t.x, _t.z, water,
                        (gx, gz) => wg.GetHeight(gx, gz), r.NextDouble(), r.NextDouble(),
                        out float px, out float pz)) continue;
                    var prefab = ObjectDB.instance.GetItemPrefab(item);
                    if (prefab == null) continue;
                    var pos = new Vector3(px, 0f, pz);
                    float gh = ZoneSystem.instance == null
                        ? water : ZoneSystem.instance.GetGroundHeight(pos);
                    // Items sit 0.4 m above ground or water, whichever is higher, so nothing
                    // spawns under the sea surface.
                    pos.y = Mathf.Max(gh, water) + 0.4f;
                    UnityEngine.Object.Instantiate(prefab, pos,
                        Quaternion.Euler(0f, (float)r.NextDouble() * 360f, 0f));
                    dropped++;
                }
                UpiornyGon.LootDrops += dropped;
                try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.556: Upiorny Gon – na brzeg wyrzuciło "
                    + dropped + " rzeczy (wnętrzności, worki krwi, kości)"); } catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.WashUp#log", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.WashUp", ex); }
        }

        /// <summary>
        /// Spawns one networked creature facing look and tags its ZDO with this event's start time,
        /// end time, tier, anchor id and boss kind. Returns false only when the prefab is unknown;
        /// a prefab without ZNetView or Character still returns true.
        /// </summary>
        bool SpawnOne(string name, Vector3 pos, Vector3 look, int level, long end,
            int boss, ZDO zoneZdo = null)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) return false;
            // A near-zero look vector is replaced by forward, since LookRotation cannot build a
            // rotation from a zero vector.
            if (look.sqrMagnitude < 0.01f) look = Vector3.forward;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(look));
            var nv = go.GetComponent<ZNetView>();
            var z = nv != null ? nv.GetZDO() : null;
            if (!UnityEngine.Object.ReferenceEquals(z, null))
            {
                z.Set("mr_gon_w", _start);
                z.Set("mr_odyn_end", end);
                if (boss > 0) z.Set("mr_gon_boss", boss);
                if (_nv != null && _nv.IsValid())
                    z.Set("mr_gon_tier", UpiornyGon.TierOf(_nv.GetZDO()));
                if (_nv != null && _nv.IsValid())
                    z.Set("mr_gon_zid", _nv.GetZDO().m_uid);
                /// 580: the zone remembers its boss, so it can tell whether the boss is gone.
                if (boss > 0 && !UnityEngine.Object.ReferenceEquals(zoneZdo, null))
                {
                    zoneZdo.Set("mr_gon_bid", z.m_uid);
                    _bossSeen = z.m_uid;
                }
            }
            var ch = go.GetComponent<Character>();
            if (ch != null)
            {
                // Only Character prefabs get the walker hook, the level and a MagiaOdynTimed
                // component, the last added only if missing so it is never doubled.
                UpiornyGonWalker.Attach(ch);
                if (level > 1) ch.SetLevel(level);
                if (go.GetComponent<MagiaOdynTimed>() == null)
                    go.AddComponent<MagiaOdynTimed>();
            }
            return true;
        }

        /// <summary>
        /// Finds a loaded zone by its start time; returns null for non-positive times or no match.
        /// </summary>
        internal static UpiornyGonZone ByStart(long start)
        {
            if (start <= 0) return null;
            foreach (var g in All)
                if (g != null && g._loaded && g._start == start) return g;
            return null;
        }

        internal float Radius { get; private set; }
        internal UpiornyGonRules.Phase Phase { get; private set; }

        /// <summary>
        /// Joins All before anything else, even when the view is invalid; RPC handlers are
        /// registered only on a valid view.
        /// </summary>
        void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
            UpiornyGonTint.Ensure();
            try
            {
                if (_nv != null && _nv.IsValid())
                {
                    _nv.Register("MR_GonOdwolaj", new Action<long>(OnZoneCancel));
                    _nv.Register("MR_GonBossPokonany", new Action<long>(OnBossDown));
                }
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.Awake", ex); }
        }

        /// <summary>
        /// Returns true when the request was handled or sent, not when it was accepted;
        /// OnZoneCancel still checks the sender. Refused before loading and once the mist is
        /// already retreating or over.
        /// </summary>
        internal bool AskCancel()
        {
            if (_nv == null || !_nv.IsValid() || !_loaded
                || Phase == UpiornyGonRules.Phase.Retreat || Phase == UpiornyGonRules.Phase.Over)
                return false;
            // The owner handles the cancel directly with its own session id; anyone else sends the
            // RPC to the owner.
            if (_nv.IsOwner()) OnZoneCancel(ZDOMan.GetSessionID());
            else _nv.InvokeRPC("MR_GonOdwolaj");
            return true;
        }

        /// <summary>
        /// Accepted only by the loaded owner, and only when the request comes from itself while it
        /// is the server, or from the server peer.
        /// </summary>
        void OnZoneCancel(long sender)
        {
            try
            {
                if (_nv == null || !_nv.IsValid()
                    || !_nv.IsOwner() || !_loaded
                    || ZNet.instance == null) return;
                var peer = ZNet.instance.GetServerPeer();
                bool fromMe = sender == ZDOMan.GetSessionID();
                if (fromMe ? !ZNet.instance.IsServer()
                    : (UnityEngine.Object.ReferenceEquals(peer, null) || sender != peer.m_uid)) return;
                float t = (float)(UpiornyGon.NowSec() - _start / 1000.0);
                // An earlier or equal retreat already set wins; a later one is pulled back to now.
                if (_retreat > 0f && _retreat <= t) return;
                // Floored at 0.01 because a retreat of 0 means none; a cancel at t = 0 would
                // otherwise be lost. At t = 100 the retreat is 100 and the next Update reports the
                // retreat phase.
                _retreat = Mathf.Max(0.01f, t);
                _nv.GetZDO().Set("mr_gon_retreat", _retreat);
                try { MagiaRunicznaPlugin.Log?.LogInfo(
                    "0.40.564: Upiorny Gon – Odwołaj przyjęte u właściciela kotwicy, mgła"
                    + " wraca w morze (" + t.ToString("0") + " s)"); }
                catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.OnZoneCancel#log", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.OnZoneCancel", ex); }
        }

        /// <summary>
        /// Owner-side handler for a boss-death report; a report that fails BossDownOk is not
        /// dropped but kept for BossDownRecheck for 15 s.
        /// </summary>
        void OnBossDown(long sender)
        {
            try
            {
                if (_nv == null || !_nv.IsValid()
                    || !_nv.IsOwner()) return;
                if (!BossDownOk(sender))
                {
                    /// Boss ZDO not confirmed yet; recheck for 15 s, then reject.
                    _bossDownCheckUntil = UnityEngine.Time.time + 15f;
                    _bossDownSender = sender;
                    // Counted on the first refusal, even if the recheck accepts it later.
                    UpiornyGon.BossDownRejected++;
                    return;
                }
                _nv.GetZDO().Set("mr_gon_bdown", true);
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.OnBossDown", ex); }
        }

        /// <summary>
        /// Checks the sender the same way OnZoneCancel does, then lets
        /// UpiornyGonRules.BossDownValid judge it with the boss ZDO's presence, its health (1 if
        /// the key is absent, 0 if no ZDO), its owner and the sender. With no boss id recorded the
        /// report always fails.
        /// </summary>
        bool BossDownOk(long sender)
        {
            var zid = _nv.GetZDO().GetZDOID("mr_gon_bid");
            var bz = zid != ZDOID.None && !UnityEngine.Object.ReferenceEquals(ZDOMan.instance, null)
                ? ZDOMan.instance.GetZDO(zid) : null;
            var peer = ZNet.instance != null
                ? ZNet.instance.GetServerPeer() : null;
            bool trusted = sender == ZDOMan.GetSessionID()
                ? ZNet.instance != null && ZNet.instance.IsServer()
                : !UnityEngine.Object.ReferenceEquals(peer, null) && sender == peer.m_uid;
            if (zid == ZDOID.None) return false;
            return UpiornyGonRules.BossDownValid(
                !UnityEngine.Object.ReferenceEquals(bz, null),
                !UnityEngine.Object.ReferenceEquals(bz, null) ? bz.GetFloat("health", 1f) : 0f,
                !UnityEngine.Object.ReferenceEquals(bz, null) ? bz.GetOwner() : 0L,
                sender,
                trusted);
        }

        /// <summary>
        /// Runs once per second from EndCheck: within the window a report that now passes sets
        /// mr_gon_bdown; after the window it is dropped with a warning.
        /// </summary>
        void BossDownRecheck()
        {
            if (_bossDownCheckUntil <= 0f) return;
            if (UnityEngine.Time.time > _bossDownCheckUntil)
            {
                _bossDownCheckUntil = 0f;
                try { MagiaRunicznaPlugin.Log?.LogWarning(
                    "0.40.565: Upiorny Gon – zgłoszenie śmierci bossa od " + _bossDownSender
                    + " odrzucone (boss żyje)"); } catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.BossDownRecheck#log", ex); }
                return;
            }
            if (BossDownOk(_bossDownSender))
            {
                _bossDownCheckUntil = 0f;
                _nv.GetZDO().Set("mr_gon_bdown", true);
            }
        }

        void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// Closest zone by squared XZ-and-height distance to Center; null when All is empty.
        /// </summary>
        internal static UpiornyGonZone Nearest(Vector3 p)
        {
            UpiornyGonZone best = null;
            float bd = float.MaxValue;
            foreach (var g in All)
            {
                if (g == null) continue;
                float d = (g.Center - p).sqrMagnitude;
                if (d < bd) { bd = d; best = g; }
            }
            return best;
        }

        internal string PhaseName() => UpiornyGonRules.PhaseText(Phase);

        /// <summary>
        /// Copies the event state from the anchor ZDO; fails while the ZDO or a positive start time
        /// is missing, which keeps Update retrying.
        /// </summary>
        bool Load()
        {
            var z = _nv != null && _nv.IsValid()
                ? _nv.GetZDO() : null;
            if (z == null) return false;
            _start = z.GetLong("mr_gon_start", 0L);
            if (_start <= 0) return false;
            // Origin and target fall back to the anchor's own position when absent.
            _o = z.GetVec3("mr_gon_o", transform.position);
            _t = z.GetVec3("mr_gon_t", transform.position);
            _ap = z.GetFloat("mr_gon_ap", 20f);
            _total = z.GetFloat("mr_gon_total", 240f);
            _retreat = z.GetFloat("mr_gon_retreat", 0f);
            _well969 = z.GetBool("mr969_gon_studnia", false);
            return true;
        }

        void Update()
        {
            try
            {
                // Build runs once, right after the first successful Load; later frames only reread
                // the retreat so non-owners follow the owner's cancel or early finish.
                if (!_loaded) { _loaded = Load(); if (!_loaded) return; Build(); }
                else if (_nv != null && _nv.IsValid())
                    _retreat = _nv.GetZDO().GetFloat("mr_gon_retreat", 0f);
                double now = UpiornyGon.NowSec();
                // Elapsed seconds; negative before the start. Phase and radius get the raw value,
                // the centre path gets it clamped at 0.
                float t = (float)(now - _start / 1000.0);
                Phase = UpiornyGonRules.PhaseAt(t, _ap, _total, _retreat);
                UpiornyGonRules.Center(_o.x, _o.z, _t.x, _t.z, Mathf.Max(0f, t),
                    _ap, _total, _retreat, out float cx, out float cz);
                float water = ZoneSystem.instance == null
                    ? 30f : ZoneSystem.instance.m_waterLevel;
                // The cloud rides at water level (30 when no ZoneSystem) and the whole object
                // moves with it.
                Center = new Vector3(cx, water, cz);
                Radius = UpiornyGonRules.CloudAt(t, _ap, _total, _retreat);
                transform.position = Center;
                float orbR = UpiornyGonRules.OrbRadius(t);
                if (_orb != null)
                {
                    _orb.SetActive(orbR > 0.05f);
                    _orb.transform.localScale = Vector3.one * (orbR * 2f);
                    // Lifting the sphere by its radius keeps its bottom at 2.5 m whatever its
                    // size.
                    _orb.transform.localPosition = new Vector3(0f, 2.5f + orbR, 0f);
                }
                if (_orbLight != null)
                {
                    // Example: orbR = 4 gives intensity 2 + 4 = 6 and range 10 + 32 = 42; orbR = 0
                    // switches the light off.
                    _orbLight.intensity = orbR > 0f ? 2f + 4f * (orbR / 4f) : 0f;
                    _orbLight.range = 10f + orbR * 8f;
                }
                if (_cloudLight != null)
                {
                    // Cloud light, emission and particle sizes follow the current radius; below 1
                    // m the cloud stops emitting and goes dark.
                    _cloudLight.intensity = Radius > 1f ? 2.5f : 0f;
                    _cloudLight.range = Mathf.Max(1f, Radius * 1.6f);
                }
                if (_ps != null)
                {
                    var sh = _ps.shape;
                    sh.radius = Mathf.Max(0.5f, Radius * 0.9f);
                    var main = _ps.main;
                    main.startSize = new ParticleSystem.MinMaxCurve(
                        Mathf.Max(1f, Radius * 0.35f), Mathf.Max(1.5f, Radius * 0.6f));
                    var em = _ps.emission;
                    em.rateOverTime = Radius > 1f ? 40f : 0f;
                }
                /// 580: OWNERSHIP FAILOVER. A client that is not the owner checks at most
                /// once per second whether it should take over the anchor.
                if (_nv != null && _nv.IsValid() && !_nv.IsOwner()
                    && UnityEngine.Time.time >= _claimAt)
                {
                    _claimAt = UnityEngine.Time.time + 1f;
                    TryClaim();
                }
                if (_nv != null && _nv.IsValid() && _nv.IsOwner())
                {
                    // Only the owner destroys the anchor, through ZNetScene so the removal is
                    // networked.
                    if (Phase == UpiornyGonRules.Phase.Over)
                    { ZNetScene.instance.Destroy(gameObject); return; }
                    bool here = PlayerHere();
                    if (UnityEngine.Time.time >= _zdoAt)
                    {
                        _zdoAt = UnityEngine.Time.time + 2f;
                        // The ZDO position is pinned to the target, not to the moving centre.
                        _nv.GetZDO().SetPosition(_t);
                        /// Heartbeat of an owner who has a player near the target. No player,
                        /// no heartbeat – and the takeover above kicks in.
                        if (here) _nv.GetZDO().Set("mr_gon_hb", (long)(UpiornyGon.NowSec() * 1000.0));
                    }
                    // Spawning needs a local player near the target; loot, boss tracking and the
                    // end check run every second regardless.
                    if (UnityEngine.Time.time >= _spawnAt)
                    {
                        _spawnAt = UnityEngine.Time.time + 1f;
                        if (here) TrySpawn(t);
                        WashUp();
                        WatchBoss();
                        EndCheck(t);
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.Update", ex); }
        }

        /// <summary>
        /// Rejects spawn spots blocked by MagiaStudnia969Bazy, but only for events with the well
        /// flag.
        /// </summary>
        bool InBase969(float x, float z, float water)
        {
            return _well969 && MagiaStudnia969Bazy.LocalBlocked(new Vector3(x, water, z));
        }

        /// <summary>
        /// Local player within 250 m of the target on the XZ plane.
        /// </summary>
        bool PlayerHere()
        {
            var lp = Player.m_localPlayer;
            return lp != null
                && Utils.DistanceXZ(lp.transform.position, _t) <= 250f;
        }

        /// <summary>
        /// Run by non-owners at most once per second; UpiornyGonRules.ClaimNow decides from the
        /// heartbeat, start, now, lease end and phase whether the owner has gone silent.
        /// </summary>
        void TryClaim()
        {
            try
            {
                var lp = Player.m_localPlayer;
                if (lp == null
                    || ZNet.instance == null) return;
                var z = _nv.GetZDO();
                long now = (long)(UpiornyGon.NowSec() * 1000.0);
                // Despite the name, this is the local player's distance to the target, the same
                // test as PlayerHere.
                bool ownerHere = Utils.DistanceXZ(lp.transform.position, _t) <= 250f;
                if (!UpiornyGonRules.ClaimNow(false, ownerHere, z.GetLong("mr_gon_hb", 0L),
                    _start, now, z.GetLong("mr_odyn_end", 0L), Phase)) return;
                long old = z.GetOwner();
                _nv.ClaimOwnership();
                // A fresh heartbeat is written right after claiming so other clients see a live
                // owner and do not claim as well.
                z.Set("mr_gon_hb", now);
                UpiornyGon.Claims++;
                try { MagiaRunicznaPlugin.Log?.LogInfo(
                    "0.40.564: Upiorny Gon – przejmuję kotwicę (dotychczasowy właściciel "
                    + old + " bez pulsu, faza: " + PhaseName() + ")"); }
                catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.TryClaim#log", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.TryClaim", ex); }
        }

        /// <summary>
        /// Runs once per second for the owner with a player nearby. Living creatures are capped at
        /// 8 and at most 2 are placed per call; a wave larger than that is finished over later
        /// calls through _owed.
        /// </summary>
        void TrySpawn(float t)
        {
            try
            {
                if (!UpiornyGon.WalkersOn || ZNetScene.instance == null
                    || !UpiornyGonWalker.Patched) return;
                var z = _nv.GetZDO();
                int waves = z.GetInt("mr_gon_waves", 0);
                int living = UpiornyGonWalker.Alive(_start);
                int tier = UpiornyGon.TierOf(z);
                if (!s_capLogged)
                {
                    s_capLogged = true;
                    try { MagiaRunicznaPlugin.Log?.LogInfo(
                        "Gon 4130: szansa " + UpiornyGon.Chance.ToString("0") + " procent, zywe najwyzej "
                        + 8 + ", na sekunde najwyzej " + 2); }
                    catch (Exception ex) { MagiaLog.Site("Gon4130", ex); }
                }
                if (living >= 8) return;
                bool owed = _owed > 0;
                // A fresh wave needs both room for the tier and the wave-timing rule; a remainder
                // owed from the last wave skips both.
                if (!owed && !UpiornyGon594Rules.WaveRoom(tier, living, waves)) return;
                if (!owed && !UpiornyGon594Rules.WaveNow(PlayerHere(), t, _ap, _total, _retreat,
                    waves, living, Utils.DistanceXZ(Center, _t),
                    Phase,
                    z.GetFloat("mr_gon_lw", -1f), tier)) return;
                float water2 = ZoneSystem.instance == null
                    ? 30f : ZoneSystem.instance.m_waterLevel;
                Func<float, float, float> ht = SeaHeight;
                // Probe for any water inside the mist; without it nothing spawns and any owed
                // remainder waits for a later call.
                if (!UpiornyGonRules.SeaSpot(Center.x, Center.z, _t.x, _t.z, Radius, 0, 1, water2,
                    ht, out float sfx, out float sfz))
                {
                    if (UnityEngine.Time.time >= _seaWaitLog)
                    {
                        _seaWaitLog = UnityEngine.Time.time + 30f;
                        try { MagiaRunicznaPlugin.Log?.LogInfo(
                            "0.40.564: Upiorny Gon – fala " + (waves + 1) + " czeka: w mgle ("
                            + Center.ToString("F0") + ", promień " + Radius.ToString("0")
                            + " m) brak wody"); }
                        catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.TrySpawn#wait", ex); }
                    }
                    return;
                }
                // Only a fresh wave bumps the counter and records its time, plus the first-wave
                // time when it is the first.
                if (!owed)
                {
                    z.Set("mr_gon_waves", waves + 1);
                    z.Set("mr_gon_lw", t);
                    if (waves == 0) z.Set("mr_gon_fw", t);
                }
                // Seeded with the wave count read before the bump, so a fresh wave and its owed
                // remainder draw from different sequences.
                var r = new System.Random(z.GetInt("mr_gon_seed", 1) * 31 + waves);
                int size = UpiornyGon594Rules.WaveSize(tier, r.NextDouble(), living, waves);
                if (owed) size = _owed; else _owed = size;
                // Example: size 5 with 3 living gives cap min(5, 2, 5) = 2; placing two sets _owed
                // to 3, next call places 2 more and owes 1.
                int cap = Math.Min(size, 2);
                cap = Math.Min(cap, Math.Max(0, 8 - living));
                bool owsRest = false;
                // Spawns expire 1200 s ahead while walkers are enabled; otherwise at retreat start
                // plus 75 s.
                long dayEnd = (long)((UpiornyGon.NowSec()
                    + (UpiornyGon.WalkersOn ? 1200f
                        : UpiornyGonRules.RetreatStart(_ap, _total) - t
                          + 45f + 30f)) * 1000.0);
                int placed = 0;
                int tried = 0;
                {
                    for (int i = 0; i < size; i++)
                    {
                        // Indices whose spot is missing or blocked do not count, so the loop can
                        // end before cap; then nothing is owed and the rest of the wave is not
                        // placed.
                        if (placed >= cap) { _owed = size - i; owsRest = true; break; }  /// reszta na następną falę
                        string item = UpiornyGonRules.PickCreatureFor(tier, r.NextDouble());
                        int lv = UpiornyGonRules.LevelFor(tier, r.NextDouble());
                        if (!UpiornyGonRules.SeaSpot(Center.x, Center.z, _t.x, _t.z, Radius, i, size, water2,
                            ht, out float sx, out float sz)) continue;
                        if (InBase969(sx, sz, water2)) continue;
                        tried++;
                        if (SpawnOne(item, new Vector3(sx, water2 + 0.3f, sz),
                            new Vector3(_t.x - sx, 0f, _t.z - sz), lv, dayEnd, 0))
                        {
                            placed++;
                        }
                    }
                }
                if (!owsRest) _owed = 0;
                int boss = z.GetInt("mr_gon_boss", 0);
                // BossDue gets the pre-bump wave count, the spawned flag and seconds since the
                // first wave; a missing first-wave time counts as 0.
                if (boss > 0 && UpiornyGon594Rules.BossDue(waves,
                    z.GetBool("mr_gon_bs", false), t - z.GetFloat("mr_gon_fw", t)))
                {
                    // A spot in the inner 60 % of the mist is preferred, the full radius is the
                    // fallback.
                    if ((UpiornyGonRules.SeaSpot(Center.x, Center.z, _t.x, _t.z,
                            Radius * 0.6f, 0, 1,
                            water2, ht, out float ax, out float az)
                        || UpiornyGonRules.SeaSpot(Center.x, Center.z, _t.x, _t.z, Radius, 0, 1,
                            water2, ht, out ax, out az))
                        && !InBase969(ax, az, water2))
                    {
                        // Marked spawned before SpawnOne, so a boss whose prefab is missing is not
                        // retried on later calls.
                        z.Set("mr_gon_bs", true);
                        if (SpawnOne(UpiornyGonRules.BossPrefab(boss),
                            new Vector3(ax, water2 + 0.3f, az),
                            new Vector3(_t.x - ax, 0f, _t.z - az),
                            UpiornyGonRules.BossLevelFor(tier), dayEnd, boss, z))
                        {
                            UpiornyGon.Bosses++;
                            try { MagiaRunicznaPlugin.Log?.LogInfo(
                                "0.40.556: Upiorny Gon – z mgły wychodzi " + UpiornyGonRules.BossName(boss)); }
                            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.TrySpawn#boss", ex); }
                        }
                    }
                }
                UpiornyGon.Walkers += placed;
                try { MagiaRunicznaPlugin.Log?.LogInfo(
                    "0.40.561: Upiorny Gon – fala " + (waves + 1) + ": " + placed
                    + " upiorów (poziom świata " + tier + ", żywych przed falą " + living
                    + "; 0.40.564: wszystkie w mgle na morzu, " + tried + "/" + size + ")"); }
                catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.TrySpawn#log", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.TrySpawn", ex); }
        }

        /// <summary>
        /// Height used to decide whether a point is sea: loaded ground first, then the world
        /// generator, else 10000, far above the water level.
        /// </summary>
        static float SeaHeight(float x, float z)
        {
            try
            {
                var p = new Vector3(x, 0f, z);
                if (ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGroundHeight(p, out float gh)) return gh;
                return !UnityEngine.Object.ReferenceEquals(WorldGenerator.instance, null)
                    ? WorldGenerator.instance.GetHeight(x, z) : 10000f;
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.SeaHeight", ex); return 10000f; }
        }

        /// <summary>
        /// Creates the visuals once; every size, light and emission value is set later by Update.
        /// </summary>
        void Build()
        {
            try
            {
                _orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _orb.name = "MR_GonKula";
                var col = _orb.GetComponent<Collider>();
                // The collider is removed so the floating orb blocks nothing.
                if (col != null) UnityEngine.Object.Destroy(col);
                _orb.transform.SetParent(transform, false);
                var ren = _orb.GetComponent<Renderer>();
                var sh = Shader.Find("Sprites/Default")
                    ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (ren != null && sh != null)
                {
                    ren.sharedMaterial = new Material(sh) { color = new Color(0.55f, 1f, 0.6f, 0.85f) };
                    _orb.AddComponent<MagiaOwnedMaterial>().Mat = ren.sharedMaterial;
                    ren.shadowCastingMode = ShadowCastingMode.Off;
                    ren.receiveShadows = false;
                }
                // The orb light hangs on the zone root, not the orb, so scaling the orb does not
                // move it.
                _orbLight = CirclePrefab.Glow(_orb.transform.parent.gameObject, Green,
                    3f, 14f, 0f);
                _orbLight.transform.localPosition = new Vector3(0f, 4f, 0f);
                var cloudGo = new GameObject("MR_GonMgla");
                cloudGo.transform.SetParent(transform, false);
                cloudGo.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                _cloudLight = CirclePrefab.Glow(cloudGo, Green, 0f, 1f, 0f);
                _cloudLight.transform.localPosition = new Vector3(0f, 6f, 0f);
                _ps = cloudGo.AddComponent<ParticleSystem>();
                // The new system is stopped and cleared first; Unity refuses changes such as
                // duration while a system is playing.
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = _ps.main;
                main.loop = true;
                main.duration = 5f;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.45f, 0.95f, 0.5f, 0.45f), new Color(0.25f, 0.7f, 0.35f, 0.55f));
                main.maxParticles = 320;
                // World space leaves puffs where they were emitted as the cloud drifts, giving a
                // trailing mist.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var sh2 = _ps.shape;
                sh2.shapeType = ParticleSystemShapeType.Hemisphere;
                // Turns the hemisphere to open upward.
                sh2.rotation = new Vector3(-90f, 0f, 0f);
                sh2.radius = 1f;
                var col2 = _ps.colorOverLifetime;
                col2.enabled = true;
                var g = new Gradient();
                // Puffs fade in over the first 20 % of their life and fade out after 75 %.
                g.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.75f),
                        new GradientAlphaKey(0f, 1f) });
                col2.color = g;
                var rend = cloudGo.GetComponent<ParticleSystemRenderer>();
                rend.sharedMaterial = UpiornyGonTint.SoftMat();
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = false;
                _ps.Play();
            }
            catch (Exception ex) { MagiaLog.Site("UpiornyGonZone.Build", ex); }
        }
    }
}
