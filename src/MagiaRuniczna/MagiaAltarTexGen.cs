/*
 * Fills RGBA32 byte arrays, row by row, with procedural textures for the altar: stone, metal
 * plate, wooden post, iron, orb, orb mist, a glow ring and smoked oak, plus a statistics pass over
 * a finished array. Every generator maps each pixel to coordinates in 0..1 and mixes shared
 * helpers: an integer hash, lattice value noise, octave noise and Voronoi cells. Those helpers
 * wrap their lattices, so patterns built only from them repeat across the texture edges. Put
 * clamps and writes each pixel. Stats measures brightness and how visible the wrap seam is.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Generator tekstur ołtarza. Wyłącznie arytmetyka na pikselach (RGBA32) —
    /// żadnego silnika ani sieci, dzięki czemu każdy wzorzec jest sprawdzalny poza grą.
    /// </summary>
    internal static class MagiaAltarTexGen
    {
        /// <summary>
        /// Mixes the coordinates and seed into 32 bits. unchecked lets every multiply wrap modulo
        /// 2^32, so the same inputs always give the same value.
        /// </summary>
        static uint Hash(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)x * 374761393u + (uint)y * 668265263u + (uint)seed * 1274126177u;
                // Xor-shifts and a second multiply spread the high bits into the low ones, which
                // Rnd reads.
                h = (h ^ (h >> 13)) * 1274126177u;
                return h ^ (h >> 16);
            }
        }
        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24−1, giving a value in 0..1 with both ends
        /// included.
        /// </summary>
        static float Rnd(int x, int y, int seed) { return (Hash(x, y, seed) & 0xFFFFFF) / 16777215f; }
        /// <summary>
        /// Cubic smoothstep with zero slope at 0 and 1, e.g. Sm(0.5) = 0.25·2 = 0.5.
        /// </summary>
        static float Sm(float t) { return t * t * (3f - 2f * t); }
        static float Sat(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        /// <summary>
        /// Smooth ramp from 0 at lo to 1 at hi, flat outside. Example: Step(0, 0.075, 0.0375) =
        /// Sm(0.5) = 0.5. lo must differ from hi.
        /// </summary>
        static float Step(float lo, float hi, float v) { return Sm(Sat((v - lo) / (hi - lo))); }
        /// <summary>
        /// C# % keeps the dividend's sign, so negatives are shifted up, e.g. Wrap(−1, 5) = −1 + 5 =
        /// 4.
        /// </summary>
        static int Wrap(int i, int n) { int m = i % n; return m < 0 ? m + n : m; }

        /// <summary>Szum wartościowy zawijający co perX/perY komórek.</summary>
        internal static float VNoise(float u, float v, int perX, int perY, int seed)
        {
            // Scales u and v to lattice cells. At u = 1, ix = perX wraps to 0 with tx = 0, so the
            // value equals the one at u = 0. This is what makes the noise tile.
            float fx = u * perX, fy = v * perY;
            int ix = (int)Math.Floor(fx), iy = (int)Math.Floor(fy);
            float tx = Sm(fx - ix), ty = Sm(fy - iy);
            int perX0 = perX, perY0 = perY;
            // perX and perY must be positive, because Wrap divides by them.
            int x0 = Wrap(ix, perX0), x1 = Wrap(ix + 1, perX0), y0 = Wrap(iy, perY0), y1 = Wrap(iy + 1, perY0);
            float a = Rnd(x0, y0, seed), b = Rnd(x1, y0, seed), c = Rnd(x0, y1, seed), d = Rnd(x1, y1, seed);
            // Bilinear mix of the four corner values using smoothed weights: first along x on both
            // rows, then between the rows along y.
            return a + (b - a) * tx + (c + (d - c) * tx - (a + (b - a) * tx)) * ty;
        }
        /// <summary>
        /// Each octave halves the amplitude and doubles the period, so every octave also tiles. For
        /// oct = 3 the weights are 0.5, 0.25 and 0.125, summing to 0.875.
        /// </summary>
        internal static float Fbm(float u, float v, int per, int oct, int seed)
        {
            float sum = 0f, amp = 0.5f, tw = 0f;
            for (int o = 0; o < oct; o++)
            {
                // Each octave gets its own seed, offset by 17, so the octaves are uncorrelated.
                sum += amp * VNoise(u, v, per, per, seed + o * 17);
                tw += amp; amp *= 0.5f; per *= 2;
            }
            // Dividing by the summed weights keeps the result in 0..1. oct must be at least 1,
            // since with 0 this is 0/0.
            return sum / tw;
        }

        /// <summary>Voronoi na torusie: najbliższa i druga odległość oraz id poletka.
        /// n — liczba poletek na bok.</summary>
        static void Voronoi(float u, float v, int n, int seed, out float f1, out float f2, out float id)
        {
            float fx = u * n, fy = v * n;
            int cx0 = (int)Math.Floor(fx), cy0 = (int)Math.Floor(fy);
            // 9 exceeds any distance reachable in the 3×3 neighbourhood (at most about 2.83), so
            // the first candidates always replace these values.
            f1 = 9f; f2 = 9f; id = 0f;
            for (int j = -1; j <= 1; j++)
                for (int k = -1; k <= 1; k++)
                {
                    int ccx = cx0 + k, ccy = cy0 + j;
                    int px = Wrap(ccx, n), py = Wrap(ccy, n);
                    // The feature point sits at 0.15..0.85 inside the unwrapped cell, but its
                    // random values come from the wrapped index. Cells beyond an edge therefore
                    // copy the opposite edge, and the pattern tiles.
                    float sx = ccx + 0.15f + 0.7f * Rnd(px, py, seed);
                    float sy = ccy + 0.15f + 0.7f * Rnd(px, py, seed + 101);
                    float dx = sx - fx, dy = sy - fy;
                    float dd = (float)Math.Sqrt(dx * dx + dy * dy);
                    // A new nearest point pushes the old nearest into second place. id is taken
                    // only from the nearest cell, so it is constant across each cell.
                    if (dd < f1) { f2 = f1; f1 = dd; id = Rnd(px, py, seed + 202); }
                    else if (dd < f2) f2 = dd;
                }
        }

        static void Put(byte[] px, int w, int x, int y, float r, float g, float b)
        {
            // Four bytes per pixel, rows of w pixels.
            int i = (y * w + x) * 4;
            // Clamps to 0..1 and rounds to nearest, e.g. 0.5 → 128.
            px[i] = (byte)(Sat(r) * 255f + 0.5f);
            px[i + 1] = (byte)(Sat(g) * 255f + 0.5f);
            px[i + 2] = (byte)(Sat(b) * 255f + 0.5f);
            px[i + 3] = 255;
        }

        /// <summary>Pękający kamień: poletka Voronoi (n=5) z ciemnymi liniami pęknięć,
        /// żyły w szczelinach i rzadkie jasne kropki.</summary>
        internal static byte[] Stone(int n)
        {
            var px = new byte[n * n * 4];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    float basal = Fbm(u, v, 4, 5, 11);
                    float grain = Fbm(u, v, 48, 2, 23);
                    float f1, f2, id;
                    Voronoi(u, v, 5, 7, out f1, out f2, out id);
                    float stress = f2 - f1;   // duże = interior poletka, małe = przy linii pęknięcia
                    // 1 on a crack line, fading to 0 once f2−f1 reaches 0.075.
                    float stressBr = 1f - Step(0f, 0.075f, stress);
                    // Base tone from broad noise, per-cell id and fine grain. The last term adds a
                    // slight raised rim where stress is about 0.075..0.25, next to the cracks.
                    float um = 0.2f + 0.15f * basal + 0.07f * (id - 0.5f)
                               + 0.05f * (grain - 0.5f) + 0.05f * Step(0.075f, 0.14f, stress) * (1f - Step(0.14f, 0.25f, stress));
                    float r = um * 0.95f, g = um * 0.96f, b = um * 1.12f;   // zimniejszy — niebieska mgła
                    // On a crack (stressBr = 1) the colour keeps only about 28–30 % of its
                    // brightness.
                    r *= 1f - 0.72f * stressBr; g *= 1f - 0.72f * stressBr; b *= 1f - 0.7f * stressBr;
                    // żyły w szczelinach
                    float s1 = Fbm(u, v, 3, 3, 41);
                    // The second noise is sampled at coordinates shifted by the first, which bends
                    // its contours.
                    float s2 = Fbm(u + 0.22f * (s1 - 0.5f), v + 0.22f * (s1 - 0.5f), 6, 3, 53);
                    // Marks a thin vein where the warped noise passes within 0.03 of 0.5.
                    float sol = 1f - Step(0f, 0.03f, Math.Abs(s2 - 0.5f));
                    // A third noise switches veins on only in patches where it exceeds about
                    // 0.45..0.65.
                    float gate = Step(0.45f, 0.65f, Fbm(u, v, 3, 2, 67));
                    sol *= gate;
                    r += 0.34f * sol; g += 0.1f * sol; b += 0.62f * sol;
                    // rzadkie jasne kropki
                    int X = (int)(u * 160f), Y = (int)(v * 160f);
                    if (Rnd(X, Y, 91) > 0.9965f) { r += 0.1f; g += 0.45f; b += 0.55f; }
                    Put(px, n, x, y, r, g, b);
                }
            return px;
        }

        /// <summary>Metalowa tarcza: ciemny metal, połysk krawędzi, pierścienie
        /// i zęby w 12 sektorach, naprzemiennie w kolorze zębów i legendy.</summary>
        internal static byte[] Plate(int n)
        {
            var px = new byte[n * n * 4];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float uu = (x + 0.5f) / n, vv = (y + 0.5f) / n;
                    // Centred coordinates in −1..1, so rho is 0 at the centre and 1 at the edge
                    // midpoints.
                    float a = (uu - 0.5f) * 2f, b = (vv - 0.5f) * 2f;
                    float rho = (float)Math.Sqrt(a * a + b * b);
                    float grain = Fbm(uu, vv, 24, 3, 5);
                    float rough = VNoise(uu, vv, 64, 6, 31);
                    float gold = 0.085f + 0.07f * grain + 0.035f * (rough - 0.5f);
                    float r = gold * 0.95f, g = gold * 0.95f, bb = gold * 1.18f;   // taśma zimniejsza
                    // Highlight ring fading in over rho 0.935..0.965 and out over 0.975..0.995.
                    var band = Step(0.935f, 0.965f, rho) * (1f - Step(0.975f, 0.995f, rho));
                    r += 0.1f * band; g += 0.1f * band; bb += 0.13f * band;   // połysk krawędzi metalu
                    // 12 sektorów kątowych
                    float ang = (float)Math.Atan2(b, a);
                    // 30° per sector.
                    const float sector = (float)(Math.PI / 6f);
                    // Rounds to the nearest sector centre, e.g. 40° → floor(1.33 + 0.5) = 1, loc =
                    // 10°. cell runs from −6 to 6.
                    float cell = (float)Math.Floor(ang / sector + 0.5f);
                    float loc = ang - cell * sector;
                    // Rotates the point into the sector's own frame, where its centre line lies
                    // along +x. This lets one tooth shape be drawn once for all twelve sectors.
                    float rr = rho * (float)Math.Cos(loc);
                    float tt = rho * (float)Math.Sin(loc);
                    // Thin ring at rho 0.87, full strength within about 0.01.
                    float toothArc = 1f - Step(0f, 0.01f, Math.Abs(rho - 0.87f));
                    // pierścienie na promieniach 0.87, 0.62 i 0.36
                    float tooth = Math.Max(Math.Max(Math.Max(0f,
                                  toothArc),
                                  0.7f * (1f - Step(0f, 0.006f, Math.Abs(rho - 0.62f)))),
                                  0.8f * (1f - Step(0f, 0.007f, Math.Abs(rho - 0.36f))));
                          // ząb: noga i dwie odnogi
                          float d = SegD(rr, tt, 0.66f, 0f,     0.81f, 0f);
                          // Distance to the nearest of three segments: a leg from radius 0.66 to
                          // 0.81, and two branches angled away from it.
                          d = Math.Min(d, SegD(rr, tt, 0.81f, 0f, 0.75f, 0.05f));
                          d = Math.Min(d, SegD(rr, tt, 0.75f, 0f, 0.70f, -0.045f));
                          float tooth3 = 1f - Step(0f, 0.0085f, d);
                    // nieparzyste komórki w kolorze legendy, parzyste w kolorze zębów
                    bool oddCell = ((int)cell % 2 + 2) % 2 == 1;
                    // ((int)cell % 2 + 2) % 2 maps negative cells to 0 or 1, e.g. −3 → −1 + 2 = 1.
                    // Cells −6 and 6 are both even, so the colours match across ±180°. Each
                    // pixel's ring and tooth strength goes wholly to one colour set.
                    float teeth = Math.Max(tooth * (oddCell ? 0 : 1), tooth3 * (oddCell ? 0 : 1));
                    float legend = Math.Max(tooth * (oddCell ? 1 : 0), tooth3 * (oddCell ? 1 : 0));
                    r += 0.62f * teeth + 0.18f * legend;
                    g += 0.25f * teeth + 0.78f * legend;
                    bb += 0.98f * teeth + 0.92f * legend;
                    Put(px, n, x, y, r, g, bb);
                }
            return px;
        }

        // odległość punktu od odcinka
        static float SegD(float px, float py, float ax, float ay, float bx, float by)
        {
            // v is the segment, w runs from its start to the point.
            float vx = bx - ax, vy = by - ay, wx = px - ax, wy = py - ay;
            // Projects the point onto the segment and clamps to its ends. Example: point (0.7,
            // 0.02) against (0.66, 0)–(0.81, 0) gives t = 0.006/0.0225 ≈ 0.27 and distance 0.02. A
            // zero-length segment would divide by zero.
            float t = Sat((wx * vx + wy * vy) / (vx * vx + vy * vy));
            float dx2 = wx - vx * t, dy2 = wy - vy * t;
            return (float)Math.Sqrt(dx2 * dx2 + dy2 * dy2);
        }

        /// <summary>Słup: ciemne drewno z czterema poziomymi liniami i nacięciami
        /// na dwóch środkowych pasach.</summary>
        internal static byte[] Post(int w, int h)
        {
            var px = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    float grain = VNoise(u, v, 24, 3, 3);
                    float cloud = Fbm(u, v, 4, 3, 19);
                    float wood = 0.1f + 0.07f * grain + 0.06f * cloud;
                    float r = wood * 0.95f, g = wood * 0.98f, b = wood * 1.22f;
                    float outer = 0f, inner = 0f;
                    float[] lines = { 0.1f, 0.27f, 0.73f, 0.9f };
                    for (int q = 0; q < lines.Length; q++)
                    {
                        float dist = Math.Abs(v - lines[q]);
                        // The two middle lines (q = 1 and 2) are wider and go into inner; the
                        // outer two go into outer.
                        float width = q == 1 || q == 2 ? 0.016f : 0.011f;
                        float line = 1f - Step(0f, width, dist);
                        if (q == 1 || q == 2) inner = Math.Max(inner, line);
                        else outer = Math.Max(outer, line);
                    }
                    // nacięcia co 1/6 obwodu na pasach środkowych
                    float notch = 1f - Step(0f, 0.07f, Math.Abs(u * 6f % 1f - 0.5f));
                    // 1 within 0.04 of either middle line, fading to 0 at 0.075. The two terms are
                    // summed, then clamped by Sat.
                    float bands = 1f - Step(0.04f, 0.075f, Math.Abs(v - 0.27f))
                                  + (1f - Step(0.04f, 0.075f, Math.Abs(v - 0.73f)));
                    // Notches lie at the middle of each sixth of u (u·6 mod 1 near 0.5), only on
                    // the middle bands, at 80 % strength.
                    inner = Math.Max(inner, Sat(bands) * notch * 0.8f);
                    r += 0.55f * outer + 0.15f * inner;
                    g += 0.22f * outer + 0.75f * inner;
                    b += 0.95f * outer + 0.9f * inner;
                    Put(px, w, x, y, r, g, b);
                }
            return px;
        }

        /// <summary>Ciemne żelazo: szum i chmura, chłodny odcień.</summary>
        internal static byte[] Iron(int n)
        {
            var px = new byte[n * n * 4];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    float l = 0.11f + 0.08f * VNoise(u, v, 48, 4, 8) + 0.08f * Fbm(u, v, 4, 4, 28);
                    Put(px, n, x, y, l * 0.95f, l * 0.97f, l * 1.2f);
                }
            return px;
        }

        /// <summary>Kula: poziome pasma zakrzywione szumem, jasne żyły i rzadkie iskry.</summary>
        internal static byte[] Orb(int w, int h)
        {
            var px = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    float warp = Fbm(u, v, 4, 4, 77);
                    // Four sine bands down v, each phase pushed by the noise, so the bands curve.
                    float bands = 0.5f + 0.5f * (float)Math.Sin(2 * Math.PI * (v * 4f + 0.9f * (warp - 0.5f)));
                    float lum = 0.52f + 0.26f * bands + 0.18f * (warp - 0.5f);
                    // A vein follows the 0.5 contour of a noise field whose u is warped by the
                    // same noise as the bands.
                    float vein = 1f - Step(0f, 0.05f, Math.Abs(Fbm(u + 0.2f * (warp - 0.5f), v, 5, 3, 91) - 0.5f));
                    float r = lum * 0.92f + 0.35f * vein;
                    float g = lum * 0.34f + 0.2f * vein;
                    float b = lum * 1f + 0.3f * vein;
                    // Sparks sit on a 90×45 grid in texture space, about 1.5 % of its cells.
                    if (Rnd((int)(u * 90f), (int)(v * 45f), 55) > 0.985f) { r += 0.15f; g += 0.5f; b += 0.5f; }
                    Put(px, w, x, y, r, g, b);
                }
            return px;
        }

        /// <summary>Mgła wnętrza kuli: dwa szumy i pięć miękkich plam zawijanych na torusie.</summary>
        internal static byte[] OrbMist(int w, int h)
        {
            var px = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    // Two noises with different periods and shifted sample points, so their
                    // structures do not line up.
                    float mist = Fbm(u, v, 2, 5, 41);
                    float drift = Fbm(u + 0.41f, v + 0.17f, 3, 4, 73);
                    float rac = 0f;
                    rac += SoftBlob(u, v, 0.28f, 0.35f, 0.22f);
                    rac += SoftBlob(u, v, 0.72f, 0.30f, 0.18f);
                    rac += SoftBlob(u, v, 0.55f, 0.68f, 0.20f);
                    rac += SoftBlob(u, v, 0.18f, 0.75f, 0.16f);
                    rac += SoftBlob(u, v, 0.82f, 0.78f, 0.15f);
                    rac = Sat(rac);
                    // The blobs dominate the density weights, so they show as the brightest areas.
                    float dens = Sat(0.35f * mist + 0.25f * drift + 0.55f * rac);
                    float lum = 0.22f + 0.73f * dens;
                    float tint = 0.12f * (drift - 0.5f);   // zimno/ciepło po mgle
                    float r = Sat(0.18f + lum * 0.55f + tint * 0.05f);
                    float g = Sat(0.040f + lum * 0.16f);
                    float b = Sat(0.28f + lum * 0.72f + tint * 0.10f);
                    Put(px, w, x, y, r, g, b);
                }
            return px;
        }

        static float SoftBlob(float u, float v, float cx, float cy, float rad)
        {
            // Shortest distance across the wrap, e.g. u = 0.95, cx = 0.1 → 0.85 → 0.15. Blobs near
            // an edge continue on the opposite side.
            float du = Math.Abs(u - cx); if (du > 0.5f) du = 1f - du;
            float dv = Math.Abs(v - cy); if (dv > 0.5f) dv = 1f - dv;
            // Distance in units of the blob radius; 1 and beyond contributes nothing.
            float d = (float)Math.Sqrt(du * du + dv * dv) / rad;
            if (d >= 1f) return 0f;
            // Smooth falloff: 1 at the centre, 0 at the radius, zero slope at both ends.
            float t = 1f - d; t = t * t * (3f - 2f * t);
            return t;
        }

        /// <summary>Pierścień poświaty: białe piksele, alfa z pionowych pasm,
        /// mocniejsza w środku wysokości, z rzadkimi iskrami.</summary>
        internal static byte[] Ring(int w, int h)
        {
            var px = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    // Three stripe periods across u. The phase noise is sampled along u only (v
                    // fixed, one row of period 1), so stripes stay vertical.
                    float stripes = 0.5f + 0.5f * (float)Math.Sin(2 * Math.PI * (u * 3f) + 1.7f * VNoise(u, 0.5f, 6, 1, 13));
                    // 1.0 at mid-height, falling to 0.55 at the top and bottom edges.
                    float pole = 0.55f + 0.45f * (float)Math.Sin(Math.PI * v);
                    float A = (0.28f + 0.72f * stripes * stripes) * pole;
                    // The spark depends only on the column (48 slots, fixed row 3), so it lights a
                    // whole vertical strip.
                    float spark = Rnd((int)(u * 48), 3, 29) > 0.93f ? 0.25f : 0f;
                    int i = (y * w + x) * 4;
                    // Colour is always white; only alpha carries the pattern.
                    px[i] = 255; px[i + 1] = 255; px[i + 2] = 255;
                    px[i + 3] = (byte)(Sat(A + spark) * 255f + 0.5f);
                }
            return px;
        }

        /// <summary>Statystyki tekstury: średnia i odchylenie jasności oraz stosunek
        /// skoku kanału R na krawędziach zawinięcia do średniego skoku między sąsiadami.</summary>
        internal static void Stats(byte[] px, int w, int h, out float mean, out float std, out float seam)
        {
            double sum = 0d, sum2 = 0d;
            int count = w * h;
            for (int i = 0; i < count; i++)
            {
                // Weighted RGB luminance in 0..1.
                float l = (px[i * 4] * 0.3f + px[i * 4 + 1] * 0.59f + px[i * 4 + 2] * 0.11f) / 255f;
                sum += l;
                sum2 += l * l;
            }
            mean = (float)(sum / count);
            // Variance as E[l²] − E[l]², floored at 0 so float rounding cannot feed a negative
            // value to the square root.
            std = (float)Math.Sqrt(Math.Max(0d, sum2 / count - sum / count * (sum / count)));
            double edge = 0d, inner = 0d;
            int edgeN = 0, innerN = 0;
            for (int y = 0; y < h; y++)
            {
                // Wrap step on the R channel: the first column against the last in each row. The
                // byte difference becomes an int before Math.Abs.
                edge += Math.Abs(px[y * w * 4] - px[(y * w + w - 1) * 4]) / 255f;
                edgeN++;
                for (int x = 0; x + 1 < w; x++)
                {
                    inner += Math.Abs(px[(y * w + x) * 4] - px[(y * w + x + 1) * 4]) / 255f;
                    innerN++;
                }
            }
            for (int x = 0; x < w; x++)
            {
                edge += Math.Abs(px[x * 4] - px[((h - 1) * w + x) * 4]) / 255f;
                edgeN++;
                for (int y = 0; y + 1 < h; y++)
                {
                    inner += Math.Abs(px[(y * w + x) * 4] - px[((y + 1) * w + x) * 4]) / 255f;
                    innerN++;
                }
            }
            // Mean wrap step divided by the mean neighbour step. About 1 means the wrap seam looks
            // like any other step. The 0.002 floor avoids dividing by zero on a flat texture.
            seam = (float)(edge / edgeN / Math.Max(0.002, inner / innerN));
        }

        /// <summary>Wędzony dąb: słoje z falującego sinusa, drobne ukośne włókna
        /// i ziarno z ustalonego ziarna losowania.</summary>
        internal static byte[] SmokedOak(int n)
        {
            var px = new byte[n * n * 4];
            // A fixed seed makes every call return identical bytes. Grain follows the row-major
            // visit order, so it depends on n.
            var rnd = new System.Random(71801);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Uses x/n rather than the pixel centre.
                    float u = (float)x / n, v = (float)y / n;
                    // 22 rings across u, wobbled by a sine of v, with a finer 55-period diagonal
                    // grain.
                    float ring = 0.5f + 0.5f * (float)Math.Sin((u * 22f + 0.22f * Math.Sin(v * 18f)) * Math.PI * 2.0);
                    float lat = 0.5f + 0.5f * (float)Math.Sin((u * 55f + v * 3f) * Math.PI * 2.0);
                    float grain = (float)rnd.NextDouble() * 0.05f;
                    float t = 0.028f + 0.075f * ring + 0.025f * lat + grain;
                    // Clamps the tone to 0.018..0.150.
                    t = t < 0.018f ? 0.018f : t > 0.150f ? 0.150f : t;
                    int i = (y * n + x) * 4;
                    // The channels are truncated without rounding. The peak, 0.15·255·1.05 ≈ 40,
                    // stays far below 255.
                    px[i] = (byte)(t * 255f * 1.05f); px[i + 1] = (byte)(t * 255f * 0.72f);
                    px[i + 2] = (byte)(t * 255f * 0.42f); px[i + 3] = 255;
                }
            return px;
        }
    }
}
