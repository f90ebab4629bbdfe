using System;

namespace MagiaRuniczna
{
    // 0.42.178: biom Krainy Jotunów – czysta matematyka terenu. Pas na wschodnim i zachodnim
    // skraju świata (od ok. 7000 m, z wahaniem), płaskowyże pocięte siecią wąwozów (dno na
    // poziomie wody, ściany tarasami), cenoty i pary iglic. Wysokości bezwzględne (woda = 30 m).
    internal static class MagiaKraina4178BiomRules
    {
        internal const double Rim = 9800.0, BandWarp = 300.0, BlendIn = 60.0;
        internal const double EdgeOld = 7000.0, EdgeSmall = 7250.0, EdgeSmaller = 7400.0;
        internal const double Cell = 300.0, Floor = 10.0, Wall = 26.0, FloorY = 29.8;

        // Stan świata: światy od 0.42.206 mniejsze, od 0.42.210 jeszcze mniejsze, od 0.42.200 niższe ściany.
        internal static bool WorldSmall206 = true, WorldSmaller210 = true, WorldRelief200 = true;
        private static bool? s_force;

        internal static bool Small206 { get { return s_force ?? WorldSmall206; } }
        internal static bool Smaller210 { get { return Small206 && WorldSmaller210; } }
        internal static bool Relief200 { get { return WorldRelief200; } }

        /// <summary>Wymusza znacznik (testy); null wraca do stanu świata.</summary>
        internal static void ForceSmall206(bool? v) { s_force = v; }

        /// <summary>Klucz terenu do pamięci podręcznych: ziarno i znaczniki.</summary>
        internal static long TerrainKey(int seed)
        {
            return ((long)seed << 8) | (Small206 ? 1L : 0L) | (Smaller210 ? 2L : 0L) | (Relief200 ? 4L : 0L);
        }

        // ---- szum ----
        internal static double Hash(int seed, long i, long j, int salt)
        {
            unchecked
            {
                ulong h = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL ^ (ulong)i * 0xC2B2AE3D27D4EB4FUL
                          ^ (ulong)j * 0x165667B19E3779F9UL ^ (ulong)(uint)salt * 0x85EBCA77C2B2AE63UL;
                h ^= h >> 33; h *= 0xFF51AFD7ED558CCDUL; h ^= h >> 33; h *= 0xC4CEB9FE1A85EC53UL; h ^= h >> 33;
                return (h >> 11) / 9007199254740992.0;
            }
        }

        internal static double SStep(double a, double b, double x)
        {
            if (double.IsNaN(x)) return 0;
            if (a == b) return x < a ? 0 : 1;
            double t = (x - a) / (b - a);
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            return t * t * (3 - 2 * t);
        }

        private static double Lattice(int seed, double x, double z, int salt)
        {
            double fx = Math.Floor(x), fz = Math.Floor(z);
            long ix = (long)fx, iz = (long)fz;
            double tx = x - fx, tz = z - fz;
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
            for (int o = 0; o < Math.Max(1, octaves); o++)
            {
                sum += w * Lattice(seed, x * f, z * f, salt + o * 101);
                tot += w; w *= 0.5; f *= 2;
            }
            return sum / tot;
        }

        // ---- granica ----
        private static double Edge(int seed, double x, double z)
        {
            double b = Small206 ? (Smaller210 ? EdgeSmaller : EdgeSmall) : EdgeOld;
            double n = Fbm(seed + (x >= 0 ? 0 : 7919), 0, z / 1500.0, 4178, 2);
            return b + BandWarp * (2 * n - 1);
        }

        /// <summary>Odległość (m) w głąb Krainy od jej granicy; ujemna poza nią.</summary>
        internal static double Border(int seed, double x, double z)
        {
            if (double.IsNaN(x) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(z)) return double.NaN;
            double inner = Math.Abs(x) - Edge(seed, x, z);
            double outer = Rim - Math.Sqrt(x * x + z * z);
            return Math.Min(inner, outer);
        }

        internal static bool IsKraina(int seed, double x, double z) { return Border(seed, x, z) > 0; }

        /// <summary>Udział terenu Krainy: 0 na granicy, 1 od 60 m w głąb.</summary>
        internal static double Weight(int seed, double x, double z) { return SStep(0, BlendIn, Border(seed, x, z)); }

