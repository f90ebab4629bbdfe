namespace MagiaRuniczna
{
    // Dobieranie rozmiaru i zawijania tekstu tak, by MIEŚCIŁ SIĘ w polu — bez ucinania słów:
    // wybierany jest największy rozmiar, przy którym pole mieści cały tekst (liczba wierszy
    // i najdłuższe słowo); gdy nie mieści się żaden, tekst jest skracany na słowie z wielokropkiem.
    internal static class MagiaTextFitRules
    {
        // Wysokość wiersza jako ułamek rozmiaru fontu.
        internal const float LineFactor = 1.2094727f;
        /// <summary>
        /// Sizes are listed largest first because Pick returns the first one that fits; reordering
        /// them would change which size wins.
        /// </summary>
        internal static readonly float[] RowSizes = new float[] { 20f, 18f, 16f };
        internal static readonly float[] TextSizes = new float[] { 18f, 16f }; // dymki/podpowiedzi
        internal static readonly float[] SmallSizes = new float[] { 16f };

        // Wybór pierwszego, największego rozmiaru, dla którego 'fits' prawdziwe.
        internal static int Pick(float[] sizes, System.Func<float, bool> fits)
        {
            if (sizes == null || fits == null) return -1;
            for (int i = 0; i < sizes.Length; i++) if (fits(sizes[i])) return i;
            return -1;
        }

        // Skracanie na słowie z wielokropkiem, gdy i najmniejszy rozmiar nie znosi całości.
        internal static string EllipsisWords(string s, System.Func<string, bool> fits)
        {
            // A null input comes back as "", and text that already fits is returned unchanged,
            // without an ellipsis.
            if (string.IsNullOrEmpty(s) || fits == null || fits(s)) return s ?? "";
            string[] words = s.Split(' ');
            // Drops one trailing word per step, so the longest prefix that fits wins; if not even
            // the first word fits, the result is a lone "…".
            for (int n = words.Length - 1; n >= 1; n--)
            {
                // Trailing punctuation and an open bracket are trimmed before "…" so it doesn't
                // read "word,…" or "(…".
                string cand = string.Join(" ", words, 0, n).TrimEnd(',', ';', ':', '–', '-', ' ', '(') + "…";
                if (fits(cand)) return cand;
            }
            return "…";
        }

        // Ile wierszy zajmuje tekst przy szerokości w, zgodnie z greedy zawijaniem słów.
        internal static int Lines(string s, System.Func<string, float> width, float w)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int lines = 0;
            // Each '\n' starts a new line, and an empty row still counts as one line.
            string[] rows = s.Split('\n');
            for (int r = 0; r < rows.Length; r++)
            {
                string cur = "";
                string[] words = rows[r].Split(' ');
                for (int i = 0; i < words.Length; i++)
                {
                    string cand = cur.Length > 0 ? cur + " " + words[i] : words[i];
                    // The first word on a line is always taken even if wider than w, so an
                    // overlong word never gets a line of its own; WordsFit checks that case
                    // separately.
                    if (cur.Length == 0 || width(cand) <= w) cur = cand;
                    else { lines++; cur = words[i]; }
                }
                // Counts the last, unfinished line of each row; for example "a b c" with w=3 gives
                // "a b" then "c", which is 2 lines.
                lines++;
            }
            return lines;
        }

        // Czy żadne słowo nie jest szersze od szerokości w.
        internal static bool WordsFit(string s, System.Func<string, float> width, float w)
        {
            if (string.IsNullOrEmpty(s)) return true;
            string[] words = s.Replace('\n', ' ').Split(' ');
            // The 0.01 slack keeps float rounding from rejecting a word whose width equals w.
            for (int i = 0; i < words.Length; i++) if (width(words[i]) > w + 0.01f) return false;
            return true;
        }

        // Test samosprawdzający logikę dobierania; 'why' opisuje wybrany rozmiar i wynik skracania.
        internal static bool SelfTest(out string why)
        {
            // Fake width: half the font size per character, so at 18 a 10-character string
            // measures 90.
            System.Func<float, System.Func<string, float>> W = sz => t => t.Length * sz * 0.5f;
            string longT = "Działa: trafienie, 25% szansy; ruch −40% przez 4 s, a dalej opis jeszcze dłuższy o kilka słów";
            int chosen = Pick(TextSizes, sz =>
                Lines(longT, W(sz), 400f) * sz * LineFactor <= 44f && WordsFit(longT, W(sz), 400f));
            string elli = EllipsisWords("Uwaga: boss tylko +8%; broń sama nie moczy.",
                t => t.Length <= 20);
            bool ok =
                chosen == 1 &&                                  // 16, bo 18 się nie mieści
                Pick(TextSizes, sz => false) == -1 &&           // nic nie znosi → -1
                elli.EndsWith("…") && elli.Length <= 20 && !elli.Contains("bro…") &&
                EllipsisWords("krótki", t => true) == "krótki" &&       // zmieści się → bez zmian
                Lines("a b c", t => t.Length, 3f) == 2 && Lines("", t => 0f, 1f) == 0 &&
                !WordsFit("niezmiernie", t => t.Length, 5f) &&
                RowSizes.Length == 3 && TextSizes[0] == 18f && SmallSizes[0] == 16f;
            why = "rozmiar " + (chosen >= 0 ? TextSizes[chosen].ToString() : "brak") +
                  ", wielokropek „" + elli + "”";
            return ok;
        }
    }
}
