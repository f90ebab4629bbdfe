/*
 * Pure static math for the Norn table: the map image, the fate threads, the icon camera, the panel
 * layout and the hold pose. A map pixel is built by PixelDist, which calls Pixel, which calls
 * BiomeRgb and Hillshade. Tree crowns come from VegDist, which asks CellSeed, backed by Hash2,
 * about a fixed 4 m grid, so the same coordinates always give the same trees. The file holds no
 * state; only PoseHoldStep carries a flag between calls through its ref parameter.
 */
using System;

namespace MagiaRuniczna
{
    // 0.40.943: mapa stołu Norn (piksel ↔ świat, cieniowanie, korony drzew), nici losu,
    // ikona, układ kul i esencji, poza z trzymaniem rąk.
    internal static class MagiaNorn943Rules
    {
        internal const string ZPose = "mr_norn943_poza";
        // Serce nici nad blatem (blat 1,125 m).
        internal const float ThreadHeartY = 1.3025f;
        internal const float TableTopY = 1.125f;
        internal const float ReliefAmp = 0.05f;

        // ---- mapa ----
        internal static float ViewR(float range)
        {
            if (float.IsNaN(range)) range = 0f;
            // The radius is 12% wider than the range, with a floor of 30 m: range 100 gives 112,
            // range 20 or NaN gives 30.
            return Math.Max(30f, range * 1.12f);
        }

        /// <summary>
        /// n = 224 and viewR = 112 give 1 m per cell; n &lt;= 0 gives 0.
        /// </summary>
        internal static float CellMeters(int n, float viewR) { return n > 0 ? 2f * viewR / n : 0f; }

        /// <summary>Środek komórki (x, y) siatki n×n wokół (cx, cz); (0,0) to południowy zachód.</summary>
        internal static void PixelToWorld(int x, int y, int n, float cx, float cz, float viewR, out float wx, out float wz)
        {
            float cell = CellMeters(n, viewR);
            // The +0.5 picks the cell centre: with cell 1 m and viewR 112, x = 0 maps to cx -
            // 111.5.
            wx = cx - viewR + (x + 0.5f) * cell;
            wz = cz - viewR + (y + 0.5f) * cell;
        }

        /// <summary>Podziałka: okrągłe 1/2/5 × 10^k nie większe niż ćwierć widoku (224 → 50, 1000 → 200).</summary>
        internal static float ScaleBarMeters(float span)
        {
            if (float.IsNaN(span) || span <= 0f) return 10f;
            // The bar may not exceed a quarter of the span. Span 100 gives q = 25 and p = 10; 20
            // fits and 50 does not, so the result is 20.
            double q = span / 4.0;
            double p = Math.Pow(10, Math.Floor(Math.Log10(q)));
            double best = p;
            if (2 * p <= q) best = 2 * p;
            if (5 * p <= q) best = 5 * p;
            return (float)best;
        }

        /// <summary>Cieniowanie stoku światłem z północnego zachodu; płaski teren 0,7·…</summary>
        internal static float Hillshade(float w, float e, float s, float n, float cell)
        {
            if (cell <= 0f) cell = 1f;
            // These are central differences: neighbour height change over two cell widths.
            float dx = (e - w) / (2f * cell), dz = (n - s) / (2f * cell);
            // Normalna (-dx, 1, -dz), światło z NW i z góry.
            const float lx = -0.5f, ly = 0.7f, lz = 0.5f;
            float ln = (float)Math.Sqrt(lx * lx + ly * ly + lz * lz);
            float nn = (float)Math.Sqrt(dx * dx + 1f + dz * dz);
            // On flat ground dot = 0.7 / √0.99 ≈ 0.70, so the result is about 0.81. Pixel divides
            // by 0.8, which leaves flat land almost at its biome colour.
            float dot = (-dx * lx + ly - dz * lz) / (nn * ln);
            return 0.35f + 0.65f * Math.Max(0f, Math.Min(1f, dot));
        }

        internal static void BiomeRgb(int biome, out float r, out float g, out float b)
        {
            switch (biome)
            {
                case 1: r = 0.42f; g = 0.62f; b = 0.28f; break;      // łąki
                case 2: r = 0.42f; g = 0.40f; b = 0.26f; break;      // bagno
                case 4: r = 0.82f; g = 0.84f; b = 0.88f; break;      // góry
                case 8: r = 0.24f; g = 0.36f; b = 0.20f; break;      // czarny las
                case 16: r = 0.78f; g = 0.70f; b = 0.38f; break;     // równiny
                case 32: r = 0.50f; g = 0.22f; b = 0.16f; break;     // popieliska
                case 64: r = 0.88f; g = 0.92f; b = 0.96f; break;     // daleka północ
                case 256: r = 0.12f; g = 0.26f; b = 0.48f; break;    // ocean
                case 512: r = 0.36f; g = 0.32f; b = 0.40f; break;    // mgliste ziemie
                case 1024: r = 0.46f; g = 0.30f; b = 0.58f; break;   // kraina jotunów
                default: r = 0.45f; g = 0.45f; b = 0.42f; break;
            }
        }

