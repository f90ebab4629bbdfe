/*
 * Builds and checks procedural meshes for a menhir: one body mesh with an octagonal stone base, a
 * gold collar, three helical graphite columns with gold bands and a gold cap, plus a notched ring
 * tube and a four-sided bipyramid crystal. Every builder appends vertices to a Part through V and
 * adds triangles through Tri, which fixes the winding from an outward hint. Tinted then bakes
 * per-submesh colours into vertex RGB. Check and SelfTest validate the geometry and the
 * pool-driven animation curves, which map a pool of 0..300 to ring speed and crystal brightness,
 * bob, alpha and glow. ToObj writes all three parts as one OBJ text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    // Szkic mesha menhiru: baza, obręcz, trzy skręcone kolumny i czapa w jednym meshu,
    // osobno pierścień z nacięciami i kryształ.
    internal static class MagiaMenhirGeom930
    {
        /// <summary>
        /// Indices into Part.Sub. The same stone, gold, graphite order is used by Tints and by the
        /// material names in ToObj.
        /// </summary>
        internal const int SubStone = 0, SubGold = 1, SubGraphite = 2;

        /// <summary>
        /// SelfTest fails unless this scale is 0.5.
        /// </summary>
        internal const float S = 0.5f;
        /// <summary>
        /// The base octagon's corner vertices lie on radius 0.375 at y = 0 and on 0.34 at BaseTop.
        /// Its flat faces sit closer to the axis, so the body stays inside SelfTest's 0.376 bound.
        /// </summary>
        internal const float BaseR0 = 0.375f, BaseR1 = 0.34f;
        internal const float BaseTop = 0.175f;                           // linia bazy
        internal const float CollarR0 = 0.275f, CollarR1 = 0.25f;
        internal const float CollarTop = 0.25f;
        /// <summary>
        /// ColY0 is 0.01 below CollarTop and ColY1 is 0.02 above CapY0, so each column's capped
        /// ends lie inside the collar and the cap.
        /// </summary>
        internal const float ColY0 = 0.24f, ColY1 = 1.71f;
        internal const float ColHelixR0 = 0.100f, ColHelixR1 = 0.085f;
        internal const float ColR0 = 0.080f, ColR1 = 0.0725f;
        /// <summary>
        /// Radians of helix turn per metre of height. Over the 1.47 m column span this gives 3.8 ×
        /// 1.47 ≈ 5.59 rad, about 320°.
        /// </summary>
        internal const float ColTwist = 3.8f;
        internal const int ColPts = 40, ColSeg = 14;
        internal const int ColCount = 3;
        internal const float CapY0 = 1.69f, CapY1 = 1.75f;               // szczyt menhiru ma 1,75 m
        internal const float CapR0 = 0.18f, CapR1 = 0.15f;

        internal const float RingY = 2.025f;
        internal const float RingR = 0.31f, RingTube = 0.045f / 2f;
        internal const float RingTiltDeg = 14.30f;
        internal const int RingPts = 48, RingSeg = 10;
        /// <summary>
        /// With 48 ring segments and 24 cells, each cell spans two segments. Every third cell (0,
        /// 3, …, 21) goes to the stone submesh.
        /// </summary>
        internal const int RingNotchEvery = 3, RingNotchCells = 24;   // każda trzecia z 24 podziałek wycięta w okrążeniu

        /// <summary>
        /// The crystal reaches ±0.19 in Y from its centre and 0.10 out from the axis.
        /// </summary>
        internal const float CrystalR = 0.10f, CrystalH = 0.19f;
        internal const float HaloScale = 0.95f;

        internal const float ColliderBaseHalf = 0.375f, ColliderBaseH = 0.25f;
        internal const float ColliderCapsR = 0.225f, ColliderCapsY0 = 0.25f, ColliderCapsY1 = 1.75f;

        internal const float SparkY = 1.0f;                  // punkt startu
        internal const float SparkR = 0.400f;
        internal const float SparkSize = 0.0525f;
        internal const float PourFxY = 0.65f;

        internal const float TopY = 2.2400002f;

        // Wypełnienie puli 0..1 (pełna pula = 300).
        internal static float Fill(float pool)
        {
            // Divides the cleaned pool by 300 and clamps the result to 0..1. For example, pool 150
            // gives 0.5, 450 gives 1 and −20 gives 0.
            return Math.Max(0f, Math.Min(1f, MagiaRules930.Clean(pool) / 300f));
        }

        // Pierścień stoi przy pustej puli i obraca się szybciej z pulą.
        internal static float RingSpeedDeg(float pool) { return 24f * Fill(pool); }

        /// <summary>
        /// Linear from 0.35 at an empty pool to 1.0 at a full one. Pool 150 gives 0.35 + 0.65 × 0.5
        /// = 0.675.
        /// </summary>
        internal static float CrystalBright(float pool) { return 0.35f + 0.65f * Fill(pool); }

        /// <summary>
        /// Bob amplitude grows from 0 to 0.025 with the pool.
        /// </summary>
        internal static float CrystalBob(float pool) { return 0.025f * Fill(pool); }

        internal static float[] CrystalRgb(int mode)
        {
            // Cleaned mode 1 picks yellow and any other value red. The shared static arrays
            // themselves are returned, so writing into the result changes them for every caller.
            return MagiaRules930.CleanMode(mode) == 1 ? CrystalYellow : CrystalRed;
        }

        /// <summary>
        /// Alpha runs from 0.55 to 0.95 with the pool. The glow below runs from 0.45 to 0.90.
        /// </summary>
        internal static float CrystalAlpha(float pool) { return 0.55f + 0.4f * Fill(pool); }

        internal static float CrystalGlow(float pool) { return 0.45f + 0.45f * Fill(pool); }

        /// <summary>
        /// Returns the arc length from the seam to division s on a circle of radius r. U therefore
        /// grows in metres, not in 0..1. Example: s = 7, seg = 14, r = 0.08 gives 2π × 0.08 × 7 /
        /// 14 ≈ 0.251.
        /// </summary>
        internal static float UvAround(int s, int seg, float r) { return (float)(2.0 * Math.PI * r * s / seg); }

        /// <summary>
        /// Places column k on a helix: its angle is offset by 2πk/3 and turns 3.8 rad per unit of
        /// y, and its radius shrinks linearly from 0.100 to 0.085 over the column span. Example: k
        /// = 0 at y = 0.24 gives angle 0.912 rad and radius 0.100, so the point is (0.061, 0.24,
        /// 0.079).
        /// </summary>
        static V3 HelixPoint(int k, float y)
        {
            float u = (y - ColY0) / (ColY1 - ColY0);
            double th = Math.PI * 2.0 * k / ColCount + y * ColTwist;
            float rad = ColHelixR0 + (ColHelixR1 - ColHelixR0) * u;
            return new V3(rad * (float)Math.Cos(th), y, rad * (float)Math.Sin(th));
        }

        /// <summary>
        /// RGB multipliers that Tinted applies to each vertex's shade. WhiteTint leaves the shade
        /// unchanged in all three channels.
        /// </summary>
        internal static readonly float[] StoneTint = { 0.92f, 0.92f, 0.94f };
        internal static readonly float[] GoldTint = { 0.70f, 0.52f, 0.22f };
        internal static readonly float[] GraphiteTint = { 0.30f, 0.31f, 0.33f };
        internal static readonly float[] WhiteTint = { 1f, 1f, 1f };
        internal static readonly float[] CrystalRed = { 1f, 0.12f, 0.08f };
        internal static readonly float[] CrystalYellow = { 1f, 0.82f, 0.10f };

        internal struct V3
        {
            public float X, Y, Z;

            public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

            public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
            public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
            public static V3 operator *(V3 a, float k) { return new V3(a.X * k, a.Y * k, a.Z * k); }

            public static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

            public static V3 Cross(V3 a, V3 b)
            {
                return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            }

            public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }

            public V3 Norm
            {
                get
                {
                    float l = Len;
                    // Below 1e-8 length it returns straight up instead of dividing by nearly zero.
                    return l > 1e-8f ? this * (1f / l) : new V3(0f, 1f, 0f);
                }
            }
        }

        /// <summary>
        /// Holds vertex attributes as flat parallel lists (3 floats per position and normal, 2 per
        /// UV, 1 shade) and three index lists, one per submesh. Rgb stays empty except in Parts
        /// built by Tinted.
        /// </summary>
        internal sealed class Part
        {
            public string Name;
            public readonly List<float> P = new List<float>(), N = new List<float>();
            public readonly List<float> UV = new List<float>(), Col = new List<float>();
            public readonly List<int>[] Sub = { new List<int>(), new List<int>(), new List<int>() };
            public readonly List<float> Rgb = new List<float>(); // barwa na wierzchołek, w komponentach [0..3*VCount)
            public int VCount { get { return P.Count / 3; } }
            public int TriCount { get { int n = 0; foreach (List<int> l in Sub) n += l.Count / 3; return n; } }

            /// <summary>
            /// Appends one vertex and returns its index. It never reuses an existing vertex, so
            /// flat faces and seams get their own copies with their own normals and UVs.
            /// </summary>
            internal int V(V3 p, V3 n, float u, float v, float shade = 1f)
            {
                P.Add(p.X); P.Add(p.Y); P.Add(p.Z);
                N.Add(n.X); N.Add(n.Y); N.Add(n.Z);
                UV.Add(u); UV.Add(v);
                Col.Add(shade);
                return VCount - 1;
            }

            /// <summary>
            /// Keeps the triangle's face normal (b−a)×(c−a) on the same side as the outward hint by
            /// swapping b and c when their dot product is negative. A zero dot keeps the given
            /// order.
            /// </summary>
            internal void Tri(int sub, int a, int b, int c, V3 outward)
            {
                V3 pa = At(a), pb = At(b), pc = At(c);
                if (V3.Dot(V3.Cross(pb - pa, pc - pa), outward) < 0f)
                {
                    int t = b; b = c; c = t;
                }
                Sub[sub].Add(a); Sub[sub].Add(b); Sub[sub].Add(c);
            }

            internal V3 At(int i) { return new V3(P[i * 3], P[i * 3 + 1], P[i * 3 + 2]); }
        }

        /// <summary>
        /// Stacks the body parts in height order into one Part. The base uses shade 0.62 to darken
        /// stone against the other parts at 1. Neither the base nor the collar gets a bottom fan;
        /// only the cap is closed at both ends.
        /// </summary>
        internal static Part Body()
        {
            Part m = new Part { Name = "MR_MenhirSplot" };
            Prism(m, SubStone, 0f, BaseTop, BaseR0, BaseR1, 8, top: true, bottom: false, shade: 0.62f);
            Prism(m, SubGold, BaseTop, CollarTop, CollarR0, CollarR1, 8, top: true, bottom: false, shade: 1f);
            for (int k = 0; k < ColCount; k++) Column(m, k);
            Prism(m, SubGold, CapY0, CapY1, CapR0, CapR1, 8, top: true, bottom: true, shade: 1f);
            return m;
        }

        static void Prism(Part m, int sub, float y0, float y1, float r0, float r1, int sides, bool top, bool bottom, float shade)
        {
            for (int i = 0; i < sides; i++)
            {
                // Offsetting every angle by π/sides puts the vertices at 22.5° + 45°·i for eight
                // sides, so the flat faces are centred on multiples of 45°, including the X and Z
                // axes.
                double h = Math.PI / sides, a0 = 2.0 * Math.PI * i / sides + h, a1 = 2.0 * Math.PI * (i + 1) / sides + h;
                V3 p00 = P(a0, y0, r0), p10 = P(a1, y0, r0), p11 = P(a1, y1, r1), p01 = P(a0, y1, r1);
                double am = (a0 + a1) * 0.5;
                // The Y component tilts the flat normal for a tapering side. For the base it is
                // (0.375 − 0.34) / 0.175 = 0.2 before normalising. The 0.001 floor avoids dividing
                // by a zero height.
                V3 n = new V3((float)Math.Cos(am), (r0 - r1) / Math.Max(0.001f, y1 - y0), (float)Math.Sin(am)).Norm;
                // U advances by the bottom edge length w per side. For the base w = 2 × 0.375 ×
                // sin 22.5° ≈ 0.287, so the sides tile U from 0 to about 2.30; V is the height.
                float w = (p10 - p00).Len, u0 = i * w;
                int i00 = m.V(p00, n, u0, y0, shade), i10 = m.V(p10, n, u0 + w, y0, shade);
                int i11 = m.V(p11, n, u0 + w, y1, shade), i01 = m.V(p01, n, u0, y1, shade);
                m.Tri(sub, i00, i10, i11, n);
                m.Tri(sub, i00, i11, i01, n);
            }
            if (top) Fan(m, sub, y1, r1, sides, up: 1f, shade: shade);
            if (bottom) Fan(m, sub, y0, r0, sides, up: -1f, shade: shade);
        }

        static void Fan(Part m, int sub, float y, float r, int sides, float up, float shade)
        {
            V3 n = new V3(0f, up, 0f);
            // The fan centre sits on the Y axis. Rim vertices are created fresh for each triangle
            // with planar UVs taken from X and Z.
            int cn = m.V(new V3(0f, y, 0f), n, 0f, 0f, shade);
            for (int i = 0; i < sides; i++)
            {
                double a0 = 2.0 * Math.PI * i / sides + Math.PI / sides, a1 = 2.0 * Math.PI * (i + 1) / sides + Math.PI / sides;
                V3 p0 = P(a0, y, r), p1 = P(a1, y, r);
                int i0 = m.V(p0, n, p0.X, p0.Z, shade), i1 = m.V(p1, n, p1.X, p1.Z, shade);
                m.Tri(sub, cn, i0, i1, n);
            }
        }

        static V3 P(double a, float y, float r) { return new V3(r * (float)Math.Cos(a), y, r * (float)Math.Sin(a)); }

        internal static Part Ring()
        {
            Part m = new Part { Name = "MR_MenhirPierscienSiatka" };
            List<V3> path = new List<V3>();
            // The loop runs to i = RingPts inclusive, giving 49 points with the last repeating the
            // first. The tube's final ring then closes the seam, and Frame's closed wrap skips
            // this duplicate.
            for (int i = 0; i <= RingPts; i++)
            {
                double th = 2.0 * Math.PI * i / RingPts;
                path.Add(new V3(RingR * (float)Math.Cos(th), 0f, RingR * (float)Math.Sin(th)));
            }
            float step = 1f / RingPts;
            // The cell expression reduces to floor((i + 0.5) / 2). For example, segments 6 and 7
            // fall in cell 3 and go to stone, while 2 and 3 fall in cell 1 and go to gold. That
            // gives 16 stone and 32 gold segments, which SelfTest's gold ≥ stone check relies on.
            Tube(m, path, i => RingTube, RingSeg, closed: true,
                subOf: i => (((int)Math.Floor(2.0 * Math.PI * (i + 0.5) / RingPts / (2.0 * Math.PI) * RingNotchCells)) % RingNotchEvery == 0) ? SubStone : SubGold,
                vScale: step, caps: false);
            return m;
        }

        // Kolec: ostroka idzie do punktu, więc nie ma dysku podstawy.
        internal static Part Crystal()
        {
            // Builds eight flat triangles, upper and lower, over a four-point equator. Every
            // triangle has its own three vertices, so each face shades flat, and all of them go to
            // the stone submesh.
            Part m = new Part { Name = "MR_MenhirKrysztalSiatka" };
            V3 apex = new V3(0f, CrystalH, 0f), baseC = new V3(0f, -CrystalH, 0f);
            V3[] ring = new V3[4];
            for (int i = 0; i < 4; i++)
            {
                // The equator is rotated 0.4 rad so its points do not lie on the X or Z axis.
                double th = 0.4 + i * Math.PI / 2.0;
                ring[i] = new V3(CrystalR * (float)Math.Cos(th), 0f, CrystalR * (float)Math.Sin(th));
            }
            float[] shade = { 1.00f, 0.82f, 0.92f, 0.74f };
            for (int i = 0; i < 4; i++)
            {
                V3 ri = ring[i], rn = ring[(i + 1) % 4];
                foreach (V3 tip in new[] { apex, baseC })
                {
                    V3 c = (ri + rn + tip) * (1f / 3f);
                    V3 n = V3.Cross(rn - ri, tip - ri).Norm;
                    // The shape is centred on the origin, so a normal pointing toward the origin
                    // from the face centroid is inward and gets flipped.
                    if (V3.Dot(n, c) < 0f) n = n * -1f;
                    // Lower faces are 0.85 times darker than the upper face on the same side. For
                    // example, side 3 gets 0.74 on top and 0.74 × 0.85 ≈ 0.63 below.
                    float sh = shade[i] * (tip.Y > 0f ? 1f : 0.85f);
                    int a = m.V(ri, n, 0f, 0f, sh), b = m.V(rn, n, 1f, 0f, sh), t = m.V(tip, n, 0.5f, 1f, sh);
                    m.Tri(SubStone, a, b, t, c);
                }
            }
            return m;
        }

        static void Column(Part m, int k)
        {
            List<V3> path = new List<V3>();
            // Forty samples spread evenly from 0.24 to 1.71, about 0.0377 m apart in height.
            for (int j = 0; j < ColPts; j++) path.Add(HelixPoint(k, ColY0 + (ColY1 - ColY0) * j / (ColPts - 1)));
            // The tube radius tapers by sample index from 0.080 at the bottom to 0.0725 at the
            // top.
            Func<int, float> rad = i => ColR0 + (ColR1 - ColR0) * i / (ColPts - 1);
            Tube(m, path, rad, ColSeg, closed: false,
                subOf: i => SubGraphite, vScale: 0.075f, caps: true);
            // Bands sit at samples 2, 7, 12, 17, 22, 27, 32 and 37, eight per column.
            for (int j = 2; j < ColPts - 1; j += 5)
                Band(m, path, j, rad(j), ColSeg);
        }

        /// <summary>
        /// Builds a frame at path point i: the tangent t, plus two cross-section axes b1 and b2
        /// perpendicular to it.
        /// </summary>
        static void Frame(List<V3> path, int i, bool closed, out V3 t, out V3 b1, out V3 b2)
        {
            int count = path.Count;
            // Inside the path this is a central difference. At open ends the point itself stands
            // in for the missing neighbour, giving a one-sided tangent. Closed paths wrap to
            // count−2 and 1, stepping over the repeated endpoint.
            V3 prev = i > 0 ? path[i - 1] : (closed ? path[count - 2] : path[i]);
            V3 next = i < count - 1 ? path[i + 1] : (closed ? path[1] : path[i]);
            t = (next - prev).Norm;
            // b1 is the horizontal direction away from the Y axis, made perpendicular to t. Using
            // it as the reference ties the seam (s = 0) to the outer side and keeps the
            // cross-sections from spinning along the path.
            V3 outward = new V3(path[i].X, 0f, path[i].Z).Norm;
            b1 = (outward - t * V3.Dot(outward, t)).Norm;
            b2 = V3.Cross(t, b1).Norm;
        }

        /// <summary>
        /// Sweeps a circle along the path. It first fills a grid of vertex indices ring by ring,
        /// then joins neighbouring rings into quads. Caps, when requested, add a flat disc at each
        /// end.
        /// </summary>
        static void Tube(Part m, List<V3> path, Func<int, float> radius, int seg, bool closed, Func<int, int> subOf, float vScale, bool caps)
        {
            int count = path.Count;
            // Each ring stores seg + 1 vertices: the last repeats the seam position, so U can run
            // from 0 to the full circumference without wrapping.
            int[,] grid = new int[count, seg + 1];
            float acc = 0f;
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    acc += (path[i] - path[i - 1]).Len;
                }
                V3 t, b1, b2;
                Frame(path, i, closed, out t, out b1, out b2);
                float r = radius(i);
                for (int s = 0; s <= seg; s++)
                {
                    double a = 2.0 * Math.PI * s / seg;
                    V3 dir = (b1 * (float)Math.Cos(a) + b2 * (float)Math.Sin(a)).Norm;
                    // V is the running path length, so texture scale along the tube is in metres,
                    // like U.
                    grid[i, s] = m.V(path[i] + dir * r, dir, UvAround(s, seg, r), acc);
                }
            }
            for (int i = 0; i < count - 1; i++)
            {
                int sub = subOf(i);
                for (int s = 0; s < seg; s++)
                {
                    int a = grid[i, s], b = grid[i, s + 1], c = grid[i + 1, s + 1], d = grid[i + 1, s];
                    // The hint is the quad's diagonal midpoint minus the path midpoint, a roughly
                    // radial vector pointing out of the tube.
                    V3 mid = (m.At(a) + m.At(c)) * 0.5f - (path[i] + path[i + 1]) * 0.5f;
                    m.Tri(sub, a, b, c, mid);
                    m.Tri(sub, a, c, d, mid);
                }
            }
            if (!caps) return;
            for (int end = 0; end < 2; end++)
            {
                // Caps use the first and last rings. Their normals are −t at the start and +t at
                // the end, and their rim vertices are copies of grid positions given the cap
                // normal and planar UVs.
                int ring = end == 0 ? 0 : count - 1;
                V3 t, b1, b2;
                Frame(path, ring, false, out t, out b1, out b2);
                V3 n = end == 0 ? t * -1f : t;
                int center = m.V(path[ring], n, 0f, 0f);
                float r = radius(ring);
                for (int s = 0; s < seg; s++)
                {
                    double a0 = 2.0 * Math.PI * s / seg, a1 = 2.0 * Math.PI * (s + 1) / seg;
                    int i0 = m.V(m.At(grid[ring, s]), n, r * (float)Math.Cos(a0), r * (float)Math.Sin(a0));
                    int i1 = m.V(m.At(grid[ring, s + 1]), n, r * (float)Math.Cos(a1), r * (float)Math.Sin(a1));
                    // Each cap takes the submesh of its nearest segment: ring 0 uses segment 0 and
                    // ring count−1 uses segment count−2.
                    m.Tri(subOf(Math.Min(ring, count - 2)), center, i0, i1, n);
                }
            }
        }

        /// <summary>
        /// Adds a short gold sleeve around the tube at sample i: an outer cylinder strip plus a
        /// flat annulus facing along ±t at each end.
        /// </summary>
        static void Band(Part m, List<V3> path, int i, float r, int seg)
        {
            V3 t, b1, b2;
            Frame(path, i, false, out t, out b1, out b2);
            // At sample 2, r ≈ 0.0796, so the outer radius is about 0.0868 and the inner about
            // 0.0772. The inner edge lies inside the tube surface, so the annuli meet the column
            // without a gap.
            float rb = r * 1.090f;
            float ri = r * 0.970f;
            // The sleeve spans 0.0085 either side of the sample, 0.017 in total, which matches vh.
            V3 c0 = path[i] - t * 0.0085f, c1 = path[i] + t * 0.0085f;
            for (int s = 0; s < seg; s++)
            {
                double a0 = 2.0 * Math.PI * s / seg, a1 = 2.0 * Math.PI * (s + 1) / seg;
                V3 d0 = (b1 * (float)Math.Cos(a0) + b2 * (float)Math.Sin(a0)).Norm;
                V3 d1 = (b1 * (float)Math.Cos(a1) + b2 * (float)Math.Sin(a1)).Norm;
                float u0 = UvAround(s, seg, rb), u1 = UvAround(s + 1, seg, rb);
                float vh = 0.017f;
                int p00 = m.V(c0 + d0 * rb, d0, u0, 0f), p10 = m.V(c0 + d1 * rb, d1, u1, 0f);
                int p11 = m.V(c1 + d1 * rb, d1, u1, vh), p01 = m.V(c1 + d0 * rb, d0, u0, vh);
                V3 n = (d0 + d1) * 0.5f;
                m.Tri(SubGold, p00, p10, p11, n);
                m.Tri(SubGold, p00, p11, p01, n);
                foreach (float side in new float[] { -1f, +1f })
                {
                    V3 c = side < 0f ? c0 : c1, no = t * side;
                    // The annulus V spans its radial width rb − ri.
                    float vo = rb - ri;
                    int i00 = m.V(c + d0 * ri, no, u0, 0f), i10 = m.V(c + d1 * ri, no, u1, 0f);
                    int o11 = m.V(c + d1 * rb, no, u1, vo), o01 = m.V(c + d0 * rb, no, u0, vo);
                    m.Tri(SubGold, i00, i10, o11, no);
                    m.Tri(SubGold, i00, o11, o01, no);
                }
            }
        }

        // Barwy podsiatek wypiekane w wierzchołkach; wierzchołki są unikalne w obrębie podsiatki.
        internal static Part Tinted(Part p, float[][] tint)
        {
            Part o = new Part { Name = p.Name };
            // Rebuilds the Part one submesh at a time. Triangle order and count are kept, while
            // the vertex arrays are rebuilt.
            for (int s = 0; s < p.Sub.Length; s++)
            {
                // A null tint array, a short one or a null entry falls back to white.
                float[] t = (tint != null && s < tint.Length && tint[s] != null) ? tint[s] : WhiteTint;
                // The map is reset for each submesh. A vertex shared by triangles in one submesh
                // is copied once, and one used by two submeshes is copied once per submesh with
                // that submesh's colour.
                Dictionary<int, int> map = new Dictionary<int, int>();
                foreach (int i in p.Sub[s])
                {
                    int vi;
                    if (!map.TryGetValue(i, out vi))
                    {
                        float c = p.Col[i];
                        vi = o.V(p.At(i), new V3(p.N[i * 3], p.N[i * 3 + 1], p.N[i * 3 + 2]), p.UV[i * 2], p.UV[i * 2 + 1], c);
                        // The baked colour is the shade times the tint. For example, gold at shade
                        // 1 gives (0.70, 0.52, 0.22).
                        o.Rgb.Add(c * t[0]); o.Rgb.Add(c * t[1]); o.Rgb.Add(c * t[2]);
                        map[i] = vi;
                    }
                    o.Sub[s].Add(vi);
                }
            }
            return o;
        }

        internal static float[][] Tints(bool vertexColors)
        {
            // Gives the colour set for baking: the three material tints in submesh order, or white
            // for all three.
            return vertexColors ? new[] { StoneTint, GoldTint, GraphiteTint } : new[] { WhiteTint, WhiteTint, WhiteTint };
        }

        /// <summary>
        /// Returns true or false and reports the first failed rule in why. The reason names the
        /// Part and, for degenerate triangles, the triangle's index within its submesh.
        /// </summary>
        internal static bool Check(Part p, out string why)
        {
            why = "";
            if (p == null) { why = "null"; return false; }
            int n = p.VCount;
            if (n < 3 || p.N.Count != p.P.Count || p.UV.Count != n * 2 || p.Col.Count != n) { why = p.Name + ": liczby wierzchołków"; return false; }
            // The cap of 65000 keeps every index below the 65535 limit of 16-bit index buffers.
            if (n > 65000) { why = p.Name + ": > 65000 wierzchołków (16-bit indeksy)"; return false; }
            foreach (float f in p.P) if (float.IsNaN(f) || float.IsInfinity(f)) { why = p.Name + ": NaN w pozycjach"; return false; }
            foreach (float f in p.N) if (float.IsNaN(f) || float.IsInfinity(f)) { why = p.Name + ": NaN w normalnych"; return false; }
            if (p.TriCount == 0) { why = p.Name + ": brak trójkątów"; return false; }
            foreach (List<int> sub in p.Sub)
            {
                if (sub.Count % 3 != 0) { why = p.Name + ": indeksy nie po 3"; return false; }
                foreach (int i in sub) if (i < 0 || i >= n) { why = p.Name + ": indeks poza zakresem"; return false; }
                for (int t = 0; t < sub.Count; t += 3)
                {
                    V3 a = p.At(sub[t]), b = p.At(sub[t + 1]), c = p.At(sub[t + 2]);
                    // The cross product's length is twice the triangle's area, so this rejects
                    // triangles with an area under 5e-10.
                    if (V3.Cross(b - a, c - a).Len < 1e-9f) { why = p.Name + ": zdegenerowany trójkąt " + (t / 3); return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// For a Part with no vertices, min stays at float.MaxValue and max at float.MinValue.
        /// </summary>
        internal static void Bounds(Part p, out V3 min, out V3 max)
        {
            min = new V3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new V3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < p.VCount; i++)
            {
                V3 q = p.At(i);
                min = new V3(Math.Min(min.X, q.X), Math.Min(min.Y, q.Y), Math.Min(min.Z, q.Z));
                max = new V3(Math.Max(max.X, q.X), Math.Max(max.Y, q.Y), Math.Max(max.Z, q.Z));
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure. checks receives the counter at
        /// that point, or the final count on success.
        /// </summary>
        internal static bool SelfTest(out string why, out int checks)
        {
            int check = 0;
            why = "";
            Part body = Body(), ring = Ring(), cr = Crystal();
            foreach (Part pt in new[] { body, ring, cr })
            {
                check++;
                if (!Check(pt, out why)) { checks = check; return false; }
            }
            check++;
            if (body.Sub[SubStone].Count == 0 || body.Sub[SubGold].Count == 0 || body.Sub[SubGraphite].Count == 0)
            {
                why = "splot: kamień, złoto i grafit"; checks = check; return false;
            }
            check++;
            if (ring.Sub[SubGraphite].Count != 0 || cr.Sub[SubGraphite].Count != 0 || cr.Sub[SubGold].Count != 0)
            {
                why = "grafit tylko na kolumnach"; checks = check; return false;
            }
            check++;
            // The ring must have both materials, with no more stone than gold (16 stone segments
            // against 32 gold).
            if (ring.Sub[SubStone].Count == 0 || ring.Sub[SubGold].Count == 0 || ring.Sub[SubGold].Count < ring.Sub[SubStone].Count)
            {
                why = "pierścień: złoto z nacięciami"; checks = check; return false;
            }
            V3 lo, hi;
            Bounds(body, out lo, out hi);
            check++;
            // The base starts at y = 0 and the cap top is CapY1 = 1.75, so the body must span
            // exactly 0..1.75.
            if (Math.Abs(lo.Y) > 0.0001f || Math.Abs(hi.Y - 1.75f) > 0.001f)
            {
                why = "splot 0..1,75 m (" + lo.Y + ".." + hi.Y + ")"; checks = check; return false;
            }
            check++;
            if (hi.X > 0.376f || lo.X < -0.376f || hi.Z > 0.376f || lo.Z < -0.376f)
            {
                why = "splot w podstawie r 0,375 m"; checks = check; return false;
            }
            float rad = 0f;
            // Measures the largest distance from the axis among vertices between the collar and
            // the cap, which covers only the columns and bands. The helix radius of about 0.1 plus
            // a band radius of about 0.087 gives roughly 0.19, inside the accepted 0.125..0.25.
            for (int i = 0; i < body.VCount; i++)
            {
                V3 q = body.At(i);
                if (q.Y > CollarTop + 0.01f && q.Y < CapY0 - 0.01f) rad = Math.Max(rad, (float)Math.Sqrt(q.X * q.X + q.Z * q.Z));
            }
            check++;
            if (rad > 0.25f || rad < 0.125f) { why = "kolumny a kapsuła zderzacza (r " + rad + ")"; checks = check; return false; }
            check++;
            V3 rlo, rhi;
            Bounds(ring, out rlo, out rhi);
            check++;
            // The flat ring's outermost X is RingR + RingTube = 0.3325, reached where the seam
            // faces outward. Its height must not exceed the tube radius.
            if (Math.Abs(rhi.X - (RingR + RingTube)) > 0.01f || rhi.Y > RingTube + 0.001f)
            {
                why = "pierścień r 0,31 m"; checks = check; return false;
            }
            double tilt = RingTiltDeg * Math.PI / 180.0;
            // Estimates the tilted ring's lowest point: 2.025 − sin 14.3° × 0.3325 − 0.0225 ≈
            // 2.025 − 0.082 − 0.0225 ≈ 1.920, which passes the 1.875 limit.
            float ringLow = RingY - (float)(Math.Sin(tilt) * (RingR + RingTube)) - RingTube;
            check++;
            if (ringLow < 1.875f)
            {
                why = "pierścień unosi się nad czapą (" + ringLow + ")"; checks = check; return false;
            }
            check++;
            check++;
            if (RingSpeedDeg(0f) != 0f || RingSpeedDeg(300f) != 24f || RingSpeedDeg(float.NaN) != 0f || RingSpeedDeg(150f) >= RingSpeedDeg(300f))
            {
                why = "pierścień: stoi przy pustej puli, szybciej z pulą"; checks = check; return false;
            }
            check++;
            if (CrystalBright(0f) <= 0f || Math.Abs(CrystalBright(300f) - 1f) > 0.0001f || CrystalBob(0f) != 0f)
            {
                why = "kryształ od puli"; checks = check; return false;
            }
            check++;
            if (MagiaRules930.GlowAlpha(0f) != 0f)
            {
                why = "pusta pula = bez aureoli"; checks = check; return false;
            }
            V3 clo, chi;
            Bounds(cr, out clo, out chi);
            check++;
            // The crystal top, RingY plus its highest vertex (2.025 + 0.19 = 2.215), must stay at
            // or below 2.3.
            if (Math.Abs(S - 0.5f) > 0.001f || RingY + chi.Y > 2.3f)
            {
                why = "skala 0,5 (splot 1,75 m, szczyt " + (RingY + chi.Y) + ")"; checks = check; return false;
            }
            Part tb = Tinted(body, Tints(true)), tr = Tinted(ring, Tints(true));
            check++;
            // Baking must keep the Parts valid and the triangle counts unchanged, and must give
            // three RGB floats per vertex.
            if (!Check(tb, out why) || !Check(tr, out why) || tb.TriCount != body.TriCount || tr.TriCount != ring.TriCount || tb.Rgb.Count != tb.VCount * 3)
            {
                why = "Tinted: " + why; checks = check; return false;
            }
            check++;
            if (!TintOk(tb, SubGold, GoldTint) || !TintOk(tb, SubGraphite, GraphiteTint) || !TintOk(tb, SubStone, StoneTint)
                || !TintOk(tr, SubGold, GoldTint) || !TintOk(tr, SubStone, StoneTint))
            {
                why = "barwy podsiatek w wierzchołkach"; checks = check; return false;
            }
            check++;
            // With white tints the RGB equals the shade, and every shade used here is at most 1.
            if (Tinted(body, Tints(false)).Rgb.Exists(f => f > 1.0001f))
            {
                why = "biały wariant ≤ 1"; checks = check; return false;
            }
            checks = check;
            return true;
        }

        /// <summary>
        /// Checks every vertex referenced by submesh sub against shade × tint within 0.0001. An
        /// empty submesh counts as a failure.
        /// </summary>
        static bool TintOk(Part p, int sub, float[] t)
        {
            if (p.Sub[sub].Count == 0) return false;
            foreach (int i in p.Sub[sub])
            {
                float c = p.Col[i];
                for (int k = 0; k < 3; k++)
                    if (Math.Abs(p.Rgb[i * 3 + k] - c * t[k]) > 0.0001f) return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the three Parts and writes them as OBJ text: a header with the ring placement
        /// values, then for each Part its object name, v, vn and vt lines, and faces grouped by
        /// material.
        /// </summary>
        internal static string ToObj()
        {
            StringBuilder sb = new StringBuilder();
            // The invariant culture and the "R" format write numbers with a dot and with enough
            // digits to read back the same float.
            CultureInfo c = CultureInfo.InvariantCulture;
            sb.Append("# MagiaRuniczna 0.40.931 menhir B x0.5 (MagiaMenhirGeom930)\n");
            sb.Append("# RingY ").Append(RingY.ToString(c)).Append(" RingTiltDeg ").Append(RingTiltDeg.ToString(c))
              .Append(" HaloScale ").Append(HaloScale.ToString(c)).Append('\n');
            // OBJ indices are 1-based and continue across objects, so off starts at 1 and grows by
            // each Part's vertex count.
            int off = 1;
            foreach (Part p in new[] { Body(), Ring(), Crystal() })
            {
                sb.Append("o ").Append(p.Name).Append('\n');
                for (int i = 0; i < p.VCount; i++)
                {
                    // Each v line carries the vertex shade as a fourth number after x, y and z.
                    sb.Append("v ").Append(p.P[i * 3].ToString("R", c)).Append(' ')
                      .Append(p.P[i * 3 + 1].ToString("R", c)).Append(' ')
                      .Append(p.P[i * 3 + 2].ToString("R", c)).Append(' ')
                      .Append(p.Col[i].ToString("R", c)).Append('\n');
                }
                for (int i = 0; i < p.VCount; i++)
                    sb.Append("vn ").Append(p.N[i * 3].ToString("R", c)).Append(' ')
                      .Append(p.N[i * 3 + 1].ToString("R", c)).Append(' ')
                      .Append(p.N[i * 3 + 2].ToString("R", c)).Append('\n');
                for (int i = 0; i < p.VCount; i++)
                    sb.Append("vt ").Append(p.UV[i * 2].ToString("R", c)).Append(' ')
                      .Append(p.UV[i * 2 + 1].ToString("R", c)).Append('\n');
                // Every crystal submesh is written with the crystal material. Other Parts get a
                // material by submesh index, and empty submeshes are skipped.
                bool cr = p.Name.StartsWith("MR_MenhirKrysztal", StringComparison.Ordinal);
                for (int s = 0; s < p.Sub.Length; s++)
                {
                    if (p.Sub[s].Count == 0) continue;
                    sb.Append("usemtl ").Append(cr ? "krysztal" : (s == SubGraphite ? "grafit" : s == SubGold ? "zloto" : "kamien")).Append('\n');
                    for (int t = 0; t < p.Sub[s].Count; t += 3)
                    {
                        // Positions, normals and UVs share one index per vertex, so each face
                        // corner repeats the same number three times.
                        int a = p.Sub[s][t] + off, b = p.Sub[s][t + 1] + off, d = p.Sub[s][t + 2] + off;
                        sb.Append("f ").Append(a).Append('/').Append(a).Append('/').Append(a)
                          .Append(' ').Append(b).Append('/').Append(b).Append('/').Append(b)
                          .Append(' ').Append(d).Append('/').Append(d).Append('/').Append(d).Append('\n');
                    }
                }
                off += p.VCount;
            }
            return sb.ToString();
        }
    }
}
