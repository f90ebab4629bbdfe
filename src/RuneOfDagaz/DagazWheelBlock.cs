/*
 * Lets Dagaz claim the mouse wheel through the shared scroll latch. TryApply makes sure the latch
 * patches exist, Consume mirrors its value into the latch under the Dagaz key, and ReadNotch
 * returns the latched wheel step.
 */
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDagaz
{
    /// <summary>Runa Dagaz: blokada kółka myszy przez wspólny zatrzask
    /// przewijania i odczyt zatrzaśniętego skoku.</summary>
    internal static class DagazWheelBlock
    {
        private static bool _consume;

        internal static bool Consume
        {
            get { return _consume; }
            set
            {
                _consume = value;
                MagiaScrollLatch.Set("Dagaz", value);
            }
        }

        internal static void TryApply(Harmony harmony)
        {
            MagiaScrollLatch.Ensure(harmony);
        }

        internal static int ReadNotch()
        {
            return MagiaScrollLatch.LatchedNotch();
        }
    }
}
