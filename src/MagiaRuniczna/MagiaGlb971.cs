/*
 * Reads a binary glTF (GLB) model embedded as a resource into flat lists of primitives, materials
 * and raw image bytes, and turns chosen primitives into a Unity Mesh. FromResource loads the bytes
 * through Resource and hands them to Parse, which decodes the JSON chunk, copies the binary chunk,
 * fills Images and Mats, then walks the node tree from its roots so each mesh primitive carries
 * the accumulated node translation, rotation and scale. Meshes not reached by that walk are still
 * added with an identity transform. Geometry is converted on read from the right-handed glTF frame
 * to Unity's by negating z, reversing triangle winding and flipping V. Callers then pick
 * primitives for Build and BoundsOf, and pass Images entries to TexFromBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    // czytnik GLB (nie współdzielony: żadnej zależności międzypluginowej).
    internal sealed class MagiaGlb971
    {
        /// <summary>
        /// One converted primitive: Pos, Nrm, Uv and Col are parallel per-vertex arrays, Tris
        /// indexes into them in triples, and T, R, S hold the transform accumulated down the node
        /// chain, which is kept separate and only applied by Build or BoundsOf when asked.
        /// </summary>
        internal sealed class Prim
        {
            /// <summary>
            /// Mesh falls back to the resource hint when the glTF mesh has no name, and Node falls
            /// back to Mesh for meshes not reached through a node.
            /// </summary>
            internal string Mesh;
            internal string Node;
            internal Vector3[] Pos;
            internal Vector3[] Nrm;
            internal Vector2[] Uv;
            internal Color32[] Col;
            internal int[] Tris;
            /// <summary>
            /// Index into Mats, or -1 when the primitive names no material; MatName range-checks it
            /// before use.
            /// </summary>
            internal int Material = -1;
            internal Vector3 T = Vector3.zero, S = Vector3.one;
            internal Quaternion R = Quaternion.identity;
        }
        /// <summary>
        /// BaseImg and EmitImg index into Images, resolved through the glTF textures list, and are
        /// -1 when absent.
        /// </summary>
        internal sealed class Mat
        {
            internal string Name = "";
            internal Color Base = Color.white, Emit = Color.black;
            internal float Metal;
            internal int BaseImg = -1, EmitImg = -1;
            internal float Rough = 1f;
            /// <summary>
            /// Set for both the BLEND and MASK alpha modes.
            /// </summary>
            internal bool Blend;
        }

        internal readonly List<Prim> Prims = new List<Prim>();
        internal readonly List<Mat> Mats = new List<Mat>();
        /// <summary>
        /// One entry per glTF image in file order, null where the image has no usable bufferView,
        /// so Mat image indices line up with positions in this list.
        /// </summary>
        internal readonly List<byte[]> Images = new List<byte[]>();
        /// <summary>
        /// Name passed to Parse; used as the mesh name when a glTF mesh has none.
        /// </summary>
        internal string Hint;

        internal const string ResPrefix = "MagiaRuniczna.";

        // zasoby wbudowane w DLL
        internal static byte[] Resource(string logical)
        {
            try
            {
                using (Stream s = MagiaZasoby.Open(logical))
                {
                    // A missing resource yields null here rather than an exception.
                    if (s == null) return null;
                    using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
                }
            }
            catch (Exception e) { MagiaLog.Site("Glb971.Res " + logical, e); return null; }
        }

        internal static MagiaGlb971 FromResource(string logical)
        {
            byte[] raw = Resource(logical);
            // The warning key includes the resource name, so each missing resource is logged once.
            if (raw == null) { MagiaLog.Once("glb971.brak." + logical, "GLB 971: brak zasobu " + logical, LogLevel.Warning); return null; }
            // Malformed data that throws during parsing is logged and turned into null, the same
            // result the caller gets for a missing resource.
            try { return Parse(raw, logical); }
            catch (Exception e) { MagiaLog.Site("Glb971.Parse " + logical, e); return null; }
        }

        // Tekstura z surowych bajtow PNG/JPG -> Texture2D.
        internal static Texture2D TexFromBytes(byte[] raw, string name, bool linear, bool readable)
        {
            // Inputs under 16 bytes are rejected before any texture object is created.
            if (raw == null || raw.Length < 16) return null;
            try
            {
                // The 4x4 size is a placeholder that LoadImage replaces; mipmaps are on, and
                // linear selects linear instead of sRGB sampling.
                Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, true, linear);
                MethodInfo m = typeof(ImageConversion).GetMethod("LoadImage",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                // If the LoadImage method cannot be found or decoding fails, the placeholder
                // texture is destroyed so nothing is leaked.
                if (m == null || !((bool)m.Invoke(null, new object[] { t, raw })))
                { UnityEngine.Object.Destroy(t); return null; }
                t.name = "MR971_" + name;
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 4;
                if (!readable) MagiaTexGpu.Finish(t);
                return t;
            }
            catch (Exception e) { MagiaLog.Site("Glb971.Tex " + name, e); return null; }
        }

        // Sklej wybrane prymitywy w jeden Mesh (submesh na prymityw).
        internal static Mesh Build(string name, IList<Prim> parts, bool doubleSided, bool applyNode)
        {
            if (parts == null || parts.Count == 0) return null;
            List<Vector3> V = new List<Vector3>();
            List<Vector3> N = new List<Vector3>();
            List<Vector2> U = new List<Vector2>();
            List<int[]> subs = new List<int[]>();
            foreach (Prim pr in parts)
            {
                if (pr == null || pr.Pos == null || pr.Tris == null) continue;
                // All primitives share one vertex list, so each primitive's indices are offset by
                // the vertices already added: a second primitive after one with 24 vertices maps
                // its index 0 to 24.
                int baseV = V.Count;
                int n = pr.Pos.Length;
                // transformacja wezla na miejscu.
                Matrix4x4 M = applyNode
                    ? Matrix4x4.TRS(pr.T, pr.R, pr.S)
                    : Matrix4x4.identity;
                // Normals use the inverse transpose so they stay perpendicular under non-uniform
                // scale; with scale (2,1,1) a normal (1,1,0) becomes (0.5,1,0) before normalizing.
                Matrix4x4 NM = applyNode ? M.inverse.transpose : Matrix4x4.identity;
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = M.MultiplyPoint3x4(pr.Pos[i]);
                    V.Add(p);
                    // Normals and UVs are used only when their length matches the position count;
                    // otherwise every vertex gets up and zero.
                    N.Add(pr.Nrm != null && pr.Nrm.Length == n
                        ? NM.MultiplyVector(pr.Nrm[i]).normalized : Vector3.up);
                    U.Add(pr.Uv != null && pr.Uv.Length == n ? pr.Uv[i] : Vector2.zero);
                }
                List<int> tri = new List<int>(pr.Tris.Length * (doubleSided ? 2 : 1));
                // Trailing indices that do not complete a triangle are ignored.
                for (int i = 0; i + 2 < pr.Tris.Length; i += 3)
                {
                    tri.Add(baseV + pr.Tris[i]);
                    tri.Add(baseV + pr.Tris[i + 1]);
                    tri.Add(baseV + pr.Tris[i + 2]);
                }
                // Back faces get their own copy of the vertices with negated normals, placed right
                // after the front ones: with n = 4 and baseV = 0 the copies occupy 4 to 7, and
                // their triangles swap the second and third index to face the other way.
                if (doubleSided)
                {
                    int baseV2 = V.Count;
                    for (int i = 0; i < n; i++)
                    {
                        V.Add(V[baseV + i]); N.Add(-N[baseV + i]); U.Add(U[baseV + i]);
                    }
                    for (int i = 0; i + 2 < pr.Tris.Length; i += 3)
                    {
                        tri.Add(baseV2 + pr.Tris[i]);
                        tri.Add(baseV2 + pr.Tris[i + 2]);
                        tri.Add(baseV2 + pr.Tris[i + 1]);
                    }
                }
                // One submesh per kept primitive in order, so material slot i matches parts[i]
                // only while no earlier part was skipped.
                subs.Add(tri.ToArray());
            }
            if (subs.Count == 0) return null;
            Mesh m = new Mesh { name = "MR971_" + name };
            // Beyond 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
            // cannot address more than 65536 vertices.
            if (V.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(V);
            m.SetNormals(N);
            m.SetUVs(0, U);
            m.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i], i, true);
            m.RecalculateBounds();
            // A tangent failure is logged and the mesh is still returned without tangents.
            try { m.RecalculateTangents(); }
            catch (Exception e) { MagiaLog.Site("Glb971.Tangents", e); }
            return m;
        }

        /// <summary>
        /// Returns an axis-aligned box around every vertex of the picked primitives, with pick null
        /// taking all of them; the first point seeds the box so the origin is not included, and if
        /// nothing is picked the default zero-sized Bounds at the origin comes back.
        /// </summary>
        internal Bounds BoundsOf(Func<Prim, bool> pick, bool applyNode)
        {
            bool first = false; Bounds b = new Bounds();
            foreach (Prim pr in Prims)
            {
                if (pr.Pos == null) continue;
                if (pick != null && !pick(pr)) continue;
                Matrix4x4 M = applyNode ? Matrix4x4.TRS(pr.T, pr.R, pr.S) : Matrix4x4.identity;
                foreach (Vector3 v in pr.Pos)
                {
                    Vector3 p = M.MultiplyPoint3x4(v);
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        internal string MatName(Prim p)
        {
            // Returns an empty string for no material or an index outside Mats.
            if (p == null || p.Material < 0 || p.Material >= Mats.Count) return "";
            return Mats[p.Material].Name;
        }

        // ---- parser GLB ----------------------------------------------------------
        private static MagiaGlb971 Parse(byte[] d, string hint)
        {
            // Needs the glTF magic and at least the 12-byte file header plus the 8-byte JSON chunk
            // header.
            if (d == null || d.Length < 20 || d[0] != 'g' || d[1] != 'l' || d[2] != 'T' || d[3] != 'F') return null;
            // The JSON chunk length sits at byte 12 and its data starts at byte 20.
            int jsonLen = BitConverter.ToInt32(d, 12);
            // Trailing padding NULs and spaces are trimmed before JSON parsing.
            string json = Encoding.UTF8.GetString(d, 20, jsonLen).TrimEnd('\0', ' ');
            int off = 20 + jsonLen;
            // Chunks are 4-byte aligned: jsonLen 1234 gives 1254, padded up to 1256.
            if (off % 4 != 0) off += 4 - off % 4;
            byte[] bin = new byte[0];
            // The binary chunk is optional; its length is read at off and its data starts 8 bytes
            // later, otherwise bin stays empty.
            if (off + 8 <= d.Length)
            {
                int binLen = BitConverter.ToInt32(d, off);
                bin = new byte[binLen];
                Buffer.BlockCopy(d, off + 8, bin, 0, binLen);
            }
            Dictionary<string, object> j = ScrollGlb.Json.Parse(json) as Dictionary<string, object>;
            if (j == null) return null;

            MagiaGlb971 g = new MagiaGlb971 { Hint = hint };
            List<object> meshes = Arr(j, "meshes");
            List<object> accessors = Arr(j, "accessors");
            List<object> views = Arr(j, "bufferViews");
            List<object> nodes = Arr(j, "nodes");
            List<object> mats = Arr(j, "materials");
            List<object> texs = Arr(j, "textures");
            List<object> images = Arr(j, "images");
            // Without meshes or accessors there is nothing to build, so the whole parse yields
            // null.
            if (meshes == null || accessors == null) return null;

            if (images != null)
            {
                foreach (object io in images)
                {
                    Dictionary<string, object> im = io as Dictionary<string, object>;
                    int bv = im != null && im.ContainsKey("bufferView") ? ToInt(im["bufferView"]) : -1;
                    Dictionary<string, object> view = At(views, bv);
                    // Images without a bufferView still take a null slot so material image indices
                    // keep matching.
                    if (view == null) { g.Images.Add(null); continue; }
                    int off2 = view.ContainsKey("byteOffset") ? ToInt(view["byteOffset"]) : 0;
                    int len = ToInt(view["byteLength"]);
                    byte[] img = new byte[len];
                    Buffer.BlockCopy(bin, off2, img, 0, len);
                    g.Images.Add(img);
                }
            }
            if (mats != null)
            {
                foreach (object mo in mats)
                {
                    Dictionary<string, object> m = mo as Dictionary<string, object>;
                    Mat mm = new Mat();
                    if (m != null)
                    {
                        mm.Name = Str(m, "name") ?? "";
                        mm.Blend = Str(m, "alphaMode") == "BLEND" || Str(m, "alphaMode") == "MASK";
                        Dictionary<string, object> pbr = m.ContainsKey("pbrMetallicRoughness")
                            ? m["pbrMetallicRoughness"] as Dictionary<string, object> : null;
                        if (pbr != null)
                        {
                            List<object> bc = Arr(pbr, "baseColorFactor");
                            // Alpha defaults to 1 when baseColorFactor has only three entries.
                            if (bc != null && bc.Count >= 3) mm.Base = new Color(ToF(bc[0]), ToF(bc[1]), ToF(bc[2]), bc.Count > 3 ? ToF(bc[3]) : 1f);
                            if (pbr.ContainsKey("metallicFactor")) mm.Metal = ToF(pbr["metallicFactor"]);
                            if (pbr.ContainsKey("roughnessFactor")) mm.Rough = ToF(pbr["roughnessFactor"]);
                            mm.BaseImg = TexImg(pbr, "baseColorTexture", texs);
                        }
                        mm.EmitImg = TexImg(m, "emissiveTexture", texs);
                        List<object> em = Arr(m, "emissiveFactor");
                        if (em != null && em.Count >= 3) mm.Emit = new Color(ToF(em[0]), ToF(em[1]), ToF(em[2]), 1f);
                    }
                    g.Mats.Add(mm);
                }
            }

            // Records meshes reached through nodes so the loop below adds only the rest.
            HashSet<int> usedMeshes = new HashSet<int>();
            if (nodes != null)
            {
                // korzenie = wezly niebedace dziecmi
                HashSet<int> child = new HashSet<int>();
                foreach (object no in nodes)
                {
                    List<object> ch = Arr(no as Dictionary<string, object>, "children");
                    if (ch != null) foreach (object c in ch) child.Add(ToInt(c));
                }
                // Each root starts from the identity transform.
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (child.Contains(i)) continue;
                    Walk(g, nodes, i, Vector3.zero, Quaternion.identity, Vector3.one,
                         meshes, accessors, views, bin, usedMeshes, 0);
                }
            }
            // Meshes no walked node referenced are added once, untransformed and without a node
            // name.
            for (int i = 0; i < meshes.Count; i++)
            {
                if (usedMeshes.Contains(i)) continue;
                AddMesh(g, meshes, i, null, Vector3.zero, Quaternion.identity, Vector3.one,
                        accessors, views, bin);
            }
            // A model that produced no primitive is reported as null.
            return g.Prims.Count > 0 ? g : null;
        }

        private static void Walk(MagiaGlb971 g, List<object> nodes, int i, Vector3 pt, Quaternion pr,
            Vector3 ps, List<object> meshes, List<object> accs, List<object> views, byte[] bin,
            HashSet<int> used, int depth)
        {
            // Recursion stops past depth 16, which also ends cyclic child links.
            if (depth > 16) return;
            Dictionary<string, object> node = At(nodes, i);
            if (node == null) return;
            Vector3 t = Vector3.zero, s = Vector3.one;
            Quaternion q = Quaternion.identity;
            List<object> tr = Arr(node, "translation");
            // Translation z is negated, and rotation x and y are negated below, to mirror glTF's
            // right-handed frame into Unity's left-handed one.
            if (tr != null && tr.Count >= 3) t = new Vector3(ToF(tr[0]), ToF(tr[1]), -ToF(tr[2]));
            List<object> rt = Arr(node, "rotation");
            if (rt != null && rt.Count >= 4) q = new Quaternion(-ToF(rt[0]), -ToF(rt[1]), ToF(rt[2]), ToF(rt[3]));
            List<object> sc = Arr(node, "scale");
            if (sc != null && sc.Count >= 3) s = new Vector3(ToF(sc[0]), ToF(sc[1]), ToF(sc[2]));
            // Child position is parent position plus parent rotation applied to the parent-scaled
            // local translation: parent at (1,0,0), scale 2, identity rotation and child t (0,0,3)
            // gives (1,0,6); rotations multiply and scales multiply componentwise.
            Vector3 W = pt + pr * Vector3.Scale(ps, t);
            Quaternion R = pr * q;
            Vector3 S = Vector3.Scale(ps, s);
            if (node.ContainsKey("mesh"))
            {
                int mi = ToInt(node["mesh"]);
                // A mesh used by several nodes yields its primitives once per node.
                used.Add(mi);
                AddMesh(g, meshes, mi, Str(node, "name"), W, R, S, accs, views, bin);
            }
            List<object> ch = Arr(node, "children");
            if (ch != null) foreach (object c in ch) Walk(g, nodes, ToInt(c), W, R, S,
                                                          meshes, accs, views, bin, used, depth + 1);
        }

        private static void AddMesh(MagiaGlb971 g, List<object> meshes, int mi, string node,
            Vector3 t, Quaternion r, Vector3 s, List<object> accs, List<object> views, byte[] bin)
        {
            Dictionary<string, object> mesh = At(meshes, mi);
            if (mesh == null) return;
            List<object> prims = Arr(mesh, "primitives");
            if (prims == null) return;
            string mname = Str(mesh, "name") ?? g.Hint;
            foreach (object po in prims)
            {
                Dictionary<string, object> p = po as Dictionary<string, object>;
                if (p == null) continue;
                Dictionary<string, object> attr = p.ContainsKey("attributes") ? p["attributes"] as Dictionary<string, object> : null;
                if (attr == null) continue;
                Prim pr = new Prim
                {
                    Mesh = mname,
                    Node = node ?? mname,
                    T = t, R = r, S = s,
                    Material = p.ContainsKey("material") ? ToInt(p["material"]) : -1
                };
                pr.Pos = Vec3(bin, views, accs, Idx(attr, "POSITION"));
                pr.Nrm = Vec3(bin, views, accs, Idx(attr, "NORMAL"));
                // Vertex z is mirrored the same way as node translations.
                if (pr.Pos != null) for (int i = 0; i < pr.Pos.Length; i++) pr.Pos[i].z = -pr.Pos[i].z;
                if (pr.Nrm != null) for (int i = 0; i < pr.Nrm.Length; i++) pr.Nrm[i].z = -pr.Nrm[i].z;
                pr.Uv = Vec2(bin, views, accs, Idx(attr, "TEXCOORD_0"));
                // V is flipped because glTF places the texture origin at the top left and Unity at
                // the bottom left.
                if (pr.Uv != null) for (int i = 0; i < pr.Uv.Length; i++) pr.Uv[i].y = 1f - pr.Uv[i].y;
                pr.Col = BestCol(bin, views, accs, attr);   // najroznorodniejszy zestaw (COLOR_0 potrafi byc zdegenerowany)
                int iIdx = p.ContainsKey("indices") ? ToInt(p["indices"]) : -1;
                // The vertex count lets Ind build sequential indices for non-indexed primitives.
                pr.Tris = Ind(bin, views, accs, iIdx, pr.Pos != null ? pr.Pos.Length : 0);
                // The z mirror flips facing, so the second and third index of each triangle are
                // swapped back.
                if (pr.Tris != null) for (int i = 0; i + 2 < pr.Tris.Length; i += 3)
                { int tmp = pr.Tris[i + 1]; pr.Tris[i + 1] = pr.Tris[i + 2]; pr.Tris[i + 2] = tmp; }
                // Primitives without positions or without at least one full triangle are dropped.
                if (pr.Pos != null && pr.Tris != null && pr.Tris.Length >= 3) g.Prims.Add(pr);
            }
        }

        /// <summary>
        /// Follows a texture reference to its texture and then to its image source, returning -1
        /// when any step is missing.
        /// </summary>
        private static int TexImg(Dictionary<string, object> d, string key, List<object> texs)
        {
            Dictionary<string, object> tr = d != null && d.ContainsKey(key) ? d[key] as Dictionary<string, object> : null;
            if (tr == null || !tr.ContainsKey("index")) return -1;
            Dictionary<string, object> tex = At(texs, ToInt(tr["index"]));
            return tex != null && tex.ContainsKey("source") ? ToInt(tex["source"]) : -1;
        }

        private static List<object> Arr(Dictionary<string, object> d, string k)
        { return d != null && d.ContainsKey(k) ? d[k] as List<object> : null; }
        private static string Str(Dictionary<string, object> d, string k)
        { return d != null && d.ContainsKey(k) && d[k] != null ? d[k].ToString() : null; }
        private static int Idx(Dictionary<string, object> a, string k)
        { return a != null && a.ContainsKey(k) ? ToInt(a[k]) : -1; }
        private static Dictionary<string, object> At(List<object> a, int i)
        { return a == null || i < 0 || i >= a.Count ? null : a[i] as Dictionary<string, object>; }
        /// <summary>
        /// Accepts any of the numeric types the JSON parser may produce, and otherwise parses the
        /// string, giving 0 for null or unparsable values.
        /// </summary>
        private static int ToInt(object o)
        { if (o is int) return (int)o; if (o is long) return (int)(long)o; if (o is double) return (int)(double)o; if (o is float) return (int)(float)o; int n; return int.TryParse(o != null ? o.ToString() : "0", out n) ? n : 0; }
        /// <summary>
        /// String values are parsed with the invariant culture so a decimal point is read the same
        /// under every locale.
        /// </summary>
        private static float ToF(object o)
        { if (o is double) return (float)(double)o; if (o is float) return (float)o; if (o is long) return (long)o; if (o is int) return (int)o; float f; return float.TryParse(o != null ? o.ToString() : "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : 0f; }

        /// <summary>
        /// Copies an accessor's elements into a tightly packed buffer, dropping any interleaving
        /// stride, and reports count, component type and components per element.
        /// </summary>
        private static byte[] Slice(byte[] bin, List<object> views, Dictionary<string, object> acc,
                                    out int count, out int type, out int ncomp)
        {
            count = 0; type = 5126; ncomp = 3;
            if (acc == null) return null;
            count = ToInt(acc.ContainsKey("count") ? acc["count"] : 0);
            type = acc.ContainsKey("componentType") ? ToInt(acc["componentType"]) : 5126;
            string ty = Str(acc, "type") ?? "VEC3";
            // Any type other than SCALAR, VEC2 or VEC4 counts as three components.
            ncomp = ty == "SCALAR" ? 1 : ty == "VEC2" ? 2 : ty == "VEC4" ? 4 : 3;
            Dictionary<string, object> view = At(views, acc.ContainsKey("bufferView") ? ToInt(acc["bufferView"]) : -1);
            int off = view != null && view.ContainsKey("byteOffset") ? ToInt(view["byteOffset"]) : 0;
            off += acc.ContainsKey("byteOffset") ? ToInt(acc["byteOffset"]) : 0;
            int stride = view != null && view.ContainsKey("byteStride") ? ToInt(view["byteStride"]) : 0;
            int es = Es(type) * ncomp;
            // A missing or zero stride means elements are packed back to back.
            if (stride <= 0) stride = es;
            // The last element must end inside bin: off 0, count 10, stride 32 and 12-byte
            // elements need 9*32+12 = 300 bytes.
            if (count <= 0 || off + (count - 1) * stride + es > bin.Length) return null;
            byte[] outp = new byte[count * es];
            for (int i = 0; i < count; i++) Buffer.BlockCopy(bin, off + i * stride, outp, i * es, es);
            return outp;
        }
        private static int Es(int t)
        { return t == 5126 || t == 5125 || t == 5124 ? 4 : (t == 5123 || t == 5122 ? 2 : 1); }
        private static float F(byte[] b, int i, int type, bool norm)
        {
            // With norm set, byte and ushort values are scaled to 0..1; any type without its own
            // case is read as a 4-byte float.
            switch (type)
            {
                case 5126: return BitConverter.ToSingle(b, i);
                case 5121: return norm ? b[i] / 255f : b[i];
                case 5123: return norm ? BitConverter.ToUInt16(b, i) / 65535f : BitConverter.ToUInt16(b, i);
                case 5125: return BitConverter.ToUInt32(b, i);
                default: return BitConverter.ToSingle(b, i);
            }
        }
        private static Vector3[] Vec3(byte[] bin, List<object> views, List<object> accs, int id)
        {
            int c, t, n;
            byte[] b = Slice(bin, views, At(accs, id), out c, out t, out n);
            // Needs at least three components per element; values are never normalized.
            if (b == null || n < 3) return null;
            int es = Es(t);
            Vector3[] o = new Vector3[c];
            for (int i = 0; i < c; i++) o[i] = new Vector3(F(b, i * n * es, t, false),
                F(b, (i * n + 1) * es, t, false), F(b, (i * n + 2) * es, t, false));
            return o;
        }
        private static Vector2[] Vec2(byte[] bin, List<object> views, List<object> accs, int id)
        {
            Dictionary<string, object> acc = At(accs, id);
            int c, t, n;
            byte[] b = Slice(bin, views, acc, out c, out t, out n);
            if (b == null || n < 2) return null;
            // Non-float UVs are treated as normalized integers.
            bool norm = t != 5126;
            int es = Es(t);
            Vector2[] o = new Vector2[c];
            for (int i = 0; i < c; i++) o[i] = new Vector2(F(b, i * n * es, t, norm),
                F(b, (i * n + 1) * es, t, norm));
            return o;
        }
        private static Color32[] Col(byte[] bin, List<object> views, List<object> accs, int id)
        {
            int c, t, n;
            byte[] b = Slice(bin, views, At(accs, id), out c, out t, out n);
            if (b == null || c <= 0) return null;
            bool norm = t != 5126;
            int es = Es(t);
            Color32[] o = new Color32[c];
            for (int i = 0; i < c; i++)
            {
                float r = F(b, i * n * es, t, norm);
                // Missing green and blue copy red, and missing alpha defaults to 1.
                float gr = n > 1 ? F(b, (i * n + 1) * es, t, norm) : r;
                float bl = n > 2 ? F(b, (i * n + 2) * es, t, norm) : r;
                float a = n > 3 ? F(b, (i * n + 3) * es, t, norm) : 1f;
                o[i] = new Color32(B(r), B(gr), B(bl), B(a));
            }
            return o;
        }
        /// <summary>
        /// Rounds to nearest and clamps, so 0.5 becomes 128.
        /// </summary>
        private static byte B(float x) { return (byte)Mathf.Clamp(x * 255f + 0.5f, 0f, 255f); }

        /// <summary>
        /// Picks, among COLOR_0 to COLOR_3, the set with the largest summed per-channel variance;
        /// COLOR_0 gets a 0.001 bonus so it wins ties. An all-white set scores 0, while half black
        /// and half white in red alone scores 127.5 squared, 16256.25.
        /// </summary>
        private static Color32[] BestCol(byte[] bin, List<object> views, List<object> accs, Dictionary<string, object> attrs)
        {
            Color32[] best = null;
            double bestScore = -1;
            for (int k = 0; k < 4; k++)
            {
                Color32[] c = Col(bin, views, accs, Idx(attrs, "COLOR_" + k));
                if (c == null || c.Length == 0) continue;
                double mr = 0, mg = 0, mb = 0;
                foreach (Color32 a in c) { mr += a.r; mg += a.g; mb += a.b; }
                double n = c.Length;
                double mr2 = mr / n, mg2 = mg / n, mb2 = mb / n, var = 0;
                foreach (Color32 a in c)
                {
                    double dr = a.r - mr2, dg = a.g - mg2, db = a.b - mb2;
                    var += dr * dr + dg * dg + db * db;
                }
                double score = var / n + (k == 0 ? 0.001 : 0);
                if (score > bestScore) { bestScore = score; best = c; }
            }
            return best;
        }
        private static int[] Ind(byte[] bin, List<object> views, List<object> accs, int id, int vert)
        {
            // Without an index accessor the vertices are taken in order 0 to vert-1.
            if (id < 0) { int[] all = new int[vert]; for (int i = 0; i < vert; i++) all[i] = i; return all; }
            int c, t, n;
            byte[] b = Slice(bin, views, At(accs, id), out c, out t, out n);
            if (b == null) return null;
            int es = Es(t);
            int[] o = new int[c];
            // Index values are read through F and rounded to the nearest integer.
            for (int i = 0; i < c; i++) o[i] = (int)(F(b, i * es, t, false) + 0.5f);
            return o;
        }
    }
}
