/*
 * Pure helpers for gathering a cost bit by bit: Want gives the missing rest, Add grows the
 * collected amount up to the cost, Complete checks it with a small tolerance, and Progress gives a
 * 0..1 fill. Each of them first passes collected through Clean and cost through Cost, so NaN,
 * infinities and negatives never spread into results. SelfTest runs fixed cases and reports the
 * first one that fails.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły zbierania kosztu: ile jeszcze brakuje, ile zebrano (nie ponad koszt), czy koszt jest pełny
    /// i postęp 0..1. Złe liczby (NaN, nieskończoność, ujemne) liczą się jako 0.
    /// </summary>
    internal static class UruzCostRules
    {
        internal const string OnKey = "UruzZPrzeplywuV1";
        /// <summary>
        /// Tolerance for Complete: 9.99995 against a cost of 10 passes, since 9.99995 &gt;= 9.9999.
        /// </summary>
        internal const float Eps = 0.0001f;

        internal static bool Active(bool key, int scope, int scopeThreshold)
        {
            // A scope equal to the threshold counts as active.
            return key && scope >= scopeThreshold;
        }

        internal static float Clean(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
        }

        internal static float Cost(float c)
        {
            return float.IsNaN(c) || float.IsInfinity(c) || c <= 0f ? 0f : c;
        }

        internal static float Want(float collected, float cost)
        {
            // Example: Want(4,10) = 6; Want(12,10) would be -2 and is raised to 0.
            float w = Cost(cost) - Clean(collected);
            return w > 0f ? w : 0f;
        }

        internal static float Add(float collected, float granted, float cost)
        {
            float cap = Cost(cost);
            float soFar = Clean(collected);
            // Bad or non-positive grants leave collected unchanged, but still cut down to the cap:
            // Add(12, NaN, 10) = 10, while Add(9, 5, 10) = 10 through the cap below.
            if (float.IsNaN(granted) || float.IsInfinity(granted) || granted <= 0f)
                return soFar > cap ? cap : soFar;
            float next = soFar + granted;
            return next > cap ? cap : next;
        }

        internal static bool Complete(float collected, float cost)
        {
                  // A zero or bad cost is always complete: Complete(0,0) is true, and so is a NaN
                  // collected value against cost 0, since it cleans to 0.
                  return Clean(collected) >= Cost(cost) - Eps;
        }

        internal static float Progress(float collected, float cost)
        {
            float cap = Cost(cost);
            // With no valid cost, progress reports full, so the bar shows filled instead of
            // dividing by zero.
            if (cap <= 0f) return 1f;
            float f = Clean(collected) / cap;
            return f > 1f ? 1f : f;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int n = 0;
            // Counts every check but keeps only the first failing description; on success detail
            // reads "OK (7)".
            void T(bool ok, string what)
            {
                n++;
                if (!ok && bad == null) bad = what;
            }
            T(Active(true, 5, 5) && Active(true, 6, 5) && !Active(true, 4, 5) && !Active(false, 5, 5),
                "aktywność: klucz i zakres 5");
            T(System.Math.Abs(Want(0f, 10f) - 10f) < 1e-6f && System.Math.Abs(Want(4f, 10f) - 6f) < 1e-6f
                && Want(10f, 10f) == 0f && Want(12f, 10f) == 0f, "prośba = brakująca część kosztu");
            T(Add(0f, 3f, 10f) == 3f && Add(9f, 5f, 10f) == 10f && Add(5f, -1f, 10f) == 5f
                && Add(5f, float.NaN, 10f) == 5f, "zebrane rośnie o przyznane, nie ponad koszt");
            T(Complete(10f, 10f) && Complete(9.99995f, 10f) && !Complete(9.9f, 10f) && Complete(0f, 0f),
                "pełne przy koszcie");
            T(System.Math.Abs(Progress(5f, 10f) - 0.5f) < 1e-6f && Progress(20f, 10f) == 1f
                && Progress(0f, 10f) == 0f && Progress(0f, 0f) == 1f, "pasek 0…1");
            T(Cost(float.NaN) == 0f && Cost(-3f) == 0f && Cost(float.PositiveInfinity) == 0f && Cost(10f) == 10f,
                "zły koszt = 0");
            T(System.Math.Abs(Want(float.NaN, 10f) - 10f) < 1e-6f, "zebrane nie-liczba = 0");
            detail = bad == null ? "OK (" + n + ")" : "BŁĄD: " + bad;
            return bad == null;
        }
    }
}
