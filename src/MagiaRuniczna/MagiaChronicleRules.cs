/*
 * Turns one day's counters into a short chronicle entry in Polish or English, and keeps an archive
 * of entries as newline-separated "day|text" lines, newest first. The counters are a string→int
 * dictionary whose keys are the prefixes declared below, optionally followed by a rune, biome bit
 * or name. Compose first scores runes from kill, eitr, flow, draw and hold-time counters. It then
 * appends sentences in a fixed order: bosses, first biome entries, unnamed boss defeats, builds,
 * cauldron and crafting, finds, skills, caves, travel, the rune of the day and a runner-up,
 * bare-hand kills, signs, star and deaths. Pick chooses wording from the day number, so the same
 * counters on the same day always give the same text. AddDay and SplitDay write and read archive
 * lines, and SelfTest checks the prose, the empty day, archive trimming and the rune tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    // Logika kroniki – czysta, bez Unity/BepInEx. Wpis dzienny składa z liczników
    // dnia krótką prozę: bossowie, nowe krainy, budowle, kocioł, odkrycia,
    // umiejętności, podróże, runa dnia, walki, dzikie znaki, gwiazdy i śmierci.
    internal static class MagiaChronicleRules
    {
        /// <summary>
        /// Archive cap passed to AddDay as max; SelfTest inserts 250 days with this limit and
        /// expects exactly 200 to remain, with day 249 first.
        /// </summary>
        internal const int MaxDays = 200;      // najwięcej zapisanych dni
        /// <summary>
        /// In this file only SelfTest reads it, as the eitr count (120) for Kenaz in its sample
        /// day.
        /// </summary>
        internal const int MaxMilestones = 120;
        /// <summary>
        /// Compose cuts longer prose to MaxLen-1 characters plus an ellipsis, so a returned entry
        /// is never longer than 420 characters.
        /// </summary>
        internal const int MaxLen = 420;       // najdłuższy wpis

        // Klucze statystyk.
        internal const string KKill = "k:";       // k:<runa>   pokonani wrogowie
        /// <summary>
        /// The per-rune prefixes k:, e:, f:, t: and d: are all two characters, and Compose strips
        /// them with Substring(2), so a longer prefix would break rune extraction. Scores weigh
        /// kills ×25, eitr and flow ×1, draws ×6 and held seconds ÷40.
        /// </summary>
        internal const string KEitr = "e:";       // e:<runa>   przelany eitr
        internal const string KFlow = "f:";       // f:<runa>   przelany przepływ
        /// <summary>
        /// Hold time counts least: 400 seconds add 10 to a rune's score, just over the threshold of
        /// 8 needed for the rune-of-the-day sentence.
        /// </summary>
        internal const string KTime = "t:";       // t:<runa>   sekundy trzymania
        /// <summary>
        /// Two draws score 12, enough alone for a rune-of-the-day sentence; three or more draws
        /// give the "hand kept tracing" wording when no stronger reason applies.
        /// </summary>
        internal const string KDraw = "d:";       // d:<runa>   ślady ręki
        /// <summary>
        /// After the prefix, the key is split at '|': the part before it is printed as the boss
        /// name, and the rune after it is mentioned only if it is a key of Epi.
        /// </summary>
        internal const string KBoss = "boss:";    // boss:<istota>|<runa>
        /// <summary>
        /// The bit is parsed as an int; keys with an unparsable bit or one BiomeName cannot name
        /// are skipped, and a rune accepted by TravelRune gets journey wording.
        /// </summary>
        internal const string KBiome = "kraina:"; // kraina:<bit>|<runa-wejścia>
        /// <summary>
        /// Read with an exact lookup; one, two and more deaths each get their own Polish phrase.
        /// </summary>
        internal const string KDeath = "smierc";
        internal const string KSign = "znak";
        internal const string KStar = "gwiazda";
        /// <summary>
        /// N reads this key by exact match, so "budn:" keys never add to it; the total is mentioned
        /// only when it exceeds the number of named structures, or alone when it reaches 10.
        /// </summary>
        internal const string KBuild = "bud";       // nowe sztuki budowli
        internal const string KBuildN = "budn:";    // budn:<nazwa nowej struktury>
        /// <summary>
        /// Mentioned only when at least 3 things were made that day.
        /// </summary>
        internal const string KCraft = "rzem";      // wytworzone rzeczy
        /// <summary>
        /// Each dish is listed by its raw name, with " ×n" appended when its count exceeds 1.
        /// </summary>
        internal const string KCook = "kociol:";    // kociol:<wytrawa>
        /// <summary>
        /// Each skill is printed as its raw name followed by the counter value.
        /// </summary>
        internal const string KSkill = "umiej:";    // umiej:<umiejętność>
        /// <summary>
        /// Counted in metres and turned into kilometres; sailing is reported from 500 m, walking
        /// alone only from 2000 m.
        /// </summary>
        internal const string KWalk = "pieszo";     // metry chodu
        internal const string KSail = "lodz";       // metry pod żaglem
        /// <summary>
        /// Any positive count gives the same single sentence; the number itself is not shown.
        /// </summary>
        internal const string KCave = "loch";       // wejścia do lochów
        /// <summary>
        /// Skipped when any boss: key contains this name (case-insensitive), so a boss is not
        /// reported twice.
        /// </summary>
        internal const string KDefeat = "pokonany:";// pokonany boss bez wpisu boss:
        /// <summary>
        /// Items are listed by their raw key text, in dictionary order.
        /// </summary>
        internal const string KFind = "odkr:";      // odkr:<przedmiot> pierwszy raz w dłoni

        // Znane struktury: prefab → {polski, angielski}.
        internal static readonly Dictionary<string, string[]> Notable =
            new Dictionary<string, string[]>
        {
            { "piece_workbench", new[] {"warsztat", "a workbench"} },
            { "forge", new[] {"kuźnia", "a forge"} },
            { "piece_cauldron", new[] {"kocioł", "a cauldron"} },
            { "portal_wood", new[] {"portal", "a portal"} },
            { "portal_stone", new[] {"kamienny portal", "a stone portal"} },
            { "bed", new[] {"łóżko", "a bed"} },
            { "piece_bed02", new[] {"łoże", "a dragon bed"} },
            { "smelter", new[] {"wytapiacz", "a smelter"} },
            { "charcoal_kiln", new[] {"wypalarka", "a charcoal kiln"} },
            { "fermenter", new[] {"fermentator", "a fermenter"} },
            { "piece_artisanstation", new[] {"stół rzemieślnika", "an artisan table"} },
            { "blackforge", new[] {"czarna kuźnia", "a black forge"} },
            { "piece_magetable", new[] {"stół galdr", "a galdr table"} },
            { "piece_stonecutter", new[] {"kamieniarnia", "a stonecutter"} },
            { "windmill", new[] {"wiatrak", "a windmill"} },
            { "piece_spinningwheel", new[] {"kołowrotek", "a spinning wheel"} },
            { "blastfurnace", new[] {"piec hutniczy", "a blast furnace"} },
            { "eitrrefinery", new[] {"rafineria eitru", "an eitr refinery"} },
            { "Raft", new[] {"tratwa", "a raft"} },
            { "Karve", new[] {"karwi", "a karve"} },
            { "VikingShip", new[] {"długa łódź", "a longship"} },
            { "VikingShip_Ashlands", new[] {"okręt Popielnych Ziem", "an Ashlands drakkar"} },
            { "piece_beehive", new[] {"ul", "a beehive"} },
            { "hearth", new[] {"palenisko", "a hearth"} },
            { "piece_cookingstation", new[] {"ruszt", "a cooking station"} },
            { "piece_workbench_ext1", new[] {"pniak do rąbania", "a chopping block"} },
            { "piece_preptable", new[] {"stół kuchenny", "a food prep table"} },
            { "piece_oven", new[] {"piec chlebowy", "a stone oven"} },
            { "MagiaRuniczna_KragRuniczny", new[] {"krąg runiczny", "a rune circle"} },
            { "MagiaRuniczna_SlupRuniczny", new[] {"słup runiczny", "a rune pillar"} },
            { "MagiaRuniczna_OltarzLotu", new[] {"ołtarz lotu", "a flight altar"} },
            { "MagiaRuniczna_Przetwornik", new[] {"przetwornik esencji", "an essence converter"} },
            { "MagiaRuniczna_Kociolek944", new[] {"kociołek runiczny", "a runic cauldron"} },
            { "MagiaRuniczna_StudniaOdyna", new[] {"Studnia Odyna", "Odin's Well"} },
            { "MR_KowadloRuniczne", new[] {"runiczne kowadło", "a runic anvil"} },
            { "MagiaRuniczna_Bifrost", new[] {"Bifrost", "a Bifrost"} },
            { "MagiaRuniczna_Budowle972_KapliczkaOgnia", new[] {"Kapliczka Ognia", "a Fire Shrine"} },
            { "MagiaRuniczna_Budowle972_KapliczkaWody", new[] {"Kapliczka Wody", "a Water Shrine"} },
            { "MagiaRuniczna_Budowle972_KapliczkaPowietrza", new[] {"Kapliczka Powietrza", "an Air Shrine"} },
            { "MagiaRuniczna_Budowle972_KapliczkaZiemi", new[] {"Kapliczka Ziemi", "an Earth Shrine"} },
        };

        // Bossowie: klucz pokonania → {polski, angielski}.
        internal static readonly Dictionary<string, string[]> Bosses =
            new Dictionary<string, string[]>
        {
            { "defeated_eikthyr", new[] {"Eikthyr", "Eikthyr"} },
            { "defeated_gdking", new[] {"Starszy", "The Elder"} },
            { "defeated_bonemass", new[] {"Bonemass", "Bonemass"} },
            { "defeated_dragon", new[] {"Moder", "Moder"} },
            { "defeated_goblinking", new[] {"Yagluth", "Yagluth"} },
            { "defeated_queen", new[] {"Królowa", "The Queen"} },
            { "defeated_fader", new[] {"Fader", "Fader"} },
        };

        // Surowce i rzadkie przedmioty warte odnotowania przy pierwszym znalezieniu.
        internal static readonly HashSet<string> Finds = new HashSet<string>
        {
            "CopperOre", "TinOre", "Bronze", "IronScrap", "Iron", "SilverOre",
            "Silver", "BlackMetalScrap", "BlackMetal", "FlametalOre",
            "FlametalOreNew", "Flametal", "FlametalNew", "Eitr", "Crystal",
            "Obsidian", "DragonEgg", "Wishbone", "YmirRemains",
            "Thunderstone", "SurtlingCore", "AncientSeed", "DragonTear", "Tar",
            "Sap", "Softtissue", "CharredBone"
        };

        // ── Wierszowanie dzienne ─────────────────────────────────────────────
        internal static bool TravelRune(string r)
        {
            // Only these four runes turn a first biome entry into a journey sentence; other Epi
            // runes get a plain "with rune in hand" mention, and unknown runes none.
            return r == "Raidho" || r == "Eihwaz" || r == "Laguz" || r == "Ansuz";
        }

        /// <summary>
        /// Index 0 of every {Polish, English} pair goes with en == false, index 1 with en == true.
        /// </summary>
        private static string L(bool en, string pl, string e) { return en ? e : pl; }

        /// <summary>
        /// Deterministic choice: for day 12 and salt 1, 12·7919 + 104729 = 199757, which is odd, so
        /// of two variants index 1 is chosen. The int sum may wrap, and the uint cast keeps the
        /// modulo result non-negative.
        /// </summary>
        private static string Pick(int day, int salt, params string[] v)
        {
            return v[(int)(((uint)(day * 7919 + salt * 104729)) % (uint)v.Length)];
        }

        // Epitety run (kim runa była dla mnie) i ich czyny – {polski, angielski}.
        private static readonly Dictionary<string, string[]> Epi =
            new Dictionary<string, string[]>
        {
            { "Sowilo", new[] {"moim słońcem", "my sun"} },
            { "Wunjo", new[] {"moim spokojem", "my calm"} },
            { "Hagalaz", new[] {"moją armią z kości", "my army of bone"} },
            { "Othala", new[] {"moją tarczą i domem", "my shield and home"} },
            { "Berkano", new[] {"moim uzdrowieniem", "my healing"} },
            { "Isaz", new[] {"moim kilofem z lodu", "my pick of ice"} },
            { "Jeran", new[] {"moim urodzajem", "my harvest"} },
            { "Eihwaz", new[] {"moimi nogami", "my stride"} },
            { "Kenaz", new[] {"moją siłą", "my strength"} },
            { "Raidho", new[] {"moją drogą", "my road"} },
            { "Fehu", new[] {"moją kuźnią", "my forge"} },
            { "Tiwaz", new[] {"moim wyrokiem", "my verdict"} },
            { "Ansuz", new[] {"moją drugą skórą", "my second skin"} },
            { "Algiz", new[] {"moim stadem", "my pack"} },
            { "Mannaz", new[] {"moimi oczami", "my eyes"} },
            { "Uruz", new[] {"siłą tura", "the strength of the aurochs"} },
            { "Thurisaz", new[] {"moim cierniem", "my thorn"} },
            { "Naudiz", new[] {"moim głodem", "my hunger"} },
            { "Laguz", new[] {"wiatrem w moich żaglach", "the wind in my sails"} },
            { "Ingwaz", new[] {"moim warsztatem", "my workshop"} },
            { "Dagaz", new[] {"moim świtem", "my dawn"} },
            { "Gebo", new[] {"moim darem", "my gift"} },
            { "Ehwaz", new[] {"moją więzią", "my bond"} },
            { "Pertho", new[] {"moim losem", "my fate"} },
        };

        /// <summary>
        /// Keyed exactly like Epi. Compose indexes Deed for any rune that scored, and scoring
        /// admits only Epi keys, so every Epi rune needs an entry here; SelfTest checks this.
        /// </summary>
        private static readonly Dictionary<string, string[]> Deed =
            new Dictionary<string, string[]>
        {
            { "Sowilo", new[] {"rozpraszała mrok wokół mnie", "scattered the dark around me"} },
            { "Wunjo", new[] {"uciszała gniew dzikich bestii", "quieted the wrath of wild beasts"} },
            { "Hagalaz", new[] {"podnosiła kości do walki", "raised bones to fight"} },
            { "Othala", new[] {"trzymała ciosy z dala ode mnie", "kept blows away from me"} },
            { "Berkano", new[] {"zamykała rany", "closed wounds"} },
            { "Isaz", new[] {"kruszyła skałę i rudę", "shattered rock and ore"} },
            { "Jeran", new[] {"pędziła rośliny ku słońcu", "drove plants toward the sun"} },
            { "Eihwaz", new[] {"niosła mnie dalej i wyżej", "carried me further and higher"} },
            { "Kenaz", new[] {"płonęła w mojej dłoni", "burned in my hand"} },
            { "Raidho", new[] {"skracała każdą drogę", "shortened every road"} },
            { "Fehu", new[] {"karmiła piece zamiast węgla", "fed the furnaces instead of coal"} },
            { "Tiwaz", new[] {"przygniatała wrogów ciężarem", "pressed enemies down with weight"} },
            { "Ansuz", new[] {"zmieniała mnie w zwierzę", "turned me into a beast"} },
            { "Algiz", new[] {"wołała chowańce do mego boku", "called familiars to my side"} },
            { "Mannaz", new[] {"pokazywała to, co ukryte", "showed what was hidden"} },
            { "Uruz", new[] {"dawała moc pchnięcia i szału", "gave the force of push and frenzy"} },
            { "Thurisaz", new[] {"sypała kolcami i stawiała granicę", "loosed thorns and raised a border"} },
            { "Naudiz", new[] {"wysysała życie z wrogów", "drained life from foes"} },
            { "Laguz", new[] {"niosła łódź i ciszyła morze", "carried the boat and calmed the sea"} },
            { "Ingwaz", new[] {"łatała i trzymała dom", "mended and held the house"} },
            { "Dagaz", new[] {"rozwiewała mgłę i truciznę", "blew away mist and poison"} },
            { "Gebo", new[] {"przelewała moc między znakami", "poured power between signs"} },
            { "Ehwaz", new[] {"wiązała stworzenia ze mną", "bound creatures to me"} },
            { "Pertho", new[] {"szykowała mi drugą szansę", "readied a second chance"} },
        };

        // Nazwa krainy dla bitu; po polsku z dziennika (MagiaJournalRules).
        internal static string BiomeName(int b, bool en)
        {
            // The Polish label comes straight from MagiaJournalRules. English text is given only
            // when that label exists and the bit is one of the listed cases, otherwise null, and
            // Compose then skips the biome.
            string label = MagiaJournalRules.BiomeName(b);
            if (!en || label == null) return label;
            switch (b)
            {
                case 1: return "the Meadows";
                case 2: return "the Swamp";
                case 4: return "the Mountains";
                case 8: return "the Black Forest";
                case 16: return "the Plains";
                case 32: return "the Ashlands";
                case 64: return "the Deep North";
                case 256: return "the Ocean";
                case 512: return "the Mistlands";
                default: return null;
            }
        }

        // Polska forma "gdzie" dla krainy („na Łąkach", „w Górach").
        private static string BiomeIn(int b)
        {
            // Locative form for Polish sentences; unlisted bits give null, which string
            // concatenation turns into an empty piece.
            switch (b)
            {
                case 1: return "na Łąkach";
                case 2: return "na Bagnach";
                case 4: return "w Górach";
                case 8: return "w Czarnym Lesie";
                case 16: return "na Równinach";
                case 32: return "w Popielnych Ziemiach";
                case 64: return "w Głębi Północy";
                case 256: return "na Oceanie";
                case 512: return "w Mglistych Ziemiach";
                default: return null;
            }
        }

        // ── wiersz ────────────────────────────────────────────────────────────
        // Zwraca null, gdy spokojny dzień (brak faktów).
        internal static string Compose(int day,
            Dictionary<string, int> c, bool en)
        {
            // A null or empty counter set is a quiet day and yields null at once.
            if (c == null || c.Count == 0) return null;

            // Local lookup: a missing key counts as 0, so absent counters simply fail every
            // threshold.
            int N(string k)
            {
                int v; return c.TryGetValue(k, out v) ? v : 0;
            }

            // Punktacja run dnia: pokonani wrogowie ważą najwięcej, potem ślady
            // ręki, przelany eitr/przepływ i czas trzymania.
            var score = new Dictionary<string, float>();
            // Bump drops runes that are not in Epi, including the "-" used for bare-hand kills, so
            // only known runes can become the rune of the day.
            foreach (var kv in c)
            {
                if (kv.Key.StartsWith(KKill, StringComparison.Ordinal))
                    Bump(score, kv.Key.Substring(2), kv.Value * 25f);
                else if (kv.Key.StartsWith(KEitr, StringComparison.Ordinal)
                         || kv.Key.StartsWith(KFlow, StringComparison.Ordinal))
                    Bump(score, kv.Key.Substring(2), kv.Value);
                else if (kv.Key.StartsWith(KDraw, StringComparison.Ordinal))
                    Bump(score, kv.Key.Substring(2), kv.Value * 6f);
                else if (kv.Key.StartsWith(KTime, StringComparison.Ordinal))
                    Bump(score, kv.Key.Substring(2), kv.Value / 40f);
            }
            // The scores are copied into a list and sorted highest first; List.Sort is unstable,
            // so the order of runes with equal scores is not fixed.
            var ranked = new List<KeyValuePair<string, float>>(score);
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));

            // Every group below appends through Say, so sentences appear in this group order, and
            // in dictionary order within a group.
            var sb = new StringBuilder();
            // Pokonani bossowie, z runą w dłoni, jeśli była.
            foreach (var kv in c)
            {
                if (!kv.Key.StartsWith(KBoss, StringComparison.Ordinal)) continue;
                // A key without '|' gives a one-element array; via is then "", which is not in
                // Epi, so the short "fell" sentence is used.
                string[] bu = kv.Key.Substring(KBoss.Length).Split(new[] { '|' });
                string who = bu[0], via = bu.Length > 1 ? bu[1] : "";
                Say(Epi.ContainsKey(via)
                    ? L(en, "Z runą " + via + " w dłoni padł " + who + ".",
                        who + " fell with " + via + " in my hand.")
                    : L(en, "Padł " + who + ".", who + " fell."), ref sb);
            }

            // Pierwsze wejście do krainy: kraina:<bit>|<runa>.
            foreach (var kv in c)
            {
                if (!kv.Key.StartsWith(KBiome, StringComparison.Ordinal)) continue;
                string[] bu = kv.Key.Substring(KBiome.Length).Split(new[] { '|' });
                int bit;
                // Keys whose bit part is not an integer are ignored without a sentence.
                if (!int.TryParse(bu[0], out bit)) continue;
                string via = bu.Length > 1 ? bu[1] : "";
                // Both forms are computed up front; label decides whether to speak, and inn
                // supplies the Polish locative.
                string label = BiomeName(bit, en), inn = BiomeIn(bit);
                if (label == null) continue;
                // Only the Polish travel sentence has two variants, picked with the biome bit as
                // salt; English has one fixed sentence.
                Say(TravelRune(via)
                    ? L(en, Pick(day, bit,
                        via + " otworzyła przede mną drogę – pierwszy raz stanęła moja stopa " + inn + ".",
                        "Runa " + via + " poniosła mnie w nowe strony – " + label + "."),
                        via + " opened the way before me – for the first time I set foot in " + label + ".")
                    : L(en, "Pierwszy raz " + inn + (Epi.ContainsKey(via) ? ", z runą " + via + " w dłoni." : "."),
                        "For the first time: " + label + (Epi.ContainsKey(via) ? ", with " + via + " in my hand." : ".")), ref sb);
            }

            // Boss pokonany bez wpisu boss:.
            foreach (var kv in c)
            {
                if (!kv.Key.StartsWith(KDefeat, StringComparison.Ordinal)) continue;
                string nm = kv.Key.Substring(KDefeat.Length);
                bool named = false;
                // Substring match against all keys, so the name only needs to appear somewhere
                // inside a boss: key.
                foreach (string k in c.Keys)
                    if (k.StartsWith(KBoss, StringComparison.Ordinal)
                        && k.IndexOf(nm, StringComparison.OrdinalIgnoreCase) >= 0) named = true;
                if (named) continue;
                // Salt 3 picks between two variants in each language, chosen separately from the
                // other groups.
                Say(L(en, Pick(day, 3, nm + " pokonany. Świat odetchnął – a ja razem z nim.",
                        "Padł " + nm + ". Jego trofeum czeka na ofiarny kamień."),
                    Pick(day, 3, nm + " is defeated. The world breathed out – and so did I.",
                        nm + " has fallen. Its trophy awaits the sacrificial stone.")), ref sb);
            }

            // Nowe budowle.
            var namedBuilds = new List<string>();
            foreach (var kv in c)
                if (kv.Key.StartsWith(KBuildN, StringComparison.Ordinal))
                    namedBuilds.Add(kv.Key.Substring(KBuildN.Length));
            int bn = N(KBuild);
            // Named structures win over the bare count; e.g. two names with bud=5 gives the list
            // plus "5 building pieces in all", while bud=2 ends with just a period.
            if (namedBuilds.Count > 0)
                Say(L(en, "Stanęło nowe: " + string.Join(", ", namedBuilds)
                        + (bn > namedBuilds.Count ? " – a razem " + bn + " elementów budowli." : "."),
                    "New things stood: " + string.Join(", ", namedBuilds)
                        + (bn > namedBuilds.Count ? " – " + bn + " building pieces in all." : ".")), ref sb);
            else if (bn >= 10)
                Say(L(en, Pick(day, 4, "Dzień budowy: " + bn + " nowych elementów.",
                        "Pod rękami rosły ściany – " + bn + " elementów."),
                    "A day of building: " + bn + " new pieces."), ref sb);

            // Co bulgotało w kotle i co wyszło spod rąk.
            var cooked = new List<string>();
            foreach (var kv in c)
                if (kv.Key.StartsWith(KCook, StringComparison.Ordinal))
                    cooked.Add(kv.Key.Substring(KCook.Length)
                               + (kv.Value > 1 ? " ×" + kv.Value : ""));
            // One sentence lists every dish, so its length grows with the number of distinct
            // dishes.
            if (cooked.Count > 0)
                Say(L(en, "W kotle bulgotało: " + string.Join(", ", cooked) + ".",
                    "The cauldron bubbled: " + string.Join(", ", cooked) + "."), ref sb);
            int mk = N(KCraft);
            if (mk >= 3)
                Say(L(en, "Spod rąk wyszło " + mk + " nowych rzeczy.", mk + " new things came from my hands."), ref sb);

            // Przedmioty po raz pierwszy w dłoni.
            var newFinds = new List<string>();
            foreach (var kv in c)
                if (kv.Key.StartsWith(KFind, StringComparison.Ordinal))
                    newFinds.Add(kv.Key.Substring(KFind.Length));
            if (newFinds.Count > 0)
                Say(L(en, "Pierwszy raz w dłoni: " + string.Join(", ", newFinds) + ".",
                    "First time in hand: " + string.Join(", ", newFinds) + "."), ref sb);

            // awanse umiejętności trenowanych tym dniem
            var skills = new List<string>();
            foreach (var kv in c)
                if (kv.Key.StartsWith(KSkill, StringComparison.Ordinal))
                    skills.Add(kv.Key.Substring(KSkill.Length) + " " + kv.Value);
            if (skills.Count > 0)
                Say(L(en, "Ręka nabrała wprawy – " + string.Join(", ", skills) + ".",
                    "My hands grew skilled – " + string.Join(", ", skills) + "."), ref sb);

            if (N(KCave) > 0)
                Say(L(en, "Zejście w mrok pod ziemią.", "A descent into the dark below."), ref sb);

            // Example: sail 800 and walk 300 give 0.8 and 0.3 km, so only "Under sail: 0.8 km."
            // appears; walk 1500 without sail gives 1.5 km, under 2, and nothing is said.
            float walk = N(KWalk)/1000f, sail = N(KSail)/1000f;
            if (sail >= 0.5f)
                Say(L(en, "Pod żaglem: " + Km(sail, en) + " km" + (walk >= 0.5f ? ", pieszo: " + Km(walk, en) + " km." : "."),
                    "Under sail: " + Km(sail, en) + " km" + (walk >= 0.5f ? ", on foot: " + Km(walk, en) + " km." : ".")), ref sb);
            else if (walk >= 2)
                Say(L(en, "Przebyte pieszo: " + Km(walk, en) + " km.", "Travelled on foot: " + Km(walk, en) + " km."), ref sb);

            // Runa dnia: najwyżej punktowana dostaje zdanie, druga – wzmiankę,
            // gdy jest dość blisko.
            if (ranked.Count > 0 && ranked[0].Value >= 8)
            {
                // The top key always has Epi and Deed entries, because scores only hold Epi runes.
                string rn = ranked[0].Key;
                int rk = N(KKill + rn), re = N(KEitr + rn), rf = N(KFlow + rn),
                    rd = N(KDraw + rn);
                string epVerb = L(en, Epi[rn][0], Epi[rn][1]),
                    deed = L(en, Deed[rn][0], Deed[rn][1]);
                // First match wins: at least 2 kills, then flow ≥ 40, then eitr ≥ 40, then at
                // least 3 draws, else a plain "stayed with me" sentence using the deed.
                if (rk >= 2)
                    Say(L(en, Pick(day, 1,
                                "Runa " + rn + " była dziś " + epVerb + ". Dzięki niej " + Fell(rk, en) + " "
                                    + Enemies(rk, en) + ".",
                                "Dziś to " + rn + " była " + epVerb + ". Z nią w dłoni "
                                    + Fell(rk, en) + " " + Enemies(rk, en) + "."),
                            Pick(day, 1,
                                rn + " was " + epVerb + " today. Thanks to it " + Enemies(rk, en) + " " + Fell(rk, en) + ".",
                                "Today " + rn + " was " + epVerb + ": " + Enemies(rk, en)
                                    + " " + Fell(rk, en) + " before me.")), ref sb);
                else if (rf >= 40)
                    Say(L(en, "Runa " + rn + " była dziś " + epVerb + " – przelane w nią "
                            + rf + " przepływu " + deed + ".",
                        rn + " was " + epVerb + " today – " + rf + " flow poured into it " + deed + "."), ref sb);
                else if (re >= 40)
                    Say(L(en, "Runa " + rn + " była dziś " + epVerb + " – przelane w nią "
                            + re + " eitru " + deed + ".",
                        rn + " was " + epVerb + " today – " + re + " eitr poured into it " + deed + "."), ref sb);
                else if (rd >= 3)
                    Say(L(en, "Ręka sama kreśliła " + rn + " – " + rd + " razy. Runa " + deed + ".",
                        "My hand kept tracing " + rn + " – " + rd + " times. It " + deed + "."), ref sb);
                else
                    Say(L(en, "Przez dzień towarzyszyła mi runa " + rn + ". " + Cap(deed) + ".",
                        rn + " stayed with me through the day. It " + deed + "."), ref sb);

                // The runner-up needs at least 8 and at least 30% of the top score; with Kenaz at
                // 295, Berkano would need 88.5, so its 24 from four draws is not mentioned.
                if (ranked.Count > 1 && ranked[1].Value >= Math.Max(8, ranked[0].Value * 0.3f))
                {
                    string b2 = ranked[1].Key;
                    int k2 = N(KKill + b2);
                    // The runner-up gets a kill sentence when it has 2 or more kills, otherwise
                    // its deed phrase.
                    Say(k2 >= 2
                        ? L(en, "Przy " + b2 + " " + Fell(k2, en) + " jeszcze " + Enemies(k2, en) + ".",
                            b2 + " took down " + Enemies(k2, en) + " more.")
                        : L(en, "Obok niej " + b2 + " – " + Deed[b2][0] + ".", "Beside it, " + b2 + " " + Deed[b2][1] + "."), ref sb);
                }
            }

            // Kills without a rune use the literal key "k:-"; they never enter the scores and are
            // reported here from three upward.
            int bareHand = N("k:-");
            if (bareHand >= 3)
                Say(L(en, "Bez run, samym ostrzem, " + Fell(bareHand, en) + " " + Enemies(bareHand, en) + ".",
                    "Without runes, by blade alone, " + Enemies(bareHand, en) + " " + Fell(bareHand, en) + "."), ref sb);
            int signs = N(KSign);
            if (signs > 0)
                Say(L(en, "Rozbrojone dzikie znaki: " + signs + ".", "Wild signs disarmed: " + signs + "."), ref sb);
            if (N(KStar) > 0)
                Say(L(en, "Gwiazda zstąpiła z nieba na moje wezwanie.", "A star came down from the sky at my call."), ref sb);
            int deaths = N(KDeath);
            if (deaths > 0)
            {
                // Polish uses separate phrases for one, two and more deaths, English only for one
                // versus more.
                string deathsPl = deaths == 1
                        ? "Śmierć przyszła raz. Walkirie odniosły mnie z powrotem."
                        : (deaths == 2
                            ? "Śmierć przyszła dwa razy – i dwa razy był powrót."
                            : "Śmierć przyszła " + deaths + " razy. Za każdym razem – powrót.");
                Say(L(en, deathsPl,
                        deaths == 1 ? "Death came once. The valkyries carried me back." : ("Death came " + deaths + " times. Each time – a return.")), ref sb);
            }

            // Counters that meet no threshold, such as a 300 m walk, still give null.
            if (sb.Length == 0) return null;
            string text = sb.ToString();
            // Long prose is cut to 419 characters plus "…", so it may end mid-word.
            return text.Length > MaxLen ? text.Substring(0, MaxLen-1) + "…" : text;
        }

        /// <summary>
        /// English uses "1 enemy" or "n enemies"; Polish gives "1 wróg" for one and "n wrogów" for
        /// every other count.
        /// </summary>
        private static string Enemies(int n, bool en)
        {
            if (en) return n == 1 ? "1 enemy" : n + " enemies";
            int n10 = n%10, n100 = n%100;
            return n == 1 ? "1 wróg" : ((n10 >= 2 && n10 <= 4 && (n100 < 12 || n100 > 14)) ? n + " wrogów" : n + " wrogów");
        }
        /// <summary>
        /// English "fell" goes after the count ("7 enemies fell"), while Polish "padł"/"padło" goes
        /// before it.
        /// </summary>
        private static string Fell(int n, bool en)
        {
            return en ? "fell" : (n == 1 ? "padł" : "padło");
        }
        /// <summary>
        /// Upper-cases only the first character (invariant culture), used where a Polish deed
        /// phrase opens a sentence.
        /// </summary>
        private static string Cap(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>
        /// Adds v to the rune's running total, starting from 0 when the rune is new; empty names
        /// and runes outside Epi are ignored.
        /// </summary>
        private static void Bump(Dictionary<string, float> sc, string rune, float v)
        {
            if (string.IsNullOrEmpty(rune) || !Epi.ContainsKey(rune)) return;
            float cur; sc.TryGetValue(rune, out cur);
            sc[rune] = cur + v;
        }
        /// <summary>
        /// Skips null or empty sentences and puts one space between sentences.
        /// </summary>
        private static void Say(string t, ref StringBuilder sb)
        {
            if (string.IsNullOrEmpty(t)) return;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(t);
        }
        /// <summary>
        /// One decimal in invariant format, with a comma for Polish: 2.345 km gives "2.3" or "2,3".
        /// </summary>
        private static string Km(float km, bool en)
        {
            string s = km.ToString("0.0", CultureInfo.InvariantCulture);
            return en ? s : s.Replace('.', ',');
        }

        // ── archiwum dni ──────────────────────────────────────────────────────
        // Surowa lista = "dzień|tekst\ndzień|tekst" (najświeższy na początku).
        internal static string AddDay(string raw, int day, string text, int max)
        {
            // Splitting the raw archive is left to MagiaJournalRules.ParseEntries; a null raw is
            // passed straight to it.
            List<string> items = MagiaJournalRules.ParseEntries(raw);
            // Newlines and bars would break the line and field separators, so they become a space
            // and '/': "a|b\nc" is stored as "a/b c".
            text = (text ?? "").Replace('\n', ' ').Replace('|', '/');
            items.Insert(0, day + "|" + text);
            // The newest day is inserted first, so trimming to max drops the oldest entries at the
            // end.
            if (items.Count > max) items.RemoveRange(max, items.Count - max);
            return string.Join("\n", items);
        }
        /// <summary>
        /// Reads one archive line into its day number and text; on failure day is 0 and text is the
        /// whole line.
        /// </summary>
        internal static bool SplitDay(string e, out int day, out string text)
        {
            day = 0; text = e; int i = e.IndexOf('|');
            // No bar, or a bar at position 0 (empty day part), means the line is not a dated
            // entry.
            if (i <= 0) return false;
            if (!int.TryParse(e.Substring(0, i), out day)) return false;
            // The text is everything after the first bar; AddDay removes bars from stored text, so
            // that bar is always the separator.
            text = e.Substring(i + 1);
            return true;
        }

        // SELF-TEST: proza PL/EN, pusty dzień, lista dni, komplet czynów run.
        internal static bool SelfTest(out string d)
        {
            d = null;
            // Kenaz scores 7·25 + 120 = 295 and Berkano 4·6 = 24, so Kenaz is the rune of the day
            // with a kill sentence and Berkano stays under the runner-up threshold.
            var c = new Dictionary<string, int>
            {
                { "k:Kenaz", 7 },
                { "e:Kenaz", MagiaChronicleRules.MaxMilestones },
                { "kraina:512|Raidho", 1 },
                { "d:Berkano", 4 }
            };
            // Day 12 with salt 1 picks the second Polish variant, "Dziś to Kenaz była moją siłą. Z
            // nią w dłoni padło 7 wrogów.", which contains the checked phrases.
            string pl = Compose(12, c, false), en = Compose(12, c, true);
            if (pl == null || !pl.Contains("Kenaz") || !pl.Contains("moją siłą")
                || !pl.Contains("7 wrogów") || !pl.Contains("Raidho") || !pl.Contains("Mglistych Ziemiach"))
            { d = "PL: " + pl; return false; }
            if (en == null || !en.Contains("my strength") || !en.Contains("Mistlands"))
            { d = "EN: " + en; return false; }
            // An empty dictionary must give null, not an empty string.
            if (Compose(1, new Dictionary<string, int>(), false) != null)
            { d = "pusty dzień"; return false; }
            string raw = null;
            // 250 inserts with a cap of 200 check both the trimming and that the newest day, 249,
            // comes first with its text cleaned.
            for (int i = 0; i < 250; i++) raw = AddDay(raw, i, "a|b\nc", MagiaChronicleRules.MaxDays);
            List<string> items = MagiaJournalRules.ParseEntries(raw);
            int cd; string ct;
            if (items.Count != MagiaChronicleRules.MaxDays || !SplitDay(items[0], out cd, out ct)
                || cd != 249 || ct != "a/b c")
            { d = "lista dni"; return false; }
            // Compose reads Deed for any scored rune, so a missing deed would throw at runtime;
            // this check catches it.
            foreach (string rn in Epi.Keys)
                if (!Deed.ContainsKey(rn)) { d = "brak czynu " + rn; return false; }
            // Fixes the rune table size at 24, the number of entries listed in Epi.
            if (Epi.Count != 24) { d = "runy " + Epi.Count; return false; }
            return true;
        }
    }
}
