/*
 * Pure rules for the time-limited Eihwaz carry spell. Target scales the flow price by how much of
 * the cap the remaining room fills, and AddedSeconds turns collected flow back into seconds.
 * CanApply decides through CastFlowRules whether enough flow was gathered. Dur formats durations
 * for these messages and for the level 2 and unlimited rules, and SelfTest checks worked cases of
 * each.
 */
using System;
using MagiaRuniczna;

namespace RuneOfEihwaz
{
    // ============================================================
    //  CZYSTA LOGIKA CZARU UDŹWIGU (Eihwaz) — osobna od siatki świateł.
    //
    //  Cena celu rośnie z dostępnym czasem, dodane sekundy z zebranym przepływem:
    //    target       = Price * clamp(room, 0, C) / C
    //    addedSeconds = min(room, C * collected / Price)
    // ============================================================
    internal static class EihwazCarryRules
    {
        internal const string Key = "UdzwigEihwazZPrzeplywuV1";
        internal const string HintId = "Eihwaz.udzwig";
        internal const string FlowId = "EihwazE";

        internal static float Target(float price, float cap, float room)
        {
            if (!(price > 1e-4f) || !(cap > 1e-4f)) return 0f;
            // Room is clamped to 0..cap, so with price 150 and cap 180, a room of 60 s costs 50
            // and any room of 180 s or more costs the full 150.
            float e = Math.Min(Math.Max(0f, room), cap);
            return price * e / cap;
        }

        internal static float AddedSeconds(float collected, float price, float cap, float room)
        {
            float e = Math.Max(0f, room);
            if (!(price > 1e-4f)) return e;  // brak ceny → cały dostępny czas
            float c = float.IsNaN(collected) || float.IsInfinity(collected) || collected < 0f
                ? 0f : collected;
            // Flow buys seconds at cap/price per Y, capped at the room: 75 Y at price 150 with cap
            // 180 gives 90 s, and 500 Y with 60 s of room gives 60.
            return Math.Min(e, cap * c / price);
        }

        internal static bool CanApply(float collected, float target)
        {
            // The self-test expects 1 Y against 150 to fail and 1.01 Y to pass, and also expects
            // an exact 0.9 of 0.9, or zero of zero, to pass.
            return CastFlowRules.Enough(collected, target) || CastFlowRules.Complete(collected, target);
        }

        internal static string Dur(float sec)
        {
            float s = Math.Max(0f, sec);
            // Under 100 s whole seconds are shown, otherwise minutes with one decimal, so 90 gives
            // 90 s and 180 gives 3 min.
            return s < 100f ? s.ToString("0") + " s" : (s / 60f).ToString("0.#") + " min";
        }

        internal static string Status(float collected, float target, float bonus,
            float addedSec, float remaining)
        {
            string ct = collected < 10f ? collected.ToString("0.0") : collected.ToString("0");
            if (!CanApply(collected, target))
                return "Eihwaz  •  udźwig  •  zebrano " + ct + " Y  •  za mało na efekt, trzymaj E";
            // The combined total appears only when earlier time is still running, and it shows the
            // remaining time plus the new seconds.
            string extra = remaining > 0.5f
                ? " (razem " + Dur(remaining + addedSec) + ")" : "";
            return "Eihwaz  •  udźwig +" + bonus.ToString("0") + " na " + Dur(addedSec) + extra
                + "  •  zebrano " + ct + " / " + target.ToString("0") + " Y  •  puść E";
        }

        internal static string Done(float bonus, float addedSec, float total, float collected)
        {
            return "Eihwaz: +" + bonus.ToString("0") + " udźwigu na " + Dur(total)
                + " (dodano " + Dur(addedSec) + ", z " + collected.ToString("0.#") + " Y przepływu)";
        }

        internal static string TooLittle(float collected)
        {
            float c = collected < 0f ? 0f : collected;
            return "Za mało przepływu na udźwig (zebrano " + c.ToString("0.0") + " Y, trzeba ponad 1 Y)";
        }

        internal static bool SelfTest()
        {
            bool clampFill = Math.Abs(Target(150f, 180f, 180f) - 150f) < 1e-3f;
            bool halfTarget = Math.Abs(Target(150f, 180f, 60f) - 50f) < 1e-3f;
            bool zeroPrice = Target(0f, 180f, 180f) == 0f;
            bool negativeRoom = Target(150f, 180f, -5f) == 0f;
            bool bonus = Math.Abs(AddedSeconds(150f, 150f, 180f, 180f) - 180f) < 1e-3f;
            bool partial = Math.Abs(AddedSeconds(75f, 150f, 180f, 180f) - 90f) < 1e-3f;
            bool edge = Math.Abs(AddedSeconds(1.5f, 150f, 180f, 180f) - 1.8f) < 1e-3f;
            bool capped = AddedSeconds(500f, 150f, 180f, 60f) == 60f;
            bool nan = AddedSeconds(float.NaN, 150f, 180f, 180f) == 0f;
            bool fallback = AddedSeconds(5f, 0f, 180f, 40f) == 40f;
            bool tMin = !CanApply(0f, 150f) && !CanApply(1f, 150f);
            bool tYes = CanApply(1.01f, 150f) && CanApply(0.9f, 0.9f);
            bool tZero = CanApply(0f, 0f);
            return clampFill && halfTarget && zeroPrice && negativeRoom && bonus && partial && edge
                && capped && nan && fallback && tMin && tYes && tZero;
        }
    }
}
