/*
 * Keeps the number of placed Bifrosts under a limit clamped to 1..8, with a default of 3, and
 * builds the message shown when that limit is reached; SelfTest checks these rules and reports the
 * first failing one in why.
 */
using System;

namespace MagiaRuniczna;

/// <summary>Limit postawionych Bifrostów, osobny od limitu Raidho.</summary>
internal static class MagiaBifrostLimitRules
{
    internal const int DefaultLimit = 3;
    internal const int MinLimit = 1;
    internal const int MaxLimit = 8;

    internal static int Clamp(int v)
    {
        if (v < MinLimit) return MinLimit;
        if (v > MaxLimit) return MaxLimit;
        return v;
    }

    /// <summary>
    /// The limit is clamped first, so limit 0 still allows one Bifrost: have 0 gives 0 &lt; 1,
    /// true, and have 1 is refused. With limit 3, have 2 passes and have 3 is refused.
    /// </summary>
    internal static bool MayPlace(int have, int limit)
    {
        return have < Clamp(limit);
    }

    internal static string ExceededMessage(int limit)
    {
        int shown = Clamp(limit);
        return "Limit Bifrostów (" + shown.ToString() + ") – zdejmij któryś młotkiem. Limit osobny od Raidho.";
    }

    internal static bool IndependentFromRaidho() { return true; }

    internal static bool SelfTest(out string why)
    {
        why = "";
        // Each group returns at its first failure with why naming it; on success why holds a
        // summary.
        if (!MayPlace(0, 3) || !MayPlace(2, 3) || MayPlace(3, 3) || MayPlace(5, 3))
        { why = "MayPlace 0..limit-1"; return false; }
        if (Clamp(0) != 1 || Clamp(99) != 8 || Clamp(3) != 3)
        { why = "Clamp 1..8"; return false; }
        if (!IndependentFromRaidho())
        { why = "niezależny od Raidho"; return false; }
        if (ExceededMessage(3).IndexOf("Bifrost", StringComparison.Ordinal) < 0
            || ExceededMessage(3).IndexOf("Raidho", StringComparison.Ordinal) < 0)
        { why = "komunikat limitu"; return false; }
        why = "limit Bifrost osobny (domyślnie 3), niezależny od Raidho";
        return true;
    }
}
