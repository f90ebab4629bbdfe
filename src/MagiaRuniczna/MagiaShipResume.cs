/*
 * Registers an admin-only boolean setting, using the key and default from ShipResumeRules. Its
 * description says the setting lets a ship that was flying when anchored return to hovering once
 * the anchor is lifted. On reads the setting and counts as enabled until Bind has run.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaShipResume
    {
        internal static ConfigEntry<bool> Cfg;

        // Bez wpisu konfiguracji: domyślnie włączone.
        internal static bool On
        {
            get { return Cfg == null ? true : Cfg.Value; }
        }

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("0 - Ksiega Run (synchronizowane)",
                ShipResumeRules.Key,
                ShipResumeRules.Default,
                new ConfigDescription(
                    "0.40.360: po zdjęciu kotwicy statek, który leciał w chwili zakotwiczenia, wraca do lotu (zawis, bez nowego startu i bez nowej opłaty), więc nie spada. "
                    + "Wymaga kogoś na pokładzie i ołtarza z Sercem i eitrem. Fałsz = jak 0.40.319 (po zdjęciu kotwicy statek spada).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }

}
