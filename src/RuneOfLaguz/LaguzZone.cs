using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;
namespace RuneOfLaguz
{
    /// A Laguz rune circle holding a pool of Eitr. The pool drains with upkeep and weather while a
    /// player is inside; inside its range the circle dries the local player and pushes boats.
    /// This one VANISHES when drained.
    public partial class LaguzZone : MonoBehaviour
    {
        // ---------------- Ship link ----------------
        public const string ZUser = "laguz_ship_user";
        /// <summary>
        /// The pair ZUser and ZId rebuilds the ship's ZDOID; both zero means the circle is not
        /// pinned to a ship.
        /// </summary>
        public const string ZId = "laguz_ship_id";
        /// <summary>
        /// A boat-local offset, turned back into world space each frame so the circle moves with
        /// the deck.
        /// </summary>
        public const string ZOff = "laguz_ship_off";

        private ZNetView _nv;
        private LineRenderer _spiral;   // the rising spiral drawn in-world while the circle is live
        private LineRenderer _ring;     // the circular range boundary
        private Transform _glyph;       // the Laguz rune mark hanging over the circle's centre
        private TextMesh _eitrLabel;    // the caption above the glyph, faces the camera
        private GameObject _dome;       // a translucent haze over the circle
        private Material _domeMat;
        /// <summary>
        /// Non-owners overwrite this from the ZDO each frame. A local pour only shows until the
        /// owner's write comes back.
        /// </summary>
        private float _poured;          // current held pool (replicated)
        /// <summary>
        /// Set once the pool has been restored, so later calls to RestorePool never clobber a live
        /// value with the ZDO copy.
        /// </summary>
        private bool _poolInit;
        private AudioSource _tone;      // ambient tone bed
        private float _weatherAcc;      // accumulates Update dt so the weather drain ticks at 1 s intervals
        internal float TideScanAt;
        private bool _highlighted;
        private float _presence;
        private Material _glyphMat;
        private static Texture2D s_glyphTex;
        private static Mesh s_dome;     // one shared low-dome mesh, scaled per instance
        private float _radius = 10f;    // the circle's active range
        private int _level = 1;         // 1..4
        private readonly CirclePresence _pres = new CirclePresence(false);
        private float _bornAt = -1f;
        /// <summary>
        /// The last value and time actually written to the ZDO. Starting at -1 and -99 makes the
        /// first SetPoured write count as due.
        /// </summary>
        private float _zWritten = -1f;
        private float _zWrittenAt = -99f;

        internal const float GlyphLiftY = 1.15f;
        internal const float HighlightMaxDist = 18f;

        internal static readonly List<LaguzZone> All = new List<LaguzZone>();

        // The pool lives on the replicated ZDO so it rides the network and survives a game save.
        // Ship link is a user+id pair.
        public const string ZPoured = "laguz_sat";
        public const string ZRadius = "laguz_rad";
        public const string ZLevel = "laguz_lv";
        internal float Poured => _poured;
        /// <summary>
        /// Above 1 Eitr, not above 0: a trickle under one unit counts as unpowered, so there is no
        /// push, no coverage and no visuals.
        /// </summary>
        internal bool Powered => _poured > 1f;
        internal float Radius => _radius;
        internal int Level => _level;
        internal float PoolNow => _poured;

        private void Awake()
        {
            // Attached before the ZNetView lookup. The radius is passed as a lambda, so the effect
            // reads the current range rather than the value at Awake.
            MagiaRuneFx.Attach(this, MagiaRuneId.Laguz, () => Radius, 0);
            _nv = GetComponent<ZNetView>();
            EnsureDeltaRpc();
            // Registered in All before anything can throw, so OnDestroy's Remove always has an
            // entry to remove.
            All.Add(this);
            // Restore the pool from the ZDO at Awake.
            try { if (_nv != null && _nv.IsValid()) { RestorePool(_nv.GetZDO()); } }
            catch (Exception e) { MagiaLog.Site("RuneOfLaguz/LaguzZone.Awake#A01", e); }
        }

        // Restore `_poured` from the committed ZDO at most once.
        private void RestorePool(ZDO zdo)
        {
            // The ZDO may not be valid yet at Awake, so Update calls this again. The guard keeps
            // the restore to at most one time.
            if (_poolInit || zdo == null) return;
            // -1 is a sentinel for "never written". Any stored value of 0 or more counts as a real
            // saved pool.
            float zp = zdo.GetFloat(ZPoured, -1f);
            _poured = MagiaPoolRestoreRules.Restore(ref _poolInit, _poured, zp >= 0f, zp);
        }

        private void OnDestroy()
        {
            // Released before leaving All, so LaguzTide never keeps a source that no longer
            // exists.
            LaguzTide.ReleaseSource(this);
            All.Remove(this);
            // The haze material is the only per-instance material destroyed here. The shared dome
            // mesh and glyph texture are static and must outlive each circle.
            if (_domeMat != null) Destroy(_domeMat);
        }

