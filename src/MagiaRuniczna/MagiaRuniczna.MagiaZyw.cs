/*
 * Drives short procedural animations on Unity objects with no physics or animator. Each component
 * stores its parameters and a start time in Set, then Update derives the transform from elapsed
 * time. MagiaZyw970Anim shapes scale and rotation by a mode number, MagiaZyw970Fall drops and
 * tumbles an object onto a given ground height, and MagiaZyw970Arc hops an object from one point
 * to another.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MagiaZyw970Anim : MonoBehaviour
    {
        private int _mode;
        private float _a;
        private float _b;
        private float _t0;
        private Vector3 _s0;

        /// <summary>
        /// Here a and b are times in seconds after this call.
        /// </summary>
        internal void Set(int mode, float a, float b)
        {
            _mode = mode;
            _a = a;
            _b = b;
            _t0 = Time.time;
            _s0 = transform.localScale;
            // Applying Tick at once keeps the object from showing its old transform for one frame.
            Tick();
        }

        private void Update() => Tick();

        private void Tick()
        {
            float t = Time.time - _t0;
            switch (_mode)
            {
                case 0: // root: obrot + pop + fade-out
                    transform.localRotation = Quaternion.Euler(0f, t * 120f, 0f);
                    // This pops in over 0.3 s, holds until a, then shrinks over 0.4 s. For
                    // example, with a=1 and t=1.2 the scale is 1-0.2/0.4=0.5.
                    transform.localScale = Vector3.one * (t < _a ? Mathf.Clamp01(t / 0.3f) : Mathf.Clamp01(1f - (t - _a) / 0.4f));
                    break;
                case 1: // kolumna
                    float grow = t < _a ? 0f : Mathf.Clamp01((t - _a) / 0.25f);
                    float fade = t > _b - 0.5f ? Mathf.Clamp01((_b - t) / 0.5f) : 1f;
                    // Height shrinks to 45% during the last 0.5 s before b. For example, with a=0,
                    // b=3 and t=2.75, fade is 0.5 and h is 6*0.725=4.35.
                    float h = 6f * grow * Mathf.Lerp(0.45000002f, 1f, fade);
                    transform.localScale = new Vector3(2.6f * grow, h * 0.5f, 2.6f * grow);
                    // Lifting the object by half its Y scale keeps its base in place as it grows.
                    transform.localPosition = Vector3.up * (h * 0.5f);
                    break;
                case 2: // stozek
                    // The span has a floor of 0.05 s so that b<=a never divides by zero. Once past
                    // a, the scale grows linearly from 1 to 7.
                    float inb = Mathf.Clamp01((t - _a) / Mathf.Max(0.05f, _b - _a));
                    transform.localScale = Vector3.one * (t < _a ? 0f : 1f + inb * 6f);
                    break;
                case 3: // obwod
                    transform.localScale = new Vector3(2.2f + 0.15f * Mathf.Sin(t * 9f), 2.7f * (1f + 0.08f * Mathf.Sin(t * 13f)), 2.2f + 0.15f * Mathf.Cos(t * 8f));
                    transform.localRotation = Quaternion.Euler(0f, t * 60f, 0f);
                    break;
                case 4: // pierscien (szybki wybuch + zanik)
                    // The object flares up within 0.12 s after a and flattens over the last 0.25 s
                    // before b.
                    float g = t < _a ? 0f : Mathf.Clamp01((t - _a) / 0.12f);
                    float f2 = t > _b - 0.25f ? Mathf.Clamp01((_b - t) / 0.25f) : 1f;
                    transform.localScale = new Vector3(1f, 1.4f * g * f2, 1f);
                    break;
            }
        }
    }

    internal sealed class MagiaZyw970Fall : MonoBehaviour
    {
        private float _ground;
        private float _v;
        private float _t0;
        private Vector3 _spin;

        internal void Set(float ground)
        {
            _ground = ground;
            _t0 = Time.time;
            _spin = UnityEngine.Random.insideUnitSphere * 200f;
            // This starts the object moving upward at a random speed, so it hops before gravity
            // pulls it down.
            _v = UnityEngine.Random.Range(0.5f, 1.5f);
        }

        private void Update()
        {
            Vector3 p = transform.position;
            float t = Time.time - _t0;
            if (p.y > _ground + 0.05f)
            {
                _v -= 9.8f * Time.deltaTime;
                // The clamp lands the object exactly 0.05 above ground, which ends the falling
                // branch.
                p.y = Mathf.Max(_ground + 0.05f, p.y + _v * Time.deltaTime);
                transform.Rotate(_spin * Time.deltaTime);
            }
            else if (t > 1.5f)
            {
                p.y -= Time.deltaTime * 0.25f; // po upadku – zapadaja sie stopniowo
            }
            transform.position = p;
        }
    }

    internal sealed class MagiaZyw970Arc : MonoBehaviour
    {
        private Vector3 _a;
        private Vector3 _b;
        private float _dur;
        private float _t0;

        internal void Set(Vector3 a, Vector3 b, float dur)
        {
            _a = a;
            _b = b;
            // A floor of 0.05 s avoids dividing by zero.
            _dur = Mathf.Max(0.05f, dur);
            _t0 = Time.time;
            transform.position = a;
        }

        private void Update()
        {
            float f = Mathf.Clamp01((Time.time - _t0) / _dur);
            // The sine hop is zero at both ends and peaks at 0.6 at the midpoint. After _dur the
            // object stays at b.
            transform.position = Vector3.Lerp(_a, _b, f) + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 0.6f);
        }
    }
}
