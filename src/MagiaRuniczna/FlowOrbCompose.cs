/*
 * Builds a 160×160 orb picture of liquid in glass. The constructor precomputes, per pixel, a
 * background layer, a dark background variant, a liquid colour layer and a caustic texture, plus
 * each column's first and last row inside the disc. Compose blends these layers each call
 * according to a FlowOrbState. It mixes the background toward the dark variant by Held and places
 * a wavy surface from Fill, Slosh, Med and the phases P1/P2. It then lights and tints the liquid
 * below that surface, stamps the rune ring from MagiaFlowOrbArt.Ring, and draws the surface line
 * last. ComposeFull draws the filled orb from the same layers. Both methods overwrite the shared
 * Out buffer in place.
 */
using System;

namespace MagiaRuniczna
{
    // Skład kuli płynu N×N: tło szkła (opcjonalnie przyciemnione), płyn z
    // falującą powierzchnią i drugą falą za nią, caustic, blask środka, runy
    // pod powierzchnią i jasna linia lustra płynu.
    internal sealed class FlowOrbCompose
    {
        internal const int   N   = MagiaFlowOrbArt.N;
        /// <summary>
        /// C is the centre in pixel-centre coordinates and R0 is the disc radius. The disc
        /// therefore runs from C−R0 = 3.5 to C+R0 = 156.5, which gives Compose its Bottom of 156.5
        /// and its Span of 153.
        /// </summary>
        private const float C    = 80f;
        private const float R0   = 76.5f;
        /// <summary>
        /// Any fill at or above this value makes Level return the full level.
        /// </summary>
        internal const float FullAt = 0.97f;

        /// <summary>
        /// Pixels are stored row-major at index y·N+x, with red in the low byte and alpha in the
        /// high byte, as Pack builds them. Compose writes only pixels inside each column's disc
        /// range, so all other pixels keep their earlier value: zero after allocation or after
        /// ComposeFull.
        /// </summary>
        internal readonly uint[] Out = new uint[N * N];

        private readonly uint[] _empty, _bright, _dark;
        private readonly byte[] _caustic;
        private readonly uint[] _runes;
        /// <summary>
        /// For each column x, these hold the first and last row whose edge alpha is positive.
        /// </summary>
        private readonly int[] _top, _bot;

        internal FlowOrbCompose()
        {
            _empty = new uint[N * N];
            _bright = new uint[N * N];
            _dark = new uint[N * N];
            _caustic = new byte[N * N];
            _runes = MagiaFlowOrbArt.Ring();
            _top = new int[N];
            _bot = new int[N];

            // Mgła caustic: dwa grzbietowe szumy (okres 4 i 8) w potędze 5 i 6.
            float[] fog = new float[N * N];
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Sampling at pixel centres in 0..1 lets the periodic noise tile over the texture.
                // Folding around 0.5 scores 1 at n = 0.5 and 0 at both ends. For example, n = 0.6
                // gives 0.8, and 0.8⁵ ≈ 0.33, so only narrow lines stay bright.
                float u = (x + 0.5f) / N, v = (y + 0.5f) / N;
                float n4 = 1f - Math.Abs(2f * MagiaFlowOrbArt.VNoise(u, v, 4, 11) - 1f);
                n4 = n4 * n4 * n4 * n4 * n4;
                float n8 = 1f - Math.Abs(2f * MagiaFlowOrbArt.VNoise(u, v, 8, 23) - 1f);
                n8 = n8 * n8 * n8 * n8 * n8 * n8;
                // The sum can reach 1.3, so Sat caps it and fog·255 always fits in a byte.
                fog[y * N + x] = MagiaFlowOrbArt.Sat(n4 * 0.75f + n8 * 0.55f);
            }

