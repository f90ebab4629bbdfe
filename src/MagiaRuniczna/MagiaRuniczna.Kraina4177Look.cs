/*
 * Two Unity components dress the Kraina 4177 decorations. On Awake, when graphics are enabled, the
 * look component puts the material chosen for the object's name on every renderer in its
 * hierarchy, inactive ones included. If there is no material, it hides those renderers and
 * disables their colliders instead. The glow component exists once, created by Ensure and kept
 * across scenes. About once per second it eases a shared emission strength toward a night or day
 * target and writes it into the shared glow material list. Exceptions are caught and passed to
 * MagiaLog.Site rather than thrown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    public class MagiaKraina4177Look : MonoBehaviour
    {
        /// <summary>Przypina materiał światą nazwą kopii. Bez materiału ozdoba ginie cała, z zderzaczami.</summary>
        private void Awake()
        {
            try
            {
                if (!MagiaKraina4177.Gfx)
                    return;
                Material m = MagiaKraina4177.MatFor(gameObject.name);
                // The static list is reused by every instance, so it must be cleared first or it
                // would still hold the previous object's renderers.
                List<Renderer> rs = s_rs;
                rs.Clear();
                GetComponentsInChildren(true, rs);
                foreach (Renderer r in rs)
                {
                    if (r == null)
                        continue;
                    if (m == null)
                        r.enabled = false;
                    else
                        r.sharedMaterial = m;
                }

                if (m == null)
                {
                    // Colliders are disabled only in the no-material case, so a hidden decoration
                    // does not stay solid.
                    foreach (Collider c in GetComponentsInChildren<Collider>(true))
                        if (c != null)
                            c.enabled = false;
                    MagiaLog.Once("kraina4177.niewidoczne",
                        "[Kraina 4177] ozdoba bez materiału – schowana razem ze zderzaczami (" + gameObject.name + ")",
                        BepInEx.Logging.LogLevel.Error);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("Kraina4177.Look", e);
            }
        }

        private static readonly List<Renderer> s_rs = new List<Renderer>(4);
    }

    public class MagiaKraina4177Glow : MonoBehaviour
    {
        private static MagiaKraina4177Glow s_inst;
        private static float s_cur = -1f;
        private static float s_from, s_target, s_t0;
        private float _next;

        internal static float Current()
        {
            // A negative value marks the strength as unset. The first read jumps straight to 0.45
            // at night or 0.15 by day, with no easing.
            if (s_cur < 0f)
            {
                s_cur = MagiaTeczoweFlicker960.Night() ? 0.45f : 0.15f;
                s_from = s_target = s_cur;
                s_t0 = Time.time;
            }

            return s_cur;
        }

        internal static void Ensure()
        {
            if (s_inst != null)
                return;
            try
            {
                GameObject g = new GameObject("MR4177_Poswiata");
                DontDestroyOnLoad(g);
                s_inst = g.AddComponent<MagiaKraina4177Glow>();
            }
            catch (Exception e)
            {
                MagiaLog.Site("Kraina4177.GlowEnsure", e);
            }
        }

        private void Update()
        {
            float now = Time.time;
            // This throttles the work to at most one pass per second of game time.
            if (now < _next)
                return;
            _next = now + 1f;
            try
            {
                Current();
                float target = MagiaTeczoweFlicker960.Night() ? 0.45f : 0.15f;
                // A changed target restarts the ease from the current value. For example, at
                // nightfall with strength 0.15, the ease runs from 0.15 toward 0.45, starting now.
                if (target != s_target)
                {
                    s_from = s_cur;
                    s_target = target;
                    s_t0 = now;
                }

                float v = MagiaKraina4177Rules.Clamp(MagiaKraina4177Rules.Ease(s_from, s_target, now - s_t0));
                // Once the value has settled, it stops rewriting the materials every second.
                if (Mathf.Abs(v - s_cur) < 0.0001f)
                    return;
                s_cur = v;
                List<Material> list = MagiaKraina4177.GlowMats;
                // Multiplying by v scales alpha too, so 0.45 gives (0.45, 0.45, 0.45, 0.45).
                Color c = Color.white * v;
                // The list is walked backwards so RemoveAt does not skip the entry after a
                // destroyed material.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i] == null)
                        list.RemoveAt(i);
                    else
                        list[i].SetColor("_EmissionColor", c);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("Kraina4177.Glow", e);
            }
        }
    }
}
