/*
 * Builds the menhir's visible model from the mesh data in MagiaMenhirGeom930 and makes the lit
 * materials for it. Apply is the entry point. For each of the three parts, Part finds or creates a
 * named child under the model, ToMesh turns the flat vertex data into a Unity Mesh, and one
 * material is assigned per submesh. The body gets stone, gold and graphite materials from
 * BodyMats, while the ring and crystal get the fallback. NewCrystalMat and SetCrystal recolour the
 * crystal from a pool value and a mode. Verify and Describe inspect the finished hierarchy for
 * self-tests and logs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // 0.40.930: bryła menhiru z kodu (MagiaMenhirGeom930: splot, pierścień, kryształ) i jego
    // materiały: kamień/złoto/grafit, kryształ w barwie trybu, aureola; wspólny materiał Lit.
    internal static class MagiaMenhirModel930
    {
        internal static readonly Color GoldColor = new Color(0.70f, 0.52f, 0.22f);
        internal static float Height { get { return MagiaMenhirGeom930.TopY; } }
        /// <summary>
        /// Each successful VlMat call overwrites this, so it names the shader of the most recently
        /// built material. It reads "?" until the first call.
        /// </summary>
        internal static string ShaderInfo = "?";

        /// <summary>
        /// The names are tried in this order, and the first shader found wins.
        /// </summary>
        private static readonly string[] LitShaders = { "Custom/Piece", "Custom/Lit", "Standard" };

        /// <summary>Materiał oświetlany: tekstura, barwa, połysk (spec jako kolor odbić), świecenie.</summary>
        internal static Material VlMat(string name, Texture tex, Color color, Color spec, float gloss, Color emission)
        {
            try
            {
                Shader sh = null;
                foreach (string s in LitShaders) { sh = Shader.Find(s); if (sh != null) break; }
                // When none of the listed shaders exists, the vertex-coloured material is used
                // instead. The HasProperty checks below then skip any property it lacks.
                Material m = sh != null ? new Material(sh) : MagiaWorldFx.VertexColored(color);
                if (m == null) return null;
                m.name = name;
                ShaderInfo = m.shader != null ? m.shader.name : "brak shadera";
                if (tex != null) m.mainTexture = tex;
                m.color = color;
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", Mathf.Clamp01(gloss));
                // Metallic is the mean of the spec colour's channels. For example, spec (1, 0.85,
                // 0.5) gives 2.35 / 3 ≈ 0.78.
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Clamp01((spec.r + spec.g + spec.b) / 3f));
                if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", spec);
                if (m.HasProperty("_EmissionColor"))
                {
                    m.SetColor("_EmissionColor", emission);
                    // The emission keyword is enabled only when some channel is above zero, so
                    // black emission leaves it off.
                    if (emission.maxColorComponent > 0f) m.EnableKeyword("_EMISSION");
                }
                return m;
            }
            catch (Exception e) { MagiaLog.Site("Menhir930.VlMat " + name, e); return null; }
        }

        /// <summary>Barwa kryształu: tryb (czerwony / żółty), jasność i alfa z puli.</summary>
        internal static Color CrystalTint(float pool, int mode)
        {
            float[] rgb = MagiaMenhirGeom930.CrystalRgb(mode);
            float b = MagiaMenhirGeom930.CrystalBright(pool);
            return new Color(rgb[0] * b, rgb[1] * b, rgb[2] * b, MagiaMenhirGeom930.CrystalAlpha(pool));
        }

        internal static Color HaloTint(int mode, float alpha)
        {
            float[] rgb = MagiaMenhirGeom930.CrystalRgb(mode);
            return new Color(rgb[0], rgb[1], rgb[2], Mathf.Clamp01(alpha));
        }

        internal static Material NewCrystalMat(float pool, int mode)
        {
            // The material is first created with black emission, and SetCrystal then sets both the
            // colour and the glow. This way creation and later updates use the same formula.
            Material m = VlMat("MR_MenhirKrysztalMat", null, CrystalTint(pool, mode), Color.white, 0.9f, Color.black);
            if (m == null) return null;
            SetCrystal(m, pool, mode);
            return m;
        }

        internal static void SetCrystal(Material m, float pool, int mode)
        {
            if (m == null) return;
            Color c = CrystalTint(pool, mode);
            m.color = c;
            float g = MagiaMenhirGeom930.CrystalGlow(pool);
            // The emission is the crystal tint scaled by CrystalGlow(pool), with alpha forced to
            // 1.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(c.r * g, c.g * g, c.b * g, 1f));
        }

        internal const string BodyName = "MR_MenhirSplot", RingName = "MR_MenhirPierscien", CrystalName = "MR_MenhirKrysztal";

        /// <summary>Buduje (albo odświeża) dzieci Model: splot, pierścień, kryształ; fallback dla braku materiałów.</summary>
        internal static void Apply(Transform model, Material fallback)
        {
            // Apply can run more than once. Part reuses existing children by name, so a repeat
            // call replaces their meshes and materials instead of adding duplicates.
            if (model == null) return;
            try
            {
                Part(model, BodyName, MagiaMenhirGeom930.Body(), Vector3.zero, BodyMats(fallback));
                // The ring and the crystal both sit at RingY, and only the ring is tilted about X
                // by RingTiltDeg.
                var ring = Part(model, RingName, MagiaMenhirGeom930.Ring(), new Vector3(0f, MagiaMenhirGeom930.RingY, 0f), new[] { fallback });
                if (ring != null) ring.localRotation = Quaternion.Euler(MagiaMenhirGeom930.RingTiltDeg, 0f, 0f);
                Part(model, CrystalName, MagiaMenhirGeom930.Crystal(), new Vector3(0f, MagiaMenhirGeom930.RingY, 0f), new[] { fallback });
            }
            catch (Exception e) { MagiaLog.Site("Menhir930.Apply", e); }
        }

        /// <summary>
        /// The order is stone, gold, graphite, and it must match the body's submesh order, because
        /// Part assigns materials by index. Only the stone reuses the fallback's texture. Each
        /// entry falls back to the fallback material when VlMat returns null.
        /// </summary>
        private static Material[] BodyMats(Material fallback)
        {
            var st = MagiaMenhirGeom930.StoneTint; var gt = MagiaMenhirGeom930.GoldTint; var gr = MagiaMenhirGeom930.GraphiteTint;
            Texture tex = fallback != null ? fallback.mainTexture : null;
            return new[]
            {
                VlMat("MR_MenhirKamien", tex, new Color(st[0], st[1], st[2]), new Color(0.03f, 0.03f, 0.03f), 0.08f, Color.black) ?? fallback,
                VlMat("MR_MenhirZloto", null, new Color(gt[0], gt[1], gt[2]), new Color(1f, 0.85f, 0.5f), 0.7f, Color.black) ?? fallback,
                VlMat("MR_MenhirGrafit", null, new Color(gr[0], gr[1], gr[2]), new Color(0.25f, 0.25f, 0.28f), 0.5f, Color.black) ?? fallback,
            };
        }

        private static Transform Part(Transform model, string name, MagiaMenhirGeom930.Part p, Vector3 at, Material[] mats)
        {
            // A null part returns null and that piece is skipped. Apply checks the ring for null
            // before rotating it.
            if (p == null) return null;
            Transform t = model.Find(name);
            if (t == null) { t = new GameObject(name).transform; t.SetParent(model, false); }
            t.localPosition = at;
            var mf = t.GetComponent<MeshFilter>() ?? t.gameObject.AddComponent<MeshFilter>();
            var mr = t.GetComponent<MeshRenderer>() ?? t.gameObject.AddComponent<MeshRenderer>();
            Mesh m = ToMesh(p);
            mf.sharedMesh = m;
            var use = new List<Material>();
            // Submesh i gets mats[i], and extra submeshes repeat the last material. For example,
            // the one-element array for the ring gives the fallback to every submesh. An empty
            // array gives nulls. The material count always equals subMeshCount, which Verify
            // checks.
            for (int i = 0; i < m.subMeshCount; i++) use.Add(mats.Length > 0 ? mats[Math.Min(i, mats.Length - 1)] : null);
            mr.sharedMaterials = use.ToArray();
            mr.shadowCastingMode = ShadowCastingMode.On;
            return t;
        }

        private static Mesh ToMesh(MagiaMenhirGeom930.Part p)
        {
            var m = new Mesh { name = p.Name };
            int n = p.VCount;
            // P and N are read as flat xyz triples and UV as flat pairs for VCount vertices. Col
            // gives one grey level per vertex, and any vertex past its end is white.
            var vs = new Vector3[n]; var ns = new Vector3[n]; var uv = new Vector2[n]; var cs = new Color[n];
            for (int i = 0; i < n; i++)
            {
                vs[i] = new Vector3(p.P[i * 3], p.P[i * 3 + 1], p.P[i * 3 + 2]);
                ns[i] = new Vector3(p.N[i * 3], p.N[i * 3 + 1], p.N[i * 3 + 2]);
                uv[i] = new Vector2(p.UV[i * 2], p.UV[i * 2 + 1]);
                float c = i < p.Col.Count ? p.Col[i] : 1f;
                cs[i] = new Color(c, c, c, 1f);
            }
            m.vertices = vs; m.normals = ns; m.uv = uv; m.colors = cs;
            var subs = new List<List<int>>();
            // Empty index lists are dropped, so the later submeshes move down. Materials then line
            // up with the remaining submeshes in order.
            foreach (var s in p.Sub) if (s.Count > 0) subs.Add(s);
            m.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i], i);
            // Bounds are recomputed only after the vertices and triangles are set, so they cover
            // the whole mesh.
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Samotest bryły: trzy części z siatką i materiałem, wysokość jak geometria.</summary>
        internal static bool Verify(GameObject go, out string where)
        {
            where = "";
            // Succeeds only when a "Model" child holds all three named parts, each with a
            // non-empty mesh and one material per submesh, and Height is strictly between 1.5 and
            // 3. On failure, where names the first check that failed.
            if (go == null) { where = "brak obiektu"; return false; }
            Transform model = go.transform.Find("Model");
            if (model == null) { where = "brak Model"; return false; }
            foreach (string n in new[] { BodyName, RingName, CrystalName })
            {
                Transform t = model.Find(n);
                if (t == null) { where = "brak " + n; return false; }
                var mf = t.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0) { where = n + ": pusta siatka"; return false; }
                var mr = t.GetComponent<MeshRenderer>();
                if (mr == null || mr.sharedMaterials == null || mr.sharedMaterials.Length != mf.sharedMesh.subMeshCount) { where = n + ": materiały"; return false; }
            }
            if (!(Height > 1.5f && Height < 3f)) { where = "wysokość " + Height; return false; }
            return true;
        }

        internal static string Describe(Transform root)
        {
            if (root == null) return "brak";
            var sb = new StringBuilder();
            // Inactive children are included. The output reads "renderer: material/shader, …",
            // with renderers separated by "; ", "brak" for a missing material and "?" for a
            // missing shader.
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(r.name).Append(": ");
                var ms = r.sharedMaterials;
                for (int i = 0; ms != null && i < ms.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(ms[i] == null ? "brak" : ms[i].name + "/" + (ms[i].shader != null ? ms[i].shader.name : "?"));
                }
            }
            return sb.ToString();
        }
    }
}
