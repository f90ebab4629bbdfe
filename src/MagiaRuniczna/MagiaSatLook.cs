/*
 * Restyles a bolt object according to its look share: it enlarges and brightens the core, adds a
 * second glowing shell, attaches a spark emitter and strengthens the light. Apply returns the
 * second shell's transform so the caller can turn it each frame through SlowShell. Errors are
 * logged, and Apply then returns whatever shell it had found so far, possibly null.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSatLook
    {
        internal static Transform Apply(GameObject go, Light light, float over)
        {
            Transform shell2 = null;
            try
            {
                float share = MagiaSatFxRules.LookShare(over);
                // With no object or no excess, nothing changes and null comes back, so the caller
                // gets no shell to spin.
                if (go == null || share <= 0f) return null;
                int n = go.transform.childCount;
                if (n >= 2)
                {
                    // The second-to-last child is treated as the core; its base scale of 0.18
                    // grows to at most 0.288 at full share.
                    Transform core = go.transform.GetChild(n - 2);
                    core.localScale = Vector3.one * (0.18f *
                        MagiaSatFxRules.LookCoreScale(share));
                    MeshRenderer cr = core.GetComponent<MeshRenderer>();
                    // The colour is written to the shared material, so every renderer using that
                    // material takes the tint. It shifts from pale yellow at share 0 to near white
                    // at share 1.
                    if (cr != null && cr.sharedMaterial != null)
                        cr.sharedMaterial.color = Color.Lerp(
                            new Color(1f, 0.96f, 0.7f, 1f),
                            new Color(1f, 1f, 0.92f, 1f), share);
                }
                MagiaBeam.BoltBody(go.transform,
                    new Color(1f, 0.5f, 0.12f, 0.3f),
                    0.42f * MagiaSatFxRules.LookShellScale(share));
                // This is read before Sparks runs, because Sparks adds another child that would
                // otherwise become the last one.
                shell2 = go.transform.GetChild(go.transform.childCount - 1);
                int sparks = MagiaSatFxRules.LookSparks(over);
                if (sparks > 0) Sparks(go.transform, sparks);
                if (light != null)
                {
                    light.range = MagiaSatFxRules.LookLightRange(share);
                    light.intensity = MagiaSatFxRules.LookLightIntensity(share);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaSatLook.Apply", e);
            }
            return shell2;
        }

        private static void Sparks(Transform parent, int count)
        {
            GameObject w = new GameObject("iskry");
            w.transform.SetParent(parent, false);
            ParticleSystem ps = MagiaGraphics.Track(w.AddComponent<ParticleSystem>());
            // The system is stopped and cleared before its modules are configured, then started at
            // the end once every setting is in place.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.startLifetime = 0.5f;
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            m.startColor = new Color(1f, 0.72f, 0.3f, 0.9f);
            m.maxParticles = count;
            // World simulation space leaves emitted sparks behind as the bolt moves.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = ps.emission;
            // Emitting count × 2 per second with a 0.5 s lifetime keeps about count particles
            // alive, which matches maxParticles; for example, 120 sparks emit 240 per second.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(count * 2f);
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.25f;
            ParticleSystemRenderer pr = w.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (RuneOfKenaz.KenazShot.LineMat() != null)
                    pr.sharedMaterial = RuneOfKenaz.KenazShot.LineMat();
            }
            ps.Play();
        }

        internal static void SlowShell(Transform shell2)
        {
            if (shell2 == null) return;
            float f = 0.6f;
            // Scaling by deltaTime turns the shell at a steady −168°/s about y and −48°/s about z,
            // whatever the frame rate, so this must be called every frame.
            shell2.Rotate(0f, -280f * Time.deltaTime * f, -80f * Time.deltaTime * f, Space.Self);
        }
    }
}
