/*
 * Every 5 seconds of unscaled time, builds a signature from the current, forced and debug
 * environments and the local player's biome. It logs a line and increments Changes only when the
 * signature differs from the last one, so steady weather produces no log lines. The forced
 * environment is read by reflection from EnvMan's m_forceEnv field.
 */
namespace MagiaRuniczna;

using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal class MagiaWeatherLog : MonoBehaviour
{
    /// <summary>
    /// Null if the field is not found; ForcedNow then returns "" and Update uses "?".
    /// </summary>
    private static readonly FieldInfo s_force = AccessTools.Field(typeof(EnvMan), "m_forceEnv");
    private float _next;
    private string _last = "";
    /// <summary>
    /// Static, so it counts logged changes across all instances.
    /// </summary>
    internal static int Changes;

    internal static string ForcedNow()
    {
        try
        {
            EnvMan em = EnvMan.instance;
            return em != null && s_force != null ? (s_force.GetValue(em) as string ?? "") : "";
        }
        catch (Exception e) { MagiaLog.Site("MagiaWeatherLog.ForcedNow", e); return ""; }
    }

    internal static string Line(string env, string force, string debug, string biome, int day, float frac)
    {
        // The forced and debug parts are added only when non-empty, and the day fraction is given
        // with two decimals.
        return "Pogoda: " + env
             + (string.IsNullOrEmpty(force) ? "" : " (wymuszona: " + force + ")")
             + (string.IsNullOrEmpty(debug) ? "" : " (debug: " + debug + ")")
             + ", biom " + biome + ", dzień " + day + ", pora " + frac.ToString("0.00");
    }

    private void Update()
    {
        if (Time.unscaledTime < _next) return;
        // The next time is set before the work, so an exception or early return still waits 5
        // seconds before the next try.
        _next = Time.unscaledTime + 5f;
        try
        {
            EnvMan em = EnvMan.instance;
            Player lp = Player.m_localPlayer;
            if (em == null || lp == null) return;
            EnvSetup cur = em.GetCurrentEnvironment();
            string env = cur != null ? cur.m_name : "-";
            string forced = s_force != null ? (s_force.GetValue(em) as string) : "?";
            string sig = env + "|" + forced + "|" + em.m_debugEnv + "|" + lp.GetCurrentBiome();
            // _last starts empty, so the first tick that finds both EnvMan and a player always
            // logs.
            if (sig == _last) return;
            _last = sig;
            Changes++;
            MagiaRunicznaPlugin.Log.LogInfo(Line(env, forced, em.m_debugEnv, lp.GetCurrentBiome().ToString(), em.GetDay(), em.GetDayFraction()));
        }
        catch (Exception e) { MagiaLog.Site("MagiaWeatherLog.Update", e); }
    }
}
