/*
 * Draws energy for the ward gun from the flow under key "wlew:Dzialko" when the flow is on.
 * Otherwise it draws from the player's eitr, capped by what the player can pay. End frees the flow
 * key.
 */
using HarmonyLib;
using UnityEngine;
namespace MagiaRuniczna {
// Wlew działka: z przepływu, gdy przepływ jest włączony, inaczej z eitru gracza.
internal static class MagiaWardGunEnergy
{
    internal const string Id = "wlew:Dzialko";
    internal static bool FlowMode { get { return MagiaEnergy.FlowOn; } }

    internal static float Take(Player p, float want, EnergyUse use)
    {
        if (p == null || !MagiaTx.Finite(want) || want <= 0f) return 0f;
        if (MagiaEnergy.FlowOn) return MagiaEnergy.FlowGrant(Id, want);
        float rate = Mathf.Max(0f, MagiaEnergy.Rate());
        if (!MagiaTx.Finite(rate)) return 0f;
        // Example: want 10, rate 2 and Peek 8 give min(10, 4) = 4. A rate of 0 grants the full
        // request.
        float got = rate > 0f ? Mathf.Min(want, MagiaEnergy.Peek(p) / rate) : want;
        if (got > 0f) MagiaEnergy.Pay(p, got, use);
        return got;
    }

    internal static bool CanAfford(Player p, float cost)
    {
        return MagiaEnergy.FlowOn || MagiaEnergy.HaveRaw(p, cost);
    }

    internal static void End() { MagiaEnergy.FlowRelease(Id); }
}
}
