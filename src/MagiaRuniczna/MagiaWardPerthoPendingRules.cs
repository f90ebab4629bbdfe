/*
 * Pure checks over a pending flag and the time it was set. The _OLD variants treat any pending
 * state as blocking and accept any acknowledgement. The _NEW variants stop blocking once the
 * pending age reaches the timeout, and they require the acknowledging ward to match the armed one.
 * SelfTest runs fixed cases through both and names the first one that disagrees.
 */
namespace MagiaRuniczna
{
    /// <summary>725: Pertho pending age. OLD blocked forever; NEW timeout.</summary>
    internal static class MagiaWardPerthoPendingRules
    {
        internal const float PendingTimeoutSec = 8f;

        internal static bool IsBlocking_OLD(bool hasPending, float pendingAt, float now)
        {
            return hasPending;
        }
        internal static bool IsBlocking_NEW(bool hasPending, float pendingAt, float now, float timeout = PendingTimeoutSec)
        {
            if (!hasPending) return false;
            // A start time of zero or less counts as never recorded, so it blocks indefinitely and
            // ShouldClearTimedOut never clears it.
            if (pendingAt <= 0f) return true;
            // Example with the 8 s default at now 100: pendingAt 95 gives age 5 and still blocks,
            // while pendingAt 1 gives age 99 and does not.
            return (now - pendingAt) < timeout;
        }
        internal static bool ShouldClearTimedOut(bool hasPending, float pendingAt, float now, float timeout = PendingTimeoutSec)
        {
            // This mirrors IsBlocking_NEW for recorded times, so at exactly age 8 both agree:
            // blocking ends and clearing starts.
            return hasPending && pendingAt > 0f && (now - pendingAt) >= timeout;
        }
        internal static bool AckMatchesWard_OLD(long ackWard, long armedWard)
        {
            return true;
        }
        internal static bool AckMatchesWard_NEW(long ackWard, long armedWard)
        {
            // An armed ward id of 0 accepts any acknowledgement; otherwise the ids must be equal.
            return armedWard == 0L || ackWard == armedWard;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!IsBlocking_OLD(true, 1f, 100f)) { detail = "OLD block"; return false; }
            if (IsBlocking_NEW(true, 1f, 100f)) { detail = "NEW timed out still block"; return false; }
            if (!IsBlocking_NEW(true, 95f, 100f)) { detail = "NEW within timeout"; return false; }
            if (!ShouldClearTimedOut(true, 1f, 100f) || ShouldClearTimedOut(true, 95f, 100f)) { detail = "clear"; return false; }
            if (!AckMatchesWard_OLD(1L, 2L) || AckMatchesWard_NEW(1L, 2L) || !AckMatchesWard_NEW(2L, 2L))
            {
                detail = "ward match"; return false;
            }
            detail = "ok779 pertho FAIL-old forever PASS-new timeout+ward";
            return true;
        }
    }
}
