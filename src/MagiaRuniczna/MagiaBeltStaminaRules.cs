/*
 * Keeps belt stamina rules as pure functions: regen is a fixed 1 multiplier and the max bonus
 * equals the positive stam value. SelfTest sets why to a failure label or to a success text.
 */
using System;

namespace MagiaRuniczna
{
    // Kondycja Pasa (bez Unity): regen bez zmian, maks = stam realny.
    internal static class MagiaBeltStaminaRules
    {
        internal static float RegenMul(float stam)
        {
            return 1.0f;
        }
        /// <summary>
        /// Zero, negative and NaN give 0, because NaN &gt; 0 is false. For example, 30 gives 30.
        /// </summary>
        internal static float MaxBonus(float stam) => stam > 0f ? stam : 0f;

        internal static bool SelfTest(out string why)
        {
            why = "kondycja Pasa";
            if (Math.Abs(RegenMul(30f) - 1f) > 0.0001f)
            {
                return false;
            }
            if (Math.Abs(MaxBonus(30f) - 30f) > 0.0001f || Math.Abs(MaxBonus(-5f)) > 0.0001f)
            {
                return false;
            }
            why = "kondycja do maksimum";
            return true;
        }
    }
}
