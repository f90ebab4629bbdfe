/*
 * Adds a Raidho surface ring preset and extends item tooltips. TooltipPatch.TryApply finds the
 * game's static GetTooltip overload by reflection and attaches Postfix. Postfix appends the Raidho
 * stats, which it takes from the plugin's per-level functions. Each step catches its own
 * exceptions, so a mismatched game method only loses the extra text.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho;

internal sealed class SurfaceRing : MagiaSurfaceRing
{
    /// <summary>
    /// Passes the plugin log, the amber ring colour and the Raidho rune id name to the shared ring
    /// base; the numeric and flag arguments go through as given.
    /// </summary>
    public SurfaceRing(string name) : base(
        "RuneOfRaidho", RuneOfRaidhoPlugin.Log,
        name, RuneVisual.RingColor, nameof(MagiaRuneId.Raidho), 2.2f, 0.07f, true) {}
}

internal static class TooltipPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            // Keeps static GetTooltip methods that return string and whose first two parameters
            // are ItemData and int, whatever follows; if several match, the first one reflection
            // lists gets patched.
            var getTooltipMethods = typeof(ItemDrop.ItemData)
                .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(m => m.Name == nameof(ItemDrop.ItemData.GetTooltip))
                .Where(m => m.ReturnType == typeof(string))
                .Where(m => m.GetParameters().Length >= 2)
                .Where(m => m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                .Where(m => m.GetParameters()[1].ParameterType == typeof(int))
                .ToList();

            var original = getTooltipMethods.FirstOrDefault();
            if (original == null) { RuneOfRaidhoPlugin.Log.LogWarning("Brak GetTooltip."); return; }

            harmony.Patch(
                original: original,
                postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
        }
        catch (Exception ex)
        {
            // Reflection or Harmony failures end as a warning, so plugin loading goes on without
            // the tooltip patch.
            RuneOfRaidhoPlugin.Log.LogWarning($"Patch opisu: {ex.Message}");
        }
    }

    private static void Postfix(ref string __result, object[] __args)
    {
        try
        {
            if (!(__args[0] is ItemDrop.ItemData item)) return;
            if (!RuneOfRaidhoPlugin.IsRune(item)) return;
            // The level comes from the int quality argument when there is one, otherwise from the
            // item's own quality, and is clamped before the stat functions use it.
            var lvl = RuneOfRaidhoPlugin.ClampLevel(__args[1] is int q ? q : item.m_quality);
            var focus = RuneOfRaidhoPlugin.FocusFor(lvl);
            var eitr = RuneOfRaidhoPlugin.EitrFor(lvl);
            var cd = RuneOfRaidhoPlugin.CooldownFor(lvl);
            var caps = RuneOfRaidhoPlugin.MaxAnchorsFor(lvl);
            // Cooldowns of a minute or more show in minutes with one optional decimal, so 90 s
            // gives "1.5 min", while 45 s stays "45 s".
            var cdText = cd >= 60f ? $"{cd / 60f:0.#} min" : $"{cd:0} s";
            var shared = lvl >= 4 ? "\nPowrót także do kotwic innych graczy (wspólne portale)" : "";

            var raidho = $"\n\n<color=#E8A84A>Raidho</color>" +
                   $" · skupienie {focus:0} s · Eitr {eitr:0} · Odnowienie {cdText}" +
                   $" · kotwice {caps}" +
                   $"\n<color=yellow>lewy przycisk myszy</color> krótko — sus z ładunku; przytrzymaj — chmura (lot tylko WSAD, zawis 1 Y/s; w ruchu obciążenie jak Ansuz, Shift przyspiesza)" +
                   $"\n<color=yellow>E</color> przytrzymaj – powrót do kotwicy" +
                   $"\n<color=yellow>prawy przycisk myszy</color> przy kotwicy – zdejmij · nie przenosi rudy (jak portale)" +
                   $"\n<color=yellow>podwójny skok</color> (druga Spacja w powietrzu) – lewitacja " + 4f.ToString("0") + " m na " + 6f.ToString("0") + " s · koszt " + RaidhoWaveRules.CostBoth() + " · odnowienie " + 8f.ToString("0") + " s od lądowania" + shared;
            // An exception before this append leaves the game's tooltip text as it was and is
            // reported through MagiaLog.Site.
            __result += raidho;
        }
        catch (Exception ex) { MagiaLog.Site("RuneOfRaidho/TooltipPatch.Postfix#1", ex); }
    }
}
