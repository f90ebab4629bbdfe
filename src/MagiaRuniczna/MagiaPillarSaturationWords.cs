namespace MagiaRuniczna
{
    /// <summary>
    /// Stopień nasycenia słupa opisany słowami: brak, procent albo pełne nasycenie.
    /// </summary>
    internal static class MagiaPillarSaturationWords
    {
        /// <summary>
        /// Step count that means full saturation; Of maps 1..3 to 25%, 50%, 75% by integer
        /// division, e.g. 3 * 100 / 4 = 75.
        /// </summary>
        internal const int Full = 4;

        internal static string Of(int step)
        {
            // Zero and negative steps both read as no saturation, and steps above Full read as
            // full, so any int is accepted.
            if (step <= 0) return "bez nasycenia";
            if (step >= Full) return "pełne nasycenie";
            return "nasycenie " + step * 100 / Full + "%";
        }
    }
}
