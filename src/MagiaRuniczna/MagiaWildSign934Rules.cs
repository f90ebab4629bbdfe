/*
 * Pure helpers for periodic wild signs: keys for stored values and settings with their defaults,
 * timestamps kept as whole milliseconds in a long, blind and location checks, 64-unit sector math,
 * clamps for settings, ring placement, a per-area cap and a despawn test. Settings pass through
 * the clamp helpers, which replace NaN or infinity with defaults. Due, Ring and CapOk then decide
 * whether to spawn and where, and ShouldDespawn compares the stored born and last stamps with now.
 * Nothing is stored here; SelfTest runs each helper on fixed cases and names the first group that
 * fails.
 */
using System;

namespace MagiaRuniczna
{
    // Okresowe dzikie znaki: klucze zapisu, ustawienia, oślepienie, limity obszaru i zanikanie stworów.
    internal static class MagiaWildSign934Rules
    {
        internal const string ZCooldownMs = "mr_ws_cd934";
        internal const string ZBornMs = "mr_ws_born934";
        internal const string ZLastMs = "mr_ws_last934";
        internal const string ZPeriodic = "mr_ws_okres934";
        internal const string ZSummonExpMs = "mr_ws_exp934";
        internal const string ZSummonLoot = "mr_ws_loot934";
        internal const string ZSummonKind = "mr_ws_skind934";
        internal const string KeyPeriodic = "DzikieZnakiOkresoweV1";
        internal const string KeyInterval = "DzikieZnakiOkresMinutV1";
        internal const string KeyChance = "DzikieZnakiOkresSzansaV1";
        internal const string KeyDistMin = "DzikieZnakiOkresOdlegloscMinV1";
        internal const string KeyDistMax = "DzikieZnakiOkresOdlegloscMaxV1";
        internal const string KeyCap = "DzikieZnakiLimitObszaruV1";
        internal const string KeyCapRadius = "DzikieZnakiLimitPromienV1";
        internal const string KeyLife = "DzikieZnakiZanikMinutV1";
        internal const bool DefPeriodic = true;
        internal const float DefIntervalMin = 15f;
        internal const float DefChancePct = 50f;
        internal const float DefDistMin = 40f;
        internal const float DefDistMax = 150f;
        internal const float DefCapRadius = 250f;
        internal const float DefLifeMin = 90f;
        internal const int DefCap = 3;
        /// <summary>
        /// BlindExtra (10) is also the least gap between Dist's min and max and the lower clamp in
        /// LifeSec; PlayerKeep (60) is also the minutes-to-seconds factor in LifeSec and Due.
        /// </summary>
        internal const float BlindExtra = 10f;
        internal const float LocationClear = 64f;
        internal const float SignSpacing = 50f;
        internal const float PlayerKeep = 60f;
        internal const float DeadLingerSec = 600f;
        internal const float SectorSize = 64f;

        // ---- znaczniki: sekundy → milisekundy long ----
        internal static long ToMs(double sec)
        {
            // NaN, infinity, zero and negatives all give 0, which the readers below treat as no
            // stamp; any other value is rounded to whole milliseconds, so 12.3456 s gives 12346.
            if (double.IsNaN(sec) || double.IsInfinity(sec) || sec <= 0d)
                return 0L;
            return (long)Math.Round(sec * 1000d);
        }

        internal static double FromMs(long ms) { return ms > 0L ? ms / 1000d : 0d; }

        // ms <= 0: stara wartość float (ujemna lub NaN = brak).
        internal static double CooldownUntil(long ms, float legacy)
        {
            // A positive millisecond stamp wins; otherwise the older float value is used, and NaN
            // or a negative gives 0. For example (0, 500) gives 500 and (ToMs(700), 500) gives
            // 700.
            if (ms <= 0L) return float.IsNaN(legacy) || legacy < 0f ? 0d : legacy;
            return FromMs(ms);
        }

        // Pozostały czas stwora w sekundach; false, gdy brak znacznika.
        internal static bool SummonLeft(long expMs, double now, out double left)
        {
            left = 0d;
            // Returns false only when there is no stamp; an expired stamp still returns true with
            // left clamped to 0, so callers can tell expired from absent.
            if (expMs <= 0L) return false;
            left = Math.Max(0d, FromMs(expMs) - now);
            return true;
        }

        // ---- oślepienie ----

        internal static bool BlindHits(float distToCenter, float radius)
        {
            // A negative radius counts as 0 and a NaN distance never hits; with radius 5, a
            // distance of 14.9 hits and 15.1 does not.
            return !float.IsNaN(distToCenter) && distToCenter <= Math.Max(0f, radius) + BlindExtra;
        }

        internal static bool LocationBlocks(bool sameZone, float dist)
        {
            return sameZone || dist < LocationClear;
        }

