/*
 * Removes height-based snow from a game object's materials without editing the game's own
 * materials. Strip walks every Renderer and InstanceRenderer under the object, including inactive
 * ones. On a Renderer, trailing snow-overlay slots are cut off, and the renderer is disabled when
 * no slot remains. An InstanceRenderer whose shader is a snow shader is switched off instead.
 * Every remaining material goes through NoSnow, which returns a cached copy with _AddSnow zeroed
 * and snow keywords disabled. Counters, the material cache and the capped log sets are static and
 * shared by all calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.42.186 – w ustawionej krainie żaden obiekt nie ma śniegu od wysokości:
    /// wyłącz słowa kluczowe śniegu + zeruj _AddSnow w KOPII materiału
    /// (Material.DisableKeyword po nazwie słowa kluczowego) i podstaw kopię obiektowi.
    /// </summary>
    internal static class MagiaKraina4186BezSnieguRules
    {
        /// <summary>
        /// Appended to every copy's name; Needs refuses any material ending with it, so a copy that
        /// comes back in is returned unchanged instead of copied again.
        /// </summary>
        internal const string Suffix = "_MR4186bezSniegu";

        /// <summary>
        /// Case-insensitive substring match, so "_ADDSNOW_ON" and "snow" both count, while null or
        /// empty never does.
        /// </summary>
        internal static bool SnowKeyword(string kw)
        {
            return !string.IsNullOrEmpty(kw) &&
                   kw.IndexOf("SNOW", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Example: "Oak_mat" with _AddSnow = 1 needs a copy, but "Oak_mat_MR4186bezSniegu" does
        /// not, whatever its flags.
        /// </summary>
        internal static bool Needs(string matName, bool anyFloatOn, bool anyKeyword)
        {
            if (matName != null && matName.EndsWith(Suffix, StringComparison.Ordinal)) return false;
            return anyFloatOn || anyKeyword;
        }

        /// <summary>
        /// Checks the rule helpers against fixed cases; on failure, why names the failing group.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = null;
            if (!SnowKeyword("_ADDSNOW_ON") || !SnowKeyword("snow")
                || SnowKeyword("_NORMALMAP") || SnowKeyword(null))
            { why = "słowa kluczowe śniegu"; return false; }
            if (!Needs("Oak_mat", true, false) || !Needs("rock", false, true)
                || Needs("grass", false, false))
            { why = "kiedy podmienić"; return false; }
            if (Needs("Oak_mat_MR4186bezSniegu", true, true))
            { why = "kopia bez śniegu nie jest kopiowana drugi raz"; return false; }
            if (Array.IndexOf(SnowFloats, "_AddSnow") < 0) { why = "brak _AddSnow"; return false; }
            return true;
        }
        /// <summary>
        /// Material properties that turn snow on when non-zero; NoSnow zeroes each of them in the
        /// copy.
        /// </summary>
        internal static readonly string[] SnowFloats = { "_AddSnow" };
    }

    internal static class MagiaKraina4186BezSniegu
    {
        /// <summary>
        /// Swapped counts replaced material slots, and Objects counts objects where anything
        /// changed.
        /// </summary>
        internal static int Swapped;
        internal static int Objects;
        /// <summary>
        /// Oryginał → kopia bez śniegu (albo ten sam materiał, gdy śniegu w nim nie ma).
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Material, Material> s_cache =
            new System.Collections.Generic.Dictionary<Material, Material>();
        /// <summary>
        /// Shader names already logged by NoSnow, so each shader is reported once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> s_shaders =
            new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Keys logged for removed or mid-list overlays; at most 12 are logged in total, shared by
        /// LogLayer and StripSnowSlots.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> s_layerLogged =
            new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Counts overlay slots removed plus renderers and InstanceRenderers disabled for snow.
        /// </summary>
        internal static int SnowLayers;
        private static bool s_logged;

        internal static Material NoSnow(Material m)
        {
            if (m == null) return null;
            // A cached null entry falls back to the original.
            if (s_cache.TryGetValue(m, out var c)) return c != null ? c : m;
            Material r = m;
            try
            {
                bool float_on = false;
                bool kw = false;
                foreach (var sf in MagiaKraina4186BezSnieguRules.SnowFloats)
                {
                    // A float property is checked first, and the integer check runs only when the
                    // float is absent.
                    if (m.HasFloat(sf)) { if (m.GetFloat(sf) != 0f) float_on = true; continue; }
                    if (m.HasInteger(sf) && m.GetInteger(sf) != 0) float_on = true;
                }
                var keywords = m.shaderKeywords;
                if (keywords != null)
                    foreach (var k in keywords)
                        if (MagiaKraina4186BezSnieguRules.SnowKeyword(k)) kw = true;
                // The same shaderKeywords array is reused below to disable exactly the keywords
                // that were found.
                if (MagiaKraina4186BezSnieguRules.Needs(m.name, float_on, kw))
                {
                    // new Material(m) copies m, so zeroing and keyword changes below touch only
                    // the copy.
                    var k = new Material(m) { name = m.name + "_MR4186bezSniegu" };
                    foreach (var sf in MagiaKraina4186BezSnieguRules.SnowFloats)
                    {
                        if (k.HasFloat(sf)) k.SetFloat(sf, 0f);
                        else if (k.HasInteger(sf)) k.SetInteger(sf, 0);
                    }
                    if (keywords != null)
                        foreach (var ksw in keywords)
                            if (MagiaKraina4186BezSnieguRules.SnowKeyword(ksw))
                                k.DisableKeyword(ksw);
                    // Keeps GPU instancing as on the original, so the copy is drawn the same way.
                    k.enableInstancing = m.enableInstancing;
                    r = k;
                    if (m.shader != null && s_shaders.Add(m.shader.name))
                        MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] bez śniegu: shader " + m.shader.name + " (" + m.name + ")" +
                            (kw ? " – słowo kluczowe" : "") + (float_on ? " – _AddSnow" : ""));
                }
            }
            catch (Exception e) { MagiaLog.Site("Kraina4186.NoSnow " + m.name, e); r = m; }
            // The result is cached even when it is m itself (no snow, already a copy, or an
            // exception), so each material is examined only once.
            s_cache[m] = r;
            return r;
        }

        private static void LogLayer(GameObject go, Material m)
        {
            string shn = m != null && m.shader != null ? m.shader.name : "?";
            // Once 12 keys are stored, nothing more is logged.
            if (s_layerLogged.Count >= 12) return;
            if (!s_layerLogged.Add(shn + "|" + (m != null ? m.name : ""))) return;
                MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] bez śniegu 0.42.200: zdjęta nakładka śniegu " + shn +
                    " (" + (m != null ? m.name : "?") + ") z " + go.name);
        }

        /// <summary>
        /// 0.42.200 – nakładki śniegu na końcu listy materiałów są zdejmowane;
        /// gdy nie zostaje żaden materiał, renderer jest wyłączany. Nakładka
        /// w środku listy zostaje (tylko log).
        /// </summary>
        private static bool StripSnowSlots(GameObject go, Renderer r, ref Material[] ms)
        {
            // The ref array becomes the truncated array when slots are cut, so Strip goes on with
            // the shorter list.
            if (ms == null || ms.Length == 0) return false;
            var sh = new string[ms.Length];
            for (int k = 0; k < ms.Length; k++)
                sh[k] = ms[k] != null && ms[k].shader != null ? ms[k].shader.name : null;
            int keep = MagiaKraina4200Rules.KeepCount(sh);
            // A negative keep count leaves the slots untouched and only warns, under a "mid|" key,
            // about each snow shader found.
            if (keep < 0)
            {
                for (int k = 0; k < ms.Length; k++)
                    if (MagiaKraina4200Rules.SnowShader(sh[k]) && s_layerLogged.Count < 12
                        && s_layerLogged.Add("mid|" + sh[k]))
                        MagiaRunicznaPlugin.Log?.LogWarning("[Kraina 4177] bez śniegu 0.42.200: " +
                           "nakładka śniegu " + sh[k] + " w środku listy materiałów " + go.name + " – zostaje");
                return false;
            }
            for (int k = keep; k < ms.Length; k++) LogLayer(go, ms[k]);
            // Example: two slots, both snow, keep = 0, so the renderer is turned off and
            // SnowLayers grows by one, not two.
            if (keep == 0) { r.enabled = false; SnowLayers++; return true; }
            var na = new Material[keep];
            System.Array.Copy(ms, na, keep);
            // Example: three slots with keep = 2; the third is logged, the renderer gets the first
            // two, and SnowLayers grows by 1.
            r.sharedMaterials = na; SnowLayers += ms.Length - keep; ms = na;
            return true;
        }

        /// <summary>
        /// 0.42.200 – zdejmuje nakładki śniegu i podstawia kopie materiałów bez
        /// śniegu w rendererach i InstanceRenderer obiektu.
        /// </summary>
        internal static void Strip(GameObject go)
        {
            // Does nothing unless MagiaKraina4177.Gfx is set.
            if (go == null || !MagiaKraina4177.Gfx) return;
            try
            {
                bool c = false;
                // Passing true includes inactive children, so objects enabled later are already
                // stripped.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] ms = r.sharedMaterials;
                    bool ch = false;
                    if (StripSnowSlots(go, r, ref ms))
                    {
                        c = true;
                        // A renderer that is disabled after stripping gets no material copies.
                        if (!r.enabled) continue;
                    }
                    for (int i = 0; i < ms.Length; i++)
                    {
                        Material n = NoSnow(ms[i]);
                        // ReferenceEquals detects a swap, since NoSnow returns the same instance
                        // when nothing changes.
                        if (!ReferenceEquals(n, ms[i])) { ms[i] = n; ch = true; Swapped++; }
                    }
                    // The array is assigned back only when a slot was swapped.
                    if (ch) { r.sharedMaterials = ms; c = true; }
                }
                // InstanceRenderer – materiał w m_material, nie w
                // Renderer.sharedMaterials. Shader śniegu – wyłącz cały składnik.
                foreach (var im in go.GetComponentsInChildren<InstanceRenderer>(true))
                {
                    if (im.m_material != null)
                    {
                        string sh = im.m_material.shader != null ? im.m_material.shader.name : null;
                        if (MagiaKraina4200Rules.SnowShader(sh))
                        {
                            // An already disabled snow component is skipped, so it is not counted
                            // or logged again.
                            if (!im.enabled) continue;
                            im.enabled = false; SnowLayers++; c = true; LogLayer(go, im.m_material); continue;
                        }
                    }
                    // A null m_material stays null, because NoSnow(null) returns null and the
                    // reference check sees no change.
                    Material n = NoSnow(im.m_material);
                    if (!ReferenceEquals(n, im.m_material)) { im.m_material = n; Swapped++; c = true; }
                }
                // Objects grows at most once per call, however many slots changed.
                if (c) Objects++;
                // The s_logged flag limits this message to the first changed object.
                if (c && !s_logged)
                {
                    s_logged = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] bez śniegu: pierwszy obiekt w krainie " + go.name +
                        " – śnieg od wysokości wyłączony (kopie materiałów gry)");
                }
            }
            catch (Exception e) { MagiaLog.Site("Kraina4186.Strip " + go.name, e); }
        }
    }
}
