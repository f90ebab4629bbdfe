/*
 * Turns a binary glTF (GLB) byte array into flat per-vertex arrays plus two triangle lists, then
 * reshapes that result in place. Bake parses the JSON chunk, walks the scene's node tree to get
 * world matrices, and appends positions, normals, UVs and two vertex-colour sets from every
 * triangle primitive into shared lists. Triangles from nodes whose name contains "Torus" go to the
 * ring list and all others go to the stone list. Ring vertices then define the measurements stored
 * on Baked. Narrow and LevelRing rewrite the same arrays and recompute those measurements, while
 * RingTiltDeg only reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Odtwarza brame z modelu glb czytanego surowo w runtime.
    /// Z pliku trafia WYLACZNIE geometria i kolory wierzcholkow.
    /// </summary>
    internal static class MagiaBifrostMesh
    {
        /// <summary>
        /// Holds the merged mesh as parallel arrays where index i is one vertex across every array,
        /// with measurements derived from the ring vertices.
        /// </summary>
        internal sealed class Baked
        {
            /// <summary>
            /// Positions, unit normals and UVs, all in the model's world space after the node
            /// transforms.
            /// </summary>
            internal float[] Px, Py, Pz, Nx, Ny, Nz, U, V;
            /// <summary>
            /// COLOR_0 per vertex; white and opaque for primitives without it.
            /// </summary>
            internal float[] Cr, Cg, Cb, Ca;          // vertex color 0
            /// <summary>
            /// COLOR_1 per vertex; all zeros for primitives without it.
            /// </summary>
            internal float[] Mr, Mg, Mb, Ma;          // vertex color 1
            /// <summary>
            /// Triangle lists of three vertex indices each; a vertex belongs to the ring when some
            /// Ring triangle references it.
            /// </summary>
            internal int[] Stone, Ring;
            /// <summary>
            /// RingMinY is the lowest ring Y, Hole the smallest horizontal distance from the ring
            /// centroid to a ring vertex, Span the larger of the X and Z extents of all vertices,
            /// and CenterX/CenterZ the ring centroid.
            /// </summary>
            internal float MinY, RingMinY, Span, Hole, CenterX, CenterZ;
            /// <summary>
            /// Tris is (Stone.Length + Ring.Length) / 3; the colour counters sum vertex counts of
            /// primitives carrying each attribute, and GoldVerts counts COLOR_0 vertices that pass
            /// the luminance threshold.
            /// </summary>
            internal int Tris, Color0Verts, Color1Verts, GoldVerts;
        }

        /// <summary>
        /// Czy (dx,dz) od srodka lezy wewnatrz pustki otworu. Pustka ma promien Hole*0.45.
        /// </summary>
        internal static bool InCenter(float dx, float dz, float hole)
        {
            // Compares squared distances so no square root is needed; e.g. hole 2 gives r 0.9, and
            // (0.6, 0.6) gives 0.72 <= 0.81, so it is inside.
            float r = hole * 0.45f;
            return dx * dx + dz * dz <= r * r;
        }

        /// <summary>
        /// Returns null with err set on any failure, including exceptions thrown while parsing, so
        /// callers only need to check the result for null.
        /// </summary>
        internal static Baked Bake(byte[] d, out string err)
        {
            err = null;
            try
            {
                // A GLB needs at least the 12-byte header plus the JSON chunk header, and must
                // begin with the GLB magic value.
                if (d == null || d.Length < 28 || BitConverter.ToUInt32(d, 0) != 0x46546C67u)
                {
                    err = "to nie jest glb"; return null;
                }
                // The JSON chunk length sits at byte 12 and its payload starts at byte 20, after
                // the chunk length and type fields.
                int jsonLen = (int)BitConverter.ToUInt32(d, 12);
                var doc = ScrollGlb.Json.Parse(Encoding.UTF8.GetString(d, 20, jsonLen)) as Dictionary<string, object>;
                // The binary chunk header follows the JSON payload directly; its payload starts 8
                // bytes later, after its length and type.
                int binHdr = 20 + jsonLen;
                int bin = binHdr + 8;
                int binLen = (int)BitConverter.ToUInt32(d, binHdr);

                var nodes = L(doc, "nodes");
                var meshes = L(doc, "meshes");
                var world = new double[nodes.Count][];
                // Uses the document's default scene, or scene 0 when none is named, and only walks
                // that scene's root nodes.
                var scene = L((Dictionary<string, object>)L(doc, "scenes")[doc.ContainsKey("scene") ? I(doc["scene"]) : 0], "nodes");
                var identity = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                // Fills world[i] for every node reachable from the roots; nodes never reached keep
                // null and are skipped below.
                for (int i = 0; i < scene.Count; i++) Walk(nodes, I(scene[i]), identity, world, 0);

                var px = new List<float>(); var py = new List<float>(); var pz = new List<float>();
                var nx = new List<float>(); var ny = new List<float>(); var nz = new List<float>();
                var u = new List<float>(); var v = new List<float>();
                var cr = new List<float>(); var cg = new List<float>(); var cb = new List<float>(); var ca = new List<float>();
                var mr = new List<float>(); var mg = new List<float>(); var mb = new List<float>(); var ma = new List<float>();
                int color0Verts = 0, color1Verts = 0, goldVerts = 0;
                var stone = new List<int>(); var ring = new List<int>();

                for (int n = 0; n < nodes.Count; n++)
                {
                    var node = (Dictionary<string, object>)nodes[n];
                    // Nodes with no mesh or with no world matrix contribute no geometry.
                    if (!node.ContainsKey("mesh") || world[n] == null) continue;
                    bool isRing = node.ContainsKey("name") && ((string)node["name"]).IndexOf("Torus", StringComparison.Ordinal) >= 0;
                    foreach (var pObj in L((Dictionary<string, object>)meshes[I(node["mesh"])], "primitives"))
                    {
                        var prim = (Dictionary<string, object>)pObj;
                        // glTF mode 4 is a triangle list; other primitive modes are skipped, and a
                        // missing mode counts as triangles.
                        if (prim.ContainsKey("mode") && I(prim["mode"]) != 4) continue;
                        var attr = (Dictionary<string, object>)prim["attributes"];
                        int count, comp;
                        // count comes from POSITION, and it alone sets how many vertices this
                        // primitive adds; the counts returned by the other Read calls are
                        // discarded.
                        var pos = Read(d, bin, binLen, doc, I(attr["POSITION"]), out count, out comp);
                        var nrm = attr.ContainsKey("NORMAL") ? Read(d, bin, binLen, doc, I(attr["NORMAL"]), out comp, out int _) : null;
                        var uvs = attr.ContainsKey("TEXCOORD_0") ? Read(d, bin, binLen, doc, I(attr["TEXCOORD_0"]), out int __, out comp) : null;
                        int col0Comp = 4, col1Comp = 4;
                        float[] col0 = null, col1 = null;
                        // col0Comp records whether the colour is VEC3 or VEC4, so the loop below
                        // can step through the flat array correctly.
                        if (attr.ContainsKey("COLOR_0")) { col0 = Read(d, bin, binLen, doc, I(attr["COLOR_0"]), out comp, out col0Comp); color0Verts += count; }
                        if (attr.ContainsKey("COLOR_1")) { col1 = Read(d, bin, binLen, doc, I(attr["COLOR_1"]), out comp, out col1Comp); color1Verts += count; }
                        // Index offset of this primitive in the shared lists, added to its local
                        // indices so merged triangles stay correct.
                        int vbase = px.Count;
                        // normalna idzie TYLKO przez macierz normalnych (transponowana odwrotnosc), nigdy przez M
                        double[] inv = Inv3(world[n]);
                        for (int k = 0; k < count; k++)
                        {
                            // pos holds three floats per vertex because POSITION is VEC3.
                            double lx = pos[k * 3], ly = pos[k * 3 + 1], lz = pos[k * 3 + 2];
                            double[] w = world[n];
                            // World matrices are column-major, so w[12..14] is the translation and
                            // w[0], w[4], w[8] form the first row.
                            px.Add((float)(w[0] * lx + w[4] * ly + w[8] * lz + w[12]));
                            py.Add((float)(w[1] * lx + w[5] * ly + w[9] * lz + w[13]));
                            pz.Add((float)(w[2] * lx + w[6] * ly + w[10] * lz + w[14]));
                            // Primitives without normals get (0,1,0) before the transform.
                            double ax = nrm != null ? nrm[k * 3] : 0, ay = nrm != null ? nrm[k * 3 + 1] : 1, az = nrm != null ? nrm[k * 3 + 2] : 0;
                            double wx = inv[0] * ax + inv[3] * ay + inv[6] * az;
                            double wy = inv[1] * ax + inv[4] * ay + inv[7] * az;
                            double wz = inv[2] * ax + inv[5] * ay + inv[8] * az;
                            double len = Math.Sqrt(wx * wx + wy * wy + wz * wz);
                            // A degenerate normal is left unscaled instead of dividing by zero.
                            if (len < 1e-8) len = 1;
                            nx.Add((float)(wx / len)); ny.Add((float)(wy / len)); nz.Add((float)(wz / len));
                            u.Add(uvs != null ? uvs[k * 2] : 0); v.Add(uvs != null ? uvs[k * 2 + 1] : 0);

                            float r0 = 1f, g0 = 1f, b0 = 1f, a0 = 1f;
                            if (col0 != null)
                            {
                                int o = k * col0Comp;
                                // A single-channel colour is treated as grey by copying red into
                                // green and blue, and alpha defaults to 1 when the attribute has
                                // no fourth channel.
                                r0 = col0[o]; g0 = col0Comp > 1 ? col0[o + 1] : r0; b0 = col0Comp > 2 ? col0[o + 2] : r0;
                                a0 = col0Comp > 3 ? col0[o + 3] : 1f;
                                // Rec. 709 luminance; e.g. r = g = b = 0.04 gives 0.04, below
                                // 0.05, so that vertex is not counted.
                                if (0.2126f * r0 + 0.7152f * g0 + 0.0722f * b0 >= 0.05f) goldVerts++;
                            }
                            cr.Add(r0); cg.Add(g0); cb.Add(b0); ca.Add(a0);

                            float r1 = 0f, g1 = 0f, b1 = 0f, a1 = 0f;
                            if (col1 != null)
                            {
                                int o = k * col1Comp;
                                // Missing channels of COLOR_1 fall back to 0 rather than copying
                                // red as COLOR_0 does.
                                r1 = col1[o]; g1 = col1Comp > 1 ? col1[o + 1] : 0f; b1 = col1Comp > 2 ? col1[o + 2] : 0f;
                                a1 = col1Comp > 3 ? col1[o + 3] : 0f;
                            }
                            mr.Add(r1); mg.Add(g1); mb.Add(b1); ma.Add(a1);
                        }
                        int[] indices;
                        if (prim.ContainsKey("indices"))
                        {
                            var idx = Read(d, bin, binLen, doc, I(prim["indices"]), out int ic, out int _);
                            // Index values arrive as floats from Read and are cast back to int.
                            indices = new int[ic]; for (int i = 0; i < ic; i++) indices[i] = (int)idx[i];
                        }
                        else { indices = new int[count]; for (int i = 0; i < count; i++) indices[i] = i; }
                        var set = isRing ? ring : stone;
                        // A trailing group of fewer than three indices is dropped.
                        for (int i = 0; i + 2 < indices.Length; i += 3) { set.Add(vbase + indices[i]); set.Add(vbase + indices[i + 1]); set.Add(vbase + indices[i + 2]); }
                    }
                }

                // Both later geometry steps and the measurements need ring vertices, so a mesh
                // without ring triangles is rejected.
                if (px.Count == 0 || ring.Count == 0) { err = "brak pierścienia"; return null; }

                // os od zera
                float gy = float.MaxValue; for (int i = 0; i < py.Count; i++) if (py[i] < gy) gy = py[i];
                // Shifts every vertex so the lowest point of the whole model sits at Y = 0.
                for (int i = 0; i < py.Count; i++) py[i] -= gy;

                float teeth = float.MaxValue, rmaxY = float.MinValue, rminX = float.MaxValue, rmaxX = float.MinValue, rminZ = float.MaxValue, rmaxZ = float.MinValue;
                var inRing = new bool[px.Count];
                // Flags each ring vertex once, so vertices shared by several ring triangles do not
                // weigh more in the centroid.
                for (int i = 0; i < ring.Count; i++) inRing[ring[i]] = true;
                double sx = 0, sz = 0; int cn = 0;
                // The X/Z extents cover all vertices, while teeth and the centroid sums use only
                // ring vertices.
                for (int i = 0; i < px.Count; i++) { if (px[i] > rmaxX) rmaxX = px[i]; if (px[i] < rminX) rminX = px[i]; if (pz[i] > rmaxZ) rmaxZ = pz[i]; if (pz[i] < rminZ) rminZ = pz[i]; if (inRing[i]) { if (py[i] < teeth) teeth = py[i]; sx += px[i]; sz += pz[i]; cn++; } }
                // cn is above zero here because the ring list was checked to be non-empty.
                float centerX = (float)(sx / cn), centerZ = (float)(sz / cn);
                float hole = float.MaxValue;
                // Hole becomes the smallest horizontal distance from the ring centroid to any ring
                // vertex, which is the inner radius of the ring opening.
                for (int i = 0; i < px.Count; i++) if (inRing[i]) { float dx = px[i] - centerX, dz = pz[i] - centerZ, dd = (float)Math.Sqrt(dx * dx + dz * dz); if (dd < hole) hole = dd; }

                return new Baked { Px = px.ToArray(), Py = py.ToArray(), Pz = pz.ToArray(), Nx = nx.ToArray(), Ny = ny.ToArray(), Nz = nz.ToArray(), U = u.ToArray(), V = v.ToArray(),
                    Cr = cr.ToArray(), Cg = cg.ToArray(), Cb = cb.ToArray(), Ca = ca.ToArray(),
                    Mr = mr.ToArray(), Mg = mg.ToArray(), Mb = mb.ToArray(), Ma = ma.ToArray(),
                    Color0Verts = color0Verts, Color1Verts = color1Verts, GoldVerts = goldVerts,
                    Stone = stone.ToArray(), Ring = ring.ToArray(),
                    MinY = 0, RingMinY = teeth, Span = Math.Max(rmaxX - rminX, rmaxZ - rminZ), Hole = hole, CenterX = centerX, CenterZ = centerZ,
                    Tris = (stone.Count + ring.Count) / 3 };
            }
            catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; return null; }
        }

        /// <summary>
        /// Sciaga wierzcholki pierscienia ku medianie jego promienia (keep=1 nie zmienia ksztaltu),
        /// potem skaluje calosc do targetSpan i centruje na osi pierscienia.
        /// </summary>
        internal static void Narrow(Baked b, float keep, float targetSpan)
        {
            // Requires at least one ring vertex; with none, radii is empty and the median lookup
            // throws.
            int n = b.Px.Length;
            var inRing = new bool[n];
            for (int i = 0; i < b.Ring.Length; i++) inRing[b.Ring[i]] = true;

            double sx = 0, sz = 0, sy = 0; int cn = 0;
            for (int i = 0; i < n; i++) if (inRing[i]) { sx += b.Px[i]; sz += b.Pz[i]; sy += b.Py[i]; cn++; }
            float cx = (float)(sx / cn), cz = (float)(sz / cn), cy = (float)(sy / cn);
            // mediana promienia ringu - nie skrajne punkty: jeden ostry najazd na pierscien nie rusza okregu
            var radii = new List<float>();
            for (int i = 0; i < n; i++) if (inRing[i]) { float dx = b.Px[i] - cx, dz = b.Pz[i] - cz; radii.Add((float)Math.Sqrt(dx * dx + dz * dz)); }
            radii.Sort();
            // Index Count/2 picks the upper middle element for even counts; e.g. radii 1, 2, 3, 4
            // gives 3.
            float median = radii[radii.Count / 2];
            for (int i = 0; i < n; i++)
            {
                if (!inRing[i]) continue;
                float dx = b.Px[i] - cx, dz = b.Pz[i] - cz;
                float r = (float)Math.Sqrt(dx * dx + dz * dz);
                // Linear blend toward the median; e.g. median 1, r 1.4 and keep 0.5 gives target
                // 1.2, and keep 0 puts every ring vertex on the median circle.
                float target = median + (r - median) * keep;
                // Vertices on the axis keep their position instead of dividing by zero.
                float s = r > 1e-5f ? target / r : 1f;
                // Only ring vertices move; stone vertices and every normal are left as they are.
                b.Px[i] = cx + dx * s; b.Pz[i] = cz + dz * s;
                b.Py[i] = cy + (b.Py[i] - cy) * keep;
            }

            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue, y0 = float.MaxValue;
            // The box is taken over all vertices after the ring change, so the scale below fits
            // the whole model.
            for (int i = 0; i < n; i++) { if (b.Px[i] < x0) x0 = b.Px[i]; if (b.Px[i] > x1) x1 = b.Px[i]; if (b.Pz[i] < z0) z0 = b.Pz[i]; if (b.Pz[i] > z1) z1 = b.Pz[i]; if (b.Py[i] < y0) y0 = b.Py[i]; }
            // TUTAJ ZMIANA WYSOKOSCI 
            float dia = Math.Max(x1 - x0, z1 - z0), s2 = dia > 1e-5f ? targetSpan / dia : 1f;
            float ccx = (x0 + x1) * 0.5f, ccz = (z0 + z1) * 0.5f;
            // XZ scales about the box centre, while Y first drops to a minimum of 0 and is then
            // scaled, so the model stays on the ground.
            for (int i = 0; i < n; i++) { b.Px[i] = ccx + (b.Px[i] - ccx) * s2; b.Pz[i] = ccz + (b.Pz[i] - ccz) * s2; b.Py[i] = (b.Py[i] - y0) * s2; }

            float ry0 = float.MaxValue, minR = float.MaxValue;
            sx = 0; sz = 0; cn = 0;
            // The ring centroid and the lowest ring Y are recomputed in the new scale.
            for (int i = 0; i < n; i++) if (inRing[i]) { sx += b.Px[i]; sz += b.Pz[i]; cn++; if (b.Py[i] < ry0) ry0 = b.Py[i]; }
            float ncx = (float)(sx / cn), ncz = (float)(sz / cn);
            for (int i = 0; i < n; i++) if (inRing[i]) { float dx = b.Px[i] - ncx, dz = b.Pz[i] - ncz, r = (float)Math.Sqrt(dx * dx + dz * dz); if (r < minR) minR = r; }
            x0 = float.MaxValue; x1 = float.MinValue; z0 = float.MaxValue; z1 = float.MinValue;
            // The span is taken before the final shift; a translation does not change it.
            for (int i = 0; i < n; i++) { if (b.Px[i] < x0) x0 = b.Px[i]; if (b.Px[i] > x1) x1 = b.Px[i]; if (b.Pz[i] < z0) z0 = b.Pz[i]; if (b.Pz[i] > z1) z1 = b.Pz[i]; }
            // Moves the ring centroid to X = Z = 0, which is why CenterX and CenterZ are stored as
            // 0.
            for (int i = 0; i < n; i++) { b.Px[i] -= ncx; b.Pz[i] -= ncz; }
            b.MinY = 0; b.RingMinY = ry0; b.Span = Math.Max(x1 - x0, z1 - z0); b.Hole = minR; b.CenterX = 0; b.CenterZ = 0;
        }

        /// <summary>
        /// Obraca caly model tak, by os pierscienia (PCA) stala pionowo, stawia go na ziemi
        /// i centruje na osi pierscienia. Zwraca pierwotny przechyl osi w stopniach.
        /// </summary>
        internal static float LevelRing(Baked b)
        {
            // Returns 0 and leaves the geometry untouched when there are no vertices or no ring
            // triangles.
            if (b == null || b.Px == null || b.Px.Length == 0 || b.Ring == null || b.Ring.Length < 3) return 0f;
            int n = b.Px.Length;
            var inRing = new bool[n];
            for (int i = 0; i < b.Ring.Length; i++) inRing[b.Ring[i]] = true;

            double sx = 0, sy = 0, sz = 0; int cnt = 0;
            for (int i = 0; i < n; i++) if (inRing[i]) { sx += b.Px[i]; sy += b.Py[i]; sz += b.Pz[i]; cnt++; }
            if (cnt < 3) return 0f;
            // Rotation happens about this ring centroid, so the ring stays in place while the
            // model turns.
            float cx = (float)(sx / cnt), cy = (float)(sy / cnt), cz = (float)(sz / cnt);

            // Builds the unnormalised covariance of the ring vertices; a flat ring spreads least
            // along its axis.
            double cxx = 0, cyy = 0, czz = 0, cxy = 0, cxz = 0, cyz = 0;
            for (int i = 0; i < n; i++)
            {
                if (!inRing[i]) continue;
                double dx = b.Px[i] - cx, dy = b.Py[i] - cy, dz = b.Pz[i] - cz;
                cxx += dx * dx; cyy += dy * dy; czz += dz * dz;
                cxy += dx * dy; cxz += dx * dz; cyz += dy * dz;
            }

            double[,] A = new double[,] { { cxx, cxy, cxz }, { cxy, cyy, cyz }, { cxz, cyz, czz } };
            double[,] V = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            // Jacobi eigen solver: each step zeroes the largest off-diagonal entry with a plane
            // rotation, and V collects those rotations so its columns end as eigenvectors.
            for (int iter = 0; iter < 80; iter++)
            {
                int p = 0, e = 1; double mx = Math.Abs(A[0, 1]);
                if (Math.Abs(A[0, 2]) > mx) { p = 0; e = 2; mx = Math.Abs(A[0, 2]); }
                if (Math.Abs(A[1, 2]) > mx) { p = 1; e = 2; mx = Math.Abs(A[1, 2]); }
                // Stops once the matrix is diagonal to within this tolerance, and otherwise stops
                // after at most 80 rotations.
                if (mx < 1e-14) break;
                double app = A[p, p], aqq = A[e, e], apq = A[p, e];
                // theta and t come from the standard Jacobi formula, where t is the smaller root
                // of t*t + 2*theta*t - 1 = 0.
                double theta = Math.Abs(apq) > 1e-30 ? (aqq - app) / (2.0 * apq) : 0;
                double t = Math.Abs(apq) > 1e-30 ? Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(1.0 + theta * theta)) : 0;
                // Math.Sign(0) returns 0, so without this line equal diagonal entries would give t
                // = 0 and no rotation; t = 1 rotates by 45 degrees instead.
                if (theta == 0 && Math.Abs(apq) > 1e-30) t = 1;
                double c = 1.0 / Math.Sqrt(1.0 + t * t), s = t * c;
                for (int k = 0; k < 3; k++)
                {
                    double aPk = A[p, k], aQk = A[e, k];
                    // The row update followed by the column update applies the rotation on both
                    // sides, keeping A symmetric.
                    A[p, k] = c * aPk - s * aQk; A[e, k] = s * aPk + c * aQk;
                }
                for (int k = 0; k < 3; k++)
                {
                    double akP = A[k, p], akQ = A[k, e];
                    A[k, p] = c * akP - s * akQ; A[k, e] = s * akP + c * akQ;
                }
                for (int k = 0; k < 3; k++)
                {
                    double vP = V[k, p], vQ = V[k, e];
                    V[k, p] = c * vP - s * vQ; V[k, e] = s * vP + c * vQ;
                }
            }
            // The eigenvector with the smallest eigenvalue is the direction of least spread, which
            // is the ring axis.
            int minI = 0;
            if (A[1, 1] < A[minI, minI]) minI = 1;
            if (A[2, 2] < A[minI, minI]) minI = 2;
            double dirX = V[0, minI], dirY = V[1, minI], dirZ = V[2, minI];
            double dl = Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ); if (dl < 1e-12) dl = 1;
            dirX /= dl; dirY /= dl; dirZ /= dl;
            // An eigenvector's sign is arbitrary, so it is flipped to point up; this keeps the
            // tilt between 0 and 90 degrees.
            if (dirY < 0) { dirX = -dirX; dirY = -dirY; dirZ = -dirZ; }
            // Clamping keeps Acos within its domain against rounding; e.g. an axis of (0, 0.866,
            // 0.5) gives 30 degrees.
            float tiltDeg = (float)(Math.Acos(Math.Max(-1, Math.Min(1, dirY))) * 180.0 / Math.PI);
            double dot = dirY;
            double[,] R = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            // An axis within about 0.08 degrees of vertical leaves R as identity.
            if (dot < -0.999999) { R[1, 1] = -1; R[2, 2] = -1; }
            else if (dot < 0.999999)
            {
                // This is the cross product of the axis with +Y, the rotation axis that carries
                // the ring axis onto +Y.
                double vx = -dirZ, vy = 0, vz = dirX;
                double vl = Math.Sqrt(vx * vx + vy * vy + vz * vz); if (vl < 1e-12) vl = 1;
                vx /= vl; vy /= vl; vz /= vl;
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, dot)));
                double c = Math.Cos(angle), s = Math.Sin(angle), ic = 1.0 - c;
                // Rodrigues' formula builds the matrix for a rotation by angle about the unit
                // vector (vx, vy, vz).
                R[0, 0] = c + vx * vx * ic; R[0, 1] = vx * vy * ic - vz * s; R[0, 2] = vx * vz * ic + vy * s;
                R[1, 0] = vy * vx * ic + vz * s; R[1, 1] = c + vy * vy * ic; R[1, 2] = vy * vz * ic - vx * s;
                R[2, 0] = vz * vx * ic - vy * s; R[2, 1] = vz * vy * ic + vx * s; R[2, 2] = c + vz * vz * ic;
            }
            for (int i = 0; i < n; i++)
            {
                double ux = b.Px[i] - cx, uy = b.Py[i] - cy, uz = b.Pz[i] - cz;
                float nx = (float)(R[0, 0] * ux + R[0, 1] * uy + R[0, 2] * uz);
                float ny = (float)(R[1, 0] * ux + R[1, 1] * uy + R[1, 2] * uz);
                float nz = (float)(R[2, 0] * ux + R[2, 1] * uy + R[2, 2] * uz);
                b.Px[i] = nx; b.Py[i] = ny; b.Pz[i] = nz;
                // R is a pure rotation, so normals can be rotated by R directly; renormalising
                // only removes float drift.
                double ox = b.Nx[i], oy = b.Ny[i], oz = b.Nz[i];
                float mx = (float)(R[0, 0] * ox + R[0, 1] * oy + R[0, 2] * oz);
                float my = (float)(R[1, 0] * ox + R[1, 1] * oy + R[1, 2] * oz);
                float mz = (float)(R[2, 0] * ox + R[2, 1] * oy + R[2, 2] * oz);
                float mluv = (float)Math.Sqrt(mx * mx + my * my + mz * mz);
                if (mluv < 1e-8f) mluv = 1;
                b.Nx[i] = mx / mluv; b.Ny[i] = my / mluv; b.Nz[i] = mz / mluv;
            }

            float newY0 = float.MaxValue, newSx0 = float.MaxValue, newSx1 = float.MinValue, newSz0 = float.MaxValue, newSz1 = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (b.Py[i] < newY0) newY0 = b.Py[i];
                if (b.Px[i] < newSx0) newSx0 = b.Px[i];
                if (b.Px[i] > newSx1) newSx1 = b.Px[i];
                if (b.Pz[i] < newSz0) newSz0 = b.Pz[i];
                if (b.Pz[i] > newSz1) newSz1 = b.Pz[i];
            }
            float newCxAll = (newSx0 + newSx1) * 0.5f, newCzAll = (newSz0 + newSz1) * 0.5f;
            for (int i = 0; i < n; i++)
            {
                // The shift below drops the lowest vertex to Y = 0, putting the model on the
                // ground.
                b.Px[i] -= newCxAll; b.Pz[i] -= newCzAll;
                b.Py[i] -= newY0;
            }
            float ry0 = float.MaxValue, minR = float.MaxValue;
            sx = 0; sz = 0; cnt = 0;
            for (int i = 0; i < n; i++) if (inRing[i]) { sx += b.Px[i]; sz += b.Pz[i]; cnt++; if (b.Py[i] < ry0) ry0 = b.Py[i]; }
            // Math.Max guards the division, even though at least three ring vertices passed the
            // earlier check.
            float ncx = (float)(sx / Math.Max(1, cnt)), ncz = (float)(sz / Math.Max(1, cnt));
            for (int i = 0; i < n; i++) if (inRing[i]) { float dx = b.Px[i] - ncx, dz = b.Pz[i] - ncz, r = (float)Math.Sqrt(dx * dx + dz * dz); if (r < minR) minR = r; }
            newSx0 = float.MaxValue; newSx1 = float.MinValue; newSz0 = float.MaxValue; newSz1 = float.MinValue;
            for (int i = 0; i < n; i++) { if (b.Px[i] < newSx0) newSx0 = b.Px[i]; if (b.Px[i] > newSx1) newSx1 = b.Px[i]; if (b.Pz[i] < newSz0) newSz0 = b.Pz[i]; if (b.Pz[i] > newSz1) newSz1 = b.Pz[i]; }
            // The final XZ shift puts the ring centroid at the origin and replaces the earlier
            // box-centre shift for the stored centre.
            for (int i = 0; i < n; i++) { b.Px[i] -= ncx; b.Pz[i] -= ncz; }
            b.MinY = 0; b.RingMinY = ry0; b.Span = Math.Max(newSx1 - newSx0, newSz1 - newSz0); b.Hole = minR; b.CenterX = 0; b.CenterZ = 0;
            return tiltDeg;
        }

        /// <summary>
        /// Zwraca przechyl osi pierscienia (PCA) od pionu w stopniach, bez zmiany geometrii.
        /// </summary>
        internal static float RingTiltDeg(Baked b)
        {
            // Runs the same PCA as LevelRing on ring vertices but stops after at most 40 rotations
            // and writes nothing back.
            if (b == null || b.Ring == null || b.Ring.Length < 3) return 0f;
            int n = b.Px.Length;
            var inRing = new bool[n];
            for (int i = 0; i < b.Ring.Length; i++) inRing[b.Ring[i]] = true;
            double sx = 0, sy = 0, sz = 0; int cnt = 0;
            for (int i = 0; i < n; i++) if (inRing[i]) { sx += b.Px[i]; sy += b.Py[i]; sz += b.Pz[i]; cnt++; }
            if (cnt < 3) return 0f;
            float cx = (float)(sx / cnt), cy = (float)(sy / cnt), cz = (float)(sz / cnt);
            double cxx = 0, cyy = 0, czz = 0, cxy = 0, cxz = 0, cyz = 0;
            for (int i = 0; i < n; i++)
            {
                if (!inRing[i]) continue;
                double dx = b.Px[i] - cx, dy = b.Py[i] - cy, dz = b.Pz[i] - cz;
                cxx += dx * dx; cyy += dy * dy; czz += dz * dz;
                cxy += dx * dy; cxz += dx * dz; cyz += dy * dz;
            }
            double[,] A = new double[,] { { cxx, cxy, cxz }, { cxy, cyy, cyz }, { cxz, cyz, czz } };
            double[,] V = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int iter = 0; iter < 40; iter++)
            {
                int p = 0, e = 1; double mx = Math.Abs(A[0, 1]);
                if (Math.Abs(A[0, 2]) > mx) { p = 0; e = 2; mx = Math.Abs(A[0, 2]); }
                if (Math.Abs(A[1, 2]) > mx) { p = 1; e = 2; mx = Math.Abs(A[1, 2]); }
                if (mx < 1e-14) break;
                double app = A[p, p], aqq = A[e, e], apq = A[p, e];
                double theta = Math.Abs(apq) > 1e-30 ? (aqq - app) / (2.0 * apq) : 0;
                double t = Math.Abs(apq) > 1e-30 ? Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(1.0 + theta * theta)) : 0;
                // When theta is 0, Math.Sign gives t = 0, so this step applies no rotation.
                double c = 1.0 / Math.Sqrt(1.0 + t * t), s = t * c;
                for (int k = 0; k < 3; k++) { double aPk = A[p, k], aQk = A[e, k]; A[p, k] = c * aPk - s * aQk; A[e, k] = s * aPk + c * aQk; }
                for (int k = 0; k < 3; k++) { double akP = A[k, p], akQ = A[k, e]; A[k, p] = c * akP - s * akQ; A[k, e] = s * akP + c * akQ; }
                for (int k = 0; k < 3; k++) { double vP = V[k, p], vQ = V[k, e]; V[k, p] = c * vP - s * vQ; V[k, e] = s * vP + c * vQ; }
            }
            int minI = 0;
            if (A[1, 1] < A[minI, minI]) minI = 1;
            if (A[2, 2] < A[minI, minI]) minI = 2;
            double dirX = V[0, minI], dirY = V[1, minI], dirZ = V[2, minI];
            double dl = Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ); if (dl < 1e-12) dl = 1;
            // Only the vertical component is needed; the absolute value plays the part of flipping
            // the axis upward.
            dirY /= dl;
            if (dirY < 0) dirY = -dirY;
            return (float)(Math.Acos(Math.Max(-1, Math.Min(1, dirY))) * 180.0 / Math.PI);
        }

        internal static float RaiseVisual(Baked b, float targetTop)
        {
            return 1f;
        }

        /// <summary>
        /// Depth-first walk that sets each node's world matrix to the parent matrix times its local
        /// matrix.
        /// </summary>
        private static void Walk(List<object> nodes, int i, double[] parent, double[][] world, int depth)
        {
            // Out-of-range indices are ignored; a node that already has a matrix is not revisited,
            // which ends cycles and keeps the first path for shared nodes, and depth is capped at
            // 32.
            if (i < 0 || i >= nodes.Count || depth > 32 || world[i] != null) return;
            var node = (Dictionary<string, object>)nodes[i];
            world[i] = Mul(parent, Local(node));
            foreach (var c in L(node, "children")) Walk(nodes, I(c), world[i], world, depth + 1);
        }

        private static double[] Local(Dictionary<string, object> n)
        {
            // A glTF matrix is stored as 16 values in column-major order, the same layout Mul
            // expects.
            if (n.ContainsKey("matrix"))
            {
                var m = (List<object>)n["matrix"]; var r = new double[16];
                for (int i = 0; i < 16; i++) r[i] = D(m[i]); return r;
            }
            double[] t = V(n, "translation", 0, 3), q = V(n, "rotation", 0, 4), s = V(n, "scale", 1, 3);
            // With no rotation given, the quaternion is (0,0,0,1), the identity; translation
            // defaults to 0 and scale to 1.
            if (!n.ContainsKey("rotation")) q[3] = 1;
            double a = q[0], b = q[1], c = q[2], w = q[3];
            // Each group of four is one column of R*S: the rotation columns are scaled by sx, sy
            // and sz, and the last column holds the translation.
            return new double[] {
                (1 - 2 * (b * b + c * c)) * s[0], 2 * (a * b + c * w) * s[0], 2 * (a * c - b * w) * s[0], 0,
                2 * (a * b - c * w) * s[1], (1 - 2 * (a * a + c * c)) * s[1], 2 * (b * c + a * w) * s[1], 0,
                2 * (a * c + b * w) * s[2], 2 * (b * c - a * w) * s[2], (1 - 2 * (a * a + b * b)) * s[2], 0,
                t[0], t[1], t[2], 1 };
        }

        private static double[] Inv3(double[] m)
        {
            // Reads the upper 3x3 of the column-major matrix as rows [a b c; dd e f; g h i].
            double a = m[0], b = m[4], c = m[8], dd = m[1], e = m[5], f = m[9], g = m[2], h = m[6], i = m[10];
            double A = e * i - f * h, B = f * g - dd * i, C = dd * h - e * g;
            // A nearly singular matrix is treated as if its determinant were 1, so the adjugate is
            // returned unscaled instead of dividing by zero.
            double det = a * A + b * B + c * C; if (Math.Abs(det) < 1e-12) det = 1;
            double id = 1.0 / det;
            // The result is the row-major inverse; the cofactors A, B and C of the first row are
            // reused in the determinant.
            return new double[] { A * id, (c * h - b * i) * id, (b * f - c * e) * id,
                                  B * id, (a * i - c * g) * id, (c * dd - a * f) * id,
                                  C * id, (b * g - a * h) * id, (a * e - b * dd) * id };
        }

        /// <summary>
        /// Column-major 4x4 product a*b, so a child's local transform is applied before its
        /// parent's.
        /// </summary>
        private static double[] Mul(double[] a, double[] b)
        {
            var r = new double[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                {
                    double s = 0;
                    // a[k*4+row] is entry (row, k) and b[col*4+k] is entry (k, col).
                    for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[col * 4 + k];
                    r[col * 4 + row] = s;
                }
            return r;
        }

        private static float[] Read(byte[] d, int bin, int binLen, Dictionary<string, object> j, int ai, out int count, out int comps)
        {
            var acc = (Dictionary<string, object>)L(j, "accessors")[ai];
            count = I(acc["count"]);
            string type = (string)acc["type"];
            // SCALAR, VEC2 and VEC3 map to 1-3 components; any other type string, such as VEC4, is
            // read as 4.
            comps = type == "SCALAR" ? 1 : type == "VEC2" ? 2 : type == "VEC3" ? 3 : 4;
            int ct = I(acc["componentType"]);
            bool norm = acc.ContainsKey("normalized") && acc["normalized"] is bool && (bool)acc["normalized"];
            // Per glTF, 5126 is float and 5125 unsigned int (4 bytes each), 5123 unsigned short (2
            // bytes), and any other code is read as one unsigned byte.
            int size = ct == 5126 || ct == 5125 ? 4 : ct == 5123 ? 2 : 1;
            var bv = (Dictionary<string, object>)L(j, "bufferViews")[I(acc["bufferView"])];
            // Offsets are measured from the start of the binary chunk; the bufferView's buffer
            // index is not read.
            int basePos = bin + (bv.ContainsKey("byteOffset") ? I(bv["byteOffset"]) : 0) + (acc.ContainsKey("byteOffset") ? I(acc["byteOffset"]) : 0);
            // Interleaved views give byteStride; otherwise elements are packed with no gap.
            int stride = bv.ContainsKey("byteStride") ? I(bv["byteStride"]) : size * comps;
            var o = new float[count * comps];
            for (int e = 0; e < count; e++)
                for (int t = 0; t < comps; t++)
                {
                    int pos = basePos + e * stride + t * size;
                    // Components that would read outside the binary chunk are skipped and stay 0
                    // in the output.
                    if (pos < bin || pos + size > bin + binLen) continue;
                    float v;
                    if (ct == 5126) v = BitConverter.ToSingle(d, pos);
                    else if (ct == 5125) v = BitConverter.ToUInt32(d, pos);
                    else if (ct == 5123) { var s = BitConverter.ToUInt16(d, pos); v = norm ? s / 65535f : s; }
                    else { var s = d[pos]; v = norm ? s / 255f : s; }
                    o[e * comps + t] = v;
                }
            return o;
        }

        /// <summary>
        /// Returns an empty list when the dictionary is null, the key is missing, or the value is
        /// not a list, so callers can loop without checks.
        /// </summary>
        private static List<object> L(Dictionary<string, object> o, string k) => o != null && o.ContainsKey(k) ? o[k] as List<object> ?? new List<object>() : new List<object>();
        /// <summary>
        /// The cast truncates toward zero, so 2.9 becomes 2.
        /// </summary>
        private static int I(object o) => (int)D(o);
        /// <summary>
        /// JSON numbers usually arrive as double; other boxed values are converted with the
        /// invariant culture so the locale's decimal separator does not matter.
        /// </summary>
        private static double D(object o) => o is double ? (double)o : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        private static double[] V(Dictionary<string, object> n, string k, double def, int len)
        {
            // Starts from the default and overwrites only as many entries as the JSON list
            // supplies, so a short list keeps the remaining defaults.
            var r = new double[len]; for (int i = 0; i < len; i++) r[i] = def;
            if (n.ContainsKey(k)) { var l = (List<object>)n[k]; for (int i = 0; i < len && i < l.Count; i++) r[i] = D(l[i]); }
            return r;
        }
    }
}
