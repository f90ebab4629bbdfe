using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RuneOfGebo
{
    // Blokada kółka myszy dla Gebo: stan przekazywany do wspólnego
    // zatrzasku przewijania, z którego czytany jest też zapamiętany skok.
    internal static class GeboWheelBlock
    {
        private static bool _consume;
        internal static bool Consume
        {
            get { return _consume; }
            // Every write also updates the shared scroll latch under the "Gebo" key, so other
            // runes see the lock.
            set { _consume = value; MagiaRuniczna.MagiaScrollLatch.Set("Gebo", value); }
        }
        internal static void TryApply(HarmonyLib.Harmony harmony)
        {
            MagiaRuniczna.MagiaScrollLatch.Ensure(harmony);
        }
        /// <summary>
        /// The notch comes from the shared latch, not from this class's own state.
        /// </summary>
        internal static int ReadNotch()
        {
            return MagiaRuniczna.MagiaScrollLatch.LatchedNotch();
        }
    }
}
