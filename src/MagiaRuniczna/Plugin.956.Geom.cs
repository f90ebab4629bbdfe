/*
 * Builds triangle meshes for six weapon models and three projectile shapes, and checks the results
 * in a self-test. Every shape is appended to a MeshData buffer that holds parallel lists of
 * position, normal, u and v, plus a triangle index list. Two primitives do the real work: Lathe
 * turns a profile around an axis, and Sweep pushes a cross-section along a path. Box, Tube,
 * Sphere, Rivet, Crystal, Arc, Torus and Runes only build profiles or paths for those two, and
 * texture coordinates come from TileRect's inset rectangles in one 512-pixel atlas. A model
 * builder fills WeaponModel.Body and any Part meshes in model coordinates, then FinishHand moves
 * each part mesh so its Pivot sits at the origin; SelfTest rebuilds every model through Build and
 * checks counts, normals, winding, UV range, rune readability and model-specific sizes.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Geometria modeli broni: wszystkie bryły budowane na wspólnej liście wierzchołków
    // Pos/Nor/U/Vv i indeksach Tri, z kaflami jednego atlasu tekstur.
    internal static class MagiaEngineer956Geom
    {
        // === Atlas i stałe ===
        internal const int AtlasSize = 512;
        /// <summary>
        /// Tile indices 0–11 are 128-pixel squares, four per row, below the top 128-pixel band;
        /// 12–15 are full-width 32-pixel strips inside that band (see TileRect). SelfTest checks
        /// that TileNames has one entry per index, comparing only the length.
        /// </summary>
        internal const int TIron = 0;
        internal const int TGraphite = 1;
        internal const int TWoodDark = 2;
        internal const int TWoodPale = 3;
        internal const int TLeather = 4;
        internal const int TLeatherBlue = 5;
        internal const int TBrass = 6;
        internal const int TCopper = 7;
        internal const int TChitin = 8;
        internal const int TBone = 9;
        internal const int TIce = 10;
        internal const int TBlackMetal = 11;
        internal const int SRuneGold = 12;
        internal const int SRuneIce = 13;
        internal const int SRuneEmber = 14;
        internal const int SGlow = 15;
        /// <summary>
        /// TileCount bounds the scan in TileOfUv and the tile loop in SelfTest; it equals the
        /// number of tile constants above.
        /// </summary>
        internal const int TileCount = 16;
        /// <summary>
        /// Values stored in WeaponModel.Space; ShieldSpace tests for SpaceShield, and SelfTest
        /// expects SpaceShield only in its shield branch.
        /// </summary>
        internal const int SpaceHand = 1, SpaceShield = 2;
        /// <summary>
        /// Half-extents of the hand cross-section in Y and Z. SelfTest samples the hand ellipse
        /// with them, ArmHalfY starts from HandHalfY at the wrist, and the Roj ring-clearance check
        /// adds 2 mm to the larger of the two.
        /// </summary>
        internal const float HandHalfY = 0.042f;
        internal const float HandHalfZ = 0.057f;
        /// <summary>
        /// Axial range of the cuff along ArmFrame.A, in metres from the wrist; negative t lies
        /// slightly past the wrist toward the hand. CuffShell spans exactly this range, and the end
        /// bands in Zadlo and Roj start or end on it.
        /// </summary>
        internal const float CuffT0 = -0.015f;
        internal const float CuffT1 = 0.15f;
        /// <summary>
        /// Scale on the cuff's U direction, which makes its section an ellipse narrower in U than
        /// in W. CuffPt, CuffBand, CuffShell and the cuff rune rings all pass this value, so their
        /// surfaces line up.
        /// </summary>
        internal const float CuffSx = 0.84f;
        /// <summary>
        /// Shell thickness that CuffOut adds to CuffIn; elsewhere the same value serves as a plain
        /// small size (ring section, axle and rivet radius on the shield, strap thickness).
        /// </summary>
        internal const float CuffThick = 0.007f;

        /// <summary>Prostokąt UV kafla: 12 kafli 128 px pod pasem runicznym, pasy run po 32 px.</summary>
        internal static void TileRect(int tile, out float u0, out float v0, out float u1, out float v1)
        {
            // Rune-strip tiles (12 and up) are 32-pixel rows in the top 128 pixels and span almost
            // the full width; SGlow (15) is the last of these rows.
            if (tile >= SRuneGold)
            {
                int row = tile - SRuneGold;
                // u is inset by one pixel on each side: 1/512 and 511/512. MirrorUInTiles relies
                // on u0 + u1 being 1 here.
                u0 = 0.001953125f;
                u1 = 0.9980469f;
                // v is inset by two pixels inside the 32-pixel row; for SRuneIce (row 1) this
                // gives v0 = 34/512 ≈ 0.0664 and v1 = 62/512 ≈ 0.1211.
                v0 = (row * 32 + 2f) / 512f;
                v1 = (row * 32 + 32 - 2f) / 512f;
                return;
            }
            // Square tiles sit four to a row, and the rows start below the 128-pixel rune band.
            int col = tile % 4, line = tile / 4;
            u0 = (col * 128 + 3f) / 512f;
            u1 = (col * 128 + 128 - 3f) / 512f;
            v0 = (128 + line * 128 + 3f) / 512f;
            v1 = (128 + line * 128 + 128 - 3f) / 512f;
        }

        /// <summary>Obszar kafla w pikselach atlasu.</summary>
        internal static void TilePixels(int tile, out int x0, out int y0, out int w, out int h)
        {
            // Same layout as TileRect, but in whole pixels and without insets: rune rows are
            // 512×32 and square tiles 128×128.
            if (tile >= SRuneGold)
            {
                x0 = 0;
                y0 = (tile - SRuneGold) * 32;
                w = AtlasSize;
                h = 32;
                return;
            }
            // Example: TIce (10) gives x0 = 2·128 = 256 and y0 = 128 + 2·128 = 384.
            x0 = tile % 4 * 128;
            y0 = 128 + tile / 4 * 128;
            w = 128;
            h = 128;
        }

        /// <summary>
        /// Short constructor that keeps the literal coordinates compact in the shield, the hammer,
        /// the projectiles and SelfTest.
        /// </summary>
        private static V3 P(float x, float y, float z) { return new V3(x, y, z); }

        // === Wektory i siatki (bez Unity.Mathematics — czysty .NET) ===
        internal struct V3
        {
            /// <summary>
            /// Mutable float vector with value semantics; the operators return new values and never
            /// change their operands.
            /// </summary>
            public float X, Y, Z;
            public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
            public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
            public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
            public static V3 operator -(V3 a) { return new V3(-a.X, -a.Y, -a.Z); }
            public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
            public static V3 operator *(float s, V3 a) { return new V3(a.X * s, a.Y * s, a.Z * s); }
            /// <summary>
            /// The length is computed in double and then truncated to float.
            /// </summary>
            public float Len { get { return (float)Math.Sqrt((double)(X * X + Y * Y + Z * Z)); } }
            /// <summary>
            /// Normalisation never returns a zero vector: anything shorter than 1e-9 becomes +Y.
            /// MeshData.Add relies on this, so every stored normal has unit length even when a
            /// caller passes a degenerate one.
            /// </summary>
            public V3 N { get { float l = Len; return l < 1e-9f ? new V3(0f, 1f, 0f) : new V3(X / l, Y / l, Z / l); } }
            public static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
            /// <summary>
            /// Right-handed cross product. Face, Lathe, Sweep and RuneChirality read its sign to
            /// decide which side a triangle faces.
            /// </summary>
            public static V3 Cross(V3 a, V3 b)
            {
                return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            }
        }

        /// <summary>
        /// Mesh buffer made of parallel lists: index i in Pos, Nor, U and Vv describes one vertex,
        /// and Tri holds three vertex indices per triangle. Add and Append are the only members
        /// that grow the vertex lists, and both keep all four lists the same length.
        /// </summary>
        internal sealed class MeshData
        {
            /// <summary>
            /// The initial capacities only reserve space; the lists grow as needed.
            /// </summary>
            public readonly List<V3> Pos = new List<V3>(4096);
            public readonly List<V3> Nor = new List<V3>(4096);
            public readonly List<float> U = new List<float>(4096);
            public readonly List<float> Vv = new List<float>(4096);
            public readonly List<int> Tri = new List<int>(12288);

            public int VertexCount { get { return Pos.Count; } }
            /// <summary>
            /// Integer division by 3, so a partial triple at the end would not be counted.
            /// </summary>
            public int TriCount { get { return Tri.Count / 3; } }

            /// <summary>
            /// Appends one vertex and returns its index. Callers keep these indices to build
            /// triangles with Face.
            /// </summary>
            public int Add(V3 p, V3 n, float u, float v)
            {
                Pos.Add(p);
                // The normal is normalised on entry (see V3.N), so callers can pass unnormalised
                // sums of normals.
                Nor.Add(n.N);
                U.Add(u);
                Vv.Add(v);
                return Pos.Count - 1;
            }

            /// <summary>
            /// Dodaje trójkąt z nawinięciem dobranym tak, by jego normalna wskazywała w stronę outDir;
            /// trójkąty zdegenerowane są pomijane.
            /// </summary>
            public void Face(int a, int b, int c, V3 outDir)
            {
                // Winding is decided from the actual positions, so callers may pass the three
                // indices in any order.
                V3 cr = V3.Cross(Pos[b] - Pos[a], Pos[c] - Pos[a]);
                // The squared length of the cross product (twice the area) is compared with 1e-16,
                // so a triangle on a zero-radius ring or on repeated points adds nothing.
                if (cr.X * cr.X + cr.Y * cr.Y + cr.Z * cr.Z < 1e-16f) return;
                // If the geometric normal points the same way as outDir, the order a, b, c is
                // kept; otherwise b and c are swapped. outDir only has to lie on the correct side,
                // it need not be unit length.
                if (V3.Dot(cr, outDir) >= 0f) { Tri.Add(a); Tri.Add(b); Tri.Add(c); }
                else { Tri.Add(a); Tri.Add(c); Tri.Add(b); }
            }

            /// <summary>Dokleja siatkę z przesunięciem indeksów (części łączone z korpusem).</summary>
            public void Append(MeshData o)
            {
                // Indices from o are shifted by this mesh's vertex count before they are appended;
                // o's lists are only read.
                int baseV = Pos.Count;
                Pos.AddRange(o.Pos);
                Nor.AddRange(o.Nor);
                U.AddRange(o.U);
                Vv.AddRange(o.Vv);
                for (int i = 0; i < o.Tri.Count; i++) Tri.Add(o.Tri[i] + baseV);
            }

            /// <summary>
            /// Odbija współrzędną u w obrębie kafla, do którego należy wierzchołek,
            /// dla wierzchołków od indeksu from (odwraca lustrzane runy).
            /// </summary>
            public void MirrorUInTiles(int from)
            {
                // Starting at from lets a caller flip only the vertices it has just added. A
                // negative from is treated as 0.
                for (int i = Math.Max(0, from); i < Pos.Count; i++)
                {
                    // A vertex in a margin between tiles (TileOfUv returns −1) keeps its u.
                    int tile = TileOfUv(U[i], Vv[i]);
                    if (tile < 0) continue;
                    float u0, v0, u1, v1;
                    TileRect(tile, out u0, out v0, out u1, out v1);
                    // Reflects u about the tile centre. In a rune strip u0 + u1 = 1, so u = 0.25
                    // becomes 0.75.
                    U[i] = u0 + u1 - U[i];
                }
            }

            /// <summary>
            /// Moves positions only; normals and UVs stay unchanged.
            /// </summary>
            public void Translate(V3 d) { for (int i = 0; i < Pos.Count; i++) Pos[i] = Pos[i] + d; }

            /// <summary>
            /// On an empty mesh, min stays at +1e6 and max at −1e6, which is an inverted box;
            /// SelfTest merges these values without checking for that.
            /// </summary>
            public void Bounds(out V3 min, out V3 max)
            {
                min = new V3(1e6f, 1e6f, 1e6f);
                max = new V3(-1e6f, -1e6f, -1e6f);
                for (int i = 0; i < Pos.Count; i++)
                {
                    V3 p = Pos[i];
                    if (p.X < min.X) min.X = p.X; if (p.Y < min.Y) min.Y = p.Y; if (p.Z < min.Z) min.Z = p.Z;
                    if (p.X > max.X) max.X = p.X; if (p.Y > max.Y) max.Y = p.Y; if (p.Z > max.Z) max.Z = p.Z;
                }
            }
        }

        /// <summary>
        /// A separately placed piece of a model. SelfTest looks parts up by Kind: 2 for the
        /// recoiling piece, 1 for spinning pieces and 3 for the cuff.
        /// </summary>
        internal sealed class Part
        {
            /// <summary>
            /// SelfTest compares Name as a string for Zadlo, Roj and Gromnica.
            /// </summary>
            public string Name;
            /// <summary>
            /// Pivot is in model coordinates. FinishHand moves Mesh so that this point becomes the
            /// origin, and SelfTest adds Pivot back when measuring.
            /// </summary>
            public V3 Pivot;
            public int Kind;
            /// <summary>
            /// Recoil distance along Axis; the builders set it only on Kind 2 parts.
            /// </summary>
            public float RecoilDist;
            /// <summary>
            /// Crystal counter that Szronnica increments for each crown crystal; SelfTest adds it
            /// to WeaponModel.Crystals.
            /// </summary>
            public int Crystals;
            /// <summary>
            /// Axis defaults to +Y; each builder sets it to the recoil or spin direction.
            /// </summary>
            public V3 Axis = new V3(0f, 1f, 0f);
            public MeshData Mesh = new MeshData();
        }

        /// <summary>
        /// Result of a builder: the static Body mesh, the movable Parts, the Grip and Muzzle
        /// points, and the icon camera values.
        /// </summary>
        internal sealed class WeaponModel
        {
            public string Prefab;
            /// <summary>
            /// Among the builders here, only Roj sets FollowRoot to true; SelfTest checks the flag
            /// for each model.
            /// </summary>
            public bool FollowRoot;
            public V3 Grip;
            public V3 Muzzle;
            public int Crystals;
            /// <summary>
            /// 1 means SpaceHand and 2 means SpaceShield.
            /// </summary>
            public int Space = 1;
            public MeshData Body = new MeshData();
            public readonly List<Part> Parts = new List<Part>();
            /// <summary>
            /// IconFwd, IconUp and IconAngle are only stored here; each builder except Tarcza sets
            /// its own.
            /// </summary>
            public V3 IconFwd = new V3(1f, 0f, 0f);
            public V3 IconUp = new V3(0f, 1f, 0f);
            public float IconAngle = 35f;

            public bool ShieldSpace { get { return Space == 2; } }

            /// <summary>
            /// Totals over Body and every part; SelfTest requires 1500–30000 triangles and fewer
            /// than 65000 vertices for each model.
            /// </summary>
            public int TotalTris
            {
                get
                {
                    int n = Body.TriCount;
                    foreach (Part part in Parts) n += part.Mesh.TriCount;
                    return n;
                }
            }

            public int TotalVerts
            {
                get
                {
                    int n = Body.VertexCount;
                    foreach (Part part in Parts) n += part.Mesh.VertexCount;
                    return n;
                }
            }
        }

        // === Profil obrotowy ===

        /// <summary>
        /// Bryła obrotowa: profil (położenie wzdłuż osi, promień) obracany wokół osi a,
        /// z eliptycznym przekrojem (sx, sz), kaflem na odcinek i wycinkiem kąta ang0..ang1.
        /// </summary>
        internal static void Lathe(MeshData m, V3 o, V3 a, V3 side, float[] prof, int seg, int tile,
                                   float sx = 1f, float sz = 1f, bool flatAround = false,
                                   bool smoothProfile = false, int[] tiles = null,
                                   float ang0 = 0f, float ang1 = 360f, float uRepeat = 1f, float phase = 0f)
        {
            // Builds an orthonormal frame: a is normalised, side loses its component along a, and
            // b = a × side completes it. Angle 0 lies along side, and sx scales along it.
            a = a.N;
            side = (side - a * V3.Dot(side, a)).N;
            V3 b = V3.Cross(a, side).N;
            // prof is a flat list of (axial position, radius) pairs. rings counts the points, and
            // rings − 1 segments are built; fewer than two points produce nothing.
            int rings = prof.Length / 2;
            if (rings < 2) return;

            // s[k] is the profile's arc length up to point k. v is spread by this distance along
            // the outline, not by the number of points.
            float[] s = new float[rings];
            for (int k = 1; k < rings; k++)
            {
                float dr = prof[2 * k] - prof[2 * k - 2], dz = prof[2 * k + 1] - prof[2 * k - 1];
                s[k] = s[k - 1] + (float)Math.Sqrt(dr * dr + dz * dz);
            }
            // A zero-length profile uses 1 as its total length, so nothing divides by zero.
            float total = s[rings - 1] < 1e-6f ? 1f : s[rings - 1];

            // Normalna odcinka profilu: składowa wzdłuż osi i składowa promieniowa.
            float[] nrm = new float[(rings - 1) * 2];
            // Normal of each segment in the (axis, radial) plane: a segment direction (dAx, dR)
            // turns into (−dR, dAx). A constant-radius segment gives (0, 1), purely radial; a disc
            // rising from radius 0 to r at a fixed axial position gives (−1, 0), facing back along
            // the axis. If a profile is listed from front to back, its normals point inward, and
            // Face winds the triangles to match them.
            for (int j = 0; j < rings - 1; j++)
            {
                float dAx = prof[2 * j + 2] - prof[2 * j], dR = -(prof[2 * j + 3] - prof[2 * j + 1]);
                float len = (float)Math.Sqrt(dR * dR + dAx * dAx);
                // A zero-length segment (repeated point) gets a normal along the axis instead of
                // NaN.
                if (len < 1e-9f) { dR = 0f; dAx = 1f; len = 1f; }
                nrm[2 * j] = dR / len;
                nrm[2 * j + 1] = dAx / len;
            }

            for (int j = 0; j < rings - 1; j++)
            {
                // tiles[j] overrides tile for segment j; if the array is shorter, the remaining
                // segments fall back to tile.
                int tile2 = tiles != null && j < tiles.Length ? tiles[j] : tile;
                // A negative tile skips the segment entirely and leaves a gap.
                if (tile2 < 0) continue;
                float tu0, tv0, tu1, tv1;
                TileRect(tile2, out tu0, out tv0, out tu1, out tv1);
                // r0 and r1 hold the axial positions and z0 and z1 the radii, as pA and pB below
                // show.
                float r0 = prof[2 * j], z0 = prof[2 * j + 1], r1 = prof[2 * j + 2], z1 = prof[2 * j + 3];
                // A segment that lies on the axis at both ends has no area, so it is skipped.
                if (z0 < 1e-5f && z1 < 1e-5f) continue;

                float cs0, sn0, cs1, sn1;
                // With smoothProfile, the normal at each end of a segment is the sum of this
                // segment's normal and its neighbour's, so shading runs on across ring boundaries.
                // At the first and last points the segment's own normal is doubled, which keeps
                // its direction. Without smoothProfile each segment is shaded flat along the
                // profile, giving hard edges between segments.
                if (smoothProfile)
                {
                    float pc = j > 0 ? nrm[2 * j - 2] : nrm[2 * j];
                    float ps = j > 0 ? nrm[2 * j - 1] : nrm[2 * j + 1];
                    float nc = j < rings - 2 ? nrm[2 * j + 2] : nrm[2 * j];
                    float ns = j < rings - 2 ? nrm[2 * j + 3] : nrm[2 * j + 1];
                    cs0 = nrm[2 * j] + pc; sn0 = nrm[2 * j + 1] + ps;
                    cs1 = nrm[2 * j] + nc; sn1 = nrm[2 * j + 1] + ns;
                }
                else { cs0 = cs1 = nrm[2 * j]; sn0 = sn1 = nrm[2 * j + 1]; }

                // Kafel rozciąga się na wszystkie sąsiednie odcinki z tym samym kaflem.
                int f = j, l = j + 1;
                while (f > 0 && TileAt(tiles, f - 1, tile) == tile2) f--;
                while (l < rings - 1 && TileAt(tiles, l, tile) == tile2) l++;
                // Segments f..l−1 all use the same tile, and v runs from tv0 to tv1 over their
                // combined arc length. Example: with tiles {TIron, TIron, TGraphite}, segments 0
                // and 1 share one iron tile in proportion to their lengths, and segment 2 gets the
                // whole graphite tile. A zero-length run falls back to the full profile length.
                float ringSpan = s[l] - s[f]; if (ringSpan < 1e-6f) ringSpan = total;
                // vA and vB are this segment's slice of the run.
                float vA = tv0 + (tv1 - tv0) * ((s[j] - s[f]) / ringSpan);
                float vB = tv0 + (tv1 - tv0) * ((s[j + 1] - s[f]) / ringSpan);

                // Each segment appends its own two rings of seg + 1 vertices, and rings are never
                // shared between segments. This is what allows hard edges and a different tile on
                // each segment.
                int baseV = m.VertexCount;
                // There are seg + 1 columns: on a full turn the last one repeats the first angle
                // but carries u at the tile's right edge, which forms a UV seam instead of
                // wrapping back to the left edge.
                for (int i = 0; i <= seg; i++)
                {
                    float tt = (float)i / seg;
                    // Angles are in degrees. phase rotates every column; Crystal, the spikes and
                    // the hex collars use it to turn their flat faces.
                    double ga = (ang0 + (ang1 - ang0) * tt + phase) * Math.PI / 180.0;
                    float ca = (float)Math.Cos(ga), sa = (float)Math.Sin(ga);
                    // Points lie on an ellipse with semi-axes sx and sz (times the radius) along
                    // side and b.
                    V3 dir = side * (ca * sx) + b * (sa * sz);
                    // The section normal divides by sx and sz instead of multiplying, which gives
                    // the gradient direction of that ellipse; for sx = sz = 1 it equals dir.
                    V3 dirN = (side * (ca / Math.Max(sx, 1e-4f)) + b * (sa / Math.Max(sz, 1e-4f))).N;
                    // u advances uRepeat times around the ring and wraps inside the tile. The last
                    // column uses Frac's end rule, so it lands on tu1 and not on tu0.
                    float ttu = tu0 + (tu1 - tu0) * Frac(tt * uRepeat, i == seg);
                    V3 pA = o + a * r0 + dir * z0, pB = o + a * r1 + dir * z1;
                    // Vertex normal = axis times cs plus radial direction times sn; Add then
                    // normalises it.
                    m.Add(pA, (a * cs0 + dirN * sn0).N, ttu, vA);
                    m.Add(pB, (a * cs1 + dirN * sn1).N, ttu, vB);
                }
                for (int i = 0; i < seg; i++)
                {
                    // v0 and v1 are column i on the segment's start and end ring; v2 and v3 are
                    // column i + 1.
                    int v0 = baseV + i * 2, v1 = v0 + 1, v2 = baseV + (i + 1) * 2, v3 = v2 + 1;
                    // The summed vertex normals tell Face which side of the quad is outside.
                    V3 outDir = m.Nor[v0] + m.Nor[v1] + m.Nor[v2] + m.Nor[v3];
                    // flatAround gives each quad four vertices of its own that share one normal,
                    // taken from the cross product of the quad's diagonals. Each side of a
                    // crystal, spike or collar is then shaded flat.
                    if (flatAround)
                    {
                        V3 fn = V3.Cross(m.Pos[v3] - m.Pos[v0], m.Pos[v2] - m.Pos[v1]);
                        // A quad collapsed to a line falls back to the summed vertex normal.
                        if (fn.Len < 1e-10f) fn = outDir;
                        // The diagonals' cross product has an arbitrary sign, so it is flipped
                        // toward outDir.
                        if (V3.Dot(fn, outDir) < 0f) fn = -fn;
                        fn = fn.N;
                        int c0 = m.Add(m.Pos[v0], fn, m.U[v0], m.Vv[v0]), c1 = m.Add(m.Pos[v1], fn, m.U[v1], m.Vv[v1]);
                        int c2 = m.Add(m.Pos[v2], fn, m.U[v2], m.Vv[v2]), c3 = m.Add(m.Pos[v3], fn, m.U[v3], m.Vv[v3]);
                        m.Face(c0, c2, c3, fn);
                        m.Face(c0, c3, c1, fn);
                    }
                    else { m.Face(v0, v2, v3, outDir); m.Face(v0, v3, v1, outDir); }
                }
            }
        }

        /// <summary>
        /// Tile for segment k, with the same fallback as in Lathe; it is used to find runs of equal
        /// tiles.
        /// </summary>
        private static int TileAt(int[] tiles, int k, int tile)
        {
            return tiles != null && k < tiles.Length ? tiles[k] : tile;
        }

        /// <summary>Do którego kafla atlasu należy teksel; -1 gdy poza kaflami.</summary>
        internal static int TileOfUv(float u, float v)
        {
            // Scans the tiles in order with a tolerance of 1e-5, and the first rectangle that
            // contains (u, v) wins. Example: (0.5, 0.1) misses tiles 0–12 and falls in SRuneIce
            // (13, v 0.0664..0.1211). Points in the inset margins return −1.
            for (int t = 0; t < TileCount; t++)
            {
                float u0, v0, u1, v1;
                TileRect(t, out u0, out v0, out u1, out v1);
                if (u >= u0 - 1e-5f && u <= u1 + 1e-5f && v >= v0 - 1e-5f && v <= v1 + 1e-5f) return t;
            }
            return -1;
        }

        /// <summary>
        /// Fractional part of x. For the last column, x is floored after subtracting 1e-5, so an
        /// exact integer such as 1 or 2 returns 1 (the tile's far edge) instead of 0.
        /// </summary>
        private static float Frac(float x, bool last)
        {
            return last ? x - (float)Math.Floor(x - 1e-5f) : x - (float)Math.Floor(x);
        }

        /// <summary>
        /// Profile of a closed cylinder from axial a0 to a1 with radius r. It starts and ends on
        /// the axis, so both ends are capped. A positive bevel cuts the two rim corners: Can(0.018,
        /// 0.04, 0.0245, 0.004) gives (0.018,0) (0.018,0.0205) (0.022,0.0245) (0.036,0.0245)
        /// (0.04,0.0205) (0.04,0).
        /// </summary>
        internal static float[] Can(float a0, float a1, float r, float bevel = 0f)
        {
            if (bevel <= 0f) return new[] { a0, 0f, a0, r, a1, r, a1, 0f };
            return new[] { a0, 0f, a0, r - bevel, a0 + bevel, r, a1 - bevel, r, a1, r - bevel, a1, 0f };
        }

        // === Zamiatanie profilem po ścieżce ===

        /// <summary>
        /// Przekrój 2D (poly) skalowany przez rx/rz i prowadzony wzdłuż ścieżki z ramką
        /// przenoszoną równolegle; opcjonalnie zamknięta ścieżka i czapki na końcach.
        /// </summary>
        internal static void Sweep(MeshData m, IList<V3> path, IList<float> rx, IList<float> rz,
                                   float[] poly, int tile, bool smooth, bool capStart, bool capEnd,
                                   bool closedPath = false, V3? refSide = null, float uRepeat = 1f)
        {
            // Fewer than two path points produce nothing.
            int n = path.Count;
            if (n < 2) return;
            // poly holds (x, y) pairs of a unit cross-section; x is scaled by rx along the side
            // vector S, and y by rz along B.
            int verts = poly.Length / 2;
            float u0, v0, u1, v1;
            TileRect(tile, out u0, out v0, out u1, out v1);

            // T, S and B are the tangent, side and binormal at each point. Tangents use central
            // differences: one-sided at the ends of an open path, wrapping around on a closed one.
            V3[] T = new V3[n], S = new V3[n], B = new V3[n];
            for (int j = 0; j < n; j++)
            {
                V3 tan = closedPath ? path[(j + 1) % n] - path[(j - 1 + n) % n]
                       : j == 0 ? path[1] - path[0] : j == n - 1 ? path[n - 1] - path[n - 2]
                       : path[j + 1] - path[j - 1];
                T[j] = tan.N;
            }
            // The first side vector is refSide (default +X) minus its component along the first
            // tangent. If almost nothing is left, +Z and then +Y are tried. refSide therefore
            // fixes how the section is rolled; Box passes its side, so hx lies along it.
            V3 start = refSide ?? new V3(1f, 0f, 0f);
            start = start - T[0] * V3.Dot(start, T[0]);
            if (start.Len < 1e-4f)
            {
                start = new V3(0f, 0f, 1f) - T[0] * T[0].Z;
                if (start.Len < 1e-4f) start = new V3(0f, 1f, 0f) - T[0] * T[0].Y;
            }
            S[0] = start.N;
            B[0] = V3.Cross(S[0], T[0]).N;
            // Parallel transport: each S is the previous S projected onto the plane normal to the
            // new tangent, so the section does not twist around bends. If the projection vanishes,
            // the previous S is reused.
            for (int j = 1; j < n; j++)
            {
                V3 pn = S[j - 1] - T[j] * V3.Dot(S[j - 1], T[j]);
                S[j] = pn.Len < 1e-6f ? S[j - 1] : pn.N;
                B[j] = V3.Cross(S[j], T[j]).N;
            }

            // Cumulative path length. v runs from v0 at the first point to v1 at the last, spread
            // by distance.
            float[] dist = new float[n];
            for (int j = 1; j < n; j++) dist[j] = dist[j - 1] + (path[j] - path[j - 1]).Len;
            float total = dist[n - 1] < 1e-6f ? 1f : dist[n - 1];

            // Each ring has one extra vertex that repeats the first polygon point with u at the
            // tile's far edge; this forms the UV seam.
            int ringCount = verts + 1;
            int[,] vi = new int[n, ringCount];
            for (int j = 0; j < n; j++)
            {
                // rx and rz are indexed per path point and clamped to their last entry. A
                // one-element array gives a constant size, and a two-element array on a two-point
                // path tapers it.
                float sx = rx[Math.Min(j, rx.Count - 1)], sz = rz[Math.Min(j, rz.Count - 1)];
                float vTex = v0 + (v1 - v0) * (dist[j] / total);
                for (int i = 0; i <= verts; i++)
                {
                    int k = i % verts;
                    float px = poly[2 * k], py = poly[2 * k + 1];
                    V3 p = path[j] + S[j] * (px * sx) + B[j] * (py * sz);
                    // Ellipse-gradient normal, as in Lathe. The smooth branch uses it directly for
                    // shading.
                    V3 nrm = (S[j] * (px / Math.Max(sx, 1e-5f)) + B[j] * (py / Math.Max(sz, 1e-5f))).N;
                    float u = u0 + (u1 - u0) * Frac(i / (float)verts * uRepeat, i == verts);
                    vi[j, i] = m.Add(p, nrm, u, vTex);
                }
            }

            // Each pair of consecutive rings forms verts quads with corners a, b, c, d.
            for (int j = 0; j < n - 1; j++)
            {
                V3 pA = path[j], pB = path[j + 1];
                for (int i = 0; i < verts; i++)
                {
                    int a = vi[j, i], b = vi[j, i + 1], c = vi[j + 1, i + 1], d = vi[j + 1, i];
                    // Outward reference: the quad centre minus the midpoint of the path segment.
                    // This gives the outside as long as the section surrounds the path.
                    V3 outDir = (m.Pos[a] + m.Pos[b] + m.Pos[c] + m.Pos[d]) * 0.25f - (pA + pB) * 0.5f;
                    // With smooth, neighbouring quads share ring vertices. Otherwise each quad
                    // gets four new vertices with one flat normal from the diagonals' cross
                    // product.
                    if (smooth) { m.Face(a, b, c, outDir); m.Face(a, c, d, outDir); }
                    else
                    {
                        V3 fn = V3.Cross(m.Pos[c] - m.Pos[a], m.Pos[d] - m.Pos[b]);
                        if (V3.Dot(fn, outDir) < 0f) fn = -fn;
                        fn = fn.N;
                        int c0 = m.Add(m.Pos[a], fn, m.U[a], m.Vv[a]), c1 = m.Add(m.Pos[b], fn, m.U[b], m.Vv[b]);
                        int c2 = m.Add(m.Pos[c], fn, m.U[c], m.Vv[c]), c3 = m.Add(m.Pos[d], fn, m.U[d], m.Vv[d]);
                        m.Face(c0, c1, c2, fn);
                        m.Face(c0, c2, c3, fn);
                    }
                }
            }

            // A closed path joins the last ring to the first through shared vertices, whatever
            // smooth is set to, and gets no caps.
            if (closedPath)
            {
                V3 pA = path[n - 1], pB = path[0];
                for (int i = 0; i < verts; i++)
                {
                    int a = vi[n - 1, i], b = vi[n - 1, i + 1], c = vi[0, i + 1], d = vi[0, i];
                    V3 outDir = (m.Pos[a] + m.Pos[b] + m.Pos[c] + m.Pos[d]) * 0.25f - (pA + pB) * 0.5f;
                    m.Face(a, b, c, outDir);
                    m.Face(a, c, d, outDir);
                }
            }
            else
            {
                // The start cap faces −T[0] and the end cap +T[n−1]; each uses the sizes of the
                // nearest path point.
                if (capStart) Cap(m, path[0], -T[0], S[0], B[0], rx[0], rz[0], poly, u0, v0, u1, v1);
                if (capEnd) Cap(m, path[n - 1], T[n - 1], S[n - 1], B[n - 1],
                                rx[Math.Min(n - 1, rx.Count - 1)], rz[Math.Min(n - 1, rz.Count - 1)], poly, u0, v0, u1, v1);
            }
        }

        /// <summary>
        /// Triangle fan from a centre vertex to the section outline. It covers the section for
        /// outlines that are star-shaped around the origin, as Rect, Chamfer and Ngon are.
        /// </summary>
        private static void Cap(MeshData m, V3 c, V3 n, V3 s, V3 u, float rx, float rz, float[] poly,
                                float u0, float v0, float u1, float v1)
        {
            int verts = poly.Length / 2;
            // The cap maps the section into the same tile: the centre goes to the tile's middle
            // and outline points to 90 % of its half-size. Rect corner (1, 1) lands at cu +
            // 0.9·ur, cv + 0.9·vr.
            float cu = (u0 + u1) * 0.5f, cv = (v0 + v1) * 0.5f, ur = (u1 - u0) * 0.5f, vr = (v1 - v0) * 0.5f;
            // All cap vertices share normal n, so the cap is flat-shaded and shares no vertices
            // with the side rings.
            int cen = m.Add(c, n, cu, cv);
            int[] idx = new int[verts];
            for (int i = 0; i < verts; i++)
            {
                float px = poly[2 * i], py = poly[2 * i + 1];
                idx[i] = m.Add(c + s * (px * rx) + u * (py * rz), n, cu + ur * px * 0.9f, cv + vr * py * 0.9f);
            }
            // Face turns each fan triangle toward n, so the direction in which the outline runs
            // does not matter.
            for (int i = 0; i < verts; i++) m.Face(cen, idx[i], idx[(i + 1) % verts], n);
        }

        /// <summary>
        /// Unit polygon with n corners, starting at phaseDeg and running counter-clockwise; Ngon(4)
        /// gives (1,0), (0,1), (−1,0), (0,−1) up to rounding.
        /// </summary>
        internal static float[] Ngon(int n, float phaseDeg = 0f)
        {
            float[] p = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                double a = (phaseDeg + 360.0 * i / n) * Math.PI / 180.0;
                p[2 * i] = (float)Math.Cos(a);
                p[2 * i + 1] = (float)Math.Sin(a);
            }
            return p;
        }

        /// <summary>
        /// Octagon inside the unit square with each corner cut back by b, listed counter-clockwise
        /// from (1, 1−b). Chamfer(0.35) starts (1, 0.65), (0.65, 1), (−0.65, 1).
        /// </summary>
        internal static float[] Chamfer(float b)
        {
            return new[] { 1f, 1f - b, 1f - b, 1f, -(1f - b), 1f, -1f, 1f - b,
                           -1f, -(1f - b), -(1f - b), -1f, 1f - b, -1f, 1f, -(1f - b) };
        }

        /// <summary>Prostopadłościan (opcjonalnie ze ściętymi krawędziami) jako zamiatanie dwóch pierścieni z czapkami.</summary>
        internal static void Box(MeshData m, V3 c, V3 axis, float halfLen, float hx, float hz,
                                 int tile, float chamfer = 0f, V3? side = null)
        {
            // Two-point sweep from c − a·halfLen to c + a·halfLen, with flat faces and both caps.
            // hx is the half-size along side, or along Sweep's fallback when side is null, and hz
            // is the half-size along the binormal.
            V3 a = axis.N;
            V3[] path = { c - a * halfLen, c + a * halfLen };
            Sweep(m, path, new[] { hx }, new[] { hz }, chamfer > 0f ? Chamfer(chamfer) : Rect,
                  tile, false, true, true, false, side);
        }

        internal static void Tube(MeshData m, IList<V3> path, float r, int seg, int tile, bool caps = true,
                                  bool closed = false, float rEnd = -1f)
        {
            float[] rs = new float[path.Count];
            // With rEnd ≥ 0, the radius is interpolated linearly by point index, not by distance:
            // on a 13-point path from 0.028 to 0.022, point 6 has radius 0.025. The default −1
            // keeps r constant.
            for (int j = 0; j < path.Count; j++) rs[j] = rEnd < 0f ? r : r + (rEnd - r) * j / Math.Max(1, path.Count - 1);
            // Equal radii in both directions on a regular polygon, with smooth shading and
            // optional caps at both ends.
            Sweep(m, path, rs, rs, Ngon(seg, 0f), tile, true, caps, caps, closed);
        }

        /// <summary>Kula jako bryła obrotowa profilu półkolistego.</summary>
        internal static void Sphere(MeshData m, V3 c, float r, int seg, int rings, int tile, float sy = 1f)
        {
            // rings + 1 profile points on a half circle from the −Y pole to the +Y pole; sy
            // stretches the sphere along the axis only.
            float[] prof = new float[(rings + 1) * 2];
            for (int i = 0; i <= rings; i++)
            {
                double a = Math.PI * i / rings;
                prof[2 * i] = (float)-Math.Cos(a) * r * sy;
                // The radius is clamped at 0, so rounding at the poles cannot make it negative.
                // The pole segments are kept because only one of their ends lies on the axis.
                prof[2 * i + 1] = Math.Max(0f, (float)Math.Sin(a) * r);
            }
            // The axis is always +Y with +X as side, so u starts along +X.
            Lathe(m, c, new V3(0f, 1f, 0f), new V3(1f, 0f, 0f), prof, seg, tile, smoothProfile: true);
        }

        internal static void Rivet(MeshData m, V3 at, V3 normal, float r, int tile)
        {
            V3 n = normal.N;
            // The side vector is chosen away from the normal so Lathe can build its frame.
            V3 side = Math.Abs(n.X) < 0.9f ? new V3(1f, 0f, 0f) : new V3(0f, 1f, 0f);
            // Dome profile along the normal: a short collar starting 0.2·r below the point at
            // radius r, then a curve to a tip 0.7·r above it.
            float[] prof = { -r * 0.2f, 0f, -r * 0.2f, r, r * 0.25f, r * 0.92f, r * 0.55f, r * 0.62f, r * 0.7f, 0f };
            Lathe(m, at, n, side, prof, 8, tile, smoothProfile: true);
        }

        /// <summary>Kryształ: sześciokątny graniastosłup zakończony ostrosłupem, z płaskim cieniowaniem.</summary>
        internal static void Crystal(MeshData m, V3 baseC, V3 dir, float len, float r, int tile, float twistDeg = 0f)
        {
            V3 a = dir.N;
            // Any reference that is not parallel to the direction will do; it only fixes where the
            // first corner of the hexagon lies.
            V3 ortho = Math.Abs(a.X) < 0.9f ? new V3(1f, 0f, 0f) : new V3(0f, 0f, 1f);
            // The base radius is 0.8·r, widening to r at 12 % of the length and narrowing to
            // 0.92·r at 70 %, then closing to a point at len.
            float[] prof = { 0f, 0f, 0f, r * 0.8f, len * 0.12f, r, len * 0.7f, r * 0.92f, len, 0f };
            // Six flat-shaded sides; twistDeg rotates the hexagon about its own axis.
            Lathe(m, baseC, a, ortho, prof, 6, tile, flatAround: true, phase: twistDeg);
        }

        // === Pasy run ===

        /// <summary>
        /// Pierścień z pasem run; gdy większość trójkątów pasa wyszłaby lustrzanie,
        /// u jest odbijane w kaflach, aby runy dało się przeczytać.
        /// </summary>
        private static void Runes(MeshData m, V3 o, V3 axis, V3 side, float a0, float a1, float r, int strip,
                                  int seg = 28, float sx = 1f)
        {
            // The ring is built in a separate mesh, so the readability count covers only this
            // ring.
            MeshData tmp = new MeshData();
            // Profile: a step up from 0.88·r to r at a0, a band at radius r to a1, then a step
            // down. The tiles {TGraphite, strip, TGraphite} put the rune strip on the band only,
            // and sx makes the ring elliptical to match a cuff.
            Lathe(tmp, o, axis, side, new[] { a0, r * 0.88f, a0, r, a1, r, a1, r * 0.88f },
                  seg, strip, sx, 1f, false, false, new int[] { 1, strip, 1 });
            int ok, mirrored;
            // Whether runes read correctly depends on the directions of axis and side. If more
            // triangles come out mirrored than readable, u is reflected within its tile for every
            // vertex of the ring, including the graphite steps.
            RuneChirality(tmp, out ok, out mirrored);
            if (mirrored > ok) tmp.MirrorUInTiles(0);
            // Append shifts the ring's indices past the vertices already in m.
            m.Append(tmp);
        }

        // === Krzywe (ścieżki zamiatania) ===

        /// <summary>Łuk okręgu lub elipsy zamiatany ściętym prostokątem; pełny kąt daje zamknięty pierścień.</summary>
        private static void Arc(MeshData m, V3 c, V3 axis, V3 side, float ry, float rz, float a0, float a1, int seg,
                                float halfW, float halfT, int tile, float chamfer = 0.35f)
        {
            V3 a = axis.N;
            // b is side made perpendicular to the axis, and cr = axis × b. The path lies in the
            // plane of b and cr, with ry along b and rz along cr; angle 0 points along b.
            V3 b = (side - a * V3.Dot(side, a)).N;
            V3 cr = V3.Cross(a, b).N;
            // A span of 359.9° or more counts as a full ring: it has seg points without a
            // duplicate end point and is swept as a closed path without caps.
            bool closed = Math.Abs(a1 - a0) >= 359.9f;
            int nPts = closed ? seg : seg + 1;
            List<V3> path = new List<V3>(nPts);
            for (int i = 0; i < nPts; i++)
            {
                double ang = (a0 + (a1 - a0) * i / seg) * Math.PI / 180.0;
                // Example: a0 = −82, a1 = 82 and seg = 18 give 19 points about 9.11° apart.
                path.Add(c + b * ((float)Math.Cos(ang) * ry) + cr * ((float)Math.Sin(ang) * rz));
            }
            // refSide = axis makes the section's x lie along the axis, so halfW is the width
            // across the ring plane and halfT the radial thickness.
            Sweep(m, path, new[] { halfW }, new[] { halfT }, Chamfer(chamfer), tile, false, !closed, !closed,
                  closed, a);
        }

        /// <summary>
        /// Cubic Bézier sampled at n + 1 evenly spaced t values, endpoints included; at t = 0.5 the
        /// weights are 1/8, 3/8, 3/8, 1/8.
        /// </summary>
        private static List<V3> Bezier(V3 a, V3 b, V3 c, V3 d, int n)
        {
            List<V3> pts = new List<V3>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n, u = 1f - t;
                pts.Add(a * (u * u * u) + b * (3f * u * u * t) + c * (3f * u * t * t) + d * (t * t * t));
            }
            return pts;
        }

        // === Ręka i przedramię ===

        internal static readonly V3 Wrist = new V3(-0.105f, 0.030f, 0f);
        /// <summary>
        /// Wrist and Elbow define the forearm axis used by Arm; HandC gives the Y and Z centre of
        /// the hand section.
        /// </summary>
        internal static readonly V3 Elbow = new V3(-0.376f, 0.065f, -0.006f);
        internal static readonly V3 HandC = new V3(0f, 0.032f, -0.005f);
        /// <summary>
        /// Unit-square section that Box uses when no chamfer is given; the shield handle also
        /// sweeps it directly.
        /// </summary>
        private static readonly float[] Rect = new[] { 1f, 1f, -1f, 1f, -1f, -1f, 1f, -1f };
        /// <summary>
        /// Axis shorthands used by the builders.
        /// </summary>
        private static readonly V3 Y = new V3(0f, 1f, 0f), X = new V3(1f, 0f, 0f), Z = new V3(0f, 0f, 1f);

        /// <summary>Półszerokość przedramienia w osi U w odległości t od nadgarstka.</summary>
        internal static float ArmHalfY(float t)
        {
            // Piecewise linear half-width of the forearm along U. It starts at HandHalfY at the
            // wrist and meets the second line at t = 0.075 (0.042 + 0.0933·0.075 ≈ 0.049).
            // Negative t is clamped to the wrist value.
            return t <= 0.075f ? HandHalfY + 0.0933f * Math.Max(0f, t)
                               : 0.049f + 0.24f * (t - 0.075f);
        }

        /// <summary>
        /// Half-width along W with the same breakpoint; both pieces give 0.062 at t = 0.075.
        /// </summary>
        internal static float ArmHalfZ(float t)
        {
            return t <= 0.075f ? 0.053f + 0.12f * Math.Max(0f, t) : 0.062f + 0.128f * (t - 0.075f);
        }

        /// <summary>
        /// Forearm frame: origin O at the wrist, A toward the elbow, U roughly up, and W = U × A.
        /// </summary>
        internal struct ArmFrame
        {
            public V3 O, A, U, W;
            /// <summary>
            /// Point at distance t along the arm and at offsets u and w across it.
            /// </summary>
            public V3 At(float t, float u, float w) { return O + A * t + U * u + W * w; }
        }

        internal static ArmFrame Arm()
        {
            // Elbow − Wrist = (−0.271, 0.035, −0.006), so A ≈ (−0.9915, 0.128, −0.022). Positive t
            // goes back toward the elbow, and negative t forward toward the hand.
            V3 A = (Elbow - Wrist).N;
            // U is world +Y with its A component removed; W completes the right-handed frame.
            V3 u = (new V3(0f, 1f, 0f) - A * V3.Dot(new V3(0f, 1f, 0f), A)).N, w = V3.Cross(u, A).N;
            return new ArmFrame { O = Wrist, A = A, U = u, W = w };
        }

        // === Karwasz ===

        internal static float CuffIn(float t) { return t <= 0.080f ? 0.068f + 0.05f * Math.Max(t, 0f) : 0.072f + 0.20f * (t - 0.08f); }

        /// <summary>Promień zewnętrznej powierzchni karwasza (wewnętrzny plus grubość powłoki).</summary>
        private static float CuffOut(float t) { return CuffIn(t) + CuffThick; }

        /// <summary>
        /// Point on the cuff's outer surface at arm distance t and angle deg (0° along U, 90° along
        /// W), raised by lift. It also returns the surface normal there.
        /// </summary>
        private static V3 CuffPt(ArmFrame f, float t, float deg, float lift, out V3 nrm)
        {
            double a = deg * Math.PI / 180.0;
            float c = (float)Math.Cos(a), s = (float)Math.Sin(a), r = CuffOut(t) + lift;
            // The normal divides the U part by CuffSx, which matches the ellipse whose U axis is
            // multiplied by CuffSx.
            nrm = (f.U * (c / CuffSx) + f.W * s).N;
            // The same radius is applied in both directions, with U shrunk by CuffSx, exactly as
            // Lathe does with sx = CuffSx.
            return f.O + f.A * t + f.U * (c * CuffSx * r) + f.W * (s * r);
        }

        /// <summary>
        /// Raised band from t0 to t1. It starts 2 mm below the outer cuff surface, so its edges sit
        /// inside the shell, and stands lift above the surface.
        /// </summary>
        private static void CuffBand(MeshData m, ArmFrame f, float t0, float t1, float lift, int tile, int seg = 40)
        {
            Lathe(m, f.O, f.A, f.U, new[] { t0, CuffOut(t0) - 0.0020f, t0, CuffOut(t0) + lift, t1, CuffOut(t1) + lift, t1, CuffOut(t1) - 0.0020f }, seg, tile, sx: CuffSx);
        }

        /// <summary>
        /// Closed shell profile: a lip at CuffT0, the outer surface through CuffIn's breakpoint at
        /// t = 0.080 to CuffT1, a lip back in, then the inner surface back to the start.
        /// </summary>
        private static void CuffShell(MeshData m, ArmFrame f, int shell, int rim)
        {
            float wai = CuffIn(0.080f);
            // The six segments get the tiles rim, shell, shell, rim, TLeather, TLeather: the lips
            // use the rim tile, the outer surface the shell tile, and the inner surface leather.
            // The two outer segments share one tile, so v runs straight across the bend at 0.080.
            float[] p = { CuffT0, CuffIn(CuffT0), CuffT0, CuffOut(CuffT0), 0.080f, wai + CuffThick,
                          CuffT1, CuffOut(CuffT1), CuffT1, CuffIn(CuffT1), 0.080f, wai, CuffT0, CuffIn(CuffT0) };
            // Zamknięty profil: zewnętrzna i wewnętrzna powierzchnia powłoki mają osobne wierzchołki.
            Lathe(m, f.O, f.A, f.U, p, 40, shell, CuffSx,
                  tiles: new[] { rim, shell, shell, rim, TLeather, TLeather });
        }

        // === Modele broni ===

        internal static WeaponModel Zadlo()
        {
            // Space 1 with FollowRoot left false. The arm frame c is built once and reused later
            // for the cuff part.
            WeaponModel w = new WeaponModel { Prefab = "MR_Zadlo", Space = 1, IconFwd = X, IconUp = Y, IconAngle = 28f };
            MeshData m = w.Body;

            // Obejmy dłoni z nitami.
            ArmFrame c = Arm();
            // Three bands around the hand. Each is an elliptical arc about X (ry in Y, rz in Z)
            // that leaves the −Y side open: two wide graphite plates and a thin iron edge at x =
            // −0.104.
            Arc(m, new V3(-0.080f, HandC.Y, HandC.Z), X, Y, 0.0495f, 0.066f, -82f, 82f, 18, 0.026f, 0.0032f, TGraphite);
            Arc(m, new V3(-0.036f, HandC.Y + 0.002f, HandC.Z), X, Y, 0.0520f, 0.0680f, -78f, 78f, 18, 0.024f, 0.0032f, TGraphite);
            Arc(m, new V3(-0.104f, HandC.Y, HandC.Z), X, Y, 0.0505f, 0.0695f, -84f, 84f, 18, 0.0040f, 0.0035f, TIron);
            // Five rivets at k·0.55 rad (at most about ±63°) on the first band. They sit just
            // outside it (0.0527 > 0.0495 + 0.0032), and nn is the gradient of the band's ellipse,
            // so each rivet stands normal to the surface.
            for (int k = -2; k <= 2; k++)
            {
                double a = k * 0.55;
                V3 nn = new V3(0f, (float)Math.Cos(a) / 0.0495f, (float)Math.Sin(a) / 0.066f);
                Rivet(m, new V3(-0.080f, HandC.Y + (float)Math.Cos(a) * 0.0527f,
                                HandC.Z + (float)Math.Sin(a) * 0.0692f), nn, 0.0042f, TIron);
            }

            // Płyty palców wachlarzem wokół pięści; na drugiej płycie kolce.
            V3 fc = new V3(0.012f, 0.012f, -0.003f);
            // Angles of six finger plates in the XY plane around fc, from above the fist (106°) to
            // slightly below horizontal (−30°).
            float[] deg = { 106f, 80f, 53f, 26f, -2f, -30f };
            for (int i = 0; i < deg.Length; i++)
            {
                double a = deg[i] * Math.PI / 180.0;
                V3 rad = new V3((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                V3 tan = new V3(-(float)Math.Sin(a), (float)Math.Cos(a), 0f);
                // Radius 0.060 from fc; the first plate is pushed out a further 4 mm.
                float r = 0.060f + (i == 0 ? 0.004f : 0f);
                // Each plate runs along Z and gets 1.5 mm shorter with each step; its width lies
                // along the tangent, and the tiles alternate graphite and iron.
                Box(m, fc + rad * r, Z, HandHalfZ - i * 0.0015f, 0.0165f, 0.0042f, i % 2 == 0 ? TGraphite : TIron,
                    chamfer: 0.35f, side: tan);
                // Only the second plate gets spikes: four hexagonal cones at Z −0.040, −0.0135,
                // 0.013 and 0.0395, pointing out along rad.
                if (i == 1)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        V3 rv = fc + rad * (r + 0.004f) + new V3(0f, 0f, -0.040f + k * 0.0265f);
                        Lathe(m, rv, rad, Z, new[] { -0.002f, 0f, -0.002f, 0.0075f, 0.004f, 0.0068f, 0.014f, 0f }, 6, TIron, flatAround: true, phase: 30f);
                    }
                }
            }

            // Drążek w pięści z kulkami na końcach i klamrami.
            Lathe(m, new V3(0f, 0f, 0f), Z, X, new[] { -0.072f, 0f, -0.072f, 0.0125f, 0.066f, 0.0125f, 0.066f, 0f }, 12, TLeather);
            // The leather rod around the origin spans Z −0.072..0.066 at radius 0.0125; SelfTest's
            // fist check measures from the origin to it. At each end there is an iron ball and a
            // strap curving back over the hand toward the wrist.
            foreach (float cz in new[] { -0.080f, 0.074f })
            {
                Sphere(m, new V3(0f, 0f, cz), 0.012f, 10, 6, TIron);
                V3[] gul = { new V3(0.004f, 0f, cz), new V3(-0.030f, 0.020f, cz * 1.02f), new V3(-0.068f, 0.034f, cz * 1.04f), new V3(-0.104f, 0.038f, cz * 1.02f) };
                Sweep(m, gul, new[] { 0.0075f }, new[] { 0.0035f }, Chamfer(0.4f), TIron, false, true, true, refSide: Y);
                // Math.Sign(cz) is −1 or +1 here, which puts the brass rivet on the outer face of
                // the strap's third point.
                Rivet(m, new V3(gul[2].X, gul[2].Y, gul[2].Z + Math.Sign(cz) * 0.0036f), Z * Math.Sign(cz), 0.0045f, TBrass);
            }

            // Osłona boczna dłoni.
            Sweep(m, new[] { new V3(-0.0740f, 0.026f, 0.066f), new V3(-0.044f, 0.012f, 0.074f), new V3(-0.016f, -0.004f, 0.072f) },
                  new[] { 0.0145f }, new[] { 0.0045f }, Chamfer(0.4f), TGraphite, false, true, true, refSide: Y);
            // Second piece of the side guard; it overlaps the first by a few millimetres and
            // continues toward the knuckles.
            Sweep(m, new[] { new V3(-0.020f, -0.002f, 0.071f), new V3(0.004f, -0.016f, 0.064f), new V3(0.020f, -0.026f, 0.052f) },
                  new[] { 0.0120f }, new[] { 0.0042f }, Chamfer(0.4f), TIron, false, true, true, refSide: Y);

            // Korpus nad pięścią.
            V3 bowC = new V3(0f, 0.108f, 0f);
            // Iron block joining the fist to the body above it.
            Box(m, new V3(-0.030f, 0.0905f, 0f), X, 0.045f, 0.013f, 0.0075f, TIron, chamfer: 0.3f, side: Z);
            // Body turned about X at bowC: eight profile points and seven segments. The tiles
            // array puts graphite only on the fourth segment, the long middle one from −0.070 to
            // 0.040.
            Lathe(m, bowC, X, Y, new[] { -0.086f, 0f, -0.086f, 0.012f,
                                         -0.080f, 0.021f, -0.070f, 0.019f, 0.040f, 0.019f, 0.050f, 0.0215f,
                                         0.058f, 0.0215f, 0.058f, 0f },
                  18, TGraphite, smoothProfile: true,
                  tiles: new[] { TIron, TIron, TIron, TGraphite, TIron, TIron, TIron });
            // Rune ring at radius 0.0205, just above the body's 0.019 surface, between x −0.010
            // and 0.016 from bowC.
            Runes(m, bowC, X, Y, -0.010f, 0.016f, 0.0205f, SRuneGold, 24);
            // Six brass rivets 0.030 ahead of bowC, 60° apart starting at 0.3 rad, standing normal
            // to the body.
            for (int k = 0; k < 6; k++)
            {
                double a = Math.PI * 2 * k / 6 + 0.3;
                V3 dir = new V3(0f, (float)Math.Cos(a), (float)Math.Sin(a));
                Rivet(m, bowC + new V3(0.030f, 0f, 0f) + dir * 0.019f, dir, 0.0034f, TBrass);
            }

            // Żądło z dwiema żuwaczkami, odskakuje przy strzale.
            w.Parts.Add(new Part { Name = "MR956_Lufa", Kind = 2, Axis = X, RecoilDist = 0.016f, Pivot = bowC + new V3(0.058f, 0f, 0f) });
            // Parts[0] is this barrel because it is the first part added.
            MeshData barrel = w.Parts[0].Mesh;
            // The nose piece and bone spike are built around bowC in model coordinates; FinishHand
            // later moves them relative to the pivot. The spike ends at axial 0.198, where Muzzle
            // is placed.
            Lathe(barrel, bowC, X, Y, new[] { 0.056f, 0f, 0.056f, 0.0175f,
                                              0.074f, 0.0165f, 0.098f, 0.0105f, 0.104f, 0.0105f, 0.104f, 0.0060f, 0.098f, 0.0055f, 0.098f, 0f },
                  16, TGraphite, smoothProfile: true);
            Lathe(barrel, bowC, X, Y, new[] { 0.090f, 0f, 0.090f, 0.0062f, 0.118f, 0.0055f, 0.198f, 0f }, 10, TBone, smoothProfile: true);
            // s = −1 and s = +1 build the two mandibles as mirror images in Z.
            for (int s = -1; s <= 1; s += 2)
            {
                // Each mandible is a 13-point Bézier arc from beside the nose, forward to near the
                // centre line at 0.178.
                List<V3> ch = Bezier(bowC + new V3(0.066f, -0.002f, s * 0.012f), bowC + new V3(0.098f, 0.004f, s * 0.028f), bowC + new V3(0.150f, -0.004f, s * 0.022f), bowC + new V3(0.178f, -0.014f, s * 0.006f), 12);
                // The tube radius tapers from 0.0082 to 0.0012 along the curve.
                Tube(barrel, ch, 0.0082f, 8, TChitin, caps: true, closed: false, rEnd: 0.0012f);
                // Teeth at curve points 3, 6 and 9 point mostly along −s·Z, toward the other
                // mandible, tilted by 0.40 of the curve's unit tangent.
                for (int i = 3; i <= 9; i += 3)
                {
                    V3 at = ch[i];
                    V3 tan = ch[i + 1] - ch[i - 1]; tan = new V3(0f, 0f, -s) + tan.N * 0.40f;
                    Lathe(barrel, at, tan.N, Y, new[] { 0f, 0f, 0f, 0.0034f, 0.011f, 0f }, 5, TChitin, flatAround: true);
                }
            }

            // Karwasz na przedramieniu z pasami, runami, nitami i zbiornikiem.
            w.Parts.Add(new Part { Name = "MR956_Karwasz", Kind = 3, Axis = c.A, Pivot = Wrist });
            MeshData cuff = w.Parts[1].Mesh;
            // Graphite shell with iron lips, then three iron bands: at the hand end, at t
            // 0.052–0.060, and at the elbow end.
            CuffShell(cuff, c, TGraphite, TIron);
            CuffBand(cuff, c, CuffT0, -0.0029999996f, 0.0035f, TIron);
            CuffBand(cuff, c, 0.052f, 0.06f, 0.0028f, TIron);
            CuffBand(cuff, c, 0.13800001f, CuffT1, 0.0035f, TIron);
            // Rune ring at CuffOut(0.11) + 2.5 mm, made elliptical with CuffSx like the shell.
            Runes(cuff, c.O, c.A, c.U, 0.098f, 0.122f, CuffOut(0.11f) + 0.0025f, SRuneGold, 40, CuffSx);
            // Ten brass rivets at 36° steps offset by 18° on each end band. t = −0.009 and 0.144
            // fall inside those bands, and the lift of 0.0035 matches the band height.
            foreach (float st in new[] { -0.009f, 0.14400001f })
            {
                for (int i = 0; i < 10; i++)
                {
                    V3 nn; V3 at = CuffPt(c, st, i * 36f + 18f, 0.0035f, out nn);
                    Rivet(cuff, at, nn, 0.0036f, TBrass);
                }
            }
            // The canister starts 0.098 along U above the wrist and runs along A.
            float mb = 0.098f;
            V3 mc = c.O + c.U * mb;
            Box(cuff, c.At(0.075f, 0.076f, 0f), c.A, 0.05f, 0.012f, CuffThick, TIron, chamfer: 0.3f, side: c.W);
            // Glow core from axial 0.034 to 0.122 at radius 0.0185, between two brass end caps
            // (0.018–0.04 and 0.116–0.138) that carry the rune rings.
            Lathe(cuff, mc, c.A, c.U, new[] { 0.034f, 0f, 0.034f, 0.0172f, 0.04f, 0.0185f, 0.116f, 0.0185f,
                                              0.122f, 0.0172f, 0.122f, 0f },
                  18, SGlow, smoothProfile: true);
            Lathe(cuff, mc, c.A, c.U, Can(0.018f, 0.04f, 0.0245f, 0.004f), 18, TBrass);
            Lathe(cuff, mc, c.A, c.U, Can(0.116f, 0.138f, 0.0245f, 0.004f), 18, TBrass);
            Runes(cuff, mc, c.A, c.U, 0.022f, 0.036f, 0.0255f, SRuneGold, 24);
            Runes(cuff, mc, c.A, c.U, 0.12f, 0.134f, 0.0255f, SRuneGold, 24);
            // Four brass rods at 45°, 135°, 225° and 315° around the core at radius 0.0215,
            // spanning the gap between the caps.
            for (int i = 0; i < 4; i++)
            {
                double a = Math.PI * 2 * i / 4 + Math.PI / 4;
                V3 d2 = c.U * ((float)Math.Cos(a) * 0.0215f) + c.W * ((float)Math.Sin(a) * 0.0215f);
                Tube(cuff, new[] { mc + c.A * 0.038f + d2, mc + c.A * 0.118f + d2 }, 0.0031f, 6, TBrass, rEnd: -1f);
            }
            // Copper nozzle on the canister's hand end, pointing −A.
            Lathe(cuff, mc + c.A * 0.018f, -c.A, c.U, new[] { 0f, 0f, 0f, 0.0090f, 0.012f, 0.008f, 0.012f, 0f }, 10, TCopper, smoothProfile: true);
            // Copper hose from the canister's hand end to (−0.088, 0.108, 0), just behind the
            // body's rear face at bowC.x − 0.086. It belongs to the cuff part's mesh, not to Body.
            List<V3> gr = Bezier(mc + c.A * 0.008f, mc + c.A * -0.012f + c.U * 0.006f, new V3(-0.112f, 0.112f, 0f), new V3(-0.088f, 0.108f, 0f), 14);
            Tube(cuff, gr, 0.0062f, 8, TCopper, caps: true, closed: false, rEnd: -1f);
            // W offset of the leather plate: 4.5 mm beyond the outer cuff surface at t = 0.1, on
            // the −W side.
            float off = -(CuffOut(0.100f) + 0.0045f);
            Box(cuff, c.At(0.05f, 0.0020f, off), c.A, 0.058f, 0.024f, 0.0042f, TLeather, chamfer: 0.3f, side: c.U);
            // Two rows (t 0.004 and 0.058), each with three bone spikes at u = −0.015, 0 and 0.015
            // and a chitin stub facing −A behind each spike, plus two iron straps across U.
            for (int ei = 0; ei < 2; ei++)
            {
                float el = 0.004f + ei * 0.054f;
                for (int k = 0; k < 3; k++)
                {
                    float u2 = CuffT0 + k * 0.015f;
                    Lathe(cuff, c.At(el, u2, off - 0.0085f), c.A, c.U, new[] { 0f, 0f, 0f, 0.0042f, 0.006f, 0.0058f, 0.034f, 0.0045f, 0.050f, 0f }, 8, TBone, smoothProfile: true);
                    Lathe(cuff, c.At(el, u2, off - 0.0085f), -c.A, c.U, new[] { 0f, 0f, 0f, 0.0050f, 0.006f, 0.0050f, 0.010f, 0f }, 8, TChitin, smoothProfile: true);
                }
                foreach (float rt in new[] { el + 0.010f, el + 0.036f })
                    Box(cuff, c.At(rt, 0.002f, off - CuffThick), c.U, 0.027f, 0.0035f, 0.0028f, TIron, chamfer: 0.3f, side: c.A);
            }

            // Grip at the origin, inside the fist rod; Muzzle at the tip of the bone spike.
            w.Grip = new V3(0.0f, 0.0f, 0.0f);
            w.Muzzle = bowC + new V3(0.198f, 0f, 0f);
            // Must run after all parts are built, because it moves each part mesh by its pivot.
            FinishHand(w);
            return w;
        }

        internal static WeaponModel Szronnica()
        {
            // Staff along +Z with the hand at the origin; the icon uses +Z as forward.
            WeaponModel w = new WeaponModel { Prefab = "MR_Szronnica", Space = 1, IconFwd = Z, IconUp = Y, IconAngle = 52f };
            MeshData m = w.Body;
            // C is the origin for every lathe in this model.
            V3 C = new V3(0f, 0f, 0f);
            // Drzewce, okucie dolne i oplot chwytu.
            Lathe(m, C, Z, X, new[] { -0.612f, 0f, -0.612f, 0.0150f,
                                      -0.400f, 0.0162f,
                                      -0.13f, 0.0172f, 0.150f, 0.0172f,
                                      0.46f, 0.016f, 0.47f, 0f },
                  14, TWoodPale, smoothProfile: true);
            // Iron ferrule from −0.690 to −0.592 that closes to a point at the bottom; SelfTest
            // needs the model to reach below Z −0.50.
            Lathe(m, C, Z, X, new[] { -0.690f, 0f, -0.640f, 0.008f, -0.622f, 0.0168f, -0.598f, 0.0168f, -0.592f, 0.0148f, -0.592f, 0f }, 12, TIron, smoothProfile: true);
            // Leather grip sleeve from −0.13 to 0.15 at radius 0.0205, just over the shaft's
            // 0.0172.
            Lathe(m, C, Z, X, new[] { -0.13f, 0f, -0.13f, 0.0192f, -0.122f, 0.0205f, 0.142f, 0.0205f, 0.150f, 0.0192f, 0.150f, 0f }, 16, TLeatherBlue, smoothProfile: true);

            // Rzemień owinięty spiralnie wokół chwytu.
            List<V3> snow = new List<V3>();
            // 97 points make nine turns at radius 0.0212 from Z −0.118 to 0.138, 0.7 mm outside
            // the sleeve.
            for (int i = 0; i <= 96; i++)
            {
                double a = i / 96.0;
                double ang = a * 9 * Math.PI * 2;
                snow.Add(new V3((float)Math.Cos(ang) * 0.0212f, (float)Math.Sin(ang) * 0.0212f, -0.118f + (float)a * 0.256f));
            }
            // Thin five-sided tube with no taper.
            Tube(m, snow, 0.0022f, 5, TLeather, caps: true, closed: false, rEnd: -1f);

            // Cztery obręcze na drzewcu.
            foreach (float z in new float[] { -0.42f, -0.14f, 0.16f, 0.43f })
            {
                // Each hoop profile starts and ends at radius 0.015, inside the shaft surface, so
                // its open ends are hidden in the wood.
                Lathe(m, C, Z, X, new[] { z - 0.011f, 0.015f, z - 0.011f, 0.0205f, z - 0.005f, 0.0232f, z + 0.005f, 0.0232f, z + 0.011f, 0.0205f, z + 0.011f, 0.015f },
                      16, TIron);
            }
            // Rune ring at radius 0.0185 between Z −0.300 and −0.270.
            Runes(m, C, Z, X, -0.300f, -0.270f, 0.0185f, SRuneIce, 24);
            // Graphite sleeve from 0.445 to 0.745 that carries the upper spirals.
            Lathe(m, C, Z, X, new[] { 0.445f, 0f, 0.445f, 0.0215f, 0.455f, 0.0235f, 0.735f, 0.0235f, 0.745f, 0.0255f, 0.745f, 0f }, 16, TGraphite, smoothProfile: true);

            // Dwie przeciwległe spirale wokół górnej części drzewca.
            for (int sph = 0; sph < 2; sph++)
            {
                // 121 points make six turns from Z 0.5 to 0.705; adding sph·π puts the two spirals
                // opposite each other. The radius swells from 0.0305 at the ends to 0.034 in the
                // middle.
                List<V3> curl = new List<V3>();
                for (int i = 0; i <= 120; i++)
                {
                    double a = i / 120.0;
                    double ang = a * 6 * Math.PI * 2 + sph * Math.PI;
                    float sr = 0.0305f + 0.0035f * (float)Math.Sin(a * Math.PI);
                    curl.Add(new V3((float)Math.Cos(ang) * sr, (float)Math.Sin(ang) * sr, 0.5f + (float)a * 0.205f));
                }
                // The copper tube radius of 0.0042 keeps the spirals clear of the 0.0235 sleeve.
                Tube(m, curl, 0.0042f, 7, TCopper, caps: true, closed: false, rEnd: -1f);
            }

            // Dwa pierścienie spinające spirale.
            foreach (float z in new float[] { 0.488f, 0.716f })
                Lathe(m, C, Z, X, new[] { z - 0.008f, 0.022f, z - 0.008f, 0.0335f, z + 0.008f, 0.0335f, z + 0.008f, 0.022f },
                      18, TCopper);
            // Rune ring at the top of the sleeve, radius 0.0335, with the default 28 segments.
            Runes(m, C, Z, X, 0.748f, 0.776f, 0.0335f, SRuneIce);

            // Głowica z rdzeniem i koroną kryształów, odskakuje przy strzale.
            Part head = new Part { Name = "MR956_Lufa", Kind = 2, Axis = Z, RecoilDist = 0.028f, Pivot = new V3(0f, 0f, 0.78f) };
            // Kind 2 head that recoils 0.028 along Z from a pivot at 0.78.
            w.Parts.Add(head);
            MeshData hm = head.Mesh;
            // Iron cup from 0.774, flaring to radius 0.053 at 0.806 and ending as an open rim at
            // radius 0.020.
            Lathe(hm, C, Z, X, new[] { 0.774f, 0f, 0.774f, 0.03f, 0.79f, 0.046f, 0.806f, 0.053f, 0.812f, 0.048f, 0.812f, 0.020f },
                  20, TIron, smoothProfile: true);
            // Ice core centred at Z 0.872 with radius 0.054.
            V3 core = new V3(0f, 0f, 0.872f);
            Sphere(hm, core, 0.054f, 20, 12, TIce);
            // Six iron claws at 60° steps from 0.26 rad. Each bulges from radius 0.04 out to 0.068
            // along a half sine while rising from 0.806 to 0.938.
            for (int k = 0; k < 6; k++)
            {
                double a = Math.PI * 2 * k / 6 + 0.26;
                List<V3> cr = new List<V3>();
                for (int i = 0; i <= 14; i++)
                {
                    double t = Math.PI * i / 14.0;
                    float rr = 0.04f + 0.028f * (float)Math.Sin(t);
                    cr.Add(new V3((float)Math.Cos(a) * rr, (float)Math.Sin(a) * rr, 0.806f + 0.132f * (float)(1.0 - Math.Cos(t)) * 0.5f));
                }
                Sweep(hm, cr, new[] { 0.0042f }, new[] { 0.0030f }, Chamfer(0.4f), TIron, false, true, true, refSide: Z);
            }
            // Full iron ring around the core at radius 0.0675 in the XY plane.
            Arc(hm, core, Z, X, 0.0675f, 0.0675f, 0f, 360f, 36, 0.0045f, 0.0035f, TIron);
            // Collar from 0.930 to 0.962, open on the inside (radius 0.026 to 0.048), with a rune
            // ring at 0.0485 just outside it.
            Lathe(hm, C, Z, X, new[] { 0.930f, 0.026f, 0.930f, 0.044f, 0.946f, 0.048f, 0.962f, 0.044f, 0.962f, 0.026f }, 24, TIron, smoothProfile: true);
            Runes(hm, C, Z, X, 0.934f, 0.958f, 0.0485f, SRuneIce);
            // Dziewięć kryształów korony i jeden centralny.
            float[] hU = { 0.150f, 0.108f, 0.08f, 0.062f, 0.07f, 0.09f, 0.118f, 0.098f, 0.126f };
            // hU holds the lengths and hJ the outward lean of each crown crystal; direction =
            // (cos·hJ, sin·hJ, 1) before normalisation.
            float[] hJ = { 0.2f, 0.42f, 0.62f, 0.78f, 0.7f, 0.55f, 0.38f, 0.5f, 0.30f };
            // Nine crystals on a circle of radius 0.034 at Z 0.950, 40° apart from 0.35 rad. Their
            // radius cycles through 0.0105, 0.0135 and 0.0165 by k % 3, and the twist grows 17°
            // per crystal.
            for (int k = 0; k < 9; k++)
            {
                double a = Math.PI * 2 * k / 9 + 0.35;
                float r = (float)Math.Cos(a), s = (float)Math.Sin(a);
                V3 bc = new V3(r * 0.034f, s * 0.034f, 0.950f);
                V3 fd = new V3(r * hJ[k], s * hJ[k], 1.0f);
                Crystal(hm, bc, fd, hU[k], 0.0105f + 0.0030f * (k % 3), TIce, twistDeg: 17f * k);
                head.Crystals++;
            }
            // Central crystal: direction (0.05, −0.04, 1) has length ≈ 1.002, so its tip reaches
            // 0.940 + 0.17·0.998 ≈ 1.110, the Muzzle Z set below.
            Crystal(hm, new V3(0f, 0f, 0.940f), new V3(0.05f, -0.040f, 1f), 0.17f, 0.017f, TIce, twistDeg: 10f);
            head.Crystals++;

            // Grip at the origin, inside the leather sleeve.
            w.Grip = C;
            w.Muzzle = new V3(0f, 0f, 1.11f);
            FinishHand(w);
            return w;
        }

        // === Rój ===

        // Karwasz na przedramieniu z wirującym pierścieniem przed nadgarstkiem.
        internal static WeaponModel Roj()
        {
            // The only builder that sets FollowRoot; Body is laid out in the forearm frame f.
            WeaponModel w = new WeaponModel { Prefab = "MR_Roj", Space = 1, FollowRoot = true, IconFwd = X, IconUp = Y, IconAngle = 26f };
            MeshData m = w.Body;

            ArmFrame f = Arm();
            // Brass shell with iron lips.
            CuffShell(m, f, TBrass, TIron);
            // Start and end t for four iron bands, stored in pairs.
            float[] bands = { CuffT0, -0.0009999992f, 0.0300f, 0.0460f, 0.0900f, 0.1060f, 0.1360f, CuffT1 };
            // i steps by two through the pairs.
            for (int i = 0; i + 1 < bands.Length; i += 2) CuffBand(m, f, bands[i], bands[i + 1], 0.0032f, TIron);
            // Rune ring between the second and third bands.
            Runes(m, f.O, f.A, f.U, 0.058f, 0.080f, CuffOut(0.069f) + 0.0022f, SRuneGold, 40, CuffSx);
            // Eight rivets at 45° steps from 22.5°, on the second and third bands: t 0.038 and
            // 0.098 lie within 0.030–0.046 and 0.090–0.106. They are lifted 0.0032, the same as
            // the bands.
            foreach (float st in new[] { 0.038f, 0.098f })
            {
                for (int i = 0; i < 8; i++)
                {
                    V3 nn; V3 at = CuffPt(f, st, i * 45f + 22.5f, 0.0032f, out nn);
                    Rivet(m, at, nn, 0.0038f, TBrass);
                }
            }

            // Listwa grzbietowa z nitami.
            Box(m, f.At(0.072f, 0.083f, 0f), f.A, 0.062f, 0.030f, 0.0190f, TIron, chamfer: 0.32f, side: f.W);
            // Ridge: an iron block on top of the cuff (u 0.083) with a thinner graphite plate
            // above it (u 0.103). Four brass rivets sit 16 mm off-centre in W at 27 mm steps.
            Box(m, f.At(0.072f, 0.103f, 0f), f.A, 0.050f, 0.022f, 0.0040f, TGraphite, chamfer: 0.4f, side: f.W);
            for (int i = 0; i < 4; i++) Rivet(m, f.At(0.032f + i * 0.027f, 0.1075f, 0.016f), f.U, 0.0034f, TBrass);

            // Wsporniki od listwy do osi pierścienia i piasta.
            V3 ac = f.At(-0.095f, 0f, 0f), axl = -f.A;
            // ac is the hub point 0.095 ahead of the wrist on the arm axis, and axl = −A points
            // forward along the arm. Two brackets curve from the ridge down to either side of the
            // hub.
            foreach (int sign in new[] { -1, 1 })
                Sweep(m, Bezier(f.At(0.020f, 0.094f, sign * 0.020f), f.At(-0.020f, 0.060f, sign * 0.018f),
                                f.At(-0.055f, 0.025f, sign * 0.012f), ac + f.A * 0.026f + f.W * (sign * 0.016f), 10),
                      new[] { 0.0062f }, new[] { 0.0042f }, Chamfer(0.4f), TIron, false, true, true, refSide: f.W);
            // Hub lathe along axl from −0.034 to −0.008, which places it behind ac, toward the
            // wrist.
            Lathe(m, ac, axl, f.U, new[] { -0.034f, 0f, -0.034f, 0.016f, -0.026f, 0.019f, -0.012f, 0.019f, -0.008f, 0.012f, -0.008f, 0f },
                  16, TIron, smoothProfile: true);

            // Boczny magazynek z obręczami i siedmioma lufkami.
            float cf = (CuffOut(0.08f) + 0.026f);
            // cf = CuffOut(0.08) + 0.026 = 0.105, so the magazine axis sits that far on the −W
            // side of the arm and 6 mm up in U.
            V3 edge = f.O + f.W * -cf + f.U * 0.006f;
            // Magazine body from 0.024 to 0.130 along A at radius 0.033; only the long middle
            // segment is brass.
            Lathe(m, edge, f.A, f.U, new[] { 0.024f, 0f, 0.024f, 0.028f, 0.030f, 0.033f, 0.124f, 0.033f, 0.130f, 0.028f, 0.130f, 0f },
                  24, TBrass, smoothProfile: true, tiles: new[] { TIron, TIron, TBrass, TIron, TIron });
            foreach (float rr in new[] { 0.0520f, 0.1020f })
                Lathe(m, edge, f.A, f.U, Can(rr - 0.005f, rr + 0.005f, 0.0355f, 0.0015f), 24, TIron);

            // Seven barrels on the magazine's hand-end face (edge + 0.024·A): one in the centre
            // and six on a hexagon of radius 0.0165, offset by 30°.
            for (int k = 0; k < 7; k++)
            {
                float ju = 0f, fg = 0f;
                if (k > 0) { double a = Math.PI * 2 * (k - 1) / 6 + Math.PI / 6; ju = (float)Math.Cos(a) * 0.0165f; fg = (float)Math.Sin(a) * 0.0165f; }
                V3 bu = edge + f.U * ju + f.W * fg+f.A*0.024f;
                // Each barrel is a flat-shaded hexagonal brass collar (a closed ring profile)
                // pointing −A, with a small glowing cone inside.
                Lathe(m, bu, -f.A, f.U, new[] { -0.002f, 0.0062f, 0.0045f, 0.0076f, 0.0045f, 0.0062f, -0.002f, 0.0062f }, 6, TBrass, flatAround: true, phase: 30f);
                Lathe(m, bu, -f.A, f.U, new[] { -0.002f, 0f, -0.002f, 0.004f, 0.003f, 0f }, 6, SGlow, flatAround: true);
            }
            // Przewód od magazynka nad grzbiet.
            Tube(m, Bezier(edge + f.A * 0.05f + f.U * 0.030f, edge + f.A * 0.05f + f.U * 0.075f,
                           f.At(0.05f, 0.085f, -0.06f), f.At(0.05f, 0.085f, -0.03f), 10),
                 0.0058f, 8, TCopper, caps: true, closed: false, rEnd: -1f);

            // Tarcza z zębami i dźwignią po drugiej stronie przedramienia.
            V3 head = f.O + f.W * (CuffOut(0.085f) + 0.0100f) + f.A * 0.085f + f.U * 0.012f;
            // Brass disc on the +W side, turning about W, placed 10 mm beyond the outer cuff at t
            // = 0.085.
            Lathe(m, head, f.W, f.U, new[] { -0.002f, 0f, -0.002f, 0.0260f,
                                             0.0060f, 0.0260f, 0.0060f, 0f }, 24, TBrass);
            // Twelve brass teeth at radius 0.029 in the U–A plane around the disc.
            for (int k = 0; k < 12; k++)
            {
                double a = Math.PI * 2 * k / 12;
                V3 out_ = f.U * (float)Math.Cos(a) + f.A * (float)Math.Sin(a);
                Box(m, head + out_ * 0.029f + f.W * 0.002f, out_, 0.004f, 0.0035f, 0.004f, TBrass, chamfer: 0.2f, side: f.W);
            }
            // Iron axle stub pointing out along W with radius CuffThick.
            Lathe(m, head, f.W, f.U, Can(0.006f, 0.014f, CuffThick, 0.0015f), 12, TIron);
            // Lever from the axle to tip, then a dark-wood knob along W.
            V3 tip = head + f.W * 0.014f + f.U * 0.020f - f.A * 0.012f;
            Sweep(m, new[] { head + f.W * 0.012f, tip }, new[] { 0.0045f }, new[] { 0.003f }, Chamfer(0.4f), TIron, false, true, true, refSide: f.W);
            Lathe(m, tip, f.W, f.U, new[] { 0f, 0f, 0f, 0.005f, 0.004f, 0.0065f, 0.024f, 0.006f, 0.028f, 0.004f, 0.028f, 0f }, 10, TWoodDark, smoothProfile: true);

            // Kind 1 part that spins about axl, with its pivot at the hub.
            Part lufy = new Part { Name = "MR956_Lufy", Kind = 1, Axis = axl, Pivot = ac };
            w.Parts.Add(lufy);
            MeshData lu = lufy.Mesh;
            // Everything below lies in the plane spanned by U and W, which is perpendicular to
            // axl.
            V3 c = ac;
            // Dwa pierścienie na piaście z runami, szprychy i sześć wyrzutni na obwodzie.
            Arc(lu, c, axl, f.U, 0.0720f, 0.0720f, 0f, 360f, 42, 0.0085f, 0.0062f, TBrass, 0.4f);
            // Inner iron ring at radius 0.064, inside the brass ring at 0.072.
            Arc(lu, c, axl, f.U, 0.0640f, 0.0640f, 0f, 360f, 30, 0.0058f, 0.0040f, TIron, 0.4f);
            // Hub with a rune ring at 0.0145, just outside its radius of 0.0135.
            Lathe(lu, c, axl, f.U, new[] { -0.010f, 0f, -0.010f, 0.0135f, 0.012f, 0.0135f, 0.018f, 0.009f, 0.018f, 0f },
                  16, TIron, smoothProfile: true);
            Runes(lu, c, axl, f.U, -0.004f, 0.010f, 0.0145f, SRuneGold, 20);
            // Six spokes at 60° steps reaching from 0.020 to 0.076 from the centre, each with a
            // launcher at 0.072 pointing along axl.
            for (int k = 0; k < 6; k++)
            {
                double a = Math.PI * 2 * k / 6;
                V3 d2 = f.U * (float)Math.Cos(a) + f.W * (float)Math.Sin(a);
                Box(lu, c + d2 * 0.048f, d2, 0.028f, 0.0042f, 0.0030f, TIron, chamfer: 0.3f, side: axl);
                V3 at = c + d2 * 0.072f + axl * 0.006f;
                // Launcher profile with seven segments; the middle three are brass.
                Lathe(lu, at, axl, d2, new[] { 0f, 0f, 0f, 0.0058f, 0.016f, 0.005f, 0.020f, 0.0062f, 0.024f, 0.0062f, 0.024f, 0.003f, 0.020f, 0.0026f, 0.020f, 0f },
                      10, TGraphite, tiles: new[] { TGraphite, TGraphite, TBrass, TBrass, TBrass, TGraphite, TGraphite });
                // Six glow bars halfway between the launchers (offset 30°), laid tangentially
                // because u3 = axl × d3.
                double a2 = a + Math.PI / 6;
                V3 d3 = f.U * (float)Math.Cos(a2) + f.W * (float)Math.Sin(a2);
                V3 u3 = V3.Cross(axl, d3).N;
                Box(lu, c + d3 * 0.072f + axl * 0.0075f, u3, 0.008f, 0.0028f, 0.0016f, SGlow, chamfer: 0.3f, side: d3);
            }

            w.Grip = new V3(0f, 0f, 0f);
            // Muzzle 0.03 ahead of the hub along axl.
            w.Muzzle = ac + axl * 0.03f;
            FinishHand(w);
            return w;
        }

        // === Tarcza ===

        internal static WeaponModel Tarcza()
        {
            // Space 2 (shield). The model has no parts, so it needs no FinishHand call, and it
            // sets no icon values.
            WeaponModel w = new WeaponModel { Prefab = "MR_TarczaThurisaz", Space = 2 };
            MeshData m = w.Body;
            // Shield centre 0.535 above the origin; the face normal is +Z.
            V3 c = P(0f, 0.535f, 0f);
            V3 axis = Z;

            // One lathe for the whole board: the back face at axial −0.030 out to radius 0.5, a
            // rolled rim out to 0.560, then the front sloping from 0.056 at radius 0.46 to 0.074
            // at the centre. Tiles: dark wood on the back, iron over the rim, black metal on the
            // front.
            Lathe(m, c, axis, X, new[] {
                    -0.030f, 0f, -0.030f, 0.500f, -0.034f, 0.530f, -0.022f, 0.560f, 0.036f, 0.560f,
                    0.048f, 0.535f, 0.056f, 0.460f, 0.070f, 0.200f, 0.074f, 0f },
                48, TBlackMetal, smoothProfile: true,
                tiles: new[] { TWoodDark, TIron, TIron, TIron, TIron, TBlackMetal, TBlackMetal, TBlackMetal });

            // Obwódka krawędzi.
            List<V3> ice = new List<V3>();
            // 64-point closed circle of radius 0.556, just in front of the board at z 0.008.
            for (int i = 0; i < 64; i++)
            {
                double a = Math.PI * 2 * i / 64;
                ice.Add(c + P((float)Math.Cos(a) * 0.556f, (float)Math.Sin(a) * 0.556f, 0.008f));
            }
            // Smooth ten-sided tube of radius 0.024 around that circle, closed and uncapped.
            Sweep(m, ice, new[] { 0.024f }, new[] { 0.024f }, Ngon(10), TIron, true, false, false, true);
            // Three rune arcs of 116° each with 4° gaps between them. Each is a flat annulus at
            // axial 0.0625 between radii 0.455 and 0.398, facing +Z because the radius decreases
            // along the profile.
            for (int s = 0; s < 3; s++)
            {
                // start records the first vertex of this arc, so only its own u values are
                // reflected.
                int start = m.VertexCount;
                Lathe(m, c, axis, X, new[] { 0.0625f, 0.455f, 0.0625f, 0.398f },
                      24, SRuneEmber, ang0: s * 120f + 2f, ang1: s * 120f + 118f);
                // Unlike Runes, these arcs are reflected without a chirality count.
                m.MirrorUInTiles(start);
            }

            // Dwa pierścienie obejmujące pas run.
            for (int ring = 0; ring < 2; ring++)
            {
                // Rings framing the rune band: outer radius 0.462 and inner 0.392, with z
                // following the front slope (about 0.0554 and 0.0638).
                float rr = ring == 0 ? 0.462f : 0.392f;
                List<V3> pts = new List<V3>();
                for (int i = 0; i < 64; i++)
                {
                    double a = Math.PI * 2 * i / 64;
                    pts.Add(c + P((float)Math.Cos(a) * rr, (float)Math.Sin(a) * rr, 0.064f - (rr - 0.39f) * 0.12f));
                }
                // Hexagonal section of radius CuffThick (0.007).
                Sweep(m, pts, new[] { CuffThick }, new[] { CuffThick }, Ngon(6), TIron, true, false, false, true);
            }
            // Osiem okuć promieniowych z nitami.
            for (int k = 0; k < 8; k++)
            {
                // Eight straps at 45° steps offset by 22.5°, running from radius 0.150 to 0.385
                // and narrowing from 0.016 to 0.014 through the per-point rx.
                double a = Math.PI * 2 * k / 8 + Math.PI / 8;
                V3 d2 = P((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                V3 S0 = c + d2 * 0.150f + P(0, 0, 0.076f), S1 = c + d2 * 0.385f + P(0, 0, 0.066f);
                // refSide points around the shield, across the strap, so the strap's width lies
                // flat on the face.
                Sweep(m, new[] { S0, S1 }, new[] { 0.016f, 0.014f }, new[] { 0.0060f, 0.0060f },
                      Chamfer(0.5f), TIron, false, true, true, refSide: V3.Cross(Z, d2));
                Rivet(m, S0 + d2 * 0.020f + P(0, 0, 0.005f), Z, 0.008f, TIron);
                Rivet(m, S1 - d2 * 0.020f + P(0, 0, 0.005f), Z, 0.008f, TIron);
                // A third rivet on the rolled rim at radius 0.505, with its normal tilted outward.
                Rivet(m, c + d2 * 0.505f + P(0, 0, 0.051f), Z + d2 * 0.6f, 0.009f, TIron);
            }
            // Osiem kolców na krawędzi.
            for (int k = 0; k < 8; k++)
            {
                // Eight spikes at 45° steps on the edge, their axis tilted forward (rd + 0.35·Z);
                // four sides with sz = 0.6 give a flattened pyramid.
                double a = Math.PI * 2 * k / 8;
                V3 rd = P((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                V3 at = c + rd * 0.552f + P(0, 0, 0.012f);
                Lathe(m, at, rd + P(0, 0, 0.35f), Z,
                      new[] { -0.010f, 0f, -0.010f, 0.022f, 0.012f, 0.020f, 0.085f, 0f },
                      4, TIron, sz: 0.6f, flatAround: true, phase: 45f);
            }
            // Guz środkowy z nitami.
            Lathe(m, c, axis, X, new[] {
                    0.068f, 0f, 0.068f, 0.135f, 0.080f, 0.132f, 0.110f, 0.105f,
                    0.135f, 0.060f, 0.150f, 0.030f, 0.205f, 0f },
                  32, TIron, smoothProfile: true, tiles: new[] { TIron, TIron, TIron, TIron, TIron, TBlackMetal });
            // The boss profile above runs from axial 0.068 to a point at 0.205, the front-most
            // point that SelfTest compares with 0.15. Eight brass rivets sit around it at radius
            // 0.118 and z 0.093, tilted outward.
            for (int k = 0; k < 8; k++)
            {
                double a = Math.PI * 2 * k / 8;
                V3 rd = P((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                Rivet(m, c + rd * 0.118f + P(0, 0, 0.093f), Z * 0.7f + rd, CuffThick, TBrass);
            }

            // Świecąca runa na froncie tarczy, z kresek glifu odbitych w poziomie.
            float[][] glyph = MagiaRuneGlyphTable.Strokes[16];
            // Bounding box of every stroke point; each stroke is a flat list of (x, y) pairs.
            float gx0 = 1e6f, gx1 = -1e6f, gy0 = 1e6f, gy1 = -1e6f;
            foreach (float[] stroke in glyph)
                for (int i = 0; i + 1 < stroke.Length; i += 2)
                {
                    gx0 = Math.Min(gx0, stroke[i]); gx1 = Math.Max(gx1, stroke[i]);
                    gy0 = Math.Min(gy0, stroke[i + 1]); gy1 = Math.Max(gy1, stroke[i + 1]);
                }
            // gk scales the glyph height to 0.30, and the factor 0.55 below makes it 0.165 tall.
            // The 0.001 floor avoids dividing by zero for a flat glyph.
            float gk = 0.30f / Math.Max(gy1 - gy0, 0.001f);
            // Centre of the box, which is placed on G.
            float gcx = (gx0 + gx1) * 0.5f, gcy = (gy0 + gy1) * 0.5f;
            // Glyph centre 0.235 above the shield centre, at z 0.064 on the front.
            V3 G = c + P(0f, 0.235f, 0f);
            foreach (float[] stroke in glyph)
                for (int i = 0; i + 3 < stroke.Length; i += 2)
                {
                    // Negating x mirrors each point about the glyph's centre.
                    V3 aA = G + P(-(stroke[i] - gcx) * gk * 0.55f, (stroke[i + 1] - gcy) * gk * 0.55f, 0.064f);
                    V3 aB = G + P(-(stroke[i + 2] - gcx) * gk * 0.55f, (stroke[i + 3] - gcy) * gk * 0.55f, 0.064f);
                    // Each consecutive point pair in a stroke becomes one bar; pairs closer than
                    // 0.1 mm are skipped.
                    V3 dd = aB - aA; float ln = dd.Len;
                    if (ln < 1e-4f) continue;
                    V3 du = dd * (1f / ln);
                    // Each bar extends 12 mm past both of its points, so bars overlap at the
                    // joints.
                    V3 p0 = aA - du * 0.012f, p1 = aB + du * 0.012f;
                    // refSide lies in the face plane, across the bar, so the 0.013 half-width lies
                    // flat and 0.010 is the thickness along Z.
                    Sweep(m, new[] { p0, p1 }, new[] { 0.013f }, new[] { 0.010f }, Chamfer(0.45f),
                          SGlow, false, true, true, refSide: V3.Cross(Z, du));
                }

            // Od wewnątrz: kabłąk na przedramię i rękojeść z ogranicznikami.
            List<V3> yoke = new List<V3>();
            // Yoke: 11 points across x −0.085..0.085, bulging back to z −0.086 behind the board
            // along a half sine.
            for (int i = 0; i <= 10; i++)
            {
                double t = Math.PI * i / 10.0;
                yoke.Add(c + P(-0.085f + 0.170f * i / 10f, -0.01f, -0.026f - 0.06f * (float)Math.Sin(t)));
            }
            Tube(m, yoke, 0.016f, 10, TLeather, caps: true, closed: false, rEnd: -1f);
            // Iron stops at both ends of the yoke.
            Box(m, c + P(-0.09f, -0.01f, -0.036f), Z, 0.008f, 0.025f,0.030f,TIron, chamfer: 0.3f, side: X);
            Box(m, c + P(0.09f, -0.01f, -0.036f), Z, 0.008f, 0.025f, 0.030f, TIron, chamfer: 0.3f, side: X);
            // Handle: 11 points across x −0.16..0.16 at 0.20 above the centre, bulging back to z
            // −0.097, swept as a flat leather strap with the Rect section.
            List<V3> grip = new List<V3>();
            for (int i = 0; i <= 10; i++)
            {
                double t = Math.PI * i / 10.0;
                grip.Add(c + P(-0.16f + 0.32f * i / 10f, 0.20f, -0.027f - 0.07f * (float)Math.Sin(t)));
            }
            Sweep(m, grip, new[] { 0.028f }, new[] { 0.0040f }, Rect, TLeather, false, true, true, refSide: Y);
            // Iron stops at both ends of the handle.
            Box(m, c + P(-0.16f, 0.20f, -0.036f), Z, CuffThick, 0.012f, 0.034f, TIron, chamfer: 0.3f, side: X);
            Box(m, c + P(0.16f, 0.20f, -0.036f), Z, CuffThick, 0.012f, 0.034f, TIron, chamfer: 0.3f, side: X);

            // Grip 0.01 below the centre and 0.07 behind the board; Muzzle 0.2 in front of it.
            w.Grip = c + P(0f, -0.01f, -0.070f);
            w.Muzzle = c + P(0f, 0f, 0.200f);
            return w;
        }

        // === Gromnica ===

        /// <summary>Torus jako bryła obrotowa okręgu o promieniu tube, odsuniętego o ringR od osi.</summary>
        private static void Torus(MeshData m, V3 o, V3 a, V3 side, float ringR, float tube, int segRing, int segTube,
                                  int tile, bool flat = false)
        {
            // Fewer than three sides in either direction returns without adding geometry.
            if (segTube < 3 || segRing < 3) return;
            // The profile traces a full circle of radius tube around radius ringR, with segTube +
            // 1 points closing the loop. Example: ringR 0.078 and tube 0.0072 span radii
            // 0.0708..0.0852.
            float[] prof = new float[(segTube + 1) * 2];
            for (int i = 0; i <= segTube; i++)
            {
                double ang = Math.PI * 2 * i / segTube;
                prof[2 * i] = (float)Math.Sin(ang) * tube;
                prof[2 * i + 1] = ringR + (float)Math.Cos(ang) * tube;
            }
            // smoothProfile sums the normals of neighbouring segments; at the closing point each
            // end segment uses its own normal.
            Lathe(m, o, a, side, prof, segRing, tile, flatAround: flat, smoothProfile: true);
        }

        internal static WeaponModel Gromnica()
        {
            // Ball centre 0.16 ahead of and 0.06 below the hand origin; every piece of this model
            // is centred on it.
            V3 grip = P(0.16f, -0.06f, 0f);
            // Muzzle 0.055 along X from the ball centre, at (0.215, −0.06, 0).
            WeaponModel w = new WeaponModel
            {
                Prefab = "MR_Gromnica", Space = 1, FollowRoot = false, // na dłoni, nie za przedramieniem
                IconFwd = X, IconUp = Y, IconAngle = 32f, Grip = grip, Muzzle = grip + X * 0.055f
            };
            // Nieruchoma klatka z czterech obręczy.
            V3[] axes = { Y, Z, (Y + Z * 0.40f).N, (Y * 0.40f + Z).N };
            // Fixed cage: four rings of radius 0.052 around +Y, +Z and two tilted axes,
            // alternating brass and copper.
            for (int k = 0; k < axes.Length; k++)
            {
                V3 axis = axes[k];
                // Side vector chosen away from the axis so Arc can build its plane.
                V3 side = Math.Abs(axis.X) < 0.9f ? X : Y;
                Arc(w.Body, grip, axis, side, 0.0520f, 0.0520f, 0f, 360f, 28, 0.0024f, 0.0020f, k % 2 == 0 ? TBrass : TCopper, 0.4f);
            }

            // Kind 1 core that spins about a tilted axis.
            Part rdzen = new Part { Name = "MR956_Rdzen", Pivot = grip, Axis = new V3(0.35f, 1.0f, 0.20f).N, Kind = 1 };
            // Glowing core sphere of radius 0.028.
            Sphere(rdzen.Mesh, grip, 0.028f, 20, 12, SGlow);
            // Fasetowana otoczka rdzenia z pasem run i czterema kryształami.
            Lathe(rdzen.Mesh, grip, Y, X,
                  new[] { -0.048f, 0f, -0.046f, 0.018f, -0.038f, 0.036f, -0.020f, 0.046f, 0f, 0.05f,
                          0.020f, 0.046f, 0.038f, 0.036f, 0.046f, 0.018f, 0.048f, 0f },
                  10, TCopper, flatAround: true, tiles: new[] { TBrass, TCopper, TCopper, TBrass, TCopper, TBrass, TCopper, TBrass });
            // The ten-sided shell above has eight segments with alternating brass and copper
            // tiles; the rune ring at 0.0515 sits just beyond its maximum radius of 0.05.
            Runes(rdzen.Mesh, grip, Y, X, -0.010f, 0.0100f, 0.0515f, SRuneGold, 28);
            // Four crystals at 90° steps from 0.30 rad, tilted upward by 0.15 before normalisation
            // and rooted 0.042 from the centre.
            for (int k = 0; k < 4; k++)
            {
                double a = Math.PI * 2 * k / 4 + 0.30;
                V3 nn = P((float)Math.Cos(a), 0.150f, (float)Math.Sin(a)).N;
                Crystal(rdzen.Mesh, grip + nn * 0.042f, nn, 0.028f, 0.0075f, SGlow, twistDeg: 20f * k);
            }
            // Parts are added as core, outer ring, inner ring; SelfTest finds them by name, not by
            // position.
            w.Parts.Add(rdzen);

            // Pierścień zewnętrzny z nitami i kryształami.
            V3 axZ = new V3(0.28f, 1.0f, 0.12f).N;
            // Reference perpendicular chosen away from the axis, for Torus and Runes.
            V3 perpZ = Math.Abs(axZ.X) < 0.85f ? X : Y;
            Part pZ = new Part { Name = "MR956_PierscienZewn", Pivot = grip, Axis = axZ, Kind = 1 };
            // Copper torus (tube 0.0072) and a thinner brass torus on the same centre circle.
            Torus(pZ.Mesh, grip, axZ, perpZ, 0.078f, 0.0072f, 40, 14, TCopper);
            Torus(pZ.Mesh, grip, axZ, perpZ, 0.078f, 0.0036f, 36, 8, TBrass);
            // Rune ring at 0.0865, outside the copper tube's outer radius of 0.0852, spanning ±4.5
            // mm along the axis.
            Runes(pZ.Mesh, grip, axZ, perpZ, -0.0045f, 0.0045f, 0.0865f, SRuneGold, 36);
            for (int k = 0; k < 8; k++)
            {
                double a = Math.PI * 2 * k / 8;
                // u2 and v2 form an in-plane basis for placing rivets; 0.078 is the radius of the
                // torus centre circle.
                V3 u2 = (perpZ - axZ * V3.Dot(perpZ, axZ)).N;
                V3 v2 = V3.Cross(axZ, u2).N;
                V3 at = grip + u2 * ((float)Math.Cos(a) * 0.078f) + v2 * ((float)Math.Sin(a) * 0.078f);
                V3 outDir = (at - grip).N;
                // The rivet sits on the tube's outer surface (centre radius + tube), and every
                // second position also gets a crystal.
                Rivet(pZ.Mesh, at + outDir * 0.0072f, outDir, 0.0040f, TBrass);
                if (k % 2 == 0)
                    Crystal(pZ.Mesh, at + outDir * 0.0080f, outDir, 0.018f, 0.0048f, SGlow, twistDeg: 15f * k);
            }
            w.Parts.Add(pZ);

            // Pierścień wewnętrzny.
            V3 axW = new V3(0.18f, 0.22f, 1.0f).N;
            // Inner ring on an axis mostly along Z. Its dot product with axZ is about 0.36, inside
            // SelfTest's non-parallel limit of 0.85.
            V3 perpW = Math.Abs(axW.Y) < 0.85f ? Y : X;
            Part pW = new Part { Name = "MR956_PierscienWewn", Pivot = grip, Axis = axW, Kind = 1 };
            // Graphite torus of radius 0.062 and tube 0.0056; the rune ring at 0.0685 lies just
            // outside its outer radius of 0.0676.
            Torus(pW.Mesh, grip, axW, perpW, 0.062f, 0.0056f, 36, 12, TGraphite);
            Runes(pW.Mesh, grip, axW, perpW, -0.0036f, 0.0036f, 0.0685f, SRuneGold, 32);
            // Six copper rivets at 60° steps from 0.20 rad.
            for (int k = 0; k < 6; k++)
            {
                double a = Math.PI * 2 * k / 6 + 0.20;
                V3 u2 = (perpW - axW * V3.Dot(perpW, axW)).N;
                V3 v2 = V3.Cross(axW, u2).N;
                V3 at = grip + u2 * ((float)Math.Cos(a) * 0.062f) + v2 * ((float)Math.Sin(a) * 0.062f);
                V3 outDir = (at - grip).N;
                Rivet(pW.Mesh, at + outDir * 0.0056f, outDir, 0.0034f, TCopper);
            }
            w.Parts.Add(pW);
            // Called after all three parts are added.
            FinishHand(w);
            return w;
        }

        /// <summary>Przesuwa siatki części tak, by ich pivot leżał w początku układu.</summary>
        private static void FinishHand(WeaponModel w)
        {
            // Only part meshes move; Body stays in model coordinates. Each call moves the parts
            // again, since nothing records that it has already run.
            foreach (Part part in w.Parts) part.Mesh.Translate(-part.Pivot);
        }

        // === Młot Jötunów ===

        internal static WeaponModel MlotJotunow()
        {
            // Hammer along +X with the grip at the origin and Muzzle at the head (0.95). It has no
            // parts, so it needs no FinishHand call.
            WeaponModel w = new WeaponModel
            {
                Prefab = "MR_MlotJotunow", Space = 1, FollowRoot = false,
                IconFwd = X, IconUp = Y, IconAngle = 38f, Grip = P(0, 0, 0), Muzzle = P(0.95f, 0, 0)
            };
            MeshData m = w.Body;

            // Trzon zwężający się ku głowicy.
            List<V3> shaft = new List<V3>();
            // 13 points from 0 to 0.9 along X; the radius tapers from 0.028 to 0.022 by point
            // index.
            for (int i = 0; i <= 12; i++)
                shaft.Add(P(0.9f * i / 12f, 0f, 0f));
            Tube(m, shaft, 0.028f, 16, TWoodDark, true, false, 0.022f);

            // Owijka chwytu.
            List<V3> ring = new List<V3>();
            for (int i = 0; i <= 10; i++)
                ring.Add(P(0.02f + 0.14f * i / 10f, 0f, 0f));
            // Leather wrap from 0.02 to 0.16 with radius 0.031 down to 0.029, over the shaft.
            Tube(m, ring, 0.031f, 16, TLeather, true, false, 0.029f);

            // Głowica trzonu i okucia.
            Box(m, P(-0.020f, 0f, 0f), X, 0.030f, 0.036f, 0.036f, TIron, chamfer: 0.25f, side: Y);
            // Pommel and fittings: square-section boxes along X at −0.020, −0.010, 0.040, 0.160
            // and 0.720.
            Box(m, P(-0.010f, 0f, 0f), X, 0.012f, 0.040f, 0.040f, TBrass, chamfer: 0.30f, side: Y);
            Box(m, P(0.040f, 0f, 0f), X, 0.018f, 0.033f, 0.033f, TIron, chamfer: 0.25f, side: Y);
            Box(m, P(0.160f, 0f, 0f), X, 0.014f, 0.032f, 0.032f, TIron, chamfer: 0.25f, side: Y);
            Box(m, P(0.720f, 0f, 0f), X, 0.016f, 0.026f, 0.026f, TIron, chamfer: 0.25f, side: Y);

            // Kamienna głowica z żelaznymi obejmami, nitami i pasami run.
            Box(m, P(0.92f, 0f, 0f), Y, 0.22f, 0.13f, 0.16f, TGraphite, chamfer: 0.18f, side: X);
            // Head made of overlapping boxes around x 0.92: two graphite cores along Y, iron bands
            // at y ±0.16 and at the middle, a graphite block along Z, and end blocks along X at
            // 0.82 and 1.02.
            Box(m, P(0.92f, 0f, 0f), Y, 0.18f, 0.145f, 0.175f, TGraphite, chamfer: 0.22f, side: X);
            Box(m, P(0.92f, -0.16f, 0f), Y, 0.025f, 0.155f, 0.185f, TIron, chamfer: 0.2f, side: X);
            Box(m, P(0.92f, 0.16f, 0f), Y, 0.025f, 0.155f, 0.185f, TIron, chamfer: 0.2f, side: X);
            Box(m, P(0.92f, 0f, 0f), Y, 0.04f, 0.12f, 0.19f, TIron, chamfer: 0.15f, side: X);
            Box(m, P(0.92f, 0f, 0f), Z, 0.090f, 0.200f, 0.120f, TGraphite, chamfer: 0.25f, side: X);
            Box(m, P(1.02f, 0f, 0f), X, 0.040f, 0.100f, 0.120f, TGraphite, chamfer: 0.3f, side: Y);
            Box(m, P(0.82f, 0f, 0f), X, 0.04f, 0.1f, 0.120f, TGraphite, chamfer: 0.3f, side: Y);
            // Four brass rivets at the corners of the head's +Z side.
            Rivet(m, P(1.02f, -0.16f, 0.12f), Z, 0.012f, TBrass);
            Rivet(m, P(0.82f, -0.16f, 0.12f), Z, 0.012f, TBrass);
            Rivet(m, P(1.02f, 0.16f, 0.12f), Z, 0.012f, TBrass);
            Rivet(m, P(0.82f, 0.16f, 0.12f), Z, 0.012f, TBrass);
            // Two small elliptical rune rings (sx 1.4) about Y, centred on the head's ±Z sides at
            // z ±0.175.
            Runes(m, P(0.92f, 0f, 0.175f), Y, X,  -0.080f, 0.080f, 0.020f,
                  SRuneGold, 16, 1.4f);
            Runes(m, P(0.92f, 0f, -0.175f), Y, X,  -0.080f, 0.080f, 0.020f,
                  SRuneGold, 16, 1.4f);

            // Rzemienna pętla przy chwycie.
            Sweep(m, new[] { P(0.180f, 0f, 0.032f), P(0.080f, 0.04f, 0.040f), P(-0.020f, 0.02f, 0.020f) },
                  new[] { 0.008f }, new[] { 0.004f }, Chamfer(0.4f), TLeather, false, true, true, refSide: Y);

            return w;
        }

        /// <summary>
        /// Maps a prefab name to its builder; any other string, including null, returns null.
        /// SelfTest calls it for each name in Prefabs.
        /// </summary>
        internal static WeaponModel Build(string prefab)
        {
            if (prefab == "MR_Zadlo") return Zadlo();
            if (prefab == "MR_Szronnica") return Szronnica();
            if (prefab == "MR_Roj") return Roj();
            if (prefab == "MR_TarczaThurisaz") return Tarcza();
            if (prefab == "MR_Gromnica") return Gromnica();
            if (prefab == "MR_MlotJotunow") return MlotJotunow();
            return null;
        }

        // === Pociski ===

        /// <summary>Siatka pocisku skierowanego wzdłuż +Z.</summary>
        internal static MeshData Projectile(int kind)
        {
            // Each call builds a new mesh.
            MeshData m = new MeshData();
            V3 b = P(0, 0, 0);
            switch (kind)
            {
                // Kind 2: an ice ball with seven crystals.
                case 2: // Lodowy pocisk: kula z kryształami.
                {
                    Sphere(m, b, 0.070f, 12, 8, TIce);
                    // The fixed seed 77 makes every call produce the same crystal directions and
                    // sizes.
                    System.Random rng = new System.Random(77);
                    for (int i = 0; i < 7; i++)
                    {
                        // z is drawn from −0.3..0.7 instead of −0.5..0.5, which biases the
                        // crystals toward +Z.
                        V3 dir = P((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.3f).N;
                        // Each crystal starts 0.04 from the centre along its own direction.
                        Crystal(m, dir * 0.04f, dir, 0.09f + (float)rng.NextDouble() * 0.05f, 0.016f, TIce, twistDeg: (float)rng.NextDouble() * 60f);
                    }
                    break;
                }
                case 4: // Mosiężny bełt ze świecącym ogonem i grotem.
                {
                    // Kind 4: every profile value is multiplied by 2.75.
                    float sc4 = 2.75f;
                    // Brass shaft, then a flat-shaded glowing tail behind it and a glowing head
                    // cone in front.
                    Lathe(m, b, Z, X, new[] { -0.070f * sc4, 0f, -0.070f * sc4, 0.006f * sc4, 0.020f * sc4, 0.006f * sc4, 0.030f * sc4, 0.009f * sc4, 0.075f * sc4, 0f },
                          8, TBrass, smoothProfile: true);
                    Lathe(m, b, Z, X, new[] { -0.075f * sc4, 0f, -0.075f * sc4, 0.010f * sc4, -0.045f * sc4, 0.010f * sc4, -0.045f * sc4, 0f },
                          6, SGlow, flatAround: true);
                    Lathe(m, b, Z, X, new[] { 0.020f * sc4, 0f, 0.020f * sc4, 0.016f * sc4, 0.055f * sc4, 0.022f * sc4, 0.090f * sc4, 0f },
                          8, SGlow, flatAround: true);
                    break;
                }
                // Any other kind, including the 1 that SelfTest uses: a bone body, a chitin tail
                // and a glowing core, all scaled by 3.3.
                default: // Kościany pocisk z chitynowym ogonem i świecącym rdzeniem.
                {
                    float sc = 3.3f;
                    Lathe(m, b, Z, X, new[] { -0.16f * sc, 0f, -0.16f * sc, 0.01f * sc, -0.10f * sc, 0.014f * sc, 0f * sc, 0.011f * sc, 0.16f * sc, 0f },
                          10, TBone, smoothProfile: true);
                    Lathe(m, b, Z, X, new[] { -0.19f * sc, 0f, -0.19f * sc, 0.016f * sc, -0.12f * sc, 0.019f * sc, -0.10f * sc, 0.012f * sc, -0.10f * sc, 0f },
                          10, TChitin, smoothProfile: true);
                    Lathe(m, b, Z, X, new[] { -0.08f * sc, 0f, -0.08f * sc, 0.008f * sc, 0.04f * sc, 0.008f * sc, 0.10f * sc, 0.012f * sc, 0.18f * sc, 0f },
                          8, SGlow, flatAround: true);
                    break;
                }
            }
            return m;
        }

        // === Weryfikacja geometryczna ===

        internal static readonly string[] TileNames =
        {
            "zelazo", "grafit", "drewno_ciemne", "drewno_jasne", "skora", "skora_niebieska", "mosiadz", "miedz", "chityna", "kosc", "lod", "czarny_metal", "pas_run_zloty", "pas_run_lodowy", "pas_run_zarowy", "zar"
        };

        /// <summary>
        /// Names that SelfTest builds; Build handles each of them.
        /// </summary>
        internal static readonly string[] Prefabs =
        {
            "MR_Zadlo", "MR_Szronnica", "MR_TarczaThurisaz", "MR_Roj", "MR_Gromnica", "MR_MlotJotunow"
        };

        /// <summary>Odległość punktu od trójkąta (metoda Eberly'ego).</summary>
        internal static float PointTri(V3 p, V3 a, V3 b, V3 c)
        {
            // Closest point found by regions. The tests below go through vertex a, vertex b, edge
            // ab, vertex c, edge ac, edge bc and finally the interior, and return the distance for
            // the first region that contains the projection of p.
            V3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = V3.Dot(ab, ap), d2 = V3.Dot(ac, ap);
            // p lies behind a with respect to both edges that leave a.
            if (d1 <= 0f && d2 <= 0f) return (p - a).Len;
            V3 bp = p - b;
            float d3 = V3.Dot(ab, bp), d4 = V3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return (p - b).Len;
            float vc = d1 * d4 - d3 * d2;
            // vc ≤ 0 and p lies between a and b along ab: the closest point is on edge ab at
            // parameter v.
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) { float v = d1 / (d1 - d3); return (p - (a + ab * v)).Len; }
            V3 cp = p - c;
            float d5 = V3.Dot(ab, cp), d6 = V3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return (p - c).Len;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) { float w = d2 / (d2 - d6); return (p - (a + ac * w)).Len; }
            float va = d3 * d6 - d5 * d4;
            // Edge bc region, with parameter w measured from b toward c.
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
            {
                float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return (p - (b + (c - b) * w)).Len;
            }
            // Interior: barycentric weights come from the three region determinants, and the
            // distance is then taken along the plane normal.
            float s = 1f / (va + vb + vc), v2 = vb * s, w2 = vc * s;
            return (p - (a + ab * v2 + ac * w2)).Len;
        }

        /// <summary>Liczy trójkąty pasów run, na których runy są czytelne (ok) albo lustrzane (mirrored).</summary>
        internal static void RuneChirality(MeshData m, out int ok, out int mirrored)
        {
            // Only triangles are counted; vertices not used by any triangle have no effect.
            ok = 0; mirrored = 0;
            float vLo, vHi, tu0, tu1, tv;
            // vLo is the top of SRuneGold and vHi the bottom of SRuneEmber, so the v window covers
            // strips 12–14 and excludes SGlow.
            TileRect(SRuneGold, out tu0, out vLo, out tu1, out tv);
            TileRect(SRuneEmber, out tu0, out tv, out tu1, out vHi);
            for (int i = 0; i + 2 < m.Tri.Count; i += 3)
            {
                int a = m.Tri[i], b = m.Tri[i + 1], c = m.Tri[i + 2];
                // Only the first vertex's v decides whether a triangle counts as lying on a rune
                // strip.
                if (m.Vv[a] < vLo - 1e-5f || m.Vv[a] > vHi + 1e-5f) continue;
                V3 e1 = m.Pos[b] - m.Pos[a], e2 = m.Pos[c] - m.Pos[a];
                float duu = m.U[b] - m.U[a], duv = m.Vv[b] - m.Vv[a], dU = m.U[c] - m.U[a], dv = m.Vv[c] - m.Vv[a];
                // den is the UV-space determinant; near zero means the triangle's UVs are
                // collinear, and it is skipped.
                float den = duu * dv - dU * duv;
                if (Math.Abs(den) < 1e-12f) continue;
                // E and V are the surface directions in which u and v increase, solved from the
                // edge vectors and their UV differences.
                V3 E = (e1 * dv - e2 * duv) * (1f / den), V = (e2 * duu - e1 * dU) * (1f / den);
                // u and v form a basis of the triangle's plane around n1 = −(winding normal). The
                // helper axis is +Y unless the normal is close to Y.
                V3 cr = V3.Cross(e1, e2).N, n1 = -cr, u = V3.Cross(Math.Abs(cr.Y) < 0.9f ? new V3(0f, 1f, 0f) : new V3(1f, 0f, 0f), n1).N, v = V3.Cross(n1, u);
                // A positive determinant of E and V in that basis counts as readable and anything
                // else as mirrored, so flipping either the winding or u flips the verdict.
                if (V3.Dot(E, u) * V3.Dot(V, v) - V3.Dot(E, v) * V3.Dot(V, u) > 0f) ok++;
                else mirrored++;
            }
        }

        /// <summary>Najmniejsza odległość punktu od trójkątów siatek przesuniętych o offs.</summary>
        private static float MinDist(V3 p, IList<MeshData> ms, IList<V3> offs)
        {
            // 9 m stands for "nothing near"; with no triangles it is also the result.
            float best = 9f;
            for (int mi = 0; mi < ms.Count; mi++)
            {
                MeshData m = ms[mi]; V3 off = offs[mi];
                // Brute force over every triangle of every mesh, each shifted by its part offset.
                for (int i = 0; i + 2 < m.Tri.Count; i += 3)
                {
                    float d = PointTri(p, m.Pos[m.Tri[i]] + off, m.Pos[m.Tri[i + 1]] + off, m.Pos[m.Tri[i + 2]] + off);
                    if (d < best) best = d;
                }
            }
            return best;
        }

        /// <summary>Sprawdza, że karwasz nie wchodzi w przedramię i otacza je bez dziur.</summary>
        private static void ArmCheck(string nm, IList<MeshData> ms, IList<V3> offs, Action<bool, string> T, float tFrom, float tTo)
        {
            // Samples the forearm's elliptical surface (ArmHalfY along U, ArmHalfZ along W) every
            // 0.025 in t and at 16 angles.
            ArmFrame f = Arm();
            int vis = 0, bare = 0; float worst = 9f;
            // The 0.0001 slack keeps tTo itself in the loop despite float accumulation: 0, 0.025 …
            // 0.125 gives six stations and 96 samples.
            for (float tt = tFrom; tt <= tTo + 0.0001f; tt += 0.025f)
            {
                V3 org = f.O + f.A * tt;
                for (int k = 0; k < 16; k++)
                {
                    double ang = Math.PI * 2 * k / 16;
                    V3 dn = f.U * (float)Math.Cos(ang) + f.W * (float)Math.Sin(ang);
                    V3 pt = org + f.U * ((float)Math.Cos(ang) * ArmHalfY(tt)) + f.W * ((float)Math.Sin(ang) * ArmHalfZ(tt));
                    float d = MinDist(pt, ms, offs);
                    if (d < worst) worst = d;
                    // A surface sample within 2.5 mm of any triangle counts as a collision.
                    if (d < 0.0025f) vis++;
                    bool outside = false;
                    // Probes go 6 mm outward along the sample's angle direction and continue in 4
                    // mm steps up to 30 mm. If none comes within 6 mm of the mesh, the sample
                    // counts as uncovered.
                    for (float s = 0.006f; s <= 0.030f && !outside; s += 0.004f)
                        if (MinDist(pt + dn.N * s, ms, offs) < 0.006f) outside = true;
                    if (!outside) bare++;
                }
            }
            // Two checks: no collisions, and no uncovered samples.
            T(vis == 0, nm + ": karwasz nie wchodzi w przedramię (najmniej " + worst.ToString("0.0000") + " m, kolizji " + vis + ")");
            T(bare == 0, nm + ": karwasz otacza przedramię dookoła (dziur " + bare + ")");
        }

        /// <summary>
        /// Builds every model and projectile and runs all checks. It returns true when all pass;
        /// otherwise it returns false, with the first failing message in detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            int n = 0;
            string bad = null;
            // T counts every check and keeps only the message of the first one that fails.
            Action<bool, string> T = (ok, what) => { n++; if (!ok && bad == null) bad = what; };

            List<WeaponModel> models = new List<WeaponModel>();
            foreach (string prefab in Prefabs) models.Add(Build(prefab));
            // Requires exactly six models, none of them null.
            T(models.Count == 6 && models.TrueForAll(x => x != null), "6 modeli");

            HashSet<string> sizes = new HashSet<string>();
            foreach (WeaponModel w in models)
            {
                if (w == null) continue;
                string pn = w.Prefab;
                int tris = w.TotalTris, verts = w.TotalVerts;
                // Each model's totals must stay within 1500–30000 triangles and below 65000
                // vertices.
                T(tris >= 1500 && tris <= 30000, pn + ": trójkąty " + tris);
                T(verts > 0 && verts < 65000, pn + ": wierzchołki " + verts);

                // Wszystkie części razem, w położeniu ich pivotów.
                List<MeshData> all = new List<MeshData> { w.Body };
                // Body at zero offset and each part at its pivot, which undoes FinishHand for the
                // distance checks below.
                List<V3> offs = new List<V3> { P(0, 0, 0) };
                foreach (Part part in w.Parts) { all.Add(part.Mesh); offs.Add(part.Pivot); }

                // badV collects bad normals, NaN positions and winding mismatches; bad2I counts
                // triangles with out-of-range indices.
                int badV = 0, badUv = 0, bad2I = 0, degen = 0, tri = 0;
                foreach (MeshData mm in all)
                {
                    for (int i = 0; i < mm.VertexCount; i++)
                    {
                        V3 nm = mm.Nor[i];
                        float l = nm.Len;
                        // Normals must have unit length within 1 %.
                        if (float.IsNaN(l) || Math.Abs(l - 1f) > 0.01f) badV++;
                        float u = mm.U[i], v = mm.Vv[i];
                        // Every u and v must lie inside 0..1.
                        if (float.IsNaN(u) || float.IsNaN(v) || u < 0f || u > 1f || v < 0f || v > 1f) badUv++;
                        V3 p = mm.Pos[i];
                        if (float.IsNaN(p.X + p.Y + p.Z)) badV++;
                    }
                    for (int i = 0; i + 2 < mm.Tri.Count; i += 3)
                    {
                        int a = mm.Tri[i], b = mm.Tri[i + 1], c = mm.Tri[i + 2];
                        // An invalid index skips the triangle, so it is neither counted nor
                        // winding-checked.
                        if (a < 0 || b < 0 || c < 0 || a >= mm.VertexCount || b >= mm.VertexCount || c >= mm.VertexCount) { bad2I++; continue; }
                        tri++;
                        // Nawinięcie trójkąta musi zgadzać się z normalnymi jego wierzchołków.
                        V3 fn = V3.Cross(mm.Pos[b] - mm.Pos[a], mm.Pos[c] - mm.Pos[a]);
                        // Triangles with near-zero area are counted separately and not
                        // winding-checked.
                        if (fn.Len < 1e-12f) { degen++; continue; }
                        V3 nrm = mm.Nor[a] + mm.Nor[b] + mm.Nor[c];
                        // The triangle's winding normal must lie within 90° of the sum of its
                        // vertex normals.
                        if (V3.Dot(fn, nrm) < 0f) badV++;
                    }
                }
                T(bad2I == 0, pn + ": indeksy");
                T(badUv == 0, pn + ": UV poza atlasem " + badUv);
                T(badV == 0, pn + ": normalne/nawinięcie niezgodne " + badV);
                // Fewer than 5 % may be degenerate. The division is integer, so with 100 triangles
                // at most 4 are allowed.
                T(degen < tri / 20, pn + ": zdegenerowane " + degen + "/" + tri);

                // Runy muszą być czytelne, nie lustrzane.
                int okR = 0, badR = 0;
                foreach (MeshData mm in all)
                {
                    int o1, o2;
                    // RuneChirality is run per mesh, in each mesh's own coordinates.
                    RuneChirality(mm, out o1, out o2);
                    okR += o1; badR += o2;
                }
                // At least one rune triangle must exist across all meshes, and none may be
                // mirrored.
                T(okR > 0 && badR == 0, pn + ": runy czytelne, nie lustrzane (" + okR + "/" + badR + ")");

                // Obrys całego modelu.
                V3 root_cent, root_max;
                // Body's bounds are merged with each part's bounds shifted by its pivot; root_cent
                // ends up as the minimum corner and root_max as the maximum.
                w.Body.Bounds(out root_cent, out root_max);
                foreach (Part part in w.Parts)
                {
                    V3 cent, mx; part.Mesh.Bounds(out cent, out mx);
                    cent += part.Pivot; mx += part.Pivot;
                    if (cent.X < root_cent.X) root_cent.X = cent.X;
                    if (cent.Y < root_cent.Y) root_cent.Y = cent.Y;
                    if (cent.Z < root_cent.Z) root_cent.Z = cent.Z;
                    if (mx.X > root_max.X) root_max.X = mx.X;
                    if (mx.Y > root_max.Y) root_max.Y = mx.Y;
                    if (mx.Z > root_max.Z) root_max.Z = mx.Z;
                }
                // The extents rounded to centimetres form a key; the final check needs six
                // distinct keys.
                sizes.Add(Math.Round(root_max.X - root_cent.X, 2) + "/" + Math.Round(root_max.Y - root_cent.Y, 2) + "/" + Math.Round(root_max.Z - root_cent.Z, 2));

                // Parts are picked by Kind (2 recoil, 1 spinning, 3 cuff); Find returns null when
                // none matches.
                Part rod = w.Parts.Find(p => p.Kind == 2);
                Part orb = w.Parts.Find(p => p.Kind == 1);
                Part cuf = w.Parts.Find(p => p.Kind == 3);
                if (pn == "MR_Zadlo")
                {
                    T(w.Space == SpaceHand && !w.FollowRoot, pn + ": układ dłoni (RightHand_Attach)");
                    T(cuf != null && cuf.Name == "MR956_Karwasz" && rod != null && rod.Name == "MR956_Lufa",
                      pn + ": karwasz idzie za przedramieniem, żuwaczki z odrzutem");
                    // Zadlo must span 0.38–0.62 in X, reaching back past −0.24 and forward past
                    // 0.16.
                    T(root_max.X - root_cent.X > 0.38f && root_max.X - root_cent.X < 0.62f && root_cent.X < -0.24f && root_max.X > 0.16f,
                      pn + ": rękawica od łokcia za kostki (" + root_cent.X + ".." + root_max.X + ")");
                    T(root_max.Z - root_cent.Z < 0.30f && root_max.Y - root_cent.Y < 0.30f, pn + ": zwarta bryła na ręce (bez kolby)");
                    // The body must come within 2 cm of the origin, where the fist rod is.
                    T(MinDist(P(0, 0, 0), new List<MeshData> { w.Body }, new List<V3> { P(0, 0, 0) }) < 0.02f,
                      pn + ": drążek w zaciśniętej pięści");

                    int miss = 0; string first = "";
                    if (rod != null)
                    {
                        V3 cb, cm; rod.Mesh.Bounds(out cb, out cm);
                        T(cm.X + rod.Pivot.X > 0.16f && V3.Dot(rod.Axis, X) > 0.99f,
                          pn + ": żądło i żuwaczki wystają przed kostki, odrzut wzdłuż ręki");
                    }
                    if (cuf != null) ArmCheck(pn, new List<MeshData> { cuf.Mesh }, new List<V3> { cuf.Pivot }, T, 0.000f, 0.125f);
                    // Samples the hand surface for x from −0.100 to −0.050 at 30° steps. Angles
                    // with cos < −0.2 (120°–240°, the −Y side) are skipped, leaving seven per x.
                    for (float x = -0.100f; x <= -0.050f; x += 0.01f)
                        for (int k = 0; k < 12; k++)
                        {
                            double a = Math.PI * 2 * k / 12;
                            if (Math.Cos(a) < -0.2) continue;
                            // Any body triangle within 2 mm of a sample counts as a miss; the
                            // message names the first one.
                            if (MinDist(P(x, HandC.Y + (float)Math.Cos(a) * HandHalfY, HandC.Z + (float)Math.Sin(a) * HandHalfZ),
                                        new List<MeshData> { w.Body }, new List<V3> { P(0, 0, 0) }) < 0.002f)
                            { miss++; if (first.Length == 0) first = " np. x=" + x.ToString("0.00") + " kąt " + (k * 30); }
                        }
                    T(miss == 0, pn + ": płyty nie wchodzą w dłoń (" + miss + first + ")");
                }
                else if (pn == "MR_Roj")
                {
                    T(w.Space == SpaceHand && w.FollowRoot, pn + ": cały karwasz idzie za przedramieniem");
                    // The spinning part's axis must point against Arm().A, with a dot product
                    // below −0.98.
                    T(orb != null && orb.Name == "MR956_Lufy" && V3.Dot(orb.Axis, Arm().A) < -0.98f,
                      pn + ": wirujący pierścień, oś do przodu wzdłuż ręki");
                    if (orb != null)
                    {
                        V3 b, m; orb.Mesh.Bounds(out b, out m);
                        // The ring part's largest extent in Y or Z must lie between 0.12 and 0.18.
                        float sp = Math.Max(m.Y - b.Y, m.Z - b.Z);
                        T(sp > 0.12f && sp < 0.18f, pn + ": pierścień ~14 cm wokół dłoni (" + sp + ")");
                        // The pivot must sit more than 4 cm ahead of the wrist in X and within 4
                        // cm of the arm axis along U. With ac at t = −0.095, pivot X ≈ −0.105 +
                        // 0.095·0.9915 ≈ −0.011.
                        float axial = Math.Abs(V3.Dot(orb.Pivot - Wrist, Arm().U));
                        T(orb.Pivot.X > Wrist.X + 0.04f && axial < 0.04f, pn + ": pierścień przed nadgarstkiem, w osi ręki ku kostkom (u=" + axial.ToString("0.000") + ")");
                    }
                    T(root_max.X - root_cent.X > 0.25f && root_max.X - root_cent.X < 0.45f && root_max.Z - root_cent.Z < 0.30f,
                      pn + ": naręczny – bez kolby i luf gatlinga (" + (root_max.X - root_cent.X) + ")");
                    List<MeshData> cm = new List<MeshData> { w.Body }; List<V3> op = new List<V3> { P(0, 0, 0) };
                    // For Roj the cuff is part of Body, so Body is tested at zero offset.
                    ArmCheck(pn, cm, op, T, 0.000f, 0.125f);
                    if (orb != null)
                    {
                        // Najmniejszy promień wieńca wokół osi ręki musi przekraczać grubość dłoni.
                        float atPx = 9f; V3 uw = Arm().U, vw = Arm().W;
                        // Smallest radius of any ring vertex around the pivot in the U–W plane,
                        // ignoring those within 2.2 cm (the hub). It must exceed max(HandHalfY,
                        // HandHalfZ) + 0.002 = 0.059.
                        for (int vi = 0; vi < orb.Mesh.VertexCount; vi++)
                        {
                            V3 vp = orb.Mesh.Pos[vi];
                            float du = V3.Dot(vp, uw), dv = V3.Dot(vp, vw);
                            float r = (float)Math.Sqrt(du * du + dv * dv);
                            if (r > 0.022f && r < atPx) atPx = r;
                        }
                        float rim = Math.Max(HandHalfY, HandHalfZ) + 0.002f;
                        T(atPx > rim, pn + ": prześwit wieńca wokół dłoni (" + atPx.ToString("0.000") + " > " + rim.ToString("0.000") + ")");
                    }
                }
                else if (pn == "MR_Szronnica")
                {
                    T(w.Space == SpaceHand && !w.FollowRoot, pn + ": układ dłoni (jak kostur z gry)");
                    // Staff length in Z must be 1.45–1.95, with its ends below −0.50 and above
                    // 0.95.
                    float len = root_max.Z - root_cent.Z;
                    T(len > 1.45f && len < 1.95f && root_cent.Z < -0.50f && root_max.Z > 0.95f,
                      pn + ": berło wzdłuż +Z jak kostur gry (" + root_cent.Z + ".." + root_max.Z + ")");
                    T(root_max.X - root_cent.X < 0.24f && root_max.Y - root_cent.Y < 0.24f, pn + ": smukłe, bez kolby i spustu");
                    // The nearest body surface must lie 1.2–3 cm from the origin, which measures
                    // the grip radius.
                    float wrap = MinDist(P(0, 0, 0), new List<MeshData> { w.Body }, new List<V3> { P(0, 0, 0) });
                    T(wrap > 0.012f && wrap < 0.030f, pn + ": drzewce w dłoni (promień chwytu " + wrap + ")");
                    T(rod != null && V3.Dot(rod.Axis, Z) > 0.99f && rod.Pivot.Z > 0.6f,
                      pn + ": głowica z koroną kryształów odskakuje wzdłuż drzewca");
                    // Crystals are counted on the parts and on the model; Szronnica records ten on
                    // its head part.
                    int crystals = 0;
                    foreach (Part pt in w.Parts) crystals += pt.Crystals;
                    crystals += w.Crystals;
                    T(crystals >= 9, pn + ": korona z co najmniej 9 kryształów (" + crystals + ")");
                }
                else if (pn == "MR_Gromnica")
                {
                    T(w.Space == SpaceHand && !w.FollowRoot, pn + ": układ dłoni, kula unosi się z dłonią (nie za przedramieniem)");
                    // Gromnica has a tighter window of 5000–9000 triangles than the general check.
                    T(tris >= 5000 && tris <= 9000, pn + ": trójkąty 5–9 tys. (" + tris + ")");
                    int rings = 0; foreach (Part pt in w.Parts) if (pt.Kind == 1) rings++;
                    T(rings >= 3, pn + ": rdzeń i dwa przeciwbieżne pierścienie (" + rings + ")");
                    T(w.Parts.Exists(p => p.Name == "MR956_PierscienZewn") && w.Parts.Exists(p => p.Name == "MR956_PierscienWewn")
                      && w.Parts.Exists(p => p.Name == "MR956_Rdzen"), pn + ": części rdzenia i pierścieni");
                    // Muzzle must lie within X 0.16–0.26 and Y −0.14..0.02; the builder puts it at
                    // (0.215, −0.06).
                    T(w.Muzzle.X >= 0.16f && w.Muzzle.X <= 0.26f && w.Muzzle.Y < 0.02f && w.Muzzle.Y > -0.14f,
                      pn + ": wylot na kuli przed/nad dłonią (" + w.Muzzle.X + "," + w.Muzzle.Y + ")");
                    T(root_max.X - root_cent.X < 0.42f && root_max.Y - root_cent.Y < 0.36f && root_max.Z - root_cent.Z < 0.36f,
                      pn + ": zwarta kula, bez lufy ani kolby");
                    // Nothing may lie within 4 cm of the origin; all parts are included here.
                    T(MinDist(P(0, 0, 0), all, offs) > 0.040f, pn + ": brak rękojeści w pięści — kula unosi się");
                    V3 ra = w.Parts.Find(p => p.Name == "MR956_PierscienZewn").Axis, rb = w.Parts.Find(p => p.Name == "MR956_PierscienWewn").Axis;
                    // Ring axes must differ, with |dot| below 0.85.
                    T(Math.Abs(V3.Dot(ra.N, rb.N)) < 0.85f, pn + ": osie pierścieni nie są równoległe (żyroskop)");
                }
                else if (pn == "MR_MlotJotunow")
                {
                    T(w.Space == SpaceHand && !w.FollowRoot, pn + ": układ dłoni, trzon w chwycie");
                    // The hammer must span 0.85–1.25 in X and start after −0.2.
                    T(root_max.X - root_cent.X > 0.85f && root_max.X - root_cent.X < 1.25f && root_cent.X > -0.2f && root_max.X > 0.85f,
                      pn + ": trzon wzdłuż +X, głowica ~0,9 m (" + root_cent.X + ".." + root_max.X + ")");
                    T(root_max.Y - root_cent.Y > 0.22f && root_max.Z - root_cent.Z > 0.22f, pn + ": surowa kamienna głowica szersza niż trzon");
                    T(MinDist(P(0, 0, 0), new List<MeshData> { w.Body }, new List<V3> { P(0, 0, 0) }) < 0.040f,
                      pn + ": dębowy trzon w zaciśniętej pięści");
                }
                else
                {
                    // Any model not named above is checked as the shield.
                    T(w.Space == SpaceShield, pn + ": układ tarczy z gry");
                    // Shield width must be 1.28 ± 0.12, with its vertical centre at 0.535 ± 0.03.
                    T(Math.Abs(root_max.X - root_cent.X - 1.28f) < 0.12f && Math.Abs((root_cent.Y + root_max.Y) * 0.5f - 0.535f) < 0.03f,
                      pn + ": tarcza ~ średnica i środek jak z gry");
                    // The boss must reach past z 0.15 in front, and the handle past −0.07 behind.
                    T(root_max.Z > 0.15f && root_cent.Z < -0.07f, pn + ": guz z przodu (+Z), uchwyt z tyłu (−Z)");
                }
            }

            // Każdy model ma inną sylwetkę.
            T(sizes.Count == 6, "sześć różnych sylwetek");
            // Projectile kinds 1 (the default branch), 2 and 4, each with a minimum triangle
            // count.
            MeshData p1 = Projectile(1), p2 = Projectile(2), p3 = Projectile(4);
            T(p1.TriCount > 40 && p2.TriCount > 100 && p3.TriCount > 20, "pociski z własnych siatek");
            T(TileNames.Length == TileCount, "nazwy kafli");
            // Each tile rectangle must lie inside the atlas and have positive width and height.
            for (int k = 0; k < TileCount; k++)
            {
                float a, b, c, d;
                TileRect(k, out a, out b, out c, out d);
                T(a >= 0f && b >= 0f && c <= 1f && d <= 1f && c > a && d > b, "kafel " + k);
            }

            // When everything passes, detail reports how many checks ran.
            detail = bad == null ? "OK " + n : bad;
            return bad == null;
        }
    }
}
