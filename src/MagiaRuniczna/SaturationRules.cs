/*
 * Holds the saturation math for six rune kinds. Each kind has a reference energy E_ref parsed from
 * a comma list, and its cost is linear up to E_ref and grows as a power beyond it. Power inverts
 * that cost by bisection, and the file also provides a display cap, shot charge and threshold
 * checks. Every entry point cleans its inputs first, so NaN, infinity, negatives and huge values
 * become 0, defaults or the 1e5 Limit instead of propagating.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    // 0.42.564 — pojemność użytkowa substancji (refaktor na nasycenie).
    // Tu żyją wzory i stałe nasycania; to tylko czysta matematyka, łatwa do samotestu.
    internal static class SaturationRules
    {
        internal const string ErefKey = "NasycanieErefV1";      // "30,30,30,27,50,8"
        internal const string ExponentKey = "NasycanieWykladnikV1";
        internal const int Kinds = 6;
        internal const int Kenaz = 0, Tiwaz = 1, Sowilo = 2, Laguz = 3, Thurisaz = 4, Hagalaz = 5;
        // Domyślne E_ref to wartości z planu v2 rozdz. 6.
        internal const string DefaultEref = "30,30,30,27,50,8";
        internal const float DefaultExponent = 2f;
        internal const float MinExponent = 1.05f;
        internal const float MaxExponent = 6f;
        internal const float Limit = 1e5f;
        internal const float VisualMult = 3f;

        // Format pozycyjny "30,30,...": brak wpisu, zły znak, wartość ≤ 0
        // oddaje domyślny E_ref; twardo przycinane do Limit.
        internal static float[] ParseEref(string text)
        {
            var e = new float[Kinds];
            // A null text splits into one empty part, so every position takes its default. Parts
            // after the sixth are ignored.
            var parts = (text ?? "").Split(',');
            for (int i = 0; i < Kinds; i++)
            {
                float v;
                // Each position is judged on its own. For "1,x,,-4,0" only the first value is kept
                // and the rest take defaults, giving 1, 30, 30, 27, 50, 8.
                if (i < parts.Length
                    && float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f)
                    e[i] = v > Limit ? Limit : v;
                else
                    e[i] = DefaultErefs[i];
            }
            return e;
        }

        // Wykładnik: > 1, przycinany do [MinExponent, MaxExponent]; zły — domyślny 2.
        internal static float Exponent(float k)
        {
            // A k at or below 1 is rejected and becomes 2, while 1.01 passes this test and is then
            // raised to MinExponent 1.05.
            if (float.IsNaN(k) || float.IsInfinity(k) || k <= 1f) return DefaultExponent;
            return k < MinExponent ? MinExponent : k > MaxExponent ? MaxExponent : k;
        }

        // Czyszczenie wejścia (NaN/ujemne → 0).
        private static float Clean(float v)
        {
            // Positive infinity is clamped to Limit by the second test, while negative infinity
            // falls to 0.
            return float.IsNaN(v) || v <= 0f ? 0f : (v > Limit ? Limit : v);
        }
        // Mianownik Eref nie może być zerem ani NaN.
        private static float ErefOf(float eref)
        {
            // A bad E_ref becomes 1 rather than 0, so the division by r in Cost and Power stays
            // defined.
            return (float.IsNaN(eref) || float.IsInfinity(eref) || eref <= 0f) ? 1f
                 : (eref > Limit ? Limit : eref);
        }

        // Koszt: do E_ref liniowy (dziś identyczny), powyżej
        // E + Eref×u^k, u = (E−Eref)/Eref. Monotoniczny, obcięty do
        // Limit; NaN nie przechodzi.
        internal static float Cost(float power, float eref, float exponent)
        {
            float e = Clean(power);
            float r = ErefOf(eref);
            float k = Exponent(exponent);
            // At or below E_ref the cost is the power itself.
            if (e <= r) return e;
            float u = (e - r) / r;
            // At E_ref 30 and k 2, power 60 gives u = 1 and a cost of 60 + 30×1 = 90. Power 90
            // gives u = 2 and a cost of 90 + 30×4 = 210.
            float cost = e + r * (float)Math.Pow((double)u, (double)k);
            return float.IsNaN(cost) || float.IsInfinity(cost) || cost > Limit ? Limit : cost;
        }

        // Odwrotność kosztu (bisekcja): siła, którą daje energia.
        internal static float Power(float energy, float eref, float exponent)
        {
            float e = Clean(energy);
            float r = ErefOf(eref);
            float k = Exponent(exponent);
            if (e <= r) return e;
            // Since cost = r(1+u) + r·u^k, the value energy/r − 1 equals u + u^k. The loop solves
            // for u, and the method returns r(1+u).
            float target = (e - r) / r;
            // target is a valid upper bound because u + u^k ≥ u for u ≥ 0, and 50 halvings shrink
            // the interval below float precision. Energy 90 at E_ref 30 gives target 2, u = 1 and
            // power 60.
            double lo = 0d, hi = target;
            for (int i = 0; i < 50; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (mid + Math.Pow(mid, (double)k) > target) hi = mid;
                else lo = mid;
            }
            float power = r * (1f + (float)(0.5 * (lo + hi)));
            // Holds the result between E_ref and the energy itself; a NaN result becomes E_ref.
            return float.IsNaN(power) || power < r ? r : (power > e ? e : power);
        }

        // Wygląd bąbla: min(E, VisualMult × E_ref). Tylko odczyt do widoku.
        internal static float Visual(float energy, float eref)
        {
            float e = Clean(energy);
            float cap = VisualMult * ErefOf(eref);
            return e < cap ? e : cap;
        }

        // Ładunek kuli: nadwyżka siły ponad koszt bazowy na jeden ładunek.
        internal static float ShotCharge(float power, float baseCost, float perCharge)
        {
            float p = Clean(power);
            float b = Clean(baseCost);
            // The negated comparison also rejects a NaN perCharge, and power at or below the base
            // gives no charge. For example, power 30, base 6 and 9 per charge give 24/9 ≈ 2.67.
            if (!(perCharge > 0f) || float.IsNaN(perCharge) || float.IsInfinity(perCharge) || p <= b) return 0f;
            float charge = (p - b) / perCharge;
            return float.IsNaN(charge) || float.IsInfinity(charge) ? 0f : charge;
        }

        // Wystrzał: siła ≥ koszt bazowy.
        internal static bool CanFire(float power, float baseCost)
        {
            // The 0.0001 tolerance lets a power equal to the base cost within float error still
            // fire.
            return Clean(power) >= Clean(baseCost) - 0.0001f;
        }

        // Poziom po progu: siła ≥ próg podnosi do toLevel, nigdy w dół.
        internal static int ThresholdLevel(float power, float threshold, int level, int toLevel)
        {
            // Returns toLevel only when it is above the current level, so meeting the threshold
            // never lowers the level.
            return Clean(power) >= Clean(threshold) - 0.0001f && toLevel > level ? toLevel : level;
        }

        /// <summary>
        /// Keeps no check count and leaves detail null when all checks pass.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            if (Power(30f, 30f, 2f) != 30f || Power(10f, 30f, 2f) != 10f
                || Cost(30f, 30f, 2f) != 30f || Cost(0f, 30f, 2f) != 0f)
                if (fail == null) fail = "do E_ref liniowo (dokładnie dzisiejsze liczby)";
            if (Math.Abs(Cost(60f, 30f, 2f) - 90f) > 0.001f || Math.Abs(Cost(90f, 30f, 2f) - 210f) > 0.001f
                || Math.Abs(Cost(120f, 30f, 2f) - 390f) > 0.001f)
                if (fail == null) fail = "koszt: 2×E_ref kosztuje 3×, 3× kosztuje 7×, 4× kosztuje 13×";
            if (Math.Abs(Power(90f, 30f, 2f) - 60f) > 0.01f || Math.Abs(Power(210f, 30f, 2f) - 90f) > 0.01f)
                if (fail == null) fail = "odwrotność kosztu";
            if (Power(float.NaN, 30f, 2f) != 0f || Power(1e30f, 30f, 2f) > Limit
                || Cost(float.PositiveInfinity, 30f, 2f) > Limit)
                if (fail == null) fail = "NaN i 1e30 obcięte";
            if (Visual(500f, 30f) != 90f || Visual(40f, 30f) != 40f)
                if (fail == null) fail = "wygląd: min(E, 3×E_ref)";
            var def = ParseEref(DefaultEref);
            var bad = ParseEref("1,x,,-4,0");
            if (def[0] != 30f || def[3] != 27f || def[4] != 50f || def[5] != 8f
                || bad[0] != 1f || bad[1] != 30f || bad[3] != 27f || bad[4] != 50f || bad[5] != 8f)
                if (fail == null) fail = "parser E_ref: zły wpis = domyślny";
            if (Exponent(1f) != 2f || Exponent(float.NaN) != 2f || Exponent(1.01f) != MinExponent
                || Exponent(99f) != 6f || Exponent(3f) != 3f)
                if (fail == null) fail = "wykładnik > 1";
            if (ShotCharge(30f, 6f, 9f) != 2.6666667f || ShotCharge(3f, 6f, 9f) != 0f || ShotCharge(30f, 6f, 0f) != 0f
                || ShotCharge(float.NaN, 6f, 9f) != 0f || !CanFire(6f, 6f) || CanFire(5f, 6f))
                if (fail == null) fail = "ładunek kuli z siły i warunek wystrzału";
            detail = fail;
            return fail == null;
        }

        /// <summary>
        /// Per-position fallback for ParseEref, with the same values as DefaultEref.
        /// </summary>
        private static readonly float[] DefaultErefs = new float[] { 30f, 30f, 30f, 27f, 50f, 8f };
    }
}
