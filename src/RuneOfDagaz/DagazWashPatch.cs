/*
 * Runs the lingering cleanse circle left by a Dagaz bolt. Arm must be called once after the
 * component is added; it sets the lifetime, ring and light. Update then fades the ring's alpha
 * with the time left and, every 0.5 s, cleanses players and tamed characters within 2.5 m. Each is
 * recorded in _once, so it is cleansed only once per circle.
 */
using System.Collections.Generic;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDagaz
{
    /// <summary>Krąg w miejscu lądowania pocisku Dagaz: przez czas zależny od
    /// energii rzutu rysuje gasnący pierścień i co 0,5 s czyści graczy i
    /// oswojonych sojuszników w zasięgu, każdego raz.</summary>
    internal class DagazWashPatch : MonoBehaviour
    {
        private float _until;
        private float _born;
        private float _next;
        private LineRenderer _ring;
        private readonly HashSet<Character> _once = new HashSet<Character>();

        internal void Arm(float seconds)
        {
            _born = Time.time;
            _until = Time.time + seconds;
            _ring = MagiaBeam.Ring(transform, new Color(1f, 0.9f, 0.6f, 0.7f));
            Light l = MagiaGraphics.Track(gameObject.AddComponent<Light>());
            l.type = LightType.Point;
            l.color = new Color(1f, 0.88f, 0.55f);
            l.intensity = 1.2f;
            l.range = 5.5f;
            l.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (Time.time >= _until)
            {
                Destroy(gameObject);
                return;
            }
            // Fraction of lifetime left: a 6 s circle at 3 s gives 0.5, so alpha 0.25; the 0.2
            // floor guards very short lifetimes.
            float t = Mathf.Clamp01((_until - Time.time) / Mathf.Max(0.2f, _until - _born));
            MagiaBeam.LayRing(_ring, transform.position, 2.5f,
                new Color(1f, 0.9f, 0.6f, 0.5f * t));
            // _next starts at 0, so the first frame already scans.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            var list = MagiaBeam.Collect(transform.position, transform.position + Vector3.up * 0.2f, 2.5f);
            for (int i = 0; i < list.Count; i++)
            {
                Character ch = list[i];
                if (ch == null || _once.Contains(ch)) continue;
                if (!ch.IsPlayer() && !ch.IsTamed()) continue;
                _once.Add(ch);
                DagazWash.Clear(ch);
            }
        }
    }
}
