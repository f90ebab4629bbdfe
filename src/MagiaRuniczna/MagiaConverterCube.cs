/*
 * Builds the shared rendering pieces for a runic converter cube in Unity and attaches them to
 * scene objects. EnsureMaterials creates, once, a 256x256 rune atlas and four template materials:
 * a frame at index 0 and three rune materials. NewMaterials clones those templates, and MakeMesh
 * turns MagiaConverterGeo data into a Mesh, falling back to an octahedron when building fails. The
 * heart builders pair each mesh with a matching material array, and SetGlow drives the emission of
 * the rune submeshes. The static fields are shared by every caller, so the first successful
 * EnsureMaterials call fixes the atlas and templates for the rest of the session.
 */
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaConverterCube
    {
        internal static string ShaderUsed = "";
        /// <summary>
        /// The template index matches the submesh index that ToMesh creates, so slot 0 always
        /// styles the frame submesh.
        /// </summary>
        private static readonly Material[] s_tpl = new Material[4];
        internal static Texture2D Atlas;
        internal static bool AtlasFailed;
        internal static bool MatsReady;
        internal static readonly Color Violet = new Color(0.62f, 0.25f, 0.98f);
        internal static readonly Color Cyan = new Color(0.18f, 0.8f, 0.95f);

        internal static bool EnsureMaterials()
        {
            // A failed atlas still ends with MatsReady set, so a broken atlas is never retried;
            // only a missing shader causes a retry.
            if (MatsReady) return true;
            // Kostka świata: Legacy Shaders/VertexLit.
            Shader sh = Shader.Find("Legacy Shaders/VertexLit");
            // Returns before MatsReady is set, so the next call looks the shader up again.
            if (sh == null) { ShaderUsed = "brak VertexLit"; return false; }
            ShaderUsed = "Legacy Shaders/VertexLit";
            try
            {
                byte[] raw = MagiaConverterGeo.Atlas();
                const int sz = 256;
                // Needs exactly 256*256*4 = 262144 bytes, one RGBA quad per pixel; any other
                // length throws into the catch, leaving Atlas null.
                if (raw == null || raw.Length != sz * sz * 4) throw new System.InvalidOperationException("zły rozmiar atlasu run");
                Texture2D t = new Texture2D(sz, sz, TextureFormat.RGBA32, true) { name = "PrzetwornikRuny" };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 2;
                Color32[] px = new Color32[sz * sz];
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
                t.SetPixels32(px);
                // Generates mipmaps for the trilinear filter and keeps the pixels readable.
                t.Apply(true, false);
                Atlas = t;
            }
            catch (System.Exception e)
            {
                AtlasFailed = true;
                MagiaRunicznaPlugin.Log?.LogError("Przetwornik: atlas run nie powstał (kostka bez run): " + e);
            }
            // The frame is built even without an atlas, so the cube can still render untextured.
            Material frame = new Material(sh) { name = "PrzetwornikKostkaRamka", renderQueue = 2000 };
            frame.SetColor("_Color", new Color(0.14f, 0.13f, 0.18f));
            if (frame.HasProperty("_Emission")) frame.SetColor("_Emission", Color.black);
            if (frame.HasProperty("_SpecColor")) frame.SetColor("_SpecColor", new Color(0.35f, 0.3f, 0.45f));
            if (frame.HasProperty("_Shininess")) frame.SetFloat("_Shininess", 0.4f);
            s_tpl[0] = frame;
            for (int k = 1; k < s_tpl.Length; k++)
            {
                Material m = new Material(sh) { name = "PrzetwornikKostkaRuny" + k, renderQueue = 2000 };
                m.mainTexture = Atlas;
                // Mid grey lets the atlas colours show through; without an atlas, a dark violet
                // base is used instead.
                m.SetColor("_Color", Atlas != null ? new Color(0.55f, 0.55f, 0.55f) : new Color(0.22f, 0.18f, 0.3f));
                // Rune materials start at the resting glow, the same emission property that
                // SetGlow later overwrites.
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", Violet * MagiaConverter.RestGlow);
                if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.3f, 0.25f, 0.4f));
                if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.35f);
                s_tpl[k] = m;
            }
            MatsReady = true;
            return true;
        }

        internal static Material[] NewMaterials(bool plain)
        {
            // Returns null only when the shader is missing; callers must handle that.
            if (!EnsureMaterials()) return null;
            // A plain shape gets only the frame material, otherwise four, matching ToMesh's
            // submesh count for the same Plain flag.
            Material[] mats = new Material[plain ? 1 : 4];
            for (int i = 0; i < mats.Length; i++)
            {
                mats[i] = new Material(s_tpl[i]);
                // Index 0 is the frame and gets no texture; the rune copies are pointed at the
                // shared atlas.
                if (i > 0 && mats[i] != null && Atlas != null)
                {
                    mats[i].mainTexture = Atlas;
                    if (mats[i].HasProperty("_MainTex")) mats[i].SetTexture("_MainTex", Atlas);
                }
            }
            return mats;
        }

        internal static Mesh MakeMesh(int seed, out MagiaConverterGeo.Cube geo)
        {
            geo = null;
            try
            {
                geo = MagiaConverterGeo.Build(seed);
                if (!MatsReady) EnsureMaterials();
                // Rune faces need the atlas, so a non-plain shape without it is replaced by the
                // octahedron.
                if (Atlas == null && !geo.Plain) { geo = MagiaConverterGeo.Octahedron(); }
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("MagiaConverterCube.Build", e);
                geo = MagiaConverterGeo.Octahedron();
            }
            // If conversion throws, it retries once with the octahedron; a second failure
            // propagates to the caller.
            try { return ToMesh(geo); }
            catch (System.Exception e)
            {
                MagiaLog.Site("MagiaConverterCube.ToMesh", e);
                geo = MagiaConverterGeo.Octahedron();
                return ToMesh(geo);
            }
        }

        private static Mesh ToMesh(MagiaConverterGeo.Cube g)
        {
            // Pos and Nrm hold flat xyz triples and Uv holds flat pairs, so a Pos of 72 floats
            // gives 24 vertices.
            int n = g.Pos.Length / 3;
            Vector3[] pos = new Vector3[n];
            Vector3[] nrm = new Vector3[n];
            Vector2[] uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                pos[i] = new Vector3(g.Pos[i * 3], g.Pos[i * 3 + 1], g.Pos[i * 3 + 2]);
                nrm[i] = new Vector3(g.Nrm[i * 3], g.Nrm[i * 3 + 1], g.Nrm[i * 3 + 2]);
                uv[i] = new Vector2(g.Uv[i * 2], g.Uv[i * 2 + 1]);
            }
            // g.Tris must hold at least this many index arrays, one per submesh.
            int sub = g.Plain ? 1 : 4;
            Mesh m = new Mesh { name = g.Plain ? "PrzetwornikKostkaProsta" : "PrzetwornikKostka", subMeshCount = sub };
            m.vertices = pos; m.normals = nrm; m.uv = uv;
            for (int s = 0; s < sub; s++) m.SetTriangles(g.Tris[s], s);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Puls kostki: emisja wzorów.</summary>
        internal static void SetGlow(Material[] mats, float glow, Color tint)
        {
            if (mats == null) return;
            // Starts at 1 so the frame never glows; a one-material plain array is left unchanged.
            for (int s = 1; s < mats.Length; s++)
                if (mats[s] != null && mats[s].HasProperty("_Emission"))
                    mats[s].SetColor("_Emission", tint * glow);
        }

        internal static Mesh BuildConverterHeart(int seed, out Material[] mats, out MagiaConverterGeo.Cube geo)
        {
            mats = null;
            Mesh m = MakeMesh(seed, out geo);
            if (m == null) return null;
            // Uses the Plain flag of the geometry MakeMesh actually returned, which may be the
            // fallback, so the material count matches the submeshes.
            mats = NewMaterials(geo != null && geo.Plain);
            SetGlow(mats, MagiaConverter.RestGlow, Violet);
            return m;
        }

        internal static GameObject AttachConverterHeart(Transform parent, float scale)
        {
            if (parent == null) return null;
            Material[] mats;
            MagiaConverterGeo.Cube geo;
            Mesh m = BuildConverterHeart(0, out mats, out geo);
            if (m == null) return null;
            // Removes an earlier heart child at once, so repeated calls don't stack cubes under
            // the same parent.
            Transform old = parent.Find("SerceKostka");
            if (old != null) Object.DestroyImmediate(old.gameObject);
            GameObject go = new GameObject("SerceKostka") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero; go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * scale;
            MeshFilter f = go.AddComponent<MeshFilter>(); f.sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // When no materials could be made, a single dark material is used so the renderer
            // still draws.
            r.sharedMaterials = mats ?? new[] { MagiaAltarModel.DarkMat };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        internal static GameObject AttachSerceV5(Transform parent, float scale, bool drift)
        {
            // Unlike AttachConverterHeart, no SetGlow call is made here, and mats may be null when
            // passed to BuildOn.
            EnsureMaterials();
            EnsureHeartGoldAtlases();
            MagiaConverterGeo.Cube geo;
            Mesh m = MakeMesh(0, out geo);
            if (m == null) return null;
            Material[] mats = NewMaterials(geo != null && geo.Plain);
            return MagiaBifrostHeartKostka.BuildOn(parent, scale, m, mats, drift);
        }

        private static void EnsureHeartGoldAtlases()
        {
            // Runs the texture setup only until the atlases have been handed over once.
            if (MagiaBifrostHeartKostka.HasAtlases()) return;
            try
            {
                int sz = 256;
                Texture2D baseTex = new Texture2D(sz, sz, TextureFormat.RGBA32, false, false);
                baseTex.name = "SerceAtlasZloto";
                baseTex.filterMode = FilterMode.Bilinear;
                baseTex.wrapMode = TextureWrapMode.Clamp;
                // The raw bytes must match a 256x256 RGBA32 texture without mipmaps, or the load
                // throws into the catch and the atlases stay unset for a later retry.
                baseTex.LoadRawTextureData(MagiaConverterGeo.AtlasGold());
                // Uploads without mipmaps and drops the CPU copy, making the texture non-readable.
                baseTex.Apply(false, true);
                // The final true creates the emission texture in linear space, while the base
                // texture above uses sRGB.
                Texture2D emitTex = new Texture2D(sz, sz, TextureFormat.RGBA32, false, true);
                emitTex.name = "SerceAtlasZlotoEmit";
                emitTex.filterMode = FilterMode.Bilinear;
                emitTex.wrapMode = TextureWrapMode.Clamp;
                emitTex.LoadRawTextureData(MagiaConverterGeo.AtlasGoldEmit());
                emitTex.Apply(false, true);
                MagiaBifrostHeartKostka.InitAtlases(baseTex, emitTex);
            }
            catch (System.Exception e)
            { MagiaLog.Site("MagiaConverterCube.HeartGoldAtlas", e); }
        }
    }
}