        // ---------------- The circle's life ----------------
        private void Update()
        {
            if (_nv == null || !_nv.IsValid()) return;
            var zdo = _nv.GetZDO();
            if (zdo == null) return;

            // Every peer follows the replicated level/pool so all clients see the same circle.
            _level = Mathf.Clamp(zdo.GetInt(ZLevel, 1), 1, 4);
            // Falls back to the level's hand radius when no radius was written. The floor is 3 m,
            // whatever is stored.
            _radius = Mathf.Max(3f, zdo.GetFloat(ZRadius, RuneOfLaguzPlugin.HandRadiusFor(_level)));
            RestorePool(zdo);

            try { _tone = MagiaSoftTone.EnsureBed(MagiaSoftTone.Voice.Laguz, gameObject, _tone, _radius, RuneOfLaguzPlugin.SoundGain()); } catch (Exception e) { MagiaLog.Site("RuneOfLaguz/LaguzZone.Update#1", e); }

            if (_nv.IsOwner())
            {
                // The owner runs the lifetime clock, the 1 s drain and the in-circle rescue.
                CircleLifetime.EnsureBorn(zdo, true);
                // Dispel is a no-op for non-owners, so only the owner ends the circle. The return
                // skips ticking a destroyed object.
                if (CircleLifetime.LifetimeExceeded(zdo)) { Dispel(); return; }
                // Each frame's dt is capped at 0.25 s, so a long hitch adds at most 0.25 s of
                // drain instead of a sudden large loss.
                _weatherAcc += Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
                if (_weatherAcc >= 1f) {
                    float accMs = _weatherAcc;
                    _weatherAcc = 0f;
                    // Weather costs only while a player stands inside. The mill cost below applies
                    // either way.
                    float weatherPerSec = (MagiaActing.PlayerInside(transform.position, _radius) ? WeatherPerSec() : 0f);
                    // The drain scales by the real accumulated time, e.g. (0.5 + 0.2) Eitr/s × 1.1
                    // s = 0.77 Eitr.
                    float drainEitr = (weatherPerSec + LaguzMill.CostFor(this)) * accMs;
                    SetPoured(Mathf.Max(0f, _poured - drainEitr));
                    MagiaRuneStats.AddSpec(MagiaRuneId.Laguz, accMs);
                }
                float lifeSat = CircleLifetime.Rescue(transform.position, _poured);   // in-circle rescue
                // The rescue can only raise the pool. The 0.001 margin avoids a ZDO write for
                // float noise.
                if (lifeSat > _poured + 0.001f) SetPoured(lifeSat);
                if (CircleLifetime.ShouldVanishEmpty(_poured, zdo)) { Dispel(); return; }
            }
            else
            {
                // Non-owners take the owner's replicated pool, keeping their last value when the
                // key is missing.
                _poured = zdo.GetFloat(ZPoured, _poured);
            }
            LaguzTide.Tick(this);
            DryLocalPlayer();
            PushBoats();

            _highlighted = LookedAt();
            if (_bornAt < 0f) _bornAt = Time.time;
            _presence = _pres.Tick(transform.position, _radius, _glyph != null ? _glyph.position : Vector3.zero,
                GetInstanceID(), 0L, _highlighted || Time.time - _bornAt < 1.8f);
            Draw();
        }

        // LateUpdate is where Unity has blended Animators and ParticleSystems have processed,
        // so following the ship here keeps the field on the vessel's current-frame position.
        private void LateUpdate()
        {
            try
            {
                // The position is set from the ship on every peer, not just the owner, so no
                // client shows the circle lagging behind the deck.
                if (_nv != null && _nv.IsValid() && _nv.GetZDO() != null) FollowShip(_nv.GetZDO());
                // Owner-only anchored motion runs after the final boat transform is known.
                if (_nv != null && _nv.IsOwner()) LaguzTide.LateMove();
            }
            catch (Exception e) { MagiaLog.Site("RuneOfLaguz/LaguzZone.LateUpdate#1", e); }
        }

        // ---------------- Pour ----------------
        private bool _rpcDelta;
        private void EnsureDeltaRpc()
        {
            if (_rpcDelta || _nv == null) return;
            // Only the owner applies a delta, and only a finite one, so a NaN or Infinity can't
            // poison the replicated pool.
            try { _nv.Register<float>(RpcDelta, (sender, d) => { if (_nv != null && _nv.IsOwner() && MagiaTx.Finite(d)) SetPoured(_poured + d); }); _rpcDelta = true; }
            catch (Exception e) { MagiaLog.Site("LaguzZone.EnsureDeltaRpc#1", e); }
        }

        private const string RpcDelta = "MR_ZnakZmianaPuli";

