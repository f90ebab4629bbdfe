/*
 * Pure, deterministic terrain maths for the band biome, computed from the seed, the position and
 * three world flags. Hash drives value noise (Lattice, Fbm). Border gives the signed distance into
 * a band near the east and west edges, bounded by a circular rim. Sample builds the height from
 * Voronoi gorges (CellEdge, Profile), plateau tops, cracks, cenotes and spire pairs, and also
 * returns a mask for low, enclosed ground. Cenote and spire cells are cached in a concurrent
 * dictionary because several threads read them. The flags are static state that Decide sets in the
 * other class, and ForceSmall206 overrides one of them.
 */
using System;
using System.Collections.Concurrent;

namespace MagiaRuniczna
{
    // 0.42.178: biom Krainy Jotunów – czysta matematyka terenu. Pas na wschodnim i zachodnim
    // skraju świata (od ok. 7000 m, z wahaniem), płaskowyże pocięte siecią wąwozów (dno na
    // poziomie wody, ściany tarasami), cenoty i pary iglic. Wysokości bezwzględne (woda = 30 m).
    internal static class MagiaKraina4178BiomRules
    {
        /// <summary>
        /// Rim is the radius beyond which nothing counts as band, BandWarp the plus-or-minus wobble
        /// of the inner edge, and BlendIn the depth over which Weight rises from 0 to 1.
        /// </summary>
        internal const double Rim = 9800.0, BandWarp = 300.0, BlendIn = 60.0;
        internal const double EdgeOld = 7000.0, EdgeSmall = 7250.0, EdgeSmaller = 7400.0;
        internal const double Cell = 300.0, Floor = 10.0, Wall = 26.0, FloorY = 29.8, CrackDepth = 10.0;

        // Stan świata: światy od 0.42.206 mniejsze, od 0.42.210 jeszcze mniejsze, od 0.42.200 niższe ściany.
        internal static bool WorldSmall206 = true, WorldSmaller210 = true, WorldRelief200 = true;
        /// <summary>
        /// When non-null, overrides WorldSmall206; SelfTest uses it and then resets it to null.
        /// </summary>
        private static bool? s_force;

        internal static bool Small206 { get { return s_force ?? WorldSmall206; } }
        /// <summary>
        /// Needs Small206 as well, so forcing Small206 false also switches this off.
        /// </summary>
        internal static bool Smaller210 { get { return Small206 && WorldSmaller210; } }
        internal static bool Relief200 { get { return WorldRelief200; } }

        /// <summary>Wymusza znacznik (testy); null wraca do stanu świata.</summary>
        internal static void ForceSmall206(bool? v) { s_force = v; }

        /// <summary>Klucz terenu do pamięci podręcznych: ziarno i znaczniki.</summary>
        internal static long TerrainKey(int seed)
        {
            // The seed sits above eight bits and the flags take the low three; for example, seed 5
            // with all flags on gives 1280 | 7 = 1287.
            return ((long)seed << 8) | (Small206 ? 1L : 0L) | (Smaller210 ? 2L : 0L) | (Relief200 ? 4L : 0L);
        }

        // ---- szum ----
        internal static double Hash(int seed, long i, long j, int salt)
        {
            unchecked
            {
                // The seed, cell coordinates and salt are each spread by a multiplier and
                // xor-combined, then mixed further by shifts and multiplications; unchecked lets
                // the products wrap.
                ulong h = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL ^ (ulong)i * 0xC2B2AE3D27D4EB4FUL
                          ^ (ulong)j * 0x165667B19E3779F9UL ^ (ulong)(uint)salt * 0x85EBCA77C2B2AE63UL;
                h ^= h >> 33; h *= 0xFF51AFD7ED558CCDUL; h ^= h >> 33; h *= 0xC4CEB9FE1A85EC53UL; h ^= h >> 33;
                // The top 53 bits divided by 2^53 give a value in [0, 1), never 1.
                return (h >> 11) / 9007199254740992.0;
            }
        }

