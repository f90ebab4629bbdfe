/*
 * Registers three admin-only switches in the eitr section and turns each into a flag that can be
 * true only at energy scope 5 or above. NoRefund, StartOn and StartCastOn all follow the same
 * pattern: a scope check, then a null check on the entry, then the entry's value. Because of the
 * null check they read false until Bind has run. Give is the one place where a teardown refund
 * amount is handed to TeardownRules.Give together with the combined no-refund flag.
 */
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    internal static class MagiaEnergyTeardown
    {
        /// <summary>
        /// Switch behind NoRefund. It is bound with default false, so refunds stay on unless an
        /// admin enables it.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;
        // 0.40.299: start puli z przepływu zamiast ze zwrotu (domyślnie wł.; wyłączone = start jak dotąd).
        internal static ConfigEntry<bool> StartCfg;
        // 0.40.465: dziedziczenie start puli po zebranym rzucie z przepływu (domyślnie wł.; wyłączone = jak 0.40.299).
        internal static ConfigEntry<bool> StartCastCfg;

        /// <summary>
        /// Must run before any of the flags below can read true. All three entries share one config
        /// section name.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RozbiorkaZwrotV1", false,
                new ConfigDescription("0.40.287: rozbiórka bez zwrotu. Gdy włączone (i EnergiaZakresV1 = 5), rozbiórka " +
                    "albo zniszczenie słupa runicznego i ołtarza lotu NIE zwraca energii z puli graczowi " +
                    "(energia pól się rozprasza; plan przepływu). Kod zwrotu zostaje. Domyślnie wyłączone: zwrot " +
                    "jak dotąd (do 12 m od obiektu). Zmiana wymaga ponownego wczytania świata.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StartCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StartPuliZNasycaniaV1", true,
                new ConfigDescription("0.40.299 (S5.4): start puli z przepływu. Gdy włączone i EnergiaZakresV1 = 5, " +
                    "nowo rzucony krąg z darmową pulą startową (Kenaz, Tiwaz, Thurisaz 100; Berkano, Jeran, Fehu " +
                    "połowa kosztu rzutu) dostaje na początek najwyżej tyle, ile daje cały wolny przepływ w ciągu 1 s " +
                    "(mniejszą z dwóch wartości); dalej krąg ładuje się wlewem z przepływu (E na znaku). Zakresy " +
                    "0–4 i wyłączony klucz: start jak dotąd. Osadzenie kręgu w słupie jest od 0.36.169 bez darmowej " +
                    "porcji (jedna pula słupa), więc nic się tu nie zmienia.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StartCastCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StartPuliZZebranegoV1", true,
                new ConfigDescription("0.40.465: pula startowa kręgu = zebrana energia rzutu. Gdy włączone i " +
                    "EnergiaZakresV1 = 5, nowo rzucony krąg Kenaz, Tiwaz, Thurisaz (granica), Berkano, Jeran, Fehu, " +
                    "którego rzut zapłacił przepływ (klucz RzutKreg…ZPrzeplywuV1), dostaje na start tyle Y, ile " +
                    "zebrał rzut (a nie najwyżej 1 s wolnego przepływu); krąg żyje przy każdym zebranym Y większym " +
                    "niż 1. Wyłączone: start jak w 0.40.299 (StartPuliZNasycaniaV1). Zakresy 0–4: bez zmian.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Example: scope 5 with the switch on gives true. Scope 4 with the switch on gives false,
        /// so lower scopes keep the refund.
        /// </summary>
        internal static bool NoRefund { get { return MagiaEnergy.Scope >= 5 && Cfg != null && Cfg.Value; } }

        // Start puli kręgu z przepływu (S5.4). Wyłączony też przy zakresach 0–4.
        internal static bool StartOn { get { return MagiaEnergy.Scope >= 5 && StartCfg != null && StartCfg.Value; } }
        // Start z zebranej energii rzutu (0.40.465); zakresy 0–4: start jak dotąd.
        internal static bool StartCastOn { get { return MagiaEnergy.Scope >= 5 && StartCastCfg != null && StartCastCfg.Value; } }

        internal static float Give(float give)
        {
            // The flag passed on is true when either this switch or MagiaEnergy.FlowRefundOn
            // holds. How the amount is then reduced is decided inside TeardownRules.Give.
            return TeardownRules.Give(give, NoRefund || MagiaEnergy.FlowRefundOn);
        }
    }
}
