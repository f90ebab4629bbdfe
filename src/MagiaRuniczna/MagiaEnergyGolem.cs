/*
 * Decides whether the Algiz Golem is paid with energy from free flow Y instead of eitr, and how
 * much. Bind registers two admin-only keys; On, Price, Grant, GrantExtra, Charge and CanCast read
 * them. Grant and GrantExtra request only the missing part of the price from
 * MagiaEnergy.FlowGrant, under the shared id "nasyc:Golem". Cancel starts a flow boost when energy
 * had already been poured.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MagiaRuniczna {
// 0.40.278: Golem Algiz nie kosztuje eitru – przytrzymanie LPM ładuje go energią z
// wolnego przepływu Y (cena NasycanieGolemCenaV1, domyślnie 400 Y). Przywołanie
// możliwe dopiero po wlaniu całej ceny.
internal static class MagiaEnergyGolem {
    internal static ConfigEntry<bool> Cfg;
    internal static ConfigEntry<float> PriceCfg;

    internal static void Bind(ConfigFile cfg) {
        Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieGolemV1", true,
            new ConfigDescription("0.40.278: Golem Algiz (poziom 4) nie kosztuje eitru: przytrzymanie LPM ładuje go energią z wolnego przepływu Y, a przywołanie jest możliwe dopiero po wlaniu całej ceny; ten koszt daje wersję podstawową na 60 sekund, a dalsze nasycanie do budżetu poziomu zwiększa czas i zdrowie (NasycanieGolemCenaV1, domyślnie 400 Y). Wlana energia przy puszczeniu bez pełnej ceny i przy anulowaniu (blok) rozprasza się bez zwrotu, anulowanie daje krótki boost przepływu. Działa dopiero przy EnergiaZakresV1 = 3 albo więcej; obciążenie po przywołaniu to ObciazenieStworyV1. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje): Golem kosztuje eitr jak dotąd.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // The accepted range of 1 to 5000 Y keeps the price positive.
        PriceCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieGolemCenaV1", 400f,
            new ConfigDescription("0.40.278: cena Golema w Y wlewanych z przepływu (domyślnie 400 – z planu: przy 1 Y/s 400 s, przy 11 Y/s 36 s). Działa tylko przy NasycanieGolemV1.",
                new AcceptableValueRange<float>(1f, 5000f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Stays false until Bind has run, because Cfg is still null before then.
    /// </summary>
    internal static bool On => MagiaEnergy.SatOn && Cfg != null && Cfg.Value;

    /// <summary>
    /// Falls back to 400 Y when PriceCfg has not been bound yet.
    /// </summary>
    internal static float Price => GolemSatRules.Price(PriceCfg != null ? PriceCfg.Value : 400f);

    internal static float Grant(float energy) {
        float want = GolemSatRules.Want(energy, Price);
        return want <= 0f ? 0f : MagiaEnergy.FlowGrant("nasyc:Golem", want);
    }

    // 0.40.488: wpłata do ceny powiększonej o dodatek.
    internal static float GrantExtra(float energy, float extra) {
        // Asks only for the gap: a price of 400, extra 100 and energy 450 gives 50 Y; energy 520
        // gives 0, so FlowGrant is not called.
        float want = Mathf.Max(0f, Price + MagiaHagalazChargeRules.Clean(extra) - MagiaHagalazChargeRules.Clean(energy));
        return want <= 0f ? 0f : MagiaEnergy.FlowGrant("nasyc:Golem", want);
    }

    internal static float Charge(float energy) => GolemSatRules.Charge(energy, Price);
    internal static bool CanCast(float energy) => GolemSatRules.CanCast(energy, Price);

    // Odcięcie (anulowanie / spalenie) – boost przepływu do przyszłych wlewów.
    internal static void Cancel(float energy) {
        // A cancel with no energy poured gives no boost.
        if (energy > 0f) MagiaEnergy.FlowBoostStart();
    }
}
}
