/*
 * Holds the numeric rules for rune visual effects and checks them in one self-test. Quality levels
 * scale particle counts. Hop distances and incoming network events are filtered by kind, finite
 * coordinates, range and a per-second rate. A hold-E charge value is mapped onto the whiteness,
 * spike count, spin, size and shake of the effect. The methods are pure functions, except RateOk,
 * which updates a rate window the caller owns and passes by reference. SelfTest calls each rule
 * with fixed inputs and reports only the first rule that fails.
 */
using System;

namespace MagiaRuniczna
{
    // Reguły efektów run — osobno, żeby dało się je sprawdzić autotestem.
    internal static class MagiaRuneFxRules
    {
        /// <summary>
        /// Levels are ordered Off &lt; Low &lt; High, and ClampLevel relies on that order, so any
        /// other value folds onto one of these three.
        /// </summary>
        internal const int Off  = 0;
        internal const int Low  = 1;
        internal const int High = 2;
        internal const int DefaultLevel = High;
        internal const string LevelKey = "EfektyRunPoziomV1";

        internal const float CullMeters = 70f;

        // Sus runy Eihwaz.
        internal const float HopMin = 4f;
        /// <summary>
        /// Both ends are inclusive: IsHop accepts 4 and 60 m but rejects 3.9 and 61.
        /// </summary>
        internal const float HopMax = 60f;

        // Zdarzenie z sieci.
        internal const int KindPush  = 1;
        /// <summary>
        /// The kinds form the contiguous range 1..KindMax. RpcOk rejects anything outside it, so
        /// adding a kind also means raising KindMax.
        /// </summary>
        internal const int KindShell = 2;
        internal const int KindArrive= 3;
        internal const int KindMax   = 3;
        internal const float RpcReach     = 150f;
        internal const int   RpcPerSecond = 12;

        /// <summary>
        /// Values below Off become Off and values above High become High, so -3 gives Off and 99
        /// gives High.
        /// </summary>
        internal static int ClampLevel(int level)
        {
            if (level < Off) return Off;
            if (level > High) return High;
            return level;
        }

        // Mnożnik poziomu.
        internal static float Mult(int level)
        {
            level = ClampLevel(level);
            if (level == Low) return 0.40f;
            if (level == Off) return 0f;
            return 1f;
        }

        // Ile cząstek wyemitować przy danym poziomie; co najmniej 1, gdy bazowo coś jest.
        internal static int Count(int baseCount, int level)
        {
            // The result is rounded, not truncated, and floored at 1 when there is any base count.
            // Count(10, Low) is round(4.0) = 4, and Count(1, Low) is round(0.4) = 0, which is
            // raised to 1. Off or a base count of 0 or less gives 0.
            float m = Mult(level);
            if (m <= 0f || baseCount <= 0) return 0;
            return Math.Max(1, (int)Math.Round(baseCount * m));
        }

        internal static bool Finite(float v) { return !Single.IsNaN(v) && !Single.IsInfinity(v); }

        internal static bool IsHop(float meters)
        {
            return Finite(meters) && meters >= HopMin && meters <= HopMax;
        }

        // Czy zdarzenie z sieci jest takie, na które wypada reagować: rodzaj, skończone liczby,
        // odległość od gracza i rozpiętość między punktami (najwyżej 80 m na oś).
        internal static bool RpcOk(int kind, float ax, float ay, float az, float bx, float by, float bz, float distToMe)
        {
            // The checks run cheapest first, and any single failure rejects the event: kind, then
            // finite coordinates, then a finite distance within RpcReach, then the span between
            // the two points.
            if (kind < KindPush || kind > KindMax) return false;
            if (!Finite(ax) || !Finite(ay) || !Finite(az) || !Finite(bx) || !Finite(by) || !Finite(bz)) return false;
            if (!Finite(distToMe) || distToMe > RpcReach) return false;
            // The span is tested per axis, not as a true distance. A 500 m gap on x fails, while
            // 80 m on every axis at once (about 139 m diagonally) still passes.
            if (Math.Abs(bx - ax) > 80f || Math.Abs(by - ay) > 80f
                || Math.Abs(bz - az) > 80f) return false;
            return true;
        }

        // Najwyżej RpcPerSecond zdarzeń na sekundę. Zwraca czy zdarzenie przepuścić, i zużywa miejsce w oknie.
        internal static bool RateOk(ref float windowStart, ref int count, float now)
        {
            // A new window starts once a full second has passed since windowStart, or when now is
            // earlier than windowStart (the clock went backwards), and the count resets.
            if (now - windowStart >= 1f || now < windowStart)
            {
                windowStart = now;
                count = 0;
            }
            // A rejected call does not use a slot. Only accepted events raise count, so the 13th
            // call within one window is refused.
            if (count >= RpcPerSecond) return false;
            count++;
            return true;
        }

        // ---------- Ładunek trzymania E ----------
        // charge: do 1 pełny ładunek K = clamp(charge), powyżej nadwyżka rośnie coraz wolniej.

        internal const string ChargeKey = "EfektyLadowaniaRunV1";

        internal static float ChargeK(float charge)
        {
            // NaN, infinity and non-positive values all count as no charge. Charge above 1 is
            // clamped here, and the part beyond 1 feeds ChargeExtra instead.
            if (!Finite(charge) || charge <= 0f) return 0f;
            return charge < 1f ? charge : 1f;
        }

