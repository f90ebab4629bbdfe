/*
 * Shows three blinking yellow crosses orbiting above a character for a short time. Show reuses or
 * adds the component, and Arm sets the deadline and builds the anchor, material and stars only
 * once. Update animates them until the deadline, then destroys the anchor and the component, and
 * OnDestroy frees the material.
 */
using System;
using UnityEngine;

namespace RuneOfLight
{
    /// <summary>
    /// Krótkie trafienie Redukcją nad głową celu: 3 małe żółte gwiazdki. Gdy
    /// komponent wygaśnie, niszczy dziecięcy anchor wraz z obiektami gwiazdek.
    /// </summary>
    internal class SowiloStars : MonoBehaviour
    {
        float _until;
        Transform _anchor;
        Transform[] _bits;
        Material _mat;
        float _seed;

        internal static void Show(Character ch, float seconds)
        {
            if (ch == null) return;
            // Reusing the component makes a repeat hit reset the deadline instead of stacking a
            // second halo.
            SowiloStars s = ch.GetComponent<SowiloStars>();
            if (s == null) s = ch.gameObject.AddComponent<SowiloStars>();
            s.Arm(seconds);
        }

        void Arm(float seconds)
        {
            // Lasts at least 0.6 s; a later, shorter Arm can also cut the display short.
            _until = Time.time + Mathf.Max(0.6f, seconds);
            // A per-instance phase, so halos on different characters blink and orbit out of step.
            _seed = transform.GetInstanceID() * 0.17f;
            if (_bits == null) Build();
        }

        void Build()
        {
            // 1.35 above the root, or for a character, its center point in local space plus 0.55.
            float h = 1.35f;
            Character own = GetComponent<Character>();
            if (own != null)
            {
                try { h = transform.InverseTransformPoint(own.GetCenterPoint()).y + 0.55f; }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("SowiloStars.Build#1", e); }
            }
            GameObject anchor = new GameObject("Gwiazdki");
            anchor.transform.SetParent(transform, false);
            anchor.transform.localPosition = new Vector3(0f, h, 0f);
            _anchor = anchor.transform;
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            // Each component gets its own material because Update rewrites its color every frame.
            if (sh != null) _mat = new Material(sh);
            _bits = new Transform[3];
            for (int i = 0; i < _bits.Length; i++) _bits[i] = Star(i);
        }

        Transform Star(int i)
        {
            GameObject g = new GameObject("Gwiazdka");
            g.transform.SetParent(_anchor, false);
            Bar(g.transform, new Vector3(0.16f, 0.035f, 0.035f));
            Bar(g.transform, new Vector3(0.035f, 0.16f, 0.035f));
            // Two crossed thin bars make one star; each star is turned 40° more about Y and tilted
            // 35°.
            g.transform.localRotation = Quaternion.Euler(0f, i * 40f, 35f);
            return g.transform;
        }

        void Bar(Transform parent, Vector3 scale)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var col = g.GetComponent<Collider>();
            // No collider, so the decoration never blocks physics or raycasts.
            if (col != null) { col.enabled = false; Destroy(col); }
            g.transform.SetParent(parent, false);
            g.transform.localScale = scale;
            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (_mat != null) mr.sharedMaterial = _mat;
        }

        void Update()
        {
            float left = _until - Time.time;
            // Also ends if the anchor was destroyed elsewhere.
            if (left <= 0f || _anchor == null)
            {
                if (_anchor != null) Destroy(_anchor.gameObject);
                Destroy(this);
                return;
            }
            // Fades out over the last 0.35 s: with 0.175 s left the factor is 0.5.
            float fade = Mathf.Clamp01(left / 0.35f);
            // Swings between 0.1 and 1.0, so alpha peaks at 0.72.
            float blink = 0.55f + 0.45f * Mathf.Sin(Time.time * 7f + _seed);
            if (_mat != null)
            {
                Color yellow = new Color(1f, 0.86f, 0.28f, 0.72f * fade * blink);
                _mat.color = yellow;
            }
            _anchor.Rotate(0f, 40f * Time.deltaTime, 0f, Space.Self);
            for (int i = 0; i < _bits.Length; i++)
            {
                if (_bits[i] == null) continue;
                // Orbit radius is 0.28 ± 0.06, with phases 2.1 rad apart and a vertical bob of
                // ±0.08.
                float a = Time.time * 2.2f + _seed + i * 2.1f;
                float r = 0.28f + 0.06f * Mathf.Sin(Time.time * 3f + i);
                _bits[i].localPosition = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(Time.time * 2.4f + i) * 0.08f,
                    Mathf.Sin(a) * r);
            }
        }

        void OnDestroy()
        {
            // Runtime materials are not freed along with their renderers.
            if (_mat != null) Destroy(_mat);
        }
    }
}
