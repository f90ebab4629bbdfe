/*
 * Builds and drives a custom 3D model for the Rune Book item. MagiaBookModel loads a cover mesh
 * plus front and back height grids from an embedded binary resource, and Build assembles the cover
 * and two rune-glyph children under a given transform. A Harmony postfix on
 * VisEquipment.AttachItem calls Hand, which builds the model on the held book, rescales it and
 * switches off the prefab's own renderers, lights and particle emission. MagiaBookModelView picks
 * the rune to show every quarter second (local state for the local player, a ZDO integer for
 * others) and swaps glyph meshes and lit or dim looks. Each frame it shows only the glyph on the
 * cover facing the camera, and MagiaBookQ627 cancels auto-run while the book is held and taking
 * input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Model Księgi Run i znaki run na jej okładkach.</summary>
    public static class MagiaBookModel
    {
        /// <summary>
        /// Scale of the model root; Hand multiplies it by 0.6, so a held book ends up at 0.32 × 0.6
        /// = 0.192.
        /// </summary>
        public const float WorldSize = 0.32f;
        /// <summary>
        /// Offset of glyph vertices off the cover surface (outward on each side), and also the
        /// target slice length when glyph strokes are subdivided.
        /// </summary>
        public const float GlyphLift = 0.020f;
        public const float GlyphScale = 0.52f;
        /// <summary>
        /// Full ribbon width of a glyph stroke; half of it lies on each side of the stroke line.
        /// </summary>
        public const float GlyphWidth = 0.028f;
        public const MagiaRuneId DefaultRune = MagiaRuneId.Ansuz;
        public const float HandScale = 0.6f;

        public static readonly Color GlyphColor = new Color(0.35f, 0.90f, 1.00f, 1f);
        public static readonly Color GlyphColorDim = new Color(0.25f, 0.44f, 0.49f, 1f);
        internal static readonly Vector3 HandOffset = new Vector3(0f, -0.070f, 0.035f);

        /// <summary>
        /// Shared cover mesh; Loaded reports whether it is set.
        /// </summary>
        private static Mesh s_mesh;
        /// <summary>
        /// Side length g of the square height grids; s_front and s_back hold g*g heights row by
        /// row, read by Surface.
        /// </summary>
        private static int s_g;
        private static float[] s_front;
        private static float[] s_back;
        private static Material s_bodyMat;
        private static Material s_glyphMat;
        private static Material s_glyphMatDim;
        /// <summary>
        /// Glyph meshes per rune index 0–23, one array per cover side, filled lazily by GlyphMesh.
        /// </summary>
        private static readonly Mesh[] s_glyphFront = new Mesh[24];
        private static readonly Mesh[] s_glyphBack = new Mesh[24];

        internal static int HandBuilt;
        internal static string BodyShaderName = "";
        /// <summary>
        /// Stable hash of the book's prefab name, compared with the item hash that AttachItem
        /// receives.
        /// </summary>
        internal static readonly int BookHash = "MagiaRuniczna_KsiegaRun".GetStableHashCode();

        internal static bool Loaded { get { return s_mesh != null; } }
        internal static int TriCount { get { return s_mesh == null ? 0 : s_mesh.triangles.Length / 3; } }

        internal static bool EnsureLoaded()
        {
            // A failed load caches nothing, so later calls try again.
            if (s_mesh != null) return true;
            try
            {
                using (System.IO.Stream st = MagiaZasoby.Open("MagiaRuniczna.book_model.bin"))
                {
                    if (st == null)
                    {
                        MagiaLog.Once("book.model.res", "Model Księgi: brak zasobu book_model.bin", BepInEx.Logging.LogLevel.Warning);
                        return false;
                    }
                    BinaryReader br = new BinaryReader(st);
                    // Layout: magic "MRBK", vertex count, triangle count, positions, normals, RGBA
                    // bytes, 16-bit indices, grid side g, then the front and back grids of g*g
                    // floats each. A wrong magic returns false without logging.
                    if (new string(br.ReadChars(4)) != "MRBK") return false;
                    int vc = br.ReadInt32(), tc = br.ReadInt32();
                    Vector3[] verts = new Vector3[vc];
                    Vector3[] nrm = new Vector3[vc];
                    Color32[] col = new Color32[vc];
                    int[] tris = new int[tc * 3];
                    for (int i = 0; i < vc; i++) verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < vc; i++) nrm[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < vc; i++)
                    {
                        col[i] = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte());
                        // Alpha is forced to opaque whatever the file holds.
                        col[i].a = 255;
                    }
                    for (int i = 0; i < tris.Length; i++) tris[i] = br.ReadUInt16();
                    int g = br.ReadInt32();
                    float[] fs = new float[g * g], bk = new float[g * g];
                    for (int i = 0; i < fs.Length; i++) fs[i] = br.ReadSingle();
                    for (int i = 0; i < bk.Length; i++) bk[i] = br.ReadSingle();

                    Mesh m = new Mesh { name = "MR_KsiegaModel", vertices = verts, normals = nrm, colors32 = col, triangles = tris };
                    m.RecalculateBounds();
                    // Fields are set only after the whole file has been read, so a read failure
                    // leaves Loaded false.
                    s_g = g; s_front = fs; s_back = bk; s_mesh = m;
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookModel.EnsureLoaded", e); return false; }
        }

        /// <summary>
        /// Bilinear height lookup: model-space x and y in −0.5..0.5 map to grid 0..g−1, and values
        /// outside are clamped. With g = 5 and x = 0.1, fu = 0.6 × 4 = 2.4, so i0 = 2, a = 0.4,
        /// blending columns 2 and 3. At x = 0.5, fu = 4, and the Min gives i0 = 3, a = 1, keeping
        /// i0 + 1 inside the grid. Needs g ≥ 2; returns 0 before loading.
        /// </summary>
        internal static float Surface(float x, float y, bool front)
        {
            float[] f = front ? s_front : s_back;
            if (f == null) return 0f;
            float fu = Mathf.Clamp01(x + 0.5f) * (s_g - 1), fv = Mathf.Clamp01(y + 0.5f) * (s_g - 1);
            int i0 = Mathf.Min((int)fu, s_g - 2), j0 = Mathf.Min((int)fv, s_g - 2);
            float a = fu - i0, c = fv - j0;
            float z00 = f[j0 * s_g + i0], z10 = f[j0 * s_g + i0 + 1];
            float z01 = f[(j0 + 1) * s_g + i0], z11 = f[(j0 + 1) * s_g + i0 + 1];
            return Mathf.Lerp(Mathf.Lerp(z00, z10, a), Mathf.Lerp(z01, z11, a), c);
        }

        /// <summary>Buduje model księgi (okładka i dwa znaki) pod podanym rodzicem.</summary>
        public static bool Build(Transform parent)
        {
            // Returns false without creating anything if loading fails or no shader is found.
            if (parent == null || !EnsureLoaded()) return false;
            string src;
            Shader sh = SharedRuneItemVisual.FindShader(out src);
            if (sh == null) return false;
            // Ciało musi być nieprzezroczyste.
            if (s_bodyMat == null) s_bodyMat = OpaqueBodyMat(sh);
            // Materiały znaku: przygaszony i jasny.
            if (s_glyphMatDim == null)
            {
                // Queue 3001 draws glyphs after the opaque cover at 2000 and after queue 3000
                // objects.
                s_glyphMatDim = new Material(sh) { name = "MR_KsiegaZnakPrzygaszony", renderQueue = 3001 };
                // A white texture leaves the material color as the only tint.
                if (s_glyphMatDim.HasProperty("_MainTex")) s_glyphMatDim.mainTexture = Texture2D.whiteTexture;
                SharedRuneItemVisual.SetMatColor(s_glyphMatDim, GlyphColorDim);
            }
            if (s_glyphMat == null)
            {
                s_glyphMat = new Material(sh) { name = "MR_KsiegaZnak", renderQueue = 3001 };
                if (s_glyphMat.HasProperty("_MainTex")) s_glyphMat.mainTexture = Texture2D.whiteTexture;
                SharedRuneItemVisual.SetMatColor(s_glyphMat, GlyphColor);
            }

            GameObject root = new GameObject("KsiegaModel");
            root.transform.SetParent(parent, false);
            // The mesh is in unit model space; this one scale sets the world size.
            root.transform.localScale = Vector3.one * WorldSize;

            GameObject body = new GameObject("Okladka");
            body.transform.SetParent(root.transform, false);
            MeshFilter mfB = body.AddComponent<MeshFilter>();
            mfB.sharedMesh = s_mesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = s_bodyMat;
            // The view sits on the root, so HideVanilla, which skips renderers that have this
            // component in their parent chain, leaves the model visible.
            MagiaBookModelView view = root.AddComponent<MagiaBookModelView>();
            view.Front = MakeGlyphChild(root.transform, "ZnakPrzod");
            view.Back = MakeGlyphChild(root.transform, "ZnakTyl");
            view.Body = mfB;
            // Starting glyph only; the view's Update replaces it with the real rune.
            view.Apply(MagiaRuneId.Ansuz);
            return true;
        }

        /// <summary>Wyłącza renderery, światła i emisję cząsteczek oryginalnego prefabu poza
        /// modelem księgi — bez SetActive(false).</summary>
        internal static int HideVanilla(Transform prefabRoot)
        {
            int n = 0;
            if (prefabRoot == null) return 0;
            try
            {
                // The true argument includes inactive children.
                foreach (Renderer r in prefabRoot.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r.GetComponentInParent<MagiaBookModelView>() != null) continue;
                    r.enabled = false;
                    n++;
                }
                foreach (Light l in prefabRoot.GetComponentsInChildren<Light>(true))
                {
                    if (l == null) continue;
                    l.enabled = false;
                    n++;
                }
                foreach (ParticleSystem ps in prefabRoot.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    // The emission module is a struct handle; setting enabled on the copy still
                    // changes the particle system.
                    var em = ps.emission;
                    em.enabled = false;
                    n++;
                }
                MagiaLog.Once("book.model.hide", "Model Księgi: wyłączono " + n + " elementów rdzenia (renderery/światła/emisja), bez SetActive",
                    BepInEx.Logging.LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookModel.HideVanilla", e); }
            return n;
        }

        internal static void ApplyHand(Harmony h)
        {
            try
            {
                // A null result means the method was not found; the patch is skipped with a
                // warning.
                MethodInfo attach = AccessTools.Method(typeof(VisEquipment), "AttachItem");
                if (attach == null)
                {
                    MagiaRunicznaPlugin.Log.LogWarning("Księga w ręce: brak VisEquipment.AttachItem");
                    return;
                }
                // Harmony binds the postfix's itemHash and __result parameters by name.
                h.Patch(attach, postfix: new HarmonyMethod(typeof(MagiaBookModel), "AttachItemPostfix"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookModel.ApplyHand", e); }
        }

        // Okładka musi być nieprzezroczysta: shader "Particles/Standard Unlit" w trybie
        // opaque (ZWrite on, cull off), kolejka 2000.
        private static Material OpaqueBodyMat(Shader fallback)
        {
            Material m = null;
            try
            {
                var sb = new System.Text.StringBuilder();
                // Logs once which candidate shaders exist, as "name=tak" or "name=nie".
                foreach (string nm in new[] { "Particles/Standard Unlit", "Particles/Standard Surface", "Legacy Shaders/VertexLit", "Unlit/Color", "Custom/Piece", "Standard", "Custom/Vegetation", "Custom/Creature" })
                    sb.Append(nm).Append(Shader.Find(nm) != null ? "=tak " : "=nie ");
                MagiaLog.Once("book.model.shaders", "Model Księgi: shadery " + sb, BepInEx.Logging.LogLevel.Warning);
                Shader lit = Shader.Find("Particles/Standard Unlit");
                if (lit != null)
                {
                    m = new Material(lit) { name = "MR_KsiegaModel" };
                    if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 0f);        // Opaque (nie wymaga shader_feature)
                    if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 1f);
                    if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 0f);
                    if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 1f);
                    if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
                    if (m.HasProperty("_ColorMode")) m.SetFloat("_ColorMode", 0f);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                    m.DisableKeyword("_ALPHABLEND_ON");
                    m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    m.DisableKeyword("_ALPHATEST_ON");
                    m.SetOverrideTag("RenderType", "Opaque");
                    // Geometry queue, so the cover draws before the glyphs at 3001.
                    m.renderQueue = 2000;
                    BodyShaderName = lit.name;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookModel.OpaqueBodyMat", e); m = null; }
            // Used when the particle shader is missing or material setup threw.
            if (m == null)
            {
                // ostateczność: shader zastępczy
                m = new Material(fallback) { name = "MR_KsiegaModel" };
                BodyShaderName = fallback != null ? fallback.name : "";
            }
            // Applied on both paths, so the main texture is never left unset.
            if (m.HasProperty("_MainTex")) m.mainTexture = Texture2D.whiteTexture;
            MagiaLog.Once("book.model.shader", "Model Księgi: okładka shader=" + BodyShaderName + " kolejka=" + m.renderQueue, BepInEx.Logging.LogLevel.Warning);
            return m;
        }

        /// <summary>Czy kamera (w układzie modelu) widzi przednią okładkę (strona +z).</summary>
        internal static bool FrontFacesCamera(Vector3 camInModel)
        {
            // A camera exactly on the z = 0 plane counts as facing the front.
            return camInModel.z >= 0f;
        }

        private static void AttachItemPostfix(int itemHash, GameObject __result)
        {
            Hand(itemHash, __result);
        }

        /// <summary>Buduje model księgi na instancji przedmiotu w ręce dowolnego gracza i ukrywa
        /// oryginalny wygląd prefabu.</summary>
        internal static bool Hand(int itemHash, GameObject inst)
        {
            try
            {
                if (inst == null || itemHash != BookHash) return false;
                // A second AttachItem call on the same instance finds the existing model and
                // builds no duplicate.
                if (inst.GetComponentInChildren<MagiaBookModelView>(true) != null) return true;
                if (!Build(inst.transform)) return false;
                var v = inst.GetComponentInChildren<MagiaBookModelView>(true);
                if (v != null)
                {
                    // The root is rescaled and offset for the hand, overriding the WorldSize scale
                    // that Build set.
                    v.transform.localScale = Vector3.one * (WorldSize * 0.6f);
                    v.transform.localPosition = new Vector3(0f, -0.07f, 0.035f);
                }
                // Runs after Build so the new model's renderers already exist and are skipped.
                HideVanilla(inst.transform);
                HandBuilt++;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookModel.Hand", e); return false; }
        }

        private static MeshFilter MakeGlyphChild(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            // Glyphs start with the lit material; SetLit switches them later.
            go.AddComponent<MeshRenderer>().sharedMaterial = s_glyphMat;
            return mf;
        }

        /// <summary>Materiał znaku wg stanu: jasny lub przygaszony.</summary>
        internal static Material GlyphMat(bool lit) { return lit ? s_glyphMat : s_glyphMatDim; }

        /// <summary>Przygasza niebieskie szwy modelu: mniejsze nasycenie i jasność.</summary>
        internal static Color32 DimSeam(Color32 c)
        {
            // Only bluish seam colors change: blue at least 100, blue exceeding red by 40 and
            // green exceeding red by 30. Each channel keeps 45% of its distance from the mean and
            // is then scaled to 55%. Example (40,120,200): mean 120, giving 84, 120, 156, then 46,
            // 66, 85 after truncation.
            if (c.b < 100 || c.b - c.r < 40 || c.g - c.r < 30) return c;
            float lum = (c.r + c.g + c.b) / 3f;
            return new Color32((byte)((lum + (c.r - lum) * 0.45f) * 0.55f),
                (byte)((lum + (c.g - lum) * 0.45f) * 0.55f),
                (byte)((lum + (c.b - lum) * 0.45f) * 0.55f),
                (byte)(c.a));
        }

        private static Mesh s_meshDim;

        /// <summary>
        /// Mesh ciała: s_mesh gdy lit, dla !lit sklonowany mesh z przygaszonymi szwami.
        /// </summary>
        internal static Mesh BodyMesh(bool lit)
        {
            // Lit bodies share the loaded mesh; before loading this returns null.
            if (lit || s_mesh == null) return s_mesh;
            if (s_meshDim != null) return s_meshDim;
            try
            {
                // The dimmed clone is made once and shared by all unlit books; on failure the
                // loaded mesh is cached instead, so no retry happens.
                Mesh m = UnityEngine.Object.Instantiate(s_mesh);
                m.name = "MR_KsiegaModelPrzygaszony";
                Color32[] cs = m.colors32;
                for (int i = 0; i < cs.Length; i++) cs[i] = DimSeam(cs[i]);
                m.colors32 = cs;
                s_meshDim = m;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookModel.BodyMesh", e); s_meshDim = s_mesh; }
            return s_meshDim;
        }

        /// <summary>
        /// Siatka znaku: runa `id` jako wstęgi przylegające do przedniej
        /// (+z, <paramref name="front"/>) lub tylnej okładki — wierzchołki na powierzchni
        /// okładki + <see cref="GlyphLift"/>. Mesh cache'owany per runa i strona.
        /// </summary>
        internal static Mesh GlyphMesh(MagiaRuneId id, bool front)
        {
            // Any rune id outside 0–23 is clamped to the first or last glyph.
            int n = Mathf.Clamp((int)id, 0, 23);
            Mesh[] cache = front ? s_glyphFront : s_glyphBack;
            if (cache[n] != null) return cache[n];
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            float hw = GlyphWidth * 0.5f;
            // Each consecutive point pair of every polyline becomes one ribbon segment.
            foreach (Vector3[] poly in MagiaRuneGlyphs.Centered(n, GlyphScale))
                for (int i = 0; i + 1 < poly.Length; i++)
                {
                    Vector3 a = poly[i], b = poly[i + 1];
                    // Mirroring in x keeps the glyph readable when seen from behind.
                    if (!front) { a.x = -a.x; b.x = -b.x; } // tył: lustro w x
                    Vector3 dir = b - a;
                    float len = dir.magnitude;
                    // Near-zero segments are skipped before the division by length.
                    if (len < 1e-5f) continue;
                    dir /= len;
                    // wydłużenie odcinka na obu końcach
                    a -= dir * hw;
                    b += dir * hw;
                    len += GlyphWidth;
                    Vector3 perp = new Vector3(-dir.y, dir.x, 0f) * hw;
                    // Slices no longer than GlyphLift let the ribbon follow the curved cover; a
                    // 0.1 segment gives ceil(0.1 / 0.02) = 5 slices and 12 vertices.
                    int slices = Mathf.Max(1, Mathf.CeilToInt(len / GlyphLift));
                    int v0 = verts.Count;
                    for (int s = 0; s <= slices; s++)
                    {
                        Vector3 sp = Vector3.Lerp(a, b, (float)s / slices);
                        verts.Add(OnSurface(sp + perp, front));
                        verts.Add(OnSurface(sp - perp, front));
                    }
                    for (int s = 0; s < slices; s++)
                    {
                        int c = v0 + s * 2;
                        // Two triangles per slice join the left/right vertex pairs of consecutive
                        // cross-sections.
                        tris.Add(c); tris.Add(c + 2); tris.Add(c + 1);
                        tris.Add(c + 1); tris.Add(c + 2); tris.Add(c + 3);
                    }
                }
            Mesh m = new Mesh { name = "MR_KsiegaZnak_" + n + (front ? "_P" : "_T") };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            cache[n] = m;
            return m;
        }

        private static Vector3 OnSurface(Vector3 p, bool front)
        {
            // Front vertices sit above the surface height and back vertices below it.
            return new Vector3(p.x, p.y, Surface(p.x, p.y, front) + (front ? GlyphLift : -GlyphLift));
        }
    }
    /// <summary>
    /// Komponent modelu księgi: znak aktywnej runy (z ZDO dla innych graczy), widoczność
    /// okładek względem kamery, stan jasny/przygaszony i poświata medytacji.
    /// </summary>
    public class MagiaBookModelView : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding 1 + rune index of the holder's shown rune.
        /// </summary>
        internal static readonly int ZdoKey = "mr_ksiega_runa".GetStableHashCode();

        public MeshFilter Front;
        public MeshFilter Back;
        public MeshFilter Body;
        /// <summary>
        /// −1 matches no real state, so the first SetLit and Apply always take effect.
        /// </summary>
        private int m_lit = -1;
        private int m_shown = -1;
        private float m_next;
        private Player m_owner;
        /// <summary>
        /// The owner is looked up once; a book not under a player stays ownerless, dim and showing
        /// Ansuz.
        /// </summary>
        private bool m_ownerChecked;
        private Transform m_medGlow;
        private Material m_medMat;

        internal void SetLit(bool lit)
        {
            // Returns early when the state is unchanged, so repeated calls cost nothing.
            if ((lit ? 1 : 0) == m_lit) return;
            m_lit = lit ? 1 : 0;
            Material mat = MagiaBookModel.GlyphMat(lit);
            if (mat != null)
            {
                // oba znaki dzielą jeden materiał na stan
                if (Front != null) { MeshRenderer rend = Front.GetComponent<MeshRenderer>(); if (rend != null) rend.sharedMaterial = mat; }
                if (Back != null) { MeshRenderer rend = Back.GetComponent<MeshRenderer>(); if (rend != null) rend.sharedMaterial = mat; }
            }
            // Ciało: przy zgaszeniu mesh z przygaszonymi szwami.
            if (Body != null) Body.sharedMesh = MagiaBookModel.BodyMesh(lit);
        }

        /// <summary>Ustawia siatki znaku dla runy; nic nie robi, gdy runa już pokazana.</summary>
        internal void Apply(MagiaRuneId id)
        {
            // The byte of the id is compared with the last shown value.
            if ((byte)id == m_shown) return;
            m_shown = (byte)id;
            if (Front != null) Front.sharedMesh = MagiaBookModel.GlyphMesh(id, true);
            if (Back != null) Back.sharedMesh = MagiaBookModel.GlyphMesh(id, false);
        }

        internal static MagiaRuneId FromZdo(int v)
        {
            // Zero (no value) or out-of-range values fall back to Ansuz; 5 gives rune index 4.
            if (v < 1 || v > 24) return MagiaRuneId.Ansuz;
            return (MagiaRuneId)(v - 1);
        }

        private void LateUpdate()
        {
            try
            {
                Camera cam = Camera.main;
                if (cam == null || Front == null || Back == null) return;
                // Camera position in model space decides which cover faces it.
                Vector3 camInModel = transform.InverseTransformPoint(cam.transform.position);
                // widoczny tylko znak okładki zwróconej do kamery
                bool frontVisible = MagiaBookModel.FrontFacesCamera(camInModel);
                MeshRenderer rf = Front.GetComponent<MeshRenderer>();
                MeshRenderer rb = Back.GetComponent<MeshRenderer>();
                // Writes only on change; exactly one glyph renderer ends up enabled.
                if (rf != null && rf.enabled != frontVisible) rf.enabled = frontVisible;
                if (rb != null && rb.enabled == frontVisible) rb.enabled = !frontVisible;
                // The glow updates only after Update has found an owner.
                if (m_owner != null) MagiaMeditationFx.UpdateBookGlow(transform, ref m_medGlow, ref m_medMat, m_owner);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookModelView.LateUpdate", e); }
        }

        private void OnDestroy()
        {
            MagiaMeditationFx.DestroyBookGlow(m_medMat);
        }

        private void Update()
        {
            // Runs at most every 0.25 s of unscaled time.
            if (Time.unscaledTime < m_next) return;
            m_next = Time.unscaledTime + 0.25f;
            try
            {
                if (!m_ownerChecked) { m_owner = GetComponentInParent<Player>(); m_ownerChecked = true; }
                MagiaRuneId id = MagiaRuneId.Ansuz;
                if (m_owner != null)
                {
                    ZNetView nv = m_owner.GetComponent<ZNetView>();
                    ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                    if (m_owner == Player.m_localPlayer)
                    {
                        MagiaRuneId il = MagiaBookState.Active;
                        // The active rune is shown only if unlocked at level 1 or more; otherwise
                        // Ansuz.
                        if (MagiaBookState.GetUnlock(il) >= 1)
                            id = il;
                        // ZDO: 1 + indeks runy (0 = brak wartości).
                        if (zdo != null && nv.IsOwner() && zdo.GetInt(ZdoKey, 0) != (byte)id + 1)
                            zdo.Set(ZdoKey, (byte)id + 1);
                    }
                    else if (zdo != null)
                        id = FromZdo(zdo.GetInt(ZdoKey, 0));
                }
                // While BookN reports the flag, the rune comes from BookRuneIndex over 24 runes
                // using game time, overriding the chosen one.
                if (m_owner != null) { bool br; float bg = MagiaMeditationFx.BookN(m_owner, out br); if (br) id = (MagiaRuneId)(byte)MeditationFxRules.BookRuneIndex(Time.time, bg, 24); }
                Apply(id);
                // Lit while held by a player, dimmed otherwise.
                SetLit(m_owner != null);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookModelView.Update", e); }
        }
    }

    internal static class MagiaBookQ627
    {
        internal static void Apply(Harmony harmony)
        {
            // Registers Gate with MagiaControlsGate under the name "Ksiega.Q627".
            MagiaControlsGate.RegisterFull(harmony, "Ksiega.Q627", Gate);
        }

        private static void Gate(Player p, ref Vector3 move, ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j, ref bool c, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only for the local player holding the book for input while the caster kit takes
            // input; auto-run is cleared both in this frame's input and on the player, and other
            // inputs are untouched.
            if (p != null && p == Player.m_localPlayer && MagiaBookAccess.InHandForInput(p) && MagiaCasterKit.TakesInput(p))
            {
                autoRun = false;
                p.m_autoRun = false;
            }
        }
    }
}
