/*
 * Holds the ordered table of fifteen later quest steps, each with a Polish and English title and
 * hint. Helpers resolve a step's title, find the first unfinished step from a list of done flags,
 * and decide whether a stage's first run writes nothing to the journal. The helpers take plain
 * values and keep no state. NextIndex never reads Stage2, so its index matches a step only if the
 * flags follow Stage2 order. SelfTest checks the table's shape, its text rules and the helpers,
 * and collects every failure instead of stopping at the first.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Czysta logika rzemieślniczej ścieżki 9.7.5 – zero zależności od Unity.
    /// Lista dalszych kroków od Odłamków Esencji do Bifrostu.
    /// Pierwsze uruchomienie (i etap 1, i etap 2) – cicho.
    /// </summary>
    internal static class MagiaQuests975Rules
    {
        internal const string InitKey = "q:init975";

        /// <summary>
        /// One quest step. Id is the key matched by IndexOf and TitleOf. Pl/En are titles and
        /// HintPl/HintEn are hints. The fields are writable, but the table is filled only by the
        /// static initializer.
        /// </summary>
        internal sealed class Step
        {
            internal string Id, Pl, En, HintPl, HintEn;
        }

        /// <summary>
        /// Factory that keeps each Stage2 entry to a single call.
        /// </summary>
        private static Step S(string id, string pl, string en, string hpl, string hen)
        {
            return new Step { Id = id, Pl = pl, En = en, HintPl = hpl, HintEn = hen };
        }

        /// <summary>Piętnaście dalszych kroków w kolejności.</summary>
        internal static readonly Step[] Stage2 =
        {
            S("odlamki", "Odłamki Esencji", "Essence Shards",
                "Pokonani wrogowie zostawiają Odłamki Esencji – im groźniejszy wróg i dalsza kraina, tym więcej. Zbierz pierwsze.",
                "Defeated enemies leave Essence Shards – the tougher the foe and the farther the land, the more. Gather your first."),
            S("esencja", "Pierwsza Esencja", "The first Essence",
                "Postaw Przetwornik esencji: zamienia zbędne przedmioty i odłamki (100 odłamków) na Esencję. Esencja zasila Pas, zaklinanie, kowadło i Bifrost.",
                "Build the Essence Converter: it turns spare items and shards (100 shards) into Essence. Essence powers the Belt, enchanting, the anvil and the Bifrost."),
            S("pas", "Pas runiczny", "The rune belt",
                "Wytwórz Pas runiczny w Kręgu (skóra, żelazo, Esencja) i noś go w ekwipunku. Klawisz U otwiera panel Pasa – tam dobierasz efekty run na wyprawę.",
                "Make the Rune Belt in the Circle (leather, iron, Essence) and carry it. The U key opens the Belt panel – choose rune effects for the journey there."),
            S("drzewo", "Jotunowe Drzewo", "The Jotun Tree",
                "W Czarnym Lesie rosną tęczowe Jotunowe Drzewa. Zetnij jedno: daje Drewno Jotuna na budowle i sadzonkę, z której wyhodujesz własne drzewo.",
                "Rainbow Jotun Trees grow in the Black Forest. Fell one: it gives Jotun Wood for building and a sapling to grow your own tree."),
            S("paproc", "Paproć Jotuna", "Jotun Fern",
                "Runiczna Paproć rośnie parami w Czarnym Lesie, mniej więcej co 170 kroków. Zerwij Paproć Jotuna: w kociołku z miodem daje dwie Esencje.",
                "The Runic Fern grows in pairs in the Black Forest, roughly every 170 paces. Pick a Jotun Fern: brewed with honey it yields two Essences."),
            S("rdzen", "Rdzeń żywiołu", "An elemental core",
                "Pokonaj Żywiołaka: Ziemi w Czarnym Lesie i w Górach, Ognia nocą na Bagnach, Wody w Górach i na płyciznach, Powietrza w burzy na Równinach i w Górach. Każdy zostawia swój rdzeń.",
                "Defeat an Elemental: Earth in the Black Forest and Mountains, Fire at night in the Swamp, Water in the Mountains and shallows, Air in thunderstorms on the Plains and in the Mountains. Each leaves its core."),
            S("kapliczka", "Kapliczka żywiołu", "An elemental shrine",
                "Postaw kapliczkę żywiołu przy kamieniarni i złóż w niej rdzeń – dostaniesz osłonę przed tym żywiołem na pięć minut.",
                "Build an elemental shrine at the stonecutter and offer a core – you get a ward against that element for five minutes."),
            S("studnia", "Studnia Odyna", "Odin's Well",
                "Postaw Studnię Odyna przy warsztacie. Wybierz wydarzenie albo przywołaj stwora – także Żywiołaka, gdy szukasz jego rdzenia.",
                "Build Odin's Well at a workbench. Choose an event or summon a creature – an Elemental too, when you need its core."),
            S("rytual", "Gwiezdny rytuał", "The Star ritual",
                "Narysuj pentagram, postaw przy jego wierzchołkach pięć pochodni rytualnych, wysyp w środek 100 Esencji i z Księgą w ręce naciśnij E. Gwiezdna bryła spada 300–500 m dalej – pochodnie wskazują kierunek. Wydobądź z niej gwiezdny metal kilofem z brązu albo lepszym.",
                "Draw a pentagram, place five ritual torches at its points, drop 100 Essence in the middle and press E with the Book in hand. A star chunk falls 300–500 m away – the torches point the way. Mine star metal from it with a bronze pickaxe or better."),
            S("stal", "Gwiezdna stal", "Star steel",
                "Wrzuć gwiezdny metal do pieca hutniczego – przetopi się jeden do jednego na Gwiezdną stal.",
                "Put star metal into a blast furnace – it smelts one-to-one into Star steel."),
            S("kociolek", "Kociołek runiczny", "The runic cauldron",
                "Postaw Kociołek runiczny nad paleniskiem. Warzy Esencję z ziół (oset, moroszka, jęczmień) taniej niż Przetwornik.",
                "Build the Runic Cauldron over a hearth. It brews Essence from herbs (thistle, cloudberry, barley) more cheaply than the Converter."),
            S("wywar", "Wywar runiczny", "A runic brew",
                "Uwarz w kociołku wywar jednej z run – na przykład Wywar Berkano albo Żar Kenaz. Wywar daje moc runy bez rysowania znaku.",
                "Brew a rune's draught in the cauldron – for example Berkano Brew or Kenaz Embers. A brew gives a rune's power without drawing the sign."),
            S("kowadlo", "Runiczne kowadło", "The runic anvil",
                "Postaw Runiczne kowadło blisko kuźni. Potrzebuje Gwiezdnej stali – to ona jest początkiem broni inżyniera.",
                "Build the Runic Anvil near a forge. It needs Star steel – that is where the engineer's weapons begin."),
            S("bron", "Broń inżyniera", "An engineer's weapon",
                "Wykuj na kowadle pierwszą broń: Żądło, Szronnicę, Rój, Tarczę Thurisaz, Gromnicę albo Młot Jotunów. Każda wymaga Gwiezdnej stali, także przy ulepszaniu.",
                "Forge your first weapon on the anvil: Sting, Frostbite, Swarm, Thurisaz Shield, Thunderer or the Jotun Hammer. Each needs Star steel, upgrades too."),
            S("bifrost", "Bifrost", "Bifrost",
                "Postaw Bifrost i połącz dwa miejsca tęczowym mostem. Most płaci przepływem, nigdy eitrem gry.",
                "Build a Bifrost and join two places with a rainbow bridge. The bridge pays with flow, never with the game's eitr."),
        };

        /// <summary>Zakaz skrótów w podpowiedziach.</summary>
        private static readonly string[] Banned =
        {
            " HP", " CD", " DoT", " AoE", "buff", " Y/s", "LPM", "PPM"
        };

        /// <summary>Pierwsze uruchomienie etapu – w ogóle bez wpisu do dziennika.</summary>
        internal static bool Silent(bool stage2, bool firstRunStage1, bool firstRunStage2)
        {
            // The first run of stage 1 is silent whatever stage2 says. The first run of stage 2 is
            // silent only while stage2 is true. So Silent(false, false, true) is false, because
            // the stage-2 first-run flag is ignored during stage 1.
            return firstRunStage1 || (stage2 && firstRunStage2);
        }

        private static int IndexOf(string id)
        {
            // Linear scan that returns the first match or -1. The order check in SelfTest relies
            // on -1 to fail when a step is absent.
            for (int i = 0; i < Stage2.Length; i++) if (Stage2[i].Id == id) return i;
            return -1;
        }

        internal static string TitleOf(string id, bool en)
        {
            // Unknown ids give null rather than an exception, and en picks the English title.
            foreach (var st in Stage2) if (st.Id == id) return en ? st.En : st.Pl;
            return null;
        }

        /// <summary>Indeks pierwszego niezrobionego kroku; -1 = wszystko zrobione.</summary>
        internal static int NextIndex(System.Collections.Generic.IList<bool> done)
        {
            // A null list gives the same -1 as "all done", so callers cannot tell the two apart.
            if (done == null) return -1;
            // Returns the first false flag. For example, {true, false, true} gives 1, while {true,
            // true} and an empty list give -1.
            for (int i = 0; i < done.Count; i++) if (!done[i]) return i;
            return -1;
        }

        /// <summary>
        /// Returns true only when nothing was added to bad. why joins all failures with "; " and is
        /// an empty string on success.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            var bad = new System.Collections.Generic.List<string>();
            var ids = new System.Collections.Generic.HashSet<string>();
            // Pins the table at exactly fifteen steps, so adding or removing one makes the test
            // fail.
            if (Stage2.Length != 15) bad.Add("liczba kroków " + Stage2.Length);
            foreach (var st in Stage2)
            {
                // Null entries, empty ids and duplicates (ids.Add returns false) are reported.
                // Their texts are not checked.
                if (st == null || string.IsNullOrEmpty(st.Id) || !ids.Add(st.Id)) bad.Add("id " + (st == null ? "null" : st.Id));
                else
                {
                    // All four texts must be non-empty.
                    if (string.IsNullOrEmpty(st.Pl) || string.IsNullOrEmpty(st.En) ||
                        string.IsNullOrEmpty(st.HintPl) || string.IsNullOrEmpty(st.HintEn)) bad.Add("teksty " + st.Id);
                    foreach (string b in Banned)
                    {
                        // Because && binds tighter than ||, each hint is guarded by its own null
                        // check. The match is ordinal and case-sensitive, and most tokens carry a
                        // leading space. So " HP" is caught mid-sentence, but "HP" at the very
                        // start of a hint, or "Buff", would pass.
                        if (st.HintPl != null && st.HintPl.IndexOf(b, StringComparison.Ordinal) >= 0 ||
                            st.HintEn != null && st.HintEn.IndexOf(b, StringComparison.Ordinal) >= 0) bad.Add("skrót '" + b.Trim() + "' w " + st.Id);
                    }
                }
            }
            // The chain must begin at the shards step and end at the Bifrost step.
            if (Stage2.Length > 0 && Stage2[0].Id != "odlamki") bad.Add("pierwszy krok");
            if (Stage2.Length > 0 && Stage2[Stage2.Length - 1].Id != "bifrost") bad.Add("ostatni krok");
            // kolejność w łańcuchu: rytuał–stal–kociołek–wywar–kowadło–broń
            int ri = IndexOf("rytual"), si = IndexOf("stal"), ki = IndexOf("kociolek"),
                wi = IndexOf("wywar"), ai = IndexOf("kowadlo"), bi = IndexOf("bron");
            // The six steps must sit at consecutive indexes in this order. A missing rytual gives
            // ri = -1 and fails here.
            if (ri < 0 || si != ri + 1 || ki != si + 1 || wi != ki + 1 || ai != wi + 1 || bi != ai + 1)
                bad.Add("kolejność rytuał–stal–kociołek–wywar–kowadło–broń");
            // kowadło i broń tylko na Gwiezdną stal, bez wzmianki o gwiezdnym metalu
            if ((Stage2[ai].HintPl + Stage2[ai].HintEn + Stage2[bi].HintPl + Stage2[bi].HintEn).Contains("gwiezdnego metalu") ||
                (Stage2[ai].HintEn + " " + Stage2[bi].HintEn).IndexOf("star metal", StringComparison.OrdinalIgnoreCase) >= 0) bad.Add("kowadło/broń nadal mówią o gwiezdnym metalu");
            // At least one of the two Polish hints (anvil or weapon) must name Gwiezdna stal in
            // this exact inflected form.
            if (!(Stage2[ai].HintPl + Stage2[bi].HintPl).Contains("Gwiezdnej stali")) bad.Add("kowadło/broń bez Gwiezdnej stali");
            // helpery jednostkowe
            if (NextIndex(new[] { true, false, true }) != 1 || NextIndex(new[] { true, true }) != -1 ||
                NextIndex(new bool[0]) != -1) bad.Add("następny krok");
            // Checks the truth table of Silent: both first-run cases silent, plus two cases that
            // must not be.
            if (!Silent(true, false, true) || !Silent(false, true, false) ||
                Silent(false, false, true) || Silent(true, false, false)) bad.Add("ciche pierwsze uruchomienie etapu");
            // Confirms a known Polish title, and confirms that an unknown id returns null.
            if (TitleOf("paproc", false) != "Paproć Jotuna" || TitleOf("x", true) != null) bad.Add("tytuł");
            // Every failure is reported together, not just the first.
            why = string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }
    }
}
