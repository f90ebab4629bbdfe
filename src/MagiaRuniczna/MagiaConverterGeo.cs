namespace MagiaRuniczna {
using System;
using System.Collections.Generic;

internal static partial class MagiaConverterGeo {
    internal const int AtlasSize = 256;
    internal const int AtlasCells = 6;
    /// <summary>
    /// 256 / 6 truncates to 42, so the six cells cover 252 pixels and the last 4 columns and rows
    /// of the atlas stay background only.
    /// </summary>
    internal const int CellPx = AtlasSize / AtlasCells;
    /// <summary>
    /// Only 29 of the 36 atlas cells carry a glyph; indices 24 and above read from the bind-stroke
    /// table instead of the main one.
    /// </summary>
    internal const int GlyphCount = 29;
    internal const int SubMeshes = 4;
    internal const int FacesMin = 14;
    internal const int FacesMax = 20;
    internal const float InnerScale = 0.76f;
    internal const float InnerRaise = 0.006f;
    internal const float CubeSize = 0.36f;
    internal const float FrameUv = 0.985f;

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

        internal V3 Norm() {
            float L = Len();
            // A near-zero vector normalizes to +Y instead of dividing by zero, so callers always
            // get a unit vector.
            if (L < 1e-9f) {
                return new V3(0f, 1f, 0f);
            }
            return new V3(X / L, Y / L, Z / L);
        }
    }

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
    /// Returns the 12 icosahedron vertices scaled onto the unit sphere; (0, 1, phi) has length
    /// sqrt(1 + phi²) ≈ 1.902 before the scaling.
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

    internal static int SeedFrom(long objectNumber, uint variety) {
        // Multiplication binds tighter than XOR, so this is (objectNumber * 1000003) ^ (variety *
        // 2654435761). Folding the high 32 bits into the low ones keeps both halves of the long in
        // the int seed.
        long mixed = objectNumber * 1000003L ^ variety * 2654435761L;
        return (int)(mixed ^ (mixed >> 32));
    }

    // Deterministyczna wypukła bryła z ziarna.
    // Zapas: ośmiościan.
    internal static Cube Build(int seed) {
        // Up to 60 derived seeds are tried, each 7919 apart, so the same seed always yields the
        // same attempt sequence and the same result.
        for (int attempt = 0; attempt < 60; attempt++) {
            int wanted = seed + attempt * 7919;
            V3[] pts = Points(wanted);
            List<int[]> hull = Hull(pts);
            // A hull whose face count falls outside 14..20 is rejected and the next derived seed
            // is tried.
            if (hull.Count < FacesMin || hull.Count > FacesMax) {
                continue;
            }
            HashSet<int> used = new HashSet<int>();
            foreach (int[] t in hull) {
                used.Add(t[0]);
                used.Add(t[1]);
                used.Add(t[2]);
            }
            // For a closed triangulated convex hull, Euler's formula gives V = (F + 4) / 2 (for
            // example 16 faces give 10 vertices). A mismatch means some points lie inside or are
            // degenerate, so the attempt is skipped.
            if (used.Count != (hull.Count + 4) / 2) {
                continue;
            }
            Cube c = Assemble(pts, hull, wanted);
            c.HullVertices = used.Count;
            // The stored seed is the derived one that succeeded, not the seed passed in.
            c.UsedSeed = wanted;
            return c;
        }
        // After 60 rejected attempts the result is a fixed octahedron that ignores the seed.
        Cube z = Octahedron();
        return z;
    }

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
        // The projection parameter t is clamped to 0..1 so the distance is to the segment, not the
        // infinite line. A zero-length segment measures to its start point.
        float t = len2 < 1e-9f ? 0f : Math.Max(0f, Math.Min(1f, (fx * dx + fy * dy) / len2));
        float ex = px - (ax + dx * t);
        float ey = py - (ay + dy * t);
        return (float)Math.Sqrt(ex * ex + ey * ey);
    }

    private static float[][] StrokesOf(int g) {
        // Glyphs 24..28 map to bind strokes 0..4.
        if (g >= 24) {
            return MagiaRuneGlyphTable.BindStrokes[g - 24];
        }
        return MagiaRuneGlyphTable.Strokes[g];
    }

    // Atlas 6×6. Tło: szum z MagiaAltarTexGen.
    internal static byte[] Atlas() {
        int S = AtlasSize;
        byte[] px = new byte[S * S * 4];
        int cells = AtlasCells;
        for (int y = 0; y < S; y++) {
            for (int x = 0; x < S; x++) {
                float u = (x + 0.5f) / S;
                float v = (y + 0.5f) / S;
                float n1 = MagiaAltarTexGen.Fbm(u, v, 12, 3, 77);
                float n2 = MagiaAltarTexGen.VNoise(u, v, 40, 9, 91);
                float baseA = 0.02f + 0.04f * n1 + 0.012f * (n2 > 0.92f ? 1f : 0f);
                float r = baseA * 0.9f;
                float g = baseA * 0.85f;
                float b = baseA * 1.25f;
                int cx = x / CellPx;
                int cy = y / CellPx;
                // The x and y bounds exclude the uncovered border strip beyond 6 × 42 = 252
                // pixels.
                if (cx < cells && cy < cells && x < cells * CellPx && y < cells * CellPx) {
                    int glyph = cy * cells + cx;
                    if (glyph < GlyphCount) {
                        // lx and ly run roughly from -0.5 to 0.5 across a cell, measured from its
                        // center.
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
                        // Shifting by the stroke box's horizontal middle centers each glyph
                        // horizontally. The vertical offset of 0.5 is fixed, not computed.
                        float cxs = (minX + maxX) * 0.5f;
                        foreach (float[] s in strokes) {
                            for (int i = 0; i + 3 < s.Length; i += 2) {
                                d = Math.Min(d, SegD(gx + cxs, gy + 0.5f,
                                    s[i], s[i + 1], s[i + 2], s[i + 3]));
                            }
                        }
                        // Converts the stroke-space distance back to pixels. With scale 0.4 and
                        // 42-pixel cells, one stroke unit is 16.8 pixels.
                        float width = d * scale * CellPx;
                        // Ink is full within 0.9 pixels of a stroke and fades to zero by 1.8
                        // pixels.
                        float ink = 1f - Smooth(0.9f, 1.8f, width);
                        float halo = (float)Math.Exp(-(width * width) / 7f) * 0.28f;
                        // Odd glyph indices are drawn in the first tint and even ones in the
                        // second.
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

    private static byte[] AtlasPainted(bool gold, bool emit) {
        int S = AtlasSize;
        byte[] px = new byte[S * S * 4];
        int cells = AtlasCells;
        for (int y = 0; y < S; y++) {
            for (int x = 0; x < S; x++) {
                float r = 0f;
                float g = 0f;
                float b = 0f;
                // In emit mode alpha starts at 0 and later becomes the rune power, so background
                // pixels are fully transparent. Otherwise alpha stays 1 everywhere.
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
                        // This ink edge (0.8 to 2 pixels) is wider than in Atlas, and the halo is
                        // both broader and stronger.
                        float ink = 1f - Smooth(0.8f, 2f, width);
                        float halo = (float)Math.Exp(-(width * width) / 10f) * 0.45f;
                        float power = Math.Min(1f, ink + halo);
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

    private static float Smooth(float lo, float hi, float v) {
        // hi must differ from lo; the input is clamped to 0..1 before the smoothstep curve.
        float t = Math.Max(0f, Math.Min(1f, (v - lo) / (hi - lo)));
        return t * t * (3f - 2f * t);
    }

    private static byte To8(float v) {
        // The + 0.5 rounds to nearest, and the result is clamped to 0..255 so colors summing above
        // 1 saturate instead of wrapping.
        return (byte)Math.Max(0, Math.Min(255, (int)(v * 255f + 0.5f)));
    }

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
            // Each face produces 7 triangles: 6 in submesh 0 (18 indices) plus one spread across
            // submeshes 1..3. At most 20 faces gives 140.
            expect(c.Triangles == c.Faces * 7 && !(c.Triangles > 140), "trójkąty " + k);
            expect(c.Tris[0].Count == c.Faces * 18
                && c.Tris[1].Count + c.Tris[2].Count + c.Tris[3].Count == c.Faces * 3,
                "podsiatki " + k);
            expect(OutwardAndUv(c), "normalne/UV " + k);
        }
        // Up to 4 octahedron fallbacks in 200 seeds are tolerated.
        expect(plains <= 4, "zapas ośmiościanu użyty " + plains + " razy na 200");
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
        detail = ok
            ? "200 ziaren: ściany " + minFaces + "…" + maxFaces
                + ", najwyżej " + maxTris + " trójkątów, zapas " + plains
            : d;
        return ok;
    }
}
}
