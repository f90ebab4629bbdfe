/*
 * Turns rune-book text that gives spell costs in eitr into wording about Y taken from flow, using
 * the live numbers in a BookFlowNums. Field is the entry point. For a rune and field it either
 * returns a fully rewritten text (a MagiaRuneLore text or Whole), or it patches the given text
 * with the exact pairs from Swaps, rescales Naudiz level figures and appends a How tail. Every
 * Field result then passes through Units, which converts any eitr amounts and words still left. N,
 * G, Upkeep, Cast, LightThrow and Click build the numeric phrases, with N printing Polish decimal
 * commas. BindCost builds a separate cost line, and SelfTest checks fixed expected substrings
 * against default numbers and against zeroed growth.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    // Rewrites the rune book's cost sentences from eitr into Y of flow. Each spell sentence is either rebuilt whole from the
    // live numbers (BookFlowNums) or patched by exact old/new pairs, and whatever eitr wording is left goes through Units().
    internal static class MagiaBookFlowRules
    {
        /// <summary>
        /// The 15-minute circle sentence shared by several How fields (Berkano, Jeran, Fehu,
        /// Tiwaz), each of which swaps it for New15. R matches it ordinally, so a difference of one
        /// character or punctuation mark leaves the old sentence in the book.
        /// </summary>
        internal const string Old15 =
            "Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu.";

        internal const string PozogaLore =
            "Pożogi nie rzuca się w biegu. To ogień końca świata, który trzeba wymodlić: stoisz z otwartą dłonią i karmisz go przepływem, póki żar nie dojrzeje, a jedno zawahanie gasi wszystko, co zebrałeś. ";

        // "5 eitru na sekundę" and "150 eitru", with an optional Polish decimal comma.
        private static readonly Regex s_perSec = new Regex("(\\d+(?:,\\d+)?) eitru na sekundę", RegexOptions.CultureInvariant);
        /// <summary>
        /// A bare "x eitru" would also match inside "x eitru na sekundę", because the word boundary
        /// falls before the space. Units therefore runs s_perSec first, so per-second amounts
        /// become Y/s instead of "Y na sekundę".
        /// </summary>
        private static readonly Regex s_amount = new Regex("(\\d+(?:,\\d+)?) eitru\\b", RegexOptions.CultureInvariant);

        /// <summary>
        /// Formats a number for the book. Whole values print as plain integers, and anything else
        /// prints with at most two decimals and a comma. For example, 8 gives "8", 0.5 gives "0,5"
        /// and 2.375 gives "2,38".
        /// </summary>
        internal static string N(float v)
        {
            // Rounds to two decimals with Math.Round's default round-half-to-even on the scaled
            // value. 2.375 × 100 is exactly 237.5 in float, which rounds to the even 238 and
            // prints as 2,38.
            float r = (float)Math.Round((double)(v * 100f)) / 100f;
            // Dividing by 100f can leave a float a hair off an integer, such as 7.9999995. The
            // 0.005 tolerance still treats it as 8 and prints "8". A value such as 7.99 differs by
            // 0.01 and keeps its decimals.
            if (Math.Abs(r - Math.Round((double)r)) < 0.005f) return ((int)Math.Round((double)r)).ToString(CultureInfo.InvariantCulture);
            // A book says "0,7", not "0.7".
            return r.ToString("0.##", CultureInfo.GetCultureInfo("pl-PL"));
        }

        /// <summary>
        /// Builds the optional growth suffix for a stream, such as ", +0,5 co 15 s", appended
        /// inside the parentheses of Ctl lines and the Othala and Fehu texts.
        /// </summary>
        internal static string G(float per, int sec)
        {
            // Written as !(per > 0f) so that zero, negative and NaN values all produce an empty
            // suffix. With growth switched off, no "+… co … s" text appears at all.
            if (!(per > 0f)) return "";
            return ", +" + N(per) + " co " + sec.ToString() + " s";
        }

        internal static string Upkeep(BookFlowNums n, string noun)
        {
            // The constant-load sentence appears only when Circle exceeds 0.001, so a zero or
            // near-zero circle load leaves just the lifetime sentence. The self-test expects
            // default numbers to give "0,5 Y/s" here.
            string load = n.Circle > 0.001f ? "Póki " + noun + " stoi, stale obciąża przepływ: " + N(n.Circle) + " Y/s. " : "";
            // Always states the lifetime without a pillar (LifeMin minutes, expected as "8
            // minutach" by default) and that a rune pillar pays from its own pool indefinitely.
            // New15, the Whole texts and several Swaps pairs reuse this sentence.
            return load + "Bez słupa gaśnie po " + N(n.LifeMin) + " minutach; w słupie runicznym płaci z jego trwałej puli i stoi bez końca.";
        }

        internal static string Cast(string becomes)
        {
            // The becomes argument is a short clause such as "krąg staje" or "znak powstaje". It
            // is inserted as the subject of "only at 100%", so it must read as a sentence fragment
            // in Polish.
            return "Koszt w Y zbierasz z wolnego przepływu, póki trzymasz przycisk; " + becomes + " dopiero przy 100%, a wcześniejsze puszczenie rozprasza zebraną energię.";
        }

        internal static string LightThrow(BookFlowNums n, string what)
        {
            // Without the Light option, the rune has no quick charged throw, and the text only
            // says energy is gathered from free flow while holding. Both branches end with a space
            // so callers can concatenate the next sentence directly.
            if (!n.Light) return "Energię " + what + " zbierasz z wolnego przepływu, póki trzymasz przycisk. ";
            // With Light on, a short click spends one charge and no flow, while a longer hold
            // fills from flow without a charge.
            return "Szybkie kliknięcie to lekki rzut za 1 ładunek, bez przepływu; dłuższe trzymanie nasyca " + what + " z wolnego przepływu i nie zużywa ładunku. ";
        }

        internal static string Click(BookFlowNums n, string cost)
        {
            // Gives the click cost as "<cost> Y z przepływu" when Light is off. The cost string
            // comes from the caller verbatim (for example "10" for Mannaz and "8" for Ehwaz) and
            // is not formatted by N.
            if (!n.Light) return cost + " Y z przepływu";
            return "1 ładunek, bez przepływu";
        }

        /// <summary>
        /// Converts an eitr-per-second figure into Y/s by multiplying by n.Stream. The self-test
        /// expects 5.5 to come out as "1,38" with default numbers.
        /// </summary>
        private static string S(BookFlowNums n, float eitrPerSec)
        {
            return N(eitrPerSec * n.Stream);
        }

        private static string R(string t, string old, string neu)
        {
            // A null text stays null instead of throwing. string.Replace is ordinal and replaces
            // every occurrence, and an old string that is not present leaves the text unchanged
            // without any signal.
            return t != null ? t.Replace(old, neu) : null;
        }

        /// <summary>
        /// Replacement for Old15. It drops the old fixed "15 minutes" and takes the limit from
        /// Upkeep, so it follows LifeMin and Circle.
        /// </summary>
        internal static string New15(BookFlowNums n)
        {
            // The closing sentence refers back to the limit Upkeep has just stated: topping up
            // does not extend it.
            return "Pula schodzi tylko przy pracy; pusta znika od razu. " + Upkeep(n, "krąg") + " Dolewanie nie przedłuża tego limitu.";
        }

        // Exact old/new sentence pairs for one book field of one rune.
        internal static string[][] Swaps(string rune, string field, BookFlowNums n)
        {
            // The key is "Rune.Field". Several labels can share one body, as with the
            // Thurisaz/Naudiz bond lines and the Ingwaz/Laguz controls.
            switch (rune + "." + field)
            {
                // Only level-1 wording changes here; no number depends on BookFlowNums.
                case "Hagalaz.L1":
                    return P(
                        "Poziom 1: podstawowe przywołania i Ulv (ugryzienie 20), mała rezerwa limitu.",
                        "Poziom 1: podstawowe przywołania i Ulv (ugryzienie 20), lekkie obciążenie przepływu.");
                // Field applies these pairs one after another to the same text. An old string is
                // therefore searched for in text that earlier pairs may already have changed. The
                // 8 eitr/s stream becomes 8 × Stream Y/s through S.
                case "Berkano.How":
                    return P(
                        "do 60 metrów, 8 eitru na sekundę.", "do 60 metrów, i pije z przepływu " + S(n, n.Berkano) + " Y/s.",
                        "Po pierwszym ząbku krąg przestaje rosnąć sam.", "Po pierwszym ząbku krąg przestaje rosnąć sam. " + Cast("krąg staje"),
                        "odzyskują zdrowie z puli eitru.", "odzyskują zdrowie z puli kręgu.",
                        "E dolewa eitru (silniejsze leczenie", "E dolewa do puli z wolnego przepływu (silniejsze leczenie",
                        Old15, New15(n),
                        "1 eitru na sekundę za każdą sztukę na ruszcie", "1 Y/s z puli za każdą sztukę na ruszcie");
                // The Ctl line keeps the scaled stream and adds the growth suffix from G, which is
                // empty when GrowStream is not positive.
                case "Berkano.Ctl":
                    return P(
                        "(8 eitru na sekundę)", "(" + S(n, n.Berkano) + " Y/s z przepływu" + G(n.GrowStream, 15) + ")",
                        "E = dolej eitru do puli", "E = dolej do puli z przepływu");
                case "Berkano.Bond0":
                    return P(
                        "Othala: −25% eitru leczenia gdy glify związane / w bańce",
                        "Othala: −25% kosztu leczenia gdy glify związane / w bańce");
                // Only the per-metre rate is rescaled here. Isaz.How adds the held-beam growth
                // sentence as well.
                case "Isaz.Ctl":
                    return P(
                        "Każdy metr ponad start bierze 1 eitru więcej na sekundę.", "Każdy metr ponad start to " + S(n, 1f) + " Y/s więcej.");
                // The beam growth sentence is included only when IsazPer5s is positive. The
                // self-test expects "co 5 s ciągłego strumienia o 1 Y/s więcej" with default
                // numbers.
                case "Isaz.How":
                    return P(
                        "Każdy metr ponad start bierze 1 eitru więcej na sekundę.",
                        "Każdy metr ponad start to " + S(n, 1f) + " Y/s więcej."
                            + (n.IsazPer5s > 0f ? " Trzymana wiązka stale obciąża przepływ: co 5 s ciągłego strumienia o " + N(n.IsazPer5s) + " Y/s więcej (puszczenie zeruje)." : ""));
                // Same pattern as Berkano.How: the stream is scaled from n.Jeran, the casting rule
                // is appended after the size sentence and Old15 becomes New15.
                case "Jeran.How":
                    return P(
                        "na ciebie i na oswojone stworzenia w strumieniu, 6 eitru na sekundę.", "na ciebie i na oswojone stworzenia w strumieniu, " + S(n, n.Jeran) + " Y/s z przepływu.",
                        "Od wielkości przy stawianiu zależy koszt.", "Od wielkości przy stawianiu zależy koszt. " + Cast("krąg staje"),
                        Old15, New15(n),
                        "przytrzymaj E, aby wlewać eitr:", "przytrzymaj E, aby dolewać z wolnego przepływu:");
                case "Jeran.Ctl":
                    return P(
                        "(6 eitru na sekundę)", "(" + S(n, n.Jeran) + " Y/s z przepływu" + G(n.GrowStream, 15) + ")",
                        "E = wlewaj eitr do puli", "E = dolewaj do puli z przepływu");
                // Eihwaz and Ansuz describe the 30% reduction as lower load on flow instead of
                // lower eitr consumption.
                case "Eihwaz.How":
                    return P("lot zużywa 30% mniej eitru aż do lądowania", "lot obciąża przepływ o 30% mniej aż do lądowania");
                case "Eihwaz.Syn":
                    return P(
                        "zwykły lot i uderzenia skrzydłami zużywają 30% mniej eitru.",
                        "zwykły lot i uderzenia skrzydłami obciążają przepływ o 30% mniej.");
                // Besides the stream rate, several sentences about pool-fed furnaces are reworded
                // so that none of them still names eitr.
                case "Fehu.How":
                    return P(
                        "około dwa razy, 4 eitru na sekundę.", "około dwa razy, " + S(n, n.Fehu) + " Y/s z przepływu.",
                        "Strumienia nie ma i eitr nie schodzi.", "Strumienia nie ma i przepływ nie schodzi.",
                        "po pierwszym ząbku przestaje rosnąć sam).", "po pierwszym ząbku przestaje rosnąć sam). " + Cast("krąg staje"),
                        "przytrzymaj E, aby wlewać eitr do puli.", "przytrzymaj E, aby dolewać do puli z wolnego przepływu.",
                        "zamiast węgla zużywają eitr z puli.", "zamiast węgla zużywają energię z puli.",
                        "krąg dopełnia go eitrem;", "krąg dopełnia go z puli;",
                        "(nie kosztuje to eitru, ale pula nie może być pusta)", "(nie ubywa przez to puli, ale nie może być pusta)",
                        Old15, New15(n));
                case "Fehu.Ctl":
                    return P("E = wlewaj eitr do puli", "E = dolewaj do puli z przepływu");
                case "Fehu.Syn":
                    return P("węgiel z eitru kosztuje o 20% mniej.", "węgiel z puli kosztuje o 20% mniej.");
                case "Fehu.Bond0":
                    return P("Kenaz: −20% eitr za węgiel", "Kenaz: −20% za węgiel z puli");
                // The whole old sentence, with its fixed per-second rate and 15/30 charge figures,
                // is replaced by the LightThrow text and a sentence without numbers. Those figures
                // are not carried over.
                case "Tiwaz.How":
                    return P(
                        "Trafiony wróg zwalnia na czas z eitru pocisku: 3 eitru na sekundę. Kolejne trafienia dokładają czas, aż do 40 sekund. Krótkie puszczenie to 15 eitru (5 sekund), pełne trzymanie to 30 eitru (10 sekund).",
                        LightThrow(n, "grot") + "Trafiony wróg zwalnia tym dłużej, im więcej energii niesie pocisk; kolejne trafienia dokładają czas, aż do 40 sekund.",
                        "im dłużej ładujesz, tym większy krąg i wyższy koszt.", "im dłużej ładujesz, tym większy krąg i wyższy koszt. " + Cast("krąg staje"),
                        "E na glifie wlewa eitr do puli", "E na glifie dolewa do puli z wolnego przepływu",
                        Old15, New15(n));
                case "Tiwaz.Ctl":
                    return P("E = wlej eitr do puli", "E = dolej do puli z przepływu");
                case "Tiwaz.Bond2":
                    return P("2 eitru na sekundę z puli", "2 Y/s z puli kręgu");
                // Three fields share the same fixed "2 Y/s from the circle pool" wording, which
                // does not scale with Stream.
                case "Thurisaz.Bond0":
                case "Thurisaz.Bond1":
                case "Naudiz.Bond0":
                    return P("2 eitru na sekundę z kręgu", "2 Y/s z puli kręgu");
                case "Ansuz.Syn":
                    return P("zużywają 30% mniej eitru aż do lądowania", "obciążają przepływ o 30% mniej aż do lądowania");
                // Ansuz flight costs stay at a fixed 5 Y/s load and are not passed through S.
                case "Ansuz.L1":
                    return P(
                        "lot płasko 5 eitru na sekundę", "lot płasko: obciążenie 5 Y/s",
                        "podwaja ubytek", "podwaja obciążenie",
                        "zwiększa ubytek", "zwiększa obciążenie");
                case "Ansuz.L2":
                    return P(
                        ", 5 eitru na sekundę", ", obciążenie 5 Y/s",
                        "podwaja ubytek", "podwaja obciążenie",
                        "zwiększa ubytek", "zwiększa obciążenie");
                case "Ansuz.L3":
                case "Ansuz.L4":
                    return P(", 5 eitru na sekundę", ", obciążenie 5 Y/s");
                // Repeats the unit after the lower bound. Field later runs ScaleStream on Naudiz
                // level fields, and its pattern only catches numbers directly followed by " eitru
                // na sekundę", so both 2 and 3,5 now get scaled.
                case "Naudiz.L1":
                    return P("od 2 do 3,5 eitru na sekundę", "od 2 eitru na sekundę do 3,5 eitru na sekundę");
                case "Ansuz.Bond0":
                    return P("drain/klapa ×0.70", "obciążenie lotu ×0.70");
                // Click chooses between "10 Y z przepływu" and "1 ładunek, bez przepływu"
                // depending on n.Light.
                case "Mannaz.Ctl":
                    return P("(10 eitru, 3 ładunki co 8 s)", "(" + Click(n, "10") + ", 3 ładunki co 8 s)");
                // The overload sentence switches from a fixed 0.1 eitr per unit to 1 Y/s per
                // UruzExcessPerY units of excess.
                case "Uruz.How":
                    return P(
                        "(start 10 eitru)", "(start 10 Y z przepływu)",
                        "(30 Y albo 3,6 s trzymania na eitrze)", "(30 Y z przepływu)",
                        "koszt 8–25 Y (albo eitru)", "koszt 8–25 Y z przepływu",
                        "Sama z siebie nie zużywa eitru.", "Sama z siebie nie obciąża przepływu.",
                        "Eitr jest zużywany tylko wtedy, gdy jesteś przeciążony (nadwyżka × 0,1 eitru na sekundę); przy niedoborze eitru zwalniasz, a gdy eitru brakuje przez 3 sekundy, Uruz gaśnie z komunikatem i odporność przepada.",
                        "Gdy jesteś przeciążony, nadwyżka stale obciąża przepływ: 1 Y/s za każde " + N(n.UruzExcessPerY) + " jednostek ponad udźwig; gdy obciążenie przerośnie przepływ, po chwili łaski Uruz gaśnie i odporność przepada.");
                case "Uruz.Syn":
                    return P("Start 10 eitru i Szał bez zniżki.", "Start 10 Y i Szał bez zniżki.");
                case "Uruz.Ctl":
                    return P("(10 eitru, bez limitu czasu)", "(10 Y z przepływu, bez limitu czasu)");
                case "Uruz.L1":
                    return P("z wlanego eitru", "z wlanego przepływu");
                // The growth percentage is added only when GrowUruzPct is positive. The self-test
                // expects "+10% co minutę" with default numbers.
                case "Uruz.L4":
                    return P(
                        "(nadwyżka × 0,1 eitru na sekundę)",
                        "(1 Y/s za każde " + N(n.UruzExcessPerY) + " nadwyżki" + (n.GrowUruzPct > 0f ? ", +" + N(n.GrowUruzPct) + "% co minutę" : "") + ")");
                // TrimEnd drops the trailing space that LightThrow adds for a following sentence,
                // because here its text is the end of the replacement.
                case "Thurisaz.How":
                    return P(
                        "krótkie kliknięcie to 1 kolec, pełne ładowanie to 5.",
                        "krótkie kliknięcie to 1 kolec, pełne ładowanie to 5. " + LightThrow(n, "chmurę kolców").TrimEnd(),
                        "a ściana traci eitr (około 2,5 razy masa wroga)", "a ściana traci energię z puli (około 2,5 razy masa wroga)",
                        "E dolewa eitru, E z kółkiem myszy poszerza ją albo zwęża (poszerzenie kosztuje eitr).",
                        "E dolewa z wolnego przepływu, E z kółkiem myszy poszerza ją albo zwęża (poszerzenie kosztuje Y z przepływu).");
                case "Thurisaz.Ctl":
                    return P("E = dolej eitru", "E = dolej z przepływu");
                case "Thurisaz.Syn":
                    return P("(2 eitru na sekundę z kręgu)", "(2 Y/s z puli kręgu)");
                case "Naudiz.Syn":
                    return P("2 eitru na sekundę z puli kręgu", "2 Y/s z puli kręgu");
                // The worked example is rescaled by itself instead of being computed from the
                // formula. 9.5 is 2 at 2.5 m plus 7.5 extra metres at 1 each, all multiplied by
                // Stream. The hold growth sentence appears only when GrowNaudiz is positive.
                case "Naudiz.How":
                    return P(
                        "Zaklęcie kosztuje eitr co sekundę: 2 eitru na sekundę przy 2,5 metra i o 1 więcej za każdy metr ponad to (na przykład 9,5 eitru na sekundę przy 10 metrach).",
                        "Zaklęcie stale pije wolny przepływ: " + S(n, 2f) + " Y/s przy 2,5 metra i o " + S(n, 1f) + " Y/s więcej za każdy metr ponad to (na przykład " + S(n, 9.5f) + " Y/s przy 10 metrach)."
                            + (n.GrowNaudiz > 0f ? " Trzymana kula: +" + N(n.GrowNaudiz) + " Y/s co 10 s." : ""),
                        "albo zabraknie eitru.", "albo zabraknie wolnego przepływu.");
                case "Naudiz.Ctl":
                    return P("koszt eitru rośnie", "koszt w Y/s rośnie");
                // The fixed "15 to 27 eitr" cost is replaced by the LightThrow text, so those
                // figures do not appear in the result.
                case "Laguz.How":
                    return P(
                        "Bierze od 15 do 27 eitru.", LightThrow(n, "falę").TrimEnd(),
                        "i puść: powstaje znak.", "i puść: powstaje znak. " + Cast("znak powstaje"),
                        "Burza w tej kopule kosztuje więcej eitru.", "Burza w tej kopule szybciej opróżnia pulę.",
                        "Patrząc na znak: E dolewa eitr, prawy przycisk myszy łamie znak.", "Patrząc na znak: E dolewa do puli z wolnego przepływu, prawy przycisk myszy łamie znak.",
                        "Znak stoi najwyżej 15 minut i sam traci eitr; im gorsza pogoda, tym szybciej.", "Pula znaku sama topnieje, im gorsza pogoda, tym szybciej. " + Upkeep(n, "znak"),
                        "(przy ponad 1 eitru)", "(przy ponad 1 Y w puli)",
                        "mielący wiatrak kosztuje 0,1 eitru na sekundę", "mielący wiatrak bierze z puli 0,1 Y/s");
                // Ingwaz and Laguz controls share one pair.
                case "Ingwaz.Ctl":
                case "Laguz.Ctl":
                    return P("E = dolej eitru", "E = dolej z przepływu");
                case "Laguz.L1":
                    return P("spokojny koszt około 1,5 eitru na sekundę.", "w spokoju pula ubywa około 1,5 Y/s.");
                case "Ingwaz.How":
                    return P(
                        "sam lewy przycisk bez E nic nie stawia).", "sam lewy przycisk bez E nic nie stawia). " + Cast("znak powstaje"),
                        "E dolewa eitr do puli.", "E dolewa do puli z wolnego przepływu.",
                        "od razu ile eitru jest w środku, bez dolewania.", "od razu ile Y jest w puli, bez dolewania. " + Upkeep(n, "znak"));
                case "Dagaz.How":
                    return P(
                        "i puść z E: powstaje krąg.", "i puść z E: powstaje krąg. " + Cast("krąg staje"),
                        "Spokojne miejsce zużywa mało eitru.", "W spokojnym miejscu pula ubywa powoli.",
                        "E dolewa eitr i raz odpycha", "E dolewa do puli z wolnego przepływu i raz odpycha",
                        "Krąg stoi najwyżej 15 minut. Pusty znak znika.", "Pusty znak znika. " + Upkeep(n, "krąg"));
                case "Dagaz.Ctl":
                    return P("E = dolej eitru i odepchnij obłok", "E = dolej z przepływu i odepchnij obłok");
                case "Dagaz.L4":
                    return P("póki jest eitr.", "póki pula nie jest pusta.");
                // These pairs change what Gebo does in the text: Biorca fills storage from free
                // flow, and storage filled from flow is lost when the sign breaks instead of
                // returning.
                case "Gebo.How":
                    return P(
                        "Przytrzymane E przelewa: Biorca zabiera eitr od ciebie do magazynu, Dawca oddaje magazyn tobie.",
                        "Przytrzymane E na Biorcy wlewa do magazynu wolny przepływ; Dawca nie oddaje tobie zapasu z przepływu.",
                        "Pusty znak zostaje, aż go złamiesz.", "Pusty znak zostaje, aż go złamiesz. " + Upkeep(n, "znak"),
                        "W trakcie widać, ile eitru naprawdę wróci. Nadmiar ponad twój zapas przepada.", "Zapas wlany z przepływu przy złamaniu przepada.",
                        "Dawca dorzuca eitr własnym znakom", "Dawca dorzuca energię własnym znakom",
                        "zamienia pochłoniętą część na eitr.", "zamienia pochłoniętą część na zapas magazynu.");
                case "Gebo.Ctl":
                    return P("= złam i odbierz zapas.", "= złam (zapas z przepływu przepada).");
                case "Gebo.L4":
                    return P("do 40 eitru.", "do 40 Y.");
                // The old per-creature eitr reserve and 3-second timeout become a constant load on
                // flow with a grace period.
                case "Ehwaz.How":
                    return P(
                        "Eitr schodzi w trakcie.", "Cenę w Y zbierasz z wolnego przepływu w trakcie.",
                        "Wydany eitr nie wraca.", "Zebrana energia nie wraca.",
                        "Każde stworzenie trzyma rezerwę eitru i co chwilę losuje opór od 1 do 3 eitru na sekundę. Gdy eitr się skończy, masz 3 sekundy. Potem więź pęka.",
                        "Każda więź stale obciąża przepływ, a stworzenie co chwilę stawia opór od 1 do 3 Y/s, który też pije przepływ. Gdy obciążenie przerośnie przepływ, po chwili łaski więź pęka.");
                // The growth clause carries its own closing period, so both branches end the
                // sentence exactly once.
                case "Ehwaz.One":
                    return P(
                        "póki starcza eitru.",
                        "póki trzyma je twój przepływ" + (n.GrowEhwaz > 0f ? " (co 5 min więzi +" + N(n.GrowEhwaz) + " Y/s)." : "."));
                case "Ehwaz.Ctl":
                    return P("(8 eitru, 2 ładunki co 8 s)", "(" + Click(n, "8") + ", 2 ładunki co 8 s)");
                case "Ehwaz.L4":
                    return P("ile uniesie eitr,", "ile uniesie przepływ,");
                // The constant-load note uses the same 0.001 threshold on Circle as Upkeep.
                case "Pertho.How":
                    return P(
                        "Koszt 120 eitru.", "Koszt 120 Y zbierasz z wolnego przepływu, póki trzymasz.",
                        "lewy przycisk stawia pusty znak za 10 eitru.",
                        "lewy przycisk stawia pusty znak za 10 Y z przepływu." + (n.Circle > 0.001f ? " Postawiony znak stale obciąża przepływ: " + N(n.Circle) + " Y/s." : ""),
                        "żeby wlać eitr z paska, aż będzie 700.", "żeby dolewać z wolnego przepływu, aż będzie 700 Y.");
                case "Pertho.Syn":
                    return P("Znak napełniasz z własnego paska.", "Znak napełniasz z własnego przepływu.");
                case "Pertho.Ctl":
                    return P("E na znaku = wlej z paska", "E na znaku = dolej z przepływu");
                case "Pertho.L5":
                    return P("Powrót do grobu 120,", "Powrót do grobu 120 Y z przepływu,");
                // With no pairs, Field leaves the given text unpatched. A How field still gets any
                // tail, and Units still converts leftover eitr wording.
                default:
                    return null;
            }
        }

        // Turns a flat old, new, old, new, ... list into pairs.
        private static string[][] P(params string[] pairs)
        {
            // Pairs are built from consecutive elements. With an odd count, integer division
            // silently drops the final unpaired string, and with no arguments the result is an
            // empty array.
            string[][] result = new string[pairs.Length / 2][];
            for (int i = 0; i < result.Length; i++)
                result[i] = new string[] { pairs[2 * i], pairs[2 * i + 1] };
            return result;
        }

        // Fields that are written anew instead of patched.
        internal static string Whole(string rune, string field, BookFlowNums n)
        {
            // Built before the switch for every key, and used only in Wunjo.How.
            string circleUpkeep = Upkeep(n, "krąg");
            switch (rune + "." + field)
            {
                // A full replacement text. Field returns it instead of the stored text and does
                // not apply Swaps or tails to it.
                case "Sowilo.How":
                    return "Załóż runę albo wybierz ją w Księdze Run. " + LightThrow(n, "pocisk") + "Pocisk światła leci w celownik; trafiony wróg jest oślepiony i stoi w miejscu (bez dodatkowych obrażeń), a nad nim krążą trzy żółte gwiazdki. Trafiona podłoga zatrzymuje małe światło: słabsi wrogowie w nim nie atakują, a świeci tym dłużej, im więcej energii niesie pocisk. Naciśnij E w trakcie ładowania, żeby zamiast pocisku postawić krąg światła. " + Cast("krąg staje") + " Koło zaczyna od najmniejszego i rośnie, póki trzymasz; kółko przy stawianiu ustawia wysokość kulki, a przy stojącym kręgu (celownik na kuli) jego wielkość. Stojąc w zasięgu i patrząc na kulę kręgu: E ją podnosi, prawy przycisk trzymany 1,5 sekundy ją gasi. Niesiona kula nie odstrasza stworów. Q + PPM: Redukcja (stożek do 8 m; najsłabsze ~2 s, najsilniejsze ~6 s od startu trzymania; wszystkie runy).";
                case "Sowilo.Ctl":
                    return "Sterowanie: lewy przycisk = pocisk światła w celownik (szybki klik z ładunku, trzymanie z przepływu). Trafienie wroga oślepia go i trzyma w miejscu (bez dodatkowych obrażeń). E podczas ładowania = krąg, kółko = wysokość. Stojąc w świetle kręgu, z celownikiem na kuli: E = podnieś, prawy przycisk przytrzymaj 1,5 sekundy = zgaś.";
                case "Sowilo.L1":
                    return "Poziom 1: pocisk albo krąg; ich energię zbierasz z wolnego przepływu.";
                case "Wunjo.How":
                    return "Wybierz Wunjo w Księdze Run. Trzymaj lewy przycisk: koło wokół ciebie rośnie, a energia wycia napływa z wolnego przepływu. Puść: wycie spokoju na ten zasięg – wrogowie w pobliżu puszczają pościg, a słabsi uciekają. Naciśnij E w trakcie trzymania, żeby postawić krąg; kółko myszy ustawia jego wielkość ręcznie (w górę większy, w dół mniejszy), a od wielkości zależy koszt. " + Cast("krąg staje") + " Zwierzęta wchodzą w krąg i uspokajają się. Patrząc na glif: E odnawia czas z wolnego przepływu (pełne odnowienie za około 60% kosztu podstawowego), prawy przycisk myszy trzymany 1,5 sekundy łamie krąg. " + circleUpkeep + " Odnawianie nie przedłuża tego limitu. Spokój dziczy: tylko gdy nosisz amulet Wunjo (włączony, z ładunkiem), dziki i niedźwiedzie (także niedźwiedź z gór) cię nie atakują. Księga, krąg ani słup Wunjo tego nie dają. Gdy ty albo twój oswojony lub przywołany stwór zaatakuje któreś z nich, to jedno zwierzę zachowuje się dalej normalnie. Niedźwiedź ludożerca poluje zawsze.";
                // The summon load range and Ulv load come from SummonMin, SummonMax and Ulv. The
                // self-test expects "1–5 Y/s" and "Ulv 3 Y/s" with default numbers.
                case "Hagalaz.One":
                    return "Przywołuje nieumarłych sojuszników; każdy żywy przywołaniec stale obciąża przepływ (" + N(n.SummonMin) + "–" + N(n.SummonMax) + " Y/s, Ulv " + N(n.Ulv) + " Y/s).";
                case "Hagalaz.Lore":
                    return "Hagalaz to grad — gwałtowna siła, która kruszy to, co stoi na drodze. Dance Macabre nie tworzy życia, lecz wzywa cień ruchu: kości tańczą na rozkaz, póki trzyma je nić twojego przepływu. Każdy tancerz ciąży na niej osobno.";
                // Not a book field by itself. Field appends it to the patched Hagalaz.How, so it
                // starts with a space. The growth sentence is included only when GrowSummon is
                // positive.
                case "Hagalaz.HowTail":
                    return " Każdy żywy przywołaniec stale obciąża przepływ: od " + N(n.SummonMin) + " do " + N(n.SummonMax) + " Y/s według siły, Ulv " + N(n.Ulv) + " Y/s."
                        + (n.GrowSummon > 0f ? " Co 2 min życia stwora +" + N(n.GrowSummon) + " Y/s (najwyżej 2×)." : "")
                        + " Gdy obciążenie przerośnie przepływ, po chwili łaski ginie najnowszy.";
                // One long text with the stream scaled from n.Othala, the growth suffix from G,
                // the casting rule from Cast and the lifetime from Upkeep.
                case "Othala.How":
                    return "Załóż runę albo wybierz ją w Księdze Run. Trzymaj lewy przycisk: osłona stoi na tobie, około półtora metra, przejrzysta, z cienkimi liniami, i pije z przepływu " + S(n, n.Othala) + " Y/s" + G(n.GrowStream, 15) + ". Po puszczeniu gaśnie przez około 4 sekundy i nic już nie bierze. Cios i wrogi pocisk zatrzymują się na niej i nie dochodzą do ciała – to nie jest odporność jak przy Uruz. Twoje strzały i strzały sojuszników przechodzą, także ze środka na zewnątrz. Każdy zatrzymany cios i pocisk kosztuje 2 Y i 0,1 Y za każdy punkt obrażeń z zapasu do 20 Y, który ładuje się z przepływu, póki trzymasz osłonę; gdy zapasu nie starcza, osłona pęka i cios przechodzi. Naciśnij E w trakcie, aby postawić bańkę; kółko ustawia wielkość (w górę większa, w dół mniejsza, po pierwszym ząbku przestaje rosnąć sama). " + Cast("bańka staje") + " W środku (3–4 metry, w słupie do 6): sucho, ochrona przed pogodą, komfort i szybsze odnawianie sił. Wrogowie nie gubią celu: bańka zatrzymuje ich ciosy w graczy w środku, a każdy cios skraca ją o 2 sekundy i 0,1 sekundy za każdy punkt obrażeń. W bańce można budować, a ze środka można strzelać i atakować na zewnątrz. Po wyjściu zostaje około 5 sekund komfortu, bez żadnej kary. W bańce nikt nie przywoła chowańca Algiz ani sługi Hagalaz. Patrząc na glif: E odnawia czas z wolnego przepływu (pełne odnowienie około 120% ceny bańki), prawy przycisk trzymany 1,5 sekundy łamie bańkę. " + Upkeep(n, "bańka") + " Odnawianie nie przedłuża tego limitu.";
                case "Othala.Syn":
                    return "Więź z Kenazem: ciepło bierze z puli 1 Y/s zamiast 2. Z Berkano: leczenie w bańce kosztuje o 25% mniej.";
                case "Othala.Bond0":
                    return "Kenaz: ciepło 1 Y/s zamiast 2";
                case "Othala.Bond1":
                    return "Berkano: leczenie −25% kosztu w bańce";
                case "Berkano.Lore":
                    return "Berkano to brzoza — młodość, wzrost i uzdrowienie. Glif zakorzenia się w ziemi jak młody pień, a wokół niego płynie życiodajny sok. Gdy przy glifie dolewasz przepływ, sok gęstnieje — szybsze leczenie i oddech kondycji, za wyższą cenę.";
                case "Jeran.One":
                    // States LifeMin and Circle directly without Upkeep's threshold, so the load
                    // figure appears even when Circle is zero.
                    return "Glif wzrostu: przyspiesza rośliny z puli kręgu; bez słupa stoi najwyżej " + N(n.LifeMin) + " minut i stale obciąża przepływ (" + N(n.Circle) + " Y/s).";
                case "Jeran.Lore":
                    return "Jera to rok i żniwo — cykl, który dojrzewa we właściwym czasie. Glif nie zastępuje ziemi: przyspiesza to, co już rośnie. Im pełniejsza pula, tym szybszy rytm pór — aż do stropu, by świat nie pękł.";
                // Uses LightSecondsMax when positive and 150 seconds otherwise. The growth clause
                // multiplies GrowEihwaz by LightSeconds for the load reached at the end: the
                // self-test expects 0.05 × 60 to print as "po 60 s – 3 Y/s".
                case "Eihwaz.Ctl":
                    return "Sterowanie: lewy przycisk ładuj i puść = wzmocnienie na siebie (energia z przepływu); ponowny rzut odnawia czas, prawy przycisk = przerwij albo zakończ. Przytrzymaj E (od 0,6 s, nie na obiekt) = Zwinny krok: " + N(n.LightSeconds) + "–" + N(n.LightSecondsMax > 0f ? n.LightSecondsMax : 150f) + " s (ładuj dłużej) skoki, hak i sprint bez kondycji. Wejście " + N(n.LightY) + " Y z przepływu (zbierane, póki trzymasz E) i 1 ładunek"
                        + (n.GrowEihwaz > 0f ? "; potem obciążenie rośnie o " + N(n.GrowEihwaz) + " Y/s co sekundę (po " + N(n.LightSeconds) + " s – " + N(n.GrowEihwaz * n.LightSeconds) + " Y/s)" : "")
                        + ". Krótki lewy przycisk = zryw 7 m, także w wodzie (" + Click(n, "12") + "; 4 ładunki, 1 wraca co 6 s).";
                case "Kenaz.One":
                    return "Krąg ognia: obrażenia, spowolnienie na krawędzi, ciepło w zimnie; E dolewa do puli z przepływu.";
                case "Kenaz.Lore":
                    return "Kenaz to pochodnia — wiedza rozpalona w ciemności i ogień, który strzeże. Krąg pali wrogów, a w zimnie oddaje ciepło z własnej puli. To nie żywioł bez kontroli: to strażnik o stałym zasięgu, karmiony przepływem runisty, który ciąży mu, póki płomień stoi.";
                case "Kenaz.Syn":
                    return "Więź z Othalą: ciepło za 1 Y/s z puli. Więź z Thurisaz: gdy mag stoi w kręgu, kolce i ściana podpalają (2 Y/s z puli kręgu). Zwierzę zabite ogniem Kenaza zostawia pieczone mięso. Oswojone zwierzęta są zawsze bezpieczne.";
                case "Kenaz.Bond0":
                    return "Othala: ciepło 1 Y/s zamiast 2";
                case "Kenaz.Bond1":
                    return "Thurisaz: stoisz w kręgu → kolce/ściana podpalają · 2 Y/s z puli";
                case "Raidho.Lore":
                    return "Raidho to droga i wóz — rytm podróży, która prowadzi z powrotem do swoich. Kręgi drogi łączą się w sieć, a każda kotwica jest węzłem napiętym na nici twojego przepływu: póki stoi, ciągnie z niej po trochu.";
                // Appended to Raidho.How. When Circle is 0.001 or less, only the portal-cost
                // sentence remains.
                case "Raidho.HowTail":
                    return " Przejście przez portal kosztuje cenę przejścia w Y, zbieraną z wolnego przepływu."
                        + (n.Circle > 0.001f ? " Każda postawiona kotwica stale obciąża przepływ: " + N(n.Circle) + " Y/s." : "");
                case "Raidho.L1":
                    return "Poziom 1: przejście 150 Y z przepływu · 2 portale.";
                case "Raidho.L2":
                    return "Poziom 2: 130 Y · 2 portale.";
                case "Raidho.L3":
                    return "Poziom 3: 110 Y · 2 portale.";
                case "Raidho.L4":
                    return "Poziom 4: 90 Y · 3 portale · także portale innych graczy (płacisz z własnego przepływu).";
                // Starts with G's suffix right after the subject. With growth off, the sentence
                // continues with no "co 15 s" text, which the zero-growth self-test checks.
                case "Fehu.One":
                    return "Strumień skraca czas jednego urządzenia" + G(n.GrowStream, 15) + ". Krąg karmi piece energią z puli zamiast węgla, a wypalarka ma szansę na dodatkowy węgiel.";
                case "Fehu.Lore":
                    return "Fehu to bydło i bogactwo ruchome — nie skarb w skrzyni, lecz praca, która mnoży plon. Krąg nie karmi pieca węglem z worka: oddaje za żar to, co wlał runista. W wypalarce czasem rodzi się węgiel ponad miarę — dar drogi, nie kradzież.";
                case "Ansuz.Lore":
                    return "Ansuz to oddech Odyna: zmiana perspektywy i przyjęcie możliwości innego ciała. Cudza skóra nie jest darem, lecz pożyczką — płacisz za nią przepływem, a im dłużej ją nosisz, tym mocniej ciąży.";
                // Form549 switches between two wordings of the transformation cost, one-time entry
                // versus a constant per-form load, and also adds the slower-growth Eihwaz
                // sentence. The per-minute growth rates come from FormPerMin and FormShiftPerMin
                // either way.
                case "Ansuz.HowTail":
                    return (n.Form549
                            ? " Przemiana kosztuje jednorazowo (pierścień E z wolnego przepływu) i wymaga co najmniej 1 Y/s wolnego przepływu; postać nie ma stałego obciążenia na start."
                            : " Każda postać to stałe obciążenie przepływu: wilk i troll 2 Y/s, kruk, wąż, smok i pozostałe 3 Y/s (z więzią Eihwaz taniej).")
                        + " Obciążenie rośnie o " + N(n.FormPerMin) + " Y/s na minutę w postaci, a gdy trzymasz Shift – o " + N(n.FormShiftPerMin) + " Y/s na minutę (sam Shift nic nie kosztuje). Po powrocie do ludzkiej postaci wraca do zera."
                        + (n.Form549 ? " Z więzią Eihwaz obciążenie rośnie o 30% wolniej." : "");
                case "Algiz.Lore":
                    return "Algiz to ochrona i łapy łosia — żywy sojusznik, nie cień. Runa wiąże zwierzęta Midgardu: dzika u boku, wilka w stadzie, młodego wyverna z gór, a na szczycie kamiennego golema. Każda więź to nić przepływu, która ciąży, póki chowaniec żyje.";
                // Same shape as the Hagalaz tail, without the Ulv figure.
                case "Algiz.HowTail":
                    return " Każdy żywy chowaniec stale obciąża przepływ: od " + N(n.SummonMin) + " do " + N(n.SummonMax) + " Y/s według siły."
                        + (n.GrowSummon > 0f ? " Co 2 min życia stwora +" + N(n.GrowSummon) + " Y/s (najwyżej 2×)." : "")
                        + " Gdy obciążenie przerośnie przepływ, po chwili łaski ginie najnowszy.";
                case "Uruz.Lore":
                    return "Uruz to siła tura — ciało, które przyjmuje cios i idzie dalej. Każda porcja przepływu wlana w runę hartuje skórę i kości. Dopiero mistrz Uruz uczy ciało nieść więcej, niż pozwala natura: ciężar zostaje w sakwach, a przepływ dźwiga każdy krok ponad limitem.";
                case "Gebo.One":
                    return "Magazyn energii. Biorca przyjmuje wolny przepływ, Dawca karmi twoje znaki. Zapas z przepływu nie wraca do dłoni.";
                case "Gebo.Lore":
                    return "Gebo to dar i wymiana. Jeden znak trzyma zapas, a forma mówi, w którą stronę płynie dar. Raz oddany przepływ nie wraca jednak do dłoni.";
                case "Pertho.Lore":
                    return "Pertho to los i powrót. Runa trzyma jedną szansę, utkaną z przepływu. Gdy jej użyjesz, trzeba ją szykować od nowa.";
                // A null here means Field patches the given text instead of replacing it.
                default:
                    return null;
            }
        }

        // Every "x eitru na sekundę" becomes the stream-scaled figure in Y/s.
        private static string ScaleStream(string t, BookFlowNums n)
        {
            // Each match's number is parsed after swapping the Polish comma for a dot, then
            // multiplied by Stream through S. For example, "5,5 eitru na sekundę" becomes 5.5 ×
            // Stream followed by " Y/s".
            return s_perSec.Replace(t, m =>
                S(n, float.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture)) + " Y/s");
        }

        /// <summary>
        /// Produces the final text of one book field. A missing BookFlowNums is replaced by a fresh
        /// default instance, so every helper can read fields without null checks.
        /// </summary>
        internal static string Field(string rune, string field, string text, BookFlowNums n)
        {
            if (n == null) n = new BookFlowNums();

            // For Lore fields, a MagiaRuneLore text takes precedence, and Whole is consulted only
            // when that returns null.
            string whole = field == "Lore"
                ? MagiaRuneLore.For(rune) ?? Whole(rune, field, n)
                : Whole(rune, field, n);
            // A whole text wins over the given text. When both are null, the result stays null and
            // Units returns it unchanged.
            string result = whole ?? text;

            // Patching runs only for given text. A replacement text from Whole or lore is never
            // patched again and never gets a tail.
            if (whole == null && result != null)
            {
                string[][] swaps = Swaps(rune, field, n);
                if (swaps != null)
                {
                    foreach (string[] pair in swaps)
                        result = R(result, pair[0], pair[1]);
                }
                // Covers every Naudiz field whose name starts with "L". This rescaling runs after
                // the pairs, so the Naudiz.L1 pair has already repeated the unit for its lower
                // bound.
                if (rune == "Naudiz" && field.StartsWith("L", StringComparison.Ordinal))
                    result = ScaleStream(result, n);

                // Only How fields get a tail, looked up as the pseudo-field "HowTail". Most runes
                // have none and keep their text as patched.
                string tail = field == "How" ? Whole(rune, "HowTail", n) : null;
                if (tail != null) result += tail;
            }
            // Units runs on every path, including whole texts, so any eitr wording left in any
            // branch still becomes Y or flow.
            return Units(result);
        }

        internal static string Units(string t)
        {
            // Null and empty text return as they are.
            if (string.IsNullOrEmpty(t)) return t;
            // Per-second amounts go first, so "5 eitru na sekundę" becomes "5 Y/s" before the
            // shorter amount pattern could turn it into "5 Y na sekundę".
            t = s_perSec.Replace(t, "$1 Y/s");
            t = s_amount.Replace(t, "$1 Y");
            // Remaining eitr words that have no number become flow words. The replacement is
            // always lowercase, whatever the case of the match.
            t = Regex.Replace(t, "eitru", "przepływu", RegexOptions.IgnoreCase);
            return Regex.Replace(t, "eitr", "przepływ", RegexOptions.IgnoreCase);
        }

        internal static bool HasEitr(string t)
        {
            // A case-insensitive substring check. It is true for any leftover form such as "eitru"
            // or "Eitr", and false for null.
            return t != null && t.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the cost line of a bind rune. Without flow, it keeps the old eitr wording. The
        /// cost is shown rounded to a whole number with Math.Round's default half-to-even rule.
        /// </summary>
        internal static string BindCost(bool flow, float cost, string cooldown, float freeYps)
        {
            string amount = ((int)Math.Round((double)cost)).ToString(CultureInfo.InvariantCulture);
            if (!flow) return "Koszt " + amount + " eitru, Odnowienie " + cooldown + ".";

            // The flow wording has no eitr in it, which the self-test checks with HasEitr.
            string text = "Koszt " + amount + " Y: zbierasz go z wolnego przepływu, póki trzymasz przycisk; zaklęcie budzi się dopiero przy 100%, a wcześniejsze puszczenie rozprasza całą zebraną energię.";
            // A free flow of 0.05 Y/s or less never reaches the division, so zero or tiny flow
            // gives no absurd or infinite time estimate.
            if (freeYps > 0.05f)
            {
                // Uses the unrounded cost and rounds up. For example, 400 / 7 ≈ 57.14 becomes 58
                // s, which the self-test expects.
                int seconds = (int)Math.Ceiling((double)(cost / freeYps));
                text += " Przy twoim obecnym wolnym przepływie (" + N(freeYps) + " Y/s) to około " + seconds.ToString(CultureInfo.InvariantCulture) + " s nieprzerwanego trzymania.";
            }
            return text + " Odnowienie " + cooldown + ".";
        }

        /// <summary>
        /// Runs a fixed list of string checks and returns true only when all pass. detail holds the
        /// number of checks on success, or the label of the first failing check otherwise.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int checks = 0;
            // A local function that counts every check and remembers only the first failure's
            // label, so later failures do not overwrite it.
            void T(bool ok, string what)
            {
                checks++;
                if (!ok && bad == null) bad = what;
            }

            BookFlowNums b = new BookFlowNums();
            // Checks integer output, a comma decimal and midpoint rounding of 2.375 up to 2,38.
            T(N(0.5f) == "0,5" && N(8f) == "8" && N(2.375f) == "2,38", "liczby po polsku");

            string upkeep = Upkeep(b, "krąg");
            T(upkeep.Contains("0,5 Y/s") && upkeep.Contains("8 minutach") && upkeep.Contains("trwałej puli"), "utrzymanie kręgu 0,5 Y/s, 8 min, słup");
            // Checks that per-second amounts are converted before plain amounts in one string.
            T(Units("150 eitru · 5 eitru na sekundę") == "150 Y · 5 Y/s", "jednostki");
            // Goes through Field on a Naudiz level field, so it covers the ScaleStream path: 5,5
            // eitr/s must come out as 1,38 Y/s with default numbers.
            T(Field("Naudiz", "L2", "sfera do 6 metrów (do 5,5 eitru na sekundę i dopłata za wrogów).", b).Contains("1,38 Y/s"), "strumień Naudiz po skali");
            T(BindCost(false, 400f, "60 sekund", 0f) == "Koszt 400 eitru, Odnowienie 60 sekund.", "bindruna – dawny koszt");

            string bind = BindCost(true, 400f, "60 sekund", 7f);
            // With 7 Y/s of free flow, the estimate must be 58 s, and the text must contain no
            // eitr.
            T(bind.Contains("400 Y") && bind.Contains("58 s") && !HasEitr(bind), "bindruna – przepływ i czas zbierania");

            string hagalazOne = Whole("Hagalaz", "One", b);
            T(hagalazOne.Contains("1–5 Y/s") && hagalazOne.Contains("Ulv 3 Y/s"), "przywołańce 1–5, Ulv 3");

            string ansuzTail = Whole("Ansuz", "HowTail", b);
            T(ansuzTail.Contains("rośnie o 0,5 Y/s na minutę")
                && ansuzTail.Contains("o 1 Y/s na minutę (sam Shift nic nie kosztuje)")
                && ansuzTail.Contains("kruk, wąż, smok i pozostałe 3 Y/s"),
                "przemiana 2/3 Y/s + 0,5 Y/s/min, z Shiftem 1 Y/s/min (0.40.523)");

            // The null-coalescing to "" keeps a null Field result from throwing inside Contains
            // and turns it into a failed check.
            T((Field("Isaz", "How", "Każdy metr ponad start bierze 1 eitru więcej na sekundę.", b) ?? "").Contains("co 5 s ciągłego strumienia o 1 Y/s więcej"), "0.40.516: wiązka Isaz 1 Y/s za 5 s");

            string eihwazCtl = Whole("Eihwaz", "Ctl", b);
            // Accepts either of two Zwinny krok wordings. It also requires the 20 Y entry cost and
            // the 0.05 × 60 = 3 Y/s growth figure.
            T((eihwazCtl.Contains("Zwinny krok: przez 60 s") || eihwazCtl.Contains("Zwinny krok: 60–150"))
                && eihwazCtl.Contains("Wejście 20 Y")
                && eihwazCtl.Contains("o 0,05 Y/s co sekundę (po 60 s – 3 Y/s)")
                && !eihwazCtl.Contains("udźwig"),
                "0.40.595: Zwinny krok Eihwaz zamiast udźwigu");
            T(Whole("Raidho", "HowTail", b).Contains("0,5 Y/s"), "kotwica 0,5 Y/s");

            // Every stream text that uses G must show the default growth suffix "+0,5 co 15 s".
            bool streamsGrow = (Field("Berkano", "Ctl", "(8 eitru na sekundę)", b) ?? "").Contains("+0,5 co 15 s")
                && (Field("Jeran", "Ctl", "(6 eitru na sekundę)", b) ?? "").Contains("+0,5 co 15 s")
                && Whole("Othala", "How", b).Contains("+0,5 co 15 s")
                && Whole("Fehu", "One", b).Contains("+0,5 co 15 s");
            T(streamsGrow, "0.40.517: strumienie +0,5 co 15 s");

            T(Whole("Algiz", "HowTail", b).Contains("Co 2 min życia stwora +0,5 Y/s (najwyżej 2×)")
                && Whole("Hagalaz", "HowTail", b).Contains("Co 2 min życia stwora +0,5 Y/s"),
                "0.40.517: przywołańce +0,5 co 2 min");
            // The first half is satisfied by the current Eihwaz wording. The second requires that
            // the Ansuz tail contains no "co 20 s".
            T((eihwazCtl.Contains("po 90 s +1") || eihwazCtl.Contains("co sekundę (po 60 s")) && !ansuzTail.Contains("co 20 s"),
                "0.40.517: Eihwaz po 90 s; 0.40.523: kruk bez Shift co 20 s");
            T((Field("Uruz", "L4", "(nadwyżka × 0,1 eitru na sekundę)", b) ?? "").Contains("+10% co minutę")
                && (Field("Ehwaz", "One", "póki starcza eitru.", b) ?? "").Contains("co 5 min więzi +0,5 Y/s"),
                "0.40.517: Uruz +10%, Ehwaz +0,5 co 5 min");
            T((Field("Naudiz", "How", "Zaklęcie kosztuje eitr co sekundę: 2 eitru na sekundę przy 2,5 metra i o 1 więcej za każdy metr ponad to (na przykład 9,5 eitru na sekundę przy 10 metrach).", b) ?? "").Contains("Trzymana kula: +0,5 Y/s co 10 s."),
                "0.40.517: Naudiz +0,5 co 10 s");

            // Zeroes the growth values, so this group checks that the optional growth clauses
            // disappear instead of printing zero increments.
            BookFlowNums flat = new BookFlowNums { GrowStream = 0f, GrowSummon = 0f, GrowRaven = 0f };
            T(!Whole("Fehu", "One", flat).Contains(" co 15 s")
                && !Whole("Algiz", "HowTail", flat).Contains("Co 2 min")
                && !Whole("Ansuz", "HowTail", flat).Contains("Kruk z Shiftem"),
                "0.40.517: bez wzrostu (zakres eitr) – bez dopisków");

            // Reports the count of checks only when every check passed. Otherwise it reports the
            // first failing label and not the count.
            detail = bad == null ? checks.ToString() + " sprawdzeń" : bad;
            return bad == null;
        }
    }
}
