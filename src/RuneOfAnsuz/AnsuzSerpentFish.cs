/*
 * Helpers for the serpent's dealings with fish, plus a water ring effect. Near collects active
 * fish within a radius. Mark hangs a timed blue point light on a fish. Push drives a fish
 * horizontally away from a point, but only once this client owns its network object.
 * AnsuzSerpentRing is a self-destroying component that draws a 64-point circle on the water
 * surface, which expands and fades over its duration, and plays a sound prefab when spawned.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    // Wąż wyszukuje, znaczy światłem i płoszy ryby.
    internal static class AnsuzSerpentFish
    {
        internal static List<Fish> Near(Vector3 at, float r)
        {
            var found = new List<Fish>();
            // Fish.Instances holds IMonoUpdater entries, so entries that are not Fish and disabled
            // fish are skipped. The distance test is full 3D.
            foreach (IMonoUpdater u in Fish.Instances)
            {
                Fish f = u as Fish;
                if (f != null && f.isActiveAndEnabled && Vector3.Distance(f.transform.position, at) <= r)
                    found.Add(f);
            }
            return found;
        }

        internal static void Mark(Fish f, float secs)
        {
            if (f == null) return;
            var m = f.GetComponentInChildren<FishMark>();
            // Marking an already marked fish only extends its timer instead of adding a second
            // light.
            if (m != null) { m.Until = Time.time + secs; return; }
            var go = new GameObject("MR_ZnacznikRyby");
            go.transform.SetParent(f.transform, false);
            var mark = go.AddComponent<FishMark>();
            mark.Until = Time.time + secs;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.55f, 0.75f, 1f);
            light.range = 3f;
            light.intensity = 2.5f;
        }

        internal static void Push(Fish f, Vector3 from, float speed)
        {
            if (f == null) return;
            // Prędkość ryby ustawia tylko właściciel obiektu; bez własności najpierw o nią prosimy.
            try
            {
                var nv = f.GetComponent<ZNetView>();
                // Without ownership it sends the request and returns without pushing, so a later
                // call has to do the push. A missing or invalid ZNetView lets the push go ahead
                // locally.
                if (nv != null && nv.IsValid() && !nv.IsOwner()) { nv.InvokeRPC("RequestOwn"); return; }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentFish.PushOwn", ex); }
            var rb = f.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 d = f.transform.position - from;
            // Only the horizontal direction is used, and the fish's current vertical velocity is
            // kept.
            d.y = 0f;
            // A fish within about 0.22 m horizontally of the source would give a near-zero vector,
            // so world forward is used instead.
            if (d.sqrMagnitude < 0.05f) d = Vector3.forward;
            rb.WakeUp();
            rb.linearVelocity = d.normalized * speed + Vector3.up * rb.linearVelocity.y;
        }

        private class FishMark : MonoBehaviour
        {
            internal float Until;
            private void Update()
            {
                // Destroying its own object also removes the light added next to it in Mark.
                if (Time.time > Until) UnityEngine.Object.Destroy(gameObject);
            }
        }
    }

    // Pierścień fal rozchodzący się po tafli wokół miejsca czaru, z dźwiękiem.
    internal class AnsuzSerpentRing : MonoBehaviour
    {
        private LineRenderer _lr;
        private Material _mat;
        private float _t0, _r, _dur;
        private Vector3 _c;
        private Color _col;

        /// <summary>
        /// The sound is looked up by prefab name in ZNetScene. An unknown name or a missing scene
        /// means no sound, but the ring is still drawn.
        /// </summary>
        internal static void Spawn(Vector3 at, float radius, float secs, Color col, string sfx)
        {
            var go = new GameObject("MR_PierscienWeza");
            var r = go.AddComponent<AnsuzSerpentRing>();
            r._c = at;
            r._r = radius;
            r._dur = secs;
            r._col = col;
            r._t0 = Time.time;
            r._lr = go.AddComponent<LineRenderer>();
            r._mat = new Material(Shader.Find("Sprites/Default"));
            r._lr.sharedMaterial = r._mat;
            r._lr.useWorldSpace = true;
            r._lr.loop = true;
            r._lr.positionCount = 64;
            r._lr.widthMultiplier = 0.35f;
            r._lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            try
            {
                GameObject prefab = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(sfx) : null;
                if (prefab != null) UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentRing.Sfx", ex); }
        }

        private void OnDestroy()
        {
            // Materiał utworzony w Spawn należy do pierścienia, nie do LineRenderer.
            if (_mat != null) { UnityEngine.Object.Destroy(_mat); _mat = null; }
        }

        private void Update()
        {
            float k = (Time.time - _t0) / _dur;
            if (k >= 1f) { Destroy(gameObject); return; }
            // The square root makes the ring grow fast at first. With a radius of 10, a quarter of
            // the duration (k = 0.25) already reaches 0.5 + 9.5 × 0.5 = 5.25.
            float rad = Mathf.Lerp(0.5f, _r, Mathf.Sqrt(k));
            float y = _c.y;
            try
            {
                float liquid = Floating.GetLiquidLevel(_c, 1f, LiquidType.All);
                // The ring is lifted 0.08 m above any liquid found at the centre. Otherwise it
                // stays at the spawn height.
                if (liquid > -9000f) y = liquid + 0.08f;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentRing.Update", ex); }
            for (int i = 0; i < 64; i++)
            {
                float a = (i / 64f) * Mathf.PI * 2f;
                _lr.SetPosition(i, new Vector3(_c.x + Mathf.Cos(a) * rad, y, _c.z + Mathf.Sin(a) * rad));
            }
            Color c = _col;
            // Alpha falls linearly from the colour's own alpha to 0 as k reaches 1.
            c.a = _col.a * (1f - k);
            _lr.startColor = c;
            _lr.endColor = c;
        }
    }
}
