/*
 * Builds a deterministic convex solid from a seed, plus the RGBA rune atlases it samples. Build
 * makes jittered points from a trimmed icosahedron and takes their convex hull by brute force. It
 * keeps only hulls whose face and vertex counts fit a closed triangulated surface, and Assemble
 * turns each hull triangle into a frame ring plus a raised glyph triangle spread over four index
 * lists. After 60 rejected seeds Build returns a plain octahedron instead. Atlas and AtlasPainted
 * paint a 6×6 cell grid that matches the UVs Assemble writes, and SelfTest checks counts, winding,
 * UV range and determinism.
 */
namespace MagiaRuniczna {
using System;
using System.Collections.Generic;

internal static partial class MagiaConverterGeo {
    internal const int AtlasSize = 256;
    internal const int AtlasCells = 6;
    /// <summary>
    /// Integer division gives 256 / 6 = 42 px per cell, so the cells cover pixels 0..251 and the
    /// last four rows and columns of the atlas are background only.
    /// </summary>
    internal const int CellPx = AtlasSize / AtlasCells;
    /// <summary>
    /// Glyph indices 0..28 fill the first 29 of the 36 cells; cells 29..35 get no rune.
    /// </summary>
    internal const int GlyphCount = 29;
    internal const int SubMeshes = 4;
    /// <summary>
    /// A closed convex surface made only of triangles has F = 2V − 4, so 14..20 faces means 9..12
    /// hull vertices, which is what dropping 0..3 of the 12 icosahedron vertices gives.
    /// </summary>
    internal const int FacesMin = 14;
    internal const int FacesMax = 20;
    /// <summary>
    /// The glyph triangle is the face scaled to 76 % about its centroid and lifted 0.006 along the
    /// face normal, so it sits just off the face plane inside the frame ring.
    /// </summary>
    internal const float InnerScale = 0.76f;
    internal const float InnerRaise = 0.006f;
    /// <summary>
    /// Diameter of the solid: points are placed at radius 0.18 times a factor in 0.88..1.0, and the
    /// octahedron uses radius 0.18.
    /// </summary>
    internal const float CubeSize = 0.36f;
    /// <summary>
    /// Frame UVs (0.985, 0.985) land at texel 0.985 × 256 ≈ 252, in the background strip past the
    /// last cell, so the frame samples plain noise rather than a rune.
    /// </summary>
    internal const float FrameUv = 0.985f;

    /// <summary>
    /// Value-type 3D vector for the geometry in this class; the arithmetic operators build new
    /// vectors and never change their operands.
    /// </summary>
    private struct V3 {
        internal float X;
        internal float Y;
        internal float Z;

        internal V3(float x, float y, float z) {
            X = x;
            Y = y;
            Z = z;
        }

