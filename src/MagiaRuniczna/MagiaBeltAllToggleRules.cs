/*
 * Decides what a single toggle-all button on the belt does and how it is labelled. TurnOn and
 * Label are meant to chain: TurnOn picks enable or disable, Label turns that into text.
 */
namespace MagiaRuniczna
{
    internal static class MagiaBeltAllToggleRules
    {
        internal static bool AnyEffect(bool[] has)
        {
            if (has == null)
            {
                return false;
            }

            for (int i = 0; i < has.Length; i++)
            {
                if (has[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when some slot holds an effect that is off, so the button enables; if every held
        /// effect is already on it disables. Only the overlapping length is checked.
        /// </summary>
        internal static bool TurnOn(bool[] on, bool[] has)
        {
            if (on == null || has == null)
            {
                return false;
            }

            int n = on.Length < has.Length ? on.Length : has.Length;
            for (int i = 0; i < n; i++)
            {
                if (has[i] && !on[i])
                {
                    return true;
                }
            }

            return false;
        }

        internal static string Label(bool turnOn)
        {
            // Each label passes a Polish and an English text to MagiaLang.L.
            return turnOn
                ? MagiaLang.L("Włącz\nwszystkie", "Enable\nall")
                : MagiaLang.L("Wyłącz\nwszystkie", "Disable\nall");
        }

        internal static bool SelfTest(out string why)
        {
            // Holds the failure text until every case passes, then is replaced with the success
            // text.
            why = "przycisk wszystkich";
            if (!TurnOn(new[] { true, false, false }, new[] { true, true, false }))
            {
                return false;
            }

            if (TurnOn(new[] { true, true, false }, new[] { true, true, false }))
            {
                return false;
            }

            // A fresh bool[2] is all false, so AnyEffect must report none.
            if (AnyEffect(new bool[2]))
            {
                return false;
            }

            why = "włącz/wyłącz wszystkie";
            return true;
        }
    }
}
