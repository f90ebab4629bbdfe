namespace MagiaRuniczna
{
    // 0.40.277 – mechanika wielosekundowego ładowania bez Unity i bez odczytów gry.
    // Naliczanie nie pociąga więcej niż zostało w zapasie, zatrzymuje się na progu
    // (nie przekracza go), anulowanie zeruje stan; bezpiecznik LoadFuse (1000 Y).
    internal sealed class EnergyLoadState
    {
        /// <summary>
        /// NaN means there is no threshold.
        /// </summary>
        private readonly float _threshold;
        /// <summary>
        /// Set by End or Cancel. After that, Tick always returns 0.
        /// </summary>
        private bool _closed;

        internal float Loaded { get; private set; }
        internal bool Reached { get; private set; }

        internal EnergyLoadState(float threshold)
        {
            _threshold = threshold;
        }

        // Dostawa: daje ile może (najwyżej want, nie ponad zapas, nie ponad bezpiecznik, nie
        // ponad próg); po osiągnięciu progu lub zamknięciu nie daje nic.
        internal float Tick(float want, float available)
        {
            if (_closed || Reached || want <= 0f) { return 0f; }
            float capac = MagiaEnergyRules.LoadFuse - Loaded;
            // available counts the whole supply including what is already loaded, so the room left
            // is what remains beyond Loaded.
            float room = available - Loaded;
            float give = want;
            if (give > room) { give = room; }
            if (give > capac) { give = capac; }
            if (!float.IsNaN(_threshold))
            {
                float toThr = _threshold - Loaded;
                // Reaching or crossing the threshold clamps the give to the exact remainder and
                // stops further ticks.
                if (give >= toThr) { give = toThr; Reached = true; }
            }
            // Covers room, capacity or the remainder to the threshold being zero or negative.
            if (give <= 0f) { return 0f; }
            Loaded += give;
            return give;
        }

        // Koniec powodzenia: zwraca to, co zostało naładowane.
        internal float End()
        {
            _closed = true;
            return Loaded;
        }

        // Anulowanie: zwrot zero, licznik zerowy.
        internal float Cancel()
        {
            _closed = true;
            // Nothing is refunded. Loaded is zeroed, so End after Cancel returns 0.
            Loaded = 0f;
            return 0f;
        }
    }
}
