/*
 * Computes the rune stone's colour and glow for any UV, procedurally from hashed noise. Piksel
 * splits u at 0.5 into the front and back halves made by the model's U and UB, and Portret turns
 * the UV back into stone coordinates, then layers a pale quartz base with shade bands, dark veins,
 * ochre spots, moss and cyan glowing lines. An ellipse around x = 0, y = 0.97 on the front keeps
 * veins, spots and glow out of the rune field. SelfTest samples the result to check moss, glow,
 * contrast and a dark rune field.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Tekstura kamienia run: kwarc z ciemnymi żyłami, mech u góry i u dołu,
    /// świecące linie poza polem run. Czyste od konfiguracji.</summary>
    internal static class MagiaKamienTeksturaRules
    {
        // ----- szum -----
        private static float H(int x, int y, int s)
        {
            unchecked
            {
                // Hashes a lattice point and seed to [0, 1] in wrapping uint arithmetic, keeping
                // the low 16 bits.
                uint h = (uint)x * 374761393u + (uint)y * 668265263u + (uint)s * 1442695041u;
                h = (h ^ (h >> 13)) * 1274126177u;
                return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
            }
        }

        private static float Noise(float x, float y, int s)
        {
            // 2D value noise: the four surrounding lattice values are blended with smoothstep
            // weights, so the result stays within [0, 1].
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float tx = x - xi, ty = y - yi;
            tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
            float a = H(xi, yi, s), b = H(xi + 1, yi, s), c = H(xi, yi + 1, s), d = H(xi + 1, yi + 1, s);
            return a + (b - a) * tx + (c + (d - c) * tx - (a + (b - a) * tx)) * ty;
        }

        internal static float Fbm(float x, float y, int s, int oct = 5)
        {
            float sum = 0f, amp = 0.5f, f = 1f, sum2 = 0f;
            // Each octave halves amplitude, multiplies frequency by 2.03 and shifts the seed by
            // 31; dividing by the amplitude sum keeps the result in [0, 1].
            for (int o = 0; o < oct; o++) { sum += amp * Noise(x * f, y * f, s + o * 31); sum2 += amp; amp *= 0.5f; f *= 2.03f; }
            return sum / sum2;
        }

        private static float Smooth(float a, float b, float x)
        {
            // Clamped smoothstep from a to b; a must differ from b.
            float t = Clamp((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        /// <summary>Piksel tekstury (u,v po bryle kamienia): lewa połowa to przód, prawa tył.</summary>
        internal static void Piksel(float u, float v, out float r, out float g, out float b, out float e)
        {
            bool tyl = u >= 0.5f;
            // The chosen half is stretched back to [0, 1]: u = 0.25 gives front 0.5, u = 0.75
            // gives back 0.5.
            Portret(tyl ? (u - 0.5f) * 2f : u * 2f, v, tyl, out r, out g, out b, out e);
        }

        /// <summary>Tekstura twarzy lub tyłu kamienia: kwarc w ciemne żyły, mech, świecące linie.</summary>
        private static void Portret(float u, float v, bool tyl, out float r, out float g, out float b, out float e)
        {
            // x and y undo the model's UV mapping, giving stone coordinates; the back comes out
            // mirrored, as UB mirrored it, and is shifted by 3.1 in noise space so it does not
            // copy the front, while X keeps the unshifted x for the ellipse.
            float x = u * 1.4f - 0.7f + (tyl ? 3.1f : 0f), y = v * 2.3f;
            float X = x - (tyl ? 3.1f : 0f);

            // kwarc: jasna podstawa z plamami
            float kraj = Fbm(x * 1.3f, y * 1.3f, 3, 3);
            float szum = Fbm(x * 9f, y * 9f, 5, 4);
            float gl = 0.30f + 0.18f * szum + 0.08f * (kraj - 0.5f);
            // ch moves the tint from bluish to warmer where the large-scale noise kraj is high;
            // brightness gl is shared by all channels.
            float ch = Smooth(0.45f, 0.70f, kraj);
            r = gl * Lerp(0.92f, 1.10f, ch);
            g = gl * Lerp(0.96f, 1.00f, ch);
            b = gl * Lerp(1.08f, 0.86f, ch);

            // poziome pasma cienia
            float wl = (float)Math.Sin((double)(y * 7f + Fbm(x * 2f, y * 2f, 9, 3) * 4f)) * 0.5f + 0.5f;
            float shade = 1f - 0.07f * wl;
            r *= shade; g *= shade; b *= shade;

            // żyły: ciemne, kręte pasma
            float marg = Math.Abs(Fbm(x * 3.2f, y * 3.2f, 13, 4) - 0.5f);
            // Veins follow where noise crosses 0.5: marg under 0.006 is a full vein, over 0.02
            // none.
            float wavy = 1f - Smooth(0.006f, 0.020f, marg);
            // w obrębie klejnotu na przodzie żył nie ma
            if (!tyl)
            {
                // Dividing by the radii 0.39 and 0.66 about y = 0.97 makes distance 1 the ellipse
                // edge; veins vanish inside 0.8 of it.
                float bx = X / 0.39000002f, by = (y - 0.97f) / 0.66f;
                wavy *= Smooth(0.8f, 1.1f, (float)Math.Sqrt(bx * bx + by * by));
            }
            r *= 1f - 0.55f * wavy;
            g *= 1f - 0.55f * wavy;
            b *= 1f - 0.5f * wavy;

            // jasne plamy ochry, poza klejnotem
            float han = Fbm(x * 11f, y * 11f, 17, 3);
            float bnd = Smooth(0.66f, 0.74f, han) * 0.8f;
            if (!tyl)
            {
                float bx = X / 0.39000002f, by = (y - 0.97f) / 0.66f;
                bnd *= Smooth(0.85f, 1.15f, (float)Math.Sqrt(bx * bx + by * by));
            }
            if (bnd > 0f)
            {
                r = Lerp(r, 0.54f, bnd);
                g = Lerp(g, 0.52f, bnd);
                b = Lerp(b, 0.42f, bnd);
            }

            // mech: u góry, u dołu i wzdłuż żył
            float bd = Fbm(x * 4f, y * 4f, 23, 4);
            // Moss weight t joins a top band above about y 1.55 to 1.95 and a bottom band below
            // 0.15 to 0.45, edges moved by bd and gated by bd, plus moss along veins, capped at 1.
            float across = Smooth(1.55f, 1.95f, y + (bd - 0.5f) * 0.5f);       // u góry
            float gorna = 1f - Smooth(0.15f, 0.45f, y + (bd - 0.5f) * 0.4f);   // u dołu
            float strefa = wavy * Smooth(0.45f, 0.60f, bd);
            float t = Math.Min(1f, (across * 0.9f + gorna) * Smooth(0.38f, 0.55f, bd) + strefa * 0.7f);
            float nub = Fbm(x * 14f, y * 14f, 29, 3);
            float tr = Lerp(0.16f, 0.30f, nub), tg = Lerp(0.27f, 0.44f, nub), tdd = Lerp(0.08f, 0.14f, nub);
            r = Lerp(r, tr, t);
            g = Lerp(g, tg, t);
            b = Lerp(b, tdd, t);
            // świecące linie omijają klejnot i mech
            float kx = X / 0.39000002f, ky = (y - 0.97f) / 0.66f;
            // kontur is 0.4 times the distance past the ellipse edge, negative inside; the back
            // uses 9, far outside, so nothing there is held back.
            float kontur = tyl ? 9f : ((float)Math.Sqrt(kx * kx + ky * ky) - 1f) * 0.4f;
            float wezszy = 1f - Smooth(-0.06f, 0.04f, kontur);
            // t shrinks after the moss colour is applied, so from here it only sets how much moss
            // blocks glow; inside and at the ellipse edge it blocks none.
            t *= 1f - wezszy;
            float ridge = Math.Abs(Fbm(x * 2.2f + 7f, y * 1.6f, 41, 5) - 0.5f);
            // Glow lines sit where this noise crosses 0.5: whole is a sharp core, side a 30% halo
            // out to 0.025.
            float whole = 1f - Smooth(0.0025f, 0.008f, ridge);
            float side = (1f - Smooth(0.006f, 0.025f, ridge)) * 0.3f;
            // On the front, splint adds lines from noise over ellipse distance and angle, kept to
            // a ring with kontur between about 0.03 and 0.24.
            float cw = Math.Abs(Fbm(kontur * 9f, (float)Math.Atan2(y - 0.97f, X) * 2.5f, 43, 3) - 0.5f);
            float splint = tyl ? 0f : (1f - Smooth(0.003f, 0.010f, cw)) * Smooth(0.03f, 0.06f, kontur) *
                           (1f - Smooth(0.14f, 0.24f, kontur));
            whole = Math.Max(whole, splint);
            // leaf limits glow to heights 0.1 to 2.05 and to outside the ellipse, at 60% on the
            // back.
            float leaf = Smooth(0.1f, 0.35f, y) * (1f - Smooth(1.85f, 2.05f, y)) *
                         Smooth(0.02f, 0.05f, kontur) * (tyl ? 0.6f : 1f);
            float ch2 = Math.Min(1f, (whole + side) * leaf * (1f - t));
            r = Lerp(r, 0.30f, ch2);
            g = Lerp(g, 0.88f, ch2);
            b = Lerp(b, 1.00f, ch2);
            // Emission uses only the sharp core, not the halo, and is zero where moss is full.
            e = whole * leaf * (1f - t);
            r = Clamp(r); g = Clamp(g); b = Clamp(b);
        }

        private static float Clamp(float a) { return a < 0f ? 0f : a > 1f ? 1f : a; }

        internal static bool SelfTest(out string why)
        {
            // dość mechu i świecących linii, zapas kontrastu, a w polu run brak świecenia
            int zyly = 0, mech = 0; float min = 9f, max = -9f;
            for (int i = 0; i < 64; i++)
            {
                for (int j = 0; j < 64; j++)
                {
                    float r, g, b, e; Piksel((j + 0.5f) / 64f, (i + 0.5f) / 64f, out r, out g, out b, out e);
                    // Over a 64 by 64 grid of pixel centres, counts greenish pixels as moss,
                    // strongly glowing pixels, and the range of mean brightness.
                    if (g > r * 1.25f && g > b * 1.6f) mech++;
                    if (e > 0.5f) zyly++;
                    float la = (r + g + b) / 3f; min = Math.Min(min, la); max = Math.Max(max, la);
                }
            }
            int brud = 0;
            for (int i = 0; i < 40; i++)
                for (int j = 0; j < 20; j++)
                {
                    float u = -0.25f + j * 0.025f, v = 0.50f + i * 0.025f;
                    // The grid covers stone x -0.25 to 0.225 and y 0.5 to 1.475, converted as U
                    // and Vv do; it lies inside the ellipse (corner (-0.25, 1.475) is at distance
                    // 0.998), where leaf is zero, so any glow above 0.05 fails.
                    float r, g, b, e; Piksel(0.5f * (u + 0.7f) / 1.4f, v / 2.3f, out r, out g, out b, out e);
                    if (e > 0.05f) brud++;   // pole run bez świecenia
                }
            bool ok = mech > 60 && zyly > 3 && (max - min) > 0.30f && brud == 0;
            why = ok ? "tekstura kamienia: pole run czyste, mech " + mech + ", żyły " + zyly + ", rozpiętość jasności " + (max - min).ToString("0.00")
                     : "uboga tekstura: mech " + mech + ", żyły " + zyly + ", jasność " + min + ".." + max;
            return ok;
        }
    }
}
