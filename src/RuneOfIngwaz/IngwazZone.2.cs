/*
 * Runs a networked circular zone that holds a pooled amount in its ZDO, acts as a hidden workbench
 * over its radius, spends the pool on idle upkeep, structure support and repairs, and draws a
 * floating glyph and a ground-hugging edge ring. Awake adds each instance to the static All list
 * and OnDestroy removes it, and every static lookup scans that list. Each frame Update reads
 * level, pool and radius from the ZDO, refreshes the station and visuals, and then, only on the
 * ZDO owner, spends the pool. A client that does not own the zone changes the pool by sending a
 * delta RPC to the owner, which applies it and writes the result back to the ZDO.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RuneOfIngwaz
{
    public class IngwazZone : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys shared by every client: the pooled amount, the radius, the level (clamped to
        /// 1..4 in Update), and the player id that Spawn writes and that the delta RPC checks.
        /// </summary>
        internal const string ZPoured = "ingwaz_eitr";
        internal const string ZRadius = "ingwaz_radius";
        internal const string ZLevel = "ingwaz_level";
        internal const string ZOwner = "ingwaz_owner";
        /// <summary>
        /// Zones live in this process. Awake adds to the list and OnDestroy removes from it; every
        /// static query walks it in order and skips null entries.
        /// </summary>
        internal static readonly List<IngwazZone> All = new List<IngwazZone>();

        private ZNetView _nv;
        /// <summary>
        /// These are local copies of the ZDO values. Update overwrites them from the ZDO each
        /// frame, so a value set here without a ZDO write lasts only until the next read.
        /// </summary>
        private float _radius = 8f;
        private int _level = 1;
        private CraftingStation _station;
        private float _poured;
        private AudioSource _tone;
        /// <summary>
        /// _idle collects idle upkeep until it reaches one whole unit; _repairAt is the next
        /// Time.time a repair pass may run.
        /// </summary>
        private float _idle;
        private float _repairAt;
        private GameObject _mark;
        private LineRenderer _rune;
        private readonly Transform[] _squares = new Transform[3];
        private GameObject _sphere;
        /// <summary>
        /// The -1 sentinels never match a real radius, so the first DrawSphere or DrawEdge call
        /// always builds. -999 puts the first edge refresh outside the 0.35 s throttle.
        /// </summary>
        private float _sphereRadius = -1f;
        private LineRenderer _edge;
        private float _edgeRadius = -1f;
        private float _edgeAt = -999f;
        private readonly MagiaRuniczna.CirclePresence _pres = new MagiaRuniczna.CirclePresence(false);
        /// <summary>
        /// _presence is the latest value from _pres.Tick and fades the glyph; _bornAt is when this
        /// client first updated the zone.
        /// </summary>
        private float _presence;
        private float _bornAt = -1f;

        /// <summary>
        /// _edgeShown is a smoothed 0..1 fade for the edge ring. _warn mirrors IngwazFlowRules.Warn
        /// for the current tier. _hinted records that this zone raised the HUD hint, so it clears
        /// the hint only if it raised it.
        /// </summary>
        private float _edgeShown;
        private bool _warn;
        private bool _hinted;
        private string _stationName = "";
        /// <summary>
        /// Holds the Time.time when the tier first read 0, or -1 while the pool is not empty.
        /// SupportsNow and the grace countdown measure from it.
        /// </summary>
        private float _emptyAt = -1f;
        /// <summary>
        /// Distinct piece ids noted in the current one-second window. The set drops repeated
        /// NoteSupport calls and is cleared after each charge.
        /// </summary>
        private int _supportCount;
        private readonly HashSet<int> _supported = new HashSet<int>();
        private float _supportPayAt;

        /// <summary>
        /// Reflected CraftingStation fields, looked up once by CacheStationFields. Any of them may
        /// be null when the field is absent, and each use checks for that.
        /// </summary>
        private static FieldInfo s_rangeBuild;
        private static FieldInfo s_buildRange;
        private static FieldInfo s_discover;
        private static FieldInfo s_name;
        private static FieldInfo s_icon;
        private static FieldInfo s_roof;
        private static FieldInfo s_fire;
        private static bool s_fieldsReady;
        /// <summary>
        /// Name of the owner-side RPC that adds a float delta to the pool. _rpcDelta records a
        /// successful registration so it happens once per instance.
        /// </summary>
        private const string RpcDelta = "MR_ZnakZmianaPuli";
        private bool _rpcDelta;

        /// <summary>
        /// Running total of pool spent on repairs by all zones in this process. Code here only adds
        /// to it.
        /// </summary>
        internal static float RepairPaid;

        internal float Poured { get { return _poured; } }

        internal float Radius { get { return _radius; } }

        /// <summary>
        /// Last range pushed into the station fields. It is reset to -1 whenever a new station is
        /// built.
        /// </summary>
        private float _stationRange = -1f;

        private void Awake()
        {
            // The view must be fetched before EnsureDeltaRpc, which does nothing without it.
            _nv = GetComponent<ZNetView>();
            EnsureDeltaRpc();
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // The hint is cleared only if this zone set it, so destroying a zone that never warned
            // leaves the HUD alone.
            if (_hinted)
            {
                try
            {
                    MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.przeciazenie");
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "OnDestroy" + "#" + "1", ex);
                }
            }
        }

        private void Update()
        {
            // Until the view has a ZDO the zone does nothing at all, visuals included.
            if (_nv == null || !_nv.IsValid()) return;
            var zdo = _nv.GetZDO();
            if (zdo == null) return;
            // The level is clamped to 1..4 whatever the ZDO holds; the current field is only the
            // fallback when the key is missing.
            _level = Mathf.Clamp(zdo.GetInt(ZLevel, _level), 1, 4);
            _poured = zdo.GetFloat(ZPoured, _poured);
            float remote = zdo.GetFloat(ZRadius, _radius);
            // The ZDO radius replaces the local one only when they differ by more than 0.05, so a
            // local value within that band is kept.
            if (Mathf.Abs(remote - _radius) > 0.05f) _radius = remote;
            try
            {
                _tone = MagiaRuniczna.MagiaSoftTone.EnsureBed(MagiaRuniczna.MagiaSoftTone.Voice.Ingwaz, gameObject, _tone, _radius, RuneOfIngwazPlugin.SoundGain());
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz" + "/" + nameof (IngwazZone) + "." + "Update"+ "#" + "1", ex);
            }
            // The hidden workbench is created lazily, and its range follows the radius with a
            // floor of 1.
            EnsureStation();
            SetStationRange(Mathf.Max(1f, _radius));
            // mine is true when the camera aims at this zone and the local player may remove it.
            // It forces full presence and a fully drawn edge.
            bool mine = AimedOwn() == this;
            if (_bornAt < 0f) _bornAt = Time.time;
            // For 1.8 s after this client first updated the zone it counts as aimed, so a freshly
            // placed sign shows at once.
            _presence = _pres.Tick(transform.position, _radius, _mark != null ? _mark.transform.position : Vector3.zero, GetInstanceID(), 0L, mine || Time.time - _bornAt < 1.8f);
            // The edge fade moves toward 1 while the presence scan hits and toward 0 otherwise.
            _edgeShown = MagiaRuniczna.CirclePresenceRules.Step(_edgeShown, _pres.ScanHit ? 1f : 0f, Time.deltaTime);
            DrawMark();
            if (_sphere != null) { Destroy(_sphere); _sphere = null; }
            TickFlow();
            // The ring shows when aimed, while it is still fading, or when warning with the local
            // player within radius + 4. An aimed zone draws at full alpha.
            DrawEdge(mine || _edgeShown > 0.02f || (_warn && MagiaRuniczna.MagiaActing.PlayerInside(transform.position, _radius + 4f)), mine ? 1f : _edgeShown);
            // Everything below spends the pool or destroys the zone, so only the ZDO owner runs
            // it.
            if (!_nv.IsOwner()) return;
            MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, true);
            // Once past its lifetime the owner destroys the networked object, which removes it for
            // all clients.
            if (MagiaRuniczna.CircleLifetime.LifetimeExceeded(zdo)) { ZNetScene.instance?.Destroy(gameObject); return; }
            // Frame time is capped at 0.1 s, so one long hitch cannot add a large idle charge.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            float idle = RuneOfIngwazPlugin.IdlePerSec != null ? RuneOfIngwazPlugin.IdlePerSec.Value : 0f;
            // Idle upkeep accrues only while the local player is inside the radius and the current
            // tier has comfort on.
            if (!MagiaRuniczna.MagiaActing.PlayerInside(transform.position, _radius)) idle = 0f;
            if (!MagiaRuniczna.IngwazFlowRules.ComfortOn(TierNow)) idle = 0f;
            // Example: with IdlePerSec 0.5 at 60 fps, dt ≈ 0.0167 adds about 0.0083 per frame.
            // After about 2 s the accumulator reaches 1; one unit (or the rest of the pool, if
            // smaller) is taken, the accumulator resets and the ZDO is written.
            _idle = IdleStep(_idle, idle * dt, _poured);
            if (_idle >= 1f && _poured > 0f)
            {
                float take = Mathf.Min(_idle, _poured);
                _poured -= take;
                _idle = 0f;
                zdo.Set(ZPoured, _poured);
            }
            // The repair pass runs at most once per second, and only when the tier allows repairs.
            if (Time.time >= _repairAt)
            {
                _repairAt = Time.time + 1f;
                if (MagiaRuniczna.IngwazFlowRules.RepairOn(TierNow)) RepairNearby();
            }
        }

        private void EnsureDeltaRpc()
        {
            if (_rpcDelta || _nv == null) return;
            try
            {
                // The handler acts only on the owner and ignores non-finite deltas. If the zone
                // has a bound owner id and the sender maps to a different nonzero player id, the
                // delta is dropped; an id of 0 on either side skips that check. SetPoured then
                // clamps the result.
                _nv.Register<float>(RpcDelta, delegate(long s, float d)
                {
                    if (_nv == null || !_nv.IsOwner() || !MagiaRuniczna.MagiaTx.Finite(d)) return;
                    long bound = _nv.GetZDO().GetLong(ZOwner, 0L);
                    long from = MagiaRuniczna.MagiaSupplyDelivery.PlayerIdForPeer(s);
                    if (bound != 0L && from != 0L && from != bound) return;
                    SetPoured(_poured + d);
                });
                _rpcDelta = true;
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "EnsureDeltaRpc"+ "#" + "1", ex);
            }
        }

        internal void AddPoured(float delta)
        {
            EnsureDeltaRpc();
            // On a valid view this client does not own, the delta is applied locally at once,
            // floored at 0 but not capped, and sent to the ZDO owner. Otherwise, as owner or
            // without a valid view, it goes straight through SetPoured.
            if (_nv != null && _nv.IsValid() && !_nv.IsOwner())
            {
                _poured = Mathf.Max(0f, _poured + delta);
                try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcDelta, delta); }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "AddPoured"+ "#" + "1", ex);
                }
                return;
            }
            SetPoured(_poured + delta);
        }

        internal void SetPoured(float value)
        {
            // The pool is clamped to 0..PoolCap. Only the owner writes the ZDO, so elsewhere the
            // value stays local until Update reads the ZDO again.
            _poured = Mathf.Clamp(value, 0f, RuneOfIngwazPlugin.PoolCap());
            try { if (_nv != null && _nv.IsOwner()) _nv.GetZDO().Set(ZPoured, _poured); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "SetPoured"+ "#" + "1", ex);
            }
        }

        public static GameObject CreatePrefab()
        {
            // Builds a persistent networked prefab with automatic owner transfer, adds this
            // component and registers it with Jotunn's PrefabManager.
            var go = MagiaRuniczna.CirclePrefab.Empty("RuneOfIngwaz_Zone", true, persist: true, autoOwnerTransfer: true);
            go.AddComponent<IngwazZone>();
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        public static bool Spawn(Vector3 point, int level, float pool, float radius)
        {
            if (RuneOfIngwazPlugin.ZonePrefab == null) return false;
            // The count is taken against the local player id. If that id cannot be read, mine
            // stays 0.
            int count = 0;
            long mine = 0L;
            try { mine = Player.m_localPlayer.GetPlayerID(); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "Spawn"+ "#" + "1", ex);
            }
            count = MagiaRuniczna.MagiaZoneLimitScan.CountOwned("RuneOfIngwaz_Zone", ZOwner, mine);
            // A negative result from the scan becomes 999, so spawning is refused when the count
            // fails.
            if (count < 0) count = 999;
            int max = RuneOfIngwazPlugin.MaxZones != null ? RuneOfIngwazPlugin.MaxZones.Value : 2;
            if (count >= max)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Za dużo znaków Ingwaz.");
                return false;
            }
            var go = Instantiate(RuneOfIngwazPlugin.ZonePrefab, point, Quaternion.identity);
            var zone = go.GetComponent<IngwazZone>();
            // Example: a requested radius of 20 at a level whose RadiusFor is 12, with RadiusMin
            // 6, stores 12; a request of 3 stores 6.
            float cap = RuneOfIngwazPlugin.RadiusFor(level);
            float lo = RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f;
            float r = Mathf.Clamp(radius, lo, cap);
            // The component fields are set as well as the ZDO, so the first Update, which uses
            // them as fallbacks, starts from the same values.
            if (zone != null) { zone._level = level; zone._poured = pool; zone._radius = r; }
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null)
            {
                var z = nv.GetZDO();
                // The ZOwner written here later gates the delta RPC and the owned-zone count.
                z.Set(ZPoured, pool); z.Set(ZRadius, r); z.Set(ZLevel, level); z.Set(ZOwner, mine);
            }
            return true;
        }

        internal bool IsMine()
        {
            // Any exception counts as not removable.
            try { return MagiaRuniczna.MagiaOwn.MayRemoveLocal(_nv, ZOwner); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.L71", ex); return false; }
        }

        internal static bool AimingAtOwnSign()
        {
            return AimedOwn() != null;
        }

        internal static IngwazZone AimedOwn()
        {
            // Picks, among zones the local player may remove, the one whose glyph point 1.2 m
            // above the base is closest to the camera's forward direction, within 0.2 to 18 m. The
            // cone half-angle is atan(0.42 / max(1.2, dist)). At 6 m that is about 4°, so aim must
            // be at least about 0.9976. Inside 1.2 m the cone stops widening at about 19°.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            // If there is no main camera, the game camera is used instead.
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.transform;
            if (cam == null) return null;
            IngwazZone best = null;
            float bestAim = 0f;
            for (int i = 0; i < All.Count; i++)
            {
                IngwazZone z = All[i];
                if (z == null || !z.IsMine()) continue;
                Vector3 to = z.transform.position + Vector3.up * 1.2f - cam.position;
                float dist = to.magnitude;
                if (dist > 18f || dist < 0.2f) continue;
                float aim = Vector3.Dot(cam.forward, to / dist);
                float cone = Mathf.Cos(Mathf.Atan(0.42f / Mathf.Max(1.2f, dist)));
                if (aim < cone) continue;
                if (best == null || aim > bestAim) { bestAim = aim; best = z; }
            }
            return best;
        }

        internal static IngwazZone AimedAny()
        {
            // Uses the same selection as AimedOwn, without the ownership filter.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.transform;
            if (cam == null) return null;
            IngwazZone best = null;
            float bestAim = 0f;
            for (int i = 0; i < All.Count; i++)
            {
                IngwazZone z = All[i];
                if (z == null) continue;
                Vector3 to = z.transform.position + Vector3.up * 1.2f - cam.position;
                float dist = to.magnitude;
                if (dist > 18f || dist < 0.2f) continue;
                float aim = Vector3.Dot(cam.forward, to / dist);
                float cone = Mathf.Cos(Mathf.Atan(0.42f / Mathf.Max(1.2f, dist)));
                if (aim < cone) continue;
                if (best == null || aim > bestAim) { bestAim = aim; best = z; }
            }
            return best;
        }

        internal static bool ShieldsLevel4(Vector3 pos)
        {
            // True if pos lies within the horizontal radius of any level-4 zone. Height is
            // ignored, so each zone acts as an endless vertical cylinder.
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z == null || z._level < 4) continue;
                Vector3 d = pos - z.transform.position;
                d.y = 0f;
                if (d.sqrMagnitude <= z._radius * z._radius) return true;
            }
            return false;
        }

        internal static bool Shields(Vector3 pos)
        {
            // Uses the same horizontal cylinder test as ShieldsLevel4, for zones of any level.
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z == null) continue;
                Vector3 d = pos - z.transform.position;
                d.y = 0f;
                if (d.sqrMagnitude <= z._radius * z._radius) return true;
            }
            return false;
        }

        internal void SetRadius(float radius)
        {
            float cap = RuneOfIngwazPlugin.RadiusFor(_level);
            float lo = RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f;
            // The radius is clamped between RadiusMin (6 when unset) and the level's cap. The ZDO
            // is written only when ownership is claimed; otherwise Update reverts the local radius
            // if the ZDO value differs by more than 0.05.
            _radius = Mathf.Clamp(radius, lo, cap);
            try
            {
                if (_nv != null && MagiaRuniczna.MagiaOwn.Claim(_nv)) _nv.GetZDO().Set(ZRadius, _radius);
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "SetRadius"+ "#" + "1", ex);
            }
            SetStationRange(_radius);
        }

        internal static bool WantsWorkbench(string wanted)
        {
            // Matches a requested name that contains workbench or warsztat in any letter case, or
            // that equals the live workbench name exactly.
            if (string.IsNullOrEmpty(wanted)) return false;
            if (wanted.IndexOf("workbench", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (wanted.IndexOf("warsztat", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string live = LiveWorkbenchName();
            return !string.IsNullOrEmpty(live) && live == wanted;
        }

        private static string LiveWorkbenchName()
        {
            try
            {
                // The workbench prefab station's m_name is read by reflection. When the scene,
                // prefab, field or value is missing, the $piece_workbench token is used.
                if (ZNetScene.instance == null) return "$piece_workbench";
                var prefab = ZNetScene.instance.GetPrefab("piece_workbench");
                var src = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                CacheStationFields();
                if (src != null && s_name != null)
                {
                    string n = s_name.GetValue(src) as string;
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "LiveWorkbenchName"+ "#" + "1", ex);
            }
            return "$piece_workbench";
        }

        internal static CraftingStation StationCovering(string wanted, Vector3 point)
        {
            // Returns the hidden station of the first listed zone whose horizontal radius covers
            // point, building it if needed. Returns null when the request is not for a workbench
            // or no zone covers point.
            if (!WantsWorkbench(wanted)) return null;
            if (!Shields(point)) return null;
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z == null) continue;
                if (!Shields(point)) continue;
                Vector3 d = point - z.transform.position;
                d.y = 0f;
                if (d.sqrMagnitude > z._radius * z._radius) continue;
                z.EnsureStation();
                if (z._station != null) return z._station;
            }
            return null;
        }

        private void EnsureStation()
        {
            // The CraftingStation is added once. Its name and icon are copied from the workbench
            // prefab and its roof and fire requirements are turned off, with each reflected write
            // guarded on its own so one failure leaves the others in place.
            if (_station != null) return;
            if (ZNetScene.instance == null) return;
            CacheStationFields();
            CraftingStation src = null;
            try
            {
                var prefab = ZNetScene.instance.GetPrefab("piece_workbench");
                if (prefab != null) src = prefab.GetComponent<CraftingStation>();
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "EnsureStation"+ "#" + "1", ex);
            }
            _station = gameObject.AddComponent<CraftingStation>();
            if (src != null && s_name != null)
            {
                try { s_name.SetValue(_station, s_name.GetValue(src)); }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "EnsureStation"+ "#" + "2", ex);
                }
            }
            if (src != null && s_icon != null)
            {
                try { s_icon.SetValue(_station, s_icon.GetValue(src)); }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "EnsureStation"+ "#" + "3", ex);
                }
            }
            try { if (s_roof != null) s_roof.SetValue(_station, false); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "EnsureStation"+ "#" + "4", ex);
            }
            try { if (s_fire != null) s_fire.SetValue(_station, false); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "EnsureStation"+ "#" + "5", ex);
            }
            _stationName = "";
            try
            {
                if (s_name != null) _stationName = s_name.GetValue(_station) as string ?? "";
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "EnsureStation"+ "#" + "6", ex);
            }
            // If no name could be copied, the station takes the workbench token, so it never keeps
            // an empty name.
            if (string.IsNullOrEmpty(_stationName))
            {
                _stationName = "$piece_workbench";
                try
                {
                    if (s_name != null) s_name.SetValue(_station, _stationName);
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "EnsureStation"+ "#" + "7", ex);
                }
            }
            // Resetting the range marker and pushing the range now means the new station starts at
            // the current radius.
            _stationRange = -1f;
            SetStationRange(Mathf.Max(1f, _radius));
        }

        private static void CacheStationFields()
        {
            if (s_fieldsReady) return;
            // The flag is set before the lookups, so they run at most once per process even when
            // some return null.
            s_fieldsReady = true;
            const BindingFlags b = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            s_rangeBuild = typeof(CraftingStation).GetField("m_rangeBuild", b);
            s_buildRange = typeof(CraftingStation).GetField("m_buildRange", b);
            s_discover = typeof(CraftingStation).GetField("m_discoverRange", b);
            s_name = typeof(CraftingStation).GetField("m_name", b);
            s_icon = typeof(CraftingStation).GetField("m_icon", b);
            s_roof = typeof(CraftingStation).GetField("m_craftRequireRoof", b);
            s_fire = typeof(CraftingStation).GetField("m_craftRequireFire", b);
        }

        private void SetStationRange(float range)
        {
            // The same range goes into the build, range-build and discover fields, each only if it
            // was found. Without a station nothing is recorded.
            if (_station == null) return;
            CacheStationFields();
            _stationRange = range;
            try { if (s_rangeBuild != null) s_rangeBuild.SetValue(_station, range); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "SetStationRange"+ "#" + "1", ex);
            }
            try { if (s_buildRange != null) s_buildRange.SetValue(_station, range); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "SetStationRange"+ "#" + "2", ex);
            }
            try { if (s_discover != null) s_discover.SetValue(_station, range); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "SetStationRange"+ "#" + "3", ex);
            }
        }

        private void AddCircle(Vector3 axis)
        {
            // Callers must create _sphere first. Draws a closed 40-point circle of radius _radius,
            // local to _sphere; the rotation turns the flat XZ circle so that its normal becomes
            // axis.
            var c = new GameObject("Okrag");
            c.transform.SetParent(_sphere.transform, false);
            var lr = c.AddComponent<LineRenderer>();
            Style(lr, 0.015f);
            lr.startColor = lr.endColor = new Color(0.620f, 0.360f, 0.140f, 0.22f);
            lr.useWorldSpace = false;
            lr.loop = true;
            int n = 40;
            lr.positionCount = n;
            Quaternion q = Quaternion.FromToRotation(Vector3.up, axis.normalized);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                lr.SetPosition(i, q * new Vector3(Mathf.Cos(a) * _radius, 0f, Mathf.Sin(a) * _radius));
            }
        }

        /// <summary>
        /// The tier comes from the pool measured against PoolCap; TickFlow reads tier 0 as empty.
        /// </summary>
        internal int TierNow { get { return MagiaRuniczna.IngwazFlowRules.Tier(_poured, RuneOfIngwazPlugin.PoolCap()); } }

        /// <summary>
        /// Support can stay on for a while after the pool empties, because _emptyAt and the current
        /// time are passed to SupportOn.
        /// </summary>
        internal bool SupportsNow { get { return MagiaRuniczna.IngwazFlowRules.SupportOn(TierNow, _emptyAt, Time.time); } }

        internal bool Covers(Vector3 pos)
        {
            Vector3 d = pos - transform.position;
            d.y = 0f;
            // Horizontal distance only; y is zeroed before the squared comparison.
            return d.sqrMagnitude <= _radius * _radius;
        }

        internal static IngwazZone SupportingAt(Vector3 pos)
        {
            // Returns the first zone in list order that both covers pos and is currently
            // supporting.
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z != null && z.Covers(pos) && z.SupportsNow) return z;
            }
            return null;
        }

        internal static IngwazZone FreeAt(Vector3 pos, int units)
        {
            // Returns the first covering zone whose pool, measured against PoolCap, allows a free
            // grant of the given units.
            float cap = RuneOfIngwazPlugin.PoolCap();
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z != null && z.Covers(pos) && MagiaRuniczna.IngwazFlowRules.FreeAllowed(z._poured, cap, units)) return z;
            }
            return null;
        }

        internal static bool ComfortAt(Vector3 pos)
        {
            // True if any covering zone's tier has comfort on.
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z != null && z.Covers(pos) && MagiaRuniczna.IngwazFlowRules.ComfortOn(z.TierNow)) return true;
            }
            return false;
        }

        internal void NoteSupport(int pieceId)
        {
            // Each piece id is counted once per window. Past 100000 distinct ids new ones are
            // ignored, which bounds memory.
            if (_supported.Count < 100000 && _supported.Add(pieceId)) _supportCount = _supported.Count;
        }

        private void TickFlow()
        {
            int tier = TierNow;
            // _emptyAt is stamped on the first frame the tier reads 0 and then kept while it stays
            // 0, so the grace countdown runs from the moment the pool emptied.
            if (tier == 0) { if (_emptyAt < 0f) _emptyAt = Time.time; } else _emptyAt = -1f;
            _warn = MagiaRuniczna.IngwazFlowRules.Warn(tier);
            // Once a second the pieces noted since the last charge are billed through SupportCost,
            // never more than the pool holds. The window then resets whether or not a charge was
            // made.
            if (Time.time >= _supportPayAt)
            {
                _supportPayAt = Time.time + 1f;
                if (_supportCount > 0 && _poured > 0.05f)
                {
                    // This goes through AddPoured, so a client that does not own the zone sends
                    // the charge to the owner as a negative delta.
                    AddPoured(-Mathf.Min(_poured, MagiaRuniczna.IngwazFlowRules.SupportCost(_supportCount, 1f)));
                }
                _supportCount = 0;
                _supported.Clear();
            }
            Player lp = Player.m_localPlayer;
            bool inside = lp != null && Covers(lp.transform.position);
            // The hint is refreshed every frame while warning with the local player inside. The
            // tier-0 text shows the remaining grace seconds. Leaving the zone or recovering clears
            // it once.
            if (_warn && inside)
            {
                string msg = tier == 0
                    ? "<color=#FF6A50>Ingwaz: pula pusta – podtrzymanie budowli gaśnie za " + MagiaRuniczna.IngwazFlowRules.GraceLeft(_emptyAt, Time.time).ToString("0") + " s, kawałki bez belek mogą runąć. Wlej przepływ: E na znak.</color>"
                    : "<color=#FF9A50>Ingwaz przeciążony: komfort, łatanie i darmowy materiał zgasły, zostało tylko podtrzymanie budowli. Wlej przepływ: E na znak.</color>";
                MagiaRuniczna.MagiaHintHud.Set("Ingwaz.przeciazenie", msg, 120f);
                _hinted = true;
            }
            else if (_hinted)
            {
                MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.przeciazenie");
                _hinted = false;
            }
        }

        internal static float IdleStep(float acc, float add, float poured)
        {
            // The negated test also returns 0 when poured is NaN. Otherwise the sum is capped at
            // 1; for example, acc 0.95 with add 0.1 and a positive pool gives 1.
            if (!(poured > 0f)) return 0f;
            return Mathf.Min(1f, acc + add);
        }

        internal static bool RepairingAt(Vector3 pos)
        {
            // True if any covering zone's tier has repairs on.
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z != null && z.Covers(pos) && MagiaRuniczna.IngwazFlowRules.RepairOn(z.TierNow)) return true;
            }
            return false;
        }

        private void RepairNearby()
        {
            // Scans every WearNTear in the scene. For each one horizontally inside the radius, it
            // heals up to RepairHealth (25 when unset) of missing health, scaled by the share of
            // the cost the pool can pay.
            if (_poured <= 0.05f) return;
            float rate = RuneOfIngwazPlugin.RepairEitr != null ? RuneOfIngwazPlugin.RepairEitr.Value : 1f;
            float chunk = RuneOfIngwazPlugin.RepairHealth != null ? RuneOfIngwazPlugin.RepairHealth.Value : 25f;
            WearNTear[] all;
            try { all = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "L418", ex);
                return;
            }
            for (int i = 0; i < all.Length; i++)
            {
                var w = all[i];
                // The scan stops at a null entry or once the pool falls to 0.05 or less.
                if (w == null || _poured <= 0.05f) break;
                var nv = w.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                Vector3 d = w.transform.position - transform.position;
                d.y = 0f;
                if (d.sqrMagnitude > _radius * _radius) continue;
                // Ownership is claimed so this client may write the piece's health ZDO; pieces
                // still not owned after the claim are skipped.
                try { if (!nv.IsOwner()) nv.ClaimOwnership(); }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "RepairClaim", ex);
                }
                if (!nv.IsOwner()) continue;
                var zdo = nv.GetZDO();
                if (zdo == null) continue;
                // Current health comes from the ZDO key, falling back to m_health, which is
                // treated as the maximum. Pieces within 0.5 of full are skipped.
                float h = zdo.GetFloat("health", w.m_health);
                if (h >= w.m_health - 0.5f) continue;
                // Example: max 400, health 300, chunk 25 gives recover 25. If Scale returns a
                // share of 0.5, health becomes 312.5 and half of the cost is paid.
                float recover = Mathf.Min(chunk, w.m_health - h);
                float want = MagiaRuniczna.IngwazFlowRules.RepairCost(rate, chunk, recover);
                float share = MagiaRuniczna.MagiaPartialAction.Scale(_poured, want);
                h = Mathf.Min(w.m_health, h + recover * share);
                zdo.Set("health", h);
                // The new health is broadcast to all peers so their piece state updates.
                try { nv.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", h); }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "RepairNearby" + "#" + "1", ex);
                }
                // The pool and RepairPaid change by the paid fraction of the cost.
                _poured = MagiaRuniczna.MagiaPartialAction.After(_poured, want, share);
                RepairPaid += want * share;
                try { MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Ingwaz, 1f); }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "RepairNearby" + "#" + "2", ex);
                }
            }
            // The pool is written to the ZDO once after the loop rather than once per piece.
            try { if (_nv != null && _nv.IsOwner()) _nv.GetZDO().Set(ZPoured, _poured); }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site(nameof (IngwazZone) + "." + "RepairNearby" + "#" + "3", ex);
            }
        }

        private static void Style(LineRenderer lr, float width)
        {
            // Each renderer gets a new material from Sprites/Default, or Unlit/Color if that is
            // missing. The brown base color may be overridden by callers.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null) lr.material = new Material(shader);
            lr.startColor = lr.endColor = new Color(0.620f, 0.360f, 0.140f, 0.72f);
            lr.widthMultiplier = width;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
        }

        private void DrawSphere()
        {
            // The three perpendicular circles are rebuilt only when the radius has moved by 0.05
            // or more since the last build.
            if (_sphere != null && Mathf.Abs(_sphereRadius - _radius) < 0.05f) return;
            if (_sphere != null) Destroy(_sphere);
            _sphere = new GameObject("Sfera");
            _sphere.transform.SetParent(transform, false);
            _sphereRadius = _radius;
            AddCircle(Vector3.up);
            AddCircle(Vector3.right);
            AddCircle(Vector3.forward);
        }

        private void DrawEdge(bool show, float alphaMul = 1f)
        {
            if (!show)
            {
                // When hidden, the renderer is disabled and kept for reuse.
                if (_edge != null) _edge.enabled = false;
                return;
            }
            if (_edge == null)
            {
                var go = new GameObject("Granica");
                go.transform.SetParent(transform, false);
                _edge = go.AddComponent<LineRenderer>();
                Style(_edge, 0.04f);
                _edge.useWorldSpace = true;
                _edge.loop = true;
                _edge.positionCount = 72;
                _edgeRadius = -1f;
            }
            _edge.enabled = true;
            // While warning, the ring pulses red, faster at 6 rad/s once the pool has emptied and
            // slower at 2.5 otherwise. Alpha swings between 0.55 and 1 times 0.85.
            if (_warn)
            {
                float p = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * (_emptyAt >= 0f ? 6f : 2.5f)));
                _edge.startColor = _edge.endColor = new Color(0.95f, 0.18f, 0.12f, 0.85f * p);
                _edge.widthMultiplier = 0.075f;
            }
            else
            {
                // Normally the ring is a thin amber line with alpha at most 0.10, scaled by the
                // fade.
                float v = Mathf.Clamp01(alphaMul);
                _edge.startColor = _edge.endColor = new Color(0.92f, 0.62f, 0.24f, 0.10f * v);
                _edge.widthMultiplier = 0.03f;
            }
            // With the radius unchanged, points are recomputed at most about every 0.35 s, since
            // each refresh casts 72 rays.
            if (Mathf.Abs(_edgeRadius - _radius) < 0.05f && Time.time - _edgeAt < 0.35f) return;
            _edgeRadius = _radius;
            _edgeAt = Time.time;
            int ignore = 0;
            // Character, view-model, UI and water layers are excluded so the ring settles on
            // terrain and buildings, not on players or the water surface. Layers that do not exist
            // are skipped.
            foreach (var layer in new[] { "character", "character_net", "character_ghost",
                                          "viewmodel", "UI", "Water" })
            {
                int id = LayerMask.NameToLayer(layer);
                if (id >= 0) ignore |= 1 << id;
            }
            int mask = ~ignore;
            int n = _edge.positionCount;
            Vector3 center = transform.position;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                Vector3 p = center + new Vector3(Mathf.Cos(a) * _radius, 0f, Mathf.Sin(a) * _radius);
                Vector3 lift = p + Vector3.up * 0.2f;
                // Each point casts down from 12 m above over 30 m. A hit sits 0.15 m above the
                // surface; a miss stays 0.2 m above the zone's own height.
                if (Physics.Raycast(p + Vector3.up * 12f, Vector3.down, out RaycastHit hit, 30f,
                                    mask, QueryTriggerInteraction.Ignore))
                {
                    lift = hit.point + Vector3.up * 0.15f;
                }
                _edge.SetPosition(i, lift);
            }
        }

        private void DrawMark()
        {
            // Built once: a diamond rune plus three nested squares with growing sizes, thinner
            // lines and lower alphas.
            if (_mark == null)
            {
                _mark = new GameObject("Znak");
                _mark.transform.SetParent(transform, false);
                var rune = new GameObject("Runa");
                rune.transform.SetParent(_mark.transform, false);
                _rune = rune.AddComponent<LineRenderer>();
                Style(_rune, 0.052f);
                _rune.useWorldSpace = false;
                _rune.loop = true;
                _rune.positionCount = 4;
                float s = 0.22f;
                _rune.SetPosition(0, new Vector3(0f, s, 0f));
                _rune.SetPosition(1, new Vector3(s * 0.72f, 0f, 0f));
                _rune.SetPosition(2, new Vector3(0f, -s, 0f));
                _rune.SetPosition(3, new Vector3(-s * 0.72f, 0f, 0f));
                float[] size = { 0.24f, 0.34f, 0.44f };
                float[] width = { 0.014f, 0.011f, 0.008f };
                for (int i = 0; i < 3; i++)
                {
                    var sq = new GameObject("Kwadrat" + i);
                    sq.transform.SetParent(_mark.transform, false);
                    var lr = sq.AddComponent<LineRenderer>();
                    Style(lr, width[i]);
                    var line = new Color(0.620f, 0.360f, 0.140f, 0.55f - i * 0.12f);
                    lr.startColor = lr.endColor = line;
                    lr.useWorldSpace = false;
                    lr.loop = true;
                    lr.positionCount = 4;
                    float h = size[i];
                    lr.SetPosition(0, new Vector3(-h, -h, 0f));
                    lr.SetPosition(1, new Vector3(h, -h, 0f));
                    lr.SetPosition(2, new Vector3(h, h, 0f));
                    lr.SetPosition(3, new Vector3(-h, h, 0f));
                    _squares[i] = sq.transform;
                }
            }
            // Glyph turns the presence value into an alpha factor applied to the rune and all
            // squares.
            float lg = MagiaRuniczna.CirclePresence.Glyph(1f, _presence);
            if (_rune != null)
            {
                var gc = new Color(0.620f, 0.360f, 0.140f, 0.72f * lg);
                _rune.startColor = _rune.endColor = gc;
            }
            for (int i = 0; i < 3; i++)
            {
                if (_squares[i] == null) continue;
                var lr = _squares[i].GetComponent<LineRenderer>();
                if (lr != null)
                {
                    var gc = new Color(0.620f, 0.360f, 0.140f, (0.55f - i * 0.12f) * lg);
                    lr.startColor = lr.endColor = gc;
                }
            }
            float t = Time.time;
            // The mark bobs ±0.035 around 1.2 m, the same height AimedOwn aims at.
            float drift = Mathf.Sin(t * 0.85f) * 0.035f;
            _mark.transform.localPosition = new Vector3(0f, 1.2f + drift, 0f);
            _mark.transform.localRotation = Quaternion.identity;
            if (_squares[0] != null)
            {
                // Each square turns on its own axes and rates, and their scales breathe slightly
                // out of phase.
                _squares[0].localRotation = Quaternion.Euler(18f * Mathf.Sin(t * 0.35f), t * 10f, 0f);
                _squares[1].localRotation = Quaternion.Euler(t * -7f, 24f, 16f * Mathf.Sin(t * 0.28f));
                _squares[2].localRotation = Quaternion.Euler(70f, t * 5f, 20f);
                float breathe = 1f + 0.045f * Mathf.Sin(t * 0.7f);
                for (int i = 0; i < 3; i++)
                    _squares[i].localScale = Vector3.one * (breathe + i * 0.020f * Mathf.Sin(t * 0.5f + i));
            }
            var cam = Camera.main;
            if (cam != null && _rune != null)
            {
                // The rune faces the main camera and is then flipped 180° about Y. This is skipped
                // within 0.1 m of the camera, where the direction would be degenerate.
                Vector3 dir = cam.transform.position - _rune.transform.position;
                if (dir.sqrMagnitude > 0.01f)
                    _rune.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up)
                                               * Quaternion.Euler(0f, 180f, 0f);
            }
        }
    }
}