        internal static double SStep(double a, double b, double x)
        {
            if (double.IsNaN(x)) return 0;
            // Equal bounds act as a hard step; a > b is allowed and gives a falling curve, which
            // Crack and the cenote edge use.
            if (a == b) return x < a ? 0 : 1;
            double t = (x - a) / (b - a);
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            // Smooth cubic; for example, SStep(0, 10, 5) has t = 0.5 and returns 0.5.
            return t * t * (3 - 2 * t);
        }

        private static double Lattice(int seed, double x, double z, int salt)
        {
            double fx = Math.Floor(x), fz = Math.Floor(z);
            long ix = (long)fx, iz = (long)fz;
            double tx = x - fx, tz = z - fz;
            // Smoothing the fractions before the bilinear mix makes the noise change smoothly
            // across lattice lines.
            tx = tx * tx * (3 - 2 * tx); tz = tz * tz * (3 - 2 * tz);
            double a = Hash(seed, ix, iz, salt), b = Hash(seed, ix + 1, iz, salt);
            double c = Hash(seed, ix, iz + 1, salt), d = Hash(seed, ix + 1, iz + 1, salt);
            double ab = a + (b - a) * tx, cd = c + (d - c) * tx;
            return ab + (cd - ab) * tz;
        }

        /// <summary>Szum fraktalny w [0, 1]: oktawy co 2×, wagi co ½.</summary>
        internal static double Fbm(int seed, double x, double z, int salt, int octaves)
        {
            double sum = 0, w = 1, tot = 0, f = 1;
            // At least one octave runs even when octaves is zero or negative.
            for (int o = 0; o < Math.Max(1, octaves); o++)
            {
                sum += w * Lattice(seed, x * f, z * f, salt + o * 101);
                tot += w; w *= 0.5; f *= 2;
            }
            // Dividing by the total weight keeps the result inside [0, 1); for example, two
            // octaves weigh 1 and 0.5 and are divided by 1.5.
            return sum / tot;
        }

        // ---- granica ----
        private static double Edge(int seed, double x, double z)
        {
            // The base edge distance is 7000, 7250 or 7400 depending on the flags.
            double b = Small206 ? (Smaller210 ? EdgeSmaller : EdgeSmall) : EdgeOld;
            // The noise ignores x and varies only along z at a 1500 m scale; the seed shift for x
            // < 0 makes the west edge wobble differently from the east edge.
            double n = Fbm(seed + (x >= 0 ? 0 : 7919), 0, z / 1500.0, 4178, 2);
            return b + BandWarp * (2 * n - 1);
        }

        /// <summary>Odległość (m) w głąb Krainy od jej granicy; ujemna poza nią.</summary>
        internal static double Border(int seed, double x, double z)
        {
            if (double.IsNaN(x) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(z)) return double.NaN;
            double inner = Math.Abs(x) - Edge(seed, x, z);
            // Both limits must hold; for example, at (9100, 0) the inner distance is at least
            // 1400, but the rim limit is 9800 - 9100 = 700, so Border returns 700.
            double outer = Rim - Math.Sqrt(x * x + z * z);
            return Math.Min(inner, outer);
        }

        /// <summary>
        /// NaN borders fail the &gt; 0 test, so invalid coordinates are never inside.
        /// </summary>
        internal static bool IsKraina(int seed, double x, double z) { return Border(seed, x, z) > 0; }

        /// <summary>Udział terenu Krainy: 0 na granicy, 1 od 60 m w głąb.</summary>
        internal static double Weight(int seed, double x, double z) { return SStep(0, BlendIn, Border(seed, x, z)); }

        // ---- wąwozy ----
        /// <summary>Odległość do osi najbliższego wąwozu (krawędzie komórek Woronoja, ok. 300 m).</summary>
        internal static double GorgeDist(int seed, double x, double z)
        {
            return CellEdge(seed, x, z, Cell, 0.15, 0.7, 11);
        }