        /// <summary>Piksel mapy: woda poniżej poziomu morza, ląd w barwie biomu z cieniowaniem; tree/piece przyciemniają.</summary>
        internal static void Pixel(float c, float water, float w, float e, float s, float n, float cell, int biome,
            bool tree, bool piece, out float r, out float g, out float b)
        {
            if (c < water)
            {
                // Darkening stops at 12 m of depth, where the colour is (0.08, 0.20, 0.42); 6 m
                // deep gives depth 0.5.
                float depth = Math.Min(1f, (water - c) / 12f);
                r = 0.16f - 0.08f * depth; g = 0.34f - 0.14f * depth; b = 0.58f - 0.16f * depth;
                return;
            }
            BiomeRgb(biome, out r, out g, out b);
            float k = Hillshade(w, e, s, n, cell) / 0.8f;
            if (tree) k *= 0.72f;
            r *= k; g *= k; b *= k;
            // A structure replaces the shaded colour outright instead of tinting it.
            if (piece) { r = 0.62f; g = 0.48f; b = 0.30f; }
        }

        internal const float CrownR = 1.7f, PieceR = 1.2f, ShoreBand = 0.3f;

        /// <summary>Piksel z odległościami do korony, budowli i cienia korony; brzeg wody jaśniejszy.</summary>
        internal static void PixelDist(float c, float water, float w, float e, float s, float n, float cell, int biome,
            float dVeg, float dPiece, float dShadow, out float r, out float g, out float b)
        {
            bool tree = dVeg < CrownR, piece = dPiece < PieceR;
            Pixel(c, water, w, e, s, n, cell, biome, tree, piece, out r, out g, out b);
            // Crown shadow darkens only bare land, so a crown or a structure is never shaded
            // twice.
            if (c >= water && !tree && !piece && dShadow < CrownR) { r *= 0.82f; g *= 0.82f; b *= 0.82f; }
            // The sand blend keeps 40% of the colour computed so far. It runs after the tree and
            // shadow steps, so it also covers crowns within 0.3 m above the water.
            if (c >= water && c - water < ShoreBand)
            {
                // Piasek przy wodzie.
                r = r * 0.4f + 0.84f * 0.6f; g = g * 0.4f + 0.78f * 0.6f; b = b * 0.4f + 0.60f * 0.6f;
            }
        }

        // Cień korony przesunięty na południowy wschód (światło z NW).
        internal static void TreeShadowOffset(out float ox, out float oz) { ox = 0.9f; oz = -0.9f; }

        internal static int Hash2(int x, int z)
        {
            unchecked
            {
                // The arithmetic is unchecked, so products wrap. The final mask keeps the result
                // non-negative for the bit tests in CellSeed.
                uint h = (uint)x * 0x8DA6B343u ^ (uint)z * 0xD8163841u;
                h ^= h >> 13; h *= 0x85EBCA6Bu; h ^= h >> 16;
                return (int)(h & 0x7FFFFFFF);
            }
        }

        internal const float VegCell = 4f;

        /// <summary>Nasiono korony w komórce 4 m punktu (px, pz): gęściej w lasach, nigdy na wodzie.</summary>
        internal static bool VegSeed(float px, float pz, int biome, float c, float water, out float sx, out float sz)
        {
            // Math.Floor, not a cast, so points from -4 to 0 fall in cell -1 and do not share cell
            // 0 with points from 0 to 4.
            int gx = (int)Math.Floor(px / VegCell), gz = (int)Math.Floor(pz / VegCell);
            return CellSeed(gx, gz, biome, c, water, out sx, out sz);
        }

        private static bool CellSeed(int gx, int gz, int biome, float c, float water, out float sx, out float sz)
        {
            sx = sz = 0f;
            if (c < water + ShoreBand) return false;
            int h = Hash2(gx, gz);
            // Mask 3 seeds one cell in four in biomes 8, 512 and 2; elsewhere mask 15 seeds one in
            // sixteen.
            int mask = biome == 8 || biome == 512 || biome == 2 ? 3 : 15;
            if ((h & mask) != 0) return false;
            // The seed sits 2 m into the cell, moved by up to ±0.6 m using hash bits 8–15 for x
            // and 16–23 for z. Each seed therefore lies 1.4 to 2.6 m from its cell's lower corner.
            sx = gx * VegCell + 2f + ((h >> 8 & 255) / 255f - 0.5f) * 1.2f;
            sz = gz * VegCell + 2f + ((h >> 16 & 255) / 255f - 0.5f) * 1.2f;
            return true;
        }

