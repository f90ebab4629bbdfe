/*
 * Holds three admin-only toggles that lift or lower old limits: the Fehu/Jeran pool, Gebo feeding
 * of circles, and the pillar circle threshold. Each On property passes its toggle,
 * MagiaEnergy.Scope and 5 to LimitRules.Active. Clamp, room, cap and pillar helpers forward their
 * value to LimitRules together with the matching flag.
 */
using BepInEx.Configuration;
namespace MagiaRuniczna
{
    internal static class MagiaLimits
    {
        internal static ConfigEntry<bool> FehuJeranCfg;
        internal static ConfigEntry<bool> GeboCfg;
        internal static ConfigEntry<bool> PillarCfg;
        /// <summary>
        /// This is the same section string that the other energy settings bind under, so all of
        /// these entries share one config section.
        /// </summary>
        private const string Section = "11 - Eitr z run (synchronizowane z serwera)";
        internal static void Bind(ConfigFile cfg)
        {
            FehuJeranCfg = cfg.Bind(Section, "FehuJeranBezLimituV1", true,
                new ConfigDescription(
                    "0.40.473: krąg Fehu i Jeran bez limitu 400 Y (wlew E, wlew z przepływu, dawca i amulet Gebo, zapis w kręgu). Thurisaz zostaje przy 400. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny limit 400.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GeboCfg = cfg.Bind(Section, "GeboKregiBezLimituV1", true,
                new ConfigDescription(
                    "0.40.473: dawca i amulet Gebo karmią kręgi Kenaz, Tiwaz i Berkano bez limitu pełnego promienia. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny limit pełnego promienia.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PillarCfg = cfg.Bind(Section, "SlupKregOdJednegoYV1", true,
                new ConfigDescription(
                    "0.40.473: krąg ze słupa runicznego powstaje (i znak nie jest zawieszony), gdy pula słupa jest większa niż 1 Y, zamiast stałych 5 Y. Limit puli słupa bez zmian. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny próg 5 Y.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        private static bool Act(ConfigEntry<bool> c)
        {
            // A config entry that is not bound counts as disabled, whatever the scope.
            return LimitRules.Active(c != null && c.Value, MagiaEnergy.Scope, 5);
        }
        internal static bool FehuJeranOn
        {
            get { return Act(FehuJeranCfg); }
        }
        internal static bool GeboOn
        {
            get { return Act(GeboCfg); }
        }
        internal static bool PillarOn
        {
            get { return Act(PillarCfg); }
        }
        internal static float FehuJeranClamp(float p)
        {
            return LimitRules.Clamp(p, FehuJeranOn);
        }
        internal static float FehuJeranRoom(float have)
        {
            return LimitRules.Room(have, FehuJeranOn);
        }
        internal static float FehuJeranGeboCap()
        {
            // Unlike GeboCap, the old cap here is fixed at 400 instead of being supplied by the
            // caller.
            return LimitRules.GeboCap(FehuJeranOn, 400f);
        }
        internal static float GeboCap(float oldCap)
        {
            return LimitRules.GeboCap(GeboOn, oldCap);
        }
        internal static bool PillarSpawn(float pool)
        {
            // The same pool value feeds both pillar checks, each decided by LimitRules together
            // with PillarOn.
            return LimitRules.PillarSpawn(pool, PillarOn);
        }
        internal static bool PillarSusp(float pool)
        {
            return LimitRules.PillarSusp(pool, PillarOn);
        }
    }
}
