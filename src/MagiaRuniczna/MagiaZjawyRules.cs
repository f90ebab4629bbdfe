/*
 * Holds the tuning values and pure, static decision functions for two apparitions: the Ulv, placed
 * on a slope with a peak to flee towards, and the giant, which walks a straight path over deep
 * water. Terrain height, mountain, building and line-of-sight tests come in as callbacks, so no
 * method reads engine state and the self tests can drive them with simple lambdas. The methods
 * fall into four groups. Chance rolls are Dusk, TimeWeight, Roll, GapOk and ClampDayChance. Place
 * searches are UlvPick, UlvPick580, UlvPeak, GiantPick and FarFromShore. Rechecks are UlvValidate
 * and GiantValidate. Time-to-position functions are UlvLeap, GiantAt, GiantBob, GiantRetreat and
 * GiantSinkAt.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaZjawyRules
    {
        // Zjawy Ulva i Olbrzyma.
        internal const string UlvPrefab = "MR_ZjawaUlv";
        internal const string GiantPrefab = "MR_ZjawaOlbrzym";

        internal const string UlvOnKey = "ZjawaUlvV1";
        internal const string UlvChanceKey = "ZjawaUlvSzansaV1";
        internal const string GiantOnKey = "ZjawaOlbrzymV1";
        internal const string GiantChanceKey = "ZjawaOlbrzymSzansaV1";

        internal const string ZStart = "mr_zj_s";
        internal const string ZSpot = "mr_zj_p";
        internal const string ZPeak = "mr_zj_k";
        internal const string ZFlee = "mr_zj_f";
        internal const string ZDir = "mr_zj_d";
        internal const string ZSeed = "mr_zj_r";

        internal const float CheckEvery = 60f;

        // Ulv.
        internal const string UlvBase = "Fenring";
        internal const float UlvScale = 2f;
        internal const float UlvMinDist = 80f;
        internal const float UlvMaxDist = 150f;
        // Ucieczka, gdy gracz podejdzie bliżej niż 45 m.
        internal const float UlvFleeNear = 45f;
        internal const float UlvAimDeg = 5f;
        internal const float UlvAimSec = 2f;
        internal const float UlvAimRange = 50f;
        internal const float UlvApproachSpeed = 3f;
        internal const float UlvApproachSec = 2f;
        internal const float UlvApproachRange = 50f;
        internal const float UlvWatchMax = 150f;
        internal const float UlvLeapLen = 14f;
        internal const float UlvLeapSec = 0.9f;
        internal const float UlvLeapArc = 3.2f;
        internal const float UlvFleeMax = 220f;

        // Miejsce.
        internal const float UlvPeakMin = 250f;
        internal const float UlvPeakMax = 600f;
        internal const float UlvPeakAboveWater = 90f;
        internal const float UlvPeakAboveSpot = 15f;
        // Minimalna wietrzność (odstęp od średniej wysokości w promieniu 6 m) i margines wokół bazy.
        internal const float UlvRidgeMin = 1.5f;
        internal const float UlvRidgeProbe = 6f;
        internal const float UlvBaseClear = 40f;
        internal const float UlvTrunkClear = 1.5f;

        // Losowanie.
        internal const float UlvDefaultChance = 3f;
        internal const float UlvDayWeight = 0.25f;
        internal const double UlvWorldGap = 1200d;
        internal const double UlvPlayerGap = 2700d;
        internal const float UlvLife = 300f;

        // Olbrzym.
        internal const string GiantBase = "Troll";
        internal const float GiantScale = 14f;
        internal const float GiantSink = 28f;
        internal const float GiantMinDist = 200f;
        internal const float GiantMaxDist = 240f;
        internal const float GiantVanishNear = 130f;
        internal const float GiantSpeed = 2f;
        internal const float GiantHalfPath = 150f;
        internal const float GiantDeep = 12f;
        internal const float GiantShoreClear = 350f;
        internal const float GiantFogSec = 6f;
        internal const float GiantSinkDepth = 70f;
        internal const float GiantHintRange = 900f;

        /// <summary>
        /// Maps r linearly onto min..max after clamping it to 0..1; a NaN r counts as 0.5, so
        /// NextGap(6, 15, NaN) gives 10.5, and r = 2 gives 15.
        /// </summary>
        internal static float NextGap(float min, float max, double r)
        {
            return min + (max - min) * (float)Math.Max(0d, Math.Min(1d, double.IsNaN(r) ? 0.5 : r));
        }

        // Natężenie błyskawicy w sekundach od jej początku.
        internal static float FlashAt(float s)
        {
            // Piecewise curve over FlashLen (0.35 s): full 1 for 0.08 s, a dip to 0.15, then 0.8
            // (UlvGrowlPitch) until 0.24 s. After that it falls linearly to 0 over the last 0.11
            // s, so at 0.24 the fade starts exactly at 0.8.
            if (!Finite(s) || s < 0f || s > FlashLen) return 0f;
            if (s < 0.08f) return 1f;
            if (s < 0.15f) return 0.15f;
            if (s < 0.24f) return UlvGrowlPitch;
            return UlvGrowlPitch * (FlashLen - s) / 0.11f;
        }

        // Czy burza Olbrzyma może przejąć prognozę (tylko w 700 m).
        internal static bool StormMayForce(string current, bool ours) { return string.IsNullOrEmpty(current) || (ours && current == GiantStormEnv); }
        internal static bool StormWanted(float dist, bool alive) { return alive && Finite(dist) && dist <= GiantStormRange; }
        /// <summary>
        /// Any change of day counts, including a day number that goes backwards.
        /// </summary>
        internal static bool DayRollDue(long lastDay, long day) { return day != lastDay; }
        /// <summary>
        /// Limits the per-day chance to 0..DayChanceMax (20); NaN or infinity falls back to
        /// DayDefaultChance rather than to a bound.
        /// </summary>
        internal static float ClampDayChance(float v) { return Finite(v) ? Math.Max(0f, Math.Min(DayChanceMax, v)) : DayDefaultChance; }
        internal const float DayDefaultChance = 3f;
        internal const float DayChanceMax = 20f;
        internal const double GiantWorldGap = 2400d;
        internal const double GiantPlayerGap = 5400d;
        internal const float GiantLife = 300f;

        internal static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// The inclusive window 0.7..0.8 of the day fraction; the self test uses GiantStormWind
        /// (0.75) only as a value inside it.
        /// </summary>
        internal static bool Dusk(float dayFraction)
        {
            return dayFraction >= 0.7f && dayFraction <= 0.8f;
        }

        /// <summary>
        /// Night or dusk gives full weight; otherwise the chance is scaled by UlvDayWeight (0.25).
        /// </summary>
        internal static float TimeWeight(bool night, bool dusk)
        {
            return night || dusk ? 1f : UlvDayWeight;
        }

        /// <summary>
        /// rnd is compared as a fraction against a percentage. With chance 3 and weight 1 a roll
        /// passes when rnd &lt; 0.03; with daytime weight 0.25 it needs rnd &lt; 0.0075. A zero,
        /// negative or non-finite chance never passes, and a negative weight is treated as 0.
        /// </summary>
        internal static bool Roll(float chancePct, float weight, double rnd)
        {
            return Finite(chancePct) && chancePct > 0f && rnd * 100d < chancePct * Math.Max(0f, weight);
        }

        internal static bool GapOk(double last, double now, double gap)
        {
            // A last time of zero or less means nothing happened yet and passes. A now earlier
            // than last (clock reset) also passes instead of blocking forever.
            return last <= 0d || now < last || now - last >= gap;
        }

        internal static bool StormFor(int ver, float wind, string env, bool serverStorm)
        {
            // At ver 2 or above (AskVersion is 2) the storm is computed from wind and environment
            // name; below that the serverStorm flag is used as given. A null env becomes an empty
            // string.
            return ver >= 2 ? Storm(wind, env ?? "") : serverStorm;
        }

        internal static bool Storm(float wind, string env)
        {
            // The match is case-insensitive substring matching, so any environment name containing
            // "storm" or "thunder" counts. Wind at or above GiantStormWind also counts even with a
            // clear name: Storm(0.8, "Rain") is true.
            string e = (env ?? "").ToLowerInvariant();
            return e.Contains("storm") || e.Contains("thunder") || (Finite(wind) && wind >= GiantStormWind);
        }

        /// <summary>
        /// Horizontal distance in the X/Z plane only; heights are ignored.
        /// </summary>
        internal static float Dist(float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // Widoczność: teren na linii wzroku musi leżeć co najmniej 1 m pod nią.
        internal static bool Sight(float px, float pz, float eye, float sx, float sz, float top,
            Func<float, float, float> h)
        {
            // Samples the 23 interior points of the segment from the eye to the target top; both
            // endpoints are skipped, so terrain at the target itself never blocks. The sight line
            // rises or falls linearly between eye and top, and each sample must have terrain at
            // least 1 m below it.
            const int steps = 24;
            for (int i = 1; i < steps; i++)
            {
                float t = (float)i / steps;
                float x = px + (sx - px) * t, z = pz + (sz - pz) * t;
                float y = eye + (top - eye) * t;
                if (h(x, z) > y - 1f) return false;
            }
            return true;
        }

        /// <summary>
        /// Height at the point minus the mean of 8 samples on a 6 m ring, one every 45°. Crests
        /// give a positive value and hollows a negative one. On any planar slope the ring mean
        /// equals the centre height, so the result is about 0; the self tests rely on this with
        /// linear terrain.
        /// </summary>
        internal static float Ridge(float x, float z, Func<float, float, float> h)
        {
            float sum = 0f;
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4.0;
                sum += h(x + (float)Math.Cos(a) * UlvRidgeProbe, z + (float)Math.Sin(a) * UlvRidgeProbe);
            }
            return h(x, z) - sum / 8f;
        }

        // Szczyt grani na kierunku gracz -> miejsce.
        internal static bool UlvPeak(float sx, float sz, float px, float pz, float water,
            Func<float, float, float> h, bool force, out float kx, out float kz)
        {
            // Outputs default to the spot itself so they hold a defined value even when nothing is
            // found.
            kx = sx; kz = sz;
            float baseH = h(sx, sz);
            float best = float.MinValue;
            bool found = false;
            float dx = sx - px, dz = sz - pz;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // If the spot lies on the player, the away direction falls back to +X to avoid
            // dividing by zero.
            if (len < .001f) { dx = 1f; dz = 0f; len = 1f; }
            dx /= len; dz /= len;
            // Radii 250, 350, 450 and 600 m; the second reuses GiantShoreClear's value.
            float[] rs = { UlvPeakMin, GiantShoreClear, 450f, UlvPeakMax };
            for (int i = 0; i < 16; i++)
            {
                double a = i * Math.PI / 8.0;
                float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                foreach (float d in rs)
                {
                    float x = sx + cos * d, z = sz + sin * d;
                    float hh = h(x, z);
                    if (!Finite(hh)) continue;
                    // Without force a candidate must be at least 90 m above water and 15 m above
                    // the spot; with force any finite height is accepted.
                    if (!force && (hh < water + UlvPeakAboveWater || hh < baseH + UlvPeakAboveSpot)) continue;
                    // Height plus up to 30 m of bonus for pointing away from the player, so a
                    // slightly lower peak behind the spot beats a higher one towards the player.
                    float score = hh + 30f * (cos * dx + sin * dz);
                    if (score > best) { best = score; kx = x; kz = z; found = true; }
                }
            }
            return found;
        }

        // Miejsce w 80..150 m od gracza, pod grań widoczną z gracza.
        internal static bool UlvPick(float px, float pz, float water, Func<float, float, float> h,
            Func<float, float, bool> mountain, Func<float, float, bool> builtNear,
            double startAngle, bool force,
            out float sx, out float sz, out float kx, out float kz)
        {
            // Scans 32 directions, one every 11.25° starting at startAngle, at four radii. Each
            // place must be dry, in the mountains and on a crest unless forced, clear of
            // buildings, visible from eye height 1.7 m, and have a reachable peak. The best score
            // of ridge plus 2% of height wins.
            sx = sz = kx = kz = 0f;
            float eye = h(px, pz) + 1.7f;
            float best = float.MinValue;
            bool found = false;
            float[] rs = { 85f, 100f, 125f, 145f };
            for (int i = 0; i < 32; i++)
            {
                double a = startAngle + i * Math.PI / 16.0;
                float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                foreach (float d in rs)
                {
                    float x = px + cos * d, z = pz + sin * d;
                    float hh = h(x, z);
                    if (!Finite(hh) || hh < water + 2f) continue;
                    if (!force && (mountain == null || !mountain(x, z))) continue;
                    float ridge = Ridge(x, z, h);
                    if (!force && ridge < UlvRidgeMin) continue;
                    if (builtNear != null && builtNear(x, z)) continue;
                    float kX, kZ;
                    // The target top is 2.5 m above the ground, so a place only counts if
                    // something standing there would show above the terrain.
                    if (!Sight(px, pz, eye, x, z, hh + 2.5f, h)) continue;
                    if (!UlvPeak(x, z, px, pz, water, h, force, out kX, out kZ)) continue;
                    float s = ridge + hh * .02f;
                    if (s > best) { best = s; sx = x; sz = z; kx = kX; kz = kZ; found = true; }
                }
                // Once a place is found, the search stops after at least 8 directions, a quarter
                // circle from startAngle, instead of covering the full circle.
                if (found && i >= 7) break;
            }
            return found;
        }

        internal static float UlvFleeDist(float sx, float sz, float kx, float kz)
        {
            // The flee run goes towards the peak but never further than UlvFleeMax (220 m).
            return Math.Min(Dist(sx, sz, kx, kz), UlvFleeMax);
        }

        internal static int UlvLeaps(float fleeDist)
        {
            // At least one leap even for a zero distance. For example 100 m needs ceil(100 / 14) =
            // 8 leaps.
            return Math.Max(1, (int)Math.Ceiling(fleeDist / UlvLeapLen));
        }

        internal static float UlvFleeTotal(float fleeDist)
        {
            // For the maximum 220 m this is ceil(220 / 14) = 16 leaps × 0.9 s = 14.4 s, which
            // EndAfter uses.
            return UlvLeaps(fleeDist) * UlvLeapSec;
        }

        /// <summary>
        /// Turns time since the flee started into a position. Each leap covers an equal share of
        /// the flee distance, and arc is a parabolic height that is 0 at both ends of a leap. It
        /// returns true and pins the end point once every leap is done.
        /// </summary>
        internal static bool UlvLeap(float sx, float sz, float kx, float kz, float t,
            out float x, out float z, out float arc, out int leap)
        {
            float fleeDist = UlvFleeDist(sx, sz, kx, kz);
            int leaps = UlvLeaps(fleeDist);
            float step = fleeDist / leaps;
            float dist = Dist(sx, sz, kx, kz);
            // With spot and peak in the same place the direction falls back to +X.
            float dx = dist > .001f ? (kx - sx) / dist : 1f;
            float dz = dist > .001f ? (kz - sz) / dist : 0f;
            if (!Finite(t) || t < 0f) t = 0f;
            leap = (int)Math.Floor(t / UlvLeapSec);
            if (leap >= leaps)
            {
                // Clamps to the final point so a late call never overshoots; leap is reported as
                // the count of leaps.
                x = sx + dx * fleeDist; z = sz + dz * fleeDist; arc = 0f; leap = leaps;
                return true;
            }
            // Worked example: spot (0,0), peak (100,0) gives 8 leaps of 12.5 m. At t = 0.45, leap
            // 0 has u = 0.5, so x = 6.25 and arc = 4 × 3.2 × 0.25 = 3.2, the top of the jump.
            float u = t / UlvLeapSec - leap;
            float traveled = (leap + u) * step;
            x = sx + dx * traveled; z = sz + dz * traveled;
            arc = 4f * UlvLeapArc * u * (1f - u);
            return false;
        }

        internal static bool UlvShouldFlee(float dist, float aimDeg, float aimHeld,
            float approach, float approachHeld)
        {
            // Ucieczka poniżej 45 m; w 50 m także przy celowaniu (≤5° przez 2 s)
            // albo marszu ku zjawie (≥3 m/s przez 2 s).
            return (Finite(dist) && dist < UlvFleeNear)
                || (dist < UlvAimRange && Finite(aimDeg) && aimDeg <= UlvAimDeg && aimHeld >= UlvAimSec)
                || (dist < UlvAimRange && Finite(approach) && approach >= UlvApproachSpeed && approachHeld >= UlvApproachSec);
        }

        internal static string UlvValidate(bool havePos, float px, float pz, float sx, float sz,
            float kx, float kz, float water, Func<float, float, float> h, Func<float, float, bool> mountain,
            bool force)
        {
            // Returns null when the place is acceptable, otherwise a short reason text. The
            // distance bands checked here are wider than the pick ranges: spot 70..160 m from the
            // player and peak 230..620 m from the spot.
            if (!havePos) return "brak pozycji gracza";
            float d = Dist(px, pz, sx, sz);
            if (d < GiantSinkDepth || d > 160f) return "miejsce nie 80–150 m od gracza";
            float k = Dist(sx, sz, kx, kz);
            if (k < 230f || k > 620f) return "szczyt nie 250–600 m od miejsca";
            // Without a height callback only the distance checks run.
            if (h == null) return null;
            if (h(sx, sz) < water + 2f) return "miejsce pod wodą";
            // A null mountain callback lets the place pass, unlike the pick methods, which reject
            // every place when it is null and force is off.
            if (!force && mountain != null && !mountain(sx, sz)) return "miejsce poza górami";
            return null;
        }

        internal const string UlvDayChanceKey = "ZjawaUlvSzansaNaDzienV1";
        internal const string GiantDayChanceKey = "ZjawaOlbrzymSzansaNaDzienV1";
        internal const string KeyUlvDay = "mr_zjawa_ulv_d";
        internal const string KeyGiantDay = "mr_zjawa_olb_d";

        internal const int AskVersion = 2;
        internal const float UlvShakeGap = 4f;

        // Olbrzym: cykle marszu z pauzami, cofanie się, burza, błyskawice.
        internal const float GiantCycle = 45f;
        internal const float GiantPauseSec = 9f;
        internal const float GiantPauseChance = 0.45f;

        // Cofanie się, gdy gracz podchodzi.
        internal const float GiantKeepDist = 190f;
        internal const float GiantRetreatMax = 60f;

        // Burza — prognoza lokalna.
        internal const float GiantStormWind = 0.75f;
        internal const float GiantStormRange = 700f;
        internal const string GiantStormEnv = "ThunderStorm";
        // Mgła wokół olbrzyma.
        internal const float GiantMistRadius = 60f, GiantMistSize = 40f, GiantMistRate = 40f;
        internal const int GiantMistMax = 420;
        internal const float GiantVeilRadius = 55f, GiantVeilSize = 55f, GiantVeilRate = 30f;
        internal const float GiantVeilHeight = 30f;
        internal const int GiantVeilMax = 320;

        // Błyskawice.
        internal const float FlashMin = 6f, FlashMax = 15f;
        internal const float FlashLen = 0.35f, FlashIntensity = 6f, FlashRange = 260f;

        // Odgłosy olbrzyma.
        internal static readonly string[] GiantCallSfx = { "sfx_troll_idle", "sfx_gjall_idle", "sfx_serpent_idle", "sfx_troll_alerted" };
        internal const float GiantCallMin = 25f, GiantCallMax = 55f;
        internal const float GiantCallPitch = .45f, GiantCallRange = 900f;

        // Odgłosy Ulva.
        internal static readonly string[] UlvGrowlSfx = { "sfx_fenring_idle", "sfx_fenring_alerted", "sfx_wolf_idle", "sfx_wolf_alerted" };
        internal const float UlvGrowlGap = 8f, UlvGrowlPitch = .8f, UlvGrowlRange = 250f;

        internal const float SoundDefaultVolume = .6f;

        // Kolor sylwetki olbrzyma.
        internal const float GiantSilR = .07f, GiantSilG = .075f, GiantSilB = .085f;

        // Czas trwania.
        internal static float GiantDuration
        {
            // 150 s at 2 m/s covers the 300 m path that GiantPick and GiantValidate check for
            // depth.
            get { return 150f; }
        }

        internal const float GiantDefaultChance = 2f;
        internal const float UlvHintRange = 250f;
        internal const float UlvHintFresh = 30f;

        internal const float UlvFrontBonus = 6f;

        /// <summary>
        /// Deterministic hash of seed and index. It mixes them with multiplications and xor-shifts
        /// in unchecked int arithmetic, keeps the low 24 bits, and divides by 2^24, so the result
        /// lies in [0, 1). The same inputs always give the same value on every machine.
        /// </summary>
        internal static float Hash01(int seed, int n)
        {
            int v = (seed * unchecked((int)0x9E3779B1)) ^ ((n + 1) * unchecked((int)0x85EBCA77));
            v = (v ^ (int)((uint)v >> 15)) * unchecked((int)0x85EBCA6B);
            return (float)((uint)((v ^ (int)((uint)v >> 13)) & 0x00FFFFFF)) / 16777216f;
        }

        // Pauza w cyklu marszu.
        internal static bool GiantPauseCycle(int seed, int c)
        {
            // Cycle 0 never pauses, so the giant always starts moving. The index c*3+1 keeps pause
            // draws apart from the depth draws at c*3+2 in GiantBob.
            return c > 0 && Hash01(seed, c * 3 + 1) < GiantPauseChance;
        }

        internal static bool GiantPaused(float t, int seed)
        {
            if (!Finite(t) || t < 0f) return false;
            // The pause takes the first GiantPauseSec (9 s) of a chosen 45 s cycle.
            int c = (int)(t / GiantCycle);
            return GiantPauseCycle(seed, c) && (t - c * GiantCycle) < GiantPauseSec;
        }

        // Czas trwania marszu (bez pauz).
        internal static float GiantWalkTime(float t, int seed)
        {
            // Subtracts each chosen cycle's pause from elapsed time. A pause still in progress
            // counts only its elapsed part. Example at t = 100: cycles 1 and 2 each remove at most
            // 9 s, and cycle 2 has run 10 s, so both remove the full 9 s if chosen. The c < 1000
            // bound caps the loop for huge t.
            if (!Finite(t) || t <= 0f) return 0f;
            float walk = t;
            int cycles = (int)(t / GiantCycle);
            for (int c = 1; c <= cycles && c < 1000; c++)
                if (GiantPauseCycle(seed, c)) walk -= Math.Min(GiantPauseSec, t - c * GiantCycle);
            return Math.Max(0f, walk);
        }

        // Zanurzanie i wynurzanie w wodzie.
        internal static float GiantBob(float t, int seed)
        {
            // Each 45 s cycle dips and rises once along a raised-cosine shape: 0 at the cycle
            // start and full depth mid-cycle. Depth is 28 × (0.25 + 0.7 × hash), so it lies
            // between 7 m and just under 26.6 m and changes from cycle to cycle.
            if (!Finite(t) || t < 0f) return 0f;
            int c = (int)(t / GiantCycle);
            float frac = (t - c * GiantCycle) / GiantCycle;
            float depth = GiantSink * (UlvDayWeight + .7f * Hash01(seed, c * 3 + 2));
            float phase = (float)(.5 - .5 * Math.Cos(2 * Math.PI * frac));
            return depth * phase;
        }

        // Cofanie się, gdy gracz podchodzi bliżej niż 190 m.
        internal static float GiantRetreat(float playerDist)
        {
            // The retreat grows by 0.8 m for each metre the player is inside 190 m, capped at 60
            // m. At 150 m that is 32 m; at 300 m it is 0.
            if (!Finite(playerDist)) return 0f;
            return Math.Max(0f, Math.Min(GiantRetreatMax, (GiantKeepDist - playerDist) * UlvGrowlPitch));
        }

        internal static float GiantRetreatSink(float playerDist)
        {
            // The fraction of the 60 m band the player has entered, times 28 × 0.8 = 22.4 m. At
            // 160 m that is 0.5 × 22.4 = 11.2 m of extra sinking.
            if (!Finite(playerDist)) return 0f;
            return Math.Max(0f, Math.Min(1f, (GiantKeepDist - playerDist) / GiantRetreatMax)) * GiantSink * UlvGrowlPitch;
        }

        // Zanurzanie po zniknięciu.
        internal static float GiantSinkAt(float sinceVanish)
        {
            // Linear sink to GiantSinkDepth (70 m) over the 6 s fog time, then it holds there;
            // times of zero or less give 0.
            if (!Finite(sinceVanish) || sinceVanish <= 0f) return 0f;
            return Math.Min(1f, sinceVanish / GiantFogSec) * GiantSinkDepth;
        }

        internal static string GiantValidate(bool havePos, float px, float pz, float ox, float oz,
            float dx, float dz, float water, Func<float, float, float> h, bool force)
        {
            // The direction must be close to unit length, strictly between 0.9 and 1.1. The path
            // midpoint, 150 m along it, must be 185..255 m from the player. Seven evenly spaced
            // samples over the 300 m path must be 12 m below the water, or 3 m when forced.
            if (!havePos) return "brak pozycji gracza";
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len <= UlvLeapSec || len >= 1.1f) return "zły kierunek";
            float targetX = ox + dx * GiantHalfPath, targetZ = oz + dz * GiantHalfPath;
            float dist = Dist(px, pz, targetX, targetZ);
            if (dist < 185f || dist > 255f) return "droga nie 200–240 m od gracza";
            if (h == null) return null;
            float need = force ? 3f : GiantDeep;
            for (int i = 0; i <= 6; i++)
            {
                float t = (float)i / 6f;
                float x = ox + dx * 2f * GiantHalfPath * t, z = oz + dz * 2f * GiantHalfPath * t;
                if (h(x, z) > water - need) return "droga nie po głębokiej wodzie";
            }
            return null;
        }

        // Miejsce spawnu olbrzyma — w wodzie, z dala od lądu w każdą stronę.
        internal static bool FarFromShore(float px, float pz, float water, Func<float, float, float> h)
        {
            // Every sample on rings at 150, 250 and 350 m in 16 directions must be finite and at
            // least 2 m under the water level. The first shallow or invalid sample ends the test.
            float[] rs = { GiantHalfPath, 250f, GiantShoreClear };
            for (int i = 0; i < 16; i++)
            {
                double a = i * Math.PI / 8.0;
                float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                foreach (float d in rs)
                {
                    float hh = h(px + cos * d, pz + sin * d);
                    if (!Finite(hh) || hh > water - 2f) return false;
                }
            }
            // The centre is checked last; a NaN height there fails because the comparison is
            // false.
            return h(px, pz) <= water - 2f;
        }

        // Droga w poprzek kierunku do gracza, środkiem 200..240 m od niego, po głębokiej wodzie.
        internal static bool GiantPick(float px, float pz, float water, Func<float, float, float> h,
            double startAngle, bool force,
            out float ox, out float oz, out float dx, out float dz)
        {
            // Tries 12 directions at 30° steps from startAngle, with path centres 220, 205 and 235
            // m from the player. Each centre has two candidate paths running perpendicular to the
            // player direction. The first path whose 16 samples are all deep enough is returned
            // unscored, so the order of directions, radii and sides decides the result.
            ox = oz = 0f; dx = 1f; dz = 0f;
            float need = force ? 3f : GiantDeep;
            float[] ks = { UlvFleeMax, 205f, 235f };
            for (int i = 0; i < 12; i++)
            {
                double a = startAngle + i * Math.PI / 6.0;
                float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                foreach (float k in ks)
                {
                    float cx = px + cos * k, cz = pz + sin * k;
                    // Lewo/prawo względem kierunku do gracza.
                    for (int side = 0; side < 2; side++)
                    {
                        // The two perpendicular unit vectors to (cos, sin). The path starts 150 m
                        // behind the centre so that it runs through it.
                        float tdx = side == 0 ? -sin : sin, tdz = side == 0 ? cos : -cos;
                        float startX = cx - tdx * GiantHalfPath, startZ = cz - tdz * GiantHalfPath;
                        bool deepPath = true;
                        for (int s = 0; s <= 15 && deepPath; s++)
                        {
                            float t = (float)s / 15f;
                            float x = startX + tdx * 2f * GiantHalfPath * t, z = startZ + tdz * 2f * GiantHalfPath * t;
                            float hh = h(x, z);
                            if (!Finite(hh) || hh > water - need) deepPath = false;
                        }
                        if (!deepPath) continue;
                        ox = startX; oz = startZ; dx = tdx; dz = tdz; return true;
                    }
                }
            }
            return false;
        }

        internal static void GiantAt(float ox, float oz, float dx, float dz, float t, out float x, out float z)
        {
            // Time is clamped to 0..GiantDuration and speed is a fixed 2 m/s. The end point is
            // therefore 300 m along the direction, which equals 2 × GiantHalfPath, and the
            // midpoint is reached at 75 s.
            if (!Finite(t) || t < 0f) t = 0f;
            if (t > GiantDuration) t = GiantDuration;
            x = ox + dx * 2f * t;
            z = oz + dz * 2f * t;
        }

        internal static float LifeFor(bool giant)
        {
            return giant ? GiantLife : UlvLife;
        }

        internal static double EndAfter(bool giant)
        {
            // The giant ends 150 + 6 + 20 = 176 s after start. The Ulv ends 150 + 14.4 + 20 =
            // 184.4 s after start, using the longest possible flee.
            return giant
                ? GiantDuration + GiantFogSec + 20d
                : UlvWatchMax + UlvFleeTotal(UlvFleeMax) + 20d;
        }

        // Miejsce Ulva 80–150 m przed graczem, w kierunku, w którym patrzy.
        internal static bool UlvPick580(float px, float pz, float water, Func<float, float, float> h,
            Func<float, float, bool> mountain, Func<float, float, bool> builtNear, Func<float, float, float, bool> los,
            float fx, float fz, bool force,
            out float sx, out float sz, out float kx, out float kz)
        {
            // Works like UlvPick but searches outward from the facing direction, adds 6 × the
            // cosine to facing to the score, and applies an extra los callback. It never rejects a
            // place for a low ridge, so plain slopes qualify; force only zeroes the ridge term.
            sx = sz = kx = kz = 0f;
            float fl = (float)Math.Sqrt(fx * fx + fz * fz);
            // A zero facing vector falls back to +X before normalising.
            if (fl <= .001f) { fx = 1f; fz = 0f; fl = 1f; }
            fx /= fl; fz /= fl;
            float eye = h(px, pz) + 1.7f;
            float best = float.MinValue;
            bool found = false;
            float[] rs = { 85f, 100f, 125f, 145f };
            double facing = Math.Atan2(fz, fx);
            for (int i = 0; i < 32; i++)
            {
                // The angle offset alternates around the facing direction: 0, −1, +1, −2, +2 and
                // so on, one step each 11.25°. Over 32 steps it reaches −16..+15 and covers the
                // full circle, nearest angles first.
                int lag = (i + 1) / 2 * (i % 2 == 0 ? 1 : -1);
                double a = facing + lag * Math.PI / 16.0;
                float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                foreach (float d in rs)
                {
                    float x = px + cos * d, z = pz + sin * d;
                    float hh = h(x, z);
                    if (!Finite(hh) || hh < water + 2f) continue;
                    if (!force && (mountain == null || !mountain(x, z))) continue;
                    float ridge = Ridge(x, z, h);
                    if (force) { ridge = 0f; }
                    if (builtNear != null && builtNear(x, z)) continue;
                    if (!Sight(px, pz, eye, x, z, hh + 2.5f, h)) continue;
                    if (los != null && !los(x, z, hh + 2.5f)) continue;
                    float topX, topZ;
                    if (!UlvPeak(x, z, px, pz, water, h, force, out topX, out topZ)) continue;
                    float dir = (cos * fx + sin * fz);
                    float s = ridge + hh * .02f + 6f * dir;
                    if (s > best) { best = s; sx = x; sz = z; kx = topX; kz = topZ; found = true; }
                }
                // After a find, the search stops once it has covered ±4 steps, that is ±45° of the
                // facing direction.
                if (found && i >= 8) break;
            }
            return found;
        }

        // Drżenie obrazu, gdy gracz patrzy na Ulva: ≤200 m, ≤12°, najwyżej raz na 4 s.
        internal const float UlvLookDeg = 12f, UlvLookRange = 200f, UlvShakeStrength = .5f;
        internal const float UlvShakeRange = 10f;
        /// <summary>
        /// Example: now = 10 and lastShake = 8 gives a 2 s gap, which is below UlvShakeGap (4 s),
        /// so no shake.
        /// </summary>
        internal static bool UlvLookShake(float dist, float angleDeg, float now, float lastShake)
        {
            return Finite(dist) && Finite(angleDeg) && dist <= UlvLookRange && angleDeg <= UlvLookDeg
                && now - lastShake >= UlvShakeGap;
        }

        // Podpowiedź Hugina, gdy Ulv jest w 250 m.
        internal static bool UlvHint(float dist, double ageSec)
        {
            // Ages down to −5 s are accepted so small clock differences do not hide a fresh
            // report; anything older than 30 s is not.
            return Finite(dist) && dist <= UlvHintRange && ageSec >= -5d && ageSec <= UlvHintFresh;
        }

        internal static bool SelfTest580(out string detail)
        {
            // A plane rising 0.2 m per metre in X, with water at 30. Every place is dry and has
            // ridge 0, so only force, facing and sight decide the pick.
            Func<float, float, float> flat = (x, z) => 100f + .2f * x;
            Func<float, float, bool> mtn = (x, z) => true;
            Func<float, float, bool> bld = (x, z) => false;
            float sx, sz, kx, kz;
            // Miejsce na otwartym terenie.
            if (!UlvPick580(0f, 0f, 30f, flat, mtn, bld, null, 1f, 0f, true, out sx, out sz, out kx, out kz))
            { detail = "brak miejsca na otwartym terenie"; return false; }
            float d = Dist(0f, 0f, sx, sz);
            if (d < UlvMinDist || d > UlvMaxDist) { detail = "odległość " + d; return false; }
            if (sx <= 0f || Math.Abs(sz) > sx) { detail = "nie przed graczem (" + sx + ", " + sz + ")"; return false; }
            // Widoczne tylko miejsca za graczem — musi wybrać jedno z nich.
            Func<float, float, float, bool> blocksAhead = (x, z, top) => x < 0f;
            if (!UlvPick580(0f, 0f, 30f, flat, mtn, bld, blocksAhead, 1f, 0f, true, out sx, out sz, out kx, out kz)
                || sx >= 0f) { detail = "zasłonięte miejsce wybrane"; return false; }
            // Bez widoczności nie ma miejsca nawet przy wymuszeniu.
            Func<float, float, float, bool> blockAll = (x, z, top) => false;
            if (UlvPick580(0f, 0f, 30f, flat, mtn, bld, blockAll, 1f, 0f, true, out sx, out sz, out kx, out kz))
            { detail = "siła bez widoczności"; return false; }
            // Bez wymuszenia nie ma miejsca poza górami.
            if (UlvPick580(0f, 0f, 30f, flat, bld, bld, null, 1f, 0f, false, out sx, out sz, out kx, out kz))
            { detail = "bez siły poza górami"; return false; }
            // Drżenie.
            if (!UlvLookShake(150f, 10f, 10f, 0f)
                || UlvLookShake(150f, 20f, 10f, 0f)
                || UlvLookShake(250f, 5f, 10f, 0f)
                || UlvLookShake(150f, 5f, 10f, 8f)
                || UlvLookShake(float.NaN, 5f, 10f, 0f))
            { detail = "drżenie"; return false; }
            if (!UlvHint(120f, 2d) || UlvHint(400f, 2d) || UlvHint(120f, 300d))
            { detail = "Hugin"; return false; }
            // Zanurzanie olbrzyma.
            float maxBob = 0f, minBob = 999f;
            // Samples 0.5 s steps over the full duration with one seed. It checks that the giant
            // surfaces (minimum ≈ 0) and dips deep enough, with the maximum between 14 and 26.88.
            for (float t = 0f; t < GiantDuration; t += .5f)
            {
                float bob = GiantBob(t, 12345);
                if (bob > maxBob) maxBob = bob;
                if (bob < minBob) minBob = bob;
            }
            if (maxBob <= 14f || minBob > .01f || maxBob > 26.88f)
            { detail = "olbrzym – wynurzanie/zanurzanie " + minBob + "–" + maxBob; return false; }
            // Pauzy olbrzyma.
            int pausedSeeds = 0;
            // Counts how many of seeds 1..50 pause at least once in 150 s; at least 20 must do so.
            for (int seed = 1; seed <= 50; seed++)
            {
                bool paused = false;
                for (float t = 0f; t < GiantDuration; t++)
                {
                    if (GiantPaused(t, seed)) { paused = true; break; }
                }
                if (paused) pausedSeeds++;
            }
            if (pausedSeeds < 20 || pausedSeeds > 50)
            { detail = "olbrzym – pauzy " + pausedSeeds; return false; }
            float gwt = GiantWalkTime(100f, 7), gwt2 = GiantWalkTime(120f, 7);
            if (gwt > 100f || gwt2 < gwt || GiantWalkTime(10f, 7) != 10f)
            { detail = "olbrzym – czas marszu"; return false; }
            if (GiantRetreat(300f) != 0f || GiantRetreat(150f) <= 0f
                || GiantRetreat(0f) > GiantRetreatMax
                || GiantRetreatSink(140f) <= 0f)
            { detail = "olbrzym – cofanie"; return false; }
            if (FlashAt(.02f) != 1f || FlashAt(1f) != 0f || FlashAt(.20f) <= .5f
                || NextGap(6f, 15f, 0d) != 6f || NextGap(6f, 15f, 1d) != 15f)
            { detail = "błyskawica/dźwięk/wielkość Ulva"; return false; }
            if (!MagiaZjawyRules.StormMayForce("", false)
                || MagiaZjawyRules.StormMayForce("Crypt", false)
                || !MagiaZjawyRules.StormMayForce(MagiaZjawyRules.GiantStormEnv, true)
                || MagiaZjawyRules.StormMayForce(MagiaZjawyRules.GiantStormEnv, false)
                || !MagiaZjawyRules.StormWanted(500f, true)
                || MagiaZjawyRules.StormWanted(800f, true)
                || MagiaZjawyRules.StormWanted(100f, false))
            { detail = "olbrzym – wielkość/burza"; return false; }
            if (!MagiaZjawyRules.DayRollDue(4L, 5L)
                || MagiaZjawyRules.DayRollDue(5L, 5L)
                || MagiaZjawyRules.ClampDayChance(50f) != MagiaZjawyRules.DayChanceMax
                || MagiaZjawyRules.ClampDayChance(float.NaN) != MagiaZjawyRules.DayDefaultChance)
            { detail = "losowanie na dzień"; return false; }
            // A plane of slope 0.25 with no crest; a non-forced pick must still succeed here,
            // which works only because UlvPick580 does not require a minimum ridge.
            Func<float, float, float> ridge = (x, z) => 120f + UlvDayWeight * x;
            if (!UlvPick580(0f, 0f, 30f, ridge, mtn, bld, null, 1f, 0f, false, out sx, out sz, out kx, out kz))
            { detail = "0.40.706: brak miejsca na stoku (bez grani)"; return false; }
            float ridgeD = Dist(0f, 0f, sx, sz);
            if (ridgeD < UlvMinDist || ridgeD > UlvMaxDist || ridgeD < UlvFleeNear)
            { detail = "0.40.706 odległość " + ridgeD; return false; }
            detail = "olbrzym ×2; miejsce 80–150 m (0.40.706: bez grani/LOS las, ClearTrunk); drżenie ≤12°/≤200 m; Hugin ≤250 m/30 s";
            return true;
        }

        internal static bool SelfTest706(out string detail)
        {
            // Próg ucieczki.
            if (!UlvShouldFlee(44f, 30f, 0f, 0f, 0f)
                || UlvShouldFlee(45f, 30f, 0f, 0f, 0f)
                || UlvShouldFlee(60f, 30f, 0f, 0f, 0f))
            { detail = "próg 45 m"; return false; }
            // Aim or approach alone at 60 m is outside the 50 m range and must not cause flight.
            if (UlvShouldFlee(60f, 3f, 3f, 0f, 0f)
                || UlvShouldFlee(60f, 30f, 0f, 5f, 3f))
            { detail = "cel/marsz poza 50 m"; return false; }
            if (!UlvShouldFlee(49f, 3f, 2.5f, 0f, 0f)
                || !UlvShouldFlee(49f, 30f, 0f, 4f, 2.5f))
            { detail = "cel/marsz w 50 m"; return false; }

            // Miejsce: bez grani, tylko góry, zasłonięte nie liczy się.
            Func<float, float, float> ridge = (x, z) => 120f + UlvDayWeight * x;
            Func<float, float, bool> mtn = (x, z) => true;
            Func<float, float, bool> bld = (x, z) => false;
            float sx, sz, kx, kz;
            if (!UlvPick580(0f, 0f, 30f, ridge, mtn, bld, null, 1f, 0f, false, out sx, out sz, out kx, out kz))
            { detail = "pick bez grani"; return false; }
            if (UlvPick580(0f, 0f, 30f, ridge, bld, bld, null, 1f, 0f, false, out sx, out sz, out kx, out kz))
            { detail = "poza górami"; return false; }
            // A los callback that blocks everything must leave no place even on valid mountain
            // terrain.
            Func<float, float, float, bool> blocks = (x, z, top) => false;
            if (UlvPick580(0f, 0f, 30f, ridge, mtn, bld, blocks, 1f, 0f, false, out sx, out sz, out kx, out kz))
            { detail = "pień blokuje"; return false; }

            detail = "ucieczka 45 m, cel/marsz 50 m, spawn 80–150, bez grani, tylko góry, ClearTrunk";
            return true;
        }

        internal static bool SelfTest(out string detail)
        {
            if (!Dusk(GiantStormWind) || Dusk(.5f)
                || TimeWeight(false, false) != UlvDayWeight || TimeWeight(true, false) != 1f)
                { detail = "zmierzch/noc"; return false; }
            // rnd 0.05 → 5 is not < 3, so false. rnd 0.02 → 2 < 3, so true. With day weight, rnd
            // 0.01 → 1 is not < 0.75, so false.
            if (Roll(3f, 1f, .05) || !Roll(3f, 1f, .02)
                || Roll(0f, 1f, 0d) || Roll(3f, UlvDayWeight, .01))
                { detail = "losowanie"; return false; }
            if (!GapOk(0d, 10d, 100d)
                || GapOk(10d, 50d, 100d)
                || !GapOk(10d, 200d, 100d))
                { detail = "przerwa"; return false; }
            if (!Storm(.2f, GiantStormEnv) || Storm(.3f, "Clear")
                || !Storm(UlvGrowlPitch, "Rain"))
                { detail = "burza"; return false; }
            // Skoki Ulva.
            float ux, uz, uangle;
            int uleaps;
            // 100 m gives 8 leaps. At t = 0.45 the first leap is half done and the arc equals its
            // 3.2 m peak. A very late t must end exactly at x = 100.
            if (UlvLeap(0f, 0f, 100f, 0f, .45f, out ux, out uz, out uangle, out uleaps)
                || uleaps != 0 || Math.Abs(uangle - UlvLeapArc) > .001f || ux <= 0f)
                { detail = "skok"; return false; }
            if (!UlvLeap(0f, 0f, 100f, 0f, 999f, out ux, out uz, out uangle, out uleaps)
                || Math.Abs(ux - 100f) > .001f)
                { detail = "koniec ucieczki"; return false; }
            if (!UlvShouldFlee(40f, 90f, 0f, 0f, 0f) || UlvShouldFlee(90f, 90f, 0f, 0f, 0f)
                || !UlvShouldFlee(48f, 3f, 2.5f, 0f, 0f)
                || !UlvShouldFlee(48f, 90f, 0f, 4f, 2.5f)
                || UlvShouldFlee(70f, 3f, 2.5f, 0f, 0f)
                || UlvShouldFlee(70f, 90f, 0f, 4f, 2.5f))
                { detail = "ucieczka"; return false; }
            // Droga i zanurzanie olbrzyma.
            float gx, gz;
            // With t far past the duration the giant stops at 300 m, and the sink reaches its full
            // 70 m at exactly 6 s.
            GiantAt(0f, 0f, 1f, 0f, 999f, out gx, out gz);
            if (Math.Abs(gx - 300f) > .001f || GiantSinkAt(6f) != GiantSinkDepth || GiantSinkAt(0f) != 0f)
                { detail = "olbrzym droga/zanurzanie"; return false; }
            detail = "zmierzch, losowanie, przerwy, burza, skoki Ulva, ucieczka, droga olbrzyma";
            return true;
        }
    }
}
