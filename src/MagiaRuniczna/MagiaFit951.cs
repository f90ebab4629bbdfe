/*
 * Rescales a model so its measured size matches a target. Measure builds an axis-aligned box, in a
 * chosen reference space, from the corner points of every enabled mesh under a root. FitTo takes
 * either the height or the largest side of that box, gets a factor from MagiaFit951Rules and
 * multiplies the visual's local scale by it.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // 0.40.951: dopasowanie rozmiaru modelu do docelowej wysokosci albo najwiekszego wymiaru.
    internal static class MagiaFit951
    {
        // Granice wlaczonych siatek (MeshFilter i SkinnedMeshRenderer) w przestrzeni podanego transformu.
        internal static bool Measure(Transform root, Transform space, out Bounds b)
        {
            b = default;
            bool have = false;
            if (root == null) return false;
            // Without a reference space the corners stay in world coordinates.
            Matrix4x4 worldToSpace = space != null ? space.worldToLocalMatrix : Matrix4x4.identity;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                Renderer r = mf.GetComponent<Renderer>();
                // A mesh filter counts only when its renderer exists and is enabled; meshes on
                // inactive objects are still included because GetComponentsInChildren is passed
                // true.
                if (r == null || !r.enabled) continue;
                Bounds mb = mf.sharedMesh.bounds;
                Matrix4x4 m = worldToSpace * mf.transform.localToWorldMatrix;
                // Transforms all eight corners of each local mesh box, so the result encloses the
                // mesh however it is rotated, though it can be larger than tight vertex bounds.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(c);
                    // The first corner seeds the box with zero size, so the origin is never
                    // included by accident.
                    if (!have) { b = new Bounds(p, Vector3.zero); have = true; }
                    else b.Encapsulate(p);
                }
            }
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || !smr.enabled || smr.sharedMesh == null) continue;
                // Uses the shared mesh's own bounds, not the renderer's current skinned bounds.
                Bounds mb = smr.sharedMesh.bounds;
                Matrix4x4 m = worldToSpace * smr.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(c);
                    if (!have) { b = new Bounds(p, Vector3.zero); have = true; }
                    else b.Encapsulate(p);
                }
            }
            return have;
        }

        // Skaluje vis tak, by jego wysokosc (albo najwiekszy wymiar) mierzona w przestrzeni
        // prefabRoot osiagnela target.
        internal static void FitTo(Transform prefabRoot, Transform vis, float target, bool maxDim, string who)
        {
            try
            {
                // A missing visual, a target of zero or less, or nothing measurable leaves the
                // scale unchanged.
                if (vis == null || target <= 0f) return;
                if (!Measure(vis, prefabRoot, out Bounds b)) return;
                float cur = maxDim ? Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) : b.size.y;
                float f = MagiaFit951Rules.Factor(cur, target);
                // Factors within 0.01 of 1 leave the scale untouched, but the log below still
                // prints cur times f as the new size.
                if (Mathf.Abs(f - 1f) > 0.01f) vis.localScale = vis.localScale * f;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.951 rozmiar " + who + ": " + cur.ToString("0.00") + " m" + " → " + (cur * f).ToString("0.00") + " m");
            }
            catch (Exception e) { MagiaLog.Site("MagiaFit951.FitTo " + who, e); }
        }
    }
}