        // ---- wąwozy ----
        /// <summary>Odległość do osi najbliższego wąwozu (krawędzie komórek Woronoja, ok. 300 m).</summary>
        internal static double GorgeDist(int seed, double x, double z)
        {
            long cx = (long)Math.Floor(x / Cell), cz = (long)Math.Floor(z / Cell);
            double d1 = double.MaxValue, d2 = double.MaxValue;
            for (long i = cx - 1; i <= cx + 1; i++)
                for (long j = cz - 1; j <= cz + 1; j++)
                {
                    double px = (i + 0.15 + 0.7 * Hash(seed, i, j, 11)) * Cell, pz = (j + 0.15 + 0.7 * Hash(seed, i, j, 12)) * Cell;
                    double d = Math.Sqrt((px - x) * (px - x) + (pz - z) * (pz - z));
                    if (d < d1) { d2 = d1; d1 = d; } else if (d < d2) d2 = d;
                }
            return (d2 - d1) * 0.5;
        }

        /// <summary>Profil ściany wąwozu 0 (dno) .. 1 (wierzch): urwisko, taras, urwisko.</summary>
        private static double Profile(double gd)
        {
            double u = gd - Floor;
            if (u <= 0) return 0;
            if (u < 6) return 0.45 * SStep(0, 6, u);
            if (u < 18) return 0.45 + 0.05 * (u - 6) / 12.0;
            if (u < Wall) return 0.5 + 0.5 * SStep(18, Wall, u);
            return 1;
        }

        /// <summary>Dolina: 1 na dnie wąwozu, 0 na wierzchu.</summary>
        internal static double Valley(int seed, double x, double z) { return 1 - Profile(GorgeDist(seed, x, z)); }

        /// <summary>Wierzch płaskowyżu (m nad wodą) przy odległości s od granicy; gładko do 0 za granicą.</summary>
        internal static double BaseTop(int seed, double x, double z, double s)
        {
            if (double.IsNaN(s)) s = -1e9;
            double t = 22 + 16 * Fbm(seed, x / 900.0, z / 900.0, 17, 2);
            return t * SStep(-60, 240, s);
        }

        /// <summary>Niższe ściany (0.42.200): ponad 30 m każdy metr liczy 0,3.</summary>
        internal static double Lower(double v) { return Relief200 ? MagiaKraina4200Rules.Cap(v) : v; }

        // ---- cenoty i iglice ----
        internal static bool CenoteAt(int seed, double x, double z, double margin,
            out double cx, out double cz, out double r, out double poolX, out double poolZ, out double poolR)
        {
            cx = cz = r = poolX = poolZ = poolR = 0;
            const double G = 600;
            long gi = (long)Math.Floor(x / G), gj = (long)Math.Floor(z / G);
            for (long i = gi - 1; i <= gi + 1; i++)
                for (long j = gj - 1; j <= gj + 1; j++)
                {
                    if (Hash(seed, i, j, 31) >= 0.35) continue;
                    double px = (i + 0.2 + 0.6 * Hash(seed, i, j, 32)) * G, pz = (j + 0.2 + 0.6 * Hash(seed, i, j, 33)) * G;
                    double pr = 14 + 8 * Hash(seed, i, j, 34);
                    if (GorgeDist(seed, px, pz) < pr + Wall + 20 || !IsKraina(seed, px, pz)) continue;
                    double d = Math.Sqrt((px - x) * (px - x) + (pz - z) * (pz - z));
                    if (d >= pr + margin) continue;
                    cx = px; cz = pz; r = pr;
                    double a = Hash(seed, i, j, 35) * 2 * Math.PI;
                    poolR = pr * 0.6; poolX = px + Math.Cos(a) * pr * 0.2; poolZ = pz + Math.Sin(a) * pr * 0.2;
                    return true;
                }
            return false;
        }

