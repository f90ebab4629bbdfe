/*
 * Turns a map of drain source ids to per-second rates into at most six display lines. Name maps
 * each "kind:name" id to a readable Polish label. Lines drops non-finite and below-threshold
 * rates, sums the rates that share a label, returns an empty list unless at least two labels
 * remain, then sorts them descending and trims the list. Text renders one line with a pl-PL
 * decimal comma, and SelfTest runs fixed cases through all three and reports the first that fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    // Lista wszystkich bieżących poborów – zebrana z tego, co już gra naliczyła, bez nowego liczenia.
    // Najwyżej sześć największych pozycji, malejąco; każde źródło musi osiągnąć próg.

    internal static class DrainListRules
    {
        /// <summary>
        /// Counted after threshold filtering and merging by label, so two ids with the same label
        /// make only one line.
        /// </summary>
        internal const int MinShown = 2;     // tyle pozycji musi być, żeby lista się pokazała
        internal const int MaxLines = 6;     // najwyżej tyle wierszy
        /// <summary>
        /// Applied to each source before merging, so two sources of 0.04 under one label are both
        /// dropped rather than summed to 0.08.
        /// </summary>
        internal const float MinRate = 0.05f;

        internal const string OnKey = "ListaPoboruV1";

        /// <summary>
        /// Uppercases only the first character, culture-invariant; null or empty input comes back
        /// unchanged.
        /// </summary>
        static string Cap(string s) => string.IsNullOrEmpty(s) ? s
            : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>Wewnętrzny identyfikator pozostaje jako kontrakt z grą. Lista prezentuje go po
        /// polsku, w czytelnej postaci.</summary>
        internal static string Name(string id)
        {
            if (string.IsNullOrEmpty(id)) return "?";
            // Only the first colon splits. A colon at index 0 counts as no separator, so ":x"
            // reaches the default case with its colon intact.
            int sep = id.IndexOf(':');
            string kind = sep > 0 ? id.Substring(0, sep) : id;
            string name = sep > 0 ? id.Substring(sep + 1) : "";
            // Kinds match exactly and case-sensitively; an unknown kind returns the whole id
            // capitalized, prefix included.
            switch (kind)
            {
                case "strumien": return Cap(name) + " – strumień";
                case "wlew": return name == "dlugi" ? "Długi wlew E" : Cap(name) + " – wlew E";
                case "nasyc": return Cap(name) + " – nasycenie";
                case "forma": return "Ansuz – forma " + name;
                case "ansuz": return "Ansuz – " + name;
                case "oslona": return "Othala – osłona (ciosy)";
                case "amulet": return "Amulet Dagaz/Uruz – oczyszczenie";
                case "raidho": return "Raidho – " + name;
                case "bind": return "Wiązanie run";
                case "uruz": return name == "szal" ? "Uruz – szał" : "Uruz – " + name;
                case "utrzymanie":
                    if (name == "kregi") return "Kręgi – utrzymanie";
                    if (name == "raidho-pertho") return "Obiekty (kotwice, znaki, światła, ściany) – utrzymanie";
                    // Hyphens become spaces before capitalizing, e.g.
                    // "utrzymanie:eihwaz-zwinny-krok" gives "Eihwaz zwinny krok – utrzymanie".
                    return Cap(name.Replace('-', ' ')) + " – utrzymanie";
                case "obciazenie": return Cap(name.Replace('-', ' ')) + " – obciążenie";
                default: return Cap(id);
            }
        }

        internal struct Item
        {
            internal string Name;
            internal float Rate;
        }

        /// <summary>Źródła o takiej samej nazwie są sumowane w jedną pozycję (na przykład kilka run
        /// wczesnego pobytu Ansuz). Źródła poniżej progu nie wchodzą; gdy zostaje za mało pozycji
        /// na listę, zwrot jest pusty.</summary>
        internal static List<Item> Lines(IDictionary<string, float> rates)
        {
            // Keyed by display label, not id, so different ids that map to the same label share
            // one entry.
            Dictionary<string, float> merged = new Dictionary<string, float>();
            if (rates != null)
                foreach (KeyValuePair<string, float> kv in rates)
                {
                    // NaN and infinite rates become 0, which is below MinRate, so they are skipped
                    // just like negative rates.
                    float r = float.IsNaN(kv.Value) || float.IsInfinity(kv.Value) ? 0f : kv.Value;
                    if (r < MinRate) continue;
                    string name = Name(kv.Key);
                    float prev;
                    merged.TryGetValue(name, out prev);
                    merged[name] = prev + r;
                }
            List<Item> list = new List<Item>();
            foreach (KeyValuePair<string, float> kv in merged) list.Add(new Item { Name = kv.Key, Rate = kv.Value });
            // Below MinShown the caller gets an empty list, never null.
            if (list.Count < MinShown) { list.Clear(); return list; }
            // Ties on rate are broken by an ordinal label comparison, so the order does not depend
            // on dictionary enumeration order.
            list.Sort((a, b) => b.Rate.CompareTo(a.Rate) != 0 ? b.Rate.CompareTo(a.Rate)
                : string.CompareOrdinal(a.Name, b.Name));
            // Trimming after the sort keeps the six largest rates.
            if (list.Count > MaxLines) list.RemoveRange(MaxLines, list.Count - MaxLines);
            return list;
        }

        internal static string Text(Item it)
        {
            // Przecinek dziesiętny z pl-PL, niezależnie od kultury systemu.
            return it.Name + "  " + it.Rate.ToString("0.0", CultureInfo.GetCultureInfo("pl-PL")) + " Y/s";
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            if (Name("strumien:Othala") != "Othala – strumień" || Name("wlew:Ingwaz") != "Ingwaz – wlew E"
                || Name("wlew:dlugi") != "Długi wlew E"
                || Name("utrzymanie:kregi") != "Kręgi – utrzymanie" || Name("oslona:ciosy") != "Othala – osłona (ciosy)") bad = "nazwy";
            else if (Lines(new Dictionary<string, float> { { "strumien:Othala", 2f } }).Count != 0) bad = "jedno źródło – bez listy";
            else
            {
                // Fehu at 0.01 falls under the threshold, leaving three lines in order: Kenaz 3,
                // Othala 2, Kręgi 0.5.
                List<Item> l = Lines(new Dictionary<string, float>
                    { { "strumien:Othala", 2f }, { "utrzymanie:kregi", 0.5f }, { "wlew:Fehu", 0.01f }, { "nasyc:Kenaz", 3f } });
                if (l.Count != 3 || l[0].Name != "Kenaz – nasycenie" || l[2].Name != "Kręgi – utrzymanie") bad = "kolejność i próg";
                else if (Text(l[2]) != "Kręgi – utrzymanie  0,5 Y/s") bad = "napis";
            }
            // On success detail holds a summary of the rules; on failure it holds the label of the
            // first check that failed.
            detail = bad ?? "lista poborów (od 2 naraz, malejąco, najwyżej 6, próg 0,05 Y/s)";
            return bad == null;
        }
    }
}
