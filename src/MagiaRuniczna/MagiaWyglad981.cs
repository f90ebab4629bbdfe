/*
 * Cuts a door opening through a tower mesh, builds the jamb and lintel mesh that lines that
 * opening, and fits loaded models to measured sizes. It also rescales meshes and LOD groups,
 * measures the stake wall prefab's height, and picks a base material from a prefab. MagiaWyglad981
 * does the work on Unity objects and reads and writes static counters and caches.
 * MagiaWyglad981Rules holds the constants and the pure geometry, all on float[8] vertices laid out
 * as position, normal and UV. CutTowerDoor and RevealMesh turn that vertex form into Mesh data.
 * SelfTest checks the rules against fixed cases and returns the reasons for any failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    internal static class MagiaWyglad981
    {
        /// <summary>
        /// Running total of triangles that CutTowerDoor found touching the door box, summed over
        /// every mesh it changed.
        /// </summary>
        internal static int DoorCut;

        /// <summary>
        /// Counts successful FixLod calls that found at least one mesh.
        /// </summary>
        internal static int LodFixed;
        /// <summary>
        /// Counts successful ScaleMesh calls that were not skipped.
        /// </summary>
        internal static int Scaled;

        /// <summary>
        /// Rewrites the mesh in place so that no triangle covers the door box. If no triangle
        /// touches the box, the mesh is left unchanged.
        /// </summary>
        internal static void CutTowerDoor(Mesh mesh)
        {
            try
            {
                if (mesh == null) return;
                Vector3[] v = mesh.vertices;
                Vector3[] n = mesh.normals;
                Vector2[] uv = mesh.uv;
                if (v == null || v.Length == 0) return;
                bool hasN = n != null && n.Length == v.Length;
                bool hasUv = uv != null && uv.Length == v.Length;
                // Packs each vertex as x,y,z,nx,ny,nz,u,v so that clipping interpolates all eight
                // channels together. A missing normal becomes up (0,1,0) and a missing UV becomes
                // 0.
                List<float[]> verts = new List<float[]>(v.Length);
                for (int i = 0; i < v.Length; i++)
                    verts.Add(new float[] { v[i].x, v[i].y, v[i].z,
                        hasN ? n[i].x : 0, hasN ? n[i].y : 1, hasN ? n[i].z : 0,
                        hasUv ? uv[i].x : 0, hasUv ? uv[i].y : 0 });
                int subs = mesh.subMeshCount;
                // Starts from every original vertex, so old indices stay valid even when a cut
                // triangle's vertices are no longer used.
                List<float[]> all = new List<float[]>(verts);
                List<int[]> subTris = new List<int[]>();
                int removed = 0;
                for (int s = 0; s < subs; s++)
                {
                    int[] t = mesh.GetTriangles(s);
                    List<float[]> outVerts;
                    List<int> outTris;
                    int rem;
                    // Each submesh is cut against the same original list. CutDoor returns a copy
                    // of that list with its new vertices added after index verts.Count.
                    MagiaWyglad981Rules.CutDoor(verts, t, out outVerts, out outTris, out rem);
                    removed += rem;
                    int idxBase = all.Count;
                    // Only the appended vertices are moved into the shared list, at offset
                    // idxBase.
                    for (int k = verts.Count; k < outVerts.Count; k++) all.Add(outVerts[k]);
                    int[] remap = new int[outTris.Count];
                    for (int k = 0; k < outTris.Count; k++)
                        remap[k] = outTris[k] < verts.Count ? outTris[k] : outTris[k] - verts.Count + idxBase;
                    subTris.Add(remap);
                }
                if (removed == 0) return;
                Vector3[] nv = new Vector3[all.Count];
                Vector3[] nn = new Vector3[all.Count];
                Vector2[] nu = new Vector2[all.Count];
                for (int i = 0; i < all.Count; i++)
                {
                    float[] d = all[i];
                    nv[i] = new Vector3(d[0], d[1], d[2]);
                    Vector3 q = new Vector3(d[3], d[4], d[5]);
                    // Interpolated normals are shorter than unit length, so they are normalized
                    // again. A near-zero normal falls back to up.
                    nn[i] = q.sqrMagnitude > 1e-8f ? q.normalized : Vector3.up;
                    nu[i] = new Vector2(d[6], d[7]);
                }
                // 16-bit index buffers can't address more than 65535 vertices, so a larger result
                // switches to 32-bit indices before any data is assigned.
                if (all.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Clears the old triangle lists before the vertex arrays are replaced, so no old
                // index list is checked against the new arrays.
                mesh.subMeshCount = 0;
                mesh.vertices = nv;
                mesh.normals = nn;
                mesh.uv = nu;
                mesh.subMeshCount = subTris.Count;
                for (int s = 0; s < subTris.Count; s++)
                    mesh.SetTriangles(subTris[s], s, true);
                mesh.RecalculateBounds();
                // A tangent failure is logged without discarding the geometry already written.
                try { mesh.RecalculateTangents(); }
                catch (Exception exTan) { MagiaLog.Site("Wyglad981.Tangents", exTan); }
                DoorCut += removed;
            }
            catch (Exception ex) { MagiaLog.Site("Wyglad981.CutDoor", ex); }
        }

        /// <summary>
        /// Turns the jamb geometry from Reveal into a new single-submesh Mesh. The normals are unit
        /// axes, so no renormalizing is needed.
        /// </summary>
        internal static Mesh RevealMesh()
        {
            List<float[]> v;
            List<int> tri;
            MagiaWyglad981Rules.Reveal(out v, out tri);
            Mesh m = new Mesh { name = "MR981_BasztaOscieza" };
            Vector3[] p = new Vector3[v.Count];
            Vector3[] nm = new Vector3[v.Count];
            Vector2[] uv = new Vector2[v.Count];
            for (int i = 0; i < v.Count; i++)
            {
                float[] d = v[i];
                p[i] = new Vector3(d[0], d[1], d[2]);
                nm[i] = new Vector3(d[3], d[4], d[5]);
                uv[i] = new Vector2(d[6], d[7]);
            }
            m.vertices = p;
            m.normals = nm;
            m.uv = uv;
            m.SetTriangles(tri, 0, true);
            m.RecalculateBounds();
            try { m.RecalculateTangents(); }
            catch (Exception ex) { MagiaLog.Site("Wyglad981.RevealTan", ex); }
            return m;
        }

        /// <summary>
        /// -1 means not yet measured. StakeWallHeight replaces it with the result, or with 0.
        /// </summary>
        internal static float StakeWallMeasured = -1f;

        /// <summary>
        /// Materials found by PieceMat, keyed by prefab name. A null result is cached too, so a
        /// failed search is not repeated.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Material> s_pieceMat =
            new System.Collections.Generic.Dictionary<string, UnityEngine.Material>();

        /// <summary>
        /// Scales vertex positions by s and recalculates bounds and tangents. A call with no scale
        /// (s equal to Vector3.one) changes nothing and is not counted.
        /// </summary>
        internal static void ScaleMesh(Mesh mesh, Vector3 s)
        {
            try
            {
                if (mesh == null || s == Vector3.one) return;
                Vector3[] v = mesh.vertices;
                Vector3[] n = mesh.normals;
                for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s);
                if (n != null && n.Length == v.Length)
                {
                    // Normals are scaled by the inverse factor, then renormalized, so they stay
                    // perpendicular under non-uniform scale. Stretching Y by 2 tilts a sloped
                    // normal toward horizontal.
                    Vector3 inv = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
                    for (int i = 0; i < n.Length; i++)
                    {
                        Vector3 q = Vector3.Scale(n[i], inv);
                        n[i] = q.sqrMagnitude > 1e-8f ? q.normalized : n[i];
                    }
                    // Normals are written back only when there is one per vertex. Otherwise only
                    // the positions are replaced.
                    mesh.vertices = v;
                    mesh.normals = n;
                }
                else mesh.vertices = v;
                mesh.RecalculateBounds();
                try { mesh.RecalculateTangents(); }
                catch (Exception exTan) { MagiaLog.Site("Wyglad981.ScaleTan", exTan); }
                Scaled++;
            }
            catch (Exception ex) { MagiaLog.Site("Wyglad981.Scale", ex); }
        }

        /// <summary>
        /// Sets the LOD group's reference point and size from the box around all child meshes,
        /// inactive ones included, expressed in root's local space.
        /// </summary>
        internal static void FixLod(LODGroup g, Transform root)
        {
            try
            {
                if (g == null || root == null) return;
                bool any = false;
                Bounds b = new Bounds();
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh m = mf != null ? mf.sharedMesh : null;
                    if (m == null) continue;
                    Bounds lb = m.bounds;
                    // Maps the mesh's local space into root's local space, so meshes on different
                    // child transforms share one frame.
                    Matrix4x4 toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving all eight
                        // corners of the mesh bounds.
                        Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 wp = toRoot.MultiplyPoint3x4(corner);
                        if (!any) { b = new Bounds(wp, Vector3.zero); any = true; }
                        else b.Encapsulate(wp);
                    }
                }
                if (!any) return;
                g.localReferencePoint = b.center;
                // Size is the largest extent, never below LodMinSize. A 2 x 7 x 2 tower gives 7; a
                // 1 x 1 x 1 piece gives 3.
                g.size = Mathf.Max(MagiaWyglad981Rules.LodMinSize,
                    Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                LodFixed++;
            }
            catch (Exception ex) { MagiaLog.Site("Wyglad981.Lod", ex); }
        }

        /// <summary>
        /// Returns the height of the stake wall's highest mesh corner above its prefab root. The
        /// first name in StakeWallNames that resolves is used.
        /// </summary>
        internal static float StakeWallHeight()
        {
            if (StakeWallMeasured >= 0f) return StakeWallMeasured;
            // Any result, including 0 from a failed lookup or an exception, is cached. Later calls
            // return it without searching again.
            StakeWallMeasured = 0f;
            try
            {
                GameObject prefab = null;
                foreach (string nm in MagiaWyglad981Rules.StakeWallNames)
                {
                    prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(nm) : null;
                    if (prefab != null) break;
                }
                if (prefab == null) return 0f;
                float top = float.MinValue, floor = float.MaxValue;
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh m = mf != null ? mf.sharedMesh : null;
                    Renderer r = mf != null ? mf.GetComponent<Renderer>() : null;
                    // Only meshes that have a Renderer on the same object count toward the height.
                    if (m == null || r == null) continue;
                    Bounds b = m.bounds;
                    Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        float y = toRoot.MultiplyPoint3x4(corner).y;
                        if (y > top) top = y;
                        if (y < floor) floor = y;
                    }
                }
                // Stays 0 when no mesh qualified. TargetHeight then maps 0 to the fallback height.
                if (top > float.MinValue) StakeWallMeasured = top;
            }
            catch (Exception ex) { MagiaLog.Site("Wyglad981.StakeH", ex); }
            return StakeWallMeasured;
        }

        /// <summary>
        /// Returns the first material on the prefab, in renderer order, whose shader passes
        /// IsPieceShader. Particle renderers are skipped.
        /// </summary>
        internal static Material PieceMat(string prefab)
        {
            if (prefab == null) return null;
            Material r;
            if (s_pieceMat.TryGetValue(prefab, out r)) return r;
            Material src = null;
            string seen = "";
            try
            {
                GameObject go = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(prefab) : null;
                if (go != null)
                {
                    foreach (Renderer rd in go.GetComponentsInChildren<Renderer>(true))
                    {
                        if (rd == null || rd is ParticleSystemRenderer) continue;
                        foreach (Material mt in rd.sharedMaterials)
                        {
                            if (mt == null || mt.shader == null) continue;
                            if (MagiaWyglad981Rules.IsPieceShader(mt.shader.name)) { src = mt; break; }
                            // Rejected materials are gathered only for the log line below.
                            seen += (seen.Length > 0 ? ", " : "") + mt.name + " (" + mt.shader.name + ")";
                        }
                        if (src != null) break;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Wyglad983.PieceMat " + prefab, ex); }
            // Caches the result, including null, so the search and the log line run once per
            // prefab name.
            s_pieceMat[prefab] = src;
            if (MagiaRunicznaPlugin.Log != null)
                MagiaRunicznaPlugin.Log.LogInfo("Wygląd 981: podstawa materiałów z „" + prefab + "”: "
                    + (src != null ? src.name + " " + MagiaWyglad981.Describe(src) : "BRAK")
                    + (seen.Length > 0 ? " | pominięte: " + seen : ""));
            return src;
        }

        /// <summary>
        /// Builds a one-line summary of the shader, its keywords and whichever of the listed float
        /// properties the material has, with up to three decimals.
        /// </summary>
        internal static string Describe(Material m)
        {
            if (m == null) return "null";
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append("shader=").Append(m.shader != null ? m.shader.name : "-")
                    .Append(" słowa=[").Append(string.Join(",", m.shaderKeywords)).Append("]");
                foreach (string key in new string[] { "_RippleDistance", "_RippleFreq", "_ValueNoise",
                    "_ValueNoiseVertex", "_TriplanarMap", "_TriplanarLocalPos", "_MoveableObject",
                    "_AddRain", "_Cutoff", "_Cull", "_TwoSidedNormals" })
                {
                    if (m.HasProperty(key)) sb.Append(' ').Append(key).Append('=').Append(m.GetFloat(key).ToString("0.###"));
                }
            }
            catch (Exception ex) { MagiaLog.Site("Wyglad981.Describe", ex); }
            return sb.ToString();
        }
    }

    internal static class MagiaWyglad981Rules
    {
        /// <summary>
        /// Door box in tower mesh space: |x| &lt; 0.8, y &lt; 2.4, z &gt; 1.7. The wall has inner
        /// radius 1.93 and outer radius 2.47, and Reveal uses the same two values.
        /// </summary>
        internal const string LogPrefix = "Wygląd 981: ";
        internal const float StudniaLod0 = 0.05f;
        internal const float StudniaLod1 = 0.004f;
        internal const float StudniaLodSize = 4f;
        internal const float StudniaCenterY = 0.6f;
        internal const float WoodAlbMul = 2f;
        internal const float WoodAlbAdd = 0.02f;
        internal const float DoorHalfW = 0.8f;
        internal const float DoorH = 2.4f;
        internal const float DoorZMin = 1.7f;
        internal const float WallRin = 1.93f, WallRout = 2.47f, TowerH = 7f;
        internal const int RingSeg = 16;
        internal const float RingR = 2.22f;
        internal const float RingDepth = 0.6f;
        /// <summary>
        /// Matches Quad's UV scale of 0.5, which gives two metres per UV unit.
        /// </summary>
        internal const float RevealMetersPerUv = 2f;
        internal const float LodMinSize = 3f;
        internal const string TowerSkipMaterial = "JotunWood";

        internal const float StakeWallFallback = 4f;
        internal const float StakeWallMin = 2.6f;
        internal const float StakeWallMax = 5f;
        internal const float PalisadeModelH = 2.6f; // deski 2,6 m
        internal const float GateModelH = 2.7f;
        internal const float PalisadeThick = 1.45f;
        internal const float GateThick = 1.2f;

        /// <summary>
        /// Gives the fraction of the vertical view that an object fills, size / (2 * dist *
        /// tan(fov/2)). A 4 m object at 30 m with a 65° fov gives about 4 / 38.2 = 0.105. Distances
        /// up to 0.01 return 1 to avoid dividing by near zero.
        /// </summary>
        internal static float ScreenFrac(float size, float dist, float fovDeg)
        {
            if (dist <= 0.01f) return 1f;
            double h = Math.Tan(fovDeg * Math.PI / 360.0) * 2.0;
            return (float)(size / (dist * h));
        }

        internal static bool InDoor(float x, float y, float z)
        {
            // Bounds are strict, so a point on a box face counts as outside.
            return z > DoorZMin && x > -DoorHalfW && x < DoorHalfW && y < DoorH;
        }

        /// <summary>
        /// Brightens a colour channel as 2v + 5.1, rounded and clamped to 0..255. For example, 20
        /// gives 45 and 250 gives 255.
        /// </summary>
        internal static byte LiftWood(byte v)
        {
            int o = (int)(v * MagiaWyglad981Rules.WoodAlbMul + MagiaWyglad981Rules.WoodAlbAdd * 255f + 0.5f);
            return (byte)(o > 255 ? 255 : (o < 0 ? 0 : o));
        }

        /// <summary>
        /// Builds RingSeg boxes around the tower at radius RingR, starting half a step (11.25°)
        /// from the +z axis so that no box is centred on the door side.
        /// </summary>
        internal static MagiaBudowle972Rules.Box[] TowerRing()
        {
            List<MagiaBudowle972Rules.Box> r = new List<MagiaBudowle972Rules.Box>();
            float dAng = 360f / MagiaWyglad981Rules.RingSeg;
            // Box width is the polygon side length at the ring's outer face, (2.22 + 0.3) * 2 *
            // tan(π/16) ≈ 1.0025, plus 0.04 of overlap, for about 1.04.
            float chord = (float)((MagiaWyglad981Rules.RingR + MagiaWyglad981Rules.RingDepth * 0.5) * 2.0 * Math.Tan(Math.PI / MagiaWyglad981Rules.RingSeg)) + 0.04f;

            for (int i = 0; i < MagiaWyglad981Rules.RingSeg; i++)
            {
                float a = dAng * 0.5f + dAng * i;
                double ar = a * Math.PI / 180.0;
                float x = (float)(MagiaWyglad981Rules.RingR * Math.Sin(ar));
                float z = (float)(MagiaWyglad981Rules.RingR * Math.Cos(ar));
                // The two boxes on either side of +z are the door segments. They span y from DoorH
                // (2.4) to 7.0, leaving the door opening free.
                if (i == 0 || i == 15)
                {
                    float h = 4.6f;
                    r.Add(new MagiaBudowle972Rules.Box(x, MagiaWyglad981Rules.DoorH + h * 0.5f, z, chord, h,
                        MagiaWyglad981Rules.RingDepth, 0f, a, 0f));
                }
                else
                    r.Add(new MagiaBudowle972Rules.Box(x, MagiaWyglad981Rules.TowerH * 0.5f, z, chord, MagiaWyglad981Rules.TowerH,
                        MagiaWyglad981Rules.RingDepth, 0f, a, 0f));
            }
            return r.ToArray();
        }

        private static float[] Lerp(float[] a, float[] b, float t)
        {
            float[] r = new float[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = a[i] + (b[i] - a[i]) * t;
            return r;
        }

        /// <summary>
        /// Clips a convex polygon against one axis-aligned plane, keeping the side at or above
        /// value when keepGreater is set, or at or below it otherwise. Points on the plane are
        /// kept.
        /// </summary>
        internal static List<float[]> Clip(List<float[]> poly, int axis, float value, bool keepGreater)
        {
            List<float[]> outP = new List<float[]>();
            int n = poly.Count;
            if (n == 0) return outP;
            for (int i = 0; i < n; i++)
            {
                float[] curr = poly[i];
                float[] nxt = poly[(i + 1) % n];
                float dc = keepGreater ? curr[axis] - value : value - curr[axis];
                float dn = keepGreater ? nxt[axis] - value : value - nxt[axis];
                bool inc = dc >= 0f, inn = dn >= 0f;
                if (inc) outP.Add(curr);
                if (inc != inn)
                {
                    // dc and dn have opposite signs here, so t lies in [0,1]. Lerp also
                    // interpolates the normal and UV at the crossing point.
                    float t = dc / (dc - dn);
                    outP.Add(Lerp(curr, nxt, t));
                }
            }
            return outP;
        }

        /// <summary>
        /// Triangles whose bounding box misses the door box are copied unchanged. Any other
        /// triangle is replaced by up to four convex pieces around the door.
        /// </summary>
        internal static void CutDoor(List<float[]> verts, int[] tris,
            out List<float[]> outVerts, out List<int> outTris, out int removed)
        {
            outVerts = new List<float[]>(verts);
            outTris = new List<int>(tris.Length);
            removed = 0;
            float hw = MagiaWyglad981Rules.DoorHalfW;
            float h = MagiaWyglad981Rules.DoorH;
            float zmin = MagiaWyglad981Rules.DoorZMin;
            for (int o = 0; o + 2 < tris.Length; o += 3)
            {
                float[] A = verts[tris[o]];
                float[] B = verts[tris[o + 1]];
                float[] C = verts[tris[o + 2]];
                float minX = Math.Min(A[0], Math.Min(B[0], C[0]));
                float maxX = Math.Max(A[0], Math.Max(B[0], C[0]));
                float minY = Math.Min(A[1], Math.Min(B[1], C[1]));
                float maxZ = Math.Max(A[2], Math.Max(B[2], C[2]));
                // Triangles entirely left, right, above or behind the door box are kept. Back-wall
                // triangles (z below zmin) never reach the clipping below.
                if (maxX <= -hw || minX >= hw || minY >= h || maxZ <= zmin)
                {
                    outTris.Add(tris[o]);
                    outTris.Add(tris[o + 1]);
                    outTris.Add(tris[o + 2]);
                    continue;
                }
                // Counts triangles that were split, even if clipping later turns out to leave all
                // of their area.
                removed++;
                List<float[]> poly = new List<float[]> { A, B, C };
                List<List<float[]>> pieces = new List<List<float[]>>();
                // The four pieces cover x ≤ -hw, x ≥ hw, the middle column above y = h, and the
                // middle column below h with z ≤ zmin. The parts inside the door box are dropped.
                pieces.Add(Clip(poly, 0, -hw, false));
                pieces.Add(Clip(poly, 0, hw, true));
                pieces.Add(Clip(Clip(Clip(poly, 0, -hw, true), 0, hw, false), 1, h, true));
                pieces.Add(Clip(
                    Clip(Clip(Clip(poly, 0, -hw, true), 0, hw, false), 1, h, false),
                    2, zmin, false));
                foreach (List<float[]> piece in pieces)
                {
                    // An empty piece (fewer than 3 points) means that region held no part of the
                    // triangle.
                    if (piece.Count < 3) continue;
                    int bI = outVerts.Count;
                    outVerts.AddRange(piece);
                    // Each clip output is convex, so a fan from its first vertex triangulates it.
                    // Its vertices are appended as new ones even when they duplicate original
                    // ones.
                    for (int k = 1; k + 1 < piece.Count; k++)
                    {
                        outTris.Add(bI);
                        outTris.Add(bI + k);
                        outTris.Add(bI + k + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the two side jambs and the lintel underside for the opening. There are 10
        /// two-sided quads in all, giving 80 vertices and 120 indices.
        /// </summary>
        internal static void Reveal(out List<float[]> verts, out List<int> tris)
        {
            verts = new List<float[]>();
            tris = new List<int>();
            float hw = MagiaWyglad981Rules.DoorHalfW;
            float dh = MagiaWyglad981Rules.DoorH;
            // rin and rou are the z values where the inner (1.93) and outer (2.47) wall circles
            // cross x = ±hw. The jambs therefore run exactly from wall face to wall face.
            float rin = (float)Math.Sqrt(1.93f * 1.93f - hw * hw);
            float rou = (float)Math.Sqrt(2.47f * 2.47f - hw * hw);
            Quad(verts, tris,
                new float[] { -hw, 0f, rin }, new float[] { -hw, dh, rin },
                new float[] { -hw, dh, rou }, new float[] { -hw, 0f, rou }, 1f, 0f, 0f, 2, 1);
            Quad(verts, tris,
                new float[] { hw, 0f, rin }, new float[] { hw, 0f, rou },
                new float[] { hw, dh, rou }, new float[] { hw, dh, rin }, -1f, 0f, 0f, 2, 1);
            // The lintel is split into 8 strips along x, so its inner and outer edges follow the
            // two circles instead of a straight chord.
            int n = 8;
            for (int i = 0; i < n; i++)
            {
                float x0 = -hw + 2f * hw * i / n;
                float x1 = -hw + 2f * hw * (i + 1) / n;
                float y0 = (float)Math.Sqrt(1.93f * 1.93f - x0 * x0);
                float y1 = (float)Math.Sqrt(1.93f * 1.93f - x1 * x1);
                float z0 = (float)Math.Sqrt(2.47f * 2.47f - x0 * x0);
                float z1 = (float)Math.Sqrt(2.47f * 2.47f - x1 * x1);
                Quad(verts, tris,
                    new float[] { x0, dh, y0 }, new float[] { x1, dh, y1 },
                    new float[] { x1, dh, z1 }, new float[] { x0, dh, z0 }, 0f, -1f, 0f, 0, 2);
            }
        }

        /// <summary>
        /// Appends the quad twice: first with normal (nx,ny,nz), then with the negated normal and
        /// reversed winding, so it shows from both sides. UVs are coordinate axes ua and va times
        /// 0.5.
        /// </summary>
        private static void Quad(List<float[]> v, List<int> t,
            float[] p0, float[] p1, float[] p2, float[] p3,
            float nx, float ny, float nz, int ua, int va)
        {
            for (int front = 0; front < 2; front++)
            {
                float s = front == 0 ? 1f : -1f;
                int bI = v.Count;
                float[][] pts = { p0, p1, p2, p3 };
                foreach (float[] p in pts)
                    v.Add(new float[] { p[0], p[1], p[2], nx * s, ny * s, nz * s,
                        p[ua] * 0.5f, p[va] * 0.5f });
                if (front == 0)
                {
                    t.Add(bI); t.Add(bI + 1); t.Add(bI + 2);
                    t.Add(bI); t.Add(bI + 2); t.Add(bI + 3);
                }
                else
                {
                    t.Add(bI); t.Add(bI + 2); t.Add(bI + 1);
                    t.Add(bI); t.Add(bI + 3); t.Add(bI + 2);
                }
            }
        }

        internal static bool IsPieceShader(string shader)
        {
            return shader == "Custom/Piece";
        }

        /// <summary>
        /// True when the two vectors point more than 90° apart, which means the triangle order must
        /// be reversed.
        /// </summary>
        internal static bool FlipWinding(float cx, float cy, float cz, float tx, float ty, float tz)
        {
            return cx * tx + cy * ty + cz * tz < 0f;
        }

        /// <summary>
        /// Readings outside 2.6..5, and NaN (which fails both comparisons), return the 4 m
        /// fallback.
        /// </summary>
        internal static float TargetHeight(float measured)
        {
            if (!(measured >= StakeWallMin) || !(measured <= StakeWallMax)) return StakeWallFallback;
            return measured;
        }

        /// <summary>
        /// Height scale is target height over model height, never below 1, so models are only
        /// stretched. For example, a reading of 0 gives 4 / 2.6 ≈ 1.54 for a palisade. Kinds other
        /// than Palisada and Brama stay at 1,1.
        /// </summary>
        internal static void PalisadeScale(MagiaPalisada971Rules.Kind k, float measured, out float sy, out float sz)
        {
            float target = TargetHeight(measured);
            switch (k)
            {
                case MagiaPalisada971Rules.Kind.Palisada:
                    sy = target / PalisadeModelH;
                    sz = PalisadeThick;
                    break;
                case MagiaPalisada971Rules.Kind.Brama:
                    sy = target / GateModelH;
                    sz = GateThick;
                    break;
                default:
                    sy = 1f;
                    sz = 1f;
                    break;
            }
            if (sy < 1f) sy = 1f;
        }

        /// <summary>
        /// Scales the Y and Z centre and size together, so a box resting on y = 0 stays on the
        /// ground. For example, height 2.6 centred at 1.3 scaled by 1.5 becomes 3.9 centred at
        /// 1.95.
        /// </summary>
        internal static MagiaPalisada971Rules.Box Scale(MagiaPalisada971Rules.Box b, float sy, float sz)
        {
            return new MagiaPalisada971Rules.Box(b.Cx, b.Cy * sy, b.Cz * sz, b.Sx, b.Sy * sy, b.Sz * sz);
        }

        /// <summary>
        /// Runs the rules on fixed inputs and returns true only if no check failed. Otherwise why
        /// lists each failure, joined with "; ".
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> w = new List<string>();
            if (ScreenFrac(StudniaLodSize, 30f, 65f) <= StudniaLod1) w.Add("studnia znika przed 30 m");
            if (ScreenFrac(StudniaLodSize, 12f, 65f) <= StudniaLod0) w.Add("studnia LOD0 krócej niż 12 m");
            if (LiftWood(20) < 40 || LiftWood(20) > 60) w.Add("drewno 20 → " + LiftWood(20));
            if (LiftWood(250) != 255) w.Add("drewno 250");
            foreach (MagiaBudowle972Rules.Box b in TowerRing())
            {
                // Only boxes reaching below the top of the door are checked for blocking it. The
                // two door segments start at 2.4 and are skipped.
                if (b.Cy - b.Sy * 0.5f >= 2.39f) continue;
                double r = b.Ry * Math.PI / 180.0;
                float half = b.Sx * 0.5f;
                float mn = (float)(b.Cx - half * Math.Cos(r));
                float mx = (float)(b.Cx + half * Math.Cos(r));
                if (b.Cz > 0 && Math.Min(Math.Abs(mn), Math.Abs(mx)) < 0.75f && Math.Sign(mn) != Math.Sign(mx))
                    w.Add("zderzacz w drzwiach");
                if (b.Cz > 0 && Math.Abs(b.Cx) < MagiaWyglad981Rules.DoorHalfW * 0.6f)
                    w.Add("zderzacz na osi drzwi");
            }
            if (TowerRing().Length != MagiaWyglad981Rules.RingSeg) w.Add("pierścień");
            {
                // The first triangle lies fully inside the door and is removed. The second crosses
                // x = 0.8, and its part at x ≥ 0.8 is kept as a 4-point polygon: (0.8,0.5),
                // (1.2,0.5), (0.9,1.5), (0.8,1.25). The third is on the back wall and is
                // untouched. The expected result is removed = 2 and 3 + 6 = 9 indices.
                List<float[]> sq = new List<float[]>();
                sq.Add(new float[] { -0.2f, 0.5f, 2.2f }); sq.Add(new float[] { 0.2f, 0.5f, 2.2f });
                sq.Add(new float[] { 0f, 1.5f, 2.2f });
                sq.Add(new float[] { 0.5f, 0.5f, 2.2f });
                sq.Add(new float[] { 1.2f, 0.5f, 2.2f });
                sq.Add(new float[] { 0.9f, 1.5f, 2.2f });
                sq.Add(new float[] { -0.2f, 0.5f, -2.2f }); sq.Add(new float[] { 0.2f, 0.5f, -2.2f });
                sq.Add(new float[] { 0f, 1.5f, -2.2f });   // ta sama oś, Z=−2.2
                List<float[]> verts;
                List<int> tri;
                int removed;
                CutDoor(sq, new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }, out verts, out tri, out removed);
                int inside = 0;
                // Checks each output triangle's centroid, so no triangle may remain inside the
                // opening.
                for (int o = 0; o + 2 < tri.Count; o += 3)
                {
                    float cx = (verts[tri[o]][0] + verts[tri[o + 1]][0] + verts[tri[o + 2]][0]) / 3f;
                    float cy = (verts[tri[o]][1] + verts[tri[o + 1]][1] + verts[tri[o + 2]][1]) / 3f;
                    float cz = (verts[tri[o]][2] + verts[tri[o + 1]][2] + verts[tri[o + 2]][2]) / 3f;
                    if (MagiaWyglad981Rules.InDoor(cx, cy, cz)) inside++;
                }
                if (inside > 0) w.Add("trójkąty w otworze " + inside);
                if (removed != 2) w.Add("docięte " + removed);
                if (tri.Count < 6) w.Add("za mało trójkątów po wycięciu " + tri.Count);
            }
            {
                List<float[]> rv;
                List<int> rt;
                MagiaWyglad981Rules.Reveal(out rv, out rt);
                if (rv.Count != 80 || rt.Count != 120) w.Add("ościeża " + rv.Count + "/" + rt.Count);
                float sy, sz;
                MagiaWyglad981Rules.PalisadeScale(MagiaPalisada971Rules.Kind.Palisada, 0f, out sy, out sz);
                if (Math.Abs(sy * PalisadeModelH - StakeWallFallback) > 0.01f || sz < 1.3f) w.Add("palisada " + sy + "/" + sz);
                MagiaWyglad981Rules.PalisadeScale(MagiaPalisada971Rules.Kind.Pale, 3.9f, out sy, out sz);
                if (sy != 1f || sz != 1f) w.Add("pale skalowane");
                MagiaWyglad981Rules.PalisadeScale(MagiaPalisada971Rules.Kind.Brama, 3.6f, out sy, out sz);
                if (Math.Abs(sy * GateModelH - 3.6f) > 0.01f) w.Add("brama " + sy);
                if (!MagiaWyglad981Rules.FlipWinding(0f, -1f, 0f, 0f, 1f, 0f)
                    || MagiaWyglad981Rules.FlipWinding(0, 0, 1, 0, 0, 1))
                    w.Add("kolejność trójkątów desek");
                if (MagiaWyglad981Rules.ScreenFrac(3f, 100f, 65f) < 0.012f)
                    w.Add("małe elementy znikają przed 100 m");
                if (MagiaWyglad981Rules.IsPieceShader("Valheim/Snow Mesh") || !MagiaWyglad981Rules.IsPieceShader("Custom/Piece"))
                    w.Add("podstawa: nakładka śniegu");
                MagiaPalisada971Rules.Box pb = MagiaWyglad981Rules.Scale(
                    new MagiaPalisada971Rules.Box(0f, 1.3f, 0f, 2f, 2.6f, 0.36f),
                    1.5f, MagiaWyglad981Rules.PalisadeThick);
                if (Math.Abs(pb.Sy - 3.9f) > 0.01f || Math.Abs(pb.Cy - 1.95f) > 0.01f || Math.Abs(pb.Sx - 2f) > 0.001f)
                    w.Add("zderzacz palisady");
            }
            why = string.Join("; ", w.ToArray());
            return w.Count == 0;
        }

        /// <summary>
        /// Prefab names tried in order by StakeWallHeight.
        /// </summary>
        internal static readonly string[] StakeWallNames = new string[] { "stake_wall", "piece_stakewall" };
    }
}
