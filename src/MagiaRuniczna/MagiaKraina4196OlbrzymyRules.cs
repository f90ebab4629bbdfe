/*
 * Maps a creature's ZDO uid to a fixed size. U mixes the user and id numbers into a value in [0,
 * 1), and Scale stretches it over the troll range 1.4–1.6 or the bat range 1–3, returning 0 for
 * any other prefab name. The same inputs always give the same scale, so the value can be
 * recomputed anywhere with the same result. SelfTest runs without a world and checks the ranges,
 * the repeatability, the spread and mean of the results and the bat spawn constants.
 */
using System;

namespace MagiaRuniczna {
    // 0.42.196-T15 – duże moby.
    // Stała, indywidualna wielkość TROLLI i NIETOPERZY w Krainie Jotunów:
    // skala wynika z identyfikatora ZDO stwora i jest zapisywana w jego ZDO.
    internal static class MagiaKraina4196OlbrzymyRules {
        internal const string ZdoKey = "MR4196_skala";
        internal const string Troll = "Troll";
        internal const string Bat = "Bat";
        internal const float TrollMin = 1.4f;
        internal const float TrollMax = 1.6f;
        internal const float BatMin = 1f;
        internal const float BatMax = 3f;
        // Nietoperze: skala 1–3; najwyżej 2 naraz, grupy po 1–2.
        internal const int BatMaxSpawned = 2;
        internal const int BatGroupMin = 1;
        internal const int BatGroupMax = 2;
        internal const float BatInterval = 600f;
        internal const float BatChance = 20f;
        internal const float BatDistance = 40f;

        internal static float Scale(string prefab, long user, uint id) {
            float min, max;
            if (prefab == Troll) {
                min = TrollMin;
                max = TrollMax;
            } else if (prefab == Bat) {
                min = BatMin;
                max = BatMax;
            } else {
                return 0f;
            }
            // A linear map of U onto the range. A troll with U = 0.5 gets 1.4 + 0.2 × 0.5 = 1.5,
            // and a bat with U = 0.25 gets 1 + 2 × 0.25 = 1.5.
            return min + (max - min) * U(user, id);
        }

        internal static float U(long user, uint id) {
            // Multiplication and addition bind tighter than ^, so this is (user × constant) xor
            // (id + constant). unchecked lets the products wrap instead of throwing.
            long h = unchecked(user * -7046029254386353131L ^ id + 7146057691288625177L);
            long x = unchecked((h ^ (long)((ulong)h >> 33)) * -49064778989728563L);
            long y = unchecked((x ^ (long)((ulong)x >> 33)) * -4265267296055464877L);
            // The final shift keeps the top 24 bits, and dividing by 2^24 = 16777216 gives a float
            // in [0, 1) that single precision holds exactly, so U never returns 1.
            return (float)((ulong)(y ^ (long)((ulong)y >> 33)) >> 40) / 16777216f;
        }

        // Autotest (bez świata): zakresy, stałość, rozkład, liczby nietoperzy.
        internal static bool SelfTest(out string why) {
            why = null;
            if (Scale("Boar", 1L, 1u) != 0f || Scale("", 1L, 1u) != 0f || Scale(null, 1L, 1u) != 0f) {
                why = "inne stwory bez skali";
                return false;
            }
            // Minimums start at 9 and maximums at 0, so the first sample replaces them.
            float mi = 9f, ma = 0f, km = 9f, kb = 0f, acc = 0f;
            int n = 4000;
            for (int i = 0; i < n; i++) {
                long u = 123456789L + i * 7919L;
                uint id = (uint)(i * 31 + 5);
                float a = Scale(Troll, u, id);
                float b = Scale(Bat, u, id);
                if (a != Scale(Troll, u, id) || b != Scale(Bat, u, id)) {
                    why = "skala niepowtarzalna";
                    return false;
                }
                if (a < 1.4f || a > 1.6f || b < 1f || b > 3f) {
                    why = "skala poza zakresem " + a + "/" + b;
                    return false;
                }
                mi = Math.Min(mi, a);
                ma = Math.Max(ma, a);
                km = Math.Min(km, b);
                kb = Math.Max(kb, b);
                acc += b;
            }
            // Over 4000 samples, the troll spread must reach 0.18 of its 0.2 range and the bat
            // spread 1.9 of its 2.
            if (ma - mi < 0.18f || kb - km < 1.9f) {
                why = "skala nie pokrywa zakresu";
                return false;
            }
            float mean = acc / n;
            // A uniform U puts the bat mean at the range midpoint, 2. A mean more than 0.06 away
            // counts as skewed.
            if (Math.Abs(mean - 2f) > 0.06f) {
                why = "rozkład nierówny " + mean;
                return false;
            }
            int cap = BatMaxSpawned;
            int grp = BatGroupMax;
            float iv = BatInterval, ch = BatChance;
            // These are sanity bounds on the bat spawn constants: a cap of 1–3, a group maximum
            // not above the cap, an interval of at least 300 and a chance in (0, 30].
            if (cap < 1 || cap > 3 || grp < BatGroupMin || grp > cap || iv < 300f || ch <= 0f || ch > 30f) {
                why = "liczby nietoperzy";
                return false;
            }
            return true;
        }
    }
}
