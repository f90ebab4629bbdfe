/*
 * Rules for pentagram map pins: the label chosen from the site value, pin lifetime from expiry,
 * hold and held state, and hiding under a nearby quest pin. SelfTest561 checks all three.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Reguły pinezek pentagramu na mapie.</summary>
    internal static class PentagramPinRules
    {
        internal const string LabelOdyn = "Sieć Odyna";
        internal const string LabelSeal = "Pieczęć";
        internal const float ScanSeconds = 3f;
        internal const float SendSeconds = 15f;
        internal const float MergeMeters = 3f;

        internal static string Label(int site)
        {
            // Site values of 0 or below get the seal label; anything positive gets the other.
            return site <= 0 ? LabelSeal : LabelOdyn;
        }

        internal static bool Alive(long until, long hold, bool held, double nowMs)
        {
            // A pin lives while held, when untimed, or while the clock is unready; otherwise the
            // later of until and hold must lie in the future. Example: until 500, hold 2000, now
            // 1000 is alive.
            return held || until <= 0L || nowMs <= 0d || Math.Max(until, hold) > nowMs;
        }

        /// <summary>Pinezkę zasłania pinezka zadania w promieniu MergeMeters.</summary>
        internal static bool HiddenByQuest(bool questPin, float dx, float dz)
        {
            // Squared distance against 9 m²; an offset of (3, 3) gives 18 and is not hidden.
            return questPin && dx * dx + dz * dz <= MergeMeters * MergeMeters;
        }

        internal static bool SelfTest561()
        {
            bool labels = Label(0) == LabelSeal && Label(1) == LabelOdyn && Label(2) == LabelOdyn;
            bool alive = Alive(0L, 0L, false, 1000d) && Alive(5000L, 0L, false, 1000d)
                && !Alive(500L, 0L, false, 1000d) && Alive(500L, 2000L, false, 1000d)
                && Alive(500L, 0L, true, 1000d);
            bool hidden = HiddenByQuest(true, 1f, 2f) && !HiddenByQuest(false, 0f, 0f) && !HiddenByQuest(true, 3f, 3f);
            return labels & alive & hidden;
        }
    }
}
