/*
 * Matte fixes a material's smoothness and specular values, strips its gloss maps and gloss
 * keywords, and sets its specular color to a gray. ApplyBody and ApplyMap combine Matte with Tone
 * for the table's material slots and its map. RimGlow lazily builds one shared warm glow material
 * and TickRim animates its strength, doing nothing until that material exists. Each public entry
 * point logs and swallows its own exceptions.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Materialy stolu Norn: matowy blat, rant i mapa oraz cieply,
    /// zarzacy sie material run na rancie.
    /// </summary>
    internal static class MagiaNornLook943
    {
        internal const string RimName = "MR_StolNornRuny943";
        internal const string PlinthName = "MR_StolNornCokol943";

        /// <summary>
        /// A single shared instance for every rim that uses it, so TickRim changes them all at
        /// once. It is created again if an earlier attempt produced null.
        /// </summary>
        private static Material s_rimGlow;

        /// <summary>
        /// A null material is ignored. Every property is written only if the material's shader
        /// declares it, so the same call works across shaders.
        /// </summary>
        internal static void Matte(Material m, float smooth, float spec)
        {
            if (m == null)
            {
                return;
            }
            try
            {
                MagiaNornModel.MatteProps942(m, smooth, spec);
                // Mapy gloss usuniete: polysk wynika tylko z parametrow.
                string[] maps = { "_MetallicGlossMap", "_SpecGlossMap", "_GlossMap" };
                for (int i = 0; i < maps.Length; i++)
                {
                    if (m.HasProperty(maps[i]))
                    {
                        m.SetTexture(maps[i], null);
                    }
                }
                if (m.HasProperty("_UseGlossmap"))
                {
                    m.SetFloat("_UseGlossmap", 0f);
                }
                if (m.HasProperty("_GlossMapScale"))
                {
                    m.SetFloat("_GlossMapScale", 0f);
                }
                // Kolor odblysku szary, o jasnosci spec.
                if (m.HasProperty("_SpecColor"))
                {
                    m.SetColor("_SpecColor", new Color(spec, spec, spec, 1f));
                }
                if (m.HasProperty("_Specular"))
                {
                    m.SetColor("_Specular", new Color(spec, spec, spec, 1f));
                }
                // The gloss-map shader keywords are disabled too, so the variants that sample
                // those cleared maps are not used.
                m.DisableKeyword("_METALLICGLOSSMAP");
                m.DisableKeyword("_SPECGLOSSMAP");
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Norn943.Mat", ex);
            }
        }

        /// <summary>
        /// Blat: trzy sloty materialow matowione, drugi dodatkowo
        /// przyciemniony i z lekka emisja.
        /// </summary>
        internal static void ApplyBody(Transform model)
        {
            if (model == null)
            {
                return;
            }
            try
            {
                MeshRenderer mr = model.GetComponent<MeshRenderer>();
                if (mr == null)
                {
                    return;
                }
                // Renderer.materials hands back this renderer's own material instances. The edits
                // do not touch the shared assets and are applied by writing the array back at the
                // end.
                Material[] sh = mr.materials;
                if (sh == null)
                {
                    return;
                }
                // Each slot is guarded by length and null, so a renderer with fewer than three
                // materials is handled. The third slot is left the smoothest of the three.
                if (sh.Length > 0 && sh[0] != null)
                {
                    Matte(sh[0], 0.04f, 0.02f);
                }
                if (sh.Length > 1 && sh[1] != null)
                {
                    Matte(sh[1], 0.06f, 0f);
                    // The second slot gets a cool gray albedo and a very faint bluish emission.
                    Tone(sh[1], new Color(0.78f, 0.80f, 0.86f),
                        new Color(0.015f, 0.018f, 0.022f));
                }
                if (sh.Length > 2 && sh[2] != null)
                {
                    Matte(sh[2], 0.18f, 0.06f);
                }
                mr.materials = sh;
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Norn943.Blat", ex);
            }
        }

        /// <summary>Mapa stolu: matowa, kolor bialy, bez emisji.</summary>
        internal static void ApplyMap(Material m)
        {
            if (m == null)
            {
                return;
            }
            try
            {
                Matte(m, 0.02f, 0f);
                Tone(m, Color.white, Color.black);
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Norn943.MapaMat", ex);
            }
        }

        /// <summary>Ustawia kolor i emisje, jesli shader je ma.</summary>
        private static void Tone(Material m, Color albedo, Color emit)
        {
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", albedo);
            }
            if (m.HasProperty("_Emission"))
            {
                m.SetColor("_Emission", emit);
            }
            // Both _Emission and _EmissionColor are written to cover shaders that use either name.
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", emit);
            }
        }

        /// <summary>
        /// Wspolny, cieply material zarzacych sie run na rancie.
        /// </summary>
        internal static Material RimGlow()
        {
            if (s_rimGlow != null)
            {
                return s_rimGlow;
            }
            try
            {
                Color warm = new Color(0.82f, 0.66f, 0.28f);
                s_rimGlow = MagiaNornModel.NewGlow(warm);
                if (s_rimGlow != null)
                {
                    s_rimGlow.name = "MR_StolNornRunyZar";
                    // The starting strength is 0.58 until TickRim sets it.
                    MagiaNornModel.SetGlow(s_rimGlow, warm, 0.58f);
                }
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Norn943.Runy", ex);
            }
            return s_rimGlow;
        }

        /// <summary>
        /// The emission strength is 0.48 plus weighted glowK and pulse plus a slow sine wobble,
        /// clamped to 0.35–0.95. With glowK 1, pulse 1 and the sine at 1 the sum is 1.00 and is
        /// clamped to 0.95. With both at 0 it stays between 0.42 and 0.54.
        /// </summary>
        internal static void TickRim(Transform model, float glowK, float pulse)
        {
            if (model == null || s_rimGlow == null)
            {
                return;
            }
            try
            {
                float em = 0.48f + 0.28f * glowK
                    + 0.18f * pulse
                    + 0.06f * Mathf.Sin(Time.time * 1.15f);
                MagiaNornModel.SetGlow(s_rimGlow, new Color(0.82f, 0.66f, 0.28f),
                    Mathf.Clamp(em, 0.35f, 0.95f));
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Norn943.RunyTick", ex);
            }
        }
    }
}
