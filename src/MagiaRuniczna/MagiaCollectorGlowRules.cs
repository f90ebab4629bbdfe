/*
 * Holds the glow-timing rules for the collector together with a self-check. ShouldClear decides
 * when a timed glow has run out, and SelfTest checks both constant flags and two fixed ShouldClear
 * cases.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// Stary wzorzec: poswiata zostawala na stale.
    /// Nowy: poswiata gaszona po chwili.
    /// </summary>
    internal static class MagiaCollectorGlowRules
    {
        internal static bool GlowStaysForever_OLD
        {
            get { return true; }
        }

        internal static float GlowHoldSec_NEW
        {
            get { return 0.35f; }
        }

        internal static bool ShouldClear(float now, float until)
        {
            // An until of zero or less means no timer is set, so the glow is kept. Otherwise it
            // clears only once now is strictly past until.
            return until > 0f && now > until;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!GlowStaysForever_OLD || GlowHoldSec_NEW <= 0f)
            {
                detail = "flags";
                return false;
            }
            // now 1 with until 0.5 must clear, and now 0.2 with until 0.5 must not. If either
            // fails, detail names the failing check.
            if (!ShouldClear(1f, 0.5f) || ShouldClear(0.2f, 0.5f))
            {
                detail = "clear";
                return false;
            }
            detail = "ok789 FAIL-old forever PASS-new timeout";
            return true;
        }
    }
}
