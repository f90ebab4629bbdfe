/*
 * Fixed Tiwaz rules: StepDown lowers a resistance code by one step, Phys picks the physical
 * multiplier for normal or boss targets, Resists tells whether resistances change, and SelfTest
 * checks these against the expected values.
 */
namespace MagiaRuniczna;

/// <summary>
/// Tiwaz: odporności o stopień niżej, pancerz +15% (boss +7,5%,
/// bez zmiany odporności), bez krwawienia.
/// </summary>
internal static class TiwazStripRules
{
    // pancerz +15% zwykła / +7,5% boss
    internal const float PhysMul = 1.15f;
    internal const float PhysMulBoss = 1.075f;
    // odporność o stopień niżej
    internal const int Normal = 0;
    internal const int Resistant = 1;
    internal const int VeryResistant = 5;
    internal const int SlightlyResistant = 7;

    internal const bool EnemyPourOn = false;

    internal const bool BleedOn = false;

    /// <summary>
    /// The chain runs 5 → 1 → 7 → 0, and every other code, 0 included, comes back unchanged, so
    /// repeated calls settle at 0.
    /// </summary>
    internal static int StepDown(int m)
    {
        switch (m)
        {
            case VeryResistant: return Resistant;        // 5→1
            case SlightlyResistant: return Normal;       // 7→0
            case Resistant: return SlightlyResistant;    // 1→7
            default: return m;                            // 0,2,3,4,6,8
        }
    }

    /// <summary>Pancerz +15% / boss +7,5%; odporności bez zmian przy bossie.</summary>
    internal static float Phys(bool boss) => boss ? PhysMulBoss : PhysMul;

    /// <summary>
    /// False for bosses, matching the rule that boss resistances stay as they are.
    /// </summary>
    internal static bool Resists(bool boss) => !boss;

    /// <summary>
    /// Stops at the first failed group and names it in detail; on success detail holds a one-line
    /// summary.
    /// </summary>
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

        if (StepDown(Normal) != Normal
            || StepDown(3) != 3 || StepDown(2) != 2 || StepDown(6) != 6
            || StepDown(8) != 8 || StepDown(4) != 4)
        {
            detail = "bez zmian: zwykły, całkowita, słabości";
            return false;
        }

        // Multipliers are compared after scaling, 1.15 × 100 = 115 and 1.075 × 1000 = 1075, within
        // 0.01, since float products are not exact.
        if (System.Math.Abs(Phys(false) * 100f - 115f) > 0.01f
            || System.Math.Abs(Phys(true) * 1000f - 1075f) > 0.01f
            || Resists(true) || !Resists(false))
        {
            detail = "pancerz +15% / boss +7,5%";
            return false;
        }

        detail = "Tiwaz: odporności −1 stopień, fizyczne +15% "
                 + "(boss +7,5%, bez odporności), bez krwawienia";
        return true;
    }
}