        internal static bool SpireAt(int seed, double x, double z, double margin,
            out double s1x, out double s1z, out double s1r, out double s1h,
            out double s2x, out double s2z, out double s2r, out double s2h)
        {
            s1x = s1z = s1r = s1h = s2x = s2z = s2r = s2h = 0;
            const double G = 700;
            long gi = (long)Math.Floor(x / G), gj = (long)Math.Floor(z / G);
            for (long i = gi - 1; i <= gi + 1; i++)
                for (long j = gj - 1; j <= gj + 1; j++)
                {
                    if (Hash(seed, i, j, 41) >= 0.3) continue;
                    double px = (i + 0.2 + 0.6 * Hash(seed, i, j, 42)) * G, pz = (j + 0.2 + 0.6 * Hash(seed, i, j, 43)) * G;
                    if (GorgeDist(seed, px, pz) < Wall + 30 || !IsKraina(seed, px, pz)) continue;
                    double a = Hash(seed, i, j, 44) * 2 * Math.PI, sep = 12 + 8 * Hash(seed, i, j, 45);
                    double r1 = 4 + 3 * Hash(seed, i, j, 46), r2 = 3 + 3 * Hash(seed, i, j, 47);
                    double ax = px, az = pz, bx = px + Math.Cos(a) * sep, bz = pz + Math.Sin(a) * sep;
                    double da = Math.Sqrt((ax - x) * (ax - x) + (az - z) * (az - z)), db = Math.Sqrt((bx - x) * (bx - x) + (bz - z) * (bz - z));
                    if (da >= r1 + margin && db >= r2 + margin) continue;
                    s1x = ax; s1z = az; s1r = r1; s1h = 25 + 20 * Hash(seed, i, j, 48);
                    s2x = bx; s2z = bz; s2r = r2; s2h = 18 + 16 * Hash(seed, i, j, 49);
                    return true;
                }
            return false;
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
            double top = BaseTop(seed, x, z, s) + 0.02 * Math.Max(0, gd - Floor - Wall);
            double lo = Lower(top * 0.5), hi = Lower(top);
            double rough = 0.25 * (Fbm(seed, x / 30.0, z / 30.0, 5, 1) - 0.5);
            // Taras w połowie wysokości, wierzch z drobną chropowatością.
            double rel = p < 0.5 ? lo * (p / 0.5) : lo + (hi - lo) * (p - 0.5) / 0.5 + rough * (p - 0.5) * 2;
            double h = p <= 0 ? FloorY : 30 + rel;
            mask = 1 - p;
            if (CenoteAt(seed, x, z, 0, out double ccx, out double ccz, out double cr, out _, out _, out _))
            {
                double d = Math.Sqrt((ccx - x) * (ccx - x) + (ccz - z) * (ccz - z));
                double k = SStep(cr, cr - 3, d);
                h = h + (FloorY - h) * k;
                mask = Math.Max(mask, k);
            }
            if (SpireAt(seed, x, z, 0, out double ax, out double az, out double ar, out double ah, out double bx, out double bz, out double br, out double bh))
            {
                double da = Math.Sqrt((ax - x) * (ax - x) + (az - z) * (az - z)), db = Math.Sqrt((bx - x) * (bx - x) + (bz - z) * (bz - z));
                if (da < ar) h = Math.Max(h, h + Lower(ah) * SStep(ar, ar - 1.5, da));
                if (db < br) h = Math.Max(h, h + Lower(bh) * SStep(br, br - 1.5, db));
                mask = Math.Min(mask, 0.2);
            }
            return h;
        }

        internal static double Height(int seed, double x, double z) { return Sample(seed, x, z, out _); }

        /// <summary>Przy wodzie: dno wąwozu albo cenoty (do 0,7 m nad lustrem).</summary>
        internal static bool Wet(int seed, double x, double z) { return Height(seed, x, z) < 30.7; }

        /// <summary>Zalany odcinek wąwozu: przy dnie i w połowie odcinków (szum wzdłuż sieci).</summary>
        internal static bool Flooded(int seed, double x, double z)
        {
            return GorgeDist(seed, x, z) < Floor + 8 && Fbm(seed, x / 200.0, z / 200.0, 61, 2) > 0.5;
        }

        internal static bool SelfTest(out string why)
        {
            why = null;
            int seed = 20261127;
            if (IsKraina(seed, 0, 0) || IsKraina(seed, 5000, 0) || !IsKraina(seed, 9100, 0) || IsKraina(seed, 9950, 0) || IsKraina(seed, double.NaN, 0))
            { why = "pas Krainy"; return false; }
            if (SStep(0, 10, 5) != 0.5 || SStep(0, 10, -1) != 0 || SStep(0, 10, 11) != 1) { why = "SStep"; return false; }
            for (double x = 8000; x < 9000; x += 97)
                for (double z = -1000; z < 1000; z += 113)
                {
                    double h = Sample(seed, x, z, out double m);
                    if (double.IsNaN(h) || h < FloorY - 1e-9 || h > 200 || m < 0 || m > 1) { why = "wysokość " + x + "," + z; return false; }
                    double f = Fbm(seed, x, z, 3, 3), hs = Hash(seed, (long)x, (long)z, 7);
                    if (f < 0 || f > 1 || hs < 0 || hs >= 1) { why = "szum"; return false; }
                }
            bool prev = Small206;
            ForceSmall206(!prev); bool forced = Small206 == !prev; ForceSmall206(null);
            if (!forced || Small206 != prev) { why = "znacznik 206"; return false; }
            return true;
        }
    }
}
