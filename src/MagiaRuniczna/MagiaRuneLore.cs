/*
 * Supplies short decorative lore text for each rune, keyed by the rune's short name, in Polish or
 * English. The single-argument For reads the language flag from MagiaLang and delegates to the
 * two-argument For, which looks in the English table first when asked and otherwise, or on a miss,
 * in the Polish one. Both tables are static read-only dictionaries built once when the type
 * initialises and are never modified afterwards. SelfTest walks the Polish table to check each
 * entry's length, forbidden fragments and English counterpart, and finally requires exactly 24
 * Polish entries.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Dokładnie 24 krótkie fragmenty opisu runy dla tablicy magicznej w grimorium (W6.2). Wyłącznie dekoracja opisu:
    /// brak jakiejkolwiek wartości liczbowej, brak sterowania przez config, funkcji talizmanu i statusu.
    /// </summary>
    internal static class MagiaRuneLore
    {
        /// <summary>PL według <see cref="MagiaLang"/>. Null oznacza "użyj fallbackowego opisu runy".</summary>
        internal static string For(string shortName)
        {
            // Defaults to Polish, so if reading the language flag throws, the caller still gets
            // Polish text instead of an exception.
            bool en = false;
            // Any exception from MagiaLang.En is passed to MagiaLog.Site under this tag and
            // swallowed; en then keeps its false value and the lookup proceeds in Polish.
            try { en = MagiaLang.En; } catch (Exception ex) { MagiaLog.Site("MagiaRuneLore.En", ex); }
            // The result follows the two-argument overload's rules: null for a null or unknown
            // name, otherwise English or Polish text.
            return For(shortName, en);
        }

        /// <summary>EN gdy <paramref name="en"/>; w razie braku EN dla runy – PL jako awaryjny fallback.</summary>
        internal static string For(string shortName, bool en)
        {
            // Checked before any lookup because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key; returning null here keeps the "use fallback
            // description" contract.
            if (shortName == null) return null;
            // Shared out variable for both lookups; it is only read when the matching TryGetValue
            // returned true.
            string value;
            // Keys use the default, case-sensitive string comparer, so "fehu" misses while "Fehu"
            // hits. For example, For("Fehu", true) returns the English text, For("Fehu", false)
            // skips this line because of the short-circuit and returns the Polish text, and
            // For("Unknown", true) misses both tables and returns null.
            if (en && TextsEn.TryGetValue(shortName, out value)) return value;
            // Fallback PL gdy EN brak dla tej runy — nie pytaj EN dwa razy (drugi TryGetValue
            // zawsze nietrafiony, bo wyszedł już w tej gałęzi).
            return Texts.TryGetValue(shortName, out value) ? value : null;
        }

        /// <summary>
        /// Counts only the Polish table; English entries are never counted, so SelfTest separately
        /// checks that every Polish key has an English pair.
        /// </summary>
        internal static int Count { get { return Texts.Count; } }

        /// <summary>
        /// Samotest: każdy wpis ma 80–320 znaków, żaden wyraźnie nie opisuje mechaniki/dokładnej wartości.
        /// Zwraca opis pierwszej nieprawidłowości jako detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            // Stays null when every check passes, including the case where the final count check
            // fails, so a false result with null detail means the entry count is not 24.
            detail = null;
            // Iteration stops at the first failing entry, so detail describes only one problem
            // even when several entries break the rules.
            foreach (var pair in Texts)
            {
                // Values are never null in the initialiser, so Length and Contains below are
                // called without a null check.
                string t = pair.Value;
                // The bounds are inclusive: an entry of exactly 80 or 320 characters passes, while
                // one of 79 characters returns false with detail such as "Sowilo długość".
                if (t.Length < 80 || t.Length > 320) { detail = pair.Key + " długość"; return false; }
                // nie wolno pisać wprost trudnych do utrzymania wartości/mechaniki
                foreach (string bad in new[] { "eitr", "Eitr", " Y", "%", "LPM", "PPM", " E ", "metr", "sekund" })
                    if (t.Contains(bad)) { detail = pair.Key + " ma mechanikę: " + bad; return false; }
            }
            // PL bez EN jest zabronione: każdy klucz musi mieć parę EN.
            foreach (string k in Texts.Keys) if (!TextsEn.ContainsKey(k)) { detail = k + " bez EN"; return false; }
            // Reached only after every Polish entry passed both the length and fragment checks and
            // every Polish key has an English pair; adding or removing a rune without updating
            // this number makes the self-test fail with null detail.
            return Count == 24;
        }

        /// <summary>
        /// The Polish table is the reference set that Count and SelfTest walk. A collection
        /// initialiser calls Add for each pair, so a repeated key would throw ArgumentException
        /// during type initialisation and make every member of this class unusable. The entries
        /// must avoid the fragments listed in SelfTest and stay between 80 and 320 characters.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            {"Sowilo", "Sowilo to słońce, które nie zachodzi w dłoni runisty. Dawni wędrowcy ryli ją na drzewcach włóczni, by noc nie zabrała im drogi do domu, a to, co czai się w mroku, cofało się przed jej blaskiem."},
            {"Wunjo", "Wunjo to radość przy wspólnym ogniu – zgoda, która nie potrzebuje łańcucha. Gdy znak zapłonie na ziemi, dzikie stworzenia podchodzą bliżej, jakby rozpoznały w nim dom."},
            {"Hagalaz", "Hagalaz to grad, który spada bez pytania i niszczy, by z gruzów wyrosło nowe. Kości poległych pamiętają rytm wojny – runa tylko przypomina im kroki tego tańca."},
            {"Othala", "Othala to ojcowizna – ziemia, którą się dziedziczy i której się broni. Gdzie runista wyryje ten znak, tam przez chwilę jest dom: sucho, ciepło i nikt obcy nie przekroczy progu."},
            {"Berkano", "Berkano to brzoza, pierwsze drzewo, które wraca na zgliszcza. Jej sok płynie z ziemi ku tym, którzy krwawią, a stare wölwy mówiły, że nawet zmęczone serce bije przy niej spokojniej."},
            {"Isaz", "Isaz to lód – cisza, w której nawet skała pęka. Jej promień jest zimny jak oddech Jötunheimu i cierpliwy jak lodowiec, co przez wieki kruszy góry."},
            {"Jeran", "Jera to rok, który obraca się jak koło – siew, wzrost i żniwo. Runa nie oszukuje ziemi; tylko szepcze ziarnu, że jego czas właśnie nadszedł."},
            {"Eihwaz", "Eihwaz to cis, drzewo, które żyje dłużej niż pamięć ludzi i rośnie na granicy światów. Kto nosi jego znak, temu ciało nie odmawia posłuszeństwa, gdy inni już padają ze zmęczenia."},
            {"Kenaz", "Kenaz to pochodnia w ręku runisty – płomień, który nie pożera, lecz strzeże. Skaldowie śpiewali, że kto rozpali jej znak, temu noc nie odbierze ani ciepła, ani odwagi."},
            {"Raidho", "Raidho to droga i wóz – rytm kół, który zawsze prowadzi z powrotem do swoich. Kręgi drogi łączą się niewidzialną nicią, a wędrowiec stąpa po niej pewniej niż po moście."},
            {"Fehu", "Fehu to bydło i bogactwo, które się rusza – nie złoto w skrzyni, lecz praca, która rodzi plon. Gdzie płonie jej znak, kuźnia śpiewa szybciej, a żar nie gaśnie z braku węgla."},
            {"Tiwaz", "Tiwaz to Tyr, który oddał rękę, by dotrzymać słowa. Jego znak ciąży wrogom jak przysięga złamana na polu bitwy – pancerz pęka, a krok staje się ołowiem."},
            {"Ansuz", "Ansuz to oddech Odyna, tego, który powiesił się na drzewie, by poznać tajemnice. Runa uczy, że ciało to tylko płaszcz – można je zdjąć i przywdziać inne, choć każde ma swoją cenę."},
            {"Algiz", "Algiz to rozłożone poroże łosia i dłoń wzniesiona do obrony. Zwierzęta Midgardu odpowiadają na jej wezwanie nie jak niewolnicy, lecz jak towarzysze, którzy wybrali twoją stronę."},
            {"Mannaz", "Mannaz to człowiek wśród ludzi – świadomość, która widzi więcej niż oczy. Gdy runista zamknie powieki, świat sam szepcze mu, gdzie kryje się zwierzyna, ruda i stare kamienie."},
            {"Uruz", "Uruz to tur – dziki byk, którego nie ujarzmił żaden łowca. Jego siła płynie w żyłach tego, kto nosi znak, aż kości stają się twarde jak kamień, a gniew – narzędziem."},
            {"Thurisaz", "Thurisaz to cierń olbrzyma i młot gromowładnego. Kolce rosną wokół runisty jak żywy płot, a gdy nadejdzie napór, staje między nim a światem niewidzialny mur."},
            {"Naudiz", "Naudiz to potrzeba – ogień krzesany tarciem w czas głodu, ból, który uczy przetrwania. Runa wisi w powietrzu jak cierń i powoli wysnuwa z wrogów czerwoną nić życia."},
            {"Laguz", "Laguz to woda, która niesie i która osłania. Nie jest falą do walki, lecz oddechem morza ułożonym wokół łodzi i dachem z mgły nad domem."},
            {"Ingwaz", "Ingwaz to ziarno ukryte w ziemi, z którego wyrasta osada. Runa nie stawia ścian za budowniczego, ale trzyma je, gdy dach dopiero zawisa nad pustką."},
            {"Dagaz", "Dagaz to świt – chwila, w której ciemność pęka i widać drogę. Mgła rozstępuje się przed jej znakiem jak tłum przed królem, a trujące opary bledną."},
            {"Gebo", "Gebo to dar, który domaga się daru – więź dwóch stron związanych wymianą. Jeden znak przyjmuje, drugi oddaje, a zapas między nimi trwa jak słowo dane przy ognisku."},
            {"Ehwaz", "Ehwaz to koń i jeździec, dwie wole złączone w jednym biegu. Runa nie oswaja na zawsze – pożycza cudzą siłę tak długo, jak runista ma czym ją karmić."},
            {"Pertho", "Pertho to kubek z kośćmi losu i tajemnica tego, co się jeszcze nie wydarzyło. Runa chowa jedną szansę na czarną godzinę – raz wykorzystana, musi zostać utkana od nowa."}
        };

        /// <summary>
        /// The English table must contain every key of the Polish table, which SelfTest enforces; a
        /// key present only here would never be reported by SelfTest. The length and fragment
        /// checks in SelfTest run only over the Polish table, so these entries are checked only for
        /// the presence of their key. The same duplicate-key rule as for the Polish table applies
        /// at type initialisation.
        /// </summary>
        private static readonly Dictionary<string, string> TextsEn = new Dictionary<string, string>
        {
            {"Sowilo", "Sowilo is the sun that never sets in a runecaster's hand. Old wanderers carved it on their spear shafts so the night could not steal their road home, and whatever lurked in the dark shrank from its glow."},
            {"Wunjo", "Wunjo is the joy of a shared hearth – a peace that needs no chain. When the sign kindles on the ground, wild creatures draw near, as if they had recognised home."},
            {"Hagalaz", "Hagalaz is hail that falls without asking and breaks things so that new life may grow from the rubble. The bones of the fallen remember the rhythm of war – the rune only reminds them of the steps of that dance."},
            {"Othala", "Othala is the inheritance – the land one is born to and defends. Wherever the runecaster carves this sign, for a while there is home: dry, warm, and no stranger crosses the threshold."},
            {"Berkano", "Berkano is the birch, the first tree to return to the ashes. Its sap rises from the earth towards those who bleed, and the old seeresses said that even a weary heart beats calmer beside it."},
            {"Isaz", "Isaz is ice – a silence in which even stone cracks. Its beam is as cold as the breath of Jötunheim and as patient as a glacier grinding mountains down through the ages."},
            {"Jeran", "Jera is the year that turns like a wheel – sowing, growth and harvest. The rune does not cheat the soil; it only whispers to the seed that its time has come."},
            {"Eihwaz", "Eihwaz is the yew, a tree that outlives the memory of men and grows on the border between worlds. Whoever bears its sign finds the body keeps going when others fall from exhaustion."},
            {"Kenaz", "Kenaz is the torch in a runecaster's hand – a flame that guards rather than devours. The skalds sang that whoever kindles its sign will lose neither warmth nor courage to the night."},
            {"Raidho", "Raidho is the road and the wagon – the rhythm of wheels that always leads back to your own. The circles of the road are joined by an invisible thread, and the wanderer treads it surer than any bridge."},
            {"Fehu", "Fehu is cattle and wealth that moves – not gold in a chest, but work that bears fruit. Where its sign burns, the forge sings faster and the embers never die for want of coal."},
            {"Tiwaz", "Tiwaz is Tyr, who gave his hand to keep his word. His sign weighs on enemies like an oath broken on the battlefield – armour cracks and every step turns to lead."},
            {"Ansuz", "Ansuz is the breath of Odin, who hung himself on the tree to learn its secrets. The rune teaches that the body is only a cloak – it can be shed and another put on, though each has its price."},
            {"Algiz", "Algiz is the spread antlers of the elk and a hand raised in defence. The beasts of Midgard answer its call not as slaves, but as companions who chose your side."},
            {"Mannaz", "Mannaz is a person among people – an awareness that sees more than the eyes. When the runecaster closes their eyelids, the world itself whispers where game, ore and ancient stones are hidden."},
            {"Uruz", "Uruz is the aurochs – a wild bull no hunter ever tamed. Its strength flows in the veins of the one who bears the sign, until bones grow hard as stone and anger becomes a tool."},
            {"Thurisaz", "Thurisaz is the giant's thorn and the thunderer's hammer. Spikes grow around the runecaster like a living fence, and when the onslaught comes, an invisible wall rises between them and the world."},
            {"Naudiz", "Naudiz is need – fire struck by friction in times of hunger, the pain that teaches survival. The rune hangs in the air like a thorn and slowly draws a red thread of life from enemies."},
            {"Laguz", "Laguz is water that carries and shelters. It is not a wave for battle, but the sea's breath laid around a boat and a roof of mist over a home."},
            {"Ingwaz", "Ingwaz is the seed hidden in the soil from which a settlement grows. The rune does not raise walls for the builder, but holds them while the roof still hangs over emptiness."},
            {"Dagaz", "Dagaz is dawn – the moment darkness breaks and the road becomes visible. Mist parts before its sign like a crowd before a king, and poisonous vapours fade."},
            {"Gebo", "Gebo is a gift that calls for a gift – a bond of two sides tied by exchange. One sign receives, the other gives, and the store between them lasts like a word given by the fire."},
            {"Ehwaz", "Ehwaz is horse and rider, two wills joined in one gallop. The rune does not tame forever – it borrows another's strength for as long as the runecaster has something to feed it."},
            {"Pertho", "Pertho is the dice cup of fate and the mystery of what has not yet happened. The rune keeps one chance for the darkest hour – once used, it must be woven anew."}
        };
    }
}
