using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna {

// 0.34.290: rezerwa więzi Ehwaz, tak jak zakresy 2-4: widoczny
// spadek eitru i ubytek obciążenia dopiero po zniknięciu stworzenia
// (śmierć, rozpuszczenie, koniec czasu ReserveSeconds).
// 0.40.279: przejęcie rezerwy z przepływu – więź płaci ceną gatunku pracy
// z wolnego przepływu Y (nie z eitru gry), a nie zajmuje części maksimum
// eitru: rezerwa idzie do obciążenia ciągłego (stawka = dawna rezerwa ×
// ObciazenieStworyMnoznikV1, czyli domyślnie ×0,01 Y/s – zgodnie z planem),
// a po łasce (ObciazenieLaskaSekundyV1, 5 s) przy braku przepływu najnowsza
// więź pęka (stworzenie znika za darmo, licznik do końca czasu wraca).
// Klucz PrzejecieEhwazV1 domyślnie ON; gdy administrator go wyłączy (w
// użyciu od 0.40.279), za włączenie odpowiada EhwazZPrzeplywuV1 od 0.40.363
// (zakres 5 i ObciazenieV1). ResistPay zawsze true (samo rzucenie Ehwaz
// płaci eitr, jak dotąd). Od 0.40.524 Hold w trybie przepływu nic nie
// pobiera co klatkę: rezerwa trzyma stawkę utrzymania, nie bierze eitru
// za życia.
internal static class MagiaEnergyEhwaz {
    internal static ConfigEntry<bool> Cfg;
    // 0.40.363: Ehwaz płaci z przepływu (od zakresu 5), nie z eitru gry.
    internal static ConfigEntry<bool> FlowCfg;

    internal static void Bind(ConfigFile cfg) {
        Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzejecieEhwazV1", true,
            new ConfigDescription("0.40.279: przejęcie Ehwaz z przepływu: kanał przejęcia płaci cenę gatunku energią z wolnego przepływu Y (nie z eitru), a więź nie zajmuje już części maksimum eitru, tylko zajmuje przepływ Y (stawka = dawna rezerwa × ObciazenieStworyMnoznikV1, domyślnie 0,01). Po łasce (ObciazenieLaskaSekundyV1, 5 s) przy braku przepływu najnowsza więź pęka (stworzenie znów wolne). Działa dopiero przy EnergiaZakresV1 = 4 albo więcej i ObciazenieV1. Opór więzi (eitr na sekundę) zostaje w eitrze jak dotąd. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje): Ehwaz jak dotąd.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        FlowCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "EhwazZPrzeplywuV1", true,
            new ConfigDescription("0.40.363: Ehwaz płaci z przepływu domyślnie: od zakresu 5 (i ObciazenieV1) kanał przejęcia, rezerwa więzi (obciążenie ciągłe, stawka jak w PrzejecieEhwazV1) idą z przepływu Y, nie z eitru gry. Od 0.40.524 opór więzi w trybie przepływu nic nie kosztuje (bez poboru co klatkę). Poniżej zakresu 5 albo po wyłączeniu klucza: jak dotąd (PrzejecieEhwazV1).",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        try { MagiaRuniczna.MagiaRunicznaPlugin.Log.LogInfo("0.40.363: Ehwaz z przepływu: EhwazZPrzeplywuV1 = " + (FlowCfg != null && FlowCfg.Value) + " (działa od zakresu 5 i ObciazenieV1)"); }
        catch (System.Exception ex) { MagiaLog.Site("MagiaEnergyEhwaz.Bind#1", ex); }
    }

    /// <summary>
    /// Requires the burden system in every case. After that, either the takeover key alone or the
    /// flow key at scope 5 or above is enough, so switching off PrzejecieEhwazV1 does not turn the
    /// channel off while EhwazZPrzeplywuV1 still applies.
    /// </summary>
    internal static bool On => MagiaEnergy.BurdenOn && ((Cfg != null && Cfg.Value) || EhwazFlowRules.Active(FlowCfg != null && FlowCfg.Value, MagiaEnergy.Scope, 5));

    // Rezerwa więzi do pokazania: gdy kanał działa (jak 2-4), gra nie
    // zabiera części maksimum eitru, więzi nie ma (rezerwa 0) i licznik
    // odlicza obciążenie ciągłe jak każde inne (yps × utrzymanie ×
    // Y=(D-E)/D bez maksimum). Przy utraconym kanale – rezerwa w maksimum.
    internal static float Shown(float reserved) => EhwazTakeRules.Shown(reserved, On);

    // 0.40.279: wlanie rezerwy idzie do obciążenia z wolnego przepływu.
    internal static float Grant(float step) {
        // A zero or negative step returns 0 without calling FlowGrant, so no flow draw is opened
        // for the bond.
        return step <= 0f ? 0f : MagiaEnergy.FlowGrant("nasyc:Ehwaz", step);
    }

    // 0.40.279: więź nie płaci co klatkę z eitru gry – rezerwa żyje w
    // obciążeniu z przepływu. Od 0.40.524 (z przepływem Y wolnym): rezerwa
    // trzyma stawkę utrzymania (Hold), nie bierze eitru za życia.
    internal static bool ResistPay(float need) => true;

    internal static bool Hold(int instanceId, float reserve) {
        // The rate is derived from the reserve and the multiplier, which falls back to 0.01 before
        // the summons config is bound.
        float rate = MagiaEnergySummonRules.Rate(reserve,
            MagiaEnergySummons.MultCfg != null ? MagiaEnergySummons.MultCfg.Value : 0.01f);
        // A zero or negative rate holds nothing and reports false to the caller.
        if (rate <= 0f) return false;
        // The growth load is registered under the same id as the burden. Release must use
        // EhwazTakeRules.Id with the same instance id, or the hold stays on.
        MagiaGrowLoad.Ehwaz(EhwazTakeRules.Id(instanceId));
        return MagiaEnergy.BurdenHold(EhwazTakeRules.Id(instanceId), rate);
    }

    /// <summary>
    /// Release frees only the burden; the growth load registered in Hold is not ended here.
    /// </summary>
    internal static void Release(int instanceId) => MagiaEnergy.BurdenRelease(EhwazTakeRules.Id(instanceId));
}
}
