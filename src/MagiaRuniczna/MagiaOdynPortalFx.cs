/*
 * Builds recolored, rescaled copies of the wooden portal's particle effect for use as a visual
 * vortex. The template is looked up once, lazily, from the portal_wood prefab's TeleportWorld
 * target-found object. Measure then simulates one throwaway copy far below the origin to learn the
 * effect's size and centre. Make turns a requested diameter into a scale and offset so each copy
 * sits centred on its parent. Clone strips scripts, colliders and audio so the copy is visual
 * only; without a template, Make returns null and Extent keeps 2.5.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaOdynPortalFx
    {
        /// <summary>
        /// Template object. While null, Make and Clone return null.
        /// </summary>
        private static GameObject s_tpl;
        /// <summary>
        /// The template's rotation relative to the portal root. It is applied as each clone's local
        /// rotation so the effect keeps its orientation from the prefab.
        /// </summary>
        private static Quaternion s_rel = Quaternion.identity;
        /// <summary>
        /// Set before the lookup runs, so a failed or empty lookup is not retried on later calls.
        /// </summary>
        private static bool s_looked;
        private static float s_extent = 2.5f;
        /// <summary>
        /// Centre of the measured particle cloud in the clone's local X and Y, with Z dropped. Make
        /// shifts each copy by its negative.
        /// </summary>
        private static Vector3 s_center;

        internal static float Extent { get { Look(); return s_extent; } }
        internal static bool Ready { get { Look(); return s_tpl != null; } }

        private static void Look()
        {
            if (s_looked) return;
            s_looked = true;
            try
            {
                // Without a ZNetScene the lookup fails, and it stays failed because s_looked is
                // already set.
                GameObject wooden = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab("portal_wood") : null;
                TeleportWorld tw = wooden != null ? wooden.GetComponent<TeleportWorld>() : null;
                if (tw == null || tw.m_target_found == null)
                {
                    MagiaLog.Once("odyn.portalfx", "[Sieć Odyna] brak cząstek portalu – wir jako samo światło", LogLevel.Warning);
                    return;
                }
                s_tpl = tw.m_target_found.gameObject;
                // Inverse of the root rotation times the template rotation gives the template's
                // rotation in the root's frame.
                s_rel = Quaternion.Inverse(wooden.transform.rotation) * s_tpl.transform.rotation;
                Measure();
                MagiaLog.Once("odyn.portalfx.size", "[Sieć Odyna] cząstki portalu: rozpiętość " +
                    s_extent.ToString("0.00") + " m, środek " + s_center.ToString("F2"), LogLevel.Info);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynPortalFx.Look", e); s_tpl = null; }
        }

        private static void Measure()
        {
            // The scratch object holds the measuring copy as a child, so destroying it in the
            // finally also removes that copy.
            GameObject scratch = new GameObject("MR_PortalMiara");
            scratch.transform.position = new Vector3(0f, -5000f, 0f);
            try
            {
                GameObject clone = Clone(scratch.transform, 1f, Vector3.zero, null, false);
                if (clone == null) return;
                bool any = false;
                Bounds b = new Bounds();
                ParticleSystem.Particle[] buf = new ParticleSystem.Particle[512];
                foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Simulating 1.5 s with restart gives the system particles to read at once.
                    // GetParticles fills at most 512 per system into the shared buffer.
                    ps.Simulate(1.5f, false, true);
                    int n = ps.GetParticles(buf);
                    bool local = ps.main.simulationSpace == ParticleSystemSimulationSpace.Local;
                    for (int i = 0; i < n; i++)
                    {
                        // Local-space positions go through the system's transform, while
                        // world-space ones are used as is. Both are then taken relative to
                        // scratch, so the bounds are in the clone's frame.
                        Vector3 p = (local
                            ? ps.transform.TransformPoint(buf[i].position)
                            : buf[i].position) - scratch.transform.position;
                        // The first particle seeds the bounds with zero size, so the origin of a
                        // default Bounds is never swept in.
                        if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                        else b.Encapsulate(p);
                    }
                }
                // With no particles, s_extent and s_center keep their earlier values (2.5 and
                // zero).
                if (any)
                {
                    s_extent = MagiaOdynRules.PortalExtent(b.size.x, b.size.y);
                    s_center = new Vector3(b.center.x, b.center.y, 0f);
                }
            }
            finally { UnityEngine.Object.Destroy(scratch); }
        }

        private static GameObject Clone(Transform parent, float scale, Vector3 offset, Color? tint, bool world)
        {
            if (s_tpl == null) return null;
            // The copy is instantiated under an inactive holder, so it starts inactive in the
            // hierarchy and its scripts do not wake before they are destroyed below.
            GameObject holder = new GameObject("MR_PortalHolder");
            holder.SetActive(false);
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(s_tpl, holder.transform);
                foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(mb);
                foreach (Collider col in clone.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                // Every child is switched on, including ones the template had switched off.
                foreach (Transform tr in clone.GetComponentsInChildren<Transform>(true))
                    tr.gameObject.SetActive(true);
                foreach (AudioSource a in clone.GetComponentsInChildren<AudioSource>(true))
                    UnityEngine.Object.DestroyImmediate(a);

                foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    // Hierarchy scaling lets the clone's localScale resize the particles. World
                    // simulation leaves emitted particles in place when the parent moves.
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    if (world) m.simulationSpace = ParticleSystemSimulationSpace.World;
                    // The tint replaces the start colour but keeps its alpha. An enabled
                    // colour-over-lifetime gradient becomes white with the original alpha keys, so
                    // fades survive but no colour overrides the tint.
                    if (tint != null)
                    {
                        Color c = tint.Value;
                        c.a = m.startColor.color.a;
                        m.startColor = new ParticleSystem.MinMaxGradient(c);
                        ParticleSystem.ColorOverLifetimeModule cm = ps.colorOverLifetime;
                        if (cm.enabled)
                            cm.color = new ParticleSystem.MinMaxGradient(KeepAlpha(cm.color.gradient));
                    }
                }
                if (tint != null)
                    foreach (Light l in clone.GetComponentsInChildren<Light>(true))
                    { l.color = tint.Value; l.range *= Mathf.Max(0.2f, scale); }

                // The clone is moved off the holder before the finally destroys it, so the clone
                // survives.
                clone.transform.SetParent(parent, false);
                clone.transform.localRotation = s_rel;
                clone.transform.localScale = Vector3.one * scale;
                clone.transform.localPosition = offset;
                clone.SetActive(true);
                // Playing with children starts every system again after the clone is activated.
                foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
                return clone;
            }
            finally { UnityEngine.Object.Destroy(holder); }
        }

        private static Gradient KeepAlpha(Gradient g)
        {
            Gradient x = new Gradient();
            // A gradient without alpha keys falls back to fading from 1 to 0 over the lifetime.
            GradientAlphaKey[] a = g != null && g.alphaKeys != null && g.alphaKeys.Length > 0
                ? g.alphaKeys
                : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
            x.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, a);
            return x;
        }

        internal static GameObject Make(Transform parent, float diameter, Color tint, bool world)
        {
            Look();
            if (s_tpl == null) return null;
            // The offset puts the measured centre on the parent's origin: a centre of (0, 1.2, 0)
            // at scale 2 gives an offset of (0, -2.4, 0).
            float scale = MagiaOdynRules.PortalScale(diameter, s_extent);
            return Clone(parent, scale, -s_center * scale, tint, world);
        }
    }
}