        /// <summary>Połowa różnicy odległości do dwóch najbliższych punktów komórek (krawędź Woronoja).</summary>
        private static double CellEdge(int seed, double x, double z, double cell, double off, double span, int salt)
        {
            // Searching the 3×3 neighbouring cells finds the two nearest points, because each
            // point stays inside its own cell at the fraction off..off+span.
            long cx = (long)Math.Floor(x / cell), cz = (long)Math.Floor(z / cell);
            double d1 = double.MaxValue, d2 = double.MaxValue;
            for (long i = cx - 1; i <= cx + 1; i++)
                for (long j = cz - 1; j <= cz + 1; j++)
                {
                    double px = (i + off + span * Hash(seed, i, j, salt)) * cell, pz = (j + off + span * Hash(seed, i, j, salt + 1)) * cell;
                    double d = Math.Sqrt((px - x) * (px - x) + (pz - z) * (pz - z));
                    if (d < d1) { d2 = d1; d1 = d; } else if (d < d2) d2 = d;
                }
            // Half the gap between the two nearest distances is 0 on a Voronoi edge and grows away
            // from it, so small values mark the gorge axis.
            return (d2 - d1) * 0.5;
        }

        /// <summary>Profil ściany wąwozu 0 (dno) .. 1 (wierzch): urwisko, taras, urwisko.</summary>
        private static double Profile(double gd)
        {
            // The first 10 m from the axis are floor (profile 0).
            double u = gd - Floor;
            if (u <= 0) return 0;
            if (u < 6) return 0.45 * SStep(0, 6, u);
            // Nearly flat terrace; for example, gd = 22 gives u = 12 and 0.45 + 0.05 × 6/12 =
            // 0.475.
            if (u < 18) return 0.45 + 0.05 * (u - 6) / 12.0;
            if (u < Wall) return 0.5 + 0.5 * SStep(18, Wall, u);
            return 1;
        }

        /// <summary>Dolina: 1 na dnie wąwozu, 0 na wierzchu.</summary>
        internal static double Valley(int seed, double x, double z) { return 1 - Profile(GorgeDist(seed, x, z)); }

        /// <summary>Wierzch płaskowyżu (m nad wodą) przy odległości s od granicy; gładko do 0 za granicą.</summary>
        internal static double BaseTop(int seed, double x, double z, double s)
        {
            // NaN distance is treated as far outside, so the top fades to 0.
            if (double.IsNaN(s)) s = -1e9;
            // The top is 22 to 38 m above water, faded in between 60 m outside the border and 240
            // m inside it.
            double t = 22 + 16 * Fbm(seed, x / 900.0, z / 900.0, 17, 2);
            return t * SStep(-60, 240, s);
        }

        /// <summary>Niższe ściany (0.42.200): ponad 30 m każdy metr liczy 0,3.</summary>
        internal static double Lower(double v) { return Relief200 ? MagiaKraina4200Rules.Cap(v) : v; }

        // ---- cenoty i iglice ----
        // Opis komórki cenoty/iglicy liczony raz (wątki ozdób czytają równolegle); null = brak.
        private static readonly ConcurrentDictionary<(int, long, long, int, bool), double[]> s_cells = new ConcurrentDictionary<(int, long, long, int, bool), double[]>();

        private static double[] CellOf(int seed, long i, long j, int kind)
        {
            // The key includes Small206 because the band test inside MakeCenote and MakeSpire
            // depends on the flags.
            var key = (seed, i, j, kind, Small206);
            double[] d;
            if (s_cells.TryGetValue(key, out d)) return d;
            d = kind == 0 ? MakeCenote(seed, i, j) : MakeSpire(seed, i, j);
            // The cache is emptied once it exceeds 200000 entries; a race between threads only
            // recomputes the same deterministic cell.
            if (s_cells.Count > 200000) s_cells.Clear();
            s_cells[key] = d;
            return d;
        }

