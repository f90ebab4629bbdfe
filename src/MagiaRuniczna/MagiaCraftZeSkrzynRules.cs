/*
 * Holds the rules for crafting from chests as plain functions of numbers, so counting, range and
 * timeout can be checked without the game; SelfTest runs them on fixed cases.
 */
using System;

namespace MagiaRuniczna
{
    // Czysta logika wytwarzania ze skrzyń. Unity, ZNetView i ekwipunek gracza nie
    // wchodzą do środka: dzięki temu zasięg i licznik sztuk są testowalne bez gry.
    internal static class MagiaCraftZeSkrzynRules
    {
        internal const float DefaultRange = 20f;
        internal const float TimeoutSec = 4f;

        internal static int Missing(int need, int inBag)
        {
            // The shortfall never goes negative: a need of 5 with 3 in the bag gives 2.
            return need <= inBag ? 0 : need - inBag;
        }

        internal static int Take(int stack, int missing)
        {
            return stack > 0 && missing > 0 ? Math.Min(stack, missing) : 0;
        }

        internal static bool InRange(float dx, float dy, float dz, float range)
        {
            // Compares squared distance with squared range, so no square root is needed. (10, 0,
            // 10) gives 200 <= 400, which is inside a range of 20. Any NaN offset or a range of
            // zero or less always fails.
            return !float.IsNaN(dx) && !float.IsNaN(dy) && !float.IsNaN(dz) &&
                range > 0f && dx * dx + dy * dy + dz * dz <= range * range;
        }

        internal static bool Finished(bool allHere, float started, float now)
        {
            // A clock reading earlier than the start also ends the wait, so a reset clock cannot
            // extend it.
            return allHere || now - started >= TimeoutSec || now < started;
        }

        internal static bool SelfTest(out string why)
        {
            // Each group sets why before its checks, so a failure returns that group's label.
            why = "brak";
            if (Missing(5, 3) != 2 || Missing(3, 5) != 0 || Missing(0, 0) != 0) return false;
            why = "stos";
            if (Take(10, 4) != 4 || Take(3, 4) != 3 || Take(0, 4) != 0 || Take(5, 0) != 0) return false;
            why = "zasięg";
            if (!InRange(10f, 0f, 10f, DefaultRange) || InRange(20f, 1f, 0f, DefaultRange) ||
                InRange(float.NaN, 0f, 0f, DefaultRange) || InRange(0f, 0f, 0f, 0f)) return false;
            why = "czas";
            if (!Finished(true, 0f, 0f) || Finished(false, 10f, 12f)) return false;
            if (!Finished(false, 10f, 14.1f) || !Finished(false, 10f, 9f)) return false;
            why = "wytwarzanie ze skrzyń";
            return true;
        }
    }
}
