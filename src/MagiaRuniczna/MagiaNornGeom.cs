/*
 * Builds triangle meshes for a table, a pylon, rings and relief discs in plain C# lists, then
 * checks them and writes them out as Wavefront OBJ text. Each builder creates a Part and grows its
 * position, normal and UV lists through Part.Add, and adds triangles to a chosen material slot
 * through Part.Tri. Lathe and Disc append surfaces of revolution and flat caps, TorusV emits
 * single torus vertices for the ring builders, and Groove adds small boxes for rune strokes. Check
 * validates a finished Part, and Obj concatenates several Parts, shifting their indices and
 * applying a per-part translation and rotation about X.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// GEOMETRIA: stół, piedestał, pylon i pierścienie liczone C#-em (toczenie profilu wokół osi pionowej, torusy,
    /// rowki run w krawędzi blatu), kontrola poprawności bryły i eksport do OBJ.
    /// </summary>
    internal static class MagiaNornGeom
    {
        // części stołu: 0 kamień, 1 grafit, 2 złoto, 3 mapa
        internal const int SubStone = 0, SubGraphite = 1, SubGold = 2, SubMap = 3, SubCount = 4;
        /// <summary>
        /// Names are listed in the same order as the Sub* slot indices, one name per slot up to
        /// SubCount.
        /// </summary>
        internal static readonly string[] SubNames = { "kamien", "grafit", "zloto", "mapa" };

        /// <summary>
        /// Table uses TableTopY as the height of the rim crest, MapR as the radius of the inset map
        /// disc, and PlinthR as the radius of the stone base at floor level.
        /// </summary>
        internal const float TableTopY = 1.1f;
        internal const float TableTopR = 2f;
        internal const float MapR = 1.8f;
        internal const float PlinthR = 2.15f;
        internal const float HeartY = 2.55f;
        internal const float HeartScale = 0.55f;
        internal const float RingTube = 0.035f;
        internal const int RingRunes = 24;
        internal const float PylonTopY = 2.45f;
        internal const float PylonHeartY = 2.95f;
        internal const float PylonHeartScale = 1.15f;
        internal const float PylonRingR = 0.54f;
        internal const float PylonRingTube = 0.028f;

        internal static readonly float[] RingR = { 1.05f, 1.25f, 1.45f };
        internal static readonly float[] RingY = { 2.30f, 2.55f, 2.80f };
        internal static readonly float[] RingTilt = { 18f, -14f, 10f };

        // kolejność run futharku na krawędzi blatu
        private static readonly int[] FutharkRimOrder = { 10, 15, 16, 12, 9, 8, 21, 1, 2, 17, 5, 6, 7, 23, 13, 0, 11, 4, 22, 14, 18, 19, 20, 3 };

        // kreski run: każda kreska to łamana (x, y) w jednostkach wysokości runy
        private static readonly float[][][] FutharkStrokes =
        {
            new[] { new[] { 0.45f, 1f, 0f, 0.58f, 0.45f, 0.42f, 0f, 0f } },
            new[] { new[] { 0f, 0f, 0f, 1f, 0.4f, 0.72f, 0f, 0.45f } },
            new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0.55f, 0f, 0.55f, 1f }, new[] { 0f, 0.66f, 0.55f, 0.34f } },
            new[] { new[] { 0.35f, 1f, 0.644f, 0.66f, 0f, 0f }, new[] { 0.35f, 1f, 0.056f, 0.66f, 0.7f, 0f } },
            new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0f, 1f, 0.55f, 0.75f, 0f, 0.5f }, new[] { 0f, 0.5f, 0.55f, 0.25f, 0f, 0f } },
            new[] { new[] { 0f, 0f, 0f, 1f } },
            new[] { new[] { 0.315f, 1f, 0.7f, 0.62f, 0.42f, 0.28f }, new[] { 0.28f, 0.72f, 0f, 0.38f, 0.385f, 0f } },
            new[] { new[] { 0.25f, 0f, 0.25f, 1f, 0.5f, 0.75f }, new[] { 0.25f, 0f, 0f, 0.25f } },
            new[] { new[] { 0.62f, 1f, 0f, 0.5f, 0.62f, 0f } },
            new[] { new[] { 0f, 0f, 0f, 1f, 0.425f, 0.72f, 0f, 0.45f, 0.5f, 0f } },
            new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0f, 0.42f, 0.6f, 0.72f }, new[] { 0f, 0.72f, 0.6f, 1f } },
            new[] { new[] { 0.31f, 0f, 0.31f, 1f }, new[] { 0f, 0.62f, 0.31f, 1f, 0.62f, 0.62f } },
            new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0f, 1f, 0.45f, 0.72f }, new[] { 0f, 0.7f, 0.396f, 0.45f } },
            new[] { new[] { 0.425f, 0f, 0.425f, 1f }, new[] { 0f, 0.92f, 0.425f, 0.6f, 0.85f, 0.92f } },
            new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0.7f, 0f, 0.7f, 1f }, new[] { 0f, 1f, 0.7f, 0.35f }, new[] { 0.7f, 1f, 0f, 0.35f } },
            new[] { new[] { 0f, 0f, 0f, 1f, 0.6f, 0.9f, 0.6f, 0f } },
            new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0f, 0.75f, 0.45f, 0.5f, 0f, 0.25f } },
            new[] { new[] { 0.31f, 0f, 0.31f, 1f }, new[] { 0f, 0.85f, 0.62f, 0.45f } },
            new[] { new[] { 0f, 0f, 0f, 1f, 0.5f, 0.62f } },
            new[] { new[] { 0.3f, 1f, 0.6f, 0.5f, 0.3f, 0f, 0f, 0.5f, 0.3f, 1f } },
            new[] { new[] { 0f, 0f, 0f, 1f, 0.75f, 0f, 0.75f, 1f, 0f, 0f } },
            new[] { new[] { 0f, 1f, 0.85f, 0f }, new[] { 0f, 0f, 0.85f, 1f } },
            new[] { new[] { 0f, 0f, 0f, 1f, 0.35f, 0.55f, 0.7f, 1f, 0.7f, 0f } },
            new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0f, 1f, 0.315f, 0.62f, 0.7f, 1f }, new[] { 0f, 0f, 0.315f, 0.38f, 0.7f, 0f } },
        };

        /// <summary>
        /// Mesh under construction: V holds x,y,z per vertex, N the unit normal, T the u,v pair,
        /// and Sub one index list per material slot with three indices per triangle.
        /// </summary>
        internal sealed class Part
        {
            /// <summary>
            /// V, N and T grow together in Add. C grows only through Col, so it lines up with the
            /// vertices only when the caller calls Col once after each Add, as EnergyRing does.
            /// </summary>
            public readonly List<float> V = new List<float>(), N = new List<float>(), T = new List<float>(), C = new List<float>();
            public readonly List<int>[] Sub;
            public string Name;
            /// <summary>
            /// Appends one RGBA value with no vertex index attached, so the order of calls decides
            /// which vertex it belongs to.
            /// </summary>
            public void Col(float r, float g, float b, float a) { C.Add(r); C.Add(g); C.Add(b); C.Add(a); }
            /// <summary>
            /// The subs argument fixes how many material slots exist. Tri with a slot index of subs
            /// or more goes outside the array.
            /// </summary>
            public Part(string name, int subs)
            {
                Name = name;
                Sub = new List<int>[subs];
                for (int i = 0; i < subs; i++) Sub[i] = new List<int>();
            }

            /// <summary>
            /// Vertex count is derived from the position list, three floats per vertex.
            /// </summary>
            public int Count => V.Count / 3;

            // wierzchołek z normalną (normalizowaną; zerowa → +Y) i UV
            public int Add(float x, float y, float z, float nx, float ny, float nz, float u, float v)
            {
                // Example: normal (0, 3, 4) has length 5 and is stored as (0, 0.6, 0.8). The
                // returned index is the new vertex, which is Count - 1 after the append.
                V.Add(x); V.Add(y); V.Add(z);
                float nl = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (nl < 1e-6f) { nx = 0f; ny = 1f; nz = 0f; nl = 1f; }
                N.Add(nx / nl); N.Add(ny / nl); N.Add(nz / nl);
                T.Add(u); T.Add(v);
                return Count - 1;
            }

            /// <summary>
            /// Stores indices as given, with no range check. Check validates them later and
            /// compares their winding against the vertex normals.
            /// </summary>
            public void Tri(int sub, int a, int b, int c)
            {
                Sub[sub].Add(a); Sub[sub].Add(b); Sub[sub].Add(c);
            }

            /// <summary>
            /// On a Part with no vertices, the minimums stay at float.MaxValue and the maximums at
            /// float.MinValue.
            /// </summary>
            public void Bounds(out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ)
            {
                minX = minY = minZ = float.MaxValue;
                maxX = maxY = maxZ = float.MinValue;
                for (int i = 0; i < V.Count; i += 3)
                {
                    minX = Math.Min(minX, V[i]);     maxX = Math.Max(maxX, V[i]);
                    minY = Math.Min(minY, V[i + 1]); maxY = Math.Max(maxY, V[i + 1]);
                    minZ = Math.Min(minZ, V[i + 2]); maxZ = Math.Max(maxZ, V[i + 2]);
                }
            }
        }

        // Toczenie profilu (r, y) wokół osi Y; flatSides daje ściany płaskie (normalna ze środka segmentu).
        internal static void Lathe(Part p, int sub, float[] prof, int seg, bool flatSides = false)
        {
            // The profile is read as (r, y) pairs, so an odd trailing value is ignored.
            int rows = prof.Length / 2;
            // Accumulated profile length becomes the V texture coordinate, so V grows with
            // distance along the silhouette.
            float arc = 0f;
            for (int i = 0; i < rows - 1; i++)
            {
                float r0 = prof[i * 2], y0 = prof[i * 2 + 1], r1 = prof[i * 2 + 2], y1 = prof[i * 2 + 3];
                float dr = r1 - r0, dy = y1 - y0;
                float len = (float)Math.Sqrt(dr * dr + dy * dy);
                // Zero-length profile steps are skipped, and arc does not advance for them.
                if (len < 1e-5f) continue;
                // The step direction (dr, dy) is rotated to give the normal. A step going up (dy >
                // 0) faces outward, and a step going inward (dr < 0) faces up. Example: 1.96,1.115
                // to 1.86,1.115 gives nr = 0, ny = 1.
                float nr = dy / len, ny = -dr / len;   // normalna wzdłuż profilu
                float u0 = arc, u1 = arc + len; arc = u1;
                for (int j = 0; j < seg; j++)
                {
                    double a0 = 2 * Math.PI * j / seg, a1 = 2 * Math.PI * (j + 1) / seg;
                    float c0 = (float)Math.Cos(a0), s0 = (float)Math.Sin(a0);
                    float c1 = (float)Math.Cos(a1), s1 = (float)Math.Sin(a1);
                    // With flatSides, both edges of a slice use the normal at the mid angle, so
                    // each slice looks like a flat facet; Pylon uses this with 8 slices to get an
                    // octagon.
                    float hc = (float)Math.Cos((a0 + a1) / 2), hs = (float)Math.Sin((a0 + a1) / 2);
                    float maxR = Math.Max(r0, r1);
                    // U is the angle times the larger radius of the step, so it is measured as
                    // length along the wider circumference.
                    float dU = (float)(a0 * maxR), dU2 = (float)(a1 * maxR);
                    float cx0 = flatSides ? hc : c0, sx0 = flatSides ? hs : s0, cx1 = flatSides ? hc : c1, sx1 = flatSides ? hs : s1;
                    // Every quad gets four new vertices, not shared with its neighbours, so each
                    // profile step adds 4 * seg vertices.
                    int i00 = p.Add(r0 * c0, y0, r0 * s0, nr * cx0, ny, nr * sx0, dU, u0);
                    int i10 = p.Add(r0 * c1, y0, r0 * s1, nr * cx1, ny, nr * sx1, dU2, u0);
                    int i11 = p.Add(r1 * c1, y1, r1 * s1, nr * cx1, ny, nr * sx1, dU2, u1);
                    int i01 = p.Add(r1 * c0, y1, r1 * s0, nr * cx0, ny, nr * sx0, dU, u1);
                    // When a radius is zero the two vertices on that edge coincide and the
                    // triangle would be degenerate, so it is dropped. A profile ending at r = 0
                    // therefore closes as a fan of single triangles to the apex. The order (i00,
                    // i11, i10) makes the face point the same way as the profile normal.
                    if (r0 > 1e-5f) p.Tri(sub, i00, i11, i10);
                    if (r1 > 1e-5f) p.Tri(sub, i00, i01, i11);
                }
            }
        }

        // Płaski krążek na wysokości y, normalne +Y; mapUv daje UV 0..1 na całej tarczy.
        internal static void Disc(Part p, int sub, float r, float y, int seg, bool mapUv)
        {
            // One centre vertex is shared by every slice. Its UV is 0.5,0.5 with mapUv, otherwise
            // 0,0.
            int c = p.Add(0, y, 0, 0, 1, 0, mapUv ? 0.5f : 0f, mapUv ? 0.5f : 0f);
            for (int i = 0; i < seg; i++)
            {
                double a0 = 2 * Math.PI * i / seg, a1 = 2 * Math.PI * (i + 1) / seg;
                float x0 = r * (float)Math.Cos(a0), z0 = r * (float)Math.Sin(a0);
                float x1 = r * (float)Math.Cos(a1), z1 = r * (float)Math.Sin(a1);
                // With mapUv, x = r maps to u = 1 and x = -r to u = 0. Without it, the raw x and z
                // coordinates are used as UV.
                int i0 = p.Add(x0, y, z0, 0, 1, 0, mapUv ? 0.5f + x0 / (2f * r) : x0, mapUv ? 0.5f + z0 / (2f * r) : z0);
                int i1 = p.Add(x1, y, z1, 0, 1, 0, mapUv ? 0.5f + x1 / (2f * r) : x1, mapUv ? 0.5f + z1 / (2f * r) : z1);
                // The order (centre, next, current) gives a face normal pointing +Y, matching the
                // stored vertex normals.
                p.Tri(sub, c, i1, i0);
            }
        }

        // Ornament piedestału: toczony gzyms (sub 0) i złote klocki rozstawione po obwodzie (sub 1).
        internal static Part PlinthOrnament943(string name, float r = 2.12f, int cuts = 16)
        {
            // Slot 0 receives the lathed moulding and slot 1 the blocks.
            var p = new Part(name, 2);
            // The moulding radii are fixed numbers. The parameter r only places the blocks.
            Lathe(p, 0, new[] { 2.08f, 0.17f, 2.16f, 0.19f, 2.16f, 0.24f, 2.06f, 0.26f, 2.00f, 0.24f }, 64, false);
            // Block k spans the angles 2π(k - 0.1)/cuts to 2π(k + 0.1)/cuts. Example: cuts = 16
            // gives blocks 4.5 degrees wide centred every 22.5 degrees.
            for (int k = 0; k < cuts; k++)
            {
                double c0 = 2 * Math.PI * (k - 0.1) / cuts;
                double c1 = 2 * Math.PI * (k + 0.1) / cuts;
                // With the default r = 2.12, the block runs radially from 2.108 to 2.124 and
                // vertically from 0.04 to 0.16.
                float yBot = 0.04f, yTop = 0.16f, rIn = r - 0.012f, rOut = r + 0.004f;
                // Vertices v..v+3 lie on the first end and v+4..v+7 on the second, each group in
                // the order inner-top, outer-top, outer-bottom, inner-bottom.
                int v = p.Count;
                for (int j = 0; j < 2; j++)
                {
                    double a = j == 0 ? c0 : c1;
                    float ca = (float)Math.Cos(a), sa = (float)Math.Sin(a);
                    // The normals are tilted by ±0.2 in Y and normalized by Add. U is 0 or 1 by
                    // end, and V is 1 at the top and 0 at the bottom.
                    p.Add(rIn * ca, yTop, rIn * sa, -ca, 0.2f, -sa, j, 1f);
                    p.Add(rOut * ca, yTop, rOut * sa, ca, 0.2f, sa, j, 1f);
                    p.Add(rOut * ca, yBot, rOut * sa, ca, -0.2f, sa, j, 0f);
                    p.Add(rIn * ca, yBot, rIn * sa, -ca, -0.2f, -sa, j, 0f);
                }
                // Each pair of triangles joins corner q of the first end to corner q + 4 of the
                // second, giving the top, outer, bottom and inner faces.
                p.Tri(1, v + 0, v + 5, v + 1); p.Tri(1, v + 0, v + 4, v + 5);
                p.Tri(1, v + 1, v + 6, v + 2); p.Tri(1, v + 1, v + 5, v + 6);
                p.Tri(1, v + 2, v + 7, v + 3); p.Tri(1, v + 2, v + 6, v + 7);
                p.Tri(1, v + 3, v + 4, v + 0); p.Tri(1, v + 3, v + 7, v + 4);
            }
            return p;
        }

        // Krawędź blatu z runami: toczony pierścień (sub 0) i rowki run futharku (sub 1).
        internal static Part RuneRim943(string name, float rOuter = 1.98f, float rInner = 1.82f, float y = 1.118f, int runes = 24)
        {
            var p = new Part(name, 2);
            // Profil: pierścień krawędzi blatu.
            Lathe(p, 0, new[] { rInner, y - 0.012f, rOuter, y - 0.012f, rOuter, y + 0.010f, rInner, y + 0.006f, rInner, y - 0.012f }, 80, false);
            // gw is the middle radius of the rim band, and gd is the rune height in world units.
            // With the defaults, gw = 1.90 and gd = 0.16 * 0.72 = 0.1152.
            float gw = (rInner + rOuter) * 0.5f, gd = (rOuter - rInner) * 0.72f;
            // With the default y = 1.118, groove boxes span 1.1195 to 1.1295, so their tops sit
            // above the rim surface, whose top is at y + 0.010 outside and y + 0.006 inside.
            float gt = y + 0.0115f, gb = y + 0.0015f;
            const float half = 0.0072f;   // połowa szerokości rowka
            // The rune index wraps modulo the order table length, so more than 24 runes repeat the
            // sequence.
            for (int b = 0; b < runes; b++)
            {
                int fi = FutharkRimOrder[b % FutharkRimOrder.Length];
                float[][] strokes = FutharkStrokes[fi];
                // W is the glyph width, the largest x over all stroke points, with a floor of
                // 0.08. It is used to centre the glyph on its angle.
                float W = 0.08f;
                for (int st = 0; st < strokes.Length; st++)
                    for (int q = 0; q + 1 < strokes[st].Length; q += 2)
                        W = Math.Max(W, strokes[st][q]);
                // Rune b is centred at angle 2πb/runes. (cx, cz) is the radial unit vector there
                // and (-cz, cx) is the tangent.
                double ph = 2 * Math.PI * b / runes;
                float cx = (float)Math.Cos(ph), cz = (float)Math.Sin(ph);
                for (int s = 0; s < strokes.Length; s++)
                {
                    float[] pts = strokes[s];
                    // A stroke of n points gives n - 1 grooves, one per consecutive point pair.
                    for (int q = 0; q + 3 < pts.Length; q += 2)
                    {
                        // Glyph x becomes a tangential offset centred on W/2, and glyph y becomes
                        // a radial offset centred on 0.5, both scaled by gd, so the top of a rune
                        // points outward. Example: point (0, 1) with W = 0.55 gives x0 ≈ -0.0317
                        // and radius gw + 0.0576.
                        float x0 = (pts[q] - W * 0.5f) * gd, r0 = (pts[q + 1] - 0.5f) * gd;
                        float x1 = (pts[q + 2] - W * 0.5f) * gd, r1 = (pts[q + 3] - 0.5f) * gd;
                        // The world position is the radial axis times (gw + r0) plus the tangent
                        // times x0.
                        float ax = (gw + r0) * cx + x0 * -cz, az = (gw + r0) * cz + x0 * cx;
                        float bx = (gw + r1) * cx + x1 * -cz, bz = (gw + r1) * cz + x1 * cx;
                        Groove(p, 1, ax, az, bx, bz, gt, gb, half);
                    }
                }
            }
            return p;
        }

        // Rowek jednej kreski: prostopadłościan od (ax, az) do (bx, bz), wydłużony na końcach.
        private static void Groove(Part p, int sub, float ax, float az, float bx, float bz, float yTop, float yBot, float half)
        {
            // Segments shorter than 1e-5 produce no box.
            float dx = bx - ax, dz = bz - az, dl = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dl < 1e-5f) return;
            float ux = dx / dl, uz = dz / dl;
            float nx = -uz, nz = ux;             // prostopadła
            // Both ends are pushed out along the stroke by 0.65 * half, which is 0.00468 for half
            // = 0.0072, so neighbouring strokes overlap at shared points.
            float inset = ux * half * 0.65f, insetZ = uz * half * 0.65f,
                  ax2 = ax - inset, az2 = az - insetZ, bx2 = bx + inset, bz2 = bz + insetZ;
            // l0 and l1 are the two sides of the start end, and l2 and l3 the two sides of the far
            // end, each half away from the centre line.
            float l0x = ax2 - nx * half, l0z = az2 - nz * half, l1x = ax2 + nx * half, l1z = az2 + nz * half;
            float l2x = bx2 - nx * half, l2z = bz2 - nz * half, l3x = bx2 + nx * half, l3z = bz2 + nz * half;
            int pv = p.Count;
            // wierzchołki (8: górne i dolne na obu końcach)
            p.Add(l0x, yTop, l0z, 0, 1, 0, 0, 0);
            p.Add(l1x, yTop, l1z, 0, 1, 0, 1, 0);
            p.Add(l1x, yBot, l1z, 0, -1, 0, 1, 1);
            p.Add(l0x, yBot, l0z, 0, -1, 0, 0, 1);
            p.Add(l2x, yTop, l2z, 0, 1, 0, 0, 0);
            p.Add(l3x, yTop, l3z, 0, 1, 0, 1, 0);
            p.Add(l3x, yBot, l3z, 0, -1, 0, 1, 1);
            p.Add(l2x, yBot, l2z, 0, -1, 0, 0, 1);
            // pudełko: górna, dolna, boki, strony końcowe.
            p.Tri(sub, pv + 0, pv + 1, pv + 5); p.Tri(sub, pv + 0, pv + 5, pv + 4);
            p.Tri(sub, pv + 3, pv + 7, pv + 6); p.Tri(sub, pv + 3, pv + 6, pv + 2);
            p.Tri(sub, pv + 1, pv + 6, pv + 5); p.Tri(sub, pv + 1, pv + 2, pv + 6);
            p.Tri(sub, pv + 0, pv + 4, pv + 7); p.Tri(sub, pv + 0, pv + 7, pv + 3);
            p.Tri(sub, pv + 0, pv + 3, pv + 2); p.Tri(sub, pv + 0, pv + 2, pv + 1);
            p.Tri(sub, pv + 4, pv + 5, pv + 6); p.Tri(sub, pv + 4, pv + 6, pv + 7);
        }

        // Jednolity torus (jedna część).
        internal static Part RingUniform(string name, float R, float tube, int segU = 96, int segTube = 10)
        {
            // Each quad gets four fresh vertices from TorusV. The defaults give 96 * 10 * 4 = 3840
            // vertices.
            var p = new Part(name, 1);
            for (int i = 0; i < segU; i++)
            {
                double a0 = 2 * Math.PI * i / segU, a1 = 2 * Math.PI * (i + 1) / segU;
                for (int j = 0; j < segTube; j++)
                {
                    double b0 = 2 * Math.PI * j / segTube, b1 = 2 * Math.PI * (j + 1) / segTube;
                    int v00 = TorusV(p, R, tube, a0, b0);
                    int v10 = TorusV(p, R, tube, a1, b0);
                    int v11 = TorusV(p, R, tube, a1, b1);
                    int v01 = TorusV(p, R, tube, a0, b1);
                    // The winding matches the outward normal that TorusV computes.
                    p.Tri(0, v00, v11, v10);
                    p.Tri(0, v00, v01, v11);
                }
            }
            return p;
        }

        // Torus w naprzemiennych odcinkach (sub 0 / sub 1), dwa odcinki na runę.
        internal static Part Ring(string name, float R, float tube, int runes, int segPerRune = 4, int segTube = 8)
        {
            var p = new Part(name, 2);
            // Example: runes = 24 with segPerRune = 4 gives 192 segments around the ring.
            int total = runes * 2 * segPerRune;
            for (int i = 0; i < total; i++)
            {
                // The slot flips every segPerRune segments: 0 to 3 go to slot 0, 4 to 7 to slot 1,
                // and so on, giving each rune one band of each slot.
                int sub = (i / segPerRune) % 2 != 0 ? 1 : 0;
                double a0 = 2 * Math.PI * i / total, a1 = 2 * Math.PI * (i + 1) / total;
                for (int j = 0; j < segTube; j++)
                {
                    double b0 = 2 * Math.PI * j / segTube, b1 = 2 * Math.PI * (j + 1) / segTube;
                    int v00 = TorusV(p, R, tube, a0, b0);
                    int v10 = TorusV(p, R, tube, a1, b0);
                    int v11 = TorusV(p, R, tube, a1, b1);
                    int v01 = TorusV(p, R, tube, a0, b1);
                    p.Tri(sub, v00, v11, v10);
                    p.Tri(sub, v00, v01, v11);
                }
            }
            return p;
        }

        // Pierścień energii: kilka współosiowych warstw torusa z kolorem wierzchołków (alfa warstwy).
        internal static Part EnergyRing(string name, float R, int segU = 96, int segTube = 8)
        {
            var p = new Part(name, 1);
            // Each layer takes its tube radius and alpha from RingLayerR and RingLayerA on
            // MagiaNorn942Rules at the same index.
            for (int L = 0; L < MagiaNorn942Rules.RingLayerR.Length; L++)
            {
                float r = MagiaNorn942Rules.RingLayerR[L];
                float a = MagiaNorn942Rules.RingLayerA[L];
                // b0 is the first vertex of this layer, used to offset the grid indices below.
                int b0 = p.Count;
                // The inclusive bounds build a (segU + 1) × (segTube + 1) grid whose last row and
                // column repeat the first, so UVs run to the full length. Vertices are shared
                // between quads here. Example: 97 * 9 = 873 vertices per layer with the defaults.
                for (int i = 0; i <= segU; i++)
                {
                    double a0 = 2 * Math.PI * i / segU;
                    for (int j = 0; j <= segTube; j++)
                    {
                        double b = 2 * Math.PI * j / segTube;
                        TorusV(p, R, r, a0, b);
                        // Col follows each TorusV call so C stays aligned with V. Only the alpha
                        // differs between layers.
                        p.Col(1, 1, 1, a);
                    }
                }
                int stride = segTube + 1;
                for (int i = 0; i < segU; i++)
                    for (int j = 0; j < segTube; j++)
                    {
                        // Grid cell (i, j) uses the rows i and i + 1 with the stride of one row.
                        int v00 = b0 + i * stride + j, v10 = b0 + (i + 1) * stride + j, v11 = b0 + (i + 1) * stride + j + 1, v01 = b0 + i * stride + j + 1;
                        p.Tri(0, v00, v11, v10);
                        p.Tri(0, v00, v01, v11);
                    }
            }
            return p;
        }

        // Tarcza z reliefem: wysokość h01(x, z) w 0..1 razy amp, wygaszana ku krawędzi; normalne z różnic centralnych.
        internal static Part ReliefDisc(string name, float r, int rings, int segs, Func<float, float, float> h01, float amp)
        {
            var p = new Part(name, 1);
            // The height is sampled from h01, with a null h01 giving a flat disc. NaN or infinite
            // samples become 0, the value is clamped to 0..1, scaled by amp, and multiplied by
            // EdgeFade of the radius divided by r.
            Func<float, float, float> height = (x, z) =>
            {
                float rn = (float)Math.Sqrt(x * x + z * z) / r;
                float h = h01 != null ? h01(x, z) : 0f;
                if (float.IsNaN(h) || float.IsInfinity(h)) h = 0f;
                h = Math.Max(0f, Math.Min(1f, h));
                return amp * h * MagiaNorn942Rules.EdgeFade(rn);
            };
            // The centre is vertex 0. Ring k occupies indices 1 + (k - 1) * segs onward. Example:
            // rings = 2, segs = 4 gives ring 1 as 1..4 and ring 2 as 5..8.
            p.Add(0, height(0f, 0f), 0, 0, 1, 0, 0.5f, 0.5f);
            for (int k = 1; k <= rings; k++)
            {
                float rk = r * k / rings;
                for (int i = 0; i < segs; i++)
                {
                    double a = 2 * Math.PI * i / segs;
                    float x = rk * (float)Math.Cos(a), z = rk * (float)Math.Sin(a);
                    p.Add(x, height(x, z), z, 0, 1, 0, 0.5f + x / (2f * r), 0.5f + z / (2f * r));
                }
            }
            // This fan joins the centre to the first ring. The modulo wraps the last slice back to
            // index 1, so no seam vertex is duplicated.
            for (int i = 0; i < segs; i++)
            {
                int i0 = 1 + i, i1 = 1 + (i + 1) % segs;
                p.Tri(0, 0, i1, i0);
            }
            // This loop stitches each ring to the next outer one with two triangles per slice,
            // also wrapping with modulo.
            for (int k = 1; k < rings; k++)
            {
                int inner = 1 + (k - 1) * segs, outer = 1 + k * segs;
                for (int i = 0; i < segs; i++)
                {
                    int v00 = inner + i, v01 = inner + (i + 1) % segs;
                    int v10 = outer + i, v11 = outer + (i + 1) % segs;
                    p.Tri(0, v00, v01, v11);
                    p.Tri(0, v00, v11, v10);
                }
            }
            // The sampling step is half the ring spacing. The +Y normals given to Add are
            // overwritten with (-dh/dx, 1, -dh/dz) normalized, so a flat area keeps +Y.
            float d = r / rings * 0.5f;
            for (int i = 0; i < p.Count; i++)
            {
                float x = p.V[i * 3], z = p.V[i * 3 + 2];
                float dhx = height(x + d, z) - height(x - d, z);
                float dhz = height(x, z + d) - height(x, z - d);
                float nx = -dhx / (2f * d), nz = -dhz / (2f * d), ny = 1f;
                float nl = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                p.N[i * 3] = nx / nl;
                p.N[i * 3 + 1] = ny / nl;
                p.N[i * 3 + 2] = nz / nl;
            }
            return p;
        }

        // Wierzchołek torusa w płaszczyźnie XZ: a - kąt wokół osi, b - kąt wokół rury.
        private static int TorusV(Part p, float R, float r, double a, double b)
        {
            // a sweeps around the main circle and b around the tube. The normal (cb·ca, sb, cb·sa)
            // is already unit length. Example: b = 0 is the outermost point at radius R + r with a
            // radial normal.
            float ca = (float)Math.Cos(a), sa = (float)Math.Sin(a);
            float cb = (float)Math.Cos(b), sb = (float)Math.Sin(b);
            float x = (R + r * cb) * ca;
            float z = (R + r * cb) * sa;
            float y = r * sb;
            // UVs are arc lengths, a·R along the ring and b·r around the tube.
            return p.Add(x, y, z, cb * ca, sb, cb * sa, (float)(a * R), (float)(b * r));
        }

        // Stół: podstawa kamienna, grafitowa noga ze złotym pierścieniem, blat i mapa na wierzchu.
        internal static Part Table(int seg = 64)
        {
            // All four material slots are created even though each band writes to one slot.
            var p = new Part("MR_StolNorn", SubCount);
            // Each profile starts where the previous one ended, so the silhouette is continuous
            // and only the material changes at the joins. The stone base runs from the floor at
            // PlinthR up to 0.26.
            Lathe(p, SubStone, new[] { PlinthR, 0f, PlinthR, 0.18f, 2.05f, 0.26f, 1.62f, 0.26f }, seg, false);
            Lathe(p, SubGraphite, new[] { 1.62f, 0.26f, 1.48f, 0.34f, 1.3f, 0.5f }, seg, false);
            // Gold band between heights 0.5 and 0.62 on the leg.
            Lathe(p, SubGold, new[] { 1.3f, 0.5f, 1.34f, 0.52f, 1.34f, 0.6f, 1.3f, 0.62f }, seg, false);
            Lathe(p, SubGraphite, new[] { 1.3f, 0.62f, 1.42f, 0.76f, 1.7f, 0.9f, 1.92f, 0.96f }, seg, false);
            Lathe(p, SubGraphite, new[] { 1.92f, 0.96f, 2f, 0.97f }, seg, false);
            // Rim bead rising to TableTopY, then stepping inward.
            Lathe(p, SubGraphite, new[] { 2f, 0.97f, 2.03f, 0.99f, 2.03f, 1.08f, 2f, TableTopY, 1.96f, 1.115f }, seg, false);
            // Drops inward to MapR at 1.105. The map disc follows at 1.103 with mapUv, so its
            // texture spans 0..1 across the disc.
            Lathe(p, SubGraphite, new[] { 1.96f, 1.115f, 1.86f, 1.115f, MapR, 1.105f }, seg, false);
            Disc(p, SubMap, MapR, 1.103f, seg, true);
            return p;
        }

        // Pylon: ośmiokątna kolumna z kamienną stopą, złotymi opaskami i szpicem.
        internal static Part Pylon()
        {
            // Every band uses 8 slices with flatSides, so the column is octagonal with flat
            // facets.
            var p = new Part("MR_PylonNorn", SubCount);
            Lathe(p, SubStone, new[] { 0.62f, 0f, 0.62f, 0.2f, 0.52f, 0.28f, 0.36f, 0.28f }, 8, true);
            Lathe(p, SubGraphite, new[] { 0.36f, 0.28f, 0.32f, 0.85f }, 8, true);
            Lathe(p, SubGold, new[] { 0.32f, 0.85f, 0.345f, 0.87f, 0.345f, 0.97f, 0.31f, 0.99f }, 8, true);
            Lathe(p, SubGraphite, new[] { 0.31f, 0.99f, 0.26f, 1.75f }, 8, true);
            Lathe(p, SubGold, new[] { 0.26f, 1.75f, 0.285f, 1.77f, 0.285f, 1.86f, 0.25f, 1.88f }, 8, true);
            Lathe(p, SubGraphite, new[] { 0.25f, 1.88f, 0.22f, 2.2f }, 8, true);
            // The cap ends at r = 0 at PylonTopY, so Lathe closes it as a fan to a point.
            Lathe(p, SubGold, new[] { 0.22f, 2.2f, 0.27f, 2.24f, 0f, PylonTopY }, 8, true);
            return p;
        }

        // Kontrola bryły: NaN, indeksy, kompletne trójkąty, zgodność nawinięcia z normalnymi, limit wierzchołków.
        internal static bool Check(Part p, out string why)
        {
            // Tests run in order and the first failure sets why and returns false.
            why = "ok";
            if (p == null || p.Count == 0) { why = "pusta bryła"; return false; }
            // Positions must be finite. Normals are only checked for NaN.
            for (int i = 0; i < p.V.Count; i++)
                if (float.IsNaN(p.V[i]) || float.IsInfinity(p.V[i])) { why = "NaN w wierzchołkach"; return false; }
            for (int i = 0; i < p.N.Count; i++)
                if (float.IsNaN(p.N[i])) { why = "NaN w normalnych"; return false; }
            int tris = 0;
            foreach (List<int> s in p.Sub)
            {
                // Each slot must hold whole triangles, and every index must address an existing
                // vertex.
                if (s.Count % 3 != 0) { why = "niepełny trójkąt"; return false; }
                foreach (int idx in s)
                    if (idx < 0 || idx >= p.Count) { why = "zły indeks"; return false; }
                tris += s.Count / 3;
            }
            if (tris == 0) { why = "brak trójkątów"; return false; }
            // The face normal is the cross product (b - a) × (c - a). A triangle counts as flipped
            // when this points against the sum of its three vertex normals. Degenerate triangles
            // give a zero product and are not counted.
            int flipped = 0;
            foreach (List<int> s in p.Sub)
            {
                for (int t = 0; t < s.Count; t += 3)
                {
                    int a = s[t] * 3, b = s[t + 1] * 3, c = s[t + 2] * 3;
                    float e1x = p.V[b] - p.V[a], e1y = p.V[b + 1] - p.V[a + 1], e1z = p.V[b + 2] - p.V[a + 2];
                    float e2x = p.V[c] - p.V[a], e2y = p.V[c + 1] - p.V[a + 1], e2z = p.V[c + 2] - p.V[a + 2];
                    float fx = e1y * e2z - e1z * e2y;
                    float fy = e1z * e2x - e1x * e2z;
                    float fz = e1x * e2y - e1y * e2x;
                    float nx = p.N[a] + p.N[b] + p.N[c];
                    float ny = p.N[a + 1] + p.N[b + 1] + p.N[c + 1];
                    float nz = p.N[a + 2] + p.N[b + 2] + p.N[c + 2];
                    if (fx * nx + fy * ny + fz * nz < 0f) flipped++;
                }
            }
            if (flipped > 0) { why = "odwrócone trójkąty: " + flipped; return false; }
            // The vertex limit is checked last and keeps counts below the 65535 reach of 16-bit
            // indices.
            if (p.Count > 65000) { why = "za dużo wierzchołków (" + p.Count + ")"; return false; }
            return true;
        }

        // Eksport do OBJ; offset[i] = { dx, dy, dz, obrót wokół X w stopniach }.
        internal static string Obj(IList<Part> parts, IList<string[]> subMtl, IList<float[]> offset)
        {
            var sb = new StringBuilder();
            // Invariant culture makes numbers use '.' as the decimal separator regardless of the
            // system locale.
            CultureInfo inv = CultureInfo.InvariantCulture;
            // OBJ indices are 1-based and global over the file, so each part's local index is
            // shifted by 1 plus the vertices written before it. Example: after a part with 100
            // vertices, local index 0 becomes 101.
            int baseIdx = 0;
            for (int pi = 0; pi < parts.Count; pi++)
            {
                Part e = parts[pi];
                // A missing offset entry becomes four zeros, meaning no translation and no
                // rotation. An array of three values gives translation without rotation.
                float[] off = offset != null && pi < offset.Count ? offset[pi] : new float[4];
                double rot = off.Length > 3 ? off[3] * Math.PI / 180d : 0d;
                float cr = (float)Math.Cos(rot), sr = (float)Math.Sin(rot);
                sb.Append("o ").Append(e.Name).Append('\n');
                for (int i = 0; i < e.Count; i++)
                {
                    float x = e.V[i * 3], y = e.V[i * 3 + 1], z = e.V[i * 3 + 2];
                    // Positions are rotated about X first and then translated. Normals get the
                    // same rotation without translation, and x stays unchanged for both.
                    float ry = y * cr - z * sr, rz = y * sr + z * cr;
                    float nx = e.N[i * 3], ny = e.N[i * 3 + 1], nz = e.N[i * 3 + 2];
                    float rny = ny * cr - nz * sr, rnz = ny * sr + nz * cr;
                    // Positions and UVs are written with up to five decimals and normals with
                    // four, with trailing zeros dropped.
                    sb.Append("v ").Append((x + off[0]).ToString("0.#####", inv)).Append(' ').Append((ry + off[1]).ToString("0.#####", inv)).Append(' ').Append((rz + off[2]).ToString("0.#####", inv)).Append('\n');
                    sb.Append("vn ").Append(nx.ToString("0.####", inv)).Append(' ').Append(rny.ToString("0.####", inv)).Append(' ').Append(rnz.ToString("0.####", inv)).Append('\n');
                    sb.Append("vt ").Append(e.T[i * 2].ToString("0.#####", inv)).Append(' ').Append(e.T[i * 2 + 1].ToString("0.#####", inv)).Append('\n');
                }
                // Empty slots are skipped, so no empty usemtl group is written. subMtl[pi][s]
                // names the material for slot s of part pi.
                for (int s = 0; s < e.Sub.Length; s++)
                {
                    if (e.Sub[s].Count == 0) continue;
                    sb.Append("usemtl ").Append(subMtl[pi][s]).Append('\n');
                    for (int t = 0; t < e.Sub[s].Count; t += 3)
                    {
                        // Every vertex wrote exactly one v, vt and vn line, so the same index
                        // serves all three references in a face.
                        int a = e.Sub[s][t] + 1 + baseIdx, b = e.Sub[s][t + 1] + 1 + baseIdx, c = e.Sub[s][t + 2] + 1 + baseIdx;
                        sb.Append("f ").Append(a).Append('/').Append(a).Append('/').Append(a).Append(' ')
                          .Append(b).Append('/').Append(b).Append('/').Append(b).Append(' ')
                          .Append(c).Append('/').Append(c).Append('/').Append(c).Append('\n');
                    }
                }
                baseIdx += e.Count;
            }
            return sb.ToString();
        }
    }
}