        private const double CenoteGrid = 600, SpireGrid = 700;

        private static double[] MakeCenote(int seed, long i, long j)
        {
            // About 35% of the 600 m cells get a cenote candidate.
            if (Hash(seed, i, j, 31) >= 0.35) return null;
            double px = (i + 0.2 + 0.6 * Hash(seed, i, j, 32)) * CenoteGrid, pz = (j + 0.2 + 0.6 * Hash(seed, i, j, 33)) * CenoteGrid;
            double pr = 14 + 8 * Hash(seed, i, j, 34);
            // The candidate is dropped if the cenote plus wall plus 20 m would reach a gorge, or
            // if its centre lies outside the band.
            if (GorgeDist(seed, px, pz) < pr + Wall + 20 || !IsKraina(seed, px, pz)) return null;
            double a = Hash(seed, i, j, 35) * 2 * Math.PI;
            // Layout: centre x, z, radius 14–22 m, then a pool offset by 20% of the radius in a
            // random direction, with 60% of the radius.
            return new[] { px, pz, pr, px + Math.Cos(a) * pr * 0.2, pz + Math.Sin(a) * pr * 0.2, pr * 0.6 };
        }

        private static double[] MakeSpire(int seed, long i, long j)
        {
            // About 30% of the 700 m cells get a spire-pair candidate.
            if (Hash(seed, i, j, 41) >= 0.3) return null;
            double px = (i + 0.2 + 0.6 * Hash(seed, i, j, 42)) * SpireGrid, pz = (j + 0.2 + 0.6 * Hash(seed, i, j, 43)) * SpireGrid;
            if (GorgeDist(seed, px, pz) < Wall + 30 || !IsKraina(seed, px, pz)) return null;
            double a = Hash(seed, i, j, 44) * 2 * Math.PI, sep = 12 + 8 * Hash(seed, i, j, 45);
            double r1 = 4 + 3 * Hash(seed, i, j, 46), r2 = 3 + 3 * Hash(seed, i, j, 47);
            // Layout: the first spire x, z, radius 4–7 m and height 25–45 m, then the second spire
            // 12–20 m away with radius 3–6 m and height 18–34 m.
            return new[] { px, pz, r1, 25 + 20 * Hash(seed, i, j, 48), px + Math.Cos(a) * sep, pz + Math.Sin(a) * sep, r2, 18 + 16 * Hash(seed, i, j, 49) };
        }

        internal static bool CenoteAt(int seed, double x, double z, double margin,
            out double cx, out double cz, out double r, out double poolX, out double poolZ, out double poolR)
        {
            cx = cz = r = poolX = poolZ = poolR = 0;
            long gi = (long)Math.Floor(x / CenoteGrid), gj = (long)Math.Floor(z / CenoteGrid);
            // Returns the first cell in loop order whose cenote covers the point within radius
            // plus margin.
            for (long i = gi - 1; i <= gi + 1; i++)
                for (long j = gj - 1; j <= gj + 1; j++)
                {
                    double[] c = CellOf(seed, i, j, 0);
                    if (c == null) continue;
                    double d = Math.Sqrt((c[0] - x) * (c[0] - x) + (c[1] - z) * (c[1] - z));
                    if (d >= c[2] + margin) continue;
                    cx = c[0]; cz = c[1]; r = c[2]; poolX = c[3]; poolZ = c[4]; poolR = c[5];
                    return true;
                }
            return false;
        }

