using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna {

// 0.40.369: klucze fazy 1 planu 5.2 – czynności jednorazowe płacone
// przepływem zamiast eitrem gry:
//   Pertho: Reanimacja (150 Y), postawienie znaku (10 Y).
//   Raidho: Mignięcie (koszt × mnożnik świata), wejście w portal
//          Raidho i powrót na skupieniu (poziom portalu / skupienia).
//   Wunjo: wycie spokoju (baza + dopłata × ładunek, liczby bez zmian).
// Działają tylko od EnergiaZakresV1 = 5 i wyłącznika serwera; wyłączone
// (albo niższy zakres) = dotychczasowy pobór eitru gry, bez zmian.
internal static class MagiaFlowKeys {
    internal static ConfigEntry<bool> Pertho;   // Reanimacja, postawienie znaku
    internal static ConfigEntry<bool> Blink;    // Mignięcie Raidho
    internal static ConfigEntry<bool> Portal;   // wejście w portal i powrót skupieniem
    internal static ConfigEntry<bool> Howl;     // wycie spokoju Wunjo

    /// <summary>
    /// Every flow key defaults to on and can be changed only by the admin.
    /// </summary>
    private static ConfigEntry<bool> Mk(ConfigFile cfg, string key, string desc) =>
        cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", key, true,
            new ConfigDescription(desc, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

    internal static void Bind(ConfigFile cfg) {
        Pertho = Mk(cfg, "PerthoZPrzeplywuV1",
            "0.40.370: Pertho płaci z PRZEPŁYWU, nie z eitru gry: Reanimacja (150 Y) i postawienie znaku (10 Y) ładują się z wolnego przepływu w czasie trzymania lewego przycisku (pasek 0–100%, czas = koszt ÷ przepływ, zamiast stałych sekund); po napełnieniu czynność dochodzi do skutku, puszczenie wcześniej rozprasza zebraną energię. Rezerwa 150 nie zabiera już eitru gry. Wlew w znak (E) bez zmian. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawne ładowanie czasem i eitr gry.");
        Blink = Mk(cfg, "MigniecieZPrzeplywuV1",
            "0.40.371: Mignięcie Raidho płaci z PRZEPŁYWU, nie z eitru gry: koszt (MigniecieKosztEitrV1 × mnożnik świata, w Y) ładuje się z wolnego przepływu od chwili, gdy pokazuje się pasek; skok dopiero gdy minął czas trzymania i pasek jest pełny, puszczenie wcześniej rozprasza zebraną energię (szybki klik = cień, bez kosztu). Działa tylko od EnergiaZakresV1 = 5; niżej albo po wyłączeniu płaci eitr gry jak dawniej.");
        Portal = Mk(cfg, "PortalRaidhoZPrzeplywuV1",
            "0.40.372: przejście przez portal Raidho i skupienie (powrót na E) płacą z PRZEPŁYWU, nie z eitru gry: koszt poziomu (w Y, ta sama liczba co dawny eitr × mnożnik świata) ładuje się z wolnego przepływu; portal: po kliknięciu Przejdź pasek w linii podpowiedzi, przejście przy 100% (trzeba stać w kręgu, prawy przycisk anuluje); skupienie: teleport dopiero gdy minął czas skupienia i pasek jest pełny, przerwanie rozprasza zebraną energię (bez zwrotu). Działa tylko od EnergiaZakresV1 = 5; niżej albo po wyłączeniu płaci eitr gry jak dawniej.");
        Howl = Mk(cfg, "WycieWunjoZPrzeplywuV1",
            "0.40.373: wycie spokoju Wunjo płaci z PRZEPŁYWU, nie z eitru gry: koszt (baza + dopłata × ładunek, w Y, liczby bez zmian) zbiera wolny przepływ w czasie trzymania LPM; ładunek rośnie z czasem jak dawniej, ale ogranicza go zebrana energia (nie zapas eitru); wycie wychodzi przy puszczeniu, gdy zebrano koszt bazowy, płaci się zebraną energią; przerwanie rozprasza energię. Działa tylko od EnergiaZakresV1 = 5; niżej albo po wyłączeniu płaci eitr gry jak dawniej.");
    }
}

// Narzędzie jednorazowej czynności czasowej (trzymanie → ładowanie, puszczenie
// → rzut, anulowanie → rozproszenie) z obciążeniem z wolnego przepływu. Rdzeń
// to czysta logika (FlowChargeCore); tu – spięcie z grą:
// wielkość Y z MagiaEnergy.FlowFree, pobór MagiaEnergy.FlowGrant, wygaszanie
// MagiaEnergy.FlowRelease.
internal sealed class MagiaFlowCharge {
    private readonly string _id;
    private readonly string _name;
    private readonly FlowChargeCore _c = new FlowChargeCore();
    private float _logAt = -999f;

    internal MagiaFlowCharge(string name) {
        _name = name;
        _id = FlowChargeRules.Id(name);
    }

    // Mostek serwerowego wyłącznika: zakres 5 + klucz.
    internal static bool On(ConfigEntry<bool> key) =>
        FlowChargeRules.On(key != null && key.Value, MagiaEnergy.Scope, 5);

    internal bool Active => _c.Active;
    internal bool Full => _c.Full;
    internal float Progress => _c.Progress;
    internal int Percent => _c.Percent;
    internal string Bar => _c.Bar;
    internal float Cost => _c.Cost;
    internal float Collected => _c.E;

    // Szacunek ile sekund ładowania zajmie teraz przy bieżącym wolnym przepływie
    // (do etykiety na pasku; najwyżej 99 s).
    internal static float EtaSeconds(float cost) =>
        Mathf.Clamp(cost / Mathf.Max(0.01f, MagiaEnergy.FlowFree), 0f, 99f);

    static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    void Log(string msg) {
        try { MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo("Ładowanie z przepływu: " + _name + ": " + msg); }
        catch (Exception ex) { MagiaLog.Site("MagiaFlowCharge.Log#1", ex); }
    }

    // Start (trzymanie).
    internal void Begin(float cost) {
        // A second Begin while a charge is active is ignored, so the cost and the collected Y are
        // not reset by a repeated hold.
        if (_c.Active) return;
        _c.Begin(cost);
        Log("start, koszt " + F(_c.Cost) + " Y, wolny przepływ " + F(MagiaEnergy.FlowFree) + " Y/s");
    }

    internal void SetCost(float cost) {
        // Changes the cost only of an active charge; an inactive one ignores it.
        if (_c.Active) _c.SetCost(cost);
    }

    internal float Tick() {
        if (!_c.Active) return 0f;
        float want = _c.Want;
        if (want > 0f) {
            // The grant can be partial or zero, and the core adds only what was given.
            float take = MagiaEnergy.FlowGrant(_id, want);
            _c.Add(take);
            // Logs the starved state at most once every 5 s of unscaled time.
            if (take <= 0f && Time.unscaledTime - _logAt > 5f) {
                _logAt = Time.unscaledTime;
                Log("czekam na przepływ, " + _c.Percent + "%, wolny przepływ " + F(MagiaEnergy.FlowFree) + " Y/s");
            }
        }
        else MagiaEnergy.FlowRelease(_id);
        int th = _c.Advance();
        if (th > 0) Log("ładowanie " + th + "%");
        MagiaChargeFx.ReportFlow(_name, _c.Progress);
        return _c.Progress;
    }

    // Pauza: pobór z przepływu schodzi, zebrana energia zostaje.
    internal void Pause() { if (_c.Active) MagiaEnergy.FlowRelease(_id); }

    internal float Fire() {
        if (!_c.Active) return 0f;
        // The cost is read when the charge ends. The draw is released after the cast signal.
        float cost = _c.End();
        // 0.40.730: ślad i iglica Pertho płoną gdy czynność faktycznie idzie
        // – stąd sygnał z miejsca rzutu, nie z puszczenia.
        MagiaChargeFx.CastFlow(_name);
        MagiaEnergy.FlowRelease(_id);
        Log("skutek przy 100%, koszt " + F(cost) + " Y z przepływu (eitr gry nietknięty)");
        return cost;
    }

    internal float Consume() {
        if (!_c.Active) return 0f;
        float cost = _c.Consume();
        Log("porcja " + F(cost) + " Y z przepływu (eitr gry nietknięty)");
        return cost;
    }

    internal void Abort(string why) {
        if (!_c.Active) return;
        // The percent is read before End, which resets it.
        int p = _c.Percent;
        _c.End();
        MagiaChargeFx.CancelFlow(_name);
        MagiaEnergy.FlowRelease(_id);
        Log("anulowanie, " + p + "% (" + why + "), energia rozproszona");
    }
}

// Widok etapu 3 na kuli (plan §6.2): ta klasa spina sterownik z HUD.
internal static class MagiaEnergyFlowOrbView {
    internal static int Scope => MagiaEnergy.Scope;
    internal static bool FlowOn => MagiaEnergy.FlowOn;
    internal static bool Meditating => MagiaEnergy.MedVisLevel > 0.001f;
    // E 0.40.559: tryb medytacji albo tryb po medytacji.
    internal static bool MedytacjaLubPo {
        // Any non-zero kind from MedHudKind counts as meditation or the period after it. The out
        // values are not used.
        get { float a, m, s, f; return MagiaEnergy.MedHudKind(out a, out m, out s, out f) != 0; }
    }
    internal static float Spending => MagiaEnergy.OrbSpending;
    // 0.40.563: połączone wydatki eitru ze sterownika (plan 5.6, B4) –
    // kula i aktywne wyzwalacze widzą tę samą sumę.
    internal static System.Collections.Generic.List<DrainListRules.Item> Drains() => MagiaEnergy.DrainLines();
    internal static bool Upkeep => MagiaEnergy.FlowOn && MagiaEnergy.HasUpkeep;

    internal static void Sample(out float total, out float free, out float medSeconds) {
        if (!MagiaEnergy.FlowOn) { total = 0f; free = 0f; medSeconds = 0f; return; }
        total = MagiaEnergy.FlowYMine;
        free = MagiaEnergy.FlowFree;
        medSeconds = MagiaEnergy.MedDisplaySeconds;
    }
}
}
