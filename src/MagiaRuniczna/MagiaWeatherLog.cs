/*
 * A Unity component that polls every five seconds and writes a Polish log line when the weather
 * state changes. It reads the current environment, the private forced-environment field through
 * reflection, the debug environment and the local player's biome. ForcedNow gives other callers
 * the forced value, Line builds the text, and Changes counts logged changes.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    internal class MagiaWeatherLog : MonoBehaviour
    {
        private string _last = "";
        private float _next;

        /// <summary>
        /// Looked up once by name; it can be null, and every reader checks for that.
        /// </summary>
        private static readonly FieldInfo s_force = AccessTools.Field(typeof(EnvMan), "m_forceEnv");

        internal static int Changes;

        internal static string ForcedNow()
        {
            try
            {
                EnvMan em = EnvMan.instance;
                return (em != null && s_force != null) ? (s_force.GetValue(em) as string ?? "") : "";
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWeatherLog.ForcedNow", e);
                return "";
            }
        }

        internal static string Line(string env, string force, string debug, string biome, int day, float frac)
        {
            return "Pogoda: " + env
                + (string.IsNullOrEmpty(force) ? "" : " (wymuszona: " + force + ")")
                + (string.IsNullOrEmpty(debug) ? "" : " (debug: " + debug + ")")
                + ", biom " + biome + ", dzień " + day + ", pora " + frac.ToString("0.00");
        }

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps polling going while the game is paused or time-scaled.
            _next = Time.unscaledTime + 5f;
            try
            {
                EnvMan em = EnvMan.instance;
                Player pl = Player.m_localPlayer;
                if (em == null || pl == null) return;
                EnvSetup env = em.GetCurrentEnvironment();
                string name = env != null ? env.m_name : "-";
                string force = s_force != null ? s_force.GetValue(em) as string : "?";
                // The signature always contains separators, so it never equals the initial empty
                // _last, and the first successful poll always logs.
                string sig = name + "|" + force + "|" + em.m_debugEnv + "|" + pl.GetCurrentBiome();
                if (sig == _last) return;
                _last = sig;
                MagiaWeatherLog.Changes++;
                MagiaRunicznaPlugin.Log.LogInfo(Line(name, force, em.m_debugEnv, pl.GetCurrentBiome().ToString(), em.GetDay(), em.GetDayFraction()));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWeatherLog.Update", e);
            }
        }
    }
}
