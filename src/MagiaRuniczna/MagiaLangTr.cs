/*
 * Translates Polish text to English by greedy longest-fragment replacement over a character trie.
 * Add fills the trie from key/value pairs, and ParseTsv yields such pairs with both columns
 * unescaped by Unesc. Translate scans left to right and replaces the longest stored fragment that
 * starts and ends on a word boundary. It runs FixDecimals over its output only when something was
 * replaced. Exact tests whether a whole string is a stored key, and SelfTest exercises these paths
 * on fixed samples.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    public sealed class MagiaLangTr
    {
        /// <summary>
        /// Root of the trie; it never holds a translation because Add refuses empty keys. Its Next
        /// stays null until the first Add, which Translate uses as a quick "nothing loaded" test.
        /// </summary>
        private readonly Node _root = new Node();

        /// <summary>
        /// Counts distinct keys; adding an existing key again replaces its English text without
        /// changing the count.
        /// </summary>
        public int Count { get; private set; }
        public void Add(string pl, string en)
        {
            // Keys shorter than two characters are ignored, as is a null translation; an empty
            // English string is still stored.
            if (string.IsNullOrEmpty(pl) || en == null || pl.Length < 2) return;
            Node n = _root;
            foreach (char c in pl)
            {
                // Child maps are created lazily, so leaf nodes carry no dictionary.
                if (n.Next == null) n.Next = new Dictionary<char, Node>();
                Node c2;
                if (!n.Next.TryGetValue(c, out c2)) { c2 = new Node(); n.Next[c] = c2; }
                n = c2;
            }
            if (n.En == null) Count++;
            n.En = en;
        }

        public bool Exact(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            Node n = _root;
            foreach (char c in s)
            {
                Node c2;
                if (n.Next == null || !n.Next.TryGetValue(c, out c2)) return false;
                n = c2;
            }
            // A prefix of a longer key ends on a node whose En is null, so only complete keys
            // count.
            return n.En != null;
        }

        private sealed class Node { public Dictionary<char, Node> Next; public string En; }

        private static bool Letter(char c) { return char.IsLetterOrDigit(c); }

        // A short fragment (up to four characters) ending in a space only matches
        // when the text ends there or a digit follows; a standalone short
        // fragment like "do " inside an English sentence must not leak through.
        private static bool ShortOk(int len, string s, int j)
        {
            // Example: "do " (length 3, ending in a space) matches in "do 5 m" because '5'
            // follows, but not in "they do not" because 'n' follows.
            return len > 4 || s[j - 1] != ' ' || j >= s.Length || char.IsDigit(s[j]);
        }

        public string Translate(string s, out bool changed)
        {
            changed = false;
            // The same string instance comes back when the input is empty or nothing is loaded,
            // with changed left false.
            if (string.IsNullOrEmpty(s) || _root.Next == null) return s;
            // The builder is created on the first replacement only; copied marks how much of s has
            // already been written into it.
            StringBuilder sb = null;
            int copied = 0, i = 0;
            while (i < s.Length)
            {
                int bestLen = 0;
                string best = null;
                // A fragment may not begin inside a word.
                if (!Letter(s[i]) || i <= 0 || !Letter(s[i - 1]))
                {
                    // The walk continues past each complete key so a longer one can replace it;
                    // best ends up holding the last, and so the longest, key that passed both
                    // boundary tests.
                    Node n = _root;
                    int j = i;
                    // TryGetValue moves n to the child, so the walk stops at the first character
                    // without an edge or at a leaf.
                    while (j < s.Length && n.Next != null && n.Next.TryGetValue(s[j], out n))
                    {
                        j++;
                        if (n.En != null)
                        {
                            // ...nor end inside one; record the longest valid one.
                            if (Letter(s[j - 1]) && j < s.Length && Letter(s[j])) continue;
                            // Example: at i=10 in "Najwyżej 4 kręgi naraz" the key " kręgi naraz"
                            // (12 characters) is taken whole, so the shorter "kręgi" inside it is
                            // never used.
                            if (ShortOk(j - i, s, j)) { bestLen = j - i; best = n.En; }
                        }
                    }
                }
                if (best != null)
                {
                    if (sb == null) sb = new StringBuilder(s.Length + 16);
                    sb.Append(s, copied, i - copied).Append(best);
                    // Jumping past the match means replaced text is never scanned again, so a
                    // translation cannot itself be translated.
                    i += bestLen;
                    copied = i;
                    changed = true;
                }
                else i++;
            }
            // When nothing matched, the original instance is returned and FixDecimals is skipped,
            // so "bez zmian 1,5" keeps its comma.
            if (sb == null) return s;
            sb.Append(s, copied, s.Length - copied);
            return FixDecimals(sb.ToString());
        }

        // In an enumeration like "1,2,3,4" the comma is a list separator, not a
        // decimal one; turn a decimal comma into a point between two digits only.
        public static string FixDecimals(string s)
        {
            // Text without a comma is returned as is; the array copy is made only when the first
            // comma is changed.
            if (s == null || s.IndexOf(',') < 0) return s;
            char[] ch = null;
            // Starting at 1 and stopping before the last character keeps s[i-1] and s[i+1] in
            // range.
            for (int i = 1; i + 1 < s.Length; i++)
                if (s[i] == ',' && char.IsDigit(s[i - 1]) && char.IsDigit(s[i + 1])
                    && !InList(s, i)) { if (ch == null) ch = s.ToCharArray(); ch[i] = '.'; }
            return ch != null ? new string(ch) : s;
        }

        /// <summary>
        /// Looks at the digit run on each side of the comma; a further comma and digit beyond
        /// either run marks a list. Example: for the last comma in "1,2,3,4" the right run "4" has
        /// nothing after it, but "2," lies left of "3", so it stays a comma.
        /// </summary>
        private static bool InList(string s, int i)
        {
            int r = i + 1;
            while (r < s.Length && char.IsDigit(s[r])) r++;
            if (r + 1 < s.Length && s[r] == ',' && char.IsDigit(s[r + 1])) return true;
            int l = i - 1;
            while (l >= 0 && char.IsDigit(s[l])) l--;
            // l >= 1 keeps s[l-1] in range, so a comma at position 0 cannot start a list.
            return l >= 1 && s[l] == ',' && char.IsDigit(s[l - 1]);
        }

        // One entry per line: Polish<TAB>English, escapes \t \n \\ . '#' starts a comment.
        public static IEnumerable<KeyValuePair<string, string>> ParseTsv(string text)
        {
            // Because this is an iterator, the check and all parsing run only when the result is
            // enumerated.
            if (string.IsNullOrEmpty(text)) yield break;
            foreach (string raw in text.Split('\n'))
            {
                // Trimming '\r' lets files with CRLF line endings parse the same way.
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#') continue;
                // Only the first tab splits the line, so later tabs stay in the English value. A
                // line with no tab, or one starting with a tab (empty key), is skipped.
                int t = line.IndexOf('\t');
                if (t <= 0) continue;
                yield return new KeyValuePair<string, string>(Unesc(line.Substring(0, t)), Unesc(line.Substring(t + 1)));
            }
        }

        public static string Unesc(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash followed by any character yields that character, so a doubled
                // backslash becomes one. 't' and 'n' become tab and newline, and a lone trailing
                // backslash is kept.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // Headless proof: longest fragment, word boundaries, decimal commas, TSV reading.
        public static bool SelfTest(out string detail)
        {
            MagiaLangTr t = new MagiaLangTr();
            t.Add("Najwyżej ", "At most ");
            t.Add(" kręgi naraz", " circles at once");
            t.Add("krąg", "circle"); t.Add("kręgi", "circles");
            t.Add("Poziom ", "Level "); t.Add("sekundy", "seconds");
            bool ch;
            string a = t.Translate("Najwyżej 4 kręgi naraz", out ch);
            if (a != "At most 4 circles at once" || !ch) { detail = "najdłuższy fragment: " + a; return false; }
            // The single | evaluates both sides, so the check also fails if changed was set.
            if (t.Translate("okrąg", out ch) != "okrąg" | ch) { detail = "granica słowa (początek)"; return false; }
            if (t.Translate("krągły", out ch) != "krągły") { detail = "granica słowa (koniec)"; return false; }
            // This result passes through FixDecimals: "1,5" becomes "1.5", while "1, 5" keeps its
            // comma because a space follows it.
            if (t.Translate("Poziom 2: 1,5 sekundy; 1, 5", out ch) != "Level 2: 1.5 seconds; 1, 5") { detail = "przecinek dziesiętny"; return false; }
            if (t.Translate("bez zmian 1,5", out ch) != "bez zmian 1,5" | ch) { detail = "nieznany tekst bez zmian"; return false; }
            t.Add("do ", "to "); t.Add("Do ", "Up to ");
            if (t.Translate("do 5 m", out ch) != "to 5 m") { detail = "krótki fragment przed liczbą"; return false; }
            if (t.Translate("Do not press; they do not", out ch) != "Do not press; they do not") { detail = "angielskie „do not”"; return false; }
            if (FixDecimals("levels 1,2,3,4 and 1,5") != "levels 1,2,3,4 and 1.5") { detail = "wyliczenie 1,2,3,4"; return false; }
            int n = 0;
            // The '#' line is skipped and the escaped line yields key "krąg" plus newline with
            // value "circle" plus tab; "zły" has no tab, so exactly one pair results.
            foreach (KeyValuePair<string, string> kv in ParseTsv("# c\nkrąg\\n\tcircle\\t\nzły"))
            { n++; if (kv.Key != "krąg\n" || kv.Value != "circle\t") { detail = "tsv"; return false; } }
            if (n != 1) { detail = "tsv wiersze"; return false; }
            detail = "fragmenty, granice słów, liczby, plik tsv"; return true;
        }
    }
}
