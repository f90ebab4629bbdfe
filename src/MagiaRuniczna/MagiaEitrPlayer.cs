using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
    // Własna pula i regeneracja eitru gracza (suwaki w Księdze), zapisana w danych gracza.
    // Efektywna pula/regen = min(wartość z trofeum, limit serwera), gdy gracz nic nie wybrał lub opcja wyłączona;
    // w przeciwnym razie wybór przycięty do 0..SliderMax – więc nigdy > limit.
{
    internal static class MagiaEitrPlayer
    {
        internal const string KPool = "MR_EitrPula";
        internal const string KRegen = "MR_EitrRegen";
        internal static ConfigEntry<bool> PlayerMayAdjust;
        internal static ConfigEntry<bool> AboveTrophies;
        internal const string KWave = "MR_EitrFala";

        public static void Bind(ConfigFile cfg)
        {
            PlayerMayAdjust = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "GraczMozeZmniejszac", true,
                new ConfigDescription("0.39.85: gracze mogą ustawiać w Księdze własną pulę i regenerację eitru (suwaki).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            AboveTrophies = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PowyzejTrofeow", true,
                new ConfigDescription("0.39.85: suwaki sięgają limitu serwera (PulaMaksV2 / RegeneracjaMaksV2) także" +
                    " ponad wartość z trofeów. Wyłączone = tylko w dół od wartości z trofeów.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static bool Enabled => PlayerMayAdjust == null || PlayerMayAdjust.Value;
        internal static bool Above => AboveTrophies == null || AboveTrophies.Value;

        // Górna granica suwaka: min(trophy, serverCap) (w dół) lub serverCap (powyżej włączone).
        internal static float SliderMax(float trophy, float serverCap, bool above)
        {
            return above ? serverCap : Mathf.Min(trophy, serverCap);
        }

        // Efektywna: własna wartość wyboru (przycięta do SliderMax) albo, przy braku/wyłączeniu, min(trophy, serverCap).
        internal static float Effective(float trophy, float chosen, float serverCap, bool enabled, bool above)
        {
            if (!enabled || chosen < 0f) return Mathf.Min(trophy, serverCap);
            return Mathf.Clamp(chosen, 0f, SliderMax(trophy, serverCap, above));
        }

        // Fala: dolewka falująca wokół średniej stawki. Zapisane 0 ⇒ wyłączona (ciągła regeneracja r/s).
        internal static bool Wave => Get(KWave) != 0f;

        internal static float Get(string key)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null ||
                !p.m_customData.TryGetValue(key, out string s) || s == null)
                return -1f;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : -1f;
        }

        internal static void Set(string key, float v)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return;
            if (v < 0f) p.m_customData.Remove(key);
            else p.m_customData[key] = v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
