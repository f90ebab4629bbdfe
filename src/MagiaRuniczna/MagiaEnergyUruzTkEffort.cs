namespace MagiaRuniczna
{
    // Wysiłek Uruz: przez 10 s od Begin obciążenie przepływu 0,5 Y/s (klucz "uruz:tk.wysilek"), gdy tryb obciążeń
    // jest włączony; po czasie obciążenie jest zdejmowane.

    internal static class MagiaEnergyUruzTkEffort
    {
        private static float s_until;

        internal static void Begin()
        {
            // Calling Begin again restarts the 10 s window, it does not add to it.
            s_until = UnityEngine.Time.time + 10f;
        }

        internal static void Tick()
        {
            // Time runs out first, so the load is removed even if burdens were turned off
            // meanwhile.
            if (UnityEngine.Time.time >= s_until) { MagiaEnergy.BurdenRelease("uruz:tk.wysilek"); return; }
            if (!MagiaEnergy.BurdenOn) return;
            MagiaEnergy.BurdenHold("uruz:tk.wysilek", 0.5f);
        }
    }
}
