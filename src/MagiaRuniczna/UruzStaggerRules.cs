/*
 * Float rules for a chance that grows with each blocked hit. Next adds a fixed step up to a cap,
 * After drops the chance to zero once it fires, and Roll cuts it to a third for bosses. The chance
 * is not stored here: each call takes the previous value and returns the new one.
 */
namespace MagiaRuniczna;

// #11 - urok blokowania uderzenia tarcza: +2% za każdy zablokowany cios,
// najwyżej 20%, po zadziałaniu od 0, szansa na bossie podzielona przez 3.
internal static class UruzStaggerRules
{
    internal const float PerHit = 0.02f;
    internal const float Cap = 0.2f;

    /// <summary>
    /// NaN or a negative value restarts from 0. For example, 0.1 gives 0.12, and from 0 ten calls
    /// reach the 0.2 cap, where it stays.
    /// </summary>
    internal static float Next(float prev)
    {
        float p = float.IsNaN(prev) ? 0f : prev;
        if (p < 0f) p = 0f;
        return System.Math.Min(Cap, p + PerHit);
    }

    internal static float After(float chance, bool fired) { return fired ? 0f : chance; }

    /// <summary>
    /// Boss chance is a third of the normal one, so 0.18 becomes 0.06.
    /// </summary>
    internal static float Roll(float chance, bool boss) { return boss ? chance / 3f : chance; }

    /// <summary>
    /// Returns true only when every check passes. On failure, detail names the first failing check.
    /// </summary>
    internal static bool SelfTest(out string detail)
    {
        string? fail = null;
        float p = 0f;
        for (int i = 0; i < 15; i++) p = Next(p);
        if (System.Math.Abs(p - Cap) > 0.00001f) fail = "pułap 20% (" + p + ")";
        else if (System.Math.Abs(Next(0f) - PerHit) > 0.000001f
            || System.Math.Abs(Next(0.1f) - 0.12f) > 0.000001f) fail = "+2% za cios";
        else if (After(0.14f, true) != 0f || System.Math.Abs(After(0.14f, false) - 0.14f) > 0.000001f) fail = "zero po zadziałaniu";
        else if (System.Math.Abs(Roll(0.18f, true) - 0.06f) > 0.000001f || Roll(0.18f, false) != 0.18f) fail = "boss 1/3";
        detail = fail ?? "+2% za cios, najwyżej 20%, po zadziałaniu od 0, boss 1/3";
        return fail == null;
    }
}
