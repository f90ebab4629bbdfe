/*
 * Binds and answers the saturation and stream settings. Scope 3 or higher turns saturation on, and
 * each spell or stream switch combines that with its own entry, where an unbound entry reads as
 * off. E_ref values come from config text for six kinds; they are parsed only when the text
 * changes and then cached. Power, cost and visual values pass through SaturationRules with that
 * E_ref and the exponent, and are returned unchanged when saturation is off. The cancel boost
 * works through one deadline: FlowBoostStart pushes it later, and BoostNow returns extra flow
 * until then, which FlowY adds.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaEnergy
    {
        /// <summary>
        /// Holds six comma-separated values, read by kind index 0 to 5 in SatEref.
        /// </summary>
        internal static ConfigEntry<string> SatErefCfg;
        internal static ConfigEntry<float> SatExpCfg;
        internal static ConfigEntry<float> BoostAmountCfg;
        internal static ConfigEntry<float> BoostSecondsCfg;
        internal static ConfigEntry<float> SatStreamScaleCfg;
        internal static ConfigEntry<bool> SatKenazCfg;
        internal static ConfigEntry<bool> SatTiwazCfg;
        internal static ConfigEntry<bool> SatSowiloCfg;
        internal static ConfigEntry<bool> SatLaguzCfg;
        internal static ConfigEntry<bool> SatThurisazCfg;
        internal static ConfigEntry<bool> SatStreamNaudizCfg;
        internal static ConfigEntry<bool> SatSowiloThresholdCfg;

        /// <summary>
        /// s_erefText is the text s_eref was parsed from, used as the cache key.
        /// </summary>
        private static string s_erefText;
        private static float[] s_eref;
        /// <summary>
        /// Starts at negative infinity, so there is no boost until the first cancel.
        /// </summary>
        private static float s_boostUntil = float.NegativeInfinity;

        /// <summary>
        /// Scope 3 or higher. This also gates the cancel boost and the saturation curves.
        /// </summary>
        internal static bool SatOn
        {
            get { return s_scope >= 3; }
        }

        /// <summary>
        /// The stream switch fields for Othala, Berkano, Jeran, Fehu, Isaz and Uruz are declared in
        /// MagiaEnergyStart but bound here. MagiaSatFx binds its own entries partway through this
        /// method.
        /// </summary>
        internal static void BindSat(ConfigFile cfg)
        {
            SatErefCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieErefV1", "30,30,30,27,50,8",
                new ConfigDescription("0.40.237: energia odniesienia E_ref (do niej siła rośnie liniowo, 1 Y = 1 siły, jak dzisiejsze liczby; powyżej koszt krańcowy rośnie): Kenaz, Tiwaz, Sowilo, Laguz, Thurisaz, Hagalaz. Domyślnie 30,30,30,27,50,8. Działa przy EnergiaZakresV1 = 2 lub więcej (domyślnie 6; 0 i 1 = tryb eitru).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The exponent is limited to 1.05–6, so the curve above E_ref always grows faster than
            // linear.
            SatExpCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieWykladnikV1", 2f,
                new ConfigDescription("0.40.237: wykładnik rosnącego kosztu powyżej E_ref (większy od 1; koszt siły P = P + E_ref × ((P − E_ref) ÷ E_ref) do potęgi wykładnika). Domyślnie 2. Działa przy EnergiaZakresV1 = 2 lub więcej (domyślnie 6; 0 i 1 = tryb eitru).",
                    new AcceptableValueRange<float>(1.05f, 6f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BoostAmountCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "BoostAnulowaniaV1", 1f,
                new ConfigDescription("0.40.238: po anulowaniu nasycania wlana energia się rozprasza (bez zwrotu), a przepływ Y rośnie o tyle na sekundę przez czas z klucza BoostAnulowaniaSekundyV1. Domyślnie 1. Działa dopiero przy EnergiaZakresV1 = 3 i włączonym nasycaniu danego zaklęcia.",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BoostSecondsCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "BoostAnulowaniaSekundyV1", 5f,
                new ConfigDescription("0.40.238: ile sekund trwa boost po anulowaniu nasycania. Domyślnie 5.",
                    new AcceptableValueRange<float>(0f, 600f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatKenazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieKenazV1", true,
                new ConfigDescription("0.40.239: kula ognia Kenaz (LPM) ładuje się energią z przepływu Y zamiast z eitru; siła rośnie z krzywej nasycania (powyżej E_ref coraz drożej). Anulowanie (blok) rozprasza wlaną energię i daje krótki boost przepływu. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatTiwazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieTiwazV1", true,
                new ConfigDescription("0.40.250: pocisk ciężaru Tiwaz (LPM) ładuje się energią z przepływu Y zamiast z eitru; siła rośnie z krzywej nasycania (powyżej E_ref = 30 coraz drożej: siła 2× kosztuje 3×, 3× kosztuje 7×). Anulowanie (blok) rozprasza wlaną energię i daje krótki boost przepływu. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatSowiloCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieSowiloV1", true,
                new ConfigDescription("0.40.251: pocisk światła Sowilo (LPM, oszołomienie) ładuje się energią z przepływu Y zamiast z eitru; czas oszołomienia i plamy = siła ÷ 3 s, siła rośnie z krzywej nasycania (powyżej E_ref = 30 coraz drożej: siła 2× kosztuje 3×, 3× kosztuje 7×). Anulowanie (blok) rozprasza wlaną energię i daje krótki boost przepływu. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatThurisazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieThurisazV1", true,
                new ConfigDescription("0.40.253: salwa kolców Thurisaz (LPM, bez trybu ściany) ładuje się energią z przepływu Y zamiast z eitru; obrażenia kolców rosną z ładunkiem bez górnej granicy, a siła z krzywej nasycania (powyżej E_ref = 50 coraz drożej: siła 2× kosztuje 3×, 3× kosztuje 7×); liczba kolców zostaje do 5. Anulowanie (blok) rozprasza wlaną energię i daje krótki boost przepływu. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatStreamNaudizCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StrumienNaudizV1", true,
                new ConfigDescription("0.40.255: strumień Naudiz (wysysanie, trzymanie LPM) płaci z wolnego przepływu Y zamiast z eitru: koszt na sekundę (zależny od promienia i liczby wrogów) musi mieścić się w przepływie, a gdy przepływ przestaje wystarczać (albo prawo do niego przejmie inny odbiorca), strumień się kończy tak jak przy braku eitru. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatStreamOthalaCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StrumienOthalaV1", true,
                new ConfigDescription("0.40.257: osłona Othala (trzymanie LPM, bańka na rzucającym) płaci z wolnego przepływu Y zamiast z eitru: koszt na sekundę (dziś 8) płaci co klatkę z przepływu, a gdy przepływ przestaje wystarczać (albo prawo do niego przejmie inny odbiorca), osłona się urywa tak jak przy braku eitru. Gaśnięcie po puszczeniu (4 s) bez zmian. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatStreamBerkanoCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StrumienBerkanoV1", true,
                new ConfigDescription("0.40.258: strumień leczenia Berkano (trzymanie LPM, wiązka leczenia) płaci z wolnego przepływu Y zamiast z eitru: koszt na sekundę (dziś 8) płaci co klatkę z przepływu, a gdy przepływ przestaje wystarczać (albo prawo do niego przejmie inny odbiorca), strumień się urywa tak jak przy braku eitru. Leczenie, zasięg i rytm co 0,25 s bez zmian. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatStreamJeranCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StrumienJeranV1", true,
                new ConfigDescription("0.40.259: strumień wzrostu Jeran (trzymanie LPM, wiązka wzrostu) płaci z wolnego przepływu Y zamiast z eitru: koszt na sekundę (dziś 6) płaci co klatkę z przepływu, a gdy przepływ przestaje wystarczać (albo prawo do niego przejmie inny odbiorca), strumień się urywa tak jak przy braku eitru. Wzrost, zasięg i rytm co 0,25 s bez zmian. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatStreamFehuCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StrumienFehuV1", true,
                new ConfigDescription("0.40.260: strumień tempa Fehu (trzymanie LPM na maszynie, skracanie czasu pracy) płaci z wolnego przepływu Y zamiast z eitru: koszt na sekundę (dziś 4) płaci co klatkę z przepływu, a gdy przepływ przestaje wystarczać (albo prawo do niego przejmie inny odbiorca), strumień się urywa tak jak przy braku eitru; start nie wymaga już eitru. Mnożnik tempa, zasięg, koszt wlewu w krąg i równanie ziemi bez zmian. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatStreamIsazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StrumienIsazV1", true,
                new ConfigDescription("0.40.261: wiązka Isaz (trzymanie LPM, kruszenie złóż) płaci z wolnego przepływu Y zamiast z eitru: koszt na sekundę (poziomy 1–4: 1,5/2/2,5/3, koncentracja ×2, plus 1 za metr szerokości ponad domyślną) płaci co klatkę z przepływu, a gdy przepływ przestaje wystarczać (albo prawo do niego przejmie inny odbiorca), wiązka gaśnie tak jak przy braku eitru. Kopanie gruntu (osobna opłata za każdy ubytek) i stacja kształtu zostają na eitrze. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatStreamUruzCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StrumienUruzV1", true,
                new ConfigDescription("0.40.265: wsparcie udźwigu Uruz poziomu 4 (zużycie tylko podczas przeciążenia) płaci z wolnego przepływu Y zamiast z eitru: koszt (nadwyżka × stawka, ×mnożnik Eihwaz) co klatkę z przepływu. Gdy przepływu brakuje, pokrycie SŁABNIE proporcjonalnie (przyznane ÷ potrzebne; wolniejsze tempo jak dziś), a nie kończy się nagle; dopiero pokrycie zero przez 3 s kończy wsparcie jak dziś. Wlewanie odporności (E) zostaje na eitrze. Wymaga zakresu 3 (EnergiaZakresV1). Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje): zużycie z eitru jak dotąd.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The stream cost scale is limited to 0.05–2.
            SatStreamScaleCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StrumienKosztSkalaV1", 0.25f,
                new ConfigDescription("0.40.267: skala kosztu strumieni płaconych z wolnego przepływu Y (Othala, Berkano, Jeran, Fehu, Isaz, Naudiz, Uruz): dawny koszt na sekundę × skala. Domyślnie 0,25: Othala i Berkano 8 → 2 Y/s (cały przepływ po Eikthyrze), Jeran 6 → 1,5, Fehu 4 → 1, Isaz 1,5–3 → 0,375–0,75. 1 = dawne liczby. Dotyczy tylko strumieni z przepływu (klucze Strumien…V1 i zakres 3); płatność eitrem bez zmian.",
                    new AcceptableValueRange<float>(0.05f, 2f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MagiaSatFx.Bind(cfg);
            SatSowiloThresholdCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ProgiNasycaniaSowiloV1", true,
                new ConfigDescription("0.40.256: próg nasycenia Sowilo: pocisk światła naładowany z przepływu do siły co najmniej 30 (dzisiejszy pełny koszt poziomu 4) zostawia plamę światła z efektami poziomu 4 (odstraszanie słabych stworów, premia komfortu, jasność poziomu 4) niezależnie od poziomu runy; poniżej progu plama ma poziom runy jak dotąd. Wymaga NasycanieSowiloV1 i EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.451 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SatLaguzCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NasycanieLaguzV1", true,
                new ConfigDescription("0.40.252: lodowe cięcie Laguz (LPM, fala) ładuje się energią z przepływu Y zamiast z eitru; siła rośnie z krzywej nasycania (powyżej E_ref = 27 coraz drożej: siła 2× kosztuje 3×, 3× kosztuje 7×), mróz rośnie z ładunkiem bez górnej granicy, odepchnięcie i wielkość zostają na dzisiejszym maksimum. Puszczenie przycisku w trybie stawiania znaku rozprasza wlaną energię i daje krótki boost przepływu. Działa dopiero przy EnergiaZakresV1 = 3. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Each switch below reads as off when saturation is off or when its entry is unbound.
        /// </summary>
        internal static bool SatKenazOn
        {
            get { return SatOn && SatKenazCfg != null && SatKenazCfg.Value; }
        }

        internal static bool SatTiwazOn
        {
            get { return SatOn && SatTiwazCfg != null && SatTiwazCfg.Value; }
        }

        internal static bool SatSowiloOn
        {
            get { return SatOn && SatSowiloCfg != null && SatSowiloCfg.Value; }
        }

        internal static bool SatLaguzOn
        {
            get { return SatOn && SatLaguzCfg != null && SatLaguzCfg.Value; }
        }

        internal static bool SatThurisazOn
        {
            get { return SatOn && SatThurisazCfg != null && SatThurisazCfg.Value; }
        }

        internal static bool SatStreamNaudizOn
        {
            get { return SatOn && SatStreamNaudizCfg != null && SatStreamNaudizCfg.Value; }
        }

        internal static bool SatStreamOthalaOn
        {
            get { return SatOn && SatStreamOthalaCfg != null && SatStreamOthalaCfg.Value; }
        }

        internal static bool SatStreamBerkanoOn
        {
            get { return SatOn && SatStreamBerkanoCfg != null && SatStreamBerkanoCfg.Value; }
        }

        internal static bool SatStreamJeranOn
        {
            get { return SatOn && SatStreamJeranCfg != null && SatStreamJeranCfg.Value; }
        }

        internal static bool SatStreamFehuOn
        {
            get { return SatOn && SatStreamFehuCfg != null && SatStreamFehuCfg.Value; }
        }

        internal static bool SatStreamIsazOn
        {
            get { return SatOn && SatStreamIsazCfg != null && SatStreamIsazCfg.Value; }
        }

        internal static bool SatStreamUruzOn
        {
            get { return SatOn && SatStreamUruzCfg != null && SatStreamUruzCfg.Value; }
        }

        /// <summary>
        /// Returns 0 when saturation is off. Otherwise the excess is computed against the E_ref for
        /// that kind.
        /// </summary>
        internal static float SatExcess(int kind, float energy)
        {
            if (!SatOn)
            {
                return 0f;
            }
            return MagiaSatFxRules.Excess(energy, SatEref(kind));
        }

        /// <summary>
        /// Falls back to a scale of 0.25 when the entry is unbound.
        /// </summary>
        internal static float SatStreamCost(float y)
        {
            return MagiaStreamCostRules.Cost(y, SatStreamScaleCfg != null ? SatStreamScaleCfg.Value : 0.25f);
        }

        /// <summary>
        /// Needs the Sowilo saturation switch as well as the threshold switch.
        /// </summary>
        internal static bool SatSowiloThresholdOn
        {
            get
            {
                return SatSowiloOn && SatSowiloThresholdCfg != null && SatSowiloThresholdCfg.Value;
            }
        }

        /// <summary>
        /// Returns 0 when saturation is off. Otherwise it uses unscaled time, the deadline and the
        /// amount, which defaults to 1 when unbound.
        /// </summary>
        internal static float BoostNow
        {
            get
            {
                if (!SatOn)
                {
                    return 0f;
                }
                return BoostRules.Extra(Time.unscaledTime, s_boostUntil,
                    BoostAmountCfg != null ? BoostAmountCfg.Value : 1f);
            }
        }

        // Naładowany błysk nie zwraca energii: po anulowaniu boost przepływu Y.
        internal static void FlowBoostStart()
        {
            if (!SatOn)
            {
                return;
            }
            float until = BoostRules.Until(Time.unscaledTime,
                BoostSecondsCfg != null ? BoostSecondsCfg.Value : 5f);
            if (until > s_boostUntil)
            {
                s_boostUntil = until;
            }
        }

        /// <summary>
        /// Parses again only when the config text changes. The kind is clamped into 0–5, so -1
        /// reads entry 0 and 9 reads entry 5.
        /// </summary>
        private static float SatEref(int kind)
        {
            string text = SatErefCfg != null ? SatErefCfg.Value : "30,30,30,27,50,8";
            if (s_eref == null || text != s_erefText)
            {
                s_erefText = text;
                s_eref = SaturationRules.ParseEref(text);
            }
            return s_eref[kind < 0 ? 0 : kind >= 6 ? 5 : kind];
        }

        private static float SatExp
        {
            get { return SaturationRules.Exponent(SatExpCfg != null ? SatExpCfg.Value : 2f); }
        }

        /// <summary>
        /// With saturation off, energy and power are the same thing, so SatPower, SatCost and
        /// SatVisual return their input unchanged.
        /// </summary>
        internal static float SatPower(int kind, float energy)
        {
            if (!SatOn)
            {
                return energy;
            }
            return SaturationRules.Power(energy, SatEref(kind), SatExp);
        }

        internal static float SatCost(int kind, float power)
        {
            if (!SatOn)
            {
                return power;
            }
            return SaturationRules.Cost(power, SatEref(kind), SatExp);
        }

        internal static float SatVisual(int kind, float energy)
        {
            if (!SatOn)
            {
                return energy;
            }
            return SaturationRules.Visual(energy, SatEref(kind));
        }
    }
}
