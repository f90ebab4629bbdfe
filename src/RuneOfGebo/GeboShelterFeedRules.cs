/*
 * Pure arithmetic and gates for Gebo topping up an Othala's remaining time, measured as an amount
 * out of full. Have and Seconds convert between seconds and amounts. Give, PillarGive and
 * AmuletGive bound a transfer by what is missing and by what is available. Eligible and Decide
 * apply the same gates, and Decide names the first one that fails.
 */
using System;

namespace RuneOfGebo
{
    // Czyste reguły zasilania Othali przez Gebo.
    internal static class GeboShelterFeedRules
    {
        internal const bool Default = true;
        internal const string Key = "ZasilanieOthalaV1";

        /// <summary>
        /// Returns 0 for NaN input, a duration under 0.5 s or full under 0.01. Example: 30 s left
        /// of 120 s with full 40 gives 0.25 × 40 = 10.
        /// </summary>
        internal static float Have(float remaining, float duration, float full)
        {
            if (float.IsNaN(remaining) || float.IsNaN(duration) || float.IsNaN(full)
                || duration < 0.5f || full < 0.01f)
                return 0f;
            float part = remaining / duration;
            if (part < 0f) part = 0f;
            else if (part > 1f) part = 1f;
            return part * full;
        }

        internal static float Line(float line, float full)
        {
            return Math.Min(line, full);
        }

        internal static float Give(float have, float line, float gift)
        {
            float missing = line - have;
            if (missing <= 0f || gift <= 0f) return 0f;
            return Math.Min(gift, missing);
        }

        internal static float Seconds(float eitr, float duration, float full)
        {
            if (eitr <= 0f || full < 0.01f || duration < 0.5f) return 0f;
            // The inverse of Have: an amount of 10 out of full 40 over a 120 s duration is 30 s.
            return eitr / full * duration;
        }

        internal static float PillarGive(float have, float full, float pillarGift, float budget)
        {
            float missing = full - have;
            if (missing <= 0f || pillarGift <= 0f || budget <= 0f) return 0f;
            // Example: missing 15, gift 20 and budget 8 give 8, the smallest of the three.
            return Math.Min(Math.Min(pillarGift, budget), missing);
        }

        internal static bool Eligible(bool enabled, bool active, bool dispelling, bool valid, bool pillarAnchored)
        {
            return enabled && active && !dispelling && valid && !pillarAnchored;
        }

        internal static bool Better(float have, float line, float best, float emptyMax)
        {
            // A candidate must be above emptyMax, below its line and lower than the best so far,
            // so nearly expired recipients are never revived.
            return have > emptyMax && have < line && have < best;
        }

        internal static float AmuletGive(float have, float full, float left)
        {
            float missing = full - have;
            if (missing <= 0f || left <= 0f) return 0f;
            return Math.Min(missing, left);
        }

        internal static string Decide(bool enabled, bool active, bool dispelling, bool valid,
            bool pillarAnchored, bool inRange, float have, float line, float emptyMax)
        {
            if (!enabled) return "pominięta: klucz wyłączony";
            if (!active) return "pominięta: Othala nieaktywna";
            if (dispelling) return "pominięta: Othala jest zdejmowana";
            if (!valid) return "pominięta: obiekt sieciowy Othali niepoprawny";
            if (pillarAnchored) return "pominięta: Othala osadzona w słupie (czas liczy słup)";
            if (!inRange) return "pominięta: poza zasięgiem dawcy";
            if (have <= emptyMax) return "pominięta: Othala prawie wygasła (nie wskrzeszam)";
            if (have >= line) return "czeka: czas jest powyżej progu (dawca zasila dopiero poniżej progu)";
            return "zasila do progu (o ile żaden inny odbiorca nie ma mniej)";
        }
    }
}
