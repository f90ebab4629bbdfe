/*
 * Recognises rune status effects by their object name, matching an exact set or the ordinal,
 * case-sensitive prefix "SE_Rune". Apply only writes an info log line and Update does nothing, so
 * the game's own status list is left unchanged.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Efekty sakralne runy (SE_Rune*) — rozpoznawanie; NIE nadpisujemy vanilla UpdateStatusEffects.
    internal class RuneStatusHud : MonoBehaviour
    {
        static readonly HashSet<string> RuneSeNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "SE_RuneOfShelter",
            "SE_RuneOfLightComfort",
            "SE_RuneOfHealingWard",
        };

        public static bool IsRuneStatus(StatusEffect se)
        {
            if (se == null) return false;
            string n = se.name;
            if (string.IsNullOrEmpty(n)) return false;
            // Each listed name also starts with "SE_Rune", so the set is only an early exact match
            // ahead of the prefix test.
            if (RuneSeNames.Contains(n)) return true;
            return n.StartsWith("SE_Rune", StringComparison.Ordinal);
        }

        public static void Apply(HarmonyLib.Harmony harmony)
        {
            // Lewa lista efektów zostaje vanilla; tylko informacja w logu.
            MagiaRunicznaPlugin.Log.LogInfo("HUD efektów runicznych: vanilla (lewa lista) — bez custom strip „Time”.");
        }

        void Update()
        {
            // celowo puste
        }
    }
}
