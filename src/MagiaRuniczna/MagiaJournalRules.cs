/*
 * Serializes the journal's three stores as plain strings: counters as "k=v;k=v", entries separated
 * by newlines with the newest first, and seen ids separated by commas. Entries are capped at 12
 * lines of at most 120 characters each. Seen ids are capped at 300, and the oldest are dropped
 * first. The parsers accept null, empty or malformed text without throwing and skip bad parts.
 * `SelfTest` checks these behaviours on fixed inputs.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna;

// Czysta logika dziennika czarownika - bez Unity/Jötunn, testowalna
// bez gry. Kody są ustalonymi stringami: trafiają do zapisu i kroniki,
// więc nie wolno ich zmieniać.
internal static class MagiaJournalRules {
    internal const int MaxEntries = 12;
    internal const int MaxSeen = 300;
    internal const int MaxEntryLen = 120;

    // "k=v;k=v"
    internal static Dictionary<string, int> ParseCounts(string raw) {
        Dictionary<string, int> d = new Dictionary<string, int>();
        if (string.IsNullOrEmpty(raw)) return d;
        foreach (string part in raw.Split(';')) {
            int eq = part.IndexOf('=');
            // `eq <= 0` skips parts that have no '=' or have an empty key, such as "=5".
            if (eq <= 0) continue;
            int v;
            // Values that are not numbers or are not positive are dropped, and for a repeated key
            // the last one wins.
            if (int.TryParse(part.Substring(eq + 1), out v) && v > 0)
                d[part.Substring(0, eq)] = v;
        }
        return d;
    }

    internal static string FormatCounts(Dictionary<string, int> d) {
        List<string> keys = new List<string>(d.Keys);
        // Ordinal sorting makes the output deterministic for the same map.
        keys.Sort(StringComparer.Ordinal);
        StringBuilder sb = new StringBuilder();
        foreach (string k in keys) {
            // Keys containing ';' or '=' are left out because they could not be parsed back.
            if (k.IndexOf(';') >= 0 || k.IndexOf('=') >= 0) continue;
            if (sb.Length > 0) sb.Append(';');
            sb.Append(k).Append('=').Append(d[k]);
        }
        return sb.ToString();
    }

    // Wpisy dziennika, oddzielone '\n' (najnowszy pierwszy).
    internal static List<string> ParseEntries(string raw) {
        List<string> l = new List<string>();
        if (string.IsNullOrEmpty(raw)) return l;
        foreach (string s in raw.Split('\n'))
            if (s.Length > 0) l.Add(s);
        return l;
    }

    internal static string AddEntry(string raw, string entry) {
        List<string> l = ParseEntries(raw);
        // Newlines are flattened to spaces because '\n' is the entry separator.
        entry = (entry ?? "").Replace('\n', ' ');
        if (entry.Length > MaxEntryLen) entry = entry.Substring(0, MaxEntryLen);
        l.Insert(0, entry);
        // With 12 stored entries, adding a 13th removes the oldest at index 12.
        if (l.Count > MaxEntries) l.RemoveRange(MaxEntries, l.Count - MaxEntries);
        return string.Join("\n", l);
    }

    // Widziane dzikie znaki: identyfikatory rozdzielone ','.
    internal static bool AddSeen(ref string raw, string id) {
        if (string.IsNullOrEmpty(id) || id.IndexOf(',') >= 0) return false;
        // An empty `raw` gives an empty list rather than one blank id.
        List<string> l = new List<string>(string.IsNullOrEmpty(raw) ? new string[0] : raw.Split(','));
        if (l.Contains(id)) return false;
        l.Add(id);
        // Trimming from the front drops the oldest ids; at 301 ids the first one is removed.
        if (l.Count > MaxSeen) l.RemoveRange(0, l.Count - MaxSeen);
        raw = string.Join(",", l);
        return true;
    }

    // Bit biomu -> nazwa lub null.
    internal static string BiomeName(int b) {
        // Only single-bit values map to a name; 3 (1|2), 128 and other unknown values give null.
        switch (b) {
            case 1: return "Łąki";
            case 2: return "Bagna";
            case 4: return "Góry";
            case 8: return "Czarny Las";
            case 16: return "Równiny";
            case 32: return "Popielne Ziemie";
            case 64: return "Głębia Północy";
            case 256: return "Ocean";
            case 512: return "Mgliste Ziemie";
            default: return null;
        }
    }

    // Samotest parserów: pusty/częściowy/zepsuty wpis nie
    // wywraca; obcięcie przy limicie; nowe linie w treści są spłaszczane.
    internal static bool SelfTest(out string fail) {
        fail = null;
        // Only a=2 and d=7 survive: "x" is not a number, 0 is not positive, and "=5" has no key.
        Dictionary<string, int> c = ParseCounts("a=2;b=x;c=0;=5;d=7");
        if (c.Count != 2 || c["a"] != 2 || c["d"] != 7) { fail = "parse"; return false; }
        c["a"]++;
        if (FormatCounts(c) != "a=3;d=7") { fail = "format " + FormatCounts(c); return false; }
        string raw = null;
        // After 20 adds, only w19 down to w8 remain, with w19 first.
        for (int i = 0; i < 20; i++) raw = AddEntry(raw, "w" + i);
        List<string> l = ParseEntries(raw);
        if (l.Count != MaxEntries || l[0] != "w19") { fail = "wpisy"; return false; }
        if (ParseEntries(AddEntry(null, "a\nb"))[0] != "a b") { fail = "nowa linia"; return false; }
        string raw2 = null;
        // A repeated id must be refused, while a new one is still accepted.
        if (!AddSeen(ref raw2, "1:2") || AddSeen(ref raw2, "1:2") || !AddSeen(ref raw2, "3:4")) { fail = "widziane"; return false; }
        if (BiomeName(8) != "Czarny Las" || BiomeName(3) != null) { fail = "biomy"; return false; }
        return true;
    }
}
