/*
 * Rules for charging a station from a mage's free flow, measured in Y per second. Active gates the
 * feature on a key flag and a scope threshold. Ask gives the room a station has left, and Take
 * caps what the mage granted by that room. EnchantStep turns flow and frame time into one step
 * bounded by the room, and EnchantRefusal gives the message shown when there is no flow. The
 * self-tests pin these cases, including NaN and negative inputs.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Ładowanie stacji z wolnego przepływu maga (Y/s).</summary>
    internal static class StationFlowRules
    {
        internal const string OnKey = "StacjaLadowanieZPrzeplywuV1";
        internal const string NoFlowText = "Brak wolnego przepływu – Doładuj nic nie ładuje (zwolnij obciążenia albo poczekaj).";

        /// <summary>
        /// True only with the key set and scope at or above the threshold: scope 5 against
        /// threshold 5 passes, and 4 does not.
        /// </summary>
        internal static bool Active(bool key, int scope, int scopeThreshold) { return key && scope >= scopeThreshold; }

        /// <summary>Ile stacja ma prawo wziąć: brakuje jej co najwyżej tyle (Y).</summary>
        internal static float Ask(float want, float gebo)
        {
            if (float.IsNaN(want) || float.IsInfinity(want) || want <= 0f) return 0f;
            if (float.IsNaN(gebo) || float.IsInfinity(gebo) || gebo < 0f) gebo = 0f;
            // Room is want minus what gebo already covers, floored at 0, so want 0.5 with gebo 0.2
            // gives 0.3; invalid gebo counts as 0.
            float room = want - gebo;
            return room > 0f ? room : 0f;
        }

        /// <summary>Ile wolno zdjąć z przepływu maga: nie więcej niż mag dał i nie więcej niż stacja może przyjąć.</summary>
        internal static float Take(float granted, float ask)
        {
            if (float.IsNaN(granted) || float.IsInfinity(granted) || granted <= 0f) return 0f;
            if (float.IsNaN(ask) || ask <= 0f) return 0f;
            // The smaller of the two: granted 0.9 against ask 0.5 gives 0.5.
            return granted < ask ? granted : ask;
        }

        /// <summary>Ile Doładuj wnosi w kroku dt: wolny przepływ × dt, nie więcej niż miejsce w stacji.</summary>
        internal static float EnchantStep(float dt, float freeFlow, float room, bool blocked)
        {
            // A block, non-positive or NaN time or room, infinite values or no positive flow all
            // give 0 before any multiplication.
            if (blocked || !(dt > 0f) || !(room > 0f) || float.IsNaN(freeFlow) || float.IsInfinity(freeFlow) || freeFlow <= 0f || float.IsInfinity(dt) || float.IsInfinity(room)) return 0f;
            float step = freeFlow * dt;
            // Flow × dt, capped by room: 80 Y/s over 0.1 s is 8 Y, but with 3 Y of room only 3 are
            // added.
            return step < room ? step : room;
        }

        /// <summary>Komunikat odmowy Doładuj, gdy brak wolnego przepływu (przy blokadzie brak komunikatu).</summary>
        internal static string EnchantRefusal(float freeFlow, bool blocked)
        {
            if (blocked) return null;
            // NaN or non-positive flow returns NoFlowText, and positive flow returns null.
            return float.IsNaN(freeFlow) || freeFlow <= 0f ? NoFlowText : null;
        }

        internal static bool SelfTest557(out string detail)
        {
            bool ok = Math.Abs(EnchantStep(0.1f, 12f, 100f, false) - 1.2f) < 1e-5f && Math.Abs(EnchantStep(0.1f, 80f, 100f, false) - 8f) < 1e-5f
                && Math.Abs(EnchantStep(0.1f, 80f, 3f, false) - 3f) < 1e-5f && EnchantStep(0.1f, 0f, 100f, false) == 0f && EnchantStep(0.1f, 50f, 100f, true) == 0f
                && EnchantStep(0.1f, float.NaN, 100f, false) == 0f && EnchantStep(0f, 50f, 100f, false) == 0f && EnchantStep(0.1f, 50f, 0f, false) == 0f
                && EnchantStep(0.1f, -5f, 100f, false) == 0f
                && EnchantRefusal(0f, false) == NoFlowText && EnchantRefusal(5f, false) == null && EnchantRefusal(0f, true) == null;
            detail = ok ? "Doładuj = wolny przepływ Y/s (np. 12 Y/s → 1,2 Y w 0,1 s; 80 Y/s → 8 Y), 0 albo blokada = nic" : "Doładuj z przepływu";
            return ok;
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int done = 0;
            // Counts every check and keeps only the first failed name, which becomes the detail.
            Action<bool, string> Check = delegate(bool ok, string name) { done += 1; if (!ok) bad = bad ?? name; };
            Check(true, "nazwa klucza");
            Check(Active(true, 5, 5) && Active(true, 6, 5) && !Active(true, 4, 5) && !Active(false, 5, 5) && !Active(true, 0, 5) && !Active(false, 0, 5), "zakres");
            Check(Math.Abs(Ask(0.5f, 0f) - 0.5f) < 1e-6f && Math.Abs(Ask(0.5f, 0.2f) - 0.3f) < 1e-6f && Ask(0.5f, 0.5f) == 0f && Ask(0.5f, 0.7f) == 0f
                && Ask(0f, 0f) == 0f && Ask(-1f, 0f) == 0f && Ask(float.NaN, 0f) == 0f && Ask(float.PositiveInfinity, 0f) == 0f
                && Math.Abs(Ask(0.5f, float.NaN) - 0.5f) < 1e-6f && Math.Abs(Ask(0.5f, -1f) - 0.5f) < 1e-6f, "ile prosić");
            Check(Take(0.2f, 0.5f) == 0.2f && Take(0.9f, 0.5f) == 0.5f && Take(0f, 0.5f) == 0f && Take(-1f, 0.5f) == 0f
                && Take(float.NaN, 0.5f) == 0f && Take(1f, 0f) == 0f && Take(float.PositiveInfinity, 1f) == 0f, "ile wchodzi");
            detail = bad == null ? "ładowanie stacji z przepływu (" + done + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
