using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna {
// Przelew Gebo noszonego amuletu (0.40.342): z przepływu Y zamiast
// eitru. Do 2 Y/s, tylko do kręgów, 1 ładunek za 10 przelanych Y. Bez progu 5
// eitru (przepływ nie ma zapasu); przelewa tylko tyle, ile kręgi przyjmą.
// Klucz GeboAmuletZPrzeplywuV1 domyślnie włączony; scope ≥ 5.
internal static class MagiaGeboFlow {
    internal static ConfigEntry<bool> Cfg;
    internal const string Id = "wlew:GeboAmulet";

    internal static void Bind(ConfigFile cfg) {
        Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "GeboAmuletZPrzeplywuV1", true,
            new ConfigDescription("0.40.342: noszony amulet Gebo przelewa do kręgów w 8 m z PRZEPŁYWU Y, nie z eitru gry: do 2 Y na sekundę, tylko do kręgów, 1 ładunku za 10 przelanych Y (jak dotąd); bez progu 5 eitru, bo przepływ nie ma zapasu; przelewa tylko tyle, ile kręgi przyjmą. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny przelew z eitru gry.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    internal static bool On => GeboFlowRules.Active(Cfg != null && Cfg.Value, MagiaEnergy.Scope, 5);

    /// <summary>
    /// A non-positive request returns 0 without opening a draw.
    /// </summary>
    internal static float Grant(float want) => want <= 0f ? 0f : MagiaEnergy.FlowGrant(Id, want);

    /// <summary>
    /// Must be called when the transfer stops, or the draw under Id stays held.
    /// </summary>
    internal static void End() => MagiaEnergy.FlowRelease(Id);
}

// 0.40.488: dostawa Gebo do kręgów od zakresu 5.
internal static class MagiaGeboSupply {
    /// <summary>
    /// Depends on scope alone; no config key gates it.
    /// </summary>
    internal static bool On => MagiaEnergy.Scope >= 5;
}
}
