/*
 * Tracks how much eitr has flowed into a Gebo cast, kept in static state. Begin zeroes the pool,
 * each Advance adds a grant limited by a level-based cap and refreshes a HUD hint, and End or
 * Abort clear it. E, Chosen and Form are shared across calls, so Begin should come before a run of
 * Advance calls and End or Abort after it.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RuneOfGebo;

internal static class GeboCastFlow
{
    /// <summary>
    /// E is the accumulated flow. A positive Chosen replaces the minimum radius in the sign text.
    /// </summary>
    internal static float E, Chosen;
    internal static int Form;

    internal static float Cost()
    {
        // The cost falls back to 15 without a config entry. If the belt multiplier throws, the
        // error is logged and the unscaled cost is kept.
        var c = RuneOfGeboPlugin.PlaceEitr != null ? RuneOfGeboPlugin.PlaceEitr.Value : 15f;
        try { c *= MagiaRuniczna.MagiaBeltPas684.GeboCostMul(); }
        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Gebo.CostPas", ex); }
        return c;
    }

    internal static void Begin() => E = 0f;

    internal static float PoolCap(int level) => MagiaRuniczna.MagiaHandLimits.GeboHandCap(RuneOfGeboPlugin.CapFor(level));

    internal static void Advance(bool place = false, int level = 1)
    {
        if (!MagiaRuniczna.MagiaCastFlow.GeboOn) return;
        var cost = Cost();
        // Eitr is spent only on a placing call, with scaling on and a positive cost.
        bool spend = place && MagiaRuniczna.MagiaCastFlow.GeboScaleOn && cost > 0f;
        var cap = PoolCap(level);
        float granted = MagiaRuniczna.MagiaCastFlow.GrantPoolIf("Gebo", E, cost, MagiaRuniczna.CirclePoolOverRules.Room(cap, E), spend);
        if (granted > 0f) E = MagiaRuniczna.CastFlowRules.Add(E, granted);
        // Form 1 shows the Dawca label and any other value shows Biorca.
        if (MagiaRuniczna.MagiaCastFlow.GeboScaleOn)
            MagiaRuniczna.MagiaHintHud.Set("Gebo.koszt", "<color=#E8C878>" +
                MagiaRuniczna.CastFlowRules.SignText(Form == 1 ? "Gebo (Dawca)" : "Gebo (Biorca)", E, cost, RuneOfGeboPlugin.MinRadius(), Chosen > 0f ? Chosen : RuneOfGeboPlugin.MinRadius()) + MagiaRuniczna.MagiaCastFlow.SignCapNote(E, cost, MagiaRuniczna.CirclePoolOverRules.Room(cap, E), spend) + "</color>", 36f);
        else
            MagiaRuniczna.MagiaHintHud.Set("Gebo.koszt", "<color=#E8C878>Gebo  •  przepływ " + E.ToString("0") + " / " + cost.ToString("0") + " Y</color>", 36f);
    }

    internal static void End()
    {
        E = 0f;
        MagiaRuniczna.MagiaCastFlow.Release("Gebo");
        MagiaRuniczna.MagiaHintHud.Clear("Gebo.koszt");
    }

    internal static void Abort()
    {
        // Any accumulated flow is cancelled before End zeroes it.
        if (E > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(E);
        End();
    }
}