        // Strefy pokrywające kwadrat ±reach wokół punktu.
        internal static System.Collections.Generic.List<int[]> ZonesNear(float x, float z, float reach)
        {
            // Collects every sector pair from Zone(x-reach)..Zone(x+reach) by
            // Zone(z-reach)..Zone(z+reach), with x in the outer loop. At (30, 0) with reach 10 the
            // x span 20..40 crosses the boundary at 32, giving sectors (0,0) and (1,0).
            System.Collections.Generic.List<int[]> zones = new System.Collections.Generic.List<int[]>();
            int x0 = Zone(x - reach);
            int x1 = Zone(x + reach);
            int z0 = Zone(z - reach);
            int z1 = Zone(z + reach);
            for (int zx = x0; zx <= x1; zx++)
                for (int zz = z0; zz <= z1; zz++)
                    zones.Add(new int[] { zx, zz });
            return zones;
        }

        /// <summary>
        /// Sectors are 64 wide and centred on multiples of 64, so sector 0 covers -32 up to, but
        /// not including, 32: 31.9 gives 0, 32.1 gives 1 and -32.1 gives -1.
        /// </summary>
        internal static int Zone(float v) { return (int)Math.Floor((v + SectorSize * 0.5f) / SectorSize); }

        // ---- ustawienia (okres, szansa, odległość, limit) ----

        static float Clamp(float v, float lo, float hi, float def)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Math.Max(lo, Math.Min(hi, v));
        }

        internal static float Interval(float min) { return Clamp(min, 2f, 240f, DefIntervalMin); }
        internal static float Chance01(float pct) { return Clamp(pct, 0f, 100f, DefChancePct) / 100f; }

        internal static void Dist(float a, float b, out float min, out float max)
        {
            // Each bound is clamped on its own, then max is raised to at least min + 10, capped at
            // 300. For Dist(150, 40), min is 150 and max clamps to 40; that is below 160, so max
            // becomes 160.
            min = Clamp(a, 20f, 280f, DefDistMin);
            max = Clamp(b, 30f, 300f, DefDistMax);
            if (max < min + BlindExtra) max = Math.Min(300f, min + BlindExtra);
        }

        /// <summary>
        /// A cap of 0 or less still allows one sign.
        /// </summary>
        internal static int Cap(int c) { return c < 1 ? 1 : (c > 20 ? 20 : c); }

        internal static float CapRadius(float r) { return Clamp(r, PlayerKeep, 1000f, DefCapRadius); }

        /// <summary>
        /// The clamped minutes are multiplied by 60; NaN falls back to 90 minutes, giving 5400 s.
        /// </summary>
        internal static float LifeSec(float min) { return Clamp(min, BlindExtra, 1440f, DefLifeMin) * PlayerKeep; }

        /// <summary>
        /// With 15 minutes the threshold is 900, so now 1000 after last 100 is due and after last
        /// 200 is not.
        /// </summary>
        internal static bool Due(float nowReal, float lastReal, float intervalMin) { return nowReal - lastReal >= Interval(intervalMin) * PlayerKeep; }

        internal static void Ring(float u1, float u2, float min, float max, out float dx, out float dz)
        {
            // u1 picks the angle. The square root spreads the radius so that points are uniform by
            // area over the ring, giving min at u2 = 0 and max at u2 = 1.
            double ang = u1 * Math.PI * 2d;
            double rr = Math.Sqrt(min * min + u2 * (max * max - min * min));
            dx = (float)(Math.Cos(ang) * rr);
            dz = (float)(Math.Sin(ang) * rr);
        }

        // Odległości do żywych stworów: żaden bliżej niż odstęp znaków, w promieniu mniej niż limit.
        internal static bool CapOk(System.Collections.Generic.IList<float> distsToAlive, int cap, float capRadius)
        {
            int aliveInCap = 0;
            foreach (float d in distsToAlive)
            {
                // Any alive sign closer than 50 rejects the spot at once. Otherwise the signs
                // within capRadius are counted and must stay below the clamped cap, so distances
                // 100, 120 and 200 with cap 3 and radius 250 fail, and an empty list passes even
                // with cap 0.
                if (d < SignSpacing) return false;
                if (d <= capRadius) aliveInCap++;
            }
            return aliveInCap < Cap(cap);
        }

        // ---- zanikanie ----

        // Liczone od nowszego z born/last; martwe po 600 s, żywe po lifeSec; nigdy przy graczu.
        internal static bool ShouldDespawn(bool periodic, bool dead, bool playerNear, double now, long bornMs, long lastMs, float lifeSec)
        {
            if (!periodic || playerNear || bornMs <= 0L) return false;
            // A missing last stamp reads as 0 s, so born alone sets the base. Born at 1000 s with
            // life 600 s despawns at now 1600; a last stamp of 1500 moves the base, so 1600 is too
            // early. A dead sign uses 600 s whatever lifeSec is.
            double baseAt = Math.Max(FromMs(bornMs), FromMs(lastMs));
            return now - baseAt >= (dead ? DeadLingerSec : lifeSec);
        }