        public static V3 operator +(in V3 a, in V3 b) {
            return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static V3 operator -(in V3 a, in V3 b) {
            return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static V3 operator *(in V3 a, float k) {
            return new V3(a.X * k, a.Y * k, a.Z * k);
        }

        internal static float Dot(V3 a, V3 b) {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        internal static V3 Cross(V3 a, V3 b) {
            return new V3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        internal float Len() {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        /// <summary>
        /// Vectors shorter than 1e-9 normalise to +Y instead of dividing by almost zero, so a
        /// degenerate cross product never produces NaN.
        /// </summary>
        internal V3 Norm() {
            float L = Len();
            if (L < 1e-9f) {
                return new V3(0f, 1f, 0f);
            }
            return new V3(X / L, Y / L, Z / L);
        }
    }

    /// <summary>
    /// Mesh output. Pos and Nrm hold three floats per vertex and Uv holds two, while Tris holds one
    /// index list per submesh: list 0 is the frame or plain surface and lists 1..3 hold the glyph
    /// triangles. Glyphs stores the rune chosen for each hull face, Plain marks the octahedron
    /// fallback, and UsedSeed stays 0 for that fallback.
    /// </summary>
    internal sealed class Cube {
        internal float[] Pos;
        internal float[] Nrm;
        internal float[] Uv;
        internal List<int>[] Tris;
        internal int Faces;
        internal int Vertices;
        internal int Triangles;
        internal int HullVertices;
        internal bool Plain;
        internal int[] Glyphs;
        internal int UsedSeed;
    }

    /// <summary>
    /// The 12 icosahedron vertices as cyclic permutations of (0, ±1, ±φ), scaled to unit length;
    /// after that, neighbouring vertices have a dot product of about 0.447 and all other pairs
    /// about −0.447 or −1.
    /// </summary>
    private static V3[] IcoPoints() {
        float phi = (1f + (float)Math.Sqrt(5.0)) * 0.5f;
        V3[] p = new[] {
            new V3(0f, 1f, phi),
            new V3(0f, 1f, -phi),
            new V3(0f, -1f, phi),
            new V3(0f, -1f, -phi),
            new V3(1f, phi, 0f),
            new V3(1f, -phi, 0f),
            new V3(-1f, phi, 0f),
            new V3(-1f, -phi, 0f),
            new V3(phi, 0f, 1f),
            new V3(phi, 0f, -1f),
            new V3(-phi, 0f, 1f),
            new V3(-phi, 0f, -1f)
        };
        for (int i = 0; i < p.Length; i++) {
            p[i] = p[i].Norm();
        }
        return p;
    }

    /// <summary>
    /// Multiplication binds tighter than XOR, so each input is multiplied by its constant before
    /// the products are XOR-ed. The high 32 bits are then folded onto the low 32 before truncating
    /// to int, and equal inputs always give equal seeds.
    /// </summary>
    internal static int SeedFrom(long objectNumber, uint variety) {
        long mixed = objectNumber * 1000003L ^ variety * 2654435761L;
        return (int)(mixed ^ (mixed >> 32));
    }

    // Deterministyczna wypukła bryła z ziarna.
    // Zapas: ośmiościan.
    internal static Cube Build(int seed) {
        // Tries up to 60 candidate seeds spaced 7919 apart from the given seed, so one input seed
        // always walks the same sequence and yields the same solid.
        for (int attempt = 0; attempt < 60; attempt++) {
            int wanted = seed + attempt * 7919;
            V3[] pts = Points(wanted);
            List<int[]> hull = Hull(pts);
            if (hull.Count < FacesMin || hull.Count > FacesMax) {
                continue;
            }
            // Collects the distinct point indices the hull actually uses, which can be fewer than
            // the points generated.
            HashSet<int> used = new HashSet<int>();
            foreach (int[] t in hull) {
                used.Add(t[0]);
                used.Add(t[1]);
                used.Add(t[2]);
            }
            // A closed triangulated convex surface has V = (F + 4) / 2; for example 16 faces need
            // 10 vertices. A mismatch means the triangles do not form such a surface over the used
            // points, so the candidate is rejected.
            if (used.Count != (hull.Count + 4) / 2) {
                continue;
            }
            Cube c = Assemble(pts, hull, wanted);
            // Assemble does not know the vertex count or the chosen seed, so they are set here.
            c.HullVertices = used.Count;
            c.UsedSeed = wanted;
            return c;
        }
        // Reached only after all 60 attempts are rejected; the result has Plain set and no glyphs.
        Cube z = Octahedron();
        return z;
    }

    // Wierzchołki dwudziestościanu z ziarna: 0..3 usunięte (20..14 ścian), każdy lekko
    // przesunięty po sferze i w promieniu, żeby ściany nie były współpłaszczyznowe.
    private static V3[] Points(int seed) {
        // All randomness comes from one Random seeded with the attempt seed and drawn in a fixed
        // order: drop count, removals, then three jitter values and one radius per point.
        // Reordering the draws changes every solid.
        Random rnd = new Random(seed);
        List<V3> list = new List<V3>(IcoPoints());
        // Next's upper bound is exclusive, so 0..3 vertices are removed, leaving 12..9 points.
        int drop = rnd.Next(0, 4);
        List<V3> gone = new List<V3>();
        for (int i = 0; i < drop; i++) {
            // No two removed vertices are neighbours, so no face grows large enough to pass
            // near the centre.
            List<int> free = new List<int>();
            for (int q = 0; q < list.Count; q++) {
                bool near = false;
                foreach (V3 g in gone) {
                    // The threshold 0.3 lies between the neighbour dot product ≈ 0.447 and the
                    // non-neighbour ≈ −0.447, so only vertices adjacent to a removed one are
                    // excluded.
                    near |= V3.Dot(g, list[q]) > 0.3f;
                }
                if (!near) {
                    free.Add(q);
                }
            }
            // If every remaining vertex neighbours a removed one, fewer than drop vertices are
            // removed.
            if (free.Count == 0) {
                break;
            }
            int pick = free[rnd.Next(free.Count)];
            gone.Add(list[pick]);
            list.RemoveAt(pick);
        }
        float r = CubeSize * 0.5f;
        V3[] pts = new V3[list.Count];
        for (int i = 0; i < pts.Length; i++) {
            // Each axis of the jitter is in [−0.5, 0.5) and scaled by 0.3, so a unit direction
            // moves by up to 0.15 per axis before it is renormalised.
            V3 j = new V3((float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f,
                (float)rnd.NextDouble() - 0.5f);
            V3 d = (list[i] + j * 0.3f).Norm();
            // The radius is 0.18 × [0.88, 1.0), about 0.158..0.18, so every point stays near the
            // sphere but off it.
            pts[i] = d * (r * (0.88f + 0.12f * (float)rnd.NextDouble()));
        }
        return pts;
    }

    // Otoczka wypukła (trójkąty o indeksach w pts), nawinięte tak, że Cross(b - a, c - a)
    // wskazuje na zewnątrz. Dla kilkunastu punktów wystarcza przegląd wszystkich trójek.
    private static List<int[]> Hull(V3[] pts) {
        // Tests every triple against every other point, O(n⁴) in all; with at most 12 points that
        // is 220 triples.
        List<int[]> faces = new List<int[]>();
        int n = pts.Length;
        for (int i = 0; i < n; i++) {
            for (int j = i + 1; j < n; j++) {
                for (int k = j + 1; k < n; k++) {
                    V3 nr = V3.Cross(pts[j] - pts[i], pts[k] - pts[i]);
                    // Collinear triples span no plane and are skipped.
                    if (nr.Len() < 1e-9f) {
                        continue;
                    }
                    bool front = false;
                    bool back = false;
                    // The scan stops as soon as points on both sides have been seen, since the
                    // triple is then rejected.
                    for (int m = 0; m < n && !(front && back); m++) {
                        if (m == i || m == j || m == k) {
                            continue;
                        }
                        float d = V3.Dot(nr, pts[m] - pts[i]);
                        if (d > 1e-9f) {
                            front = true;
                        } else if (d < -1e-9f) {
                            back = true;
                        } else {
                            // A point lying in the plane counts as both sides, so a plane through
                            // four or more points never yields a triangle; the jitter in Points
                            // makes such planes unlikely.
                            front = back = true;
                        }
                    }
                    if (front && back) {
                        continue;
                    }
                    // All other points behind the plane: the normal already points outward.
                    faces.Add(back ? new[] { i, j, k } : new[] { i, k, j });
                }
            }
        }
        return faces;
    }

    // Każda ściana: ramka (6 trójkątów w podsiatce 0) wokół mniejszego, lekko uniesionego
    // trójkąta z runą z atlasu (podsiatka 1..3 na zmianę).
    private static Cube Assemble(V3[] pts, List<int[]> hull, int seed) {
        // A separate Random, seeded from the solid's seed XOR a constant, picks the glyphs, so
        // rune choice is fixed per seed but does not depend on the draws made in Points.
        Random rnd = new Random(seed ^ 0x5bd1e995);
        List<float> pos = new List<float>();
        List<float> nrm = new List<float>();
        List<float> uv = new List<float>();
        List<int>[] tris = new List<int>[SubMeshes];
        for (int s = 0; s < SubMeshes; s++) {
            tris[s] = new List<int>();
        }
        int[] glyphs = new int[hull.Count];
        // cellUv = 42 / 256 = 0.1640625, the UV width of one atlas cell.
        float cellUv = (float)CellPx / AtlasSize;
        for (int f = 0; f < hull.Count; f++) {
            V3 a = pts[hull[f][0]];
            V3 b = pts[hull[f][1]];
            V3 c = pts[hull[f][2]];
            // Hull winding makes this cross product point outward. All nine vertices of the face
            // get this one normal, so faces are flat-shaded and no vertex is shared between faces.
            V3 n = V3.Cross(b - a, c - a).Norm();
            V3 g = (a + b + c) * (1f / 3f);
            V3 lift = n * InnerRaise;
            V3 ia = g + (a - g) * InnerScale + lift;
            V3 ib = g + (b - g) * InnerScale + lift;
            V3 ic = g + (c - g) * InnerScale + lift;
            // Each face appends 9 vertices (6 ring + 3 glyph) and 7 triangles, so a 20-face solid
            // has 180 vertices and 140 triangles.
            int v0 = pos.Count / 3;
            V3[] ring = { a, b, c, ia, ib, ic };
            foreach (V3 p in ring) {
                Add(pos, nrm, uv, p, n, FrameUv, FrameUv);
            }
            // Edge a-b, b-c, c-a: outer pair and inner pair, same winding as the face.
            for (int e = 0; e < 3; e++) {
                // For edge e, the quad between outer edge o0-o1 and inner edge i0-i1 is split into
                // two triangles; over three edges that gives the 6 frame triangles, or 18 indices,
                // per face.
                int o0 = v0 + e;
                int o1 = v0 + (e + 1) % 3;
                int i0 = v0 + 3 + e;
                int i1 = v0 + 3 + (e + 1) % 3;
                tris[0].Add(o0); tris[0].Add(o1); tris[0].Add(i1);
                tris[0].Add(o0); tris[0].Add(i1); tris[0].Add(i0);
            }
            // The glyph triangle fits its circumcircle into the atlas cell of its rune.
            int glyph = rnd.Next(GlyphCount);
            glyphs[f] = glyph;
            // Glyph g sits in column g % 6 and row g / 6; for example glyph 7 → column 1, row 1,
            // with centre UV ≈ (0.246, 0.246).
            float cu = (glyph % AtlasCells + 0.5f) * cellUv;
            float cv = (glyph / AtlasCells + 0.5f) * cellUv;
            // A 2D basis in the face plane: ax points from the centroid toward ia and ay is
            // perpendicular to it within the plane, so each rune's orientation follows the face's
            // first hull vertex.
            V3 ax = (ia - g - lift).Norm();
            V3 ay = V3.Cross(n, ax).Norm();
            float reach = Math.Max((ia - g - lift).Len(), Math.Max((ib - g - lift).Len(), (ic - g - lift).Len()));
            // k maps the farthest inner vertex to half a cell from the cell centre, so all three
            // UVs stay inside the glyph's cell. A degenerate triangle gets k = 0, and its three
            // UVs collapse onto the cell centre.
            float k = reach > 1e-9f ? cellUv * 0.5f / reach : 0f;
            int v1 = pos.Count / 3;
            V3[] inner = { ia, ib, ic };
            foreach (V3 p in inner) {
                V3 l = p - g - lift;
                Add(pos, nrm, uv, p, n, cu + V3.Dot(l, ax) * k, cv + V3.Dot(l, ay) * k);
            }
            // Glyph triangles are dealt round-robin by face index to submeshes 1, 2 and 3; a
            // 14-face solid puts 5, 5 and 4 triangles in them.
            List<int> sub = tris[1 + f % (SubMeshes - 1)];
            sub.Add(v1); sub.Add(v1 + 1); sub.Add(v1 + 2);
        }
        Cube cube = new Cube {
            Pos = pos.ToArray(),
            Nrm = nrm.ToArray(),
            Uv = uv.ToArray(),
            Tris = tris,
            Faces = hull.Count,
            Vertices = pos.Count / 3,
            Triangles = hull.Count * 7,
            Plain = false,
            Glyphs = glyphs
        };
        return cube;
    }

    // Zapasowy ośmiościan: 6 wspólnych wierzchołków, 8 trójkątów w jednej podsiatce, bez run.
    internal static Cube Octahedron() {
        // Six axis vertices at radius 0.18 with radial normals, so shading is smooth. Every UV is
        // the frame texel, so the fallback shows no runes and fills submesh 0 only.
        float r = CubeSize * 0.5f;
        V3[] p = {
            new V3(r, 0f, 0f), new V3(-r, 0f, 0f),
            new V3(0f, r, 0f), new V3(0f, -r, 0f),
            new V3(0f, 0f, r), new V3(0f, 0f, -r)
        };
        List<float> pos = new List<float>();
        List<float> nrm = new List<float>();
        List<float> uv = new List<float>();
        foreach (V3 v in p) {
            Add(pos, nrm, uv, v, v.Norm(), FrameUv, FrameUv);
        }
        List<int>[] tris = new List<int>[SubMeshes];
        for (int s = 0; s < SubMeshes; s++) {
            tris[s] = new List<int>();
        }
        // Each face takes one of ±X, one of ±Y and one of ±Z, giving the 2 × 2 × 2 = 8 faces.
        int[] xs = { 0, 1 };
        int[] ys = { 2, 3 };
        int[] zs = { 4, 5 };
        foreach (int x in xs) {
            foreach (int y in ys) {
                foreach (int z in zs) {
                    // Wind each corner triangle so that its normal points away from the centre.
                    V3 n = V3.Cross(p[y] - p[x], p[z] - p[x]);
                    // The sum of the three vertices points from the origin toward the face, so a
                    // positive dot product means the cross product already faces outward;
                    // otherwise y and z are swapped.
                    if (V3.Dot(n, p[x] + p[y] + p[z]) > 0f) {
                        tris[0].Add(x); tris[0].Add(y); tris[0].Add(z);
                    } else {
                        tris[0].Add(x); tris[0].Add(z); tris[0].Add(y);
                    }
                }
            }
        }
        return new Cube {
            Pos = pos.ToArray(),
            Nrm = nrm.ToArray(),
            Uv = uv.ToArray(),
            Tris = tris,
            Faces = 8,
            Vertices = 6,
            Triangles = 8,
            HullVertices = 6,
            Plain = true,
            Glyphs = new int[0]
        };
    }

    // Każdy trójkąt nawinięty na zewnątrz (normalna ściany i normalne wierzchołków od środka),
    // UV w 0..1, długości tablic zgodne.
    private static bool OutwardAndUv(Cube c) {
        // Returns false on the first broken rule rather than collecting them all.
        if (c == null || c.Pos == null || c.Nrm == null || c.Uv == null || c.Tris == null) {
            return false;
        }
        int n = c.Pos.Length / 3;
        // n is rounded down, so the Pos check also catches a length that is not a multiple of 3.
        if (c.Pos.Length != n * 3 || c.Nrm.Length != n * 3 || c.Uv.Length != n * 2) {
            return false;
        }
        for (int i = 0; i < c.Uv.Length; i++) {
            // Written as a negated range test so NaN UVs fail as well.
            if (!(c.Uv[i] >= 0f && c.Uv[i] <= 1f)) {
                return false;
            }
        }
        foreach (List<int> t in c.Tris) {
            if (t == null || t.Count % 3 != 0) {
                return false;
            }
            for (int i = 0; i < t.Count; i += 3) {
                if (t[i] < 0 || t[i] >= n || t[i + 1] < 0 || t[i + 1] >= n || t[i + 2] < 0 || t[i + 2] >= n) {
                    return false;
                }
                V3 a = At(c.Pos, t[i]);
                V3 b = At(c.Pos, t[i + 1]);
                V3 d = At(c.Pos, t[i + 2]);
                V3 g = (a + b + d) * (1f / 3f);
                // Uses the triangle centroid as the outward direction, which holds for convex
                // solids that enclose the origin. For the octahedron triangle (+X, +Y, +Z), the
                // cross product is (r², r², r²) and the centroid is (0.06, 0.06, 0.06), giving a
                // positive dot product.
                if (V3.Dot(V3.Cross(b - a, d - a), g) <= 0f) {
                    return false;
                }
                for (int q = 0; q < 3; q++) {
                    // Each vertex normal must also point away from the origin.
                    if (V3.Dot(At(c.Nrm, t[i + q]), At(c.Pos, t[i + q])) <= 0f) {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Reads vertex i from a flat xyz array at indices 3i..3i+2; it serves both positions and
    /// normals.
    /// </summary>
    private static V3 At(float[] a, int i) {
        return new V3(a[i * 3], a[i * 3 + 1], a[i * 3 + 2]);
    }

    /// <summary>
    /// Appends one vertex to the three parallel lists; adding every vertex through here keeps them
    /// in the 3:3:2 length ratio that OutwardAndUv checks.
    /// </summary>
    private static void Add(List<float> pos, List<float> nrm, List<float> uv,
        V3 p, V3 n, float u, float v) {
        pos.Add(p.X);
        pos.Add(p.Y);
        pos.Add(p.Z);
        nrm.Add(n.X);
        nrm.Add(n.Y);
        nrm.Add(n.Z);
        uv.Add(u);
        uv.Add(v);
    }

    // Odległość punktu od odcinka.
    private static float SegD(float px, float py, float ax, float ay, float bx, float by) {
        float dx = bx - ax;
        float dy = by - ay;
        float fx = px - ax;
        float fy = py - ay;
        float len2 = dx * dx + dy * dy;
        // t is the projection of p onto the segment, clamped to [0, 1], so points past an end
        // measure to that end and a zero-length segment measures to a. Example: p = (1, 1), a =
        // (0, 0) and b = (2, 0) give t = 0.5, nearest point (1, 0) and distance 1.
        float t = len2 < 1e-9f ? 0f : Math.Max(0f, Math.Min(1f, (fx * dx + fy * dy) / len2));
        float ex = px - (ax + dx * t);
        float ey = py - (ay + dy * t);
        return (float)Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Glyphs 24 and above come from BindStrokes shifted down by 24 (glyph 28 → BindStrokes[4]),
    /// and lower ones from Strokes; each stroke is a polyline of x,y pairs.
    /// </summary>
    private static float[][] StrokesOf(int g) {
        if (g >= 24) {
            return MagiaRuneGlyphTable.BindStrokes[g - 24];
        }
        return MagiaRuneGlyphTable.Strokes[g];
    }

    // Atlas 6×6. Tło: szum z MagiaAltarTexGen.
    internal static byte[] Atlas() {
        // Every pixel gets dim noise, tinted toward blue by the 0.9/0.85/1.25 channel weights, and
        // pixels in a rune cell then add ink by their distance to that rune's strokes. The output
        // is row-major RGBA from y = 0 and fully opaque, and v = (y + 0.5) / 256 matches the cell
        // rows Assemble uses.
        int S = AtlasSize;
        byte[] px = new byte[S * S * 4];
        int cells = AtlasCells;
        for (int y = 0; y < S; y++) {
            for (int x = 0; x < S; x++) {
                float u = (x + 0.5f) / S;
                float v = (y + 0.5f) / S;
                float n1 = MagiaAltarTexGen.Fbm(u, v, 12, 3, 77);
                float n2 = MagiaAltarTexGen.VNoise(u, v, 40, 9, 91);
                // A second noise above 0.92 adds a small flat speck to the background.
                float baseA = 0.02f + 0.04f * n1 + 0.012f * (n2 > 0.92f ? 1f : 0f);
                float r = baseA * 0.9f;
                float g = baseA * 0.85f;
                float b = baseA * 1.25f;
                int cx = x / CellPx;
                int cy = y / CellPx;
                if (cx < cells && cy < cells && x < cells * CellPx && y < cells * CellPx) {
                    int glyph = cy * cells + cx;
                    if (glyph < GlyphCount) {
                        // lx and ly are the pixel's offset from its cell centre in cell units,
                        // −0.5..0.5; dividing by 0.4 makes the cell span ±1.25 stroke units.
                        float lx = (x - (cx * CellPx + CellPx * 0.5f)) / CellPx;
                        float ly = (y - (cy * CellPx + CellPx * 0.5f)) / CellPx;
                        float scale = 0.4f;
                        float gx = lx / scale;
                        float gy = ly / scale;
                        float d = 9f;
                        float[][] strokes = StrokesOf(glyph);
                        float minX = 9f;
                        float maxX = -9f;
                        foreach (float[] s in strokes) {
                            for (int i = 0; i < s.Length; i += 2) {
                                minX = Math.Min(minX, s[i]);
                                maxX = Math.Max(maxX, s[i]);
                            }
                        }
                        // The midpoint of the rune's x extent; adding it to gx centres each rune
                        // horizontally in its cell, while y is only shifted by 0.5.
                        float cxs = (minX + maxX) * 0.5f;
                        foreach (float[] s in strokes) {
                            // i + 3 < s.Length walks pairs of consecutive points, so a one-point
                            // stroke adds nothing.
                            for (int i = 0; i + 3 < s.Length; i += 2) {
                                d = Math.Min(d, SegD(gx + cxs, gy + 0.5f,
                                    s[i], s[i + 1], s[i + 2], s[i + 3]));
                            }
                        }
                        // Converts the stroke-space distance back to pixels. For example, d = 0.05
                        // gives 0.05 × 0.4 × 42 = 0.84 px, inside the full-ink zone below 0.9 px;
                        // ink fades to zero by 1.8 px.
                        float width = d * scale * CellPx;
                        float ink = 1f - Smooth(0.9f, 1.8f, width);
                        // The halo adds up to 0.28, falling off as a Gaussian of pixel distance,
                        // and power is then capped at 1.
                        float halo = (float)Math.Exp(-(width * width) / 7f) * 0.28f;
                        // Odd glyph indices get the cyan-leaning ink and even ones the
                        // violet-leaning ink.
                        bool goldInk = (glyph & 1) == 1;
                        float power = Math.Min(1f, ink + halo);
                        if (goldInk) {
                            r = r + 0.18f * power;
                            g = g + 0.8f * power;
                            b = b + 0.95f * power;
                        } else {
                            r = r + 0.64f * power;
                            g = g + 0.26f * power;
                            b = b + 0.98f * power;
                        }
                    }
                }
                int k = (y * S + x) * 4;
                px[k] = To8(r);
                px[k + 1] = To8(g);
                px[k + 2] = To8(b);
                px[k + 3] = 255;
            }
        }
        return px;
    }

    // Złote runy na prawie czarnym tle.
    internal static byte[] AtlasGold() {
        return AtlasPainted(true, false);
    }

    internal static byte[] AtlasGoldEmit() {
        return AtlasPainted(true, true);
    }

    /// <summary>
    /// Uses the same cell and stroke math as Atlas, with a wider ink edge (0.8..2 px) and a
    /// broader, stronger halo. With emit false, the background is darker purple-tinted noise and
    /// alpha is 255. With emit true, the background is black with alpha 0, and a rune pixel's alpha
    /// equals its ink power, giving a mask of the glyphs alone.
    /// </summary>
    private static byte[] AtlasPainted(bool gold, bool emit) {
        int S = AtlasSize;
        byte[] px = new byte[S * S * 4];
        int cells = AtlasCells;
        for (int y = 0; y < S; y++) {
            for (int x = 0; x < S; x++) {
                float r = 0f;
                float g = 0f;
                float b = 0f;
                float emA = emit ? 0f : 1f;
                if (!emit) {
                    float u = (x + 0.5f) / S;
                    float v = (y + 0.5f) / S;
                    float n1 = MagiaAltarTexGen.Fbm(u, v, 12, 3, 77);
                    float n2 = MagiaAltarTexGen.VNoise(u, v, 40, 9, 91);
                    float baseA = 0.012f + 0.028f * n1 + 0.01f * (n2 > 0.92f ? 1f : 0f);
                    r = baseA * 0.45f;
                    g = baseA * 0.16f;
                    b = baseA * 0.7f;
                }
                int cx = x / CellPx;
                int cy = y / CellPx;
                if (cx < cells && cy < cells && x < cells * CellPx && y < cells * CellPx) {
                    int glyph = cy * cells + cx;
                    if (glyph < GlyphCount) {
                        float lx = (x - (cx * CellPx + CellPx * 0.5f)) / CellPx;
                        float ly = (y - (cy * CellPx + CellPx * 0.5f)) / CellPx;
                        float scale = 0.4f;
                        float gx = lx / scale;
                        float gy = ly / scale;
                        float d = 9f;
                        float[][] strokes = StrokesOf(glyph);
                        float minX = 9f;
                        float maxX = -9f;
                        foreach (float[] s in strokes) {
                            for (int i = 0; i < s.Length; i += 2) {
                                minX = Math.Min(minX, s[i]);
                                maxX = Math.Max(maxX, s[i]);
                            }
                        }
                        float cxs = (minX + maxX) * 0.5f;
                        foreach (float[] s in strokes) {
                            for (int i = 0; i + 3 < s.Length; i += 2) {
                                d = Math.Min(d, SegD(gx + cxs, gy + 0.5f,
                                    s[i], s[i + 1], s[i + 2], s[i + 3]));
                            }
                        }
                        float width = d * scale * CellPx;
                        float ink = 1f - Smooth(0.8f, 2f, width);
                        float halo = (float)Math.Exp(-(width * width) / 10f) * 0.45f;
                        float power = Math.Min(1f, ink + halo);
                        // gold gives every rune the warm (1, 0.68, 0.12) ink; otherwise the
                        // colours alternate by glyph parity as in Atlas.
                        if (gold) {
                            r = r + 1f * power;
                            g = g + 0.68f * power;
                            b = b + 0.12f * power;
                        } else if ((glyph & 1) == 1) {
                            r = r + 0.18f * power;
                            g = g + 0.8f * power;
                            b = b + 0.95f * power;
                        } else {
                            r = r + 0.64f * power;
                            g = g + 0.26f * power;
                            b = b + 0.98f * power;
                        }
                        if (emit) {
                            emA = power;
                        }
                    }
                }
                int k = (y * S + x) * 4;
                px[k] = To8(r);
                px[k + 1] = To8(g);
                px[k + 2] = To8(b);
                px[k + 3] = To8(emA);
            }
        }
        return px;
    }

    /// <summary>
    /// Smoothstep: 0 at or below lo, 1 at or above hi, cubic in between; for example Smooth(0.9,
    /// 1.8, 1.35) = 0.5. hi must exceed lo.
    /// </summary>
    private static float Smooth(float lo, float hi, float v) {
        float t = Math.Max(0f, Math.Min(1f, (v - lo) / (hi - lo)));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Rounds a 0..1 channel to a byte and clamps values outside it; for example 0.5 → 128, 1.2 →
    /// 255, −0.1 → 0.
    /// </summary>
    private static byte To8(float v) {
        return (byte)Math.Max(0, Math.Min(255, (int)(v * 255f + 0.5f)));
    }

    /// <summary>
    /// expect records each failed check instead of stopping, so on failure detail lists every
    /// failing label, each followed by "; ".
    /// </summary>
    internal static bool SelfTest(out string detail) {
        string d = "";
        bool ok = true;
        Action<bool, string> expect = new Action<bool, string>(delegate(bool b, string s) {
            if (!b) {
                ok = false;
                d += s + "; ";
            }
        });
        int minFaces = 99;
        int maxFaces = 0;
        int maxTris = 0;
        int plains = 0;
        // Seeds 38, 69, … 6207 (k × 31 + 7). Fallbacks are counted and skipped, because the
        // structural rules below apply only to assembled solids.
        for (int k = 1; k <= 200; k++) {
            Cube c = Build(k * 31 + 7);
            if (c.Plain) {
                plains++;
                continue;
            }
            minFaces = Math.Min(minFaces, c.Faces);
            maxFaces = Math.Max(maxFaces, c.Faces);
            maxTris = Math.Max(maxTris, c.Triangles);
            expect(c.Faces >= FacesMin && c.Faces <= FacesMax
                && c.HullVertices == (c.Faces + 4) / 2, "ściany " + k);
            // 140 = 20 faces × 7 triangles, the largest mesh allowed.
            expect(c.Triangles == c.Faces * 7 && !(c.Triangles > 140), "trójkąty " + k);
            // The frame submesh holds 18 indices per face, and the three glyph submeshes together
            // hold 3 per face.
            expect(c.Tris[0].Count == c.Faces * 18
                && c.Tris[1].Count + c.Tris[2].Count + c.Tris[3].Count == c.Faces * 3,
                "podsiatki " + k);
            expect(OutwardAndUv(c), "normalne/UV " + k);
        }
        // At most 4 of the 200 seeds may fall back to the octahedron.
        expect(plains <= 4, "zapas ośmiościanu użyty " + plains + " razy na 200");
        // The same seed must reproduce identical positions bit for bit, while the next seed must
        // differ in length or in at least one coordinate.
        Cube a = Build(1234);
        Cube b = Build(1234);
        Cube other = Build(1235);
        bool same = a.Pos.Length == b.Pos.Length;
        for (int i = 0; same && i < a.Pos.Length; i++) {
            if (a.Pos[i] != b.Pos[i]) {
                same = false;
            }
        }
        bool differs = a.Pos.Length != other.Pos.Length;
        for (int i = 0; !differs && i < a.Pos.Length; i++) {
            if (a.Pos[i] != other.Pos[i]) {
                differs = true;
            }
        }
        expect(same && differs, "ziarno: to samo = ta sama bryła, inne = inna");
        Cube plain = Octahedron();
        expect(plain.Plain && plain.Faces == 8 && plain.Triangles == 8
            && plain.Tris[1].Count == 0 && OutwardAndUv(plain), "ośmiościan zapasowy");
        expect(SeedFrom(5, 7u) == SeedFrom(5, 7u) && SeedFrom(5, 7u) != SeedFrom(5, 8u),
            "ziarno z numeru obiektu");
        // On success detail sums up the face range, the largest triangle count and the fallback
        // count; on failure it holds the collected messages.
        detail = ok
            ? "200 ziaren: ściany " + minFaces + "…" + maxFaces
                + ", najwyżej " + maxTris + " trójkątów, zapas " + plains
            : d;
        return ok;
    }
}
}
