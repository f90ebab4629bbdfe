/*
 * Draws the held tentacle whip as a procedural tube that reaches out while the attack is held.
 * StretchWhip measures the held weapon instance once to find its longest local axis and which end
 * of it is the tip, then calls Tentacle, which hides the instance's own renderers and rebuilds a
 * 28-ring, 8-sided tube mesh under a child object on every call. After StretchWhip stops being
 * called, TickStretchBack keeps redrawing with the last reach until a 0.6 s deadline passes.
 * UnstretchWhip then destroys the tube, re-enables the hidden renderers and restores the saved
 * scale. All of this state sits in static fields shared with the rest of the partial class.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal static partial class MagiaEngineer411
    {
        // Oś modelu macki w dłoni: najdłuższy wymiar modelu.
        // Oryginalne renderery są chowane, macka biegnie własnym procedurowym rdzeniem.
        private static int s_stretchAxis = -1;

        /// <summary>
        /// World length of the measured model along the stretch axis, floored at 0.3. The shown
        /// code only writes it to the log.
        /// </summary>
        private static float s_stretchLen = 1f;

        /// <summary>
        /// s_stretchUntil is the Time.time deadline for redrawing after release; -1 means nothing
        /// is stretched. s_stretchSign says which end of the stretch axis holds the tip: +1 for the
        /// positive side, -1 for the negative side.
        /// </summary>
        private static float s_stretchUntil = -1f, s_stretchSign = 1f;

        /// <summary>
        /// Renderers that Tentacle disabled on the held instance. UnstretchWhip turns them back on
        /// and empties the list.
        /// </summary>
        private static readonly System.Collections.Generic.List<Renderer> s_hidden = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// Last reach passed to StretchWhip. TickStretchBack reuses it so the tube keeps its length
        /// after the attack is released.
        /// </summary>
        private static float s_lastZasieg = 3f;

        /// <summary>
        /// Instance that was last measured. When the held instance differs from it, the measurement
        /// is thrown away and redone.
        /// </summary>
        private static GameObject s_stretchInst;
        /// <summary>
        /// localScale of s_stretchInst captured at measure time and written back by UnstretchWhip.
        /// </summary>
        private static Vector3 s_stretchBase;
        private static GameObject s_tent;
        private static Mesh s_tentMesh;
        private static Material s_tentMat;

        private static void StretchWhip(Player p, float zasieg)
        {
            try
            {
                var inst = HeldSpear4147(p);
                if (inst == null) return;
                // A different object in the hand: first undo the tube on the old one, then measure
                // the new one.
                if (inst != s_stretchInst)
                {
                    UnstretchWhip();
                    s_stretchInst = inst;
                    s_stretchBase = inst.transform.localScale;
                    var min = Vector3.zero;
                    var max = Vector3.zero;
                    bool any = false;
                    // Each child mesh's bounds are mapped into the weapon root's local space, so
                    // every size is measured in one frame.
                    var toLocal = inst.transform.worldToLocalMatrix;
                    foreach (var mf in inst.GetComponentsInChildren<MeshFilter>())
                    {
                        if (mf == null || mf.sharedMesh == null) continue;
                        var mb = mf.sharedMesh.bounds;
                        // Child-to-world followed by world-to-root gives a child-to-root matrix
                        // for the bounds corners.
                        var m = toLocal * mf.transform.localToWorldMatrix;
                        // The three low bits of i pick the sign of each extent. For example, i = 5
                        // (binary 101) gives (+x, -y, +z), so all 8 box corners are visited.
                        for (int i = 0; i < 8; i++)
                        {
                            var corner = mb.center + Vector3.Scale(mb.extents,
                                new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                            var pt = m.MultiplyPoint3x4(corner);
                            if (!any)
                            {
                                min = max = pt;
                                any = true;
                            }
                            else
                            {
                                min = Vector3.Min(min, pt);
                                max = Vector3.Max(max, pt);
                            }
                        }
                    }
                    // With no usable mesh the size falls back to a unit cube. Axis selection then
                    // picks x and the sign is -1.
                    var size = any ? max - min : Vector3.one;
                    // Picks the longest axis, with ties going to x and then y. For example, size
                    // (0.1, 1.2, 0.3) gives axis 1 (y).
                    s_stretchAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                    // The tip is taken to be on the side that reaches farther from the pivot. For
                    // example, min.y = -0.2 and max.y = 1.0 gives sign +1.
                    s_stretchSign = any && Mathf.Abs(max[s_stretchAxis]) >= Mathf.Abs(min[s_stretchAxis]) ? 1f : -1f;
                    float lossy = Mathf.Abs(inst.transform.lossyScale[s_stretchAxis]);
                    // Converts to world length using the absolute lossy scale on that axis, with
                    // near-zero scale treated as 1. For example, 1.2 local × 0.5 scale = 0.6, and
                    // the result never drops below 0.3.
                    s_stretchLen = Mathf.Max(0.3f, (any ? size[s_stretchAxis] : 1f) * (lossy > 0.0001f ? lossy : 1f));
                    try
                    {
                        MagiaRunicznaPlugin.Log?.LogInfo("0.42.14: macka rozciąganie, wymiary " + size.ToString("F2") + ", oś " + s_stretchAxis.ToString() +
                            ", długość modelu " + s_stretchLen.ToString("0.00"));
                    }
                    catch (Exception ex) { MagiaLog.Site("Eng411.RozciagLog", ex); }
                }
                // Re-measuring happens only on an instance change, but the tube is redrawn on
                // every call so it follows the reach and the animation clock.
                Tentacle(inst, zasieg);
                s_lastZasieg = zasieg;
                // Gives TickStretchBack 0.6 s of redraws after the last call before it tears the
                // tube down.
                s_stretchUntil = Time.time + 0.6f;
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Rozciag", ex); }
        }

        private static void Tentacle(GameObject inst, float zasieg)
        {
            // No graphics device or a dedicated server: nothing is built or drawn.
            if (Headless4147()) return;
            // The tube is rebuilt when it does not exist yet, or when it is parented to a
            // different hand instance than the current one.
            if (s_tent == null || s_tent.transform.parent != inst.transform)
            {
                if (s_tent != null) UnityEngine.Object.Destroy(s_tent);
                var mat = TentacleMat();
                // The hide list is reset here, so only the renderers of the current instance are
                // tracked.
                s_hidden.Clear();
                foreach (var r in inst.GetComponentsInChildren<Renderer>())
                {
                    // Particle renderers and renderers that are already off are left alone, so
                    // they are never wrongly re-enabled later.
                    if (r == null || r is ParticleSystemRenderer || !r.enabled) continue;
                    // If the whip prefab yields no material, the first hidden renderer's material
                    // is used instead.
                    if (mat == null) mat = r.sharedMaterial;
                    r.enabled = false;
                    s_hidden.Add(r);
                }
                s_tent = new GameObject("MR4217_Macka");
                s_tent.transform.SetParent(inst.transform, false);
                s_tent.layer = inst.layer;
                s_tentMesh = new Mesh { name = "MR4217_MackaSiatka" };
                s_tentMesh.MarkDynamic();
                s_tent.AddComponent<MeshFilter>().sharedMesh = s_tentMesh;
                var tr = s_tent.AddComponent<MeshRenderer>();
                tr.sharedMaterial = mat;
                tr.shadowCastingMode = ShadowCastingMode.On;
            }
            var t = inst.transform;
            // A near-zero scale is replaced by 1 to avoid dividing by zero.
            float scale = Mathf.Abs(t.lossyScale[s_stretchAxis]);
            if (scale < 0.0001f) scale = 1f;
            // Length in the instance's local units, so that after the parent's scaling the world
            // reach equals zasieg. For example, a reach of 6 m with scale 0.5 gives len 12.
            float len = zasieg / scale;
            var fwd = Vector3.zero;
            fwd[s_stretchAxis] = s_stretchSign;
            // While the whip is held, the axis is bent 85% of the way from the weapon's own
            // direction toward the local player's look direction, then brought back into local
            // space.
            if (s_whipOn && Player.m_localPlayer != null)
            {
                var look = Player.m_localPlayer.GetLookDir();
                var blend = Vector3.Slerp(t.TransformDirection(fwd).normalized, look.normalized, 0.85f);
                fwd = t.InverseTransformDirection(blend).normalized;
            }
            // Builds a frame perpendicular to fwd: world down is projected off fwd. If fwd is
            // vertical, the cross product with right is used instead.
            var down = t.InverseTransformDirection(Vector3.down);
            down -= Vector3.Dot(down, fwd) * fwd;
            if (down.sqrMagnitude < 1e-06f) down = Vector3.Cross(fwd, Vector3.right);
            down.Normalize();
            var side = Vector3.Cross(fwd, down).normalized;
            int rings = 28, sides = 8;
            var verts = new Vector3[(rings + 1) * sides];
            var normals = new Vector3[verts.Length];
            var uvs = new Vector2[verts.Length];
            var tris = new int[rings * sides * 6];
            // There are rings+1 = 29 cross-sections of 8 vertices each, 232 vertices in all, with
            // u running from 0 at the hand to 1 at the tip.
            for (int i = 0; i <= rings; i++)
            {
                float u = (float)i / rings;
                float along, across, sag, wave;
                // The ring centre is fwd·along + side·across + down·(sag + wave), with the values
                // taken from MagiaMackaLukRules.Os at fraction u and the current time.
                MagiaMackaLukRules.Os(u, len, Time.time, out along, out across, out sag, out wave);
                var center = fwd * along + side * across + down * (sag + wave);
                float along2, across2, sag2, wave2;
                // The tangent is taken from a sample 0.02 further along. At u = 1 both samples
                // coincide, the tangent becomes zero and falls back to fwd.
                MagiaMackaLukRules.Os(Mathf.Min(1f, u + 0.02f), len, Time.time, out along2, out across2, out sag2, out wave2);
                var tangent = fwd * along2 + side * across2 + down * (sag2 + wave2) - center;
                if (tangent.sqrMagnitude < 1e-08f) tangent = fwd;
                tangent.Normalize();
                // n1 and n2 span the plane across the tangent. The ring is laid out around them so
                // the tube stays round when it curves.
                var n1 = Vector3.Cross(tangent, side);
                if (n1.sqrMagnitude < 1e-06f) n1 = down;
                n1.Normalize();
                var n2 = Vector3.Cross(tangent, n1).normalized;
                // Thickness comes from the fraction along the length and is divided by scale, so
                // it stays in world units like len.
                float radius = MagiaMackaLukRules.Grubosc(u) / scale;
                for (int k = 0; k < sides; k++)
                {
                    float ang = k * Mathf.PI * 2f / sides;
                    var dir = n1 * Mathf.Cos(ang) + n2 * Mathf.Sin(ang);
                    verts[i * sides + k] = center + dir * radius;
                    normals[i * sides + k] = dir;
                    // The texture wraps once around and repeats 4 times along the length.
                    uvs[i * sides + k] = new Vector2((float)k / sides, u * 4f);
                }
            }
            int n = 0;
            // Each quad between ring i and i+1 becomes two triangles. (k+1) % sides closes the
            // seam, giving 28 × 8 × 6 = 1344 indices.
            for (int i = 0; i < rings; i++)
            {
                for (int k = 0; k < sides; k++)
                {
                    int a0 = i * sides + k;
                    int a1 = i * sides + (k + 1) % sides;
                    int b0 = (i + 1) * sides + k;
                    int b1 = (i + 1) * sides + (k + 1) % sides;
                    tris[n++] = a0;
                    tris[n++] = b0;
                    tris[n++] = a1;
                    tris[n++] = a1;
                    tris[n++] = b0;
                    tris[n++] = b1;
                }
            }
            // The mesh is marked dynamic and refilled in place every call rather than replaced.
            s_tentMesh.Clear();
            s_tentMesh.vertices = verts;
            s_tentMesh.normals = normals;
            s_tentMesh.uv = uvs;
            s_tentMesh.triangles = tris;
            // Bounds are recalculated after new vertices so culling follows the moved tube.
            s_tentMesh.RecalculateBounds();
        }

        private static Material TentacleMat()
        {
            // Once a material is found it is cached for every later tube.
            if (s_tentMat != null) return s_tentMat;
            try
            {
                // The material comes from the whip item prefab itself, including inactive children
                // and skipping particle renderers. It stays null while ObjectDB is not ready.
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MR_MackaBicz") : null;
                if (prefab != null)
                {
                    foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r != null && !(r is ParticleSystemRenderer) && r.sharedMaterial != null)
                        {
                            s_tentMat = r.sharedMaterial;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.MackaMat", ex); }
            return s_tentMat;
        }

        private static void UnstretchWhip()
        {
            try
            {
                // Each step is guarded separately, so a failure here still lets the scale restore
                // and the state reset below run.
                if (s_tent != null) UnityEngine.Object.Destroy(s_tent);
                s_tent = null;
                foreach (var r in s_hidden)
                    if (r != null) r.enabled = true;
                s_hidden.Clear();
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.MackaPowrot", ex); }
            try
            {
                // Writes back the scale saved when this instance was measured.
                if (s_stretchInst != null) s_stretchInst.transform.localScale = s_stretchBase;
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.RozciagPowrot", ex); }
            // Clearing the instance forces a fresh measurement next time StretchWhip runs.
            s_stretchInst = null;
            s_stretchUntil = -1f;
        }

        private static void TickStretchBack()
        {
            // Runs only after release: while the whip is held, StretchWhip redraws the tube
            // itself.
            if (s_stretchInst == null || s_whipOn) return;
            if (Time.time > s_stretchUntil)
            {
                UnstretchWhip();
                return;
            }
            // Between release and the deadline the tube keeps animating at the last reach.
            try { Tentacle(s_stretchInst, s_lastZasieg); }
            catch (Exception ex) { MagiaLog.Site("Eng411.MackaZamach", ex); }
        }
    }
}
