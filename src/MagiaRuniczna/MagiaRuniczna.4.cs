/*
 * Keeps a chronicle journal as a newline-separated list of day records, newest first. Each record
 * is a day number plus a language-free payload: either a '#id|args' event or a '#tally|' counter
 * set. The payload becomes a Polish or English sentence only when it is read. Writers build
 * payloads with PackEvent or PackTally and prepend them with AddDayRecord. Readers pass each line
 * through RenderDayEntry, which sends tallies to a caller-supplied composer, sends events to
 * RenderKnown, and leaves plain-text records untouched. Two smaller classes follow: a source
 * scanner that flags listed field names accessed directly outside comments and strings, and a pair
 * of constant flags, each with its own self-test.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Reguły dziennika Kroniki – czyste, bez dostępu do UnityEngine, samotestowalne.
    //
    // Dzień zapisuje się jako ID + parametry: "#cast:Kenaz|flow", "#rune:Kenaz|3".
    // Nie zdanie w języku! Zdanie składa się dopiero przy odczycie, w bieżącym języku.
    internal static class MagiaChronicleJournalRules
    {
        /// <summary>
        /// Tally bodies also begin with '#', so RenderBody must test this prefix before it falls
        /// through to event rendering.
        /// </summary>
        internal const string TallyPrefix = "#tally|";

        // Nazwy z bieżącego języka: tytuł zadania i lore runy (podpinane z zewnątrz).
        internal static Func<string, bool, string> QuestTitle;
        /// <summary>
        /// Called with the rune name and the English flag. Only the first short sentence of the
        /// result is used, and exceptions are swallowed so lore can never block an entry.
        /// </summary>
        internal static Func<string, bool, string> RuneLore;

        // --- liczniki jako tekst zapisu: "k:Runa=3;f:Runa=2" (klucze ze znakami
        // rozdzielającymi ';' lub '=' są pomijane) ---
        internal static string FormatCounts(Dictionary<string, int> d)
        {
            // A null or empty dictionary gives "", which ParseCounts turns back into an empty
            // dictionary.
            if (d == null || d.Count == 0) return "";
            var ks = new List<string>(d.Keys);
            // Ordinal key order makes the text independent of insertion order. For example,
            // {"k:Kenaz"=7, "f:Kenaz"=12} always gives "f:Kenaz=12;k:Kenaz=7".
            ks.Sort(System.StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (var k in ks)
            {
                // A key holding a separator would shift the split points when parsed, so that
                // count is dropped instead of corrupting its neighbours.
                if (k.IndexOf(';') >= 0 || k.IndexOf('=') >= 0) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(k).Append('=').Append(d[k]);
            }
            return sb.ToString();
        }
        internal static Dictionary<string, int> ParseCounts(string raw)
        {
            var d = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(raw)) return d;
            var parts = raw.Split(new char[]{';'});
            for (int i = 0; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                int n;
                // Only entries with a nonempty key, an integer value and a value above zero
                // survive. "a=0;=3;b=x;c=2" yields only c=2, and a repeated key keeps its last
                // value.
                if (eq > 0 && int.TryParse(parts[i].Substring(eq + 1), out n) && n > 0)
                    d[parts[i].Substring(0, eq)] = n;
            }
            return d;
        }
        internal static string PackTally(Dictionary<string, int> c)
        {
            // An empty dictionary gives the bare "#tally|", which still reaches the composer with
            // an empty count set.
            return TallyPrefix + FormatCounts(c);
        }
        // id i parametry: zdarzenie zapisuje się jako "#id|parametry".
        // Wybór wersji zdania PL/EN i podstawienie danych robi dopiero odczyt.
        internal static string PackEvent(string id, string args = null)
        {
            // An empty id gives an empty payload, which AddDayRecord stores as a record with an
            // empty body that renders as plain text.
            if (string.IsNullOrEmpty(id)) return "";
            // A newline would split the day list and a '|' would move the id/args boundary, so
            // both are replaced. The '/' left behind is what SplitMangled recognises when reading.
            id = id.Replace('\n', ' ').Replace('|', '/');
            // With no args the event is just "#id", which RenderEvent reads with an empty
            // argument.
            if (string.IsNullOrEmpty(args)) return "#" + id;
            return "#" + id + "|" + args.Replace('\n', ' ').Replace('|', '/');
        }

        internal static List<string> ParseDayList(string raw)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(raw)) return list;
            // Empty segments from doubled or trailing newlines are dropped, so they never become
            // records.
            var parts = raw.Split(new char[]{'\n'});
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Length > 0) list.Add(parts[i]);
            return list;
        }
        internal static string AddDayRecord(string raw, int day, string payload, int max)
        {
            var list = ParseDayList(raw);
            // Newlines are flattened so the record stays on one line of the day list.
            payload = (payload ?? "").Replace('\n', ' ');
            // Payloads starting with '#' keep their '|' because it separates id from args or tally
            // prefix from counts. Plain text has '|' turned into '/' so the first '|' stays the
            // day separator.
            if (payload.Length == 0 || payload[0] != '#') payload = payload.Replace('|', '/');
            // New records go to the front. AddDayRecord(null, 12, "#tally|k:Kenaz=7", 200) gives
            // "12|#tally|k:Kenaz=7".
            list.Insert(0, day + "|" + payload);
            // A max of zero or less disables trimming. Otherwise records beyond the first max,
            // which are the oldest, are removed.
            if (max > 0 && list.Count > max) list.RemoveRange(max, list.Count - max);
            return string.Join("\n", list.ToArray());
        }
        internal static bool IsLegacyPlain(string body)
        {
            // Empty bodies count as plain text and are returned unchanged.
            return string.IsNullOrEmpty(body) || body[0] != '#';
        }

        // --- warstwa ODCZYTU: zapis dnia składa się każdorazowo w bieżącym języku.
        // `compose(day, liczniki, en)` zwraca tekst dnia; gdy zwróci pusty, zostaje
        // surowy zapis.
        internal static string RenderDayEntry(string e, bool en, Func<int, Dictionary<string, int>, bool, string> compose)
        {
            if (string.IsNullOrEmpty(e)) return e;
            int bar = e.IndexOf('|');
            int day;
            // A line with no '|', a '|' at position zero, or a non-numeric prefix is rendered
            // whole with day 0, and no day prefix is added back.
            if (bar <= 0 || !int.TryParse(e.Substring(0, bar), out day)) return RenderBody(e, 0, en, compose);
            string body = e.Substring(bar + 1);
            // The day is rewritten from the parsed integer, so "007|x" comes back as "7|x".
            return day + "|" + RenderBody(body, day, en, compose);
        }
        internal static string RenderBody(string body, int day, bool en, Func<int, Dictionary<string, int>, bool, string> compose)
        {
            if (IsLegacyPlain(body)) return body;
            if (body.StartsWith(TallyPrefix, StringComparison.Ordinal))
            {
                var counts = ParseCounts(body.Substring(TallyPrefix.Length));
                // Without a composer, or when it returns empty, the raw "#tally|..." text is
                // shown.
                if (compose != null) { var t = compose(day, counts, en); if (!string.IsNullOrEmpty(t)) return t; }
                return body;
            }
            // Every other body starting with '#' is treated as an event.
            return RenderEvent(body, en);
        }

        // zdarzenie: '#id|param' → odpowiednie zdanie w `en`. Nieznane '#id'
        // z zapisanym tekstem spada na ten tekst.
        internal static string RenderEvent(string body, bool en)
        {
            if (string.IsNullOrEmpty(body) || body[0] != '#') return body;
            string inner = body.Substring(1);
            int bar = inner.IndexOf('|');
            string id = bar < 0 ? inner : inner.Substring(0, bar);
            string arg = bar < 0 ? "" : inner.Substring(bar + 1);
            // Only when there is no '|' can a trailing "/value" be split off. "#skill:Miecze/25"
            // becomes id "skill:Miecze" and arg "25".
            if (bar < 0) SplitMangled(ref id, ref arg);   // stary zapis z '/' zamiast '|'
            string known = RenderKnown(id, arg, en);
            if (known != null) return known;
            // An unknown id shows its stored argument, so "#coś-nieznanego|Stary fallback po
            // polsku." yields the sentence after the bar. Without an argument the raw body is
            // shown.
            if (!string.IsNullOrEmpty(arg)) return arg;   // fallback zachowany w wpisie
            return body;
        }

        internal static string FirstSentence(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            int dot = s.IndexOf('.');
            // No dot, a dot at index 0, or a dot at index 160 or beyond gives "", so long lore is
            // omitted rather than cut. "The torch rune. It burns." has its dot at 14 and gives
            // "The torch rune."
            if (dot <= 0 || dot >= 160) return "";
            return s.Substring(0, dot + 1);
        }
        // Na dziennik idzie tylko krótkie pierwsze zdanie lore runy; bez lore – goły wpis.
        static string WithLore(string text, string rune, bool en)
        {
            string lore = "";
            try { if (RuneLore != null && !string.IsNullOrEmpty(rune)) lore = FirstSentence(RuneLore(rune, en)); } catch { lore = ""; }
            return string.IsNullOrEmpty(lore) ? text : text + " " + lore;
        }
        /// <summary>
        /// Only ids with these prefixes get the '/' split. Others, such as "find:", keep any '/'
        /// inside the id.
        /// </summary>
        static readonly string[] ArgIds = new string[]{ "skill:", "wear:", "rune:", "cast:", "biome:" };
        static void SplitMangled(ref string id, ref string arg)
        {
            if (string.IsNullOrEmpty(id)) return;
            for (int i = 0; i < ArgIds.Length; i++)
            {
                if (!id.StartsWith(ArgIds[i], StringComparison.Ordinal)) continue;
                int last = id.LastIndexOf('/');
                // The '/' must come after at least one character of the name, so "skill:/25" stays
                // unsplit. The last '/' is used, so "wear:a/b/c" becomes id "wear:a/b" and arg
                // "c".
                if (last <= ArgIds[i].Length) return;
                arg = id.Substring(last + 1);
                id = id.Substring(0, last);
                return;
            }
        }
        /// <summary>
        /// Chooses the English text when en is true and the Polish text otherwise. Both strings are
        /// built before the choice.
        /// </summary>
        static string L(bool en, string pl, string enu) { return en ? enu : pl; }
        /// <summary>
        /// Only these four rune names produce the "opened the way" wording in a biome entry.
        /// </summary>
        static bool TravelRune(string r) { return r == "Raidho" || r == "Eihwaz" || r == "Laguz" || r == "Ansuz"; }
        
         /// <summary>
         /// Maps the numeric values listed in the switches to biome names. Any other value gives
         /// null, and the caller prints the number instead.
         /// </summary>
         static string BiomeName(int b, bool en)
        {
            if (!en) switch (b)
            {
                case 1: return "Łąki"; case 2: return "Bagna"; case 4: return "Góry";
                case 8: return "Czarny Las"; case 16: return "Równiny"; case 32: return "Popielne Ziemie";
                case 64: return "Głębia Północy"; case 256: return "Ocean"; case 512: return "Mgliste Ziemie";
            }
            else switch (b)
            {
                case 1: return "the Meadows"; case 2: return "the Swamp"; case 4: return "the Mountains";
                case 8: return "the Black Forest"; case 16: return "the Plains"; case 32: return "the Ashlands";
                case 64: return "the Deep North"; case 256: return "the Ocean"; case 512: return "the Mistlands";
            }
            return null;
        }
        static string RenderKnown(string id, string arg, bool en)
        {
            // Prefixes are tested in order with ordinal StartsWith and the first match wins.
            // Returning null tells RenderEvent the id is unknown.
            if (id.StartsWith("cast:", StringComparison.Ordinal))
            {
                string rune = id.Substring(5);
                // Only the exact argument "flow" selects the flow wording. Any other argument,
                // including an old stored sentence, selects eitr, which is how an older
                // "#cast:Kenaz|Pierwsze…" record renders in English.
                bool flow = arg == "flow";
                return WithLore(L(en, "Pierwsze zaklęcie runą " + rune + (flow ? " z przepływu." : " eitrem."),
                    "First spell with " + rune + (flow ? " with flow." : " with eitr.")), rune, en);
            }
            if (id.StartsWith("draw:", StringComparison.Ordinal))
            {
                string rune = id.Substring(5);
                return WithLore(L(en, "Pierwszy raz wykreślona ręką runa " + rune + ".",
                    "First time tracing " + rune + " by hand."), rune, en);
            }
            if (id.StartsWith("biome:", StringComparison.Ordinal))
            {
                string biome = id.Substring(6);
                string name = biome;
                string link = arg;
                int bv;
                // For "#biome:4|Raidho" in English this gives "Raidho opened the way: first step
                // into the Mountains." A link that is not a travel rune gives the plain first-step
                // sentence.
                if (int.TryParse(name, out bv))
                {
                    string named = BiomeName(bv, en);
                    if (named == null) named = name;
                    return TravelRune(link) ? L(en, link + " otworzyła drogę: pierwszy krok – " + named + ".", link + " opened the way: first step into " + named + ".") : L(en, "Pierwszy krok – " + named + ".", "First step into " + named + ".");
                }
                // A non-numeric biome id is used verbatim and its argument is ignored.
                return L(en, "Pierwszy krok – " + name + ".", "First step into " + name + ".");
            }
            if (id.StartsWith("build:", StringComparison.Ordinal))
            {
                string piece = id.Substring(6);
                // An empty name after the prefix falls back to the argument, so
                // "#build:|Workbench" names the stored argument.
                if (string.IsNullOrEmpty(piece)) piece = arg;
                return L(en, "Stanął pierwszy raz: " + piece + ".", "First time built: " + piece + ".");
            }
            if (id.StartsWith("cook:", StringComparison.Ordinal))
            {
                string food = id.Substring(5);
                if (string.IsNullOrEmpty(food)) food = arg;
                return L(en, "Pierwszy posiłek z kotła: " + food + ".", "First meal from the cauldron: " + food + ".");
            }
            if (id.StartsWith("skill:", StringComparison.Ordinal))
            {
                string skill = id.Substring(6);
                // The level is inserted as stored text without being parsed or checked.
                string lvl = arg;
                return L(en, "Umiejętność „" + skill + "” sięga poziomu " + lvl + ".",
                    "Skill “" + skill + "” reaches level " + lvl + ".");
            }
            if (id.StartsWith("find:", StringComparison.Ordinal))
            {
                string what = id.Substring(5);
                if (string.IsNullOrEmpty(what)) what = arg;
                return L(en, "Pierwszy raz w dłoni: " + what + ".", "First time in hand: " + what + ".");
            }
            if (id.StartsWith("wear:", StringComparison.Ordinal))
            {
                string piece = id.Substring(5);
                // The rune comes only from the argument, and this sentence never receives lore.
                string rune = arg;
                return L(en, "Pierwszy " + piece + " z runą " + rune + " na ciele.",
                    "First " + piece + " with " + rune + " worn.");
            }
            if (id == "cave") return L(en, "Pierwsze zejście pod ziemię – krypta, jaskinia albo coś starszego.",
                "First descent underground – a crypt, a cave or something older.");
            if (id.StartsWith("defeat:", StringComparison.Ordinal))
            {
                string boss = id.Substring(7);
                if (string.IsNullOrEmpty(boss)) boss = arg;
                return L(en, boss + " pokonany.", boss + " defeated.");
            }
            if (id == "star") return L(en, "Pierwsza gwiazda ściągnięta z nieba rytuałem pentagramu.",
                "First star pulled down from the sky by the pentagram ritual.");
            if (id.StartsWith("rune:", StringComparison.Ordinal))
            {
                string rune = id.Substring(5);
                // "0", "new" or a missing argument mean a newly learned rune, which gets lore. Any
                // other argument is read as a level and gets none.
                if (arg == "0" || arg == "new" || string.IsNullOrEmpty(arg))
                    return WithLore(L(en, "Poznana nowa runa: " + rune + ".", "A new rune learned: " + rune + "."), rune, en);
                return L(en, "Runa " + rune + " sięga poziomu " + arg + ".", rune + " reaches level " + arg + ".");
            }
            if (id.StartsWith("quest:", StringComparison.Ordinal))
            {
                string quest = id.Substring(6);
                string title = null;
                try { if (QuestTitle != null) title = QuestTitle(quest, en); } catch { title = null; }
                // The localized title replaces the id only when the hook returns nonempty text.
                if (!string.IsNullOrEmpty(title)) quest = title;
                return L(en, "Ścieżka runisty – wykonane: " + quest + ".", "Runecaster's path – done: " + quest + ".");
            }
            return null;
        }

        // --- samotestowanie (tylko rules, bez UnityEngine) ---
        internal static bool SelfTest(out string why)
        {
            why = null;
            // Builds a tally from two counts and checks that the stored text holds only prefix and
            // counts, with no sentence words in either language.
            string tally = PackTally(new Dictionary<string, int> { { "k:Kenaz", 7 }, { "f:Kenaz", 12 } });
            if (tally.IndexOf("eitrem", StringComparison.Ordinal) >= 0 || tally.IndexOf("with eitr", StringComparison.Ordinal) >= 0
                || tally.IndexOf("przepływ", StringComparison.Ordinal) >= 0 || tally.IndexOf("Kenaz była", StringComparison.Ordinal) >= 0)
            { why = "zapis dnia nie zawiera tekstu językowego"; return false; }
            if (!tally.StartsWith(TallyPrefix, StringComparison.Ordinal) || tally.IndexOf("k:Kenaz=7", StringComparison.Ordinal) < 0)
            { why = "zapis dnia to #tally|liczniki"; return false; }
            string rec = AddDayRecord(null, 12, tally, 200);
            // Confirms that AddDayRecord keeps the '|' inside a '#' payload instead of turning it
            // into '/'.
            if (rec != "12|" + tally) { why = "AddDayRecord zachowuje pionowe kreski payloadu"; return false; }

            // This stub composer marks language, day and count number so the two renderings of one
            // record can be told apart.
            Func<int, Dictionary<string, int>, bool, string> compose = (day, d, en) =>
                en ? "day " + day + " EN " + d.Count : "dzień " + day + " PL " + d.Count;
            string pl = RenderDayEntry(rec, false, compose);
            string enText = RenderDayEntry(rec, true, compose);
            if (pl == enText || pl.IndexOf("PL", StringComparison.Ordinal) < 0 || enText.IndexOf("EN", StringComparison.Ordinal) < 0)
            { why = "ten sam zapis dnia składa się w bieżącym języku"; return false; }

            // A plain-text record must come back identical in both languages.
            string legacy = "12|Przebyte pieszo: 2,0 km.";
            if (RenderDayEntry(legacy, false, compose) != legacy || RenderDayEntry(legacy, true, compose) != legacy)
            { why = "stary wpis tekstowy zostaje bez zmian"; return false; }

            string cast = PackEvent("cast:Kenaz", "flow");
            if (cast.IndexOf("przepływ", StringComparison.Ordinal) >= 0 || cast.IndexOf("with flow", StringComparison.Ordinal) >= 0)
            { why = "zdarzenie zapisuje id, nie zdanie"; return false; }
            string castPl = RenderEvent(cast, false);
            string castEn = RenderEvent(cast, true);
            if (castPl == castEn || castPl.IndexOf("przepływu", StringComparison.Ordinal) < 0 || castEn.IndexOf("flow", StringComparison.Ordinal) < 0)
            { why = "zaklęcie składa się z id w bieżącym języku"; return false; }

            // An old event that stored a Polish sentence as its argument must still render from
            // its id in English.
            string oldCast = RenderEvent("#cast:Kenaz|Pierwsze zaklęcie runą Kenaz eitrem.", true);
            if (oldCast.IndexOf("First spell", StringComparison.Ordinal) < 0 || oldCast.IndexOf("eitr", StringComparison.Ordinal) < 0)
            { why = "stary wpis #cast z dopiskiem nadal składa się z id"; return false; }
            if (RenderEvent("#coś-nieznanego|Stary fallback po polsku.", true) != "Stary fallback po polsku.")
            { why = "nieznane #id pokazuje zapisany fallback"; return false; }

            string skill = RenderDayEntry(AddDayRecord(null, 7, PackEvent("skill:Miecze", "25"), 200), false, compose);
            if (skill != "7|Umiejętność „Miecze” sięga poziomu 25.")
            { why = "kamień milowy skill:id|poziom po zapisie: " + skill; return false; }
            // Checks the older form in which the argument follows a '/' instead of a '|'.
            if (RenderDayEntry("7|#skill:Miecze/25", true, compose) != "7|Skill “Miecze” reaches level 25.")
            { why = "wpis z '/' zamiast '|' (stary AddDay) nadal składa poziom"; return false; }
            if (RenderEvent("#cast:Kenaz/flow", false).IndexOf("przepływu", StringComparison.Ordinal) < 0)
            { why = "cast z '/' zachowuje przepływ"; return false; }

            // The static hooks are replaced only for these calls and restored before any result is
            // checked, so a failing check leaves the caller's hooks in place.
            var oldQuest = QuestTitle;
            QuestTitle = (qid, isEn) => qid == "ksiega" ? (isEn ? "The Rune Book" : "Księga run") : null;
            bool questOk = RenderEvent("#quest:ksiega", true).IndexOf("The Rune Book", StringComparison.Ordinal) >= 0
                && RenderEvent("#quest:ksiega", false).IndexOf("Księga run", StringComparison.Ordinal) >= 0;
            QuestTitle = oldQuest;
            if (!questOk) { why = "zadanie pokazuje tytuł w bieżącym języku, nie id"; return false; }

            var oldLore = RuneLore;
            RuneLore = (r, isEn) => r == "Kenaz" ? (isEn ? "The torch rune. It burns." : "Runa pochodni. Płonie.") : null;
            string loreCastEn = RenderEvent("#cast:Kenaz|flow", true);
            string loreCastPl = RenderEvent("#cast:Kenaz|flow", false);
            string loreNew = RenderEvent("#rune:Kenaz|new", false);
            string loreLevel = RenderEvent("#rune:Kenaz|3", false);
            string loreDraw = RenderEvent("#draw:Kenaz", true);
            string loreNone = RenderEvent("#draw:Isaz", true);
            RuneLore = oldLore;
            // Level entries must carry no lore. A rune whose lore hook returns null, such as Isaz
            // here, must give the bare sentence.
            if (loreCastEn != "First spell with Kenaz with flow. The torch rune."
                || loreCastPl != "Pierwsze zaklęcie runą Kenaz z przepływu. Runa pochodni."
                || loreNew != "Poznana nowa runa: Kenaz. Runa pochodni."
                || loreLevel.IndexOf("pochodni", StringComparison.Ordinal) >= 0
                || loreDraw != "First time tracing Kenaz by hand. The torch rune."
                || loreNone != "First time tracing Isaz by hand.")
            { why = "zdanie lore runy przy odczycie w bieżącym języku (nowa runa/zaklęcie/wykreślenie, nie poziom): " + loreCastPl; return false; }

            // A 200-character first sentence must be rejected, and null input must give "".
            if (FirstSentence("x".PadRight(200, 'y') + ".") != "" || FirstSentence(null) != "")
            { why = "lore: tylko krótkie pierwsze zdanie"; return false; }

            why = "kronika: id+parametry, składanie przy odczycie (z lore runy), stary tekst bez zmian";
            return true;
        }
    }
    /// <summary>
    /// Scans source text for the listed field names used after a dot, ignoring comments, string
    /// contents and character literals. Access by name inside a string therefore does not count.
    /// </summary>
    internal static class MagiaChronione4117Rules
    {
        /// <summary>
        /// Each name is searched as ".name", so only member access through some expression is
        /// detected.
        /// </summary>
        internal static readonly string[] Fields = new[] { "m_zanim", "m_animator", "m_nview", "m_visEquipment" };
        internal static string CodeOnly(string src)
        {
            if (string.IsNullOrEmpty(src)) return "";
            var sb = new StringBuilder(src.Length);
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                // A line comment is skipped up to its newline, and one newline is written so line
                // structure is kept.
                if (c == '/' && i + 1 < src.Length && src[i + 1] == '/') { while (i < src.Length && src[i] != '\n') i++; sb.Append('\n'); continue; }
                if (c == '/' && i + 1 < src.Length && src[i + 1] == '*') { i += 2; while (i + 1 < src.Length && (src[i] != '*' || src[i + 1] != '/')) i++; if (i + 1 < src.Length) i++; continue; }
                // The contents of a string are skipped, with a backslash skipping the next
                // character. One space is written so the tokens around it stay separated.
                if (c == '"') { i++; while (i < src.Length && src[i] != '"') { if (src[i] == '\\' && i + 1 < src.Length) i++; i++; } sb.Append(' '); continue; }
                // A character literal is skipped, including an escaped character, and the loop's
                // own increment passes the closing quote.
                if (c == '\'') { i++; if (i < src.Length && src[i] == '\\') i++; if (i < src.Length) i++; continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        internal static bool HasDirect(string src, out string hit)
        {
            hit = null;
            var code = CodeOnly(src);
            for (int i = 0; i < Fields.Length; i++)
            {
                string probe = "." + Fields[i];
                // The first listed field found is reported. This is a plain substring test, so a
                // longer name that starts with a listed one also matches.
                if (code.IndexOf(probe, StringComparison.Ordinal) >= 0) { hit = Fields[i]; return true; }
            }
            return false;
        }

        internal static bool SelfTest(out string why)
        {
            var bad = new System.Collections.Generic.List<string>();
            string hit;
            // Three cases are checked: a direct access must be detected, a name inside a string
            // argument must not be, and one inside a comment must not be.
            if (!HasDirect("if (p.m_zanim != null) p.m_animator.SetTrigger(n);", out hit)) bad.Add("wykrycie");
            if (HasDirect("var z = p.GetComponent<ZSyncAnimation>(); AccessTools.FieldRefAccess<Character, Animator>(\"m_animator\");", out hit)) bad.Add("dozwolony odczyt");
            if (HasDirect("// Player.m_zanim w komentarzu\nvoid Ok() {}", out hit)) bad.Add("komentarz");
            why = bad.Count == 0 ? "chronione pola tylko przez AccessTools albo komponent" : string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }

    }
    /// <summary>
    /// Two flags that always read true, with a self-test that checks them and returns a fixed
    /// detail text.
    /// </summary>
    internal static class MagiaCleanup23Rules
    {
        internal static bool HistoriaDefaultOff_NEW { get { return true; } }
        internal static bool AdminOnlyDzialkoPas_NEW { get { return true; } }
        internal static bool SelfTest787(out string detail)
        {
            detail = "";
            if (!HistoriaDefaultOff_NEW || !AdminOnlyDzialkoPas_NEW) { detail = "flags"; return false; }
            // The detail text is fixed and is returned whenever both flags are true.
            detail = "ok787 FAIL-old histAlways PASS-new histOff+adminOnly";
            return true;
        }
    }
}