            for (int c = 0; c < N; c++)
            {
                // With top −1 and bot −2, a column that never touches the disc fails the t0 < 0
                // checks and is skipped by every loop.
                _top[c] = -1;
                _bot[c] = -2;
            }
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                int k = y * N + x;
                float ex = x + 0.5f - C, ey = y + 0.5f - C;
                float d = (float)Math.Sqrt(ex * ex + ey * ey);
                float rad = d / R0;
                // Alpha is 1 for d ≤ R0−0.5 and 0 for d ≥ R0+0.5, with a linear one-pixel edge
                // between. For example, d = 76.5 gives 0.5.
                float alpha = MagiaFlowOrbArt.Sat(R0 - d + 0.5f);
                // The caustic is stored for every pixel, including those outside the disc, because
                // Compose samples it at scrolled coordinates that can land anywhere.
                _caustic[k] = (byte)(fog[k] * 255f);
                if (alpha <= 0f) continue;
                // Rows are scanned top-down, so the first hit sets top and each later hit moves
                // bot down.
                if (_top[x] < 0) _top[x] = y;
                _bot[x] = y;

                // q runs from 0 at the disc bottom (156.5) to 1 at its top (3.5), clamped.
                float q = MagiaFlowOrbArt.Sat((156.5f - (y + 0.5f)) / (156.5f - 3.5f));
                // r4 equals rad³ (r2·rad), so deep falls from 1 at the centre to 0.58 at the rim.
                float r2 = rad * rad, r4 = r2 * rad;
                // The light spot is centred 19.125 px right of and 47.43 px below the centre (y
                // grows downward), with radius 42.075. hl = (1 − dist/42.075)², so a distance of
                // 21 px gives about 0.25.
                float lx = ex - 19.125f, ly = ey - 47.43f;
                float lr = (float)Math.Sqrt(lx * lx + ly * ly) / 42.075f;
                float hl = MagiaFlowOrbArt.Sat(1f - lr);
                hl = hl * hl;

                // Tło: granatowe szkło jaśniejące ku brzegowi, z plamą światła
                // w dolnej części.
                float tr = 12f + 18f * r2 + 40f * hl * 0.5f;
                float tg = 26f + 36f * r2 + 110f * hl * 0.5f;
                float tb = 52f + 68f * r2 + 190f * hl * 0.5f;
                // Opacity grows toward the rim with rad^2.2. It is 92/255 ≈ 0.36 at the centre
                // without the spot and 182/255 at the rim before the spot adds more. Pack clamps
                // the result.
                float ta = (92f + 90f * (float)Math.Pow(rad, 2.2) + 42f * hl) / 255f;
                _empty[k] = MagiaFlowOrbArt.Pack((int)tr, (int)tg, (int)tb, (int)(ta * alpha * 255f));

                // Płyn: od ciemnego błękitu u dna do jasnego turkusu u góry,
                // z blaskiem w środku i jaśniejszym brzegiem.
                float deep = 1f - 0.42f * r4;
                float rg0 = (float)Math.Exp(-(rad * rad) / 0.25f);
                // Each channel bends at q = 0.5. Red, for example, goes from 8 to 30 over the
                // bottom half and from 30 to 92 over the top half, so q = 0.75 gives 61.
                float cr = q < 0.5f ? MagiaFlowOrbArt.Lerp(8f, 30f, q * 2f) : MagiaFlowOrbArt.Lerp(30f, 92f, (q - .5f) * 2f);
                float cg = q < 0.5f ? MagiaFlowOrbArt.Lerp(62f, 132f, q * 2f) : MagiaFlowOrbArt.Lerp(132f, 208f, (q - .5f) * 2f);
                float cb = q < 0.5f ? MagiaFlowOrbArt.Lerp(160f, 232f, q * 2f) : MagiaFlowOrbArt.Lerp(232f, 255f, (q - .5f) * 2f);
                // nasy ramps from 0 at rad 0.85 to 1 at the rim, brightening a thin outer band.
                // rg0 = exp(−4·rad²) is 1 at the centre and about 0.018 at the rim.
                float nasy = MagiaFlowOrbArt.Sat((rad - 0.85f) / 0.15f);
                _bright[k] = MagiaFlowOrbArt.Pack(
                    (int)(cr * deep + 26f * rg0 + 30f * nasy),
                    (int)(cg * deep + 38f * rg0 + 70f * nasy),
                    (int)(cb * deep + 22f * rg0 + 60f * nasy),
                    (int)(238f * alpha));

