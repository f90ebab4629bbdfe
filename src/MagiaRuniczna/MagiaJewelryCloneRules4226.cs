/*
 * Treats a jewel as a clone when any one of three match signals holds, and the self-test checks
 * the single-signal and no-signal cases.
 */
namespace MagiaRuniczna;

internal static class MagiaJewelryCloneRules4226
{
    internal const float DedupeEverySec = 5f;

    internal static bool IsClone(bool fullMatch, bool sameId, bool stableMatch) =>
        fullMatch || sameId || stableMatch;

    /// <summary>
    /// Returns false with the first message when a case fails, and true with the second message
    /// when all cases pass.
    /// </summary>
    internal static bool SelfTest(out string why)
    {
        why = "klon ozdoby";
        if (!IsClone(false, true, false)) return false;
        if (!IsClone(false, false, true)) return false;
        if (IsClone(false, false, false)) return false;
        why = "klon ozdoby usuwany, nie na ziemię";
        return true;
    }
}
