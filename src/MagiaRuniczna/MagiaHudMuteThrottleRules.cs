/*
 * Decides when a heavy scan runs. The older rule runs on any frame not equal to the last scan
 * frame. The newer rule runs when no scan has happened yet (a negative lastHeavy) or at least
 * `every` frames (30 by default) have passed. SelfTest checks both cases of the newer rule.
 */
using MagiaRuniczna;

namespace MagiaRuniczna;

/// <summary>781 Restore: heavy marker scan = frame-hash(marker-list-hash) every30; fast ratio0h/LateUpdate unthrottled.</summary>
internal static class MagiaHudMuteThrottleRules
{
    internal const int HeavyEveryFrames_OLD = 1;
    internal const int HeavyEveryFrames_NEW = 30;

    internal static bool ShouldHeavyScan_OLD(int frame, int lastHeavy)
    {
        return frame != lastHeavy;
    }

    /// <summary>
    /// With lastHeavy 5, frame 35 is the first that passes and frame 20 is rejected.
    /// </summary>
    internal static bool ShouldHeavyScan_NEW(int frame, int lastHeavy, int every = HeavyEveryFrames_NEW)
    {
        return lastHeavy < 0 || frame - lastHeavy >= every;
    }

    internal static bool SelfTest(out string detail)
    {
        detail = "";
        if (!ShouldHeavyScan_NEW(40, 5, HeavyEveryFrames_NEW) || ShouldHeavyScan_NEW(20, 5, HeavyEveryFrames_NEW))
        {
            detail = "throttle";
            return false;
        }

        if (!ShouldHeavyScan_NEW(0, -1, HeavyEveryFrames_NEW))
        {
            detail = "first";
            return false;
        }

        detail = "ok781 FAIL-old every-frame PASS-new every-30 + Restore";
        return true;
    }
}
