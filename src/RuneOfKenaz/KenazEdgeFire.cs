/*
 * Draws a ring of small fires around a ground point by borrowing fire-pit prefabs and disabling
 * their mesh renderers, so only their other components remain active. The owner must call Tick
 * every frame. Tick hides or shows a root object under the owner, rebuilds the ring through Build
 * when the radius has moved by more than 0.4, and applies a per-frame scale wobble plus an
 * occasional burst on the central flame. Build puts the first prefab at the centre and spreads the
 * rest around 88% of the radius.
 */
using System.Collections.Generic;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfKenaz
{
    /// <summary>0.42.147 krąg Kenaz: zwykłe malutkie płomyki stojące na gotowym promieniu.</summary>
    internal sealed class KenazEdgeFire
    {
        private static readonly string[] Pit = { "fire_pit", "bonfire", "hearth" };
        private readonly List<GameObject> _flames = new List<GameObject>();
        private Transform _root;
        /// <summary>
        /// Starting at -1 forces a build on the first visible Tick.
        /// </summary>
        private float _builtR = -1f;
        private float _nextBurst;

        internal void Tick(Transform owner, Vector3 ground, float radius, bool on)
        {
            if (!on || radius < 0.5f)
            {
                // Hiding keeps the flames, so switching back on doesn't rebuild them.
                if (_root != null) _root.gameObject.SetActive(false);
                return;
            }
            if (_root == null)
            {
                GameObject go = new GameObject("KenazPlomienie");
                _root = go.transform;
                _root.SetParent(owner, true);
            }
            _root.gameObject.SetActive(true);
            _root.position = ground;
            float desired = radius;
            if (Mathf.Abs(desired - _builtR) > 0.4f) Build(desired);
            float t = Time.time;
            for (int i = 0; i < _flames.Count; i++)
            {
                GameObject g = _flames[i];
                if (g == null) continue;
                // wob stays between 0.85 and 1.1. Flame 0 is the central one at base scale 0.9;
                // the others use 0.55.
                float wob = 0.85f + 0.25f * Mathf.PerlinNoise(t * 1.7f + i * 3.1f, i);
                g.transform.localScale = Vector3.one * wob * (i == 0 ? 0.9f : 0.55f);
            }
            if (t >= _nextBurst && _flames.Count > 0 && _flames[0] != null)
            {
                _nextBurst = t + Random.Range(3f, 7f);
                // The 1.8 boost is overwritten by the next Tick's scaling, so it shows for about
                // one frame.
                _flames[0].transform.localScale *= 1.8f;
            }
        }

        private void Build(float radius)
        {
            foreach (GameObject g in _flames) if (g != null) Object.Destroy(g);
            _flames.Clear();
            // The radius is recorded before the prefab check, so a missing prefab isn't retried
            // until the radius changes by more than 0.4.
            _builtR = radius;
            // 0.42.147: Add zostawiało całe prefabrykaty ogniska – gotowa tekstura „zapaliska” leciała w oczy. Tu wyłączamy ich siatki.
            GameObject bonfire = MagiaGameFx.AttachVisual(Pit, _root, Vector3.zero, 0.9f);
            if (bonfire == null)
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Kenaz 0.42.147: brak ogniska w grze – krąg bez płomieni");
                return;
            }
            Clean(bonfire);
            _flames.Add(bonfire);
            // For example, radius 5 gives round(6) = 6 flames, while radius 2 gives 2, which is
            // raised to the minimum of 4.
            int n = Mathf.Clamp(Mathf.RoundToInt(radius * 1.2f), 4, 12);
            for (int i = 0; i < n; i++)
            {
                Vector3 local = Quaternion.Euler(0f, i * 360f / n + Random.Range(-8f, 8f), 0f) * Vector3.forward * (radius * 0.88f);
                // Each flame is dropped to the ground under it, measured relative to the root's
                // height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(_root.position + local, out float gh)) local.y = gh - _root.position.y;
                GameObject flame = MagiaGameFx.AttachVisual(Pit, _root, local, 0.55f);
                if (flame != null) { Clean(flame); _flames.Add(flame); }
            }
        }

        private static void Clean(GameObject g)
        {
            // Inactive children are included, so renderers on parts activated later stay hidden
            // too.
            foreach (MeshRenderer r in g.GetComponentsInChildren<MeshRenderer>(true))
                if (r != null) r.enabled = false;
            foreach (SkinnedMeshRenderer r in g.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r != null) r.enabled = false;
        }
    }
}
