/*
 * Holds two local map-fog settings, edge erosion in pixels and full or soft fog, and gives
 * fallbacks before binding. Bind also binds MagiaMapTerrain's settings, so one call sets up both.
 */
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    /// <summary>Ustawienia mgły na mapie kręgów (lokalne, nie synchronizowane).</summary>
    internal static class MagiaMapFog
    {
        static ConfigEntry<int> s_erode;
        static ConfigEntry<bool> s_full;

        internal static void Bind(ConfigFile cfg)
        {
            s_erode = cfg.Bind("1 - Grimuar", "MapaMglaKrawedzPxV1", 2, new ConfigDescription(
                "Mapa kręgów: o ile pikseli mgła zachodzi na brzeg odkrytego terenu (0 = bez zmian, jak mapa gry).",
                new AcceptableValueRange<int>(0, 8)));
            s_full = cfg.Bind("1 - Grimuar", "MapaMglaPelnaV1", true,
                "Mapa kręgów: mgła całkiem zakrywa nieodkryty teren (fałsz = półprzezroczysta).");
            MagiaMapTerrain.Bind(cfg);
        }

        /// <summary>
        /// Before Bind this returns 2, and negative values read as 0.
        /// </summary>
        internal static int ErodePx { get { return s_erode == null ? 2 : s_erode.Value < 0 ? 0 : s_erode.Value; } }

        /// <summary>
        /// Before Bind the fog counts as full.
        /// </summary>
        internal static bool Full { get { return s_full == null || s_full.Value; } }
    }
}
