/*
 * Provides cached copies of textures whose wrap mode the rules flag, re-rendered with Repeat
 * wrapping, and copies of materials that use such textures. Mat looks through a fixed list of
 * texture properties and passes each texture to Tex. It clones the material lazily on the first
 * texture that actually changes. Both caches are keyed by Unity instance IDs. They also store
 * failures as the original object, so a failed source is not retried.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 4.213. Tekstury z zawijaniem innym niż Repeat dostają kopię o Repeat,
    /// a materiały z takimi teksturami – własny egzemplarz z tymi kopiami.
    /// </summary>
    internal static class MagiaPowtorz4213
    {
        /// <summary>
        /// Keyed by texture instance ID doubled, plus one for linear. Texture 100 maps to 200 for
        /// sRGB and 201 for linear.
        /// </summary>
        private static readonly Dictionary<int, Texture> s_tex = new Dictionary<int, Texture>();
        private static readonly Dictionary<int, Material> s_mat = new Dictionary<int, Material>();
        /// <summary>
        /// Texture names already logged, so each name is reported once even across linear and sRGB
        /// requests.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        internal static int Copies;

        /// <summary>Kopia tekstury o zawijaniu Repeat, robiona przez RenderTexture i zapamiętywana.</summary>
        internal static Texture Tex(Texture src, bool linear, string who)
        {
            if (src == null) return null;
            if (!MagiaKraina4209SkalyRules.NeedsRepeatCopy((int)src.wrapModeU, (int)src.wrapModeV)) return src;
            int key = src.GetInstanceID() * 2 + (linear ? 1 : 0);
            // A cached entry that has since been destroyed compares equal to null, so the copy is
            // rebuilt.
            if (s_tex.TryGetValue(key, out Texture existing) && existing != null) return existing;
            Texture result = src;
            int w = src.width;
            int h = src.height;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try
            {
                // Blitting to a render texture and reading it back lets the GPU copy source
                // textures that are not CPU-readable.
                Graphics.Blit(src, rt);
                // ReadPixels reads from the active render target, so the temporary must be active
                // first.
                RenderTexture.active = rt;
                Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, true, linear)
                {
                    name = src.name + "_MR4213powt",
                };
                copy.wrapMode = TextureWrapMode.Repeat;
                copy.filterMode = src.filterMode;
                copy.anisoLevel = Math.Max(src.anisoLevel, 4);
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                // Regenerates mipmaps and drops the CPU-side copy, leaving the texture
                // non-readable.
                copy.Apply(true, true);
                result = copy;
                Copies++;
            }
            catch (Exception e)
            {
                MagiaLog.Site("Powtorz4213.Tex " + src.name, e);
                result = src;
            }
            finally
            {
                // Restores the previous render target and frees the temporary whether the copy
                // succeeded or not.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            // The original is cached after a failure too, so a failing texture is not retried.
            s_tex[key] = result;
            if (s_logged.Add(src.name))
                MagiaRunicznaPlugin.Log?.LogInfo("Powtorz 4213: " + who + " – tekstura " + src.name + " " + w + "x" + h
                    + " zawijanie " + src.wrapModeU.ToString() + "/" + src.wrapModeV.ToString()
                    + (result != src ? " → kopia Repeat" : " → bez kopii (błąd)"));
            return result;
        }

        private static readonly string[] Props = { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_MetallicTex", "_EmissionMap", "_ParallaxMap" };

        /// <summary>Nowy egzemplarz materiału: kopia nie zmienia oryginału.</summary>
        internal static Material Mat(Material src, string who)
        {
            if (src == null) return null;
            if (s_mat.TryGetValue(src.GetInstanceID(), out Material existing) && existing != null) return existing;
            Material result = src;
            try
            {
                Material clone = null;
                foreach (string p in Props)
                {
                    if (!src.HasProperty(p)) continue;
                    Texture t = src.GetTexture(p);
                    if (t == null) continue;
                    Texture fixedTex = Tex(t, MagiaKraina4209SkalyRules.LinearTexProp(p), who);
                    // An unchanged texture does not trigger a clone. Materials with nothing to fix
                    // are returned and cached as themselves.
                    if (fixedTex == t) continue;
                    // Only one clone is made. Every later changed property goes onto the same
                    // instance, and the source material is left untouched.
                    if (clone == null) clone = new Material(src) { name = src.name + "_MR4213" };
                    clone.SetTexture(p, fixedTex);
                }
                if (clone != null) result = clone;
            }
            catch (Exception e)
            {
                MagiaLog.Site("Powtorz4213.Mat " + src.name, e);
                result = src;
            }
            s_mat[src.GetInstanceID()] = result;
            return result;
        }
    }
}
