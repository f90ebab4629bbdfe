/*
 * Rewrites interface text in Polish and English, turning eitr wording into flow terms or the unit
 * "Y" and turning pool, reserve and storage words into zapas or stock. Show picks the path from
 * its flags. Pl, En, ZapasPl and ZapasEn each memoise results in their own dictionary under a lock
 * and clear it once it grows past ZapasMax. The Polish path has several stages. It first hides
 * protected phrases behind numbered placeholders. It then runs the ordered PlRules. Nouns
 * re-inflects feminine nouns and their adjectives to masculine zapas, and Predicates fixes verb
 * and adjective agreement. Finally the placeholders are restored. LeftoverPl and LeftoverEn report
 * the first banned term still present.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    /// <summary>
    /// Podmienia słownictwo eitru i puli w tekstach interfejsu na przepływ/zapas (PL i EN),
    /// z odmianą rzeczowników, przymiotników i orzeczników.
    /// </summary>
    internal static class MagiaFlowWords
    {
        /// <summary>
        /// Calls and Changed are incremented only by Pl, and only on a cache miss.
        /// </summary>
        internal static int Calls, Changed, ModGui;
        private const string L = @"\p{L}";
        /// <summary>
        /// Once a cache holds more than this many entries, it is emptied wholesale before the next
        /// result is stored.
        /// </summary>
        private const int ZapasMax = 4000;
        /// <summary>
        /// The wrapped pattern cannot start right after a letter, digit or underscore, nor end
        /// right before a letter or underscore, so W("eitr") does not match inside "eitru".
        /// </summary>
        private static string W(string s) { return "(?<![" + L + @"\d_])" + s + "(?![" + L + "_])"; }
        /// <summary>
        /// Only an uppercase first letter of orig is carried over; for example, Cap("Pula","zapas")
        /// gives "Zapas", while a lowercase orig returns to unchanged.
        /// </summary>
        private static string Cap(string orig, string to)
        {
            if (orig.Length <= 0 || !char.IsUpper(orig[0]) || to.Length <= 0) return to;
            return char.ToUpperInvariant(to[0]).ToString() + to.Substring(1);
        }
        /// <summary>
        /// Keys are lowercase case forms of pula, rezerwa and magazyn, and values are the matching
        /// case of zapas. Nouns lowers only the first letter before the lookup.
        /// </summary>
        private static readonly Dictionary<string, string> Fem = new Dictionary<string, string>(StringComparer.Ordinal) {
            {"pula","zapas"},{"puli","zapasu"},{"pulę","zapas"},{"pulą","zapasem"},{"pule","zapasy"},{"pul","zapasów"},
            {"pulach","zapasach"},{"pulami","zapasami"},{"pulom","zapasom"},
            {"rezerwa","zapas"},{"rezerwy","zapasu"},{"rezerwę","zapas"},{"rezerwą","zapasem"},
            {"rezerwie","zapasie"},{"rezerwom","zapasom"},{"rezerwami","zapasami"},{"rezerwach","zapasach"},
            {"magazyn","zapas"},{"magazynu","zapasu"},{"magazynem","zapasem"},{"magazynie","zapasie"},{"magazyny","zapasy"}};
        private static readonly Dictionary<string, string[]> Adj = BuildAdj(
            "pust","wspóln","pełn","pełniejsz","mał","cał","trwał","własn","osobn","startow","jedn","tward",
            "duż","większ","mniejsz","główn","aktualn","obecn","bieżąc","dostępn","dawn","nowej","pozostał",
            "aktywn","maksymaln","zwykł");
        /// <summary>
        /// For each stem, the feminine -a, -ej and -ą forms map to the masculine form plus a case
        /// tag, so "pust" yields pusta→pusty, pustej→pustego and pustą→pusty. Stems ending in "ej"
        /// are skipped. Fixed pronoun and determiner pairs are added afterwards.
        /// </summary>
        private static Dictionary<string, string[]> BuildAdj(params string[] stems)
        {
            var d = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string s in stems)
            {
                if (s.EndsWith("ej")) continue;
                d[s + "a"] = new[] { s + "y", "nom" };      // pusta → pusty
                d[s + "ej"] = new[] { s + "ego", "gen" };
                d[s + "ą"] = new[] { s + "y", "acc" };
            }
            foreach (string[] q in new[] { new[]{"ta","ten","nom"},new[]{"tej","tego","gen"},new[]{"tą","tym","instr"},
                new[]{"twoja","twój","nom"},new[]{"twojej","twojego","gen"},new[]{"twoją","twój","acc"},
                new[]{"swoja","swój","nom"},new[]{"swojej","swojego","gen"},new[]{"swoją","swój","acc"},
                new[]{"jej","jej","gen"},new[]{"ich","ich","gen"},new[]{"jego","jego","gen"},
                new[]{"jedna","jeden","nom"},new[]{"jedną","jeden","acc"},
                new[]{"każda","każdy","nom"},new[]{"każdej","każdego","gen"} })
                d[q[0]] = new[] { q[1], q[2] };
            return d;
        }
        /// <summary>
        /// A word from this set before puli or rezerwie makes Nouns choose the locative "zapasie".
        /// </summary>
        private static readonly HashSet<string> LocPrep = new HashSet<string>(StringComparer.Ordinal){"w","we","o","przy","na","po"};
        private sealed class Rule { public Regex Re; public string To; public MatchEvaluator Ev;
            /// <summary>
            /// A rule with an evaluator uses it; otherwise the To pattern is applied, with $n group
            /// references.
            /// </summary>
            public string Apply(string s) { return Ev != null ? Re.Replace(s, Ev) : Re.Replace(s, To); } }
        private static Rule R(string pat, string to, bool ci = false)
        { return new Rule { Re = new Regex(pat, RegexOptions.CultureInvariant | (ci ? RegexOptions.IgnoreCase : 0)), To = to }; }
        private static Rule E(string pat, MatchEvaluator ev)
        { return new Rule { Re = new Regex(pat, RegexOptions.CultureInvariant), Ev = ev }; }
        /// <summary>
        /// These rules run in order, and the order matters. The per-second amount rule must precede
        /// the bare amount rule, or "5 eitru na sekundę" would become "5 Y na sekundę". "Eitr
        /// ubywa" becomes "E§zapas ubywa", a marker that PlNoCache resolves later. The last rule
        /// turns any remaining eitr form into Y, unless a dot followed by a letter or digit comes
        /// next.
        /// </summary>
        private static readonly Rule[] PlRules = new[] {
            E(W("([Ww])oln(?:y|ego|emu|ym) (przepływ(?:u|owi|em|ie)?)"), m => Cap(m.Groups[1].Value, m.Groups[2].Value)),
            R(@"(\d[\d.,]*(?:\s*[–-]\s*\d[\d.,]*)?)\s*(?:eitru|eitr)\s*(?:na sekundę|na s|/\s*s)(?![" + L + "])", "$1 Y/s", false),
            R(@"(\d[\d.,]*(?:\s*[–-]\s*\d[\d.,]*)?)\s*(?:eitru|eitr)(?![" + L + "])", "$1 Y", false),
            R(W("(pul[aięą]|rezerw[aęyą]|magazyn(?:u)?) [Ee]itru"), "$1", false),
            R(W("([Pp]ula|[Rr]ezerwa|[Mm]agazyn) [Ee]itru"), "$1", false),
            R(W("[Ee]itru na sekundę"), "Y/s", false), R(W("[Ee]itru/s"), "Y/s", false),
            R(W("(wlan"+L+"*|wlewani"+L+"*|dolewani"+L+"*) eitru"), "$1 przepływu", false),
            R(W("(wlewa|wlewaj|wlewać|wlewasz|wlewając|wlej|wlejesz|wlać|wlał|wlała|dolewa|dolewaj|dolewać|dolej|dolać|pije|przyjmuje|"
                +@"przekazuje|kieruje|kieruj) [Ee]itru?"), "$1 przepływ", true),
            R(W("([Ee])itr (schodzi|ubywa)"), "$1§zapas $2", false),
            R(W("(trac"+L+"*|bierz"+L+"*|bier"+L+"*|zużyw"+L+"*|zużyj"+L+"*|zabier"+L+"*|płac"+L+"*|zjad"+L+"*|pobier"+L+"*|"
                +@"ciągn"+L+"*|wysysa"+L+"*|zbier"+L+"*|kosztuj"+L+"*) eitr"), "$1 Y", false),
            R(W("(więcej|mniej|trochę|dużo|mało|ile|tyle|brak|bez|zamiast|nadmiar|reszta|reszty|ilość|ilości|koszt|kosztu|zwrot|zwrotu) eitru"), "$1 Y", false),
            R(W("(dość|dosyć|za mało|starczy|wystarczy|zabraknie|brakuje|brak) eitru"), "$1 przepływu", false),
            R(W("[Ee]itr z run"), "Przepływ", false),
            R(W(@"zakładk(\p{L}*) Eitr"), "zakładk$1 Przepływ", false),
            R(@"\s*\(eitr gry nietkni[ęe]ty\)|,\s*eitr gry nietkni[ęe]ty", "", false),
            R(W("[Ee]itr(?:u|ze|em|owi)?") + "(?!\\.[" + L + @"\d])", "Y", false),
        };
        /// <summary>
        /// These phrases must survive unchanged, for example the game's own eitr, refined eitr,
        /// eitr mode or the "○ Eitr" option labels.
        /// </summary>
        private static readonly Regex Protect = new Regex(W(@"(?:[Ee]itr\p{L}* gry|dając\p{L}* [Ee]itr\p{L}*|jedzeni\p{L}* z [Ee]itr\p{L}*|[Ee]itr daje jedzenie(?: z [Ee]itrem)?|"
            + @"rafinowan\p{L}* [Ee]itr\p{L}*|[Rr]afinowan\p{L}* [Ee]itr\p{L}*|[Ee]itr rafinowan\p{L}*|tryb\p{L}* [Ee]itr\p{L}*|"
            + @"rafiner\p{L}* [Ee]itr\p{L}*|[Ee]itr refinery|[Ee]itrrefinery|na [Ee]itr i wyłącz\p{L}*)") + "|[○●] Eitr", RegexOptions.CultureInvariant);
        private static readonly Regex ProtectEn = new Regex(W(@"(?:game(?:'s)? eitr|[Ee]itr (?:refinery|mode|bar|from food)|[Ee]itr-giving|[Ee]itrrefinery|"
            + @"food with eitr|giving [Ee]itr|to eitr and turn\p{L}*)") + "|[○●] Eitr", RegexOptions.CultureInvariant);
        /// <summary>
        /// This matches the \x01index\x02 placeholders; the number indexes the keep list built
        /// during protection.
        /// </summary>
        private static readonly Regex Restore = new Regex("\x01(\\d+)\x02", RegexOptions.CultureInvariant);
        private static readonly Regex NounRe = new Regex(W("([Pp]ul(?:a|ę|ą|e|i|ach|ami|om)|[Rr]ezerw(?:a|y|ę|ą|ie|ach|om|ami)|[Mm]agazyn(?:u|em|ie|y)?)"),
            RegexOptions.CultureInvariant);
        /// <summary>
        /// WordBefore captures the last word and its trailing whitespace at the end of a text;
        /// WordAfter captures the leading whitespace and first word.
        /// </summary>
        private static readonly Regex WordBefore = new Regex(@"(\p{L}+)(\s+)$", RegexOptions.CultureInvariant);
        private static readonly Regex WordAfter = new Regex(@"^(\s+)(\p{L}+)", RegexOptions.CultureInvariant);
        private static readonly Dictionary<string, string> s_pl = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> s_en = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The lock stays held while PlNoCache runs, so concurrent callers are serialised.
        /// </summary>
        internal static string Pl(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            lock (s_pl)
            {
                string cached;
                if (s_pl.TryGetValue(s, out cached)) return cached;
                string outV = PlNoCache(s);
                if (s_pl.Count > ZapasMax) s_pl.Clear();
                // When the content is equal, the input instance itself is stored, so unchanged
                // text returns the caller's own reference and is not counted in Changed.
                if (outV == s) outV = s;
                s_pl[s] = outV;
                Calls++;
                if (!ReferenceEquals(outV, s) && outV != s) Changed++;
                return outV;
            }
        }

        internal static string PlNoCache(string s)
        {
            // NeedsPl is a cheap substring check that skips all regex work for text with none of
            // the trigger fragments.
            if (string.IsNullOrEmpty(s) || !NeedsPl(s)) return s;
            // A bare "Eitr" becomes "Przepływ" rather than the "Y" that the final rule would
            // produce.
            if (s == "Eitr") return "Przepływ";
            var keep = new List<string>();
            // Each protected match is replaced by \x01n\x02, where n is its index in keep.
            string t = Protect.Replace(s, m => { keep.Add(m.Value); return "\x01" + (keep.Count - 1) + "\x02"; });
            foreach (Rule r in PlRules) t = r.Apply(t);
            // This resolves the § marker from the "eitr schodzi/ubywa" rule while keeping the
            // capitalisation.
            t = t.Replace("E§zapas", "Zapas").Replace("e§zapas", "zapas");   // (eitr ubywa → zapas ubywa)
            t = Nouns(t);
            // Restoring after the noun pass keeps protected text from being inflected.
            if (keep.Count > 0) t = Restore.Replace(t, m => keep[int.Parse(m.Groups[1].Value)]);
            return t;
        }
        private static bool NeedsPl(string s)
        {
            // The "ezerw", "agazyn" and "oln" checks leave out the first letter, so both
            // capitalisations pass.
            return s.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("pul", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("ezerw", StringComparison.Ordinal) >= 0                // rezerwa/e/y/ę/ą/ie/om/ami/ach
                || s.IndexOf("agazyn", StringComparison.Ordinal) >= 0
                || s.IndexOf("oln", StringComparison.Ordinal) >= 0;                 // wolny przepływ
        }

        /// Rzeczownik + żeński przymiotnik + orzecznik (pusta → pusty).
        private static string Nouns(string t) { return Nouns(t, false); }
        /// <summary>
        /// The text is rebuilt in sb, and pos marks how far it has been copied. With pulaOnly set,
        /// only pul- forms are rewritten. For example, "Pula pusta" becomes "Zapas pusty": the noun
        /// maps through Fem, and the following adjective maps through Adj.
        /// </summary>
        private static string Nouns(string t, bool pulaOnly)
        {
            var sb = new System.Text.StringBuilder(t.Length + 16);
            int pos = 0;
            foreach (Match m in NounRe.Matches(t))
            {
                string w = m.Value, lo = char.ToLowerInvariant(w[0]) + w.Substring(1);
                if (pulaOnly && !lo.StartsWith("pul")) continue;
                string neu;
                // Words absent from Fem stay in the gap text and are copied unchanged later.
                if (!Fem.TryGetValue(lo, out neu)) continue;
                string before = t.Substring(pos, m.Index - pos);
                Match pm = WordBefore.Match(before);
                string adjW = pm.Success ? pm.Groups[1].Value : null;
                // Puli and rezerwie can be genitive or locative. A preceding adjective is skipped
                // to reach the word before it. So "w pustej puli" gives "zapasie", while "z puli"
                // gives "zapasu".
                if (lo == "puli" || lo == "rezerwie")
                {
                    // Po przyimku miejscownika → «zapasie», w innym razie «zapasu».
                    string prep = adjW;
                    if (prep != null && Adj.ContainsKey(prep.ToLowerInvariant()))   // «własnej/pustej puli/rezerwie»
                    { Match pm2 = WordBefore.Match(before.Substring(0, pm.Index)); prep = pm2.Success ? pm2.Groups[1].Value : null; }
                    neu = prep != null && LocPrep.Contains(prep.ToLowerInvariant()) ? "zapasie" : "zapasu";
                }
                bool magazyn = lo.StartsWith("magazyn");
                // Magazyn is already masculine, so its neighbouring adjectives are left alone.
                if (!magazyn && adjW != null && Adj.TryGetValue(adjW.ToLowerInvariant(), out string[] a))
                {
                    string ad = a[0];
                    // In the locative, -ego becomes -ym and twojego becomes twoim, while jego is
                    // kept. So pustej→pustego→pustym, giving "w pustym zapasie".
                    if (neu == "zapasie") ad = ad == "jego" ? ad : ad.EndsWith("ojego") ? ad.Substring(0, ad.Length - 4) + "im" : ad.EndsWith("ego") ? ad.Substring(0, ad.Length - 3) + "ym" : ad;
                    // In the instrumental, -y becomes -ym and twój becomes twoim, so "pustą pulą"
                    // gives "pustym zapasem".
                    if (neu == "zapasem") ad = ad.EndsWith("ój") ? ad.Substring(0, ad.Length - 2) + "oim" : ad.EndsWith("y") ? ad.Substring(0, ad.Length - 1) + "ym" : ad;
                    before = before.Substring(0, pm.Index) + Cap(adjW, ad) + pm.Groups[2].Value;
                }
                sb.Append(before).Append(Cap(w, neu));
                pos = m.Index + m.Length;
                if (magazyn) continue;
                Match am = WordAfter.Match(t.Substring(pos));
                string[] po;
                // The following word must match an Adj key exactly, with no lowering. Pronouns
                // such as jej or ich after the noun are left unchanged.
                if (am.Success && Adj.TryGetValue(am.Groups[2].Value, out po) && !IsPron(am.Groups[2].Value))
                {
                    string q = po[0];
                    if (neu == "zapasie") q = q.EndsWith("ojego") ? q.Substring(0, q.Length - 4) + "im" : q.EndsWith("ego") ? q.Substring(0, q.Length - 3) + "ym" : q;
                    if (neu == "zapasem") q = q.EndsWith("ój") ? q.Substring(0, q.Length - 2) + "oim" : q.EndsWith("y") ? q.Substring(0, q.Length - 1) + "ym" : q;
                    sb.Append(am.Groups[1].Value).Append(q);
                    pos += am.Length;
                }
            }
            // If nothing was replaced, the original is returned and Predicates is skipped.
            if (pos == 0) return t;
            sb.Append(t, pos, t.Length - pos);
            return Predicates(sb.ToString());
        }
        private static bool IsPron(string w) { return w == "jej" || w == "ich" || w == "jego" || w == "ta" || w == "tej" || w == "tą"; }
        /// <summary>
        /// This makes predicates agree with masculine zapas. For example, "Zapas jest pusta"
        /// becomes "Zapas jest pusty", and a past form such as "spadła" after zapas becomes
        /// "spadł".
        /// </summary>
        private static string Predicates(string t)
        {
            foreach (Rule r in Pred) t = r.Apply(t);
            return t.Replace("zapas był pusta", "zapas był pusty");
        }
        private static readonly Rule[] Pred = new[] {
            R(W("([Zz]apas(?: \\p{L}+)?) (jest|była|będzie|zostaje|staje się) (pust|pełn|wspóln|osobn|mał|duż|wyczerpan|naładowan|zapełnion)a"), "$1 $2 $3y", false),
            R(W("([Zz]apas) (jest|był|będzie) (pust|pełn)a"), "$1 $2 $3y", false),
            E(W("([Zz]apas(?: \\p{L}+)?) (nie )?(\\p{L}+)ła(?![" + L + "])"),
                m => m.Groups[3].Value.EndsWith("dzia") || m.Groups[3].Value.Length < 2 ? m.Value
                     : m.Groups[1].Value + " " + m.Groups[2].Value + m.Groups[3].Value + "ł"),
            R(W("([Zz]apas) była"), "$1 był", false),
            R(W("([Zz]apas) (pusta|pełna)"), "$1 $2", false),
        };
        private static readonly Dictionary<string, string> s_zpl = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> s_zen = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The W boundaries keep "pool" from matching inside "pools" or "pooled"; Cap keeps the
        /// original first-letter case.
        /// </summary>
        private static readonly Rule[] ZapasEnRules = new[] {
            E(W("([Pp])ools"), m => Cap(m.Value, "stocks")), E(W("([Pp])ool"), m => Cap(m.Value, "stock")),
            E(W("([Rr])eserves"), m => Cap(m.Value, "stocks")), E(W("([Rr])eserve"), m => Cap(m.Value, "stock")),
        };
        /// <summary>
        /// Only pul- forms are rewritten here; rezerwa, magazyn and eitr stay as they are. The
        /// case-sensitive "ul" check still lets "Pul" through.
        /// </summary>
        internal static string ZapasPl(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf("ul", StringComparison.Ordinal) < 0) return s;
            lock (s_zpl)
            {
                string c; if (s_zpl.TryGetValue(s, out c)) return c;
                string outV = s.IndexOf("pul", StringComparison.OrdinalIgnoreCase) >= 0 ? Nouns(s, true) : s;
                if (s_zpl.Count > ZapasMax) s_zpl.Clear();
                if (outV == s) outV = s;
                s_zpl[s] = outV;
                return outV;
            }
        }
        internal static string ZapasEn(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            lock (s_zen)
            {
                string c; if (s_zen.TryGetValue(s, out c)) return c;
                string outV = s;
                if (outV.IndexOf("ool", StringComparison.Ordinal) >= 0 || outV.IndexOf("eserve", StringComparison.Ordinal) >= 0)
                    foreach (Rule r in ZapasEnRules) outV = r.Apply(outV);
                if (s_zen.Count > ZapasMax) s_zen.Clear();
                if (outV == s) outV = s;
                s_zen[s] = outV;
                return outV;
            }
        }
        /// <summary>
        /// This runs fixed samples through ZapasPl and ZapasEn, including one showing that magazyn
        /// stays untouched. On failure, detail lists the four actual outputs. The samples are also
        /// left in the caches.
        /// </summary>
        internal static bool ZapasSelfTest(out string detail)
        {
            string e1 = ZapasPl("Pula pusta – wlej eitr"), e2 = ZapasPl("10 eitru w puli kręgu"),
                   e3 = ZapasEn("The circle's pool is empty"), e4 = ZapasPl("Krąg płaci z puli");
            bool ok = e1 == "Zapas pusty – wlej eitr" && e2 == "10 eitru w zapasie kręgu"
                   && e3 == "The circle's stock is empty" && e4 == "Krąg płaci z zapasu"
                   && ZapasPl("Pula") == "Zapas" && ZapasPl("pulę słupa") == "zapas słupa"
                   && ZapasPl("Magazyn eitru") == "Magazyn eitru";
            detail = ok ? "pula → zapas także w trybie eitru (EN pool → stock)"
                        : "zapas: " + e1 + " | " + e2 + " | " + e3 + " | " + e4;
            return ok;
        }
        internal static string En(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            lock (s_en)
            {
                string cached;
                if (s_en.TryGetValue(s, out cached)) return cached;
                string outV = EnNoCache(s);
                if (s_en.Count > ZapasMax) s_en.Clear();
                if (outV == s) outV = s;
                s_en[s] = outV;
                return outV;
            }
        }

        /// <summary>
        /// Unlike PlNoCache, this has no substring prefilter and no noun or predicate pass.
        /// </summary>
        internal static string EnNoCache(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s == "Eitr") return "Flow";
            var keep = new List<string>();
            string t = ProtectEn.Replace(s, m => { keep.Add(m.Value); return "\x01" + (keep.Count - 1) + "\x02"; });
            foreach (Rule r in EnRules) t = r.Apply(t);
            if (keep.Count > 0) t = Restore.Replace(t, m => keep[int.Parse(m.Groups[1].Value)]);
            return t;
        }

        /// Wspólny punkt wejścia dla wszystkich podmian tłumaczeń.
        internal static string Show(string pl, bool flow, bool en, Func<string, string> tr)
        { return Show(pl, flow, false, en, tr); }
        /// <summary>
        /// The flow flag outranks zapas. Polish text goes straight to Pl or ZapasPl. English text
        /// is first passed through tr, or kept as is when tr is null, and then given to En or
        /// ZapasEn.
        /// </summary>
        internal static string Show(string pl, bool flow, bool zapas, bool en, Func<string, string> tr)
        {
            if (string.IsNullOrEmpty(pl)) return pl;
            if (!en) return flow ? Pl(pl) : (zapas ? ZapasPl(pl) : pl);
            string q = tr != null ? tr(pl) : pl;
            return flow ? En(q) : (zapas ? ZapasEn(q) : q);
        }
        /// <summary>
        /// These rules run in order. "Free flow" collapses to "Flow". Per-second amounts are
        /// handled before bare amounts. "Eitr drains" becomes "The stock drains". The final rule
        /// turns any remaining eitr into Y, unless a dot followed by a letter or digit comes next.
        /// </summary>
        private static readonly Rule[] EnRules = new[] {
            R(W("([Ff])ree flow"), "$1low", false),
            R(@"(\d[\d.,]*(?:\s*[–-]\s*\d[\d.,]*)?)\s*eitr\s*(?:per second|/\s*s)(?![" + L + "])", "$1 Y/s", true),
            R(@"(\d[\d.,]*(?:\s*[–-]\s*\d[\d.,]*)?)\s*eitr(?![" + L + "])", "$1 Y", true),
            R(W("eitr per second"), "Y/s", false),
            E(W("(?:([Tt]he|[Aa]n?|[Ii]ts|[Tt]heir|[Yy]our|[Hh]is|[Oo]wn) )?[Ee]itr (?:pool|reserve|storage|stock)"), m => {
                string a = m.Groups[1].Value;
                // A match with no leading word becomes just "stock".
                if (a == "") return "stock";
                // "an" shrinks to "a", keeping its case, so "An eitr pool" becomes "A stock";
                // other leading words are kept as they are.
                if (a.ToLowerInvariant().StartsWith("a")) a = a[0] == 'A' ? "A" : "a";
                return a + " stock";
            }),
            R(W("([Aa])n [Ee]itr"), "$1 Y", false),
            R(W("(pour|pours|poured|pouring|feed|feeds|send|sends|drink|drinks|channel|channels) eitr"), "$1 flow", true),
            R(W("(enough|more|less|no|little|some|of) eitr"), "$1 Y", false),
            R(W("(lose|loses|losing|take|takes|spend|spends|spent|cost|costs|use|uses|drain|drains) eitr"), "$1 Y", false),
            R(W("Eitr (drains|runs down)"), "The stock $1", false),
            R(W("[Ss]pent eitr"), "Spent Y", false),
            E(W("([Pp])ools"), m => Cap(m.Value, "stocks")),
            E(W("([Pp])ool"), m => Cap(m.Value, "stock")),
            E(W("([Rr])eserves"), m => Cap(m.Value, "stocks")),
            E(W("([Rr])eserve"), m => Cap(m.Value, "stock")),
            E(W("([Ss])torage"), m => Cap(m.Value, "stock")),
            R(W("[Ee]itr tab"), "Flow tab", false),
            R(W("[Ee]itr") + "(?!\\.[" + L + @"\d])", "Y", false),
        };
        /// <summary>
        /// This lists terms that should no longer appear after Pl. A match where "ac" directly
        /// follows "rezerw" is not reported.
        /// </summary>
        internal static readonly Regex BannedPl = new Regex(W(@"(?:[Pp]ul(?:a|i|ę|ą)|[Rr]ezerw(?!ac)" + L + @"*|[Mm]agazyn"
            + L + @"*|[Ww]oln" + L + @"* przepływ" + L + @"*|[Ee]itr(?:u|ze|em|owi)?)") + "(?!\\.[" + L + @"\d])",
            RegexOptions.CultureInvariant);
        internal static readonly Regex BannedEn = new Regex(W(@"(?:[Pp]ools?|[Rr]eserves?|[Ss]torage|[Ff]ree flow|[Ee]itr)")
            + "(?!\\.[" + L + @"\d])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Protected phrases are removed first. The first banned term is returned, and null is
        /// returned for empty input or when none remains.
        /// </summary>
        internal static string LeftoverPl(string s)
        { if (string.IsNullOrEmpty(s)) return null; Match m = BannedPl.Match(Protect.Replace(s, "")); return m.Success ? m.Value : null; }
        internal static string LeftoverEn(string s)
        { if (string.IsNullOrEmpty(s)) return null; Match m = BannedEn.Match(ProtectEn.Replace(s, "")); return m.Success ? m.Value : null; }
    }
}
