/*
 * Holds three separate helpers. One is a short-lived watcher that re-paints wood drops near a
 * point. One is a per-tree component that picks a shape variant once, stores it in network data
 * and reshapes the tree's visual child. The last is a loader for binary glTF files kept beside the
 * assembly: it splits the JSON and binary chunks, decodes vertex attributes into Unity arrays and
 * builds meshes and textures from them. The three share no state; a watcher exists only after
 * Watch creates it, and a variant is applied on the first Apply or Start call.
 */
namespace MagiaRuniczna;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scans nearby item drops about five times a second until its deadline passes, then destroys its
/// own GameObject.
/// </summary>
public class MagiaTeczowePaintDrops962 : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// _pos and _r define the scan sphere, _until is a Time.time deadline and _acc collects frame
    /// time between scans.
    /// </summary>
    private UnityEngine.Vector3 _pos;
    private float _until;
    private float _r;
    private float _acc;
    /// <summary>
    /// Each call makes a separate watcher object. DontDestroyOnLoad keeps it alive across scene
    /// loads until LateUpdate removes it. Any exception is logged and no watcher is left
    /// configured.
    /// </summary>
    internal static void Watch(UnityEngine.Vector3 pos, float radius, float seconds)
    {
        try
        {
            var go = new UnityEngine.GameObject("MR962_PaintDrops");
            var c = go.AddComponent<MagiaTeczowePaintDrops962>();
            c._pos = pos; c._r = radius; c._until = UnityEngine.Time.time + seconds;
            UnityEngine.Object.DontDestroyOnLoad(go);
        }
        catch (Exception e) { MagiaLog.Site("Teczowe962.WatchDrops", e); }
    }
    private void LateUpdate()
    {
        if (UnityEngine.Time.time > _until) { UnityEngine.Object.Destroy(gameObject); return; }
        // Throttles scans to one per 0.2 s of accumulated frame time; at 60 fps that is roughly
        // every 12 frames.
        _acc += UnityEngine.Time.deltaTime; if (_acc < 0.2f) return; _acc = 0f;
        try
        {
            var drops = Drops();
            if (drops == null) return;
            // Compares squared distances, so no square root is needed; a radius of 3 gives a limit
            // of 9.
            float r2 = _r * _r;
            for (int i = 0; i < drops.Count; i++)
            {
                var d = drops[i]; if (d == null) continue;
                if ((d.transform.position - _pos).sqrMagnitude > r2) continue;
                // Starts from the scene object name without the "(Clone)" suffix, but the item
                // data's drop prefab name takes precedence when present.
                string pref = d.gameObject.name.Replace("(Clone)", "").Trim();
                if (d.m_itemData != null && d.m_itemData.m_dropPrefab != null) pref = d.m_itemData.m_dropPrefab.name;
                if (pref != "MagiaRuniczna_TeczoweDrewno") continue;
                // A drop that already has this component is not passed to the paint call again on
                // later scans.
                if (d.GetComponent<MagiaTeczoweFlicker960>() != null) continue;
                MagiaTeczoweChop960.PaintDroppedWood962(d.gameObject, "MagiaRuniczna_TeczoweDrewno");
            }
        }
        catch (Exception e) { MagiaLog.Site("Teczowe962.ScanDrops", e); }
    }
    /// <summary>
    /// The reflection lookup runs at most once; if it finds nothing, s_instFi stays null and every
    /// later call uses the scene search.
    /// </summary>
    private static System.Reflection.FieldInfo s_instFi; private static bool s_instTried;
    /// <summary>
    /// Returns the shared s_tmp list, cleared and refilled on each call, so the result is valid
    /// only until the next call. It falls back to FindObjectsOfType when the field is missing, its
    /// value is not a List&lt;ItemDrop&gt;, or reflection throws.
    /// </summary>
    private static List<ItemDrop> Drops()
    {
        s_tmp.Clear();
        try
        {
            if (!s_instTried) { s_instTried = true; s_instFi = HarmonyLib.AccessTools.Field(typeof(ItemDrop), "s_instances"); }
            if (s_instFi != null)
            {
                var all = s_instFi.GetValue(null) as List<ItemDrop>;
                if (all != null) { s_tmp.AddRange(all); return s_tmp; }
            }
        }
        catch (Exception e) { MagiaLog.Site("Teczowe962.DropsList", e); }
        s_tmp.AddRange(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
        return s_tmp;
    }
    private static readonly List<ItemDrop> s_tmp = new List<ItemDrop>();
}
/// <summary>
/// Gives each tree a variant from MagiaRules966 and applies its lean, twist, width, mirroring,
/// crown scale and hue phase to the visual hierarchy.
/// </summary>
public class MagiaTeczoweWariant966 : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Materials cloned in Apply; this component owns them and destroys them in OnDestroy.
    /// </summary>
    private readonly System.Collections.Generic.List<UnityEngine.Material> _own = new();
    /// <summary>
    /// Stays -1 until Apply reaches the variant lookup.
    /// </summary>
    internal int Variant = -1;
    private bool _applied;
    private void Start() { Apply(); }
    internal void Apply()
    {
        // The flag is set before the try block, so Apply runs its body only once even if that run
        // throws.
        if (_applied) return; _applied = true;
        try
        {
            var pos = transform.position;
            var zv = GetComponent<ZNetView>(); var z = zv != null ? zv.GetZDO() : null;
            int ar = z != null ? z.GetInt("mr966_var", 0) : 0;
            int v = MagiaRules966.VariantFrom(ar, pos.x, pos.z);
            // Only the owner writes, and only while nothing is stored. The value is saved as v + 1
            // so that 0 still means "unset"; variant 0 is stored as 1.
            if (ar == 0 && z != null && zv.IsOwner()) z.Set("mr966_var", v + 1);
            Variant = v;
            var d = MagiaRules966.Variants[v];
            var vis = transform.Find("MR960_Visual");
            // Without an MR960_Visual child, Variant is still set but no shape or colour change is
            // made.
            if (vis == null) return;
            // The scale is rebuilt from the absolute x and z, so a negative x can come only from
            // MirrorX. y is kept as it is.
            var s = vis.localScale; float sx = Mathf.Abs(s.x), sz = Mathf.Abs(s.z);
            vis.localRotation = Quaternion.Euler(d.LeanX, d.Twist, d.LeanZ);
            vis.localScale = new Vector3(sx * d.WidthMul * (d.MirrorX ? -1f : 1f), s.y, sz * d.WidthMul);
            // The crown pass is skipped when both crown multipliers are within 0.001 of 1.
            if (Mathf.Abs(d.CrownMul - 1f) > 0.001f || Mathf.Abs(d.CrownYMul - 1f) > 0.001f)
                for (int li = 0; li < vis.childCount; li++)
                {
                    var lod = vis.GetChild(li); if (lod == null || !lod.name.StartsWith("LOD")) continue;
                    // Collects the union of the local mesh bounds of every Leaves_ child under
                    // this LOD child.
                    var b = default(Bounds); bool any = false;
                    for (int ci = 0; ci < lod.childCount; ci++)
                    {
                        var leaf = lod.GetChild(ci); if (leaf == null || !leaf.name.StartsWith("Leaves_")) continue;
                        var f = leaf.GetComponent<MeshFilter>(); if (f == null || f.sharedMesh == null) continue;
                        if (!any) { b = f.sharedMesh.bounds; any = true; } else b.Encapsulate(f.sharedMesh.bounds);
                    }
                    if (!any) continue;
                    var k = new Vector3(d.CrownMul, d.CrownYMul, d.CrownMul); var c = b.center;
                    for (int ci = 0; ci < lod.childCount; ci++)
                    {
                        var leaf = lod.GetChild(ci); if (leaf == null || !leaf.name.StartsWith("Leaves_")) continue;
                        leaf.localScale = k;
                        // Places each leaf so the bounds centre stays fixed when it is scaled by
                        // k. For example, c.y = 4 and CrownYMul = 1.5 give position y = -2, and 4
                        // × 1.5 − 2 = 4 again. This holds for a leaf with no rotation of its own.
                        leaf.localPosition = new Vector3(c.x * (1f - k.x), c.y * (1f - k.y), c.z * (1f - k.z));
                    }
                }
            // The same hue phase goes to every leaf and glow component under this tree.
            float hp = MagiaRules966.HuePhaseOf(v, pos.x, pos.z);
            var leaves = GetComponentsInChildren<MagiaTeczoweLeaves960>(true);
            for (int i = 0; i < leaves.Length; i++)
            {
                var li = leaves[i]; if (li == null) continue;
                li.Phase = hp;
                var r = li.GetComponent<Renderer>();
                if (r != null && r.sharedMaterial != null)
                {
                    // Each leaf renderer gets its own copy of its material, recorded in _own for
                    // later destruction.
                    var m = new UnityEngine.Material(r.sharedMaterial);
                    _own.Add(m); r.sharedMaterial = m;
                }
            }
            var glows = GetComponentsInChildren<MagiaTeczoweGlow960>(true);
            for (int i = 0; i < glows.Length; i++) if (glows[i] != null) glows[i].Phase966 = hp;
            var lgs = GetComponentsInChildren<LODGroup>(true);
            // Bounds are recalculated after the scale and position edits above.
            for (int i = 0; i < lgs.Length; i++) if (lgs[i] != null) lgs[i].RecalculateBounds();
        }
        catch (Exception e) { MagiaLog.Site("Teczowe966.Wariant", e); }
    }
    /// <summary>
    /// Destroys only the material copies this component created.
    /// </summary>
    private void OnDestroy()
    {
        for (int i = 0; i < _own.Count; i++) if (_own[i] != null) UnityEngine.Object.Destroy(_own[i]);
        _own.Clear();
    }
}
/// <summary>
/// Holds one decoded mesh primitive: positions, optional normals, UVs and colours, plus triangle
/// indices.
/// </summary>
internal sealed class MagiaTeczoweGlb960
{
    internal string Name; internal UnityEngine.Vector3[] Pos, Nrm; internal UnityEngine.Vector2[] Uv;
    internal UnityEngine.Color32[] Col; internal int[] Tris;

