/*
 * Deterministic rules for wild runes placed per sector. A hash of the world seed, the sector
 * coordinates and a salt gives repeatable numbers in [0,1). These numbers decide whether a sector
 * holds a rune, its offset and radius, and which kind its biome yields. Kinds are ints from 2 to 7
 * that Norm normalizes before they map to glyph numbers and display names. Biome constants are
 * single bits, and KindsFor and BiomeCreature match only exact values. Further checks give the
 * big-rune radius from a four-bit mask and test ground height against water, arming after cooldown
 * and whether a point is inside the rune cylinder, all without stored state.
 */
using System;

namespace MagiaRuniczna
{
    // Logika „dzikich run” (plugin obsługuje rezultat). Deterministyczne.
    internal static class MagiaWildSignRules
    {
        // rodzaje run
        internal const int KindNone = 0;
        internal const int KindRoots = 1;
        internal const int KindBats = 2;
        internal const int KindBlind = 3;
        internal const int KindHagalaz = 2;
        internal const int KindSowilo = 3;
        internal const int KindKenaz = 4;
        internal const int KindLaguz = 5;
        internal const int KindEhwaz = 6;
        internal const int KindAlgiz = 7;
        internal const int KindMax = 7;

        internal const float BigChance = 0.04f;

        internal const float BigMin = 15f;
        internal const float BigMax = 20f;
        /// <summary>
        /// BigFull sets all four low bits, so Alive(BigFull) equals BigReward, 4.
        /// </summary>
        internal const int BigFull = 0x0F;
        internal const int BigReward = 4;

        // bity biomów
        internal const int Ashlands = 32;
        internal const int DeepNorth = 64;
        internal const float Chance = 0.30f;
        internal const float RadiusMin = 3f;
        internal const float RadiusMax = 7f;
        internal const float ZoneMargin = 22f;
        internal const float BuildClearance = 40f;
        internal const float MaxSlope = 2f; // najwyżej 2 m różnicy wysokości terenu
        internal const float WaterMargin = 0.5f;
        internal const float ArmDelay = 1f;
        internal const float CooldownSec = 10f * 60f;
        internal const float DispelHoldSec = 4f;
        internal const float DispelNear = 16f;
        /// <summary>
        /// Constants resolve by value regardless of order: AstralViewDist is 60, PlainViewDist 25
        /// and ViewFar 70.
        /// </summary>
        internal const float ViewFar = PlainViewDist + 45f;
        internal const float PlainViewDist = AstralViewDist - 35f;
        internal const float AstralViewDist = 60f;

        // bity biomów
        internal const int Meadows = 1;
        internal const int Swamp = 2;
        internal const int Mountain = 4;
        internal const int BlackForest = 8;
        internal const int Plains = 16;
        internal const int Mistlands = 512;
        internal static int Alive(int mask)
        {
            // Counts set bits among the low four only; 0x0D (binary 1101) gives 3, and higher bits
            // are ignored.
            int n = 0;
            for (int b = 0; b < 4; b++)
                if (((mask >> b) & 1) != 0) n++;
            return n;
        }

        // promień rośnie od 0,25·baseR przy 0 żywych do baseR przy 4
        internal static float BigRadius(float baseR, int alive)
        {
            // Alive is clamped to 0..4; with baseR 20 and one alive this is 20 × (0.25 + 0.1875) =
            // 8.75.
            return baseR * (0.25f + 0.75f * Math.Max(0, Math.Min(4, alive)) / 4f);
        }

        // Wartości spoza 2..7 wracają do Hagalaz.
        internal static int Norm(int k) { return k > KindRoots && k <= KindMax ? k : KindHagalaz; }

        // numer glifu dla rodzaju runy
        internal static int GlyphRune(int k)
        {
            // Hagalaz, the fallback of Norm, takes the default glyph 2.
            switch (Norm(k))
            {
                case KindSowilo: return 0;
                case KindKenaz: return 8;
                case KindLaguz: return 18;
                case KindEhwaz: return 22;
                case KindAlgiz: return 13;
                default: return 2;
            }
        }

