/*
 * Carry rules for Eihwaz without a time cap: seconds grow linearly with collected flow and are
 * added to any remaining time. Both results are computed in double and capped at float.MaxValue.
 * Status reuses EihwazCarryRules when too little flow has been collected.
 */
using System;

namespace RuneOfEihwaz
{
    // Czysta logika udźwigu Eihwaza bez limitu czasu: sekundy rosną liniowo z zebranym przepływem.
    internal static class EihwazCarryUnlimitedRules
    {
        static bool Positive(float v)
        {
            return v > 0f && !float.IsInfinity(v);
        }

        internal static float Seconds(float y, float price, float referenceSeconds)
        {
            if (!Positive(y)) return 0f;
            if (!Positive(price)) price = 150f;
            if (!Positive(referenceSeconds)) referenceSeconds = 180f;
            // A non-positive price or reference time falls back to 150 and 180, so 75 Y gives
            // 75*180/150 = 90 s.
            return (float)Math.Min(float.MaxValue, (double)y * referenceSeconds / price);
        }

        internal static float Total(float remaining, float added)
        {
            return (float)Math.Min(float.MaxValue,
                (double)(Positive(remaining) ? remaining : 0f) + (Positive(added) ? added : 0f));
        }

        internal static string Status(float y, float bonus, float seconds, float remaining)
        {
            // At 1 Y or less, or NaN, the limited-mode status is used with a target of
            // float.MaxValue.
            if (!(y > 1f)) return EihwazCarryRules.Status(y, float.MaxValue, bonus, seconds, remaining);
            return "Eihwaz  •  udźwig +" + bonus.ToString("0") + " na " + EihwazCarryRules.Dur(seconds)
                + (remaining > 0.5f ? " (razem " + EihwazCarryRules.Dur(Total(remaining, seconds)) + ")" : "")
                + "  •  zebrano " + y.ToString("0.#") + " Y  •  puść E";
        }
    }
}
