using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfGebo
{
    /// <summary>
    /// Pochłanianie kółka myszy dla Gebo przez wspólną listwę przewijania.
    /// </summary>
    internal static class GeboWheelBlock
    {
        static bool _consume;
        /// <summary>Czy przewinięcia mają być pochłaniane; stan trafia do wspólnej listwy pod kluczem Gebo.</summary>
        internal static bool Consume
        {
            get { return _consume; }
            // Every set is pushed to the shared latch, even when the value has not changed.
            set { _consume = value; MagiaScrollLatch.Set("Gebo", value); }
        }

        /// <summary>
        /// Installing the shared latch patch is left to MagiaScrollLatch, so several runes can call
        /// it.
        /// </summary>
        internal static void TryApply(Harmony harmony) { MagiaScrollLatch.Ensure(harmony); }

        /// <summary>Ząbek kółka zatrzaśnięty w listwie.</summary>
        internal static int ReadNotch()
        {
            return MagiaScrollLatch.LatchedNotch();
        }
    }
}
