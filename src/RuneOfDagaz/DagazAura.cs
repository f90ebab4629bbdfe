/*
 * Shows three pale quads above a point for as long as Touch keeps being called. Touch saves the
 * position and keeps the shell visible for 0.25 s. Tick, run each frame, places the quads and
 * turns them to face the camera, or hides them once that window has passed. The quads are built on
 * the first visible Tick, share one soft round texture and persist across scene loads.
 */
using System;
using UnityEngine;

namespace RuneOfDagaz
{
    // Otoczka Dagaza: trzy blade, miekkie tarcze nad graczem, coraz wyzsze i wieksze,
    // zwrocone do kamery.
    internal static class DagazAura
    {
        private static Transform[] s_shell;
        /// <summary>
        /// The start value means nothing shows before the first Touch.
        /// </summary>
        private static float s_until = -999f;
        private static Vector3 s_body;

        internal static void Touch(Vector3 body) { s_body = body; s_until = Time.time + 0.25f; }

        internal static void Tick()
        {
            if (Time.time > s_until)
            {
                // bez odswiezenia otoczka gasnie
                if (s_shell != null)
                    for (int i = 0; i < s_shell.Length; i++)
                        if (s_shell[i] != null) s_shell[i].gameObject.SetActive(false);
                return;
            }

            Ensure();
            Camera cam = Camera.main;
            for (int i = 0; i < s_shell.Length; i++)
            {
                Transform sh = s_shell[i];
                sh.gameObject.SetActive(true);
                // For i = 0, 1, 2 the heights are 0.55, 0.97 and 1.39, and the scales are 0.9,
                // 1.08 and 1.26.
                float height = 0.55f + i * 0.42f;
                sh.position = s_body + Vector3.up * height;
                sh.localScale = Vector3.one * (0.9f + i * 0.18f);
                if (cam != null) sh.rotation = Quaternion.LookRotation(cam.transform.position - sh.position);
            }
        }

        private static void Ensure()
        {
            if (s_shell != null) return;
            s_shell = new Transform[3];
            // If neither shader is found, the quads keep the primitive's default material.
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            Texture2D soft = Soft();
            for (int i = 0; i < s_shell.Length; i++)
            {
                GameObject b = GameObject.CreatePrimitive(PrimitiveType.Quad);
                b.name = "DagazOtoczka";
                UnityEngine.Object.DontDestroyOnLoad(b);
                Collider col = b.GetComponent<Collider>();
                // The collider is removed so the quads do not block or show up in physics queries,
                // including Scan's overlap test.
                if (col != null) UnityEngine.Object.Destroy(col);
                MeshRenderer mr = b.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (sh != null)
                {
                    Material m = new Material(sh);
                    m.mainTexture = soft;
                    // Alpha rises with height: 0.07, 0.09, 0.11.
                    m.color = new Color(1f, 0.94f, 0.82f, 0.07f + i * 0.02f);
                    mr.sharedMaterial = m;
                }
                s_shell[i] = b.transform;
            }
        }

        private static Texture2D Soft()
        {
            const int size = 32;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Samples are taken at pixel centres. dist is 0 at the centre and 1 at an edge
                    // midpoint, and corners clamp to 0. Cubing sharpens the falloff, so dist 0.5
                    // gives alpha 0.125.
                    float dx = (x + 0.5f) / size - 0.5f;
                    float dy = (y + 0.5f) / size - 0.5f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                    float a = Mathf.Clamp01(1f - dist);
                    a = a * a * a;
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels(px);
            // Uploads without mipmaps and marks the texture non-readable, which frees its CPU-side
            // copy.
            t.Apply(false, true);
            return t;
        }
    }
}
