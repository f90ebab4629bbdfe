/*
 * Fits a circle pillar onto a steep surface and keeps its visuals lying in that surface's plane.
 * Awake reads a synced normal, lift and visual offset from the pillar's ZDO. When no normal is
 * stored, the owner of a fresh pillar probes the camera aim and stores a steep result. Steep
 * pillars join the static All registry. LateUpdate rescans the pillar's children once a second,
 * then each frame reposes colliderless children, rebuilds ring lines, places orbs and signs at the
 * glyph point and keeps bulky renderers off. Static helpers let other code find steep pillars,
 * remap or face glyphs onto them, and read this frame's aim hit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    // Steep-surface fit for the circle. A synced normal turns the pillar's
    // visuals as one: children, ring lines, glyph orbs and signs are laid onto
    // the surface plane, and renderers too bulky for the plane are hidden.
    public sealed class MagiaSurfaceCircle : MonoBehaviour
    {
        /// <summary>
        /// Registry of steep pillars only: Awake adds, release and OnDestroy remove, and TryFind
        /// and GlyphRemap prune destroyed entries while walking it backwards.
        /// </summary>
        internal static readonly List<MagiaSurfaceCircle> All = new List<MagiaSurfaceCircle>();
        // Scratch list for the transforms under the pillar, filled on each scan.
        private static readonly List<Transform> s_all = new List<Transform>();
        // Whole-name only.
        internal static readonly string[] SignNames = { "GeboZnak", "DagazZnak", "LaguzGlyph", "Runa", "EitrLabel" };
        /// <summary>
        /// Stays up, meaning flat, unless Awake finds a steep normal; WorldNormal rotates it by the
        /// pillar's rotation.
        /// </summary>
        internal Vector3 LocalNormal { get; private set; } = Vector3.up;
        /// <summary>
        /// Holds this default until the first footprint scan in LateUpdate replaces it.
        /// </summary>
        internal float GlyphLift { get; private set; } = 0.03f;
        internal bool Steep { get; private set; }
        /// <summary>
        /// Last pose written to each child, so an untouched child is not rotated by q again on the
        /// next frame.
        /// </summary>
        private readonly Dictionary<Transform, Pose> _set = new Dictionary<Transform, Pose>();
        private readonly List<Transform> _kids = new List<Transform>();
        private readonly List<RuneGlyphOrb> _orbs = new List<RuneGlyphOrb>();
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private readonly List<Renderer> _hide = new List<Renderer>();
        private readonly List<Transform> _signs = new List<Transform>();
        /// <summary>
        /// Reusable position buffer per ring line, reallocated only when the line's point count
        /// changes.
        /// </summary>
        private readonly Dictionary<LineRenderer, Vector3[]> _lineBuf =
            new Dictionary<LineRenderer, Vector3[]>();
        // Pose left by our own write, so a still line can skip GetPositions
        // each frame instead of comparing the whole copy.
        private readonly Dictionary<LineRenderer, Vector3> _lineMark =
            new Dictionary<LineRenderer, Vector3>();
        private ZNetView _nv;
        /// <summary>
        /// Case-sensitive substring test; CollectHanging hides every renderer whose name passes it.
        /// </summary>
        internal static bool HangingName(string n) => n != null && n.IndexOf("Iskra", StringComparison.Ordinal) >= 0;
        /// <summary>
        /// Diagnostic counters shared by all pillars; they only grow, except Hidden, which keeps
        /// the largest hide list seen.
        /// </summary>
        internal static int Probed, Steeps, Hidden, Flattened, LineFlats;
        internal static int FootProbes, VisualProbes;
        internal static float LastGlyphLift, MaxGlyphLift, LastVisual;
        /// <summary>
        /// Time.time of the next child rescan; it starts at zero, so the first steep LateUpdate
        /// scans at once.
        /// </summary>
        private float _scanAt;
        // One bump per foot sample; NaN where nothing was hit.
        private readonly List<float> _bumps = new List<float>();
        /// <summary>
        /// Cached plane offset per child, cleared on each rescan so a changed line width is
        /// measured again.
        /// </summary>
        private readonly Dictionary<Transform, float> _kidOff = new Dictionary<Transform, float>();
        /// <summary>
        /// Zero means not built yet; Probe and MeasureFootprint build it lazily from the same layer
        /// names.
        /// </summary>
        private static int s_mask;

        internal Vector3 WorldNormal => transform.rotation * LocalNormal;
        internal float Lift { get; private set; }
        internal float Visual { get; private set; }
        /// <summary>
        /// Recomputed on every read from the pillar's position and up axis plus Lift, the normal
        /// and Visual, so moving the pillar moves the point.
        /// </summary>
        internal Vector3 SurfacePoint =>
            MagiaSurfaceRules.SurfacePointAt(transform.position, transform.rotation * Vector3.up,
                Lift, WorldNormal, Visual);

        // Hovers a lift above the surface that backs the glyph.
        internal Vector3 GlyphWorld => SurfacePoint + WorldNormal * GlyphLift;

        /// <summary>
        /// LookRotation(-normal, up) points the glyph's forward into the surface, with up taken
        /// from a basis built against world forward.
        /// </summary>
        internal Quaternion GlyphRotation
        {
            get
            {
                MagiaSurfaceRules.Basis(WorldNormal, Vector3.forward, out _, out Vector3 up);
                return Quaternion.LookRotation(-WorldNormal, up);
            }
        }

        // Drops the surface fit of a pillar and clears its synced normal.
        internal static void ReleasePillar(GameObject go)
        {
            if (go == null) return;
            MagiaSurfaceCircle mc = go.GetComponent<MagiaSurfaceCircle>();
            if (mc == null) return;
            mc.ReleasePillarSelf();
        }

        /// <summary>
        /// Only steep pillars were registered, so removal is tied to Steep. Hidden renderers are
        /// turned back on before the list is cleared, and the pillar returns to a flat, zero-lift
        /// state.
        /// </summary>
        private void ReleasePillarSelf()
        {
            if (Steep) All.Remove(this);
            Steep = false;
            foreach (Renderer r in _hide)
                if (r != null) r.enabled = true;
            _hide.Clear();
            LocalNormal = Vector3.up; Lift = 0f; Visual = 0f;
            // The old normal must not survive into the next use of the pillar.
            try
            {
                // A zero normal is what Awake treats as nothing stored (sqrMagnitude below 0.01),
                // so a later load can probe afresh.
                ZDO o = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                if (o != null) { o.Set("mr_srf_n", Vector3.zero); o.Set("mr_srf_h", 0f); o.Set("mr_srf_v", 0f); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSurfaceCircle.ReleasePillar", e); }
        }

        // The anchor lives on its own property keys (CircleLifetime).
        private bool PillarAnchored
        {
            get
            {
                // Any failure reading the anchor counts as not anchored.
                try { return CircleLifetime.IsPillarAnchored(_nv != null && _nv.IsValid() ? _nv.GetZDO() : null); }
                catch (Exception e) { MagiaLog.Site("MagiaSurfaceCircle.PillarAnchored", e); return false; }
            }
        }

        // Owner probes only a fresh pillar and writes the synced ZDO. Peers read
        // that normal.
        private void Awake()
        {
            try
            {
                _nv = GetComponent<ZNetView>();
                ZDO z = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                if (z == null) return;
                // An anchored pillar stays flat and is never registered.
                if (CircleLifetime.IsPillarAnchored(z)) { Steep = false; LocalNormal = Vector3.up; return; }
                Vector3 n = z.GetVec3("mr_srf_n", Vector3.zero);
                float h = z.GetFloat("mr_srf_h", 0f);
                float v = z.GetFloat("mr_srf_v", 0f);
                // Probes only when no normal is stored, MagiaSurfaceRules.FreshProbe accepts the
                // owner flag, data revision and birth time, and the camera probe itself succeeds.
                if (n.sqrMagnitude < 0.01f
                    && MagiaSurfaceRules.FreshProbe(_nv.IsOwner(), z.DataRevision,
                           z.GetLong("magia_born_ms", 0L))
                    && Probe(out n, out h, out v))
                {
                    // Only a steep result is written, so a flat probe leaves the ZDO at zero.
                    // Probed counts every successful probe either way.
                    if (MagiaSurfaceRules.Steep(n)) { z.Set("mr_srf_n", n); z.Set("mr_srf_h", h); z.Set("mr_srf_v", v); }
                    Probed++;
                }
                // Synced and local values are clamped alike: Visual to 0..0.19, Lift to 0..6.
                Visual = Mathf.Clamp(v, 0f, 0.19f);
                LocalNormal = MagiaSurfaceRules.Normal(n);
                Lift = Mathf.Clamp(h, 0f, 6f);
                // Steepness is judged on the result of MagiaSurfaceRules.Normal, not on the raw
                // stored vector.
                Steep = MagiaSurfaceRules.Steep(LocalNormal);
                if (!Steep) return;
                Steeps++;
                All.Add(this);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSurfaceCircle.Awake", e); }
        }

        // Camera ray: the aimed surface gives the normal the circle lies on.
        private bool Probe(out Vector3 n, out float h, out float v)
        {
            // Outputs stay at zero whenever the probe fails, so callers see no normal.
            n = Vector3.zero; h = v = 0f;
            // An anchored pillar is not probed.
            if (PillarAnchored) return false;
            GameCamera cam = GameCamera.instance;
            if (cam == null) return false;
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "vehicle");
            Transform t = cam.transform;
            // Ray of 120 units from the camera that ignores triggers.
            if (!Physics.Raycast(t.position, t.forward, out RaycastHit hit, 120f, s_mask, QueryTriggerInteraction.Ignore)) return false;
            // The hit must agree with the pillar's position via ProbeMatches, so aiming away from
            // the pillar yields nothing.
            if (!MagiaSurfaceRules.ProbeMatches(transform.position, hit.point)) return false;
            // A degenerate hit normal falls back to world up.
            n = hit.normal.sqrMagnitude > 0.01f ? hit.normal.normalized : Vector3.up;
            // Height of the pillar above the hit, never negative: pillar y 10.4 over a hit at y
            // 10.0 gives 0.4.
            h = Mathf.Max(0f, transform.position.y - hit.point.y);
            v = VisualLiftAt(hit.collider, hit.point, n, transform);
            return true;
        }

        // First OBB entry along -normal through point, over the renderers of
        // the hit object.
        internal static float VisualLiftAt(Collider col, Vector3 point, Vector3 n, Transform skip)
        {
            // The raw box entry goes through the VisualLift ceiling, and the result is also kept
            // in LastVisual.
            float lift = VisualEntryAt(col, point, n, skip);
            VisualProbes++;
            return LastVisual = MagiaSurfaceRules.VisualLift(lift, n);
        }

        // Raw contact before the visual ceiling.
        internal static float VisualEntryAt(Collider col, Vector3 point, Vector3 n, Transform skip)
        {
            // NaN means no renderer box was crossed.
            float lift = float.NaN;
            try
            {
                ZNetView root = col != null ? col.GetComponentInParent<ZNetView>() : null;
                if (root != null)
                {
                    // Fills the shared s_lift list with the active renderers under the networked
                    // root.
                    GetRends(root.gameObject);
                    foreach (Renderer r in s_lift)
                    {
                        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        // These renderer kinds are skipped because they have no mesh bounds here.
                        if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                        // The pillar's own renderers are skipped so it never lifts over itself.
                        if (skip != null && r.transform.IsChildOf(skip)) continue;
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        Bounds b;
                        if (mf != null && mf.sharedMesh != null) b = mf.sharedMesh.bounds;
                        else if (r is SkinnedMeshRenderer sr && sr.sharedMesh != null) b = sr.sharedMesh.bounds;
                        else continue;
                        Matrix4x4 l2w = r.transform.localToWorldMatrix;
                        // Matrix columns are the scaled local axes; their lengths are the scales,
                        // and a near-zero scale skips the renderer to avoid dividing by zero.
                        Vector3 rx = l2w.GetColumn(0), ry = l2w.GetColumn(1), rz = l2w.GetColumn(2);
                        float sx = rx.magnitude, sy = ry.magnitude, sz = rz.magnitude;
                        if (sx < 1e-5f || sy < 1e-5f || sz < 1e-5f) continue;
                        Vector3 ext = new Vector3(b.extents.x * sx, b.extents.y * sy, b.extents.z * sz);
                        // Unit axes, world center and world half extents describe the box that
                        // ObbEntry tests along the normal.
                        float d = MagiaSurfaceRules.ObbEntry(point, n, l2w.MultiplyPoint3x4(b.center),
                            rx / sx, ry / sy, rz / sz, ext);
                        // The deepest entry across all boxes wins: entries 0.05 and 0.12 give
                        // 0.12.
                        if (!float.IsNaN(d) && (float.IsNaN(lift) || d > lift)) lift = d;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSurfaceCircle.VisualLiftAt", e); }
            return lift;
        }

        // Probes around the glyph footprint to find how far the glyphs must
        // hover to clear what lies under them.
        private void MeasureFootprint()
        {
            // Footprint radius is the largest glyph quad radius or sign bounds extent, capped at
            // 1.5 below.
            float footR = 0f;
            foreach (RuneGlyphOrb o in _orbs)
                if (o != null && o.m_glyphs != null)
                    foreach (MeshRenderer g in o.m_glyphs)
                        if (g != null) footR = Mathf.Max(footR, QuadRadius(g.transform));
            foreach (Transform s in _signs)
                // The label floats by design.
                if (s != null && s.name != "EitrLabel")
                    foreach (Renderer r in s.GetComponentsInChildren<Renderer>(true))
                        if (r != null) footR = Mathf.Max(footR, r.bounds.extents.magnitude);
            footR = Mathf.Min(footR, 1.5f);
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "vehicle");
            Vector3 o0 = SurfacePoint, nrm = WorldNormal;
            float from = 0.6f;
            _bumps.Clear();
            // Each foot sample starts 0.6 above the plane and casts 1.2 down, so only hits within
            // 0.6 on either side of the plane count.
            for (int k = 0; k < MagiaSurfaceRules.FootCount; k++)
            {
                Vector3 foot = MagiaSurfaceRules.FootSample(o0, nrm, footR, k) + nrm * from;
                // At most eight hits are kept per ray; any beyond that are dropped by
                // RaycastNonAlloc.
                int n = Physics.RaycastNonAlloc(foot, -nrm, s_footHits, from * 2f, s_mask, QueryTriggerInteraction.Ignore);
                // Nearest foreign hit; own circle and characters filtered.
                float best = float.MaxValue;
                RaycastHit hit = default;
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = s_footHits[i];
                    if (h.collider == null) continue;
                    // The pillar's own colliders and any character are ignored, so only foreign
                    // geometry raises the glyphs.
                    if (h.collider.transform.IsChildOf(transform)) continue;
                    if (h.collider.GetComponentInParent<Character>() != null) continue;
                    if (h.distance >= best) continue;
                    best = h.distance; hit = h; any = true;
                }
                if (!any)
                {
                    _bumps.Add(float.NaN);
                    continue;
                }
                float v = VisualEntryAt(hit.collider, hit.point, nrm, transform);
                // Visual contact under a foot is clamped to 0..0.15, and NaN counts as zero.
                float vis = float.IsNaN(v) ? 0f : Mathf.Clamp(v, 0f, 0.15f);
                // Signed height of the hit above the plane plus its visual: a hit 0.1 above with
                // visual 0.05 gives a bump of 0.15.
                _bumps.Add(Vector3.Dot(hit.point - o0, nrm) + vis);
            }
            FootProbes++;
            // GlyphClear turns the radius and bump list, NaNs included, into the hover height.
            GlyphLift = MagiaSurfaceRules.GlyphClear(footR, _bumps);
            LastGlyphLift = GlyphLift;
            if (GlyphLift > MaxGlyphLift) MaxGlyphLift = GlyphLift;
        }

        /// <summary>
        /// Treats the glyph as a unit quad scaled by lossyScale and returns half its diagonal:
        /// scale 0.6 by 0.8 gives 0.5.
        /// </summary>
        private static float QuadRadius(Transform t)
        {
            Vector3 s = t.lossyScale;
            return 0.5f * Mathf.Sqrt(s.x * s.x + s.y * s.y);
        }

        // Half of the widest width of a strip. No sampling - the curve's own
        // keys bound it.
        internal static float HalfWidth(LineRenderer lr)
        {
            // With start 0.04, end 0.02 and a curve key of 1.5 at multiplier 0.04, the widest is
            // 0.06 and the result 0.03.
            if (lr == null) return 0f;
            float w = Mathf.Max(lr.startWidth, lr.endWidth);
            AnimationCurve c = lr.widthCurve;
            if (c != null)
                for (int k = 0; k < c.length; k++)
                    w = Mathf.Max(w, c.keys[k].value * lr.widthMultiplier);
            return 0.5f * w;
        }

        // Widest local-space line under a child, scaled to world units.
        private static float KidHalfWidth(Transform k)
        {
            // Only local-space lines count, each scaled by its largest absolute lossy scale
            // component; the shared s_kidLines list is overwritten on each call.
            float w = 0f;
            k.GetComponentsInChildren(true, s_kidLines);
            foreach (LineRenderer lr in s_kidLines)
                if (lr != null && !lr.useWorldSpace)
                    w = Mathf.Max(w, HalfWidth(lr)
                        * Mathf.Max(Mathf.Abs(lr.transform.lossyScale.x),
                            Mathf.Abs(lr.transform.lossyScale.y),
                            Mathf.Abs(lr.transform.lossyScale.z)));
            return w;
        }

        // Mesh colliders throw unless marked convex - a caster's own pieces are
        // not guaranteed to be.
        internal static Vector3 SafeClosest(Collider c, Vector3 p)
        {
            // A null collider returns the point itself; when ExactClosest refuses the collider
            // type, the nearest point on its bounds box is used.
            if (c == null) return p;
            MeshCollider mc = c as MeshCollider;
            return MagiaSurfaceRules.ExactClosest(
                c is BoxCollider || c is SphereCollider || c is CapsuleCollider,
                mc != null, mc != null && mc.convex)
                ? c.ClosestPoint(p) : c.bounds.ClosestPoint(p);
        }

        /// <summary>
        /// Shared scratch list overwritten by each GetRends call; it holds only active renderers.
        /// </summary>
        private static readonly List<Renderer> s_lift = new List<Renderer>();
        private static void GetRends(GameObject go)
        {
            s_lift.Clear(); go.GetComponentsInChildren(false, s_lift);
        }

        private static readonly List<Renderer> s_rends = new List<Renderer>();
        /// <summary>
        /// Capacity of eight hits per foot ray.
        /// </summary>
        private static readonly RaycastHit[] s_footHits = new RaycastHit[8];
        private static readonly List<LineRenderer> s_kidLines = new List<LineRenderer>();
        /// <summary>
        /// Grows to the largest local line read in CollectHanging and is never shrunk.
        /// </summary>
        private Vector3[] _lp = new Vector3[64];

        private void LateUpdate()
        {
            // Released once the pillar is anchored.
            if (PillarAnchored)
            {
                // Anchoring after the fact undoes the fit and clears the synced keys.
                if (Steep) ReleasePillarSelf();
                return;
            }
            if (!Steep) return;
            try
            {
                // Scanned once a second; a child turning on later is caught then.
                if (Time.time >= _scanAt)
                {
                    _scanAt = Time.time + 1f;
                    _kids.Clear();
                    for (int i = 0; i < transform.childCount; i++)
                    {
                        Transform k = transform.GetChild(i);
                        // Children with any non-trigger collider are left where they are; only
                        // colliderless children get flattened.
                        if (!Solid(k)) _kids.Add(k);
                    }
                    _orbs.Clear();
                    GetComponentsInChildren(true, _orbs);
                    _lines.Clear();
                    GetComponentsInChildren(true, _lines);
                    CollectHanging();
                    _kidOff.Clear();
                    MeasureFootprint();
                }
                Vector3 surf = SurfacePoint;
                Vector3 n = WorldNormal;
                MagiaSurfaceRules.Frame(n, out Vector3 side, out Vector3 f, out Vector3 t);
                // One rotation, built from the surface frame, turns every child's offset and
                // orientation onto the plane.
                Quaternion q = Quaternion.LookRotation(f, side);
                foreach (Transform k in _kids)
                {
                    // Orbs and signs are posed below.
                    if (k == null || k.GetComponent<RuneGlyphOrb>() != null || Array.IndexOf(SignNames, k.name) >= 0) continue;
                    // Same place and orientation as our last write -> nothing
                    // moved. Both tests so a spin never reads as still.
                    if (_set.TryGetValue(k, out Pose c)
                        && (k.position - c.position).sqrMagnitude < 1e-8f
                        && Quaternion.Angle(k.rotation, c.rotation) < 0.01f) continue;
                    // Offset from the surface point is rotated by q, then Flatten presses it onto
                    // the plane at the given height.
                    Vector3 d = k.position - surf;
                    // A bare light keeps a fixed offset from the plane.
                    bool flareOnly = k.GetComponent<Light>() != null && k.GetComponent<Renderer>() == null;
                    if (!flareOnly && !_kidOff.ContainsKey(k))
                        _kidOff[k] = MagiaSurfaceRules.LineOff(0.025f, KidHalfWidth(k));
                    Vector3 pos = MagiaSurfaceRules.Flatten(surf + q * d, surf, n, flareOnly ? 0.3f : _kidOff[k]);
                    // q is composed onto the child's current rotation, which is why the pose check
                    // above skips children already written.
                    k.SetPositionAndRotation(pos, q * k.rotation);
                    // Records the pose just written, so the next frame sees this child as still.
                    _set[k] = new Pose(k.position, k.rotation);
                    Flattened++;
                }
                Vector3 ring = MagiaSurfaceRules.RingCenter(surf, n);
                foreach (LineRenderer lr in _lines)
                {
                    // Only world-space looping lines with at least 24 points are treated as rings.
                    if (lr == null || !lr.useWorldSpace || !lr.loop || lr.positionCount < 24) continue;
                    int cnt = lr.positionCount;
                    // A ring still where we last put it is skipped.
                    if (_lineMark.TryGetValue(lr, out Vector3 last) && (lr.GetPosition(0) - last).sqrMagnitude < 1e-8f)
                        continue;
                    // The buffer is replaced only when the point count has changed.
                    if (!_lineBuf.TryGetValue(lr, out Vector3[] buf) || buf.Length != cnt)
                    {
                        buf = new Vector3[cnt]; _lineBuf[lr] = buf;
                    }
                    lr.GetPositions(buf);
                    // Mean XZ distance from the pillar is the ring radius.
                    double sum = 0;
                    for (int i = 0; i < cnt; i++)
                    {
                        float dx = buf[i].x - transform.position.x, dz = buf[i].z - transform.position.z;
                        sum += Math.Sqrt(dx * dx + dz * dz);
                    }
                    // Mean horizontal distance of the points from the pillar becomes the ring
                    // radius: points all 1.2 away give 1.2.
                    float r0 = (float)(sum / cnt);
                    // Lifted by half the line width.
                    Vector3 c = ring + n * (MagiaSurfaceRules.LineOff(0.02f, HalfWidth(lr)) - 0.02f);
                    for (int i = 0; i < cnt; i++)
                        buf[i] = MagiaSurfaceRules.RingPoint(c, n, r0, i, cnt);
                    lr.SetPositions(buf);
                    // First point of our own write, compared next frame to detect a still ring.
                    _lineMark[lr] = buf[0];
                    LineFlats++;
                }

                // Glyph point and facing are computed once per frame and shared by all orbs and
                // signs.
                Vector3 glyph = GlyphWorld;
                Quaternion face = GlyphRotation;
                foreach (RuneGlyphOrb o in _orbs)
                {
                    if (o == null) continue;
                    // Orbs are placed every frame with no stillness check.
                    o.transform.position = glyph;
                    if (o.m_glyphPivot != null)
                        o.m_glyphPivot.SetPositionAndRotation(glyph, face);
                }
                foreach (Transform s in _signs)
                {
                    if (s == null) continue;
                    bool label = s.name == "EitrLabel";
                    // Signs sit on the glyph point; the label hangs below it,
                    // turned around.
                    s.SetPositionAndRotation(
                        label ? glyph - face * Vector3.up * 0.55f : glyph,
                        label ? face * Quaternion.Euler(0f, 180f, 0f) : face);
                }
                // Hidden renderers stay off.
                foreach (Renderer r in _hide)
                    if (r != null && r.enabled) r.enabled = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSurfaceCircle.LateUpdate", e); }
        }

        /// <summary>
        /// Rebuilds the sign list and the hide list, inactive objects included, from the whole
        /// hierarchy under the pillar.
        /// </summary>
        private void CollectHanging()
        {
            _hide.Clear();
            _signs.Clear();
            GetComponentsInChildren(true, s_all);
            foreach (Transform t in s_all)
                if (t != transform && Array.IndexOf(SignNames, t.name) >= 0) _signs.Add(t);
            GetComponentsInChildren(true, s_rends);
            foreach (Renderer r in s_rends)
            {
                if (r == null) continue;
                // Anything under a glyph orb is never hidden.
                if (r.GetComponentInParent<RuneGlyphOrb>() != null) continue; // own particles, the glyph faces
                // A line is judged by its extent along the surface normal, not by
                // how long the strand is.
                if (r is LineRenderer lr)
                {
                    // World-space lines are left to the ring pass; only local lines outside signs
                    // with two or more points are measured.
                    if (!lr.useWorldSpace && !InSign(r.transform) && lr.positionCount >= 2)
                    {
                        if (_lp.Length < lr.positionCount) _lp = new Vector3[lr.positionCount];
                        int cnt = lr.GetPositions(_lp);
                        Vector3 lo = _lp[0], hi = _lp[0];
                        // Axis-aligned box of the line's points; its half size stands in for mesh
                        // extents.
                        for (int i = 1; i < cnt; i++) { lo = Vector3.Min(lo, _lp[i]); hi = Vector3.Max(hi, _lp[i]); }
                        if (!MagiaSurfaceRules.ThinEnough(Thickness(r.transform, (hi - lo) * 0.5f))) _hide.Add(r);
                    }
                    continue;
                }
                // Particles, trails and named hanging pieces are hidden without any size test.
                if (r is ParticleSystemRenderer || r is TrailRenderer || HangingName(r.name)) { _hide.Add(r); continue; }
                if (InSign(r.transform)) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // Without a mesh filter there are no bounds to test, so the renderer is hidden.
                if (mf == null || mf.sharedMesh == null) { _hide.Add(r); continue; }
                if (!MagiaSurfaceRules.ThinEnough(Thickness(r.transform, mf.sharedMesh.bounds.extents))) _hide.Add(r);
            }
            Hidden = Math.Max(Hidden, _hide.Count);
        }

        // Extent along the normal of the plane the renderer's top child row is
        // posed to.
        private float Thickness(Transform t, Vector3 ext)
        {
            // Walks up to the pillar's direct child. If that child is posed onto the surface,
            // thickness is taken along the surface normal, otherwise along the pillar's up.
            Transform row = t;
            while (row.parent != null && row.parent != transform) row = row.parent;
            Vector3 nrm = _set.ContainsKey(row) ? WorldNormal : transform.rotation * Vector3.up;
            Vector3 sc = t.lossyScale;
            // Projected box depth, twice the sum of |axis·normal| times extent times scale: a unit
            // cube with extents 0.5 aligned to the normal gives 1.0.
            return 2f * (Mathf.Abs(Vector3.Dot(t.right, nrm)) * ext.x * Mathf.Abs(sc.x)
                + Mathf.Abs(Vector3.Dot(t.up, nrm)) * ext.y * Mathf.Abs(sc.y)
                + Mathf.Abs(Vector3.Dot(t.forward, nrm)) * ext.z * Mathf.Abs(sc.z));
        }

        private bool InSign(Transform t)
        {
            // Walks the parents up to, but not including, the pillar root.
            for (; t != null && t != transform; t = t.parent)
                if (Array.IndexOf(SignNames, t.name) >= 0) return true;
            return false;
        }

        private static readonly List<Collider> s_cols = new List<Collider>();
        private static bool Solid(Transform t)
        {
            // Inactive children count, so a disabled collider still marks the child as solid.
            t.GetComponentsInChildren(true, s_cols);
            foreach (Collider c in s_cols)
                if (c != null && !c.isTrigger) return true;
            return false;
        }

        private void OnDestroy() => All.Remove(this);

        // Nearest steep pillar in XZ whose height band holds the point.
        internal static bool TryFind(Vector3 center, out MagiaSurfaceCircle found)
        {
            // Accepts pillars within a squared XZ distance of 0.1225 and a band from 7 below to
            // 0.5 above the pillar. The nearest wins, and on a tie the one with the higher index,
            // reached first by the backward walk, is kept.
            found = null;
            float best = float.MaxValue;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                MagiaSurfaceCircle c = All[i];
                if (c == null) { All.RemoveAt(i); continue; }
                Vector3 p = c.transform.position;
                float dx = p.x - center.x, dz = p.z - center.z;
                float d = dx * dx + dz * dz;
                if (d > 0.122499995f
                    || center.y > p.y + 0.5f
                    || center.y < p.y - 6f - 1f
                    || d >= best) continue;
                best = d; found = c;
            }
            return found != null;
        }

        // A glyph position near a steep pillar moves to that pillar's glyph
        // point; every other point is left alone.
        internal static int Remaps;
        /// <summary>
        /// Unlike TryFind, the first match in backward order is returned rather than the nearest,
        /// within a band from 0.6 below to 4 above the pillar.
        /// </summary>
        internal static Vector3 GlyphRemap(Vector3 glyph)
        {
            if (All.Count == 0) return glyph;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                MagiaSurfaceCircle c = All[i];
                if (c == null) { All.RemoveAt(i); continue; }
                Vector3 p = c.transform.position;
                float dx = p.x - glyph.x, dz = p.z - glyph.z;
                if (dx * dx + dz * dz > 0.122499995f
                    || glyph.y < p.y - 0.6f
                    || glyph.y > p.y + 4f) continue;
                Remaps++;
                return c.GlyphWorld;
            }
            return glyph;
        }

        // Turns a transform under a steep pillar to face along its surface.
        internal static bool FaceOnSurface(Transform t)
        {
            // Returns false with the rotation untouched when no steep pillar exists, the host is
            // flat or anchored, or none is found.
            if (All.Count == 0 || t == null) return false;
            MagiaSurfaceCircle host = t.GetComponentInParent<MagiaSurfaceCircle>();
            if (host == null || !host.Steep || host.PillarAnchored) return false;
            t.rotation = host.GlyphRotation;
            return true;
        }

        // On a steep aim the summoned floor comes from a down-ray; a hit too
        // sloped (normal.y < 0.6) falls back.
        internal static int SummonFloors;
        internal static Vector3 SummonFloor(Vector3 point, Vector3 normal, Vector3 fallback)
        {
            // A non-steep aim keeps its own point; a steep one casts 30 units down from
            // FloorProbeStart on the ground mask.
            if (!MagiaSurfaceRules.Steep(normal)) return point;
            try
            {
                if (Physics.Raycast(MagiaSurfaceRules.FloorProbeStart(point, normal), Vector3.down, out RaycastHit g, 30f, MagiaCasterKit.GroundMask, QueryTriggerInteraction.Ignore)
                    && g.normal.y >= 0.6f)
                {
                    SummonFloors++;
                    return g.point;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSurfaceCircle.SummonFloor", e); }
            // Reached when the ray misses, hits ground with normal.y below 0.6, or throws.
            return fallback;
        }

        // Aim hit noted this frame; it is only used within the same frame.
        private static Vector3 s_aimPoint, s_aimNormal;
        /// <summary>
        /// -1 means no aim has been noted yet.
        /// </summary>
        private static int s_aimFrame = -1;
        internal static void NoteAim(Vector3 point, Vector3 normal)
        {
            s_aimPoint = point; s_aimNormal = normal; s_aimFrame = Time.frameCount;
        }
        internal static bool AimSurface(Vector3 center, out Vector3 normal, out Vector3 surfacePoint)
        {
            normal = Vector3.up; surfacePoint = center;
            // Succeeds only for an aim noted in this very frame that is steep and matches the
            // center via ProbeMatches; otherwise the outputs stay up and center.
            if (s_aimFrame != Time.frameCount || !MagiaSurfaceRules.Steep(s_aimNormal)
                || !MagiaSurfaceRules.ProbeMatches(center, s_aimPoint)) return false;
            normal = s_aimNormal.normalized; surfacePoint = s_aimPoint;
            return true;
        }
    }
}
