/*
 * Holds on/off switches that decide which rune casts pay from the player's energy flow instead of
 * game eitr, plus thin helpers that send collection, release and cancellation to MagiaEnergy. Bind
 * registers every switch in one admin-only config section. Each ...On property then passes its
 * switch and the current energy scope through On, and a few properties add a second condition. The
 * Grant family asks a rule class how much is still wanted, then asks MagiaEnergy.FlowGrant for
 * that amount under a per-rune ledger id; Release frees that same ledger. Nothing is stored here
 * but the config entries, so every answer is recomputed on each read.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>
    /// Static and internal, so the switches and helpers are shared process-wide and visible only
    /// inside this assembly; there is no per-player or per-cast state in the class itself.
    /// </summary>
    internal static class MagiaCastFlow
    {
        // Jakie rzuty runiczne płacą przepływem z gracza.
        internal static BepInEx.Configuration.ConfigEntry<bool> HagalazHoldCfg;
        /// <summary>
        /// Within this class it is read only through AlgizEnergyOn, which also requires AlgizOn.
        /// Turning this entry on alone changes nothing while the Algiz cast switch is off or the
        /// scope check fails.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> AlgizEnergyCfg;
        /// <summary>
        /// Besides HagalazOn, this entry is the first condition of HagalazHoldOn, so with it off
        /// HagalazHoldCfg has no effect whatever its own value.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> HagalazCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> MannazCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> IsazShapeCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> OdynLinkCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> KenazCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> TiwazCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> BerkanoCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> JeranCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> FehuCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> CalmingCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> ShelterCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> SowiloCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> EihwazCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> AlgizCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> ThurisazCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> IngwazCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> LaguzCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> GeboCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> IsazDigCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> NaudizCfg;
        /// <summary>
        /// Independent of KenazCfg: KenazResizeOn checks only this entry and the scope. Resizing
        /// can therefore pay from flow while placing a Kenaz circle still pays eitr, or the other
        /// way round.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> KenazResizeCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> DagazCfg;
        /// <summary>
        /// Independent of ThurisazCfg in the same way: ThurisazWidenOn does not consult the
        /// Thurisaz cast switch, so widening and casting can be switched separately.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> ThurisazWidenCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> LmbCfg;
        internal static BepInEx.Configuration.ConfigEntry<bool> TransCfg;
        /// <summary>
        /// Within this class it is read only through Scale, combined with one rune's own switch;
        /// only Dagaz, Laguz, Ingwaz and Gebo have a scale property built on it.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> SignScaleCfg;

        /// <summary>
        /// On treats a null entry as a disabled switch, so before this runs every property passes
        /// false as the switch value instead of throwing. ConfigFile.Bind returns the already
        /// registered entry for a known section and key, so a repeated call reuses the existing
        /// entries rather than creating duplicates.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            // Every entry uses the same section name, a default of true and IsAdminOnly = true.
            // The description string is the text shown for the key in the configuration manager.
            // Binding order differs from field order, which does not matter because entries are
            // identified by section and key, not by position.
            AlgizEnergyCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "AlgizSilaZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("Siła zwykłego chowańca Algiz wynika z energii zebranej ponad koszt bazowy, a nie czasu trzymania. Wskaźnik pokazuje faktyczne Y oraz czas życia i zdrowie bez gwiazdek. Golem i rój zachowują własne parametry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Key for the Hagalaz hold-to-saturate mode. Its effective state is HagalazHoldOn,
            // which also needs HagalazCfg, so this key alone does not switch the mode on.
            HagalazHoldCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "HagalazNasycaniePrzytrzymaniemV1", true,
                new BepInEx.Configuration.ConfigDescription("Przywołanie Hagalaz zbiera rzeczywisty przepływ podczas trzymania LPM. Kółko oznacza zebranie kosztu bazowego; dalsza energia wzmacnia czas, zdrowie i szansę gwiazdek według dotychczasowych ustawień. Ulv: podstawa 120 Y daje 75 s i 80 zdrowia; dodatkowa energia proporcjonalnie zwiększa oba parametry. Wcześniejsze puszczenie rozprasza energię. Wyłączone: poprzednie zbieranie kosztu po puszczeniu.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The Kenaz, Tiwaz, Berkano, Jeran, Fehu, Calming and Shelter entries share one
            // description pattern apart from the circle name. Each maps one-to-one to its own
            // ...On property, with no cross-dependency between them.
            KenazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutKregKenazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.390: postawienie kręgu Kenaz (LPM + E) płaci PRZEPŁYW, nie eitr gry: koszt rzutu wybranego rozmiaru (ta sama liczba co dotąd, w Y) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; krąg powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny koszt w eitrze gry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TiwazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutKregTiwazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.391: postawienie kręgu Tiwaz (LPM + E) płaci PRZEPŁYW, nie eitr gry: koszt rzutu wybranego rozmiaru (ta sama liczba co dotąd, w Y) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; krąg powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny koszt w eitrze gry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BerkanoCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutKregBerkanoZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.392: postawienie kręgu Berkano (LPM + E) płaci PRZEPŁYW, nie eitr gry: koszt rzutu wybranego rozmiaru (ta sama liczba co dotąd, w Y) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; krąg powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny koszt w eitrze gry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            JeranCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutKregJeranZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.393: postawienie kręgu Jeran (LPM + E) płaci PRZEPŁYW, nie eitr gry: koszt rzutu wybranego rozmiaru (ta sama liczba co dotąd, w Y) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; krąg powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny koszt w eitrze gry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FehuCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutKregFehuZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.394: postawienie kręgu Fehu (LPM + E) płaci PRZEPŁYW, nie eitr gry: koszt rzutu wybranego rozmiaru (ta sama liczba co dotąd, w Y) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; krąg powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny koszt w eitrze gry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CalmingCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutKregCalmingZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.395: postawienie kręgu spokoju (Calming) (LPM + E) płaci PRZEPŁYW, nie eitr gry: koszt rzutu wybranego rozmiaru (ta sama liczba co dotąd, w Y) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; krąg powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny koszt w eitrze gry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ShelterCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutKregShelterZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.396: postawienie kręgu Schronienia (Shelter) (LPM + E) płaci PRZEPŁYW, nie eitr gry: koszt rzutu wybranego rozmiaru (ta sama liczba co dotąd, w Y) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; krąg powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawny koszt w eitrze gry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SowiloCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutKregSowiloZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.431: postawienie kręgu Światła Sowilo (LPM + E) płaci PRZEPŁYW, nie eitr gry: koszt rzutu wybranego rozmiaru (ta sama liczba co dotąd, w Y; rozmiar rośnie jak dotąd z czasem trzymania i nie jest niczym ograniczony) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; krąg powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            EihwazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutEihwazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.432: wzmocnienie Eihwaz (przytrzymanie LPM) płaci PRZEPŁYW, nie eitr gry: koszt rzutu (ta sama liczba co dotąd, w Y: baza + za ładowanie × realnie dodane ładowanie; czas wzmocnienia i tempo ładowania bez zmian i niczym nieograniczone) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; wzmocnienie dostajesz dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie daje, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Eitr gry nie jest ruszany. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This Algiz key is the base condition of AlgizEnergyOn; the energy-based strength key
            // bound first above only matters while this one is on.
            AlgizCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutAlgizZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.433: przywołanie Algiz (LPM; chowańce i rój nietoperzy) płaci PRZEPŁYW, nie eitr gry: koszt przywołania (ta sama liczba co dotąd, w Y: baza + za ładowanie × ładowanie; rój 120) zbiera się z wolnego przepływu podczas przytrzymania, tempo = przepływ; stwór powstaje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie przywołuje, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Ładowanie (szanse na gwiazdki, czas) bez zmian i niczym nieograniczone. Golem z NasycanieGolemV1 płaci jak dotąd własną ścieżką. Rezerwa chowańca zostaje w osobnym kluczu ObciazenieStworyV1. Eitr gry nie jest ruszany. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The Ingwaz, Laguz, Gebo and Dagaz keys feed their own ...On property and, through
            // Scale, the matching ...ScaleOn property. Turning one of them off also disables sign
            // scaling for that rune.
            IngwazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutIngwazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.435: postawienie znaku Ingwaz (LPM, E w trakcie ładowania, puść) płaci PRZEPŁYW, nie eitr gry: koszt znaku (ta sama liczba co dotąd, PlaceEitr = 40, w Y) zbiera się z wolnego przepływu podczas przytrzymania LPM, tempo = przepływ; znak staje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza. Początkowa pula znaku, wielkość (kółko) i wlewanie E w istniejący znak bez zmian. Eitr gry nie jest ruszany. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LaguzCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutLaguzZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.436: LPM Laguz płaci PRZEPŁYW, nie eitr gry: fala (odepchnięcie / lodowe cięcie, ShoveCost zależny od poziomu i ładunku) i postawienie znaku (PlaceEitr = 40) – te same liczby co dotąd, w Y – zbierane są z wolnego przepływu podczas przytrzymania, tempo = przepływ; fala leci z ładunkiem, na który wystarcza zebrana energia (ta sama zasada „na ile stać” co dotąd z eitrem), bez pokrycia bazy nic nie leci, a zebrana energia się rozprasza; znak staje dopiero po zebraniu całego kosztu. Minimalny klik 0,12 s (fala) i 0,28 s (znak) bez zmian; ładunek zaklęcia zużywany jak dotąd. Fala z NasycanieLaguzV1 i wlew E w znak bez zmian. Eitr gry nie jest ruszany. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GeboCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutGeboZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.437: postawienie kręgu Gebo (LPM, E w trakcie ładowania, puść) płaci PRZEPŁYW, nie eitr gry: koszt kręgu (ta sama liczba co dotąd, KosztPostawieniaEitrV1 = 15, w Y) zbiera się z wolnego przepływu podczas przytrzymania LPM, tempo = przepływ; krąg staje dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie stawia, a zebrana energia się rozprasza; PPM anuluje (krótki boost przepływu). Wielkość (kółko), forma (Dawca/Biorca) i wlewanie E w istniejący krąg bez zmian. Eitr gry nie jest ruszany. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            IsazDigCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "KopanieIsazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.438: KOPANIE terenu wiązką Isaz (E – koncentracja) płaci PRZEPŁYW, nie eitr gry: koszt jednego kopnięcia (ta sama liczba co dotąd, w Y: eitr za takt kopania × promień ÷ promień bazowy) zbiera się z wolnego przepływu w trakcie kopania, tempo = przepływ; kopnięcie następuje, gdy minął takt i zebrano cały koszt (inaczej takt jest pomijany), a zebrana energia po przerwie w kopaniu się rozprasza. Sama wiązka (strumień Isaz: NasycanieStrumienIsazV1) i promień kopania bez zmian. Eitr gry nie jest ruszany przez kopanie. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            NaudizCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "NaudizZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.439: Naudiz (LPM trzymany: kula wysysająca) płaci PRZEPŁYW, nie eitr gry: koszt na sekundę (EitrNaSekunde wg promienia + za każdego dodatkowego wroga, te same liczby co dotąd, w Y) schodzi z wolnego przepływu co klatkę, dopóki trzymasz przycisk; start nie wymaga eitru; gdy wolny przepływ przestaje wystarczać, zaklęcie kończy się jak dotąd przy braku eitru (komunikat bez zmian). ZAŁOŻENIE: Naudiz nie jest strumieniem w sensie NasycanieStrumienNaudizV1 (tamten klucz zostaje, ze skalą strumieni), ale ma już dziś ciągły koszt na sekundę, więc płatność z przepływu jest naliczana co klatkę w tej samej liczbie, bez skali strumieni. Eitr gry nie jest ruszany. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Read by KenazResizeOn without any check of KenazCfg, so the two Kenaz keys are
            // evaluated separately.
            KenazResizeCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PoszerzanieKenazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.440: poszerzanie postawionego kręgu Kenaz kółkiem (cena = różnica w cenie rzutu, tylko gdy działa NasycanieKenazV1) płaci PRZEPŁYW, nie eitr gry: ta sama liczba w Y zbiera się z wolnego przepływu po kręceniu kółkiem (tempo = przepływ), krąg rośnie dopiero po zebraniu całej dopłaty; kolejne kliknięcia kółka dokładają do celu; zmniejszenie bez zmian (nic nie kosztuje). Stan płatności lokalny (płaci ten, kto kręci kółkiem). Działa od EnergiaZakresV1 = 5; wyłączony lub zakres 0–4: dawny eitr gry.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            DagazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutDagazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.442: Dagaz (LPM trzymany: oczyszczenie, albo bańka po E) płaci PRZEPŁYW, nie eitr gry: koszt oczyszczenia (20) albo postawienia bańki (40, te same liczby co dotąd, w Y) zbiera się z wolnego przepływu podczas przytrzymania LPM, tempo = przepływ; efekt następuje po puszczeniu tylko przy zebranym całym koszcie, puszczenie wcześniej nic nie robi, a zebrana energia się rozprasza; PPM anuluje (krótki boost przepływu). Ładunki oczyszczenia i rozmiar bańki bez zmian. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączone.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The four rune keys named in this description are the ones whose ...ScaleOn
            // properties combine with this entry; no other rune property here reads it.
            SignScaleCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutZnakowOdIlosciV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.467: znaki Dagaz (bańka), Laguz (znak), Ingwaz i Gebo płacone z przepływu (klucze RzutDagazZPrzeplywuV1, RzutLaguzZPrzeplywuV1, RzutIngwazZPrzeplywuV1, RzutGeboZPrzeplywuV1) działają OD ILOŚCI, jaką gracz włoży, bez stałej kwoty: znak powstaje po puszczeniu przy zebranych więcej niż 1 Y; jego promień rośnie z zebranego Y (pełny koszt dawnej stałej kwoty = promień z kółka wyboru, czyli 100%; zebrane ÷ pełny koszt = ułamek), a pula startowa znaku = zebrane Y; napis nad znakiem pokazuje tylko zebrane Y i rozmiar. Dagaz: oczyszczenie (20 Y) bez zmian. Działa tylko od EnergiaZakresV1 = 5 i przy włączonym kluczu rzutu danej runy; wyłączony = dawna stała kwota (znak dopiero po zebraniu całego kosztu).", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ThurisazWidenCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PoszerzanieThurisazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.443: poszerzanie istniejącej granicy Thurisaz kółkiem (E trzymane nad własną granicą, 6 eitru za metr, ScianaKosztRozszerzeniaEitrNaMetr) płaci PRZEPŁYW, nie eitr gry: ta sama liczba w Y zbiera się z wolnego przepływu po kręceniu kółkiem (tempo = przepływ), granica rośnie dopiero po zebraniu całej dopłaty; kolejne kliknięcia dokładają krok do celu; puszczenie E albo zejście celownika z granicy rozprasza zebraną energię. Zmniejszanie bez zmian (za darmo). Stan płatności lokalny (płaci ten, kto kręci kółkiem). Działa od EnergiaZakresV1 = 5; wyłączony lub zakres 0–4: dawny eitr gry. Domyślnie włączone.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This Hagalaz key gates both HagalazOn and, as its first condition, HagalazHoldOn.
            HagalazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutHagalazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.457: przywołanie Hagalaz (LPM: ładowanie i puszczenie; chowańce i Ulv) płaci PRZEPŁYW, nie eitr gry, modelem kosztu oczekującego po puszczeniu (BEZ trzymania LPM do zapłaty): ładowanie rośnie z czasem i nie jest ograniczone zapasem eitru, przy puszczeniu LPM cel i ładowanie są zapamiętane (te same sprawdzenia co dotąd: limit, odnawianie, rezerwa), koszt (ta sama liczba co dotąd w Y: baza + za ładowanie × ładowanie, Ulv 120) zbiera się z wolnego przepływu, a stwór powstaje po zebraniu całości w zapamiętanym miejscu. Brak postępu przez 3 s, nowe kliknięcie LPM, zdjęcie runy, śmierć albo 60 s rozprasza zebraną energię i stwór nie powstaje. Stan lokalny. Działa od EnergiaZakresV1 = 5; wyłączony lub zakres 0–4: dawny eitr gry. Domyślnie włączone.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MannazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutMannazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.458: skan Mannaz (LPM: ładowanie promienia i puszczenie; oznaczenie wrogów w promieniu) płaci PRZEPŁYW, nie eitr gry, modelem kosztu oczekującego po puszczeniu (BEZ trzymania LPM do zapłaty): ładowanie promienia rośnie z czasem i nie jest sprawdzane zapasem eitru, przy puszczeniu LPM promień, poziom i środek skanu są zapamiętane, koszt (ta sama liczba co dotąd w Y: EitrCostFor(poziom)) zbiera się z wolnego przepływu, a skan odbywa się po zebraniu całości. Brak postępu przez 3 s, nowe kliknięcie LPM, zdjęcie runy, śmierć albo 60 s rozprasza zebraną energię i skan się nie odbywa. Stan lokalny. Działa od EnergiaZakresV1 = 5; wyłączony lub zakres 0–4: dawny eitr gry. Domyślnie włączone.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            IsazShapeCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzezbienieIsazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.459: rzeźbienie terenu Isaz (LPM: dokładanie, rzeźbienie, wygładzanie) płaci PRZEPŁYW, nie eitr gry: koszt jednego dotknięcia terenu (ta sama liczba co dotąd, w Y) zbierany z wolnego przepływu podczas przytrzymania, gdy celownik trafia w teren; dotknięcie następuje po zebraniu całego kosztu, a bez niego takt jest pomijany (bez komunikatu 'Za mało eitru'). Puszczenie LPM albo brak celu rozprasza zebraną energię; eitr gry nietknięty. Działa tylko w zakresie 5; wyłączony = dawny koszt w eitrze.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LmbCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "DodatkiLpmZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.444: dodatki lewego przycisku (Hagalaz kość 8, Mannaz Piętno 10, Ehwaz odstraszenie 8, Eihwaz zryw 12 i udźwig 150 × ułamek) płacą PRZEPŁYW, nie eitr gry, modelem kosztu oczekującego po kliknięciu (BEZ trzymania LPM): kliknięcie rejestruje akcję (ładunek i warunki sprawdzane jak dotąd), koszt (te same liczby w Y) zbiera się z wolnego przepływu, a akcja wykonuje się po zebraniu całości (wtedy dopiero schodzi ładunek). Brak postępu przez 3 s, nowe kliknięcie innego dodatku, śmierć albo 60 s rozprasza zebraną energię i akcja się nie wykonuje. Stan lokalny. Działa od EnergiaZakresV1 = 5; wyłączony lub zakres 0–4: dawny eitr gry od razu. Domyślnie włączone.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TransCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzemianaRunZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.445: przemiana runy amuletu albo zaklętego przedmiotu przy stole run (zakładka Przemiana, 50 eitru) płaci PRZEPŁYW, nie eitr gry: przytrzymanie przycisku „Przemień” zbiera 50 Y (ta sama liczba co dotąd) z wolnego przepływu, tempo = przepływ (nie stałe sekundy); po zebraniu całości przemiana się dokonuje (ładunki, nazwa, jakość bez zmian), puszczenie przycisku przed końcem rozprasza zebraną energię (krótki boost przepływu) i nic się nie zmienia. Stan lokalny (płaci gracz przy stole). Działa od EnergiaZakresV1 = 5; wyłączony lub zakres 0–4: dawny eitr gry jednym kliknięciem. Domyślnie włączone.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            OdynLinkCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "OdynPolaczenieZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.544/0.40.545: połączenie pentagramu na kamieniu runicznym z Siecią Odyna (150 Y) płaci PRZEPŁYW, nie eitr gry: po narysowaniu pentagramu (Eikthyr pokonany, sieć wolna, bez przerwy) 150 Y zbiera się jako OBCIĄŻENIE przepływu (jak forma Ansuz: najwyżej 12,5 Y/s, czyli 150 Y w 12 s, nigdy ponad wolny przepływ), gdy rysujący stoi do 5 m od kamienia; złote iskry płyną od gracza do pentagramu; po zebraniu całości pentagram łączy się (15 min, Hugin czeka). Odejście albo brak wolnego przepływu wstrzymuje zbieranie (obciążenie znika), zniknięcie pentagramu rozprasza zebraną energię. Przy wyłączonych obciążeniach (ObciazenieV1) dawne zbieranie z wolnego przepływu. Działa od EnergiaZakresV1 = 5; wyłączony lub zakres 0–4: dawny eitr gry od razu przy rysowaniu. Domyślnie włączone.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The cast key for Thurisaz; widening an existing border is governed by
            // ThurisazWidenCfg, bound separately above.
            ThurisazCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RzutThurisazZPrzeplywuV1", true,
                new BepInEx.Configuration.ConfigDescription("0.40.434: LPM Thurisaz płaci PRZEPŁYW, nie eitr gry: salwa kolców (12 + 18 × ładunek) i postawienie granicy (20 + 6 za każdy metr ponad szerokość startową) – te same liczby co dotąd, w Y – zbierane są z wolnego przepływu podczas przytrzymania, tempo = przepływ; salwa/granica powstają dopiero po zebraniu całego kosztu, puszczenie wcześniej nic nie daje, a zebrana energia się rozprasza; blok anuluje (krótki boost przepływu). Ładunek salwy rośnie jak dotąd z czasem, powyżej 1 tylko do ładunku pokrytego zebraną energią (dawniej: eitrem). Salwa z NasycanieThurisazV1 i uwolnienie granicy z jej puli bez zmian; poszerzanie istniejącej granicy kółkiem osobno. Eitr gry nie jest ruszany. Działa od EnergiaZakresV1 = 5; poniżej albo przy wyłączonym kluczu: jak dotąd na eitrze. Domyślnie włączony.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Shared gate for every switch. It passes the entry's value, the current MagiaEnergy.Scope
        /// and the level 5 to CastFlowRules.Active, which makes the final decision; the
        /// descriptions tie flow payment to EnergiaZakresV1 = 5.
        /// </summary>
        static bool On(BepInEx.Configuration.ConfigEntry<bool> c)
        {
            // A null entry becomes false rather than a null dereference. Value and Scope are read
            // on every call, so a synced change to an entry or a scope change shows up on the next
            // property read with nothing cached here.
            return CastFlowRules.Active(c != null && c.Value, MagiaEnergy.Scope, 5);
        }

        // Algiz chowańce: miarą są realnie zebrane Y, a nie czas trzymania LPM.
        internal static bool AlgizEnergyOn
        {
            // AlgizOn is evaluated first, and && short-circuits, so On(AlgizEnergyCfg) is not
            // consulted when it fails. Example: AlgizEnergyCfg true but AlgizCfg false gives
            // AlgizOn false, so this returns false.
            get { return AlgizOn && On(AlgizEnergyCfg); }
        }

        /// <summary>
        /// Same layering as AlgizEnergyOn: the hold mode applies only while Hagalaz itself pays
        /// from flow, and HagalazOn is checked before the hold key.
        /// </summary>
        internal static bool HagalazHoldOn { get { return HagalazOn && On(HagalazHoldCfg); } }

        /// <summary>
        /// Each of these properties maps exactly one entry through On; none depends on another
        /// property.
        /// </summary>
        internal static bool KenazOn { get { return On(KenazCfg); } }
        internal static bool TiwazOn { get { return On(TiwazCfg); } }
        internal static bool BerkanoOn { get { return On(BerkanoCfg); } }
        internal static bool JeranOn { get { return On(JeranCfg); } }
        internal static bool FehuOn { get { return On(FehuCfg); } }
        internal static bool CalmingOn { get { return On(CalmingCfg); } }
        internal static bool ShelterOn { get { return On(ShelterCfg); } }
        internal static bool SowiloOn { get { return On(SowiloCfg); } }
        internal static bool EihwazOn { get { return On(EihwazCfg); } }
        /// <summary>
        /// Also the first condition of AlgizEnergyOn.
        /// </summary>
        internal static bool AlgizOn { get { return On(AlgizCfg); } }
        internal static bool ThurisazOn { get { return On(ThurisazCfg); } }
        internal static bool IngwazOn { get { return On(IngwazCfg); } }
        internal static bool LaguzOn { get { return On(LaguzCfg); } }
        internal static bool GeboOn { get { return On(GeboCfg); } }
        internal static bool DagazOn { get { return On(DagazCfg); } }
        internal static bool ThurisazWidenOn { get { return On(ThurisazWidenCfg); } }

        /// <summary>
        /// Layers the sign-scaling switch on an already evaluated rune switch. runeOn is checked
        /// first, so a rune that does not pay from flow never scales, even with SignScaleCfg on.
        /// </summary>
        static bool Scale(bool runeOn)
        {
            return runeOn && On(SignScaleCfg);
        }

        /// <summary>
        /// Example: DagazCfg true and SignScaleCfg true, with the scope check passing, gives true.
        /// DagazCfg false gives false whatever SignScaleCfg holds.
        /// </summary>
        internal static bool DagazScaleOn { get { return Scale(DagazOn); } }
        internal static bool LaguzScaleOn { get { return Scale(LaguzOn); } }
        internal static bool IngwazScaleOn { get { return Scale(IngwazOn); } }
        internal static bool GeboScaleOn { get { return Scale(GeboOn); } }

        internal static bool LmbOn { get { return On(LmbCfg); } }
        /// <summary>
        /// Also the first condition of HagalazHoldOn.
        /// </summary>
        internal static bool HagalazOn { get { return On(HagalazCfg); } }
        internal static bool MannazOn { get { return On(MannazCfg); } }
        internal static bool IsazShapeOn { get { return On(IsazShapeCfg); } }
        internal static bool TransOn { get { return On(TransCfg); } }
        internal static bool OdynLinkOn { get { return On(OdynLinkCfg); } }

        // Obciążenie energetyczne czynności i stworów.
        internal static bool LoadOn { get { return MagiaEnergy.BurdenOn; } }

        // Wolny przepływ plus własne Y czynności (nie odlicza się od jej własnego kosztu).
        internal static float LoadRoom(float own)
        {
            // The action's own amount is added back so its already collected Y is not counted
            // against itself. A non-positive own counts as 0, and NaN does too because NaN > 0 is
            // false. Example: FlowFree 30 and own 12 give 42; own -5 gives 30.
            return MagiaEnergy.FlowFree + (own > 0f ? own : 0f);
        }

        /// <summary>
        /// Unlike LoadRoom, this starts from the player's own flow minus the total current burden,
        /// then adds back the action's own share. The result can be negative when burdens exceed
        /// the flow.
        /// </summary>
        internal static float LoadSlack(float own)
        {
            // Negative, zero and NaN values of own all contribute 0, so a bad own value cannot
            // lower the result or turn it into NaN.
            float a = own > 0f && !float.IsNaN(own) ? own : 0f;
            // Example: FlowYMine 100, Burden 70 and own 20 give 50. Burden 130 with own 0 gives
            // -30.
            return MagiaEnergy.FlowYMine - MagiaEnergy.Burden + a;
        }

        /// <summary>
        /// Burden entries are keyed by id, so the release must use the same id string that was
        /// held; different ids are separate burdens.
        /// </summary>
        internal static void LoadHold(string id, float rate) { MagiaEnergy.BurdenHold(id, rate); }
        internal static void LoadRelease(string id) { MagiaEnergy.BurdenRelease(id); }
        internal static bool IsazDigOn { get { return On(IsazDigCfg); } }
        internal static bool NaudizOn { get { return On(NaudizCfg); } }
        internal static bool KenazResizeOn { get { return On(KenazResizeCfg); } }
        // 0.40.463: strumienie Laguz i Thurisaz doładowują się z wolnego przepływu.
        internal static bool LaguzSatOn { get { return MagiaEnergy.SatLaguzOn; } }
        /// <summary>
        /// Unlike the cast switches, these two saturation flags come straight from MagiaEnergy.
        /// They are not passed through On or the scope check here.
        /// </summary>
        internal static bool ThurisazSatOn { get { return MagiaEnergy.SatThurisazOn; } }

        // Ile z potrzebnego kosztu przepływ przydziela w tej chwili (0.40.430);
        // klucz jeden na runę (LedgerId).
        internal static float Grant(string rune, float collected, float cost)
        {
            // CastFlowRules.Want derives how much is still needed from the amount already
            // collected toward cost.
            float want = CastFlowRules.Want(collected, cost);
            // Zero, negative and NaN wants all stop here, because the negated comparison also
            // catches NaN. No ledger request is made and the caller receives 0.
            if (!(want > 0f)) return 0f;
            // The ledger id comes from the rune name, so every grant for one rune builds up under
            // a single ledger that Release later frees by the same name.
            return MagiaEnergy.FlowGrant(MagiaIsazFlowRules.LedgerId(rune), want);
        }

        // Ciągłe nasycanie (0.40.431): czy po pokryciu kosztu Y dalej wpływa do puli.
        internal static bool KeepPouring { get { return MagiaEnergyTeardown.StartCastOn; } }

        /// <summary>
        /// Uses the current KeepPouring setting; GrantPoolIf lets a caller supply its own keep flag
        /// instead.
        /// </summary>
        internal static float GrantPool(string rune, float collected, float cost, float room)
        {
            return GrantPoolIf(rune, collected, cost, room, KeepPouring);
        }

        /// <summary>
        /// Works in two phases. Until the cost is covered, the amount MagiaEnergy grants is
        /// returned unchanged. Once CirclePoolOverRules reports saturation, keep has already
        /// decided through Want whether anything more is wanted, and the grant is clipped to room.
        /// </summary>
        internal static float GrantPoolIf(string rune, float collected, float cost, float room, bool keep)
        {
            // room is the free space left in the pool. Want combines it with collected, cost and
            // keep, so with keep false a covered cost can yield no further want.
            float want = CirclePoolOverRules.Want(collected, cost, keep, room);
            // Same stop as in Grant: a non-positive or NaN want returns 0 without touching the
            // ledger.
            if (!(want > 0f)) return 0f;
            float take = MagiaEnergy.FlowGrant(MagiaIsazFlowRules.LedgerId(rune), want);
            // Before saturation the room limit is not applied to the returned amount, so filling
            // toward the cost is not cut short by pool space here.
            if (!CirclePoolOverRules.Saturated(collected, cost)) return take;
            // Po pokryciu kosztu przydział jest przycinany do wolnego miejsca w puli.
            return CirclePoolOverRules.Clip(take, room);
        }

        internal static string PoolText(float collected, float cost, float room)
        {
            // Built with the live KeepPouring value and the unit label Y, so the text follows the
            // same keep setting that GrantPool uses.
            return CirclePoolOverRules.Text(collected, cost, KeepPouring, room, "Y");
        }

        internal static string SignCapNote(float collected, float cost, float room, bool keep)
        {
            // Unlike PoolText, the caller passes keep explicitly, matching GrantPoolIf when a
            // caller overrides the global setting.
            return CirclePoolOverRules.CapNote(collected, cost, keep, room);
        }

        // Trwałość kręgu (0.40.444): miejsce na Y wynika z czasu nominalnego i hardMaxSec.
        internal static float GrantLife(string rune, float collected, float cost, float nominalSec, float hardMaxSec)
        {
            // Pool room is derived from lifetime. CircleLifeOverRules.RoomY turns the nominal and
            // hard maximum seconds into how many Y may still be taken, and then the normal pool
            // grant and clip apply.
            return GrantPoolIf(rune, collected, cost, CircleLifeOverRules.RoomY(collected, cost, nominalSec, hardMaxSec), KeepPouring);
        }

        internal static float LifeExtra(float collected, float cost, float nominalSec, float hardMaxSec)
        {
            // With continuous pouring off, 0 is returned whatever was collected, so a caller gets
            // no extra lifetime from over-collection.
            if (!KeepPouring) return 0f;
            // Gets the figure from ExtraSec using the same collected, cost and second limits that
            // GrantLife turns into pool room.
            return CircleLifeOverRules.ExtraSec(collected, cost, nominalSec, hardMaxSec);
        }

        internal static string LifeText(float collected, float cost, float nominalSec, float hardMaxSec)
        {
            // Takes the same inputs as GrantLife and LifeExtra and the live KeepPouring value, so
            // the shown text follows the same keep setting.
            return CircleLifeOverRules.Text(collected, cost, nominalSec, hardMaxSec, KeepPouring);
        }

        // 0.40.462: zwolnienie zebranej energii runy (MagiaEnergy.FlowRelease).
        internal static void Release(string rune)
        {
            // Frees the ledger that Grant, GrantPool, GrantPoolIf and GrantLife fill for this
            // rune. The rune string must match the one used when granting, because both paths go
            // through LedgerId.
            MagiaEnergy.FlowRelease(MagiaIsazFlowRules.LedgerId(rune));
        }

        // 0.40.432: krótki zryw przepływu przy anulowaniu, gdy coś już zebrano.
        internal static void Cancel(float collected)
        {
            // Only a positive amount starts the boost: cancelling with nothing collected, or with
            // a negative or NaN value, leaves the flow as it is. The collected amount is not
            // released here; Release does that separately.
            if (collected > 0f) MagiaEnergy.FlowBoostStart();
        }
    }
}