    /// <summary>
    /// Returns the assets/teczowe960 folder next to the loaded assembly, with separators converted
    /// for the platform. Returns null when the assembly location is empty, the folder is missing or
    /// an exception is logged.
    /// </summary>
    internal static string Dir()
    {
        try
        {
            string a = typeof(MagiaTeczoweGlb960).Assembly.Location;
            if (!string.IsNullOrEmpty(a))
            {
                var d = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(a), "assets/teczowe960".Replace('/', System.IO.Path.DirectorySeparatorChar));
                if (System.IO.Directory.Exists(d)) return d;
            }
        }
        catch (Exception e) { MagiaLog.Site("Teczowe960.Dir", e); }
        return null;
    }

    /// <summary>
    /// Returns null when the folder or file is missing, or when reading throws.
    /// </summary>
    internal static byte[] FileBytes(string name)
    {
        try
        {
            string d = Dir(); if (d == null) return null;
            string p = System.IO.Path.Combine(d, name);
            return System.IO.File.Exists(p) ? System.IO.File.ReadAllBytes(p) : null;
        }
        catch (Exception e) { MagiaLog.Site("Teczowe960.File", e); return null; }
    }

    /// <summary>
    /// Data shorter than 16 bytes is rejected. A name containing "normal" in any case creates the
    /// texture with linear colour space, the last constructor argument. LoadImage is found by
    /// reflection; if it is missing or fails, the temporary texture is destroyed and null is
    /// returned.
    /// </summary>
    internal static UnityEngine.Texture2D Tex(string name)
    {
        byte[] d = FileBytes(name); if (d == null || d.Length < 16) return null;
        bool normal = name.IndexOf("normal", System.StringComparison.OrdinalIgnoreCase) >= 0;
        var t = new UnityEngine.Texture2D(4, 4, UnityEngine.TextureFormat.RGBA32, true, normal);
        var m = typeof(UnityEngine.ImageConversion).GetMethod("LoadImage",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null,
            new Type[] { typeof(UnityEngine.Texture2D), typeof(byte[]) }, null);
        if (m == null || !(bool)m.Invoke(null, new object[] { t, d })) { UnityEngine.Object.Destroy(t); return null; }
        t.name = "MR960_" + name; t.wrapMode = UnityEngine.TextureWrapMode.Repeat; t.filterMode = UnityEngine.FilterMode.Trilinear;
        t.anisoLevel = 9; t.mipMapBias = -0.25f; MagiaTexGpu.Finish(t);
        return t;
    }

    /// <summary>
    /// Parses a file at any path; a null or empty path, or a missing file, gives null.
    /// </summary>
    internal static System.Collections.Generic.List<MagiaTeczoweGlb960> LoadFrom(string path)
    {
        try { return string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) ? null : Parse(System.IO.File.ReadAllBytes(path), System.IO.Path.GetFileName(path)); }
        catch (Exception e) { MagiaLog.Site("Teczowe960.LoadFrom", e); return null; }
    }

    internal static System.Collections.Generic.List<MagiaTeczoweGlb960> FromBytes(byte[] d, string hint)
    {
        try { return Parse(d, hint); }
        catch (Exception e) { MagiaLog.Site("Teczowe960.FromBytes " + hint, e); return null; }
    }

    /// <summary>
    /// Loads from the asset folder. A missing file is logged once per name as a warning.
    /// </summary>
    internal static System.Collections.Generic.List<MagiaTeczoweGlb960> Load(string name)
    {
        byte[] d = FileBytes(name);
        if (d == null) { MagiaLog.Once("t960.glb." + name, "Jotunowe drewno: brak pliku " + name, BepInEx.Logging.LogLevel.Warning); return null; }
        try { return Parse(d, name); }
        catch (Exception e) { MagiaLog.Site("Teczowe960.Parse " + name, e); return null; }
    }

    /// <summary>
    /// Switches to 32-bit indices above 65000 vertices, just under the 16-bit limit of 65535.
    /// Normals, UVs and colours are assigned only when their length matches the vertex count.
    /// Vertices are set before triangles so the indices refer to existing vertices. Normals are
    /// recalculated when none were usable, before tangents are computed.
    /// </summary>
    internal static UnityEngine.Mesh ToMesh(MagiaTeczoweGlb960 g)
    {
        if (g == null || g.Pos == null) return null;
        var m = new UnityEngine.Mesh { name = "MR960_" + (g.Name ?? "mesh") };
        if (g.Pos.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = g.Pos;
        if (g.Nrm != null && g.Nrm.Length == g.Pos.Length) m.normals = g.Nrm;
        if (g.Uv != null && g.Uv.Length == g.Pos.Length) m.uv = g.Uv;
        if (g.Col != null && g.Col.Length == g.Pos.Length) m.colors32 = g.Col;
        m.triangles = g.Tris;
        if (g.Nrm == null || g.Nrm.Length != g.Pos.Length) m.RecalculateNormals();
        m.RecalculateBounds(); m.RecalculateTangents(); return m;
    }

    private static System.Collections.Generic.List<MagiaTeczoweGlb960> Parse(byte[] d, string hint)
    {
        // Checks the "glTF" magic. The first chunk's length sits at byte 12 and its JSON text
        // starts at byte 20, after the 12-byte header and the 8-byte chunk header.
        if (d == null || d.Length < 20 || d[0] != 'g' || d[1] != 'l' || d[2] != 'T' || d[3] != 'F') return null;
        int jl = System.BitConverter.ToInt32(d, 12); string js = System.Text.Encoding.UTF8.GetString(d, 20, jl).TrimEnd('\0');
        // The next chunk starts at a 4-byte boundary; a JSON length of 1234 gives 1254, padded to
        // 1256. That chunk's length is read there and its data begins 8 bytes later.
        int o = 20 + jl; if (o % 4 != 0) o += 4 - o % 4;
        int bl = System.BitConverter.ToInt32(d, o); byte[] bin = new byte[bl]; System.Buffer.BlockCopy(d, o + 8, bin, 0, bl);
        var root = ScrollGlb.Json.Parse(js) as System.Collections.Generic.Dictionary<string, object>; if (root == null) return null;
        var meshes = GetArr(root, "meshes"); var accs = GetArr(root, "accessors"); var views = GetArr(root, "bufferViews");
        if (meshes == null || accs == null) return null;
        var list = new System.Collections.Generic.List<MagiaTeczoweGlb960>();
        foreach (var mo in meshes)
        {
            var mesh = mo as System.Collections.Generic.Dictionary<string, object>; if (mesh == null) continue;
            var prims = GetArr(mesh, "primitives"); if (prims == null) continue;
            // Uses the hint when the mesh has no name. Several primitives get index suffixes such
            // as "Tree_0" and "Tree_1".
            string mn = Str(mesh, "name") ?? hint;
            for (int pi = 0; pi < prims.Count; pi++)
            {
                var prim = prims[pi] as System.Collections.Generic.Dictionary<string, object>; if (prim == null) continue;
                var at = prim.ContainsKey("attributes") ? prim["attributes"] as System.Collections.Generic.Dictionary<string, object> : null; if (at == null) continue;
                var g = new MagiaTeczoweGlb960();
                g.Name = mn + (prims.Count > 1 ? "_" + pi : "");
                g.Pos = ReadVec3(bin, views, accs, Idx(at, "POSITION"));
                g.Nrm = ReadVec3(bin, views, accs, Idx(at, "NORMAL"));
                g.Uv = ReadVec2(bin, views, accs, Idx(at, "TEXCOORD_0"));
                g.Col = ReadBestCol(bin, views, accs, at);
                int ii = prim.ContainsKey("indices") ? ToInt(prim["indices"]) : -1;
                g.Tris = ReadIdx(bin, views, accs, ii, g.Pos != null ? g.Pos.Length : 0);
                // Keeps only primitives with positions and at least three indices. The method
                // returns null rather than an empty list.
                if (g.Pos != null && g.Tris != null && g.Tris.Length >= 3) list.Add(g);
            }
        }
        return list.Count > 0 ? list : null;
    }

    private static System.Collections.Generic.List<object> GetArr(System.Collections.Generic.Dictionary<string, object> d, string k) { return d != null && d.ContainsKey(k) ? d[k] as System.Collections.Generic.List<object> : null; }
    private static string Str(System.Collections.Generic.Dictionary<string, object> d, string k) { return d != null && d.ContainsKey(k) && d[k] != null ? d[k].ToString() : null; }
    private static int Idx(System.Collections.Generic.Dictionary<string, object> a, string k) { return a != null && a.ContainsKey(k) ? ToInt(a[k]) : -1; }
    /// <summary>
    /// Accepts the int, long and double values a JSON parser may produce; anything unparseable
    /// becomes 0.
    /// </summary>
    private static int ToInt(object o) { if (o is int) return (int)o; if (o is long) return (int)(long)o; if (o is double) return (int)(double)o; int v; return int.TryParse(o != null ? o.ToString() : "0", out v) ? v : 0; }
    private static System.Collections.Generic.Dictionary<string, object> At(System.Collections.Generic.List<object> a, int i) { return a == null || i < 0 || i >= a.Count ? null : a[i] as System.Collections.Generic.Dictionary<string, object>; }

    /// <summary>
    /// Copies one accessor's elements into a tightly packed array. The defaults are float VEC3. The
    /// offset is the buffer view's byteOffset plus the accessor's byteOffset. A missing or zero
    /// stride means the elements are packed; for example, a float VEC3 is 12 bytes, and with
    /// byteStride 32 it copies 12 bytes from every 32.
    /// </summary>
    private static byte[] Slice(byte[] bin, System.Collections.Generic.List<object> views, System.Collections.Generic.Dictionary<string, object> acc, out int count, out int type, out int ncomp)
    {
        count = 0; type = 5126; ncomp = 3;
        if (acc == null) return null;
        count = ToInt(acc.ContainsKey("count") ? acc["count"] : 0);
        type = acc.ContainsKey("componentType") ? ToInt(acc["componentType"]) : 5126;
        string ty = Str(acc, "type") ?? "VEC3";
        ncomp = ty == "SCALAR" ? 1 : ty == "VEC2" ? 2 : ty == "VEC4" ? 4 : 3;
        int bv = acc.ContainsKey("bufferView") ? ToInt(acc["bufferView"]) : -1;
        var view = At(views, bv);
        int off = view != null && view.ContainsKey("byteOffset") ? ToInt(view["byteOffset"]) : 0;
        off += acc.ContainsKey("byteOffset") ? ToInt(acc["byteOffset"]) : 0;
        int stride = view != null && view.ContainsKey("byteStride") ? ToInt(view["byteStride"]) : 0;
        int es = ElSize(type) * ncomp;
        if (stride <= 0) stride = es;
        var outb = new byte[count * es];
        for (int i = 0; i < count; i++) System.Buffer.BlockCopy(bin, off + i * stride, outb, i * es, es);
        return outb;
    }

    /// <summary>
    /// Byte size of a glTF component type: float, unsigned int and int are 4 bytes, unsigned short
    /// and short are 2, and every other code counts as 1.
    /// </summary>
    private static int ElSize(int t)
    {
        switch (t) { case 5126: case 5125: case 5124: return 4; case 5123: case 5122: return 2; default: return 1; }
    }

    /// <summary>
    /// Reads one component at byte offset i. With norm set, unsigned byte and short map to 0..1 and
    /// signed byte is divided by 127.
    /// </summary>
    private static float F(byte[] b, int i, int type, bool norm)
    {
        switch (type)
        {
            case 5126: return System.BitConverter.ToSingle(b, i);
            case 5121: return norm ? b[i] / 255f : b[i];
            case 5123: return norm ? System.BitConverter.ToUInt16(b, i) / 65535f : System.BitConverter.ToUInt16(b, i);
            case 5125: return System.BitConverter.ToUInt32(b, i);
            case 5120: return norm ? (sbyte)b[i] / 127f : (sbyte)b[i];
            default: return System.BitConverter.ToSingle(b, i);
        }
    }

    private static UnityEngine.Vector3[] ReadVec3(byte[] bin, System.Collections.Generic.List<object> views, System.Collections.Generic.List<object> accs, int id)
    {
        var acc = At(accs, id); int c, t, nc;
        bool norm = acc != null && acc.ContainsKey("normalized") && acc["normalized"] is bool && (bool)acc["normalized"];
        byte[] b = Slice(bin, views, acc, out c, out t, out nc);
        if (b == null || c <= 0 || nc < 3) return null;
        int es = ElSize(t); var v = new UnityEngine.Vector3[c];
        // Component j of element i sits at byte (i × nc + j) × es in the packed slice.
        for (int i = 0; i < c; i++) v[i] = new UnityEngine.Vector3(F(b, i * nc * es, t, norm), F(b, (i * nc + 1) * es, t, norm), F(b, (i * nc + 2) * es, t, norm));
        return v;
    }

    private static UnityEngine.Vector2[] ReadVec2(byte[] bin, System.Collections.Generic.List<object> views, System.Collections.Generic.List<object> accs, int id)
    {
        var acc = At(accs, id); int c, t, nc;
        bool norm = acc != null && acc.ContainsKey("normalized") && acc["normalized"] is bool && (bool)acc["normalized"];
        byte[] b = Slice(bin, views, acc, out c, out t, out nc);
        if (b == null || c <= 0 || nc < 2) return null;
        int es = ElSize(t); var v = new UnityEngine.Vector2[c];
        for (int i = 0; i < c; i++) v[i] = new UnityEngine.Vector2(F(b, i * nc * es, t, norm), F(b, (i * nc + 1) * es, t, norm));
        return v;
    }

    /// <summary>
    /// Tries COLOR_0 to COLOR_7 and keeps the set whose RGB values vary most, measured as the mean
    /// squared distance from their mean colour. Because the starting score is -1, the first
    /// non-empty set always counts; a later set replaces it only with a strictly higher score, so a
    /// flat grey set scoring 0 loses to any varied one.
    /// </summary>
    private static UnityEngine.Color32[] ReadBestCol(byte[] bin, System.Collections.Generic.List<object> views, System.Collections.Generic.List<object> accs, System.Collections.Generic.Dictionary<string, object> attrs)
    {
        UnityEngine.Color32[] best = null; float bestV = -1f;
        for (int ci = 0; ci < 8; ci++)
        {
            string key = ci == 0 ? "COLOR_0" : "COLOR_" + ci;
            var c = ReadCol(bin, views, accs, Idx(attrs, key));
            if (c == null || c.Length == 0) continue;
            double mr = 0, mg = 0, mb = 0;
            for (int i = 0; i < c.Length; i++) { mr += c[i].r; mg += c[i].g; mb += c[i].b; }
            double mrf = mr / c.Length, mgf = mg / c.Length, mbf = mb / c.Length;
            double acc = 0;
            for (int i = 0; i < c.Length; i++)
            {
                double dr = c[i].r - mrf, dg = c[i].g - mgf, db = c[i].b - mbf;
                acc += dr * dr + dg * dg + db * db;
            }
            float v = (float)(acc / c.Length);
            if (v > bestV) { bestV = v; best = c; }
        }
        return best;
    }

    private static UnityEngine.Color32[] ReadCol(byte[] bin, System.Collections.Generic.List<object> views, System.Collections.Generic.List<object> accs, int id)
    {
        var acc = At(accs, id); int c, t, nc;
        byte[] b = Slice(bin, views, acc, out c, out t, out nc);
        if (b == null || c <= 0) return null;
        // Non-float colours are treated as normalized unless the accessor explicitly sets
        // "normalized" to false; float colours are used as they are.
        bool norm = t != 5126 && (acc == null || !acc.ContainsKey("normalized") || !(acc["normalized"] is bool) || (bool)acc["normalized"]);
        int es = ElSize(t); var v = new UnityEngine.Color32[c];
        for (int i = 0; i < c; i++)
        {
            // One channel is copied into green and blue as grey, and a missing alpha becomes 1.
            // Each value is scaled to 0..255 with rounding; normalized byte 128 gives 0.502 × 255
            // + 0.5 ≈ 128.5, stored as 128.
            float r = F(b, i * nc * es, t, norm), g = nc > 1 ? F(b, (i * nc + 1) * es, t, norm) : r, bl = nc > 2 ? F(b, (i * nc + 2) * es, t, norm) : r, al = nc > 3 ? F(b, (i * nc + 3) * es, t, norm) : 1f;
            v[i] = new UnityEngine.Color32((byte)UnityEngine.Mathf.Clamp(r * 255f + 0.5f, 0, 255), (byte)UnityEngine.Mathf.Clamp(g * 255f + 0.5f, 0, 255), (byte)UnityEngine.Mathf.Clamp(bl * 255f + 0.5f, 0, 255), (byte)UnityEngine.Mathf.Clamp(al * 255f + 0.5f, 0, 255));
        }
        return v;
    }

    private static int[] ReadIdx(byte[] bin, System.Collections.Generic.List<object> views, System.Collections.Generic.List<object> accs, int id, int vert)
    {
        // A primitive without an indices accessor gets sequential indices 0 to vert − 1, so
        // consecutive vertex triples form triangles.
        if (id < 0) { var idx0 = new int[vert]; for (int i = 0; i < vert; i++) idx0[i] = i; return idx0; }
        var acc = At(accs, id); int c, t, nc;
        byte[] b = Slice(bin, views, acc, out c, out t, out nc);
        if (b == null || c <= 0) return null;
        int es = ElSize(t); var v = new int[c];
        // Indices pass through the float reader and are rounded to the nearest integer.
        for (int i = 0; i < c; i++) v[i] = (int)(F(b, i * es, t, false) + 0.5f);
        return v;
    }
}
