using System;

namespace MagiaRuniczna
{
    /// <summary>Czyste reguły części Tiwaz (testowalne; bez UnityEngine).</summary>
    internal static class TiwazStripRules
    {
        /// <summary>Spec v0.40.624: +15% normalny, +7,5% boss.</summary>
        internal const float PhysMul = 1.15f;
        /// <summary>
        /// A boss gets half the normal bonus: +7.5% against +15%.
        /// </summary>
        internal const float PhysMulBoss = 1.075f;

        internal const int Normal = 0;
        internal const int Resistant = 1;
        internal const int VeryResistant = 5;
        internal const int SlightlyResistant = 7;

        /// <summary>Rzucanie pod wroga (TryPourOnTarget) — poza zakresem.</summary>
        internal const bool EnemyPourOn = false;

        /// <summary>Efekt Krwawienie na wrogu / DoT — nigdy w buildzie ani tu.</summary>
        internal const bool BleedOn = false;

        /// <summary>-1 stopień: bardzo odporna→odporna, odporna→lekko odporna, lekko odporna→zwykły, reszta bez zmian.</summary>
        internal static int StepDown(int m)
        {
            // Each step lowers resistance by one level: 5 becomes 1, 1 becomes 7 and 7 becomes 0.
            // Any other value, including 0, comes back unchanged, so applying the step repeatedly
            // stops at 0.
            switch (m)
            {
                case VeryResistant: return Resistant;
                case SlightlyResistant: return Normal;
                case Resistant: return SlightlyResistant;
                default: return m;
            }
        }

        /// <summary>Mnożnik DMG fizycznego (boss lub zwykły wróg).</summary>
        internal static float Phys(bool boss) => boss ? PhysMulBoss : PhysMul;

        /// <summary>
        /// Bosses keep their resistances, so the step-down applies only when this is true, that is,
        /// for non-bosses.
        /// </summary>
        internal static bool Resists(bool boss) => !boss;

        /// <summary>Odporności −1 stopień, fizyczne +15% (boss +7,5%), bez krwawienia.</summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (StepDown(VeryResistant) != Resistant
                || StepDown(Resistant) != SlightlyResistant
                || StepDown(SlightlyResistant) != Normal)
            {
                detail = "stopnie odporności";
                return false;
            }
            // This pins down the values that must stay unchanged: 0, plus 2, 3, 4, 6 and 8. An
            // extra case in StepDown would change one of them and fail here.
            if (StepDown(Normal) != 0 || StepDown(3) != 3 || StepDown(2) != 2
                || StepDown(6) != 6 || StepDown(8) != 8 || StepDown(4) != 4)
            {
                detail = "bez zmian: zwykły, całkowita, słabości";
                return false;
            }
            // The multipliers are scaled before comparing, so float rounding is tolerated: 1.15 ×
            // 100 must be within 0.01 of 115, and 1.075 × 1000 within 0.01 of 1075.
            if (Math.Abs(Phys(false) * 100f - 115f) > 0.01f
                || Math.Abs(Phys(true) * 1000f - 1075f) > 0.01f
                || Resists(true) || !Resists(false))
            {
                detail = "pancerz +15% / boss +7,5%";
                return false;
            }
            detail = "Tiwaz: odporności −1 stopień, fizyczne +15% (boss +7,5%, bez odporności), bez krwawienia";
            return true;
        }
    }
}
