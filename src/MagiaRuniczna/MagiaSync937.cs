/*
 * Binds configuration entries marked admin-only, adding a server-sync note to each description.
 * Registers the Mannaz focus cost through that helper.
 */
using System;
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    // Wiązanie ustawień synchronizowanych z serwera (zmieniać może tylko administrator).
    internal static class MagiaSync937
    {
        /// <summary>
        /// Wraps ConfigFile.Bind. The range may be null for an unbounded entry.
        /// </summary>
        internal static ConfigEntry<T> B<T>(ConfigFile cfg, string sec, string key,
                                  T def, string desc,
                                  AcceptableValueBase range = null)
        {
            return cfg.Bind(sec, key, def,
                new ConfigDescription(desc + " (0.40.937: synchronizowane z serwera)",
                    range,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

		// Klucz kosztu skupienia wzroku Mannaz (domyślnie 1.5, zakres 0..20).
        internal const string MannazFocusKeyV2 = "MannazWzrokSkupienieObciazenieV2";

        /// <summary>
        /// A null config is skipped. A binding failure is logged and leaves FocusCostCfg as it was.
        /// </summary>
        internal static void Mannaz(ConfigFile cfg)
        {
            try
            {
                if (cfg == null) return;
                // Binding under the V2 key starts from the default rather than from any value
                // stored under the V1 key.
                MannazVision.FocusCostCfg = B(cfg, "17 - Astralny wzrok", MannazFocusKeyV2,
                    1.5f, "Obciążenie przepływu na sekundę, dopóki przy Mannaz trzymasz E i wzrok jest skupiony. Zwykły wzrok zostaje przy dawnym koszcie. Zastępuje MannazWzrokSkupienieObciazenieV1.",
                    new AcceptableValueRange<float>(0f, 20f));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSync937.Mannaz", ex);
            }
        }
    }
}
