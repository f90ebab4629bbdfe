/*
 * Makes a shield's rune inlay glow. On Start it gives the renderer its own copy of the first
 * material whose name contains "Runa" or "Inlay" and adds a dim point light. Each LateUpdate then
 * switches both between an ember state and a pulsing bright state, following
 * MagiaEngineer946.ShieldLit.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna {
    /// <summary>O53 — zarzewie w rowku tarczy (światło punktowe) + żar emisji materiału runy (patrz <see cref="MagiaEngineer946.ShieldLit"/>).</summary>
    internal sealed class Eng946RuneGlow : MonoBehaviour {
        private Light _lt;
        private Material _rune;
        private float _base;
        private void Start() {
            var mr = GetComponent<MeshRenderer>();
            if (mr != null && mr.sharedMaterials != null) {
                for (int i = 0; i < mr.sharedMaterials.Length; i++) {
                    var m = mr.sharedMaterials[i];
                    // The material is cloned so colour changes affect only this renderer. The
                    // renderer's materials array is a copy, so it is written back whole.
                    if (m != null && m.name != null && (m.name.IndexOf("Runa", StringComparison.Ordinal) >= 0 || m.name.IndexOf("Inlay", StringComparison.Ordinal) >= 0)) {
                        _rune = new Material(m);
                        var ms = mr.materials;
                        ms[i] = _rune;
                        mr.materials = ms;
                        break;
                    }
                }
            }
            _lt = gameObject.AddComponent<Light>();
            _lt.type = LightType.Point;
            _lt.color = new Color(1.0f, 0.55f, 0.22f);
            _lt.range = 2.4f;
            _lt.intensity = 0.15f;
            _lt.shadows = LightShadows.None;
            _base = 0.15f;
        }
        private void LateUpdate() {
            bool lit = false;
            // If reading the flag throws, the glow stays in its ember state.
            try { lit = MagiaEngineer946.ShieldLit; } catch (Exception ex) { MagiaLog.Site("Eng946RuneGlow", ex); }
            // k is only 0 or 1, so each Lerp picks one end: light 0.15, or 1.15 × pulse when lit.
            float k = lit ? 1f : 0f;
            // The pulse swings between 0.7 and 1.0 about once a second (6.5 rad/s).
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 6.5f);
            if (_lt != null) _lt.intensity = Mathf.Lerp(_base, 1.15f * pulse, k);
            Color em = Color.Lerp(new Color(0.25f, 0.10f, 0.03f), new Color(1.2f, 0.50f, 0.12f) * pulse, k);
            if (_rune != null) {
                if (_rune.HasProperty("_Emission")) _rune.SetColor("_Emission", em);
                if (_rune.HasProperty("_EmissionColor")) _rune.SetColor("_EmissionColor", em);
                // Each colour property is set only if the shader has it; _Color keeps its alpha
                // unless that alpha is near 0, in which case 1 is used.
                if (_rune.HasProperty("_Color")) { var c0 = _rune.GetColor("_Color"); _rune.SetColor("_Color", new Color(em.r, em.g, em.b, c0.a > 0.01f ? c0.a : 1f)); }
            }
        }
    }
}
