/*
 * Reads the plateau-realm fog and cloud settings from nine entries in one config section and turns
 * them into the values the sky code uses. Each property passes the raw entry through a
 * MagiaKraina4195MglaRules function. If Bind has not run, or threw before reaching an entry, that
 * entry is null and the property uses a literal equal to the bound default. ClearNow and
 * PlayerCloud are written by MagiaKraina4195Niebo.Late and read by FogMul, so FogMul reflects the
 * most recent Late call.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaKraina4195Mgla
    {
        // Bind — opcje w sekcji mgły i chmur.
        internal static void Bind(ConfigFile cfg)
        {
            // Any exception is logged and swallowed. Entries bound before the failure keep
            // working, and the rest stay null, so their properties fall back to defaults.
            try
            {
                // BepInEx keys entries by section and key name, so renaming a key or bumping its V
                // suffix starts a fresh entry and ignores the value saved under the old key.
                s_fog = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaMglaSilaV2", 1f, new ConfigDescription(
                    "0.42.201: Kraina Jotunów – gęstość mgły w oddali (1 = umiarkowana mgła, jak w 0.42.194; wcześniej 1,6 = gęsta). Tylko wygląd u tego gracza.",
                    new AcceptableValueRange<float>(0.5f, 3.0f)));
                s_clouds = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaChmuryV1", 1f, new ConfigDescription(
                    "0.42.195: Kraina Jotunów – ile płatów chmur na stałej wysokości (0 = brak, 1 = 14 płatów wokół gracza, 2 = dwa razy więcej).",
                    new AcceptableValueRange<float>(0f, 2.0f)));
                s_cloudY = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaChmuryWysokoscV1", 74f, new ConfigDescription(
                    "0.42.195: Kraina Jotunów – na jakiej wysokości świata (m) wiszą chmury (woda 30 m, wierzch krainy ok. 60 m).",
                    new AcceptableValueRange<float>(40f, 140f)));
                s_shade = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaCienChmurV2", 0.25f, new ConfigDescription(
                    "0.42.195: Kraina Jotunów – jak mocno chmury zacieniają ziemię (0 = bez cienia; jasne plamy słońca wolno wędrują). V2: domyślnie 0,25 (w V1 było 0,35 – za ciemno).",
                    new AcceptableValueRange<float>(0f, 0.8f)));
                s_cover = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaZachmurzenieV1", 0.5f, new ConfigDescription(
                    "0.42.195: Kraina Jotunów – jaka część ziemi jest pod chmurami (0,5 = połowa w słońcu, połowa w cieniu; mniej = więcej słońca).",
                    new AcceptableValueRange<float>(0.1f, 0.9f)));
                s_clear = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaPrzejasnieniaV1", 1f, new ConfigDescription(
                    "0.42.195: Kraina Jotunów – duże przejaśnienie w dzień: szeroki pas bez chmur przechodzi przez okolicę przez ok. 2,5 minuty, mgła wtedy rzednie (0 = brak, 1 = pełne).",
                    new AcceptableValueRange<float>(0f, 1f)));
                s_clearMin = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaPrzejasnieniaCoIleMinutV1", 4f, new ConfigDescription(
                    "0.42.195: Kraina Jotunów – co ile minut przychodzi duże przejaśnienie (ten sam czas u wszystkich graczy).",
                    new AcceptableValueRange<float>(3f, 30f)));
                // This is the only integer entry, limited to 0–8.
                s_night = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaNocneSwiatlaV1", 4, new ConfigDescription(
                    "0.42.195: Kraina Jotunów – ile wędrujących świateł naraz w nocy wokół gracza (świecąca mgiełka, fioletowa albo turkusowa, świeci 20–60 s i gaśnie, potem zapala się gdzie indziej; 0 = brak).",
                    new AcceptableValueRange<int>(0, 8)));
                s_cull = cfg.Bind("15d - Świat – mgła i chmury Płaskowyżu (lokalne)", "KrainaZanikanieOzdobV1", 0.02f, new ConfigDescription(
                    "0.42.195: Kraina Jotunów – ozdoba znika, gdy zajmuje mniej niż tyle wysokości ekranu (0,012 = jak w 0.42.194; więcej = znika bliżej, w mgle i tak słabo widać). Zmiana po ponownym uruchomieniu gry.",
                    new AcceptableValueRange<float>(0.005f, 0.1f)));
            }
            catch (System.Exception ex) { MagiaLog.Site("Kraina4195Mgla.Bind", ex); }
        }

        /// <summary>
        /// Each fallback literal must match the default passed to cfg.Bind, or a null entry would
        /// behave differently from an untouched one; e.g. a null s_clear gives ClearF(1).
        /// </summary>
        internal static float ClearV { get { return MagiaKraina4195MglaRules.ClearF(s_clear != null ? s_clear.Value : 1f); } }
        internal static float ClearMinV { get { return MagiaKraina4195MglaRules.ClearMinF(s_clearMin != null ? s_clearMin.Value : 4f); } }
        internal static int NightV { get { return MagiaKraina4195MglaRules.NightF(s_night != null ? s_night.Value : 4); } }
        internal static float FogV { get { return MagiaKraina4195MglaRules.Fog(s_fog != null ? s_fog.Value : 1f); } }
        internal static float CloudsV { get { return MagiaKraina4195MglaRules.Clouds(s_clouds != null ? s_clouds.Value : 1f); } }
        internal static float CloudYV { get { return MagiaKraina4195MglaRules.CloudY(s_cloudY != null ? s_cloudY.Value : 74f); } }
        internal static float ShadeV { get { return MagiaKraina4195MglaRules.Shade(s_shade != null ? s_shade.Value : 0.25f); } }
        internal static float CoverV { get { return MagiaKraina4195MglaRules.CoverF(s_cover != null ? s_cover.Value : 0.5f); } }
        /// <summary>
        /// The cache starts on sentinels, so the first Thr call recomputes unless the seed is
        /// int.MinValue and the cover is exactly -1.
        /// </summary>
        private static int s_thrSeed = int.MinValue;
        private static float s_thrCover = -1f;
        private static float s_thr = 0.44f;
        /// <summary>
        /// Memoises the threshold per (seed, cover) pair. For example, seed 123 with cover 0.5 is
        /// computed once and reused every frame, and changing the cover setting to 0.6 forces one
        /// recompute.
        /// </summary>
        internal static float Thr(int seed)
        {
            var c = CoverV;
            if (seed != s_thrSeed || c != s_thrCover) { s_thr = MagiaKraina4195MglaRules.Threshold(seed, c); s_thrSeed = seed; s_thrCover = c; }
            return s_thr;
        }
        internal static float CullV { get { return MagiaKraina4195MglaRules.Cull(s_cull != null ? s_cull.Value : 0.02f); } }

        /// <summary>
        /// Late sets both to 0 outside the realm or when shading is off, so FogMul then gets no
        /// cloud or clearing effect.
        /// </summary>
        internal static float ClearNow, PlayerCloud;

        // Chmura nad graczem dodaje gęstości, przejaśnienie ją odejmuje (do 35% przy pełnym przejaśnieniu).
        internal static float FogMul(float blend)
        {
            // The clearing factor is 1 - 0.35·ClearNow·blend with both terms clamped: ClearNow 1
            // and blend 1 give 0.65, ClearNow 0.5 and blend 1 give 0.825, and blend 0 leaves the
            // rules result unchanged.
            return MagiaKraina4195MglaRules.FogMul(FogV, blend, PlayerCloud) * (1f - 0.35f * MagiaKraina4195MglaRules.Clamp01(ClearNow) * MagiaKraina4195MglaRules.Clamp01(blend));
        }

        /// <summary>
        /// These stay null until Bind assigns them, which is what the property null checks guard
        /// against.
        /// </summary>
        private static ConfigEntry<float> s_fog, s_clouds, s_cloudY, s_shade, s_cull, s_cover, s_clear, s_clearMin;
        private static ConfigEntry<int> s_night;
    }
}
