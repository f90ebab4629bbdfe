/*
 * Builds and caches the Unity meshes and materials for a round side wall. The wall is made by
 * revolving a height/radius profile around the Y axis. BuildSide revolves that profile, cuts
 * shallow crack grooves into it and adds engraved rune strips. BuildLine revolves a thin band that
 * sits in the wall's groove at MagiaKrag947Rules.LineY. BuildFittings adds eight iron straps, each
 * with two rivets, that wrap over the top and bottom rims. Most builders return a cached static
 * instance after the first success; on an exception they log through MagiaLog.Site and return
 * null, so the next call tries again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaKragGeom947
    {
        /// <summary>
        /// Caches filled by the Build* and Make* methods. They stay null until a build succeeds, so
        /// a failed build is retried on the next call.
        /// </summary>
        private static Mesh s_side;
        private static Mesh s_line;
        private static Mesh s_fit;
        private static Material s_sideMat;
        private static Material s_lineMat;
        private static Material s_fitMat;

        /// <summary>
        /// Base 0-255 vertex colour of the wall. 50/255, 46/255 and 42/255 give about 0.196, 0.18
        /// and 0.165, the _Color that MakeSideMaterial sets.
        /// </summary>
        private const float C_SIDE_DARK_R = 50f;
        private const float C_SIDE_DARK_G = 46f;
        private const float C_SIDE_DARK_B = 42f;

        /// <summary>
        /// Revolves the densified SideProfile into 384 vertex rings of equal angle and closes the
        /// seam by index wrap rather than with duplicate vertices. It then sinks crack grooves into
        /// the ring vertices and appends the rune trench geometry. Normals, bounds and tangents are
        /// computed last, so they reflect all of these changes.
        /// </summary>
        internal static Mesh BuildSide()
        {
            if (s_side != null) return s_side;
            try {
                const int nseg = 384;
                // Profile points are (height, radius) pairs. Densify adds points about every 0.002
                // of combined height and radius change, so the crack pass below has enough rows to
                // bend.
                Vector2[] prof = Densify(SideProfile(), 0.002f);
                float lineY = MagiaKrag947Rules.LineY;
                var pos = new List<Vector3>();
                var uv = new List<Vector2>();
                var col = new List<Color32>();
                // arc[q] is the running length along the profile up to point q. It is passed to
                // CylUv as the fourth argument for every vertex on that ring.
                var arc = new float[prof.Length];
                for (int q = 1; q < prof.Length; q++) {
                    float dx = prof[q].x - prof[q - 1].x, dy = prof[q].y - prof[q - 1].y;
                    arc[q] = arc[q - 1] + Mathf.Sqrt(dx * dx + dy * dy);
                }
                // Vertices are laid out ring by ring, so vertex (q, k) sits at index q*384 + k.
                // The triangle loop depends on this layout.
                for (int q = 0; q < prof.Length; q++) {
                    float y = prof[q].x, r = prof[q].y;
                    for (int k = 0; k < nseg; k++) {
                        float a = (float)k * (float)(Math.PI * 2.0) / nseg;
                        var p = new Vector3(r * Mathf.Sin(a), y, r * Mathf.Cos(a));
                        pos.Add(p);
                        float pu, pv;
                        MagiaKrag945Rules.CylUv(p.x, p.y, p.z, arc[q], out pu, out pv);
                        uv.Add(new Vector2(pu, pv));
                        col.Add(new Color32((byte)C_SIDE_DARK_R, (byte)C_SIDE_DARK_G,
                            (byte)C_SIDE_DARK_B, 255));
                    }
                }
                var tris = new List<int>();
                for (int q = 0; q < prof.Length - 1; q++) {
                    for (int k = 0; k < nseg; k++) {
                        int a0 = q * nseg + k;
                        // (k + 1) % nseg joins the last column back to column 0, closing the tube.
                        int a1 = q * nseg + (k + 1) % nseg;
                        int b0 = (q + 1) * nseg + k;
                        int b1 = (q + 1) * nseg + (k + 1) % nseg;
                        tris.Add(a0); tris.Add(a1); tris.Add(b0);
                        tris.Add(a1); tris.Add(b1); tris.Add(b0);
                    }
                }
                // The crack pass runs before AddFriezeTrench, so it only moves wall vertices and
                // never the rune strips added afterwards.
                for (int i = 0; i < pos.Count; i++) {
                    Vector3 p = pos[i];
                    // Atan2(x, z) inverts the x = r·sin(a), z = r·cos(a) layout above. Adding 2π
                    // moves the result into the [0, 2π) range that CrackAmount expects.
                    float ang = Mathf.Atan2(p.x, p.z);
                    if (ang < 0f) ang += (float)(Math.PI * 2.0);
                    float cr = CrackAmount(ang, p.y);
                    // Within 0.0074 of LineY a crack keeps only 12% of its strength, so the groove
                    // that holds the line band stays almost intact.
                    if (Mathf.Abs(p.y - lineY) < 0.0074f) cr *= 0.12f;
                    // Example at full strength cr = 1: the vertex moves 0.00045 toward the axis
                    // along its horizontal radial direction. With m = 0.6 its colour becomes (30,
                    // 27, 25). Values of cr at or below 0.04 leave the vertex untouched.
                    if (cr > 0.04f) {
                        Vector3 nrm = new Vector3(p.x, 0f, p.z).normalized;
                        pos[i] = p - nrm * (0.00045f * cr);
                        float m = 1f - 0.40f * cr;
                        if (m < 0.45f) m = 0.45f;
                        col[i] = new Color32((byte)(C_SIDE_DARK_R * m), (byte)(C_SIDE_DARK_G * m),
                            (byte)(C_SIDE_DARK_B * m), 255);
                    }
                }
                // Appends vertices and triangles to the same lists. Trench indices start at the
                // wall's vertex count, so the wall must be complete before this call.
                AddFriezeTrench(pos, uv, col, tris);

                var m2 = new Mesh();
                m2.name = "KragBok947";
                m2.SetVertices(pos); m2.SetUVs(0, uv); m2.SetColors(col); m2.SetTriangles(tris, 0);
                // Normals must exist before RecalculateTangents, which uses them together with the
                // UVs set above.
                m2.RecalculateNormals();
                m2.RecalculateBounds();
                m2.RecalculateTangents();
                s_side = m2;
                return s_side;
            } catch (Exception e) { MagiaLog.Site("MagiaKragGeom947.BuildSide", e); return null; }
        }

        /// <summary>
        /// Builds an open band of three faces (lower, outer and upper) from a four-point
        /// rectangular cross-section revolved in 1024 steps. It sets its own normals instead of
        /// recalculating them.
        /// </summary>
        internal static Mesh BuildLine()
        {
            if (s_line != null) return s_line;
            try {
                const int nseg = 1024;
                float lineY = MagiaKrag947Rules.LineY;
                float hw = 0.005f;
                float hi = 0.5042f;
                float lo = 0.502f;
                // The rectangle spans LineY ± 0.005 in height and radius 0.502 to 0.5042. Over the
                // same height the wall profile dips to radius 0.5024, so the band's outer face
                // stands about 0.0018 proud of the groove floor and stays below the wall's 0.505
                // surface.
                Vector2[] prof = new Vector2[] {
                    new Vector2(lineY - hw, lo), new Vector2(lineY - hw, hi),
                    new Vector2(lineY + hw, hi), new Vector2(lineY + hw, lo)
                };
                var pos = new List<Vector3>();
                var nrm = new List<Vector3>();
                var colB = new List<Color>();
                var tris = new List<int>();
                // The four profile points give four rings. The triangle loop joins ring 0 to 1, 1
                // to 2 and 2 to 3, which leaves the inner face (ring 3 back to ring 0) open.
                for (int q = 0; q < prof.Length; q++) {
                    for (int k = 0; k < nseg; k++) {
                        float a = (float)k * (float)(Math.PI * 2.0) / nseg;
                        float r = prof[q].y;
                        var p = new Vector3(r * Mathf.Sin(a), prof[q].x, r * Mathf.Cos(a));
                        pos.Add(p);
                        // Every vertex, including those on the horizontal top and bottom faces,
                        // gets a horizontal radial normal.
                        nrm.Add(new Vector3(p.x, 0f, p.z).normalized);
                        // Only the outer-radius rings pass this test. Their brightness is 1.02
                        // instead of 0.90, so for example red is 0.78·1.02·0.92 ≈ 0.732 outside
                        // and 0.78·0.90·0.92 ≈ 0.646 on the inner edge.
                        float c = r >= hi - 0.0002f ? 1f : 0f;
                        float s = 0.90f + 0.12f * c;
                        colB.Add(new Color(
                            0.78f * s * 0.92f,
                            0.56f * s * 0.92f,
                            0.22f * s * 0.92f, 1f));
                    }
                }
                for (int q = 0; q < prof.Length - 1; q++) {
                    for (int k = 0; k < nseg; k++) {
                        int a0 = q * nseg + k;
                        int a1 = q * nseg + (k + 1) % nseg;
                        int b0 = (q + 1) * nseg + k;
                        int b1 = (q + 1) * nseg + (k + 1) % nseg;
                        tris.Add(a0); tris.Add(a1); tris.Add(b0);
                        tris.Add(a1); tris.Add(b1); tris.Add(b0);
                    }
                }
                var m = new Mesh();
                m.name = "KragBokLinia947";
                m.SetVertices(pos); m.SetNormals(nrm); m.SetColors(colB); m.SetTriangles(tris, 0);
                m.RecalculateBounds();
                s_line = m;
                return s_line;
            } catch (Exception e) { MagiaLog.Site("MagiaKragGeom947.BuildLine", e); return null; }
        }

        /// <summary>
        /// Builds eight straps, one every π/4 radians, each 0.0492 rad wide. Each strap has a top
        /// piece that wraps from inside the top rim down the outer face to just above the line
        /// band, and a bottom piece that runs from just below the band down and under the bottom
        /// edge. Two rivet spheres sit on each strap.
        /// </summary>
        internal static Mesh BuildFittings()
        {
            if (s_fit != null) return s_fit;
            try {
                var pos = new List<Vector3>();
                var colB = new List<Color>();
                var tris = new List<int>();
                const float yR = 0.5086f;
                float lineY = MagiaKrag947Rules.LineY;
                float hw = 0.005f;
                // Straps stop 0.0032 beyond each edge of the line band (LineY ± 0.005), so they
                // never cover the band.
                float strapWTop = lineY + hw + 0.0032f;
                float strapWBot = lineY - hw - 0.0032f;
                // The top strap path in (height, radius) starts inside the wall at radius 0.476,
                // curves over the rim near height 0.118 and runs down the outside at radius yR =
                // 0.5086.
                Vector2[] wTop = Densify(new Vector2[] {
                    new Vector2(0.1238f, 0.476f), new Vector2(0.1238f, 0.492f),
                    new Vector2(0.121f, 0.504f), new Vector2(0.114f, yR),
                    new Vector2(0.108f, yR), new Vector2(strapWTop, yR)
                }, 0.003f);
                // The bottom strap path mirrors the top one: it goes down the outside at yR, then
                // turns under the base, which starts at height 0, to radius 0.476 at negative
                // heights.
                Vector2[] wBot = Densify(new Vector2[] {
                    new Vector2(strapWBot, yR), new Vector2(0.012f, yR),
                    new Vector2(0.004f, yR), new Vector2(-0.002f, 0.504f),
                    new Vector2(-0.0072f, 0.492f), new Vector2(-0.0086f, 0.476f)
                }, 0.003f);
                Color iron = new Color(0.15f, 0.135f, 0.125f);
                Color rivet = new Color(0.30f, 0.26f, 0.22f);
                int nL = 8;
                float th = 0.0032f;
                // The strap centres (mid) match the 8 sectors used by UnderFitting and
                // AddFriezeTrench.
                for (int s = 0; s < nL; s++) {
                    float mid = s * (float)(Math.PI * 2.0) / nL;
                    float a0 = mid - 0.0246f;
                    float a1 = mid + 0.0246f;
                    AddWrapStrap(pos, colB, tris, wTop, th, a0, a1, 8, iron);
                    AddWrapStrap(pos, colB, tris, wBot, th, a0, a1, 8, iron);
                    // Rivets sit at heights 0.098 and 0.014 on radius 0.5098, just outside the
                    // strap surface, with radius 0.0046.
                    for (int q = 0; q < 2; q++) {
                        float ry = q == 0 ? 0.098f : 0.014f;
                        float cylR = yR + 0.0012f;
                        float cx = cylR * Mathf.Sin(mid);
                        float cz = cylR * Mathf.Cos(mid);
                        AddSphere(pos, colB, tris, cx, ry, cz, 0.0046f, 7, 12, rivet);
                    }
                }
                var m = new Mesh();
                m.name = "KragBokOkucia947";
                m.SetVertices(pos); m.SetColors(colB); m.SetTriangles(tris, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
                s_fit = m;
                return s_fit;
            } catch (Exception e) { MagiaLog.Site("MagiaKragGeom947.BuildFittings", e); return null; }
        }

        /// <summary>
        /// Picks the first shader Shader.Find returns from "Legacy Shaders/VertexLit", then
        /// "Diffuse", then "Standard". The result is cached in s_sideMat.
        /// </summary>
        internal static Material MakeSideMaterial()
        {
            if (s_sideMat != null) return s_sideMat;
            try {
                Shader sh = Shader.Find("Legacy Shaders/VertexLit");
                if (sh == null) sh = Shader.Find("Diffuse") ?? Shader.Find("Standard");
                s_sideMat = new Material(sh);
                s_sideMat.name = "KragBok947";
                // This tint equals C_SIDE_DARK_R/G/B divided by 255.
                if (s_sideMat.HasProperty("_Color")) s_sideMat.SetColor("_Color", new Color(0.196f, 0.18f, 0.165f, 1f));
                return s_sideMat;
            } catch (Exception e) { MagiaLog.Site("MagiaKragGeom947.MakeSideMaterial", e); return null; }
        }

        /// <summary>
        /// Unlike the other two Make methods, this one creates a new Material on every call. Each
        /// caller therefore gets its own copy, and ApplyLineHeat on one copy does not change the
        /// others.
        /// </summary>
        internal static Material MakeLineMaterial()
        {
            try {
                Shader sh = Shader.Find("Legacy Shaders/VertexLit");
                if (sh == null) sh = Shader.Find("Diffuse") ?? Shader.Find("Standard");
                var m = new Material(sh);
                m.name = "KragBokLinia947";
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.78f, 0.56f, 0.22f, 1f));
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", new Color(0.18f, 0.12f, 0.04f));
                // Queue 2450 is Unity's AlphaTest queue, so the band draws after the default
                // opaque queue (2000) that the wall material uses.
                m.renderQueue = 2450;
                return m;
            } catch (Exception e) { MagiaLog.Site("MagiaKragGeom947.MakeLineMaterial", e); return null; }
        }

        internal static Material MakeFittingMaterial()
        {
            if (s_fitMat != null) return s_fitMat;
            try {
                Shader sh = Shader.Find("Legacy Shaders/VertexLit");
                if (sh == null) sh = Shader.Find("Diffuse") ?? Shader.Find("Standard");
                s_fitMat = new Material(sh);
                s_fitMat.name = "KragBokOkucia947";
                if (s_fitMat.HasProperty("_Color")) s_fitMat.SetColor("_Color",
                    new Color(0.15f, 0.135f, 0.125f, 1f));
                if (s_fitMat.HasProperty("_Emission")) s_fitMat.SetColor("_Emission",
                    new Color(0.015f, 0.014f, 0.012f));
                s_fitMat.renderQueue = 2450;
                return s_fitMat;
            } catch (Exception e) { MagiaLog.Site("MagiaKragGeom947.MakeFittingMaterial", e); return null; }
        }

        /// <summary>
        /// Overwrites _Emission with a colour scaled by heat and resets _Color to the line tint.
        /// heat is not clamped. For example, heat 1 gives emission (0.3025, 0.198, 0.055) and heat
        /// 0 gives black, which is darker than the (0.18, 0.12, 0.04) set at creation.
        /// </summary>
        internal static void ApplyLineHeat(Material mat, float heat)
        {
            if (mat == null) return;
            try {
                float h = heat * 0.55f;
                var e = new Color(0.55f * h, 0.36f * h, 0.1f * h);
                if (mat.HasProperty("_Emission")) mat.SetColor("_Emission", e);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.78f, 0.56f, 0.22f, 1f));
            } catch (Exception e) { MagiaLog.Site("MagiaKragGeom947.ApplyLineHeat", e); }
        }

        /// <summary>
        /// Returns the wall cross-section as (height, radius) keys, from the base (height 0, radius
        /// 0.492) to the top lip (0.118, 0.488). Near LineY a groove drops from rB to rB − 0.001 at
        /// ±tw and to rB − 0.0026 at ±th.
        /// </summary>
        private static Vector2[] SideProfile()
        {
            float lineY = MagiaKrag947Rules.LineY;
            float rB = 0.505f;
            float tw = 0.0064f;
            float th = 0.0050f;
            return new Vector2[] {
                new Vector2(0f, 0.492f),
                new Vector2(0.003f, 0.502f),
                new Vector2(0.007f, rB),
                new Vector2(lineY - tw - 0.0012f, rB),
                new Vector2(lineY - tw, rB - 0.001f),
                new Vector2(lineY - th, rB - 0.0026f),
                new Vector2(lineY + th, rB - 0.0026f),
                new Vector2(lineY + tw, rB - 0.001f),
                new Vector2(lineY + tw + 0.0012f, rB),
                new Vector2(0.104f, rB),
                new Vector2(0.109f, 0.502f),
                new Vector2(0.114f, 0.494f),
                new Vector2(0.118f, 0.488f)
            };
        }

        /// <summary>
        /// Subdivides each key segment into n equal parts, where n comes from the segment's height
        /// change plus radius change divided by step (at least 1). The start point is included and
        /// the end point is not; the last key is appended once at the end. Consecutive points that
        /// differ by no more than 1e-5 in both coordinates are then dropped. Example: (0, 0.492) to
        /// (0.003, 0.502) with step 0.002 gives 0.013/0.002 = 6.5, so n = 6.
        /// </summary>
        private static Vector2[] Densify(Vector2[] key, float step)
        {
            var outp = new List<Vector2>();
            for (int s = 0; s < key.Length - 1; s++) {
                Vector2 u = key[s], v = key[s + 1];
                int n = Mathf.Max(1, (int)((Mathf.Abs(v.x - u.x) + Mathf.Abs(v.y - u.y)) / step));
                for (int i = 0; i < n; i++) {
                    float t = (float)i / n;
                    outp.Add(new Vector2(u.x * (1f - t) + v.x * t, u.y * (1f - t) + v.y * t));
                }
            }
            outp.Add(key[key.Length - 1]);
            var dd = new List<Vector2> { outp[0] };
            for (int i = 1; i < outp.Count; i++) {
                if (Mathf.Abs(outp[i].x - dd[dd.Count - 1].x) > 1e-5f ||
                    Mathf.Abs(outp[i].y - dd[dd.Count - 1].y) > 1e-5f) dd.Add(outp[i]);
            }
            return dd.ToArray();
        }

        /// <summary>
        /// Returns true when ang lies within 0.0346 rad of one of the eight strap centres. That
        /// margin is wider than the strap's own half-width of 0.0246.
        /// </summary>
        private static bool UnderFitting(float ang)
        {
            const int nL = 8;
            const float epsA = 0.034599997f;
            for (int s = 0; s < nL; s++) {
                float mid = s * (float)(Math.PI * 2.0) / nL;
                // Repeat(x + π, 2π) − π folds the difference into [−π, π), so the absolute value
                // is the shortest angular distance, even across the 0/2π seam.
                float d = Mathf.Abs(Mathf.Repeat(ang - mid + (float)Math.PI, (float)(Math.PI * 2.0)) - (float)Math.PI);
                if (d < epsA) return true;
            }
            return false;
        }

        /// <summary>
        /// Eight fixed crack paths, each with a centre angle N, a height range Ys..Yl, an angular
        /// half-width Wd and a slant Wr. The result is the strongest crack at (ang, y), in [0, 1],
        /// or 0 outside every crack.
        /// </summary>
        private static float CrackAmount(float ang, float y)
        {
            float[] N = {0.4f, 1.15f, 1.95f, 2.7f, 3.55f, 4.4f, 5.1f, 5.85f};
            float[] Ys = {0.012f, 0.008f, 0.055f, 0.010f, 0.018f, 0.008f, 0.060f, 0.014f};
            float[] Yl = {0.100f, 0.048f, 0.108f, 0.070f, 0.105f, 0.042f, 0.108f, 0.088f};
            float[] Wd = {0.012f, 0.009f, 0.010f, 0.008f, 0.011f, 0.007f, 0.009f, 0.010f};
            float[] Wr = {0.18f, -0.25f, 0.12f, -0.15f, 0.22f, 0.10f, -0.18f, 0.14f};
            float out_ = 0f;
            for (int c = 0; c < N.Length; c++) {
                if (y < Ys[c] || y > Yl[c]) continue;
                // v is the height position within the crack, from 0 at Ys to 1 at Yl. The Max
                // guard keeps the division finite if a range collapses.
                float v = Mathf.Clamp01((y - Ys[c]) / Mathf.Max(0.0001f, Yl[c] - Ys[c]));
                // The crack centre leans linearly by Wr across its height and wobbles by up to
                // 0.04 rad. Example for crack 0 at v = 0.5: ac = 0.4 + 0.04·sin(4.9) ≈ 0.3607.
                float ac = N[c] + Wr[c] * (v - 0.5f) + 0.040f * Mathf.Sin(v * 9f + N[c]);
                float d = Mathf.Abs(Mathf.Repeat(ang - ac + (float)Math.PI, (float)(Math.PI * 2.0)) - (float)Math.PI);
                // Strength falls linearly from 1 on the centre line to 0 at Wd away. Example with
                // Wd = 0.012: at d = 0.006, cr = 0.5.
                float cr = 1f - d / Wd[c];
                if (cr <= 0f) continue;
                // Tapers the crack toward its ends. At v = 0 or 1 only 15% remains; at mid-height
                // nothing is lost.
                cr *= 1f - 0.85f * Mathf.Abs(v - 0.5f) * 2f;
                if (cr <= 0f) continue;
                // The power of 1.4 sharpens the profile: 0.5 becomes about 0.379. Overlapping
                // cracks take the maximum, not the sum.
                cr = Mathf.Pow(cr, 1.4f);
                if (cr > out_) out_ = cr;
            }
            return out_;
        }

        private struct vn { public int w, h; public float[,] m; }

        private struct vp { public float aBox0, aBox1; }

        /// <summary>
        /// Rasterises the 24 glyphs from SideStrokes into an h×w grid indexed [row, column]. Each
        /// glyph gets a panel w/24 wide with 18% inset on each side, spanning 6% to 94% of the
        /// height. Overlapping strokes keep the larger value.
        /// </summary>
        private static float[,] SideRuneBand(int w, int h)
        {
            var acc = new float[h, w];
            // Ignores pixels outside the grid; the uint casts also reject negative coordinates.
            void Stamp(int px, int py, float val)
            {
                if ((uint)px >= (uint)w || (uint)py >= (uint)h) return;
                if (val > acc[py, px]) acc[py, px] = val;
            }
            // Stamps a disc of radius width at int(len) + 3 evenly spaced points along the
            // segment. The value is 1 inside 55% of width and falls linearly to 0 at width.
            // Segments shorter than 0.5 pixel are treated as 0.5 long, so they still leave a dot.
            void Line(float x0, float y0, float x1, float y1, float width)
            {
                float dx = x1 - x0, dy = y1 - y0;
                float len = Mathf.Sqrt(dx * dx + dy * dy);
                if (len < 0.5f) len = 0.5f;
                int steps = (int)len + 2;
                float core = width * 0.55f;
                int r = Mathf.Max(1, (int)Mathf.Ceil(width));
                for (int s = 0; s <= steps; s++) {
                    float t = (float)s / steps;
                    float cx = x0 + dx * t, cy = y0 + dy * t;
                    for (int ky = -r; ky <= r; ky++) {
                        for (int kx = -r; kx <= r; kx++) {
                            float d = Mathf.Sqrt(kx * kx + ky * ky);
                            if (d > width) continue;
                            float val = d <= core ? 1f : 1f - (d - core) / Mathf.Max(1e-6f, width - core);
                            Stamp((int)(cx + kx + 0.5f), (int)(cy + ky + 0.5f), val);
                        }
                    }
                }
            }

            Vector2[][][] strokes = SideStrokes();
            // The stroke width grows with the grid width but never drops below 2.4 pixels.
            float panelW = w / 24f;
            float inset = 0.18f;
            float stroke = Mathf.Max(2.4f, w * 0.0025f);
            for (int k = 0; k < 24 && k < strokes.Length; k++) {
                float x0 = k * panelW + panelW * inset;
                float x1 = k * panelW + panelW * (1f - inset);
                float y0 = h * 0.06f, y1 = h * 0.94f;
                foreach (Vector2[] poly in strokes[k]) {
                    for (int i = 0; i < poly.Length - 1; i++) {
                        Vector2 a = poly[i], b = poly[i + 1];
                        Line(x0 + a.x * (x1 - x0), y0 + a.y * (y1 - y0),
                             x0 + b.x * (x1 - x0), y0 + b.y * (y1 - y0), stroke);
                    }
                }
            }

            return acc;
        }

        /// <summary>
        /// Engraves the 24 glyphs twice as raised gold strips: once in a lower band from height
        /// 0.008 to LineY − 0.015, and once in an upper band from LineY + 0.015 to 0.032 above
        /// that. Each band is split into the eight strap sectors, with three glyph slots per
        /// sector.
        /// </summary>
        private static void AddFriezeTrench(List<Vector3> pos, List<Vector2> uv,
            List<Color32> col, List<int> tris)
        {
            float lineY = MagiaKrag947Rules.LineY;
            float gap = 0.015f;
            float bandH = 0.032f;
            float bottom = 0.008f;
            float belowLine = lineY - gap;
            float aboveLine = lineY + gap;
            float top = aboveLine + bandH;
            float fill = 0.6f;
            // The glyph height is 0.6 · 0.032 = 0.0192, so the stroke half-width halfW = 0.075 ·
            // 0.0192 = 0.00144.
            float glyphH = fill * bandH;
            float halfW = 0.075f * glyphH;
            float depth = 0.0012f;
            // Strip vertices sit between radius 0.50533 (deepest sink) and 0.50555, just outside
            // the wall's 0.505 surface.
            float rSurf = 0.50554997f;
            Vector2[][][] S = SideStrokes();
            int nSeg = 8, nPts = 3;
            float dTheta = (float)(Math.PI * 2.0) / nSeg;
            // Same value as UnderFitting's epsA: each sector is shortened by this much at both
            // ends, so glyphs stay clear of the strap bands.
            float margin = 0.034599997f;
            float sc = glyphH * 0.88f;
            // The half-angle of a glyph box, converted with radius 0.505 so the box is about sc
            // wide on the surface. Example: sc = 0.88 · 0.0192 = 0.016896 gives hBox ≈ 0.01673
            // rad.
            float hBox = 0.5f * sc / 0.505f;
            for (int sIdx = 0; sIdx < 2; sIdx++) {
                float yLo = sIdx == 0 ? bottom : aboveLine;
                float yHi = sIdx == 0 ? belowLine : top;
                float span = yHi - yLo;
                // Glyph heights fill the middle 60% of the band, leaving 20% above and 20% below.
                // Example for the upper band (span 0.032): g0 = aboveLine + 0.0064 and g1 = g0 +
                // 0.0192.
                float g0 = yLo + 0.5f * (1f - fill) * span;
                float g1 = g0 + fill * span;
                float Y(Vector2 pt)
                {
                    float t = Mathf.Clamp01(pt.y);
                    return g0 + t * (g1 - g0);
                }
                // Slot index seg·3 + k runs 0 to 23, covering the 24 SideStrokes entries in order.
                // The bounds check skips slots that have no glyph.
                for (int seg = 0; seg < nSeg; seg++) {
                    float segA0 = seg * dTheta + margin;
                    float segA1 = (seg + 1) * dTheta - margin;
                    for (int k = 0; k < nPts; k++) {
                        int idx = seg * nPts + k;
                        if (idx >= S.Length) continue;
                        float mid = segA0 + (k + 0.5f) / nPts * (segA1 - segA0);
                        float aBox0 = mid - hBox;
                        float aBox1 = mid + hBox;
                        // Maps glyph x in [0, 1] linearly onto the slot's angle box. Unlike Y, it
                        // does not clamp.
                        float A(Vector2 pt) { return aBox0 + pt.x * (aBox1 - aBox0); }
                        foreach (Vector2[] poly in S[idx]) {
                            for (int i = 0; i < poly.Length - 1; i++) {
                                Vector2 a = poly[i], b = poly[i + 1];
                                AddTrenchSeg(pos, uv, col, tris, A(a), Y(a), A(b), Y(b),
                                    halfW, depth, rSurf, yLo, yHi);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one stroke segment as a strip of 7 vertex columns across and steps + 1 rows
        /// along, with both ends capped. Vertex heights are kept out of the line band (LineY ±
        /// 0.015) and clamped to [yClip0, yClip1].
        /// </summary>
        private static void AddTrenchSeg(List<Vector3> pos, List<Vector2> uv,
            List<Color32> col, List<int> tris, float a0, float y0, float a1, float y1,
            float halfW, float depth, float rSurf, float yClip0, float yClip1)
        {
            float lineLo = MagiaKrag947Rules.LineY - 0.005f - 0.01f;
            float lineHi = MagiaKrag947Rules.LineY + 0.005f + 0.01f;
            // A segment whose two endpoints both lie inside the line band produces no geometry.
            if (y0 > lineLo && y0 < lineHi && y1 > lineLo && y1 < lineHi) return;
            float arcLen = Mathf.Abs(a1 - a0) * rSurf;
            float len = Mathf.Sqrt(arcLen * arcLen + (y1 - y0) * (y1 - y0));
            // One row per 0.0025 of surface length, with at least 2 steps. The length uses the arc
            // at rSurf for the angle change.
            int steps = Mathf.Max(2, (int)(len / 0.0025f) + 1);
            float lip = 0.0008f;
            // Cross-section from edge to edge: outer lip, wall, floor, centre, floor, wall, lip.
            // The sink values lower the floor up to 0.00022 toward the axis, and the lip columns
            // stay at rSurf.
            float[] across = { -halfW - lip, -halfW, -halfW * 0.62f, 0f, halfW * 0.62f, halfW, halfW + lip };
            float[] sink = { 0f, -8e-05f, -0.00018f, -0.00022f, -0.00018f, -8e-05f, 0f };
            float[] glow = { 0f, 0f, 1f, 1f, 1f, 0f, 0f };
            float[] rim = { 0f, 0.8f, 0.06f, 0f, 0.06f, 0.8f, 0f };
            int v0 = pos.Count;
            int nk = across.Length;
            for (int s = 0; s <= steps; s++) {
                float t = (float)s / steps;
                float ang = a0 * (1f - t) + a1 * t;
                float y = y0 * (1f - t) + y1 * t;
                float da = a1 - a0;
                float dy = y1 - y0;
                Vector3 radial = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                Vector3 tangent = new Vector3(Mathf.Cos(ang), 0f, -Mathf.Sin(ang));
                Vector3 dir = new Vector3(tangent.x * rSurf * da, dy, tangent.z * rSurf * da);
                if (dir.sqrMagnitude < 1e-12f) dir = new Vector3(0f, 1f, 0f);
                dir.Normalize();
                // side is perpendicular to both the stroke direction and the radial direction, so
                // it points across the stroke on the surface. The fallback keeps it finite when
                // the two are parallel.
                Vector3 side = Vector3.Cross(dir, radial);
                if (side.sqrMagnitude < 1e-12f) side = new Vector3(0f, 1f, 0f);
                side.Normalize();
                for (int k = 0; k < nk; k++) {
                    Vector3 p = (rSurf + sink[k]) * radial + across[k] * side;
                    p.y += y;
                    // A column vertex pushed into the line band is snapped to the band edge on the
                    // same side as the stroke's centre height, so strips never overlap the line.
                    if (p.y > lineLo && p.y < lineHi) p.y = y <= MagiaKrag947Rules.LineY ? lineLo : lineHi;
                    if (p.y < yClip0) p.y = yClip0;
                    if (p.y > yClip1) p.y = yClip1;
                    pos.Add(p);
                    float pu, pv;
                    MagiaKrag945Rules.CylUv(p.x, p.y, p.z, 0f, out pu, out pv);
                    uv.Add(new Vector2(pu, pv));
                    float cr, cg, cb;
                    // The three middle columns are gold: 0.8, 0.58, 0.24 times g = 1.0, which
                    // gives bytes (204, 147, 61). The other columns are dark. At the rim columns
                    // (rim 0.8) m = 0.6, giving (22, 20, 19); the lips keep m = 1, giving (36, 34,
                    // 31).
                    if (glow[k] > 0f) {
                        float g = 0.82f + 0.18f * glow[k];
                        cr = 0.8f * g;
                        cg = 0.58f * g;
                        cb = 0.24f * g;
                    } else {
                        float m = 1f - 0.5f * rim[k];
                        cr = 0.145f * m;
                        cg = 0.135f * m;
                        cb = 0.125f * m;
                    }
                    col.Add(new Color32((byte)(255f * Mathf.Clamp01(cr)), (byte)(255f * Mathf.Clamp01(cg)),
                        (byte)(255f * Mathf.Clamp01(cb)), 255));
                }
            }
            // Row s, column k sits at v0 + s·7 + k. Each cell between neighbouring columns of
            // consecutive rows becomes two triangles.
            for (int s = 0; s < steps; s++)
                for (int k = 0; k < nk - 1; k++) {
                    int a = v0 + s * nk + k;
                    int b = a + 1;
                    int c = a + nk;
                    int d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            // Each end is closed with a fan around its centre column (index 3). The winding is
            // reversed between the first and last row so both caps face outward from the strip.
            for (int cap = 0; cap < 2; cap++) {
                int row = cap == 0 ? 0 : steps;
                int r0 = v0 + row * nk;
                int ctr = r0 + nk / 2;
                for (int k = 0; k < nk - 1; k++) {
                    if (row == 0) { tris.Add(r0 + k); tris.Add(ctr); tris.Add(r0 + k + 1); }
                    else { tris.Add(r0 + k); tris.Add(r0 + k + 1); tris.Add(ctr); }
                }
            }
        }

        /// <summary>
        /// 24 glyphs, each a list of polylines in a unit box with x across and y up. S pairs a flat
        /// float list into points.
        /// </summary>
        private static Vector2[][][] SideStrokes()
        {
            Vector2[] S(float[] xy)
            {
                var o = new Vector2[xy.Length / 2];
                for (int i = 0; i < o.Length; i++) o[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
                return o;
            }
            return new Vector2[][][]
            {
                new Vector2[][] { S(new float[] { 0.28f, 0.06f, 0.28f, 0.94f }), S(new float[] { 0.28f, 0.7f, 0.8f, 0.92f }), S(new float[] { 0.28f, 0.42f, 0.8f, 0.64f }) },
                new Vector2[][] { S(new float[] { 0.28f, 0.06f, 0.28f, 0.94f, 0.74f, 0.94f, 0.74f, 0.22f }) },
                new Vector2[][] { S(new float[] { 0.28f, 0.06f, 0.28f, 0.94f }), S(new float[] { 0.28f, 0.22f, 0.8f, 0.5f, 0.28f, 0.78f }) },
                new Vector2[][] { S(new float[] { 0.28f, 0.06f, 0.28f, 0.94f }), S(new float[] { 0.28f, 0.94f, 0.8f, 0.7f }), S(new float[] { 0.28f, 0.62f, 0.8f, 0.38f }) },
                new Vector2[][] { S(new float[] { 0.28f, 0.06f, 0.28f, 0.94f }), S(new float[] { 0.28f, 0.94f, 0.74f, 0.94f, 0.74f, 0.56f, 0.28f, 0.56f }), S(new float[] { 0.5f, 0.56f, 0.78f, 0.06f }) },
                new Vector2[][] { S(new float[] { 0.78f, 0.1f, 0.22f, 0.5f, 0.78f, 0.9f }) },
                new Vector2[][] { S(new float[] { 0.18f, 0.1f, 0.82f, 0.9f }), S(new float[] { 0.82f, 0.1f, 0.18f, 0.9f }) },
                new Vector2[][] { S(new float[] { 0.28f, 0.06f, 0.28f, 0.94f }), S(new float[] { 0.28f, 0.94f, 0.78f, 0.72f, 0.28f, 0.5f }) },
                new Vector2[][] { S(new float[] { 0.26f, 0.06f, 0.26f, 0.94f }), S(new float[] { 0.74f, 0.06f, 0.74f, 0.94f }), S(new float[] { 0.26f, 0.72f, 0.74f, 0.28f }) },
                new Vector2[][] { S(new float[] { 0.5f, 0.06f, 0.5f, 0.94f }), S(new float[] { 0.22f, 0.32f, 0.78f, 0.68f }) },
                new Vector2[][] { S(new float[] { 0.5f, 0.06f, 0.5f, 0.94f }) },
                new Vector2[][] { S(new float[] { 0.2f, 0.62f, 0.5f, 0.88f, 0.5f, 0.55f }), S(new float[] { 0.8f, 0.38f, 0.5f, 0.12f, 0.5f, 0.45f }) },
                new Vector2[][] { S(new float[] { 0.5f, 0.06f, 0.5f, 0.94f }), S(new float[] { 0.5f, 0.94f, 0.8f, 0.72f }), S(new float[] { 0.5f, 0.06f, 0.2f, 0.28f }) },
                new Vector2[][] { S(new float[] { 0.28f, 0.94f, 0.78f, 0.94f, 0.78f, 0.06f, 0.28f, 0.06f }) },
                new Vector2[][] { S(new float[] { 0.5f, 0.06f, 0.5f, 0.94f }), S(new float[] { 0.5f, 0.58f, 0.18f, 0.94f }), S(new float[] { 0.5f, 0.58f, 0.82f, 0.94f }) },
                new Vector2[][] { S(new float[] { 0.74f, 0.9f, 0.26f, 0.68f, 0.74f, 0.32f, 0.26f, 0.1f }) },
                new Vector2[][] { S(new float[] { 0.5f, 0.06f, 0.5f, 0.94f }), S(new float[] { 0.5f, 0.94f, 0.18f, 0.62f }), S(new float[] { 0.5f, 0.94f, 0.82f, 0.62f }) },
                new Vector2[][] { S(new float[] { 0.28f, 0.06f, 0.28f, 0.94f }), S(new float[] { 0.28f, 0.94f, 0.78f, 0.72f, 0.28f, 0.5f }), S(new float[] { 0.28f, 0.5f, 0.78f, 0.28f, 0.28f, 0.06f }) },
                new Vector2[][] { S(new float[] { 0.18f, 0.06f, 0.18f, 0.94f, 0.5f, 0.5f, 0.82f, 0.94f, 0.82f, 0.06f }) },
                new Vector2[][] { S(new float[] { 0.22f, 0.06f, 0.22f, 0.94f }), S(new float[] { 0.78f, 0.06f, 0.78f, 0.94f }), S(new float[] { 0.22f, 0.94f, 0.78f, 0.5f }), S(new float[] { 0.78f, 0.94f, 0.22f, 0.5f }) },
                new Vector2[][] { S(new float[] { 0.28f, 0.06f, 0.28f, 0.94f }), S(new float[] { 0.28f, 0.94f, 0.78f, 0.58f }) },
                new Vector2[][] { S(new float[] { 0.5f, 0.94f, 0.82f, 0.5f, 0.5f, 0.06f, 0.18f, 0.5f, 0.5f, 0.94f }) },
                new Vector2[][] { S(new float[] { 0.2f, 0.94f, 0.2f, 0.06f }), S(new float[] { 0.8f, 0.94f, 0.8f, 0.06f }), S(new float[] { 0.2f, 0.94f, 0.8f, 0.06f }), S(new float[] { 0.8f, 0.94f, 0.2f, 0.06f }) },
                new Vector2[][] { S(new float[] { 0.18f, 0.52f, 0.5f, 0.94f, 0.82f, 0.52f, 0.18f, 0.52f }), S(new float[] { 0.18f, 0.52f, 0.32f, 0.06f }), S(new float[] { 0.82f, 0.52f, 0.68f, 0.06f }) }
            };
        }

        /// <summary>
        /// Sweeps a (height, radius) profile through the angles a0..a1 in segs + 1 columns, with
        /// three layers through the thickness. It emits only the boundary faces: inner, outer, the
        /// two profile ends and the two angular caps.
        /// </summary>
        private static void AddWrapStrap(List<Vector3> pos, List<Color> col, List<int> tris,
            Vector2[] profile, float thick, float a0, float a1, int segs, Color iron)
        {
            // Layer offsets give dr = −thick, −0.45·thick and 0, so the outermost layer (ri = 2)
            // lies exactly on the profile.
            int ns = segs + 1, npf = profile.Length, bk = 3;
            float[] off = { 0f, thick * 0.55f, thick };
            float midA = 0.5f * (a0 + a1), semi = 0.5f * (a1 - a0);
            int v0 = pos.Count;
            // The vertex order is layer, then profile point, then column, matching the nested
            // loops below.
            int V(int ri, int pi, int bl) { return v0 + (ri * npf + pi) * ns + bl; }
            for (int ri = 0; ri < bk; ri++) {
                for (int pi = 0; pi < npf; pi++) {
                    // Uses the neighbouring profile points (clamped at the ends) to get the offset
                    // direction. A zero-length difference falls back to (−1, 0).
                    Vector2 prev = profile[Math.Max(0, pi - 1)];
                    Vector2 nexP = profile[Math.Min(npf - 1, pi + 1)];
                    float tx = nexP.x - prev.x, ty = nexP.y - prev.y;
                    float tl = Mathf.Sqrt(tx * tx + ty * ty);
                    if (tl < 1e-9f) { tx = -1f; ty = 0f; tl = 1f; }
                    float nx = ty / tl, ny = -tx / tl;
                    for (int i = 0; i <= segs; i++) {
                        float u = (float)i / segs;
                        // Only the end columns (u = 0 and 1) fall within 8% of an edge. They are
                        // pulled in to 94% of the half-span, so with semi 0.0246 the ends sit at
                        // midA ± 0.023124.
                        float fade = Mathf.Min(u, 1f - u) / 0.08f;
                        float arcf = 0.94f + 0.06f * Mathf.Clamp01(fade);
                        float ang = midA + (u - 0.5f) * 2f * semi * arcf;
                        float dr = -thick + off[ri];
                        float y = profile[pi].x + ny * dr;
                        float r = profile[pi].y + nx * dr;
                        pos.Add(new Vector3(r * Mathf.Sin(ang), y, r * Mathf.Cos(ang)));
                        // Edge vertices of the middle and outer layers are brightened by 0.22, and
                        // the outer layer gets a further 0.10. Example: an outer edge vertex gets
                        // shade 0.88 + 0.22 + 0.10 = 1.20 times iron.
                        bool rim = ri >= 1 && (pi == 0 || pi == npf - 1 || i == 0 || i == segs);
                        float shade = 0.88f + (rim ? 0.22f : 0f) + (ri == bk - 1 ? 0.10f : 0f);
                        col.Add(iron * shade);
                    }
                }
            }
            // Faces are added only on the outside of the block: pi = 0 and npf − 2 close the
            // profile ends, and ri = 0 and bk − 2 form the inner and outer skins. Interior cells
            // add nothing.
            for (int ri = 0; ri < bk - 1; ri++)
                for (int pi = 0; pi < npf - 1; pi++)
                    for (int i = 0; i < segs; i++) {
                        int a = V(ri, pi, i), a1i = V(ri, pi, i + 1);
                        int b = V(ri + 1, pi, i), b1 = V(ri + 1, pi, i + 1);
                        int c = V(ri, pi + 1, i), d = V(ri, pi + 1, i + 1);
                        int e = V(ri + 1, pi + 1, i), f = V(ri + 1, pi + 1, i + 1);
                        if (pi == 0) { tris.Add(a); tris.Add(b); tris.Add(a1i); tris.Add(a1i); tris.Add(b); tris.Add(b1); }
                        if (pi == npf - 2) { tris.Add(c); tris.Add(d); tris.Add(e); tris.Add(d); tris.Add(f); tris.Add(e); }
                        if (ri == 0) { tris.Add(a); tris.Add(a1i); tris.Add(c); tris.Add(a1i); tris.Add(d); tris.Add(c); }
                        if (ri == bk - 2) { tris.Add(b); tris.Add(e); tris.Add(b1); tris.Add(b1); tris.Add(e); tris.Add(f); }
                    }
            // Closes the first and last angular columns with quads between layers, wound in
            // opposite directions.
            for (int cap = 0; cap < 2; cap++) {
                int i = cap == 0 ? 0 : segs;
                for (int pi = 0; pi < npf - 1; pi++)
                    for (int ri = 0; ri < bk - 1; ri++) {
                        int a = V(ri, pi, i), b = V(ri + 1, pi, i), c = V(ri, pi + 1, i), d = V(ri + 1, pi + 1, i);
                        if (i == 0) { tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(b); tris.Add(c); tris.Add(d); }
                        else { tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c); }
                    }
            }
        }

        /// <summary>
        /// Appends a latitude/longitude sphere of stacks + 1 rings with slices vertices each. Both
        /// pole rings collapse to a single point. Example: 7 stacks and 12 slices give 96 vertices.
        /// </summary>
        private static void AddSphere(List<Vector3> pos, List<Color> col, List<int> tris,
            float x, float y, float z, float r, int stacks, int slices, Color c)
        {
            int i0 = pos.Count;
            for (int st = 0; st <= stacks; st++) {
                float phi = (float)Math.PI * st / stacks;
                float cy = r * Mathf.Cos(phi), cr = r * Mathf.Sin(phi);
                for (int sl = 0; sl < slices; sl++) {
                    float th = sl * (float)(Math.PI * 2.0) / slices;
                    pos.Add(new Vector3(x + cr * Mathf.Sin(th), y + cy, z + cr * Mathf.Cos(th)));
                    col.Add(c);
                }
            }
            // (sl + 1) % slices closes each ring without a duplicate seam column.
            for (int st = 0; st < stacks; st++)
                for (int sl = 0; sl < slices; sl++) {
                    int a0 = i0 + st * slices + sl, a1 = i0 + st * slices + (sl + 1) % slices;
                    int b0 = i0 + (st + 1) * slices + sl, b1 = i0 + (st + 1) * slices + (sl + 1) % slices;
                    tris.Add(a0); tris.Add(b0); tris.Add(a1);
                    tris.Add(a1); tris.Add(b0); tris.Add(b1);
                }
        }
    }
}
