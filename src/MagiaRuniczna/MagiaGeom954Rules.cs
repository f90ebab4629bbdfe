/*
 * Builds mesh data and procedural shading values for rune-decorated props. LatheMarked spins a
 * flat (r, y) profile around the Y axis, and BoxPlinth sweeps it around a rectangle; both pack
 * vertices, normals, UVs and triangles into MagiaGeom953Rules.Data. Segments that are steep or
 * flagged in a band mask get UVs spanning 0..1 vertically, with a repeat count along the surface
 * derived from MagiaRunWyglad952Rules.BandAspect; other segments collapse to the single texture
 * row PlainV. The profile factories and their bool masks feed these builders, and each mask has
 * one entry per profile segment. The shading helpers return clamped brightness values, while
 * BannerGold and RugPixel classify texture pixels by their distance to stroke segments from
 * MagiaRunWyglad952Rules.Runes.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>#954 — geometria form runowych: profile obrotowe, siatki, cieniowanie
    /// i tekstury proceduralne. Logika czysta — MagiaGeom954.</summary>
    internal static class MagiaGeom954Rules
    {
        /// <summary>
        /// Threshold on the normalised vertical component of a profile segment: LatheMarked and
        /// BoxPlinth treat |dy|/length ≥ 0.7 as steep when no mask is given. It is also the base of
        /// FaceShade's falloff and the radius factor of GeodeOuterProfile's second point.
        /// </summary>
        internal const float SteepMin = 0.7f;           // dawny MagiaGeom951.SteepMin (=Pionu.Brama)
        /// <summary>
        /// V coordinate given to both ends of every non-steep face, and to cap vertices, so the
        /// whole face samples one texture row instead of a stretched strip.
        /// </summary>
        internal const float PlainV = 0.04f;            // dawny MagiaGeom951.PlainV
        /// <summary>
        /// Equals the top y of KragPodiumProfile, where the last two points sit.
        /// </summary>
        internal const float KragPodiumTop = 0.282f;    // dawny MagiaGeom951.Podium.H
        /// <summary>
        /// Equals the final y (0.320) of AnvilPedProfile.
        /// </summary>
        internal const float AnvilPedH = 0.32f;         // dawny MagiaGeom951.Pedestal.H

        internal const float RugRadius = 1.3f;          // dawny MagiaGeom951.Rug.Radius
        internal const float RugThick = 0.012f;         // dawny MagiaGeom951.Rug.Thick

        // Grymuar/Pulpit — mały mesh powiększany na wzór dużego obiektu.
        internal const float GrimoireScale = 3.3f;
        internal const float LecternVisScale = 2.8f;
        internal const float LecternDeskY = 1f;
        internal const float LecternBoardW = 0.225f;
        internal const float LecternBoardD = 0.165f;
        internal const float LecternPostMul991 = 0.6f;  // dawny Lectern.Post
        internal const float LecternTopMul991 = 2f;     // dawny Lectern.TopMul
        internal const float LecternThickMul991 = 3f;   // dawny Lectern.ThickMul

        internal const float KandelabrBandK = 0.085f;   // zasada 7: pasmo 8,5 % wysokości
        internal const float CandleFlameSize = 0.5f;    // 50 % wyjściowej
        internal const float CandleFlameSpeed = 0.6f;   // 60 % wyjściowej

        // CrystalViz.
        internal const float BigCrystalMul = 2f;        // dawny Crystal.BigMul
        /// <summary>
        /// Lower clamp of QuartzShade's result.
        /// </summary>
        internal const float CrystalGlowK = 0.45f;      // dolna granica jasności rdzenia
        internal const bool CrystalFrames = false;      // ramy wyłączone
        /// <summary>
        /// Scale factor of TipWhite's cubic curve.
        /// </summary>
        internal const float CrystalMetal = 0.22f;      // dawny Crystal.Metal
        internal const float CrystalGloss = 0.95f;      // dawny Crystal.Gloss

        // Pożoga (#954) — skorupa XOR rdzeń.
        internal const float ShellAlpha = 0.6f;         // przeźrocze skorupy
        /// <summary>
        /// Multiplier applied in CoreInset.
        /// </summary>
        internal const float CoreInsetK = 0.4f;         // |y| rdzenia ≤ CoreInsetK · półprzeźrocza
        /// <summary>
        /// Value of QuartzShade's gradient at v = 0; FaceShade also uses it as the gain on its
        /// light term.
        /// </summary>
        internal const float CoreDark = 0.62f;          // gradient deep-brand: spód ciemny…
        internal const float CoreEmitK = 0.8f;          // …szczyt żarzy się (80 % skali duszy)
        internal const float GeodeDepthK = 0.26f;       // dno komory
        internal const float GeodeCrystalK = 1.05f;     // 100–110 % bryły kryształu
        internal const float CrystalFootR = 0.012f;     // podstawa 1,2 cm
        internal const float CrystalSink = 0.006f;      // zatopiona 0,6 cm ⇒ wystaje 0,6 cm
        internal const float FlameAboveWick = -0.002f;  // płomień spoczywa na knocie

        // §4.3.1: kocioł — skala 85 %.
        internal const float CauldronScale = 0.85f;
        internal const float CauldronBottom = 0.1f;     // profil spoczywa 10 cm niżej (pod walcem kocioła)
        /// <summary>
        /// Also the numerator of UvFill's scale entries.
        /// </summary>
        internal const float CauldronBandR = 0.96f;     // pasmo runowe: 96 % wyjściowego pierścienia
        internal const float CauldronBandH = 0.085f;    // zasada 7: 8,5 % wysokości
        internal const float CauldronBandAt = 0.55f;    // 55 % wysokości frustum = pionowy środek

        // §4.6.1/§4.6.2/§4.6.3: kociołek alchemiczny.
        internal const int ShelfBottles = 9;            // butle trwale na półce
        /// <summary>
        /// BottleH adds at most 0.036 to this value, giving 0.111 = BottleMax.
        /// </summary>
        internal const float BottleMin = 0.075f;        // §4.6.3: 8–12 cm
        internal const float BottleMax = 0.111f;
        internal const float RackW = 1.1f;              // §4.6.6: siatka bez dna, na stole
        internal const float RackD = 0.32f;
        internal const float RackH = 1.55f;

        // §4.9.1/§4.10.1/§4.11.1/§4.12.1 — proporcje tekstu runowego.
        internal const int BannerW = 256, BannerH = 512;
        /// <summary>
        /// RugGlyphs sets how many angular slots RugPixel's text ring is cut into.
        /// </summary>
        internal const int RugTexN = 512, RugGlyphs = 24;

        /// <summary>Stała współrzędna u dla ścian plain.</summary>
        internal static float PlainU(int i, int sides) => 0.03f;

        /// <summary>Ile słów runowych mieści się obrotowo na oczku a×h, bazując na tej samej arytmetyce co
        /// wstęga (MagiaRunWyglad952Rules): obwód/wysokość/RunBandAspect, klamra 1..64.</summary>
        internal static int SegRepeats(float r, float h, int fallback)
        {
            // Returns fallback (at least 1) for a zero or negative radius or height. Otherwise n =
            // round(2π·r / (h·BandAspect)): with r = 0.5 and h = 0.2, this is round(15.7 /
            // BandAspect), clamped to 1..64.
            if (r <= 1e-4f || h <= 1e-4f) return Math.Max(1, fallback);
            // Math.Round uses banker's rounding here, so exact .5 ratios go to the even neighbour.
            int n = (int)Math.Round(2 * Math.PI * r / (h * MagiaRunWyglad952Rules.BandAspect));
            return Math.Max(1, Math.Min(64, n));
        }

        internal static float LecternDeskY991 => 0.65400004f;

        /// <summary>Bryła obrotowa z profilu (r, y); odcinki steep dostają powtórzenia run.</summary>
        internal static MagiaGeom953Rules.Data LatheMarked(float[] prof, int sides, bool[] band)
        {
            // prof holds flat (r, y) pairs, and an odd trailing value is ignored. At least two
            // points and three sides are needed; otherwise all four arrays are returned empty
            // rather than null.
            var v = new List<float>(); var n = new List<float>(); var u = new List<float>();
            var t = new List<int>();
            if (prof == null || prof.Length < 4 || sides < 3)
                return new MagiaGeom953Rules.Data { V = new float[0], N = new float[0], UV = new float[0], T = new int[0] };
            int k = prof.Length / 2;
            // Each segment gets its own ring strip with unshared vertices, so normals change
            // sharply between segments.
            for (int seg = 0; seg < k - 1; seg++)
            {
                float r0 = prof[2 * seg], y0 = prof[2 * seg + 1];
                float r1 = prof[2 * seg + 2], y1 = prof[2 * seg + 3];
                float dr = r1 - r0, dy = y1 - y0;
                float len = (float)Math.Sqrt(dr * dr + dy * dy);
                // Coincident consecutive points are skipped, so they neither add triangles nor
                // shift the band mask index.
                if (len < 1e-6f) continue;
                dr /= len; dy /= len;
                // The normal (dy, −dr) faces outward only when the profile runs outward along the
                // bottom and upward along the sides. For example, a vertical rise (dr = 0, dy = 1)
                // gives (1, 0), and a top edge running back to the axis (dr < 0) gives +Y.
                float nx0 = dy, ny0 = -dr;              // normalna zewn. (obrót profilu o osi Y)
                // A mask entry overrides the slope test, and any segment past the end of the mask
                // is plain. Because dy is normalised, 0.7 means steeper than about 44°.
                bool steep = band != null ? (seg < band.Length && band[seg]) : Math.Abs(dy) >= SteepMin;
                // Repeats are sized from the segment's mean radius and its slanted length, not its
                // vertical height.
                int repeats = steep ? SegRepeats(0.5f * (r0 + r1), len, 1) : 0;
                float v0 = steep ? 0f : PlainV, v1 = steep ? 1f : PlainV;
                int baseV = v.Count / 3;
                // sides + 1 columns are emitted: the last repeats the first position but carries u
                // = repeats instead of 0, so the texture wraps without a seam smear.
                for (int i = 0; i <= sides; i++)
                {
                    double ang = i * Math.PI * 2 / sides;
                    float cs = (float)Math.Cos(ang), sn = (float)Math.Sin(ang);
                    float ex = nx0 * cs, ez = nx0 * sn, ey = ny0;
                    float ln = (float)Math.Sqrt(ex * ex + ey * ey + ez * ez);
                    if (ln > 0) { ex /= ln; ey /= ln; ez /= ln; }
                    // On steep segments u runs from 0 to repeats around the ring; on plain ones
                    // every column shares PlainU.
                    float tu = steep ? (float)i / sides * repeats : PlainU(i, sides);
                    v.Add(r0 * cs); v.Add(y0); v.Add(r0 * sn);
                    n.Add(ex); n.Add(ey); n.Add(ez); u.Add(tu); u.Add(v0);
                    v.Add(r1 * cs); v.Add(y1); v.Add(r1 * sn);
                    n.Add(ex); n.Add(ey); n.Add(ez); u.Add(tu); u.Add(v1);
                }
                for (int i = 0; i < sides; i++)
                {
                    // Vertex a is the lower point of column i, a + 1 the upper, and a + 2 and a +
                    // 3 the next column; the two triangles split that quad.
                    int a = baseV + 2 * i;
                    t.Add(a); t.Add(a + 1); t.Add(a + 2);
                    t.Add(a + 2); t.Add(a + 1); t.Add(a + 3);
                }
            }
            return new MagiaGeom953Rules.Data { V = v.ToArray(), N = n.ToArray(), UV = u.ToArray(), T = t.ToArray() };
        }

        /// <summary>Plintus pryzmatyczny — runy na ścianach steep, pokrywa na górze i dole.
        /// hx/hz — półwymiary obrysu (x = ±hx, z = ±hz), profil wcina się od krawędzi.</summary>
        internal static MagiaGeom953Rules.Data BoxPlinth(float[] prof, float hx, float hz, bool[] mask = null)
        {
            // Profile r is an inset from the outline, not a radius: each ring lies at x = ±(hx −
            // r), z = ±(hz − r). A null profile gives k = 0 and empty arrays.
            var v = new List<float>(); var n = new List<float>(); var u = new List<float>();
            var t = new List<int>();
            int k = prof == null ? 0 : prof.Length / 2;
            // Corner signs in order (+,+), (−,+), (−,−), (+,−); side e joins corner e to corner (e
            // + 1) % 4.
            float[] sx = { 1f, -1f, -1f, 1f }, sz = { 1f, 1f, -1f, -1f };
            for (int s = 0; s < k - 1; s++)
            {
                float rLo = prof[2 * s], yLo = prof[2 * s + 1];
                float rHi = prof[2 * s + 2], yHi = prof[2 * s + 3];
                float dr = rHi - rLo, dy = yHi - yLo;
                float lenR = (float)Math.Sqrt(dr * dr + dy * dy);
                if (lenR < 1e-6f) continue;
                // Unlike LatheMarked, dy is not normalised here, so the slope test divides by
                // lenR.
                bool steep = mask != null ? (s < mask.Length && mask[s]) : Math.Abs(dy) / lenR >= SteepMin;
                for (int e = 0; e < 4; e++)
                {
                    int f = (e + 1) % 4;
                    // a and b are the side's lower corners (inset rLo); c and d are the upper ones
                    // (inset rHi).
                    float ax = sx[e] * (hx - rLo), az = sz[e] * (hz - rLo);
                    float bx = sx[f] * (hx - rLo), bz = sz[f] * (hz - rLo);
                    float cx = sx[e] * (hx - rHi), cz = sz[e] * (hz - rHi);
                    float dx = sx[f] * (hx - rHi), dz = sz[f] * (hz - rHi);
                    // normalna = ukośnik profilu × grań ściany boku
                    float gx = (sx[e] + sx[f]) * 0.5f, gz = (sz[e] + sz[f]) * 0.5f;
                    float gl = (float)Math.Sqrt(gx * gx + gz * gz);
                    gx /= gl; gz /= gl;
                    // A growing inset as y rises (dr > 0) tilts the normal upward through nY =
                    // dr/lenR, and a vertical side gives a purely horizontal normal.
                    float pr = dy / lenR, pq = dr / lenR;    // (pr,pq) ⟂ profilu
                    float nX = gx * pr, nY = pq, nZ = gz * pr;
                    // All four corners of a side share one flat normal, which the lambda captures
                    // for this side.
                    Action<float, float, float, float, float> P = (px, py, pz, pu, pv) =>
                    { v.Add(px); v.Add(py); v.Add(pz); n.Add(nX); n.Add(nY); n.Add(nZ); u.Add(pu); u.Add(pv); };

                    float len = (float)Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
                    // Steep sides repeat the rune band about edge length ÷ (segment
                    // height·BandAspect) times, at least once, with the divisor floored at 0.005.
                    // Plain sides only stretch u from 0 to 0.06.
                    float repeats = steep ? Math.Max(1, (int)Math.Round(len / Math.Max(0.005f, Math.Abs(yHi - yLo) * MagiaRunWyglad952Rules.BandAspect))) : 0.06f;
                    float vLo = steep ? 0f : PlainV, vHi = steep ? 1f : PlainV;
                    int b = v.Count / 3;
                    // Corners are stored as a, b, d, c, and the two triangles below index them in
                    // that order.
                    P(ax, yLo, az, 0f, vLo); P(bx, yLo, bz, repeats, vLo);
                    P(dx, yHi, dz, repeats, vHi); P(cx, yHi, cz, 0f, vHi);
                    t.Add(b); t.Add(b + 2); t.Add(b + 1);
                    t.Add(b); t.Add(b + 3); t.Add(b + 2);
                }
            }
            // The top cap sits at the last profile point and faces up; the bottom cap sits at the
            // first point and faces down. Each is sized by that point's inset.
            if (k >= 2)
            {
                float allX = prof[2 * (k - 1)], allY = prof[2 * (k - 1) + 1];
                float swX = prof[0], swY = prof[1];
                Cap(v, n, u, t, hx - allX, hz - allX, allY, true);
                Cap(v, n, u, t, hx - swX, hz - swX, swY, false);
            }
            return new MagiaGeom953Rules.Data { V = v.ToArray(), N = n.ToArray(), UV = u.ToArray(), T = t.ToArray() };
        }

        /// <summary>
        /// Adds one flat quad at height y with half-sizes x and z. The bottom cap's winding is
        /// reversed so its triangles face the same way as its −Y normal. u steps by PlainV between
        /// the −x and +x corners, and v stays at PlainV.
        /// </summary>
        private static void Cap(List<float> v, List<float> n, List<float> u, List<int> tr, float x, float z, float y, bool up)
        {
            int b = v.Count / 3;
            float ny = up ? 1f : -1f;
            foreach (var p in new[] { new[] { -x, z }, new[] { x, z }, new[] { x, -z }, new[] { -x, -z } })
            {
                v.Add(p[0]); v.Add(y); v.Add(p[1]); n.Add(0); n.Add(ny); n.Add(0);
                u.Add(0.02f + PlainV * (p[0] > 0 ? 1 : 0)); u.Add(PlainV);
            }
            if (up) { tr.Add(b); tr.Add(b + 1); tr.Add(b + 2); tr.Add(b); tr.Add(b + 2); tr.Add(b + 3); }
            else { tr.Add(b); tr.Add(b + 2); tr.Add(b + 1); tr.Add(b); tr.Add(b + 3); tr.Add(b + 2); }
        }

        /// <summary>Dysk runowy spłaszczony: góra z <paramref name="segs"/> wycinków, krawędź pionowa.</summary>
        internal static MagiaGeom953Rules.Data Disc(float radius, float thick, int segs)
        {
            // Builds a top fan and a vertical rim only; no bottom face is emitted.
            var v = new List<float>(); var n = new List<float>(); var u = new List<float>();
            Action<float, float, float, float, float, float, float, float> P = (x, y, z, nx, ny, nz, pu, pv) =>
            { v.Add(x); v.Add(y); v.Add(z); n.Add(nx); n.Add(ny); n.Add(nz); u.Add(pu); u.Add(pv); };
            var tris = new List<int>();
            // Fewer than 12 segments are raised to 12.
            segs = Math.Max(12, segs);
            int topC = v.Count / 3;
            // The centre vertex sits at UV (0.5, 0.5), and rim vertices map onto the circle of
            // radius 0.5 around it.
            P(0, thick, 0, 0, 1, 0, 0.5f, 0.5f);
            for (int i = 0; i <= segs; i++)
            {
                double a = i * Math.PI * 2 / segs;
                float cs = (float)Math.Cos(a), sn = (float)Math.Sin(a);
                P(radius * cs, thick, radius * sn, 0f, 1f, 0f, 0.5f + 0.5f * cs, 0.5f + 0.5f * sn);
            }
            // Fan triangles list the centre, then rim vertex i + 1, then rim vertex i; the rim
            // starts one index after the centre.
            for (int i = 0; i < segs; i++) { tris.Add(topC); tris.Add(topC + 2 + i); tris.Add(topC + 1 + i); }
            // Boki: ściana pionowa (dół × góra), normalna promieniowa.
            int sd = v.Count / 3;
            for (int i = 0; i <= segs; i++)
            {
                double a = i * Math.PI * 2 / segs;
                float xx = (float)Math.Cos(a), zz = (float)Math.Sin(a);
                // Each column adds a bottom vertex (y = 0) and a top vertex (y = thick) with a
                // horizontal radial normal. Their UVs sit near the texture corner.
                P(radius * xx, 0, radius * zz, xx, 0, zz, 0.01f, 0.01f);
                P(radius * xx, thick, radius * zz, xx, 0, zz, 0.01f, 0.02f);
            }
            for (int i = 0; i < segs; i++)
            {
                int a = sd + 2 * i, bB = a + 1, c = a + 2, d = a + 3;
                tris.Add(a); tris.Add(bB); tris.Add(c); tris.Add(c); tris.Add(bB); tris.Add(d);
            }
            return new MagiaGeom953Rules.Data { V = v.ToArray(), N = n.ToArray(), UV = u.ToArray(), T = tris.ToArray() };
        }

        /// <summary>
        /// Ten points make nine segments, matching KragPodiumBand. Segment 5, from (0.56, 0.095) to
        /// (0.56, LecternBoardW), is the vertical band that the mask marks. The last point returns
        /// to the axis at KragPodiumTop to close the top.
        /// </summary>
        internal static float[] KragPodiumProfile()
        {
            return new float[]
            {
                0.00f, 0.00f, 0.33f, 0.00f, 0.66f, 0.00f,
                0.66f, 0.05f, 0.60f, 0.08f, 0.56f, 0.095f,
                0.56f, LecternBoardW, 0.59f, 0.245f,
                0.60f, KragPodiumTop, 0.00f, KragPodiumTop
            };
        }

        /// <summary>
        /// Seven points make six segments, matching AnvilPedBand. Segment 3, from (0.014, 0.095) to
        /// (0.024, 0.2), is the banded one.
        /// </summary>
        internal static float[] AnvilPedProfile()
        {
            return new float[]
            {
                0.00f, 0.00f, 0.00f, 0.045f, 0.01f, 0.052f,
                0.014f, 0.095f, 0.024f, 0.200f, 0.030f, 0.290f,
                0.050f, 0.320f
            };
        }
        /// <summary>
        /// One entry per profile segment; the builders read entries by segment index.
        /// </summary>
        internal static readonly bool[] KragPodiumBand = new bool[] { false, false, false, false, false, true, false, false, false };
        internal static readonly bool[] AnvilPedBand = new bool[] { false, false, false, true, false, false };

        /// <summary>
        /// Returns null for a degenerate rectangle, or one inside the unit square covering at least
        /// 0.6 of it. Otherwise it returns {0.02, CauldronBandR/du, 0.02, CauldronBandR/dv}: du =
        /// dv = 0.5 (area 0.25) gives {0.02, 1.92, 0.02, 1.92}.
        /// </summary>
        internal static float[] UvFill(float u0, float v0, float du, float dv)
        {
            if (du <= 1e-5f || dv <= 1e-5f) return null;
            if (u0 >= 0 && v0 >= 0 && u0 + du <= 1 && v0 + dv <= 1 && du * dv >= 0.6f) return null;
            return new float[] { 0.02f, CauldronBandR / du, 0.02f, CauldronBandR / dv };
        }

        /// <summary>Rdzeń (Pożoga): gradient od ciemnego spodu (v = 0) do jasnego czubka (v = 1),
        /// z lekką falistością wzdłuż u i pasmem emisji przy v ≈ 0,78. Wynik w [CrystalGlowK, 1].</summary>
        internal static float QuartzShade(float u, float v)
        {
            // Only v is clamped; u enters only through sines, so any value is accepted.
            v = Math.Max(0f, Math.Min(1f, v));
            // Quadratic rise from 0.62 at v = 0 to 1 at v = 1; at v = 0.5 it is 0.62 + 0.38·0.25 =
            // 0.715.
            float gradient = CoreDark + (1f - CoreDark) * v * v;
            // Two sine ripples along u add at most ±0.10 in total.
            float wobble = (float)(
                Math.Sin(u * 6.2832 * 7 + Math.Sin(v * 9) * 0.8) * 0.06 +
                Math.Sin(u * 6.2832 * 17 + 1.3) * 0.04);
            // Gaussian bump peaking at +0.12 when v = 0.78: there the gradient is 0.851, so the
            // sum before wobble is about 0.971.
            float emission = (float)Math.Exp(-Math.Pow((v - 0.78f) / 0.07f, 2)) * 0.12f;
            return Math.Max(CrystalGlowK, Math.Min(1f, gradient + wobble + emission));
        }

        /// <summary>Jasność ściany — oświetlenie górnego światła + drgania grani + wzrost ku wierzchołkowi.
        /// Nie dotyczy Rdzenia (ten to gradient odrębny w QuartzShade).</summary>
        internal static float FaceShade(float nx, float ny, float nz, float t, int face)
        {
            // Dot product of the normal with a fixed tilted light direction; the negative side is
            // cut off on the next line.
            float lit = nx * -0.42f + ny * 0.74f + nz * -0.52f;
            float facet = 0.5f + CoreDark * Math.Max(0f, lit);
            // For a non-negative face the remainder is 0..4, so the jitter is one of −0.10, −0.05,
            // 0, 0.05 or 0.10. C#'s % keeps the sign of a negative product.
            float jitter = ((face * 7919) % 5 - 2) * 0.05f;
            t = Math.Max(0f, Math.Min(1f, t));
            // Ranges from 0.7 at t = 0 to 1.2 at t = 1. For example, an up normal with face 0 and
            // t = 1 gives (0.5 + 0.62·0.74 − 0.10)·1.2 ≈ 1.03.
            float falloff = SteepMin + 0.5f * t;
            return Math.Max(0.3f, Math.Min(1.3f, (facet + jitter) * falloff));
        }

        /// <summary>Bielenie wierzchołka: CrystalMetal · t³.</summary>
        internal static float TipWhite(float t)
        {
            // t is clamped first, so t = 0.5 gives 0.22·0.125 = 0.0275 and values above 1 give
            // 0.22.
            t = Math.Max(0f, Math.Min(1f, t));
            return CrystalMetal * t * t * t;
        }

        /// <summary>Wcięcie rdzenia: CoreInsetK · krótsza krawędź; dla ścian dolnych (ny &lt; -0,7) zero.</summary>
        internal static float CoreInset(float minEdge, float ny = 0f)
        {
            // Faces whose normal points mostly down get no inset. Otherwise a minEdge of 0.1
            // yields 0.04, and a negative minEdge yields 0.
            if (ny < -0.7f) return 0f;
            return Math.Max(0f, minEdge) * CoreInsetK;
        }

        /// <summary>Bryła skalna: trzy nieregularne pierścienie, wierzchołek i płaskie dno.</summary>
        internal static MagiaGeom953Rules.Data RockLump(float R, float H, int seed)
        {
            // A seeded Random makes the same seed reproduce the same lump.
            var r = new System.Random(seed * 7919 + 17);
            int sl = 9;
            float[] lvl = { 0f, 0.45f, 0.85f };
            float[] ext = { 1.00f, 0.92f, 0.55f };
            var ring = new float[lvl.Length][];
            for (int l = 0; l < lvl.Length; l++)
            {
                ring[l] = new float[sl * 3];
                for (int i = 0; i < sl; i++)
                {
                    // Each of the nine slice angles is pushed forward by up to 0.3 of a slice, so
                    // the ring stays ordered around the axis.
                    double a = (i + 0.30 * r.NextDouble()) * Math.PI * 2 / sl;
                    // Radius jitter of 0.8–1.16× the ring's extent, with odd slices pulled in to
                    // 0.86×; z is squashed by 0.85 below.
                    float e = R * ext[l] * (float)(0.8 + 0.36 * r.NextDouble()) * (i % 2 == 0 ? 1f : 0.86f);
                    // The bottom ring stays exactly at y = 0 so the base is flat, while upper
                    // rings vary 0.88–1.12× their nominal height.
                    float yy = l == 0 ? 0 : H * lvl[l] * (float)(0.88 + 0.24 * r.NextDouble());
                    ring[l][3 * i] = e * (float)Math.Cos(a);
                    ring[l][3 * i + 1] = yy;
                    ring[l][3 * i + 2] = e * (float)Math.Sin(a) * 0.85f;
                }
            }
            var apex = new[]{ R * 0.08f, H, -R * 0.05f };
            var bot = new[]{ 0f, 0f, 0f };
            var v = new List<float>(); var n = new List<float>(); var u = new List<float>();
            var tg = new List<int>();
            // Every triangle gets three fresh vertices and a face normal from (b − a) × (c − a),
            // so shading is flat. Degenerate triangles are dropped.
            Action<float[], float[], float[]> Tri = (a, b, c) =>
            {
                float ax = b[0] - a[0], ay = b[1] - a[1], az = b[2] - a[2];
                float cx = c[0] - a[0], cy = c[1] - a[1], cz = c[2] - a[2];
                float nx = ay * cz - az * cy, ny = az * cx - ax * cz, nz = ax * cy - ay * cx;
                float L = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (L < 1e-9f) return;
                nx /= L; ny /= L; nz /= L;
                int baseI = v.Count / 3;
                float[][] orig = { a, b, c };
                foreach (var q in orig)
                {
                    v.Add(q[0]); v.Add(q[1]); v.Add(q[2]);
                    n.Add(nx); n.Add(ny); n.Add(nz);
                    // Planar x–z projection scaled so ±R maps to 0..1, with u shifted by height so
                    // stacked faces do not share texels.
                    u.Add(q[0] / (2 * R) + 0.5f + q[1] * 0.3f); u.Add(q[2] / (2 * R) + 0.5f);
                }
                tg.Add(baseI); tg.Add(baseI + 1); tg.Add(baseI + 2);
            };
            // Wraps the slice index so that i + 1 = 9 returns to slice 0 and closes each ring.
            Func<int, int, float[]> P = (l, i) => { i = ((i % sl) + sl) % sl; return new[]{ ring[l][3 * i], ring[l][3 * i + 1], ring[l][3 * i + 2] }; };
            for (int l = 0; l + 1 < lvl.Length; l++)
                for (int i = 0; i < sl; i++)
                { Tri(P(l, i), P(l + 1, i), P(l + 1, i + 1)); Tri(P(l, i), P(l + 1, i + 1), P(l, i + 1)); }
            for (int i = 0; i < sl; i++) Tri(P(lvl.Length - 1, i), apex, P(lvl.Length - 1, i + 1));
            // The bottom fan lists ring points in reverse order to the apex fan, so its normals
            // point the opposite way.
            for (int i = 0; i < sl; i++) Tri(P(0, i + 1), bot, P(0, i));
            return new MagiaGeom953Rules.Data { V = v.ToArray(), N = n.ToArray(), UV = u.ToArray(), T = tg.ToArray() };
        }

        /// <summary>Wysokość flaszki na półce (cztery stopnie od BottleMin).</summary>
        internal static float BottleH(int i) => BottleMin + 0.036f * ((i * 7) % 4 / 3f);

        /// <summary>Dopasowanie afiniczne q ≈ a·u + b·v + c metodą najmniejszych kwadratów;
        /// null, gdy układ jest osobliwy.</summary>
        internal static float[] FitAffine(float[] u, float[] v, float[] q)
        {
            // sumy układu normalnego
            double saa=0, sab=0, sbb=0, sac=0, sbc=0, s3=0, s=0, s2=0, n=0;
            // u, v and q must be at least as long as u. These are the sums of the normal equations
            // for q ≈ a·u + b·v + c.
            for (int i = 0; i < u.Length; i++) {
                saa += u[i]*u[i]; sab += u[i]*v[i]; sbb += v[i]*v[i];
                sac += u[i]; sbc += v[i]; n += 1; s += q[i]*u[i]; s2 += q[i]*v[i]; s3 += q[i]; }
            // Cramer [3x3]
            double[,] m = { {saa, sab, sac}, {sab, sbb, sbc}, {sac, sbc, n} };
            double[] rhs = { s, s2, s3 };
            double det = m[0,0]*(m[1,1]*m[2,2]-m[1,2]*m[2,1])
                       - m[0,1]*(m[1,0]*m[2,2]-m[1,2]*m[2,0])
                       + m[0,2]*(m[1,0]*m[2,1]-m[1,1]*m[2,0]);
            // A near-zero determinant, e.g. fewer than three points or all (u, v) on one line,
            // returns null.
            if (Math.Abs(det) < 1e-12) return null;
            var outp = new float[3];
            for (int col = 0; col < 3; col++) {
                // Cramer's rule: each unknown is the determinant with column col replaced by the
                // right-hand side, divided by det. Points (0,0,1), (1,0,3) and (0,1,2) yield [2,
                // 1, 1].
                var mc = (double[,])m.Clone();
                for (int row = 0; row < 3; row++) mc[row, col] = rhs[row];
                double dc = mc[0,0]*(mc[1,1]*mc[2,2]-mc[1,2]*mc[2,1])
                          - mc[0,1]*(mc[1,0]*mc[2,2]-mc[1,2]*mc[2,0])
                          + mc[0,2]*(mc[1,0]*mc[2,1]-mc[1,1]*mc[2,0]);
                outp[col] = (float)(dc / det);
            }
            return outp;
        }

        /// <summary>Złote piksele banera runowego: podwójna obwódka i runy BannerRunes ułożone w pionie.</summary>
        internal static bool BannerGold(int x, int y)
        {
            int W = BannerW, H = BannerH;
            // Distance in pixels to the nearest image edge; two frames are drawn at 12–17 and
            // 23–25 pixels in.
            int border = System.Math.Min(System.Math.Min(x, W - 1 - x), System.Math.Min(y, H - 1 - y));
            if ((border >= 12 && border <= 17) || (border >= 23 && border <= 25)) return true;
            // A 112-pixel glyph box centred horizontally: x0 = (256 − 112)/2 = 72.
            float glyph = 112f, band = 112f, x0 = (W - glyph) * 0.5f;
            for (int k = 0; k < BannerRunes.Length; k++)
            {
                // Glyph k starts at y0 = 512·(0.75 − 0.25k) − 56, so the three runes sit at rows
                // 328, 200 and 72.
                float y0 = H * (0.75f - 0.25f * k) - band * 0.5f;
                // Rows more than 8 pixels outside a glyph's box skip its stroke tests.
                if (y < y0 - 8f || y > y0 + band + 8f) continue;
                var rd = MagiaRunWyglad952Rules.Runes[BannerRunes[k] % MagiaRunWyglad952Rules.Runes.Length];
                // Stroke data is read as groups of four normalised values (x0, y0, x1, y1) scaled
                // into the box. A pixel centre within 6.5 pixels of any stroke is gold.
                for (int i = 0; i + 3 < rd.Length; i += 4)
                    if (MagiaRunWyglad952Rules.SegDist(x + 0.5f, y + 0.5f,
                            x0 + rd[i] * glyph, y0 + rd[i + 1] * band, x0 + rd[i + 2] * glyph, y0 + rd[i + 3] * band) <= 6.5f)
                        return true;
            }
            return false;
        }

        internal static readonly string[] ShellShaders = { "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default", "UI/Default" };
        /// <summary>
        /// Three rune indices, one per vertical slot in BannerGold; each is taken modulo the rune
        /// table length.
        /// </summary>
        internal static readonly int[] BannerRunes = { 10, 6, 9 };

        /// <summary>Dywanik runowy (kwadrat -1..1): 0 = tło, 1 = pas tekstu, 2 = runy i obwódki.</summary>
        internal static int RugPixel(int x, int y, int n)
        {
            // The pixel centre is mapped to [−1, 1]. rr is its radius and th its angle in (−π, π].
            // Anything outside the unit circle is background.
            double px = (x + 0.5) / n * 2 - 1, py = (y + 0.5) / n * 2 - 1;
            double rr = System.Math.Sqrt(px * px + py * py), th = System.Math.Atan2(py, px);
            if (rr > 1) return 0;
            if (rr >= 0.955 && rr <= 0.985) return 2;   // obwódka zewnętrzna
            if (rr >= 0.775 && rr <= 0.79) return 2;    // obwódka wewnętrzna pasa
            // Checked after the inner border, so rr = 0.79 counts as border and not text.
            if (rr > 0.79 && rr < 0.955)                // pas tekstu 24 runy
            {
                // pos runs from 0 to 24 around the ring; k is the slot and fr the position inside
                // it.
                double pos = (th + System.Math.PI) / (2 * System.Math.PI) * RugGlyphs;
                int k = (int)System.Math.Floor(pos);
                double fr = pos - k;
                double span = 0.22776546738526002;      // długość łuku jednej runy
                // Centres a glyph 0.112 wide inside the slot's arc, so u goes from 0 to 1 across
                // the glyph. v measures from 0.026 above the band's inner edge.
                double u = (fr * span - (span - 0.112) * 0.5) / 0.112;
                double v = (rr - 0.79 - 0.026) / 0.112;
                // A 0.2 margin around the glyph box allows for stroke thickness before the
                // distance test.
                if (u > -0.2 && u < 1.2 && v > -0.2 && v < 1.2)
                {
                    // Twenty-four slots cycle through the first twelve runes twice; the double
                    // modulo keeps the index non-negative.
                    var rd = MagiaRunWyglad952Rules.Runes[((k % 12) + 12) % 12];
                    for (int i = 0; i + 3 < rd.Length; i += 4)
                        if (MagiaRunWyglad952Rules.SegDist((float)(u * 0.112), (float)(v * 0.112),
                                rd[i] * 0.112f, rd[i + 1] * 0.112f, rd[i + 2] * 0.112f, rd[i + 3] * 0.112f) <= 0.011f)
                            return 2;
                }
                return 1;
            }
            // Tested before the spoke zone, so rr = 0.42 belongs to this ring.
            if (rr >= 0.42 && rr <= 0.436) return 2;    // pierścień środkowy
            if (rr < 0.06) return 2;                    // dziurka
            if (rr >= 0.1 && rr < 0.42)                 // 8 lamel + pierścień
            {
                double ang = 2 * System.Math.PI / 8;
                // Angular distance to the nearest multiple of 45°; multiplied by rr it
                // approximates the arc distance, giving spokes of constant width.
                double lq = System.Math.Abs(th - System.Math.Round(th / ang) * ang);
                if (lq * rr < 0.008) return 2;
                if (rr >= 0.21 && rr <= 0.222) return 2;
            }
            return 0;
        }

        /// <summary>Wnętrze geody: dno płaskie, wznoszące się kwadratowo ku krawędzi wnęki.</summary>
        internal static float GeodeInnerY(float r, float ri, float h)
        {
            // t = r/ri clamped to 0..1; a zero ri is floored to avoid division by zero.
            float t = Math.Max(0f, Math.Min(1f, r / Math.Max(0.0001f, ri)));
            // Rises from 0.34h at the centre to 0.9h at the rim; at r = ri/2 it is 0.48h.
            return h * (0.34f + 0.56f * t * t);
        }
        internal static float[] GeodeOuterProfile(float R, float h)
        {
            // Six points: out along the floor, up the bulging wall to height h, then inward to
            // 0.8R at the rim top.
            return new float[]{ 0, 0, R * SteepMin, 0, R * 0.93f, h * 0.30f, R, h * 0.72f, R * 0.96f, h, R * 0.8f, h };
        }
        internal static float[] GeodeInnerProfile(float ri, float h)
        {
            var p = new System.Collections.Generic.List<float>();
            // Points run from the rim (i = 8) to the axis. Under LatheMarked's normal rule (dy,
            // −dr), this descending, inward order turns normals toward the axis and upward, into
            // the cavity.
            for (int i = 8; i >= 0; --i) { float r = ri * i / 8; p.Add(r); p.Add(GeodeInnerY(r, ri, h)); }
            return p.ToArray();
        }
    }
}
