/*
 * Shows three small flickering stars circling above a character for a set time. Show attaches or
 * reuses one component per character, and Arm restarts its timer, building the star geometry only
 * on first use, so a repeated Show just extends the display. Update animates the shared material
 * colour and the star positions each frame; once time runs out or the anchor is gone, it destroys
 * the anchor and the component. OnDestroy then frees the material created in Build.
 */
using System;
using UnityEngine;

namespace RuneOfLight
{
    /// <summary>
    /// Trzy migocące gwiazdki nad zaklętą postacią.
    /// </summary>
    internal class SowiloStars : MonoBehaviour
    {
        /// <summary>
        /// Time.time at which the stars vanish; set by Arm and checked each Update.
        /// </summary>
        private float _until;
        private Transform _anchor;
        /// <summary>
        /// The three star transforms; null until Build runs, which Arm tests so geometry is built
        /// only once.
        /// </summary>
        private Transform[] _bits;
        /// <summary>
        /// One material shared by every bar of all three stars, so a single colour change in Update
        /// tints them all; stays null when neither shader is found.
        /// </summary>
        private Material _mat;
        /// <summary>
        /// Per-instance phase offset so stars on different characters do not pulse and orbit in
        /// step.
        /// </summary>
        private float _seed;

        internal static void Show(Character ch, float seconds)
        {
            // The cast makes Unity's overloaded equality apply, which also treats destroyed
            // objects as null.
            if ((UnityEngine.Object)ch == (UnityEngine.Object)null)
                return;
            var s = ch.GetComponent<SowiloStars>();
            if ((UnityEngine.Object)s == (UnityEngine.Object)null)
                s = ch.gameObject.AddComponent<SowiloStars>();
            s.Arm(seconds);
        }

        private void Arm(float seconds)
        {
            // Duration is floored at 0.6 s; for example, Show(ch, 0.2f) still keeps the stars for
            // 0.6 s, leaving room for the 0.35 s fade.
            _until = Time.time + Mathf.Max(0.6f, seconds);
            // Seed is the instance id times 0.17, giving a stable phase per object.
            _seed = transform.GetInstanceID() * 0.17f;
            if (_bits == null)
                Build();
        }

        private void Build()
        {
            // Default height in local units, used when there is no Character or its centre lookup
            // throws.
            float head = 1.35f;
            var ch = GetComponent<Character>();
            if ((UnityEngine.Object)ch != (UnityEngine.Object)null)
            {
                // Places the stars 0.55 above the character's centre point, converted into this
                // transform's local space.
                try { head = transform.InverseTransformPoint(ch.GetCenterPoint()).y + 0.55f; }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("SowiloStars.Build#1", ex); }
            }

            var anchorGo = new GameObject("Gwiazdki");
            // Passing false keeps the position local to the character, so the anchor follows it.
            anchorGo.transform.SetParent(transform, false);
            anchorGo.transform.localPosition = new Vector3(0f, head, 0f);
            _anchor = anchorGo.transform;

            // Tries the sprite shader first, then an unlit one; without either, the bars keep the
            // primitive's default material.
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if ((UnityEngine.Object)sh != (UnityEngine.Object)null)
                _mat = new Material(sh);

            _bits = new Transform[3];
            for (int i = 0; i < _bits.Length; i++)
                _bits[i] = Star(i);
        }

        /// <summary>Jedna gwiazdka: dwa przecinające się paski, raz pionowy, raz poziomy.</summary>
        private Transform Star(int i)
        {
            var star = new GameObject("Gwiazdka");
            star.transform.SetParent(_anchor, false);
            Bar(star.transform, new Vector3(0.16f, 0.035f, 0.035f));
            Bar(star.transform, new Vector3(0.035f, 0.16f, 0.035f));
            // Each star turns 40 degrees further around Y and tilts 35 degrees on Z, so the three
            // crosses face different ways.
            star.transform.localRotation = Quaternion.Euler(0f, i * 40f, 35f);
            return star.transform;
        }

        private void Bar(Transform parent, Vector3 scale)
        {
            var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the decorative cubes do not block or hit anything; it is
            // disabled first because Destroy only takes effect at the end of the frame.
            var col = bar.GetComponent<Collider>();
            if ((UnityEngine.Object)col != (UnityEngine.Object)null)
                { col.enabled = false; Destroy(col); }
            bar.transform.SetParent(parent, false);
            bar.transform.localScale = scale;
            var mr = bar.GetComponent<MeshRenderer>();
            // Shadows are turned off for the tiny bars.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if ((UnityEngine.Object)_mat != (UnityEngine.Object)null)
                mr.sharedMaterial = _mat;
        }

        private void Update()
        {
            float left = _until - Time.time;
            // Stops when time is up or the anchor was destroyed elsewhere.
            if (left <= 0f || (UnityEngine.Object)_anchor == (UnityEngine.Object)null)
            {
                if ((UnityEngine.Object)_anchor != (UnityEngine.Object)null)
                    Destroy(_anchor.gameObject);
                // Destroying only this component leaves the character intact; a later Show adds a
                // fresh component and rebuilds the stars.
                Destroy(this);
                return;
            }

            // Alpha fades over the last 0.35 s; with 0.1 s left, fade is 0.1 / 0.35, about 0.29.
            float fade = Mathf.Clamp01(left / 0.35f);
            // Pulse swings between 0.1 and 1.0 (0.55 ± 0.45) at about 1.1 cycles per second.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 7f + _seed);
            if ((UnityEngine.Object)_mat != (UnityEngine.Object)null)
                _mat.color = new Color(1f, 0.86f, 0.28f, 0.72f * fade * pulse);

            // The whole group spins 40 degrees per second around world up.
            _anchor.Rotate(0f, 40f * Time.deltaTime, 0f, Space.World);
            for (int i = 0; i < _bits.Length; i++)
            {
                if ((UnityEngine.Object)_bits[i] == (UnityEngine.Object)null)
                    continue;
                // Each star orbits at 2.2 rad/s, 2.1 rad apart from its neighbour, on a radius
                // swinging between 0.22 and 0.34 while bobbing 0.08 up and down.
                float a = Time.time * 2.2f + _seed + i * 2.1f;
                float r = 0.28f + 0.06f * Mathf.Sin(Time.time * 3f + i);
                _bits[i].localPosition = new Vector3(Mathf.Cos(a) * r,
                    Mathf.Sin(Time.time * 2.4f + i) * 0.08f, Mathf.Sin(a) * r);
            }
        }

        private void OnDestroy()
        {
            // The material was created with new Material in Build, so it is destroyed here; the
            // bars only reference it through sharedMaterial.
            if ((UnityEngine.Object)_mat != (UnityEngine.Object)null)
                Destroy(_mat);
        }
    }
}
