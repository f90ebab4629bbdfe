/*
 * Lets a remote client draw another player's Isaz beam from small peer packets, keeps the brush
 * mode and radius used for terrain editing, routes terrain edits to either a reflected voxel
 * plugin or the game's own TerrainOp, and reads MineRock5 hit areas by reflection. On the sending
 * side, SendBeam packs the beam's end point, width and concentrated flag. On the receiving side,
 * OnBeam attaches an IsazPeerView to that player, and the view's Update eases toward the latest
 * end point until packets stop for longer than Timeout. IsazShape.Apply and Smooth go through
 * IsazTerrain.Active, which picks a backend lazily on first use. After one voxel failure,
 * VoxFailed switches every later edit to vanilla for the rest of the session.
 */
using HarmonyLib;
using MagiaRuniczna;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RuneOfIsaz
{
    // =========================================================================
    // ISAZ PEER SYNC — a remote player's view of another player's Isaz beam.
    // =========================================================================
    internal class IsazPeerView : MonoBehaviour
    {
        /// <summary>
        /// Seconds of silence after which Update hides the beam, so the sender has to resend more
        /// often than this to keep it visible.
        /// </summary>
        private const float Timeout = 0.35f;

        /// <summary>
        /// One beam per viewed player, owned by this component and released in OnDestroy.
        /// </summary>
        private readonly MiningBeam _beam = new MiningBeam();
        private Player _player;
        private Vector3 _end;           // where the sender's beam ends — SMOOTHED, so a periodic
        private Vector3 _endTarget;     // update reads as motion instead of steps.
        private float _width = 0.5f;
        private bool _concentrated;
        private float _lastHeard = -99f;
        /// <summary>
        /// True while the beam is drawn; OnBeam reads it to snap rather than ease on the first
        /// packet after a silence.
        /// </summary>
        private bool _on;

        internal static void RegisterHandlers()
        {
            // Routes incoming IsazBeam packets to OnBeam.
            MagiaRuniczna.MagiaPeerFx.Register(MagiaRuniczna.MagiaPeerFx.Kind.IsazBeam, OnBeam);
        }

        internal static void SendBeam(Player p, Vector3 end, float width, bool concentrated)
        {
            // The field order end, width, concentrated has to match the read order in OnBeam
            // exactly.
            ZPackage pkg = MagiaRuniczna.MagiaPeerFx.Begin(MagiaRuniczna.MagiaPeerFx.Kind.IsazBeam);
            pkg.Write(end);
            pkg.Write(width);
            pkg.Write(concentrated);
            MagiaRuniczna.MagiaPeerFx.Send(p, pkg);
        }

        /// <summary>
        /// Reads the fields in sending order, adds the view to the sender's object the first time,
        /// and only stores values; drawing and timeout handling happen in Update.
        /// </summary>
        private static void OnBeam(Player p, ZPackage pkg)
        {
            Vector3 end = pkg.ReadVector3();
            float width = pkg.ReadSingle();
            bool conc = pkg.ReadBool();
            IsazPeerView v = ((Component)p).GetComponent<IsazPeerView>();
            if ((UnityEngine.Object)v == (UnityEngine.Object)null)
            {
                v = ((Component)p).gameObject.AddComponent<IsazPeerView>();
                v._player = p;
            }
            // When _on is false (a fresh view, or one that timed out), the smoothed end jumps
            // straight to the packet's point instead of sliding from a stale position.
            if (!v._on) { v._end = end; }          // first packet: no rubber band from the origin
            v._endTarget = end;
            v._width = width;
            v._concentrated = conc;
            // Refreshes the timeout window Update checks against.
            v._lastHeard = Time.time;
        }

        private void Update()
        {
            // Covers a view that was added without going through OnBeam by taking the Player from
            // the same object.
            if ((UnityEngine.Object)_player == (UnityEngine.Object)null)
            {
                _player = ((Component)this).GetComponent<Player>();
            }
            // Draws only while the player exists, is alive and was heard within Timeout. The Lerp
            // factor 1 - exp(-14·dt) does not depend on frame rate: at 60 fps it is about 0.21 per
            // frame, and two such frames give 0.37, the same as one 30 fps frame.
            if ((UnityEngine.Object)_player != (UnityEngine.Object)null &&
                !((Character)_player).IsDead() &&
                Time.time - _lastHeard < Timeout)
            {
                // Exponential smoothing towards the last received end point.
                _end = Vector3.Lerp(_end, _endTarget, 1f - Mathf.Exp(-Time.deltaTime * 14f));
                // A drawing exception is logged and swallowed, and _on is still set, so the
                // component keeps running.
                try { _beam.ShowRemote(_player, _end, _width, _concentrated); }
                catch (Exception ex) { MagiaLog.Site("RuneOfIsaz/IsazPeerView.Update#1", ex); }
                _on = true;
            }
            else if (_on)
            {
                // Reached only on the transition from shown to hidden, because _on is cleared
                // right after, so Stop runs once per silence.
                try { _beam.Stop(); }
                catch (Exception ex) { MagiaLog.Site("RuneOfIsaz/IsazPeerView.Update#2", ex); }
                _on = false;
            }
        }

        // The beam must not stay in the world once the component is gone.
        private void OnDestroy()
        {
            // Releases the beam's resources when the player object or this component is destroyed.
            try { _beam.Dispose(); }
            catch (Exception ex) { MagiaLog.Site("IsazPeerView.Update#1", ex); }
        }
    }

    // =========================================================================
    // ISAZ SHAPE.  Brush mode and radius for carving and smoothing terrain.
    // =========================================================================
    internal static class IsazShape
    {
        /// <summary>
        /// Shared by every caller and clamped lazily by Current whenever a level is supplied.
        /// </summary>
        private static float _radius = 1f;
        /// <summary>
        /// Kept in 0..3 by Cycle, which wraps at both ends.
        /// </summary>
        internal static int Index;  // 0 = Wiązka, 1 Rzeźbienie, 2 Wygładzanie, 3 Dokładanie

        internal static string Label()
        {
            // Any index other than 1, 2 or 3 falls through to the default label.
            if (Index == 1) { return "Rzeźbienie"; }
            if (Index == 2) { return "Wygładzanie"; }
            if (Index == 3) { return "Dokładanie"; }
            return "Wiązka";
        }

        internal static void Cycle(int step)
        {
            // Only the sign of step matters, and zero counts as backwards. For example, Index 3
            // with step +1 gives 4, which wraps to 0.
            int i = Index + (step > 0 ? 1 : -1);
            if (i < 0) { i = 3; }
            if (i > 3) { i = 0; }
            Index = i;
        }

        internal static float Current(int level)
        {
            // If the level's maximum is below the minimum, the range collapses to the minimum. The
            // clamped value is written back, so a lower level permanently shrinks the stored
            // radius.
            float mn = RuneOfIsazPlugin.ShapeMinFor();
            float mx = RuneOfIsazPlugin.ShapeMaxFor(level);
            if (mx < mn) { mx = mn; }
            _radius = Mathf.Clamp(_radius, mn, mx);
            return _radius;
        }

        // Brush adjustment. Returns true if the stored value actually changed.
        internal static bool Nudge(int step, int level)
        {
            // Both readings are clamped, so a move past a bound reports no change. Example: min 1,
            // max 3, radius 3, step +1 gives 3 + delta, clamped back to 3, so the result is false.
            float before = Current(level);
            float delta = RuneOfIsazPlugin.ShapeStepFor();
            _radius = before + (step > 0 ? delta : -delta);
            return Mathf.Abs(Current(level) - before) > 0.001f;
        }

        // Terrain writes go through the active backend (see IsazTerrain).
        internal static bool Simple { get { return IsazTerrain.Active.Simple; } }

        /// <summary>
        /// Passes straight through to the current backend; the first call through Active triggers
        /// backend detection.
        /// </summary>
        internal static bool Apply(Vector3 point, Vector3 normal, float radius, bool remove, out string message)
        {
            return IsazTerrain.Active.Ball(point, normal, radius, remove, out message);
        }

        internal static bool Smooth(Vector3 point, Vector3 normal, float radius, float strength, out string message)
        {
            return IsazTerrain.Active.Smooth(point, normal, radius, strength, out message);
        }

        // AIM-DRIVEN: raycast along the camera's forward ray; the nearest hit within
        // reach that is neither a character nor a build piece wins. On a miss the
        // player's position and an upward normal are returned with false.
        internal static bool Aim(Player p, int level, out Vector3 point, out Vector3 normal)
        {
            // Defaults are assigned first so the out values are valid on every return path,
            // including a miss.
            point = ((Component)p).transform.position;
            normal = Vector3.up;

            float range = 12f;
            // Reach is never below 6; if RangeFor throws, the default 12 is kept.
            try { range = Mathf.Max(6f, RuneOfIsazPlugin.RangeFor(level)); }
            catch (Exception ex) { MagiaLog.Site("IsazShape.Aim#1", ex); }

            GameCamera cam = GameCamera.instance;
            if ((UnityEngine.Object)cam == (UnityEngine.Object)null) { return false; }          // not aiming (menu/death)
            Transform cT = ((Component)cam).transform;
            // Cast from the camera across all layers, ignoring triggers; the 6 extra units only
            // widen the search, since reach is checked per hit against the player's position
            // below.
            int n = Physics.RaycastNonAlloc(cT.position, cT.forward, s_aimHits, range + 6f,
                                            -1, QueryTriggerInteraction.Ignore);
            // At most 128 hits are seen. RaycastNonAlloc returns them unordered, so the loop finds
            // the nearest by itself.
            RaycastHit[] hits = s_aimHits;

            float best = float.MaxValue; bool any = false;
            Vector3 origin = ((Component)p).transform.position;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                Collider c = h.collider;
                if ((UnityEngine.Object)c == (UnityEngine.Object)null) { continue; }
                // Skips any character, including the caster.
                if ((UnityEngine.Object)((Component)c).GetComponentInParent<Character>() != (UnityEngine.Object)null) { continue; } // ignore self/anything
                if ((UnityEngine.Object)((Component)c).GetComponentInParent<Piece>() != (UnityEngine.Object)null) { continue; }       // aim at terrain/world, not a build piece
                // Example: with range 10, a hit 10.5 from the player passes and one at 10.7 is
                // dropped.
                if (Vector3.Distance(h.point, origin) > range + 0.6f) { continue; }         // edit reach
                if (h.distance >= best) { continue; }                                        // nearest-along-ray wins
                best = h.distance; point = h.point;
                // A degenerate normal is replaced by straight up.
                normal = h.normal.sqrMagnitude > 0.01f ? h.normal : Vector3.up;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Reused on every call so aiming allocates nothing.
        /// </summary>
        private static readonly RaycastHit[] s_aimHits = new RaycastHit[128];
    }

    // =========================================================================
    // ISAZ TERRAIN BACKEND SEAM.
    // When Voxheim is present and not disabled in the config, terrain edits go
    // through its voxels; one Voxheim failure falls back to the vanilla carve for
    // the rest of the session, with a single log line.
    // =========================================================================
    internal static class IsazTerrain
    {
        /// <summary>
        /// Null until the first Detect; after that it is the cached choice.
        /// </summary>
        private static IIsazTerrain s_active;
        /// <summary>
        /// Set only by VoxFailed and never cleared, so the voxel path stays off for the session.
        /// </summary>
        private static bool s_voxBroken;
        internal static readonly IIsazTerrain Vanilla = new IsazVanillaBackend();
        internal static int Detections;

        /// <summary>
        /// Detects on first access and caches the result afterwards.
        /// </summary>
        internal static IIsazTerrain Active { get { return s_active ?? Detect("pierwsze użycie"); } }

        // The disable escape: Uzywaj Voxheim = ZawszeWanilia.
        internal static bool ForceVanilla
        {
            // A missing config entry or an exception counts as not forced, which leaves the voxel
            // path allowed.
            get { try { return RuneOfIsazPlugin.UseVoxheim != null && RuneOfIsazPlugin.UseVoxheim.Value == RuneOfIsazPlugin.VoxheimMode.ZawszeWanilia; } catch (Exception ex) { MagiaLog.Site("IsazTerrain.L34", ex); return false; } }
        }

        // Logs one line when the chosen backend changes.
        internal static IIsazTerrain Detect(string when)
        {
            Detections++;
            // Vanilla is the default; the voxel backend is chosen only when it is not broken, not
            // forced off, and binds successfully.
            IIsazTerrain pick = Vanilla;
            if (!s_voxBroken && !ForceVanilla)
            {
                IsazVoxBackend vox = IsazVoxBackend.Instance;
                if (vox.TryBind()) { pick = vox; }
            }
            // Logs only when the pick differs from the cached one, so repeated detections with the
            // same result stay silent.
            bool changed = pick != s_active;
            s_active = pick;
            if (changed)
            {
                RuneOfIsazPlugin.Log.LogInfo("Isaz: teren idzie przez " + pick.Name + " (" + when + ")." +
                    (ForceVanilla ? " Ustawienie UzywajVoxheim = ZawszeWanilia." : ""));
            }
            return pick;
        }

        internal static void VoxFailed(string what, Exception ex)
        {
            // One-shot: later failures return here, so the warning appears once.
            if (s_voxBroken) { return; }
            s_voxBroken = true;
            // Pinning Active to vanilla stops further detection, and s_voxBroken keeps any later
            // Detect away from the voxel path.
            s_active = Vanilla;
            RuneOfIsazPlugin.Log.LogWarning("Isaz: Voxheim zawiódł (" + what + "): " +
                (ex?.InnerException?.Message ?? ex?.Message) + ". Do końca gry teren idzie zwykłą drogą gry.");
        }
    }

    // The common contract: carve/raise or smooth around a point; the message is
    // the user-facing text when the edit was refused.
    internal interface IIsazTerrain
    {
        string Name { get; }
        bool Simple { get; }
        /// <summary>
        /// remove true carves and false raises; the result reports success, and message carries the
        /// refusal text.
        /// </summary>
        bool Ball(Vector3 point, Vector3 normal, float radius, bool remove, out string message);
        bool Smooth(Vector3 point, Vector3 normal, float radius, float strength, out string message);
    }

    // THE CARVE WITHOUT VOXHEIM — vanilla TerrainOp settings.
    internal sealed class IsazVanillaBackend : IIsazTerrain
    {
        /// <summary>
        /// Together with the 0.3 floor, this bounds every vanilla radius. For example, 12 becomes
        /// 10 and 0.1 becomes 0.3.
        /// </summary>
        internal const float MaxRadius = 10f;

        public string Name { get { return "zwykłą drogę gry (bez Voxheim)"; } }
        public bool Simple { get { return true; } }

        public bool Ball(Vector3 point, Vector3 normal, float radius, bool remove, out string message)
        {
            message = null;
            float r = Mathf.Clamp(radius, 0.3f, MaxRadius);
            if (remove)
            {
                // Refuses to dig below the maximum depth; if the depth check throws, the dig
                // proceeds.
                try { if (Heightmap.AtMaxLevelDepth(point)) { message = "Głębiej już się nie da."; return false; } }
                catch (Exception ex) { MagiaLog.Site("IsazTerrain.Ball#1", ex); }
                return TerrainDig.SpawnWith(Player.m_localPlayer, point, r, delegate(TerrainOp.Settings s)
                {
                    // Digging lowers by r over radius r, smooths over 1.15r and paints dirt over
                    // r. For example, r = 2 gives delta -2, smooth radius 2.3 and paint radius 2.
                    s.m_raise = true; s.m_raiseRadius = r; s.m_raiseDelta = -r; s.m_raisePower = 0.75f;
                    s.m_smooth = true; s.m_smoothRadius = r * 1.15f; s.m_smoothPower = 3f;
                    s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = r; s.m_paintStrength = 0.5f;
                }, out message);
            }
            return TerrainDig.SpawnWith(Player.m_localPlayer, point, r, delegate(TerrainOp.Settings s)
            {
                // Raising lifts by 0.6r and paints more narrowly and weakly than digging; for
                // example, r = 2 raises by 1.2 with paint radius 1.6.
                s.m_raise = true; s.m_raiseRadius = r; s.m_raiseDelta = r * 0.6f; s.m_raisePower = 0.75f;
                s.m_smooth = true; s.m_smoothRadius = r * 1.15f; s.m_smoothPower = 3f;
                s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = r * 0.8f; s.m_paintStrength = 0.4f;
            }, out message);
        }

        public bool Smooth(Vector3 point, Vector3 normal, float radius, float strength, out string message)
        {
            // Only smooths, with no height change and no paint; the strength is raised to at least
            // 1 to become the smoothing power.
            float r = Mathf.Clamp(radius, 0.3f, MaxRadius);
            return TerrainDig.SpawnWith(Player.m_localPlayer, point, r, delegate(TerrainOp.Settings s)
            {
                s.m_raise = false; s.m_raiseDelta = 0f;
                s.m_smooth = true; s.m_smoothRadius = r; s.m_smoothPower = Mathf.Max(1f, strength);
                s.m_paintCleared = false; s.m_paintRadius = 0f; s.m_paintStrength = 0f;
            }, out message);
        }
    }

    // THE CARVE AS VOXELS: CarverApply for carving, SculptApply (Blend) for
    // smoothing, both bound by reflection; any failure falls back to vanilla.
    internal sealed class IsazVoxBackend : IIsazTerrain
    {
        /// <summary>
        /// BepInEx plugin id that TryBind looks up before searching the loaded assemblies.
        /// </summary>
        public const string Guid = "com.bogey.voxheim";
        /// <summary>
        /// A single shared instance, so the reflected bindings are resolved once and reused.
        /// </summary>
        internal static readonly IsazVoxBackend Instance = new IsazVoxBackend();
        private MethodInfo _apply;
        private MethodInfo _smooth;
        /// <summary>
        /// Boxed enum values parsed in TryBind and passed as reflected arguments.
        /// </summary>
        private object _sphere;
        private object _blend;

        /// <summary>
        /// The name shows whether the Blend smoothing mode was found.
        /// </summary>
        public string Name { get { return _blend == null ? "Voxheim (bez wygładzania)" : "Voxheim"; } }
        public bool Simple { get { return false; } }
        internal bool Bound { get { return _apply != null; } }

        public bool Ball(Vector3 point, Vector3 normal, float radius, bool remove, out string message)
        {
            message = null;
            try
            {
                // Invoke writes out and ref results back into the argument array, which is why
                // a[6] is read after the call as the refusal message.
                object[] a = { point, normal, radius, _sphere, 0f, remove, null, 0ul };
                bool ok = (bool)_apply.Invoke(null, a);
                message = a[6] as string;
                return ok;
            }
            catch (Exception ex) { IsazTerrain.VoxFailed("rzeźbienie", ex); return IsazTerrain.Vanilla.Ball(point, normal, radius, remove, out message); }
        }

        public bool Smooth(Vector3 point, Vector3 normal, float radius, float strength, out string message)
        {
            message = null;
            // Missing smoothing support falls back per call without marking the voxel path broken.
            if (_smooth == null || _blend == null) { return IsazTerrain.Vanilla.Smooth(point, normal, radius, strength, out message); }
            try
            {
                object[] a = { point, normal, radius, _sphere, 0f, _blend, strength, null };
                bool ok = (bool)_smooth.Invoke(null, a);
                // As in Ball, the message comes back through the array slot written by Invoke.
                message = a[7] as string;
                return ok;
            }
            catch (Exception ex) { IsazTerrain.VoxFailed("wygładzanie", ex); return IsazTerrain.Vanilla.Smooth(point, normal, radius, strength, out message); }
        }

        // Binds the Voxheim methods by name/shape (anything not found makes the
        // caller fall back to vanilla).
        internal bool TryBind()
        {
            // A completed bind is cached; an incomplete one repeats the whole search each time
            // Detect runs.
            if (_apply != null) { return true; }
            try
            {
                // Needs the plugin registered and both of its assemblies loaded; otherwise it
                // returns false without marking anything broken.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) { return false; }
                Assembly vu = null, vc = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string name = a.GetName().Name;
                    if (name == "Voxheim") { vu = a; }
                    else if (name == "Voxheim.Core") { vc = a; }
                }
                if (vu == null || vc == null) { return false; }
                Type tZone = vu.GetType("Voxheim.Unity.VoxelZone");
                Type tBrush = vc.GetType("Voxheim.Core.BrushShape");
                if (tZone == null || tBrush == null) { return false; }
                MethodInfo[] methods = tZone.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo apply = null, smooth = null;
                foreach (MethodInfo m in methods)
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // Methods are matched by name, parameter count and a few parameter types
                    // rather than a full signature, and the first match of each wins.
                    if (apply == null && m.Name == "CarverApply" && ps.Length == 8 &&
                        ps[2].ParameterType == typeof(float) && ps[5].ParameterType == typeof(bool)) { apply = m; }
                    if (smooth == null && m.Name == "SculptApply" && ps.Length == 8 &&
                        ps[2].ParameterType == typeof(float) && ps[6].ParameterType == typeof(float)) { smooth = m; }
                }
                if (apply == null) { return false; }
                object blend = null;
                // Blend is parsed from the enum type of SculptApply's sixth parameter; a failure
                // here disables only smoothing.
                if (smooth != null) { try { blend = Enum.Parse(smooth.GetParameters()[5].ParameterType, "Blend"); } catch (Exception ex) { MagiaLog.Site("IsazVoxBackend.L92", ex); blend = null; } }
                _sphere = Enum.Parse(tBrush, "Sphere");
                _smooth = smooth;
                _blend = blend;
                // _apply is assigned last because a non-null _apply is what marks the bind as
                // complete, and the other fields are set before it.
                _apply = apply;
                return true;
            }
            catch (Exception ex) { IsazTerrain.VoxFailed("wiązanie", ex); return false; }
        }
    }

    // =========================================================================
    // Reflection helpers over MineRock5 hit areas.
    // =========================================================================
    internal static class MineRock5Util
    {
        private static Func<MineRock5, Collider, int> _getAreaIndex;
        private static FieldInfo _hitAreas, _areaCollider, _areaHealth;
        private static bool _init;

        private static void Ensure()
        {
            // _init is set before the try, so a failed setup is not retried and callers then get
            // their default results.
            if (_init) { return; }
            _init = true;
            try
            {
                MethodInfo gai = AccessTools.Method(typeof(MineRock5), "GetAreaIndex", new Type[] { typeof(Collider) }, null);
                // A typed delegate avoids a reflection Invoke on every call.
                if (gai != null) { _getAreaIndex = AccessTools.MethodDelegate<Func<MineRock5, Collider, int>>(gai); }
                _hitAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
            }
            catch (Exception ex) { RuneOfIsazPlugin.Log.LogWarning("MineRock5Util init: " + ex.Message); }
        }

        /// <summary>
        /// Returns -1 for null inputs, an unresolved method, or an exception.
        /// </summary>
        internal static int AreaIndex(MineRock5 mr5, Collider c)
        {
            Ensure();
            if ((UnityEngine.Object)mr5 == (UnityEngine.Object)null || (UnityEngine.Object)c == (UnityEngine.Object)null || _getAreaIndex == null) { return -1; }
            try { return _getAreaIndex(mr5, c); }
            catch (Exception ex) { MagiaLog.Site("MiningBeam.L1034", ex); return -1; }
        }

        // Nearest ALIVE hit-area collider to a point.
        internal static Collider NearestAliveArea(MineRock5 mr5, Vector3 point)
        {
            Ensure();
            if ((UnityEngine.Object)mr5 == (UnityEngine.Object)null || _hitAreas == null) { return null; }
            IList list = null;
            // Read as a non-generic IList because the element type is not referenced here.
            try { list = _hitAreas.GetValue(mr5) as IList; }
            catch (Exception ex) { MagiaLog.Site("MiningBeam.NearestAliveArea#1", ex); }
            if (list == null) { return null; }
            Collider best = null; float bestD = float.MaxValue;
            foreach (object area in list)
            {
                if (area == null) { continue; }
                // Field lookups come from the first non-null element's runtime type and are reused
                // for all later areas and calls.
                if (_areaCollider == null) { _areaCollider = AccessTools.Field(area.GetType(), "m_collider"); _areaHealth = AccessTools.Field(area.GetType(), "m_health"); }
                // Health defaults to 1, so an area without a readable health field counts as
                // alive.
                Collider c = null; float h = 1f;
                try { c = _areaCollider?.GetValue(area) as Collider; if (_areaHealth != null) { h = Convert.ToSingle(_areaHealth.GetValue(area)); } }
                catch (Exception ex) { MagiaLog.Site("MiningBeam.L1060", ex); continue; }
                // Skips areas with no collider, with health at or below zero, or that are inactive
                // in the hierarchy.
                if ((UnityEngine.Object)c == (UnityEngine.Object)null || h <= 0f || !((Component)c).gameObject.activeInHierarchy) { continue; }
                // Squared distance to the nearest point of the collider's axis-aligned bounds; a
                // point inside the bounds gives 0.
                float d = (c.bounds.ClosestPoint(point) - point).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }
    }
}