        // ---- samotest ----
        internal static bool SelfTest(out string why)
        {
            why = "ok";
            // znaczniki w ms
            if (ToMs(12.3456) != 12346L || FromMs(ToMs(1.0e7)) != 1.0e7 || ToMs(double.NaN) != 0L) { why = "ms"; return false; }
            double warty = 9.00000025e6;
            // Checks that near 9e6 seconds a float cast is off by at least 0.2, while the long
            // millisecond round trip stays within 0.001.
            if (Math.Abs((float)warty - warty) < 0.2 || Math.Abs(FromMs(ToMs(warty)) - warty) > 0.001) { why = "precyzja long vs float"; return false; }
            // brak ms → float, ms wygrywa, NaN = brak
            if (CooldownUntil(0L, 500f) != 500d || CooldownUntil(ToMs(700d), 500f) != 700d || CooldownUntil(0L, float.NaN) != 0d) { why = "zgodność wstecz przygaszenia"; return false; }
            // SummonLeft: reszta w sekundach
            double left;
            if (!SummonLeft(ToMs(1120d), 1000d, out left) || Math.Abs(left - 120d) > 1e-6) { why = "stwory: czas"; return false; }
            if (SummonLeft(0L, 1000d, out var don) || !SummonLeft(ToMs(900d), 1000d, out left) || left != 0d) { why = "stwory: czas"; return false; }
            // oślepienie: promień + 10 m
            if (!BlindHits(14.9f, 5f) || BlindHits(15.1f, 5f) || BlindHits(float.NaN, 5f) || !BlindHits(0f, 3f)) { why = "oślepienie w zasięgu"; return false; }
            if (!LocationBlocks(true, 500f) || !LocationBlocks(false, 63f) || LocationBlocks(false, 65f)) { why = "lokacje"; return false; }
            if (Zone(31.9f) != 0 || Zone(32.1f) != 1 || Zone(-32.1f) != -1) { why = "strefa jak w grze"; return false; }
            if (ZonesNear(0f, 0f, 10f).Count != 1 || ZonesNear(30f, 0f, 10f).Count != 2 || ZonesNear(30f, 30f, 10f).Count != 4) { why = "sąsiednie strefy"; return false; }
            // odległości + pierścień
            float dmin, dmax;
            Dist(150f, 40f, out dmin, out dmax);
            if (dmin != 150f || dmax != 160f) { why = "odległości"; return false; }
            Dist(float.NaN, float.NaN, out dmin, out dmax);
            if (dmin != DefDistMin || dmax != DefDistMax) { why = "odległości domyślne"; return false; }
            // The fixed seed keeps the 2000 ring samples repeatable; each sample must fall within
            // 40..150, allowing 0.001 for float error.
            var rng = new System.Random(934);
            for (int i = 0; i < 2000; i++)
            {
                float x, z;
                Ring((float)rng.NextDouble(), (float)rng.NextDouble(), DefDistMin, DefDistMax, out x, out z);
                double dist = Math.Sqrt(x * x + z * z);
                if (dist < DefDistMin - 0.001 || dist > DefDistMax + 0.001) { why = "pierścień 40–150 m"; return false; }
            }
            // limit na obszar
            if (!CapOk(new float[] { 300f, 120f }, 3, DefCapRadius)) { why = "limit na obszar"; return false; }
            if (CapOk(new float[] { 100f, 120f, 200f }, 3, DefCapRadius)) { why = "limit na obszar"; return false; }
            if (CapOk(new float[] { 30f }, 3, DefCapRadius)) { why = "limit na obszar"; return false; }
            if (!CapOk(new float[0], 0, DefCapRadius)) { why = "limit na obszar"; return false; }
            // zanikanie
            long born = ToMs(1000d);
            // The cases cover: not periodic, a player near, just before and at the 600 s mark, a
            // newer last stamp, a dead sign with a 5400 s life, and no born stamp.
            if (ShouldDespawn(false, false, false, 1.0e9, born, 0L, DeadLingerSec)) { why = "zanik nieużywanych"; return false; }
            if (ShouldDespawn(true, false, true, 1.0e9, born, 0L, DeadLingerSec)) { why = "zanik nieużywanych"; return false; }
            if (ShouldDespawn(true, false, false, 1500d, born, 0L, DeadLingerSec)) { why = "zanik nieużywanych"; return false; }
            if (!ShouldDespawn(true, false, false, 1600d, born, 0L, DeadLingerSec)) { why = "zanik nieużywanych"; return false; }
            if (ShouldDespawn(true, false, false, 1600d, born, ToMs(1500d), DeadLingerSec)) { why = "zanik nieużywanych"; return false; }
            if (!ShouldDespawn(true, true, false, 1600d, born, 0L, 5400f)) { why = "zanik nieużywanych"; return false; }
            if (ShouldDespawn(true, false, false, 1.0e9, 0L, 0L, DeadLingerSec)) { why = "zanik nieużywanych"; return false; }
            // okres: timer + limity
            if (!Due(1000f, 100f, DefIntervalMin) || Due(1000f, 200f, DefIntervalMin)) { why = "okres i limity ustawień"; return false; }
            if (Interval(0.5f) != 2f || LifeSec(float.NaN) != 5400f || Chance01(150f) != 1f) { why = "okres i limity ustawień"; return false; }
            return true;
        }
    }
}
