/*
 * Static, type-level tables that the rune book window reads: the two rows of book tabs and the
 * MainTab each one opens, section captions, the order runes are listed in, the colour palettes,
 * one RuneCard of display text per rune, and the tutorial drawing data and caches. Almost every
 * field is static readonly and is built once when GrimuarUI is first touched, so all instances
 * share the same arrays. Several arrays only work as index-aligned pairs: a label and its tab, or
 * a long and short section caption. Editing one side without the other shifts every later pairing.
 * Cards, BookOrder and GlyphColors each hold 24 entries, but Cards and BookOrder list the runes in
 * different orders.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Jotunn.GUI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Captions for the main row of book tabs, paired by index with BookMainTabs, so both
        /// arrays must keep the same length and order. Example: index 3 shows "Pomoc" and opens
        /// MainTab.Samouczek, while MainTabNames spells that tab "Samouczek". The caption a player
        /// sees here is therefore not the same string as the entry in MainTabNames.
        /// </summary>
        private static readonly string[] BookMainLabels = new[] { "Runy", "Bindruny", "Drzewka", "Pomoc", "Dziennik" };
        /// <summary>
        /// Targets for the five captions in BookMainLabels, taken by position: index 0 opens
        /// MainTab.Runy and index 4 opens MainTab.Dziennik. None of these values appears in
        /// BookSettingsTabs, so each tab belongs to only one of the two rows.
        /// </summary>
        private static readonly MainTab[] BookMainTabs = new[] { MainTab.Runy, MainTab.Bindruny, MainTab.Drzewka, MainTab.Samouczek, MainTab.Dziennik };
        /// <summary>
        /// Second row of book tabs, four entries paired by index with BookSettingsLabels. Inserting
        /// a tab here without inserting its caption at the same position makes every later caption
        /// open the wrong tab.
        /// </summary>
        private static readonly MainTab[] BookSettingsTabs = new[] { MainTab.Grafika, MainTab.Funkcje, MainTab.Eitr, MainTab.Swiat };
        private static readonly string[] BookSettingsLabels = new[] { "Grafika", "Funkcje moda", "Przep\u0142yw", "\u015awiat" };
        /// <summary>
        /// Full section captions for a rune page, eight entries, paired by index with the shorter
        /// captions in BookTabShort. Both arrays must stay at eight and in the same order. Entry 3
        /// in one array is the long or short form of entry 3 in the other. TabNames repeats four of
        /// these strings, the ones at positions 0, 5, 6 and 7, in the same spelling.
        /// </summary>
        private static readonly string[] BookSections = new[]
        {
            "Opis", "Pocisk / LPM", "K\u0105g / E", "Zaklinanie", "S\u0142up",
            "Warto\u015bci", "Wi\u0119zi", "Statystyki"
        };
        /// <summary>
        /// Order in which runes are listed in the book, 24 ids. It holds the same 24 ids as the
        /// StatsId values across Cards, each once, but not in the same order. For example,
        /// BookOrder[1] is Kenaz while Cards[1] is the Wunjo card, and Kenaz's card sits at index
        /// 8. A position in this array therefore cannot be used as an index into Cards. Matching
        /// has to go through StatsId. Adding a rune means adding its id here as well as a card.
        /// </summary>
        private static readonly MagiaRuneId[] BookOrder = new[]
        {
            MagiaRuneId.Light, MagiaRuneId.Kenaz, MagiaRuneId.Fehu, MagiaRuneId.Uruz,
            MagiaRuneId.Berkano, MagiaRuneId.Wunjo, MagiaRuneId.Isaz, MagiaRuneId.Mannaz,
            MagiaRuneId.Tiwaz, MagiaRuneId.Jeran, MagiaRuneId.Dance, MagiaRuneId.Thurisaz,
            MagiaRuneId.Algiz, MagiaRuneId.Shelter, MagiaRuneId.Ingwaz, MagiaRuneId.Ehwaz,
            MagiaRuneId.Naudiz, MagiaRuneId.Eihwaz, MagiaRuneId.Raidho, MagiaRuneId.Laguz,
            MagiaRuneId.Gebo, MagiaRuneId.Ansuz, MagiaRuneId.Dagaz, MagiaRuneId.Pertho
        };
        /// <summary>
        /// Short forms of BookSections, position for position. Both start with the same caption and
        /// end with the same caption. The middle entries are abbreviations, for example position 1
        /// shortens the entry for the projectile section. Keep the length at eight together with
        /// BookSections.
        /// </summary>
        private static readonly string[] BookTabShort = new[]
        {
            "Opis", "LPM", "K\u0105g", "Zakl\u0119cia", "S\u0142up", "Warto\u015bci", "Wi\u0119zi", "Statystyki"
        };

        /// <summary>
        /// Darkest shade in the main palette, fully opaque because alpha is 1, with each channel at
        /// 0.05 or below.
        /// </summary>
        private static readonly Color Veil = new Color(0.04f, 0.045f, 0.05f, 1f);
        /// <summary>
        /// Dark panel background. Each channel is lower than GraphiteDeep's and higher than Veil's,
        /// which puts it second darkest in this palette. TutIllTop holds the same four values.
        /// </summary>
        private static readonly Color Panel = new Color(0.08627451f, 0.09411765f, 0.10980392f, 1f);
        /// <summary>
        /// Mid-dark grey. Its channel values are repeated exactly in TutBoardTop, so changing one
        /// does not change the other.
        /// </summary>
        private static readonly Color Graphite = new Color(0.18039216f, 0.19607843f, 0.22745098f, 1f);
        /// <summary>
        /// Sits between Panel and Graphite in every channel (red 0.133 against 0.086 and 0.180).
        /// TutDeep repeats these exact values.
        /// </summary>
        private static readonly Color GraphiteDeep = new Color(0.13333334f, 0.14117648f, 0.15686275f, 1f);
        /// <summary>
        /// A step lighter than Graphite in each channel (red 0.2 against about 0.180). This keeps a
        /// selected element just distinguishable from the plain graphite around it.
        /// </summary>
        private static readonly Color GraphiteSel = new Color(0.2f, 0.21568628f, 0.24313726f, 1f);
        /// <summary>
        /// Light grey text colour, also repeated exactly in TutSilver. Blue is the largest channel,
        /// giving a slight cool cast.
        /// </summary>
        private static readonly Color Silver = new Color(0.72156864f, 0.74509805f, 0.78431374f, 1f);
        /// <summary>
        /// Dimmer companion to Silver, with every channel lower by roughly 0.23. TutMute holds the
        /// same values.
        /// </summary>
        private static readonly Color SilverDim = new Color(0.47843137f, 0.50980395f, 0.5568628f, 1f);
        /// <summary>
        /// Near-white warm colour, with all channels above 0.9 and red the highest. The same values
        /// appear twice more, in TutCream and TutInnerColor.
        /// </summary>
        private static readonly Color Cream = new Color(0.9647059f, 0.9529412f, 0.91764706f, 1f);
        /// <summary>
        /// Muted gold, with red above green and green well above blue. TutGold repeats it exactly,
        /// so the book and the tutorial share the hue only as long as both literals stay equal.
        /// </summary>
        private static readonly Color GoldSoft = new Color(0.84705883f, 0.7529412f, 0.44705883f, 1f);
        /// <summary>
        /// Green-dominant colour, with green at 0.83 against 0.56 red. It is not the same value as
        /// TutEitr further down, which has blue as its largest channel. The two colours with "Eitr"
        /// in their names therefore differ.
        /// </summary>
        private static readonly Color EitrGreen = new Color(0.56078434f, 0.83137256f, 0.5411765f, 1f);
        /// <summary>
        /// Resting fill for plain buttons. TutKeyFill repeats the same values.
        /// </summary>
        private static readonly Color BtnFill = new Color(0.22745098f, 0.24705882f, 0.28235295f, 1f);
        /// <summary>
        /// Hover state for BtnFill. Each channel is about 0.06 to 0.08 higher, so the button
        /// brightens without changing hue. TutKeyTop holds the same values.
        /// </summary>
        private static readonly Color BtnHover = new Color(0.2901961f, 0.31764707f, 0.36078432f, 1f);
        /// <summary>
        /// Resting fill for highlighted buttons. Red is above green and green above blue, a warm
        /// brown set apart from the grey BtnFill.
        /// </summary>
        private static readonly Color AccentFill = new Color(0.2901961f, 0.25882354f, 0.18039216f, 1f);
        /// <summary>
        /// Hover state for AccentFill. Each channel rises by about 0.03 to 0.07 while the red,
        /// green, blue ordering is kept.
        /// </summary>
        private static readonly Color AccentHover = new Color(0.36078432f, 0.32156864f, 0.21176471f, 1f);

        /// <summary>
        /// Twenty-four colours, the same count as Cards and BookOrder. They use the three-argument
        /// Color constructor, so Unity sets alpha to 1 and every entry is opaque. No entry repeats
        /// another.
        /// </summary>
        private static readonly Color[] GlyphColors = new[]
        {
            new Color(0.85f, 0.75f, 0.45f), new Color(0.55f, 0.8f, 0.5f),
            new Color(0.55f, 0.7f, 0.9f), new Color(0.8f, 0.65f, 0.45f),
            new Color(0.35f, 0.62f, 0.95f), new Color(0.55f, 0.82f, 0.95f),
            new Color(0.55f, 0.9f, 0.45f), new Color(0.78f, 0.88f, 0.4f),
            new Color(0.95f, 0.55f, 0.25f), new Color(0.95f, 0.7f, 0.35f),
            new Color(0.95f, 0.6f, 0.3f), new Color(0.9f, 0.35f, 0.22f),
            new Color(0.75f, 0.7f, 1f), new Color(0.45f, 0.88f, 0.55f),
            new Color(0.55f, 0.8f, 1f), new Color(1f, 0.82f, 0.4f),
            new Color(0.95f, 0.48f, 0.32f), new Color(0.86f, 0.16f, 0.2f),
            new Color(0.35f, 0.72f, 0.85f), new Color(0.62f, 0.38f, 0.16f),
            new Color(0.96f, 0.86f, 0.55f), new Color(0.91f, 0.76f, 0.42f),
            new Color(0.72f, 0.78f, 0.42f), new Color(0.72f, 0.68f, 0.95f)
        };

        /// <summary>
        /// One RuneCard per rune, 24 in all, each with a distinct StatsId. IconIndex runs 0 to 23
        /// and equals the card's position in this array. SynergyBond.PartnerIcon stores the partner
        /// card's IconIndex: Sowilo's bond has PartnerIcon 6, and Cards[6] is Jeran, the name that
        /// opens the bond's Short text. Bonds are not always listed on both sides. Fehu lists Kenaz
        /// (8), but Kenaz lists only Othala and Thurisaz. Naudiz lists Tiwaz, but Tiwaz does not
        /// list Naudiz. Editing one card's bond leaves its partner unchanged.
        /// </summary>
        private static readonly RuneCard[] Cards = new[]
        {
            new RuneCard
            {
                // Each card fills LoreNordic from MagiaRuneLore.For called with the card's
                // ShortName. The Polish text after ?? is used only when that call returns null.
                // ShortName is not always the StatsId name: Sowilo pairs with Light, Hagalaz with
                // Dance, and Othala with Shelter. Optional fields vary between cards. Bonds is
                // null for Isaz and Mannaz and an empty array for Laguz, Ingwaz, Dagaz, Gebo,
                // Ehwaz and Pertho, so readers must accept both forms. Kenaz sets neither
                // HowItWorks nor ControlsE. Only Raidho sets Troubleshoot. Only Mannaz and Pertho
                // set LevelLines, through MannazStepLines and PerthoStepLines, which run during
                // static initialisation. Escaped characters and literal Polish letters in these
                // strings compile to the same text.
                Glyph = "\u16CA", Name = "Runa \u015awiat\u0142a \u2014 Sowilo", ShortName = "Sowilo",
                OneLiner = "Światło, które wysyłasz, niesiesz, zakotwiczasz i rozpraszasz.",
                LoreNordic = MagiaRuneLore.For("Sowilo", false) ?? "Sowilo jest run\u0105 s\u0142o\u0144ca. Runista skupia jej blask, aby prowadzi\u0142 przez ciemno\u015b\u0107, os\u0142ania\u0142 drog\u0119 i odbiera\u0142 wrogom wzrok. Rozszerzone \u015bwiat\u0142o odp\u0119dza s\u0142abe stworzenia.",
                HowItWorks = "Kliknięcie LPM wysyła pocisk światła. W trybie przepływu podstawowy pocisk korzysta z darmowego ładunku. Trafienie oślepia wroga, a światło pozostaje w miejscu trafienia. Świeci przez 60–90 sekund. Przytrzymanie LPM nasyca światło energią: kula towarzyszy graczowi, rośnie jej promień i czas. Puszczenie LPM wysyła ją naprzód. Naciśnij PPM podczas nasycania, a następnie puść LPM, aby zachować całą kulę przy sobie. Q dodaje odstraszanie. Przytrzymane Q + PPM rozwija stożek Redukcji przed graczem. Zasięg rośnie z trzymaniem, najwyżej 8 m (nie zasięg celowania runy). Trafione światła gasną proporcjonalnie do mocy: najsłabsze w około 2 sekundy, pełne w około 40 sekund. Poza stożkiem pozostają bez zmian. Przytrzymane E na wskazanej runie wlewa rzeczywiście przyznaną energię, przywraca jasność i powiększa zasięg do pełnej mocy; pełne światło nie pobiera energii. LPM + E nadal przygotowuje krąg na 8 minut. Kółko ustawia wysokość przy stawianiu oraz wskazanego własnego światła. Przytrzymane PPM gasi wyłącznie runę pod celownikiem. Kule z ręki nie liczą się do utrzymania Obiekty (0 Y/s); światła słupów osobno. Limit kul z configu (0 = bez limitu). Nowe efekty zaklinania oraz przeszkody świetlne są dalszym etapem.",
                Synergy = "Wi\u0119\u017a z Jeranem: ro\u015bliny w kr\u0119gu wzrostu o\u015bwietlone kul\u0105 rosn\u0105 \u00D71.15 (strop \u00D718).",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 6, Short = "Jeran: ro\u015bliny w \u015bwietle \u00D71.15 (strop \u00D718)" }
                },
                PrefabToken = "$item_runeoflight",
                PrefabName = "RuneOfLight",
                IconIndex = 0,
                ControlsE = "LPM: pocisk. Przytrzymaj LPM: nasycaj; pu\u015b\u0107: wy\u015blij. PPM podczas nasycania i puszczenie LPM: zatrzymaj przy sobie. Q: rozszerz. Q + PPM: Redukcja (do 8 m). E na kr\u0119gu: wlew energii. LPM + E: kr\u0105g 8 min. K\u00F3\u0142ko: wysoko\u015b\u0107. PPM na runie: zga\u015b.",
                StatsId = MagiaRuneId.Light
            },
            new RuneCard
            {
                Glyph = "\u16B9", Name = "Runa Oswajania \u2014 Wunjo", ShortName = "Wunjo",
                OneLiner = "Kr\u0105g spokoju wzywa jelenie i dziki; stoj\u0105c poza nim, nie p\u0142oszysz ich.",
                LoreNordic = MagiaRuneLore.For("Wunjo", false) ?? "Wunjo oznacza rado\u015b\u0107 i zgod\u0119 \u2014 spok\u00F3j, kt\u00F3ry \u0142\u0105czy, nie zniewala. Zwierz\u0119ta s\u0142ysz\u0105 jej wezwanie jak domowy ogie\u0144: wchodz\u0105 do kr\u0119gu i trac\u0105 strach. Poza glifem mo\u017cesz sta\u0107 bez p\u0142oszenia, p\u00F3ki ba\u0144ka trwa.",
                HowItWorks = "Wybierz Wunjo w Księdze Run. Trzymaj lewy przycisk: koło wokół ciebie rośnie. Puść: wycie spokoju na ten zasięg. Wrogowie w pobliżu puszczają pościg, a słabsi uciekają. Naciśnij E w trakcie trzymania, żeby postawić krąg. Przytrzymaj lewy przycisk myszy przy kręgu: krąg rośnie z czasem ładowania.  Kółko myszy podczas ładowania ustawia wielkość kręgu ręcznie (w górę większy, w dół mniejszy) i wtedy krąg przestaje rosnąć sam; koszt eitru zależy od wielkości. Puść przycisk, aby postawić glif. Zwierzęta wchodzą w krąg i uspokajają się. Patrząc na glif: E odnawia czas (do pełnego, za 60% kosztu podstawowego), ale krąg i tak znika najpóźniej 15 minut od postawienia — odnawianie tego nie przedłuża. Prawy przycisk myszy łamie krąg. Spokój dziczy: tylko gdy nosisz amulet Wunjo (włączony, z ładunkiem), dziki i niedźwiedzie (także niedźwiedź z gór) cię nie atakują. Księga, krąg ani słup Wunjo tego nie dają. Gdy ty albo twój oswojony lub przywołany stwór zaatakuje któreś z nich, to jedno zwierzę zachowuje się dalej normalnie. Niedźwiedź ludożerca poluje zawsze.",
                Synergy = "Wi\u0119\u017a z Jeranem: szybsze oswajanie \u00D71.5 i rozmna\u017canie \u00D71.25.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 6, Short = "Jeran: oswajanie \u00D71.5, rozmna\u017canie \u00D71.25" }
                },
                PrefabToken = "$item_runeofcalming",
                PrefabName = "RuneOfCalming",
                IconIndex = 1,
                ControlsE = "Sterowanie: lewy przycisk myszy \u0142aduj i pu\u015b\u0107 = wycie spokoju (wrogowie porzucaj\u0105 po\u015bcig, s\u0142absi uciekaj\u0105). E w trakcie \u0142adowania = kr\u0105g; k\u00F3\u0142ko myszy = wielko\u015b\u0107 kr\u0119gu. Celownik na glifie: E = odn\u00F3w czas (do pe\u0142nego, oko\u0142o 60% kosztu podstawowego), prawy przycisk myszy przytrzymaj 1,5 sekundy = z\u0142am kr\u0105g.",
                StatsId = MagiaRuneId.Wunjo
            },
            new RuneCard
            {
                Glyph = "\u16BA", Name = "Runa Dance Macabre \u2014 Hagalaz", ShortName = "Hagalaz",
                OneLiner = "Przywo\u0142uje nieumar\u0142ych sojusznik\u00F3w; ka\u017cde \u017cywe przywo\u0142anie zajmuje cz\u0119\u015b\u0107 eitru jako rezerw\u0119.",
                LoreNordic = MagiaRuneLore.For("Hagalaz", false) ?? "Hagalaz to grad — gwałtowna siła, która kruszy to, co stoi na drodze. Dance Macabre nie tworzy życia, lecz przywołuje cień ruchu: szkielety tańczą na rozkaz, póki rezerwa Eitru je trzyma. Siła jest surowa i droga.",
                HowItWorks = "Za\u0142\u00F3\u017c run\u0119 albo wybierz j\u0105 w Ksi\u0119dze Run. K\u00F3\u0142ko myszy wybiera rodzaj przywo\u0142ania. Przytrzymaj lewy przycisk myszy i pu\u015b\u0107, aby przywo\u0142a\u0107. Celownik na wrogu: E = Do ataku! Celownik na swoim przywo\u0142a\u0144cu: prawy przycisk myszy trzymany 1,5 sekundy go odsy\u0142a. Zdrowie i obra\u017cenia przywo\u0142a\u0144c\u00F3w s\u0105 ograniczone (oko\u0142o 35\u201360 na cios), a Berkano ich nie leczy. Ulv: jeden wilk na rzut, 120 eitru od razu (bez rezerwy i bez \u0142adowania), \u017cyje 75 s, ma 80 zdrowia, gryzie za 36.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 11, Short = "Tiwaz: w kr\u0119gu piecz\u0119ci \u2192 +10% obra\u017ce\u0144 +15% pr\u0119dko\u015b\u0107 do \u015bmierci" }
                },
                PrefabToken = "$item_runeofdancemacabre",
                PrefabName = "RuneOfDanceMacabre",
                IconIndex = 2,
                ControlsE = "Sterowanie: k\u00F3\u0142ko myszy = rodzaj przywo\u0142ania. Lewy przycisk myszy \u0142aduj i pu\u015b\u0107 = przywo\u0142aj. Celownik na wrogu: E = rozkaz Do ataku! Celownik na swoim przywo\u0142a\u0144cu: prawy przycisk myszy przytrzymaj 1,5 sekundy = ode\u015blij. 0.36.130: kr\u00F3tkie klikni\u0119cie lewym przyciskiem myszy = rzut ko\u015bci\u0105 (prosto w celownik, 20/28/38/50 obra\u017ce\u0144 + 1\u20132,5% zdrowia celu, 8 eitru, 3 \u0142adunki co 3 s); przywo\u0142anie zaczyna si\u0119 po 0,25 s przytrzymania.",
                StatsId = MagiaRuneId.Dance
            },
            new RuneCard
            {
                Glyph = "\u16DF", Name = "Runa Schronienia \u2014 Othala", ShortName = "Othala",
                OneLiner = "Ba\u0144ka o promieniu 3\u20134 metr\u00F3w (w s\u0142upie do 6): sucho, ochrona przed ch\u0142odem i mrozem, komfort, szybsze odnawianie si\u0142; wrogowie porzucaj\u0105 po\u015bcig, a wr\u00F3g ani dzikie zwierz\u0119 nie wejdzie do sfery (Ty i sojusznicy przechodzicie).",
                LoreNordic = MagiaRuneLore.For("Othala", false) ?? "Othala to dziedzictwo i dom \u2014 miejsce, kt\u00F3re nale\u017cy do swoich. Ba\u0144ka schronienia jest ma\u0142ym ojcowizn\u0105 na obcej ziemi: sucho, ciep\u0142o, spok\u00F3j. Wrogowie trac\u0105 trop; po wyj\u015bciu cia\u0142o jeszcze chwil\u0119 pami\u0119ta bezpiecze\u0144stwo.",
                HowItWorks = "Załóż runę albo wybierz ją w Księdze Run. Trzymaj lewy przycisk: osłona stoi na tobie w stałej odległości, około półtora metra, przejrzysta, z cienkimi liniami. Po puszczeniu gaśnie przez około 4 sekundy i nie bierze już eitru. Cios i wrogi pocisk zatrzymują się na niej i nie dochodzą do ciała. To nie jest odporność jak przy Uruz. Twoje strzały i strzały sojuszników przechodzą, także ze środka na zewnątrz. Każdy zatrzymany cios i pocisk kosztuje 2 i 0,1 za każdy punkt obrażeń; gdy nie starcza, osłona pęka i cios przechodzi. Naciśnij E w trakcie, aby postawić bańkę. Przy bańce kółko ustawia wielkość. Kółko myszy podczas ładowania ustawia wielkość: w górę większa, w dół mniejsza. Po pierwszym ząbku bańka przestaje rosnąć sama. W środku (3–4 metry, w słupie do 6): sucho, ochrona przed pogodą, komfort i szybsze odnawianie sił. Wrogowie nie gubią celu: bańka zatrzymuje ich ciosy w graczy w środku, a każdy cios skraca ją o 2 sekundy i 0,1 sekundy za każdy punkt obrażeń. W bańce można budować, a ze środka można strzelać i atakować na zewnątrz. Po wyjściu zostaje około 5 sekund komfortu, bez żadnej kary. W bańce nikt nie przywoła chowańca Algiz ani sługi Hagalaz. Patrząc na glif: E odnawia czas (pełne odnowienie kosztuje około 120% ceny postawienia bańki), ale bańka i tak znika najpóźniej 15 minut od postawienia — odnawianie tego nie przedłuża. Prawy przycisk myszy łamie bańkę.",
                Synergy = "Wi\u0119\u017a z Kenazem: ciep\u0142o kosztuje 1 eitru na sekund\u0119 zamiast 2. Z Berkano: leczenie w ba\u0144ce zu\u017cywa o 25% mniej eitru.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 8, Short = "Kenaz: ciep\u0142o 1 eitru na sekund\u0119 zamiast 2" },
                    new SynergyBond { PartnerIcon = 4, Short = "Berkano: leczenie \u221225% eitru w ba\u0144ce" }
                },
                PrefabToken = "$item_runeofshelter",
                PrefabName = "RuneOfShelter",
                IconIndex = 3,
                ControlsE = "Sterowanie: lewy przycisk myszy trzymaj = os\u0142ona na tobie (zatrzymuje ciosy i pociski). E w trakcie \u0142adowania = ba\u0144ka; k\u00F3\u0142ko myszy = wielko\u015b\u0107. Celownik na glifie: E = odn\u00F3w czas (pe\u0142ne odnowienie oko\u0142o 120% ceny ba\u0144ki), prawy przycisk myszy przytrzymaj 1,5 sekundy = z\u0142am ba\u0144k\u0119.",
                StatsId = MagiaRuneId.Shelter
            },
            new RuneCard
            {
                Glyph = "\u16D2", Name = "Runa Leczenia \u2014 Berkano", ShortName = "Berkano",
                OneLiner = "Kr\u0105g leczenia na ziemi (promie\u0144 do 6 metr\u00F3w). Sojusznicy w \u015brodku wracaj\u0105 do si\u0142 i maj\u0105 +30 maks. zdrowia.",
                LoreNordic = MagiaRuneLore.For("Berkano", false) ?? "Berkano to brzoza — młodość, wzrost i uzdrowienie. Glif zakorzenia się w ziemi jak młody pień: wokół niego płynie życiodajny sok. Sojusznicy, którzy staną w kręgu, czują ukojenie. Gdy dolewasz Eitr przy glifie, sok gęstnieje — szybsze leczenie i oddech staminy, za wyższą cenę.",
                HowItWorks = "Załóż runę albo wybierz ją w Księdze Run. Przytrzymaj lewy przycisk: strumień leczenia wychodzi z prawej ręki i idzie w celownik, do 60 metrów, 8 eitru na sekundę. Na leczonej osobie co chwilę błyska światło z gry. Naciśnij E w trakcie, żeby postawić krąg. Wyceluj w ziemię przy kręgu, przytrzymaj lewy przycisk myszy i puść: powstaje glif kręgu (promień do 6 metrów, w słupie o 2 więcej).  Podczas ładowania kółko myszy ustawia wielkość (w górę większy, w dół mniejszy). Po pierwszym ząbku krąg przestaje rosnąć sam. W kręgu sojusznicy (i Ty) odzyskują zdrowie z puli eitru. Strumień i krąg leczą też stworzenia, które nie są Twoimi wrogami (np. neutralnych Dvergrów i oswojone zwierzęta), ale nie bossów. Patrząc na glif: E dolewa eitru (silniejsze leczenie i szybsze odnawianie kondycji), prawy przycisk myszy trzymany 1,5 sekundy łamie krąg. Krąg także oczyszcza. Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu. Ruszt w kręgu nie zamienia pieczonego mięsa w węgiel: 1 eitru na sekundę za każdą sztukę na ruszcie (dwie sztuki kosztują dwa razy tyle; działa u każdego gracza i na każdym ruszcie w zasięgu, także przy kręgu ze słupa). Więź z Othalą: tańsze leczenie w bańce.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 3, Short = "Othala: \u221225% eitru leczenia gdy glify zwi\u0105zane / w ba\u0144ce" }
                },
                PrefabToken = "$item_runeofhealing",
                PrefabName = "RuneOfHealing",
                IconIndex = 4,
                ControlsE = "Sterowanie: lewy przycisk myszy trzymaj = strumie\u0144 leczenia w celownik (8 eitru na sekund\u0119). E w trakcie \u0142adowania = kr\u0105g leczenia; k\u00F3\u0142ko myszy = wielko\u015b\u0107. Celownik na glifie: E = dolej eitru do puli, prawy przycisk myszy przytrzymaj 1,5 sekundy = z\u0142am kr\u0105g.",
                StatsId = MagiaRuneId.Berkano
            },
            new RuneCard
            {
                Glyph = "\u16C1", Name = "Runa Dezintegracji \u2014 Isaz", ShortName = "Isaz",
                OneLiner = "Wi\u0105zka kruszy ska\u0142\u0119 i rud\u0119; z E silniejsza koncentracja, kt\u00F3ra kopie te\u017c grunt.",
                LoreNordic = MagiaRuneLore.For("Isaz", false) ?? "Isaz to lód — zatrzymanie, klarowność i ostry chłód. Wiązka łamie złoże jak mróz pękający kamień; dopiero skupiona koncentracja (E) zagłębia się w grunt jak kilof. Koncentracja zawęża strumień: drożej, ale głębiej.",
                HowItWorks = "Załóż runę albo wybierz ją w Księdze Run. Kółko myszy zmienia tryb na liście, jak u Hagalaz: wiązka, rzeźbienie, wygładzanie, dokładanie. Kopanie idzie wolniej. Wygładzanie bierze grubszy promień i zmiękcza dziury, nie kopie głębiej. W trakcie rzeźbienia, wygładzania i dokładania samo kółko zmienia wielkość kuli, od pół metra aż do największej wielkości. Bez trzymania kółko zmienia tryb. Wiązka kruszy skałę i rudę. Sięga 26 metrów. W trakcie samej wiązki kółko ją rozszerza: w górę szerzej, w dół węziej. Każdy metr ponad start bierze 1 eitru więcej na sekundę. Lewy przycisk razem z E kopie grunt, a kółko w trakcie rozszerza albo zwęża ten dół. W górę szerzej, w dół węziej. Przy Voxheim kopanie i rzeźbienie wycinają kulę i zostawiają strop. Dokładanie stawia kulę terenu. Ręka zostaje uniesiona, aż puścisz. Przy kopaniu słychać mroźny trzask. Prawy przycisk myszy przerywa.",
                Bonds = null,
                PrefabToken = "$item_runeofisaz",
                PrefabName = "RuneOfIsaz",
                IconIndex = 5,
                ControlsE = "Sterowanie: lista na ekranie jak u Hagalaz. K\u00F3\u0142ko myszy zmienia tryb (wi\u0105zka, rze\u017abienie, wyg\u0142adzanie, dok\u0142adanie). Wyg\u0142adzanie zmi\u0119kcza dziury grubszym promieniem. W trakcie pracy k\u00F3\u0142ko zmienia wielko\u015b\u0107 kuli. Bez trzymania k\u00F3\u0142ko zmienia tryb. Wi\u0105zka: lewy przycisk kruszy ska\u0142\u0119 i rud\u0119, a k\u00F3\u0142ko w trakcie j\u0105 rozszerza. Ka\u017cdy metr ponad start bierze 1 eitru wi\u0119cej na sekund\u0119. Lewy razem z E kopie grunt, a k\u00F3\u0142ko w trakcie rozszerza d\u00F3\u0142. Rze\u017abienie i dok\u0142adanie: trzymaj lewy przycisk i prowad\u017a celownik. Prawy przycisk przerywa. Isaz nie stawia glifu.",
                StatsId = MagiaRuneId.Isaz
            },
            new RuneCard
            {
                Glyph = "\u16C3", Name = "Runa Wzrostu \u2014 Jeran", ShortName = "Jeran",
                OneLiner = "Glif wzrostu: przyspiesza ro\u015bliny z puli eitru; stoi najwy\u017cej 15 minut (w trybie przep\u0142ywu te\u017c 15 minut i stale obci\u0105\u017ca przep\u0142yw).",
                LoreNordic = MagiaRuneLore.For("Jeran", false) ?? "Jera (Jeran) to rok i \u017cniwo \u2014 cykl, kt\u00F3ry dojrzewa we w\u0142a\u015bciwym czasie. Glif nie zast\u0119puje ziemi: przyspiesza to, co ju\u017c ro\u015bnie. Im wi\u0119cej Eitru wlejesz, tym szybszy rytm p\u00F3r \u2014 a\u017c do stropu, by \u015bwiat nie p\u0119k\u0142.",
                HowItWorks = "Załóż runę albo wybierz ją w Księdze Run. Przytrzymaj lewy przycisk: strumień wzrostu idzie w celownik, do 60 metrów, na ciebie i na oswojone stworzenia w strumieniu, 6 eitru na sekundę. Daje siłę ciosu i szybsze odnawianie kondycji, najwyżej o pięć procent. Wygląda jak pnącze, nie jak leczenie. Naciśnij E w trakcie, żeby postawić krąg. Lewy przycisk myszy przy kręgu stawia glif wzrostu.  Trzymanie wypełnia przygotowanie rzutu. Kółko myszy osobno ustawia wielkość obszaru (w górę większy, w dół mniejszy), także gdy krąg już stoi i patrzysz na znak. Od wielkości przy stawianiu zależy koszt. Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu. Patrząc na glif, przytrzymaj E, aby wlewać eitr: im więcej w puli, tym szybciej rosną rośliny w kręgu. Pula zużywa się, gdy krąg naprawdę przyspiesza wzrost, i wtedy trzeba ją uzupełniać. Krąg daje też bogatszy plon. Patrząc na glif, przytrzymaj prawy przycisk myszy przez 1,5 sekundy, aby złamać krąg. Krótkie kliknięcie nic nie łamie. Wokół znaku unoszą się krótkie zielone smugi, na około pół metra, i szybko gasną.",
                Synergy = "Wi\u0119\u017a z Sowilo: o\u015bwietlone ro\u015bliny rosn\u0105 1,15 raza szybciej. Z Wunjo: szybsze oswajanie. Z Algiz: Twoje chowa\u0144ce w kr\u0119gu dostaj\u0105 wi\u0119cej \u017cycia i pr\u0119dko\u015bci a\u017c do \u015bmierci.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 0, Short = "Sowilo: \u00D71.15 wzrostu w \u015bwietle (strop \u00D718)" },
                    new SynergyBond { PartnerIcon = 1, Short = "Wunjo: oswajanie \u00D71.5, rozmna\u017canie \u00D71.25" },
                    new SynergyBond { PartnerIcon = 13, Short = "Algiz: TYLKO w\u0142asne chowa\u0144ce w kr\u0119gu \u2192 +zdrowie \u00D71.25 +pr\u0119dko\u015b\u0107 \u00D71.15 +zielony \u2191 (nie dzikie)" }
                },
                PrefabToken = "$item_runeofjeran",
                PrefabName = "RuneOfJeran",
                IconIndex = 6,
                ControlsE = "Sterowanie: lewy przycisk myszy trzymaj = strumie\u0144 wzrostu (6 eitru na sekund\u0119). E w trakcie \u0142adowania = kr\u0105g wzrostu; k\u00F3\u0142ko myszy = wielko\u015b\u0107. Celownik na glifie: E = wlewaj eitr do puli, prawy przycisk myszy przytrzymaj 1,5 sekundy = z\u0142am kr\u0105g.",
                StatsId = MagiaRuneId.Jeran
            },
            new RuneCard
            {
                Glyph = "\u16C7", Name = "Runa Wytrwa\u0142o\u015bci \u2014 Eihwaz", ShortName = "Eihwaz",
                OneLiner = "Wzmocnienie na siebie: kondycja, sprint, p\u0142ywanie, skok, odporno\u015b\u0107 na upadek. Po ko\u0144cu wzmocnienia przychodzi kr\u00F3tkie zm\u0119czenie.",
                LoreNordic = MagiaRuneLore.For("Eihwaz", false) ?? "Eihwaz to cis \u2014 drzewo granicy mi\u0119dzy \u017cyciem a \u015bmierci\u0105, symbol wytrwa\u0142o\u015bci. Runa nie daje skrzyde\u0142: uczy cia\u0142o trwa\u0107 d\u0142u\u017cej, bieg\u0107 taniej, spada\u0107 \u0142agodniej. Po zako\u0144czeniu przychodzi kr\u00F3tki oddech zm\u0119czenia \u2014 cena wytrwa\u0142o\u015bci.",
                HowItWorks = "Wybierz Eihwaz w Ksi\u0119dze Run. Przytrzymaj lewy przycisk myszy, aby \u0142adowa\u0107 czas dzia\u0142ania (kr\u00F3tkie klikni\u0119cie oko\u0142o 5 sekund, pe\u0142ne \u0142adowanie d\u0142u\u017cej), i pu\u015b\u0107: wzmocnienie dzia\u0142a na Ciebie. Ponowny rzut odnawia czas. Prawy przycisk myszy przerywa \u0142adowanie, a gdy wzmocnienie ju\u017c dzia\u0142a i Eihwaz jest wybrane w ksi\u0119dze, przytrzymanie prawego przycisku przez 1,5 sekundy ko\u0144czy je wcze\u015bniej. Jedno klikni\u0119cie nic nie ko\u0144czy. Przy innej wybranej runie wzmocnienie zostaje. Po ko\u0144cu przychodzi kr\u00F3tkie zm\u0119czenie (kondycja odnawia si\u0119 o po\u0142ow\u0119 wolniej). Z miodem na kondycj\u0119 premia do odnawiania kondycji jest o po\u0142ow\u0119 mniejsza. Wi\u0119\u017a z Ansuz: je\u015bli wzmocnienie trwa przy przemianie w kruka, lot zu\u017cywa 30% mniej eitru a\u017c do l\u0105dowania, nawet gdy Eihwaz wyga\u015bnie w locie.",
                Synergy = "Wi\u0119\u017a z Ansuz: rzu\u0107 Eihwaz na siebie, a potem przemie\u0144 si\u0119 w kruka \u2013 przez ca\u0142y lot zwyk\u0142y lot i uderzenia skrzyd\u0142ami zu\u017cywaj\u0105 30% mniej eitru.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 12, Short = "Ansuz: przy aktywnym Eihwaz \u2192 ta\u0144szy lot \u00D70.70 do l\u0105dowania" }
                },
                PrefabToken = "$item_runeofeihwaz",
                PrefabName = "RuneOfEihwaz",
                IconIndex = 7,
                ControlsE = "Sterowanie: lewy przycisk myszy \u0142aduj i pu\u015b\u0107 = wzmocnienie na siebie (czas zale\u017cy od \u0142adowania); ponowny rzut odnawia czas. Prawy przycisk myszy = przerwij \u0142adowanie albo zako\u0144cz dzia\u0142aj\u0105ce wzmocnienie. Przytrzymaj E (od 0,6 s, nie celuj\u0105c w obiekt ani glif) = Zwinny krok: 60\u2013150 s (\u0142aduj d\u0142u\u017cej) skoki, hak i sprint bez kondycji (30 eitru i 1 \u0142adunek; w przep\u0142ywie najpierw zbierz wej\u015bcie Y). Kr\u00F3tkie klikni\u0119cie lewym przyciskiem myszy = zryw 7 m do przodu, tak\u017ce w wodzie podczas p\u0142ywania (12 eitru, 4 \u0142adunki, 1 wraca co 6 s); \u0142adowanie wytrzyma\u0142o\u015bci zaczyna si\u0119 po 0,25 s przytrzymania.",
                StatsId = MagiaRuneId.Eihwaz
            },
            new RuneCard
            {
                Glyph = "\u16B2", Name = "Runa Stra\u017cnika Ognia \u2014 Kenaz", ShortName = "Kenaz",
                OneLiner = "Kr\u0105g ognia: obra\u017cenia, spowolnienie na kraw\u0119dzi, ciep\u0142o w zimnie; E wlewa eitr.",
                LoreNordic = MagiaRuneLore.For("Kenaz", false) ?? "Kenaz to pochodnia \u2014 wiedza rozpalona w ciemno\u015bci i ogie\u0144, kt\u00F3ry strze\u017ce. Kr\u0105g pali wrog\u00F3w, a w zimnie oddaje ciep\u0142o za Eitr. To nie \u017cywio\u0142 bez kontroli: to stra\u017cnik o sta\u0142ym zasi\u0119gu, kt\u00F3rego pula eitru ro\u015bnie z wlan\u0105 moc\u0105.",
                Synergy = "Wi\u0119\u017a z Othal\u0105: ciep\u0142o za 1 eitru na sekund\u0119. Wi\u0119\u017a z Thurisaz: gdy mag stoi w kr\u0119gu, kolce i \u015bciana podpalaj\u0105 (2 eitru na sekund\u0119 z puli). Zwierz\u0119 zabite ogniem Kenaza zostawia pieczone mi\u0119so. Oswojone zwierz\u0119ta s\u0105 zawsze bezpieczne.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 3, Short = "Othala: ciep\u0142o 1 eitru na sekund\u0119 zamiast 2" },
                    new SynergyBond { PartnerIcon = 16, Short = "Thurisaz: stoisz w kr\u0119gu \u2192 kolce/\u015bciana podpalaj\u0105 · 2 eitru na sekund\u0119 z puli" }
                },
                PrefabToken = "$item_runeofkenaz",
                PrefabName = "RuneOfKenaz",
                IconIndex = 8,
                StatsId = MagiaRuneId.Kenaz
            },
            new RuneCard
            {
                Glyph = "\u16B1", Name = "Runa Drogi \u2014 Raidho", ShortName = "Raidho",
                OneLiner = "Sie\u0107 nazwanych portali, kr\u00F3tki sus z \u0142adunku i chmura z przep\u0142ywu (lot WSAD); z Raidho w d\u0142oni chodzisz po wodzie i lewitujesz. Ka\u017cda kotwica stale obci\u0105\u017ca przep\u0142yw.",
                LoreNordic = MagiaRuneLore.For("Raidho", false) ?? "Raidho to droga i wóz — rytm podróży, która prowadzi z powrotem do swoich. Kręgi drogi łączą się w sieć, a wędrowiec niesie przez nie wszystko, co ma w torbie.",
                HowItWorks = "Portale: przytrzymaj E, aby postawi\u0107 kr\u0105g portalu pod stopami i nada\u0107 mu nazw\u0119 (domy\u015blnie \u201eKotwica N\u201d). Nazwa wisi nad kr\u0119giem, jest na li\u015bcie i na mapie. Stań w kręgu i krótko naciśnij E: lista celów z odległością; wybierz cel, aby się przenieść. Podróż działa tylko z wnętrza portalu i przenosi wszystko, także rudę i metale. Własny portal: w liście przycisk „Zmień nazwę”. Widzisz własne portale i portale innych graczy (cudzych nie zdejmiesz ani nie przemianujesz). Prawy przycisk myszy przytrzymany 1,5 s na portalu zdejmuje go; klawisz Delete zdejmuje wszystkie Twoje portale w tym świecie. Przy przepływie i włączonej chmurze: krótki lewy przycisk myszy wykonuje sus w kierunku celownika (domyślnie 15 m), zużywając jeden ładunek. Ładunki pokazuje ten sam wskaźnik co dla pocisków i wracają według tych samych ustawień odnowienia. Przytrzymaj lewy przycisk (od 0,2 s): pod stopami powstaje zwarta, puszysta, lekko świecąca chmura w barwie Raidho (około 2,3 m szerokości i 0,6 m grubości) i stoisz na niej, dopóki trzymasz. Samo trzymanie nie unosi Cię do przodu — lecisz tylko gdy wciskasz WSAD: W wzdłuż spojrzenia kamery (pochylenie wznosi i opada), S do tyłu, A/D w bok względem obrotu kamery. Bez klawiszy chmura zatrzymuje się płynnie i wisisz w miejscu (1 Y/s obciążenia). Lot kosztuje wyłącznie przepływ (nigdy eitr). W ruchu obciążenie działa jak przemiana Ansuz: startuje od 0 i rośnie płynnie o 1 Y/s na minutę, z Shiftem o 1,5 Y/s na minutę (Shift przyspiesza też lot, domyślnie ×1,6). Gdy wolny przepływ nie wystarcza na obciążenie, chmura gaśnie po łasce jak forma Ansuz. Działa także przy przeciążeniu. Prędkość maleje z ciężarem wobec Twojego własnego limitu udźwigu (amulet, Uruz i pas wliczone): poniżej limitu -5% na 100 niesionych, najwyżej -25%; powyżej limitu -20% na 100 nadwyżki. Prędkość nigdy nie spada poniżej 20% bazy. Nie przebijesz terenu ani budowli; nie zejdziesz pod grunt; nad wodą chmura może lekko zawisać. Najwyżej około 30 m nad ziemią. Gdy puścisz przycisk albo skończy się przepływ, chmura gaśnie i opadasz łagodnie, bez obrażeń od tego lotu. Inni gracze widzą Twoją chmurę. Prawy przycisk przed startem anuluje. Przy wyłączonej chmurze wraca dawny przelot do krążka celu; poza trybem przepływu działa dawne Mignięcie. Liczba ładunków i ich odnowienie bez zmian; dotyczą krótkiego susa. Droga po fali: z Raidho w dłoni chodzisz po wodzie głębszej niż 0,4 metra, 1 eitru na sekundę, i to tylko wtedy, gdy stoisz nad wodą. Wchodząc z brzegu, runa podnosi Cię na wodę. Kucnij, aby świadomie zejść do wody; z wody wracasz na brzeg albo lewitacją. Na statku i przy kadłubie fala nie działa. Lewitacja: z Raidho w dłoni zrób podwójny skok – skocz, a potem w dowolnej chwili w powietrzu naciśnij Spację drugi raz (albo Spację w wodzie) – unosisz się o 4 metry i wisisz do 6 sekund, potem łagodnie opadasz, bez obrażeń od upadku. Koszt 10 eitru (w trybie przepływu 10 Y obciążenia rozłożone na 6 sekund wznoszenia), odnowienie 8 sekund od lądowania; odliczanie widać nad linią runy. Kosztuje 10 eitru, odnowienie 8 sekund od lądowania.",
                Synergy = "Wi\u0119\u017a z Othal\u0105: portal postawiony w ba\u0144ce Schronienia to bezpieczny cel podr\u00F3\u017cy. Od 0.36.126 przej\u015bcie jest natychmiastowe, wi\u0119c dawna premia do skupienia nie istnieje.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 3, Short = "Othala: portal w ba\u0144ce = bezpieczny cel" }
                },
                PrefabToken = "$item_runeofraidho",
                PrefabName = "RuneOfRaidho",
                IconIndex = 9,
                ControlsE = "Sterowanie: E przytrzymaj = nowy portal z nazw\u0105. E kr\u00F3tko w kr\u0119gu portalu = lista cel\u00F3w. Lewy przycisk myszy kr\u00F3tko = sus z \u0142adunku, przytrzymaj = chmura z przep\u0142ywu (lot tylko WSAD, zawis 1 Y/s; w ruchu obci\u0105\u017cenie jak Ansuz, Shift przyspiesza; przy wy\u0142\u0105czonej chmurze dawny przelot albo Mignięcie), prawy przycisk myszy = anuluj przed startem. Prawy przycisk myszy przytrzymany 1,5 sekundy na portalu = zdejmij. Delete = zdejmij wszystkie swoje portale. Podw\u00F3jny skok (druga Spacja w powietrzu) = lewitacja (10 eitru lub Y, odnowienie 8 s). Nad wod\u0105 idziesz po fali; kucni\u0119cie = zej\u015bcie do wody.",
                Troubleshoot = "\u2022 \u201eSta\u0144 w kr\u0119gu portalu\u201d: lista cel\u00F3w otwiera si\u0119 tylko w kr\u0119gu portalu.\n\u2022 \u201eLimit portali\u201d: zdejmij kt\u00F3ry\u015b portal (prawy przycisk myszy trzymany 1,5 sekundy) albo wszystkie (Delete).\n\u2022 Mignięcie: „brak ładunków” – poczekaj, ładunki wracają po jednym. „Nie ma tu bezpiecznego miejsca” – celuj w wolną przestrzeń; ściana skraca drogę, a bardzo bliska przeszkoda blokuje start.\n\u2022 \u201ePortale zablokowane na tym \u015bwiecie\u201d: \u015bwiat ma wy\u0142\u0105czone portale, wi\u0119c Raidho te\u017c nie dzia\u0142a.",
                StatsId = MagiaRuneId.Raidho
            },
            new RuneCard
            {
                Glyph = "\u16A0", Name = "Runa Pracy \u2014 Fehu", ShortName = "Fehu",
                OneLiner = "Strumie\u0144 skraca czas jednego urz\u0105dzenia. Kr\u0105g karmi piece eitrem zamiast w\u0119gla, a wypalarka ma szans\u0119 na dodatkowy w\u0119giel.",
                LoreNordic = MagiaRuneLore.For("Fehu", false) ?? "Fehu to bydło i bogactwo ruchome — nie skarb w skrzyni, lecz praca, która mnoży plon. Krąg nie karmi pieca węglem z worka: oddaje Eitr za żar. W wypalarce czasem rodzi się węgiel ponad miarę — dar drogi, nie kradzież.",
                HowItWorks = "Załóż runę albo wybierz ją w Księdze Run. Trzymaj lewy przycisk: strumień idzie w celownik i skraca czas jednego urządzenia około dwa razy, 4 eitru na sekundę. Gdy nic nie wskazujesz, jest tylko napis. Strumienia nie ma i eitr nie schodzi. Działa na piec, piec hutniczy, wypalarkę, wiatrak, kołowrotek, kadź i zbieracz soku, tylko gdy to urządzenie właśnie pracuje. Naciśnij E w trakcie, żeby postawić krąg. Przy kręgu kółko myszy ustawia wielkość (w górę większy, w dół mniejszy; po pierwszym ząbku przestaje rosnąć sam). Patrząc na glif, przytrzymaj E, aby wlewać eitr do puli. Piece i piec hutniczy opalane węglem w kręgu zamiast węgla zużywają eitr z puli. Gdy w piecu brakuje węgla, krąg dopełnia go eitrem; po złamaniu kręgu ten węgiel nie wypada z pieca. Wypalarka ma szansę na dodatkowy węgiel (nie kosztuje to eitru, ale pula nie może być pusta). Prawy przycisk myszy trzymany 1,5 sekundy (patrząc na glif) łamie krąg. Najwyżej 2 kręgi naraz. Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu.",
                Synergy = "Wi\u0119\u017a z Kenazem: gdy kr\u0119gi na siebie nachodz\u0105, w\u0119giel z eitru kosztuje o 20% mniej.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 8, Short = "Kenaz: \u221220% eitr za w\u0119giel" }
                },
                PrefabToken = "$item_runeoffehu",
                PrefabName = "RuneOfFehu",
                IconIndex = 10,
                ControlsE = "Sterowanie: lewy przycisk myszy = tempo jednego urz\u0105dzenia pod celownikiem. E w trakcie trzymania = postaw kr\u0105g pracy. Celownik na glifie: E = wlewaj eitr do puli (z niej piece bior\u0105 paliwo), prawy przycisk myszy przytrzymaj 1,5 sekundy = z\u0142am kr\u0105g. Przytrzymaj Q (bez prawego przycisku myszy) z celownikiem na pracuj\u0105cym urz\u0105dzeniu = wymuszona praca: domy\u015blnie 4 razy szybciej za 12 eitru na sekund\u0119 (przy przep\u0142ywie 3 Y); urz\u0105dzenie przerabia tylko to, co ju\u017c ma \u2013 paliwo i wsad schodz\u0105 jak w grze, nic nie powstaje z niczego.",
                StatsId = MagiaRuneId.Fehu
            },
            new RuneCard
            {
                Glyph = "\u16CF", Name = "Runa Wojny \u2014 Tiwaz", ShortName = "Tiwaz",
                OneLiner = "Krąg pieczęci: wróg wchodzący w krąg dostaje ciężar, zdarty pancerz (obrażenia fizyczne +15%) i odporności o stopień niżej. Więzi z Hagalaz, Kenaz i Thurisaz. Bossy: pół ciężaru, pancerz słabiej, odporności bez zmian.",
                LoreNordic = MagiaRuneLore.For("Tiwaz", false) ?? "Tiwaz to Tyr — bóg prawa i ofiary. Runa kładzie pole wojny: kto wkroczy w fioletowy krąg, dźwiga ołów w krokach. Pancerz pęka pod znakiem Tyra. Bossy — pół ciężaru, pancerz słabiej, odporności bez zmian. Przywołania Hagalaz w kręgu niosą pieczęć wojny aż do śmierci.",
                HowItWorks = "Załóż runę albo wybierz ją w Księdze Run. Puść lewy przycisk: pocisk ciężaru leci w celownik. W dłoni i w locie to grota, nie kula. Trafiony wróg zwalnia na czas z eitru pocisku: 3 eitru na sekundę. Kolejne trafienia dokładają czas, aż do 40 sekund. Krótkie puszczenie to 15 eitru (5 sekund), pełne trzymanie to 30 eitru (10 sekund). Trafiony wróg ma też zdarty pancerz i niższe odporności, póki trwa pieczęć. Przy uderzeniu w ziemię wstaje niska chmura, a na stworze zostaje lepka plama. Podłoga zostawia pieczęć na ten sam czas: około 0,6 metra po krótkim puszczeniu i około 1,4 metra po pełnym. Krąg zostaje droższy. Naciśnij E w trakcie, żeby postawić krąg. Przy kręgu wyceluj w ziemię, przytrzymaj lewy przycisk myszy i puść: im dłużej ładujesz, tym większy krąg i wyższy koszt.  Kółko myszy podczas ładowania ustawia wielkość (w górę większy, w dół mniejszy) i po pierwszym ząbku krąg przestaje rosnąć sam. Wróg, który wejdzie w krąg, dostaje pieczęć: ciężar, zdarty pancerz (obrażenia cięte, kłute i obuchowe +15%, boss +7,5%) i odporności o jeden stopień niżej (bardzo odporny → odporny → lekko odporny → zwykły; odporność całkowita bez zmian, boss bez zmiany), na cały czas pieczęci. Gracze i oswojone zwierzęta nigdy nie dostają pieczęci; golemy i pijawki tak. E na glifie wlewa eitr do puli. Prawy przycisk myszy trzymany 1,5 sekundy na glifie gasi krąg. Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu. Efekty świetlne są delikatne. W środku kręgu stoi fioletowa pieczęć, a nad ziemią unosi się fioletowy dym. Powietrze jest nieco ciemniejsze, jak niska toksyczna mgła. Znak nie migoce jak przy gaszeniu. Najwyżej 4 kręgi naraz. Pocisk Tiwaz (20) rani też świat: drzewa i krzaki (jak topór z czarnego metalu), skały (kilof, 50%), budowle bez twórcy jak ruiny i chaty Fulingów (obuch, kamień 50%) oraz gniazda i spawnery; budowli graczy nigdy.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 8, Short = "Kenaz: d\u0142u\u017csza piecz\u0119\u0107 w ogniu (glify \u2264 dystans)" },
                    new SynergyBond { PartnerIcon = 2, Short = "Hagalaz: TYLKO w\u0142asne przywo\u0142ania w kr\u0119gu Tiwaz \u2192 +10% obra\u017ce\u0144 +15% pr\u0119dko\u015b\u0107 (nie dzikie nieumarli)" },
                    new SynergyBond { PartnerIcon = 16, Short = "Thurisaz: stoisz w kr\u0119gu \u2192 kolce/\u015bciana: spowolnienie · 2 eitru na sekund\u0119 z puli" }
                },
                PrefabToken = "$item_runeoftiwaz",
                PrefabName = "RuneOfTiwaz",
                IconIndex = 11,
                ControlsE = "Sterowanie: lewy przycisk myszy \u0142aduj i pu\u015b\u0107 = pocisk ci\u0119\u017caru w celownik. E w trakcie \u0142adowania = kr\u0105g piecz\u0119ci (najwy\u017cej 4 kr\u0119gi). Celownik na glifie: E = wlej eitr do puli, prawy przycisk myszy przytrzymaj 1,5 sekundy = zga\u015b kr\u0105g.",
                StatsId = MagiaRuneId.Tiwaz
            },
            new RuneCard
            {
                Glyph = "\u16A8", Name = "Runa Przemiany \u2014 Ansuz", ShortName = "Ansuz",
                OneLiner = "Osiem postaci do podr\u00F3\u017cy i walki. Przemiana i umiej\u0119tno\u015bci korzystaj\u0105 z przep\u0142ywu; utrzymanie postaci go obci\u0105\u017ca, z ka\u017cd\u0105 pe\u0142n\u0105 minut\u0105 w postaci mocniej.",
                LoreNordic = MagiaRuneLore.For("Ansuz", false) ?? "Ansuz to oddech Odyna: zmiana perspektywy i przyj\u0119cie mo\u017cliwo\u015bci innego cia\u0142a. Ka\u017cda posta\u0107 ma sw\u00F3j \u017cywio\u0142, moc oraz ograniczenia.",
                HowItWorks = "Z Księgą i wybranym Ansuz kółko wybiera postać. Przytrzymaj E: pierścień pokazuje zbieranie pełnego kosztu z wolnego przepływu. Dopiero pełna energia przemienia; puszczenie wcześniej rozprasza ją. E w postaci przywraca człowieka. Kruk lata, krzykiem zatrzymuje wrogów na sekundę i podmuchem odpycha. Nad morzem, górami i w trudnej pogodzie lata wolniej i drożej. Wilk jest dwa razy większy, gryzie i przywołuje do dwóch wilków na 60 sekund; każdy zajmuje przepływ jak wilk Algiz. Zwierzęta zostawiają wilka w spokoju. Wąż szybko pływa, łowi ryby lewym przyciskiem, na lądzie kąsa przy głowie; prawym wzburza lokalne morze na 30 sekund. Gorące wody Ashlands są dla niego niedostępne. Smok lata nisko, strzela lodem i wywołuje mroźny oddech. Jest odporny na mróz; ogień i Ashlands zmniejszają jego prędkość o połowę. Poszukiwacz przy przytrzymanym LPM wyświetla miejsce lądowania i zbiera 4 Y; po pełnym naładowaniu puszczenie wykonuje skok. Wcześniejsze puszczenie anuluje go. Przy trzymanej Spacji szybuje podczas opadania, a prawym przyciskiem zbiera energię na 12 sekund przejrzystego kamuflażu. Troll jest powolny: lewym zamachem uderza wrogów i powala drzewa, prawym rzuca głazem. Opiera się ogniowi i mrozowi. Foka jest bezbronna, szybko pływa w zimnej wodzie i prawym przyciskiem tworzy wynoszącą ją krę na 30 sekund. Foka jest dostępna tylko, jeśli jej model istnieje w tej wersji gry. Bonemaw pływa w gorącym morzu Ashlands, gryzie i odrzuca wodą pobliskich wrogów. Podstawowe ugryzienia są darmowe; silniejsze umiejętności wymagają zebrania osobnego kosztu. Nie ma nowych działań lewego przycisku w ludzkiej postaci.",
                Synergy = "Wi\u0119\u017a z Eihwaz: je\u015bli wzmocnienie Eihwaz dzia\u0142a w chwili przemiany, lot i uderzenia skrzyd\u0142ami zu\u017cywaj\u0105 30% mniej eitru a\u017c do l\u0105dowania; wygaśnięcie Eihwaz w locie nie zrywa wi\u0119zi.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 7, Short = "Eihwaz: aktywny buff przy starcie lotu → drain/klapa ×0.70 do l\u0105dowania" }
                },
                PrefabToken = "$item_runeofansuz",
                PrefabName = "RuneOfAnsuz",
                IconIndex = 12,
                ControlsE = "Kółko: posta\u0107 \u00B7 E przytrzymaj: przemiana / powr\u00F3t \u00B7 w postaci lewy i prawy przycisk: jej umiej\u0119tno\u015bci \u00B7 Poszukiwacz: przytrzymaj LPM, zbierz pe\u0142ny koszt i pu\u015b\u0107, aby skoczy\u0107 do kr\u00F3\u017cka; Spacja podczas opadania: szybowanie.",
                StatsId = MagiaRuneId.Ansuz
            },
            new RuneCard
            {
                Glyph = "\u16C9", Name = "Runa Chowa\u0144c\u00F3w \u2014 Algiz", ShortName = "Algiz",
                OneLiner = "Przywo\u0142uje \u017cywe chowa\u0144ce natury. W trybie przep\u0142ywu ka\u017cdy ma w\u0142asn\u0105 cen\u0119 przywo\u0142ania i obci\u0105\u017cenie Y/s. K\u00F3\u0142ko myszy wybiera rodzaj (Dzik, Nyks, Wilk, Wyvern albo Golem).",
                LoreNordic = MagiaRuneLore.For("Algiz", false) ?? "Algiz to ochrona i łapy łosia — żywy sojusznik, nie cień. Runa wiąże zwierzęta świata Midgardu: dzik i szarżał u boku, wilk w stadzie, mały wyvern z gór, a na szczycie — kamienny golem. Energia podtrzymuje więź z przywołanym chowańcem.",
                HowItWorks = "Za\u0142\u00F3\u017c run\u0119 albo wybierz j\u0105 w Ksi\u0119dze Run. K\u00F3\u0142ko myszy przewija rodzaje chowa\u0144c\u00F3w (jak w Hagalaz). Do wyboru: Dzik, Nyks, Wilk, Wyvern i Golem. Przytrzymaj lewy przycisk myszy i pu\u015b\u0107, aby przywo\u0142a\u0107 jednego. Celownik na wrogu: E = Do ataku! Celownik na swoim chowa\u0144cu: prawy przycisk myszy trzymany 1,5 sekundy go odsy\u0142a. Ogie\u0144 Kenaza nie pali chowa\u0144c\u00F3w.",
                Synergy = "Wi\u0119\u017a z Jeranem: Twoje chowa\u0144ce Algiz w Twoim kr\u0119gu wzrostu dostaj\u0105 piecz\u0119\u0107 natury (25% wi\u0119cej zdrowia, 15% wi\u0119cej pr\u0119dko\u015bci, zielona strza\u0142ka) a\u017c do \u015bmierci. Dzikie zwierz\u0119ta nigdy jej nie dostaj\u0105.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 6, Short = "Jeran: w\u0142asne chowa\u0144ce w kr\u0119gu \u2192 +zdrowie \u00D71.25 +pr\u0119dko\u015b\u0107 \u00D71.15 +zielony \u2191 do \u015bmierci" }
                },
                PrefabToken = "$item_runeofalgiz",
                PrefabName = "RuneOfAlgiz",
                IconIndex = 13,
                ControlsE = "Sterowanie: k\u00F3\u0142ko myszy = rodzaj chowa\u0144ca. Lewy przycisk myszy \u0142aduj i pu\u015b\u0107 = przywo\u0142aj. Celownik na wrogu: E = Do ataku! Celownik na swoim chowa\u0144cu: prawy przycisk myszy przytrzymaj 1,5 sekundy = ode\u015blij.",
                StatsId = MagiaRuneId.Algiz
            },
            new RuneCard
            {
                Glyph = "\u16D7", Name = "Runa Cz\u0142owieka \u2014 Mannaz", ShortName = "Mannaz",
                OneLiner = "Wzrok: kr\u00F3tkie E (albo P – bez trzymania runy) w\u0142\u0105cza naraz stwory, rudy, miejsca, kamienie runiczne i dzikie znaki. Przytrzymane E skupia wzrok w celownik. Skan lewym przyciskiem nadal oznacza jeden rodzaj (k\u00F3\u0142ko) na 2 minuty, od 50 do 100 metr\u00F3w.",
                LoreNordic = MagiaRuneLore.For("Mannaz", false) ?? "Mannaz to cz\u0142owiek \u2014 wsp\u00F3lnota, \u015bwiadomo\u015b\u0107, wzajemne widzenie. Runa nie rzuca ciosu: otwiera oczy. Tam gdzie Ansuz w locie znaczy zwierzyn\u0119 i wrog\u00F3w, Mannaz robi to samo stoj\u0105c na ziemi \u2014 skupienie lewym przyciskiem myszy, kr\u0105g ro\u015bnie z \u0142adowaniem od pi\u0119\u0107dziesi\u0119ciu do stu metr\u00F3w.",
                HowItWorks = "Wybierz Mannaz w Księdze Run. Krótkie E włącza albo wyłącza wzrok: naraz widać stwory (ciche, różne poświaty), rudy, miejsca, kamienie runiczne i dzikie znaki, bez wyboru kółkiem. Przytrzymane E skupia wzrok w stronę celownika – wyraźniej i dokładniej, i mocniej obciąża przepływ. Puszczenie skupienia zostawia wzrok tak, jak był. E na skrzyni, drzwiach albo znaku należy do nich. Przytrzymaj lewy przycisk myszy i puść. Runa oznacza jelenie, dziki, szarołęki i wrogów (bez ptaków) w promieniu, który rośnie płynnie z ładowaniem: od 50 metrów przy krótkim przytrzymaniu do 100 metrów przy pełnym pierścieniu (pełny pierścień rzuca sam). Oznaczenia widać w świecie i na mapie przez 2 minuty, inni gracze też je widzą. Jeleń, zając i kura są niebieskie. Fulingi, wilki i pozostali wrogowie są czerwoni od razu, także gdy akurat stoją i nie atakują. Kolor się nie zmienia. Znacznik nad stworem i punkt na mapie mają ten sam kolor. Przytrzymaj prawy przycisk myszy przez 1,5 sekundy, aby zdjąć Twoje oznaczenia, także u innych graczy. Działa tylko wtedy, gdy Mannaz jest wybrane w księdze. Jedno kliknięcie nic nie zdejmuje. Gdy celujesz w glif, kulę, kotwicę albo przywołańca, ten przycisk należy do nich. Kółko myszy wybiera tylko rodzaj skanu lewym przyciskiem, nie wzroku: Stwory (jak wyżej), Rudy (miedź, cyna, srebro, żelazo, obsydian, czarny i płomienny metal), Miejsca (krypty, zatopione krypty, jaskinie trolli i w górach, kamienne wieże, ruiny, kupcy; bez obozów goblinów) albo Kamienie runiczne (także Vegvisir). Runa nie ma poziomów – liczy się nasycenie, czyli jak długo ładujesz (w przepływie także zebrane Y). Nasycenie ma 4 stopnie i decyduje, jak dokładnie runa wskazuje znalezione stwory i rzeczy. „Coś tu jest” to mglista strefa „?” o promieniu 45 m, „W tej okolicy” – 22 m, „Blisko” – 9 m, a dopiero pełny pierścień daje „Dokładnie tutaj” (bez strefy). Strefa ma na mapie mglisty, pulsujący krąg ze znakiem „?”, a w świecie słup światła z pierścieniem. Prawdziwe miejsce zawsze leży w strefie. Stwory na niższych stopniach dostają tylko strefę w miejscu, gdzie były przy skanie (stado blisko siebie = jedna strefa). Dopiero „Dokładnie tutaj” stawia mały znacznik wysoko nad każdym stworem, który idzie za nim. Przy ładowaniu pierścień pokazuje bieżący stopień, a wejście na wyższy stopień słychać. Ulv nie jest wykrywany. Znaczniki stoją tam, gdzie wypadły, przez 2 minuty; zasięg liczy się od miejsca rzutu.",
                Synergy = null,
                Bonds = null,
                PrefabToken = "$item_runeofmannaz",
                PrefabName = "RuneOfMannaz",
                IconIndex = 14,
                ControlsE = "Sterowanie: krótkie E = włącz albo wyłącz wzrok (stwory, rudy, miejsca, kamienie runiczne i dzikie znaki naraz). P = ten sam wzrok bez trzymania Mannaz – można atakować (0,8 Y/s przepływu, z Mannaz w ręce 0,5). Przytrzymaj E = skupienie w celownik (wyraźniej, drożej w przepływie); puszczenie nie przełącza wzroku. Lewy przycisk myszy przytrzymany i puszczony = oznaczenie jednego rodzaju w promieniu 50–100 metrów (rośnie z ładowaniem). Kółko myszy = rodzaj tego skanu, nie wzroku. Prawy przycisk myszy = zdejmij swoje oznaczenia. Krótkie kliknięcie lewym przyciskiem myszy na wroga = Piętno: +20% obrażeń przez 8 s, widoczne dla wszystkich (10 eitru, 3 ładunki co 8 s).",
                StatsId = MagiaRuneId.Mannaz,
                LevelLines = MannazStepLines()
            },
            new RuneCard
            {
                Glyph = "\u16A2", Name = "Runa Si\u0142y — Uruz", ShortName = "Uruz",
                OneLiner = "Siła i szał: przytrzymaj E, aby wpaść w Szał — więcej obrażeń bronią, zdrowie powoli ucieka. LPM — pchnięcie grawitacyjne, długie LPM — telekineza. Moc ostateczna — noszenie ciężaru ponad udźwig.",
                LoreNordic = MagiaRuneLore.For("Uruz", false) ?? "Uruz to si\u0142a tura \u2014 cia\u0142o, kt\u00F3re przyjmuje cios i idzie dalej. Ka\u017cda porcja eitru wlana w run\u0119 hartuje sk\u00F3r\u0119 i ko\u015bci. Dopiero mistrz Uruz uczy cia\u0142o nie\u015b\u0107 wi\u0119cej, ni\u017c pozwala natura: ci\u0119\u017car zostaje w sakwach, a magia p\u0142aci energi\u0105 za ka\u017cdy krok ponad limitem.",
                HowItWorks = "Załóż runę lub uaktywnij ją w Księdze. Przytrzymaj E i puść (start 10 eitru) — Szał na 60 sekund: zadajesz więcej obrażeń każdą bronią poza łukiem, kuszą i magią (wręcz, topory, włócznie, maczugi, noże, kilof), ale zdrowie powoli ucieka. Im dłużej ładujesz ponad koszt (nasycenie), tym silniejszy Szał: od +5% obrażeń i 0,5% maksymalnego zdrowia co 2 sekundy do +20% obrażeń i 2% zdrowia co 2 sekundy przy pełnym nasyceniu (trzy razy koszt). Zdrowie nigdy nie spada poniżej 5 — Szał nie zabija. Premia dodaje się do innych premii obrażeń. Szał obciąża przepływ od 1 do 2 Y na sekundę; gdy przepływu brakuje, Szał gaśnie. Ponowne użycie nadpisuje siłę Szału i odnawia czas. Pierwsze użycie włącza też Uruz bez limitu czasu. Pasek ładowania rusza od razu po naciśnięciu E, a krótkie naciśnięcie E niczego nie kosztuje. Celownik na drzwiach, skrzyni, stacji, znaku albo sojuszniku — wtedy E należy do nich. Szał na pełnym nasyceniu (30 Y albo 3,6 s trzymania na eitrze) daje też +100 udźwigu, póki trwa — osobno od udźwigu zbroi Uruz (+100 za każdą część). Lewy przycisk myszy (przytrzymaj i puść) — pchnięcie grawitacyjne wąskim stożkiem ±25° do przodu wzdłuż patrzenia (6–8 m z nasycenia); 10–40 obrażeń obuchowych, odrzut i zachwianie (bossowie słabiej), koszt 8–25 Y (albo eitru), odnowienie 4 s; pasek pokazuje zasięg, obrażenia i nasycenie %. Długie LPM (0,8 s) na przedmiocie, kłodzie, wózku albo małej istocie do 10 m — telekineza bez błękitnych cząstek: cel idzie za celownikiem (ok. 2 Y/s, do 30 s); kółko — dalej/bliżej (2–10 m); puść — upuść, PPM — rzuć (20–60 obrażeń). Nie chwyta bossów, graczy ani budowli. Z klatki piersiowej wychodzą pomarańczowe promienie. Sama z siebie nie zużywa eitru. Aby zdjąć Uruz, wybierz Uruz w księdze i przytrzymaj prawy przycisk myszy przez 1,5 sekundy (pierścień pokazuje postęp); krótkie kliknięcie niczego nie zdejmuje. Przy innej wybranej runie Uruz zostaje. Moc ostateczna: noszenie ciężaru ponad udźwig. Eitr jest zużywany tylko wtedy, gdy jesteś przeciążony (nadwyżka × 0,1 eitru na sekundę); przy niedoborze eitru zwalniasz, a gdy eitru brakuje przez 3 sekundy, Uruz gaśnie z komunikatem i odporność przepada. Siła Uruz — zadajesz o 5% więcej obrażeń, a odporność na obrażenia rośnie o 5%; te 5% się nie zużywa. Dodatkowe obrażenia są zawsze stałe: 5%. Celuj w sojusznika i przytrzymaj E — Wspólny ciężar (do 2 osób, około 10 m, koszt z twojej puli); sojusznicy dostają tylko noszenie ciężaru, bez odporności i bez Siły Uruz.",
                Synergy = "Więź z Eihwaz (statusowa): aktywny Eihwaz na magu → noszenie ciężaru ponad udźwig o 30% taniej. Start 10 eitru i Szał bez zniżki.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 7, Short = "Eihwaz: aktywny → noszenie ciężaru ponad udźwig o 30% taniej" }
                },
                PrefabToken = "$item_runeofuruz",
                PrefabName = "RuneOfUruz",
                IconIndex = 15,
                ControlsE = "Sterowanie: przytrzymaj E i pu\u015b\u0107 = Sza\u0142 na 60 s (+5–20% obra\u017ce\u0144 broni\u0105 poza \u0142ukiem, kusz\u0105 i magi\u0105; 0,5–2% zdrowia co 2 s, nigdy poni\u017cej 5; obci\u0105\u017ca przep\u0142yw 1–2 Y/s), pierwsze u\u017cycie w\u0142\u0105cza Uruz (10 eitru, bez limitu czasu). LPM = pchni\u0119cie ±25° do przodu (6–8 m, 10–40, 8–25 Y); d\u0142ugie LPM na celu = telekineza do 30 s bez b\u0142\u0119kitnych cz\u0105stek (k\u00F3\u0142ko = dalej/bli\u017cej; PPM = rzut). Przytrzymaj prawy przycisk myszy przez 1,5 sekundy = zdejmij Uruz, tylko gdy Uruz jest wybrane. Celuj w sojusznika i przytrzymaj E = Wsp\u00F3lny ci\u0119\u017car (propozycja).",
                StatsId = MagiaRuneId.Uruz
            },
            new RuneCard
            {
                Glyph = "\u16A6", Name = "Runa Presji — Thurisaz", ShortName = "Thurisaz",
                OneLiner = "Chmura kolc\u00F3w (1–5) i skupiona salwa + \u0142ukowa granica wok\u00F3\u0142 ciebie (ty i sojusznicy przechodzicie, wrogowie nie); wi\u0119zi z Kenaz i Tiwaz.",
                LoreNordic = MagiaRuneLore.For("Thurisaz", false) ?? "Thurisaz to cierń i olbrzym — siła, która stawia opór naporowi. Przy ładowaniu wokół maga krąży chmura kolców (do pięciu); wystrzał to skupiona salwa. Ta sama presja może zostać osadzona jako łukowa, prawie przezroczysta granica, która zatrzymuje wrogów i każdy pocisk.",
                HowItWorks = "Załóż runę albo wybierz ją w Księdze Run. Przytrzymaj lewy przycisk myszy: wokół Ciebie krąży chmura kolców na różnych wysokościach (najwyżej 5); krótkie kliknięcie to 1 kolec, pełne ładowanie to 5. Puść: kolce z chmury zbiegają się w skupioną salwę w miejsce celownika (zatrzymują i odrzucają wroga; liczy się masa wroga). Obrażenia pełnej salwy: 100 + 5% zdrowia wroga (szybkie kliknięcie to około jedna dziesiąta); pełna salwa zabija zwykłego szaraczka, a Greydwarf (40 punktów życia) potrzebuje jednej lub dwóch. Sam ładunek nie daje krwawienia. Kolce rąbią też drzewa (z tą samą siłą) jak topór z czarnego metalu; zbyt twardego drzewa kolce nie ruszą. Ładując lewym przyciskiem naciśnij E (drugie E wraca do salwy): łukowa granica wokół Ciebie, wklęsła od Twojej strony, wypukła na zewnątrz. Ruch myszą obraca ją po okręgu (strzałka wskazuje kierunek od Ciebie), odległość to miejsce, w które celujesz (2–12 metrów), a kółko myszy zmienia szerokość (co 0,5 metra; granica sama nie rośnie). Puść lewy przycisk, aby ją postawić. Ty, sojusznicy, inni gracze i oswojone zwierzęta przechodzicie przez granicę; wrogów zatrzymuje, a każdy pocisk – wrogi i Twój, i sojuszników – się na niej rozbija: przez granicę ani zza niej nie da się strzelać. Wróg przy ścianie lub w niej dostaje 18 obrażeń co sekundę (+1,5% zdrowia) i krótkie zatrzymanie, a ściana traci eitr (około 2,5 razy masa wroga). Granica słabo odpycha na zewnątrz (słabiej niż kolec). Celownik na granicy: E dolewa eitru, E z kółkiem myszy poszerza ją albo zwęża (poszerzenie kosztuje eitr). Uwolnienie: celownik na granicy i lewy przycisk myszy. Prawy przycisk myszy trzymany 1,5 sekundy gasi granicę. Działa tylko na wrogów. Salwa rani też skały (kilof, 50%), budowle bez twórcy i gniazda; budowli graczy nigdy.",
                ControlsE = "Sterowanie: podczas ładowania lewym przyciskiem myszy naciśnij E = tryb granicy (drugie E wraca do salwy): mysz obraca ścianę wokół Ciebie, kółko zmienia szerokość, puszczenie lewego przycisku ją stawia. Celownik na granicy: E = dolej eitru, E z kółkiem = poszerz albo zwęź. Celownik na granicy i lewy przycisk myszy = Uwolnienie. Prawy przycisk myszy przytrzymaj 1,5 sekundy = zgaś granicę.",
                Synergy = "Wi\u0119\u017a z Kenazem: gdy stoisz w swoim na\u0142adowanym kr\u0119gu Kenaz, kolce i \u015bciana podpalaj\u0105 (2 eitru na sekund\u0119 z kr\u0119gu). Wi\u0119\u017a z Tiwaz: gdy stoisz w swoim na\u0142adowanym kr\u0119gu Tiwaz, kolce i \u015bciana spowalniaj\u0105 (2 eitru na sekund\u0119 z kr\u0119gu).",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 8, Short = "Kenaz: w swoim na\u0142adowanym kr\u0119gu \u2192 kolce/\u015bciana podpalaj\u0105 · 2 eitru na sekund\u0119 z kr\u0119gu" },
                    new SynergyBond { PartnerIcon = 11, Short = "Tiwaz: w swoim na\u0142adowanym kr\u0119gu \u2192 spowolnienie · 2 eitru na sekund\u0119 z kr\u0119gu" }
                },
                PrefabToken = "$item_runeofthurisaz",
                PrefabName = "RuneOfThurisaz",
                IconIndex = 16,
                StatsId = MagiaRuneId.Thurisaz
            },
            new RuneCard
            {
                Glyph = "\u16BE", Name = "Runa Potrzeby — Naudiz", ShortName = "Naudiz",
                OneLiner = "Cierpienie: runa unosi si\u0119 przed tob\u0105 i wysysa \u017cycie z wrog\u00F3w w swojej sferze; na koniec odzyskujesz 15% wyssanego zdrowia. Raz poszerzonego kr\u0119gu nie cofniesz – mo\u017cesz tylko pu\u015bci\u0107 run\u0119.",
                LoreNordic = MagiaRuneLore.For("Naudiz", false) ?? "Naudiz to potrzeba i przymus — ogień rozniecany tarciem w czas głodu, ból, który uczy. Runa wisi przed runistą jak cierń w powietrzu: z każdego wroga w jej zasięgu ciągnie czerwoną nić życia. Kto raz poszerzy jej krąg, nie może go cofnąć — może jedynie puścić runę.",
                HowItWorks = "Załóż runę lub uaktywnij ją w Księdze. Przytrzymaj lewy przycisk myszy — znak ᚾ pojawia się tuż przed tobą (około 0,9 metra), nieco nad głową, żeby dobrze go było widać zza pleców postaci, i podąża za twoim wzrokiem. Kółkiem myszy odsuwasz go albo przybliżasz (co pół metra, płynnie) — najdalej na 12 metrów; pod niskim dachem znak opuszcza się na wysokość oczu, a ściana zawsze go zatrzymuje. Wokół niego jest sfera wpływu: na początku 2,5 metra. Każdy wróg w sferze traci zdrowie co pół sekundy (12 zdrowia na sekundę, do tego 1% zdrowia wroga, najwyżej 10 na sekundę, na bossach 3,33), a krwawe smugi życia płyną od niego do środka runy. Sfera to półprzezroczysta, ciemnokrwista kula z jaśniejszą krawędzią i wirującą mgłą w środku, pulsująca jak serce; od twoich dłoni do znaku płynie mroczne czerwone promieniowanie. Gracze, sojusznicy, oswojone zwierzęta i twoje przywołania są bezpieczni. Przytrzymaj E, aby poszerzać sferę (1,5 metra na sekundę) aż do 10 metrów. Sfery nie da się zmniejszyć — żeby zacząć od małej, puść lewy przycisk myszy i zacznij od nowa. Zaklęcie kosztuje eitr co sekundę: 2 eitru na sekundę przy 2,5 metra i o 1 więcej za każdy metr ponad to (na przykład 9,5 eitru na sekundę przy 10 metrach). Zaklęcie kończy się, gdy puścisz lewy przycisk myszy, naciśniesz prawy przycisk myszy, zdejmiesz runę albo zabraknie eitru. Wtedy odzyskujesz 15% całego wyssanego zdrowia — widać strumień cząstek wpływający w ciebie i komunikat „Naudiz: odzyskano X zdrowia”. Ściany, skały, budynki i ukształtowanie terenu zasłaniają wrogów — runa wysysa tylko tych, których „widzi” ze swojego środka (sprawdzane co pół sekundy). Pancerz i odporności fizyczne wroga nieco osłabiają wysysanie: wróg bez nich traci pełną wartość, wróg z jedną zwykłą odpornością fizyczną o 10% mniej, bardzo opancerzony o około 25%, najwyżej o 35%; do zwrotu 15% liczy się to, co naprawdę wyssano. Nie trzeba celować; jednocześnie najwyżej 8 najbliższych wrogów (słup do 10).",
                ControlsE = "Sterowanie: lewy przycisk myszy przytrzymaj = runa unosi się przed tobą i wysysa życie. Przytrzymaj E (trzymając lewy przycisk) = poszerz sferę — koszt eitru rośnie, a zmniejszyć się jej nie da. Kółko myszy (trzymając lewy przycisk) = odsuń lub przybliż runę, najdalej 12 metrów. Puść lewy przycisk albo naciśnij prawy przycisk myszy = zakończ i odzyskaj 15% wyssanego zdrowia. Przytrzymaj Q w trakcie wysysania (bez prawego przycisku) = przyciąganie: sfera ściąga wrogów do swojego środka (domyślnie 3 metry na sekundę) i trzyma ich w promieniu 1 metra; graczy, oswojonych zwierząt, przywołańców i bossów nie rusza. Kosztuje dodatkowo 4 eitru na sekundę i 1 za każdego ciągniętego wroga (przy przepływie czwarta część w Y); gdy zabraknie, gaśnie samo przyciąganie, wysysanie trwa.",
                Synergy = "Wi\u0119\u017a z Tiwaz: stoisz we w\u0142asnym na\u0142adowanym kr\u0119gu Tiwaz → wrogowie w sferze Naudiz zwalniaj\u0105 o 30% (ci\u0119\u017ccy i bossowie o 15%); 2 eitru na sekund\u0119 z puli kr\u0119gu podczas zakl\u0119cia.",
                Bonds = new[]
                {
                    new SynergyBond { PartnerIcon = 11, Short = "Tiwaz: w swoim na\u0142adowanym kr\u0119gu \u2192 wrogowie w sferze zwalniaj\u0105 o 30% · 2 eitru na sekund\u0119 z kr\u0119gu" }
                },
                PrefabToken = "$item_runeofnaudiz",
                PrefabName = "RuneOfNaudiz",
                IconIndex = 17,
                StatsId = MagiaRuneId.Naudiz
            },
            new RuneCard
            {
                Glyph = "\u16DA", Name = "Runa Wody — Laguz", ShortName = "Laguz",
                OneLiner = "Znak na wodzie albo na dachu: wiatr pcha \u0142\u00F3d\u017a do przodu, morze jest spokojniejsze, a deszcz w kr\u0119gu nie niszczy drewna.",
                LoreNordic = MagiaRuneLore.For("Laguz", false) ?? "Laguz to woda, kt\u00F3ra niesie i kt\u00F3ra osłania. Nie jest fal\u0105 do walki. Jest oddechem morza uło\u017conym wokół łodzi i dachem z mgły nad domem.", HowItWorks = "Wybierz Laguz w Księdze i weź księgę do ręki. Trzymaj lewy przycisk: przy ziemi przed tobą stoi fala i rośnie. Grzbiet się przetacza, ogon znika. Krótkie puszczenie odpycha o 6 metrów, pełne o 12. Bierze od 15 do 27 eitru. Dźwięk fali jest cichszy. Nie ma strumienia. Naciśnij E w trakcie, wyceluj w pokład, wodę, ziemię albo dach i puść: powstaje znak. Wokół niego widać spiralę. Gdy patrzysz na znak, obszar lekko mgli się — to cienka bariera, nie ściana. Na łodzi wiatr układa się zgodnie z jej ruchem, morze przy niej jest spokojniejsze, a łódź płynie nieco szybciej. Burza w tej kopule kosztuje więcej eitru. Na lądzie i na budynkach deszcz w kręgu nie niszczy drewna i nie moczy tego, co stoi w środku. Patrząc na znak: E dolewa eitr, prawy przycisk myszy łamie znak. Znak stoi najwyżej 15 minut i sam traci eitr; im gorsza pogoda, tym szybciej. Zwykłe stwory w kręgu idą prosto w morze, nie wzdłuż brzegu, także gdy woda jest za jasną linią, do około 96 metrów. Woda musi mieć co najmniej 2,5 metra głębokości. Kałuża i mokry piasek nie wystarczają. Bossowie i największe stwory zostają. Kółko myszy ustawia wielkość. Prawy przycisk myszy, patrząc na znak, trzeba trzymać 1,5 sekundy, aby go zdjąć. Znak postawiony na łodzi płynie razem z nią (u wszystkich graczy). Łódź w znaku jest pchana tylko wtedy, gdy płynie (ustawienie inne niż Stop). Wiatrak w znaku (przy ponad 1 eitru) ma pełną moc niezależnie od wiatru; mielący wiatrak kosztuje 0,1 eitru na sekundę, po nieobecności nadrabia najwyżej 60 sekund pełną mocą. Lodowe cięcie rani po drodze drzewa, krzaki i gniazda.",
                Synergy = "Bez więzi.",
                Bonds = new SynergyBond[0],
                PrefabToken = "$item_runeoflaguz",
                PrefabName = "RuneOfLaguz",
                IconIndex = 18,
                ControlsE = "Sterowanie: lewy przycisk myszy ładuj i puść = lodowe cięcie (mróz, odepchnięcie 6–12 metrów). E w trakcie ładowania = znak wody; kółko myszy = wielkość kręgu. Celownik na znaku: E = dolej eitru, prawy przycisk myszy przytrzymaj 1,5 sekundy = zdejmij znak.",
                StatsId = MagiaRuneId.Laguz
            },
            new RuneCard
            {
                Glyph = "\u16DC", Name = "Runa Domu — Ingwaz", ShortName = "Ingwaz",
                OneLiner = "Znak warsztatu: sam łata budowlę, trzyma dom bez belek i daje darmowe zwykłe drewno i kamień (także bez kamieniarza).",
                LoreNordic = MagiaRuneLore.For("Ingwaz", false) ?? "Ingwaz to ziarno domu. Nie stawia ścian za ciebie. Trzyma je, kiedy dopiero układasz dach nad pustką.", HowItWorks = "Wybierz Ingwaz w Księdze i weź księgę do ręki. Wyceluj w dowolną powierzchnię, przytrzymaj lewy przycisk myszy, w trakcie naciśnij E i puść: powstaje znak (od 0.40.78 jak krąg każdej runy; sam lewy przycisk bez E nic nie stawia). Przy znaku widać samą runę i małą brązową klatkę z kwadratów, która lekko się kołysze. Wokół jest koło na ziemi, wysokie jak dom, więc na stoku ściana pod znakiem też wchodzi. Zaczyna się od najmniejszego i rośnie kółkiem. W środku jest tak, jakby stał warsztat, także gdy pula jest pusta. To szybko płonąca słoma: każda funkcja płaci z puli znaku. Kawałki, które kosztują tylko zwykłe drewno albo kamień, nic nie kosztują, a pula płaci ćwierć za każdą sztukę. Takie kawałki nie oddają drewna ani kamienia przy rozbiórce, a poza zasięgiem działającego znaku powoli niszczeją, więc trzeba je łatać młotkiem albo pulą znaku. Dom nie spada, nawet gdy nie ma belek ani słupów, a pula płaci za każdy podtrzymany kawałek. Ciosy w konstrukcję są o połowę słabsze. Komfort w środku rośnie o 1 i nic nie kosztuje: pula płaci tylko za pracę (łatanie według naprawionej wytrzymałości, darmowy materiał, podtrzymanie). Gdy puli brakuje, najpierw gaśnie komfort, potem naprawa i darmowy materiał, na końcu podtrzymanie. Czerwona granica i napis na dole ostrzegają, a po 10 sekundach z pustą pulą dom bez belek może runąć. E dolewa eitr do puli. Kółko myszy ustawia wielkość. Gdy patrzysz na znak, na ziemi widać wyraźne koło granicy i od razu ile eitru jest w środku, bez dolewania. Patrząc na znak, przytrzymaj prawy przycisk myszy przez 1,5 sekundy, aby go zdjąć. Działa także, gdy w księdze wybrana jest inna runa.",
                Synergy = "Bez więzi.",
                Bonds = new SynergyBond[0],
                PrefabToken = "$item_runeofingwaz",
                PrefabName = "RuneOfIngwaz",
                IconIndex = 19,
                ControlsE = "Sterowanie: lewy przycisk myszy przytrzymaj, naciśnij E i puść = postaw znak. Kółko myszy = wielkość. Celownik na znaku: E = dolej eitru, prawy przycisk myszy przytrzymaj 1,5 sekundy = zdejmij znak (także przy innej runie).",
                StatsId = MagiaRuneId.Ingwaz
            },
            new RuneCard
            {
                Glyph = "\u16DE", Name = "Runa Świtu — Dagaz", ShortName = "Dagaz",
                OneLiner = "Kr\u0105g przejrzysto\u015bci: rozsuwa mg\u0142\u0119 i dym oraz os\u0142abia truj\u0105ce ob\u0142oki.",
                LoreNordic = MagiaRuneLore.For("Dagaz", false) ?? "Dagaz to prze\u0142om dnia. Nie leczy cia\u0142a. Otwiera powietrze, \u017ceby by\u0142o wida\u0107 drog\u0119.", HowItWorks = "Wybierz Dagaz w Księdze i weź księgę do ręki. Puść lewy przycisk: oczyszczenie leci w celownik. Zdejmuje zatrucie i inne złe skutki z ciebie i z sojusznika, w którego trafi. Na oczyszczonej osobie błyska światło pomocy z gry. Krótkie E na innym graczu (do 3 m) oczyszcza go z tych samych złych skutków. Podłoga zostawia małe miejsce, które robi to samo. Naciśnij E w trakcie, żeby postawić bańkę. Wyceluj w ziemię, dach albo inną powierzchnię i puść z E: powstaje krąg.  Zaczyna się od najmniejszego. Kółko w górę powiększa, w dół zmniejsza, także na już stojącym znaku, gdy Dagaz jest wybrane i patrzysz na znak. W środku widać jasny znak ᛞ i blade koło świtu. Mgła się rozsuwa, dym rzednie, a trujący obłok słabnie. Spokojne miejsce zużywa mało eitru. Gęsta mgła, dym albo obłok zużywają więcej. Patrząc na znak, E dolewa eitr i raz odpycha to, co akurat wisi w środku. Krąg stoi najwyżej 15 minut. Pusty znak znika. Prawy przycisk myszy na znaku trzeba trzymać 1,5 sekundy, aby go zdjąć. Działa także, gdy w księdze wybrana jest inna runa. Prawy przycisk w trakcie stawiania tylko przerywa stawianie.",
                Synergy = "Bez więzi. Berkano zostaje przy postaciach, Dagaz przy powietrzu.",
                Bonds = new SynergyBond[0],
                PrefabToken = "$item_runeofdagaz",
                PrefabName = "RuneOfDagaz",
                IconIndex = 20,
                ControlsE = "Sterowanie: lewy przycisk myszy ładuj i puść = pocisk oczyszczenia (zdejmuje złe skutki z ciebie i trafionego sojusznika). E w trakcie ładowania = krąg przejrzystości; kółko myszy = wielkość. Celownik na znaku: E = dolej eitru i odepchnij obłok, prawy przycisk myszy przytrzymaj 1,5 sekundy = zdejmij znak.",
                StatsId = MagiaRuneId.Dagaz
            },
            new RuneCard
            {
                Glyph = "\u16B7", Name = "Runa Daru — Gebo", ShortName = "Gebo",
                OneLiner = "Magazyn eitru. Biorca przyjmuje, Dawca oddaje. Z\u0142amanie oddaje ca\u0142y zapas naraz.",
                LoreNordic = MagiaRuneLore.For("Gebo", false) ?? "Gebo to dar i wymiana. Jeden znak trzyma zapas. Forma mówi, w którą stronę płynie eitr.", HowItWorks = "Wybierz Gebo w Księdze i weź księgę do ręki. Przytrzymaj lewy przycisk myszy, w trakcie naciśnij E i puść, aby postawić znak (od 0.40.78). Zaczyna od najmniejszego. Kółko myszy zawsze ustawia wielkość, przy stawianiu i na stojącym znaku. Krótkie naciśnięcie E na znaku przełącza Biorcę i Dawcę; krótkie E bez ładowania i bez znaku pod celownikiem wybiera formę następnego znaku. Pula zostaje, także po odejściu i po wczytaniu świata. Przytrzymane E przelewa: Biorca zabiera eitr od ciebie do magazynu, Dawca oddaje magazyn tobie. Na znaku widać słowo i krzyż ᚷ. Pusty znak zostaje, aż go złamiesz. Prawy przycisk na znaku trzeba trzymać 1,5 sekundy. W trakcie widać, ile eitru naprawdę wróci. Nadmiar ponad twój zapas przepada. Prawy przycisk w trakcie stawiania tylko przerywa stawianie. Dawca dorzuca eitr własnym znakom w zasięgu, gdy ich pula spadnie poniżej 40, najpierw najbardziej pustym. Biorca osłabia cios w gracza albo sojusznika stojącego w zasięgu i zamienia pochłoniętą część na eitr. Pełny Biorca przestaje pochłaniać.", Synergy = "Bez wi\u0119zi.", Bonds = new SynergyBond[0], PrefabToken = "$item_runeofgebo", PrefabName = "RuneOfGebo", IconIndex = 21, ControlsE = "Sterowanie: lewy przycisk przytrzymaj, naci\u015bnij E i pu\u015b\u0107 = postaw. K\u00F3\u0142ko = wielko\u015b\u0107. Kr\u00F3tkie E na znaku = Biorca albo Dawca (bez znaku: forma nast\u0119pnego). Przytrzymane E = przelew. Prawy przycisk 1,5 sekundy = z\u0142am i odbierz zapas.", StatsId = MagiaRuneId.Gebo },
            new RuneCard
            {
                Glyph = "\u16D6", Name = "Runa Wi\u0119zi — Ehwaz", ShortName = "Ehwaz",
                OneLiner = "Przejmujesz stworzenie na czas. Idzie za tobą i walczy, póki starcza eitru.",
                LoreNordic = MagiaRuneLore.For("Ehwaz", false) ?? "Ehwaz to koń i wspólna droga. Runa nie oswaja na zawsze. Trzyma cudzą wolę, póki mag ją karmi.", HowItWorks = "Wybierz Ehwaz w Księdze i weź księgę do ręki. Wyceluj w stworzenie, nie obok, i przytrzymaj lewy przycisk myszy. Eitr schodzi w trakcie. Między tobą a stworzeniem jest sznur, więc zejście z celownika nie przerywa. Przerywa puszczenie, prawy przycisk albo oddalenie ponad 12 metrów. Wydany eitr nie wraca. Po przejęciu stworzenie jest słabsze, idzie za tobą, a nad nim widać znak ᛖ. Celownik na wrogu i E: Do ataku! Celownik na swoim stworzeniu i prawy przycisk przez 1,5 sekundy: uwolnienie. Troll się nie poddaje. Każde stworzenie trzyma rezerwę eitru i co chwilę losuje opór od 1 do 3 eitru na sekundę. Gdy eitr się skończy, masz 3 sekundy. Potem więź pęka. Dostajesz 10 procent bazowego zdrowia najsilniejszego przejętego gatunku. Gwiazdki tego nie zwiększają i premie się nie sumują. Spokój dziczy daje dziś noszony amulet Wunjo, nie Ehwaz.", Synergy = "Bez nowej więzi. Kenaz i Thurisaz traktują przejęte stworzenie jak sojusznika.", Bonds = new SynergyBond[0], PrefabToken = "$item_runeofehwaz", PrefabName = "RuneOfEhwaz", IconIndex = 22, ControlsE = "Sterowanie: lewy przycisk przytrzymaj na stworzeniu = przejęcie. Sznur trzyma cel bez celownika. E na wrogu = Do ataku! Prawy przycisk 1,5 sekundy na swoim stworzeniu = uwolnij. 0.36.131: kliknięcie lewym przyciskiem myszy bez stworzenia pod celownikiem = odstraszenie: wrogowie, dzikie stworzenia i zbuntowane oswojone w promieniu 6 m uciekają przez 4 s (8 eitru, 2 ładunki co 8 s). Gracze i wierne oswojone bez zmian.", StatsId = MagiaRuneId.Ehwaz },
            new RuneCard
            {
                Glyph = "\u16C8", Name = "Runa Powrotu — Pertho", ShortName = "Pertho",
                OneLiner = "Dwie drogi powrotu: na miejsce swojej \u015bmierci z mapy albo do swojego znaku odrodzenia. Postawiony znak stale obci\u0105\u017ca przep\u0142yw.",
                LoreNordic = MagiaRuneLore.For("Pertho", false) ?? "Pertho to los i powrót. Runa trzyma jedną szansę. Gdy jej użyjesz, trzeba szykować ją od nowa.", HowItWorks = "Wybierz Pertho w Księdze i weź księgę do ręki. Na ekranie widać listę: groby z mapy i odrodzenie. Kółko przesuwa wybór. Powrót do grobu: każda śmierć zostawia na mapie znacznik „Dzień N”. Lista pokazuje dzień i odległość. Wybierz grób kółkiem i przytrzymaj lewy przycisk. Koszt 120 eitru. Pertho przenosi cię na miejsce śmierci, a przez 3 sekundy po przybyciu nic cię nie rani. Znacznik znika z mapy i drugi raz tam nie wrócisz. Jeśli nagrobek już zabrano, przejście i tak się uda, ale grobu nie będzie. Potem 8 minut odnowienia. Nie działa z rudą albo metalem w plecaku, w locie, na statku, przy zablokowanych portalach i w próbie Odyna „odzyskaj nagrobek”. Odrodzenie: lewy przycisk stawia pusty znak za 10 eitru. Przytrzymaj E na znaku, żeby wlać eitr z paska, aż będzie 700. Krótkie E na pełnym znaku ustawia punkt powrotu. Śmierć zabiera rzeczy jak zwykle i stawia cię przy znaku. Znak pęka, a 700 przepada. Prawy przycisk przez 1,5 sekundy łamie znak. Zapas znaku przy złamaniu przepada. Łut szczęścia działał tylko przy gotowej Reanimacji; bez niej jest wyłączony.", Synergy = "Bez więzi. Znak napełniasz z własnego paska.", Bonds = new SynergyBond[0], PrefabToken = "$item_runeofpertho", PrefabName = "RuneOfPertho", IconIndex = 23, ControlsE = "Sterowanie: kółko = grób z mapy albo odrodzenie. Lewy przycisk = przejdź do grobu albo postaw znak. E na znaku = wlej z paska, krótkie E na pełnym = ustaw powrót. Prawy przycisk 1,5 sekundy = złam znak.", StatsId = MagiaRuneId.Pertho, LevelLines = PerthoStepLines() }
        };

        /// <summary>
        /// Unlike the readonly tables around it, this field is writable and internal, so any code
        /// in the assembly can assign it. Here it is only given its initial value.
        /// </summary>
        internal static string TestFit956 = "";

        /// <summary>
        /// Four section captions, using the same strings as BookSections at positions 0, 5, 6 and 7
        /// and in the same relative order.
        /// </summary>
        private static readonly string[] TabNames = { "Opis", "Warto\u015bci", "Wi\u0119zi", "Statystyki" };
        internal static readonly string[] MainTabNames = { "Runy", "Bindruny", "Amulety", "Zbroje i Bronie", "S\u0142upy", "Eitr", "Samouczek", "Grafika", "\u015awiat", "Funkcje", "Dziennik", "Drzewka" };

        /// <summary>
        /// The tutorial palette repeats many main-palette values under separate fields. TutGold
        /// equals GoldSoft, TutCream equals Cream, TutMute equals SilverDim and TutSilver equals
        /// Silver. Because they are separate fields, retuning one palette leaves the other as it
        /// was.
        /// </summary>
        private static readonly Color TutGold = new Color(0.84705883f, 0.7529412f, 0.44705883f, 1f);
        private static readonly Color TutCream = new Color(0.9647059f, 0.9529412f, 0.91764706f, 1f);
        private static readonly Color TutMute = new Color(0.47843137f, 0.50980395f, 0.5568628f, 1f);
        private static readonly Color TutSilver = new Color(0.72156864f, 0.74509805f, 0.78431374f, 1f);
        /// <summary>
        /// A grey lighter than Graphite, with red about 0.27 against 0.18. It has no exact twin in
        /// the main palette.
        /// </summary>
        private static readonly Color TutEdge = new Color(0.27450982f, 0.29803923f, 0.3372549f, 1f);
        /// <summary>
        /// Gold-brown edge, darker in every channel than TutGold while keeping red above green
        /// above blue.
        /// </summary>
        private static readonly Color TutBoxEdge = new Color(0.5882353f, 0.5254902f, 0.3137255f, 1f);
        /// <summary>
        /// TutBoardTop and TutBoardBot form a pair. The bottom value is slightly darker in each
        /// channel, so a fill running from top to bottom darkens downward. The top value equals
        /// Graphite.
        /// </summary>
        private static readonly Color TutBoardTop = new Color(0.18039216f, 0.19607843f, 0.22745098f, 1f);
        private static readonly Color TutBoardBot = new Color(0.16470589f, 0.18039216f, 0.20784314f, 1f);
        /// <summary>
        /// TutIllTop and TutIllBot form another top and bottom pair, with the bottom darker. The
        /// top value equals Panel, so this pair is darker than the board pair above.
        /// </summary>
        private static readonly Color TutIllTop = new Color(0.08627451f, 0.09411765f, 0.10980392f, 1f);
        private static readonly Color TutIllBot = new Color(0.07058824f, 0.078431375f, 0.09019608f, 1f);
        /// <summary>
        /// Same channels as GraphiteDeep.
        /// </summary>
        private static readonly Color TutDeep = new Color(0.13333334f, 0.14117648f, 0.15686275f, 1f);
        /// <summary>
        /// Alpha 0.85 makes this the only colour in these tables that is not fully opaque, so
        /// whatever lies beneath still shows through slightly. Its channels are close to Veil's.
        /// </summary>
        private static readonly Color TutShadow = new Color(0.047f, 0.05f, 0.058f, 0.85f);
        /// <summary>
        /// Blue is the largest channel here, so this colour is not EitrGreen despite the shared
        /// word in the name.
        /// </summary>
        private static readonly Color TutEitr = new Color(0.62f, 0.4f, 0.9f, 1f);
        /// <summary>
        /// TutKeyFill and TutKeyTop copy BtnFill and BtnHover. The top value is lighter in each
        /// channel.
        /// </summary>
        private static readonly Color TutKeyFill = new Color(0.22745098f, 0.24705882f, 0.28235295f, 1f);
        private static readonly Color TutKeyTop = new Color(0.2901961f, 0.31764707f, 0.36078432f, 1f);
        /// <summary>
        /// A single font size step. Any code that walks this array has exactly one value, 20, to
        /// choose from.
        /// </summary>
        private static readonly float[] TutFontSteps = new[] { 20f };
        /// <summary>
        /// A third copy of the Cream values, alongside TutCream.
        /// </summary>
        private static readonly Color TutInnerColor = new Color(0.9647059f, 0.9529412f, 0.91764706f, 1f);
        /// <summary>
        /// Seven fixed 2D points. Every x lies between -0.5 and 0.5 and every y between -0.4 and
        /// 0.35, so the set fits inside a unit square centred on the origin and can be scaled by a
        /// single size. The order of the entries is the order the points are given in.
        /// </summary>
        private static readonly Vector2[] s_tutScribble = new[]
        {
            new Vector2(-0.5f, 0.2f), new Vector2(-0.25f, -0.35f), new Vector2(0f, 0.3f),
            new Vector2(0.2f, -0.4f), new Vector2(0.5f, 0.1f), new Vector2(0.3f, 0.35f),
            new Vector2(0.1f, 0.05f)
        };
        /// <summary>
        /// One list shared by every GrimuarUI instance, since the field is static. Capacity 64 is
        /// reserved up front. Adding more than 64 points makes List grow its storage rather than
        /// fail.
        /// </summary>
        private static readonly List<Vector2> s_tutPts = new List<Vector2>(64);
        /// <summary>
        /// Starts empty and is filled only by code that adds entries. Reading it with the indexer
        /// for a GlyphKind that has no entry throws KeyNotFoundException, while TryGetValue returns
        /// false.
        /// </summary>
        private static readonly Dictionary<GlyphKind, float[]> s_tutOutline = new Dictionary<GlyphKind, float[]>();
        /// <summary>
        /// Built once by BuildWhere during static initialisation. Static initialisers in this part
        /// run top to bottom, so Cards already exists when BuildWhere runs. C# does not fix the
        /// order between parts of a partial class, though, so statics declared in another part may
        /// not be set yet.
        /// </summary>
        private static readonly Dictionary<MagiaRuneId, WhereDef> s_where = BuildWhere();
        /// <summary>
        /// Matches two token forms. The first is {c:Name} or {p:Name}: group 1 holds c or p, and
        /// group 2 holds a name made of ASCII letters, digits or underscores. The second is one of
        /// the bare tags such as {hr} or {mr1}, captured in group 3. In any match either groups 1
        /// and 2 succeed or group 3 does, never both. "{gp}" is matched as gp because the closing
        /// brace must follow directly. Matching is case-sensitive and allows no spaces, so "{HR}",
        /// "{c: x}", "{c:}" and non-ASCII names do not match. Compiled trades slower construction
        /// for faster matching.
        /// </summary>
        private static readonly Regex s_tok = new Regex("\\{(c|p):([A-Za-z0-9_]+)\\}|\\{(hr|pr|g|gp|pl|ps|eb|mr0|mr1)\\}", RegexOptions.Compiled);
        /// <summary>
        /// Static, so all instances share it. It maps an int key to a string. Entries stay until
        /// code removes them.
        /// </summary>
        private static readonly Dictionary<int, string> s_whereCache818 = new Dictionary<int, string>();
        /// <summary>
        /// Paired with s_whereCache818 and equally shared. It is set to -999f when the type
        /// initialises.
        /// </summary>
        private static float s_whereCacheAt818 = -999f;
    }
}
