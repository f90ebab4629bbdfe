/*
 * Binds three on/off switches for the rune-circle map under one config section and exposes each
 * through a read-only property. Callers can query the properties before Bind runs, and every
 * switch then reads as on.
 */
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    /// <summary>Przełączniki mapy kręgów: cieniowany teren, podziałka, obraz mapy gry.</summary>
    internal static class MagiaMapTerrain
    {
        static ConfigEntry<bool> s_terrain, s_scale, s_native;

        internal static void Bind(ConfigFile cfg)
        {
            s_terrain = cfg.Bind("1 - Grimuar", "MapaTerenV1", true, "Mapa kręgów: teren cieniowany z wysokości, lasu i mgły odkrycia.");
            s_scale = cfg.Bind("1 - Grimuar", "MapaPodzialkaV1", true, "Mapa kręgów: podziałka w rogu mapy.");
            s_native = cfg.Bind("1 - Grimuar", "MapaObrazGryV1", true, "Mapa kręgów: obraz dużej mapy gry, gdy teren nie powstanie.");
        }

        /// <summary>
        /// A null entry means Bind has not run yet, so the switch counts as on instead of throwing.
        /// </summary>
        internal static bool TerrainOn { get { return s_terrain == null || s_terrain.Value; } }
        internal static bool ScaleOn { get { return s_scale == null || s_scale.Value; } }
        internal static bool NativeOn { get { return s_native == null || s_native.Value; } }
    }
}
