/*
 * Renders a marker at a target point and a ring around it. Show builds one persistent root on
 * first use, moves it to the point, turns the glyph toward the camera, and redraws the spiral from
 * Time.time and the ring from the given radius, so calling it repeatedly animates the spiral. Hide
 * only deactivates the root, which Show reuses on its next call.
 */
using UnityEngine;

namespace RuneOfLaguz
{
    // 0.40.112: spiralny celownik Laguza – spirala LineRenderer z niebiesko-białym gradientem i okrąg zasięgu
    // (Sprites/Default). Jeden współdzielony obiekt, przenoszony i pokazywany przez Show, chowany przez Hide.
    // Wyłącznie widok.
    internal static class LaguzAim
    {
        /// <summary>
        /// Point count for the spiral; the ring has its own count of 72, set in Ensure.
        /// </summary>
        const int Segs = 24;
        static GameObject s_root;
        static LineRenderer s_spiral;
        static LineRenderer s_ring; // 0.40.205 ciągły zewnętrzny okrąg zasięgu Laguz
        static Transform s_glyph; // 0.40.603: znak obracany w stronę kamery
        internal static void Show(Vector3 point, float radius)
        {
            Ensure();
            // Guards the case where Ensure could not produce a root.
            if (s_root == null) return;
            s_root.SetActive(true);
            s_root.transform.position = point;
            if (s_glyph != null)
            {
                var cam = Camera.main;
                if (cam != null)
                {
                    var dir = cam.transform.position - s_glyph.position;
                    // Flattening the direction makes the glyph turn only around the vertical axis.
                    // The 0.01 check skips rotation when the camera is within 0.1 m horizontally,
                    // where the direction would be too short to normalize reliably.
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.01f)
                        s_glyph.rotation = Quaternion.LookRotation(-dir.normalized, Vector3.up);
                }
            }
            if (s_spiral != null)
            {
                // The phase advances 3.4 radians per second. Over the 24 points u runs 0..1, so
                // the angle sweeps 4π (two turns), the radius widens from 0.12 to 0.36 and the
                // height rises from 0.15 to 0.95 in local space. For example, the last point, i =
                // 23, has u = 1, r = 0.36 and y = 0.95.
                float t = Time.time * 3.4f;
                s_spiral.positionCount = Segs;
                for (int i = 0; i < Segs; i++)
                {
                    float u = i / (float)(Segs - 1);
                    float a = t + u * Mathf.PI * 4f;
                    float r = Mathf.Lerp(0.12f, 0.36f, u);
                    s_spiral.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0.15f + u * 0.8f, Mathf.Sin(a) * r));
                }
            }
            if (s_ring != null)
            {
                // The ring uses world space, so its points are placed around point directly,
                // lifted 0.2 m; loop joins the last point back to the first.
                int n = s_ring.positionCount;
                float y = point.y + 0.2f;
                for (int i = 0; i < n; i++)
                {
                    float a = (i / (float)n) * Mathf.PI * 2f;
                    s_ring.SetPosition(i, new Vector3(point.x + Mathf.Cos(a) * radius, y, point.z + Mathf.Sin(a) * radius));
                }
            }
        }

        internal static void Hide()
        {
            if (s_root != null && s_root.activeSelf) s_root.SetActive(false);
        }

        static void Ensure()
        {
            if (s_root != null) return;
            s_root = new GameObject("LaguzAim");
            // Kept across scene loads so the static references stay valid.
            Object.DontDestroyOnLoad(s_root);
            // If neither shader is found, the renderers keep their default material.
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            var go = new GameObject("Spiral");
            go.transform.SetParent(s_root.transform, false);
            s_spiral = go.AddComponent<LineRenderer>();
            s_spiral.useWorldSpace = false;
            s_spiral.widthMultiplier = 0.03f;
            s_spiral.numCapVertices = 2;
            s_spiral.startColor = new Color(0.15f, 0.45f, 0.7f, 0.4f);
            s_spiral.endColor = new Color(0.8f, 1f, 1f, 0.95f);
            if (sh != null) s_spiral.material = new Material(sh);
            var ringGo = new GameObject("Range");
            ringGo.transform.SetParent(s_root.transform, false);
            s_ring = ringGo.AddComponent<LineRenderer>();
            s_ring.useWorldSpace = true;
            s_ring.loop = true;
            s_ring.positionCount = 72;
            s_ring.widthMultiplier = 0.045f;
            s_ring.startColor = s_ring.endColor = new Color(0.45f, 0.9f, 1f, 0.7f);
            if (sh != null) s_ring.material = new Material(sh);
            s_glyph = LaguzZone.MakeGlyph(s_root.transform, 0.7f);
            // The marker starts hidden until Show activates it.
            s_root.SetActive(false);
        }
    }
}
