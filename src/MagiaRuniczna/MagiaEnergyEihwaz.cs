using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna {
// 0.40.626: zwinny krok Eihwaz – utrzymanie z energii przepływu.
internal static class MagiaEihwazStepEnergy626 {
    // Koniec kroku zdejmuje utrzymanie, pobór z przepływu i wzrost.
    internal static void End() {
        // These ids must match the ones used when the step starts, or its upkeep and draw keep
        // running after the step ends.
        MagiaEnergy.Release("utrzymanie:eihwaz-zwinny-krok");
        MagiaEnergy.FlowRelease("eihwaz-zwinny-krok");
        MagiaGrowLoad.End("wzrost:eihwaz");
    }
}

// 0.40.946: efekty inżyniera pobierają z przepływu: żądło, młot, szronnica,
// rój, tarcza.
internal static class MagiaEnergyEngineer946 {
    // Wolny przepływ Y.
    internal static float Free() {
        // Any failure reads as zero free flow, so callers see nothing available instead of getting
        // an exception.
        try { return MagiaEnergy.FlowFree; }
        catch (Exception ex) { MagiaLog.Site("EnergyEngineer946.Free", ex); return 0f; }
    }

    internal static void Hold(string id, float yps) {
        try {
            // Zerowa stawka zdejmuje obciążenie; płatne utrzymanie dostaje
            // łagodne wygaszanie.
            if (yps <= 0.001f) MagiaEnergy.BurdenRelease(id);
            else MagiaEnergy.Hold(id, yps, GraceMode.Decay);
        } catch (Exception ex) { MagiaLog.Site("EnergyEngineer946.Hold " + id, ex); }
    }

    /// <summary>
    /// This fixed list must cover every id passed to Hold for the engineer effects. Ids missing
    /// from it are not freed.
    /// </summary>
    internal static void ReleaseAll() {
        try {
            MagiaEnergy.BurdenRelease("eng:zadlo");
            MagiaEnergy.BurdenRelease("eng:mlot");
            MagiaEnergy.BurdenRelease("eng:szronnica");
            MagiaEnergy.BurdenRelease("eng:roj");
            MagiaEnergy.BurdenRelease("eng:tarcza");
        } catch (Exception ex) { MagiaLog.Site("EnergyEngineer946.Release", ex); }
    }
}
}
