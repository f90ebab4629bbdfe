/*
 * Builds and animates a translucent, tinted wall mesh as a child of a given transform, plus two
 * wrappers that draw from and release a shared energy flow under fixed keys. Ensure creates the
 * wall child once and finds it again by name. Tick is then called with that child to size it, hide
 * it at near-zero alpha, scroll its UVs and set its tint. The texture and both materials are built
 * lazily and cached in static fields, so all walls share them, while each new wall gets its own
 * mesh.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Ściana ognia zamykająca bramę.</summary>
    internal static class MagiaDrzwi4156Wall
    {
        static Texture2D s_tex;
        static Material s_mat, s_glyph;
        /// <summary>
        /// Scratch UV buffer reused across Tick calls and walls; it is reallocated only when a
        /// mesh's vertex count differs from its length.
        /// </summary>
        static Vector2[] s_uvN;

        internal static Transform Ensure(Transform root)
        {
            // Looking the child up by name first means repeated calls return the same wall instead
            // of adding duplicates.
            Transform tr = root.Find("MR4156_Sciana");
            if (tr != null) return tr;
            var go = new GameObject("MR4156_Sciana");
            go.transform.SetParent(root, false);
            go.layer = root.gameObject.layer;
            var mf = go.AddComponent<MeshFilter>();
            var mr = (Renderer)go.AddComponent<MeshRenderer>();
            // Quad builds a new mesh per call, so Tick rewriting UVs on one wall leaves other
            // walls untouched.
            mf.sharedMesh = Quad();
            mr.sharedMaterial = Mat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        /// <summary>Skalowalna ściana zależna od szerokości i wysokości bramy.</summary>
        internal static void Tick(Transform wall, float width, float height,
                                  float alpha01, MaterialPropertyBlock block)
        {
            if (wall == null) return;
            // Alpha at or below 0.01 deactivates the wall and skips all later work; SetActive runs
            // only when the state actually changes.
            bool on = alpha01 > 0.01f;
            if (wall.gameObject.activeSelf != on) wall.gameObject.SetActive(on);
            if (!on) return;

            // The quad spans -0.5 to 0.5, so lifting it by half the height puts its bottom edge at
            // the root's origin.
            wall.localPosition = new Vector3(0f, height * 0.5f, 0.04f);
            wall.localRotation = Quaternion.identity;
            wall.localScale = new Vector3(width, height, 1f);

            var mf = wall.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                var mesh = mf.sharedMesh;
                if (s_uvN == null || s_uvN.Length != mesh.vertexCount) s_uvN = new Vector2[mesh.vertexCount];
                var v = mesh.vertices;
                float t = Time.time * 0.35f;
                for (int i = 0; i < v.Length && i < s_uvN.Length; i++)
                {
                    // Scaling by width and height measures distance in wall units, e.g. vertex
                    // (0.5, 0.5) on a 2×3 wall gives px=1, py=1.5, dist≈1.80, so v≈1.64−t, and
                    // subtracting t scrolls the pattern over time.
                    float px = v[i].x * width, py = v[i].y * height;
                    float dist = Mathf.Sqrt(px * px + py * py);
                    s_uvN[i] = new Vector2(v[i].x + 0.5f, (dist / 1.1f) - t);
                }
                mesh.uv = s_uvN;
            }
            var mr = wall.GetComponent<MeshRenderer>();
            if (mr == null || block == null) return;
            // Oscillates between 0.86 and 1.0.
            float pulse = 0.93f + 0.07f * Mathf.Sin(Time.time * 1.3f);
            // Reading the current block first keeps any other properties already set on the
            // renderer when only _Color is replaced.
            mr.GetPropertyBlock(block);
            block.SetColor("_Color", new Color(1f, 0.40f, 0.25f, Mathf.Clamp01(alpha01 * pulse)));
            mr.SetPropertyBlock(block);
        }

        static Mesh Quad()
        {
            var m = new Mesh { name = "MR4156_sciana" };
            const int grid = 16;
            // A 16×16 cell grid needs 17×17 = 289 vertices, centred on the origin with unit size.
            var v = new Vector3[(grid + 1) * (grid + 1)];
            var uv = new Vector2[v.Length];
            for (int y = 0; y <= grid; y++)
                for (int x = 0; x <= grid; x++)
                {
                    v[y * (grid + 1) + x] = new Vector3(x / (float)grid - 0.5f, y / (float)grid - 0.5f, 0f);
                    uv[y * (grid + 1) + x] = new Vector2(x / (float)grid, y / (float)grid);
                }
            // Each cell emits its two triangles twice with opposite winding, so the wall shows
            // from both sides: 16·16·12 = 3072 indices.
            var tris = new int[grid * grid * 12];
            int q = 0;
            for (int y = 0; y < grid; y++)
                for (int x = 0; x < grid; x++)
                {
                    // For cell (0,0): i=0, j=1, k=17, l=18, the bottom-left, bottom-right,
                    // top-left and top-right corners.
                    int i = y * (grid + 1) + x, j = i + 1, k = i + grid + 1, l = k + 1;
                    tris[q++] = i; tris[q++] = k; tris[q++] = j;
                    tris[q++] = j; tris[q++] = k; tris[q++] = l;
                    tris[q++] = i; tris[q++] = j; tris[q++] = k;
                    tris[q++] = j; tris[q++] = l; tris[q++] = k;
                }
            m.vertices = v; m.uv = uv; m.triangles = tris; m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Render queue 3001 draws glyphs after the wall's 3000; a missing shader returns null
        /// without caching, so the next call tries again.
        /// </summary>
        internal static Material GlyphMat()
        {
            if (s_glyph != null) return s_glyph;
            try
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh != null)
                    s_glyph = new Material(sh) { name = "MR4156_runa", renderQueue = 3001 };
            }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.GlyphMat", e); }
            return s_glyph;
        }

        /// <summary>
        /// Returns null while the shader is missing; exceptions are logged and whatever is cached
        /// is returned.
        /// </summary>
        static Material Mat()
        {
            if (s_mat != null) return s_mat;
            try
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh == null) return null;
                s_mat = new Material(sh) { name = "MR4156_sciana", mainTexture = Tex() };
                s_mat.mainTexture.wrapMode = TextureWrapMode.Repeat;
                s_mat.renderQueue = 3000;
            }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.WallMat", e); }
            return s_mat;
        }

        static Texture2D Tex()
        {
            if (s_tex != null) return s_tex;
            const int W = 128, H = 128;
            s_tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "MR4156_fala" };
            s_tex.wrapModeU = TextureWrapMode.Clamp; s_tex.wrapModeV = TextureWrapMode.Repeat;
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // u divides by W−1 to reach 1 at the last column, while v divides by H so the
                    // top row stops at 127/128; colour is white, leaving the tint to _Color.
                    byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(MagiaDrzwi4156Rules.WallAlpha(x / (float)(W - 1), y / (float)H) * 255f), 0, 255);
                    px[y * W + x] = new Color32(255, 255, 255, a);
                }
            // Apply(true) also regenerates the mip levels.
            s_tex.SetPixels32(px); s_tex.Apply(true);
            return s_tex;
        }
    }

    internal static class MagiaEnergyDrzwi4156
    {
        internal static bool On { get { return MagiaEnergy.FlowOn; } }
        /// <summary>
        /// Non-positive requests or a disabled flow return 0 without calling FlowGrant; a negative
        /// grant is clamped to 0.
        /// </summary>
        internal static float Grant(float want)
        { return want > 0f && MagiaEnergy.FlowOn ? System.Math.Max(0f, MagiaEnergy.FlowGrant("drzwi:4156", want)) : 0f; }
        /// <summary>
        /// Releases the flow under the same key that Grant uses.
        /// </summary>
        internal static void End() { MagiaEnergy.FlowRelease("drzwi:4156"); }
    }

    /// <summary>
    /// Same behaviour as the previous class, under its own key.
    /// </summary>
    internal static class MagiaEnergyPalenisko4156
    {
        internal static bool On { get { return MagiaEnergy.FlowOn; } }
        internal static float Grant(float want)
        { return want > 0f && MagiaEnergy.FlowOn ? System.Math.Max(0f, MagiaEnergy.FlowGrant("palenisko:4156", want)) : 0f; }
        internal static void End() { MagiaEnergy.FlowRelease("palenisko:4156"); }
    }
}
