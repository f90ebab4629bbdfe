/*
 * Builds and registers a buildable runic pillar piece for the game through Jotunn, with its model,
 * textures and icon read from resources found through MagiaZasoby. Register records whether those
 * resources exist, adds the name and description texts for Polish and English, and defers
 * everything else to OnVanilla, which runs Build once game prefabs can be looked up. Build clones
 * a stone piece from the game, strips its visuals, colliders and children, and adds a child model
 * that uses the mesh from LoadMesh and the material from MakeMaterial. LoadMesh caches the mesh
 * and also rewrites the shared MeshTop and NicheOffset statics from its vertices. The material,
 * mesh and instance dump helpers fill diagnostic strings and write them to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // Runiczny slup, logika w MagiaPillarPiece. Prefab to kopia kamiennego
    // elementu z gry, z wlasnym modelem, materialem i ikona slupa.
    public static class MagiaPillar
    {
        /// <summary>
        /// Per-channel brightness multiplier that MakeMaterial passes to Opaque; each channel is
        /// multiplied and capped at 255, so 80 becomes 208 and 100 becomes 255.
        /// </summary>
        internal const float AlbedoGain = 2.6f;
        /// <summary>
        /// Set by DumpInstance so that only its first call in the process writes to the log.
        /// </summary>
        private static bool s_dumped;

        /// <summary>
        /// Name that CreateClonedPrefab gives the cloned prefab in Build.
        /// </summary>
        public const string PiecePrefabName = "MagiaRuniczna_SlupRuniczny";
        /// <summary>
        /// Localization token; Register adds the same key without the leading "$".
        /// </summary>
        public const string PieceToken = "$piece_magiaruniczna_slup";

        /// <summary>
        /// Register checks that all four of these resources exist; the result is only stored in
        /// ResourcesPresent, and Build runs whether or not they exist.
        /// </summary>
        internal const string ResMesh = "MagiaRuniczna.Slup.mesh";
        internal const string ResAlbedo = "MagiaRuniczna.Slup.albedo.png";
        internal const string ResNormal = "MagiaRuniczna.Slup.normal.png";
        internal const string ResIcon = "MagiaRuniczna.Slup.icon.png";

        public const float PoolCap = 600f;
        public const float PoolCapGebo = 1000f;
        public const float FeedFloor = 60f;
        public const float FeedFloorSeconds = 3f;
        public const float FeedTopPerSec = 3f;
        public const float FeedTop = 100f;
        public const float PourPerSec = 30f;
        public const float ZonePortion = 100f;
        public const float HoldSeconds = 1.5f;

        /// <summary>
        /// Starting value, replaced on the first successful LoadMesh by the niche centre measured
        /// from the mesh; it always has Y = 0 and a horizontal length of at most 0.12. It equals
        /// NicheCentre's fallback.
        /// </summary>
        public static Vector3 NicheOffset = new Vector3(0f, 0f, 0.12f);
        /// <summary>
        /// Starting height, replaced by the highest vertex Y once LoadMesh succeeds; it matches the
        /// 1.2 height of the box collider that Build adds.
        /// </summary>
        public static float MeshTop = 1.2f;

        internal static ConfigEntry<float> GlyphHeightCfg;
        /// <summary>
        /// Uses the config value, or 1.50 while the entry is unbound, clamped to the range
        /// 1.1800001 to 2.5; for example 3.0 gives 2.5 and 1.0 gives 1.1800001.
        /// </summary>
        public static float GlyphLocalHeight { get { return Mathf.Clamp(GlyphHeightCfg != null ? GlyphHeightCfg.Value : 1.50f, 1.1800001f, 2.50f); } }
        public const float NicheHeight = 1.08f;
        public const float DefaultGlyphHeight = 1.5f;
        public const float ZoneLift = 0.45f;
        public const float GlyphPartMinHeight = 0.6f;
        public const float ShortPress = 0.6f;

        /// <summary>
        /// Set to true only at the end of Build, after the piece has been handed to PieceManager.
        /// </summary>
        internal static bool Registered;
        internal static bool ResourcesPresent;
        private static Mesh s_mesh;
        /// <summary>
        /// Diagnostic summary that MakeMaterial builds from the albedo, mesh and material reports.
        /// </summary>
        internal static string s_check = "";
        /// <summary>
        /// Stays at -1 until MeshCheck runs; after that it holds a percentage from 0 to 100.
        /// </summary>
        internal static float WindingBadPct = -1f;
        /// <summary>
        /// Starts true; Build sets it to the WearNTear flag, which it has just set to false, so it
        /// becomes false only when the cloned prefab has a WearNTear.
        /// </summary>
        internal static bool NoSupportWear = true;

        /// <summary>
        /// Both strings are filled in Build (the source of the base material and its dump) and
        /// printed by DumpInstance.
        /// </summary>
        internal static string s_matSource = "";
        internal static string s_baseDump = "";

        // === Zasoby ===

        internal static Mesh LoadMesh()
        {
            // Only the first successful load builds the mesh, so MeshTop and NicheOffset are
            // measured only once; later calls return the same shared instance.
            if (s_mesh != null) return s_mesh;
            byte[] data = ReadResource(ResMesh);
            // Twelve bytes is the smallest header: 4 skipped bytes, then the vertex count and the
            // index count as Int32 values. Each vertex then takes 32 bytes (position, normal, UV
            // as floats), followed by the indices as UInt16.
            if (data == null || data.Length < 12) return null;
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                // The first 4 bytes are skipped and never checked.
                r.ReadBytes(4);
                int vc = r.ReadInt32();
                int ic = r.ReadInt32();
                Vector3[] vertices = new Vector3[vc];
                Vector3[] normals = new Vector3[vc];
                Vector2[] uvs = new Vector2[vc];
                for (int i = 0; i < vc; i++)
                {
                    vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                int[] tris = new int[ic];
                // Indices are read as 16-bit values, so the file can address vertices 0 to 65535
                // only.
                for (int i = 0; i < ic; i++) tris[i] = r.ReadUInt16();
                Mesh m = new Mesh { name = "SlupRuniczny" };
                m.vertices = vertices;
                m.normals = normals;
                m.uv = uvs;
                Color32[] vcol = new Color32[vc];
                // Every vertex gets opaque white as its vertex colour.
                for (int i = 0; i < vc; i++) vcol[i] = new Color32(255, 255, 255, 255);
                m.colors32 = vcol;
                m.triangles = tris;
                // Tangents are computed after the normals, UVs and triangles are set, because the
                // calculation reads all three; the normal map needs them.
                m.RecalculateTangents();
                m.RecalculateBounds();
                s_mesh = m;
                // The niche is measured from vertices within 0.08 of the top: with a top of 1.2,
                // only vertices at y ≥ 1.12 count. If this throws, the error goes to MagiaLog.Site
                // and the earlier MeshTop and NicheOffset values stay.
                try { MeshTop = TopOf(vertices, MeshTop); NicheOffset = ClampNiche(NicheCentre(vertices, MeshTop - 0.08f)); }
                catch (Exception ex) { MagiaLog.Site("MagiaPillar.LoadMesh#1", ex); }
            }
            return s_mesh;
        }

        private static Material MakeMaterial(Material baseMat)
        {
            // Shader order: Standard when the config option is on and Shader.Find returns it;
            // otherwise a copy of baseMat; otherwise a new material on Custom/Piece, or on
            // Standard if Custom/Piece is missing.
            bool standard = MagiaRunicznaPlugin.PillarStandardShader != null && MagiaRunicznaPlugin.PillarStandardShader.Value;
            Shader std = standard ? Shader.Find("Standard") : null;
            Material mat;
            if (std != null)
            {
                mat = new Material(std);
            }
            else if (baseMat != null)
            {
                mat = new Material(baseMat);
            }
            else
            {
                Shader sh = Shader.Find("Custom/Piece");
                if (sh == null) sh = Shader.Find("Standard");
                mat = new Material(sh);
            }
            mat.name = "SlupRuniczny";
            MagiaPieceRipple937.Zero(mat);
            // Tekstury: normalna z kanalem R przeniesionym do alfy, albedo
            // rozjasnione i nieprzezroczyste.
            var albedo = LoadTexture(ResAlbedo, false, true, true);
            // Both textures are loaded readable on the CPU so their pixels can be rewritten before
            // UploadGpu drops the CPU copy.
            var normal = LoadTexture(ResNormal, true, true, true);
            // PackNormal has to run before UploadGpu; once uploaded with Apply(false, true), the
            // pixels can no longer be read.
            if (normal != null) { PackNormal(normal); UploadGpu(normal); }
            string alReport = "";
            if (albedo != null)
            {
                var opaque = Opaque(albedo, AlbedoGain, out alReport);
                // Opaque builds a new texture, so the readable source is destroyed here; the
                // ReferenceEquals check keeps the texture from being destroyed if the same one is
                // returned.
                if (!ReferenceEquals(opaque, albedo)) { UnityEngine.Object.Destroy(albedo); }
                UploadGpu(opaque);
                mat.SetTexture("_MainTex", opaque);
                mat.mainTextureScale = new Vector2(1f, 1f);
                mat.mainTextureOffset = new Vector2(0f, 0f);
            }
            if (normal != null && mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", normal);
                mat.EnableKeyword("_NORMALMAP");
            }
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0f);
            if (mat.HasProperty("_OffsetNoise")) mat.SetTexture("_OffsetNoise", null);
            mat.DisableKeyword("_EMISSION");
            // This replaces the whole keyword list, including any keywords copied from baseMat.
            // Only _NORMALMAP is kept, and only when a normal map was loaded.
            try { mat.shaderKeywords = normal != null ? new[] { "_NORMALMAP" } : new string[0]; }
            catch (Exception ex) { MagiaLog.Site("MagiaPillar.MakeMaterial#1", ex); }
            // Kolejka Geometry, material nieprzezroczysty.
            mat.renderQueue = 2000;
            // LoadMesh returns the cached mesh here, and MeshCheck also updates WindingBadPct. The
            // final note appears only when Standard was requested but Shader.Find did not return
            // it.
            s_check = "albedo " + alReport + " | " + MeshCheck(LoadMesh()) + " | materiał " + DumpMaterialFull(mat)
                + (standard && std == null ? " | brak shadera Standard, został shader gry" : "");
            MagiaRunicznaPlugin.Log?.LogInfo("Słup runiczny, sprawdzenie: " + s_check);
            return mat;
        }

        // Rozjasnia albedo o gain i ustawia pelna alfe; raport podaje format,
        // najmniejsza alfe oraz jasnosc przed i po rozjasnieniu.
        internal static Texture2D Opaque(Texture2D src, float gain, out string report)
        {
            // The source must be readable on the CPU, which holds for the albedo that MakeMaterial
            // loads.
            Color32[] px = src.GetPixels32();
            byte minAlpha = 255;
            long sumBefore = 0;
            long sumAfter = 0;
            int[] hist = new int[256];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                if (c.a < minAlpha) minAlpha = c.a;
                // Brightness is the largest of R, G and B; it goes into a 256-bin histogram and
                // into the sum taken before scaling.
                int v = Mathf.Max((int)c.r, Mathf.Max((int)c.g, (int)c.b));
                hist[v]++;
                sumBefore += v;
                // Each channel is scaled, capped at 255 and truncated to a byte; alpha is always
                // set to 255.
                px[i] = new Color32((byte)Mathf.Min(255f, c.r * gain), (byte)Mathf.Min(255f, c.g * gain),
                    (byte)Mathf.Min(255f, c.b * gain), 255);
                sumAfter += Mathf.Max((int)px[i].r, Mathf.Max((int)px[i].g, (int)px[i].b));
            }
            int median = 0;
            int acc = 0;
            // The median is the first bin where the running count reaches half the pixels. For
            // pixel values 10, 10, 200, 200, the count at bin 10 is 2, and 2·2 ≥ 4, so the median
            // is 10.
            for (; median < 255; median++)
            {
                acc += hist[median];
                if (acc * 2 >= px.Length) break;
            }
            // The result is a new RGBA32, sRGB texture with mipmaps. Apply(true) builds the
            // mipmaps and keeps it readable until UploadGpu runs.
            Texture2D t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, false);
            t.SetPixels32(px);
            t.Apply(true);
            t.name = src.name;
            t.wrapMode = src.wrapMode;
            t.filterMode = src.filterMode;
            t.anisoLevel = src.anisoLevel;
            report = "format " + src.format.ToString() + ", alfa najmniej " + minAlpha + ", jasność średnio " + (sumBefore / px.Length)
                + " mediana " + median + " → po rozjaśnieniu ×" + gain.ToString("0.0") + " średnio " + (sumAfter / px.Length);
            return t;
        }

        private static Sprite LoadIcon()
        {
            // Loaded without mipmaps and kept readable, then applied and passed to UploadGpu. If
            // the resource is missing this returns null, and the piece's Icon is then null.
            Texture2D tex = LoadTexture(ResIcon, false, false, true);
            if (tex == null) return null;
            tex.Apply(false, false);
            UploadGpu(tex);
            try { MagiaRunicznaPlugin.Log?.LogInfo("Slup 4222: nowa ikona"); }
            catch (Exception ex) { MagiaLog.Site("Slup4127.Ikona", ex); }
            // The sprite covers the whole texture and has its pivot at the centre.
            return Sprite.Create(tex, new Rect(0, 0, (float)tex.width, (float)tex.height), new Vector2(0.5f, 0.5f));
        }

        internal static Texture2D LoadTexture(string res, bool linear)
            => LoadTexture(res, linear, true, false);
        internal static Texture2D LoadTexture(string res, bool linear, bool mipmaps)
            => LoadTexture(res, linear, mipmaps, false);
        internal static Texture2D LoadTexture(string res, bool linear, bool mipmaps, bool cpuReadable)
        {
            byte[] data = ReadResource(res);
            if (data == null) return null;
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, linear);
            // ImageConversion.LoadImage is found by reflection. If the method is not found, or it
            // returns false, this returns null.
            var m = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
            if (m == null || !(bool)m.Invoke(null, new object[] { t, data })) return null;
            t.name = res;
            // Wrap mode is Clamp. With mipmaps the filter is trilinear with anisotropy 4; without
            // them it is bilinear with anisotropy 1.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
            t.anisoLevel = mipmaps ? 4 : 1;
            // A readable texture is returned without uploading, so the caller must call UploadGpu
            // later, as MakeMaterial and LoadIcon do.
            if (cpuReadable) return t;
            UploadGpu(t);
            return t;
        }

        // Kompresja (gdy wymiary sa wielokrotnoscia 4) i wyslanie na karte
        // graficzna ze zwolnieniem kopii w pamieci operacyjnej.
        internal static void UploadGpu(Texture2D tex)
        {
            if (tex == null) return;
            // `& 3` tests for a multiple of 4: a width of 512 passes, 510 fails, and that texture
            // stays uncompressed. An exception here is logged and the upload still goes ahead.
            try { if ((tex.width & 3) == 0 && (tex.height & 3) == 0) { tex.Compress(true); } }
            catch (Exception ex) { MagiaLog.Site("MagiaPillar.UploadGpu.Compress", ex); }
            // Apply(false, true) does not rebuild mipmaps and makes the texture unreadable, so any
            // later GetPixels32 on it will fail.
            try { tex.Apply(false, true); }
            catch (Exception ex) { MagiaLog.Site("MagiaPillar.UploadGpu.Apply", ex); }
        }

        internal static byte[] ReadResourceBytes(string name) => ReadResource(name);

        private static byte[] ReadResource(string name)
        {
            try
            {
                using (Stream s = MagiaZasoby.Open(name))
                {
                    // A null stream from MagiaZasoby.Open means the resource is missing, and null
                    // is returned. Exceptions are logged and also give null.
                    if (s == null) return null;
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaPillar.L462", ex);
                return null;
            }
        }

        internal static string MeshCheck(Mesh m)
        {
            if (m == null) return "brak siatki";
            Vector3[] v = m.vertices;
            Vector3[] n = m.normals;
            int[] t = m.triangles;
            int bad = 0;
            int tris = t.Length / 3;
            for (int i = 0; i < t.Length; i += 3)
            {
                // The face normal is the cross product of two edges. A triangle counts as flipped
                // when it points against the sum of its three stored normals. For (0,0,0),
                // (1,0,0), (0,1,0) the cross product is (0,0,1), so stored normals along −Z make
                // it count as flipped.
                Vector3 g = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                if (Vector3.Dot(g, n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) < 0f) bad++;
            }
            // A mesh with no triangles reports 100%.
            WindingBadPct = tris > 0 ? 100f * bad / tris : 100f;
            return "siatka " + m.vertexCount + " wierzchołków, " + tris + " trójkątów, podsiatki " + m.subMeshCount
                + ", granice " + m.bounds.size.ToString("F2") + ", odwrócone trójkąty " + WindingBadPct.ToString("0.0") + "%";
        }

        internal static string DumpMaterialFull(Material m)
        {
            var sb = new System.Text.StringBuilder(DumpMaterial(m));
            try
            {
                sb.Append(" kolejka=").Append(m.renderQueue);
                Shader s = m.shader;
                // Only Float, Range and Color properties are listed; texture slots come from
                // DumpMaterial. An exception is added to the text instead of being logged.
                int n = s.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    var type = s.GetPropertyType(i);
                    string name = s.GetPropertyName(i);
                    if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range)
                        sb.Append(" ").Append(name).Append("=").Append(m.GetFloat(name).ToString("0.###"));
                    else if (type == ShaderPropertyType.Color)
                        sb.Append(" ").Append(name).Append("=").Append(m.GetColor(name).ToString("F2"));
                }
            }
            catch (Exception ex) { sb.Append(" (właściwości: ").Append(ex.Message).Append(")"); }
            return sb.ToString();
        }

        internal static string DumpMaterial(Material m)
        {
            if (m == null) return "brak materiału";
            var sb = new System.Text.StringBuilder();
            sb.Append("shader=").Append(m.shader != null ? m.shader.name : "null");
            // Keywords and textures each have their own try, so a failure in one still leaves the
            // other in the dump.
            try { sb.Append(" słowa=[").Append(string.Join(",", m.shaderKeywords)).Append("]"); }
            catch (Exception ex) { MagiaLog.Site("MagiaPillar.DumpMaterial#1", ex); }
            try
            {
                foreach (string tname in m.GetTexturePropertyNames())
                {
                    Texture t = m.GetTexture(tname);
                    sb.Append(" ").Append(tname).Append("=")
                      .Append(t == null ? "null" : t.name + " " + t.width + "x" + t.height
                          + (t is Texture2D tt2 ? " " + tt2.format.ToString() : ""));
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPillar.DumpMaterial#2", ex); }
            return sb.ToString();
        }

        internal static void DumpInstance(GameObject go)
        {
            // s_dumped is set before the dump is built, so even if this call throws there will be
            // no second attempt.
            if (s_dumped || go == null) return;
            s_dumped = true;
            var sb = new System.Text.StringBuilder("Słup runiczny, stan obiektu: ");
            sb.Append("LODGroup=").Append(go.GetComponentInChildren<LODGroup>(true) != null);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                sb.Append(" | renderer ").Append(r.name)
                  .Append(" włączony=").Append(r.enabled && r.gameObject.activeInHierarchy);
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                    sb.Append(" siatka=").Append(mf.sharedMesh.name)
                      .Append(" v=").Append(mf.sharedMesh.vertexCount)
                      .Append(" podsiatki=").Append(mf.sharedMesh.subMeshCount)
                      .Append(" granice=").Append(mf.sharedMesh.bounds.size.ToString("F2"));
                sb.Append(" materiały=").Append(r.sharedMaterials.Length)
                  .Append(" ").Append(DumpMaterial(r.sharedMaterial));
            }
            sb.Append(" | źródło materiału=").Append(s_matSource).Append(" (").Append(s_baseDump).Append(")");
            MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
        }

        // Normalna: kanal R przechodzi do alfy, a R dostaje 255.
        internal static void PackNormal(Texture2D t)
        {
            Color32[] px = t.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                // G and B stay as they are. For example, (128,200,255,255) becomes
                // (255,200,255,128); Apply(true) rebuilds the mipmaps and keeps the texture
                // readable.
                px[i].a = px[i].r;
                px[i].r = 255;
            }
            t.SetPixels32(px);
            t.Apply(true);
        }

        public static Vector3 ClampNiche(Vector3 v)
        {
            // Y is dropped and the horizontal length is capped at 0.12. For example, (0.3,0.5,0.4)
            // becomes (0.3,0,0.4) with length 0.5, which is scaled to (0.072,0,0.096).
            v.y = 0f;
            if (v.magnitude > 0.12f) return v.normalized * 0.12f;
            return v;
        }

        public static float TopOf(Vector3[] pos, float fallback)
        {
            float top = float.MinValue;
            if (pos != null)
                foreach (var p in pos)
                    if (p.y > top) top = p.y;
            // A null or empty array gives the fallback value.
            return top == float.MinValue ? fallback : top;
        }

        public static Vector3 NicheCentre(Vector3[] pos, float fromY)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            int n = 0;
            if (pos != null)
                foreach (var p in pos)
                {
                    // Only vertices at or above fromY count, and the result is the centre of their
                    // X/Z bounding box. With X from −0.2 to 0.2 and Z from 0 to 0.3, the centre is
                    // (0, 0, 0.15).
                    if (p.y < fromY) continue;
                    n++;
                    if (p.x < minX) minX = p.x; if (p.x > maxX) maxX = p.x;
                    if (p.z < minZ) minZ = p.z; if (p.z > maxZ) maxZ = p.z;
                }
            // With no qualifying vertices, this returns the same (0,0,0.12) that NicheOffset
            // starts with.
            if (n == 0) return new Vector3(0f, 0f, 0.12f);
            return new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
        }

        // === Prefab i rejestracja ===

        public static void Register()
        {
            try
            {
                Assembly _ = Assembly.GetExecutingAssembly();
                ResourcesPresent = MagiaZasoby.Exists(ResMesh) && MagiaZasoby.Exists(ResAlbedo)
                                   && MagiaZasoby.Exists(ResNormal) && MagiaZasoby.Exists(ResIcon);
                // Both languages get the same texts; the English entry receives its own copy of
                // the dictionary.
                var loc = LocalizationManager.Instance.GetLocalization();
                var dict = new Dictionary<string, string> {
                    { "piece_magiaruniczna_slup", "Słup runiczny" },
                    { "piece_magiaruniczna_slup_desc",
                      "Kamienny słup z niszą u szczytu. Z Księgą Run w ręce patrz na słup i przytrzymaj E " +
                      "przez półtorej sekundy: osadzisz wybraną runę, która ma krąg. Krąg stoi wtedy na stałe " +
                      "i nie znika po 15 minutach. Słup ma własny zapas eitru: przytrzymaj E, aby go dolać. " +
                      "Panel słupa (krótkie E) i dolewanie działają także bez Księgi w ręce. " +
                      "Osadzenie i zmiana runy nic nie kosztują. Gdy zapas się skończy, runa gaśnie i czeka. " +
                      "Runę zdejmuje się, wyłączając ją w panelu słupa." }
                };
                string pl = "Polish";
                loc.AddTranslation(ref pl, dict);
                string en = "English";
                loc.AddTranslation(ref en, new Dictionary<string, string>(dict));
                // Building waits for this event because Build looks up and clones game prefabs.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Słup runiczny: rejestracja " + e.Message); }
        }

        private static void OnVanilla()
        {
            // The handler unsubscribes before building, so Build runs only once even if the event
            // fires again. Any exception is logged as an error.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Słup runiczny: " + e); }
        }

        private static void Build()
        {
            // --- szablon: element z gry ---
            string src = null;
            // The first candidate that exists and has a Piece component becomes the template. If
            // none qualifies, an error is logged and nothing is registered.
            foreach (var cand in new[] { "stone_pillar", "stone_wall_1x1", "wood_pole" })
            {
                GameObject c = null;
                try { c = PrefabManager.Instance.GetPrefab(cand); } catch (Exception ex) { MagiaLog.Site("MagiaPillar.Build#1", ex); }
                if (c != null && c.GetComponent<Piece>() != null) { src = cand; break; }
            }
            if (src == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Słup runiczny: brak kamiennego elementu z gry do skopiowania.");
                return;
            }
            // Koszt materiałów zużywanych przy wznoszeniu (RequirementConfig.Amount).
            var cfg = new PieceConfig
            {
                Name = PieceToken,
                Description = "$piece_magiaruniczna_slup_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "piece_workbench",
                Icon = LoadIcon(),
                Requirements = new[]
                {
                    new RequirementConfig("Stone", 10, 0, true),
                    new RequirementConfig("RoundLog", 6, 0, true),
                    new RequirementConfig("SurtlingCore", 1, 0, true),
                    new RequirementConfig("Copper", 3, 0, true),
                }
            };
            // The clone keeps the template's other components, such as Piece and WearNTear, which
            // are adjusted further down.
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, src);
            if (go == null) { MagiaRunicznaPlugin.Log?.LogError("Słup runiczny: kopia " + src + " się nie udała."); return; }

            // Material bazowy z drewnianego budulca (shader Custom/Piece z tekstura).
            Material baseMat = null;
            // Uses the first renderer among these prefabs whose material uses Custom/Piece and has
            // a main texture; s_matSource records which prefab it came from.
            foreach (var cand in new[] { "woodwall", "wood_wall_half", "wood_floor", "wood_beam",
                                         "wood_door", "piece_chest_wood", "wood_pole", "wood_pole2" })
            {
                GameObject g = null;
                try { g = PrefabManager.Instance.GetPrefab(cand); } catch (Exception ex) { MagiaLog.Site("MagiaPillar.RequirementConfig#1", ex); }
                if (g == null) continue;
                foreach (MeshRenderer r2 in g.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material m2 = r2 != null ? r2.sharedMaterial : null;
                    if (m2 == null || m2.shader == null || m2.shader.name != "Custom/Piece" || m2.mainTexture == null) continue;
                    baseMat = m2; break;
                }
                if (baseMat != null) { s_matSource = cand; break; }
            }
            // The fallback is an untextured Custom/Piece material. If that shader is missing,
            // baseMat stays null and MakeMaterial falls back to its own shader search.
            if (baseMat == null)
            {
                Shader cs = Shader.Find("Custom/Piece");
                if (cs != null) { baseMat = new Material(cs); s_matSource = "nowy materiał Custom/Piece"; }
            }
            s_baseDump = DumpMaterial(baseMat);

            // Z kopii znikaja LODGroup, kolidery, renderer, siatka i dzieci.
            var lod = go.GetComponent<LODGroup>();
            // DestroyImmediate removes the parts at once, so the old visuals and colliders are
            // gone before the new model is added.
            if (lod != null) { UnityEngine.Object.DestroyImmediate(lod); }
            foreach (var col in go.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null) { UnityEngine.Object.DestroyImmediate(mr); }
            var kidsMf = go.GetComponent<MeshFilter>();
            if (kidsMf != null) { UnityEngine.Object.DestroyImmediate(kidsMf); }
            // The loop runs from the last child down, so removing a child does not change the
            // indices still to be visited.
            for (int ci = go.transform.childCount - 1; ci >= 0; ci--)
            {
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(ci).gameObject);
            }

            // Warstwa „piece”, zeby namiar gracza widział slup.
            int layer = LayerMask.NameToLayer("piece");
            // If there is no "piece" layer, the root's own layer is used.
            if (layer < 0) layer = go.layer;

            var model = new GameObject("SlupModel");
            model.layer = layer;
            model.transform.SetParent(go.transform, false);
            var mf = model.AddComponent<MeshFilter>();
            mf.sharedMesh = LoadMesh();
            var mrr = model.AddComponent<MeshRenderer>();
            mrr.sharedMaterial = MakeMaterial(baseMat);
            var coll = model.AddComponent<BoxCollider>();
            // The box spans y = 0 to 1.2, matching the default MeshTop; it is not resized to fit
            // the loaded mesh.
            coll.center = new Vector3(0f, 0.6f, 0f);
            coll.size = new Vector3(0.6f, 1.2f, 0.58f);
            // Slup zawsze zdrowy: bez kruszenia, bez wodnej wersji.
            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // The new, worn and broken states all point at the same model, so damage does not
                // change what is shown. The wet variant is cleared.
                wnt.m_new = model; wnt.m_worn = model; wnt.m_broken = model; wnt.m_wet = null;
                wnt.m_noSupportWear = false; NoSupportWear = wnt.m_noSupportWear;
            }
            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = PieceToken;
                piece.m_description = "$piece_magiaruniczna_slup_desc";
            }
            MagiaPieceRules.PlaceAnywhere(piece, "Słup runiczny");
            go.AddComponent<MagiaPillarPiece>();

            MagiaShipPin.Attach(go).FullRot = true;
            go.AddComponent<MagiaPillarShipGuard>();

            // CustomPiece applies cfg (the hammer table, category, workbench, icon and costs) when
            // the piece is added.
            var cp = new CustomPiece(go, cfg);
            PieceManager.Instance.AddPiece(cp);
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Słup runiczny: dodany do młotka (kopia " + src + ", siatka "
                + (s_mesh != null ? s_mesh.vertexCount : 0) + " wierzchołków).");
        }

        /// <summary>
        /// True when MagiaPillarPiece.Aimed returns a pillar for this player.
        /// </summary>
        public static bool IsAimedBy(Player p) => MagiaPillarPiece.Aimed(p) != null;
    }
}