        /// Add Eitr to the circle (a pour, or a fresh carving's opening pool).
        internal void AddPoured(float delta)
        {
            EnsureDeltaRpc();
            if (_nv != null && _nv.IsValid() && !_nv.IsOwner())
            {
                // Show the change locally at once and let the owner apply it.
                _poured = Mathf.Max(0f, _poured + delta);
                // Sent straight to the ZDO's current owner. If ownership moves mid-flight, that
                // delta is applied by whoever receives it as owner.
                try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcDelta, delta); }
                catch (Exception e) { MagiaLog.Site("LaguzZone.AddPoured#1", e); }
                return;
            }
            SetPoured(_poured + delta);
        }

        internal void SetPoured(float value)
        {
            // The pool is never negative. Every path that lowers it goes through this floor.
            _poured = Mathf.Max(0f, value);
            try
            {
                // Writes are rate-gated by DrainWriteDue, so the per-second drain doesn't flood
                // the network with small float changes.
                if (_nv != null && _nv.IsOwner() && MagiaPourNet.DrainWriteDue(_zWritten, _poured, _zWrittenAt, Time.time))
                {
                    _nv.GetZDO().Set(ZPoured, _poured);
                    _zWritten = _poured;
                    _zWrittenAt = Time.time;
                }
            }
            catch (Exception e) { MagiaLog.Site("LaguzZone.SetPoured#1", e); }
        }

        private void Dispel()
        {
            try
            {
                // Only the owner may remove the networked object. On other peers the circle goes
                // when the destroy replicates.
                if (_nv != null && _nv.IsValid() && _nv.IsOwner()) ZNetScene.instance.Destroy(gameObject);
            }
            catch (Exception e) { MagiaLog.Site("LaguzZone.Dispel#1", e); }
        }

        // ---------------- Prefab + spawn ----------------
        public static GameObject CreatePrefab()
        {
            GameObject prefab = CirclePrefab.Empty("RuneOfLaguz_Zone", true, false, true);
            prefab.AddComponent<LaguzZone>();
            MagiaShipPin pin = MagiaShipPin.Attach(prefab);
            pin.KAltUser = ZUser;
            pin.KAltId = ZId;
            pin.KAltOff = ZOff;
            PrefabManager.Instance.AddPrefab(prefab);
            return prefab;
        }

        public static bool Spawn(Vector3 point, int level, float pool, Ship ship, Vector3 shipLocal, float radius)
        {
            if (RuneOfLaguzPlugin.ZonePrefab == null) return false;
            // Counts every circle loaded on this client that carries this player's ID. Circles
            // outside the loaded area are not counted against the cap.
            int mine = 0;
            long owner = 0L;
            // With no local player the owner stays 0, so the circle is stamped with owner 0, which
            // IsMine never matches.
            try { owner = Player.m_localPlayer.GetPlayerID(); }
            catch (Exception e) { MagiaLog.Site("LaguzZone.Spawn#1", e); }
            for (int i = 0; i < All.Count; i++) {
                LaguzZone z = All[i];
                if (z != null && z._nv != null && z._nv.IsValid() && z._nv.GetZDO().GetLong("laguz_owner", 0L) == owner) mine++;
            }
            // The cap defaults to 4 when the config entry is missing.
            int cap = RuneOfLaguzPlugin.MaxZonesV2 != null ? RuneOfLaguzPlugin.MaxZonesV2.Value : 4;
            if (mine >= cap) {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Za dużo znaków Laguz.", 0, null, false);
                return false;
            }
            GameObject go = Instantiate(RuneOfLaguzPlugin.ZonePrefab, point, Quaternion.identity);
            LaguzZone zone = go.GetComponent<LaguzZone>();
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null) {
                ZDO zdo = nv.GetZDO();
                zdo.Set(ZPoured, pool);
                float maxR = RuneOfLaguzPlugin.HandRadiusFor(level);
                float minR = RuneOfLaguzPlugin.RadiusMinWheel != null ? RuneOfLaguzPlugin.RadiusMinWheel.Value : 3f;
                // The requested radius is clamped to the config minimum and the level's hand
                // radius, the same bounds SetRadius uses.
                zdo.Set(ZRadius, Mathf.Clamp(radius, minR, maxR));
                zdo.Set(ZLevel, level);
                zdo.Set("laguz_owner", owner);
                CircleLifetime.EnsureBorn(zdo, true);
                if (ship != null) {
                    ZNetView shipNv = ship.GetComponent<ZNetView>();
                    if (shipNv != null && shipNv.GetZDO() != null) {
                        ZDOID id = shipNv.GetZDO().m_uid;
                        zdo.Set(ZUser, id.UserID);
                        // The ZDOID's ID is widened to long for storage. FollowShip narrows it
                        // back to uint.
                        zdo.Set(ZId, (long)id.ID);
                        zdo.Set(ZOff, shipLocal);
                    }
                }
            }
            // The pool is mirrored into the field directly, so the first frame doesn't show an
            // empty, unpowered circle before the ZDO restore runs.
            if (zone != null) zone._poured = pool;
            return true;
        }

        // ---------------- Ownership + range ----------------
        // Adjusting acts only on the caster's own rune; a stranger's stays readable.
        internal bool IsMine()
        {
            try
            {
                if (_nv == null || !_nv.IsValid() || Player.m_localPlayer == null) return false;
                long o = _nv.GetZDO().GetLong("laguz_owner", 0L);
                // Owner 0 means unowned and never counts as mine, even when GetPlayerID also
                // returns 0.
                return o != 0L && o == Player.m_localPlayer.GetPlayerID();
            }
            catch (Exception e) { MagiaLog.Site("LaguzZone.L68", e); return false; }
        }
        // Local view + replicated write when owned, so every peer agrees on the same tuned range.
        internal void SetRadius(float radius)
        {
            float maxR = RuneOfLaguzPlugin.HandRadiusFor(_level);
            float minR = RuneOfLaguzPlugin.RadiusMinWheel != null ? RuneOfLaguzPlugin.RadiusMinWheel.Value : 3f;
            _radius = Mathf.Clamp(radius, minR, maxR);
            // The caster claims ownership before writing. For a stranger's circle, only the
            // current owner writes, and everyone else just changes the local view.
            try { if (_nv != null && _nv.IsValid() && (IsMine() ? MagiaOwn.Claim(_nv) : _nv.IsOwner())) _nv.GetZDO().Set(ZRadius, _radius); } catch (Exception e) { MagiaLog.Site("LaguzZone.SetRadius#1", e); }
        }

        // ---------------- Push + weather drain ----------------
        internal static bool PushAllowed(Ship.Speed sp) { return sp != Ship.Speed.Stop; }

        private void PushBoats()
        {
            if (!Powered) return; // no pool, no push
            Ship[] ships;
            try { ships = FindObjectsByType<Ship>(FindObjectsSortMode.None); }
            catch (Exception e) { MagiaLog.Site("LaguzZone.PushBoats#find", e); return; }
            float mag = RuneOfLaguzPlugin.BoatPushV2 != null ? RuneOfLaguzPlugin.BoatPushV2.Value : 1.1f;
            for (int k = 0; k < ships.Length; k++) {
                Ship s = ships[k];
                if (s == null || !Contains(s.transform.position)) continue;
                var nv = s.GetComponent<ZNetView>();
                // Only the peer that owns a ship pushes it. Two peers adding force would double
                // the push.
                if (nv != null && nv.IsValid() && !nv.IsOwner()) continue; // only the authority peer
                if (!PushAllowed(s.GetSpeedSetting())) continue;
                var push = s.GetComponent<LaguzPush>();
                // LaguzPush is added on first contact and kept on the ship afterwards. Arm is
                // called again each frame while the ship stays in range.
                if (push == null) push = s.gameObject.AddComponent<LaguzPush>();
                push.Arm(mag);
            }
        }

        // Weather-cost rate in Eitr/s for the current env — summed per condition by the 1 s weather-drain path.
        private float WeatherPerSec()
        {
            float cost = RuneOfLaguzPlugin.CalmCost();

            try
            {
                var env = EnvMan.instance;
                if (env == null) return cost;

                try { if (EnvMan.IsWet()) cost += RuneOfLaguzPlugin.RainCost(); }
                catch (Exception e) { MagiaLog.Site("LaguzZone.WeatherPerSec#1", e); }

                // Wind counts as costly only above 0.55 force.
                try { if (env.GetWindForce().magnitude > 0.55f) cost += RuneOfLaguzPlugin.WindCost(); }
                catch (Exception e) { MagiaLog.Site("LaguzZone.WeatherPerSec#2", e); }

                try
                {
                    var s = env.GetCurrentEnvironment();
                    string en = s != null ? s.m_name : "";
                    if (!string.IsNullOrEmpty(en))
                    {
                        string el = en.ToLowerInvariant();
                        // The environment is matched by substring of its lowercased name, so any
                        // environment whose name contains one of these words pays the storm cost.
                        if (el.Contains("thunder") || el.Contains("storm") || el.Contains("ash") || el.Contains("mist"))
                            cost += RuneOfLaguzPlugin.StormCost();
                    }
                }
                catch (Exception e) { MagiaLog.Site("LaguzZone.WeatherPerSec#3", e); }
            }
            catch (Exception e) { MagiaLog.Site("LaguzZone.WeatherPerSec#4", e); }

            // The sum is clamped at 0, so a negative config cost can't feed Eitr back in through
            // the drain.
            return Mathf.Max(0f, cost);
        }
    }
}
