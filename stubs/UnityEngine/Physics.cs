// The engine's stand-in (UnityEngine): Physics queries answered from the colliders that exist in the scene (sphere, box,
// capsule and mesh shapes in world space), the Collider family, Rigidbody (moved by its velocity each physics step
// unless kinematic; no gravity or collision response), RaycastHit, Collision.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider; internal Vector3 m_Point, m_Normal, m_Bary; internal float m_Distance; internal int m_Tri;
        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal; internal Collider m_This, m_Other;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
    }

    public class Collision
    {
        internal Collider m_Collider; internal ContactPoint[] m_Contacts = new ContactPoint[0]; internal Vector3 m_Velocity, m_Impulse;
        public Collider collider => m_Collider;
        public GameObject gameObject => m_Collider != null ? m_Collider.gameObject : null;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Vector3 relativeVelocity => m_Velocity;
        public Vector3 impulse => m_Impulse;
        public int contactCount => m_Contacts.Length;
    }

    public class Collider : Component
    {
        // Every collider made, so that queries look at colliders only.
        internal static readonly List<Collider> s_all = new List<Collider>();
        public Collider() { s_all.Add(this); }
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial("Default (Instance)"); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;
        public Bounds bounds { get { var b = WorldBounds(); return b; } }
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        // The shape: the first hit of a ray (origin o, unit direction d) widened by a radius, and the nearest point.
        internal virtual bool RayHit(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }
        internal virtual Vector3 Closest(Vector3 p) => transform.position;
        internal bool Live => !m_destroyed && m_enabled && gameObject != null && gameObject.activeInHierarchy;
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !RayHit(ray.origin, ray.direction, maxDistance, 0f, out float t, out var n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, m_Point = ray.origin + ray.direction * t, m_Normal = n, m_Distance = t };
            return true;
        }
        internal float MaxScale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var oc = o - c; float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            t = 0f;
            if (cc <= 0f) return false;                     // starts inside: no hit, as the engine's raycast
            float h = b * b - cc; if (h < 0f) return false;
            t = -b - (float)Math.Sqrt(h);
            return t >= 0f;
        }
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius => radius * MaxScale;
        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2f);
        internal override Vector3 Closest(Vector3 p) { var c = WorldCenter; var d = p - c; float r = WorldRadius; return d.magnitude <= r ? p : c + d.normalized * r; }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n)
        {
            var c = WorldCenter; n = Vector3.zero;
            if (!RaySphere(o, d, c, WorldRadius + inflate, out t)) return false;
            n = (o + d * t - c).normalized; return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() => Renderer.WorldBounds(transform, new Bounds(center, size));
        internal override Vector3 Closest(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p); var e = size * 0.5f; var a = center - e; var b = center + e;
            return transform.TransformPoint(Vector3.Max(a, Vector3.Min(b, l)));
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            var s = transform.lossyScale;
            var infl = new Vector3(inflate / Math.Max(1e-6f, Math.Abs(s.x)), inflate / Math.Max(1e-6f, Math.Abs(s.y)), inflate / Math.Max(1e-6f, Math.Abs(s.z)));
            var lo = transform.InverseTransformPoint(o); var ld = transform.InverseTransformVector(d);
            var a = center - size * 0.5f - infl; var b = center + size * 0.5f + infl;
            if (lo.x > a.x && lo.x < b.x && lo.y > a.y && lo.y < b.y && lo.z > a.z && lo.z < b.z) return false;
            float tmin = 0f, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f) { if (lo[i] < a[i] || lo[i] > b[i]) return false; continue; }
                float t1 = (a[i] - lo[i]) / ld[i], t2 = (b[i] - lo[i]) / ld[i]; float sg = -1f;
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false;
            // The local parameter is the world one, since the local direction is the world direction carried over.
            t = tmin; var ln = Vector3.zero; ln[axis] = sign;
            n = transform.TransformDirection(new Vector3(ln.x / Math.Max(1e-6f, s.x), ln.y / Math.Max(1e-6f, s.y), ln.z / Math.Max(1e-6f, s.z))).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Ends(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale; var axis = Vector3.zero; axis[direction] = 1f;
            float axisScale = Math.Abs(s[direction]), radScale = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            r = radius * radScale; float half = Math.Max(0f, height * axisScale / 2f - r);
            var c = transform.TransformPoint(center); var w = transform.TransformDirection(axis).normalized;
            a = c - w * half; b = c + w * half;
        }
        internal override Bounds WorldBounds() { Ends(out var a, out var b, out float r); var bb = new Bounds(a, Vector3.one * r * 2f); bb.Encapsulate(new Bounds(b, Vector3.one * r * 2f)); return bb; }
        internal override Vector3 Closest(Vector3 p) { Ends(out var a, out var b, out float r); var q = ClosestOnSegment(a, b, p); var d = p - q; return d.magnitude <= r ? p : q + d.normalized * r; }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n)
        {
            Ends(out var a, out var b, out float r); r += inflate; n = Vector3.zero; t = 0f;
            if ((Closest(o) - o).sqrMagnitude < 1e-12f && (o - ClosestOnSegment(a, b, o)).magnitude < r) return false;
            var ba = b - a; var oa = o - a; float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float best = float.PositiveInfinity;
            float A = baba - bard * bard;
            if (A > 1e-9f)
            {
                float B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - r * r * baba, h = B * B - A * C;
                if (h >= 0f) { float tc = (-B - (float)Math.Sqrt(h)) / A, y = baoa + tc * bard; if (tc >= 0f && y > 0f && y < baba) best = tc; }
            }
            if (RaySphere(o, d, a, r, out float t1)) best = Math.Min(best, t1);
            if (RaySphere(o, d, b, r, out float t2)) best = Math.Min(best, t2);
            if (float.IsPositiveInfinity(best)) return false;
            t = best; var p = o + d * t; n = (p - ClosestOnSegment(a, b, p)).normalized; return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds WorldBounds() => sharedMesh != null ? Renderer.WorldBounds(transform, sharedMesh.bounds) : new Bounds(transform.position, Vector3.zero);
        private IEnumerable<(Vector3 a, Vector3 b, Vector3 c, int i)> Triangles()
        {
            if (sharedMesh == null) yield break;
            var v = sharedMesh.m_vertices; var m = transform.localToWorldMatrix;
            for (int s = 0; s < sharedMesh.subMeshCount; s++)
            {
                if (sharedMesh.GetTopology(s) != MeshTopology.Triangles) continue;
                var t = sharedMesh.m_sub[s];
                for (int i = 0; i + 2 < t.Length; i += 3) yield return (m.MultiplyPoint3x4(v[t[i]]), m.MultiplyPoint3x4(v[t[i + 1]]), m.MultiplyPoint3x4(v[t[i + 2]]), i / 3);
            }
        }
        internal int m_lastTri; internal Vector3 m_lastBary;
        internal override bool RayHit(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero; bool hit = false;
            var wb = WorldBounds(); wb.Expand(inflate * 2f + 0.001f);
            if (!wb.Contains(o) && (!wb.IntersectRay(new Ray(o, d), out float bd) || bd > max)) return false;
            foreach (var (a, b, c, i) in Triangles())
            {
                var e1 = b - a; var e2 = c - a; var pv = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) continue;
                var fn = Vector3.Cross(e1, e2);
                if (!convex && Vector3.Dot(fn, d) > 0f) continue;   // back faces are not hit
                float inv = 1f / det; var tv = o - a; float u = Vector3.Dot(tv, pv) * inv; if (u < 0f || u > 1f) continue;
                var qv = Vector3.Cross(tv, e1); float w = Vector3.Dot(d, qv) * inv; if (w < 0f || u + w > 1f) continue;
                float tt = Vector3.Dot(e2, qv) * inv;
                if (tt >= 0f && tt < t) { t = tt; n = fn.normalized; if (Vector3.Dot(n, d) > 0f) n = -n; hit = true; m_lastTri = i; m_lastBary = new Vector3(1f - u - w, u, w); }
            }
            // For a sphere sweep against a mesh, the ray is widened only by growing the bounds
            // test, and then the inflate is subtracted from the distance to the triangle. Unity
            // sweeps the sphere against the triangles themselves, so hits on edges and at grazing
            // angles can differ.
            if (hit && inflate > 0f) t = Math.Max(0f, t - inflate);
            return hit;
        }
        /// <summary>
        /// The nearest point on any triangle is returned even when p is inside a convex mesh.
        /// Unity's ClosestPoint returns the position itself when it lies inside the collider.
        /// </summary>
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 best = transform.position; float bd = float.PositiveInfinity;
            foreach (var (a, b, c, _) in Triangles()) { var q = ClosestOnTriangle(p, a, b, c); float d = (q - p).sqrMagnitude; if (d < bd) { bd = d; best = q; } }
            return best;
        }
        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap); if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp); if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2; if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp); if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6; if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4; if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc); return a + ab * (vb * den) + ac * (vc * den);
        }
    }
    [Flags] public enum MeshColliderCookingOptions { None = 0 }

    /// <summary>
    /// Raycasts, sweeps and overlap queries here never report this collider, since it keeps the
    /// base shape that is a zero-size point with no ray hit; Unity tests against the terrain's
    /// heights.
    /// </summary>
    public class TerrainCollider : Collider { }

    /// <summary>
    /// Only the shape numbers are held. Queries never hit it, because the base zero-size shape is
    /// kept and center, radius and height go unused; Unity treats a character controller as a
    /// capsule in raycasts and overlaps.
    /// </summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 velocity { get; internal set; }
    }
    [Flags] public enum CollisionFlags { None = 0, Above = 2 }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        public Rigidbody() { s_bodies.Add(this); }
        private Vector3? m_com;
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// This reads zero until a value is set. Unity instead computes the center of mass from the
        /// attached colliders unless one is assigned.
        /// </summary>
        public Vector3 centerOfMass { get => m_com ?? Vector3.zero; set => m_com = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        private bool m_sleeping;
        /// <summary>
        /// The body sleeps only after Sleep() is called, and any move, force or WakeUp clears it.
        /// Unity also puts bodies to sleep on its own once their motion falls below a threshold.
        /// </summary>
        public bool IsSleeping() => m_sleeping;
        public void Sleep() { m_sleeping = true; velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() => m_sleeping = false;
        /// <summary>
        /// The transform jumps to the target at once. Unity applies MovePosition and MoveRotation
        /// during the next physics step, and interpolates a kinematic body toward the target.
        /// </summary>
        public void MovePosition(Vector3 p) { transform.position = p; m_sleeping = false; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; m_sleeping = false; }
        // Forces change the held velocity at once, as one physics step of the given mode would.
        private Vector3 Delta(Vector3 f, ForceMode mode)
        {
            float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            switch (mode) { case ForceMode.Force: return f * dt / m; case ForceMode.Acceleration: return f * dt; case ForceMode.Impulse: return f / m; default: return f; }
        }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode) { if (isKinematic) return; velocity += Delta(force, mode); m_sleeping = false; }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (isKinematic) return; angularVelocity += Delta(torque, mode); m_sleeping = false; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        private static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();
        private static readonly HashSet<(int, int)> s_ignoredLayers = new HashSet<(int, int)>();
        public static void IgnoreCollision(Collider a, Collider b) => IgnoreCollision(a, b, true);
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (a == null || b == null) return;
            var k = Key(a.GetInstanceID(), b.GetInstanceID());
            if (ignore) s_ignored.Add(k); else s_ignored.Remove(k);
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => a != null && b != null && s_ignored.Contains(Key(a.GetInstanceID(), b.GetInstanceID()));
        /// <summary>
        /// Nothing here adds to s_ignoredLayers, so this gives false for every layer pair and
        /// Contacts never skips a pair by layer. In Unity, Physics.IgnoreLayerCollision and the
        /// layer collision matrix decide the result.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int a, int b) => s_ignoredLayers.Contains(Key(a, b));
        private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
        /// <summary>
        /// This does nothing in this stub. Unity cooks the mesh's collision data here, ahead of its
        /// use by a MeshCollider.
        /// </summary>
        public static void BakeMesh(int meshID, bool convex) { }

        // Contacts of the fixed step: pairs of touching colliders of which one has a rigidbody get OnTrigger*/OnCollision*
        // Enter, Stay and Exit, as the engine sends them (triggers when either is a trigger).
        private static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();
        internal static bool Touch(Collider a, Collider b)
        {
            if (!a.bounds.Intersects(b.bounds)) return false;
            var p = b.Closest(a.bounds.center); var q = a.Closest(p);
            for (int i = 0; i < 6; i++)
            {
                if ((p - q).sqrMagnitude < 1e-8f) return true;
                p = b.Closest(q); q = a.Closest(p);
            }
            return (p - q).sqrMagnitude < 1e-6f;
        }
        internal static void Contacts()
        {
            s_all_prune();
            var all = Collider.s_all.FindAll(c => c.Live);
            var bodies = all.ConvertAll(c => c.attachedRigidbody); var boxes = all.ConvertAll(c => c.bounds);
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i]; var ra = bodies[i];
                // Kinematic bodies and character controllers start pairs just as other bodies do,
                // so they also get OnCollision messages. Unity sends collision messages only when
                // one side has a non-kinematic rigidbody, and a character controller gets
                // OnControllerColliderHit instead.
                if (ra == null && !(a is CharacterController)) continue;
                for (int j = 0; j < all.Count; j++)
                {
                    var b = all[j];
                    if (a == b || !boxes[i].Intersects(boxes[j])) continue;
                    var rb = bodies[j];
                    if (ra != null && rb == ra) continue;
                    if (rb != null && b.GetInstanceID() < a.GetInstanceID()) continue;   // the pair once
                    if (GetIgnoreCollision(a, b) || GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) continue;
                    if (Touch(a, b)) now.Add(a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a));
                }
            }
            var before = s_touching; s_touching = now;
            foreach (var pr in now) Message(pr, before.Contains(pr) ? "Stay" : "Enter");
            foreach (var pr in before) if (!now.Contains(pr) && pr.Item1 && pr.Item2) Message(pr, "Exit");
        }
        private static void Message((Collider a, Collider b) pr, string phase)
        {
            var (a, b) = pr;
            bool trigger = a.isTrigger || b.isTrigger;
            foreach (var (self, other) in new[] { (a, b), (b, a) })
            {
                if (self.gameObject == null) continue;
                object arg = other;
                if (!trigger)
                {
                    var p = other.Closest(self.bounds.center);
                    var rs = self.attachedRigidbody; var ro = other.attachedRigidbody;
                    var n = (self.bounds.center - p).normalized;
                    // Each Collision carries one contact point, the other collider's nearest point
                    // to this one's bounds center, and its impulse is left zero. Unity reports the
                    // solver's contact points and impulse.
                    arg = new Collision { m_Collider = other, m_Velocity = (ro != null ? ro.velocity : Vector3.zero) - (rs != null ? rs.velocity : Vector3.zero),
                        m_Contacts = new[] { new ContactPoint { m_Point = p, m_Normal = n, m_This = self, m_Other = other } } };
                }
                string msg = (trigger ? "OnTrigger" : "OnCollision") + phase;
                EngineScene.SendAll(self.gameObject, msg, arg);
                var body = self.attachedRigidbody;
                if (body != null && body.gameObject != self.gameObject) EngineScene.SendAll(body.gameObject, msg, arg);
            }
        }

        // The fixed step's motion: a body that is not kinematic moves by its velocity and turns by its angular velocity.
        internal static void Move(float dt)
        {
            // Only velocity and angular velocity move a body. Gravity, drag, mass and collisions
            // never change the motion here, though Physics.gravity, useGravity and drag are
            // stored; Unity applies all of them each step.
            Rigidbody.s_bodies.RemoveAll(b => b.m_destroyed);
            foreach (var b in Rigidbody.s_bodies.ToArray())
            {
                if (b.m_destroyed || b.isKinematic || b.IsSleeping() || b.gameObject == null || !b.gameObject.activeInHierarchy) continue;
                // Position constraints are not checked, so a body set to FreezeAll still moves by
                // its velocity, unlike in Unity.
                if (b.velocity.sqrMagnitude > 0f) b.transform.position += b.velocity * dt;
                var w = b.angularVelocity;
                // Rotation stops entirely when any one of the three rotation axes is frozen. Unity
                // freezes only the chosen axes and lets the body turn about the rest.
                if (w.sqrMagnitude > 1e-8f && (b.constraints & RigidbodyConstraints.FreezeRotation) == 0)
                    b.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * b.transform.rotation;
            }
        }

        private static int s_lastCount;
        private static void s_all_prune() { if (Collider.s_all.Count > 2 * s_lastCount + 256) { Collider.s_all.RemoveAll(c => c.m_destroyed); s_lastCount = Collider.s_all.Count; } }
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            s_all_prune();
            foreach (var c in Collider.s_all.ToArray())
                if (c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }
        // The sweeps that return every hit (startOverlaps) also return what the sphere overlaps where it starts, at
        // distance 0 with the normal against the sweep, as the engine's do.
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, Collider skip = null, bool startOverlaps = false)
        {
            var l = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return l;
            var d = direction.normalized;
            foreach (var c in Candidates(mask, q))
            {
                if (startOverlaps && c != skip && radius > 0f && (c.Closest(origin) - origin).sqrMagnitude <= radius * radius) { l.Add(new RaycastHit { m_Collider = c, m_Normal = -d, m_Tri = -1 }); continue; }
                if (c == skip || !c.RayHit(origin, d, maxDistance, radius, out float t, out var n) || t > maxDistance) continue;
                var h = new RaycastHit { m_Collider = c, m_Point = origin + d * t - n * radius, m_Normal = n, m_Distance = t };
                if (c is MeshCollider mc) { h.m_Tri = mc.m_lastTri; h.m_Bary = mc.m_lastBary; } else h.m_Tri = -1;
                l.Add(h);
            }
            l.Sort((a, b) => a.distance.CompareTo(b.distance));
            return l;
        }
        private static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }
        private static int Fill(List<RaycastHit> l, RaycastHit[] results) { int n = Math.Min(l.Count, results.Length); for (int i = 0; i < n; i++) results[i] = l[i]; return n; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, maxDistance, layerMask, q).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, direction, 0f, maxDistance, layerMask, q), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, direction, radius, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, radius, maxDistance, layerMask, q, null, true).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, direction, radius, maxDistance, layerMask, q, null, true), results);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, q);
        // A capsule sweep, taken as the nearer of the sweeps of its two end spheres.
        private static List<RaycastHit> CapsuleSweep(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            foreach (var p in new[] { p1, (p1 + p2) * 0.5f, p2 })
                foreach (var h in Cast(p, direction, radius, maxDistance, mask, q, null, true))
                    if (!best.TryGetValue(h.collider, out var o) || h.distance < o.distance) best[h.collider] = h;
            var l = new List<RaycastHit>(best.Values); l.Sort((a, b) => a.distance.CompareTo(b.distance)); return l;
        }
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, q).ToArray();
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, q), results);

        // Overlaps: a collider is in when its nearest point to the query shape lies within it.
        private static List<Collider> Overlap(Func<Collider, bool> inside, int mask, QueryTriggerInteraction q) { var l = new List<Collider>(); foreach (var c in Candidates(mask, q)) if (inside(c)) l.Add(c); return l; }
        private static Func<Collider, bool> InSphere(Vector3 p, float r) => c => (c.Closest(p) - p).sqrMagnitude <= r * r;
        private static Func<Collider, bool> InCapsule(Vector3 a, Vector3 b, float r) => c =>
        {
            var s = Collider.ClosestOnSegment(a, b, c.bounds.center);
            for (int i = 0; i < 4; i++) { var cp = c.Closest(s); if ((cp - s).sqrMagnitude <= r * r) return true; s = Collider.ClosestOnSegment(a, b, cp); }
            return (c.Closest(s) - s).sqrMagnitude <= r * r;
        };
        private static Func<Collider, bool> InBox(Vector3 center, Vector3 half, Quaternion rot) => c =>
        {
            if (rot.x == 0f && rot.y == 0f && rot.z == 0f && rot.w == 0f) rot = Quaternion.identity;
            var inv = Quaternion.Inverse(rot);
            bool In(Vector3 w) { var l = inv * (w - center); return Math.Abs(l.x) <= half.x && Math.Abs(l.y) <= half.y && Math.Abs(l.z) <= half.z; }
            var p = c.Closest(center);
            for (int i = 0; i < 4; i++)
            {
                if (In(p)) return true;
                var l = inv * (p - center);
                var onBox = center + rot * Vector3.Max(-half, Vector3.Min(half, l));
                var next = c.Closest(onBox);
                if ((next - onBox).sqrMagnitude < 1e-10f) return true;
                p = next;
            }
            return In(p);
        };
        private static int Fill(List<Collider> l, Collider[] results) { int n = Math.Min(l.Count, results.Length); for (int i = 0; i < n; i++) results[i] = l[i]; return n; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(InSphere(position, radius), layerMask, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Overlap(InSphere(position, radius), layerMask, q), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(InSphere(position, radius), layerMask, q).Count > 0;
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Overlap(InCapsule(point0, point1, radius), layerMask, q), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(InCapsule(start, end, radius), layerMask, q).Count > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(InBox(center, halfExtents, orientation), layerMask, q).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Overlap(InBox(center, halfExtents, orientation), mask, q), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(InBox(center, halfExtents, orientation), layermask, q).Count > 0;
    }
}