        internal static bool SpireAt(int seed, double x, double z, double margin,
            out double s1x, out double s1z, out double s1r, out double s1h,
            out double s2x, out double s2z, out double s2r, out double s2h)
        {
            s1x = s1z = s1r = s1h = s2x = s2z = s2r = s2h = 0;
            long gi = (long)Math.Floor(x / SpireGrid), gj = (long)Math.Floor(z / SpireGrid);
            for (long i = gi - 1; i <= gi + 1; i++)
                for (long j = gj - 1; j <= gj + 1; j++)
                {
                    double[] c = CellOf(seed, i, j, 1);
                    if (c == null) continue;
                    double da = Math.Sqrt((c[0] - x) * (c[0] - x) + (c[1] - z) * (c[1] - z)), db = Math.Sqrt((c[4] - x) * (c[4] - x) + (c[5] - z) * (c[5] - z));
                    // The pair is reported when either spire is within its own radius plus margin.
                    if (da >= c[2] + margin && db >= c[6] + margin) continue;
                    s1x = c[0]; s1z = c[1]; s1r = c[2]; s1h = c[3];
                    s2x = c[4]; s2z = c[5]; s2r = c[6]; s2h = c[7];
                    return true;
                }
            return false;
        }

        // ---- szczeliny ----
        internal const double CrackCell = 220.0;

        /// <summary>
        /// Wąska szczelina w płaskowyżu (0..1 głębokości) tam, gdzie sieć szczelin jest czynna:
        /// ściany pionowe, szerokość 4–7 m, głębokość 10 m.
        /// </summary>
        private static double Crack(int seed, double x, double z)
        {
            // Cracks exist only where this coarse noise is at least 0.56, so they appear in
            // patches.
            if (Fbm(seed, x / 350.0, z / 350.0, 71, 2) < 0.56) return 0;
            double cd = CellEdge(seed, x, z, CrackCell, 0.1, 0.8, 72), w = 2 + 1.5 * Fbm(seed, x / 60.0, z / 60.0, 74, 1);
            // Full depth where the edge distance is below w - 0.8 and none beyond w; a half-width
            // w of 2–3.5 m gives cracks 4–7 m wide.
            return SStep(w, w - 0.8, cd);
        }

        // ---- wysokość ----
        /// <summary>
        /// Height of the land at (x, z); mask is high on low, enclosed ground (gorge floors,
        /// cenotes) and low on tops and rims.
        /// </summary>
        internal static double Sample(int seed, double x, double z, out double mask)
        {
            double s = Border(seed, x, z);
            double gd = GorgeDist(seed, x, z);
            double p = Profile(gd);
            // Tops beyond the gorge walls rise by 0.02 m per metre, for example 2 m at 100 m past
            // the wall zone.
            double top = BaseTop(seed, x, z, s) + 0.02 * Math.Max(0, gd - Floor - Wall);
            // lo is the mid-height terrace, half the top; both pass through Lower.
            double lo = Lower(top * 0.5), hi = Lower(top);
            double rough = 0.25 * (Fbm(seed, x / 30.0, z / 30.0, 5, 1) - 0.5);
            // Taras w połowie wysokości, wierzch z drobną chropowatością.
            double rel = p < 0.5 ? lo * (p / 0.5) : lo + (hi - lo) * (p - 0.5) / 0.5 + rough * (p - 0.5) * 2;
            double fy = FloorAt(seed, x, z);
            // A wall never dips below the local floor.
            double h = p <= 0 ? fy : Math.Max(fy, 30 + rel);
            mask = 1 - p;
            // Cracks are cut only into full tops more than 12 m beyond the end of the wall zone,
            // so they never break a gorge rim.
            if (p >= 1 && gd > Floor + Wall + 12)
            {
                double k = Crack(seed, x, z);
                if (k > 0) { h -= CrackDepth * k; mask = Math.Max(mask, k); }
            }
            if (CenoteAt(seed, x, z, 0, out double ccx, out double ccz, out double cr, out _, out _, out _))
            {
                double d = Math.Sqrt((ccx - x) * (ccx - x) + (ccz - z) * (ccz - z));
                // Over the last 3 m inside the rim, the height drops to FloorY, the flat cenote
                // bottom.
                double k = SStep(cr, cr - 3, d);
                h = h + (FloorY - h) * k;
                mask = Math.Max(mask, k);
            }
            if (SpireAt(seed, x, z, 0, out double ax, out double az, out double ar, out double ah, out double bx, out double bz, out double br, out double bh))
            {
                double da = Math.Sqrt((ax - x) * (ax - x) + (az - z) * (az - z)), db = Math.Sqrt((bx - x) * (bx - x) + (bz - z) * (bz - z));
                // The spire is added on top of the ground with a 1.5 m sloped edge; Math.Max keeps
                // it from ever lowering the ground.
                if (da < ar) h = Math.Max(h, h + Lower(ah) * SStep(ar, ar - 1.5, da));
                if (db < br) h = Math.Max(h, h + Lower(bh) * SStep(br, br - 1.5, db));
                // Spires cap the mask at 0.2, so they count as high ground even inside a gorge or
                // cenote.
                mask = Math.Min(mask, 0.2);
            }
            return h;
        }

