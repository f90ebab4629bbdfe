/*
 * Assembles the in-game model of the well from a glb file read from a disk folder or from a
 * resource inside the dll, giving each mesh part a material chosen by its name. Build drives the
 * flow: Bytes supplies the file, MagiaTeczoweGlb960 turns it into meshes, MatOf picks materials,
 * SplitBrightWood and FinishWell adjust the meshes, and the renderers are grouped into a two-level
 * LODGroup. It then adds a base collider, three lights and a looping sound. Shaders, materials,
 * the icon and the audio clip sit in static caches, so later builds reuse them. TickLights later
 * finds those lights by name and rescales their intensity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna {
  // Model Studni Odyna wczytywany z pliku glb parserem 960,
  // z materialami, kolizja, swiatlami i dzwiekiem.
  internal static class MagiaStudnia963Model {
    /// <summary>
    /// Static caches shared by every build; a null entry means not loaded yet or failed, so the
    /// next call tries again.
    /// </summary>
    static Sprite s_icon;
    static AudioClip s_loop;
    static Shader s_piece;
    static Shader s_standard;

    /// <summary>
    /// One-shot log flags: once set, the matching log line is never written again in this process.
    /// </summary>
    static bool s_bytesLog = false;
    static bool s_matLogged = false;

    // Katalog z plikami studni na dysku.
    internal static string Dir() {
      // Returns the first candidate folder that exists, in the listed order, or null.
      // Assembly.Location is empty for an assembly loaded from bytes, and in that case no path can
      // be built.
      try {
        string asmFile = typeof(MagiaStudnia963Model).Assembly.Location;
        if (string.IsNullOrEmpty(asmFile)) return null;
        string modDir = Path.GetDirectoryName(asmFile);
        string parentDir = Path.GetDirectoryName(modDir);
        // The slash form is converted to the platform separator so that Path.Combine yields a
        // valid path on any OS.
        string rel = "assets/studnia963".Replace('/', Path.DirectorySeparatorChar);

        string[] cands = new string[] {
          Path.Combine(modDir, rel),
          parentDir != null ? Path.Combine(parentDir, "Telnoza-testmod", "assets", "studnia963") : null,
          Path.Combine(modDir, "Telnoza-testmod", "assets", "studnia963")
        };
        for (int i = 0; i < cands.Length; i++) {
          if (!string.IsNullOrEmpty(cands[i]) && Directory.Exists(cands[i])) return cands[i];
        }
      } catch (Exception e) {
        MagiaLog.Site("Studnia963.Dir", e);
      }
      return null;
    }

    internal static Sprite Icon() {
      // The first sprite built is returned on every later call; a failed load leaves the cache
      // empty and is retried.
      if (s_icon != null) return s_icon;
      try {
        Texture2D t = Tex("icon.png", false);
        if (t == null) return null;
        // Pivot at the centre and 100 pixels per unit, so a 256x256 icon spans 2.56 units.
        s_icon = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        s_icon.name = "MR963_StudniaIcon";
      } catch (Exception e) {
        MagiaLog.Site("Studnia963.Icon", e);
      }
      return s_icon;
    }

    static void NoteBytes(string name, string where, int n) {
      // Records only the first glb load, to show whether it came from disk or from the dll; names
      // without .glb never use up the flag.
      if (s_bytesLog) return;
      if (name == null || name.IndexOf(".glb", StringComparison.OrdinalIgnoreCase) < 0) return;
      s_bytesLog = true;
      try { MagiaRunicznaPlugin.Log?.LogInfo("Studnia 4127: zrodlo=" + where + " bajty=" + n); } catch (Exception e) { MagiaLog.Site("Studnia4127.Zrodlo", e); }
    }

    // Plik z dysku ma pierwszenstwo nad wnetrzem dll.
    internal static byte[] Bytes(string name) {
      // A file in the disk folder takes precedence; otherwise the resource name is the prefix plus
      // the file name, so "icon.png" is looked up as "MagiaRuniczna.Studnia963.icon.png". Any
      // exception is logged and null is returned.
      try {
        string d = Dir();
        if (d != null) {
          string p = Path.Combine(d, name);
          if (File.Exists(p)) {
            byte[] x = File.ReadAllBytes(p);
            NoteBytes(name, "dysk " + p, x != null ? x.Length : 0);
            return x;
          }
        }
        using (Stream s = MagiaZasoby.Open("MagiaRuniczna.Studnia963." + name)) {
          if (s == null) { NoteBytes(name, "brak", 0); return null; }
          MemoryStream m = new MemoryStream();
          s.CopyTo(m);
          byte[] r = m.ToArray();
          NoteBytes(name, "wnetrze dll", r.Length);
          return r;
        }
      } catch (Exception e) {
        MagiaLog.Site("Studnia963.Bytes " + name, e);
      }
      return null;
    }

    static Texture2D Tex(string name, bool linear) {
      try {
        byte[] d = Bytes(name);
        if (d == null) return null;
        // The 4x4 size is only a placeholder: LoadImage resizes the texture to the image. linear
        // is true only for normal maps, which must not get sRGB conversion.
        Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, true, linear);
        // LoadImage is found and called through reflection; if the method is missing or decoding
        // fails, the empty texture is destroyed and null is returned.
        MethodInfo mi = typeof(ImageConversion).GetMethod("LoadImage",
          BindingFlags.Public | BindingFlags.Static, null,
          new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
        bool ok = mi != null && (bool)mi.Invoke(null, new object[] { t, d });
        if (!ok) { UnityEngine.Object.Destroy(t); return null; }
        t.name = "MR963_" + name;
        // Repeat wrapping lets UVs outside 0..1 tile the texture.
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 8;
        MagiaTexGpu.Finish(t);
        return t;
      } catch (Exception e) {
        MagiaLog.Site("Studnia963.Tex " + name, e);
      }
      return null;
    }

    // Zapasowy shader z obiektow gry, gdy brak Custom/Piece.
    static Shader StealShader(string wantName) {
      // Scans the renderers of several game prefabs, obtained through the Jotunn PrefabManager,
      // and returns the first shader whose name matches. A null or empty wantName accepts the
      // first shader found.
      string[] probes = new string[] {
        "woodwall", "wood_floor", "wood_wall",
        "stone_wall_1x1", "stone_floor", "stone_pillar", "wood_pole"
      };
      for (int i = 0; i < probes.Length; i++) {
        GameObject prefab = null;
        try { prefab = PrefabManager.Instance?.GetPrefab(probes[i]); }
        catch (Exception e) { MagiaLog.Site("Studnia963.Steal " + probes[i], e); }
        if (prefab == null) continue;
        Renderer[] rs = prefab.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < rs.Length; r++) {
          Material mm = rs[r] != null ? rs[r].sharedMaterial : null;
          if (mm == null || mm.shader == null) continue;
          // A missing prefab or a renderer without a material is skipped, so one absent probe does
          // not end the search.
          if (string.IsNullOrEmpty(wantName) || mm.shader.name == wantName) return mm.shader;
        }
      }
      return null;
    }

    static Shader PieceShader() {
      // The search order is: Shader.Find, then a shader borrowed from game prefabs, then the
      // legacy built-in shaders. When all of them fail nothing is cached, so the next call
      // searches again.
      if (s_piece != null) return s_piece;
      string[] probes = new string[] { "Custom/Piece" };
      for (int i = 0; i < probes.Length; i++) {
        try {
          Shader s = Shader.Find(probes[i]);
          if (s != null) { s_piece = s; return s; }
        } catch (Exception e) { MagiaLog.Site("Studnia963.Shader " + probes[i], e); }
      }
      try { s_piece = StealShader("Custom/Piece"); }
      catch (Exception e) { MagiaLog.Site("Studnia963.StealPiece", e); }
      if (s_piece == null) {
        try { s_piece = Shader.Find("Legacy Shaders/VertexLit") ?? Shader.Find("Legacy Shaders/Diffuse"); }
        catch (Exception e) { MagiaLog.Site("Studnia963.ShaderVL", e); }
      }
      if (s_piece != null)
        MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: shader kamienia: " + s_piece.name);
      else
        MagiaRunicznaPlugin.Log?.LogWarning("Studnia 963: brak shadera Custom/Piece");
      return s_piece;
    }

    static Shader StandardShader() {
      // Falls back to a borrowed Standard shader, then to the piece shader, so transparent water
      // can still be drawn, only without blending.
      if (s_standard != null) return s_standard;
      try { s_standard = Shader.Find("Standard"); }
      catch (Exception e) { MagiaLog.Site("Studnia963.Std", e); }
      if (s_standard == null) {
        try { s_standard = StealShader("Standard"); }
        catch (Exception e) { MagiaLog.Site("Studnia963.StealStd", e); }
      }
      if (s_standard == null) s_standard = PieceShader();
      return s_standard;
    }

    // Material z tekstur magicznej wody, kamienia, runy i oka.
    static Material Mat(string key, string albedo, string normal, string emit, string rough, bool transparent, bool emitOn) {
      Material m;
      // The key alone decides the cache hit: the first call with a key fixes its textures, and
      // later calls with the same key ignore their other arguments.
      if (s_mats.TryGetValue(key, out m) && m != null) return m;
      // Transparent materials prefer Standard, which supports the blend setup below; opaque ones
      // prefer the piece shader. Each choice falls back to the other.
      Shader sh = transparent ? StandardShader() : PieceShader();
      if (sh == null) sh = StandardShader();
      if (sh == null) sh = PieceShader();
      if (sh == null) {
        MagiaRunicznaPlugin.Log?.LogWarning("Studnia 963: brak shadera dla " + key);
        return null;
      }
      m = new Material(sh) { name = "MR963_" + key };
      // A white tint leaves the albedo texture colours unchanged.
      if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);

      Texture2D tAlb = albedo != null ? Tex(albedo, false) : null;
      Texture2D tNrm = normal != null ? Tex(normal, true) : null;
      Texture2D tEmi = emit != null ? Tex(emit, false) : null;
      Texture2D tRough = rough != null ? Tex(rough, false) : null;
      if (tAlb != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tAlb);
      if (tNrm != null && m.HasProperty("_BumpMap")) {
        m.SetTexture("_BumpMap", tNrm);
        try { m.EnableKeyword("_NORMALMAP"); } catch (Exception e) { MagiaLog.Site("Studnia963.NrmKw", e); }
      }
      // A _Cull of 0 is CullMode.Off, so both faces of each triangle are drawn.
      if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
      if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
      // The roughness texture is never assigned; only whether it loaded picks the glossiness, 0.28
      // with it and 0.22 without.
      if (m.HasProperty("_Glossiness") && tRough != null) m.SetFloat("_Glossiness", 0.28f);
      else if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.22f);

      // Emission is turned on only when it is requested and its texture actually loaded.
      if (emitOn && tEmi != null && m.HasProperty("_EmissionMap")) {
        m.SetTexture("_EmissionMap", tEmi);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white);
        try { m.EnableKeyword("_EMISSION"); } catch (Exception e) { MagiaLog.Site("Studnia963.EmKw", e); }
      }

      if (transparent) {
        try {
          // Standard shader transparent setup: mode 3, alpha blending, no depth writes so the
          // water does not hide what lies behind it, and queue 3000, which draws after opaque
          // geometry.
          if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 3f);
          m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
          m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
          m.SetInt("_ZWrite", 0);
          m.DisableKeyword("_ALPHATEST_ON");
          m.EnableKeyword("_ALPHABLEND_ON");
          m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
          m.renderQueue = 3000;
        } catch (Exception e) { MagiaLog.Site("Studnia963.WaterMode", e); }
        // Alpha 0.72 makes the water 72% opaque; the emission colour set here replaces the white
        // set earlier with a dim blue-grey.
        if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(1f, 1f, 1f, 0.72f));
        if (emitOn && m.HasProperty("_EmissionColor")) {
          m.SetColor("_EmissionColor", new Color(0.25f, 0.35f, 0.4f));
          try { m.EnableKeyword("_EMISSION"); } catch (Exception e) { MagiaLog.Site("Studnia963.WaterEm", e); }
        }
      }
      s_mats[key] = m;
      // Only the first material created in the process is described in the log.
      if (!s_matLogged) {
        s_matLogged = true;
        Color em = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black;
        Color col = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
        try {
          MagiaRunicznaPlugin.Log?.LogInfo(
            "Studnia 4134: material=" + m.name +
            " shader=" + (m.shader != null ? m.shader.name : "brak") +
            " kolor=" + col.r.ToString("0.00") + "," + col.g.ToString("0.00") + "," + col.b.ToString("0.00") +
            " emisja=" + em.r.ToString("0.00") + "," + em.g.ToString("0.00") + "," + em.b.ToString("0.00") +
            " tekstura=" + (tAlb != null ? tAlb.name : "brak") +
            " mapa normalnych=" + (tNrm != null ? tNrm.name + " wlaczona" : "brak"));
        } catch (Exception e) { MagiaLog.Site("Studnia4129.Mat", e); }
      }
      return m;
    }

    /// <summary>
    /// Unreadable meshes are skipped because their data cannot be accessed. Parts named Raven or
    /// Eye_1 are left untouched; every other part gets all-white vertex colours and a triangle
    /// winding fix, and Stone parts also get their normals turned outward.
    /// </summary>
    static void FinishWell(Mesh mesh) {
      if (mesh == null || !mesh.isReadable) return;
      try {
        string nm = mesh.name ?? "";
        bool isRaven = nm.IndexOf("Raven", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isEye1 = nm.IndexOf("Eye_1", StringComparison.OrdinalIgnoreCase) >= 0;
        int flipped = 0;
        if (!isRaven && !isEye1) {
          int vc = mesh.vertexCount;
          Color32[] aa = new Color32[vc];
          // All vertex colours become white, which overwrites any colours the glb supplied.
          for (int i = 0; i < vc; i++) aa[i] = new Color32(255, 255, 255, 255);
          mesh.colors32 = aa;
          flipped = FaceOut(mesh);
          // Kamien: normalne zwrocone do srodka siatki obracane sa na zewnatrz.
          if (nm.IndexOf("Stone", StringComparison.OrdinalIgnoreCase) >= 0)
            flipped += StoneNormalsOut4138(mesh);
        }
        MagiaRunicznaPlugin.Log?.LogInfo(
          "Studnia 4136: czesc " + nm + " ptak=" + (isRaven ? "tak" : "nie") +
          " znak=" + (isEye1 ? "oko OdinsEye, zostawione" : "nie") +
          " odwrocone=" + flipped);
      } catch (Exception e) { MagiaLog.Site("Studnia4130.Gladkie", e); }
    }

    // Normalne kamienia maja patrzec na zewnatrz,
    // liczone wzgledem srodka bryly siatki.
    static int StoneNormalsOut4138(Mesh mesh) {
      // For each vertex, a normal whose dot product with the offset from the bounds centre is
      // negative gets flipped. Example: a vertex at (1,0,0) with centre (0,0,0) and normal
      // (-1,0,0) gives -1, so its normal becomes (1,0,0).
      Vector3[] nn = mesh.normals;
      Vector3[] vv = mesh.vertices;
      if (nn == null || vv == null || nn.Length != vv.Length || nn.Length == 0) return 0;
      Vector3 axis = mesh.bounds.center;
      int changed = 0;
      for (int i = 0; i < nn.Length; i++) {
        // The negated test also catches NaN dot products, and those normals get flipped as well.
        if (!(Vector3.Dot(nn[i], vv[i] - axis) >= 0f)) {
          nn[i] = -nn[i];
          changed++;
        }
      }
      // The mesh is written back only if something changed; the return value is the number of
      // flipped normals.
      if (changed > 0) mesh.normals = nn;
      try {
        MagiaRunicznaPlugin.Log?.LogInfo("Studnia 4138: kamien " + mesh.name + " normalne na zewnatrz=" + changed);
      } catch (Exception e) { MagiaLog.Site("Studnia4138.Normalne", e); }
      return changed;
    }

    // Sprawdza kierunek trojkatow wzgledem srodka bryly i w razie potrzeby je odwraca.
    static int FaceOut(Mesh mesh) {
      // Each triangle's normal comes from the cross product of its edges and is compared with the
      // direction from the bounds centre to the triangle's centroid.
      Vector3[] v = mesh.vertices;
      int[] t = mesh.triangles;
      if (v == null || t == null || t.Length < 3) return 0;
      Vector3 c = mesh.bounds.center;
      // Najpierw policz trojkaty z ujemnym i nieujemnym iloczynem wzgledem srodka.
      int outCount = 0, inCount = 0;
      // The i + 2 limit ignores a trailing incomplete index triple.
      for (int i = 0; i + 2 < t.Length; i += 3) {
        Vector3 a = v[t[i]], b = v[t[i + 1]], d = v[t[i + 2]];
        Vector3 n = Vector3.Cross(b - a, d - a);
        Vector3 g = (a + b + d) / 3f;
        if (Vector3.Dot(n, g - c) < 0f) outCount++; else inCount++;
      }
      // Gdy przewazaja trojkaty z ujemnym iloczynem, siatka zostaje bez zmian.
      if (outCount > inCount) return 0;
      // Inaczej odwracane sa trojkaty z ujemnym iloczynem.
      int flipped = 0;
      for (int i = 0; i + 2 < t.Length; i += 3) {
        Vector3 a = v[t[i]], b = v[t[i + 1]], d = v[t[i + 2]];
        Vector3 n = Vector3.Cross(b - a, d - a);
        Vector3 g = (a + b + d) / 3f;
        if (Vector3.Dot(n, g - c) >= 0f) continue;
        // Swapping two indices reverses the winding and negates the cross product. Degenerate
        // triangles have a zero cross product, count as non-negative and are never flipped.
        int tmp = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = tmp;
        flipped++;
      }
      if (flipped > 0) mesh.triangles = t;
      return flipped;
    }

    /// <summary>
    /// Material cache keyed by Mat's key; it is static, so every built well shares the same
    /// material instances.
    /// </summary>
    static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();

    /// <summary>
    /// Vertices whose colour channels all exceed 220 mark bright parts painted into the wood mesh.
    /// This reads the glb's original vertex colours, so it must run before FinishWell whitens them.
    /// Any new renderers go into the same LOD list as the wood part.
    /// </summary>
    static void SplitBrightWood(Transform parent, Mesh mesh, int layer, List<Renderer> lod) {
      if (mesh == null || !mesh.isReadable) return;
      Color32[] cc = mesh.colors32;
      Vector3[] vv = mesh.vertices;
      int[] tt = mesh.triangles;
      if (cc == null || vv == null || tt == null || cc.Length != vv.Length) return;

      // top becomes the highest y among bright vertices; the triangles are then sorted by their
      // distance below it.
      float top = float.MinValue;
      for (int i = 0; i < cc.Length; i++) {
        if (cc[i].r > 220 && cc[i].g > 220 && cc[i].b > 220 && vv[i].y > top)
          top = vv[i].y;
      }
      // top stays at float.MinValue when no vertex is bright, which returns here; a mesh whose
      // brightest top lies below y=0 also stays unsplit.
      if (top < 0f) return;

      List<int> drewno = new List<int>();
      List<int> hak = new List<int>();
      List<int> swiatlo = new List<int>();
      for (int i = 0; i + 2 < tt.Length; i += 3) {
        // A triangle counts as bright only if all three corners are bright; a single dark corner
        // keeps it as wood.
        bool belowe = true;
        float sy = 0f;
        for (int c = 0; c < 3; c++) {
          Color32 col = cc[tt[i + c]];
          if (col.r < 220 || col.g < 220 || col.b < 220) belowe = false;
          sy += vv[tt[i + c]].y;
        }
        sy /= 3f;
        if (!belowe) {
          // Ramie belki zostaje brazowym drewnem.
          drewno.Add(tt[i]); drewno.Add(tt[i + 1]); drewno.Add(tt[i + 2]);
          continue;
        }
        // Biale trojkaty blisko szczytu ida do krysztalu belki,
        // nizsze staja sie hakiem.
        float depth = top - sy;
        // Example: with top 2.0, a bright triangle with centroid y 1.95 has depth 0.05 and becomes
        // crystal, while one at 1.7 has depth 0.3 and becomes hook.
        if (depth < 0.12f) {
          swiatlo.Add(tt[i]); swiatlo.Add(tt[i + 1]); swiatlo.Add(tt[i + 2]);
        } else {
          hak.Add(tt[i]); hak.Add(tt[i + 1]); hak.Add(tt[i + 2]);
        }
      }
      // The mesh is left as is when there is nothing to split off or no full wood triangle would
      // remain.
      if (hak.Count + swiatlo.Count == 0 || drewno.Count < 3) return;

      // Jasne wierzcholki dostaja ciemny kolor.
      for (int i = 0; i < cc.Length; i++) {
        if (cc[i].r > 220 && cc[i].g > 220 && cc[i].b > 220)
          cc[i] = new Color32(20, 12, 8, 255);
      }
      mesh.colors32 = cc;
      // Only the index list shrinks; vertex arrays stay whole, so Extra can copy them and reuse
      // the same indices.
      mesh.triangles = drewno.ToArray();
      if (hak.Count >= 3)
        lod.Add(Extra(parent, mesh, hak, layer, "MR963_Hak", DarkIron()));
      if (swiatlo.Count >= 3)
        lod.Add(Extra(parent, mesh, swiatlo, layer, "MR963_KrysztalBelki", BeamCrystal()));
    }

    /// <summary>
    /// Creates a child under parent from a copy of the source mesh that draws only the given
    /// triangles. Every vertex colour of the copy becomes one grey-brown, and the renderer is
    /// returned for the caller's LOD list.
    /// </summary>
    static Renderer Extra(Transform parent, Mesh src, List<int> tris, int layer, string name, Material mat) {
      GameObject g = new GameObject(name) { layer = layer };
      g.transform.SetParent(parent, false);
      Mesh m = UnityEngine.Object.Instantiate(src);
      m.name = name;
      m.triangles = tris.ToArray();
      Color32[] cc = m.colors32;
      if (cc != null) {
        for (int i = 0; i < cc.Length; i++) cc[i] = new Color32(90, 84, 78, 255);
        m.colors32 = cc;
      }
      g.AddComponent<MeshFilter>().sharedMesh = m;
      Renderer r = g.AddComponent<MeshRenderer>();
      r.sharedMaterial = mat;
      return r;
    }

    /// <summary>
    /// Copies the first textured Custom/Piece material found on the forge or workbench prefab,
    /// darkens it and removes its emission. If none is found it copies the stone material instead.
    /// Each call creates a new material.
    /// </summary>
    static Material DarkIron() {
      string[] darkProbes = new string[] { "forge", "piece_workbench" };
      for (int i = 0; i < darkProbes.Length; i++) {
        GameObject prefab = null;
        // Any exception here, including a missing PrefabManager instance, is logged and the next
        // probe is tried.
        try { prefab = PrefabManager.Instance.GetPrefab(darkProbes[i]); } catch (Exception e) { MagiaLog.Site("Studnia963.Zelazo", e); }
        if (prefab == null) continue;
        MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
        for (int r = 0; r < renderers.Length; r++) {
          Material sample = renderers[r] != null ? renderers[r].sharedMaterial : null;
          if (sample == null || sample.mainTexture == null || sample.shader == null) continue;
          if (sample.shader.name != "Custom/Piece") continue;
          Material hak = new Material(sample) { name = "MR963_hak" };
          if (hak.HasProperty("_Color")) hak.SetColor("_Color", new Color(0.22f, 0.2f, 0.18f, 1f));
          if (hak.HasProperty("_EmissionColor")) {
            hak.SetColor("_EmissionColor", Color.black);
            hak.DisableKeyword("_EMISSION");
          }
          return hak;
        }
      }
      // The fallback comes from the cached stone entry, so it shares textures with ordinary stone
      // parts.
      Material sampleStone = Mat("stone", "stone_albedo.png", "stone_normal.png", null, "stone_roughness.png", false, false);
      if (sampleStone == null) return null;
      Material fallback = new Material(sampleStone) { name = "MR963_hak" };
      if (fallback.HasProperty("_EmissionColor")) {
        fallback.SetColor("_EmissionColor", Color.black);
        fallback.DisableKeyword("_EMISSION");
      }
      return fallback;
    }

    static Material s_stoneSun;

    // Kopia kamienia bez mapy normalnych, oswietlana z obu stron.
    static Material StoneSun4138(Material stone) {
      // Whichever stone material arrives first is copied once; later calls return that copy
      // whatever is passed in.
      if (s_stoneSun != null) return s_stoneSun;
      Material sun = new Material(stone) { name = "MR4138_kamien" };
      if (sun.HasProperty("_BumpMap")) sun.SetTexture("_BumpMap", null);
      sun.DisableKeyword("_NORMALMAP");
      // _TwoSidedNormals is set only on shaders that have it, which the piece shader may.
      if (sun.HasProperty("_TwoSidedNormals")) sun.SetFloat("_TwoSidedNormals", 1f);
      if (sun.HasProperty("_Metallic")) sun.SetFloat("_Metallic", 0f);
      if (sun.HasProperty("_Glossiness")) sun.SetFloat("_Glossiness", 0.12f);
      s_stoneSun = sun;
      try { MagiaRunicznaPlugin.Log?.LogInfo("Studnia 4138: kamien bez mapy normalnych, swiatlo z obu stron"); } catch (Exception e) { MagiaLog.Site("Studnia4138.Kamien", e); }
      return sun;
    }

    // Ciemny kamien bez swiecenia dla krukow, darow i belki.
    static Material DarkDress(string key) {
      // Each call makes a separate copy named by key from the cached stone material; the notice is
      // logged only once.
      Material sampleStone = Mat("stone", "stone_albedo.png", "stone_normal.png", null, "stone_roughness.png", false, false);
      if (sampleStone == null) return null;
      Material fallback = new Material(sampleStone) { name = "MR4137_" + key };
      if (fallback.HasProperty("_EmissionColor")) {
        fallback.SetColor("_EmissionColor", Color.black);
        fallback.DisableKeyword("_EMISSION");
      }
      if (!s_dress4137) {
        s_dress4137 = true;
        try { MagiaRunicznaPlugin.Log?.LogInfo("Studnia 4137: kruki, dary i haki maja ciemny kamien, bez swiecenia"); } catch (Exception e) { MagiaLog.Site("Studnia4137", e); }
      }
      return fallback;
    }

    static bool s_dress4137 = false;

    static Material BeamCrystal() {
      return DarkDress("belka");
    }

    static Material MatOf(string meshName) {
      string nm = meshName ?? "";
      // Checks run in order and the first match wins: "Wood_Raven" gets wood, and "Stone_Eye_1"
      // gets the eye material because Eye is tested before Stone. Collider parts get no material.
      if (nm.IndexOf("Collider", StringComparison.OrdinalIgnoreCase) >= 0) return null;
      if (nm.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0)
        return Mat("water", "water_albedo.png", "water_normal.png", "water_emission.png", null, true, true);
      if (nm.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0)
        return Mat("wood", "wood_albedo.png", "wood_normal.png", null, "wood_roughness.png", false, false);
      if (nm.IndexOf("Offerings", StringComparison.OrdinalIgnoreCase) >= 0)
        return DarkDress("off");
      if (nm.IndexOf("Raven", StringComparison.OrdinalIgnoreCase) >= 0)
        return DarkDress("raven");
      // The _1 suffix is matched case-sensitively, and only together with Eye or Stone; for
      // example "LOD1_Stone_1" gets the rune material and "Stone_2" plain stone.
      bool n1 = nm.EndsWith("_1", StringComparison.Ordinal);
      if (nm.IndexOf("Eye", StringComparison.OrdinalIgnoreCase) >= 0 && n1)
        return Mat("eye", "eye_albedo.png", "eye_normal.png", "eye_emission.png", null, false, true);
      if (nm.IndexOf("Stone", StringComparison.OrdinalIgnoreCase) >= 0 && n1)
        return Mat("rune", "rune_albedo.png", "rune_normal.png", "rune_emission.png", null, false, true);
      return Mat("stone", "stone_albedo.png", "stone_normal.png", null, "stone_roughness.png", false, false);
    }

    internal static GameObject Build(Transform parent, int layer) {
      // The root is reset to an identity local transform so that the glb coordinates map directly
      // onto the parent's space.
      GameObject root = new GameObject("Model") { layer = layer };
      root.transform.SetParent(parent, false);
      root.transform.localPosition = Vector3.zero;
      root.transform.localRotation = Quaternion.identity;
      root.transform.localScale = Vector3.one;

      byte[] data = Bytes("StudniaOdyna.glb");
      List<MagiaTeczoweGlb960> parts = data != null ? MagiaTeczoweGlb960.FromBytes(data, "StudniaOdyna.glb") : null;
      // Without mesh data a collider-less cylinder stands in: the primitive is 2 units tall, so
      // y=1 puts its base at the root, and a scale of 2.4 gives a 2.4 unit diameter. This path
      // adds only the base collider, with no lights or sound.
      if (parts == null || parts.Count == 0) {
        MagiaRunicznaPlugin.Log?.LogWarning("Studnia 963: brak siatki StudniaOdyna.glb");
        GameObject stub = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        stub.name = "Stub";
        stub.transform.SetParent(root.transform, false);
        stub.transform.localPosition = new Vector3(0f, 1f, 0f);
        stub.transform.localScale = new Vector3(2.4f, 1f, 2.4f);
        UnityEngine.Object.DestroyImmediate(stub.GetComponent<Collider>());
        AddFoot(root, layer);
        return root;
      }

      List<Renderer> lod0 = new List<Renderer>();
      List<Renderer> lod1 = new List<Renderer>();
      Mesh colliderMesh = null;

      for (int i = 0; i < parts.Count; i++) {
        MagiaTeczoweGlb960 pod = parts[i];
        // Parts with no positions are skipped, so they produce no objects.
        if (pod == null || pod.Pos == null) continue;
        string name = pod.Name ?? "";
        Mesh mesh = MagiaTeczoweGlb960.ToMesh(pod);
        if (mesh == null) continue;
        mesh.name = "MR963_" + name;

        // Collider parts are not drawn; if several exist, the last one is used.
        if (name.IndexOf("Collider", StringComparison.OrdinalIgnoreCase) >= 0) {
          colliderMesh = mesh;
          continue;
        }

        GameObject go = new GameObject(name) { layer = layer };
        go.transform.SetParent(root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        Material m = MatOf(name);
        // Kamien dostaje wersje bez mapy normalnych, oswietlana z obu stron.
        if (m != null && m.name == "MR963_stone") m = StoneSun4138(m);
        mr.sharedMaterial = m;
        mr.shadowCastingMode = ShadowCastingMode.On;
        mr.receiveShadows = true;

        // Names starting with LOD1 make the distant level; every other part belongs to LOD0.
        bool isLod1 = name.StartsWith("LOD1", StringComparison.OrdinalIgnoreCase);
        // The wood split must come before FinishWell, which replaces the bright vertex colours it
        // looks for with white.
        if (name.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0)
          SplitBrightWood(root.transform, mesh, layer, isLod1 ? lod1 : lod0);
        FinishWell(mesh);
        if (isLod1) lod1.Add(mr);
        else lod0.Add(mr);
      }

      // A non-convex MeshCollider follows the exact shape. The object gets no MeshRenderer, so the
      // collider mesh is never drawn.
      if (colliderMesh != null) {
        GameObject go = new GameObject("Collider") { layer = layer };
        go.transform.SetParent(root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = colliderMesh;
        MeshCollider mc = go.AddComponent<MeshCollider>();
        mc.sharedMesh = colliderMesh;
        mc.convex = false;
        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        if (mr != null) mr.enabled = false;
      }

      LODGroup lg = root.AddComponent<LODGroup>();
      List<LOD> levels = new List<LOD>();
      // LOD0 shows while the model fills more than 5% of the screen height and LOD1 down to 0.4%;
      // below that it is culled. When only one list has renderers, its threshold becomes the only
      // level.
      if (lod0.Count > 0) levels.Add(new LOD(0.05f, lod0.ToArray()));
      if (lod1.Count > 0) levels.Add(new LOD(0.004f, lod1.ToArray()));
      if (levels.Count > 0) {
        lg.SetLODs(levels.ToArray());
        // The screen-height test uses a 4 unit size measured around a point 0.6 above the base.
        lg.localReferencePoint = new Vector3(0f, 0.6f, 0f);
        lg.size = 4f;
      }
      // LOD1 pozostaje wlaczony.
      for (int i = 0; i < lod1.Count; i++) {
        if (lod1[i] != null) lod1[i].enabled = true;
      }
      AddFoot(root, layer);
      // The lights and sound are added after the LOD setup, so they stay outside the LODGroup and
      // are not hidden with distance.
      AddLights(root.transform, layer);
      AddAudio(root.transform);
      return root;
    }

    // Plaski BoxCollider u podstawy studni.
    static void AddFoot(GameObject root, int layer) {
      // The box spans y 0 to 0.4 and 2.6 units on each side, which gives the base a solid, flat
      // footing.
      GameObject fg = new GameObject("MR987_Osadzenie") { layer = layer };
      fg.transform.SetParent(root.transform, false);
      BoxCollider bc = fg.AddComponent<BoxCollider>();
      bc.center = new Vector3(0f, 0.2f, 0f);
      bc.size = new Vector3(2.6f, 0.4f, 2.6f);
    }

    // Trzy swiatla: kotwica z cieniem, reflektor w gore i swiatlo glebi.
    static void AddLights(Transform root, int layer) {
      // The positions and colours come from MagiaStudnia963Rules. The object names must stay equal
      // to the strings TickLights searches for, or the intensity updates miss these lights.
      AddPoint("LightAnchor", root, MagiaStudnia963Rules.LightAnchor, MagiaStudnia963Rules.LightAnchorColor, 3.6f, true);
      Light rise = AddPoint("LightRise", root, MagiaStudnia963Rules.LightRise, MagiaStudnia963Rules.LightRiseColor, 3.4f, false);
      // Drugie swiatlo swieci stozkiem w gore.
      try {
        if (rise != null) {
          // LookRotation(up) points the light's forward axis upward, and a spot light shines along
          // that axis with an 80 degree cone.
          rise.type = LightType.Spot;
          rise.spotAngle = 80f;
          rise.transform.localRotation = Quaternion.LookRotation(Vector3.up);
        }
      } catch (Exception e) { MagiaLog.Site("Studnia963.Rise", e); }
      AddPoint("LightDeep", root, MagiaStudnia963Rules.LightDeep, MagiaStudnia963Rules.LightDeepColor, 2.8f, false);
    }

    // Swiatlo punktowe; miekki cien tylko na zyczenie.
    static Light AddPoint(string name, Transform root, Vector3 local, Color col, float range, bool shadows) {
      // The base intensity of 0.55 is the same daytime value TickLights starts from; a bounce
      // intensity of 0 adds no indirect light.
      GameObject g = new GameObject(name);
      g.transform.SetParent(root, false);
      g.transform.localPosition = local;
      Light l = g.AddComponent<Light>();
      l.type = LightType.Point;
      l.color = col;
      l.range = range;
      l.intensity = 0.55f;
      l.shadows = shadows ? LightShadows.Soft : LightShadows.None;
      l.bounceIntensity = 0f;
      return l;
    }

    // Zapetlony ton studni.
    static void AddAudio(Transform root) {
      // A fully 3D source fading logarithmically between 2 and 7 units. Priority 200 sits near
      // Unity's low end, so other sounds win when voices run short. Play is called directly after
      // the clip is set, and a missing clip leaves the source silent.
      GameObject g = new GameObject("AudioAnchor");
      g.transform.SetParent(root, false);
      g.transform.localPosition = MagiaStudnia963Rules.AudioAnchor;
      AudioSource src = g.AddComponent<AudioSource>();
      src.clip = LoopClip();
      src.loop = true;
      src.playOnAwake = true;
      src.spatialBlend = 1f;
      src.rolloffMode = AudioRolloffMode.Logarithmic;
      src.minDistance = 2f;
      src.maxDistance = 7f;
      src.dopplerLevel = 0f;
      src.priority = 200;
      // Studnia odpoczynku cicha.
      src.volume = 0.22f;
      src.mute = false;
      src.ignoreListenerPause = false;
      if (src.clip != null) src.Play();
    }

    internal static AudioClip LoopClip() {
      // A load that fails leaves the cache empty, so the file is read again on the next call.
      if (s_loop != null) return s_loop;
      try {
        byte[] d = Bytes("studnia_odyna_tone.wav");
        if (d == null) return null;
        s_loop = LoadWav(d);
      } catch (Exception e) { MagiaLog.Site("Studnia963.Loop", e); }
      return s_loop;
    }

    static AudioClip LoadWav(byte[] d) {
      // A minimal RIFF reader: it checks only the bytes at 0 and 8, and takes channels, sample
      // rate and bit depth from the standard fmt positions 22, 24 and 34.
      if (d == null || d.Length < 44) return null;
      if (d[0] != 'R' || d[8] != 'W') return null;
      int ch = BitConverter.ToInt16(d, 22);
      int rate = BitConverter.ToInt32(d, 24);
      int bits = BitConverter.ToInt16(d, 34);
      // Szukaj znacznika "data" od 12 bajta. Chunki wchodza czesto pozniej.
      int off = 12, dataStart = -1, dataLen = 0;
      // Chunks are walked from byte 12, each with an 8-byte header of tag and size; odd sizes get
      // a pad byte, so a 5-byte chunk advances by 14.
      while (off + 8 <= d.Length) {
        string tag = System.Text.Encoding.ASCII.GetString(d, off, 4);
        int size = BitConverter.ToInt32(d, off + 4);
        if (tag == "data") { dataStart = off + 8; dataLen = size; break; }
        off += 8 + size;
        if ((size & 1) != 0) off++;
      }
      if (dataStart < 0 || dataLen <= 0) return null;
      // Example: 16-bit stereo data of 1000 bytes gives 500 samples and 250 frames per channel.
      int samples = dataLen / (bits / 8);
      float[] f = new float[samples];
      if (bits == 16) {
        int n = dataLen / 2;
        // 16-bit PCM is divided by 32768, giving values in [-1, 1). The loop also stops at the
        // array's end when the declared length runs past the file.
        for (int i = 0; i < n && dataStart + i * 2 + 1 < d.Length; i++)
          f[i] = BitConverter.ToInt16(d, dataStart + i * 2) / 32768f;
        samples = n;
      } else if (bits == 32) {
        int n = dataLen / 4;
        for (int i = 0; i < n && dataStart + i * 4 + 3 < d.Length; i++)
          f[i] = BitConverter.ToSingle(d, dataStart + i * 4);
        samples = n;
      } else return null;
      int perCh = ch > 0 ? samples / ch : samples;
      // At least one channel is requested; the clip is not streamed, so all samples are set at
      // once through SetData, found by reflection.
      AudioClip c = AudioClip.Create("MR963_StudniaLoop", perCh, System.Math.Max(1, ch), rate, false);
      var mi = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null,
        new Type[] { typeof(float[]), typeof(int) }, null);
      if (mi != null) mi.Invoke(c, new object[] { f, 0 });
      return c;
    }

    // Natężenie światła zależy od nocy i rozbłysku.
    internal static void TickLights(Transform root, bool night, bool flare) {
      // Example: night with a flare gives 0.55 × 6 × 1.8 = 5.94, so anchor 5.94, rise 4.158 and
      // deep 3.267; a plain day gives 0.55, 0.385 and 0.3025.
      if (root == null) return;
      float day = night ? 6f : 1f; // noc aż sześć razy mocniej
      if (flare) day *= 1.8f;
      float intensity = 0.55f * day;
      SetI(root, "LightAnchor", intensity);
      SetI(root, "LightRise", intensity * 0.7f);
      SetI(root, "LightDeep", intensity * 0.55f);
    }

    static void SetI(Transform root, string name, float i) {
      // A direct child is tried first, then a depth-first search, so root may be the model object
      // or any ancestor of it. A missing light is skipped.
      Transform t = root.Find(name);
      if (t == null) t = FindDeep(root, name);
      Light l = t != null ? t.GetComponent<Light>() : null;
      if (l != null) l.intensity = i;
    }

    static Transform FindDeep(Transform t, string name) {
      // The search is pre-order and depth-first, checks t itself first, and returns the first
      // match.
      if (t.name == name) return t;
      for (int i = 0; i < t.childCount; i++) {
        Transform r = FindDeep(t.GetChild(i), name);
        if (r != null) return r;
      }
      return null;
    }
  }
}
