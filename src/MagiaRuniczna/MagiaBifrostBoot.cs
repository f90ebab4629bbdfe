/*
 * Binds the Bifrost BepInEx config entries into static fields and exposes them through getters.
 * While an entry is unbound, its getter falls back to a built-in default, and these defaults match
 * the ones Bind passes. Bound values are clamped or filtered to fixed ranges before use. Bind must
 * run once with the plugin's ConfigFile before the entries hold live values. Several cost getters
 * forward raw values to separate rule classes. The point-cost band string is validated and sorted
 * only when its trimmed text changes. Report logs the switch state and model lookup, then runs
 * four self-tests and logs their combined messages.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBifrostBoot
    {
        /// <summary>
        /// Master switch, read only by Report in this class; the getters below do not check it.
        /// </summary>
        internal static ConfigEntry<bool> EnabledCfg;
        internal static ConfigEntry<bool> HeartLikeConverterCfg;
        /// <summary>
        /// Used as the key name in Bind, so the stored setting and any other code that refers to
        /// this constant stay on one spelling.
        /// </summary>
        internal const string HeartLikeConverterKey =
            "BifrostSerceWygladPrzetwornikaV1";

        internal static ConfigEntry<bool> ExtendOnCfg936;
        internal static ConfigEntry<bool> CloseOnCfg937;
        internal static ConfigEntry<float> ExtendRadiusCfg936;
        internal static ConfigEntry<int> ExtendSecCfg936;
        internal static ConfigEntry<int> ExtendMaxMinCfg936;
        internal static ConfigEntry<bool> HeartTopUpCfg936;
        internal static ConfigEntry<bool> PillarTwistCfg936;
        internal static ConfigEntry<int> DefaultSecondsCfg;
        internal static ConfigEntry<int> MaxSecondsCfg;
        internal static ConfigEntry<int> PerMinuteCfg;
        internal static ConfigEntry<int> DefaultMinuteModeCfg;
        internal static ConfigEntry<int> RangeCfg;
        /// <summary>
        /// Bound under the older key so that key still exists in the file; Read takes the range
        /// from RangeCfg, not from this entry.
        /// </summary>
        internal static ConfigEntry<int> RangeCfgOldV2;
        internal static ConfigEntry<int> PulseSecondsCfg;
        internal static ConfigEntry<int> PulseCostCfg;
        internal static ConfigEntry<int> PointCostCfg;
        /// <summary>
        /// Comma-separated distance:cost pairs; the raw text goes through PointCostBandsText, which
        /// trims, validates and caches it.
        /// </summary>
        internal static ConfigEntry<string> PointCostBandsCfg;
        internal static ConfigEntry<int> HeartChargesCfg;
        /// <summary>
        /// Read by HeartChargesMax; the V1 entry above keeps its own stored value and is not
        /// consulted there.
        /// </summary>
        internal static ConfigEntry<int> HeartChargesCfgV2;
        internal static ConfigEntry<float> RaidhoReturnFlowCfg;
        internal static ConfigEntry<int> RaidhoReturnEssenceCfg;
        internal static ConfigEntry<int> ScoutRadiusCfg;
        internal static ConfigEntry<float> ChargeSecondsCfg;
        internal static ConfigEntry<int> OpenSecondsCfg;
        internal static ConfigEntry<int> LimitCfg;
        internal static ConfigEntry<float> RaidhoReturnOpenCfg;
        internal static ConfigEntry<float> RaidhoReturnAheadCfg;
        internal static ConfigEntry<float> RaidhoReturnHoldCfg;
        internal static ConfigEntry<float> RaidhoReturnEitrCfg;
        internal static ConfigEntry<bool> TestHammerCfg;
        internal static ConfigEntry<int> PedestalEssenceMaxCfg;
        internal static ConfigEntry<string> PedestalRecipeCfg;
        internal static ConfigEntry<bool> DiagPedCfg;

        // 0.40.935: serce piedestału z wyglądem serca Przetwornika (nowy klucz).
        internal static bool HeartLikeConverter
        {
            // A null entry means Bind has not run yet; the feature then counts as on, the same as
            // the default true that Bind uses. CloseOn, ExtendOn, HeartTopUp and PillarTwist
            // follow the same rule.
            get { return HeartLikeConverterCfg == null || HeartLikeConverterCfg.Value; }
        }

        // 0.40.936: pierścień przejścia — przedłużanie Esencji. Nowe klucze.
        // 0.40.937: pierścień przejścia — wcześniejsze zgaszenie.
        internal static bool CloseOn
        {
            get { return CloseOnCfg937 == null || CloseOnCfg937.Value; }
        }

        internal static bool ExtendOn
        {
            get { return ExtendOnCfg936 == null || ExtendOnCfg936.Value; }
        }

        internal static float ExtendRadius
        {
            get
            {
                // Unbound gives 3 m, matching the Bind default.
                if (ExtendRadiusCfg936 == null) return 3f;
                // Clamped again even though the entry carries the same AcceptableValueRange, so a
                // value of 12 reads as 10 and 0.2 reads as 0.5.
                return Mathf.Clamp(ExtendRadiusCfg936.Value, 0.5f, 10f);
            }
        }

        internal static int ExtendSecPerEssence
        {
            get
            {
                // Unbound gives 60 s per essence; bound values are kept within 10 to 600 seconds.
                if (ExtendSecCfg936 == null) return 60;
                return Mathf.Clamp(ExtendSecCfg936.Value, 10, 600);
            }
        }

        internal static int ExtendMaxMinutes
        {
            get
            {
                // Unbound gives 10 minutes; bound values are kept within 1 to 60 minutes.
                if (ExtendMaxMinCfg936 == null) return 10;
                return Mathf.Clamp(ExtendMaxMinCfg936.Value, 1, 60);
            }
        }

        /// <summary>
        /// Converts the clamped minute cap to seconds: the default 10 gives 600 s, and a stored 90
        /// is clamped to 60 first, giving 3600 s.
        /// </summary>
        internal static int ExtendMaxSec { get { return ExtendMaxMinutes * 60; } }

        // 0.40.936: serce na piedestale + słupy podróży.
        internal static bool HeartTopUp
        {
            get { return HeartTopUpCfg936 == null || HeartTopUpCfg936.Value; }
        }

        internal static bool PillarTwist
        {
            get { return PillarTwistCfg936 == null || PillarTwistCfg936.Value; }
        }

        internal static void Bind(ConfigFile cfg)
        {
            // One tag object is shared by every synchronized entry below; only the Debug entry at
            // the end is bound without it.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            EnabledCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostWlaczonyV2", true, new ConfigDescription("0.40.881: domyślnie włączony (Telnoza). Fałsz: Bifrost nie jest używany. Samo włączenie nie stawia urządzenia, jeśli nie ma modelu.", null, admin));
            // Proponowane wartości do sprawdzenia, nie dane produkcyjne. Nazwy kluczy są oznaczone wersją.
            DefaultSecondsCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostCzasDomyslnySekundyV1", 60, new ConfigDescription("Proponowany zwykły czas mostu, około jednej minuty. Koszt tej minuty zależy od osobnego klucza i na starcie nie jest ustalony.", null, admin));
            MaxSecondsCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostCzasMaksSekundyV1", 300, new ConfigDescription("Najdłuższy czas mostu: pięć minut.", null, admin));
            // 0.40.894: zwykły most — esencja za minutę.
            PerMinuteCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostEsencjaZaMinuteOpcjiV3", 2, new ConfigDescription("0.40.894: esencja za minutę mostu (testowo 2, Telnoza). Pięć minut = 10. Hover i Price biorą stąd, nie ze starego V1/V2.", null, admin));
            DefaultMinuteModeCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostStawkaOpcjiNaDomyslnaMinuteV2", 1, new ConfigDescription("-1 nieustawione: otwarcie na zwykłą minutę jest odrzucane, a nie darmowe. 0 jawnie bez opłaty. 1 ta sama stawka 30 za tę minutę.", null, admin));
            // 0.40.904: nowy klucz, stara wartość V2 nie jest czytana.
            RangeCfgOldV2 = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostZasiegWyprawyV2", 4000, new ConfigDescription("STARE (0.40.881): klei się na 4000 i od 0.40.904 nie jest czytane. Zasięg bierze BifrostZasiegWyprawyV3.", null, admin));
            // The default comes from the range rules class rather than a literal, so the bound
            // default and that class's constant cannot drift apart.
            RangeCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostZasiegWyprawyV3", MagiaBifrostRangeOverlayRules.DefaultPointRangeMeters, new ConfigDescription("0.40.904: zasięg wyprawy do punktu, domyślnie 3000 m. Nowy klucz, żeby stare 4000 z V2 nie nadpisało. -1 nieustawione: wyprawa do punktu i impuls nie działają. Połączenie dwóch urządzeń nie ma limitu odległości.", null, admin));
            HeartLikeConverterCfg = cfg.Bind("40 - Bifrost (synchronizowane)", HeartLikeConverterKey, true, new ConfigDescription("0.40.935: serce na piedestale Bifrostu ma dokładnie wygląd serca Przetwornika esencji (ta sama kostka, materiały, runy i blask). Fałsz: dawne złote serce piedestału. Zmiana działa po ponownym uruchomieniu gry. Rozgrywka piedestału bez zmian.", null, admin));
            ExtendOnCfg936 = cfg.Bind("40 - Bifrost (synchronizowane)", "PrzejscieEsencjaWlaczonaV1", true, new ConfigDescription("0.40.936: esencja wrzucona lub upuszczona przy otwartym przejściu (krąg Bifrostu, most, przejście z długiego Q) przedłuża je. Esencja znika, czas widzą wszyscy. Fałsz: wyłączone.", null, admin));
            // The AcceptableValueRange here and the Mathf.Clamp in ExtendRadius use the same 0.5
            // to 10 bounds, so both paths agree on what value is in use.
            ExtendRadiusCfg936 = cfg.Bind("40 - Bifrost (synchronizowane)", "PrzejscieEsencjaPromienV1", 3f, new ConfigDescription("0.40.936: promień (metry) od środka przejścia, w którym wrzucona esencja się liczy. Domyślnie 3 m.", new AcceptableValueRange<float>(0.5f, 10f), admin));
            ExtendSecCfg936 = cfg.Bind("40 - Bifrost (synchronizowane)", "PrzejscieEsencjaSekundyZaSztukeV1", 60, new ConfigDescription("0.40.936: ile sekund dodaje jedna sztuka esencji (liczona każda sztuka w stosie). Domyślnie 60 = 1 minuta.", new AcceptableValueRange<int>(10, 600), admin));
            ExtendMaxMinCfg936 = cfg.Bind("40 - Bifrost (synchronizowane)", "PrzejscieMaksMinutV1", 10, new ConfigDescription("0.40.936: najdłużej, ile może zostać do zamknięcia przejścia po dorzucaniu esencji (minuty). Nadmiar esencji zostaje na ziemi. Domyślnie 10.", new AcceptableValueRange<int>(1, 60), admin));
            CloseOnCfg937 = cfg.Bind("40 - Bifrost (synchronizowane)", "PrzejscieZgaszenieWlaczoneV1", true, new ConfigDescription("0.40.937: przytrzymanie E przy otwartym przejściu (krąg Bifrostu, most, przejście z długiego Q) gasi je wcześniej. Może tylko otwierający albo gracz, który dorzucił esencję. Każdy dorzucający dostaje z powrotem swoją esencję za PEŁNE niewykorzystane minuty (proporcjonalnie do tego, co dorzucił, nigdy więcej). Opłata za otwarcie/odległość nie wraca. Fałsz: wyłączone.", null, admin));
            HeartTopUpCfg936 = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostSerceDokladanieV1", true, new ConfigDescription("0.40.936: piedestał przyjmuje nowe Serce Runiczne, zanim ładunki spadną do zera — ładunki się sumują (nic nie przepada). Pełne, nieużyte serce nie przyjmie drugiego. Fałsz: jak dawniej, tylko przy zerze.", null, admin));
            PillarTwistCfg936 = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostSlupSkretV1", true, new ConfigDescription("0.40.936: słupy podróży Bifrostu skręcone spiralnie jak kolumny menhiru (pasma tęczy i złote wstęgi). Złote krążki zostają. Fałsz: proste słupy jak dawniej.", null, admin));
            PulseSecondsCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostImpulsSekundyV1", 30, new ConfigDescription("Proponowany czas samego impulsu, gdy most nie powstanie. Po otwarciu mostu podgląd trwa do zamknięcia mostu. Trzydzieści sekund nie jest ostateczną decyzją.", null, admin));
            // 0.40.881: impuls kosztuje 2 esencje (jak minuta mostu).
            PulseCostCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostImpulsKosztEsencjiV2", 2, new ConfigDescription("0.40.881: testowo 2 esencji (jak minuta mostu). -1 nieustawione: impuls się nie włącza. 0 oznacza jawną zgodę gospodarza na impuls bez esencji. Inna liczba to cena.", null, admin));
            // 0.40.922: cena punktu wg progów oraz maksimum poza progami (domyślnie 5).
            PointCostCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostKosztPunktuEsencjiV2", 5, new ConfigDescription("0.40.922: maksimum esencji za skok do punktu (i wyłącznik). Domyślnie 5. -1 wyłącza wyprawę do punktu. 0 = bez opłaty. Stała cena 5 zastąpiona progami BifrostKosztPunktuProgiV1.", null, admin));
            // This default text is repeated verbatim in PointCostBandsText as the fallback for an
            // empty or whitespace value.
            PointCostBandsCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostKosztPunktuProgiV1", "1000:1,1500:2,2000:3,2500:4,3000:5", new ConfigDescription("0.40.922: koszt esencji za skok wg odległości poziomej (metry:esencje), np. 1000:1,1500:2,2000:3,2500:4,3000:5. W obie strony. Powyżej ostatniego progu (także powrót / Q-long spoza zasięgu >3000 m) obowiązuje maksimum z BifrostKosztPunktuEsencjiV2 (domyślnie 5).", null, admin));
            HeartChargesCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostSerceSkokiV1", 30, new ConfigDescription("STARE (0.40.889): klei się na 30 i od 0.40.903 nie jest czytane. Ładunki bierze BifrostSerceSkokiV2.", null, admin));
            HeartChargesCfgV2 = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostSerceSkokiV2", 100, new ConfigDescription("0.40.903: ile przejść (skoków/mostów) daje jedno założone Serce Runiczne. Domyślnie 100. Nowy klucz, żeby stare 30 z V1 nie nadpisało.", null, admin));
            // 0.40.894: zwiad przy kliknięciu w nieodkryty punkt mapy.
            ScoutRadiusCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostZwiadPromienV1", 100, new ConfigDescription("0.40.894: promień zwiadu (Minimap.Explore) przy 1. kliknięciu w nieodkryty punkt na mapie Bifrostu. Domyślnie 100 m (jak m_exploreRadius).", null, admin));
            // 0.40.895: przytrzymanie LMB 1,5 s odpala skok/most (żeby nie odpalać przypadkowo).
            ChargeSecondsCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostCzasLadowaniaV1", 1.5f, new ConfigDescription("0.40.895: ile sekund przytrzymać LMB na mapie Bifrostu, żeby odpalić skok/most. Krótki klik = tylko zwiad. Telnoza: domyślnie 1,5 s.", null, admin));
            // 0.40.898: okno wymiany po zawiązaniu połączenia.
            OpenSecondsCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostCzasOtwarciaV2", 100, new ConfigDescription("0.40.898: jak długo po zawiązaniu połączenie zostaje OTWARTE w obie strony (punkt i most). Domyślnie 60 s = ta sama minuta, którą gracz opłaca. W oknie: wejście w krąg źródła ↔ marker na celu bez dodatkowej esencji/ładunku. Koszt punktu (1–5 esencji wg odległości, BifrostKosztPunktuProgiV1) otwiera to okno; most liczy BifrostEsencjaZaMinuteOpcjiV3 × minuty.", null, admin));
            // 0.40.899: osobny limit aktywnych Bifrostów na gracza.
            LimitCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostLimitV1", 3, new ConfigDescription("0.40.899: ile Bifrostów może mieć jeden gracz naraz. Osobny od limitu kotwic Raidho (LimitKotwicV3). Domyślnie 3. Telnoza: Bifrost to chwilowe przejście — własny limit.", new AcceptableValueRange<int>(1, 8), admin));
            // The 5 to 60 second range is enforced by BepInEx here; RaidhoReturnOpenSeconds also
            // passes the value through ClampOpen.
            RaidhoReturnOpenCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostRaidhoPowrotSekundyV2", 30f, new ConfigDescription("0.40.899: po długim Q z Raidho w ręce — ile sekund otwarte jest tymczasowe przejście Bifrost do kotwicy (bez minuty/esencji Bifrost). Domyślnie 30 s (0.42.78).", new AcceptableValueRange<float>(5f, 60f), admin));
            // 0.40.924 (t3435u): powrót na dystansie — Bifrost wstaje ~2,5 m przed graczem, nie pod stopami.
            // 0 metrów = pod graczem.
            RaidhoReturnAheadCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostRaidhoPowrotPrzedGraczemMetryV1", 2.5f, new ConfigDescription("0.40.924 (t3435u): ile metrów przed graczem (w kierunku patrzenia, na ziemi) pojawia się Bifrost z długiego Q Raidho. Przed ścianą krócej. 0 = pod graczem jak w 923. Domyślnie 2,5.", new AcceptableValueRange<float>(0f, 5f), admin));
            RaidhoReturnHoldCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostRaidhoPowrotHoldV2", 0.7f, new ConfigDescription("0.40.899: jak długo przytrzymać Q (Raidho w dłoni) by otworzyć Bifrost-powrót. Krótki Q bez zmian. Q+PPM nadal = Redukcja. Domyślnie 0,7 s (0.42.78).", new AcceptableValueRange<float>(0.5f, 3f), admin));
            // 0.40.902: opłata Eitrem za długie Q Raidho powrotu (stara).
            RaidhoReturnEitrCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostRaidhoPowrotKosztEitrV1", 0f, new ConfigDescription("STARE (0.40.902): koszt eitru za długie Q. Od 0.40.903 Q nie płaci eitrem — patrz BifrostRaidhoPowrotKosztPrzeplywuV1.", new AcceptableValueRange<float>(0f, 200f), admin));
            // 0.40.903: Q nie ciągnie Eitru; opłata idzie z przepływem i esencją Bifrost.
            RaidhoReturnFlowCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostRaidhoPowrotKosztPrzeplywuV2", 105f, new ConfigDescription("0.40.903: koszt przepływu (Y) za długie Q powrotu Bifrostem, gdy nie ma otwartego przejścia. Domyślnie 105 (0.42.78). 0 = bez opłaty przepływem (esencja nadal schodzi, jeśli > 0). Eitr gry nietknięty.", new AcceptableValueRange<float>(0f, 500f), admin));
            // 0.40.903: koszt esencji powrotu (0 możliwe).
            RaidhoReturnEssenceCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostRaidhoPowrotEsencjaV1", 2, new ConfigDescription("0.40.903: ile sztuk MagiaRuniczna_Esencja schodzi z ekwipunku przy udanym długim Q powrocie Bifrostem. Domyślnie 2. 0 = bez esencji. Brak esencji blokuje Q (jasny komunikat).", new AcceptableValueRange<int>(0, 20), admin));
            // Only a bool is stored here; nothing in this class acts on it.
            TestHammerCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostTestowaBudowlaV1", false, new ConfigDescription("Fałsz: urządzenia nie ma w młotku. Prawda: ścieżka testowa bez przepisu z gry. Włączenie wymaga też BifrostWlaczonyV1.", null, admin));
            // 0.40.904: piedestał mieści do 200 esencji.
            PedestalEssenceMaxCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostPiedestalEsencjaMaxV1", 200, new ConfigDescription("0.40.904: pojemność magazynu esencji w piedestale Bifrostu. Domyślnie 200.", new AcceptableValueRange<int>(1, 999), admin));
            // The default is the rules class constant, which PedestalRecipe also uses when the
            // stored text is blank.
            PedestalRecipeCfg = cfg.Bind("40 - Bifrost (synchronizowane)", "BifrostPiedestalPrzepisV2", MagiaBifrostPedestalRules.RecipeDefault, new ConfigDescription("0.41.63: przepis piedestału (jak wcześniej + Gwiezdna stal ×3). Stacja: Krąg Runiczny. Nowy klucz, żeby zapisany V1 nie został.", null, admin));
            // Placed in the Debug section without the admin tag, unlike every other entry bound
            // here.
            DiagPedCfg = cfg.Bind("Debug", "BifrostDiagPedV1", false, new ConfigDescription("0.40.916: loguj diagnostykę piedestału Bifrost (powiązanie/szukanie kręgu) tylko przy zmianie stanu. Domyślnie wyłączone."));
        }

        /// <summary>
        /// Read through DiagPedEnabled so that a failure reading the entry is logged and treated as
        /// off rather than thrown to the caller.
        /// </summary>
        internal static bool DiagPedEnabled()
        {
            try { return DiagPedCfg != null && DiagPedCfg.Value; }
            catch (Exception x) { MagiaLog.Site("BifrostBoot.DiagCfg", x); return false; }
        }

        // 0.40.930: cache ciągu BifrostKosztPunktuProgiV1 — walidacja i sortowanie tylko po zmianie wartości.
        private static string s_bandsCachedRaw;
        /// <summary>
        /// Paired with s_bandsCachedRaw: the trimmed input last seen and the result
        /// ValidateAndSortBands gave for it, so the parse reruns only after the setting text
        /// changes.
        /// </summary>
        private static string s_bandsCached;

        /// <summary>
        /// Builds a settings object for the rules class. It starts from Provisional and overwrites
        /// each of the eight fields whose entry is bound; fields whose entry is still null keep the
        /// provisional value.
        /// </summary>
        internal static MagiaBifrostRules.Settings Read()
        {
            var s = MagiaBifrostRules.Settings.Provisional();
            if (DefaultSecondsCfg != null) s.DefaultSeconds = DefaultSecondsCfg.Value;
            if (MaxSecondsCfg != null) s.MaxSeconds = MaxSecondsCfg.Value;
            if (PerMinuteCfg != null) s.EssencePerMinute = PerMinuteCfg.Value;
            if (DefaultMinuteModeCfg != null) s.DefaultMinuteMode = DefaultMinuteModeCfg.Value;
            if (RangeCfg != null) s.RangeMeters = RangeCfg.Value;
            if (PulseSecondsCfg != null) s.PulseSeconds = PulseSecondsCfg.Value;
            if (PulseCostCfg != null) s.PulseCost = PulseCostCfg.Value;
            if (PointCostCfg != null) s.PointCost = PointCostCfg.Value;
            return s;
        }

        // 0.40.903: Serce Runiczne Bifrostu = maks ładunków gotowości między otwarciami/mostami.
        internal static int HeartChargesMax()
        {
            // Unbound uses 100 charges; the value is always passed through HeartChargesMax in the
            // audit rules, which applies its own limits.
            return MagiaBifrostAudit903Rules.HeartChargesMax(HeartChargesCfgV2 != null ? HeartChargesCfgV2.Value : 100);
        }

        internal static float RaidhoReturnFlowCost()
        {
            // Unbound uses 105, the Bind default; ClampFlowCost bounds the result.
            return MagiaBifrostAudit903Rules.ClampFlowCost(RaidhoReturnFlowCfg != null ? RaidhoReturnFlowCfg.Value : 105f);
        }

        internal static string PointCostBandsText()
        {
            // Null when Bind has not run, which falls into the default branch below.
            string raw = PointCostBandsCfg != null ? PointCostBandsCfg.Value : null;
            // Empty or whitespace text returns the default band string directly, without
            // validation and without touching the cache.
            if (string.IsNullOrWhiteSpace(raw)) return "1000:1,1500:2,2000:3,2500:4,3000:5";
            raw = raw.Trim();
            // A cache hit needs both the same trimmed text and a non-null stored result, so a
            // first call or a null result from validation forces a fresh parse.
            if (raw == s_bandsCachedRaw && s_bandsCached != null) return s_bandsCached;
            s_bandsCachedRaw = raw;
            // Stores the raw text before the result, so the next call with the same text returns
            // this result without parsing again.
            return s_bandsCached = MagiaBifrostAudit922Rules.ValidateAndSortBands(raw);
        }

        internal static int PointEssenceCost(float horizMeters, bool capBeyondRange)
        {
            // The configured point cost, 5 when unbound, is passed as the cap for distances beyond
            // the bands; whether costs above the last band are capped depends on capBeyondRange.
            int max = PointCostCfg != null ? PointCostCfg.Value : 5;
            return MagiaBifrostAudit922Rules.JumpEssenceCost(horizMeters, PointCostBandsText(), max, capBeyondRange);
        }

        internal static int PointEssenceCostXZ(float ax, float az, float bx, float bz, bool capBeyondRange)
        {
            // Only the X and Z coordinates are passed, so height differences do not change the
            // cost.
            return PointEssenceCost(MagiaBifrostAudit922Rules.HorizMeters(ax, az, bx, bz), capBeyondRange);
        }

        internal static int RaidhoReturnEssenceCost()
        {
            // Unbound uses 2, the Bind default.
            int raw = RaidhoReturnEssenceCfg != null ? RaidhoReturnEssenceCfg.Value : 2;
            // Negative values map to -1 and zero passes through as 0 without clamping; only
            // positive values reach ClampEssenceCost.
            if (raw < 0) return -1;
            if (raw == 0) return 0;
            return MagiaBifrostAudit903Rules.ClampEssenceCost(raw);
        }

        // 0.40.923: koszt długiego Q do kotwicy wg progów odległości.
        internal static int RaidhoReturnEssenceCost(float horizMeters)
        {
            // The distance overload combines the fixed cost with the same band text and cap used
            // for point jumps; RaidhoReturnCostRule decides how they combine.
            int fixedCfg = RaidhoReturnEssenceCfg != null ? RaidhoReturnEssenceCfg.Value : 2;
            int cap = PointCostCfg != null ? PointCostCfg.Value : 5;
            return MagiaBifrostAudit923Rules.RaidhoReturnCostRule(fixedCfg, horizMeters, PointCostBandsText(), cap);
        }

        // 0.40.904: piedestał — magazyn esencji (domyślnie 200).
        internal static int PedestalEssenceMax()
        {
            // Unbound uses 200; ClampEssenceMax applies the bound, and the entry itself also
            // carries a 1 to 999 range.
            return MagiaBifrostPedestalRules.ClampEssenceMax(PedestalEssenceMaxCfg != null ? PedestalEssenceMaxCfg.Value : 200);
        }

        // 0.41.63: przepis piedestału.
        internal static string PedestalRecipe()
        {
            string raw = PedestalRecipeCfg != null ? PedestalRecipeCfg.Value : MagiaBifrostPedestalRules.RecipeDefault;
            // A blank or whitespace recipe falls back to the rules default; any other text is
            // returned trimmed, with no further checks here.
            return string.IsNullOrWhiteSpace(raw) ? MagiaBifrostPedestalRules.RecipeDefault : raw.Trim();
        }

        // 0.40.894: promień zwiadu Minimap.Explore (metry).
        internal static float ScoutRadiusMeters()
        {
            int v = ScoutRadiusCfg != null ? ScoutRadiusCfg.Value : 100;
            // Values below 1 fall back to 100 m instead of being clamped up, so 0 gives 100 and
            // 250 stays 250.
            return v >= 1 ? v : 100f;
        }

        internal static float ChargeSeconds()
        {
            float v = ChargeSecondsCfg != null ? ChargeSecondsCfg.Value : 1.5f;
            // Enforces a 0.2 s floor with no upper bound, so 0.1 or a negative value becomes 0.2
            // while 5 stays 5.
            return v < 0.2f ? 0.2f : v;
        }

        // 0.40.898: okno wymiany przejścia po zawiązaniu połączenia (punkt i most).
        internal static float OpenSeconds()
        {
            // Unbound uses 100, the Bind default.
            int v = OpenSecondsCfg != null ? OpenSecondsCfg.Value : 100;
            // Clamped to 10..300 seconds in code, since the entry has no AcceptableValueRange: 5
            // becomes 10 and 400 becomes 300.
            if (v < 10) v = 10;
            if (v > 300) v = 300;
            return v;
        }

        // 0.40.899: limit aktywnych Bifrostów na gracza.
        internal static int BifrostLimit()
        {
            // Unbound uses 3; MagiaBifrostLimitRules.Clamp applies the final bounds on top of the
            // 1 to 8 range on the entry.
            return MagiaBifrostLimitRules.Clamp(LimitCfg != null ? LimitCfg.Value : 3);
        }

        // 0.40.899: Raidho w dłoni — Bifrost do kotwicy.
        internal static float RaidhoReturnOpenSeconds()
        {
            return MagiaBifrostRaidhoReturnRules.ClampOpen(RaidhoReturnOpenCfg != null ? RaidhoReturnOpenCfg.Value : 30f);
        }

        // 0.40.924 (t3435u): punkt powrotu przed graczem, nie pod stopami.
        internal static float RaidhoReturnAheadMeters()
        {
            // Unbound uses 2.5 m; ClampAhead from the Raidho rules bounds the distance in front of
            // the player.
            return MagiaRaidho924Rules.ClampAhead(RaidhoReturnAheadCfg != null ? RaidhoReturnAheadCfg.Value : 2.5f);
        }

        internal static float RaidhoReturnHoldSeconds()
        {
            // Unbound uses 0.7 s; ClampHold bounds how long Q must be held before the return
            // opens.
            return MagiaBifrostRaidhoReturnRules.ClampHold(RaidhoReturnHoldCfg != null ? RaidhoReturnHoldCfg.Value : 0.7f);
        }

        // 0.40.903: Bifrost do kotwicy — teleport BEZ Eitru. Klucz V1 zostaje ignorowany.
        internal static float RaidhoReturnEitrCost()
        {
            // Returns zero whatever the Eitr entry holds, so callers get no Eitr charge from this
            // method.
            return 0f;
        }

        internal static void Report(string dllPath)
        {
            // Starts empty so that, if GetDirectoryName throws or returns null, Combine yields the
            // relative path "assets/bifrost-urzadzenie.glb".
            string dir = "";
            try { dir = Path.GetDirectoryName(dllPath) ?? ""; }
            catch (Exception x) { MagiaLog.Site("MagiaBifrostBoot.Dir", x); }
            string path = Path.Combine(dir, "assets/bifrost-urzadzenie.glb");
            // The result of MagiaBifrostAsset.Look is only embedded in the log text below.
            string model = MagiaBifrostAsset.Look(path);
            // A null entry, before Bind runs, is reported as off.
            bool enabled = EnabledCfg != null && EnabledCfg.Value;
            MagiaRunicznaPlugin.Log?.LogWarning("Bifrost: włącznik=" + (enabled ? "tak" : "nie")
                + ", model obok wtyczki=" + model + ", plik=" + path + ". Oryginał geometrii jest w zasobach DLL i nie jest przerabiany. Tekstury kamienia są osobno. Gdy włącznik jest prawdą, gra dostaje prefab MagiaRuniczna_Bifrost z węższego wariantu około 4 m. Wygląd w grze nie jest tu potwierdzony. Zwykła minuta: koszt nieustalony, dopóki klucz stawki nie jest 0 albo 1. 0.40.886/904: wyprawa do punktu włączona (zasięg BifrostZasiegWyprawyV3, koszt BifrostKosztPunktuEsencjiV2). Pięć minut przy 30 esencji za minutę to 150.");

            string err;
            // Each self-test is called on its own line, so all four run and fill their message
            // even when an earlier one fails.
            bool ok = MagiaBifrostRules.SelfTest(out err);
            string errMap;
            bool okMap = MagiaBifrostMapRules.SelfTest(out errMap);
            string errSurface;
            bool okSurface = MagiaBifrostSurface.SelfTest(out errSurface);
            string errPlace;
            bool okPlace = MagiaBifrostPlace.SelfTest(out errPlace);

            // If any single test fails, one error line is logged with all four messages and the
            // method returns early. Otherwise the same combined text is logged at info level.
            if (!ok || !okMap || !okSurface || !okPlace)
            {
                MagiaRunicznaPlugin.Log?.LogError("Bifrost: " + err + " | " + errMap + " | " + errSurface + " | " + errPlace);
                return;
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost: " + err + " | " + errMap + " | " + errSurface + " | " + errPlace);
        }
    }
}
