/*
 * Reshapes meshes and restyles materials for an anvil built out of a vanilla model. The mesh
 * helpers keep only the triangles whose centroid lies in a band along one axis, or cut by height.
 * They can also drop a cut mesh so its cut level sits at zero, and they reassign the result to
 * every MeshFilter under an object. The material helpers make graphite-toned copies by reading
 * each albedo texture back from the GPU, recoloring it against a tiled detail image and caching it
 * by source instance ID; they can also make darker metallic copies. Rune inlays are baked into
 * 256×256 distance-field textures, cached per rune and style, and shown on quads. DressAnvil runs
 * these steps in order to build the pedestal, the restyled anvil, its collider and its effects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaEngineer946
    {
        private static void ShiftMeshY(Mesh m, float dy)
        {
            // A zero shift returns early, so the vertex array is not copied and written back for
            // nothing.
            if (m == null || dy == 0f) return;
            if (MagiaMeshRead951.Skip(m, "ShiftMeshY")) return;
            Vector3[] v = m.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(v[i].x, v[i].y + dy, v[i].z);
            // Bounds are recalculated after writing the vertices; otherwise they would still
            // describe the old position.
            m.vertices = v; m.RecalculateBounds();
        }

        /// <summary>
        /// Each child mesh is cut with ymin as the lower bound and 99 as the upper bound. It is
        /// then moved down by ymin, so the cut level becomes the new floor. For example, with ymin
        /// 0.3, a vertex at y 0.3 ends at 0 and one at 1.0 ends at 0.7.
        /// </summary>
        private static void KeepYAndSit(GameObject go, float ymin)
        {
            if (go == null) return;
            foreach (var mfc in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mfc == null || mfc.sharedMesh == null) continue;
                Mesh q = TrimMeshByY(mfc.sharedMesh, ymin, 99f);
                if (q == null) continue;
                ShiftMeshY(q, -ymin);
                mfc.sharedMesh = q;
            }
        }

        /// <summary>
        /// Children whose name starts with "MR946" are skipped, so the objects this class creates
        /// keep their meshes. A cut result is only used if it keeps more than 20 vertices;
        /// otherwise the original mesh stays.
        /// </summary>
        private static void TrimStockMaxY(GameObject go, float ymax)
        {
            if (go == null) return;
            foreach (var mfc in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mfc == null || mfc.sharedMesh == null) continue;
                if (mfc.gameObject.name != null &&
                    mfc.gameObject.name.StartsWith("MR946", StringComparison.Ordinal))
                    continue;
                Mesh q = TrimMeshByY(mfc.sharedMesh, -99f, ymax);
                if (q != null && q.vertexCount > 20) mfc.sharedMesh = q;
            }
        }

        /// <summary>
        /// Each triangle is kept or dropped by the mean of its three vertex coordinates on the
        /// chosen axis (0 is x, 1 is y, any other value is z). For example, y values 0.1, 0.2 and
        /// 0.6 give a centroid of 0.3, which is dropped when vmax is 0.25. Returns a new mesh, or
        /// null when the source is skipped, nothing usable is left, or an exception occurs.
        /// </summary>
        internal static Mesh TrimMeshByAxis(Mesh src, int axis, float vmin, float vmax, bool sitMin = false)
        {
            if (src == null) return null;
            if (MagiaMeshRead951.Skip(src, "TrimMeshByAxis")) return null;
            try
            {
                Vector3[] v = src.vertices;
                Vector3[] n = src.normals;
                Vector2[] uv = src.uv;
                int[] tri = src.triangles;
                if (v == null || tri == null || tri.Length < 3) return null;
                var map = new Dictionary<int, int>(v.Length);
                var nv = new List<Vector3>(v.Length);
                var nn = new List<Vector3>(v.Length);
                var nu = new List<Vector2>(v.Length);
                // Gives each source vertex that a kept triangle uses a compact new index, on first
                // use, and copies its normal and UV. Vertices that only dropped triangles use
                // never reach the new mesh.
                int Map(int idx)
                {
                    if (map.TryGetValue(idx, out int m)) return m;
                    m = nv.Count;
                    map[idx] = m;
                    nv.Add(v[idx]);
                    if (n != null && idx < n.Length) nn.Add(n[idx]);
                    if (uv != null && idx < uv.Length) nu.Add(uv[idx]);
                    return m;
                }
                var nt = new List<int>(tri.Length);
                for (int i = 0; i < tri.Length; i += 3)
                {
                    int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                    // Triangles whose indices fall outside the vertex array are dropped rather
                    // than throwing.
                    if (a < 0 || b < 0 || c < 0 ||
                        a >= v.Length || b >= v.Length || c >= v.Length) continue;
                    float cent = (At(v[a], axis) + At(v[b], axis) + At(v[c], axis)) / 3f;
                    if (cent < vmin || cent > vmax) continue;
                    nt.Add(Map(a)); nt.Add(Map(b)); nt.Add(Map(c));
                }
                // Fewer than 18 indices means fewer than six triangles, and that is treated as no
                // usable mesh.
                if (nt.Count < 18) return null;
                Mesh q = new Mesh { name = src.name + "_trimA" };
                q.SetVertices(nv);
                // Normals and UVs are only set when every kept vertex had one; if normals were
                // missing, they are rebuilt from the triangles instead.
                if (nn.Count == nv.Count) q.SetNormals(nn);
                if (nu.Count == nv.Count) q.SetUVs(0, nu);
                q.triangles = nt.ToArray();
                if (nn.Count != nv.Count) q.RecalculateNormals();
                // With sitMin, every vertex is moved so the lowest kept coordinate on the axis
                // becomes zero. For example, if the lowest kept y is -0.4, every y rises by 0.4.
                if (sitMin && nv.Count > 0)
                {
                    float lo = At(nv[0], axis);
                    for (int k = 1; k < nv.Count; k++) if (At(nv[k], axis) < lo) lo = At(nv[k], axis);
                    for (int k = 0; k < nv.Count; k++)
                    {
                        Vector3 p = nv[k];
                        if (axis == 0) nv[k] = new Vector3(p.x - lo, p.y, p.z);
                        else if (axis == 1) nv[k] = new Vector3(p.x, p.y - lo, p.z);
                        else nv[k] = new Vector3(p.x, p.y, p.z - lo);
                    }
                    q.SetVertices(nv);
                }
                q.RecalculateBounds();
                // A tangent failure is logged but does not discard the mesh.
                try { q.RecalculateTangents(); } catch (Exception et) { MagiaLog.Site("Engineer946.TrimATangents", et); }
                return q;
            }
            catch (Exception e) { MagiaLog.Site("Engineer946.TrimMeshAxis", e); return null; }
        }

        /// <summary>
        /// Any axis value other than 0 or 1 reads z.
        /// </summary>
        private static float At(Vector3 p, int axis)
        {
            switch (axis) { case 0: return p.x; case 1: return p.y; default: return p.z; }
        }

        /// <summary>
        /// Assigns the trimmed mesh only when trimming succeeded, so a failed trim leaves the
        /// original mesh in place.
        /// </summary>
        private static void ApplyTrim(GameObject go, int axis, float vmin, float vmax)
        {
            if (go == null) return;
            foreach (var mfc in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mfc == null || mfc.sharedMesh == null) continue;
                Mesh q = TrimMeshByAxis(mfc.sharedMesh, axis, vmin, vmax);
                if (q != null) mfc.sharedMesh = q;
            }
        }

        // ---------- Grafit i Srebrne ----------

        private static void LoadGrafitDetail()
        {
            // The detail pixels load once. A failed load leaves s_detG null, so the next call
            // tries again.
            if (s_detG != null) return;
            try
            {
                Texture2D d = MagiaPillar.LoadTexture("MagiaRuniczna.Budowle938.detal_grafit.png", true, false, true);
                if (d == null) return;
                s_detW = d.width; s_detH = d.height; s_detG = d.GetPixels32();
                // Only the pixel array is kept, in s_detG, s_detW and s_detH, so the texture
                // object is destroyed right away.
                UnityEngine.Object.Destroy(d);
            }
            catch (Exception e) { MagiaLog.Site("Engineer946.DetalGrafit", e); }
        }

        internal static void GrafitBlit(GameObject go)
        {
            if (go == null || NoGfx()) return;
            LoadGrafitDetail();
            // One look is computed per call and passed to every material, so all renderers under
            // the object share the same graphite tone.
            var L = MagiaBudowle938Rules.GrafitLook(1f, "Srebrne", 0.75f);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                Material[] mats;
                // Reading Renderer.materials gives this renderer its own material array. The array
                // is only written back when at least one slot was replaced.
                try { mats = r.materials; } catch (Exception e) { MagiaLog.Site("Engineer946.GrafitMats", e); continue; }
                if (mats == null) continue;
                bool anyChanged = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = GrafitMaterial(mats[i], L);
                    if (m != null) { mats[i] = m; anyChanged = true; }
                }
                if (anyChanged) r.materials = mats;
            }
        }

        /// <summary>
        /// Results are cached by the source material's instance ID. Two renderers that share a
        /// source material therefore get the same graphite copy.
        /// </summary>
        private static Material GrafitMaterial(Material src, MagiaBudowle938Rules.Look look)
        {
            if (src == null) return null;
            int key = src.GetInstanceID();
            if (s_grafitMat.TryGetValue(key, out Material m) && m != null) return m;

            // Prywatna kopia materiału — nie mutujemy współdzielonego.
            Material dst;
            try { dst = new Material(src) { name = src.name + "_grafit946" }; }
            catch (Exception e) { MagiaLog.Site("Engineer946.GrafitClone", e); return src; }

            // Podmiana pierwszej znalezionej tekstury albedo.
            string[] texProps = { "_MainTex", "_BaseMap", "_Albedo", "_DiffuseTex" };
            // Only the first property that exists and holds a texture is processed. The loop stops
            // there even if recoloring that texture failed.
            for (int p = 0; p < texProps.Length; p++)
            {
                if (!dst.HasProperty(texProps[p])) continue;
                Texture t = dst.GetTexture(texProps[p]);
                if (t == null) continue;
                Texture2D gt = GrafitTexture(t, look);
                if (gt != null) dst.SetTexture(texProps[p], gt);
                break;
            }
            if (dst.HasProperty("_Color"))
            {
                Color c = dst.GetColor("_Color");
                // Moves the tint 55% of the way toward the look's base color and keeps the
                // original alpha.
                dst.SetColor("_Color", Color.Lerp(c, new Color(look.BaseR, look.BaseG, look.BaseB, c.a), 0.55f));
            }
            // Bez falowania shadera.
            try { if (dst.HasProperty("_RippleDistance")) dst.SetFloat("_RippleDistance", 0f); }
            catch (Exception e) { MagiaLog.Site("Engineer946.Ripple", e); }

            s_grafitMat[key] = dst;
            return dst;
        }

        /// <summary>
        /// Cached by the source texture's instance ID. A null result is stored on failure, but the
        /// cached != null check means a later call tries again.
        /// </summary>
        private static Texture2D GrafitTexture(Texture src, MagiaBudowle938Rules.Look look)
        {
            if (src == null) return null;
            int key = src.GetInstanceID();
            if (s_grafitTex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;

            Texture2D made = null;
            try
            {
                Texture2D readable = BlitReadable(src);
                if (readable == null) return null;
                Color32[] px = readable.GetPixels32();
                int w = readable.width, h = readable.height;
                // The mean luma of the whole image is the reference that the lookup table and
                // Recolor work against.
                double sumG = 0; long cnt = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    sumG += MagiaBudowle938Rules.Luma(px[i].r, px[i].g, px[i].b); cnt++;
                }
                float meanG = cnt > 0 ? (float)(sumG / cnt) : 0.5f;
                float[] lut = MagiaBudowle938Rules.Lut(meanG, look);
                int tiles = MagiaBudowle938Rules.DetailTiles(MagiaBudowle938Rules.Set.Grafit);

                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int idx = y * w + x;
                        byte dr = 128, dgv = 0, db = 0;
                        if (s_detG != null && s_detW > 0 && s_detH > 0)
                        {
                            // Maps the pixel into the detail image so it repeats `tiles` times
                            // across the texture. The product is done in long to avoid overflow.
                            // For example, with w 512, tiles 4 and detail width 256, x 100 gives
                            // 200 and x 300 gives 600 % 256 = 88.
                            int px2 = (int)(((long)x * tiles * s_detW / Math.Max(1, w)) % s_detW);
                            int py2 = (int)(((long)y * tiles * s_detH / Math.Max(1, h)) % s_detH);
                            // Both coordinates start from non-negative values, so the remainders
                            // are already in range; these lines only guard the lookup.
                            if (px2 < 0) px2 += s_detW; if (py2 < 0) py2 += s_detH;
                            Color32 d = s_detG[py2 * s_detW + px2]; dr = d.r; dgv = d.g; db = d.b;
                        }
                        MagiaBudowle938Rules.Recolor(px[idx].r, px[idx].g, px[idx].b, meanG, lut,
                            dr, dgv, db, look, out byte nr, out byte ng, out byte nb);
                        px[idx] = new Color32(nr, ng, nb, px[idx].a);
                    }
                // Apply(true, false) builds the mipmaps before compression. The final Apply(false,
                // true) uploads the result and drops the CPU-side copy, so the texture is no
                // longer readable after this.
                made = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                { name = src.name + "_grafit946" };
                made.wrapMode = src.wrapMode;
                made.filterMode = src.filterMode;
                made.SetPixels32(px);
                made.Apply(true, false);
                try { made.Compress(true); } catch (Exception e) { MagiaLog.Site("Engineer946.GrafitCompress", e); }
                made.Apply(false, true);
            }
            catch (Exception e) { MagiaLog.Site("Engineer946.GrafitTex " + src.name, e); made = null; }

            s_grafitTex[key] = made;
            return made;
        }

        /// <summary>
        /// Copies any texture, including one that cannot be read on the CPU, through a temporary
        /// RenderTexture. ReadPixels then reads the RenderTexture that is currently active.
        /// </summary>
        private static Texture2D BlitReadable(Texture src)
        {
            if (src == null) return null;
            int w = src.width, h = src.height;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            RenderTexture prev = RenderTexture.active;
            Texture2D outTex = null;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                outTex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                outTex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                outTex.Apply(false, false);
            }
            finally
            {
                // The finally block restores the previous active RenderTexture and releases the
                // temporary one, even if the blit or readback throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            return outTex;
        }

        /// <summary>
        /// Unlike the graphite path, this makes a new copy of every non-null material on each call,
        /// with no cache. The color is darkened with a slight blue bias: white (1,1,1) becomes
        /// (0.82,0.84,0.90).
        /// </summary>
        private static void ForgeMetalBlit(GameObject go)
        {
            if (go == null || NoGfx()) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                Material[] mats;
                try { mats = r.materials; } catch (Exception e) { MagiaLog.Site("Engineer946.ForgeMats", e); continue; }
                if (mats == null) continue;
                bool anyChanged = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    if (src == null) continue;
                    Material m = new Material(src) { name = "MR946_KuteZelazo" };
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.GetColor("_Color");
                        m.SetColor("_Color", new Color(c.r * 0.82f, c.g * 0.84f, c.b * 0.90f, c.a));
                    }
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.88f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.55f);
                    if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.55f);
                    if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(GoldFaceY, 0.54f, 0.58f));
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                    mats[i] = m; anyChanged = true;
                }
                if (anyChanged) r.materials = mats;
            }
        }

        /// <summary>
        /// Bakes a 256×256 texture whose alpha comes from each pixel's distance to the rune's
        /// stroke polylines in 0..1 UV space. Carved and non-carved versions are cached separately,
        /// and their keys stay distinct only while rune ids are below 1000.
        /// </summary>
        internal static Texture2D BakeInlay(int runeId, bool carved = false)
        {
            // 0.40.950: carved runes are dark recesses on metal, not emissive overlays.
            int cacheKey = carved ? runeId + 1000 : runeId;
            if (s_inlayTex.TryGetValue(cacheKey, out Texture2D cached) && cached != null) return cached;
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "MR946_Inlay_" + cacheKey };
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[256 * 256];
            float[][] s = null;
            try
            {
                if (runeId >= 0 && runeId < MagiaRuneGlyphTable.Strokes.Length)
                    s = MagiaRuneGlyphTable.Strokes[runeId];
            }
            catch (Exception e) { MagiaLog.Site("Engineer946.Strokes", e); }
            // An unknown rune or a missing stroke set gives a fully transparent texture, and it is
            // cached like any other.
            if (s == null) { s_inlayTex[cacheKey] = tex; tex.SetPixels32(px); tex.Apply(false, false); return tex; }
            s = CenterStrokes(s);
            // W is the outer half-width of a stroke and W2 is the inner core, both in UV units.
            float W = carved ? 0.082f : 0.090f;
            float W2 = carved ? 0.040f : 0.052f;
            for (int ty = 0; ty < 256; ty++)
                for (int tx = 0; tx < 256; tx++)
                {
                    float u = (tx + 0.5f) / 256f, v = (ty + 0.5f) / 256f;
                    float dmin = 10f;
                    for (int i = 0; i < s.Length; i++)
                    {
                        float[] poly = s[i];
                        if (poly == null || poly.Length < 4) continue;
                        // Each stroke is a flat x,y list, and every pair of neighbouring points
                        // forms one segment. Strokes with fewer than two points are ignored.
                        for (int j = 0; j + 3 < poly.Length; j += 2)
                        {
                            float dd = SegDist(u, v, poly[j], poly[j + 1], poly[j + 2], poly[j + 3]);
                            if (dd < dmin) dmin = dd;
                        }
                    }
                    if (dmin > W) { px[ty * 256 + tx] = new Color32(0, 0, 0, 0); }
                    else if (carved)
                    {
                        if (dmin > W2)
                        {
                            // The carved rim fades out quadratically. For example, with W 0.082,
                            // W2 0.040 and a distance of 0.061, inner is 0.5 and becomes 0.25, so
                            // alpha is about 61.
                            float inner = 1f - (dmin - W2) / Mathf.Max(1e-5f, W - W2);
                            inner *= inner;
                            px[ty * 256 + tx] = new Color32(14, 11, 8, (byte)(245f * inner));
                        }
                        else
                        {
                            // Inside the core, the color runs from dark orange at 0.4·W2 (0.016
                            // from the stroke) to near white on the stroke centre line, and stays
                            // fully opaque.
                            float t = Mathf.Clamp01(1f - dmin / Mathf.Max(1e-5f, W2 * 0.4f));
                            float r = Mathf.Lerp(0.42f, 0.98f, t), g = Mathf.Lerp(0.24f, 0.72f, t), b2 = Mathf.Lerp(0.06f, 0.28f, t);
                            px[ty * 256 + tx] = new Color32((byte)(r * 255f), (byte)(g * 255f), (byte)(b2 * 255f), 255);
                        }
                    }
                    else
                    {
                        // The edge and the core each use smoothstep, and alpha takes the larger of
                        // the edge (scaled by 0.85) and the core. For example, at distance 0.045,
                        // the edge is 0.5, the core is about 0.05, and alpha comes to about 108.
                        float edge = 1f - Mathf.Clamp01(dmin / W);
                        edge = edge * edge * (3f - 2f * edge);
                        float core = 1f - Mathf.Clamp01(dmin / W2);
                        core = core * core * (3f - 2f * core);
                        float t = Mathf.Clamp01(1f - dmin / Mathf.Max(1e-5f, W2 * 0.42f));
                        float r = 0.060f + 0.940f * core * Mathf.Lerp(0.55f, 1.00f, t);
                        float g = 0.040f + 0.860f * core * Mathf.Lerp(0.28f, 0.88f, t);
                        float b2 = 0.030f + 0.420f * core * Mathf.Lerp(0.08f, 0.38f, t);
                        float a = Mathf.Max(edge * 0.85f, core);
                        px[ty * 256 + tx] = new Color32((byte)(r * 255f), (byte)(g * 255f), (byte)(b2 * 255f), (byte)(a * 255f));
                    }
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            s_inlayTex[cacheKey] = tex;
            return tex;
        }

        private static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float len2 = dx * dx + dy * dy;
            // Projects the point onto the segment and clamps to its ends. A segment of near-zero
            // length measures to point a. For example, the point (0.5,0.5) against the segment
            // (0,0)–(1,0) is 0.5 away.
            float t = len2 > 1e-8f ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / len2) : 0f;
            float cx = ax + t * dx - px, cy = ay + t * dy - py;
            return Mathf.Sqrt(cx * cx + cy * cy);
        }

        internal static Material InlayMat(int runeId, bool instance, bool carved = false)
        {
            // The shared base material is created once, with the first shader that Shader.Find
            // returns from the fallback chain. Queue 3100 draws it after the default transparent
            // queue.
            if (s_inlayMat == null)
            {
                Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                            Shader.Find("Sprites/Default") ??
                            Shader.Find("Legacy Shaders/Transparent/Cutout/VertexLit") ??
                            LitShader();
                s_inlayMat = new Material(sh) { name = "MR946_Inlay" };
                s_inlayMat.renderQueue = 3100;
            }

            Material per;
            if (carved)
            {
                // The carved version is a new opaque alpha-tested material. _Mode 1 and the
                // _ALPHATEST_ON keyword select cutout in the Standard shader, and queue 2450 is
                // the alpha-test queue.
                Shader opaqueSh = Shader.Find("Standard") ??
                              Shader.Find("Legacy Shaders/Transparent/Cutout/Diffuse") ??
                              LitShader() ?? s_inlayMat.shader;
                per = new Material(opaqueSh) { name = "MR946_InlayCarved_" + runeId };
                if (per.HasProperty("_Mode")) per.SetFloat("_Mode", 1f);
                if (per.HasProperty("_Cutoff")) per.SetFloat("_Cutoff", 0.25f);
                per.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                per.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                per.SetInt("_ZWrite", 1);
                per.EnableKeyword("_ALPHATEST_ON");
                per.DisableKeyword("_ALPHABLEND_ON");
                per.renderQueue = 2450;
                if (per.HasProperty("_Metallic")) per.SetFloat("_Metallic", 0.55f);
                if (per.HasProperty("_Glossiness")) per.SetFloat("_Glossiness", 0.45f);
            }
            else
                per = instance ? new Material(s_inlayMat) { name = "MR946_Inlay_" + runeId } : s_inlayMat;

            // The baked texture comes from the cache, so repeated calls for one rune and style
            // reuse a single texture.
            Texture2D tex = BakeInlay(runeId, carved);
            if (per.HasProperty("_MainTex")) per.SetTexture("_MainTex", tex);
            Color tint = carved ? Color.white : new Color(1f, 0.72f, 0.28f, 1f);
            if (per.HasProperty("_Color")) per.SetColor("_Color", tint);
            if (per.HasProperty("_TintColor")) per.SetColor("_TintColor", tint);
            Color emi = carved ? new Color(0.12f, 0.05f, 0.015f) : new Color(0.55f, 0.22f, 0.05f);
            if (per.HasProperty("_Emission")) per.SetColor("_Emission", emi);
            if (per.HasProperty("_EmissionColor")) per.SetColor("_EmissionColor", emi);
            per.EnableKeyword("_EMISSION");
            return per;
        }

        /// <summary>
        /// The parent must not be null, because its layer is read first. A carved inlay is moved
        /// 0.0035 against its rotated forward axis. Each inlay gets its own material instance and
        /// casts and receives no shadows.
        /// </summary>
        internal static GameObject PlaceInlay(Transform parent, int runeId, Vector3 pos,
            Quaternion rot, float size, bool carved = false)
        {
            var go = new GameObject("MR946_Inlay_" + runeId) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = carved ? pos - (rot * new Vector3(0f, 0f, 0.0035f)) : pos;
            go.transform.localRotation = rot;
            go.transform.localScale = new Vector3(size, size, size);
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = QuadMesh();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = InlayMat(runeId, true, carved);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Builds the visual under a new child, in this order: the stone plinth and two bands, a
        /// restyled copy of a vanilla anvil model, then the collider and effects. If no vanilla
        /// model is found or attaching it fails, a procedural model is used instead and the rune is
        /// removed from it first.
        /// </summary>
        internal static void DressAnvil(GameObject go, Eng946KowadloFx fx)
        {
            if (go == null) return;
            HideVanilla(go);

            var viz = new GameObject("MR946_KowadloViz"); viz.layer = go.layer;
            viz.transform.SetParent(go.transform, false);

            var plinth = new GameObject("MR946_Cokol") { layer = go.layer };
            plinth.transform.SetParent(viz.transform, false);
            var pmf = plinth.AddComponent<MeshFilter>(); pmf.sharedMesh = PedestalMesh();
            var pmr = plinth.AddComponent<MeshRenderer>();
            pmr.sharedMaterial = StoneMat();
            pmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            AddPedestalBand(viz.transform, 0.07f, 0.038f, 0.026f);
            AddPedestalBand(viz.transform, 0.22f, 0.034f, 0.024f);
            MagiaWyglad954.AnvilCokol(viz.transform);

            GameObject renderer = null;
            GameObject looks = FirstVanilla(AnvilPrefabs);
            if (looks != null)
            {
                renderer = AttachVisual(viz.transform, "MR946_KowadloWanilia", looks,
                    Vector3.zero, Quaternion.identity, Vector3.one * AnvilScale, false);
                if (renderer != null)
                {
                    // The vanilla copy has its wood parts hidden, its normals smoothed and its
                    // materials turned to graphite before it is raised to the pedestal height.
                    HideWoodParts(renderer);
                    SmoothMeshNormals(renderer);
                    GrafitBlit(renderer);
                    SitOnFeet(renderer, PedestalH);
                }
            }
            if (renderer == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("0.40.946: brak waniliowego kowadła (forge_ext4) — zapasowa bryła.");
                var bodyGo = new GameObject("MR946_KowadloBody");
                bodyGo.transform.SetParent(viz.transform, false);
                MagiaEngineer946Geom.Model gm = StripRune(MagiaEngineer946Geom.Kowadlo());
                bodyGo.AddComponent<MeshFilter>().sharedMesh = ToUnity(gm, "MR946_KowadloBody");
                bodyGo.AddComponent<MeshRenderer>().sharedMaterials = MatsFor(gm);
                renderer = bodyGo;
                SitOnFeet(renderer, PedestalH);
            }

            // An existing BoxCollider is reused rather than duplicated, and its size is set again
            // here.
            var col = go.GetComponent<BoxCollider>(); if (col == null) col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, GoldFaceY, 0f);
            col.size = new Vector3(0.98f, 1.04f, 0.92f);

            if (fx != null)
            {
                // Inlays are attached to the anvil body, and the strike energy and ember to the
                // visual root. Each falls back to the root if no body exists.
                fx.BuildInlays(renderer != null ? renderer.transform : viz.transform);
                fx.BuildStrikeEnergy(viz.transform);
            }
            AddStrikeEmber959(viz.transform, renderer != null ? renderer.transform : viz.transform);
        }
    }
}