        // rodzaje run możliwe w danym biomie
        internal static int[] KindsFor(int biome)
        {
            // Only a single-bit biome value matches; a combined mask, or an unlisted bit such as
            // 256, returns an empty array.
            switch (biome)
            {
                case Meadows: return new int[] { KindSowilo, KindAlgiz, KindEhwaz };
                case BlackForest: return new int[] { KindHagalaz, KindAlgiz, KindEhwaz, KindKenaz };
                case Swamp: return new int[] { KindHagalaz, KindLaguz, KindEhwaz };
                case Mountain: return new int[] { KindLaguz, KindHagalaz, KindAlgiz };
                case Plains: return new int[] { KindSowilo, KindKenaz, KindEhwaz, KindAlgiz };
                case Mistlands: return new int[] { KindHagalaz, KindEhwaz, KindAlgiz, KindLaguz };
                case Ashlands: return new int[] { KindKenaz, KindHagalaz, KindEhwaz };
                case DeepNorth: return new int[] { KindLaguz, KindHagalaz };
                default: return new int[0];
            }
        }

        // wybór rodzaju runy dla biomu wg u z [0, 1)
        internal static int KindFor(int biome, float u)
        {
            int[] k = KindsFor(biome);
            if (k.Length == 0) return KindNone;
            // Clamping u to [0, 0.9999] keeps the index below the length; for Plains with four
            // kinds, u = 0.6 gives index 2, Ehwaz.
            int i = (int)(Math.Max(0f, Math.Min(0.9999f, u)) * k.Length);
            return k[i];
        }

        // nazwa runy
        internal static string KindName(int k)
        {
            switch (Norm(k))
            {
                case KindSowilo: return "Dzika runa Sowilo";
                case KindKenaz: return "Dzika runa Kenaz";
                case KindLaguz: return "Dzika runa Laguz";
                case KindEhwaz: return "Dzika runa Ehwaz";
                case KindAlgiz: return "Dzika runa Algiz";
                default: return "Dzika runa Hagalaz";
            }
        }

        // stwór przywoływany w danym biomie
        internal static string BiomeCreature(int biome)
        {
            switch (biome)
            {
                case Meadows: return "Greyling";
                case BlackForest: return "Greydwarf";
                case Swamp: return "Draugr";
                case Mountain: return "Wolf";
                case Plains: return "Goblin";
                case Mistlands: return "Seeker";
                case Ashlands: return "Charred_Melee";
                case DeepNorth: return "Wolf";
                default: return "Skeleton";
            }
        }

        // deterministyczny skrót ziarna, sektora i soli
        static uint Mix(int seed, int zx, int zy, uint salt)
        {
            // The multiplications wrap on overflow, and the unchecked casts let the large hex
            // constants be used as ints. Each following xor-shift and multiply mixes high bits
            // into low ones, and the result is reinterpreted as a uint.
            int h = seed * unchecked((int)0x9E3779B1) ^ zx * unchecked((int)0x85EBCA77)
                    ^ zy * unchecked((int)0xC2B2AE3D) ^ (int)salt * 0x27D4EB2F;
            h = (h ^ (int)((uint)h >> 15)) * 0x2C1B3C6D;
            h = (h ^ (int)((uint)h >> 0x0C)) * 0x297A2D39;
            h = (h ^ (int)((uint)h >> 15));
            return (uint)h;
        }
        internal static float U(int seed, int zx, int zy, uint salt)
        {
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1) that a float
            // holds exactly.
            return (Mix(seed, zx, zy, salt) & 0xFFFFFFu) / 16777216f;
        }

        // Czy w sektorze jest runa; przesunięcie mieści się w sektorze z marginesem.
        internal static bool Roll(int seed, int zx, int zy, float zoneSize,
                                  out float dx, out float dz, out float radius)
        {
            return Roll(seed, zx, zy, zoneSize, Chance, out dx, out dz, out radius);
        }

        internal static bool Roll(int seed, int zx, int zy, float zoneSize, float chance,
                                  out float dx, out float dz, out float radius)
        {
            // Offsets span ±(half the sector minus 22) and are never smaller than ±1, so a 64
            // sector gives ±10. Salts 2, 3 and 4 feed offset x, offset z and the radius (3..7).
            // Salt 1 alone decides presence against the clamped chance, so the out values are set
            // even when the roll fails.
            float half = Math.Max(1f, zoneSize * 0.5f - ZoneMargin);
            dx = (U(seed, zx, zy, 2u) * 2f - 1f) * half;
            dz = (U(seed, zx, zy, 3u) * 2f - 1f) * half;
            radius = RadiusMin + U(seed, zx, zy, 4u) * (RadiusMax - RadiusMin);
            return U(seed, zx, zy, 1u) < Math.Max(0f, Math.Min(1f, chance));
        }

