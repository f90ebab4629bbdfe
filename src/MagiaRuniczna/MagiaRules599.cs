/*
 * Registers a single boolean config entry, which defaults to true. ZapasCfg stays null until Bind
 * runs, so Bind must be called with the plugin's ConfigFile before the entry is read.
 */
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    /// <summary>
    /// .599, wpis 0.40 Księga Run: nazwa bufora energii („zapas", nie „pula").
    /// </summary>
    internal static class MagiaRules599
    {
        public const string ZapasKey = "SlowoZapasWszedzieV1";
        public static ConfigEntry<bool> ZapasCfg;

        public static void Bind(ConfigFile cfg)
        {
            ZapasCfg = cfg.Bind("0 - Ksiega Run", ZapasKey, true, new ConfigDescription("0.40.599 (decyzja Bogdana): energia trzymana w kręgu, znaku, słupie, amulecie i Gebo nazywa się w tekstach moda „zapas” (EN: stock) także w trybie eitru – nie „pula”. W trybie przepływu zawsze „zapas”. Wyłącz, aby w trybie eitru zostało dawne słowo."));
        }
    }
}
