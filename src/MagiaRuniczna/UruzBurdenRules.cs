namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły przeliczania nadwyżki obciążenia na Y/s: aktywne przy włączonym kluczu, włączonym
    /// obciążeniu i zakresie nie niższym od progu.
    /// </summary>
    internal static class UruzBurdenRules
    {
        internal const string OnKey = "UruzObciazenieV1";
        /// <summary>Nadwyżka dająca 1 Y/s przy mnożniku 1.</summary>
        internal const float ExcessPerY = 50f;
        internal const string Id = "uruz:ciezar";

        /// <summary>Czy reguła działa: klucz + obciążenie + zakres co najmniej scopeThreshold.</summary>
        internal static bool Active(bool key, int scope, int scopeThreshold, bool burdenOn)
        {
            // A threshold equal to scope still counts as active.
            return key && burdenOn && scope >= scopeThreshold;
        }

        /// <summary>Y/s z nadwyżki; zła lub niedodatnia nadwyżka daje 0, zły lub niedodatni mnożnik liczy się jako 1.</summary>
        internal static float YPerSec(float excess, float mul)
        {
            // NaN, infinite or non-positive excess is treated as no excess.
            if (float.IsNaN(excess) || float.IsInfinity(excess) || excess <= 0f) return 0f;
            float m = (float.IsNaN(mul) || float.IsInfinity(mul) || mul <= 0f) ? 1f : mul;
            // Example: excess 64 with mul 1 gives 64 / 50 = 1.28 Y/s; excess 100 with mul 0.7
            // gives 1.4.
            return (excess / ExcessPerY) * m;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int n = 0;
            // Counts every check but keeps only the first failing description.
            void T(bool ok, string what)
            {
                n++;
                if (!ok && bad == null) bad = what;
            }
            T(System.Math.Abs(YPerSec(ExcessPerY, 1f) - 1f) < 1e-6f, "50 nadwyżki = 1 Y/s");
            T(System.Math.Abs(YPerSec(100f, 1f) - 2f) < 1e-6f, "100 nadwyżki = 2 Y/s");
            T(System.Math.Abs(YPerSec(25f, 1f) - 0.5f) < 1e-6f, "25 nadwyżki = 0,5 Y/s");
            T(System.Math.Abs(YPerSec(64f, 1f) - 1.28f) < 1e-5f, "64 nadwyżki = 1,28 Y/s");
            T(System.Math.Abs(YPerSec(100f, 0.7f) - 1.4f) < 1e-5f, "więź Eihwaz ×0,7 zostaje");
            T(YPerSec(0f, 1f) == 0f && YPerSec(-5f, 1f) == 0f && YPerSec(float.NaN, 1f) == 0f
                && YPerSec(float.PositiveInfinity, 1f) == 0f, "zła nadwyżka = 0");
            T(System.Math.Abs(YPerSec(ExcessPerY, float.NaN) - 1f) < 1e-6f
                && System.Math.Abs(YPerSec(ExcessPerY, 0f) - 1f) < 1e-6f, "zły mnożnik = 1");
            T(Active(true, 5, 5, true) && Active(true, 6, 5, true), "zakres 5 i 6 włączone");
            T(!Active(true, 4, 5, true) && !Active(true, 0, 5, true), "zakres poniżej 5 wyłączone");
            T(!Active(false, 5, 5, true), "klucz wyłączony = wyłączone");
            T(!Active(true, 5, 5, false), "bez obciążeń = wyłączone");
            detail = bad == null ? "OK (" + n + ")" : "BŁĄD: " + bad;
            return bad == null;
        }
    }
}