        // teren nad wodą z zapasem i bez dużej różnicy wysokości
        internal static bool GroundOk(float minH, float maxH, float water)
        {
            // NaN heights fail. The lowest point must sit at least 0.5 above the water and the
            // height spread must stay within 2: 31..32.5 over water 30 passes, 30.2 is too low and
            // 31..34 is too steep.
            return !float.IsNaN(minH) && !float.IsNaN(maxH) && minH >= water + WaterMargin && maxH - minH <= MaxSlope;
        }

        internal static bool Armed(bool dead, double now, double cooldownUntil)
        {
            // A dead rune never arms; a live one arms once now reaches cooldownUntil.
            return !dead && now >= cooldownUntil;
        }

        // wewnątrz walca runy: poziomo w promieniu, pionowo od -2 do 3 m
        internal static bool Inside(float dx, float dy, float dz, float radius)
        {
            // The horizontal test is inclusive and the vertical bounds are exclusive; (3, 0, 3)
            // with radius 3 lies outside because 18 > 9.
            return dx * dx + dz * dz <= radius * radius && dy > -2f && dy < 3f;
        }

        // Samotest: szansa na 2000 sektorach, determinizm, biomy, duża runa, teren, uzbrojenie.
        internal static bool SelfTest(out string d)
        {
            d = null;
            int hits = 0;
            int sector = 0;
            // Rolls 2000 sectors in a 50 × 40 grid, x from -25 to 24 and y from -20 to 19; at 30%
            // about 600 hits are expected, and 450..750 is accepted.
            while (sector < 2000)
            {
                float dx, dz, r;
                if (Roll(12345, (sector % 50) - 25, (sector / 50) - 20, 64f, out dx, out dz, out r)) hits++;
                sector++;
            }
            if (hits < 450 || hits > 750) { d = "szansa ~30%: " + hits; return false; }
            float a2, b2, c2, f2, g2, h2;
            Roll(1, 2, 3, 64f, out a2, out b2, out c2);
            Roll(1, 2, 3, 64f, out f2, out g2, out h2);
            // The same inputs must give bit-identical results twice; the x offset must stay within
            // ±10 for a 64 sector and the radius within 3..7.
            if (a2 != f2 || b2 != g2 || c2 != h2) { d = "deterministyczne"; return false; }
            if (Math.Abs(a2) > 10.001f
                || c2 < RadiusMin || c2 > RadiusMax) { d = "w strefie z marginesem"; return false; }
            if (KindFor(Meadows, 0f) != KindSowilo) { d = "biomy"; return false; }
            if (KindFor(256, 0.5f) != KindNone) { d = "biomy"; return false; }
            if (Norm(KindRoots) != KindHagalaz || Norm(KindSowilo) != KindSowilo) { d = "biomy"; return false; }
            if (KindName(KindRoots) != KindName(KindHagalaz)) { d = "biomy"; return false; }
            int[] biomeane = { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth };
            // Every listed biome must yield a kind in 2..7 for u in steps of 0.05.
            foreach (int biome in biomeane)
                for (float u = 0f; u < 1f; u += 0.05f)
                {
                    int k = KindFor(biome, u);
                    if (k < KindHagalaz || k > KindMax) { d = "biom " + biome; return false; }
                }
            if (Alive(BigFull) != BigReward || Alive(0x0D) != 3 || Math.Abs(BigRadius(BigMax, BigReward) - BigMax) > 0.0001
                || Math.Abs(BigRadius(BigMax, 1) - 8.75f) > 0.001f) { d = "duża runa"; return false; }
            if (!GroundOk(31f, 32.5f, 30f) || GroundOk(30.2f, 31f, 30f) || GroundOk(31f, 34f, 30f)) { d = "teren"; return false; }
            if (Armed(true, 10d, 0d) || !Armed(false, 10d, 5d) || Armed(false, 10d, 20d)) { d = "uzbrojenie"; return false; }
            if (!Inside(2f, 0f, 2f, 3f) || Inside(3f, 0f, 3f, 3f) || Inside(0f, 5f, 0f, 3f)) { d = "wnętrze"; return false; }
            return true;
        }
    }
}
