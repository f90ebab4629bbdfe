// MagiaShader949 – wybór shadera dla wytwarzanych „kryształów”, szkła kryształu i dekoracji, z bezpiecznikiem na brak Standard.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Builds Unity materials for crafted crystals, glass panes, lamp glass and decorations. It
    /// prefers the Standard shader and otherwise falls back to materials copied from game prefabs
    /// or to legacy built-in shaders. Most shader and vanilla-material lookups run once and keep
    /// their result in static fields, including a null result. Wall glass is the exception: it is
    /// searched again on each call until it is found. The creation methods call each other when a
    /// shader is missing, and MakeOpaque954, MakeTransparent and SetEmission retune a material
    /// afterwards. Renderers that ask for wall glass before it can be found are hidden and queued
    /// by WantGlass, and repeated TickGlass4144 calls fill them once a scene with prefabs exists.
    /// </summary>
    internal static class MagiaShader949
    {
        /// <summary>Standard, raz wyszukany jest pamiętany.</summary>
        private static Shader s_std;
        /// <summary>
        /// Set before the lookup runs, so Standard() searches only once and s_std stays null for
        /// the session after a missing or unsupported result.
        /// </summary>
        private static bool s_stdTried;
        /// <summary>
        /// Makes the fallback message in NewLit appear only on its first fallback.
        /// </summary>
        private static bool s_logged;
        /// <summary>
        /// Cached result of VanillaCrystal; s_vanTried is set before searching, so a null result
        /// also sticks and later calls do not search again.
        /// </summary>
        private static Material s_vanillaCrystal;
        private static bool s_vanTried;
        /// <summary>
        /// Cached result of VertexLit(), with the same once-only flag pattern as Standard().
        /// </summary>
        private static Shader s_vl;
        private static bool s_vlTried;
        /// <summary>
        /// Limits the texture report in NewCrystal954 to its first successful call.
        /// </summary>
        private static bool s_crys954Logged;
        /// <summary>
        /// Transparent legacy shader picked by NewLitAlpha, searched once under s_alphaTried.
        /// </summary>
        private static Shader s_alphaSh;
        private static bool s_alphaTried;
        /// <summary>
        /// Limits LogGlass to the first glass material built.
        /// </summary>
        private static bool s_glassLogged;

        /// <summary>
        /// Shared crystal_window material found in the wall prefab. ResolveWallGlass returns it
        /// when its copy is unusable, so renderers then share the prefab's own material.
        /// </summary>
        private static Material s_wallSrc;
        /// <summary>
        /// Copy of s_wallSrc handed to renderers. ResolveWallGlass prefers it over s_wallSrc.
        /// </summary>
        private static Material s_wallClone;
        private static bool s_wallLogged;
        /// <summary>
        /// Parallel queues: index i in s_glassWait and s_glassWho describe the same waiting
        /// renderer and its label, so both must be added to and removed from together.
        /// </summary>
        private static readonly System.Collections.Generic.List<Renderer> s_glassWait = new System.Collections.Generic.List<Renderer>();
        private static readonly System.Collections.Generic.List<string> s_glassWho = new System.Collections.Generic.List<string>();

        /// <summary>Standard, jeśli jest wspierany, inaczej pusty wynik i wywołujący idzie dalej.</summary>
        internal static Shader Standard()
        {
            // Returns the cached outcome, null included, without calling Shader.Find again.
            if (s_stdTried) return s_std;
            s_stdTried = true;
            try
            {
                // isSupported excludes a shader that is found but cannot run on the current GPU,
                // so callers receive null and take their own fallback.
                Shader bundled = Shader.Find("Standard");
                if (bundled != null && bundled.isSupported) s_std = bundled;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaShader949.Std", ex); }
            return s_std;
        }

        internal static bool IsBadVanilla(Material m)
        {
            if (m == null || m.shader == null) return true;
            // Null names become empty strings and both names are lower-cased before the rule
            // check, so the rules compare lower-case text only.
            string mn = (m.name ?? "").ToLowerInvariant();
            string sn = (m.shader.name ?? "").ToLowerInvariant();
            return MagiaShader951Rules.Rejected(mn, sn);
        }

        private static bool UsableCrystal(Material m)
        {
            // Once IsBadVanilla passes, m and m.shader are known to be non-null, so the shader
            // name below is safe to read.
            if (IsBadVanilla(m)) return false;
            string sn = (m.shader.name ?? "").ToLowerInvariant();
            if (sn.Contains("particle") || sn.Contains("unlit") || sn.Contains("staticrock")
                || sn.Contains("sprite")) return false;
            return true;
        }

        /// <summary>
        /// Returns the same cached vanilla crystal as VanillaCrystal, so it can be null and stays
        /// null once the single search has failed.
        /// </summary>
        internal static Material CrystalSource()
        {
            return VanillaCrystal();
        }

        private static Material VanillaCrystal()
        {
            // The flag is set before the prefabs are searched. A call made before ZNetScene or
            // PrefabManager has prefabs caches null for the whole session.
            if (s_vanTried) return s_vanillaCrystal;
            s_vanTried = true;
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            try
            {
                Material best = null, any = null;
                // Prefabs are tried in this order. The loop stops after the first prefab that
                // yields a best candidate, and otherwise keeps the earliest textured usable
                // material as a fallback.
                foreach (string pn in new[] { "crystal_wall_1x1", "Pickable_MountainCaveCrystal", "crystals", "MineRock_Crystal", "Crystal" })
                {
                    GameObject prefab = null;
                    // ZNetScene is tried first and Jotunn's PrefabManager second. Each lookup is
                    // wrapped separately, so an exception in one still lets the other run.
                    try { if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(pn); }
                    catch (Exception ex) { MagiaLog.Site("MagiaShader949.Zns", ex); }
                    if (prefab == null)
                        try { prefab = Jotunn.Managers.PrefabManager.Instance != null
                            ? Jotunn.Managers.PrefabManager.Instance.GetPrefab(pn) : null; }
                        catch (Exception ex) { MagiaLog.Site("MagiaShader949.Pm", ex); }
                    if (prefab == null) continue;
                    // Passing true includes inactive child objects in the search.
                    MeshRenderer[] rends = prefab.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (MeshRenderer r in rends)
                    {
                        if (r == null || r.sharedMaterials == null) continue;
                        Material[] mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            Material mat = mats[i];
                            if (mat == null) continue;
                            // Every non-null material seen is written to the candidate log,
                            // including ones skipped below, so the log shows the full search.
                            log.Append(pn).Append('/').Append(r.name).Append(':').Append(mat.name).Append('(')
                               .Append(mat.shader != null ? mat.shader.name : "?").Append(") ");
                            // przy kilku materiałach indeks 0 jest pomijany; indeks 0 tylko gdy materiał jest jeden
                            if (mats.Length > 1 && i == 0) continue;
                            // Needs a texture plus a crystal-like name for best. Within one prefab
                            // a later match overwrites best, while any keeps the first textured
                            // one. Example: A is textured but not crystal-like and B is
                            // crystal-like, giving any=A and best=B, so B is returned.
                            if (!UsableCrystal(mat)) continue;
                            bool tex = mat.mainTexture != null;
                            string mn = (mat.name ?? "").ToLowerInvariant();
                            if (tex && MagiaShader951Rules.LooksCrystal(mn)) best = mat;
                            else if (any == null && tex) any = mat;
                        }
                    }
                    if (best != null) break;
                }
                // A crystal-named material wins over the first merely textured one.
                s_vanillaCrystal = best ?? any;
                if (s_vanillaCrystal != null)
                    MagiaRunicznaPlugin.Log?.LogInfo("Krysztal 4128: szklo z " + s_vanillaCrystal.name + " (" + s_vanillaCrystal.shader.name + "); kandydaci: " + log);
                else
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("0.40.951: brak waniliowego szkła kryształu – VertexLit. Kandydaci: " + log);
                    MagiaRunicznaPlugin.Log?.LogInfo("Krysztal 4130: wyszukiwanie jak w 0.41.28, szklo ze zastepnika Sprites/Default");
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaShader949.Van", ex); }
            return s_vanillaCrystal;
        }

        /// <summary>VertexLit: ostatni ratunek.</summary>
        internal static Shader VertexLit()
        {
            if (s_vlTried) return s_vl;
            s_vlTried = true;
            // Names are tried in order and the first supported shader wins. Each Find has its own
            // try, so an exception moves on to the next name.
            string[] names = { "Legacy Shaders/VertexLit", "Legacy Shaders/Diffuse", "Diffuse" };
            foreach (string n in names)
            {
                try
                {
                    Shader s = Shader.Find(n);
                    if (s != null && s.isSupported) { s_vl = s; break; }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaShader949.VL", ex); }
            }
            return s_vl;
        }

        internal static Material NewLit(Color col, string who)
        {
            // The fallback chain is Standard, then VertexLit or Diffuse, then Sprites/Default.
            Shader s = Standard();
            Material m;
            if (s != null)
            {
                m = new Material(s);
            }
            else
            {
                Shader v = VertexLit();
                m = v != null ? new Material(v) : new Material(Shader.Find("Sprites/Default"));
                if (!s_logged)
                {
                    s_logged = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.951: brak shadera Standard – materiały kryształów/dekoracji: " + (m.shader != null ? m.shader.name : "?") + " (" + who + ", log jednorazowy)");
                }
            }
            // The caller's label goes into the material name so log lines and the inspector show
            // who made it.
            m.name = "MR951_" + who;
            // Alpha is forced to 1, so NewLit always gives an opaque colour whatever alpha the
            // caller passes. Each property is set only when the shader declares it, so the same
            // code serves Standard and the legacy fallbacks.
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(col.r, col.g, col.b, 1f));
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.08f, 0.08f, 0.08f, 1f));
            if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.12f);
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", Color.black);
            return m;
        }

        /// <summary>
        /// Szkło z warstwą przezroczystości: Standard, inaczej waniliowy kryształ,
        /// na końcu shader przezroczysty z NewLitAlpha.
        /// </summary>
        internal static Material NewGlassLit(Color col, string who)
        {
            // Unlike NewLit, this keeps the caller's alpha in _Color, and that alpha sets how
            // see-through the glass is.
            Shader s = Standard();
            Material m;
            if (s != null)
            {
                m = new Material(s) { name = "MR953_szklo_" + who };
                if (m.HasProperty("_Color")) m.SetColor("_Color", col);
                // Premultiplied blending keeps specular highlights visible even where alpha is
                // near 0.
                MakeTransparent(m);
            }
            else
            {
                // new Material(van) copies all of the vanilla crystal's properties and textures.
                // Only the tint is replaced, through _Color and/or _TintColor, whichever the
                // shader has.
                Material van = VanillaCrystal();
                if (van != null)
                {
                    m = new Material(van) { name = "MR951_szklo_" + who };
                    if (m.HasProperty("_Color")) m.SetColor("_Color", col);
                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", col);
                }
                else m = NewLitAlpha(col, who);
            }
            // LogGlass records only the first glass material, before callers change it further.
            LogGlass(m, who);
            return m;
        }

        /// <summary>
        /// Kryształ z shadera waniliowego kryształu, z wyczyszczonymi slotami tekstur;
        /// odcień wariantu w _Color.
        /// </summary>
        internal static Material NewCrystal954(Color col, string who)
        {
            Material van = VanillaCrystal();
            // Returns null when no vanilla crystal was found or its shader cannot run here, so
            // callers need their own fallback.
            if (van == null || van.shader == null || !van.shader.isSupported) return null;
            if (!s_crys954Logged)
            {
                s_crys954Logged = true;
                try
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(
                        "0.40.954 kryształ: waniliowe " + van.name + " (" + van.shader.name + ") miało");
                    // Reports which textures the vanilla material carried, listing each non-null
                    // slot with its name and pixel size.
                    foreach (string prop in van.GetTexturePropertyNames())
                    {
                        Texture t = van.GetTexture(prop);
                        if (t != null) sb.Append(" " + prop + "=" + t.name + " "
                            + t.width + "×" + t.height);
                    }
                    if (van.HasProperty("_Color"))
                        sb.Append(", _Color=" + van.GetColor("_Color"));
                    sb.Append(" → teraz świeży materiał bez tekstur, odcień wariantu w _Color");
                    MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
                }
                catch (Exception ex) { MagiaLog.Site("MagiaShader949.Crys954Log", ex); }
            }
            // Built from the shader alone, so it starts from shader defaults and does not copy the
            // vanilla material's values.
            Material m = new Material(van.shader) { name = "MR954_krysztal_" + who };
            string[] texProps = m.GetTexturePropertyNames();
            // Empties every texture slot the shader declares so only the _Color tint shows.
            foreach (string prop in texProps) m.SetTexture(prop, null);
            // With the map textures cleared, these keywords are turned off so the shader variant
            // does not expect normal, gloss, parallax or detail maps.
            foreach (string kw in new[] { "_NORMALMAP", "_METALLICGLOSSMAP",
                                         "_PARALLAXMAP", "_DETAIL_MULX2", "_SPECGLOSSMAP" })
                m.DisableKeyword(kw);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            // Low metallic and high smoothness give a polished, mostly dielectric surface.
            // MakeOpaque954 later raises metallic to 0.22.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.05f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.93f);
            if (m.HasProperty("_GlossyReflections")) m.SetFloat("_GlossyReflections", 1f);
            if (m.HasProperty("_SpecularHighlights")) m.SetFloat("_SpecularHighlights", 1f);
            return m;
        }

        /// <summary>Ustawia materiał jako nieprzezroczysty: _Color zostaje z pełną alfą,
        /// _Metallic/_Glossiness dają odblask.</summary>
        internal static void MakeOpaque954(Material m)
        {
            if (m == null) return;
            // In the Standard shader, _Mode 0 is Opaque and blend 1/0 is One/Zero, which
            // overwrites the destination. _Mode only drives the editor UI, so the blend, ZWrite
            // and keyword settings below are what change rendering.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 0f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 1);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", 0);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Opaque");
            if (m.HasProperty("_Color"))
            {
                Color c = m.GetColor("_Color");
                // Only alpha is reset to 1; the tint's RGB is kept.
                m.SetColor("_Color", new Color(c.r, c.g, c.b, 1f));
            }
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.22f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.95f);
            // Moves the material into the Geometry queue (2000) so it sorts with opaque objects
            // and writes depth.
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
        }

        /// <summary>Szybka lampki: Standard (inaczej NewGlassLit) bez tekstur,
        /// z mieszaniem alfa w kolejce przezroczystej.</summary>
        internal static Material NewLampGlass959(Color col, string who)
        {
            Shader s = Standard();
            Material m;
            // Without Standard, the NewGlassLit result is reused and then reconfigured below,
            // which includes removing any textures copied from the vanilla crystal.
            if (s != null)
                m = new Material(s) { name = "MR959_szklo_" + who };
            else
                m = NewGlassLit(col, who);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            // Wrapped because GetTexturePropertyNames or SetTexture can throw on fallback shaders;
            // the keyword and blend settings still run afterwards.
            try { foreach (string tp in m.GetTexturePropertyNames()) m.SetTexture(tp, null); }
            catch (Exception ex) { MagiaLog.Site("MagiaShader949.LampGlassTex", ex); }
            foreach (string kw in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_PARALLAXMAP",
                "_DETAIL_MULX2", "_SPECGLOSSMAP" })
                m.DisableKeyword(kw);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.78f);
            if (m.HasProperty("_GlossyReflections")) m.SetFloat("_GlossyReflections", 1f);
            if (m.HasProperty("_SpecularHighlights")) m.SetFloat("_SpecularHighlights", 1f);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0f);
            // Standard Fade-style straight alpha: blend 5/10 is SrcAlpha/OneMinusSrcAlpha with
            // _ALPHABLEND_ON. Unlike MakeTransparent's premultiplied 1/10, an alpha of 0 here
            // makes the glass disappear along with its highlights.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 3f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 5);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", 10);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            // Transparent queue (3000) with ZWrite off, so the glass draws after opaque geometry
            // and does not hide what lies behind it.
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return m;
        }

        /// <summary>
        /// Standard Transparent mode: premultiplied blending One/OneMinusSrcAlpha (1/10) with
        /// _ALPHAPREMULTIPLY_ON, no depth writes, and the Transparent queue. Properties the shader
        /// lacks are skipped, but keywords, the tag and the queue are always set.
        /// </summary>
        internal static void MakeTransparent(Material m)
        {
            if (m == null) return;
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 3f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 1);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", 10);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        internal static Material NewLitAlpha(Color col, string who)
        {
            // The transparent shader search runs once, and its outcome is reused for every later
            // call.
            if (!s_alphaTried)
            {
                s_alphaTried = true;
                string[] names = { "Legacy Shaders/Transparent/VertexLit", "Legacy Shaders/Transparent/Diffuse", "Sprites/Default" };
                foreach (string n in names)
                {
                    try
                    {
                        Shader s = Shader.Find(n);
                        if (s != null && s.isSupported) { s_alphaSh = s; break; }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaShader949.Alpha", ex); }
                }
            }
            // Without any supported transparent shader the result is NewLit's opaque, alpha-1
            // material.
            if (s_alphaSh == null) return NewLit(col, who);
            Material m = new Material(s_alphaSh) { name = "MR953_alfa_" + who };
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", Color.black);
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return m;
        }

        private static void LogGlass(Material m, string who)
        {
            if (s_glassLogged || m == null) return;
            s_glassLogged = true;
            // Reads as Src/Dst blend factors, for example "1/10" after MakeTransparent; "-" means
            // the shader has no _SrcBlend.
            string blend = m.HasProperty("_SrcBlend") ? m.GetInt("_SrcBlend") + "/" + (m.HasProperty("_DstBlend") ? m.GetInt("_DstBlend").ToString() : "?") : "-";
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.953 szkło bazowe (" + who + ", przed dostrojeniem przez wywołującego): shader "
                + (m.shader != null ? m.shader.name : "?") + ", kolejka " + m.renderQueue + ", blend " + blend
                + ", ZWrite " + (m.HasProperty("_ZWrite") ? m.GetInt("_ZWrite").ToString() : "-")
                + ", RenderType " + m.GetTag("RenderType", false, "?") + ", alfa "
                + (m.HasProperty("_Color") ? m.GetColor("_Color").a.ToString("0.00") : "-"));
        }

        /// <summary>
        /// True when the material has either the Standard emission property or the legacy one.
        /// </summary>
        internal static bool HasEmission(Material m)
            => m != null && (m.HasProperty("_EmissionColor") || m.HasProperty("_Emission"));

        internal static void SetEmission(Material m, Color e)
        {
            if (m == null) return;
            // Each channel goes through MagiaShader951Rules.ClampEmission, and the first three
            // returned values become the emission colour, with alpha 1.
            float[] k = MagiaShader951Rules.ClampEmission(e.r, e.g, e.b);
            Color e2 = new Color(k[0], k[1], k[2], 1f);
            // The _EMISSION keyword is enabled only for the Standard property. A legacy shader
            // with _Emission just gets the colour, and a material with both gets both.
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", e2);
            }
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", e2);
        }

        internal static Color GetEmission(Material m)
        {
            if (m == null) return Color.black;
            // Checks properties in the same order SetEmission writes them and gives black when
            // neither exists.
            if (m.HasProperty("_EmissionColor")) return m.GetColor("_EmissionColor");
            if (m.HasProperty("_Emission")) return m.GetColor("_Emission");
            return Color.black;
        }

        /// <summary>Szyba 4135: kopia pierwszego przydatnego materiału szkła z waniliowych prefabów
        /// (przezroczysty, z kolejki przezroczystej albo o nazwie szkła/kryształu).</summary>
        internal static Material VanillaGlass4135(string who)
        {
            // Not cached: each call searches ZNetScene again and returns a new copy, or null when
            // no suitable material is found.
            string[] names = { "crystal_wall_1x1", "crystal_window", "Pickable_MountainCaveCrystal" };
            for (int pi = 0; pi < names.Length; pi++)
            {
                GameObject prefab = null;
                try { if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(names[pi]); }
                catch (Exception ex) { MagiaLog.Site("Szklo4135.Prefab", ex); }
                if (prefab == null) continue;
                Renderer[] rends = prefab.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in rends)
                {
                    if (r == null || r.sharedMaterials == null) continue;
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null || m.shader == null) continue;
                        string sn = m.shader.name ?? "";
                        // Skips missing shaders and Unity's error shader, which stands in for a
                        // shader that failed to load.
                        if (sn.Length == 0 || sn == "Hidden/InternalErrorShader") continue;
                        if (sn.IndexOf("Sprites/Default", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (sn.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // A VertexLit shader without Transparent in its name is an opaque legacy
                        // shader and is skipped.
                        bool legacyOpaque = sn.IndexOf("VertexLit", StringComparison.OrdinalIgnoreCase) >= 0
                            && sn.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) < 0;
                        if (legacyOpaque) continue;
                        // Accepted when the queue is 2500 or higher, the shader name has
                        // Transparent, or the material name has glass or crystal. Example: a
                        // material named crystal_x at queue 2000 passes on its name, while rock_x
                        // with an opaque shader at queue 2000 is skipped.
                        if (m.renderQueue < 2500 && sn.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) < 0
                            && (m.name ?? "").IndexOf("glass", StringComparison.OrdinalIgnoreCase) < 0
                            && (m.name ?? "").IndexOf("crystal", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // The first accepted material is copied, so later tuning does not alter
                        // the prefab's shared material.
                        Material szyba = new Material(m) { name = "MR4135_szklo_" + who };
                        try { MagiaRunicznaPlugin.Log?.LogInfo("Szklo 4135: prefab=" + names[pi] + " material=" + m.name + " shader=" + sn + " dla=" + who); }
                        catch (Exception ex) { MagiaLog.Site("Szklo4135.Log", ex); }
                        return szyba;
                    }
                }
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Szklo 4135: brak szyby z prefabu dla " + who + ", szyba ukryta"); }
            catch (Exception ex) { MagiaLog.Site("Szklo4135.Brak", ex); }
            return null;
        }

        /// <summary>
        /// A destroyed material compares equal to null in Unity, so it also counts as bad here.
        /// </summary>
        private static bool BadShader(Material m)
        {
            if (m == null || m.shader == null) return true;
            string sn = m.shader.name ?? "";
            return sn.Length == 0 || sn == "Hidden/InternalErrorShader";
        }

        /// <summary>
        /// Szklo 4144: materiał crystal_window z części High prefabu ściany kryształowej
        /// (bez crystal_window_lod i bez części Low).
        /// </summary>
        private static Material PickHighCrystalWindow(out string used, out string rendName)
        {
            used = ""; rendName = "";
            GameObject prefab = null;
            // najpierw PrefabManager Jotunn, ZNetScene tylko awaryjnie
            foreach (string pn in new[] { "piece_crystal_wall_1x1", "crystal_wall_1x1" })
            {
                prefab = null;
                try { if (Jotunn.Managers.PrefabManager.Instance != null)
                        prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(pn); }
                catch (Exception ex) { MagiaLog.Site("Szklo4144.Prefab", ex); }
                if (prefab == null)
                    try { if (ZNetScene.instance != null)
                            prefab = ZNetScene.instance.GetPrefab(pn); }
                    catch (Exception ex) { MagiaLog.Site("Szklo4144.Siec", ex); }
                if (prefab != null) { used = pn; break; }
            }
            if (prefab == null) return null;
            Renderer[] rends = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rends)
            {
                if (r == null) continue;
                // Particle renderers are skipped because their materials are particle effects.
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                Material winMat = null;
                if (mats != null)
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        if (m == null) continue;
                        string mn = m.name ?? "";
                        // szukamy po "crystal_window", odrzucamy crystal_window_lod
                        if (mn.IndexOf("crystal_window", StringComparison.OrdinalIgnoreCase) >= 0
                            && mn.IndexOf("crystal_window_lod", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            winMat = m;
                            break;
                        }
                    }
                // Fallback when no material name matches: a renderer object named crystal_window
                // gives its first shared material.
                if (winMat == null && string.Equals(r.gameObject.name, "crystal_window", StringComparison.OrdinalIgnoreCase))
                    winMat = r.sharedMaterial;
                if (winMat == null) continue;
                // odrzucamy Low i jego dzieci oraz wszystko poza High
                bool inLow = false, inHigh = false;
                // Walks from the renderer up to the prefab root, checking the root too. Any
                // ancestor name starting with Low (Low, LowPoly and so on) excludes the renderer,
                // even when a High ancestor also exists.
                for (Transform t = r.transform; t != null; t = t.parent)
                {
                    string tn = t.name ?? "";
                    if (tn.Equals("Low", StringComparison.OrdinalIgnoreCase) || tn.StartsWith("Low", StringComparison.OrdinalIgnoreCase)) inLow = true;
                    if (tn.Equals("High", StringComparison.OrdinalIgnoreCase) || tn.StartsWith("High", StringComparison.OrdinalIgnoreCase)) inHigh = true;
                    if (t == prefab.transform) break;
                }
                if (string.Equals(r.gameObject.name, "High", StringComparison.OrdinalIgnoreCase)) inHigh = true;
                if (inLow) continue;
                if (!inHigh) continue;
                // Returns the prefab's shared material itself; ResolveWallGlass makes the copy.
                rendName = r.gameObject.name;
                return winMat;
            }
            return null;
        }

        private static Material ResolveWallGlass()
        {
            // The cache is checked on every call. A destroyed or broken copy fails BadShader and
            // leads on to the source material or a fresh search.
            if (s_wallClone != null && !BadShader(s_wallClone)) return s_wallClone;
            if (s_wallSrc != null && !BadShader(s_wallSrc)) return s_wallSrc;
            // serwer dedykowany nie renderuje, więc nie szuka szyby
            try { if (ZNet.instance != null && ZNet.instance.IsDedicated()) return null; }
            catch (Exception ex) { MagiaLog.Site("Szklo4144.Serwer", ex); }
            string used, rendName;
            Material src = PickHighCrystalWindow(out used, out rendName);
            if (src == null) return null;
            s_wallSrc = src;
            Material clone = null;
            // The copy is preferred, because anything that later changes the shared source would
            // also change the game's own crystal wall.
            try { clone = new Material(src) { name = "MR4144_szyba" }; }
            catch (Exception ex) { MagiaLog.Site("Szklo4144.Kopia", ex); }
            if (!BadShader(clone))
            {
                s_wallClone = clone;
                if (!s_wallLogged)
                {
                    s_wallLogged = true;
                    try { MagiaRunicznaPlugin.Log?.LogInfo("Szklo 4144: kopia z " + used + " renderer=" + rendName + " material=" + src.name
                        + " shader=" + (src.shader != null ? src.shader.name : "brak")
                        + " renderQueue=" + src.renderQueue); }
                    catch (Exception ex) { MagiaLog.Site("Szklo4144.Log", ex); }
                }
                return s_wallClone;
            }
            if (!s_wallLogged)
            {
                s_wallLogged = true;
                try { MagiaRunicznaPlugin.Log?.LogInfo("Szklo 4144: kopia nieprzydatna, sharedMaterial z " + used + " renderer=" + rendName + " material=" + src.name
                    + " shader=" + (src.shader != null ? src.shader.name : "brak")); }
                catch (Exception ex) { MagiaLog.Site("Szklo4144.Shared", ex); }
            }
            // When copying failed, renderers get the prefab's shared material directly.
            return s_wallSrc;
        }

        internal static Material CrystalWall4138(string who)
        {
            Material mat = ResolveWallGlass();
            // Logs on every call that gets no glass, not just the first one.
            if (mat == null)
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Szklo 4144: brak bliskiego crystal_window dla " + who + ", szyba ukryta do czasu sceny");
                }
                catch (Exception ex) { MagiaLog.Site("Szklo4144.Brak", ex); }
            return mat;
        }


        /// <summary>
        /// Wstawia szybę 4144 albo ukrywa renderer i odkłada go do kolejki,
        /// którą uzupełnia TickGlass4144.
        /// </summary>
        internal static void WantGlass(Renderer r, string who)
        {
            if (r == null) return;
            Material mat = CrystalWall4138(who);
            // Every pane receives the same shared material. Changing it on one renderer changes
            // all panes using wall glass.
            if (mat != null) { r.sharedMaterial = mat; r.enabled = true; return; }
            r.enabled = false;
            // Duplicates are found by reference. A renderer queued again keeps its original label
            // and is not added twice.
            for (int i = 0; i < s_glassWait.Count; i++)
                if (s_glassWait[i] == r) return;
            s_glassWait.Add(r);
            s_glassWho.Add(who ?? "");
        }

        /// <summary>Później wstawiane szyby 4144 z kolejki WantGlass.</summary>
        internal static void TickGlass4144()
        {
            try
            {
                // Cheap exits: nothing queued, no scene yet, or glass still not found. The queue
                // is left in place for the next tick.
                if (s_glassWait.Count == 0) return;
                if (ZNetScene.instance == null) return;
                Material cloneFirst = ResolveWallGlass();
                if (cloneFirst == null) return;
                // Walking backwards lets RemoveAt drop entries without shifting the indices still
                // to visit, and keeps both lists aligned.
                for (int i = s_glassWait.Count - 1; i >= 0; i--)
                {
                    Renderer r = s_glassWait[i];
                    // Destroyed renderers compare equal to null and are dropped without a log
                    // line.
                    if (r == null) { s_glassWait.RemoveAt(i); s_glassWho.RemoveAt(i); continue; }
                    r.sharedMaterial = cloneFirst;
                    r.enabled = true;
                    try { MagiaRunicznaPlugin.Log?.LogInfo("Szklo 4144: pozniej wstawiona szyba " + s_glassWho[i]); }
                    catch (Exception ex) { MagiaLog.Site("Szklo4144.Pozniej", ex); }
                    s_glassWait.RemoveAt(i);
                    s_glassWho.RemoveAt(i);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Szklo4144.Tick", ex); }
        }
    }
}
