/*
 * Computes the Eitr price of an Algiz summon as a fixed basic cost per summon kind plus an extra
 * charge portion scaled to that basic cost. The basic costs come from admin-only config entries,
 * so Bind must run first. Until then each kind falls back to its built-in default. When Algiz is
 * off or the kind index is outside the four configured slots, both parts fall back to the
 * level-based values from RuneOfAlgizPlugin.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>Algiz automatic costs: an absolute basic cost plus only the charge above it.</summary>
internal static class AlgizFlowCosts
{
    /// <summary>
    /// Stays null until Bind runs, so MinimumLifeBonus reports 30 until then.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<float> LifeBonus;

    /// <summary>Every regular summon's extra total seconds from the first fully charged full cost.</summary>
    internal static float MinimumLifeBonus => LifeBonus == null ? 30f : LifeBonus.Value;

    private static readonly BepInEx.Configuration.ConfigEntry<float>[] Costs =
        new BepInEx.Configuration.ConfigEntry<float>[4];

    internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
    {
        LifeBonus = cfg.Bind("1e - Przywolanie z przeplywu (synchronizowane)",
            "NasycenieMinimalnyPrzyrostCzasuV1", 30f,
            new BepInEx.Configuration.ConfigDescription(
                "Minimalne wydłużenie życia po pełnym dodatkowym nasyceniu (s). Zapewnia korzyść również na poziomie 1: baza 60 s, pełne nasycenie co najmniej 90 s. Zero zachowuje wcześniejsze limity poziomów.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 600f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        string[] labels = { "Nyks", "Dzik", "Wilk", "Wyvern" };
        float[] defaults = { 20f, 40f, 60f, 80f };
        // The position in labels and defaults decides which config key backs each (int)SummonKind
        // slot that Basic reads.
        for (int i = 0; i < Costs.Length; i++)
            Costs[i] = cfg.Bind("1e - Przywolanie z przeplywu (synchronizowane)",
                "Koszt" + labels[i] + "YV2", defaults[i],
                new BepInEx.Configuration.ConfigDescription(
                    "Podstawowy koszt przywołania: " + labels[i] + ". Pełna cena daje 60 s według ustawienia bazowego; dopiero nadwyżka wzmacnia stworzenie. Poziom runy nie podnosi tej ceny.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 1000f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    internal static float Basic(SummonKind kind, int level)
    {
        int i = (int)kind;
        // Outside the Algiz flow, or for an unconfigured kind, the price is the level's base cost,
        // not a per-kind one.
        if (!MagiaCastFlow.AlgizOn || i < 0 || i >= Costs.Length) return RuneOfAlgizPlugin.EitrBaseFor(level);
        // Used only before Bind; these match the defaults array, so unbound and freshly bound
        // costs agree.
        float fallback = i switch { 2 => 60f, 1 => 40f, 0 => 20f, _ => 80f };
        return Costs[i] == null ? fallback : Mathf.Max(1f, Costs[i].Value);
    }

    internal static float Extra(SummonKind kind, int level)
    {
        float fullBase = RuneOfAlgizPlugin.EitrBaseFor(level);
        float fullCharge = RuneOfAlgizPlugin.EitrChargeFor(level);
        if (!MagiaCastFlow.AlgizOn || (int)kind < 0 || (int)kind > 3) return fullCharge;
        // The negated comparison also catches NaN, and it avoids dividing by zero. For example,
        // fullBase 100, fullCharge 50 and a basic cost of 60 give an extra of 30.
        if (!(fullBase > 0f)) return fullCharge;
        return fullCharge * Basic(kind, level) / fullBase;
    }

    /// <summary>
    /// Charge is clamped to 0..1, so overcharging never adds more than Extra. A charge of 0.5 with
    /// basic 60 and extra 30 costs 75.
    /// </summary>
    internal static float Total(SummonKind kind, int level, float charge) =>
        Basic(kind, level) + Extra(kind, level) * Mathf.Clamp01(charge);
}
