/*
 * Loads a binary glTF 2.0 file into one flat, welded triangle mesh, with helpers to scale it and
 * reduce its colours to a small palette. Parse checks the GLB header, reads the JSON chunk with a
 * small built-in parser and locates the BIN chunk. It then walks the scene's node tree, and every
 * triangle primitive appends its world-transformed positions, normals and colours to one shared
 * accumulator. Weld merges vertices whose quantized positions match, drops degenerate triangles
 * and unused vertices, and computes normals and bounds. Fit and Cluster work afterwards on the
 * resulting GlbMesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>Czyta binarne GLB (glTF 2.0) dla rekwizytów.</summary>
    internal static class ScrollGlb
    {
        /// <summary>
        /// The quantization step used by Key: positions that round to the same multiple of this
        /// value become one vertex.
        /// </summary>
        internal const float WeldEps = 1e-5f;   // ~0.01 mm (pos. m)

        /// <summary>
        /// Returns null with err set on any failure. Exceptions thrown by Read, the JSON parser or
        /// invalid indices are turned into the exception type name and message by the catch.
        /// </summary>
        internal static GlbMesh Parse(byte[] d, out string err)
        {
            err = null;
            try
            {
                // Header layout: bytes 0–3 hold the magic, 4–7 the version, 12–15 the JSON chunk
                // length and 16–19 its chunk type, so the JSON text starts at offset 20.
                if (d == null || d.Length < 28 || BitConverter.ToUInt32(d, 0) != 0x46546C67)
                { err = "to nie jest glb"; return null; }
                if (BitConverter.ToUInt32(d, 4) != 2) { err = "glb nie w wersji 2"; return null; }
                int jlen = (int)BitConverter.ToUInt32(d, 12);
                if (BitConverter.ToUInt32(d, 16) != 0x4E4F534A)
                { err = "brak kawałka JSON"; return null; }
                string json = Encoding.UTF8.GetString(d, 20, jlen);
                var root = Json.Parse(json) as Dictionary<string, object>;
                // The BIN chunk header is expected right after the JSON data, with its length at
                // bin, its type at bin+4 and its payload from bin+8. If it is absent, binOff stays
                // -1 and parsing stops.
                int bin = 20 + jlen, binLen = 0, binOff = -1;
                if (bin + 8 <= d.Length && BitConverter.ToUInt32(d, bin + 4) == 0x004E4942)
                { binLen = (int)BitConverter.ToUInt32(d, bin); binOff = bin + 8; }
                if (root == null || binOff < 0) { err = "brak danych BIN"; return null; }

                var ctx = new Ctx { D = d, Bin = binOff, BinLen = binLen, J = root };
                var acc = new Acc();
                var nodes = L(root, "nodes");
                var roots = new List<int>();
                var scenes = L(root, "scenes");
                // Roots come from the scene named by "scene" (else scene 0) when that scene lists
                // nodes. Otherwise every node that no node lists as a child is a root. Example:
                // with three nodes where node 0 has children [1], the roots are 0 and 2.
                int si = root.ContainsKey("scene") ? I(root["scene"]) : 0;
                if (scenes.Count > si && L((Dictionary<string, object>)scenes[si], "nodes").Count > 0)
                    foreach (object n in L((Dictionary<string, object>)scenes[si], "nodes")) roots.Add(I(n));
                else
                {
                    var seen = new HashSet<int>();
                    foreach (object n in nodes)
                        foreach (object c in L((Dictionary<string, object>)n, "children")) seen.Add(I(c));
                    for (int i = 0; i < nodes.Count; i++) if (!seen.Contains(i)) roots.Add(i);
                }
                // Each root starts from the identity matrix at depth 0. All primitives append into
                // the same acc, so the result is one merged mesh.
                foreach (int r in roots) Walk(ctx, acc, nodes, r, Identity(), 0);
                // Triangles rejected for out-of-range indices never reach acc.Tri, so a file made
                // only of those also ends here.
                if (acc.Tri.Count == 0) { err = "brak trójkątów"; return null; }
                return Weld(acc);
            }
            catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; return null; }
        }

        // ── drzewo sceny ──────────────────────────────────────────────────

        private static void Walk(Ctx x, Acc a, List<object> nodes, int ni,
                                 double[] parent, int depth)
        {
            // Out-of-range node indices are ignored, and recursion stops beyond depth 32, which
            // also bounds cycles in the children lists. The world matrix is parent·local, and it
            // is passed down to the children.
            if (ni < 0 || ni >= nodes.Count || depth > 32) return;
            var n = (Dictionary<string, object>)nodes[ni];
            double[] m = Mul(parent, Local(n));
            if (n.ContainsKey("mesh"))
            {
                var meshes = L(x.J, "meshes");
                // An invalid mesh index throws, which Parse reports through err.
                var mesh = (Dictionary<string, object>)meshes[I(n["mesh"])];
                foreach (var p in L(mesh, "primitives"))
                    Prim(x, a, (Dictionary<string, object>)p, m);
            }
            foreach (object c in L(n, "children"))
                Walk(x, a, nodes, I(c), m, depth + 1);
        }

        private static void Prim(Ctx x, Acc a, Dictionary<string, object> p, double[] m)
        {
            // A primitive without "mode" is treated as triangles (mode 4); any other explicit mode
            // is skipped, as is a primitive without POSITION.
            if (p.ContainsKey("mode") && I(p["mode"]) != 4) return;   // tylko trójkąty
            var attr = (Dictionary<string, object>)p["attributes"];
            if (!attr.ContainsKey("POSITION")) return;
            int cnt, comps;
            float[] pos = Read(x, I(attr["POSITION"]), out cnt, out comps);   // zawsze z offsetem akcesora/widoku
            float[] nrm = attr.ContainsKey("NORMAL") ? Read(x, I(attr["NORMAL"]), out _, out _) : null;
            float[] col = attr.ContainsKey("COLOR_0") ? Read(x, I(attr["COLOR_0"]), out _, out _) : null;
            // Example: 12 colour values for 3 vertices give 4 components (RGBA).
            int ccomps = col != null ? col.Length / Math.Max(1, cnt) : 0; // 3 lub 4
            // b is the index of this primitive's first vertex in the shared accumulator; it
            // offsets the local indices below.
            int b = a.P.Count / 3;

            for (int i = 0; i < cnt; i++)
            {
                // The matrix is column-major, with element (row, col) at m[col*4+row] and the
                // translation in m[12..14].
                double px = pos[i * comps], py = pos[i * comps + 1], pz = pos[i * comps + 2];
                a.P.Add((float)(m[0] * px + m[4] * py + m[8] * pz + m[12]));
                a.P.Add((float)(m[1] * px + m[5] * py + m[9] * pz + m[13]));
                a.P.Add((float)(m[2] * px + m[6] * py + m[10] * pz + m[14]));
                if (nrm != null)
                {
                    // Normals are read with a stride of 3 and multiplied by the 3×3 part only,
                    // without translation, then renormalized. A near-zero result keeps len at 1
                    // instead of dividing by zero.
                    double nx = nrm[i * 3], ny = nrm[i * 3 + 1], nz = nrm[i * 3 + 2];
                    double wx = m[0] * nx + m[4] * ny + m[8] * nz;
                    double wy = m[1] * nx + m[5] * ny + m[9] * nz;
                    double wz = m[2] * nx + m[6] * ny + m[10] * nz;
                    double len = Math.Sqrt(wx * wx + wy * wy + wz * wz);
                    if (len < 1e-12) len = 1;
                    a.N.Add((float)(wx / len)); a.N.Add((float)(wy / len)); a.N.Add((float)(wz / len));
                    a.AnyNormal = true;
                }
                else { a.N.Add(0); a.N.Add(0); a.N.Add(0); }
                // C holds four floats per vertex. RGB is converted from linear to sRGB, while
                // alpha is only clamped; without COLOR_0 every vertex is opaque white.
                for (int c = 0; c < 3; c++)
                    a.C.Add(col != null ? ToSrgb(col[i * ccomps + c]) : 1f);
                a.C.Add(col != null && ccomps >= 4 ? Clamp01(col[i * ccomps + 3]) : 1f);
            }

            int[] ind;
            // Index values come back from Read as floats and are cast to int. Without an indices
            // accessor, the vertices are taken in order.
            if (p.ContainsKey("indices"))
            {
                int ic;
                float[] iv = Read(x, I(p["indices"]), out ic, out _);
                ind = new int[ic];
                for (int i = 0; i < ic; i++) ind[i] = (int)iv[i];
            }
            else { ind = new int[cnt]; for (int i = 0; i < cnt; i++) ind[i] = i; }
            // Indices are used in groups of three, and a trailing incomplete group is ignored.
            // Every group counts toward TrisIn, but only groups whose three indices all lie in
            // 0..cnt-1 are kept, shifted by b.
            for (int i = 0; i + 2 < ind.Length; i += 3)
            {
                a.TrisIn++;
                if (ind[i] < cnt && ind[i + 1] < cnt && ind[i + 2] < cnt
                    && ind[i] >= 0 && ind[i + 1] >= 0 && ind[i + 2] >= 0)
                { a.Tri.Add(b + ind[i]); a.Tri.Add(b + ind[i + 1]); a.Tri.Add(b + ind[i + 2]); }
            }
        }

        /// <summary>
        /// Vertices are numbered in first-use order over the triangle list, so vertices no triangle
        /// references are never copied. A merged vertex takes its colour from the first original
        /// that created it, while the normals of all originals mapped to it are summed. Triangles
        /// that collapse to fewer than three distinct vertices are counted in degen and dropped.
        /// </summary>
        private static GlbMesh Weld(Acc a)
        {
            int n = a.P.Count / 3;
            var map = new Dictionary<long, int>();
            var remap = new int[n];            // stare wierzchołki → nowe (-1 nieużyty)
            for (int i = 0; i < n; i++) remap[i] = -1;
            var P = new List<float>(); var N = new List<double>(); var C = new List<float>();
            var tri = new List<int>();
            int degen = 0;

            for (int t = 0; t < a.Tri.Count; t += 3)
            {
                var idx = new int[3];
                for (int c = 0; c < 3; c++)
                {
                    int old = a.Tri[t + c];
                    // Each original vertex is mapped only once, so its normal is added once even
                    // if several triangles share it.
                    if (remap[old] < 0)
                    {
                        long k = Key(a.P[old * 3], a.P[old * 3 + 1], a.P[old * 3 + 2]);
                        int nv;
                        if (!map.TryGetValue(k, out nv))
                        {
                            nv = P.Count / 3; map[k] = nv;
                            P.Add(a.P[old * 3]); P.Add(a.P[old * 3 + 1]); P.Add(a.P[old * 3 + 2]);
                            N.Add(0); N.Add(0); N.Add(0);
                            for (int kk = 0; kk < 4; kk++) C.Add(a.C[old * 4 + kk]);
                        }
                        remap[old] = nv;
                        N[nv * 3] += a.N[old * 3]; N[nv * 3 + 1] += a.N[old * 3 + 1]; N[nv * 3 + 2] += a.N[old * 3 + 2];
                    }
                    idx[c] = remap[old];
                }
                if (idx[0] == idx[1] || idx[1] == idx[2] || idx[0] == idx[2]) { degen++; continue; }
                tri.Add(idx[0]); tri.Add(idx[1]); tri.Add(idx[2]);
            }

            // A welded vertex can end up unreferenced when every triangle using it was degenerate.
            // used marks the survivors and final renumbers them densely. Example: welded vertices
            // 0..3 with only 0, 2 and 3 used map to 0, -1, 1, 2.
            int nv2 = P.Count / 3;
            var used = new bool[nv2];
            foreach (int v in tri) used[v] = true;
            var final = new int[nv2];
            int used2 = 0;
            for (int i = 0; i < nv2; i++) final[i] = used[i] ? used2++ : -1;  // zwarta numeracja użytych

            var g = new GlbMesh
            {
                VertsIn = n, TrisIn = a.TrisIn, Degenerate = degen,
                Pos = new float[used2 * 3], Nrm = new float[used2 * 3], Col = new float[used2 * 4],
                Tri = new int[tri.Count],
            };
            for (int i = 0; i < nv2; i++)
                if (final[i] >= 0)
                {
                    int f = final[i];
                    for (int c = 0; c < 3; c++) g.Pos[f * 3 + c] = P[i * 3 + c];
                    for (int c = 0; c < 4; c++) g.Col[f * 4 + c] = C[i * 4 + c];
                }
            for (int i = 0; i < tri.Count; i++) g.Tri[i] = final[tri[i]];

            // Normalne: z pliku, a gdy ich nie ma — liczone z trójkątów.
            var nrm = new double[used2 * 3];
            // If any primitive had normals, the summed file normals are used for every vertex, and
            // primitives without normals contributed zeros. Otherwise each triangle's unnormalized
            // cross product is added to its three corners, so larger faces weigh more.
            if (a.AnyNormal)
            {
                for (int v = 0; v < nv2; v++) if (final[v] >= 0)
                    for (int c = 0; c < 3; c++) nrm[final[v] * 3 + c] = N[v * 3 + c];
            }
            else
            {
                for (int t = 0; t < g.Tri.Length; t += 3)
                {
                    int i1 = g.Tri[t], i2 = g.Tri[t + 1], i3 = g.Tri[t + 2];
                    double ux = g.Pos[i2 * 3] - g.Pos[i1 * 3], uy = g.Pos[i2 * 3 + 1] - g.Pos[i1 * 3 + 1],
                           uz = g.Pos[i2 * 3 + 2] - g.Pos[i1 * 3 + 2];
                    double vx = g.Pos[i3 * 3] - g.Pos[i1 * 3], vy = g.Pos[i3 * 3 + 1] - g.Pos[i1 * 3 + 1],
                           vz = g.Pos[i3 * 3 + 2] - g.Pos[i1 * 3 + 2];
                    double fx = uy * vz - uz * vy, fy = uz * vx - ux * vz, fz = ux * vy - uy * vx;
                    foreach (int v in new[] { i1, i2, i3 })
                    { nrm[v * 3] += fx; nrm[v * 3 + 1] += fy; nrm[v * 3 + 2] += fz; }
                }
            }
            // A zero-length normal falls back to +Y, (0, 1, 0).
            for (int v = 0; v < used2; v++)
            {
                double len = Math.Sqrt(nrm[v * 3] * nrm[v * 3] + nrm[v * 3 + 1] * nrm[v * 3 + 1]
                                     + nrm[v * 3 + 2] * nrm[v * 3 + 2]);
                if (len < 1e-12) { g.Nrm[v * 3 + 1] = 1; continue; }
                for (int c = 0; c < 3; c++) g.Nrm[v * 3 + c] = (float)(nrm[v * 3 + c] / len);
            }

            // Welded counts all merged vertices, including those later dropped with degenerate
            // triangles. Unused is the input vertex count minus that number.
            g.Welded = nv2; g.Unused = n - nv2;
            // If every triangle was degenerate, Min stays at float.MaxValue and Max at
            // float.MinValue.
            for (int c = 0; c < 3; c++) { g.Min[c] = float.MaxValue; g.Max[c] = float.MinValue; }
            for (int v = 0; v < used2; v++)
                for (int c = 0; c < 3; c++)
                {
                    float f = g.Pos[v * 3 + c];
                    if (f < g.Min[c]) g.Min[c] = f;
                    if (f > g.Max[c]) g.Max[c] = f;
                }
            return g;
        }

        /// <summary>
        /// Each coordinate is rounded to a multiple of WeldEps, and its low 21 bits are packed into
        /// one key with x highest. Coordinates differing by a multiple of 2^21 steps (about 21 m)
        /// therefore share a key.
        /// </summary>
        private static long Key(float x, float y, float z)
        {
            long q(float f) => ((long)Math.Round(f / WeldEps)) & 0x1FFFFF;
            return (q(x) << 42) | (q(y) << 21) | q(z);
        }

        // ── dopasowanie: oś najdłuższa idzie na [length] m ────────────────

        internal static float Fit(GlbMesh g, float length, out float[] center, out int axis)
        {
            // Returns the scale that makes the longest bounding-box side equal length; center is
            // the box midpoint and axis is that side's index, with ties keeping the lower axis.
            // Example: extents 2, 0.5 and 1 with length 1.5 give axis 0 and scale 0.75. A box no
            // larger than 1e-6 on every axis returns 1.
            center = new float[3];
            axis = 0;
            float best = -1;
            for (int c = 0; c < 3; c++)
            {
                center[c] = (g.Min[c] + g.Max[c]) * 0.5f;
                float d = g.Max[c] - g.Min[c];
                if (d > best) { best = d; axis = c; }
            }
            return best > 1e-6f ? length / best : 1f;
        }

        // ── paletka toonowa: k-means po kolorach, kolor sRGB per klaster ──

        internal static int[] Cluster(GlbMesh g, int k, out float[] colors)
        {
            // Runs k-means over each triangle's mean vertex colour and returns one cluster index
            // per triangle, with the cluster colours in colors. With no triangles, k becomes 1 but
            // no cluster is used, so colors comes back empty.
            int t = g.TriCount;
            // średni kolor trójkąta (sRGB, 0..1)
            var tcol = new float[t * 3];
            for (int i = 0; i < t; i++)
                for (int c = 0; c < 3; c++)
                    tcol[i * 3 + c] = (g.Col[g.Tri[i * 3] * 4 + c] + g.Col[g.Tri[i * 3 + 1] * 4 + c]
                                     + g.Col[g.Tri[i * 3 + 2] * 4 + c]) / 3f;

            k = Math.Max(1, Math.Min(k, t));
            // start: k klasterów rozłożonych po posortowanej jasności trójkątów
            var order = new int[t];
            for (int i = 0; i < t; i++) order[i] = i;
            Array.Sort(order, (a, b) => Lum(tcol, a).CompareTo(Lum(tcol, b)));
            var cent = new float[k * 3];
            for (int i = 0; i < k && t > 0; i++)
            {
                // Initial centres are taken from the brightness-sorted triangles at the middle of
                // k equal slices. Example: t=10 and k=2 pick sorted positions 2 and 7.
                int s = order[(int)((i + 0.5f) * t / k)];
                for (int c = 0; c < 3; c++) cent[i * 3 + c] = tcol[s * 3 + c];
            }

            var cls = new int[t];
            // Runs exactly twelve rounds of assigning each triangle to the nearest centre (squared
            // RGB distance, ties to the lower index) and recomputing the means. A cluster that
            // loses all its triangles keeps its old centre.
            for (int iter = 0; iter < 12; iter++)
            {
                for (int i = 0; i < t; i++)
                {
                    int best = 0; float bd = float.MaxValue;
                    for (int j = 0; j < k; j++)
                    {
                        float d = 0;
                        for (int c = 0; c < 3; c++)
                        {
                            float e = tcol[i * 3 + c] - cent[j * 3 + c]; d += e * e;
                        }
                        if (d < bd) { bd = d; best = j; }
                    }
                    cls[i] = best;
                }
                var sum = new double[k * 3]; var cnt = new int[k];
                for (int i = 0; i < t; i++)
                {
                    cnt[cls[i]]++;
                    for (int c = 0; c < 3; c++) sum[cls[i] * 3 + c] += tcol[i * 3 + c];
                }
                for (int j = 0; j < k; j++)
                    if (cnt[j] > 0)
                        for (int c = 0; c < 3; c++) cent[j * 3 + c] = (float)(sum[j * 3 + c] / cnt[j]);
            }

            // wyrzuć klastry bez trójkątów i zgęść numerację
            var remap = new int[k];
            int n = 0;
            var used = new bool[k];
            foreach (int c in cls) used[c] = true;
            // Empty clusters map to -1 and the rest are renumbered in order, so the returned
            // indices are dense and index straight into colors.
            for (int j = 0; j < k; j++) remap[j] = used[j] ? n++ : -1;

            colors = new float[n * 3];
            for (int j = 0; j < k; j++)
                if (remap[j] >= 0)
                    for (int c = 0; c < 3; c++) colors[remap[j] * 3 + c] = cent[j * 3 + c];
            for (int i = 0; i < t; i++) cls[i] = remap[cls[i]];
            return cls;
        }

        /// <summary>
        /// Applies the Rec. 709 luminance weights to the averaged sRGB colour; it is used only to
        /// order the initial centres.
        /// </summary>
        private static float Lum(float[] c, int t)
            => 0.2126f * c[t * 3] + 0.7152f * c[t * 3 + 1] + 0.0722f * c[t * 3 + 2];

        /// <summary>
        /// The standard linear-to-sRGB transfer function, with the input clamped first. Example:
        /// linear 0.5 becomes about 0.735.
        /// </summary>
        internal static float ToSrgb(float l)
        {
            l = Clamp01(l);
            return l <= 0.0031308f ? l * 12.92f
                                   : (float)(1.055 * Math.Pow(l, 1.0 / 2.4) - 0.055);
        }

        /// <summary>
        /// NaN maps to 0, the same as negative values.
        /// </summary>
        private static float Clamp01(float f) => float.IsNaN(f) || f < 0 ? 0 : (f > 1 ? 1 : f);

        // ── akcesory ──────────────────────────────────────────────────────

        // Dekoduje akcesor z BIN, pełna ścieżka glTF: widok (+offset widoku)
        // + offset akcesora, stride wg C.3; znormalizowane spauszone typy
        // przeskalowane. Wyjście zawsze float (count × comps).
        private static float[] Read(Ctx x, int ai, out int count, out int comps)
        {
            // glTF component codes: 5126 (float) and 5125 (uint) are 4 bytes, 5123/5122 are 2 and
            // 5121/5120 are 1. Without byteStride, elements are tightly packed at size × comps.
            var acc = (Dictionary<string, object>)L(x.J, "accessors")[ai];
            count = I(acc["count"]);
            string type = (string)acc["type"];
            comps = type == "SCALAR" ? 1 : type == "VEC2" ? 2 : type == "VEC3" ? 3
                  : type == "VEC4" ? 4 : 0;
            if (comps == 0) throw new FormatException("akcesor typu " + type);
            int ct = I(acc["componentType"]);
            bool normalized = acc.ContainsKey("normalized") && acc["normalized"] is bool
                              && (bool)acc["normalized"];
            int size = ct == 5126 || ct == 5125 ? 4 : ct == 5123 || ct == 5122 ? 2 : 1;

            var res = new float[count * comps];
            if (!acc.ContainsKey("bufferView")) return res;          // same zera
            var view = (Dictionary<string, object>)L(x.J, "bufferViews")[I(acc["bufferView"])];
            int baseOff = x.Bin + (view.ContainsKey("byteOffset") ? I(view["byteOffset"]) : 0)
                        + (acc.ContainsKey("byteOffset") ? I(acc["byteOffset"]) : 0);
            int stride = view.ContainsKey("byteStride") ? I(view["byteStride"]) : size * comps;
            // The last element's last component must end inside the BIN payload. Example: 10 VEC3
            // floats with stride 12 need 12·9+12 = 120 bytes from baseOff.
            if (count > 0 && baseOff + stride * (count - 1) + size * comps > x.Bin + x.BinLen)
                throw new FormatException("akcesor poza buforem");
            for (int i = 0; i < count; i++)
                for (int c = 0; c < comps; c++)
                {
                    int o = baseOff + i * stride + c * size;
                    float f;
                    switch (ct)
                    {
                        case 5126: f = BitConverter.ToSingle(x.D, o); break;
                        case 5125: f = BitConverter.ToUInt32(x.D, o); break;
                        case 5123: { ushort v = BitConverter.ToUInt16(x.D, o);
                                     f = normalized ? v / 65535f : v; break; }
                        case 5122: { short v = BitConverter.ToInt16(x.D, o);
                                     // Clamping to -1 matters because the most negative value,
                                     // e.g. -32768/32767, falls slightly below -1.
                                     f = normalized ? Math.Max(v / 32767f, -1f) : v; break; }
                        case 5121: f = normalized ? x.D[o] / 255f : x.D[o]; break;
                        case 5120: { sbyte v = (sbyte)x.D[o];
                                     f = normalized ? Math.Max(v / 127f, -1f) : v; break; }
                        default: throw new FormatException("typ składowej " + ct);
                    }
                    res[i * comps + c] = f;
                }
            return res;
        }

        /// <summary>
        /// Shared read context: D is the whole file, Bin the offset of the BIN payload, BinLen its
        /// length and J the parsed JSON root.
        /// </summary>
        private sealed class Ctx
        {
            public byte[] D; public int Bin, BinLen;
            public Dictionary<string, object> J;
        }

        /// <summary>
        /// P and N hold three floats per vertex and C holds four. Tri holds indices into the whole
        /// accumulator, and TrisIn counts every index triple read, valid or not.
        /// </summary>
        private sealed class Acc
        {
            public List<float> P = new List<float>(), N = new List<float>(), C = new List<float>();
            public List<int> Tri = new List<int>();
            public bool AnyNormal;
            public int TrisIn;
        }

        // ── macierze + TRS (kolumnowe, jak glTF) ──────────────────────────

        private static double[] Identity()
            => new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Column-major 4×4 product a·b, with element (row, col) stored at col*4+row. Walk passes
        /// parent·local, so the child's own transform applies first.
        /// </summary>
        private static double[] Mul(double[] a, double[] b)
        {
            var r = new double[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[c * 4 + k];
                    r[c * 4 + row] = s;
                }
            return r;
        }

        /// <summary>
        /// An explicit matrix takes precedence over TRS. Otherwise the result is T·R·S, built from
        /// the quaternion (x, y, z, w) column by column, with each rotation column scaled by its
        /// scale component.
        /// </summary>
        private static double[] Local(Dictionary<string, object> n)
        {
            if (n.ContainsKey("matrix"))
            {
                var v = (List<object>)n["matrix"];
                var m = new double[16];
                for (int i = 0; i < 16; i++) m[i] = D(v[i]);
                return m;
            }
            var t = V(n, "translation", 0, 3);
            var r = V(n, "rotation", 0, 4);
            var s = V(n, "scale", 1, 3);
            // V fills a missing rotation with zeros, so w must be set to 1 to get the identity
            // quaternion.
            if (!n.ContainsKey("rotation")) r[3] = 1;
            double qx = r[0], qy = r[1], qz = r[2], qw = r[3];
            return new[]
            {
                (1 - 2 * (qy * qy + qz * qz)) * s[0], 2 * (qx * qy + qz * qw) * s[0], 2 * (qx * qz - qy * qw) * s[0], 0,
                2 * (qx * qy - qz * qw) * s[1], (1 - 2 * (qx * qx + qz * qz)) * s[1], 2 * (qy * qz + qx * qw) * s[1], 0,
                2 * (qx * qz + qy * qw) * s[2], 2 * (qy * qz - qx * qw) * s[2], (1 - 2 * (qx * qx + qy * qy)) * s[2], 0,
                t[0], t[1], t[2], 1,
            };
        }

        /// <summary>
        /// Reads up to len numbers from an array property; missing entries, or a missing key, keep
        /// def.
        /// </summary>
        private static double[] V(Dictionary<string, object> n, string k, double def, int len)
        {
            var r = new double[len];
            for (int i = 0; i < len; i++) r[i] = def;
            if (n.ContainsKey(k))
            {
                var l = (List<object>)n[k];
                for (int i = 0; i < len && i < l.Count; i++) r[i] = D(l[i]);
            }
            return r;
        }

        // ── drobiazgi ─────────────────────────────────────────────────────

        private static List<object> L(Dictionary<string, object> o, string k)
            => o != null && o.ContainsKey(k) && o[k] is List<object> ? (List<object>)o[k]
               : new List<object>();

        /// <summary>
        /// Converts through double, so fractional values are truncated toward zero.
        /// </summary>
        private static int I(object o) => (int)D(o);

        /// <summary>
        /// The parser yields numbers as double. Other values, such as bool, go through Convert with
        /// the invariant culture.
        /// </summary>
        private static double D(object o)
            => o is double ? (double)o : Convert.ToDouble(o, CultureInfo.InvariantCulture);

        // ── JSON ──────────────────────────────────────────────────────────

        internal static class Json
        {
            /// <summary>
            /// A recursive-descent reader. Objects become Dictionary&lt;string, object&gt;, arrays
            /// List&lt;object&gt; and numbers double, alongside string, bool and null. A duplicate
            /// key keeps its last value, and text after the first value is not examined.
            /// </summary>
            internal static object Parse(string s) { int i = 0; return Val(s, ref i); }

            private static void Ws(string s, ref int i)
            { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

            private static object Val(string s, ref int i)
            {
                Ws(s, ref i);
                if (i >= s.Length) throw new FormatException("koniec JSON");
                char ch = s[i];
                if (ch == '{')
                {
                    var o = new Dictionary<string, object>(); i++; Ws(s, ref i);
                    // Reading past the end of the text throws IndexOutOfRangeException here and in
                    // the loops below, and Parse's catch reports it.
                    if (s[i] == '}') { i++; return o; }
                    for (;;)
                    {
                        Ws(s, ref i); string k = Str(s, ref i); Ws(s, ref i);
                        if (s[i] != ':') throw new FormatException("JSON :"); i++;
                        o[k] = Val(s, ref i); Ws(s, ref i);
                        if (s[i] == ',') { i++; continue; }
                        if (s[i] == '}') { i++; return o; }
                        throw new FormatException("JSON }");
                    }
                }
                if (ch == '[')
                {
                    var l = new List<object>(); i++; Ws(s, ref i);
                    if (s[i] == ']') { i++; return l; }
                    for (;;)
                    {
                        l.Add(Val(s, ref i)); Ws(s, ref i);
                        if (s[i] == ',') { i++; continue; }
                        if (s[i] == ']') { i++; return l; }
                        throw new FormatException("JSON ]");
                    }
                }
                if (ch == '"') return Str(s, ref i);
                if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
                if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
                if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
                int st = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                if (st == i) throw new FormatException("JSON znak '" + ch + "'");
                return double.Parse(s.Substring(st, i - st), NumberStyles.Float,
                    CultureInfo.InvariantCulture);
            }

            private static string Str(string s, ref int i)
            {
                if (s[i] != '"') throw new FormatException("JSON \"");
                var b = new StringBuilder(); i++;
                while (s[i] != '"')
                {
                    if (s[i] == '\\')
                    {
                        i++;
                        char e = s[i];
                        if (e == 'u')
                        {
                            b.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16));
                            i += 5;
                        }
                        else { b.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r'
                               : e == 'f' ? '\f' : e == 'b' ? '\b' : e); i++; }
                    }
                    else b.Append(s[i++]);
                }
                i++;
                return b.ToString();
            }
        }
    }
}
