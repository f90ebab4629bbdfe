/*
 * Builds an inventory sprite by gathering triangles from the readable, enabled and self-active
 * mesh renderers under a model. Each triangle is moved into the model root's space, tinted by its
 * object's name through ColorOf, and passed to MagiaAltarIcon's renderer, which returns an n×n
 * RGBA byte image. FromModel turns that image into a Texture2D and a centred sprite. Source and
 * Triangles hold the outcome of the last FromModel call, and any exception gives null with the
 * exception type recorded in Source.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// The converter's inventory icon, rendered from the converter's own meshes
    /// into a Texture2D and wrapped in a sprite.
    /// </summary>
    internal static class MagiaConverterIcon
    {
        /// <summary>
        /// Holds "model" after a successful render, otherwise a short reason for falling back to
        /// the picture.
        /// </summary>
        internal static string Source = "";
        internal static int Triangles;

        /// <summary>
        /// These arrays are shared and returned by reference from ColorOf, so a caller that writes
        /// into one changes the colour for every later call.
        /// </summary>
        private static readonly float[] Stone  = { 0.42f, 0.41f, 0.49f };
        private static readonly float[] Iron   = { 0.14f, 0.14f, 0.17f };
        private static readonly float[] Plate  = { 0.3f, 0.27f, 0.4f };
        private static readonly float[] Crystal = { 0.52f, 0.7f, 0.86f };

        /// <summary>Colour by part name.</summary>
        internal static float[] ColorOf(string name, out float em)
        {
            // A null name is treated as empty, which matches no rule and ends as stone.
            string n = name ?? "";
            // There is no lighting in the inventory grid, so the glass glows a little.
            if (n.StartsWith("Kostka", StringComparison.Ordinal)) { em = 0.35f; return Crystal; }
            // The prefix checks run before the substring checks, so a name like "KragZelazo" gets
            // Plate with emission 0.12, not Iron.
            if (n.StartsWith("Krag", StringComparison.Ordinal)) { em = 0.12f; return Plate; }
            if (n.IndexOf("Zelazo", StringComparison.Ordinal) >= 0
                || n.IndexOf("Ramie", StringComparison.Ordinal) >= 0
                || n.IndexOf("Dzwignia", StringComparison.Ordinal) >= 0
                || n.IndexOf("Mocowanie", StringComparison.Ordinal) >= 0) { em = 0f; return Iron; }
            em = 0f; return Stone;
        }

        /// <summary>
        /// Render the machine's meshes into a sprite. Null when there is nothing
        /// to work from, and the caller keeps its previous icon.
        /// </summary>
        internal static Sprite FromModel(GameObject model, int n = 128)
        {
            try
            {
                // A null model returns before Source is set, so Source keeps the previous call's
                // value.
                if (model == null) return null;
                var m = new MagiaAltarIcon.Mesh3();
                // Multiplying this inverse by each child's localToWorld gives a child-to-root
                // matrix, so the icon does not depend on where the model stands in the world.
                var rootInv = model.transform.worldToLocalMatrix;
                foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mesh = mf.sharedMesh;
                    var r = mf.GetComponent<MeshRenderer>();
                    if (mesh == null || r == null || !r.enabled) continue;
                    // The search includes inactive objects, but this test only checks each
                    // object's own flag, so a self-active child under an inactive parent is still
                    // drawn.
                    if (!mf.gameObject.activeSelf) continue;
                    if (!mesh.isReadable) continue;
                    var local = rootInv * mf.transform.localToWorldMatrix;
                    var v = mesh.vertices;
                    var nm = mesh.normals;
                    var tris = mesh.triangles;
                    // Per-vertex normals are used only when there is exactly one per vertex;
                    // otherwise all three corners share the face's cross product.
                    bool haveNormals = nm != null && nm.Length == v.Length;
                    float em;
                    var col = ColorOf(mf.gameObject.name, out em);
                    // Stops at the last complete triple, so any trailing indices are ignored.
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        var a = local.MultiplyPoint3x4(v[tris[t]]);
                        var b = local.MultiplyPoint3x4(v[tris[t + 1]]);
                        var c = local.MultiplyPoint3x4(v[tris[t + 2]]);
                        var fn = Vector3.Cross(b - a, c - a);
                        var na = haveNormals ? local.MultiplyVector(nm[tris[t]]) : fn;
                        var nb = haveNormals ? local.MultiplyVector(nm[tris[t + 1]]) : fn;
                        var nc = haveNormals ? local.MultiplyVector(nm[tris[t + 2]]) : fn;
                        m.Tri(V(a), V(b), V(c), V(na), V(nb), V(nc), col, em);
                    }
                }
                Triangles = m.Triangles;
                // Fewer than 12 triangles, less than a single cube, counts as nothing to draw, and
                // the caller keeps its previous icon.
                if (m.Triangles < 12) { Source = "obrazek (model bez siatek do odczytu)"; return null; }
                var bytes = MagiaAltarIcon.Render(m, n);
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                    { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "PrzetwornikIkonaModel" };
                var px = new Color32[n * n];
                // Reads four bytes per pixel in order, so the buffer must hold at least n×n×4
                // bytes.
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
                tex.SetPixels32(px);
                tex.Apply(false, false);
                // Centre pivot at 100 pixels per unit, so with n = 128 the sprite is 1.28 units
                // wide.
                var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
                s.name = "PrzetwornikIkona";
                Source = "model";
                return s;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterIcon.FromModel", e);
                Source = "obrazek (błąd: " + e.GetType().Name + ")";
                return null;
            }
        }

        private static MagiaAltarIcon.V3 V(Vector3 p) { return new MagiaAltarIcon.V3(p.x, p.y, p.z); }
    }
}
