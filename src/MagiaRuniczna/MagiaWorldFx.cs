/*
 * Builds and caches transparent materials and a disc mesh for in-world particle effects, choosing
 * a shader at runtime from what the game already has loaded. Resolve fills two static templates:
 * s_textured from the first alpha-blended particle shader it finds (preferred names, then game
 * materials, then loaded shaders), and s_vertex from the vertex-colour fallback only when none of
 * those succeeds. Textured, VertexColored and HasTextured each call Resolve first, so callers need
 * no setup order. Every template passes through Configure, and every material handed out is a
 * fresh copy tinted by SetTint. ApplyToParticles uses the textured billboard path, or the Disc
 * mesh path when no textured template exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Własne efekty w świecie: shader wybierany w czasie gry z tego, co gra ma załadowane, a nie z dodatkowych assetbundle.
    // Wzór: alfa-blend Particles (np. Particles/Standard Unlit). Kontrola tylko przez właściwości i blending,
    // słowa kluczowe są jawnie czyszczone. Tint: _TintColor 0.5 = neutralne.
    internal static class MagiaWorldFx
    {
        private static Material s_textured;    // preferowany wzór: alfa-blend Unity
        private static Material s_vertex;      // awaryjny: Hidden/Internal-Colored, maska krążka z alfy wierzchołków
        /// <summary>
        /// Holds the last message passed to Log. A message identical to the previous one is
        /// dropped, so rescans every 5 s that keep ending in the same fallback do not flood the
        /// log.
        /// </summary>
        private static string s_logged;

        /// <summary>
        /// Stays "unset" until Resolve first runs. After that it names the step that produced the
        /// current template.
        /// </summary>
        internal static string Source { get; private set; } = "unset";

        private static void Log(string msg)
        {
            if (s_logged == msg) return;
            s_logged = msg;
            try { MagiaRunicznaPlugin.Log?.LogInfo("WorldFx shader: " + msg); }
            catch (Exception ex) { MagiaLog.Site("WorldFx.Log", ex); }
        }
        private static bool Supported(Shader s)
        {
            // A shader that throws on isSupported counts as unsupported, so one bad shader skips
            // that candidate instead of aborting the scan.
            try { return s != null && s.isSupported; } catch (Exception ex) { MagiaLog.Site("WorldFx.Supported", ex); return false; }
        }
        /// <summary>
        /// Starts at -1 so the first Resolve always scans.
        /// </summary>
        private static float s_nextScan = -1f;

        private static void Resolve()
        {
            if (s_textured != null) return;
            // Zdrowy wzór już jest → nie skanuj ciągle.
            // Skan tylko gdy brak wzoru, co ~5 s (o ile jest już awaryjny vertex).
            if (Time.realtimeSinceStartup < s_nextScan && s_vertex != null) return;
            // Without a vertex fallback, the throttle above never applies and every call rescans.
            // With it, a missing textured template is retried at most every 5 seconds of real
            // time.
            s_nextScan = Time.realtimeSinceStartup + 5f;

            // 1) preferowane z białej listy (bez żadnych Lux/Additive/Sprites/UI)
            for (int i = 0; i < MagiaWorldFxShaderRules.Preferred.Length; i++)
            {
                Shader sh = null;
                try { sh = Shader.Find(MagiaWorldFxShaderRules.Preferred[i]); } catch (Exception ex) { MagiaLog.Site("WorldFx.Find", ex); }
                // Names from the preferred list are checked again with IsAlphaParticle.
                // "Particles/Standard Unlit2" passes because it contains "Standard Unlit".
                if (sh != null && Supported(sh) && MagiaWorldFxShaderRules.IsAlphaParticle(sh.name))
                {
                    s_textured = Configure(new Material(sh));
                    Source = "Shader.Find " + sh.name;
                    Log(Source);
                    return;
                }
            }
            // 2) wzór z faktycznie użytego materiału w grze.
            try
            {
                Material[] mats = Resources.FindObjectsOfTypeAll<Material>();
                for (int i = 0; mats != null && i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || m.shader == null) continue;
                    string nm = m.shader.name;
                    if (!MagiaWorldFxShaderRules.IsAlphaParticle(nm)) continue;
                    // A shader with no _SrcBlend/_DstBlend is accepted on its name alone. One with
                    // both is accepted only at 5/10 (SrcAlpha/OneMinusSrcAlpha), so an additive
                    // material at 1/1 is skipped.
                    bool bl = m.HasProperty("_SrcBlend") && m.HasProperty("_DstBlend");
                    int src = bl ? m.GetInt("_SrcBlend") : 0;
                    int dst = bl ? m.GetInt("_DstBlend") : 0;
                    if (!MagiaWorldFxShaderRules.MaterialIsAlphaTemplate(nm, bl, src, dst, Supported(m.shader))) continue;
                    // The info string only feeds the log line below. A failure while reading it
                    // leaves the partial text and does not stop the template from being used.
                    string info = "?";
                    try
                    {
                        if (m.HasProperty("_MainTex"))
                        {
                            Vector2 sc = m.GetTextureScale("_MainTex"), of = m.GetTextureOffset("_MainTex");
                            Texture tx = m.GetTexture("_MainTex");
                            info = "ST=" + sc.x.ToString("0.###") + "," + sc.y.ToString("0.###") + "/" + of.x.ToString("0.###") + "," + of.y.ToString("0.###")
                                + " tex=" + (tx != null ? tx.name + " " + tx.width + "x" + tx.height : "null");
                        }
                        info += " kw=[" + string.Join(",", m.shaderKeywords ?? new string[0]) + "]";
                        if (m.HasProperty("_InvFade")) info += " InvFade=" + m.GetFloat("_InvFade").ToString("0.##");
                    }
                    catch (Exception exi) { MagiaLog.Site("WorldFx.TemplateInfo", exi); }
                    // The copy keeps the game material's properties, including its texture.
                    // Configure then resets UV scale/offset and keywords, and Textured replaces
                    // the texture whenever a non-null one is passed.
                    s_textured = Configure(new Material(m));
                    Source = "materiał gry " + m.name + " / " + nm;
                    // Configure ustawia UV 1,1 / 0,0 — nie kopiować ST z wzoru cudzej tekstury.
                    try { MagiaRunicznaPlugin.Log?.LogInfo("WorldFx wzór z gry: " + m.name + " " + info + " → UV 1,1/0,0, bez słów kluczowych wzoru"); }
                    catch (Exception exl) { MagiaLog.Site("WorldFx.TemplateLog", exl); }
                    Log(Source);
                    return;
                }
            }
            catch (Exception ex2) { MagiaLog.Site("WorldFx.Mats", ex2); }
            // 3) załadowane shadery Unity
            try
            {
                // This is reached only when no preferred name and no game material qualified. It
                // takes the first loaded shader that is supported and passes the same name rules.
                Shader[] shs = Resources.FindObjectsOfTypeAll<Shader>();
                for (int i = 0; shs != null && i < shs.Length; i++)
                {
                    Shader sh = shs[i];
                    if (sh == null || !Supported(sh)) continue;
                    if (!MagiaWorldFxShaderRules.IsAlphaParticle(sh.name)) continue;
                    s_textured = Configure(new Material(sh));
                    Source = "załadowany shader " + sh.name;
                    Log(Source);
                    return;
                }
            }
            catch (Exception ex3) { MagiaLog.Site("WorldFx.Shaders", ex3); }
            // 4) tylko kolor — alfa i kształt z wierzchołków (maska krążka)
            if (s_vertex == null)
            {
                Shader ic = null;
                try { ic = Shader.Find(MagiaWorldFxShaderRules.VertexColorFallback); } catch (Exception ex) { MagiaLog.Site("WorldFx.IC", ex); }
                if (ic != null && Supported(ic)) s_vertex = Configure(new Material(ic));
            }
            // Source is rewritten on every unsuccessful scan, but Log's duplicate check keeps this
            // to one log line until the outcome changes.
            Source = s_vertex != null ? "Hidden/Internal-Colored (krążki z alfą wierzchołków)" : "brak (efekt ukryty)";
            Log(Source);
        }

        private static Material Configure(Material m)
        {
            try
            {
                m.name = "MR_WorldFx_" + (m.shader != null ? m.shader.name.Replace('/', '_') : "?");
                // Assigning an empty array removes every keyword copied from a game material
                // before the explicit enables and disables below.
                m.shaderKeywords = new string[0];          // słowa kluczowe świata mogą wyłączać efekt
                if (m.HasProperty("_MainTex")) { m.SetTextureScale("_MainTex", Vector2.one); m.SetTextureOffset("_MainTex", Vector2.zero); }
                // This only takes effect on shaders exposing _InvFade.
                if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade", 1.5f);
                // 0.5 is the neutral tint for this shader family. SetTint later overwrites it with
                // the halved caller colour.
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);               // Fade
                if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // ZWrite off with ZTest LessEqual means effects are hidden behind solid geometry
                // but do not hide each other by depth. Cull Off shows both faces.
                if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
                if (m.HasProperty("_ZTest")) m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHAMODULATE_ON");
                // _ALPHABLEND_ON is enabled only on shaders that expose _Mode, matching the Fade
                // value set above.
                if (m.HasProperty("_Mode")) m.EnableKeyword("_ALPHABLEND_ON");
                // 3000 is Unity's Transparent queue, so these draw after opaque geometry.
                m.renderQueue = 3000;
            }
            catch (Exception ex) { MagiaLog.Site("WorldFx.Configure", ex); }
            // The material is returned even when a setter threw. Properties after the failing one
            // keep the values copied from the source.
            return m;
        }

        internal static bool HasTextured { get { Resolve(); return s_textured != null; } }

        internal static Material Textured(Texture tex, Color tint)
        {
            Resolve();
            if (s_textured == null) return null;
            // Each call allocates a new material owned by the caller. The shared template itself
            // is never modified here.
            Material m = new Material(s_textured);
            if (tex != null)
            {
                if (m.HasProperty("_MainTex")) { m.SetTexture("_MainTex", tex); m.SetTextureScale("_MainTex", Vector2.one); m.SetTextureOffset("_MainTex", Vector2.zero); }
                // _BaseMap receives the same texture when the shader has that property, in
                // addition to or instead of _MainTex.
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            }
            SetTint(m, tint);
            return m;
        }

        internal static Material VertexColored(Color tint)
        {
            Resolve();
            if (s_textured != null) return Textured(White(), tint);   // shader z teksturą + biała tekstura
            // The result is null only when Resolve found neither template.
            if (s_vertex == null) return null;
            Material m = new Material(s_vertex);
            SetTint(m, tint);
            return m;
        }

        // _TintColor: kolor/2 (0.5 = neutral jasności), reguła w MagiaWorldFxShaderRules.TintForLegacy.
        // Bez _TintColor: _Color przycięty do 0..1.
        internal static void SetTint(Material m, Color c)
        {
            if (m == null) return;
            try
            {
                if (m.HasProperty("_TintColor"))
                {
                    float tr, tg, tb, ta;
                    // Example: c = (1, 1, 1, 0.8) becomes _TintColor (0.5, 0.5, 0.5, 0.4). c = (2,
                    // 0.4, -1, 1) is clamped and then halved to (0.5, 0.2, 0, 0.5). _Color is
                    // forced to white so it does not scale the result again.
                    MagiaWorldFxShaderRules.TintForLegacy(c.r, c.g, c.b, c.a, out tr, out tg, out tb, out ta);
                    m.SetColor("_TintColor", new Color(tr, tg, tb, ta));
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                }
                else if (m.HasProperty("_Color"))
                    m.SetColor("_Color", new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), Mathf.Clamp01(c.a)));
            }
            catch (Exception ex) { MagiaLog.Site("WorldFx.Tint", ex); }
        }

        // textured: Billboard z teksturą softTex i tintem z SetTint;
        // inaczej Internal-Colored + siatka krążka. Zwraca false, gdy brak shadera (rend wyłączony).
        internal static bool ApplyToParticles(ParticleSystemRenderer rend, Texture softTex, Color tint)
        {
            if (rend == null) return false;
            // When s_textured exists this always succeeds, even if softTex is null. The template
            // texture then stays in place.
            Material tx = Textured(softTex, tint);
            if (tx != null)
            {
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                rend.sharedMaterial = tx;
                rend.enabled = true;
                return true;
            }
            Material vx = VertexColored(tint);
            // With no usable shader, the renderer is disabled so nothing is drawn with a default
            // material.
            if (vx == null) { rend.enabled = false; return false; }
            rend.renderMode = ParticleSystemRenderMode.Mesh;
            rend.mesh = Disc();
            // View alignment turns each disc mesh toward the camera, like a billboard.
            rend.alignment = ParticleSystemRenderSpace.View;
            rend.sharedMaterial = vx;
            rend.enabled = true;
            return true;
        }

        // Biała tekstura 4x4 dla shadera z teksturą, gdy kolor idzie tylko z tintu.
        internal static Texture2D White()
        {
            if (s_white != null) return s_white;
            // Created once and reused by every caller. It is not mipmapped and has 16 white
            // pixels, so the tint alone sets the colour.
            s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "MR_WorldFxWhite" };
            s_white.wrapMode = TextureWrapMode.Clamp;
            Color[] cs = new Color[16];
            for (int i = 0; i < cs.Length; i++) cs[i] = Color.white;
            // Apply(false, false) uploads the pixels without generating mipmaps and keeps the
            // texture readable.
            s_white.SetPixels(cs); s_white.Apply(false, false);
            return s_white;
        }

        private static Texture2D s_white;

        internal static Mesh Disc()
        {
            if (s_disc != null) return s_disc;
            List<Vector3> v = new List<Vector3>(); List<Color> c = new List<Color>(); List<Vector2> u = new List<Vector2>(); List<int> t = new List<int>();
            // Vertex 0 is the centre, with alpha 1 and UV (0.5, 0.5).
            v.Add(Vector3.zero); c.Add(Color.white); u.Add(new Vector2(0.5f, 0.5f));
            // 4 rings of 24 vertices give 1 + 96 = 97 vertices.
            int rings = 4, segs = 24;
            for (int k = 1; k <= rings; k++)
            {
                // Ring k has radius 0.5·k/4 (0.125, 0.25, 0.375, 0.5), so the disc is one unit
                // across.
                float rr = (float)k / rings;
                // Example: from the inner ring outward, DiscAlpha gives about 0.844, 0.5, 0.156
                // and 0 on the rim, so the disc fades to transparent at its edge.
                float a = MagiaWorldFxShaderRules.DiscAlpha(rr);
                for (int s = 0; s < segs; s++)
                {
                    float ang = (float)s / segs * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(ang) * 0.5f * rr, Mathf.Sin(ang) * 0.5f * rr, 0f));
                    c.Add(new Color(1f, 1f, 1f, a));
                    // The UV is the position shifted by 0.5, so a texture maps over the disc the
                    // same way it would over a unit quad.
                    u.Add(new Vector2(0.5f + Mathf.Cos(ang) * 0.5f * rr, 0.5f + Mathf.Sin(ang) * 0.5f * rr));
                }
            }
            // Fan triangles link the centre to ring 1. The modulo closes the circle: for s = 23
            // the triangle is (0, 1, 24).
            for (int s = 0; s < segs; s++) { t.Add(0); t.Add(1 + (s + 1) % segs); t.Add(1 + s); }
            for (int k = 1; k < rings; k++)
            {
                // Ring k starts at index 1 + (k−1)·24. a0 is the inner ring and a1 the outer ring
                // of the current band.
                int a0 = 1 + (k - 1) * segs, a1 = 1 + k * segs;
                for (int s = 0; s < segs; s++)
                {
                    int s1 = (s + 1) % segs;
                    t.Add(a0 + s); t.Add(a0 + s1); t.Add(a1 + s);
                    // Two triangles per segment form a quad. Three bands give 144 triangles, which
                    // with the 24 fan triangles makes 168.
                    t.Add(a0 + s1); t.Add(a1 + s1); t.Add(a1 + s);
                }
            }
            s_disc = new Mesh { name = "MR_WorldFxDisc" };
            s_disc.SetVertices(v); s_disc.SetColors(c); s_disc.SetUVs(0, u); s_disc.SetTriangles(t, 0);
            // Normals and bounds are computed once, because the mesh is cached and shared by every
            // renderer using the disc path.
            s_disc.RecalculateNormals(); s_disc.RecalculateBounds();
            return s_disc;
        }

        private static Mesh s_disc;
    }
}
