/*
 * Generates the orb's procedural RGBA textures with plain float math: the glass disc with
 * highlights and rims, a coloured halo, two ring outlines, and a ring of twelve runes. Each
 * texture method fills a new packed-pixel array one pixel at a time from distances to the texture
 * centre. Layers are stacked with Over and converted with PackF, or written directly with Pack.
 * The shared helpers provide clamping, smoothstep, interpolation and a hash-based periodic value
 * noise, which FlowOrbCompose also uses for its caustic and sparks. Ring draws glyph strokes into
 * a coverage buffer with Seg before compositing them over a dotted guide circle.
 */
using System;

namespace MagiaRuniczna
{
    // Proceduralna grafika płaskiej kuli: szkło, obwódki, poświata i pierścień
    // run. Czysta matematyka, bez Unity.
    internal static class MagiaFlowOrbArt
    {
        // Geometria: kwadrat N×N, kółko ramy o promieniu R0 = Fit·(N/2).
        internal const int   N      = 160;
        /// <summary>
        /// These are the texture side lengths in pixels. RingN must equal the 256-texel width that
        /// FlowOrbCompose uses to index the ring.
        /// </summary>
        internal const int   GlassN = 256;
        internal const int   HaloN  = 128;
        internal const int   RingN  = 256;
        /// <summary>
        /// R0 = Fit·N/2 = 0.95625·80 = 76.5, the same radius FlowOrbCompose uses.
        /// </summary>
        internal const float R0     = 76.5f;
        internal const float Fit    = 0.95625f;

        /// <summary>
        /// Channels are clamped to 0..255, then packed with red in the lowest byte and alpha in the
        /// highest. For example, Pack(300, −5, 10, 128) gives 0x800A00FF.
        /// </summary>
        internal static uint Pack(int r, int g, int b, int a)
        {
            r = r < 0 ? 0 : (r > 255 ? 255 : r);
            g = g < 0 ? 0 : (g > 255 ? 255 : g);
            b = b < 0 ? 0 : (b > 255 ? 255 : b);
            a = a < 0 ? 0 : (a > 255 ? 255 : a);
            return (uint)(r | (g << 8) | (b << 16) | (a << 24));
        }

