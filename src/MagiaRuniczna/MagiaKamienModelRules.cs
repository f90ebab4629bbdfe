/*
 * Builds a rune-stone mesh procedurally as plain lists of positions, UVs and triangle indices. A
 * closed outline in the XY plane is traced once and reused. Both faces are filled with rings
 * shrunk toward an inner centre, a bevelled rim and a side band join them, and a raised snake
 * band, rune strokes and three base boulders are added on top. Every piece appends to one Bryla,
 * whose V returns the new vertex index that later Tri and Quad calls refer to, so vertices must
 * exist before the faces that use them. Part 0 holds stone and boulders, part 1 the snake and part
 * 2 the runes.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>Logika bryły kamienia run — czyste dane, test autonomiczny.</summary>
    internal static class MagiaKamienModelRules
    {
        // ----- Postać -----
        internal const float Skala = 1.35f;
        internal const float Wys = 2.15f;
        internal const float SzerDol = 1.1f;
        internal const float Grub = 0.42f;
        internal const float Faza = 0.05f;          // cofnięcie obrzeża względem twarzy
        internal const int Obrys = 56;
        internal const int Pierscienie = 9;
        internal const float UMin = -0.7f, USpan = 1.4f;    // rozpiętość obrysu w UV
        internal const float VSpan = 2.3f;                  // wysokość w UV

        // ----- Runy -----
        [ThreadStatic] private static int s_przodKraw, s_tylKraw;   // pierwszy wierzchołek obrzeża, przód i tył
        internal const float PoleX = 0.34f, PoleY0 = 0.36f, PoleY1 = 1.58f;   // pole run

        // ----- Szum powierzchni -----
        private static float H(int i)
        {
            unchecked
            {
                // Integer hash mapped to [0, 1]: multiply, xor-shift and multiply again in
                // wrapping uint arithmetic, then keep the low 16 bits and divide by 65535.
                uint h = (uint)i * 0x9E3779B1u;
                h = (h ^ (h >> 13)) * 1274126177u;
                return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
            }
        }

        private static float Szum(float x, int seed)
        {
            float s = 0f, amp = 1f, f = 1f, sum = 0f;
            // One-dimensional value noise in three octaves: each octave hashes the two lattice
            // points around x * f and blends them with a smoothstep weight, with amplitude halving
            // and frequency growing by 2.1; seed and octave shift the hash input so each gives its
            // own sequence.
            for (int o = 0; o < 3; o++)
            {
                float t = x * f;
                int i = (int)Math.Floor(t);
                float u = t - i, w = u * u * (3f - 2f * u);
                s += amp * (H(i + seed * 977 + o * 131) * (1f - w) + H(i + 1 + seed * 977 + o * 131) * w);
                sum += amp; amp *= 0.5f; f *= 2.1f;
            }
            // Dividing by the amplitude sum 1.75 keeps the mix in [0, 1] before it is stretched.
            return s / sum * 2f - 1f;               // ~[-1,1]
        }

        // ----- Obrys kamienia w płaszczyźnie XY -----
        internal static List<float[]> ObrysPunkty()
        {
            var ob = new List<float[]>();
            int n = Obrys;
            // The 56 samples do not repeat the first point, so callers close the loop with (k + 1)
            // % n. t splits the loop into four arcs in order: bottom left to right, right side up,
            // top arc right to left, left side down. Example: k = 8 gives t ≈ 0.143, still on the
            // bottom, with x = -0.55 + 1.1 * 0.952 ≈ 0.497.
            for (int k = 0; k < n; k++)
            {
                float t = (float)k / n;
                float x, y;
                if (t < 0.15f)                             // spód zamyka bryłę od dołu
                {
                    float u = t / 0.15f;
                    x = -0.55f + SzerDol * u;
                    y = 0.02f * Szum(u * 3f, 1);
                }
                else if (t < 0.45f)                        // bok prosto do góry, nierówny
                {
                    float u = (t - 0.15f) / 0.3f;
                    // Both sides stop at Wys * 0.68 ≈ 1.46, where the top arc starts, so the
                    // pieces meet up to their noise terms.
                    y = u * Wys * 0.68f;
                    x = 0.55f * (1f - 0.1f * u) + 0.035f * Szum(u * 4f, 2);
                }
                else if (t < 0.70f)                        // zaokrąglony czubek
                {
                    float u = (t - 0.45f) / 0.25f;
                    var a = u * Math.PI;
                    // The arc is half an ellipse of half-width 0.495 and height Wys * 0.32 ≈ 0.69,
                    // shrunk by up to 12% toward its end, so the peak at u = 0.5 lands near y ≈
                    // 1.46 + 0.69 * 0.94 ≈ 2.11 before noise.
                    float R = 0.55f * 0.9f, Rh = Wys * 0.32f;
                    float rub = 0.06f * (float)Math.Sin(a);          // czubek lekko przesunięty w bok
                    x = (float)(Math.Cos(a) * R) + rub + 0.03f * Szum(u * 5f, 3);
                    y = Wys * 0.68f + (float)(Math.Sin(a) * Rh) * (1f - 0.12f * u) + 0.025f * Szum(u * 6f, 4);
                }
                else                                       // drugi bok z powrotem w dół
                {
                    float u = (t - 0.7f) / 0.3f;
                    y = (1f - u) * Wys * 0.68f;
                    x = -0.55f * (1f - 0.1f * (1f - u)) - 0.04f * Szum(u * 4f, 5) - 0.02f;
                }
                ob.Add(new float[] { x, y });
            }
            return ob;
        }

        /// <summary>Nierówność lica kamienia.</summary>
        private static float Lico(float x, float y, int seed)
        {
            // Two noise layers along slanted lines give a depth offset of at most about 0.03; with
            // seed 11 it also lifts the snake and rune strokes so they follow the front relief.
            return 0.018f * Szum(x * 2.3f + y * 0.7f, seed) + 0.012f * Szum(y * 3.1f - x, seed + 7);
        }
        /// <summary>
        /// U maps outline x from [-0.7, 0.7] into the left texture half [0, 0.5]; UB maps it
        /// mirrored into the right half, x = 0.7 to 0.5 and x = -0.7 to 1. This matches the split
        /// that Piksel makes at u = 0.5.
        /// </summary>
        private static float U(float x) { return (x - UMin) / USpan * 0.5f + 0f; }
        private static float UB(float x) { return (0.7f - x) / USpan * 0.5f + 0.5f; }
        private static float Vv(float y) { return y / VSpan; }

        // ----- Zbiórka -----
        internal static Bryla Buduj()
        {
            var b = new Bryla();
            var ob = ObrysPunkty();
            int n = ob.Count;
            // Rings shrink toward (cx, cy); z0 is half the thickness, the base depth of each face.
            float cx = 0f, cy = 0.903f;
            float z0 = Grub / 2f;

            // --- dwie twarze: przód i tył, pierścienie od środka do obrysu ---
            for (int side = 0; side < 2; side++)
            {
                // sg puts the front at +z and the back at -z; the back also uses UB, so its
                // texture is mirrored.
                float sg = side == 0 ? 1f : -1f;
                // The centre vertex sits 0.02 above z0, the top of the slight bulge the rings fall
                // away from.
                int ci = b.V(cx, cy, sg * (z0 + 0.02f),
                             side == 0 ? U(cx) : UB(cx), Vv(cy));
                int prev = -1;
                for (int ring = 1; ring <= Pierscienie; ring++)
                {
                    float r = (float)ring / Pierscienie;
                    // Rings scale the outline by ring / 9 and then by 1 / 1.1, so ring 1 uses
                    // 0.101 and ring 9 uses 0.909, leaving the last step out to the full outline
                    // for the rim.
                    float rad = r * (1f / 1.10f);
                    int start = b.Count;
                    for (int k = 0; k < n; k++)
                    {
                        float x = cx + (ob[k][0] - cx) * rad;
                        float y = cy + (ob[k][1] - cy) * rad;
                        // The bulge 0.02 * (1 - r * r) falls from about 0.0198 at ring 1 to 0 at
                        // ring 9; Lico gets seed 11 on the front and 12 on the back.
                        float z = sg * (z0 + 0.02f * (1f - r * r) + Lico(x, y, side + 11));
                        b.V(x, y, z, side == 0 ? U(x) : UB(x), Vv(y));
                    }
                    for (int k = 0; k < n; k++)
                    {
                        int a0 = start + k, a1 = start + (k + 1) % n;
                        // Ring 1 is a fan around the centre vertex; later rings are bridged to the
                        // previous ring starting at prev. Front and back use opposite vertex
                        // order, so their triangles face opposite ways.
                        if (ring == 1) { if (side == 0) b.Tri(0, ci, a0, a1); else b.Tri(0, ci, a1, a0); }
                        else
                        {
                            int p0 = prev + k, p1 = prev + (k + 1) % n;
                            if (side == 0) b.Quad(0, p0, a0, a1, p1);
                            else b.Quad(0, p0, p1, a1, a0);
                        }
                    }
                    prev = start;
                }
                // obrzeże: na obrysie skok w tył o fazę
                int rim = b.Count;
                for (int k = 0; k < n; k++)
                    b.V(ob[k][0], ob[k][1], sg * (z0 - Faza), side == 0 ? U(ob[k][0]) : UB(ob[k][0]), Vv(ob[k][1]));
                for (int k = 0; k < n; k++)
                {
                    int i0 = prev + k, i1 = prev + (k + 1) % n, i2 = rim + k, i3 = rim + (k + 1) % n;
                    if (side == 0) b.Quad(0, i0, i2, i3, i1);
                    else b.Quad(0, i0, i1, i3, i2);
                }
                if (side == 0) s_przodKraw = rim; else s_tylKraw = rim;
            }

            // --- bok: pas między obrzeżem przodu i tyłu ---
            float[] keys = new float[n + 1];
            float per = 0f;
            for (int k = 1; k <= n; k++)
            {
                float dx = ob[k % n][0] - ob[k - 1][0], dy = ob[k % n][1] - ob[k - 1][1];
                per += (float)Math.Sqrt(dx * dx + dy * dy);
                keys[k] = per;
            }
            int gBase = b.Count;
            // The loop runs to n inclusive, so point 0 is emitted twice, with u = 0.5 and u = 1;
            // this seam stops the last quad from stretching the texture back across the whole
            // band. The band's u stays in the right half of the texture.
            for (int k = 0; k <= n; k++)
            {
                float u = 0.5f + 0.5f * (keys[k] / per), v = Vv(ob[k % n][1]);
                // Math.Min caps the back edge's shifted u at 1 near the seam.
                float rat = 0.16f / per;            // szerokość boku w UV
                b.V(ob[k % n][0], ob[k % n][1], z0 - Faza, u, v);
                b.V(ob[k % n][0], ob[k % n][1], -(z0 - Faza), Math.Min(1f, u + rat), v);
            }
            for (int k = 0; k < n; k++)
            {
                // Vertices come in pairs per outline point, front then back, so pair k starts at
                // gBase + 2k.
                int a = gBase + k * 2, c = gBase + k * 2 + 1, na = gBase + (k + 1) * 2, nc = gBase + (k + 1) * 2 + 1;
                b.Quad(0, a, c, nc, na);
            }

            // --- wąż, runy i podstawa ---
            Waz(b, ob, cx, cy, z0);
            Runy(b, z0);
            Podstawa(b);
            return b;
        }

        /// <summary>Wąż: wypukły pas biegnący po przedniej twarzy wzdłuż obrysu.</summary>
        private static void Waz(Bryla b, List<float[]> ob, float cx, float cy, float z0)
        {
            int n = ob.Count;
            // Integer truncation gives points 9 to 54 of 56, so the bottom edge (points 0 to 8)
            // and point 55 stay free; w runs from 0 to 1 along the band.
            int k0 = (int)(n * 0.17f), k1 = (int)(n * 0.98f);
            int prevA = -1, prevB = -1;
            for (int k = k0; k <= k1; k++)
            {
                float w = (float)(k - k0) / (k1 - k0);
                float near = 0.80f, far = 0.88f;
                float rP = 1f - 0.35f * Math.Abs(w - 0.5f) * 2f;   // najszerszy pośrodku
                // The band lies between outline scales tgR - tgW and tgR + tgW around (cx, cy),
                // with tgR = 0.84 and tgW = 0.04 * rP; rP is 0.65 at the ends and 1 in the middle,
                // so the width is 0.052 to 0.08 of the radius, and past w = 0.94 tgW grows by 1.8.
                float tgR = (near + far) / 2f, tgW = (far - near) / 2f * rP;
                if (w > 0.94f) tgW *= 1.8f;             // koniec szerszy
                float xa = cx + (ob[k % n][0] - cx) * (tgR - tgW), ya = cy + (ob[k % n][1] - cy) * (tgR - tgW);
                float xb = cx + (ob[k % n][0] - cx) * (tgR + tgW), yb = cy + (ob[k % n][1] - cy) * (tgR + tgW);
                // The top sits 0.035 above z0 on the front relief and ripples by ±0.012 through
                // sin(40w).
                float z = z0 + 0.035f + Lico((xa + xb) / 2f, (ya + yb) / 2f, 11) +
                          0.012f * (float)Math.Sin(w * 40f);
                int a = b.V(xa, ya, z, w, 0f), c = b.V(xb, yb, z, w, 1f);
                // Each step appends four vertices in the order a, c, aDol, cDol, 0.04 apart in
                // depth, so the previous lower vertices are prevA + 2 and prevB + 2; the quads
                // below rely on this order.
                int aDol = b.V(xa, ya, z - 0.04f, w, 0f), cDol = b.V(xb, yb, z - 0.04f, w, 1f);
                if (prevA >= 0)
                {
                    // From the second step on, three quads join the step to the previous one: top,
                    // inner wall and outer wall.
                    b.Quad(1, prevA, prevB, c, a);
                    b.Quad(1, prevA + 2, prevA, a, aDol);
                    b.Quad(1, prevB, prevB + 2, cDol, c);
                }
                prevA = a; prevB = c;
            }
        }

        // ----- Runy: kreski wypukłe nad przednią twarzą -----
        private static readonly float[][] Glify = new float[][]
        {
            new[] { 0.3f,0, 0.3f,1, 0.3f,0.75f, 0.7f,1, 0.3f,0.5f, 0.7f,0.75f },           // FE
            new[] { 0.3f,0, 0.3f,1, 0.3f,1, 0.7f,0.6f, 0.7f,0.6f, 0.7f,0f },               // UR
            new[] { 0.3f,0, 0.3f,1, 0.3f,0.75f, 0.65f,0.5f, 0.65f,0.5f, 0.3f,0.25f },      // AS
            new[] { 0.3f,0, 0.3f,1, 0.3f,1, 0.7f,0.75f, 0.3f,0.75f, 0.7f,0.5f },           // TH
            new[] { 0.5f,0, 0.5f,1, 0.5f,1, 0.2f,0.7f, 0.5f,1, 0.8f,0.7f },                // ANSUZ
            new[] { 0.3f,0, 0.3f,1, 0.7f,0, 0.7f,1, 0.3f,0.6f, 0.7f,0.4f },                // OTALA
            new[] { 0.5f,0, 0.5f,1, 0.5f,0.5f, 0.2f,0.9f, 0.5f,0.5f, 0.8f,0.9f },          // ALGIZ
            new[] { 0.3f,0, 0.7f,1, 0.7f,0, 0.3f,1 },                                      // VIRLA
            new[] { 0.5f,0, 0.5f,1, 0.25f,0.35f, 0.75f,0.65f },                            // TIWAZ
            new[] { 0.3f,0, 0.3f,1, 0.7f,0, 0.7f,1, 0.3f,1, 0.7f,0.6f, 0.7f,1, 0.3f,0.6f } // MANNAZ
        };

        /// <summary>
        /// Places 11 glyphs in rows of 3, 3, 3 and 2, each in a 0.14 by 0.20 cell, columns 0.17
        /// apart and rows 0.27 apart from y = 0.45. A glyph array holds segments as x0, y0, x1, y1
        /// in its unit cell. Glyph (glyph * 7 + row * 3) % 10 is chosen, so the first row uses 0, 7
        /// and 4. Negating x mirrors each cell about x = 0.
        /// </summary>
        private static void Runy(Bryla b, float z0)
        {
            float wd = 0.14f, wy = 0.20f, gap = 0.17f, dy = 0.27f;
            int glyph = 0;
            for (int row = 0; row < 4; row++)
            {
                float y0 = 0.45f + row * dy;
                int cols = row == 3 ? 2 : 3;
                for (int col = 0; col < cols; col++)
                {
                    // With three columns the cells start at x = -0.24, -0.07 and 0.10, centring
                    // the middle cell on 0.
                    float x0 = -(cols - 1) * gap / 2f + col * gap - wd / 2f;
                    var g = Glify[(glyph * 7 + row * 3) % Glify.Length];
                    glyph++;
                    // Only whole groups of four numbers are read.
                    for (int i = 0; i + 3 < g.Length; i += 4)
                        Kreska(b, -(x0 + g[i] * wd), y0 + g[i + 1] * wy, -(x0 + g[i + 2] * wd), y0 + g[i + 3] * wy, z0);
                }
            }
        }

        /// <summary>
        /// Builds one stroke as a thin box: a front quad 0.015 to each side of the segment, 0.03
        /// above z0 plus the front relief, and four walls 0.045 deeper. (nx, ny) is the unit normal
        /// times the half-width; near-zero segments return early since the normal divides by len.
        /// </summary>
        private static void Kreska(Bryla b, float x0, float y0, float x1, float y1, float z0)
        {
            float dx = x1 - x0, dy = y1 - y0;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 0.0001f) return;
            float w = 0.015f, nx = -dy / len * w, ny = dx / len * w;
            float ex = dx / len * w * 0.6f, ey = dy / len * w * 0.6f;   // wydłużenie na końcach, by wiązać kąty
            x0 -= ex; y0 -= ey; x1 += ex; y1 += ey;
            float za = z0 + 0.03f + Lico(x0, y0, 11), zb = z0 + 0.03f + Lico(x1, y1, 11);
            // front
            int p0 = b.V(x0 + nx, y0 + ny, za, 0f, 0f), p1 = b.V(x1 + nx, y1 + ny, zb, 1f, 0f);
            int p2 = b.V(x1 - nx, y1 - ny, zb, 1f, 1f), p3 = b.V(x0 - nx, y0 - ny, za, 0f, 1f);
            // The walls reuse p0 to p3 and join them to the deeper copies q0 to q3.
            b.Quad(2, p0, p3, p2, p1);
            // ścianki boczne
            float d = 0.045f;
            int q0 = b.V(x0 + nx, y0 + ny, za - d, 0f, 0f), q1 = b.V(x1 + nx, y1 + ny, zb - d, 1f, 0f);
            int q2 = b.V(x1 - nx, y1 - ny, zb - d, 1f, 1f), q3 = b.V(x0 - nx, y0 - ny, za - d, 0f, 1f);
            b.Quad(2, q0, p0, p1, q1);
            b.Quad(2, q2, p2, p3, q3);
            b.Quad(2, q3, p3, p0, q0);
            b.Quad(2, q1, p1, p2, q2);
        }

        // ----- Podstawa: trzy głazy u stóp kamienia -----
        private static void Podstawa(Bryla b)
        {
            // Each call passes centre x and z, size in x, y and z, and a seed for the corner
            // jitter.
            Glaz(b, -0.42f, 0.30f, 0.38f, 0.26f, 0.40f, 21);
            Glaz(b, 0.47f, -0.18f, 0.32f, 0.20f, 0.34f, 22);
            Glaz(b, 0.05f, 0.34f, 0.46f, 0.16f, 0.30f, 23);
        }

        private static void Glaz(Bryla b, float x, float z, float sx, float sy, float sz, int seed)
        {
            // Corner i takes its x sign from bit 0, bottom or top from bit 1 and z sign from bit
            // 2; corner 6 (binary 110) is -x, top, +z.
            var vtx = new float[8][];
            for (int i = 0; i < 8; i++)
            {
                float sxk = (i & 1) == 0 ? -1f : 1f, syk = (i & 2) == 0 ? 0f : 1f, szk = (i & 4) == 0 ? -1f : 1f;
                // jit in [-0.18, 0.18] widens x and height but narrows z at that corner, and top
                // corners are pulled in to 82%, giving an irregular tapered box whose bottom sits
                // at y = -0.06.
                float jit = 0.18f * Szum(i * 1.7f, seed);
                float wargi = syk > 0.5f ? 0.82f : 1f;   // wierzch węższy od spodu
                vtx[i] = new[] {
                    x + sxk * sx / 2f * wargi * (1f + jit),
                    0f + -0.06f + syk * sy * (1f + 0.5f * jit),
                    z + szk * sz / 2f * wargi * (1f - jit) };
            }
            // Six faces of four corner indices each; each face appends its own four vertices
            // rather than sharing corners.
            int[] order = { 0,2,3,1, 4,5,7,6, 0,1,5,4, 2,6,7,3, 0,4,6,2, 1,3,7,5 };
            for (int q = 0; q < 6; q++)
            {
                var idx = new int[4];
                for (int k = 0; k < 4; k++)
                {
                    var v = vtx[order[q * 4 + k]];
                    // Boulder UVs come from UB, so they sample the right half of the texture.
                    idx[k] = b.V(v[0], v[1], v[2], UB(v[0] + v[2] * 0.5f), Vv(v[1] + 0.02f));
                }
                b.Quad(0, idx[0], idx[1], idx[2], idx[3]);
            }
        }

        /// <summary>Sprawdza gabaryt bryły, poprawność indeksów i UV oraz liczność trójkątów w każdej części.</summary>
        internal static bool SelfTest(out string why)
        {
            // T counts are indices, three per triangle, so T[0].Count > 1000 means more than 333
            // triangles; the message divides by 3.
            var b = Buduj();
            // gabaryt: wysoka bryła, nie za szeroka ani za gruba
            float minY = 9, maxY = -9, minX = 9, maxX = -9, minZ = 9, maxZ = -9;
            for (int i = 0; i < b.P.Count; i += 3)
            {
                minX = Math.Min(minX, b.P[i]); maxX = Math.Max(maxX, b.P[i]);
                minY = Math.Min(minY, b.P[i + 1]); maxY = Math.Max(maxY, b.P[i + 1]);
                minZ = Math.Min(minZ, b.P[i + 2]); maxZ = Math.Max(maxZ, b.P[i + 2]);
            }
            bool idxOk = true;
            foreach (var t in b.T) foreach (int i in t) if (i < 0 || i >= b.Count) idxOk = false;
            float minU = 9, maxU = -9;
            for (int i = 0; i < b.UV.Count; i += 2) { minU = Math.Min(minU, b.UV[i]); maxU = Math.Max(maxU, b.UV[i]); }
            idxOk &= minU > -0.2f && maxU < 1.2f;

            // b.Count < 65000 keeps each index within 16 bits. Heights 2.0 to 2.4 bracket the arc
            // peak near 2.1, and minY > -0.15 allows for the boulders reaching -0.06.
            bool ok = idxOk && b.Count < 65000 && b.T[0].Count > 1000 && b.T[1].Count > 300 && b.T[2].Count > 300 &&
                      maxY > 2.0f && maxY < 2.4f && minY > -0.15f && (maxX - minX) < 1.6f && (maxZ - minZ) < 1.2f &&
                      b.UV.Count / 2 == b.Count;

            why = ok ? "kamień runiczny: " + b.Count + " wierzchołków, wys. " + maxY.ToString("0.00") + " m, kamień " +
                       (b.T[0].Count / 3) + " trójkątów, rzeźba " + (b.T[1].Count / 3)
                     : "zła bryła kamienia: wierzch. " + b.Count + ", y " + minY + ".." + maxY + ", x " + (maxX - minX) + ", z " + (maxZ - minZ);
            return ok;
        }

        /// <summary>Siatka: pozycje, UV i trójkąty w trzech częściach (kamień, wąż, runy).</summary>
        internal sealed class Bryla
        {
            internal readonly List<float> P = new List<float>();
            internal readonly List<float> UV = new List<float>();
            internal readonly List<int>[] T = { new List<int>(), new List<int>(), new List<int>() };

            internal int V(float x, float y, float z, float u, float v)
            {
                // Appends three floats to P and two to UV; the returned index is the vertex count
                // before the call.
                P.Add(x); P.Add(y); P.Add(z); UV.Add(u); UV.Add(v);
                return P.Count / 3 - 1;
            }
            internal void Tri(int part, int a, int b, int c) { T[part].Add(a); T[part].Add(b); T[part].Add(c); }
            /// <summary>
            /// Splits into triangles a-b-c and a-c-d, so the four indices must go round the quad in
            /// order.
            /// </summary>
            internal void Quad(int part, int a, int b, int c, int d) { Tri(part, a, b, c); Tri(part, a, c, d); }
            internal int Count => P.Count / 3;
        }
    }
}