        internal static double Height(int seed, double x, double z) { return Sample(seed, x, z, out _); }

        /// <summary>Przy wodzie: dno wąwozu albo cenoty (do 0,7 m nad lustrem).</summary>
        internal static bool Wet(int seed, double x, double z) { return Height(seed, x, z) < 30.7; }

        /// <summary>Zalany odcinek wąwozu: przy dnie, tam gdzie dno schodzi pod lustro wody.</summary>
        internal static bool Flooded(int seed, double x, double z)
        {
            // Near the axis (gorge distance under 18 m), where the floor noise is below 0.5 and
            // FloorAt therefore keeps the floor low.
            return GorgeDist(seed, x, z) < Floor + 8 && FloorNoise(seed, x, z) < 0.5;
        }

        private static double FloorNoise(int seed, double x, double z) { return Fbm(seed, x / 250.0, z / 250.0, 23, 2); }

        /// <summary>Dno wąwozu: zalane odcinki pod lustrem (29,6 m), suche do 33,6 m.</summary>
        private static double FloorAt(int seed, double x, double z)
        {
            // Dno nie jest idealnie płaskie: drobne nierówności do ±0,15 m.
            return FloorY - 0.2 + 4.0 * SStep(0.45, 0.65, FloorNoise(seed, x, z)) + 0.3 * (Lattice(seed, x / 7.0, z / 7.0, 29) - 0.5);
        }

        internal static bool SelfTest(out string why)
        {
            why = null;
            int seed = 20261127;
            // The sampled points are the map centre and 5000 m (outside), 9100 m (inside), 9950 m
            // (past the rim) and NaN.
            if (IsKraina(seed, 0, 0) || IsKraina(seed, 5000, 0) || !IsKraina(seed, 9100, 0) || IsKraina(seed, 9950, 0) || IsKraina(seed, double.NaN, 0))
            { why = "pas Krainy"; return false; }
            if (SStep(0, 10, 5) != 0.5 || SStep(0, 10, -1) != 0 || SStep(0, 10, 11) != 1) { why = "SStep"; return false; }
            for (double x = 8000; x < 9000; x += 97)
                for (double z = -1000; z < 1000; z += 113)
                {
                    double h = Sample(seed, x, z, out double m);
                    // The lowest possible floor is 29.6 - 0.15, so FloorY - 0.4 leaves a margin;
                    // the mask must stay within [0, 1].
                    if (double.IsNaN(h) || h < FloorY - 0.4 - 1e-9 || h > 200 || m < 0 || m > 1) { why = "wysokość " + x + "," + z; return false; }
                    double f = Fbm(seed, x, z, 3, 3), hs = Hash(seed, (long)x, (long)z, 7);
                    if (f < 0 || f > 1 || hs < 0 || hs >= 1) { why = "szum"; return false; }
                }
            bool prev = Small206;
            // Checks that the override flips Small206 and that null restores the world value; this
            // briefly changes the shared flag.
            ForceSmall206(!prev); bool forced = Small206 == !prev; ForceSmall206(null);
            if (!forced || Small206 != prev) { why = "znacznik 206"; return false; }
            return true;
        }
    }
}
