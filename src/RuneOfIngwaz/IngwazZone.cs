/*
 * Keeps a networked eitr pool in the object's ZDO and spends it on effects inside a horizontal
 * radius. The circle serves as a workbench for recipes, repairs damaged pieces, bills the pool for
 * pieces it holds up, and drains it for comfort while the player stands inside. Awake adds each
 * instance to the static All list, which every static query scans. Each frame Update reads level,
 * pool and radius back from the ZDO, then refreshes sound, station range, mark and edge. Comfort,
 * lifetime and repair logic follow, and run only on the ZDO owner. Non-owners send pool changes to
 * the owner through a registered RPC, because only the owner writes the ZDO.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace RuneOfIngwaz
{
    /// <summary>Ingwaz — circle: a work bench, repairs, idle comfort. Held state by ZDO.</summary>
    public class IngwazZone : MonoBehaviour
    {
        /// <summary>
        /// The four ZDO keys that share the circle's state: pool, radius, level (clamped 1 to 4
        /// when read) and the placing player's id. Spawn writes the id, and the zone-limit count
        /// and IsMine look it up.
        /// </summary>
        internal const string ZPoured = "ingwaz_eitr", ZRadius = "ingwaz_radius", ZLevel = "ingwaz_level", ZOwner = "ingwaz_owner";
        
        /// <summary>
        /// Null when the object has no network view; Update then does nothing and no RPC is
        /// registered.
        /// </summary>
        private ZNetView _nv;
        private float _radius = 8f;
        private int _level = 1;
        private CraftingStation _station;
        private float _poured;
        private AudioSource _tone;
        /// <summary>
        /// Comfort credit in the range 0 to 1; IdleStep adds to it, and a full unit is paid out of
        /// the pool.
        /// </summary>
        private float _idle;
        /// <summary>
        /// Time.time at which the next once-a-second repair pass may run.
        /// </summary>
        private float _repairAt;
        /// <summary>
        /// The three square outlines of the floating mark, built by DrawMark and turned every
        /// frame.
        /// </summary>
        private readonly Transform[] _squares = new Transform[3];
        private GameObject _mark;
        private LineRenderer _rune;
        private GameObject _sphere;
        /// <summary>
        /// Radius the sphere rings were last built with; -1 means none built yet, so DrawSphere
        /// builds on its first call.
        /// </summary>
        private float _sphereRadius = -1f;
        private readonly MagiaRuniczna.CirclePresence _pres = new MagiaRuniczna.CirclePresence(false);
        /// <summary>
        /// Time of the first Update; the mark is forced visible for 1.8 s from then.
        /// </summary>
        private float _bornAt = -1f;

        /// <summary>
        /// Running total of eitr paid for repairs by every zone in this process; only ever added to
        /// here.
        /// </summary>
        internal static float RepairPaid;

        internal float Poured => _poured;
        internal float Radius => _radius;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            // Registered here so that a pour RPC arriving right after spawn already has a handler
            // on the owner.
            EnsureDeltaRpc();
            // Enters the static list scanned by the static queries below; OnDestroy takes it out
            // again.
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // The hint key is shared by all circles, and only a circle that set it clears it on
            // destruction.
            if (_hinted) { try { MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.przeciazenie"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.OnDestroy#1", ex); } }
        }

        /// <summary>
        /// RPC name; every peer registers its handler under this name, so sender and owner must
        /// agree on it.
        /// </summary>
        private const string RpcDelta = "MR_ZnakZmianaPuli";
        private bool _rpcDelta;

        private void Update()
        {
            if (_nv == null || !_nv.IsValid()) return;
            ZDO z = _nv.GetZDO();
            if (z == null) return;
            // The ZDO is read back every frame, so values written by the owner reach every peer;
            // each getter falls back to the current field when the key is missing.
            _level = Mathf.Clamp(z.GetInt(ZLevel, _level), 1, 4);
            _poured = z.GetFloat(ZPoured, _poured);
            float rz = z.GetFloat(ZRadius, _radius);
            // Radius changes under 0.05 are ignored, the same tolerance DrawEdge uses before
            // rebuilding its ring.
            if (Mathf.Abs(rz - _radius) > 0.05f) _radius = rz;
            try { _tone = MagiaRuniczna.MagiaSoftTone.EnsureBed(MagiaRuniczna.MagiaSoftTone.Voice.Ingwaz, gameObject, _tone, _radius, RuneOfIngwazPlugin.SoundGain()); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazZone.Update#1", ex); }
            EnsureStation();
            // Station range follows the radius but never drops below 1.
            SetStationRange(Mathf.Max(1f, _radius));
            bool aimed = ReferenceEquals(AimedOwn(), this);
            if (_bornAt < 0f) _bornAt = Time.time;
            // Presence is driven by the player's aim, or forced on for 1.8 s after the first frame
            // so a newly placed circle shows itself.
            _presence = _pres.Tick(transform.position, _radius, _mark != null ? _mark.transform.position : Vector3.zero, GetInstanceID(), 0L,
                aimed || (Time.time - _bornAt) < 1.8f);
            // The scan result is fed in as a 1 or 0 target. DrawEdge treats values above 0.02 as
            // visible and uses the value as the edge's alpha multiplier.
            _edgeShown = MagiaRuniczna.CirclePresenceRules.Step(_edgeShown, _pres.ScanHit ? 1f : 0f, Time.deltaTime);
            DrawMark();
            // The sphere is not drawn; drop any that is left over.
            if (_sphere != null)
            {
                UnityEngine.Object.Destroy(_sphere);
                _sphere = null;
            }
            TickFlow();
            // The edge shows when aimed at, while the fade value is above 0.02, or while warning
            // with the local player within 4 m beyond the radius. Aiming gives full alpha.
            DrawEdge(aimed || _edgeShown > 0.02f || (_warn && MagiaRuniczna.MagiaActing.PlayerInside(transform.position, _radius + 4f)),
                aimed ? 1f : _edgeShown);
            // Everything below changes shared state and runs only on the ZDO owner.
            if (!_nv.IsOwner()) return;
            MagiaRuniczna.CircleLifetime.EnsureBorn(z, true);
            if (MagiaRuniczna.CircleLifetime.LifetimeExceeded(z))
            {
                // Removed through ZNetScene, which removes the networked object rather than only
                // the local GameObject.
                ZNetScene.instance?.Destroy(gameObject);
                return;
            }
            // A long frame adds at most 0.1 s of credit: at 0.5 units per second, a 2 s hitch adds
            // 0.05, not 1.
            float dt = Mathf.Clamp(UnityEngine.Time.deltaTime, 0f, 0.1f);
            // A missing config entry leaves the rate at zero.
            float rate = RuneOfIngwazPlugin.IdlePerSec != null ? RuneOfIngwazPlugin.IdlePerSec.Value : 0f;
            if (!MagiaRuniczna.MagiaActing.PlayerInside(transform.position, _radius)) rate = 0f;
            // Comfort drain needs both the player inside the radius and a tier in which comfort is
            // on.
            if (!MagiaRuniczna.IngwazFlowRules.ComfortOn(TierNow)) rate = 0f;
            // Example: a rate of 0.2 per second at 50 frames per second adds 0.004 per frame, so
            // the credit reaches 1 after about 5 s.
            _idle = IdleStep(_idle, rate * dt, _poured);
            if (_idle >= 1f && _poured > 0f)
            {
                // Pays one unit, or less if the pool holds less: with 0.3 left it takes 0.3 and
                // empties the pool.
                float whole = Mathf.Min(_idle, _poured);
                MagiaRuniczna.MagiaPoolDiag.Circle(transform.position, "Ingwaz", "komfort (gracz w środku)", whole);
                _poured -= whole;
                _idle = 0f;
                z.Set(ZPoured, _poured);
            }
            if (Time.time >= _repairAt)
            {
                // The timer advances before the tier check, so a disabled tier still waits a full
                // second before trying again.
                _repairAt = Time.time + 1f;
                if (MagiaRuniczna.IngwazFlowRules.RepairOn(TierNow)) RepairNearby();
            }
        }

        /// <summary>Owner-only write path for pool deltas sent by other peers.</summary>
        private void EnsureDeltaRpc()
        {
            // The guard flag keeps the handler registered once per instance, even though Awake and
            // AddPoured both call this.
            if (_rpcDelta || _nv == null) return;
            try
            {
                _nv.Register<float>(RpcDelta, delegate(long src, float d)
                {
                    // The handler exists on every peer, but only the current owner acts on it, and
                    // non-finite deltas are dropped.
                    if (_nv == null || !_nv.IsOwner() || !MagiaRuniczna.MagiaTx.Finite(d)) return;
                    _nv.GetZDO().GetLong(ZOwner, 0L);
                    // Attribute through the sender peer (player id + position).
                    long pid0 = MagiaRuniczna.MagiaSupplyDelivery.PlayerIdForPeer(src);
                    // Identity check distance is at least 16 m, or radius plus 4; a 20 m circle
                    // allows 24 m.
                    float near = Mathf.Max(16f, _radius + 4f);
                    // A sender that cannot be tied to a nearby player id may still add to the
                    // pool, but only with a positive delta and only when GeboZone.FeederOwns625
                    // vouches for it. Drains from such a peer are discarded.
                    if (pid0 == 0L || !MagiaRuniczna.MagiaPeerIdentity.Matches(src, pid0, transform.position, near))
                    {
                        if (d <= 0f || !RuneOfGebo.GeboZone.FeederOwns625(src, transform.position)) return;
                    }
                    // Goes through SetPoured, so the result is clamped to 0..PoolCap before it is
                    // written.
                    SetPoured(_poured + d);
                });
                _rpcDelta = true;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.EnsureDeltaRpc#1", ex); }
        }

        /// <summary>Pour from any client: a non-owner updates its local view and sends the delta to the owner; the owner writes the ZDO.</summary>
        internal void AddPoured(float delta)
        {
            EnsureDeltaRpc();
            // An invalid view, or the owner itself, falls through to the direct write below.
            if (_nv != null && _nv.IsValid() && !_nv.IsOwner())
            {
                // The local view is floored at 0 but not capped, and the next Update replaces it
                // with whatever the ZDO holds.
                _poured = Mathf.Max(0f, _poured + delta);
                // Sent to the peer that owns the ZDO, whose handler applies the same delta.
                try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcDelta, delta); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.AddPoured#1", ex); }
                return;
            }
            SetPoured(_poured + delta);
        }

        internal void SetPoured(float value)
        {
            // Clamped to 0..PoolCap; a non-owner keeps the clamped value only locally.
            _poured = Mathf.Clamp(value, 0f, RuneOfIngwazPlugin.PoolCap());
            try
            {
                if (_nv != null && _nv.IsOwner()) _nv.GetZDO().Set(ZPoured, _poured);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.SetPoured#1", ex); }
        }

        public static GameObject CreatePrefab()
        {
            // Spawn counts circles by this prefab name when enforcing the per-player limit, so
            // both must stay equal.
            var go = MagiaRuniczna.CirclePrefab.Empty("RuneOfIngwaz_Zone", true, true, true);
            go.AddComponent<IngwazZone>();
            // Registered with Jotunn's PrefabManager so the game can instantiate it as a networked
            // prefab.
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        public static bool Spawn(Vector3 point, int level, float pool, float radius)
        {
            if (RuneOfIngwazPlugin.ZonePrefab == null) return false;
            int owned = 0;
            long me = 0L;
            // Without a local player the id stays 0 and the failure is logged.
            try { me = Player.m_localPlayer.GetPlayerID(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.Spawn#1", ex); }
            // Counts circles of this prefab whose owner key equals the local player id.
            owned = MagiaRuniczna.MagiaZoneLimitScan.CountOwned("RuneOfIngwaz_Zone", ZOwner, me, null);
            if (owned < 0) owned = 999; // count unknown — block place
            // The limit defaults to 2 when the config entry is missing.
            int max = RuneOfIngwazPlugin.MaxZones != null ? RuneOfIngwazPlugin.MaxZones.Value : 2;
            if (owned >= max)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Za dużo znaków Ingwaz.");
                return false;
            }
            var go = UnityEngine.Object.Instantiate(RuneOfIngwazPlugin.ZonePrefab, point, Quaternion.identity);
            var zone = go.GetComponent<IngwazZone>();
            // Radius is clamped between RadiusMin (6 by default) and the level's cap. With a cap
            // of 10, a request of 3 becomes 6 and a request of 14 becomes 10.
            float cap = RuneOfIngwazPlugin.RadiusFor(level);
            float min = RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f;
            float r = Mathf.Clamp(radius, min, cap);
            // Fields are set on the local instance at once. The level is not clamped here, but
            // Update clamps it to 1..4 on the next frame.
            if (zone != null)
            {
                zone._level = level;
                zone._poured = pool;
                zone._radius = r;
            }
            var nv = go.GetComponent<ZNetView>();
            // Writing the ZDO shares the starting state with every peer and records the placer's
            // id for IsMine and the limit count.
            if (nv != null && nv.GetZDO() != null)
            {
                var z = nv.GetZDO();
                z.Set(ZPoured, pool);
                z.Set(ZRadius, r);
                z.Set(ZLevel, level);
                z.Set(ZOwner, me);
            }
            return true;
        }

        internal bool IsMine()
        {
            // Any error counts as not owned, which hides the circle from AimedOwn.
            try { return MagiaRuniczna.MagiaOwn.MayRemoveLocal(_nv, ZOwner); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.L71", ex); return false; }
        }

        internal static bool AimingAtOwnSign() { return AimedOwn() != null; }

        internal static IngwazZone AimedOwn()
        {
            // Tries Camera.main first, then the game camera; with neither, nothing is aimed at.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.transform;
            if (cam == null) return null;
            IngwazZone best = null;
            float bestDot = 0f;
            foreach (var zn in All)
            {
                if (zn == null || !zn.IsMine()) continue;
                // The aim point is 1.2 m above the circle's origin, the height at which DrawMark
                // floats the mark.
                Vector3 tip = zn.transform.position + Vector3.up * 1.2f - cam.position;
                float dist = tip.magnitude;
                // Only marks between 0.2 m and 18 m from the camera count.
                if (dist > 18f || dist < 0.2f) continue;
                float dot = Vector3.Dot(cam.forward, tip / dist);
                // The cone fits a target of 0.42 m radius, with distance floored at 1.2 m. At 6 m
                // the half-angle is about 4°; at 1 m it is about 19°.
                float cone = Mathf.Cos(Mathf.Atan(0.42f / Mathf.Max(1.2f, dist)));
                if (dot < cone) continue;
                // Of several marks inside their cones, the one nearest the view centre (largest
                // dot) wins.
                if (best == null || dot > bestDot)
                {
                    bestDot = dot;
                    best = zn;
                }
            }
            return best;
        }

        /// <summary>Any Ingwaz sign aimed at — owner or not. For attune-target colour only;
        /// taking is gated separately on ownership.</summary>
        internal static IngwazZone AimedAny()
        {
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.transform;
            if (cam == null) return null;
            IngwazZone best = null;
            float bestDot = 0f;
            foreach (var zn in All)
            {
                // Same test as AimedOwn, without the ownership filter.
                if (zn == null) continue;
                Vector3 tip = zn.transform.position + Vector3.up * 1.2f - cam.position;
                float dist = tip.magnitude;
                if (dist > 18f || dist < 0.2f) continue;
                float dot = Vector3.Dot(cam.forward, tip / dist);
                float cone = Mathf.Cos(Mathf.Atan(0.42f / Mathf.Max(1.2f, dist)));
                if (dot < cone) continue;
                if (best == null || dot > bestDot) { bestDot = dot; best = zn; }
            }
            return best;
        }

        /// <summary>Level 4 shields from local damage inside radius.</summary>
        internal static bool ShieldsLevel4(Vector3 pos)
        {
            foreach (var zn in All)
            {
                // A circle below level 4 never counts here.
                if (zn == null || zn._level < 4) continue;
                var d = pos - zn.transform.position;
                // Height is ignored, so coverage is a vertical cylinder of the circle's radius.
                d.y = 0f;
                if (d.sqrMagnitude <= zn._radius * zn._radius) return true;
            }
            return false;
        }

        /// <summary>True when any sign, at any level, covers the point inside its radius.</summary>
        internal static bool Shields(Vector3 pos)
        {
            foreach (var zn in All)
            {
                if (zn == null) continue;
                var d = pos - zn.transform.position;
                d.y = 0f;
                if (d.sqrMagnitude <= zn._radius * zn._radius) return true;
            }
            return false;
        }

        internal void SetRadius(float radius)
        {
            float cap = RuneOfIngwazPlugin.RadiusFor(_level);
            float min = RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f;
            // Clamped as in Spawn: between RadiusMin (6 by default) and the cap for the current
            // level.
            _radius = Mathf.Clamp(radius, min, cap);
            try
            {
                // Ownership is claimed before writing. If the claim fails, only the local field
                // changes, and the next Update takes the ZDO radius back when it differs by more
                // than 0.05.
                if (_nv != null && MagiaRuniczna.MagiaOwn.Claim(_nv)) _nv.GetZDO().Set(ZRadius, _radius);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.SetRadius#1", ex); }
            SetStationRange(_radius);
        }

        // ---------------------------------------------------------- workbench

        /// <summary>The live name of the workbench piece: what a recipe is actually tagged with in this game.</summary>
        private static string LiveWorkbenchName()
        {
            try
            {
                // Before the scene exists, the stock token is returned.
                if (ZNetScene.instance == null) return "$piece_workbench";
                var prefab = ZNetScene.instance.GetPrefab("piece_workbench");
                var ws = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                CacheStationFields();
                if (ws != null && s_name != null)
                {
                    // Reads the prefab's station name by reflection through the cached field.
                    string n = s_name.GetValue(ws) as string;
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.LiveWorkbenchName#1", ex); }
            // Fallback when the scene, prefab or name is missing, or when a lookup throws.
            return "$piece_workbench";
        }

        internal static bool WantsWorkbench(string wanted)
        {
            if (string.IsNullOrEmpty(wanted)) return false;
            // Match both spellings, then the live name of the workbench piece.
            if (wanted.IndexOf("workbench", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (wanted.IndexOf("warsztat", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string live = LiveWorkbenchName();
            return !string.IsNullOrEmpty(live) && live == wanted;
        }

        internal static CraftingStation StationCovering(string wanted, Vector3 point)
        {
            // Returns null at once unless the name asks for a workbench and some circle covers the
            // point.
            if (!WantsWorkbench(wanted)) return null;
            if (!Shields(point)) return null;
            foreach (var zn in All)
            {
                if (zn == null || !Shields(point)) continue;
                var d = point - zn.transform.position;
                d.y = 0f;
                // Horizontal distance decides, as in Covers.
                if (d.sqrMagnitude > zn._radius * zn._radius) continue;
                // The station is created lazily, so a covering circle that has not run Update yet
                // still gets one here.
                zn.EnsureStation();
                if (zn._station != null) return zn._station;
            }
            return null;
        }

        private void EnsureStation()
        {
            if (_station != null) return;
            // Without a scene no station is added, and Update calls this again next frame.
            if (ZNetScene.instance == null) return;
            CacheStationFields();
            CraftingStation src = null;
            try
            {
                var prefab = ZNetScene.instance.GetPrefab("piece_workbench");
                if (prefab != null) src = prefab.GetComponent<CraftingStation>();
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.EnsureStation#1", ex); }
            // The station component sits on the circle itself, so its position is the circle's
            // centre.
            _station = gameObject.AddComponent<CraftingStation>();
            // Name and icon are copied from the stock workbench so that recipes tagged for it
            // accept this station.
            if (src != null && s_name != null)
            {
                try { s_name.SetValue(_station, s_name.GetValue(src)); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.EnsureStation#2", ex); }
            }
            if (src != null && s_icon != null)
            {
                try { s_icon.SetValue(_station, s_icon.GetValue(src)); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.EnsureStation#3", ex); }
            }
            // Roof and fire requirements are turned off so crafting works in the open.
            try { if (s_roof != null) s_roof.SetValue(_station, false); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.EnsureStation#4", ex); }
            try { if (s_fire != null) s_fire.SetValue(_station, false); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.EnsureStation#5", ex); }
            _stationName = "";
            try { if (s_name != null) _stationName = s_name.GetValue(_station) as string ?? ""; } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.EnsureStation#6", ex); }
            // An empty name would match no recipe, so the stock token is set in its place.
            if (string.IsNullOrEmpty(_stationName))
            {
                _stationName = "$piece_workbench";
                try { if (s_name != null) s_name.SetValue(_station, _stationName); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.EnsureStation#7", ex); }
            }
            // The range is reset and then set from the radius, floored at 1 as in Update.
            _stationRange = -1f;
            SetStationRange(Mathf.Max(1f, _radius));
        }

        private static System.Reflection.FieldInfo s_rangeBuild;
        private static System.Reflection.FieldInfo s_buildRange;
        private static System.Reflection.FieldInfo s_discover;
        private static System.Reflection.FieldInfo s_name;
        private static System.Reflection.FieldInfo s_icon;
        private static System.Reflection.FieldInfo s_roof;
        private static System.Reflection.FieldInfo s_fire;
        private static bool s_fieldsReady;

        private static void CacheStationFields()
        {
            if (s_fieldsReady) return;
            // Set before the lookups, so they run once per process. A field the CraftingStation
            // type lacks stays null, and every write to it is skipped.
            s_fieldsReady = true;
            const System.Reflection.BindingFlags f = System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            s_rangeBuild = typeof(CraftingStation).GetField("m_rangeBuild", f);
            s_buildRange = typeof(CraftingStation).GetField("m_buildRange", f);
            s_discover = typeof(CraftingStation).GetField("m_discoverRange", f);
            s_name = typeof(CraftingStation).GetField("m_name", f);
            s_icon = typeof(CraftingStation).GetField("m_icon", f);
            s_roof = typeof(CraftingStation).GetField("m_craftRequireRoof", f);
            s_fire = typeof(CraftingStation).GetField("m_craftRequireFire", f);
        }

        private void SetStationRange(float range)
        {
            // Does nothing until EnsureStation has added the station.
            if (_station == null) return;
            CacheStationFields();
            _stationRange = range;
            // The same value goes to both build-range field names and to the discover range,
            // whichever exist.
            try { if (s_rangeBuild != null) s_rangeBuild.SetValue(_station, range); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.SetStationRange#1", ex); }
            try { if (s_buildRange != null) s_buildRange.SetValue(_station, range); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.SetStationRange#2", ex); }
            try { if (s_discover != null) s_discover.SetValue(_station, range); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.SetStationRange#3", ex); }
        }

        // ------------------------------------------------------------- drawing

        private void AddCircle(Vector3 axis)
        {
            var go = new GameObject("Okrag");
            // Needs _sphere to exist; DrawSphere creates it before calling this.
            go.transform.SetParent(_sphere.transform, worldPositionStays: false);
            var lr = go.AddComponent<LineRenderer>();
            Style(lr, 0.015f);
            lr.startColor = lr.endColor = new Color(0.62f, 0.36f, 0.14f, 0.22f);
            lr.useWorldSpace = false;
            lr.loop = true;
            // Forty points at 9° steps on a circle of the current radius, tilted so its normal is
            // the given axis.
            int count = 40;
            lr.positionCount = count;
            var align = Quaternion.FromToRotation(Vector3.up, axis.normalized);
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                lr.SetPosition(i, align * new Vector3(Mathf.Cos(a) * _radius, 0f, Mathf.Sin(a) * _radius));
            }
        }

        // ------------------------------------------------------ static queries

        internal static readonly System.Collections.Generic.List<IngwazZone> All = new System.Collections.Generic.List<IngwazZone>();

        /// <summary>
        /// The tier comes from the pool measured against PoolCap. Tier 0 starts the empty timer in
        /// TickFlow.
        /// </summary>
        internal int TierNow => MagiaRuniczna.IngwazFlowRules.Tier(_poured, RuneOfIngwazPlugin.PoolCap());
        /// <summary>
        /// Support depends on the tier together with the time the pool emptied, the same stamp that
        /// drives the grace countdown shown in TickFlow.
        /// </summary>
        internal bool SupportsNow => MagiaRuniczna.IngwazFlowRules.SupportOn(TierNow, _emptyAt, Time.time);

        internal bool Covers(Vector3 pos)
        {
            var d = pos - transform.position;
            d.y = 0f;
            return d.sqrMagnitude <= _radius * _radius;
        }

        /// <summary>The first sign covering the point that still holds buildings up.</summary>
        internal static IngwazZone SupportingAt(Vector3 pos)
        {
            // List order decides which covering circle is returned when several qualify.
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z != null && z.Covers(pos) && z.SupportsNow) return z;
            }
            return null;
        }

        /// <summary>Covering sign with room for `units` free repairs. The gate never pays.</summary>
        internal static IngwazZone FreeAt(Vector3 pos, int units)
        {
            float cap = RuneOfIngwazPlugin.PoolCap();
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z == null || !z.Covers(pos)) continue;
                if (MagiaRuniczna.IngwazFlowRules.FreeAllowed(z._poured, cap, units)) return z;
            }
            return null;
        }

        internal static bool ComfortAt(Vector3 pos)
        {
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z != null && z.Covers(pos) && MagiaRuniczna.IngwazFlowRules.ComfortOn(z.TierNow)) return true;
            }
            return false;
        }

        /// <summary>
        /// Piece ids counted in the current one-second window. A set is used so a piece reported
        /// many times is billed once.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _supported = new System.Collections.Generic.HashSet<int>();
        private int _supportCount;
        private float _supportPayAt;

        /// <summary>Counts a piece this circle holds up; the pool pays for them once a second.</summary>
        internal void NoteSupport(int pieceId)
        {
            if (_supported.Count >= 100000) return; // bound the working set
            // Only a new id raises the count.
            if (_supported.Add(pieceId)) _supportCount = _supported.Count;
        }

        private bool _warn, _hinted;

        private void TickFlow()
        {
            // Runs on every peer, before the owner check in Update.
            int tier = TierNow;
            if (tier == 0)
            {
                // Records when the pool first emptied. The stamp is kept while the pool stays
                // empty and cleared as soon as the tier rises.
                if (_emptyAt < 0f) _emptyAt = Time.time;
            }
            else _emptyAt = -1f;
            _warn = MagiaRuniczna.IngwazFlowRules.Warn(tier);
            if (Time.time >= _supportPayAt)
            {
                // Billing runs once a second for the pieces noted since the last bill.
                _supportPayAt = Time.time + 1f;
                if (_supportCount > 0 && _poured > 0.05f)
                {
                    // The charge is capped at what the pool holds: with 0.4 in the pool and a
                    // capped cost of 1.5, only 0.4 is charged.
                    float cost = Mathf.Min(_poured, MagiaRuniczna.IngwazFlowRules.SupportCostCapped(_supportCount, 1f));
                    // AddPoured routes the charge to the owner when this peer does not own the
                    // circle.
                    AddPoured(-cost);
                    MagiaRuniczna.MagiaPoolDiag.Circle(transform.position, "Ingwaz", "podpora budowli", cost);
                    try { MagiaRuniczna.MagiaPoolSpendLog.Add("Ingwaz", "podpora (" + _supportCount + " el.)", cost); }
                    catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.SpendLog", ex); }
                }
                // The window is cleared so the next second counts pieces afresh.
                _supportCount = 0;
                _supported.Clear();
            }
            Player p = Player.m_localPlayer;
            // The hint only concerns the local player standing inside this circle.
            bool mine = p != null && Covers(p.transform.position);
            if (_warn && mine)
            {
                // At tier 0 the message includes the seconds of grace left; otherwise it says only
                // building support remains.
                string msg = tier == 0
                    ? "<color=#FF6A50>Ingwaz: pula pusta – podtrzymanie budowli ga\u015bnie za "
                      + MagiaRuniczna.IngwazFlowRules.GraceLeft(_emptyAt, Time.time).ToString("0")
                      + " s, kawa\u0142ki bez belek mog\u0105 run\u0105\u0107. Wlej przep\u0142yw: E na znak.</color>"
                    : "<color=#FF9A50>Ingwaz przeci\u0105\u017cony: komfort, \u0142atanie i darmowy materia\u0142 zgas\u0142y, zosta\u0142o tylko podtrzymanie budowli. Wlej przep\u0142yw: E na znak.</color>";
                // Shown for up to 120 s under the key that OnDestroy also clears.
                MagiaRuniczna.MagiaHintHud.Set("Ingwaz.przeciazenie", msg, 120f);
                _hinted = true;
            }
            else if (_hinted)
            {
                MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.przeciazenie");
                _hinted = false;
            }
        }

        /// <summary>Owner tick, pure: comfort credit accrues up to one unit, and only while the pool
        /// holds anything.</summary>
        internal static float IdleStep(float acc, float add, float poured)
        {
            // The negated test also returns 0 when the pool is NaN.
            if (!(poured > 0f)) return 0f;
            return Mathf.Min(1f, acc + add);
        }

        /// <summary>Repairs inside this circle's radius may bill it.</summary>
        internal static bool RepairingAt(Vector3 pos)
        {
            for (int i = 0; i < All.Count; i++)
            {
                var z = All[i];
                if (z != null && z.Covers(pos) && MagiaRuniczna.IngwazFlowRules.RepairOn(z.TierNow)) return true;
            }
            return false;
        }

        private void RepairNearby()
        {
            // A pool at or below 0.05 skips the pass.
            if (_poured <= 0.05f) return;
            // The budget is how much this pass may spend; the floor is the pool level at which the
            // pass stops.
            float floorPour = MagiaRuniczna.IngwazFlowRules.RepairBudget(_poured, RuneOfIngwazPlugin.PoolCap());
            if (floorPour <= 0f) return;
            float floor = _poured - floorPour;
            float eitrEach = RuneOfIngwazPlugin.RepairEitr != null ? RuneOfIngwazPlugin.RepairEitr.Value : 1f;
            float hpPer = RuneOfIngwazPlugin.RepairHealth != null ? RuneOfIngwazPlugin.RepairHealth.Value : 25f;
            System.Collections.Generic.List<WearNTear> all;
            try { all = WearNTear.GetAllInstances(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.L418", ex); return; }
            if (all == null) return;
            // Iterated from the end, with a bounds check, in case the shared list shrinks while
            // pieces are changed.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (_poured <= floor + 0.01f) break;
                if (i >= all.Count) continue;
                var w = all[i];
                if (w == null) continue;
                Vector3 wp = w.transform.position;
                Vector3 d = wp - transform.position;
                d.y = 0f;
                if (d.sqrMagnitude > _radius * _radius) continue;
                var nv = w.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                var z = nv.GetZDO();
                if (z == null) continue;
                // A piece with no stored health reads as full and is skipped.
                float hp = z.GetFloat("health", w.m_health);
                // Pieces within 0.5 of full health are left alone.
                if (hp >= w.m_health - 0.5f) continue;
                // Health is written on the piece's owner, so ownership is claimed first, and the
                // piece is skipped if the claim does not take effect.
                try { if (!nv.IsOwner()) nv.ClaimOwnership(); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.RepairClaim", ex); }
                if (!nv.IsOwner()) continue;
                // Partial restore: heal as much as the remaining budget pays for.
                float heal = Mathf.Min(hpPer, w.m_health - hp);
                // A heal is at most hpPer (25 by default): a piece missing 10 heals 10, and one
                // missing 60 heals 25.
                float pay = MagiaRuniczna.IngwazFlowRules.RepairCost(eitrEach, hpPer, heal);
                // take scales the heal by what the remaining budget affords: if it covers half the
                // cost, a 10-point heal restores 5.
                float take = MagiaRuniczna.MagiaPartialAction.Scale(_poured - floor, pay);
                hp = Mathf.Min(w.m_health, hp + heal * take);
                z.Set("health", hp);
                MagiaRuniczna.MagiaRuneFx.IngwazPatch(w.transform.position);
                // Broadcast so every peer updates the piece's health.
                try { nv.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", hp); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.RepairNearby#1", ex); }
                // The pool is rebuilt from the floor plus what remains of the budget after this
                // payment.
                _poured = floor + MagiaRuniczna.MagiaPartialAction.After(_poured - floor, pay, take);
                RepairPaid += pay * take;
                MagiaRuniczna.MagiaPoolDiag.Circle(transform.position, "Ingwaz", "naprawa", pay * take);
                try { MagiaRuniczna.MagiaPoolSpendLog.Add("Ingwaz", "naprawa " + (w != null ? w.name.Replace("(Clone)", "") : "?"), pay * take); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.RepairLog", ex); }
                try { MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Ingwaz, 1f); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.RepairNearby#2", ex); }
            }
            try
            {
                // The pool is written once after the loop rather than once per piece.
                if (_nv != null && _nv.IsOwner()) _nv.GetZDO().Set(ZPoured, _poured);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("IngwazZone.RepairNearby#3", ex); }
        }

        private string _stationName = "";
        private float _emptyAt = -1f;
        private float _stationRange = -1f;


        private static void Style(LineRenderer lr, float width)
        {
            // Each call makes a new material, falling back to Unlit/Color when Sprites/Default is
            // missing.
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null) lr.material = new Material(sh);
            lr.startColor = lr.endColor = new Color(0.62f, 0.36f, 0.14f, 0.72f);
            lr.widthMultiplier = width;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
        }

        private static void StyleSoft(LineRenderer lr, float width)
        {
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null)
            {
                var m = new Material(sh);
                // The soft texture is applied only when the shader has a main texture slot.
                if (m.HasProperty("_MainTex")) m.mainTexture = MagiaRuniczna.MagiaSurfaceRing.SoftLineTex();
                lr.sharedMaterial = m;
            }
            // Hairline always.
            float w = Mathf.Min(width, 0.028f);
            lr.startColor = lr.endColor = new Color(0.85f, 0.58f, 0.28f, 0.10f);
            lr.widthMultiplier = 1f;
            lr.startWidth = lr.endWidth = w;
            lr.numCapVertices = 0;
            lr.numCornerVertices = 0;
            // TransformZ alignment makes the line face along the transform's Z axis, which
            // RingFlat sets below.
            lr.alignment = LineAlignment.TransformZ;
            lr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            if (lr.transform != null) lr.transform.rotation = MagiaRuniczna.MagiaSurfaceRing.RingFlat(Vector3.up);
        }

        private void DrawSphere()
        {
            // Rebuilds only when the sphere is missing or the radius has moved by 0.05 or more.
            if (_sphere != null && Mathf.Abs(_sphereRadius - _radius) < 0.05f) return;
            if (_sphere != null) UnityEngine.Object.Destroy(_sphere);
            _sphere = new GameObject("Sfera");
            _sphere.transform.SetParent(transform, worldPositionStays: false);
            _sphereRadius = _radius;
            // Three rings, one around each axis, form the sphere.
            AddCircle(Vector3.up);
            AddCircle(Vector3.right);
            AddCircle(Vector3.forward);
        }

        /// <summary>
        /// The starting values -1 and -999 force a rebuild on the first shown frame.
        /// </summary>
        private float _edgeRadius = -1f;
        private float _edgeAt = -999f;
        private void DrawEdge(bool show, float alphaMul = 1f)
        {
            if (!show)
            {
                // Hidden rather than destroyed, so it can be shown again without rebuilding.
                if (_edge != null) _edge.enabled = false;
                return;
            }
            if (_edge == null)
            {
                var go = new GameObject("Granica");
                go.transform.SetParent(transform, worldPositionStays: false);
                _edge = go.AddComponent<LineRenderer>();
                StyleSoft(_edge, 0.018f);
                // Positions are in world space, so they are rebuilt on a timer below to follow the
                // circle.
                _edge.useWorldSpace = true;
                _edge.loop = true;
                _edge.positionCount = 48;
                _edgeRadius = -1f;
            }
            _edge.enabled = true;
            float w = Mathf.Min(0.018f, 0.028f);
            // Base alpha 0.1, scaled by the fade value.
            float alpha = 0.1f * Mathf.Clamp01(alphaMul);
            Color col;
            if (_warn)
            {
                // The warning pulse runs between 0.7 and 1, twice as fast while the empty timer
                // runs. At alpha 0.1 its peak gives 0.14, and it never exceeds 0.35.
                float pulse = 0.7f + 0.3f * Mathf.Abs(Mathf.Sin(Time.time * (_emptyAt >= 0f ? 4f : 2f)));
                col = new Color(0.9f, 0.35f, 0.22f, Mathf.Min(0.35f, alpha * 1.4f * pulse));
            }
            else col = new Color(0.85f, 0.58f, 0.28f, alpha);
            _edge.startColor = _edge.endColor = col;
            _edge.widthMultiplier = 1f;
            _edge.startWidth = _edge.endWidth = w;
            // Positions are rebuilt when the radius has changed by 0.05 or more, or otherwise
            // every 0.35 s.
            if (Mathf.Abs(_edgeRadius - _radius) < 0.05f && Time.time - _edgeAt < 0.35f) return;
            _edgeRadius = _radius;
            _edgeAt = Time.time;
            // Raised 0.06 m above the origin.
            Vector3 center = transform.position + Vector3.up * 0.06f;
            int count = _edge.positionCount;
            for (int i = 0; i < count; i++)
            {
                float a = (float)i / count * Mathf.PI * 2f;
                _edge.SetPosition(i, center + new Vector3(Mathf.Cos(a) * _radius, 0f, Mathf.Sin(a) * _radius));
            }
            if (_edge.transform != null) _edge.transform.rotation = MagiaRuniczna.MagiaSurfaceRing.RingFlat(Vector3.up);
        }

        /// <summary>
        /// Output of CirclePresence.Tick; through Glyph it sets the mark's alpha.
        /// </summary>
        private float _presence;
        private LineRenderer _edge;
        private float _edgeShown;
        private void DrawMark()
        {
            // Built once; later calls only update alpha and motion.
            if (_mark == null)
            {
                _mark = new GameObject("Znak");
                _mark.transform.SetParent(transform, worldPositionStays: false);

                var rune = new GameObject("Runa");
                rune.transform.SetParent(_mark.transform, worldPositionStays: false);
                _rune = rune.AddComponent<LineRenderer>();
                Style(_rune, 0.052f);
                _rune.useWorldSpace = false;
                _rune.loop = true;
                _rune.positionCount = 4;
                // A diamond outline 0.44 m tall and about 0.32 m wide.
                float size = 0.22f;
                _rune.SetPosition(0, new Vector3(0f, size, 0f));
                _rune.SetPosition(1, new Vector3(size * 0.72f, 0f, 0f));
                _rune.SetPosition(2, new Vector3(0f, -size, 0f));
                _rune.SetPosition(3, new Vector3(-size * 0.72f, 0f, 0f));

                // Three nested squares with half-sides of 0.24, 0.34 and 0.44 m, thinner and
                // fainter outward, with alphas 0.55, 0.43 and 0.31.
                float[] widths = { 0.24f, 0.34f, 0.44f };
                float[] lineWidths = { 0.014f, 0.011f, 0.008f };
                for (int i = 0; i < 3; i++)
                {
                    var sq = new GameObject("Kwadrat" + i);
                    sq.transform.SetParent(_mark.transform, worldPositionStays: false);
                    var lr = sq.AddComponent<LineRenderer>();
                    Style(lr, lineWidths[i]);
                    lr.startColor = lr.endColor = new Color(0.62f, 0.36f, 0.14f, 0.55f - i * 0.12f);
                    lr.useWorldSpace = false;
                    lr.loop = true;
                    lr.positionCount = 4;
                    float s = widths[i];
                    lr.SetPosition(0, new Vector3(-s, -s, 0f));
                    lr.SetPosition(1, new Vector3(s, -s, 0f));
                    lr.SetPosition(2, new Vector3(s, s, 0f));
                    lr.SetPosition(3, new Vector3(-s, s, 0f));
                    _squares[i] = sq.transform;
                }
            }

            var runeV = MagiaRuniczna.CirclePresence.Glyph(1f, _presence);
            if (_rune != null)
            {
                _rune.startColor = _rune.endColor = new Color(0.62f, 0.36f, 0.14f, 0.72f * runeV);
            }
            for (int i = 0; i < 3; i++)
            {
                if (_squares[i] != null)
                {
                    var lr = _squares[i].GetComponent<LineRenderer>();
                    if (lr != null) lr.startColor = lr.endColor = new Color(0.62f, 0.36f, 0.14f, (0.55f - i * 0.12f) * runeV);
                }
            }

            // Slow turn of the squares and a gentle bob of the whole mark.
            float t = Time.time;
            float bob = Mathf.Sin(t * 0.85f) * 0.035f;
            // Bobs 0.035 m around 1.2 m, the height that AimedOwn aims at.
            _mark.transform.localPosition = new Vector3(0f, 1.2f + bob, 0f);
            _mark.transform.localRotation = Quaternion.identity;
            if (_squares[0] != null)
            {
                // Each square turns on its own axes and rates. The null check on the first covers
                // all three, since DrawMark builds them together.
                _squares[0].localRotation = Quaternion.Euler(18f * Mathf.Sin(t * 0.35f), t * 10f, 0f);
                _squares[1].localRotation = Quaternion.Euler(t * -7f, 24f, 16f * Mathf.Sin(t * 0.28f));
                _squares[2].localRotation = Quaternion.Euler(70f, t * 5f, 20f);
                // Scale pulses between 0.955 and 1.045, plus a small per-square offset.
                float sc = 1f + 0.045f * Mathf.Sin(t * 0.7f);
                for (int i = 0; i < 3; i++) _squares[i].localScale = Vector3.one * (sc + i * 0.02f * Mathf.Sin(t * 0.5f + i));
            }
            var cam = Camera.main;
            if (cam != null && _rune != null)
            {
                Vector3 toCam = cam.transform.position - _rune.transform.position;
                // The rune is turned toward the camera and flipped 180° about Y; this is skipped
                // when the camera is within 0.1 m of it.
                if (toCam.sqrMagnitude > 0.01f)
                    _rune.transform.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up)
                                               * Quaternion.Euler(0f, 180f, 0f);
            }
        }
    }
}
