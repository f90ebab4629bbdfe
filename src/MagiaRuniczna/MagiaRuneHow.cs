/*
 * Holds the short help text for each rune, keyed by the rune's short name, with a Polish and an
 * English block per rune in which every bullet point is one '\n'-separated line. For looks a name
 * up, picks one language and puts a heading in that language in front of the block. Count reports
 * how many names the table holds. SelfTest walks the whole table once and checks its shape,
 * reporting the first problem it meets through its out string. Nothing in the class changes the
 * table after it is built, so lookups and the check can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    /// <summary>
    /// The 'Działanie w skrócie' text, one Polish and English pair of
    /// '\n'-joined lines per rune.
    /// </summary>
    internal static class MagiaRuneHow
    {
        /// <summary>
        /// Each value is a two-element array: index zero is the Polish block and index one the
        /// English block, and For and SelfTest both rely on that order. Keys use the dictionary's
        /// default string comparer, so lookups are case-sensitive and "sowilo" finds nothing. The
        /// initializer adds entries one by one, so a repeated key would throw when the class is
        /// first initialized instead of replacing a text. Both blocks of a rune must carry the same
        /// number of bullets, because SelfTest compares their line counts.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "Sowilo", new string[] {
                "• LPM – wysyłasz kulę światła; przytrzymaj, by ją nasycić i rozjaśnić.\n• PPM w trakcie – światło zostaje przy tobie i idzie z tobą.\n• LPM + E – kula zawisa w miejscu jako krąg światła.\n• Q – rozszerzone światło odstrasza słabe stwory; Q + PPM gasi światło (Redukcja).",
                "• LMB – send an orb of light; hold to saturate and brighten it.\n• RMB while charging – the light stays with you and follows you.\n• LMB + E – the orb hangs in place as a circle of light.\n• Q – the extended light scares off weak creatures; Q + RMB extinguishes a light (Reduction)."} },
            { "Wunjo", new string[] {
                "• LPM – wycie spokoju: wrogowie porzucają pościg, słabsi uciekają.\n• E w trakcie ładowania – krąg spokoju, do którego schodzą się jelenie i dziki.\n• Stojąc poza kręgiem, nie płoszysz zwierząt.\n• E na glifie odnawia czas, przytrzymany PPM łamie krąg.",
                "• LMB – a howl of calm: enemies give up the chase, weaker ones flee.\n• E while charging – a circle of calm that draws deer and boars in.\n• Standing outside the circle, you do not scare the animals.\n• E on the glyph renews its time, holding RMB breaks the circle."} },
            { "Hagalaz", new string[] {
                "• Kółko wybiera rodzaj sługi, LPM go przywołuje.\n• Krótkie kliknięcie LPM rzuca kością w cel.\n• E na wrogu – rozkaz ataku dla twoich sług.\n• Każdy żywy sługa stale obciąża twoją moc; przytrzymany PPM na słudze go odsyła.",
                "• The wheel picks the kind of servant, LMB summons it.\n• A short LMB click throws a bone at the target.\n• E on an enemy – your servants attack.\n• Every living servant keeps loading your power; holding RMB on one dismisses it."} },
            { "Othala", new string[] {
                "• Trzymany LPM – osłona na tobie, która zatrzymuje ciosy i pociski.\n• E w trakcie ładowania – bańka schronienia: sucho, ciepło, szybciej wracają siły.\n• Wróg ani dzikie zwierzę nie wejdzie do bańki; ty i sojusznicy przechodzicie.\n• E na glifie odnawia czas, przytrzymany PPM łamie bańkę.",
                "• Hold LMB – a shield on you that stops blows and projectiles.\n• E while charging – a shelter bubble: dry, warm, faster recovery.\n• No enemy or wild animal can enter the bubble; you and allies pass freely.\n• E on the glyph renews its time, holding RMB breaks the bubble."} },
            { "Berkano", new string[] {
                "• Trzymany LPM – strumień leczenia w sojusznika pod celownikiem.\n• E w trakcie ładowania – krąg leczenia na ziemi.\n• W kręgu sojusznicy wracają do sił i mają więcej maksymalnego zdrowia.\n• E na glifie dolewa mocy do puli, przytrzymany PPM łamie krąg.",
                "• Hold LMB – a healing stream into the ally under your crosshair.\n• E while charging – a healing circle on the ground.\n• Allies inside recover and gain extra maximum health.\n• E on the glyph pours power into its pool, holding RMB breaks the circle."} },
            { "Isaz", new string[] {
                "• LPM – lodowa wiązka kruszy skałę i rudę.\n• LPM razem z E – kopiesz grunt.\n• Kółko zmienia tryb: wiązka, rzeźbienie, wygładzanie, dokładanie ziemi.\n• Im szersza wiązka, tym więcej kosztuje.",
                "• LMB – an ice beam crushes rock and ore.\n• LMB together with E – you dig the ground.\n• The wheel switches mode: beam, carving, smoothing, adding soil.\n• The wider the beam, the more it costs."} },
            { "Jeran", new string[] {
                "• Trzymany LPM – strumień wzrostu w roślinę pod celownikiem.\n• E w trakcie ładowania – krąg wzrostu, który przyspiesza rośliny wokół.\n• Krąg stoi ograniczony czas i bierze moc z własnej puli.\n• E na glifie dolewa mocy, przytrzymany PPM łamie krąg.",
                "• Hold LMB – a growth stream into the plant under your crosshair.\n• E while charging – a growth circle that speeds up plants around it.\n• The circle lasts a limited time and draws on its own pool.\n• E on the glyph pours in power, holding RMB breaks the circle."} },
            { "Eihwaz", new string[] {
                "• LPM – wzmocnienie na siebie: mniej kondycji na bieg i pływanie, wyższy skok, łagodniejszy upadek.\n• Krótkie kliknięcie LPM – zryw do przodu, także w wodzie.\n• Przytrzymane E – Zwinny krok: skoki i sprint bez kondycji przez chwilę.\n• Po końcu wzmocnienia przychodzi krótkie zmęczenie; PPM kończy je wcześniej.",
                "• LMB – a buff on yourself: less stamina for running and swimming, higher jumps, softer falls.\n• A short LMB click – a dash forward, even in water.\n• Hold E – Nimble Step: jumps and sprint without stamina for a while.\n• A short fatigue follows when the buff ends; RMB ends it early."} },
            { "Kenaz", new string[] {
                "• LPM – ognista kula, mocniejsza im dłużej ładujesz.\n• E w trakcie ładowania – krąg ognia: pali wrogów w środku i spowalnia ich na krawędzi.\n• W mrozie krąg grzeje, a mięso położone w kręgu się piecze.\n• E na glifie dolewa mocy do puli, przytrzymany PPM gasi krąg.\n• Przytrzymane Q – ciągły strumień ognia przed tobą: pali wrogów, póki trzymasz, i płaci na bieżąco z przepływu.",
                "• LMB – a fireball, stronger the longer you charge.\n• E while charging – a circle of fire: burns enemies inside and slows them at the edge.\n• In frost the circle gives warmth, and meat placed in it cooks.\n• E on the glyph pours power into its pool, holding RMB puts it out.\n• Hold Q – a continuous stream of fire in front of you: it burns enemies while you hold it and pays from the flow as it goes."} },
            { "Raidho", new string[] {
                "• Przytrzymane E – stawiasz nazwany portal; krótkie E w portalu otwiera listę celów.\n• Krótki LPM – sus do przodu; przytrzymany LPM – chmura (lot tylko WSAD, zawis za przepływ, w ruchu obciążenie jak Ansuz).\n• Z Raidho w dłoni chodzisz po wodzie, a drugi skok w powietrzu daje lewitację.\n• Każdy portal stale obciąża twoją moc; przytrzymany PPM go zdejmuje.",
                "• Hold E – place a named portal; a short E inside a portal opens the destination list.\n• A short LMB – a leap forward; hold LMB – fly on a cloud steered by the mouse (flow cost).\n• With Raidho in hand you walk on water, and a second jump in the air makes you levitate.\n• Every portal keeps loading your power; holding RMB removes it."} },
            { "Fehu", new string[] {
                "• LPM – przyspieszasz jedno urządzenie pod celownikiem (piec, wytapiacz, wypalarkę).\n• E w trakcie – krąg pracy, który karmi piece mocą zamiast węgla.\n• Wypalarka w kręgu czasem daje dodatkowy węgiel.\n• E na glifie dolewa mocy, przytrzymany PPM łamie krąg.\n• Przytrzymane Q na pracującym urządzeniu – wymuszona praca: przerabia to, co już ma, kilka razy szybciej; nic nie powstaje z niczego.",
                "• LMB – speed up one device under your crosshair (furnace, smelter, kiln).\n• E while charging – a work circle that feeds furnaces with power instead of coal.\n• A kiln in the circle sometimes yields extra coal.\n• E on the glyph pours in power, holding RMB breaks the circle.\n• Hold Q on a working device – forced work: it processes what it already holds several times faster; nothing appears from nothing."} },
            { "Tiwaz", new string[] {
                "• LPM – pocisk ciężaru w cel.\n• E w trakcie ładowania – krąg pieczęci.\n• Wróg w kręgu chodzi ciężej, traci pancerz i część odporności; bossy słabiej.\n• E na glifie dolewa mocy, przytrzymany PPM gasi krąg.",
                "• LMB – a projectile of weight at the target.\n• E while charging – a seal circle.\n• Enemies inside move heavily, lose armour and some resistances; bosses less so.\n• E on the glyph pours in power, holding RMB puts the circle out."} },
            { "Ansuz", new string[] {
                "• Kółko wybiera jedną z ośmiu postaci zwierząt.\n• Przytrzymane E – przemiana i powrót do ludzkiej postaci.\n• W postaci LPM i PPM to jej umiejętności.\n• Im dłużej trwasz w postaci, tym mocniej obciąża twoją moc.",
                "• The wheel picks one of eight animal shapes.\n• Hold E – transform, and return to human form.\n• In a shape, LMB and RMB are its abilities.\n• The longer you stay in a shape, the heavier the load on your power."} },
            { "Algiz", new string[] {
                "• Kółko wybiera chowańca: dzik, nyks, wilk, wyvern albo golem.\n• LPM – przywołanie.\n• E na wrogu – rozkaz ataku.\n• Każdy żywy chowaniec stale obciąża twoją moc; przytrzymany PPM na nim go odsyła.",
                "• The wheel picks a familiar: boar, neck, wolf, wyvern or golem.\n• LMB – summon.\n• E on an enemy – attack order.\n• Every living familiar keeps loading your power; holding RMB on it sends it away."} },
            { "Mannaz", new string[] {
                "• Krótkie E – wzrok: naraz widać stwory, rudy, miejsca, kamienie runiczne i dzikie znaki.\n• P – ten sam wzrok bez trzymania Mannaz (można walczyć); kosztuje przepływ, gaśnie, gdy go brak.\n• Przytrzymane E – skupienie wzroku w celownik: wyraźniej, ale mocniej obciąża przepływ.\n• LPM – skan oznacza jeden rodzaj (wybór kółkiem) na dłuższą chwilę, widoczny też dla innych.\n• Krótkie kliknięcie LPM na wroga – Piętno: wszyscy zadają mu więcej obrażeń. PPM zdejmuje oznaczenia.",
                "• Short E – sight: creatures, ores, places, rune stones and wild signs all at once.\n• P – the same sight without holding Mannaz (you can fight); costs Flow, fades when Flow runs out.\n• Hold E – focus your sight on the crosshair: clearer, but heavier on the Flow.\n• LMB – a scan marks one kind (chosen with the wheel) for a while, visible to others too.\n• A short LMB click on an enemy – Brand: everyone deals it more damage. RMB removes your marks."} },
            { "Uruz", new string[] {
                "• Przytrzymane E – Szał: więcej obrażeń bronią, ale zdrowie powoli ucieka.\n• LPM – pchnięcie grawitacyjne do przodu.\n• Długi LPM na celu – telekineza; PPM nim rzuca.\n• Moc ostateczna – możesz nieść ciężar ponad udźwig.",
                "• Hold E – Frenzy: more weapon damage, but your health slowly drains.\n• LMB – a gravity push forward.\n• Long LMB on a target – telekinesis; RMB throws it.\n• Ultimate power – you can carry weight beyond your limit."} },
            { "Thurisaz", new string[] {
                "• Ładowanie LPM – wokół ciebie krążą kolce; puszczenie wystrzeliwuje salwę.\n• E w trakcie – tryb granicy: łukowa ściana, przez którą przechodzisz ty i sojusznicy, a wrogowie i pociski nie.\n• Kółko zmienia szerokość ściany.\n• E na granicy dolewa mocy, przytrzymany PPM ją gasi.",
                "• Charging LMB – spikes circle around you; releasing fires a volley.\n• E while charging – barrier mode: an arched wall you and allies pass, but enemies and projectiles do not.\n• The wheel changes the wall's width.\n• E on the barrier pours in power, holding RMB removes it."} },
            { "Naudiz", new string[] {
                "• Trzymany LPM – runa unosi się przed tobą i wysysa życie z wrogów w swojej sferze.\n• Przytrzymane E – poszerzasz sferę; zmniejszyć się jej nie da.\n• Kółko odsuwa albo przybliża runę.\n• Puszczenie LPM albo PPM kończy – odzyskujesz część wyssanego zdrowia.\n• Przytrzymane Q podczas wysysania – sfera ściąga wrogów do swojego środka i trzyma ich tam; graczy, oswojonych zwierząt i bossów nie rusza.",
                "• Hold LMB – the rune floats before you and drains life from enemies in its sphere.\n• Hold E – widen the sphere; it cannot be shrunk.\n• The wheel moves the rune farther or closer.\n• Releasing LMB or pressing RMB ends it – you regain part of the drained health.\n• Hold Q while draining – the sphere pulls enemies into its centre and holds them there; players, tamed animals and bosses are left alone."} },
            { "Laguz", new string[] {
                "• LPM – lodowe cięcie, które mrozi i odpycha.\n• E w trakcie – znak wody na łodzi albo na dachu.\n• Na wodzie wiatr pcha łódź naprzód, a morze jest spokojniejsze; pod dachem deszcz nie niszczy drewna.\n• E na znaku dolewa mocy, przytrzymany PPM go zdejmuje.",
                "• LMB – an ice slash that freezes and pushes back.\n• E while charging – a water sign on a boat or a roof.\n• On water the wind pushes the boat forward and the sea is calmer; under a roof rain does not rot the wood.\n• E on the sign pours in power, holding RMB removes it."} },
            { "Ingwaz", new string[] {
                "• Przytrzymany LPM, E i puszczenie – stawiasz znak warsztatu.\n• Znak sam łata budowlę i trzyma dom bez podpór.\n• W zasięgu masz darmowe zwykłe drewno i kamień.\n• E na znaku dolewa mocy, przytrzymany PPM go zdejmuje.",
                "• Hold LMB, press E and release – place a workshop sign.\n• The sign repairs buildings and holds a house up without supports.\n• Within range, plain wood and stone are free.\n• E on the sign pours in power, holding RMB removes it."} },
            { "Dagaz", new string[] {
                "• LPM – pocisk oczyszczenia zdejmuje złe skutki z ciebie i trafionego sojusznika.\n• E w trakcie – krąg przejrzystości.\n• Krąg rozsuwa mgłę i dym oraz osłabia trujące obłoki.\n• E na znaku dolewa mocy, przytrzymany PPM go zdejmuje.",
                "• LMB – a cleansing projectile removes bad effects from you and the ally it hits.\n• E while charging – a circle of clarity.\n• The circle parts mist and smoke and weakens poisonous clouds.\n• E on the sign pours in power, holding RMB removes it."} },
            { "Gebo", new string[] {
                "• Przytrzymany LPM, E i puszczenie – stawiasz znak wymiany.\n• Krótkie E na znaku przełącza: Biorca przyjmuje moc, Dawca oddaje ją twoim znakom.\n• Przytrzymane E – przelew mocy.\n• Przytrzymany PPM łamie znak i oddaje cały zapas naraz.",
                "• Hold LMB, press E and release – place an exchange sign.\n• A short E on the sign switches it: the Receiver takes in power, the Giver feeds it to your signs.\n• Hold E – transfer power.\n• Holding RMB breaks the sign and releases its whole store at once."} },
            { "Ehwaz", new string[] {
                "• Przytrzymany LPM na stworzeniu – przejmujesz je na jakiś czas.\n• Przejęte idzie za tobą i walczy; E na wrogu to rozkaz ataku.\n• Kliknięcie LPM bez celu – odstraszasz stwory wokół.\n• Przejęcie trwa, póki starcza mocy; przytrzymany PPM uwalnia stworzenie.",
                "• Hold LMB on a creature – take control of it for a while.\n• It follows you and fights; E on an enemy is an attack order.\n• A LMB click with no target – scare creatures around you away.\n• Control lasts while your power holds; holding RMB releases the creature."} },
            { "Pertho", new string[] {
                "• Kółko wybiera: powrót do grobu z mapy (dzień i odległość) albo odrodzenie przy znaku.\n• LPM – przechodzisz do grobu albo stawiasz znak.\n• E na znaku dolewa mocy; krótkie E na pełnym ustawia powrót.\n• Po przejściu znacznik grobu znika (drugi raz tam nie wrócisz), potem osiem minut odnowienia; przytrzymany PPM łamie znak.",
                "• The wheel picks: return to a grave from your map (day and distance) or respawn at your sign.\n• LMB – go to the grave or place the sign.\n• E on the sign pours in power; a short E on a full sign sets the return.\n• After the jump the grave marker disappears (no second jump there), then an eight-minute cooldown; holding RMB breaks the sign."} }
        };

        /// <summary>The help block for a rune in the chosen language, or null when the name is unknown.</summary>
        internal static string For(string shortName, bool en)
        {
            // Receives the two-language array when the lookup succeeds. It is not read when the
            // method returns null.
            string[] t;
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. With it, a null name and an unknown name both
            // give null, so callers must handle a null result. Matching is exact, so a name with
            // different casing or surrounding spaces also yields null.
            if (shortName == null || !Texts.TryGetValue(shortName, out t)) return null;
            // The heading ends with '\n', so the first bullet starts on its own line, and the
            // stored block follows it unchanged. For example, For("Isaz", true) picks index one
            // and returns "In short\n• LMB – an ice beam crushes rock and ore.\n…". For("Isaz",
            // false) starts with "Działanie w skrócie\n" and uses index zero.
            return (en ? "In short\n" : "Działanie w skrócie\n") + (en ? t[1] : t[0]);
        }

        /// <summary>How many runes the help covers.</summary>
        internal static int Count { get { return Texts.Count; } }

        /// <summary>
        /// Structural check: every text a Polish and an English version of the same
        /// number of points, at least three each, no digits anywhere, and
        /// twenty four runes in all.
        /// </summary>
        internal static bool SelfTest(out string d)
        {
            // d stays null when every check passes. It also stays null when the only failure is
            // the rune total, so a false result with a null d means every rune passed its own
            // checks but the count was wrong.
            d = null;
            // Checking stops at the first rune that fails, so d describes one problem only and
            // later entries are not examined on that run.
            foreach (KeyValuePair<string, string[]> kv in Texts)
            {
                // This guard comes before any indexing. Without it, a one-element array would make
                // the [1] access below throw instead of returning a diagnosis. An array with three
                // or more entries fails here too, since the length must be exactly two.
                if (kv.Value.Length != 2)
                {
                    // The diagnostic is the rune key followed by a Polish phrase. Returning at
                    // once leaves the remaining runes unchecked.
                    d = kv.Key + " brak wersji";
                    return false;
                }
                // The point count is the number of '\n'-separated pieces, so a block with no '\n'
                // counts as one point and three '\n' characters give four. Sowilo's Polish block,
                // for instance, has three separators and so four points. A trailing '\n' would add
                // an empty piece that still counts as a point.
                int plPoints = kv.Value[0].Split('\n').Length;
                // The English block is counted the same way as the Polish one, so a trailing or
                // doubled separator affects both sides alike.
                int enPoints = kv.Value[1].Split('\n').Length;
                // Only the Polish count is compared against three. Because the two counts must
                // also be equal, the English block is held to the same minimum. Kenaz passes with
                // five points on each side, while a rune with two points in both languages fails.
                if (plPoints != enPoints || plPoints < 3)
                {
                    // Both conditions share this one message. A rune whose languages have matching
                    // but too few points is reported with the same text as one whose two languages
                    // differ in count.
                    d = kv.Key + " punkty PL/EN różne";
                    return false;
                }
                // Both versions are joined and scanned at once, so a digit in either language
                // fails the rune. \d in .NET matches any Unicode decimal digit, not only 0–9.
                // A number is written in words, as Ansuz's "eight animal shapes" and Pertho's
                // "eight-minute cooldown" are.
                if (Regex.IsMatch(kv.Value[0] + kv.Value[1], @"\d"))
                {
                    // Reached when either language contains a digit. The rune's key in front of
                    // the phrase shows which entry holds it.
                    d = kv.Key + " ma liczby";
                    // Like the other failures, this ends the scan at the first rune that breaks
                    // the rule, with d already set.
                    return false;
                }
            }
            // Reached only when every rune passed all three checks, so the result then depends on
            // the total alone. Twenty-three or twenty-five runes both give false, with d still
            // null.
            return Count == 24;
        }
    }
}
