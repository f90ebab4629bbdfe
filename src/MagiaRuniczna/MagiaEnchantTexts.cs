/*
 * Holds the descriptions of every rune enchantment shown in the station panel, and the helpers
 * that build a title, a state line and a stock line for a rune/scope pair. The static constructor
 * fills one dictionary keyed by rune and scope, and Get hands the stored Entry objects to callers.
 * SelfTest re-reads that table to check that the count, the required rune/scope pairs, the fixed
 * wording, the comma decimal style and a few exact values are all present. It reports every
 * mismatch in one joined string, so a failing check can be traced from its short label.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchantTexts
    {
        /// <summary>
        /// Filled once in the static constructor and only read afterwards. Keys come from Key, so
        /// each rune/scope pair holds at most one Entry.
        /// </summary>
        private static readonly Dictionary<int, Entry> s_map;

        internal const string ChargeLine = "Ładowanie: Nasycanie albo Gebo-dawca";
        internal const string SideTitle = "Właściwości runy";

        /// <summary>
        /// Packs a rune and a scope into one int by giving each rune a block of eight slots. For
        /// example, rune 7 with scope 1 gives 7*8+1 = 57. Pairs stay distinct only while scope is
        /// below 8; the table uses scopes 1 to 4.
        /// </summary>
        private static int Key(int rune, int scope)
        {
            return rune * 8 + scope;
        }

        /// <summary>
        /// Uses indexer assignment rather than Dictionary.Add, so a second call for the same
        /// rune/scope replaces the first entry without throwing. The map does not grow in that
        /// case, and only the count check in SelfTest would reveal it.
        /// </summary>
        private static void Add(MagiaRuneId rune, int scope, string name, string line, string works, string note, string cost)
        {
            s_map[Key((int)rune, scope)] = new Entry
            {
                Rune = (int)rune,
                Scope = scope,
                Name = name,
                Line = line,
                Works = works,
                Note = note,
                Cost = cost
            };
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown pair, so callers must check the result
        /// before reading fields. The returned object is the shared instance, so assigning to its
        /// fields changes what every later Get returns.
        /// </summary>
        internal static Entry Get(int rune, int scope)
        {
            Entry entry;
            if (!s_map.TryGetValue(Key(rune, scope), out entry))
            {
                return null;
            }
            return entry;
        }

        /// <summary>
        /// The constructor adds 75 entries, and SelfTest expects exactly that number.
        /// </summary>
        internal static int Count
        {
            get { return s_map.Count; }
        }

        /// <summary>
        /// Joins the rune's display name and the scope word with a middle dot. For example,
        /// Title(5, 4) gives the rune-5 name followed by " · narzędzie", which is what SelfTest
        /// compares against.
        /// </summary>
        internal static string Title(int rune, int scope)
        {
            return MagiaAmulet.RuneName(rune) + " · " + ScopeWord(scope);
        }

        /// <summary>
        /// Maps scope 1 to weapon, 2 to armour and 4 to tool. Scope 3, and any other value
        /// including 0 or out-of-range numbers, falls through to jewellery.
        /// </summary>
        internal static string ScopeWord(int scope)
        {
            switch (scope)
            {
                case 4:
                    return "narzędzie";
                case 2:
                    return "zbroja";
                case 1:
                    return "broń";
            }
            return "biżuteria";
        }

        /// <summary>
        /// The conditions are tested in a fixed order. A rune not engraved here shows the
        /// after-engraving text whatever its charge. An engraved rune with charge at or below zero
        /// shows "no stock" even when worn. Only then does worn decide between "ready" and "put it
        /// on". For example, engravedHere=true, charge=0, worn=true gives "brak zapasu".
        /// </summary>
        internal static string StateLine(bool engravedHere, float charge, bool worn)
        {
            return "Stan: " + (!engravedHere ? "po wyryciu" : charge <= 0f ? "brak zapasu" : worn ? "gotowa" : "załóż, aby działała");
        }

        /// <summary>
        /// The charge side goes through the panel's ChargeShown helper, while the cap is rounded to
        /// a whole number here. For example, a cap of 99.6 prints as 100.
        /// </summary>
        internal static string StockLine(float charge, float cap)
        {
            return "Zapas: " + MagiaStationPanelRules.ChargeShown(charge, cap).ToString() + " / " + Mathf.RoundToInt(cap).ToString() + " Y";
        }

        /// <summary>
        /// Runs before the first use of any static method or property, so s_map is complete before
        /// Get, Count or SelfTest can read it. Each rune gets scopes 1 to 3, and three runes also
        /// get a scope-4 tool entry.
        /// </summary>
        static MagiaEnchantTexts()
        {
            s_map = new Dictionary<int, Entry>();
            // Argument order is name, one-line summary, "Działa:" effect line, "Uwaga:" note or an
            // empty string, and "Koszt:" cost line. SelfTest checks these prefixes and that
            // decimals use a comma.
            Add(MagiaRuneId.Light, 1, "Oślepiający błysk", "Trafiony wróg traci Cię z oczu i przestaje Cię śledzić.", "Działa: przy trafieniu 40% szansy, oślepienie na 3 s", "Uwaga: wróg nadal słyszy; boss nie gubi celu.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Light, 2, "Nocne oko", "W nocy i w jaskini widzisz w świetle, które widzisz tylko Ty.", "Działa: noc lub jaskinia, światło 20 m wokół Ciebie", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Light, 3, "Światło Sowilo", "Amulet świeci wokół Ciebie jak pochodnia.", "Działa: stale po włączeniu (U), światło 14 m", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Wunjo, 1, "Zew dziczy", "Pobliskie dzikie zwierzę rzuca się na wroga, którego trafiłeś.", "Działa: trafienie, 20% szansy; zwierzę w 25 m, 15 s; raz na 15 s", "Uwaga: nie działa na bossy.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Wunjo, 2, "Długi odpoczynek", "Status Wypoczęty trwa dłużej.", "Działa: gdy masz Wypoczęty, +25% czasu (10 → 12,5 min)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Wunjo, 3, "Spokój dziczy", "Dziki i niedźwiedzie Cię nie atakują, a zwierzęta oswajasz szybciej.", "Działa: stale; oswajanie 30% szybciej (30 → ok. 21 min)", "Uwaga: zaatakowane zwierzę i ludożerca biją dalej.", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Dance, 1, "Pogromca umarłych", "Nieumarli dostają od tej broni trzy razy większe obrażenia.", "Działa: cios w nieumarłego, ×3 obrażeń (40 → 120)", "Uwaga: boss nieumarły dostaje tylko +67%.", "Koszt: 0,5 Y za cios w nieumarłego");
            Add(MagiaRuneId.Dance, 2, "Chłód grobu", "Wrodzy nieumarli przy Tobie ruszają się i atakują wolniej.", "Działa: wrogi nieumarły w 5 m, ruch i atak o 20% wolniej", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Dance, 3, "Długie wezwanie", "Umarli przywołani runą Hagalaz zostają z Tobą dłużej.", "Działa: przywołanie z amuletem, +20% czasu (60 → 72 s)", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Shelter, 1, "Obrona domu", "W swojej bazie zadajesz większe obrażenia.", "Działa: w bazie lub w Twojej osłonie, +25% obrażeń", "Uwaga: boss tylko +8%.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Shelter, 2, "Bezpieczny dom", "W swojej bazie dostajesz mniejsze obrażenia.", "Działa: w bazie, obrażenia −15% (40 → 34)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Shelter, 3, "Osłona przed pociskami", "Strzały i inne pociski ranią Cię słabiej.", "Działa: stale, pociski −30% (strzała 30 → 21)", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Berkano, 1, "Odnowa", "Zabicie wroga leczy Cię od razu i jeszcze przez chwilę.", "Działa: po zabiciu +15 zdrowia, potem 2/s przez 5 s", "", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Berkano, 2, "Regeneracja", "Zdrowie odnawia się samo.", "Działa: gdy zdrowie niepełne, +0,5 zdrowia/s (30/min)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Berkano, 3, "Żywotność", "Każde leczenie działa na Ciebie mocniej.", "Działa: stale, leczenie +25% (miód 75 → 94)", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Isaz, 1, "Szron", "Trafiony wróg zwalnia, jakby brnął przez lód.", "Działa: trafienie, 25% szansy; ruch −40% przez 4 s", "Uwaga: boss 8% szansy i tylko −13%.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Isaz, 2, "Lodowa skóra", "Mróz rani Cię słabiej, nie zamarzasz i nie ślizgasz się na lodzie.", "Działa: zimno, mróz, lód; obrażenia od mrozu −50%", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Isaz, 3, "Lodowe okowy", "Wrogowie w wodzie przy Tobie nie mogą się ruszyć.", "Działa: wróg w wodzie w 8 m stoi; mróz +25% (spoza Gór)", "Uwaga: nie działa na bossy.", "Koszt: 0,05 Y/s, gdy włączony");
            // One of three scope-4 tool entries; the others belong to Jeran and Ingwaz. SelfTest
            // looks them up as rune ids 5, 6 and 19.
            Add(MagiaRuneId.Isaz, 4, "Lodowy kilof", "Kilof szybciej i mocniej kruszy skały i rudy.", "Działa: zamach +20%, skały i rudy +30%; bryły w 1,5 m ½ ciosu", "", "Koszt: 0,02 Y/s, gdy machasz");
            Add(MagiaRuneId.Jeran, 1, "Łowy", "Zwierzęta zabite tą bronią dają więcej łupu.", "Działa: zabite zwierzę, 35% szansy na +1 mięso lub skórę", "Uwaga: nie dotyczy bossów.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Jeran, 2, "Zapasy", "Miody i mikstury działają dłużej.", "Działa: podczas miodu, +30% czasu (10 → 13 min)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Jeran, 3, "Spiżarnia", "Zjedzone jedzenie syci Cię dłużej.", "Działa: stale, jedzenie schodzi 20% wolniej (ok. 25% dłużej)", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Jeran, 4, "Plon", "Zbierając rośliny, czasem dostajesz dodatkową sztukę.", "Działa: zbiór z kosą lub motyką w ręce, 25% na +1 sztukę", "", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Eihwaz, 1, "Korzeń", "Korzenie przykuwają trafionego wroga do ziemi.", "Działa: trafienie, 28% szansy; bez ruchu 3 s; cel raz na 8 s", "Uwaga: boss 1/3 szansy i tylko 0,7 s.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Eihwaz, 2, "Pływak", "Szybciej biegasz sprintem i szybciej pływasz.", "Działa: stale, sprint i pływanie +15% (sprint razem max +20%)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Eihwaz, 3, "Brzemię cisu", "Cis dźwiga ciężar wraz z Tobą.", "Działa: udźwig +150 (stała wartość)", "Uwaga: dwa te same efekty biżuterii nie stackują; limit zaklęć + pojemność Y.", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Kenaz, 1, "Podpalenie", "Trafiony wróg płonie; zwierzę zabite w ogniu daje pieczone mięso.", "Działa: trafienie, 25% szansy; 6 ognia/s przez 5 s (razem 30)", "", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Kenaz, 2, "Żar", "Ogień i lawa parzą słabiej, a podpalenie szybciej gaśnie.", "Działa: ogień i lawa −70%, podpalenie trwa o połowę krócej", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Kenaz, 3, "Ognisty krąg", "Wrogowie przy Tobie i bijący Cię wręcz zaczynają płonąć.", "Działa: cios wręcz lub 2 s w 8 m; 4 ognia/s przez 3 s", "Uwaga: ten sam wróg najwyżej raz na 5 s.", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Raidho, 1, "Zawieszenie", "Trafiony wróg unosi się w powietrze i nie może się ruszyć.", "Działa: trafienie, 15% szansy; 2 s w powietrzu; cel raz na 8 s", "Uwaga: nie działa na bossy ani latające.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Raidho, 2, "Miękkie lądowanie", "Upadek z wysokości rani Cię o połowę słabiej.", "Działa: upadek ponad 4 m, obrażenia −50% (10 m: 37 → 19)", "Uwaga: przy małym zapasie ochrona słabsza.", "Koszt: 1 Y za każdy metr ponad 4 m");
            Add(MagiaRuneId.Raidho, 3, "Przeskok", "Przenosi Cię od razu do wybranej kotwicy Raidho.", "Działa: panel U → „Przeskok”; potrzeba min. 50 Y zapasu", "Uwaga: nie w walce i nie z rudą.", "Koszt: cały zapas amuletu za przeskok");
            Add(MagiaRuneId.Fehu, 1, "Bogactwo", "Zabici wrogowie czasem zostawiają monety.", "Działa: zabicie, 25% szansy na 5–15 monet; boss zawsze 50", "", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Fehu, 2, "Kowal", "Założony sprzęt zużywa się wolniej.", "Działa: zużycie sprzętu −20% (100 ciosów → 125)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Fehu, 3, "Handel", "Kupcy sprzedają Ci taniej.", "Działa: u kupca ceny −25% (950 → ok. 712 monet)", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Tiwaz, 1, "Pośpiech Tyra", "Gdy wróg Cię uderzy, przez chwilę atakujesz szybciej.", "Działa: po otrzymanym ciosie, atak +20% szybciej przez 5 s", "", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Tiwaz, 2, "Niezłomność", "Smoła Cię nie spowalnia, a ciosy nie wytrącają z równowagi.", "Działa: smoła i ciosy – bez spowolnienia i bez zachwiania", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Tiwaz, 3, "Przygięty lot", "Latające stwory przy Tobie latają niżej i wolniej.", "Działa: w 20 m od Ciebie lot o połowę niżej i 30% wolniej", "Uwaga: nie działa na bossy.", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Ansuz, 1, "Naznaczenie", "Cios oznacza wroga: drużyna widzi go przez ściany i bije mocniej.", "Działa: każdy cios +1% obrażeń od graczy, max +15%", "Uwaga: boss 1/3 premii; znak do śmierci celu.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Ansuz, 2, "Ciche kroki", "Twoje kroki słychać słabiej, a skradanie nie męczy.", "Działa: w ruchu hałas −50% (20 m → 10 m); skradanie za darmo", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Ansuz, 3, "Niewidoczny", "Potwory widzą Cię z bliska, a gdy stoisz bez ruchu – wcale.", "Działa: wykrycie z 50% odległości; 0,5 s bezruchu = niewidoczny", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Algiz, 1, "Ostrożność", "Trafiony wróg dłużej zwleka z kolejnym atakiem.", "Działa: przez 8 s po trafieniu każdy jego atak +2 s przerwy", "Uwaga: nie działa na bossy.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Algiz, 2, "Siła chowańców", "Twoje chowańce Algiz biją mocniej.", "Działa: gdy masz żywego chowańca, +25% obrażeń (40 → 50)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Algiz, 3, "Nietoperze", "Gdy dostaniesz cios, nietoperze odciągają od Ciebie wrogów.", "Działa: cios w Ciebie, 20%; 3 nietoperze na 20 s; raz na 60 s", "Uwaga: liczą się do limitu przywołań Algiz.", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Mannaz, 1, "Piętno", "Cios oznacza wroga – cała drużyna zadaje mu większe obrażenia.", "Działa: każdy cios, +20% obrażeń od graczy przez 20 s", "Uwaga: boss tylko +7%.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Mannaz, 2, "Przeciw ludziom", "Ludzie i humanoidy ranią Cię słabiej.", "Działa: fulingi, ludzie, Dvergrowie, draugry itp.: −25%", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Mannaz, 3, "Zwiad", "Pobliskie potwory widać na minimapie.", "Działa: stale, kropki potworów do 60 m", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Uruz, 1, "Byczy cios", "Kolejne ciosy w ten sam cel coraz łatwiej przerywają jego atak.", "Działa: każdy cios +2% na wytrącenie, max 20%; potem od 0", "Uwaga: boss 1/3 szansy.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Uruz, 2, "Siła tura", "Każda część zbroi daje więcej zdrowia i udźwigu.", "Działa: +25 zdrowia i +100 udźwigu za każdą część (4 = +100 / +400)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Uruz, 3, "Skóra tura", "Wszystkie obrażenia, które dostajesz, są mniejsze.", "Działa: stale, obrażenia −20% (z Othalą razem max −30%)", "Uwaga: krwawienie blokowane za 5 Y za każde.", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Thurisaz, 1, "Rozprysk", "Część każdego ciosu rani też innych wrogów obok celu.", "Działa: cios, 15% obrażeń dla wrogów w 4 m (najwyżej 5)", "", "Koszt: 0,5 Y, gdy obok jest inny wróg");
            Add(MagiaRuneId.Thurisaz, 2, "Ciernie", "Kto uderzy Cię wręcz, zaczyna krwawić.", "Działa: cios wręcz w Ciebie, krwawienie 3/s przez 5 s", "Uwaga: boss krwawi tylko 1/s.", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Thurisaz, 3, "Odbicie", "Część obrażeń od ciosu wręcz wraca do napastnika.", "Działa: cios wręcz w Ciebie, 15% obrażeń wraca", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Naudiz, 1, "Kradzież życia", "Trafiając wroga, odzyskujesz część zadanych obrażeń jako zdrowie.", "Działa: trafienie, 10% odebranego zdrowia, max 8 na atak", "Uwaga: przy pełnym zdrowiu nie działa.", "Koszt: 0,5 Y, tylko gdy leczy");
            Add(MagiaRuneId.Naudiz, 2, "W potrzebie", "Gdy masz mało zdrowia, ciosy ranią Cię słabiej.", "Działa: zdrowie poniżej 25%, obrażenia −20% (30 → 24)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Naudiz, 3, "Ostatni wysiłek", "Przy niskim zdrowiu kondycja wraca szybciej.", "Działa: zdrowie poniżej 30%, kondycja wraca 50% szybciej", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Laguz, 1, "Fala", "Mokrzy wrogowie i stojący w wodzie dostają większe obrażenia.", "Działa: cel Mokry lub w wodzie, +25% obrażeń (40 → 50)", "Uwaga: boss tylko +8%; broń sama nie moczy.", "Koszt: 0,5 Y za taki cios");
            Add(MagiaRuneId.Laguz, 2, "Nieprzemakalność", "Deszcz i woda nigdy nie robią Cię Mokrym.", "Działa: deszcz i woda – brak statusu Mokry (Zimno zostaje)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Laguz, 3, "Żeglarz", "Łódź, którą sterujesz, płynie szybciej.", "Działa: gdy sterujesz, żagiel i wiosła +20% (ok. +10% prędkości)", "Uwaga: z kręgiem Laguz razem najwyżej +20%.", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Ingwaz, 1, "Wysyp", "Z bitego stwora czasem wypada materiał z jego łupu.", "Działa: cios, 15% na 1 sztukę łupu; max 2 z jednego stwora", "Uwaga: bez trofeów; nie działa na bossy.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Ingwaz, 2, "Budowniczy", "Spadające drzewa i walące się budowle Cię nie ranią.", "Działa: z siekierą, kilofem lub młotem; budowle +20% wytrzymałości", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Ingwaz, 3, "Domostwo", "Budowle przy Tobie same się naprawiają, a odpoczynek jest lepszy.", "Działa: komfort +2; budowle w 10 m +2% wytrzymałości/s", "", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Ingwaz, 4, "Żyła surowca", "Uderzenie w surowiec podświetla taki sam surowiec w okolicy.", "Działa: cios siekierą lub kilofem; ten sam surowiec w 20 m, 1 s", "Uwaga: najwyżej raz na sekundę.", "Koszt: 0,02 Y/s, gdy machasz");
            Add(MagiaRuneId.Dagaz, 1, "Brzask", "Cios odsłania słabe miejsca: zaklęte bronie wszystkich biją go mocniej.", "Działa: każdy cios, +15% od zaklętych broni przez 10 s", "Uwaga: boss tylko +5%.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Dagaz, 2, "Przez mgłę", "We mgle i na Bagnach widzisz dalej.", "Działa: mgła, Bagna, Kraina Mgieł – widać 50% dalej (20 → 30 m)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Dagaz, 3, "Oczyszczenie", "Zdejmuje z Ciebie smołę, spowolnienie mrozu, truciznę i dym.", "Działa: co 3 s zdejmuje jeden zły status", "Uwaga: bez zapasu status zostaje.", "Koszt: 3 Y za każdy zdjęty status (+0,05 Y/s)");
            Add(MagiaRuneId.Gebo, 1, "Dar z broni", "Rany zadane tą bronią ładują Twój noszony amulet lub pierścień.", "Działa: rana, 15% odebranego zdrowia → max 6 Y na atak", "Uwaga: pełny odbiorca – nic nie płacisz.", "Koszt: przekazane Y z broni + 0,5 Y za dar");
            Add(MagiaRuneId.Gebo, 2, "Dzielenie", "Część leczenia, które dostajesz, trafia też do gracza obok.", "Działa: Twoje leczenie, 30% dla gracza w 10 m (50 → 15)", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Gebo, 3, "Przekaz do kręgów", "Przekazuje Twój wolny Przepływ do kręgów obok Ciebie.", "Działa: kręgi w 8 m, najwyżej 2 Y/s", "", "Koszt: 1 Y zapasu za każde 10 Y przekazu");
            Add(MagiaRuneId.Ehwaz, 1, "Zamęt", "Trafiony wróg na chwilę atakuje swojego kompana.", "Działa: trafienie, 20%; 5 s bije sojusznika w 12 m; raz na 20 s", "Uwaga: nie na bossy, graczy, oswojone i Dvergrów.", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Ehwaz, 2, "Dominacja", "Gdy stwór Cię uderzy, wrogowie wokół mogą uciec w popłochu.", "Działa: cios w Ciebie, 15%; wrogowie w 8 m uciekają 4 s", "Uwaga: raz na 30 s; bossy nie uciekają.", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Ehwaz, 3, "Odebrane życie", "Twój cios zabiera stworowi zdrowie i robi z niego Twoją osłonę.", "Działa: cios, 15% (boss 5%); 15 zdrowia jako osłona na 5 s", "Uwaga: osłona nie leczy; raz na 5 s.", "Koszt: 0,05 Y/s, gdy włączony");
            Add(MagiaRuneId.Pertho, 1, "Surowiec", "Drzewa, skały, rudy i zwierzęta czasem dają dodatkowy łup.", "Działa: zdobycie łupu, 10% szansy na +1 sztukę", "", "Koszt: 0,5 Y za użycie");
            Add(MagiaRuneId.Pertho, 2, "Unik", "Niektóre ciosy wroga Cię omijają.", "Działa: cios w Ciebie, 15% szansy, że chybi", "", "Koszt: 0,02 Y/s, gdy działa");
            Add(MagiaRuneId.Pertho, 3, "Lepsza jakość", "Wytwarzane przedmioty czasem wychodzą lepszej jakości.", "Działa: wytwarzanie, 10% szansy na +1 poziom jakości", "", "Koszt: 0,05 Y/s, gdy włączony");
        }

        /// <summary>
        /// Collects every failed check into a list instead of stopping at the first one. It returns
        /// true only when the list is empty. detail is always assigned: a fixed summary on success,
        /// otherwise the problem labels joined with "; ".
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            List<string> problems = new List<string>();
            // A duplicate Add for the same key or a removed line both change this count, and that
            // mismatch is how the constructor's line list is checked here.
            if (s_map.Count != 75)
            {
                problems.Add("liczba " + s_map.Count.ToString());
            }
            // Rune ids 0 to 23 with scopes 1 to 3 make 72 required pairs. The remaining 3 of the
            // 75 are the tool entries, which are checked separately further down.
            for (int rune = 0; rune < 24; rune++)
            {
                foreach (int scope in new int[] { 1, 2, 3 })
                {
                    if (Get(rune, scope) == null)
                    {
                        problems.Add("brak " + rune.ToString() + "/" + scope.ToString());
                    }
                }
            }
            foreach (Entry entry in s_map.Values)
            {
                // The five text fields are joined and lowercased so the word checks below ignore
                // case. An empty Note only adds an extra space.
                string text = (entry.Name + " " + entry.Line + " " + entry.Works + " " + entry.Note + " " + entry.Cost).ToLowerInvariant();
                // Rejects the listed words anywhere in the texts. "poziom" is allowed only as part
                // of "poziom jakości", so the Pertho jewellery line "+1 poziom jakości" passes.
                if (text.Contains("eitr") || (text.Contains("poziom") && !text.Contains("poziom jakości")) || text.Contains("pełna moc") || text.Contains("bez poziomów"))
                {
                    problems.Add("słowo: " + entry.Name);
                }
                // Works and Cost must carry their labels. Note may be empty, but when it has text
                // it must begin with "Uwaga:".
                if (!entry.Works.StartsWith("Działa:") || !entry.Cost.StartsWith("Koszt:") || (entry.Note.Length > 0 && !entry.Note.StartsWith("Uwaga:")))
                {
                    problems.Add("forma: " + entry.Name);
                }
                // Flags a digit, a dot and a digit in the cost or effect text, so "0.5 Y" fails
                // while "0,5 Y" passes. Note and the other fields are not scanned for this.
                if (Regex.IsMatch(entry.Cost + entry.Works, "\\d\\.\\d"))
                {
                    problems.Add("kropka: " + entry.Name);
                }
            }
            // These spot checks reach entries by numeric rune id, so they also depend on ids 7, 15
            // and 9 being the runes whose texts are matched here.
            Entry root = Get(7, 1);
            Entry aurochsStrength = Get(15, 2);
            Entry aurochsSkin = Get(15, 3);
            if (root == null || !root.Works.Contains("28%") || !root.Works.Contains("3 s"))
            {
                problems.Add("Korzeń 28%/3 s");
            }
            // Needs the +25 health figure and also rejects +40 appearing anywhere in the same
            // line.
            if (aurochsStrength == null || !aurochsStrength.Works.Contains("+25 zdrowia") || aurochsStrength.Works.Contains("+40 zdrowia"))
            {
                problems.Add("Siła tura +25");
            }
            if (aurochsSkin == null || !aurochsSkin.Works.Contains("−20%"))
            {
                problems.Add("Skóra tura −20%");
            }
            Entry softLanding = Get(9, 2);
            if (softLanding == null || !softLanding.Cost.Contains("1 Y za każdy metr ponad 4 m"))
            {
                problems.Add("Raidho zbroja 1 Y/m");
            }
            // All three tool entries must exist. A missing scope-4 line would not be caught by the
            // loop above, which only covers scopes 1 to 3.
            if (Get(5, 4) == null || Get(6, 4) == null || Get(19, 4) == null)
            {
                problems.Add("narzędzia");
            }
            Entry vein = Get(19, 4);
            // Besides the exact cost text, this pass also requires MagiaEnchantLevelFx.SwingPays
            // to return true for the "ingwaz.narzedzie.zyla" key.
            if (vein == null || vein.Cost != "Koszt: 0,02 Y/s, gdy machasz" || !MagiaEnchantLevelFx.SwingPays("ingwaz.narzedzie.zyla"))
            {
                problems.Add("Żyła surowca 0,02 Y/s");
            }
            // Checks that the scope word for 4 ends up in the title built through Title and
            // ScopeWord.
            if (Title(5, 4) != MagiaAmulet.RuneName(5) + " · narzędzie")
            {
                problems.Add("tytuł narzędzia");
            }
            detail = problems.Count == 0 ? "75 opisów: nazwa, zdanie, Działa, Uwaga; koszt w prawej kolumnie" : string.Join("; ", problems);
            return problems.Count == 0;
        }

        /// <summary>
        /// A plain holder with public fields. Rune and Scope repeat the values that make up its
        /// dictionary key, so a caller holding an Entry can know its pair without the key.
        /// </summary>
        internal sealed class Entry
        {
            internal int Rune;
            internal int Scope;
            internal string Name;
            internal string Line;
            internal string Works;
            internal string Note;
            internal string Cost;
        }
    }
}
