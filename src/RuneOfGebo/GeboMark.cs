/*
 * Show marks an attacker with a pink quad above its head and throttles marks per instance ID
 * through s_next. It builds the quad without a collider and gives it its own material.
 * GeboMarkFace then turns the quad to the main camera each frame and fades it over Life seconds.
 * When the time is up, it destroys the quad together with that material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RuneOfGebo
{
    // ZNAK NA WROGU. Różowy kwadrat przypięty do atakującego, tuż nad
    // jego głową, zwrócony do kamery. Pojawia się najwyżej raz na 0,8 s
    // na wroga i gaśnie po ok. 1,3 s – po ustaniu walki wrogowie mają
    // czyste głowy.
    internal static class GeboMark
    {
        /// <summary>
        /// Maps an instance ID to the earliest Time.time at which a new mark may appear for it.
        /// </summary>
        private static readonly Dictionary<int, float> s_next = new Dictionary<int, float>();

        internal static void Show(Character who)
        {
            if (who == null) return;
            int id = who.GetInstanceID();
            float next;
            if (s_next.TryGetValue(id, out next) && Time.time < next) return;
            // Past 256 entries, IDs whose cooldown has expired are pruned so that entries for
            // long-gone enemies are cleared out.
            if (s_next.Count > 256)
            {
                var dead = new List<int>();
                foreach (var kv in s_next) if (kv.Value < Time.time) dead.Add(kv.Key);
                foreach (int k in dead) s_next.Remove(k);
            }
            s_next[id] = Time.time + 0.8f;
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "GeboZnakNaWrogu";
            // Removing the collider keeps the marker out of physics and raycasts.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(who.transform, false);
            go.transform.localPosition = new Vector3(0f, 2.35f, 0f);
            go.transform.localScale = Vector3.one * 0.55f;
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh != null)
            {
                var mat = new Material(sh);
                mat.color = new Color(1f, 0.25f, 0.65f, 0.85f);
                mr.sharedMaterial = mat;
            }
            var face = go.AddComponent<GeboMarkFace>();
            // Own stays null when no shader is found, so GeboMarkFace neither fades nor destroys
            // the primitive's default material.
            face.Own = mr.sharedMaterial != null && sh != null ? mr.sharedMaterial : null;
            face.Life = 1.3f;
        }
    }

    // Zwrot do kamery + gasnięcie. Materiał instancyjny znika z obiektem –
    // bez śmieci po wrogach.
    internal class GeboMarkFace : MonoBehaviour
    {
        internal Material Own;
        internal float Life = 1.3f;
        private float _born;
        private void Awake() { _born = Time.time; }
        private void Update()
        {
            Camera cam = Camera.main;
            if (cam != null) transform.rotation = Quaternion.LookRotation(cam.transform.position - transform.position);
            // Life is floored at 0.2 s. Example: 0.65 s into a 1.3 s life gives t = 0.5 and alpha
            // 0.425.
            float t = (Time.time - _born) / Mathf.Max(0.2f, Life);
            if (t >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
            Material m = Own;
            if (m != null) { Color c = m.color; c.a = 0.85f * (1f - t); m.color = c; }
        }
        private void OnDestroy()
        {
            // Frees the material created in Show, which destroying the quad alone does not do.
            if (Own != null) UnityEngine.Object.Destroy(Own);
            Own = null;
        }
    }
}
