/*
 * Deterministic terrain, atmosphere and falling-star rules, written as pure static functions that
 * share no mutable state. Plan turns a seed and zone coordinates into at most three mounds or
 * hollows by drawing numbered values from Hash through U, so the same inputs always give the same
 * layout. ZoneIndex maps world coordinates to those zones, and Inside checks that a feature stays
 * within its zone. Step, Fog, BiomFog and PuffPulse turn a 0..1 blend and noise into fog density,
 * while ShouldFall and LandDistance decide whether a star drops and how far away it lands.
 * SelfTest exercises all of these and reports the first failed check in its out string.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna {
    // Kraina 4177 – ŚWIAT (rozszerzenie). Czysta logika (zero Unity).
    // Teren: deterministyczne pagórki na siatce stref; atmosfera: mgła
    // i przyciemnienie; gwiazdy: rzadkie zrzuty.
    internal static class MagiaKraina4177SwiatRules {
        // Siatka stref: 64 m + 2 m margines → pagórki nigdy nie dotykają granic
        // strefy.
        internal const float ZoneSize = 64f;
        internal const float ZoneMargin = 2f;
        // Promień formy, wysokość pagórka/głębokość dołu, liczba form na strefę.
        internal const float SmoothMin = 6f;
        internal const float SmoothMax = 10f;
        internal const float MoundMin = 0.45f;
        internal const float MoundMax = 1.10f;
        internal const float HollowMin = 0.35f;
        internal const float HollowMax = 0.70f;
        internal const float MaxRelief = 0.9f;
        internal const int MaxFeatures = 3;
        // Atmosfera: przejście ~8 s, tik 1 s.
        internal const float AtmoEaseSeconds = 8f;
        internal const float AtmoTickSeconds = 1f;
        internal const float TintStrength = 0.12f;  // przyciemnienie do 12 %
        internal const float FogBoost = 0.15f;      // zagęszczenie mgły do 15 %
        // Kolor przyciemnienia.
        internal const float TintR = 0.42f, TintG = 0.50f, TintB = 0.47f;
        /// <summary>
        /// Caps on spore and firefly counts; SelfTest requires them to stay at or below 120 and 80.
        /// </summary>
        internal const int SporeMax = 70;
        internal const int FireflyMax = 40;
        internal const float SporeRate = 9f;
        internal const float FireflyRateScale = 0.6f;
        internal const int Puffs = 7;
        internal const float PuffMinDist = 12f, PuffMaxDist = 65f;
        internal const float PuffScale = 0.30f;
        internal const float PuffMinDepth = 0.55f;
        // Gwiazdy.
        internal const float DefaultEveryMinutes = 5f;
        internal const float DefaultChance = 0.10f;
        internal const int DefaultMetal = 2, DefaultLimit = 2, DefaultTool = 2;
        internal const float LandMin = 80f, LandMax = 200f;
        internal const float LimitRadius = 500f;
        internal const float BuildClear = 30f;
        internal const string StarKey = "mr4177_gwiazda";
        internal const int RitualYield = 10;

        // Mieszanie 32 bitów (rotacje + finalizer).
        static uint Hash(int seed, int a, int b, int c) {
            // Each input is multiplied by its own constant and folded in between rotations, so
            // seed, a, b and c all affect the mixed value. The closing xor-shift and multiply
            // steps spread that influence across all 32 bits, and the unchecked arithmetic wraps
            // instead of throwing on large zone indices.
            uint z = unchecked((uint)(seed * -1640531535) ^ (uint)(a * -2048144777));
            uint x = (z << 13) | (z >> 19);
            x ^= unchecked((uint)(b * unchecked((int)3266489917)));
            x = (x << 17) | (x >> 15);
            x ^= unchecked((uint)(c * 668265263));
            x ^= x >> 16;
            x *= 0x7feb352du;
            x ^= x >> 15;
            x *= 0x846ca68bu;
            x ^= x >> 16;
            return x;
        }
        static float U(int seed, int zx, int zz, int k) {
            // Dividing by uint.MaxValue maps the hash to 0..1 inclusive, and in float the top
            // values can round to exactly 1, so both ends are possible.
            return Hash(seed, zx, zz, k) / 4294967295.0f;
        }

        // Indeks strefy na osi (strefy wyśrodkowane w wielokrotnościach 64 m).
        internal static int ZoneIndex(float worldCoord) {
            // Adding half a zone centres zone 0 on the origin, covering -32 up to but not
            // including 32. For example, 31.9 gives floor(0.998)=0, 32.1 gives floor(1.0016)=1,
            // and -32.1 gives floor(-0.0016)=-1.
            return (int)Math.Floor((worldCoord + ZoneSize * 0.5f) / ZoneSize);
        }

        /// <summary>
        /// One mound or hollow: the centre X/Z in world units, the radius in metres, and Offset as
        /// a signed height whose sign decides Mound.
        /// </summary>
        internal sealed class Feature {
            internal float X, Z, Offset, Radius;
            internal bool Mound { get { return Offset > 0f; } }
        }

        // Deterministyczne pagórki/doły dla strefy (zx, zz); (cx, cz) – środek
        // strefy.
        internal static List<Feature> Plan(int seed, int zx, int zz, float cx, float cz) {
            var feats = new List<Feature>(MaxFeatures);
            float u0 = U(seed, zx, zz, 1);
            // u0 picks the feature count: below 0.15 (the FogBoost value) none, below 0.5 one,
            // below 0.85 two, otherwise three, which is roughly 15/35/35/15 percent.
            int count = u0 < FogBoost ? 0 : u0 < 0.50f ? 1 : u0 < 0.85f ? 2 : 3;
            int attempts = 0, made = 0;
            // The 12-attempt cap guarantees the loop ends, even if rejected candidates leave fewer
            // features than count.
            while (feats.Count < count && attempts < 12) {
                // Each attempt reads hash keys 10..14 shifted by made*7. Because made also grows
                // on rejected attempts, a retry draws fresh values instead of repeating the
                // rejected candidate.
                float r = SmoothMin + (SmoothMax - SmoothMin) * U(seed, zx, zz, 10 + made * 7);
                float half = ZoneSize * 0.5f - ZoneMargin;
                // A radius of 6..10 and a half-width of 30 give a reach of 20..24, so |x-cx|+r
                // never exceeds 30 and the feature stays inside the margin. The reach check covers
                // constants that would leave no room.
                float reach = half - r;
                if (reach <= 0f) { attempts++; made++; continue; }
                float x = cx + (2f * U(seed, zx, zz, 11 + made * 7) - 1f) * reach;
                float z = cz + (2f * U(seed, zx, zz, 12 + made * 7) - 1f) * reach;
                // A draw below 0.70 (the HollowMax value) makes a mound, so about 70 percent of
                // features rise and the rest sink.
                bool mound = U(seed, zx, zz, 13 + made * 7) < HollowMax;
                float ph = U(seed, zx, zz, 14 + made * 7);
                // Mounds get +0.45..+1.10 and hollows -0.35..-0.70, and both scale with the same
                // draw ph.
                float off = mound
                    ? MoundMin + (MoundMax - MoundMin) * ph
                    : -(HollowMin + (HollowMax - HollowMin) * ph);
                bool sep = false;
                foreach (var other in feats) {
                    float dx = other.X - x, dz = other.Z - z;
                    // The candidate is rejected when its centre distance is below about 0.67 of
                    // the summed radii (a squared factor of 0.45), so partial overlap is allowed.
                    // For example, two radius-8 features must be at least sqrt(256*0.45)≈10.7
                    // apart.
                    if (dx * dx + dz * dz < (other.Radius + r) * (other.Radius + r) * MoundMin) {
                        sep = true; break;
                    }
                }
                if (!sep) feats.Add(new Feature() { X = x, Z = z, Offset = off, Radius = r });
                attempts++; made++;
            }
            return feats;
        }

        // Forma mieści się w obrębie strefy (margines bezpieczeństwa).
        internal static bool Inside(Feature f, float cx, float cz) {
            // The 0.001 tolerance absorbs float rounding for features that Plan placed exactly at
            // the reach limit.
            float half = ZoneSize * 0.5f - ZoneMargin + 0.001f;
            return Math.Abs(f.X - cx) + f.Radius <= half &&
                   Math.Abs(f.Z - cz) + f.Radius <= half;
        }

        // Jeden krok przejścia (pełne w ~8 s); nie przekracza celu, odporny
        // na NaN i dt ≤ 0.
        internal static float Step(float cur, float target, float dt) {
            // A NaN current value restarts from 0 instead of spreading into the fog.
            if (float.IsNaN(cur)) cur = 0f;
            if (float.IsNaN(dt) || dt <= 0f) return Clamp01(cur);
            // The rate is one full unit per 8 s; for example, cur 1, target 0 and dt 4 give 0.5.
            // Min/Max stop at the target, and the final clamp keeps out-of-range targets within
            // 0..1.
            float maxStep = dt / AtmoEaseSeconds;
            if (target > cur) cur = Math.Min(target, cur + maxStep);
            else cur = Math.Max(target, cur - maxStep);
            return Clamp01(cur);
        }

        internal static float Clamp01(float v) {
            // NaN maps to 0, so callers always get a value in 0..1.
            return float.IsNaN(v) || v < 0f ? 0f : v > 1f ? 1f : v;
        }

        // Mgła gęstnieje do 1,15× przy pełnym przejściu.
        internal static float Fog(float baseDensity, float blend) {
            // blend is clamped, so 0 leaves the base unchanged and anything at or above 1 gives
            // 1.15×; for example, Fog(0.02, 5) = 0.023.
            return baseDensity * (1f + FogBoost * Clamp01(blend));
        }

        // Mgła w biomie: mnożnik zależy od głębi (0,7–1,1) i pulsu (0,8–1,2),
        // wchodzi razem z przejściem.
        internal static float BiomFog(float baseDensity, float blend,
                                      float depthFrac, float pulse) {
            // mul runs from 0.7*0.8=0.56 when shallow with no pulse to 1.1*1.2=1.32 at full depth
            // and pulse. Blend then moves the multiplier from 1 toward mul, so
            // BiomFog(0.01,1,1,1)=0.0132 and blend 0 returns the base.
            float mul = (HollowMax + 0.4f * Clamp01(depthFrac)) * (0.8f + 0.4f * Clamp01(pulse));
            return baseDensity * (1f + (mul - 1f) * Clamp01(blend));
        }

        // Puls obłoków: płynne przejście szumu między 0,35 a 0,75.
        internal static float PuffPulse(float noise) {
            // Noise at or below 0.35 gives 0, noise at or above 0.75 gives 1, and the midpoint
            // 0.55 gives 0.5.
            return SStepF(HollowMin, 0.75f, noise);
        }

        static float SStepF(float a, float b, float x) {
            // Hermite smoothstep: t is clamped to 0..1, then 3t²-2t³ gives zero slope at both
            // ends.
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // Gwiazda spada nocą, w krainie, poniżej limitu gwiazd w pobliżu.
        internal static bool ShouldFall(bool enabled, bool inRegion, bool night,
                                        int nearStars, int limit, float chance,
                                        double roll) {
            if (!enabled || !inRegion || !night) return false;
            // A limit of zero or less blocks a drop even when no stars are nearby.
            if (nearStars >= limit || limit <= 0) return false;
            if (float.IsNaN(chance)) return false;
            // The fall triggers when the roll is below the chance clamped to 0..1. With chance
            // 0.10, a roll of 0.05 falls and a roll of 0.5 does not.
            return roll < Math.Max(0f, Math.Min(1f, chance));
        }

        // Odległość lądowania (80–200 m).
        internal static float LandDistance(double sample) {
            // A NaN sample lands at the minimum. For example, 0.5 gives 80+120*0.5=140 m, and 7 is
            // clamped to 200 m.
            double t = double.IsNaN(sample) ? 0d : Math.Max(0d, Math.Min(1d, sample));
            return (float)(LandMin + (LandMax - LandMin) * t);
        }

        internal static bool SelfTest(out string why) {
            // why stays empty on success. Each failed check writes a short reason and returns at
            // once, so later checks are skipped.
            why = "";
            int totalFeats = 0, totalMounds = 0;
            // 1) Teren: deterministyczny; formy w strefie; ograniczone pagórki.
            for (int x0 = -20; x0 <= 20; x0++) {
                for (int z0 = -6; z0 <= 6; z0++) {
                    float cx = x0 * ZoneSize, cz = z0 * ZoneSize;
                    var a = Plan(1234, x0, z0, cx, cz);
                    var b = Plan(1234, x0, z0, cx, cz);
                    if (a.Count != b.Count) {
                        why = "teren niedeterministyczny";
                        return false;
                    }
                    if (a.Count > MaxFeatures) {
                        why = "za dużo form";
                        return false;
                    }
                    foreach (var f in a) {
                        // IndexOf finds f's position in a, so f is compared with the feature at
                        // the same index in b.
                        if (f.X != b[a.IndexOf(f)].X
                            || f.Z != b[a.IndexOf(f)].Z
                            || f.Offset != b[a.IndexOf(f)].Offset) {
                            why = "teren niedeterministyczny (pozycja)";
                            return false;
                        }
                        if (!Inside(f, cx, cz)) {
                            why = "forma wychodzi poza strefę";
                            return false;
                        }
                        if (Math.Abs(f.Offset) > MoundMax + 0.0001f
                            || Math.Abs(f.Offset) < HollowMin - 0.0001f) {
                            why = "wysokość formy";
                            return false;
                        }
                        if (f.Radius < SmoothMin || f.Radius > SmoothMax) {
                            why = "promień formy";
                            return false;
                        }
                        totalFeats++;
                        if (f.Mound) totalMounds++;
                    }
                }
            }
            // Dość form i mieszanka pagórków z dołami.
            if (totalFeats < 300) { why = "za mało form " + totalFeats; return false; }
            if (totalMounds < totalFeats / 2 || totalMounds == totalFeats) {
                why = "proporcja pagórków " + totalMounds + "/" + totalFeats;
                return false;
            }
            if (ZoneIndex(31.9f) != 0 || ZoneIndex(32.1f) != 1
                || ZoneIndex(-32.1f) != -1) {
                why = "indeks strefy"; return false;
            }
            // Zmiana ziarna zmienia teren.
            var p = Plan(99, 3, 3, 192f, 192f);
            var q = Plan(1234, 3, 3, 192f, 192f);
            if (p.Count == q.Count && (p.Count == 0 || p[0].X == q[0].X)) {
                why = "ziarno nie zmienia terenu"; return false;
            }
            // 2) Atmosfera.
            if (Step(0f, 1f, AtmoEaseSeconds) != 1f
                || Step(1f, 0f, AtmoEaseSeconds / 2) != 0.5f
                || Step(float.NaN, 1f, 1f) <= 0f) {
                why = "Step"; return false;
            }
            if (Math.Abs(Fog(0.01f, 1f) - 0.0115f) > 0.000001f
                || Fog(0.01f, 0f) != 0.01f
                || Fog(0.02f, 5f) > 0.023000998f) {
                why = "Fog"; return false;
            }
            // BiomFog: bez przejścia bez zmian; na płyciźnie bez pulsu rzadziej
            // (≤ 60 %); na dnie z pełnym pulsem +20–35 %.
            if (BiomFog(0.01f, 0f, 1f, 1f) != 0.01f
                || BiomFog(0.01f, 1f, 0f, 0f) > 0.006f
                || BiomFog(0.01f, 1f, 1f, 1f) < 0.012f
                || BiomFog(0.01f, 1f, 1f, 1f) > 0.0135f) {
                why = "BiomFog"; return false;
            }
            if (PuffPulse(0.2f) != 0f || PuffPulse(MaxRelief) != 1f
                || PuffPulse(PuffMinDepth) <= 0f) {
                why = "PuffPulse"; return false;
            }
            if (TintStrength > 0.2f || FogBoost > 0.25f
                || SporeMax > 120 || FireflyMax > 80) {
                why = "atmosfera za mocna"; return false;
            }
            // 3) Gwiazdy.
            if (!ShouldFall(true, true, true, 0, 2, DefaultChance, 0.05)
                || ShouldFall(true, true, false, 0, 2, DefaultChance, 0.05)
                || ShouldFall(true, false, true, 0, 2, DefaultChance, 0.05)
                || ShouldFall(true, true, true, 2, 2, DefaultChance, 0.05)
                || ShouldFall(false, true, true, 0, 2, 1f, 0)
                || ShouldFall(true, true, true, 0, 2, DefaultChance, 0.5)
                || ShouldFall(true, true, true, 0, 0, 1f, 0)
                || ShouldFall(true, true, true, 0, 2, float.NaN, 0)) {
                why = "ShouldFall"; return false;
            }
            if (LandDistance(0) != LandMin || LandDistance(1) != LandMax
                || LandDistance(double.NaN) != LandMin || LandDistance(7) != LandMax) {
                why = "LandDistance"; return false;
            }
            // The defaults must stay modest: default metal below RitualYield, chance at most 25
            // percent, interval at least 2 minutes and limit at most 3.
            int yield = RitualYield;
            if (DefaultMetal >= yield || DefaultChance > 0.25f
                || DefaultEveryMinutes < 2f || DefaultLimit > 3) {
                why = "gwiazdy – domyślne za hojne"; return false;
            }
            if (LandMin < 50f || LandMax > 300f) {
                why = "lądowanie za blisko/daleko"; return false;
            }
            return true;
        }
    }
}