                // Ciemny wariant tła: fiolet z rzadkimi iskrami żaru.
                float dr = MagiaFlowOrbArt.Lerp(20f, 54f, q);
                float dg = MagiaFlowOrbArt.Lerp(9f, 30f, q);
                float db = MagiaFlowOrbArt.Lerp(42f, 88f, q);
                // heat is nonzero only where the 40-cell noise exceeds 0.965, which leaves sparse
                // sparks.
                float heat = MagiaFlowOrbArt.Sm(0.965f, 1f,
                    (float)MagiaFlowOrbArt.VNoise((x + 0.5f) / N, (y + 0.5f) / N, 40, 77));
                _dark[k] = MagiaFlowOrbArt.Pack(
                    (int)(dr * deep + 180f * heat), (int)(dg * deep + 96f * heat), (int)(db * deep + 20f * heat),
                    (int)(226f * alpha));
            }
        }

        /// <summary>
        /// Each channel becomes a + (b−a)·t/256, computed with an arithmetic shift. t = 0 returns a
        /// and t = 256 returns b; mixing 100 toward 200 at t = 128 gives 150. Channels are not
        /// clamped, so results stay within each byte only for t in 0..256.
        /// </summary>
        private static uint Mix(uint a, uint b, int t)
        {
            int ar = (int)(a & 255u), ag = (int)((a >> 8) & 255u), ab = (int)((a >> 16) & 255u), aa = (int)(a >> 24);
            int br = (int)(b & 255u), bg = (int)((b >> 8) & 255u), bb = (int)((b >> 16) & 255u), ba = (int)(b >> 24);
            return (uint)((ar + (((br - ar) * t) >> 8)) | ((ag + (((bg - ag) * t) >> 8)) << 8) |
                          ((ab + (((bb - ab) * t) >> 8)) << 16) | ((aa + (((ba - aa) * t) >> 8)) << 24));
        }

        // Addytywny blask (smuga środka, runy, caustic) – alfa rośnie co
        // najwyżej do podanej.
        private static uint Add(uint c, int r, int g, int b, int a)
        {
            // Pack clamps the summed channels at 255, so stacked glows saturate rather than wrap.
            // Every call in Compose passes alpha 0, which leaves alpha unchanged.
            int cr = (int)(c & 255u) + r, cg = (int)((c >> 8) & 255u) + g, cb = (int)((c >> 16) & 255u) + b;
            int ca = (int)(c >> 24);
            if (a > ca) ca = a;
            return MagiaFlowOrbArt.Pack(cr, cg, cb, ca);
        }

        // Poziom płynu: od FullAt kula jest pełna, a przy małym napełnieniu
        // widać co najmniej cienką warstwę.
        internal static float Level(float fill)
        {
            // A fill at or above FullAt returns 1.04. That places the calm surface at 156.5 −
            // 1.04·153 ≈ −2.6, above row 0, before waves are added.
            float f = fill < 0f ? 0f : (fill > 1f ? 1f : fill);
            if (f >= FullAt) return 1.04f;
            return Math.Max(0.035f * MagiaFlowOrbArt.Sat(f * 25f), f);
        }

        internal void Compose(FlowOrbState st)
        {
            // When fill is at or below 0.003, only the background is drawn.
            bool greenLight = st.Fill > 0.003f;
            float fx = Level(st.Fill);
            // amp is the wave height as a fraction of Span, and Sat(Fill·14) fades it out once
            // fill drops below about 0.071. With Slosh = Med = 0 and full scaling, the waves are
            // 0.008·153 ≈ 1.2 px high.
            float amp = (0.008f + 0.055f * st.Slosh + 0.035f * st.Med)
                      * MagiaFlowOrbArt.Sat(st.Fill * 14f);
            // This is the weight toward the dark background. Held ≥ 1/3 gives 256, the full dark
            // variant.
            int empty = (int)(MagiaFlowOrbArt.Sat(st.Held * 3f) * 256f);
            int shift = (int)st.Shift;
            const float Bottom = 156.5f;
            const float Span = 153f;
            // Med = 0 gives the line colour (190, 235, 255) and Med = 1 gives (255, 214, 118).
            // Pack clamps values outside that range.
            int rimGlow = (int)(190f + 65f * st.Med);
            int rimDim = (int)(235f + -21f * st.Med);
            int rimB = (int)(255f + -137f * st.Med);

            for (int x = 0; x < N; x++)
            {
                int t0 = _top[x], t1 = _bot[x];
                if (t0 < 0) continue;
                // Here rad is only the horizontal offset, so damp = 1 − 0.65·rad⁴ is 1 in the
                // middle column and 0.35 at the sides. This flattens the waves toward the left and
                // right edges.
                float rad = (x + 0.5f - C) / R0;
                // la maps the columns to 0..2π across the width. P1 and P2 shift the sine phases,
                // so changing them moves the waves.
                float la = (x + 0.5f) / N * 6.2831855f;
                float damp = 1f - 0.65f * rad * rad * rad * rad;
                float s1 = 0.6f * (float)Math.Sin(la * 1.5f + st.P1) + 0.4f * (float)Math.Sin(la * 2.5f - st.P2 * 1.3f);
                float s2 = 0.6f * (float)Math.Sin(la * 2f - st.P1 * 0.8f + 1.7f) + 0.4f * (float)Math.Sin(la * 3.5f + st.P2);
                // Without waves, fx = 0.5 gives 156.5 − 0.5·153 = 80, the centre row. surf2 sits
                // 0.014·153 ≈ 2.1 px higher with its own wave and forms the back wave.
                float surf = Bottom - (fx + amp * s1 * damp) * Span;
                float surf2 = Bottom - (fx + 0.014f + amp * 0.8f * s2 * damp) * Span;
                // This is the caustic column, scrolled by Shift and wrapped at N.
                int sx = (x + shift) % N;

                for (int y = t0; y <= t1; y++)
                {
                    int k = y * N + x;
                    float py = y + 0.5f;
                    uint back = empty > 0 ? Mix(_empty[k], _dark[k], empty) : _empty[k];
                    if (!greenLight)
                    {
                        Out[k] = back;
                        continue;
                    }
                    float d = py - surf;
                    uint s;
                    // A pixel more than 1.2 px above the surface shows air. In the band between
                    // surf2 and surf it instead shows 100/256 ≈ 39% liquid colour as the back
                    // wave.
                    if (d < -1.2f)
                    {
                        s = py >= surf2 ? Mix(back, _bright[k], 100) : back;
                    }
                    else
                    {
                        uint liq = _bright[k];
                        // The purple accent reaches a weight of 180/256 at Held = 1. The orange
                        // tint follows Spend over the full 0..256 range.
                        int tAccent = (int)(st.Held * 180f);
                        int tSpend = (int)(st.Spend * 256f);
                        liq = Mix(liq, MagiaFlowOrbArt.Pack(116, 72, 206, 240), tAccent);
                        liq = Mix(liq, MagiaFlowOrbArt.Pack(240, 126, 38, 240), tSpend);

                        // The glow core is offset by up to 0.16 and 0.10 R0 following P1 and P2,
                        // and falls off as exp(−4·dist²) in R0 units.
                        float ni = (x + 0.5f - C) / R0, mi = (y + 0.5f - C) / R0;
                        float cx2 = ni - 0.16f * (float)Math.Sin(st.P1 * 0.35f);
                        float cy2 = mi - 0.10f * (float)Math.Cos(st.P2 * 0.45f);
                        float core = (float)Math.Exp(-(cx2 * cx2 + cy2 * cy2) * 4f);
                        // This second caustic sample scrolls half the shift leftward, using a
                        // non-negative modulo, and a quarter of Shift downward. cmix is at most
                        // 255·12>>8 = 11.
                        int cx = ((x - shift / 2) % N + N) % N;
                        int cy = (y + (int)(st.Shift * 0.25f)) % N;
                        int cmix = (_caustic[cy * N + cx] * 12) >> 8;
                        liq = Add(liq, cmix, cmix, cmix, 0);
                        liq = Add(liq,
                            (int)(core * (22f + 35f * st.Spend)),
                            (int)(core * 46f),
                            (int)(core * 48f * (1f - st.Spend)), 0);

                        // hot reaches at most 21. comet lights the 14 px below the surface: it is
                        // 38 at d = 0 (2.7142856 = 38/14) and fades to 0 at d = 14, split as one
                        // third red, two thirds green and full blue.
                        int hot = (_caustic[y * N + sx] * 22) >> 8;
                        int comet = d < 14f ? (int)((14f - d) * 2.7142856f) : 0;
                        int br = hot + comet / 3, bg = hot + (comet * 2) / 3, bb = hot + comet;
                        liq = Add(liq, br, bg, bb, 0);

                        // Within 1.2 px of the surface, the colour cross-fades from air to liquid:
                        // d = −1.2 gives 0, d = 0 gives 128, and d near 1.2 gives about 256.
                        if (d < 1.2f)
                        {
                            uint top = py >= surf2 ? Mix(back, _bright[k], 100) : back;
                            liq = Mix(top, liq, (int)(((d + 1.2f) / 2.4f) * 256f));
                        }

                        // The 256-texel ring texture spans 137.6 orb pixels, so columns more than
                        // 68.8 px from the centre map outside it and the bounds check drops them.
                        // gy adds a sine wobble of up to 1.2 texels.
                        int RW = 256;
                        int gx = (int)(RW * (0.5f + (x + 0.5f - C) / 137.6f));
                        int gy = (int)(RW * (0.5f + (y + 0.5f - C) / 137.6f) + 1.2f * (float)Math.Sin(st.P2 + ni * 3f));
                        if (d > 2f && gx >= 0 && gx < RW && gy >= 0 && gy < RW)
                        {
                            uint ru = _runes[gy * RW + gx];
                            int rv = (int)(ru >> 24);
                            // The ring colour is forced opaque, and the ring's alpha drives the
                            // weight. At full coverage that weight is about 41 at Med = 0 and 199
                            // at Med = 1.
                            liq = Mix(liq, ru | 0xFF000000u, (int)(rv * (0.16f + 0.62f * st.Med)));
                        }
                        s = liq;
                    }
                    Out[k] = s;
                }
                // The surface line runs after the column loop, so it overwrites the pixels just
                // written. It is skipped in background-only mode.
                if (!greenLight) continue;

                // Jasna linia powierzchni płynu, barwa zależna od Med.
                for (int t = (int)Math.Floor(surf) - 2; t <= (int)Math.Floor(surf) + 3; t++)
                {
                    if (t < t0 || t > t1) continue;
                    float a = Math.Abs((t + 0.5f) - surf);
                    if (a >= 2.1f) continue;
                    int weight = (int)((float)Math.Pow(1f - a / 2.1f, 1.2f) * (0.72f + 0.28f * s1) * (0.55f + 0.45f * damp) * 255f);
                    int idx = t * N + x;
                    Out[idx] = Mix(Out[idx], MagiaFlowOrbArt.Pack(rimGlow, rimDim, rimB, 255), weight * 240 / 255);
                }
            }
        }

        // Pełna kula: płyn tam, gdzie jego alfa nie ustępuje tłu, mieszanka
        // w przeciwnym razie; poza kołem przezroczyście.
        internal void ComposeFull()
        {
            for (int x = 0; x < N; x++)
            {
                int t0 = _top[x], t1 = _bot[x];
                if (t0 >= 0)
                {
                    for (int y = t0; y <= t1; y++)
                    {
                        int k = y * N + x;
                        uint b = _bright[k], e = _empty[k];
                        int ba = (int)(b >> 24), ea = (int)(e >> 24);
                        if (ba >= ea) Out[k] = b;
                        else if (ba <= 0) Out[k] = e;
                        else Out[k] = Mix(e, b, (ba * 256) / Math.Max(1, ea));
                    }
                }
            }
            // In this pass y is the column and x the row, so Out[x·N + y] is row x of column y. It
            // zeroes every pixel of each column outside its disc rows, and whole columns that have
            // no disc.
            for (int y = 0; y < N; y++)
            {
                int t0 = _top[y], t1 = _bot[y];
                for (int x = 0; x < N; x++)
                    if (t0 < 0 || x < t0 || x > t1) Out[x * N + y] = 0u;
            }
        }
    }
}
