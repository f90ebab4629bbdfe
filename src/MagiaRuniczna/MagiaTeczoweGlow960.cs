using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Bezcieniowe światło pod liściem na gałęzi. Jasność zależy od odległości gracza
    /// (nocą mocniejsza), barwa powoli obiega tęczę.
    /// </summary>
    public class MagiaTeczoweGlow960 : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled glows; entries are added in OnEnable and removed in OnDisable, so it
        /// only ever holds active components.
        /// </summary>
        internal static readonly System.Collections.Generic.HashSet<MagiaTeczoweGlow960> All
            = new System.Collections.Generic.HashSet<MagiaTeczoweGlow960>();
        private Light _l;
        private float _acc;
        internal float Phase966;

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void Awake()
        {
            _l = GetComponent<Light>();
            if (_l != null)
            {
                _l.shadows = LightShadows.None;
                _l.range = 16f;
            }
        }

        private void LateUpdate()
        {
            _acc += Time.deltaTime;
            // The accumulator keeps the remainder, so the average refresh rate stays at 10 Hz even
            // when frames are uneven.
            if (_acc < 0.1f) return;  // ok. 10 razy na sekundę starczy, światło się nie rusza
            _acc -= 0.1f;
            ApplyLocal();
        }

        private void ApplyLocal()
        {
            if (_l == null) return;
            Player p = Player.m_localPlayer;
            // With no local player, as on a dedicated server, the light is switched off rather
            // than left at a stale intensity.
            if (p == null) { _l.enabled = false; return; }
            _l.enabled = true;

            float d = Vector3.Distance(p.transform.position, transform.position);
            // Pełna jasność do 6 m, słabnie aż do 42 m.
            float w = Mathf.InverseLerp(42f, 6f, d);
            // Smoothstep on w: for d = 24 m, w = 0.5 and stays 0.5; for w = 0.25 it becomes 0.156,
            // so the fade flattens near both ends.
            w = w * w * (3f - 2f * w);  // zwalnianie przy krawędzi zasięgu

            bool night = MagiaTeczoweFlicker960.Night();
            // The night range runs from 0.16 to 2.6 and the day range from 0.07 to 1.45, so at
            // full weight the light is about 1.8 times brighter at night.
            float lo = night ? 0.16f : 0.07f, hi = night ? 2.6f : 1.45f;
            _l.intensity = Mathf.Lerp(lo, hi, w);
            // Barwa powolnym tęczowym obiegiem, nocą bardziej nasycona.
            _l.color = Color.HSVToRGB(Mathf.Repeat(Phase966 + MagiaPaproc974.HueNow() / 120f, 1f),
                night ? 0.4f : 0.18f, 1f);
        }
    }
}
