/*
 * Holds the stream switch fields that MagiaEnergySat binds, plus several start-up helpers.
 * MigrateFlow504 raises old default flow steps once and records a marker. FlowSteps picks the V1
 * or V2 step text by scope and caches the parsed array. CheckLegacyScope runs a check with scope
 * and the fixture forced to legacy, then restores them. StartupLine builds a summary of scope and
 * switches.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaEnergy
    {
        internal static ConfigEntry<bool> SatStreamOthalaCfg;
        internal static ConfigEntry<bool> SatStreamBerkanoCfg;
        internal static ConfigEntry<bool> SatStreamJeranCfg;
        internal static ConfigEntry<bool> SatStreamFehuCfg;
        internal static ConfigEntry<bool> SatStreamIsazCfg;
        internal static ConfigEntry<bool> SatStreamUruzCfg;

        /// <summary>
        /// The cached steps are kept against both the text and the parser flag, so a scope change
        /// that switches parsers reparses even when the text is the same.
        /// </summary>
        private static string s_stepsText;
        private static float[] s_steps;
        private static bool s_stepsV2;

        /// <summary>
        /// Needs both step entries already bound; an unbound one would throw, and the exception is
        /// caught and logged. Each key is rewritten only when MigrateSteps returns different text.
        /// The marker is set even when nothing changed, so custom values are never looked at again.
        /// </summary>
        internal static void MigrateFlow504(ConfigFile cfg, string sec)
        {
            try
            {
                ConfigEntry<bool> done = cfg.Bind(sec, "PrzeplywMigracja504V1", false,
                    new ConfigDescription("0.40.504: znacznik techniczny – prawda = jednorazowe podniesienie dawnych domyślnych kroków przepływu (PrzeplywKrokiV1 1,0,0,0,0,0,0 i PrzeplywKrokiV2 1,3,4,5,5,6,7 → 2,2,3,3,3,3,0) zostało już wykonane. Nie zmieniaj.",
                        null));
                if (done.Value)
                {
                    return;
                }
                string changes = "";
                string v1 = MagiaEnergyFlowRules.MigrateSteps(FlowStepsCfg.Value);
                if (v1 != FlowStepsCfg.Value)
                {
                    changes = changes + " PrzeplywKrokiV1 " + FlowStepsCfg.Value + " → " + v1;
                    FlowStepsCfg.Value = v1;
                }
                string v2 = MagiaEnergyFlowRules.MigrateSteps(FlowStepsV2Cfg.Value);
                if (v2 != FlowStepsV2Cfg.Value)
                {
                    changes = changes + " PrzeplywKrokiV2 " + FlowStepsV2Cfg.Value + " → " + v2;
                    FlowStepsV2Cfg.Value = v2;
                }
                done.Value = true;
                MagiaRunicznaPlugin.Log.LogInfo("0.40.504: migracja przepływu"
                    + (changes.Length > 0 ? ":" + changes : " – nic do zmiany (własne wartości)"));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.MigrateFlow504", e);
            }
        }

        /// <summary>
        /// From scope 5 up, V2 text and its own parser are used. The parsed array is cached by
        /// text and parser.
        /// </summary>
        internal static float[] FlowSteps()
        {
            bool useV2 = Scope >= 5 && FlowStepsV2Cfg != null;
            // When V1 is unbound, the step text falls back to the same default the V1 entry is
            // bound with.
            string stepsText = useV2 ? FlowStepsV2Cfg.Value
                : FlowStepsCfg != null ? FlowStepsCfg.Value : "2,2,3,3,3,3,0";
            if (s_steps == null || stepsText != s_stepsText || useV2 != s_stepsV2)
            {
                s_stepsText = stepsText;
                s_stepsV2 = useV2;
                s_steps = useV2
                    ? MagiaFlowProgressRules.Steps(stepsText)
                    : MagiaEnergyFlowRules.Steps(stepsText);
            }
            return s_steps;
        }

        /// <summary>
        /// Forces scope 0 and the legacy fixture flag for the length of the check. The finally
        /// block puts back the captured values even if the check throws, so nested calls also
        /// restore correctly.
        /// </summary>
        internal static bool CheckLegacyScope(Func<bool> check)
        {
            int scope = s_scope;
            bool legacy = MagiaSmokeFixtureState.Legacy;
            try
            {
                s_scope = 0;
                MagiaSmokeFixtureState.Legacy = true;
                return check();
            }
            finally
            {
                s_scope = scope;
                MagiaSmokeFixtureState.Legacy = legacy;
            }
        }

        /// <summary>
        /// An unbound entry counts as false.
        /// </summary>
        private static bool V(ConfigEntry<bool> c)
        {
            return c != null && c.Value;
        }

        /// <summary>
        /// The names and values arrays run in parallel, 17 entries each, so any switch added to one
        /// must be added at the same place in the other. The burden flag passed in uses the same
        /// scope 4 test as BurdenOn.
        /// </summary>
        internal static string StartupLine()
        {
            string[] names = new string[]
            {
                "NasycanieKenaz", "NasycanieTiwaz", "NasycanieSowilo", "ProgiNasycaniaSowilo",
                "NasycanieThurisaz", "NasycanieLaguz", "StrumienNaudiz", "StrumienOthala",
                "StrumienBerkano", "StrumienJeran", "StrumienFehu", "StrumienIsaz", "StrumienUruz",
                "Obciazenie", "ObciazenieStwory", "NasycanieGolem", "PrzejecieEhwaz"
            };
            bool[] values = new bool[]
            {
                V(SatKenazCfg), V(SatTiwazCfg), V(SatSowiloCfg), V(SatSowiloThresholdCfg),
                V(SatThurisazCfg), V(SatLaguzCfg), V(SatStreamNaudizCfg), V(SatStreamOthalaCfg),
                V(SatStreamBerkanoCfg), V(SatStreamJeranCfg), V(SatStreamFehuCfg), V(SatStreamIsazCfg), V(SatStreamUruzCfg),
                V(BurdenCfg), V(MagiaEnergySummons.Cfg), V(MagiaEnergyGolem.Cfg), V(MagiaEnergyEhwaz.Cfg)
            };
            return MagiaEnergyStartupRules.Line(s_scope, SatOn, s_scope >= 4, names, values);
        }
    }
}
