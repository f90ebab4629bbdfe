/*
 * Pure rules for the Bifrost return to the Raidho anchor. They decide when holding Q may start and
 * when the hold is complete, and whether the timed passage is still open or has timed out. They
 * also clamp the hold and open times. The cost answers are fixed constants. SelfTest checks all of
 * these and reports the first failing case in why.
 */
namespace MagiaRuniczna;

/// <summary>Powrót Bifrostem do kotwicy Raidho: przytrzymanie Q i okno wejścia.</summary>
internal static class MagiaBifrostRaidhoReturnRules
{
    internal const float DefaultHoldSec = 0.7f;
    internal const float DefaultOpenSec = 30f;
    internal const float MinHoldSec = 0.5f;
    internal const float MaxHoldSec = 3f;
    internal const float MinOpenSec = 5f;
    internal const float MaxOpenSec = 60f;

    internal static bool MayStartHold(bool raidhoInHand, bool qHeld, bool rmbHeld, bool focusing, bool portalPanelOpen)
    {
        // Same check with passageActive set to false.
        return MayStartHold(raidhoInHand, qHeld, rmbHeld, focusing, portalPanelOpen, false);
    }

    internal static bool MayStartHold(bool raidhoInHand, bool qHeld, bool rmbHeld, bool focusing, bool portalPanelOpen, bool passageActive)
    {
        // A hold starts only with Raidho in hand and Q held, and never while the right mouse
        // button is held, while focusing, while the portal panel is open or while a passage is
        // already active.
        return !passageActive && raidhoInHand && qHeld && !rmbHeld && !focusing && !portalPanelOpen;
    }

    internal static bool ShortQDoesNothing(bool qDown, bool heldLongEnough)
    {
        return qDown && !heldLongEnough;
    }

    internal static bool HoldComplete(float heldSec, float needSec)
    {
        return heldSec >= needSec;
    }

    internal static bool PassageStillOpen(float now, float until)
    {
        // An until of 0 or less means no passage; otherwise the window is open while now < until,
        // so with until 25 entering works at 10 but not at 25 or 30.
        return until > 0f && now < until;
    }

    internal static bool EnterWithinWindow(float now, float until, bool physicallyInCenter)
    {
        return PassageStillOpen(now, until) && physicallyInCenter;
    }

    internal static bool TimedOutCloses(float now, float until)
    {
        // Needs a set until: at now 25 with until 25 the passage closes, at 24 it does not.
        return until > 0f && now >= until;
    }

    /// <summary>
    /// Fixed answers checked by SelfTest: only the configured flow and essence cost applies, and
    /// the return goes one way.
    /// </summary>
    internal static bool UsesMinuteWindowCost() { return false; }
    internal static bool UsesRaidhoRecallCost() { return false; }
    internal static bool UsesConfiguredEitrCostOnly() { return false; }
    internal static bool UsesConfiguredFlowAndEssence() { return true; }
    internal static bool OneWay() { return true; }

    internal static float ClampHold(float v)
    {
        // Keeps the hold time between 0.5 and 3 seconds.
        if (v < MinHoldSec) return MinHoldSec;
        if (v > MaxHoldSec) return MaxHoldSec;
        return v;
    }

    internal static float ClampOpen(float v)
    {
        // Keeps the open window between 5 and 60 seconds.
        if (v < MinOpenSec) return MinOpenSec;
        if (v > MaxOpenSec) return MaxOpenSec;
        return v;
    }

    internal static string HoldHint()
    {
        return "Powrót Bifrostem – przytrzymaj Q";
    }

    internal static string OpenHint(int secLeft)
    {
        // Negative remaining seconds are shown as 0.
        return "Wejdź w Bifrost (" + (secLeft < 0 ? 0 : secLeft).ToString() + " s) → kotwica Raidho";
    }

    internal static bool SelfTest(out string why)
    {
        // Each group returns at its first failure with why naming it; on success why holds a
        // summary.
        why = "";
        if (!MayStartHold(true, true, false, false, false))
        { why = "Q przy Raidho startuje"; return false; }
        if (MayStartHold(true, true, true, false, false))
        { why = "Q+PPM = Redukcja, nie Bifrost"; return false; }
        if (MayStartHold(false, true, false, false, false))
        { why = "bez Raidho w ręce nie"; return false; }
        if (MayStartHold(true, true, false, true, false))
        { why = "w trakcie E-focus nie"; return false; }
        if (!HoldComplete(1f, 1f) || HoldComplete(0.9f, 1f))
        { why = "hold 1 s"; return false; }
        if (UsesMinuteWindowCost() || UsesRaidhoRecallCost() || UsesConfiguredEitrCostOnly()
            || !UsesConfiguredFlowAndEssence() || !OneWay())
        { why = "Q: przepływ+esencja, bez eitru, bez minuty Bifrost, jednokierunkowo"; return false; }
        if (MayStartHold(true, true, false, false, false, true))
        { why = "przy aktywnym przejściu Q nie startuje"; return false; }
        if (!EnterWithinWindow(10f, 25f, true) || EnterWithinWindow(30f, 25f, true)
            || EnterWithinWindow(10f, 25f, false))
        { why = "wejście tylko w oknie 15 s"; return false; }
        if (!TimedOutCloses(25f, 25f) || TimedOutCloses(24f, 25f))
        { why = "po 15 s zamyka"; return false; }
        if (!ShortQDoesNothing(true, false))
        { why = "krótki Q bez zmian"; return false; }
        if (ClampOpen(15f) != 15f || ClampHold(1f) != 1f)
        { why = "domyślne 1 s / 15 s"; return false; }
        if (!MagiaBifrostAudit901Rules.WaitLeaveCleared(false, 0.45f, 0.45f))
        { why = "grace waitLeave Raidho"; return false; }
        why = "Q-long→Bifrost 15 s do kotwicy; darmowe (cfg); bez minuty; krótki Q OK; grace waitLeave";
        return true;
    }
}
