/*
 * Frees flow load when the local player wakes. A prefix on Player.SetSleeping catches the wake.
 * Relieve then gathers Raidho cloud and bindrun loads, has MagiaRules930.PlanSleep pick which to
 * drop within the configured budget, removes them and reports the amount. The last wake time is
 * shared state that limits relief to once per sleep.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 930 · sen zdejmuje obciążenie przepływu: po przebudzeniu lokalnego gracza znika do
    /// SenZdejmujeObciazenieYnaSekundeV1 (domyślnie 2 Y/s) obciążeń chmury Raidho i bindrun,
    /// chmury najpierw, najdłuższe pozostałe pierwsze; raz na jedno spanie. Stałych obciążeń
    /// (utrzymanie kręgów, formy) nie rusza.
    /// </summary>
    internal static class MagiaSleep930
    {
        private static ConfigEntry<float> s_budget;
        private static double s_lastWake = -1e9;
        /// <summary>
        /// Holds the amount from the last relief that removed something; it is not reset when
        /// nothing is picked.
        /// </summary>
        internal static float LastTaken;

        /// <summary>
        /// The configured value passes through MagiaRules930.SleepBudget, and the default is used
        /// when Bind has not run.
        /// </summary>
        internal static float Budget { get { return MagiaRules930.SleepBudget(s_budget != null ? s_budget.Value : MagiaRules930.SleepDefaultYps); } }

        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            s_budget = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", MagiaRules930.SleepCfgKey, MagiaRules930.SleepDefaultYps,
                new ConfigDescription("0.40.930: sen zdejmuje tyle Y/s obciążenia przepływu (chmura Raidho, bindruny), raz na przebudzenie. 0 = wyłączone.",
                    new AcceptableValueRange<float>(0f, MagiaRules930.SleepMaxYps), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            var m = AccessTools.Method(typeof(Player), nameof(Player.SetSleeping));
            if (m == null) { MagiaRunicznaPlugin.Log?.LogWarning("Sen 930: brak Player.SetSleeping"); return; }
            h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaSleep930), nameof(SetSleepingPre)));
        }

        /// <summary>Runs before the flag changes, so IsSleeping still tells a real sleep from a stray call.</summary>
        private static void SetSleepingPre(Player __instance, bool sleep)
        {
            try
            {
                // Only the local player triggers relief, and only on a call that turns sleep off
                // while the player is still asleep.
                if (__instance == Player.m_localPlayer && !sleep && __instance.IsSleeping()) Relieve(__instance);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSleep930.Wake", e); }
        }

        internal static void Relieve(Player p)
        {
            if (p == null) return;
            // Network time is preferred, so the wake check uses game time; Time.time is used
            // before ZNet exists.
            double wake = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            if (!MagiaRules930.NewWake(wake, s_lastWake)) return;
            // The wake is recorded before the budget check, so a wake with a zero budget still
            // uses up this sleep.
            s_lastWake = wake;
            float budget = Budget;
            if (budget <= 0f) return;
            var loads = new List<MagiaRules930.LoadEntry>();
            MagiaEnergyRest930.CloudEntries(loads);
            MagiaEnergyRest930.BindEntries(loads);
            float taken;
            // picked holds indices into loads, and taken is the total load those entries remove.
            List<int> picked = MagiaRules930.PlanSleep(loads, budget, out taken);
            if (picked.Count == 0) return;
            var clouds = new List<int>();
            int binds = 0;
            foreach (int i in picked)
            {
                if (loads[i].Kind == MagiaRules930.KindCloud) clouds.Add(loads[i].Key);
                else if (MagiaEnergyRest930.RemoveBind(loads[i].Key)) binds++;
            }
            // The cloud keys are removed together in one call after the loop.
            if (clouds.Count > 0) MagiaEnergyRest930.RemoveClouds(clouds);
            LastTaken = taken;
            string msg = MagiaRules930.SleepMessage(MagiaLang.En, taken, clouds.Count, binds);
            p.Message(MessageHud.MessageType.TopLeft, msg, 0, null);
            MagiaRunicznaPlugin.Log?.LogInfo(msg);
        }
    }
}
