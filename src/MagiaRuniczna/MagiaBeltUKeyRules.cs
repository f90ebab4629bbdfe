/*
 * Treats a U key hold of 0.4 seconds or more as long and halves a positive book equip time,
 * turning zero or negative times into zero; SelfTest checks both with sample values.
 */
namespace MagiaRuniczna {
    // Klawisz U: krótkie wciśnięcie = cały Pas, długie = panel.
    internal static class MagiaBeltUKeyRules {
        internal const float LongPress = 0.40f;
        internal static bool IsLong(float held) { return held >= LongPress; }
        internal static float BookEquip(float vanilla) { return vanilla > 0f ? vanilla * 0.5f : 0f; }
        internal static bool SelfTest(out string why) {
            bool ok = !IsLong(0.1f) && !IsLong(0.39f) && IsLong(LongPress) && IsLong(2f)
                && BookEquip(1f) == 0.5f && BookEquip(-1f) == 0f;
            why = ok ? "U: krótko = cały Pas, 0,4 s = panel" : "zły próg U"; return ok;
        }
    }
}
