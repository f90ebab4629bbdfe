/*
 * Holds a fixed list of section/name settings keys to delete, answers membership queries against
 * it, and checks the list's own shape. Queries are built by Key and compared as whole strings, so
 * section and name must match exactly, case included. SelfTest flags duplicates, malformed
 * entries, a changed entry count, and spot-check keys that are wrongly listed or unlisted.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;


namespace MagiaRuniczna;

/// <summary>Ustawienia do kasowania: klucze sekcja/nazwa, których plugin
/// już nie czyta.</summary>
internal static class ConfigCleanupRules
{
    /// <summary>
    /// Joins section and name with a slash, the same form every Removed entry uses.
    /// </summary>
    internal static string Key(string ns, string key) => ns + "/" + key;

    internal static bool IsRemoved(string ns, string key)
    {
        // Linear search with exact string equality over the whole list.
        return Array.IndexOf(Removed, Key(ns, key)) >= 0;
    }

    internal static bool SelfTest(out string detail)
    {
        // Only the first problem is kept: every later check requires problem to still be null, so
        // detail names a single issue.
        var seen = new HashSet<string>();
        string problem = null;
        foreach (string key in Removed)
        {
            // HashSet.Add returns false on a repeat, which marks a duplicate entry.
            if (!seen.Add(key) && problem == null) problem = "duplikat " + key;
            // Requires a slash after at least one character, so an entry with no slash or an empty
            // section is rejected.
            if (key.IndexOf('/') <= 0 && problem == null) problem = "zły wpis " + key;
        }
        // The entry count is pinned at 91. Adding or removing an entry without changing this
        // number makes the test fail.
        if (Removed.Length != 91 && problem == null)
            problem = "liczba " + Removed.Length;
        // stare wersje na liście, nowsza wersja MaksZnakow zostaje
        if ((!IsRemoved("MagiaRuniczna", "PoziomWirtualnyV1")
            || !IsRemoved("RuneOfLaguz", "MaksZnakowV1")
            || IsRemoved("RuneOfLaguz", "MaksZnakowV2")) && problem == null)
        {
            // Spot checks: two old versioned keys must be listed, and MaksZnakowV2 must not be, so
            // a key still in use is not on the delete list.
            problem = "przykłady";
        }
        // On success, detail reports the entry count instead.
        detail = problem ?? "usuniętych kluczy " + Removed.Length;
        return problem == null;
    }

    /// <summary>
    /// Each entry is section/name. Static initialisation fills this array before any method above
    /// can read it.
    /// </summary>
    internal static readonly string[] Removed = new[]
    {
        "MagiaRuniczna/SamowyczerpanieEitrV1",
        "MagiaRuniczna/SlupObnizeniePoziomuV1",
        "MagiaRuniczna/TrybDeweloperski",
        "RuneOfAlgiz/CzasZyciaTapMnoznikV5",
        "RuneOfAlgiz/LadowanieSzansaGwiazdekMnoznikMax",
        "RuneOfAnsuz/WilkZweszenieMetryV1",
        "RuneOfAnsuz/WazDlugoscMetryV1",
        "RuneOfAnsuz/SkalaWDloni",
        "RuneOfCalming/GaszenieOdlegloscMetry",
        "RuneOfCalming/GaszenieOdlegloscPatrzeniaMetry",
        "RuneOfCalming/ZasiegOdnowieniaMetry",
        "RuneOfCalming/GranicaZasiegNajechaniaMetry",
        "RuneOfDagaz/ZdejmowanieSekundyV1",
        "RuneOfDanceMacabre/CzasZyciaTapMnoznikV5",
        "RuneOfDanceMacabre/LadowanieSzansaGwiazdekMnoznikMax",
        "RuneOfGebo/ZdejmowanieSekundyV1",
        "RuneOfHealing/MigotanieNiskaPulaEitr",
        "RuneOfHealing/KanalPromienMetry",
        "RuneOfHealing/KoncentracjaEitrMnoznik",
        "RuneOfIngwaz/ZdejmowanieSekundyV1",
        "RuneOfIsaz/KopanieGruntuInterwalV2",
        "RuneOfJeran/GaszenieOdlegloscMetry",
        "RuneOfJeran/GaszenieOdlegloscPatrzeniaMetry",
        "RuneOfJeran/GaszeniePrzytrzymanieSekundyV1",
        "RuneOfJeran/GranicaZasiegNajechaniaMetry",
        "RuneOfKenaz/MigotanieNiskaPulaEitr",
        "RuneOfLaguz/KosztSpokojnyEitrNaSekundeV1",
        "RuneOfLaguz/KosztDeszczuEitrNaSekundeV1",
        "RuneOfLaguz/KosztWiatruEitrNaSekundeV1",
        "RuneOfLaguz/KosztBurzyEitrNaSekundeV1",
        "RuneOfLaguz/PchniecieLodziV1",
        "RuneOfLaguz/MaksZnakowV1",
        "RuneOfLaguz/SciaganieZaOkragMetryV1",
        "RuneOfLaguz/SciaganieMaksSekundyV1",
        "RuneOfLaguz/CzasZdejmowaniaSekundyV1",
        "RuneOfLight/GaszenieOdlegloscMetry",
        "RuneOfLight/PromienNiesionegoMnoznik",
        "RuneOfRaidho/KlikMaksSekundy",
        "RuneOfRaidho/StawianieKotwicyPrzytrzymajSekundyV1",
        "RuneOfRaidho/StartSkupieniaSekundy",
        "RuneOfRaidho/StartSkupieniaNaESekundyV2",
        "RuneOfRaidho/KlawiszAlternatywny",
        "RuneOfRaidho/KlawiszResetKotwic",
        "RuneOfRaidho/ObrotGlifuWDloniStopnieNaSek",
        "RuneOfShelter/GaszenieOdlegloscMetry",
        "RuneOfShelter/GaszenieOdlegloscPatrzeniaMetry",
        "RuneOfShelter/ZasiegOdnowieniaMetry",
        "RuneOfShelter/OdnowienieKosztMnoznikV2",
        "RuneOfShelter/GranicaZasiegNajechaniaMetry",
        "RuneOfTiwaz/MigotanieNiskaPulaEitr",
        "RuneOfTiwaz/DystansMetry",
        "RuneOfTiwaz/DystansWzrokuMetry",
        "RuneOfUruz/LPMRegeneracjaWytrzymalosciSekundy",
        "MagiaRuniczna/PoziomWirtualnyV1",
        "MagiaRuniczna/ProgiNasycaniaV1",
        "MagiaRuniczna/BindruneLadowanieV1",
        "RuneOfTiwaz/KrwawienieDpsAreaV2Poziom1",
        "RuneOfTiwaz/KrwawienieDpsAreaV2Poziom2",
        "RuneOfTiwaz/KrwawienieDpsAreaV2Poziom3",
        "RuneOfTiwaz/KrwawienieDpsAreaV2Poziom4",
        "RuneOfTiwaz/KrwawienieCzasSekundy",
        "RuneOfTiwaz/KrwawienieProgLadowania",
        "RuneOfTiwaz/TiwazWlewBleedNaEitrV1",
        "RuneOfTiwaz/TiwazWlewBleedCapV1",
        "RuneOfShelter/PromienAgroMetry",
        "RuneOfShelter/WylaczAgroWStrefie",
        "RuneOfShelter/OszołomieniePoWyjsciuSekundy",
        "RuneOfShelter/OszołomienieRegenKondycjiBonus",
        "RuneOfShelter/OszołomienieZuzycieSprintuMnoznik",
        "RuneOfShelter/OszołomieniePredkoscBonus",
        "RuneOfShelter/BlokujAtakWlasciciela",
        "RuneOfFehu/MaksKregowPoziom1",
        "RuneOfFehu/MaksKregowPoziom2",
        "RuneOfFehu/MaksKregowPoziom3",
        "RuneOfFehu/MaksKregowPoziom4",
        "RuneOfHealing/MaksKregowPoziom1",
        "RuneOfHealing/MaksKregowPoziom2",
        "RuneOfHealing/MaksKregowPoziom3",
        "RuneOfHealing/MaksKregowPoziom4",
        "RuneOfKenaz/MaksKregowPoziomV21",
        "RuneOfKenaz/MaksKregowPoziomV22",
        "RuneOfKenaz/MaksKregowPoziomV23",
        "RuneOfKenaz/MaksKregowPoziomV24",
        "RuneOfTiwaz/LimitKregowPoziomV21",
        "RuneOfTiwaz/LimitKregowPoziomV22",
        "RuneOfTiwaz/LimitKregowPoziomV23",
        "RuneOfTiwaz/LimitKregowPoziomV24",
        "RuneOfRaidho/LimitKotwicPoziomV21",
        "RuneOfRaidho/LimitKotwicPoziomV22",
        "RuneOfRaidho/LimitKotwicPoziomV23",
        "RuneOfRaidho/LimitKotwicPoziomV24",
    };
}
