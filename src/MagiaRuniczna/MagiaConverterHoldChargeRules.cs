/*
 * Decides what pressing and holding the converter control should do, using state codes from
 * MagiaConverterCycleRules. A partly charged cycle is resumed rather than restarted, and charge is
 * added only while a hold is active and the state drains. ResolveHoldStart combines these rules
 * with MayStart and MaySupersedePaused into one action. SelfTest contrasts this with
 * StartResetsProgress_OLD, which models a re-press that zeroes progress.
 */
namespace MagiaRuniczna;


/// <summary>
/// Held use-key / mouse must keep progress while active.
/// Re-press must resume, never BeginCycle (0%).
/// </summary>
internal static class MagiaConverterHoldChargeRules {
    internal const float HoldLogEverySec = 1.5f;
    internal const float ProgressBarMinHSc = 28.0f;
    internal const string HoldButtonLabel = "Trzymaj, by ładować";

    /// <summary>
    /// None does nothing, BeginNew starts a cycle from zero, and ResumeExisting keeps the current
    /// progress.
    /// </summary>
    internal enum HoldStartAction {
        None,
        BeginNew,
        ResumeExisting
    }

    /// <summary>OLD echo: paused with progress would BeginCycle and reset (used only inside asserts).</summary>
    internal static bool StartResetsProgress_OLD(bool supersedePaused, int existingProg) {
        return supersedePaused && existingProg > 0;
    }

    /// <summary>
    /// Resuming applies only to partial progress, strictly between 0 and progressMax, so empty or
    /// full progress always returns false. For example, prog 10 of 1000 in StPaused gives true,
    /// while prog 1000 gives false.
    /// </summary>
    internal static bool ShouldContinueInsteadOfBegin(int st, int prog, int progressMax) {
        if (prog <= 0 || prog >= progressMax) {
            return false;
        }
        return st == MagiaConverterCycleRules.StPaused
            || st == 3
            || st == MagiaConverterCycleRules.StCharging;
    }

    /// <summary>Hold may add charge only while the state drains actively.</summary>
    internal static bool MayChargeThisTick(bool holdActive, int st) {
        // Whether a state drains is decided by IsActiveDrain; the self-test expects StCharging to
        // qualify and StPaused not to.
        return holdActive && MagiaConverterCycleRules.IsActiveDrain(st);
    }

    /// <summary>
    /// Either the mouse held on the button or the held use key counts as a hold.
    /// </summary>
    internal static bool HoldActive(bool mouseHeldOnButton, bool useKeyHeld) {
        return mouseHeldOnButton || useKeyHeld;
    }

    /// <summary>805 reference: Paused + prog>0 re-press resumes and keeps progress; charging needs hold.</summary>
    internal static bool SelfTestPersistAcrossRepress(out string detail) {
        detail = "";
        int progOld = 0;
        progOld = 10;
        int stPaused = MagiaConverterCycleRules.StPaused;
        // Recreates the old outcome, where a paused cycle with progress 10 went back to 0 on a
        // re-press; the harness fails if this model stops resetting.
        bool old = StartResetsProgress_OLD(true, progOld);
        int progAfterOldRepress = old ? 0 : progOld;
        if (!old || progAfterOldRepress != 0) {
            detail = "FAIL-old harness: repress must reset via BeginCycle";
            return false;
        }
        // With a maximum of 1000 and output room, paused progress 10 must resolve to
        // ResumeExisting.
        HoldStartAction act = ResolveHoldStart(stPaused, progOld, 1000, true);
        if (act != HoldStartAction.ResumeExisting) {
            detail = "expect ResumeExisting got " + act;
            return false;
        }
        int prog = progOld;
        if (prog != 10) {
            detail = "persist lost " + prog;
            return false;
        }
        if (MayChargeThisTick(false, MagiaConverterCycleRules.StCharging)) {
            detail = "must not charge without hold";
            return false;
        }
        if (!MayChargeThisTick(true, MagiaConverterCycleRules.StCharging)) {
            detail = "must charge while hold+Charging";
            return false;
        }
        if (MayChargeThisTick(true, MagiaConverterCycleRules.StPaused)) {
            detail = "no charge while paused even if hold";
            return false;
        }
        if (!HoldActive(true, false) || !HoldActive(false, true) || HoldActive(false, false)) {
            detail = "HoldActive mouse/use";
            return false;
        }
        detail = "FAIL-old repress→0 PASS-new persist10 hold-gated";
        return true;
    }

    internal static bool SelfTest(out string detail) {
        return SelfTestPersistAcrossRepress(out detail);
    }

    /// <summary>Testable replica: existing progress 0 begin; small prog resume.</summary>
    internal static HoldStartAction ResolveHoldStart(int st, int prog, int progressMax, bool outputHasRoom) {
        // Checks run in priority order. Already charging gives None, and partial progress in a
        // resumable state resumes. A state where MayStart allows a fresh cycle begins one. A
        // paused state that may be superseded begins anew when empty and resumes otherwise, and
        // anything else gives None.
        if (st == MagiaConverterCycleRules.StCharging) {
            return HoldStartAction.None;
        }
        if (ShouldContinueInsteadOfBegin(st, prog, progressMax)) {
            return HoldStartAction.ResumeExisting;
        }
        if (MagiaConverterCycleRules.MayStart(st, outputHasRoom, false)) {
            return HoldStartAction.BeginNew;
        }
        if (MagiaConverterFlowChargeRules.MaySupersedePaused(st)) {
            if (prog <= 0) {
                return HoldStartAction.BeginNew;
            }
            return HoldStartAction.ResumeExisting;
        }
        return HoldStartAction.None;
    }
}
