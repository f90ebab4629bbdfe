namespace MagiaRuniczna
{
    // 0.42.215 — ustawa wysokiej magii, blok 10, D-12.
    // Rozbiórka bez zwrotu: z wyłączonym zwrotem nic nie jest oddawane.
    internal static class TeardownRules
    {
        internal const string NoRefundKey = "RozbiorkaZwrotV1";
        internal const string StartKey = "StartPuliZNasycaniaV1";

        // Ile przekazać: tyle, ile dostał, albo nic, gdy zwrot wyłączony.
        // NaN i inne przechodzą bez zmian, gdy zwrot jest włączony.
        internal static float Give(float give, bool noRefund)
        {
            // With refunds enabled the value passes through untouched, including NaN and
            // negatives.
            return noRefund ? 0f : give;
        }

        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            int checks = 0;
            checks++;
            // The negative and fractional values check that no rounding or clamping happens.
            foreach (float g in new[] { 0f, 0.4f, 0.5f, 12f, 300f, 5000f, -3f })
            {
                checks++;
                if (Give(g, false) != g || Give(g, true) != 0f)
                    if (fail == null) fail = "Give: wyłączone = bez zmian, włączone = 0 (" + g + ")";
            }
            checks++;
            if (!float.IsNaN(Give(float.NaN, false)) || Give(float.NaN, true) != 0f)
                if (fail == null) fail = "Give: NaN przechodzi bez zmian przy zwrocie, 0 bez zwrotu";
            detail = fail == null
                ? "rozbiórka bez zwrotu (" + checks + " sprawdzeń)"
                : fail;
            return fail == null;
        }
    }
}
