using System;

namespace MagiaRuniczna
{
    // Mannaz: cios oznacza wroga piętnem; KAŻDY gracz bije go później silniej
    // (boss dostaje 1/3 premii). LOGIKA CZYSTA (bez Unity/RPC): o aktywności
    // decyduje czas, premia sumuje się z Ansuz.
    internal static class MannazMarkRules
    {
        /// <summary>
        /// A fraction, not a percent: 0.20 adds 20% weapon damage.
        /// </summary>
        internal const float DefaultBonus = 0.20f;   // +20% do obrażeń bronią
        internal const float DefaultMarkSec = 20f;   // stała pieczęć, 20 s

        internal const string BonusKey = "MannazBronPremiaProcentV1";   // np. 0.20 = +20%
        internal const string SecKey = "MannazBronPietnoSekundyV1";     // stała 20 s

        // Aktywne, dopóki do czasu zostało > 0.
        internal static bool Active(double until, double now)
        {
            // Strict comparison: the mark has already expired at the exact moment until equals
            // now.
            return until > now;
        }

        // Dodatek od jednego gracza (nie mnożnik!). 0 gdy brak pieczęci; 1/3 na
        // bossie.
        internal static float Add(bool marked, float bonus, bool boss)
        {
            if (!marked) return 0f;
            // A negative bonus counts as 0, so a mark never lowers damage.
            float a = Math.Max(0f, bonus);
            // Bosses get a third of the bonus, so 0.20 becomes about 0.0667.
            if (boss) return a / 3f;
            return a;
        }

        // Mnożnik do mnożników Ansuz: 1 + dodatek Ansuz + dodatek Mannaza.
        // Ansuz +15% + Mannaz +20% = 1.35, nigdy 1.15*1.20 = 1.38.
        internal static float Mul(float ansuzAdd, float mannazAdd)
        {
            // The bonuses add rather than multiply, and a negative one counts as 0, so the result
            // is never below 1.
            return 1f + Math.Max(0f, ansuzAdd) + Math.Max(0f, mannazAdd);
        }

        internal static bool SelfTest(out string detail)
        {
            string failed = null;
            if (!Active(120d, 110d) || Active(110d, 110d) || Active(100d, 110d))
            {
                failed = "czas piętna";
            }
            else if (Math.Abs(Add(true, DefaultBonus, false) - DefaultBonus) > 1e-5f
                     || Add(false, DefaultBonus, false) != 0f
                     || Math.Abs(Add(true, DefaultBonus, true) - 0.06666667f) > 1e-5f)
            {
                failed = "dodatek";
            }
            else if (Math.Abs(Mul(0.15f, DefaultBonus) - 1.35f) > 1e-5f
                     || Mul(0f, 0f) != 1f
                     || Math.Abs(Mul(0f, DefaultBonus) - 1.2f) > 1e-5f)
            {
                failed = "sumowanie z Ansuz";
            }
            detail = failed ?? "cios oznacza, +20% od każdego gracza przez 20 s (boss 1/3), sumuje się z Ansuz (+15% + 20% = +35%)";
            return failed == null;
        }
    }
}
