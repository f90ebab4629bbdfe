using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    internal static class MagiaAltarModel
    {
        // ---------- siatka ----------

        internal sealed class Mb
        {
            /// <summary>
            /// Four parallel buffers that every primitive appends to together: the same index in
            /// _v, _n and _uv describes one vertex, and _t holds triangle indices into them, three
            /// per triangle.
            /// </summary>
            private readonly List<Vector3> _v = new List<Vector3>(256);
            private readonly List<Vector3> _n = new List<Vector3>(256);
            private readonly List<int> _t = new List<int>(768);
            private readonly List<Vector2> _uv = new List<Vector2>(256);
            internal int Vertices { get { return _v.Count; } }
            /// <summary>
            /// Tile scales world-space positions into UV units for planar and cap mapping; at the
            /// default 2, one texture repeat covers 0.5 units. VScale, when negative, makes
            /// cylinder V reuse Tile; OneTurn makes cylinder U run 0..1 exactly once around.
            /// </summary>
            internal float Tile = 2f;
            internal float VScale = -1f;
            internal bool OneTurn;
            private float VS { get { return VScale < 0f ? Tile : VScale; } }

            /// <summary>
            /// Projects a point onto the plane facing the dominant axis of its normal, so each flat
            /// face gets undistorted texture. Ties go to Y first, then X. For example, normal
            /// (0,0,1) gives (p.x, p.y) * 2 at the default Tile.
            /// </summary>
            private Vector2 Planar(Vector3 p, Vector3 n)
            {
                var ax = Mathf.Abs(n.x); var ay = Mathf.Abs(n.y); var az = Mathf.Abs(n.z);
                if (ay >= ax && ay >= az) return new Vector2(p.x, p.z) * Tile;
                if (ax >= az) return new Vector2(p.z, p.y) * Tile;
                return new Vector2(p.x, p.y) * Tile;
            }

            /// <summary>
            /// Adds four vertices that belong only to this quad, so faces never share vertices and
            /// edges stay hard. The normal comes from cross(b - a, d - a), and the quad is split
            /// along the a–c diagonal into (a,b,c) and (a,c,d).
            /// </summary>
            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                var n = Vector3.Cross(b - a, d - a).normalized;
                var b0 = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
                _n.Add(n); _n.Add(n); _n.Add(n); _n.Add(n);
                _uv.Add(Planar(a, n)); _uv.Add(Planar(b, n)); _uv.Add(Planar(c, n)); _uv.Add(Planar(d, n));
                _t.Add(b0); _t.Add(b0 + 1); _t.Add(b0 + 2);
                _t.Add(b0); _t.Add(b0 + 2); _t.Add(b0 + 3);
            }

            /// <summary>
            /// Corner i picks -h or +h per axis from its bits (bit 0 = x, bit 1 = y, bit 2 = z), so
            /// p[0] is (-,-,-) and p[7] is (+,+,+) before rotation about the box centre. Each of
            /// the six Quad calls is one face, giving 24 vertices and 12 triangles.
            /// </summary>
            internal void Box(Vector3 c, Vector3 s, Quaternion rot)
            {
                var h = s * 0.5f;
                var p = new Vector3[8];
                for (var i = 0; i < 8; i++)
                    p[i] = c + rot * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                Quad(p[0], p[2], p[3], p[1]);
                Quad(p[4], p[5], p[7], p[6]);
                Quad(p[0], p[4], p[6], p[2]);
                Quad(p[1], p[3], p[7], p[5]);
                Quad(p[0], p[1], p[5], p[4]);
                Quad(p[2], p[6], p[7], p[3]);
            }

            /// <summary>
            /// Square truncated pyramid centred on the Y axis, from width w0 at height y0 to w1 at
            /// y1. It draws four side quads followed by bottom and top caps, with no rotation or
            /// offset.
            /// </summary>
            internal void Frustum(float y0, float y1, float w0, float w1)
            {
                var h0 = w0 * 0.5f; var h1 = w1 * 0.5f;
                var d0 = new Vector3(-h0, y0, -h0); var d1 = new Vector3(h0, y0, -h0);
                var d2 = new Vector3(h0, y0, h0); var d3 = new Vector3(-h0, y0, h0);
                var g0 = new Vector3(-h1, y1, -h1); var g1 = new Vector3(h1, y1, -h1);
                var g2 = new Vector3(h1, y1, h1); var g3 = new Vector3(-h1, y1, h1);
                Quad(d0, g0, g1, d1); Quad(d1, g1, g2, d2); Quad(d2, g2, g3, d3); Quad(d3, g3, g0, d0);
                Quad(d0, d1, d2, d3); Quad(g0, g3, g2, g1);
            }

            /// <summary>
            /// Six is the number of Quad calls Frustum makes (sides plus both caps); four counts
            /// the side quads alone.
            /// </summary>
            internal const int FrustumQuadsWithCaps = 6;
            internal const int FrustumQuadsOldSidesOnly = 4;

            /// <summary>
            /// Lateral surface made of seg + 1 columns of bottom/top vertex pairs. The last column
            /// repeats the first angle so U can end at km instead of wrapping back to 0. Angles use
            /// sin for x and cos for z, so startDeg 0 puts the first column at +z.
            /// </summary>
            internal void Cyl(Vector3 center, float y0, float y1, float r0, float r1, int seg, float startDeg, Quaternion rot, bool discUv = false)
            {
                var b = _v.Count;
                // km is how many times the texture repeats around the cylinder. Example: radius
                // 0.38 at Tile 2 gives 2π·0.38·2 ≈ 4.77, rounded to 5. A radius of 0.1 gives 1.26,
                // rounded to 1; the Max keeps at least one repeat.
                var km = OneTurn ? 1f : Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * Mathf.Max(r0, r1) * Tile));
                for (var i = 0; i <= seg; i++)
                {
                    var a = (startDeg + 360f * i / seg) * Mathf.Deg2Rad;
                    var dx = Mathf.Sin(a); var dz = Mathf.Cos(a);
                    var loc = new Vector3(dx, 0, dz);
                    // A slanted normal for cones: the Y part is (r0 - r1) / height, so a shape
                    // that narrows upward tilts its normals up. The 0.0001 floor avoids dividing
                    // by zero when y0 equals y1.
                    var n = rot * new Vector3(dx, (r0 - r1) / Mathf.Max(0.0001f, y1 - y0), dz).normalized;
                    _v.Add(center + rot * new Vector3(loc.x * r0, y0, loc.z * r0));
                    _n.Add(n); _uv.Add(new Vector2(km * i / seg, y0 * VS));
                    _v.Add(center + rot * new Vector3(loc.x * r1, y1, loc.z * r1));
                    _n.Add(n); _uv.Add(new Vector2(km * i / seg, y1 * VS));
                }
                for (var i = 0; i < seg; i++)
                {
                    // x and x+1 are the bottom and top of column i, and x+2 and x+3 are those of
                    // column i+1; the two triangles cover the strip between them.
                    var x = b + i * 2;
                    _t.Add(x); _t.Add(x + 3); _t.Add(x + 1);
                    _t.Add(x); _t.Add(x + 2); _t.Add(x + 3);
                }
                Cap(center, y1, r1, seg, startDeg, rot, true, discUv);
                // The top cap is always requested and Cap itself skips a zero radius. The bottom
                // cap is skipped for a point-bottomed cone.
                if (r0 > 0.0001f) Cap(center, y0, r0, seg, startDeg, rot, false, discUv);
            }

            /// <summary>
            /// Triangle fan made of one centre vertex plus seg + 1 rim vertices. The early return
            /// for a near-zero radius also keeps discUv from dividing by 2r = 0.
            /// </summary>
            private void Cap(Vector3 center, float y, float r, int seg, float startDeg, Quaternion rot, bool up, bool discUv)
            {
                if (r <= 0.0001f) return;
                var n = rot * (up ? Vector3.up : Vector3.down);
                var b = _v.Count;
                _v.Add(center + rot * new Vector3(0, y, 0)); _n.Add(n);
                // With discUv the disc fills the unit square around (0.5, 0.5), one texture per
                // disc; otherwise UVs come from world-style x/z times Tile, with rot applied to
                // positions only.
                _uv.Add(discUv ? new Vector2(0.5f, 0.5f) : new Vector2(center.x, center.z) * Tile);
                for (var i = 0; i <= seg; i++)
                {
                    var a = (startDeg + 360f * i / seg) * Mathf.Deg2Rad;
                    var dx = Mathf.Sin(a) * r; var dz = Mathf.Cos(a) * r;
                    _v.Add(center + rot * new Vector3(dx, y, dz)); _n.Add(n);
                    _uv.Add(discUv ? new Vector2(0.5f + dx / (2f * r), 0.5f + dz / (2f * r))
                                   : new Vector2(center.x + dx, center.z + dz) * Tile);
                }
                for (var i = 0; i < seg; i++)
                {
                    // The index order is mirrored for downward caps so they face the opposite way
                    // from upward ones.
                    if (up) { _t.Add(b); _t.Add(b + 1 + i); _t.Add(b + 2 + i); }
                    else { _t.Add(b); _t.Add(b + 2 + i); _t.Add(b + 1 + i); }
                }
            }

            /// <summary>
            /// Latitude-longitude grid of (rings + 1)·(seg + 1) vertices, with phi running from the
            /// +Y pole (j = 0) to the -Y pole. Each pole is repeated seg + 1 times, so the pole-row
            /// triangles collapse to zero area. Example: seg 20, rings 14 gives 315 vertices and
            /// 560 triangles.
            /// </summary>
            internal void Sphere(Vector3 c, float r, int seg, int rings)
            {
                var b0 = _v.Count;
                for (var j = 0; j <= rings; j++)
                {
                    var phi = Mathf.PI * j / rings;
                    for (var i = 0; i <= seg; i++)
                    {
                        var th = 2f * Mathf.PI * i / seg;
                        var n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                        _v.Add(c + n * r); _n.Add(n); _uv.Add(new Vector2((float)i / seg, (float)j / rings));
                    }
                }
                for (var j = 0; j < rings; j++)
                    for (var i = 0; i < seg; i++)
                    {
                        var k = b0 + j * (seg + 1) + i; var k2 = k + seg + 1;
                        _t.Add(k); _t.Add(k + 1); _t.Add(k2);
                        _t.Add(k + 1); _t.Add(k2 + 1); _t.Add(k2);
                    }
            }

            /// <summary>
            /// Torus lying in the XY plane, so its hole faces along Z. For each of seg + 1 angles
            /// around the major circle, it adds tube + 1 points around the minor circle; n is the
            /// outward tube normal. Example: 32 by 8 gives 33·9 = 297 vertices.
            /// </summary>
            internal void Ring(Vector3 c, float major, float minor, int seg, int tube)
            {
                var b0 = _v.Count;
                for (var i = 0; i <= seg; i++)
                {
                    var a = 2f * Mathf.PI * i / seg; var e = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                    for (var j = 0; j <= tube; j++)
                    {
                        var b = 2f * Mathf.PI * j / tube;
                        var n = e * Mathf.Cos(b) + new Vector3(0, 0, Mathf.Sin(b));
                        _v.Add(c + e * major + n * minor); _n.Add(n); _uv.Add(new Vector2((float)i / seg, (float)j / tube));
                    }
                }
                for (var i = 0; i < seg; i++)
                    for (var j = 0; j < tube; j++)
                    {
                        var k = b0 + i * (tube + 1) + j; var k2 = k + tube + 1;
                        _t.Add(k); _t.Add(k2); _t.Add(k + 1);
                        _t.Add(k + 1); _t.Add(k2); _t.Add(k2 + 1);
                    }
            }

            /// <summary>
            /// RecalculateNormals replaces the normals just set with ones computed from the
            /// triangles. Shared vertices, as inside a cylinder strip, get averaged normals, while
            /// quad and cap vertices stay flat. The default 16-bit index format limits one mesh to
            /// 65535 vertices.
            /// </summary>
            internal Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(_v); m.SetNormals(_n); m.SetUVs(0, _uv); m.SetTriangles(_t, 0);
                m.RecalculateNormals();
                m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }

            /// <summary>
            /// Joins two builders into one mesh with two submeshes, so a renderer can give each its
            /// own material slot. Indices of b are shifted by a's vertex count. Example: if a has
            /// 100 vertices, b's index 0 becomes 100.
            /// </summary>
            internal static Mesh Two(string name, Mb a, Mb b)
            {
                var verts = new List<Vector3>(a._v.Count + b._v.Count);
                var norms = new List<Vector3>(a._n.Count + b._n.Count);
                verts.AddRange(a._v); verts.AddRange(b._v);
                norms.AddRange(a._n); norms.AddRange(b._n);
                var uvs = new List<Vector2>(a._uv.Count + b._uv.Count);
                uvs.AddRange(a._uv); uvs.AddRange(b._uv);
                var tris0 = new List<int>(a._t);
                var tris1 = new List<int>(b._t.Count);
                for (var i = 0; i < b._t.Count; i++) tris1.Add(b._t[i] + a._v.Count);
                var m = new Mesh { name = name, subMeshCount = 2 };
                m.SetVertices(verts); m.SetNormals(norms); m.SetUVs(0, uvs);
                m.SetTriangles(tris0, 0); m.SetTriangles(tris1, 1);
                m.RecalculateNormals();
                m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }

            /// <summary>
            /// General form of Two: submesh p holds parts[p], in argument order, with each part's
            /// indices offset by the number of vertices added before it. The material array passed
            /// with this mesh must follow the same order.
            /// </summary>
            internal static Mesh Many(string name, params Mb[] parts)
            {
                var verts = new List<Vector3>();
                var norms = new List<Vector3>();
                var uvs = new List<Vector2>();
                var tris = new List<List<int>>();
                for (var p = 0; p < parts.Length; p++)
                {
                    var offset = verts.Count;
                    verts.AddRange(parts[p]._v); norms.AddRange(parts[p]._n); uvs.AddRange(parts[p]._uv);
                    var t = new List<int>(parts[p]._t.Count);
                    for (var i = 0; i < parts[p]._t.Count; i++) t.Add(parts[p]._t[i] + offset);
                    tris.Add(t);
                }
                var m = new Mesh { name = name, subMeshCount = parts.Length };
                m.SetVertices(verts); m.SetNormals(norms); m.SetUVs(0, uvs);
                for (var p = 0; p < tris.Count; p++) m.SetTriangles(tris[p], p);
                m.RecalculateNormals();
                m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }
        }

        /// <summary>
        /// Shared by every altar built, so changing one of these materials changes all instances.
        /// Each stays null until MakeMaterials succeeds.
        /// </summary>
        internal static Material StoneMat;
        internal static Material DarkMat;
        internal static Material PostMat;
        internal static Material GlowMat;
        internal static Material OrbMat;
        internal static Material HeartLitMat;
        internal static Material HeartDimMat;
        internal static Material RingMat;
        internal static Material PlateMat;
        internal static Material IronMat;
        internal static string ShaderUsed = "";

        /// <summary>
        /// Z of the front face where the cavity and hearts sit. At y = 0.33 the body frustum's
        /// half-width is 0.35 - 0.08·(0.23/0.45) ≈ 0.33, so this lies on its surface.
        /// </summary>
        internal const float FrontZ = 0.329f;

        internal static bool MakeMaterials()
        {
            // StoneMat doubles as the "already built" marker. After a failed call it stays null,
            // so the next call tries again.
            if (StoneMat != null) return true;
            var sh = Shader.Find("Legacy Shaders/VertexLit");
            if (sh == null)
            {
                ShaderUsed = "brak VertexLit";
                return false;
            }
            ShaderUsed = "Legacy Shaders/VertexLit";

            // Tex returns null on a bad buffer or error, and Lit then falls back to the flat
            // colour. A missing texture leaves a plain material rather than stopping the build.
            StoneTex = Tex("OltarzKamienTex", MagiaAltarTexGen.Stone(256), 256, 256);
            PlateTex = Tex("OltarzPlytaTex", MagiaAltarTexGen.Plate(256), 256, 256);
            PostTex = Tex("OltarzSlupekTex", MagiaAltarTexGen.Post(64, 128), 64, 128);
            IronTex = Tex("OltarzZelazoTex", MagiaAltarTexGen.Iron(128), 128, 128);

            StoneMat = Mat(sh, "OltarzKamien", Color.white, Color.black);
            Lit(StoneMat, StoneTex, new Color(0.020f, 0.015f, 0.030f), 0.12f, new Color(0.16f, 0.15f, 0.18f));
            PlateMat = Mat(sh, "OltarzPlyta", Color.white, Color.black);
            Lit(PlateMat, PlateTex, new Color(0.55f, 0.42f, 0.78f), 0.30f, new Color(0.22f, 0.20f, 0.28f));
            IronMat = Mat(sh, "OltarzRama", Color.white, Color.black);
            Lit(IronMat, IronTex, new Color(0.020f, 0.015f, 0.030f), 0.30f, new Color(0.08f, 0.08f, 0.10f));
            DarkMat = Mat(sh, "OltarzWneka", new Color(0.06f, 0.06f, 0.07f), Color.black);
            PostMat = Mat(sh, "OltarzSlupek", Color.white, Color.black);
            Lit(PostMat, PostTex, new Color(0.40f, 0.32f, 0.55f), 0.30f, new Color(0.30f, 0.26f, 0.40f));
            GlowMat = Mat(sh, "OltarzSlupekSwiatlo", new Color(0.45f, 0.90f, 1f), new Color(0.35f, 0.85f, 1f));
            OrbMat = Mat(sh, "OltarzKula", new Color(0.62f, 0.28f, 0.88f), new Color(0.55f, 0.20f, 0.85f));
            RingMat = Mat(sh, "OltarzPierscien", new Color(0.7f, 0.55f, 0.9f), new Color(0.20f, 0.10f, 0.30f));
            HeartLitMat = Mat(sh, "OltarzSerceJest", new Color(1f, 0.55f, 0.10f), new Color(0.85f, 0.38f, 0.04f));
            HeartDimMat = Mat(sh, "OltarzSerceBrak", new Color(0.2f, 0.1f, 0.07f), Color.black);
            // The default, non-plain heart set is prepared here. Build later calls
            // EnsureHeartCubeMats again with the variant of the mesh it actually made.
            EnsureHeartCubeMats(false);
            return true;
        }

        /// <summary>
        /// Creates the heart cube's lit and dim material sets through MagiaConverterCube. A set is
        /// reused only when both arrays already have the wanted count (1 for plain, 4 otherwise)
        /// and element 1 has a texture. Element 0 is left without the atlas texture.
        /// </summary>
        internal static void EnsureHeartCubeMats(bool plain)
        {
            try
            {
                MagiaConverterCube.EnsureMaterials();
                var want = plain ? 1 : 4;
                if (HeartLitMats != null && HeartLitMats.Length == want && HeartDimMats != null && HeartDimMats.Length == want
                    && HeartLitMats.Length > 1 && HeartLitMats[1] != null && HeartLitMats[1].mainTexture != null)
                    return;
                var lit = MagiaConverterCube.NewMaterials(plain);
                if (lit == null) { HeartLitMats = null; HeartDimMats = null; return; }
                for (var i = 1; i < lit.Length; i++)
                    if (lit[i] != null && MagiaConverterCube.Atlas != null) lit[i].mainTexture = MagiaConverterCube.Atlas;
                MagiaConverterCube.SetGlow(lit, MagiaConverter.RestGlow, MagiaConverterCube.Violet);
                HeartLitMats = lit;
                var dim = MagiaConverterCube.NewMaterials(plain);
                // When the second set cannot be made, both fields point at the same lit array.
                if (dim == null) { HeartDimMats = lit; return; }
                for (var i = 1; i < dim.Length; i++)
                    if (dim[i] != null && MagiaConverterCube.Atlas != null) dim[i].mainTexture = MagiaConverterCube.Atlas;
                MagiaConverterCube.SetGlow(dim, 0.08f, MagiaConverterCube.Violet);
                // Darkens the dim copy: element 0 becomes near-black and the others flat grey,
                // with glow 0.08 instead of RestGlow.
                for (var i = 0; i < dim.Length; i++)
                    if (dim[i] != null) dim[i].SetColor("_Color", i == 0
                        ? new Color(0.10f, 0.09f, 0.12f) : new Color(0.28f, 0.28f, 0.30f));
                HeartDimMats = dim;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaAltarModel.EnsureHeartCubeMats", ex); HeartLitMats = null; HeartDimMats = null; }
        }

        internal static Material[] HeartLitMats;
        internal static Material[] HeartDimMats;

        /// <summary>
        /// TexFailed is raised by Tex whenever a texture could not be made; UsedSimpleModel is
        /// raised by BuildSimple.
        /// </summary>
        internal static Texture2D StoneTex, PlateTex, PostTex, IronTex;
        internal static bool TexFailed;
        internal static bool UsedSimpleModel;

        /// <summary>
        /// Post mesh shared by all five posts. Submesh 0 is an octagonal stone prism and submesh 1
        /// is a small sphere. Every prism size is halved by k, so it stands 0.22 tall: a base
        /// block, a shaft that tapers from radius 0.01875 to 0.015, a band, and a pointed tip with
        /// no top cap.
        /// </summary>
        internal static Mesh PostMesh()
        {
            // VScale 4.5454545 is 1/0.22, so V runs 0..1 over the prism's full height; OneTurn
            // makes U go once around.
            var prism = new Mb { OneTurn = true, VScale = 4.5454545f };
            var sphere = new Mb();
            var q = Quaternion.identity; var k = 0.5f;
            prism.Box(new Vector3(0, 0.025f * k, 0), new Vector3(0.10f * k, 0.05f * k, 0.10f * k), q);
            // startDeg 22.5 with 8 segments places vertices at ±22.5° around each axis, so the
            // octagon's flat sides line up with the base block's faces.
            prism.Cyl(Vector3.zero, 0.05f * k, 0.37f * k, 0.0375f * k, 0.03f * k, 8, 22.5f, q);
            prism.Cyl(Vector3.zero, 0.37f * k, 0.40f * k, 0.0375f * k, 0.0375f * k, 8, 22.5f, q);
            prism.Cyl(Vector3.zero, 0.40f * k, 0.44f * k, 0.0375f * k, 0, 8, 22.5f, q);
            // The sphere is not scaled by k. It sits at mid-height (0.11) with radius 0.022, wider
            // than the shaft, so it sticks out on all sides.
            sphere.Sphere(new Vector3(0, 0.11f * 1f, 0), 0.022f * 1f, 10, 8);
            return Mb.Two("OltarzSlupek", prism, sphere);
        }

        /// <summary>
        /// Renders an n×n heart icon and crops it to the box of pixels with alpha above 12.
        /// Example: visible pixels in x 10..53 and y 8..57 of a 64 icon give a 44×50 texture. If
        /// nothing is visible, the whole n×n image is kept.
        /// </summary>
        internal static Texture2D HeartTexture(bool lit, int n)
        {
            try
            {
                var rgba = MagiaHeartIcon.Render(n, lit);
                int minX = n, minY = n, maxX = 0, maxY = 0;
                for (var y = 0; y < n; y++)
                    for (var x = 0; x < n; x++)
                        if (rgba[(y * n + x) * 4 + 3] > 12)
                        { if (x < minX) minX = x; if (y < minY) minY = y; if (x > maxX) maxX = x; if (y > maxY) maxY = y; }
                if (maxX < minX) { minX = 0; minY = 0; maxX = n - 1; maxY = n - 1; }
                var w = maxX - minX + 1; var h = maxY - minY + 1;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = lit ? "SerceIkona" : "SerceBrak";
                var px = new Color32[w * h];
                for (var y = 0; y < h; y++)
                    for (var x = 0; x < w; x++)
                    {
                        int s = ((minY + y) * n + (minX + x)) * 4;
                        px[y * w + x] = new Color32(rgba[s], rgba[s + 1], rgba[s + 2], rgba[s + 3]);
                    }
                tex.SetPixels32(px);
                // Mipmaps are built and the pixels stay CPU-readable (second argument false).
                tex.Apply(true, false);
                return tex;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaAltarModel.HeartTexture", ex);
                // On any error, returns a solid-colour n×n square in the lit or dim tone, so
                // callers always receive a texture.
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = lit ? "SerceIkona" : "SerceBrak";
                var px = new Color[n * n];
                for (var i = 0; i < px.Length; i++)
                    px[i] = lit ? new Color(0.55f, 0.25f, 0.85f, 1f) : new Color(0.12f, 0.09f, 0.14f, 1f);
                tex.SetPixels(px); tex.Apply();
                return tex;
            }
        }

        /// <summary>
        /// Glowing disc: pixel centres map to [-1, 1], and anything at radius ≥ 1 is transparent.
        /// </summary>
        internal static Texture2D OrbTexture(int n)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "OltarzKulaPanel";
            var px = new Color[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r >= 1f) { px[y * n + x] = new Color(0, 0, 0, 0); continue; }
                    float d = 1f - r;
                    // Dark violet at the rim blends to near-white at the centre; the 2.2 power
                    // keeps most of the disc dark and brightens only the core.
                    var c = Color.Lerp(new Color(0.42f, 0.12f, 0.55f, 1f), new Color(0.98f, 0.90f, 1f, 1f), Mathf.Pow(d, 2.2f));
                    // Highlight spot at (-0.28, 0.34) that fades to nothing at distance 1/6.
                    // Example: distance 0.1 gives weight 1 - 0.6 = 0.4.
                    float hot = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(dx, dy), new Vector2(-0.28f, 0.34f)) * 6f);
                    c = Color.Lerp(c, Color.white, hot);
                    // Anti-aliased edge: alpha falls linearly over the outer 4% of the radius, so
                    // r = 0.98 gives 0.5.
                    c.a = r > 0.96f ? Mathf.Clamp01((1f - r) / 0.04f) : 1f;
                    px[y * n + x] = c;
                }
            tex.SetPixels(px); tex.Apply();
            return tex;
        }

        internal static GameObject BuildSimple(Transform parent, int layer)
        {
            var root = new GameObject("OltarzModel") { layer = layer };
            root.transform.SetParent(parent, false);
            var mb = new Mb();
            var q = Quaternion.identity;
            mb.Box(new Vector3(0, 0.295f, 0), new Vector3(0.9f, 0.59f, 0.9f), q);
            mb.Box(new Vector3(0, 0.815f, 0), new Vector3(0.2f, 0.45f, 0.2f), q);

            var sh = Shader.Find("Legacy Shaders/VertexLit") ?? Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            var part = new GameObject("Kamien") { layer = layer };
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh("OltarzProsty");
            var mr = part.AddComponent<MeshRenderer>();
            if (sh != null)
            {
                var m = new Material(sh) { name = "OltarzProsty" };
                m.SetColor("_Color", new Color(0.16f, 0.15f, 0.18f));
                mr.sharedMaterial = m;
            }
            AddColliders(root, layer);
            UsedSimpleModel = true;
            return root;
        }

        // ---------- budowa modelu ----------------------------------------------

        internal static GameObject Build(Transform parent, int layer)
        {
            // The return value is not checked here; the statics are read below as they are.
            MakeMaterials();
            var q = Quaternion.identity;
            var root = new GameObject("OltarzModel") { layer = layer };
            root.transform.SetParent(parent, false);

            var M = new Mb();
            // Body layers from the ground up: a 0.1-thick slab, a frustum tapering from 0.70 to
            // 0.62 wide up to y 0.55, and a radius-0.1 pillar from 0.59 to 0.67 above the plate.
            M.Box(new Vector3(0, 0.05f, 0), new Vector3(0.9f, 0.10f, 0.9f), q);
            M.Frustum(0.10f, 0.55f, 0.70f, 0.62f);
            M.Cyl(Vector3.zero, 0.59f, 0.67f, 0.10f, 0.10f, 16, 0, q);
            var plate = new Mb();
            // The top plate fills y 0.55..0.59, between the frustum top and the pillar base. With
            // discUv its texture covers the disc once instead of tiling.
            plate.Cyl(Vector3.zero, 0.55f, 0.59f, 0.38f, 0.38f, 24, 0, q, discUv: true);
            var recess = new Mb();
            // Iron frame behind the cavity, 0.46×0.31 and spanning z 0.312..0.337 across the front
            // face. The cavity below is 0.06 narrower and 0.05 shorter, which leaves a visible
            // border.
            recess.Box(new Vector3(0, 0.33f, 0.3245f), new Vector3(0.46f, 0.31f, 0.025f), q);
            // Material order must match the Many argument order: stone for M, plate for the plate,
            // iron for the recess.
            Part(root.transform, "Kamien", Mb.Many("OltarzKamien", M, plate, recess),
                new[] { StoneMat, PlateMat, IronMat }, layer);

            var cavity = new Mb();
            // The dark panel spans z 0.314..0.344, so its front stands ahead of the frame's front
            // at 0.337.
            cavity.Box(new Vector3(0, 0.33f, FrontZ), new Vector3(0.4f, 0.26f, 0.03f), q);
            Part(root.transform, "Wneka", cavity.ToMesh("OltarzWneka"), DarkMat, layer);

            MagiaConverterGeo.Cube cubeGeo;
            var heartMesh = MagiaConverterCube.MakeMesh(0, out cubeGeo);
            // The material set is rebuilt for the same plain or full variant as the mesh just
            // made.
            EnsureHeartCubeMats(cubeGeo != null && cubeGeo.Plain);
            var heartSet = HeartDimMats != null ? HeartDimMats : new Material[] { HeartDimMat };
            for (var i = 0; i < 2; i++)
            {
                var h = Part(root.transform, "Serce" + i, heartMesh, heartSet, layer);
                // Hearts sit 0.18 apart at z = FrontZ + 0.025 = 0.354, just in front of the cavity
                // face at 0.344. Their shadows are turned off.
                h.transform.localPosition = new Vector3(i == 0 ? -0.09f : 0.09f, 0.33f, FrontZ + 0.025f);
                h.transform.localScale = Vector3.one * 0.22f;
                var r = h.GetComponent<MeshRenderer>();
                if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            var orb = new Mb();
            orb.Sphere(Vector3.zero, 0.14f, 20, 14);
            // The orb (radius 0.14) and ring share centre y 0.86. The ring's inner edge at 0.18 -
            // 0.01 = 0.17 leaves 0.03 of clearance. Its torus faces ±Z, so it stands upright
            // around the orb.
            Part(root.transform, "Kula", orb.ToMesh("OltarzKula"), OrbMat, layer).transform.localPosition = new Vector3(0, 0.86f, 0);
            var ring = new Mb();
            ring.Ring(Vector3.zero, 0.180f, 0.010f, 32, 8);
            Part(root.transform, "Pierscien", ring.ToMesh("OltarzPierscien"), RingMat, layer).transform.localPosition = new Vector3(0, 0.86f, 0);

            var sticksMesh = PostMesh();
            // Each post lies on radius 0.32, inside the 0.38 plate, at plate height 0.59. The Y
            // rotation uses the same angle as the sin/cos position, so each post's local +z points
            // away from the centre.
            for (var i = 0; i < 5; i++)
            {
                var p = new GameObject("Slupek" + i) { layer = layer };
                p.transform.SetParent(root.transform, false);
                p.AddComponent<MeshFilter>().sharedMesh = sticksMesh;
                // Two materials, matching PostMesh's submeshes: the prism uses PostMat and the
                // sphere uses GlowMat.
                p.AddComponent<MeshRenderer>().sharedMaterials = new[] { PostMat, GlowMat };
                float a = MagiaAltarRules.RestAngleDeg(i) * Mathf.Deg2Rad;
                p.transform.localPosition = new Vector3(Mathf.Sin(a) * 0.32f, 0.59f, Mathf.Cos(a) * 0.32f);
                p.transform.localRotation = Quaternion.Euler(0f, MagiaAltarRules.RestAngleDeg(i), 0f);
            }

            var lgo = new GameObject("Swiatlo") { layer = layer };
            lgo.transform.SetParent(root.transform, false);
            // The light sits 0.05 above the orb centre. With no shadows and no bounce, it only
            // tints nearby surfaces within 3 units.
            lgo.transform.localPosition = new Vector3(0, 0.91f, 0);
            var light = MagiaGraphics.Track(lgo.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = new Color(0.65f, 0.35f, 1f);
            light.range = 3f;
            light.intensity = 0.4f;
            light.shadows = LightShadows.None;
            light.bounceIntensity = 0f;

            AddColliders(root, layer);
            return root;
        }

        /// <summary>
        /// Turns a tightly packed RGBA byte buffer into a tiling texture. The length must be
        /// exactly w·h·4, for example 262144 bytes for 256×256. Any failure sets TexFailed, is
        /// logged, and returns null.
        /// </summary>
        private static Texture2D Tex(string name, byte[] px, int w, int h)
        {
            try
            {
                if (px == null || px.Length != w * h * 4)
                    throw new InvalidOperationException("zły rozmiar bufora tekstury " + name + ": "
                        + (px == null ? 0 : px.Length) + " B zamiast " + w * h * 4);
                var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
                // Repeat wrap is required because Planar and cylinder UVs run well past 1.
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 2;
                var cols = new Color32[w * h];
                for (var i = 0; i < cols.Length; i++)
                    cols[i] = new Color32(px[i * 4], px[i * 4 + 1], px[i * 4 + 2], px[i * 4 + 3]);
                t.SetPixels32(cols);
                // Builds mipmaps and then releases the CPU copy, so the pixels can no longer be
                // read or changed.
                t.Apply(true, true);
                return t;
            }
            catch (Exception ex)
            {
                TexFailed = true;
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: tekstura " + name + " nie powstała (materiał będzie jednolity): " + ex);
                return null;
            }
        }

        /// <summary>
        /// With a texture, _Color is white so the texture shows unchanged; without one, the flat
        /// colour stands in. Optional properties are set only if the shader defines them.
        /// </summary>
        private static void Lit(Material m, Texture2D tex, Color emission, float shine, Color flat)
        {
            m.mainTexture = tex;
            m.SetColor("_Color", tex != null ? Color.white : flat);
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", emission);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.22f, 0.20f, 0.28f, 1f));
            if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", shine);
        }

        private static Material Mat(Shader sh, string name, Color c, Color emission)
        {
            // Render queue 2000 is Unity's opaque geometry queue.
            var m = new Material(sh) { name = name, renderQueue = 2000 };
            m.SetColor("_Color", c);
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", emission);
            return m;
        }

        internal static GameObject Part(Transform parent, string name, Mesh mesh, Material mat, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Parts cast and receive shadows by default; Build turns casting off afterwards only
            // for the hearts.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            return go;
        }

        /// <summary>
        /// mats must be non-empty, because the single-material overload reads mats[0] before the
        /// full array replaces it.
        /// </summary>
        internal static GameObject Part(Transform parent, string name, Mesh mesh, Material[] mats, int layer)
        {
            var go = Part(parent, name, mesh, mats[0], layer);
            go.GetComponent<MeshRenderer>().sharedMaterials = mats;
            return go;
        }

        /// <summary>
        /// Two stacked boxes: the root box covers the base from y 0 to 0.59 at 0.9 wide, and the
        /// child box covers 0.59 to 1.04 at 0.74 wide.
        /// </summary>
        private static void AddColliders(GameObject root, int layer)
        {
            var col = root.AddComponent<BoxCollider>();
            col.center = new Vector3(0, 0.295f, 0);
            col.size = new Vector3(0.90f, 0.59f, 0.90f);
            var topGo = new GameObject("Gora") { layer = layer };
            topGo.transform.SetParent(root.transform, false);
            var topC = topGo.AddComponent<BoxCollider>();
            topC.center = new Vector3(0, 0.815f, 0);
            topC.size = new Vector3(0.74f, 0.45f, 0.74f);
        }

        /// <summary>
        /// Icon from the model renderer, at least 32 pixels wide. Any error, including a buffer
        /// shorter than n·n·4, falls through to a 64-pixel sketch regardless of n. IconSource
        /// records which path succeeded, IconError collects the messages, and null means both
        /// failed.
        /// </summary>
        internal static Texture2D IconTexture(int n)
        {
            try
            {
                if (n < 32) n = 32;
                var rgba = MagiaAltarIcon.Render(n);
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = "OltarzIkonaModel";
                var px = new Color32[n * n];
                for (var i = 0; i < px.Length; i++)
                    px[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
                tex.SetPixels32(px);
                // No mipmaps, and the pixels are kept readable.
                tex.Apply(false, false);
                IconSource = "model";
                return tex;
            }
            catch (Exception ex)
            {
                IconError = ex.GetType().Name + ": " + ex.Message;
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: ikona z modelu nie powstała, użyję prostego szkicu: " + ex);
            }
            try
            {
                var sk = IconSketch(64);
                IconSource = "szkic";
                return sk;
            }
            catch (Exception ex2)
            {
                IconError += " | szkic: " + ex2.GetType().Name;
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: szkic ikony też się nie udał: " + ex2);
                return null;
            }
        }
        internal static string IconSource = "";
        internal static string IconError = "";

        /// <summary>
        /// Hand-drawn fallback icon, drawn in layers so later layers cover earlier ones: dark
        /// background, a stone trapezoid, five ivory spokes, then a violet gem. Rows count upward
        /// from the bottom, as SetPixels orders them.
        /// </summary>
        internal static Texture2D IconSketch(int n)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "OltarzIkona";
            var px = new Color[n * n];
            for (var i = 0; i < px.Length; i++) px[i] = new Color(0.10f, 0.10f, 0.11f, 1f);
            var stone = new Color(0.62f, 0.64f, 0.68f, 1f);
            var ivory = new Color(0.82f, 0.78f, 0.62f, 1f);
            var gem = new Color(0.78f, 0.45f, 0.95f, 1f);

            // Stone trapezoid between 14% and 40% of the height. Its half-width narrows from 0.34n
            // to 0.24n going up; for n = 64 it fills rows 8 through 24.
            for (int y = (int)(n * 0.14f); y < (int)(n * 0.40f); y++)
            {
                float t = (y - n * 0.14f) / (n * 0.26f);
                float half = Mathf.Lerp(0.34f, 0.24f, t) * n;
                for (int x = 0; x < n; x++)
                    if (Mathf.Abs(x - n * 0.5f) <= half) px[y * n + x] = stone;
            }
            for (int i = 0; i < 5; i++)
            {
                // The angles come out to 54°, 72°, 90°, 108° and 126°, fanning upward. Each spoke
                // is stretched 1.2 in x and 1.4 in y, drawn three pixels wide, and clipped at the
                // edges.
                float a = (-36f + i * 18f + 90f) * Mathf.Deg2Rad;
                for (float r = 0.06f; r < 0.30f; r += 0.004f)
                {
                    int x = (int)(n * (0.5f + Mathf.Cos(a) * r * 1.2f));
                    int y = (int)(n * (0.5f + Mathf.Sin(a) * r * 1.4f));
                    for (int o = -1; o <= 1; o++)
                    {
                        int xx = x + o;
                        if (xx >= 0 && xx < n && y >= 0 && y < n) px[y * n + xx] = ivory;
                    }
                }
            }
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x - n * 0.5f, dy = y - n * 0.46f;
                    // The gem disc is centred at (0.5n, 0.46n) with radius 0.08n, about 5 pixels
                    // for n = 64.
                    if (dx * dx + dy * dy <= (n * 0.08f) * (n * 0.08f)) px[y * n + x] = gem;
                }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}
