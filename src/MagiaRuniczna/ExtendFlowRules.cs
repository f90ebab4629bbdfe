/*
 * Pure arithmetic for extending a circle's time from flow, where baseCost Y buys one full
 * duration, so 1 Y buys duration/baseCost seconds. Want sizes the next payment from the missing
 * time minus what is already banked. Add banks a granted payment into the accumulator. Seconds
 * turns the bank into circle seconds, capped at the gap to full duration. After takes back the Y
 * for the seconds actually credited. Float inputs are screened by Bad/Clean, so NaN, infinity or
 * negatives count as zero instead of spreading, and SelfTest checks each rule against hand-worked
 * numbers.
 */
using System;

namespace MagiaRuniczna;

// Czyste reguły wlewu przedłużającego krąg z przepływu (0.40.340): pełne odświeżenie kosztuje
// baseCost Y, czas dopisuje się proporcjonalnie do wpłaconych Y.
internal static class ExtendFlowRules
{
    /// <summary>
    /// Needs both the key and enough scope; the threshold is inclusive, so a scope of 5 against 5
    /// passes and 4 against 5 fails.
    /// </summary>
    internal static bool Active(bool key, int scope, int scopeThreshold)
    {
        return key && scope >= scopeThreshold;
    }

    private static bool Bad(float v) { return float.IsNaN(v) || float.IsInfinity(v); }

    /// <summary>
    /// NaN, infinity and negatives all become 0, so a broken remaining, acc or budget adds nothing
    /// and takes nothing away.
    /// </summary>
    private static float Clean(float v) { return Bad(v) || v < 0f ? 0f : v; }

    /// <summary>Ile Y dopłacić teraz: brakująca część kosztu minus zapas, nie więcej niż budżet.</summary>
    internal static float Want(float remaining, float duration, float baseCost, float budget, float acc)
    {
        // A zero, negative or non-finite duration or cost would divide by zero or invert the rate,
        // so no payment is asked for.
        if (Bad(duration) || duration <= 0f || Bad(baseCost) || baseCost <= 0f) return 0f;
        float missing = duration - Clean(remaining);
        // Written as !(missing > 0) so a NaN difference also returns 0; a full or overfull circle
        // needs nothing.
        if (!(missing > 0f)) return 0f;
        // Example: remaining 240 of 300 s at cost 60 leaves 60 s missing, which is worth 60*60/300
        // = 12 Y; any banked acc is subtracted so it is not paid twice.
        float need = baseCost * missing / duration - Clean(acc);
        float b = Clean(budget);
        float want = need < b ? need : b;
        return want > 0f ? want : 0f;
    }

    internal static float Add(float acc, float granted)
    {
        // A bad or non-positive grant leaves the bank unchanged, so Add(1, -1) stays 1 and
        // Add(NaN, 0.5) gives 0.5.
        if (Bad(granted) || granted <= 0f) return Clean(acc);
        return Clean(acc) + granted;
    }

    /// <summary>Sekundy kręgu opłacone zapasem, nie więcej niż brakuje do pełnego czasu.</summary>
    internal static float Seconds(float acc, float remaining, float duration, float baseCost)
    {
        if (Bad(duration) || duration <= 0f || Bad(baseCost) || baseCost <= 0f) return 0f;
        // Example: 1 Y at 60 Y per 300 s buys 5 s; 100 Y with 290 of 300 s left buys 500 s but is
        // capped to the 10 s of room.
        float sec = Clean(acc) * duration / baseCost;
        float room = duration - Clean(remaining);
        if (!(room > 0f)) return 0f;
        return sec < room ? sec : room;
    }

    internal static float After(float acc, float seconds, float baseCost, float duration)
    {
        // With no valid duration the rate is undefined, so the bank is returned untouched apart
        // from cleaning.
        if (Bad(duration) || duration <= 0f) return Clean(acc);
        float left = Clean(acc) - Clean(seconds) * Clean(baseCost) / duration;
        // Spends seconds*baseCost/duration Y; 2 Y after crediting 5 s at 60 per 300 s leaves 1 Y.
        // Float crumbs at or below 1e-6 are snapped to 0, so 1 - 1 never leaves a tiny positive
        // bank.
        return left > 1e-6f ? left : 0f;
    }

    internal static bool SelfTest(out string detail)
    {
        detail = "ok";
        if (!Active(true, 5, 5) || Active(true, 4, 5) || Active(false, 5, 5)) { detail = "zakres"; return false; }
        // Covers a partial top-up (12), a full circle (0), a budget cap (5) and an already-banked
        // need (60 Y banked, none asked).
        if (Math.Abs(Want(240f, 300f, 60f, 100f, 0f) - 12f) > 1e-4f || Want(300f, 300f, 60f, 100f, 0f) != 0f
            || Math.Abs(Want(0f, 300f, 60f, 5f, 0f) - 5f) > 1e-4f || Want(0f, 300f, 60f, 100f, 60f) != 0f) { detail = "ile dopłacić"; return false; }
        if (Math.Abs(Seconds(1f, 0f, 300f, 60f) - 5f) > 1e-4f || Seconds(100f, 290f, 300f, 60f) != 10f || Seconds(float.NaN, 0f, 300f, 60f) != 0f) { detail = "sekundy"; return false; }
        if (After(1f, 5f, 60f, 300f) != 0f || Math.Abs(After(2f, 5f, 60f, 300f) - 1f) > 1e-4f) { detail = "zapas po dopisaniu"; return false; }
        if (Add(1f, -1f) != 1f || Add(float.NaN, 0.5f) != 0.5f) { detail = "zapas"; return false; }
        return true;
    }
}
