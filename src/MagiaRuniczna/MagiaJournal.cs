/*
 * Keeps a wizard's journal for the local player inside `Player.m_customData`, under three keys:
 * per-code counters, a short list of dated entries, and the ids of wild signs already seen.
 * `MagiaJournalRules` does all parsing and formatting. `Note` bumps a counter, passes the code to
 * `MagiaChronicle`, and can prepend a day-stamped line. `Seen` deduplicates sign ids before it
 * calls `Note`. Reads return 0 or an empty list when there is no local player or the key is
 * absent, and the write paths log exceptions through `MagiaLog.Site` instead of throwing them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaJournal {
    /// <summary>
    /// These are the `m_customData` keys that the methods below read and write.
    /// </summary>
    internal const string KCounts = "mr_dziennik_l";
    internal const string KEntries = "mr_dziennik_w";
    internal const string KSeen = "mr_dziennik_z";

    internal const string WildSeen = "znak.odkryty";
    /// <summary>
    /// This code and the next one end with a dot, so `CountPrefix` can take them as prefixes.
    /// </summary>
    internal const string WildDispel = "znak.rozbrojony.";
    internal const string WildFired = "znak.uruchomiony.";
    internal const string Star = "gwiazda";

    private static Player Me { get { return Player.m_localPlayer; } }

    private static int Day() {
        // Falls back to day 0 when `EnvMan` is absent or throws, so a journal line still gets a
        // number.
        try { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } catch (Exception e) { MagiaLog.Site("MagiaJournal.Day", e); return 0; }
    }

    // Licznik danego kodu; brak = 0.
    internal static int Count(string key) {
        Player p = Me;
        string raw;
        if (p == null || !p.m_customData.TryGetValue(KCounts, out raw)) return 0;
        int v;
        // `ParseCounts` drops zero and negative values, so a stored 0 reads the same as a missing
        // code.
        return MagiaJournalRules.ParseCounts(raw).TryGetValue(key, out v) ? v : 0;
    }

    // Suma licznika po prefiksie (np. wszystkie szkoły rozbrojeń).
    internal static int CountPrefix(string prefix) {
        Player p = Me;
        string raw;
        if (p == null || !p.m_customData.TryGetValue(KCounts, out raw)) return 0;
        // For example, prefix "znak.rozbrojony." with stored x=2 and y=3 sums to 5; matching is
        // ordinal and case-sensitive.
        int sum = 0;
        foreach (KeyValuePair<string, int> kv in MagiaJournalRules.ParseCounts(raw))
            if (kv.Key.StartsWith(prefix, StringComparison.Ordinal)) sum += kv.Value;
        return sum;
    }

    // Notuje chwilę: bump licznika + opcjonalna linia księgi.
    internal static void Note(string key, string text) {
        try {
            Player p = Me;
            if (p == null) return;
            string raw;
            // If the key is missing, `raw` stays null and `ParseCounts` returns an empty map, so
            // the first note stores 1.
            p.m_customData.TryGetValue(KCounts, out raw);
            Dictionary<string, int> d = MagiaJournalRules.ParseCounts(raw);
            int v;
            d.TryGetValue(key, out v);
            d[key] = v + 1;
            // A chronicle failure is caught on its own so the counter below is still written.
            try { MagiaChronicle.FromJournal(key); } catch (Exception e) { MagiaLog.Site("MagiaJournal.Kronika", e); }
            p.m_customData[KCounts] = MagiaJournalRules.FormatCounts(d);
            if (!string.IsNullOrEmpty(text)) {
                string e;
                p.m_customData.TryGetValue(KEntries, out e);
                // The line takes the form "Dzień 4: …"; `AddEntry` puts it first and keeps only
                // the newest entries.
                p.m_customData[KEntries] = MagiaJournalRules.AddEntry(e, "Dzień " + Day() + ": " + text);
            }
        } catch (Exception ex) { MagiaLog.Site("MagiaJournal.Note", ex); }
    }

    // Dziki znak widziany przez Mannaz - unikalne, odsłonięcie.
    internal static void Seen(string id, string kindName) {
        try {
            Player p = Me;
            if (p == null) return;
            string raw;
            p.m_customData.TryGetValue(KSeen, out raw);
            // `AddSeen` rejects duplicates, empty ids and ids containing commas, so the counter
            // and entry are written only on a first sighting.
            if (!MagiaJournalRules.AddSeen(ref raw, id)) return;
            p.m_customData[KSeen] = raw;
            Note(WildSeen, "Wzrok Mannaz odsłonił dziki znak – " + kindName + ".");
        } catch (Exception e) { MagiaLog.Site("MagiaJournal.Seen", e); }
    }

    internal static List<string> Entries() {
        Player p = Me;
        string raw;
        if (p == null || !p.m_customData.TryGetValue(KEntries, out raw)) return new List<string>();
        return MagiaJournalRules.ParseEntries(raw);
    }

    // Biomy z co najmniej 60 jednostkami pobytu.
    internal static List<string> Biomes() {
        List<string> r = new List<string>();
        try {
            Player p = Me;
            string raw;
            // The stay data is a map of biome bit to time spent, parsed by
            // `MagiaOdynRules.ParseStay`.
            if (p == null || !p.m_customData.TryGetValue("mr_odyn_pobyt", out raw)) return r;
            Dictionary<int, int> d = MagiaOdynRules.ParseStay(raw);
            List<int> keys = new List<int>(d.Keys);
            // Sorting by bit value keeps the list order stable, and bits that `BiomeName` does not
            // know are skipped.
            keys.Sort();
            foreach (int b in keys) {
                string n = MagiaJournalRules.BiomeName(b);
                if (n != null && d[b] >= 60) r.Add(n);
            }
        } catch (Exception e) { MagiaLog.Site("MagiaJournal.Biomes", e); }
        return r;
    }
}
