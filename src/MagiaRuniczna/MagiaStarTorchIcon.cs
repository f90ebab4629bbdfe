/*
 * Builds a square torch icon sprite. FromModel collects every enabled, readable mesh under a model
 * into the model's local space and colours triangles as fire above a height or wood below. It then
 * rasterises them with MagiaAltarIcon.Render. A missing model, fewer than 12 triangles or an
 * exception sends it to FromProcedural, which renders a built-in mesh instead. ToSprite turns the
 * RGBA bytes into a texture and sprite. Source records the path used: FromProcedural sets
 * "procedural" or "blad", and ToSprite sets "model" only while Source is still empty.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    // ============================================================
    //  IKONA „PŁOMIENNA PODPORA”
    // ============================================================
    internal static class MagiaStarTorchIcon
    {
        // skąd wzięła się ikona
        internal static string Source = ""; // 0.12: "model" | "procedural" | "blad"

        /// <summary>
        /// RGB triplets in the 0..1 range, passed per triangle to Mesh3.Tri.
        /// </summary>
        private static readonly float[] Wood = { 0.35f, 0.22f, 0.12f };
        private static readonly float[] Fire = { 0.95f, 0.55f, 0.12f };
        private static readonly float[] Metal = { 0.45f, 0.45f, 0.5f };

        internal static Sprite FromModel(GameObject model, int n = 128)
        {
            try
            {
                if (model == null) return FromProcedural(n);
                var m = new MagiaAltarIcon.Mesh3();
                // Maps world space into the model's local space; combining it with each child's
                // localToWorld gives child-to-root coordinates wherever the model sits in the
                // scene.
                Matrix4x4 root = model.transform.worldToLocalMatrix;
                int tris = 0;
                foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh src = mf.sharedMesh;
                    MeshRenderer rend = mf.GetComponent<MeshRenderer>();
                    // activeSelf checks only the child's own flag, not its parents; non-readable
                    // meshes are skipped because their vertex data cannot be read.
                    if (src == null || rend == null || !rend.enabled
                        || !mf.gameObject.activeSelf || !src.isReadable) continue;

                    Matrix4x4 toRoot = root * mf.transform.localToWorldMatrix;
                    Vector3[] v = src.vertices;
                    Vector3[] nrm = src.normals;
                    int[] t = src.triangles;
                    // Vertex normals are used only when there is exactly one per vertex; otherwise
                    // every corner gets the face normal.
                    bool hasN = nrm != null && nrm.Length == v.Length;
                    // The i + 2 bound stops at the last complete index triple.
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        Vector3 a = toRoot.MultiplyPoint3x4(v[t[i]]);
                        Vector3 b = toRoot.MultiplyPoint3x4(v[t[i + 1]]);
                        Vector3 c = toRoot.MultiplyPoint3x4(v[t[i + 2]]);
                        // Follows the triangle's winding; its length is twice the triangle's area,
                        // and it is not normalised.
                        Vector3 fn = Vector3.Cross(b - a, c - a);
                        // MultiplyVector applies rotation and scale without translation.
                        Vector3 na = hasN ? toRoot.MultiplyVector(nrm[t[i]]) : fn;
                        Vector3 nb = hasN ? toRoot.MultiplyVector(nrm[t[i + 1]]) : fn;
                        Vector3 nc = hasN ? toRoot.MultiplyVector(nrm[t[i + 2]]) : fn;

                        // Płomień: ciepłe kolory powyżej y > 0.85 przestrzeni modelu.
                        float avgY = (a.y + b.y + c.y) / 3f;
                        // Average corner height decides: corners at 0.8, 0.9 and 1.0 average 0.9,
                        // giving fire with emission 0.7; corners at 0.8, 0.85 and 0.9 average
                        // exactly 0.85, which is not greater, giving wood.
                        float[] col = avgY > 0.85f ? Fire : Wood;
                        float emis = avgY > 0.85f ? 0.7f : 0f;
                        m.Tri(new MagiaAltarIcon.V3(a.x, a.y, a.z), new MagiaAltarIcon.V3(b.x, b.y, b.z),
                              new MagiaAltarIcon.V3(c.x, c.y, c.z), new MagiaAltarIcon.V3(na.x, na.y, na.z),
                              new MagiaAltarIcon.V3(nb.x, nb.y, nb.z), new MagiaAltarIcon.V3(nc.x, nc.y, nc.z),
                              col, emis);
                        tris++;
                    }
                }
                // The count is summed over all meshes, so a single cube of 12 triangles is enough.
                if (tris < 12) return FromProcedural(n);
                return ToSprite(MagiaAltarIcon.Render(m, n), n, "PochodniaIkonaModel");
            }
            catch (Exception e) { MagiaLog.Site("MagiaStarTorchIcon.FromModel", e); return FromProcedural(n); }
        }

        internal static Sprite FromProcedural(int n = 128)
        {
            try
            {
                MagiaAltarIcon.Mesh3 m = MagiaSzafaHammerIconRules.BuildTorchThick_NEW();
                Source = "procedural";
                return ToSprite(MagiaAltarIcon.Render(m, n), n, "PochodniaIkonaProc");
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaStarTorchIcon.FromProcedural", e);
                // Callers get null here, not a sprite.
                Source = "blad"; return null;
            }
        }

        private static Sprite ToSprite(byte[] px, int n, string name)
        {
            // A null pixel buffer returns null and leaves Source unchanged.
            if (px == null) return null;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = name + "Tex" };
            // px must hold n*n*4 bytes in RGBA order.
            var c = new Color32[n * n];
            for (int i = 0; i < c.Length; i++)
                c[i] = new Color32(px[i * 4], px[i * 4 + 1], px[i * 4 + 2], px[i * 4 + 3]);
            tex.SetPixels32(c);
            tex.Apply(false, false);
            // The centre pivot at 100 pixels per unit makes a 128-pixel icon span 1.28 units.
            var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            // An earlier "procedural" or "blad" is kept, not overwritten.
            Source = Source.Length == 0 ? "model" : Source;
            return s;
        }
    }
}
