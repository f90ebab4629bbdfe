/*
 * Builds the scroll model once from the embedded glb and keeps the mesh and materials in statics
 * shared by every copy. Ensure parses the file, recenters it, turns the longest axis to Y, splits
 * triangles into colour groups as submeshes and makes one material per group. Make puts a renderer
 * child using the shared assets under a parent, and ApplyToItem uses it to swap a dropped item's
 * look and solid collision. Loading is attempted at most once, so after a failure both helpers
 * return null or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna {
    /// <summary>
    /// Model zwoju ładowany z zasobu Zwoj/zwoj.glb: trójkąty → mesh wycentrowany
    /// względem pudełka, najdłuższa oś wzdłuż Y (przy zamianie osi odwrócona
    /// kolejność wierzchołków), podział na do pięciu grup kolorów z prostymi
    /// materiałami. Gdy glb brak albo jest nieczytelny – loader zwraca false.
    /// </summary>
    internal static class MagiaScrollModel {
        internal const string Resource = "MagiaRuniczna.Zwoj.zwoj.glb";

        /// <summary>
        /// Given to renderers as sharedMesh and sharedMaterials, so any change to them shows on
        /// every scroll.
        /// </summary>
        private static Mesh s_mesh;
        private static Material[] s_mats;
        /// <summary>
        /// Set before any work, so a missing, unreadable or throwing load is not retried while
        /// these statics live.
        /// </summary>
        private static bool s_tried;
        /// <summary>
        /// Extents in glb units from the raw bounds: s_len along the long axis, s_thick the larger
        /// of the two cross extents.
        /// </summary>
        private static float s_len = 1f;
        private static float s_thick = 0.2f;

        /// <summary>
        /// Diagnostic figures, filled only by a successful load.
        /// </summary>
        internal static int Tris;
        internal static int Verts;
        internal static int Groups;
        internal static string Info = "";
        internal static string ShaderName = "";

        internal static bool Loaded {
            get { return s_mesh != null; }
        }

        internal static bool Ensure() {
            if (s_mesh != null) {
                return true;
            }
            if (s_tried) {
                return false;
            }
            s_tried = true;
            try {
                byte[] bytes;
                using (var st = MagiaZasoby.Open(Resource)) {
                    if (st == null) {
                        MagiaLog.Once("scroll.model.res", "Zwój: brak zasobu " + Resource + " w DLL – model z miodu", LogLevel.Warning);
                        return false;
                    }
                    using (var ms = new MemoryStream()) {
                        st.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                }
                string err;
                // Null means the bytes could not be parsed; err then carries the reason for the
                // log.
                var g = ScrollGlb.Parse(bytes, out err);
                if (g == null) {
                    MagiaLog.Once("scroll.model.parse", "Zwój: glb nieczytelny (" + err + ") – model z miodu", LogLevel.Warning);
                    return false;
                }
                float[] center;
                int longAxis;
                ScrollGlb.Fit(g, 1f, out center, out longAxis);
                // Maps the long axis to Y, T to X and BT to Z. Long axis 1 keeps (x,y,z). Long
                // axis 0 gives (y,x,z) and axis 2 gives (x,z,y); each swaps two axes, which
                // mirrors the model, hence reverse below.
                int L = longAxis, T, BT;
                if (longAxis == 1) { T = 0; BT = 2; }
                else if (longAxis == 0) { T = 1; BT = 2; }
                else { T = 0; BT = 1; }
                int n = g.VertexCount;
                var verts = new Vector3[n];
                var nrms = new Vector3[n];
                var cols = new Color32[n];
                for (int i = 0; i < n; i++) {
                    // Positions are shifted by the fitted center; normals are only permuted, since
                    // a shift does not change a direction.
                    float tx = g.Pos[i * 3 + T] - center[T];
                    float ly = g.Pos[i * 3 + L] - center[L];
                    float bx = g.Pos[i * 3 + BT] - center[BT];
                    verts[i] = new Vector3(tx, ly, bx);
                    nrms[i] = new Vector3(g.Nrm[i * 3 + T], g.Nrm[i * 3 + L], g.Nrm[i * 3 + BT]);
                    // Rounds to the nearest byte, e.g. 0.5 × 255 + 0.5 = 128; alpha is always
                    // opaque.
                    cols[i] = new Color32(
                        (byte)(g.Col[i * 4] * 255f + 0.5f),
                        (byte)(g.Col[i * 4 + 1] * 255f + 0.5f),
                        (byte)(g.Col[i * 4 + 2] * 255f + 0.5f),
                        255);
                }
                bool reverse = longAxis != 1;
                s_len = g.Max[L] - g.Min[L];
                s_thick = Mathf.Max(g.Max[T] - g.Min[T], g.Max[BT] - g.Min[BT]);
                float[] group;
                // Up to five colour groups: group holds RGB triples, so its length over 3 is the
                // group count, and assign gives each triangle's group index.
                int[] assign = ScrollGlb.Cluster(g, 5, out group);
                Groups = group.Length / 3;
                var mesh = new Mesh { name = "MR_ZwojMesh" };
                // 16-bit indices stop at 65535, so larger vertex counts switch to 32-bit indices.
                if (n > 65000) {
                    mesh.indexFormat = IndexFormat.UInt32;
                }
                mesh.vertices = verts;
                mesh.normals = nrms;
                mesh.colors32 = cols;
                mesh.subMeshCount = Groups;
                // Each group scans all triangles and keeps its own, giving one submesh per
                // material slot.
                for (int grp = 0; grp < Groups; grp++) {
                    var idx = new List<int>();
                    for (int t = 0; t < g.TriCount; t++) {
                        if (assign[t] != grp) {
                            continue;
                        }
                        // Swapping the second and third index undoes the mirror of the axis swap,
                        // so faces keep pointing outward.
                        if (reverse) {
                            idx.Add(g.Tri[t * 3]); idx.Add(g.Tri[t * 3 + 2]); idx.Add(g.Tri[t * 3 + 1]);
                        } else {
                            idx.Add(g.Tri[t * 3]); idx.Add(g.Tri[t * 3 + 1]); idx.Add(g.Tri[t * 3 + 2]);
                        }
                    }
                    mesh.SetTriangles(idx, grp);
                }
                mesh.RecalculateBounds();
                var sh = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/VertexLit") ?? Shader.Find("Sprites/Default");
                ShaderName = sh != null ? sh.name : "";
                s_mats = new Material[Groups];
                for (int i = 0; i < Groups; i++) {
                    var m = new Material(sh) {
                        name = "MR_Zwoj_" + i,
                        color = new Color(group[i * 3], group[i * 3 + 1], group[i * 3 + 2], 1f)
                    };
                    // Gloss and metal are set only when the shader has them; the fallback shaders
                    // may not.
                    if (m.HasProperty("_Glossiness")) {
                        m.SetFloat("_Glossiness", 0.12f);
                    }
                    if (m.HasProperty("_Metallic")) {
                        m.SetFloat("_Metallic", 0f);
                    }
                    s_mats[i] = m;
                }
                // The mesh is published last, so Loaded stays false until mesh and materials are
                // both ready; the catch resets it again.
                s_mesh = mesh;
                Tris = g.TriCount;
                Verts = n;
                Info = "zwój glb: " + g.VertsIn + "→" + n + " wierzch. (zespawane/wiszące −" + (g.VertsIn - n) + "), "
                       + Tris + " trójk., zdegenerowane −" + g.Degenerate + ", materiały " + Groups + ", shader " + ShaderName;
                MagiaLog.Once("scroll.model.ok", "Zwój: " + Info, LogLevel.Warning);
                return true;
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollModel.Ensure", e);
                s_mesh = null;
                return false;
            }
        }

        /// <summary>
        /// Model jako dziecko <paramref name="parent"/>: <paramref name="lying"/> = obrócony
        /// o 90° wokół Z, inaczej wzdłuż Y. Skala do długości <paramref name="lengthM"/>,
        /// skompensowana skalą rodzica.
        /// </summary>
        internal static GameObject Make(Transform parent, float lengthM, bool lying, string name) {
            // Returns null when the model is unavailable. Dividing by the parent's lossy X scale
            // keeps the world size the same under a scaled parent, assuming uniform scale.
            // Example: factor 0.5 under a parent scaled 2 gives local scale 0.25. The 0.0001 floor
            // avoids dividing by zero.
            if (!Ensure()) {
                return null;
            }
            var go = new GameObject(name);
            if (parent != null) {
                go.layer = parent.gameObject.layer;
                go.transform.SetParent(parent, false);
            }
            go.AddComponent<MeshFilter>().sharedMesh = s_mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = s_mats;
            float ps = parent != null ? Mathf.Max(0.0001f, parent.lossyScale.x) : 1f;
            go.transform.localScale = Vector3.one * (ScrollHoldRules.Scale(s_len, lengthM) / ps);
            // The model is built along Y; turning 90° about Z lays it along X.
            go.transform.localRotation = lying ? Quaternion.Euler(0, 0, 90) : Quaternion.identity;
            go.transform.localPosition = Vector3.zero;
            return go;
        }

        /// <summary>
        /// Przedmiot na ziemi: stare rendery, LODGroupy i nie-triggerowe collidery
        /// wyłączone – trigger zostaje – a w ich miejsce leżący model zwoju
        /// i nowe pudełko kolizji.
        /// </summary>
        internal static bool ApplyToItem(GameObject item) {
            // Renderers, LOD groups and colliders are collected including inactive children. Only
            // non-trigger colliders are disabled, so trigger colliders keep working.
            try {
                if (item == null || !Ensure()) {
                    return false;
                }
                foreach (var r in item.GetComponentsInChildren<Renderer>(true)) {
                    r.enabled = false;
                }
                foreach (var lg in item.GetComponentsInChildren<LODGroup>(true)) {
                    lg.enabled = false;
                }
                foreach (var c in item.GetComponentsInChildren<Collider>(true)) {
                    if (!c.isTrigger) {
                        c.enabled = false;
                    }
                }
                var go = Make(item.transform, 0.35f, true, "MR_ZwojModel");
                if (go == null) {
                    return false;
                }
                // Same length factor Make used, so the box thickness follows the scaled model:
                // s_thick × f on both cross axes, 0.35 m along the length.
                float f = ScrollHoldRules.Scale(s_len, 0.35f);
                float wx, wy, wz;
                ScrollHoldRules.LyingBox(0.35f, s_thick * f, s_thick * f, out wx, out wy, out wz);
                var box = item.AddComponent<BoxCollider>();
                box.size = new Vector3(wx, wy, wz);
                box.center = Vector3.zero;
                var rb = item.GetComponent<Rigidbody>();
                if (rb != null) {
                    // Speculative continuous detection helps keep the new box from passing through
                    // thin ground when the body moves fast.
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                }
                return true;
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollModel.ApplyToItem", e);
                return false;
            }
        }
    }
}