        internal static float Sat(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        /// <summary>
        /// Returns 0 below lo, 1 above hi, and 3t² − 2t³ between; Sm(0.52, 1, 0.76) = 0.5. hi must
        /// differ from lo.
        /// </summary>
        internal static float Sm(float lo, float hi, float v)
        {
            float t = Sat((v - lo) / (hi - lo)); return t * t * (3f - 2f * t);
        }

        internal static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        /// <summary>
        /// Mixes the lattice coordinates and the seed with wrapping multiplication, then spreads
        /// the bits with xor-shift and another multiply. The same inputs always give the same
        /// value.
        /// </summary>
        private static uint Hash(int x, int y, int seed)
        {
            uint h = unchecked((uint)(x * 374761393 + y * 668265263 + seed * 1274126177));
            h = (h ^ (h >> 13)) * 1274126177u;
            return h ^ (h >> 16);
        }

        private static float Rnd(int x, int y, int seed)
        {
            // The low 24 bits divided by 2²⁴−1 give a value in 0..1 inclusive.
            return (Hash(x, y, seed) & 0xFFFFFFu) / 16777215f;
        }

        // Szum wartościowy z wygładzaniem smoothstep, okresowy co `per` komórek.
        internal static float VNoise(float u, float v, int per, int seed)
        {
            // Lattice corners are wrapped with a non-negative modulo, so negative coordinates work
            // and u and u+1 give equal values. Because all four corners lie in 0..1, so does the
            // result. Example: per = 4 and u = 0.3 give fx = 1.2, cell 1, and tx = 0.2, which
            // eases to 0.104.
            float fx = u * per, fy = v * per;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            int x0m = ((x0 % per) + per) % per, x1m = (x0m + 1) % per;
            int y0m = ((y0 % per) + per) % per, y1m = (y0m + 1) % per;
            float a = Rnd(x0m, y0m, seed), b = Rnd(x1m, y0m, seed);
            float c = Rnd(x0m, y1m, seed), d = Rnd(x1m, y1m, seed);
            return Lerp(Lerp(a, b, tx), Lerp(c, d, tx), ty);
        }

        /// <summary>
        /// Source-over blending with straight alpha: outA = ca + a·(1−ca), and colours are weighted
        /// by ca and a·(1−ca) and then divided by outA, so they stay unpremultiplied. Over a
        /// transparent start (a = 0), the result takes the layer colour exactly. A ca ≤ 0 changes
        /// nothing, and the small-outA check avoids dividing by almost zero.
        /// </summary>
        private static void Over(
            ref float r, ref float g, ref float b, ref float a,
            float cr, float cg, float cb, float ca)
        {
            if (ca <= 0f) return;
            float outA = ca + a * (1f - ca);
            if (outA <= 0.00001f) return;
            float k = a * (1f - ca);
            r = (cr * ca + r * k) / outA;
            g = (cg * ca + g * k) / outA;
            b = (cb * ca + b * k) / outA;
            a = outA;
        }

        private static uint PackF(float r, float g, float b, float a)
        {
            // Rounds the colour channels and scales alpha from 0..1 to 0..255.
            return Pack((int)(r + 0.5f), (int)(g + 0.5f), (int)(b + 0.5f), (int)(a * 255f + 0.5f));
        }

        // Szkło kuli: ciemny dysk, połysk krawędzi, dwa odblaski, łuk światła
        // oraz wewnętrzny pierścień i złota obwódka.
        internal static uint[] Glass()
        {
            int S = GlassN;
            uint[] px = new uint[S * S];
            float center = S * 0.5f;
            // bits = Fit·128 = 122.4 px is the glass radius. dyTop grows upward, so angles follow
            // the usual maths orientation.
            float bits = Fit * center;
            for (int row = 0; row < S; row++)
            {
                for (int col = 0; col < S; col++)
                {
                    float dx = col + 0.5f - center;
                    float dyTop = center - (row + 0.5f);
                    float rad = (float)Math.Sqrt(dx * dx + dyTop * dyTop);
                    float r = rad / bits;
                    float cr = 0, cg = 0, cb = 0, a = 0;
                    float ang = (float)Math.Atan2(dyTop, dx);
                    // spectrum is 1 toward 2.356 rad (upper left) and 0 toward the lower right. It
                    // shades the sheen and rims by direction.
                    float spectrum = 0.5f + 0.5f * (float)Math.Cos(ang - 2.356f);

                    // The dark disc and the highlights apply only up to r = 1.02, slightly past
                    // the glass edge. The dark disc is clear out to r = 0.52 and reaches 0.46
                    // alpha at the rim.
                    if (r < 1.02f)
                    {
                        // Glob szkła, grubość dysku krąg + połysk krawędziowy.
                        Over(ref cr, ref cg, ref cb, ref a, 5f, 12f, 32f, 0.46f * Sm(0.52f, 1f, r));
                        // The edge sheen lies between r = 0.8 and r = 0.975, scaled from 0.35 to 1
                        // by spectrum.
                        Over(ref cr, ref cg, ref cb, ref a, 110f, 215f, 255f, 0.36f * Sm(0.8f, 0.975f, r)
                            * (0.35f + 0.65f * spectrum));

                        // These coordinates are in glass radii and are rotated by cos 0.8191 and
                        // sin 0.5736 about (−0.4, 0.46) in the upper left. The resulting ellipse
                        // has semi-axes 0.34 and 0.135, with alpha 0.66·(1−dowel)^1.5 inside it.
                        float tx = dx / bits;
                        float ty = dyTop / bits;
                        float cp = 0.8191f, sp = 0.5736f;
                        float uu = (tx + 0.4f) * cp + (ty - 0.46f) * sp;
                        float vv = -(tx + 0.4f) * sp + (ty - 0.46f) * cp;
                        float dUU = uu / 0.34f, dVV = vv / 0.135f;
                        float dowel = (float)Math.Sqrt(dUU * dUU + dVV * dVV);
                        if (dowel < 1f)
                            Over(ref cr, ref cg, ref cb, ref a, 236f, 248f, 255f,
                                0.66f * (float)Math.Pow(1f - dowel, 1.5));

                        // A small round highlight at (−0.6, 0.25) with radius 0.045, fading
                        // linearly to its edge.
                        float dxOp = tx + 0.6f, dyOp = ty - 0.25f;
                        float oparrow = (float)Math.Sqrt(dxOp * dxOp + dyOp * dyOp) / 0.045f;
                        if (oparrow < 1f)
                            Over(ref cr, ref cg, ref cb, ref a, 240f, 250f, 255f, 0.72f * (1f - oparrow));

                        // The angle is converted to degrees. knotH is nonzero only between −85°
                        // and −5°, the lower right since dyTop grows upward, and knotA only for r
                        // between 0.78 and 0.94, so the arc appears where both overlap.
                        float cPh = (ang * 57.29578f);
                        float knotH = Sm(-85f, -50f, cPh) * (1f - Sm(-35f, -5f, cPh));
                        float knotA = Sm(0.78f, 0.84f, r) * (1f - Sm(0.88f, 0.94f, r));
                        if (knotH > 0f && knotA > 0f)
                            Over(ref cr, ref cg, ref cb, ref a, 140f, 215f, 255f, 0.34f * knotH * knotA);
                    }

                    // Wewnętrzny pierścień i złota obwódka.
                    float runup = Sat(1.55f - Math.Abs(rad - (bits - 0.7f)));
                    // The inner ring sits 0.7 px inside the glass edge: full within 0.55 px and
                    // gone 1.55 px away. Like the gold rim, it lies outside the r < 1.02 test.
                    if (runup > 0f)
                        Over(ref cr, ref cg, ref cb, ref a,
                            Lerp(46f, 205f, spectrum), Lerp(120f, 242f, spectrum), Lerp(214f, 255f, spectrum),
                            0.92f * runup);
                    // The gold rim is centred 3.1 px outside the edge, about 125.5 px from the
                    // centre. It fades to nothing 1.15 px away, with a peak alpha from 0.38 to
                    // 0.78 depending on spectrum.
                    float rim = Sat(1.15f - Math.Abs(rad - (bits + 3.1f)));
                    if (rim > 0f) Over(ref cr, ref cg, ref cb, ref a, 236f, 192f, 92f, (0.38f + 0.4f * spectrum) * rim);

                    px[row * S + col] = PackF(cr, cg, cb, a);
                }
            }
            return px;
        }

        // Poświata wokół kuli: gaussowski pierścień na zewnątrz i słaby wzrost
        // ku brzegowi wewnątrz; złota albo niebieska.
        internal static uint[] Halo(bool gold)
        {
            int S = HaloN;
            uint[] px = new uint[S * S];
            float center = S * 0.5f;
            // The radius is in normalised units, where ±1 is the texture edge.
            float radius = 0.6169355f;
            byte cr = gold ? (byte)255 : (byte)72;
            byte cg = gold ? (byte)196 : (byte)162;
            byte cb = gold ? (byte)82 : (byte)255;
            for (int row = 0; row < S; row++)
            {
                for (int col = 0; col < S; col++)
                {
                    float dx = (col + 0.5f - center) / center;
                    float dy = (row + 0.5f - center) / center;
                    float rad = (float)Math.Sqrt(dx * dx + dy * dy);
                    float a;
                    // Outside the radius, a gaussian band peaks at 0.78 with width 0.2. Inside it,
                    // alpha is 0.32·t³, rising toward the radius.
                    if (rad >= radius)
                    {
                        float z = (rad - radius) / 0.2f;
                        a = 0.78f * (float)Math.Exp(-(z * z));
                    }
                    else
                    {
                        float t = rad / radius;
                        a = 0.32f * t * t * t;
                    }
                    // The Sm fade makes alpha 0 from rad = 1 outward, so the corners of the square
                    // stay transparent. The colour is fixed, and only alpha varies.
                    a *= 1f - Sm(0.78f, 1f, rad);
                    px[row * S + col] = Pack(cr, cg, cb, (int)(Sat(a) * 255f + 0.5f));
                }
            }
            return px;
        }

        // Cienka złota obwódka z miękkim blaskiem po obu stronach; odcień
        // zmienia się z kątem.
        internal static uint[] MedRim()
        {
            int S = 256;
            uint[] px = new uint[S * S];
            float center = S * 0.5f;
            // flatTop ≈ 0.7356·128·1.07 ≈ 100.7 px is the ring radius.
            float flatTop = 0.735577f * center * 1.07f;
            for (int row = 0; row < S; row++)
            {
                for (int col = 0; col < S; col++)
                {
                    float ux = col + 0.5f - center;
                    float uy = center - (row + 0.5f);
                    float du = (float)Math.Sqrt(ux * ux + uy * uy) - flatTop;
                    // The core is full within 0.9 px of the ring and zero from 1.9 px. The glow
                    // falls off more slowly outside (divisor 30) than inside (divisor 10).
                    float core = Sat(1.9f - Math.Abs(du));
                    float glow = du >= 0f
                        ? (float)Math.Exp(-(du * du) / 30f)
                        : (float)Math.Exp(-(du * du) / 10f);
                    float a = Sat(core * 0.98f + glow * 0.42f);
                    // s reaches 1 at angle 0.8 + π/2 ≈ 2.37 rad (upper left), which pales the gold
                    // there. Red stays at 255.
                    float s = 0.5f + 0.5f * (float)Math.Sin(Math.Atan2(uy, ux) - 0.8f);
                    px[row * S + col] = Pack(
                        (int)Lerp(255f, 255f, s), (int)Lerp(176f, 238f, s), (int)Lerp(52f, 160f, s),
                        (int)(a * 255f + 0.5f));
                }
            }
            return px;
        }

        // Biała, miękka obwódka przy samym brzegu tekstury (do barwienia).
        internal static uint[] SoftRim()
        {
            int S = 256;
            uint[] px = new uint[S * S];
            float center = S * 0.5f;
            // The ring radius is 0.97·128 ≈ 124.2 px.
            float ringR = 0.97f * center;
            for (int row = 0; row < S; row++)
            {
                for (int col = 0; col < S; col++)
                {
                    float ux = col + 0.5f - center;
                    float uy = center - (row + 0.5f);
                    float du = (float)Math.Sqrt(ux * ux + uy * uy) - ringR;
                    // The core is full within about 2.5 px of the ring and zero beyond about 4.4
                    // px. The glow falls off slightly faster inside than outside.
                    float core = Sat(2.4f - Math.Abs(du) * 0.55f);
                    float glow = du >= 0f
                        ? (float)Math.Exp(-(du * du) / 36f)
                        : (float)Math.Exp(-(du * du) / 28f);
                    float a = Sat(core * 0.92f + glow * 0.65f);
                    px[row * S + col] = Pack(255, 255, 255, (int)(a * 255f + 0.5f));
                }
            }
            return px;
        }

        // Dwanaście glifów run jako odcinki (x0,y0,x1,y1) w jednostkach połowy
        // wysokości pręta; rozstawione co 30° na promieniu 0,9R.
        private static readonly float[][] Glyphs =
        {
            new[]{ 0f,-1f,0f,1f, 0f,.25f,.75f,.85f, 0f,-.25f,.75f,.35f },
            new[]{ -.5f,-1f,-.5f,1f, -.5f,1f,.5f,.35f, .5f,.35f,.5f,-1f },
            new[]{ 0f,-1f,0f,1f, 0f,1f,.7f,.5f, 0f,.3f,.7f,-.2f },
            new[]{ 0f,-1f,0f,1f, 0f,0f,-.65f,.85f, 0f,0f,.65f,.85f },
            new[]{ 0f,-1f,0f,1f, -.65f,.4f,0f,1f, 0f,1f,.65f,.4f },
            new[]{ -.6f,1f,.6f,-1f, -.6f,-1f,.6f,1f, -.6f,1f,-.6f,-1f, .6f,1f,.6f,-1f },
            new[]{ 0f,-1f,0f,1f, 0f,1f,.65f,.45f },
            new[]{ 0f,1f,.65f,0f, .65f,0f,0f,-1f, 0f,-1f,-.65f,0f, -.65f,0f,0f,1f },
            new[]{ -.6f,1f,.6f,-1f, .6f,1f,-.6f,-1f },
            new[]{ .55f,.75f,-.3f,0f, -.3f,0f,.55f,-.75f },
            new[]{ 0f,-1f,0f,1f, 0f,1f,.65f,.5f, .65f,.5f,0f,0f, 0f,0f,.65f,-1f },
            new[]{ 0f,-1f,0f,1f, 0f,1f,.65f,.5f, .65f,.5f,0f,0f },
        };

        /// <summary>
        /// Computes the coverage of a round-capped stroke with half-width hw. Each pixel in the
        /// padded, clamped bounding box is projected onto the segment, with tt clamped to 0..1 so
        /// the ends are round; a zero-length segment measures from x0, y0. Coverage is a solid core
        /// with a one-pixel soft edge plus a 0.30 gaussian glow. The maximum is kept, capped at 1,
        /// so overlapping strokes do not brighten each other. With hw = 1.1, the core is 1 within
        /// 0.7 px and gone from 1.7 px.
        /// </summary>
        private static void Seg(float[] acc, int n, float x0, float y0, float x1, float y1, float hw)
        {
            // The box is padded by hw + 1.5 px, and any glow beyond it is cut off.
            int xa = (int)Math.Floor(Math.Min(x0, x1) - hw - 1.5f);
            int xb = (int)Math.Ceiling(Math.Max(x0, x1) + hw + 1.5f);
            int ya = (int)Math.Floor(Math.Min(y0, y1) - hw - 1.5f);
            int yb = (int)Math.Ceiling(Math.Max(y0, y1) + hw + 1.5f);
            float dx = x1 - x0, dy = y1 - y0;
            float den = dx * dx + dy * dy;
            for (int y = Math.Max(0, ya); y <= Math.Min(n - 1, yb); y++)
            for (int x = Math.Max(0, xa); x <= Math.Min(n - 1, xb); x++)
            {
                float px = x + 0.5f - x0, py = y + 0.5f - y0;
                float tt = den > 0f ? Sat((px * dx + py * dy) / den) : 0f;
                float hx = px - dx * tt, hy = py - dy * tt;
                float dist = (float)Math.Sqrt(hx * hx + hy * hy);
                float v = Sat(hw + 0.6f - dist) + 0.30f * (float)Math.Exp(-(dist * dist) / 5f);
                int idx = y * n + x;
                if (v > acc[idx]) acc[idx] = v > 1f ? 1f : v;
            }
        }

        internal static uint[] Ring()
        {
            int N2 = RingN;
            uint[] px = new uint[N2 * N2];
            float[] g = new float[N2 * N2];
            float c = N2 * 0.5f;
            float rr = 0.9f * c;           // promień glifu
            // With c = 128, rr = 115.2 px and gs = 9.472 px.
            float gs = 0.074f * c;       // połowa wysokości pręta
            for (int gi = 0; gi < 12; gi++)
            {
                // Glyph gi is placed at gi·30°, counter-clockwise from the right, because y0 and
                // y1 flip screen y.
                float ang = gi * (float)(Math.PI / 6.0);
                float cs = (float)Math.Cos(ang), sn = (float)Math.Sin(ang);
                float[] gg = Glyphs[gi];
                // Each segment uses four floats, and a trailing group shorter than four is
                // ignored.
                for (int k = 0; k + 3 < gg.Length; k += 4)
                {
                    // Glyph x is scaled by an extra 0.55 to narrow the glyphs.
                    float ax = gg[k] * gs * 0.55f, ay = gg[k + 1] * gs;
                    float bx = gg[k + 2] * gs * 0.55f, by = gg[k + 3] * gs;
                    // Glyph y runs outward along the radius and glyph x along the tangent. For gi
                    // = 0 (cs = 1, sn = 0), point (ax, ay) lands at (c + rr + ay, c + ax).
                    float x0 = c + (ax * sn + (rr + ay) * cs), y0 = c - (-ax * cs + (rr + ay) * sn);
                    float x1 = c + (bx * sn + (rr + by) * cs), y1 = c - (-bx * cs + (rr + by) * sn);
                    Seg(g, N2, x0, y0, x1, y1, 1.1f);
                }
            }
            for (int y = 0; y < N2; y++)
            for (int x = 0; x < N2; x++)
            {
                float px2 = x + 0.5f - c, py = y + 0.5f - c;
                float r = (float)Math.Sqrt(px2 * px2 + py * py);
                int idx = y * N2 + x;
                // lit0 is the glyph coverage from Seg. The dark guide circle beneath the glyphs
                // sits at 0.985·rr ≈ 113.5 px with alpha 0.45 and vanishes 1 px away.
                float lit0 = g[idx];

                // Ciemna linia pierścienia pod glifami.
                float dark = 0.45f * Sat(1f - Math.Abs(r - rr * 0.985f));

                // Kropki co 30°, przesunięte o pół kroku, żeby leżały między glifami.
                float swPos = (float)Math.Atan2(py, px2) / (float)(Math.PI / 6.0);
                // swPos counts 30° steps, clockwise on screen since py grows downward. t is the
                // offset from the middle of a step, from −0.5 to 0.5, so dots centre at 15° +
                // k·30°, halfway between the glyph angles k·30°.
                float t = swPos - (float)Math.Floor(swPos) - 0.5f;
                float swirl = 0f;
                // Only pixels within 4 px of rr can reach a dot. bx2 converts the angular offset
                // to arc length in pixels, and by is the radial offset; dot alpha is 0.8 at the
                // centre and zero from 1.8 px.
                if (Math.Abs(r - rr) < 4f)
                {
                    float bx2 = t * (float)(Math.PI / 6.0) * rr, by = r - rr;
                    float dist = (float)Math.Sqrt(bx2 * bx2 + by * by);
                    swirl = 0.8f * Sat(1.8f - dist);
                }

                float ora = 0f, org = 0f, orb = 0f, alpha = 0f;
                // The blue guide circle and dots are composited first, and the gold glyphs go over
                // them at 0.97 times their coverage. FlowOrbCompose reads the resulting alpha as
                // the rune weight.
                Over(ref ora, ref org, ref orb, ref alpha,
                    90f, 175f, 255f, Sat(dark + swirl));
                Over(ref ora, ref org, ref orb, ref alpha,
                    248f, 208f, 112f, lit0 * 0.97f);
                px[idx] = PackF(ora, org, orb, alpha);
            }
            return px;
        }
    }
}
