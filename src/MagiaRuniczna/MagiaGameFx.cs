/*
 * Spawns effect prefabs, found by name in ZNetScene, as purely local objects. Show instantiates a
 * prefab with network initialization suppressed, strips its ZNetView and Aoe components and
 * optionally its camera shakers, rescales and tints it, then schedules its destruction. Once puts
 * a per-key cooldown in front of Show, and ShowTinted passes a color through the shared s_tint
 * field for the duration of one call. ShowSoundOnly keeps only a prefab's audio, while
 * AttachVisual keeps only its rendering components and parents them to a given transform. Find
 * picks the first listed name that resolves to a prefab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna;

// Efekty gry (prefaby ZNetScene) jako lokalne wizualia/dźwięki bez sieci.
internal static class MagiaGameFx
{
    /// <summary>
    /// Counts the Show calls that switched particle systems to hierarchy scaling.
    /// </summary>
    internal static int HierarchyScaled;
    /// <summary>
    /// Set only inside ShowTinted and reset in its finally block, so a plain Show call normally
    /// sees null.
    /// </summary>
    private static Color? s_tint;
    /// <summary>
    /// Per-key time before which Once skips that key.
    /// </summary>
    private static readonly Dictionary<string, float> s_next = new Dictionary<string, float>();

    internal static void Once(string key, float gap, string[] names, Vector3 at, float life, float scale)
    {
        Once(key, gap, names, at, life, scale, false);
    }

    internal static void Once(string key, float gap, string[] names, Vector3 at, float life, float scale,
        bool hierarchy)
    {
        if (string.IsNullOrEmpty(key)) return;
        float next;
        if (s_next.TryGetValue(key, out next) && Time.time < next) return;
        // The gap is floored at 0.05 s. For example, a gap of 0 still blocks repeats for 0.05 s of
        // game time.
        s_next[key] = Time.time + Mathf.Max(0.05f, gap);
        // Past 24 keys the whole table is dropped, which also lifts every active cooldown at once.
        if (s_next.Count > 24) s_next.Clear();
        Show(names, at, life, scale, hierarchy);
    }

    internal static void Show(string[] names, Vector3 at, float life, float scale)
    {
        Show(names, at, life, scale, false);
    }

    internal static void Show(string[] names, Vector3 at, float life, float scale, bool hierarchy)
    {
        Show(names, at, life, scale, hierarchy, false);
    }

    internal static void Show(string[] names, Vector3 at, float life, float scale, bool hierarchy, bool noShake)
    {
        GameObject prefab = Find(names);
        if (prefab == null) return;
        GameObject fx;
        // The prior value is restored in finally, even if Instantiate throws.
        bool prevInit = ZNetView.m_forceDisableInit;
        try
        {
            // Raised only around Instantiate; the copy's ZNetView components are then destroyed
            // below, so the effect stays local.
            ZNetView.m_forceDisableInit = true;
            fx = Object.Instantiate(prefab, at, Quaternion.identity);
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaGameFx.L25", e);
            return;
        }
        finally
        {
            ZNetView.m_forceDisableInit = prevInit;
        }

        if (fx == null) return;
        try
        {
            ZNetView[] views = fx.GetComponentsInChildren<ZNetView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                if (views[i] == null) continue;
                // Each ZNetView is disabled first because Destroy only takes effect at the end of
                // the frame.
                views[i].enabled = false;
                Object.Destroy(views[i]);
            }

            foreach (Aoe aoe in fx.GetComponentsInChildren<Aoe>(true))
            {
                if (aoe != null) Object.Destroy(aoe);
            }

            if (noShake)
            {
                foreach (CamShaker shaker in fx.GetComponentsInChildren<CamShaker>(true))
                {
                    if (shaker == null) continue;
                    shaker.enabled = false;
                    shaker.StopAllCoroutines();
                    Object.Destroy(shaker);
                }
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaGameFx.Show#1", e); }

        // A scale of 0 or below, or one approximately equal to 1, leaves the prefab's own scale.
        if (scale > 0f && !Mathf.Approximately(scale, 1f))
        {
            // Multiplies rather than replaces, so a prefab's non-unit root scale is kept. For
            // example, root 2 with scale 1.5 becomes 3.
            fx.transform.localScale = fx.transform.localScale * scale;
            if (hierarchy)
            {
                try
                {
                    foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = ps.main;
                        // Child particle systems in the default Local mode ignore the root's
                        // scale; Hierarchy mode makes them follow it.
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    }

                    HierarchyScaled++;
                }
                catch (Exception e) { MagiaLog.Site("MagiaGameFx.Hierarchy", e); }
            }
        }

        if (s_tint.HasValue) Tint(fx, s_tint.Value);
        // Lifetime is clamped to 0.3–4 s whatever the caller passes.
        Object.Destroy(fx, Mathf.Clamp(life, 0.3f, 4f));
    }

    internal static void ShowTinted(string[] names, Vector3 at, float life, float scale, bool hierarchy, Color tint)
    {
        s_tint = tint;
        // The finally block clears s_tint even if Show throws, so later effects are not tinted.
        try { Show(names, at, life, scale, hierarchy); }
        finally { s_tint = null; }
    }

    internal static void Tint(GameObject fx, Color tint)
    {
        try
        {
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Only the RGB of the start color changes; each system's own alpha is kept.
                float alpha = main.startColor.color.a;
                main.startColor = new Color(tint.r, tint.g, tint.b, alpha);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    Gradient old = col.color.gradient;
                    if (old != null)
                    {
                        GradientColorKey[] keys =
                        {
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(Color.white, 1f)
                        };
                        Gradient g = new Gradient();
                        // Color over lifetime multiplies the start color, so its color keys are
                        // replaced with white to let the tint show. The old alpha keys are kept so
                        // the fade stays.
                        g.SetKeys(keys, old.alphaKeys);
                        col.color = g;
                    }
                }
            }

            foreach (Renderer r in fx.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials returns per-renderer instances, so the prefab's shared
                // materials are not recolored.
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_TintColor"))
                    {
                        Color c = m.GetColor("_TintColor");
                        m.SetColor("_TintColor", new Color(tint.r, tint.g, tint.b, c.a));
                    }

                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.GetColor("_Color");
                        m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, c.a));
                    }

                    // Emission is set to the full tint, including its alpha.
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", tint);
                }
            }

            foreach (Light l in fx.GetComponentsInChildren<Light>(true))
            {
                l.color = tint;
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaGameFx.Tint", e); }
    }

    internal static string ShowSoundOnly(string[] names, Vector3 at, float life, float volMul)
    {
        return ShowSoundOnly(names, at, life, volMul, false);
    }

    internal static string ShowSoundOnly(string[] names, Vector3 at, float life, float volMul, bool skipDelayed)
    {
        GameObject prefab = Find(names);
        // This text is returned as the info when no name resolves.
        if (prefab == null) return "brak efektu gry";
        GameObject holder = new GameObject("MagiaFxSound");
        // The holder stays inactive while the copy is stripped, so the copy's components do not
        // start running until the holder is activated at the end.
        holder.SetActive(false);
        string info = prefab.name + ":";
        try
        {
            holder.transform.position = at;
            GameObject fx = Object.Instantiate(prefab, at, Quaternion.identity, holder.transform);
            foreach (ZNetView v in fx.GetComponentsInChildren<ZNetView>(true))
            {
                // DestroyImmediate is used so these components are gone before activation, not at
                // the end of the frame.
                if (v != null) Object.DestroyImmediate(v);
            }

            foreach (Renderer r in fx.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null) r.enabled = false;
            }

            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                ParticleSystem.EmissionModule em = ps.emission;
                // Only emission is turned off; the particle system components themselves remain.
                em.enabled = false;
            }

            foreach (Light l in fx.GetComponentsInChildren<Light>(true))
            {
                if (l != null) l.enabled = false;
            }

            foreach (CamShaker shaker in fx.GetComponentsInChildren<CamShaker>(true))
            {
                if (shaker == null) continue;
                info = info + " bez trzęsienia " + shaker.name;
                Object.DestroyImmediate(shaker);
            }

            if (skipDelayed)
            {
                // Children whose name contains "delayed", in any case, are deactivated along with
                // their subtree.
                foreach (Transform t in fx.GetComponentsInChildren<Transform>(true))
                {
                    if (t != null && t != fx.transform && IsDelayed(t.name))
                    {
                        info = info + " bez " + t.name;
                        t.gameObject.SetActive(false);
                    }
                }
            }

            foreach (AudioSource src in fx.GetComponentsInChildren<AudioSource>(true))
            {
                if (src == null) continue;
                // The info records each source's volume before and after scaling, for example
                // 0.80->0.40 for a volMul of 0.5.
                info = info + " " + src.name + " " + src.volume.ToString("0.00") + "->" +
                       (src.volume * volMul).ToString("0.00") + (src.loop ? " (pętla wyłączona)" : "");
                src.volume *= volMul;
                src.loop = false;
            }

            foreach (ZSFX sfx in fx.GetComponentsInChildren<ZSFX>(true))
            {
                if (sfx == null) continue;
                info = info + " " + sfx.name + " ZSFX " + sfx.m_minVol.ToString("0.00") + "-" +
                       sfx.m_maxVol.ToString("0.00") + "->" + (sfx.m_minVol * volMul).ToString("0.00") + "-" +
                       (sfx.m_maxVol * volMul).ToString("0.00");
                // The ZSFX volume range is scaled the same way as the AudioSource volumes above.
                sfx.m_minVol *= volMul;
                sfx.m_maxVol *= volMul;
            }

            // Reached only if nothing above threw; on an exception the holder stays inactive and
            // is still destroyed below.
            holder.SetActive(true);
        }
        catch (Exception e) { MagiaLog.Site("MagiaGameFx.ShowSoundOnly", e); }

        // Sound copies may live up to 6 s, longer than the 4 s cap on visual effects in Show.
        Object.Destroy(holder, Mathf.Clamp(life, 0.3f, 6f));
        return info;
    }

    internal static bool IsDelayed(string name)
    {
        // Case-insensitive substring test; for example, "Sound_Delayed" matches.
        return !string.IsNullOrEmpty(name) && name.ToLowerInvariant().Contains("delayed");
    }

    internal static GameObject AttachVisual(string[] names, Transform parent, Vector3 localPos, float scale)
    {
        GameObject prefab = Find(names);
        if (prefab == null || parent == null) return null;
        GameObject holder = new GameObject("MagiaFxVisualHolder");
        holder.SetActive(false);
        GameObject fx = null;
        bool prevInit = ZNetView.m_forceDisableInit;
        try
        {
            ZNetView.m_forceDisableInit = true;
            fx = Object.Instantiate(prefab, holder.transform);
            // Four passes are made because a component can fail to be destroyed while another on
            // the object still depends on it. Later passes retry after the dependents are gone,
            // and only a failure on the last pass is logged.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (Component c in fx.GetComponentsInChildren<Component>(true))
                {
                    // Whitelist of rendering and lighting components that survive; everything
                    // else, including ZNetView, is removed.
                    if (c == null || c is Transform || c is ParticleSystem || c is ParticleSystemRenderer ||
                        c is Light || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer ||
                        c is TrailRenderer || c is LineRenderer || c is LightFlicker) continue;
                    try
                    {
                        Object.DestroyImmediate(c);
                    }
                    catch (Exception e)
                    {
                        if (pass == 3) MagiaLog.Site("MagiaGameFx.AttachVisual#strip", e);
                    }
                }
            }

            fx.name = "Gra:" + prefab.name;
            // With worldPositionStays false, the following local position, rotation and scale are
            // relative to the parent. Moving fx out of the holder also means that destroying the
            // holder does not take fx with it.
            fx.transform.SetParent(parent, false);
            fx.transform.localPosition = localPos;
            fx.transform.localRotation = Quaternion.identity;
            // This scale is absolute and floored at 0.01, unlike Show, which multiplies.
            fx.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            foreach (Light l in fx.GetComponentsInChildren<Light>(true))
            {
                MagiaGraphics.Track(l);
            }
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaGameFx.AttachVisual", e);
            // On failure the partial copy is destroyed and null is returned.
            if (fx != null) Object.Destroy(fx);
            fx = null;
        }
        finally
        {
            ZNetView.m_forceDisableInit = prevInit;
            // The holder is always destroyed; on success, fx has already been moved out of it.
            Object.Destroy(holder);
        }

        return fx;
    }

    internal static GameObject Find(string[] names)
    {
        if (names == null || ZNetScene.instance == null) return null;
        // Names are tried in order and the first that resolves wins, so later entries act as
        // fallbacks.
        for (int i = 0; i < names.Length; i++)
        {
            if (string.IsNullOrEmpty(names[i])) continue;
            GameObject prefab = null;
            try
            {
                prefab = ZNetScene.instance.GetPrefab(names[i]);
            }
            catch (Exception e) { MagiaLog.Site("MagiaGameFx.Find#1", e); }

            if (prefab != null) return prefab;
        }

        return null;
    }
}
