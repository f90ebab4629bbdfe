/*
 * Applies the 979 rules to live Unity assets: cached one-color textures, a shader taken from game
 * prefabs, rune meshes with rescaled U coordinates, and material copies passed through
 * MagiaPieceRipple937.Zero and MagiaWyglad954.Calm. SolidTex and NoRipple keep static caches, and
 * RuneFixed, RippleFixed and SolidMade count the changes made. Exceptions inside the helpers are
 * logged through MagiaLog.Site rather than rethrown.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaWyglad979
    {
        internal static int RuneFixed;
        internal static int RippleFixed;
        internal static int SolidMade;

        private static readonly Dictionary<int, Texture2D> s_solid = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Colors are clamped and forced opaque, then keyed by their 8-bit RGB, so inputs that
        /// round to the same bytes share one 4×4 texture. Pure red gives key 0xFF0000 and the name
        /// MR979_Kolor_FF0000. A cached texture that was destroyed fails Unity's null check and is
        /// rebuilt. Apply(false, true) uploads without mipmaps and drops the CPU copy, so the
        /// pixels cannot be read back afterwards.
        /// </summary>
        internal static Texture2D SolidTex(Color c)
        {
            Color32 c32 = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
            int key = (c32.r << 16) | (c32.g << 8) | c32.b;
            if (s_solid.TryGetValue(key, out var t) && t != null) return t;
            t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "MR979_Kolor_" + key.ToString("X6") };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = c32;
            t.SetPixels32(px);
            t.Apply(false, true);
            s_solid[key] = t;
            SolidMade++;
            return t;
        }

        /// <summary>
        /// Prefab order sets priority. The method returns the shader of the first renderer,
        /// inactive ones included, whose material has a shader other than Unity's error shader. A
        /// failing prefab is logged and the next is tried, and null means none qualified.
        /// </summary>
        internal static Shader GameShader(string[] prefabs)
        {
            foreach (var p in prefabs)
            {
                try
                {
                    var g = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(p) : null;
                    if (g == null) continue;
                    foreach (var r in g.GetComponentsInChildren<Renderer>(true))
                    {
                        var m = r != null ? r.sharedMaterial : null;
                        if (m != null && m.shader != null && m.shader.name != "Hidden/InternalErrorShader")
                            return m.shader;
                    }
                }
                catch (Exception e) { MagiaLog.Site("Wyglad979.GameShader " + p, e); }
            }
            return null;
        }

        /// <summary>
        /// Copies positions and UVs into flat arrays for MagiaWyglad979Rules, then multiplies only
        /// U by RuneUScale. Scales within 2% of 1 are skipped. A second call on a fixed mesh
        /// therefore changes nothing, because its meters per U already match the target. mesh.uv
        /// returns a copy, so the edited array must be assigned back.
        /// </summary>
        internal static void FixRuneUv(Mesh mesh)
        {
            try
            {
                if (mesh == null) return;
                var V = mesh.vertices; var UV = mesh.uv; var T = mesh.triangles;
                if (V == null || UV == null || UV.Length != V.Length || T == null || T.Length < 3) return;
                var pos = new float[V.Length * 3];
                var uv = new float[UV.Length * 2];
                for (int i = 0; i < V.Length; i++)
                {
                    pos[i * 3] = V[i].x; pos[i * 3 + 1] = V[i].y; pos[i * 3 + 2] = V[i].z;
                    uv[i * 2] = UV[i].x; uv[i * 2 + 1] = UV[i].y;
                }
                if (!MagiaWyglad979Rules.MetersPerUv(pos, uv, T, out double mu, out double muv)) return;
                float scale = MagiaWyglad979Rules.RuneUScale(mu, muv);
                if (Mathf.Abs(scale - 1f) < 0.02f) return;
                for (int i = 0; i < UV.Length; i++) UV[i].x *= scale;
                mesh.uv = UV;
                RuneFixed++;
            }
            catch (Exception e) { MagiaLog.Site("Wyglad979.RuneUv", e); }
        }

        private static readonly Dictionary<Material, Material> s_noRipple = new Dictionary<Material, Material>();

        /// <summary>
        /// Materials with neither _RippleDistance nor the _VALUENOISEVERTEX_ON keyword come back
        /// unchanged. Others get one copy per source material, cached and reused, and adjusted by
        /// Zero and then Calm. On an exception the source is returned.
        /// </summary>
        internal static Material NoRipple(Material src)
        {
            if (src == null) return null;
            try
            {
                if (!src.HasProperty("_RippleDistance") && !src.IsKeywordEnabled("_VALUENOISEVERTEX_ON")) return src;
                if (s_noRipple.TryGetValue(src, out var m) && m != null) return m;
                m = new Material(src) { name = src.name + "_bezFal979" };
                MagiaPieceRipple937.Zero(m);
                MagiaWyglad954.Calm(m);
                s_noRipple[src] = m;
                RippleFixed++;
                return m;
            }
            catch (Exception e) { MagiaLog.Site("Wyglad979.NoRipple", e); return src; }
        }
    }
}
