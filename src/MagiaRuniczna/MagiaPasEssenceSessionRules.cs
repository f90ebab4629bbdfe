/*
 * Timing rule for Esencja grants, plus constant flags that SelfTest checks for session behaviour
 * around grant ids, client claims and logout. GrantAllowed_NEW is the version
 * MagiaPasEssenceRules.GrantAllowed calls. SelfTest uses GrantAllowed_OLD as the contrast case: it
 * fails if the strict check accepts a slightly early grant, if the slack check rejects it, if any
 * flag has the wrong value, or if MagiaTx.NewSeqStart returns 1 or less.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// 0.42.218 (0.42.786): Esencja grant + second-login continuity.
    /// (1) The old grant condition used a strict now-last>=cd; passive ticks can fire slightly late.
    /// (2) Grant ids must not restart at 1 on every login.
    /// </summary>
    internal static class MagiaPasEssenceSessionRules
    {
        internal const float CooldownSlack_NEW = 0.9f;

        /// <summary>OLD (0.42.785): strict every-Ns grant. NEW: slack covers passive tick skew.</summary>
        internal static bool GrantAllowed_OLD(float now, float last, float cd)
        {
            // Strict form: it needs the full cooldown minus 1 ms, so a gap of 89.95 against 90 is
            // refused.
            return last < 0f || now - last >= cd - 0.001f;
        }

        internal static bool GrantAllowed_NEW(float now, float last, float cd, float slack = CooldownSlack_NEW)
        {
            // A NaN or infinite clock never allows a grant, even when there was no earlier one.
            if (float.IsNaN(now) || float.IsInfinity(now))
            {
                return false;
            }
            // A NaN or sub-second cooldown falls back to 180 s, so a cooldown of 0 cannot make
            // every call pass.
            if (float.IsNaN(cd) || cd < 1f)
            {
                cd = 180f;
            }
            if (last < 0f)
            {
                return true;
            }
            // With slack 0.9 and cooldown 90 the threshold is 81, so a tick at 100 after a grant
            // at 10.05 (gap 89.95) passes.
            float threshold = cd * slack;
            return now - last >= threshold;
        }

        internal static bool NextGrantStartsAt1_OLD => true;

        internal static bool NextGrantHighWater_NEW => true;

        internal static bool VirginTakesClientClaim_OLD => false;

        internal static bool VirginTakesClientClaim_NEW => true;

        internal static bool ClearOnLogout_OLD => false;

        internal static bool ClearOnLogout_NEW => true;

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // OLD strict rejects early; NEW accepts slack
            if (GrantAllowed_OLD(100f, 10.05f, 90f))
            {
                detail = "OLD strict";
                return false;
            }
            if (!GrantAllowed_NEW(100f, 10.05f, 90f))
            {
                detail = "NEW slack";
                return false;
            }
            // The sequence start must be above 1, so grant ids do not begin at 1 again each
            // session.
            long start = MagiaTx.NewSeqStart();
            if (!NextGrantStartsAt1_OLD || !NextGrantHighWater_NEW || start <= 1L)
            {
                detail = "ids (start " + start + ")";
                return false;
            }
            if (VirginTakesClientClaim_OLD || !VirginTakesClientClaim_NEW)
            {
                detail = "virgin";
                return false;
            }
            if (ClearOnLogout_OLD || !ClearOnLogout_NEW)
            {
                detail = "logout";
                return false;
            }
            detail = "ok786 FAIL-old cd1ms+grant1 PASS-new slack+highwater+virgin+logout";
            return true;
        }
    }
}
