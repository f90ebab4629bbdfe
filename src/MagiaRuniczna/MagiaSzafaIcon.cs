/*
 * Turns a game model into a sprite icon by collecting the triangles of its visible, readable child
 * meshes into one MagiaAltarIcon mesh. Each part is coloured by its object name, and the mesh is
 * rendered to a square texture. Triangles and Source record the outcome of the last call.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSzafaIcon
    {
        static readonly float[] Wood = new float[] { 0.42f, 0.30f, 0.18f },
            Stone = new float[] { 0.48f, 0.47f, 0.52f }, Niche = new float[] { 0.28f, 0.20f, 0.12f },
            Iron = new float[] { 0.16f, 0.16f, 0.18f }, Glow = new float[] { 0.55f, 0.72f, 0.40f };

        /// <summary>
        /// Triangles is set even when the model is rejected.
        /// </summary>
        internal static int Triangles;
        internal static string Source = "";

        /// <summary>
        /// Case-insensitive substring tests in a fixed order where the first match wins, so a name
        /// containing both "Blat" and "Glow" gets Stone. em is 0.05 for Stone and 0.45 for Glow,
        /// and null or unmatched names get Wood with em 0.
        /// </summary>
        internal static float[] ColorOf(string name, out float em)
        {
            string lo = name ?? "";
            if (lo.IndexOf("Blat", StringComparison.OrdinalIgnoreCase) >= 0) { em = 0.05f; return Stone; }
            if (lo.IndexOf("Kafel", StringComparison.OrdinalIgnoreCase) >= 0 || lo.IndexOf("Kafle", StringComparison.OrdinalIgnoreCase) >= 0) { em = 0f; return Niche; }
            if (lo.IndexOf("Zelazo", StringComparison.OrdinalIgnoreCase) >= 0 || lo.IndexOf("Iron", StringComparison.OrdinalIgnoreCase) >= 0) { em = 0f; return Iron; }
            if (lo.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0 || lo.IndexOf("Ingwaz", StringComparison.OrdinalIgnoreCase) >= 0) { em = 0.45f; return Glow; }
            em = 0f;
            return Wood;
        }

        internal static Sprite FromModel(GameObject model, string name, int n = 128)
        {
            try
            {
                if (model == null) return null;
                var mesh = new MagiaAltarIcon.Mesh3();
                // Every vertex is moved into the model root's local space, so the root's world
                // position, rotation and scale do not affect the icon.
                var to = model.transform.worldToLocalMatrix;
                foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    var sm = mf.sharedMesh;
                    var mr = mf.GetComponent<MeshRenderer>();
                    // Skips filters without a renderer, with a disabled renderer, or on an object
                    // whose own active flag is off (parents are not checked). Meshes that are not
                    // CPU-readable are skipped because their vertex data cannot be fetched.
                    if (sm == null || mr == null || !mr.enabled || !mf.gameObject.activeSelf) continue;
                    if (!sm.isReadable) continue;
                    var m = to * mf.transform.localToWorldMatrix;
                    var v = sm.vertices;
                    var nrm = sm.normals;
                    var t = sm.triangles;
                    // Vertex normals are used only when there is one per vertex; otherwise each
                    // corner gets the unnormalized face normal from the cross product.
                    bool hasN = nrm != null && nrm.Length == v.Length;
                    float em;
                    var col = ColorOf(mf.gameObject.name, out em);
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        var a = m.MultiplyPoint3x4(v[t[i]]);
                        var b = m.MultiplyPoint3x4(v[t[i + 1]]);
                        var c = m.MultiplyPoint3x4(v[t[i + 2]]);
                        var geo = Vector3.Cross(b - a, c - a);
                        var na = hasN ? m.MultiplyVector(nrm[t[i]]) : geo;
                        var nb = hasN ? m.MultiplyVector(nrm[t[i + 1]]) : geo;
                        var nc = hasN ? m.MultiplyVector(nrm[t[i + 2]]) : geo;
                        mesh.Tri(V(a), V(b), V(c), V(na), V(nb), V(nc), col, em);
                    }
                }
                Triangles = mesh.Triangles;
                // Fewer than 12 collected triangles count as no usable geometry, and the call
                // returns null.
                if (mesh.Triangles < 12) { Source = "obrazek (model bez siatek)"; return null; }
                // Render's output holds n*n RGBA bytes, repacked four at a time into Color32.
                var pix = MagiaAltarIcon.Render(mesh, n);
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = name + "Tex" };
                var pixels = new Color32[n * n];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(pix[i * 4], pix[i * 4 + 1], pix[i * 4 + 2], pix[i * 4 + 3]);
                tex.SetPixels32(pixels);
                // No mipmaps are generated, and the texture stays readable.
                tex.Apply(false, false);
                // The pivot is the centre, at 100 pixels per unit.
                var spr = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f);
                spr.name = name;
                Source = "model";
                return spr;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaIcon.FromModel", e); Source = "blad:" + e.GetType().Name; return null; }
        }

        static MagiaAltarIcon.V3 V(Vector3 p) { return new MagiaAltarIcon.V3(p.x, p.y, p.z); }
    }
}
