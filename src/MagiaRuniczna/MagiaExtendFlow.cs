using System.Collections.Generic;
using BepInEx.Configuration;

namespace MagiaRuniczna {
// Przedłużanie kręgów Oswajania i Schronienia z przepływu (0.40.340).
// Klucz domyślnie włączony; scope ≥ 5. Dopisanie kosztuje tyle samo
// Y/s co odświeżenie pełnego kręgu (w Y, czas dolicza energia od Y=0).
internal static class MagiaExtendFlow {
    internal static ConfigEntry<bool> Cfg;

    internal static void Bind(ConfigFile cfg) {
        Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "WlewPrzedluzenieZPrzeplywuV1", true,
            new ConfigDescription("0.40.340: wlew E przedłużający krąg Oswajania i Schronienia płaci z PRZEPŁYWU Y, nie z eitru gry: koszt pełnego odświeżenia kręgu bez zmian (w Y), czas dopisuje się tak szybko, jak pozwala wolny przepływ gracza. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny wlew z eitru gry.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    internal static bool On => ExtendFlowRules.Active(Cfg != null && Cfg.Value, MagiaEnergy.Scope, 5);

    static string Id(string kind) => "wlew:" + kind;

    /// <summary>
    /// Paid Y kept between frames for each kind. An entry exists only while that kind is extending,
    /// and End removes it.
    /// </summary>
    private static readonly Dictionary<string, float> s_acc = new Dictionary<string, float>();

    // Klatkowy krok wlewu: żąda brakującej części kosztu pełnego odświeżenia
    // (jak odstęp przeciążenia, 0.40.322) i zalicza wpłatę, limitowaną czasem
    // wolnego przepływu. Zwraca pełne odświeżenia włane w tej klatce.
    internal static float Step(string kind, float remaining, float duration, float baseCost, float budgetY) {
        float acc;
        // A kind with no entry starts from an accumulator of 0.
        s_acc.TryGetValue(kind, out acc);
        float want = ExtendFlowRules.Want(remaining, duration, baseCost, budgetY, acc);
        // FlowGrant can give less than asked for, so only the amount actually granted is added.
        if (want > 0f) acc = ExtendFlowRules.Add(acc, MagiaEnergy.FlowGrant(Id(kind), want));
        float regain = ExtendFlowRules.Seconds(acc, remaining, duration, baseCost);
        // The Y spent on the regained seconds is taken out, and the remainder carries over to the
        // next frame.
        if (regain > 0f) acc = ExtendFlowRules.After(acc, regain, baseCost, duration);
        s_acc[kind] = acc;
        return regain;
    }

    internal static void End(string kind) {
        // The flow draw is released only if the kind had an entry, so calling End on an idle kind
        // does nothing.
        if (s_acc.Remove(kind)) MagiaEnergy.FlowRelease(Id(kind));
    }
}
}