        /// <summary>Odległość do najbliższego nasiona korony (99 = brak w pobliżu).</summary>
        internal static float VegDist(float x, float z, int biome, float c, float water)
        {
            if (c < water + ShoreBand) return 99f;
            int gx = (int)Math.Floor(x / VegCell), gz = (int)Math.Floor(z / VegCell);
            float best = 99f;
            // A seed two cells away is at least 5.4 m off, beyond CrownR, so the 3×3 search finds
            // every crown that can touch the point.
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                {
                    if (!CellSeed(gx + i, gz + j, biome, c, water, out float sx, out float sz)) continue;
                    float d = (float)Math.Sqrt((sx - x) * (sx - x) + (sz - z) * (sz - z));
                    if (d < best) best = d;
                }
            return best;
        }

        // ---- nici losu ----
        internal static float ThreadEnv(float u)
        {
            if (float.IsNaN(u) || u <= 0f || u >= 1f) return 0f;
            // The envelope is 0 at both ends and 1 at u = 0.5.
            return (float)Math.Sin(Math.PI * u);
        }

        internal static float ThreadWidthAt(float u, float width) { return width * ThreadEnv(u); }

        /// <summary>Punkt nici i (0..) w u (0..1): końce przy blacie w środku, w połowie rozchylone i uniesione.</summary>
        internal static void ThreadPoint(int i, float u, float time, out float x, out float y, out float z)
        {
            float env = ThreadEnv(u);
            // Step 2.0944 spreads threads i = 0, 1, 2 a third of a turn apart. Odd threads twist
            // 1.3 times as much along u.
            double a = i * 2.0944 + 0.35 * Math.Sin(time * 0.4 + i * 1.7) + 1.1 * (u - 0.5) * (1 + 0.3 * (i % 2));
            float r = 0.36f * env * (1f + 0.08f * (float)Math.Sin(time * 0.9 + i));
            x = r * (float)Math.Cos(a);
            z = r * (float)Math.Sin(a);
            // At u = 0 or 1, env = 0, so every thread ends at the table centre at TableTopY. At u
            // = 0.5 it rises about 0.3 m, bobbing ±0.03 m.
            y = TableTopY + 0.3f * env + 0.03f * env * (float)Math.Sin(time * 1.3 + i * 2.3);
        }

        // ---- ikona ----
        internal static void IconDir(float pitchDeg, float yawDeg, out float hx, out float vy, out float dz)
        {
            double p = pitchDeg * Math.PI / 180.0, y = yawDeg * Math.PI / 180.0;
            // The result has unit length; pitch 0 and yaw 0 give (0, 0, 1).
            hx = (float)(Math.Cos(p) * Math.Sin(y));
            vy = (float)Math.Sin(p);
            dz = (float)(Math.Cos(p) * Math.Cos(y));
        }

        /// <summary>Odległość kamery, by bryła (połowy reach × lift) wypełniła fill kadru przy fov.</summary>
        internal static float IconDistance(float reach, float lift, float fovDeg, float fill)
        {
            float half = Math.Max(Math.Max(reach, lift), 0.01f);
            if (fill <= 0f) fill = 1f;
            double t = Math.Tan(Math.Max(1f, fovDeg) * 0.5 * Math.PI / 180.0);
            // fov 30°, half 1 and fill 1 give 1 / tan 15° + 1 ≈ 4.73. fov is clamped to at least
            // 1° and fill <= 0 counts as 1.
            return (float)(half / (t * fill)) + half;
        }

        // ---- układ panelu ----
        internal static float OrbD(float colW, float sc) { return Math.Max(0f, Math.Min(colW * 0.8f, 70f * sc)); }

        internal static void EssWidths(float colW, float gap, float sc, out float w1, out float w10, out float wAll)
        {
            float avail = Math.Max(0f, colW - 2f * gap);
            // Column 300, gap 10 and sc 1 give avail 280, w1 = 72.8, w10 = 84 and wAll = 123.2. On
            // narrow columns the minimums can use up avail and wAll drops to 0.
            w1 = Math.Max(60f * sc, avail * 0.26f);
            w10 = Math.Max(70f * sc, avail * 0.30f);
            wAll = Math.Max(0f, avail - w1 - w10);
        }

        /// <summary>Poza 943: 1 = chwyć, 2 = trzymaj, 3 = puść, 0 = nic; suppressed po ruchu do końca ładowania.</summary>
        internal static int PoseHoldStep(bool enabled, bool charging, bool busy, bool holding, ref bool suppressed)
        {
            // Once the pose is suppressed, charging ends only by clearing it. Being busy while
            // charging releases any hold and blocks a new grab until the next charge.
            if (!enabled) return holding ? 3 : 0;
            if (!charging) { suppressed = false; return holding ? 3 : 0; }
            if (busy) { suppressed = true; return holding ? 3 : 0; }
            if (suppressed) return 0;
            return holding ? 2 : 1;
        }
    }
}
