/*
 * Builds decorative visuals onto Unity game objects for a handful of named prefabs. DressKitbash
 * picks the dressing by prefab name: the shield gets a disk and a glowing rune, while the other
 * three share the DressMechanism core and then add their own parts. Those parts come from vanilla
 * prefabs (via FirstVanilla and AttachVisual) or from procedural meshes. The helpers create child
 * objects that carry cached shared meshes (s_pipe, s_ironRing) and fresh copies of the s_mats
 * slots, and they call EnsureMats before indexing. The recolour passes rewrite Renderer.materials
 * and do nothing when NoGfx() is true. A separate helper sets a lit ember just above the anvil's
 * top.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaEngineer946
    {
        // ------------------------------------------------------------------
        // Strike ember: a small glowing sphere with a point light, set just
        // above the highest renderer of the anvil.
        // ------------------------------------------------------------------
        private static void AddStrikeEmber959(Transform root, Transform anvil)
        {
            // A null root returns at once, and so does a root that already has a child named
            // MR959_ZarUderzenia, so repeated calls add only one ember.
            if (root == null) return;
            if (root.Find("MR959_ZarUderzenia") != null) return;

            // Fallback height in root-local units, used when no renderer qualifies or the bounds
            // scan throws.
            float anvilTopY = 0.88f;
            try
            {
                // Scans the anvil when one is given, otherwise the whole root; the true argument
                // includes inactive children.
                Transform src = anvil != null ? anvil : root;
                float maxY = float.MinValue;
                foreach (Renderer r in src.GetComponentsInChildren<Renderer>(true))
                {
                    // Disabled renderers and particle renderers are skipped, so particle bounds
                    // never lift the ember.
                    if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                    if (r.bounds.max.y > maxY) maxY = r.bounds.max.y;
                }
                // maxY is still float.MinValue only when every renderer was filtered out. The
                // world-space top is mapped into root space at root's own x and z; e.g. a root at
                // world y 2 with identity rotation and unit scale and maxY 2.9 gives a local y of
                // 0.9.
                if (maxY > float.MinValue)
                    anvilTopY = root.InverseTransformPoint(new Vector3(root.position.x, maxY, root.position.z)).y;
            }
            catch (Exception e) { MagiaLog.Site("Engineer959.EmberY", e); }

            // CreatePrimitive returns a sphere that comes with a collider and a default-material
            // MeshRenderer.
            GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            glow.name = "MR959_ZarUderzenia";
            try
            {
                // The primitive's collider is removed immediately rather than at end of frame, so
                // the ember has no collision from its first frame.
                Collider col = glow.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
            }
            catch (Exception e) { MagiaLog.Site("Engineer959.EmberCol", e); }
            glow.transform.SetParent(root, false);
            // 0.05 above the measured top; the unit-diameter primitive scaled by 0.035 becomes a
            // bead 0.035 root-local units across.
            glow.transform.localPosition = new Vector3(0f, anvilTopY + 0.05f, 0f);
            glow.transform.localScale = Vector3.one * 0.035f;

            // If neither shader is found, the sphere keeps the primitive's default material and
            // only the light and component are added.
            Shader sh = Shader.Find("Legacy Shaders/VertexLit") ?? Shader.Find("Unlit/Color");
            if (sh != null)
            {
                Material m = new Material(sh) { name = "MR959_zar" };
                Color c = new Color(1f, 0.42f, 0.1f, 1f);
                // Each colour is written only if the chosen shader exposes that property, so the
                // same code serves both fallback shaders.
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", c * 1.6f);
                if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", c * 2f); m.EnableKeyword("_EMISSION"); }
                MeshRenderer mr = glow.GetComponent<MeshRenderer>();
                if (mr != null) mr.sharedMaterial = m;
            }

            // A short-range, low-intensity, shadowless point light.
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.48f, 0.14f);
            light.range = 0.45f;
            light.intensity = 0.4f;
            light.shadows = LightShadows.None;
            // The check keeps a single MagiaKowadloZar959 on the ember.
            if (glow.GetComponent<MagiaKowadloZar959>() == null) glow.AddComponent<MagiaKowadloZar959>();
        }

        // ------------------------------------------------------------------
        // Dispatcher
        // ------------------------------------------------------------------
        internal static void DressKitbash(GameObject go, string prefab)
        {
            // The shield is tested before HideBowParts, so the shield never passes through it. Any
            // other name does run HideBowParts, and an unmatched name stops there with nothing
            // else added.
            if (go == null) return;

            // The names are compared by exact, case-sensitive string equality.
            if (prefab == "MR_TarczaThurisaz") { DressTarcza(go); return; }

            HideBowParts(go);

            if (prefab == "MR_Zadlo") { DressZadlo(go); return; }
            if (prefab == "MR_Szronnica") { DressSzronnica(go); return; }
            if (prefab == "MR_Roj") { DressRoj(go); }
        }

        private static void DressTarcza(GameObject go)
        {
            HideVanilla(go);
            Transform t = go.transform;

            // When FirstVanilla finds nothing, the shield gets only the rune inlay.
            GameObject viz = FirstVanilla(ShieldVisualPrefabs);
            if (viz != null)
            {
                GameObject diskViz = AttachVisual(t, "MR946_TarczaOkragla", viz,
                    new Vector3(0f, 0.50f, 0f), Quaternion.identity, Vector3.one, false);
                if (diskViz != null) DarkSteelBlit(diskViz);
            }

            // The inlay sits 0.1 forward of the disk's centre height, and it gets Eng946RuneGlow
            // only when PlaceInlay returns an object.
            GameObject rune = PlaceInlay(t, 16, new Vector3(0f, 0.5f, 0.1f), Quaternion.identity, 0.7f, false);
            if (rune != null) rune.AddComponent<Eng946RuneGlow>();
        }

        /// <summary>
        /// The striking mechanism: a capsule core shell between iron bands,
        /// with rivet rings at two heights and an outer hoop.
        /// </summary>
        private static void DressMechanism(Transform t)
        {
            if (t != null) TrimStockMaxY(t.gameObject, AnvilScale);
            // The mechanism parts are grouped under one container with t's layer, so that
            // ForgeMetalBlit below gets only this container and not the stock object.
            GameObject root = new GameObject("MR946_Komora") { layer = t.gameObject.layer };
            root.transform.SetParent(t, false);
            Transform m = root.transform;

            // The shell is centred at y 0.80. The bands at 0.62 and 0.98 sit 0.18 either side of
            // it, the outer cradle hoops at 0.54 and 1.06 sit 0.26 either side, and the six-rivet
            // rings use the band heights at a radius of 0.122, just outside the 0.116 bands.
            AddCapsuleShell(m, "MR946_KomoraKorpus", new Vector3(0f, 0.80f, 0f),
                0.11f, 0.36f, new Vector3(1.0f, 1.0f, 0.84f));
            AddMetalHoop(m, "MR946_OkucieTyl", new Vector3(0f, 0.62f, 0f), 0.116f, 0.015f, new Vector3(1.0f, 1.0f, 0.86f));
            AddMetalHoop(m, "MR946_OkuciePrzod", new Vector3(0f, 0.98f, 0f), 0.116f, 0.015f, new Vector3(1.0f, 1.0f, 0.86f));
            AddMetalHoop(m, "MR946_KolebTyl", new Vector3(0f, 0.54f, 0f), 0.102f, 0.018f, new Vector3(1.0f, 1.0f, 0.88f));
            AddMetalHoop(m, "MR946_KolebPrzod", new Vector3(0f, 1.06f, 0f), 0.104f, 0.018f, new Vector3(1.0f, 1.0f, 0.88f));
            AddShellRivets(m, 0.62f, 0.122f, 6, 0.84f);
            AddShellRivets(m, 0.98f, 0.122f, 6, 0.84f);
            ForgeMetalBlit(root);

            // The hoop is parented to t rather than to the container, so it is left out of the
            // ForgeMetalBlit pass.
            AttachHoop(t, new Vector3(0f, 0.90f, 0f), 2.15f);
        }

        /// <summary>Sting: vanilla mandible fangs + slim needle + venom talismans.</summary>
        private static void DressZadlo(GameObject go)
        {
            Transform t = go.transform;
            DressMechanism(t);  // forge half + iron bands

            GameObject jaw = FirstVanilla(MandiblePrefabs);
            if (jaw != null)
            {
                // The fangs come from the first vanilla mandible prefab found and are tipped 90
                // degrees about x. They are trimmed and darkened only if AttachVisual returns an
                // object.
                GameObject viz = AttachVisual(t, "MR946_Zuwaczki", jaw,
                    new Vector3(0f, 0.92f, 0.02f), Quaternion.Euler(90f, 0f, 0f),
                    new Vector3(0.36f, 0.36f, 0.36f), true);
                if (viz != null)
                {
                    ApplyTrim(viz, 0, -0.22f, 0.22f);
                    ApplyTrim(viz, 2, -0.50f, 0.08f);
                    DarkChitinBlit(viz);
                }
            }

            GameObject needle = FirstVanilla(NeedlePrefabs);
            if (needle != null)
            {
                // The needle is tipped -90 degrees about x at y 1.16, above the 1.06 front cradle
                // hoop.
                GameObject tip = AttachVisual(t, "MR946_LufaZadlo", needle,
                    new Vector3(0f, 1.16f, 0f), Quaternion.Euler(-90f, 0f, 0f),
                    new Vector3(0.38f, 0.38f, 0.38f), true);
                if (tip != null) DarkChitinBlit(tip);
            }

            // Four wings in all: one per side for each of indices 0 and 1.
            AddSlimWing(t, true, 0);
            AddSlimWing(t, false, 0);
            AddSlimWing(t, true, 1);
            AddSlimWing(t, false, 1);

            AddVenomVial(t);
        }

        /// <summary>
        /// Chilling barrage: forge core + vanilla crystal focus + crystal arms on both sides,
        /// two short braces, and a pale frost string sagging between the sides.
        /// </summary>
        private static void DressSzronnica(GameObject go)
        {
            Transform t = go.transform;
            // DressMechanism runs first here, and then TrimStockMaxY is called again with 1.0,
            // after the AnvilScale call inside DressMechanism.
            DressMechanism(t);
            TrimStockMaxY(go, 1.0f);

            GameObject focus = FirstVanilla(CrystalPrefabs);
            if (focus != null)
            {
                KeepYAndSit(AttachVisual(t, "MR946_Wylot", focus,
                    new Vector3(0f, 0.80f, 0.03f), Quaternion.Euler(0f, 0f, 8f),
                    new Vector3(0.70f, 0.28f, 0.70f), true), 1.28f);
            }

            AddCrystalArm(t, "MR946_RamieL", true);
            AddCrystalArm(t, "MR946_RamieP", false);
            // The braces are mirror images, at x ±0.06 and tilted ±55 degrees about z; mat 1
            // selects the same slot the plates use.
            AddPipe(t, "MR946_OkucieL", new Vector3(-0.06f, 0.98f, 0f),
                Quaternion.Euler(0f, 0f, 55f), new Vector3(0.042f, 0.10f, 0.042f), mat: 1);
            AddPipe(t, "MR946_OkucieP", new Vector3(0.06f, 0.98f, 0f),
                Quaternion.Euler(0f, 0f, -55f), new Vector3(0.042f, 0.10f, 0.042f), mat: 1);

            // The ends sit at x ±0.5 and y 1.06, with the control point at y 0.88. The curve's
            // midpoint is 0.25·1.06 + 0.5·0.88 + 0.25·1.06 = 0.97, so the string sags only halfway
            // toward the control point, and its midpoint z is 0.005.
            AttachFrostString(t, new Vector3(-0.5f, 1.06f, -0.03f),
                new Vector3(0.5f, 1.06f, -0.03f), new Vector3(0f, 0.88f, 0.04f));
        }
        /// <summary>
        /// Anger of the swarm: forge core + a drum head + a ring of identical iron barrels
        /// held by two iron hoops.
        /// </summary>
        private static void DressRoj(GameObject go)
        {
            Transform t = go.transform;
            // Unlike DressSzronnica, the trim comes before DressMechanism, which then trims again
            // with the same AnvilScale.
            TrimStockMaxY(go, AnvilScale);
            DressMechanism(t);

            GameObject drum = FirstVanilla(DrumPrefabs);
            if (drum != null)
            {
                // Drum head; its wood parts are hidden.
                GameObject dv = AttachVisual(t, "MR946_Beben", drum,
                    new Vector3(0f, 0.78f, 0f), Quaternion.identity,
                    new Vector3(0.58f, 0.42f, 0.58f), false);
                // The drum is flattened to 0.42 in y against 0.58 across before HideWoodParts runs
                // on it.
                if (dv != null) HideWoodParts(dv);
            }

            // Ring of 6 iron barrels.
            const int count = 6;
            const float ringR = 0.090f;
            for (int i = 0; i < count; i++)
            {
                // The step is 2π/6, or 60 degrees. Barrel 0 sits at (0.09, 1.14, 0) and barrel 1
                // at (0.045, 1.14, 0.078); the names run from MR946_Lufa0 to MR946_Lufa5.
                float a = i * (Mathf.PI * 2f / count);
                Vector3 p = new Vector3(Mathf.Cos(a) * ringR, 1.14f, Mathf.Sin(a) * ringR);
                AddIronBarrel(t, "MR946_Lufa" + i, p, 0.54f, 0.034f);
            }
            // Iron hoops around the barrel ring.
            AddMetalHoop(t, "MR946_LufaObręczA", new Vector3(0f, 1.28f, 0f), 0.128f, 0.011f, Vector3.one);
            AddMetalHoop(t, "MR946_LufaObręczB", new Vector3(0f, 1.56f, 0f), 0.128f, 0.011f, Vector3.one);
        }

        // ------------------------------------------------------------------
        // Pipe / part / mat
        // ------------------------------------------------------------------

        private static void AddPlate(Transform parent, string name, Vector3 pos, Vector3 size)
        {
            // Each plate gets its own copy of material slot 1, named after the plate, so tinting
            // one plate never alters s_mats[1] or any other plate.
            GameObject p = new GameObject(name) { layer = parent.gameObject.layer };
            p.transform.SetParent(parent, false);
            p.transform.localPosition = pos;
            p.transform.localRotation = Quaternion.identity;
            p.transform.localScale = size;
            p.AddComponent<MeshFilter>().sharedMesh = IronBoxMesh();
            Renderer r = p.AddComponent<MeshRenderer>();
            EnsureMats();
            r.sharedMaterial = new Material(s_mats[1]) { name = name + "Mat" };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        /// <summary>Thin planar membrane card.</summary>
        private static void AddWingCard(Transform parent, string name, Vector3 pos, Vector3 size)
        {
            // Built like AddPlate, except that MakeMembrane then swaps the copy for a translucent
            // one and shadows are turned off.
            GameObject w = new GameObject(name);
            w.layer = parent.gameObject.layer;
            w.transform.SetParent(parent, false);
            w.transform.localPosition = pos;
            w.transform.localRotation = Quaternion.identity;
            w.transform.localScale = size;
            w.AddComponent<MeshFilter>().sharedMesh = IronBoxMesh();
            Renderer r = w.AddComponent<MeshRenderer>();
            EnsureMats();
            r.sharedMaterial = new Material(s_mats[1]) { name = name + "Mat" };
            MakeMembrane(w);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>Uncapped unit tube along local Y (radius 1, height 1).</summary>
        private static Mesh PipeMesh()
        {
            // Built once and kept in s_pipe; every pipe and accent shares this one mesh, so
            // editing it would change all of them.
            if (s_pipe != null) return s_pipe;

            const int seg = 14;
            var verts = new List<Vector3>(seg * 2 + 2);
            var normals = new List<Vector3>(seg * 2 + 2);
            var uv = new List<Vector2>(seg * 2 + 2);
            var tris = new List<int>(seg * 6);
            // i runs to seg inclusive, giving 15 columns and 30 vertices; the last column repeats
            // the first column's position with u = 1, so the texture wraps without a seam.
            for (int i = 0; i <= seg; i++)
            {
                float a = i * (Mathf.PI * 2f / seg);
                float x = Mathf.Cos(a), z = Mathf.Sin(a);
                // Normals are horizontal and radial, and the tube has no end caps.
                verts.Add(new Vector3(x, 0f, z)); normals.Add(new Vector3(x, 0f, z)); uv.Add(new Vector2((float)i / seg, 0f));
                verts.Add(new Vector3(x, 1f, z)); normals.Add(new Vector3(x, 0f, z)); uv.Add(new Vector2((float)i / seg, 1f));
            }
            for (int i = 0; i < seg; i++)
            {
                int b = i * 2;
                // Two triangles per column pair, giving 14 quads and 84 indices, which matches the
                // seg * 6 capacity.
                tris.Add(b + 0); tris.Add(b + 2); tris.Add(b + 1);
                tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
            }
            Mesh m = new Mesh { name = "MR946_Rura" };
            m.SetVertices(verts); m.SetNormals(normals); m.SetUVs(0, uv); m.triangles = tris.ToArray();
            m.RecalculateBounds();
            s_pipe = m;
            return s_pipe;
        }

        /// <summary>Tube along local Y from origin to (0,1,0), scaled by <paramref name="scale"/>.</summary>
        private static GameObject AddPipe(Transform parent, string name, Vector3 pos, Quaternion rot,
                                          Vector3 scale, int mat)
        {
            GameObject p = new GameObject(name) { layer = parent.gameObject.layer };
            p.transform.SetParent(parent, false);
            p.transform.localPosition = pos;
            p.transform.localRotation = rot;
            p.transform.localScale = scale;
            p.AddComponent<MeshFilter>().sharedMesh = PipeMesh();
            Renderer r = p.AddComponent<MeshRenderer>();
            EnsureMats();
            int mi = mat;
            // An out-of-range slot such as -1 falls back to slot 1 instead of throwing.
            if (mi < 0 || mi >= s_mats.Length) mi = 1;
            Material cached = s_mats[mi];
            // Wood material slot gets a warm tint.
            Material m = new Material(cached) { name = name + "Mat" };
            // Slot 4 gets a warm tint with no emission; both smoothness property names are set, so
            // shaders using either name get 0.48.
            if (mi == 4 /* wood */)
            {
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.78f, 0.46f, 0.24f, 1f));
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.72f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.48f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.48f);
            }
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return p;
        }

        // ---- frost string -----------

        private static void AttachFrostString(Transform parent, Vector3 a, Vector3 b, Vector3 mid)
        {
            // Twelve samples give t steps of 1/11, with the ends landing exactly on a and b.
            const int n = 12;   // samples along the quadratic sag curve
            var pts = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)(n - 1), u = 1f - t;
                // Quadratic Bézier: mid is a control point that pulls the curve toward it without
                // lying on it.
                pts[i] = u * u * a + 2f * u * t * mid + t * t * b;
            }
            GameObject go = new GameObject("MR946_Cieciva") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            // Eight vertices per ring over 12 rings make 96 vertices, and the 11 spans make 528
            // triangle indices; a new mesh is built on every call.
            go.AddComponent<MeshFilter>().sharedMesh = TubeAlong(pts, 0.0075f, 8);
            Renderer r = go.AddComponent<MeshRenderer>();
            EnsureMats();
            // A copy of slot 9 in pale blue with 0.85 alpha; whether the alpha shows depends on
            // that slot's shader.
            Material m = new Material(s_mats[9]) { name = "MR946_CiecivaMat" };
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.75f, 0.92f, 1f, 0.85f));
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.35f, 0.65f, 0.95f)); }
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Segmented tube along a polyline: each cross-ring is perpendicular to the local
        /// tangent (central differences, one-sided at the endpoints), normals are radial outward.
        /// </summary>
        private static Mesh TubeAlong(Vector3[] pts, float radius, int seg)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            for (int p = 0; p < pts.Length; p++)
            {
                // Tangent from neighbouring points (endpoints one-sided).
                Vector3 tg;
                // Needs at least two points, because pts[1] is read for the first ring.
                if (p == 0) tg = pts[1] - pts[0];
                else if (p == pts.Length - 1) tg = pts[p] - pts[p - 1];
                else tg = pts[p + 1] - pts[p - 1];
                // Coincident neighbours give a zero tangent, which falls back to up so that
                // Normalize and the cross products stay defined.
                if (tg.sqrMagnitude < 1e-8f) tg = Vector3.up;
                tg.Normalize();
                // The helper axis switches to right when the tangent is near vertical, keeping the
                // cross product away from zero. nx and ny are then perpendicular to the tangent
                // and to each other.
                Vector3 nx = Vector3.Cross(tg, Mathf.Abs(tg.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 ny = Vector3.Cross(tg, nx).normalized;
                // The index of this ring's first vertex, used when stitching it to the previous
                // ring.
                int ring = verts.Count;
                for (int i = 0; i < seg; i++)
                {
                    float ang = i * (Mathf.PI * 2f / seg);
                    Vector3 dir = nx * Mathf.Cos(ang) + ny * Mathf.Sin(ang);
                    verts.Add(pts[p] + dir * radius);
                    normals.Add(dir);
                }
                if (p > 0)
                {
                    // The ring before starts seg vertices back. j wraps the last segment onto the
                    // first, so there is no duplicate seam vertex and no UVs, unlike PipeMesh, and
                    // the ends stay open.
                    int prev = ring - seg;
                    for (int i = 0; i < seg; i++)
                    {
                        int j = (i + 1) % seg;
                        tris.Add(prev + i); tris.Add(ring + i); tris.Add(prev + j);
                        tris.Add(prev + j); tris.Add(ring + i); tris.Add(ring + j);
                    }
                }
            }
            Mesh m = new Mesh { name = "MR946_CiecivaMesh" };
            m.SetVertices(verts); m.SetNormals(normals); m.triangles = tris.ToArray();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Small jewel bead.</summary>
        private static void AttachAccent(Transform parent, Vector3 pos, float radius,
                                         Color col, Color emis)
        {
            GameObject g = new GameObject("MR946_Jad") { layer = parent.gameObject.layer };
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = Vector3.one * (radius * 2f);
            g.AddComponent<MeshFilter>().sharedMesh = PipeMesh();
            // The tube is radius wide and 1.6 × radius long. The 90-degree turn about z carries
            // its local +y axis to -x, so the bead extends from pos toward -x.
            g.transform.localScale = new Vector3(radius, radius * 1.6f, radius);
            g.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            Renderer r = g.AddComponent<MeshRenderer>();
            EnsureMats();
            // A copy of slot 7, given the caller's colour and emission.
            Material m = new Material(s_mats[7]) { name = "MR946_JadMat" };
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emis); }
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>Local-space mesh merge (same vertex space, one material).</summary>
        private static Mesh CombineMeshes(Mesh a, Mesh b)
        {
            // A null input returns the other mesh, and two nulls return null. If
            // MagiaMeshRead951.Skip flags either mesh, a is returned uncombined.
            if (a == null) return b;
            if (b == null) return a;
            if (MagiaMeshRead951.Skip(a, "CombineMeshes") || MagiaMeshRead951.Skip(b, "CombineMeshes")) return a;
            try
            {
                var v = new List<Vector3>(a.vertices); v.AddRange(b.vertices);
                var n = new List<Vector3>();
                // Normals are kept only when both meshes have one per vertex; otherwise they are
                // recalculated below. UVs follow the same all-or-nothing rule, and without them
                // the result has no UVs.
                if (a.normals != null && a.normals.Length == a.vertexCount) n.AddRange(a.normals);
                else { n.Clear(); }
                bool normBoth = n.Count == a.vertexCount && b.normals != null && b.normals.Length == b.vertexCount;
                if (normBoth) n.AddRange(b.normals);
                var uv = new List<Vector2>();
                bool uvBoth = a.uv != null && a.uv.Length == a.vertexCount && b.uv != null && b.uv.Length == b.vertexCount;
                if (uvBoth) { uv.AddRange(a.uv); uv.AddRange(b.uv); }
                // Triangles from every submesh of a are flattened into one list. b's indices are
                // shifted by a's vertex count, so with a 24-vertex a, b's index 0 becomes 24.
                var t = new List<int>(a.triangles);
                int off = a.vertexCount;
                int[] tb = b.triangles;
                for (int i = 0; i < tb.Length; i++) t.Add(tb[i] + off);
                var m = new Mesh { name = a.name + "_comb" };
                m.SetVertices(v);
                if (normBoth) m.SetNormals(n);
                if (uvBoth) m.SetUVs(0, uv);
                m.triangles = t.ToArray();
                if (!normBoth) m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }
            catch (Exception e) { MagiaLog.Site("Engineer946.Combine", e); return a; }
        }

        /// <summary>Dark chitin overlay on instanced materials.</summary>
        private static void DarkChitinBlit(GameObject go)
        {
            if (go == null || NoGfx()) return;
            // The recolour works on instances from r.materials, and each instance is copied again,
            // so the prefab's shared materials stay as they were.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                Material[] ms;
                try { ms = r.materials; } catch (Exception e) { MagiaLog.Site("Engineer946.ChitinMats", e); continue; }
                if (ms == null) continue;
                for (int i = 0; i < ms.Length; i++)
                {
                    Material mat = ms[i];
                    if (mat == null) continue;
                    Material b = new Material(mat) { name = "MR946_Chityna" };
                    if (b.HasProperty("_Color")) b.SetColor("_Color", new Color(0.18f, 0.12f, 0.08f, 1f));
                    if (b.HasProperty("_EmissionColor")) b.SetColor("_EmissionColor", Color.black);
                    try
                    {
                        // Only a _MainTex that is a Texture2D is recoloured. The pixels are
                        // written into whatever BlitReadable returns, and that texture is then
                        // assigned to the copy.
                        Texture2D tex = b.HasProperty("_MainTex") ? b.GetTexture("_MainTex") as Texture2D : null;
                        if (tex != null)
                        {
                            Texture2D rt = BlitReadable(tex);
                            if (rt != null)
                            {
                                Color32[] px = rt.GetPixels32();
                                for (int p = 0; p < px.Length; p++)
                                {
                                    Color32 c = px[p];
                                    // Integer luminance with weights summing to 100, so white
                                    // gives l = 255; the red, green and blue channels then scale
                                    // to 96, 61 and 40, and alpha is kept.
                                    int l = (c.r * 30 + c.g * 59 + c.b * 11) / 100;
                                    // Mid grey (128,128,128) gives l = 128 and then (48, 30, 20),
                                    // because integer division truncates 48.64, 30.72 and 20.48.
                                    int cr = (l * 38) / 100, cg = (l * 24) / 100, cb = (l * 16) / 100;
                                    px[p] = new Color32((byte)cr, (byte)cg, (byte)cb, c.a);
                                }
                                // Apply(false, false) skips mipmap regeneration and keeps the
                                // texture readable.
                                rt.SetPixels32(px); rt.Apply(false, false);
                                b.SetTexture("_MainTex", rt);
                            }
                        }
                    }
                    catch (Exception e) { MagiaLog.Site("Engineer946.ChitinTex", e); }
                    // The copy is stored even when the texture step threw, so the flat dark tint
                    // still applies.
                    ms[i] = b;
                }
                r.materials = ms;
            }
        }

        /// <summary>Translucent tan membrane (alpha-blended).</summary>
        private static void MakeMembrane(GameObject go)
        {
            // Unlike the steel and chitin passes, this pass also changes disabled renderers.
            if (go == null || NoGfx()) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Material[] ms;
                try { ms = r.materials; } catch (Exception e) { MagiaLog.Site("Engineer946.WingMats", e); continue; }
                if (ms == null) continue;
                for (int i = 0; i < ms.Length; i++)
                {
                    Material mat = ms[i];
                    if (mat == null) continue;
                    Material b = new Material(mat) { name = "MR946_Blona" };
                    Color memb = new Color(0.72f, 0.64f, 0.48f, 0.62f);
                    if (b.HasProperty("_Color")) b.SetColor("_Color", memb);
                    // _Mode 2 is the Standard shader's Fade mode. The blend pair SrcAlpha /
                    // OneMinusSrcAlpha with ZWrite off and the _ALPHABLEND_ON keyword gives
                    // ordinary alpha blending at the 0.62 alpha set above.
                    if (b.HasProperty("_Mode")) b.SetFloat("_Mode", 2f);
                    b.SetInt("_SrcBlend", 5);                                  // SrcAlpha
                    b.SetInt("_DstBlend", 10);
                    b.SetInt("_ZWrite", 0);
                    b.DisableKeyword("_ALPHATEST_ON");
                    b.EnableKeyword("_ALPHABLEND_ON");
                    b.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    // The Transparent queue (3000) draws the membrane after opaque geometry, so
                    // the geometry behind it shows through.
                    b.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    if (b.HasProperty("_EmissionColor")) b.SetColor("_EmissionColor", Color.black);
                    ms[i] = b;
                }
                r.materials = ms;
            }
        }

        // ------------------------------------------------------------------
        // Dark steel blit.
        // Renderer.materials INSTANCES only - the shared prefab materials stay untouched.
        // ------------------------------------------------------------------

        /// <summary>Grafit look with a steel grey-blue bias.</summary>
        private static void DarkSteelBlit(GameObject go)
        {
            if (go == null || NoGfx()) return;
            // One look is computed and reused for every material on every renderer.
            MagiaBudowle938Rules.Look look = MagiaBudowle938Rules.GrafitLook(0.85f, "Srebrne", 0.55f);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                Material[] ms;
                try { ms = r.materials; } catch (Exception e) { MagiaLog.Site("Engineer946.SteelMats", e); continue; }
                if (ms == null) continue;
                bool changed = false;
                for (int i = 0; i < ms.Length; i++)
                {
                    // GrafitMaterial may return null, and that slot is then left as it was.
                    Material m = GrafitMaterial(ms[i], look);
                    if (m == null) continue;
                    if (m.HasProperty("_Color"))
                    {
                        // Grey-blue bias on the base colour.
                        Color c = m.GetColor("_Color");
                        // Mid grey 0.5 becomes (0.275, 0.29, 0.35), darker overall and tilted
                        // toward blue, while alpha is kept.
                        m.SetColor("_Color", new Color(c.r * 0.55f, c.g * 0.58f, c.b * 0.70f, c.a));
                    }
                    ms[i] = m;
                    changed = true;
                }
                // The array is written back only when at least one slot was converted.
                if (changed) r.materials = ms;
            }
        }

        // ------------------------------------------------------------------
        // Rings / iron helpers
        // ------------------------------------------------------------------
        private static Mesh IronRingMesh()
        {
            // Built on first use and kept in s_ironRing, so all iron rings share one mesh.
            if (s_ironRing != null) return s_ironRing;
            s_ironRing = ToUnity(MagiaEngineer946Geom.EnergyHoop(1f, 0.22f, 28), "MR946_ZelaznaObrecz");
            return s_ironRing;
        }

        /// <summary>Four-bar square frame (hw/hd half-extents).</summary>
        private static void AddIronFrame(Transform parent, float y, float hw, float hd, float thick, float hh)
        {
            // The front and back bars at z = ±hd span 2·hw + thick, so they cover the corners. The
            // side bars at x = ±hw span only 2·hd and fit between them. For example, hw 0.1 and
            // thick 0.02 give front bars 0.22 long.
            AddIronBar(parent, new Vector3(0f, y, hd), new Vector3(hw * 2f + thick, hh, thick));
            AddIronBar(parent, new Vector3(0f, y, -hd), new Vector3(hw * 2f + thick, hh, thick));
            AddIronBar(parent, new Vector3(hw, y, 0f), new Vector3(thick, hh, hd * 2f));
            AddIronBar(parent, new Vector3(-hw, y, 0f), new Vector3(thick, hh, hd * 2f));
        }
    }
}
