/*
 * Binds an admin-only config toggle for softened ship descent and supplies pure helpers that cap
 * how fast a ship may sink near a surface. The height used is the smaller of hull clearance and a
 * usable gap reading. The allowed sink speed grows by 0.5 m/s per meter of that height from a
 * floor of 0.6 m/s, and is never more than the normal vertical speed. Climbing is passed through
 * untouched.
 */
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    internal static class MagiaShipFlightSoft
    {
        internal static ConfigEntry<bool> Cfg;

        /// <summary>
        /// Reads as enabled until Bind has run, which matches Default being true.
        /// </summary>
        internal static bool On { get { return Cfg == null || Cfg.Value; } }

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", SoftDescentRules.Key,
                SoftDescentRules.Default,
                new ConfigDescription(
                    "0.40.313: lot statkiem – prędkość SCHODZENIA maleje tuż nad powierzchnią (od ok. 4,8 m nad wodą "
                    + "albo gruntem do ok. 0,6 m/s przy dotknięciu), żeby statek nie odbijał się od progu wyporności gry "
                    + "i nie uderzał w grunt z pełną prędkością. Nic nie blokuje (klawisz w dół dalej schodzi), nie rusza "
                    + "wznoszenia, kosztów ani obrażeń, nie kończy lotu. Fałsz = jak 0.40.301.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }

    internal static class SoftDescentRules
    {
        internal const bool Default = true;
        internal const string Key = "StatekLotLagodneSchodzenieV1";

        internal const float MinDescent = 0.6f;
        internal const float PerMeter = 0.5f;
        internal const float GapNone = 50f;

        internal static float Height(float hullClear, float gap)
        {
            float h = hullClear < 0f ? 0f : hullClear;
            // The gap replaces hull clearance only when it is a number, below 50 m and smaller;
            // e.g. hullClear 3, gap 1.2 gives 1.2, while a NaN gap or a gap of 60 gives 3.
            if (!float.IsNaN(gap) && gap < GapNone && gap < h)
                h = gap < 0f ? 0f : gap;
            return h;
        }

        internal static float MaxDescent(float height, float vertSpeed)
        {
            // Example: height 2 gives 0.6 + 0.5*2 = 1.6 m/s; if vertSpeed is 1.2, the result is
            // 1.2.
            float allowed = MinDescent + PerMeter * (height < 0f ? 0f : height);
            return allowed > vertSpeed ? vertSpeed : allowed;
        }

        internal static float Limit(bool on, float vyT, float height, float vertSpeed)
        {
            // Zero or upward speed and a disabled toggle return the input unchanged.
            if (!on || vyT >= 0f) return vyT;
            float allowed = MaxDescent(height, vertSpeed);
            // Example: vyT -5 with allowed 1.6 becomes -1.6, while -1 stays -1.
            return vyT < -allowed ? -allowed : vyT;
        }
    }
}
