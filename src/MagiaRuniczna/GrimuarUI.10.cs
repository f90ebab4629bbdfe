/*
 * Holds static data shared by every GrimuarUI component: index-paired main-menu labels and tabs,
 * section headings, the display order of the 24 runes, two colour palettes, the rune cards with
 * their Polish player text, and resources for the tutorial drawings. Cards connect to the other
 * tables through IconIndex, StatsId and each bond's PartnerIcon. The final regex matches {c:name}
 * or {p:name}, with the letter in group 1 and the name in group 2, or one of nine fixed tokens
 * such as {hr} or {mr1} in group 3. Being static readonly fixes only the references; arrays, lists
 * and dictionaries stay mutable.
 */
using Jotunn;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Seven menu captions paired by position with BookMainTabs, so index i of this array is
        /// the caption for BookMainTabs[i]. The captions do not always echo the enum names: index 2
        /// "Moc" pairs with MainTab.Eitr and index 5 "Pomoc" pairs with MainTab.Samouczek.
        /// Inserting, removing or reordering an entry here without the same change in BookMainTabs
        /// shifts every later caption onto the wrong tab. These captions are kept apart from
        /// MainTabNames, which has ten entries and different wording, so editing one list leaves
        /// the other as it was.
        /// </summary>
        static readonly string[] BookMainLabels = { "Runy", "Bindruny", "Moc", "Świat", "Grafika", "Pomoc", "Funkcje" };
        /// <summary>
        /// Tab values in the same order as BookMainLabels; both arrays hold exactly seven entries,
        /// and that equal length is what keeps the index pairing valid. The order here is also the
        /// order of the captions, so moving a tab means moving its caption at the same index.
        /// Example: index 3 is MainTab.Swiat and pairs with the caption "Świat" at index 3 of
        /// BookMainLabels. The array has seven entries against the ten names in MainTabNames, so it
        /// does not line up one-to-one with that list and cannot be indexed the same way.
        /// </summary>
        static readonly MainTab[] BookMainTabs = { MainTab.Runy, MainTab.Bindruny, MainTab.Eitr, MainTab.Swiat, MainTab.Grafika, MainTab.Samouczek, MainTab.Funkcje };
        /// <summary>
        /// Eight section headings for a rune page. The four headings in TabNames all appear here
        /// and keep the same relative order (Opis, Wartości, Więzi, Statystyki), but at other
        /// positions: "Wartości" is index 5 here and index 1 in TabNames. An index taken from one
        /// of the two arrays therefore cannot be reused on the other without mapping it first.
        /// Adding a section in the middle of this array moves the index of every heading after it.
        /// </summary>
        static readonly string[] BookSections = { "Opis", "Pocisk / LPM", "Krąg / E", "Zaklinanie", "Słup", "Wartości", "Więzi", "Statystyki" };
        /// <summary>
        /// The 24 rune ids in book order, each appearing exactly once. The set equals the StatsId
        /// values of the 24 entries in Cards, but the order differs: Cards begins with the Sowilo
        /// card whose StatsId is MagiaRuneId.Light, which sits at index 15 here, while index 0
        /// here, MagiaRuneId.Fehu, belongs to Cards[10]. A position in this array is therefore not
        /// an index into Cards; a card has to be matched by its StatsId. Adding a rune means adding
        /// its id here and giving a card that StatsId, or the two sets stop matching.
        /// </summary>
        static readonly MagiaRuneId[] BookOrder = new[] {
            MagiaRuneId.Fehu, MagiaRuneId.Uruz, MagiaRuneId.Thurisaz, MagiaRuneId.Ansuz, MagiaRuneId.Raidho,
            MagiaRuneId.Kenaz, MagiaRuneId.Gebo, MagiaRuneId.Wunjo,
            MagiaRuneId.Dance, MagiaRuneId.Naudiz, MagiaRuneId.Isaz, MagiaRuneId.Jeran,
            MagiaRuneId.Eihwaz, MagiaRuneId.Pertho, MagiaRuneId.Algiz, MagiaRuneId.Light, MagiaRuneId.Tiwaz,
            MagiaRuneId.Berkano, MagiaRuneId.Ehwaz, MagiaRuneId.Mannaz, MagiaRuneId.Laguz, MagiaRuneId.Ingwaz,
            MagiaRuneId.Shelter, MagiaRuneId.Dagaz
        };

        // ═════ Grimuar · paleta ═════
        static readonly Color Veil = new Color(0.04f, 0.045f, 0.05f, 1f);
        /// <summary>
        /// Opaque panel colour, alpha 1 like every other colour in this palette. TutIllTop, further
        /// down, is declared with the very same channel values as a separate field, so changing
        /// this colour leaves TutIllTop as it is.
        /// </summary>
        static readonly Color Panel = new Color(0.08627451f, 0.09411765f, 0.10980392f, 1f);
        /// <summary>
        /// Base graphite tone. TutBoardTop repeats these exact channel values in its own field, so
        /// the two only look alike as long as both are edited together.
        /// </summary>
        static readonly Color Graphite = new Color(0.18039216f, 0.19607843f, 0.22745098f, 1f);
        /// <summary>
        /// Darker graphite; every channel is lower than in Graphite. TutDeep carries the same
        /// values as a separate field.
        /// </summary>
        static readonly Color GraphiteDeep = new Color(0.13333334f, 0.14117648f, 0.15686275f, 1f);
        /// <summary>
        /// Slightly brighter than Graphite in every channel (0.2 against about 0.18 in red) and
        /// still darker than BtnFill, so it sits between the base tone and the button fill in
        /// brightness.
        /// </summary>
        static readonly Color GraphiteSel = new Color(0.2f, 0.21568628f, 0.24313726f, 1f);
        /// <summary>
        /// Light silver tone. TutSilver is declared with identical channel values, so the two can
        /// drift apart if only one is changed.
        /// </summary>
        static readonly Color Silver = new Color(0.72156864f, 0.74509805f, 0.78431374f, 1f);
        /// <summary>
        /// Dimmer silver, each channel well below Silver. TutMute repeats these exact values in its
        /// own field.
        /// </summary>
        static readonly Color SilverDim = new Color(0.47843137f, 0.50980395f, 0.5568628f, 1f);
        /// <summary>
        /// Light cream tone. Both TutCream and TutInnerColor are declared with these same channel
        /// values, making three independent fields that share one colour.
        /// </summary>
        static readonly Color Cream = new Color(0.9647059f, 0.9529412f, 0.91764706f, 1f);
        /// <summary>
        /// Soft gold tone. TutGold holds identical values in a separate field, so retuning this one
        /// does not retune the tutorial gold.
        /// </summary>
        static readonly Color GoldSoft = new Color(0.84705883f, 0.7529412f, 0.44705883f, 1f);
        /// <summary>
        /// Green used for eitr in the main palette. The tutorial palette declares its own eitr
        /// colour, TutEitr, with different values, so the two eitr colours are independent and not
        /// interchangeable.
        /// </summary>
        static readonly Color EitrGreen = new Color(0.56078434f, 0.83137256f, 0.5411765f, 1f);
        /// <summary>
        /// Button base fill. TutKeyFill is declared with the same channel values as a separate
        /// field.
        /// </summary>
        static readonly Color BtnFill = new Color(0.22745098f, 0.24705882f, 0.28235295f, 1f);
        /// <summary>
        /// Hover state for BtnFill, brighter by roughly 0.06 to 0.08 per channel so the change
        /// shows on hover. TutKeyTop repeats these exact values in its own field.
        /// </summary>
        static readonly Color BtnHover = new Color(0.2901961f, 0.31764707f, 0.36078432f, 1f);
        /// <summary>
        /// Accent fill, a warmer tone: red is above green and green above blue, unlike the grey
        /// button fills where blue is highest.
        /// </summary>
        static readonly Color AccentFill = new Color(0.2901961f, 0.25882354f, 0.18039216f, 1f);
        /// <summary>
        /// Hover state for AccentFill, brighter in every channel (red 0.29 to about 0.36),
        /// following the same fill-to-hover step as BtnFill and BtnHover.
        /// </summary>
        static readonly Color AccentHover = new Color(0.36078432f, 0.32156864f, 0.21176471f, 1f);

        /// <summary>
        /// 24 glyph colours, one for each position 0–23, which is also the range of IconIndex
        /// across the 24 Cards; a card given IconIndex 24 would have no entry here. Each card's
        /// IconIndex equals its own position in Cards, and every bond's PartnerIcon uses that same
        /// numbering, as its Short text shows: PartnerIcon 6 is always described as Jeran, the card
        /// with IconIndex 6, and 11 always as Tiwaz. The PartnerIcon values in use run from 0 to
        /// 16, all within this range.
        /// </summary>
        static readonly Color[] GlyphColors = new Color[]
        {
            new Color(0.85f, 0.75f, 0.45f, 1f),
            new Color(0.55f, 0.8f, 0.5f, 1f),
            new Color(0.55f, 0.7f, 0.9f, 1f),
            new Color(0.8f, 0.65f, 0.45f, 1f),
            new Color(0.35f, 0.62f, 0.95f, 1f),
            new Color(0.55f, 0.82f, 0.95f, 1f),
            new Color(0.55f, 0.9f, 0.45f, 1f),
            new Color(0.78f, 0.88f, 0.4f, 1f),
            new Color(0.95f, 0.55f, 0.25f, 1f),
            new Color(0.95f, 0.7f, 0.35f, 1f),
            new Color(0.95f, 0.6f, 0.3f, 1f),
            new Color(0.9f, 0.35f, 0.22f, 1f),
            new Color(0.75f, 0.7f, 1f, 1f),
            new Color(0.45f, 0.88f, 0.55f, 1f),
            new Color(0.55f, 0.8f, 1f, 1f),
            new Color(1f, 0.82f, 0.4f, 1f),
            new Color(0.95f, 0.48f, 0.32f, 1f),
            new Color(0.86f, 0.16f, 0.2f, 1f),
            new Color(0.35f, 0.72f, 0.85f, 1f),
            new Color(0.62f, 0.38f, 0.16f, 1f),
            new Color(0.96f, 0.86f, 0.55f, 1f),
            new Color(0.91f, 0.76f, 0.42f, 1f),
            new Color(0.72f, 0.78f, 0.42f, 1f),
            new Color(0.72f, 0.68f, 0.95f, 1f)
        };

        // ── Dane: karty run (tekst z helpu/tooltipów) ───────
        static readonly RuneCard[] Cards = new RuneCard[]
        {
            // 0 ᛊ — Sowilo
            new RuneCard {
                // Each card fills Glyph, both names, IconIndex, text fields, prefab token and
                // name, and StatsId; its rune identity comes from StatsId, not from its names
                // (Sowilo here is Light, Othala is Shelter, Hagalaz is Dance). Some fields stay at
                // their defaults, so readers meet them empty: Kenaz has null HowItWorks and no
                // ControlsE; Isaz and Mannaz set Synergy and Bonds to null; Berkano and Tiwaz
                // never set Synergy; Laguz, Ingwaz, Dagaz, Gebo, Ehwaz and Pertho give an empty
                // Bonds array instead of null; only Raidho sets Troubleshoot; only Mannaz and
                // Pertho set LevelLines.
                Glyph="ᛊ", Name="Runa Światła — Sowilo", ShortName="Sowilo", IconIndex=0,
                OneLiner="Ciepłe światło: komfort, zasięg i odstraszanie słabych stworów.",
                LoreNordic="Sowilo to runa słońca — jasność, która prowadzi przez ciemność i zimę. "
                  +"W rękach runisty staje się ciepłą kulą: nie oślepia, lecz ogrzewa i wskazuje drogę. Tam gdzie pada jej blask, cień słabych stworów ustępuje.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Przytrzymaj lewy przycisk i puść: pocisk światła leci w celownik. Jeśli trafi wroga, oślepia go i trzyma w miejscu – bez zachwiania i bez dodatkowych obrażeń. "
                  +"Nad nim kręcą się trzy małe żółte gwiazdki. Pocisk znika. Jeśli trafi w podłogę, zostaje małe światło. Słabsi wrogowie w nim nie atakują. "
                  +"Świeci tak długo, ile eitru niesie pocisk: 3 eitru na sekundę. Krótkie puszczenie to 15 eitru (5 sekund), pełne trzymanie to 30 eitru (10 sekund). Krąg zostaje droższy, bo ma trwać. "
                  +"Naciśnij E w trakcie ładowania, żeby zamiast pocisku postawić krąg światła. Koło zaczyna od najmniejszego i rośnie, póki trzymasz. "
                  +"Kółko przy stawianiu ustawia wysokość kulki. Gdy krąg już stoi, celownik na kuli i kółko zmienia wielkość, nie wysokość. "
                  +"Stojąc w zasięgu i patrząc na kulę kręgu: E ją podnosi, prawy przycisk trzymany 1,5 sekundy ją gasi. "
                  +"Niesiona kula nie odstrasza stworów.",
                Synergy="Więź z Jeranem: rośliny w kręgu wzrostu oświetlone kulą rosną ×1.15 (strop ×18).",
                Bonds=new[] { new SynergyBond { PartnerIcon=6, Short="Jeran: rośliny w świetle ×1.15 (strop ×18)" } },
                PrefabToken="$item_runeoflight", PrefabName="RuneOfLight",
                ControlsE="Sterowanie: lewy przycisk = pocisk światła w celownik. Trafienie wroga oślepia go i trzyma w miejscu (bez dodatkowych obrażeń), pocisk znika. Podłoga zostawia światło dla słabszych, 3 eitru na sekundę. E podczas ładowania = krąg, kółko = wysokość. Stojąc w świetle kręgu, z celownikiem na kuli: E = podnieś, prawy przycisk przytrzymaj 1,5 sekundy = zgaś.",
                StatsId = MagiaRuneId.Light,
            },
            // 1 ᚹ — Oswajanie zwierząt
            new RuneCard {
                Glyph="ᚹ", Name="Runa Oswajania — Wunjo", ShortName="Wunjo", IconIndex=1,
                OneLiner="Krąg spokoju wzywa jelenie i dziki; stojąc poza nim, nie płoszysz ich.",
                LoreNordic="Wunjo oznacza radość i zgodę — spokój, który łączy, nie zniewala. "
                  +"Zwierzęta słyszą jej wezwanie jak domowy ogień: wchodzą do kręgu i tracą strach. "
                  +"Poza glifem możesz stać bez płoszenia, póki bańka trwa.",
                HowItWorks="Wybierz Wunjo w Księdze Run. Trzymaj lewy przycisk: koło wokół ciebie rośnie. Puść: wycie spokoju na ten zasięg. "
                  +"Wrogowie w pobliżu puszczają pościg, a słabsi uciekają. Naciśnij E w trakcie trzymania, żeby postawić krąg. Przytrzymaj lewy przycisk myszy przy kręgu: krąg rośnie z czasem ładowania.  "
                  +"Kółko myszy podczas ładowania ustawia wielkość kręgu ręcznie (w górę większy, w dół mniejszy) i wtedy krąg przestaje rosnąć sam; koszt eitru zależy od wielkości. "
                  +"Puść przycisk, aby postawić glif. Zwierzęta wchodzą w krąg i uspokajają się. "
                  +"Patrząc na glif: E odnawia czas (do pełnego, za 60% kosztu podstawowego), ale krąg i tak znika najpóźniej 15 minut od postawienia — odnawianie tego nie przedłuża. Prawy przycisk myszy łamie krąg. "
                  +"Spokój dziczy: tylko gdy nosisz amulet Wunjo (włączony, z ładunkiem), dziki i niedźwiedzie (także niedźwiedź z gór) cię nie atakują. Księga, krąg ani słup Wunjo tego nie dają. Gdy ty albo twój oswojony lub przywołany stwór zaatakuje któreś z nich, to jedno zwierzę zachowuje się dalej normalnie. Niedźwiedź ludożerca poluje zawsze.",
                Synergy="Więź z Jeranem: szybsze oswajanie ×1.5 i rozmnażanie ×1.25.",
                Bonds=new[] { new SynergyBond { PartnerIcon=6, Short="Jeran: oswajanie ×1.5, rozmnażanie ×1.25" } },
                PrefabToken="$item_runeofcalming", PrefabName="RuneOfCalming",
                ControlsE="Sterowanie: lewy przycisk myszy ładuj i puść = wycie spokoju (wrogowie porzucają pościg, słabsi uciekają). E w trakcie ładowania = krąg; kółko myszy = wielkość kręgu. Celownik na glifie: E = odnów czas (do pełnego, około 60% kosztu podstawowego), prawy przycisk myszy przytrzymaj 1,5 sekundy = złam krąg.",
                StatsId = MagiaRuneId.Wunjo,
            },
            // 2 ᚺ — Dance Macabre
            new RuneCard {
                Glyph="ᚺ", Name="Runa Dance Macabre — Hagalaz", ShortName="Hagalaz", IconIndex=2,
                OneLiner="Przywołuje nieumarłych sojuszników; każde żywe przywołanie zajmuje część eitru jako rezerwę.",
                LoreNordic="Hagalaz to grad — gwałtowna siła, która kruszy to, co stoi na drodze. Dance Macabre nie tworzy życia, lecz przywołuje cień ruchu: szkielety tańczą na rozkaz, póki rezerwa Eitru je trzyma. Siła jest surowa i droga.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Kółko myszy wybiera rodzaj przywołania. Przytrzymaj lewy przycisk myszy i puść, aby przywołać. Celownik na wrogu: E = Do ataku! Celownik na swoim przywołańcu: prawy przycisk myszy trzymany 1,5 sekundy go odsyła. Zdrowie i obrażenia przywołańców są ograniczone (około 35–60 na cios), a Berkano ich nie leczy. Ulv: jeden wilk na rzut, 120 eitru od razu (bez rezerwy i bez ładowania), żyje 75 s, ma 80 zdrowia, gryzie za 36.",
                Synergy=null,
                Bonds=new[] { new SynergyBond { PartnerIcon=11, Short="Tiwaz: w kręgu pieczęci → +10% obrażeń +15% prędkość do śmierci" } },
                PrefabToken="$item_runeofdancemacabre", PrefabName="RuneOfDanceMacabre",
                ControlsE="Sterowanie: kółko myszy = rodzaj przywołania. Lewy przycisk myszy ładuj i puść = przywołaj. Celownik na wrogu: E = rozkaz Do ataku! Celownik na swoim przywołańcu: prawy przycisk myszy przytrzymaj 1,5 sekundy = odeślij. 0.36.130: krótkie kliknięcie lewym przyciskiem myszy = rzut kością (prosto w celownik, 20/28/38/50 obrażeń + 1–2,5% zdrowia celu, 8 eitru, 3 ładunki co 3 s); przywołanie zaczyna się po 0,25 s przytrzymania.",
                StatsId = MagiaRuneId.Dance,
            },
            // 3 ᛟ — Schronienie
            new RuneCard {
                Glyph="ᛟ", Name="Runa Schronienia — Othala", ShortName="Othala", IconIndex=3,
                OneLiner="Bańka o promieniu 3–4 metrów (w słupie do 6): sucho, ochrona przed chłodem i mrozem, komfort, szybsze odnawianie sił; wrogowie porzucają pościg, a wróg ani dzikie zwierzę nie wejdzie do sfery (Ty i sojusznicy przechodzicie).",
                LoreNordic="Othala to dziedzictwo i dom — miejsce, które należy do swoich. "
                  +"Bańka schronienia jest małym ojcowizną na obcej ziemi: sucho, ciepło, spokój. "
                  +"Wrogowie tracą trop; po wyjściu ciało jeszcze chwilę pamięta bezpieczeństwo.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Trzymaj lewy przycisk: osłona stoi na tobie w stałej odległości, około półtora metra, przejrzysta, z cienkimi liniami. Po puszczeniu gaśnie przez około 4 sekundy i nie bierze już eitru. Cios i wrogi pocisk zatrzymują się na niej i nie dochodzą do ciała. To nie jest odporność jak przy Uruz. Twoje strzały i strzały sojuszników przechodzą, także ze środka na zewnątrz. Każdy zatrzymany cios i pocisk kosztuje 2 i 0,1 za każdy punkt obrażeń; gdy nie starcza, osłona pęka i cios przechodzi. Naciśnij E w trakcie, aby postawić bańkę. Przy bańce kółko ustawia wielkość. Kółko myszy podczas ładowania ustawia wielkość: w górę większa, w dół mniejsza. Po pierwszym ząbku bańka przestaje rosnąć sama. W środku (3–4 metry, w słupie do 6): sucho, ochrona przed pogodą, komfort i szybsze odnawianie sił. Wrogowie nie gubią celu: bańka zatrzymuje ich ciosy w graczy w środku, a każdy cios skraca ją o 2 sekundy i 0,1 sekundy za każdy punkt obrażeń. W bańce można budować, a ze środka można strzelać i atakować na zewnątrz. Po wyjściu zostaje około 5 sekund komfortu, bez żadnej kary. W bańce nikt nie przywoła chowańca Algiz ani sługi Hagalaz. Patrząc na glif: E odnawia czas (pełne odnowienie kosztuje około 120% ceny postawienia bańki), ale bańka i tak znika najpóźniej 15 minut od postawienia — odnawianie tego nie przedłuża. Prawy przycisk myszy łamie bańkę.",
                Synergy="Więź z Kenazem: ciepło kosztuje 1 eitru na sekundę zamiast 2. Z Berkano: leczenie w bańce zużywa o 25% mniej eitru.",
                Bonds=new[] { new SynergyBond { PartnerIcon=8, Short="Kenaz: ciepło 1 eitru na sekundę zamiast 2" },
                              new SynergyBond { PartnerIcon=4, Short="Berkano: leczenie −25% eitru w bańce" } },
                PrefabToken="$item_runeofshelter", PrefabName="RuneOfShelter",
                ControlsE="Sterowanie: lewy przycisk myszy trzymaj = osłona na tobie (zatrzymuje ciosy i pociski). E w trakcie ładowania = bańka; kółko myszy = wielkość. Celownik na glifie: E = odnów czas (pełne odnowienie około 120% ceny bańki), prawy przycisk myszy przytrzymaj 1,5 sekundy = złam bańkę.",
                StatsId = MagiaRuneId.Shelter,
            },
            // 4 ᛒ — Leczenie
            new RuneCard {
                Glyph="ᛒ", Name="Runa Leczenia — Berkano", ShortName="Berkano", IconIndex=4,
                OneLiner="Krąg leczenia na ziemi (promień do 6 metrów). Sojusznicy w środku wracają do sił i mają +30 maks. zdrowia.",
                LoreNordic="Berkano to brzoza — młodość, wzrost i uzdrowienie. "
                  +"Glif zakorzenia się w ziemi jak młody pień: wokół niego płynie życiodajny sok. "
                  +"Sojusznicy, którzy staną w kręgu, czują ukojenie. "
                  +"Gdy dolewasz Eitr przy glifie, sok gęstnieje — szybsze leczenie i oddech staminy, za wyższą cenę.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Przytrzymaj lewy przycisk: strumień leczenia wychodzi z prawej ręki i idzie w celownik, do 60 metrów, 8 eitru na sekundę. Na leczonej osobie co chwilę błyska światło z gry. Naciśnij E w trakcie, żeby postawić krąg. Wyceluj w ziemię przy kręgu, przytrzymaj lewy przycisk myszy i puść: powstaje glif kręgu (promień do 6 metrów, w słupie o 2 więcej).  Podczas ładowania kółko myszy ustawia wielkość (w górę większy, w dół mniejszy). Po pierwszym ząbku krąg przestaje rosnąć sam. W kręgu sojusznicy (i Ty) odzyskują zdrowie z puli eitru. Strumień i krąg leczą też stworzenia, które nie są Twoimi wrogami (np. neutralnych Dvergrów i oswojone zwierzęta), ale nie bossów. Patrząc na glif: E dolewa eitru (silniejsze leczenie i szybsze odnawianie kondycji), prawy przycisk myszy trzymany 1,5 sekundy łamie krąg. Krąg także oczyszcza. Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu. Ruszt w kręgu nie zamienia pieczonego mięsa w węgiel: 1 eitru na sekundę za każdą sztukę na ruszcie (dwie sztuki kosztują dwa razy tyle; działa u każdego gracza i na każdym ruszcie w zasięgu, także przy kręgu ze słupa). Więź z Othalą: tańsze leczenie w bańce.",
                Bonds=new[] { new SynergyBond { PartnerIcon=3, Short="Othala: −25% eitru leczenia gdy glify związane / w bańce" } },
                PrefabToken="$item_runeofhealing", PrefabName="RuneOfHealing",
                ControlsE="Sterowanie: lewy przycisk myszy trzymaj = strumień leczenia w celownik (8 eitru na sekundę). E w trakcie ładowania = krąg leczenia; kółko myszy = wielkość. Celownik na glifie: E = dolej eitru do puli, prawy przycisk myszy przytrzymaj 1,5 sekundy = złam krąg.",
                StatsId = MagiaRuneId.Berkano,
            },
            // 5 ᛁ — Kopanie
            new RuneCard {
                Glyph="ᛁ", Name="Runa Dezintegracji — Isaz", ShortName="Isaz", IconIndex=5,
                OneLiner="Wiązka kruszy skałę i rudę; z E silniejsza koncentracja, która kopie też grunt.",
                LoreNordic="Isaz to lód — zatrzymanie, klarowność i ostry chłód. Wiązka łamie złoże jak mróz pękający kamień; dopiero skupiona koncentracja (E) zagłębia się w grunt jak kilof. Koncentracja zawęża strumień: drożej, ale głębiej.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Kółko myszy zmienia tryb na liście, jak u Hagalaz: wiązka, rzeźbienie, wygładzanie, dokładanie. Kopanie idzie wolniej. Wygładzanie bierze grubszy promień i zmiękcza dziury, nie kopie głębiej. W trakcie rzeźbienia, wygładzania i dokładania samo kółko zmienia wielkość kuli, od pół metra aż do największej wielkości. Bez trzymania kółko zmienia tryb. Wiązka kruszy skałę i rudę. Sięga 26 metrów. W trakcie samej wiązki kółko ją rozszerza: w górę szerzej, w dół węziej. Każdy metr ponad start bierze 1 eitru więcej na sekundę. Lewy przycisk razem z E kopie grunt, a kółko w trakcie rozszerza albo zwęża ten dół. W górę szerzej, w dół węziej. Przy Voxheim kopanie i rzeźbienie wycinają kulę i zostawiają strop. Dokładanie stawia kulę terenu. Ręka zostaje uniesiona, aż puścisz. Przy kopaniu słychać mroźny trzask. Prawy przycisk myszy przerywa.",
                Synergy=null, Bonds=null,
                PrefabToken="$item_runeofisaz", PrefabName="RuneOfIsaz",
                ControlsE="Sterowanie: lista na ekranie jak u Hagalaz. Kółko myszy zmienia tryb (wiązka, rzeźbienie, wygładzanie, dokładanie). Wygładzanie zmiękcza dziury grubszym promieniem. W trakcie pracy kółko zmienia wielkość kuli. Bez trzymania kółko zmienia tryb. Wiązka: lewy przycisk kruszy skałę i rudę, a kółko w trakcie ją rozszerza. Każdy metr ponad start bierze 1 eitru więcej na sekundę. Lewy razem z E kopie grunt, a kółko w trakcie rozszerza dół. Rzeźbienie i dokładanie: trzymaj lewy przycisk i prowadź celownik. Prawy przycisk przerywa. Isaz nie stawia glifu.",
                StatsId = MagiaRuneId.Isaz,
            },
            // 6 ᛃ — Wzrost
            new RuneCard {
                Glyph="ᛃ", Name="Runa Wzrostu — Jeran", ShortName="Jeran", IconIndex=6,
                OneLiner="Glif wzrostu: przyspiesza rośliny z puli eitru; stoi najwyżej 15 minut (w trybie przepływu też 15 minut i stale obciąża przepływ).",
                LoreNordic="Jera (Jeran) to rok i żniwo — cykl, który dojrzewa we właściwym czasie. "
                  +"Glif nie zastępuje ziemi: przyspiesza to, co już rośnie. Im więcej Eitru wlejesz, tym szybszy rytm pór — aż do stropu, by świat nie pękł.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Przytrzymaj lewy przycisk: strumień wzrostu idzie w celownik, do 60 metrów, na ciebie i na oswojone stworzenia w strumieniu, 6 eitru na sekundę. Daje siłę ciosu i szybsze odnawianie kondycji, najwyżej o pięć procent. Wygląda jak pnącze, nie jak leczenie. Naciśnij E w trakcie, żeby postawić krąg. Lewy przycisk myszy przy kręgu stawia glif wzrostu.  Trzymanie wypełnia przygotowanie rzutu. Kółko myszy osobno ustawia wielkość obszaru (w górę większy, w dół mniejszy), także gdy krąg już stoi i patrzysz na znak. Od wielkości przy stawianiu zależy koszt. Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu. Patrząc na glif, przytrzymaj E, aby wlewać eitr: im więcej w puli, tym szybciej rosną rośliny w kręgu. Pula zużywa się, gdy krąg naprawdę przyspiesza wzrost, i wtedy trzeba ją uzupełniać. Krąg daje też bogatszy plon. Patrząc na glif, przytrzymaj prawy przycisk myszy przez 1,5 sekundy, aby złamać krąg. Krótkie kliknięcie nic nie łamie. Wokół znaku unoszą się krótkie zielone smugi, na około pół metra, i szybko gasną.",
                Synergy="Więź z Sowilo: oświetlone rośliny rosną 1,15 raza szybciej. Z Wunjo: szybsze oswajanie. Z Algiz: Twoje chowańce w kręgu dostają więcej życia i prędkości aż do śmierci.",
                Bonds=new[] { new SynergyBond { PartnerIcon=0, Short="Sowilo: ×1.15 wzrostu w świetle (strop ×18)" },
                              new SynergyBond { PartnerIcon=1, Short="Wunjo: oswajanie ×1.5, rozmnażanie ×1.25" },
                              new SynergyBond { PartnerIcon=13, Short="Algiz: TYLKO własne chowańce w kręgu → +zdrowie ×1.25 +prędkość ×1.15 +zielony ↑ (nie dzikie)" } },
                PrefabToken="$item_runeofjeran", PrefabName="RuneOfJeran",
                ControlsE="Sterowanie: lewy przycisk myszy trzymaj = strumień wzrostu (6 eitru na sekundę). E w trakcie ładowania = krąg wzrostu; kółko myszy = wielkość. Celownik na glifie: E = wlewaj eitr do puli, prawy przycisk myszy przytrzymaj 1,5 sekundy = złam krąg.",
                StatsId = MagiaRuneId.Jeran,
            },
            // 7 ᛇ — Wytrzymałość
            new RuneCard {
                Glyph="ᛇ", Name="Runa Wytrwałości — Eihwaz", ShortName="Eihwaz", IconIndex=7,
                OneLiner="Wzmocnienie na siebie: kondycja, sprint, pływanie, skok, odporność na upadek.",
                LoreNordic="Eihwaz to cis — drzewo granicy między życiem a śmiercią, symbol wytrwałości. "
                  +"Runa nie daje skrzydeł: uczy ciało trwać dłużej, biec taniej, spadać łagodniej. Po zakończeniu przychodzi krótki oddech zmęczenia — cena wytrwałości.",
                HowItWorks="Wybierz Eihwaz w Księdze Run. Przytrzymaj lewy przycisk myszy, aby ładować czas działania (krótkie kliknięcie około 5 sekund, pełne ładowanie dłużej), i puść: wzmocnienie działa na Ciebie. Ponowny rzut odnawia czas. Prawy przycisk myszy przerywa ładowanie, a gdy wzmocnienie już działa i Eihwaz jest wybrane w księdze, przytrzymanie prawego przycisku przez 1,5 sekundy kończy je wcześniej. Jedno kliknięcie nic nie kończy. Przy innej wybranej runie wzmocnienie zostaje. Po końcu przychodzi krótkie zmęczenie (kondycja odnawia się o połowę wolniej). Z miodem na kondycję premia do odnawiania kondycji jest o połowę mniejsza. Więź z Ansuz: jeśli wzmocnienie trwa przy przemianie w kruka, lot zużywa 30% mniej eitru aż do lądowania, nawet gdy Eihwaz wygaśnie w locie.",
                Synergy="Więź z Ansuz: rzuć Eihwaz na siebie, a potem przemień się w kruka – przez cały lot zwykły lot i uderzenia skrzydłami zużywają 30% mniej eitru.",
                Bonds=new[] { new SynergyBond { PartnerIcon=12, Short="Ansuz: przy aktywnym Eihwaz → tańszy lot ×0.70 do lądowania" } },
                PrefabToken="$item_runeofeihwaz", PrefabName="RuneOfEihwaz",
                ControlsE="Sterowanie: lewy przycisk myszy ładuj i puść = wzmocnienie na siebie (czas zależy od ładowania); ponowny rzut odnawia czas. Prawy przycisk myszy = przerwij ładowanie albo zakończ działające wzmocnienie. Przytrzymaj E (od 0,6 s, nie celując w obiekt ani glif) = Zwinny krok: 60–150 s (ładuj dłużej) skoki, hak i sprint bez kondycji (30 eitru i 1 ładunek; w przepływie najpierw zbierz wejście Y). Krótkie kliknięcie lewym przyciskiem myszy = zryw 7 m do przodu, także w wodzie podczas pływania (12 eitru, 4 ładunki, 1 wraca co 6 s); ładowanie wytrzymałości zaczyna się po 0,25 s przytrzymania.",
                StatsId = MagiaRuneId.Eihwaz,
            },
            // 8 ᚲ — Ognisko
            new RuneCard {
                Glyph="ᚲ", Name="Runa Strażnika Ognia — Kenaz", ShortName="Kenaz", IconIndex=8,
                OneLiner="Krąg ognia: obrażenia, spowolnienie na krawędzi, ciepło w zimnie; E wlewa eitr.",
                LoreNordic="Kenaz to pochodnia — wiedza rozpalona w ciemności i ogień, który strzeże. "
                  +"Krąg pali wrogów, a w zimnie oddaje ciepło za Eitr. To nie żywioł bez kontroli: to strażnik o stałym zasięgu, którego pula eitru rośnie z wlaną mocą.",
                HowItWorks=null,
                Synergy="Więź z Othalą: ciepło za 1 eitru na sekundę. Więź z Thurisaz: gdy mag stoi w kręgu, kolce i ściana podpalają (2 eitru na sekundę z puli). Zwierzę zabite ogniem Kenaza zostawia pieczone mięso. Oswojone zwierzęta są zawsze bezpieczne.",
                Bonds=new[] { new SynergyBond { PartnerIcon=3, Short="Othala: ciepło 1 eitru na sekundę zamiast 2" },
                              new SynergyBond { PartnerIcon=16, Short="Thurisaz: stoisz w kręgu → kolce/ściana podpalają · 2 eitru na sekundę z puli" } },
                PrefabToken="$item_runeofkenaz", PrefabName="RuneOfKenaz",
                StatsId = MagiaRuneId.Kenaz,
            },
            // 9 ᚱ — Raidho
            new RuneCard {
                Glyph="ᚱ", Name="Runa Drogi — Raidho", ShortName="Raidho", IconIndex=9,
                OneLiner="Sieć nazwanych portali, krótki sus z ładunku i przelot z nasycanego przepływu; z Raidho w dłoni chodzisz po wodzie i lewitujesz. Każda kotwica stale obciąża przepływ.",
                LoreNordic="Raidho to droga i wóz — rytm podróży, która prowadzi z powrotem do swoich. "
                  +"Kręgi drogi łączą się w sieć, a wędrowiec niesie przez nie wszystko, co ma w torbie.",
                HowItWorks="Portale: przytrzymaj E, aby postawić krąg portalu pod stopami i nadać mu nazwę (domyślnie „Kotwica N”). Nazwa wisi nad kręgiem, jest na liście i na mapie. Stań w kręgu i krótko naciśnij E: lista celów z odległością; wybierz cel, aby się przenieść. Podróż działa tylko z wnętrza portalu i przenosi wszystko, także rudę i metale. Własny portal: w liście przycisk „Zmień nazwę”. Widzisz własne portale i portale innych graczy (cudzych nie zdejmiesz ani nie przemianujesz). Prawy przycisk myszy przytrzymany 1,5 s na portalu zdejmuje go; klawisz Delete zdejmuje wszystkie Twoje portale w tym świecie. Przy przepływie i włączonym RaidhoPrzelotV1: krótki lewy przycisk myszy wykonuje sus w kierunku celownika (domyślnie 15 m), zużywając jeden ładunek. Ładunki pokazuje ten sam wskaźnik co dla pocisków i wracają według tych samych ustawień odnowienia. Przytrzymaj i puść: wykonujesz przelot nasycony przepływem, bez zużycia ładunku. Przytrzymanie od 0,2 s nasyca dodatkowy zasięg: możesz puścić po zebraniu pierwszej porcji ponad 0,1 Y. Przelot zaczyna od zasięgu krótkiego susa (15 m) i rośnie do 45 m przy 3 Y i mnożniku świata 1. Pełna kwota jest wyłącznie kosztem maksymalnego zasięgu. Celujesz kierunkiem kamery, także w górę i nad przepaścią. Lekko opuszczony widok przy ziemi prowadzi wzdłuż podłoża; bez kółka celu na ziemi. Przeszkoda skraca drogę. Po zakończeniu lub przerwaniu normalnie opadasz; runa nie chroni przed upadkiem. Prawy przycisk anuluje ładowanie, rozpraszając zebraną energię. Przy wyłączonym przelocie albo poza trybem przepływu działa dawne Mignięcie. Liczba ładunków i ich odnowienie bez zmian; w trybie przelotu dotyczą krótkiego susa. Droga po fali: z Raidho w dłoni chodzisz po wodzie głębszej niż 0,4 metra, 1 eitru na sekundę, i to tylko wtedy, gdy stoisz nad wodą. Wchodząc z brzegu, runa podnosi Cię na wodę. Kucnij, aby świadomie zejść do wody; z wody wracasz na brzeg albo lewitacją. Na statku i przy kadłubie fala nie działa. Lewitacja: z Raidho w dłoni zrób podwójny skok – skocz, a potem w dowolnej chwili w powietrzu naciśnij Spację drugi raz (albo Spację w wodzie) – unosisz się o 4 metry i wisisz do 6 sekund, potem łagodnie opadasz, bez obrażeń od upadku. Koszt 10 eitru (w trybie przepływu 10 Y obciążenia rozłożone na 6 sekund wznoszenia), odnowienie 8 sekund od lądowania; odliczanie widać nad linią runy. Kosztuje 10 eitru, odnowienie 8 sekund od lądowania.",
                Synergy="Więź z Othalą: portal postawiony w bańce Schronienia to bezpieczny cel podróży. Od 0.36.126 przejście jest natychmiastowe, więc dawna premia do skupienia nie istnieje.",
                Bonds=new[] { new SynergyBond { PartnerIcon=3, Short="Othala: portal w bańce = bezpieczny cel" } },
                PrefabToken="$item_runeofraidho", PrefabName="RuneOfRaidho",
                ControlsE="Sterowanie: E przytrzymaj = nowy portal z nazwą. E krótko w kręgu portalu = lista celów. Lewy przycisk myszy krótko = sus z ładunku, przytrzymaj i puść = przelot z przepływu (przy wyłączonym przelocie dawny cień i Mignięcie), prawy przycisk myszy = anuluj. Prawy przycisk myszy przytrzymany 1,5 sekundy na portalu = zdejmij. Delete = zdejmij wszystkie swoje portale. Podwójny skok (druga Spacja w powietrzu) = lewitacja (10 eitru lub Y, odnowienie 8 s). Nad wodą idziesz po fali; kucnięcie = zejście do wody.",
                Troubleshoot="• „Stań w kręgu portalu”: lista celów otwiera się tylko w kręgu portalu.\n• „Limit portali”: zdejmij któryś portal (prawy przycisk myszy trzymany 1,5 sekundy) albo wszystkie (Delete).\n• Mignięcie: „brak ładunków” – poczekaj, ładunki wracają po jednym. „Nie ma tu bezpiecznego miejsca” – celuj w wolną przestrzeń; ściana skraca drogę, a bardzo bliska przeszkoda blokuje start.\n• „Portale zablokowane na tym świecie”: świat ma wyłączone portale, więc Raidho też nie działa.",
                StatsId = MagiaRuneId.Raidho,
            },
            // 10 ᚠ — Fehu
            new RuneCard {
                Glyph="ᚠ", Name="Runa Pracy — Fehu", ShortName="Fehu", IconIndex=10,
                OneLiner="Strumień skraca czas jednego urządzenia. Krąg karmi piece eitrem zamiast węgla, a wypalarka ma szansę na dodatkowy węgiel.",
                LoreNordic="Fehu to bydło i bogactwo ruchome — nie skarb w skrzyni, lecz praca, która mnoży plon. "
                  +"Krąg nie karmi pieca węglem z worka: oddaje Eitr za żar. W wypalarce czasem rodzi się węgiel ponad miarę — dar drogi, nie kradzież.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Trzymaj lewy przycisk: strumień idzie w celownik i skraca czas jednego urządzenia około dwa razy, 4 eitru na sekundę. Gdy nic nie wskazujesz, jest tylko napis. Strumienia nie ma i eitr nie schodzi. Działa na piec, piec hutniczy, wypalarkę, wiatrak, kołowrotek, kadź i zbieracz soku, tylko gdy to urządzenie właśnie pracuje. Naciśnij E w trakcie, żeby postawić krąg. Przy kręgu kółko myszy ustawia wielkość (w górę większy, w dół mniejszy; po pierwszym ząbku przestaje rosnąć sam). Patrząc na glif, przytrzymaj E, aby wlewać eitr do puli. Piece i piec hutniczy opalane węglem w kręgu zamiast węgla zużywają eitr z puli. Gdy w piecu brakuje węgla, krąg dopełnia go eitrem; po złamaniu kręgu ten węgiel nie wypada z pieca. Wypalarka ma szansę na dodatkowy węgiel (nie kosztuje to eitru, ale pula nie może być pusta). Prawy przycisk myszy trzymany 1,5 sekundy (patrząc na glif) łamie krąg. Najwyżej 2 kręgi naraz. Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu.",
                Synergy="Więź z Kenazem: gdy kręgi na siebie nachodzą, węgiel z eitru kosztuje o 20% mniej.",
                Bonds=new[] { new SynergyBond { PartnerIcon=8, Short="Kenaz: −20% eitr za węgiel" } },
                PrefabToken="$item_runeoffehu", PrefabName="RuneOfFehu",
                ControlsE="Sterowanie: lewy przycisk myszy = tempo jednego urządzenia pod celownikiem. E w trakcie trzymania = postaw krąg pracy. Celownik na glifie: E = wlewaj eitr do puli (z niej piece biorą paliwo), prawy przycisk myszy przytrzymaj 1,5 sekundy = złam krąg.",
                StatsId = MagiaRuneId.Fehu,
            },
            // 11 ᛏ — Tiwaz
            new RuneCard {
                Glyph="ᛏ", Name="Runa Wojny — Tiwaz", ShortName="Tiwaz", IconIndex=11,
                OneLiner="Krąg pieczęci: wróg wchodzący w krąg dostaje ciężar, zdarty pancerz (obrażenia fizyczne +15%) i odporności o stopień niżej. Więzi z Hagalaz, Kenaz i Thurisaz.",
                LoreNordic="Tiwaz to Tyr — bóg prawa i ofiary. Runa kładzie pole wojny: kto wkroczy w fioletowy krąg, dźwiga ołów w krokach. "
                  +"Pancerz pęka pod znakiem Tyra. Bossy — pół ciężaru, pancerz słabiej, odporności bez zmian. Przywołania Hagalaz w kręgu niosą pieczęć wojny aż do śmierci.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Puść lewy przycisk: pocisk ciężaru leci w celownik. W dłoni i w locie to grota, nie kula. Trafiony wróg zwalnia na czas z eitru pocisku: 3 eitru na sekundę. Kolejne trafienia dokładają czas, aż do 40 sekund. Krótkie puszczenie to 15 eitru (5 sekund), pełne trzymanie to 30 eitru (10 sekund). Trafiony wróg ma też zdarty pancerz i niższe odporności, póki trwa pieczęć. Przy uderzeniu w ziemię wstaje niska chmura, a na stworze zostaje lepka plama. Podłoga zostawia pieczęć na ten sam czas: około 0,6 metra po krótkim puszczeniu i około 1,4 metra po pełnym. Krąg zostaje droższy. Naciśnij E w trakcie, żeby postawić krąg. Przy kręgu wyceluj w ziemię, przytrzymaj lewy przycisk myszy i puść: im dłużej ładujesz, tym większy krąg i wyższy koszt.  Kółko myszy podczas ładowania ustawia wielkość (w górę większy, w dół mniejszy) i po pierwszym ząbku krąg przestaje rosnąć sam. Wróg, który wejdzie w krąg, dostaje pieczęć: ciężar, zdarty pancerz (obrażenia cięte, kłute i obuchowe +15%, boss +7,5%) i odporności o jeden stopień niżej (bardzo odporny → odporny → lekko odporny → zwykły; odporność całkowita bez zmian, boss bez zmiany), na cały czas pieczęci. Gracze i oswojone zwierzęta nigdy nie dostają pieczęci; golemy i pijawki tak. E na glifie wlewa eitr do puli. Prawy przycisk myszy trzymany 1,5 sekundy na glifie gasi krąg. Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu. Efekty świetlne są delikatne. W środku kręgu stoi fioletowa pieczęć, a nad ziemią unosi się fioletowy dym. Powietrze jest nieco ciemniejsze, jak niska toksyczna mgła. Znak nie migoce jak przy gaszeniu. Najwyżej 4 kręgi naraz. Pocisk Tiwaz (20) rani też świat: drzewa i krzaki (jak topór z czarnego metalu), skały (kilof, 50%), budowle bez twórcy jak ruiny i chaty Fulingów (obuch, kamień 50%) oraz gniazda i spawnery; budowli graczy nigdy.",
                Bonds=new[] { new SynergyBond { PartnerIcon=8, Short="Kenaz: dłuższa pieczęć w ogniu (glify ≤ dystans)" },
                              new SynergyBond { PartnerIcon=2, Short="Hagalaz: TYLKO własne przywołania w kręgu Tiwaz → +10% obrażeń +15% prędkość (nie dzikie nieumarli)" },
                              new SynergyBond { PartnerIcon=16, Short="Thurisaz: stoisz w kręgu → kolce/ściana: spowolnienie · 2 eitru na sekundę z puli" } },
                PrefabToken="$item_runeoftiwaz", PrefabName="RuneOfTiwaz",
                ControlsE="Sterowanie: lewy przycisk myszy ładuj i puść = pocisk ciężaru w celownik. E w trakcie ładowania = krąg pieczęci (najwyżej 4 kręgi). Celownik na glifie: E = wlej eitr do puli, prawy przycisk myszy przytrzymaj 1,5 sekundy = zgaś krąg.",
                StatsId = MagiaRuneId.Tiwaz,
            },
            // 12 ᚨ — Ansuz
            new RuneCard {
                Glyph="ᚨ", Name="Runa Przemiany — Ansuz", ShortName="Ansuz", IconIndex=12,
                OneLiner="Osiem postaci do podróży i walki. Przemiana i umiejętności korzystają z przepływu; utrzymanie postaci go obciąża, z każdą pełną minutą w postaci mocniej.",
                LoreNordic="Ansuz to oddech Odyna: zmiana perspektywy i przyjęcie możliwości innego ciała. Każda postać ma swój żywioł, moc oraz ograniczenia.",
                HowItWorks="Z Księgą i wybranym Ansuz kółko wybiera postać. Przytrzymaj E: pierścień pokazuje zbieranie pełnego kosztu z wolnego przepływu. Dopiero pełna energia przemienia; puszczenie wcześniej rozprasza ją. E w postaci przywraca człowieka. Kruk lata, krzykiem zatrzymuje wrogów na sekundę i podmuchem odpycha. Nad morzem, górami i w trudnej pogodzie lata wolniej i drożej. Wilk jest dwa razy większy, gryzie i przywołuje do dwóch wilków na 60 sekund; każdy zajmuje przepływ jak wilk Algiz. Zwierzęta zostawiają wilka w spokoju. Wąż szybko pływa, łowi ryby lewym przyciskiem, na lądzie kąsa przy głowie; prawym wzburza lokalne morze na 30 sekund. Gorące wody Ashlands są dla niego niedostępne. Smok lata nisko, strzela lodem i wywołuje mroźny oddech. Jest odporny na mróz; ogień i Ashlands zmniejszają jego prędkość o połowę. Poszukiwacz przy przytrzymanym LPM wyświetla miejsce lądowania i zbiera 4 Y; po pełnym naładowaniu puszczenie wykonuje skok. Wcześniejsze puszczenie anuluje go. Przy trzymanej Spacji szybuje podczas opadania, a prawym przyciskiem zbiera energię na 12 sekund przejrzystego kamuflażu. Troll jest powolny: lewym zamachem uderza wrogów i powala drzewa, prawym rzuca głazem. Opiera się ogniowi i mrozowi. Foka jest bezbronna, szybko pływa w zimnej wodzie i prawym przyciskiem tworzy wynoszącą ją krę na 30 sekund. Foka jest dostępna tylko, jeśli jej model istnieje w tej wersji gry. Bonemaw pływa w gorącym morzu Ashlands, gryzie i odrzuca wodą pobliskich wrogów. Podstawowe ugryzienia są darmowe; silniejsze umiejętności wymagają zebrania osobnego kosztu. Nie ma nowych działań lewego przycisku w ludzkiej postaci.",
                Synergy="Więź z Eihwaz: jeśli wzmocnienie Eihwaz działa w chwili przemiany, lot i uderzenia skrzydłami zużywają 30% mniej eitru aż do lądowania; wygaśnięcie Eihwaz w locie nie zrywa więzi.",
                Bonds=new[] { new SynergyBond { PartnerIcon=7, Short="Eihwaz: aktywny buff przy starcie lotu → drain/klapa ×0.70 do lądowania" } },
                PrefabToken="$item_runeofansuz", PrefabName="RuneOfAnsuz",
                ControlsE="Kółko: postać · E przytrzymaj: przemiana / powrót · w postaci lewy i prawy przycisk: jej umiejętności · Poszukiwacz: przytrzymaj LPM, zbierz pełny koszt i puść, aby skoczyć do krążka; Spacja podczas opadania: szybowanie.",
                StatsId = MagiaRuneId.Ansuz,
            },
            // 13 ᛉ — Chowańce
            new RuneCard {
                Glyph="ᛉ", Name="Runa Chowańców — Algiz", ShortName="Algiz", IconIndex=13,
                OneLiner="Przywołuje żywe chowańce natury. W trybie przepływu każdy ma własną cenę przywołania i obciążenie Y/s. Kółko myszy wybiera rodzaj (Dzik, Nyks, Wilk, Wyvern albo Golem).",
                LoreNordic="Algiz to ochrona i łapy łosia — żywy sojusznik, nie cień. "
                  +"Runa wiąże zwierzęta świata Midgardu: dzik i szarżał u boku, wilk w stadzie, mały wyvern z gór, a na szczycie — kamienny golem. "
                  +"Energia podtrzymuje więź z przywołanym chowańcem.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Kółko myszy przewija rodzaje chowańców (jak w Hagalaz). Do wyboru: Dzik, Nyks, Wilk, Wyvern i Golem. Przytrzymaj lewy przycisk myszy i puść, aby przywołać jednego. Celownik na wrogu: E = Do ataku! Celownik na swoim chowańcu: prawy przycisk myszy trzymany 1,5 sekundy go odsyła. Ogień Kenaza nie pali chowańców.",
                Synergy="Więź z Jeranem: Twoje chowańce Algiz w Twoim kręgu wzrostu dostają pieczęć natury (25% więcej zdrowia, 15% więcej prędkości, zielona strzałka) aż do śmierci. Dzikie zwierzęta nigdy jej nie dostają.",
                Bonds=new[] { new SynergyBond { PartnerIcon=6, Short="Jeran: własne chowańce w kręgu → +zdrowie ×1.25 +prędkość ×1.15 +zielony ↑ do śmierci" } },
                PrefabToken="$item_runeofalgiz", PrefabName="RuneOfAlgiz",
                ControlsE="Sterowanie: kółko myszy = rodzaj chowańca. Lewy przycisk myszy ładuj i puść = przywołaj. Celownik na wrogu: E = Do ataku! Celownik na swoim chowańcu: prawy przycisk myszy przytrzymaj 1,5 sekundy = odeślij.",
                StatsId = MagiaRuneId.Algiz,
            },
            // 14 ᛗ — Wykrywca
            new RuneCard {
                Glyph="ᛗ", Name="Runa Człowieka — Mannaz", ShortName="Mannaz", IconIndex=14,
                OneLiner="Wykrycie: oznacza zwierzynę i wrogów albo – do wyboru kółkiem myszy – rudy, miejsca i kamienie runiczne w promieniu od 50 do 100 metrów na 2 minuty. Im większe nasycenie, tym dokładniej: od „Coś tu jest” do „Dokładnie tutaj”.",
                LoreNordic="Mannaz to człowiek — wspólnota, świadomość, wzajemne widzenie. Runa nie rzuca ciosu: otwiera oczy. Tam gdzie Ansuz w locie znaczy zwierzynę i wrogów, Mannaz robi to samo stojąc na ziemi — skupienie lewym przyciskiem myszy, krąg rośnie z ładowaniem od pięćdziesięciu do stu metrów.",
                HowItWorks="Wybierz Mannaz w Księdze Run. Przytrzymaj lewy przycisk myszy i puść. Runa oznacza jelenie, dziki, szarołęki i wrogów (bez ptaków) w promieniu, który rośnie płynnie z ładowaniem: od 50 metrów przy krótkim przytrzymaniu do 100 metrów przy pełnym pierścieniu (pełny pierścień rzuca sam). Oznaczenia widać w świecie i na mapie przez 2 minuty, inni gracze też je widzą. Jeleń, zając i kura są niebieskie. Fulingi, wilki i pozostali wrogowie są czerwoni od razu, także gdy akurat stoją i nie atakują. Kolor się nie zmienia. Znacznik nad stworem i punkt na mapie mają ten sam kolor. Przytrzymaj prawy przycisk myszy przez 1,5 sekundy, aby zdjąć Twoje oznaczenia, także u innych graczy. Działa tylko wtedy, gdy Mannaz jest wybrane w księdze. Jedno kliknięcie nic nie zdejmuje. Gdy celujesz w glif, kulę, kotwicę albo przywołańca, ten przycisk należy do nich. Kółko myszy wybiera, co runa wykrywa: Stwory (jak wyżej), Rudy (miedź, cyna, srebro, żelazo, obsydian, czarny i płomienny metal), Miejsca (krypty, zatopione krypty, jaskinie trolli i w górach, kamienne wieże, ruiny, kupcy; bez obozów goblinów) albo Kamienie runiczne (także Vegvisir). Runa nie ma poziomów – liczy się nasycenie, czyli jak długo ładujesz (w przepływie także zebrane Y). Nasycenie ma 4 stopnie i decyduje, jak dokładnie runa wskazuje znalezione stwory i rzeczy. „Coś tu jest” to mglista strefa „?” o promieniu 45 m, „W tej okolicy” – 22 m, „Blisko” – 9 m, a dopiero pełny pierścień daje „Dokładnie tutaj” (bez strefy). Strefa ma na mapie mglisty, pulsujący krąg ze znakiem „?”, a w świecie słup światła z pierścieniem. Prawdziwe miejsce zawsze leży w strefie. Stwory na niższych stopniach dostają tylko strefę w miejscu, gdzie były przy skanie (stado blisko siebie = jedna strefa). Dopiero „Dokładnie tutaj” stawia mały znacznik wysoko nad każdym stworem, który idzie za nim. Przy ładowaniu pierścień pokazuje bieżący stopień, a wejście na wyższy stopień słychać. Ulv nie jest wykrywany. Znaczniki stoją tam, gdzie wypadły, przez 2 minuty; zasięg liczy się od miejsca rzutu.",
                Synergy=null, Bonds=null, StatsId=MagiaRuneId.Mannaz,
                PrefabToken="$item_runeofmannaz", PrefabName="RuneOfMannaz",
                ControlsE="Sterowanie: lewy przycisk myszy przytrzymany i puszczony = oznaczenie celów w promieniu 50–100 metrów (rośnie z ładowaniem). Kółko myszy = co wykrywać (stwory, rudy, miejsca, kamienie runiczne). Prawy przycisk myszy = zdejmij swoje oznaczenia. E nie ma przy tej runie osobnego działania. 0.36.130: krótkie kliknięcie lewym przyciskiem myszy na wroga = Piętno: +20% obrażeń przez 8 s, widoczne dla wszystkich (10 eitru, 3 ładunki co 8 s).",
                LevelLines = MannazStepLines(),
            },
            // 15 ᚢ — Uruz
            new RuneCard {
                Glyph="ᚢ", Name="Runa Siły — Uruz", ShortName="Uruz", IconIndex=15,
                OneLiner="Siła i szał: przytrzymaj E, aby wpaść w Szał — więcej obrażeń bronią, zdrowie powoli ucieka. LPM — pchnięcie grawitacyjne, długie LPM — telekineza. Moc ostateczna — noszenie ciężaru ponad udźwig.",
                LoreNordic="Uruz to siła tura — ciało, które przyjmuje cios i idzie dalej. Każda porcja eitru wlana w runę hartuje skórę i kości. Dopiero mistrz Uruz uczy ciało nieść więcej, niż pozwala natura: ciężar zostaje w sakwach, a magia płaci energią za każdy krok ponad limitem.",
                HowItWorks="Załóż runę lub uaktywnij ją w Księdze. Przytrzymaj E i puść (start 10 eitru) — Szał na 60 sekund: zadajesz więcej obrażeń każdą bronią poza łukiem, kuszą i magią (wręcz, topory, włócznie, maczugi, noże, kilof), ale zdrowie powoli ucieka. Im dłużej ładujesz ponad koszt (nasycenie), tym silniejszy Szał: od +5% obrażeń i 0,5% maksymalnego zdrowia co 2 sekundy do +20% obrażeń i 2% zdrowia co 2 sekundy przy pełnym nasyceniu (trzy razy koszt). Zdrowie nigdy nie spada poniżej 5 — Szał nie zabija. Premia dodaje się do innych premii obrażeń. Szał obciąża przepływ od 1 do 2 Y na sekundę; gdy przepływu brakuje, Szał gaśnie. Ponowne użycie nadpisuje siłę Szału i odnawia czas. Pierwsze użycie włącza też Uruz bez limitu czasu. Pasek ładowania rusza od razu po naciśnięciu E, a krótkie naciśnięcie E niczego nie kosztuje. Celownik na drzwiach, skrzyni, stacji, znaku albo sojuszniku — wtedy E należy do nich. Szał na pełnym nasyceniu (30 Y albo 3,6 s trzymania na eitrze) daje też +100 udźwigu, póki trwa — osobno od udźwigu zbroi Uruz (+100 za każdą część). Lewy przycisk myszy (przytrzymaj i puść) — pchnięcie grawitacyjne wąskim stożkiem ±25° do przodu wzdłuż patrzenia (6–8 m z nasycenia); 10–40 obrażeń obuchowych, odrzut i zachwianie (bossowie słabiej), koszt 8–25 Y (albo eitru), odnowienie 4 s; pasek pokazuje zasięg, obrażenia i nasycenie %. Długie LPM (0,8 s) na przedmiocie, kłodzie, wózku albo małej istocie do 10 m — telekineza bez błękitnych cząstek: cel idzie za celownikiem (ok. 2 Y/s, do 30 s); kółko — dalej/bliżej (2–10 m); puść — upuść, PPM — rzuć (20–60 obrażeń). Nie chwyta bossów, graczy ani budowli. Z klatki piersiowej wychodzą pomarańczowe promienie. Sama z siebie nie zużywa eitru. Aby zdjąć Uruz, wybierz Uruz w księdze i przytrzymaj prawy przycisk myszy przez 1,5 sekundy (pierścień pokazuje postęp); krótkie kliknięcie niczego nie zdejmuje. Przy innej wybranej runie Uruz zostaje. Moc ostateczna: noszenie ciężaru ponad udźwig. Eitr jest zużywany tylko wtedy, gdy jesteś przeciążony (nadwyżka × 0,1 eitru na sekundę); przy niedoborze eitru zwalniasz, a gdy eitru brakuje przez 3 sekundy, Uruz gaśnie z komunikatem i odporność przepada. Siła Uruz — zadajesz o 5% więcej obrażeń, a odporność na obrażenia rośnie o 5%; te 5% się nie zużywa. Dodatkowe obrażenia są zawsze stałe: 5%. Celuj w sojusznika i przytrzymaj E — Wspólny ciężar (do 2 osób, około 10 m, koszt z twojej puli); sojusznicy dostają tylko noszenie ciężaru, bez odporności i bez Siły Uruz.",
                Synergy="Więź z Eihwaz (statusowa): aktywny Eihwaz na magu → noszenie ciężaru ponad udźwig o 30% taniej. Start 10 eitru i Szał bez zniżki.",
                PrefabToken="$item_runeofuruz", PrefabName="RuneOfUruz",
                Bonds=new[] { new SynergyBond { PartnerIcon=7, Short="Eihwaz: aktywny → noszenie ciężaru ponad udźwig o 30% taniej" } },
                ControlsE="Sterowanie: przytrzymaj E i puść = Szał na 60 s (+5–20% obrażeń bronią poza łukiem, kuszą i magią; 0,5–2% zdrowia co 2 s, nigdy poniżej 5; obciąża przepływ 1–2 Y/s), pierwsze użycie włącza Uruz (10 eitru, bez limitu czasu). LPM = pchnięcie ±25° do przodu (6–8 m, 10–40, 8–25 Y); długie LPM na celu = telekineza do 30 s bez błękitnych cząstek (kółko = dalej/bliżej; PPM = rzut). Przytrzymaj prawy przycisk myszy przez 1,5 sekundy = zdejmij Uruz, tylko gdy Uruz jest wybrane. Celuj w sojusznika i przytrzymaj E = Wspólny ciężar (propozycja).",
                StatsId = MagiaRuneId.Uruz,
            },
            // 16 ᚦ — Thurisaz
            new RuneCard {
                Glyph="ᚦ", Name="Runa Presji — Thurisaz", ShortName="Thurisaz", IconIndex=16,
                OneLiner="Chmura kolców (1–5) i skupiona salwa + łukowa granica wokół ciebie (ty i sojusznicy przechodzicie, wrogowie nie); więzi z Kenaz i Tiwaz.",
                LoreNordic="Thurisaz to cierń i olbrzym — siła, która stawia opór naporowi. "
                  +"Przy ładowaniu wokół maga krąży chmura kolców (do pięciu); wystrzał to skupiona salwa. "
                  +"Ta sama presja może zostać osadzona jako łukowa, prawie przezroczysta granica, która zatrzymuje wrogów i każdy pocisk.",
                HowItWorks="Załóż runę albo wybierz ją w Księdze Run. Przytrzymaj lewy przycisk myszy: wokół Ciebie krąży chmura kolców na różnych wysokościach (najwyżej 5); krótkie kliknięcie to 1 kolec, pełne ładowanie to 5. Puść: kolce z chmury zbiegają się w skupioną salwę w miejsce celownika (zatrzymują i odrzucają wroga; liczy się masa wroga). Obrażenia pełnej salwy: 100 + 5% zdrowia wroga (szybkie kliknięcie to około jedna dziesiąta); pełna salwa zabija zwykłego szaraczka, a Greydwarf (40 punktów życia) potrzebuje jednej lub dwóch. Sam ładunek nie daje krwawienia. Kolce rąbią też drzewa (z tą samą siłą) jak topór z czarnego metalu; zbyt twardego drzewa kolce nie ruszą. Ładując lewym przyciskiem naciśnij E (drugie E wraca do salwy): łukowa granica wokół Ciebie, wklęsła od Twojej strony, wypukła na zewnątrz. Ruch myszą obraca ją po okręgu (strzałka wskazuje kierunek od Ciebie), odległość to miejsce, w które celujesz (2–12 metrów), a kółko myszy zmienia szerokość (co 0,5 metra; granica sama nie rośnie). Puść lewy przycisk, aby ją postawić. Ty, sojusznicy, inni gracze i oswojone zwierzęta przechodzicie przez granicę; wrogów zatrzymuje, a każdy pocisk – wrogi i Twój, i sojuszników – się na niej rozbija: przez granicę ani zza niej nie da się strzelać. Wróg przy ścianie lub w niej dostaje 18 obrażeń co sekundę (+1,5% zdrowia) i krótkie zatrzymanie, a ściana traci eitr (około 2,5 razy masa wroga). Granica słabo odpycha na zewnątrz (słabiej niż kolec). Celownik na granicy: E dolewa eitru, E z kółkiem myszy poszerza ją albo zwęża (poszerzenie kosztuje eitr). Uwolnienie: celownik na granicy i lewy przycisk myszy. Prawy przycisk myszy trzymany 1,5 sekundy gasi granicę. Działa tylko na wrogów. Salwa rani też skały (kilof, 50%), budowle bez twórcy i gniazda; budowli graczy nigdy.",
                ControlsE="Sterowanie: podczas ładowania lewym przyciskiem myszy naciśnij E = tryb granicy (drugie E wraca do salwy): mysz obraca ścianę wokół Ciebie, kółko zmienia szerokość, puszczenie lewego przycisku ją stawia. Celownik na granicy: E = dolej eitru, E z kółkiem = poszerz albo zwęź. Celownik na granicy i lewy przycisk myszy = Uwolnienie. Prawy przycisk myszy przytrzymaj 1,5 sekundy = zgaś granicę.",
                Synergy="Więź z Kenazem: gdy stoisz w swoim naładowanym kręgu Kenaz, kolce i ściana podpalają (2 eitru na sekundę z kręgu). Więź z Tiwaz: gdy stoisz w swoim naładowanym kręgu Tiwaz, kolce i ściana spowalniają (2 eitru na sekundę z kręgu).",
                Bonds=new[] { new SynergyBond { PartnerIcon=8, Short="Kenaz: w swoim naładowanym kręgu → kolce/ściana podpalają · 2 eitru na sekundę z kręgu" },
                              new SynergyBond { PartnerIcon=11, Short="Tiwaz: w swoim naładowanym kręgu → spowolnienie · 2 eitru na sekundę z kręgu" } },
                PrefabToken="$item_runeofthurisaz", PrefabName="RuneOfThurisaz",
                StatsId = MagiaRuneId.Thurisaz,
            },
            // 17 ᚾ — Naudiz
            new RuneCard {
                Glyph="ᚾ", Name="Runa Potrzeby — Naudiz", ShortName="Naudiz", IconIndex=17,
                OneLiner="Cierpienie: runa unosi się przed tobą i wysysa życie z wrogów w swojej sferze; na koniec odzyskujesz 15% wyssanego zdrowia.",
                LoreNordic="Naudiz to potrzeba i przymus — ogień rozniecany tarciem w czas głodu, ból, który uczy. "
                  +"Runa wisi przed runistą jak cierń w powietrzu: z każdego wroga w jej zasięgu ciągnie czerwoną nić życia. "
                  +"Kto raz poszerzy jej krąg, nie może go cofnąć — może jedynie puścić runę.",
                HowItWorks="Załóż runę lub uaktywnij ją w Księdze. Przytrzymaj lewy przycisk myszy — znak ᚾ pojawia się tuż przed tobą (około 0,9 metra), nieco nad głową, żeby dobrze go było widać zza pleców postaci, i podąża za twoim wzrokiem. Kółkiem myszy odsuwasz go albo przybliżasz (co pół metra, płynnie) — najdalej na 12 metrów; pod niskim dachem znak opuszcza się na wysokość oczu, a ściana zawsze go zatrzymuje. Wokół niego jest sfera wpływu: na początku 2,5 metra. Każdy wróg w sferze traci zdrowie co pół sekundy (12 zdrowia na sekundę, do tego 1% zdrowia wroga, najwyżej 10 na sekundę, na bossach 3,33), a krwawe smugi życia płyną od niego do środka runy. Sfera to półprzezroczysta, ciemnokrwista kula z jaśniejszą krawędzią i wirującą mgłą w środku, pulsująca jak serce; od twoich dłoni do znaku płynie mroczne czerwone promieniowanie. Gracze, sojusznicy, oswojone zwierzęta i twoje przywołania są bezpieczni. Przytrzymaj E, aby poszerzać sferę (1,5 metra na sekundę) aż do 10 metrów. Sfery nie da się zmniejszyć — żeby zacząć od małej, puść lewy przycisk myszy i zacznij od nowa. Zaklęcie kosztuje eitr co sekundę: 2 eitru na sekundę przy 2,5 metra i o 1 więcej za każdy metr ponad to (na przykład 9,5 eitru na sekundę przy 10 metrach). Zaklęcie kończy się, gdy puścisz lewy przycisk myszy, naciśniesz prawy przycisk myszy, zdejmiesz runę albo zabraknie eitru. Wtedy odzyskujesz 15% całego wyssanego zdrowia — widać strumień cząstek wpływający w ciebie i komunikat „Naudiz: odzyskano X zdrowia”. Ściany, skały, budynki i ukształtowanie terenu zasłaniają wrogów — runa wysysa tylko tych, których „widzi” ze swojego środka (sprawdzane co pół sekundy). Pancerz i odporności fizyczne wroga nieco osłabiają wysysanie: wróg bez nich traci pełną wartość, wróg z jedną zwykłą odpornością fizyczną o 10% mniej, bardzo opancerzony o około 25%, najwyżej o 35%; do zwrotu 15% liczy się to, co naprawdę wyssano. Nie trzeba celować; jednocześnie najwyżej 8 najbliższych wrogów (słup do 10).",
                ControlsE="Sterowanie: lewy przycisk myszy przytrzymaj = runa unosi się przed tobą i wysysa życie. Przytrzymaj E (trzymając lewy przycisk) = poszerz sferę — koszt eitru rośnie, a zmniejszyć się jej nie da. Kółko myszy (trzymając lewy przycisk) = odsuń lub przybliż runę, najdalej 12 metrów. Puść lewy przycisk albo naciśnij prawy przycisk myszy = zakończ i odzyskaj 15% wyssanego zdrowia.",
                Synergy="Więź z Tiwaz: stoisz we własnym naładowanym kręgu Tiwaz → wrogowie w sferze Naudiz zwalniają o 30% (ciężcy i bossowie o 15%); 2 eitru na sekundę z puli kręgu podczas zaklęcia.",
                Bonds=new[] { new SynergyBond { PartnerIcon=11, Short="Tiwaz: w swoim naładowanym kręgu → wrogowie w sferze zwalniają o 30% · 2 eitru na sekundę z kręgu" } },
                PrefabToken="$item_runeofnaudiz", PrefabName="RuneOfNaudiz",
                StatsId = MagiaRuneId.Naudiz,
            },
            // 18 ᛚ — Laguz
            new RuneCard {
                Glyph="ᛚ", Name="Runa Wody — Laguz", ShortName="Laguz", IconIndex=18,
                OneLiner="Znak na wodzie albo na dachu: wiatr pcha łódź do przodu, morze jest spokojniejsze, a deszcz w kręgu nie niszczy drewna.",
                LoreNordic="Laguz to woda, która niesie i która osłania. Nie jest falą do walki. Jest oddechem morza ułożonym wokół łodzi i dachem z mgły nad domem.",
                HowItWorks="Wybierz Laguz w Księdze i weź księgę do ręki. Trzymaj lewy przycisk: przy ziemi przed tobą stoi fala i rośnie. Grzbiet się przetacza, ogon znika. Krótkie puszczenie odpycha o 6 metrów, pełne o 12. Bierze od 15 do 27 eitru. Dźwięk fali jest cichszy. Nie ma strumienia. Naciśnij E w trakcie, wyceluj w pokład, wodę, ziemię albo dach i puść: powstaje znak. Wokół niego widać spiralę. Gdy patrzysz na znak, obszar lekko mgli się — to cienka bariera, nie ściana. Na łodzi wiatr układa się zgodnie z jej ruchem, morze przy niej jest spokojniejsze, a łódź płynie nieco szybciej. Burza w tej kopule kosztuje więcej eitru. Na lądzie i na budynkach deszcz w kręgu nie niszczy drewna i nie moczy tego, co stoi w środku. Patrząc na znak: E dolewa eitr, prawy przycisk myszy łamie znak. Znak stoi najwyżej 15 minut i sam traci eitr; im gorsza pogoda, tym szybciej. Zwykłe stwory w kręgu idą prosto w morze, nie wzdłuż brzegu, także gdy woda jest za jasną linią, do około 96 metrów. Woda musi mieć co najmniej 2,5 metra głębokości. Kałuża i mokry piasek nie wystarczają. Bossowie i największe stwory zostają. Kółko myszy ustawia wielkość. Prawy przycisk myszy, patrząc na znak, trzeba trzymać 1,5 sekundy, aby go zdjąć. Znak postawiony na łodzi płynie razem z nią (u wszystkich graczy). Łódź w znaku jest pchana tylko wtedy, gdy płynie (ustawienie inne niż Stop). Wiatrak w znaku (przy ponad 1 eitru) ma pełną moc niezależnie od wiatru; mielący wiatrak kosztuje 0,1 eitru na sekundę, po nieobecności nadrabia najwyżej 60 sekund pełną mocą. Lodowe cięcie rani po drodze drzewa, krzaki i gniazda.",
                Synergy="Bez więzi.", Bonds=new SynergyBond[0], StatsId=MagiaRuneId.Laguz,
                PrefabToken="$item_runeoflaguz", PrefabName="RuneOfLaguz",
                ControlsE="Sterowanie: lewy przycisk myszy ładuj i puść = lodowe cięcie (mróz, odepchnięcie 6–12 metrów). E w trakcie ładowania = znak wody; kółko myszy = wielkość kręgu. Celownik na znaku: E = dolej eitru, prawy przycisk myszy przytrzymaj 1,5 sekundy = zdejmij znak.",
            },
            // 19 ᛜ — Ingwaz
            new RuneCard {
                Glyph="ᛜ", Name="Runa Domu — Ingwaz", ShortName="Ingwaz", IconIndex=19,
                OneLiner="Znak warsztatu: sam łata budowlę, trzyma dom bez belek i daje darmowe zwykłe drewno i kamień (także bez kamieniarza).",
                LoreNordic="Ingwaz to ziarno domu. Nie stawia ścian za ciebie. Trzyma je, kiedy dopiero układasz dach nad pustką.",
                HowItWorks="Wybierz Ingwaz w Księdze i weź księgę do ręki. Wyceluj w dowolną powierzchnię, przytrzymaj lewy przycisk myszy, w trakcie naciśnij E i puść: powstaje znak (od 0.40.78 jak krąg każdej runy; sam lewy przycisk bez E nic nie stawia). Przy znaku widać samą runę i małą brązową klatkę z kwadratów, która lekko się kołysze. Wokół jest koło na ziemi, wysokie jak dom, więc na stoku ściana pod znakiem też wchodzi. Zaczyna się od najmniejszego i rośnie kółkiem. W środku jest tak, jakby stał warsztat, także gdy pula jest pusta. To szybko płonąca słoma: każda funkcja płaci z puli znaku. Kawałki, które kosztują tylko zwykłe drewno albo kamień, nic nie kosztują, a pula płaci ćwierć za każdą sztukę. Takie kawałki nie oddają drewna ani kamienia przy rozbiórce, a poza zasięgiem działającego znaku powoli niszczeją, więc trzeba je łatać młotkiem albo pulą znaku. Dom nie spada, nawet gdy nie ma belek ani słupów, a pula płaci za każdy podtrzymany kawałek. Ciosy w konstrukcję są o połowę słabsze. Komfort w środku rośnie o 1 i nic nie kosztuje: pula płaci tylko za pracę (łatanie według naprawionej wytrzymałości, darmowy materiał, podtrzymanie). Gdy puli brakuje, najpierw gaśnie komfort, potem naprawa i darmowy materiał, na końcu podtrzymanie. Czerwona granica i napis na dole ostrzegają, a po 10 sekundach z pustą pulą dom bez belek może runąć. E dolewa eitr do puli. Kółko myszy ustawia wielkość. Gdy patrzysz na znak, na ziemi widać wyraźne koło granicy i od razu ile eitru jest w środku, bez dolewania. Patrząc na znak, przytrzymaj prawy przycisk myszy przez 1,5 sekundy, aby go zdjąć. Działa także, gdy w księdze wybrana jest inna runa.",
                Synergy="Bez więzi.", Bonds=new SynergyBond[0], StatsId=MagiaRuneId.Ingwaz,
                PrefabToken="$item_runeofingwaz", PrefabName="RuneOfIngwaz",
                ControlsE="Sterowanie: lewy przycisk myszy przytrzymaj, naciśnij E i puść = postaw znak. Kółko myszy = wielkość. Celownik na znaku: E = dolej eitru, prawy przycisk myszy przytrzymaj 1,5 sekundy = zdejmij znak (także przy innej runie).",
            },
            // 20 ᛞ — Dagaz
            new RuneCard {
                Glyph="ᛞ", Name="Runa Świtu — Dagaz", ShortName="Dagaz", IconIndex=20,
                OneLiner="Krąg przejrzystości: rozsuwa mgłę i dym oraz osłabia trujące obłoki.",
                LoreNordic="Dagaz to przełom dnia. Nie leczy ciała. Otwiera powietrze, żeby było widać drogę.",
                HowItWorks="Wybierz Dagaz w Księdze i weź księgę do ręki. Puść lewy przycisk: oczyszczenie leci w celownik. Zdejmuje zatrucie i inne złe skutki z ciebie i z sojusznika, w którego trafi. Na oczyszczonej osobie błyska światło pomocy z gry. Krótkie E na innym graczu (do 3 m) oczyszcza go z tych samych złych skutków. Podłoga zostawia małe miejsce, które robi to samo. Naciśnij E w trakcie, żeby postawić bańkę. Wyceluj w ziemię, dach albo inną powierzchnię i puść z E: powstaje krąg.  Zaczyna się od najmniejszego. Kółko w górę powiększa, w dół zmniejsza, także na już stojącym znaku, gdy Dagaz jest wybrane i patrzysz na znak. W środku widać jasny znak ᛞ i blade koło świtu. Mgła się rozsuwa, dym rzednie, a trujący obłok słabnie. Spokojne miejsce zużywa mało eitru. Gęsta mgła, dym albo obłok zużywają więcej. Patrząc na znak, E dolewa eitr i raz odpycha to, co akurat wisi w środku. Krąg stoi najwyżej 15 minut. Pusty znak znika. Prawy przycisk myszy na znaku trzeba trzymać 1,5 sekundy, aby go zdjąć. Działa także, gdy w księdze wybrana jest inna runa. Prawy przycisk w trakcie stawiania tylko przerywa stawianie.",
                Synergy="Bez więzi. Berkano zostaje przy postaciach, Dagaz przy powietrzu.", Bonds=new SynergyBond[0], StatsId=MagiaRuneId.Dagaz,
                PrefabToken="$item_runeofdagaz", PrefabName="RuneOfDagaz",
                ControlsE="Sterowanie: lewy przycisk myszy ładuj i puść = pocisk oczyszczenia (zdejmuje złe skutki z ciebie i trafionego sojusznika). E w trakcie ładowania = krąg przejrzystości; kółko myszy = wielkość. Celownik na znaku: E = dolej eitru i odepchnij obłok, prawy przycisk myszy przytrzymaj 1,5 sekundy = zdejmij znak.",
            },
            // 21 ᚷ — Gebo
            new RuneCard {
                Glyph="ᚷ", Name="Runa Daru — Gebo", ShortName="Gebo", IconIndex=21,
                OneLiner="Magazyn eitru. Biorca przyjmuje, Dawca oddaje. Złamanie oddaje cały zapas naraz.",
                LoreNordic="Gebo to dar i wymiana. Jeden znak trzyma zapas. Forma mówi, w którą stronę płynie eitr.",
                HowItWorks="Wybierz Gebo w Księdze i weź księgę do ręki. Przytrzymaj lewy przycisk myszy, w trakcie naciśnij E i puść, aby postawić znak (od 0.40.78). Zaczyna od najmniejszego. Kółko myszy zawsze ustawia wielkość, przy stawianiu i na stojącym znaku. Krótkie naciśnięcie E na znaku przełącza Biorcę i Dawcę; krótkie E bez ładowania i bez znaku pod celownikiem wybiera formę następnego znaku. Pula zostaje, także po odejściu i po wczytaniu świata. Przytrzymane E przelewa: Biorca zabiera eitr od ciebie do magazynu, Dawca oddaje magazyn tobie. Na znaku widać słowo i krzyż ᚷ. Pusty znak zostaje, aż go złamiesz. Prawy przycisk na znaku trzeba trzymać 1,5 sekundy. W trakcie widać, ile eitru naprawdę wróci. Nadmiar ponad twój zapas przepada. Prawy przycisk w trakcie stawiania tylko przerywa stawianie. Dawca dorzuca eitr własnym znakom w zasięgu, gdy ich pula spadnie poniżej 40, najpierw najbardziej pustym. Biorca osłabia cios w gracza albo sojusznika stojącego w zasięgu i zamienia pochłoniętą część na eitr. Pełny Biorca przestaje pochłaniać.",
                Synergy="Bez więzi.", Bonds=new SynergyBond[0], StatsId=MagiaRuneId.Gebo,
                PrefabToken="$item_runeofgebo", PrefabName="RuneOfGebo",
                ControlsE="Sterowanie: lewy przycisk przytrzymaj, naciśnij E i puść = postaw. Kółko = wielkość. Krótkie E na znaku = Biorca albo Dawca (bez znaku: forma następnego). Przytrzymane E = przelew. Prawy przycisk 1,5 sekundy = złam i odbierz zapas.",
            },
            // 22 ᛖ — Ehwaz
            new RuneCard {
                Glyph="ᛖ", Name="Runa Więzi — Ehwaz", ShortName="Ehwaz", IconIndex=22,
                OneLiner="Przejmujesz stworzenie na czas. Idzie za tobą i walczy, póki starcza eitru.",
                LoreNordic="Ehwaz to koń i wspólna droga. Runa nie oswaja na zawsze. Trzyma cudzą wolę, póki mag ją karmi.",
                HowItWorks="Wybierz Ehwaz w Księdze i weź księgę do ręki. Wyceluj w stworzenie, nie obok, i przytrzymaj lewy przycisk myszy. Eitr schodzi w trakcie. Między tobą a stworzeniem jest sznur, więc zejście z celownika nie przerywa. Przerywa puszczenie, prawy przycisk albo oddalenie ponad 12 metrów. Wydany eitr nie wraca. Po przejęciu stworzenie jest słabsze, idzie za tobą, a nad nim widać znak ᛖ. Celownik na wrogu i E: Do ataku! Celownik na swoim stworzeniu i prawy przycisk przez 1,5 sekundy: uwolnienie. Troll się nie poddaje. Każde stworzenie trzyma rezerwę eitru i co chwilę losuje opór od 1 do 3 eitru na sekundę. Gdy eitr się skończy, masz 3 sekundy. Potem więź pęka. Dostajesz 10 procent bazowego zdrowia najsilniejszego przejętego gatunku. Gwiazdki tego nie zwiększają i premie się nie sumują. Spokój dziczy daje dziś noszony amulet Wunjo, nie Ehwaz.",
                Synergy="Bez nowej więzi. Kenaz i Thurisaz traktują przejęte stworzenie jak sojusznika.", Bonds=new SynergyBond[0], StatsId=MagiaRuneId.Ehwaz,
                PrefabToken="$item_runeofehwaz", PrefabName="RuneOfEhwaz",
                ControlsE="Sterowanie: lewy przycisk przytrzymaj na stworzeniu = przejęcie. Sznur trzyma cel bez celownika. E na wrogu = Do ataku! Prawy przycisk 1,5 sekundy na swoim stworzeniu = uwolnij. 0.36.131: kliknięcie lewym przyciskiem myszy bez stworzenia pod celownikiem = odstraszenie: wrogowie, dzikie stworzenia i zbuntowane oswojone w promieniu 6 m uciekają przez 4 s (8 eitru, 2 ładunki co 8 s). Gracze i wierne oswojone bez zmian.",
            },
            // 23 ᛈ — Pertho
            new RuneCard {
                Glyph="ᛈ", Name="Runa Powrotu — Pertho", ShortName="Pertho", IconIndex=23,
                OneLiner="Jedno zabezpieczenie. Albo przeżyjesz cios na miejscu, albo wrócisz do swojego znaku. Postawiony znak stale obciąża przepływ.",
                LoreNordic="Pertho to los i powrót. Runa trzyma jedną szansę. Gdy jej użyjesz, trzeba szykować ją od nowa.",
                HowItWorks="Wybierz Pertho w Księdze i weź księgę do ręki. Na ekranie widać obie formy. Kółko wybiera reanimację albo odrodzenie. Reanimacja: przytrzymaj lewy przycisk. Zamyka 150 eitru i zajmuje 150 pojemności. Śmiertelny cios zostawia cię przy 1 zdrowia, na miejscu, z rzeczami. Przez 5 sekund nic cię nie rani i zdrowie wraca po 15 na sekundę. Potem, do 15 sekund od ciosu, część obrażeń jest słabsza. Odrodzenie: lewy przycisk stawia pusty znak za 10 eitru. Przytrzymaj E na znaku, żeby wlać eitr z paska, aż będzie 700. Krótkie E na pełnym znaku ustawia punkt powrotu. Śmierć zabiera rzeczy jak zwykle i stawia cię przy znaku. Znak pęka, a 700 przepada. Jedno zabezpieczenie naraz. Prawy przycisk przez 1,5 sekundy zdejmuje reanimację albo łamie znak. Niewykorzystane 150 wraca, ile zmieści pasek. Zapas znaku przy złamaniu przepada. Łut szczęścia: dopóki Reanimacja czeka gotowa, ciosy stworów i graczy (wręcz i pociski) mogą chybić albo trafić słabiej. Najpierw los decyduje o uniku, a gdy go nie ma, o słabszym ciosie. Upadek, ogień, trucizna, tonięcie, mróz i dym działają jak zwykle. Szanse rosną z nasyceniem: nasycenie rośnie, dopóki Reanimacja czeka, i jest pełne po 5 minutach. Ratunek albo zdjęcie Reanimacji zeruje nasycenie. Przy uniku nad głową pojawia się napis „Unik!”.",
                Synergy="Bez więzi. Znak napełniasz z własnego paska.", Bonds=new SynergyBond[0], StatsId=MagiaRuneId.Pertho,
                PrefabToken="$item_runeofpertho", PrefabName="RuneOfPertho",
                ControlsE="Sterowanie: kółko = reanimacja albo odrodzenie. Lewy przycisk = przygotuj. E na znaku = wlej z paska, krótkie E na pełnym = ustaw powrót. Prawy przycisk 1,5 sekundy = zdejmij.",
                LevelLines = PerthoStepLines(),
            },
        };

        /// <summary>
        /// Four page tab names. Every one of them also appears in BookSections, in the same
        /// relative order but at other indices, so "Statystyki" is index 3 here and index 7 there.
        /// Code that switches between the two arrays has to map by name or by its own table,
        /// because the positions do not match.
        /// </summary>
        static readonly string[] TabNames = { "Opis", "Wartości", "Więzi", "Statystyki" };

        // ── Główne zakładki Grimuara ──────────────────────────────────
        internal static readonly string[] MainTabNames =
            { "Runy", "Bindruny", "Amulety", "Zbroje i Bronie", "Słupy", "Eitr", "Samouczek",
              "Grafika", "Świat", "Funkcje" };

        // ── Samouczek · paleta ──
        static readonly Color TutGold = new Color(0.84705883f, 0.7529412f, 0.44705883f, 1f);
        /// <summary>
        /// Same channel values as Cream in the main palette, declared separately so the tutorial
        /// tone can be changed without touching the book.
        /// </summary>
        static readonly Color TutCream = new Color(0.9647059f, 0.9529412f, 0.91764706f, 1f);
        /// <summary>
        /// Identical to SilverDim in value, kept as its own field.
        /// </summary>
        static readonly Color TutMute = new Color(0.47843137f, 0.50980395f, 0.5568628f, 1f);
        /// <summary>
        /// Identical to Silver in value, kept as its own field.
        /// </summary>
        static readonly Color TutSilver = new Color(0.72156864f, 0.74509805f, 0.78431374f, 1f);
        /// <summary>
        /// Edge tone with no counterpart in the main palette; each channel is lighter than Graphite
        /// and darker than BtnHover.
        /// </summary>
        static readonly Color TutEdge = new Color(0.27450982f, 0.29803923f, 0.3372549f, 1f);
        /// <summary>
        /// Box edge tone with a warm cast, red above green above blue. It is darker in every
        /// channel than TutGold, and no main palette colour carries these values.
        /// </summary>
        static readonly Color TutBoxEdge = new Color(0.5882353f, 0.5254902f, 0.3137255f, 1f);
        /// <summary>
        /// Top colour of the board, with the same values as Graphite. It is paired with
        /// TutBoardBot, which is darker in every channel, giving a top-to-bottom darkening when
        /// both are used for one surface.
        /// </summary>
        static readonly Color TutBoardTop = new Color(0.18039216f, 0.19607843f, 0.22745098f, 1f);
        /// <summary>
        /// Bottom colour of the board, darker than TutBoardTop by about 0.016 per channel.
        /// </summary>
        static readonly Color TutBoardBot = new Color(0.16470589f, 0.18039216f, 0.20784314f, 1f);
        /// <summary>
        /// Top colour of the illustration, with the same values as Panel; each channel is darker
        /// than the board colours above it.
        /// </summary>
        static readonly Color TutIllTop = new Color(0.08627451f, 0.09411765f, 0.10980392f, 1f);
        /// <summary>
        /// Bottom colour of the illustration, a little darker than TutIllTop in every channel, the
        /// same top-lighter pattern as the board pair.
        /// </summary>
        static readonly Color TutIllBot = new Color(0.07058824f, 0.078431375f, 0.09019608f, 1f);
        /// <summary>
        /// Same channel values as GraphiteDeep in the main palette, declared separately.
        /// </summary>
        static readonly Color TutDeep = new Color(0.13333334f, 0.14117648f, 0.15686275f, 1f);
        /// <summary>
        /// The only colour in this file with alpha below 1. At 0.85, standard alpha blending lets
        /// 15% of what lies underneath show through, unlike every other colour here, which fully
        /// covers what it is drawn over.
        /// </summary>
        static readonly Color TutShadow = new Color(0.047f, 0.05f, 0.058f, 0.85f);
        /// <summary>
        /// Tutorial eitr colour; its channels (0.62, 0.4, 0.9) differ from EitrGreen, so the
        /// tutorial and the main book use two different eitr colours, and changing one does not
        /// change the other.
        /// </summary>
        static readonly Color TutEitr = new Color(0.62f, 0.4f, 0.9f, 1f);
        /// <summary>
        /// Same values as BtnFill; a separate field, so a button colour change in the book does not
        /// reach the tutorial keys.
        /// </summary>
        static readonly Color TutKeyFill = new Color(0.22745098f, 0.24705882f, 0.28235295f, 1f);
        /// <summary>
        /// Same values as BtnHover and brighter than TutKeyFill in every channel, so a key drawn
        /// with both has a lighter top than its fill.
        /// </summary>
        static readonly Color TutKeyTop = new Color(0.2901961f, 0.31764707f, 0.36078432f, 1f);
        /// <summary>
        /// Six font sizes from largest to smallest, stepping down by 2 from 30 to 20. Because the
        /// array is readonly only as a reference, its elements can still be overwritten in place,
        /// and any change is seen by every user of the array.
        /// </summary>
        static readonly float[] TutFontSteps = new float[] { 30f, 28f, 26f, 24f, 22f, 20f };

        /// <summary>
        /// Third field holding the same cream values as Cream and TutCream. Each of the three has
        /// to be edited on its own for the tones to stay matched.
        /// </summary>
        static readonly Color TutInnerColor = new Color(0.9647059f, 0.9529412f, 0.91764706f, 1f);
        /// <summary>
        /// Seven fixed points, x from -0.5 to 0.5 and y from -0.4 to 0.35, so all of them lie
        /// within half a unit of the origin. The array is shared by every instance, and readonly
        /// guards only the reference, so writing to an element changes the shape for every later
        /// reader.
        /// </summary>
        static readonly Vector2[] s_tutScribble = new Vector2[]
        {
            new Vector2(-0.5f, 0.2f), new Vector2(-0.25f, -0.35f),
            new Vector2(0f, 0.3f), new Vector2(0.2f, -0.4f),
            new Vector2(0.5f, 0.1f), new Vector2(0.3f, 0.35f),
            new Vector2(0.1f, 0.05f)
        };

        /// <summary>
        /// One list shared across all instances and calls, created with room for 64 points so that
        /// filling it up to 64 needs no reallocation. Because it is shared, whatever fills it has
        /// to finish reading it before another fill clears or reuses it; two overlapping uses would
        /// see each other's points.
        /// </summary>
        static readonly List<Vector2> s_tutPts = new List<Vector2>(64);
        /// <summary>
        /// Starts empty and holds at most one float array per GlyphKind, since a dictionary allows
        /// no duplicate keys. Any entry appears only once some code adds it, so a lookup before
        /// that finds nothing. The dictionary is shared by every instance.
        /// </summary>
        static readonly Dictionary<GlyphKind, float[]> s_tutOutline =
            new Dictionary<GlyphKind, float[]>();

        /// <summary>
        /// Built once by BuildWhere during static initialisation of GrimuarUI, then shared by every
        /// instance. Static initialisers in one file run in textual order, so anything declared
        /// after this line is still at its default while BuildWhere runs; the same holds for
        /// MannazStepLines and PerthoStepLines, which run while Cards is built and before TabNames
        /// and the tutorial palette. How these compare with initialisers in the other partial files
        /// is not defined by the language, so none of these methods can rely on fields declared in
        /// another part being ready.
        /// </summary>
        static readonly Dictionary<MagiaRuneId, WhereDef> s_where = BuildWhere();

        // ── markup tekstu runy → TMP RichText ────
        static readonly Regex s_tok = new Regex(
            @"\{(c|p):([A-Za-z0-9_]+)\}|\{(hr|pr|g|gp|pl|ps|eb|mr0|mr1)\}",
            RegexOptions.Compiled);
    }
}
