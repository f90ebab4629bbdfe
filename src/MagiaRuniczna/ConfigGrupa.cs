/*
 * Deletes superseded versioned keys from the plugin's settings file once per session and reports
 * key counts. Tick waits until the game's network objects exist; Run then lists the keys the
 * plugin reads and, by reflection, the orphaned entries BepInEx keeps from the file.
 * MagiaConfigPorzadekRules.Martwe picks orphans whose name is an older version of a read key in
 * the same section. Those orphans are dropped from the orphan dictionary, the file is copied
 * aside, and Save rewrites it. The counts live in static fields that Raport formats.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;


namespace MagiaRuniczna;

/// <summary>Klucze w pliku ustawień bez martwych wersji.
///
/// BepInEx nie usuwa osieroconych kluczy z pliku. Przy starcie świata
/// liczone są klucze i sekcje, a z sierot usuwane są tylko te, które są
/// starszą wersją klucza czytanego przez plugin w tej samej sekcji
/// (np. MackaV2 przy czytanym MackaV3). Przed zapisem powstaje kopia pliku.</summary>
internal static class MagiaConfigPorzadek
{
    private static bool s_done;
    internal static int Usuniete;
    internal static int Sieroty;
    internal static int Klucze;
    internal static int Sekcje;

    internal static void Tick()
    {
        if (s_done || ZNet.instance == null || ZNetScene.instance == null) return;
        // Set before Run, so a run that throws is not retried on every tick.
        s_done = true;
        try { Run(); }
        catch (Exception ex) { MagiaLog.Site("ConfigPorzadek.Run", ex); }
    }

    private static void Run()
    {
        BepInEx.Configuration.ConfigFile cfg = MagiaRunicznaPlugin.Instance != null
            ? MagiaRunicznaPlugin.Instance.Config : null;
        if (cfg == null) return;
        // OrphanedEntries is read by reflection. If the property is missing or of another type,
        // orph is null and only the counts are reported.
        PropertyInfo orphaned = AccessTools.Property(typeof(BepInEx.Configuration.ConfigFile),
            "OrphanedEntries");
        Dictionary<ConfigDefinition, string> orph = orphaned != null
            ? orphaned.GetValue(cfg, null) as Dictionary<ConfigDefinition, string> : null;
        // klucze czytane przez plugin zyja w Keys; nieczytane z pliku w OrphanedEntries
        var czytane = new List<KeyValuePair<string, string>>();
        var sekcje = new HashSet<string>();
        foreach (ConfigDefinition def in cfg.Keys)
        {
            czytane.Add(new KeyValuePair<string, string>(def.Section, def.Key));
            sekcje.Add(def.Section);
        }
        Klucze = czytane.Count; Sekcje = sekcje.Count;
        Sieroty = orph != null ? orph.Count : 0;
        if (orph != null && orph.Count > 0)
        {
            // Snapshot of the orphan keys. Martwe returns indices into this list, so entries can
            // be removed from orph while walking the result.
            var siero = new List<ConfigDefinition>(orph.Keys);
            var pary = new List<KeyValuePair<string, string>>();
            foreach (ConfigDefinition def in siero)
                pary.Add(new KeyValuePair<string, string>(def.Section, def.Key));
            List<int> martwe = MagiaConfigPorzadekRules.Martwe(pary, czytane);
            if (martwe.Count > 0)
            {
                // Przed ruszeniem pliku kopia z sufiksem.
                try
                {
                    string sciezka = cfg.ConfigFilePath;
                    // The copy overwrites any earlier backup. A copy failure is logged and the
                    // cleanup still goes ahead.
                    if (!string.IsNullOrEmpty(sciezka) && System.IO.File.Exists(sciezka))
                        System.IO.File.Copy(sciezka, sciezka + ".przed-0.42.13", true);
                }
                catch (Exception ex) { MagiaLog.Site("ConfigPorzadek.Kopia", ex); }
                var opis = new List<string>();
                foreach (int i in martwe)
                {
                    orph.Remove(siero[i]);
                    opis.Add(siero[i].Section + "/" + siero[i].Key);
                }
                Usuniete = martwe.Count;
                // Save writes the file without the removed orphans.
                cfg.Save();
                MagiaRunicznaPlugin.Log?.LogInfo("[ustawienia] usunięto "
                    + Usuniete + " starych wersji kluczy (kopia pliku: .przed-0.42.13): "
                    + string.Join(", ", opis.ToArray()));
            }
        }
        MagiaRunicznaPlugin.Log?.LogInfo("[ustawienia] " + Raport());
    }

    internal static string Raport()
    {
        return "Ustawienia: " + Klucze + " kluczy w " + Sekcje
            + " sekcjach, nieczytanych w pliku " + Sieroty
            + ", usunięto starych wersji " + Usuniete;
    }
}

/// <summary>Logika odsiewu martwych kluczy pliku ustawień.</summary>
internal static class MagiaConfigPorzadekRules
{
    /// <summary>
    /// The lazy prefix splits at the last V that is followed only by digits: MaksKregowPoziomV21
    /// gives base MaksKregowPoziom and 21.
    /// </summary>
    private static readonly Regex V = new Regex(@"^(.*?)V(\d+)$");

    /// <summary>Baza i numer wersji klucza (np. MackaV3 to Macka i 3).</summary>
    internal static bool Wersja(string key, out string baza, out int n)
    {
        baza = null; n = 0;
        if (string.IsNullOrEmpty(key)) return false;
        Match m = V.Match(key);
        if (!m.Success) return false;
        baza = m.Groups[1].Value;
        // Fails for a digit run too long for int and for an empty base, as in V3.
        return int.TryParse(m.Groups[2].Value, out n) && baza.Length > 0;
    }

    /// <summary>Indeksy sierot do usunięcia: sierota ze starą wersją klucza, gdy czytany jest nowszy klucz tej samej bazy i sekcji. Kolejność sierot nie ma znaczenia.</summary>
    internal static List<int> Martwe(IList<KeyValuePair<string, string>> sieroty,
        IList<KeyValuePair<string, string>> czytane)
    {
        var top = new Dictionary<string, int>();
        foreach (KeyValuePair<string, string> d in czytane)
        {
            string baza; int n;
            if (!Wersja(d.Value, out baza, out n)) continue;
            string klucz = d.Key + "\u0001" + baza;
            int bylo;
            if (!top.TryGetValue(klucz, out bylo) || n > bylo) top[klucz] = n;
        }
        var martwe = new List<int>();
        for (int i = 0; i < sieroty.Count; i++)
        {
            string baza; int n;
            if (!Wersja(sieroty[i].Value, out baza, out n)) continue;
            int nowy;
            // An orphan is removed only when the read version is strictly newer; an orphan at the
            // same or a higher version than the read key stays.
            if (top.TryGetValue(sieroty[i].Key + "\u0001" + baza, out nowy) && nowy > n) martwe.Add(i);
        }
        return martwe;
    }

    internal static bool SelfTest(out string why)
    {
        var sieroty = new List<KeyValuePair<string, string>>();
        sieroty.Add(new KeyValuePair<string, string>("Bronie", "WloczniaPrzepisV1"));
        sieroty.Add(new KeyValuePair<string, string>("Bronie", "Inny"));
        sieroty.Add(new KeyValuePair<string, string>("Inna", "WloczniaPrzepisV1"));
        sieroty.Add(new KeyValuePair<string, string>("Bronie", "MackaV3"));
        var czytane = new List<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Bronie", "WloczniaPrzepisV2"),
            new KeyValuePair<string, string>("Bronie", "MackaV2"),
        };
        List<int> martwe = Martwe(sieroty, czytane);
        // Expected trace: index 0 is V1 next to read V2 in Bronie, so it is dead. Inny has no
        // version, section Inna has no read key, and MackaV3 is newer than the read MackaV2, so it
        // is kept. Result is exactly [0].
        bool ok = martwe.Count == 1 && martwe[0] == 0;
        why = ok ? "ustawienia: znika tylko stara wersja klucza, gdy nowsza jest czytana w tej samej sekcji"
            : "zły wybór martwych kluczy";
        return ok;
    }
}
