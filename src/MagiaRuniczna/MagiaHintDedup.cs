/*
 * Removes hint fragments from a UI text when the key bar already shows the same actions.
 * MagiaHintDedup.Strip is the entry point: when MagiaKeyBar.Wants is set, it passes the text to
 * MagiaHintDedupRules.Strip with a Carries delegate over MagiaKeyBar.Carries. Each Rule pairs an
 * exact text fragment with a mode, a rune and key-bar entries written as "key|label". Rules are
 * tried from the longest fragment down, and a fragment is cut only when the delegate confirms
 * those entries. Each cut takes an adjacent separator run with it. Afterwards empty colour tags
 * are dropped, and a result holding only tags and separators becomes "".
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    internal static class MagiaHintDedup
    {
        internal static string Strip(string text)
        {
            // Null or empty text, or a key bar that doesn't want deduplication, returns the same
            // instance untouched.
            if (string.IsNullOrEmpty(text) || !MagiaKeyBar.Wants) return text;
            return MagiaHintDedupRules.Strip(text, s_carries);
        }

        /// <summary>
        /// The delegate is built once from the MagiaKeyBar.Carries method group and reused on every
        /// call.
        /// </summary>
        private static readonly MagiaHintDedupRules.Carries s_carries = new MagiaHintDedupRules.Carries(MagiaKeyBar.Carries);
    }

    internal static class MagiaHintDedupRules
    {
        internal const string ModeRuneLines = "RuneLines";
        internal const string ModeCircle = "Circle";
        internal const string ModePillar = "Pillar";
        internal const string ModeStation = "Station";
        internal const string ModePortal = "Portal";
        internal const string ModeEnemy = "Enemy";
        internal const string ModeBind = "Bind";
        /// <summary>
        /// Shared Probe for the circle-break rules whose fragment ends with a rune name; other
        /// rules get Probe = Fragment unless one is passed.
        /// </summary>
        internal const string NamedProbe = "Przytrzymaj prawy przycisk 1,5 s</color>  <color=#E8E0C8>\" + (runeName";

        private static Rule[] MakeRules()
        {
            List<Rule> r = new List<Rule>();
            // The order of add calls doesn't decide matching, because the array is sorted by
            // fragment length afterwards.
            Action<string, string, string, string, string, string[]> add = (id, mode, rune, frag, probe, ent) => r.Add(new Rule(id, mode, rune, frag, probe, ent));

            // Fragments must match the hint text character for character (ordinal search), so tags
            // are composed here exactly as they appear.
            const string red = "<color=#A8E86A>";
            const string gold = "<color=#FFD36B>";
            const string gre = "</color>";

            add("sowilo.wlew", ModeCircle, "Light", red + "[E]" + gre + " Wlewaj", null, new[] { "E|wlej energię" });
            add("sowilo.zgas", ModeCircle, "Light", gold + "Przytrzymaj prawy przycisk 1,5 s" + gre, null, new[] { "przytrzymaj PPM|zgaś wskazaną runę" });
            add("sowilo.kolko", ModeCircle, "Light", "kółko zmienia wysokość", null, new[] { "kółko|wysokość" });
            // Each standard circle rune gets a fill rule and a break rule whose fragment ends with
            // its own name.
            foreach (string name in s_circleStd)
            {
                add("krag.wlew." + name, ModeCircle, name, red + "[E]" + gre + " Wlewaj", null, new[] { "przytrzymaj E|dolej energię" });
                add("krag.zgas." + name, ModeCircle, name, gold + "Przytrzymaj prawy przycisk 1,5 s" + gre + "  <color=#E8E0C8>" + name + gre, NamedProbe, new[] { "przytrzymaj PPM|złam" });
            }
            add("krag.wlew.Thurisaz", ModeCircle, "Thurisaz", red + "[E]" + gre + " Wlewaj", null, new[] { "E|dolej energię" });
            add("krag.zgas.Wunjo", ModeCircle, "Wunjo", gold + "Przytrzymaj prawy przycisk 1,5 s" + gre + "  <color=#E8E0C8>Wunjo" + gre, NamedProbe, new[] { "przytrzymaj PPM|złam" });
            // The rune passed to Carries is "Shelter" even though the fragment text shows Othala;
            // the key bar is asked about the rune string, not the displayed name.
            add("krag.zgas.Othala", ModeCircle, "Shelter", gold + "Przytrzymaj prawy przycisk 1,5 s" + gre + "  <color=#E8E0C8>Othala" + gre, NamedProbe, new[] { "przytrzymaj PPM|złam" });
            add("krag.odnow.Wunjo", ModeCircle, "Wunjo", gold + "[E]" + gre + " Odnów czas", null, new[] { "E|odnów czas" });
            add("krag.odnow.Othala", ModeCircle, "Shelter", gold + "[E]" + gre + " Odnów czas", null, new[] { "E|odnów czas" });
            add("jeran.zgas", ModeCircle, "Jeran", "przytrzymaj prawy przycisk 1,5 s", null, new[] { "przytrzymaj PPM|złam" });

            // Pillar, station, portal and bind rules pass an empty rune to Carries.
            add("slup.panel", ModePillar, "", "[<color=yellow><b>E</b></color>] naciśnij: panel run (tam wybierasz pole)", " naciśnij: panel run (tam wybierasz pole)", new[] { "E|panel run" });
            add("slup.dolej", ModePillar, "", "[<color=yellow><b>E</b></color>] przytrzymaj: dolej eitr", " przytrzymaj: dolej eitr", new[] { "przytrzymaj E|dolej energię" });
            add("slup.dolej.y", ModePillar, "", "[<color=yellow><b>E</b></color>] przytrzymaj: dolej Y z przepływu", " przytrzymaj: dolej Y z przepływu", new[] { "przytrzymaj E|dolej energię" });
            add("stol.otworz", ModeStation, "", "[<color=yellow><b>$KEY_Use</b></color>] Otwórz", null, new[] { "E|otwórz stół run" });

            add("tiwaz.wlew", ModeEnemy, "Tiwaz", "<color=#C070FF>[E]</color> Wlew w pieczęć", null, new[] { "przytrzymaj E na wrogu z pieczęcią|silniejsze krwawienie" });
            // Several rules share the same fragment and differ only by rune. After the sort, the
            // first one whose Carries returns true removes every occurrence, and the rest then
            // find nothing.
            add("kenaz.e", ModeRuneLines, "Kenaz", "E stawia krąg", null, new[] { "E podczas ładowania|krąg ognia" });
            add("tiwaz.e", ModeRuneLines, "Tiwaz", "E stawia krąg", null, new[] { "E podczas ładowania|krąg pieczęci" });
            add("berkano.e", ModeRuneLines, "Berkano", "E stawia krąg", null, new[] { "E podczas ładowania|krąg leczenia" });
            add("jeran.e", ModeRuneLines, "Jeran", "E stawia krąg", null, new[] { "E podczas ładowania|krąg wzrostu" });
            add("fehu.e", ModeRuneLines, "Fehu", "E stawia krąg", null, new[] { "E podczas ładowania|krąg pracy" });
            add("wunjo.e", ModeRuneLines, "Wunjo", "E stawia krąg", null, new[] { "E podczas ładowania|krąg" });
            add("wunjo.puść", ModeRuneLines, "Wunjo", "puść, żeby puścić", null, new[] { "przytrzymaj i puść LPM|wycie spokoju" });
            add("dagaz.e", ModeRuneLines, "Dagaz", "E stawia bańkę", null, new[] { "E podczas ładowania|krąg przejrzystości" });
            add("othala.e", ModeRuneLines, "Shelter", "E stawia bańkę", null, new[] { "E podczas ładowania|bańka" });
            add("gebo.e", ModeRuneLines, "Gebo", "naciśnij E, aby postawić", null, new[] { "E podczas ładowania|postaw krąg" });
            add("ingwaz.e", ModeRuneLines, "Ingwaz", "<color=#C4A574>Ingwaz  •  naciśnij E, aby postawić znak  •  kółko = wielkość</color>", "naciśnij E, aby postawić znak  •  kółko = wielkość",
                new[] { "E podczas ładowania|postaw znak", "kółko|wielkość" });
            add("sowilo.wyslij627", ModeRuneLines, "Light", "Puść: wyślij światło.", null, new[] { "LPM|wyślij; przytrzymaj: nasycaj" });
            add("sowilo.zatrzymaj627", ModeRuneLines, "Light", " PPM: zatrzymaj przy sobie.", null, new[] { "PPM podczas nasycania|zatrzymaj przy sobie" });
            add("sowilo.q627", ModeRuneLines, "Light", " Q: odstraszanie.", null, new[] { "Q|rozszerz; Q + PPM: Redukcja ≤8 m" });
            add("sowilo.redukcja627", ModeRuneLines, "Light", " Q + PPM Redukcja ≤8 m.", null, new[] { "Q|rozszerz; Q + PPM: Redukcja ≤8 m" });
            add("sowilo.wysokosc", ModeRuneLines, "Light", " Kółko ustawia wysokość.", null, new[] { "E podczas ładowania|krąg 8 min; kółko: wysokość" });
            add("thur.wall.kolko", ModeRuneLines, "Thurisaz", "<color=#FFFFFF>[kółko]</color> szerokość", null, new[] { "kółko w granicy|szerokość" });
            add("thur.wall.puszcz", ModeRuneLines, "Thurisaz", "<color=#FFFFFF>[puść lewy przycisk myszy]</color> postaw", null, new[] { "puść LPM|salwa albo granica" });
            add("thur.wall.e", ModeRuneLines, "Thurisaz", "<color=#FFFFFF>[E]</color> salwa", null, new[] { "E podczas ładowania|granica (drugie E: salwa)" });
            add("thur.bolt.puszcz", ModeRuneLines, "Thurisaz", "<color=#FFFFFF>[puść lewy przycisk myszy]</color> salwa", null, new[] { "puść LPM|salwa albo granica" });
            add("thur.bolt.e", ModeRuneLines, "Thurisaz", "<color=#FFFFFF>[E]</color> granica", null, new[] { "E podczas ładowania|granica (drugie E: salwa)" });
            add("naudiz.e", ModeRuneLines, "Naudiz", "przytrzymaj E – poszerz sferę (nie da się jej zmniejszyć)", null, new[] { "przytrzymaj LPM i E|poszerz sferę" });
            add("naudiz.kolko", ModeRuneLines, "Naudiz", "kółko myszy – odsuń lub przybliż runę", null, new[] { "LPM + kółko|odległość" });
            add("mannaz.radar", ModeRuneLines, "Mannaz", "<color=#9EC8FF>[przytrzymaj i puść lewy przycisk myszy]</color> ", null, new[] { "przytrzymaj i puść LPM|oznacz cele" });
            add("mannaz.zdejmij", ModeRuneLines, "Mannaz", "[prawy przycisk myszy] zdejmij", null, new[] { "PPM|zdejmij oznaczenia" });
            add("ansuz.przemiana.a", ModeRuneLines, "Ansuz", "<color=#C8B8FF>[E przytrzymaj]</color> Odmień się", null, new[] { "przytrzymaj E|przemiana" });
            add("ansuz.przemiana.b", ModeRuneLines, "Ansuz", "<color=#C8B8FF>[E przytrzymaj]</color> przemiana", null, new[] { "przytrzymaj E|przemiana" });
            add("ansuz.powrot.kruk", ModeRuneLines, "Ansuz", "<color=#C8B8FF>[E przytrzymaj]</color> odmień", null, new[] { "przytrzymaj E w postaci|powrót" });
            add("ansuz.powrot.forma", ModeRuneLines, "Ansuz", "E: odmień", null, new[] { "przytrzymaj E w postaci|powrót" });
            add("raidho.postaw", ModeRuneLines, "Raidho", "<color=#E8A84A>[przytrzymaj E]</color> Postaw portal", null, new[] { "przytrzymaj E|nowy portal" });
            add("raidho.skok", ModeRuneLines, "Raidho", "<color=#E8A84A>[lewy przycisk myszy]</color> sus / przytrzymaj: przelot", null, new[] { "klik LPM|sus", "przytrzymaj i puść LPM|przelot" });
            add("raidho.przelot", ModeRuneLines, "Raidho", "<color=#E8A84A>[puść lewy przycisk myszy]</color> Przemieszczenie", null, new[] { "przytrzymaj i puść LPM|przelot" });
            add("raidho.cien", ModeRuneLines, "Raidho", "<color=#E8A84A>[lewy przycisk myszy]</color> cień / przytrzymaj: przemieszczenie", null, new[] { "klik LPM|cień", "przytrzymaj i puść LPM|przemieszczenie" });
            add("raidho.reset", ModeRuneLines, "Raidho", "<color=#E8A84A>[Delete]</color> Reset", "</color> Reset", new[] { "Delete|zdejmij wszystkie portale" });
            add("raidho.mignij", ModeRuneLines, "Raidho", "<color=#E8A84A>[puść lewy przycisk myszy]</color> Przemieszczenie", null, new[] { "przytrzymaj i puść LPM|przemieszczenie" });

            add("raidho.lista", ModePortal, "", "<color=#E8A84A>[E]</color> Lista portali", null, new[] { "E|lista celów" });
            add("raidho.zdejmij", ModePortal, "", "[przytrzymaj prawy przycisk myszy] zdejmij", null, new[] { "przytrzymaj PPM|zdejmij portal" });

            add("bind.pozoga.przyt", ModeBind, "", "przytrzymany lewy przycisk myszy: krąg ognia wokół ciebie", "lewy przycisk myszy: krąg ognia wokół ciebie",
                new[] { "przytrzymaj LPM|krąg ognia wokół ciebie" });
            add("bind.pozoga.klik", ModeBind, "", "lewy przycisk myszy: krąg ognia wokół ciebie", null, new[] { "LPM|krąg ognia wokół ciebie" });
            add("bind.niebo.przyt", ModeBind, "", "przytrzymany lewy przycisk myszy: uspokój pogodę wokół ciebie", "lewy przycisk myszy: uspokój pogodę wokół ciebie",
                new[] { "przytrzymaj LPM|uspokój pogodę wokół ciebie" });
            add("bind.niebo.klik", ModeBind, "", "lewy przycisk myszy: uspokój pogodę wokół ciebie", null, new[] { "LPM|uspokój pogodę wokół ciebie" });

            Rule[] rules = r.ToArray();
            // dłuższe wiersze najpierw
            Array.Sort(rules, (a, b) => b.Fragment.Length.CompareTo(a.Fragment.Length));
            return rules;
        }

        /// <summary>
        /// Space, middle dot, bullet, CR, LF and no-break space count as separator characters.
        /// </summary>
        private static bool IsSepChar(char c)
        {
            switch (c)
            {
                case ' ':
                case '·':
                case '•':
                case '\n':
                case '\r':
                    return true;
            }
            return c == '\u00A0';
        }

        /// <summary>
        /// A run counts as a separator if it has a dot, bullet or line break, or is at least two
        /// characters long. A single space between words is never consumed: " " gives false, "  "
        /// and " • " give true.
        /// </summary>
        private static bool IsSep(string t)
        {
            if (t.Length == 0) return false;
            if (t.IndexOfAny(new[] { '·', '•', '\n', '\r' }) >= 0) return true;
            return t.Length >= 2;
        }

        /// <summary>
        /// Walks left from pos over separator characters and returns the run length if it
        /// qualifies, else 0; SepAfter does the same walking right.
        /// </summary>
        private static int SepBefore(string s, int pos)
        {
            int start = pos;
            while (start > 0 && IsSepChar(s[start - 1])) start--;
            return IsSep(s.Substring(start, pos - start)) ? pos - start : 0;
        }

        private static int SepAfter(string s, int pos)
        {
            int end = pos;
            while (end < s.Length && IsSepChar(s[end])) end++;
            return IsSep(s.Substring(pos, end - pos)) ? end - pos : 0;
        }

        /// <summary>
        /// Removes the fragment plus the separator before it, or if there is none, the one after
        /// it, never both. For "A  •  B", cutting B at 6 drops the 5-character run "  •  " and
        /// leaves "A".
        /// </summary>
        internal static string Cut(string s, int i, int len)
        {
            int before = SepBefore(s, i);
            if (before > 0) return s.Substring(0, i - before) + s.Substring(i + len);
            int after = SepAfter(s, i + len);
            return s.Substring(0, i) + s.Substring(i + len + after);
        }

        /// <summary>
        /// Text inside &lt;...&gt; is skipped, so "&lt;color=#FFF&gt;&lt;/color&gt;  " counts as
        /// blank.
        /// </summary>
        internal static bool IsBlank(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            bool inTag = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<') inTag = true;
                else if (c == '>') inTag = false;
                else if (!inTag && !IsSepChar(c)) return false;
            }
            return true;
        }

        internal static string Strip(string text, Carries carries)
        {
            if (string.IsNullOrEmpty(text) || carries == null) return text;
            string s = text;
            for (int i = 0; i < Rules.Length; i++)
            {
                Rule rule = Rules[i];
                // Carries is called only for fragments present in the text.
                int pos = s.IndexOf(rule.Fragment, StringComparison.Ordinal);
                if (pos < 0 || !carries(rule.Mode, rule.Rune, rule.Entries)) continue;
                // Up to 8 occurrences of one fragment are cut; later ones stay.
                int guard = 0;
                while (pos >= 0 && guard++ < 8)
                {
                    s = Cut(s, pos, rule.Fragment.Length);
                    pos = s.IndexOf(rule.Fragment, StringComparison.Ordinal);
                }
            }

            // When nothing was cut, the original instance comes back and the regex never runs.
            if (ReferenceEquals(s, text) || s == text) return text;
            // Drops colour tags left empty by a cut. This is a single pass, so a tag that becomes
            // empty only after an inner one is removed stays.
            s = s_emptyColor.Replace(s, "");
            return IsBlank(s) ? "" : s;
        }

        /// <summary>
        /// This field must stay above Rules: static initialisers run in text order, and MakeRules
        /// reads this array.
        /// </summary>
        private static readonly string[] s_circleStd = new[] { "Fehu", "Kenaz", "Jeran", "Tiwaz", "Berkano" };

        private static readonly Regex s_emptyColor = new Regex("<color=[^>]*></color>", RegexOptions.CultureInvariant);

        /// <summary>
        /// Built once at type initialisation and shared by every call.
        /// </summary>
        internal static readonly Rule[] Rules = MakeRules();

        /// <summary>
        /// One immutable matching rule; Id only names it and plays no part in matching.
        /// </summary>
        internal sealed class Rule
        {
            public readonly string Id;
            public readonly string Mode;
            public readonly string Rune;
            public readonly string Fragment;
            public readonly string Probe;
            public readonly string[] Entries;

            public Rule(string id, string mode, string rune, string fragment, string probe, string[] entries)
            {
                Id = id;
                Mode = mode;
                Rune = rune;
                Fragment = fragment;
                // A null probe falls back to the fragment itself.
                Probe = probe ?? fragment;
                Entries = entries;
            }
        }

        /// <summary>
        /// Gets a rule's mode, rune and "key|label" entries, and returns true when the key bar
        /// already shows them, which allows the fragment to be cut.
        /// </summary>
        internal delegate bool Carries(string mode, string rune, string[] entries);
    }
}
