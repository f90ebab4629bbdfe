/*
 * Turns a pool value and its cap into a clamped fill from 0 to 1 and a bar state, and names each
 * state for the header. Low takes precedence over flight input: at or below 20 % of the cap the
 * state is Low, whether or not flying or Shift is held. SelfTest checks these rules against fixed
 * cases and returns a short summary.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaAltarLotBarRules
    {
        /// <summary>
        /// The threshold is inclusive. With a cap of 1200, a pool of 240 is Low and 241 is not, as
        /// SelfTest checks.
        /// </summary>
        internal const float LowFrac = 0.20f;

        internal enum State
        {
            Ready = 0,
            Flying = 1,
            Boost = 2,
            Low = 3
        }

        /// <summary>
        /// Any NaN or infinite input, or a cap of zero or less, yields 0, which Of then treats as
        /// Low.
        /// </summary>
        internal static float Fill(float pool, float cap)
        {
            if (float.IsNaN(pool) || float.IsInfinity(pool) ||
                float.IsNaN(cap) || float.IsInfinity(cap) || cap <= 0f)
                return 0f;
            float f = pool / cap;
            if (f < 0f) return 0f;
            if (f > 1f) return 1f;
            return f;
        }

        internal static State Of(bool flying, bool shift, float pool, float cap)
        {
            if (Fill(pool, cap) <= LowFrac) return State.Low;
            // Shift held without flying stays Ready.
            if (flying && shift) return State.Boost;
            if (flying) return State.Flying;
            return State.Ready;
        }

        internal static string HeaderLabel(State st)
        {
            switch (st)
            {
                case State.Flying: return "Lot";
                case State.Boost: return "Przyspieszenie (Shift)";
                case State.Low: return "Mało energii";
                default: return "Gotowy do lotu";
            }
        }

        /// <summary>
        /// Returns true only if every case holds. Because &amp;= does not short-circuit, every case
        /// is still evaluated after one fails.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            bool ok = true;
            ok &= Fill(0f, 1200f) == 0f && Fill(600f, 1200f) == 0.5f && Fill(1200f, 1200f) == 1f;
            ok &= Fill(1500f, 1200f) == 1f && Fill(-10f, 1200f) == 0f;
            ok &= Fill(100f, 0f) == 0f;
            ok &= Fill(float.NaN, 1200f) == 0f && Fill(100f, float.NaN) == 0f;
            ok &= Of(false, false, 600f, 1200f) == State.Ready;
            ok &= Of(true, false, 600f, 1200f) == State.Flying;
            ok &= Of(true, true, 600f, 1200f) == State.Boost;
            ok &= Of(false, true, 600f, 1200f) == State.Ready;
            ok &= Of(true, true, 241f, 1200f) == State.Boost;
            ok &= Of(true, true, 240f, 1200f) == State.Low;
            ok &= Of(true, false, 240f, 1200f) == State.Low;
            ok &= Of(false, false, 240f, 1200f) == State.Low;
            ok &= Of(false, false, 0f, 1200f) == State.Low;
            detail = ok
                ? "fill 0…1, Ready/Flying/Boost, Low≤20% nadpisuje"
                : "BŁĄD MagiaAltarLotBarRules";
            return ok;
        }
    }
}