        internal static float ChargeExtra(float charge)
        {
            if (!Finite(charge) || charge <= 1f) return 0f;
            float x = charge - 1f;
            // The excess x maps to x/(1+x), which grows more and more slowly toward 1 and never
            // reaches it. Charge 2 gives 0.5, and charge 50 gives 0.98.
            return x / (1f + x);
        }

        internal static float ChargeWhite(float charge)
        {
            float k = ChargeK(charge);
            // A full charge gives 0.7. Charge 50 gives 0.7 + 0.3·0.98 = 0.994, and the clamp keeps
            // the result at or below 1.
            float v = 0.7f * k * k + 0.3f * ChargeExtra(charge);
            return v > 1f ? 1f : v;
        }

        internal static int Spikes(float charge)
        {
            // This gives 1 spike at zero charge and 5 at full. Charge 0.5 gives 1 + floor(2.0001)
            // = 3. The small addend keeps a product that float rounding leaves just under a whole
            // number from losing a spike.
            return 1 + (int)Math.Floor(ChargeK(charge) * 4f + 0.0001f);
        }

        internal static float SpikeSpin(float charge)
        {
            // Spin runs from 3 at zero charge to 28 at full charge, and overcharge adds up to
            // nearly 10 more.
            return 3f + 25f * ChargeK(charge) + 10f * ChargeExtra(charge);
        }

        internal static float BallSize(float charge)
        {
            // Size runs from 0.10 at zero charge to 0.36 at full charge, and overcharge approaches
            // 0.48.
            return 0.10f + 0.26f * ChargeK(charge) + 0.12f * ChargeExtra(charge);
        }

        internal static float BallShake(float charge)
        {
            // Shake is 0 without charge and grows with the square of the clamped charge to 0.035,
            // plus up to 0.02 from overcharge.
            return 0.035f * ChargeK(charge) * ChargeK(charge) + 0.02f * ChargeExtra(charge);
        }


        // ---------- autotest ----------
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            // T records only the first failing label, so later failures are still evaluated but
            // not reported.
            Action<bool, string> T = (ok, what) => { if (!ok && fail == null) fail = what; };

            T(true, "");

            // Poziomy efektów: mnożnik, liczba cząstek, zakres.
            T(Mult(Off) == 0f && Mult(Low) == 0.40f && Mult(High) == 1f && Mult(99) == 1f && Mult(-3) == 0f,
              "mnożnik poziomu");
            T(Count(10, Off) == 0 && Count(10, Low) == 4 && Count(10, High) == 10
              && Count(1, Low) == 1 && Count(0, High) == 0,
              "liczba cząstek wg poziomu");

            // Sus runy.
            T(!IsHop(3.9f) && IsHop(4f) && IsHop(60f) && !IsHop(61f) && !IsHop(Single.NaN), "sus: 4–60 m");

            // Zdarzenie z sieci: rodzaj, liczby, zasięg.
            T(RpcOk(KindPush, 0f, 0f, 0f, 5f, 0f, 5f, 20f) && !RpcOk(0, 0f, 0f, 0f, 0f, 0f, 0f, 1f)
              && !RpcOk(KindMax + 1, 0f, 0f, 0f, 0f, 0f, 0f, 1f)
              && !RpcOk(KindPush, Single.NaN, 0f, 0f, 0f, 0f, 0f, 1f)
              && !RpcOk(KindPush, 0f, 0f, 0f, 0f, 0f, 0f, RpcReach + 1f)
              && !RpcOk(KindPush, 0f, 0f, 0f, 500f, 0f, 0f, 1f),
              "zdarzenie z sieci: rodzaj, liczby, zasięg");

            // Ograniczenie liczby zdarzeń na sekundę.
            float ws = 0f;
            int rc = 0;
            bool stays = true;
            // All 12 calls at time 0.5 fall in the window that starts at 0, so each passes. A call
            // at 0.6 finds the count full. A call at 1.6 is 1.6 s past the start, so it opens a
            // new window and passes.
            for (int i = 0; i < RpcPerSecond; i++) stays = stays & RateOk(ref ws, ref rc, 0.5f);
            T(stays && !RateOk(ref ws, ref rc, 0.6f) && RateOk(ref ws, ref rc, 1.6f),
              "limit zdarzeń na sekundę");

            // Ładunek trzymania E.
            T(ChargeK(-1f) == 0f && ChargeK(0.5f) == 0.5f && ChargeK(3f) == 1f
              && ChargeExtra(1f) == 0f && Math.Abs(ChargeExtra(2f) - 0.5f) < 1e-5f,
              "ładunek 0–1 i nadwyżka");
            T(ChargeWhite(0f) == 0f && ChargeWhite(0.5f) < ChargeWhite(1f)
              && Math.Abs(ChargeWhite(1f) - 0.7f) < 1e-5f && ChargeWhite(50f) > 0.95f,
              "bielenie rośnie z ładunkiem");
            T(Spikes(0f) == 1 && Spikes(0.5f) == 3 && Spikes(1f) == 5 && Spikes(9f) == 5
              && SpikeSpin(1f) > SpikeSpin(0.2f) * 3f,
              "Thurisaz: kolce 1–5 i rozpęd");
            T(BallSize(1f) > BallSize(0.2f) * 2f && BallShake(0f) == 0f && BallShake(1f) > BallShake(0.5f),
              "Kenaz: kula rośnie i drży");

            // On success, detail holds a fixed summary. On failure, it holds the label of the
            // first failed check.
            detail = fail == null
                ? "efekty run: poziomy, liczby cząstek, sus, zdarzenia z sieci"
                : "BŁĄD: " + fail;
            return fail == null;
        }
    }
}
