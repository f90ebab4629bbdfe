/*
 * Builds decorative crystal props under a given parent transform: a single faceted crystal, a
 * fanned cluster, a rock with a cluster growing from it, and a geode bowl of rocks with crystals
 * pointing inward. The public entry points return at once on a null root, and the larger shapes
 * are built from AttachOne and Rock, so placement, tilt and material rules live in those two.
 * Meshes and materials are made on first use and kept in static caches shared by all props, so
 * editing a cached mesh or material reaches every prop that uses it. ForcePurple and LogGeode work
 * on an already built hierarchy by matching renderer object names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // 0.40.944: wygląd kryształów-dekoracji: pojedynczy słup, kępa, głaz z kryształami i geoda
    // (skalna misa z wyściółką); szkło przez MagiaShader949 (bez InternalErrorShader).
    internal static class MagiaKrysztalLook944
    {
        /// <summary>
        /// Prism meshes keyed by side count; only 6 is requested here.
        /// </summary>
        private static readonly Dictionary<int, Mesh> s_prisms = new Dictionary<int, Mesh>();
        /// <summary>
        /// Shared rock mesh; RockLump builds it once.
        /// </summary>
        private static Mesh s_lump;

        /// <summary>Jeden kryształ w at: graniastosłup z ostrym czubkiem, pochylenie i wysokość z seed.</summary>
        internal static Transform AttachOne(Transform root, Color glass, Color emit, float s, Vector3 at, int seed)
        {
            if (root == null) return null;
            // The same seed always gives the same tilt and height, so rebuilt props look
            // identical.
            var rnd = new System.Random(seed * 7919 + 944);
            var go = new GameObject("MR944_Krysztal");
            go.transform.SetParent(root, false);
            go.transform.localPosition = at;
            // Tilts up to 12 degrees either way around X and Z, with any turn around Y.
            go.transform.localRotation = Quaternion.Euler((float)(rnd.NextDouble() * 24 - 12), (float)(rnd.NextDouble() * 360), (float)(rnd.NextDouble() * 24 - 12));
            // Height runs from 0.55 to 1.0 times s, while the width stays at 0.32 times s.
            float h = (0.55f + 0.45f * (float)rnd.NextDouble()) * s;
            go.transform.localScale = new Vector3(s * 0.32f, h, s * 0.32f);
            go.AddComponent<MeshFilter>().sharedMesh = Prism(6);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Glass(glass, emit);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>Kępa n kryształów wokół at, wyższe w środku.</summary>
        internal static void AttachCluster(Transform root, Color glass, Color emit, float s, Vector3 at, int n)
        {
            if (root == null) return;
            // Math.Max keeps at least one crystal, so n of 0 or less still plants the central one.
            for (int i = 0; i < Math.Max(1, n); i++)
            {
                // The first crystal sits at at itself. Later ones step 2.39996 rad further around
                // each time, at a radius that cycles through 0.12, 0.17 and 0.22 times s.
                float a = i * 2.39996f, r = i == 0 ? 0f : s * (0.12f + 0.05f * (i % 3));
                var p = at + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                // Example: i=0 is full size s, then i=1..4 get 0.68, 0.76, 0.84 and 0.6 times s.
                // Seeds i+1 keep every cluster's tilts the same.
                var t = AttachOne(root, glass, emit, s * (i == 0 ? 1f : 0.6f + 0.08f * (i % 4)), p, i + 1);
                // This replaces AttachOne's random tilt for outer crystals. Euler(90,0,0) turns
                // the prism's Y axis onto the look direction, so each crystal leans out and up
                // along (cos a, 2.2, sin a).
                if (t != null && i > 0) t.localRotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(a), 2.2f, Mathf.Sin(a))) * Quaternion.Euler(90f, 0f, 0f);
            }
        }

        /// <summary>Głaz z wyrastającymi kryształami.</summary>
        internal static void AttachGlaz(Transform root, Color glass, Color emit, float s, bool small)
        {
            if (root == null) return;
            // The small variant is the same shape at 0.6 scale.
            PlantGlaz954(root.transform, glass, emit, s * (small ? 0.6f : 1f));
        }

        // Głaz (bryła skały) i kępa własnych kryształów wyrastająca z jego boku.
        private static void PlantGlaz954(Transform root, Color glass, Color emit, float s)
        {
            Rock(root, "MR944_Glaz", Vector3.zero, new Vector3(1.1f, 0.7f, 0.9f) * s, null);
            // The cluster of five crystals at 0.7 scale grows from an upper side of the rock.
            AttachCluster(root, glass, emit, s * 0.7f, new Vector3(0.15f, 0.45f, 0f) * s, 5);
        }

        /// <summary>Geoda: skalna misa (wyściółka) z kryształami do środka; mini = mała geoda.</summary>
        internal static void AttachGeode(Transform root, Color glass, Color emit, float s, bool mini)
        {
            if (root == null) return;
            // A mini geode is 0.55 scale with six wall segments instead of nine.
            BuildGeode954(root.transform, glass, emit, s * (mini ? 0.55f : 1f), mini ? 6 : 9);
        }

        // Płytka misa: pierścień skał z ciemną wyściółką, kryształy ścian skierowane do środka,
        // kępa środka wyżej niż brzeg.
        private static void BuildGeode954(Transform root, Color glass, Color emit, float s, int ring)
        {
            // Example: s=1 puts wall rocks on a 0.9 radius and their crystals on 0.63.
            float baseR = 0.9f * s;
            Material lining = GeodeLining(glass);
            for (int i = 0; i < ring; i++)
            {
                float a = i * Mathf.PI * 2f / ring;
                Rock(root, "MR944_GeodaSciana", new Vector3(Mathf.Cos(a) * baseR, 0.1f * s, Mathf.Sin(a) * baseR), new Vector3(0.55f, 0.45f, 0.55f) * s, lining);
                var t = AttachOne(root, glass, emit, s * 0.5f, new Vector3(Mathf.Cos(a) * baseR * 0.7f, 0.15f * s, Mathf.Sin(a) * baseR * 0.7f), 40 + i);
                // Reverses the cluster lean: the axis points along (-cos a, 1.2, -sin a), toward
                // the bowl's center.
                if (t != null) t.localRotation = Quaternion.LookRotation(new Vector3(-Mathf.Cos(a), 1.2f, -Mathf.Sin(a))) * Quaternion.Euler(90f, 0f, 0f);
            }
            // Nine-segment geodes get five central crystals, six-segment ones get three.
            AttachCluster(root, glass, emit, s * 0.6f, Vector3.zero, ring > 6 ? 5 : 3);
        }

        // Ciemna wyściółka misy geody w odcieniu kryształu.
        private static Material GeodeLining(Color glass)
        {
            // Example: glass (1, 0, 1) gives a lining of (0.30, 0.16, 0.30). Each channel adds at
            // most 0.12 to a dark base.
            var c = new Color(0.18f + glass.r * 0.12f, 0.16f + glass.g * 0.12f, 0.18f + glass.b * 0.12f);
            // Unlike the shared s_rock material, a new lining material is made on every call.
            return MagiaShader949.NewLit(c, "Krysztal944.Wysciolka");
        }

        /// <summary>Fioletowa geoda: każdy kryształ (materiał szkła) w barwie fioletu.</summary>
        internal static void ForcePurple(GameObject root)
        {
            if (root == null) return;
            var purple = new Color(0.59f, 0.27f, 0.86f, 0.42f);
            foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Crystals are found only by the object name AttachOne gives them. Any other
                // renderer, such as the rocks, is left as it is.
                if (mr == null || !mr.name.StartsWith("MR944_Krysztal", StringComparison.Ordinal)) continue;
                var m = mr.sharedMaterial;
                // This changes the shared material from the s_glass cache. Every crystal built
                // with the same glass and emit colors changes with it, including ones outside this
                // root.
                if (m != null) m.color = purple;
            }
        }

        internal static void LogGeode(GameObject root, string prefab)
        {
            if (root == null) return;
            int crystals = 0, rocks = 0;
            foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Anything not named as a crystal counts as a rock.
                if (mr.name.StartsWith("MR944_Krysztal", StringComparison.Ordinal)) crystals++; else rocks++;
            }
            // MagiaLog.Once is keyed per prefab name.
            MagiaLog.Once("krysztal944.geoda." + prefab, "0.40.944: geoda " + prefab + ": kryształów " + crystals + ", skał " + rocks, BepInEx.Logging.LogLevel.Info);
        }

        private static readonly Dictionary<int, Material> s_glass = new Dictionary<int, Material>();

        private static Material Glass(Color col, Color emit)
        {
            // The key mixes the hashes of both colors as Color32, so colors that are equal after
            // 8-bit rounding share one material.
            int key = ((Color32)col).GetHashCode() ^ ((Color32)emit).GetHashCode() * 31;
            Material m;
            // The m != null check also catches a cached material that Unity has destroyed; that
            // case falls through and builds a new one.
            if (s_glass.TryGetValue(key, out m) && m != null) return m;
            // Świeży materiał kryształu (bez szarej tekstury); zapas: szkło oświetlane.
            m = MagiaShader949.NewCrystal954(col, "Krysztal944") ?? MagiaShader949.NewGlassLit(col, "Krysztal944");
            s_glass[key] = m;
            return m;
        }

        private static Material s_rock;

        private static void Rock(Transform root, string name, Vector3 at, Vector3 size, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = RockLump();
            var mr = go.AddComponent<MeshRenderer>();
            // The default rock material is made once, on the first rock that needs it.
            if (s_rock == null) s_rock = MagiaShader949.NewLit(new Color(0.32f, 0.30f, 0.29f), "Krysztal944.Skala");
            mr.sharedMaterial = mat ?? s_rock;
            // This must run after localScale is set, because the offset is computed in scaled
            // units.
            SitY0(mf);
        }

        /// <summary>Stawia bryłę spodem na Y 0 rodzica (przesunięcie o dół siatki w skali).</summary>
        private static void SitY0(MeshFilter mf)
        {
            if (mf == null || MagiaMeshRead951.Skip(mf.sharedMesh, "Krysztal.SitY0")) return;
            // Example: the rock mesh's bottom is at -0.2; with a Y scale of 0.7 the object moves
            // up by 0.14, so its underside rests at at.y.
            float minY = mf.sharedMesh.bounds.min.y * mf.transform.localScale.y;
            var p = mf.transform.localPosition;
            mf.transform.localPosition = new Vector3(p.x, p.y - minY, p.z);
        }

        /// <summary>Ściany z własnymi wierzchołkami (płaskie fasety, bez uśrednionych normalnych).</summary>
        private static Mesh FacetFrameOf(Mesh src)
        {
            // When MagiaMeshRead951.Skip reports the mesh, the source is returned without changes.
            if (MagiaMeshRead951.Skip(src, "Krysztal.FacetFrameOf")) return src;
            var v = src.vertices; var t = src.triangles;
            var nv = new Vector3[t.Length]; var nt = new int[t.Length];
            // Each triangle corner gets its own copy of the vertex. No vertex is then shared
            // between faces, so RecalculateNormals gives each face a flat normal.
            for (int i = 0; i < t.Length; i++) { nv[i] = v[t[i]]; nt[i] = i; }
            var m = new Mesh { name = src.name + "_fasety" };
            m.vertices = nv; m.triangles = nt; m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        // Bryła skały: spłaszczony ośmiościan.
        private static Mesh RockLump()
        {
            if (s_lump != null) return s_lump;
            // The six points are four at radius 0.5 on the horizontal plane, a top at 0.5 and a
            // shorter bottom at -0.2.
            var v = new[] { new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0f), new Vector3(0f, -0.2f, 0f), new Vector3(0f, 0f, 0.5f), new Vector3(0f, 0f, -0.5f) };
            var t = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 0, 4, 3, 4, 1, 3, 1, 5, 3, 5, 0, 3 };
            var m = new Mesh { name = "MR944_Skala" };
            m.vertices = v; m.triangles = t; m.RecalculateBounds();
            // Only the faceted copy is cached; the welded mesh m is used just as its source.
            s_lump = FacetFrameOf(m);
            return s_lump;
        }

        // Graniastosłup o n bokach, wysokość 1 (0,8 trzon + czubek).
        private static Mesh Prism(int n)
        {
            Mesh m;
            if (s_prisms.TryGetValue(n, out m) && m != null) return m;
            var v = new List<Vector3>(); var t = new List<int>();
            for (int i = 0; i < n; i++)
            {
                float a0 = i * Mathf.PI * 2f / n, a1 = (i + 1) * Mathf.PI * 2f / n;
                // The base ring lies at radius 0.5 on y 0, so with AttachOne's 0.32 width a
                // crystal is 0.32 s across.
                Vector3 b0 = new Vector3(Mathf.Cos(a0) * 0.5f, 0f, Mathf.Sin(a0) * 0.5f), b1 = new Vector3(Mathf.Cos(a1) * 0.5f, 0f, Mathf.Sin(a1) * 0.5f);
                Vector3 u0 = b0 + Vector3.up * 0.8f, u1 = b1 + Vector3.up * 0.8f, tip = Vector3.up;
                int k = v.Count;
                // Each side has its own four wall vertices plus three for its tip triangle, so
                // edges stay sharp. The base is left open.
                v.Add(b0); v.Add(b1); v.Add(u1); v.Add(u0);
                t.Add(k); t.Add(k + 3); t.Add(k + 2); t.Add(k); t.Add(k + 2); t.Add(k + 1);
                k = v.Count;
                v.Add(u0); v.Add(u1); v.Add(tip);
                t.Add(k); t.Add(k + 2); t.Add(k + 1);
            }
            m = new Mesh { name = "MR944_Graniastoslup" + n };
            // The mesh is stored under its side count; later calls with the same n get this mesh.
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            s_prisms[n] = m;
            return m;
        }
    }
}
