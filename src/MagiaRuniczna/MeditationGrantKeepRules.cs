/*
 * Decides whether meditation goes on after an essence grant and whether the character may sit
 * again. SelfTest checks these rules against MagiaPasEssenceGrantRules and MeditationPostureRules.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MeditationGrantKeepRules
    {
        /// <summary>
        /// Meditation stops as soon as any condition fails. For example, sessionGrantsAfter 9 with
        /// maxGrants 9 returns false.
        /// </summary>
        internal static bool KeepsMeditating(bool wantSit, bool endSessionFlag, int sessionGrantsAfter, int maxGrants)
        {
            if (!wantSit)
                return false;
            if (endSessionFlag)
                return false;
            if (sessionGrantsAfter >= maxGrants)
                return false;
            return true;
        }

        internal static bool CanResit(bool bookEquipped, bool readyToSitIgnoringSitAnim)
        {
            return bookEquipped && readyToSitIgnoringSitAnim;
        }

        /// <summary>
        /// Runs fixed cases against a cap of 9 and returns false at the first failure, with detail
        /// naming it. For example, a grant from 0 must give 1 and no end flag, and a grant from 8
        /// must give 9 and end the session.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            int cap = 9;

            int after;
            bool end;
            MagiaPasEssenceGrantRules.AfterSuccessfulGrant(0, out after, out end);
            if (after != 1 || end || !KeepsMeditating(true, end, after, cap))
            {
                detail = "1 grant keeps";
                return false;
            }
            MagiaPasEssenceGrantRules.AfterSuccessfulGrant(8, out after, out end);
            if (after != 9 || !end || KeepsMeditating(true, end, after, cap))
            {
                detail = "9th grant ends";
                return false;
            }
            if (KeepsMeditating(false, false, 1, cap))
            {
                detail = "noWant";
                return false;
            }
            if (!CanResit(true, true) || CanResit(false, true) || CanResit(true, false))
            {
                detail = "canResit";
                return false;
            }
            // With every argument false, Counts must be false; with only the first argument true,
            // it must be true.
            if (MeditationPostureRules.Counts(false, false, false, false, false, false))
            {
                detail = "countsNeedsSit";
                return false;
            }
            if (!MeditationPostureRules.Counts(true, false, false, false, false, false))
            {
                detail = "readyAsCountsTrue";
                return false;
            }

            detail = "ok";
            return true;
        }
    }
}
